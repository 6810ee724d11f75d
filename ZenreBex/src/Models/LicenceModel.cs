/*
 * Gathers the licence and site data of the client record from the repository when an instance is
 * constructed; the two SWA values are fixed literals.
 */
using System;

using ZenreBex.Handler;

using EprdEditDBRepository.Models;

namespace ZenreBex.Models
{
    public class LicenceModel
    {
        public String SWAMandant { set; get; }

        public String SWALizenz { set; get; }

        public String KHMandant { set; get; }

        public String KHLizenz { set; get; }

        public String KHIK { set; get; }

        public String KHBSNr { set; get; }

        public String KHStandort { set; get; }

        /// <summary>
        /// Reads the repository MandantModel without setting an Id. A failed read throws, with the
        /// repository details as the inner exception, so no instance exists without loaded data.
        /// </summary>
        public LicenceModel()
        {
            MandantModel mMandant = new MandantModel();
            if (mMandant.Read() < 0)
            {
                throw new Exception(mMandant.LastErrorMessage, new Exception(mMandant.LastErrorMessageDetails));
            }

            this.KHMandant = mMandant.MandantenNr;
            this.KHLizenz = mMandant.LizenzKey;
            this.KHIK= mMandant.IkNrKh;
            // BsNr is converted to text here, while the other copied values are assigned directly.
            this.KHBSNr = mMandant.BsNr.ToString();
            this.KHStandort = mMandant.Standort;

            this.SWAMandant = "00000000-0000-0000-0000-000000000000";
            this.SWALizenz = "0000-0000-0000-0000";
        }
    }
}
