using System;
using System.Configuration;
using Microsoft.Win32;

namespace ScreensConnect
{
    /// <summary>
    /// The stored settings, kept under the same per-user registry key as the VNC/SSH ports.
    /// The server bases are read once from App.config and default to the code's own.
    /// </summary>
    public static class AppSettings
    {
        const string STR_SOFTWARE_KEY = SCUserAccountManager.STR_SOFTWARE_KEY;

        public static readonly string AccountServer = ConfigurationManager.AppSettings["AccountServer"] ?? "https://accounts.example";
        public static readonly string IPEchoURL = ConfigurationManager.AppSettings["IPEchoURL"] ?? "https://garnenix.com/icanhazip";
        public static readonly string OUIFileURL = ConfigurationManager.AppSettings["OUIFileURL"] ?? "https://oui-service.example/app/ouifile";

        // Mono's emulated registry loses values when threads open and close the key at once, as the
        // background status fetches and the UI do.
        private static readonly object RegistryLock = new object();

        private static object Get(string name)
        {
            lock (RegistryLock)
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(STR_SOFTWARE_KEY))
                return key.GetValue(name);
        }

        private static void Set(string name, object value, RegistryValueKind kind)
        {
            lock (RegistryLock)
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(STR_SOFTWARE_KEY))
                key.SetValue(name, value, kind);
        }

        private static bool GetBool(string name) => (Get(name) as int? ?? 0) != 0;

        private static void SetBool(string name, bool value) => Set(name, value ? 1 : 0, RegistryValueKind.DWord);

        public static string GetCurrentScreensID() => Get("screensID") as string ?? "";

        public static void SetCurrentScreensID(string screensID) => Set("screensID", screensID ?? "", RegistryValueKind.String);

        public static string GetPassword() => Get("password") as string ?? "";

        public static void SetPassword(string password) => Set("password", password ?? "", RegistryValueKind.String);

        public static SCAuthType GetAuthType() => SCAuthTypeExtensions.FromString(Get("authType") as string);

        public static void SetAuthType(SCAuthType authType) => Set("authType", authType.ToFriendlyString(), RegistryValueKind.String);

        public static bool IsScreensIDUnverified() => GetBool("screensIDUnverified");

        public static void SetScreensIDUnverified(bool unverified) => SetBool("screensIDUnverified", unverified);

        public static bool GetWants2FA() => GetBool("wants2fa");

        public static void SetWants2FA(bool wants2fa) => SetBool("wants2fa", wants2fa);

        public static bool IsSSHEnabled() => GetBool("sshEnabled");

        public static string GetHostname() => SCSystemInformation.getBonjourHostname() + ".local";

        public static string GetUUID()
        {
            string uuid = Get("UUID") as string;
            if (string.IsNullOrEmpty(uuid))
            {
                uuid = Guid.NewGuid().ToString().ToUpperInvariant();
                Set("UUID", uuid, RegistryValueKind.String);
            }
            return uuid;
        }

        public static ushort GetExternalPort() => (ushort)(Get("externalPort") as int? ?? 0);

        public static void SetExternalPort(ushort port) => Set("externalPort", (int)port, RegistryValueKind.DWord);

        public static DateTime? GetPreviousOUIUpdate()
        {
            string value = Get("previousOUIUpdate") as string;
            return value == null ? (DateTime?)null : DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        public static void SetPreviousOUIUpdate(DateTime date) => Set("previousOUIUpdate", date.ToString("o"), RegistryValueKind.String);
    }
}
