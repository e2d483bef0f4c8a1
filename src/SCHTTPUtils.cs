using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

namespace ScreensConnect
{
    /// <summary>
    /// Utility class for performing HTTP requests related to ScreensConnect.
    /// </summary>
    static class SCHTTPUtils
    {
        public const string kSCExternalServiceStatusCodeKey = "StatusCode";
        public const string kSCExternalServiceEnglishMessageKey = "Message";
        public const string kSCExternalServiceIPAddressKey = "IPAddress";
        public const string kSCExternalServicePortKey = "Port";
        public const string kSCServiceCustomAddressKey = "SCServiceCustomAddress";
        public const string kSCExternalServiceSCServicePortKey = "SCServicePort";
        public const string kSCExternalServiceActivityCodeKey = "ActivityCode";
        public const string kSCExternalServiceActivityMessageKey = "ActivityMessage";
        public const string kSCExternalServiceAliasKey = "Alias";
        public const string kSCExternalServiceComputerNameKey = "ComputerName";
        public const string kSCExternalServiceLocalHostnameKey = "LocalHostname";
        public const string kSCExternalServiceUsernameKey = "screensID";
        public const string kSCExternalServicePasswordKey = "password";
        public const string kSCExternalServiceFallbackUHAKey = "fb_uha";
        public const string kSCExternalServiceServiceKey = "MappedService";
        public const string kSCExternalServiceMacAddressKey = "MacAddress";
        public const string kSCExternalServiceUUIDKey = "UUID";
        public const string kSCExternalServiceLocalVNCPortKey = "vncPort";
        public const string kSCExternalServiceLocalSSHPortKey = "sshPort";
        public const string kSCExternalServiceLocalIPAddressKey = "localIPAddress";
        public const string kSCExternalServiceManualModeKey = "manualMode";
        public const string kSCExternalServiceRouterInfoKey = "rm";
        public const string kSCExternalServiceVersionKey = "versionInfo";
        public const string kSCExternalServiceLastErrorType = "serviceLastErrorType";
        public const string kSCExternalServiceSleepStatus = "awakeStatus";
        public const string kSCExternalServiceLastMappingStatus = "lastMappingStatus";
        public const string kSCExternalServiceDeviceNameKey = "device";
        public const string kSCExternalServiceAppNameKey = "app";
        public const string kSCExternalServiceTtlKey = "ttl";
        public const string kSCExternalServiceAppBundleIDKey = "bundleID";
        public const string kSCExternalServiceOperatingSystemKey = "os";
        public const string kSCExternalServiceWinInfoKey = "wininfo";
        public const string kSCExternalServiceAppName = "Screens Connect Windows";
        public const string kSCExternalServiceBundleID = "com.garnenix.screens.connect.windows";
        public const string kSCExternalServiceVerificationCodeKey = "vc";
        public const string kSCExternalService2FAKey = "wants2faw";
        public const string kSCExternalServiceLoginTokenKey = "login_token";
        public const string kSCExternalServiceValidateUserIDKey = "user_id";
        public const string kSCExternalServiceValidateTokenKey = "token";

        /// <summary>
        /// Performs an HTTP POST request to the specified URL with the given data.
        /// </summary>
        /// <param name="StrURL">The URL to send the request to.</param>
        /// <param name="strPostData">The data to send in the request body.</param>
        /// <returns>The response from the server as a string.</returns>
        public static string GetResponseWithPost(String StrURL, String strPostData)
        {
            string resultString = "";
            HttpWebRequest request = null;
            ASCIIEncoding encoding = new ASCIIEncoding();
            HttpWebResponse response = null;

            try
            {
                request = (HttpWebRequest)WebRequest.Create(StrURL);
                request.Method = "POST";

                byte[] arrBytes = encoding.GetBytes(strPostData);
                request.ContentLength = arrBytes.Length;
                request.ContentType = "application/x-www-form-urlencoded";

                Stream newStream = request.GetRequestStream();
                newStream.Write(arrBytes, 0, arrBytes.Length);
                newStream.Close();

                IAsyncResult webResult = request.BeginGetResponse(new AsyncCallback(GetScrapingResponse), request);
                webResult.AsyncWaitHandle.WaitOne(180000, true);

                if (!request.HaveResponse)
                {
                    throw new Exception("No Response!!!");
                }

                response = (HttpWebResponse)request.EndGetResponse(webResult);
                resultString = new StreamReader(response.GetResponseStream()).ReadToEnd();

                Console.Write(resultString);
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                request = null;
                encoding = null;
                if (response != null)
                {
                    response.Close();
                }
                response = null;
            }
            return resultString;
        }

        /// <summary>
        /// Callback method for asynchronous GetResponse.
        /// </summary>
        /// <param name="result">The result of the asynchronous operation.</param>
        public static void GetScrapingResponse(IAsyncResult result)
        {
        }
        /// <summary>
        /// The start info that opens the URL in the default browser by shell execution. Mono on
        /// Linux cannot shell execute a URL, so there the URL is handed to xdg-open.
        /// </summary>
        internal static System.Diagnostics.ProcessStartInfo BrowserStartInfo(string url)
        {
            return Environment.OSVersion.Platform == PlatformID.Unix
                ? new System.Diagnostics.ProcessStartInfo("xdg-open", url)
                : new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true };
        }
        public static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(BrowserStartInfo(url));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not open browser: " + ex.Message);
            }
        }
    }
}
