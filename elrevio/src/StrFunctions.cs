using System;
using System.Globalization;

namespace elrevio
{
    public class StrFunctions
    {
        /// <summary>Wandelt eine Hex-Zeichenkette (zwei Zeichen je Byte) in ein Byte-Array.</summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return result;
        }

        /// <summary>Liest ein Datum im angegebenen Format, z.B. "dd.MM.yyyy".</summary>
        public static DateTime GetDateTimeFromString(string value, string format)
        {
            return DateTime.ParseExact(value.Trim(), format, CultureInfo.InvariantCulture);
        }
    }
}
