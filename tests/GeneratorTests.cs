/*
 * Checks what the BACnet and DALI generators put into a Manifest from site files written by
 * Support, and what each reports for bad input. It also round-trips a manifest holding every node
 * kind through XmlSerializer. Each generator is run through GenerateManifest with an argument list
 * built by Support. A failure shows as a null manifest with one ErrorLog entry, while success
 * leaves HasErrors false. The DALI demo-mode call goes through the IConfigToCode interface with an
 * extra flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;
using Zenvatix.Libs.SimplUtility;

public class GeneratorTests
{
    [Fact]
    public void BacnetCsvBecomesHostsPointsAndLogic()
    {
        string dir = Support.NewDir();
        string csv = Support.WriteBacnetSite(dir);
        BACnetTransformer generator = new BACnetTransformer();

        // The arguments carry the CSV path and CP3 as the processor name.
        Manifest manifest = generator.GenerateManifest(Support.Args(generator, csv, "CP3"));

        Assert.False(generator.HasErrors, string.Join("\n", generator.ErrorLog));
        Assert.Equal("CP3", manifest.ProgramInfo.ProcessorDeviceName);
        // The remote host is listed at its heading; the host is added last.
        BACnetRemoteHostDeviceNode remote = Assert.IsType<BACnetRemoteHostDeviceNode>(manifest.Devices.BACnetDevices[0]);
        BACnetHostDeviceNode host = Assert.IsType<BACnetHostDeviceNode>(manifest.Devices.BACnetDevices[1]);
        // Host parameters come out in this order: the name Site Host, then 100.
        Assert.Equal(new[] { "Site Host", "100" }, host.Parameters.Select(p => p.Value));
        // Hosted points stay under the host and remote points under the remote host, each list in
        // the order shown.
        Assert.Equal(new int?[] { 3051, 3049 }, host.Devices.Select(d => d.DeviceCode));
        Assert.Equal(new int?[] { 3058, 3060 }, remote.Devices.Select(d => d.DeviceCode));
        // The template's %pattern%s take the row's id and substitutions; the CSV's Units wins.
        BACnetDeviceTreeNode zone = host.Devices[0];
        Assert.Equal("[BACnet-02]_Hall", zone.DeviceName);
        Assert.Equal("[BACnet-02]_Temp", zone.Connections.Single().SignalName);
        Assert.Equal("62", zone.Parameters.Single(p => p.Name == "Units").Value);
        // The omitted row adds no logic; the Instance column names the device.
        SubSystemNode logic = Assert.IsType<SubSystemNode>(manifest.Logic.Single());
        // The single logic folder holds two included logic manifests, whose first substitution
        // values are [BACnet-03] and CH1.
        Assert.Equal(new[] { "[BACnet-03]", "CH1" }, logic.Children.Cast<ExternalLogicManifestNode>().Select(r => r.Substitutions[0].Value));
        // The output name site.smw and the working directory, the CSV's folder, are what the build
        // test passes on to Build and SaveAs.
        Assert.Equal("site.smw", generator.OutputFileName);
        Assert.Equal(dir, generator.GetWorkingDirectory(Support.Args(generator, csv, "CP3")));
        // A fresh transformer's first argument already holds the CSV path used above, so the last
        // path carries over to new instances.
        Assert.Equal(csv, new BACnetTransformer().ArgDescriptors.First().ArgValue);
    }

    [Fact]
    public void BacnetReportsAMissingHeadingFileOrProcessor()
    {
        string dir = Support.NewDir();
        string csv = Path.Combine(dir, "bad.csv");
        // The CSV has DataType and ID headings but no Name heading.
        File.WriteAllText(csv, "DataType,ID\nhosted,1\n");
        BACnetTransformer generator = new BACnetTransformer();

        // Each failing call returns null and leaves only its own error in ErrorLog, as Single
        // requires.
        Assert.Null(generator.GenerateManifest(Support.Args(generator, csv, "CP3")));
        Assert.Contains("'Name'", generator.ErrorLog.Single());

        // With an empty processor name, only the processor error is logged, although the headings
        // are still wrong.
        Assert.Null(generator.GenerateManifest(Support.Args(generator, csv, "")));
        Assert.Equal("The processor name is missing.", generator.ErrorLog.Single());

        // A path to a file that was never written gives the missing-file error.
        Assert.Null(generator.GenerateManifest(Support.Args(generator, Path.Combine(dir, "none.csv"), "CP3")));
        Assert.StartsWith("The BACnet CSV file doesn't exist", generator.ErrorLog.Single());
    }

    [Fact]
    public void DaliCsvAndZipBecomeDevicesLoopsAndLights()
    {
        string dir = Support.NewDir();
        var site = Support.WriteDaliSite(dir);
        var generator = new DinDaliTransformer.DinDaliTransformer();

        Manifest manifest = generator.GenerateManifest(Support.DaliArgs(generator, site));

        Assert.False(generator.HasErrors, string.Join("\n", generator.ErrorLog));
        // The SIMPL Home files are extracted beside the CSV, the clz first.
        Assert.Equal(Support.SimplHomeFiles, manifest.Dependencies.Select(Path.GetFileName));
        Assert.All(manifest.Dependencies, f => Assert.True(File.Exists(Path.Combine(dir, Path.GetFileName(f)))));
        SymbolNode hostSymbol = Assert.IsType<SymbolNode>(manifest.Logic[0]);
        Assert.Equal("SIMPL Home Host v1.2.umc", hostSymbol.SymbolName);
        // The host port is 33333 with a d appended, the same suffix the other numeric parameters
        // here carry.
        Assert.Equal("33333d", hostSymbol.Parameters.Single(p => p.Name == "HostPort").Value);
        EthernetDeviceNode device = Assert.IsType<EthernetDeviceNode>(manifest.Devices.EthernetDevices.Single());
        Assert.Equal("Lobby", device.DeviceName);
        Assert.Equal("0A", device.Address);
        // The Ethernet device at 0A holds seven sub-devices, addressed in this order.
        Assert.Equal(new[] { "100", "02", "09", "04", "32", "39", "34" }, device.SubDevices.Select(d => d.Address));
        List<SubSystemNode> loops = manifest.Logic.OfType<SubSystemNode>().ToList();
        Assert.Equal(new[] { "Lobby Loop 1", "Lobby Loop 2" }, loops.Select(l => l.Comment));
        // Loop 2 holds its three lights by name, with its interface symbol last.
        Assert.Equal(new[] { "Desk", "Lamp", "Spare", "Lobby Loop 2 Interface" }, loops[1].Children.Select(c => c.Comment));
        // Unique ids: IP ID << 5 | loop - 1 << 4 | group.
        SymbolNode ceiling = (SymbolNode)loops[0].Children[0];
        // Trace: IP ID 0A is 10, and 10 << 5 is 320; loop 1 gives (1 - 1) << 4 = 0, so with group
        // 0 the ceiling's id is 320, written with the d suffix.
        Assert.Equal("320d", ceiling.Parameters.Single(p => p.Name == "UniqueId").Value);
        Assert.Equal("2d", ceiling.Parameters.Single(p => p.Name == "LightType").Value);
        // Loop 2's first light: 320 + ((2 - 1) << 4) = 336, and group 3 makes 339.
        Assert.Equal("339d", ((SymbolNode)loops[1].Children[0]).Parameters.Single(p => p.Name == "UniqueId").Value);
        SymbolNode loop1Interface = (SymbolNode)loops[0].Children.Last();
        // The loop 1 interface is the last child of its folder and carries CCT_Recall and a
        // MinCCT_0 connection.
        Assert.Equal("2d", loop1Interface.Parameters.Single(p => p.Name == "CCT_Recall").Value);
        Assert.Contains(loop1Interface.Connections, c => c.Cue == "MinCCT_0");
        // As with the BACnet transformer, a new instance's first argument holds the CSV path just
        // used.
        Assert.Equal(site.Item1, new DinDaliTransformer.DinDaliTransformer().ArgDescriptors.First().ArgValue);

        // A column beyond the eight headings is ignored.
        File.WriteAllLines(Path.Combine(dir, "site.csv"), new[] { Support.DaliHeadings + ",Notes" }.Concat(Support.DaliRows.Select(r => r + ",x")));
        // The same generator instance is reused with the rewritten CSV, where every row gains a
        // ninth value x; both loop folders still result.
        manifest = generator.GenerateManifest(Support.DaliArgs(generator, site));
        Assert.False(generator.HasErrors, string.Join("\n", generator.ErrorLog));
        Assert.Equal(2, manifest.Logic.OfType<SubSystemNode>().Count());
    }

    [Fact]
    public void DaliDemoModeStopsAfterFourGroups()
    {
        var site = Support.WriteDaliSite(Support.NewDir());
        var generator = new DinDaliTransformer.DinDaliTransformer();

        // The demo flag is passed as the second argument of the IConfigToCode method.
        Manifest manifest = ((IConfigToCode)generator).GenerateManifest(Support.DaliArgs(generator, site), true);

        // The full site has five lights, two in loop 1 and Desk, Lamp and Spare in loop 2;
        // stopping after four keeps loop 1's two plus Desk and Lamp, drops Spare, and the loop 2
        // interface still follows.
        Assert.Equal(new[] { "Desk", "Lamp", "Lobby Loop 2 Interface" }, manifest.Logic.OfType<SubSystemNode>().Last().Children.Select(c => c.Comment));
    }

    [Theory]
    [InlineData(new[] { "02,,,,,,,Bad" }, null, "The IpId must be valid hexadecimals")]
    [InlineData(new[] { ",1,,,,,," }, null, "The CSV file must define a DALI device with an IP ID before a loop")]
    [InlineData(null, "SIMPL Home Light v1.2.ush", "The SIMPL Home Light ush file is missing")]
    public void DaliReportsEachRowRuleAndMissingZipFile(string[] rows, string leftOut, string error)
    {
        // Each case breaks one rule: Bad in the last of eight columns, a loop value with no device
        // row before it, or one SIMPL Home file left out of the zip via leftOut.
        var site = Support.WriteDaliSite(Support.NewDir(), rows, Support.SimplHomeFiles.Where(f => f != leftOut));
        var generator = new DinDaliTransformer.DinDaliTransformer();

        Assert.Null(generator.GenerateManifest(Support.DaliArgs(generator, site)));
        // Only the start of the single error is matched, so each message may go on with more
        // detail.
        Assert.StartsWith(error, generator.ErrorLog.Single());
    }

    [Fact]
    public void ManifestSurvivesXmlWithEveryNodeKind()
    {
        Manifest manifest = new Manifest
        {
            ProgramInfo = new ProgramHeaderInfo { ProcessorDeviceName = "CP3", ProgramIdTag = "Tag" },
            Dependencies = new List<string> { "a.umc" },
            Devices = new DeviceTree
            {
                CresnetDevices = new List<CresnetDeviceTreeNode>
                {
                    new CresnetDeviceNode
                    {
                        DeviceType = "Keypad", Address = "25", DeviceCode = 9001,
                        DeviceExtenders = new List<SymbolNode> { new SymbolNode { SymbolName = "Ext" } },
                        SubDevices = new List<CresnetDeviceTreeNode> { new ExternalCresnetDeviceNode { ExternalManifest = "sub.xml" } }
                    }
                },
                EthernetDevices = new List<EthernetDeviceTreeNode>
                {
                    new EthernetDeviceNode { IpAddress = "10.0.0.5", SmartObjects = new List<CompositeEthernetDeviceNode> { new CompositeEthernetDeviceNode { SmartObjectId = "3", CedName = "List" } } },
                    new ExternalEthernetDeviceNode { ExternalManifest = "eth.xml", Substitutions = new List<Substitution> { new Substitution { Pattern = "p", Value = "v" } } }
                },
                BACnetDevices = new List<BACnetDeviceTreeNode>
                {
                    new BACnetHostDeviceNode { Devices = new List<BACnetDeviceTreeNode> { new BACnetHostedDeviceNode { DeviceCode = 3051 } } },
                    new BACnetRemoteHostDeviceNode { Devices = new List<BACnetDeviceTreeNode> { new BACnetRemoteDeviceNode { DeviceCode = 3057 } } }
                }
            },
            Logic = new List<LogicNode>
            {
                new SymbolNode
                {
                    SymbolName = "Sym",
                    Parameters = new List<ParameterNode> { new ParameterNode { Name = "x", Value = "5" } },
                    Connections = new List<SignalNode> { new DestinationSignalNode { Cue = "in", SignalName = "a" }, new DrivingSourceSignalNode { Cue = "out", SignalName = "b" } }
                },
                new SubSystemNode { Comment = "Folder", Children = new List<LogicNode> { new ExternalLogicManifestNode { ExternalManifest = "logic.xml" } } }
            }
        };
        // Every list slot holds a concrete subtype of an abstract node type, and the asserts below
        // check the runtime type of each one after the round trip.
        XmlSerializer serializer = new XmlSerializer(typeof(Manifest));
        StringWriter text = new StringWriter();
        serializer.Serialize(text, manifest);

        Manifest back = (Manifest)serializer.Deserialize(new StringReader(text.ToString()));

        CresnetDeviceNode keypad = Assert.IsType<CresnetDeviceNode>(back.Devices.CresnetDevices[0]);
        Assert.Equal(9001, keypad.DeviceCode);
        Assert.Equal("Ext", keypad.DeviceExtenders[0].SymbolName);
        Assert.Equal("sub.xml", Assert.IsType<ExternalCresnetDeviceNode>(keypad.SubDevices[0]).ExternalManifest);
        Assert.Equal("List", Assert.IsType<EthernetDeviceNode>(back.Devices.EthernetDevices[0]).SmartObjects[0].CedName);
        Assert.Equal("v", Assert.IsType<ExternalEthernetDeviceNode>(back.Devices.EthernetDevices[1]).Substitutions[0].Value);
        Assert.IsType<BACnetHostedDeviceNode>(Assert.IsType<BACnetHostDeviceNode>(back.Devices.BACnetDevices[0]).Devices[0]);
        Assert.IsType<BACnetRemoteDeviceNode>(Assert.IsType<BACnetRemoteHostDeviceNode>(back.Devices.BACnetDevices[1]).Devices[0]);
        SymbolNode symbol = Assert.IsType<SymbolNode>(back.Logic[0]);
        Assert.Equal("5", symbol.Parameters[0].Value);
        // The two connection kinds come back in their original order, each as its own subtype.
        Assert.Equal(new[] { typeof(DestinationSignalNode), typeof(DrivingSourceSignalNode) }, symbol.Connections.Select(c => c.GetType()));
        Assert.Equal("logic.xml", Assert.IsType<ExternalLogicManifestNode>(Assert.IsType<SubSystemNode>(back.Logic[1]).Children[0]).ExternalManifest);
        Assert.Equal("Tag", back.ProgramInfo.ProgramIdTag);
    }
}
