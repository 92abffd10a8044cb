using System;

namespace Snarl50
{
    public class RedirectInfo
    {
        public string Name { get; set; }
        public string FullDescription { get; set; }
        public string Summary { get; set; }
        public string IconPath { get; set; }
        public DateTime BuildDate { get; set; }
        public string Copyright { get; set; }
        public string SupportURL { get; set; }
        public string SupportEmail { get; set; }
        public Version Version { get; set; }
        /// <summary>
        /// Declared virtual, so a subclass can change how the flags are computed.
        /// </summary>
        public virtual RedirectFlags Flags { get; set; }
        public string SettingsUrl { get; set; }
    }
}
