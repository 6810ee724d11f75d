/*
 * Describes one named code list with its id and its values; the value list starts empty and can be
 * filled but not replaced.
 */
using System.Collections.Generic;

namespace EprdEditDBRepository.Models
{
    public class SchluesselModel
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<SchluesselWertModel> SchluesselWerte { get; private set; } = new List<SchluesselWertModel>();
        
    }
}
