/*
 * Runs a setup wizard in one form: the constructor builds every page panel, gives each a help
 * topic and adds it to the form. It also registers an IPC client channel so two remote types reach
 * the server channel, then picks the start page from the first command-line argument. CurrentPanel
 * is the state the handlers share. Next and Back ask the current panel which panel comes next,
 * then call that panel's PanelEnter. Each panel's Name prefix decides whether it is handled as a
 * ConfigPanel or a FullPanel, so a new panel's Name must start with "Panel" or "Full".
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using EvviRix;
using System.Security.Principal;
using System.IO;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Resources;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace FKConfig
{
	/// <summary>
	/// Main window of the configuration wizard.
	/// </summary>
	public class frmFKConfig : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.ComponentModel.IContainer components;

		public System.Windows.Forms.Button btnNext;
		public System.Windows.Forms.Button btnBack;
		public System.Windows.Forms.Button btnHelp;
		public Label labTitle;
		public Label labSubtitle;

		public System.Windows.Forms.GroupBox groupMain;

	   	public System.Windows.Forms.GroupBox groupBottom;
		public System.Windows.Forms.ToolTip toolTip1;
		public System.Windows.Forms.GroupBox groupTop;

		/// <summary>
		/// Each page panel gets this form in its constructor, so panels can read and set the public
		/// fields and buttons declared here.
		/// </summary>
		public FullIntro            FullIntro;
		public FullDone             FullDone;

		public PanelFileGroups      PanelFileGroups;
		public PanelSetRepository   PanelSetRepository;
		public PanelAskDV           PanelAskDV;
		public PanelAskCopy         PanelAskCopy;
		public PanelDVConfirm       PanelDVConfirm;

		public PanelDVName          PanelDVName;
		public PanelDVOptions       PanelDVOptions;
		public PanelDVTest          PanelDVTest;
		public PanelDVSelect        PanelDVSelect;
		public PanelDVUsername      PanelDVUsername;

		public PanelCopyConfirm     PanelCopyConfirm;
		public PanelCopyProgress    PanelCopyProgress;
		public PanelCopyProgress2    PanelCopyProgress2;
		public PanelCopySelectDVs   PanelCopySelectDVs;

		public PanelBuildFileList   PanelBuildFileList;

		public PanelLicense			PanelLicense;

		/// <summary>
		/// The page now shown. The navigation handlers cast it by Name prefix: "Panel" means
		/// ConfigPanel and "Full" means FullPanel. A control whose Name has neither prefix is never
		/// moved away from.
		/// </summary>
		public System.Windows.Forms.Control CurrentPanel;
		public System.Windows.Forms.Control BackPanel;

		public FKTarget gxTarget;
		public FKTarget[] axTargets;

		[DllImport("user32")]
		private extern static System.Boolean SetForegroundWindow(IntPtr hWindow);

		/// <summary>
		/// Registered in the constructor before the well-known client types, so that creating those
		/// remote types goes over IPC.
		/// </summary>
		public IpcClientChannel clientChannel = new IpcClientChannel();

        /// <summary>
        /// Static and shared by the whole process; the constructor sets IgnoreCase on it before any
        /// panel is built.
        /// </summary>
        public static ResourceManager rmStrings = new ResourceManager("FKConfig.Strings", System.Reflection.Assembly.GetExecutingAssembly());
        public System.Windows.Forms.Button btnCancel;
        /// <summary>
        /// Maps a panel's Name to a help topic inside the agent help file. Hashtable.Add throws on
        /// a duplicate key, so two panels with the same Name would make the constructor fail.
        /// </summary>
        private Hashtable HelpIndex = new Hashtable();

        public FKLicenses gxLicenses = new FKLicenses();
        public bool gbAnyDisksAvailable = true;

		public frmFKConfig(string[] aArgs)
		{
            frmFKConfig.rmStrings.IgnoreCase = true;
		    //
			// Required for Windows Form Designer support
			//
            Branding.SetCulture();
			InitializeComponent();

			this.Icon = Branding.Logo;
			this.pictureBox1.Image = Branding.Logo.ToBitmap();
            this.Text = String.Format(Strings.ConfigWizard, Branding.ShortProductName);
			//
			// Create individual panels, and add to server forms
			//
			this.FullIntro = new FullIntro(this);
            // Every panel is created and registered before the arguments are handled, because each
            // command-line case calls PanelEnter on one of them.
            this.HelpIndex.Add(this.FullIntro.Name, "/copyto_backuplocation.htm#welcome");
			this.Controls.Add(this.FullIntro);

			this.FullDone = new FullDone(this);
            this.HelpIndex.Add(this.FullDone.Name, "/copyto_backuplocation.htm#welcome");
			this.Controls.Add(this.FullDone);

			this.PanelFileGroups = new PanelFileGroups(this);
            this.HelpIndex.Add(this.PanelFileGroups.Name, "/copyto_backuplocation.htm");
			this.Controls.Add(this.PanelFileGroups);

			this.PanelSetRepository = new PanelSetRepository(this);
            this.HelpIndex.Add(this.PanelSetRepository.Name, "/copyto_backuplocation.htm");
			this.Controls.Add(this.PanelSetRepository);

			this.PanelAskDV = new PanelAskDV(this);
            this.HelpIndex.Add(this.PanelAskDV.Name, "/copyto_backuplocation.htm#configure_bls");
			this.Controls.Add(this.PanelAskDV);

			this.PanelAskCopy = new PanelAskCopy(this);
            this.HelpIndex.Add(this.PanelAskCopy.Name, "/copyto_backuplocation.htm#copy_file_to_your_bls");
			this.Controls.Add(this.PanelAskCopy);

			this.PanelDVConfirm = new PanelDVConfirm(this);
            this.HelpIndex.Add(this.PanelDVConfirm.Name, "/copyto_backuplocation.htm#confirm_your_bl_settings");
			this.Controls.Add(this.PanelDVConfirm);

			this.PanelDVName = new PanelDVName(this);
            this.HelpIndex.Add(this.PanelDVName.Name, "/copyto_backuplocation.htm#bl_name");
			this.Controls.Add(this.PanelDVName);

			this.PanelDVOptions = new PanelDVOptions(this);
            this.HelpIndex.Add(this.PanelDVOptions.Name, "/copyto_backuplocation.htm#bl_storage_options");
			this.Controls.Add(this.PanelDVOptions);

			this.PanelDVSelect = new PanelDVSelect(this);
            this.HelpIndex.Add(this.PanelDVSelect.Name, "/copyto_backuplocation.htm#bl_path_selection");
			this.Controls.Add(this.PanelDVSelect);

			this.PanelDVUsername = new PanelDVUsername(this);
            this.HelpIndex.Add(this.PanelDVUsername.Name, "/copyto_backuplocation.htm#bl_username_and_password");
			this.Controls.Add(this.PanelDVUsername);

			this.PanelDVTest = new PanelDVTest(this);
            this.HelpIndex.Add(this.PanelDVTest.Name, "/copyto_backuplocation.htm#test_bl_connection");
			this.Controls.Add(this.PanelDVTest);

			this.PanelCopyConfirm = new PanelCopyConfirm(this);
            this.HelpIndex.Add(this.PanelCopyConfirm.Name, "/copyto_backuplocation.htm#confirm_files_to_be_copied");
			this.Controls.Add(this.PanelCopyConfirm);

			this.PanelLicense = new PanelLicense(this);
            this.HelpIndex.Add(this.PanelLicense.Name, "/copyto_backuplocation.htm");
			this.Controls.Add(this.PanelLicense);

			this.PanelBuildFileList = new PanelBuildFileList(this);
            this.HelpIndex.Add(this.PanelBuildFileList.Name, "/copyto_backuplocation.htm");
			this.Controls.Add(this.PanelBuildFileList);

			this.PanelCopyProgress = new PanelCopyProgress(this);
            this.HelpIndex.Add(this.PanelCopyProgress.Name, "/copyto_backuplocation.htm#confirm_files_to_be_copied");
			this.Controls.Add(this.PanelCopyProgress);

            this.PanelCopyProgress2 = new PanelCopyProgress2(this);
            this.HelpIndex.Add(this.PanelCopyProgress2.Name, "/copyto_backuplocation.htm#confirm_files_to_be_copied");
            this.Controls.Add(this.PanelCopyProgress2);

			this.PanelCopySelectDVs = new PanelCopySelectDVs(this);
            this.HelpIndex.Add(this.PanelCopySelectDVs.Name, "/copyto_backuplocation.htm#select_the_bls");
            this.Controls.Add(this.PanelCopySelectDVs);

			//Register a remoted type as a well-known client service type:
			ChannelServices.RegisterChannel(clientChannel, false);
			// With these registrations, creating FKBuildFileList or FKSyncIpc returns a proxy to
			// the object published under that name on FKServerChannel, not a local instance.
			RemotingConfiguration.RegisterWellKnownClientType(
				typeof(EvviRix.FKBuildFileList), "ipc://FKServerChannel/FKBuildFileList");	
			RemotingConfiguration.RegisterWellKnownClientType(
				typeof(EvviRix.FKSyncIpc), "ipc://FKServerChannel/FKSyncIpc");

			// Only the first argument selects the action, and it is case-insensitive. Leading
			// slashes become one dash, so "/FastCopy" becomes "/fastcopy" and then "-fastcopy",
			// and "//new" becomes "-new".
			if (aArgs.Length > 0) 
			{
				string sCommand = aArgs[0].ToLower();
				if (sCommand.StartsWith("/"))
				{
					sCommand = "-" + sCommand.TrimStart('/');
				}
				
				switch (sCommand)
				{
					case "-config":
						this.RunTutorial();
                        break;

                    case "-copy":
                        // A numeric second argument preselects that target ID, so "-copy 3" gives
                        // giSelectedTargetID 3. A missing or non-numeric second argument gives -1.
                        if (aArgs.Length > 1 && FKFilename.IsNumeric(aArgs[1]))
                        {
                            this.PanelAskCopy.giSelectedTargetID = Int32.Parse(aArgs[1]);
                        }
                        else
                        {
                            this.PanelAskCopy.giSelectedTargetID = -1;
                        }
                        this.CurrentPanel = this.PanelAskCopy;
                        this.PanelAskCopy.PanelEnter();
						break;

					// Skips the interactive copy pages. It fills PanelCopyConfirm.gaCopyFiles from
					// the file list kept in the database and goes straight to PanelCopyProgress2,
					// with PanelAskCopy as the previous panel.
					case "-fastcopy":
						this.PanelAskCopy.PanelEnter();
						if (this.axTargets.Length > 0 && this.PanelCopyProgress.GetFileListFromDatabase(false))
						{
							int iFiles = this.PanelCopyProgress.gaFiles.Count;
							CopyToTargetsFile[] aFiles = new CopyToTargetsFile[iFiles];
							for (int i=0; i<iFiles; i++)
							{
								string sFile = this.PanelCopyProgress.gaFiles[i];
                                // Each saved entry carries an "O|" or "C|" prefix, and only "O|"
                                // sets IsOFP. For example, "O|D:\a.txt" gives IsOFP true and the
                                // name "D:\a.txt". Every file starts checked, so all of them are
                                // copied.
                                aFiles[i].IsOFP = sFile.StartsWith("O|");
                                aFiles[i].sFilename = sFile.Replace("O|", "").Replace("C|", "");
								aFiles[i].nodeNode = new FKNode();
								aFiles[i].nodeNode.Checked = true;
							}
							this.PanelCopyConfirm.gaCopyFiles = aFiles;

							this.Visible = true;
                            this.CurrentPanel = this.PanelCopyProgress2;
                            this.PanelCopyProgress2.PanelEnter(this.PanelAskCopy);
						}
						else
						{
							// The exception leaves the constructor and reaches Main, whose catch
							// ends the program before the form is shown.
							throw new System.ApplicationException("Failed -FastCopy...");
						}
						break;

					case "-new":
						this.CurrentPanel = this.PanelDVName;
						this.PanelDVName.PanelEnter();
						break;

					// Any other first argument shows the usage message box, and no panel is
					// entered.
					default:
						this.Usage();
						break;
				}
			}
			else
			{
                // With no arguments the wizard starts at the intro page without running the
                // tutorial.
                this.CurrentPanel = this.FullIntro;
				this.FullIntro.PanelEnter();
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmFKConfig));
            this.groupBottom = new System.Windows.Forms.GroupBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnHelp = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.groupTop = new System.Windows.Forms.GroupBox();
            this.labSubtitle = new System.Windows.Forms.Label();
            this.labTitle = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupMain = new System.Windows.Forms.GroupBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.groupBottom.SuspendLayout();
            this.groupTop.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBottom
            // 
            this.groupBottom.Controls.Add(this.btnCancel);
            this.groupBottom.Controls.Add(this.btnHelp);
            this.groupBottom.Controls.Add(this.btnBack);
            this.groupBottom.Controls.Add(this.btnNext);
            resources.ApplyResources(this.groupBottom, "groupBottom");
            this.groupBottom.Name = "groupBottom";
            this.groupBottom.TabStop = false;
            // 
            // btnHelp
            // 
            resources.ApplyResources(this.btnHelp, "btnHelp");
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // btnBack
            // 
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.Name = "btnBack";
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnNext
            // 
            resources.ApplyResources(this.btnNext, "btnNext");
            this.btnNext.Name = "btnNext";
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // groupTop
            // 
            this.groupTop.BackColor = System.Drawing.SystemColors.Window;
            this.groupTop.Controls.Add(this.labSubtitle);
            this.groupTop.Controls.Add(this.labTitle);
            this.groupTop.Controls.Add(this.pictureBox1);
            resources.ApplyResources(this.groupTop, "groupTop");
            this.groupTop.Name = "groupTop";
            this.groupTop.TabStop = false;
            // 
            // labSubtitle
            // 
            resources.ApplyResources(this.labSubtitle, "labSubtitle");
            this.labSubtitle.Name = "labSubtitle";
            // 
            // labTitle
            // 
            resources.ApplyResources(this.labTitle, "labTitle");
            this.labTitle.Name = "labTitle";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // groupMain
            // 
            resources.ApplyResources(this.groupMain, "groupMain");
            this.groupMain.Name = "groupMain";
            this.groupMain.TabStop = false;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click_1);
            // 
            // frmFKConfig
            // 
            this.AcceptButton = this.btnNext;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.groupBottom);
            this.Controls.Add(this.groupTop);
            this.Controls.Add(this.groupMain);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmFKConfig";
            this.groupBottom.ResumeLayout(false);
            this.groupTop.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] aArgs)
		{
			// Any exception from the constructor or the message loop is caught here, and the
			// process exits with no message.
			try
			{
				Application.Run(new frmFKConfig(aArgs));
			}
			catch
			{
			}
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// PanelNext gives the next step. Null keeps the current panel. This form itself means the
		/// wizard is done and the form closes. Any other control becomes the current panel and is
		/// entered with the previous panel passed in, so it knows where it came from.
		/// </summary>
		public void btnNext_Click(object sender, System.EventArgs e)
		{
			// Save current panel, in case we're at the end!
            Control controlCurrent = this.CurrentPanel;

			if (this.CurrentPanel.Name.StartsWith("Panel"))
			{
				ConfigPanel configpanel = (ConfigPanel) this.CurrentPanel;
				this.CurrentPanel = configpanel.PanelNext();
			}
			else if (this.CurrentPanel.Name.StartsWith("Full"))
			{
				FullPanel fullpanel = (FullPanel) this.CurrentPanel;
				this.CurrentPanel = fullpanel.PanelNext();
			}

			// A panel returns null to refuse the move, for example when its input fails
			// validation. The old panel stays current and is not entered again.
			if (this.CurrentPanel == null)
			{
				// back to original.
				this.CurrentPanel = controlCurrent;
                return;
            }

			// A panel returns the form itself, not a panel, to signal the end of the wizard.
			if (this.Equals(this.CurrentPanel))
			{
                this.Close();
				return;
			}

			if (this.CurrentPanel.Name.StartsWith("Panel"))
			{
				ConfigPanel configpanel = (ConfigPanel) this.CurrentPanel;
				configpanel.PanelEnter(controlCurrent);
			}
			else if (this.CurrentPanel.Name.StartsWith("Full"))
			{
				FullPanel fullpanel = (FullPanel) this.CurrentPanel;
				fullpanel.PanelEnter(controlCurrent);
            }
        }

		/// <summary>
		/// Unlike Next, Back has no null or finish case. The returned control must be a panel, and
		/// it is entered without the previous panel.
		/// </summary>
		public void btnBack_Click(object sender, System.EventArgs e)
		{
			if (this.CurrentPanel.Name.StartsWith("Panel"))
			{
				ConfigPanel configpanel = (ConfigPanel) this.CurrentPanel;
				this.CurrentPanel = configpanel.PanelBack();
			}
			else if (this.CurrentPanel.Name.StartsWith("Full"))
			{
				FullPanel fullpanel = (FullPanel) this.CurrentPanel;
				this.CurrentPanel = fullpanel.PanelBack();
			}

			if (this.CurrentPanel.Name.StartsWith("Panel"))
			{
				ConfigPanel configpanel = (ConfigPanel) this.CurrentPanel;
				configpanel.PanelEnter();
			}
			else if (this.CurrentPanel.Name.StartsWith("Full"))
			{
				FullPanel fullpanel = (FullPanel) this.CurrentPanel;
				fullpanel.PanelEnter();
			}
		}

        /// <summary>
        /// Opens the agent help file at the current panel's topic. A panel missing from HelpIndex
        /// opens the file at its default page.
        /// </summary>
        private void btnHelp_Click(object sender, System.EventArgs e)
        {
            string file = FKEnterprise.GetAgentHelp();
            if (this.HelpIndex.ContainsKey(this.CurrentPanel.Name))
            {
                Help.ShowHelp(this, file, (string)this.HelpIndex[this.CurrentPanel.Name]);
            }
            else
            {
                Help.ShowHelp(this, file);
            }
        }

		/// <summary>
		/// If FKTutorial.exe is in the install directory, it runs with "-Configuration" while this
		/// form stays minimized, and the UI thread blocks until the tutorial exits.
		/// WaitForInputIdle comes before MainWindowHandle is read so that the tutorial window
		/// exists when it is brought to the front. The intro page is entered whether or not the
		/// tutorial ran.
		/// </summary>
		private void RunTutorial()
		{
            string dir = FKEnterprise.GetInstallDir();
            string filename = Path.Combine(dir, "FKTutorial.exe");
			if (File.Exists(filename))
			{
				this.WindowState = FormWindowState.Minimized;
				System.Diagnostics.Process pcs = System.Diagnostics.Process.Start(filename, "-Configuration");
				pcs.WaitForInputIdle();
				System.IntPtr windowHandle = pcs.MainWindowHandle;
				FKConfig.frmFKConfig.SetForegroundWindow(windowHandle);
				pcs.WaitForExit();
				this.WindowState = FormWindowState.Normal;
				this.TopMost = true;
			}

			// pick up results of tutorial, and go on!
            this.CurrentPanel = this.FullIntro;
			this.FullIntro.PanelEnter();
		}

        private void Usage()
        {
            MessageBox.Show("Possible command line options for the Configuration Wizard:\n\n" +
                "    -Config -- run the tutorial and all configuration operations interactively (default action)\n" +
                "    -Copy [DataVault] -- perform an interactive manual copy to Data Vaults\n" +
                "        If DataVault is specified, it is the TargetID of the Data Vault that should be initially selected.\n" +
                "    -FastCopy -- copy, but skip the copy dialog and use saved file list\n" +
                "    -New -- configure a new Data Vault interactively\n",
                "Configuration Wizard Usage");
        }

        /// <summary>
        /// Wired to btnCancel. Because btnCancel is also the form's CancelButton, pressing Escape
        /// closes the form the same way.
        /// </summary>
        private void btnCancel_Click_1(object sender, EventArgs e)
        {
            Close();
        }
    }
}
