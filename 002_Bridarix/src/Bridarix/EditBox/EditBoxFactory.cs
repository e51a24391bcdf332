/*
 * Builds an IEditBox for a language; each call returns a new EditBoxR.
 */
using Bridarix.Utils;

namespace Bridarix.EditBox
{
	public static class EditBoxFactory
	{
		public static IEditBox Create( Language language )
		{
			return new EditBoxR( language );
		}
	}
}
