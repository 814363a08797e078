/*
 * Shows one open-file policy for editing and writes the accepted changes back into the same policy
 * object. The constructor copies the name, enabled flag, inclusion and exclusion pattern lists and
 * two retention settings into the controls. Each pattern list is held in its ListView's Tag, and
 * the add, edit and remove handlers change that list and redraw both views. Each change also sets
 * gbMoreFiles or gbLessFiles. On OK the input is validated, the old registry subkey is dropped
 * after a rename, and the values are stored. FKSync is then asked to rebuild its file list when a
 * flag was set.
 */
using EvviRix;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace FKControlPanel
{
	public class frmOFPPolicy : Form
	{
		/// <summary>
		/// Calling form, used as shared state: gbIsFKPro picks read-only mode, gbUpdateTargets
		/// reports whether frmAddExclusion was accepted, gbChangedSettings reports a save, and
		/// CheckPolicyName finds duplicate names.
		/// </summary>
		private frmControlPanel frmMain;

		/// <summary>
		/// The caller's policy object itself. Inclusion edits and SequenceNumber increments land on
		/// it as they happen, before OK is pressed.
		/// </summary>
		private FKEnterprise.FKEA_OpenFilePolicy xPolicy;

		/// <summary>
		/// Binds the versions group's radio buttons, numbers and time unit to xPolicy.Policy
		/// (bIsVer: true).
		/// </summary>
		private SettingControls VerSettingControls;

		/// <summary>
		/// Same binding as VerSettingControls, for the deleted-files group (bIsVer: false), sharing
		/// the same xPolicy.Policy.
		/// </summary>
		private SettingControls ResSettingControls;

		/// <summary>
		/// Set by any change that can widen the set of files the policy covers. btnOK_Click turns
		/// it into a rescan that also requests an initial copy.
		/// </summary>
		private bool gbMoreFiles;

		/// <summary>
		/// Set by changes that can only narrow the file set. On OK it gives a rescan without an
		/// initial copy, unless gbMoreFiles is also set.
		/// </summary>
		private bool gbLessFiles;

		private IContainer components;

		private TextBox txtName;

		private Label label7;

		private GroupBox groupVersions;

		private Label label4;

		private ComboBox cmbVerTime;

		private NumericUpDown numVerTime;

		private RadioButton radVerTime;

		private NumericUpDown numVerKeep;

		private RadioButton radVerKeep;

		private RadioButton radVerAll;

		private GroupBox groupDeleted;

		private Label label5;

		private ComboBox cmbResTime;

		private NumericUpDown numResTime;

		private RadioButton radResTime;

		private NumericUpDown numResKeep;

		private RadioButton radResKeep;

		private RadioButton radResAll;

		private Button btnCancel;

		private Button btnOK;

		private CheckBox chkDisabled;

		private GroupBox groupName;

		private Button btnEditExclude;

		private Button btnAddExclude;

		private Button btnRemoveExclude;

		private Button btnEditInclude;

		private Button btnAddInclude;

		private Button btnRemoveInclude;

		private ListView listInclude;

		private ColumnHeader columnHeader5;

		private ColumnHeader columnHeader6;

		private ColumnHeader columnHeader7;

		private ColumnHeader columnHeader8;

		private Label label3;

		private Label label6;

		private ListView listExclude;

		private ColumnHeader columnHeader1;

		private ColumnHeader columnHeader2;

		private ColumnHeader columnHeader3;

		private ColumnHeader columnHeader4;

		private HelpProvider helpProvider1;

		private TabControl tabControl1;

		private TabPage tabPage1;

		private TabPage tabPage2;

		private TabPage tabPage3;

		public frmOFPPolicy(frmControlPanel frmCaller, FKEnterprise.FKEA_OpenFilePolicy xPolicyIn)
		{
			InitializeComponent();
			helpProvider1.HelpNamespace = FKEnterprise.GetAgentHelp();
			frmMain = frmCaller;
			base.Icon = Branding.Logo;
			xPolicy = xPolicyIn;
			// Cleared here and set again only by a successful OK, so the caller can tell a saved
			// dialog from a cancelled one.
			frmMain.gbChangedSettings = false;
			txtName.Text = xPolicy.DisplayName.Trim();
			// A policy that arrives with a name keeps it; the name can only be typed in when the
			// policy has none yet.
			txtName.ReadOnly = txtName.Text.Length > 0;
			chkDisabled.Checked = !xPolicy.Enabled;
			// The include list's Tag is the policy's own FileSpecs list, so adding, editing and
			// removing inclusions change xPolicy directly; btnOK_Click checks xPolicy.FileSpecs
			// for that reason.
			listInclude.Tag = xPolicy.FileSpecs;
			// A new list of the non-CFP exclusions, so adding or removing exclusions does not
			// reach xPolicy.Exclusions until OK.
			System.Collections.Generic.List<FKPattern> list = new System.Collections.Generic.List<FKPattern>();
			// Exclusions from the CFP source are kept out of the editable copy; btnOK_Click puts
			// them back when saving.
			foreach (FKPattern exclusion in xPolicy.Exclusions)
			{
				if (exclusion.Source != FKSOURCE.CFP)
				{
					list.Add(exclusion);
				}
			}
			listExclude.Tag = list;
			LoadInclusionsAndExclusions();
			// Each SettingControls reads xPolicy.Policy and DisplayGroup fills its group's
			// controls from it. BuildSettingFromForm later writes the controls back.
			VerSettingControls = new SettingControls(radVerAll, radVerKeep, radVerTime, numVerKeep, numVerTime, cmbVerTime, xPolicy.Policy, bIsVer: true);
			ResSettingControls = new SettingControls(radResAll, radResKeep, radResTime, numResKeep, numResTime, cmbResTime, xPolicy.Policy, bIsVer: false);
			VerSettingControls.DisplayGroup();
			ResSettingControls.DisplayGroup();
			// Permanent policies without gbIsFKPro, and CFP policies, open view-only: every edit
			// button and OK are disabled.
			if (xPolicy.Permanent && !frmMain.gbIsFKPro || xPolicy.IsCFP)
			{
				btnAddInclude.Enabled = false;
				btnAddExclude.Enabled = false;
				btnEditExclude.Enabled = false;
				btnEditInclude.Enabled = false;
				btnRemoveExclude.Enabled = false;
				btnRemoveInclude.Enabled = false;
				btnOK.Enabled = false;
				chkDisabled.Enabled = false;
			}
		}

		/// <summary>
		/// Checks run in order: empty name, no inclusions, then both retention groups. The
		/// &amp;&amp; means the deleted-files group is not built if the versions group fails.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			// Stays null if OpenSubKey throws, so the finally block only closes a key that was
			// actually opened.
			RegistryKey registryKey = null;
			// Trimming makes a name of only spaces count as empty, so it is caught by the first
			// check.
			string sName = txtName.Text.Trim();
			if (sName.Length == 0)
			{
				MessageBox.Show(this, Strings.FKSettings_391, Strings.FKSettings_392);
				txtName.Focus();
			}
			else if (xPolicy.FileSpecs.Count == 0)
			{
				MessageBox.Show(this, Strings.NoOFPFilespecs, Strings.NoOFPFilespecs2);
				listInclude.Focus();
			}
			else if (VerSettingControls.BuildSettingFromForm() && ResSettingControls.BuildSettingFromForm())
			{
				// The duplicate-name check and the removal of the old registry entry happen only
				// when the name has changed.
				if (xPolicy.DisplayName != sName)
				{
					if (frmMain.CheckPolicyName(sName))
					{
						MessageBox.Show(this, Strings.Policy_NameExists, Strings.Policy_NameExists2, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						txtName.Focus();
						return;
					}
					// This must run before PolicyName is overwritten below, because it deletes the
					// subkey under the old name. Any failure, such as a missing key, is ignored so
					// the save still goes ahead.
					if (xPolicy.PolicyName.Length > 0)
					{
						try
						{
							registryKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_OFP_KEY, writable: true);
							registryKey.DeleteSubKeyTree(xPolicy.PolicyName);
						}
						catch
						{
						}
						finally
						{
							registryKey?.Close();
						}
					}
				}
				// The change check compares with DisplayName, but the subkey deleted above is
				// named by PolicyName. An unchanged name still reassigns PolicyName here.
				xPolicy.PolicyName = sName;
				xPolicy.Enabled = !chkDisabled.Checked;
				System.Collections.Generic.List<FKPattern> list = new System.Collections.Generic.List<FKPattern>();
				// CFP exclusions come first, followed by the user's list, so entries hidden by the
				// constructor are not lost.
				foreach (FKPattern exclusion in xPolicy.Exclusions)
				{
					if (exclusion.Source == FKSOURCE.CFP)
					{
						list.Add(exclusion);
					}
				}
				// The CFP filter above has to read the old Exclusions before this assignment
				// replaces them. For example, two CFP entries and three edited entries give a list
				// of five, with the CFP entries first.
				xPolicy.Exclusions = list;
				System.Collections.Generic.List<FKPattern> exclusions = (System.Collections.Generic.List<FKPattern>)listExclude.Tag;
				xPolicy.Exclusions.AddRange(exclusions);
				// If both flags are set, the "more files" rescan with an initial copy takes
				// priority.
				if (gbMoreFiles)
				{
					FKSync.InvalidateFileList(string.Format(Strings.Invalidate_ChangedOFP, xPolicy.DisplayName), NEEDS_INITIAL_COPY.YES_ASAP);
				}
				else if (gbLessFiles)
				{
					FKSync.InvalidateFileList(string.Format(Strings.Invalidate_ChangedOFP, xPolicy.DisplayName));
				}
				// Set just before closing with OK, which is how frmMain learns that the policy
				// needs saving.
				frmMain.gbChangedSettings = true;
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		/// <summary>
		/// Used for both the include and the exclude list; the ListView's Tag decides which list
		/// receives the new pattern.
		/// </summary>
		private bool AddExclusion(ListView ListView1)
		{
			// frmAddExclusion works on this object, and the same instance is added to the list
			// once the dialog is accepted.
			FKPattern xPattern = new FKPattern();
			xPattern.WildcardsAllowed = false;
			// Reset first so that a true value left from an earlier dialog is not read as
			// acceptance.
			frmMain.gbUpdateTargets = false;
			frmAddExclusion xAddExclusion = new frmAddExclusion(frmMain, xPattern);
			xAddExclusion.ShowDialog();
			if (!frmMain.gbUpdateTargets)
			{
				return false;
			}
			// The Tag must already hold a List<FKPattern>. InitializeComponent sets it to an empty
			// string, so this cast only works after the constructor has replaced it.
			System.Collections.Generic.List<FKPattern> axPatterns = (System.Collections.Generic.List<FKPattern>)ListView1.Tag;
			axPatterns.Add(xPattern);
			LoadInclusionsAndExclusions();
			return true;
		}

		private bool EditExclusion(FKPattern xExclusion, ListView ListView1)
		{
			// The pattern is edited on a clone, so cancelling leaves the original unchanged. On
			// accept the original is removed and the clone is appended, which moves the entry to
			// the end of the list.
			FKPattern xPattern = (FKPattern)xExclusion.Clone();
			xPattern.WildcardsAllowed = false;
			frmMain.gbUpdateTargets = false;
			frmAddExclusion xAddExclusion = new frmAddExclusion(frmMain, xPattern);
			xAddExclusion.ShowDialog();
			if (!frmMain.gbUpdateTargets)
			{
				return false;
			}
			System.Collections.Generic.List<FKPattern> axPatterns = (System.Collections.Generic.List<FKPattern>)ListView1.Tag;
			axPatterns.Remove(xExclusion);
			axPatterns.Add(xPattern);
			LoadInclusionsAndExclusions();
			return true;
		}

		/// <summary>
		/// Redraws both ListViews from the lists in their Tags, so any change to those lists must
		/// call this before the views match.
		/// </summary>
		private void LoadInclusionsAndExclusions()
		{
			System.Collections.Generic.List<FKPattern> xExclusions = (System.Collections.Generic.List<FKPattern>)listInclude.Tag;
			// Redisplaying clears the selection, so Edit and Remove are disabled until a new row
			// is picked.
			SettingControls.DisplayPatterns(xExclusions, listInclude);
			btnRemoveInclude.Enabled = false;
			btnEditInclude.Enabled = false;
			xExclusions = (System.Collections.Generic.List<FKPattern>)listExclude.Tag;
			SettingControls.DisplayPatterns(xExclusions, listExclude);
			btnRemoveExclude.Enabled = false;
			btnEditExclude.Enabled = false;
		}

		/// <summary>
		/// Changing a value selects its option, so the number the user typed is the one
		/// BuildSettingFromForm uses.
		/// </summary>
		private void numVerKeep_ValueChanged(object sender, EventArgs e)
		{
			radVerKeep.Checked = true;
		}

		/// <summary>
		/// Also handles cmbVerTime.SelectedIndexChanged, so changing the time unit selects the time
		/// option as well.
		/// </summary>
		private void numVerTime_ValueChanged(object sender, EventArgs e)
		{
			radVerTime.Checked = true;
		}

		private void numResKeep_ValueChanged(object sender, EventArgs e)
		{
			radResKeep.Checked = true;
		}

		private void numResTime_ValueChanged(object sender, EventArgs e)
		{
			radResTime.Checked = true;
		}

		/// <summary>
		/// Inclusion edits and SequenceNumber increments are already on xPolicy, so Cancel does not
		/// undo them. Only the exclusion copy and the name, enabled and retention controls are
		/// thrown away.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Adding an exclusion sets neither flag and leaves SequenceNumber unchanged.
		/// </summary>
		private void btnAddExclude_Click(object sender, EventArgs e)
		{
			AddExclusion(listExclude);
		}

		private void btnEditExclude_Click(object sender, EventArgs e)
		{
			// Assumes a row is selected; the button is only enabled while one is.
			FKPattern xExclusion = (FKPattern)listExclude.Items[listExclude.SelectedIndices[0]].Tag;
			if (EditExclusion(xExclusion, listExclude))
			{
				// The edited pattern may exclude fewer files than before, so this is treated as a
				// possible growth of the file set.
				xPolicy.SequenceNumber++;
				gbMoreFiles = true;
			}
		}

		/// <summary>
		/// Removing an exclusion can bring files back into the policy, so it bumps the sequence
		/// number and sets gbMoreFiles.
		/// </summary>
		private void btnRemoveExclude_Click(object sender, EventArgs e)
		{
			FKPattern xPattern = (FKPattern)listExclude.Items[listExclude.SelectedIndices[0]].Tag;
			System.Collections.Generic.List<FKPattern> axPatterns = (System.Collections.Generic.List<FKPattern>)listExclude.Tag;
			axPatterns.Remove(xPattern);
			LoadInclusionsAndExclusions();
			xPolicy.SequenceNumber++;
			gbMoreFiles = true;
		}

		/// <summary>
		/// AddExclusion returns false when the dialog is cancelled, and then nothing is marked as
		/// changed.
		/// </summary>
		private void btnAddInclude_Click(object sender, EventArgs e)
		{
			if (AddExclusion(listInclude))
			{
				xPolicy.SequenceNumber++;
				gbMoreFiles = true;
			}
		}

		private void btnEditInclude_Click(object sender, EventArgs e)
		{
			FKPattern xExclusion = (FKPattern)listInclude.Items[listInclude.SelectedIndices[0]].Tag;
			if (EditExclusion(xExclusion, listInclude))
			{
				xPolicy.SequenceNumber++;
				gbMoreFiles = true;
			}
		}

		private void btnRemoveInclude_Click(object sender, EventArgs e)
		{
			FKPattern xPattern = (FKPattern)listInclude.Items[listInclude.SelectedIndices[0]].Tag;
			System.Collections.Generic.List<FKPattern> axPatterns = (System.Collections.Generic.List<FKPattern>)listInclude.Tag;
			axPatterns.Remove(xPattern);
			LoadInclusionsAndExclusions();
			// Removing an inclusion can only shrink the file set, so the sequence number is not
			// bumped.
			gbLessFiles = true;
		}

		/// <summary>
		/// Both buttons are disabled first, so deselecting a row leaves them off.
		/// </summary>
		private void listInclude_SelectedIndexChanged(object sender, EventArgs e)
		{
			btnRemoveInclude.Enabled = false;
			btnEditInclude.Enabled = false;
			if (listInclude.SelectedIndices.Count != 0)
			{
				int iIndex = listInclude.SelectedIndices[0];
				if (listInclude.Items[iIndex].Tag.GetType() == typeof(FKPattern))
				{
					// The buttons follow the Add button, so they stay disabled in the view-only
					// case. Rows whose Tag is not an FKPattern cannot be edited.
					btnRemoveInclude.Enabled = btnAddInclude.Enabled;
					btnEditInclude.Enabled = btnAddInclude.Enabled;
				}
			}
		}

		/// <summary>
		/// Works like listInclude_SelectedIndexChanged, tying Edit and Remove to btnAddExclude so
		/// view-only policies stay locked.
		/// </summary>
		private void listExclude_SelectedIndexChanged(object sender, EventArgs e)
		{
			btnRemoveExclude.Enabled = false;
			btnEditExclude.Enabled = false;
			if (listExclude.SelectedIndices.Count != 0)
			{
				int iIndex = listExclude.SelectedIndices[0];
				if (listExclude.Items[iIndex].Tag.GetType() == typeof(FKPattern))
				{
					btnRemoveExclude.Enabled = btnAddExclude.Enabled;
					btnEditExclude.Enabled = btnAddExclude.Enabled;
				}
			}
		}

		private void chkDisabled_CheckedChanged(object sender, EventArgs e)
		{
			// Disabling the policy shrinks the file set. Re-enabling it grows the set and bumps
			// the sequence number.
			if (chkDisabled.Checked)
			{
				gbLessFiles = true;
				return;
			}
			xPolicy.SequenceNumber++;
			gbMoreFiles = true;
		}

		/// <summary>
		/// Disposes the designer's component container, when one exists, before the base form
		/// releases its own resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout. numVerTime, numVerKeep and numResTime are limited to 1 to 999 here,
		/// while numResKeep gets no Minimum or Maximum in this method. Each time combo's
		/// SelectedIndexChanged shares its number's handler, and both ListView Tags start as empty
		/// strings until the constructor sets them.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(frmOFPPolicy));
			this.txtName = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.groupVersions = new System.Windows.Forms.GroupBox();
			this.label4 = new System.Windows.Forms.Label();
			this.cmbVerTime = new System.Windows.Forms.ComboBox();
			this.numVerTime = new System.Windows.Forms.NumericUpDown();
			this.radVerTime = new System.Windows.Forms.RadioButton();
			this.numVerKeep = new System.Windows.Forms.NumericUpDown();
			this.radVerKeep = new System.Windows.Forms.RadioButton();
			this.radVerAll = new System.Windows.Forms.RadioButton();
			this.groupDeleted = new System.Windows.Forms.GroupBox();
			this.label5 = new System.Windows.Forms.Label();
			this.cmbResTime = new System.Windows.Forms.ComboBox();
			this.numResTime = new System.Windows.Forms.NumericUpDown();
			this.radResTime = new System.Windows.Forms.RadioButton();
			this.numResKeep = new System.Windows.Forms.NumericUpDown();
			this.radResKeep = new System.Windows.Forms.RadioButton();
			this.radResAll = new System.Windows.Forms.RadioButton();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.chkDisabled = new System.Windows.Forms.CheckBox();
			this.groupName = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.btnEditInclude = new System.Windows.Forms.Button();
			this.btnAddInclude = new System.Windows.Forms.Button();
			this.btnRemoveInclude = new System.Windows.Forms.Button();
			this.listInclude = new System.Windows.Forms.ListView();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader8 = new System.Windows.Forms.ColumnHeader();
			this.label6 = new System.Windows.Forms.Label();
			this.listExclude = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.btnEditExclude = new System.Windows.Forms.Button();
			this.btnAddExclude = new System.Windows.Forms.Button();
			this.btnRemoveExclude = new System.Windows.Forms.Button();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.groupVersions.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)this.numVerTime).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.numVerKeep).BeginInit();
			this.groupDeleted.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)this.numResTime).BeginInit();
			((System.ComponentModel.ISupportInitialize)this.numResKeep).BeginInit();
			this.groupName.SuspendLayout();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.tabPage3.SuspendLayout();
			base.SuspendLayout();
			componentResourceManager.ApplyResources(this.txtName, "txtName");
			this.txtName.Name = "txtName";
			componentResourceManager.ApplyResources(this.label7, "label7");
			this.label7.Name = "label7";
			componentResourceManager.ApplyResources(this.groupVersions, "groupVersions");
			this.groupVersions.Controls.Add(this.label4);
			this.groupVersions.Controls.Add(this.cmbVerTime);
			this.groupVersions.Controls.Add(this.numVerTime);
			this.groupVersions.Controls.Add(this.radVerTime);
			this.groupVersions.Controls.Add(this.numVerKeep);
			this.groupVersions.Controls.Add(this.radVerKeep);
			this.groupVersions.Controls.Add(this.radVerAll);
			this.groupVersions.Name = "groupVersions";
			this.groupVersions.TabStop = false;
			this.groupVersions.Tag = "L F";
			componentResourceManager.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			this.cmbVerTime.Items.AddRange(new object[4]
			{
				componentResourceManager.GetString("cmbVerTime.Items"),
				componentResourceManager.GetString("cmbVerTime.Items1"),
				componentResourceManager.GetString("cmbVerTime.Items2"),
				componentResourceManager.GetString("cmbVerTime.Items3")
			});
			componentResourceManager.ApplyResources(this.cmbVerTime, "cmbVerTime");
			this.cmbVerTime.Name = "cmbVerTime";
			this.cmbVerTime.SelectedIndexChanged += new System.EventHandler(numVerTime_ValueChanged);
			componentResourceManager.ApplyResources(this.numVerTime, "numVerTime");
			NumericUpDown numericUpDown = this.numVerTime;
			int[] bits = new int[4]
			{
				999,
				0,
				0,
				0
			};
			numericUpDown.Maximum = new decimal(bits);
			NumericUpDown numericUpDown2 = this.numVerTime;
			int[] bits2 = new int[4]
			{
				1,
				0,
				0,
				0
			};
			numericUpDown2.Minimum = new decimal(bits2);
			this.numVerTime.Name = "numVerTime";
			NumericUpDown numericUpDown3 = this.numVerTime;
			int[] bits3 = new int[4]
			{
				30,
				0,
				0,
				0
			};
			numericUpDown3.Value = new decimal(bits3);
			this.numVerTime.ValueChanged += new System.EventHandler(numVerTime_ValueChanged);
			componentResourceManager.ApplyResources(this.radVerTime, "radVerTime");
			this.radVerTime.Name = "radVerTime";
			componentResourceManager.ApplyResources(this.numVerKeep, "numVerKeep");
			NumericUpDown numericUpDown4 = this.numVerKeep;
			int[] bits4 = new int[4]
			{
				999,
				0,
				0,
				0
			};
			numericUpDown4.Maximum = new decimal(bits4);
			NumericUpDown numericUpDown5 = this.numVerKeep;
			int[] bits5 = new int[4]
			{
				1,
				0,
				0,
				0
			};
			numericUpDown5.Minimum = new decimal(bits5);
			this.numVerKeep.Name = "numVerKeep";
			NumericUpDown numericUpDown6 = this.numVerKeep;
			int[] bits6 = new int[4]
			{
				10,
				0,
				0,
				0
			};
			numericUpDown6.Value = new decimal(bits6);
			this.numVerKeep.ValueChanged += new System.EventHandler(numVerKeep_ValueChanged);
			componentResourceManager.ApplyResources(this.radVerKeep, "radVerKeep");
			this.radVerKeep.Name = "radVerKeep";
			componentResourceManager.ApplyResources(this.radVerAll, "radVerAll");
			this.radVerAll.Name = "radVerAll";
			componentResourceManager.ApplyResources(this.groupDeleted, "groupDeleted");
			this.groupDeleted.Controls.Add(this.label5);
			this.groupDeleted.Controls.Add(this.cmbResTime);
			this.groupDeleted.Controls.Add(this.numResTime);
			this.groupDeleted.Controls.Add(this.radResTime);
			this.groupDeleted.Controls.Add(this.numResKeep);
			this.groupDeleted.Controls.Add(this.radResKeep);
			this.groupDeleted.Controls.Add(this.radResAll);
			this.groupDeleted.Name = "groupDeleted";
			this.groupDeleted.TabStop = false;
			this.groupDeleted.Tag = "L F S";
			componentResourceManager.ApplyResources(this.label5, "label5");
			this.label5.Name = "label5";
			this.cmbResTime.Items.AddRange(new object[4]
			{
				componentResourceManager.GetString("cmbResTime.Items"),
				componentResourceManager.GetString("cmbResTime.Items1"),
				componentResourceManager.GetString("cmbResTime.Items2"),
				componentResourceManager.GetString("cmbResTime.Items3")
			});
			componentResourceManager.ApplyResources(this.cmbResTime, "cmbResTime");
			this.cmbResTime.Name = "cmbResTime";
			this.cmbResTime.SelectedIndexChanged += new System.EventHandler(numResTime_ValueChanged);
			componentResourceManager.ApplyResources(this.numResTime, "numResTime");
			NumericUpDown numericUpDown7 = this.numResTime;
			int[] bits7 = new int[4]
			{
				999,
				0,
				0,
				0
			};
			numericUpDown7.Maximum = new decimal(bits7);
			NumericUpDown numericUpDown8 = this.numResTime;
			int[] bits8 = new int[4]
			{
				1,
				0,
				0,
				0
			};
			numericUpDown8.Minimum = new decimal(bits8);
			this.numResTime.Name = "numResTime";
			NumericUpDown numericUpDown9 = this.numResTime;
			int[] bits9 = new int[4]
			{
				30,
				0,
				0,
				0
			};
			numericUpDown9.Value = new decimal(bits9);
			this.numResTime.ValueChanged += new System.EventHandler(numResTime_ValueChanged);
			componentResourceManager.ApplyResources(this.radResTime, "radResTime");
			this.radResTime.Name = "radResTime";
			componentResourceManager.ApplyResources(this.numResKeep, "numResKeep");
			this.numResKeep.Name = "numResKeep";
			NumericUpDown numericUpDown10 = this.numResKeep;
			int[] bits10 = new int[4]
			{
				10,
				0,
				0,
				0
			};
			numericUpDown10.Value = new decimal(bits10);
			this.numResKeep.ValueChanged += new System.EventHandler(numResKeep_ValueChanged);
			componentResourceManager.ApplyResources(this.radResKeep, "radResKeep");
			this.radResKeep.Name = "radResKeep";
			componentResourceManager.ApplyResources(this.radResAll, "radResAll");
			this.radResAll.Name = "radResAll";
			componentResourceManager.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Click += new System.EventHandler(btnCancel_Click);
			componentResourceManager.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.BackColor = System.Drawing.SystemColors.Control;
			this.btnOK.Name = "btnOK";
			this.btnOK.Tag = "L F";
			this.btnOK.UseVisualStyleBackColor = false;
			this.btnOK.Click += new System.EventHandler(btnOK_Click);
			componentResourceManager.ApplyResources(this.chkDisabled, "chkDisabled");
			this.chkDisabled.Name = "chkDisabled";
			this.chkDisabled.UseVisualStyleBackColor = true;
			this.chkDisabled.CheckedChanged += new System.EventHandler(chkDisabled_CheckedChanged);
			this.groupName.Controls.Add(this.chkDisabled);
			componentResourceManager.ApplyResources(this.groupName, "groupName");
			this.groupName.Name = "groupName";
			this.groupName.TabStop = false;
			componentResourceManager.ApplyResources(this.label3, "label3");
			this.label3.Name = "label3";
			componentResourceManager.ApplyResources(this.btnEditInclude, "btnEditInclude");
			this.btnEditInclude.Name = "btnEditInclude";
			this.btnEditInclude.Tag = "T";
			this.btnEditInclude.Click += new System.EventHandler(btnEditInclude_Click);
			componentResourceManager.ApplyResources(this.btnAddInclude, "btnAddInclude");
			this.btnAddInclude.Name = "btnAddInclude";
			this.btnAddInclude.Tag = "T";
			this.btnAddInclude.Click += new System.EventHandler(btnAddInclude_Click);
			componentResourceManager.ApplyResources(this.btnRemoveInclude, "btnRemoveInclude");
			this.btnRemoveInclude.Name = "btnRemoveInclude";
			this.btnRemoveInclude.Tag = "T";
			this.btnRemoveInclude.Click += new System.EventHandler(btnRemoveInclude_Click);
			componentResourceManager.ApplyResources(this.listInclude, "listInclude");
			this.listInclude.Columns.AddRange(new System.Windows.Forms.ColumnHeader[4]
			{
				this.columnHeader5,
				this.columnHeader6,
				this.columnHeader7,
				this.columnHeader8
			});
			this.listInclude.FullRowSelect = true;
			this.listInclude.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listInclude.HideSelection = false;
			this.listInclude.Items.AddRange(new System.Windows.Forms.ListViewItem[2]
			{
				(ListViewItem)componentResourceManager.GetObject("listInclude.Items"),
				(ListViewItem)componentResourceManager.GetObject("listInclude.Items1")
			});
			this.listInclude.MultiSelect = false;
			this.listInclude.Name = "listInclude";
			this.listInclude.ShowItemToolTips = true;
			this.listInclude.Tag = "";
			this.listInclude.UseCompatibleStateImageBehavior = false;
			this.listInclude.View = System.Windows.Forms.View.Details;
			this.listInclude.SelectedIndexChanged += new System.EventHandler(listInclude_SelectedIndexChanged);
			componentResourceManager.ApplyResources(this.columnHeader5, "columnHeader5");
			componentResourceManager.ApplyResources(this.columnHeader6, "columnHeader6");
			componentResourceManager.ApplyResources(this.columnHeader7, "columnHeader7");
			componentResourceManager.ApplyResources(this.columnHeader8, "columnHeader8");
			componentResourceManager.ApplyResources(this.label6, "label6");
			this.label6.Name = "label6";
			componentResourceManager.ApplyResources(this.listExclude, "listExclude");
			this.listExclude.Columns.AddRange(new System.Windows.Forms.ColumnHeader[4]
			{
				this.columnHeader1,
				this.columnHeader2,
				this.columnHeader3,
				this.columnHeader4
			});
			this.listExclude.FullRowSelect = true;
			this.listExclude.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listExclude.HideSelection = false;
			this.listExclude.Items.AddRange(new System.Windows.Forms.ListViewItem[2]
			{
				(ListViewItem)componentResourceManager.GetObject("listExclude.Items"),
				(ListViewItem)componentResourceManager.GetObject("listExclude.Items1")
			});
			this.listExclude.MultiSelect = false;
			this.listExclude.Name = "listExclude";
			this.listExclude.ShowItemToolTips = true;
			this.listExclude.Tag = "";
			this.listExclude.UseCompatibleStateImageBehavior = false;
			this.listExclude.View = System.Windows.Forms.View.Details;
			this.listExclude.SelectedIndexChanged += new System.EventHandler(listExclude_SelectedIndexChanged);
			componentResourceManager.ApplyResources(this.columnHeader1, "columnHeader1");
			componentResourceManager.ApplyResources(this.columnHeader2, "columnHeader2");
			componentResourceManager.ApplyResources(this.columnHeader3, "columnHeader3");
			componentResourceManager.ApplyResources(this.columnHeader4, "columnHeader4");
			componentResourceManager.ApplyResources(this.btnEditExclude, "btnEditExclude");
			this.btnEditExclude.Name = "btnEditExclude";
			this.btnEditExclude.Tag = "T";
			this.btnEditExclude.Click += new System.EventHandler(btnEditExclude_Click);
			componentResourceManager.ApplyResources(this.btnAddExclude, "btnAddExclude");
			this.btnAddExclude.Name = "btnAddExclude";
			this.btnAddExclude.Tag = "T";
			this.btnAddExclude.Click += new System.EventHandler(btnAddExclude_Click);
			componentResourceManager.ApplyResources(this.btnRemoveExclude, "btnRemoveExclude");
			this.btnRemoveExclude.Name = "btnRemoveExclude";
			this.btnRemoveExclude.Tag = "T";
			this.btnRemoveExclude.Click += new System.EventHandler(btnRemoveExclude_Click);
			componentResourceManager.ApplyResources(this.tabControl1, "tabControl1");
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Controls.Add(this.tabPage3);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.helpProvider1.SetShowHelp(this.tabControl1, (bool)componentResourceManager.GetObject("tabControl1.ShowHelp"));
			this.tabPage1.Controls.Add(this.label3);
			this.tabPage1.Controls.Add(this.listInclude);
			this.tabPage1.Controls.Add(this.btnEditInclude);
			this.tabPage1.Controls.Add(this.btnRemoveInclude);
			this.tabPage1.Controls.Add(this.btnAddInclude);
			componentResourceManager.ApplyResources(this.tabPage1, "tabPage1");
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.UseVisualStyleBackColor = true;
			this.tabPage2.Controls.Add(this.label6);
			this.tabPage2.Controls.Add(this.btnAddExclude);
			this.tabPage2.Controls.Add(this.listExclude);
			this.tabPage2.Controls.Add(this.btnRemoveExclude);
			this.tabPage2.Controls.Add(this.btnEditExclude);
			componentResourceManager.ApplyResources(this.tabPage2, "tabPage2");
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.UseVisualStyleBackColor = true;
			this.tabPage3.Controls.Add(this.groupVersions);
			this.tabPage3.Controls.Add(this.groupDeleted);
			componentResourceManager.ApplyResources(this.tabPage3, "tabPage3");
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.UseVisualStyleBackColor = true;
			base.AcceptButton = this.btnOK;
			componentResourceManager.ApplyResources(this, "$this");
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.CancelButton = this.btnCancel;
			base.Controls.Add(this.tabControl1);
			base.Controls.Add(this.txtName);
			base.Controls.Add(this.label7);
			base.Controls.Add(this.groupName);
			base.Controls.Add(this.btnCancel);
			base.Controls.Add(this.btnOK);
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "frmOFPPolicy";
			this.helpProvider1.SetShowHelp(this, (bool)componentResourceManager.GetObject("$this.ShowHelp"));
			this.groupVersions.ResumeLayout(false);
			this.groupVersions.PerformLayout();
			((System.ComponentModel.ISupportInitialize)this.numVerTime).EndInit();
			((System.ComponentModel.ISupportInitialize)this.numVerKeep).EndInit();
			this.groupDeleted.ResumeLayout(false);
			this.groupDeleted.PerformLayout();
			((System.ComponentModel.ISupportInitialize)this.numResTime).EndInit();
			((System.ComponentModel.ISupportInitialize)this.numResKeep).EndInit();
			this.groupName.ResumeLayout(false);
			this.groupName.PerformLayout();
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
