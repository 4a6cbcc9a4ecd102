using System;

namespace Zenvatix.Apps.Simplified.Model.SymbolPatterns
{
    /// <summary>
    /// One named input, output or parameter of a symbol, with the signal types it takes.
    /// </summary>
    public class SymbolPatternCue
    {
        [Flags]
        public enum CueType
        {
            None = 0,
            Digital = 1,
            Analog = 2,
            Serial = 4
        }

        public string Name { get; set; }

        public CueType Type { get; set; }

        /// <summary>
        /// Reads a sigtype value such as "D", "A,S" or "Digital|Serial": each part names a type by
        /// its first letter, ignoring case; unknown parts add nothing.
        /// </summary>
        public static CueType GetCueTypeFromString(string value)
        {
            CueType type = CueType.None;
            foreach (string part in value.Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                switch (char.ToLowerInvariant(part[0]))
                {
                    case 'd':
                        type |= CueType.Digital;
                        break;
                    case 'a':
                        type |= CueType.Analog;
                        break;
                    case 's':
                        type |= CueType.Serial;
                        break;
                }
            }
            return type;
        }
    }
}
