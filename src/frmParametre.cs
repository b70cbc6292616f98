/*
 * Edits the connection, feed and location settings held in the static dalController.csParametre.
 * The constructor fills label and editor pairs from the current values, and Load asks the store
 * for its locations to fill the combo. kaydet writes the values to the database, reloads them into
 * csParametre and then asks for the locations again with the new connection.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using xmltoShopify.model;

namespace xmltoShopify
{
    /// <summary>
    /// Mağaza bağlantısı, besleme adresleri ve stok lokasyonu ayarları.
    /// </summary>
    public class frmParametre : Form
    {
        readonly dalController dal = new dalController();
        /// <summary>
        /// With two columns and no cell given, each added control flows to the next cell. Each
        /// label lands in column 0 and its editor in column 1, so the five boxes take rows 0 to 4
        /// and the location combo takes row 5.
        /// </summary>
        readonly TableLayoutPanel tablo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        internal readonly TextBox txtStoreDomain, txtAccessToken, txtGraphQlVersion, txtProductXmlLink, txtProductImageXmlLink;
        /// <summary>
        /// The items that getLocationsAsync returns must expose name and locationId properties, or
        /// the combo cannot show or return them.
        /// </summary>
        internal readonly ComboBox cmbLokasyon = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "name", ValueMember = "locationId", Width = 360 };

        public frmParametre()
        {
            Text = "Parametreler";
            Width = 540;
            Height = 300;
            StartPosition = FormStartPosition.CenterParent;
            // Before any successful load csParametre is null, so every box starts empty.
            cs_parametre p = dalController.csParametre ?? new cs_parametre();
            txtStoreDomain = kutu("Mağaza alan adı", p.shopifyStoreDomain);
            txtAccessToken = kutu("Erişim anahtarı", p.shopifyAccessToken);
            txtGraphQlVersion = kutu("GraphQL sürümü", p.graphQlVersion);
            txtProductXmlLink = kutu("Ürün XML adresi", p.productXmlLink);
            txtProductImageXmlLink = kutu("Resim XML adresi", p.productImageXmlLink);
            tablo.Controls.Add(new Label { Text = "Stok lokasyonu", AutoSize = true });
            tablo.Controls.Add(cmbLokasyon);
            var btnKaydet = new Button { Text = "Kaydet", Image = Properties.Resources.save_16x16, TextImageRelation = TextImageRelation.ImageBeforeText, AutoSize = true };
            btnKaydet.Click += async (s, e) => await kaydet();
            // Placed explicitly at column 1, row 6, right under the editors.
            tablo.Controls.Add(btnKaydet, 1, 6);
            Controls.Add(tablo);
            Load += async (s, e) => await lokasyonlariGetir();
        }

        TextBox kutu(string etiket, string deger)
        {
            var txt = new TextBox { Text = deger, Width = 360 };
            tablo.Controls.Add(new Label { Text = etiket, AutoSize = true });
            tablo.Controls.Add(txt);
            return txt;
        }

        internal async Task lokasyonlariGetir()
        {
            cs_metodDonen md = await dal.getLocationsAsync();
            if (!md.durum)
            {
                MessageBox.Show(md.deger.ToString());
                return;
            }
            cmbLokasyon.DataSource = md.deger;
            // Reselects the saved location by id, and "" when none has been saved yet.
            cmbLokasyon.SelectedValue = dalController.csParametre?.productLocationId ?? "";
        }

        /// <summary>
        /// Ayarları kaydeder ve yeniden yükler, böylece mağaza istemcisi yeni ayarlarla kurulur.
        /// </summary>
        internal async Task kaydet()
        {
            cs_metodDonen md = dal.parametreKaydetDb(new cs_parametre
            {
                shopifyStoreDomain = txtStoreDomain.Text,
                shopifyAccessToken = txtAccessToken.Text,
                graphQlVersion = txtGraphQlVersion.Text,
                productXmlLink = txtProductXmlLink.Text,
                productImageXmlLink = txtProductImageXmlLink.Text,
                // İlk kayıtta mağaza henüz bağlı değildir, lokasyon listesi boştur: lokasyon kayıttan sonra seçilir.
                productLocationId = (string)cmbLokasyon.SelectedValue ?? ""
            });
            if (md.durum) dal.parametreGetirDb();
            MessageBox.Show(md.deger.ToString());
            // Runs after the message so the combo refills from the store just configured and the
            // saved location is reselected.
            if (md.durum) await lokasyonlariGetir();
        }
    }
}
