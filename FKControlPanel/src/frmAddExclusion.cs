/*
 * Edits one exclusion pattern object that the caller passes in. The constructor fills the two
 * dropdowns and loads the object's current text and type through InitForm. The OK handler
 * validates the text, may rewrite a wildcard entry into a simpler type through FixWildcards, and
 * writes Pattern, Pattern1, Pattern2 and PatternType back into that same object. A second pattern
 * part is offered only when the first dropdown is starts-with or contains. Validation failures
 * show a message and leave the dialog open; success flags the main form and closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FKControlPanel
{
	public class frmAddExclusion : Form
	{
		/// <summary>
		/// Positions in cmbPattern1 as the constructor adds its items; the wildcards entry at 3
		/// exists only when the pattern allows wildcards.
		/// </summary>
		private const int INDEX_STARTSWITH = 0;
		private const int INDEX_CONTAINS = 1;
		private const int INDEX_ENDSWITH = 2;
		private const int INDEX_WILDCARDS = 3;
		/// <summary>
		/// Positions in cmbPattern2; 0 means there is no second pattern part.
		/// </summary>
		private const int INDEX2_NONE = 0;
		private const int INDEX2_ENDSWITH = 1;
		private const int INDEX2_CONTAINS = 2;

		private System.Windows.Forms.ComboBox cmbPattern2;
		private System.Windows.Forms.TextBox txtPattern2;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtPattern;
		private System.Windows.Forms.ComboBox cmbPattern1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.HelpProvider helpProvider1;
		private frmControlPanel frmMain;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// OK writes its results straight into this object, so the caller sees the edit without any
		/// return value.
		/// </summary>
		private EvviRix.FKPattern ExclusionIn;

		public frmAddExclusion(frmControlPanel frmMainForm, EvviRix.FKPattern xExclusion)
		{
			InitializeComponent();

			helpProvider1.HelpNamespace = EvviRix.FKEnterprise.GetAgentHelp();

			frmMain = frmMainForm;
			this.Icon = EvviRix.Branding.Logo;
			ExclusionIn = xExclusion;

			// The designer-loaded items are replaced here, so the index constants depend on the
			// order of these Add calls.
			cmbPattern1.Items.Clear();
			cmbPattern1.Items.Add(Strings.Starts_with);
			cmbPattern1.Items.Add(Strings.Contains);
			cmbPattern1.Items.Add(Strings.Ends_with);
			if (xExclusion.WildcardsAllowed)
			{
				cmbPattern1.Items.Add(Strings.Wildcards);
			}
      cmbPattern2.Items.Clear();
      cmbPattern2.Items.Add("<None>");
      cmbPattern2.Items.Add(Strings.Ends_with);
      cmbPattern2.Items.Add(Strings.Contains);

			// The items must exist before this runs, because InitForm sets SelectedIndex values,
			// which fire the change handlers that enable or disable the second-part controls.
			InitForm(ExclusionIn);

			frmControlPanel.FixToolTipStrings(toolTip1, this);

			btnOK.Focus();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (components != null) 
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmAddExclusion));
      this.cmbPattern2 = new System.Windows.Forms.ComboBox();
      this.txtPattern2 = new System.Windows.Forms.TextBox();
      this.btnOK = new System.Windows.Forms.Button();
      this.btnCancel = new System.Windows.Forms.Button();
      this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
      this.cmbPattern1 = new System.Windows.Forms.ComboBox();
      this.label1 = new System.Windows.Forms.Label();
      this.txtPattern = new System.Windows.Forms.TextBox();
      this.helpProvider1 = new System.Windows.Forms.HelpProvider();
      this.label2 = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // cmbPattern2
      // 
      this.cmbPattern2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cmbPattern2.Items.AddRange(new object[] {
                                                   resources.GetString("cmbPattern2.Items"),
                                                   resources.GetString("cmbPattern2.Items1"),
                                                   resources.GetString("cmbPattern2.Items2")});
      resources.ApplyResources(this.cmbPattern2, "cmbPattern2");
      this.cmbPattern2.Name = "cmbPattern2";
      this.toolTip1.SetToolTip(this.cmbPattern2, resources.GetString("cmbPattern2.ToolTip"));
      this.cmbPattern2.SelectedIndexChanged += new System.EventHandler(this.cmbPattern2_SelectedIndexChanged);
      // 
      // txtPattern2
      // 
      resources.ApplyResources(this.txtPattern2, "txtPattern2");
      this.txtPattern2.Name = "txtPattern2";
      // 
      // btnOK
      // 
      resources.ApplyResources(this.btnOK, "btnOK");
      this.btnOK.Name = "btnOK";
      this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
      // 
      // btnCancel
      // 
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      resources.ApplyResources(this.btnCancel, "btnCancel");
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
      // 
      // toolTip1
      // 
      resources.ApplyResources(this.toolTip1, "toolTip1");
      // 
      // cmbPattern1
      // 
      this.cmbPattern1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cmbPattern1.Items.AddRange(new object[] {
                                                   resources.GetString("cmbPattern1.Items"),
                                                   resources.GetString("cmbPattern1.Items1"),
                                                   resources.GetString("cmbPattern1.Items2"),
                                                   resources.GetString("cmbPattern1.Items3")});
      resources.ApplyResources(this.cmbPattern1, "cmbPattern1");
      this.cmbPattern1.Name = "cmbPattern1";
      this.toolTip1.SetToolTip(this.cmbPattern1, resources.GetString("cmbPattern1.ToolTip"));
      this.cmbPattern1.SelectedIndexChanged += new System.EventHandler(this.cmbPattern1_SelectedIndexChanged);
      // 
      // label1
      // 
      resources.ApplyResources(this.label1, "label1");
      this.label1.Name = "label1";
      // 
      // txtPattern
      // 
      resources.ApplyResources(this.txtPattern, "txtPattern");
      this.txtPattern.Name = "txtPattern";
      // 
      // helpProvider1
      // 
      resources.ApplyResources(this.helpProvider1, "helpProvider1");
      // 
      // label2
      // 
      resources.ApplyResources(this.label2, "label2");
      this.label2.Name = "label2";
      // 
      // frmAddExclusion
      // 
      this.AcceptButton = this.btnOK;
      resources.ApplyResources(this, "$this");
      this.CancelButton = this.btnCancel;
      this.Controls.Add(this.label2);
      this.Controls.Add(this.cmbPattern1);
      this.Controls.Add(this.txtPattern);
      this.Controls.Add(this.txtPattern2);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.btnOK);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.cmbPattern2);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.helpProvider1.SetHelpKeyword(this, resources.GetString("$this.HelpKeyword"));
      this.helpProvider1.SetHelpNavigator(this, ((System.Windows.Forms.HelpNavigator)(resources.GetObject("$this.HelpNavigator"))));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "frmAddExclusion";
      this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
      this.ShowInTaskbar = false;
      this.ResumeLayout(false);
      this.PerformLayout();

    }
		#endregion

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			EvviRix.FKPATTERNTYPE iPatternType = EvviRix.FKPATTERNTYPE.Undefined;
			string sPattern;

			// The two-part branch runs only when the second text box is enabled and holds
			// non-blank text; otherwise any second text is ignored.
			if (txtPattern2.Enabled && txtPattern2.Text.Trim().Length > 0)
			{
				// Each part is first checked as a single-part type. Wildcard characters are
				// rejected in both parts; the allowed flag only chooses which message is shown.
				iPatternType = cmbPattern1.SelectedIndex == INDEX_STARTSWITH ? EvviRix.FKPATTERNTYPE.StartsWith : EvviRix.FKPATTERNTYPE.Contains;
				if (!ValidateString(txtPattern.Text, iPatternType, ExclusionIn.WildcardsAllowed))
				{
					return;
				}
        // Checked as ends-with or contains, so the second part need not start with a backslash.
        iPatternType = cmbPattern2.SelectedIndex == INDEX2_ENDSWITH ? EvviRix.FKPATTERNTYPE.EndsWith : EvviRix.FKPATTERNTYPE.Contains;
				if (!ValidateString(txtPattern2.Text, iPatternType, false))
				{
					return;
				}
				// Both dropdowns combine into one type; for example, starts-with plus ends-with
				// gives StartsWithAndEndsWith. Any other pairing keeps the type set just above.
				switch (cmbPattern1.SelectedIndex)
				{
					case INDEX_STARTSWITH:
						switch (cmbPattern2.SelectedIndex)
						{
							case INDEX2_ENDSWITH:
								iPatternType = EvviRix.FKPATTERNTYPE.StartsWithAndEndsWith;
								break;
							case INDEX2_CONTAINS:
								iPatternType = EvviRix.FKPATTERNTYPE.StartsWithAndContains;
								break;
						}
						break;
					case INDEX_CONTAINS:
						switch (cmbPattern2.SelectedIndex)
						{
							case INDEX2_ENDSWITH:
								iPatternType = EvviRix.FKPATTERNTYPE.ContainsAndEndsWith;
								break;
							case INDEX2_CONTAINS:
								iPatternType = EvviRix.FKPATTERNTYPE.Contains2;
								break;
						}
						break;
				}

				// Pattern holds both parts joined by the separator, while Pattern1 and Pattern2
				// keep them apart so that InitForm can reload them.
				sPattern = txtPattern.Text + EvviRix.FKPattern.Separator + txtPattern2.Text;
				ExclusionIn.Pattern = sPattern;
				ExclusionIn.Pattern1 = txtPattern.Text;
				ExclusionIn.Pattern2 = txtPattern2.Text;
			}
			else
			{
				// FixWildcards may change both the text box and the dropdown, so sPattern and the
				// switch read them only after it returns.
				if (!FixWildcards())
				{
					return;
				}
				sPattern = txtPattern.Text;

				// Case values follow the INDEX_ constants.
				switch (cmbPattern1.SelectedIndex)
				{
					case 0:
						iPatternType = EvviRix.FKPATTERNTYPE.StartsWith;
						break;
					case 1:
						iPatternType = EvviRix.FKPATTERNTYPE.Contains;
						break;
					case 2:
						iPatternType = EvviRix.FKPATTERNTYPE.EndsWith;
						break;
					case 3:
						iPatternType = EvviRix.FKPATTERNTYPE.Wildcards;
						break;
				}
				if (!ValidateString(sPattern, iPatternType, ExclusionIn.WildcardsAllowed))
				{
					return;
				}

				ExclusionIn.Pattern = sPattern;
				ExclusionIn.Pattern1 = sPattern;
				ExclusionIn.Pattern2 = "";
			}

			ExclusionIn.PatternType = iPatternType;

			// Tells the main form that targets changed; Cancel closes without setting this flag.
			frmMain.gbUpdateTargets = true;
			Close();
		}

		/// <summary>
		/// Returns false only in wildcard mode with neither '*' nor '?'. A run of '*' at one or
		/// both ends of literal text becomes a plain type, for example "*\temp*" to contains
		/// "\temp", "*.log" to ends-with ".log", and "\data*" to starts-with "\data". Any '?', an
		/// inner '*', or no edge '*' keeps the wildcard type.
		/// </summary>
		private bool FixWildcards()
		{
			int iIndex;
			string sPattern;

			iIndex = cmbPattern1.SelectedIndex;
			if (iIndex != INDEX_WILDCARDS)
			{
				return true;
			}
			// This normalized copy is saved only when a conversion happens; on every earlier
			// return the typed text stays unchanged.
			sPattern = txtPattern.Text.Trim().Replace("*.*", "*").Replace("**", "*");
			if (sPattern.IndexOf('?') != -1)
			{
				return true;
			}
			if (sPattern.IndexOf('*') == -1)
			{
        System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_NoWildcards);
				return false;
			}
			if (sPattern.StartsWith("*"))
			{
				sPattern = sPattern.TrimStart(new char[] { '*' });
				if (sPattern.EndsWith("*"))
				{
					sPattern = sPattern.TrimEnd(new char[] { '*' });

					// A '*' still left after trimming both ends is an inner wildcard, which no
					// plain type can express.
					if (sPattern.IndexOf('*') != -1)
					{ return true; }
					iIndex = INDEX_CONTAINS;
				}
				else
				{
					if (sPattern.IndexOf('*') != -1)
					{ return true;  }
					iIndex = INDEX_ENDSWITH;
				}
			}
			else if (sPattern.EndsWith("*"))
			{
				sPattern = sPattern.TrimEnd(new char[] { '*' });
				if (sPattern.IndexOf('*') != -1)
				{ return true;  }
				iIndex = INDEX_STARTSWITH;
			}
			else
			{
				return true;
			}

      // Shows the old text, the new type name and the new text before applying them.
      System.Windows.Forms.MessageBox.Show(this, string.Format(FKControlPanel.Strings.AddExclusion_ChangedForm, Strings.Wildcards, txtPattern.Text, cmbPattern1.Items[iIndex], sPattern),
                                           Strings.Changed_Wildcards, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
			txtPattern.Text = sPattern;
			cmbPattern1.SelectedIndex = iIndex;
			return true;
		}

		/// <summary>
		/// Maps the stored type back to dropdown positions. Exact has no entry of its own and is
		/// shown as starts-with, so saving turns it into StartsWith.
		/// </summary>
		private void InitForm(EvviRix.FKPattern xExclusion)
		{
			txtPattern.Text = xExclusion.Pattern1;
			// Relies on every combined type sitting at or after MultiplePatterns in the enum.
			if (xExclusion.PatternType >= EvviRix.FKPATTERNTYPE.MultiplePatterns)
			{
				txtPattern2.Text = xExclusion.Pattern2;
			}
			else
			{
				cmbPattern2.SelectedIndex = INDEX2_NONE;
				txtPattern2.Text = "";
			}

			switch (xExclusion.PatternType)
			{
				case EvviRix.FKPATTERNTYPE.StartsWith:
				case EvviRix.FKPATTERNTYPE.Exact:
					cmbPattern1.SelectedIndex = 0;
					break;
				case EvviRix.FKPATTERNTYPE.Contains:
					cmbPattern1.SelectedIndex = 1;
					break;
				case EvviRix.FKPATTERNTYPE.EndsWith:
					cmbPattern1.SelectedIndex = 2;
					break;
				case EvviRix.FKPATTERNTYPE.Wildcards:
					cmbPattern1.SelectedIndex = 3;
					break;
				case EvviRix.FKPATTERNTYPE.Contains2:
					cmbPattern1.SelectedIndex = 1;
					cmbPattern2.SelectedIndex = 2;
					break;
				case EvviRix.FKPATTERNTYPE.ContainsAndEndsWith:
					cmbPattern1.SelectedIndex = 1;
					cmbPattern2.SelectedIndex = 1;
					break;
				case EvviRix.FKPATTERNTYPE.StartsWithAndContains:
					cmbPattern1.SelectedIndex = 0;
					cmbPattern2.SelectedIndex = 2;
					break;
				case EvviRix.FKPATTERNTYPE.StartsWithAndEndsWith:
					cmbPattern1.SelectedIndex = 0;
					cmbPattern2.SelectedIndex = 1;
					break;
				// An unrecognized type shows a message and asks the application to exit.
				default:
					System.Windows.Forms.MessageBox.Show("Internal error - unknown exclusion type: " + xExclusion.PatternType.ToString());
					System.Windows.Forms.Application.Exit();
					break;
			}
			return;
		}

		/// <summary>
		/// Returns true only if every check passes, and each failure shows its own message.
		/// Whitespace around the text is rejected, not trimmed. The empty check comes before
		/// sString[0] is read, so the starts-with check never indexes an empty string.
		/// </summary>
		private bool ValidateString(string sString, EvviRix.FKPATTERNTYPE iType, bool bWildcardsAllowed)
		{
			if (sString.Trim() != sString)
			{
        System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_4);
				return false;
			}

			if (sString.Length == 0)
			{
				System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_5);
				return false;
			}
			if (sString.IndexOfAny(System.IO.Path.GetInvalidPathChars()) != -1)
			{
				System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_6);
				return false;
			}
			if (sString.IndexOf(':') != -1)
			{
				System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_7);
				return false;
			}
			// A double backslash anywhere in the text is rejected.
			if (sString.IndexOf("\\\\")!= -1)
			{
				System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_9);
				return false;
			}
			// Starts-with patterns must begin with a backslash.
			if (iType == EvviRix.FKPATTERNTYPE.StartsWith && sString[0] != '\\')
			{
				System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_10);
				return false;
			}

			if (iType != EvviRix.FKPATTERNTYPE.Wildcards && sString.IndexOfAny(new char[] { '*', '?' }) != -1)
			{
				if (bWildcardsAllowed)
				{
					System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_11);
				}
				else
				{
          System.Windows.Forms.MessageBox.Show(this, Strings.AddExclusion_WCInvalid);
				}
				return false;
			}

			return true;
		}

		private void cmbPattern1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// A second part applies only after a starts-with or contains first part; the text box
			// also needs a second type other than none.
			bool bTrue = (cmbPattern1.SelectedIndex == INDEX_STARTSWITH || cmbPattern1.SelectedIndex == INDEX_CONTAINS);
			cmbPattern2.Enabled = bTrue;
			txtPattern2.Enabled = bTrue && (cmbPattern2.SelectedIndex > 0);
		}

		/// <summary>
		/// Enables the second text box for any choice except none.
		/// </summary>
		private void cmbPattern2_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			txtPattern2.Enabled = (cmbPattern2.SelectedIndex > 0);
		}
  }
}
