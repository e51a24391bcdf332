/*
 * Runs a text lookup across the translation memories selected in the saved settings and merges
 * their hits. The constructor and RefreshPenalties read the settings into usedTMsWithPenalties and
 * tmSettings together; OpenAllUsedTMs and RefreshOpenTMList turn that list into open handles in
 * translationMemories, recording TMs that failed to open in badTMs; DoLookup queries every open
 * handle using tmSettings. OpenAllUsedTMs may only run while nothing is open, so CloseAllTMs must
 * come before opening again. A changed selection reaches the open handles only after
 * RefreshPenalties followed by RefreshOpenTMList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MemoQ.TranslationMemory.Common;
using MemoQ.TranslationMemory;
using MemoQ.CoreStructures;
using MemoQ.Common.ResFx;
using MemoQ.TranslationMemory.GUI;
using MemoQ.TMEngineWrapper;
using MemoQ.Common;


namespace ClipboardLookupTool
{
  public class TMSearch
  {
    #region Public properties

    public bool AreTMsOpen
    {
      get;
      private set;
    }

    #endregion

    #region Private fields

    /// <summary>
    /// Open handles in opening order; RefreshOpenTMList disposes those dropped from the selection,
    /// and CloseAllTMs disposes all of them.
    /// </summary>
    private List<TranslationMemory> translationMemories = new List<TranslationMemory>();
    private List<SearchTMData> usedTMsWithPenalties;
    /// <summary>
    /// TMs that failed to open, keyed by guid; RefreshOpenTMList does not retry them while they
    /// stay selected, and CloseAllTMs clears them all.
    /// </summary>
    private Dictionary<Guid, TMGlobalInfo> badTMs = new Dictionary<Guid, TMGlobalInfo>();
    private TMSettings tmSettings;

    #endregion

    #region Constructor

    public TMSearch()
    {
      TranslationMemory.InitModule();
      usedTMsWithPenalties = getSettingsFromSettings();
      AreTMsOpen = false;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Opens TMs
    /// </summary>
    public void OpenAllUsedTMs()
    {
      if (translationMemories.Count != 0)
        throw new InvalidOperationException("Some TMs are already open. Don't call this method.");
      StringBuilder badTMNames = new StringBuilder();
      TranslationMemory tm;
      foreach (SearchTMData s in usedTMsWithPenalties)
      {
        // TMs with no directory are skipped and are not counted as failures.
        if (string.IsNullOrEmpty(s.TMInfo.Directory))
          continue;
        try
        {
          tm = TranslationMemory.Open(s.TMInfo.Directory);
          if (tm != null)
            translationMemories.Add(tm);
          AreTMsOpen = true;
        }
        catch
        {
          badTMNames.Append(s.TMInfo.Name);
          badTMNames.Append(", ");
          badTMs.Add(s.TMInfo.Guid, s.TMInfo);
        }
      }
      if (badTMNames.Length != 0)
      {
        // Strips the trailing ", " so "A, B, " becomes "A, B"; the exception carries only the
        // failed names, and TMs that did open stay open.
        badTMNames.Remove(badTMNames.Length - 2, 2);
        throw new Exception(badTMNames.ToString());
      }
    }

    public void RefreshOpenTMList()
    {
      // Close and reopen the already opened TMs according the usedTMs list. 
      // This is necessary when a global TM is connected/disconnected
      // in the CAT tool, but the clipboard lookup is still open.

      List<SearchTMData> newUsedTMs = new List<SearchTMData>();
      foreach (SearchTMData s in usedTMsWithPenalties)
      {
        newUsedTMs.Add(s);
      }
      // Walks backwards so RemoveAt(i) does not shift entries not yet visited. Example: with A and
      // B open and B and C selected, B is matched and removed from newUsedTMs, A is disposed, and
      // only C is left to open.
      for (int i = translationMemories.Count - 1; i >= 0; --i)
      {
        var tm = translationMemories[i];
        int pos = newUsedTMs.FindIndex(d => d.TMInfo.Guid == tm.Info.Guid);
        if (pos >= 0)
        {
          // do not needed to reopen.
          newUsedTMs.RemoveAt(pos);
          continue;
        }

        // this TM must be closed.
        translationMemories.RemoveAt(i);
        tm.TryDispose();
      }

      // remove the bad TMs that are no longer used
      var newBadTMs = new Dictionary<Guid, TMGlobalInfo>();
      // Keeps failure records only for TMs still waiting to open, so a failed TM that stays
      // selected is not retried, while one that was deselected can be tried again later.
      foreach (var searchTMData in newUsedTMs)
      {
        TMGlobalInfo badTMInfo;
        if (badTMs.TryGetValue(searchTMData.TMInfo.Guid, out badTMInfo))
          newBadTMs.Add(badTMInfo.Guid, badTMInfo);
      }
      badTMs = newBadTMs;

      // open the remaining TMs
      StringBuilder badTMNames = new StringBuilder();
      foreach (var searchTMData in newUsedTMs)
      {
        if (badTMs.ContainsKey(searchTMData.TMInfo.Guid))
          continue;
        if (string.IsNullOrEmpty(searchTMData.TMInfo.Directory))
          continue;
        try
        {
          var tm = TranslationMemory.Open(searchTMData.TMInfo.Directory);
          translationMemories.Add(tm);
        }
        catch
        {
          badTMNames.Append(searchTMData.TMInfo.Name);
          badTMNames.Append(", ");
          badTMs.Add(searchTMData.TMInfo.Guid, searchTMData.TMInfo);
        }
      }
      if (badTMNames.Length != 0)
      {
        badTMNames.Remove(badTMNames.Length - 2, 2);
        throw new Exception(badTMNames.ToString());
      }
    }

    /// <summary>
    /// Do the TM lookup.
    /// </summary>
    /// <param name="searchPhrase">The word to search.</param>
    /// <returns>Results.</returns>
    public List<TMHit> DoLookup(string searchPhrase)
    {
      List<TMHit> hits = new List<TMHit>();
      SegmentBuilder sb = new SegmentBuilder();
      sb.AppendString(searchPhrase);
      Segment segment = sb.ToSegment();

      // tmSettings carries the match threshold, alignment penalty, tag strictness and per-TM
      // penalties built by getSettingsFromSettings.
      TMQueryInfo queryInfo = new TMQueryInfo();
      queryInfo.SetFromSettings(tmSettings);
      LSCOptions lscOptions = new LSCOptions();

      TMSegmentLookupResult result;
      QuerySession qs = null;
      foreach (TranslationMemory tm in translationMemories)
      {
        try
        {
          qs = tm.GetQuerySession(false, true, null, false);
          queryInfo.ReverseLookup = tm.Info.AllowReverseLookup;
          // A TM that allows reverse lookup is queried twice, reversed first and then normally,
          // and both sets of hits are kept.
          if (queryInfo.ReverseLookup)
          {
            result = qs.LookupSegment(segment, queryInfo, queryInfo.ReverseLookup, "", null, null, lscOptions);
            hits.AddRange(result.TMHits);
          }
          result = qs.LookupSegment(segment, queryInfo, false, "",  null, null, lscOptions);
          qs.TryDispose();
          hits.AddRange(result.TMHits);
        }
        catch
        {
          // A failing TM adds nothing more and is skipped silently; hits already added from its
          // reverse query remain.
          if (qs != null)
            qs.TryDispose();
        }
      }

      // Orders by MatchRate, highest first: for rates 75 and 100, the comparison (x=75, y=100)
      // gives 25, so 75 goes after 100. With no TMs open the list is empty.
      hits.Sort((TMHit x, TMHit y) => y.MatchRate - x.MatchRate);
      return hits;
    }

    /// <summary>
    /// Leaves the lists empty, so OpenAllUsedTMs may be called again afterwards.
    /// </summary>
    public void CloseAllTMs()
    {
      // Clearing the failures lets the next OpenAllUsedTMs retry every selected TM.
      badTMs.Clear();
      for (int i = 0; i < translationMemories.Count; i++)
      {
        if (translationMemories[i] != null)
          translationMemories[i].TryDispose();
      }
      translationMemories.Clear();
      AreTMsOpen = false;
    }

    public void RefreshPenalties()
    {
      usedTMsWithPenalties = getSettingsFromSettings();
    }
    #endregion

    #region Private classes
    private class SearchTMData
    {
      public TMGlobalInfo TMInfo { get; private set; }
      public byte Penalty { get; private set; }

      public SearchTMData(TMGlobalInfo info, byte penalty)
      {
        TMInfo = info;
        Penalty = penalty;
      }
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Keeps the order of CheckedTMs and drops guids with no matching entry in TMLister's list.
    /// </summary>
    private List<TMGlobalInfo> getUsedTMsFromSettings()
    {
      List<TMGlobalInfo> allTMs = TMLister.GetTMInfoList();
      List<TMGlobalInfo> usedTMs = new List<TMGlobalInfo>();
      TMGlobalInfo info;
      foreach (Guid guid in TMSearchToolSettings.Instance.CheckedTMs)
      {
        if ((info = allTMs.Find(i => i.Guid == guid)) != null)
        {
          usedTMs.Add(info);
        }
      }
      return usedTMs;
    }

    /// <summary>
    /// Also rebuilds tmSettings, so each call resets the lookup options from the current settings.
    /// </summary>
    private List<SearchTMData> getSettingsFromSettings()
    {
      List<SearchTMData> list = new List<SearchTMData>();
      List<TMGlobalInfo> usedTMs = getUsedTMsFromSettings();

      // Init TM settings
      tmSettings = TMSettings.CreateNewWithDefaults();
      tmSettings.AlignmentPenalty = TMSearchToolSettings.Instance.AlignmentPenalty;
      tmSettings.MatchThreshold = TMSearchToolSettings.Instance.MinMatchRate;
      tmSettings.ITagStrictness = TMSearchToolSettings.Instance.TagStrictness;
      tmSettings.AdjustFuzzyHits = false;
      tmSettings.TMFilter = null;

      // Fill in penalties
      TMTMPenalty[] tmPenalties = new TMTMPenalty[usedTMs.Count];
      TMTMPenalty temp;
      int index = 0;
      foreach (TMGlobalInfo info in usedTMs)
      {
        byte penalty;
        TMPenalty pen;
        // The penalty is matched by TM guid, as the settings dialog saves it; a TM with no entry
        // gets 0.
        if ((pen = TMSearchToolSettings.Instance.PenaltyList.Find(t => t.TMGuid == info.Guid)) != null)
        {
          penalty = pen.Penalty;
        }
        else
        {
          penalty = 0;
        }
        list.Add(new SearchTMData(info, penalty));

        temp = new TMTMPenalty();
        temp.Penalty = penalty;
        temp.TMName = info.Name;
        tmPenalties[index++] = temp;
      }
      tmSettings.TMPenalties = tmPenalties;
      return list;
    }
    #endregion
  }
}
