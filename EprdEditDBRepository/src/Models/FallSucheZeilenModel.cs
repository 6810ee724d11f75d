/*
 * Carries one row of a case search result as plain properties with no behaviour of its own. Among
 * the dates only OPDatum is nullable, so only it can express a missing value; the Int32 fields
 * always hold a number.
 */
using System;

namespace EprdEditDBRepository.Models
{
    public class FallSucheZeilenModel
    {
        public string Id { get; set; }
        public Int32 Status { get; set; }
        public string KhIntKennz { get; set; }
        public string PatName { get; set; }
        public DateTime AufnDatum { get; set; }
        public DateTime? OPDatum { get; set; }
        public Int32 AlterAufn { get; set; }
        public DateTime GebDatumPat { get; set; }
        public string VNrPat { get; set; }
        public string Geschlecht_Code { get; set; }
        public Int32 EWReg { get; set; }
        public Int32 EWSpei { get; set; }
        public Int32 EWFrueh { get; set; }
        public Int32 EWKhAw { get; set; }
        public string Erfasser { get; set; }
        public string KKPat { get; set; }
        public DateTime ErstelltAm { get; set; }
        public Int32 Uebertragen { get; set; }
    }
}
