namespace Zenvatix.Apps.Simplified.Model.DevicePatterns
{
    public partial class DevicePattern
    {
        /// <summary>
        /// Device or slot
        /// </summary>
        public DeviceType DevType { get; set; }

        /// <summary>
        /// Only present for device patterns, and matches document code.
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Device/slot name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Rack generation device series
        /// </summary>
        public Series RackClass { get; set; }

        /// <summary>
        /// Address format
        /// </summary>
        public AddressFormat AddrFormat { get; set; }

        /// <summary>
        /// Used to mark if product is obsolete, or not released yet.
        /// </summary>
        public ProductState ProdState { get; set; }

        /// <summary>
        /// Port type of port on chassis/slot
        /// </summary>
        public Transport SlotTransport { get; set; }

        /// <summary>
        /// Slot tree for base device. <b>Will be null for slots</b>.
        /// </summary>
        public System.Collections.Generic.List<DeviceSlotReference> Slots { get; set; }

        /// <summary>
        /// List of slots to which a device may attach
        /// </summary>
        public System.Collections.Generic.List<string> OccupyingSlots { get; set; }

        /// <summary>
        /// Identify a hierarchy of device trees. Might be useful when different programming
        /// only supports certain device trees, for example.
        /// </summary>
        public int DeviceTree { get; set; }

        /// <summary>
        /// Defaults a new pattern to an I/O device in the normal product state with no address
        /// format and no slot transport. OccupyingSlots starts empty rather than null, so library
        /// code can walk it without a check, while Slots is left null.
        /// </summary>
        public DevicePattern()
        {
            DevType = DeviceType.IoDevice;
            AddrFormat = AddressFormat.None;
            // The library compares these entries against lower-cased slot names, so they must be
            // stored in lower case or they will never match.
            OccupyingSlots = new System.Collections.Generic.List<string>();
            ProdState = ProductState.Normal;
            SlotTransport = Transport.None;
        }

        /// <summary>
        /// IntToAddress and AddressToInt pair Decimal with the default branch and HexM1 with Hex,
        /// so the M1 formats convert exactly like their plain counterparts and no offset is applied
        /// here.
        /// </summary>
        public enum AddressFormat
        {
            None,
            Decimal,
            Hex,
            HexM1,   // Crestron HDMI addresses are 00 to FF internally (not 01 to 0100, for some reason). GUI uses 01-100.
            Alpha,
            DecimalComPortM1, // FLXCOM, ports are 0-18. GUI uses 1-18
        }

        public enum DeviceType
        {
            Slot,
            IoDevice,
        }

        public enum ProductState
        {
            Normal,
            Obsolete,
            NotReleased
        }

        /// <summary>
        /// Rack class of base device (or DM). This method also works for individual slots.
        /// </summary>
        /// <remarks>
        /// SSP has 'class' in their Device tree structure, but it doesn't agree with any of these values...
        /// </remarks>
        public enum Series
        {
            /// <summary>
            /// Unknown is 0, and Series2 is pinned to 5, so Series3 is 6 and Series4 is 7.
            /// </summary>
            Unknown,
            Series2 = 5,
            Series3,
            Series4,
        }

        /// <summary>
        /// Interface type. Used to see if a card fits into a given slot.
        /// </summary>
        public enum Transport
        {
            /// <summary>
            /// Values are ordinal, so inserting or reordering members changes the number stored for
            /// every later member.
            /// </summary>
            Processor,
            Fixed,
            Slot,
            Cresnet,
            Discontinued,
            Card,
            IR,
            RF,
            Relay,
            COM,
            None,
            IR_Gateway,
            Ethernet,
            Power,
            ISC,
            AV,
            IO,
            TCP,
            YBus,
            ZBus,
            ATCBus,
            Browse,
            SystemMonitor,
            DM_In,
            DM_Out,
            DM_Input,
            DM_Output,
            OSD,
            DM_Fiber_Input,
            DM_Fiber_Output,
            Sonnex_Link,
            Fusion_Loads,
            FrontPanel,
            DM_C_Input,
            DM_C_Output,
            DM_S_Input,
            DM_S_Output,
            DM_F_Input,
            DM_F_Output,
            PDM_C_Output,
            BACnet,
            DMInputBlades,
            DMOutputBlades,
            SNMP,
            Fusion_Node,
            DM_S2_Input,
            DM_S2_Output,
            App_Context,
            DM_USB_HID,
            DM_Lite,
            HDMI_In_Control,
            HDMI_Out_Control,
            USB_HID,
            DM_CAT_Input,
            DM_CAT_Output,
            XIO_Domain,
            XIO_Endpoints,
            BlueTooth_BLE,
        }
    }
}
