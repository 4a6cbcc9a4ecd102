/*
 * Reads a line-based device-pattern text file into a DevicePatternLibrary. Tokenise trims each
 * line and sorts it into a ParseToken, with an optional zero-based index and the raw value.
 * ProcessLine feeds each token to a state machine whose state lives in instance fields: each
 * [BEGIN]…[END] block becomes one DevicePattern, and at [END] it is added to the library as a
 * device or a slot. A slot line can name a pattern the file has not defined yet, so the name is
 * kept, and ResolveSlotRefs links it once every line has been read. Deserialise resets the fields
 * first, so one instance holds one parse at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Zenvatix.Apps.Simplified.Model.DevicePatterns;

namespace Zenvatix.Apps.ConfigToCode.SimplSupport
{
    class DevicePatternSerialiser
    {
        /// <summary>
        /// Opens the file read-only while letting other readers share it, and returns the parsed
        /// library. Any exception from parsing passes to the caller, and the using block still
        /// disposes the stream.
        /// </summary>
        public DevicePatternLibrary LoadTioFromFile(String filePath)
        {
            DevicePatternLibrary lib = null;

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                lib = Deserialise(fs);
                fs.Close();
            }

            return lib;
        }

        #region Deserialiser

        /// <summary>
        /// Succeeds only when value is prefix followed by an integer, and returns that one-based
        /// number as a zero-based index. For example "fixed3" with prefix "fixed" gives index 2,
        /// and "fixed0" gives -1. A bare prefix or a different start returns false. A suffix such
        /// as "x" also returns false and leaves index1 at 0. A number too large for an int raises
        /// OverflowException, which is not caught here.
        /// </summary>
        public static bool ParseIndex(string value, string prefix, out int index1)
        {
            index1 = 0;
            bool retval;

            if (value != prefix && value.StartsWith(prefix))
            {
                try
                {
                    index1 = Int32.Parse(value.Substring(prefix.Length)) - 1; // Convert the one-based index to zero-based
                    retval = true;
                }
                catch (FormatException)
                {
                    retval = false; // Denote the slot has an odd value
                }
            }
            else
            {
                return false; // Indicate failure
            }

            return retval;
        }

        /// <summary>
        /// Tokens that Tokenise can produce. ProcessLine ignores any token the current state does
        /// not act on, and it acts on Hint, Comment and NVPair in no state.
        /// </summary>
        public enum ParseToken
        {
            Undefined, TypeIsSlot, TypeIsDevice, DeviceName, DeviceCode, Hint, Comment, BlockOpen, BlockClose, NVPair,
            IsProtected, Occupy, AddressFormat, Product, DeviceTree, FixedSlot, ExpandSlot, Transport, RackClass
        };

        /// <summary>
        /// Builds a fresh library from the stream. The per-parse fields are reset before the first
        /// line, so a previous parse leaves nothing behind. ProcessLine returns true or throws, so
        /// problems in practice surface as its own exceptions rather than the line-numbered one
        /// below.
        /// </summary>
        private DevicePatternLibrary Deserialise(Stream stream)
        {
            DevicePatternLibrary lib = new DevicePatternLibrary();

            _parseState = ParseState.Undefined;
            _tmpDevice = null;
            _lineNumber = 0;
            _bytesRead = 0;
            _totalBytes = stream.Length;
            _deviceCount = 0;

            string line;
            StreamReader reader = new StreamReader(stream);
            while ((line = reader.ReadLine()) != null)
            {
                this._lineNumber++;
                // Adds each line's length in characters, without its line ending.
                _bytesRead += line.Length;

                if (!ProcessLine(lib, line))
                {
                    throw new System.Exception(string.Format("IODev TioSerialiser: Error on line [{0}:{1}]", _lineNumber, line));
                }
            }

            // Runs only after the last line, because a slot entry can name a pattern that appears
            // later in the file.
            ResolveSlotRefs(lib);

            return lib;
        }

        /// <summary>
        /// Undefined is outside any block. UnknownBlock follows [BEGIN] until an objtp line fixes
        /// the block's kind. Device and Slot collect the block's fields. Error is entered from the
        /// protection marker.
        /// </summary>
        private enum ParseState { Undefined, UnknownBlock, Device, Slot, Error }
        private ParseState _parseState;
        /// <summary>
        /// The pattern being built. It is non-null exactly while the state is Device or Slot.
        /// </summary>
        private DevicePattern _tmpDevice;
        private int _lineNumber;
        private long _bytesRead;
        private long _totalBytes;
        /// <summary>
        /// Counts both devices and slots added at [END].
        /// </summary>
        private int _deviceCount;

        /// <summary>
        /// Advances the state machine by one line. Outside a block, only [BEGIN] and the protection
        /// marker matter. An [END] before any objtp line discards the block. Within a device or
        /// slot block, each recognised key sets one field of _tmpDevice.
        /// </summary>
        bool ProcessLine(DevicePatternLibrary library, string line)
        {
            ParseToken token;
            int index1, index2;
            string value;

            Tokenise(line, out token, out index1, out index2, out value);

            switch (_parseState)
            {
                case ParseState.Undefined:
                    if (token == ParseToken.BlockOpen)
                    {
                        _parseState = ParseState.UnknownBlock;
                    }
                    else if (token == ParseToken.IsProtected)
                    {
                        // Puts the machine in Error, so the next line of any kind throws. If the
                        // marker is the file's last line, parsing finishes normally.
                        _parseState = ParseState.Error;
                    }
                    break;
                // Any line other than objtp or [END] is skipped here, so keys written before the
                // objtp line are lost.
                case ParseState.UnknownBlock:
                    if (token == ParseToken.TypeIsDevice)
                    {
                        this._tmpDevice = new DevicePattern();
                        this._tmpDevice.DevType = DevicePattern.DeviceType.IoDevice;
                        _parseState = ParseState.Device;
                    }
                    else if (token == ParseToken.TypeIsSlot)
                    {
                        this._tmpDevice = new DevicePattern();
                        this._tmpDevice.DevType = DevicePattern.DeviceType.Slot;
                        _parseState = ParseState.Slot;
                    }
                    else if (token == ParseToken.BlockClose)
                    {
                        _parseState = ParseState.Undefined;
                        _tmpDevice = null;
                    }
                    break;
                case ParseState.Device:
                case ParseState.Slot:
                    if (token == ParseToken.BlockClose)
                    {
                        // DevType was set when the block's kind was chosen, so exactly one of
                        // these branches runs.
                        if (_tmpDevice.DevType == DevicePattern.DeviceType.IoDevice)
                        {
                            library.AddDevice(_tmpDevice);
                        }
                        else if (_tmpDevice.DevType == DevicePattern.DeviceType.Slot)
                        {
                            library.AddSlot(_tmpDevice);
                        }

                        _deviceCount++;
                        _parseState = ParseState.Undefined;

                        _tmpDevice = null;
                    }
                    else if (token == ParseToken.DeviceName)
                    {
                        _tmpDevice.Name = value;
                    }
                    else if (token == ParseToken.DeviceCode)
                    {
                        // A non-numeric code raises FormatException here, which escapes
                        // Deserialise without the line-numbered message.
                        _tmpDevice.Code = Int32.Parse(value);
                    }
                    else if (token == ParseToken.Occupy)
                    {
                        // Every key starting with "occupy" appends, so the order in the file
                        // decides which slot counts as first in ResolveSlotRefs.
                        _tmpDevice.OccupyingSlots.Add(value.ToLower());
                    }
                    else if (token == ParseToken.Product)
                    {
                        // Matched without regard to case. Other values leave ProdState unchanged.
                        switch (value.ToLower())
                        {
                            case "obs":
                                _tmpDevice.ProdState = DevicePattern.ProductState.Obsolete;
                                break;
                            case "nr":
                                _tmpDevice.ProdState = DevicePattern.ProductState.NotReleased;
                                break;
                        }
                    }
                    else if (token == ParseToken.DeviceTree)
                    {
                        _tmpDevice.DeviceTree = Int32.Parse(value);
                    }
                    else if (token == ParseToken.RackClass)
                    {
                        // Any integer is cast to Series without a range check.
                        _tmpDevice.RackClass = (DevicePattern.Series)Int32.Parse(value);
                    }
                    else if (token == ParseToken.AddressFormat)
                    {
                        // Matched without regard to case. An unrecognised format leaves AddrFormat
                        // unchanged.
                        switch (value.ToLower())
                        {
                            case "none":
                                _tmpDevice.AddrFormat = DevicePattern.AddressFormat.None;
                                break;

                            case "alpha":
                                _tmpDevice.AddrFormat = DevicePattern.AddressFormat.Alpha;
                                break;

                            case "hex":
                                _tmpDevice.AddrFormat = DevicePattern.AddressFormat.Hex;
                                break;

                            case "hexm1":
                                _tmpDevice.AddrFormat = DevicePattern.AddressFormat.HexM1;
                                break;

                            case "decimalcompm1":
                                _tmpDevice.AddrFormat = DevicePattern.AddressFormat.DecimalComPortM1;
                                break;
                        }
                    }
                    else if (token == ParseToken.FixedSlot)
                    {
                        if (_tmpDevice.Slots == null)
                        {
                            _tmpDevice.Slots = new List<DevicePattern.DeviceSlotReference>();
                        }

                        // Pads with nulls so fixedN keys may come in any order. For example,
                        // "fixed3" on an empty list adds three nulls and then fills index 2. Gaps
                        // stay null, and a repeated index overwrites the earlier entry.
                        while (_tmpDevice.Slots.Count <= index1)
                        {
                            _tmpDevice.Slots.Add(null);
                        }

                        // A fixed slot names a device. If the device is already in the library it
                        // is linked now; if not, only the name is stored for ResolveSlotRefs.
                        DevicePattern slotTmp = library.FindDeviceByName(value);
                        if (slotTmp != null)
                        {
                            _tmpDevice.Slots[index1] = new DevicePattern.DeviceSlotReference() { SlotOrDeviceRef = slotTmp, Type = DevicePattern.DeviceSlotReference.SlotType.Fixed };
                        }
                        else
                        {
                            _tmpDevice.Slots[index1] = new DevicePattern.DeviceSlotReference() { DeviceFwdRef = value, Type = DevicePattern.DeviceSlotReference.SlotType.Fixed };
                        }
                    }
                    else if (token == ParseToken.ExpandSlot)
                    {
                        if (_tmpDevice.Slots == null)
                        {
                            _tmpDevice.Slots = new List<DevicePattern.DeviceSlotReference>();
                        }

                        while (_tmpDevice.Slots.Count <= index1)
                        {
                            _tmpDevice.Slots.Add(null);
                        }

                        // The slot's name is kept too, so ResolveSlotRefs can find a slot that
                        // the file defines later.
                        DevicePattern slotTmp = library.FindSlotByName(value);
                        _tmpDevice.Slots[index1] = new DevicePattern.DeviceSlotReference() { SlotOrDeviceRef = slotTmp, DeviceFwdRef = value, Type = DevicePattern.DeviceSlotReference.SlotType.Expand };
                    }
                    else if (token == ParseToken.Transport)
                    {
                        // Unlike the other values, this match is case-sensitive, so "ethernet"
                        // leaves SlotTransport unchanged.
                        switch (value)
                        {
                            case "BACnet":
                                _tmpDevice.SlotTransport = DevicePattern.Transport.BACnet;
                                break;

                            case "Ethernet":
                                _tmpDevice.SlotTransport = DevicePattern.Transport.Ethernet;
                                break;

                            case "Cresnet":
                                _tmpDevice.SlotTransport = DevicePattern.Transport.Cresnet;
                                break;
                        }
                    }

                    break;
                case ParseState.Error:
                    throw new System.InvalidOperationException("IODev TioSerialiser: Error! Do something?");
                default:
                    throw new System.InvalidOperationException("IO Dev TioSerilaiser: The state machine is very broken during parsing.");
            }

            return true;
        }

        /// <summary>
        /// Classifies one line. Whole-line markers are compared exactly after trimming, and they
        /// are case-sensitive. Otherwise the line splits at its first '='. The key is lowercased
        /// but spaces around the '=' are kept, so "Name = X" gives the key "name " and ends up as a
        /// plain NVPair. A line with no '=', or a blank line, stays Undefined.
        /// </summary>
        private static void Tokenise(string tioLine, out ParseToken token, out int index1, out int index2, out string value)
        {
            token = ParseToken.Undefined;
            index1 = 0;
            index2 = 0;
            value = "";

            tioLine = tioLine.Trim();

            if (!String.IsNullOrEmpty(tioLine))
            {
                if (tioLine[0] == ';')
                {
                    token = ParseToken.Comment;
                    return;
                }
                else if (tioLine == "[BEGIN]")
                {
                    token = ParseToken.BlockOpen;
                    return;
                }
                else if (tioLine == "[END]")
                {
                    token = ParseToken.BlockClose;
                    return;
                }
                else if (tioLine == "FeSchVr=001")
                {
                    token = ParseToken.IsProtected;
                    return;
                }

                int index = tioLine.IndexOf('=');
                if (index >= 0)
                {
                    token = ParseToken.NVPair;

                    string name = tioLine.Substring(0, index).ToLower();
                    value = tioLine.Substring(index + 1);

                    // Both the key and the objtp value are compared without regard to case.
                    if (name == "objtp" && value.ToLower() == "slot")
                    {
                        token = ParseToken.TypeIsSlot;
                        return;
                    }
                    else if (name == "objtp" && value.ToLower() == "iodevice")
                    {
                        token = ParseToken.TypeIsDevice;
                        return;
                    }
                    else if (name == "name")
                    {
                        token = ParseToken.DeviceName;
                        return;
                    }
                    else if (name == "code")
                    {
                        token = ParseToken.DeviceCode;
                        return;
                    }
                    else if (name.StartsWith("occupy"))
                    {
                        token = ParseToken.Occupy;
                        return;
                    }
                    else if (name == "prod")
                    {
                        token = ParseToken.Product;
                        return;
                    }
                    else if (name == "addressformat")
                    {
                        token = ParseToken.AddressFormat;
                        return;
                    }
                    else if (name == "devicetree")
                    {
                        token = ParseToken.DeviceTree;
                        return;
                    }
                    else if (name == "rackclass")
                    {
                        token = ParseToken.RackClass;
                        return;
                    }
                    else if (name == "hint")
                    {
                        token = ParseToken.Hint;
                        return;
                    }
                    else if (ParseIndex(name, "expand", out index1))
                    {
                        token = ParseToken.ExpandSlot;
                        return;
                    }
                    else if (ParseIndex(name, "fixed", out index1))
                    {
                        token = ParseToken.FixedSlot;
                        return;
                    }
                    else if (name == "transport")
                    {
                        token = ParseToken.Transport;
                    }
                }
            }
        }

        /// <summary>
        /// We have to reference by name if the device hasn't been defined yet.
        /// </summary>
        void ResolveSlotRefs(DevicePatternLibrary lib)
        {
            // Goes through every I/O device that has slot entries. Null gaps in a slot list are
            // skipped.
            foreach(DevicePattern each in lib.Devices.Values)
            {
                 if( (each.DevType == DevicePattern.DeviceType.IoDevice) && (each.Slots != null))
                {
                    foreach(var slot in each.Slots)
                    {
                        if ( slot != null )
                        {
                            // Entries already linked while parsing are left as they are.
                            if( slot.SlotOrDeviceRef == null )
                            {
                                // Fixed slots name a device and expand slots a slot. A name that the
                                // file never defines leaves the reference null.
                                slot.SlotOrDeviceRef = (slot.Type == DevicePattern.DeviceSlotReference.SlotType.Expand) ? lib.FindSlotByName(slot.DeviceFwdRef) : lib.FindDeviceByName(slot.DeviceFwdRef);
                            }

                            // Slots with no transport inherit the transport of the first slot this
                            // device occupies, if it occupies one.
                            if ( (slot.SlotOrDeviceRef != null) && (slot.SlotOrDeviceRef.SlotTransport == DevicePattern.Transport.None) && (each.OccupyingSlots.Count > 0) )
                            {
                                // Writes onto the shared referenced pattern, not onto a copy for
                                // this device. The first device processed that references a
                                // pattern sets its transport. Later devices then find it is no
                                // longer None, so enumeration order of lib.Devices decides which
                                // occupied slot supplies the transport.
                                DevicePattern.Transport transport = lib.FindSlotByName(each.OccupyingSlots[0]).SlotTransport;
                                slot.SlotOrDeviceRef.SlotTransport = transport;
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
