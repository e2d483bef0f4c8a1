/*
 * Polls a sign-in status endpoint until it returns a user id and token, the caller cancels, or
 * MaximumDuration passes. PollAsync links the caller's token with its own timeout source. Each
 * pass sends one request through the supplied delegate and classifies the reply, then either
 * returns a result or waits through WaitAsync. Early 404 replies get a grace period, transient
 * replies back off through SCUserAccountManager.GetRetryDelay, and pending replies wait
 * PollInterval. AuthenticatedOperationLifetime hands out a token that can be cancelled and
 * replaced in one step.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ScreensConnect
{
    /// <summary>
    /// StatusCode is null when no HTTP status came back. WasCancelled ends polling the same way
    /// cancellation does.
    /// </summary>
    internal sealed class ServerResponse
    {
        public string Body { get; set; }
        public System.Net.HttpStatusCode? StatusCode { get; set; }
        public TimeSpan? RetryAfter { get; set; }
        public bool WasCancelled { get; set; }
    }

    /// <summary>
    /// A rejected duplicate call, a timeout and every failure set only Message. Cancelled means the
    /// caller's token stopped polling.
    /// </summary>
    internal sealed class AppleSignInPollingResult
    {
        internal bool Success { get; set; }
        internal bool Cancelled { get; set; }
        internal AuthStatusResult Status { get; set; }
        internal string Message { get; set; }
    }

    internal sealed class AppleSignInPoller
    {
        internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        internal static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(3);
        /// <summary>
        /// With 30 s over a 5 s interval, six early 404 replies are allowed. The seventh, or any
        /// 404 that arrives 30 s after the first, ends polling.
        /// </summary>
        internal static readonly TimeSpan InitialStatusNotFoundGracePeriod = TimeSpan.FromSeconds(30);

        private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
        private readonly Action<CancellationTokenSource, TimeSpan> _scheduleTimeout;
        /// <summary>
        /// Set to 1 with Interlocked while a poll runs, so overlapping calls are refused.
        /// </summary>
        private int _polling;

        /// <summary>
        /// The delay and the timeout scheduling can be replaced; the defaults are Task.Delay and
        /// CancelAfter.
        /// </summary>
        internal AppleSignInPoller(Func<TimeSpan, CancellationToken, Task> delayAsync = null, Action<CancellationTokenSource, TimeSpan> scheduleTimeout = null)
        {
            _delayAsync = delayAsync ?? ((delay, token) => Task.Delay(delay, token));
            _scheduleTimeout = scheduleTimeout ?? ((source, duration) => source.CancelAfter(duration));
        }

        internal async Task<AppleSignInPollingResult> PollAsync(Func<CancellationToken, Task<ServerResponse>> sendStatusRequest, CancellationToken cancellationToken)
        {
            // The refusal returns before the try, so it never clears the flag owned by the running
            // call.
            if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
                return new AppleSignInPollingResult { Message = "Sign in with Apple is already in progress." };

            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource())
                {
                    try
                    {
                        // Only this source's cancellation marks a timeout in GetStoppedResult; the
                        // caller's token alone yields Cancelled.
                        _scheduleTimeout(timeout, MaximumDuration);

                        using (CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token))
                        {
                            int consecutiveFailures = 0;
                            int initialNotFoundResponses = 0;
                            Stopwatch initializationGrace = null;
                            bool initializationObserved = false;

                            while (!linkedCancellation.Token.IsCancellationRequested)
                            {
                                ServerResponse serverResponse;
                                try
                                {
                                    serverResponse = await sendStatusRequest(linkedCancellation.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // Other errors are logged and handled as a reply without a
                                    // status, which then backs off.
                                    Console.WriteLine("Sign in with Apple polling error: " + ex.Message);
                                    serverResponse = null;
                                }

                                // A request that finishes after cancellation is ignored.
                                if (linkedCancellation.Token.IsCancellationRequested)
                                    break;

                                serverResponse = serverResponse ?? new ServerResponse();

                                if (serverResponse.WasCancelled)
                                    break;

                                int statusCode = serverResponse.StatusCode.HasValue ? (int)serverResponse.StatusCode.Value : 0;

                                // Until another status is seen, 404 is treated as not yet
                                // initialized. It is retried at PollInterval without counting as a
                                // failure.
                                if (serverResponse.StatusCode == System.Net.HttpStatusCode.NotFound && !initializationObserved)
                                {
                                    if (initializationGrace == null)
                                        initializationGrace = Stopwatch.StartNew();

                                    initialNotFoundResponses++;
                                    if (initializationGrace.Elapsed >= InitialStatusNotFoundGracePeriod || initialNotFoundResponses > InitialStatusNotFoundGracePeriod.Ticks / PollInterval.Ticks)
                                        return new AppleSignInPollingResult { Message = "Sign in with Apple session could not be initialized (HTTP 404)." };

                                    await WaitAsync(PollInterval, linkedCancellation.Token);
                                    continue;
                                }

                                // After that point, a 404 falls through to the non-2xx branch and
                                // ends polling.
                                if (serverResponse.StatusCode.HasValue && statusCode != 404)
                                    initializationObserved = true;

                                // No status, 403, 408, 429 and 5xx are retried with growing
                                // delays. consecutiveFailures resets after a well-formed pending
                                // reply.
                                if (!serverResponse.StatusCode.HasValue || statusCode == 403 || statusCode == 408 || statusCode == 429 || statusCode >= 500)
                                {
                                    consecutiveFailures++;
                                    await WaitAsync(SCUserAccountManager.GetRetryDelay(consecutiveFailures, serverResponse.RetryAfter), linkedCancellation.Token);
                                    continue;
                                }

                                if (serverResponse.StatusCode.HasValue && (statusCode < 200 || statusCode >= 300))
                                    return new AppleSignInPollingResult { Message = string.Format("Sign in with Apple server returned HTTP {0}.", statusCode) };

                                // An empty 2xx body is retried like a transient failure rather
                                // than parsed.
                                if (string.IsNullOrWhiteSpace(serverResponse.Body))
                                {
                                    consecutiveFailures++;
                                    await WaitAsync(SCUserAccountManager.GetRetryDelay(consecutiveFailures, serverResponse.RetryAfter), linkedCancellation.Token);
                                    continue;
                                }

                                AuthStatusResult statusResult;
                                try
                                {
                                    // Malformed JSON ends polling with the parser's message.
                                    statusResult = JsonSerializer.Deserialize<AuthStatusResult>(serverResponse.Body);
                                }
                                catch (JsonException ex)
                                {
                                    return new AppleSignInPollingResult { Message = ex.Message };
                                }

                                if (statusResult == null)
                                    return new AppleSignInPollingResult { Message = "Sign in with Apple server returned an invalid response." };

                                // Anything short of success with a non-blank user_id and token is
                                // still pending.
                                if (statusResult.success && !string.IsNullOrWhiteSpace(statusResult.user_id) && !string.IsNullOrWhiteSpace(statusResult.token))
                                    return new AppleSignInPollingResult { Success = true, Status = statusResult };

                                consecutiveFailures = 0;
                                await WaitAsync(PollInterval, linkedCancellation.Token);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation from WaitAsync or from the delay ends up here.
                        return GetStoppedResult(timeout.IsCancellationRequested);
                    }

                    return GetStoppedResult(timeout.IsCancellationRequested);
                }
            }
            finally
            {
                // Runs on every exit of the call that set the flag, so a later call can poll
                // again.
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        /// <summary>
        /// Also checks the token after the delay, so a substituted delay that ignores it still
        /// stops the loop before another request.
        /// </summary>
        private async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            await _delayAsync(delay, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }

        private static AppleSignInPollingResult GetStoppedResult(bool timedOut)
        {
            return timedOut
                ? new AppleSignInPollingResult { Message = "Sign in with Apple timed out." }
                : new AppleSignInPollingResult { Cancelled = true };
        }
    }

    /// <summary>
    /// Token returns the current source's token. CancelAndReset cancels every holder of that token
    /// and installs a fresh source for later callers. Dispose cancels for good and stops any
    /// further resets.
    /// </summary>
    internal sealed class AuthenticatedOperationLifetime : IDisposable
    {
        private readonly object _sync = new object();
        private CancellationTokenSource _source = new CancellationTokenSource();
        private bool _disposed;

        internal CancellationToken Token
        {
            get { lock (_sync) return _source.Token; }
        }

        internal void CancelAndReset()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                // The old source is cancelled before it is dropped, so operations already holding
                // its token stop.
                _source.Cancel();
                _source.Dispose();
                _source = new CancellationTokenSource();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
                _source.Cancel();
                _source.Dispose();
            }
        }
    }
}
