/*
 * Checks that a backup target's location can be reached. It sends a request over the service's
 * test pipe and turns the reply into a message box and a DialogResult. The caller builds the
 * dialog with an FKTarget and shows it, and all the work happens in the Load handler. For a target
 * with a volume serial number and a drive-letter path, it first checks the volume and creates the
 * directory if it is missing. It then writes a single "TEST|..." line, reads one "SEVERITY|text"
 * reply and closes with the result. Any failure at any step ends in Abort.
 */
using System;
using System.Windows.Forms;
using EvviRix;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Resources;

namespace FKConfig
{
    /// <summary>
    /// Summary description for frmWaitForTest.
    /// </summary>
    public class frmWaitForTest : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labTesting;
        private System.Windows.Forms.Label label2;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The target under test. Its UriString is shown in labTesting and is the path sent to the
        /// service, unless the drive-letter branch swaps in its local path.
        /// </summary>
        private FKTarget xTarget;

        public frmWaitForTest(FKTarget xTargetIn)
        {
            this.InitializeComponent();
            this.Icon = Branding.Logo;
            this.xTarget = xTargetIn;
            this.labTesting.Text = xTarget.UriString;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// DialogResult is set before Close, so the code that showed the dialog can read the
        /// outcome once it returns.
        /// </summary>
        private void CloseWithResult(DialogResult iResult)
        {
            this.DialogResult = iResult;
            this.Close();
        }


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmWaitForTest));
            this.label1 = new System.Windows.Forms.Label();
            this.labTesting = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // labTesting
            // 
            resources.ApplyResources(this.labTesting, "labTesting");
            this.labTesting.Name = "labTesting";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // frmWaitForTest
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.label2);
            this.Controls.Add(this.labTesting);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmWaitForTest";
            this.Load += new System.EventHandler(this.frmWaitForTest_Load);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// The whole test runs in Load on the UI thread, and DoEvents paints the dialog before the
        /// blocking pipe calls. The outcome is returned in DialogResult: OK for success, Abort for
        /// failures, Cancel for a warning, Ignore for a notice (no ACL support), and Retry when the user agrees
        /// to create the share.
        /// </summary>
        private void frmWaitForTest_Load(object sender, System.EventArgs e)
        {
            string path = this.xTarget.UriString;
            this.Visible = true;
            this.TopMost = true;
            Application.DoEvents();

            // create path if necessary
            if (this.xTarget.VolumeSerialNumber.Length > 0 && xTarget.Uri.LocalPath[1] == ':')
            {
                // This block runs only for targets that have a volume serial number and a local
                // path with a drive letter, such as "D:\Backup". A UNC path such as
                // "\\server\share" has '\' as its second character, so it goes straight to the
                // pipe connection.
                DirectorySecurity xSecurity;
                DirectoryInfo xInfo;
                try
                {
                    // check that the right volume exists before we try to create or
                    // connect to the path!
                    xTarget.FixVolume();
                    // FixVolume may mark the target offline. In that case nothing is created and
                    // the test ends in Abort.
                    if (this.xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.TARGET_OPT_OFFLINE))
                    {
                        MessageBox.Show(String.Format(Strings.VolumeOffline, path), "Volume Not Available", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        this.CloseWithResult(DialogResult.Abort);
                        return;
                    }
                    // For drive-letter targets the request sends the local file-system path, not
                    // the URI string.
                    path = xTarget.Uri.LocalPath;

                    // create the directory if it doesn't exist already.
                    xInfo = new DirectoryInfo(path);
                    if (!xInfo.Exists)
                    {
                        // A read-only target's directory is created with default security. Any
                        // other target gets the descriptor returned by FKSecurityFullReadSD.
                        if (this.xTarget.IsOptionSet(FKTargets.TARGET_OPTIONS.TARGET_OPT_READONLY))
                        {
                            xInfo.Create();
                        }
                        else
                        {
                            xSecurity = FKSync.FKSecurityFullReadSD();
                            xInfo.Create(xSecurity);
                        }
                        MessageBox.Show(String.Format(Strings.CreatedDir, path),
                            Strings.CreatedDir2, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    xInfo.Refresh();
                }
                catch (System.Exception exc)
                {
                    this.Visible = false;
                    MessageBox.Show(String.Format(Strings.CreateDirFailed, exc.Message));
                    CloseWithResult(DialogResult.Abort);
                    return;
                }
            }

            // Get a connection to the service
            PipeHandle pipeClient;
            try
            {
                // If connecting fails, the dialog closes before anything is sent, and no pipe
                // handle needs closing.
                pipeClient = NamedPipeWrapper.ConnectToPipe(FKIoControl.FILEKEEPER_TESTPIPENAME, false);
            }
            catch (System.Exception exc)
            {
                this.Visible = false;
                MessageBox.Show(Strings.WaitForTest_84_166 + exc.Message);
                CloseWithResult(DialogResult.Abort);
                return;
            }

            // request test
            string sOutput = "TEST|" + path + "|" + xTarget.UserName + "|";
            // The request is "TEST|path|user|" followed by the encrypted password bytes as
            // comma-separated decimals. For example, bytes {7, 200} end the line with "|7,200".
            // With no password the line ends in "|". TrimEnd removes the comma after the last
            // byte.
            if (!this.xTarget.EncPassword.IsNull && this.xTarget.EncPassword.Length > 0)
            {
                foreach (byte bt in this.xTarget.EncPassword.Value)
                {
                    sOutput += bt.ToString() + ",";
                }
                sOutput = sOutput.TrimEnd(',');
            }

            try
            {
                NamedPipeWrapper.Write(pipeClient, sOutput);
            }
            catch (System.Exception exc)
            {
                this.Visible = false;
                MessageBox.Show(Strings.WaitForTest_117_168 + exc.Message);
                // The pipe is closed here because the finally block below is only reached after a
                // successful write.
                NamedPipeWrapper.Close(pipeClient);
                CloseWithResult(DialogResult.Abort);
                return;
            }

            string sInput = "";
            try
            {
                // The finally block closes the pipe whether the read succeeds or throws, and it
                // runs before any reply is parsed.
                sInput = NamedPipeWrapper.Read(pipeClient, 65000);
            }
            catch (System.Exception exc)
            {
                this.Visible = false;
                MessageBox.Show("Failed to get results from the Service: " + exc.Message, "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                CloseWithResult(DialogResult.Abort);
                return;
            }
            finally
            {
                NamedPipeWrapper.Close(pipeClient);
            }

            // The response is "SEVERITY|text", split at the first '|' only, so the text may itself
            // contain '|'. For example, "Information|Connected" gives Information and "Connected".
            string[] asResponse = sInput.Split(new char[] { '|' }, 2);

            // No '|' in the reply gives one part, so a reply without a severity is rejected.
            if (asResponse.Length != 2)
            {
                this.Visible = false;
                MessageBox.Show("Invalid response from service: " + sInput, "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                CloseWithResult(DialogResult.Abort);
                return;
            }
            // Enum.IsDefined matches the string against member names exactly, with case.
            // "information|x" and a numeric "2|x" both fail here.
            if (!System.Enum.IsDefined(typeof(FKLogging.SEVERITY), asResponse[0]))
            {
                this.Visible = false;
                MessageBox.Show("Invalid response from service: " + sInput, "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                CloseWithResult(DialogResult.Abort);
                return;
            }

            // The dialog is hidden before the result box, so only the message box stays on screen.
            this.Visible = false;
            {
                FKLogging.SEVERITY iResult = (FKLogging.SEVERITY)System.Enum.Parse(typeof(FKLogging.SEVERITY), asResponse[0]);
                {
                    string response = asResponse[1];
                    {
                        {
                            {
                                {
                                    switch (iResult)
                                    {
                                        case FKLogging.SEVERITY.Information:
                                            MessageBox.Show(response, Strings.WaitForTest_161_173, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            CloseWithResult(DialogResult.OK);
                                            return;

                                        case FKLogging.SEVERITY.Error:
                                            // An error can end in "#number". For example, "Access
                                            // denied#5" shows "Access denied" with error number 5.
                                            // Text with no '#', more than one '#', or a
                                            // non-numeric suffix is shown unchanged.
                                            string[] aResponse = response.Split('#');
                                            int iErrorNumber=0;

                                            if (aResponse.Length == 2 && FKFilename.IsNumeric(aResponse[1]))
                                            {
                                                response = aResponse[0];
                                                iErrorNumber = Int32.Parse(aResponse[1]);
							
                                                // Is this just saying we could not find the share!
                                                if (0x35 == iErrorNumber)
						                        {
                                                    // For this error number the service text is never
                                                    // shown. A create-share question replaces it: Yes
                                                    // gives Retry and No gives Abort.
                                                    DialogResult iShareResult = MessageBox.Show(Strings.CreateShare, Strings.CreateShare2, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                                                    if (iShareResult == DialogResult.Yes)
                                                    {
                                                        this.DialogResult = DialogResult.Retry;
                                                        return;
                                                    }
                                                    else
                                                    {
                                                        this.DialogResult = DialogResult.Abort;
                                                        return;
                                                    }
                                                }
                                            }

                                            MessageBox.Show(response, Strings.WaitForTest_167_174, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            CloseWithResult(DialogResult.Abort);
                                            return;

                                        case FKLogging.SEVERITY.Warning:
                                            MessageBox.Show(response, Strings.WaitForTest_173_175, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            CloseWithResult(DialogResult.Cancel);
                                            return;

                                        case FKLogging.SEVERITY.Notice:
                                            // A notice is shown after the NoACLSupport explanation
                                            // and gives Ignore, so the caller can tell it apart
                                            // from a warning.
                                            MessageBox.Show(Strings.NoACLSupport + "\n\n" + response, Strings.NoACLSupport2, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            CloseWithResult(DialogResult.Ignore);
                                            return;

                                        default:
                                            // Any severity name that is defined but not handled
                                            // above gives Abort.
                                            MessageBox.Show("Invalid severity: " + response, "Internal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            CloseWithResult(DialogResult.Abort);
                                            return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
