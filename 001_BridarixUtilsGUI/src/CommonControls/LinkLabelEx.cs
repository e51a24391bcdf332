using System.Windows.Forms;

namespace Bridarix.Utils.GUI.CommonControls
{
	/// <summary>
	/// The link label the library's users place on their forms; it behaves as LinkLabel.
	/// </summary>
	public class LinkLabelEx : LinkLabel
	{
		public LinkLabelEx()
		{
		}
	}
}
