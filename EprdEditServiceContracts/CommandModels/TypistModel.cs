/*
 * User data exchanged with the service and copied by property name onto the server model.
 * RoleCodes maps each role code to its description and starts empty.
 */
using System.Collections.Generic;

namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Benutzer (Erfasser) mit seinen Rollen (Code, Bezeichnung).</summary>
    public class TypistModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int Locked { get; set; }
        public Dictionary<string, string> RoleCodes { get; set; } = new Dictionary<string, string>();
    }
}
