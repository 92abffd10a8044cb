/*
 * Holds a single GUID string in one public field.
 */
using System;

namespace Snarl50.Objects {

    public class OxideGuidObject {
        public string     Guid = "";

        public OxideGuidObject(string guid) {
            Guid = guid;
        }
    }
}
