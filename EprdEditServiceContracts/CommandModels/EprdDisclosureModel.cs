/*
 * Carries a patient disclosure between client and service. The service copies it onto its server
 * model by matching property names and types, so a renamed or retyped property is silently left
 * out.
 */
using System;

namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Selbstauskunft eines Patienten beim Register.</summary>
    public class EprdDisclosureModel
    {
        public int Id { get; set; }
        public string FkTypist { get; set; }
        public int State { get; set; }
        public DateTime CreationTS { get; set; }
        public DateTime? ChangeTS { get; set; }
        public DateTime? ReleaseTS { get; set; }
        public DateTime? TransferTS { get; set; }
        public string NamePat { get; set; }
        public string InsuranceNr { get; set; }
        public DateTime Birthday { get; set; }
        public string SexCode { get; set; }
        public string RequestNr { get; set; }
    }
}
