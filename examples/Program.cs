using System;
using System.Xml;
using elrevio;
using EprdEditDBRepository;
using EprdEditDBRepository.Models;
using GarneVo.LicenceGen;

namespace Examples
{
    /// <summary>The README's examples: elrevio, the licence generator and the repository.</summary>
    public static class Program
    {
        public static void Main()
        {
            // elrevio: build an XML document, encrypt its content hybrid (AES key under RSA), decrypt it
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<daten/>");
            XmlFunctions.AddAttribute(XmlFunctions.AddChildElement(doc.DocumentElement, "patient"), "versnr", "A123456789");
            XmlFunctions.EncodeXmlContentHybrid(doc, "0123456789abcdef", CipherFunctions.csRSAPPKey, "geheimer-schluessel");
            XmlFunctions.DecodeXmlContentHybrid(doc, "0123456789abcdef", CipherFunctions.csRSAPPKey);
            Console.WriteLine("elrevio: " + doc.OuterXml);

            // licence generator: set an attribute, encode, decode
            XLicenceGen licence = new XLicenceGen("eprdlicence");
            licence.SetLicenceAttribute("mandant", "4711");
            licence.EncodeDoc();
            licence.DecodeDoc();
            Console.WriteLine("Lizenz: mandant=" + licence.GetLicenceAttribute("mandant"));

            // repository: database version and the code list of manufacturers (settings in App.config)
            EprdEditDBHandler handler = new EprdEditDBHandler();
            handler.OpenDB();
            try
            {
                Console.WriteLine("Datenbank-Version: " + handler.GetCurrentDBVersion());
                foreach (SchluesselWertModel wert in handler.GetSchluessel("Hersteller")[0].SchluesselWerte)
                    Console.WriteLine("Hersteller " + wert.Code + ": " + wert.Bezeichnung);
            }
            finally
            {
                handler.CloseDB(true);
            }
        }
    }
}
