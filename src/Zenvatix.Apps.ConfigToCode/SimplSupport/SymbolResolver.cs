/*
 * Resolves symbol names, device names and device addresses against two TIO libraries that the
 * constructor loads in the background. Each library loads in its own Task and reports through its
 * LibStatusDelegate, either with a success message giving the count or with the exception message
 * on failure. Name lookups return 0 until their library has loaded. The other device queries call
 * the device library directly, so they need LoadedDevTio to be true first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


using Zenvatix.Libs.SimplUtility;
using Zenvatix.Apps.Simplified.Model.SymbolPatterns;
using Zenvatix.Apps.Simplified.Model.DevicePatterns;

namespace Zenvatix.Apps.ConfigToCode.SimplSupport
{
    class SymbolResolver : IResolver
    {
        private LibStatusDelegate _symDelegate;
        private LibStatusDelegate _devDelegate;

        private SymbolPatternLibrary _symLibTio;
        private DevicePatternLibrary _ioDevLibTio;

        private bool _symLoaded = false;
        private bool _devLoaded = false;

        /// <summary>
        /// Returns at once without waiting for either load. Both delegates run on thread-pool
        /// threads and may run at the same time as each other.
        /// </summary>
        public SymbolResolver(LibStatusDelegate symDlg, LibStatusDelegate devDlg, string symPath, string ioDevPath)
        {
            _symDelegate = symDlg;
            _devDelegate = devDlg;

            Task.Run(() =>
            {
                try
                {
                    SymbolPatternSerialiser sp = new SymbolPatternSerialiser();

                    _symLibTio = sp.LoadTioFromFile(symPath);
                    // The flag is set after the library field has been assigned and before the
                    // status callback runs.
                    _symLoaded = true;
                    _symDelegate(_symLoaded, String.Format("Crestron libraries loaded {0} symbols", _symLibTio.Count));
                }
                catch (Exception e)
                {
                    _symDelegate(false, e.Message);
                }
            });

            Task.Run(() =>
            {
                try
                {
                    DevicePatternSerialiser ds = new DevicePatternSerialiser();


                    _ioDevLibTio = ds.LoadTioFromFile(ioDevPath);
                    _devLoaded = true;
                    _devDelegate(_devLoaded, String.Format("Crestron libraries loaded {0} devices", _ioDevLibTio.Count));
                }
                catch (Exception e)
                {
                    _devDelegate(false, e.Message);
                }
            });
        }

        public bool LoadedSymTio { get {  return _symLoaded; } }
        public bool LoadedDevTio { get { return _devLoaded; } }


        /// <summary>
        /// Returns the symbol's code, or 0 when the name is empty, the symbol library has not
        /// loaded yet or no symbol has that name.
        /// </summary>
        public int ResolveSymbolName(string name)
        {
            if (String.IsNullOrEmpty(name) || _symLibTio == null)
                return 0;

            SymbolPattern symbol = _symLibTio.FindSymbolByName(name);

            if(symbol == null)
                return 0;


            return symbol.SymbolCode;
        }

        public int ResolveDeviceName(string name)
        {
            if (String.IsNullOrEmpty(name) || _ioDevLibTio == null)
                return 0;


            return _ioDevLibTio.GetDeviceCodeByName(name);
        }

        /// <summary>
        /// Looks the device up by name within the slot named occupyingSlotName. Returns 0 when
        /// either name is empty or the device library has not loaded.
        /// </summary>
        public int ResolveDeviceName(string occupyingSlotName, string name)
        {
            if (String.IsNullOrEmpty(occupyingSlotName) || String.IsNullOrEmpty(name) || _ioDevLibTio == null)
                return 0;
            return _ioDevLibTio.GetDeviceCodeByName(occupyingSlotName, name);
        }

        public List<int> FindCandidateDevices(string deviceName, bool inclObsolete = false)
        {
            return _ioDevLibTio.FindCandidateDevices(deviceName, inclObsolete);
        }

        public int AddressToInt(int devCode, string address)
        {
            return _ioDevLibTio.AddressToInt(devCode, address);
        }
        public string IntToAddress(int devCode, int address)
        {
            return _ioDevLibTio.IntToAddress(devCode, address);
        }

        public int FindSlotIndexForTransport(int devCode, string transport, int startSlot, out List<int> newSlotDevCodes)
        {
            // Enum.Parse is case-sensitive here. It throws ArgumentException when transport is
            // neither a member name of Transport nor a number.
            DevicePattern.Transport slotTransport = (DevicePattern.Transport)Enum.Parse(typeof(DevicePattern.Transport), transport);
            return _ioDevLibTio.FindSlotIndexForTransport(devCode, slotTransport, startSlot, out newSlotDevCodes);
        }

        public string ResolveSymbolComment(string filePath, int symHandle)
        {
            return "";
        }

        public List<string> GetProcessors()
        {
            return ProcessorHelper.GetProcessors(_ioDevLibTio);
        }
    }
}
