using System;
using System.Security.Cryptography;
using System.Text;

namespace Snarl50 {
    public abstract class ConsoleHandler {
        public abstract void ArgsReceived(string[] argv, StdOut stdOut);

        // the same on every run for the same name
        protected static string StableGuid(string name) {
            using (MD5 md5 = MD5.Create()) {
                // An MD5 digest is 16 bytes, the exact length the Guid constructor takes, so the
                // same name always yields the same Guid.
                return new System.Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name))).ToString();
            }
        }
    }
}
