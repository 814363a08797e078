/*
 * Tree-view node that carries a file-system or versioned-file target along with its display text,
 * so the UI can query size and timestamps without reading the disk each time. Setting sTarget
 * parses the path into TargetFKFilename, but only when nodeType is already a non-directory,
 * non-system kind, so nodeType must be assigned first. GetSize and LastWriteTime compute their
 * values once and cache them in private fields marked by sentinel values. Version-named targets
 * take their timestamps from the parsed name instead of the disk. The copy constructor moves a
 * node's data into a new node of another type.
 */
using System;
using System.Windows.Forms;

namespace FKConfig
{
	public class FKNode : TreeNode
	{
		public FKNode(string text, NODETYPE nodeType)
			: base(text)
		{
			sName = text;
			this.nodeType = nodeType;
		}

		public FKNode(string text)
			: base(text)
		{
			sName = text;
			this.nodeType = NODETYPE.UNDEFINED;
		}

		/// <summary>
		/// sName stays null with this constructor, unlike the text constructors.
		/// </summary>
		public FKNode()
		{
			this.nodeType = NODETYPE.UNDEFINED;
		}

		/// <summary>
		/// The TreeNode text is not passed to base. m_sTarget is assigned directly, so the setter's
		/// parsing is bypassed and the copied TargetFKFilename is kept. Chunks becomes the same
		/// array instance as OldNode's, and SubDirsAdded starts false again.
		/// </summary>
		public FKNode(FKNode OldNode, NODETYPE nodeType)
		{
			sDescription = OldNode.sDescription;
			ImageIndex = OldNode.ImageIndex;
			sExt = OldNode.sExt;
			sName = OldNode.sName;

			this.m_sTarget = OldNode.sTarget;
			this.TargetFKFilename = OldNode.TargetFKFilename;
			
			this.Chunks = OldNode.Chunks;
			this.fkBaseline = OldNode.fkBaseline;

			this.SubDirsAdded = false;
			this.nodeType = nodeType;
		}

		public EvviRix.FKFilename TargetFKFilename;
		public string sName;
		public string sExt;
		public string sDescription;
		public NODETYPE nodeType;
		public EvviRix.FKIoControl.DRIVETYPE DriveType;
		public bool IsVirtualFolder;
		public bool IsOffline;
		public bool SubDirsAdded;
		public bool IsSelectedVersion;
		public EvviRix.ChunkInfo ThisChunk;

		string m_sTarget = "";
		public string sTarget
		{
			get
			{
				return this.m_sTarget;
			}
			set
			{
				m_sTarget = value;
				// An UNDEFINED node, as after the text-only constructors, keeps TargetFKFilename
				// unchanged, so assign nodeType before sTarget.
				if (this.nodeType != NODETYPE.UNDEFINED &&
					!this.IsDirectory &&
					!this.IsSystem)
				{
					this.TargetFKFilename = new EvviRix.FKFilename(this.m_sTarget);
					if (this.TargetFKFilename.IsOFP)
					{
						m_sTarget = value;
					}
				}
			}
		}
		/// <summary>
		/// True for any non-empty target; it does not check that the path exists.
		/// </summary>
		public bool bTargetValid { get { return this.m_sTarget.Length > 0; } }

		public long GetSize()
		{
			// long.MinValue means not computed yet. Storing -1 before the attempt means
			// directories, system nodes and any failure report -1 and are not retried.
			if (this.m_Size == long.MinValue)
			{
				this.m_Size = -1;
				if (!this.IsDirectory && !this.IsSystem)
				{
					try
					{
						// Uncompressed targets are measured on disk. Chunked ones report the
						// baseline's uncompressed size, and other compressed ones the size from
						// the parsed filename. A null TargetFKFilename throws here and lands in
						// the catch, leaving -1.
						if (this.TargetFKFilename.IsCompressed == false)
						{
							System.IO.FileInfo fi = new System.IO.FileInfo(this.sTarget);
							this.m_Size = fi.Length;
						}
						else if (this.TargetFKFilename.IsChunked)
						{
							this.m_Size = this.fkBaseline.UncompressedSize;
						}
						else
						{
							this.m_Size = this.TargetFKFilename.UncompressedSize;
						}
					}
					catch { }
				}
			}

			return this.m_Size;
		}

		private DateTime m_LastWriteTimeUtc = DateTime.MinValue;
		public DateTime LastWriteTime(bool bUTC)
		{
			if (this.TargetFKFilename != null && this.TargetFKFilename.IsVersionName)
			{
				if (bUTC)
				{
					return this.TargetFKFilename.TimestampUtc;
				}
				return this.TargetFKFilename.TimestampLocal;
			}

			// DateTime.MinValue is the not-yet-read marker. The disk time is read once and kept,
			// so later changes to the file are not seen through this node.
			if (System.DateTime.MinValue == this.m_LastWriteTimeUtc)
			{
				if (this.IsDirectory)
				{
					this.m_LastWriteTimeUtc = System.IO.Directory.GetLastWriteTimeUtc(this.sTarget);
				}
				else
				{
					this.m_LastWriteTimeUtc = System.IO.File.GetLastWriteTimeUtc(this.sTarget);
				}
			}

			if (bUTC)
			{
				return this.m_LastWriteTimeUtc;
			}
			return this.m_LastWriteTimeUtc.ToLocalTime();

		}

		public DateTime Timestamp(bool bUTC)
		{
			if (!this.bTargetValid)
			{
				throw new ArgumentException("No filename");
			}
			if (this.TargetFKFilename.IsVersionName)
			{
				if (bUTC)
				{
					return this.TargetFKFilename.TimestampUtc;
				}
				return this.TargetFKFilename.TimestampLocal;
			}

			// Non-version targets give DateTime.MaxValue rather than a disk time.
			return DateTime.MaxValue;
		}

		public string Timestamp()
		{
			if (!this.bTargetValid)
			{
				throw new ArgumentException("No filename");
			}
			if (this.TargetFKFilename.IsVersionName)
			{
				return this.TargetFKFilename.PrettyTimestampLocal();
			}

			// Non-version targets fall back to the cached disk write time, converted to local time
			// before formatting.
			return EvviRix.FKFilename.PrettyTimestamp(this.LastWriteTime(false));
		}

		public bool IsDirectory
		{
			get
			{
				return (this.nodeType == NODETYPE.DIRECTORY);
			}
		}

		public bool IsDisk
		{
			get
			{
				// The cast assumes any parent is an FKNode. A disk is a directory node directly
				// under a SYSTEM node.
				FKNode parent = (FKNode)this.Parent;
				return this.nodeType == NODETYPE.DIRECTORY && parent != null && parent.nodeType == NODETYPE.SYSTEM;
			}
		}

		public bool IsSystem
		{
			get
			{
				return this.nodeType == NODETYPE.SYSTEM;
			}
		}

		/// <summary>
		/// The defaults are an empty array and a filename parsed from an empty string, so neither
		/// field is null on a fresh node.
		/// </summary>
		public EvviRix.ChunkInfo[] Chunks = new EvviRix.ChunkInfo[0];
		public EvviRix.FKFilename fkBaseline = new EvviRix.FKFilename("");

		private long m_Size = long.MinValue;
	}
}
