/*
 * Turns a CSV that lists BACnet host devices, remote devices and their objects into a Manifest
 * holding a device tree and one logic subsystem. GenerateManifest checks the arguments, stores the
 * CSV path in the assembly's config file, and passes the file to LoadCsvAndPopulateBACnetDevices.
 * That method maps headings to columns and walks the rows in order: a "hosted" or "remote" row
 * opens a section, and later rows become object nodes under it. An object node may merge an XML
 * device manifest from the CSV's folder, with %pattern% substitutions, before CSV cells override
 * its parameters. Problems collect in _errorList, which each run clears first.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace Zenvatix.Libs.SimplUtility
{
	public class BACnetTransformer : IConfigToCode, ITransformer
	{
		/// <summary>
		/// The kind of section the row walk is in. The latest non-omitted "hosted" or "remote" row
		/// sets it, and it starts at None before either has been seen.
		/// </summary>
		private enum CurrentDeviceType
		{
			None,
			Host,
			RemoteHost
		}

		/// <summary>
		/// Keys for the map from heading to column index built from row 1. A column's value is
		/// usable on a row only when the map holds its key and the row is long enough to reach that
		/// index.
		/// </summary>
		private enum FieldColumns
		{
			Name,
			ObjId,
			DataType,
			Port,
			Units,
			COV,
			Signed,
			Decimals,
			Polarity,
			States,
			CovSub,
			Scan,
			Pri,
			CovLife,
			LogicManifest,
			DeviceManifest,
			Omit,
			Instance,
			Substitutions
		}

		/// <summary>
		/// Ids of the two arguments. ArgDescriptors casts them to int for TransformerArg.Id, so
		/// FilePath is 0 and Processor is 1, and GetArgumentById matches on the same casts.
		/// </summary>
		private enum ArgId
		{
			FilePath,
			Processor
		}

		/// <summary>
		/// The current CSV path. The constructor seeds it from config or the Personal folder, and
		/// each GenerateManifest call replaces it. OutputFileName and ArgDescriptors read it, and
		/// the manifest folder lookup reads it through ArgDescriptors.
		/// </summary>
		private string _filePath;

		/// <summary>
		/// Messages gathered during one GenerateManifest run. Some stop the run and make it return
		/// null. Others, such as a bad substitution entry or a manifest type mismatch, are recorded
		/// while a manifest is still returned, so callers check HasErrors as well as the result.
		/// </summary>
		private List<string> _errorList = new List<string>();

		/// <summary>
		/// Device codes that ProcessHostedRow assigns to hosted object nodes by data type.
		/// ProcessDeviceManifest compares them with the code of the device read from a manifest
		/// file.
		/// </summary>
		private const int _HostedBinaryInputObjectCode = 3049;

		private const int _HostedAnalogInputObjectCode = 3051;

		private const int _HostedMultistateInputObjectCode = 3053;

		private const int _HostedGenericObjectCode = 3061;

		private const int _HostedBinaryValueObjectCode = 3063;

		private const int _HostedAnalogValueObjectCode = 3064;

		private const int _HostedMultistateValueObjectCode = 3065;

		/// <summary>
		/// Device codes for objects under a remote host, chosen in ProcessRemoteDeviceRow. That
		/// method accepts more data types than the hosted side, outputs included.
		/// </summary>
		private const int _RemoteBinaryInputObjectCode = 3055;

		private const int _RemoteBinaryOutputObjectCode = 3056;

		private const int _RemoteAnalogInputObjectCode = 3057;

		private const int _RemoteAnalogOutputObjectCode = 3058;

		private const int _RemoteMultistateInputObjectCode = 3059;

		private const int _RemoteMultistateOutputObjectCode = 3060;

		private const int _RemoteGenericObjectCode = 3062;

		private const int _RemoteBinaryValueObjectCode = 3066;

		private const int _RemoteAnalogValueObjectCode = 3067;

		private const int _RemoteMultistateValueObjectCode = 3068;

		public string FriendlyName => "BACnet Device Tree Builder";

		public string Description => "Converts the input CSV into a program with the BACnet objects populated.  Suggested by Alex Sample of Sample Integration Ltd.  For suggestions or bug reports, please contact support@vendor.example.";

		public string Publisher => "Zenvatix Limited";

		public string Copyright => "Copyright (c) Zenvatix Limited 2020";

		/// <summary>
		/// Read from the executing assembly's metadata on every get.
		/// </summary>
		public string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

		/// <summary>
		/// Names the output after the CSV: a path ending in site.csv gives site.smw. Before a CSV
		/// is chosen, _filePath may be a folder, and the folder's last name segment is used
		/// instead. The fixed name is returned only when no file name part can be taken from the
		/// path.
		/// </summary>
		public string OutputFileName
		{
			get
			{
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(_filePath);
				if (string.IsNullOrEmpty(fileNameWithoutExtension))
				{
					return "SIMPLified Auto Generated BACnet.smw";
				}
				return fileNameWithoutExtension + ".smw";
			}
		}

		/// <summary>
		/// Built fresh on every get, so the FilePath argument's ArgValue shows _filePath at that
		/// moment. Filter uses the file dialog format of label and pattern pairs joined by |.
		/// ProcessDeviceManifest passes this list to GetWorkingDirectory, so manifests are found
		/// beside the CSV last given to GenerateManifest.
		/// </summary>
		public IEnumerable<TransformerArg> ArgDescriptors => new List<TransformerArg>
		{
			new TransformerArg
			{
				Id = (int)ArgId.FilePath,
				Name = "BACnet CSV file path",
				Description = "The full path to the CSV BACnet description document",
				ArgType = TransformerArg.SupportedType.FilePath,
				Mandatory = true,
				ArgValue = _filePath,
				ArgData = new Dictionary<string, object>
				{
					{
						"Filter",
						"BACnet Config CSV Files (*.csv)|*.csv|All Files (*.*)|*.*"
					}
				}
			}, new TransformerArg
			{
				Id = (int)ArgId.Processor,
				Name = "Processor Type",
				Description = "The model name for the processor to build for",
				ArgType = TransformerArg.SupportedType.Processor,
				Mandatory = true,
				ArgValue = "CP3",
				ArgData = new Dictionary<string, object>()
			} };

		/// <summary>
		/// Returns the live list, so its contents change with the next GenerateManifest run.
		/// </summary>
		public IEnumerable<string> ErrorLog => _errorList;

		public bool HasErrors => _errorList.Count > 0;

		/// <summary>
		/// A new empty dictionary on each get.
		/// </summary>
		public IDictionary<string, string> Attributes => new Dictionary<string, string>();

		public int CreditsConsumedOnSuccess => 1;

		public bool CanDemo => false;

		public string Notice => "";

		public string Epilogue => _epilogue;

		public bool SaveSmw => true;

		public bool NoCompile => false;

		private string _epilogue;

		/// <summary>
		/// Loads the epilogue text from an embedded resource and picks the starting CSV path. A
		/// config file beside the assembly that holds a non-empty BACnetLastFilePath supplies that
		/// path. In every other case the user's Personal folder is used, so the file argument
		/// starts at a folder until a CSV is chosen.
		/// </summary>
		public BACnetTransformer()
		{
			using (StreamReader streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("BACnetTransformer.epilogue.txt")))
			{
				_epilogue = streamReader.ReadToEnd();
			}
			Configuration configuration = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
			if (configuration.HasFile)
			{
				if (configuration.AppSettings.Settings["BACnetLastFilePath"] == null || string.IsNullOrEmpty(configuration.AppSettings.Settings["BACnetLastFilePath"].Value))
				{
					_filePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				}
				else
				{
					_filePath = configuration.AppSettings.Settings["BACnetLastFilePath"].Value;
				}
			}
			else
			{
				_filePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			}
		}

		/// <summary>
		/// Matches on TransformerArg.Id, which ArgDescriptors sets from ArgId.
		/// </summary>
		private object GetArgumentById(IEnumerable<TransformerArg> args, ArgId id)
		{
			// Returns null both when no argument has the id and when that argument's value is
			// null; callers treat the two cases alike.
			TransformerArg transformerArg = args.FirstOrDefault(a => a.Id == (int)id);
			if (transformerArg == null)
			{
				return null;
			}
			return transformerArg.ArgValue;
		}

		/// <summary>
		/// Forwards to the single-argument overload without passing demoMode on.
		/// </summary>
		public Manifest GenerateManifest(IEnumerable<TransformerArg> args, bool demoMode = true)
		{
			return GenerateManifest(args);
		}

		public Manifest GenerateManifest(IEnumerable<TransformerArg> args)
		{
			// Clearing first keeps messages from an earlier run out of ErrorLog and HasErrors.
			_errorList.Clear();
			_filePath = GetArgumentById(args, ArgId.FilePath) as string;
			if (string.IsNullOrEmpty(_filePath))
			{
				_errorList.Add("The CSV filepath cannot be empty.");
				return null;
			}
			// The path is written to BACnetLastFilePath before the existence check, so even a path
			// to a missing file becomes the next default that the constructor reads back.
			Configuration configuration = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
			if (configuration.AppSettings.Settings["BACnetLastFilePath"] == null)
			{
				configuration.AppSettings.Settings.Add("BACnetLastFilePath", _filePath);
			}
			else
			{
				configuration.AppSettings.Settings["BACnetLastFilePath"].Value = _filePath;
			}
			configuration.Save();
			if (!File.Exists(_filePath))
			{
				_errorList.Add("The BACnet CSV file doesn't exist: " + _filePath);
				return null;
			}
			Manifest manifest = new Manifest();
			// Any argument value that is not a string becomes null through the as cast and is
			// reported the same as a missing name.
			string processor = GetArgumentById(args, ArgId.Processor) as string;
			if (string.IsNullOrEmpty(processor))
			{
				_errorList.Add("The processor name is missing.");
				return null;
			}
			manifest.ProgramInfo = new ProgramHeaderInfo
			{
				ProcessorDeviceName = processor,
				ProgramIdTag = "BACnet"
			};
			// The tree and logic lists start empty and are filled in place by
			// LoadCsvAndPopulateBACnetDevices. External logic manifests go into the BACnet Logic
			// subsystem's Children, not into the top-level logic list.
			manifest.Devices = new DeviceTree();
			manifest.Devices.BACnetDevices = new List<BACnetDeviceTreeNode>();
			manifest.Logic = new List<LogicNode>();
			SubSystemNode subSystemNode = new SubSystemNode
			{
				Comment = "BACnet Logic",
				Children = new List<LogicNode>()
			};
			manifest.Logic.Add(subSystemNode);
			// A false return means a required heading is missing, and the reason is already in
			// _errorList.
			if (!LoadCsvAndPopulateBACnetDevices(manifest.Devices.BACnetDevices, subSystemNode.Children, GetArgumentById(args, ArgId.FilePath) as string))
			{
				return null;
			}
			return manifest;
		}

		/// <summary>
		/// Resolves the file argument to an absolute path and returns its folder, so
		/// C:\jobs\site.csv gives C:\jobs. A relative path is resolved against the process's
		/// current directory. Returns null when the argument is absent or empty.
		/// </summary>
		public string GetWorkingDirectory(IEnumerable<TransformerArg> args)
		{
			object filePath = GetArgumentById(args, ArgId.FilePath);
			if (filePath == null || string.IsNullOrEmpty(filePath.ToString()))
			{
				return null;
			}
			return Path.GetDirectoryName(Path.GetFullPath(filePath.ToString()));
		}

		/// <summary>
		/// There is no follow-up work after a successful run, so this always reports true.
		/// </summary>
		public bool OnSuccessfulCompletion()
		{
			return true;
		}

		/// <summary>
		/// Reads row 1 as headings, then walks each later row once, building the device tree into
		/// devices and external logic nodes into logic. Returns false only when the DataType, ID or
		/// Name heading is missing. Problems on individual rows are logged and the walk carries on.
		/// </summary>
		private bool LoadCsvAndPopulateBACnetDevices(List<BACnetDeviceTreeNode> devices, List<LogicNode> logic, string filePath)
		{
			using (TextFieldParser parser = new TextFieldParser(filePath))
			{
				parser.TextFieldType = FieldType.Delimited;
				parser.SetDelimiters(",");
				// With quoting off, quote marks stay in the cell text and every comma splits a
				// cell. The Substitutions cell therefore separates its entries with | and =.
				parser.HasFieldsEnclosedInQuotes = false;
				// Because of trimming, a cell holding only spaces counts as empty in the checks
				// below. Such a cell neither omits a row nor overrides a parameter.
				parser.TrimWhiteSpace = true;
				// An empty file has no headings, so the heading checks report DataType missing.
				string[] csvHeadings = parser.ReadFields() ?? new string[0];
				Dictionary<FieldColumns, int> headings = new Dictionary<FieldColumns, int>();
				for (int i = 0; i < csvHeadings.Length; i++)
				{
					FieldColumns? fieldHeading = null;
					// Headings are matched without regard to case, so DataType, datatype and
					// DATATYPE all map. Unknown headings are ignored.
					switch (csvHeadings[i].ToLower())
					{
					case "datatype":
						fieldHeading = FieldColumns.DataType;
						break;
					case "id":
						fieldHeading = FieldColumns.ObjId;
						break;
					case "name":
						fieldHeading = FieldColumns.Name;
						break;
					case "portnumber":
						fieldHeading = FieldColumns.Port;
						break;
					case "units":
						fieldHeading = FieldColumns.Units;
						break;
					case "covinc":
						fieldHeading = FieldColumns.COV;
						break;
					case "sign":
						fieldHeading = FieldColumns.Signed;
						break;
					case "decimals":
						fieldHeading = FieldColumns.Decimals;
						break;
					case "polarity":
						fieldHeading = FieldColumns.Polarity;
						break;
					case "states":
						fieldHeading = FieldColumns.States;
						break;
					case "covsub":
						fieldHeading = FieldColumns.CovSub;
						break;
					case "scan":
						fieldHeading = FieldColumns.Scan;
						break;
					case "priority":
						fieldHeading = FieldColumns.Pri;
						break;
					case "covlife":
						fieldHeading = FieldColumns.CovLife;
						break;
					case "logicmanifest":
						fieldHeading = FieldColumns.LogicManifest;
						break;
					case "devicemanifest":
						fieldHeading = FieldColumns.DeviceManifest;
						break;
					case "omit":
						fieldHeading = FieldColumns.Omit;
						break;
					case "instance":
						fieldHeading = FieldColumns.Instance;
						break;
					case "substitutions":
						fieldHeading = FieldColumns.Substitutions;
						break;
					}
					// When a heading appears twice, the first column wins and the later one is
					// ignored.
					if (fieldHeading.HasValue && !headings.ContainsKey(fieldHeading.Value))
					{
						headings.Add(fieldHeading.Value, i);
					}
				}
				// Only these three headings are required. Every other column is optional and is
				// checked for presence on each row.
				if (!headings.ContainsKey(FieldColumns.DataType))
				{
					_errorList.Add("The CSV file is missing a column heading (row 1) for 'DataType' (BACnet Object Type)");
					return false;
				}
				if (!headings.ContainsKey(FieldColumns.ObjId))
				{
					_errorList.Add("The CSV file is missing a column heading (row 1) for 'ID' (BACnet Object ID)");
					return false;
				}
				if (!headings.ContainsKey(FieldColumns.Name))
				{
					_errorList.Add("The CSV file is missing a column heading (row 1) for 'Name' (BACnet Object UNIQUE Name)");
					return false;
				}
				// State carried across rows: the current section type, a running counter for
				// default instance names, the latest host and remote host nodes, and whether the
				// current section was omitted.
				CurrentDeviceType currentDeviceType = CurrentDeviceType.None;
				int deviceIdx = 0;
				// The host node reaches devices only once, after the loop. Each new "hosted" row
				// replaces it, so only the node from the last hosted section is added. Remote
				// hosts are added as their rows are read, so they come before it.
				BACnetHostDeviceNode hostNode = new BACnetHostDeviceNode();
				BACnetRemoteHostDeviceNode remoteHostNode = new BACnetRemoteHostDeviceNode();
				bool skipSection = false;
				while (!parser.EndOfData)
				{
					string[] fields = parser.ReadFields();
					// Any non-empty Omit cell skips the row. For example, "x" or "no" both omit
					// it. A row may end before its optional cells, which then count as empty.
					if (!headings.ContainsKey(FieldColumns.Omit) || headings[FieldColumns.Omit] >= fields.Length || string.IsNullOrEmpty(fields[headings[FieldColumns.Omit]]))
					{
						// The id and substitutions are built for every non-omitted row, section
						// rows included. Each such row advances the counter that DeriveDeviceId
						// uses.
						string deviceId = DeriveDeviceId(headings, fields, ref deviceIdx);
						List<Substitution> subs = GenerateSubstitutions(deviceId, headings, fields);
						// A section row is one whose DataType cell reads "hosted" or "remote", in
						// any case.
						if (fields[headings[FieldColumns.DataType]].ToLower() == "hosted")
						{
							skipSection = false;
							currentDeviceType = CurrentDeviceType.Host;
							hostNode = CreateHostDeviceNode(headings, fields);
						}
						else if (fields[headings[FieldColumns.DataType]].ToLower() == "remote")
						{
							skipSection = false;
							currentDeviceType = CurrentDeviceType.RemoteHost;
							remoteHostNode = CreateRemoteHostDeviceNode(headings, fields);
							devices.Add(remoteHostNode);
						}
						else if (!skipSection)
						{
							// A data row goes under the host when the current section is Host, and
							// under the latest remote host otherwise. A node whose data type
							// matched no case keeps a null DeviceCode and is dropped; "ao" inside
							// a hosted section is one example.
							if (currentDeviceType == CurrentDeviceType.Host)
							{
								BACnetHostedDeviceNode hostedNode = ProcessHostedRow(headings, fields, deviceId, logic, subs);
								if (hostedNode.DeviceCode.HasValue)
								{
									hostNode.Devices.Add(hostedNode);
								}
							}
							else
							{
								BACnetRemoteDeviceNode remoteNode = ProcessRemoteDeviceRow(headings, fields, deviceId, logic, subs);
								if (remoteNode.DeviceCode.HasValue)
								{
									remoteHostNode.Devices.Add(remoteNode);
								}
							}
						}
						// A non-empty LogicManifest cell adds an external logic node for any
						// non-omitted row, carrying that row's substitutions.
						if (headings.ContainsKey(FieldColumns.LogicManifest) && headings[FieldColumns.LogicManifest] < fields.Length && !string.IsNullOrEmpty(fields[headings[FieldColumns.LogicManifest]]))
						{
							logic.Add(new ExternalLogicManifestNode
							{
								Comment = "Imported\\\\" + fields[headings[FieldColumns.LogicManifest]],
								ExternalManifest = fields[headings[FieldColumns.LogicManifest]],
								Substitutions = subs
							});
						}
					}
					else if (fields[headings[FieldColumns.DataType]].ToLower() == "hosted" || fields[headings[FieldColumns.DataType]].ToLower() == "remote")
					{
						// An omitted section row sets skipSection, so its data rows add no device
						// nodes until the next non-omitted "hosted" or "remote" row clears the
						// flag. An omitted data row skips only itself.
						skipSection = true;
					}
				}
				// The host node goes last in the device list, after every remote host.
				devices.Add(hostNode);
			}
			return true;
		}

		/// <summary>
		/// Advances the shared counter on every call. It then returns the Instance cell when that
		/// cell is present and non-empty, and otherwise a generated name padded to two digits: the
		/// 3rd call gives [BACnet-03], the 12th [BACnet-12] and the 105th [BACnet-105]. A row with
		/// its own Instance still uses up a number.
		/// </summary>
		private string DeriveDeviceId(Dictionary<FieldColumns, int> headings, string[] fields, ref int deviceIdx)
		{
			deviceIdx++;
			if (!headings.ContainsKey(FieldColumns.Instance) || headings[FieldColumns.Instance] >= fields.Length || string.IsNullOrEmpty(fields[headings[FieldColumns.Instance]]))
			{
				return $"[BACnet-{deviceIdx:00}]";
			}
			return fields[headings[FieldColumns.Instance]];
		}

		/// <summary>
		/// The list always starts with bacnetDevice bound to the row's device id, followed by pairs
		/// from the Substitutions cell. For example, "zone=North|floor=2" adds zone to North and
		/// floor to 2. An entry that does not split into exactly two parts on =, such as "a=b=c" or
		/// the empty entry after a trailing |, is logged and skipped while the other entries still
		/// apply.
		/// </summary>
		private List<Substitution> GenerateSubstitutions(string deviceId, Dictionary<FieldColumns, int> headings, string[] fields)
		{
			List<Substitution> substitutions = new List<Substitution>
			{
				new Substitution
				{
					Pattern = "bacnetDevice",
					Value = deviceId
				}
			};
			if (headings.ContainsKey(FieldColumns.Substitutions) && headings[FieldColumns.Substitutions] < fields.Length && !string.IsNullOrEmpty(fields[headings[FieldColumns.Substitutions]]))
			{
				string[] entries = fields[headings[FieldColumns.Substitutions]].Split('|');
				foreach (string entry in entries)
				{
					string[] pair = entry.Split('=');
					if (pair.Length == 2)
					{
						substitutions.Add(new Substitution
						{
							Pattern = pair[0],
							Value = pair[1]
						});
					}
					else
					{
						_errorList.Add($"Unable to parse the substitution paramater '{entry}'. Possible substitution error!");
					}
				}
			}
			return substitutions;
		}

		/// <summary>
		/// Sets ObjectName and ObjectID from the section row and starts empty connection and child
		/// lists; the main loop adds ProcessHostedRow's results to the child list.
		/// </summary>
		private BACnetHostDeviceNode CreateHostDeviceNode(Dictionary<FieldColumns, int> headings, string[] fields)
		{
			BACnetHostDeviceNode hostNode = new BACnetHostDeviceNode();
			hostNode.Parameters = new List<ParameterNode>();
			hostNode.Parameters.Add(new ParameterNode
			{
				Name = "ObjectName",
				Value = fields[headings[FieldColumns.Name]]
			});
			hostNode.Parameters.Add(new ParameterNode
			{
				Name = "ObjectID",
				Value = fields[headings[FieldColumns.ObjId]]
			});
			hostNode.Connections = new List<SignalNode>();
			hostNode.Devices = new List<BACnetDeviceTreeNode>();
			return hostNode;
		}

		/// <summary>
		/// Unlike the host node, a remote host gets only ObjectID; its Name cell is not copied.
		/// </summary>
		private BACnetRemoteHostDeviceNode CreateRemoteHostDeviceNode(Dictionary<FieldColumns, int> headings, string[] fields)
		{
			BACnetRemoteHostDeviceNode remoteHostNode = new BACnetRemoteHostDeviceNode();
			remoteHostNode.Parameters = new List<ParameterNode>();
			remoteHostNode.Parameters.Add(new ParameterNode
			{
				Name = "ObjectID",
				Value = fields[headings[FieldColumns.ObjId]]
			});
			remoteHostNode.Connections = new List<SignalNode>();
			remoteHostNode.Devices = new List<BACnetDeviceTreeNode>();
			return remoteHostNode;
		}

		/// <summary>
		/// Builds one hosted object node. ObjectName and ObjectID come first, then the lower-cased
		/// DataType chooses the device code, the manifest merge and the CSV overrides. Data types
		/// other than ai, av, bi, bv, mi and mv leave DeviceCode unset.
		/// </summary>
		private BACnetHostedDeviceNode ProcessHostedRow(Dictionary<FieldColumns, int> headings, string[] fields, string deviceId, List<LogicNode> logic, List<Substitution> subs)
		{
			BACnetHostedDeviceNode hostedNode = new BACnetHostedDeviceNode();
			hostedNode.Parameters = new List<ParameterNode>();
			hostedNode.Parameters.Add(new ParameterNode
			{
				Name = "ObjectName",
				Value = fields[headings[FieldColumns.Name]]
			});
			hostedNode.Parameters.Add(new ParameterNode
			{
				Name = "ObjectID",
				Value = fields[headings[FieldColumns.ObjId]]
			});
			hostedNode.Connections = new List<SignalNode>();
			switch (fields[headings[FieldColumns.DataType]].ToLower())
			{
			case "ai":
				hostedNode.DeviceCode = _HostedAnalogInputObjectCode;
				// The manifest merge runs before the overrides, so non-empty CSV cells replace
				// parameter values the manifest supplied. Empty cells leave those values as the
				// manifest set them.
				ProcessDeviceManifest(hostedNode, headings, fields, subs);
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Units, "Units");
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.COV, "COV Increment");
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Signed, "Signed");
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Decimals, "DecimalPlace");
				break;
			case "av":
				hostedNode.DeviceCode = _HostedAnalogValueObjectCode;
				ProcessDeviceManifest(hostedNode, headings, fields, subs);
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Units, "Units");
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.COV, "COV Increment");
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Signed, "Signed");
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Decimals, "DecimalPlace");
				break;
			case "bi":
				hostedNode.DeviceCode = _HostedBinaryInputObjectCode;
				ProcessDeviceManifest(hostedNode, headings, fields, subs);
				ConditionalOverrideParameter(hostedNode.Parameters, headings, fields, FieldColumns.Polarity, "Polarity");
				break;
			case "bv":
				hostedNode.DeviceCode = _HostedBinaryValueObjectCode;
				ProcessDeviceManifest(hostedNode, headings, fields, subs);
				break;
			case "mi":
				hostedNode.DeviceCode = _HostedMultistateInputObjectCode;
				ProcessDeviceManifest(hostedNode, headings, fields, subs);
				break;
			case "mv":
				hostedNode.DeviceCode = _HostedMultistateValueObjectCode;
				ProcessDeviceManifest(hostedNode, headings, fields, subs);
				break;
			}
			return hostedNode;
		}

		/// <summary>
		/// Remote counterpart of ProcessHostedRow. Only ObjectID is copied from the row, and nine
		/// data types are accepted: ai, ao, av, bi, bo, bv, mi, mv and mo.
		/// </summary>
		private BACnetRemoteDeviceNode ProcessRemoteDeviceRow(Dictionary<FieldColumns, int> headings, string[] fields, string deviceId, List<LogicNode> logic, List<Substitution> subs)
		{
			BACnetRemoteDeviceNode remoteNode = new BACnetRemoteDeviceNode();
			remoteNode.Parameters = new List<ParameterNode>();
			remoteNode.Parameters.Add(new ParameterNode
			{
				Name = "ObjectID",
				Value = fields[headings[FieldColumns.ObjId]]
			});
			remoteNode.Connections = new List<SignalNode>();
			switch (fields[headings[FieldColumns.DataType]].ToLower())
			{
			case "ai":
				remoteNode.DeviceCode = _RemoteAnalogInputObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Signed, "Signed");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Decimals, "DecimalPlace");
				// Subscribe COV, Scan Rate, Priority and COV Lifetime are applied for every remote
				// type. Only the analog types also take Signed and DecimalPlace.
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "ao":
				remoteNode.DeviceCode = _RemoteAnalogOutputObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Signed, "Signed");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Decimals, "DecimalPlace");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "av":
				remoteNode.DeviceCode = _RemoteAnalogValueObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Signed, "Signed");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Decimals, "DecimalPlace");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "bi":
				remoteNode.DeviceCode = _RemoteBinaryInputObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "bo":
				remoteNode.DeviceCode = _RemoteBinaryOutputObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "bv":
				remoteNode.DeviceCode = _RemoteBinaryValueObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "mi":
				remoteNode.DeviceCode = _RemoteMultistateInputObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "mv":
				remoteNode.DeviceCode = _RemoteMultistateValueObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			case "mo":
				remoteNode.DeviceCode = _RemoteMultistateOutputObjectCode;
				ProcessDeviceManifest(remoteNode, headings, fields, subs);
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovSub, "Subscribe COV");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Scan, "Scan Rate");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.Pri, "Priority");
				ConditionalOverrideParameter(remoteNode.Parameters, headings, fields, FieldColumns.CovLife, "COV Lifetime");
				break;
			}
			return remoteNode;
		}

		/// <summary>
		/// Merges a device definition from the XML manifest named in the row's DeviceManifest cell
		/// into node: its device name, connections and parameters, each with substitutions applied.
		/// Returns true when there is nothing to merge or the merge ran. A missing file, a load
		/// failure or a manifest without a device logs a message and returns false.
		/// </summary>
		private bool ProcessDeviceManifest(BACnetDeviceTreeNode node, Dictionary<FieldColumns, int> headings, string[] fields, List<Substitution> subs)
		{
			if (headings.ContainsKey(FieldColumns.DeviceManifest) && headings[FieldColumns.DeviceManifest] < fields.Length && !string.IsNullOrEmpty(fields[headings[FieldColumns.DeviceManifest]]))
			{
				string manifestName = fields[headings[FieldColumns.DeviceManifest]];
				// The name is joined with a backslash, so a cell such as sub\ai.xml reaches a
				// subfolder of the CSV's folder. GetWorkingDirectory gets that folder from the
				// _filePath value carried by ArgDescriptors.
				string manifestPath = GetWorkingDirectory(ArgDescriptors) + "\\" + manifestName;
				if (File.Exists(manifestPath))
				{
					Manifest manifest;
					// Any open or deserialize failure is caught and reported with the manifest
					// name and the exception message.
					try
					{
						using (FileStream stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							manifest = (Manifest)new XmlSerializer(typeof(Manifest)).Deserialize(stream);
						}
					}
					catch (Exception ex)
					{
						_errorList.Add(string.Format("Failed to load the manifest '{0}': {1}", manifestName, ex.Message));
						return false;
					}
					BACnetDeviceTreeNode deviceFromManifest = GetDeviceFromManifest(manifest);
					if (deviceFromManifest == null)
					{
						_errorList.Add(string.Format("The manifest '{0}' did not include a device defintion.", manifestName));
						return false;
					}
					// A device code mismatch is logged, but the merge continues, so the node keeps
					// its own code together with the manifest's connections and parameters.
					if (node.DeviceCode != deviceFromManifest.DeviceCode)
					{
						_errorList.Add(string.Format("The manifest '{0}' device does not match the specified BACnet datatype", manifestName));
					}
					if (!string.IsNullOrEmpty(deviceFromManifest.DeviceName))
					{
						// Only a non-empty manifest device name replaces the node's name.
						node.DeviceName = ApplySubstitutions(deviceFromManifest.DeviceName, subs);
					}
					if (deviceFromManifest.Connections != null)
					{
						foreach (SignalNode connection in deviceFromManifest.Connections)
						{
							// Connections are copied as new nodes of the same kind. Only the two
							// signal kinds tested here are carried over; any other kind is
							// dropped.
							if (connection is DestinationSignalNode)
							{
								node.Connections.Add(new DestinationSignalNode
								{
									Cue = connection.Cue,
									SignalName = ApplySubstitutions(connection.SignalName, subs)
								});
							}
							else if (connection is DrivingSourceSignalNode)
							{
								node.Connections.Add(new DrivingSourceSignalNode
								{
									Cue = connection.Cue,
									SignalName = ApplySubstitutions(connection.SignalName, subs)
								});
							}
						}
					}
					if (deviceFromManifest.Parameters != null)
					{
						// Manifest parameters are appended after the ones set from the row. The
						// overrides that follow find them by exact name.
						foreach (ParameterNode parameter in deviceFromManifest.Parameters)
						{
							node.Parameters.Add(new ParameterNode
							{
								Name = parameter.Name,
								Value = ApplySubstitutions(parameter.Value, subs)
							});
						}
					}
				}
				else
				{
					_errorList.Add(string.Format("Failed to load the manifest '{0}': File not found!", manifestName));
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Replaces each %Pattern% token with its value, one substitution at a time in list order,
		/// so a value that contains a later %token% is expanded as well. With
		/// bacnetDevice=[BACnet-02], "%bacnetDevice%.Temp" becomes "[BACnet-02].Temp". Matching is
		/// case-sensitive, and tokens with no matching substitution stay as written. A null or
		/// empty template gives an empty string.
		/// </summary>
		private string ApplySubstitutions(string template, List<Substitution> substitutions)
		{
			if (string.IsNullOrEmpty(template))
			{
				return string.Empty;
			}
			if (substitutions != null)
			{
				string result = template;
				foreach (Substitution substitution in substitutions)
				{
					result = result.Replace("%" + substitution.Pattern + "%", substitution.Value);
				}
				return result;
			}
			return template;
		}

		/// <summary>
		/// Reads the first device in the manifest's BACnet list. For a host it returns the host's
		/// first child as a hosted node, and for a remote host the first child as a remote node.
		/// Returns null when any level is missing or empty, when the first entry is neither kind,
		/// or when the child is not of the expected type.
		/// </summary>
		private BACnetDeviceTreeNode GetDeviceFromManifest(Manifest manifest)
		{
			if (manifest != null && manifest.Devices != null && manifest.Devices.BACnetDevices != null && manifest.Devices.BACnetDevices.Count > 0)
			{
				BACnetDeviceTreeNode firstDevice = manifest.Devices.BACnetDevices[0];
				if (firstDevice is BACnetHostDeviceNode)
				{
					BACnetHostDeviceNode hostNode = firstDevice as BACnetHostDeviceNode;
					if (hostNode.Devices != null && hostNode.Devices.Count > 0)
					{
						return hostNode.Devices[0] as BACnetHostedDeviceNode;
					}
				}
				else if (firstDevice is BACnetRemoteHostDeviceNode)
				{
					BACnetRemoteHostDeviceNode remoteHostNode = firstDevice as BACnetRemoteHostDeviceNode;
					if (remoteHostNode.Devices != null && remoteHostNode.Devices.Count > 0)
					{
						return remoteHostNode.Devices[0] as BACnetRemoteDeviceNode;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Adds paramName with the row's cell when the column is present and non-empty, and with
		/// defaultValue otherwise. Any exception is logged rather than thrown. Unlike
		/// ConditionalOverrideParameter, it always appends, even when the name already exists.
		/// </summary>
		private void AddParameter(List<ParameterNode> paramList, Dictionary<FieldColumns, int> headings, string[] fields, FieldColumns col, string paramName, string defaultValue)
		{
			try
			{
				if (!headings.ContainsKey(col) || headings[col] >= fields.Length || string.IsNullOrEmpty(fields[headings[col]]))
				{
					paramList.Add(new ParameterNode
					{
						Name = paramName,
						Value = defaultValue
					});
				}
				else
				{
					paramList.Add(new ParameterNode
					{
						Name = paramName,
						Value = fields[headings[col]]
					});
				}
			}
			catch (Exception ex)
			{
				_errorList.Add("An error occurred while adding a parameter: " + ex.Message);
			}
		}

		/// <summary>
		/// Sets paramName from the column only when the cell is present and non-empty. The first
		/// parameter with exactly that name, compared case-sensitively, gets the new value;
		/// otherwise a new parameter is appended. If a manifest holds Units = noUnits, a Units cell
		/// of degC changes that entry to degC, while an empty Units cell leaves it as noUnits.
		/// </summary>
		private void ConditionalOverrideParameter(List<ParameterNode> paramList, Dictionary<FieldColumns, int> headings, string[] fields, FieldColumns col, string paramName)
		{
			if (headings.ContainsKey(col) && headings[col] < fields.Length && !string.IsNullOrEmpty(fields[headings[col]]))
			{
				ParameterNode parameterNode = paramList.FirstOrDefault(p => p.Name == paramName);
				if (parameterNode != null)
				{
					parameterNode.Value = fields[headings[col]];
				}
				else
				{
					paramList.Add(new ParameterNode
					{
						Name = paramName,
						Value = fields[headings[col]]
					});
				}
			}
		}
	}
}
