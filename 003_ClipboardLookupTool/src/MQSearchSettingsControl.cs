/*
 * Builds a two-tab editor for the TM search settings. The first tab lists the TMs returned by
 * TMLister with a check box each, filtered by the chosen source and target language. The second
 * tab sets match options and a 0–100 penalty for each checked TM. The constructor loads the TMs
 * once into allTMData, applies the stored checks and penalties, and binds display copies of them
 * to the grids, and these copies are rebuilt from allTMData each time the control becomes visible.
 * Grid edits stay in the copies until OK, when saveData writes them into allTMData and
 * TMSearchToolSettings and saves them; Cancel only raises its event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;
using Bridarix.Utils.GUI;
using MemoQ.TranslationMemory.Common;
using Bridarix.Utils;
using MemoQ.Common;
using System.Linq;
using MemoQ.Controls;

namespace ClipboardLookupTool
{
    [MemoQLocalized]
    public partial class MQSearchSettingsControl : UserControl
    {
        /// <summary>
        /// These are the language combo items. Index 0 of each list is the All languages entry with
        /// code "0", which filterTMDataSource reads as no constraint.
        /// </summary>
        private List<TMLang> sourceLangs;
        private List<TMLang> targetLangs;
        /// <summary>
        /// Master list of TMs, sorted by name. Only saveData writes grid edits back into it, so it
        /// holds the last saved state.
        /// </summary>
        private List<TMData> allTMData;
        private List<TMGlobalInfo> allTMInfos;
        /// <summary>
        /// Display rows for the TM grid, rebuilt from allTMData. bsTMList shows either this list or
        /// a filtered subset that shares its row objects.
        /// </summary>
        private List<TMDisplayData> usedTMsSourceData;
        /// <summary>
        /// Rows for the penalty grid, one for each checked TM.
        /// </summary>
        private List<TMPenalty> penaltySourceData;
        private BindingSource bsTMList = new BindingSource();

        public MQSearchSettingsControl()
        {
            InitializeComponent();

            MemoQ.Controls.ControlLocalizer.Instance.SetAllTexts(System.Reflection.Assembly.GetExecutingAssembly(), this);

            // Everything below needs TM data and settings, so it is skipped when the form designer
            // hosts the control.
            if (DesignHelper.IsDesigning()) return;

            colPenalty.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            colPenalty.Width = 80;
            colTM.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            resizeTMDgrv();

            dgrvTMs.ClientSizeChanged += new EventHandler(dgrvTMs_ClientSizeChanged);
            cmbSource.SelectedIndexChanged += new EventHandler(cmbSource_SelectedIndexChanged);
            cmbTarget.SelectedIndexChanged += new EventHandler(cmbTarget_SelectedIndexChanged);
            dgrvTMs.CellClick += new DataGridViewCellEventHandler(dgrvTMs_CellClick);
            dgrvTMPenalties.CellClick += new DataGridViewCellEventHandler(dgrvTMPenalties_CellClick);
            dgrvTMPenalties.CellValidating += new DataGridViewCellValidatingEventHandler(dgrvTMPenalties_CellValidating);
            tabSettings.SelectedIndexChanged += new EventHandler(tabSettings_SelectedIndexChanged);
            llSelectAll.Click += new EventHandler(llSelectAll_Click);


            // Both arguments are the fields themselves passed by ref, so inside fillTMLists the
            // fields already hold the new lists when it reads allTMInfos and allTMData.
            fillTMLists(ref allTMInfos, ref allTMData);
            createLanguageLists(allTMInfos);

            bsTMList.DataSource = usedTMsSourceData;
            dgrvTMs.DataSource = bsTMList;
            dgrvTMs.AutoGenerateColumns = false;
            colSearch.Frozen = false;
            colSearch.DataPropertyName = "IsUsed";
            colTMName.DataPropertyName = "Name"; 
            colTMName.ReadOnly = true;
            colPath.DataPropertyName = "URL"; 
            colPath.ReadOnly = true;
            colSourceL.DataPropertyName = "Source"; 
            colSourceL.ReadOnly = true;
            colTargetL.DataPropertyName = "Target"; 
            colTargetL.ReadOnly = true;

            // If the grid generated its own IsUsed column beside the five designer columns, that
            // column is hidden so the flag shows only through colSearch.
            if (dgrvTMs.Columns.Count > 5)
            {
                if (dgrvTMs.Columns["IsUsed"] != null)
                    dgrvTMs.Columns["IsUsed"].Visible = false;
            }

            // Binding and selecting raise SelectedIndexChanged, and filterTMDataSource returns
            // early until cmbTarget has a selection too. Index 0 always exists because each list
            // starts with the All languages entry.
            cmbSource.DataSource = sourceLangs;
            cmbSource.DisplayMember = "DisplayName";
            cmbSource.ValueMember = "Code";
            cmbSource.SelectedIndex = 0;
            cmbTarget.DataSource = targetLangs;
            cmbTarget.DisplayMember = "DisplayName";
            cmbTarget.ValueMember = "Code";
            cmbTarget.SelectedIndex = 0;


            fillTagStrictness();

            dgrvTMPenalties.AutoGenerateColumns = false;
            dgrvTMPenalties.DataSource = penaltySourceData;

            colTM.DataPropertyName = "TMName";
            colPenalty.DataPropertyName = "Penalty";
            if (dgrvTMPenalties.Columns.Count > 2)
            {
                if (dgrvTMPenalties.Columns["Guid"] != null)
                    dgrvTMPenalties.Columns["Guid"].Visible = false;
            }

            loadSettingsToUI();
       }

        /// <summary>
        /// when form is opened, it refresh the data in it from positions on the hard drive
        /// </summary>
        /// <param name="e"></param>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // This runs each time the control is shown, so edits left from a cancelled session are
            // discarded: the grids are rebuilt from allTMData, which only OK updates.
            if (this.Visible)
                refreshUIFromSettings();
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// Only column 1 (Penalty) is checked. The typed text must parse as an integer from 0 to
        /// 100, so "25" passes. "150", "-1" or "abc" set e.Cancel, which keeps the cell in edit
        /// mode, and show a warning.
        /// </summary>
        private void dgrvTMPenalties_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.ColumnIndex != 1)
                return;
            int penaltyVal;
            if (Int32.TryParse(e.FormattedValue.ToString(), out penaltyVal) && penaltyVal >= 0 && penaltyVal <= 100)
                return;
            e.Cancel = true;
            string message = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Error.WrongPercentValue");
            string caption = MemoQResourceManager.Instance.GetString("ClipboardLookupTool.Warning");
            MessageBox.Show(ParentForm, message, caption);
        }

        private void tabSettings_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 1 is the Search settings tab. The penalty list is rebuilt from the TMs now
            // checked on the first tab, so a newly checked TM appears and an unchecked one drops
            // out. Penalties already typed are kept by getNewPenaltyDataForGuid.
            if (tabSettings.SelectedIndex == 1)
            {
                penaltySourceData = refreshPenaltyList(usedTMsSourceData);
                dgrvTMPenalties.DataSource = penaltySourceData;
            }
        }

        private void dgrvTMs_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Any clicked cell outside column 0 (the Search check box) is made read-only, so only
            // the check box can be edited.
            if (e.RowIndex >= 0 && e.ColumnIndex != 0)
                dgrvTMs[e.ColumnIndex, e.RowIndex].ReadOnly = true;
        }

        private void dgrvTMPenalties_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // The penalty grid follows the same rule: only column 1 (Penalty) stays editable.
            if (e.RowIndex >= 0 && e.ColumnIndex != 1)
                dgrvTMPenalties[e.ColumnIndex, e.RowIndex].ReadOnly = true;
        }

        private void cmbSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The filter assigns a new DataSource to bsTMList, and the grid is then rebound to it.
            filterTMDataSource();
            dgrvTMs.DataSource = bsTMList;        
        }

        private void cmbTarget_SelectedIndexChanged(object sender, EventArgs e)
        {
            filterTMDataSource();
            dgrvTMs.DataSource = bsTMList;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Grid edits are written into allTMData and saved before any listener runs.
            saveData(allTMData);
            if (OnOKClick != null)
                OnOKClick();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel saves nothing, and the grid edits are dropped the next time the control
            // becomes visible.
            if (OnCancelClick != null)
                OnCancelClick();
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            // Both tabs open the same help topic.
            if (tabSettings.SelectedTab.Name == "tbpTMs")
                HelpHelper.ShowHelp("memoq_tm_search_tool.html");
            else if (tabSettings.SelectedTab.Name == "tbpSettings")
                HelpHelper.ShowHelp("memoq_tm_search_tool.html");
        }

        private void dgrvTMs_ClientSizeChanged(object sender, EventArgs e)
        {
            resizeTMDgrv();
        }
        /// <summary>
        /// The Search column is fixed at 50 px. Name gets 40% and Path 20% of the rest, Source gets
        /// half of what remains minus 8, and Target fills what is left. For a 650 px client width
        /// the rest is 600, so Name is 240-3=237, Path is 120-2=118, and Source is
        /// (650-50-237-118)/2-8 = 122-8 = 114.
        /// </summary>
        private void resizeTMDgrv()
        {
            int allWidth = dgrvTMs.ClientSize.Width;
            colSearch.Width = 50;
            colTMName.Width = (int)Math.Floor((allWidth - colSearch.Width) * 0.4) - 3;
            colPath.Width = (int)Math.Floor((allWidth - colSearch.Width) * 0.2) - 2;
            colSourceL.Width = (allWidth - colSearch.Width - colTMName.Width - colPath.Width) / 2 - 8;
            colTargetL.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>
        /// filters bsTMList according to the chosen languages
        /// </summary>
        private void filterTMDataSource()
        {
            // Both combos need a selection. During construction the source combo fires before the
            // target combo is bound, and the method returns here.
            if (cmbSource.SelectedItem == null)
                return;
            if (cmbTarget.SelectedItem == null)
                return;
            // An empty condition means the All languages entry (the code at index 0) is chosen, so
            // that side is not filtered.
            string sourceCond;
            if ((cmbSource.SelectedItem as TMLang).Code == sourceLangs[0].Code)
                sourceCond = "";
            else
                sourceCond = (cmbSource.SelectedItem as TMLang).Code;
            string targetCond;
            if ((cmbTarget.SelectedItem as TMLang).Code == targetLangs[0].Code)
                targetCond = "";
            else
                targetCond = (cmbTarget.SelectedItem as TMLang).Code;

            // A TM matches on its own direction, or on the swapped direction when
            // AllowReverseLookup is set. For example, with source en and target de an en→de TM is
            // shown, but a de→en TM is shown only if it allows reverse lookup. FindAll returns a
            // new list holding the same TMDisplayData objects, so ticking a box in a filtered view
            // still updates usedTMsSourceData.
            if (sourceCond == "")
            {
                if (targetCond == "")
                    bsTMList.DataSource = usedTMsSourceData;
                else
                    bsTMList.DataSource = usedTMsSourceData.FindAll(tmdata => tmdata.TargetLangCode == targetCond || (tmdata.AllowReverseLookup && tmdata.SourceLangCode == targetCond));
            }
            else
            {
                if (targetCond == "")
                    bsTMList.DataSource = usedTMsSourceData.FindAll(tmdata => tmdata.SourceLangCode == sourceCond || (tmdata.AllowReverseLookup && tmdata.TargetLangCode == sourceCond));
                else
                    bsTMList.DataSource = usedTMsSourceData.FindAll(
                        tmdata => 
                            (tmdata.SourceLangCode == (cmbSource.SelectedItem as TMLang).Code && tmdata.TargetLangCode == (cmbTarget.SelectedItem as TMLang).Code) 
                            || (tmdata.AllowReverseLookup && tmdata.SourceLangCode == targetCond && tmdata.TargetLangCode == sourceCond));
            }
        }

        private void saveData(List<TMData> allTMs)
        {
            // The check boxes and penalties are copied from the display lists into allTMData
            // first, because everything stored below is read from allTMData.
            saveGridDataToTMDataList();

            List<Guid> checkedTMs = new List<Guid>();
            foreach (TMData tmdata in allTMs)
            {
                if (tmdata.IsUsed)
                    checkedTMs.Add(tmdata.TMInfo.Guid);
            }

            TMSearchToolSettings.Instance.CheckedTMs = checkedTMs;
            TMSearchToolSettings.Instance.SourceLangCode = (cmbSource.SelectedItem as TMLang).Code;
            TMSearchToolSettings.Instance.TargetLangCode = (cmbTarget.SelectedItem as TMLang).Code;
            // The combo's item order must match the TMITagStrictness values, since the index is
            // cast straight to the enum here and back again in fillTagStrictness and
            // refreshUIFromSettings.
            TMSearchToolSettings.Instance.TagStrictness = (TMITagStrictness)cmbTagStrictness.SelectedIndex;
            // The designer leaves both NumericUpDowns at the default 0–100 range, so their values
            // fit in a byte.
            TMSearchToolSettings.Instance.AlignmentPenalty = (byte)numAlignmentPenalty.Value;
            TMSearchToolSettings.Instance.MinMatchRate = (byte)Math.Floor(numMatchRate.Value);

            // Penalties are stored for every TM whose penalty is above 0, checked or not, and a
            // penalty of 0 is left out of the stored list.
            List<TMPenalty> newPenaltyList = new List<TMPenalty>();
            foreach (TMData tmData in allTMData)
            {
                if (tmData.Penalty > 0)
                    newPenaltyList.Add(new TMPenalty(tmData));
            }
            TMSearchToolSettings.Instance.PenaltyList = newPenaltyList;
            TMSearchToolSettings.Instance.Save();
        }

        /// <summary>
        /// update UI control according to setting
        /// </summary>
        private void loadSettingsToUI()
        {
            // A saved code that matches no listed language falls back to index 0, the All
            // languages entry.
            TMLang sourceLang = cmbSource.Items.Cast<TMLang>().SingleOrDefault(o => o.Code == TMSearchToolSettings.Instance.SourceLangCode);
            if (sourceLang == null)
                cmbSource.SelectedIndex = 0;
            else
                cmbSource.SelectedItem = sourceLang;
            TMLang targetLang = cmbTarget.Items.Cast<TMLang>().SingleOrDefault(o => o.Code == TMSearchToolSettings.Instance.TargetLangCode);
            if (targetLang == null)
                cmbTarget.SelectedIndex = 0;
            else
                cmbTarget.SelectedItem = targetLang;
            // This keeps a valid selection in case assigning SelectedItem left none, since
            // saveData reads SelectedItem.
            if (cmbSource.SelectedIndex == -1)
                cmbSource.SelectedIndex = 0;
            if (cmbTarget.SelectedIndex == -1)
                cmbTarget.SelectedIndex = 0;
            // NumericUpDown.Value throws for values outside Minimum..Maximum, so stored values
            // must lie in the designer's default 0–100 range.
            numMatchRate.Value = TMSearchToolSettings.Instance.MinMatchRate;
            numAlignmentPenalty.Value = TMSearchToolSettings.Instance.AlignmentPenalty;
        }

        /// <summary>
        /// load settings from list into the penalty grid
        /// </summary>
        private void refreshUIFromSettings()
        {
            //new lists:
            usedTMsSourceData = createUsedTMSourceList(allTMData);
            // Both lists are replaced before loadSettingsToUI changes the combos, because a combo
            // change runs the filter over usedTMsSourceData.
            penaltySourceData = createNewPenaltyList(allTMData);

            cmbTagStrictness.SelectedIndex = (int)TMSearchToolSettings.Instance.TagStrictness;
           
            loadSettingsToUI();
            dgrvTMPenalties.DataSource = penaltySourceData;
            // The filter is called directly because the combos raise no event when their selection
            // is unchanged, and bsTMList would otherwise still show the old list.
            filterTMDataSource();
            dgrvTMs.DataSource = bsTMList;
        }

        /// <summary>
        /// Lists all existing TMs, and sets their values (IsUsed, Penalty) as they were user-defined
        /// </summary>
        /// <param name="tmInfos"></param>
        /// <param name="tmDataList"></param>
        private void fillTMLists(ref List<TMGlobalInfo> tmInfos, ref List<TMData> tmDataList)
        {
            tmInfos = TMLister.GetTMInfoList();
            tmDataList = new List<TMData>();
            foreach (TMGlobalInfo tm in allTMInfos)
                tmDataList.Add(new TMData(tm));
            setTMDataFieldsFromSettings(ref tmDataList);
            // The list is sorted by name with String.Compare before the display lists are built,
            // so both grids list TMs in name order.
            tmDataList.Sort(delegate(TMData x, TMData y) { return String.Compare(x.TMInfo.Name, y.TMInfo.Name); });
            // tmDataList and the allTMData field are the same reference here, so this reads the
            // sorted list.
            usedTMsSourceData = createUsedTMSourceList(allTMData);
            penaltySourceData = createNewPenaltyList(allTMData);
        }

        private void setTMDataFieldsFromSettings( ref List<TMData> tmDataList)
        {
            foreach (TMData tmData in tmDataList)
            {
                // IsUsed is reset on every TM, so only TMs in the stored CheckedTMs start checked.
                // A penalty is copied only when the stored list has an entry for the TM; otherwise
                // the value the TMData was built with stays.
                if (TMSearchToolSettings.Instance.CheckedTMs.Contains(tmData.TMInfo.Guid))
                    tmData.IsUsed = true;
                else
                    tmData.IsUsed = false;
                TMPenalty p;
                if ((p = TMSearchToolSettings.Instance.PenaltyList.Find(e => e.TMGuid == tmData.TMInfo.Guid)) != null)
                {
                    tmData.Penalty = p.Penalty;
                }
            }
        }

        private void saveGridDataToTMDataList()
        {
            foreach (TMData d in allTMData)
            {
                // A TM missing from either display list keeps its current value. The penalty list
                // holds only checked TMs, so an unchecked TM keeps its earlier penalty.
                TMDisplayData displayData = usedTMsSourceData.Find(data => data.TMGuid == d.TMInfo.Guid);
                d.IsUsed = (displayData != null) ? displayData.IsUsed : d.IsUsed;
                TMPenalty p = penaltySourceData.Find(data => data.TMGuid == d.TMInfo.Guid);
                d.Penalty = (p != null) ? p.Penalty : d.Penalty;
            }
        }

        private List<TMPenalty> createNewPenaltyList(List<TMData> originalList)
        {
            // One penalty row is made for each TM flagged IsUsed in allTMData, that is, as last
            // saved.
            List<TMPenalty> penaltyList = new List<TMPenalty>();
            foreach (TMData d in originalList)
                if (d.IsUsed)
                {
                    penaltyList.Add(new TMPenalty(d));
                }
            return penaltyList;
        }

        /// <summary>
        /// Refreshes separated penalty source list (for dgrvTMPenalties)
        /// </summary>
        /// <param name="isUsedList"></param>
        /// <returns></returns>
        private List<TMPenalty> refreshPenaltyList(List<TMDisplayData> isUsedList)
        {
            List<TMPenalty> tmPenaltys = new List<TMPenalty>();
            TMData newData;
            foreach (TMDisplayData d in isUsedList)
            {
                // Only rows checked in the TM grid get a penalty row.
                if (d.IsUsed)
                {
                    newData = getNewPenaltyDataForGuid(d.TMGuid, true);
                    tmPenaltys.Add(new TMPenalty(newData));
                }
            }
            return tmPenaltys;
        }

        private List<TMDisplayData> createUsedTMSourceList(List<TMData> originalList)
        {
            List<TMDisplayData> TMs = new List<TMDisplayData>();
            // There is one row per TM in allTMData order, unchecked ones included, and the
            // language filter picks from these.
            foreach (TMData data in originalList)
            {
                TMs.Add(new TMDisplayData(data));
            }
            return TMs;
        }

        private TMData getNewPenaltyDataForGuid(Guid guid, bool newIsUsed)
        {
            // The guid comes from a display row built from allTMData, so a match is found. A new
            // TMData is made so the master list does not change until OK. Its penalty is the one
            // in the penalty grid when the TM has a row there, otherwise the last saved one.
            TMData original = allTMData.Find(tmData => tmData.TMInfo.Guid == guid);
            TMData result = new TMData(original.TMInfo);
            result.Penalty = original.Penalty;
            TMPenalty penalty = null;
            if (penaltySourceData != null)
                if ((penalty=penaltySourceData.Find(p => p.TMGuid == guid)) != null)
                    result.Penalty = penalty.Penalty;
            result.IsUsed = newIsUsed;
            return result;
        }

        private void fillTagStrictness()
        {
            // The three items are added in TMITagStrictness order, because the selected index and
            // the enum value are cast into each other.
            cmbTagStrictness.Items.Add(MemoQResourceManager.Instance.GetString("TranslationMemory.TM100MatchITagSetting.AllSameITagsAndAttributes"));
            cmbTagStrictness.Items.Add(MemoQResourceManager.Instance.GetString("TranslationMemory.TM100MatchITagSetting.AllSameITagsWithSourceTargetMapping"));
            cmbTagStrictness.Items.Add(MemoQResourceManager.Instance.GetString("TranslationMemory.TM100MatchITagSetting.LookupAndTMEntryMapping"));
            cmbTagStrictness.SelectedIndex = (int)TMSearchToolSettings.Instance.TagStrictness;
        }

        /// <summary>
        /// fill source- and targetLangs with sorted Language items
        /// </summary>
        /// <param name="tmInfos"></param>
        private void createLanguageLists(List<TMGlobalInfo> tmInfos)
        {
            // Languages are deduplicated and sorted by display name, so two TMs that share a
            // language add a single entry.
            SortedDictionary<string, TMLang> sourceDic = new SortedDictionary<string, TMLang>();
            SortedDictionary<string, TMLang> targetDic = new SortedDictionary<string, TMLang>();

            foreach (TMGlobalInfo tm in allTMInfos)
            {
                if (!sourceDic.ContainsKey(tm.LanguagePair.Source.DisplayName))
                    sourceDic.Add(tm.LanguagePair.Source.DisplayName, new TMLang(tm.LanguagePair.Source.LangCode, tm.LanguagePair.Source.DisplayName));
                if (!targetDic.ContainsKey(tm.LanguagePair.Target.DisplayName))
                    targetDic.Add(tm.LanguagePair.Target.DisplayName, new TMLang(tm.LanguagePair.Target.LangCode, tm.LanguagePair.Target.DisplayName));
            }
            sourceLangs = new List<TMLang>();
            targetLangs = new List<TMLang>();
            // The All languages entry with code "0" is put first in both lists, and
            // filterTMDataSource and loadSettingsToUI rely on it being at index 0.
            sourceLangs.Add(new TMLang("0", MemoQResourceManager.Instance.GetString("ClipboardLookupTool.AllLanguages")));
            targetLangs.Add(new TMLang("0", MemoQResourceManager.Instance.GetString("ClipboardLookupTool.AllLanguages")));
            sourceLangs.AddRange(sourceDic.Values);
            targetLangs.AddRange(targetDic.Values);
        }

        private void llSelectAll_Click(object sender, EventArgs e)
        {
            // If every TM the filter shows is already checked, the link clears them; otherwise it
            // checks them. A null or empty list counts as zero unchecked, so it clears.
            if (countNotUsedTMs(bsTMList.DataSource as List<TMDisplayData>) == 0)
                selectAllTMs(false);
            else
                selectAllTMs(true);
        }
        
        private void selectAllTMs(bool setToSelected)
        {
            // Only rows in the current language filter are changed, the same rows the count above
            // covers.
            foreach (DataGridViewRow row in dgrvTMs.Rows)
            {
                // The cell is bound to IsUsed, so this updates the TMDisplayData row. RefreshEdit
                // then shows the new value in a cell that is being edited.
                row.Cells["colSearch"].Value = setToSelected;
            }
            dgrvTMs.RefreshEdit();
        }
        private int countNotUsedTMs(List<TMDisplayData> tmList)
        {
            if (tmList == null)
                return 0;
            return tmList.Count(tm => tm.IsUsed == false);
        }
    }
}
