/*
 * Holds one surgeon search hit, the key and three name parts, with no database logic.
 */
namespace EprdEditDBRepository.Models
{
    public class OperateurSucheZeilenModel
    {
        public string Id { get; set; }
        public string Titel { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }
    }
}
