using System;

namespace ScreensConnect
{
    /// <summary>
    /// Conversions between SCAuthType values and their string names.
    /// </summary>
    public static class SCAuthTypeExtensions
    {
        public static SCAuthType FromString(string value)
        {
            switch (value?.ToLowerInvariant())
            {
                case "email":
                    return SCAuthType.Email;
                case "apple":
                    return SCAuthType.Apple;
                case "google":
                    return SCAuthType.Google;
                default:
                    return SCAuthType.NotSet;
            }
        }

        public static string ToFriendlyString(this SCAuthType authType)
        {
            switch (authType)
            {
                case SCAuthType.Email:
                    return "email";
                case SCAuthType.Apple:
                    return "apple";
                case SCAuthType.Google:
                    return "google";
                default:
                    return "notSet";
            }
        }
    }
}
