using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvviRix
{
    /// <summary>
    /// A shortcut file (LinkPath) to a program (Path). Windows keeps it as a shell link; here, on
    /// Linux, it is a symbolic link.
    /// </summary>
    public class ShellShortcut
    {
        public string LinkPath;
        public string Path = "";

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string sTarget, string sLink);

        public ShellShortcut(string sLinkPath)
        {
            LinkPath = sLinkPath;
        }

        public bool Exists
        {
            get { return File.Exists(LinkPath); }
        }

        /// <summary>
        /// Writes the shortcut, replacing an older one; throws when it cannot.
        /// </summary>
        public void Save()
        {
            if (!File.Exists(Path))
                throw new FileNotFoundException("The shortcut's program was not found.", Path);
            File.Delete(LinkPath);
            if (symlink(Path, LinkPath) != 0)
                throw new IOException("Failed to create the shortcut " + LinkPath + " (error " + Marshal.GetLastWin32Error() + ")");
        }
    }
}
