namespace Zenvatix.Apps.Simplified.Model.DevicePatterns
{
    /// <summary>
    /// Slot tree, to hold fixed and optional slots. This model can be used for device and slot patterns.
    /// </summary>
    public partial class DevicePattern
    {
        /// <summary>
        /// Identifies a device pattern within a substructure of device patterns
        /// </summary>
        public class DeviceSlotReference
        {
            /// <summary>
            /// Cannot be null. Any device that occupies a slot must have an internal slot/occupied slot setup, at least.
            /// </summary>
            /// <example>A processor with 3 internal slots would have a slot tree like this:
            /// <code>
            /// Processor
            /// +--- { Processor/internal slot }
            /// +--- { Exp Slot 1 }
            /// +--- { Exp Slot 2 }
            /// +--- { Exp Slot 3 }
            /// </code>
            /// </example>
            public DevicePattern SlotOrDeviceRef { get; set; }

            /// <summary>
            /// The slot type is always <see cref="SlotType.Fixed"/> if the slot represents an internal slot.
            /// </summary>
            public SlotType Type { get; set; }

            /// <summary>
            /// A potential slot device that might be fitted into the calling context's slot tree. Used to provide context
            /// for allowable devices to be fitted into a generic slot, such as a DM port slot. Or used sometimes when a device
            /// is being added to a slot.
            /// </summary>
            public string DeviceFwdRef { get; set; }

            /// <summary>
            /// Create a slot reference without connecting a forward reference to it. This can be done later.
            /// </summary>
            public DeviceSlotReference()
            {
            }

            /// <summary>
            /// Enumerate type of slot. Fixed slots are optionally occupied. Expandable
            /// slots are ones into which devices fit. <see cref="Type"/>
            /// </summary>
            public enum SlotType
            {
                /// <summary>
                /// A fixed slot is used for a device's internal slot, and an expandable slot
                /// accepts fitted devices.
                /// </summary>
                Fixed,
                Expand,
            }
        }
    }
}
