namespace Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy
{
	/// <summary>
	/// The kind of directory scope DirectoryObjectDialog searches, and the scope a selection came
	/// from. Unknown is for scope types AddScope never adds.
	/// </summary>
	public enum DirectoryScope
	{
		Unknown,
		Computer,
		Workgroup,
		Domain,
		Enterprise
	}
}
