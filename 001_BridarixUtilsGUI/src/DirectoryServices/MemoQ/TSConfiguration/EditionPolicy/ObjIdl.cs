/*
 * Declares the COM data-transfer types through which the picker's results are read. A FORMATETC
 * describes the wanted format, IDataObject.GetData fills an STGMEDIUM whose tymed tells which
 * handle in its union is valid, and the medium is handed back to Ole2.ReleaseStgMedium when done.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	/// <summary>
	/// The data transfer declarations of objidl.h that the picker's result is read through.
	/// </summary>
	public static class ObjIdl
	{
		public enum DVASPECT : uint
		{
			DVASPECT_CONTENT = 1,
			DVASPECT_THUMBNAIL = 2,
			DVASPECT_ICON = 4,
			DVASPECT_DOCPRINT = 8
		}

		/// <summary>
		/// Flags because a FORMATETC may ask for several media at once, while a returned STGMEDIUM
		/// names the one it used.
		/// </summary>
		[Flags]
		public enum TYMED : uint
		{
			TYMED_NULL = 0,
			TYMED_HGLOBAL = 1,
			TYMED_FILE = 2,
			TYMED_ISTREAM = 4,
			TYMED_ISTORAGE = 8,
			TYMED_GDI = 16,
			TYMED_MFPICT = 32,
			TYMED_ENHMF = 64
		}

		/// <summary>
		/// Field order and sizes mirror the native struct, since it is passed by reference to
		/// native code; lindex -1 by COM convention means all of the content.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct FORMATETC
		{
			public short cfFormat; // CLIPFORMAT
			public IntPtr ptd; // DVTARGETDEVICE*
			public DVASPECT dwAspect;
			public int lindex;
			public TYMED tymed;
		}

		/// <summary>
		/// The handle union of STGMEDIUM; which member is valid depends on tymed.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct STGMEDIUM_UNION
		{
			/// <summary>
			/// All seven members sit at offset 0, so the union is one pointer wide and writing one
			/// member overwrites the others.
			/// </summary>
			[FieldOffset(0)] public IntPtr hBitmap;
			[FieldOffset(0)] public IntPtr hMetaFilePict;
			[FieldOffset(0)] public IntPtr hEnhMetaFile;
			[FieldOffset(0)] public IntPtr hGlobal;
			[FieldOffset(0)] public IntPtr lpszFileName;
			[FieldOffset(0)] public IntPtr pstm;
			[FieldOffset(0)] public IntPtr pstg;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct STGMEDIUM
		{
			public TYMED tymed;
			public STGMEDIUM_UNION u;
			public IntPtr pUnkForRelease; // IUnknown*
		}

		/// <summary>
		/// IDataObject in vtable order.
		/// </summary>
		[ComImport]
		[Guid("0000010e-0000-0000-C000-000000000046")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IDataObject
		{
			/// <summary>
			/// Methods must stay in this order because COM calls go through vtable slots. Without
			/// PreserveSig a failing HRESULT becomes an exception; the PreserveSig methods return
			/// it as an int.
			/// </summary>
			void GetData([In] ref FORMATETC pformatetcIn, out STGMEDIUM pmedium);
			void GetDataHere([In] ref FORMATETC pformatetc, ref STGMEDIUM pmedium);
			[PreserveSig]
			int QueryGetData([In] ref FORMATETC pformatetc);
			[PreserveSig]
			int GetCanonicalFormatEtc([In] ref FORMATETC pformatectIn, out FORMATETC pformatetcOut);
			/// <summary>
			/// fRelease is marshalled as a 4-byte Win32 BOOL.
			/// </summary>
			void SetData([In] ref FORMATETC pformatetc, [In] ref STGMEDIUM pmedium, [MarshalAs(UnmanagedType.Bool)] bool fRelease);
			IEnumFORMATETC EnumFormatEtc(uint dwDirection);
			[PreserveSig]
			int DAdvise([In] ref FORMATETC pformatetc, uint advf, IAdviseSink pAdvSink, out uint pdwConnection);
			void DUnadvise(uint dwConnection);
			[PreserveSig]
			int EnumDAdvise(out IEnumSTATDATA ppenumAdvise);
		}
	}
}
