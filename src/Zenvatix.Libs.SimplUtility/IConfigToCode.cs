/*
 * Extends ITransformer with attribute, credit, demo, notice, epilogue and SaveSmw/NoCompile
 * properties, and adds a GenerateManifest overload whose demoMode defaults to true.
 */
using System.Collections.Generic;

namespace Zenvatix.Libs.SimplUtility
{
    public interface IConfigToCode : ITransformer
    {
        IDictionary<string,string> Attributes { get;}
        int CreditsConsumedOnSuccess { get; }
        bool CanDemo { get; }
        string Notice { get; }
        string Epilogue { get; }
        bool SaveSmw { get; }
        bool NoCompile { get; }
        Manifest GenerateManifest(IEnumerable<TransformerArg> args, bool demoMode = true);
    }
}
