namespace ClipboardLookupTool
{
  public delegate void ClipboardUpdatedHandler();
  public delegate void DataReadyHandler(string data);

  /// <summary>
  /// DataReady carries the clipboard text, while ClipboardUpdated carries no data.
  /// </summary>
  internal interface IClipboardListener
  {
    /// <summary>
    /// This event will be fired when new data is available in the clipboard.
    /// </summary>
    event DataReadyHandler DataReady;
    event ClipboardUpdatedHandler ClipboardUpdated;
    void StartWatchClipboard();
    void SetTextToClipboard(string text);
    void EndWatchClipboard();
    string GetClipboardData();
  }
}
