/*
 * Maps the contract SurgeonModel to the repository OperateurModel, where Title, Firstname and Name
 * correspond to Titel, Vorname and Nachname. Create, Read, Update and Delete each build a fresh
 * repository model and call the matching method. Each returns that result if it is non-negative,
 * and otherwise -1 with the reason in LastErrorMessage and LastErrorMessageDetails.
 */
using System;

using CommandModels = EprdEditServiceContracts.CommandModels;
using EPRDCommon.WPF.Interfaces;

using EprdEditDBRepository.Models;
using elrevio;

namespace ZenreBex.Models
{
    public class SurgeonModelServer : CommandModels.SurgeonModel, ICrud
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
        /// Creates the record with this Id and the three name fields; Id is not read back.
        /// </summary>
        public int Create()
        {
            try
            {
                EprdEditDBRepository.Models.OperateurModel mOperateur = new EprdEditDBRepository.Models.OperateurModel
                {
                    Id = this.Id, 
                    Titel = this.Title, 
                    Vorname = this.Firstname, 
                    Nachname = this.Name
                };

                // A non-negative repository result is returned as is; a negative one forwards the
                // repository's messages.
                int iRet = mOperateur.Create();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mOperateur.LastErrorMessage;
                    this.LastErrorMessageDetails = mOperateur.LastErrorMessageDetails;

                    return -1;
                }

                return iRet;
            }
            catch (Exception ex)
            {
                // Any exception becomes -1, with a fixed text and the exception text in the
                // details.
                this.LastErrorMessage = "Fehler beim Anlegen eines Operateurs.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Loads by Id. Any non-negative result copies the three name fields, without the check for
        /// exactly 1 that ProductModelServer.Read makes.
        /// </summary>
        public int Read()
        {
            try
            {
                EprdEditDBRepository.Models.OperateurModel mOperateur = new EprdEditDBRepository.Models.OperateurModel
                {
                    Id = this.Id 
                };

                int iRet = mOperateur.Read();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mOperateur.LastErrorMessage;
                    this.LastErrorMessageDetails = mOperateur.LastErrorMessageDetails;

                    return -1;
                }

                this.Title = mOperateur.Titel;
                this.Firstname = mOperateur.Vorname;
                this.Name = mOperateur.Nachname;

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Lesen eines Operateurs.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Writes the three name fields for this Id and passes the repository result through.
        /// </summary>
        public int Update()
        {
            try
            {
                EprdEditDBRepository.Models.OperateurModel mOperateur = new EprdEditDBRepository.Models.OperateurModel
                {
                    Id = this.Id,
                    Titel = this.Title,
                    Vorname = this.Firstname,
                    Nachname = this.Name
                };

                int iRet = mOperateur.Update();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mOperateur.LastErrorMessage;
                    this.LastErrorMessageDetails = mOperateur.LastErrorMessageDetails;

                    return -1;
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Aktualisieren eines Operateurs.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
        /// <summary>
        /// Deletes using only Id; the name fields are not needed.
        /// </summary>
        public int Delete()
        {
            try
            {
                EprdEditDBRepository.Models.OperateurModel mOperateur = new EprdEditDBRepository.Models.OperateurModel
                {
                    Id = this.Id
                };

                int iRet = mOperateur.Delete();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mOperateur.LastErrorMessage;
                    this.LastErrorMessageDetails = mOperateur.LastErrorMessageDetails;

                    return -1;
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Löschen eines Operateurs.";
                this.LastErrorMessageDetails = AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
    }
}
