/*
 * Holds a location id and a name as unvalidated strings.
 */
namespace xmltoShopify.model
{
    public class cs_location
    {
        public string locationId { get; set; }
        public string name { get; set; }
    }
}
