using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenvatix.Apps.Simplified.Model.SymbolPatterns
{
    /// <summary>
    /// Library of symbol patterns and symbol trees, each keyed by its code.
    /// </summary>
    public class SymbolPatternLibrary
    {
        public Dictionary<int, SymbolPattern> Symbols { get; } = new Dictionary<int, SymbolPattern>();

        public Dictionary<int, SymbolTreePattern> SymbolTreeLib { get; } = new Dictionary<int, SymbolTreePattern>();

        /// <summary>
        /// Number of symbol patterns stored in library
        /// </summary>
        public int Count
        {
            get { return Symbols.Count; }
        }

        /// <summary>
        /// Matches the full name, ignoring case; null when nothing matches.
        /// </summary>
        public SymbolPattern FindSymbolByName(string name)
        {
            return Symbols.Values.FirstOrDefault(s => string.Equals(s.SymbolName, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
