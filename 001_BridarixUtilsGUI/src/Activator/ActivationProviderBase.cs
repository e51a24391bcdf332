using MemoQ.Activator.Common;

namespace Bridarix.Utils.GUI.Activator
{
	/// <summary>
	/// What the program hands to ActivatorRuntime.Init: its activator, its GUI strings and the
	/// display names of its products and editions.
	/// </summary>
	public abstract class ActivationProviderBase
	{
		/// <summary>
		/// The program's own activator.
		/// </summary>
		public abstract IActivator Activator { get; }

		/// <summary>
		/// Returns the text for a key such as "Project.ActivationForm.EditionValid".
		/// </summary>
		public abstract string GetGuiString(string key);

		/// <summary>
		/// Returns the display name of a product, or null to leave the Product cell empty.
		/// </summary>
		public abstract string ProductToString(ProductType p);

		/// <summary>
		/// Returns the display name of an edition.
		/// </summary>
		public abstract string EditionToString(EditionType e);
	}
}
