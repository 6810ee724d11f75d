/*
 * Sends commands to a remote SOAP service through EPRDServiceClient and turns the service's
 * answers into exceptions or result values. Each public method opens its own client, optionally
 * configures a proxy on the binding, sets username credentials from LicenceData and builds a
 * WSCommand that carries the KH mandant number and licence. Every command sends the same three
 * identifying parameters, IKNRKH, BSNR and STANDORT, followed by one XML payload parameter whose
 * name depends on the command. Two methods first run the document through CipherHelper's hybrid
 * encoding, while the others send it as given. A non-OK result is read through
 * GetMessageAndDetailFromResponse and thrown, except in SendWiderruf, which returns it; every
 * exception leaving a method is wrapped in a new Exception with a German message.
 */
using EprdEditDBRepository.Models;
using EprdEditServiceContracts.CommandModels;
using ZenreBex.BRALADORServiceProxy;
using ZenreBex.Helper;
using ZenreBex.Mapper;
using ZenreBex.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using elrevio;

namespace ZenreBex.Handler
{
    /// <summary>
    /// RsvService-Methoden im EditService-Bereich
    /// </summary>
    public class RstServiceHandler : BaseHandler
        {
        #region KONSTRUKTOR

        public RstServiceHandler()
        {
        }

        /// <summary>
        /// Encodes the document, then sends it as the FALLDATEN payload of the IMPLANTATPLUS
        /// command; it returns nothing and signals every failure by throwing.
        /// </summary>
        public void SendImplantantPlus(XmlDocument doc)
        {
            #region TRY

            try
            {
                // The hybrid encoding takes the AES IV, the RST RSA public key and the AES test
                // key. It must run before doc.InnerXml is read for FALLDATEN, so whatever state
                // this call leaves doc in is what gets sent.
                CipherHelper.EncodeXmlContentHybrid(doc, CipherHelper.AesIV, CipherHelper.GetRstRsaPublicKey(), CipherHelper.AesTestKey);

                // The using block disposes the client when the call ends, including when the
                // non-OK branch throws.
                using (EPRDServiceClient client = new EPRDServiceClient())
                {
                    // The binding is cast with "as", so ConfigureProxy receives null whenever the
                    // endpoint's binding is not a BasicHttpBinding.
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    // Credentials come from the SWA mandant and licence, while the command itself
                    // carries the KH mandant and licence; both pairs are sent.
                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    // The Command string selects the service operation; the other public methods
                    // differ mainly in this string and in the payload parameter name.
                    WSCommand imppComm = new WSCommand()
                    {
                        Command = "IMPLANTATPLUS",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    // The parameters are added in a fixed order: IKNRKH as text, BSNR as integer,
                    // STANDORT as text, then the XML payload.
                    List<WSParam> imppParam = new List<WSParam>();
                    WSParam param = new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "BSNR", Type = WSParamType.Integer, Value = LicenceData.KHBSNr };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "STANDORT", Type = WSParamType.Text, Value = LicenceData.KHStandort };
                    imppParam.Add(param);
                    // doc.InnerXml passes the whole document's markup as one string value typed
                    // Xml.
                    param = new WSParam() { Name = "FALLDATEN", Type = WSParamType.Xml, Value = doc.InnerXml };
                    imppParam.Add(param);

                    imppComm.Params = imppParam.ToArray();
                    // ExecuteCommand is synchronous, so the method returns only after the service
                    // has answered or the call has failed.
                    WSResult imppRes = client.ExecuteCommand(imppComm);

                    if (imppRes.State != WSResultStateType.OK)
                    {
                        // MELDUNG becomes the outer message and DETAILS becomes an inner
                        // exception; either is an empty string when the service omits it.
                        GetMessageAndDetailFromResponse(imppRes, out string _msg, out string _details);
                        throw new Exception(_msg, new Exception(_details));
                    }
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                // This catch must stay before the general one, because
                // FaultException<ServiceFault> is also an Exception; only the fault detail's
                // Message is kept.
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                // The exception thrown for a non-OK result is caught here too. It is re-wrapped
                // under the generic message, with its text passed through
                // AppFunctions.GetExceptionText as the inner exception.
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }

            #endregion TRY
        }

        /// <summary>
        /// Liefert ein leeres XML-Dokument für die OP-Plausiprüfung
        /// </summary>
        /// <returns></returns>
        private XmlDocument GetOpPlausiPruefungXmlFromRessource()
        {
            // Returns a new document into which nothing is loaded, so its DocumentElement is null.
            XmlDocument doc = new XmlDocument();
            Uri uriFile = new Uri("ressources/EPRDOpPlausiPruefung_v3n0.xml", UriKind.Relative);
            return doc;
        }

        /// <summary>
        /// Sendet OPPLAUSIPRUEFUNG
        /// </summary>
        /// <param name="doc"></param>
        public PlausiCheckResModel SendOpPlausiPruefung(XmlDocument doc)
        {
            #region TRY

            // Sends OPPLAUSIPRUEFUNG with the encoded document as OPDATEN and collects the
            // warnings from the answer. The returned model has no added warnings when the answer
            // lacks ERGEBNIS or contains no warnings.
            try
            {
                // The model is created before the call so that an OK answer without results still
                // returns an instance.
                PlausiCheckResModel resultModel = new PlausiCheckResModel();
                // As in SendImplantantPlus, encoding must precede reading doc.InnerXml at the
                // OPDATEN parameter.
                CipherHelper.EncodeXmlContentHybrid(doc, CipherHelper.AesIV, CipherHelper.GetRstRsaPublicKey(), CipherHelper.AesTestKey);

                using (EPRDServiceClient client = new EPRDServiceClient())
                {
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    WSCommand imppComm = new WSCommand()
                    {
                        Command = "OPPLAUSIPRUEFUNG",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    List<WSParam> imppParam = new List<WSParam>();
                    WSParam param = new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "BSNR", Type = WSParamType.Integer, Value = LicenceData.KHBSNr };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "STANDORT", Type = WSParamType.Text, Value = LicenceData.KHStandort };
                    imppParam.Add(param);
                    // The payload name OPDATEN differs from FALLDATEN, although the XML is passed
                    // in the same way.
                    param = new WSParam() { Name = "OPDATEN", Type = WSParamType.Xml, Value = doc.InnerXml };
                    imppParam.Add(param);

                    imppComm.Params = imppParam.ToArray();
                    WSResult imppRes = client.ExecuteCommand(imppComm);

                    if (imppRes.State != WSResultStateType.OK)
                    {
                        GetMessageAndDetailFromResponse(imppRes, out string _msg, out string _details);
                        throw new Exception(_msg, new Exception(_details));
                    }
                    else
                    {
                        // Only the first ERGEBNIS parameter is used; any further ones are ignored.
                        WSParam[] returnParams = imppRes.Params.Where(x => x.Name == "ERGEBNIS").ToArray();
                        if (returnParams.Any())
                        {
                            XmlDocument resultDoc = new XmlDocument();
                            // LoadXml throws on malformed text, and the general catch then wraps
                            // the error.
                            resultDoc.LoadXml(returnParams.First().Value);
                            // The path is relative to the root element, so it matches warnung
                            // children of antwort elements directly under the root, whatever the
                            // root is named.
                            XmlNodeList resultList = resultDoc.DocumentElement.SelectNodes(@"antwort/warnung");
                            if (resultList.Count > 0)
                            {
                                foreach (XmlNode node in resultList)
                                {
                                    // Each warning becomes a pair of its opnummer attribute and
                                    // its text. For <r><antwort><warnung
                                    // opnummer="3">Text</warnung></antwort></r> the pair is ("3",
                                    // "Text"). A warnung without opnummer causes a
                                    // NullReferenceException, which is then wrapped.
                                    resultModel.Warnings.Add(new KeyValuePair<string, string>(node.Attributes["opnummer"].Value, node.InnerText));
                                }
                            }
                        }
                    }

                    // This return is inside the try, so only exceptions reach the catch blocks.
                    return resultModel;
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }

            #endregion TRY
        }

        /// <summary>
        /// Liefert das XML-Dokument für die Gelenkstatus-Anfrage zur Transfernummer
        /// </summary>
        /// <returns></returns>
        private XmlDocument GetGelenkstatusXmlFromRessource(string transferNr)
        {
            XmlDocument doc = new XmlDocument();
            // The request document is built in code with the root gelenkstatusdaten rather than
            // loaded from a file.
            doc.LoadXml("<gelenkstatusdaten/>");
            // The helpers are asked for an anfrage child under the root, carrying a transfernr
            // attribute set to transferNr. For "123" this aims at <gelenkstatusdaten><anfrage
            // transfernr="123"/></gelenkstatusdaten>.
            XmlFunctions.AddAttribute(XmlFunctions.AddChildElement(doc.DocumentElement, "anfrage"), "transfernr", transferNr);
            return doc;
        }

        /// <summary>
        /// Sendet GELENKSTATUS
        /// </summary>
        /// <param name="transferNr">Transfernummer des OP-Falls, zu dem der Gelenkstatus ermittelt wird</param>
        public void SendGelenkstatusAnfrage(string transferNr)
        {
            #region TRY

            // Sends GELENKSTATUS for one transfer number and throws on any non-OK result; nothing
            // from the answer is returned.
            try
            {
                // The built document is sent without the CipherHelper encoding used by
                // SendImplantantPlus and SendOpPlausiPruefung.
                XmlDocument doc = GetGelenkstatusXmlFromRessource(transferNr);

                using (EPRDServiceClient client = new EPRDServiceClient())
                {
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    WSCommand imppComm = new WSCommand()
                    {
                        Command = "GELENKSTATUS",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    List<WSParam> imppParam = new List<WSParam>();
                    WSParam param = new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "BSNR", Type = WSParamType.Integer, Value = LicenceData.KHBSNr };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "STANDORT", Type = WSParamType.Text, Value = LicenceData.KHStandort };
                    imppParam.Add(param);
                    // The generated request goes out as STATUSDATEN.
                    param = new WSParam() { Name = "STATUSDATEN", Type = WSParamType.Xml, Value = doc.InnerXml };
                    imppParam.Add(param);

                    imppComm.Params = imppParam.ToArray();
                    WSResult imppRes = client.ExecuteCommand(imppComm);

                    if (imppRes.State != WSResultStateType.OK)
                    {
                        GetMessageAndDetailFromResponse(imppRes, out string _msg, out string _details);
                        throw new Exception(_msg, new Exception(_details));
                    }
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }

            #endregion TRY
        }

        /// <summary>
        /// Sends the caller's document as STORNODATEN with the STORNIERUNG command, unencoded, and
        /// throws on any non-OK result.
        /// </summary>
        public void SendStornierung(XmlDocument doc)
        {
            #region TRY

            try
            {
                using (EPRDServiceClient client = new EPRDServiceClient())
                {
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    WSCommand imppComm = new WSCommand()
                    {
                        Command = "STORNIERUNG",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    List<WSParam> imppParam = new List<WSParam>();
                    WSParam param = new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "BSNR", Type = WSParamType.Integer, Value = LicenceData.KHBSNr };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "STANDORT", Type = WSParamType.Text, Value = LicenceData.KHStandort };
                    imppParam.Add(param);
                    // doc is read exactly as the caller passed it, because no encoding step runs
                    // in this method.
                    param = new WSParam() { Name = "STORNODATEN", Type = WSParamType.Xml, Value = doc.InnerXml };
                    imppParam.Add(param);

                    imppComm.Params = imppParam.ToArray();
                    WSResult imppRes = client.ExecuteCommand(imppComm);

                    if (imppRes.State != WSResultStateType.OK)
                    {
                        GetMessageAndDetailFromResponse(imppRes, out string _msg, out string _details);
                        throw new Exception(_msg, new Exception(_details));
                    }
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }

            #endregion TRY
        }

        /// <summary>
        /// Sends SELBSTAUSKUNFT with the caller's document as AUSKUNFTDATEN and returns the
        /// auftragsnr attribute from the answer.
        /// </summary>
        public string SendSelbstauskunft(XmlDocument doc)
        {
            #region TRY

            try
            {
                using (EPRDServiceClient client = new EPRDServiceClient())
                {
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    WSCommand imppComm = new WSCommand()
                    {
                        Command = "SELBSTAUSKUNFT",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    List<WSParam> imppParam = new List<WSParam>();
                    WSParam param = new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "BSNR", Type = WSParamType.Integer, Value = LicenceData.KHBSNr };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "STANDORT", Type = WSParamType.Text, Value = LicenceData.KHStandort };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "AUSKUNFTDATEN", Type = WSParamType.Xml, Value = doc.InnerXml };
                    imppParam.Add(param);

                    imppComm.Params = imppParam.ToArray();
                    WSResult imppRes = client.ExecuteCommand(imppComm);

                    if (imppRes.State != WSResultStateType.OK)
                    {
                        GetMessageAndDetailFromResponse(imppRes, out string _msg, out string _details);
                        throw new Exception(_msg, new Exception(_details));
                    }
                    else
                    {
                        // Single throws InvalidOperationException when ERGEBNIS is missing or
                        // appears more than once; the general catch wraps it like any other error.
                        WSParam result = imppRes.Params.Single(x => x.Name == "ERGEBNIS");
                        // A null Value becomes an empty string, which LoadXml rejects with an
                        // XmlException that is then wrapped.
                        string value = result?.Value ?? "";

                        XmlDocument doc2 = new XmlDocument();
                        doc2.LoadXml(value);

                        // For <r><antwort auftragsnr="42"/></r> this returns "42". A missing
                        // antwort element or attribute raises a NullReferenceException inside the
                        // try.
                        return doc2.DocumentElement.SelectSingleNode("antwort").Attributes["auftragsnr"].Value;
                    }
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }

            #endregion TRY
        }

        /// <summary>
        /// Sends WIDERRUF with the caller's document as WIDERRUFDATEN. Unlike the other commands, a
        /// non-OK answer is returned as a ServiceResultModel instead of thrown; transport and
        /// service faults still throw.
        /// </summary>
        public ServiceResultModel SendWiderruf(XmlDocument doc)
        {
            #region TRY

            try
            {
                using (EPRDServiceClient client = new EPRDServiceClient())
                {
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    WSCommand imppComm = new WSCommand()
                    {
                        Command = "WIDERRUF",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    List<WSParam> imppParam = new List<WSParam>();
                    WSParam param = new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "BSNR", Type = WSParamType.Integer, Value = LicenceData.KHBSNr };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "STANDORT", Type = WSParamType.Text, Value = LicenceData.KHStandort };
                    imppParam.Add(param);
                    param = new WSParam() { Name = "WIDERRUFDATEN", Type = WSParamType.Xml, Value = doc.InnerXml };
                    imppParam.Add(param);

                    imppComm.Params = imppParam.ToArray();
                    WSResult imppRes = client.ExecuteCommand(imppComm);

                    if (imppRes.State != WSResultStateType.OK)
                    {
                        GetMessageAndDetailFromResponse(imppRes, out string _msg, out string _details);
                        // Convert.ToInt32 stores the numeric value of the WSResultStateType
                        // member, so callers compare against integers rather than the enum.
                        return new ServiceResultModel
                        {
                            State = Convert.ToInt32(imppRes.State),
                            Message = _msg,
                            MessageDetails = _details
                        };
                    }

                    // The OK case returns a model that has only its default property values.
                    return new ServiceResultModel();
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }

            #endregion TRY
        }

        #endregion KONSTRUKTOR

        #region HILFSMETHODEN

        /// <summary>
        /// Reads the MELDUNG and DETAILS parameters of a result for the error paths above. Each out
        /// value starts as an empty string, so callers always get non-null text even when the
        /// service sends neither parameter.
        /// </summary>
        private void GetMessageAndDetailFromResponse(WSResult result, out string message, out string details)
        {
            message = "";
            details = "";

            // When several MELDUNG parameters exist, the first one wins. For MELDUNG "A", MELDUNG
            // "B" and no DETAILS, the outputs are "A" and "".
            WSParam[] mesg = result.Params.Where(x => x.Name == "MELDUNG").ToArray();
            if (mesg.Any())
            {
                message = mesg.First().Value;
            }

            // DETAILS is matched independently of MELDUNG, so either one can be present without
            // the other.
            WSParam[] deta = result.Params.Where(x => x.Name == "DETAILS").ToArray();
            if (deta.Any())
            {
                details = deta.First().Value;
            }
        }

        #endregion HILFSMETHODEN
    }
}
