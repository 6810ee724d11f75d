/*
 * Implements the service contract on top of the server models. Each CRUD call copies the incoming
 * contract model onto a new server model and runs one action on it. Check turns any negative
 * result into a FaultException<string> built from the model's error texts. Reads map the filled
 * server model back to a new contract model. Calls that use handlers or XML catch every exception
 * and convert it with Fault, so clients see failures as one fault type. Article searches fall back
 * from the primary to the failover service.
 */
using System;
using System.ServiceModel;
using System.Xml;
using elrevio;
using EPRDCommon.WPF.Interfaces;
using EprdEditServiceContracts;
using EprdEditServiceContracts.CommandModels;
using ZenreBex.Handler;
using ZenreBex.Models;
using static ZenreBex.Mapper.ModelMapper;

namespace ZenreBex
{
    /// <summary>
    /// Der EprdEditService: bildet jedes eingehende Vertragsmodell auf sein Server-Modell ab und
    /// ruft es auf. Ein negatives Ergebnis geht als SOAP-Fehler mit LastErrorMessage (Reason) und
    /// LastErrorMessageDetails (Detail) an den Aufrufer.
    /// </summary>
    public class EprdEditService : IEprdEditService
    {
        /// <summary>
        /// Zero and positive results pass through unchanged. A result of -1 throws, with the
        /// details as the fault detail and the message as the reason, each replaced by an empty
        /// string when null.
        /// </summary>
        private static int Check(ICrud model, int result)
        {
            if (result < 0)
                throw new FaultException<string>(model.LastErrorMessageDetails ?? "", new FaultReason(model.LastErrorMessage ?? ""));
            return result;
        }

        /// <summary>Bildet das Vertragsmodell auf das Server-Modell ab und ruft die Aktion auf.</summary>
        private static TServer Called<TServer>(object model, Func<TServer, int> action) where TServer : ICrud, new()
        {
            TServer server = Map<TServer>(model);
            Check(server, action(server));
            // Returns the server model itself rather than the result, so callers can read values
            // the action filled in, such as Id after Create or RequestNr after sending.
            return server;
        }

        /// <summary>
        /// Same mapping and check as Called, but returns the action's own non-negative result
        /// instead of the model.
        /// </summary>
        private static int Call<TServer>(object model, Func<TServer, int> action) where TServer : ICrud, new()
        {
            TServer server = Map<TServer>(model);
            return Check(server, action(server));
        }

        /// <summary>
        /// The outer message becomes the fault reason. The detail text is built from the inner
        /// exception when there is one, which is where VstServiceHandler puts its details, and
        /// otherwise from the exception itself.
        /// </summary>
        private static FaultException<string> Fault(Exception ex)
        {
            return new FaultException<string>(AppFunctions.GetExceptionText(ex.InnerException ?? ex), new FaultReason(ex.Message));
        }

        /// <summary>
        /// Parses the whole string; malformed XML throws, and every caller turns that into a fault.
        /// </summary>
        private static XmlDocument LoadXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        #region Benutzer

        public int CreateTypist(TypistModel model)
        {
            return Call<TypistModelServer>(model, server => server.Create());
        }

        public TypistModel ReadTypist(TypistModel model)
        {
            return Map<TypistModel>(Called<TypistModelServer>(model, server => server.Read()));
        }

        public int UpdateTypist(TypistModel model)
        {
            return Call<TypistModelServer>(model, server => server.Update());
        }

        public int DeleteTypist(TypistModel model)
        {
            return Call<TypistModelServer>(model, server => server.Delete());
        }

        public bool TypistIsInUse(TypistModel model)
        {
            try
            {
                // IsInUse gives a bool with no error code, so only exceptions are reported,
                // converted by Fault.
                return Map<TypistModelServer>(model).IsInUse();
            }
            catch (Exception ex)
            {
                throw Fault(ex);
            }
        }

        public int LockTypist(TypistModel model)
        {
            return Call<TypistModelServer>(model, server => server.Lock());
        }

        #endregion

        #region Operateure

        public int CreateSurgeon(SurgeonModel model)
        {
            return Call<SurgeonModelServer>(model, server => server.Create());
        }

        public SurgeonModel ReadSurgeon(SurgeonModel model)
        {
            return Map<SurgeonModel>(Called<SurgeonModelServer>(model, server => server.Read()));
        }

        public int UpdateSurgeon(SurgeonModel model)
        {
            return Call<SurgeonModelServer>(model, server => server.Update());
        }

        public int DeleteSurgeon(SurgeonModel model)
        {
            return Call<SurgeonModelServer>(model, server => server.Delete());
        }

        #endregion

        #region Mandant

        public int CreateMandant(MandantModel model)
        {
            return Call<MandantModelServer>(model, server => server.Create());
        }

        public MandantModel ReadMandant(MandantModel model)
        {
            return Map<MandantModel>(Called<MandantModelServer>(model, server => server.Read()));
        }

        public int UpdateMandant(MandantModel model)
        {
            return Call<MandantModelServer>(model, server => server.Update());
        }

        #endregion

        #region Interne Artikel

        public int CreateProduct(ProductModel model)
        {
            return Call<ProductModelServer>(model, server => server.Create());
        }

        public ProductModel ReadProduct(ProductModel model)
        {
            return Map<ProductModel>(Called<ProductModelServer>(model, server => server.Read()));
        }

        public int UpdateProduct(ProductModel model)
        {
            return Call<ProductModelServer>(model, server => server.Update());
        }

        public int DeleteProduct(ProductModel model)
        {
            return Call<ProductModelServer>(model, server => server.Delete());
        }

        #endregion

        #region Schlüssellisten

        public KeyListModel ReadKeyList(string keyName)
        {
            // The server model is built directly rather than through the mapper, since only the
            // filter comes in.
            KeyListModelServer server = new KeyListModelServer() { KeyNameFilter = keyName };
            Check(server, server.Read());
            // After the read, each key name with its value dictionary is copied into a new
            // contract result carrying the same filter.
            KeyListModel result = new KeyListModel() { KeyNameFilter = keyName };
            foreach (var key in server)
                result.Add(key.Key, key.Value);
            return result;
        }

        #endregion

        #region Widerrufe

        public int CreateRevocation(EprdRevocationModel model)
        {
            return Call<EprdRevocModelServer>(model, server => server.Create());
        }

        public EprdRevocationModel ReadRevocation(EprdRevocationModel model)
        {
            return Map<EprdRevocationModel>(Called<EprdRevocModelServer>(model, server => server.Read()));
        }

        public int UpdateRevocation(EprdRevocationModel model)
        {
            return Call<EprdRevocModelServer>(model, server => server.Update());
        }

        public int DeleteRevocation(EprdRevocationModel model)
        {
            return Call<EprdRevocModelServer>(model, server => server.Delete());
        }

        public string SendRevocation(EprdRevocationModel model)
        {
            // SendToReg is called here without Call because one negative code is not a failure.
            EprdRevocModelServer server = Map<EprdRevocModelServer>(model);
            int result = server.SendToReg();
            // -2: vom Register mit Warnung angenommen, die Warnung geht an den Aufrufer
            if (result == -2)
                return server.LastErrorMessage;
            // Any other negative result becomes a fault; zero or more means accepted without a
            // warning, which is reported as an empty string.
            Check(server, result);
            return "";
        }

        #endregion

        #region Selbstauskünfte

        public int CreateDisclosure(EprdDisclosureModel model)
        {
            // Returns the Id that Create leaves on the server model, not the result of Create; a
            // negative result still becomes a fault first.
            return Called<EprdDisModelServer>(model, server => server.Create()).Id;
        }

        public EprdDisclosureModel ReadDisclosure(EprdDisclosureModel model)
        {
            return Map<EprdDisclosureModel>(Called<EprdDisModelServer>(model, server => server.Read()));
        }

        public int UpdateDisclosure(EprdDisclosureModel model)
        {
            return Call<EprdDisModelServer>(model, server => server.Update());
        }

        public int DeleteDisclosure(EprdDisclosureModel model)
        {
            return Call<EprdDisModelServer>(model, server => server.Delete());
        }

        public string SendDisclosure(EprdDisclosureModel model)
        {
            // The send result is only checked; the caller receives the RequestNr that sending set
            // on the server model.
            return Called<EprdDisModelServer>(model, server => server.SendToReg()).RequestNr;
        }

        #endregion

        #region Artikel-Service und Register-Kommandos

        public ProductSearchResModel FindArticle(string searchText)
        {
            // Any exception from the primary article service triggers one attempt with the
            // failover service. Only a failure there reaches the caller, as a fault built from
            // that second exception, so the first exception is not reported.
            try
            {
                return new ArtServiceHandler(AppFunctions.GetAppSetting("PrimaryArticleService")).FindArtikel(searchText);
            }
            catch (Exception)
            {
                try
                {
                    return new ArtServiceHandler(AppFunctions.GetAppSetting("FailoverArticleService")).FindArtikel(searchText);
                }
                catch (Exception ex)
                {
                    throw Fault(ex);
                }
            }
        }

        public void SendCaseData(string caseXml)
        {
            try
            {
                // The XML is parsed before SendImplantantPlus runs, so malformed input fails
                // without the send being made.
                new RstServiceHandler().SendImplantantPlus(LoadXml(caseXml));
            }
            catch (Exception ex)
            {
                throw Fault(ex);
            }
        }

        public PlausiCheckResModel CheckOpPlausi(string opXml)
        {
            try
            {
                // The handler already returns the contract result, so no mapping back is needed.
                return new RstServiceHandler().SendOpPlausiPruefung(LoadXml(opXml));
            }
            catch (Exception ex)
            {
                throw Fault(ex);
            }
        }

        public void RequestJointStatus(string transferNr)
        {
            try
            {
                new RstServiceHandler().SendGelenkstatusAnfrage(transferNr);
            }
            catch (Exception ex)
            {
                throw Fault(ex);
            }
        }

        public void SendCancellation(string cancellationXml)
        {
            try
            {
                new RstServiceHandler().SendStornierung(LoadXml(cancellationXml));
            }
            catch (Exception ex)
            {
                throw Fault(ex);
            }
        }

        #endregion
    }
}
