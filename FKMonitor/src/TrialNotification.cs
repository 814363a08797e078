namespace FKMonitor
{
	using System;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using System.Windows.Forms;
	using global::EvviRix;

	/// <summary>
	/// TrialNotification displays a web page on screen when a user's trial
	/// is expiring or has expired.
	/// </summary>
	public class TrialNotification : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private WebBrowser	webBrowser1;

		/// <summary>
		/// bOK is true only when a notice page was found and handed to the browser. A missing
		/// edition flag, a missing page or any exception leaves it false.
		/// </summary>
		public TrialNotification(string sSearch, FKLicenses xLicenses, out bool bOK)
		{
			string sNoticePage = "";
			bOK = false;
			
			InitializeComponent();
		
			// Set the same icon on the trial dialog as we set for the main form
			this.Icon = Branding.Logo;

			// Because we may provide notice pages for multiple editions of FK,
			// we need to specify the right page for the install we're doing...
			if (xLicenses.keyLicKey.gbFKLite)
			{
				sNoticePage = "Lite.htm";
			}
			else if (xLicenses.keyLicKey.gbFKPro)
			{
				sNoticePage = "Professional.htm";
			}
			else
			{
				// Neither edition flag is set, so there is no page to show and bOK stays false.
				return;
			}

			try
			{
				// Get the path to the page that will be shown to users to inform them of their
				// upcoming expiration...
				string sInstallDir = FKEnterprise.GetInstallDir();
				string sNoticesDir = Path.Combine(sInstallDir, "Notices");
				// For a culture such as fr-FR this gives "fr", so the first try is
				// Notices\fr\Lite.htm and the fallback is Notices\Lite.htm.
				string sLanguageId = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
				string sLocalLanguageNoticeRoot = Path.Combine(sNoticesDir, sLanguageId);
                string sLocalNoticePath = Path.Combine(sLocalLanguageNoticeRoot, sNoticePage);
                if (File.Exists(sLocalNoticePath) == false)
                {
                    // Failed to find the localized version, fall back on the English version
                    sLocalNoticePath = Path.Combine(sNoticesDir, sNoticePage);
                    if (File.Exists(sLocalNoticePath) == false)
                    {
                        FKLogging.FKLog("Could not find notification page " + sLocalNoticePath, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                        return; 
                    }
                }

				// Built from a local file path, this gives a file URI; the search text becomes its
				// query string.
				UriBuilder url = new UriBuilder(sLocalNoticePath);

				// Add our search to the web page URL.  Any text after the .htm will be passed
				// to the page automcatically as a search query which we'll put as the link on the page.
				url.Query = sSearch;

				webBrowser1.Url = url.Uri;
			}
			catch (Exception e)
			{
				bOK = false;
				FKLogging.FKLog("Failed to initialize notification page: " + e.Message, FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
				return;
			}

			bOK = true;
		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrialNotification));
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // webBrowser1
            // 
            resources.ApplyResources(this.webBrowser1, "webBrowser1");
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.ScrollBarsEnabled = false;
            // 
            // TrialNotification
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.webBrowser1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TrialNotification";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.TrialNotification_Load);
            this.ResumeLayout(false);

		}
		#endregion

        /// <summary>
        /// The TrialNotification shows a local web page to the user whenever we need to display
        /// an upcoming or a past trial notice.  The form pumps messages so the web control can
        /// do its work, and closes itself once the control reports a blank page.
        /// </summary>
        private void TrialNotification_Load(object sender, EventArgs e)
        {
            // Make sure we're visible, the key thing here is that we're going to do DoEvents in a
            // loop below to let the HTML control do its work, and the act of doing this will
            // discard any Invalidate() calls / etc that might be pending to get the form repainted.
            this.Visible = true;

            try
            {
                // This loop ends only when the Url contains "blank" (such as about:blank) or when
                // reading it throws.
                while (true)
                {
                    Application.DoEvents();

                    try
                    {
                        // Keep pumping messages until the Url property reports a blank page;
                        // at that point it's time to destroy the form.
                        if (webBrowser1.Url.ToString().Contains("blank"))
                        {
                            break;
                        }
                        else
                        {
                            continue;
                        }

                    }
                    catch
                    {
                        // Sometimes getting the URL will throw exceptions. Ignore this.
                        break;
                    }
                }
            }
            finally
            {
                // Runs on every exit from the loop, so the form never stays open after the pumping
                // stops.
                this.Close();
            }
        }
	}
}
