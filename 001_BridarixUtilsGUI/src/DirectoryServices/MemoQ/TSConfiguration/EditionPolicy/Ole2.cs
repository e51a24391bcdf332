using System.Runtime.InteropServices;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	/// <summary>
	/// Functions of ole2.h (ole32).
	/// </summary>
	public static class Ole2
	{
		[DllImport("ole32.dll")]
		public static extern void ReleaseStgMedium(ref ObjIdl.STGMEDIUM pmedium);
	}
}
