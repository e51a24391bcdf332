using System;
using System.Windows.Forms;

namespace ClipboardLookupTool
{
  /// <summary>
  /// Watches the clipboard by polling its text with a WinForms timer on the UI thread, so the
  /// events are raised there. Text already on the clipboard when watching starts, and text put
  /// there by SetTextToClipboard, raise no event.
  /// </summary>
  internal class ClipboardListener : IClipboardListener, IDisposable
  {
    private readonly Timer timer = new Timer();
    private string lastText;

    public event DataReadyHandler DataReady;
    public event ClipboardUpdatedHandler ClipboardUpdated;

    public ClipboardListener()
    {
      timer.Interval = 300;
      timer.Tick += new EventHandler(timer_Tick);
    }

    public void StartWatchClipboard()
    {
      lastText = GetClipboardData();
      timer.Start();
    }

    public void EndWatchClipboard()
    {
      timer.Stop();
    }

    public void SetTextToClipboard(string text)
    {
      lastText = text;
      // Not SetText: under Mono that also offers a serialised format, and a later copy by another
      // program is then read as one and throws.
      Clipboard.SetDataObject(text);
    }

    /// <summary>
    /// The text on the clipboard; empty when it holds no text.
    /// </summary>
    public string GetClipboardData()
    {
      return Clipboard.ContainsText() ? Clipboard.GetText() : "";
    }

    public void Dispose()
    {
      timer.Dispose();
    }

    private void timer_Tick(object sender, EventArgs e)
    {
      string text = GetClipboardData();
      if (text == lastText)
        return;
      lastText = text;
      if (ClipboardUpdated != null)
        ClipboardUpdated();
      if (text.Length != 0 && DataReady != null)
        DataReady(text);
    }
  }
}
