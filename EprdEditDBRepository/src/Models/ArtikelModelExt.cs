/*
 * Extends ArtikelModel with ArtikelTyp and Hersteller texts; the inherited methods never touch
 * them.
 */
namespace EprdEditDBRepository.Models
{
    public class ArtikelModelExt : ArtikelModel
    {
        public string ArtikelTyp { get; set; }
        public string Hersteller { get; set; }
    }
}
