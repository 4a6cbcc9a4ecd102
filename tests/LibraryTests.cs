/*
 * Loads the symbol and device pattern libraries, either the shipped Symbols.tio and Devices.tio
 * from the Data folder or small .tio files the tests write, and checks what the lookups return.
 * Each test reads a library through its serialiser's LoadTioFromFile, then queries it by code,
 * name, key or position, so every expected number is tied to those files. A file whose first line
 * is a FeSchVr entry must make both loaders throw. The last test goes through SymbolResolver,
 * which loads both libraries and reports each outcome through a status callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zenvatix.Apps.ConfigToCode.SimplSupport;
using Zenvatix.Apps.Simplified.Model.DevicePatterns;
using Zenvatix.Apps.Simplified.Model.SymbolPatterns;

public class LibraryTests
{
    [Fact]
    public void SymbolLibraryHoldsWhatTheFileSays()
    {
        SymbolPatternLibrary library = new SymbolPatternSerialiser().LoadTioFromFile(Support.DataFile("Symbols.tio"));

        // Six symbols are expected, and the resolver test below expects the same count in its
        // status line.
        Assert.Equal(6, library.Count);
        // SymbolTreeLib is read at key 1, and that entry is expected to carry icon 3.
        Assert.Equal(3, library.SymbolTreeLib[1].SymbolIcon);
        // The name lookup uses the full name, including its trailing .CMC.
        SymbolPattern dali = library.FindSymbolByName("dali dt8 simpl home interface.CMC");
        Assert.Equal(30, dali.SymbolCode);
        SymbolPattern.CueBlock fixedInputs = dali.InputBlocks[0];
        // CueType is combined as flags here, so this second fixed input is expected to take either
        // an analog or a digital signal.
        Assert.Equal(SymbolPatternCue.CueType.Analog | SymbolPatternCue.CueType.Digital, fixedInputs.Cues[1].Type);
        // The fixed block has a minimum and maximum of 2 each, so it never repeats, and it is laid
        // out at offset 4.
        Assert.Equal(new[] { 2, 2, 4 }, new[] { fixedInputs.MinCount, fixedInputs.MaxCount, fixedInputs.LayoutOffset });
        SymbolPattern.CueBlock variableInputs = dali.InputBlocks[1];
        Assert.Equal("Extra", variableInputs.Cues[1].Name);
        // The variable block may appear from 1 to 16 times, with its joins starting at offset 100.
        Assert.Equal(new[] { 1, 16, 100 }, new[] { variableInputs.MinCount, variableInputs.MaxCount, variableInputs.JoinOffset });
        // Enumerating Cues.Values gives CCT_Recall before Fade_Rate, and the cue at key 1 is the
        // analog one.
        Assert.Equal(new[] { "CCT_Recall", "Fade_Rate" }, dali.ParameterBlocks[0].Cues.Values.Select(c => c.Name));
        Assert.Equal(SymbolPatternCue.CueType.Analog, dali.ParameterBlocks[0].Cues[1].Type);
        // Counts that no line gives come from the block's cues when the symbol is completed.
        SymbolPattern concentrator = library.Symbols[20];
        // Symbols is read at keys 20 and 103 although only six symbols are loaded, so these are
        // keys and not list positions.
        Assert.Equal(new[] { 2, 2 }, new[] { concentrator.InputBlocks[0].MinCount, concentrator.InputBlocks[0].MaxCount });
        Assert.Equal(1, concentrator.OutputBlocks[0].MaxCount);
        // The flag is expected to be set on symbols 20 and 103 and clear on the DALI symbol.
        Assert.True(concentrator.SymJamNonExclusive);
        Assert.True(library.Symbols[103].SymJamNonExclusive);
        Assert.False(dali.SymJamNonExclusive);
    }

    [Fact]
    public void DeviceLibraryHoldsWhatTheFileSays()
    {
        DevicePatternLibrary library = new DevicePatternSerialiser().LoadTioFromFile(Support.DataFile("Devices.tio"));

        DevicePattern cp3 = library.FindDeviceByCode(6001);
        // Device 6001 is the one named CP3, as the candidate search in DeviceLibraryRules shows.
        Assert.Equal(DevicePattern.Series.Series4, cp3.RackClass);
        // Fixed1 names a device that the file defines later.
        Assert.Equal("Internal IO", cp3.Slots[0].SlotOrDeviceRef.Name);
        // Slot 0 is a Fixed reference, which points at a device rather than a slot.
        Assert.Equal(DevicePattern.DeviceSlotReference.SlotType.Fixed, cp3.Slots[0].Type);
        Assert.Equal("Card Slot", cp3.Slots[1].SlotOrDeviceRef.Name);
        // The third slot reference is expected to carry the BACnet transport.
        Assert.Equal(DevicePattern.Transport.BACnet, cp3.Slots[2].SlotOrDeviceRef.SlotTransport);
        // The name is looked up in lowercase, while the processor list in DeviceLibraryRules shows
        // it as CP3N.
        Assert.Equal(DevicePattern.ProductState.Obsolete, library.FindDeviceByName("cp3n").ProdState);
        Assert.Equal(DevicePattern.AddressFormat.Hex, library.FindDeviceByCode(8001).AddrFormat);
        // OccupyingSlots holds the slot name in lowercase, although the resolver test passes
        // "Ethernet Slot".
        Assert.Equal(new List<string> { "ethernet slot" }, library.FindDeviceByCode(8001).OccupyingSlots);

        // An expand slot defined later in the file, one defined nowhere, and a device that occupies no slot.
        string file = Path.Combine(Support.NewDir(), "late.tio");
        // Each object sits between [BEGIN] and [END], with ObjTp choosing slot or device; Rack's
        // Expand1 and Expand2 become its Slots[0] and Slots[1], and Occupy1 adds no entry to
        // Slots.
        File.WriteAllLines(file, new[]
        {
            "[BEGIN]", "ObjTp=Slot", "Name=Processor Slot", "Transport=Cresnet", "[END]",
            "[BEGIN]", "ObjTp=IoDevice", "Name=Rack", "Code=1", "Occupy1=Processor Slot", "Expand1=Late Slot", "Expand2=Nowhere", "[END]",
            "[BEGIN]", "ObjTp=IoDevice", "Name=Loose", "Code=2", "Fixed1=Rack", "[END]",
            "[BEGIN]", "ObjTp=Slot", "Name=Late Slot", "Transport=BACnet", "[END]",
        });
        library = new DevicePatternSerialiser().LoadTioFromFile(file);
        List<int> devices;
        // The forward reference to Late Slot is resolved even though that slot is defined after
        // Rack in the file.
        Assert.Equal("Late Slot", library.FindDeviceByCode(1).Slots[0].SlotOrDeviceRef.Name);
        // A name that no object defines leaves a null reference and does not fail the load.
        Assert.Null(library.FindDeviceByCode(1).Slots[1].SlotOrDeviceRef);
        // The returned index is one-based: Late Slot is Slots[0] and gives 1, just as CP3's BACnet
        // slot at Slots[2] gives 3 below.
        Assert.Equal(1, library.FindSlotIndexForTransport(1, DevicePattern.Transport.BACnet, 1, out devices));
        // A device with no slot for the requested transport gives -1.
        Assert.Equal(-1, library.FindSlotIndexForTransport(1, DevicePattern.Transport.Ethernet, 1, out devices));
        // Loose's Fixed1 points at Rack, a device rather than a slot, so its transport reads as
        // None.
        Assert.Equal(DevicePattern.Transport.None, library.FindDeviceByCode(2).Slots[0].SlotOrDeviceRef.SlotTransport);
    }

    [Fact]
    public void ProtectedLibraryFilesFail()
    {
        string file = Path.Combine(Support.NewDir(), "protected.tio");
        File.WriteAllLines(file, new[] { "FeSchVr=001", "[BEGIN]" });

        // A file that starts with a FeSchVr line ahead of [BEGIN] is refused by both loaders with
        // an exception, not returned as an empty library.
        Assert.Throws<InvalidOperationException>(() => new SymbolPatternSerialiser().LoadTioFromFile(file));
        Assert.Throws<InvalidOperationException>(() => new DevicePatternSerialiser().LoadTioFromFile(file));
    }

    [Fact]
    public void DeviceLibraryRules()
    {
        DevicePatternLibrary library = new DevicePatternSerialiser().LoadTioFromFile(Support.DataFile("Devices.tio"));

        // The exact name comes first; obsolete devices only when asked for.
        Assert.Equal(new[] { 6001 }, library.FindCandidateDevices("CP3"));
        // The lowercase query still puts 6001 first, and 6002 is listed only when obsolete devices
        // are allowed.
        Assert.Equal(new[] { 6001, 6002 }, library.FindCandidateDevices("cp3", true));
        List<int> devices;
        // CP3's BACnet slot is Slots[2], so the result is 3, and the out list names 7001 as the
        // device found for it.
        Assert.Equal(3, library.FindSlotIndexForTransport(6001, DevicePattern.Transport.BACnet, 1, out devices));
        Assert.Equal(new[] { 7001 }, devices);
        Assert.Equal(-1, library.FindSlotIndexForTransport(6001, DevicePattern.Transport.Cresnet, 1, out devices));
        // Device code 1 is not in the shipped file, so the search gives -1 without throwing.
        Assert.Equal(-1, library.FindSlotIndexForTransport(1, DevicePattern.Transport.BACnet, 1, out devices));
        // Addresses by format: hex, alpha and decimal; an unknown device or empty address.
        Assert.Equal(26, library.AddressToInt(9001, "1A"));
        Assert.Equal("0A", library.IntToAddress(9001, 10));
        // Device 6100 uses letters: "C" reads as 3, so A stands for 1.
        Assert.Equal(3, library.AddressToInt(6100, "C"));
        Assert.Equal("C", library.IntToAddress(6100, 3));
        Assert.Equal(12, library.AddressToInt(8002, "12"));
        Assert.Equal("05", library.IntToAddress(8002, 5));
        // Text that cannot be read in the device's format gives -1, and so does an empty address.
        Assert.Equal(-1, library.AddressToInt(8002, "x"));
        Assert.Equal(-1, library.AddressToInt(9001, ""));
        // An unknown device gives 0 and "00" rather than -1.
        Assert.Equal(0, library.AddressToInt(1, "12"));
        Assert.Equal("00", library.IntToAddress(1, 12));
        // Processors: device tree 1, series 3 or 4, sorted.
        Assert.Equal(new[] { "CP3", "CP3N", "MC4" }, ProcessorHelper.GetProcessors(library));
    }

    [Fact]
    public void ResolverLoadsBothLibrariesAndResolvesNames()
    {
        List<string> statuses = new List<string>();
        // LoadResolver waits until both the symbol and the device status lines have arrived.
        SymbolResolver resolver = Support.LoadResolver(statuses);

        // Each status line is prefixed with sym or dev, followed by the success flag and then the
        // message.
        Assert.Contains("sym True Crestron libraries loaded 6 symbols", statuses);
        Assert.Contains("dev True Crestron libraries loaded 16 devices", statuses);
        Assert.Equal(10, resolver.ResolveSymbolName("SUBSYSTEM"));
        // An unknown symbol name resolves to 0 instead of throwing.
        Assert.Equal(0, resolver.ResolveSymbolName("Unknown"));
        Assert.Equal(6001, resolver.ResolveDeviceName("CP3"));
        // Given a slot name and a device name, the lookup returns 8001, the device whose
        // OccupyingSlots holds "ethernet slot".
        Assert.Equal(8001, resolver.ResolveDeviceName("Ethernet Slot", "DIN-DALI-2"));
        List<int> devices;
        // The resolver takes the transport as text and gives the same index, 3, as the library
        // call with the enum value.
        Assert.Equal(3, resolver.FindSlotIndexForTransport(6001, "BACnet", 1, out devices));
        Assert.Equal(new[] { "CP3", "CP3N", "MC4" }, resolver.GetProcessors());

        List<string> failed = new List<string>();
        // Only the symbol file is missing, so the device status still arrives and LoadResolver's
        // wait for two lines can end.
        Support.LoadResolver(failed, Path.Combine(Support.NewDir(), "missing.tio"));
        Assert.Contains(failed, s => s.StartsWith("sym False"));
    }
}
