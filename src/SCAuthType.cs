namespace ScreensConnect
{
    /// <summary>
    /// How the stored account signed in; NotSet when no account is stored.
    /// </summary>
    public enum SCAuthType
    {
        NotSet,
        Email,
        Apple,
        Google
    }
}
