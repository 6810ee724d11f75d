/*
 * Converts between bytes and PEM-style text framed by BEGIN and END marker lines carrying an
 * upper-cased label.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace elrevio
{
	public class CryptoHelper
	{
		public const string PemMargin = "-----";
		public const string PemMarginBegin = "BEGIN ";
		public const string PemMarginEnd = "END ";

		/// <summary>
		/// With fWrapLine the header, the Base64 body (broken into lines by InsertLineBreaks) and
		/// the footer each end in a newline; without it, everything is on one line.
		/// </summary>
		public static string Bin2Pem(string marginHeader, byte[] content, bool fWrapLine)
		{
			return $"{PemMargin}{PemMarginBegin}{marginHeader.ToUpper()}{PemMargin}{(fWrapLine ? "\n" : "")}" +
				Convert.ToBase64String(content, fWrapLine ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None) + 
				$"{(fWrapLine ? "\n" : "")}{PemMargin}{PemMarginEnd}{marginHeader.ToUpper()}{PemMargin}{(fWrapLine ? "\n" : "")}";
		}

		/// <summary>
		/// Decodes only text that starts exactly with the header, otherwise it returns an empty
		/// array. Line breaks in the body are ignored by FromBase64String.
		/// </summary>
		public static byte[] Pem2Bin(string marginHeader, string content)
		{
			if (content.IndexOf($"{PemMargin}{PemMarginBegin}{marginHeader.ToUpper()}{PemMargin}") == 0)
			{
				string fromOfStart = content.Substring($"{PemMargin}{PemMarginBegin}{marginHeader.ToUpper()}{PemMargin}".Length);
				int indexOfStop = fromOfStart.IndexOf($"{PemMargin}{PemMarginEnd}{marginHeader.ToUpper()}{PemMargin}");
				return Convert.FromBase64String(fromOfStart.Substring(0, indexOfStop));
			}
			else return new byte[] { };
		}
	}
}
