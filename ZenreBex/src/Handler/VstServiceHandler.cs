/*
 * Requests a transfer number for a patient from the Vertrauensstelle web service. The patient data
 * is written as a small XML document and encrypted with CipherHelper's hybrid scheme. It is then
 * sent as a TRANSFERNR command carrying the hospital's IK number, the report type and the
 * encrypted XML. Licence data supplies both the transport credentials and the command's Mandant
 * fields. Any failure leaves the method as an Exception whose message is a general text and whose
 * inner exception holds the details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using elrevio;
using ZenreBex.EPRDVSServiceProxy;
using ZenreBex.Helper;
using ZenreBex.Models;

namespace ZenreBex.Handler
{
    /// <summary>
    /// Methoden der Vertrauensstelle (VST) im EditService-Bereich
    /// </summary>
    public class VstServiceHandler : BaseHandler
    {
        /// <summary>
        /// Fordert für den Patienten eine Transfernummer an; die Patientendaten gehen hybrid
        /// verschlüsselt mit dem öffentlichen Schlüssel der Vertrauensstelle.
        /// </summary>
        /// <param name="type">Art der Meldung, z.B. "1" Widerruf, "3" Selbstauskunft</param>
        public string GetTransferNr(string type, PatientModel patient)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<patientdaten/>");
                XmlElement xelPatient = XmlFunctions.AddChildElement(doc.DocumentElement, "patient");
                XmlFunctions.AddAttribute(xelPatient, "versnr", patient.VersNr);
                XmlFunctions.AddAttribute(xelPatient, "versgebdatum", patient.VersGebDatum);
                XmlFunctions.AddAttribute(xelPatient, "khintkennz", patient.KHIntKennz);
                CipherHelper.EncodeXmlContentHybrid(doc, CipherHelper.AesIV, CipherHelper.GetVstRsaPublicKey(), CipherHelper.AesTestKey);

                using (EPRDVSServiceClient client = new EPRDVSServiceClient())
                {
                    // Proxy settings from BaseHandler are applied to the binding before the call;
                    // the cast yields null for a binding that is not a BasicHttpBinding.
                    if (ProxyEnabled) { ConfigureProxy(client.Endpoint.Binding as BasicHttpBinding); }

                    if (client.ClientCredentials != null)
                    {
                        client.ClientCredentials.UserName.UserName = LicenceData.SWAMandant;
                        client.ClientCredentials.UserName.Password = LicenceData.SWALizenz;
                    }

                    WSCommand vstComm = new WSCommand()
                    {
                        Command = "TRANSFERNR",
                        MandantenNr = LicenceData.KHMandant,
                        MandantenLizenz = LicenceData.KHLizenz
                    };

                    List<WSParam> vstParam = new List<WSParam>();
                    vstParam.Add(new WSParam() { Name = "IKNRKH", Type = WSParamType.Text, Value = LicenceData.KHIK });
                    vstParam.Add(new WSParam() { Name = "TYP", Type = WSParamType.Text, Value = type });
                    vstParam.Add(new WSParam() { Name = "PATIENTDATEN", Type = WSParamType.Xml, Value = doc.InnerXml });

                    vstComm.Params = vstParam.ToArray();
                    WSResult vstRes = client.ExecuteCommand(vstComm);

                    // On a non-OK state, the reply's MELDUNG and DETAILS parameters become the
                    // message and inner exception, each empty when absent. The general catch below
                    // wraps this exception again, so callers get the program-error text as the
                    // message and MELDUNG only inside the details text.
                    if (vstRes.State != WSResultStateType.OK)
                    {
                        string _msg = vstRes.Params.FirstOrDefault(x => x.Name == "MELDUNG")?.Value ?? "";
                        string _details = vstRes.Params.FirstOrDefault(x => x.Name == "DETAILS")?.Value ?? "";
                        throw new Exception(_msg, new Exception(_details));
                    }

                    // Single throws if the reply has no TRANSFERNR parameter or more than one,
                    // which also ends in the general catch.
                    return vstRes.Params.Single(x => x.Name == "TRANSFERNR").Value;
                }
            }
            catch (FaultException<ServiceFault> broker)
            {
                // A ServiceFault declared by the web service is reported with the fault's own
                // message as the detail.
                throw new Exception("Es ist ein Service-Fehler aufgetreten!", new Exception(broker.Detail.Message));
            }
            catch (Exception ex)
            {
                throw new Exception("Es ist ein Programmfehler aufgetreten!", new Exception(AppFunctions.GetExceptionText(ex)));
            }
        }
    }
}
