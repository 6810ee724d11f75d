/*
 * Runs xUnit facts over the elrevio helpers. Each fact builds its own input, often in a temporary
 * file, then asserts exact results, raised events or expected exceptions. The facts rely on a
 * TestMode setting in the test configuration, on data/cms-test.pfx with password "test" beside the
 * test assembly, and on the shared parameter singleton, which ParamHandlerRaisesEvents clears
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using elrevio;
using Xunit;

namespace Tests
{
    public class ElrevioTests
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its path; content, when given, is
        /// written over it.
        /// </summary>
        private static string TempFile(string content = null)
        {
            string path = Path.GetTempFileName();
            if (content != null)
                File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void ExceptionTextTraceAndAppSetting()
        {
            // Expects the message of the exception and then that of its inner exception, each
            // followed by a newline.
            string text = AppFunctions.GetExceptionText(new Exception("außen", new Exception("innen")));
            Assert.Equal("außen" + Environment.NewLine + "innen" + Environment.NewLine, text);
            Assert.Contains("-- ERROR : Meldung", AppFunctions.GetTraceMessage("error", "Meldung"));
            Assert.Equal("true", AppFunctions.GetAppSetting("TestMode"));
        }

        [Fact]
        public void CmsSignVerifyEncryptDecrypt()
        {
            byte[] pfx = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(ElrevioTests).Assembly.Location), "data", "cms-test.pfx"));
            var validator = new CmsValidator(pfx, "test");
            byte[] content = Encoding.UTF8.GetBytes("Falldaten");
            byte[] signed = validator.Sign(content);
            Assert.True(CmsValidator.Verify(signed, false));
            Assert.Equal(content, CmsValidator.Originate(signed, false));
            Assert.False(CmsValidator.Verify(content, false));

            // The second certificate is built from the first one's raw DER bytes, which carry no
            // private key.
            var codec = new CmsCodec(validator.homeCertificate, new System.Security.Cryptography.X509Certificates.X509Certificate2(validator.homeCertificate.RawData));
            Assert.Equal(content, codec.Disclose(codec.Enclose(content)));
            Assert.StartsWith("-----BEGIN CMS-----", CmsCodec.Bin2Pem(signed, true));
        }

        [Fact]
        public void ConfigFileSectionsAndKeys()
        {
            string path = TempFile();
            // The temporary file is deleted so that ConfigFile starts from a path with no file.
            File.Delete(path);
            var config = new ConfigFile(path, true);
            config.SetSectionKey("db", "server", "localhost");
            // Writing the same key twice must leave one entry holding the latest value.
            config.SetSectionKey("db", "server", "127.0.0.1");
            config.SetSectionKeys("db", new System.Collections.Hashtable { { "port", "5432" } }, true);
            // The same holds for SetSectionKeys: port is replaced, so the section keeps server and
            // port, the two entries counted below.
            config.SetSectionKeys("db", new System.Collections.Hashtable { { "port", "5433" } }, true);

            var reread = new ConfigFile(path, false);
            Assert.True(reread.SectionExists("db"));
            Assert.Equal("127.0.0.1", reread.GetSectionKey("db", "server"));
            Assert.Equal(2, reread.GetSectionKeys("db").Count);
            // A missing section gives "" for a single key, but an exception when all of its keys
            // are requested.
            Assert.Equal("", reread.GetSectionKey("fehlt", "server"));
            Assert.Throws<Exception>(() => reread.GetSectionKeys("fehlt"));
        }

        [Fact]
        public void PemYearDiffAndInfo()
        {
            byte[] data = { 1, 2, 3, 250 };
            // Newlines are stripped to check that Pem2Bin reads a PEM block that has none.
            Assert.Equal(data, CryptoHelper.Pem2Bin("key", CryptoHelper.Bin2Pem("key", data, true).Replace("\n", "")));
            // Text with no PEM block gives an empty array rather than an exception.
            Assert.Empty(CryptoHelper.Pem2Bin("key", "kein PEM"));

            // Counts whole years: one day before the tenth anniversary gives 9, and the
            // anniversary itself gives 10.
            Assert.Equal(9, DateTimeFunctions.CalcTotalYearDiff(new DateTime(2000, 5, 10), new DateTime(2010, 5, 9)));
            Assert.Equal(10, DateTimeFunctions.CalcTotalYearDiff(new DateTime(2000, 5, 10), new DateTime(2010, 5, 10)));

            var info = new { Name = "A", Zahl = 3 };
            // Works on an anonymous object; the string lists Name=Value lines in declaration
            // order.
            Assert.Equal(3, info.ToInfoDictionary()["Zahl"]);
            Assert.Equal("Name=A" + Environment.NewLine + "Zahl=3" + Environment.NewLine, info.ToInfoString());
        }

        [Fact]
        public void TxtFileReaderReadsQuotedFieldsAndReportsWrongColumnCount()
        {
            string path = TempFile("Name; Ort\n\"Meier; Hans\";\"Bad \"\"Nauheim\"\"\"\nMüller;Ulm;zuviel\nSchulz\n");
            var errors = new List<string>();
            using (var reader = new TxtFileReader(path, ';', true, Encoding.UTF8))
            {
                reader.OnError += (s, e) => errors.Add(e);
                Assert.True(reader.ReadLine());
                // Expects case-insensitive name lookup: NAME finds Name, and ORT finds " Ort" once
                // the header is trimmed.
                Assert.Equal("Meier; Hans", reader.GetColumnValue("NAME"));
                Assert.Equal("Bad \"Nauheim\"", reader.GetColumnValue(1));
                // A line with a wrong column count still counts as read; its error goes to
                // OnError.
                Assert.True(reader.ReadLine());
                Assert.Equal("Ulm", reader.GetColumnValue("ORT"));
                Assert.True(reader.ReadLine());
                Assert.Equal("", reader.GetColumnValue("ORT"));
                Assert.False(reader.ReadLine());
            }
            Assert.Equal(new[] { "Die Zeile 3 der Datei " + Path.GetFileName(path) + " enthält 3 Spalten statt 2", "Die Zeile 4 der Datei " + Path.GetFileName(path) + " enthält 1 Spalten statt 2" }, errors);

            using (var reader = new TxtFileReader(TempFile("a,b\n"), ',', false))
            {
                Assert.True(reader.ReadLine());
                Assert.Equal("b", reader.GetColumnValue(1));
                // Without a header row, looking up a column by name throws.
                Assert.Throws<Exception>(() => reader.GetColumnValue("F0"));
            }
        }

        [Fact]
        public void ParamHandlerRaisesEvents()
        {
            var handler = XSingletonParamHandler.GetInstance();
            // The instance is shared, so parameters left by other code are cleared first.
            handler.Clear();
            var events = new List<string>();
            handler.OnParamAdded += (s, n, v) => events.Add("add " + n + "=" + v);
            handler.OnParamChanged += (s, n, v) => events.Add("change " + n + "=" + v);
            handler.OnParamDeleted += (s, n) => events.Add("delete " + n);

            handler.AddParam(this, "mandant", 1);
            // Names are compared without case and reported in upper case: "mandant" and "Mandant"
            // both address MANDANT.
            handler.ChangeParam(this, "Mandant", 2);
            Assert.Same(handler, XSingletonParamHandler.GetInstance());
            Assert.Equal(2, handler["MANDANT"]);
            // Adding an existing name throws, and so does reading a deleted one below.
            Assert.Throws<Exception>(() => handler.AddParam(this, "MANDANT", 3));
            handler.DeleteParam(this, "mandant");
            Assert.False(handler.HasParam("mandant"));
            Assert.Throws<Exception>(() => handler["mandant"]);
            // Exactly these three events arrive, in order; the failed AddParam raises none.
            Assert.Equal(new[] { "add MANDANT=1", "change MANDANT=2", "delete MANDANT" }, events);
        }

        [Fact]
        public void XmlBuildTransformAndSchemaCheck()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<fall/>");
            XmlFunctions.AddAttribute(XmlFunctions.AddChildElement(doc.DocumentElement, "op"), "nr", "1");
            XmlFunctions.AddTextNode(doc.DocumentElement["op"], "Knie");
            Assert.Equal("<fall><op nr=\"1\">Knie</op></fall>", doc.OuterXml);

            var error = new XmlDocument();
            // The message holds < and &, which GenerateErrorXML must escape for LoadXml to
            // succeed; the inner exception appears in detail.
            error.LoadXml(XmlFunctions.GenerateErrorXML(new Exception("Fehler <a> & <b>", new Exception("Ursache"))));
            Assert.Equal("Fehler <a> & <b>", error.SelectSingleNode("error_result/message").InnerText);
            Assert.Contains("Ursache", error.SelectSingleNode("error_result/detail").InnerText);
            error.LoadXml(XmlFunctions.GenerateErrorXML("Typ", "x < y", "a & b"));
            Assert.Equal("a & b", error.SelectSingleNode("error_result/detail").InnerText);

            var xsl = new XmlDocument();
            xsl.LoadXml("<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/>"
                + "<xsl:template match=\"/\">OP <xsl:value-of select=\"fall/op/@nr\"/></xsl:template></xsl:stylesheet>");
            // The stylesheet's output method is text, so the result is the plain string "OP 1".
            Assert.Equal("OP 1", XmlFunctions.TransformXmlWithXsl(doc, xsl));

            string xsd = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"fall\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"op\" type=\"xs:string\"/></xs:sequence></xs:complexType></xs:element></xs:schema>";
            var messages = new List<string>();
            // Validation problems reach the callback: a valid document produces none, and an
            // element missing from the schema produces at least one.
            XmlFunctions.CheckXmlWithXsd("<fall><op>1</op></fall>", xsd, (s, e) => messages.Add(e.Message));
            Assert.Empty(messages);
            XmlFunctions.CheckXmlWithXsd("<fall><kein/></fall>", xsd, (s, e) => messages.Add(e.Message));
            Assert.NotEmpty(messages);
        }

        [Fact]
        public void XmlContentEncryption()
        {
            const string iv = "0123456789abcdef";
            var doc = new XmlDocument();
            doc.LoadXml("<daten><patient versnr=\"A1\"/></daten>");
            // Encoding replaces the document's content, so patient can no longer be found.
            XmlFunctions.EncodeXmlContent(doc, iv, "schluessel");
            Assert.Null(doc.SelectSingleNode("daten/patient"));
            // A clone is used so that the failed decryption with a wrong key leaves doc intact.
            Assert.Throws<Exception>(() => XmlFunctions.DecodeXmlContent((XmlDocument)doc.Clone(), iv, "falscher-schluessel"));
            XmlFunctions.DecodeXmlContent(doc, iv, "schluessel");
            // After decoding the content is back, serialized by XmlDocument with a space before
            // />.
            Assert.Equal("<daten><patient versnr=\"A1\" /></daten>", doc.OuterXml);

            XmlFunctions.EncodeXmlContentHybrid(doc, iv, CipherFunctions.csRSAPPKey, "hybrid");
            // DecodeXmlContentHybrid returns the AES key that EncodeXmlContentHybrid received.
            Assert.Equal("hybrid", XmlFunctions.DecodeXmlContentHybrid(doc, iv, CipherFunctions.csRSAPPKey));
            Assert.Equal("A1", doc.SelectSingleNode("daten/patient/@versnr").Value);

            // 33 characters exceed the 32-character limit checked in AESEncryptTextBase64.
            Assert.Throws<Exception>(() => CipherFunctions.AESEncryptTextBase64("x", new string('k', 33), iv));
            // The hash covers the exact UTF-8 bytes, so a difference in case changes it.
            Assert.NotEqual(CipherFunctions.ComputeSaltedMD5Hash("admin"), CipherFunctions.ComputeSaltedMD5Hash("Admin"));
        }
    }
}
