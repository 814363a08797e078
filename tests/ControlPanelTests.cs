/*
 * Drives the control panel's main form through xUnit facts, one fresh frmControlPanel per test,
 * built in the constructor with FK_DRIVER_DIR pointed at sDir from WithDriver. Tests open panels
 * through the home panel's big buttons and call private handlers and fields by reflection, because
 * the handlers are not public. Boxes runs a job on the UI thread while a timer thread polls the
 * open forms, records each visible message box as "caption: text" and closes it with a chosen
 * result, so modal boxes don't stall the job. Assertions then check controls, registry values the
 * panels write, and the log and files they produce.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvviRix;
using FKControlPanel;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The control panel's jobs, through its main form as its start builds it, with a driver stand-in of
  /// its own; the message boxes a job opens are answered as a user would and their texts kept.
  /// </summary>
  public class ControlPanelTests : WithDriver, IDisposable
  {
    /// <summary>
    /// The form under test, built in the constructor and closed in Dispose.
    /// </summary>
    frmControlPanel xMain;
    /// <summary>
    /// Read at field initialization, before the constructor overwrites the variable, so Dispose can
    /// put the caller's value back; a null value removes the variable again.
    /// </summary>
    readonly string sDriverDir = Environment.GetEnvironmentVariable("FK_DRIVER_DIR");

    public ControlPanelTests()
    {
      // Set before the form is built, so any read of FK_DRIVER_DIR during its start gets this
      // test's directory.
      Environment.SetEnvironmentVariable("FK_DRIVER_DIR", sDir);
      // Building the form can open message boxes, and a modal box would hold the constructor;
      // Boxes answers each with OK.
      Boxes(DialogResult.OK, () => xMain = new frmControlPanel(""));
      xMain.Show();
      // Pumps pending messages so Show's layout and load handlers have run before a test looks at
      // controls.
      Application.DoEvents();
    }

    void IDisposable.Dispose()
    {
      // The form goes first, then the environment is restored, then the base class's own cleanup
      // runs.
      xMain.Close();
      xMain.Dispose();
      Environment.SetEnvironmentVariable("FK_DRIVER_DIR", sDriverDir);
      base.Dispose();
    }

    /// <summary>Runs xJob, answering each message box it opens with xAnswer; gives "caption: text" of each.</summary>
    static List<string> Boxes(DialogResult xAnswer, Action xJob)
    {
      // Written by the timer thread and returned to the caller, so additions happen under a lock
      // on the list.
      List<string> asBoxes = new List<string>();
      // A threading timer rather than a Forms timer: the job blocks the UI thread inside a modal
      // box's loop, so polling has to come from a pool thread. It first fires after 300 ms, then
      // every 300 ms until the using block ends.
      using (new System.Threading.Timer(_ => {
        // ToArray copies the collection, so forms opening or closing while it is walked don't
        // break the enumeration.
        foreach (Form xOpen in Application.OpenForms.Cast<Form>().ToArray())
          if (xOpen.GetType().Name == "MessageBoxForm" && xOpen.Visible)
            lock (asBoxes)
            {
              // The box's text isn't public, so it is read from the non-public msgbox_text field
              // of the Forms implementation's MessageBoxForm type.
              string sText = (string)xOpen.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(xOpen);
              // A box stays open until the invoked close runs, so a later tick can see it again;
              // this check keeps each caption and text once. Two boxes with the same caption and
              // text are therefore listed once.
              if (!asBoxes.Contains(xOpen.Text + ": " + sText))
                asBoxes.Add(xOpen.Text + ": " + sText);
              // Setting DialogResult ends the box's modal loop; BeginInvoke runs it on the box's
              // own UI thread, which the timer thread must not touch directly.
              xOpen.BeginInvoke(new MethodInvoker(() => xOpen.DialogResult = xAnswer));
            }
      }, null, 300, 300))
        xJob();
      // Boxes are listed in the order first seen.
      return asBoxes;
    }

    /// <summary>
    /// Walks from the runtime type up through each base type, so fields declared on a base class
    /// are found too. It throws MissingFieldException when no type declares the name, and the cast
    /// throws when the field holds another type.
    /// </summary>
    static T Get<T>(object xObject, string sName)
    {
      for (Type x = xObject.GetType(); x != null; x = x.BaseType)
      {
        FieldInfo xField = x.GetField(sName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (xField != null)
          return (T)xField.GetValue(xObject);
      }
      throw new MissingFieldException(sName);
    }

    /// <summary>
    /// Calls a handler directly with a null sender and EventArgs.Empty, as a click would, whatever
    /// the control's visible or enabled state.
    /// </summary>
    static void Click(object xForm, string sHandler)
    {
      Type x = xForm.GetType();
      // DeclaredOnly looks at one type at a time, so this climbs base types until one declares the
      // handler. A name that no type declares runs x to null and throws NullReferenceException.
      while (x.GetMethod(sHandler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly) == null)
        x = x.BaseType;
      x.GetMethod(sHandler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).Invoke(xForm, new object[] { null, EventArgs.Empty });
    }

    /// <summary>True when the whole of x lies within its parent, and its parent within its own, up to the window.</summary>
    static bool Shows(Control x)
    {
      // Bounds are in the parent's client coordinates, so each level is compared with its parent's
      // ClientRectangle. For example, a button 100 wide at X 250 in a parent 300 wide fails
      // because it ends at 350. Neither Visible nor overlap is checked.
      for (; x.Parent != null; x = x.Parent)
        if (!x.Parent.ClientRectangle.Contains(x.Bounds))
          return false;
      return true;
    }

    /// <summary>
    /// Kills each process absent from aiBefore whose command line contains sProgram, and returns
    /// true when it killed any.
    /// </summary>
    static bool KillNew(int[] aiBefore, string sProgram)
    {
      bool bKilled = false;
      foreach (Process xNew in Process.GetProcesses().Where(x => !aiBefore.Contains(x.Id)))
        try
        {
          // Reads the Linux /proc command line, so this needs /proc. A process that has already
          // exited throws an IOException, which is skipped.
          if (File.ReadAllText("/proc/" + xNew.Id + "/cmdline").Contains(sProgram))
          {
            xNew.Kill();
            bKilled = true;
          }
        }
        catch (IOException) { }
      return bKilled;
    }

    /// <summary>Opens a panel with its big button on the home panel.</summary>
    void Open(int iPanel)
    {
      // The home panel's buttons are btnNormal1, btnNormal2 and so on; for example, 5 opens About.
      // DoEvents lets the panel switch finish.
      Get<Button>(Panel<PanelStartup>(), "btnNormal" + iPanel).PerformClick();
      Application.DoEvents();
    }

    T Panel<T>()
    {
      // hashPanels is keyed by the panel's class name, so T's name picks the panel.
      return (T)xMain.hashPanels[typeof(T).Name];
    }

    [Fact]
    public void HomeButtonsOpenThePanels()
    {
      // Clicking About hides the home panel and shows PanelAbout, while listView1 stays visible
      // beside it.
      PanelStartup xHome = Panel<PanelStartup>();
      Assert.True(xHome.Visible);
      Button btnAbout = Get<Button>(xHome, "btnNormal5");
      Assert.True(btnAbout.Visible);
      Assert.Equal("About", Get<Label>(xHome, "labNormal5").Text);
      btnAbout.PerformClick();
      Assert.False(xHome.Visible);
      Assert.True(Panel<PanelAbout>().Visible);
      Assert.True(xMain.listView1.Visible);
    }

    [Fact]
    public void AFileArgumentOpensRecoverSearchingForIt()
    {
      // A second form is needed because the constructor's form was built with an empty argument.
      frmControlPanel xOther = null;
      Boxes(DialogResult.OK, () => {
        xOther = new frmControlPanel("db.dat");
        xOther.Show();
        Application.DoEvents();
      });
      try
      {
        // A file argument makes the form start on PanelRecover, with the argument already in its
        // search box.
        PanelRecover xRecover = (PanelRecover)xOther.hashPanels["PanelRecover"];
        Assert.True(xRecover.Visible);
        Assert.Equal("db.dat", Get<TextBox>(xRecover, "txtSearch").Text);
      }
      finally
      {
        // Closed in finally so a failed assert doesn't leave a second window open.
        xOther.Close();
        xOther.Dispose();
      }
    }

    [Fact]
    public void AboutShowsTheVersionsTheLicenceAndTheDriver()
    {
      PanelAbout xAbout = Panel<PanelAbout>();
      xAbout.ShowAbout();
      // Each row joins its first two columns with a space, giving "name version".
      string[] asRows = xAbout.listVersions.Items.Cast<ListViewItem>().Select(x => x.Text + " " + x.SubItems[1].Text).ToArray();
      Assert.Contains(asRows, x => x.EndsWith(" Library 2.7.0.1"));
      Assert.Contains(asRows, x => x.EndsWith("Filter Driver 0.0.0.0 stand-in"));
      Assert.Equal("PanelAbout_401 {0}", Get<Label>(xAbout, "labLicense").Text);
    }
  
    [Fact]
    public void LogViewerShowsFiltersAndSavesTheSupportLog()
    {
      // Writes a warning with a known message so the log viewer has a row to find.
      FKLogging.FKLog("control panel test row", FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Miscellaneous);
      FKLog xLog = new FKLog(xMain);
      xLog.Show();
      Application.DoEvents();
      ListView xRows = Get<ListView>(xLog, "listView1");
      // The message is the fifth column, SubItems[4].
      Assert.Contains(xRows.Items.Cast<ListViewItem>(), x => x.SubItems[4].Text == "control panel test row");
      Get<TextBox>(xLog, "txtExclude").Text = "panel test";
      // RefreshFromDatabase is private, so it is called through Programs.Call to apply the exclude
      // text. Because "panel test" matches part of the message, the row drops out.
      Programs.Call(xLog, "RefreshFromDatabase");
      Assert.DoesNotContain(xRows.Items.Cast<ListViewItem>(), x => x.SubItems[4].Text == "control panel test row");
      xLog.Close();
      xLog.Dispose();
      string sFile = Path.Combine(sDir, "support.txt");
      // GenerateLog takes the path by ref; the file is read back and must hold both the driver row
      // and the logged message.
      xMain.GenerateLog(ref sFile);
      string sText = File.ReadAllText(sFile);
      Assert.Contains("Filter Driver\t0.0.0.0 stand-in", sText);
      Assert.Contains("control panel test row", sText);
    }

    [Fact]
    public void LicencesRefuseABadKeyAndTheRefusedActivations()
    {
      PanelLicenses xLicenses = Panel<PanelLicenses>();
      // Opening panel 4 can show boxes, which are answered with OK.
      Boxes(DialogResult.OK, () => Open(4));
      xLicenses.txtLicKey.Text = "NOT-A-KEY";
      // Typing a key that isn't valid updates the licence type label at once, without any
      // activation.
      Assert.Equal("PanelLicenses_618", xLicenses.labLicenseType.Text);

      // A separate process for the activation to reach; it is killed and awaited in finally so it
      // never outlives the test.
      Process xCentral = Programs.StartCentral(sDir);
      try
      {
        List<string> asBoxes = Boxes(DialogResult.OK, () => Click(xLicenses, "btnActivate_Click"));
        Assert.Contains(asBoxes, x => x.StartsWith("Activate_Failed2: Activate_Failed ") && x.Contains("activates no licence"));
        // The OK handler shows one refusal box, and the dialog doesn't end with OK.
        AskForFKEA xAsk = new AskForFKEA(true, false);
        asBoxes = Boxes(DialogResult.OK, () => Click(xAsk, "btnOK_Click"));
        Assert.Single(asBoxes, x => x.StartsWith("AskForFKEA_51: AskForFKEA_50"));
        Assert.NotEqual(DialogResult.OK, xAsk.DialogResult);
        xAsk.Dispose();
      }
      finally
      {
        xCentral.Kill();
        xCentral.WaitForExit();
      }
      // No refused activation leaves a licence or activation key in the registry; a missing key
      // counts as none.
      using (RegistryKey xKeys = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_LICENSES_KEYS_KEY))
        Assert.True(xKeys == null || xKeys.GetValue("FKLicKey") == null && xKeys.GetValue("FKAcKey") == null);
    }

    [Fact]
    public void PoliciesAreAddedEditedAndDeletedInTheRegistryTheDriverReloads()
    {
      PanelPolicies xPanel = Panel<PanelPolicies>();
      Open(2);
      // The settings string "Days,30,Days,15,True" is expected back, unchanged, as the registry
      // value under the policy's name.
      frmCFPPolicy xCFP = new frmCFPPolicy(xMain, new FilePolicy("", FKSOURCE.Custom, "Days,30,Days,15,True"));
      xCFP.Show();
      // The first tab: both lists of file types and the buttons between them.
      foreach (string sName in new[] { "listAllFiletypes", "btnNewFiletype", "btnRemove", "btnAdd", "listCurrentFiletypes" })
        Assert.True(Shows(Get<Control>(xCFP, sName)), sName);
      Get<TextBox>(xCFP, "txtName").Text = "Test Documents";
      // Adds .Dat to the policy the CFP form holds in xPolicyIn. The registry value is named
      // "dat", so the extension is stored lower case without its dot.
      frmNewFileType xType = new frmNewFileType(xMain, Get<FilePolicy>(xCFP, "xPolicyIn"));
      Get<TextBox>(xType, "txtExt").Text = ".Dat";
      Click(xType, "btnOK_Click");
      Assert.Equal(DialogResult.OK, xType.DialogResult);
      xType.Dispose();
      // Refreshes the form's file type list from the policy before OK saves it.
      Programs.Call(xCFP, "DisplayPolicyFiletypes");
      Click(xCFP, "btnOK_Click");
      Assert.Equal("Test Documents", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_FILETYPES_KEY + @"\Custom", "dat", null));
      xCFP.Dispose();
      Assert.Equal("Days,30,Days,15,True", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_POLICY_KEY + @"\Custom", "Test Documents", null));

      FKEnterprise.FKEA_OpenFilePolicy xOFP = new FKEnterprise.FKEA_OpenFilePolicy();
      xOFP.Policy = new FilePolicy("", FKSOURCE.Custom, "Days,30,Days,15");
      xOFP.Source = FKSOURCE.Custom;
      xOFP.FileSpecs.Add(new FKPattern("*.mdb", FKSOURCE.Custom));
      frmOFPPolicy xOFPForm = new frmOFPPolicy(xMain, xOFP);
      xOFPForm.Show();
      // A name that differs only in case from the policy just saved is refused, so names are
      // compared without case.
      Get<TextBox>(xOFPForm, "txtName").Text = "test documents";
      Assert.Contains("Policy_NameExists2: Policy_NameExists", Boxes(DialogResult.OK, () => Click(xOFPForm, "btnOK_Click")));
      Get<TextBox>(xOFPForm, "txtName").Text = "Test Databases";
      Click(xOFPForm, "btnOK_Click");
      Assert.Equal(DialogResult.OK, xOFPForm.DialogResult);
      xOFPForm.Dispose();
      // SaveOFPPolicy writes the policy and LoadPolicies refills listPolicies. Both test policies
      // then appear, compared lower-cased and in sorted order.
      Programs.Call(xPanel, "SaveOFPPolicy", xOFP);
      Programs.Call(xPanel, "LoadPolicies");
      ListView xList = Get<ListView>(xPanel, "listPolicies");
      Assert.Equal(new[] { "test databases", "test documents" }, xList.Items.Cast<ListViewItem>().Select(x => x.Text.ToLower()).Where(x => x.StartsWith("test")).OrderBy(x => x));

      xList.Items.Cast<ListViewItem>().First(x => x.Text == "Test Documents").Selected = true;
      // Setting Selected in code doesn't raise the handler here, so it is called directly so the
      // panel knows the selection before Remove.
      Click(xPanel, "listPolicies_SelectedIndexChanged");
      // Remove asks once and OK confirms it; the value leaves the registry and the driver's
      // results report a reload.
      Assert.Equal(new[] { "PanelPolicies_652: PanelPolicies_651" }, Boxes(DialogResult.OK, () => Click(xPanel, "btnRemove_Click")));
      Assert.Null(Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_POLICY_KEY + @"\Custom", "Test Documents", null));
      Assert.Contains("Settings reloaded", xMain.gFK.gsResults);
      List<FKEnterprise.FKEA_OpenFilePolicy> axOFP;
      FKSync.BuildOFPPolicies(out axOFP);
      // The *.mdb spec comes back from BuildOFPPolicies as .MDB.
      Assert.Equal(".MDB", axOFP.Single(x => x.PolicyName.ToLower() == "test databases").FileSpecs.Single().Pattern);
    }

    [Fact]
    public void ExclusionsRefuseBadPatternsAndAreSaved()
    {
      FKPattern xExclusion = new FKPattern();
      frmNewExclusion xAdd = new frmNewExclusion(xMain, xExclusion);
      xAdd.Show();
      // The first pattern type; the accepted pattern is checked below to be StartsWith.
      Get<ComboBox>(xAdd, "cmbPattern1").SelectedIndex = 0;
      // Each bad pattern gets a single box with an empty caption, and gbUpdateTargets stays false
      // while nothing is accepted.
      foreach (string[] asBad in new[] { new[] { "C:\\Temp", "AddExclusion_7" }, new[] { "\\\\Temp", "AddExclusion_9" },
        new[] { "Temp", "AddExclusion_10" }, new[] { "\\Te*mp", "AddExclusion_11" } })
      {
        Get<TextBox>(xAdd, "txtPattern").Text = asBad[0];
        Assert.Equal(new[] { ": " + asBad[1] }, Boxes(DialogResult.OK, () => Click(xAdd, "btnOK_Click")));
        Assert.False(xMain.gbUpdateTargets);
      }
      // A pattern that starts and ends with a backslash is accepted and flags the targets for an
      // update.
      Get<TextBox>(xAdd, "txtPattern").Text = "\\Temp\\";
      Click(xAdd, "btnOK_Click");
      Assert.True(xMain.gbUpdateTargets);
      xAdd.Dispose();
      Assert.Equal(FKPATTERNTYPE.StartsWith, xExclusion.PatternType);
      // SaveExclusion writes the pattern, and BuildExclusions reads it back as a custom StartsWith
      // pattern, compared lower-cased.
      xMain.SaveExclusion(xExclusion);
      List<FKPattern> axPatterns;
      FKSync.BuildExclusions(out axPatterns, null);
      Assert.Contains(axPatterns, x => x.Pattern.ToLower() == "\\temp\\" && x.PatternType == FKPATTERNTYPE.StartsWith && x.Source == FKSOURCE.Custom);
    }

    [Fact]
    public void CleanupShowsTheStoredScheduleAndItsRunNeedsFKCleanup()
    {
      // Shown as "4" in comboLocal: 240 / 60 = 4.
      FKEnterprise.SetAgentDailyCleanupSchedule(240);
      // Wednesday and Saturday give the pattern 0001001 counted from Sunday, and "0500" selects
      // index 5 of comboTime.
      FKEnterprise.SetAgentWeeklyCleanupSchedule("wed,sat", "0500");
      Open(3);
      PanelCleanup xCleanup = Panel<PanelCleanup>();
      Assert.Equal("4", Get<ComboBox>(xCleanup, "comboLocal").Text);
      Assert.Equal(5, Get<ComboBox>(xCleanup, "comboTime").SelectedIndex);
      Assert.Equal("0001001", string.Concat(new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" }.Select(x => Get<CheckBox>(xCleanup, "chk" + x).Checked ? 1 : 0)));
      // The schedule's controls show in the main window.
      foreach (Control x in Get<GroupBox>(xCleanup, "groupBox1").Controls)
        Assert.True(Shows(x), x.Name);
      // Only the Pro edition edits the schedule; the product starts unlicensed.
      Assert.False(Get<ComboBox>(xCleanup, "comboLocal").Enabled);
      // Without FKCleanup.exe in the bin directory, the button shows one box instead of running a
      // cleanup.
      if (!File.Exists(Path.Combine(Programs.sBin, "FKCleanup.exe")))
        Assert.Equal(new[] { "PanelCleanup_483: PanelCleanup_482" }, Boxes(DialogResult.OK, () => Click(xCleanup, "btnPolicyCleanup_Click")));
    }

    [Fact]
    public void SettingsSavedToAFileComeBack()
    {
      string sFile = Path.Combine(sDir, "settings.ini");
      // Saved values are changed or deleted after the save, so only the restore can bring them
      // back.
      Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "ExcludeRemote", "1");
      Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", "\\Saved\\", "32 = StartsWith");
      // A section of more than 32K characters, which the restore reads whole.
      using (RegistryKey xKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", true))
        for (int i = 0; i < 400; i++)
          xKey.SetValue("\\Saved" + i + new string('x', 80) + "\\", "32 = StartsWith");
      // SaveRestoreSettings is looked up by name in the control panel's assembly, and its static
      // SaveSettings is called.
      Programs.CallStatic(typeof(frmControlPanel).Assembly.GetType("FKControlPanel.SaveRestoreSettings"), "SaveSettings", sFile, xMain);
      Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "ExcludeRemote", "0");
      using (RegistryKey xKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", true))
        foreach (string sName in xKey.GetValueNames())
          if (sName.StartsWith("\\Saved"))
            xKey.DeleteValue(sName);
      // Ids taken before the restore, so KillNew only looks at processes started after it.
      int[] aiBefore = Process.GetProcesses().Select(x => x.Id).ToArray();
      List<string> asBoxes;
      try
      {
        asBoxes = Boxes(DialogResult.OK, () =>
          Programs.CallStatic(typeof(frmControlPanel).Assembly.GetType("FKControlPanel.SaveRestoreSettings"), "RestoreSettings", sFile, xMain));
      }
      finally
      {
        // The restore ends by starting the control panel again: that new one is closed here, once it runs.
        for (int iTry = 0; iTry < 20 && !KillNew(aiBefore, Path.Combine(Programs.sBin, "FKControlPanel.exe")); iTry++)
          System.Threading.Thread.Sleep(250);
      }
      Assert.Contains(asBoxes, x => x.StartsWith("SaveRestoreSuccess2: SaveRestoreSuccess "));
      // The old control panel ends.
      Assert.True(xMain.IsDisposed);
      Assert.Equal("1", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "ExcludeRemote", null));
      Assert.Equal("32 = StartsWith", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", "\\Saved\\", null));
      // The last of the 400 long names: about 90 characters each, with their values, comes to more
      // than 32K characters, so this proves the section was read whole.
      Assert.Equal("32 = StartsWith", Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom", "\\Saved399" + new string('x', 80) + "\\", null));
    }
  }
}
