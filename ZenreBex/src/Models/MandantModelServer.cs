/*
 * Maps the contract MandantModel to the repository MandantModel for Create, Read and Update; no
 * Delete is defined here. The CommandModels alias and the fully qualified repository name keep the
 * two same-named types apart. Failures return -1 and fill LastErrorMessage and
 * LastErrorMessageDetails.
 */
using System;

using CommandModels = EprdEditServiceContracts.CommandModels;
using EPRDCommon.WPF.Interfaces;

using EprdEditDBRepository.Models;

using elrevio;

namespace ZenreBex.Models
{
    public partial class MandantModelServer : CommandModels.MandantModel, ICrud
    {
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
        /// Writes number, name, licence key, IK number, BsNr and site under this Id. It returns 0
        /// on success, and Id is not read back.
        /// </summary>
        public int Create()
        {
            try
            {
                EprdEditDBRepository.Models.MandantModel mMandant = new EprdEditDBRepository.Models.MandantModel
                {
                    Id = this.Id, 
                    MandantenNr = this.MandantNr, 
                    MandantenName = this.MandantName, 
                    LizenzKey = this.LicenceKey,
                    IkNrKh = this.IkNr,
                    BsNr= this.BsNr,
                    Standort = this.Standort
                };

                // A negative repository result is treated as failure, and its messages are
                // forwarded.
                if (mMandant.Create() < 0)
                {
                    this.LastErrorMessage = mMandant.LastErrorMessage;
                    this.LastErrorMessageDetails = mMandant.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception x)
            {
                // Any exception ends as -1, with a fixed text and the exception text produced by
                // AppFunctions.
                this.LastErrorMessage = "Fehler beim Anlegen eines Mandanten.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(x);

                return -1;
            }
        }
        /// <summary>
        /// Loads the record for Id and copies every mapped field back, Id included. Success returns
        /// 1, not the 0 that Create and Update return, so callers should test for a negative value
        /// rather than for 0.
        /// </summary>
        public int Read()
        {
            try
            {
                EprdEditDBRepository.Models.MandantModel mMandant = new EprdEditDBRepository.Models.MandantModel
                {
                    Id = this.Id
                };

                if (mMandant.Read() < 0)
                {
                    this.LastErrorMessage = mMandant.LastErrorMessage;
                    this.LastErrorMessageDetails = mMandant.LastErrorMessageDetails;

                    return -1;
                }

                this.Id = mMandant.Id;
                this.MandantNr = mMandant.MandantenNr;
                this.MandantName = mMandant.MandantenName;
                this.LicenceKey = mMandant.LizenzKey;

                this.IkNr = mMandant.IkNrKh;
                this.BsNr = mMandant.BsNr;
                this.Standort = mMandant.Standort;

                return 1;
            }
            catch (Exception x)
            {
                this.LastErrorMessage = "Fehler beim Lesen eines Mandanten.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(x);

                return -1;
            }
        }
        /// <summary>
        /// Writes all mapped fields for this Id; any non-negative repository result becomes 0.
        /// </summary>
        public int Update()
        {
            try
            {
                EprdEditDBRepository.Models.MandantModel mMandant = new EprdEditDBRepository.Models.MandantModel
                {
                    Id = this.Id,
                    MandantenNr = this.MandantNr,
                    MandantenName = this.MandantName,
                    LizenzKey = this.LicenceKey,

                    IkNrKh = this.IkNr,
                    BsNr = this.BsNr,
                    Standort = this.Standort
                };

                if (mMandant.Update() < 0)
                {
                    this.LastErrorMessage = mMandant.LastErrorMessage;
                    this.LastErrorMessageDetails = mMandant.LastErrorMessageDetails;

                    return -1;
                }

                return 0;
            }
            catch (Exception x)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren eines Mandanten.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(x);

                return -1;
            }
        }
    }
}
