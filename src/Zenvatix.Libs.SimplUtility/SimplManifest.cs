/*
 * Defines the XML shape of a SIMPL manifest for XmlSerializer: a root holding program header info,
 * a dependency list, a device tree and a logic tree. Abstract base classes paired with typed
 * XmlArrayItem lists let one list hold several node kinds. Each kind is written under its own
 * element name, and the same name selects the class when the XML is read back. Cresnet and
 * Ethernet devices nest through SubDevices and subsystems nest logic through Children.
 * External*Node entries name another manifest file plus substitution pairs instead of listing
 * content inline. TransformerArg carries no XML attributes and describes the arguments passed to
 * the ITransformer methods.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zenvatix.Libs.SimplUtility
{
    /// <summary>
    /// Manifest has no constructor, so Dependencies, Devices and Logic stay null until assigned,
    /// and XmlSerializer omits null lists and objects from the output.
    /// </summary>
    [XmlRoot(ElementName = "SimplManifest", Namespace = "http://www.zenvatix.com")]
    public class Manifest
    {
        /// <summary>
        /// The getter always returns the same namespace/schema pair for the xsi:schemaLocation
        /// attribute. The empty setter is there because XmlSerializer only handles public
        /// read-write properties, and it also means any value read from XML is discarded.
        /// </summary>
        [XmlAttribute(AttributeName = "schemaLocation", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
        public string schemaLocation { get {return "http://www.zenvatix.com http://research.zenvatix.com/schema/2020/SIMPLManifest.xsd";} set { } }
        [XmlElement("ProgramInfo")]
        public ProgramHeaderInfo ProgramInfo { get; set; }
        /// <summary>
        /// Each string becomes a Module element inside Dependencies.
        /// </summary>
        [XmlArray("Dependencies"),XmlArrayItem("Module")]
        public List<string> Dependencies { get; set; }
        [XmlElement("DeviceTree")]
        public DeviceTree Devices { get; set; }
        /// <summary>
        /// Items are written as Symbol, SubSystem or Reference according to their runtime type. A
        /// new LogicNode subclass must be listed here and in SubSystemNode.Children, or serializing
        /// an instance of it fails.
        /// </summary>
        [XmlArray("LogicTree"),XmlArrayItem("Symbol",typeof(SymbolNode)),XmlArrayItem("SubSystem",typeof(SubSystemNode)),XmlArrayItem("Reference", typeof(ExternalLogicManifestNode))]
        public List<LogicNode> Logic { set; get; }
    }

    /// <summary>
    /// Every member is a plain string element, and a null member is left out of the XML rather than
    /// written empty.
    /// </summary>
    public class ProgramHeaderInfo
    {
        [XmlElement("ProcessorDeviceName")]
        public string ProcessorDeviceName { get; set; }
        [XmlElement("Programmer")]
        public string Programmer { get; set; }
        [XmlElement("Dealer")]
        public string Dealer { get; set; }
        [XmlElement("ProjectName")]
        public string ProjectName { get; set; }
        [XmlElement("ProjectNo")]
        public string ProjectNo { get; set; }
        [XmlElement("ProjectComment")]
        public string ProjectComment { get; set; }
        [XmlElement("ProgramIdTag")]
        public string ProgramIdTag { get; set; }
    }

    /// <summary>
    /// Written as a Definition element with Pattern and Value children, and shared by all three
    /// External*Node classes.
    /// </summary>
    public class Substitution
    {
        [XmlElement("Pattern")] 
        public string Pattern { get; set; }
        [XmlElement("Value")]
        public string Value { get; set; }
    }
    
    #region Logic Classes

        /// <summary>
        /// Never written as an element of its own: only Comment is shared, and the element name in
        /// a logic list comes from the subclass mapping.
        /// </summary>
        public abstract class LogicNode
        {
            [XmlElement("Comment")]
            public string Comment { get; set; }
        }

        public class SymbolNode : LogicNode
        {
            /// <summary>
            /// The property is SymbolName, but the XML element is Type, so renaming either side
            /// changes how existing files read.
            /// </summary>
            [XmlElement("Type")]
            public string SymbolName { get; set; }
            [XmlArray("Parameters"),XmlArrayItem("Parameter")]
            public List<ParameterNode> Parameters { get; set; }
            /// <summary>
            /// Inputs and outputs share one list in insertion order, and the class alone decides
            /// the element name: DestinationSignalNode becomes SignalIn and DrivingSourceSignalNode
            /// becomes SignalOut.
            /// </summary>
            [XmlArray("Connections"), XmlArrayItem("SignalIn",typeof(DestinationSignalNode)), XmlArrayItem("SignalOut",typeof(DrivingSourceSignalNode))]
            public List<SignalNode> Connections { get; set; }
            
            /// <summary>
            /// Lists start empty rather than null, so callers can Add at once. An empty list is
            /// written as an empty element instead of being omitted.
            /// </summary>
            public SymbolNode()
            {
                Parameters = new List<ParameterNode>();
                Connections = new List<SignalNode>();
            }
        }

        public class SubSystemNode : LogicNode
        {
            /// <summary>
            /// Uses the same three item mappings as Manifest.Logic, so subsystems can nest to any
            /// depth.
            /// </summary>
            [XmlArray("Children"),XmlArrayItem("Symbol",typeof(SymbolNode)),XmlArrayItem("SubSystem",typeof(SubSystemNode)),XmlArrayItem("Reference", typeof(ExternalLogicManifestNode))]
            public List<LogicNode> Children { get; set; }

            public SubSystemNode()
            {
                Children = new List<LogicNode>();
            }
        }

        /// <summary>
        /// Stands in the logic tree for content kept in another manifest, whose path is written as
        /// the FilePath element.
        /// </summary>
        public class ExternalLogicManifestNode : LogicNode
        {
            [XmlElement("FilePath")]
            public string ExternalManifest { get; set; }
            
            [XmlArray("Substitutions"), XmlArrayItem("Definition")]
            public List<Substitution> Substitutions { get; set; }

            public ExternalLogicManifestNode()
            {
                Substitutions = new List<Substitution>();
            }
        }

        /// <summary>
        /// For example, Name "Speed" and Value "10" are written as &lt;Parameter
        /// name="Speed"&gt;10&lt;/Parameter&gt;.
        /// </summary>
        public class ParameterNode
        {
            [XmlAttribute("name")]
            public string Name { get; set; }
            [XmlText]
            public string Value { get; set; }
        }

        /// <summary>
        /// For example, a DestinationSignalNode with Cue "a" and SignalName "b" is written as
        /// &lt;SignalIn cue="a"&gt;b&lt;/SignalIn&gt;.
        /// </summary>
        public abstract class SignalNode
        {
            [XmlAttribute("cue")]
            public string Cue { get; set; }
            [XmlText]
            public string SignalName { get; set; }
        }

        /// <summary>
        /// This class and DrivingSourceSignalNode add no members; direction is carried only by the
        /// type, which picks SignalIn or SignalOut.
        /// </summary>
        public class DestinationSignalNode : SignalNode
        {
        }

        public class DrivingSourceSignalNode : SignalNode
        {
        }

    #endregion

    #region Device Tree Classes

        public class DeviceTree
        {
            [XmlArray("Cresnet"),XmlArrayItem("Device",typeof(CresnetDeviceNode)),XmlArrayItem("Reference",typeof(ExternalCresnetDeviceNode))]
            public List<CresnetDeviceTreeNode> CresnetDevices { get; set; }

            [XmlArray("Ethernet"),XmlArrayItem("Device",typeof(EthernetDeviceNode)),XmlArrayItem("Reference",typeof(ExternalEthernetDeviceNode))]
            public List<EthernetDeviceTreeNode> EthernetDevices { get; set;}

            /// <summary>
            /// Only Host and RemoteHost items are mapped at this level. Hosted and remote devices
            /// may appear only in the Devices list of the matching host class.
            /// </summary>
            [XmlArray("BACnet"),XmlArrayItem("Host",typeof(BACnetHostDeviceNode)),XmlArrayItem("RemoteHost",typeof(BACnetRemoteHostDeviceNode))]
            public List<BACnetDeviceTreeNode> BACnetDevices { get; set; }
        }

        /// <summary>
        /// Address, type, name and location are XML attributes, and the remaining members are child
        /// elements. DeviceCode is nullable, so a node can carry no code at all.
        /// </summary>
        public abstract class DeviceTreeNode
        {
            [XmlAttribute("address")]
            public string Address { get; set; }
            [XmlAttribute("type")]
            public string DeviceType { get; set; }
            
            [XmlElement("DeviceCode")]
            public int? DeviceCode { get; set; }
            [XmlAttribute("name")]
            public string DeviceName { get; set; }
            [XmlAttribute("location")]
            public string DeviceLocation { get; set; }
            [XmlArray("Parameters"), XmlArrayItem("Parameter")]
            public List<ParameterNode> Parameters { get; set; }
            
            [XmlArray("Connections"), XmlArrayItem("SignalIn",typeof(DestinationSignalNode)), XmlArrayItem("SignalOut",typeof(DrivingSourceSignalNode))]
            public List<SignalNode> Connections { get; set; }
            
            /// <summary>
            /// Extenders accept only SymbolNode, written as Symbol; subsystems and references
            /// cannot appear here, unlike in the logic tree.
            /// </summary>
            [XmlArray("Extenders"), XmlArrayItem("Symbol")]
            public List<SymbolNode> DeviceExtenders { get; set; }
        }

        public abstract class BACnetDeviceTreeNode : DeviceTreeNode { }
        
        public class BACnetHostDeviceNode : BACnetDeviceTreeNode
        {
            /// <summary>
            /// The list is typed with the BACnet base class, but only BACnetHostedDeviceNode is
            /// mapped, so any other BACnet node placed here fails to serialize.
            /// </summary>
            [XmlArray("Devices"), XmlArrayItem("HostedDevice",typeof(BACnetHostedDeviceNode))]
            public List<BACnetDeviceTreeNode> Devices { get; set; }
        }
        
        public class BACnetRemoteHostDeviceNode : BACnetDeviceTreeNode
        {
            /// <summary>
            /// Only BACnetRemoteDeviceNode is mapped here, written as RemoteDevice.
            /// </summary>
            [XmlArray("Devices"), XmlArrayItem("RemoteDevice",typeof(BACnetRemoteDeviceNode))]
            public List<BACnetDeviceTreeNode> Devices { get; set; }
        }
        
        public class BACnetHostedDeviceNode : BACnetDeviceTreeNode { }

        public class BACnetRemoteDeviceNode : BACnetDeviceTreeNode { }
        
        public abstract class CresnetDeviceTreeNode : DeviceTreeNode { }

        public class CresnetDeviceNode : CresnetDeviceTreeNode
        {
            /// <summary>
            /// Cresnet devices nest recursively, and a Reference to an external manifest may appear
            /// at any depth.
            /// </summary>
            [XmlArray("SubDevices"), XmlArrayItem("Device",typeof(CresnetDeviceNode)),XmlArrayItem("Reference",typeof(ExternalCresnetDeviceNode))]
            public List<CresnetDeviceTreeNode> SubDevices { get; set; }
        }

        public class ExternalCresnetDeviceNode : CresnetDeviceTreeNode
        {
            [XmlElement("FilePath")]
            public string ExternalManifest { get; set; }
            
            [XmlArray("Substitutions"), XmlArrayItem("Definition")]
            public List<Substitution> Substitutions { get; set; }

            public ExternalCresnetDeviceNode()
            {
                Substitutions = new List<Substitution>();
            }
        }

        /// <summary>
        /// Ethernet nodes carry this ipAddr attribute as well as the inherited address attribute.
        /// </summary>
        public abstract class EthernetDeviceTreeNode : DeviceTreeNode
        {
            [XmlAttribute("ipAddr")]
            public string IpAddress { get; set; }
        }

        /// <summary>
        /// Not a DeviceTreeNode, so it has no parameters, device code or extenders. Its address
        /// attribute maps to SmartObjectId, and it appears only in EthernetDeviceNode.SmartObjects
        /// as Ced.
        /// </summary>
        public class CompositeEthernetDeviceNode
        {
            [XmlAttribute("address")]
            public string SmartObjectId { get; set; }
            [XmlElement("CedName")]
            public string CedName { get; set; }
            [XmlElement("Comment")]
            public string Comment { get; set; }
            [XmlArray("Connections"), XmlArrayItem("SignalIn",typeof(DestinationSignalNode)), XmlArrayItem("SignalOut",typeof(DrivingSourceSignalNode))]
            public List<SignalNode> Connections { get; set; }
        }
        
        public class EthernetDeviceNode : EthernetDeviceTreeNode
        {
            [XmlArray("SubDevices"), XmlArrayItem("Device",typeof(EthernetDeviceNode)),XmlArrayItem("Reference",typeof(ExternalEthernetDeviceNode))]
            public List<EthernetDeviceTreeNode> SubDevices { get; set; }
            [XmlArray("SmartObjects"),XmlArrayItem("Ced")]
            public List<CompositeEthernetDeviceNode> SmartObjects { get; set; }
        }
        
        /// <summary>
        /// Inherits every DeviceTreeNode and Ethernet member, so a reference can carry a name,
        /// address or IP next to its FilePath.
        /// </summary>
        public class ExternalEthernetDeviceNode : EthernetDeviceTreeNode
        {
            [XmlElement("FilePath")]
            public string ExternalManifest { get; set; }
            
            [XmlArray("Substitutions"), XmlArrayItem("Definition")]
            public List<Substitution> Substitutions { get; set; }

            public ExternalEthernetDeviceNode()
            {
                Substitutions = new List<Substitution>();
            }
        }
    #endregion

    /// <summary>
    /// ITransformer.ArgDescriptors returns these, and the same type is passed back into
    /// GetWorkingDirectory and GenerateManifest.
    /// </summary>
    public class TransformerArg
    {
        public int Id { get; set; }

        public string Name { get; set; }
        
        public string Description { get; set; }
        
        public bool Mandatory { get; set; }

        public enum SupportedType
        {
            String,
            Integer,
            Float,
            Checkbox,
            FilePath,
            DirectoryPath,
            List,
            Processor
        }
        
        public SupportedType ArgType { set; get; }

        public Dictionary<string, object> ArgData { get; set; }

        /// <summary>
        /// ArgValue is held as object, so readers must cast it. ArgType is the class's only
        /// indication of which kind of input the argument takes.
        /// </summary>
        public Object ArgValue { get; set; }
    }
}
