/*
 * Edits one file protection policy in a dialog: its name, the file extensions it covers, its
 * version and deleted-file retention settings, and the shared exclusion list. On load, extensions
 * are read from the registry once per process into frmMain.hashIcons and then split between the
 * available list and the policy's own list, which is rebuilt from frmMain.hashFileTypes by policy
 * name. Adding and removing file types only changes xPolicyIn.FileTypes and the two list boxes;
 * nothing about file types or the policy is written back until OK. Exclusion edits, by contrast,
 * are saved through frmMain at once, and each one invalidates the file list. The
 * gbExclusionChanges and gbPolicyChanges flags decide which controls EnableControls turns on.
 */
using EvviRix;
using Microsoft.Win32;
using FortKnoxSTD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FKControlPanel
{
  public partial class frmCFPPolicy : Form
  {
    /// <summary>
    /// Static, so the registry scan runs only for the first instance of this dialog in the process;
    /// later instances reuse what it put into frmMain.hashIcons.
    /// </summary>
    private static bool bGotFileTypes = false;
    private bool gbPolicyChanges = false;
    private bool gbExclusionChanges = false;
    /// <summary>
    /// Set when types were added, so OK requests a continuous initial copy; gbLessFiles alone
    /// requests a plain invalidation.
    /// </summary>
    private bool gbMoreFiles = false;
    private bool gbLessFiles = false;
    private frmControlPanel frmMain;
    private FilePolicy xPolicyIn;
    private SettingControls VerSettingControls;
    private SettingControls ResSettingControls;

    public frmCFPPolicy(frmControlPanel frmCaller, FilePolicy xPolicy)
    {
      this.InitializeComponent();
      this.frmMain = frmCaller;
      this.Icon = Branding.Logo;
      this.xPolicyIn = xPolicy;
      // Exclusions are editable only outside Lite and when the enterprise policy allows it. The
      // policy itself also needs a source other than HardCoded.
      this.gbExclusionChanges = !this.frmMain.gbIsFKLite && FKEnterprise.PolicyAllowsChanges("fileprotectionpolicy");
      this.gbPolicyChanges = this.gbExclusionChanges && this.xPolicyIn.FKSource != FKSOURCE.HardCoded;
      if (!this.frmMain.gbIsFKLite)
        return;
      MessageBox.Show((IWin32Window) this, string.Format(Strings.EdtCFP_Lite, (object) Branding.ProfessionalProductName), Strings.EdtCFP_Lite2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
    }

    /// <summary>
    /// Each editing button depends on both the caller's flag and the permission flag, so passing
    /// true never enables more than the flags allow.
    /// </summary>
    private void EnableControls(bool bEnable)
    {
      this.btnNewExclusion.Enabled = bEnable && this.gbExclusionChanges;
      this.btnNewFiletype.Enabled = bEnable && this.gbPolicyChanges;
      this.btnAdd.Enabled = bEnable && this.gbPolicyChanges;
      this.txtName.Enabled = bEnable && this.gbPolicyChanges;
      this.btnOK.Enabled = bEnable && this.gbPolicyChanges;
      this.tabControl1.Enabled = bEnable;
      this.btnCancel.Enabled = bEnable;
    }

    /// <summary>
    /// Controls are disabled and the form is forced to paint before the slow registry and settings
    /// work, then re-enabled at the end.
    /// </summary>
    private void frmCFPPolicy_Load(object sender, EventArgs e)
    {
      this.EnableControls(false);
      this.Visible = true;
      this.Cursor = Cursors.WaitCursor;
      Application.DoEvents();
      // Reset here and set to true only by a successful OK, so the caller can tell whether
      // anything was saved.
      this.frmMain.gbChangedSettings = false;
      this.txtName.Text = this.xPolicyIn.DisplayName.Trim();
      this.DisplayFileTypes();
      this.GetPolicyFiletypes();
      // The same helper drives both retention groups; the final argument selects the versions
      // group (true) or the deleted-files group (false).
      this.VerSettingControls = new SettingControls(this.radVerAll, this.radVerKeep, this.radVerTime, this.numVerKeep, this.numVerTime, this.cmbVerTime, this.xPolicyIn, true);
      this.ResSettingControls = new SettingControls(this.radResAll, this.radResKeep, this.radResTime, this.numResKeep, this.numResTime, this.cmbResTime, this.xPolicyIn, false);
      this.VerSettingControls.DisplayGroup();
      this.ResSettingControls.DisplayGroup();
      this.btnRemove.Enabled = false;
      this.btnAdd.Enabled = false;
      if (this.frmMain.gbIsServerCleanupNode || this.frmMain.gbIsFKLite || !FKEnterprise.PolicyAllowsChanges("exclusionpolicy"))
        this.btnNewExclusion.Enabled = this.gbExclusionChanges = false;
      if (this.frmMain.gbIsServerCleanupNode || this.frmMain.gbIsFKLite || this.xPolicyIn.FKSource == FKSOURCE.HardCoded)
      {
        this.txtName.ReadOnly = true;
        // Clearing gbPolicyChanges keeps OK, Add and New File Type disabled once
        // EnableControls(true) runs.
        this.btnOK.Enabled = this.gbPolicyChanges = false;
        this.btnNewFiletype.Enabled = false;
      }
      else
        this.txtName.ReadOnly = this.txtName.Text.Length > 0;
      this.RefreshExclusions();
      this.EnableControls(true);
      this.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Edits an existing exclusion. The old pattern is captured before the dialog can change the
    /// object, so the old entry can be deleted under its previous key.
    /// </summary>
    private void AddExclusion(FKPattern xExclusion)
    {
      string sOldPattern = xExclusion.Pattern;
      this.frmMain.gbUpdateTargets = false;
      new frmAddExclusion(this.frmMain, xExclusion).ShowDialog();
      // Nothing is saved unless frmMain.gbUpdateTargets is true once the dialog closes.
      if (!this.frmMain.gbUpdateTargets)
        return;
      // Replacing a pattern requests a continuous initial copy, the same as a removal; a blank old
      // pattern gets only a plain invalidation.
      if (sOldPattern.Length > 0)
      {
        this.frmMain.DeleteExclusion(sOldPattern);
        FKSync.InvalidateFileList(Strings.Invalidate_CFPExclusions, NEEDS_INITIAL_COPY.Continuous);
      }
      else
        FKSync.InvalidateFileList(Strings.Invalidate_CFPExclusions);
      this.frmMain.SaveExclusion(xExclusion);
      this.RefreshExclusions();
    }

    private void btnNewExclusion_Click(object sender, EventArgs e)
    {
      FKPattern xExclusion = new FKPattern();
      if (new frmNewExclusion(this.frmMain, xExclusion).ShowDialog(this) != DialogResult.OK)
        return;
      FKSync.InvalidateFileList(Strings.Invalidate_CFPExclusions);
      this.frmMain.SaveExclusion(xExclusion);
      this.RefreshExclusions();
    }

    private void btnEditExclusion_Click(object sender, EventArgs e)
    {
      // The Enabled guard matters because the button is enabled only while a pattern row is
      // selected, which also keeps SelectedIndices[0] valid below.
      if (!this.btnEditExclusion.Enabled)
        return;
      FKPattern tag = (FKPattern) this.ListView1.Items[this.ListView1.SelectedIndices[0]].Tag;
      this.AddExclusion(tag);
    }

    private void btnRemoveExclusion_Click(object sender, EventArgs e)
    {
      if (!this.btnRemoveExclusion.Enabled || MessageBox.Show(this, Strings.PanelExclude_484, Strings.PanelExclude_485, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        return;
      string pattern = ((FKPattern) this.ListView1.Items[this.ListView1.SelectedIndices[0]].Tag).Pattern;
      this.frmMain.DeleteExclusion(pattern);
      FKSync.InvalidateFileList(Strings.Invalidate_CFPExclusions, NEEDS_INITIAL_COPY.Continuous);
      this.RefreshExclusions();
    }

    private void ListView1_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.btnRemoveExclusion.Enabled = this.btnEditExclusion.Enabled = false;
      if (this.ListView1.SelectedIndices.Count == 0)
        return;
      int selectedIndex = this.ListView1.SelectedIndices[0];
      // Only rows tagged with an FKPattern can be edited or removed, and they follow
      // btnNewExclusion, so the permission checks also apply to edit and remove.
      if (this.ListView1.Items[selectedIndex].Tag.GetType() == typeof (FKPattern))
      {
        this.btnRemoveExclusion.Enabled = this.btnNewExclusion.Enabled;
        this.btnEditExclusion.Enabled = this.btnNewExclusion.Enabled;
      }
    }

    private void ListView1_DoubleClick(object sender, EventArgs e)
    {
      MessageBox.Show(this, SettingControls.ItemDescription(this.ListView1.SelectedItems[0]), Strings.PanelExclude_503);
    }

    public void RefreshExclusions()
    {
      // A null exclusion list is treated as fatal: an error is shown and the application is asked
      // to exit.
      if (this.frmMain.GlobalExclusions == null)
      {
        MessageBox.Show(this, "Internal error - no exclusions??", Strings.PanelExclude_487);
        Application.Exit();
      }
      SettingControls.DisplayPatterns(this.frmMain.GlobalExclusions, this.ListView1);
      this.btnRemoveExclusion.Enabled = false;
      this.btnEditExclusion.Enabled = false;
    }

    /// <summary>
    /// Builds the available list. An extension listed in hashIcons is replaced by its hashFileTypes
    /// entry when there is one and skipped when that entry is Assigned; any unassigned
    /// hashFileTypes entries not yet seen are added afterwards. For example, with hashIcons {txt,
    /// doc}, doc assigned and xyz unassigned in hashFileTypes, the list shows txt and xyz.
    /// </summary>
    private void DisplayFileTypes()
    {
      if (!frmCFPPolicy.bGotFileTypes)
        this.LoadFileTypesFromRegistry();
      this.listAllFiletypes.BeginUpdate();
      this.listAllFiletypes.Items.Clear();
      // Extensions already added; this prevents the second loop from listing a type twice.
      List<string> stringList = new List<string>(this.frmMain.hashIcons.Count);
      foreach (DictionaryEntry current in this.frmMain.hashIcons)
      {
        TypeInfo typeInfo = (TypeInfo) current.Value;
        if (this.frmMain.hashFileTypes.ContainsKey(typeInfo.Ext))
        {
          typeInfo = (TypeInfo) this.frmMain.hashFileTypes[typeInfo.Ext];
          if (typeInfo.Assigned)
            continue;
        }
        stringList.Add(typeInfo.Ext);
        this.listAllFiletypes.Items.Add(typeInfo);
      }
      foreach (TypeInfo current in this.frmMain.hashFileTypes.Values)
      {
        if (!current.Assigned && !stringList.Contains(current.Ext))
        {
          stringList.Add(current.Ext);
          this.listAllFiletypes.Items.Add(current);
        }
      }
      this.listAllFiletypes.Sorted = true;
      this.listAllFiletypes.EndUpdate();
    }

    private void DisplayPolicyFiletypes()
    {
      this.listCurrentFiletypes.BeginUpdate();
      this.listCurrentFiletypes.Items.Clear();
      foreach (TypeInfo fileType in this.xPolicyIn.FileTypes)
        this.listCurrentFiletypes.Items.Add(fileType);
      this.listCurrentFiletypes.Sorted = true;
      this.listCurrentFiletypes.EndUpdate();
    }

    /// <summary>
    /// Discards whatever list the policy came with and rebuilds it from hashFileTypes, matching on
    /// PolicyName and not on DisplayName.
    /// </summary>
    private void GetPolicyFiletypes()
    {
      this.xPolicyIn.FileTypes = new List<TypeInfo>();
      foreach (string sExt in this.frmMain.hashFileTypes.Keys)
      {
        TypeInfo typeInfo = (TypeInfo) this.frmMain.hashFileTypes[sExt];
        if (typeInfo.Policy.PolicyName == this.xPolicyIn.PolicyName)
          this.xPolicyIn.FileTypes.Add(typeInfo);
      }
      this.DisplayPolicyFiletypes();
    }

    public void LoadFileTypesFromRegistry()
    {
      List<string> asKeyNames = new List<string>();
      RegistryKey xClassesRoot = Registry.ClassesRoot.OpenSubKey("");
      asKeyNames.AddRange(xClassesRoot.GetSubKeyNames());
      asKeyNames.Sort();
      bool bInExtensions = false;
      // Names starting with '.' are taken as extensions. The loop treats them as one run in the
      // sorted list and stops at the first other name after that run.
      foreach (string sKeyName in asKeyNames)
      {
        if ('.' == sKeyName[0])
        {
          bInExtensions = true;
          TypeInfo typeInfo = new TypeInfo();
          // The dot is dropped and the name lowercased, so ".TXT" becomes "txt". Blank extensions
          // and ones already known in either table are skipped.
          string sExt = sKeyName.Substring(1).ToLower();
          if (sExt.Trim().Length != 0 && !this.frmMain.hashIcons.ContainsKey(sExt) && !this.frmMain.hashFileTypes.ContainsKey(sExt))
          {
            RegistryKey xExtensionKey = xClassesRoot.OpenSubKey(sKeyName);
            typeInfo.Ext = sExt;
            // The default description is the uppercased extension plus a localized word. It is
            // replaced by the default value of the class key that the extension key's default
            // value names. Any exception while reading these keys keeps the default.
            typeInfo.Description = sExt.ToUpper() + " " + FKSync.FKLocalStringSubstitution("!File!");
            try
            {
              string sClassName = (string) xExtensionKey.GetValue("");
              if (sClassName != null && sClassName.Length > 0)
              {
                string s = (string) Registry.ClassesRoot.OpenSubKey(sClassName).GetValue("");
                if (s != null && s.Length > 0)
                  typeInfo.Description = s;
              }
            }
            catch
            {
            }
            this.frmMain.hashIcons.Add(sExt, typeInfo);
          }
        }
        else if (bInExtensions)
          break;
      }
      xClassesRoot.Close();
      frmCFPPolicy.bGotFileTypes = true;
    }

    /// <summary>
    /// Selected items are copied out first because removing items from the list changes
    /// SelectedItems while it is being enumerated. The Enabled guard covers the double-click path.
    /// </summary>
    private void btnAdd_Click(object sender, EventArgs e)
    {
      if (this.listAllFiletypes.SelectedItems.Count < 1 || !this.btnAdd.Enabled)
        return;
      List<TypeInfo> typeInfoList = new List<TypeInfo>();
      foreach (object selectedItem in this.listAllFiletypes.SelectedItems)
        typeInfoList.Add((TypeInfo) selectedItem);
      foreach (TypeInfo item in typeInfoList)
        this.listAllFiletypes.Items.Remove(item);
      this.xPolicyIn.FileTypes.AddRange((IEnumerable<TypeInfo>) typeInfoList);
      this.gbMoreFiles = true;
      this.DisplayPolicyFiletypes();
    }

    private void btnNewFiletype_Click(object sender, EventArgs e)
    {
      if (new frmNewFileType(this.frmMain, this.xPolicyIn).ShowDialog(this) != DialogResult.OK)
        return;
      this.gbMoreFiles = true;
      this.DisplayPolicyFiletypes();
    }

    /// <summary>
    /// Items move back to the available list and out of the policy list. Their Assigned state is
    /// left alone, so OK can find and delete them.
    /// </summary>
    private void btnRemove_Click(object sender, EventArgs e)
    {
      if (this.listCurrentFiletypes.SelectedItems.Count < 1 || !this.btnRemove.Enabled)
        return;
      List<TypeInfo> typeInfoList = new List<TypeInfo>();
      foreach (object selectedItem in this.listCurrentFiletypes.SelectedItems)
        typeInfoList.Add((TypeInfo) selectedItem);
      foreach (TypeInfo typeInfo in typeInfoList)
      {
        this.listAllFiletypes.Items.Add(typeInfo);
        this.xPolicyIn.FileTypes.Remove(typeInfo);
      }
      this.gbLessFiles = true;
      this.DisplayPolicyFiletypes();
    }

    private void listAllFiletypes_DoubleClick(object sender, EventArgs e)
    {
      this.btnAdd_Click(sender, e);
    }

    private void listAllFiletypes_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Selecting on one side clears the other side's selection, which disables that side's button
      // through its own handler, so only one move direction is active at a time.
      this.btnAdd.Enabled = this.listAllFiletypes.SelectedItems.Count > 0 && this.xPolicyIn.FKSource != FKSOURCE.HardCoded;
      if (!this.btnAdd.Enabled)
        return;
      this.listCurrentFiletypes.SelectedItems.Clear();
    }

    private void listCurrentFiletypes_DoubleClick(object sender, EventArgs e)
    {
      this.btnRemove_Click(sender, e);
    }

    private void listCurrentFiletypes_SelectedIndexChanged(object sender, EventArgs e)
    {
      this.btnRemove.Enabled = this.listCurrentFiletypes.SelectedItems.Count > 0 && this.xPolicyIn.FKSource != FKSOURCE.HardCoded;
      if (!this.btnRemove.Enabled)
        return;
      this.listAllFiletypes.SelectedItems.Clear();
    }

    /// <summary>
    /// gbChangedSettings stays false from Load, so the caller sees no change.
    /// </summary>
    private void btnCancel_Click(object sender, EventArgs e)
    {
      this.DialogResult = DialogResult.Cancel;
      this.Close();
    }

    private void btnOK_Click(object sender, EventArgs e)
    {
      string Name = this.txtName.Text.Trim();
      if (Name.Length == 0)
      {
        MessageBox.Show(this, Strings.FKSettings_391, Strings.FKSettings_392, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        this.txtName.Focus();
      }
      else
      {
        // Both retention groups must build successfully before anything is deleted or saved; if
        // either fails, the dialog stays open.
        if (!this.VerSettingControls.BuildSettingFromForm() || !this.ResSettingControls.BuildSettingFromForm())
          return;
        // The old policy is deleted under its previous PolicyName before the new name is taken. A
        // name already used by another policy stops the save first.
        if (this.xPolicyIn.DisplayName.Trim() != Name)
        {
          if (this.frmMain.CheckPolicyName(Name))
          {
            MessageBox.Show(this, Strings.Policy_NameExists, Strings.Policy_NameExists2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            this.txtName.Focus();
            return;
          }
          if (this.xPolicyIn.PolicyName.Trim().Length > 0)
            this.frmMain.DeletePolicy(this.xPolicyIn.PolicyName);
          this.xPolicyIn.PolicyName = Name;
        }
        // Any entry in the available list that is still marked Assigned, such as one moved out by
        // Remove, is deleted as a file type.
        foreach (TypeInfo typeInfo in this.listAllFiletypes.Items)
        {
          if (typeInfo.Assigned)
            this.frmMain.DeleteFileType(typeInfo.Ext);
        }
        foreach (TypeInfo typeInfo in this.listCurrentFiletypes.Items)
        {
          typeInfo.Policy = this.xPolicyIn;
          this.frmMain.SaveFileType(typeInfo);
        }
        // If types were both added and removed, only the continuous invalidation is issued,
        // because gbMoreFiles is checked first.
        if (this.gbMoreFiles)
          FKSync.InvalidateFileList(string.Format(Strings.Invalidate_ChangedCFP, this.xPolicyIn.DisplayName), NEEDS_INITIAL_COPY.Continuous);
        else if (this.gbLessFiles)
          FKSync.InvalidateFileList(string.Format(Strings.Invalidate_ChangedCFP, this.xPolicyIn.DisplayName));
        // File types are saved pointing at xPolicyIn before the policy itself is saved.
        this.frmMain.SavePolicy(this.xPolicyIn);
        this.frmMain.gbChangedSettings = true;
        this.DialogResult = DialogResult.OK;
        this.Close();
      }
    }
  }
}
