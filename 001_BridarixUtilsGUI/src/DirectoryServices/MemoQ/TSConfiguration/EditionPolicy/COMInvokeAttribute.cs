using System;
using System.Threading;
using System.Windows.Forms;

namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	/// <summary>
	/// Indicates the COM apartment in which invocations to this class should be run.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class COMInvokeAttribute : Attribute
	{
		/// <summary>
		/// This is null when the parameterless constructor is used, meaning no apartment is
		/// specified.
		/// </summary>
		public ApartmentState? Value { get; private set; }

		public COMInvokeAttribute(ApartmentState value)
		{
			Value = value;
		}

		public COMInvokeAttribute()
		{
		}
	}
}
