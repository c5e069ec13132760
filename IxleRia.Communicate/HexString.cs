/*
 * Converts byte arrays to and from text written as two hex digits per byte. Parsing reads
 * consecutive character pairs. Formatting writes each byte as two uppercase digits, with an
 * optional separator between bytes.
 */
using System.Text;

namespace IxleRia.Communicate
{
	/// <summary>
	/// Class with methodes to work with characters in  Hex format (hName : Name + h).
	/// </summary>
	#region HexString
    public static class HexString
    {
        static public byte[] ToByteArray(string HexString)
        {
            if (HexString == null) return null;
            // An empty or one-character string yields null rather than an empty array, which
            // FenviTor's overloads treat as "no end trigger".
            if (HexString.Length <= 1) return null;

            // An odd trailing character is dropped: "1A2" gives one byte, 0x1A.
            byte[] tmp = new byte[HexString.Length/2];

            for (int i = 0; i < HexString.Length/2; i++)
            {
                // A pair that is not valid hex makes byte.Parse throw a FormatException.
                tmp[i] = byte.Parse(HexString.Substring(i*2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return tmp;
        }

        static public string ToHexString(byte[] Data)
        {
            StringBuilder sb = new StringBuilder();

            if (Data != null)
                for (int i = 0; i < Data.Length; i++)
                {
                    sb.Append(Data[i].ToString("X2"));
                }
            return sb.ToString();
        }

        static public string ToHexString(byte[] Data, char Separator)
        {
            StringBuilder sb = new StringBuilder();

            if (Data != null)
                for (int i = 0; i < Data.Length; i++)
                {
                    sb.Append(Data[i].ToString("X2"));
                    // Separators go only between bytes: {0x01, 0xAB} with ',' gives "01,AB".
                    if (i < Data.Length - 1) sb.Append(Separator);
                }
            return sb.ToString();
        }

        static public string ToHexString(byte[] Data, string Separator)
        {
            StringBuilder sb = new StringBuilder();

            if (Data != null)
                for (int i = 0; i < Data.Length; i++)
                {
                    sb.Append(Data[i].ToString("X2"));
                    if (i < Data.Length - 1) sb.Append(Separator);
                }
            return sb.ToString();
        }
    }
    #endregion HexString
}
