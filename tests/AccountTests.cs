using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using static ScreensConnect.Tests.Support;

namespace ScreensConnect.Tests
{
    // Runs against stubs/AccountServer, started by tests/run with the accounts in accounts.txt.
    public class AccountTests : IDisposable
    {
        // Each test ends signed out, with the status fetches its managers started cancelled, so that
        // a late reply for one test's account cannot sign out the next test's.
        private readonly List<SCUserAccountManager> managers = new List<SCUserAccountManager>();

        private SCUserAccountManager Manager()
        {
            managers.Add(new SCUserAccountManager());
            return managers.Last();
        }

        public void Dispose()
        {
            foreach (SCUserAccountManager manager in managers)
            {
                manager.SignOutLocally();
                manager.Dispose();
            }
        }

        [Fact]
        public async Task EmailSignInIsKeptAcrossARestart()
        {
            var manager = Manager();
            var (success, statusCode, id, _) = await manager.signIn("user@example.com", "correct-horse");
            Assert.True(success);
            Assert.Equal(21, statusCode);

            var restarted = Manager();
            Assert.True(restarted.isSignedIn());
            Assert.Equal("user@example.com", restarted.lastScreensID());
            Assert.True(restarted.isPasswordValid("correct-horse"));
            Assert.False(restarted.isPasswordValid("wrong"));
            // The constructor starts its own status fetch; a call during it answers -2.
            var status = await restarted.fetchScreensIdStatus();
            for (int tries = 0; status.Item2 == -2 && tries < 50; tries++)
            {
                await Task.Delay(100);
                status = await restarted.fetchScreensIdStatus();
            }
            Assert.Equal(21, status.Item2);

            var (signedOut, _, _) = await restarted.signOut();
            Assert.True(signedOut);
            Assert.False(Manager().isSignedIn());
        }

        [Fact]
        public async Task SignInRefusesWrongPasswordAndEmptyFields()
        {
            var manager = Manager();
            manager.SignOutLocally();
            Assert.Equal(20, (await manager.signIn("user@example.com", "nope")).Item2);
            Assert.Equal(19, (await manager.signIn("nobody@example.com", "nope")).Item2);
            Assert.Equal(-1, (await manager.signIn("not-an-email", "nope")).Item2);
            var empty = await manager.signIn("", "");
            Assert.False(empty.Item1);
            Assert.Equal(-1, empty.Item2);
            Assert.False(manager.isSignedIn());
        }

        [Fact]
        public async Task TwoFactorSignInTakesTheResentCode()
        {
            string LastCode() => Regex.Matches(Log("account-server.log"), @"verification code for 2fa@example\.com is (\d+)").Cast<Match>().Last().Groups[1].Value;
            var manager = Manager();
            Assert.Equal(42, (await manager.signIn("2fa@example.com", "battery-staple")).Item2);
            string first = LastCode();
            Assert.Equal(43, (await manager.verifySignIn("2fa@example.com", "battery-staple", first == "000000" ? "000001" : "000000")).Item2);
            Assert.Equal(42, (await manager.resendVerificationCode("2fa@example.com", "battery-staple")).Item2);
            var (success, statusCode, _, _) = await manager.verifySignIn("2fa@example.com", "battery-staple", LastCode());
            Assert.True(success);
            Assert.Equal(21, statusCode);
            Assert.True(manager.isSignedIn());
            Assert.True(manager.wants2fa());
        }

        [Fact]
        public async Task AppleSignInRunsThroughTheBrowser()
        {
            var manager = Manager();
            var (success, id, message) = await manager.StartSignInWithApple();
            Assert.True(success, message);
            Assert.True((await manager.SignInWithPartner(id, SCAuthType.Apple)).Item1);
            Assert.Equal(id, manager.lastScreensID());
            Assert.Equal(SCAuthType.Apple, AppSettings.GetAuthType());
        }

        [Fact]
        public async Task GoogleIdentifierSignsInAsPartner()
        {
            var manager = Manager();
            Assert.Equal(21, (await manager.SignInWithPartner("108234567890", SCAuthType.Google)).Item2);
            Assert.True(manager.isPasswordValid("108234567890.google.com"));
            Assert.Equal(-1, (await manager.SignInWithPartner("108234567890", SCAuthType.Email)).Item2);
        }

        [Fact]
        public async Task TwoFactorPreferenceIsKeptByTheServer()
        {
            var manager = Manager();
            Assert.True((await manager.SignInWithPartner("preference.user", SCAuthType.Apple)).Item1);
            Assert.True(await DismissingMessageBoxes(() => manager.update2FAPreference(true)));
            Assert.True(manager.wants2fa());
            Assert.Equal(42, (await manager.SignInWithPartner("preference.user", SCAuthType.Apple)).Item2);
        }

        [Fact]
        public async Task ComputerUpdateReachesTheServerOnce()
        {
            var manager = Manager();
            await manager.signIn("user@example.com", "correct-horse");
            Task<(bool, string, string, bool, TimeSpan?, bool)> Update() => manager.sendUpdateToServerAsync(IPAddress.Parse("198.51.100.7"), null, 12345,
                SCUserAccountManager.PCMappingMode.PCMappingModeAuto, "Unknown", new Dictionary<string, string> { { "OSVersion", "test" } }, "mapped");
            var result = await Update();
            Assert.True(result.Item1, result.Item3);
            string log = Log("account-server.log");
            Assert.Contains("\"UUID\": \"" + AppSettings.GetUUID() + "\", \"IPAddress\": \"198.51.100.7\", \"SCServicePort\": \"12345\"", log);
            // The same update again is not sent.
            Assert.True((await Update()).Item1);
            Assert.Equal(log, Log("account-server.log"));
        }

        [Fact]
        public async Task RejectedCredentialsSignOutLocally()
        {
            var manager = Manager();
            Assert.True((await manager.SignInWithPartner("moved.user", SCAuthType.Google)).Item1);
            AppSettings.SetPassword("changed elsewhere");
            var result = await manager.sendUpdateToServerAsync(IPAddress.Loopback, null, 1, SCUserAccountManager.PCMappingMode.PCMappingModeAuto, "Unknown", null, "");
            Assert.True(result.Item4);
            Assert.False(manager.isSignedIn());
            Assert.Equal("", AppSettings.GetCurrentScreensID());
        }

        [Fact]
        public void VncAndSshPortsAreStored()
        {
            var manager = Manager();
            Assert.True(manager.setVncPort(5901));
            Assert.True(manager.setSshPort(2222));
            var restarted = Manager();
            Assert.Equal(5901, restarted.getVncPort());
            Assert.Equal(2222, restarted.getSshPort());
        }
    }

    public class ComputerUpdateResilienceTests
    {
        [Fact]
        public void ClassifiesReplies()
        {
            Assert.Equal(ComputerUpdateOutcome.Success, ComputerUpdateResilience.Classify(new ComputerUpdateResponseInfo { HttpStatusCode = System.Net.HttpStatusCode.OK, ApplicationCode = 0 }));
            Assert.Equal(ComputerUpdateOutcome.InvalidAuthentication, ComputerUpdateResilience.Classify(new ComputerUpdateResponseInfo { HttpStatusCode = System.Net.HttpStatusCode.OK, ApplicationCode = 20 }));
            Assert.Equal(ComputerUpdateOutcome.TransientFailure, ComputerUpdateResilience.Classify(new ComputerUpdateResponseInfo { HttpStatusCode = System.Net.HttpStatusCode.ServiceUnavailable }));
            Assert.Equal(ComputerUpdateOutcome.PermanentFailure, ComputerUpdateResilience.Classify(new ComputerUpdateResponseInfo { HttpStatusCode = System.Net.HttpStatusCode.NotFound }));
        }

        [Fact]
        public void RetryDelayDoublesWithinItsBounds()
        {
            Assert.Equal(TimeSpan.FromSeconds(144), ComputerUpdateResilience.GetRetryDelay(3, null, 1.2));
            Assert.Equal(TimeSpan.FromSeconds(900), ComputerUpdateResilience.GetRetryDelay(6, null, 1.0));
            Assert.Equal(TimeSpan.FromSeconds(30), ComputerUpdateResilience.GetRetryDelay(1, null, 0.8));
        }

        [Fact]
        public void RetryStateSchedulesOneRetryAndSuspendsOnInvalidAuthentication()
        {
            var state = new ComputerUpdateRetryState();
            Assert.True(state.TryBeginRequest());
            Assert.False(state.TryBeginRequest());
            Assert.NotNull(state.CompleteRequest(ComputerUpdateOutcome.TransientFailure, null, 1.0));
            Assert.False(state.TryBeginRequest());
            Assert.True(state.TryBeginScheduledRequest());
            Assert.Null(state.CompleteRequest(ComputerUpdateOutcome.InvalidAuthentication, null, 1.0));
            Assert.True(state.IsPermanentlySuspended);
            Assert.False(state.TryBeginRequest());
        }
    }
}
