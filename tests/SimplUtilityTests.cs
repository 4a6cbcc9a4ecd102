/*
 * Exercises SimplUtility directly on a small program text written to a fresh temp folder: module
 * replacement, purging commented symbols, saving, symbol addressing and the error list. In the
 * Program text, each line is tab-separated and its leading spaces give its depth, so the folder
 * symbol with code 10 holds the second module and the commented symbol. LoadProgram writes the
 * program and both module files into the same folder, then loads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zenvatix.Libs.SimplUtility;

public class SimplUtilityTests
{
    /// <summary>
    /// There are two top-level symbols, a module and a folder; the folder holds a second copy of
    /// the module and one symbol marked commented=1.
    /// </summary>
    private const string Program =
        "SIMPL program (stand-in text)\n" +
        "program\tname=Plant\tprocessor=6001\tidtag=\n" +
        "control system\ncresnet\nethernet\nlogic\n" +
        "  symbol\tcode=Old Module.umc\tcomment=First\tcommented=0\tmarked=0\n" +
        "    pin\tcue=Power\tsignal=Power_On\n" +
        "    param\tname=Delay\tvalue=5s\n" +
        "  symbol\tcode=10\tcomment=Folder\tcommented=0\tmarked=0\n" +
        "    symbol\tcode=Old Module.umc\tcomment=Second\tcommented=0\tmarked=0\n" +
        "      pin\tcue=Power\tsignal=Power_Off\n" +
        "    symbol\tcode=103\tcomment=Gone\tcommented=1\tmarked=0\n";

    /// <summary>Writes the program beside the two module files and loads it.</summary>
    internal static SimplUtility LoadProgram(string dir, List<string> log = null)
    {
        File.WriteAllText(Path.Combine(dir, "plant.smw"), Program);
        File.WriteAllText(Path.Combine(dir, "Old Module.umc"), "old");
        File.WriteAllText(Path.Combine(dir, "New Module.umc"), "new");
        // The callback receives a level and a line; only the line is kept, and nothing is kept
        // when log is null.
        SimplUtility util = new SimplUtility((level, line) => log?.Add(line));
        Assert.True(util.Load(Path.Combine(dir, "plant.smw")));
        return util;
    }

    [Fact]
    public void EditsALoadedProgram()
    {
        string dir = Support.NewDir();
        SimplUtility util = LoadProgram(dir);
        // "IP" with no position resolves to the implied program root.
        int root = util.ResolveSymbolHandleFromAddress("IP");

        // Both copies of Old Module are replaced, the top-level one and the one inside the folder,
        // so the count is 2.
        Assert.Equal(2, util.SearchAndReplaceModule(root, "Old Module.umc", "New Module.umc", null, null, null, true, true, null));
        // Only the symbol with commented=1, "Gone", is removed.
        Assert.Equal(1, util.PurgeCommentedSymbols(root));
        Assert.True(util.SaveAs(Path.Combine(dir, "edited.smw")));

        string saved = File.ReadAllText(Path.Combine(dir, "edited.smw"));
        Assert.DoesNotContain("Old Module.umc", saved);
        Assert.DoesNotContain("Gone", saved);
        // The replacement clears the comment ("First" is gone) but keeps the pin and the
        // parameter.
        Assert.Contains("  symbol\tcode=New Module.umc\tcomment=\tcommented=0\tmarked=0\n    pin\tcue=Power\tsignal=Power_On\n    param\tname=Delay\tvalue=5s\n", saved);
        Assert.Contains("  symbol\tcode=10\tcomment=Folder\tcommented=0\tmarked=0\n    symbol\tcode=New Module.umc\tcomment=\tcommented=0\tmarked=0\n      pin\tcue=Power\tsignal=Power_Off\n", saved);
        Assert.True(util.RefreshProjectDirectory(dir));
        Assert.False(util.HasErrors);
    }

    [Fact]
    public void SymbolAddressesAreChildPositionsUnderTheImpliedProgram()
    {
        SimplUtility util = LoadProgram(Support.NewDir());

        // IP1 is the first top-level child and ip2.1 is the first child of the second one; the
        // lowercase prefix is accepted.
        Assert.NotEqual(util.ResolveSymbolHandleFromAddress("IP1"), util.ResolveSymbolHandleFromAddress("ip2.1"));
        // There are only two top-level symbols, so position 3 is out of range; a non-numeric part
        // or a prefix other than IP is rejected as an argument error.
        Assert.Throws<ArgumentOutOfRangeException>(() => util.ResolveSymbolHandleFromAddress("IP3"));
        Assert.Throws<ArgumentException>(() => util.ResolveSymbolHandleFromAddress("IP1.x"));
        Assert.Throws<ArgumentException>(() => util.ResolveSymbolHandleFromAddress("XP1"));
        // A missing program file throws instead of making Load return false.
        Assert.Throws<FileNotFoundException>(() => util.Load(Path.Combine(Support.NewDir(), "none.smw")));
    }

    [Fact]
    public void ReportsSimplErrorsThenLocalErrors()
    {
        List<string> log = new List<string>();
        SimplUtility util = new SimplUtility((level, line) => log.Add(level + " " + line));
        // With nothing logged, GetErrors returns one placeholder line instead of an empty list.
        Assert.Equal(new[] { "There are no errors in the output logs." }, util.GetErrors());
        Assert.False(util.HasMessages);

        Assert.False(util.RefreshProjectDirectory(Path.Combine(Support.NewDir(), "none")));
        Assert.False(util.AddLogic(new Manifest(), 0, null, null, null));

        List<string> errors = util.GetErrors();
        // Entries read "(Severity):n: message", where n is the entry's position, as the
        // renumbering after CleanUp shows.
        Assert.StartsWith("(Error):1: 112:The folder ", errors[0]);
        Assert.Equal("(LocalError):2: Invalid parent slot has been passed in, cannot be zero.", errors[1]);
        Assert.True(util.HasErrors);
        Assert.Equal(2, util.MessageCount);
        util.ReportSimplMessages("Report {0}", 1);
        // The report writes its formatted header and a format line at Info, then the engine error
        // at its own level; these are the last three log lines.
        Assert.Equal(new[] { "Info Report 1", "Info Elements are returned as (Severity)Library:Error Message.", "Error " + errors[0] }, log.Skip(log.Count - 3));
        // Without a log delegate the report goes nowhere.
        new SimplUtility(null).ReportSimplMessages("Report");
        // Archiving fails because no program is loaded.
        Assert.False(util.CreateArchive());
        Assert.True(util.CleanUp());
        // CleanUp removes the engine error and keeps the local one, which moves from position 2 to
        // position 1.
        Assert.Equal(new[] { errors[1].Replace(":2:", ":1:") }, util.GetErrors());
    }
}
