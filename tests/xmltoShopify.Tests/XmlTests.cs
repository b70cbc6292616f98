/*
 * Tests that product and image feeds are fetched from the local XML server and parsed into the
 * model. They check that a malformed feed and a port with nothing listening both come back as
 * failures with a message. They also check that handles are built from Turkish product names.
 */
using System.Threading.Tasks;
using xmltoShopify.model;
using Xunit;

namespace xmltoShopify.Tests
{
    public class XmlTests
    {
        readonly dalController dal = new dalController();

        [Fact]
        public async Task UrunBeslemesiOkunur()
        {
            string adres = Ortam.Sun("urunler.xml", Ortam.Besleme(
                Ortam.Urun(1, 1, "Koşu Ayakkabısı", ("42", "8690001", 5, "100.50", "80"), ("43", "8690002", 0, "100.50", "0")),
                Ortam.Urun(2, 1, "Mont", ("M", "8690003", 3, "250", "0"), ("L", "8690004", 1, "250", "0"), ("XL", "8690005", 2, "250", "0"))));

            // Downloads the feed from the local server and parses it.
            cs_metodDonen md = await dal.urunleriGetirXmlAdresinden(adres);

            Assert.True(md.durum, md.deger as string);
            var urunler = ((cs_product.xmlRoot)md.deger).Urunler;
            Assert.Equal(2, urunler.Count);
            Assert.Equal("Koşu Ayakkabısı", urunler[0].UrunAdi);
            Assert.Equal(3, urunler[1].UrunSecenek.Count);
            var secenek = urunler[0].UrunSecenek[0];
            // The feed's "100.50" and "80" are expected to parse to the decimals 100.50 and 80.
            Assert.Equal(("8690001", 5, 100.50m, 80m), (secenek.Barkod, secenek.StokAdedi, secenek.SatisFiyati, secenek.IndirimliFiyat));
            var ozellik = urunler[0].UrunSecenek[1].EkSecenekOzellik[0];
            // Tanim and Deger come from the attributes and Value from the element text; all three
            // hold "43" or "Beden" as written by Ortam.Urun.
            Assert.Equal(("Beden", "43", "43"), (ozellik.Tanim, ozellik.Deger, ozellik.Value));
        }

        [Fact]
        public async Task ResimBeslemesiOkunur()
        {
            string adres = Ortam.Sun("resimler.xml", "<Resimler><Resim><UrunKartiID>1</UrunKartiID><VaryasyonID>10</VaryasyonID><ResimAdresi>http://127.0.0.1/a.jpg</ResimAdresi></Resim>" +
                "<Resim><UrunKartiID>2</UrunKartiID><VaryasyonID>20</VaryasyonID><ResimAdresi>http://127.0.0.1/b.jpg</ResimAdresi></Resim></Resimler>");

            cs_metodDonen md = await dal.urunGorselleriGetirXmlAdresinden(adres);

            Assert.True(md.durum, md.deger as string);
            var liste = ((cs_productImage.Resimler)md.deger).Liste;
            Assert.Equal(2, liste.Count);
            Assert.Equal((2, "http://127.0.0.1/b.jpg"), (liste[1].UrunKartiID, liste[1].ResimAdresi));
        }

        [Fact]
        public async Task OkunamayanBeslemeHataVerir()
        {
            // The document is cut off after an opening Urun tag, and the failure message is
            // expected to mention XML.
            cs_metodDonen bozuk = await dal.urunleriGetirXmlAdresinden(Ortam.Sun("bozuk.xml", "<Root><Urunler><Urun>"));
            // Nothing listens on a port freshly returned by BosPort, so the request fails with a
            // non-empty message.
            cs_metodDonen cevapsiz = await dal.urunGorselleriGetirXmlAdresinden("http://127.0.0.1:" + Ortam.BosPort() + "/resimler.xml");

            Assert.False(bozuk.durum);
            Assert.Contains("XML", (string)bozuk.deger);
            Assert.False(cevapsiz.durum);
            Assert.False(string.IsNullOrEmpty((string)cevapsiz.deger));
        }

        [Fact]
        public void HandleTurkceAdindanUretilir()
        {
            // Turkish letters fold to ASCII and spaces become hyphens. Parentheses are dropped.
            Assert.Equal("kadin-canta-deri", dal.convertHandle("Kadın Çanta (Deri)"));
            // The slash and its surrounding spaces collapse into a single hyphen. The dot becomes
            // an underscore and the trailing space is removed.
            Assert.Equal("gomlek-a-b_1", dal.convertHandle("Gömlek A / B.1 "));
        }
    }
}
