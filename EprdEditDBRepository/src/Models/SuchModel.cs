/*
 * Carries up to three search field and value pairs plus ZeilenProSeite and AnzeigeSeite as plain
 * data; it holds no logic, so their meaning rests with the code that reads them.
 */
namespace EprdEditDBRepository.Models
{
    public class SuchModel
    {
        public string SuchFeld1 { get; set; }
        public string SuchWert1 { get; set; }
        public string SuchFeld2 { get; set; }
        public string SuchWert2 { get; set; }
        public string SuchFeld3 { get; set; }
        public string SuchWert3 { get; set; }
        public int ZeilenProSeite { get; set; }
        public int AnzeigeSeite { get; set; }
    }
}
