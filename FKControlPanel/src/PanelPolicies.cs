/*
 * Shows open-file policies (from FKSync.BuildOFPPolicies) and continuous policies (from
 * frmMain.hashPolicies) in one checkable list, and lets the user create, edit, remove, enable or
 * disable them. It also toggles the remote and removable exclusions and runs a factory reset.
 * Open-file policies are stored as subkeys of FKSync.REGISTRY_OFP_KEY under HKLM by SaveOFPPolicy
 * and DeleteOFPPolicy, while continuous policies go through frmMain.SavePolicy and DeletePolicy.
 * Most changes invalidate the file list, rebuild the list with LoadPolicies and call
 * frmMain.DriverReload. The shared flag gbInitializing silences the check-box handlers whenever
 * the code sets check states itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using EvviRix;

using Microsoft.Win32;

using FKEA_OpenFilePolicy = EvviRix.FKEnterprise.FKEA_OpenFilePolicy;
using Branding = EvviRix.Branding;

namespace FKControlPanel
{
	/// <summary>
	/// Each list item's Tag holds its policy object, and the Tag's type decides whether the
	/// open-file (registry) path or the continuous (frmMain) path is taken.
	/// </summary>
	public class PanelPolicies : FKPanel.FKPanel
	{
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnReset;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.ListView listPolicies;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		private System.Windows.Forms.ColumnHeader columnHeader8;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.Button btnEdit;
		private System.Windows.Forms.Button btnNew;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox chkIncludeRemovable;
		private System.Windows.Forms.CheckBox chkIncludeRemote;

		private frmControlPanel frmMain;
		/// <summary>
		/// While true, ItemCheck and both CheckedChanged handlers return at once, so check states
		/// set by code never prompt the user or write settings.
		/// </summary>
		private bool gbInitializing;
		/// <summary>
		/// Once any view-only warning has been shown in btnEdit_Click, it is not shown again for
		/// this panel; nothing resets it.
		/// </summary>
		private bool gbReadonlyWarning;

		public PanelPolicies(frmControlPanel frmCaller)
		{
			// Starts true so check events raised before PanelPolicies_Load finishes are ignored.
			gbInitializing = true;

			InitializeComponent();

			frmMain = frmCaller;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		/// <summary>
		/// Removes the policy's whole subkey tree, named by PolicyName. Any failure, such as a
		/// missing key, is swallowed, and callers go on to invalidate and reload regardless.
		/// </summary>
		private void DeleteOFPPolicy(FKEA_OpenFilePolicy xOFP)
		{
			RegistryKey xhkFK = null;

			try
			{
				// Opened writable because DeleteSubKeyTree needs it; a null result makes the next
				// line throw into the empty catch.
				xhkFK = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_OFP_KEY, true);
				xhkFK.DeleteSubKeyTree(xOFP.PolicyName);
			}
			catch { }
			finally
			{
				if (xhkFK != null)
					xhkFK.Close();
			}
		}

		/// <summary>
		/// Clears and rebuilds the list: open-file policies first, then the non-removed continuous
		/// policies. Sort then orders all rows.
		/// </summary>
		private void LoadPolicies()
		{
			// Adding checked items can raise ItemCheck, so the handler is muted until the end of
			// the rebuild.
			gbInitializing = true;
			listPolicies.Items.Clear();

			List<FKEA_OpenFilePolicy> xOFPList;

			FKSync.BuildOFPPolicies(out xOFPList, true);

			foreach (FKEA_OpenFilePolicy xOFP in xOFPList)
			{
				String xsType = xOFP.IsCFP ?
					Strings.PanelPolicies_Continuous :
					Strings.PanelPolicies_OpenFile;

				ListViewItem xli = new ListViewItem(new string[] { xOFP.DisplayName, xsType });

				xli.Checked = xOFP.Enabled;
				xli.Tag = xOFP;

				FilePolicy xPolicy = xOFP.Policy;

				// Permanent rows are greyed and carry a cannot-change tooltip; ItemCheck also
				// vetoes toggling them.
				if (xOFP.Permanent)
				{
					xli.ToolTipText = Strings.PanelPolicies_CannotChange;
					xli.BackColor = System.Drawing.Color.Gainsboro;
				}
				else if (xPolicy.Enabled)
					xli.ToolTipText = Strings.PanelPolicies_UncheckToDisable;
				else
					xli.ToolTipText = Strings.PanelPolicies_CheckToEnable;

				listPolicies.Items.Add(xli);
			}

			// frmMain rebuilds its policy table first, so the loop below sees what was just saved.
			frmMain.BuildPolicies();
			frmMain.BuildFileTypes();

			foreach (FilePolicy xPolicy in frmMain.hashPolicies.Values)
			{
				if (xPolicy.VerType == FKTYPE.Removed)
					continue;

				ListViewItem xli = new ListViewItem(new string[] { xPolicy.DisplayName, Strings.PanelPolicies_Continuous });

				xli.Checked = xPolicy.Enabled;
				xli.Tag = xPolicy;

				// A source of Policy is treated like Permanent above: shown greyed and refused in
				// ItemCheck.
				if (xPolicy.FKSource == FKSOURCE.Policy)
				{
					xli.ToolTipText = Strings.PanelPolicies_CannotChange;
					xli.BackColor = System.Drawing.Color.Gainsboro;
				}
				else if (xPolicy.Enabled)
					xli.ToolTipText = Strings.PanelPolicies_UncheckToDisable;
				else
					xli.ToolTipText = Strings.PanelPolicies_CheckToEnable;

				listPolicies.Items.Add(xli);
			}

			listPolicies.Sort();

			// Clearing the list drops the selection, so Edit and Remove stay off until a row is
			// picked again.
			btnEdit.Enabled = false;
			btnRemove.Enabled = false;

			gbInitializing = false;
		}

		/// <summary>
		/// Rewrites the policy's subkey from scratch: it makes sure the parent exists, deletes the
		/// old tree, then writes each field as a string. Errors show a message box and are not
		/// rethrown.
		/// </summary>
		private void SaveOFPPolicy(FKEA_OpenFilePolicy xOFP)
		{
			String xsKey = FKSync.REGISTRY_OFP_KEY;

			RegistryKey xhkFK = null;

			try
			{
				FKEnterprise.CreateCustomSubkey(xsKey, false);
				xhkFK = Registry.LocalMachine.OpenSubKey(xsKey, true);

				try
				{
					// Deleting first means filespecs and exclusions removed in the dialog don't
					// linger. For a new policy the subkey is absent, and the throw is ignored.
					xhkFK.DeleteSubKeyTree(xOFP.PolicyName);
				}
				catch { }

				RegistryKey xhkPolicy = xhkFK.CreateSubKey(xOFP.PolicyName);

				FKLogging.FKLog("Installing OFP Group " + xOFP.PolicyName + " in " + xsKey,
					FKLogging.SEVERITY.Warning,
					FKLogging.CATEGORY.Miscellaneous);

				xhkPolicy.SetValue("Quiescent", xOFP.QuiescentSeconds.ToString());
				xhkPolicy.SetValue("SequenceNumber", xOFP.SequenceNumber.ToString());
				xhkPolicy.SetValue("ScheduledBackup", xOFP.ScheduledBackup.ToString());
				xhkPolicy.SetValue("Enabled", xOFP.Enabled.ToString());
				xhkPolicy.SetValue("IsCFP", xOFP.IsCFP.ToString());
				xhkPolicy.SetValue("Source", xOFP.Source.ToString());
				// Four fields joined by commas. For example, Days, 30, Days, 15 give
				// "Days,30,Days,15", the same form btnNew_Click passes to FilePolicy.
				xhkPolicy.SetValue("Policy", xOFP.VerType + "," + xOFP.VerValue + "," +
					xOFP.ResType + "," + xOFP.ResValue);
				xhkPolicy.SetValue("PreviousSequenceNumber", xOFP.PreviousSequenceNumber.ToString());
				xhkPolicy.SetValue("LastChange", FKSQLite.DateTimeString(xOFP.LastChange));

				// Each pattern becomes a value name with data "<int> = <enum name>"; two filespecs
				// with the same pattern text end up as one value.
				RegistryKey xhkFilespecs = xhkPolicy.CreateSubKey("Filespecs");

				foreach (FKPattern xPattern in xOFP.FileSpecs)
				{
					Int32 xiType = (Int32)xPattern.PatternType;
					String xsPattern = xPattern.Pattern;

					xhkFilespecs.SetValue(xsPattern, xiType.ToString() + " = " + xPattern.PatternType.ToString());
				}

				xhkFilespecs.Close();

				RegistryKey xhkExclusions = xhkPolicy.CreateSubKey("Exclusions");

				foreach (FKPattern xExclusion in xOFP.Exclusions)
				{
					// Exclusions whose source is Default are not written back to the
					// registry.
					if (xExclusion.Source == FKSOURCE.Default)
						continue;

					Int32 xiType = (Int32)xExclusion.PatternType;
					String xsExclusion = xExclusion.Pattern;

					xhkExclusions.SetValue(xsExclusion, xiType.ToString() + " = " + xExclusion.PatternType.ToString());
				}

				xhkExclusions.Close();

				xhkPolicy.Close();
			}
			catch (Exception xEx)
			{
				// The finally block below still closes the parent key after this return.
				MessageBox.Show(this, "Failed to write registry entries: " + xEx.Message);
				return;
			}
			finally
			{
				if (xhkFK != null)
					xhkFK.Close(); xhkFK = null;
			}
		}
		/// <summary>
		/// The Include check boxes are wired to the Exclude-named handlers, which store the inverse
		/// of the box. The two designer items put in listPolicies are cleared by LoadPolicies.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelPolicies));
			this.label1 = new System.Windows.Forms.Label();
			this.btnReset = new System.Windows.Forms.Button();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.btnRemove = new System.Windows.Forms.Button();
			this.btnEdit = new System.Windows.Forms.Button();
			this.btnNew = new System.Windows.Forms.Button();
			this.listPolicies = new System.Windows.Forms.ListView();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.chkIncludeRemovable = new System.Windows.Forms.CheckBox();
			this.chkIncludeRemote = new System.Windows.Forms.CheckBox();
			this.groupBox2.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// labPanelTitle
			// 
			resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// btnReset
			// 
			resources.ApplyResources(this.btnReset, "btnReset");
			this.btnReset.Name = "btnReset";
			this.btnReset.UseVisualStyleBackColor = true;
			this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.btnRemove);
			this.groupBox2.Controls.Add(this.btnEdit);
			this.groupBox2.Controls.Add(this.btnNew);
			this.groupBox2.Controls.Add(this.listPolicies);
			resources.ApplyResources(this.groupBox2, "groupBox2");
			this.groupBox2.Name = "groupBox2";
			this.helpProvider1.SetShowHelp(this.groupBox2, ((bool)(resources.GetObject("groupBox2.ShowHelp"))));
			this.groupBox2.TabStop = false;
			// 
			// btnRemove
			// 
			resources.ApplyResources(this.btnRemove, "btnRemove");
			this.btnRemove.Name = "btnRemove";
			this.helpProvider1.SetShowHelp(this.btnRemove, ((bool)(resources.GetObject("btnRemove.ShowHelp"))));
			this.btnRemove.UseVisualStyleBackColor = true;
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// btnEdit
			// 
			resources.ApplyResources(this.btnEdit, "btnEdit");
			this.btnEdit.Name = "btnEdit";
			this.helpProvider1.SetShowHelp(this.btnEdit, ((bool)(resources.GetObject("btnEdit.ShowHelp"))));
			this.btnEdit.UseVisualStyleBackColor = true;
			this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
			// 
			// btnNew
			// 
			resources.ApplyResources(this.btnNew, "btnNew");
			this.btnNew.Name = "btnNew";
			this.helpProvider1.SetShowHelp(this.btnNew, ((bool)(resources.GetObject("btnNew.ShowHelp"))));
			this.btnNew.UseVisualStyleBackColor = true;
			this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
			// 
			// listPolicies
			// 
			resources.ApplyResources(this.listPolicies, "listPolicies");
			this.listPolicies.CheckBoxes = true;
			this.listPolicies.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader6,
            this.columnHeader8});
			this.listPolicies.FullRowSelect = true;
			this.listPolicies.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listPolicies.Items"))),
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("listPolicies.Items1")))});
			this.listPolicies.MultiSelect = false;
			this.listPolicies.Name = "listPolicies";
			this.helpProvider1.SetShowHelp(this.listPolicies, ((bool)(resources.GetObject("listPolicies.ShowHelp"))));
			this.listPolicies.Sorting = System.Windows.Forms.SortOrder.Ascending;
			this.listPolicies.UseCompatibleStateImageBehavior = false;
			this.listPolicies.View = System.Windows.Forms.View.Details;
			this.listPolicies.SelectedIndexChanged += new System.EventHandler(this.listPolicies_SelectedIndexChanged);
			this.listPolicies.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.listPolicies_ItemCheck);
			// 
			// columnHeader6
			// 
			resources.ApplyResources(this.columnHeader6, "columnHeader6");
			// 
			// columnHeader8
			// 
			resources.ApplyResources(this.columnHeader8, "columnHeader8");
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.chkIncludeRemovable);
			this.groupBox1.Controls.Add(this.chkIncludeRemote);
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.Name = "groupBox1";
			this.helpProvider1.SetShowHelp(this.groupBox1, ((bool)(resources.GetObject("groupBox1.ShowHelp"))));
			this.groupBox1.TabStop = false;
			// 
			// chkIncludeRemovable
			// 
			resources.ApplyResources(this.chkIncludeRemovable, "chkIncludeRemovable");
			this.chkIncludeRemovable.Name = "chkIncludeRemovable";
			this.helpProvider1.SetShowHelp(this.chkIncludeRemovable, ((bool)(resources.GetObject("chkIncludeRemovable.ShowHelp"))));
			this.chkIncludeRemovable.UseVisualStyleBackColor = true;
			this.chkIncludeRemovable.CheckedChanged += new System.EventHandler(this.chkExcludeRemovable_CheckedChanged);
			// 
			// chkIncludeRemote
			// 
			resources.ApplyResources(this.chkIncludeRemote, "chkIncludeRemote");
			this.chkIncludeRemote.Name = "chkIncludeRemote";
			this.helpProvider1.SetShowHelp(this.chkIncludeRemote, ((bool)(resources.GetObject("chkIncludeRemote.ShowHelp"))));
			this.chkIncludeRemote.UseVisualStyleBackColor = true;
			this.chkIncludeRemote.CheckedChanged += new System.EventHandler(this.chkExcludeRemote_CheckedChanged);
			// 
			// PanelPolicies
			// 
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.btnReset);
			this.Controls.Add(this.label1);
			this.Name = "PanelPolicies";
			this.Load += new System.EventHandler(this.PanelPolicies_Load);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.btnReset, 0);
			this.Controls.SetChildIndex(this.groupBox2, 0);
			this.Controls.SetChildIndex(this.labPanelTitle, 0);
			this.Controls.SetChildIndex(this.groupBox1, 0);
			this.groupBox2.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);

		}

		/// <summary>
		/// An open-file policy is edited on a Clone, so the tagged object is untouched unless the
		/// copy is saved. A continuous policy is handed to frmCFPPolicy directly.
		/// frmMain.gbChangedSettings, read after the dialog, decides whether anything is saved or
		/// reloaded.
		/// </summary>
		private void btnEdit_Click(object sender, EventArgs e)
		{
			if (listPolicies.SelectedItems.Count != 1)
				return;

			ListViewItem xListItem = listPolicies.SelectedItems[0];
			Object xTag = xListItem.Tag;

			if (xTag is FKEA_OpenFilePolicy)
			{
				FKEA_OpenFilePolicy xOrigOFP = (FKEA_OpenFilePolicy)xTag;

				// Permanent wins over IsCFP. After either warning the dialog still opens.
				if (!gbReadonlyWarning &&
					xOrigOFP.Permanent)
				{
					gbReadonlyWarning = true;

					MessageBox.Show(this,
						String.Format(Strings.PanelPolicies_ViewOnly, Branding.PolicyServerProductName),
						Strings.PanelPolicies_ViewOnly2,
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);
				}
				else if (!gbReadonlyWarning &&
					xOrigOFP.IsCFP)
				{
					gbReadonlyWarning = true;

					MessageBox.Show(this,
						Strings.PanelPolicies_ViewCFP,
						Strings.PanelPolicies_ViewOnly2,
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);
				}

				// ***** OPENFILEPOLICY (OFP) ***** //
				FKEA_OpenFilePolicy xModOFP = (FKEA_OpenFilePolicy)xOrigOFP.Clone();

				frmOFPPolicy frmOFP = new frmOFPPolicy(frmMain, xModOFP);
				frmOFP.ShowDialog();

				if (!frmMain.gbChangedSettings)
					return;

				// A changed sequence number keeps the old one. For example, 4 becoming 5 stores
				// PreviousSequenceNumber 4 and stamps LastChange now.
				if (xModOFP.SequenceNumber != xOrigOFP.SequenceNumber)
				{
					xModOFP.PreviousSequenceNumber = xOrigOFP.SequenceNumber;
					xModOFP.LastChange = DateTime.Now;
				}

				SaveOFPPolicy(xModOFP);
			}
			else if (xTag is FilePolicy)
			{
				FilePolicy xPolicy = (FilePolicy)xTag;

				if (!gbReadonlyWarning &&
					xPolicy.FKSource == FKSOURCE.Policy)
				{
					gbReadonlyWarning = true;

					MessageBox.Show(this,
						String.Format(Strings.PanelPolicies_ViewOnly, Branding.PolicyServerProductName),
						Strings.PanelPolicies_ViewOnly2,
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);
				}

				// ***** CONTINUOUSFILEPOLICY (CFP) ***** //
				frmCFPPolicy frmCFP = new frmCFPPolicy(frmMain, xPolicy);
				// This path saves nothing itself; it only checks the flag before reloading.
				frmCFP.ShowDialog(this);

				if (!frmMain.gbChangedSettings)
					return;
			}
			else
				throw new Exception("INTERNAL ERROR - could not resolve item: " + xTag.GetType().ToString());

			LoadPolicies();
			frmMain.DriverReload();
		}

		/// <summary>
		/// The chooser's result picks the kind: OK makes a continuous policy, Yes an open-file
		/// policy, Cancel does nothing, and any other result throws.
		/// </summary>
		private void btnNew_Click(object sender, EventArgs e)
		{
			frmNewPolicy frmNew = new frmNewPolicy(frmMain);

			DialogResult dlgChoice = frmNew.ShowDialog(this);

			// Cleared after the chooser, so only the following policy dialog can set it.
			frmMain.gbChangedSettings = false;

			switch (dlgChoice)
			{
				case DialogResult.Cancel:
					return;

				case DialogResult.OK:
					// A new continuous policy has an empty name, Custom source, and a five-field
					// policy string, one field more than the open-file default below.
					FilePolicy xPolicy = new FilePolicy("", FKSOURCE.Custom, "Days,30,Days,15,True");

					frmCFPPolicy frmCFP = new frmCFPPolicy(frmMain, xPolicy);
					frmCFP.ShowDialog(this);

					break;

				case DialogResult.Yes:
					FKEA_OpenFilePolicy xOFP = new FKEA_OpenFilePolicy();

					xOFP.Policy = new FilePolicy("", FKSOURCE.Custom, "Days,30,Days,15");
					xOFP.Source = FKSOURCE.Custom;

					frmOFPPolicy frmOFP = new frmOFPPolicy(frmMain, xOFP);
					dlgChoice = frmOFP.ShowDialog(this);

					// Only an OK from the open-file dialog invalidates the file list (FILES) and
					// then writes the registry.
					if (dlgChoice == DialogResult.OK)
					{
						FKSync.InvalidateFileList(String.Format(Strings.Invalidate_ChangedOFP, xOFP.DisplayName),
							EvviRix.NEEDS_INITIAL_COPY.FILES); // Files ; Keep.

						SaveOFPPolicy(xOFP);
					}

					break;

				default:
					throw new Exception("Unknown result from frmNewPolicy");
			}

			// No reload unless one of the dialogs set gbChangedSettings.
			if (!frmMain.gbChangedSettings)
				return;

			LoadPolicies();
			frmMain.DriverReload();
		}

		/// <summary>
		/// Returns while the button is disabled; SelectedIndexChanged enables it only for Custom
		/// policies outside Lite.
		/// </summary>
		private void btnRemove_Click(object sender, EventArgs e)
		{
			if (!btnRemove.Enabled)
				return;

			if (listPolicies.SelectedItems.Count != 1)
				return;

			DialogResult dlgChoice = MessageBox.Show(this,
				Strings.PanelPolicies_651,
				Strings.PanelPolicies_652,
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Question);

			if (dlgChoice != DialogResult.OK)
				return;

			ListViewItem xListItem = listPolicies.SelectedItems[0];
			Object xTag = xListItem.Tag;

			if (xTag is FKEA_OpenFilePolicy)
			{
				FKEA_OpenFilePolicy xOFP = (FKEA_OpenFilePolicy)xTag;

				// Each branch deletes through its own store, then invalidates the file list with a
				// message naming the policy.
				DeleteOFPPolicy(xOFP);
				FKSync.InvalidateFileList(String.Format(Strings.Invalidate_DeletedOFP, xOFP.DisplayName));
			}
			else if (xTag is FilePolicy)
			{
				FilePolicy xPolicy = (FilePolicy)xTag;

				frmMain.DeletePolicy(xPolicy.PolicyName);
				FKSync.InvalidateFileList(String.Format(Strings.Invalidate_DeletedFPP, xPolicy.PolicyName));
			}
			else
				throw new Exception("INTERNAL ERROR - could not resolve item: " + xTag.GetType().ToString());

			LoadPolicies();
			frmMain.DriverReload();
		}

		/// <summary>
		/// Handles chkIncludeRemote; exclusion is the inverse of the box.
		/// </summary>
		private void chkExcludeRemote_CheckedChanged(object sender, EventArgs e)
		{
			if (gbInitializing)
				return;

			bool xbExcludeRemote = !chkIncludeRemote.Checked;

			String xsQuestion;

			if (xbExcludeRemote)
				xsQuestion = Strings.PanelPolicies_AskDisableRemote;
			else
				xsQuestion = Strings.PanelPolicies_AskEnableRemote;

			DialogResult dlgChoice = MessageBox.Show(this,
				xsQuestion,
				Strings.PanelPolicies_AskEnable2,
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Question);

			// On cancel, the box is set back to its old state: unchecking gives exclude true, and
			// Checked = true restores it. The flag stops this from re-entering the handler.
			if (dlgChoice != DialogResult.OK)
			{
				gbInitializing = true;
				chkIncludeRemote.Checked = xbExcludeRemote;
				gbInitializing = false;

				return;
			}

			try
			{
				// If the write fails, frmMain's flag is not updated and the box keeps its new
				// state.
				RegistryKey xhkParms = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);

				xhkParms.SetValue("ExcludeRemote", xbExcludeRemote ? "1" : "0");
				xhkParms.Close();
			}
			catch (Exception xEx)
			{
				MessageBox.Show(this, "Failed to save exclusion settings: " + xEx.Message);
				return;
			}

			frmMain.gbExcludeRemote = xbExcludeRemote;
			frmMain.DriverReload();
		}

		/// <summary>
		/// Same pattern as the remote handler, for chkIncludeRemovable, followed by invalidation.
		/// </summary>
		private void chkExcludeRemovable_CheckedChanged(object sender, EventArgs e)
		{
			if (gbInitializing)
				return;

			Boolean xbExcludeRemovable = !chkIncludeRemovable.Checked;

			String xsQuestion;

			if (xbExcludeRemovable)
				xsQuestion = Strings.PanelPolicies_AskDisableRemovable;
			else
				xsQuestion = Strings.PanelPolicies_AskEnableRemovable;

			DialogResult dlgChoice = MessageBox.Show(this,
				xsQuestion,
				Strings.PanelPolicies_AskEnable2,
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Question);

			if (dlgChoice != DialogResult.OK)
			{
				gbInitializing = true;
				chkIncludeRemovable.Checked = xbExcludeRemovable;
				gbInitializing = false;

				return;
			}

			try
			{
				RegistryKey xhkParms = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);

				xhkParms.SetValue("ExcludeRemovable", xbExcludeRemovable ? "1" : "0");
				xhkParms.Close();
			}
			catch (Exception xEx)
			{
				MessageBox.Show(this, "Failed to save exclusion settings: " + xEx.Message);
				return;
			}

			frmMain.gbExcludeRemovable = xbExcludeRemovable;
			frmMain.DriverReload();

			// Excluding invalidates plainly; including asks for content and then files.
			if (xbExcludeRemovable)
				FKSync.InvalidateFileList(Strings.PanelPolicies_DisabledRemovable);
			else
				FKSync.InvalidateFileList(Strings.PanelPolicies_EnabledRemovable,
					EvviRix.NEEDS_INITIAL_COPY.CONTENT_THEN_FILES); // Immediate Content then Files.
		}

		/// <summary>
		/// Runs before the check changes; assigning e.NewValue vetoes or alters the change.
		/// </summary>
		private void listPolicies_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (gbInitializing)
				return;

			if (e.Index < 0 || e.Index >= listPolicies.Items.Count)
				return;

			ListViewItem xListItem = (ListViewItem)listPolicies.Items[e.Index];

			if (xListItem == null)
				return;

			Object xTag = xListItem.Tag;

			if (xTag is FKEA_OpenFilePolicy)
			{
				FKEA_OpenFilePolicy xOFP = (FKEA_OpenFilePolicy)xTag;

				// Casting 1 or 0 gives Checked or Unchecked. The current state must match the
				// stored Enabled and the new state must differ, or it throws.
				CheckState xCheckState = (CheckState)(xOFP.Enabled ? 1 : 0);

				if (e.CurrentValue != xCheckState ||
					e.NewValue == e.CurrentValue)
					throw new Exception("INTERNAL ERROR - sanity check 1 failed in PanelPolicies.");

				if (xOFP.Permanent)
				{
					// Resetting NewValue cancels the toggle before the message is shown.
					e.NewValue = xCheckState;

					MessageBox.Show(this,
						Strings.PanelPolicies_CannotChange,
						Strings.PanelPolicies_CannotChange2,
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);

					return;
				}
			}
			else if (xTag is FilePolicy)
			{
				FilePolicy xPolicy = (FilePolicy)xTag;

				CheckState xCheckState = (CheckState)(xPolicy.Enabled ? 1 : 0);

				if (e.CurrentValue != xCheckState ||
					e.NewValue == e.CurrentValue)
					throw new Exception("INTERNAL ERROR - sanity check 2 failed in PanelPolicies.");

				if (xPolicy.FKSource == FKSOURCE.Policy)
				{
					e.NewValue = xCheckState;

					MessageBox.Show(this,
						Strings.PanelPolicies_CannotChange,
						Strings.PanelPolicies_CannotChange2,
						MessageBoxButtons.OK,
						MessageBoxIcon.Exclamation);

					return;
				}
			}
			else
				throw new Exception("INTERNAL ERROR - could not resolve item: " + xTag.GetType().ToString());

			// ***** VALID CHANGE, ASK USER FOR CONFIRMATION ***** //
			String xsQuestion;

			if (e.NewValue == CheckState.Checked)
				xsQuestion = String.Format(Strings.PanelPolicies_AskEnable, xListItem.Text);
			else
				xsQuestion = String.Format(Strings.PanelPolicies_AskDisable, xListItem.Text);

			DialogResult dlgChoice = MessageBox.Show(this,
				xsQuestion,
				Strings.PanelPolicies_AskEnable2,
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Question);

			if (dlgChoice != DialogResult.OK)
			{
				// Setting NewValue back to CurrentValue cancels the toggle.
				e.NewValue = e.CurrentValue;
				return;
			}

			// The tagged object is updated in place and saved. There is no LoadPolicies here, so
			// the row and its Tag stay consistent without a rebuild.
			if (xTag is FKEA_OpenFilePolicy)
			{
				FKEA_OpenFilePolicy xOFP = (FKEA_OpenFilePolicy)xTag;

				xOFP.Enabled = (e.NewValue == CheckState.Checked);

				if (xOFP.Enabled)
				{
					// Enabling requests FILES while disabling invalidates plainly; the registry
					// write comes after.
					FKSync.InvalidateFileList(String.Format(Strings.Invalidate_ChangedOFP, xOFP.DisplayName),
						EvviRix.NEEDS_INITIAL_COPY.FILES); // Files ; Keep.
				}
				else
					FKSync.InvalidateFileList(String.Format(Strings.Invalidate_ChangedOFP, xOFP.DisplayName));

				SaveOFPPolicy(xOFP);
			}
			else if (xTag is FilePolicy)
			{
				FilePolicy xPolicy = (FilePolicy)xTag;

				xPolicy.Enabled = (e.NewValue == CheckState.Checked);

				if (xPolicy.Enabled)
				{
					// Enabling a continuous policy requests CONTENT only.
					FKSync.InvalidateFileList(String.Format(Strings.Invalidate_ChangedCFP, xPolicy.DisplayName),
						EvviRix.NEEDS_INITIAL_COPY.CONTENT); // Content Only.
				}
				else
					FKSync.InvalidateFileList(String.Format(Strings.Invalidate_ChangedCFP, xPolicy.DisplayName));

				frmMain.SavePolicy(xPolicy);
			}

			frmMain.DriverReload();
		}

		/// <summary>
		/// After the reset, the boxes are resynced from frmMain's flags under gbInitializing so no
		/// prompts appear; then the driver reloads and frmMain.Restart runs.
		/// </summary>
		private void btnReset_Click(object sender, EventArgs e)
		{
			DialogResult xdlgResult = MessageBox.Show(this,
				String.Format(Strings.PanelPolicies_ConfirmReset, Branding.ShortProductName),
				Strings.PanelPolicies_ConfirmReset2,
				MessageBoxButtons.OKCancel,
				MessageBoxIcon.Question);

			if (xdlgResult != System.Windows.Forms.DialogResult.OK)
				return;

			FKSync.FactoryReset();

			gbInitializing = true;
			chkIncludeRemovable.Checked = !frmMain.gbExcludeRemovable;
			chkIncludeRemote.Checked = !frmMain.gbExcludeRemote;
			gbInitializing = false;

			frmMain.DriverReload();

			MessageBox.Show(this,
				Strings.PanelLicenses_Closing,
				Strings.PanelLicenses_Closing2);

			frmMain.Restart();
		}

		/// <summary>
		/// Edit is enabled for any selection. Remove needs a non-Lite build and a Custom source;
		/// for an open-file row that is its Policy's FKSource. Tag types are compared exactly, so
		/// any other type throws.
		/// </summary>
		private void listPolicies_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (listPolicies.SelectedItems.Count == 0)
			{
				btnRemove.Enabled = false;
				btnEdit.Enabled = false;

				return;
			}

			btnEdit.Enabled = true;

			if (frmMain.gbIsFKLite)
			{
				btnRemove.Enabled = false;
				return;
			}

			ListViewItem xListItem = listPolicies.SelectedItems[0];
			Object xTag = xListItem.Tag;

			FilePolicy xPolicy;

			if (xTag.GetType() == typeof(FKEA_OpenFilePolicy))
			{
				FKEA_OpenFilePolicy xOFP = (FKEA_OpenFilePolicy)xTag;

				xPolicy = xOFP.Policy;
			}
			else if (xTag.GetType() == typeof(FilePolicy))
				xPolicy = (FilePolicy)xTag;
			else
				throw new Exception("INTERNAL ERROR - could not resolve item: " + xTag.GetType().ToString());

			btnRemove.Enabled = (xPolicy.FKSource == FKSOURCE.Custom);
		}

		/// <summary>
		/// Pro enables New and Remove, while a server cleanup node, Lite, or a policy disallowing
		/// "fileprotectionpolicy" disables them; otherwise the designer state stays. LoadPolicies
		/// then turns Remove off until a row is selected.
		/// </summary>
		private void PanelPolicies_Load(object sender, EventArgs e)
		{
			#region Button Security Policy Checking
			// To prevent creation of policies if no policy server node, or policies are disabled.

			if (frmMain.gbIsFKPro)
			{
				btnNew.Enabled = true;
				btnRemove.Enabled = true;
			}
			else if (frmMain.gbIsServerCleanupNode ||
				frmMain.gbIsFKLite ||
				!FKEnterprise.PolicyAllowsChanges("fileprotectionpolicy"))
			{
				btnNew.Enabled = false;
				btnRemove.Enabled = false;
			}

			// Reset is offered only when enterprise mode is off and the build isn't Lite.
			btnReset.Enabled = (!EvviRix.FKEnterprise.gbEnterpriseEnabled && !frmMain.gbIsFKLite);
			#endregion Button Security Policy Checking

			LoadPolicies();

			// LoadPolicies leaves the flag false, so it is raised again before the boxes are set
			// below.
			gbInitializing = true;

			if (frmMain.gbIsFKPro)
			{
				chkIncludeRemote.Enabled = true;
				chkIncludeRemovable.Enabled = true;
			}
			else if (frmMain.gbIsFKLite)
			{
				chkIncludeRemote.Enabled = false;
				chkIncludeRemovable.Enabled = false;
			}
			else
			{
				Boolean xbChangesOK = FKEnterprise.PolicyAllowsChanges("fileprotectionpolicy");

				chkIncludeRemote.Enabled = xbChangesOK;
				chkIncludeRemovable.Enabled = xbChangesOK;
			}

			chkIncludeRemovable.Checked = !frmMain.gbExcludeRemovable;
			chkIncludeRemote.Checked = !frmMain.gbExcludeRemote;

			gbInitializing = false;
		}
	}
}
