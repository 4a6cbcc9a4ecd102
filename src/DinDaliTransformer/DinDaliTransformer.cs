/*
 * Turns a CSV description of DALI gateways, their loops and their lighting groups into a program
 * manifest, acting as a plug-in behind two host interfaces. GenerateManifest validates the
 * arguments, saves the chosen paths in the executable's configuration, unpacks the required module
 * files from a zip next to the CSV, and then parses the CSV. LoadCsvAndPopulateManifest maps
 * headings to columns, CreateDinDaliModel builds a device, loop and group tree from the rows in
 * order, and PopulateManifest walks that tree to add device nodes, folders, light symbols and
 * signal connections. Each failure appends a message to _errorList and returns null or false up
 * the chain, and the list is cleared at the start of each run. The version read from the zip and
 * the running group count are instance state set early in a run and read later, so these steps
 * must run in that order.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using System.Configuration;
using System.Reflection;
using DinDaliTransformer.DinDaliModel;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Zenvatix.Libs.SimplUtility;

namespace DinDaliTransformer
{
    /// <summary>
    /// Implements both host interfaces: the properties supply display text and behaviour flags,
    /// while GenerateManifest does the work. An instance keeps the last paths, the error list, the
    /// module version and the group count in fields, so runs on one instance share that state.
    /// </summary>
    public class DinDaliTransformer : Zenvatix.Libs.SimplUtility.IConfigToCode, Zenvatix.Libs.SimplUtility.ITransformer
    {

        private List<string> _errorList = new List<string>();        // Add error messages here (cannot be null!) - return in ErrorLog property
        private string _configPath;                                   // Holds the path to the CSV export from the config tool.
        /// <summary>
        /// Path of the zip holding the module files. The constructor seeds it from saved settings
        /// or the Documents folder, then GenerateManifest replaces it with the argument value and
        /// writes it back to settings.
        /// </summary>
        private string _simplHomeFilePath;
        private List<string> _simplHomeFiles;                           // Holds the extraction paths of the files extracted from the SIMPL Home zip.
        private string _simplHomeVersion;                               // The SIMPL Home version number.
        /// <summary>
        /// Text loaded once in the constructor from an embedded resource and handed back unchanged
        /// through Epilogue.
        /// </summary>
        private string _epilogue;
        /// <summary>
        /// Logical CSV columns. LoadCsvAndPopulateManifest maps each one to the index where its
        /// heading appears, so columns may come in any order.
        /// </summary>
        private enum FieldColumns { IpId, LoopNo, GroupNo, CctMin, CctMax, CctRecall, FadeRate, FriendlyName }
        /// <summary>
        /// Identifiers stamped on the TransformerArg entries in ArgDescriptors and used by
        /// GetArgumentById to find the values passed back in; the numbers only need to agree
        /// between those two places.
        /// </summary>
        private enum ArgId { ProcessorType, FilePath, SimplHomePort, SimplHomeZipFile }
        /// <summary>
        /// Cap on lighting groups emitted in demo mode, compared against _groupCount while the
        /// manifest is populated.
        /// </summary>
        private const int DEMO_MAX_GROUPS = 4;
        private bool _demoMode;                                        // When true, generate a limited program only (limit to a set number of DALI lights).
        /// <summary>
        /// Number of groups turned into light symbols so far in this run. GenerateManifest resets
        /// it to zero, and PopulateLoopGroup increments it before each light is built.
        /// </summary>
        private int _groupCount;                
        /// <summary>
        /// Inclusive bounds on a loop's Fade Rate. An empty Fade Rate cell skips them and takes 1.
        /// </summary>
        private const int FADE_LOWER_LIMIT = 1;
        private const int FADE_UPPER_LIMIT = 1000;
        /// <summary>
        /// Inclusive bounds on a group's Minimum and Maximum CCT. An empty cell skips them and
        /// stores -1 instead.
        /// </summary>
        private const int CCT_LOWER_LIMIT = 1000;
        private const int CCT_UPPER_LIMIT = 20000;

        /// <summary>
        /// Loads the epilogue text, then pre-fills both path fields so that ArgDescriptors can
        /// offer the last paths used. A saved value that is absent or empty falls back to the
        /// Documents folder, as does a missing configuration file.
        /// </summary>
        public DinDaliTransformer()
        {
            using (StreamReader sr = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DinDaliTransformer.epilogue.txt")))
            {
                _epilogue = sr.ReadToEnd();
            }

            // Opens the configuration file that sits beside this assembly, the same file
            // GenerateManifest writes the last-used paths into.
            Configuration appConfig = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            if (appConfig.HasFile)
            {
                if (appConfig.AppSettings.Settings["DinDaliLastFilePath"] == null || String.IsNullOrEmpty(appConfig.AppSettings.Settings["DinDaliLastFilePath"].Value))
                {
                    _configPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                else
                {
                    _configPath = appConfig.AppSettings.Settings["DinDaliLastFilePath"].Value;
                }
                if (appConfig.AppSettings.Settings["SimplHomeLastFilePath"] == null || String.IsNullOrEmpty(appConfig.AppSettings.Settings["SimplHomeLastFilePath"].Value))
                {
                    _simplHomeFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                else
                {
                    _simplHomeFilePath = appConfig.AppSettings.Settings["SimplHomeLastFilePath"].Value;
                }
            }
            else
            {
                _configPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                _simplHomeFilePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
        }

        public string FriendlyName
        {
            get { return "DIN-DALI-2 to SIMPL Home Builder"; }
        }

        public string Description
        {
            get { return "Converts the input CSV into a program with the defined DALI devices connected to a SIMPL Home host."; }
        }

        public string Publisher
        {
            get { return "Zenvatix Limited"; }
        }

        public string Copyright
        {
            get { return "Copyright (c) Zenvatix Limited 2024"; }
        }

        public string Version
        {
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public string OutputFileName
        {
            get
            {
                // Derived from the CSV path, e.g. C:\Jobs\Site.csv gives Site.smw. Before a CSV is
                // chosen, _configPath holds a folder such as the Documents folder, and that
                // folder's last segment becomes the name; only an empty result uses the fixed
                // default.
                string fileName = Path.GetFileNameWithoutExtension(_configPath);
                if (String.IsNullOrEmpty(fileName))
                {
                    return "Config-to-Code Auto Generated DIN-DALI-2.smw";
                }
                else
                {
                    return fileName + ".smw";
                }
            }
        }

        /// <summary>
        /// Built fresh on every read, so the two path arguments always show the current values of
        /// _configPath and _simplHomeFilePath, which the constructor seeds and GenerateManifest
        /// updates.
        /// </summary>
        public IEnumerable<TransformerArg> ArgDescriptors
        {
            get
            {
                // The port default is the string "33333" and the processor default is "CP3".
                // GenerateManifest reads every value back with as string, so a non-string value
                // counts as missing.
                return new List<TransformerArg>
                {
                    new TransformerArg() { Id = (int) ArgId.FilePath,
                        Name = "CSV file path",
                        Description = "The full path to the CSV file containing the DIN-DALI-2 configuration",
                        ArgType = TransformerArg.SupportedType.FilePath,
                        Mandatory = true,
                        ArgValue = _configPath,
                        ArgData = new Dictionary<string, object> {
                            { "Filter", "DIN-DALI-2 Config CSV Files (*.csv)|*.csv|All Files (*.*)|*.*" },
                        } },
                    new TransformerArg() {
                        Id = (int) ArgId.ProcessorType,
                        Name = "Processor Type",
                        Description = "The name of the processor type the program will be built for",
                        ArgType = TransformerArg.SupportedType.Processor,
                        Mandatory = true,
                        ArgValue = "CP3",
                        ArgData = new Dictionary<string, object> {
                        } },
                        new TransformerArg() {
                        Id = (int) ArgId.SimplHomePort,
                        Name = "SIMPL Home Host Port Number",
                        Description = "The port number that the SIMPL Home host shall be available on",
                        ArgType = TransformerArg.SupportedType.Integer,
                        Mandatory = true,
                        ArgValue = "33333",
                        ArgData = new Dictionary<string, object> {
                        } },
                        new TransformerArg() {
                        Id = (int) ArgId.SimplHomeZipFile,
                        Name = "SIMPL Home Zip File",
                        Description = "The zip file containing the desired version of SIMPL Home",
                        ArgType = TransformerArg.SupportedType.FilePath,
                        Mandatory = true,
                        ArgValue = _simplHomeFilePath,
                        ArgData = new Dictionary<string, object> {
                            { "Filter", "SIMPL Home Zip Files|*.zip" }
                        } },
                };
            }
        }

        /// <summary>
        /// Exposes the live list rather than a copy, so a caller also sees the clear at the start
        /// of each GenerateManifest and any messages added afterwards.
        /// </summary>
        public IEnumerable<string> ErrorLog { get { return _errorList; } }

        public bool HasErrors { get { return _errorList.Count > 0; } }

        /// <summary>
        /// Returns a new one-entry dictionary on each read, so a caller that changes it does not
        /// affect later reads.
        /// </summary>
        public IDictionary<string, string> Attributes
        {
            get
            {
                return new Dictionary<string, string>
                {
                    { "simplhome", "true" },
                };
            }
        }

        public int CreditsConsumedOnSuccess
        {
            get { return 1; }
        }

        /// <summary>
        /// Demo builds come from GenerateManifest with demoMode true, which caps the program at
        /// DEMO_MAX_GROUPS groups.
        /// </summary>
        public bool CanDemo
        {
            get { return true; }
        }

        public string Notice
        {
            get { return "The resulting program also requires a licence for the SIMPL Home integration product for Crestron Home.  This can be used in a free trial-mode for evaluation."; }
        }

        public string Epilogue
        {
            get { return _epilogue; }
        }

        public bool SaveSmw
        {
            get { return true; }
        }

        public bool NoCompile
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the ArgValue of the first argument whose Id equals the enum value, or null when
        /// no argument has that Id. Callers then apply as string, which also yields null for a
        /// non-string value, and treat null as missing.
        /// </summary>
        private object GetArgumentById(IEnumerable<TransformerArg> args, ArgId id) => args.FirstOrDefault(a => a.Id == (int)id)?.ArgValue;

        /// <summary>
        /// A call with only the argument list resolves to this overload and produces the full,
        /// uncapped program.
        /// </summary>
        public Manifest GenerateManifest(IEnumerable<TransformerArg> args)
        {
            return GenerateManifest(args, false);
        }

        /// <summary>
        /// Returns null on any failure, with the reasons in ErrorLog. The zip must be extracted
        /// before the host symbol is built, because extraction sets the version used in its symbol
        /// name. _demoMode and _groupCount must be set before the CSV is loaded, because the
        /// populate methods read them.
        /// </summary>
        public Manifest GenerateManifest(IEnumerable<TransformerArg> args, bool demoMode = true)
        {
            // Drops messages from the previous run so that HasErrors reflects only this run.
            _errorList.Clear();

            // Load the CSV file path.
            _configPath = GetArgumentById(args, ArgId.FilePath) as string;
            if (String.IsNullOrEmpty(_configPath))
            {
                _errorList.Add("The CSV filepath cannot be empty.");
                return null;
            }
            if (!File.Exists(_configPath))
            {
                _errorList.Add("The DIN-DALI-2 CSV file doesn't exist: " +  _configPath);
                return null;
            }
            // The CSV path is saved as soon as the file is known to exist, so it is remembered
            // even when a later argument fails validation.
            Configuration appConfig = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            if (appConfig.AppSettings.Settings["DinDaliLastFilePath"] == null)
            {
                appConfig.AppSettings.Settings.Add("DinDaliLastFilePath", _configPath);
            }
            else
            {
                appConfig.AppSettings.Settings["DinDaliLastFilePath"].Value = _configPath;
            }
            appConfig.Save();

            // Load the processor type
            string processorType = GetArgumentById(args, ArgId.ProcessorType) as string;
            if (String.IsNullOrEmpty(processorType))
            {
                _errorList.Add("The processor type is missing.");
                return null;
            }

            // The project tag that will be inserted into the program
            string projectTag = "DALI-CH";

            // Load the SIMPL Home port number.
            string simplHomePort = GetArgumentById(args, ArgId.SimplHomePort) as string;
            if (String.IsNullOrEmpty(simplHomePort))
            {
                _errorList.Add("The SIMPL Home host port number is missing.");
                return null;
            }
            int portNumber;
            // This is only a parse check. The original string, not portNumber, goes into the host
            // symbol's HostPort parameter, e.g. "33333" becomes "33333d".
            if (!Int32.TryParse(simplHomePort, out portNumber))
            {
                _errorList.Add("The SIMPL Home host port number must be a number.");
                return null;
            }


            // Load the SIMPL Home files path.
            _simplHomeFilePath = GetArgumentById(args, ArgId.SimplHomeZipFile) as string;
            if (String.IsNullOrEmpty(_simplHomeFilePath))
            {
                _errorList.Add("The SIMPL Home zip file path is missing.");
                return null;
            }
            if (!File.Exists(_simplHomeFilePath))
            {
                _errorList.Add("The SIMPL Home zip file doesn't exist: " + _simplHomeFilePath);
                return null;
            }
            // Same add-or-update pattern as for the CSV path. The settings indexer returns null
            // for an absent key, which is why Add is needed the first time.
            if (appConfig.AppSettings.Settings["SimplHomeLastFilePath"] == null)
            {
                appConfig.AppSettings.Settings.Add("SimplHomeLastFilePath", _simplHomeFilePath);
            }
            else
            {
                appConfig.AppSettings.Settings["SimplHomeLastFilePath"].Value = _simplHomeFilePath;
            }
            appConfig.Save();
            // Extract The SIMPL Home files needed (Zip file into the export path).
            if (!ExtractSimplHomeFiles())
            {
                // ExtractSimplHomeFiles has already logged its own messages, so none is added
                // here.
                return null;
            }

            // Generate the Manifest.
            Manifest manifest = new Manifest
            {
                ProgramInfo = new ProgramHeaderInfo
                {
                    ProcessorDeviceName = processorType,
                    ProgramIdTag = projectTag
                },
                Devices = new DeviceTree
                {
                    EthernetDevices = new List<EthernetDeviceTreeNode>()
                },
                Logic = new List<LogicNode>(),
                Dependencies = _simplHomeFiles
            };

            // Connect the SIMPL Home host port number.
            SymbolNode simplHomeHost = new SymbolNode
            {
                SymbolName = $"SIMPL Home Host v{_simplHomeVersion}.umc",
                Connections = new List<SignalNode>
                {
                    new DestinationSignalNode { Cue = "ReadyTrigger", SignalName = "1" },
                    new DrivingSourceSignalNode { Cue = "CrestronHomeConnected", SignalName = "//Crestron_Home_Connected" }
                },
                Parameters = new List<ParameterNode>
                {
                    new ParameterNode {Name = "HostPort", Value = simplHomePort + "d" }
                }
            };
            // The host symbol goes in first, ahead of every loop folder added later. Its symbol
            // name embeds the version read from the zip, e.g. a version of 1.5 gives a name ending
            // in v1.5.umc.
            manifest.Logic.Add(simplHomeHost);

            // Initialise the model eg group count, etc
            _demoMode = demoMode;
            // The count starts at zero for each run, so the demo cap counts only this CSV's
            // groups.
            _groupCount = 0;
            
            // Load the CSV File.
            if (!LoadCsvAndPopulateManifest(manifest, _configPath))
            {
                // The partly built manifest is discarded; the loader has already logged why.
                return null;
            }

            return manifest;
        }

        /// <summary>
        /// Checks the zip for the required module files, extracts them beside the CSV, records
        /// their paths in _simplHomeFiles for the manifest's Dependencies, and sets
        /// _simplHomeVersion. Returns false with messages in _errorList when files are missing or
        /// any exception occurs, including a zip that cannot be opened.
        /// </summary>
        private bool ExtractSimplHomeFiles()
        {
            try
            {

                // Open the SIMPL Home zip file
                using (ZipArchive archive = ZipFile.Open(_simplHomeFilePath, ZipArchiveMode.Read))
                {
                    // Every check runs even after one fails, so the user sees all missing files in
                    // one pass.
                    bool allFilesPresent = true;

                    // Look for all the files we need, and produce errors if any are not present.
                    var simpHomeHostClz = archive.Entries.FirstOrDefault(e => e.Name == "Zenvatix.Ccd.SimplHomeHost.clz");
                    if (simpHomeHostClz == null)
                    {
                        _errorList.Add("The SIMPL Home Host clz file is missing from the SIMPL Home Zip file.");
                        allFilesPresent = false;
                    }
                    // Entries are matched by file name alone, ignoring folders inside the zip. The
                    // prefix test is case-sensitive, while the extension tests ignore case, so
                    // "x.USP" and "x.usp" both count but a lower-case prefix does not.
                    var simpHomeHostFiles = archive.Entries.Where(e => e.Name.StartsWith("SIMPL Home Host")).ToList();
                    if (!simpHomeHostFiles.Exists(e => e.Name.EndsWith(".usp", true, null)))
                    {
                        _errorList.Add("The SIMPL Home Host usp file is missing from the SIMPL Home Zip file.");
                        allFilesPresent = false;
                    }
                    if (!simpHomeHostFiles.Exists(e => e.Name.EndsWith(".ush", true, null)))
                    {
                        _errorList.Add("The SIMPL Home Host ush file is missing from the SIMPL Home Zip file.");
                        allFilesPresent = false;
                    }
                    if (!simpHomeHostFiles.Exists(e => e.Name.EndsWith(".umc", true, null)))
                    {
                        _errorList.Add("The SIMPL Home Host umc file is missing from the SIMPL Home Zip file.");
                        allFilesPresent = false;
                    }

                    // Light files need only a .usp and a .ush; there is no .umc check for them.
                    var simpHomeLightFiles = archive.Entries.Where(e => e.Name.StartsWith("SIMPL Home Light")).ToList();
                    if (!simpHomeLightFiles.Exists(e => e.Name.EndsWith(".usp", true, null)))
                    {
                        _errorList.Add("The SIMPL Home Light usp file is missing from the SIMPL Home Zip file.");
                        allFilesPresent = false;
                    }
                    if (!simpHomeLightFiles.Exists(e => e.Name.EndsWith(".ush", true, null)))
                    {
                        _errorList.Add("The SIMPL Home Light ush file is missing from the SIMPL Home Zip file.");
                        allFilesPresent = false;
                    }

                    // If we were missing a file, return an error.
                    if (!allFilesPresent)
                    {
                        return false;
                    }
                    // The list holds the class library first, then every host entry and every
                    // light entry whatever their extension, so any other file that shares a prefix
                    // is extracted too.
                    var simplHomeFiles = new List<ZipArchiveEntry> { simpHomeHostClz }.Concat(simpHomeHostFiles).Concat(simpHomeLightFiles).ToList();

                    // Save the PDF file if a PDF is found.
                    var pdfFile = archive.Entries.FirstOrDefault(e => e.Name == "Zenvatix.Ccd.SimplHomePlatform.pdf");
                    // The PDF is optional, and its absence is not an error.
                    if (pdfFile != null)
                    {
                        simplHomeFiles.Add(pdfFile);
                    }

                    // Extract the required SIMPL Home files to the same folder that the CSV file is located.
                    string exportPath = _configPath.Substring(0, _configPath.LastIndexOf(@"\"));
                    // The export folder is everything before the last backslash of the CSV path,
                    // e.g. C:\Jobs\Site.csv gives C:\Jobs. Files are written flat under their
                    // entry names and overwrite existing files, so two entries with the same name
                    // in different zip folders leave only the one extracted last.
                    _simplHomeFiles = new List<string>();
                    foreach (var file in simplHomeFiles)
                    {
                        string filePath = Path.Combine(exportPath, file.Name);
                        file.ExtractToFile(filePath, true);
                        _simplHomeFiles.Add(filePath);
                    }

                    // Retrieve the SIMPL Home version number from the usp name.
                    _simplHomeVersion = Regex.Match(simpHomeHostFiles[0].Name, @"\d+\.\d+").Value;
                }

                // By now _simplHomeVersion holds the first digits-dot-digits run in the name of
                // the first host entry in archive order, e.g. a name containing v2.14 yields 2.14.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from opening, reading or extracting ends this step with only its
                // message logged.
                _errorList.Add(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// It is used for a tool to tell Program Manager what directory it wishes to sit in.
        /// PM will then move it to the correct location based on if this is a file included
        /// or excluded from the UMC.
        /// An example of a tool that includes such a file would be an HTML tool.
        /// An example of a tool excluded may be a SIMPL transform, there would be no reason to
        /// include the SMW file in the UMC, since this could cause unexpected outcomes for the user.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public string GetWorkingDirectory(IEnumerable<TransformerArg> args)
        {
            // Returns the folder of the CSV path after making the path absolute, e.g. Site.csv
            // with current folder C:\Jobs gives C:\Jobs, the same folder extraction writes into. A
            // missing or empty path gives null.
            object value = GetArgumentById(args, ArgId.FilePath);
            if (value == null || String.IsNullOrEmpty(value.ToString()))
            {
                return null;
            }
            return Path.GetDirectoryName(Path.GetFullPath(value.ToString()));
        }

        // Called at the end of the compile process if it was successful.
        public bool OnSuccessfulCompletion()
        {
            // Returns true without any further work.
            return true;
        }

        /// <summary>
        /// Reads the heading row, maps the headings to column indexes and requires all eight, then
        /// builds the device model from the remaining rows and adds it to the manifest. Returns
        /// false with messages logged if a heading is missing or any row is invalid. The manifest
        /// changes only after every row has parsed.
        /// </summary>
        private bool LoadCsvAndPopulateManifest(Manifest manifest, string filePath)
        {
            using (TextFieldParser parser = new TextFieldParser(filePath))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");
                // With quote handling off, a quoted cell keeps its quotes, and a comma inside
                // quotes splits the cell, which changes the column count.
                parser.HasFieldsEnclosedInQuotes = false;
                parser.TrimWhiteSpace = true;

                // The first row must be the headings. An empty file has none, so the heading check
                // reports the first one missing.
                string[] csvHeadings = parser.ReadFields() ?? new string[0];
                // Maps each known heading to its index. Headings are compared in lower case after
                // trimming, unknown ones are ignored, and for a repeated heading the first
                // occurrence wins, e.g. "Friendly Name,x,FRIENDLY NAME" maps FriendlyName to 0.
                Dictionary<FieldColumns, int> headings = new Dictionary<FieldColumns, int>();
                for (int i = 0; i < csvHeadings.Length; i++)
                {
                    FieldColumns? fieldHeading = null;
                    switch (csvHeadings[i].ToLower())
                    {
                        case "dali device ip id":
                            fieldHeading = FieldColumns.IpId;
                            break;
                        case "dali loop number":
                            fieldHeading = FieldColumns.LoopNo;
                            break;
                        case "dali group number":
                            fieldHeading = FieldColumns.GroupNo;
                            break;
                        case "minimum cct":
                            fieldHeading = FieldColumns.CctMin;
                            break;
                        case "maximum cct":
                            fieldHeading = FieldColumns.CctMax;
                            break;
                        case "cct recall":
                            fieldHeading = FieldColumns.CctRecall;
                            break;
                        case "fade rate":
                            fieldHeading = FieldColumns.FadeRate;
                            break;
                        case "friendly name":
                            fieldHeading = FieldColumns.FriendlyName;
                            break;
                    }

                    if (fieldHeading.HasValue && !headings.ContainsKey(fieldHeading.Value))
                    {
                        headings.Add(fieldHeading.Value, i);
                    }
                }

                // Check for presence of headings.
                if (!CheckForHeading(headings, FieldColumns.IpId, "DALI Device IP ID")
                    || !CheckForHeading(headings, FieldColumns.LoopNo, "DALI Loop Number")
                    || !CheckForHeading(headings, FieldColumns.GroupNo, "DALI Group Number")
                    || !CheckForHeading(headings, FieldColumns.CctMin, "Minimum CCT")
                    || !CheckForHeading(headings, FieldColumns.CctMax, "Maximum CCT")
                    || !CheckForHeading(headings, FieldColumns.CctRecall, "CCT Recall")
                    || !CheckForHeading(headings, FieldColumns.FadeRate, "Fade Rate")
                    || !CheckForHeading(headings, FieldColumns.FriendlyName, "Friendly Name"))
                {
                    // The || chain stops at the first missing heading, so only that one is
                    // reported even when several are absent.
                    return false;
                }

                List<DinDaliDevice> daliDevices;
                // csvHeadings.Length, not the number of recognised headings, is passed, so each
                // row must have as many cells as the heading row, unknown columns included.
                if (!CreateDinDaliModel(parser, headings, csvHeadings.Length, out daliDevices))
                {
                    return false;
                }
                PopulateManifest(manifest, daliDevices);
            }
            return true;
        }

        /// <summary>
        /// Populates the dali device.
        /// </summary>
        /// <param name="parser">The parser.</param>
        /// <param name="headings">The headings.</param>
        /// <param name="columnCount">The number of columns in the heading row.</param>
        /// <param name="daliDevices">The dali devices.</param>
        /// <returns>True if the model was successfully built, else false.</returns>
        private bool CreateDinDaliModel(TextFieldParser parser, Dictionary<FieldColumns, int> headings, int columnCount, out List<DinDaliDevice> daliDevices)
        {
            // Rows form a hierarchy by position. A row with an IP ID starts a device, a row
            // without an IP ID but with a loop number adds a loop to the last device, and any
            // other non-empty row adds a group to that device's last loop. For example, rows for
            // device A, loop 1, group 0, group 1, loop 2, group 0 put two groups on A's loop 1 and
            // one on loop 2. The first invalid row stops parsing and returns false.
            daliDevices = new List<DinDaliDevice>();
            // Track which loop numbers the current device already has. They reset whenever a new
            // device row appears, so each device may define loop 1 and loop 2 once each.
            bool loop1Found = false;
            bool loop2Found = false;

            while (!parser.EndOfData)
            {
                // Read before ReadFields, which moves TextFieldParser on to the line after the row.
                long lineNumber = parser.LineNumber;
                string[] fields = parser.ReadFields();
                // Rows with no cells, or with only empty cells, are skipped, so blank spacer lines
                // may appear anywhere.
                if (fields == null || fields.Length <= 0 || fields.All(field => string.IsNullOrEmpty(field)))
                {
                    continue;
                }

                // Each row has as many columns as the heading row, which may hold extra or
                // duplicate columns.
                if (fields.Length != columnCount)
                {
                    _errorList.Add($"Incorrect number of columns (line {lineNumber})");
                    return false;
                }

                string ipId = fields[headings[FieldColumns.IpId]];
                string loopNumber = fields[headings[FieldColumns.LoopNo]];
                // A non-empty IP ID decides the row type even when the loop or group cells are
                // also filled; those cells are then ignored, except Friendly Name.
                if (ipId != null && ipId.Length > 0)
                {
                    if (!IsValidIpId(ipId))
                    {
                        _errorList.Add($"The IpId must be valid hexadecimals in the range 03 to FE (line {lineNumber})");
                        return false;
                    }

                    // The IP ID is stored upper-cased, so "0a" and "0A" produce the same signal
                    // names later.
                    daliDevices.Add(new DinDaliDevice()
                    {
                        FriendlyName = fields[headings[FieldColumns.FriendlyName]],
                        IpId = ipId.ToUpper()
                    });

                    // Reset the found flags.
                    loop1Found = false;
                    loop2Found = false;
                }
                else if (loopNumber != null && loopNumber.Length > 0)
                {
                    if (daliDevices.Count == 0)
                    {
                        _errorList.Add($"The CSV file must define a DALI device with an IP ID before a loop. (line {lineNumber})");
                        return false;
                    }

                    DinDaliLoop dinDaliLoop = new DinDaliLoop();
                    // A non-integer value logs two messages, one from TryParseIntField and this
                    // one, while an integer outside 1 to 2 logs only this one. LoopNumber is
                    // passed by out, so it is a field of DinDaliLoop.
                    if (!TryParseIntField(loopNumber, "Loop Number", lineNumber, out dinDaliLoop.LoopNumber) || dinDaliLoop.LoopNumber < 1 || dinDaliLoop.LoopNumber > 2)
                    {
                        _errorList.Add($"The loop number can only be 1 or 2. (line {lineNumber})");
                        return false;
                    }
                    if (dinDaliLoop.LoopNumber == 1)
                    {
                        if (loop1Found)
                        {
                            _errorList.Add($"Loop 1 has already been defined for this device. (line {lineNumber})");
                            return false;
                        }
                        loop1Found = true;
                    }
                    else if (dinDaliLoop.LoopNumber == 2)
                    {
                        if (loop2Found)
                        {
                            _errorList.Add($"Loop 2 has already been defined for this device. (line {lineNumber})");
                            return false;
                        }
                        loop2Found = true;
                    }

                    // The CCT Recall and Fade Rate can receive a default if not present.
                    if (String.IsNullOrEmpty(fields[headings[FieldColumns.CctRecall]]))
                    {
                        // An empty CCT Recall defaults to 1, and a filled one must be 1 or 2.
                        dinDaliLoop.CctRecall = 1;
                    }
                    else if (!TryParseIntField(fields[headings[FieldColumns.CctRecall]], "CCT Recall", lineNumber, out dinDaliLoop.CctRecall) || dinDaliLoop.CctRecall < 1 || dinDaliLoop.CctRecall > 2)
                    {
                        _errorList.Add($"The CCT Recall selection can only be 1 for Direct Analog or 2 for Scene Approximation. (line {lineNumber})");
                        return false;
                    }
                    if (String.IsNullOrEmpty(fields[headings[FieldColumns.FadeRate]]))
                    {
                        // An empty Fade Rate defaults to 1, which is also the lower limit.
                        dinDaliLoop.FadeRate = 1;
                    }
                    else if (!TryParseIntField(fields[headings[FieldColumns.FadeRate]], "Fade Rate", lineNumber, out dinDaliLoop.FadeRate) || dinDaliLoop.FadeRate < FADE_LOWER_LIMIT || dinDaliLoop.FadeRate > FADE_UPPER_LIMIT)
                    {
                        _errorList.Add($"The Fade Rate must be in the range {FADE_LOWER_LIMIT} to {FADE_UPPER_LIMIT}. (line {lineNumber})");
                        return false;
                    }
                    // The loop goes onto the most recent device; the check above guarantees
                    // daliDevices is not empty here.
                    daliDevices[daliDevices.Count - 1].Loops.Add(dinDaliLoop);
                }
                else
                {
                    // Reached for any non-empty row with neither an IP ID nor a loop number, so
                    // such a row is always read as a group and needs a group number.
                    if (daliDevices.Count == 0)
                    {
                        _errorList.Add($"The CSV file must define a DALI device with an IP ID, and a loop with a loop number, before a group. (line {lineNumber})");
                        return false;
                    }

                    DinDaliDevice daliDevice = daliDevices[daliDevices.Count - 1];
                    if (daliDevice.Loops.Count == 0)
                    {
                        _errorList.Add($"The CSV file must define a loop with a loop number before a group. (line {lineNumber})");
                        return false;
                    }

                    DinDaliLoop daliLoop = daliDevice.Loops[daliDevice.Loops.Count - 1];
                    DinDaliGroup dinDaliGroup = new DinDaliGroup()
                    {
                        FriendlyName = fields[headings[FieldColumns.FriendlyName]]
                    };

                    // An empty or non-numeric group number fails here, with two messages logged.
                    if (!TryParseIntField(fields[headings[FieldColumns.GroupNo]], "Group Number", lineNumber, out dinDaliGroup.GroupNumber))
                    {
                        _errorList.Add($"The group number must be an integer. (line {lineNumber})");
                        return false;
                    }
                    if (dinDaliGroup.GroupNumber < 0 || dinDaliGroup.GroupNumber > 15)
                    {
                        _errorList.Add($"The group number must be in the range 0 to 15. (line {lineNumber})");
                        return false;
                    }

                    // An empty cell stores -1, which PopulateLightParameters writes out as "-1d"
                    // if the group counts as two-channel.
                    if (String.IsNullOrEmpty(fields[headings[FieldColumns.CctMin]]))
                    {
                        dinDaliGroup.CctMin = -1;
                    }
                    else if (!TryParseIntField(fields[headings[FieldColumns.CctMin]], "Minimum CCT", lineNumber, out dinDaliGroup.CctMin) || dinDaliGroup.CctMin < CCT_LOWER_LIMIT || dinDaliGroup.CctMin > CCT_UPPER_LIMIT)
                    {
                        _errorList.Add($"The CCT Minimum must be in the range {CCT_LOWER_LIMIT}k to {CCT_UPPER_LIMIT}k. (line {lineNumber})");
                        return false;
                    }

                    if (String.IsNullOrEmpty(fields[headings[FieldColumns.CctMax]]))
                    {
                        dinDaliGroup.CctMax = -1;
                    }
                    else if (!TryParseIntField(fields[headings[FieldColumns.CctMax]], "Maximum CCT", lineNumber, out dinDaliGroup.CctMax) || dinDaliGroup.CctMax < CCT_LOWER_LIMIT || dinDaliGroup.CctMax > CCT_UPPER_LIMIT)
                    {
                        _errorList.Add($"The CCT Maximum must be in the range {CCT_LOWER_LIMIT}k to {CCT_UPPER_LIMIT}k. (line {lineNumber})");
                        return false;
                    }

                    // The group joins the last loop read for this device, whichever loop number it
                    // has.
                    daliLoop.Groups.Add(dinDaliGroup);
                }
            }
            return true;
        }

        /// <summary>
        /// Attempts to parse an int.
        /// </summary>
        /// <param name="fieldValue">The field value.</param>
        /// <param name="fieldFriendlyName">The field friendly name.</param>
        /// <param name="lineNumber">The line number.</param>
        /// <param name="parsedValue">The output parsed value.</param>
        /// <returns></returns>
        private bool TryParseIntField(string fieldValue, string fieldFriendlyName, long lineNumber, out int parsedValue)
        {
            // Accepts surrounding whitespace and a leading sign, e.g. " -3" parses to -3, and
            // leaves range checks to the caller. Empty text fails and logs a message, so callers
            // that want a default test for empty first.
            if (int.TryParse(fieldValue, out parsedValue))
            {
                return true;
            }

            _errorList.Add($"Invalid {fieldFriendlyName} on line {lineNumber}. Value must be an integer.");
            return false;
        }

        /// <summary>
        /// Populates the manifest.  Intended demo mode is to create only small lighting systems with a demo licence.
        /// </summary>
        /// <param name="manifest">The manifest.</param>
        /// <param name="daliDevices">The dali devices.</param>
        private void PopulateManifest(Manifest manifest, List<DinDaliDevice> daliDevices)
        {
            // Devices are added in CSV order. In demo mode the walk stops once _groupCount is
            // above DEMO_MAX_GROUPS, and PopulateDevice and PopulateDeviceLoop also cut off loops
            // and groups.
            foreach (var device in daliDevices)
            {
                if (_demoMode && _groupCount > DEMO_MAX_GROUPS)
                {
                    return;
                }
                PopulateDevice(manifest, device);
            }
        }

        /// <summary>
        /// Populates the manifest with a DALI Device.
        /// </summary>
        /// <param name="manifest">The manifest.</param>
        /// <param name="device">The device.</param>
        private void PopulateDevice(Manifest manifest, DinDaliDevice device)
        {
            // Each device becomes one Ethernet node addressed by its IP ID, with a console
            // sub-device at address 100. The console signal is named from the IP ID, e.g. IP ID 0A
            // gives [IpId_0A]_Console_In, and every loop interface of that device shares it.
            EthernetDeviceNode daliDevice = new EthernetDeviceNode
            {
                DeviceType = "DIN-DALI-2 (Ethernet) (Firmware v3.xxx.xxxx)",
                DeviceName = device.FriendlyName,
                Address = device.IpId,
                SubDevices = new List<EthernetDeviceTreeNode>()
            };
            string consoleSignalName = $"[IpId_{device.IpId}]_Console_In";

            EthernetDeviceNode consoleNode = new EthernetDeviceNode
            {
                Address = "100",
                DeviceType = "DIN-DALI-2 Serial Join Console (v3)",
                Connections = new List<SignalNode>
                {
                    new DestinationSignalNode { Cue = "Console_In", SignalName = consoleSignalName }
                }
            };
            daliDevice.SubDevices.Add(consoleNode);
            // The device node is added before its loops, so in demo mode a device whose loops are
            // all cut off still appears with only its console.
            manifest.Devices.EthernetDevices.Add(daliDevice);

            // The DALI DT8 module expects the SIMPL Home lights to be directly connected to the
            // Loop passthrough device, so it's important that we add things in a specific order.
            foreach (var loop in device.Loops)
            {
                if (_demoMode && _groupCount >= DEMO_MAX_GROUPS)
                {
                    // Stop adding items if we have hit the limit.
                    return;
                }
                PopulateDeviceLoop(manifest, device, daliDevice, consoleSignalName, loop);
            }
        }

        /// <summary>
        /// Populates the manifest with a DALI Device Loop.
        /// </summary>
        /// <param name="manifest">The manifest.</param>
        /// <param name="device">The device.</param>
        /// <param name="daliDevice">The dali device.</param>
        /// <param name="consoleSignalName">Name of the console signal.</param>
        /// <param name="loop">The loop.</param>
        private void PopulateDeviceLoop(Manifest manifest, DinDaliDevice device, EthernetDeviceNode daliDevice, string consoleSignalName, DinDaliLoop loop)
        {
            // Per-loop signal names share a key built from the IP ID and loop number, e.g. IP ID
            // 0A loop 2 gives [IpId_0A_Loop_2]_DD2_Execute, so two loops never share a signal.
            string keyId = $"[IpId_{device.IpId}_Loop_{loop.LoopNumber}]";
            string dali2ExecuteSignal = $"{keyId}_DD2_Execute";
            string dali2AddrSignal = $"{keyId}_DD2_Addr";
            string dali2DataSignal = $"{keyId}_DD2_Data";

            // The Group Level device should be positioned first in the list of sub devices.
            EthernetDeviceNode loopBallastGrpLvl = new EthernetDeviceNode
            {
                Address = loop.LoopNumber == 1 ? "02" : "32",
                DeviceType = $"DIN-DALI-2 Loop{loop.LoopNumber} Ballast Group Level (v3)",
                Connections = new List<SignalNode>()
            };
            // Each of the three sub-devices has one fixed address for loop 1 and another for loop
            // 2, chosen by the LoopNumber test in its initializer. This node's connections start
            // empty and gain one input per group in PopulateLoopGroup.
            daliDevice.SubDevices.Add(loopBallastGrpLvl);

            // The Two-Byte Command device needs to added next, as the DALI DT8 library is expecting it.
            EthernetDeviceNode loopBallastCmd = new EthernetDeviceNode
            {
                Address = loop.LoopNumber == 1 ? "09" : "39",
                DeviceType = $"DIN-DALI-2 Loop{loop.LoopNumber} Ballast Two-Byte Command (v3)",
                Connections = new List<SignalNode>
                {
                    new DestinationSignalNode { Cue = "Execute", SignalName = dali2ExecuteSignal },
                    new DestinationSignalNode { Cue = "Address", SignalName = dali2AddrSignal},
                    new DestinationSignalNode { Cue = "Command/Data", SignalName = dali2DataSignal}
                }
            };
            daliDevice.SubDevices.Add(loopBallastCmd);

            // The Raise/Lower devices needs to added next, as the DALI DT8 library is expecting it.
            EthernetDeviceNode loopBallastRaiseLower = new EthernetDeviceNode
            {
                Address = loop.LoopNumber == 1 ? "04" : "34",
                DeviceType = $"DIN-DALI-2 Loop{loop.LoopNumber} Ballast Group Raise/Lower (v3)",
                Connections = new List<SignalNode>()
            };
            daliDevice.SubDevices.Add(loopBallastRaiseLower);
  
            // Create a new folder in the Subsystem.
            SubSystemNode loopFolder = new SubSystemNode
            {
                Comment = $"{device.FriendlyName} Loop {loop.LoopNumber}"
            };
            // The folder is added to the logic list while still empty; groups fill it later
            // through the same reference.
            manifest.Logic.Add(loopFolder);

            // Add the DALI DT8 SIMPL Home Interface. This one needs to be inside the folder so that it can't be confused for the Light devices later.
            SymbolNode daliInterface = new SymbolNode
            {
                Comment = $"{device.FriendlyName} Loop {loop.LoopNumber} Interface",
                SymbolName = "DALI DT8 SIMPL Home Interface.cmc"
            };
            // The interface shares the three command signal names with the two-byte command
            // sub-device and the console signal with the console sub-device, and those shared
            // names are what link them.
            daliInterface.Connections.AddRange(new List<SignalNode>
            {
                new DrivingSourceSignalNode { Cue = "DD2_Execute", SignalName = dali2ExecuteSignal },
                new DrivingSourceSignalNode { Cue = "DD2_Addr", SignalName = dali2AddrSignal},
                new DrivingSourceSignalNode { Cue = "DD2_Data", SignalName = dali2DataSignal},
                new DrivingSourceSignalNode { Cue = "Console_In", SignalName = consoleSignalName}
            });
            // Loop settings are written with a trailing d, e.g. CctRecall 2 becomes "2d" and a
            // Fade Rate of 250 becomes "250d".
            daliInterface.Parameters.Add(new ParameterNode { Name = "CCT_Recall", Value = loop.CctRecall.ToString() + "d" });
            daliInterface.Parameters.Add(new ParameterNode { Name = "Fade_Rate", Value = loop.FadeRate.ToString() + "d" });

            // The loop uses break rather than return, so the interface is still added to the
            // folder after a demo cut-off.
            foreach (var group in loop.Groups)
            {
                if (_demoMode && _groupCount >= DEMO_MAX_GROUPS)
                {
                    // Stop adding items if we have hit the limit.
                    break;
                }
                PopulateLoopGroup(device, loop, loopBallastGrpLvl, loopFolder, daliInterface, group);
            }

            // The interface needs to be last within the folder so that the generated intensity signal names are numbered correctly.
            loopFolder.Children.Add(daliInterface);
        }

        /// <summary>
        /// Populates a loop with a group.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="loop">The loop.</param>
        /// <param name="loopBallastGrpLvl">The loop ballast GRP LVL.</param>
        /// <param name="loopFolder">The loop folder.</param>
        /// <param name="daliInterface">The dali interface.</param>
        /// <param name="group">The group.</param>
        private void PopulateLoopGroup(DinDaliDevice device, DinDaliLoop loop, EthernetDeviceNode loopBallastGrpLvl, SubSystemNode loopFolder, SymbolNode daliInterface, DinDaliGroup group)
        {
            // Counted before anything is built, so the demo checks in the callers see this group
            // on their next iteration.
            _groupCount++;

            // Similar concept for the uid as the intensity signals that SIMPL Home uses.
            string groupId = $"[IpId_{device.IpId}_Loop_{loop.LoopNumber}_Group_{group.GroupNumber}]";

            // groupId, e.g. [IpId_0A_Loop_1_Group_3], prefixes every signal of this light, so the
            // light, the ballast level input and the interface meet on identical names.
            SymbolNode light = new SymbolNode
            {
                Comment = group.FriendlyName,
                SymbolName = $"SIMPL Home Light v{_simplHomeVersion}.usp"
            };

            // generate a unique simpl home id
            int simplHomeUid = Convert.ToByte(device.IpId, 16) << 5 | loop.LoopNumber - 1 << 4 | group.GroupNumber;

            // connect this simpl home light to the ballast group level device appropriately
            loopBallastGrpLvl.Connections.Add(new DestinationSignalNode
            {
                Cue = $"Group_{group.GroupNumber}_Level_In",
                SignalName = groupId + "_Intensity_Target"
            });

            // simplHomeUid packs IP ID, loop and group into bits: the IP ID shifted left 5, loop
            // minus one shifted left 4, and the group in the low four bits. This relies on <<
            // binding tighter than | and - binding tighter than <<. IP ID 0A, loop 2, group 3
            // gives 320 | 16 | 3 = 339. Groups are 0 to 15 and loops 1 or 2, so the parts never
            // overlap, and the largest value, FE loop 2 group 15, is 8159.
            PopulateLightParameters(group, light, simplHomeUid);
            PopulateLightConnections(light, groupId, group.IsTwoChannel);

            // Lights are added to the folder in group order, ahead of the interface, which is
            // added after the group loop ends.
            loopFolder.Children.Add(light);

            // Interface cues carry the group number, e.g. Intensity_3, so each group maps to its
            // own interface slot.
            AddToDaliInterfaceConnections(daliInterface, group, groupId);
        }

        /// <summary>
        /// Populates a light's parameters.
        /// </summary>
        /// <param name="group">The group.</param>
        /// <param name="light">The light.</param>
        /// <param name="simplHomeUid">The simpl home uid.</param>
        private static void PopulateLightParameters(DinDaliGroup group, SymbolNode light, int simplHomeUid)
        {
            // Replaces any existing parameter list. LightType is "2d" for a two-channel group and
            // "1d" otherwise, and only two-channel groups get CctMin and CctMax, e.g. 2700 and
            // 6500 become "2700d" and "6500d".
            string lightType = group.IsTwoChannel ? "2d" : "1d";
            light.Parameters = new List<ParameterNode>
            {
                new ParameterNode { Name = "UniqueId", Value = simplHomeUid.ToString() +"d" },
                new ParameterNode { Name = "FriendlyName", Value = group.FriendlyName},
                new ParameterNode { Name = "LightType", Value = lightType}
            };
            if (group.IsTwoChannel)
            {
                light.Parameters.Add(new ParameterNode { Name = "CctMin", Value = group.CctMin.ToString() + "d" });
                light.Parameters.Add(new ParameterNode { Name = "CctMax", Value = group.CctMax.ToString() + "d" });
            }
        }

        /// <summary>
        /// Populates the light connections.
        /// </summary>
        /// <param name="light">The light.</param>
        /// <param name="daliGroupid">The dali groupid.</param>
        /// <param name="isTwoChannel">True if the light is two channel.</param>
        private static void PopulateLightConnections(SymbolNode light, string daliGroupid, bool isTwoChannel)
        {
            // Two-channel lights get six extra colour-temperature connections ahead of the four
            // intensity connections that every light gets. Each signal is the group id plus a
            // suffix, e.g. _CCT_FB.
            if (isTwoChannel)
            {
                // add all the 2-channel-light-specific connections
                light.Connections.AddRange(new List<SignalNode>
                {
                    new DestinationSignalNode { Cue = "CctFb", SignalName = daliGroupid + "_CCT_FB" },
                    new DrivingSourceSignalNode { Cue = "Cct", SignalName = daliGroupid + "_CCT" },
                    new DrivingSourceSignalNode { Cue = "CctRaise", SignalName = daliGroupid + "_CCT_Raise" },
                    new DrivingSourceSignalNode { Cue = "CctLower", SignalName = daliGroupid + "_CCT_Lower" },
                    new DrivingSourceSignalNode { Cue = "CctMinFb", SignalName = daliGroupid + "_CCT_Min_Fb" },
                    new DrivingSourceSignalNode { Cue = "CctMaxFb", SignalName = daliGroupid + "_CCT_Max_Fb" }
                });
            }

            // add all the default connections
            light.Connections.AddRange(new List<SignalNode>
            {
                new DestinationSignalNode { Cue = "IntensityFb", SignalName = daliGroupid + "_Intensity_FB" },
                new DrivingSourceSignalNode { Cue = "IntensityRaise", SignalName = daliGroupid + "_Intensity_Raise" },
                new DrivingSourceSignalNode { Cue = "IntensityLower", SignalName = daliGroupid + "_Intensity_Lower" },
                new DrivingSourceSignalNode { Cue = "Intensity", SignalName = daliGroupid + "_Intensity" }
            });
        }

        /// <summary>
        /// Adds to the DALI interface connections.
        /// </summary>
        /// <param name="daliInterface">The dali interface.</param>
        /// <param name="group">The group.</param>
        /// <param name="groupId">The group identifier.</param>
        private static void AddToDaliInterfaceConnections(SymbolNode daliInterface, DinDaliGroup group, string groupId)
        {
            // Mirrors PopulateLightConnections from the interface's side: each signal the light
            // drives is a destination here, and each signal the light reads is driven here, with
            // the group number in every cue. Intensity_Target has no light-side partner; it feeds
            // the ballast group level input wired in PopulateLoopGroup.
            daliInterface.Connections.AddRange(new List<SignalNode>
            {
                new DestinationSignalNode { Cue = $"IntensityRaise_{group.GroupNumber}", SignalName = groupId + "_Intensity_Raise" },
                new DestinationSignalNode { Cue = $"IntensityLower_{group.GroupNumber}", SignalName = groupId + "_Intensity_Lower" },
                new DestinationSignalNode { Cue = $"Intensity_{group.GroupNumber}", SignalName = groupId + "_Intensity" },
                new DrivingSourceSignalNode { Cue = $"Intensity_Target_{group.GroupNumber}", SignalName = groupId + "_Intensity_Target" },
                new DrivingSourceSignalNode { Cue = $"Intensity_{group.GroupNumber}_FB", SignalName = groupId + "_Intensity_FB" }
            });

            // Colour-temperature cues are added only for two-channel groups, matching the light's
            // own extra connections.
            if (group.IsTwoChannel)
            {
                daliInterface.Connections.AddRange(new List<SignalNode>
                {
                    new DestinationSignalNode { Cue = $"CCTRaise_{group.GroupNumber}", SignalName = groupId + "_CCT_Raise" },
                    new DestinationSignalNode { Cue = $"CCTLower_{group.GroupNumber}", SignalName = groupId + "_CCT_Lower" },
                    new DestinationSignalNode { Cue = $"CCT_{group.GroupNumber}", SignalName = groupId + "_CCT" },
                    new DestinationSignalNode { Cue = $"MinCCT_{group.GroupNumber}", SignalName = groupId + "_CCT_Min_Fb" },
                    new DestinationSignalNode { Cue = $"MaxCCT_{group.GroupNumber}", SignalName = groupId + "_CCT_Max_Fb" },
                    new DrivingSourceSignalNode { Cue = $"CCT_{group.GroupNumber}_FB", SignalName = groupId + "_CCT_FB" }
                });
            }
        }

        /// <summary>
        /// Checks for heading.
        /// </summary>
        /// <param name="headings">The headings.</param>
        /// <param name="heading">The heading.</param>
        /// <param name="headingFriendlyName">Name of the heading friendly.</param>
        /// <returns>True if the heading is present, else false.</returns>
        private bool CheckForHeading(Dictionary<FieldColumns, int> headings, FieldColumns heading, string headingFriendlyName)
        {
            // Logs a message naming the heading as the user would write it, e.g. 'Fade Rate', and
            // reports whether the heading was found.
            if (headings.ContainsKey(heading))
            {
                return true;
            }

            _errorList.Add($"The CSV file is missing a column heading (row 1) for '{headingFriendlyName}'");
            return false;
        }

        private bool IsValidIpId(string ipId)
        {
            byte ipIdByte;
            try
            {
                // Parses base-16 text. Invalid characters or a value above FF throw and are caught
                // as invalid, e.g. "1G" and "100" both fail.
                ipIdByte = Convert.ToByte(ipId, 16);
            }
            catch
            {
                return false;
            }            
            
            // Accepts 03 through FE inclusive, so 00, 01, 02 and FF are rejected even though they
            // parse.
            return ipIdByte >= 3 && ipIdByte <= 254;
        }
    }
}
