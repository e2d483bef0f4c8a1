/*
 * Signs this computer in and out of a remote-access account, keeps the account status fresh, and
 * reports the computer's addresses, ports and router mapping to the account service. Each server
 * call is a form-encoded POST made by SendRequest, usually starting from the
 * authenticationParameters dictionary, and the reply is read as a JSON ComputerResult whose
 * statusCode picks the outcome. Sign-in methods store the identifier, password and auth type in
 * AppSettings. The hourly status timer, fetchScreensIdStatus and sendUpdateToServerAsync read
 * those values back, and several server rejections clear them through SignOutLocally.
 * Authenticated requests share one cancellation lifetime that sign-out cancels, while in-progress
 * flags, lastDict and the update timestamp stop updates from overlapping or repeating.
 */
using ScreensConnect.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;

using ScreensConnect;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using Google.Apis.Auth;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

using Timer = System.Timers.Timer;

using SentrySdk = Sentry.SentrySdk;

namespace ScreensConnect
{
    /// <summary>
    /// Keeps no account identity of its own: identity lives in AppSettings and the VNC/SSH ports
    /// live under a per-user registry key. Public methods return tuples whose first element is
    /// success. Most of them also return the server's status code or -1 for local and transport
    /// failures, the identifier and a message.
    /// </summary>
    public class SCUserAccountManager
    {
        /*----------------------------------------------------------------------------*/
        #region Messages Definition
        private readonly String kSCURLPrefix = AppSettings.AccountServer + "/app/6.0/";        
        private readonly String kSCAuthPrefix = AppSettings.AccountServer + "/auth/";
        private readonly String kSCUserURLPrefix = AppSettings.AccountServer + "/app/6.0/client/";
        private readonly String kSCSendVerifEmailURL = AppSettings.AccountServer + "/app/6.0/client/sendVerificationEmail.php";
        private readonly String kSCComputerURLPrefix = AppSettings.AccountServer + "/app/6.0/computer/";
        private readonly String kS2FAURLPrefix = AppSettings.AccountServer + "/app/6.0/2FA/";
        /// <summary>
        /// Each endpoint receives a form POST built by SendRequest and answers with a JSON body
        /// that is deserialized into ComputerResult or AuthStatusResult.
        /// </summary>
        private readonly String kSCUserSignInURL = AppSettings.AccountServer + "/app/6.0/computer/signin.php";
        private readonly String kSCUserSignInWithPartnerURL = AppSettings.AccountServer + "/app/6.0/computer/signinwpartner.php";
        private readonly String kSignInConfirmUrl = AppSettings.AccountServer + "/app/6.0/computer/signinConfirm.php";
        private readonly String kResendCodeUrl = AppSettings.AccountServer + "/app/6.0/computer/resendVerificationCode.php";
        private readonly String kSCUserSignOutURL = AppSettings.AccountServer + "/app/6.0/computer/signout.php";
        private readonly String kSCComputerUpdateURL = AppSettings.AccountServer + "/app/6.0/computer/updateWin.php";
        private readonly String kSCConnectionTestIP = AppSettings.AccountServer + "/app/6.0/computer/publicIPCheck.php";
        private readonly String kSignInStatusUrl = AppSettings.AccountServer + "/app/6.0/computer/signinStatus.php";
        private readonly String kUpdate2FAUrl = AppSettings.AccountServer + "/app/6.0/2FA/update2FA.php";
        private readonly String kSignInWithAppleStartURL = AppSettings.AccountServer + "/auth/apple/start/?login_token=";
        private readonly String kSignInWithAppleStatusURL = AppSettings.AccountServer + "/auth/apple/status/index.php";
        private readonly String kSignInWithAppleValidateURL = AppSettings.AccountServer + "/auth/apple/validate/";
        /// <summary>
        /// Base64 key and IV bytes for the RC2 transforms in encrypt and decrypt; both methods must
        /// use the same pair for decrypt to reverse encrypt.
        /// </summary>
        private readonly String _key = "<RC2_KEY_BASE64>";
        private readonly String _iv = "<RC2_IV_BASE64>";
        /// <summary>
        /// Application status codes carried in the JSON statusCode field. The sign-in,
        /// verification, status and sign-out handlers switch on these values, and a code missing
        /// from a handler's switch falls through to that handler's generic failure return.
        /// </summary>
        internal const int kSCExternalServiceStatusOK = 0;
        const int kSCExternalServiceStatusRenameOK = 1;
        const int kSCExternalServiceStatusReInstallOK = 2;
        const int kSCExternalServiceStatusValidSameComputer = 3;
        const int kSCExternalServiceStatusAliasAlreadyExists = 10;
        const int kSCExternalServiceStatusComputerSerialOrMacMismatch = 11;
        const int kSCExternalServiceStatusComputerAlreadyInDatabase = 12;
        const int kSCExternalServiceStatusAliasDoesNotExists = 13;
        const int kSCExternalServiceStatusInvalidActivityCode = 14;
        const int kSCExternalServiceStatusHasOtherAlias = 15;
        const int kSCExternalServiceStatusScreensIdAlreadyExists = 16;
        const int kSCExternalServiceScreensIDCreateOK = 17;
        const int kSCExternalServiceScreensIDCreateFailed = 18;
        internal const int kSCExternalServiceStatusScreensIdNotFound = 19;
        internal const int kSCExternalServiceStatusScreensIdWrongPassword = 20;
        const int kSCExternalServiceScreensIDSignedIn = 21;
        const int kSCExternalServiceScreensIDSignedOut = 22;
        const int kSCExternalServiceVerificationEmailSent = 23;
        const int kSCExternalServiceVerificationEmailNotSent = 24;
        const int kSCExternalServiceScreensIDNotVerified = 25;
        const int kSCExternalServicePasswordResetEmailSent = 26;
        internal const int kSCExternalServiceStatusUnregistered = 29;
        internal const int kSCExternalServiceWaitingForAuth = 42;
        internal const int kSCExternalServiceInvalidRequestEmail = 49;
        const int kSCExternalServiceInvalidVerificationCode = 43;
        const int kSCExternalServiceInvalidVerificationCodeRequest = 44;
        const int kSCExternalServiceVerificationCodeExpired = 45;
        const int kSCExternalService2FAUpdated = 46;
        const int kSCExternalServiceStatusUnknownError = 99;

        /// <summary>
        /// Sent as its numeric value in the manualMode field, so manual mapping is reported as 1
        /// and automatic mapping as 2.
        /// </summary>
        public enum PCMappingMode : ushort
        {
            PCMappingModeManual = 1,
            PCMappingModeAuto = 2
        }

        /// <summary>
        /// Invoked with false after the stored account is cleared. signOut calls it whenever it is
        /// set. SignOutLocally calls it only when an identifier, password or auth type was actually
        /// stored.
        /// </summary>
        public Action<bool> callback;

        /// <summary>
        /// Encodes the text as UTF-16 little-endian bytes, encrypts them with RC2 using the fixed
        /// key and IV, and returns Base64. FlushFinalBlock must run before the memory stream is
        /// read, or the padded last block would be missing from the output.
        /// </summary>
        private string encrypt(string openText)
        {
            // ScreensConnect secret key
            RC2CryptoServiceProvider rc2CSP = new RC2CryptoServiceProvider();
            
            ICryptoTransform encryptor = rc2CSP.CreateEncryptor(
                Convert.FromBase64String(_key), Convert.FromBase64String(_iv));
            
            using (MemoryStream _ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(
                    _ms, encryptor, CryptoStreamMode.Write))
                {
                    byte[] toEncryptBytes = Encoding.Unicode.GetBytes(openText);
                    cs.Write(toEncryptBytes, 0, toEncryptBytes.Length);
                    cs.FlushFinalBlock();
                    return Convert.ToBase64String(_ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Reverses encrypt: it Base64-decodes the input, decrypts it, and decodes the bytes as
        /// UTF-16. An empty string returns at once without touching the cipher, and input that is
        /// not Base64 makes Convert throw FormatException.
        /// </summary>
        private string decrypt(string encryptedText)
        {
            if (encryptedText == "")
            {
                return "";
            }
            RC2CryptoServiceProvider rc2CSP = new RC2CryptoServiceProvider();
            ICryptoTransform decryptor = rc2CSP.CreateDecryptor(
                Convert.FromBase64String(_key), Convert.FromBase64String(_iv));
            using (MemoryStream _ms = new MemoryStream(
                Convert.FromBase64String(encryptedText)))
            {
                using (CryptoStream cs = new CryptoStream(
                    _ms, decryptor, CryptoStreamMode.Read))
                {
                    List<Byte> textBytes = new List<byte>();
                    int b;
                    // ReadByte returns -1 at the end of the decrypted stream, after padding has
                    // been stripped, so the list ends up holding only the plaintext bytes.
                    do
                    {
                        b = cs.ReadByte();
                        if (b != -1)
                        {
                            textBytes.Add(Convert.ToByte(b));
                        }
                    } while (b != -1);

                    return Encoding.Unicode.GetString(textBytes.ToArray());
                }
            }
        }

        /// <summary>
        /// Keeps only the body and drops the status code, Retry-After and cancellation flag.
        /// Callers therefore cannot tell a network failure from an HTTP error without a body; they
        /// test the result with IsNullOrEmpty.
        /// </summary>
        private async Task<string> GetJsonResponse(String url, Dictionary<String, String>
            parameters, CancellationToken cancellationToken = default)
        {
            ServerResponse response = await SendRequest(url, parameters, cancellationToken);
            return response.Body;
        }

        /// <summary>
        /// Posts the parameters as application/x-www-form-urlencoded and reports problems through
        /// the returned ServerResponse instead of exceptions. Each early exit leaves StatusCode
        /// unset, and StatusCode stays null whenever no HTTP response arrived. HTTP error statuses
        /// come back from the WebException with their status, Retry-After and body filled in, so
        /// callers can classify them.
        /// </summary>
        private async Task<ServerResponse> SendRequest(String url, Dictionary<String, String>
            parameters, CancellationToken cancellationToken)
        {
            HttpWebRequest _request;
            ServerResponse result = new ServerResponse();

            // Checked before any work so that an operation already cancelled sends nothing and
            // reports WasCancelled.
            if (cancellationToken.IsCancellationRequested)
            {
                result.WasCancelled = true;
                return result;
            }

            // A blank URL or an empty parameter set sends nothing; the returned response has no
            // status and is not marked cancelled.
            if (string.IsNullOrWhiteSpace(url) || parameters == null ||
                !parameters.Any())
            {
                Console.WriteLine("Request was not sent because its URL or parameters were empty.");
                return result;
            }

            // Requests carrying an account identifier are refused locally when the identifier is
            // blank, or when a password entry exists and is blank. Requests without screensID,
            // such as the Apple status and validate calls, skip this check.
            if (parameters.TryGetValue("screensID", out string accountIdentifier))
            {
                if (string.IsNullOrWhiteSpace(accountIdentifier) ||
                    parameters.TryGetValue("password", out string accountCredential) &&
                        string.IsNullOrWhiteSpace(accountCredential))
                {
                    Console.WriteLine("Request was not sent because the account identifier or credential was empty.");
                    return result;
                }
            }

            String postData;
            try
            {
                // Joins key=value pairs with &. Values are percent-encoded by
                // Uri.EscapeDataString, except for keys ending in _uha, which are inserted
                // unchanged; null values become empty. Example: screensID "a b" and fb_uha "x"
                // give screensID=a%20b&fb_uha=x.
                postData = string.Join("&", parameters.Select(kvp => string.Format("{0}={1}",
                    kvp.Key, kvp.Key.EndsWith("_uha") ? (kvp.Value ?? "") :
                        Uri.EscapeDataString(kvp.Value ?? ""))));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating query string: " + ex.Message);
                return result;
            }

            try
            {
                _request = WebRequest.CreateHttp(url);
                _request.Method = "POST";
                _request.ContentType = "application/x-www-form-urlencoded";
                _request.Timeout = 30000;
                _request.ReadWriteTimeout = 30000;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error creating HttpWebRequest: " + ex.Message);
                return result;
            }

            // Cancelling the token aborts the request in flight, and the abort surfaces as a
            // WebException that the catch blocks report as WasCancelled. Disposing the
            // registration at the end of the block stops a late cancellation from aborting a
            // request that has already finished.
            using (CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(() => _request.Abort()))
            {
                HttpWebResponse httpResponse = null;

                System.Net.WebResponse response;

                try
                {
                    byte[] postBytes = System.Text.Encoding.ASCII.GetBytes(postData);
                    // ContentLength is set from the encoded bytes before the request stream is
                    // opened, so the body goes out with a fixed length.
                    _request.ContentLength = postBytes.Length;

                    using (Stream postStream = await _request.GetRequestStreamAsync())
                    {
                        await postStream.WriteAsync(
                            postBytes, 0, postBytes.Length);
                        await postStream.FlushAsync();
                    }

                    // Non-success statuses such as 401 or 503 make GetResponseAsync throw a
                    // WebException rather than return, which is why they are handled in the catch
                    // below.
                    response = await _request.GetResponseAsync();

                    using (httpResponse = (HttpWebResponse)response)
                    {
                        result.StatusCode = httpResponse.StatusCode;
                        result.RetryAfter = GetRetryAfter(httpResponse);
                        result.Body = await ReadResponseBody(httpResponse);
                    }
                }
                catch (WebException ex)
                {
                    // Checked first because an aborted request also arrives as a WebException; in
                    // the other order a user cancellation would be handled as a server or network
                    // failure.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.WasCancelled = true;
                    }
                    else if (ex.Response is HttpWebResponse errorResponse)
                    {
                        // An HTTP error response still carries a status, headers and often a JSON
                        // body. Reading them lets callers react to a 401, honour Retry-After, or
                        // show the server's message.
                        using (httpResponse = errorResponse)
                        {
                            result.StatusCode = errorResponse.StatusCode;
                            result.RetryAfter = GetRetryAfter(errorResponse);
                            result.Body = await ReadResponseBody(errorResponse);
                        }

                        Console.WriteLine(
                            $"HTTP request failed with status {(int)result.StatusCode.Value}.");
                    }
                    else
                    {
                        // No HTTP response arrived at all, for example a DNS, connection or
                        // timeout failure, so StatusCode stays null. The update and status callers
                        // report this as "No response from server."
                        Console.WriteLine("Network request failed: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.WasCancelled = true;
                    }
                    else
                    {
                        Console.WriteLine("Request failed: " + ex.Message);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the whole body as text, using StreamReader's default UTF-8 decoding with
        /// byte-order-mark detection. Returns null when the response has no stream.
        /// </summary>
        private static async Task<string> ReadResponseBody(
            HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    return await reader.ReadToEndAsync();
                }
            }
        }

        /// <summary>
        /// Accepts both Retry-After forms and clamps each at zero: a number of seconds, or an HTTP
        /// date converted to the time left from now. For example, "120" gives two minutes, "-5"
        /// gives zero, and a date already past gives zero; a missing or unparsable header gives
        /// null.
        /// </summary>
        private static TimeSpan? GetRetryAfter(HttpWebResponse response)
        {
            string headerValue = response.Headers["Retry-After"];

            if (string.IsNullOrWhiteSpace(headerValue))
            {
                return null;
            }

            if (int.TryParse(headerValue, out int seconds))
            {
                return TimeSpan.FromSeconds(Math.Max(0, seconds));
            }

            if (DateTimeOffset.TryParse(headerValue, out DateTimeOffset retryAt))
            {
                TimeSpan remaining = retryAt - DateTimeOffset.UtcNow;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }

            return null;
        }

        /// <summary>
        /// Shared by all instances. Random is not thread-safe, so each draw goes through
        /// _retryRandomLock.
        /// </summary>
        private static readonly Random _retryRandom = new Random();
        private static readonly object _retryRandomLock = new object();

        /// <summary>
        /// Draws a jitter factor evenly from [0.8, 1.2) and passes it, with the failure count and
        /// the server's Retry-After, to ComputerUpdateResilience.GetRetryDelay, returning its
        /// result. Example: NextDouble 0.5 gives 0.8 + 0.5 × 0.4 = 1.0.
        /// </summary>
        internal static TimeSpan GetRetryDelay(
            int failures,
            TimeSpan? retryAfter)
        {
            double jitterFactor;
            lock (_retryRandomLock)
            {
                jitterFactor = 0.8 + (_retryRandom.NextDouble() * 0.4);
            }

            return ComputerUpdateResilience.GetRetryDelay(
                failures,
                retryAfter,
                jitterFactor);
        }

        /// <summary>
        /// Parameters of the last update the server accepted with status 0. An identical next
        /// update returns success without a request; a forced update or ClearLocalAuthentication
        /// empties it.
        /// </summary>
        private Dictionary<String, String> lastDict = new Dictionary<String, String>();
        /// <summary>
        /// Guards lastDict and _lastComputerUpdateUtc, which the update path and
        /// ClearLocalAuthentication can reach from the timer thread and from callers at the same
        /// time.
        /// </summary>
        private readonly object _updateStateLock = new object();
        /// <summary>
        /// Supplies the cancellation token handed to authenticated requests and the Apple sign-in.
        /// CancelAndReset on sign-out cancels every operation holding the current token.
        /// </summary>
        private readonly AuthenticatedOperationLifetime _authenticatedOperations =
            new AuthenticatedOperationLifetime();
        /// <summary>
        /// Both flags are only ever 0 or 1 and change only through Interlocked, so at most one
        /// status fetch and one computer update run at a time.
        /// </summary>
        private int _statusFetchInProgress;
        private int _computerUpdateInProgress;
        private readonly object _appleSignInSync = new object();
        private readonly AppleSignInPoller _appleSignInPoller = new AppleSignInPoller();
        /// <summary>
        /// Non-null while an Apple sign-in is polling. It is read and written under
        /// _appleSignInSync, so a second start is refused and CancelSignInWithApple reaches the
        /// running sign-in.
        /// </summary>
        private System.Threading.CancellationTokenSource _appleSignInCancellation;
        /// <summary>
        /// Hourly status refresh. It starts only after stored authentication validates and stops
        /// whenever authenticated operations are cancelled or the manager is disposed.
        /// </summary>
        private System.Timers.Timer _fetchStatusTimer;
        
        /// <summary>
        /// Time the last computer update was sent, whatever its outcome, and used for the 5-second
        /// throttle. MinValue means no update has been sent since startup or the last clear.
        /// </summary>
        private DateTime _lastComputerUpdateUtc = DateTime.MinValue;
        private bool _disposed;
        /// <summary>
        /// True while signOut runs, so EnsureValidLocalAuthentication and isSignedIn report signed
        /// out during the server request.
        /// </summary>
        private bool _signingOut;

        /// <summary>
        /// Checks the stored identifier, password and auth type through IsValidAccount without
        /// passing a sign-out callback. signOut uses it to decide whether a server sign-out request
        /// is sent.
        /// </summary>
        private bool HasValidStoredAuthentication()
        {
            return ComputerUpdateResilience.IsValidAccount(
                AppSettings.GetCurrentScreensID(),
                AppSettings.GetPassword(),
                AppSettings.GetAuthType());
        }

        /// <summary>
        /// Gate for every authenticated call. It returns false while the manager is disposed or
        /// signing out, and when nothing at all is stored. Otherwise it passes the stored values to
        /// TryRunAuthenticatedRequest with SignOutLocally as its callback and returns that result.
        /// </summary>
        private bool EnsureValidLocalAuthentication()
        {
            if (_disposed || _signingOut)
            {
                return false;
            }

            string screensId = AppSettings.GetCurrentScreensID();
            string password = AppSettings.GetPassword();
            SCAuthType authType = AppSettings.GetAuthType();

            // All three values empty is the never-signed-in or already-cleared state. It is
            // reported as not signed in without consulting ComputerUpdateResilience.
            if (string.IsNullOrWhiteSpace(screensId) &&
                string.IsNullOrWhiteSpace(password) &&
                authType == SCAuthType.NotSet)
            {
                return false;
            }

            return ComputerUpdateResilience.TryRunAuthenticatedRequest(
                screensId,
                password,
                authType,
                SignOutLocally,
                null);
        }

        private CancellationToken GetAuthenticatedOperationsToken()
        {
            return _authenticatedOperations.Token;
        }

        /// <summary>
        /// Cancels requests holding the current authenticated token and stops the hourly refresh;
        /// the timer is started again only by StartAuthenticatedBackgroundTasks.
        /// </summary>
        private void CancelAuthenticatedOperations()
        {
            _authenticatedOperations.CancelAndReset();

            _fetchStatusTimer?.Stop();
        }

        /// <summary>
        /// Starts the hourly refresh only when the stored account validates, so it must run after a
        /// sign-in has written identifier and password to AppSettings.
        /// </summary>
        private void StartAuthenticatedBackgroundTasks()
        {
            if (_disposed || !EnsureValidLocalAuthentication())
            {
                return;
            }

            _fetchStatusTimer?.Start();
        }

        /// <summary>
        /// Used when the server rejects the stored account. It performs a full local sign-out:
        /// requests are cancelled, settings are cleared, and the callback fires if anything was
        /// stored.
        /// </summary>
        private void InvalidateLocalAuthentication()
        {
            SignOutLocally();
        }

        /// <summary>
        /// Creates the per-user registry key when missing, so the port accessors can open it, and
        /// builds an hourly auto-resetting status timer. When a valid account is already stored, it
        /// starts the timer and fires one status fetch.
        /// </summary>
        public SCUserAccountManager()
        {
            using (RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(STR_SOFTWARE_KEY, true))
            {
            }

            // 60 × 60 × 1000 = 3,600,000 ms, which is one hour. The first tick comes an hour after
            // Start, so the fetch below covers startup.
            _fetchStatusTimer = new Timer(60 * 60 * 1000);
            _fetchStatusTimer.Elapsed += new ElapsedEventHandler(OnFetchStatusTimer);
            _fetchStatusTimer.AutoReset = true;

            if (EnsureValidLocalAuthentication())
            {
                StartAuthenticatedBackgroundTasks();
                // The task is discarded, so the constructor returns without waiting on the network
                // and ignores the result.
                _ = fetchScreensIdStatus();
            }
        }

        /// <summary>
        /// Cancels the running Apple sign-in, if there is one. StartSignInWithApple returns (false,
        /// null, null) once the poller reports the cancellation.
        /// </summary>
        internal void CancelSignInWithApple()
        {
            lock (_appleSignInSync)
            {
                _appleSignInCancellation?.Cancel();
            }
        }

        /// <summary>
        /// A second call returns at once. Once _disposed is set, EnsureValidLocalAuthentication
        /// returns false, so queued timer ticks and later authenticated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _authenticatedOperations.Dispose();

            _fetchStatusTimer?.Stop();
            _fetchStatusTimer?.Dispose();
        }

        /// <summary>
        /// async void because it is a timer event handler. The catch keeps an exception from
        /// escaping the handler, where it would be raised on the thread pool and end the process.
        /// </summary>
        private async void OnFetchStatusTimer(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (EnsureValidLocalAuthentication())
                {
                    await fetchScreensIdStatus();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Account status refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports this computer's addresses, ports, mapping mode, router and Windows details. The
        /// tuple is (success, identifier, message, credentials rejected, retry delay, should
        /// retry), and the fourth element is true only when local or server-side authentication
        /// failed. An update matching the last accepted one succeeds without a request; otherwise
        /// one update may be in flight and one may be sent per 5 seconds.
        /// </summary>
        public async Task<(bool, String, String, bool, TimeSpan?, bool)> sendUpdateToServerAsync(
            System.Net.IPAddress publicIpAddress, String customAddress, UInt16 publicPort,
            PCMappingMode mode, String routerManufacturer, Dictionary<String, String>
            wininfo, String status, bool forceUpdate = false)
        {
            if (!EnsureValidLocalAuthentication())
            {
                return (false, null, "Local account information is invalid.", true, null, false);
            }

            CancellationToken cancellationToken = GetAuthenticatedOperationsToken();

            // The flag goes from 0 to 1 only for the caller that wins and is reset in the finally.
            // A concurrent caller gets a retryable result with a 5-second delay instead of
            // waiting.
            if (Interlocked.CompareExchange(ref _computerUpdateInProgress, 1, 0) != 0)
            {
                return (false, AppSettings.GetCurrentScreensID(),
                    "Computer update already in progress.", false,
                    TimeSpan.FromSeconds(5), true);
            }

            try
            {
            string strWinInfo = "";
            if (wininfo != null) {
                // DataContractJsonSerializer writes a Dictionary<string,string> as an array of
                // Key/Value objects rather than a JSON object. A null wininfo is sent as an empty
                // string.
                DataContractJsonSerializer ser =
                    new DataContractJsonSerializer(typeof(Dictionary<string, string>));
                using (MemoryStream ms = new MemoryStream())
                {
                    ser.WriteObject(ms, wininfo);
                    strWinInfo = Encoding.Default.GetString(ms.ToArray());
                }
            }
            String ip = publicIpAddress != null ? publicIpAddress.ToString() : "0.0.0.0";

            // Starts from the stored identity. The keys added below must not already be present,
            // because Dictionary.Add throws on a duplicate key.
            Dictionary<String, String> paramsDict = authenticationParameters(
                AppSettings.GetCurrentScreensID(), AppSettings.GetPassword());
            // Ports come from the registry and default to 5900 and 22 when the values are absent.
            paramsDict.Add("vncPort", getVncPort().ToString());
            paramsDict.Add("sshPort", getSshPort().ToString());
            paramsDict.Add("IPAddress", ip);
            paramsDict.Add("SCServiceCustomAddress", customAddress ?? "");
            paramsDict.Add("SCServicePort", publicPort.ToString());
            paramsDict.Add("localIPAddress", SCSystemInformation.localIPAddress().ToString());
            paramsDict.Add("MappedService", AppSettings.IsSSHEnabled() ? "ssh" : "vnc");

            paramsDict.Add("manualMode", ((UInt16)mode).ToString());

            paramsDict.Add("rm", routerManufacturer ?? "Unknown");
            paramsDict.Add("lastMappingStatus", status ?? "");
            paramsDict.Add("versionInfo", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            paramsDict.Add("wininfo", strWinInfo);
            // serviceLastErrorType and awakeStatus are sent as 0 by this method.
            paramsDict.Add("serviceLastErrorType", "0");

            paramsDict.Add("awakeStatus", "0");

            lock (_updateStateLock)
            {
                // A forced update empties lastDict so the comparison below cannot match; the
                // request is still subject to the 5-second throttle.
                if (forceUpdate)
                {
                    lastDict.Clear();
                }

                // If we are the same as last request, do nothing
                if (DictionariesEqual(lastDict, paramsDict))
                {
                    return (true, AppSettings.GetCurrentScreensID(), null,
                        false, null, false);
                }

                // Throttle: if the previous send was less than 5 seconds ago, the caller gets a
                // retryable result with the time left. Example: a send 2 s ago gives a delay of 3
                // s. MinValue marks that no send has happened yet.
                TimeSpan elapsed = DateTime.UtcNow - _lastComputerUpdateUtc;
                if (_lastComputerUpdateUtc != DateTime.MinValue &&
                    elapsed < TimeSpan.FromSeconds(5))
                {
                    return (false, AppSettings.GetCurrentScreensID(),
                        "Computer update throttled.", false,
                        TimeSpan.FromSeconds(5) - elapsed, true);
                }

                // The timestamp is taken before sending and inside the lock, so an update that
                // then fails still counts toward the throttle.
                _lastComputerUpdateUtc = DateTime.UtcNow;
            }

            // Sent outside the lock with the token captured earlier, so a sign-out during the
            // request aborts it.
            ServerResponse response = await SendRequest(
                kSCComputerUpdateURL, paramsDict, cancellationToken);
            if (response.WasCancelled)
            {
                return (false, AppSettings.GetCurrentScreensID(),
                    "Computer update cancelled.", false, null, false);
            }

            // The first classification uses only the HTTP status, so authentication is judged
            // before the body is examined.
            ComputerUpdateOutcome httpOutcome = ComputerUpdateResilience.Classify(
                new ComputerUpdateResponseInfo
                {
                    HttpStatusCode = response.StatusCode
                });

            // The callback given here is InvalidateLocalAuthentication. When the call returns
            // true, the result carries a null identifier and the credentials-rejected flag.
            if (ComputerUpdateResilience.SignOutIfInvalidAuthentication(
                httpOutcome,
                InvalidateLocalAuthentication))
            {
                return (false, null, "Server rejected the account credentials.",
                    true, null, false);
            }

            // Without a body there is no application status, so the retry flag depends only on the
            // HTTP outcome being transient. Example: a 503 with an empty body returns "Server
            // returned HTTP 503." and any Retry-After the server sent.
            if (string.IsNullOrWhiteSpace(response.Body))
            {
                string message = response.StatusCode.HasValue
                    ? $"Server returned HTTP {(int)response.StatusCode.Value}."
                    : "No response from server.";

                bool shouldRetry = httpOutcome ==
                    ComputerUpdateOutcome.TransientFailure;

                return (false, AppSettings.GetCurrentScreensID(), message,
                    false, response.RetryAfter, shouldRetry);
            }

                ComputerResult result;
                try
                {
                    // System.Text.Json matches property names case-sensitively by default. A JSON
                    // null literal yields null, which is handled below.
                    result = JsonSerializer.Deserialize<ComputerResult>(response.Body);
                }
                catch (JsonException ex)
                {
                    Console.WriteLine("JSON deserialization error: " + ex.Message);
                    bool shouldRetry = httpOutcome ==
                        ComputerUpdateOutcome.TransientFailure;

                    return (false, AppSettings.GetCurrentScreensID(), ex.Message,
                        false, response.RetryAfter, shouldRetry);
                }

                if (result == null)
                {
                    bool shouldRetry = httpOutcome ==
                        ComputerUpdateOutcome.TransientFailure;

                    return (false, AppSettings.GetCurrentScreensID(),
                        "Server returned an empty update result.", false,
                        response.RetryAfter, shouldRetry);
                }

                int statusCode = result.statusCode;
                string serverMessage = result.message;
                // The second classification adds the application statusCode and Retry-After to the
                // HTTP status. Its outcome decides sign-out, retry or permanent failure before the
                // plain status-code check.
                ComputerUpdateOutcome applicationOutcome =
                    ComputerUpdateResilience.Classify(new ComputerUpdateResponseInfo
                    {
                        HttpStatusCode = response.StatusCode,
                        ApplicationCode = statusCode,
                        RetryAfter = response.RetryAfter
                    });

                if (ComputerUpdateResilience.SignOutIfInvalidAuthentication(
                    applicationOutcome,
                    InvalidateLocalAuthentication))
                {
                    return (false, null, serverMessage,
                        true, null, false);
                }

                if (applicationOutcome ==
                    ComputerUpdateOutcome.TransientFailure)
                {
                    return (false, AppSettings.GetCurrentScreensID(),
                        serverMessage, false, response.RetryAfter, true);
                }

                if (applicationOutcome ==
                    ComputerUpdateOutcome.PermanentFailure)
                {
                    return (false, AppSettings.GetCurrentScreensID(),
                        serverMessage ?? $"Server returned HTTP {(int?)response.StatusCode ?? 0}.", false,
                        response.RetryAfter, false);
                }

                // Only statusCode 0 counts as accepted, and only then are the sent parameters
                // remembered. A rejected or failed update is therefore sent again in full next
                // time.
                if (statusCode == kSCExternalServiceStatusOK)
                {
                    lock (_updateStateLock)
                    {
                        lastDict = paramsDict;
                    }

                    return (true, AppSettings.GetCurrentScreensID(),
                        serverMessage, false, null, false);
                }

                // Any other code not classified above becomes a non-retryable failure carrying the
                // server's message.
                return (false, AppSettings.GetCurrentScreensID(),
                    serverMessage ?? "Server rejected the computer update.", false,
                    response.RetryAfter, false);
            }
            finally
            {
                // Reset in finally so an exception during serialization or the request cannot
                // leave later updates refused as already in progress.
                Interlocked.Exchange(ref _computerUpdateInProgress, 0);
            }
        }

        /// <summary>
        /// Delegates the comparison; the update path uses it to skip resending unchanged
        /// parameters.
        /// </summary>
        private static bool DictionariesEqual(Dictionary<string, string> first,
            Dictionary<string, string> second)
        {
            return ComputerUpdateResilience.DictionariesEqual(first, second);
        }

        /// <summary>
        /// Builds the base fields for every account request: the identity, the MAC address, the
        /// UUID and host names, fixed app identifiers and os code 4. device and ComputerName drop
        /// the first ".local" and everything after it, while LocalHostname keeps the full name.
        /// Example: "office-pc.local" gives device "office-pc".
        /// </summary>
        private Dictionary<String, String> authenticationParameters(String screensId, String password)
        {
            string hostname = AppSettings.GetHostname();
            int localSuffix = hostname.IndexOf(".local",
                StringComparison.OrdinalIgnoreCase);
            // Using > 0 rather than >= 0 leaves a name that starts with ".local" unchanged;
            // cutting it would leave an empty string.
            if (localSuffix > 0)
            {
                hostname = hostname.Substring(0, localSuffix);
            }

            // The password appears twice: as password, which is percent-encoded, and as fb_uha,
            // which is sent as given because of its suffix. Callers add their request-specific
            // keys to the returned dictionary.
            return new Dictionary<string, string>{
                {"screensID", (screensId ?? "").Trim()},
                {"password", password ?? ""},
                {"MacAddress", SCSystemInformation.getMACAddress()},
                {"UUID", AppSettings.GetUUID()},
                {"device", hostname},
                {"LocalHostname", AppSettings.GetHostname()},
                {"app", "Screens Connect Windows"},
                {"bundleID", "com.garnenix.screens.connect.windows"},
                {"os", "4"},
                {"ComputerName", hostname},
                {"fb_uha", password}
            };
        }

        /// <summary>
        /// Exchanges the Apple user id and token from polling for the account identifier. Only
        /// success true with a non-blank user_id counts; a false success or an empty body ends in
        /// the generic failure message. The request carries no screensID, so SendRequest's
        /// credential check does not apply.
        /// </summary>
        public async Task<(bool Success, String AccountIdentifier, String ErrorMessage)> ValidateSignInWithApple(String userId, String token)
        {
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(token))
            {
                return (false, null, "Apple account information is missing.");
            }

            Dictionary<String, String> idTokenParams = new Dictionary<string, string>
            {
                { "user_id", userId },
                { "token", token }
            };

            try
            {
                String jsonString = await GetJsonResponse(
                    kSignInWithAppleValidateURL, idTokenParams);

                if (!string.IsNullOrWhiteSpace(jsonString))
                {
                    try
                    {
                        var response = JsonSerializer.Deserialize<AuthStatusResult>(jsonString);
                        if (response != null && response.success && !string.IsNullOrWhiteSpace(response.user_id))
                        {
                            return (true, response.user_id, null);
                        }
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine("JSON deserialization error: " + ex.Message);
                        return (false, null, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Sign in with Apple polling error: " + ex.Message);
                return (false, null, ex.Message);
            }

            return (false, null, "Failed to sign in with Apple");
        }

        /// <summary>
        /// Runs the browser-based Apple flow. It registers a cancellation source, opens the start
        /// page with a new GUID login token in the default browser, polls the status endpoint with
        /// that token, and validates the returned user id and token. A cancelled poll returns false
        /// with a null message, and nothing is written to AppSettings here.
        /// </summary>
        public async Task<(bool, String, String)> StartSignInWithApple()
        {
            CancellationTokenSource cancellation;
            lock (_appleSignInSync)
            {
                if (_disposed)
                {
                    return (false, null, "The account manager is closed.");
                }
                if (_appleSignInCancellation != null)
                {
                    return (false, null, "Sign in with Apple is already in progress.");
                }
                // Linking to the authenticated-operations token means sign-out cancels the poll as
                // well as CancelSignInWithApple. The source is stored inside the lock, so two
                // concurrent starts cannot both pass the null check.
                cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                    _authenticatedOperations.Token);
                _appleSignInCancellation = cancellation;
            }

            try
            {
                String loginToken = Guid.NewGuid().ToString();

                // The URL opens in the default browser. An exception from Process.Start skips
                // polling but still runs the cleanup in finally.
                Process.Start(SCHTTPUtils.BrowserStartInfo(kSignInWithAppleStartURL + loginToken));

                Dictionary<String, String> parameters = new Dictionary<string, string>
                {
                    { "login_token", loginToken }
                };

                // Each poll attempt sends only login_token. The poller controls pacing and when to
                // stop, and passes its own token into each request.
                AppleSignInPollingResult pollResult = await _appleSignInPoller.PollAsync(
                    token => SendRequest(kSignInWithAppleStatusURL, parameters, token),
                    cancellation.Token);

                if (pollResult.Cancelled)
                {
                    return (false, null, null);
                }

                if (!pollResult.Success)
                {
                    return (false, null, pollResult.Message);
                }

                return await ValidateSignInWithApple(
                    pollResult.Status.user_id,
                    pollResult.Status.token);
            }
            finally
            {
                // Clears the slot only if it still holds this source, so cleanup cannot erase a
                // different sign-in's source; the source is disposed after the lock is released.
                lock (_appleSignInSync)
                {
                    if (ReferenceEquals(_appleSignInCancellation, cancellation))
                    {
                        _appleSignInCancellation = null;
                    }
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Runs Google's installed-app OAuth flow for the openid scope and checks the returned ID
        /// token with GoogleJsonWebSignature. It returns (success, subject, ID token, error).
        /// NullDataStore keeps no tokens between calls, and any exception, such as a failed
        /// validation, becomes a failure carrying its message.
        /// </summary>
        public async Task<(bool, String, String, String)> StartSignInWithGoogle()
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = "<GOOGLE_OAUTH_CLIENT_ID>",
                    ClientSecret = "<GOOGLE_OAUTH_CLIENT_SECRET>"
                };

                var scopes = new string[] { "openid" };

                var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    clientSecrets,
                    scopes,
                    "user",
                    CancellationToken.None,
                    new NullDataStore());

                if (credential == null || credential.Token == null)
                {
                    return (false, null, null, "Failed to obtain Google authentication token");
                }

                var idToken = credential.Token.IdToken;

                // Validate idToken to obtain username
                if (string.IsNullOrEmpty(idToken))
                {
                    return (false, null, null, "Failed to obtain Google ID token");
                }

                // ValidateAsync checks the token's signature and lifetime; Subject is Google's
                // user id for the account and is returned as the username.
                var payload = await GoogleJsonWebSignature.ValidateAsync(idToken);

                string username = payload.Subject;

                return (true, username, idToken, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Google sign-in failed: " + ex.Message);
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Signs in with an Apple or Google identifier and derives the password from the identifier
        /// plus a provider suffix; for example, Google identifier "abc" gives "abc.google.com".
        /// Other auth types return without a request. A parsed reply goes to HandleSignInResult,
        /// which stores the account on success.
        /// </summary>
        public async Task<(bool, Int32, String, String)> SignInWithPartner(String identifier, SCAuthType authType)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return (false, -1, identifier, "Account identifier is missing.");
            }

            string password = "";

            switch (authType)
            {
                case SCAuthType.Apple:
                    password = identifier + ".apple.com";
                    break;
                case SCAuthType.Google:
                    password = identifier + ".google.com";
                    break;
                default:
                    return (false, -1, null, "Auth type not supported");
            }

            Dictionary<String, String> parameters = authenticationParameters(
                identifier, password);

            String jsonString = await GetJsonResponse(kSCUserSignInWithPartnerURL,
                parameters, CancellationToken.None);

            // An empty body covers a failed request, an HTTP error without a body and a request
            // refused locally. Each is reported as a missing account with code -1.
            if (string.IsNullOrEmpty(jsonString))
            {
                return (false, -1, identifier, "Screens Account Does Not Exist");
            }
            
            try
            {
                var result = JsonSerializer.Deserialize<ComputerResult>(jsonString);
                return HandleSignInResult(result, identifier, password, authType);
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return (false, -1, identifier, ex.Message);
            }
        }

        /// <summary>
        /// Email sign-in. The input is checked locally, the identifier is trimmed, and the
        /// endpoint's JSON goes to HandleSignInResult. The tuple is (success, server status or -1,
        /// identifier, message).
        /// </summary>
        public async Task<(bool, Int32, String, String)> signIn(String screensId, String password)
        {
            if (!ComputerUpdateResilience.IsValidAccount(
                screensId,
                password,
                SCAuthType.Email))
            {
                return (false, -1, screensId,
                    "Enter a valid email address and password.");
            }
            screensId = screensId.Trim();

            Dictionary<String, String> parameters = authenticationParameters(screensId, password);

            String jsonString = await GetJsonResponse(kSCUserSignInURL, parameters,
                CancellationToken.None);
            
            if (string.IsNullOrEmpty(jsonString))
            {
                return (false, -1, screensId, "Screens Account Does Not Exist");
            }

            try
            {
                var result = JsonSerializer.Deserialize<ComputerResult>(jsonString);
                return HandleSignInResult(result, screensId, password, SCAuthType.Email);
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return (false, -1, screensId, ex.Message);
            }
        }

        /// <summary>
        /// Turns a sign-in reply into the public tuple and updates AppSettings. Status 21 stores
        /// the identifier, password and 2FA preference and starts the hourly refresh. Status 25
        /// stores the account as unverified and reports failure. Status 42 stores the identifier
        /// and 2FA preference without the password and reports success. Other codes store nothing
        /// beyond the auth type.
        /// </summary>
        private (bool, int, string, string) HandleSignInResult(ComputerResult result, String screensId, String password, SCAuthType authType)
        {
            if (result == null)
            {
                return (false, -1, screensId,
                    "Server returned an invalid sign-in response.");
            }

            int statusCode = result.statusCode;
            string message = result.message;

            // Stored for every non-null reply, including wrong-password and not-found replies, so
            // GetAuthType reflects the last attempt until a sign-out clears it.
            AppSettings.SetAuthType(authType);

            switch (statusCode)
            {
                case kSCExternalServiceScreensIDSignedIn:
                    AppSettings.SetCurrentScreensID(screensId);
                    AppSettings.SetScreensIDUnverified(false);
                    AppSettings.SetPassword(password);
                    AppSettings.SetWants2FA(result.wants2fa);
                    // The password is stored before this call, because
                    // StartAuthenticatedBackgroundTasks validates the stored account and would not
                    // start the timer without it.
                    StartAuthenticatedBackgroundTasks();
                    _ = fetchScreensIdStatus();
                    return (true, statusCode, screensId, message);

                case kSCExternalServiceScreensIDNotVerified:
                    AppSettings.SetCurrentScreensID(screensId);
                    AppSettings.SetScreensIDUnverified(true);
                    AppSettings.SetPassword(password);
                    // don't let user in if we are not verified.
                    return (false, statusCode, screensId, message);

                case kSCExternalServiceStatusScreensIdNotFound:
                    // username not found
                    return (false, statusCode, screensId, message);

                case kSCExternalServiceStatusScreensIdWrongPassword:
                    // wrong password
                    return (false, statusCode, screensId, message);

                case kSCExternalServiceWaitingForAuth:
                    AppSettings.SetCurrentScreensID(screensId);
                    AppSettings.SetScreensIDUnverified(false);
                    AppSettings.SetWants2FA(result.wants2fa);
                    return (true, statusCode, screensId, message);
            }

            // Unlisted codes fall back to the server message, or to the network-down resource
            // string when that message is null.
            return (false, statusCode, screensId, message ?? Resources.STR_ERROR_NETWORK_DOWN);
        }

        /// <summary>
        /// Sends the wanted two-factor setting as wants2faw, "1" or "0", with the stored
        /// credentials. A 401 or status 49 signs out locally. Status 46 stores the server's
        /// wants2fa value and shows its message as a success. Any other status shows the message as
        /// an error, and an empty body or invalid JSON returns false without a dialog.
        /// MessageBox.Show blocks the calling thread until the box is dismissed.
        /// </summary>
        public async Task<bool> update2FAPreference(bool wants2fa)
        {
            if (!EnsureValidLocalAuthentication())
            {
                return false;
            }

            CancellationToken cancellationToken = GetAuthenticatedOperationsToken();

            var parameters = authenticationParameters(
                AppSettings.GetCurrentScreensID(),
                AppSettings.GetPassword());
            parameters["wants2faw"] = wants2fa ? "1" : "0";

            ServerResponse response = await SendRequest(kUpdate2FAUrl, parameters,
                cancellationToken);

            // Only 401 is treated as credential rejection here; other HTTP errors go on to the
            // body check.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                InvalidateLocalAuthentication();
                return false;
            }

            String jsonString = response.Body;

            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return false;
            }

            try
            {
                var result = JsonSerializer.Deserialize<ComputerResult>(jsonString);
                int statusCode = result.statusCode;
                
                if (statusCode == kSCExternalServiceInvalidRequestEmail)
                {
                    InvalidateLocalAuthentication();
                    return false;
                }
                else if (statusCode == kSCExternalService2FAUpdated)
                {
                    AppSettings.SetWants2FA(result.wants2fa);
                    MessageBox.Show(result.message, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
                else
                {
                    MessageBox.Show(result.message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Confirms a two-factor sign-in by adding the code as vc to the usual parameters. Status
        /// 21 stores the account, password and 2FA preference and starts the hourly refresh. Status
        /// 25 stores the account as unverified, and 43, 45, 19 and 20 report failure without
        /// storing anything.
        /// </summary>
        public async Task<(bool, Int32, String, String)> verifySignIn(String screensId, String password, String code)
        {
            if (!ComputerUpdateResilience.IsValidAccount(
                screensId,
                password,
                SCAuthType.Email))
            {
                return (false, -1, screensId,
                    "Account identifier or credential is missing.");
            }

            // Unlike signIn, the identifier is not trimmed here, so it is sent and stored exactly
            // as given.
            Dictionary<String, String> parameters = authenticationParameters(screensId, password);
            parameters["vc"] = code;

            String jsonString = await GetJsonResponse(kSignInConfirmUrl, parameters,
                CancellationToken.None);

            int statusCode = 0;
            String message = "";

            if (string.IsNullOrEmpty(jsonString))
            {
                return (false, -1, screensId, "Screens Account Does Not Exist");
            }

            try
            {
                var result = JsonSerializer.Deserialize<ComputerResult>(jsonString);

                statusCode = result.statusCode;
                message = result.message;

                switch (statusCode)
                {
                    case kSCExternalServiceInvalidVerificationCode:
                    {
                        return (false, statusCode, screensId, message);
                    }
                    case kSCExternalServiceVerificationCodeExpired:
                    {
                        return (false, statusCode, screensId, message);
                    }
                    case kSCExternalServiceScreensIDSignedIn:
                    {
                        AppSettings.SetCurrentScreensID(screensId);
                        AppSettings.SetScreensIDUnverified(false);
                        AppSettings.SetWants2FA(result.wants2fa);
                        AppSettings.SetPassword(password);
                        StartAuthenticatedBackgroundTasks();
                        _ = fetchScreensIdStatus();

                        return (true, statusCode, screensId, message);
                    }

                    case kSCExternalServiceScreensIDNotVerified:
                    {
                        AppSettings.SetCurrentScreensID(screensId);
                        AppSettings.SetScreensIDUnverified(true);
                        AppSettings.SetPassword(password);
                        // don't let user in if we are not verified.
                        return (false, statusCode, screensId, message);
                    }

                    case kSCExternalServiceStatusScreensIdNotFound:
                        // username not found
                        return (false, statusCode, screensId, message);

                    case kSCExternalServiceStatusScreensIdWrongPassword:
                        // wrong password
                        return (false, statusCode, screensId, message);
                }
                return (false, statusCode, screensId, message ?? Resources.STR_ERROR_NETWORK_DOWN);
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return (false, statusCode, screensId, ex.Message);
            }
        }

        /// <summary>
        /// Asks the server for a new verification code. Status 42 is the only success. Status 44
        /// means the request was refused, and 25 stores the account as unverified; other codes
        /// change nothing.
        /// </summary>
        public async Task<(bool, Int32, String, String)> resendVerificationCode(String screensId, String password)
        {
            if (!ComputerUpdateResilience.IsValidAccount(
                screensId,
                password,
                SCAuthType.Email))
            {
                return (false, -1, screensId,
                    "Account identifier or credential is missing.");
            }

            Dictionary<String, String> parameters = authenticationParameters(screensId, password);

            String jsonString = await GetJsonResponse(kResendCodeUrl, parameters,
                CancellationToken.None);

            int statusCode = 0;
            String message = "";

            if (string.IsNullOrEmpty(jsonString))
            {
                return (false, -1, screensId, "Screens Account Does Not Exist");
            }
            
            try
            {
                var result = JsonSerializer.Deserialize<ComputerResult>(jsonString);
                statusCode = result.statusCode;
                message = result.message;
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return (false, statusCode, screensId, ex.Message);
            }

            switch (statusCode)
            {
                case kSCExternalServiceWaitingForAuth:
                {
                    return (true, statusCode, screensId, message);
                }
                case kSCExternalServiceInvalidVerificationCodeRequest:
                {
                    return (false, statusCode, screensId, message);
                }

                case kSCExternalServiceScreensIDNotVerified:
                {
                    AppSettings.SetCurrentScreensID(screensId);
                    AppSettings.SetScreensIDUnverified(true);
                    AppSettings.SetPassword(password);
                    // don't let user in if we are not verified.
                    return (false, statusCode, screensId, message);
                }

                case kSCExternalServiceStatusScreensIdNotFound:
                    // username not found
                    return (false, statusCode, screensId, message);

                case kSCExternalServiceStatusScreensIdWrongPassword:
                    // wrong password
                    return (false, statusCode, screensId, message);
            }
            return (false, statusCode, screensId, message ?? Resources.STR_ERROR_NETWORK_DOWN);
        }

        /// <summary>
        /// Refreshes the account status and is the path by which the server ends a local session.
        /// Status 0 or 21 stores the 2FA preference unless the reply is flagged unregistered, and
        /// 25 counts as success. Status 49, 19 or 20, the unregistered flag and HTTP 401 sign out
        /// locally. The code is -1 when not signed in and -2 for a fetch already running,
        /// cancellation or an unreadable reply; an empty body returns the HTTP status.
        /// </summary>
        public async Task<(bool, Int32, String)> fetchScreensIdStatus()
        {
            if (!EnsureValidLocalAuthentication())
            {
                return (false, -1, "Not signed in or local account information is invalid.");
            }

            CancellationToken cancellationToken = GetAuthenticatedOperationsToken();
            // Setting 1 unconditionally is harmless, because a caller that finds the flag already
            // 1 returns before the try and never resets it; only the caller that set it resets it
            // in finally.
            if (Interlocked.Exchange(ref _statusFetchInProgress, 1) != 0)
            {
                return (false, -2, "Account status request already in progress.");
            }

            String message = "";

            try
            {
                Dictionary<String, String> parameters = authenticationParameters(AppSettings.GetCurrentScreensID(), AppSettings.GetPassword());

                ServerResponse response = await SendRequest(kSignInStatusUrl, parameters,
                    cancellationToken);

                if (response.WasCancelled)
                {
                    return (false, -2, "Account status request cancelled.");
                }

                // A 401 is acted on before the body is read, because an error response may carry
                // no JSON.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    InvalidateLocalAuthentication();
                    return (false, 401, "Server rejected the account credentials.");
                }

                if (string.IsNullOrWhiteSpace(response.Body))
                {
                    return (false, response.StatusCode.HasValue
                        ? (int)response.StatusCode.Value : -2,
                        response.StatusCode.HasValue
                            ? $"Server returned HTTP {(int)response.StatusCode.Value}."
                            : "No response from server.");
                }

                // Invalid JSON is caught below and returns -2. Any other exception propagates
                // after the finally resets the flag.
                var result = JsonSerializer.Deserialize<ComputerResult>(response.Body);
                if (result == null)
                {
                    return (false, -2, "Server returned an invalid account status response.");
                }
                message = result.message;

                if (result.statusCode == kSCExternalServiceInvalidRequestEmail)
                {
                    InvalidateLocalAuthentication();
                    return (false, result.statusCode, message);
                }
                switch (result.statusCode)
                {
                    // 0 is treated the same as 21, signed in.
                    case kSCExternalServiceStatusOK:
                    case kSCExternalServiceScreensIDSignedIn:
                    {
                        // A reply flagged unregistered signs out locally even when its status is
                        // otherwise good.
                        if (result.unregistered)
                        {
                            InvalidateLocalAuthentication();
                            return (false, result.statusCode, message);
                        }
                        AppSettings.SetWants2FA(result.wants2fa);
                        return (true, result.statusCode, message);
                    }
                    case kSCExternalServiceScreensIDNotVerified:
                    {
                        return (true, result.statusCode, message);
                    }
                    case kSCExternalServiceStatusScreensIdNotFound:
                    case kSCExternalServiceStatusScreensIdWrongPassword:
                    {
                        InvalidateLocalAuthentication();
                        return (false, result.statusCode, message);
                    }
                }
                return (false, result.statusCode, message ?? Resources.STR_ERROR_NETWORK_DOWN);
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return (false, -2, ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _statusFetchInProgress, 0);
            }
        }

        /// <summary>
        /// Signs out on the server and always signs out locally. Credentials are read before
        /// anything is cleared, and _signingOut makes status checks report signed out. Pending
        /// authenticated requests are cancelled before the sign-out request, which uses
        /// CancellationToken.None so that cancellation cannot stop it. The success element reflects
        /// only the server's reply.
        /// </summary>
        public async Task<(bool, String, String)> signOut()
        {
            String accountIdentifier = AppSettings.GetCurrentScreensID();
            String password = AppSettings.GetPassword();
            bool hadValidAccount = HasValidStoredAuthentication();
            ServerResponse response = null;

            _signingOut = true;
            CancelAuthenticatedOperations();

            try
            {
                // With no valid stored account no request is sent, and the method returns the
                // could-not-reach message after clearing local state.
                if (hadValidAccount)
                {
                    Dictionary<String, String> parameters = authenticationParameters(
                        accountIdentifier, password);

                    response = await SendRequest(kSCUserSignOutURL, parameters,
                        CancellationToken.None);
                }
            }
            finally
            {
                // Runs in finally, so the local account is cleared and the callback fires even
                // when the request throws.
                ClearLocalAuthentication();
                _signingOut = false;
                if (callback != null)
                {
                    callback(false);
                }
            }

            // The local sign-out has already happened; these results describe only the server
            // side.
            if (response == null || string.IsNullOrWhiteSpace(response.Body))
            {
                return (false, null, "Signed out locally; the server could not be reached.");
            }

            try
            {
                ComputerResult result = JsonSerializer.Deserialize<ComputerResult>(response.Body);
                if (result == null)
                {
                    return (false, null, "Signed out locally; server returned an invalid response.");
                }
                int statusCode = result.statusCode;

                // Both 13 (alias does not exist) and 22 (signed out) count as signed out on the
                // server.
                if (statusCode == kSCExternalServiceStatusAliasDoesNotExists ||
                    statusCode == kSCExternalServiceScreensIDSignedOut)
                {
                    return (true, null, result.message);
                }

                return (false, null, result.message ?? Resources.STR_ERROR_NETWORK_DOWN);
            }
            catch (JsonException ex)
            {
                Console.WriteLine("JSON deserialization error: " + ex.Message);
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Cancels authenticated work, clears the stored account and resets the signing-out flag.
        /// The callback fires only if something was stored beforehand, so repeated calls notify
        /// once.
        /// </summary>
        public void SignOutLocally()
        {
            bool changedState = !string.IsNullOrWhiteSpace(
                    AppSettings.GetCurrentScreensID()) ||
                !string.IsNullOrWhiteSpace(AppSettings.GetPassword()) ||
                AppSettings.GetAuthType() != SCAuthType.NotSet;

            CancelAuthenticatedOperations();
            ClearLocalAuthentication();
            _signingOut = false;
            if (changedState)
            {
                callback?.Invoke(false);
            }
        }

        /// <summary>
        /// Resets every stored account setting and the update bookkeeping, so the first update
        /// after a new sign-in is neither skipped as unchanged nor throttled.
        /// </summary>
        private void ClearLocalAuthentication()
        {
            AppSettings.SetCurrentScreensID("");
            AppSettings.SetPassword("");
            AppSettings.SetScreensIDUnverified(false);
            AppSettings.SetWants2FA(false);
            AppSettings.SetAuthType(SCAuthType.NotSet);
            lock (_updateStateLock)
            {
                lastDict.Clear();
                _lastComputerUpdateUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// A stored password is required in addition to EnsureValidLocalAuthentication. The
        /// status-42 path of HandleSignInResult stores no password and so does not make this true
        /// by itself.
        /// </summary>
        public bool isSignedIn()
        {
            if (_signingOut || string.IsNullOrWhiteSpace(
                AppSettings.GetPassword()))
            {
                return false;
            }

            return EnsureValidLocalAuthentication();
        }

        public bool isVerified()
        {
            return !AppSettings.IsScreensIDUnverified();
        }
        
        public bool wants2fa()
        {
            return AppSettings.GetWants2FA();
        }

        public bool isPasswordValid(String password)
        {
            return AppSettings.GetPassword() == password;
        }

        public String lastScreensID()
        {
            return AppSettings.GetCurrentScreensID();
        }

        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that the constructor creates and the port accessors read
        /// and write; both port values are stored as DWORDs.
        /// </summary>
        internal const string STR_SOFTWARE_KEY = "SOFTWARE\\Garnenix\\ScreensConnect";
        const string STR_VNC_PORT            = "vncPort";
        const string STR_SSH_PORT            = "sshPort";

        /// <summary>
        /// Returns the stored VNC port, or 5900 when the value is absent. The cast to int matches
        /// the DWORD that setVncPort writes.
        /// </summary>
        public Int32 getVncPort()
        {
            int port = 5900;
            RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(STR_SOFTWARE_KEY, false);
            if (softwareKey.GetValue(STR_VNC_PORT) != null)
            {
                port = (int)softwareKey.GetValue(STR_VNC_PORT);
            }
            softwareKey.Close();
            return port;
        }

        /// <summary>
        /// Writes the port as a DWORD and returns false only when OpenSubKey returns null because
        /// the key is missing, a case the constructor's CreateSubKey covers.
        /// </summary>
        public bool setVncPort(Int32 vncPort)
        {
            Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(STR_SOFTWARE_KEY, true);
            bool retVal = false;
            if (softwareKey != null)
            {
                softwareKey.SetValue(STR_VNC_PORT, vncPort, RegistryValueKind.DWord);
                softwareKey.Close();
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Same lookup as getVncPort, with 22 as the default when the SSH value is absent.
        /// </summary>
        public Int32 getSshPort()
        {
            int port = 22;
            RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(STR_SOFTWARE_KEY, false);
            if (softwareKey.GetValue(STR_SSH_PORT) != null)
            {
                port = (int)softwareKey.GetValue(STR_SSH_PORT);
            }
            softwareKey.Close();
            return port;
        }

        /// <summary>
        /// Same write as setVncPort for the SSH port; sendUpdateToServerAsync reads the value back
        /// through getSshPort on its next update.
        /// </summary>
        public bool setSshPort(Int32 sshPort)
        {
            Microsoft.Win32.RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(STR_SOFTWARE_KEY, true);
            bool retVal = false;
            if (softwareKey != null)
            {
                softwareKey.SetValue(STR_SSH_PORT, sshPort, RegistryValueKind.DWord);
                softwareKey.Close();
                retVal = true;
            }
            return retVal;
        }
    }
    #endregion // Messages Definition
}
