/*
 * Drives SimplUtility end to end over manifests from the DALI and BACnet generators and over
 * hand-built manifests. Each test then reads the saved program text, or the zip archive, to check
 * what the build placed where. Each test makes its own SimplUtility, whose log callback collects
 * "level line" strings. Build always runs before SaveAs, and in the DALI case Compile and
 * CreateArchive follow the save. The failing-build test checks the single error each Build leaves.
 * The hanging-signal test reads a private field by reflection so it can add signals to a loaded
 * program before asking for concentrators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using SimplLite;
using Xunit;
using Zenvatix.Apps.ConfigToCode.SimplSupport;
using Zenvatix.Libs.SimplUtility;

/// <summary>
/// Builds through the program's own SymbolResolver on the SIMPL stand-in; the saved program text
/// shows what SIMPL holds.
/// </summary>
public class BuildTests
{
    /// <summary>
    /// Static, so it is loaded once and reused by every test below that passes it to Build or
    /// ResolveHangingSignals.
    /// </summary>
    private static readonly SymbolResolver Resolver = Support.LoadResolver();

    private static SimplUtility NewUtility(List<string> log)
    {
        // Each log entry is the level and the line joined by one space, which is why the DALI test
        // can look for an exact entry string in the list.
        return new SimplUtility((level, line) => log.Add(level + " " + line));
    }

    [Fact]
    public void BuildsSavesCompilesAndArchivesADaliProgram()
    {
        string dir = Support.NewDir();
        var generator = new DinDaliTransformer.DinDaliTransformer();
        List<TransformerArg> args = Support.DaliArgs(generator, Support.WriteDaliSite(dir));
        Manifest manifest = generator.GenerateManifest(args);
        List<string> log = new List<string>();
        SimplUtility util = NewUtility(log);
        string output = Path.Combine(dir, "out", generator.OutputFileName);

        // The calls run in this order: Initialise, then Build in memory, then SaveAs to write the
        // text at output, then Compile, then CreateArchive, whose zip is read below at the output
        // path with a .zip extension; the Build assert shows the joined GetErrors list when it
        // fails.
        Assert.True(util.Initialise());
        Assert.True(util.Build(manifest, generator.GetWorkingDirectory(args), output, Resolver), string.Join("\n", util.GetErrors()));
        Assert.True(util.SaveAs(output));
        Assert.True(util.Compile());
        Assert.True(util.CreateArchive());

        // The program file is tab-separated with nesting shown by leading spaces, so the asserts
        // match exact substrings including tabs, newlines and indentation.
        string program = File.ReadAllText(output);
        Assert.Contains("program\tname=\tprocessor=6001\tidtag=DALI-CH", program);
        Assert.Contains("device\tcode=8001\tname=Lobby\tid=0A\tlocation=", program);
        // Three of the Ethernet device's sub-devices are checked by code, name and id; the ids
        // 100, 09 and 34 are among the sub-device addresses the generator test expects.
        foreach (string subDevice in new[] { "8002\tname=DIN-DALI-2 Serial Join Console (v3)\tid=100", "8012\tname=DIN-DALI-2 Loop1 Ballast Two-Byte Command (v3)\tid=09", "8023\tname=DIN-DALI-2 Loop2 Ballast Group Raise/Lower (v3)\tid=34" })
            Assert.Contains("device\tcode=" + subDevice, program);
        Assert.Contains("pin\tcue=Execute\tsignal=[IpId_0A_Loop_1]_DD2_Execute", program);
        // The host symbol is written with its ReadyTrigger pin tied to signal 1, and its HostPort
        // parameter keeps the generator's value 33333d.
        Assert.Contains("symbol\tcode=SIMPL Home Host v1.2.umc\tcomment=\tcommented=0\tmarked=0\n    pin\tcue=ReadyTrigger\tsignal=1\n", program);
        Assert.Contains("param\tname=HostPort\tvalue=33333d", program);
        Assert.Contains("  symbol\tcode=10\tcomment=Lobby Loop 2\tcommented=0\tmarked=0\n    symbol\tcode=SIMPL Home Light v1.2.usp\tcomment=Desk", program);
        // Five light symbol lines are expected; with Desk, Lamp and Spare in loop 2, that leaves
        // two in loop 1.
        Assert.Equal(5, program.Split('\n').Count(l => l.Contains("code=SIMPL Home Light v1.2.usp")));
        Assert.Contains("    symbol\tcode=30\tcomment=Lobby Loop 1 Interface", program);
        // The compile message arrives through the log callback set up in NewUtility, hence the
        // level prefix.
        Assert.Contains("Info Program complied.", log);
        // The archive holds the dependency files and the saved site.smw; ordinal sorting puts
        // every capitalised name before site.smw.
        using (ZipArchive zip = ZipFile.OpenRead(Path.ChangeExtension(output, ".zip")))
            Assert.Equal(new[] { "SIMPL Home Host v1.2.umc", "SIMPL Home Host v1.2.ush", "SIMPL Home Host v1.2.usp", "SIMPL Home Light v1.2.ush", "SIMPL Home Light v1.2.usp", "Zenvatix.Ccd.SimplHomeHost.clz", "site.smw" },
                zip.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact]
    public void BuildsABacnetProgram()
    {
        string dir = Support.NewDir();
        BACnetTransformer generator = new BACnetTransformer();
        // The third argument is the processor name; the generator test shows an empty one is
        // rejected.
        List<TransformerArg> args = Support.Args(generator, Support.WriteBacnetSite(dir), "CP3");
        Manifest manifest = generator.GenerateManifest(args);
        // A remote host with no device list still gets its carrier.
        manifest.Devices.BACnetDevices.Add(new BACnetRemoteHostDeviceNode());
        SimplUtility util = NewUtility(new List<string>());
        string output = Path.Combine(dir, generator.OutputFileName);

        // No Initialise call comes before Build here, and Build still succeeds.
        Assert.True(util.Build(manifest, generator.GetWorkingDirectory(args), output, Resolver), string.Join("\n", util.GetErrors()));
        Assert.True(util.SaveAs(output));

        string program = File.ReadAllText(output);
        // The BACnet host goes into the processor's BACnet slot; its carriers hold the points.
        Assert.Contains("  slot\tpos=3\tfull=1\n    device\tcode=7001\tname=\tid=\tlocation=\n", program);
        Assert.Contains("param\tname=ObjectName\tvalue=Site Host", program);
        Assert.Contains("device\tcode=3051\tname=[BACnet-02]_Hall", program);
        Assert.Contains("pin\tcue=Value\tsignal=[BACnet-02]_Temp", program);
        Assert.Contains("param\tname=Units\tvalue=62", program);
        Assert.Contains("device\tcode=3049\tname=", program);
        // Two remote hosts appear, numbered 1 and 2: the one the CSV defines and the empty one
        // added above.
        Assert.Contains("device\tcode=7010\tname=Remote Host 1", program);
        Assert.Contains("device\tcode=7010\tname=Remote Host 2", program);
        Assert.Contains("device\tcode=3058\tname=", program);
        // Logic goes into a folder symbol, code 10, commented BACnet Logic; the alarm entry for
        // [BACnet-03] sits inside it, and its pin i1 uses CH1, the row's Instance value.
        Assert.Contains("  symbol\tcode=10\tcomment=BACnet Logic\tcommented=0\tmarked=0\n    symbol\tcode=20\tcomment=[BACnet-03] alarm", program);
        Assert.Contains("pin\tcue=i1\tsignal=CH1_Alarm", program);
    }

    [Fact]
    public void BuildsCresnetAndEthernetDevicesWithIncludedManifests()
    {
        string dir = Support.NewDir();
        // The smart object's CedName List.umc is also a dependency, so the file is written into
        // dir, the working directory later passed to Build.
        File.WriteAllText(Path.Combine(dir, "List.umc"), "smart object");
        // An included logic manifest's dependency in the user's macro folder.
        string userFolder = Support.NewDir();
        // The {UserMacros} token in extra.xml's dependency is expanded from this environment
        // variable, and the build copies the resolved Macro.umc into the output folder, as the
        // File.Exists assert shows.
        Environment.SetEnvironmentVariable(SmpWinLt.UserFolderVariable, userFolder);
        Directory.CreateDirectory(Path.Combine(userFolder, "Macros"));
        File.WriteAllText(Path.Combine(userFolder, "Macros", "Macro.umc"), "macro");
        // An included logic manifest whose |room| token is replaced by the Substitution given
        // where it is referenced, giving the comment "Lab macro" in the output.
        Support.WriteManifest(Path.Combine(dir, "extra.xml"), new Manifest
        {
            Dependencies = new List<string> { "{UserMacros}/Macro.umc" },
            Logic = new List<LogicNode> { new SymbolNode { SymbolName = "Macro.umc", Comment = "|room| macro" } }
        });
        // An included device manifest that supplies only the device type and a pin; the
        // referencing node adds address 2B and the room substitution, which turns |room|_Press
        // into Office_Press.
        Support.WriteManifest(Path.Combine(dir, "keypad.xml"), new Manifest
        {
            Devices = new DeviceTree { CresnetDevices = new List<CresnetDeviceTreeNode> { new CresnetDeviceNode { DeviceType = "Keypad", Connections = new List<SignalNode> { new DrivingSourceSignalNode { Cue = "Press", SignalName = "|room|_Press" } } } } }
        });
        Manifest manifest = new Manifest
        {
            ProgramInfo = new ProgramHeaderInfo { ProcessorDeviceName = "CP3", ProjectName = "Offices", Programmer = "Tester" },
            Dependencies = new List<string> { "List.umc" },
            Devices = new DeviceTree
            {
                CresnetDevices = new List<CresnetDeviceTreeNode>
                {
                    new CresnetDeviceNode
                    {
                        // The Backlight value 50% is written as given, with no suffix added.
                        DeviceType = "Keypad", Address = "1A", DeviceLocation = "Hall",
                        Parameters = new List<ParameterNode> { new ParameterNode { Name = "Backlight", Value = "50%" } },
                        DeviceExtenders = new List<SymbolNode> { new SymbolNode { SymbolName = "Digital Concentrator" }, new SymbolNode { SymbolName = "Digital Concentrator" } }
                    },
                    new ExternalCresnetDeviceNode { ExternalManifest = "keypad.xml", Address = "2B", Substitutions = new List<Substitution> { new Substitution { Pattern = "room", Value = "Office" } } }
                },
                EthernetDevices = new List<EthernetDeviceTreeNode>
                {
                    new EthernetDeviceNode
                    {
                        // The smart object is written inside the device as a List.umc symbol with
                        // its Item pin and a Smart Object ID parameter of 3d, which is the id with
                        // a d appended.
                        DeviceType = "DIN-DALI-2 (Ethernet)", Address = "0C",
                        SmartObjects = new List<CompositeEthernetDeviceNode> { new CompositeEthernetDeviceNode { SmartObjectId = "3", CedName = "List.umc", Connections = new List<SignalNode> { new DestinationSignalNode { Cue = "Item", SignalName = "Pick" } } } }
                    }
                }
            },
            Logic = new List<LogicNode>
            {
                new SymbolNode { SymbolName = "Analog Concentrator" },
                new ExternalLogicManifestNode { ExternalManifest = "extra.xml", Substitutions = new List<Substitution> { new Substitution { Pattern = "room", Value = "Lab" } } }
            }
        };
        SimplUtility util = NewUtility(new List<string>());
        // The out folder does not exist beforehand; it ends up holding both the saved program and
        // the copied Macro.umc.
        string output = Path.Combine(dir, "out", "offices.smw");

        // dir is the working directory where List.umc, extra.xml and keypad.xml are found.
        Assert.True(util.Build(manifest, dir, output, Resolver), string.Join("\n", util.GetErrors()));
        Assert.True(util.SaveAs(output));

        string program = File.ReadAllText(output);
        // The header places the programmer and project name from ProgramInfo at fixed tab
        // positions.
        Assert.Contains("header\t\t\tTester\t\tOffices\t\t - generated by Ultaloader.exe", program);
        // One extender symbol serves both extenders of the same code.
        Assert.Contains("device\tcode=9001\tname=Keypad\tid=1A\tlocation=Hall\n      symbol\tcode=9001\tcomment=\tcommented=0\tmarked=0\n        param\tname=Backlight\tvalue=50%\n        symbol\tcode=20\tcomment=\tcommented=0\tmarked=0\n  slot\tpos=2\tfull=1\n", program);
        Assert.Contains("device\tcode=9001\tname=Keypad\tid=2B\tlocation=\n      symbol\tcode=9001\tcomment=\tcommented=0\tmarked=0\n        pin\tcue=Press\tsignal=Office_Press\n", program);
        Assert.Contains("device\tcode=8001\tname=DIN-DALI-2 (Ethernet)\tid=0C", program);
        Assert.True(File.Exists(Path.Combine(dir, "out", "Macro.umc")));
        // The logic section keeps manifest order: first the Analog Concentrator, written as code
        // 21, then the included macro with its substituted comment.
        Assert.Contains("logic\n  symbol\tcode=21\tcomment=\tcommented=0\tmarked=0\n  symbol\tcode=Macro.umc\tcomment=Lab macro\t", program);
        Assert.Contains("symbol\tcode=List.umc\tcomment=\tcommented=0\tmarked=0\n          pin\tcue=Item\tsignal=Pick\n          param\tname=Smart Object ID\tvalue=3d\n", program);
    }

    [Fact]
    public void AFailingBuildReportsItsError()
    {
        SimplUtility util = NewUtility(new List<string>());
        // A processor name the resolver doesn't know makes Build fail with a single error.
        Manifest manifest = new Manifest { ProgramInfo = new ProgramHeaderInfo { ProcessorDeviceName = "NOPE" }, Logic = new List<LogicNode>() };

        Assert.False(util.Build(manifest, null, "x.smw", Resolver));
        // Errors carry the prefix (LocalError):1:, and Single shows that a failed Build leaves
        // exactly one error.
        Assert.Equal("(LocalError):1: Could not create program for processor 'NOPE' - I looked in multiple places, and couldn't find it.", util.GetErrors().Single());

        manifest.ProgramInfo.ProcessorDeviceName = "CP3";
        // Without a resolver no processor name resolves.
        Assert.False(util.Build(manifest, null, "x.smw", null));
        // GetErrors holds only the latest Build's error, so the earlier NOPE message is gone.
        Assert.Equal("(LocalError):1: Could not create program for processor 'CP3' - I looked in multiple places, and couldn't find it.", util.GetErrors().Single());
        manifest.Logic.Add(new SymbolNode { SymbolName = "Unknown" });
        // With a valid processor name, the unregistered symbol becomes the failing step; this call
        // gets a fresh folder for its output path.
        Assert.False(util.Build(manifest, null, Path.Combine(Support.NewDir(), "x.smw"), Resolver));
        Assert.Equal("(LocalError):1: Can't find a matching registered symbol for 'Unknown'", util.GetErrors().Single());
    }

    [Fact]
    public void HangingSignalsGoToConcentratorsOfEachType()
    {
        string dir = Support.NewDir();
        SimplUtility util = SimplUtilityTests.LoadProgram(dir);
        // The SmpWinLt behind the utility sits in the private field simplWindows and is read by
        // reflection so signals can be added directly.
        SmpWinLt simpl = (SmpWinLt)typeof(SimplUtility).GetField("simplWindows", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(util);
        // addSignal returns an int handle per name; the list keeps the order a, b, c, level, text.
        List<int> signals = new[] { "a", "b", "c", "level", "text" }.Select(simpl.addSignal).ToList();
        // The concentrators are placed inside the symbol resolved from address IP2, hence their
        // four-space indent in the output.
        int folder = util.ResolveSymbolHandleFromAddress("IP2");

        // The first list holds three digital handles, the second holds level and the last holds
        // text, and 2 is passed as the second argument; the result 5 matches all five signals
        // placed.
        Assert.Equal(5, util.ResolveHangingSignals(folder, 2, signals.Take(3).ToList(), new List<int> { signals[3] }, new List<int>(),
            new List<int>(), new List<int>(), new List<int> { signals[4] }, Resolver));
        Assert.True(util.SaveAs(Path.Combine(dir, "out.smw")));

        string program = File.ReadAllText(Path.Combine(dir, "out.smw"));
        // Concentrators are numbered per type with generated comments; with 2 passed, a and b fill
        // digital concentrator 1 on i1 and i2, c spills into concentrator 2, level goes to ain1
        // and text to serial output out1$.
        Assert.Contains("    symbol\tcode=20\tcomment=Digital concentrator 1\tcommented=0\tmarked=0\n      pin\tcue=i1\tsignal=a\n      pin\tcue=i2\tsignal=b\n" +
            "    symbol\tcode=20\tcomment=Digital concentrator 2\tcommented=0\tmarked=0\n      pin\tcue=i1\tsignal=c\n" +
            "    symbol\tcode=21\tcomment=Analog concentrator 1\tcommented=0\tmarked=0\n      pin\tcue=ain1\tsignal=level\n" +
            "    symbol\tcode=22\tcomment=Serial distributor 1\tcommented=0\tmarked=0\n      pin\tcue=out1$\tsignal=text\n", program);
    }
}
