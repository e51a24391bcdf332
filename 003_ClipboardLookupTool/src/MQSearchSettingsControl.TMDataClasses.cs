/*
 * Declares the events raised by the OK and Cancel buttons and two private row types for the
 * settings control. TMLang pairs a language code with its display name for the language combos.
 * TMDisplayData is a flat copy of one TMData that the TM grid binds to, so ticking its check box
 * does not touch the TMData itself.
 */
using System;
using MemoQ.TranslationMemory.Common;
using MemoQ.Common;

namespace ClipboardLookupTool
{
    partial class MQSearchSettingsControl
    {
        /// <summary>
        /// Handlers take no arguments; the control raises OnOKClick after saving and OnCancelClick
        /// without saving anything.
        /// </summary>
        public delegate void ButtonClickEventHandler();
        public event ButtonClickEventHandler OnOKClick;
        public event ButtonClickEventHandler OnCancelClick;

        /// <summary>
        /// sourceLangs and targetLangs
        /// </summary>
        private class TMLang
        {
            public string Code { get; private set; }
            public string DisplayName { get; private set; }

            public TMLang(string code, string displayName)
            {
                Code = code;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// data to display in the "used tms" table, in raw data
        /// </summary>
        private class TMDisplayData
        {
            /// <summary>
            /// Links the row back to its TMData when grid edits are copied into the master list.
            /// </summary>
            public Guid TMGuid;
            /// <summary>
            /// Bound to the Search check box column of the TM grid.
            /// </summary>
            public bool IsUsed { get; set; }
            public string Name { get; set; }
            public string URL { get; set; }
            public string Source { get; set; }
            public string Target { get; set; }
            /// <summary>
            /// The language codes are kept beside the display names because the language filter
            /// compares codes.
            /// </summary>
            public readonly string SourceLangCode;
            public readonly string TargetLangCode;
            public readonly bool AllowReverseLookup;

            public TMDisplayData(Guid guid, string name, string url, string source, string target, string sourceCode, string targetCode, bool allowReverseLookup)
            {
                TMGuid = guid;
                IsUsed = false;
                Name = name;
                URL = url;
                Source = source;
                Target = target;
                SourceLangCode = sourceCode;
                TargetLangCode = targetCode;
                AllowReverseLookup = allowReverseLookup;
            }
            /// <summary>
            /// The check state is copied from the TMData, and later grid edits change only this
            /// copy.
            /// </summary>
            public TMDisplayData(TMData tmData)
            {
                TMGuid = tmData.TMInfo.Guid;
                IsUsed = tmData.IsUsed;
                Name = tmData.TMInfo.Name;
                // The directory is shown when it is set; otherwise the Url is shown.
                URL = (String.IsNullOrEmpty(tmData.TMInfo.Directory)) ? tmData.TMInfo.Url : tmData.TMInfo.Directory;
                Source = tmData.TMInfo.LanguagePair.Source.DisplayName;
                Target = tmData.TMInfo.LanguagePair.Target.DisplayName;
                SourceLangCode = tmData.TMInfo.LanguagePair.Source.LangCode;
                TargetLangCode = tmData.TMInfo.LanguagePair.Target.LangCode;
                AllowReverseLookup = tmData.TMInfo.AllowReverseLookup;
            }
        }
    }
}
