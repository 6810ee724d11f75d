namespace EPRDCommon.WPF.Interfaces
{
    /// <summary>
    /// Gemeinsame Schnittstelle der Datenmodelle: Fehlertexte der letzten fehlgeschlagenen Aktion.
    /// </summary>
    public interface ICrud
    {
        string LastErrorMessage { get; set; }
        string LastErrorMessageDetails { get; set; }
    }
}
