/*
 * Pairs a TM's global info with whether the lookup uses it and its penalty; new instances start
 * unused with penalty 0, and TMPenalty can copy one into its serializable form.
 */
using MemoQ.TranslationMemory.Common;

namespace ClipboardLookupTool
{
  public class TMData
  {
    #region Private fields

    private bool _isUsed;
    private byte _penalty;

    #endregion

    #region Public Properties


    public bool IsUsed
    {
      get { return _isUsed; }
      set { _isUsed = value; }
    }

    public byte Penalty
    {
      get { return _penalty; }
      set { _penalty = value; }
    }

    public TMGlobalInfo TMInfo;
    #endregion
    public TMData(TMGlobalInfo tmInfo)
    {
      IsUsed = false;
      TMInfo = tmInfo;
      Penalty = 0;
    }
  }
}
