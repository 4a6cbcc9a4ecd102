/*
 * Carries a display title and slot number for one processor slot.
 */
namespace Zenvatix.Apps.ConfigToCode.ViewModels
{
	internal class ProcessorSlotViewModel : Prism.Mvvm.BindableBase
	{
		public string Title { get; set; }
		public int SlotNumber { get; set; }

		public ProcessorSlotViewModel()
		{

		}

	}


}
