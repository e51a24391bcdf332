using System;
using System.Windows.Forms;
using Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy;

namespace UtilsGUIExample
{
    /// <summary>
    /// The directory object picker: a computer scope for users and groups (users only with the
    /// argument "users"), multi-select; prints each selection or the cancel.
    /// </summary>
    internal static class PickerDemo
    {
        public static int Run(string[] args)
        {
            bool usersOnly = args.Length > 0 && args[0] == "users";
            var dialog = new DirectoryObjectDialog { MultiSelect = true };
            dialog.AddScope(DirectoryScope.Computer, users: true, groups: !usersOnly);

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                Console.WriteLine("Picker cancelled, no selection.");
                return 0;
            }

            foreach (var sel in dialog.Selections)
                Console.WriteLine("Name={0} ADSPath={1} Class={2} UPN={3} Scope={4} SID={5}", sel.Name, sel.ADSPath, sel.Class, sel.UPN, sel.Scope, sel.SID);
            return 0;
        }
    }
}
