using System.Collections.Generic;

namespace Zenvatix.Libs.SimplUtility
{
    /// <summary>
    /// Interface for generating SIMPL Manifests from a configuration file to SIMPL Program file
    /// </summary>
    public interface ITransformer
    {
        /// <summary>
        /// A friendly name for the transformer
        /// </summary>
        string FriendlyName { get; } 
        /// <summary>
        /// A description of the transformer, its capabilities and modus operandi
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Publisher / Company that owns the transform
        /// </summary>
        string Publisher { get; }
        /// <summary>
        /// Copyright and trademark declarations for the given transformer
        /// </summary>
        string Copyright { get; }
        /// <summary>
        /// Version identifier
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Name of the file produced by the transformer.
        /// </summary>
        string OutputFileName { get; }
        /// <summary>
        /// List of arguments used to pass transformer specific arguments
        /// </summary>
        IEnumerable<TransformerArg> ArgDescriptors { get; }
        /// <summary>
        /// Optional errors collected while processing the transformer
        /// </summary>
        IEnumerable<string> ErrorLog { get; }
        /// <summary>
        /// Lets callers check for failure without enumerating ErrorLog.
        /// </summary>
        bool HasErrors { get; }
        /// <summary>
        /// Gets the working directory, using the provided arguments
        /// </summary>
        string GetWorkingDirectory(IEnumerable<TransformerArg> args);
        /// <summary>
        /// Generates a Manifest object based upon the provided transformer arguments
        /// </summary>
        /// <param name="args">Initialized argument list that is used for generating the manifest</param>
        Manifest GenerateManifest(IEnumerable<TransformerArg> args);
        /// <summary>
        /// Called after the process completes successfully. Allows you to perform any additional work once program file generation has completed successfully. 
        /// </summary>
        bool OnSuccessfulCompletion();
    }

    /// <summary>
    /// Helper SIMPL Manifest generators are allowed to suggest device codes
    /// </summary>
    public interface IDeviceHelper
    {
        /// <summary>
        /// Returns a suggested device code for a device described by devHint, given the code of its
        /// parent device.
        /// </summary>
        int SuggestDeviceCode(string devHint, int parentDevCode);

    }
}
