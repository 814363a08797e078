/*
 * Drives the control panel's recovery and location panels on one file of the test's own. It has
 * three repository versions an hour apart: a plain one, a compressed one and a delta against the
 * first. The main form is made without its own constructor, with only the fields the panels read
 * set by hand. Buttons are invoked through reflection, and Answer clicks through the modal boxes
 * they open, from a timer thread. Dispose deletes the test's repository folder and its data
 * folder. The ControlPanel collection keeps these classes from running in parallel with each
 * other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using EvviRix;
using FKControlPanel;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The control panel's recovery (search, restore, versions, explore, rescan) and backup locations, on a
  /// file of the test's own with versions in the repository of the tests' run folder.
  /// </summary>
  [Collection("ControlPanel")]
  public class ControlPanelRecoverTests : IDisposable
  {
    /// <summary>
    /// A new folder per test. The file and the location folders live under it.
    /// </summary>
    readonly string sDir = Programs.NewDir();
    /// <summary>
    /// "cp" plus six hex digits from a GUID plus ".txt". The searches cut their patterns from it by
    /// position.
    /// </summary>
    readonly string sName = "cp" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt";
    readonly string sFile, sVersions;
    /// <summary>
    /// A fixed UTC time. The versions are named by it plus 0, 1, 2 and, in some tests, 3 hours.
    /// </summary>
    readonly DateTime dFirst = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
    readonly frmControlPanel frmMain;

    public ControlPanelRecoverTests()
    {
      sFile = Path.Combine(sDir, sName);
      File.WriteAllText(sFile, "current text");
      // The versions as the service keeps them: plain, compressed, and a delta against the first.
      sVersions = FKPurge.DiskPathToFKPath(sFile);
      int iError;
      string sError;
      Assert.True(FKSync.SyncFileCreateRepositoryDirectories(sVersions, sDir, true, null, out iError, out sError), sError);
      string sPlain = Path.Combine(sVersions, FKFilename.FilenameTimestamp(dFirst) + ".txt");
      File.WriteAllText(sPlain, "version one, plain");
      File.WriteAllText(sFile + ".2", "version two, compressed");
      // The length passed in is 23, the byte count of "version two, compressed".
      Assert.Equal(0, FKTargets.rs_compress(sFile + ".2", Path.Combine(sVersions,
        new FKFilename(FKFilename.FilenameTimestamp(dFirst.AddHours(1)) + ".txt").BuildCompressedName(23))));
      string sNew = Path.Combine(sVersions, FKFilename.FilenameTimestamp(dFirst.AddHours(2)) + ".txt");
      File.WriteAllText(sNew, "version one, plain, and three as its delta");
      // The delta replaces the full third version, which is then deleted along with the compressed
      // version's source.
      Assert.Equal(0, FKTargets.rs_fkdelta(sPlain, sNew, new StringBuilder(500), 500));
      File.Delete(sNew);
      File.Delete(sFile + ".2");

      // The main form without its own constructor, whose other panels are not these tests' part.
      frmMain = (frmControlPanel)FormatterServices.GetUninitializedObject(typeof(frmControlPanel));
      typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(frmMain, null);
      frmMain.gsArg1 = "";
      frmMain.hashIcons = new Hashtable();
      frmMain.imageIcons = new ImageList();
      // Twelve blank 16×16 images for the icon list.
      for (int i = 0; i < 12; i++)
        frmMain.imageIcons.Images.Add(new System.Drawing.Bitmap(16, 16));
      frmMain.gaTargets = new FKTarget[0];
      // A static cache shared across tests. Clearing it makes the first search build the lists
      // again.
      PanelRecover.gxFileLists = null;
    }

    public void Dispose()
    {
      // The parent of sVersions is the repository folder of sDir, which also holds the folder the
      // rescan test adds.
      Directory.Delete(Path.GetDirectoryName(sVersions), true);
      Directory.Delete(sDir, true);
      frmMain.Dispose();
    }

    // The panel on the main form, shown (a list's selection needs its window).
    T Shown<T>(T xPanel) where T : Control
    {
      // The list's selection needs a window, so the panel is placed on the main form and the form
      // is shown.
      frmMain.Controls.Add(xPanel);
      frmMain.Show();
      return xPanel;
    }

    static T Get<T>(object x, string sField)
    {
      // Reads a field by name, non-public ones included, through Programs.Field.
      return (T)Programs.Field(x.GetType(), x, sField);
    }

    // Runs a search on the panel as the Search button does; the captions of the message boxes it shows.
    List<string> Search(PanelRecover xPanel, string sPattern)
    {
      Get<TextBox>(xPanel, "txtSearch").Text = sPattern;
      // btnSearch_Click runs as a click would, and every box is answered with OK.
      return Answer("OK", () => Programs.Call(xPanel, "btnSearch_Click", null, null));
    }

    // Runs xJob, answering each message box with the first of the buttons asButtons it has, as a user would.
    // A button that fails closes its window (else it is pressed again and again), and the job fails with it.
    static List<string> Answer(string sButton, Action xJob, params string[] asButtons)
    {
      List<string> asCaptions = new List<string>();
      Exception xFailed = null;
      // A thread-pool timer that first fires after 500 ms and then every 500 ms. It looks for
      // modal forms and records their captions under a lock. On each one's own thread it clicks
      // the buttons whose text, without '&', is sButton, or whose text is in asButtons.
      using (new System.Threading.Timer(_ => {
        foreach (Form xOpen in Application.OpenForms.Cast<Form>().ToArray())
          if (xOpen.Modal)
          {
            lock (asCaptions)
              asCaptions.Add(xOpen.Text);
            xOpen.BeginInvoke(new MethodInvoker(() => {
              foreach (Button xButton in xOpen.Controls.OfType<Button>())
                if (xButton.Text.Replace("&", "") == sButton || asButtons.Contains(xButton.Text))
                  try
                  {
                    xButton.PerformClick();
                  }
                  catch (Exception x)
                  {
                    // The failure is kept, and Cancel closes the window, so the job can return.
                    xFailed = x;
                    xOpen.DialogResult = DialogResult.Cancel;
                  }
            }));
          }
      }, null, 500, 500))
        xJob();
      // A button's failure is thrown on the calling thread only after the job has returned and the
      // timer has been disposed.
      if (xFailed != null)
        throw xFailed;
      return asCaptions;
    }

    static string[] Rows(ListView x)
    {
      // Each row as its text, a '|', and its last column.
      return x.Items.Cast<ListViewItem>().Select(lvi => lvi.Text + "|" + lvi.SubItems[lvi.SubItems.Count - 1].Text).ToArray();
    }

    [Fact]
    public void ASearchFindsAFileByNameOrWildcardAfterRescanningTheRepository()
    {
      PanelRecover xPanel = Shown(new PanelRecover(frmMain));
      ListView xList = Get<ListView>(xPanel, "listView1");
      // Characters 2 to 7 are the six hex digits, lower-cased, and the search still finds the
      // file. The row shows sDir followed by "/".
      Search(xPanel, sName.Substring(2, 6).ToLower());
      Assert.Equal(new string[] { sName + "|" + sDir + "/" }, Rows(xList));
      // A '?' takes the place of the fifth character, and the upper-case extension pattern .T?T
      // still matches.
      Search(xPanel, "*" + sName.Substring(0, 4) + "?" + sName.Substring(5, 3) + "*.T?T");
      Assert.Single(Rows(xList));
      // Stars around other wildcards stay: the wildcard match takes the whole name.
      Search(xPanel, "*" + sName.Substring(2, 3) + "?" + sName.Substring(6, 2) + "*");
      Assert.Single(Rows(xList));
      // "X" is never a hex digit, so no name matches.
      Search(xPanel, sName.Substring(0, 4) + "X*");
      Assert.Empty(Rows(xList));
    }

    [Fact]
    public void ASearchWithACharacterNoFileNameTakesIsRefused()
    {
      PanelRecover xPanel = Shown(new PanelRecover(frmMain));
      // One box refuses the pattern. The file lists are never built, so the cache stays null.
      Assert.Single(Search(xPanel, "a/b"));
      Assert.Null(PanelRecover.gxFileLists);
    }

    [Fact]
    public void StartedWithAnAtPathThePanelSelectsTheFileAndOpensItsVersions()
    {
      // With an '@' path as the first argument, building the panel selects that file and opens its
      // versions window. The window's one modal box is closed with btnClose.
      frmMain.gsArg1 = "@" + sFile;
      PanelRecover xPanel = null;
      Assert.Single(Answer("btnClose", () => xPanel = Shown(new PanelRecover(frmMain))));
      Assert.Equal(sName, Get<ListView>(xPanel, "listView1").SelectedItems[0].Text);
    }

    FileListElement Found(PanelRecover xPanel)
    {
      // Searches for the exact name and selects the first row. Its Tag is the file's entry.
      Search(xPanel, sName);
      ListView xList = Get<ListView>(xPanel, "listView1");
      xList.Items[0].Selected = true;
      return (FileListElement)xList.Items[0].Tag;
    }

    [Fact]
    public void EachVersionComesBackByteForByteThroughTheCodec()
    {
      FileListElement e1 = Found(Shown(new PanelRecover(frmMain)));
      frmRecoverVersion xVersions = new frmRecoverVersion(frmMain, null, e1);
      Assert.Equal(3, Get<ListView>(xVersions, "listView1").Items.Count);   // the current copy and the two older ones
      string[] asExpected = { "version one, plain", "version two, compressed", "version one, plain, and three as its delta" };
      for (int i = 0; i < 3; i++)
      {
        string sDest = Path.Combine(sDir, "v" + i);
        // Version i is at dFirst plus i hours. A null target copies from the repository.
        Assert.True(e1.CopyTo(dFirst.AddHours(i), sDest, null));
        Assert.Equal(asExpected[i], File.ReadAllText(sDest));
      }
      // Open, with no desktop opener here, says the open failed, as the panel's own Open does.
      xVersions.Show();
      Assert.Equal(new[] { "RestoreBLFailed2" }, Answer("OK", () => Programs.Call(xVersions, "btnOpen_Click", null, null)));
      xVersions.Dispose();
    }

    [Fact]
    public void ACopyElsewhereRunsInTheProgressWindow()
    {
      FileListElement e1 = Found(Shown(new PanelRecover(frmMain)));
      // DestFilename sends the copy elsewhere instead of over sFile. The progress window is closed
      // with RecoverProgress_Close.
      e1.DestFilename = Path.Combine(sDir, "copy.txt");
      Answer("RecoverProgress_Close", () => new frmRecoverProgress(frmMain, new List<FileListElement> { e1 }).ShowDialog());
      Assert.Equal("version one, plain, and three as its delta", File.ReadAllText(e1.DestFilename));
    }

    [Fact]
    public void RestorePutsTheNewestVersionOfADeletedFileBackInItsPlace()
    {
      // Deleted: its newest entry is the (empty) deletion marker.
      File.WriteAllText(Path.Combine(sVersions, FKFilename.FilenameTimestamp(dFirst.AddHours(3)) + "_DELETED.txt"), "");
      // With the file gone and its newest entry the marker, the restore takes the newest version
      // before it, the delta.
      File.Delete(sFile);
      PanelRecover xPanel = Shown(new PanelRecover(frmMain));
      Found(xPanel);
      // A restore that works shows no message box.
      Assert.Empty(Answer("OK", () => Programs.Call(xPanel, "btnRestore_Click", null, null)));
      Assert.Equal("version one, plain, and three as its delta", File.ReadAllText(sFile));
    }

    [Fact]
    public void ExploreOpensTheRepositoryTreeOnTheFileWithItsVersionsAndRestoresFromIt()
    {
      PanelRecover xPanel = Shown(new PanelRecover(frmMain));
      FileListElement e1 = Found(xPanel);
      using (RecoverBrowse xBrowse = new RecoverBrowse(xPanel, frmMain, e1))
      {
        // Opened on e1, the tree selects the file's node under its folder and that folder's
        // parent. It holds one child node per version, 3 in all.
        TreeNode xNode = Get<TreeView>(xBrowse, "treeDataVault").SelectedNode;
        Assert.Equal(new string[] { sName, Path.GetFileName(sDir), Path.GetFileName(Path.GetDirectoryName(sDir)) }, new string[] { xNode.Text, xNode.Parent.Text, xNode.Parent.Parent.Text });
        Assert.Equal(3, xNode.Nodes.Count);
        // The oldest version, restored from the tree, then the folder, its file kept (No to all), then overwritten (Yes to all).
        File.Delete(sFile);
        xBrowse.Show();
        // Nodes[2] is the oldest version, the plain one.
        Get<TreeView>(xBrowse, "treeDataVault").SelectedNode = xNode.Nodes[2];
        Answer("RecoverProgress_Close", () => Programs.Call(xBrowse, "btnRestore_Click", null, null));
        Assert.Equal("version one, plain", File.ReadAllText(sFile));
        Get<TreeView>(xBrowse, "treeDataVault").SelectedNode = xNode.Parent;
        // Restoring the folder finds sFile present. "NoAll" keeps it, and "YesAll" replaces it
        // with the newest version.
        Answer("RecoverProgress_Close", () => Programs.Call(xBrowse, "btnRestore_Click", null, null), "NoAll");
        Assert.Equal("version one, plain", File.ReadAllText(sFile));
        Answer("RecoverProgress_Close", () => Programs.Call(xBrowse, "btnRestore_Click", null, null), "YesAll");
        Assert.Equal("version one, plain, and three as its delta", File.ReadAllText(sFile));
      }
    }

    [Fact]
    public void RescanListsAFileStoredAfterTheFirstSearch()
    {
      PanelRecover xPanel = Shown(new PanelRecover(frmMain));
      Found(xPanel);
      // A folder beside sVersions, so its file has the same folder as sName.
      string sLater = Path.Combine(Path.GetDirectoryName(sVersions), "later.txt");
      Directory.CreateDirectory(sLater);
      File.WriteAllText(Path.Combine(sLater, FKFilename.FilenameTimestamp(dFirst) + ".txt"), "later");
      using (frmRescanRepository xRescan = new frmRescanRepository(frmMain))
        Programs.Call(xRescan, "btnRescan_Click", null, null);
      // Cleared so the search reads the lists that the rescan wrote.
      PanelRecover.gxFileLists = null;
      Search(xPanel, "later.txt");
      Assert.Contains("later.txt|" + sDir + "/", Rows(Get<ListView>(xPanel, "listView1")));
    }

    FKTarget NewTarget(FKTargets.TARGET_OPTIONS iOptions)
    {
      // The name carries sName so it is this test's own. Callers delete the target when done.
      FKTarget xTarget = new FKTarget();
      xTarget.Name = "vault" + sName;
      xTarget.UriString = Path.Combine(sDir, "vault");
      xTarget.Uri = new Uri(xTarget.UriString);
      xTarget.Options = iOptions;
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      return xTarget;
    }

    [Fact]
    public void TheSecretSetInTheEncryptionDialogEncryptsAVaultVersionFoundAndRestoredFromTheVault()
    {
      frmEncryption xSecret = new frmEncryption(frmMain);
      // Password and confirmation are set to the same text before Save.
      Get<TextBox>(xSecret, "txtPassword").Text = Get<TextBox>(xSecret, "txtConfirm").Text = "secret " + sName;
      Answer("OK", () => Programs.Call(xSecret, "btnSave_Click", null, null));
      string sStored = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + FKSync.REGISTRY_PARAMETERS_KEY, "LocalSecret", "");
      FKTarget xTarget = NewTarget(FKTargets.TARGET_OPTIONS.CURRENT);
      try
      {
        Assert.NotEqual("", sStored);
        // The stored value is Base64 and must not contain the word "secret" in its UTF-16
        // decoding.
        Assert.DoesNotContain("secret", Encoding.Unicode.GetString(Convert.FromBase64String(sStored)));
        // A version copied to the vault as a sync copies it: compressed and encrypted with the secret.
        string sVaultDir = Path.Combine(xTarget.PathToComputer, Branding.DirectoryName,
          sVersions.Substring(FKPurge.GetFKRepository().Length).TrimStart('/'));
        int iError;
        string sError;
        Assert.True(FKSync.SyncFileCreateRepositoryDirectories(sVaultDir, sDir, true, null, out iError, out sError), sError);
        // Length 12 is the byte count of "current text". The version is dated dFirst plus 3 hours
        // and encrypted with the target's SecretName.
        Assert.Equal(0, FKTargets.rs_compress_encrypt_file(sFile, Path.Combine(sVaultDir, new FKFilename(
          FKFilename.FilenameTimestamp(dFirst.AddHours(3)) + ".txt", xTarget).BuildCompressedName(12)), xTarget.SecretName));
        using (frmRescanRepository xRescan = new frmRescanRepository(frmMain))
        {
          xRescan.Show();
          Get<ListView>(xRescan, "listTargets").Items.Cast<ListViewItem>().First(x => ((FKTarget)x.Tag).Name == xTarget.Name).Selected = true;
          // Rescanning the selected location adds the vault version to the file lists. The
          // version's entry ends in a tab and the target's name.
          Programs.Call(xRescan, "btnRescanExternal_Click", null, null);
        }
        PanelRecover xPanel = Shown(new PanelRecover(frmMain));
        FileListElement e1 = Found(xPanel);
        Assert.Contains(e1.asVersions, x => x.EndsWith("\t" + xTarget.Name));
        // Explore shows the vault's tree, down to the file.
        using (RecoverBrowse xBrowse = new RecoverBrowse(xPanel, frmMain))
        {
          ListBox xLocations = Get<ListBox>(xBrowse, "listLocations");
          // Choosing the location shows no message box.
          Assert.Empty(Answer("OK", () => xLocations.SelectedItem = xLocations.Items.OfType<FKTarget>().First(x => x.Name == xTarget.Name)));
          TreeNode xNode = Get<TreeView>(xBrowse, "treeDataVault").Nodes[0].Nodes.Cast<TreeNode>().First(x => x.Text == "/");
          // Skip(1) drops the empty part before the path's leading '/'. Each folder is expanded
          // before its child is looked up.
          foreach (string sPart in sFile.Split('/').Skip(1))
          {
            xNode.Expand();
            xNode = xNode.Nodes.Cast<TreeNode>().First(x => x.Text == sPart);
          }
        }
        File.Delete(sFile);
        // Copying back from the target decrypts and expands the version to "current text".
        Assert.True(e1.CopyTo(dFirst.AddHours(3), sFile, xTarget));
        Assert.Equal("current text", File.ReadAllText(sFile));
      }
      finally
      {
        // LocalSecret and the target are removed even if an assertion fails.
        Microsoft.Win32.Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true).DeleteValue("LocalSecret", false);
        FKTargets.DeleteTarget(xTarget);
      }
    }

    [Fact]
    public void TheStatusAndTheQueueOfALocationShowTheFileWaitingForIt()
    {
      FKTarget xTarget = NewTarget(0);
      try
      {
        System.Data.SQLite.SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Requests);
        // A new file, and a version in the repository (its folder named by HashedDir).
        foreach (string[] asRequest in new string[][] { new string[] { "NEW", sFile, "" },
          new string[] { "VER", Directory.GetFiles(sVersions)[0], sDir.TrimStart('/') } })
          using (System.Data.SQLite.SQLiteCommand dbCommand = new System.Data.SQLite.SQLiteCommand("INSERT INTO Requests "
            + "(RequestType, SourceFile, HashedDir, RequestTime) VALUES (@Type, @File, @Hashed, @Time); "
            + "INSERT INTO Transactions (RequestID, TargetID) VALUES (last_insert_rowid(), @TargetID)", dbLite))
          {
            dbCommand.Parameters.AddWithValue("@Type", asRequest[0]);
            dbCommand.Parameters.AddWithValue("@File", asRequest[1]);
            dbCommand.Parameters.AddWithValue("@Hashed", asRequest[2]);
            dbCommand.Parameters.AddWithValue("@Time", FKSQLite.DateTimeString(DateTime.Now));
            dbCommand.Parameters.AddWithValue("@TargetID", xTarget.TargetID);
            dbCommand.ExecuteNonQuery();
          }
        dbLite.Close();
        // Tools > Target status: the window shows itself on the first location; the test's own is picked.
        Programs.Call(frmMain, "menuTargetStatus_Click", null, null);
        using (frmTargetStatus xStatus = Application.OpenForms.OfType<frmTargetStatus>().Single())
        {
          Get<ComboBox>(xStatus, "comboTargets").SelectedIndex = Array.FindIndex(frmMain.gaTargets, x => x.Name == xTarget.Name);
          ListViewItem[] axRows = Get<ListView>(xStatus, "listRequests").Items.Cast<ListViewItem>().ToArray();
          // Both requests show as Queued, and one row carries the file's name.
          Assert.Equal(new string[] { "Queued", "Queued" }, axRows.Select(x => x.SubItems[2].Text).ToArray());
          Assert.Contains(axRows, x => x.SubItems[1].Text == sName);
        }
        using (frmFilesQueued xQueue = new frmFilesQueued(frmMain, xTarget))
        {
          // RefreshList(true) fills the queue without any box. Both rows show the name and sDir.
          Assert.Empty(Answer("OK", () => Programs.Call(xQueue, "RefreshList", true)));
          Assert.Equal(new string[] { sName + "|" + sDir, sName + "|" + sDir }, Get<ListView>(xQueue, "listRequests").Items
            .Cast<ListViewItem>().Select(x => x.SubItems[1].Text + "|" + x.SubItems[2].Text).ToArray());
        }
      }
      finally
      {
        FKTargets.DeleteTarget(xTarget);
      }
    }

    [Fact]
    public void AnAddedBackupLocationIsListedAndADeletedOneIsGoneFromTheTargetsTable()
    {
      PanelTargets xPanel = Shown(new PanelTargets(frmMain));
      // Saved as Add's wizard saves it, in a process of its own; Add lists the locations again when the wizard ends.
      FKTarget xTarget = NewTarget(0);
      // The target is saved outside the panel, so the list is refreshed to show it.
      Programs.Call(xPanel, "RefreshTargets");
      ListView xList = Get<ListView>(xPanel, "ListView1");
      ListViewItem xItem = xList.Items.Cast<ListViewItem>().First(lvi => lvi.Text == xTarget.Name);
      xItem.Selected = true;
      // Remove's confirmation is answered with OK. FKCP_GetTargets(true) then reloads the targets,
      // which must no longer hold it, and neither may the list.
      Answer("OK", () => Programs.Call(xPanel, "btnRemove_Click", null, null));
      frmMain.FKCP_GetTargets(true);
      Assert.DoesNotContain(frmMain.gaTargets, x => x.Name == xTarget.Name);
      Assert.DoesNotContain(xList.Items.Cast<ListViewItem>(), lvi => lvi.Text == xTarget.Name);
    }
  }
}
