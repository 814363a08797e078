/*
 * Shared enums and structs for the configuration UI: node kinds for the file tree, image-list
 * positions, time-unit choices, and a record for files copied to targets. It also holds
 * declarations mirroring Windows shell types for ShellExecute results, SHGetFileInfo and
 * ShowWindow.
 */
using System;
using System.Runtime.InteropServices;

namespace FKConfig
{
	/// <summary>
	/// Values mirror ShellExecute's return codes, where anything above 32 counts as success, so
	/// SUCCESS is 33.
	/// </summary>
	public enum SHELLEX_ERROR
	{
		SE_ERR_FNF = 2,       // file not found
		SE_ERR_PNF = 3,       // path not found
		SE_ERR_ACCESSDENIED = 5,       // access denied
		SE_ERR_OOM = 8,       // out of memory
		SE_ERR_DLLNOTFOUND = 32,
		SE_ERR_SHARE = 26,
		SE_ERR_ASSOCINCOMPLETE = 27,
		SE_ERR_DDETIMEOUT = 28,
		SE_ERR_DDEFAIL = 29,
		SE_ERR_DDEBUSY = 30,
		SE_ERR_NOASSOC = 31,
		SUCCESS = 33
	}

	public struct CopyToTargetsFile
	{
		public string sFilename;
		public long Size;
		public bool IsOFP;
		public DateTime Created;
		public FKNode nodeNode;
	}

	/// <summary>
	/// UNDEFINED must stay 0 because FKNode's sTarget setter skips filename parsing for it; the
	/// other members count up from 1.
	/// </summary>
	public enum NODETYPE
	{
		UNDEFINED = 0,		// invalid
		DIRECTORY,			// directory node
		FILE,				// regular file node
		FILEKEEPER,
		VERSION,			// a versioned file
		NONEXISTENT,
		SYSTEM
	}

	/// <summary>
	/// Layout mirrors the Win32 SHFILEINFO; the two strings are marshaled as fixed inline buffers
	/// of 260 and 80 characters.
	/// </summary>
	public struct SHFILEINFO
	{
		public IntPtr hIcon;
		public int iIcon;
		public uint dwAttributes;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
	};

	/// <summary>
	/// Flags combine with bitwise OR. LARGEICON is 0, so a large icon is what results when
	/// SMALLICON is not set.
	/// </summary>
	[FlagsAttribute]
	public enum SHGFI
	{
		DISPLAYNAME = 0x200,
		ICON = 0x100,
		LARGEICON = 0,
		SMALLICON = 0x1,
		ATTRIBUTES = 0x800,
		ATTR_SPECIFIED = 0x20000,
		ADDOVERLAYS = 0x20,
		OVERLAYINDEX = 0x40,
		ICONLOCATION = 0x1000,
		EXETYPE = 0x2000,
		SYSICONINDEX = 0x4000,
		LINKOVERLAY = 0x8000,
		SELECTED = 0x10000,
		OPENICON = 0x2,
		SHELLICONSIZE = 0x4,
		TYPENAME = 0x400,
		USEFILEATTRIBUTES = 0x10,
		PIDL = 0x8
	};

	/// <summary>
	/// Positions in an image list; reordering the images means changing these numbers to match.
	/// </summary>
	public enum IMG_INDEX
	{
		CLOSED_FOLDER = 0,
		OPEN_FOLDER = 1,
		COMPUTER = 2,
		DISK_DRIVE = 3,
		DOCUMENT = 4,
		REMOTE_COMPUTER = 5,
		REMOTE_DRIVE = 6,
		DELETED = 7,
		WAITING = 8,
		FK_GREEN = 9,
		FK_YELLOW = 10,
		FK_RED = 11,
		WRENCH = 12
	}

	/// <summary>
	/// Mirrors ShowWindow commands. Several names share a value, e.g. SW_NORMAL and SW_SHOWNORMAL
	/// are both 1.
	/// </summary>
	public enum SHOW_WINDOW
	{
		SW_HIDE = 0,
		SW_SHOWNORMAL = 1,
		SW_NORMAL = 1,
		SW_SHOWMINIMIZED = 2,
		SW_SHOWMAXIMIZED = 3,
		SW_MAXIMIZE = 3,
		SW_SHOWNOACTIVATE = 4,
		SW_SHOW = 5,
		SW_MINIMIZE = 6,
		SW_SHOWMINNOACTIVE = 7,
		SW_SHOWNA = 8,
		SW_RESTORE = 9,
		SW_SHOWDEFAULT = 10,
		SW_FORCEMINIMIZE = 11,
		SW_MAX = 11
	}
	public enum SELECTED
	{
		Hours = 0,
		Days = 1,
		Weeks = 2,
		Months = 3
	}
}
