using System;
using System.Drawing;

namespace Melon.Drawing
{
    public static class Colours
    {
        // convert a 32bit colour value (including ALPHA) to a web format suitable for <div>s etc.
        public static string Rgb32ToWebFormat(Color colour)
        {
            // Alpha comes last, as #RRGGBBAA: R=16, G=32, B=48, A=255 gives "#102030FF".
            return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", colour.R, colour.G, colour.B, colour.A);
        }
        public static string Rgb32ToWebFormat(int colour)
        {
            // The int is read as 0xAARRGGBB, so 0x7FFF0000 gives "#FF00007F".
            Color c = Color.FromArgb(colour);
            return String.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", c.R, c.G, c.B, c.A);
        }

        // shortcut
        public static string ToHexString(Color colour)
        {
            return String.Format("{0:X2}{1:X2}{2:X2}", colour.R, colour.G, colour.B);
        }

        /// <summary>
        /// Converts a hex rgb string to a Colour struct
        /// </summary>
        /// <param name="hexColour"></param>
        /// <returns></returns>
        public static Color ColorFromHexString(string hexColour)
        {
            // Strips every leading '#', so "##ff8000" parses like "ff8000".
            hexColour = hexColour.TrimStart(new char[] { '#' });

            // is it valid?
            if (hexColour.Length < 6)
            {
                return Color.FromArgb(0, 0, 0);
            }


            // Only the first six digits are read, so any trailing alpha digits are ignored.
            string r = hexColour.Substring(0, 2);
            string g = hexColour.Substring(2, 2);
            string b = hexColour.Substring(4, 2);

            // Non-hex digits make Convert throw FormatException; "ff8000" gives 255, 128, 0.
            int red = Convert.ToInt32(r, 16);
            int green = Convert.ToInt32(g, 16);
            int blue = Convert.ToInt32(b, 16);

            return Color.FromArgb(red, green, blue);
        }

       

    }
}
