/*
 * Supplies the library's activation controls with the example's activator, a fixed table of GUI
 * texts and display names for products and editions. Program.Main passes one instance to
 * ActivatorRuntime.Init, and the demos and controls read it back through
 * ActivatorRuntime.ActivationProvider.
 */
using System.Collections.Generic;
using Bridarix.Utils.GUI.Activator;
using MemoQ.Activator.Common;

namespace UtilsGUIExample
{
    /// <summary>
    /// The example's activation provider: its activator, the texts the library's activation
    /// controls show, and the names of its products and editions.
    /// </summary>
    internal class ExampleActivationProvider : ActivationProviderBase
    {
        /// <summary>
        /// Static and read-only, so every instance shares one table, and nothing changes it after
        /// the type is initialised. Keys match exactly and case-sensitively under the dictionary's
        /// default comparer.
        /// </summary>
        private static readonly Dictionary<string, string> guiStrings = new Dictionary<string, string>
        {
            { "Project.ActivationForm.EditionValid", "Valid" },
            { "Project.ActivationForm.EditionExpired", "Expired" },
            { "Project.ActivationForm.EditionInvalid", "Invalid" },
            { "Project.ActivationForm.ExpiryNever", "Never" },
            { "Project.ActivationOnlineForm.CommunicationCancelled", "Activation cancelled." },
            { "Project.ActivationOnlineForm.CommunicationFailed", "Activation failed." },
            { "Project.ActivationOnlineForm.InvalidUrl", "The activation address is not a valid web address." },
            { "Project.ActivationOnlineForm.SendingRequest", "Sending the request to the licence server..." },
            { "Project.ActivationOnlineForm.FailSendRequest", "The request could not be sent to the licence server." },
            { "Project.ActivationOnlineForm.ReceivingResponse", "Receiving the response..." },
            { "Project.ActivationOnlineForm.FailReceiveResponse", "No valid response came from the licence server." },
            { "Project.ActivationOnlineForm.CommunicationFinished", "Response received." },
            { "Project.ActivationOnlineForm.Button.Close", "&Close" },
        };

        private readonly IActivator activator;

        /// <summary>
        /// The activator is stored as given, with no null check, so a null one only shows up when
        /// Activator is read.
        /// </summary>
        public ExampleActivationProvider(IActivator activator)
        {
            this.activator = activator;
        }

        public override IActivator Activator
        {
            get { return activator; }
        }

        /// <summary>
        /// An unknown key comes back as it is, so a missing text shows on screen.
        /// </summary>
        public override string GetGuiString(string key)
        {
            string text;
            // A known key gives its text, for example "Project.ActivationForm.EditionValid" gives
            // "Valid", and any other key comes back unchanged. A null key makes TryGetValue throw
            // ArgumentNullException.
            return guiStrings.TryGetValue(key, out text) ? text : key;
        }

        public override string ProductToString(ProductType p)
        {
            switch (p)
            {
                case ProductType.Client: return "Desktop client";
                case ProductType.Server: return "Server";
                case ProductType.Addin: return "Add-in";
            }
            // Any product not listed above gets null, which the base class documents as an empty
            // Product cell.
            return null;
        }

        public override string EditionToString(EditionType e)
        {
            switch (e)
            {
                case EditionType.Trial: return "Trial";
                case EditionType.Standard: return "Standard";
                case EditionType.Professional: return "Professional";
                case EditionType.Enterprise: return "Enterprise";
            }
            // Editions the switch does not list fall back to the enum member's name, or to its
            // number for a value the enum does not define.
            return e.ToString();
        }
    }
}
