/*
 * Carries the three strings that the send methods pass to VstServiceHandler.GetTransferNr; the
 * birthday is already formatted as text.
 */
using System;

namespace ZenreBex.Models
{
    public class PatientModel
    {
        public String VersNr {
            set;
            get;
        }
        public String VersGebDatum {
            set;
            get;
        }
        public String KHIntKennz
        {
            set;
            get;
        }
    }
}
