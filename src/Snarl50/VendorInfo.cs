using System;
using System.Windows.Forms;

namespace Snarl50 {
    public class VendorInfo {

        /// <summary>
        /// VersionInfo starts null, while the string fields start empty.
        /// </summary>
        public System.Version VersionInfo;
        public string Author = "";
        public string Copyright = "";
        public string SupportContact = "";
        public string SupportURL = "";
    }
}
