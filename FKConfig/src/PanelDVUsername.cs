/*
 * Wizard page that collects the account used to reach a network target: user name, password with
 * confirmation, and a computer or domain qualifier. On entering, it fills the qualifier list from
 * the user's domain, the target's host and the local machine name. On Next, SaveFormData checks
 * the entries, encrypts the password and stores both in frmMain.gxTarget, then moves to the test
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

namespace FKConfig
{
	/// <summary>
	/// Summary description for PanelDVUsername.
	/// </summary>
	public class PanelDVUsername : FKConfig.ConfigPanel
	{
		private System.Windows.Forms.Label labLogin;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.TextBox txtConfirmPassword;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.ComboBox comboDomain;
		private System.Windows.Forms.Label labComputerDomain;

		public PanelDVUsername(FKConfig.frmFKConfig frmCaller)
			: base(frmCaller)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			labLogin.Text = labLogin.Text.Replace("\\n", "\n");
		}

		public override void PanelEnter()
		{
			base.PanelEnter();

			// Computer\Domain
			this.labComputerDomain.Enabled = true;
			this.comboDomain.Enabled = true;

			// The list is rebuilt only while the combo text is empty, so a value chosen on an
			// earlier visit survives a return to this page.
			if (this.comboDomain.Text.Length == 0)
			{
				this.InitComputerDomainInfo();
			}
			frmMain.labTitle.Text = Strings.PanelDVUsername_52_98;
			frmMain.labSubtitle.Text = Strings.PanelDVUsername_53_99;
			txtUsername.Focus();
		}

		public override Control PanelNext()
		{
			if (SaveFormData() == false)
			{
				return null;
			}

			base.PanelNext();
			return frmMain.PanelDVTest;
		}

		/// <summary>
		/// Order is user domain (only if it differs from the machine name, ignoring case), then the
		/// UNC host if it is not this machine, then the machine name. E.g. domain CORP, machine
		/// PC1, target \\srv\share gives CORP, srv, PC1 with CORP selected. When the domain equals
		/// the machine name, the host is selected instead; for a local target without a domain,
		/// only PC1 is listed and nothing is selected.
		/// </summary>
		private void InitComputerDomainInfo()
		{
			string DomainName;
			string ComputerName;
			Uri uri;

			DomainName = System.Environment.UserDomainName;
			ComputerName = System.Environment.MachineName;
			uri = frmMain.gxTarget.Uri;
			// Clearing first discards the items loaded from the designer resources.
			this.comboDomain.Items.Clear();
			if (String.Compare(DomainName, ComputerName, true) != 0)
			{
				this.comboDomain.Items.Add(DomainName);
				this.comboDomain.SelectedIndex = 0;
				if (uri.IsUnc && String.Compare(uri.Host, ComputerName, true) != 0)
				{
					this.comboDomain.Items.Add(uri.Host);
				}
			}
			else if (uri.IsUnc && String.Compare(uri.Host, ComputerName, true) != 0)
			{
				this.comboDomain.Items.Add(uri.Host);
				this.comboDomain.SelectedIndex = 0;
			}

			this.comboDomain.Items.Add(ComputerName);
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

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelDVUsername));
			this.labLogin = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.txtUsername = new System.Windows.Forms.TextBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.txtConfirmPassword = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.labComputerDomain = new System.Windows.Forms.Label();
			this.comboDomain = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// labLogin
			// 
			resources.ApplyResources(this.labLogin, "labLogin");
			this.labLogin.Name = "labLogin";
			// 
			// label4
			// 
			resources.ApplyResources(this.label4, "label4");
			this.label4.Name = "label4";
			// 
			// txtUsername
			// 
			resources.ApplyResources(this.txtUsername, "txtUsername");
			this.txtUsername.Name = "txtUsername";
			// 
			// txtPassword
			// 
			resources.ApplyResources(this.txtPassword, "txtPassword");
			this.txtPassword.Name = "txtPassword";
			// 
			// label5
			// 
			resources.ApplyResources(this.label5, "label5");
			this.label5.Name = "label5";
			// 
			// txtConfirmPassword
			// 
			resources.ApplyResources(this.txtConfirmPassword, "txtConfirmPassword");
			this.txtConfirmPassword.Name = "txtConfirmPassword";
			// 
			// label2
			// 
			resources.ApplyResources(this.label2, "label2");
			this.label2.Name = "label2";
			// 
			// labComputerDomain
			// 
			resources.ApplyResources(this.labComputerDomain, "labComputerDomain");
			this.labComputerDomain.Name = "labComputerDomain";
			// 
			// comboDomain
			// 
			this.comboDomain.Items.AddRange(new object[] {
            resources.GetString("comboDomain.Items"),
            resources.GetString("comboDomain.Items1"),
            resources.GetString("comboDomain.Items2"),
            resources.GetString("comboDomain.Items3")});
			resources.ApplyResources(this.comboDomain, "comboDomain");
			this.comboDomain.Name = "comboDomain";
			// 
			// PanelDVUsername
			// 
			this.Controls.Add(this.comboDomain);
			this.Controls.Add(this.labComputerDomain);
			this.Controls.Add(this.labLogin);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.txtUsername);
			this.Controls.Add(this.txtPassword);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.txtConfirmPassword);
			this.Controls.Add(this.label2);
			this.Name = "PanelDVUsername";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private bool SaveFormData()
		{
			// Compared before any trimming, so both fields must match exactly.
			if (txtPassword.Text != txtConfirmPassword.Text)
			{
				MessageBox.Show(Strings.PanelDVUsername_231_100, Strings.PanelDVUsername_232_101, MessageBoxButtons.OK, MessageBoxIcon.Exclamation); ;
				txtPassword.Focus();
				return false;
			}

			string sUser = txtUsername.Text.Trim();
			// An empty user name is questioned only when the volume keeps ACLs, meaning NO_ACLS is
			// clear as left by the select page. Yes returns to the field; No continues with no
			// user name.
			if (sUser.Length == 0 && frmMain.gxTarget.IsOptionClear(EvviRix.FKTargets.TARGET_OPTIONS.NO_ACLS))
			{
				this.txtUsername.Text = "";
				string sMsg;
				sMsg = string.Format(Strings.PanelDVUsername_253_102, EvviRix.Branding.ShortProductName);
				DialogResult answer;
				answer = MessageBox.Show(sMsg, Strings.PanelDVUsername_255_103, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				if (answer == DialogResult.Yes)
				{
					txtUsername.Focus();
					return false;
				}
			}

			string sPassword = txtPassword.Text;
			// An empty password is stored as a zero-length SqlBinary. Otherwise the UTF-16 bytes
			// are encrypted into a buffer of the same length, and a non-empty error string from
			// EncryptBuffer stops the save.
			if (sPassword.Length == 0)
			{
				frmMain.gxTarget.EncPassword = new System.Data.SqlTypes.SqlBinary(new byte[0]);
			}
			else
			{
				byte[] bufRaw = Encoding.Unicode.GetBytes(sPassword);
				byte[] bufEncrypted = new byte[bufRaw.Length];
				string sErr = EvviRix.FKTargets.EncryptBuffer(bufRaw, bufRaw.Length, bufEncrypted);
				if (sErr.Length > 0)
				{
					System.Windows.Forms.MessageBox.Show("Password encryption failed??? " + sErr, "Internal error");
					return false;
				}
				frmMain.gxTarget.EncPassword = bufEncrypted;
			}

			// The qualifier is prefixed only when both parts are non-empty, e.g. CORP and alice
			// give CORP\alice.
			if (this.comboDomain.Text.Length > 0 && sUser.Length > 0)
			{
				sUser = this.comboDomain.Text + "\\" + sUser;
			}

			frmMain.gxTarget.UserName = sUser;
			return true;
		}
	}
}
