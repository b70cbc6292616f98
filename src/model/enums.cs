/*
 * Static lookup tables: enumMarka maps an int id to a name and has one entry, and enumKategori
 * maps the keys XS through 3XL to 100 through 107.
 */
using System.Collections.Generic;

namespace xmltoShopify.model
{
    public class enums
    {
        public static Dictionary<int, string> enumMarka = new Dictionary<int, string>
            {
               {1,"Salomon" }
              
            };

        /// <summary>
        /// The keys use default case-sensitive comparison, so "xl" matches nothing, and indexing
        /// with a missing key throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, int> enumKategori = new Dictionary<string, int>
            {
               {"XS",100 },
                {"S",101 },
                {"M",102 },
                {"L",103 },
                {"XL",104 },
                {"XXL",105 },
                {"2XL",106 },
                {"3XL",107 }
              
            };
    }
}
