/*
 * Imports GlobalLock and GlobalUnlock to read the memory behind an HGLOBAL handle; each lock is
 * paired with an unlock.
 */
using System;
using System.Runtime.InteropServices;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	/// <summary>
	/// Global memory functions of winbase.h (kernel32).
	/// </summary>
	public static class WinBase
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr GlobalLock(IntPtr hMem);

		/// <summary>
		/// SetLastError lets Marshal.GetLastWin32Error tell a false from a lock count that reached
		/// zero apart from a real error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GlobalUnlock(IntPtr hMem);
	}
}
