/*
 * Starts the clipboard lookup window as a single instance: a named mutex built from the assembly's
 * GuidAttribute blocks a second copy, then the UI culture is set from the user's stored interface
 * language and the form runs on this STA thread. Failures at any stage are shown in a localized
 * message box instead of leaving Main. getInstallLanguageRegistry maps a language name read from
 * the registry to a culture code.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Bridarix.Utils;
using Application = System.Windows.Forms.Application;
using AssemblyLoader64 = Bridarix.Utils.Application.AssemblyLoader64;
using HardWiredProduct = Bridarix.Utils.Application.HardWiredProduct;
using MemoQResourceManager = MemoQ.Common.MemoQResourceManager;

namespace ClipboardLookupTool
{
  internal static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
      try
      {
        // Throws if the assembly carries no GuidAttribute; the outer catch then reports it.
        string appGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value.ToString();

        // The Global\ prefix makes the name visible across sessions, so a copy running in another
        // user session also counts.
        using (var mutex = new Mutex(false, "Global\\" + appGuid))
        {
          bool hasHandle = false;
          try
          {
            try
            {
              // A zero timeout tests without waiting; false means another process already owns the
              // mutex.
              if (!mutex.WaitOne(0, false))
              {
                MessageBox.Show(MemoQResourceManager.Instance.GetString("ClipboardLookupTool.SingleInstance"), MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Warning"));
                return;
              }
            }
            catch (AbandonedMutexException)
            {
            }
            // Also reached after AbandonedMutexException, which means the wait did take ownership
            // from a holder that exited without releasing, so this copy goes on.
            hasHandle = true;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AssemblyLoader64.InitForProduct(HardWiredProduct.TranslationMemoryManager, true, null);
            Log.Initialize("TMSearch", "TMSearch");

            string lang = MemoQ.Controls.Application.UserSettings.UserApplicationData.Instance.CurrentUILanguage;
            if (string.IsNullOrEmpty(lang))
              lang = "en";
            // An unknown culture name throws here and is reported by the catch below; setting it
            // before the form is built lets the form's resources load in that language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);

            Application.Run(new ClipboardLookupForm());
          }
          catch (Exception ex)
          {
            string message = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Error.General") + "\n" + ex.ToString();
            string caption = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Error");
            MessageBox.Show(message, caption);
          }
          finally
          {
            // ReleaseMutex throws unless this thread owns the mutex, hence the flag.
            if (hasHandle)
              mutex.ReleaseMutex();
          }
        }
      }
      catch (Exception ex)
      {
        string message = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Error.General") + "\n" + ex.ToString();
        string caption = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Error");
        MessageBox.Show(message, caption);
      }
    }

    private static string getInstallLanguageRegistry()
    {
      Microsoft.Win32.RegistryKey registry = null;
      string iname = null;
      try
      {
        registry = RegistryHelper.OpenSoftwareBridarix(null, false);
        if (registry == null)
          return null;
        iname = registry.GetValue("MemoQInstallLanguage") as string;
      }
      catch
      {
        iname = null;
      }
      // A failed read, a missing value and an unknown name all give "en", and "german" gives "de";
      // only a missing key returns null.
      if (iname == null)
        return "en";
      if (iname == "english")
        return "en";
      else if (iname == "german")
        return "de";
      else if (iname == "hungarian")
        return "hu";
      else if (iname == "japanese")
        return "ja";
      else
        return "en";
    }
  }
}
