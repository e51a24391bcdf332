/*
 * Lists the registered global TM entries, dropping those whose Type is ResourceType.Hunspell.
 */
using System;
using System.Collections.Generic;
using Bridarix.Utils.GUI;
using MemoQ.Common.ResFx;
using MemoQ.TranslationMemory;
using MemoQ.TranslationMemory.Common;

namespace ClipboardLookupTool
{
  static class TMLister
  {
    #region Public methods

    public static List<TMGlobalInfo> GetTMInfoList()
    {
      List<TMGlobalInfo> tmInfoList = new List<TMGlobalInfo>();
      TMGlobalInfoCollection registeredTMs = getRegisteredTMs();
      // Copies into a new list, so callers can change it without touching the collection returned
      // by the manager; an empty collection gives an empty list.
      foreach (TMGlobalInfo info in registeredTMs)
      {
        if (info.Type != ResourceType.Hunspell)
          tmInfoList.Add(info);
      }
      return tmInfoList;
    }

    #endregion

    #region Private methods

    private static TMGlobalInfoCollection getRegisteredTMs()
    {
      return TranslationMemoryManager.getGlobalList();
    }

    private static TMGlobalInfoCollection getLocalTMs()
    {
      return TranslationMemoryManager.GetLocalList();
    }

    #endregion
  }
}
