/*
 * Defines the WCF operations the editing client calls. They cover create, read, update and delete
 * for users, surgeons, Mandant data, internal articles, revocations and disclosures, plus a
 * key-list read, an article search and commands passed on to the register. Models travel whole in
 * both directions. The int results of create, update and delete are the server model's own
 * results, and the service lets them through only when they are zero or more. CreateDisclosure
 * instead returns the new Id.
 */
using System.ServiceModel;
using EprdEditServiceContracts.CommandModels;

namespace EprdEditServiceContracts
{
    /// <summary>
    /// Dienstvertrag des EprdEditService. Fehler kommen als FaultException&lt;string&gt; beim
    /// Aufrufer an: Reason ist die Fehlermeldung, Detail die technischen Details.
    /// </summary>
    [ServiceContract]
    public interface IEprdEditService
    {
        // Benutzer
        [OperationContract, FaultContract(typeof(string))]
        int CreateTypist(TypistModel model);
        /// <summary>
        /// Reads return a new model filled from the server; the model passed in is not updated.
        /// </summary>
        [OperationContract, FaultContract(typeof(string))]
        TypistModel ReadTypist(TypistModel model);
        [OperationContract, FaultContract(typeof(string))]
        int UpdateTypist(TypistModel model);
        [OperationContract, FaultContract(typeof(string))]
        int DeleteTypist(TypistModel model);
        /// <summary>
        /// Returns the server model's answer directly; no negative error code is involved, so only
        /// exceptions become faults.
        /// </summary>
        [OperationContract, FaultContract(typeof(string))]
        bool TypistIsInUse(TypistModel model);
        [OperationContract, FaultContract(typeof(string))]
        int LockTypist(TypistModel model);

        // Operateure
        [OperationContract, FaultContract(typeof(string))]
        int CreateSurgeon(SurgeonModel model);
        [OperationContract, FaultContract(typeof(string))]
        SurgeonModel ReadSurgeon(SurgeonModel model);
        [OperationContract, FaultContract(typeof(string))]
        int UpdateSurgeon(SurgeonModel model);
        [OperationContract, FaultContract(typeof(string))]
        int DeleteSurgeon(SurgeonModel model);

        // Mandant
        [OperationContract, FaultContract(typeof(string))]
        int CreateMandant(MandantModel model);
        [OperationContract, FaultContract(typeof(string))]
        MandantModel ReadMandant(MandantModel model);
        [OperationContract, FaultContract(typeof(string))]
        int UpdateMandant(MandantModel model);

        // Interne Artikel
        [OperationContract, FaultContract(typeof(string))]
        int CreateProduct(ProductModel model);
        [OperationContract, FaultContract(typeof(string))]
        ProductModel ReadProduct(ProductModel model);
        [OperationContract, FaultContract(typeof(string))]
        int UpdateProduct(ProductModel model);
        [OperationContract, FaultContract(typeof(string))]
        int DeleteProduct(ProductModel model);

        // Schlüssellisten (leerer Name: alle)
        [OperationContract, FaultContract(typeof(string))]
        KeyListModel ReadKeyList(string keyName);

        // Widerrufe; Senden liefert die Warnung des Registers oder ""
        [OperationContract, FaultContract(typeof(string))]
        int CreateRevocation(EprdRevocationModel model);
        [OperationContract, FaultContract(typeof(string))]
        EprdRevocationModel ReadRevocation(EprdRevocationModel model);
        [OperationContract, FaultContract(typeof(string))]
        int UpdateRevocation(EprdRevocationModel model);
        [OperationContract, FaultContract(typeof(string))]
        int DeleteRevocation(EprdRevocationModel model);
        /// <summary>
        /// Returns an empty string when the register accepts without remark and the register's
        /// warning text when it accepts with a warning. Every other failure arrives as a fault.
        /// </summary>
        [OperationContract, FaultContract(typeof(string))]
        string SendRevocation(EprdRevocationModel model);

        // Selbstauskünfte; Anlegen liefert die neue Id, Senden die Auftragsnummer
        [OperationContract, FaultContract(typeof(string))]
        int CreateDisclosure(EprdDisclosureModel model);
        [OperationContract, FaultContract(typeof(string))]
        EprdDisclosureModel ReadDisclosure(EprdDisclosureModel model);
        [OperationContract, FaultContract(typeof(string))]
        int UpdateDisclosure(EprdDisclosureModel model);
        [OperationContract, FaultContract(typeof(string))]
        int DeleteDisclosure(EprdDisclosureModel model);
        /// <summary>
        /// The result is the RequestNr held by the server model after sending, not an error code. A
        /// negative send result arrives as a fault instead.
        /// </summary>
        [OperationContract, FaultContract(typeof(string))]
        string SendDisclosure(EprdDisclosureModel model);

        // Artikel-Service des Registers
        [OperationContract, FaultContract(typeof(string))]
        ProductSearchResModel FindArticle(string searchText);

        // Register-Kommandos
        [OperationContract, FaultContract(typeof(string))]
        void SendCaseData(string caseXml);
        /// <summary>
        /// The operation is sent as XML text; text that is not well-formed fails while loading and
        /// comes back as a fault.
        /// </summary>
        [OperationContract, FaultContract(typeof(string))]
        PlausiCheckResModel CheckOpPlausi(string opXml);
        /// <summary>
        /// Nothing is returned, so success only means that no fault was raised.
        /// </summary>
        [OperationContract, FaultContract(typeof(string))]
        void RequestJointStatus(string transferNr);
        [OperationContract, FaultContract(typeof(string))]
        void SendCancellation(string cancellationXml);
    }
}
