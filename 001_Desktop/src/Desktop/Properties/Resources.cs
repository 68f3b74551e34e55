/*
 * Gives the program's string resources through one ResourceManager, created on first use for the
 * Desktop.Properties.Resources base name in this assembly and reused on every later read; AppName
 * looks up the "AppName" entry through it.
 */
namespace Desktop.Properties
{
    /// <summary>
    /// Strings of Resources.resx.
    /// </summary>
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Desktop.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// The desktop program's process name.
        /// </summary>
        public static string AppName
        {
            get { return ResourceManager.GetString("AppName"); }
        }
    }
}
