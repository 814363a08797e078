/*
 * Names a new target and moves on to PanelDVSelect. Each time the panel is entered, it creates a
 * fresh FKTarget on the main form with a fixed option set. On Next it stores the trimmed name from
 * the text box, and an empty name keeps the user on this panel.
 */
using System;
using System.Windows.Forms;

namespace FKConfig
  {
  public class PanelDVName : ConfigPanel
    {
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtDVName;
    private System.ComponentModel.IContainer components;

    public PanelDVName(frmFKConfig frmCaller) : base(frmCaller)
      {
      InitializeComponent();
      }

    public override void PanelEnter()
      {
      base.PanelEnter();

      frmMain.labTitle.Text = Strings.PanelDVName_26_74;
      frmMain.labSubtitle.Text = Strings.PanelDVName_27_75;

      // With no previous panel, there is nothing to go back to.
      if (this.BackPanel == null)
        {
        frmMain.btnBack.Enabled = false;
        }

      // Re-entering the panel replaces any target built earlier with a new one.
      frmMain.gxTarget  = new EvviRix.FKTarget();
      // Turns on every option except modes, short-term, schedule and sync.
      frmMain.gxTarget.OptionSet(EvviRix.FKTargets.TARGET_OPTIONS.TOG_ALL & ~EvviRix.FKTargets.TARGET_OPTIONS.MODES & ~EvviRix.FKTargets.TARGET_OPTIONS.SHORTTERM & ~EvviRix.FKTargets.TARGET_OPTIONS.SCHEDULE & ~EvviRix.FKTargets.TARGET_OPTIONS.SYNC);

      txtDVName.Focus();
      }

    public override Control PanelNext()
      {
      // Returning null keeps the wizard on this panel.
      if (!SaveFormData())
        {
        return null;
        }
      base.PanelNext();
      return frmMain.PanelDVSelect;
      }

    protected override void Dispose(bool disposing)
      {
      if (disposing && (components != null))
        {
        components.Dispose();
        }
      base.Dispose(disposing);
      }

    private void InitializeComponent()
      {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PanelDVName));
      this.label1 = new System.Windows.Forms.Label();
      this.txtDVName = new System.Windows.Forms.TextBox();
      this.SuspendLayout();
      // 
      // label1
      // 
      resources.ApplyResources(this.label1, "label1");
      this.label1.Name = "label1";
      // 
      // txtDVName
      // 
      resources.ApplyResources(this.txtDVName, "txtDVName");
      this.txtDVName.Name = "txtDVName";
      // 
      // PanelDVName
      // 
      this.Controls.Add(this.txtDVName);
      this.Controls.Add(this.label1);
      this.Name = "PanelDVName";
      this.ResumeLayout(false);
      this.PerformLayout();

      }

    private bool SaveFormData()
      {
      // A name made only of whitespace counts as empty.
      string sTmp = this.txtDVName.Text.Trim();
      if (sTmp.Length == 0)
        {
        MessageBox.Show(Strings.PanelDVName_106_76, Strings.PanelDVName_107_77, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        this.txtDVName.Focus();
        return false;
        }
      this.frmMain.gxTarget.Name = sTmp;
      return true;
      }
    }
  }
