/*
 * Tests the licence generator's round trip and its state rules: attributes are set on a decoded
 * document, and EncodeDoc hides their plain values in XmlString. The encoded form then travels
 * through a file or a string into a second instance, where DecodeDoc makes the attributes readable
 * again.
 */
using System;
using System.IO;
using GarneVo.LicenceGen;
using Xunit;

namespace Tests
{
    public class LicenceGenTests
    {
        [Fact]
        public void EncodeSaveLoadDecode()
        {
            var gen = new XLicenceGen("");
            gen.SetLicenceAttribute("mandant", "4711");
            // Setting the same attribute again overwrites it, so 4712 is the value read back after
            // the round trip.
            gen.SetLicenceAttribute("mandant", "4712");
            Assert.True(gen.HasLicenceAttribute("mandant"));
            Assert.False(gen.HasLicenceAttribute("ablauf"));
            Assert.Equal("", gen.GetLicenceAttribute("ablauf"));
            gen.EncodeDoc();
            Assert.DoesNotContain("4712", gen.XmlString);

            string path = Path.GetTempFileName();
            gen.SaveToFile(path);
            var loaded = new XLicenceGen("eprdlicence");
            loaded.LoadEncodedFromFile(path);
            loaded.DecodeDoc();
            Assert.Equal("4712", loaded.GetLicenceAttribute("mandant"));
        }

        [Fact]
        public void StateRulesAreEnforced()
        {
            var gen = new XLicenceGen("lizenz");
            // Assert.Throws matches the exact type, so these calls must throw plain Exception
            // rather than a subclass; attribute access stays blocked until the document is decoded
            // again.
            Assert.Throws<Exception>(() => gen.DecodeDoc());
            gen.EncodeDoc();
            Assert.Throws<Exception>(() => gen.SetLicenceAttribute("a", "b"));
            Assert.Throws<Exception>(() => gen.GetLicenceAttribute("a"));
            Assert.Throws<Exception>(() => gen.HasLicenceAttribute("a"));

            string encoded = gen.XmlString;
            var other = new XLicenceGen("lizenz");
            other.SetEncodedXmlString(encoded);
            other.DecodeDoc();
            other.SetDecodedXmlString("<lizenz value=\"\"><licence a=\"1\"/></lizenz>");
            Assert.Equal("1", other.GetLicenceAttribute("a"));
        }
    }
}
