/*
 * Describes the shape that XmlSerializer maps a product feed onto. The root holds an Urunler list
 * of Urun items, each Urun holds an UrunSecenek list of Secenek variants, and each Secenek holds
 * EkSecenekOzellik Ozellik entries. The types are nested, so callers refer to them as
 * cs_product.xmlRoot and so on.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace xmltoShopify.model
{
    public class cs_product
    {
        /// <summary>
        /// Without XmlRoot, XmlSerializer would expect the document element to be named after the
        /// class, xmlRoot.
        /// </summary>
        [XmlRoot("Root")]
        public class xmlRoot
        {
            /// <summary>
            /// These attributes expect a wrapper element Urunler that contains repeated Urun
            /// children.
            /// </summary>
            [XmlArray("Urunler")]
            [XmlArrayItem("Urun")]
            public List<Urun> Urunler { get; set; }
        }

        public class Urun
        {
            public string Aktif { get; set; }
            /// <summary>
            /// Int properties make deserialization throw when the element text is empty or not an
            /// integer.
            /// </summary>
            public int UrunKartiID { get; set; }
            public string UrunAdi { get; set; }
            public string OnYazi { get; set; }
            public string Aciklama { get; set; }
            public int MarkaID { get; set; }
            public int KategoriID { get; set; }
            public string SatisBirimi { get; set; }
            public string UrunUrl { get; set; }
            public string OzelAlan4 { get; set; }
            [XmlArray("UrunSecenek")]
            [XmlArrayItem("Secenek")]
            public List<Secenek> UrunSecenek { get; set; }
           


        }
        public class Secenek
        {
            public string Aktif { get; set; }
            public int VaryasyonID { get; set; }
            public string StokKodu { get; set; }
            public string Barkod { get; set; }
            public int StokAdedi { get; set; }
            public decimal AlisFiyati { get; set; }
            public decimal SatisFiyati { get; set; }
            public decimal IndirimliFiyat { get; set; }
            /// <summary>
            /// XML boolean rules accept true, false, 1 or 0; any other text fails.
            /// </summary>
            public bool KDVDahil { get; set; }
            public int KdvOrani { get; set; }
            public string ParaBirimi { get; set; }
            public decimal Desi { get; set; }
            [XmlArray("EkSecenekOzellik")]
            [XmlArrayItem("Ozellik")]
            public List<Ozellik> EkSecenekOzellik { get; set; }
        }


        public class Ozellik
        {
            /// <summary>
            /// Tanim and Deger come from attributes and Value from the element text, so &lt;Ozellik
            /// Tanim="a" Deger="b"&gt;c&lt;/Ozellik&gt; yields "a", "b" and "c".
            /// </summary>
            [XmlAttribute("Tanim")]
            public string Tanim { get; set; }
            [XmlAttribute("Deger")]
            public string Deger { get; set; }
            [XmlText]
            public string Value { get; set; }
        }
    }
}
