using System;
using System.Threading.Tasks;
using Xunit;

namespace ScreensConnect.Tests
{
    // Runs against stubs/AccountServer, started by tests/run with the accounts in accounts.txt.
    public class AccountTests
    {
        [Fact]
        public async Task EmailSignInIsKeptAcrossARestart()
        {
            var manager = new SCUserAccountManager();
            var (success, statusCode, id, _) = await manager.signIn("user@example.com", "correct-horse");
            Assert.True(success);
            Assert.Equal(21, statusCode);

            var restarted = new SCUserAccountManager();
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
            Assert.False(new SCUserAccountManager().isSignedIn());
        }

        [Fact]
        public async Task SignInRefusesWrongPasswordAndEmptyFields()
        {
            var manager = new SCUserAccountManager();
            Assert.Equal(20, (await manager.signIn("user@example.com", "nope")).Item2);
            Assert.Equal(19, (await manager.signIn("nobody@example.com", "nope")).Item2);
            var empty = await manager.signIn("", "");
            Assert.False(empty.Item1);
            Assert.Equal(-1, empty.Item2);
            Assert.False(manager.isSignedIn());
        }

        [Fact]
        public void VncAndSshPortsAreStored()
        {
            var manager = new SCUserAccountManager();
            Assert.True(manager.setVncPort(5901));
            Assert.True(manager.setSshPort(2222));
            var restarted = new SCUserAccountManager();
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
