using System.Windows.Forms;

namespace Bridarix.EditBox
{
    /// <summary>
    /// The host kind whose boxes lay text out in CJK mode (see SetContent); no such box is made
    /// here.
    /// </summary>
    internal class EditBoxU : Control
    {
    }
}
