using System;
using System.Windows.Forms;
using Bridarix.Utils;
using Bridarix.Utils.GUI.Activator;

namespace UtilsGUIExample
{
    /// <summary>
    /// Example program for the library. The first argument names the demo:
    ///   list [HideDifferentVersion] [HideExpired] [HideAddin]
    ///                                 the licence list; the selected licence is printed
    ///   activate URL [SERIAL [NAME]]  online activation against the licence server at URL
    ///   server PORT [REQUESTS]        the licence-server stand-in on the loopback address
    ///   picker [users]                the directory object picker; each selection is printed
    /// Each demo is a class with "static int Run(string[] args)" taking the remaining arguments.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            string[] rest = new string[Math.Max(0, args.Length - 1)];
            Array.Copy(args, 1, rest, 0, rest.Length);
            // The server needs no display.
            if (command == "server")
                return LicenseServerDemo.Run(rest);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Log.Initialize("BridarixUtilsGUIExample", "Example");
            ActivatorRuntime.Init(new ExampleActivationProvider(new ExampleActivator()));

            switch (command)
            {
                case "list":
                    return LicenseListDemo.Run(rest);
                case "activate":
                    return ActivationDemo.Run(rest);
                case "picker":
                    return PickerDemo.Run(rest);
                default:
                    Console.Error.WriteLine("Usage: Example.exe list [HideDifferentVersion] [HideExpired] [HideAddin] | activate URL [SERIAL [NAME]] | server PORT [REQUESTS]");
                    return 2;
            }
        }
    }
}
