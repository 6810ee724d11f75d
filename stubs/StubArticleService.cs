// Stand-in for the registry's IEPRDArtikelService: looks the searched number up in the catalogue
// file artikelkatalog.xml and answers the suchergebnis document (empty when nothing matches).
using System;
using System.ServiceModel;
using System.Xml;
using ZenreBex.BRALADORArtikelServiceProxy;

namespace Stubs
{
    [ServiceContract]
    public interface IEPRDArtikelService
    {
        [OperationContract(Action = "http://tempuri.org/IEPRDArtikelService/ExecuteCommand", ReplyAction = "http://tempuri.org/IEPRDArtikelService/ExecuteCommandResponse")]
        WSResult ExecuteCommand(WSCommand command);
    }

    public class StubArticleService : IEPRDArtikelService
    {
        public WSResult ExecuteCommand(WSCommand command)
        {
            string searchNr = StubHost.Param(command.Params, p => p.Name, p => p.Value, "ARTIKELNR");
            if (command.Command != "PDBARTIKELSUCHEEXT")
            {
                return new WSResult()
                {
                    State = WSResultStateType.Error,
                    Params = new[] { new WSParam() { Name = "MELDUNG", Type = WSParamType.Text, Value = "Unbekanntes Kommando." } }
                };
            }

            XmlDocument catalogue = new XmlDocument();
            catalogue.Load(StubHost.DataPath("artikelkatalog.xml"));
            XmlDocument answer = new XmlDocument();
            answer.LoadXml("<artikelsuche><refnummer/><suchergebnis/></artikelsuche>");
            answer.DocumentElement["refnummer"].InnerText = searchNr;
            foreach (XmlElement article in catalogue.DocumentElement.SelectNodes("artikel"))
            {
                foreach (XmlElement ident in article.SelectNodes("idents/ident"))
                {
                    if (string.Equals(ident.GetAttribute("value"), searchNr.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        answer.DocumentElement["suchergebnis"].AppendChild(answer.ImportNode(article, true));
                        break;
                    }
                }
            }
            return new WSResult()
            {
                State = WSResultStateType.OK,
                Params = new[] { new WSParam() { Name = "ERGEBNIS", Type = WSParamType.Xml, Value = answer.OuterXml } }
            };
        }
    }
}
