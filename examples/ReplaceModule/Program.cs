/*
 * Replaces one module with another across a SIMPL program, starting from the symbol resolved for
 * "IP", then purges commented symbols and saves back to the same path. Errors are printed
 * afterwards and CleanUp runs before the exit code is chosen.
 */
using System;
using System.IO;
using Zenvatix.Libs.SimplUtility;

/// <summary>
/// Replaces one module with another across a SIMPL program, purges commented symbols and saves it.
/// Usage: ReplaceModule.exe PROGRAM OLD_MODULE NEW_MODULE
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("Usage: ReplaceModule.exe PROGRAM OLD_MODULE NEW_MODULE");
            // Exit code 2 means wrong usage, 1 means SimplUtility reported errors, and 0 means
            // success.
            return 2;
        }
        string programFile = Path.GetFullPath(args[0]);
        SimplUtility simpl = new SimplUtility((level, line) => Console.WriteLine("{0}: {1}", level, line));
        // Load runs only when Initialise succeeds, and a failure in either step skips the edits
        // and the save.
        if (simpl.Initialise() && simpl.Load(programFile))
        {
            int root = simpl.ResolveSymbolHandleFromAddress("IP");
            Console.WriteLine("Replaced {0} symbols.", simpl.SearchAndReplaceModule(root, args[1], args[2], null, null, null, true, true, null));
            Console.WriteLine("Purged {0} commented symbols.", simpl.PurgeCommentedSymbols(root));
            simpl.SaveAs(programFile);
        }
        foreach (string error in simpl.GetErrors())
            Console.WriteLine(error);
        // CleanUp runs on every path past the usage check, before HasErrors decides the exit code.
        simpl.CleanUp();
        return simpl.HasErrors ? 1 : 0;
    }
}
