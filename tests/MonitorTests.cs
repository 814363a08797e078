/*
 * Starts FKMonitor.exe under Mono for each test and checks what ends it: StopMonitor and a "Close"
 * message on its pipe end it, while an "Open" message does not. Dispose kills a monitor that is
 * still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using EvviRix;
using FKMonitor;
using Xunit;

namespace FK.Tests
{
  /// <summary>FKMonitor.exe, run as the Startup shortcut starts it, and its monitor pipe.</summary>
  public class MonitorTests : IDisposable
  {
    readonly Process xMonitor;

    public MonitorTests()
    {
      ProcessStartInfo xInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Programs.sBin, "FKMonitor.exe") + "\"");
      xInfo.UseShellExecute = false;
      xMonitor = Process.Start(xInfo);
      // An empty message waits up to 20 s for the pipe, so tests begin only once the monitor
      // listens.
      Send("");
    }

    public void Dispose()
    {
      if (!xMonitor.HasExited)
        xMonitor.Kill();
      xMonitor.WaitForExit();
    }

    /// <summary>Writes sMessage on the monitor pipe, once the monitor serves it.</summary>
    static void Send(string sMessage)
    {
      using (NamedPipeClientStream xPipe = new NamedPipeClientStream(".", FKIoControl.FILEKEEPER_MONITORPIPE, PipeDirection.Out))
      {
        xPipe.Connect(20000);
        byte[] abMessage = Encoding.UTF8.GetBytes(sMessage);
        xPipe.Write(abMessage, 0, abMessage.Length);
      }
    }

    [Fact]
    public void TheMonitorRunsUntilStopMonitorAndAnUnlicensedProductGetsNoTrialNotice()
    {
      Assert.False(TaskbarMonitor.ShowTrialNotice(new FKLicenses()));
      Assert.False(xMonitor.WaitForExit(500));
      string sError;
      // On failure, StopMonitor's error text becomes the assertion message.
      Assert.True(FKShortcut.StopMonitor(out sError), sError);
      Assert.True(xMonitor.WaitForExit(10000));
    }

    [Fact]
    public void OnlyCloseOnTheMonitorPipeEndsTheMonitor()
    {
      Send("Open");
      // A full second later it still runs, so Open did not end it.
      Assert.False(xMonitor.WaitForExit(1000));
      Send("Close");
      Assert.True(xMonitor.WaitForExit(10000));
    }
  }
}
