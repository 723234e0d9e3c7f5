namespace MelvoVia.Wpf.Properties
{
    using System.Drawing;
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The images of Resources.resx (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("MelvoVia.Wpf.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap bigdata => (Bitmap)ResourceManager.GetObject("bigdata", Culture);

        internal static Bitmap drop_down_button => (Bitmap)ResourceManager.GetObject("drop_down_button", Culture);
    }
}
