/*
 * One row of artikel_ident: an identifier string tied to an article, with a primary flag.
 */
namespace EprdEditDBRepository.Models
{
    public class ArtikelIdentModel
    {
        public int Id { get; set; }
        public string FkArtikel { get; set; }
        public int IsPrim { get; set; }
        public string Ident { get; set; }
    }
}
