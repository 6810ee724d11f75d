/*
 * A user search row: Id, name, user name and lock flag, without password or roles.
 */
namespace EprdEditDBRepository.Models
{
    public class ErfasserSucheZeilenModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Benutzer { get; set; }
        public int    Gesperrt { get; set; }
    }
}
