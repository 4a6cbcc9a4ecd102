/*
 * Drives the generator window. A SymbolResolver loads the symbol and device libraries and reports
 * progress through callbacks that set two bound status strings. Picking one of the two generators
 * rebuilds the parameter list, and each parameter view model is given this view model. Generating
 * copies the parameter values into their arguments, asks the generator for a manifest, and then
 * runs SIMPL through SimplUtility to initialise, build, optionally save and optionally compile.
 * SIMPL's log lines go to Log, and messages and notices reach the window through the two events.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using Zenvatix.Apps.ConfigToCode.SimplSupport;
using Zenvatix.Libs.SimplUtility;

namespace Zenvatix.Apps.ConfigToCode.ViewModels
{
    /// <summary>
    /// Joins the program's parts: the SIMPL libraries, the program generators, their parameters and
    /// the build. It holds no WPF type; the window shows the messages and dialogs it asks for.
    /// </summary>
    class MainWindowViewModel : BindableBase
    {
        /// <summary>
        /// Used both to fill Processor parameters and by SimplUtility.Build, so one library load
        /// serves both.
        /// </summary>
        private readonly SymbolResolver _resolver;
        private TransformerViewModel _selectedTransformer;
        private string _symbolLibraryStatus = "Loading the symbol library . . .";
        private string _deviceLibraryStatus = "Loading the device library . . .";
        private string _epilogue;
        /// <summary>
        /// Cached result that the Generate command's can-execute reads; it is false until a
        /// generator is chosen.
        /// </summary>
        private bool _complete;

        public MainWindowViewModel()
        {
            // A key missing from the app config gives a null path here. Both callbacks ignore the
            // loaded flag and show only the message.
            _resolver = new SymbolResolver((loaded, message) => SymbolLibraryStatus = message, (loaded, message) => DeviceLibraryStatus = message,
                ConfigurationManager.AppSettings["SymbolLibraryPath"], ConfigurationManager.AppSettings["DeviceLibraryPath"]);
            Transformers = new List<TransformerViewModel>
            {
                new TransformerViewModel { Instance = new BACnetTransformer() },
                new TransformerViewModel { Instance = new DinDaliTransformer.DinDaliTransformer() }
            };
            // The command does not recompute completeness, so its state changes only when
            // CheckForTransformerCompleteness raises CanExecuteChanged.
            GenerateCommand = new DelegateCommand(OnGenerate, () => _complete);
        }

        /// <summary>Asks the window to show a message.</summary>
        public event Action<string> MessageRequested;

        /// <summary>Asks the window to show SIMPL's notices.</summary>
        public event Action<SimplErrorListViewModel> NoticesRequested;

        public List<TransformerViewModel> Transformers { get; }

        public ObservableCollection<TransformerParamBaseViewModel> Parameters { get; } = new ObservableCollection<TransformerParamBaseViewModel>();

        public ObservableCollection<string> Log { get; } = new ObservableCollection<string>();

        public DelegateCommand GenerateCommand { get; }

        public string SymbolLibraryStatus
        {
            get { return _symbolLibraryStatus; }
            set { SetProperty(ref _symbolLibraryStatus, value); }
        }

        public string DeviceLibraryStatus
        {
            get { return _deviceLibraryStatus; }
            set { SetProperty(ref _deviceLibraryStatus, value); }
        }

        public string Epilogue
        {
            get { return _epilogue; }
            set { SetProperty(ref _epilogue, value); }
        }

        public TransformerViewModel SelectedTransformer
        {
            get { return _selectedTransformer; }
            set
            {
                SetProperty(ref _selectedTransformer, value);
                // The list is cleared and refilled after SetProperty whatever it returned, so
                // picking the same generator again still replaces every parameter view model.
                Parameters.Clear();
                if (value != null)
                {
                    foreach (TransformerArg arg in value.Instance.ArgDescriptors)
                        Parameters.Add(CreateParameter(arg));
                }
                // With a null selection this makes _complete false and disables Generate.
                CheckForTransformerCompleteness();
            }
        }

        private TransformerParamBaseViewModel CreateParameter(TransformerArg arg)
        {
            switch (arg.ArgType)
            {
                case TransformerArg.SupportedType.Checkbox:
                    return new TransformerBooleanParamViewModel(this, arg);
                case TransformerArg.SupportedType.List:
                    return new TransformerListParamViewModel(this, arg);
                case TransformerArg.SupportedType.FilePath:
                    return new TransformerFilePathParamViewModel(this, arg);
                case TransformerArg.SupportedType.DirectoryPath:
                    return new TransformerDirPathParamViewModel(this, arg);
                case TransformerArg.SupportedType.Processor:
                    // The options are fixed when the parameter is created. If the device library
                    // has not loaded by then, the list stays empty until the generator is picked
                    // again.
                    arg.ArgData["options"] = _resolver.LoadedDevTio ? _resolver.GetProcessors() : new List<string>();
                    return new TransformerListParamViewModel(this, arg);
                default:
                    return new TransformerStringParamViewModel(this, arg);
            }
        }

        /// <summary>
        /// Generate is enabled only while a generator is chosen and every mandatory argument has a value.
        /// </summary>
        public void CheckForTransformerCompleteness()
        {
            // A null or empty string counts as missing, and only mandatory parameters can block.
            // For example, with a mandatory file path left empty and an optional checkbox, the
            // result is false; once the path has text, it is true.
            _complete = SelectedTransformer != null && Parameters.All(p => !p.Param.Mandatory || !string.IsNullOrEmpty(p.GetValueAsString()));
            GenerateCommand.RaiseCanExecuteChanged();
        }

        private void OnGenerate()
        {
            TransformerViewModel transformer = SelectedTransformer;
            IConfigToCode generator = transformer.Instance;
            Log.Clear();
            Epilogue = null;
            // A generator that costs credits runs only in demo mode, where it can demo: this
            // program holds no credits.
            if (!transformer.FreeToBuild && !transformer.CanDemo)
            {
                MessageRequested?.Invoke(string.Format("'{0}' needs {1} credit(s) for each program, and no credits are available.", transformer.TransformerName, transformer.BuildCredits));
                return;
            }
            // The using block restores the cursor on every exit, including the early return when
            // there is no manifest.
            using (new WaitCursor())
            {
                // The list holds the same TransformerArg objects that the loop below fills, so the
                // values must be copied before GenerateManifest reads args.
                List<TransformerArg> args = Parameters.Select(p => p.Param).ToList();
                foreach (TransformerParamBaseViewModel parameter in Parameters)
                    parameter.Param.ArgValue = parameter.NativeValue;

                // True means demo mode, which the check above allows only for a generator that can
                // demo.
                Manifest manifest = generator.GenerateManifest(args, !transformer.FreeToBuild);
                // Errors are shown even when a manifest came back. Only a null manifest stops the
                // run.
                if (generator.HasErrors)
                    MessageRequested?.Invoke(string.Join(Environment.NewLine, generator.ErrorLog));
                if (manifest == null)
                    return;

                // Each log line is added as "level: line".
                SimplUtility simpl = new SimplUtility((level, line) => Log.Add(level + ": " + line));
                string workingDir = generator.GetWorkingDirectory(args);
                string outputPath = Path.Combine(workingDir, generator.OutputFileName);
                // The chain stops at the first failing step. SaveAs is skipped when SaveSmw is
                // false and Compile is skipped when NoCompile is true, and the completion hook and
                // Epilogue run only when every step that runs succeeds.
                if (simpl.Initialise() && simpl.Build(manifest, workingDir, outputPath, _resolver)
                    && (!generator.SaveSmw || simpl.SaveAs(outputPath)) && (generator.NoCompile || simpl.Compile()))
                {
                    generator.OnSuccessfulCompletion();
                    Epilogue = transformer.Epilogue;
                }
                // Notices are shown even after a successful run if SIMPL logged any.
                if (simpl.HasErrors)
                    NoticesRequested?.Invoke(new SimplErrorListViewModel(simpl));
                // Runs whether the chain succeeded or failed, but not if a step throws.
                simpl.CleanUp();
            }
        }
    }
}
