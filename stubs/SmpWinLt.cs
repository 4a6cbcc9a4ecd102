// Stand-in for SIMPL's automation object SimplLite.SmpWinLt. SIMPL is a whole host program and is
// not rebuilt here: this keeps one program in memory and answers each call from what earlier calls
// did to it, or from the files and folders it was pointed at. Where SIMPL would consult its own
// device or symbol database it stays generic: every device has the same number of slots, any device
// fits any slot, every symbol counts as complete, and a symbol code's pin and parameter names are
// those that calls have named on symbols of that code. It does not know a pin's direction or signal
// type, so it lists every named pin as a digital input. Programs are saved as readable text (tabs
// and line breaks in values become spaces).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace SimplLite
{
    public class SmpWinLt
    {
        /// <summary>The environment variable that points at the root of the user's SIMPL folders.</summary>
        public const string UserFolderVariable = "SIMPL_USER_FOLDER";
        private const int SlotsPerDevice = 255;
        private const int ErrorSeverity = 3;
        private const int ParameterDirection = 3;
        private static readonly string[] ModuleExtensions = { ".umc", ".cmc", ".usp", ".ush", ".clz" };

        private class Node
        {
            public int Handle, Code, Position;
            public string Name = "", Location = "", Id = "", Comment = "";
            public bool IsSymbol, Full, CommentedOut, Marked;
            public Node Parent;
            public SortedDictionary<int, Node> Slots = new SortedDictionary<int, Node>();
            public List<Node> Children = new List<Node>();
            public Node Symbol;
            public Dictionary<string, int> Pins = new Dictionary<string, int>();
            public Dictionary<string, string> Params = new Dictionary<string, string>();
        }

        private class LogEntry
        {
            public int Severity, Code;
            public string Text;
        }

        private readonly Dictionary<int, Node> _nodes = new Dictionary<int, Node>();
        private readonly Dictionary<string, int> _signals = new Dictionary<string, int>();
        private readonly Dictionary<int, string> _signalNames = new Dictionary<int, string>();
        private readonly Dictionary<int, List<string>> _pinNames = new Dictionary<int, List<string>>();
        private readonly Dictionary<int, List<string>> _paramNames = new Dictionary<int, List<string>>();
        private readonly Dictionary<int, string> _deviceNames = new Dictionary<int, string>();
        private readonly Dictionary<string, int> _moduleCodes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly List<LogEntry> _log = new List<LogEntry>();
        private int _nextHandle;
        private Node _root, _controlSystem, _cresnet, _ethernet, _program;
        private string _programName = "", _idTag = "", _savedPath;
        private string[] _header = new string[7];

        public int InitSmpWinLite()
        {
            // SIMPL takes seconds to start; SimplUtility.Initialise treats a quicker start as a failure.
            Thread.Sleep(3000);
            return 0;
        }

        #region Program

        public int newProgram(string name, int processorCode, int flag)
        {
            closeProgram();
            if (processorCode <= 0)
                return Fail(101, "There is no processor with code {0}.", processorCode);
            _programName = name ?? "";
            CreateProgram(processorCode);
            return 0;
        }

        /// <summary>
        /// The device tree's root (1) holds the control system (2), the Cresnet controller (3) and
        /// the Ethernet controller (5); handle 4 is the implied program's root symbol.
        /// </summary>
        private void CreateProgram(int processorCode)
        {
            _root = NewNode(null, 0, false);
            _controlSystem = NewNode(_root, 1, false);
            _controlSystem.Code = processorCode;
            _cresnet = NewNode(_root, 2, false);
            _cresnet.Name = "Cresnet";
            _program = NewNode(null, 0, true);
            _ethernet = NewNode(_root, 3, false);
            _ethernet.Name = "Ethernet";
        }

        public int closeProgram()
        {
            _nodes.Clear();
            _signals.Clear();
            _signalNames.Clear();
            _nextHandle = 1;
            _root = _controlSystem = _cresnet = _ethernet = _program = null;
            _programName = _idTag = "";
            _savedPath = null;
            _header = new string[7];
            return 0;
        }

        public int setProgramHeader(string field1, string field2, string programmer, string dealer, string projectName, string projectNo, string comment)
        {
            if (_root == null)
                return Fail(102, "No program is open.");
            _header = new[] { field1, field2, programmer, dealer, projectName, projectNo, comment };
            return 0;
        }

        public int SetProgramIdTag(string tag)
        {
            _idTag = tag ?? "";
            return 0;
        }

        public int GetCurrentControlSystemCode()
        {
            return _controlSystem == null ? 0 : _controlSystem.Code;
        }

        public int compile(int options)
        {
            if (_root == null)
                return Fail(102, "No program is open.");
            AddLog(1, 200, string.Format("Compiled {0} symbols and {1} signals.", _nodes.Values.Count(n => n.IsSymbol), _signals.Count));
            return 0;
        }

        public int doCompletenessCheck(int level)
        {
            if (_root == null)
                return Fail(102, "No program is open.");
            AddLog(0, 201, string.Format("Completeness check: {0} symbols, all complete.", _nodes.Values.Count(n => n.IsSymbol)));
            return 0;
        }

        #endregion

        #region Devices

        public int GetMaxNetDvcs() { return _cresnet == null ? 0 : 1; }
        public int GetNetDeviceHandle(int index) { return index == 1 && _cresnet != null ? _cresnet.Handle : 0; }
        public int GetMaxEtherNetDvcs() { return _ethernet == null ? 0 : 1; }
        public int GetEtherNetDeviceHandle(int index) { return index == 1 && _ethernet != null ? _ethernet.Handle : 0; }

        /// <summary>
        /// A position that is asked for exists: a device's children are its slots, and a slot's
        /// child 1 is the device in it.
        /// </summary>
        public int getDeviceChild(int handle, int position)
        {
            Node node = FindDevice(handle);
            if (node == null || position < 1 || position > SlotsPerDevice)
                return 0;
            Node child;
            if (!node.Slots.TryGetValue(position, out child))
                child = NewNode(node, position, false);
            return child.Handle;
        }

        public int getDeviceCode(int handle)
        {
            Node node = FindDevice(handle);
            return node == null ? 0 : node.Code;
        }

        public string getLibraryDeviceName(int code)
        {
            string name;
            return _deviceNames.TryGetValue(code, out name) ? name : "";
        }

        public int getMaxDeviceChildren(int handle) { return FindDevice(handle) == null ? 0 : SlotsPerDevice; }

        public int GetSlotCode(int handle)
        {
            Node node = FindDevice(handle);
            return node == null ? 0 : node.Position;
        }

        public int IsSlotFull(int handle)
        {
            Node node = FindDevice(handle);
            return node != null && node.Full ? 1 : 0;
        }

        public int DoesDvcFitInSlotType(int deviceCode, int slotCode) { return deviceCode > 0 && slotCode > 0 ? 1 : 0; }

        public int addIODeviceToHandle(int slotHandle, int deviceCode, string name, int flag)
        {
            Node slot = FindDevice(slotHandle);
            if (slot == null)
                return -1;
            if (deviceCode <= 0)
                return Fail(104, "There is no device with code {0}.", deviceCode);
            if (slot.Full)
                return Fail(105, "Slot {0} is already full.", slotHandle);
            Node device = NewNode(slot, 1, false);
            device.Code = deviceCode;
            device.Name = name ?? "";
            slot.Full = true;
            _deviceNames[deviceCode] = device.Name;
            return device.Handle;
        }

        public int setDeviceLocation(int handle, string location)
        {
            Node node = FindDevice(handle);
            if (node == null)
                return -1;
            node.Location = location ?? "";
            return 0;
        }

        public string GetCurrID(int handle)
        {
            Node node = FindDevice(handle);
            return node == null ? "" : node.Id;
        }

        public int SetCurrID(int handle, string id)
        {
            Node node = FindDevice(handle);
            if (node == null)
                return -1;
            node.Id = id ?? "";
            return 0;
        }

        public int getSymbolHandle(int deviceHandle)
        {
            Node device = FindDevice(deviceHandle);
            if (device == null)
                return -1;
            if (device.Symbol == null)
            {
                device.Symbol = NewNode(null, 0, true);
                device.Symbol.Code = device.Code;
            }
            return device.Symbol.Handle;
        }

        #endregion

        #region Symbols

        public int addSymbol(int code, int parentHandle, string comment) { return InsertSymbol(code, parentHandle, int.MaxValue, comment); }
        public int addSymbolByCode(int code, int parentHandle, string comment) { return InsertSymbol(code, parentHandle, int.MaxValue, comment); }
        public int AddSymbolNoComment(int code, int parentHandle, int position) { return InsertSymbol(code, parentHandle, position, ""); }

        private int InsertSymbol(int code, int parentHandle, int position, string comment)
        {
            Node parent = FindSymbol(parentHandle);
            if (parent == null)
                return -1;
            if (code <= 0)
                return Fail(108, "There is no symbol with code {0}.", code);
            Node symbol = NewNode(parent, 0, true);
            symbol.Code = code;
            symbol.Comment = comment ?? "";
            parent.Children.Insert(Math.Max(0, Math.Min(position - 1, parent.Children.Count)), symbol);
            return symbol.Handle;
        }

        public int GetMaxSymbolChildren(int handle)
        {
            Node symbol = FindSymbol(handle);
            return symbol == null ? 0 : symbol.Children.Count;
        }

        public int GetSymbolChildHandle(int handle, int index)
        {
            Node symbol = FindSymbol(handle);
            if (symbol == null || index < 1 || index > symbol.Children.Count)
                return 0;
            return symbol.Children[index - 1].Handle;
        }

        public int GetSymbolCodeFromHandle(int handle)
        {
            Node symbol = FindSymbol(handle);
            return symbol == null ? 0 : symbol.Code;
        }

        public int getSymbolParent(int handle)
        {
            Node symbol = FindSymbol(handle);
            return symbol == null || symbol.Parent == null ? 0 : symbol.Parent.Handle;
        }

        public int setSymbolComment(int handle, string comment)
        {
            Node symbol = FindSymbol(handle);
            if (symbol == null)
                return -1;
            symbol.Comment = comment ?? "";
            return 0;
        }

        public int CommentOutSymbol(int handle, int commentOut)
        {
            Node symbol = FindSymbol(handle);
            if (symbol == null)
                return -1;
            symbol.CommentedOut = commentOut != 0;
            return 0;
        }

        public int IsSymbolCommentedOut(int handle)
        {
            Node symbol = FindSymbol(handle);
            return symbol != null && symbol.CommentedOut ? 1 : 0;
        }

        public int MarkSymbolForDeletion(int handle)
        {
            Node symbol = FindSymbol(handle);
            if (symbol == null)
                return -1;
            symbol.Marked = true;
            return 0;
        }

        public int DeleteMarkedSymbols()
        {
            foreach (Node symbol in _nodes.Values.Where(n => n.Marked).ToList())
            {
                if (symbol.Parent != null)
                    symbol.Parent.Children.Remove(symbol);
                Forget(symbol);
            }
            return 0;
        }

        private void Forget(Node symbol)
        {
            _nodes.Remove(symbol.Handle);
            foreach (Node child in symbol.Children)
                Forget(child);
        }

        public int getSymbolCompletenessFlag(int handle) { return 0; }
        public int ReplaceIncompletesWithCommentsForSymbol(int handle) { return FindSymbol(handle) == null ? -1 : 0; }
        public int ReplaceIncompletesWithDefaultsForSymbol(int handle, int flag) { return FindSymbol(handle) == null ? -1 : 0; }

        #endregion

        #region Signals, pins and parameters

        public int addSignal(string name)
        {
            name = name ?? "";
            int handle;
            if (!_signals.TryGetValue(name, out handle))
            {
                handle = _nextHandle++;
                _signals[name] = handle;
                _signalNames[handle] = name;
            }
            return handle;
        }

        public int getSignalHandleByName(string name)
        {
            int handle;
            return _signals.TryGetValue(name ?? "", out handle) ? handle : 0;
        }

        public int connectSignal(int signalHandle, int symbolHandle, string cue)
        {
            Node symbol = FindSymbol(symbolHandle);
            if (symbol == null)
                return -1;
            if (!_signalNames.ContainsKey(signalHandle))
                return Fail(109, "There is no signal with handle {0}.", signalHandle);
            if (string.IsNullOrEmpty(cue))
                return Fail(110, "A pin needs a name.");
            symbol.Pins[cue] = signalHandle;
            Remember(_pinNames, symbol.Code, cue);
            return 0;
        }

        public int connectSignalWithReplace(int signalHandle, int symbolHandle, string cue, int replace)
        {
            return connectSignal(signalHandle, symbolHandle, cue);
        }

        public int getSignalHandle(int symbolHandle, string cue)
        {
            Node symbol = FindSymbol(symbolHandle);
            int handle;
            return symbol != null && symbol.Pins.TryGetValue(cue ?? "", out handle) ? handle : 0;
        }

        public int setParameter(string value, int symbolHandle, string name)
        {
            Node symbol = FindSymbol(symbolHandle);
            if (symbol == null)
                return -1;
            if (string.IsNullOrEmpty(name))
                return Fail(111, "A parameter needs a name.");
            symbol.Params[name] = value ?? "";
            Remember(_paramNames, symbol.Code, name);
            return 0;
        }

        /// <summary>The position is that of the name in the symbol code's parameter names.</summary>
        public string getParameter(int symbolHandle, int position)
        {
            Node symbol = FindSymbol(symbolHandle);
            string name = symbol == null ? "" : getSymbolCodeCue(symbol.Code, ParameterDirection, position, 0);
            string value;
            return symbol != null && symbol.Params.TryGetValue(name, out value) ? value : "";
        }

        /// <summary>Names one cue by its position from 1; past the last it gives an empty name.</summary>
        public string getSymbolCodeCue(int code, int direction, int position, int signalType)
        {
            List<string> names;
            if (!(direction == ParameterDirection ? _paramNames : _pinNames).TryGetValue(code, out names) || position < 1 || position > names.Count)
                return "";
            return names[position - 1];
        }

        public string getSymbolAllCues(int code, int direction, int signalType)
        {
            List<string> names;
            if (direction != 0 || signalType != 1 || !_pinNames.TryGetValue(code, out names))
                return "";
            return string.Join(",", names);
        }

        private static void Remember(Dictionary<int, List<string>> names, int code, string name)
        {
            List<string> list;
            if (!names.TryGetValue(code, out list))
                names[code] = list = new List<string>();
            if (!list.Contains(name))
                list.Add(name);
        }

        #endregion

        #region Library and folders

        public int RefreshSymbolLibWithOptions(string folder, int options)
        {
            if (!Directory.Exists(folder))
                return Fail(112, "The folder {0} does not exist.", folder);
            foreach (string file in ModuleFiles(folder))
            {
                if (!_moduleCodes.ContainsKey(Path.GetFileName(file)))
                    _moduleCodes[Path.GetFileName(file)] = 100000 + _moduleCodes.Count + 1;
            }
            return 0;
        }

        /// <summary>Knows the module files by file name; any other name gives 0.</summary>
        public int GetSymCodeFromLibName(string name)
        {
            int code;
            if (string.IsNullOrEmpty(name))
                return 0;
            if (!_moduleCodes.ContainsKey(name))
            {
                foreach (string folder in new[] { getUserMacroFolder(), getUserSplusFolder() }.Where(Directory.Exists))
                    RefreshSymbolLibWithOptions(folder, 1);
            }
            return _moduleCodes.TryGetValue(name, out code) ? code : 0;
        }

        private static IEnumerable<string> ModuleFiles(string folder)
        {
            return Directory.GetFiles(folder).Where(f => ModuleExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
        }

        private static string UserRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(UserFolderVariable);
                return string.IsNullOrEmpty(root) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SIMPL") : root;
            }
        }

        public string getUserMacroFolder() { return Path.Combine(UserRoot, "Macros"); }
        public string getUserSplusFolder() { return Path.Combine(UserRoot, "SimplPlus"); }
        public string getUserDBFolder() { return Path.Combine(UserRoot, "Database"); }

        #endregion

        #region Error log

        public int clearErrorLog()
        {
            _log.Clear();
            return 0;
        }

        public int getErrorLogItemCount() { return _log.Count; }
        public int getErrorLogHighestSeverity() { return _log.Count == 0 ? 0 : _log.Max(e => e.Severity); }
        public int getErrorLogItemSeverity(int item) { return LogItem(item)?.Severity ?? 0; }
        public int getErrorLogCode(int item) { return LogItem(item)?.Code ?? 0; }
        public string getErrorLogItemText(int item) { return LogItem(item)?.Text ?? ""; }

        private LogEntry LogItem(int item) { return item >= 1 && item <= _log.Count ? _log[item - 1] : null; }

        private void AddLog(int severity, int code, string text)
        {
            _log.Add(new LogEntry { Severity = severity, Code = code, Text = text });
        }

        private int Fail(int code, string format, params object[] args)
        {
            AddLog(ErrorSeverity, code, string.Format(format, args));
            return -1;
        }

        #endregion

        #region Nodes

        private Node NewNode(Node parent, int position, bool isSymbol)
        {
            Node node = new Node { Handle = _nextHandle++, Parent = parent, Position = position, IsSymbol = isSymbol };
            _nodes[node.Handle] = node;
            if (parent != null && !isSymbol)
                parent.Slots[position] = node;
            return node;
        }

        private Node FindDevice(int handle)
        {
            Node node;
            if (_nodes.TryGetValue(handle, out node) && !node.IsSymbol)
                return node;
            Fail(106, "There is no device or slot with handle {0}.", handle);
            return null;
        }

        private Node FindSymbol(int handle)
        {
            Node node;
            if (_nodes.TryGetValue(handle, out node) && node.IsSymbol)
                return node;
            Fail(107, "There is no symbol with handle {0}.", handle);
            return null;
        }

        #endregion

        #region Program text

        public int saveAs(string path)
        {
            if (_root == null)
                return Fail(102, "No program is open.");
            try
            {
                using (StreamWriter writer = new StreamWriter(path))
                {
                    writer.WriteLine("SIMPL program (stand-in text)");
                    Line(writer, 0, "program", "name=" + _programName, "processor=" + _controlSystem.Code, "idtag=" + _idTag);
                    Line(writer, 0, new[] { "header" }.Concat(_header.Select(h => h ?? "")).ToArray());
                    foreach (var section in new[] { Tuple.Create("control system", _controlSystem), Tuple.Create("cresnet", _cresnet), Tuple.Create("ethernet", _ethernet) })
                    {
                        Line(writer, 0, section.Item1);
                        WriteDevice(writer, section.Item2, 1);
                    }
                    Line(writer, 0, "logic");
                    foreach (Node symbol in _program.Children)
                        WriteSymbol(writer, symbol, 1);
                }
            }
            catch (Exception e)
            {
                return Fail(113, "Could not save {0}: {1}", path, e.Message);
            }
            _savedPath = path;
            return 0;
        }

        private void WriteDevice(TextWriter writer, Node device, int depth)
        {
            if (device.Symbol != null)
                WriteSymbol(writer, device.Symbol, depth);
            foreach (Node slot in device.Slots.Values)
            {
                Line(writer, depth, "slot", "pos=" + slot.Position, "full=" + (slot.Full ? 1 : 0));
                Node inSlot;
                if (slot.Slots.TryGetValue(1, out inSlot))
                {
                    Line(writer, depth + 1, "device", "code=" + inSlot.Code, "name=" + inSlot.Name, "id=" + inSlot.Id, "location=" + inSlot.Location);
                    WriteDevice(writer, inSlot, depth + 2);
                }
            }
        }

        private void WriteSymbol(TextWriter writer, Node symbol, int depth)
        {
            // A module's symbol is written by its file name, so that it is found again on load.
            string code = _moduleCodes.Where(m => m.Value == symbol.Code).Select(m => m.Key).FirstOrDefault() ?? symbol.Code.ToString();
            Line(writer, depth, "symbol", "code=" + code, "comment=" + symbol.Comment, "commented=" + (symbol.CommentedOut ? 1 : 0), "marked=" + (symbol.Marked ? 1 : 0));
            foreach (var pin in symbol.Pins)
                Line(writer, depth + 1, "pin", "cue=" + pin.Key, "signal=" + _signalNames[pin.Value]);
            foreach (var parameter in symbol.Params)
                Line(writer, depth + 1, "param", "name=" + parameter.Key, "value=" + parameter.Value);
            foreach (Node child in symbol.Children)
                WriteSymbol(writer, child, depth + 1);
        }

        private static void Line(TextWriter writer, int depth, params string[] parts)
        {
            writer.WriteLine(new string(' ', depth * 2) + string.Join("\t", parts.Select(p => p.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
        }

        public int openProgram(string path)
        {
            if (!File.Exists(path))
                return Fail(114, "The program {0} does not exist.", path);
            closeProgram();
            string[] lines = File.ReadAllLines(path);
            try
            {
                // stack[d] is the node that the last line at depth d made; a line's parent is at d - 1.
                Node[] stack = new Node[lines.Length + 1];
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i]))
                        continue;
                    string trimmed = lines[i].TrimStart(' ');
                    int depth = (lines[i].Length - trimmed.Length) / 2;
                    string[] parts = trimmed.Split('\t');
                    Dictionary<string, string> fields = parts.Skip(1).Where(p => p.Contains('=')).ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));
                    Node parent = depth > 0 ? stack[depth - 1] : null;
                    stack[depth] = ReadLine(parts, fields, parent);
                }
            }
            catch (Exception e)
            {
                closeProgram();
                return Fail(115, "The program {0} could not be read: {1}", path, e.Message);
            }
            return 0;
        }

        private Node ReadLine(string[] parts, Dictionary<string, string> fields, Node parent)
        {
            switch (parts[0])
            {
                case "program":
                    _programName = fields["name"];
                    _idTag = fields["idtag"];
                    CreateProgram(int.Parse(fields["processor"]));
                    return null;
                case "header":
                    _header = parts.Skip(1).Take(7).ToArray();
                    return null;
                case "control system": return _controlSystem;
                case "cresnet": return _cresnet;
                case "ethernet": return _ethernet;
                case "logic": return _program;
                case "slot":
                    Node slot = FindDevice(getDeviceChild(parent.Handle, int.Parse(fields["pos"])));
                    slot.Full = fields["full"] == "1";
                    return slot;
                case "device":
                    Node device = NewNode(parent, 1, false);
                    device.Code = int.Parse(fields["code"]);
                    device.Name = fields["name"];
                    device.Id = fields["id"];
                    device.Location = fields["location"];
                    return device;
                case "symbol":
                    int code;
                    if (!int.TryParse(fields["code"], out code))
                        code = GetSymCodeFromLibName(fields["code"]);
                    if (parent.IsSymbol)
                    {
                        parent = FindSymbol(InsertSymbol(code, parent.Handle, int.MaxValue, fields["comment"]));
                    }
                    else
                    {
                        parent = FindSymbol(getSymbolHandle(parent.Handle));
                        parent.Code = code;
                        parent.Comment = fields["comment"];
                    }
                    parent.CommentedOut = fields["commented"] == "1";
                    parent.Marked = fields["marked"] == "1";
                    return parent;
                case "pin":
                    connectSignal(addSignal(fields["signal"]), parent.Handle, fields["cue"]);
                    return null;
                case "param":
                    setParameter(fields["value"], parent.Handle, fields["name"]);
                    return null;
                default:
                    throw new FormatException("Unknown line: " + parts[0]);
            }
        }

        /// <summary>
        /// Writes a zip of the saved program and the module files beside it; gives an error text
        /// when the program was never saved.
        /// </summary>
        public string CreateArchiveAlways()
        {
            if (_savedPath == null)
                return "The program has not been saved.";
            string zipPath = Path.ChangeExtension(_savedPath, ".zip");
            try
            {
                File.Delete(zipPath);
                using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    foreach (string file in new[] { _savedPath }.Concat(ModuleFiles(Path.GetDirectoryName(Path.GetFullPath(_savedPath)))))
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }

        #endregion
    }
}
