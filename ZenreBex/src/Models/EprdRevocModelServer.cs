/*
 * Handles revocations the same way: it maps EprdRevocationModel to the repository WiderrufModel
 * for Create, Read, Update and Delete, and sends a revocation XML block built from an embedded
 * template. SendToReg takes a transfer number from VstServiceHandler, posts the block via
 * RstServiceHandler and gets back a ServiceResultModel. Its State decides whether the stored
 * record is marked as sent and what the method returns. Public methods return 0 or -1, and
 * SendToReg can also return -2; messages go to LastErrorMessage and LastErrorMessageDetails.
 */
using System;
using System.Xml;

using EprdEditServiceContracts.CommandModels;
using EPRDCommon.WPF.Interfaces;

using ZenreBex.Handler;

using EprdEditDBRepository.Models;

using elrevio;

using ZenreBex.Properties;

namespace ZenreBex.Models
{
    public class EprdRevocModelServer : EprdRevocationModel, ICrud
    {
        /// <summary>
        /// Written on failure and on service state 1; successful calls do not clear it.
        /// </summary>
        public string LastErrorMessage
        {
            set;
            get;
        }
        public string LastErrorMessageDetails
        {
            set;
            get;
        }
        /// <summary>
        /// Copies the patient, insurance institution and four assent values into a new repository
        /// record. On success nothing is read back, so Id keeps the value this object already had.
        /// </summary>
        public int Create()
        {
            try
            {
                WiderrufModel mWiderruf = new WiderrufModel
                {
                    Id = this.Id,
                    FkErfasser = this.FkTypist,
                    ErstelltAm = this.CreationTS,
                    Status = this.State,
                    FreigegebenAm = this.ReleaseTS,
                    GesendetAm = this.TransferTS,
                    KKPat = this.InsuranceInstitutionNr,
                    VNrPat = this.InsuranceNr,
                    GebDatumPat = this.Birthday,
                    Geschlecht_Code = this.SexCode,
                    EwReg = this.AssentReg,
                    EwFrueh = this.AssentWarn,
                    EwSpei = this.AssentSave,
                    EwKhAw = this.AssentStat
                };
                // A negative result means failure, and the repository's messages are forwarded.
                if (mWiderruf.Create() < 0)
                {
                    this.LastErrorMessage = mWiderruf.LastErrorMessage;
                    this.LastErrorMessageDetails = mWiderruf.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Anlegen eines Widerrufs.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Loads the row for Id and overwrites status, timestamps, patient data and assent values;
        /// if the repository read fails, nothing here changes.
        /// </summary>
        public int Read()
        {
            try
            {
                WiderrufModel mWiderruf = new WiderrufModel
                {
                    Id = this.Id
                };

                if (mWiderruf.Read() < 0)
                {
                    this.LastErrorMessage = mWiderruf.LastErrorMessage;
                    this.LastErrorMessageDetails = mWiderruf.LastErrorMessageDetails;

                    return -1;
                }

                this.FkTypist = mWiderruf.FkErfasser;
                this.State = mWiderruf.Status; 
                this.CreationTS = mWiderruf.ErstelltAm;
                this.ChangeTS = mWiderruf.GeaendertAm;
                this.ReleaseTS = mWiderruf.FreigegebenAm;
                this.TransferTS = mWiderruf.GesendetAm;

                this.InsuranceInstitutionNr = mWiderruf.KKPat;
                this.InsuranceNr = mWiderruf.VNrPat;
                this.Birthday = mWiderruf.GebDatumPat;
                this.SexCode = mWiderruf.Geschlecht_Code;

                // The four assent values map one to one onto EwReg, EwFrueh, EwSpei and EwKhAw,
                // the same pairs that Create, Update and the XML attributes use.
                this.AssentReg = mWiderruf.EwReg;
                this.AssentWarn = mWiderruf.EwFrueh;
                this.AssentSave = mWiderruf.EwSpei;
                this.AssentStat = mWiderruf.EwKhAw;

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Lesen eines Widerrufs.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Writes all mapped fields, ChangeTS included; any non-negative repository result becomes
        /// 0.
        /// </summary>
        public int Update()
        {
            try
            {
                WiderrufModel mWiderruf = new WiderrufModel
                {
                    Id = this.Id,
                    FkErfasser = this.FkTypist,
                    Status = this.State,
                    ErstelltAm = this.CreationTS,
                    GeaendertAm = this.ChangeTS, 
                    FreigegebenAm = this.ReleaseTS,
                    GesendetAm = this.TransferTS,
                    KKPat = this.InsuranceInstitutionNr,
                    VNrPat = this.InsuranceNr,
                    GebDatumPat = this.Birthday,
                    Geschlecht_Code = this.SexCode,
                    EwReg = this.AssentReg,
                    EwFrueh = this.AssentWarn,
                    EwSpei = this.AssentSave,
                    EwKhAw = this.AssentStat
                };
                if (mWiderruf.Update() < 0)
                {
                    this.LastErrorMessage = mWiderruf.LastErrorMessage;
                    this.LastErrorMessageDetails = mWiderruf.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren eines Widerrufs.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Removes the row using only Id.
        /// </summary>
        public int Delete()
        {
            try
            {
                WiderrufModel mWiderruf = new WiderrufModel
                {
                    Id = this.Id
                };

                if (mWiderruf.Delete() < 0)
                {
                    this.LastErrorMessage = mWiderruf.LastErrorMessage;
                    this.LastErrorMessageDetails = mWiderruf.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Löschen eines Widerrufs.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Parses the template resource, stamps erstelltam on the root with the current time, and
        /// appends one widerruf element. That element carries the sex code, the four assent values
        /// in their ToString form and an empty transfernr. Errors are rethrown wrapped, with the
        /// cause as inner exception, for SendToReg to catch.
        /// </summary>
        private XmlDocument GetRevocationDataXml()
        {
            try
            {
                XmlDocument xdocRevocationData = new XmlDocument();
                xdocRevocationData.LoadXml(Resources.XmlTemplateEprdWiderruf_3n1);

                XmlElement xelFirstChild = xdocRevocationData.DocumentElement;
                xelFirstChild.Attributes["erstelltam"].Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

                XmlElement xelRevocation = XmlFunctions.AddChildElement(xelFirstChild, "widerruf");
                XmlFunctions.AddAttribute(xelRevocation, "geschlecht", this.SexCode);
                XmlFunctions.AddAttribute(xelRevocation, "ewreg", this.AssentReg.ToString());
                XmlFunctions.AddAttribute(xelRevocation, "ewfrueh", this.AssentWarn.ToString());
                XmlFunctions.AddAttribute(xelRevocation, "ewspei", this.AssentSave.ToString());
                XmlFunctions.AddAttribute(xelRevocation, "ewkhaw", this.AssentStat.ToString());
                // Placeholder that SendToReg fills; SendToReg sets its Value directly, so the
                // attribute must exist.
                XmlFunctions.AddAttribute(xelRevocation, "transfernr", "");

                return xdocRevocationData;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler bei der XML Generierung für eines Widerrufs.", ex);
            }
        }
        /// <summary>
        /// Re-reads the stored row and writes it back with status 5 and current release and send
        /// times, so all other stored values stay as they are. No request number is written here,
        /// unlike the disclosure counterpart.
        /// </summary>
        private int UpdateSended()
        {
            try
            {
                WiderrufModel mWiderruf = new WiderrufModel
                {
                    Id = this.Id
                };

                if (mWiderruf.Read() < 0)
                {
                    this.LastErrorMessage = mWiderruf.LastErrorMessage;
                    this.LastErrorMessageDetails = mWiderruf.LastErrorMessageDetails;

                    return -1;
                }
                mWiderruf.Status = 5;
                mWiderruf.FreigegebenAm = DateTime.Now;
                mWiderruf.GesendetAm = DateTime.Now;

                if (mWiderruf.Update() < 0)
                {
                    this.LastErrorMessage = mWiderruf.LastErrorMessage;
                    this.LastErrorMessageDetails = mWiderruf.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren eines Widerrufs nach dem Versand.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Results are handled by service State. State 0 marks the row as sent and returns 0. State
        /// 1 marks the row as sent, then returns -2 with the service's message. States 2 and 3
        /// throw, so the catch returns -1 with the generic message. Any other state returns 0
        /// without touching the row. Example: State 1 with a failing UpdateSended returns -1 and
        /// keeps UpdateSended's messages instead of the service's.
        /// </summary>
        public int SendToReg()
        {
            try
            {
                XmlDocument xmldocDataBlock = this.GetRevocationDataXml();

                PatientModel patientModel = new PatientModel
                {
                    VersNr = this.InsuranceNr,
                    VersGebDatum = this.Birthday.ToString("dd.MM.yyyy"),
                    KHIntKennz = "",
                };

                VstServiceHandler vstServiceHandler = new VstServiceHandler();
                // The patient data is built exactly as in the disclosure send; only the first
                // argument to GetTransferNr differs.
                String strTransfernr = vstServiceHandler.GetTransferNr("1", patientModel);

                // Targets the widerruf element that GetRevocationDataXml appended below the root.
                xmldocDataBlock.DocumentElement.SelectSingleNode("widerruf").Attributes["transfernr"].Value = strTransfernr;

                RstServiceHandler rstServiceHandler = new RstServiceHandler();
                ServiceResultModel mResult = rstServiceHandler.SendWiderruf(xmldocDataBlock);

                // Bei Fehlercode 0 und 1 den Update durchführen
                if (mResult.State == 0 || mResult.State == 1)
                {
                    if (this.UpdateSended() < 0)
                        return -1;
                }

                if (mResult.State == 0)
                    return 0;

                if (mResult.State == 1)
                {
                    this.LastErrorMessage = mResult.Message;
                    this.LastErrorMessageDetails = mResult.MessageDetails;
                    return -2;
                }

                if (mResult.State == 2 || mResult.State == 3)
                {
                    // The service's details travel as the inner exception into the catch below.
                    throw new Exception(mResult.Message, new Exception(mResult.MessageDetails));
                }

                // Reached only for states outside 0 to 3; these count as success even though the
                // row was not updated.
                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Senden eines Widerrufs.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);
                return -1;
            }
        }
    }
}
