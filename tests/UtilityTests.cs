/*
 * Points the registry's RepositoryDirectory at a fresh folder and has FKPurge read the repository
 * path again before each test opens the DeleteRepository form. One test fills the repository with
 * two versions, one of them read-only, checks the form's labels and expects Delete to remove the
 * whole folder. The other expects the form to close by itself. Dispose restores the earlier value,
 * reads the path again and removes the folder.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EvviRix;
using FKUtility;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// FKUtility's DeleteRepository on a repository of the test's own, which the registry names as the
  /// install step does.
  /// </summary>
  public class UtilityTests : IDisposable
  {
    readonly string sDir = Programs.NewDir();
    readonly string sRepository;
    readonly object xOldDirectory;

    public UtilityTests()
    {
      using (RegistryKey xKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true))
      {
        xOldDirectory = xKey.GetValue("RepositoryDirectory");
        xKey.SetValue("RepositoryDirectory", sDir);
      }
      // Called with true here and again in Dispose after the value is put back, so the repository
      // path follows the registry value.
      sRepository = FKPurge.GetFKRepository(true);
    }

    public void Dispose()
    {
      using (RegistryKey xKey = Registry.LocalMachine.OpenSubKey(FKSync.REGISTRY_PARAMETERS_KEY, true))
        xKey.SetValue("RepositoryDirectory", xOldDirectory);
      FKPurge.GetFKRepository(true);
      Directory.Delete(sDir, true);
    }

    static T Control<T>(Form xForm, string sName)
    {
      return (T)Programs.Field(typeof(DeleteRepository), xForm, sName);
    }

    [Fact]
    public void DeleteFilesRemovesTheRepositoryItShows()
    {
      string sVersions = Path.Combine(sRepository, "@", "AB", "CDEF01", "a.txt");
      Directory.CreateDirectory(sVersions);
      File.WriteAllBytes(Path.Combine(sVersions, "2024-01-01_10.00.00.000.txt"), new byte[10000]);
      File.WriteAllText(Path.Combine(sVersions, "2024-01-02_10.00.00.000.txt"), "x");
      // A read-only version shows that the delete still removes the whole folder.
      File.SetAttributes(Path.Combine(sVersions, "2024-01-02_10.00.00.000.txt"), FileAttributes.ReadOnly);
      DeleteRepository xForm = new DeleteRepository();
      try
      {
        xForm.Show();
        Assert.Equal(sRepository, Control<Label>(xForm, "labRepository").Text);
        // The summary holds the path, a size in KB, the file count 2 and the product name; { is
        // escaped because it starts a regex quantifier.
        Assert.Matches("^DeleteRepository " + sRepository.Replace("{", "\\{") + " [0-9.]+ KB 2 " + Branding.ShortProductName + "$",
          Control<Label>(xForm, "labSummary").Text);
        Assert.EndsWith("%)", Control<Label>(xForm, "labFreeSpace").Text);

        Control<Button>(xForm, "btnDeleteFiles").PerformClick();
        Assert.False(Directory.Exists(sRepository));
        Assert.True(xForm.IsDisposed || !xForm.Visible);
      }
      finally
      {
        xForm.Dispose();
      }
    }

    [Fact]
    public void AMissingOrEmptyRepositoryClosesByItself()
    {
      // The first pass has no folder at all; the second has an empty one.
      foreach (bool bEmpty in new bool[] { false, true })
      {
        if (bEmpty)
          Directory.CreateDirectory(sRepository);
        using (DeleteRepository xForm = new DeleteRepository())
        {
          xForm.Show();
          Application.DoEvents();
          Assert.True(xForm.IsDisposed || !xForm.Visible);
        }
      }
    }
  }
}
