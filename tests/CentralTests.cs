using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Web.Services.Protocols;
using EvviRix;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The client of the central policy server, against the stand-in serving a folder of the test on
  /// the URL the install step wrote, the machine managed by it (Parameters FKEA).
  /// </summary>
  public class CentralTests : IDisposable
  {
    readonly string sDir = Programs.NewDir();
    readonly Process xCentral;

    /// <summary>
    /// Each element feeds a check in the first test. Policyversion 7 becomes the PolicyVersion
    /// value, the file protection policy goes to the Policies and FileTypes entries, and the
    /// exclusion becomes a StartsWith entry. The backup location becomes the "Central Vault" target
    /// and localinterval becomes the Cleanup row. The &amp;amp; is XML for the &amp; in the
    /// verification schedule.
    /// </summary>
    const string POLICIES = @"<policies>
  <configuration policyversion='7' lastpolicychange='2024-05-01T10:00:00Z' agentversion='2.7.0.1' />
  <fileprotectionpolicy name='Office Documents' existingtype='number' existingvalue='5' deletedtype='days' deletedvalue='30' filetypes='doc|xls' />
  <backuplocationpolicy name='Central Vault' destination='/srv/central-vault' username='' users='all' password='' disabled='false'
    cleanupmachine='' copycurrentfile='true' copyversions='true' sequence='1' recurringverification='second&amp;fourth tue 0200 tue 0400' />
  <exclusionpolicy position1='starts' string1='\SCRATCH\' position2='' string2='' />
  <cleanuppolicy localinterval='2' remotedays='sun|sat' remotestart='0300' />
</policies>";

    public CentralTests()
    {
      File.WriteAllText(Path.Combine(sDir, "policies.xml"), POLICIES);
      xCentral = Programs.StartCentral(sDir);
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
        xKey.SetValue("FKEA", "localhost:" + new Uri(Branding.LicenseURL).Port);
      FKEnterprise.InitFKEA(true);
    }

    public void Dispose()
    {
      using (RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PARAMETERS_KEY))
        xKey.DeleteValue("FKEA", false);
      // The false argument lets the delete pass when a key has no Policy subkey, as happens when a
      // test fails before the policies arrive.
      foreach (string sKey in new string[] { FKSync.REGISTRY_POLICY_KEY, FKSync.REGISTRY_FILETYPES_KEY, FKSync.REGISTRY_EXCLUSIONS_KEY })
        Registry.LocalMachine.DeleteSubKeyTree(sKey + @"\Policy", false);
      FKEnterprise.InitFKEA(true);
      // The server's file types (doc, xls) would otherwise stay protected for the tests that follow.
      Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_FILETYPES_KEY + @"\Policy", false);
      xCentral.Kill();
      // WaitForExit makes sure the process has ended before the folder it serves is deleted.
      xCentral.WaitForExit();
      Directory.Delete(sDir, true);
    }

    [Fact]
    public void ThePoliciesOfTheServerReachTheRegistryAndTheDatabases()
    {
      string sError;
      // On failure, the error text from the call becomes the assertion message.
      Assert.True(FKEnterprise.GetPoliciesFromFKEA(out sError), sError);

      string sKeys = "HKEY_LOCAL_MACHINE\\" + FKSync.REGISTRY_FILEKEEPER_KEY;
      // The value carries existingvalue 5 and deletedvalue 30 from the XML, each with its type.
      Assert.Equal("Keep,5,Days,30,True", Registry.GetValue(sKeys + @"\Policies\Policy", "Office Documents", null));
      Assert.Equal("Office Documents", Registry.GetValue(sKeys + @"\FileTypes\Policy", "xls", null));
      // The exclusion string itself is the value name, and position1 'starts' is stored as "32 =
      // StartsWith".
      Assert.Equal("32 = StartsWith", Registry.GetValue(sKeys + @"\Exclusions\Policy", @"\SCRATCH\", null));
      Assert.Equal("7", Registry.GetValue(sKeys + @"\Parameters", "PolicyVersion", null));

      FKTarget[] axTargets;
      Assert.True(FKTargets.GetTargets(out axTargets), FKTargets.gsErrorMessage);
      FKTarget xVault = Array.Find(axTargets, x => x.Name == "Central Vault");
      Assert.Equal("/srv/central-vault", xVault.UriString);
      Assert.True(xVault.IsOptionSet(FKTargets.TARGET_OPTIONS.FROM_FKEA));
      // Its verification runs on the second and fourth Tuesday (December 2026 starts on one).
      Assert.True(xVault.IsHourValidForRecurringVerification(new DateTime(2026, 12, 22, 3, 0, 0)));
      // The Tuesdays of December 2026 are the 1st, 8th, 15th, 22nd and 29th. So the 22nd is the
      // fourth one, and 03:00 lies between 02:00 and 04:00. The 29th is a fifth Tuesday and is
      // refused at the same hour.
      Assert.False(xVault.IsHourValidForRecurringVerification(new DateTime(2026, 12, 29, 3, 0, 0)));
      // Localinterval 2 in the XML comes back as 120 minutes, that is 2 × 60.
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies))
      using (SQLiteCommand dbCommand = new SQLiteCommand("SELECT LocalIntervalMinutes FROM Cleanup", dbLite))
        Assert.Equal(120L, Convert.ToInt64(dbCommand.ExecuteScalar()));
      // Removes the received target from the targets database.
      FKTargets.DeleteTarget(xVault);
    }

    [Fact]
    public void LicenceActivationThroughTheServerIsRefused()
    {
      EvviRix.FKCentral.FKCentral xCentralClient = new EvviRix.FKCentral.FKCentral();
      xCentralClient.Url = Branding.LicenseURL;
      xCentralClient.SoapVersion = SoapProtocolVersion.Soap12;
      string sLicKey = "PAB-CDEF-GHI-JKLM", sFKEAKey = "";
      // The server's refusal surfaces as a SoapException thrown by the proxy, not as a return
      // value.
      Assert.Throws<SoapException>(() => xCentralClient.ActivateLicense("2AB-CDEF-GHI-JKLM", ref sLicKey, ref sFKEAKey,
        Environment.UserName, Environment.MachineName, FKEnterprise.gsClientVersion));
      // The key passed by ref keeps the value it went in with, so nothing was written back into
      // it.
      Assert.Equal("PAB-CDEF-GHI-JKLM", sLicKey);
    }
  }
}
