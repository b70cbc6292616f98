/*
 * Tests dalController's database calls against the parameter table and the product table, using
 * Ortam.Sql to set up rows and to read back what was stored. The constructor leaves exactly one
 * parameter row of empty strings, and tests that need the table empty delete that row first.
 * Saving parameters also sets the GraphQL endpoint and the client's access-token header, which the
 * first test checks along with the stored values.
 */
using System.Threading.Tasks;
using xmltoShopify.model;
using Xunit;

namespace xmltoShopify.Tests
{
    public class DbTests
    {
        readonly dalController dal = new dalController();

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from the single empty
        /// parameter row written here.
        /// </summary>
        public DbTests()
        {
            Ortam.Sql("delete from dalledor_shopify_parametre; insert into dalledor_shopify_parametre values ('', '', '', '', '', '')");
        }

        [Fact]
        public void ParametrelerKaydedilipOkunur()
        {
            var parametre = new cs_parametre { shopifyStoreDomain = "magaza", shopifyAccessToken = "anahtar", graphQlVersion = "2025-04", productXmlLink = "http://127.0.0.1/u.xml", productImageXmlLink = "http://127.0.0.1/r.xml", productLocationId = "gid://shopify/Location/1" };

            cs_metodDonen kayit = dal.parametreKaydetDb(parametre);
            cs_metodDonen md = dal.parametreGetirDb();

            Assert.True(kayit.durum, kayit.deger as string);
            Assert.True(md.durum, md.deger as string);
            var okunan = (cs_parametre)md.deger;
            Assert.Equal(("magaza", "anahtar", "2025-04", "http://127.0.0.1/u.xml", "http://127.0.0.1/r.xml", "gid://shopify/Location/1"),
                (okunan.shopifyStoreDomain, okunan.shopifyAccessToken, okunan.graphQlVersion, okunan.productXmlLink, okunan.productImageXmlLink, okunan.productLocationId));
            // The endpoint is built from the saved domain and version: "magaza" and "2025-04" give
            // the address below.
            Assert.Equal("https://magaza.myshopify.com/admin/api/2025-04/graphql.json", dal.endpoint);
            Assert.Contains("anahtar", dalController.graphQLClient.HttpClient.DefaultRequestHeaders.GetValues("X-Shopify-Access-Token"));
        }

        [Fact]
        public void ParametreSatiriYoksaHataVerir()
        {
            Ortam.Sql("delete from dalledor_shopify_parametre");

            cs_metodDonen md = dal.parametreGetirDb();

            Assert.False(md.durum);
            Assert.Equal("Parametreler bulunamadı!", md.deger);
        }

        [Fact]
        public void ParametreSatiriYoksaKaydedilir()
        {
            Ortam.Sql("delete from dalledor_shopify_parametre");

            cs_metodDonen kayit = dal.parametreKaydetDb(new cs_parametre { shopifyStoreDomain = "magaza", shopifyAccessToken = "anahtar", graphQlVersion = "2025-04", productXmlLink = "", productImageXmlLink = "", productLocationId = "" });

            Assert.True(kayit.durum, kayit.deger as string);
            // count(*) is read back as a double, so it is compared with 1.0; exactly one row shows
            // the save inserted when no row existed.
            Assert.Equal(1.0, Ortam.Sql("select count(*) from dalledor_shopify_parametre"));
            Assert.Equal("magaza", ((cs_parametre)dal.parametreGetirDb().deger).shopifyStoreDomain);
        }

        [Fact]
        public void LokasyonsuzParametreKaydedilmez()
        {
            // productLocationId is left unset, so the save fails with the missing-parameter error
            // and the constructor's empty row keeps its empty domain.
            cs_metodDonen md = dal.parametreKaydetDb(new cs_parametre { shopifyStoreDomain = "magaza", shopifyAccessToken = "", graphQlVersion = "", productXmlLink = "", productImageXmlLink = "" });

            Assert.False(md.durum);
            Assert.Contains("expects the parameter '@productLocationId', which was not supplied", (string)md.deger);
            Assert.Equal("", Ortam.Sql("select shopifyStoreDomain from dalledor_shopify_parametre"));
        }

        [Fact]
        public async Task UrunSatiriEklenirVeGuncellenir()
        {
            Ortam.Sql("delete from dalledor_shopify_urun");
            var satir = new cs_dalledor_shopify_urun { urunId = "5", marka = "Salomon", urunKodu = "SK-5", urunAciklama = "Mont", bedenKodu = "M", urunDetayAciklama = "<p>Mont</p>", varyantId = "50", barkod = "111", satisFiyati = 250, kdvOrani = 20, paraBirimi = "TL", desi = 1.5, envanter = 3 };

            cs_metodDonen ilk = await dal.dalledor_shopify_urun_kaydetGuncelle(satir);
            // Same size as the first save, so this second call updates the M row instead of adding
            // one.
            satir.envanter = 7; satir.satisFiyati = 199.9; satir.shopifyUrunId = "gid://shopify/Product/1";
            cs_metodDonen ikinci = await dal.dalledor_shopify_urun_kaydetGuncelle(satir);
            // A new size makes the third call insert a second row, which gives the count of 2
            // checked below.
            satir.bedenKodu = "L";
            cs_metodDonen ucuncu = await dal.dalledor_shopify_urun_kaydetGuncelle(satir);

            Assert.True(ilk.durum && ikinci.durum && ucuncu.durum, (ilk.deger ?? ikinci.deger ?? ucuncu.deger) as string);
            Assert.Equal(2.0, Ortam.Sql("select count(*) from dalledor_shopify_urun"));
            // renkKodu is never set on the row, yet the stored value is expected to be Std;
            // envanter comes back as 7.0.
            Assert.Equal("7.0|199.9|gid://shopify/Product/1|Std", Ortam.Sql("select envanter || '|' || satisFiyati || '|' || shopifyUrunId || '|' || renkKodu from dalledor_shopify_urun where bedenKodu = 'M'"));
            Assert.NotNull(Ortam.Sql("select kayitTarihi from dalledor_shopify_urun where bedenKodu = 'L'"));
        }
    }
}
