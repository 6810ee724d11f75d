/*
 * Describes one entry of a code list: its id, the owning list's id in FkSchluessel, a code and its
 * text.
 */
using EprdEditDBRepository.Extensions;
using Npgsql;

namespace EprdEditDBRepository.Models
{
    public class SchluesselWertModel  
    {
        public int Id { get; set; }

        public int FkSchluessel { get; set; }

        public string Code { get; set; }

        public string Bezeichnung { get; set; }

    }
}
