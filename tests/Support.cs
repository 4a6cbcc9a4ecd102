/*
 * Helpers shared by the test classes: fresh temp folders, site files for the DALI and BACnet
 * generators, generator argument lists and the loaded libraries. The assembly attribute turns off
 * parallel test runs, so tests that set the process working directory, use the clipboard or close
 * every open form never run at the same time. Every path returned to a generator goes through Win.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Zenvatix.Apps.ConfigToCode.SimplSupport;
using Zenvatix.Libs.SimplUtility;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Files the tests write: a DIN-DALI-2 site, a BACnet site, and the loaded SIMPL libraries.
/// Paths handed to the generators use backslashes, as the generators join paths with them.
/// </summary>
static class Support
{
    public static string NewDir()
    {
        // The "N" format gives a GUID without dashes, so each call gets its own folder; nothing
        // here deletes it.
        string dir = Path.Combine(Path.GetTempPath(), "c2c-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Only forward slashes are changed; the paths built here already use the platform separator.
    /// </summary>
    public static string Win(string path) { return path.Replace('/', '\\'); }

    public const string DaliHeadings = "DALI Device IP ID,DALI Loop Number,DALI Group Number,Minimum CCT,Maximum CCT,CCT Recall,Fade Rate,Friendly Name";

    /// <summary>
    /// Each row fills only one level's cells: the device IP ID row, then each loop row followed by
    /// its group rows; the first loop row also sets CCT recall 2 and fade rate 10.
    /// </summary>
    public static readonly string[] DaliRows =
    {
        "0A,,,,,,,Lobby",
        ",1,,,,2,10,",
        ",,0,2700,6500,,,Ceiling",
        ",,1,,,,,Wall",
        ",2,,,,,,",
        ",,3,,,,,Desk",
        ",,4,,,,,Lamp",
        ",,5,,,,,Spare",
    };

    /// <summary>
    /// These are the module files packed under SimplHome/ in the zip that the DALI generator takes.
    /// </summary>
    public static readonly string[] SimplHomeFiles =
    {
        "Zenvatix.Ccd.SimplHomeHost.clz", "SIMPL Home Host v1.2.usp", "SIMPL Home Host v1.2.ush",
        "SIMPL Home Host v1.2.umc", "SIMPL Home Light v1.2.usp", "SIMPL Home Light v1.2.ush",
    };

    /// <summary>Writes site.csv and SimplHome.zip into dir, returning their paths.</summary>
    public static Tuple<string, string> WriteDaliSite(string dir, IEnumerable<string> rows = null, IEnumerable<string> zipFiles = null)
    {
        string csv = Path.Combine(dir, "site.csv");
        // The headings go first, followed by the given rows, or DaliRows when none are given.
        File.WriteAllLines(csv, new[] { DaliHeadings }.Concat(rows ?? DaliRows));
        string zip = Path.Combine(dir, "SimplHome.zip");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (string name in zipFiles ?? SimplHomeFiles)
            {
                // Each entry's text is "module " followed by its own name, so the entry holds
                // something that can be told apart.
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("SimplHome/" + name).Open()))
                    writer.Write("module " + name);
            }
        }
        // Both paths go through Win before being returned.
        return Tuple.Create(Win(csv), Win(zip));
    }

    public static List<TransformerArg> Args(ITransformer generator, params object[] valuesById)
    {
        List<TransformerArg> args = generator.ArgDescriptors.ToList();
        foreach (TransformerArg arg in args)
            arg.ArgValue = valuesById[arg.Id];
        return args;
    }

    /// <summary>DIN-DALI-2 arguments by id: processor, CSV, port, zip.</summary>
    public static List<TransformerArg> DaliArgs(DinDaliTransformer.DinDaliTransformer generator, Tuple<string, string> site, string processor = "CP3")
    {
        // Values by Id are processor, CSV path, the port "33333" and zip path, which differs from
        // the order the view shows them in.
        return Args(generator, processor, site.Item1, "33333", site.Item2);
    }

    /// <summary>The last row ends at its last filled cell, as spreadsheets may write it.</summary>
    public const string BacnetCsv =
        "DataType,ID,Name,Units,Omit,Instance,DeviceManifest,LogicManifest,Substitutions\n" +
        "hosted,100,Site Host,,,,,,\n" +
        "ai,1,Zone Temp,62,,,template.xml,,room=Hall\n" +
        "bi,2,Door,,,,,logic.xml,\n" +
        "bv,3,Skipped,,x,,,logic.xml,\n" +
        "remote,200,Chiller,,,,,,\n" +
        "ao,4,Setpoint,,,CH1,,logic.xml,\n" +
        "mo,5,Mode\n";

    /// <summary>Writes site.csv with its device template and logic manifest into dir.</summary>
    public static string WriteBacnetSite(string dir)
    {
        // The ai row names template.xml as its device manifest, while the bi, bv and ao rows name
        // logic.xml as their logic manifest.
        File.WriteAllText(Path.Combine(dir, "site.csv"), BacnetCsv);
        WriteManifest(Path.Combine(dir, "template.xml"), new Manifest
        {
            Devices = new DeviceTree
            {
                BACnetDevices = new List<BACnetDeviceTreeNode>
                {
                    new BACnetHostDeviceNode
                    {
                        Devices = new List<BACnetDeviceTreeNode>
                        {
                            new BACnetHostedDeviceNode
                            {
                                DeviceCode = 3051,
                                DeviceName = "%bacnetDevice%_%room%",
                                Connections = new List<SignalNode> { new DrivingSourceSignalNode { Cue = "Value", SignalName = "%bacnetDevice%_Temp" } },
                                Parameters = new List<ParameterNode> { new ParameterNode { Name = "Units", Value = "0" } }
                            }
                        }
                    }
                }
            }
        });
        WriteManifest(Path.Combine(dir, "logic.xml"), new Manifest
        {
            Logic = new List<LogicNode>
            {
                new SymbolNode
                {
                    SymbolName = "Digital Concentrator",
                    Comment = "|bacnetDevice| alarm",
                    Connections = new List<SignalNode> { new DestinationSignalNode { Cue = "i1", SignalName = "|bacnetDevice|_Alarm" } }
                }
            }
        });
        return Win(Path.Combine(dir, "site.csv"));
    }

    public static void WriteManifest(string path, Manifest manifest)
    {
        // File.Create overwrites any existing file, and the manifest is written as XML by
        // XmlSerializer.
        using (FileStream stream = File.Create(path))
            new System.Xml.Serialization.XmlSerializer(typeof(Manifest)).Serialize(stream, manifest);
    }

    /// <summary>
    /// Data files are read from a Data folder under the test output folder.
    /// </summary>
    public static string DataFile(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name); }

    /// <summary>Loads the shipped libraries through SymbolResolver, with each status line it reports.</summary>
    public static SymbolResolver LoadResolver(List<string> statuses = null, string symbols = null)
    {
        statuses = statuses ?? new List<string>();
        // The callbacks lock the list because the statuses may arrive from other threads while the
        // test thread polls it.
        SymbolResolver resolver = new SymbolResolver((ok, msg) => { lock (statuses) statuses.Add("sym " + ok + " " + msg); },
            (ok, msg) => { lock (statuses) statuses.Add("dev " + ok + " " + msg); }, symbols ?? DataFile("Symbols.tio"), DataFile("Devices.tio"));
        // The wait ends once both statuses are in, or after 20 seconds, when the resolver is
        // returned anyway.
        SpinWait.SpinUntil(() => { lock (statuses) return statuses.Count == 2; }, 20000);
        return resolver;
    }
}
