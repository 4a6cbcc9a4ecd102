/*
 * Holds device patterns keyed by numeric code and slot patterns keyed by lower-cased name, and
 * answers lookups and address conversions against them. Slots have to be added before any device
 * that lists them in OccupyingSlots, because AddDevice copies an address format from those slots
 * and throws if one is missing. Name searches are linear scans over the device dictionary and
 * ignore case. FindSlotIndexForTransport walks a device's slot tree and then uses
 * FindDevicesForSlot to list which devices fit the matched slot. AddressToInt and IntToAddress
 * convert between text and numbers in the device's AddrFormat.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenvatix.Apps.Simplified.Model.DevicePatterns
{
    /// <summary>
    /// Library of device patterns and slots
    /// </summary>
    public class DevicePatternLibrary
    {
        /// <summary>
        /// Keys are slot names lower-cased by AddSlot, so lookups that pass an unlowered name can
        /// miss.
        /// </summary>
        System.Collections.Generic.Dictionary<string, DevicePattern> _slotLib;
        System.Collections.Generic.Dictionary<int, DevicePattern> _devLib;

        /// <summary>
        /// Returns the live dictionary, so callers can change the library through it.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, DevicePattern> Devices
        {
            get { return _devLib; }
        }

        /// <summary>
        /// Builds a new list on every call, so changing the list does not change the library.
        /// </summary>
        public System.Collections.Generic.List<DevicePattern> DeviceList
        {
            get { return _devLib.Values.ToList(); }
        }

        public DevicePatternLibrary()
        {
            _slotLib = new System.Collections.Generic.Dictionary<string, DevicePattern>();
            _devLib = new System.Collections.Generic.Dictionary<int, DevicePattern>();
        }

        public void AddSlot(DevicePattern slot)
        {
            // Adding a second slot with the same name, in any case, replaces the first.
            _slotLib[slot.Name.ToLower()] = slot;
        }

        public void AddDevice(DevicePattern dev)
        {
            // The device is stored before its address format is resolved, so it is already in the
            // dictionary if ResolveAddressFormat throws.
            _devLib[dev.Code] = dev;
            ResolveAddressFormat(dev);
        }

        public DevicePattern FindSlotByName(string slotName)
        {
            string key = slotName.ToLower();
            if (_slotLib.ContainsKey(key))
            {
                return _slotLib[key];
            }
            return null;
        }

        /// <summary>Determines if there is a slot that can accept transport for a device.</summary>
        /// <param name="devCode">Device code for device model or I/O card to evaluate.</param>
        /// <param name="transport">Transport to search for in card list.</param>
        /// <param name="startSlot">Start slot (1-based).</param>
        /// <param name="newSlotDevice">On Exit, a List of devices that could occupy the slot.</param>
        /// <returns>Returns Positive or Zero (1 based slot number) if a slot exists. Sets newSlotDevice
        /// if a slot is found.<p>-1 is returned if no slot matches transport.</p></returns>
        public int FindSlotIndexForTransport(int devCode, DevicePattern.Transport transport, int startSlot, out System.Collections.Generic.List<int> newSlotDevice)
        {
            // Only zero is rejected here; a 1-based start of 1 begins the scan at index 0.
            if (startSlot == 0)
            {
                throw new System.ArgumentOutOfRangeException("startSlot must be 1 or greater");
            }
            newSlotDevice = null;
            DevicePattern dev;
            try
            {
                // An unknown code makes the indexer throw, and that is turned into the -1 "no
                // slot" result.
                dev = _devLib[devCode];
            }
            catch
            {
                return -1;
            }

            if (dev.Slots != null)
            {
                // Example: with startSlot 2 and a match at index 3, the search starts at index 1
                // and returns 4. A caller can pass that result plus one to find the next matching
                // slot.
                for (int currSlot = startSlot - 1; currSlot < dev.Slots.Count; currSlot++)
                {
                    // A slot that the library file never defined has no reference and never matches.
                    if ((dev.Slots[currSlot].SlotOrDeviceRef != null) && (dev.Slots[currSlot].SlotOrDeviceRef.SlotTransport == transport))
                    {
                        // Lists the codes of devices that can sit in the matched slot. On a -1
                        // return, newSlotDevice stays null.
                        newSlotDevice = FindDevicesForSlot(dev.Slots[currSlot].SlotOrDeviceRef.Name);
                        return currSlot + 1;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Gives a device with format None the format of the first occupying slot that has one;
        /// after that the device is no longer None, so later slots cannot change it. A device that
        /// already has a format keeps it.
        /// </summary>
        private void ResolveAddressFormat(DevicePattern dev)
        {
            foreach (string slot in dev.OccupyingSlots)
            {
                // Slot names are looked up exactly as the device lists them, with no lower-casing.
                if (_slotLib.ContainsKey(slot))
                {
                    DevicePattern pat = _slotLib[slot];
                    if ((pat.AddrFormat != DevicePattern.AddressFormat.None) && (dev.AddrFormat == DevicePattern.AddressFormat.None))
                    {
                        dev.AddrFormat = pat.AddrFormat;
                    }
                }
                else
                {
                    throw new System.Exception("Bad slot?");
                }
            }
        }

        /// <summary>
        /// Number of device patterns stored in library
        /// </summary>
        public int Count
        {
            get
            {
                return _devLib.Count;
            }
        }

        public bool IsCodeValid(int code)
        {
            return _devLib.ContainsKey(code);
        }

        public DevicePattern FindDeviceByCode(int code)
        {
            DevicePattern dev = null;
            _devLib.TryGetValue(code, out dev);
            return dev;
        }

        public DevicePattern FindDeviceByName(string name)
        {
            DevicePattern dev = null;
            if (!string.IsNullOrEmpty(name))
            {
                string lowName = name.ToLower();
                // FirstOrDefault on an empty match gives a default pair whose Value is null, so a
                // missing name returns null. With several exact matches, the first in dictionary
                // order wins.
                dev = _devLib.Where(x => (x.Value.Name.ToLower() == lowName)).FirstOrDefault().Value;
            }
            return dev;
        }

        /// <summary>
        /// Find device pattern by device name <b>and</b> occupied slot type
        /// </summary>
        /// <param name="occupyingSlotName">Slot expected by device</param>
        /// <param name="name">Identify candidate device by name</param>
        public DevicePattern FindDeviceByName(string occupyingSlotName, string name)
        {
            DevicePattern foundPattern = null;
            if (!string.IsNullOrEmpty(occupyingSlotName) && !string.IsNullOrEmpty(name))
            {
                string lowSlot = occupyingSlotName.ToLower();
                string lowName = name.ToLower();
                // Matches on a name prefix, not the whole name, and needs the device to list the
                // lower-cased slot name.
                foundPattern = _devLib.Values.FirstOrDefault(d => (d.Name.ToLower().StartsWith(lowName) && d.OccupyingSlots.Contains(lowSlot)));
            }
            if (foundPattern != null)
            {
                return foundPattern;
            }
            // Falls back to an exact name match that ignores the slot, and also runs when either
            // argument is null or empty.
            return FindDeviceByName(name);
        }

        public int GetDeviceCodeByName(string name)
        {
            DevicePattern pat = FindDeviceByName(name);
            if (pat != null)
            {
                return pat.Code;
            }
            // 0 stands for "no match", so a device whose Code is 0 cannot be told apart from no
            // match.
            return 0;
        }

        public int GetDeviceCodeByName(string occupyingSlotName, string name)
        {
            DevicePattern pat = FindDeviceByName(occupyingSlotName, name);
            if (pat != null)
            {
                return pat.Code;
            }
            return 0;
        }

        public List<int> FindCandidateDevices(string deviceName, bool inclObsolete=false)
        {
            string lowName = deviceName.ToLower();
            // A prefix match, so "ab" selects "AB" and "ABC" alike.
            var candidates = _devLib.Values.Where(p => p.Name.ToLower().StartsWith(lowName));
            List<int> results = new List<int>();
            foreach (var item in candidates)
            {
                // Without inclObsolete, both Obsolete and NotReleased patterns are left out.
                if (inclObsolete || (item.ProdState == DevicePattern.ProductState.Normal))
                {
                    // An exact name match goes to the front of the list. For "ab", the result is
                    // the code of "AB" first and then "ABC", whatever the dictionary order.
                    if (item.Name.ToLower() == lowName)
                        results.Insert(0, item.Code);
                    else
                        results.Add(item.Code);
                }
            }
            return results;
        }

        private List<int> FindDevicesForSlot(string slotName)
        {
            string slotNameLow = slotName.ToLower();
            List<int> list = new List<int>();
            foreach (DevicePattern dev in _devLib.Values)
            {
                foreach (string occ in dev.OccupyingSlots)
                {
                    if (slotNameLow == occ)
                    {
                        list.Add(dev.Code);
                        // The break stops a device from being added twice when it lists the same
                        // slot more than once.
                        break;
                    }
                }
            }
            return list;
        }

        [System.Obsolete("We're not actually using this")]
        public DevicePattern.ProductState ProductState(int devCode)
        {
            if (_devLib.ContainsKey(devCode))
            {
                return _devLib[devCode].ProdState;
            }
            // An unknown code reports NotReleased.
            return DevicePattern.ProductState.NotReleased;
        }

        public int AddressToInt(int devCode, string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                // Empty input gives -1, but an unknown device gives 0 further down, so the two
                // failures return different values.
                return -1;
            }

            DevicePattern dev = FindDeviceByCode(devCode);
            if (dev != null)
            {
                switch (dev.AddrFormat)
                {
                    default:
                    case DevicePattern.AddressFormat.None:
                    case DevicePattern.AddressFormat.DecimalComPortM1:
                        {
                            try
                            {
                                // Parsed as plain decimal, with no offset applied for the M1
                                // formats; a bad string gives -1.
                                return int.Parse(address, System.Globalization.NumberStyles.Integer);
                            }
                            catch
                            {
                                return -1;
                            }
                        }
                    case DevicePattern.AddressFormat.Hex:
                    case DevicePattern.AddressFormat.HexM1:
                        {
                            try
                            {
                                // Example: "1A" gives 26. HexM1 is parsed the same way as Hex.
                                return int.Parse(address, System.Globalization.NumberStyles.HexNumber);
                            }
                            catch
                            {
                                return -1;
                            }
                        }
                    case DevicePattern.AddressFormat.Alpha:
                        {
                            // Just assume capital number input
                            return address[0] + 1 - 'A';
                        }
                }
            }
            else
            {
                return 0;
            }
        }


        public string IntToAddress(int devCode, int address)
        {
            DevicePattern dev = FindDeviceByCode(devCode);
            if (dev != null)
            {
                switch (dev.AddrFormat)
                {
                    default:
                    case DevicePattern.AddressFormat.None:
                    case DevicePattern.AddressFormat.DecimalComPortM1:
                        {
                            // Pads to at least two digits: 5 becomes "05" and 123 stays "123".
                            return string.Format("{0:00}", address);
                        }
                    case DevicePattern.AddressFormat.Hex:
                    case DevicePattern.AddressFormat.HexM1:
                        {
                            // Two upper-case hex digits at least: 26 becomes "1A" and 5 becomes
                            // "05".
                            return string.Format("{0:X02}", address);
                        }
                    case DevicePattern.AddressFormat.Alpha:
                        {
                            // Reverses the Alpha mapping in AddressToInt: 3 becomes 'C'.
                            return string.Format("{0}", (char)(address + 'A' - 1));
                        }
                }
            }
            else
            {
                // An unknown device code gives "00" whatever the address.
                return "00";
            }
        }
    }
}
