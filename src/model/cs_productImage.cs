/*
 * Shape of an image feed: a Resimler root holding Resim entries, each tying an image address to
 * product and variation ids.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace xmltoShopify.model
{
    public class cs_productImage
    {
        [XmlRoot("Resimler")]
        public class Resimler
        {
            /// <summary>
            /// XmlElement with no wrapper means the Resim elements sit directly under Resimler.
            /// </summary>
            [XmlElement("Resim")]
            public List<Resim> Liste { get; set; }
        }

        public class Resim
        {
            public int UrunKartiID { get; set; }
            public int VaryasyonID { get; set; }
            public string ResimAdresi { get; set; }
        }
    }
}
