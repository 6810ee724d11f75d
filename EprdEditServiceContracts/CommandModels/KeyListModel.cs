using System.Collections.Generic;

namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Schlüssellisten: Name des Schlüssels auf seine Werte (Code, Bezeichnung).</summary>
    public class KeyListModel : Dictionary<string, Dictionary<string, string>>
    {
        public string KeyNameFilter { get; set; }
    }
}
