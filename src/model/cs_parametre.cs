/*
 * Six string settings for Shopify access and two XML feed links; nothing here validates them or
 * supplies defaults.
 */
namespace xmltoShopify.model
{
    public class cs_parametre
    {
        public string shopifyStoreDomain { get; set; }
        public string shopifyAccessToken { get; set; }
        public string graphQlVersion { get; set; }
        public string productXmlLink { get; set; }
        public string productImageXmlLink { get; set; }
        public string productLocationId { get; set; }
    }
}
