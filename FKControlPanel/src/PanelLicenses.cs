/*
 * Shows and changes the licensing state of the control panel: the machine key, the license key, an
 * optional activation key and an offer to buy or upgrade. RefreshLicenses runs from the
 * constructor and on every visibility change. It calls UpdateKeys to fill the key boxes from
 * frmMain.gxFKLicenses, then picks a status message and a buy/upgrade mode from the main form's
 * Lite, Pro and enterprise flags. Typing a license or activation key fires the TextChanged
 * handlers, which validate and reformat the key and, once it is accepted, hand it to SaveKeys;
 * SaveKeys writes the registry, restarts the service and restarts the main form. The shared
 * gbTextUpdateInProgress flag keeps those handlers from reacting to text the code sets itself, and
 * a non-expiring Pro key first needs an activation key fetched by btnActivate_Click.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Resources;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;
using EvviRix;
using EvviRix.FKCentral;

namespace FKControlPanel
{
	/// <summary>
	/// Hidden from the designer toolbox because the panel can only be built with a frmControlPanel
	/// passed to its constructor.
	/// </summary>
	[System.ComponentModel.ToolboxItem(false)]
	public class PanelLicenses : FKPanel.FKPanel
	{
		/// <summary>
		/// These four controls are public, so other code holding the panel can read or set the
		/// displayed license type, install date and key text.
		/// </summary>
		public System.Windows.Forms.Label labLicenseType;
		public System.Windows.Forms.Label labInstallDate;
		public System.Windows.Forms.TextBox txtLicKey;
		public System.Windows.Forms.TextBox txtMacKey;
		
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtCurrentLicense;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Owner form that holds the parsed licenses (gxFKLicenses), the edition flags and the
		/// service and restart commands every method here relies on.
		/// </summary>
		private frmControlPanel frmMain;
		/// <summary>
		/// True while code, not the user, is changing key text; both TextChanged handlers return at
		/// once when it is set, so programmatic updates never re-trigger validation or saving.
		/// </summary>
		private Boolean gbTextUpdateInProgress;
		private Button btnBuyNow;
		private GroupBox grpBuyNow;
		private GroupBox groupBox2;
		private Label labBuyNow;
		public TextBox txtAcKey;
		private Label labActivate;
		private Button btnActivate;
		private GroupBox grpActivate;
		/// <summary>
		/// Makes sure the bad machine key warning appears at most once per panel instance, even
		/// though RefreshLicenses runs again on every show and hide.
		/// </summary>
		private Boolean bComplainedAboutLicense;
		/// <summary>
		/// Set by RefreshLicenses when the Buy Now button should act as an upgrade for corporate or
		/// evaluation licenses; btnBuyNow_Click then routes to btnUpgrade_Click.
		/// </summary>
		private Boolean gbCorpUpgrade;
		/// <summary>
		/// Set by RefreshLicenses when the Buy Now button should open the purchase web page; it is
		/// checked before gbCorpUpgrade, so it wins if both are set.
		/// </summary>
		private Boolean gbBuyPro;

		public PanelLicenses(frmControlPanel frmCaller)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// frmMain must be assigned before RefreshLicenses, because RefreshLicenses and
			// UpdateKeys read every license fact through it.
			frmMain = frmCaller;
			RefreshLicenses();
		}

		/// <summary>
		/// Rebuilds the whole panel from the main form's current licenses. The try body may leave
		/// through several early returns, and the finally block then sets up the Buy Now group from
		/// whichever of gbBuyPro and gbCorpUpgrade ended up set.
		/// </summary>
		private void RefreshLicenses()
		{
			// Both modes are reset on each refresh, so a mode chosen on an earlier pass cannot
			// carry over.
			gbCorpUpgrade = false;	// don't show gbCorpUpgrade button by default.
			gbBuyPro = false;		// don't show gbBuyPro button by default.

			// These clears run before gbTextUpdateInProgress is set, so they do fire the
			// TextChanged handlers; that does no harm because both handlers ignore empty text.
			labLicenseType.Text = ""; // so that a pre-exisiting red warning box doesn't linger in appearance.
			txtLicKey.Text = "";  // Pro License
			txtAcKey.Text = "";  // Activation Key
			try
			{
				// From here on, text set by UpdateKeys and by the branches below cannot trigger
				// validation or saving in the TextChanged handlers.
				gbTextUpdateInProgress = true;
				UpdateKeys();
				// Look for any obvious problem with installation

				if (!frmMain.gxFKLicenses.keyMacKey.gbValid)
				{
					// Warn 'em if the Mac Keys are wonked.
					if (!bComplainedAboutLicense)
					{
						// The machine key is checked first because no other license state is shown
						// when it is invalid; the method returns right after setting the status
						// text.
						MessageBox.Show(this, Strings.PanelAbout_401, Strings.PanelLicense_BadKey, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
						this.bComplainedAboutLicense = true;
					}
					// The status text is set on every refresh, but the message box is shown only
					// once.
					this.txtCurrentLicense.Text = Strings.PanelAbout_401;
					return;
				}

				// With a bad or missing license key, the status says the level cannot be
				// determined, and the panel offers the corporate upgrade.
				if (!frmMain.gxFKLicenses.keyLicKey.gbValid)
				{
					// they have a blank or corrupted licence key, so we might as well say so.
					
					txtCurrentLicense.Text = Strings.PanelLicenses_626; // "Cannot determine product and license level."
					// Both branches set the same text and flags, so the enterprise flag of an
					// invalid key does not change what the panel shows.
					if (frmMain.gxFKLicenses.keyLicKey.gbFKEnterprise)
					{
						labBuyNow.Text = string.Format(Strings.UpgradeToCorporate, EvviRix.Branding.CorporateProductName, EvviRix.Branding.AgentProductName);
						this.gbBuyPro = false;
						this.gbCorpUpgrade = true;
					}
					else
					{
						labBuyNow.Text = string.Format(Strings.UpgradeToCorporate, EvviRix.Branding.CorporateProductName, EvviRix.Branding.AgentProductName);
						this.gbBuyPro = false;
						this.gbCorpUpgrade = true;
					}
					return;
				}

				// The edition checks run in order Lite, Pro, enterprise; only the first one that
				// matches applies.
				if (frmMain.gbIsFKLite)
				{
					// Lite installs get a free-license status, an empty license key box and the
					// purchase link mode.
					this.txtCurrentLicense.Text = string.Format(Strings.PanelLicenses_LiteMsg, EvviRix.Branding.LiteProductName, EvviRix.Branding.ProfessionalProductName); // "Free License";
					this.txtLicKey.Text = "";
					labLicenseType.Text = string.Format(Strings.PanelLicenses_EnterKey, EvviRix.Branding.ProfessionalProductName); // "To upgrade, please enter a FortKnox Professional license key here.");
					labBuyNow.Text = string.Format(Strings.BuyPro, EvviRix.Branding.ProfessionalProductName); // "Buy FortKnox Professional!";
					this.gbBuyPro = true;
				}
				else if (frmMain.gbIsFKPro)
				{
					// An expiring Pro key is shown as evaluation or expired; either way the buy
					// link stays on and the enter-key prompt is added.
					if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpires)
					{
						if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpired)
						{
							this.txtCurrentLicense.Text = string.Format(Strings.PanelLicenses_603, EvviRix.Branding.ProfessionalProductName); // "Expired FortKnox Professional License";
						}
						else
						{
							this.txtCurrentLicense.Text = string.Format(Strings.PanelLicenses_602, EvviRix.Branding.ProfessionalProductName); // "Evaluation FortKnox Professional License";
						}
						// This appends (+=) to the summary that UpdateKeys already put in
						// labLicenseType, so the user sees the license details and the upgrade
						// prompt together.
						labLicenseType.Text += " "+string.Format(Strings.PanelLicenses_EnterKey, EvviRix.Branding.ProfessionalProductName);// "To upgrade, please enter a FortKnox Professional license key here.");
						labBuyNow.Text = string.Format(Strings.BuyFullPro, EvviRix.Branding.ProfessionalProductName); // "Buy Full FortKnox Professional!";
						this.gbBuyPro = true;
					}
					else
					{
						// A full Pro license locks the key box and turns off the purchase mode;
						// with neither flag set, the finally block hides the Buy Now group.
						this.txtCurrentLicense.Text = string.Format(Strings.PanelLicenses_600, EvviRix.Branding.ProfessionalProductName); // "Full FortKnox Professional License";
						this.txtLicKey.ReadOnly = true;
						this.gbBuyPro = false;
					}
				}
				else if (EvviRix.FKEnterprise.gbEnterpriseEnabled)
				{
					// For enterprise agents the key comes from elsewhere, so it cannot be edited
					// here.
					txtLicKey.ReadOnly = true;
					// If an activation key already exists, it is shown and only its Activate
					// button is hidden; with no key, the whole activation group is hidden.
					if (frmMain.gxFKLicenses.keyAcKey.gsAcKey.Length > 0)
					{
						this.txtAcKey.Text = frmMain.gxFKLicenses.keyAcKey.gsAcKey;
						this.btnActivate.Visible = false; // Lock the Activation Key option.
					}
					else
					{
						grpActivate.Visible = false;
					}
					this.gbBuyPro = false;
					if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpires)
					{
						// Only an expiring agent license offers the corporate upgrade; a
						// production license leaves both flags false, so the Buy Now group is
						// hidden.
						txtCurrentLicense.Text = string.Format(Strings.PanelLicenses_602, EvviRix.Branding.AgentProductName, EvviRix.Branding.EvaluationPeriod); // evaluation license.
						labBuyNow.Text = string.Format(Strings.GetBetterCorporateLicense,
							                           EvviRix.Branding.AgentProductName,
							                           EvviRix.Branding.PolicyServerProductName);
						this.gbCorpUpgrade = true;
					}
					else
					{
						// production license
						txtCurrentLicense.Text = string.Format(Strings.PanelLicenses_600, EvviRix.Branding.AgentProductName); // "Agent License"; // production license
					}
				} else {
					// Reached when the main form reports none of Lite, Pro or enterprise.
					MessageBox.Show(this, "INTERNAL ERROR -- unknown license state ???", "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
			}
			finally
			{
				// Runs after every path, including the early returns above. The button is centred
				// in its group, e.g. a parent 300 pixels wide and a button 100 wide give Left =
				// (300 - 100) / 2 = 100.
				if (gbBuyPro)
				{
					this.btnBuyNow.Text = Strings.BuyNow;
					this.btnBuyNow.Left = (this.btnBuyNow.Parent.Width - this.btnBuyNow.Width) / 2;
				}
				else if (gbCorpUpgrade)
				{
					this.btnBuyNow.Text = Strings.PanelLicenses_592; // "Upgrade to a Permanent License";
					this.btnBuyNow.Left = (this.btnBuyNow.Parent.Width - this.btnBuyNow.Width) / 2;
				}
				else
				{
					// Nothing in this class makes grpBuyNow visible again after this point.
					this.grpBuyNow.Visible = false;
				}
				// Cleared in finally so an exception in the branches above cannot leave the
				// TextChanged handlers switched off for good.
				gbTextUpdateInProgress = false;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelLicenses));
            this.labLicenseType = new System.Windows.Forms.Label();
            this.labInstallDate = new System.Windows.Forms.Label();
            this.txtLicKey = new System.Windows.Forms.TextBox();
            this.txtMacKey = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.txtCurrentLicense = new System.Windows.Forms.TextBox();
            this.btnBuyNow = new System.Windows.Forms.Button();
            this.grpBuyNow = new System.Windows.Forms.GroupBox();
            this.labBuyNow = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnActivate = new System.Windows.Forms.Button();
            this.txtAcKey = new System.Windows.Forms.TextBox();
            this.labActivate = new System.Windows.Forms.Label();
            this.grpActivate = new System.Windows.Forms.GroupBox();
            this.grpBuyNow.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.grpActivate.SuspendLayout();
            this.SuspendLayout();
            // 
            // labPanelTitle
            // 
            resources.ApplyResources(this.labPanelTitle, "labPanelTitle");
            // 
            // labLicenseType
            // 
            resources.ApplyResources(this.labLicenseType, "labLicenseType");
            this.labLicenseType.Name = "labLicenseType";
            // 
            // labInstallDate
            // 
            resources.ApplyResources(this.labInstallDate, "labInstallDate");
            this.labInstallDate.Name = "labInstallDate";
            // 
            // txtLicKey
            // 
            this.txtLicKey.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            resources.ApplyResources(this.txtLicKey, "txtLicKey");
            this.txtLicKey.Name = "txtLicKey";
            this.txtLicKey.TextChanged += new System.EventHandler(this.txtLicKey_TextChanged);
            // 
            // txtMacKey
            // 
            this.txtMacKey.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            resources.ApplyResources(this.txtMacKey, "txtMacKey");
            this.txtMacKey.Name = "txtMacKey";
            this.txtMacKey.ReadOnly = true;
            this.txtMacKey.TabStop = false;
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // txtCurrentLicense
            // 
            this.txtCurrentLicense.AcceptsReturn = true;
            this.txtCurrentLicense.BackColor = System.Drawing.SystemColors.Control;
            this.txtCurrentLicense.BorderStyle = System.Windows.Forms.BorderStyle.None;
            resources.ApplyResources(this.txtCurrentLicense, "txtCurrentLicense");
            this.txtCurrentLicense.Name = "txtCurrentLicense";
            this.txtCurrentLicense.ReadOnly = true;
            // 
            // btnBuyNow
            // 
            resources.ApplyResources(this.btnBuyNow, "btnBuyNow");
            this.btnBuyNow.Name = "btnBuyNow";
            this.btnBuyNow.UseVisualStyleBackColor = true;
            this.btnBuyNow.Click += new System.EventHandler(this.btnBuyNow_Click);
            // 
            // grpBuyNow
            // 
            this.grpBuyNow.Controls.Add(this.labBuyNow);
            this.grpBuyNow.Controls.Add(this.btnBuyNow);
            resources.ApplyResources(this.grpBuyNow, "grpBuyNow");
            this.grpBuyNow.Name = "grpBuyNow";
            this.helpProvider1.SetShowHelp(this.grpBuyNow, ((bool)(resources.GetObject("grpBuyNow.ShowHelp"))));
            this.grpBuyNow.TabStop = false;
            // 
            // labBuyNow
            // 
            resources.ApplyResources(this.labBuyNow, "labBuyNow");
            this.labBuyNow.Name = "labBuyNow";
            this.helpProvider1.SetShowHelp(this.labBuyNow, ((bool)(resources.GetObject("labBuyNow.ShowHelp"))));
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.txtCurrentLicense);
            this.groupBox2.Controls.Add(this.txtLicKey);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.labInstallDate);
            this.groupBox2.Controls.Add(this.labLicenseType);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.txtMacKey);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // btnActivate
            // 
            resources.ApplyResources(this.btnActivate, "btnActivate");
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.UseVisualStyleBackColor = true;
            this.btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
            // 
            // txtAcKey
            // 
            this.txtAcKey.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            resources.ApplyResources(this.txtAcKey, "txtAcKey");
            this.txtAcKey.Name = "txtAcKey";
            this.txtAcKey.ReadOnly = true;
            this.helpProvider1.SetShowHelp(this.txtAcKey, ((bool)(resources.GetObject("txtAcKey.ShowHelp"))));
            this.txtAcKey.TextChanged += new System.EventHandler(this.txtAcKey_TextChanged);
            // 
            // labActivate
            // 
            resources.ApplyResources(this.labActivate, "labActivate");
            this.labActivate.Name = "labActivate";
            this.helpProvider1.SetShowHelp(this.labActivate, ((bool)(resources.GetObject("labActivate.ShowHelp"))));
            // 
            // grpActivate
            // 
            this.grpActivate.Controls.Add(this.btnActivate);
            this.grpActivate.Controls.Add(this.labActivate);
            this.grpActivate.Controls.Add(this.txtAcKey);
            resources.ApplyResources(this.grpActivate, "grpActivate");
            this.grpActivate.Name = "grpActivate";
            this.helpProvider1.SetShowHelp(this.grpActivate, ((bool)(resources.GetObject("grpActivate.ShowHelp"))));
            this.grpActivate.TabStop = false;
            // 
            // PanelLicenses
            // 
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.grpActivate);
            this.Controls.Add(this.grpBuyNow);
            this.Name = "PanelLicenses";
            this.VisibleChanged += new System.EventHandler(this.PanelLicenses_VisibleChanged);
            this.Controls.SetChildIndex(this.grpBuyNow, 0);
            this.Controls.SetChildIndex(this.grpActivate, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.labPanelTitle, 0);
            this.grpBuyNow.ResumeLayout(false);
            this.grpBuyNow.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.grpActivate.ResumeLayout(false);
            this.grpActivate.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Asks the license web service for an activation key that matches this machine key and the
		/// typed license key. Besides the Activate button, txtLicKey_TextChanged calls it with null
		/// arguments, which this method never reads.
		/// </summary>
		private void btnActivate_Click(object sender, System.EventArgs e)
		{
			// The main form is disabled with a wait cursor during the blocking web call; the
			// finally block restores both on every exit, including the early returns from the
			// catch blocks.
			frmMain.Enabled = false;
			frmMain.Cursor = Cursors.WaitCursor;

            string sAcKey = "";
            // Lets the disabled state and wait cursor paint before the synchronous call blocks the
            // UI thread.
            Application.DoEvents();  // give the computer a fleeting moment to acknowledge the User Interface instructions.
			EvviRix.FKCentral.FKCentral webService = new EvviRix.FKCentral.FKCentral();
			try
			{
				// Add the license
				string sFkEnterpriseReply, sClientVersion, sLicKey;
                try {
                    sFkEnterpriseReply = "";
                    // Client description sent to the service: machine name, numeric OS version and
                    // OS description, joined with semicolons.
                    sClientVersion = String.Concat(System.Environment.MachineName, ";", System.Environment.OSVersion.Version.ToString(), ";", System.Environment.OSVersion.VersionString);
                    webService.Url = EvviRix.Branding.LicenseURL;
                    sLicKey = txtLicKey.Text;
                    // SOAP 1.2 is set before the call; the subcode read in the SoapException
                    // handler below is a SOAP 1.2 fault field.
                    webService.SoapVersion = SoapProtocolVersion.Soap12;
                    sAcKey = webService.ActivateLicense(frmMain.gxFKLicenses.keyMacKey.gsMacKey,
                        ref  sLicKey,
                        ref  sFkEnterpriseReply,
                        System.Environment.UserName,
                        sClientVersion,
                        EvviRix.FKEnterprise.gsClientVersion);
                } catch (SoapException soapEx) // if there is no network, the web call will fault.
                {
                    // By default the user sees the fault message and the log gets the full
                    // exception text.
                    String sMsg = soapEx.Message;
                    string sException = soapEx.ToString();
                    // If the fault carries a subcode name, a localized string named "Activate_"
                    // plus that name is looked up, ignoring case. If one is found, it is formatted
                    // with the message as {0} and the full exception as {1}, and the result
                    // replaces both the shown and the logged text.
                    if (soapEx.SubCode != null &&
                        soapEx.SubCode.Code != null &&
                        soapEx.SubCode.Code.Name.Length > 0)
                    {
                        ResourceManager gxRM = new ResourceManager(@"FKControlPanel.Strings", typeof(frmControlPanel).Assembly);
                        gxRM.IgnoreCase = true;
                        string tsTemp = gxRM.GetString("Activate_"+soapEx.SubCode.Code.Name);
                        gxRM.ReleaseAllResources();
                        if (tsTemp != null && tsTemp.Length > 0)
                        {
                            sMsg = string.Format(tsTemp, soapEx.Message, soapEx.ToString());
                            sException = sMsg;
                        }
                    }
                    EvviRix.FKLogging.FKLog(sException, EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
                    // The chosen message is wrapped in the general activation failure text before
                    // it is shown.
                    sMsg = string.Format(Strings.Activate_Failed, sMsg); //"Couldn't connect to FortKnox Anywhere to activate a license key:\n\n" + sMsg);
                    System.Windows.Forms.MessageBox.Show(this,
                        sMsg,
                        Strings.Activate_Failed2, //"Could not activate FKEnterprise"
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    // The return runs the outer finally, so the form is re-enabled, but txtAcKey
                    // below is left unchanged.
                    return;
                } catch (Exception ex) // if there is no network, the web call will fault.
                {
                    // Oh, did i mention ALL exceptions MUST be trapped before FortKnox tries to use this!
                    string sMsg = string.Format(Strings.Activate_GenericFailure, // "Couldn't connect to FortKnox Anywhere to activate a license key ({0}):\n\n{1}",
                                                webService.Url, ex.Message);
                    // Any other failure, such as a network error, is logged and shown with the
                    // service URL that was tried.
                    EvviRix.FKLogging.FKLog(sMsg, EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
                    System.Windows.Forms.MessageBox.Show(this,
                        sMsg,
                        Strings.Activate_Failed2, //"Could not activate FortKnox",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
			} finally
			{
				frmMain.Enabled = true;
				frmMain.Cursor = Cursors.Default;
			}
            // Reached only after a successful call. Setting the text fires txtAcKey_TextChanged
            // with the flag clear, which validates the key and saves it through SaveKeys.
            txtAcKey.Text = FKLicenses.FKLicenseFormat(ref sAcKey); // This needs to display here, even if the user fails to properly save their settings.
		}

		/// <summary>
		/// Validates an activation key as it is typed or filled in by btnActivate_Click. Once the
		/// key is complete and valid, it locks the box and saves the license key and activation key
		/// together.
		/// </summary>
		private void txtAcKey_TextChanged(object sender, EventArgs e)
		{
			// Empty input and programmatic updates are ignored; the first check also makes the
			// clears in RefreshLicenses harmless.
			string sAcKey = txtAcKey.Text.Trim();
			if (sAcKey.Length == 0 || gbTextUpdateInProgress) return;

            // Separator characters do not count toward length, so a key with fewer than 14 other
            // characters is treated as still being typed and is not checked.
            string normalizedActivationKey = sAcKey.Replace(EvviRix.FKLicenses.FK_LICENSE_SSEP, "");
            if (normalizedActivationKey.Length < 14) return;

            // Format it
            EvviRix.FKLicenses.FKLicenseFormat(ref sAcKey);
            // The formatted key is written back only when it differs, and under the flag, so the
            // write does not re-enter this handler.
            if (this.txtAcKey.Text != sAcKey)
            {
                this.gbTextUpdateInProgress = true;
                this.txtAcKey.Text = sAcKey;
                this.gbTextUpdateInProgress = false;
            }

            // Process it
            EvviRix.FKLicenses xLicK = new EvviRix.FKLicenses();
            // The activation key is checked against the license key currently typed in txtLicKey,
            // not the one stored in the main form.
            xLicK.keyLicKey = new EvviRix.FKLicenses.LicKeyClass(txtLicKey.Text);
            if (!xLicK.FKActivationKeyValid(sAcKey, xLicK))
            {
                // On failure the user sees the validator's error text, and the box stays editable
                // for another try.
                MessageBox.Show(this.frmMain,
                    xLicK.ErrorMessage(),
                    Strings.PanelLicenses_591, //"Invalid Activation Key Attempt"
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Lock the key
            this.txtAcKey.ReadOnly = true;
            // Locking before saving stops a second activation while SaveKeys restarts the service.
            this.btnActivate.Enabled = false;

            SaveKeys(xLicK.keyLicKey, sAcKey);
			return;
		}

		/// <summary>
		/// Reacts to a typed license key. Invalid, expired and enterprise keys are refused with a
		/// message; a non-expiring Pro key is sent to activation; any other valid key is saved at
		/// once.
		/// </summary>
		private void txtLicKey_TextChanged(object sender, System.EventArgs e)
		{
			// Ignores text set by RefreshLicenses, UpdateKeys or the reformatting below.
			if (gbTextUpdateInProgress) return;

			string sKey = this.txtLicKey.Text.Trim();
			if (sKey.Length == 0)
			{
				return;
			}

            // The trimmed text is parsed before formatting, and the label reports an invalid key
            // as soon as parsing fails.
            EvviRix.FKLicenses.LicKeyClass xLicKey = new EvviRix.FKLicenses.LicKeyClass(sKey);

			// All the alternative "YOU CAN'T USE THIS KEY!" scenarios
            if (!xLicKey.gbValid)
			{
				this.labLicenseType.Text = Strings.PanelLicenses_618; //"Invalid License Key";
				return;
			}

			// Safe a correctly formatted license key
			EvviRix.FKLicenses.FKLicenseFormat(ref sKey);
			// The formatted key is written back only if it differs, under the flag so this handler
			// is not entered again.
			if (this.txtLicKey.Text != sKey)
			{
				gbTextUpdateInProgress = true;
				this.txtLicKey.Text = sKey;
				gbTextUpdateInProgress = false;
			}

            if (xLicKey.gbLicenseExpired)
			{
				this.labLicenseType.Text = Strings.PanelLicenseExpired;
                MessageBox.Show(this.frmMain, labLicenseType.Text, Strings.PanelLicense_BadKey, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

            // Enterprise keys are refused here; RefreshLicenses shows enterprise licenses
            // read-only instead.
            if (xLicKey.gbFKEnterprise)
			{
                this.labLicenseType.Text=string.Format(Strings.PanelLicense_NotPro,EvviRix.Branding.CorporateProductName,EvviRix.Branding.ProfessionalProductName); // "License Key seems to be Enterprise Edition";
                MessageBox.Show(this.frmMain, this.labLicenseType.Text, Strings.PanelLicense_BadKey, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
			}

            // A Pro key with no expiry date cannot be saved directly. The activation controls are
            // unlocked, and if the user presses OK the web activation starts right away.
            if (xLicKey.gbFKPro && !xLicKey.gbLicenseExpires)
			{
				// Adjust Panel via Activate Option.
				this.txtAcKey.ReadOnly = false;
				this.btnActivate.Enabled = true;
				this.labLicenseType.Text = Strings.PanelLicenses_601; // "Not an END USER License";

                DialogResult xResult = MessageBox.Show(this.frmMain, 
                    string.Format(Strings.PanelLicenses_Activate, EvviRix.Branding.SupportEmail, EvviRix.Branding.SupportPhone),
                    Strings.PanelLicenses_Activate2, // "Requires Activation",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning);
                // On Cancel nothing is saved; the activation box stays unlocked for later use.
                if (xResult == DialogResult.Cancel) return; // they're a potential threat, so they cannot use it.
                btnActivate_Click(null, null);
                return; // we attempted to activate, so this KeyBox should be left alone now.
			}
            // Reached for valid keys that are not expired, not enterprise and not non-expiring Pro
            // (for example an expiring Pro key); no activation key is stored.
            SaveKeys(xLicKey, null); // save a Pro or Desktop key if there is no Activation Key changes required.
		}

        /// <summary>
        /// Writes the accepted keys to the local machine registry, then restarts the service and
        /// the main form so the new license takes effect. Each step reports its own failure and the
        /// later steps still run.
        /// </summary>
        private unsafe void SaveKeys(EvviRix.FKLicenses.LicKeyClass xLicKey, string sAcKey)
        {
            // Moving from a Lite machine key to a non-Lite license keeps the old machine key as
            // OldMacKey and stores a fresh one from FKTargets.FKMacKey(); any error here is
            // swallowed.
            if (!xLicKey.gbFKLite && frmMain.gxFKLicenses.keyMacKey.gbIsLiteMacKey)
            {
                try
                {
                    RegistryKey xRegKey = Registry.LocalMachine.CreateSubKey(EvviRix.FKSync.REGISTRY_LICENSES_KEY);
                    xRegKey.SetValue("OldMacKey", frmMain.gxFKLicenses.keyMacKey.gsMacKey);
                    string valbevio = new string(EvviRix.FKTargets.FKMacKey());
                    xRegKey.SetValue("MacKey", valbevio);
                    xRegKey.Close();
                }
                catch { }
            }

            // Stays set through the message boxes and the restart below and is cleared only in the
            // final finally block.
            gbTextUpdateInProgress = true;

            // Save the new license key and notify.
            try
            {
                RegistryKey xRegKey = Registry.LocalMachine.CreateSubKey(EvviRix.FKLicenses.FKLICENSE_REG_KEYS);
                xRegKey.SetValue("FKLicKey", xLicKey.gsLicKey);

                // The activation key is written only when one is given, so a plain license save
                // leaves any stored FKAcKey as it is.
                if (sAcKey != null && sAcKey.Length > 0)
                {
                    xRegKey.SetValue("FKAcKey", sAcKey);
                }

                xRegKey.Close();
                MessageBox.Show(this,
                    Strings.PanelLicenses_620, // "LICENSE KEYS SAVED",
                    Strings.PanelLicenses_621); // "License file saved");

                // The saved license key is written to the log after the confirmation.
                EvviRix.FKLogging.FKLog(Strings.PanelLicenses_622 + xLicKey.gsLicKey);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    Strings.PanelLicenses_610 + ex.Message, //"Error saving license key\n",
                    Strings.PanelLicenses_611); //"License Key Error");
                EvviRix.FKLogging.FKLog(Strings.PanelLicenses_625 + ex.Message, EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
            }

            try
            {
                try
                {
                    System.ServiceProcess.ServiceControllerStatus svcStatus;
                    string sErr;

                    // Process it
                    EvviRix.FKTargets.ManageService("FKService", "Stop", out svcStatus, out sErr);

                    if (xLicKey.gbFKPro && !EvviRix.FKTargets.ManageService("FKService", "Start", out svcStatus, out sErr))
                    {
                        throw new Exception(sErr);
                    }

                    // Asks the main form to reload and restart once the user has seen the closing
                    // notice.
                    frmMain.FKCommand("Reload");
                    MessageBox.Show(this, 
                        Strings.PanelLicenses_Closing, // "Restart to Apply Settings", 
                        Strings.PanelLicenses_Closing2); // "Closing");
                    frmMain.Restart();
                }
                catch (Exception ex)
                {
                    // Failures from the service or the restart are shown with the system's text
                    // and logged; the registry write above stays in place.
                    MessageBox.Show(this, 
                        string.Format(Strings.PanelLicenses_Restart, ex.Message), // "Note: The agent couldn't restart automatically or it couldn't be restarted.\n\nIf you see a message that FK can't initialize - please restart the computer.\n\nSystem Reply:\n", 
                        Strings.PanelLicenses_Restart2, // "Unable to restart FKService", 
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Warning);
                    EvviRix.FKLogging.FKLog(Strings.PanelLicenses_625 + ex.Message, EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
                }
            } finally
            {
                // In finally so the TextChanged handlers work again even if showing the error
                // fails.
                gbTextUpdateInProgress = false;
            }
        }

        /// <summary>
        /// Reports the current keys. If any Activation Key exists, it is displayed and a warning is issued if the Activation Key is invalid.
        /// </summary>
        private void UpdateKeys()
        {
            // The machine key and install date are always filled in; the date is shown only when
            // the machine key is valid, in local time.
            txtMacKey.Text = frmMain.gxFKLicenses.keyMacKey.gsMacKey;
            if (frmMain.gxFKLicenses.keyMacKey.gbValid)
            {
                labInstallDate.Text = String.Format(Strings.PanelLicenses_593, // "Installed {0}",
                    EvviRix.FKFilename.PrettyTimestamp(frmMain.gxFKLicenses.keyMacKey.gDateTime.ToLocalTime()));
            }
            else
            {
                labInstallDate.Text = "";
            }

            // Lite installs stop here, so their license box and summary label stay as
            // RefreshLicenses left them.
            if (frmMain.gbIsFKLite) return;				// nothing else to do for lite.

            // Safe only because RefreshLicenses set gbTextUpdateInProgress first; otherwise this
            // would re-run txtLicKey_TextChanged and could save the key again.
            txtLicKey.Text = frmMain.gxFKLicenses.keyLicKey.gsLicKey;

            if (!frmMain.gxFKLicenses.keyLicKey.gbValid)
            {
                return; //nothing to interpret as the license key is bogus or missing.
            }

            string sMsg = "";

            // The edition name is chosen in order administrator, enterprise, Pro, Lite; the first
            // flag that matches wins.
            if (frmMain.gxFKLicenses.keyLicKey.gbFKAdministrator)
            {
                sMsg += EvviRix.Branding.PolicyServerProductName;
            }
            else if (frmMain.gxFKLicenses.keyLicKey.gbFKEnterprise)
            {
                sMsg += EvviRix.Branding.CorporateProductName;
            }
            else if (frmMain.gxFKLicenses.keyLicKey.gbFKPro)
            {
                sMsg += EvviRix.Branding.ProfessionalProductName;
            }
            else if (frmMain.gbIsFKLite)
            {
                sMsg += EvviRix.Branding.LiteProductName;
            }
            else
            {
                sMsg += EvviRix.Branding.ShortProductName + " (Unknown)";
            }

            // A user count of 0 means unlimited users, a count of 1 adds nothing, and a larger
            // count such as 5 adds the N_Users text formatted with 5.
            if (frmMain.gxFKLicenses.keyLicKey.giLicUsers == 0)
            {
                sMsg = sMsg + ", " + Strings.UnlimitedUsers;
            }
            else if (frmMain.gxFKLicenses.keyLicKey.giLicUsers > 1)
            {
                sMsg = sMsg + ", " + String.Format(Strings.N_Users, frmMain.gxFKLicenses.keyLicKey.giLicUsers);
            }

            // The summary ends with either the expiry or expired date in long date format, or the
            // no-expiry text.
            if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpires)
            {
                if (frmMain.gxFKLicenses.keyLicKey.gbLicenseExpired)
                {
                    sMsg = sMsg + ", " + Strings.PanelAbout_415 + frmMain.gxFKLicenses.keyLicKey.gDateTime.ToString("D");
                }
                else
                {
                    sMsg = sMsg + ", " + Strings.PanelAbout_416 + frmMain.gxFKLicenses.keyLicKey.gDateTime.ToString("D");
                }
            }
            else
            {
                sMsg = sMsg + ", " + Strings.NoExpDate;
            }
            labLicenseType.Text = sMsg;

            // If there is an Activation Key, let's show it.
            // if it is invalid, tell the user they have a problem.
            if (frmMain.gxFKLicenses.keyAcKey.gsAcKey.Length > 0)
            {
                // A stored activation key that is invalid is reported with the license object's
                // error text and is not put in the box.
                if (!frmMain.gxFKLicenses.keyAcKey.gbValid)
                {
                    string sMessage = frmMain.gxFKLicenses.ErrorMessage(); // "Bogus Activation Key";

                    System.Windows.Forms.MessageBox.Show(sMessage, "Invalid Activation Key Format");
                    return;
                }
                txtAcKey.Text = frmMain.gxFKLicenses.keyAcKey.gsAcKey;
            }

        }

        /// <summary>
        /// Runs on both show and hide, so the panel reloads every time it is switched to.
        /// </summary>
        private void PanelLicenses_VisibleChanged(object sender, System.EventArgs e)
        {
            RefreshLicenses();
        }

        /// <summary>
        /// Rebuilds the licenses in the main form, redraws this panel and refreshes the About panel
        /// if one is registered under "PanelAbout"; any failure there is ignored.
        /// </summary>
        private void RenewLicenses()
        {
            frmMain.InitLicenses();
            this.RefreshLicenses();
            try
            {
                PanelAbout xAbout = (PanelAbout)frmMain.hashPanels["PanelAbout"];
                xAbout.ShowAbout();
            }
            catch
            { }
        }

        /// <summary>
        /// Upgrade action, called by btnBuyNow_Click when gbCorpUpgrade is set. An expiring
        /// enterprise license is renewed automatically; every other case opens the AskForFKEA
        /// dialog.
        /// </summary>
        private void btnUpgrade_Click(object sender, System.EventArgs e)
        {
            // This is now the Buy Now button.
            if (frmMain.gxFKLicenses.keyLicKey.gbFKEnterprise &&
                frmMain.gxFKLicenses.keyLicKey.gbLicenseExpires)
            {
                // The current key is remembered so the outcome message can tell whether renewal
                // actually changed it.
                string sOldKey = frmMain.gxFKLicenses.keyLicKey.gsLicKey;

                // Turn the cursors into egg timers and lock out usage.
                frmMain.Cursor = Cursors.WaitCursor;
                frmMain.Enabled = false;

                string sMsg;
                bool bGotLicense;

                EvviRix.FKEnterprise.InitFKEA(true);  //kind of a daft idea to include the start FK agent service in this function, but i don't think it will hurt anything
                try
                {
                    System.ServiceProcess.ServiceControllerStatus status;
                    // If the service reports it is running, the license is fetched through the
                    // service; if the status query fails or the service is stopped, it is fetched
                    // directly.
                    if (EvviRix.FKTargets.ManageService("fkservice", "status", out status, out sMsg) && status == System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        bGotLicense = EvviRix.FKEnterprise.GetLicenseFromService("", out sMsg);
                    }
                    else
                    {
                        bGotLicense = EvviRix.FKEnterprise.GetLicenseKeyFromFKEA("", out sMsg);
                    }
                    if (!bGotLicense)
                    {
                        // warn the user that we had a problem obtaining the license.
                        System.Windows.Forms.MessageBox.Show(this, Strings.AskForFKEA_50 + "\n" + sMsg, Strings.AskForFKEA_51, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // The return runs the finally, so the main form is unlocked again.
                        return;
                    }
                }
                finally
                {
                    // Restore order to the world...
                    frmMain.Enabled = true;
                    frmMain.Cursor = Cursors.Default;
                }

                RenewLicenses();
                // An unchanged key after renewal gets a different informational message than a new
                // one.
                if (sOldKey == frmMain.gxFKLicenses.keyLicKey.gsLicKey)
                {
                    System.Windows.Forms.MessageBox.Show(this, Strings.PanelLicenses_646, Strings.PanelLicenses_647, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(this, Strings.PanelLicenses_648, Strings.AskForFKEA_49, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
            {
                // Via the form by itself.
                Form xfrm = new AskForFKEA(true, false);
                // The panel is refreshed unless the dialog was cancelled.
                DialogResult dlgResult = xfrm.ShowDialog();
                if (dlgResult != DialogResult.Cancel)
                {
                    RenewLicenses();
                }
            }
        }

        /// <summary>
        /// Either opens the purchase web page or runs the upgrade, depending on the mode
        /// RefreshLicenses chose; with neither mode set the group is hidden and a click does
        /// nothing.
        /// </summary>
        private void btnBuyNow_Click(object sender, System.EventArgs e)
        {
            if (gbBuyPro)
            {
                String sURL = EvviRix.Branding.BuyURL;
                Process.Start(sURL);
            }
            else if (gbCorpUpgrade)
            {
                btnUpgrade_Click(sender, e);
            }
        }
    }
}
