using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ScreensConnect.Properties;
using Xunit;

namespace ScreensConnect.Tests
{
    public class AppleSignInPollerTests
    {
        private readonly List<TimeSpan> delays = new List<TimeSpan>();
        private CancellationTokenSource timeout;
        private AppleSignInPoller Poller() => new AppleSignInPoller((delay, token) => { delays.Add(delay); return Task.CompletedTask; }, (source, duration) => timeout = source);

        private static Func<CancellationToken, Task<ServerResponse>> Replies(params (HttpStatusCode?, string)[] replies)
        {
            int next = 0;
            // The last reply repeats.
            return token => { var reply = replies[Math.Min(next++, replies.Length - 1)]; return Task.FromResult(new ServerResponse { StatusCode = reply.Item1, Body = reply.Item2 }); };
        }

        [Fact]
        public async Task WaitsThroughPendingAndFailedRepliesUntilSuccess()
        {
            var result = await Poller().PollAsync(Replies((HttpStatusCode.NotFound, ""), (HttpStatusCode.OK, "{\"success\":false}"), (HttpStatusCode.ServiceUnavailable, ""),
                (HttpStatusCode.OK, "{\"success\":true,\"user_id\":\"apple.1\",\"token\":\"t\"}")), CancellationToken.None);
            Assert.True(result.Success);
            Assert.Equal("apple.1", result.Status.user_id);
            Assert.Equal(new[] { AppleSignInPoller.PollInterval, AppleSignInPoller.PollInterval }, delays.Take(2));
            Assert.True(delays[2] >= TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task StopsOnTimeoutAndOnCancel()
        {
            var poller = Poller();
            var timedOut = await poller.PollAsync(token => { timeout.Cancel(); return Task.FromResult(new ServerResponse { StatusCode = HttpStatusCode.OK, Body = "{}" }); }, CancellationToken.None);
            Assert.Equal("Sign in with Apple timed out.", timedOut.Message);

            var cancel = new CancellationTokenSource();
            var cancelled = await poller.PollAsync(token => { cancel.Cancel(); return Task.FromResult(new ServerResponse { StatusCode = HttpStatusCode.OK, Body = "{}" }); }, cancel.Token);
            Assert.True(cancelled.Cancelled);
            Assert.False(cancelled.Success);
        }

        [Fact]
        public async Task EndsOnHttpErrorsAndMalformedReplies()
        {
            Assert.Equal("Sign in with Apple session could not be initialized (HTTP 404).", (await Poller().PollAsync(Replies((HttpStatusCode.NotFound, "")), CancellationToken.None)).Message);
            Assert.Equal(6, delays.Count);
            Assert.Equal("Sign in with Apple server returned HTTP 404.",
                (await Poller().PollAsync(Replies((HttpStatusCode.OK, "{}"), (HttpStatusCode.NotFound, "")), CancellationToken.None)).Message);
            Assert.Equal("Sign in with Apple server returned HTTP 400.", (await Poller().PollAsync(Replies((HttpStatusCode.BadRequest, "")), CancellationToken.None)).Message);
            var malformed = await Poller().PollAsync(Replies((HttpStatusCode.OK, "{not json")), CancellationToken.None);
            Assert.False(malformed.Success);
            Assert.False(malformed.Cancelled);
            Assert.NotNull(malformed.Message);
        }
    }

    public class SignInRuleTests
    {
        [Fact]
        public void AccountsAreCheckedByAuthType()
        {
            Assert.True(ComputerUpdateResilience.IsValidAccount(" user@example.com ", "p", SCAuthType.Email));
            Assert.False(ComputerUpdateResilience.IsValidAccount("User <user@example.com>", "p", SCAuthType.Email));
            Assert.False(ComputerUpdateResilience.IsValidAccount("user@example.com", " ", SCAuthType.Email));
            Assert.True(ComputerUpdateResilience.IsValidAccount("001234.abcd", "p", SCAuthType.Apple));
            Assert.False(ComputerUpdateResilience.IsValidAccount("user@example.com", "p", SCAuthType.NotSet));
        }

        [Fact]
        public void UpdatesCompareByKeyAndExactValue()
        {
            var sent = new Dictionary<string, string> { { "port", "1" }, { "ip", "a" } };
            Assert.True(ComputerUpdateResilience.DictionariesEqual(sent, new Dictionary<string, string> { { "ip", "a" }, { "port", "1" } }));
            Assert.False(ComputerUpdateResilience.DictionariesEqual(sent, new Dictionary<string, string> { { "ip", "a" }, { "port", "1 " } }));
            Assert.False(ComputerUpdateResilience.DictionariesEqual(sent, new Dictionary<string, string> { { "ip", "a" } }));
            Assert.False(ComputerUpdateResilience.DictionariesEqual(null, null));
        }

        [Fact]
        public async Task SignInRepliesAreStoredByStatusCode()
        {
            var manager = new SCUserAccountManager();
            var (success, statusCode, _, _) = await manager.signIn("unverified@example.com", "not-yet");
            Assert.False(success);
            Assert.Equal(25, statusCode);
            Assert.False(manager.isVerified());
            Assert.Equal("unverified@example.com", AppSettings.GetCurrentScreensID());

            MethodInfo handle = typeof(SCUserAccountManager).GetMethod("HandleSignInResult", BindingFlags.NonPublic | BindingFlags.Instance);
            var unlisted = ((bool, int, string, string))handle.Invoke(manager, new object[] { new ComputerResult { statusCode = 99 }, "user@example.com", "p", SCAuthType.Email });
            Assert.Equal((false, 99, "user@example.com", Resources.STR_ERROR_NETWORK_DOWN), unlisted);
            Assert.Equal(-1, (((bool, int, string, string))handle.Invoke(manager, new object[] { null, "user@example.com", "p", SCAuthType.Email })).Item2);
            manager.SignOutLocally();
        }
    }
}
