/*
 * Sets up the test environment that every test in this assembly shares. Static field initializers
 * start a local HTTP server that serves XML feeds from the in-memory Dosyalar map, and the static
 * constructor then starts the database server and the store server on free loopback ports. The
 * static constructor also points the application's connection setting and the GRAPHQL_ENDPOINT
 * variable at those servers. Tests put feed text in with Sun and hand the returned address to the
 * code under test.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GraphQL;
using xmltoShopify.model;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace xmltoShopify.Tests
{
    /// <summary>
    /// Test ortamı: XML beslemelerini 127.0.0.1 üzerinde sunan küçük bir HttpListener, yeni bir
    /// veritabanı dosyası üzerinde SQL Server yerine geçen sunucu ve mağaza yerine geçen sunucu.
    /// </summary>
    static class Ortam
    {
        /// <summary>
        /// Maps a path, with no leading slash, to the body the XML server returns for it. It is
        /// declared before XmlAdres, so it already exists when the server thread starts reading it.
        /// It is guarded by locking on itself, because Sun writes to it from test threads while the
        /// server thread reads it.
        /// </summary>
        public static readonly Dictionary<string, string> Dosyalar = new Dictionary<string, string>();
        public static readonly string XmlAdres = XmlSunucuBaslat();
        public const string Anahtar = "test-anahtar";
        public static readonly Shopify.Store Magaza;

        static Ortam()
        {
            // Each server gets its own free port, and the database goes into a new temporary file,
            // so each run starts from an empty database.
            int port = BosPort();
            string dosya = Path.Combine(Path.GetTempPath(), "xmltoShopify-" + Guid.NewGuid() + ".db");
            SqlServer.Program.Start(dosya, port);
            // Sql below opens its connections with this same setting.
            Properties.Settings.Default["baglanti"] = "Data Source=127.0.0.1," + port + ";Initial Catalog=dalledor;User ID=sa;Password=dalledor";
            port = BosPort();
            Magaza = Shopify.Program.Start(port, Anahtar);
            // The version segment matches the graphQlVersion that MagazaAyarla saves.
            Environment.SetEnvironmentVariable("GRAPHQL_ENDPOINT", "http://127.0.0.1:" + port + "/admin/api/2025-04/graphql.json");
        }

        /// <summary>
        /// Mağaza ayarlarını veritabanına kaydeder ve program gibi yükler; mağaza istemcisi bunlarla kurulur.
        /// </summary>
        public static void MagazaAyarla(string anahtar = Anahtar, string urunXml = "", string resimXml = "")
        {
            var dal = new dalController();
            // Takes the id of the first location in the store server's list, so that list must
            // have at least one location.
            var kayit = dal.parametreKaydetDb(new cs_parametre { shopifyStoreDomain = "test", shopifyAccessToken = anahtar, graphQlVersion = "2025-04", productXmlLink = urunXml, productImageXmlLink = resimXml, productLocationId = (string)Magaza.Locations[0]["id"] });
            // Saves the settings, then reads them back, and fails unless both steps succeed.
            Assert.True(kayit.durum && dal.parametreGetirDb().durum, kayit.deger as string);
        }

        /// <summary>
        /// Bir mağaza çağrısının cevabındaki Data; çağrı başarısızsa test düşer.
        /// </summary>
        public static dynamic Veri(cs_metodDonen md)
        {
            Assert.True(md.durum, md.deger as string);
            // Only reached when durum is true, and deger is then expected to be a GraphQL
            // response.
            return ((GraphQLResponse<dynamic>)md.deger).Data;
        }

        /// <summary>
        /// Veritabanında bir komut çalıştırır ve ilk sütunun değerini verir.
        /// </summary>
        public static object Sql(string komut)
        {
            using (var baglanti = new SqlConnection(Properties.Settings.Default.baglanti))
            {
                baglanti.Open();
                // ExecuteScalar returns the first column of the first row, or null when no rows
                // come back.
                return new SqlCommand(komut, baglanti).ExecuteScalar();
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a port, and that port is released before returning.
        /// It was free when checked and has nothing listening on it afterwards.
        /// </summary>
        public static int BosPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string XmlSunucuBaslat()
        {
            string adres = "http://127.0.0.1:" + BosPort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(adres);
            listener.Start();
            // Requests are served one at a time in a loop. IsBackground keeps this thread from
            // holding the test process open.
            new Thread(() =>
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    string icerik;
                    lock (Dosyalar) Dosyalar.TryGetValue(ctx.Request.Url.AbsolutePath.TrimStart('/'), out icerik);
                    byte[] veri = Encoding.UTF8.GetBytes(icerik ?? "");
                    // An unknown path gets a 404 with an empty body.
                    ctx.Response.StatusCode = icerik == null ? 404 : 200;
                    ctx.Response.OutputStream.Write(veri, 0, veri.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return adres;
        }

        /// <summary>
        /// Bir ürün: UrunKartiID, MarkaID, UrunAdi ve her beden için bir Secenek (barkod, stok, fiyat, indirimli fiyat).
        /// </summary>
        public static string Urun(int id, int marka, string ad, params (string beden, string barkod, int stok, string fiyat, string indirimli)[] secenekler)
        {
            // VaryasyonID is id*10 plus the option's index; for id 1, the second option gets 11.
            // Every option shares StokKodu SK-{id}, and the Beden attribute and text both hold the
            // size.
            return $"<Urun><Aktif>true</Aktif><UrunKartiID>{id}</UrunKartiID><UrunAdi>{ad}</UrunAdi><Aciklama>&lt;p&gt;{ad}&lt;/p&gt;</Aciklama>" +
                $"<MarkaID>{marka}</MarkaID><KategoriID>7</KategoriID><UrunSecenek>" +
                string.Concat(secenekler.Select((s, i) =>
                    $"<Secenek><Aktif>true</Aktif><VaryasyonID>{id * 10 + i}</VaryasyonID><StokKodu>SK-{id}</StokKodu><Barkod>{s.barkod}</Barkod>" +
                    $"<StokAdedi>{s.stok}</StokAdedi><SatisFiyati>{s.fiyat}</SatisFiyati><IndirimliFiyat>{s.indirimli}</IndirimliFiyat><KDVDahil>true</KDVDahil>" +
                    $"<KdvOrani>20</KdvOrani><ParaBirimi>TL</ParaBirimi><Desi>1.5</Desi><EkSecenekOzellik><Ozellik Tanim=\"Beden\" Deger=\"{s.beden}\">{s.beden}</Ozellik></EkSecenekOzellik></Secenek>")) +
                "</UrunSecenek></Urun>";
        }

        public static string Besleme(params string[] urunler) => "<Root><Urunler>" + string.Concat(urunler) + "</Urunler></Root>";

        /// <summary>
        /// Dosyayı sunucuya koyar ve adresini verir.
        /// </summary>
        public static string Sun(string ad, string icerik)
        {
            // Writing the same name again replaces the earlier content.
            lock (Dosyalar) Dosyalar[ad] = icerik;
            return XmlAdres + ad;
        }
    }
}
