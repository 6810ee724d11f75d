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
        private static int Check(ICrud model, int result)
        {
            if (result < 0)
                throw new FaultException<string>(model.LastErrorMessageDetails ?? "", new FaultReason(model.LastErrorMessage ?? ""));
            return result;
        }

        private static FaultException<string> Fault(Exception ex)
        {
            return new FaultException<string>(AppFunctions.GetExceptionText(ex.InnerException ?? ex), new FaultReason(ex.Message));
        }

        private static XmlDocument LoadXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        #region Benutzer

        public int CreateTypist(TypistModel model)
        {
            TypistModelServer server = Map<TypistModelServer>(model);
            return Check(server, server.Create());
        }

        public TypistModel ReadTypist(TypistModel model)
        {
            TypistModelServer server = Map<TypistModelServer>(model);
            Check(server, server.Read());
            return Map<TypistModel>(server);
        }

        public int UpdateTypist(TypistModel model)
        {
            TypistModelServer server = Map<TypistModelServer>(model);
            return Check(server, server.Update());
        }

        public int DeleteTypist(TypistModel model)
        {
            TypistModelServer server = Map<TypistModelServer>(model);
            return Check(server, server.Delete());
        }

        public bool TypistIsInUse(TypistModel model)
        {
            try
            {
                return Map<TypistModelServer>(model).IsInUse();
            }
            catch (Exception ex)
            {
                throw Fault(ex);
            }
        }

        public int LockTypist(TypistModel model)
        {
            TypistModelServer server = Map<TypistModelServer>(model);
            return Check(server, server.Lock());
        }

        #endregion

        #region Operateure

        public int CreateSurgeon(SurgeonModel model)
        {
            SurgeonModelServer server = Map<SurgeonModelServer>(model);
            return Check(server, server.Create());
        }

        public SurgeonModel ReadSurgeon(SurgeonModel model)
        {
            SurgeonModelServer server = Map<SurgeonModelServer>(model);
            Check(server, server.Read());
            return Map<SurgeonModel>(server);
        }

        public int UpdateSurgeon(SurgeonModel model)
        {
            SurgeonModelServer server = Map<SurgeonModelServer>(model);
            return Check(server, server.Update());
        }

        public int DeleteSurgeon(SurgeonModel model)
        {
            SurgeonModelServer server = Map<SurgeonModelServer>(model);
            return Check(server, server.Delete());
        }

        #endregion

        #region Mandant

        public int CreateMandant(MandantModel model)
        {
            MandantModelServer server = Map<MandantModelServer>(model);
            return Check(server, server.Create());
        }

        public MandantModel ReadMandant(MandantModel model)
        {
            MandantModelServer server = Map<MandantModelServer>(model);
            Check(server, server.Read());
            return Map<MandantModel>(server);
        }

        public int UpdateMandant(MandantModel model)
        {
            MandantModelServer server = Map<MandantModelServer>(model);
            return Check(server, server.Update());
        }

        #endregion

        #region Interne Artikel

        public int CreateProduct(ProductModel model)
        {
            ProductModelServer server = Map<ProductModelServer>(model);
            return Check(server, server.Create());
        }

        public ProductModel ReadProduct(ProductModel model)
        {
            ProductModelServer server = Map<ProductModelServer>(model);
            Check(server, server.Read());
            return Map<ProductModel>(server);
        }

        public int UpdateProduct(ProductModel model)
        {
            ProductModelServer server = Map<ProductModelServer>(model);
            return Check(server, server.Update());
        }

        public int DeleteProduct(ProductModel model)
        {
            ProductModelServer server = Map<ProductModelServer>(model);
            return Check(server, server.Delete());
        }

        #endregion

        #region Schlüssellisten

        public KeyListModel ReadKeyList(string keyName)
        {
            KeyListModelServer server = new KeyListModelServer() { KeyNameFilter = keyName };
            Check(server, server.Read());
            KeyListModel result = new KeyListModel() { KeyNameFilter = keyName };
            foreach (var key in server)
                result.Add(key.Key, key.Value);
            return result;
        }

        #endregion

        #region Widerrufe

        public int CreateRevocation(EprdRevocationModel model)
        {
            EprdRevocModelServer server = Map<EprdRevocModelServer>(model);
            return Check(server, server.Create());
        }

        public EprdRevocationModel ReadRevocation(EprdRevocationModel model)
        {
            EprdRevocModelServer server = Map<EprdRevocModelServer>(model);
            Check(server, server.Read());
            return Map<EprdRevocationModel>(server);
        }

        public int UpdateRevocation(EprdRevocationModel model)
        {
            EprdRevocModelServer server = Map<EprdRevocModelServer>(model);
            return Check(server, server.Update());
        }

        public int DeleteRevocation(EprdRevocationModel model)
        {
            EprdRevocModelServer server = Map<EprdRevocModelServer>(model);
            return Check(server, server.Delete());
        }

        public string SendRevocation(EprdRevocationModel model)
        {
            EprdRevocModelServer server = Map<EprdRevocModelServer>(model);
            int result = server.SendToReg();
            // -2: vom Register mit Warnung angenommen, die Warnung geht an den Aufrufer
            if (result == -2)
                return server.LastErrorMessage;
            Check(server, result);
            return "";
        }

        #endregion

        #region Selbstauskünfte

        public int CreateDisclosure(EprdDisclosureModel model)
        {
            EprdDisModelServer server = Map<EprdDisModelServer>(model);
            Check(server, server.Create());
            return server.Id;
        }

        public EprdDisclosureModel ReadDisclosure(EprdDisclosureModel model)
        {
            EprdDisModelServer server = Map<EprdDisModelServer>(model);
            Check(server, server.Read());
            return Map<EprdDisclosureModel>(server);
        }

        public int UpdateDisclosure(EprdDisclosureModel model)
        {
            EprdDisModelServer server = Map<EprdDisModelServer>(model);
            return Check(server, server.Update());
        }

        public int DeleteDisclosure(EprdDisclosureModel model)
        {
            EprdDisModelServer server = Map<EprdDisModelServer>(model);
            return Check(server, server.Delete());
        }

        public string SendDisclosure(EprdDisclosureModel model)
        {
            EprdDisModelServer server = Map<EprdDisModelServer>(model);
            Check(server, server.SendToReg());
            return server.RequestNr;
        }

        #endregion

        #region Artikel-Service und Register-Kommandos

        public ProductSearchResModel FindArticle(string searchText)
        {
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
