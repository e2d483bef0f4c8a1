namespace ScreensConnect.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx, written by hand in the designer's form.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("ScreensConnect.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static System.Drawing.Bitmap icon => (System.Drawing.Bitmap)ResourceManager.GetObject("icon");

        internal static string STR_ALREADY_RUNNING => ResourceManager.GetString("STR_ALREADY_RUNNING");

        internal static string STR_ENTER_SCA_PWD_FORMAT => ResourceManager.GetString("STR_ENTER_SCA_PWD_FORMAT");

        internal static string STR_ERROR => ResourceManager.GetString("STR_ERROR");

        internal static string STR_ERROR_NETWORK_DOWN => ResourceManager.GetString("STR_ERROR_NETWORK_DOWN");
    }
}
