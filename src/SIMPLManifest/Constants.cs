namespace SIMPLManifest
{
    /// <summary>
    /// Library names, pin names, markers and message formats that SimplUtility passes to SIMPL.
    /// </summary>
    internal static class Constants
    {
        // Library symbols that gather or spread signals, one per signal type.
        public const string strConcentrator = "Digital Concentrator";
        public const string strAnalogConcentrator = "Analog Concentrator";
        public const string strSerialConcentrator = "Serial Concentrator";

        // Pin name prefixes; the pin number follows, and serial pins end with strSerialInRef.
        public const string strDigitalInput = "i";
        public const string strDigitalOutput = "o";
        public const string strAnalogInput = "ain";
        public const string strAnalogOutput = "aout";
        public const string strSerialInput = "in";
        public const string strSerialOutput = "out";
        public const string strSerialInRef = "$";

        // Bundle comments, given the bundle number.
        public const string strDigitalConcentratorDescFormat = "Digital concentrator {0}";
        public const string strAnalogConcentratorDescFormat = "Analog concentrator {0}";
        public const string strSerialConcentratorDescFormat = "Serial concentrator {0}";
        public const string strDigitalDistributorDescFormat = "Digital distributor {0}";
        public const string strAnalogDistributorDescFormat = "Analog distributor {0}";
        public const string strSerialDistributorDescFormat = "Serial distributor {0}";

        // Cue placeholders that SIMPL gives for a cue it cannot name.
        public const string strNotFound = "<not found>";
        public const string strNoneDefined = "<none defined>";

        // Markers in a dependency path that stand for the user's SIMPL folders.
        public const string strDefaultMacroMarker = "{UserMacros}";
        public const string strDefaultSplusMarker = "{UserSplus}";
        public const string strDefaultDbMarker = "{UserDB}";

        public const string strLibNameSubSystem = "Subsystem";

        // A DevicePattern.Transport member's name, parsed by the resolver.
        public const string strBacnetTransportHint = "BACnet";
        public const string strVirtualIOLibDevice = "Virtual Network Carrier";
        public const string strRemoteHostPrefix = "Remote Host ";
        public const string strCannotFindVirtIO = "Could not add a virtual network carrier for remote host ";

        // Smart object id parameter of a composite Ethernet device: the id as a decimal constant.
        public const string strCenDevicePar = "Smart Object ID";
        public const string strCenDeviceId = "{0}d";

        // desiredName, device code, parent's library name, parent's code, slot number, slot code.
        public const string strCresnetDeviceAddError = "Could not add device '{0}' (code {1}) to '{2}' (code {3}) in slot {4} (slot code {5}).";
        public const string strCresnetNoSlotError = "No free slot will take device '{0}'.";

        // item, severity, code, text: "(Severity)Library:Error Message" numbered like GetErrors' local errors.
        public const string strSmartError = "({1}):{0}: {2}:{3}";
    }
}
