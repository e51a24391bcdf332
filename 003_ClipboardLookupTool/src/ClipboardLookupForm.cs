using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Bridarix.Utils;
using MemoQ.Common;
using MemoQ.TranslationMemory;

namespace ClipboardLookupTool
{
  /// <summary>
  /// The main window: opens the checked TMs, looks up each text copied to the clipboard and lists
  /// the hits, best first; a double-clicked hit's translation goes to the clipboard.
  /// </summary>
  [MemoQLocalized]
  public partial class ClipboardLookupForm : Form
  {
    private readonly TMSearch tmSearch;
    private readonly ClipboardListener clipboardListener = new ClipboardListener();

    public ClipboardLookupForm()
    {
      InitializeComponent();
      MemoQ.Controls.ControlLocalizer.Instance.SetAllTexts(Assembly.GetExecutingAssembly(), this);

      tmSearch = new TMSearch();
      // The TMs that opened stay open; the message names the ones that failed.
      try
      {
        tmSearch.OpenAllUsedTMs();
      }
      catch (Exception ex)
      {
        showFailedTMs(ex.Message);
      }
      clipboardListener.DataReady += new DataReadyHandler(clipboardListener_DataReady);
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      clipboardListener.StartWatchClipboard();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      clipboardListener.EndWatchClipboard();
      clipboardListener.Dispose();
      tmSearch.CloseAllTMs();
      base.OnFormClosed(e);
    }

    /// <summary>
    /// Looks the copied text up and lists the hits in the order DoLookup returns them.
    /// </summary>
    internal void clipboardListener_DataReady(string data)
    {
      List<TMHit> hits = tmSearch.DoLookup(data);
      lvHits.BeginUpdate();
      lvHits.Items.Clear();
      foreach (TMHit hit in hits)
      {
        ListViewItem item = new ListViewItem(new string[] { hit.MatchRate + "%", hit.SourceText, hit.TargetText, hit.TMName });
        item.Tag = hit;
        lvHits.Items.Add(item);
      }
      lvHits.EndUpdate();
      lblStatus.Text = string.Format(MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Hits"), hits.Count, data);
      if (TMSearchToolSettings.Instance.ActivateForClipboard)
      {
        if (WindowState == FormWindowState.Minimized)
          WindowState = FormWindowState.Normal;
        Activate();
      }
    }

    private void lvHits_DoubleClick(object sender, EventArgs e)
    {
      if (lvHits.SelectedItems.Count == 0)
        return;
      string translation = ((TMHit)lvHits.SelectedItems[0].Tag).TargetText;
      clipboardListener.SetTextToClipboard(translation);
      lblStatus.Text = string.Format(MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Copied"), translation);
    }

    /// <summary>
    /// Shows the settings in a dialog; after OK (the control has saved them) the penalties and
    /// then the open TMs follow the new settings.
    /// </summary>
    private void btnSettings_Click(object sender, EventArgs e)
    {
      using (Form dialog = new Form())
      {
        MQSearchSettingsControl settingsControl = new MQSearchSettingsControl();
        dialog.Text = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.SettingsTitle");
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MinimizeBox = false;
        dialog.MaximizeBox = false;
        dialog.ShowInTaskbar = false;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.ClientSize = settingsControl.Size;
        settingsControl.Dock = DockStyle.Fill;
        dialog.Controls.Add(settingsControl);
        settingsControl.OnOKClick += delegate { dialog.DialogResult = DialogResult.OK; };
        settingsControl.OnCancelClick += delegate { dialog.DialogResult = DialogResult.Cancel; };
        if (dialog.ShowDialog(this) != DialogResult.OK)
          return;
      }
      tmSearch.RefreshPenalties();
      // A TM that failed before is not reported again, so the old message goes.
      lblFailedTMs.Visible = false;
      try
      {
        tmSearch.RefreshOpenTMList();
      }
      catch (Exception ex)
      {
        showFailedTMs(ex.Message);
      }
    }

    private void showFailedTMs(string names)
    {
      lblFailedTMs.Text = string.Format(MemoQResourceManager.Instance.GetString("ClipboardLookupTool.TMsNotOpened"), names);
      lblFailedTMs.Visible = true;
    }
  }
}
