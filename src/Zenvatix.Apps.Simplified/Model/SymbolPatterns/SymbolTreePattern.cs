namespace Zenvatix.Apps.Simplified.Model.SymbolPatterns
{
    /// <summary>
    /// A branch of the symbol library's tree, which symbols name by its code.
    /// </summary>
    public class SymbolTreePattern
    {
        public string SymbolName { get; set; }
        public int SymbolCode { get; set; }
        public int SymbolIcon { get; set; }
    }
}
