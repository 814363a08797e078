/*
 * Two Windows Forms dialogs for the control panel. frmEncryption sets, replaces or removes the
 * value "LocalSecret" under the HKLM parameters key. It checks the typed password against its
 * confirmation, encrypts the UTF-16 bytes with FKTargets.EncryptBuffer and stores the Base64
 * result, or deletes the value. It then asks the calling frmControlPanel to reread its targets.
 * frmDetailOptions edits a caller-owned DetailOptionSelected in place as each control changes, not
 * when OK is pressed, and signals OK through DialogResult.
 */
namespace FKControlPanel
{
    using EvviRix;
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Globalization;
    using Microsoft.Win32;
    using System.Text;

    public class frmEncryption : Form
    {
        /// <summary>
        /// Both fixed texts are put in the boxes when a secret is already stored. They differ, so
        /// save can recognise this exact pair as fields the user left untouched.
        /// </summary>
        private const string gsDummyPassword = "123456";
        private const string gsDummyConfirm = "ABCDEF";
        private frmControlPanel frmMain;
        private System.ComponentModel.IContainer components;
        private Label label1;
        private Label label2;
        private Button btnCancel;
        private TextBox txtPassword;
        private Label label3;
        private Label label4;
        private Label label5;
        private TextBox txtConfirm;
        private Button btnSave;
        /// <summary>
        /// Base64 of the stored encrypted secret, empty when none exists; save uses it to tell a
        /// request to disable from a request that changes nothing.
        /// </summary>
        private string gsPasswordB64 = "";

        public frmEncryption(frmControlPanel frmCaller)
        {
            this.InitializeComponent();
            frmMain = frmCaller;
            this.Icon = Branding.Logo;
            this.label1.Text = string.Format(label1.Text, Branding.ShortProductName);
            this.txtPassword.UseSystemPasswordChar = false;
            this.txtPassword.PasswordChar = '●';
            this.txtConfirm.UseSystemPasswordChar = false;
            this.txtConfirm.PasswordChar = '●';
            // GetValue returns null when the key is missing and "" when the value is missing, so
            // both cases leave the boxes empty and gsPasswordB64 empty.
            string s = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_PARAMETERS_KEY, "LocalSecret", "");
            if ((s != null) && (s.Length > 0))
            {
                gsPasswordB64 = s;
                txtPassword.Text = gsDummyPassword;
                txtConfirm.Text = gsDummyConfirm;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            string sPW = txtPassword.Text;
            string sConf = txtConfirm.Text;
            // Nothing to save: the fixed texts are untouched, or both boxes are empty and no
            // secret is stored. Either way the dialog just reports and closes.
            if ((sPW == gsDummyPassword && sConf == gsDummyConfirm) ||
                (sPW.Length == 0 && sConf.Length == 0 && gsPasswordB64.Length == 0))
            {
                MessageBox.Show(this, Strings.Encryption_NoChange, Strings.Encryption_NoChange2, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Close();
                return;
            }
            // Leading or trailing spaces are refused, for example " secret1", and the dialog stays
            // open so the user can correct it.
            if (sPW.Trim() != sPW)
            {
                MessageBox.Show(this, Strings.Encryption_Trim, Strings.Encryption_Trim2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult ansCancel;
            // Both boxes cleared while a secret exists means removal; the default button is
            // Cancel, so pressing Enter keeps the secret.
            if (sPW.Length == 0 && gsPasswordB64.Length > 0 && sConf.Length == 0)
            {
                ansCancel = MessageBox.Show(this, 
                    Strings.Encryption_Disable, Strings.Encryption_Disable2,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (ansCancel != DialogResult.OK)
                {
                    return;
                }
            }
            else
            {
                // Editing only one box fails here, for example a new password with the confirm box
                // still holding "ABCDEF".
                if (sPW != sConf)
                {
                    MessageBox.Show(this, Strings.Encryption_BadConfirm, Strings.Encryption_BadConfirm2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The minimum is 6 characters, counted as UTF-16 code units.
                if (sPW.Length < 6)
                {
                    MessageBox.Show(this, Strings.Encryption_TooShort, Strings.Encryption_TooShort2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ansCancel = MessageBox.Show(this, 
                    Strings.Encryption_Set, Strings.Encryption_Set2, 
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (ansCancel != DialogResult.OK)
                {
                    return;
                }
            }

            // Opened writable, so saving needs write access to HKLM.
            RegistryKey oLocMcReg = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true);
            if (sPW.Length == 0)
            {
                // Passing false means no exception is raised if the value is already absent.
                oLocMcReg.DeleteValue("LocalSecret", false);
            }
            else
            {
                byte[] data;
                byte[] data2;
                string sErrText = "";
                // Encoding.Unicode yields two bytes per character, so a 6-character password gives
                // 12 bytes. The output buffer is the same size, and an empty returned string means
                // success.
                data2 = Encoding.Unicode.GetBytes(sPW);
                data = new byte[data2.Length];
                sErrText = FKTargets.EncryptBuffer(data2, data2.Length, data);
                if (sErrText.Length > 0)
                {
                    MessageBox.Show(this, string.Format(Strings.Encryption_Failed, sErrText), Strings.Encryption_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                gsPasswordB64 = Convert.ToBase64String(data);
                oLocMcReg.SetValue("LocalSecret", gsPasswordB64);
            }
            oLocMcReg.Close();
            // Runs only after the registry change succeeded, so the main form rereads its targets
            // against the new secret state.
            frmMain.FKCP_GetTargets(true);
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout, with texts and positions from resources. The constructor runs after
        /// this, so its PasswordChar settings override UseSystemPasswordChar set here on
        /// txtConfirm.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmEncryption));
            this.label1 = new Label();
            this.label2 = new Label();
            this.btnCancel = new Button();
            this.txtPassword = new TextBox();
            this.label3 = new Label();
            this.label4 = new Label();
            this.label5 = new Label();
            this.txtConfirm = new TextBox();
            this.btnSave = new Button();
            this.SuspendLayout();
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            resources.ApplyResources(this.label2, "label2");
            this.label2.ForeColor = Color.Red;
            this.label2.Name = "label2";
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            resources.ApplyResources(this.txtPassword, "txtPassword");
            this.txtPassword.Name = "txtPassword";
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            resources.ApplyResources(this.txtConfirm, "txtConfirm");
            this.txtConfirm.Name = "txtConfirm";
            this.txtConfirm.UseSystemPasswordChar = true;
            resources.ApplyResources(this.btnSave, "btnSave");
            this.btnSave.Name = "btnSave";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.txtConfirm);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmEncryption";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }

    public class frmDetailOptions : Form
    {
        /// <summary>
        /// OptionSelected chooses which other fields matter: Contains and DoesNotContain for
        /// Filter, When for FilesSince or FilesBefore. When defaults to the moment the object is
        /// created.
        /// </summary>
        public class DetailOptionSelected
        {
            public enum DetailOption
            {
                AllFiles,
                Filter,
                FilesSince, 
                FilesBefore
            };
            public DetailOption OptionSelected;
            public string Contains = "";
            public string DoesNotContain = "";
            public DateTime When = DateTime.Now;
        }
        private DetailOptionSelected gxSelected;
        private System.ComponentModel.IContainer components;
        private Label label1;
        private RadioButton radAll;
        private Button btnCancel;
        private Button btnOK;
        private RadioButton radFilter;
        private TextBox txtInclude;
        private Label label3;
        private TextBox txtExclude;
        private RadioButton radSince;
        private DateTimePicker dateTimeSince;
        private DateTimePicker dateTimeBefore;
        private RadioButton radBefore;


        /// <summary>
        /// Both pickers show the abbreviated day plus the current culture's short date and time,
        /// and MaxDate blocks future dates. MaxDate is set before Value, and both pickers start
        /// from the same When.
        /// </summary>
        public frmDetailOptions(DetailOptionSelected xSelected)
        {
            this.InitializeComponent();
            this.Icon = Branding.Logo;
            gxSelected = xSelected;
            string sDatePat = DateTimeFormatInfo.CurrentInfo.ShortDatePattern;
            string sTimePat = DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
            string s = "ddd " + sDatePat + " " + sTimePat;

            dateTimeBefore.Format = DateTimePickerFormat.Custom;
            dateTimeBefore.CustomFormat = s;
            dateTimeBefore.MaxDate = DateTime.Now;
            dateTimeSince.Format = DateTimePickerFormat.Custom;
            dateTimeSince.CustomFormat = s;
            dateTimeSince.MaxDate = DateTime.Now;
            // Setting Value raises ValueChanged, which writes the value back into gxSelected.When.
            // Setting the text boxes likewise stores trimmed lowercase copies.
            dateTimeBefore.Value = xSelected.When;
            dateTimeSince.Value = xSelected.When;
            this.txtExclude.Text = xSelected.DoesNotContain;
            this.txtInclude.Text = xSelected.Contains;
            // The designer already checks radAll, so for AllFiles no CheckedChanged fires.
            // Checking any other button here raises its handler, which enables its controls.
            switch (xSelected.OptionSelected)
            {
                case DetailOptionSelected.DetailOption.AllFiles:
                    this.radAll.Checked = true;
                    break;
                case DetailOptionSelected.DetailOption.Filter:
                    this.radFilter.Checked = true;
                    break;
                case DetailOptionSelected.DetailOption.FilesBefore:
                    this.radBefore.Checked = true;
                    break;
                case DetailOptionSelected.DetailOption.FilesSince:
                    this.radSince.Checked = true;
                    break;
                default:
                    break;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// CheckedChanged fires both when the button is checked and when it is unchecked. The
        /// enabled state follows both events, but only the newly checked button writes
        /// OptionSelected.
        /// </summary>
        private void radFilter_CheckedChanged(object sender, EventArgs e)
        {
            txtInclude.Enabled = radFilter.Checked;
            txtExclude.Enabled = radFilter.Checked;
            if (radFilter.Checked)
            {
                gxSelected.OptionSelected = DetailOptionSelected.DetailOption.Filter;
            }
        }

        private void radSince_CheckedChanged(object sender, EventArgs e)
        {
            dateTimeSince.Enabled = radSince.Checked;
            if (radSince.Checked)
            {
                gxSelected.OptionSelected = DetailOptionSelected.DetailOption.FilesSince;
            }
        }

        private void radBefore_CheckedChanged(object sender, EventArgs e)
        {
            dateTimeBefore.Enabled = radBefore.Checked;
            if (radBefore.Checked)
            {
                gxSelected.OptionSelected = DetailOptionSelected.DetailOption.FilesBefore;
            }
        }

        /// <summary>
        /// Cancel returns DialogResult.Cancel through the designer setting, so the caller tells the
        /// two apart. Edits already written into gxSelected remain either way.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void radAll_CheckedChanged(object sender, EventArgs e)
        {
            if (radAll.Checked)
            {
                gxSelected.OptionSelected = DetailOptionSelected.DetailOption.AllFiles;
            }
        }

        /// <summary>
        /// Both pickers are wired to this handler and it reads the sender, so whichever picker
        /// changed last sets the single shared When.
        /// </summary>
        private void dateTimeSince_ValueChanged(object sender, EventArgs e)
        {
            DateTimePicker dtp = (DateTimePicker)sender;
            gxSelected.When = dtp.Value;
        }

        private void txtInclude_TextChanged(object sender, EventArgs e)
        {
            // Normalised for comparison: "  Report.DOC " becomes "report.doc", lowercased with the
            // current culture.
            gxSelected.Contains = txtInclude.Text.Trim().ToLower();
        }

        private void txtExclude_TextChanged(object sender, EventArgs e)
        {
            gxSelected.DoesNotContain = txtExclude.Text.Trim().ToLower();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. radAll starts checked, OK is the Enter button and Cancel the Escape
        /// button, and the window stays on top.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDetailOptions));
            this.label1 = new Label();
            this.radAll = new RadioButton();
            this.btnCancel = new Button();
            this.btnOK = new Button();
            this.radFilter = new RadioButton();
            this.txtInclude = new TextBox();
            this.label3 = new Label();
            this.txtExclude = new TextBox();
            this.radSince = new RadioButton();
            this.dateTimeSince = new DateTimePicker();
            this.dateTimeBefore = new DateTimePicker();
            this.radBefore = new RadioButton();
            this.SuspendLayout();
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            resources.ApplyResources(this.radAll, "radAll");
            this.radAll.Checked = true;
            this.radAll.Name = "radAll";
            this.radAll.TabStop = true;
            this.radAll.UseVisualStyleBackColor = true;
            this.radAll.CheckedChanged += new EventHandler(this.radAll_CheckedChanged);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            resources.ApplyResources(this.radFilter, "radFilter");
            this.radFilter.Name = "radFilter";
            this.radFilter.TabStop = true;
            this.radFilter.UseVisualStyleBackColor = true;
            this.radFilter.CheckedChanged += new EventHandler(this.radFilter_CheckedChanged);
            resources.ApplyResources(this.txtInclude, "txtInclude");
            this.txtInclude.Name = "txtInclude";
            this.txtInclude.TextChanged += new EventHandler(this.txtInclude_TextChanged);
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            resources.ApplyResources(this.txtExclude, "txtExclude");
            this.txtExclude.Name = "txtExclude";
            this.txtExclude.TextChanged += new EventHandler(this.txtExclude_TextChanged);
            resources.ApplyResources(this.radSince, "radSince");
            this.radSince.Name = "radSince";
            this.radSince.TabStop = true;
            this.radSince.UseVisualStyleBackColor = true;
            this.radSince.CheckedChanged += new EventHandler(this.radSince_CheckedChanged);
            resources.ApplyResources(this.dateTimeSince, "dateTimeSince");
            this.dateTimeSince.Format = DateTimePickerFormat.Custom;
            this.dateTimeSince.Name = "dateTimeSince";
            this.dateTimeSince.ValueChanged += new EventHandler(this.dateTimeSince_ValueChanged);
            resources.ApplyResources(this.dateTimeBefore, "dateTimeBefore");
            this.dateTimeBefore.Name = "dateTimeBefore";
            this.dateTimeBefore.ValueChanged += new EventHandler(this.dateTimeSince_ValueChanged);
            resources.ApplyResources(this.radBefore, "radBefore");
            this.radBefore.Name = "radBefore";
            this.radBefore.TabStop = true;
            this.radBefore.UseVisualStyleBackColor = true;
            this.radBefore.CheckedChanged += new EventHandler(this.radBefore_CheckedChanged);
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.radBefore);
            this.Controls.Add(this.dateTimeBefore);
            this.Controls.Add(this.dateTimeSince);
            this.Controls.Add(this.radSince);
            this.Controls.Add(this.txtExclude);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.txtInclude);
            this.Controls.Add(this.radFilter);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.radAll);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "frmDetailOptions";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
