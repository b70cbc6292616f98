-- xmltoShopify veritabanı: parametreler (tek satır) ve aktarılan ürün bedenleri.
create table dalledor_shopify_parametre (
    shopifyStoreDomain nvarchar(200),
    shopifyAccessToken nvarchar(200),
    graphQlVersion nvarchar(20),
    productXmlLink nvarchar(500),
    productImageXmlLink nvarchar(500),
    productLocationId nvarchar(200)
);

-- Parametrelerin tek satırı; parametreKaydetDb onu WHERE olmadan günceller.
insert into dalledor_shopify_parametre values ('', '', '', '', '', '');

-- Sütun sırası, dalledor_shopify_urun_kaydetGuncelle'nin sütun listesiz insert'indeki sıradır.
create table dalledor_shopify_urun (
    urunId nvarchar(50),
    marka nvarchar(100),
    urunKodu nvarchar(100),
    urunAciklama nvarchar(max),
    renkKodu nvarchar(50),
    renkAciklama nvarchar(100),
    bedenKodu nvarchar(50),
    urunDetayAciklama nvarchar(max),
    varyantId nvarchar(50),
    barkod nvarchar(100),
    satisFiyati float,
    indirimliSatisFiyati float,
    kdvOrani float,
    paraBirimi nvarchar(10),
    desi float,
    envanter float,
    shopifyUrunId nvarchar(200),
    shopifyVaryantId nvarchar(200),
    kayitTarihi datetime,
    guncellemeTarihi datetime
);
