namespace FKMonitor
{
	using System;
	using System.IO;
	using System.IO.Pipes;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using global::EvviRix;

	/// <summary>
	/// The taskbar monitor, FKMonitor.exe in the install folder, which the Startup shortcut that
	/// FKShortcut.MonitorStartup makes starts at each logon. It keeps its icon in the taskbar, shows
	/// the trial notice when the licence is a trial, and runs until "Close" comes on the monitor pipe,
	/// as FKShortcut.StopMonitor sends it.
	/// </summary>
	public class TaskbarMonitor : ApplicationContext
	{
		private NotifyIcon xIcon;
		private SynchronizationContext xUIContext;

		public TaskbarMonitor()
		{
			xUIContext = new WindowsFormsSynchronizationContext();
			xIcon = new NotifyIcon();
			xIcon.Icon = Branding.Normal;
			xIcon.Text = Branding.SimpleProductName + " Monitor";
			xIcon.Visible = true;

			Thread xPipeThread = new Thread(WaitForClose);
			xPipeThread.IsBackground = true;
			xPipeThread.Start();
		}

		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			TaskbarMonitor xMonitor = new TaskbarMonitor();
			ShowTrialNotice(new FKLicenses());
			Application.Run(xMonitor);
		}

		/// <summary>
		/// A licence that expires is a trial: whether it is expiring or has expired, its notice is
		/// shown (with the buy link as its search) and true returned, when its page is found.
		/// </summary>
		public static bool ShowTrialNotice(FKLicenses xLicenses)
		{
			if (xLicenses.keyLicKey.gbLicenseExpires == false)
				return false;
			bool bOK;
			using (TrialNotification xNotice = new TrialNotification(Branding.BuyURL, xLicenses, out bOK))
			{
				if (bOK)
					xNotice.ShowDialog();
			}
			return bOK;
		}

		/// <summary>
		/// Serves the monitor pipe, one message a connection, until one is "Close"; then the pipe is
		/// gone and the monitor ends.
		/// </summary>
		private void WaitForClose()
		{
			string sMessage = "";
			while (sMessage != "Close")
			{
				using (NamedPipeServerStream xPipe = new NamedPipeServerStream(FKIoControl.FILEKEEPER_MONITORPIPE, PipeDirection.In))
				{
					xPipe.WaitForConnection();
					sMessage = new StreamReader(xPipe, Encoding.UTF8).ReadToEnd();
				}
			}
			xUIContext.Post(delegate { ExitThread(); }, null);
		}

		protected override void ExitThreadCore()
		{
			xIcon.Visible = false;
			xIcon.Dispose();
			base.ExitThreadCore();
		}
	}
}
