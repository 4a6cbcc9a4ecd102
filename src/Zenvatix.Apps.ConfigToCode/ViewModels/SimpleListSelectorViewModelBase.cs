/*
 * Base for list-picking view models: a titled, headed list of strings, the chosen item, flags for
 * showing copy and select, and virtual cancel and select hooks that do nothing until a subclass
 * overrides them.
 */
using Prism.Commands;
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace Zenvatix.Apps.ConfigToCode.ViewModels
{
	internal abstract class SimpleListSelectorViewModelBase : BindableBase
	{
		public string ListTitle { get; set; }
		public string ListHeading { get; set; }
		public ObservableCollection<string> _listItems = new ObservableCollection<string>();
        public ObservableCollection<string> ListItems { get { return _listItems; } }
        public string SelectedItem { get; set; }
		public bool ShowCopy { get; set; }
		public bool ShowSelect { get; set; }
		public DelegateCommand CopyCommand { get; set; }

		public SimpleListSelectorViewModelBase()
		{
            // Bound to an empty handler so the command exists after construction; a subclass can
            // assign its own through the public setter.
            CopyCommand = new DelegateCommand(DoNothing);
		}

		public virtual void OnCancel()
		{

		}

        private void DoNothing()
        {
             
        }

        public virtual void OnSelect()
        {

        }
    }
}
