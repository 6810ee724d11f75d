/*
 * Mandant data with its licence key, exchanged with the service and copied by matching property
 * names onto the server model.
 */
namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Mandant (Krankenhaus-Standort) mit Lizenz.</summary>
    public class MandantModel
    {
        public string Id { get; set; }
        public string MandantNr { get; set; }
        public string MandantName { get; set; }
        public string LicenceKey { get; set; }
        public string IkNr { get; set; }
        public int BsNr { get; set; }
        public string Standort { get; set; }
    }
}
