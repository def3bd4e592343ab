namespace LearningTools.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The strings of Resources.resx
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("LearningTools.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// The name of a page whose title is blank
        /// </summary>
        internal static string DefaultPageName
        {
            get { return ResourceManager.GetString("DefaultPageName", Culture); }
        }
    }
}
