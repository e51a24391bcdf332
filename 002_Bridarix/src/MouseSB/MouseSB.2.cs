using System.Windows.Forms;

namespace MouseSB
{
	public delegate void DragDropHandler(object sender, DragEventArgs drgevent, bool sink);
	public delegate void DragOverHandler(object sender, DragEventArgs drgevent, bool sink);
	public enum Msg
	{
		Down=0,
		Up=1,
		Move=2
	}

	public interface ISB
	{
		SBH SBH {get;}
		/// <summary>
		/// e is passed by ref, so a handler can replace the event args that later processing sees.
		/// </summary>
		bool OnMouseMsg(object sender, ref MouseEventArgs e, Msg m, bool sink);
		bool OnMouseLeft(object sender);
	}
}
