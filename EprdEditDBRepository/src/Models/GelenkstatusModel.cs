/*
 * Plain data holder with patient, Gelenk_Code, Seite_Code and status fields and no database
 * methods of its own; GeaendertAm and AbrufAm may be null, and unlike the other models in this
 * document its Id is an int rather than a string.
 */
using System;

namespace EprdEditDBRepository.Models
{
    public class GelenkstatusModel
    {
        public int Id { get; set; }
        public string FkErfasser { get; set; }
        public DateTime ErstelltAm { get; set; }
        public DateTime? GeaendertAm { get; set; }
        public DateTime? AbrufAm { get; set; }
        public string NamePat { get; set; }
        public string VNrPat { get; set; }
        public string KKPat { get; set; }
        public DateTime GebDatumPat { get; set; }
        public string Geschlecht_Code { get; set; }
        public string Gelenk_Code { get; set; }
        public string Seite_Code { get; set; }
        public int EwFlag { get; set; }
        public int Status { get; set; }
    }
}
