/*
 * Plain data holder of seven string properties with no behaviour; nothing in it checks or converts
 * the values it carries.
 */
namespace EprdEditDBRepository.Models
{
    public class ArtikelSucheZeilenModel
    {
        public string Id { get; set; }
        public string ArtTypCode { get; set; }
        public string ArtikelTyp { get; set; }
        public string HerstellerCode { get; set; }
        public string Hersteller { get; set; }
        public string PrimArtikelIdent { get; set; }
        public string Bezeichnung { get; set; }
    }
}
