// Stand-in for the registry's IEPRDService: decrypts what is sent encrypted with the test RST key
// and answers each command from the data it receives.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using ZenreBex.BRALADORServiceProxy;

namespace Stubs
{
    [ServiceContract]
    public interface IEPRDService
    {
        [OperationContract(Action = "http://tempuri.org/IEPRDService/ExecuteCommand", ReplyAction = "http://tempuri.org/IEPRDService/ExecuteCommandResponse")]
        WSResult ExecuteCommand(WSCommand command);
    }

    public class StubRegistryService : IEPRDService
    {
        private const string RstKey = "keys/TestRstTransferPrivateKey.xml";
        private static readonly HashSet<string> RevokedTransferNrs = new HashSet<string>();

        private static WSResult Result(WSResultStateType state, params string[] nameValues)
        {
            var result = new List<WSParam>();
            for (int i = 0; i < nameValues.Length; i += 2)
                result.Add(new WSParam() { Name = nameValues[i], Type = WSParamType.Text, Value = nameValues[i + 1] });
            return new WSResult() { State = state, Params = result.ToArray() };
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>One warning for each operation that lists no article.</summary>
        private static string CheckOperations(XmlDocument opData)
        {
            XmlDocument answer = Load("<ergebnis><antwort/></ergebnis>");
            foreach (XmlElement op in opData.SelectNodes("//operation"))
            {
                if (op.SelectNodes("artikel").Count > 0)
                    continue;
                XmlElement warning = answer.CreateElement("warnung");
                warning.SetAttribute("opnummer", op.GetAttribute("opnummer"));
                warning.InnerText = "Für die Operation ist kein Artikel angegeben.";
                answer.DocumentElement.FirstChild.AppendChild(warning);
            }
            return answer.OuterXml;
        }

        public WSResult ExecuteCommand(WSCommand command)
        {
            string Param(string name) => StubHost.Param(command.Params, p => p.Name, p => p.Value, name);
            try
            {
                switch (command.Command)
                {
                    case "IMPLANTATPLUS":
                        StubHost.Decode(Param("FALLDATEN"), RstKey);
                        return Result(WSResultStateType.OK);
                    case "OPPLAUSIPRUEFUNG":
                        return Result(WSResultStateType.OK, "ERGEBNIS", CheckOperations(StubHost.Decode(Param("OPDATEN"), RstKey)));
                    case "GELENKSTATUS":
                        Load(Param("STATUSDATEN"));
                        return Result(WSResultStateType.OK);
                    case "STORNIERUNG":
                        Load(Param("STORNODATEN"));
                        return Result(WSResultStateType.OK);
                    case "SELBSTAUSKUNFT":
                        string requestTransferNr = Load(Param("AUSKUNFTDATEN")).SelectSingleNode("//anfrage/@transfernr")?.Value ?? "";
                        if (requestTransferNr == "")
                            return Result(WSResultStateType.Error, "MELDUNG", "Keine Transfernummer angegeben.", "DETAILS", "anfrage/@transfernr");
                        return Result(WSResultStateType.OK, "ERGEBNIS", "<ergebnis><antwort auftragsnr=\"SA-" + requestTransferNr + "\"/></ergebnis>");
                    case "WIDERRUF":
                        string transferNr = Load(Param("WIDERRUFDATEN")).SelectSingleNode("//widerruf/@transfernr")?.Value ?? "";
                        if (transferNr == "")
                            return Result(WSResultStateType.Error, "MELDUNG", "Keine Transfernummer angegeben.", "DETAILS", "widerruf/@transfernr");
                        lock (RevokedTransferNrs)
                        {
                            if (!RevokedTransferNrs.Add(transferNr))
                                return Result(WSResultStateType.Warning, "MELDUNG", "Für diese Transfernummer liegt bereits ein Widerruf vor.", "DETAILS", transferNr);
                        }
                        return Result(WSResultStateType.OK);
                    default:
                        return Result(WSResultStateType.Error, "MELDUNG", "Unbekanntes Kommando.", "DETAILS", command.Command);
                }
            }
            catch (Exception ex)
            {
                return Result(WSResultStateType.Error, "MELDUNG", "Die Daten wurden abgelehnt.", "DETAILS", ex.Message);
            }
        }
    }
}
