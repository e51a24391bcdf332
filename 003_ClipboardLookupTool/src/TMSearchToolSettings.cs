/*
 * Holds the clipboard lookup tool's preferences as a lazily created singleton that is read from
 * and written to an XML file in the user's application data folder. XmlSerializer maps the public
 * fields, and their initializers supply the values for elements absent from the file and for the
 * fresh object used when load returns null. TMSearch reads the TM selection, penalties and match
 * options from Instance, and Save writes the current object back. When DesignHelper.IsDesigning()
 * is true, load returns defaults and Save does nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Bridarix.Utils;
using MemoQ.TranslationMemory.Common;
using MemoQ.Common;

namespace ClipboardLookupTool
{
  [XmlRoot]
  public class TMSearchToolSettings
  {
    #region Public properties

    private static TMSearchToolSettings instance = null;
    private static object classSyncRoot = new Object();

    /// <summary>
    /// Evaluated once at type initialization and placed under ClientAppDirName in the roaming
    /// application data folder.
    /// </summary>
    static string configPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                + "\\" + MemoQ.Common.AppDefines.ClientAppDirName + "\\Preferences-TMSearchTool.xml";

    public static TMSearchToolSettings Instance
    {
      get
      {
        // The first check skips the lock once the instance exists; the second stops two threads
        // that both saw null from each creating an instance.
        if (instance == null)
        {
          lock (classSyncRoot)
          {
            if (instance == null)
              instance = createInstance();
          }
        }
        return instance;
      }
    }

    private static TMSearchToolSettings createInstance()
    {
      // If load returns null, a fresh object with the field defaults is used instead.
      TMSearchToolSettings tmst = load();
      if (tmst == null)
        tmst = new TMSearchToolSettings();
      return tmst;
    }

    /// <summary>
    /// TMs are chosen here by guid, and PenaltyList entries are looked up by guid too.
    /// </summary>
    public List<Guid> CheckedTMs = new List<Guid>();
    public string SourceLangCode = "";
    public string TargetLangCode = "";
    [XmlArrayItem(ElementName = "TMPenalty", Type = typeof(TMPenalty))]
    public List<TMPenalty> PenaltyList = new List<TMPenalty>();
    /// <summary>
    /// These three values are copied into the lookup's TMSettings each time TMSearch rebuilds them.
    /// </summary>
    public byte AlignmentPenalty = 0;
    public byte MinMatchRate = 0;
    public TMITagStrictness TagStrictness = TMITagStrictness.Standard;
    public bool ActivateForClipboard = true;

    #endregion

    #region Constructor

    public TMSearchToolSettings()
    {
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Loads the preferences file.
    /// </summary>
    /// <returns></returns>
    private static TMSearchToolSettings load()
    {
      if (Bridarix.Utils.DesignHelper.IsDesigning())
        return new TMSearchToolSettings();

      return SerializationHelper.DeserializeXMLFallbackToDefaultOnError<TMSearchToolSettings>(configPath, true);
    }

    public void Save()
    {
      if (Bridarix.Utils.DesignHelper.IsDesigning())
        return;
      try
      {
        SerializationHelper.SerializeXML(this, configPath);
      }
      catch (Exception ex)
      {
        // A failed write is reported through the application exception handler with a localized
        // message and does not reach the caller.
        string exceptionStringTemplate = MemoQResourceManager.Instance.GetString("Common.UserApplicationData.Save");
        MemoQ.Common.Application.MemoqAppException specificEx = new MemoQ.Common.Application.MemoqAppException(exceptionStringTemplate, ex);
        Bridarix.Utils.Application.ExceptionHandler.Instance.ProcessException(specificEx, true);
      }
    }

    /// <summary>
    /// Tries to deserialize an XML string. If not possible, returns null.
    /// </summary>
    /// <param name="serializedClass">The serialized string</param>
    /// <returns>The deserialized object.</returns>
    private static TMSearchToolSettings fromXmlString(string serializedClass)
    {
      // Only InvalidOperationException is caught, which is how XmlSerializer reports malformed or
      // mismatched XML; the failure is reported and null is returned.
      try
      {
        XmlSerializer serialiser = new XmlSerializer(typeof(TMSearchToolSettings));
        StringReader reader = new StringReader(serializedClass);
        object result = serialiser.Deserialize(reader);
        if (result is TMSearchToolSettings)
          return (TMSearchToolSettings)result;
        return null;
      }
      catch (InvalidOperationException e)
      {
        string message = "Could not obtain TM search tool settings. Default will be used.";
        MemoQ.Common.Application.MemoqAppException specificEx = new MemoQ.Common.Application.MemoqAppException(message, e);
        Bridarix.Utils.Application.ExceptionHandler.Instance.ProcessException(specificEx, true);
        return null;
      }
    }

    /// <summary>
    /// Serializes the settings class to an XML string.
    /// </summary>
    /// <returns>The XML string.</returns>
    private string toXmlString()
    {
      // Uses the same pattern: a serialization error is reported and returns null rather than
      // throwing.
      try
      {
        XmlSerializer serialiser = new XmlSerializer(typeof(TMSearchToolSettings));
        StringWriter writer = new StringWriter();
        serialiser.Serialize(writer, this);
        return writer.ToString();
      }
      catch (InvalidOperationException e)
      {
        string message = "Could not serialize TM search tool settings. Default will be used.";
        MemoQ.Common.Application.MemoqAppException specificEx = new MemoQ.Common.Application.MemoqAppException(message, e);
        Bridarix.Utils.Application.ExceptionHandler.Instance.ProcessException(specificEx, true);
        return null;
      }
    }
    #endregion
  }
}
