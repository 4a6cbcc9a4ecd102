/*
 * Wraps the SIMPL automation object so that .NET callers can open, build, edit, validate, compile
 * and save SIMPL programs. A typical run is Initialise, then Load or Build, then edits such as
 * SearchAndReplaceModule or ResolveHangingSignals, then Validate, Compile, SaveAs and CleanUp.
 * Build works through a deserialized manifest. It creates a new program and copies dependency
 * files beside the output. When a resolver is given it adds Cresnet, Ethernet and BACnet devices.
 * It then adds symbols, subsystems and included manifests recursively, replacing |label|
 * placeholders as it goes. Results come back as return values and messages go to the caller's
 * LogLine delegate; Error messages sent through DoLog(level, msg) also collect in LocalErrors,
 * which HasErrors combines with the engine's own error log.
 */
using SimplLite;
using SIMPLManifest;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Zenvatix.Libs.SimplUtility
{
    /// <summary>
    /// This class provides a convenient wrapper around <see cref="SimplLite.SmpWinLt"/> so that a caller written in any .NET language can manipulate SIMPL objects directly.
    /// </summary>
    public partial class SimplUtility
    {
        /// <summary>
        /// The type of log <see cref="LogLine"/> event that is being reported.
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// An error being reported
            /// </summary>
            Error,
            /// <summary>
            /// An informational item being reported
            /// </summary>
            Notice,
            /// <summary>
            /// An logging message of output being reported
            /// </summary>
            Info,
            /// <summary>
            /// Plain output.
            /// </summary>
            Plain
        }

        /// <summary>
        /// A delegate used to handle each line of output from the library.
        /// </summary>
        public delegate void LogLine(LogLevel lvl, string toWrite);

        /// <summary>
        /// A delegate that can be attached that will return a progress report with a step number and description
        /// </summary>
        public delegate void ProgressReport(int step, int stepCount, string report);

        /// <summary>
        /// The type of signal that we're dealing with.
        /// </summary>
        public enum SignalType
        {
            /// <summary>
            /// The signal is digital - consisting of bool true/false values.
            /// </summary>
            Digital = 1,
            /// <summary>
            /// This signal is an analog value (int) for a level, or percent.
            /// </summary>
            Analog = 2,
            /// <summary>
            /// A value that's text.
            /// </summary>
            Serial = 4,
        }

        /// <summary>
        /// This indicates which direction the crosspoints go to and from the symbol - inputs passing into it, or coming out of it, or it's parameters.
        /// </summary>
        public enum SignalDirection
        {
            /// <summary>
            /// Describes that the symbol's inputs are being manipulated.
            /// </summary>
            Input,
            /// <summary>
            /// Describes that the symbol's outputs are being manipulated.
            /// </summary>
            Output,
            /// <summary>
            /// Describes that the symbol's parameters are being manipulated.
            /// </summary>
            Parameter
        }

        /// <summary>
        /// Used to store any error conditions that the utility layer catches but doesn't belong to the SIMPL engine's collection of errors.
        /// </summary>
        public List<string> LocalErrors = new List<string>();

        /// <summary>
        /// Numeric severities as returned by the engine's error log. The integer results of
        /// getErrorLogHighestSeverity and getErrorLogItemSeverity are cast to this type, so the
        /// member values must stay as they are. HasErrors treats Error and Fatal as failures.
        /// ReportSimplMessages maps Ok to Info, Notice and Warning to Notice, and Error and Fatal
        /// to Error.
        /// </summary>
        private enum ErrorLogSeverity
        {
            Ok = 0,
            Notice = 1,
            Warning = 2,
            Error = 3,
            Fatal = 4,
        }

        /// <summary>
        /// The caller's log sink, set by the constructor. It may be null, so every call through
        /// DoLog() uses ?.Invoke and logging then does nothing, while LocalErrors is still filled.
        /// </summary>
        private SimplUtility.LogLine output;
        /// <summary>
        /// Optional progress callback behind the DoReport property; Build invokes it with steps out
        /// of 7 and skips it when it is null.
        /// </summary>
        private SimplUtility.ProgressReport doReport;

        /// <summary>
        /// The single SIMPL automation object that every method acts on. The open program, the
        /// engine error log and the symbol library all live inside it, so all calls on one instance
        /// share that state.
        /// </summary>
        private SmpWinLt simplWindows;
        /// <summary>
        /// Path of a .h2side file beside the program most recently opened by Load. It stays null
        /// until Load runs, and it is only handed to the resolver when a replaced symbol's comment
        /// is looked up.
        /// </summary>
        private string archivePath;

        /// <summary>
        /// Creates an instance of the utility SIMPL object so that you can control it.
        /// </summary>
        /// <param name="outDlg">A delegate supplying custom logging into your application.</param>
        /// <exception cref="System.InvalidCastException">Thrown when an object instance cannot be created.</exception>
        public SimplUtility(LogLine outDlg)
        {
            // The delegate may be null; nothing is then logged, but Error messages still collect
            // in LocalErrors.
            this.output = outDlg;
            // Creates the SIMPL automation object; with SimplLite's imported type library, new on
            // its coclass creates SIMPL's COM object.
            simplWindows = new SmpWinLt();
        }

        /// <summary>
        /// Returns the caller's log delegate, which can be null, so callers invoke it with ?.
        /// </summary>
        private LogLine DoLog()
        {
            return this.output;
        }
        /// <summary>
        /// Replaces the caller's log delegate; passing null turns logging off without touching
        /// LocalErrors.
        /// </summary>
        private void DoLog(LogLine value)
        {
            this.output = value;
        }

        /// <summary>
        /// A delegate attached that will return a progress report structure of the process being run.
        /// </summary>
        public SimplUtility.ProgressReport DoReport
        {
            // Progress is only reported by Build, as (step, 7, text). Step 4 needs a resolver, so
            // without one the caller sees steps 1, 2, 3, 5, 6 and 7.
            get
            {
                return doReport;
            }
            set
            {
                doReport = value;
            }
        }

        /// <summary>
        /// Translates a symbol name into a library number to pass into SIMPL.EXE's API.
        /// </summary>
        /// <param name="resolver">An object that implements the Resolver interface which lets you use your own names. If not specified it just uses the SIMPL Library's own registered names.</param>
        /// <param name="symbolName">A string containing the name of the symbol.</param>
        /// <returns>An integer containing the library number to be used by SIMPL.EXE.</returns>
        public int ResolveSymbolCodeFromName(IResolver resolver, string symbolName)
        {
            // The resolver's answer wins only when it is positive; zero or a negative value falls
            // through to the library's own name lookup. For example, a resolver that returns 0 for
            // a name leaves the result to GetSymCodeFromLibName, and callers treat zero or below
            // as not found.
            if (resolver != null)
            {
                int code = resolver.ResolveSymbolName(symbolName);
                if (code > 0)
                    return code;
            }
            return simplWindows.GetSymCodeFromLibName(symbolName);
        }

        /// <summary>
        /// Sets up a bunch of signal concentrators and distributors that pass signals to a destination symbol.
        /// </summary>
        /// <param name="destHandle">The symbol that is going to get the concentrators and distributors.</param>
        /// <param name="sigsPerBuff">The maximum number of signals to feed into a concentrator or distributor.</param>
        /// <param name="digDest">A list of signal handles to feed into the digital concentrators.</param>
        /// <param name="anaDest">A list of signal handles to feed into the analog concentrators.</param>
        /// <param name="serDest">A list of signal handles to feed into the serial concentrators.</param>
        /// <param name="digSrc">A list of signal handles to take from the digital distributors.</param>
        /// <param name="anaSrc">A list of signal handles to take from the analog distributors.</param>
        /// <param name="serSrc">A list of signal handles to take from the serial distributors.</param>
        /// <param name="resolver">An object that implements the Resolver interface which lets you use your own names. If not specified it just uses the SIMPL Library's own registered names.</param>
        /// <returns>The total number of signals that have been directed to the concentrators and/or distributors, or zero where there was an error.</returns>
        public int ResolveHangingSignals(int destHandle, int sigsPerBuff, List<int> digDest, List<int> anaDest, List<int> serDest,
                                           List<int> digSrc, List<int> anaSrc, List<int> serSrc, IResolver resolver)
        {
            // The six lists are handled the same way one after another: digital, analog and serial
            // inputs into concentrators, then digital, analog and serial outputs from
            // distributors. Each list gets its own numbered bundles of symbols under destHandle,
            // and sigCount totals the signals across all six lists.
            int sigCount = 0;
            int buffCount = 0;
            int bundleCount = 0;
            int symHandle = 0;
            // Library code for the digital bundles. It is resolved again before each list so that
            // the resolver can map each bundle type to its own symbol.
            int libVal = ResolveSymbolCodeFromName(resolver, Constants.strConcentrator);

            foreach (int signal in digDest)
            {
                ++sigCount;
                // buffCount is the next free pin number minus one. When it wraps back to zero, the
                // current symbol is full or none exists yet, so a new bundle is started.
                if (buffCount == 0)
                {
                    ++bundleCount;
                    // The full symbol is closed off before the next one is added, so its unused
                    // pins are filled with comments and the symbol is not left incomplete.
                    if (symHandle > 0)
                        // We've already used one, make sure it is completed.
                        simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

                    // The position is one past the current child count, so each new bundle is
                    // appended after destHandle's existing children.
                    symHandle = simplWindows.AddSymbolNoComment(libVal, destHandle, simplWindows.GetMaxSymbolChildren(destHandle) + 1);
                    // A failure returns 0 straight away; symbols and connections already made by
                    // earlier iterations or lists stay in the program.
                    if (symHandle < 0)
                        return 0;
                    simplWindows.setSymbolComment(symHandle, string.Format(Constants.strDigitalConcentratorDescFormat, bundleCount));
                }
                // Pins are numbered from 1. With buffCount 0, 1 and 2, the signal goes to the pin
                // named by strDigitalInput followed by 1, 2 and 3.
                simplWindows.connectSignal(signal, symHandle, Constants.strDigitalInput + (buffCount + 1).ToString());
                // Worked example: with sigsPerBuff 3 and seven signals, buffCount runs
                // 0,1,2,0,1,2,0, so three bundles are made holding pins 1-3, 1-3 and 1. A
                // sigsPerBuff of zero throws DivideByZeroException at this modulo on the first
                // signal.
                buffCount = (buffCount + 1) % sigsPerBuff;
            }

            // The last bundle is usually only partly filled, so it is completed after the loop.
            // With an empty list symHandle is still 0 and nothing is done.
            if (symHandle > 0)
                // We've already used one, make sure it is completed.
                simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

            // The counters and the handle are reset so that the analog bundles are numbered from 1
            // and never reuse the digital symbol.
            buffCount = 0;
            bundleCount = 0;
            symHandle = 0;
            libVal = ResolveSymbolCodeFromName(resolver, Constants.strAnalogConcentrator);

            foreach (int signal in anaDest)
            {
                ++sigCount;
                if (buffCount == 0)
                {
                    ++bundleCount;
                    if (symHandle > 0)
                        // We've already used one, make sure it is completed.
                        simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

                    symHandle = simplWindows.AddSymbolNoComment(libVal, destHandle, simplWindows.GetMaxSymbolChildren(destHandle) + 1);
                    if (symHandle < 0)
                        return 0;
                    simplWindows.setSymbolComment(symHandle, string.Format(Constants.strAnalogConcentratorDescFormat, bundleCount));
                }
                simplWindows.connectSignal(signal, symHandle, Constants.strAnalogInput + (buffCount + 1).ToString());
                buffCount = (buffCount + 1) % sigsPerBuff;
            }
            if (symHandle > 0)
                // We've already used one, make sure it is completed.
                simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

            buffCount = 0;
            bundleCount = 0;
            symHandle = 0;
            libVal = ResolveSymbolCodeFromName(resolver, Constants.strSerialConcentrator);

            foreach (int signal in serDest)
            {
                ++sigCount;
                if (buffCount == 0)
                {
                    ++bundleCount;
                    // Serial bundles are completed with defaults rather than comments, with the
                    // flag 1 passed through to the engine.
                    if (symHandle > 0)
                        // We've already used one, make sure it is completed.
                        simplWindows.ReplaceIncompletesWithDefaultsForSymbol(symHandle, 1);

                    symHandle = simplWindows.AddSymbolNoComment(libVal, destHandle, simplWindows.GetMaxSymbolChildren(destHandle) + 1);
                    if (symHandle < 0)
                        return 0;
                    simplWindows.setSymbolComment(symHandle, string.Format(Constants.strSerialConcentratorDescFormat, bundleCount));
                }
                // Serial pin names add strSerialInRef after the pin number, unlike the digital and
                // analog names.
                simplWindows.connectSignal(signal, symHandle, Constants.strSerialInput + (buffCount + 1).ToString() + Constants.strSerialInRef);
                buffCount = (buffCount + 1) % sigsPerBuff;
            }
            if (symHandle > 0)
                // We've already used one, make sure it is completed.
                simplWindows.ReplaceIncompletesWithDefaultsForSymbol(symHandle, 1);

            buffCount = 0;
            bundleCount = 0;
            symHandle = 0;
            // Distributors are built from the same library symbols as the concentrators. The
            // difference is that signals are connected to the output pins named by
            // strDigitalOutput, and the descriptions use the distributor formats.
            libVal = ResolveSymbolCodeFromName(resolver, Constants.strConcentrator);

            foreach (int signal in digSrc)
            {
                ++sigCount;
                if (buffCount == 0)
                {
                    ++bundleCount;
                    if (symHandle > 0)
                        // We've already used one, make sure it is completed
                        simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

                    symHandle = simplWindows.AddSymbolNoComment(libVal, destHandle, simplWindows.GetMaxSymbolChildren(destHandle) + 1);
                    if (symHandle < 0)
                        return 0;
                    simplWindows.setSymbolComment(symHandle, string.Format(Constants.strDigitalDistributorDescFormat, bundleCount));
                }
                simplWindows.connectSignal(signal, symHandle, Constants.strDigitalOutput + (buffCount + 1).ToString());
                buffCount = (buffCount + 1) % sigsPerBuff;
            }

            if (symHandle > 0)
                // We've already used one, make sure it is completed
                simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

            buffCount = 0;
            bundleCount = 0;
            symHandle = 0;
            libVal = ResolveSymbolCodeFromName(resolver, Constants.strAnalogConcentrator);

            foreach (int signal in anaSrc)
            {
                ++sigCount;
                if (buffCount == 0)
                {
                    ++bundleCount;
                    if (symHandle > 0)
                        // We've already used one, make sure it is completed
                        simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

                    symHandle = simplWindows.AddSymbolNoComment(libVal, destHandle, simplWindows.GetMaxSymbolChildren(destHandle) + 1);
                    if (symHandle < 0)
                        return 0;
                    simplWindows.setSymbolComment(symHandle, string.Format(Constants.strAnalogDistributorDescFormat, bundleCount));
                }
                simplWindows.connectSignal(signal, symHandle, Constants.strAnalogOutput + (buffCount + 1).ToString());
                buffCount = (buffCount + 1) % sigsPerBuff;
            }
            if (symHandle > 0)
                // We've already used one, make sure it is completed
                simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);

            buffCount = 0;
            bundleCount = 0;
            symHandle = 0;
            libVal = ResolveSymbolCodeFromName(resolver, Constants.strSerialConcentrator);

            foreach (int signal in serSrc)
            {
                ++sigCount;
                if (buffCount == 0)
                {
                    ++bundleCount;
                    if (symHandle > 0)
                        // We've already used one, make sure it is completed.
                        simplWindows.ReplaceIncompletesWithDefaultsForSymbol(symHandle, 1);

                    symHandle = simplWindows.AddSymbolNoComment(libVal, destHandle, simplWindows.GetMaxSymbolChildren(destHandle) + 1);
                    if (symHandle < 0)
                        return 0;
                    simplWindows.setSymbolComment(symHandle, string.Format(Constants.strSerialDistributorDescFormat, bundleCount));
                }
                simplWindows.connectSignal(signal, symHandle, Constants.strSerialOutput + (buffCount + 1).ToString() + Constants.strSerialInRef);
                buffCount = (buffCount + 1) % sigsPerBuff;
            }
            if (symHandle > 0)
                // We've already used one, make sure it is completed.
                simplWindows.ReplaceIncompletesWithDefaultsForSymbol(symHandle, 1);

            // Counts every signal visited across the six lists. It is also zero when all the lists
            // are empty, which is the same value returned when a symbol add fails.
            return sigCount;
        }

        /// <summary>
        /// Searches for a particular symbol within the current program and replaces it with another version as far as practical.
        /// </summary>
        /// <param name="startSymHandle">The handle to the symbol at which the search should start.</param>
        /// <param name="oldModuleName">The name of the module to locate.</param>
        /// <param name="newModuleName">The name of the module to use in place of the located module.</param>
        /// <param name="inputMapping">(Optional) A dictionary that converts input names from the old module to the new module. If this 
        /// is not specified, or nothing provided then the crosspoints are matched by name.</param>
        /// <param name="outputMapping">(Optional) A dictionary that converts output names from the old module to the new module.</param>
        /// <param name="parameterMapping">(Optional) A dictionary that converts parameter names from the old module to the new module.</param>
        /// <param name="removeOldRefs">Indicates whether the replaced symbols should be deleted rather than only commented out.</param>
        /// <param name="completeSymbols">Indicates whether incomplete pins of the new symbol should be replaced with comments.</param>
        /// <param name="resolver">An object that implements the Resolver interface which lets you use your own names. If not specified it just uses the SIMPL Library's own registered names.</param>
        /// <returns>The number of symbols that have been replaced, or 0 if there were any errors</returns>
        public int SearchAndReplaceModule(int startSymHandle, string oldModuleName, string newModuleName, Dictionary<string, string> inputMapping, 
            Dictionary<string, string> outputMapping, Dictionary<string, string> parameterMapping, 
            bool removeOldRefs, bool completeSymbols, IResolver resolver)
        {
            // A code of zero or below means the name was not found.
            int oldModuleCode = ResolveSymbolCodeFromName(resolver, oldModuleName);
            // A failed lookup is logged through DoLog at Error level, which adds the message to
            // LocalErrors, so HasErrors reports true afterwards as well.
            if (oldModuleCode <= 0)
            {
                DoLog(LogLevel.Error, "Module library name is invalid, or cannot be found. Cannot replace " + oldModuleName);
                return 0;
            }

            int newModuleCode = ResolveSymbolCodeFromName(resolver, newModuleName);
            if (newModuleCode <= 0)
            {
                DoLog(LogLevel.Error, "Module library name is invalid, or cannot be found. Cannot replace with " + newModuleName);
                return 0;
            }

            // A missing or empty mapping is replaced by an identity map built from the old
            // module's own cues. Each input, output or parameter is then carried over to the cue
            // of the same name on the new module. Example: old inputs 'on' and 'off' give {on: on,
            // off: off}.
            if (inputMapping == null || inputMapping.Count == 0)
                inputMapping = BuildMapping(oldModuleCode, SignalDirection.Input);
            if (outputMapping == null || outputMapping.Count == 0)
                outputMapping = BuildMapping(oldModuleCode, SignalDirection.Output);
            if (parameterMapping == null || parameterMapping.Count == 0)
                parameterMapping = BuildMapping(oldModuleCode);

            // The recursive walk does the replacing. Its count leaves out any symbol whose
            // replacement failed, and those failures are also recorded in LocalErrors.
            int retVal = SearchAndReplaceModuleInternal(startSymHandle, oldModuleCode, newModuleCode,
                inputMapping, outputMapping, parameterMapping, removeOldRefs, completeSymbols, resolver);

            // Deletion happens once, after the whole walk, so the handles of old symbols stay
            // valid while the tree is still being traversed.
            if (removeOldRefs)
                simplWindows.DeleteMarkedSymbols();

            return retVal;
        }

        /// <summary>
        /// Collects the digital, analog and serial cue names for one direction of a library code
        /// into an identity map. Only Input and Output are passed here; parameters go through the
        /// other overload.
        /// </summary>
        private Dictionary<string, string> BuildMapping(int symbol, SignalDirection io)
        {
            Dictionary<string,string> retVal = new Dictionary<string,string>();
            // The engine returns the cues as one comma-separated string. RemoveEmptyEntries drops
            // blanks, so 'a,,b' gives 'a' and 'b'.
            string[] digNames = simplWindows.getSymbolAllCues(symbol, (int)io, (int)SignalType.Digital).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string cue in digNames)
            {
                // A name that appears under more than one signal type is kept only once, and the
                // first type seen wins.
                if (!retVal.ContainsKey(cue))
                    retVal.Add(cue, cue);
            }
            string[] anaNames = simplWindows.getSymbolAllCues(symbol, (int)io, (int)SignalType.Analog).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string cue in anaNames)
            {
                if (!retVal.ContainsKey(cue))
                    retVal.Add(cue, cue);
            }
            string[] serNames = simplWindows.getSymbolAllCues(symbol, (int)io, (int)SignalType.Serial).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string cue in serNames)
            {
                if (!retVal.ContainsKey(cue))
                    retVal.Add(cue, cue);
            }
            return retVal;
        }

        private Dictionary<string, string> BuildMapping(int symbol)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            // Placeholder cues equal to strNotFound are dropped here because callsigns is false.
            List<string> parNames = getCueListForSymbolCode(symbol, false);
            foreach (string cue in parNames)
            {
                // Unlike the signal overload there is no ContainsKey check, so a parameter cue
                // listed twice makes Add throw ArgumentException.
                retVal.Add(cue, cue);
            }
            return retVal;
        }

        private int SearchAndReplaceModuleInternal(int startSymHandle, int oldModuleCode, int newModuleCode, 
            Dictionary<string, string> inputMapping, Dictionary<string, string> outputMapping, Dictionary<string, string> parameterMapping, 
            bool removeOldRefs, bool completeSymbols, IResolver resolver)
        {
            int retVal = 0;
            int childCount;
            int i;

            // Only symbols without children are compared with the old module code. A symbol that
            // has children is only descended into and is never itself replaced.
            childCount = simplWindows.GetMaxSymbolChildren(startSymHandle);
            if (childCount == 0)
            {
                // Reached the bottom of branch, so now check if there is stuff to do
                if (simplWindows.GetSymbolCodeFromHandle(startSymHandle) == oldModuleCode)
                {
                    string comment = string.Empty;
                    // archivePath is set only by Load, so it is null for a program created by
                    // Build; the resolver receives it as it is.
                    if (resolver != null)
                        comment = resolver.ResolveSymbolComment(archivePath, startSymHandle);

                    // The count is set before the replacement steps, but a failure below still
                    // returns 0, so the symbol is not counted.
                    retVal = 1;
                    // Need to get the parent up one and add a new symbol there.
                    int parentHandle = simplWindows.getSymbolParent(startSymHandle);
                    // The new symbol is added to the old symbol's parent directly after it: an old
                    // symbol at child position 3 gets a new sibling at position 4. If the old
                    // symbol is not found among the children, GetPositionFromParent returns 0 and
                    // the new one goes first.
                    int newSymHandle = simplWindows.AddSymbolNoComment(newModuleCode, parentHandle, GetPositionFromParent(startSymHandle, parentHandle) + 1);
                    // Returning 0 only drops this symbol from the total; the caller's loop carries
                    // on with the remaining siblings.
                    if (newSymHandle < 0)
                        return 0;
                    if (!string.IsNullOrEmpty(comment))
                        simplWindows.setSymbolComment(newSymHandle, comment);
                    // Inputs, then outputs, then parameters are moved to the new symbol. The old
                    // symbol is only commented out once all three succeed, so on failure both
                    // symbols stay in the program.
                    if (!ReConnectSymbol(startSymHandle, newSymHandle, inputMapping))
                    {
                        DoLog(LogLevel.Error, "Some input connections were lost.");
                        return 0;
                    }
                    if (!ReConnectSymbol(startSymHandle, newSymHandle, outputMapping))
                    {
                        DoLog(LogLevel.Error, "Some output connections were lost.");
                        return 0;
                    }
                    if (!ReConnectParameters(startSymHandle, newSymHandle, parameterMapping))
                    {
                        DoLog(LogLevel.Error, "Some parameter changes could not be made.");
                        return 0;
                    }
                    // Commenting out leaves the old symbol in place but inactive. When
                    // removeOldRefs is set it is also marked, and SearchAndReplaceModule deletes
                    // all marked symbols after the walk.
                    simplWindows.CommentOutSymbol(startSymHandle, 1);
                    if (removeOldRefs)
                        simplWindows.MarkSymbolForDeletion(startSymHandle);
                    // A positive completeness flag means the new symbol still has unconnected
                    // pins; those pins are then filled with comments.
                    if (completeSymbols && simplWindows.getSymbolCompletenessFlag(newSymHandle) > 0)
                        simplWindows.ReplaceIncompletesWithCommentsForSymbol(newSymHandle);
                }
            }
            else
            {
                // Child handles are read into a list before recursing. A replacement adds a
                // sibling to the parent, which would shift the child positions read by index while
                // the loop is running.
                List<int> kids = new List<int>();
                for (i = 1; i <= childCount; ++i)
                {
                    kids.Add(simplWindows.GetSymbolChildHandle(startSymHandle, i));
                }
                foreach (int chld in kids)
                {
                    // Adds up the replacements made in every subtree.
                    retVal += SearchAndReplaceModuleInternal(chld, oldModuleCode, newModuleCode,
                        inputMapping, outputMapping, parameterMapping, removeOldRefs, completeSymbols, resolver);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Finds the 1-based position of a child under its parent by scanning the children in
        /// order; 0 means the handle was not found.
        /// </summary>
        private int GetPositionFromParent(int startSymHandle, int parentHandle)
        {
            int maxChld = simplWindows.GetMaxSymbolChildren(parentHandle);
            for (int chldNum = 1; chldNum <= maxChld; ++chldNum)
            {
                if (simplWindows.GetSymbolChildHandle(parentHandle, chldNum) == startSymHandle)
                    return chldNum;
            }
            return 0;
        }

        private bool ReConnectSymbol(int oldSymHandle, int newSymHandle, Dictionary<string, string> mapping)
        {
            // For each old cue that has a signal connected (a handle above 0), that signal is
            // connected to the mapped cue on the new symbol with replace set. Cues with no signal
            // are skipped, and mapped names that do not exist on the old symbol find no handle.
            foreach (string oldName in mapping.Keys)
            {
                int oldHandle = simplWindows.getSignalHandle(oldSymHandle, oldName);
                if (oldHandle > 0)
                    simplWindows.connectSignalWithReplace(oldHandle, newSymHandle, mapping[oldName], 1);
            }

            return true;
        }

        private bool ReConnectParameters(int oldSymHandle, int newSymHandle, Dictionary<string, string> mapping)
        {
            // Parameter values are read by index on the old symbol but written by name on the new
            // one. The old module's cue list is therefore fetched with placeholders kept, so that
            // the indexes line up.
            int libCode = simplWindows.GetSymbolCodeFromHandle(oldSymHandle);

            List<string> callsigns = getCueListForSymbolCode(libCode, true);
            foreach (string oldName in mapping.Keys)
            {
                // IndexOf counts from 0 while the engine counts from 1. Example: callsigns
                // ['Delay','Mode'] with mapping {Mode: Mode} gives index 2, so getParameter(old,
                // 2) is copied to the new symbol's 'Mode'. A name not in the list gives 0 and the
                // method fails, with the parameters before it already copied.
                int index = callsigns.IndexOf(oldName) + 1;
                if (index > 0)
                {
                    string val = simplWindows.getParameter(oldSymHandle, index);
                    // An empty value is not copied, so the new symbol keeps its own value for that
                    // parameter.
                    if (!string.IsNullOrEmpty(val))
                        simplWindows.setParameter(val, newSymHandle, mapping[oldName]);
                }
                else
                    // The user supplied a bad parameter name.
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Checks which symbols have been commented out and deletes them.
        /// </summary>
        /// <param name="startSymHandle">The symbol to test - this function recurses down the logic tree marking any symbol that it finds thats commented out.</param>
        /// <returns>The number of symbols deleted, or 0 if there is an error.</returns>
        public int PurgeCommentedSymbols(int startSymHandle)
        {
            // Marks every commented-out symbol under startSymHandle, then deletes them all in one
            // call. When nothing is marked, no delete is attempted and 0 is returned.
            int retVal = PurgeCommentedSymbolsInternal(startSymHandle);
            if (retVal > 0)
            {
                // A positive result from DeleteMarkedSymbols is treated as failure, and the marked
                // count is discarded.
                if (simplWindows.DeleteMarkedSymbols() > 0)
                {
                    DoLog(LogLevel.Error, "An error occurred deleting commented out symbols from program.");
                    return 0;
                }
            }
            return retVal;
        }

        private int PurgeCommentedSymbolsInternal(int startSymHandle)
        {
            int retVal = 0;
            // A commented-out symbol is marked and counted, and its children are still visited. A
            // commented-out child of a commented-out parent therefore adds a second count.
            if (simplWindows.IsSymbolCommentedOut(startSymHandle) > 0)
            {
                retVal = 1;
                simplWindows.MarkSymbolForDeletion(startSymHandle);
            }
            int childCount = simplWindows.GetMaxSymbolChildren(startSymHandle);
            for (int i = 1; i <= childCount; ++i)
            {
                int childHandle = simplWindows.GetSymbolChildHandle(startSymHandle, i);
                retVal += PurgeCommentedSymbolsInternal(childHandle);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the internal symbol handle given its address in the implied program, such as IP1.1.1.
        /// </summary>
        /// <param name="address">The address of a symbol, starting with IP followed by the child positions at each level separated by full stops.</param>
        /// <returns>The internal SIMPL symbol handle.</returns>
        public int ResolveSymbolHandleFromAddress(string address)
        {
            // The walk starts from handle 4, and an address of just 'IP' returns that handle
            // unchanged.
            int symHandle = 4;
            // The prefix test ignores case, so 'ip1.2' is accepted; any other start throws
            // ArgumentException.
            if (address.ToUpper().StartsWith("IP"))
            {
                if (address.Length > 2)
                {
                    // Each dot-separated number is a 1-based child position below the previous
                    // level. Example: 'IP2.1' takes child 2 of handle 4, then child 1 of that
                    // symbol. An empty section, as in 'IP1.', fails TryParse and throws.
                    string[] addy = address.Substring(2).Split(new char[] { '.' });
                    foreach (string section in addy)
                    {
                        int chld;
                        int parentKids = simplWindows.GetMaxSymbolChildren(symHandle);
                        if (int.TryParse(section, out chld))
                        {
                            // A position larger than the current level's child count throws
                            // ArgumentOutOfRangeException.
                            if (chld > parentKids)
                                throw new ArgumentOutOfRangeException("The symbol address specified is out of the range of the inlcusive symbols.");
                            else
                                symHandle = simplWindows.GetSymbolChildHandle(symHandle, chld);
                        }
                        else
                            throw new ArgumentException("The symbol address should be numbers seperated by a full stop/period.");
                    }
                }
            }
            else
                throw new ArgumentException("Only the address of the implied program is supported.");

            return symHandle;
        }

        /// <summary>
        /// Cleans up the SIMPL instance that you were using by clearing the error log and closing the program.
        /// </summary>
        /// <returns>True if the operation succeeds.</returns>
        public bool CleanUp()
        {
            // The error log is cleared first and then the program is closed. Only closeProgram's
            // result decides the return value, with 0 meaning success.
            simplWindows.clearErrorLog();
            return simplWindows.closeProgram() == 0;
        }

        /// <summary>
        /// Triggers the creation of an archive for the current project.
        /// </summary>
        /// <returns>True if the operation succeeds.</returns>
        public bool CreateArchive()
        {
            // A null or empty string from the engine means the archive was built; any other text
            // is the engine's error message.
            string error = simplWindows.CreateArchiveAlways();
            if (string.IsNullOrEmpty(error))
                return true;

            // This error goes straight to the delegate, so it is not added to LocalErrors and does
            // not change HasErrors.
            DoLog()?.Invoke(LogLevel.Error, "An error was reported while creating a project archive: " + error);
            return false;
        }

        /// <summary>
        /// Refreshes the SIMPL symbol library from the modules that are in a given directory location.
        /// </summary>
        /// <param name="projFileDir">The path of a folder containing the modules.</param>
        /// <returns>True when successful.</returns>
        public bool RefreshProjectDirectory(string projFileDir)
        {
            // A result of 0 from the engine means success.
            return simplWindows.RefreshSymbolLibWithOptions(projFileDir, 1) == 0;
        }

        /// <summary>
        /// Opens a SIMPL SPL file.
        /// </summary>
        /// <param name="inFilePath">Full path and filename of the SPL file to open.</param>
        /// <returns>True when the file has been successfully loaded. If an error is reported it will be in <see cref="LogLine"/> too.</returns>
        /// <exception cref="System.IO.FileNotFoundException">Thrown when the file specified by <paramref name="inFilePath"/> cannot be found by the file system.</exception>
        public bool Load(string inFilePath)
        {
            // Checking the file first turns a bad path into FileNotFoundException before the
            // engine is touched.
            if (!File.Exists(inFilePath))
                throw new FileNotFoundException("It wasn't possible to find the specified file.");

            string dir = Path.GetDirectoryName(inFilePath);
            string simpleName = Path.GetFileNameWithoutExtension(inFilePath);
            int ret;
            // Example: a file Room.smw in folder Work gives Work\Room.h2side.
            archivePath = System.IO.Path.Combine(dir, string.Format("{0}.h2side", simpleName));

            // The symbol library is refreshed from the file's own folder before opening, so
            // modules stored beside the program can be found. The refresh result is overwritten by
            // the result of openProgram.
            ret = simplWindows.RefreshSymbolLibWithOptions(dir, 1);
            ret = simplWindows.openProgram(inFilePath);
            // Success is judged by HasErrors rather than by ret. LocalErrors is not cleared here,
            // so an Error logged by an earlier call also makes Load return false.
            if (HasErrors)
            {
                ReportSimplMessages("An error occurred opening the file: {0}", ret);
                return false;
            }
            DoLog()?.Invoke(LogLevel.Info, "Project file opened and loaded: " + inFilePath);
            return true;
        }

        /// <summary>
        /// Translates a SIMPL.exe Library name into the internal code number.
        /// </summary>
        /// <param name="libName">A string containing the name of the symbol (module) to translate.</param>
        /// <returns>An integer containing the SIMPL.exe library ID.</returns>
        [Obsolete("Use ResolveSymbolCodeFromName() instead", true)]
        public int GetSymbolCodeFromName(string libName)
        {
            return simplWindows.GetSymCodeFromLibName(libName);
        }

        /// <summary>
        /// Gets the list of signal names (cues) for a given symbol according to the direction (input/output/paramter) and the type of those being digital (bool), analog (ushort) or text (SIMPL Serial).
        /// </summary>
        /// <param name="symCode">The library code number of the symbol.</param>
        /// <param name="sigDir">The type of signals direction to look for - inputs, outputs or parameters.</param>
        /// <param name="sigType">The type of signals to return - digitals (bool), analogs (ushort) or serial signals (string).</param>
        /// <returns>A list of the cues for the type supplied and of the direction.</returns>
        public List<string> GetCueListForSymbolCode(int symCode, SignalDirection sigDir, SignalType sigType)
        {
            // Parameters are not split by type, so sigType is ignored for them and every named
            // parameter cue is returned.
            if (sigDir == SignalDirection.Parameter)
                return getCueListForSymbolCode(symCode, false);

            List<string> retVal = new List<string>();
            string symbolCues = simplWindows.getSymbolAllCues(symCode, (int)sigDir, (int)sigType);
            if (!string.IsNullOrEmpty(symbolCues))
            {
                // Empty items and the engine's strNotFound and strNoneDefined placeholders are
                // dropped, so a symbol without cues gives an empty list rather than placeholder
                // text.
                foreach (string cue in symbolCues.Split(new char[] { ',' }))
                {
                    if (cue != Constants.strNotFound && cue != Constants.strNoneDefined && !string.IsNullOrEmpty(cue))
                        retVal.Add(cue);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads a library code's parameter cues by index, starting at 1, until the engine returns
        /// an empty name.
        /// </summary>
        private List<string> getCueListForSymbolCode(int symCode, bool callsigns)
        {
            List<string> retVal = new List<string>();
            bool done = false;
            int index = 1;
            while (!done)
            {
                string cue = simplWindows.getSymbolCodeCue(symCode, 3, index++, 0); // Parameters are read one at a time.
                // The | operator does not short-circuit, but here it simply means that placeholder
                // cues equal to strNotFound are kept only when callsigns is true. Keeping them
                // preserves each cue's position, so its list index plus one is its parameter
                // index.
                if (string.IsNullOrEmpty(cue))
                    done = true;
                else if (cue != Constants.strNotFound | callsigns)
                    retVal.Add(cue);
            }
            return retVal;
        }

        /// <summary>
        /// Check if there were any errors in the logging.
        /// <remarks>
        /// Returns true when there are local errors, or the highest severity in the SIMPL error log is Error or Fatal.
        /// </remarks>
        /// </summary>
        public bool HasErrors
        {
            get
            {
                // Local errors are checked first; otherwise only the engine's highest severity
                // decides. Example: a highest severity of 2 (Warning) gives false, while 3 or 4
                // gives true.
                if (LocalErrors.Count > 0)
                    return true;

                ErrorLogSeverity itemCode = (ErrorLogSeverity)simplWindows.getErrorLogHighestSeverity();
                if (itemCode == ErrorLogSeverity.Error || itemCode == ErrorLogSeverity.Fatal)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Indicates if there are any local errors or any messages of any severity in the SIMPL error log. This is different to <see cref="HasErrors"/> in that it includes Notices and Warnings.
        /// </summary>
        public bool HasMessages
        {
            get
            {
                // True for any engine log item, including Ok, Notice and Warning entries.
                return LocalErrors.Count > 0 || simplWindows.getErrorLogItemCount() > 0;
            }
        }

        /// <summary>
        /// Get the number of messages that have accumulated in the log.
        /// </summary>
        public int MessageCount
        {
            get
            {
                // Engine log items and local errors are summed. Whenever the sum is above zero, it
                // matches the number of lines GetErrors returns.
                return simplWindows.getErrorLogItemCount() + this.LocalErrors.Count;
            }
        }

        private void DoLog(LogLevel lvl, string msg)
        {
            // Only Error messages sent through this overload reach LocalErrors; calls that use
            // DoLog()?.Invoke directly never do.
            if (lvl == LogLevel.Error)
                LocalErrors.Add(msg);

            this.DoLog()?.Invoke(lvl, msg);
        }

        /// <summary>
        /// Retrieves all the messages from the SIMPL error log and reports them to the caller.
        /// </summary>
        /// <param name="msgFmt">A format string for prepending an error message to the log.</param>
        /// <param name="args">Parameters to use in the message format.</param>
        public void ReportSimplMessages(string msgFmt, params object[] args)
        {
            // The message is formatted before the engine log is read; if msgFmt and args do not
            // match, string.Format throws FormatException.
            ReportSimplMessages(string.Format(msgFmt, args));
        }

        /// <summary>
        /// Retrieves all the messages from the SIMPL error log and reports them to the caller.
        /// </summary>
        /// <param name="msg">A message to prepend to the log before the error messages.</param>
        public void ReportSimplMessages(string msg)
        {
            // Writes the caller's message and a format hint at Info level, then each engine log
            // item at a level mapped from its severity. Nothing here is added to LocalErrors, and
            // the engine log is not cleared.
            this.DoLog()?.Invoke(LogLevel.Info, msg);

            int numItems = simplWindows.getErrorLogItemCount();
            // The format hint heads the log; with an empty log nothing else follows.
            this.DoLog()?.Invoke(LogLevel.Info, "Elements are returned as (Severity)Library:Error Message.");
            if (numItems == 0)
            {
                return;
            }
            // Engine log items are numbered from 1 up to getErrorLogItemCount inclusive.
            for (int item = 1; item <= numItems; item++)
            {
                LogLevel sev;
                switch ((ErrorLogSeverity)simplWindows.getErrorLogItemSeverity(item))
                {
                    case ErrorLogSeverity.Ok:
                        sev = LogLevel.Info;
                        break;
                    case ErrorLogSeverity.Notice:
                    case ErrorLogSeverity.Warning:
                        sev = LogLevel.Notice;
                        break;
                    case ErrorLogSeverity.Error:
                    case ErrorLogSeverity.Fatal:
                        sev = LogLevel.Error;
                        break;
                    default:
                        // A severity code outside 0 to 4 stops the report with
                        // NotImplementedException, so later items are not written.
                        throw new NotImplementedException("I haven't implemented a severity for severity " + simplWindows.getErrorLogItemSeverity(item).ToString());
                }
                // The line is built from strSmartError with the item number, the severity name,
                // the library code and the text; the severity is read again from the engine here.
                DoLog()?.Invoke(sev, string.Format(Constants.strSmartError, item, (ErrorLogSeverity)simplWindows.getErrorLogItemSeverity(item), simplWindows.getErrorLogCode(item), simplWindows.getErrorLogItemText(item)));
            }
        }

        /// <summary>
        /// Retrieves any error messages that have accumulated in the output log.
        /// </summary>
        /// <returns>A list of error messages in the current log.</returns>
        public List<string> GetErrors()
        {
            int count = 1;
            List<string> retVal = new List<string>();
            int numItems = simplWindows.getErrorLogItemCount();
            if (numItems == 0)
            {
                // The 'no errors' line is added only when both logs are empty. With no engine
                // items, local errors start at number 1.
                if (LocalErrors.Count == 0)
                    retVal.Add("There are no errors in the output logs.");
            }
            else
            {
                for (count = 1; count <= numItems; count++)
                {
                    retVal.Add(string.Format(Constants.strSmartError, count, (ErrorLogSeverity)simplWindows.getErrorLogItemSeverity(count), simplWindows.getErrorLogCode(count), simplWindows.getErrorLogItemText(count)));
                }
            }
            foreach (string item in LocalErrors)
            {
                retVal.Add(string.Format("(LocalError):{0}: {1}", count++, item));
            }

            return retVal;
        }

        /// <summary>
        /// Starts SIMPL.EXE. Should be called before doing anything else SIMPL related.
        /// </summary>
        /// <returns>True if the initialisation succeeded.</returns>
        public bool Initialise()
        {
            // Logged as a Notice, so it does not count as an error.
            DoLog(LogLevel.Notice, "Initialising SIMPL.EXE . . .");
            int iRet;
            DateTime DialogTime;
            DateTime TimingTime;

            // The InitSmpWinLite call is timed by the wall clock around it.
            DialogTime = DateTime.Now;
            iRet = simplWindows.InitSmpWinLite();
            TimingTime = DateTime.Now;
            // A call that returns in under three seconds is treated as failed, as is any error in
            // the engine log or in LocalErrors. iRet is only used in the message.
            if (HasErrors || (TimingTime - DialogTime).TotalSeconds < 3)
            {
                ReportSimplMessages("An error occurred initialising SIMPL.EXE: {0}", iRet);
                return false;
            }
            DoLog(LogLevel.Info, "SIMPL.EXE Loaded - if asked for support, please log a ticket quoting error '-994'.");
            return true;
        }

        /// <summary>
        /// Builds a new program from a manifest: creates the program, copies dependencies, adds devices and logic and validates the result.
        /// </summary>
        /// <param name="manifest">The manifest describing the program.</param>
        /// <param name="workingDir">The directory manifests and their files are relative to.</param>
        /// <param name="outputFilePath">The path of the program file that will be written.</param>
        /// <param name="resolver">The resolver object to use.</param>
        /// <returns>True if the build succeeded.</returns>
        public bool Build(Manifest manifest, string workingDir, string outputFilePath, IResolver resolver)
        {
            // Both logs are emptied first, so HasErrors in the later steps reflects only this
            // build.
            LocalErrors.Clear();
            simplWindows.clearErrorLog();
            DoReport?.Invoke(1, 7, "Building project");
            // The new program must exist before devices and logic are added, so attribute setup
            // runs first; it also closes whatever program was open.
            if (!Attributes(manifest, resolver))
            {
                return false;
            }

            DoReport?.Invoke(2, 7, "Loading dependencies");
            // Dependencies are copied into the output folder before the symbol library is
            // refreshed from that folder, so the copied modules are available when logic is added.
            if (!CopyDependencies(manifest, workingDir, outputFilePath))
            {
                return false;
            }

            DoReport?.Invoke(3, 7, "Preparing paths");
            // A relative output path is made absolute against the current directory before its
            // folder is taken.
            string outDir = Path.GetDirectoryName(Path.GetFullPath(outputFilePath));

            DoLog(LogLevel.Info, "Setting path to: " + outDir);
            DoLog(LogLevel.Info, "Path length: " + outDir.Length);
            // The refresh result is not checked, and the next log line is written in either case.
            simplWindows.RefreshSymbolLibWithOptions(outDir, 1);
            DoLog(LogLevel.Info, "Path loaded OK");

            // Devices are only added when a resolver is given.
            if (resolver != null)
            {
                DoReport?.Invoke(4, 7, "Resolving devices");
                if (!ResolveDevices(manifest, resolver, workingDir, outputFilePath))
                {
                    return false;
                }
            }

            DoReport?.Invoke(5, 7, "Adding logic");
            // 'IP' resolves to the root handle used by ResolveSymbolHandleFromAddress, so
            // top-level logic is added there.
            int implProgSlot = ResolveSymbolHandleFromAddress("IP");
            if (!AddLogic(manifest, implProgSlot, resolver, workingDir, outputFilePath))
            {
                return false;
            }

            DoReport?.Invoke(6, 7, "Running validation");
            // Validation also fails on any Error collected in LocalErrors by earlier steps that
            // did not stop the build, such as a missing dependency.
            if (!Validate())
            {
                return false;
            }
            DoReport?.Invoke(7, 7, "Complete");
            return true;
        }

        /// <summary>
        /// Saves the program to the given file, creating the output directory if needed.
        /// </summary>
        /// <param name="outFilePath">The path of the program file to write.</param>
        /// <returns>True if the program was saved.</returns>
        public bool SaveAs(string outFilePath)
        {
            // GetFullPath makes a relative outFilePath absolute, so a bare file name yields the
            // current directory rather than an empty folder.
            string outDir = Path.GetDirectoryName(Path.GetFullPath(outFilePath));
            if (!Directory.Exists(outDir))
            {
                DoLog(LogLevel.Notice, "Output directory did not exist, creating directory.");
                Directory.CreateDirectory(outDir);
            }
            // The engine result is only used in the message. Success depends on HasErrors, which
            // also counts errors left over from earlier calls.
            int nRet = simplWindows.saveAs(outFilePath);
            if (HasErrors)
            {
                ReportSimplMessages("There was a problem saving program file: {0}", nRet);
                return false;
            }
            DoLog(LogLevel.Info, "Program file saved to: " + outFilePath);
            return true;
        }
        /// <summary>
        /// Compiles the current program.
        /// </summary>
        /// <returns>True if the program compiled without errors.</returns>
        public bool Compile()
        {
            // Errors make the compile fail. Notices and warnings are reported, but the method
            // still returns true.
            int nRet = simplWindows.compile(0);
            if (HasErrors)
            {
                ReportSimplMessages("There was a problem compiling the program: {0}", nRet);
                return false;
            }
            if (HasMessages)
            {
                ReportSimplMessages("There are messages present, but compilation was still able to continue: {0}", nRet);
            }
            DoLog()?.Invoke(LogLevel.Info, "Program complied.");
            return true;
        }

        private bool Attributes(Manifest manifest, IResolver resolver)
        {
            // The program is rebuilt from ProgramInfo: its processor must resolve, then a new
            // program is created and its header and id tag are set.
            if (manifest.ProgramInfo == null)
            {
                DoLog(LogLevel.Error, "Your manifest is missing a Processor Device!");
                return false;
            }

            DoLog(LogLevel.Info, "Storing attributes");
            // Start with a new program for this manifest.
            int code;
            // A processor value of 0 means it could not be resolved, as without a resolver. The
            // program is only closed and replaced after this check passes, so a failed lookup
            // leaves the current program open.
            int processor = (resolver == null) ? 0 : resolver.ResolveDeviceName(manifest.ProgramInfo.ProcessorDeviceName);
            if (processor == 0)
            {
                DoLog(LogLevel.Error, string.Format("Could not create program for processor '{0}' - I looked in multiple places, and couldn't find it.", manifest.ProgramInfo.ProcessorDeviceName));
                return false;
            }
            // Any open program is closed first. The return code of closeProgram is overwritten and
            // not checked.
            code = simplWindows.closeProgram();
            code = simplWindows.newProgram(manifest.ProgramInfo.ProjectName, processor, 1);
            if (HasErrors)
            {
                DoLog(LogLevel.Error, string.Format("Could not create program for processor with code: {0}", code));
                return false;
            }
            // The two leading header fields are passed empty, and a fixed suffix is appended to
            // the project comment.
            code = simplWindows.setProgramHeader(string.Empty, string.Empty, manifest.ProgramInfo.Programmer, manifest.ProgramInfo.Dealer, manifest.ProgramInfo.ProjectName, manifest.ProgramInfo.ProjectNo, manifest.ProgramInfo.ProjectComment + " - generated by Ultaloader.exe");
            // The header is checked twice: first for a non-zero result, then for any error in the
            // logs.
            if (code != 0)
            {
                DoLog(LogLevel.Error, "Could not set programs configuration attributes.");
                return false;
            }
            if (HasErrors)
            {
                DoLog(LogLevel.Error, string.Format("Could not set program header comment with code: {0}", code));
                return false;
            }
            // The result of setting the id tag is not checked.
            simplWindows.SetProgramIdTag(manifest.ProgramInfo.ProgramIdTag);
            return true;
        }

        private bool CopyDependencies(Manifest manifest, string manifestLoc, string programOutputPath)
        {
            // Included manifests are visited first, so their own dependencies, resolved against
            // their own folders, are copied before this manifest's list.
            if (manifest.Logic != null)
            {
                foreach (LogicNode node in manifest.Logic)
                {
                    if (!CopyDependencies(node, manifestLoc, programOutputPath))
                    {
                        return false;
                    }
                }
            }

            // A manifest with no dependencies succeeds without touching the output folder.
            if (manifest.Dependencies == null || manifest.Dependencies.Count == 0)
            {
                return true;
            }

            string dir;
            // Without an output path, dependencies go to the process's current directory.
            if (string.IsNullOrEmpty(programOutputPath))
            {
                DoLog(LogLevel.Notice, "Programming output file has not been specified - will use the current folder for dependencies.");
                dir = Directory.GetCurrentDirectory();
            }
            else
            {
                dir = System.IO.Path.GetDirectoryName(Path.GetFullPath(programOutputPath));
            }
            if (!Directory.Exists(dir))
            {
                DoLog(LogLevel.Notice, "Output directory did not exist, creating directory.");
                Directory.CreateDirectory(dir);
            }

            foreach (string filePath in manifest.Dependencies)
            {
                // Marker strings in a dependency path are swapped for the user's macro, SIMPL+ and
                // database folders before the path is resolved.
                string srcFile = filePath.Replace(Constants.strDefaultMacroMarker, simplWindows.getUserMacroFolder());
                srcFile = srcFile.Replace(Constants.strDefaultSplusMarker, simplWindows.getUserSplusFolder());
                srcFile = srcFile.Replace(Constants.strDefaultDbMarker, simplWindows.getUserDBFolder());

                // Relative paths are taken from the manifest's folder. Path.Combine returns
                // srcFile unchanged when it is already rooted, as it is after a marker has been
                // swapped for an absolute folder.
                if (!string.IsNullOrEmpty(manifestLoc))
                {
                    srcFile = Path.Combine(manifestLoc, srcFile);
                }

                // A missing file is logged as an Error and the loop carries on. The error reaches
                // LocalErrors and makes the build fail later, at validation.
                if (!File.Exists(srcFile))
                {
                    DoLog(LogLevel.Error, "Couldn't find dependency: " + srcFile);
                }
                else if (!File.Exists(Path.Combine(dir, Path.GetFileName(srcFile))))
                {
                    // Only files not already in the output folder are copied, so a copy already
                    // there is kept even if the source has changed.
                    DoLog(LogLevel.Info, "Copying dependency: " + srcFile);
                    File.Copy(srcFile, Path.Combine(dir, Path.GetFileName(srcFile)), true);
                    // If it is a DLL we will copy its XML view if it exists too.
                    if (Path.GetExtension(srcFile).ToLower() == ".dll")
                    {
                        // The companion .xml is looked for beside the source DLL and copied next
                        // to the DLL in the output folder; if it is missing, only a Notice is
                        // logged.
                        string dllXml = Path.ChangeExtension(srcFile, ".xml");
                        if (!File.Exists(dllXml))
                            DoLog(LogLevel.Notice, "DLL copied, but XML description wasn't avaialble (and may cause problems): " + Path.GetFileName(dllXml));
                        else
                            File.Copy(dllXml, Path.Combine(dir, Path.GetFileName(dllXml)), true);
                    }
                }
                else
                {
                    DoLog(LogLevel.Info, "A previous sync of: " + srcFile);
                }
            }

            return true;
        }

        private bool CopyDependencies(LogicNode node, string manifestLoc, string programOutputPath)
        {
            // Only included manifests and subsystems can lead to more dependencies; symbol nodes
            // add none and return true.
            if (node is ExternalLogicManifestNode)
            {
                ExternalLogicManifestNode extNode = node as ExternalLogicManifestNode;

                if (string.IsNullOrEmpty(extNode.ExternalManifest))
                {
                    DoLog(LogLevel.Error, "An syncronise ExternalManifest has not been specified, this manifest will not work.");
                    return false;
                }

                // The include path is relative to the folder of the manifest that names it, unless
                // manifestLoc is empty.
                string filePath = string.IsNullOrEmpty(manifestLoc) ? extNode.ExternalManifest : System.IO.Path.Combine(manifestLoc, extNode.ExternalManifest);
                if (!File.Exists(filePath))
                {
                    DoLog(LogLevel.Error, "Inclusive manifest: " + filePath + " - could not be found, aborting load.");
                    return false;
                }
                string manifestDir = System.IO.Path.GetDirectoryName(filePath);

                Manifest manifest = Deserialize(filePath);
                if (manifest == null)
                {
                    DoLog(LogLevel.Error, "Inclusive manifest: " + Path.GetFileName(extNode.ExternalManifest) + " - could not be loaded, aborting load.");
                    return false;
                }

                // The included manifest's own folder becomes the base for its dependencies and
                // nested includes, while the output folder stays the same.
                if (!CopyDependencies(manifest, manifestDir, programOutputPath))
                {
                    return false;
                }
            }
            else if (node is SubSystemNode)
            {
                SubSystemNode subSysNode = node as SubSystemNode;

                // Subsystem children are searched with the same base folder because they belong to
                // the same manifest file.
                if (subSysNode.Children != null)
                {
                    foreach (LogicNode child in subSysNode.Children)
                    {
                        if (!CopyDependencies(child, manifestLoc, programOutputPath))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the logic of a particular manifest to the program.
        /// </summary>
        /// <param name="manifest">The manifest that describes to us what we are going to do</param>
        /// <param name="parentHandle">The slot to add the item to.</param>
        /// <param name="resolver">The resolver object to use</param>
        /// <param name="workingDir">The directory manifests and their files are relative to.</param>
        /// <param name="outFilePath">The path of the program file that will be written.</param>
        /// <returns>True if the logic was added.</returns>
        public bool AddLogic(Manifest manifest, int parentHandle, IResolver resolver, string workingDir, string outFilePath)
        {
            // A zero parent handle is rejected, and so is a manifest without logic; both are
            // logged as errors.
            if (parentHandle == 0)
            {
                DoLog(LogLevel.Error, "Invalid parent slot has been passed in, cannot be zero.");
                return false;
            }

            if (manifest.Logic != null && manifest.Logic.Count > 0)
            {
                // Top-level logic starts with no label substitutions and never reuses existing
                // symbols.
                if (!AddLogic(parentHandle, manifest.Logic, resolver, null, workingDir, outFilePath, false))
                {
                    return false;
                }
            }
            else
            {
                DoLog(LogLevel.Error, "This manifest has no logic nodes, this program will probably be a bit of a streeching experience, as it ought to be empty.");
                return false;
            }
            return true;
        }

        private string FixLabels(string input, Dictionary<string, string> labelReplacements)
        {
            // Replaces each |key| with its value, in dictionary order. Example: {ROOM: Lounge}
            // turns '|ROOM| Lights' into 'Lounge Lights'. Null or empty input gives an empty
            // string, and a null dictionary returns the text unchanged.
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            if (labelReplacements != null)
            {
                string retVal = input;
                foreach (KeyValuePair<string, string> item in labelReplacements)
                {
                    retVal = retVal.Replace("|" + item.Key + "|", item.Value);
                }
                return retVal;
            }
            return input;
        }

        private bool ApplyParameters(int symHandle, List<ParameterNode> parameters, Dictionary<string, string> labelReplacements)
        {
            // Parameters are set in list order, and the first non-zero result stops the loop with
            // the earlier values already applied.
            foreach (ParameterNode par in parameters)
            {
                // Only the value gets label substitution; the parameter name is used as written.
                if (simplWindows.setParameter(FixLabels(par.Value, labelReplacements), symHandle, par.Name) != 0)
                {
                    DoLog(LogLevel.Error, "An unknown/invalid parameter was specified '" + par.Name + "'");
                    return false;
                }
            }
            return true;
        }

        private bool AddLogic(int parentHandle, List<LogicNode> nodes, IResolver resolver, 
            Dictionary<string, string> oldSubstitutions, 
            string workingDir, string outFilePath, bool checkForPre)
        {
            // Each node is added under parentHandle in list order. The first failure stops the
            // walk, and everything already added stays in the program.
            foreach (LogicNode node in nodes)
            {
                if (node is SymbolNode)
                {
                    SymbolNode symNode = node as SymbolNode;
                    if (symNode != null)
                    {
                        // The description used in log messages keeps the comment without
                        // substitutions.
                        string symDesc = symNode.SymbolName + (string.IsNullOrEmpty(node.Comment) ? string.Empty : " - " + node.Comment);
                        int libId = ResolveSymbolCodeFromName(resolver, symNode.SymbolName);
                        if (libId <= 0)
                        {
                            DoLog(LogLevel.Error, "Can't find a matching registered symbol for '" + symDesc + "'");
                            return false;
                        }
                        string newComment = FixLabels(symNode.Comment, oldSubstitutions);
                        int symHandle = 0;
                        // When checkForPre is set, the first existing child with the same library
                        // code is reused instead of adding a new one. Device extenders use this to
                        // attach to a symbol the device may already have.
                        if (checkForPre)
                        {
                            // Let's check if it already exists.
                            int maxChld = simplWindows.GetMaxSymbolChildren(parentHandle);
                            for (int childIndex = 1; childIndex <= maxChld; ++childIndex)
                            {
                                int prevHandle = simplWindows.GetSymbolChildHandle(parentHandle, childIndex);
                                if (simplWindows.GetSymbolCodeFromHandle(prevHandle) == libId)
                                {
                                    symHandle = prevHandle;
                                    break;
                                }
                            }
                        }
                        // A new symbol gets the label-substituted comment; a reused symbol keeps
                        // its existing comment.
                        if (symHandle == 0)
                            symHandle = simplWindows.addSymbol(libId, parentHandle, newComment);

                        if (symHandle <= 0)
                        {
                            DoLog(LogLevel.Error, "An error occurred adding symbol: " + symDesc);
                            return false;
                        }
                        // Connections are made before parameters. Any pins still unconnected
                        // afterwards are filled with comments.
                        if (symNode.Connections != null && symNode.Connections.Count > 0)
                        {
                            if (!AddConnections(symHandle, symNode.Connections, oldSubstitutions))
                            {
                                DoLog(LogLevel.Error, string.Format("An error occurred attaching some connections on symbol '{0}'", symDesc));
                                return false;
                            }
                        }
                        if (symNode.Parameters != null && symNode.Parameters.Count > 0)
                        {
                            if (!ApplyParameters(symHandle, symNode.Parameters, oldSubstitutions))
                            {
                                return false;
                            }
                        }
                        if (simplWindows.getSymbolCompletenessFlag(symHandle) > 0)
                            simplWindows.ReplaceIncompletesWithCommentsForSymbol(symHandle);
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "An unexpectedly empty SymbolNode slot has been encountered during project creation. That's wrong.");
                    }
                }
                else if (node is SubSystemNode)
                {
                    SubSystemNode subSys = node as SubSystemNode;
                    if (subSys != null)
                    {
                        string symDesc = Constants.strLibNameSubSystem + (string.IsNullOrEmpty(node.Comment) ? string.Empty : " - " + node.Comment);

                        // A subsystem is added as a library symbol whose code is resolved from
                        // strLibNameSubSystem, and its children go beneath it with the same
                        // substitutions.
                        int libId = ResolveSymbolCodeFromName(resolver, Constants.strLibNameSubSystem);
                        if (libId <= 0)
                        {
                            DoLog(LogLevel.Error, "Can't find a matching registered subsystem symbol for '" + symDesc + "'");
                            return false;
                        }
                        string newComment = FixLabels(node.Comment, oldSubstitutions);
                        int symHandle = simplWindows.addSymbol(libId, parentHandle, newComment);

                        if (symHandle <= 0)
                        {
                            DoLog(LogLevel.Error, "An error occurred adding subsystem: " + symDesc);
                            return false;
                        }

                        if (subSys.Children != null && subSys.Children.Count > 0)
                        {
                            if (!AddLogic(symHandle, subSys.Children, resolver, oldSubstitutions, workingDir, outFilePath, false))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "An unexpectedly empty SubsystemNode slot has been encountered during project creation. That's wrong.");
                    }
                }
                else if (node is ExternalLogicManifestNode)
                {
                    ExternalLogicManifestNode extManNode = node as ExternalLogicManifestNode;
                    if (extManNode != null)
                    {
                        if (string.IsNullOrEmpty(extManNode.ExternalManifest))
                        {
                            DoLog(LogLevel.Error, "An syncronise ExternalManifest has not been specified, this manifest will not work.");
                            return false;
                        }

                        // The include is resolved against workingDir, which is the folder of the
                        // manifest that names it.
                        string filePath = string.IsNullOrEmpty(workingDir) ? extManNode.ExternalManifest : System.IO.Path.Combine(workingDir, extManNode.ExternalManifest);
                        if (!File.Exists(filePath))
                        {
                            DoLog(LogLevel.Error, "Inclusive manifest: " + filePath + " - could not be found, aborting load.");
                            return false;
                        }

                        Manifest manifest = Deserialize(filePath);
                        if (manifest == null)
                        {
                            DoLog(LogLevel.Error, "Inclusive manifest: " + Path.GetFileName(extManNode.ExternalManifest) + " - could not be loaded, aborting load.");
                            return false;
                        }

                        // Each include gets its own copy of the outer substitutions, with its own
                        // entries laid on top. Example: outer {ROOM: Lounge} and an include
                        // setting ROOM to Kitchen give the include Kitchen, while the caller's
                        // dictionary still holds Lounge.
                        Dictionary<string, string> newSubs;
                        if (oldSubstitutions != null)
                            newSubs = new Dictionary<string, string>(oldSubstitutions);
                        else
                            newSubs = new Dictionary<string,string>();

                        if (extManNode.Substitutions != null)
                        {
                            foreach (Substitution sub in extManNode.Substitutions)
                            {
                                if (newSubs.ContainsKey(sub.Pattern))
                                    newSubs[sub.Pattern] = sub.Value;
                                else
                                    newSubs.Add(sub.Pattern, sub.Value);
                            }
                        }
                        if (manifest.Logic != null && manifest.Logic.Count > 0)
                        {
                            // Included logic is placed directly under the current parent, with no
                            // subsystem of its own, and the include's folder becomes the base for
                            // any further includes. An include with no logic adds nothing and
                            // counts as success.
                            if (!AddLogic(parentHandle, manifest.Logic, resolver, newSubs, System.IO.Path.GetDirectoryName(filePath), outFilePath, false))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "An unexpectedly empty manifest node has been encountered during project creation. That shouldn't happen.");
                        return false;
                    }
                }
                else
                {
                    DoLog(LogLevel.Error, "The specified type is not implemented: " + node.GetType().ToString());
                    return false;
                }
            }
            return true;
        }

        private Manifest Deserialize(string filePath)
        {
            Manifest manifest;

            try
            {
                // The reader prohibits DTDs and has no XmlResolver, so the manifest XML cannot
                // pull in external entities or documents.
                using (System.IO.FileStream stream = new System.IO.FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    XmlSerializer xSer = new XmlSerializer(typeof(Manifest));
                    manifest = (Manifest)xSer.Deserialize(reader);
                }
                DoLog(LogLevel.Info, "Inclusive Manifest loaded - " + filePath);
            }
            catch (Exception ex)
            {
                // Any failure, from opening the file to XML errors, is logged as an Error and
                // returns null; callers then add their own error and stop.
                DoLog(LogLevel.Error, "Could not load inclusive manifest: " + ex.Message);
                return null;
            }
            return manifest;
        }

        private int GetSigHandle(string cue)
        {
            // An existing signal with the same name is reused, otherwise a new one is created, so
            // connections that name the same signal are joined.
            int retVal = simplWindows.getSignalHandleByName(cue);
            if (retVal > 0)
                return retVal;
            return simplWindows.addSignal(cue);
        }

        private bool ResolveDevices(Manifest manifest, IResolver resolver, string workingDir, string programOutputPath)
        {
            // Cresnet, Ethernet and BACnet devices are added in that order. Each group is skipped
            // when it is empty, and the first failure stops the rest.
            if (manifest != null && manifest.Devices != null)
            {
                if (manifest.Devices.CresnetDevices != null && manifest.Devices.CresnetDevices.Count > 0)
                {
                    // Cresnet devices go under the program's first network device; a program
                    // without one fails.
                    if (simplWindows.GetMaxNetDvcs() > 0)
                    {
                        int cresControl = simplWindows.GetNetDeviceHandle(1);
                        if (!ResolveDevices(resolver, manifest.Devices.CresnetDevices, cresControl, null, workingDir, programOutputPath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "You've asked for Cresnet devices, but there is no Cresnet master in this program.");
                        return false;
                    }
                }
                if (manifest.Devices.EthernetDevices != null && manifest.Devices.EthernetDevices.Count > 0)
                {
                    // Ethernet devices go under the program's first Ethernet device; a program
                    // without one fails.
                    if (simplWindows.GetMaxEtherNetDvcs() > 0)
                    {
                        int ethControl = simplWindows.GetEtherNetDeviceHandle(1);
                        if (!ResolveDevices(resolver, manifest.Devices.EthernetDevices, ethControl, null, workingDir, programOutputPath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "You've asked for Ethernet devices, but there is no Ethernet controller in this program.");
                        return false;
                    }
                }
                if (manifest.Devices.BACnetDevices != null && manifest.Devices.BACnetDevices.Count > 0)
                {
                    // The resolver picks the slot index for the BACnet transport on the current
                    // control system and returns the compatible library devices in dvcs.
                    int bacControl = resolver.FindSlotIndexForTransport(simplWindows.GetCurrentControlSystemCode(), Constants.strBacnetTransportHint, 1, out List<int> dvcs);
                    // FindControlSystem returns -1 when the first device child is not the current
                    // control system.
                    int ctrSys = FindControlSystem();

                    // These BACnet messages go straight to the delegate, so they are not added to
                    // LocalErrors.
                    if (dvcs == null || dvcs.Count == 0)
                    {
                        DoLog()?.Invoke(LogLevel.Error, "The list of compatible devices for BACnet is empty! Cannot proceed.");
                        return false;
                    }
                    // When there are several candidates, only the first is used, after a Notice
                    // that names it.
                    if (dvcs.Count > 1)
                        DoLog()?.Invoke(LogLevel.Notice, string.Format("Multiple compatible devices were returned for BACnet type, using the first one found '{0}' . . .", simplWindows.getLibraryDeviceName(dvcs[0])));

                    int prevDvc = simplWindows.getDeviceChild(ctrSys, bacControl);
                    // The chosen host device is added into the slot found above, and the BACnet
                    // devices are then placed beneath it.
                    int canDvc = simplWindows.addIODeviceToHandle(prevDvc, dvcs[0], string.Empty, 1);
                    if (canDvc > 0)
                    {
                        if (!ResolveDevices(resolver, manifest.Devices.BACnetDevices, canDvc, null, workingDir, programOutputPath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        DoLog()?.Invoke(LogLevel.Error, "An error while adding the Canista BACnet Host Device.");
                        return false;
                    }
                }
            }
            DoLog(LogLevel.Info, "Successfully added/validated devices.");
            return true;
        }

        private int FindControlSystem()
        {
            // Only the first child of device 1 is compared with the current control system code.
            int controlSystemCode = simplWindows.GetCurrentControlSystemCode();
            int candidate = simplWindows.getDeviceChild(1, 1);
            if (simplWindows.getDeviceCode(candidate) == controlSystemCode)
                return candidate;
            return -1;
        }

        private bool ResolveDevices(IResolver resolver, List<CresnetDeviceTreeNode> cresDevices, int deviceNode, Dictionary<string, string> oldSubstitutions, string workingDir, string outFilePath)
        {
            // Each Cresnet entry is either a device placed under deviceNode or an include whose
            // devices go under the same parent; any other entry type fails.
            foreach (CresnetDeviceTreeNode cresDevice in cresDevices)
            {
                if (cresDevice is CresnetDeviceNode)
                {
                    CresnetDeviceNode cresNode = cresDevice as CresnetDeviceNode;

                    string desc = string.IsNullOrEmpty(cresNode.DeviceName) ? cresNode.DeviceType : cresNode.DeviceName;
                    // A missing device code becomes 0, which makes the slot search ask the
                    // resolver for candidates by DeviceType.
                    int cresCode = cresNode.DeviceCode == null ? 0 : cresNode.DeviceCode.Value;
                    int childHandle = ResolveDevices(resolver, deviceNode, cresNode.DeviceType, cresCode, cresNode.Address, desc);
                    if (childHandle <= 0)
                    {
                        DoLog(LogLevel.Error, string.Format("Could not load device type '{0}'", cresNode.DeviceType));
                        return false;
                    }
                    if (!string.IsNullOrEmpty(cresNode.DeviceLocation))
                        simplWindows.setDeviceLocation(childHandle, cresNode.DeviceLocation);

                    string devId = simplWindows.GetCurrID(childHandle);
                    // The ID is only set when an Address is given and it differs from the device's
                    // current ID; FixAddress first normalises it through the resolver.
                    if (!string.IsNullOrEmpty(cresNode.Address) && cresNode.Address != devId)
                    {
                        if (simplWindows.SetCurrID(childHandle, FixAddress(resolver, desc, childHandle, cresNode.Address)) != 0)
                        {
                            DoLog(LogLevel.Error, string.Format("Could not set Cresnet ID for '{0}' to '{1}' - maybe it does not have one.", cresNode.DeviceType, cresNode.Address));
                            return false;
                        }
                    }

                    // Connections, parameters and extenders attach to the device's symbol, while
                    // sub-devices are placed under the device handle itself.
                    int childSlot = simplWindows.getSymbolHandle(childHandle);

                    if (cresNode.Connections != null && cresNode.Connections.Count > 0)
                    {
                        if (!AddConnections(childSlot, cresNode.Connections, oldSubstitutions))
                        {
                            return false;
                        }
                    }
                    if (cresNode.Parameters != null && cresNode.Parameters.Count > 0)
                    {
                        if (!ApplyParameters(childSlot, cresNode.Parameters, oldSubstitutions))
                        {
                            return false;
                        }
                    }

                    // Extenders are added as logic under the device symbol with checkForPre set,
                    // so symbols already present with the same library code are reused.
                    if (cresNode.DeviceExtenders != null && cresNode.DeviceExtenders.Count > 0)
                    {
                        // Let's check if it already exists.
                        if (!AddLogic(childSlot, new List<LogicNode>(cresNode.DeviceExtenders), resolver, oldSubstitutions, 
                            workingDir, outFilePath, true))
                        {
                            return false;
                        }
                    }

                    if (cresNode.SubDevices != null && cresNode.SubDevices.Count > 0)
                    {
                        if (!ResolveDevices(resolver, cresNode.SubDevices, childHandle, oldSubstitutions, workingDir, outFilePath))
                        {
                            return false;
                        }
                    }
                }
                else if (cresDevice is ExternalCresnetDeviceNode)
                {
                    ExternalCresnetDeviceNode cresNode = cresDevice as ExternalCresnetDeviceNode;
                    if (cresNode != null)
                    {
                        // The include is resolved against workingDir, and its Cresnet devices are
                        // placed under the same parent as this entry.
                        string filePath = string.IsNullOrEmpty(workingDir) ? cresNode.ExternalManifest :  System.IO.Path.Combine(workingDir, cresNode.ExternalManifest);
                        if (!File.Exists(filePath))
                        {
                            DoLog(LogLevel.Error, "Inclusive Cresnet device manifest: " + filePath + " - could not be found, aborting load.");
                            return false;
                        }

                        Manifest manifest = Deserialize(filePath);
                        if (manifest == null)
                        {
                            DoLog(LogLevel.Error, "Inclusive Cresnet device manifest: " + Path.GetFileName(cresNode.ExternalManifest) + " - could not be loaded, aborting load.");
                            return false;
                        }
                        // An include without Cresnet devices is logged as an Error, which reaches
                        // LocalErrors, and the method then returns true.
                        if (manifest.Devices == null || manifest.Devices.CresnetDevices == null || manifest.Devices.CresnetDevices.Count == 0)
                        {
                            DoLog(LogLevel.Error, "Inclusive Cresnet device manifest: " + Path.GetFileName(cresNode.ExternalManifest) + " has no matching devices. Ignored.");
                            return true;
                        }

                        Dictionary<string, string> newSubs;
                        if (oldSubstitutions != null)
                            newSubs = new Dictionary<string, string>(oldSubstitutions);
                        else
                            newSubs = new Dictionary<string, string>();

                        if (cresNode.Substitutions != null)
                        {
                            foreach (Substitution sub in cresNode.Substitutions)
                            {
                                if (newSubs.ContainsKey(sub.Pattern))
                                    newSubs[sub.Pattern] = sub.Value;
                                else
                                    newSubs.Add(sub.Pattern, sub.Value);
                            }
                        }

                        // The address, name and location on the referencing entry override those
                        // of the include's first device only. The manifest was loaded just above,
                        // so the change does not reach the file.
                        if (!string.IsNullOrEmpty(cresNode.Address))
                            manifest.Devices.CresnetDevices[0].Address = cresNode.Address;
                        if (!string.IsNullOrEmpty(cresNode.DeviceName))
                            manifest.Devices.CresnetDevices[0].DeviceName = cresNode.DeviceName;
                        if (!string.IsNullOrEmpty(cresNode.DeviceLocation))
                            manifest.Devices.CresnetDevices[0].DeviceLocation = cresNode.DeviceLocation;

                        // The included devices use the merged substitutions and the include's
                        // folder as their base.
                        if (!ResolveDevices(resolver, manifest.Devices.CresnetDevices, deviceNode, newSubs, System.IO.Path.GetDirectoryName(filePath), outFilePath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "An unexpectedly empty manifest node has been encountered during Cresnet Device validation. That shouldn't happen.");
                        return false;
                    }
                }
                else
                {
                    DoLog(LogLevel.Error, "The type of device node has not been implemented yet: " + cresDevice.GetType().ToString());
                    return false;
                }
            }
            return true;
        }

        private bool ResolveDevices(IResolver resolver, List<BACnetDeviceTreeNode> bacDevices, int deviceNode, Dictionary<string, string> oldSubstitutions, string workingDir, string outFilePath)
        {
            BACnetHostDeviceNode bacNode;
            bool ret;
            int dCount=1;

            // Find the two carriers for the bacnet devices
            int bacDvcSlot = simplWindows.getDeviceChild(deviceNode, 1);
            // The hosted carrier is the first child of deviceNode's first child, and the remote
            // carrier device is the first child of deviceNode's second child. Both must exist
            // before any entry is processed.
            int entCarrierSlot = simplWindows.getDeviceChild(bacDvcSlot,1);

            int remCarrierSlot = simplWindows.getDeviceChild(deviceNode, 2);
            int remCarrierDev = simplWindows.getDeviceChild(remCarrierSlot, 1);

            if (entCarrierSlot == 0 || remCarrierDev == 0)
            {
                DoLog()?.Invoke(LogLevel.Error, "Couldn't locate Entegration or Remote carrier device slots.");
                return false;
            }

            ret = true;

            foreach (BACnetDeviceTreeNode bacDevice in bacDevices)
            {
                if (bacDevice is BACnetHostDeviceNode)
                {
                    bacNode = bacDevice as BACnetHostDeviceNode;

                    // A host entry sets its parameters on the hosted carrier's symbol and places
                    // its devices in that carrier's slots.
                    int entSymSlot =  simplWindows.getSymbolHandle(entCarrierSlot);

                    if (bacNode.Parameters != null && bacNode.Parameters.Count > 0)
                    {
                        if (!ApplyParameters(entSymSlot, bacNode.Parameters, oldSubstitutions))
                        {
                            return false;
                        }
                    }
                    // A null device list is replaced with an empty one so that the loop below can
                    // run over it.
                    if (bacNode.Devices == null)
                        bacNode.Devices = new List<BACnetDeviceTreeNode>();

                    // &= keeps later entries being processed after a failed one while still
                    // recording the failure; an unsupported entry type returns at once.
                    ret &= ResolveDevices(bacNode, entCarrierSlot, oldSubstitutions);
                }
                else if (bacDevice is BACnetRemoteHostDeviceNode)
                {
                    // dCount numbers the remote hosts in order, so the first goes to slot 1 of the
                    // remote carrier, the second to slot 2, and so on.
                    ret &= ResolveDevices(resolver, bacDevice as BACnetRemoteHostDeviceNode, remCarrierDev, dCount++, oldSubstitutions);

                }
                else
                {
                    DoLog()?.Invoke(LogLevel.Error, "Only BACnetHostDeviceNodes and BACnetRemoteDeviceNodes are supported at the moment . . .");
                    return false;
                }
            }

            return ret;
        }
        private bool ResolveDevices(IResolver resolver, BACnetRemoteHostDeviceNode bacNode, int parentSlot, int slot, Dictionary<string, string> oldSubstitutions)
        {
            BACnetRemoteDeviceNode bacRDevice;

            // a host is a suite of devices, so we add a Virtual Network Carriers - and then the actual parts.
            int slotDev = simplWindows.getDeviceChild(parentSlot, slot);

            // Candidates for the virtual carrier are tried in turn until one is added. The carrier
            // is named strRemoteHostPrefix plus the slot number, so slot 2 gives the prefix
            // followed by '2'.
            List <int> rDeviceList = resolver.FindCandidateDevices(Constants.strVirtualIOLibDevice, false);
            int remCarrDev = 0;
            foreach (int hid in rDeviceList)
            {
                remCarrDev = simplWindows.addIODeviceToHandle(slotDev, hid, Constants.strRemoteHostPrefix + slot.ToString(), 1);
                if (remCarrDev > 0)
                    break;
            }
            
            if (remCarrDev <= 0)
            {
                DoLog(LogLevel.Error, Constants.strCannotFindVirtIO + slot.ToString());
                return false;
            }

            // try to get its symbol
            int remCarSymbol = simplWindows.getSymbolHandle(remCarrDev);

            // Parameters on the remote host entry go to the new carrier's symbol.
            if (bacNode.Parameters != null && bacNode.Parameters.Count > 0)
            {
                if (!ApplyParameters(remCarSymbol, bacNode.Parameters, oldSubstitutions))
                {
                    return false;
                }
            }

            if (bacNode.Devices == null)
                bacNode.Devices = new List<BACnetDeviceTreeNode>();

            bool retVal = true;
            // Remote devices fill the carrier's child slots from 1 upward, in list order; entries
            // of other types are passed over without using a slot.
            int pos = 1;
            foreach (BACnetDeviceTreeNode device in bacNode.Devices)
            {
                if (device is BACnetRemoteDeviceNode)
                {
                    bacRDevice = device as BACnetRemoteDeviceNode;

                    string desc = string.IsNullOrEmpty(bacRDevice.DeviceName) ? bacRDevice.DeviceType : bacRDevice.DeviceName;

                    // DeviceCode is used directly as the library device code and is not looked up
                    // by type, so a missing code stops the loop with failure.
                    if (bacRDevice.DeviceCode == null)
                    {
                        DoLog(LogLevel.Error, "A Device must have a valid device code, which is the BACnet Instance ID in the standard SIMPL device library");
                        retVal = false;
                        break;
                    }

                    int vChild = simplWindows.getDeviceChild(remCarrDev, pos++);
                    int newDev = simplWindows.addIODeviceToHandle(vChild, bacRDevice.DeviceCode.Value, desc, 1);

                    if (newDev <= 0)
                    {
                        DoLog(LogLevel.Error, string.Format("Could not load device type '{0}'", bacRDevice.DeviceType));
                        retVal = false;
                        break;
                    }
                    if (!string.IsNullOrEmpty(bacRDevice.DeviceLocation))
                        simplWindows.setDeviceLocation(newDev, bacRDevice.DeviceLocation);

                    int childSlot = simplWindows.getSymbolHandle(newDev);

                    if (bacRDevice.Connections != null && bacRDevice.Connections.Count > 0)
                    {
                        if (!AddConnections(childSlot, bacRDevice.Connections, oldSubstitutions))
                        {
                            retVal = false;
                            break;
                        }
                    }

                    if (bacRDevice.Parameters != null && bacRDevice.Parameters.Count > 0)
                    {
                        if (!ApplyParameters(childSlot, bacRDevice.Parameters, oldSubstitutions))
                        {
                            retVal = false;
                            break;
                        }
                    }
                }
            }
            return retVal;
        }

        private bool ResolveDevices(BACnetHostDeviceNode bacNode, int parentSlot, Dictionary<string, string> oldSubstitutions)
        {
            BACnetHostedDeviceNode bacDevice;

            bool retVal = true;
            int pos = 1;
            // Hosted devices fill parentSlot's child slots from 1 in list order, under the same
            // rules as remote devices: a device code is required, and the first failure stops the
            // loop.
            foreach (BACnetDeviceTreeNode device in bacNode.Devices)
            {
                if (device is BACnetHostedDeviceNode)
                {
                    bacDevice = device as BACnetHostedDeviceNode;

                    string desc = string.IsNullOrEmpty(bacDevice.DeviceName) ? bacDevice.DeviceType : bacDevice.DeviceName;

                    if (bacDevice.DeviceCode == null)
                    {
                        DoLog(LogLevel.Error, "A Device must have a valid device code, which is the BACnet Instance ID in the standard SIMPL device library");
                        retVal = false;
                        break;
                    }

                    int vChild = simplWindows.getDeviceChild(parentSlot, pos++);
                    int newDev = simplWindows.addIODeviceToHandle(vChild, bacDevice.DeviceCode.Value, desc, 1);

                    if (newDev <= 0)
                    {
                        DoLog(LogLevel.Error, string.Format("Could not load device type '{0}'", bacDevice.DeviceType));
                        retVal = false;
                        break;
                    }
                    if (!string.IsNullOrEmpty(bacDevice.DeviceLocation))
                        simplWindows.setDeviceLocation(newDev, bacDevice.DeviceLocation);

                    int childSlot = simplWindows.getSymbolHandle(newDev);

                    if (bacDevice.Connections != null && bacDevice.Connections.Count > 0)
                    {
                        if (!AddConnections(childSlot, bacDevice.Connections, oldSubstitutions))
                        {
                            retVal = false;
                            break;
                        }
                    }

                    if (bacDevice.Parameters != null && bacDevice.Parameters.Count > 0)
                    {
                        if (!ApplyParameters(childSlot, bacDevice.Parameters, oldSubstitutions))
                        {
                            retVal = false;
                            break;
                        }
                    }
                }
            }
            return retVal;
        }

        private bool ResolveDevices(IResolver resolver, List<EthernetDeviceTreeNode> ethDevices, int deviceNode, Dictionary<string, string> oldSubstitutions, string workingDir, string outFilePath)
        {
            // Ethernet entries follow the Cresnet rules, and add smart object composites and an
            // IpAddress override for includes.
            foreach (EthernetDeviceTreeNode ethDevice in ethDevices)
            {
                if (ethDevice is EthernetDeviceNode)
                {
                    EthernetDeviceNode ethNode = ethDevice as EthernetDeviceNode;

                    string desc = string.IsNullOrEmpty(ethNode.DeviceName) ? ethNode.DeviceType : ethNode.DeviceName;
                    int ethCode = ethNode.DeviceCode == null ? 0 : ethNode.DeviceCode.Value;
                    int childHandle = ResolveDevices(resolver, deviceNode, ethNode.DeviceType, ethCode, ethNode.Address, desc);
                    if (childHandle <= 0)
                    {
                        DoLog(LogLevel.Error, string.Format("Could not load device type '{0}'", ethNode.DeviceType));
                        return false;
                    }
                    if (!string.IsNullOrEmpty(ethNode.DeviceLocation))
                        simplWindows.setDeviceLocation(childHandle, ethNode.DeviceLocation);

                    string devId = simplWindows.GetCurrID(childHandle);
                    if (!string.IsNullOrEmpty(ethNode.Address) && ethNode.Address != devId)
                    {
                        if (simplWindows.SetCurrID(childHandle, FixAddress(resolver, desc, childHandle, ethNode.Address)) != 0)
                        {
                            DoLog(LogLevel.Error, string.Format("Could not set Cresnet ID for '{0}' to '{1}' - maybe it does not have one.", ethNode.DeviceType, ethNode.Address));
                            return false;
                        }
                    }

                    int childSlot = simplWindows.getSymbolHandle(childHandle);

                    if (ethNode.Connections != null && ethNode.Connections.Count > 0)
                    {
                        if (!AddConnections(childSlot, ethNode.Connections, oldSubstitutions))
                        {
                            return false;
                        }
                    }
                    if (ethNode.Parameters != null && ethNode.Parameters.Count > 0)
                    {
                        if (!ApplyParameters(childSlot, ethNode.Parameters, oldSubstitutions))
                        {
                            return false;
                        }
                    }

                    if (ethNode.DeviceExtenders != null && ethNode.DeviceExtenders.Count > 0)
                    {
                        // Let's check if it already exists.
                        if (!AddLogic(childSlot, new List<LogicNode>(ethNode.DeviceExtenders), resolver, oldSubstitutions, 
                                workingDir, outFilePath, true))
                        {
                            return false;
                        }
                    }

                    // Composite devices for smart objects are added as symbols under the device
                    // symbol, after its extenders.
                    if (ethNode.SmartObjects != null && ethNode.SmartObjects.Count > 0)
                    {
                        if (!AddConnections(childSlot, ethNode.SmartObjects,
                            resolver, oldSubstitutions, workingDir, outFilePath))
                            return false;
                    }

                    if (ethNode.SubDevices != null && ethNode.SubDevices.Count > 0)
                    {
                        // Sub-devices are placed under the device handle, not under its symbol.
                        if (!ResolveDevices(resolver, ethNode.SubDevices, childHandle, oldSubstitutions, workingDir, outFilePath))
                        {
                            return false;
                        }
                    }
                }
                else if (ethDevice is ExternalEthernetDeviceNode)
                {
                    ExternalEthernetDeviceNode ethNode = ethDevice as ExternalEthernetDeviceNode;
                    if (ethNode != null)
                    {
                        string filePath = string.IsNullOrEmpty(workingDir) ? ethNode.ExternalManifest : System.IO.Path.Combine(workingDir, ethNode.ExternalManifest);
                        if (!File.Exists(filePath))
                        {
                            DoLog(LogLevel.Error, "Inclusive Ethernet device manifest: " + filePath + " - could not be found, aborting load.");
                            return false;
                        }

                        Manifest incManifest = Deserialize(filePath);
                        if (incManifest == null)
                        {
                            DoLog(LogLevel.Error, "Inclusive Ethernet device manifest: " + Path.GetFileName(ethNode.ExternalManifest) + " - could not be loaded, aborting load.");
                            return false;
                        }
                        // An include without Ethernet devices is logged as an Error, and the
                        // method then returns true.
                        if (incManifest.Devices == null || incManifest.Devices.EthernetDevices == null || incManifest.Devices.EthernetDevices.Count == 0)
                        {
                            DoLog(LogLevel.Error, "Inclusive Ethernet device manifest: " + Path.GetFileName(ethNode.ExternalManifest) + " has no matching devices. Ignored.");
                            return true;
                        }

                        Dictionary<string, string> newSubs;
                        if (oldSubstitutions != null)
                            newSubs = new Dictionary<string, string>(oldSubstitutions);
                        else
                            newSubs = new Dictionary<string, string>();

                        if (ethNode.Substitutions != null)
                        {
                            foreach (Substitution sub in ethNode.Substitutions)
                            {
                                if (newSubs.ContainsKey(sub.Pattern))
                                    newSubs[sub.Pattern] = sub.Value;
                                else
                                    newSubs.Add(sub.Pattern, sub.Value);
                            }
                        }

                        // The include's first device takes the referencing entry's address, name,
                        // location and IP address, where those are given.
                        if (!string.IsNullOrEmpty(ethNode.Address))
                            incManifest.Devices.EthernetDevices[0].Address = ethNode.Address;
                        if (!string.IsNullOrEmpty(ethNode.DeviceName))
                            incManifest.Devices.EthernetDevices[0].DeviceName = ethNode.DeviceName;
                        if (!string.IsNullOrEmpty(ethNode.DeviceLocation))
                            incManifest.Devices.EthernetDevices[0].DeviceLocation = ethNode.DeviceLocation;
                        if (!string.IsNullOrEmpty(ethNode.IpAddress))
                            incManifest.Devices.EthernetDevices[0].IpAddress = ethNode.IpAddress;

                        if (!ResolveDevices(resolver, incManifest.Devices.EthernetDevices, deviceNode, newSubs, System.IO.Path.GetDirectoryName(filePath), outFilePath))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        DoLog(LogLevel.Error, "An unexpectedly empty manifest node has been encountered during Ethernet Device validation. That shouldn't happen.");
                        return false;
                    }
                }
                else
                {
                    DoLog(LogLevel.Error, "The type of device node has not been implemented yet: " + ethDevice.GetType().ToString());
                    return false;
                }
            }
            return true;
        }

        private int ResolveDevices(IResolver resolver, int deviceNode, string desiredName, int requiredCode, string address, string description)
        {
            // Places a device under deviceNode and returns its handle, or -1. It first looks for
            // the same device already sitting in the slot its address maps to, then for the first
            // free slot that accepts one of the candidate library codes.
            int providedCode = simplWindows.getDeviceCode(deviceNode);
            string deviceLibName = simplWindows.getLibraryDeviceName(providedCode);
            int cpChildren = simplWindows.getMaxDeviceChildren(deviceNode);
            
            // A parent with no child slots cannot take a device.
            if (cpChildren == 0)
            {
                DoLog(LogLevel.Error, string.Format("Selected device '{0}' is has no slots to put device '{1}'", deviceLibName, desiredName));
                return -1;
            }

            List<int> deviceHandleList;
            // A positive required code is used as the only candidate; otherwise the resolver lists
            // candidate library codes by name.
            if (requiredCode > 0)
                deviceHandleList = new List<int>() { requiredCode };
            else
                deviceHandleList = resolver.FindCandidateDevices(desiredName, false);

            if (deviceHandleList == null || deviceHandleList.Count == 0)
            {
                DoLog(LogLevel.Error, string.Format("Couldn't resolve type of device with name '{0}'", desiredName));
                return -1;
            }

            int newChild;

            // Reuse pass: each candidate's address is turned into a slot number. If that slot is
            // in range, occupied and holds a device with the same code, that device is returned
            // and nothing is added. Example: an address that maps to slot 5, with the same device
            // already in slot 5, returns that device.
            foreach (int checkAdd in deviceHandleList)
            {
                int addressLoc = resolver.AddressToInt(checkAdd, address);

                if (addressLoc > 0 && addressLoc <= cpChildren)
                {
                    int candidateSlot = simplWindows.getDeviceChild(deviceNode, addressLoc);
                    if (simplWindows.IsSlotFull(candidateSlot) == 1)
                    {
                        int otherDevice = simplWindows.getDeviceChild(candidateSlot, 1);
                        if (simplWindows.getDeviceCode(otherDevice) == checkAdd)
                        {
                            // They are the same, so we don't need to recreate it.
                            return otherDevice;
                        }
                    }
                }
            }
            
            // Add pass: slots are scanned from 1, and the first empty slot whose type accepts any
            // candidate gets the device. The address plays no part here, so the device can land in
            // a lower slot; the caller sets its ID separately.
            for ( int lp = 1; lp <= cpChildren; ++lp )
            {
                int cpDevSlot = simplWindows.getDeviceChild(deviceNode, lp);
                int slotCode = simplWindows.GetSlotCode(cpDevSlot);
                bool slotAvail = simplWindows.IsSlotFull(cpDevSlot) == 0;
                if (slotCode > 0)
                {
                    // We need to know that the node can go in this slot.
                    foreach ( int checkAdd in deviceHandleList)
                    {
                        // & evaluates both sides; the slot must accept the candidate and also be
                        // empty.
                        if (simplWindows.DoesDvcFitInSlotType(checkAdd, slotCode) > 0 & slotAvail)
                        {
                            newChild = simplWindows.addIODeviceToHandle(cpDevSlot, checkAdd, description, 1);

                            if ( newChild > 0 )
                                return newChild;
                            // A failed add returns -1 at once, without trying other slots or
                            // candidates.
                            DoLog(LogLevel.Error, string.Format(Constants.strCresnetDeviceAddError, desiredName, checkAdd, deviceLibName, providedCode, lp, slotCode));
                            return -1;
                        }            
                    }
                }
            }

            DoLog(LogLevel.Error, string.Format(Constants.strCresnetNoSlotError, desiredName));
            return -1;
        }

        private string FixAddress(IResolver resolver, string displayName, int deviceNode, string address)
        {
            // Normalises an address by converting it to a number and back with the resolver for
            // this device's code. If the form changes, a Notice is logged and the new form is
            // used.
            int deviceCode = simplWindows.getDeviceCode(deviceNode);
            int IDVal = resolver.AddressToInt(deviceCode, address);
            string newAddress = resolver.IntToAddress(deviceCode, IDVal);
            if (address != newAddress)
            {
                DoLog(LogLevel.Notice, string.Format("Samity check changed address for '{0}' from '{1}' to '{2}'.", displayName, address, newAddress));
            }
            return newAddress;
        }

        private bool AddConnections(int parentHandle, List<SignalNode> connections, Dictionary<string, string> labelReplacements)
        {
            foreach (SignalNode connection in connections)
            {
                // Labels are replaced in the signal name only; the cue name is used as written.
                int sigHandle = GetSigHandle(FixLabels(connection.SignalName, labelReplacements));
                // The first connection the engine rejects stops the loop, and the earlier
                // connections stay made.
                if (simplWindows.connectSignal(sigHandle, parentHandle, connection.Cue) != 0)
                {
                    DoLog(LogLevel.Error, "Could not connect signal '" + connection.SignalName + "' to '" + connection.Cue + "'");
                    return false;
                }
            }
            return true;
        }

        private bool AddConnections(int parentHandle, List<CompositeEthernetDeviceNode> connections, IResolver resolver, 
            Dictionary<string, string> labelReplacements, string workingDir, string outFilePath)
        {
            foreach (var device in connections)
            {
                if (device != null)
                {
                    // The composite's library code comes from the engine's own name lookup, not
                    // from the resolver.
                    int libCode = simplWindows.GetSymCodeFromLibName(device.CedName);
                    if (libCode <= 0)
                    {
                        DoLog(LogLevel.Error, "The code for device " + device.CedName + ", could not be found in the device list and supplied resolver code. (Maybe it isn't installed?) - Continuing though.");
                        return false;
                    }

                    // The comment is passed as given, without label substitution.
                    int cedHandle = simplWindows.addSymbolByCode(libCode, parentHandle, device.Comment);
                    if (cedHandle <= 0)
                    {
                        DoLog(LogLevel.Error, "An error was received adding symbol " + device.CedName);
                        return false;
                    }

                    DoLog(LogLevel.Notice, "Adding composite ethernet device " + device.CedName);

                    // When a smart object id is given, it is formatted with strCenDeviceId and set
                    // on the strCenDevicePar parameter; the result is not checked.
                    if (!string.IsNullOrEmpty(device.SmartObjectId))
                        simplWindows.setParameter(string.Format(Constants.strCenDeviceId, device.SmartObjectId), cedHandle, Constants.strCenDevicePar);

                    if (device.Connections != null && device.Connections.Count > 0)
                    {
                        if (!AddConnections(cedHandle, device.Connections, labelReplacements))
                            return false;
                    }

                    // Any pins left unconnected after the connections are filled with comments.
                    if ( simplWindows.getSymbolCompletenessFlag(cedHandle) > 0)
                        simplWindows.ReplaceIncompletesWithCommentsForSymbol(cedHandle);
                }
                else
                {
                    // A null entry is logged as an Error and skipped; the error reaches
                    // LocalErrors and so makes Validate fail later.
                    DoLog(LogLevel.Error, "An unexpectedly empty CedNode has been encountered during Smart Object project creation. That's wrong.");
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the completeness check on the program and reports whether any errors were found.
        /// </summary>
        /// <returns>True if there are no errors.</returns>
        public bool Validate()
        {
            // Runs the engine's completeness check, then judges success by HasErrors, so local
            // errors logged earlier also make validation fail.
            simplWindows.doCompletenessCheck(4);

            if (HasErrors)
                return false;

            return true;
        }
    }
}
