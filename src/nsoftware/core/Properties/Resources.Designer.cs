namespace nsoftware.core.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The program's own resources (Resources.resx, compiled into
    /// nsoftware.core.Properties.Resources.resources by the build): the window and tray icons, the
    /// toolbar and status bar images, and the built-in language tables.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new ResourceManager("nsoftware.core.Properties.Resources", typeof(Resources).Assembly);
                return resourceManager;
            }
        }

        internal static Icon app_active { get { return (Icon)ResourceManager.GetObject("app_active"); } }
        internal static Icon app_inactive { get { return (Icon)ResourceManager.GetObject("app_inactive"); } }
        internal static Icon app_modified { get { return (Icon)ResourceManager.GetObject("app_modified"); } }
        internal static Icon app_uploading { get { return (Icon)ResourceManager.GetObject("app_uploading"); } }

        internal static Bitmap PlayHS { get { return (Bitmap)ResourceManager.GetObject("PlayHS"); } }
        internal static Bitmap RepeatHS { get { return (Bitmap)ResourceManager.GetObject("RepeatHS"); } }
        internal static Bitmap StopHS { get { return (Bitmap)ResourceManager.GetObject("StopHS"); } }
        internal static Bitmap SaveHS { get { return (Bitmap)ResourceManager.GetObject("SaveHS"); } }
        internal static Bitmap Help { get { return (Bitmap)ResourceManager.GetObject("Help"); } }
        internal static Bitmap UL_active { get { return (Bitmap)ResourceManager.GetObject("UL_active"); } }
        internal static Bitmap UL_inactive { get { return (Bitmap)ResourceManager.GetObject("UL_inactive"); } }
        internal static Bitmap DL_active { get { return (Bitmap)ResourceManager.GetObject("DL_active"); } }
        internal static Bitmap DL_inactive { get { return (Bitmap)ResourceManager.GetObject("DL_inactive"); } }

        /// <summary>The English interface texts, the base under every language.</summary>
        internal static string lang_en_US { get { return ResourceManager.GetString("lang_en_US"); } }

        /// <summary>The Chinese interface texts.</summary>
        internal static string lang_zh_CN { get { return ResourceManager.GetString("lang_zh_CN"); } }
    }
}
