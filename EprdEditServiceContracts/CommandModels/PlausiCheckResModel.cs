/*
 * Each warning pairs an operation number with its text; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Ergebnis der OP-Plausibilitätsprüfung: Warnungen je OP-Nummer.</summary>
    public class PlausiCheckResModel
    {
        public List<KeyValuePair<string, string>> Warnings { get; set; } = new List<KeyValuePair<string, string>>();
    }
}
