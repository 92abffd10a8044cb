using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace Melon.Drawing
{
    public static class Images
    {
        // Signatures for unmanaged calls
        [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int ExtractIconEx(string sFile, int iIndex, out IntPtr piLargeVersion, out IntPtr piSmallVersion, int amountIcons);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static Image SafeLoadImage(string path)
        {
            Image img = null;

            try
            {
                img = Image.FromFile(path);
            }
            catch
            {
            }

            return img;
        }

        // picks out an icon
        public static Icon ExtractIcon(string file, int index, bool largeIcon = true)
        {
            // handle negative indexes
            if (index < 0)
            {
                index = Math.Abs(index) - 1;
            }

            IntPtr large;
            IntPtr small;
            ExtractIconEx(file, index, out large, out small, 1);
            try
            {
                // a copy owns its handle, so both extracted ones can go
                return (Icon)Icon.FromHandle(largeIcon ? large : small).Clone();
            }
            catch
            {
                return null;
            }
            finally
            {
                if (large != IntPtr.Zero) DestroyIcon(large);
                if (small != IntPtr.Zero) DestroyIcon(small);
            }
        }

        // interprets a PID to get an exe, and saves the icon of same to the tmp folder, returning the path (PGF)
        public static string SaveProcessIconToTempFolder(int pid)
        {
            string iconPath = "";
            try
            {
                Process p = Process.GetProcessById(pid);
                iconPath = p.MainModule.FileName;
            }
            catch (Exception)
            {
            }

            // did we get a result?
            if (iconPath != "")
            {
                // do it!
                iconPath = ExtractIconToTempFolder(iconPath, 0);
            }
            return iconPath;
        }

        public static string SaveHIconToTempFolder(IntPtr hIcon)
        {
            string path = "";

            if (hIcon != IntPtr.Zero)
            {
                // energy-efficient method.
                Icon icon = Icon.FromHandle(hIcon);
                if (icon != null)
                {
                    path = Path.GetTempPath().TrimEnd(new char[] { '\\' }) + '\\' + Guid.NewGuid().ToString() + ".pgf";

                    // save it
                    try
                    {
                        using (Bitmap b = icon.ToBitmap())
                            b.Save(path, ImageFormat.Png);
                    }
                    catch (Exception)
                    {
                        // force failure
                        path = "";
                    }

                    // ditch it!  task manager was reporting enormous memory usage
                    // on SC2 without this. 
                    icon.Dispose();
                }
            }
            return path;
        }

        // picks out an icon and saves it to the users temporary folder, returning the path
        public static string ExtractIconToTempFolder(string file, int index, bool largeIcon = true)
        {
            string icopath = "";

            Icon icon = ExtractIcon(file, index, largeIcon);
            if (icon != null)
            {
                icopath = Path.GetTempPath().TrimEnd(new char[] { '\\' }) + '\\' + Guid.NewGuid().ToString() + ".pgf";

                // save it!
                try
                {
                    using (Bitmap b = icon.ToBitmap())
                        b.Save(icopath, ImageFormat.Png);
                }
                finally
                {
                    // ditch it!  task manager was reporting enormous memory usage
                    // on SC2 without this. 
                    icon.Dispose();
                }
            }

            return icopath;
        }

    }
}
