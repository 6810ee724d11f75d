/*
 * Sends an article search to the remote article service and turns its XML answer into a
 * ProductSearchResModel. FindArtikel sets up the client from the handler's endpoint, the proxy
 * settings and the licence data inherited from BaseHandler. It then sends one PDBARTIKELSUCHEEXT
 * command with four parameters and passes the text of the ERGEBNIS answer parameter to
 * GetProductSearchResFromXml. The parser reads the reference, lot and serial number from the root
 * and builds one ProductModel per article element, each with its idents. Every failure leaves
 * FindArtikel as a plain Exception whose inner exception carries the original text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using elrevio;
using EprdEditServiceContracts.CommandModels;
using ZenreBex.BRALADORArtikelServiceProxy;

namespace ZenreBex.Handler
{
    public class ArtServiceHandler : BaseHandler
    {
        // fields
        private readonly string _endPoint;



        // constructor /////////////////////////////////////////////////////////////////////////
        public ArtServiceHandler(string endPoint = "")
        {
            // An empty string, the default, keeps the address from the client's configuration;
            // FindArtikel overrides the endpoint only when this value is non-empty.
            _endPoint = endPoint;
        }


        // methods

        private ProductSearchResModel GetProductSearchResFromXml(string xmlString)
        {
            var prs = new ProductSearchResModel();
            var doc = new System.Xml.XmlDocument();

            // LoadXml throws an XmlException for text that is not well-formed XML; it is not
            // caught here and ends up in FindArtikel's general catch clause.
            doc.LoadXml(xmlString);
            if (doc.DocumentElement == null)
                throw new Exception("Kein gültiges Xml gefunden.");


            // Paths are relative to the root element, so only direct children match. When an
            // element occurs more than once, only the first is used, and a missing element leaves
            // the property at its default.
            var nodeList = doc.DocumentElement.SelectNodes("refnummer");

            if (nodeList != null && nodeList.Count > 0)
                prs.RefNumber = nodeList[0].InnerText;


            nodeList = doc.DocumentElement.SelectNodes("charge");

            if (nodeList != null && nodeList.Count > 0)
                prs.Lot = nodeList[0].InnerText;


            nodeList = doc.DocumentElement.SelectNodes("seriennummer");

            if (nodeList != null && nodeList.Count > 0)
                prs.SerialNumber = nodeList[0].InnerText;


            // FoundProducts counts every article element under suchergebnis, including any skipped
            // by the attribute check below. For example, three artikel elements give 3.
            nodeList = doc.DocumentElement.SelectNodes("suchergebnis/artikel");
            if (nodeList != null && nodeList.Count > 0)
            {
                prs.FoundProducts = nodeList.Count;
                foreach (System.Xml.XmlNode node in nodeList)
                {
                    if (node.Attributes == null)
                        continue;
                    // Each article element is expected to carry all five attributes, because Value
                    // is read directly from each indexer result.
                    var prod = new ProductModel()
                    {
                        ProductTypeCode = node.Attributes["arttyp_code"].Value,
                        ProductType = node.Attributes["arttyp_bezeichnung"].Value,
                        ProducerCode = node.Attributes["hersteller_code"].Value,
                        Producer = node.Attributes["hersteller_bezeichnung"].Value,
                        ProductName = node.Attributes["bezeichnung"].Value,
                    };

                    // Only the first idents element of an article is read; any later idents
                    // elements are ignored.
                    var idNodes = node.SelectNodes("idents");
                    if (idNodes != null && idNodes.Count > 0)
                    {
                        var idents = idNodes[0].SelectNodes("ident");
                        if (idents != null)
                            foreach (System.Xml.XmlNode node1 in idents)
                            {
                                if (node1.Attributes == null)
                                    continue;
                                // is_prim must be integer text such as "1" or "0"; Convert.ToInt32
                                // throws a FormatException for any other text.
                                var ident = new ProductIdentModel()
                                {
                                    Ident = node1.Attributes["value"].Value,
                                    IsPrimary = Convert.ToInt32(node1.Attributes["is_prim"].Value)
                                };
                                prod.Idents.Add(ident);
                            }
                    }
                    prs.Products.Add(prod);
                }
            }

            return prs;
        }

        public ProductSearchResModel FindArtikel(string searchText)
        {
            ProductSearchResModel result;

            try
            {
                using (var serviceClient = new BRALADORArtikelServiceClient())
                {
                    // The address is replaced before any call, so the command goes to the override
                    // address and not to the configured one.
                    if (!string.IsNullOrEmpty(_endPoint))
                    {
                        serviceClient.Endpoint.Address = new EndpointAddress(_endPoint);
                    }

                    // The cast yields null for a binding that is not a BasicHttpBinding, and
                    // ConfigureProxy then changes nothing.
                    if (ProxyEnabled)
                        ConfigureProxy(serviceClient.Endpoint.Binding as BasicHttpBinding);

                    // The service login uses the SWA mandant and licence as user name and
                    // password, while the command below carries the KH mandant and licence. Each
                    // LicenceData access builds a new LicenceModel.
                    if (serviceClient.ClientCredentials != null)
                    {
                        serviceClient.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        serviceClient.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    // create command
                    var command = new WSCommand()
                    {
                        Command = "PDBARTIKELSUCHEEXT",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };
                    // The first three parameters come from the licence data and the fourth carries
                    // the search text. BSNR is sent as Integer and the others as Text.
                    var parameters = new List<WSParam>();
                    var param = new WSParam()
                    {
                        Name = "IKNRKH",
                        Type = WSParamType.Text,
                        Value = LicenceData.KHIK
                    };
                    parameters.Add(param);
                    param = new WSParam()
                    {
                        Name = "BSNR",
                        Type = WSParamType.Integer,
                        Value = LicenceData.KHBSNr
                    };
                    parameters.Add(param);
                    param = new WSParam()
                    {
                        Name = "STANDORT",
                        Type = WSParamType.Text,
                        Value = LicenceData.KHStandort
                    };
                    parameters.Add(param);
                    param = new WSParam()
                    {
                        Name = "ARTIKELNR",
                        Type = WSParamType.Text,
                        Value = searchText
                    };
                    parameters.Add(param);
                    command.Params = parameters.ToArray();

                    var response = serviceClient.ExecuteCommand(command);

                    // Any state other than OK becomes an exception built from the MELDUNG and
                    // DETAILS parameters. Either one may be absent, in which case it stays an
                    // empty string in the message.
                    if (response.State != WSResultStateType.OK)
                    {
                        var message = "";
                        var details = "";
                        if (response.Params.Count(x => x.Name == "MELDUNG") > 0)
                            message = response.Params.First(x => x.Name == "MELDUNG").Value;
                        if (response.Params.Count(x => x.Name == "DETAILS") > 0)
                            details = response.Params.First(x => x.Name == "DETAILS").Value;

                        throw new Exception("Fehler beim Aufruf des Artikel-Service.\r\n\r\nMESSAGE: " + message +
                                            "\r\nDETAILS: " + details);
                    }

                    // get payload document
                    var payload = response.Params.First(x => x.Name == "ERGEBNIS").Value;

                    // The ERGEBNIS text must be an XML document with the structure the parser
                    // expects. First throws an InvalidOperationException when the answer has no
                    // ERGEBNIS parameter.
                    result = this.GetProductSearchResFromXml(payload);
                }
            }
            catch (FaultException<ServiceFault> ex)
            {
                // Service faults are caught first because the general clause below would also
                // match them. Only the fault detail's message is kept, as the inner exception.
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(ex.Detail.Message));
            }
            catch (Exception ex)
            {
                // This clause also catches the exception thrown above for a non-OK state and any
                // parse error. All of them surface under this outer message, with the original
                // text kept inside.
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }
            return result;
        }
    }
}
