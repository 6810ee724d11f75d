/*
 * Holds one row of a self-disclosure search result, with fields named like those of
 * SelbstauskunftModel and no database logic of its own.
 */
using System;

namespace EprdEditDBRepository.Models
{
    public class SelbstauskunftSucheZeilenModel
    {
        public Int32 Id { get; set; }
        public Int32 Status { get; set; }
        public string NamePat { get; set; }
        public string VNrPat { get; set; }
        public DateTime GebDatumPat { get; set; }
        public string Geschlecht_Code { get; set; }
        public string AuftrangsNr { get; set; }
        public string Erfasser { get; set; }
        public DateTime ErstelltAm { get; set; }
    }
}
