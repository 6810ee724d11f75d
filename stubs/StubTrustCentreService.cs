// Stand-in for the trust centre's IEPRDVSService: decrypts the patient data with the test VST key
// and answers a transfer number computed from the patient and the type code.
using System;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Xml;
using ZenreBex.EPRDVSServiceProxy;

namespace Stubs
{
    [ServiceContract]
    public interface IEPRDVSService
    {
        [OperationContract(Action = "http://tempuri.org/IEPRDVSService/ExecuteCommand", ReplyAction = "http://tempuri.org/IEPRDVSService/ExecuteCommandResponse")]
        WSResult ExecuteCommand(WSCommand command);
    }

    public class StubTrustCentreService : IEPRDVSService
    {
        public WSResult ExecuteCommand(WSCommand command)
        {
            string Param(string name) => StubHost.Param(command.Params, p => p.Name, p => p.Value, name);
            try
            {
                if (command.Command != "TRANSFERNR")
                    throw new Exception("Unbekanntes Kommando " + command.Command);
                XmlElement patient = (XmlElement)StubHost.Decode(Param("PATIENTDATEN"), "keys/TestVsTransferPrivateKey.xml").SelectSingleNode("//patient");
                string transferNr = "";
                // without an insurance number no patient is known, and the number stays empty
                if (patient.GetAttribute("versnr") != "")
                {
                    using (SHA256 sha = SHA256.Create())
                    {
                        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(patient.GetAttribute("versnr") + "|" + patient.GetAttribute("versgebdatum") + "|" + Param("TYP")));
                        transferNr = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                    }
                }
                return new WSResult() { State = WSResultStateType.OK, Params = new[] { new WSParam() { Name = "TRANSFERNR", Type = WSParamType.Text, Value = transferNr } } };
            }
            catch (Exception ex)
            {
                return new WSResult()
                {
                    State = WSResultStateType.Error,
                    Params = new[] { new WSParam() { Name = "MELDUNG", Type = WSParamType.Text, Value = "Die Patientendaten wurden abgelehnt." },
                        new WSParam() { Name = "DETAILS", Type = WSParamType.Text, Value = ex.Message } }
                };
            }
        }
    }
}
