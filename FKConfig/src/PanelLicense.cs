/*
 * Shows and edits the licence state: the machine key, the licence key and the activation key, all
 * read through FKLicenses. RefreshLicenses rebuilds that state, fills the boxes and decides, case
 * by case, whether Next is enabled. Typing a licence key validates it at once. A current Pro key
 * triggers online activation through FKCentral, and the returned key is written into the
 * activation box. That box's change handler validates the key and calls SaveKeys. SaveKeys writes
 * the keys to the registry, restarts the service, asks the driver to reload and ends with
 * RefreshLicenses. gbTextUpdateInProgress stops text set by code from re-entering the handlers.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace FKConfig
  {
  public class PanelLicense : ConfigPanel
    {
    private System.ComponentModel.IContainer components;
    public System.Windows.Forms.TextBox txtLicKey;
    private System.Windows.Forms.Label labActivate;
    public System.Windows.Forms.TextBox txtAcKey;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    public System.Windows.Forms.TextBox txtMacKey;
    private System.Windows.Forms.Label labInstallDate;
    private System.Windows.Forms.Label labLicenseType;
    private System.Windows.Forms.Label labAcKeyInfo;
    private System.Windows.Forms.Label labEnterLicenseKey;
    private System.Windows.Forms.Label labUseCurrent;
    /// <summary>
    /// Rebuilt by every RefreshLicenses call; the handlers read the current machine key and
    /// activation key from it.
    /// </summary>
    private EvviRix.FKLicenses gxLicenses;
    /// <summary>
    /// True while code, not the user, sets a key box's text, so the TextChanged handlers ignore
    /// that change.
    /// </summary>
    private bool gbTextUpdateInProgress;

    protected override void Dispose(bool disposing)
      {
      if (disposing && (components != null))
        {
        components.Dispose();
        }
      base.Dispose(disposing);
      }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
      {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelLicense));
      this.txtLicKey = new System.Windows.Forms.TextBox();
      this.labActivate = new System.Windows.Forms.Label();
      this.txtAcKey = new System.Windows.Forms.TextBox();
      this.label1 = new System.Windows.Forms.Label();
      this.label2 = new System.Windows.Forms.Label();
      this.txtMacKey = new System.Windows.Forms.TextBox();
      this.labInstallDate = new System.Windows.Forms.Label();
      this.labLicenseType = new System.Windows.Forms.Label();
      this.labAcKeyInfo = new System.Windows.Forms.Label();
      this.labEnterLicenseKey = new System.Windows.Forms.Label();
      this.labUseCurrent = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // txtLicKey
      // 
      this.txtLicKey.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
      resources.ApplyResources(this.txtLicKey, "txtLicKey");
      this.txtLicKey.Name = "txtLicKey";
      this.txtLicKey.TextChanged += new System.EventHandler(this.txtLicKey_TextChanged);
      // 
      // labActivate
      // 
      resources.ApplyResources(this.labActivate, "labActivate");
      this.labActivate.Name = "labActivate";
      // 
      // txtAcKey
      // 
      this.txtAcKey.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
      resources.ApplyResources(this.txtAcKey, "txtAcKey");
      this.txtAcKey.Name = "txtAcKey";
      this.txtAcKey.ReadOnly = true;
      this.txtAcKey.TextChanged += new System.EventHandler(this.txtAcKey_TextChanged);
      // 
      // label1
      // 
      resources.ApplyResources(this.label1, "label1");
      this.label1.Name = "label1";
      // 
      // label2
      // 
      resources.ApplyResources(this.label2, "label2");
      this.label2.Name = "label2";
      // 
      // txtMacKey
      // 
      this.txtMacKey.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
      resources.ApplyResources(this.txtMacKey, "txtMacKey");
      this.txtMacKey.Name = "txtMacKey";
      this.txtMacKey.ReadOnly = true;
      this.txtMacKey.TabStop = false;
      // 
      // labInstallDate
      // 
      resources.ApplyResources(this.labInstallDate, "labInstallDate");
      this.labInstallDate.Name = "labInstallDate";
      // 
      // labLicenseType
      // 
      resources.ApplyResources(this.labLicenseType, "labLicenseType");
      this.labLicenseType.Name = "labLicenseType";
      // 
      // labAcKeyInfo
      // 
      resources.ApplyResources(this.labAcKeyInfo, "labAcKeyInfo");
      this.labAcKeyInfo.Name = "labAcKeyInfo";
      // 
      // labEnterLicenseKey
      // 
      resources.ApplyResources(this.labEnterLicenseKey, "labEnterLicenseKey");
      this.labEnterLicenseKey.Name = "labEnterLicenseKey";
      // 
      // labUseCurrent
      // 
      resources.ApplyResources(this.labUseCurrent, "labUseCurrent");
      this.labUseCurrent.Name = "labUseCurrent";
      // 
      // PanelLicense
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.labUseCurrent);
      this.Controls.Add(this.labEnterLicenseKey);
      this.Controls.Add(this.labAcKeyInfo);
      this.Controls.Add(this.labLicenseType);
      this.Controls.Add(this.labInstallDate);
      this.Controls.Add(this.txtLicKey);
      this.Controls.Add(this.labActivate);
      this.Controls.Add(this.txtAcKey);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.txtMacKey);
      this.Name = "PanelLicense";
      this.ResumeLayout(false);
      this.PerformLayout();

      }

    #endregion

    #region Constructor

    public PanelLicense(frmFKConfig frmCaller)
      : base(frmCaller)
      {
      InitializeComponent();
      this.Name = "PanelLicense";
      }

    #endregion

    public override void PanelEnter()
      {
      base.PanelEnter();

      frmMain.labTitle.Text=String.Format( Strings.LicenseTitle, EvviRix.Branding.ShortProductName );
      frmMain.labSubtitle.Text=Strings.LicenseSubtitle;

      //The first panel doesn't have a back button.
      frmMain.btnBack.Enabled = false;

      RefreshLicenses();
      }

    public override Control PanelNext()
      {
      base.PanelNext();
      return frmMain.PanelFileGroups;
      }

    private void DisplayAcKey()
      {
      DisplayAcKey(gxLicenses.keyAcKey.gsAcKey);
      }

    private void DisplayAcKey(string sAcKey)
      {
      gbTextUpdateInProgress = true;
      // Setting Text raises TextChanged synchronously; the flag around it makes the handler return
      // at once.
      txtAcKey.Text = sAcKey;
      gbTextUpdateInProgress = false;
      return;
      }

    private void DisplayLicKey()
      {
      DisplayLicKey(gxLicenses.keyLicKey.gsLicKey);
      }

    private void DisplayLicKey(string sLicKey)
      {
      gbTextUpdateInProgress = true;
      txtLicKey.Text = sLicKey;
      gbTextUpdateInProgress = false;
      return;
      }

    private void RefreshLicenses()
      {
      gxLicenses = new EvviRix.FKLicenses(); //Mac key, Lic key, AC key all set valid or invalid

      //This is a critical failure
      if (!gxLicenses.keyMacKey.gbValid)
        {
        // The whole main form is closed, so nothing else on this panel runs.
        System.Windows.Forms.MessageBox.Show(Strings.LicenseBadMacKey);
        frmMain.Close();
        return;
        }

      txtMacKey.Text = gxLicenses.keyMacKey.gsMacKey;
      labInstallDate.Text = (String.Format(Strings.LicenseInstalled, gxLicenses.keyMacKey.gDateTime.ToLocalTime().ToString("G")));

      //If a key is present and it's not valid, it can't be of any corporate type. The service and driver will
      //already have detected that and will be responsible for ruthless censorship if necessary.

      if (gxLicenses.keyLicKey.gbFKEnterprise || gxLicenses.keyLicKey.gbFKAdministrator)
        {
        // Enterprise or Administrator keys are refused here, and the main form is closed.
        System.Windows.Forms.MessageBox.Show("INTERNAL ERROR - invalid license key: " + gxLicenses.keyLicKey.gsLicKey);
        frmMain.Close();
        return;
        }

      DisplayAcKey(); //No big harm if it's invalid
      labAcKeyInfo.Text = "";

      if (gxLicenses.keyLicKey.gbLicenseExpires)
        {
        DisplayLicKey(""); //If it's an old key, clear it out so they can drop in an HONK INSANE 20-something key
        }
      else
        {
        DisplayLicKey();
        }

      // Starts from a state with Next disabled and the helper labels blank; each case below turns
      // on only what it needs.
      labEnterLicenseKey.Text = "";
      labLicenseType.Text = "";
      labUseCurrent.Visible = false;
      frmMain.btnNext.Enabled = false;

      //FreeKeepLite
      if (gxLicenses.keyLicKey.gbFKLite)
        {
        // For a Lite licence both key boxes are cleared and Next is allowed, so the user may go on
        // without entering a key.
        DisplayLicKey("");
        DisplayAcKey("");
        labLicenseType.Text = Strings.LicenseEnter;
        frmMain.btnNext.Enabled = true;
        return;
        }

      //Expired
      if (gxLicenses.keyLicKey.gbLicenseExpired)
        {
        // An expired key leaves Next disabled until a new key is entered.
        labLicenseType.Text = String.Format(Strings.LicenseExpired, gxLicenses.keyLicKey.gDateTime.Date.ToString("d"));
        labEnterLicenseKey.Text = Strings.LicenseEnter;
        DisplayAcKey("");
        return;
        }

      //Not yet activated or about to expire
      if (gxLicenses.keyLicKey.gbLicenseExpires)
        {
        // Next is allowed and labUseCurrent is shown, so the user can go on with the current
        // time-limited key.
        labLicenseType.Text = String.Format(Strings.LicenseExpires, gxLicenses.keyLicKey.gDateTime.Date.ToString("d"));
        labEnterLicenseKey.Text = Strings.LicenseEnter;
        DisplayAcKey("");
        frmMain.btnNext.Enabled = true;
        labUseCurrent.Visible = true;
        return;
        }

      //FKService and/or the driver probably just expired the key, so it just went from valid to invalid
      if (!(gxLicenses.keyLicKey.gbValid))
        {
        // An invalid key leaves Next disabled and clears the activation box.
        labLicenseType.Text = Strings.LicenseInvalid;
        labEnterLicenseKey.Text = Strings.LicenseEnter;
        DisplayAcKey("");
        return;
        }

      // Only a valid licence key that has a valid activation key reaches this point with Next
      // enabled; otherwise Next stays disabled.
      if (gxLicenses.keyAcKey.gbValid) //EPY or PRO with activation key already entered
        {
        txtLicKey.ReadOnly = true;
        frmMain.btnNext.Enabled = true;
        }
      }

    private void txtLicKey_TextChanged(object sender, EventArgs e)
      {
      if (gbTextUpdateInProgress)
        {
        return;
        }

      // An empty box does nothing, and a key that does not parse only shows the invalid label
      // while the user keeps typing.
      string sNewLic = txtLicKey.Text.Trim();
      if (sNewLic.Length == 0)
        {
        return;
        }

      //Find out what this would be as a license key
      EvviRix.FKLicenses.LicKeyClass xNewLicKey = new EvviRix.FKLicenses.LicKeyClass(sNewLic);

      if (!xNewLicKey.gbValid)
        {
        labLicenseType.Text = Strings.LicenseInvalid;
        return;
        }

      // FKLicenseFormat rewrites the key in place; the box is updated only when that changes it,
      // and through DisplayLicKey so this handler is not re-entered.
      EvviRix.FKLicenses.FKLicenseFormat(ref sNewLic);

      if (this.txtLicKey.Text != sNewLic) 
        {
        DisplayLicKey(sNewLic);
        }

      //Have they got an old one?
      if (xNewLicKey.gbLicenseExpired)
        {
        labLicenseType.Text = Strings.LicenseOld;
        System.Windows.Forms.MessageBox.Show(frmMain, labLicenseType.Text, Strings.LicenseBadKey, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        RefreshLicenses();
        return;
        }

      if (xNewLicKey.gbFKEnterprise)
        {
        labLicenseType.Text = string.Format(Strings.LicenseNotPro, EvviRix.Branding.CorporateProductName, EvviRix.Branding.ProfessionalProductName);
        System.Windows.Forms.MessageBox.Show(frmMain, labLicenseType.Text, Strings.LicenseBadKey, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        RefreshLicenses();
        return;
        }

      //If you've got a pro lic key you also need to enter an activation key
      if (xNewLicKey.gbFKPro && !xNewLicKey.gbLicenseExpires)
        {
        txtAcKey.ReadOnly = false;
        labAcKeyInfo.Text = Strings.LicenseActivateManual;
        labLicenseType.Text = Strings.LicenseActivating;
        this.btnActivate_Click(null, null);
        return;
        }

      // Any other valid key, such as a time-limited one, is saved at once without an activation
      // key.
      SaveKeys(xNewLicKey, null);
      }

    private unsafe void SaveKeys(EvviRix.FKLicenses.LicKeyClass xLicKey, string sAcKey)
      {
      //Save a copy of the "old" MacKey so we know we're still an old Lite install
      //This will be passed to the licensing web server if we are upgrading from Lite to something else
      if (!(xLicKey.gbFKLite) && gxLicenses.keyMacKey.gbIsLiteMacKey)
        {
        try
          {
          // Registry errors in this step are swallowed; the licence key is still saved below.
          Microsoft.Win32.RegistryKey xReg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(EvviRix.FKSync.REGISTRY_LICENSES_KEY);
          xReg.SetValue("OldMacKey", this.gxLicenses.keyMacKey.gsMacKey);

          //We're about to generate a new MacKey...
          string sNewMacKey = new string(EvviRix.FKTargets.FKMacKey());
          xReg.SetValue("MacKey", sNewMacKey);
          xReg.Close();
          }
        catch
          {
          }
        }

      // Keeps both TextChanged handlers inactive while the keys are stored and the service is
      // restarted; the finally below resets the flag.
      gbTextUpdateInProgress = true;
      try
        {
        Microsoft.Win32.RegistryKey xReg = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(EvviRix.FKLicenses.FKLICENSE_REG_KEYS);
        xReg.SetValue("FKLicKey", xLicKey.gsLicKey);
        // The activation key is written only when one was given; a null or empty key leaves any
        // stored value as it is.
        if (sAcKey != null && sAcKey.Length > 0)
          {
          xReg.SetValue("FKAcKey", sAcKey);
          }
        xReg.Close();
        System.Windows.Forms.MessageBox.Show(this, Strings.LicenseSaved, Strings.LicenseSaved2);
        EvviRix.FKLogging.FKLog(Strings.LicenseSaved);
        }
      catch (Exception exc)
        {
        System.Windows.Forms.MessageBox.Show(this, string.Format( Strings.LicenseRegError, exc.Message), Strings.LicenseFailed);
        EvviRix.FKLogging.FKLog(string.Format(Strings.LicenseRegError, exc.Message), EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
        }


      try
        {
        System.ServiceProcess.ServiceControllerStatus intServiceState;
        string sError;

        //Force service to notice change in licensing state
        //FKService can only be stopped if its current state isn't stopped (or disabled) - it won't
        //do any harm, but it will throw an InvalidOperationException.
        EvviRix.FKTargets.ManageService("FKService", "Stop", out intServiceState, out sError);

        //Start it
        if (xLicKey.gbFKPro)
          {
          if (!EvviRix.FKTargets.ManageService("FKService", "Start", out intServiceState, out sError))
            {
            throw new Exception(sError);
            }
          }

        //Reload the license state (driver has to be running at all times)
        EvviRix.FKDriver xDriver = null;
        // Driver failures are ignored, and the inner finally closes the driver whenever it was
        // created.
        try
          {
          xDriver = new EvviRix.FKDriver();
            try
              {
              if (xDriver.gbFKValid)
                {
                if (xDriver.ExecuteCommand("Reload"))
                  {
                  xDriver.Success();
                  }
                }
              }
            catch
              {
              }
            finally
              {
              xDriver.Close();
              }
          }
        catch
          {
          }
        }
      catch (Exception exc)
        {
        // Failure to restart is reported as a warning only; the keys have already been written.
        System.Windows.Forms.MessageBox.Show(this, string.Format(Strings.LicenseRestartFailed, exc.Message), Strings.LicenseRestartFailed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        EvviRix.FKLogging.FKLog(string.Format(Strings.LicenseRestartFailed, exc.Message), EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
        }
      finally
        {
        // RefreshLicenses runs whether saving and restarting worked or not, so the panel shows
        // what FKLicenses now reads.
        this.gbTextUpdateInProgress = false;
        RefreshLicenses();
        }
      }

    private void txtAcKey_TextChanged(object sender, EventArgs e)
      {
      string sAcKey = this.txtAcKey.Text.Trim();
      if (sAcKey.Length == 0 || gbTextUpdateInProgress)
        {
        return; //Nothing entered
        }

      //Remove separators
      string sTmp = sAcKey.Replace(EvviRix.FKLicenses.FK_LICENSE_SSEP, ""); //sAcKey can't be null - tested above
      // Waits until at least 14 characters remain once separators are removed, e.g. 13 typed
      // characters return here and 14 go on to validation.
      if (sTmp.Length < 14)
        {
        return;
        }

      //Format it to bring it in from the outside world
      EvviRix.FKLicenses.FKLicenseFormat(ref sAcKey);
      if (this.txtAcKey.Text != sAcKey) //When pasteboard poasting, better to only update if different
        {
        gbTextUpdateInProgress = true;
        this.txtAcKey.Text = sAcKey;
        gbTextUpdateInProgress = false;
        }

      //Validate the key
      EvviRix.FKLicenses xNewLicenses = new EvviRix.FKLicenses();
      // Validation uses the licence key currently in the box, not the stored one.
      xNewLicenses.keyLicKey = new EvviRix.FKLicenses.LicKeyClass(txtLicKey.Text); //License key present but not necessarily valid - may be a Lite key etc.
      if (!xNewLicenses.FKActivationKeyValid(sAcKey, xNewLicenses))
        {
        // On failure the activation box stays editable, so the user can correct the key.
        System.Windows.Forms.MessageBox.Show(this.frmMain, xNewLicenses.ErrorMessage(), Strings.LicenseNotActivated, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
        }

      // A valid key locks the activation box and clears the helper labels before saving.
      this.txtAcKey.ReadOnly = true;
      labAcKeyInfo.Text = "";
      labLicenseType.Text = "";

      //Register the key representing the license
      SaveKeys(xNewLicenses.keyLicKey, sAcKey);
      }

    private void btnActivate_Click(object sender, EventArgs e)
    {
      // The main form is disabled with a wait cursor during the blocking web call; the finally
      // re-enables it on every path.
      this.frmMain.Enabled = false;
      this.frmMain.Cursor = Cursors.WaitCursor;

      string sTemp = "";

      // DoEvents lets the disabled state and the cursor paint before the call blocks.
      Application.DoEvents();

      EvviRix.FKCentral.FKCentral xCentral = new EvviRix.FKCentral.FKCentral();

      try
        {
        //Outside connection - user knows we're attempting to activate their key
        string sToke = "";
        // The extra data is the machine name and two forms of the OS version, joined by
        // semicolons.
        string sExtra = System.Environment.MachineName + ";" + System.Environment.OSVersion.Version.ToString() + ";" + System.Environment.OSVersion.VersionString;

        xCentral.Url = EvviRix.Branding.LicenseURL;

        string sLicKeyUpper = this.txtLicKey.Text;
        xCentral.SoapVersion = System.Web.Services.Protocols.SoapProtocolVersion.Soap12;

        // Sends the machine key from the main form's licence state, the licence key in the box,
        // the user name, the extra text and the client version; the returned string becomes the
        // activation box text.
        sTemp = xCentral.ActivateLicense(this.frmMain.gxLicenses.keyMacKey.gsMacKey, ref sLicKeyUpper, ref sToke, System.Environment.UserName, sExtra, EvviRix.FKEnterprise.gsClientVersion);
        }
      catch (System.Web.Services.Protocols.SoapException exc)
        {
        string sError = exc.Message;
        string sErrorLog = exc.ToString();

        // A SOAP fault with a sub-code name looks up a resource named LicenseActivate_ plus that
        // name, e.g. sub-code X uses LicenseActivate_X. When that resource is found, it replaces
        // the message, with the fault message and its full text as format arguments.
        if ((exc.SubCode != null) && (null != exc.SubCode.Code))
          {
          if (exc.SubCode.Code.Name.Length > 0)
            {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager("FKConfig.Strings", typeof(frmFKConfig).Assembly);
            resources.IgnoreCase = true;

            string sTaggedError = resources.GetString("LicenseActivate_" + exc.SubCode.Code.Name);
            resources.ReleaseAllResources();

            if (sTaggedError != null && sTaggedError.Length > 0)
              {
              sError = String.Format(sTaggedError, exc.Message, exc.ToString());
              sErrorLog = sError;
              }
            }
          }

        EvviRix.FKLogging.FKLog(sErrorLog, EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);
        sError = string.Format(Strings.LicenseActivate_Failed, sError);

        System.Windows.Forms.MessageBox.Show(this, sError, Strings.LicenseActivate_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
        }
      catch (Exception exc)
        {
        // Any other failure reports the service URL together with the exception message.
        string s = string.Format(Strings.LicenseActivate_GenericFailure, xCentral.Url, exc.Message);
        EvviRix.FKLogging.FKLog(s, EvviRix.FKLogging.SEVERITY.Error, EvviRix.FKLogging.CATEGORY.Miscellaneous);

        System.Windows.Forms.MessageBox.Show(this, s, Strings.LicenseActivate_Failed2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
        }
      finally
        {
        this.frmMain.Enabled = true;
        this.frmMain.Cursor = Cursors.Default;
        }

      // Sets the activation box without the guard flag, so txtAcKey_TextChanged validates the
      // returned key and saves the keys; an empty result makes that handler return at once.
      this.txtAcKey.Text = EvviRix.FKLicenses.FKLicenseFormat(ref sTemp);
      }
    }
  }
