/*
 * Steps through the HTML pages of a tutorial in a browser control. The page list is chosen from
 * the edition letter set by Program. Back, Next, Page Up/Down, Home and End move through it by
 * hand, while Play starts a 10-second timer that moves forward on its own until the last page.
 * Every move goes through ShowFrame, which finds a localized copy of the page, navigates to it,
 * records the index and updates the buttons. Any error is shown in a message box and closes the
 * application.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.IO;
using System.Globalization;
using System.Windows.Forms;
using EvviRix;
using System.Resources;

namespace FKTutorial
{
    public partial class Tutorial : System.Windows.Forms.Form
    {
        private enum PLAY_MODE
        {
            PLAY_MODE_AUTOMATIC,
            PLAY_MODE_MANUAL
        };

        /// <summary>
        /// Interval in milliseconds between automatic page changes, so ten seconds per page.
        /// </summary>
        private const Int32 TIMER_INTERVAL = 10000;
        /// <summary>
        /// Set in Tutorial_Load from one of the edition arrays below, and never changed after that.
        /// </summary>
        private static String[] frames = null;
        /// <summary>
        /// Stays -1 until the first page has been shown; it changes only after a navigation
        /// succeeds.
        /// </summary>
        private static Int32 currentFrame = -1;
        private static PLAY_MODE playMode = PLAY_MODE.PLAY_MODE_MANUAL;

        /// <summary>
        /// A relative folder name, resolved against the current directory, which the constructor
        /// sets to the program's own folder.
        /// </summary>
        private static String framesDirectory = "Notices";
        private static String[] liteFrames = { 
            "tutorial_introduction_lite.htm",
            "tutorial_protection_lite.htm",
            "tutorial_backup_lite.htm",
            "tutorial_recover.htm",
            "tutorial_context.htm",
            "tutorial_search.htm",
            "tutorial_explore_lite.htm" };

        private static String[] professionalFrames = {
            "tutorial_introduction_pro.htm",
            "tutorial_zenrevia.htm",
            "tutorial_protection_pro.htm",
            "tutorial_backup_pro.htm",
            "tutorial_recover.htm",
            "tutorial_context.htm",
            "tutorial_search.htm",
            "tutorial_explore_pro.htm" };

        private static String[] corporateFrames = {
            "tutorial_introduction_corp.htm",
            "tutorial_zenrevia.htm",
            "tutorial_recover.htm",
            "tutorial_context.htm",
            "tutorial_search.htm",
            "tutorial_explore_pro.htm" };

        /// <summary>
        /// Strings resource manager for languages.
        /// </summary>
        public static ResourceManager rmStrings = new ResourceManager("FKTutorial.Strings", Assembly.GetExecutingAssembly());

        public Tutorial()
        {
            InitializeComponent();

            // Lets the relative Notices folder resolve beside the executable no matter where the
            // program was started from.
            Environment.CurrentDirectory = Application.StartupPath;
        }

        #region Event Handlers

        private void BackButton_Click(object sender, EventArgs e)
        {
            try
            {
                PreviousFrame();
            }
            catch (Exception x)
            {
                FatalError(x);
            }
        }

        private void NextButton_Click(object sender, EventArgs e)
        {
            try
            {
                NextFrame();
            }
            catch (Exception x)
            {
                FatalError(x);
            }
        }

        private void PlayButton_Click(object sender, EventArgs e)
        {
            try
            {
                switch (playMode)
                {
                    case PLAY_MODE.PLAY_MODE_AUTOMATIC:
                        playMode = PLAY_MODE.PLAY_MODE_MANUAL;
                        PlayTimer.Stop();
                        break;
                    case PLAY_MODE.PLAY_MODE_MANUAL:
                        // Moves one page right away instead of waiting for the first tick; on the
                        // last page it still starts the timer, and the first tick then switches
                        // back to manual.
                        if (currentFrame < (frames.Length - 1))
                            ShowFrame(currentFrame + 1);
                        playMode = PLAY_MODE.PLAY_MODE_AUTOMATIC;
                        PlayTimer.Start();
                        break;
                }
                SetButtonState();
            }
            catch (Exception x)
            {
                FatalError(x);
            }
        }

        private void PlayTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (currentFrame < (frames.Length - 1))
                    ShowFrame(currentFrame + 1);
                else
                {
                    PlayTimer.Stop();
                    playMode = PLAY_MODE.PLAY_MODE_MANUAL;
                }
                SetButtonState();
            }
            catch (Exception x)
            {
                FatalError(x);
            }
        }

        private void Tutorial_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // KeyPreview is on, so the form gets these keys before the browser. Keys.Next and
                // Keys.Prior are Page Down and Page Up. None of them checks the play mode, so they
                // move the page during automatic play too.
                switch (e.KeyCode)
                {
                    case Keys.Next:
                        NextFrame();
                        e.Handled = true;
                        break;
                    case Keys.Prior:
                        PreviousFrame();
                        e.Handled = true;
                        break;
                    case Keys.End:
                        ShowFrame(frames.Length - 1);
                        e.Handled = true;
                        break;
                    case Keys.Home:
                        ShowFrame(0);
                        e.Handled = true;
                        break;
                }
            }
            catch (Exception x)
            {
                FatalError(x);
            }
        }

        private void SkipButton_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void Tutorial_Load(object sender, EventArgs e)
        {
            try
            {
                Icon = Branding.Logo;
                // The caption loaded from resources is used as a format string, with the edition
                // name in its first placeholder.
                Text = string.Format(Text, this.GetEditionName());

                switch (Program.edition)
                {
                    case "L":
                        frames = liteFrames;
                        break;
                    // The default label falls through to "P", so an empty or unknown edition gets
                    // the professional pages.
                    default:
                    case "P":
                        frames = professionalFrames;
                        break;
                    case "C":
                        frames = corporateFrames;
                        break;
                }

                if (frames.Length == 0)
                    Application.Exit();

                playMode = PLAY_MODE.PLAY_MODE_MANUAL;
                PlayTimer.Interval = TIMER_INTERVAL;
                PlayTimer.Stop();
                // Showing page 0 also sets the button states for the first time.
                ShowFrame(0);
            }
            catch (Exception x)
            {
                FatalError(x);
            }
        }

        private String GetEditionName()
        {
            switch (Program.edition)
            {
            case "L":
                return Branding.LiteProductName;
            default:
            case "P":
                return Branding.ProfessionalProductName;
            case "C":
                return Branding.CorporateProductName;
            }
        }

        #endregion

        #region Utility Functions
        private void NextFrame()
        {
            if (currentFrame < frames.Length - 1)
                ShowFrame(currentFrame + 1);
        }

        private void PreviousFrame()
        {
            if (currentFrame > 0)
                ShowFrame(currentFrame - 1);
        }
        /// <summary>
        /// Adds the inner exception's message, which is where ShowFrame puts the lower-level cause,
        /// then exits, since the tutorial cannot go on in a known state.
        /// </summary>
        private void FatalError(Exception x)
        {
            String sMessage = x.Message;
            if (x.InnerException != null)
                sMessage += "\r\n\r\nDetails: " + x.InnerException.Message;
            MessageBox.Show(sMessage, 
                rmStrings.GetString("Program_3"),
                MessageBoxButtons.OK, 
                MessageBoxIcon.Error);
            Application.Exit();
        }

        /// <summary>
        /// While automatic play runs, Back, Next and Skip are off; Play stays on so the user can
        /// stop it. On the last page in manual mode, Skip gets one of two closing captions
        /// depending on Program.configuration.
        /// </summary>
        private void SetButtonState()
        {
            BackButton.Enabled = (currentFrame > 0 && playMode == PLAY_MODE.PLAY_MODE_MANUAL);
            NextButton.Enabled = (currentFrame < (frames.Length - 1) && playMode == PLAY_MODE.PLAY_MODE_MANUAL);
            PlayButton.Text = (playMode == PLAY_MODE.PLAY_MODE_AUTOMATIC) ? rmStrings.GetString("Tutorial_5") : rmStrings.GetString("Tutorial_4");
            PlayButton.Enabled = (currentFrame < (frames.Length - 1) || playMode == PLAY_MODE.PLAY_MODE_AUTOMATIC);
            if (currentFrame >= (frames.Length - 1) && playMode == PLAY_MODE.PLAY_MODE_MANUAL)
                SkipButton.Text = (Program.configuration) ? rmStrings.GetString("Tutorial_7") : rmStrings.GetString("Tutorial_8");
            else
                SkipButton.Text = rmStrings.GetString("Tutorial_6");

            SkipButton.Enabled = (playMode == PLAY_MODE.PLAY_MODE_MANUAL);
        }

        private void ShowFrame(Int32 frame)
        {
            try
            {
                // Rejects out-of-range indexes, for example End on an empty list would ask for
                // page -1.
                if (frame < 0 || frame >= frames.Length)
                    throw new Exception(String.Format(rmStrings.GetString("Tutorial_3"), frame.ToString(), GetEditionName()));

                ShowFrame(frames[frame]);
                // Updated only after the page was found, so a failed lookup leaves the current
                // index unchanged.
                currentFrame = frame;

                SetButtonState();
            }
            catch (Exception x)
            {
                // Every failure, including the range check above, is wrapped with the page number;
                // FatalError shows the inner message as the details.
                throw new Exception(String.Format(rmStrings.GetString("Tutorial_2"), frame.ToString()), x);
            }
        }

        /// <summary>
        /// Looks in the most specific folder first. For culture fr-CA it tries Notices\fr-CA\page,
        /// then Notices\fr\page, then Notices\page, and throws if none exists, naming the plain
        /// Notices path.
        /// </summary>
        private void ShowFrame(String frame)
        {
            String sFilePath = Path.Combine(Environment.CurrentDirectory,
                                            framesDirectory);
            String sFrameToDisplay = "";
            String sLanguage = "";

            try
            {
                if (sFrameToDisplay.Length == 0)
                {
                    sLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;
                    sFrameToDisplay = Path.Combine(sFilePath, sLanguage);
                    sFrameToDisplay = Path.Combine(sFrameToDisplay, frame);
                    if (File.Exists(sFrameToDisplay) == false)
                        sFrameToDisplay = "";
                }

                if (sFrameToDisplay.Length == 0)
                {
                    sLanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    sFrameToDisplay = Path.Combine(sFilePath, sLanguage);
                    sFrameToDisplay = Path.Combine(sFrameToDisplay, frame);
                    if (File.Exists(sFrameToDisplay) == false)
                        sFrameToDisplay = "";
                }

                if (sFrameToDisplay.Length == 0)
                {
                    sFrameToDisplay = Path.Combine(sFilePath, frame);
                    if (File.Exists(sFrameToDisplay) == false)
                        sFrameToDisplay = "";
                }

                if (sFrameToDisplay.Length == 0)
                    throw new Exception(String.Format(rmStrings.GetString("Tutorial_1"), Path.Combine(sFilePath, frame)));

                // show the frame
                Browser.Navigate(sFrameToDisplay);
            }
            catch (Exception x)
            {
                // A path was found, so the failure came from Navigate and is wrapped with that
                // path; a not-found error is thrown again unchanged.
                if (sFrameToDisplay.Length > 0)
                    throw new Exception(String.Format(rmStrings.GetString("Tutorial_2"), sFrameToDisplay), x);

                throw x;
            }
        }


        #endregion
    }
}
