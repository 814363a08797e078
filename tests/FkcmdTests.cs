/*
 * Runs fkcmd.exe against a driver process serving this test's folder and checks its output and
 * exit codes: 0 for a successful reply, 1 for an error reply, usage, version or a missing driver.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace FK.Tests
{
  public class FkcmdTests : WithDriver
  {
    [Fact]
    public void HelpPrintsTheDriverReplyWithoutItsStatusLine()
    {
      string sOut;
      // Help's reply comes without the "+" status line that -v shows.
      Assert.Equal(0, Programs.Run("fkcmd.exe", "Help", sDir, out sOut));
      Assert.Contains("Reload", sOut);
      Assert.DoesNotContain("+", sOut);
    }

    [Fact]
    public void VerboseShowsTheCommandAndTheStatusLine()
    {
      string sOut;
      Assert.Equal(0, Programs.Run("fkcmd.exe", "-v Reload", sDir, out sOut));
      Assert.Contains("Executing command:  Reload", sOut);
      Assert.Contains("+ Reload done", sOut);
      Assert.Contains("Exiting with status 0", sOut);
    }

    [Fact]
    public void AnErrorReplyIsPrintedAndExitsOne()
    {
      string sOut;
      Assert.Equal(1, Programs.Run("fkcmd.exe", "Bogus", sDir, out sOut));
      Assert.StartsWith("? Unknown command: Bogus", sOut);
    }

    [Fact]
    public void VersionUsageAndBadOption()
    {
      string sOut;
      // -V prints the version and still exits 1.
      Assert.Equal(1, Programs.Run("fkcmd.exe", "-V", sDir, out sOut));
      Assert.Equal("fkcmd Version 2.7", sOut.Trim());
      Assert.Equal(1, Programs.Run("fkcmd.exe", "", sDir, out sOut));
      Assert.Contains("fkcmd [-v] <Command>", sOut);
      Assert.Equal(1, Programs.Run("fkcmd.exe", "-x Help", sDir, out sOut));
      Assert.Contains("FK Command Line Utility", sOut);
    }

    [Fact]
    public void NoDriverSaysSo()
    {
      string sOut;
      // A fresh, empty folder has no driver serving it.
      Assert.Equal(1, Programs.Run("fkcmd.exe", "Help", Programs.NewDir(), out sOut));
      Assert.Equal("? The Driver is not available", sOut.Trim());
    }
  }
}
