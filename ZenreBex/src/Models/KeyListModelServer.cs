/*
 * Fills a key list from the repository: each key found for KeyNameFilter becomes one entry whose
 * value is a dictionary from value code to label.
 */
using System;
using System.Collections.Generic;

using EprdEditServiceContracts.CommandModels;
using EPRDCommon.WPF.Interfaces;

using EprdEditDBRepository.Models;

using elrevio;

namespace ZenreBex.Models
{
    public partial class KeyListModelServer : KeyListModel, ICrud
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
        /// Returns the repository's non-negative result on success. Entries already in this object
        /// are not cleared first, and keys added before an exception stay in place.
        /// </summary>
        public int Read()
        {
            try
            {
                SchluesselListeModel mSchluesselListe = new SchluesselListeModel()
                {
                    SchluesselFilter = this.KeyNameFilter
                };

                int iRet = mSchluesselListe.Read();
                if (iRet < 0)
                {
                    this.LastErrorMessage = mSchluesselListe.LastErrorMessage;
                    this.LastErrorMessageDetails = mSchluesselListe.LastErrorMessageDetails;

                    return -1;
                }

                foreach (SchluesselModel mSchluessel in mSchluesselListe)
                {
                    Dictionary<String, String> dictValues = new Dictionary<String, String>();

                    foreach (SchluesselWertModel mSchluesselWert in mSchluessel.SchluesselWerte)
                    {
                        // Dictionary.Add throws on a repeated code within one key, and the catch
                        // below turns that into -1.
                        dictValues.Add(mSchluesselWert.Code, mSchluesselWert.Bezeichnung);
                    }

                    this.Add(mSchluessel.Name, dictValues);
                }

                return iRet;
            }
            catch (Exception ex)
            {
                this.LastErrorMessage = "Fehler beim Lesen der Schlüssel.";
                this.LastErrorMessageDetails = elrevio.AppFunctions.GetExceptionText(ex);

                return -1;
            }
        }
    }
}
