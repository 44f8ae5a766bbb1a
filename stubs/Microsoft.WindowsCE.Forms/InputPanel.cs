// Stand-in for the device's platform assembly Microsoft.WindowsCE.Forms: the soft keyboard
// (InputPanel), which a desktop does not have. Enabled only remembers whether it is shown.
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : System.ComponentModel.Component
	{
		public bool Enabled { get; set; }
	}
}
