/*
 * Article data exchanged with the service. ProductModel carries a product with its list of
 * identifiers, and ProductSearchResModel wraps the products found by an article search together
 * with the searched reference, lot and serial number. Both list properties start empty rather than
 * null.
 */
using System.Collections.Generic;

namespace EprdEditServiceContracts.CommandModels
{
    /// <summary>Artikel (intern oder aus dem Artikel-Service) mit seinen Identifikatoren.</summary>
    public class ProductModel
    {
        public string Id { get; set; }
        public string ProductTypeCode { get; set; }
        public string ProductType { get; set; }
        public string ProducerCode { get; set; }
        public string Producer { get; set; }
        public string ProductName { get; set; }
        public List<ProductIdentModel> Idents { get; set; } = new List<ProductIdentModel>();
    }

    public class ProductIdentModel
    {
        public string Ident { get; set; }
        public int IsPrimary { get; set; }
    }

    /// <summary>Ergebnis einer Artikelsuche beim Artikel-Service.</summary>
    public class ProductSearchResModel
    {
        public string RefNumber { get; set; }
        public string Lot { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// This is a separate count; nothing here ties it to Products.Count.
        /// </summary>
        public int FoundProducts { get; set; }
        public List<ProductModel> Products { get; set; } = new List<ProductModel>();
    }
}
