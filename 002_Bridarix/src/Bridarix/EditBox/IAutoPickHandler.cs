/*
 * APStart returns the active index and the item list through out parameters, and
 * QueryAutoPickHandlerDelegate fetches a handler on demand.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Bridarix.EditBox
{
	public interface IAutoPickHandler
	{
		void APStart(int insPos, out int activeIX, out List<AutoPickItem> autoPickItems);
		void APStop();
		void APIndex(int newIX);
	}

	public delegate IAutoPickHandler QueryAutoPickHandlerDelegate();
}
