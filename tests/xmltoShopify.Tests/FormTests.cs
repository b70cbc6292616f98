/*
 * Drives frmMain through its own steps in the order the tests need: xmlIndir downloads the feeds,
 * aktar sends the products and resimleriYukle uploads pictures, each awaited before the next.
 * Feeds are served by Ortam.Sun and the store is the in-memory Ortam.Magaza, so results are read
 * back from that store, from the form's log list and from the product table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Obj = System.Collections.Generic.Dictionary<string, object>;

namespace xmltoShopify.Tests
{
    /// <summary>
    /// Ana pencerenin işleri, programın kurduğu gibi: ayarlar veritabanından, mağaza ve beslemeler yerine geçen sunuculardan.
    /// </summary>
    public class FormTests
    {
        static frmMain Ac(string urunXml, string resimXml = "")
        {
            // Store settings and feed addresses must be in place before the form is created.
            Ortam.MagazaAyarla(urunXml: urunXml, resimXml: resimXml);
            // Testte mesaj döngüsü yok: await'lerin devamı pencerenin kuyruğuna değil, iş parçacığı havuzuna gider.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            // AutoInstall has to be false before this line, since creating the form is what
            // installs the Windows Forms context.
            var form = new frmMain();
            form.Show();
            return form;
        }

        /// <summary>
        /// Single throws when no product, or more than one, has the handle, so a duplicate product
        /// from a second transfer fails the test here.
        /// </summary>
        static Obj Urun(string handle) => Ortam.Magaza.Products.Single(p => (string)p["handle"] == handle);

        static List<Obj> Varyantlar(string handle) => ((List<object>)Urun(handle)["variants"]).Cast<Obj>().ToList();

        [Fact]
        public async Task AktarimUrunleriBedenleriyleGonderirTekrariGunceller()
        {
            // Each variant tuple ends with a second price where "0" means none: per the
            // assertions, M and L get price and compareAtPrice equal, while 250 over 300 gives
            // price 250.00 and compareAtPrice 300.00.
            string Besleme(string fiyat, int stok) => Ortam.Besleme(
                Ortam.Urun(101, 1, "Kayak Montu", ("M", "9101", stok, fiyat, "0"), ("L", "9102", 6, fiyat, "0")),
                Ortam.Urun(102, 1, "Kayak Pantolonu", ("S", "9201", 2, "300", "250"), ("M", "9202", 0, "300", "250")));
            string lokasyon = (string)Ortam.Magaza.Locations[0]["id"];
            using (var form = Ac(Ortam.Sun("aktarim.xml", Besleme("500", 4))))
            {
                await form.xmlIndir();
                await form.aktar();
                var ilkVaryantlar = Varyantlar("kayak-montu").Select(v => v["id"]).ToList();
                // Serving the same name again replaces the feed, so the second download sees price
                // 450.5 and stock 1.
                Ortam.Sun("aktarim.xml", Besleme("450.5", 1));
                await form.xmlIndir();
                await form.aktar();

                Assert.Equal(2, form.lstLog.Items.Cast<string>().Count(x => x.EndsWith("Kayak Montu: aktarıldı.")));
                // Unchanged variant ids prove the second transfer updated the variants instead of
                // recreating them.
                Assert.Equal(ilkVaryantlar, Varyantlar("kayak-montu").Select(v => v["id"]));
                Assert.Equal(new[] { "M|9101|450.50|450.50|1", "L|9102|450.50|450.50|6" },
                    Varyantlar("kayak-montu").Select(v => $"{v["title"]}|{v["barcode"]}|{v["price"]}|{v["compareAtPrice"]}|{((Obj)((Obj)v["inventoryItem"])["available"])[lokasyon]}"));
                Assert.Equal(new[] { "S|250.00|300.00", "M|250.00|300.00" }, Varyantlar("kayak-pantolonu").Select(v => $"{v["title"]}|{v["price"]}|{v["compareAtPrice"]}"));
                foreach (string handle in new[] { "kayak-montu", "kayak-pantolonu" })
                {
                    Assert.Equal(("ACTIVE", 2), ((string)Urun(handle)["status"], ((List<object>)Urun(handle)["publications"]).Count));
                    Assert.Contains(Urun(handle)["id"], (List<object>)Ortam.Magaza.Collections.Single(k => (string)k["title"] == "Salomon")["products"]);
                }
                // Four rows for two products with two sizes each: the second transfer added no
                // rows.
                Assert.Equal(4.0, Ortam.Sql("select count(*) from dalledor_shopify_urun where urunId in ('101', '102')"));
                Assert.Equal(Varyantlar("kayak-pantolonu")[1]["id"], Ortam.Sql("select shopifyVaryantId from dalledor_shopify_urun where barkod = '9202'"));
            }
        }

        [Fact]
        public async Task TanimsizMarkaLoglanirDigerUrunAktarilir()
        {
            // Brand 99 is not defined, so only that product is skipped and logged, while the other
            // one is still sent.
            using (var form = Ac(Ortam.Sun("marka.xml", Ortam.Besleme(
                Ortam.Urun(201, 99, "Yabanci Ceket", ("M", "9301", 1, "100", "0")),
                Ortam.Urun(202, 1, "Yerli Ceket", ("M", "9302", 1, "100", "0"))))))
            {
                await form.xmlIndir();
                await form.aktar();

                Assert.Contains(form.lstLog.Items.Cast<string>(), x => x.Contains("Yabanci Ceket: MarkaID 99"));
                Assert.Contains(form.lstLog.Items.Cast<string>(), x => x.EndsWith("Yerli Ceket: aktarıldı."));
                Assert.DoesNotContain(Ortam.Magaza.Products, p => (string)p["handle"] == "yabanci-ceket");
                Assert.Single(Varyantlar("yerli-ceket"));
            }
        }

        [Fact]
        public async Task ResimlerBirKezYuklenir()
        {
            string resimler = Ortam.Sun("resimler-form.xml", "<Resimler>" + string.Concat(new[] { "gozluk-1", "gozluk-2" }.Select(ad =>
                $"<Resim><UrunKartiID>301</UrunKartiID><VaryasyonID>3010</VaryasyonID><ResimAdresi>http://127.0.0.1/resim/{ad}.jpg</ResimAdresi></Resim>")) + "</Resimler>");
            using (var form = Ac(Ortam.Sun("gozluk.xml", Ortam.Besleme(Ortam.Urun(301, 1, "Kayak Gözlüğü", ("STD", "9401", 3, "900", "0")))), resimler))
            {
                await form.xmlIndir();
                await form.aktar();
                await form.resimleriYukle();
                // The second run must find both pictures by their file names and upload none, as
                // the last log line shows.
                await form.resimleriYukle();

                Assert.Equal(new[] { "gozluk-1.jpg", "gozluk-2.jpg" }, ((List<object>)Urun("kayak-gozlugu")["media"]).Select(m => ((Obj)m)["alt"]));
                Assert.EndsWith("Kayak Gözlüğü: 0 resim yüklendi, 2 resim zaten vardı.", form.lstLog.Items.Cast<string>().Last());
            }
        }
    }
}
