/*
 * Serializable per-TM setting of a penalty and a use flag, keyed by TMGuid; TMSearch looks up
 * entries in TMSearchToolSettings.PenaltyList by that guid. Only the Penalty setter checks its
 * range, so the constructors, which write the field directly, accept any byte.
 */
using System;
using MemoQ.TranslationMemory.Common;
using System.Xml.Serialization;

namespace ClipboardLookupTool
{
  [Serializable]
  public class TMPenalty
  {
    #region Private fields
    Guid tmGuid;
    string tmName;
    byte penalty;
    bool isUsed = false;
    #endregion

    #region Public Properties
    /// <summary>
    /// Get the translatin memory's global ID
    /// </summary>
    [XmlElement("TMGuid")]
    public Guid TMGuid
    {
      get { return tmGuid; }
      set { tmGuid = value; }
    }

    /// <summary>
    /// Get the translation memory's name
    /// </summary>
    [XmlElement("TMName")]
    public string TMName
    {
      get { return tmName; }
      set { tmName = value; }
    }

    /// <summary>
    /// Get the value of penalty (0 - 100%)
    /// </summary>
    [XmlElement("Penalty")]
    public byte Penalty
    {
      get { return penalty; }
      set
      {
        // The check also runs when XmlSerializer reads the element, so a value of 101 in the file
        // makes deserialization fail, while 0 and 100 pass.
        if (checkPercentValue(value))
          penalty = value;
        else
          throw new Exception("The percentage value is not correct.");
      }
    }

    /// <summary>
    /// Is used in the clipboard lookup tool?
    /// </summary>
    [XmlElement("IsUsed")]
    public bool IsUsed
    {
      get { return isUsed; }
      set { isUsed = value; }
    }
    #endregion

    #region Constructors
    public TMPenalty() { }

    public TMPenalty(Guid tmguid, string tmName)
    {
      tmGuid = tmguid;
      this.tmName = tmName;
      penalty = 0;
    }

    public TMPenalty(Guid tmguid, string tmName, byte penalty, bool isused)
      : this(tmguid, tmName)
    {
      this.penalty = penalty;
      isUsed = isused;
    }

    /// <summary>
    /// Takes the guid and name from the TM info, and the flag and penalty from the TMData as they
    /// stand.
    /// </summary>
    public TMPenalty(TMData tmData)
    {
      tmGuid = tmData.TMInfo.Guid;
      TMName = tmData.TMInfo.Name;
      isUsed = tmData.IsUsed;
      penalty = tmData.Penalty;
    }
    #endregion

    /// <summary>
    /// A byte widens to 0 to 255, so only the upper bound can fail here.
    /// </summary>
    private bool checkPercentValue(int percent)
    {
      if (percent < 0 || percent > 100)
        return false;
      return true;
    }
  }
}
