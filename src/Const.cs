/*
 * Maps the integer region codes 0 to 21 to country or region display names through one public
 * static dictionary shared by the whole program.
 */
using System.Collections.Generic;

namespace AlnoVia
{
    public class Const
    {
        public Const() { }

        /// <summary>
        /// The keys run 0 to 21 with no gaps; indexing with any other code throws
        /// KeyNotFoundException, and because the field is public and mutable, entries can be
        /// changed at run time.
        /// </summary>
        public static Dictionary<int, string> KeyValue_RegionCountry = new Dictionary<int, string>() {
            {0, "South Korea"},
            {1, "Europe" },
            {2, "North America" },
            {3, "China" },
            {4, "Taiwan" },
            {5, "Brazil" },
            {6, "Malaysia" },
            {7, "Hong Kong" },
            {8, "Japan 1W" },
            {9, "Japan 250mW" },
            {10, "India" },
            {11, "Indonesia" },
            {12, "Japan125mW"},
            {13, "Israel" },
            {14, "Australia" },
            {15, "Newzealand" },
            {16, "Philippines" },
            {17, "Singapore"},
            {18, "Thailand" },
            {19, "Uruguay" },
            {20, "Vietnam" },
            {21, "SouthAfrica" },
        };
    }
}
