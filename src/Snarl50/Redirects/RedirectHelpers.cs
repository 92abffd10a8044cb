/*
 * Builds a user-agent string from a caller-given name plus the running assembly's file major and
 * minor version.
 */
using System.Reflection;
using System.Diagnostics;

namespace Snarl50.Redirects
{
    static class RedirectHelpers
    {
        internal static string CreateUserAgentString(string userAgent)
        {
            Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(asm.Location);
            // Parts join with slashes, not dots, so "X" at file version 5.1 gives "X/5/1".
            return userAgent + "/" + myFileVersionInfo.FileMajorPart + "/" + myFileVersionInfo.FileMinorPart;
        }
    }
}
