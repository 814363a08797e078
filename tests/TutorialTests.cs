/*
 * Drives the tutorial program's option parsing, its error exit and its form's navigation, reading
 * private fields and calling private methods through the Programs reflection helpers. The assembly
 * attribute turns off parallel runs for every test class in this assembly. These tests set statics
 * such as Program.edition, Program.configuration and the thread's UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using FKTutorial;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FK.Tests
{
  public class TutorialTests
  {
    /// <summary>
    /// Reads a private field of the form by name; the cast fails when the field is not a Button.
    /// </summary>
    static Button Button(Form xForm, string sName)
    {
      return (Button)Programs.Field(typeof(Tutorial), xForm, sName);
    }

    /// <summary>
    /// currentFrame is static, hence the null instance.
    /// </summary>
    static int CurrentFrame()
    {
      return (int)Programs.Field(typeof(Tutorial), null, "currentFrame");
    }

    [Fact]
    public void OptionsSetEditionLanguageAndConfiguration()
    {
      CultureInfo xCulture = Thread.CurrentThread.CurrentUICulture;
      try
      {
        // Both -Edition and -edition are accepted, as are - and / before a name; "pro" becomes
        // "P".
        Programs.CallStatic(typeof(Program), "ParseCommandOptions", (object)new string[] { "-Edition", "pro", "-language", "de-DE", "/config" });
        Assert.Equal("P", Program.edition);
        Assert.True(Program.configuration);
        Assert.Equal("de-DE", Thread.CurrentThread.CurrentUICulture.Name);
        // An unknown edition value makes the parser throw a plain Exception.
        Assert.Throws<Exception>(() => Programs.CallStatic(typeof(Program), "ParseCommandOptions", (object)new string[] { "-edition", "X" }));
      }
      finally
      {
        // Restores the culture and the flag so that later tests start from their defaults.
        Thread.CurrentThread.CurrentUICulture = xCulture;
        Program.configuration = false;
      }
    }

    [Fact]
    public void BadOptionShowsTheErrorBoxAndReturnsOne()
    {
      List<string> asCaptions = new List<string>();
      // An unknown option gives exit code 1 and exactly one message box, whose caption is
      // collected.
      Assert.Equal(1, Programs.Main(typeof(Program), new string[] { "-bogus" }, asCaptions));
      Assert.Equal(new string[] { "Program_3" }, asCaptions);
    }

    [Fact]
    public void NextBackPlayAndSkip()
    {
      Program.edition = "L";
      Program.configuration = true;
      Tutorial xForm = new Tutorial();
      try
      {
        xForm.Show();
        Application.DoEvents();
        Assert.Equal("Tutorial FK Lite", xForm.Text);
        Assert.Equal(0, CurrentFrame());
        Assert.False(Button(xForm, "BackButton").Enabled);

        Button(xForm, "NextButton").PerformClick();
        Assert.Equal(1, CurrentFrame());
        Button(xForm, "BackButton").PerformClick();
        Assert.Equal(0, CurrentFrame());

        // Play moves one frame, changes its text and disables Next and Skip while playing; a
        // second click stops play and sets another text.
        Button(xForm, "PlayButton").PerformClick();
        Assert.Equal(1, CurrentFrame());
        Assert.Equal("Tutorial_5", Button(xForm, "PlayButton").Text);
        Assert.False(Button(xForm, "NextButton").Enabled);
        Assert.False(Button(xForm, "SkipButton").Enabled);
        Button(xForm, "PlayButton").PerformClick();
        Assert.Equal("Tutorial_4", Button(xForm, "PlayButton").Text);

        // End jumps to the last frame, 6, where Skip's text changes.
        Programs.Call(xForm, "Tutorial_KeyDown", xForm, new KeyEventArgs(Keys.End));
        Assert.Equal(6, CurrentFrame());
        Assert.Equal("Tutorial_7", Button(xForm, "SkipButton").Text);

        // On the last frame, Skip closes the form; DoEvents lets the close be processed.
        Button(xForm, "SkipButton").PerformClick();
        Application.DoEvents();
        Assert.True(xForm.IsDisposed || !xForm.Visible);
      }
      finally
      {
        Program.configuration = false;
        xForm.Dispose();
      }
    }
  }
}
