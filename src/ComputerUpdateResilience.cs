/*
 * Decides whether a computer status report may be sent, what the server's reply means, and when to
 * try again. IsValidAccount gates TryRunAuthenticatedRequest. Classify turns a reply into an
 * outcome that SignOutIfInvalidAuthentication and ComputerUpdateRetryState.CompleteRequest act on.
 * The retry state is one lock-guarded set of flags: a caller starts with TryBeginRequest or
 * TryBeginScheduledRequest and ends with one CompleteRequest. It then either waits the returned
 * delay or stays suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace ScreensConnect
{
    internal sealed class ComputerUpdateResponseInfo
    {
        public HttpStatusCode? HttpStatusCode { get; set; }
        public int? ApplicationCode { get; set; }
        public TimeSpan? RetryAfter { get; set; }
    }

    internal static class ComputerUpdateResilience
    {
        internal static bool IsValidAccount(string accountId, string token, SCAuthType authType)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(token))
                return false;

            switch (authType)
            {
                case SCAuthType.Email:
                    try
                    {
                        MailAddress mailAddress = new MailAddress(accountId.Trim());
                        return string.Equals(mailAddress.Address, accountId.Trim(), System.StringComparison.OrdinalIgnoreCase);
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                case SCAuthType.Apple:
                case SCAuthType.Google:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true after calling sendRequest, even when sendRequest is null. An invalid
        /// account only triggers onInvalidAuthentication.
        /// </summary>
        internal static bool TryRunAuthenticatedRequest(string accountId, string token, SCAuthType authType, Action onInvalidAuthentication, Action sendRequest)
        {
            if (!IsValidAccount(accountId, token, authType))
            {
                onInvalidAuthentication?.Invoke();
                return false;
            }

            sendRequest?.Invoke();
            return true;
        }

        internal static bool SignOutIfInvalidAuthentication(ComputerUpdateOutcome outcome, Action signOut)
        {
            if (outcome != ComputerUpdateOutcome.InvalidAuthentication)
                return false;

            signOut?.Invoke();
            return true;
        }

        /// <summary>
        /// The order of checks matters: a 401 or one of the listed application codes means
        /// InvalidAuthentication even when there is no status. After that, no status, 408, 429 or
        /// any 5xx is transient, and any other non-2xx is permanent. A 2xx succeeds only with
        /// application code 0. For example, 200 without an application code is PermanentFailure,
        /// 404 is PermanentFailure and 503 is TransientFailure.
        /// </summary>
        internal static ComputerUpdateOutcome Classify(ComputerUpdateResponseInfo response)
        {
            if (response == null)
                return ComputerUpdateOutcome.TransientFailure;

            if (
                response.ApplicationCode == SCUserAccountManager.kSCExternalServiceInvalidRequestEmail ||
                response.ApplicationCode == SCUserAccountManager.kSCExternalServiceStatusScreensIdNotFound ||
                response.ApplicationCode == SCUserAccountManager.kSCExternalServiceStatusScreensIdWrongPassword ||
                response.ApplicationCode == SCUserAccountManager.kSCExternalServiceStatusUnregistered ||
                response.HttpStatusCode == HttpStatusCode.Unauthorized
            )
            {
                return ComputerUpdateOutcome.InvalidAuthentication;
            }

            if (!response.HttpStatusCode.HasValue)
                return ComputerUpdateOutcome.TransientFailure;

            int statusCode = (int)response.HttpStatusCode.Value;
            if (statusCode == 408 || statusCode == 429 || statusCode >= 500)
                return ComputerUpdateOutcome.TransientFailure;

            if (statusCode < 200 || statusCode >= 300)
                return ComputerUpdateOutcome.PermanentFailure;

            if (response.ApplicationCode == SCUserAccountManager.kSCExternalServiceStatusOK)
                return ComputerUpdateOutcome.Success;

            return ComputerUpdateOutcome.PermanentFailure;
        }

        /// <summary>
        /// Starts at 30 s and doubles per failure, at most five times, then applies a jitter
        /// clamped to 0.8–1.2 and a 900 s cap. A longer retryAfter wins, and 30 s is the floor. For
        /// example, 3 failures at jitter 1.2 give 120 × 1.2 = 144 s. Six failures give 960, capped
        /// to 900. One failure at jitter 0.8 gives 24, which is raised to 30.
        /// </summary>
        internal static TimeSpan GetRetryDelay(int consecutiveFailures, TimeSpan? retryAfter, double jitterFactor)
        {
            int boundedFailures = Math.Min(Math.Max(consecutiveFailures - 1, 0), 5);
            double baseSeconds = Math.Min(900, 30 * Math.Pow(2, boundedFailures));
            double boundedJitter = Math.Min(1.2, Math.Max(0.8, jitterFactor));
            double seconds = Math.Min(900, baseSeconds * boundedJitter);

            if (retryAfter.HasValue)
                seconds = Math.Max(seconds, Math.Max(0, retryAfter.Value.TotalSeconds));

            return TimeSpan.FromSeconds(Math.Max(30, seconds));
        }

        /// <summary>
        /// Two nulls compare unequal. When the counts match, each key of first must be found in
        /// second with an ordinally equal value, so "1" and "1 " differ.
        /// </summary>
        internal static bool DictionariesEqual(IDictionary<string, string> first, IDictionary<string, string> second)
        {
            if (first == null || second == null || first.Count != second.Count)
                return false;

            return first.All(item =>
                second.TryGetValue(item.Key, out string secondValue)
                && string.Equals(item.Value, secondValue, StringComparison.Ordinal)
            );
        }
    }

    /// <summary>
    /// At most one request runs at a time, and a pending retry or a suspension blocks ordinary
    /// starts.
    /// </summary>
    internal sealed class ComputerUpdateRetryState
    {
        private readonly object _sync = new object();
        private bool _requestInProgress;
        private bool _retryScheduled;
        private bool _permanentlySuspended;
        private int _consecutiveFailures;

        internal bool IsPermanentlySuspended
        {
            get { lock (_sync) return _permanentlySuspended; }
        }

        internal int ConsecutiveFailures
        {
            get { lock (_sync) return _consecutiveFailures; }
        }

        internal bool TryBeginRequest()
        {
            lock (_sync)
            {
                if (_requestInProgress || _retryScheduled || _permanentlySuspended)
                    return false;

                _requestInProgress = true;
                return true;
            }
        }

        /// <summary>
        /// Consumes the pending-retry flag. When no retry is pending, as after CancelScheduledRetry
        /// or ResetAfterMeaningfulEvent, a late scheduled call starts nothing.
        /// </summary>
        internal bool TryBeginScheduledRequest()
        {
            lock (_sync)
            {
                if (_requestInProgress || !_retryScheduled || _permanentlySuspended)
                    return false;

                _retryScheduled = false;
                _requestInProgress = true;
                return true;
            }
        }

        internal void CancelScheduledRetry()
        {
            lock (_sync)
                _retryScheduled = false;
        }

        /// <summary>
        /// Success clears the failure count and the suspension. A transient failure counts up,
        /// marks a retry pending and returns its delay. Permanent and authentication failures
        /// suspend reporting without resetting the count. A null result means nothing is scheduled.
        /// </summary>
        internal TimeSpan? CompleteRequest(ComputerUpdateOutcome outcome, TimeSpan? retryAfter, double jitterFactor)
        {
            lock (_sync)
            {
                _requestInProgress = false;

                switch (outcome)
                {
                    case ComputerUpdateOutcome.Success:
                        _consecutiveFailures = 0;
                        _permanentlySuspended = false;
                        return null;
                    case ComputerUpdateOutcome.TransientFailure:
                        _consecutiveFailures++;
                        _retryScheduled = true;
                        return ComputerUpdateResilience.GetRetryDelay(_consecutiveFailures, retryAfter, jitterFactor);
                    case ComputerUpdateOutcome.PermanentFailure:
                    case ComputerUpdateOutcome.InvalidAuthentication:
                        _permanentlySuspended = true;
                        return null;
                }

                return null;
            }
        }

        /// <summary>
        /// Leaves a running request's flag alone, so that request's CompleteRequest still applies
        /// afterwards.
        /// </summary>
        internal void ResetAfterMeaningfulEvent()
        {
            lock (_sync)
            {
                _consecutiveFailures = 0;
                _retryScheduled = false;
                _permanentlySuspended = false;
            }
        }
    }
}
