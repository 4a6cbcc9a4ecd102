/*
 * View models that bind one transformer argument each to the UI. There is one class per kind of
 * value: string, option list, boolean, file path and folder path. Each wraps a TransformerArg,
 * seeds its value from ArgValue, and returns it both as NativeValue and as a string. The string,
 * list and path setters call the parent window's CheckForTransformerCompleteness, including during
 * construction, so the parent re-checks the transformer whenever a value changes. The path classes
 * open Windows Forms dialogs and raise PropertyChanged themselves, because their setters do not.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.IO;
using Zenvatix.Libs.SimplUtility;

namespace Zenvatix.Apps.ConfigToCode.ViewModels
{
    abstract class TransformerParamBaseViewModel : BindableBase
    {
        /// <summary>
        /// The base constructor runs before each subclass body, so _parent is already set when a
        /// subclass assigns Value and triggers the completeness check.
        /// </summary>
        public TransformerParamBaseViewModel(MainWindowViewModel parent, TransformerArg param)
        {
            _parent = parent;
            Param = param;
        }
        MainWindowViewModel _parent { get; set; }

        public abstract object NativeValue { get; }

        public TransformerArg Param { get; set; }

        public string Name
        {
            // The "Error!" text covers a null Param. The subclass constructors read
            // param.ArgValue, though, so a null param fails there first.
            get { return (Param == null) ? "Error!" : Param.Name; }
        }

        public string Description
        {
            get { return (Param == null) ? "Error!" : Param.Description; }
        }

        /// <summary>
        /// Asks the parent to re-evaluate all arguments. It runs on every value change and while
        /// the subclasses are being built.
        /// </summary>
        protected void CheckForCompleteness()
        { 
            _parent.CheckForTransformerCompleteness();
        }

        public abstract string GetValueAsString();
    }

    class TransformerStringParamViewModel : TransformerParamBaseViewModel
    {
        public TransformerStringParamViewModel(MainWindowViewModel parent, TransformerArg param) : base(parent, param)
        {
            // A non-string ArgValue becomes null.
            Value = param.ArgValue as string;
        }

        private string _value;

        public string Value
        {
            get { return _value; }
            // Raises no PropertyChanged, so the UI sees only the values that it set itself.
            set { 
                _value = value;

                CheckForCompleteness();
            }
        }

        public override object NativeValue
        {
            get { return Value; }
        }

        public override string GetValueAsString()
        {
            return Value;
        }
    }

    class TransformerListParamViewModel : TransformerParamBaseViewModel
    {
        private string _value;
        private System.Collections.ObjectModel.ObservableCollection<string> _options = new System.Collections.ObjectModel.ObservableCollection<string>();

        public TransformerListParamViewModel(MainWindowViewModel parent, TransformerArg param) : base(parent, param)
        {
            // Set before the options are filled, and the value is not checked against the option
            // list.
            Value = param.ArgValue as string;

            // ArgData must hold a List<string> under "options"; anything else throws here.
            List<string> options = (List<string>)param.ArgData["options"];
            // Options keep the order they have in ArgData.
            foreach(string s in options)
            {
                _options.Add(s);
            }
        }

        public string Value
        {
            get { return _value; }
            set
            {
                _value = value;
                CheckForCompleteness();
            }
        }

        public override object NativeValue
        {
            get { return Value; }
        }

        public override string GetValueAsString()
        {
            return Value;
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Options
        {
            get { return _options; }
        }
    }

    class TransformerBooleanParamViewModel : TransformerParamBaseViewModel
    {
        public TransformerBooleanParamViewModel(MainWindowViewModel parent, TransformerArg param) : base(parent, param)
        {
            if(param.ArgValue is bool)
            {
                // Any ArgValue that is not a bool gives false.
                Value = (bool)param.ArgValue;
            }
            else
            {
                Value = false;
            }
        }

        /// <summary>
        /// A plain property with no completeness check and no change notification.
        /// </summary>
        public bool Value { get; set; }

        public override object NativeValue
        {
            get { return Value; }
        }

        public override string GetValueAsString()
        {
            // Gives the same text as bool.ToString.
            return (Value) ? "True" : "False";
        }
    }

    class TransformerFilePathParamViewModel : TransformerParamBaseViewModel
    {
        /// <summary>
        /// A filter string in the OpenFileDialog "label|pattern" format.
        /// </summary>
        private string _fileFilter;

        public string FilePath
        {
            get { return _filePath; }
            set
            {
                _filePath = value;
                CheckForCompleteness();
            }
        }

        private string _filePath;

        public DelegateCommand OpenFileCommand { get; set; }

        public override object NativeValue
        {
            get { return FilePath; }
        }

        public override string GetValueAsString()
        {
            return FilePath;
        }

        public TransformerFilePathParamViewModel(MainWindowViewModel parent, TransformerArg param) : base(parent, param)
        {
            OpenFileCommand = new DelegateCommand(OnOpenFile);

            FilePath = param.ArgValue as string;

            // ArgData may be null here. The list view model, by contrast, indexes ArgData without
            // a check.
            if ((param.ArgData != null) && param.ArgData.ContainsKey("Filter"))
            {
                this._fileFilter = (string)param.ArgData["Filter"];
            }
            else
            {
                this._fileFilter = "All files (*.*)|*.*";
            }
        }

        void OnOpenFile()
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Multiselect = false;
            // Starts in the user's documents folder when there is no path yet. Otherwise it starts
            // in the current file's folder.
            if (String.IsNullOrEmpty(FilePath))
            {
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            else
            {
                dlg.InitialDirectory = Path.GetDirectoryName(FilePath);
            }

            dlg.Filter = this._fileFilter;
            dlg.Title = "Locate an input file";
            System.Windows.Forms.DialogResult result = dlg.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                FilePath = dlg.FileName;
                // Needed because the FilePath setter raises no change notification.
                RaisePropertyChanged("FilePath");
            }
            dlg.Dispose();
        }
    }

    class TransformerDirPathParamViewModel : TransformerParamBaseViewModel
    {
        public string DirPath
        {
            get { return _dirPath; }
            // Every assignment triggers the completeness check, including the one in the
            // constructor.
            set { _dirPath = value; CheckForCompleteness(); }
        }

        private string _dirPath;

        public DelegateCommand OpenDirCommand { get; set; }

        public override object NativeValue
        {
            get { return DirPath; }
        }

        public override string GetValueAsString()
        {
            return DirPath;
        }

        public TransformerDirPathParamViewModel(MainWindowViewModel parent, TransformerArg param) : base(parent, param)
        {
            OpenDirCommand = new DelegateCommand(OnOpenDir);

            DirPath = param.ArgValue as string;
        }

        void OnOpenDir()
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (String.IsNullOrEmpty(DirPath))
            {
                dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            else
            {
                dlg.SelectedPath = DirPath;
            }

            // Cancel leaves the folder as it was.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Appends a separator, so "C:\Out" is stored as "C:\Out\". Only values picked in
                // this dialog are sure to end in one.
                this.DirPath = dlg.SelectedPath + Path.DirectorySeparatorChar;

                RaisePropertyChanged("DirPath");
            }
            dlg.Dispose();
        }
    }
}
