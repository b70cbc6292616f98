/*
 * Runs a three-step sync from the feed to the store from a toolbar. xmlIndir downloads the product
 * feed and flattens each product's options into size rows in urunler. aktar creates or updates
 * each product in the store with those rows as its variants, and resimleriYukle uploads the image
 * feed to the matching store products. xmlUrunler and urunler are shared fields filled by the
 * download, so the other two steps act only on what the last download produced. During transfer
 * and upload, hataMesaji turns each failed dal result into the text logged for that product, and
 * the Durdur flag is checked between products.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GraphQL;
using Newtonsoft.Json.Linq;
using xmltoShopify.model;

namespace xmltoShopify
{
    /// <summary>
    /// Ana pencere: beslemeyi indirir, ürünleri bedenleriyle mağazaya aktarır ve resimlerini yükler.
    /// </summary>
    public class frmMain : Form
    {
        /// <summary>
        /// Each window has its own dalController, but the settings sit in the static
        /// dalController.csParametre, which frmParametre reads and saves as well.
        /// </summary>
        readonly dalController dal = new dalController();
        readonly ToolStrip arac = new ToolStrip();
        readonly ToolStripButton btnParametre, btnXmlIndir, btnAktar, btnResim, btnDurdur;
        internal readonly DataGridView grdUrunler = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
        internal readonly ListBox lstLog = new ListBox { Dock = DockStyle.Bottom, Height = 180 };
        /// <summary>
        /// Holds one row per feed option (size). xmlIndir fills it and binds it to the grid, and
        /// aktar writes the store ids back onto the same objects.
        /// </summary>
        internal List<cs_dalledor_shopify_urun> urunler = new List<cs_dalledor_shopify_urun>();
        cs_product.xmlRoot xmlUrunler;
        /// <summary>
        /// Durdur sets this flag and calisiyor clears it. The loops read it only between products,
        /// so the product in progress is always finished first.
        /// </summary>
        bool durdur;

        public frmMain()
        {
            Text = "XML'den Shopify'a Aktarım";
            Width = 1100;
            Height = 700;
            btnParametre = dugme("Parametreler", Properties.Resources.properties_16x16, (s, e) => new frmParametre().ShowDialog(this));
            // These handlers are async lambdas. Their awaits resume on the WinForms UI thread, so
            // the tasks can touch the grid and the log directly.
            btnXmlIndir = dugme("XML İndir", Properties.Resources.download_16x16, async (s, e) => await xmlIndir());
            btnAktar = dugme("Shopify'a Aktar", Properties.Resources.publish_16x16, async (s, e) => await aktar());
            btnResim = dugme("Resimleri Yükle", Properties.Resources.importimage_16x16, async (s, e) => await resimleriYukle());
            btnDurdur = dugme("Durdur", Properties.Resources.stop_16x16, (s, e) => durdur = true);
            btnDurdur.Enabled = false;
            Controls.Add(grdUrunler);
            Controls.Add(lstLog);
            Controls.Add(arac);
            // A failed settings load only shows its message, and the window stays usable so
            // settings can still be entered through Parametreler.
            Load += (s, e) =>
            {
                cs_metodDonen md = dal.parametreGetirDb();
                if (!md.durum) MessageBox.Show(md.deger.ToString());
            };
        }

        ToolStripButton dugme(string yazi, System.Drawing.Image resim, EventHandler tikla)
        {
            var btn = new ToolStripButton(yazi, resim, tikla) { TextImageRelation = TextImageRelation.ImageBeforeText };
            arac.Items.Add(btn);
            return btn;
        }

        void log(string mesaj)
        {
            lstLog.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + mesaj);
            // Moves the list to the newest entry so that the latest log line stays visible.
            lstLog.TopIndex = lstLog.Items.Count - 1;
        }

        /// <summary>
        /// Çalışan bir aktarım ya da yükleme varken başka birini başlatacak düğmeler kapalıdır.
        /// </summary>
        void calisiyor(bool evet)
        {
            // The flag is cleared at both start and finish, so a click left over from a finished
            // run cannot stop the next one.
            durdur = false;
            btnParametre.Enabled = btnXmlIndir.Enabled = btnAktar.Enabled = btnResim.Enabled = !evet;
            btnDurdur.Enabled = evet;
        }

        /// <summary>
        /// Beslemeyi indirir ve her Secenek'i bir beden satırı olarak listeler; markası tanımsız ürün alınmaz.
        /// </summary>
        internal async Task xmlIndir()
        {
            // If the settings were never loaded, csParametre is null and a null link is passed on
            // to dal.
            cs_metodDonen md = await dal.urunleriGetirXmlAdresinden(dalController.csParametre?.productXmlLink);
            if (!md.durum)
            {
                MessageBox.Show(md.deger.ToString());
                return;
            }
            xmlUrunler = (cs_product.xmlRoot)md.deger;
            // Every download builds a fresh list, so rows from a previous feed, together with the
            // store ids they had gained, are dropped.
            urunler = new List<cs_dalledor_shopify_urun>();
            foreach (var urun in xmlUrunler.Urunler)
            {
                // The brand name found in enumMarka becomes the row's marka, which later also
                // serves as the title of the store collection.
                if (!enums.enumMarka.TryGetValue(urun.MarkaID, out string marka))
                {
                    log(urun.UrunAdi + ": MarkaID " + urun.MarkaID + " tanımlı değil, ürün alınmadı.");
                    continue;
                }
                // A product with options S and M gives two rows that share urunId and the product
                // texts. bedenKodu is the value of the option's "Beden" property, or null when it
                // has none. The prices and desi are cast to double.
                urunler.AddRange(urun.UrunSecenek.Select(s => new cs_dalledor_shopify_urun
                {
                    urunId = urun.UrunKartiID.ToString(),
                    marka = marka,
                    urunKodu = s.StokKodu,
                    urunAciklama = urun.UrunAdi,
                    urunDetayAciklama = urun.Aciklama,
                    bedenKodu = s.EkSecenekOzellik.FirstOrDefault(o => o.Tanim == "Beden")?.Deger,
                    varyantId = s.VaryasyonID.ToString(),
                    barkod = s.Barkod,
                    satisFiyati = (double)s.SatisFiyati,
                    indirimliSatisFiyati = (double)s.IndirimliFiyat,
                    kdvOrani = s.KdvOrani,
                    paraBirimi = s.ParaBirimi,
                    desi = (double)s.Desi,
                    envanter = s.StokAdedi
                }));
            }
            // Binds the grid to the row objects themselves, so ids written onto them during aktar
            // show up after a Refresh.
            grdUrunler.DataSource = urunler;
            log(urunler.Count + " beden satırı indirildi.");
        }

        internal async Task aktar()
        {
            calisiyor(true);
            // Before any download, xmlUrunler is null and the loop runs over an empty list, so
            // only the buttons toggle.
            foreach (var urun in xmlUrunler?.Urunler ?? new List<cs_product.Urun>())
            {
                // Rows are matched by the string form of UrunKartiID. Products skipped for an
                // unknown brand have no rows and are passed over.
                var satirlar = urunler.Where(x => x.urunId == urun.UrunKartiID.ToString()).ToList();
                if (satirlar.Count == 0) continue;
                // The stop check sits after the empty-row skip, so it takes effect at the next
                // product that actually has rows.
                if (durdur)
                {
                    log("Aktarım durduruldu.");
                    break;
                }
                string hata;
                // An exception in one product becomes that product's log message, and the loop
                // goes on with the next product.
                try
                {
                    hata = await urunAktar(urun, satirlar);
                }
                catch (Exception ex)
                {
                    hata = ex.Message;
                }
                // urunAktar returns null only when every step succeeded, and that is logged as
                // "aktarıldı.".
                log(urun.UrunAdi + ": " + (hata ?? "aktarıldı."));
            }
            // Redraws the grid so that the shopifyUrunId and shopifyVaryantId values set on the
            // bound rows appear.
            grdUrunler.Refresh();
            calisiyor(false);
        }

        /// <summary>
        /// Bir ürünü bedenleriyle mağazaya aktarır; başarısız olan ilk adımın mesajını verir, hepsi geçerse null.
        /// </summary>
        async Task<string> urunAktar(cs_product.Urun urun, List<cs_dalledor_shopify_urun> satirlar)
        {
            var ilk = satirlar[0];
            // The store product is looked up by this handle alone, which depends only on the first
            // row's urunAciklama. productType is the feed's KategoriID as text.
            string handle = dal.convertHandle(ilk.urunAciklama), productType = urun.KategoriID.ToString(), productId, yeniVaryantId = null, hata;
            cs_metodDonen md = await dal.productExistsAsync(handle);
            if ((hata = hataMesaji(md)) != null) return hata;
            dynamic edges = veri(md).products.edges;
            // A product found by handle gets its texts, brand and type refreshed from the first
            // row. Its variants are handled row by row further down.
            if (edges.Count > 0)
            {
                productId = edges[0].node.id;
                md = await dal.productUpdate(productId, ilk.urunAciklama, ilk.urunDetayAciklama, handle, ilk.marka, productType);
                if ((hata = hataMesaji(md, "productUpdate")) != null) return hata;
            }
            else
            {
                // Yeni ürün ilk bedenin varyantıyla oluşur; o varyant ilk satırla güncellenir.
                md = await dal.productCreate(ilk.urunAciklama, ilk.urunDetayAciklama, handle, ilk.marka, productType, null, ilk.bedenKodu, ilk.barkod);
                if ((hata = hataMesaji(md, "productCreate")) != null) return hata;
                productId = veri(md).productCreate.product.id;
                // Keeps the id of the variant that productCreate made, so the first row updates
                // that variant instead of adding a second one.
                yeniVaryantId = veri(md).productCreate.product.variants.nodes[0].id;
            }
            // Aktif is compared case-insensitively with "true", and null or any other value gives
            // DRAFT. userErrors are read from the productUpdate field, the same field the update
            // branch uses.
            md = await dal.productStatusUpdate(productId, urun.Aktif?.ToLower() == "true" ? "ACTIVE" : "DRAFT");
            if ((hata = hataMesaji(md, "productUpdate")) != null) return hata;
            foreach (var satir in satirlar)
            {
                satir.shopifyUrunId = productId;
                md = await dal.variantExistsAsync(satir.barkod);
                if ((hata = hataMesaji(md)) != null) return hata;
                dynamic nodes = veri(md).productVariants.nodes;
                // For a new product with rows S then M, whose barcodes are not found: S is ilk, so
                // it takes yeniVaryantId and is updated, while M gets null and is created. A
                // variant found by barcode always wins.
                satir.shopifyVaryantId = nodes.Count > 0 ? nodes[0].id : satir == ilk ? yeniVaryantId : null;
                if (satir.shopifyVaryantId != null)
                {
                    md = await dal.variantUpdateAsync(satir);
                    if ((hata = hataMesaji(md, "productVariantsBulkUpdate")) != null) return hata;
                }
                else
                {
                    md = await dal.variantCreateAsync(satir);
                    if ((hata = hataMesaji(md, "productVariantsBulkCreate")) != null) return hata;
                    satir.shopifyVaryantId = veri(md).productVariantsBulkCreate.productVariants[0].id;
                }
                // Stock is set for every row after its variant exists, whether it was updated or
                // created, using envanter cast to int.
                if ((hata = hataMesaji(await dal.variantQuantitiesUpdateAsync(satir.shopifyVaryantId, (int)satir.envanter))) != null) return hata;
                // Each row is saved as soon as its variant is done, so rows handled before a later
                // failure keep their store ids.
                if ((hata = hataMesaji(await dal.dalledor_shopify_urun_kaydetGuncelle(satir))) != null) return hata;
            }
            // Publishing and collection membership happen only after all rows succeed. An early
            // return leaves the product unpublished and outside its brand collection.
            if ((hata = hataMesaji(await dal.productPublishOnChannels(productId))) != null) return hata;
            md = await dal.collectionExistsAsync(ilk.marka);
            if ((hata = hataMesaji(md)) != null) return hata;
            string collectionId;
            // One collection per brand, titled with marka. When it exists, the first match is
            // used; otherwise it is created once and reused by later products of that brand.
            if (md.isKayitVar)
                collectionId = veri(md).collections.edges[0].node.id;
            else
            {
                md = await dal.collectionCreate(ilk.marka);
                if ((hata = hataMesaji(md, "collectionCreate")) != null) return hata;
                collectionId = veri(md).collectionCreate.collection.id;
            }
            // Returns null when the product was added, which aktar logs as success.
            return hataMesaji(await dal.collectionAddProduct(productId, collectionId), "collectionAddProducts");
        }

        internal async Task resimleriYukle()
        {
            cs_metodDonen md = await dal.urunGorselleriGetirXmlAdresinden(dalController.csParametre?.productImageXmlLink);
            if (!md.durum)
            {
                MessageBox.Show(md.deger.ToString());
                return;
            }
            // An image feed with no Liste is treated as empty, so every product logs zero uploads.
            var resimler = ((cs_productImage.Resimler)md.deger).Liste ?? new List<cs_productImage.Resim>();
            calisiyor(true);
            // Works from urunler, so it needs a download first but not a transfer. Each product
            // group's images are picked by matching UrunKartiID against the group key.
            foreach (var urun in urunler.GroupBy(x => x.urunId))
            {
                if (durdur)
                {
                    log("Resim yükleme durduruldu.");
                    break;
                }
                string sonuc;
                try
                {
                    // The handle is built the same way as in urunAktar, so images reach the store
                    // product that aktar created or found.
                    sonuc = await resimYukle(dal.convertHandle(urun.First().urunAciklama), resimler.Where(r => r.UrunKartiID.ToString() == urun.Key));
                }
                catch (Exception ex)
                {
                    sonuc = ex.Message;
                }
                log(urun.First().urunAciklama + ": " + sonuc);
            }
            calisiyor(false);
        }

        /// <summary>
        /// Ürünün resimlerini, dosya adı alt metni olarak, mağazadaki ürününe bir kez yükler.
        /// </summary>
        async Task<string> resimYukle(string handle, IEnumerable<cs_productImage.Resim> resimler)
        {
            cs_metodDonen md = await dal.productExistsAsync(handle);
            string hata = hataMesaji(md);
            if (hata != null) return hata;
            dynamic edges = veri(md).products.edges;
            // Products that were never transferred stop here, and no upload is attempted.
            if (edges.Count == 0) return "ürün mağazada bulunamadı.";
            int yeni = 0, eski = 0;
            foreach (var resim in resimler)
            {
                // The alt text is the last path segment of ResimAdresi, so an address ending in
                // "/resim/123.jpg" gives "123.jpg".
                md = await dal.CheckAndUploadImageAsync((string)edges[0].node.id, Path.GetFileName(resim.ResimAdresi), resim.ResimAdresi);
                // The first failed image ends this product's upload, and its message replaces the
                // counts, even though earlier images were already uploaded.
                if (!md.durum) return md.deger.ToString();
                // isKayitVar true means the image was already on the product, so it is counted as
                // existing rather than uploaded.
                if (md.isKayitVar) eski++; else yeni++;
            }
            return yeni + " resim yüklendi, " + eski + " resim zaten vardı.";
        }

        /// <summary>
        /// Precondition: md must be a successful GraphQL result, which is why every call here comes
        /// after hataMesaji has returned null.
        /// </summary>
        static dynamic veri(cs_metodDonen md) => ((GraphQLResponse<dynamic>)md.deger).Data;

        /// <summary>
        /// Bir adımın hatası: durum false ise deger, yoksa GraphQL hataları ya da alan'ın (alan verilmezse
        /// deger'in kendisinin) userErrors'ı; hata yoksa null.
        /// </summary>
        static string hataMesaji(cs_metodDonen md, string alan = null)
        {
            if (!md.durum) return md.deger?.ToString();
            // With no alan given, deger itself is read as a JObject. A GraphQLResponse is not one,
            // so for GraphQL calls only durum and Errors are checked.
            var response = md.deger as GraphQLResponse<dynamic>;
            if (response?.Errors != null) return string.Join("\n", response.Errors.Select(e => e.Message));
            // Example: with alan "productCreate" and userErrors [{message: "Title can't be
            // blank"}], this returns that message. Two errors would be joined with "\n".
            var sonuc = (alan == null ? md.deger : response.Data[alan]) as JObject;
            var userErrors = sonuc?["userErrors"] as JArray;
            return userErrors?.Count > 0 ? string.Join("\n", userErrors.Select(x => (string)x["message"])) : null;
        }
    }
}
