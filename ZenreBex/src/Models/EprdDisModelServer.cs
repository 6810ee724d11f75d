/*
 * Maps a disclosure request between the contract model it inherits and the repository's
 * SelbstauskunftModel, and sends it out. Create, Read, Update and Delete each build a fresh
 * repository model from this object's fields, call the matching repository method and copy results
 * back where needed. SendToReg builds an XML block from an embedded template, asks
 * VstServiceHandler for a transfer number, posts the block through RstServiceHandler, and then
 * re-reads the stored record and updates its status, request number and timestamps. Every public
 * method returns 0 on success and -1 on failure, and puts the reason in LastErrorMessage and
 * LastErrorMessageDetails.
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
    public class EprdDisModelServer : EprdDisclosureModel, ICrud
    {
        /// <summary>
        /// Written only when a call fails, so a successful call leaves the text from an earlier
        /// failure in place.
        /// </summary>
        public string LastErrorMessage
        {
            set;
            get;
        }
        /// <summary>
        /// Holds either the repository's detail text or, after an exception, the text produced by
        /// AppFunctions.GetExceptionText.
        /// </summary>
        public string LastErrorMessageDetails
        {
            set;
            get;
        }
        /// <summary>
        /// Writes a new record from the current field values and returns 0 or -1 instead of the
        /// repository's own result.
        /// </summary>
        public int Create()
        {
            try
            {
                SelbstauskunftModel mSelbstauskunft = new SelbstauskunftModel
                {
                    Id = this.Id,
                    FkErfasser = this.FkTypist,
                    ErstelltAm = this.CreationTS,
                    Status = this.State,
                    FreigegebenAm = this.ReleaseTS,
                    GesendetAm = this.TransferTS,
                    NamePat = this.NamePat,
                    VNrPat = this.InsuranceNr,
                    GebDatumPat = this.Birthday,
                    Geschlecht_Code = this.SexCode,
                    AuftragsNummer = this.RequestNr
                };

                // A negative repository result counts as failure; its messages are forwarded
                // unchanged and nothing is copied back.
                if (mSelbstauskunft.Create() < 0)
                {
                    this.LastErrorMessage = mSelbstauskunft.LastErrorMessage;
                    this.LastErrorMessageDetails = mSelbstauskunft.LastErrorMessageDetails;

                    return -1;
                }

                // Taken back from the repository model so that later Read, Update, Delete and
                // UpdateSended calls address the stored row.
                this.Id = mSelbstauskunft.Id;

                return 0;
            }
            catch (Exception ex)
            {
                // Any exception becomes -1, with the fixed German text as the message and the
                // exception text as the details.
                this.LastErrorMessage = "Fehler beim Anlegen einer Selbstauskunft.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Loads the record identified by Id and overwrites every mapped field of this object; if
        /// the repository read fails, the fields keep their previous values because copying starts
        /// only after the check.
        /// </summary>
        public int Read()
        {
            try
            {
                SelbstauskunftModel mSelbstauskunft = new SelbstauskunftModel
                {
                    Id = this.Id
                };

                if (mSelbstauskunft.Read() < 0)
                {
                    this.LastErrorMessage = mSelbstauskunft.LastErrorMessage;
                    this.LastErrorMessageDetails = mSelbstauskunft.LastErrorMessageDetails;

                    return -1;
                }

                // Create does not pass ChangeTS on to the repository.
                this.FkTypist = mSelbstauskunft.FkErfasser;
                this.State = mSelbstauskunft.Status;
                this.CreationTS = mSelbstauskunft.ErstelltAm;
                this.ChangeTS = mSelbstauskunft.GeaendertAm;
                this.ReleaseTS = mSelbstauskunft.FreigegebenAm;
                this.TransferTS = mSelbstauskunft.GesendetAm;

                // Birthday and InsuranceNr read here are the values SendToReg later hands to the
                // transfer-number lookup.
                this.NamePat = mSelbstauskunft.NamePat;
                this.InsuranceNr = mSelbstauskunft.VNrPat;
                this.Birthday = mSelbstauskunft.GebDatumPat;
                this.SexCode = mSelbstauskunft.Geschlecht_Code;
                this.RequestNr = mSelbstauskunft.AuftragsNummer;

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Lesen einer Selbstauskunft.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Writes every mapped field, ChangeTS included, for the row with this Id; any non-negative
        /// repository result is reduced to 0.
        /// </summary>
        public int Update()
        {
            try
            {
                SelbstauskunftModel mSelbstauskunft = new SelbstauskunftModel
                {
                    Id = this.Id,
                    FkErfasser = this.FkTypist,
                    Status = this.State,
                    ErstelltAm = this.CreationTS,
                    GeaendertAm = this.ChangeTS,
                    FreigegebenAm = this.ReleaseTS,
                    GesendetAm = this.TransferTS,
                    NamePat = this.NamePat,
                    VNrPat = this.InsuranceNr,
                    GebDatumPat = this.Birthday,
                    Geschlecht_Code = this.SexCode,
                    AuftragsNummer = this.RequestNr
                };
                if (mSelbstauskunft.Update() < 0)
                {
                    this.LastErrorMessage = mSelbstauskunft.LastErrorMessage;
                    this.LastErrorMessageDetails = mSelbstauskunft.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren einer Selbstauskunft.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Only Id is needed to remove the record, and the other fields of this object are left as
        /// they are.
        /// </summary>
        public int Delete()
        {
            try
            {
                SelbstauskunftModel mSelbstauskunft = new SelbstauskunftModel
                {
                    Id = this.Id
                };

                if (mSelbstauskunft.Delete() < 0)
                {
                    this.LastErrorMessage = mSelbstauskunft.LastErrorMessage;
                    this.LastErrorMessageDetails = mSelbstauskunft.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Löschen einer Selbstauskunft.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Returns the request XML without a transfer number: it parses the template resource,
        /// stamps the current time into the root, and appends one anfrage element with the sex
        /// code, ewpat fixed to "1" and an empty transfernr. Failures are thrown instead of
        /// returned as -1, so the caller's catch turns them into an error result.
        /// </summary>
        private XmlDocument GetDisclosureDataXml()
        {
            try
            {
                XmlDocument xdocDisclosureData = new XmlDocument();
                xdocDisclosureData.LoadXml(Resources.XmlTemplateEprdSelbstauskunft_2n0);

                XmlElement xelFirstChild = xdocDisclosureData.DocumentElement;
                // The template root must already carry an erstelltam attribute, or the indexer
                // yields null and the resulting exception is wrapped below; the format is
                // day.month.year with 24-hour time.
                xelFirstChild.Attributes["erstelltam"].Value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

                XmlElement xelDisclosure = XmlFunctions.AddChildElement(xelFirstChild, "anfrage");
                XmlFunctions.AddAttribute(xelDisclosure, "geschlecht", this.SexCode);
                XmlFunctions.AddAttribute(xelDisclosure, "ewpat", "1");
                // Empty placeholder that SendToReg overwrites after fetching a transfer number;
                // SendToReg sets its Value directly, so the attribute must exist.
                XmlFunctions.AddAttribute(xelDisclosure, "transfernr", "");

                return xdocDisclosureData;
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler bei der XML Generierung für einen Selbstauskunft", ex);
            }
        }
        /// <summary>
        /// Marks the stored record as sent. It re-reads the row instead of writing this object's
        /// fields, so only status, request number and the two timestamps change and every other
        /// stored value is kept.
        /// </summary>
        private int UpdateSended()
        {
            try
            {
                SelbstauskunftModel mSelbstauskunft = new SelbstauskunftModel()
                {
                    Id = this.Id
                };

                if (mSelbstauskunft.Read() < 0)
                {
                    this.LastErrorMessage = mSelbstauskunft.LastErrorMessage;
                    this.LastErrorMessageDetails = mSelbstauskunft.LastErrorMessageDetails;

                    return -1;
                }
                // Status 5 is written as a literal; the release time and the send time each get
                // the current local time, read one after the other.
                mSelbstauskunft.Status = 5;
                mSelbstauskunft.AuftragsNummer = this.RequestNr;
                mSelbstauskunft.FreigegebenAm = DateTime.Now;
                mSelbstauskunft.GesendetAm = DateTime.Now;

                if (mSelbstauskunft.Update() < 0)
                {
                    this.LastErrorMessage = mSelbstauskunft.LastErrorMessage;
                    this.LastErrorMessageDetails = mSelbstauskunft.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren einer Selbstauskunft nach dem Versand.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Order matters: the XML is built first, then the transfer number is fetched for the
        /// patient and inserted, then the block is posted, then the returned request number is
        /// stored on this object, and only after that is the database row updated. If posting
        /// throws, the row stays unchanged. If UpdateSended fails, the block has already gone out
        /// and RequestNr is already set in memory.
        /// </summary>
        public int SendToReg()
        {
            try
            {
                XmlDocument xmldocDataBlock = this.GetDisclosureDataXml();

                PatientModel patientModel = new PatientModel
                {
                    VersNr = this.InsuranceNr,
                    VersGebDatum = this.Birthday.ToString("dd.MM.yyyy"),
                    KHIntKennz = "",
                };

                VstServiceHandler vstServiceHandler = new VstServiceHandler();
                String strTransfernr = vstServiceHandler.GetTransferNr("3", patientModel);
                // Finds the anfrage element that GetDisclosureDataXml appended directly below the
                // root.
                xmldocDataBlock.DocumentElement.SelectSingleNode("anfrage").Attributes["transfernr"].Value = strTransfernr;

                RstServiceHandler rstServiceHandler = new RstServiceHandler();
                this.RequestNr = rstServiceHandler.SendSelbstauskunft(xmldocDataBlock);

                // UpdateSended has already filled the error messages, so they pass through
                // unchanged.
                if (this.UpdateSended() < 0)
                    return -1;

                return 0;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Senden einer Selbstauskunft.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);
                return -1;
            }
        }
    }
}
