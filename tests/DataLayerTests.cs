/*
 * Tests the data layer against the databases and registry of the test run. It covers saving,
 * finding and deleting targets with their groups and networks; target health and passwords; the
 * log table; opening databases; repository path mapping; exclusion patterns; folder tokens;
 * licences; and the cleanup schedule. The tests share these stores. So they delete the targets,
 * tokens and exclusion values they add, and they put FKSQLite.LiteDir back after pointing it
 * elsewhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using EvviRix;
using Microsoft.Win32;
using Xunit;

namespace FK.Tests
{
  /// <summary>
  /// The data layer on the databases and registry that install.sh made for the tests' run folder.
  /// </summary>
  public class DataLayerTests
  {
    static FKTarget NewTarget(string sName, string sPath)
    {
      // Sets both Uri and UriString from the same path; SaveTarget is given the target as built
      // here.
      FKTarget xTarget = new FKTarget();
      xTarget.Name = sName;
      xTarget.Uri = new Uri(sPath);
      xTarget.UriString = sPath;
      return xTarget;
    }

    static FKTarget Find(FKTarget[] axTargets, string sName)
    {
      // Array.Find gives null when no target has the name, which the tests use to check absence.
      return Array.Find(axTargets, delegate(FKTarget x) { return x.Name == sName; });
    }

    [Fact]
    public void ASavedTargetComesBackWithItsGroupsAndNetworksForItsUsersAndIsDeleted()
    {
      FKTarget xTarget = NewTarget("Vault A", "/srv/vault-a");
      // SELECTED is set along with the two stored bits, to show that it is not saved.
      xTarget.OptionSet(FKTargets.TARGET_OPTIONS.USER_GROUPS | FKTargets.TARGET_OPTIONS.VERSION | FKTargets.TARGET_OPTIONS.SELECTED);
      xTarget.GroupSIDs.Add("S-1-5-21-7-513");
      xTarget.Networks.Add("10.1.0.0");
      xTarget.Netmasks.Add("255.255.0.0");
      // The byte array converts implicitly to SqlBinary.
      xTarget.EncPassword = new byte[] { 1, 2, 3, 4 };
      // The second argument is true for both targets saved here.
      Assert.True(FKTargets.SaveTarget(xTarget, true), FKTargets.gsErrorMessage);
      Assert.True(FKTargets.SaveTarget(NewTarget("Vault B", "/srv/vault-b"), true), FKTargets.gsErrorMessage);

      FKTarget[] axTargets;
      DateTime dChanged = DateTime.MinValue;
      // The user's SIDs go in as one comma-separated string. The second one is the group of Vault
      // A, so that target is visible. dChanged goes in as MinValue and must come back set.
      Assert.True(FKTargets.GetTargets("S-1-22-1-1000,S-1-5-21-7-513", out axTargets, ref dChanged), FKTargets.gsErrorMessage);
      FKTarget xRead = Find(axTargets, "Vault A");
      Assert.Equal(new object[] { "S-1-5-21-7-513" }, xRead.GroupSIDs.ToArray());
      Assert.Equal(new object[] { "10.1.0.0" }, xRead.Networks.ToArray());
      Assert.Equal(new object[] { "255.255.0.0" }, xRead.Netmasks.ToArray());
      Assert.Equal("/srv/vault-a", xRead.UriString);
      Assert.Equal(new byte[] { 1, 2, 3, 4 }, xRead.EncPassword.Value);
      // Only the stored option bits come back.
      Assert.Equal(FKTargets.TARGET_OPTIONS.USER_GROUPS | FKTargets.TARGET_OPTIONS.VERSION, xRead.Options);
      Assert.NotEqual(DateTime.MinValue, dChanged);

      // Another user sees the targets for everyone, not the group's.
      Assert.True(FKTargets.GetTargets("S-1-22-1-1001,S-1-22-2-100", out axTargets, ref dChanged));
      Assert.Null(Find(axTargets, "Vault A"));
      Assert.NotNull(Find(axTargets, "Vault B"));

      Assert.True(FKTargets.DeleteTarget(xRead));
      Assert.True(FKTargets.GetTargets(out axTargets));
      Assert.Null(Find(axTargets, "Vault A"));
      // The UserGroups rows of the deleted target are gone too; Programs.Sql binds the ID to
      // @Value.
      Assert.Equal(0L, Programs.Sql(FKSQLite.FKDB.Policies, "SELECT COUNT(*) FROM UserGroups WHERE TargetID=@Value", xRead.TargetID));
      FKTargets.DeleteTarget(Find(axTargets, "Vault B"));
    }

    [Fact]
    public void APolicyTargetAndItsHealthAreRead()
    {
      // The policy update writes rows with text passwords; a later failure makes it unavailable.
      using (SQLiteConnection dbLite = FKSQLite.FKOpen())
      {
        // Options 16, a text password, and a LastFailedTime later than LastGoodTime: together they
        // make the Unavailable health checked below. The rowid of the new target goes into the
        // Transactions row.
        using (SQLiteCommand dbCommand = new SQLiteCommand("INSERT INTO Targets (Name, Options, URI, EncPassword, LastGoodTime, LastFailedTime) " +
          "VALUES ('Policy', 16, '/srv/p', 'secret', '2024-01-01 10:00:00', '2024-01-02 10:00:00'); SELECT last_insert_rowid();", dbLite))
        {
          long iID = (long)dbCommand.ExecuteScalar();
          dbCommand.CommandText = "INSERT INTO Transactions (RequestID, TargetID) VALUES (1, " + iID + ");";
          dbCommand.ExecuteNonQuery();
        }
        FKTarget[] axTargets;
        // Reads the targets on the already open connection.
        Assert.True(FKTargets.GetTargets(out axTargets, dbLite, true));
        FKTarget xTarget = Find(axTargets, "Policy");
        Assert.Equal(FKTargets.TARGET_HEALTH.Unavailable, xTarget.Health);
        // The text password comes back as UTF-16 bytes, with trailing NULs trimmed before
        // comparing.
        Assert.Equal("secret", Encoding.Unicode.GetString(xTarget.EncPassword.Value).TrimEnd('\0'));
        Assert.True(FKTargets.DeleteTarget(xTarget));
      }
      // Deleting the target also removed its Transactions row from the Requests database.
      Assert.Equal(0L, Programs.Sql(FKSQLite.FKDB.Requests, "SELECT COUNT(*) FROM Transactions"));
    }

    [Fact]
    public void FKLogWritesARowTheLogShowsAndDropsDebugMessages()
    {
      // The "N" format gives 32 hex digits with no hyphens, so the LIKE pattern below matches only
      // this run's messages, which end in the mark.
      string sMark = Guid.NewGuid().ToString("N");
      FKLogging.FKLog("Copy failed " + sMark, FKLogging.SEVERITY.Warning, FKLogging.CATEGORY.Copy);
      FKLogging.FKLog("Detail " + sMark, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Copy);
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Log))
      using (SQLiteCommand dbCommand = new SQLiteCommand("SELECT * FROM Log WHERE Message LIKE '%" + sMark + "'", dbLite))
      using (SQLiteDataReader rd = dbCommand.ExecuteReader())
      {
        Assert.True(rd.Read());
        Assert.Equal("Copy failed " + sMark, (string)rd["Message"]);
        Assert.Equal("Warning", (string)rd["Severity"]);
        Assert.Equal("Copy", (string)rd["Category"]);
        // LogTime is stored as text and read through DateTimeParse; the row must be under a minute
        // old.
        Assert.True((DateTime.Now - FKSQLite.DateTimeParse((string)rd["LogTime"])).TotalMinutes < 1);
        // No licence and no DebugMessages switch: debug messages are not kept.
        Assert.False(rd.Read());
      }
    }

    [Fact]
    public void AMissingDatabaseIsNotCreated()
    {
      string sDir = FKSQLite.LiteDir;
      try
      {
        // An empty new folder stands in, and the finally block restores the real one for the other
        // tests.
        FKSQLite.LiteDir = Programs.NewDir();
        Assert.Throws<FileNotFoundException>(() => FKSQLite.FKOpen(FKSQLite.FKDB.Log));
        // The failed open leaves no database file behind.
        Assert.False(File.Exists(FKSQLite.LiteFile(FKSQLite.FKDB.Log)));
      }
      finally
      {
        FKSQLite.LiteDir = sDir;
      }
    }

    [Fact]
    public void ALinuxPathMapsToItsRepositoryFolderAndBack()
    {
      string sRepository = FKPurge.GetFKRepository(true);
      string sRun = Path.GetDirectoryName(Environment.GetEnvironmentVariable("FK_DATA_DIR"));
      // The repository is the "repository" folder next to the folder named in FK_DATA_DIR,
      // followed by Branding.DirectoryName.
      Assert.Equal(Path.Combine(sRun, "repository", Branding.DirectoryName), sRepository);
      // The hash is taken of the path in Windows form, without the leading slash, and written as
      // eight upper-case hex digits.
      string sHash = FKFilename.FKNameHash(@"srv\data").ToString("X8");
      string sFKPath = FKPurge.DiskPathToFKPath("/srv/data/a.txt");
      // The first two digits name one folder and the other six the next. For a hash of 1A2B3C4D,
      // /srv/data/a.txt becomes repository/@/1A/2B3C4D/a.txt.
      Assert.Equal(sRepository + "/@/" + sHash.Substring(0, 2) + "/" + sHash.Substring(2) + "/a.txt", sFKPath);

      Assert.Equal("/srv/data/a.txt", FKPurge.FKPathToDiskPath(sFKPath, @"srv\data"));
      // Without the directory name it is read from the folder's desktop.ini.
      string sFolder = Path.GetDirectoryName(sFKPath);
      // xUnit's Assert.Throws wants exactly Exception, not a subclass. The folder has no
      // desktop.ini yet, so the directory name cannot be found.
      Assert.Throws<Exception>(() => FKPurge.FKPathToDiskPath(sFKPath, null));
      Directory.CreateDirectory(sFolder);
      // The file is written in UTF-16, with the directory name in its HashedDir line.
      File.WriteAllText(Path.Combine(sFolder, "desktop.ini"), "HashedDir=srv\\data\r\n", Encoding.Unicode);
      Assert.Equal("/srv/data/a.txt", FKPurge.FKPathToDiskPath(sFKPath, null));
      // The hashed folder itself maps back to the directory, without a file name.
      Assert.Equal("/srv/data", FKPurge.FKPathToDiskPath(sFolder, null));
    }

    [Fact]
    public void ExclusionPatternsMatchLinuxAndWindowsPaths()
    {
      FKPattern xTmp = new FKPattern("*.tmp", FKSOURCE.Custom);
      FKPattern xTemp = new FKPattern(@"*\temp\*", FKSOURCE.Custom);
      FKPattern xOnC = new FKPattern(@"C:\Data\*", FKSOURCE.Custom);
      Func<FKPattern, string, bool> Match = (xPattern, sPath) => xPattern.MatchPattern(new FKPattern(sPath, FKSOURCE.None));
      // The extension matches case-insensitively but only at the end of the path.
      Assert.True(Match(xTmp, "/srv/data/a.TMP"));
      Assert.False(Match(xTmp, "/srv/data/a.tmp.doc"));
      // Forward slashes count as separators and "Temp" matches "temp". "temporary" fails because
      // the pattern needs the whole folder name.
      Assert.True(Match(xTemp, "/srv/Temp/x.doc"));
      Assert.False(Match(xTemp, "/srv/temporary/x.doc"));
      // Drive letter and folder match regardless of case. A path with no drive, or on D:, does not
      // match.
      Assert.True(Match(xOnC, @"c:\data\x.doc"));
      Assert.False(Match(xOnC, "/data/x.doc"));
      Assert.False(Match(xOnC, @"D:\data\x.doc"));
    }

    [Fact]
    public void AContainsAndEndsWithPatternShowsBothParts()
    {
      // The text shows both parts in upper case, the folder part and the extension part.
      Assert.Equal(@"Contains ('\TEMP\') and ends with('.TMP')", new FKPattern(@"*\temp\*.tmp", FKSOURCE.Custom).ToString());
    }

    // The tokens rebuilt from a profile whose documents are C:\Users\Bob\Documents.
    static FKTokens ProfileTokens()
    {
      // The profile key stays in the registry after this call. ReBuild reads the user name and the
      // Personal shell folder from it.
      RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_PROFILES_KEY + @"\Default");
      xKey.SetValue("Username", "bob");
      xKey.CreateSubKey("Shell Folders").SetValue("Personal", @"C:\Users\Bob\Documents");
      xKey.Close();
      FKTokens xTokens = new FKTokens();
      xTokens.ReBuild();
      return xTokens;
    }

    [Fact]
    public void TokensFromTheProfilesMatchEveryUsersFolder()
    {
      FKTokens xTokens = ProfileTokens();
      FKToken xPersonal = xTokens.Tokens["personal"];
      // The profile's user folder acts as a wildcard, so another user's Documents on C: matches.
      // Music does not, and neither does the same path on D:.
      Assert.True(xPersonal.Match(@"C:\Users\Alice\Documents"));
      Assert.False(xPersonal.Match(@"C:\Users\Alice\Music"));
      Assert.False(xPersonal.Match(@"D:\Users\Alice\Documents"));
      string[] asExpanded = null;
      Assert.True(FKTokens.FKTokenSubstitution(@"%Personal%\Work", xTokens, ref asExpanded));
      // %Personal% expands to the upper-cased folder with * in place of the user. The rest of the
      // path is kept as written.
      Assert.Equal(new string[] { @"C:\USERS\*\DOCUMENTS\Work" }, asExpanded);
      // An unknown token makes the substitution return false.
      Assert.False(FKTokens.FKTokenSubstitution(@"%NoSuchToken%\Work", xTokens, ref asExpanded));
    }

    [Fact]
    public void TokensSavedInTheRegistryMatchTheirFoldersWhenReadBack()
    {
      // TokensLoad saves the rebuilt tokens to the registry, where a new FKTokens reads them back.
      FKTokens.TokensLoad(ProfileTokens());
      try
      {
        Assert.True(new FKTokens().Tokens["Personal"].Match(@"C:\Users\Alice\Documents"));
      }
      finally
      {
        Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_TOKENS_KEY);
      }
    }

    [Fact]
    public void WithSavedTokensAndNoSystemDriveTheExclusionsExpandThem()
    {
      FKTokens.TokensLoad(ProfileTokens());
      RegistryKey xKey = Registry.LocalMachine.CreateSubKey(FKSync.REGISTRY_EXCLUSIONS_KEY + @"\Custom");
      // A custom exclusion made with a token; the value name is the pattern.
      xKey.SetValue(@"%Personal%\*.tmp", "");
      try
      {
        // The file list's call.
        List<FKPattern> axPatterns;
        // BuildExclusions expands %Personal% using the tokens read from the registry, so Alice's
        // Documents path matches.
        FKSync.BuildExclusions(out axPatterns, new FKTokens());
        Assert.Contains(axPatterns, x => x.MatchPattern(new FKPattern(@"C:\Users\Alice\Documents\a.tmp", FKSOURCE.None)));
      }
      finally
      {
        xKey.DeleteValue(@"%Personal%\*.tmp");
        xKey.Close();
        Registry.LocalMachine.DeleteSubKeyTree(FKSync.REGISTRY_TOKENS_KEY);
      }
    }

    [Fact]
    public void WithoutAMachineKeyTheProductIsUnlicensedAndNoKeyIsMade()
    {
      FKLicenses xLicenses = new FKLicenses();
      // With no machine key stored, the machine key is invalid and neither Pro nor EE is licensed.
      Assert.False(xLicenses.keyMacKey.gbValid);
      Assert.False(xLicenses.IsFKPro());
      Assert.False(xLicenses.IsFKEE());
      Assert.StartsWith("Unlock file missing", xLicenses.ErrorMessage());
      // A key fails both through FKLicenseValid and when parsed on its own.
      Assert.False(FKLicenses.FKLicenseValid("PAB-CDEF-GHJ-KMNQ"));
      Assert.False(new FKLicenses.LicKeyClass("PAB-CDEF-GHJ-KMNQ").gbValid);
      // A well-formed Pro key entered without a machine key licenses nothing.
      try
      {
        // Writes a Pro licence key while there is still no machine key.
        Registry.LocalMachine.CreateSubKey(FKLicenses.FKLICENSE_REG_KEYS).SetValue("FKLicKey", "PAB-CDEF-GHJ-KMNP");
        xLicenses = new FKLicenses();
        Assert.False(xLicenses.IsFKPro());
        // A new FKLicenses reads the key, yet still licenses nothing and reports the licence as
        // expired.
        Assert.StartsWith("FileKeeper license expired", xLicenses.ErrorMessage());
      }
      finally
      {
        Registry.LocalMachine.DeleteSubKeyTree(FKLicenses.FKLICENSE_REG_MAC);
      }
      // Asking for the machine key when none exists throws instead of making one.
      Assert.Throws<InvalidOperationException>(() => FKTargets.FKMacKey());
    }

    [Fact]
    public void TheCleanupScheduleReadsAndWritesItsSingleRow()
    {
      using (SQLiteConnection dbLite = FKSQLite.FKOpen(FKSQLite.FKDB.Policies))
      {
        // RemoteDaysOfWeek lists seven flags; the checks below read the first as Sunday and the
        // second as Monday. LocalDoneUtc is written in UTC.
        FKSQLite.CleanupExecuteNonQuery(dbLite, "UPDATE Cleanup SET LocalIntervalMinutes=30, RemoteDaysOfWeek='0,1,0,1,0,1,0', " +
          "RemoteTimeOfDay='22:15', LocalDoneUtc='2024-03-01 12:00:00';");
        CleanupStatus xStatus = new CleanupStatus(dbLite);
        Assert.Equal(30, xStatus.iLocalIntervalMinutes);
        Assert.Equal(new TimeSpan(22, 15, 0), xStatus.tRemoteTimeOfDay);
        Assert.False(xStatus.dicRemoteDays["sun"]);
        Assert.True(xStatus.dicRemoteDays["mon"]);
        // The switches come from the row's settings.
        Assert.Equal("-c", xStatus.sLocalSwitches);
        Assert.Equal("-e -f -u", xStatus.sRemoteSwitches);
        // The UTC time written above comes back converted to local time.
        Assert.Equal(new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), xStatus.dLocalDone);

        // A second row makes the next use start the table over with one default row.
        using (SQLiteCommand dbCommand = new SQLiteCommand("INSERT INTO Cleanup (LocalIntervalMinutes) VALUES (5);", dbLite))
        {
          dbCommand.ExecuteNonQuery();
        }
        // The extra row makes this call reset the table to one default row. That row has an
        // interval of 60 minutes, and the next check shows a remote time of 03:00.
        Assert.Equal(60L, FKSQLite.CleanupExecuteScalar(dbLite, "SELECT LocalIntervalMinutes FROM Cleanup"));
        Assert.Equal(1L, FKSQLite.CleanupExecuteScalar(dbLite, "SELECT COUNT(*) FROM Cleanup"));
        Assert.Equal(new TimeSpan(3, 0, 0), new CleanupStatus(dbLite).tRemoteTimeOfDay);
      }
    }
  }
}
