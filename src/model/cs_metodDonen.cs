/*
 * Result wrapper: deger is an untyped object, so callers must cast it back.
 */
namespace xmltoShopify.model
{
    public class cs_metodDonen
    {
        public object deger { get; set; }
        public bool durum { get; set; }
        public bool isKayitVar { get; set; }
       
    }
}
