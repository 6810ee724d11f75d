/*
 * Surgeon data exchanged with the service and copied by matching property names onto the server
 * model.
 */
namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Operateur.</summary>
    public class SurgeonModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Firstname { get; set; }
        public string Name { get; set; }
    }
}
