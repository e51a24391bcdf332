using System;

namespace Bridarix.EditBox.Example
{
    /// <summary>
    /// EditBoxExample.exe [demo]: with no argument (or "ltr") the box edits an English segment
    /// with tags, with "rtl" a Hebrew one; the box's segment is printed when the form closes.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string demo = args.Length > 0 ? args[0] : "ltr";
            switch (demo)
            {
                case "ltr":
                    return SegmentDemo.Run(false);
                case "rtl":
                    return SegmentDemo.Run(true);
                case "markup": return MarkupDemo.Run(); // highlights, spelling, autocomplete, tags
                case "editing": return EditingDemo.Run(); // undo/redo, clipboard, drag and drop, case, tracked changes
                default:
                    Console.Error.WriteLine("Unknown demo: " + demo);
                    return 2;
            }
        }
    }
}
