namespace Snarl50
{
    public class PublicVersionInfo
    {
        public string ReleaseNumber = "5.0";

        // normally blank unless there's a special version - beta, rc etc
        public string BetaRelease = "";

        // version of the IPC protocol in use - used to determine acceptability of clients (extensions etc)
        public int SnpHttpVersion = 1;
        /// <summary>
        /// Kept apart from SnpHttpVersion, so each transport's protocol version can change on its
        /// own.
        /// </summary>
        public int Win32IPCVersion = 5;

        // version of the raw files - used to determine the need to rebuild the heap
        public int SystemVersion = 47;
        public int SystemRevision = 120;
    }
}
