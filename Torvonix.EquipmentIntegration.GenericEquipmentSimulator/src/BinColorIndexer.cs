using System.Collections.Generic;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// An indexer class which allows binning by colors
    /// </summary>
    public class BinColorIndexer
    {
        /// <summary>
        /// The private dictonary containing the underlying indexed colors
        /// </summary>
        private Dictionary<char, BinColor> _Colors = new Dictionary<char, BinColor>();
        /// <summary>
        /// The indexer
        /// </summary>
        /// <param name="bin">The bin you want a color on</param>
        /// <returns>The bincolor referenced</returns>
        public BinColor this[char bin]
        {
            get
            {
                // An unknown bin gets a new white BinColor on its first lookup, so the getter
                // never throws. Every lookup of the same char returns the same object, and entries
                // are never removed.
                if (!_Colors.ContainsKey(bin))
                {
                    _Colors.Add(bin, new BinColor(bin));
                }
                return _Colors[bin];
            }
        }
    }
}
