/*
 * Carries a patient's revocation of consent between client and service. It is copied to and from
 * the server model by matching property names and types, so a renamed property is dropped. Unlike
 * in the disclosure model, Id is a string here.
 */
using System;

namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Widerruf der Einwilligung eines Patienten.</summary>
    public class EprdRevocationModel
    {
        public string Id { get; set; }
        public string FkTypist { get; set; }
        public int State { get; set; }
        public DateTime CreationTS { get; set; }
        public DateTime? ChangeTS { get; set; }
        public DateTime? ReleaseTS { get; set; }
        public DateTime? TransferTS { get; set; }
        public string InsuranceInstitutionNr { get; set; }
        public string InsuranceNr { get; set; }
        public DateTime Birthday { get; set; }
        public string SexCode { get; set; }
        public int AssentReg { get; set; }
        public int AssentWarn { get; set; }
        public int AssentSave { get; set; }
        public int AssentStat { get; set; }
    }
}
