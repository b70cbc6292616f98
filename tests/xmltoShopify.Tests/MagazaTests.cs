using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using xmltoShopify.model;
using Xunit;
using Obj = System.Collections.Generic.Dictionary<string, object>;

namespace xmltoShopify.Tests
{
    /// <summary>
    /// dalController'ın mağaza çağrıları, bir aktarımın yaptığı sırayla, mağaza yerine geçen sunucuya karşı.
    /// </summary>
    public class MagazaTests
    {
        readonly dalController dal = new dalController();

        public MagazaTests()
        {
            // xUnit builds a new instance for each test, so every test starts with a freshly
            // configured store.
            Ortam.MagazaAyarla();
        }

        /// <summary>
        /// Gives back the new product's global id; the handle comes from convertHandle, which is
        /// used to find the product later.
        /// </summary>
        async Task<string> UrunOlustur(string ad, string beden = "M")
        {
            return Ortam.Veri(await dal.productCreate(ad, "<p>" + ad + "</p>", dal.convertHandle(ad), "Salomon", "7", null, beden, "1")).productCreate.product.id;
        }

        static Obj Urun(string id) => Ortam.Magaza.Products.First(p => (string)p["id"] == id);

        /// <summary>
        /// Variants are counted by position: index 0 is the one made with the product, and later
        /// creates are added after it.
        /// </summary>
        static Obj Varyant(string id, int sira) => (Obj)((List<object>)Urun(id)["variants"])[sira];

        [Fact]
        public async Task LokasyonlarListelenir()
        {
            cs_metodDonen md = await dal.getLocationsAsync();

            Assert.True(md.durum, md.deger as string);
            var lokasyonlar = (List<cs_location>)md.deger;
            // The store starts with two locations, in this order.
            Assert.Equal(new[] { "Merkez Depo", "Mağaza" }, lokasyonlar.Select(l => l.name));
            Assert.Equal(Ortam.Magaza.Locations[1]["id"], lokasyonlar[1].locationId);
        }

        [Fact]
        public async Task UrunOlusturulurBulunurVeGuncellenir()
        {
            string id = await UrunOlustur("Trail Ayakkabı", "42");
            // convertHandle turned "Trail Ayakkabı" into "trail-ayakkabi", so the lookup by that
            // handle finds the product just created.
            var bulunan = Ortam.Veri(await dal.productExistsAsync("trail-ayakkabi")).products.edges;
            var guncelle = Ortam.Veri(await dal.productUpdate(id, "Trail Ayakkabı GTX", "<p>GTX</p>", "trail-ayakkabi", "Salomon", "8")).productUpdate;
            var durum = Ortam.Veri(await dal.productStatusUpdate(id, "ACTIVE")).productUpdate;
            // An unknown product id does not make the call fail; it comes back as one userError.
            var bilinmeyen = Ortam.Veri(await dal.productStatusUpdate("gid://shopify/Product/999999", "ACTIVE")).productUpdate.userErrors;
            var basliksiz = Ortam.Veri(await dal.productCreate("", "", "", "Salomon", "7", null, "42", "1")).productCreate.userErrors;

            Assert.Equal(1, bulunan.Count);
            Assert.Equal(id, (string)bulunan[0].node.id);
            Assert.Equal("42", Varyant(id, 0)["title"]);
            Assert.Empty(guncelle.userErrors);
            Assert.Equal(("Trail Ayakkabı GTX", "8", "ACTIVE"), ((string)Urun(id)["title"], (string)Urun(id)["productType"], (string)durum.product.status));
            Assert.Equal(1, bilinmeyen.Count);
            Assert.Equal(1, basliksiz.Count);
        }

        [Fact]
        public async Task VaryantOlusturulurGuncellenirVeBarkodlaBulunur()
        {
            string id = await UrunOlustur("Mont");
            var satir = new cs_dalledor_shopify_urun { shopifyUrunId = id, bedenKodu = "L", barkod = "2001", varyantId = "71", satisFiyati = 100, indirimliSatisFiyati = 80, envanter = 4 };

            var olustur = Ortam.Veri(await dal.variantCreateAsync(satir)).productVariantsBulkCreate;
            satir.shopifyVaryantId = olustur.productVariants[0].id;
            // A second price of 0 means no discount, so after the update price and compareAtPrice
            // are both 120.00.
            satir.bedenKodu = "XL"; satir.satisFiyati = 120; satir.indirimliSatisFiyati = 0;
            var guncelle = Ortam.Veri(await dal.variantUpdateAsync(satir)).productVariantsBulkUpdate;
            // The variant now titled XL already exists, so creating it again gives an "already
            // exists" userError.
            var tekrar = Ortam.Veri(await dal.variantCreateAsync(satir)).productVariantsBulkCreate.userErrors;
            var bulunan = Ortam.Veri(await dal.variantExistsAsync("2001")).productVariants.nodes;

            Assert.Empty(olustur.userErrors);
            Assert.Empty(guncelle.userErrors);
            Assert.Equal(1, bulunan.Count);
            // Found by barcode, the variant shows the updated title and varyantId as its sku.
            Assert.Equal((satir.shopifyVaryantId, "XL", "71"), ((string)bulunan[0].id, (string)bulunan[0].title, (string)bulunan[0].sku));
            Assert.Equal(("120.00", "120.00"), (Varyant(id, 1)["price"], Varyant(id, 1)["compareAtPrice"]));
            Assert.Equal(1, tekrar.Count);
            Assert.Contains("already exists", (string)tekrar[0].message);
        }

        [Fact]
        public async Task VaryantRenkVeBedenleBulunur()
        {
            // variantType is static and changes how products and variants are built for every
            // test, so it is put back to Beden in finally.
            dalController.variantType = "RenkBeden";
            try
            {
                string id = Ortam.Veri(await dal.productCreate("Tişört", "", "tisort", "Salomon", "7", "Siyah", "M", "1")).productCreate.product.id;
                await dal.variantCreateAsync(new cs_dalledor_shopify_urun { shopifyUrunId = id, renkAciklama = "Beyaz", bedenKodu = "L", barkod = "3001", varyantId = "81", satisFiyati = 50 });

                // The colour and size match ignores case: "beyaz" and "l" find the Beyaz / L
                // variant.
                cs_metodDonen bulunan = await dal.productVariantControlWithColorSize(id, "beyaz", "l");
                cs_metodDonen yok = await dal.productVariantControlWithColorSize(id, "Beyaz", "M");

                Assert.True(bulunan.durum && bulunan.isKayitVar, bulunan.deger as string);
                Assert.Equal("3001", (string)((dynamic)bulunan.deger).barcode);
                Assert.True(yok.durum);
                // A combination that is not there is no error: durum stays true and only
                // isKayitVar is false.
                Assert.False(yok.isKayitVar);
            }
            finally
            {
                dalController.variantType = "Beden";
            }
        }

        [Fact]
        public async Task StokAyarlanirBilinmeyenLokasyondaHataVerir()
        {
            string id = await UrunOlustur("Polar");
            string varyant = Ortam.Veri(await dal.productExistsAsync("polar")).products.edges[0].node.variants.edges[0].node.id;

            // The quantity goes to csParametre.productLocationId, set by MagazaAyarla; 9 lands on
            // the first location.
            cs_metodDonen md = await dal.variantQuantitiesUpdateAsync(varyant, 9);
            dalController.csParametre.productLocationId = "gid://shopify/Location/999999";
            cs_metodDonen yanlis = await dal.variantQuantitiesUpdateAsync(varyant, 3);
            dalController.csParametre.productLocationId = "";
            cs_metodDonen bos = await dal.variantQuantitiesUpdateAsync(varyant, 3);

            Assert.True(md.durum, md.deger as string);
            var stok = (Obj)((Obj)Varyant(id, 0)["inventoryItem"])["available"];
            Assert.Equal(9L, stok[(string)Ortam.Magaza.Locations[0]["id"]]);
            Assert.False(yanlis.durum);
            Assert.Contains("location could not be found", (string)yanlis.deger);
            Assert.False(bos.durum);
            Assert.Contains("Invalid global id", (string)bos.deger);
            // Only one location has stock, so neither failed call wrote a quantity anywhere.
            Assert.Single(stok);
        }

        [Fact]
        public async Task ResimBirKezYuklenir()
        {
            string id = await UrunOlustur("Bere");

            cs_metodDonen ilk = await dal.CheckAndUploadImageAsync(id, "bere.jpg", "http://127.0.0.1/resim/bere.jpg");
            cs_metodDonen ikinci = await dal.CheckAndUploadImageAsync(id, "bere.jpg", "http://127.0.0.1/resim/bere.jpg");
            // A bare number instead of the gid form is rejected by the store with "Invalid global
            // id".
            cs_metodDonen hatali = await dal.CheckAndUploadImageAsync(id.Split('/').Last(), "bere.jpg", "http://127.0.0.1/resim/bere.jpg");

            Assert.True(ilk.durum && !ilk.isKayitVar, ilk.deger as string);
            // The second call finds the picture by its name, reports it as already there and
            // uploads nothing, so the product has one media item.
            Assert.True(ikinci.durum && ikinci.isKayitVar);
            Assert.False(hatali.durum);
            Assert.Contains("Invalid global id", (string)hatali.deger);
            Assert.Single((List<object>)Urun(id)["media"]);
        }

        [Fact]
        public async Task UrunKanallardaYayinlanir()
        {
            string id = await UrunOlustur("Eldiven");

            cs_metodDonen md = await dal.productPublishOnChannels(id);
            cs_metodDonen hatali = await dal.productPublishOnChannels(id.Split('/').Last());

            Assert.True(md.durum, md.deger as string);
            Assert.Empty(((dynamic)md.deger).userErrors);
            // Publishing puts the product on every publication of the store, in the store's own
            // order.
            Assert.Equal(Ortam.Magaza.Publications.Select(p => p["id"]), (List<object>)Urun(id)["publications"]);
            Assert.False(hatali.durum);
            Assert.Contains("Invalid global id", (string)hatali.deger);
        }

        [Fact]
        public async Task KoleksiyonOlusturulurBulunurVeUrunEklenir()
        {
            string id = await UrunOlustur("Kask");

            cs_metodDonen yok = await dal.collectionExistsAsync("Atomic");
            string koleksiyon = Ortam.Veri(await dal.collectionCreate("Atomic")).collectionCreate.collection.id;
            cs_metodDonen bulunan = await dal.collectionExistsAsync("Atomic");
            var ekle = Ortam.Veri(await dal.collectionAddProduct(id, koleksiyon)).collectionAddProducts;

            // A collection that is missing is no error: durum is true and isKayitVar false.
            Assert.True(yok.durum && !yok.isKayitVar);
            Assert.True(bulunan.isKayitVar);
            Assert.Equal(koleksiyon, (string)Ortam.Veri(bulunan).collections.edges[0].node.id);
            Assert.Empty(ekle.userErrors);
            Assert.Equal(new object[] { id }, Ortam.Magaza.Collections.First(k => (string)k["id"] == koleksiyon)["products"]);
        }

        [Fact]
        public async Task YanlisAnahtarReddedilir()
        {
            // The store is set up again with a different key, so it answers 401, which shows up in
            // the error text.
            Ortam.MagazaAyarla("yanlis-anahtar");

            cs_metodDonen md = await dal.getLocationsAsync();

            Assert.False(md.durum);
            Assert.Contains("401", (string)md.deger);
        }
    }
}
