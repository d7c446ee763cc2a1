namespace ValnoLio.Properties
{
    using System.Drawing;

    /// <summary>
    /// The resources embedded in the assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The tray icon: a blank placeholder.
        /// </summary>
        internal static Icon IconBaxiAgent
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("ValnoLio.Properties.IconBaxiAgent.ico")); }
        }
    }
}
