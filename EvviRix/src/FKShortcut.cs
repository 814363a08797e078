using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace EvviRix
{
    /// <summary>
    /// Helps wrap the ShellLink dll to make it a little easier to work with shortcuts.
    /// </summary>
    public class FKShortcut
    {
        // Arguments for SHGetFolderPath.
        public const Int32 SHGFP_TYPE_CURRENT = 0x0; // Get current, not default value.
        public const Int32 SHGFP_TYPE_DEFAULT = 0x1; // Get default value, not current.

        // The special folders:
        public enum FK_CSIDL
        {
            /// <summary>
            /// The FLAG_ values are OR'ed onto a folder value rather than used alone.
            /// </summary>
            FLAG_CREATE = 0x8000, // New for Windows XP, combine this with other CSIDL_XXX to force creation of the folder.
            FLAG_DONT_VERIFY = 0x4000, // New for Windows XP, combine this with other CSIDL_XXX to return an unverified folder path.
            FLAG_DONT_UNEXPAND = 0x2000, // New for Windows XP, combine this with other CSIDL_XXX to avoid unexpanding environment variables.
            FLAG_NO_ALIAS = 0x1000, // New for Windows XP, combine this with other CSIDL_XXX to ensure a non-alias PIDL is returned.
            FLAG_PER_USER_INIT = 0x0800, // New for Windows XP, combine this with other CSIDL_XXX to indicate per-user init (eg. upgrade).

            UNDEFINED = 0x40000000,

            DESKTOP = 0x0000,
            INTERNET = 0x0001,
            PROGRAMS = 0x0002,
            CONTROLS = 0x0003,
            PRINTERS = 0x0004,
            PERSONAL = 0x0005,
            FAVORITES = 0x0006,
            STARTUP = 0x0007,
            RECENT = 0x0008,
            SENDTO = 0x0009,
            BITBUCKET = 0x000a,
            STARTMENU = 0x000b, // Depreciated; Use CSIDL_APPDATA\Microsoft\Windows\Start Menu.
            MYDOCUMENTS = 0x000c,
            MYMUSIC = 0x000d,
            MYVIDEO = 0x000e,
            DESKTOPDIRECTORY = 0x0010,
            DRIVES = 0x0011,
            NETWORK = 0x0012,
            NETHOOD = 0x0013,
            FONTS = 0x0014,
            TEMPLATES = 0x0015,
            COMMON_STARTMENU = 0x0016,
            COMMON_PROGRAMS = 0x0017,
            COMMON_STARTUP = 0x0018,
            COMMON_DESKTOPDIRECTORY = 0x0019,
            APPDATA = 0x001a,
            PRINTHOOD = 0x001b,
            LOCAL_APPDATA = 0x001c,
            ALTSTARTUP = 0x001d,
            COMMON_ALTSTARTUP = 0x001e,
            COMMON_FAVORITES = 0x001f,
            INTERNET_CACHE = 0x0020,
            COOKIES = 0x0021,
            HISTORY = 0x0022,
            COMMON_APPDATA = 0x0023,
            WINDOWS = 0x0024,
            SYSTEM = 0x0025,
            PROGRAM_FILES = 0x0026,
            MYPICTURES = 0x0027,
            PROFILE = 0x0028,
            SYSTEMX86 = 0x0029,
            PROGRAM_FILESX86 = 0x002a,
            PROGRAM_FILES_COMMON = 0x002b,
            PROGRAM_FILES_COMMONX86 = 0x002c,
            COMMON_TEMPLATES = 0x002d,
            COMMON_DOCUMENTS = 0x002e,
            COMMON_ADMINTOOLS = 0x002f,
            ADMINTOOLS = 0x0030,
            CONNECTIONS = 0x0031,
            COMMON_MUSIC = 0x0035,
            COMMON_PICTURES = 0x0036,
            COMMON_VIDEO = 0x0037,
            RESOURCES = 0x0038,
            RESOURCES_LOCALIZED = 0x0039,
            COMMON_OEM_LINKS = 0x003a,
            CDBURN_AREA = 0x003b,
            COMPUTERSNEARME = 0x003d,
            PLAYLISTS = 0x003f,
            SAMPLE_MUSIC = 0x0040,
            SAMPLE_PLAYLISTS = 0x0041,
            SAMPLE_PICTURES = 0x0042,
            SAMPLE_VIDEOS = 0x0043,
        }

        // Converts a shortcut folder into a true path.
        [DllImport("shell32.dll")]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, FKShortcut.FK_CSIDL nFolder, IntPtr hToken, UInt32 dwFlags,
            [Out] StringBuilder pszPath);



        public static string MONITOR_STARTUP_NAME = Branding.ShortProductName + " Taskbar Monitor";
        public String LinkPath = "";
        public string LinkName = "";
        public String Filename = "";

        public ShellShortcut Shortcut;
        /// <summary>
        /// An empty link name takes the target file's name without its extension; a relative target
        /// is resolved against the current directory.
        /// </summary>
        public FKShortcut(string sLinkDir, string sLinkName, string sFilename)
        {
            if (sLinkName.Length == 0)
                sLinkName = Path.GetFileNameWithoutExtension(sFilename);
            LinkName = sLinkName;
            LinkPath = Path.Combine(sLinkDir, sLinkName + ".lnk");

            // You cannot create a shortcut and set the Path simultaneously.
            Filename = Path.GetFullPath(sFilename);

            // Does not verify the component exists - ShellShortcut.Create will do that on Save
            Shortcut = new ShellShortcut(LinkPath);
            Shortcut.Path = Filename;
        }

        public static string CSIDLtoPath(FK_CSIDL iCSIDL)
        {
            // 261 characters leaves room for a MAX_PATH result plus its terminator.
            StringBuilder strPath = new System.Text.StringBuilder(261);

            // Return the path without verifying that the folder exists, and without aliases.
            iCSIDL |= FK_CSIDL.FLAG_DONT_VERIFY | FK_CSIDL.FLAG_NO_ALIAS; // New for Windows XP 

            // A nonzero result means failure, which is reported as an empty string.
            if (SHGetFolderPath(System.IntPtr.Zero, iCSIDL, System.IntPtr.Zero, SHGFP_TYPE_CURRENT, strPath) == 0)
            {
                return strPath.ToString();
            }

            return "";
        }



        /// <summary>
        /// Creates the shortcut object in the all users Startup folder; throws if that folder or
        /// the monitor executable cannot be found.
        /// </summary>
        public static FKShortcut MonitorStartup()
        {
            // Find the All Users Shortcut directory - this path is dependent on the version of XP, so don't even try.
            String sAllUserShortcuts = CSIDLtoPath(FK_CSIDL.COMMON_STARTUP);
            if (sAllUserShortcuts.Length == 0)
                throw new Exception("Failed to get path to All Users Program Startup");


            // Find the FKMonitor.
            if (sMonitorPath.Length == 0)
            {
                string sFKInstallPath = FKEnterprise.GetInstallDir();
                sMonitorPath = Path.GetFullPath(Path.Combine(sFKInstallPath, "FKMonitor.exe"));
            }

            if (!File.Exists(sMonitorPath))
                throw new Exception(Branding.ShortProductName + " Monitor task was not found.");

            FKShortcut fkResult = new FKShortcut(sAllUserShortcuts, MONITOR_STARTUP_NAME, sMonitorPath);

            // Done
            return fkResult;
        }

        private static string sMonitorPath = "";
        /// <summary>
        /// Keeps sending "Close" until connecting fails; only error 2, file not found, counts as
        /// success, meaning the pipe is gone.
        /// </summary>
        public static bool StopMonitor(out string sErrorMessage)
        {
            // Returns true once the monitor pipe can no longer be found, meaning the monitor stopped
            sErrorMessage = "";
            PipeHandle hPipe;
            byte[] pOperation;
            byte[] pReadBuffer;
            uint dwError;

            try
            {
                while (true)
                {   // Try Opening the file
                    hPipe = NamedPipeWrapper.ConnectToPipe(FKIoControl.FILEKEEPER_MONITORPIPE, true);

                    // You could use the shared memory to pass data directly, but that means maintaining a lock while messaging
                    // .. this is so simple, I don't think it is even profileable
                    pOperation = System.Text.Encoding.UTF8.GetBytes("Close");
                    pReadBuffer = new byte[4];
                    // A failed write returns at once and leaves the pipe handle open.
                    if (!NamedPipeNative.WriteFile(hPipe.Handle, pOperation, (UInt32)(pOperation.Length), pReadBuffer, 0))
                    {
                        sErrorMessage = "Failed to write to monitor pipe: " + FKIoControl.WinErrorMessage(EvviRix.FKTargets.GetLastError());
                        return false;
                    }

                    // One more loop to ensure it kill all the processes
                    System.Threading.Thread.Sleep(100);

                    NamedPipeWrapper.Close(hPipe);

                    System.Threading.Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                dwError = NamedPipeNative.GetLastError();
                // ERROR_FILE_NOT_FOUND: the monitor pipe no longer exists
                if (dwError == 2)
                {
                    return true;
                }

                sErrorMessage = "Failed to access the Monitor pipe:\n" + ex.Message;
                FKLogging.FKLog(sErrorMessage,
                    FKLogging.SEVERITY.Debug, FKLogging.CATEGORY.Miscellaneous);
                return false;
            }
        }
    }
}
