/*
 * Flat record with no behavior: string identifiers and codes, double amounts, and two Shopify id
 * fields that sit beside the source codes and barcode.
 */
namespace xmltoShopify.model
{
    public class cs_dalledor_shopify_urun
    {
        public string urunId { get; set; }
        public string marka { get; set; }
        public string urunKodu { get; set; }
        public string urunAciklama { get; set; }
        public string renkKodu { get; set; }
        public string renkAciklama { get; set; }
        public string bedenKodu { get; set; }
        public string urunDetayAciklama { get; set; }
        public string varyantId { get; set; }
        public string barkod { get; set; }
        /// <summary>
        /// These amounts are doubles, while cs_product.Secenek holds prices and Desi as decimal and
        /// stock and KdvOrani as int, so copying between the two models needs an explicit
        /// conversion.
        /// </summary>
        public double satisFiyati { get; set; }
        public double indirimliSatisFiyati { get; set; }
        public double kdvOrani { get; set; }
        public string paraBirimi { get; set; }
        public double desi { get; set; }
        public double envanter { get; set; }
        public string shopifyUrunId { get; set; }
        public string shopifyVaryantId { get; set; }
        /// <summary>
        /// Both timestamps are plain strings, so this type enforces no date format and does no
        /// parsing.
        /// </summary>
        public string kayitTarihi { get; set; }
        public string guncellemeTarihi { get; set; }
    }
}
