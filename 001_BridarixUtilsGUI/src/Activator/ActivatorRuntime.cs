using System;

namespace Bridarix.Utils.GUI.Activator
{
	public class ActivatorRuntime
	{
		private static ActivationProviderBase activationProvider = null;

		/// <summary>
		/// Call once per application.
		/// </summary>
		public static void Init(ActivationProviderBase actProvider)
		{
			// A later call replaces the provider. Passing null makes ActivationProvider throw
			// again.
			activationProvider = actProvider;
		}

		/// <summary>
		/// Call any time after Init() has returned
		/// </summary>
		public static ActivationProviderBase ActivationProvider
		{
			get 
			{
				if (activationProvider == null)
					throw new System.InvalidOperationException("The ActivatorProvider has not yet been initialized.");
				return activationProvider;
			}
		}
	}
}
