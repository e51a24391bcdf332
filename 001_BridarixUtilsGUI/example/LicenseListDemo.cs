/*
 * Builds a window filled by the library's licence list, applies the Hide settings named in the
 * arguments, fills the list and echoes each selection to standard output until the window closes.
 * The activator and all three Hide settings are set before FillLicenseData runs.
 */
using System;
using System.Windows.Forms;
using Bridarix.Utils.GUI.Activator;
using MemoQ.Activator.Common;

namespace UtilsGUIExample
{
    /// <summary>
    /// Shows the activator's licences in ActivationLicenseListControl and prints each selected
    /// licence to standard output. The arguments name the control's Hide... settings to set
    /// (HideDifferentVersion, HideExpired, HideAddin).
    /// </summary>
    internal static class LicenseListDemo
    {
        public static int Run(string[] args)
        {
            Form form = new Form();
            form.Text = "Licences";
            form.ClientSize = new System.Drawing.Size(760, 160);
            ActivationLicenseListControl list = new ActivationLicenseListControl();
            list.Dock = DockStyle.Fill;
            form.Controls.Add(list);

            list.Activator = ActivatorRuntime.ActivationProvider.Activator;
            // Array.IndexOf matches whole arguments exactly and case-sensitively, so "hideexpired"
            // leaves the setting off; order and repeats make no difference.
            list.HideDifferentVersion = Array.IndexOf(args, "HideDifferentVersion") >= 0;
            list.HideExpired = Array.IndexOf(args, "HideExpired") >= 0;
            list.HideAddin = Array.IndexOf(args, "HideAddin") >= 0;
            list.FillLicenseData();
            list.SelectedIndexChanged += delegate
            {
                LicenseInfo lic = list.GetSelectedLicense();
                // A null selection is skipped, so clearing the selection prints nothing.
                if (lic != null)
                    Console.WriteLine("Selected: " + Describe(lic));
            };

            // Blocks until the window closes, so 0 is returned only then.
            Application.Run(form);
            return 0;
        }

        public static string Describe(LicenseInfo lic)
        {
            ActivationProviderBase provider = ActivatorRuntime.ActivationProvider;
            // A null product name adds nothing to the concatenation, leaving the line to start
            // with a space. The expiry is printed as stored and labelled UTC without any
            // conversion.
            return provider.ProductToString(lic.LicProduct.ProductType) + " " + lic.LicVersion.ToStringNoBuild() + " "
                + ActivationLogic.EditionToString(lic.LicEdition) + ", expiry "
                + (lic.LicExpiry.HasValue ? lic.LicExpiry.Value.ToString("yyyy-MM-dd HH:mm") + " UTC" : "never")
                + ", \"" + lic.LicDescription + "\"";
        }
    }
}
