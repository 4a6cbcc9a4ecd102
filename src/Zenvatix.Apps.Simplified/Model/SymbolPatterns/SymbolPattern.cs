using System.Collections.Generic;

namespace Zenvatix.Apps.Simplified.Model.SymbolPatterns
{
    /// <summary>
    /// A library symbol: its name, code and its input, output and parameter blocks. A block is
    /// addressed by a 0-based index and holds cues addressed by their number as written.
    /// </summary>
    public class SymbolPattern
    {
        public class CueBlock
        {
            public SortedDictionary<int, SymbolPatternCue> Cues { get; } = new SortedDictionary<int, SymbolPatternCue>();
            public int MinCount { get; set; }
            public int MaxCount { get; set; }
            public int LayoutOffset { get; set; }
            public int JoinOffset { get; set; }
        }

        public string SymbolName { get; set; }
        public int SymbolCode { get; set; }
        public string Hint { get; set; }
        public int SymbolTree { get; set; }
        public bool SymJamNonExclusive { get; set; }

        public List<CueBlock> InputBlocks { get; } = new List<CueBlock>();
        public List<CueBlock> OutputBlocks { get; } = new List<CueBlock>();
        public List<CueBlock> ParameterBlocks { get; } = new List<CueBlock>();

        /// <summary>
        /// Adds the cue, making its block (and any block before it) when needed.
        /// </summary>
        public void AddCue(List<CueBlock> blocks, int index1, int index2, string name)
        {
            while (blocks.Count <= index1)
                blocks.Add(new CueBlock());
            blocks[index1].Cues[index2] = new SymbolPatternCue { Name = name };
        }

        // The setters address a block or cue that AddCue made; any other throws.
        public void SetCueType(List<CueBlock> blocks, int index1, int index2, SymbolPatternCue.CueType type) { blocks[index1].Cues[index2].Type = type; }
        public void SetCueMin(List<CueBlock> blocks, int index1, int count) { blocks[index1].MinCount = count; }
        public void SetCueMax(List<CueBlock> blocks, int index1, int count) { blocks[index1].MaxCount = count; }
        public void SetCueLayoutOffset(List<CueBlock> blocks, int index1, int offset) { blocks[index1].LayoutOffset = offset; }
        public void SetCueJoinOffset(List<CueBlock> blocks, int index1, int offset) { blocks[index1].JoinOffset = offset; }

        /// <summary>
        /// Finalises the symbol: a block whose counts no line gave holds exactly its cues, and a
        /// maximum below the minimum is raised to it.
        /// </summary>
        public void CompleteSymbol()
        {
            foreach (List<CueBlock> blocks in new[] { InputBlocks, OutputBlocks, ParameterBlocks })
            {
                foreach (CueBlock block in blocks)
                {
                    if (block.MinCount == 0 && block.MaxCount == 0)
                        block.MinCount = block.MaxCount = block.Cues.Count;
                    if (block.MaxCount < block.MinCount)
                        block.MaxCount = block.MinCount;
                }
            }
        }
    }
}
