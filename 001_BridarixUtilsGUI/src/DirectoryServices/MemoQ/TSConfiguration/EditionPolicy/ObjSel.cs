using System.Runtime.InteropServices;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	public static partial class ObjSel
	{
		/// <summary>
		/// The system's directory object picker (CLSID_DsObjectPicker, objsel.h). Created with new
		/// and used through IDsObjectPicker.
		/// </summary>
		[ComImport]
		[Guid("17D6CCD8-3B7B-11D2-B9E0-00C04FD8DBF7")]
		public class DsObjectPicker
		{
		}
	}
}
