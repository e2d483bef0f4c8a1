namespace ScreensConnect
{
    /// <summary>
    /// JSON reply of the computer and 2FA endpoints; property names are the JSON names.
    /// </summary>
    public class ComputerResult
    {
        public int statusCode { get; set; }
        public string message { get; set; }
        public bool wants2fa { get; set; }
        public bool unregistered { get; set; }
    }

    /// <summary>
    /// JSON reply of the Sign in with Apple status and validate endpoints.
    /// </summary>
    public class AuthStatusResult
    {
        public bool success { get; set; }
        public string user_id { get; set; }
        public string token { get; set; }
    }

    /// <summary>
    /// How a computer update request ended, as ComputerUpdateResilience.Classify reports it.
    /// </summary>
    public enum ComputerUpdateOutcome
    {
        Success,
        TransientFailure,
        PermanentFailure,
        InvalidAuthentication
    }
}
