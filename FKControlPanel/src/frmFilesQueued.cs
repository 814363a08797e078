/*
 * Lists the pending work for one target, read from SQLite into three lists of QueuedFileDetail and
 * shown in a sortable ListView. RefreshList opens one connection and calls BuildCFPList,
 * BuildOFPList and BuildInitialCopyList in that order. Each builder returns whether the list view
 * must be rebuilt, and skips its query when gdLastListUpdate is at or after the last write time of
 * its database. When a category checkbox is unchecked, the CFP and initial-copy builders only
 * count rows, keeping the count for the total label. A one-second timer drives the clock and
 * auto-refresh, and gbRefreshInProgress blocks re-entry while DoEvents pumps messages.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Data.SQLite;
using EvviRix;
using System.IO;

namespace FKControlPanel
{
	public partial class frmFilesQueued : Form
	{
		//-------------------------------------------------
		public class QueuedFileDetail : ICloneable
		{
			public string Filename;
			public string Directory;
			/// <summary>
			/// Set only for REN requests; stays empty for every other type.
			/// </summary>
			public string RenamedFrom = "";
			public DateTime RequestTime;
			public string RequestType;
			/// <summary>
			/// Set only for OFP entries, where it counts the adjacent chunks grouped under one
			/// file.
			/// </summary>
			public int ChunksQueued;

			/// <summary>
			/// Set only for OFP entries, holding the first chunk of the group.
			/// </summary>
			public FKFilename xChunk;

			/// <summary>
			/// BuildInitialCopyList clones one template per sync so each file entry shares the
			/// sync's RequestTime and RequestType before its own Filename and Directory are
			/// written.
			/// </summary>
			public object Clone()
			{
				return this.MemberwiseClone();
			}
		}
		//--------------------------------------------------
		class ListViewDateComparer : IComparer
		{
			/// <summary>
			/// Column 0 compares RequestTime from the item's Tag instead of the shown text, because
			/// the culture-formatted "G" text does not sort by time as a string.
			/// </summary>
			public int Column;
			public bool Descending;

			/// <summary>
			/// Starts on the date column, newest first.
			/// </summary>
			public ListViewDateComparer()
			{
				Column = 0;
				Descending = true;
			}
			/// <summary>
			/// Every item's Tag must be a QueuedFileDetail, as RefreshList sets it. Example: X at
			/// 10:00 and Y at 11:00 give a negative n; with Descending true the negated result puts
			/// Y first.
			/// </summary>
			public int Compare(object x, object y)
			{
				ListViewItem lvX = (ListViewItem)x;
				ListViewItem lvY = (ListViewItem)y;

				int n = 0;

				if (Column == 0)
				{
					QueuedFileDetail qfX = (QueuedFileDetail)lvX.Tag;
					QueuedFileDetail qfY = (QueuedFileDetail)lvY.Tag;
					n = DateTime.Compare(qfX.RequestTime, qfY.RequestTime);
				}
				else
					n = string.Compare(lvX.SubItems[Column].Text, lvY.SubItems[Column].Text);

				if (Descending)
					return -n;

				return n;
			}
		}
		//-------------------------------------------------
		public frmFilesQueued(frmControlPanel frmCtrlPanel, FKTarget xTarget)
		{
			// Must run first, since the lines below read the captions the designer loads from
			// resources.
			InitializeComponent();

			this.Icon = Branding.Logo;
			gxTarget = xTarget;
			// The resource title holds a placeholder that receives the target name.
			this.Text = string.Format(this.Text, gxTarget.Name);

			// Each caption from resources is a format string with one count placeholder; it is
			// kept in a gsFormat field and the control is blanked until the first count is known.
			gsFormatCFP = chkCFP.Text;
			chkCFP.Text = "";
			gsFormatOFP = chkOFP.Text;
			chkOFP.Text = "";
			gsFormatInitialCopy = chkInitialCopy.Text;
			chkInitialCopy.Text = "";
			gsFormatTotal = labTotalWaiting.Text;
			labTotalWaiting.Text = Strings.OneMoment;

			// Set the ListView column sorter to the Date column (form does not refresh first).
			// I'm not sure why the ListViewItemSorter setter does not reset Sorting.  I would
			// like to set the sort direction here, too, but it doesn't seem to work.
			listRequests.ListViewItemSorter = new ListViewDateComparer();
			// Removes the sample item that InitializeComponent loads from resources.
			listRequests.Items.Clear();			
		}

		/// <summary>
		/// Each builder assigns a fresh list before filling it rather than clearing the old one.
		/// </summary>
		private List<QueuedFileDetail> axCFP = new List<QueuedFileDetail>();
		private List<QueuedFileDetail> axOFP = new List<QueuedFileDetail>();
		private List<QueuedFileDetail> axInitialCopy = new List<QueuedFileDetail>();
		FKTarget gxTarget;
		
		/// <summary>
		/// MinValue makes the first comparison with each database's last write time fail, so the
		/// first refresh always queries; RefreshList sets it to Now after each rebuild.
		/// </summary>
		DateTime gdLastListUpdate = DateTime.MinValue;
		
		/// <summary>
		/// Set by btnClose_Click so the CFP reading loop stops early.
		/// </summary>
		bool gbClosing = false;
		bool gbRefreshInProgress = false;
		/// <summary>
		/// Used for the total only while the matching checkbox is unchecked and just the count was
		/// fetched.
		/// </summary>
		long glCFPCount = 0;
		long glInitialCopyCount = 0;

		//-------------------------------------------------
		string gsFormatCFP;
		string gsFormatOFP;
		string gsFormatInitialCopy;
		string gsFormatTotal;
		//-------------------------------------------------
		bool BuildCFPList(SQLiteConnection dbLite)
		{
			SQLiteDataReader drChunk = null;
			SQLiteCommand cmdMonitor = null;

			string sSQL = "";

			// Returns false with axCFP and its caption untouched when the Requests database has
			// not been written since the last rebuild.
			if (gdLastListUpdate >= FKSQLite.LastWriteTime(FKSQLite.FKDB.Requests))
				return false;

			try
			{
				// Joins each incomplete transaction of this target to its request row, for four
				// request types.
				sSQL = "SELECT * FROM Transactions, Requests WHERE "
					+ "Transactions.TargetID=" + gxTarget.TargetID
					+ " AND Transactions.IsComplete = 0" 
					+ " AND RequestType IN ('VER','REN','NEW','EFS') "
					+ " AND Transactions.RequestID = Requests.RequestID;";

				if (!chkCFP.Checked)
				{
					// Count-only mode: the same query returns COUNT(*), and false is returned
					// because no listed rows change.
					sSQL = sSQL.Replace(" * ", " COUNT(*) ");
					cmdMonitor = new SQLiteCommand(sSQL, dbLite);
					long lResults = (long)FKSQLite.FKExecuteScalar(cmdMonitor);
					glCFPCount = lResults;
					chkCFP.Text = string.Format(gsFormatCFP, lResults.ToString("N0"));
					return false;
				}

				// A new list is built only when the rows will be shown.
				this.axCFP = new List<QueuedFileDetail>();

				cmdMonitor = new SQLiteCommand(sSQL, dbLite);
				drChunk = cmdMonitor.ExecuteReader();

				// This Read consumes the first row; an empty result still returns true so stale
				// rows are cleared from the view.
				if (!drChunk.Read() || !drChunk.HasRows)
				{
					chkCFP.Text = string.Format(gsFormatCFP, 0);
					return true;
				}

				// A do-while is used because the first row is already read; the loop also ends
				// once gbClosing is set.
				do
				{
					QueuedFileDetail qdDetail = new QueuedFileDetail();
					qdDetail.RequestTime = FKSQLite.DateTimeParse((string)drChunk["RequestTime"]);
					qdDetail.RequestType = (string)drChunk["RequestType"];
					string sRequest = (string)drChunk["SourceFile"];
					string sHashedDir = (string)drChunk["HashedDir"];
					// The SQL IN filter means only these four types can reach the switch.
					switch (qdDetail.RequestType.ToUpper())
					{
						case "VER":
						case "EFS":
							if (!sRequest.StartsWith(FKPurge.GetFKRepository()))
								throw new Exception("INTERNAL ERROR - expected version path: " + sRequest);
							// Linux: <repository>/@/XX/XXXXXX/<file>/<version>, its folder read as the service reads it.
							if (sRequest.StartsWith("/"))
							{
								// The disk path ends in the version, so its directory is the
								// file's own folder, whose name becomes Filename and whose parent
								// becomes Directory.
								string sDiskFile = Path.GetDirectoryName(FKPurge.FKPathToDiskPath(sRequest, sHashedDir));
								qdDetail.Directory = Path.GetDirectoryName(sDiskFile);
								qdDetail.Filename = Path.GetFileName(sDiskFile);
								break;
							}
							string sSourceFile = sRequest;
							char[] acSep = new char[1];
							acSep[0] = Path.DirectorySeparatorChar;
							// RemoveEmptyEntries drops the empty parts from leading separators; a
							// valid path must split into exactly seven parts, with part 5 giving
							// Filename.
							string[] asSplit = sSourceFile.Split(acSep,
								StringSplitOptions.RemoveEmptyEntries);
							if (asSplit.Length != 7
								|| asSplit[1].ToUpper() != Branding.DirectoryName.ToUpper()
								|| asSplit[3].Length != 2
								|| asSplit[4].Length != 6)
								throw new Exception("INTERNAL ERROR - expected well-formed version path: " + sRequest);
							// A two-character part ending in '@' maps to a drive letter, anything
							// else to a UNC server. Example: "d@" with HashedDir "Data\Docs" gives
							// "D:\Data\Docs".
							if (asSplit[2].Length == 2 && asSplit[2][1] == '@')
								qdDetail.Directory = char.ToUpper(asSplit[2][0]) + @":\" + sHashedDir;
							else
								qdDetail.Directory = @"\\" + asSplit[2] + @"\" + sHashedDir;
							qdDetail.Filename = asSplit[5];
							break;
						case "NEW":
							qdDetail.Filename = Path.GetFileName(sRequest);
							qdDetail.Directory = Path.GetDirectoryName(sRequest);
							break;
						case "REN":
							// HashedDir holds a location token and the new relative path separated
							// by '|'; SourceFile is the old relative path. Example: "c@|New\b.txt"
							// with "Old\a.txt" gives Filename b.txt, Directory C:\New, RenamedFrom
							// C:\Old\a.txt.
							string[] asHashedDir = sHashedDir.Split('|');
							if (asHashedDir.Length != 2)
								throw new Exception("Invalid HashedDir for RENAME operation: " + sHashedDir);
							string sRenameTo;
							if (asHashedDir[0].Length == 2 && asHashedDir[0][1] == '@')
							{
								sRenameTo = char.ToUpper(asHashedDir[0][0]) + @":\" + asHashedDir[1];
								qdDetail.RenamedFrom = char.ToUpper(asHashedDir[0][0]) + @":\" + sRequest;
							}
							else
							{
								sRenameTo = @"\\" + asHashedDir[0] + @"\" + asHashedDir[1];
								qdDetail.RenamedFrom = @"\\" + asHashedDir[0] + @"\" + sRequest;
							}
							qdDetail.Filename = Path.GetFileName(sRenameTo);
							qdDetail.Directory = Path.GetDirectoryName(sRenameTo);
							break;
					}
					axCFP.Add(qdDetail);
				}
				while (drChunk.Read() && !gbClosing);

				chkCFP.Text = string.Format(gsFormatCFP, axCFP.Count.ToString("N0"));
				return true;
			}
			catch (Exception x)
			{
				// Returns true after the message so the view is rebuilt from whatever axCFP holds.
				MessageBox.Show(this, "Failed to get the list of requests: " + x.Message);
				return true;
			}
			finally
			{
				// Runs on every path, including the early count-only and empty returns.
				if (drChunk != null && !drChunk.IsClosed)
					drChunk.Close();
			}
		}
		//-------------------------------------------------
		bool BuildInitialCopyList(SQLiteConnection dbLite)
		{
			// Skips the query when the Copy database has not changed since the last rebuild.
			if (gdLastListUpdate >= FKSQLite.LastWriteTime(FKSQLite.FKDB.Copy))
				return false;

			SQLiteDataReader drChunk = null;

			string sLastFileDone = "";
			string sSQL = "";

			try
			{
				// Only the first matching sync row is read below.
				sSQL = "SELECT * FROM Syncs WHERE "
					+ "IsComplete=0"
					+ " AND IsActive=1"
					+ " AND TargetID=" + gxTarget.TargetID;

				using (SQLiteCommand cmdMonitor = new SQLiteCommand(sSQL, dbLite))
				{
					drChunk = cmdMonitor.ExecuteReader();

					// No active sync: the list and count are emptied and true is returned so old
					// rows leave the view.
					if (!drChunk.Read())
					{
						this.axInitialCopy = new List<QueuedFileDetail>();
						glInitialCopyCount = 0;
						chkInitialCopy.Text = string.Format(gsFormatInitialCopy, 0);
						return true;
					}

					// Template whose start time and type are copied to every file of this sync.
					QueuedFileDetail qdDetail = new QueuedFileDetail();
					qdDetail.RequestTime = FKSQLite.DateTimeParse((string)drChunk[drChunk.GetOrdinal("StartTime")]);
					qdDetail.RequestType = (string)drChunk[drChunk.GetOrdinal("Type")];
					sLastFileDone = (string)drChunk[drChunk.GetOrdinal("LastFileDone")];
					// The reader must be closed before cmdMonitor runs another query.
					drChunk.Close();

					// Added once and used by both queries below; files whose Path sorts after
					// LastFileDone are the ones still to copy.
					cmdMonitor.Parameters.AddWithValue("@LastFileDone", sLastFileDone);

					//--- Start Count Files to be done (faster?)
					if (!chkInitialCopy.Checked)
					{
						sSQL = "SELECT COUNT(*) FROM SyncFiles WHERE Path > @LastFileDone;";
						cmdMonitor.CommandText = sSQL;

						long lResults = (long)FKSQLite.FKExecuteScalar(cmdMonitor);
						glInitialCopyCount = lResults;
						chkInitialCopy.Text = string.Format(gsFormatInitialCopy, lResults.ToString("N0"));
						// Returns false, leaving axInitialCopy as last built.
						return false;
					}
					//--- End Faster Count

					this.axInitialCopy = new List<QueuedFileDetail>();
					sSQL = "SELECT Path FROM SyncFiles WHERE Path > @LastFileDone;";

					cmdMonitor.CommandText = sSQL;
					drChunk = cmdMonitor.ExecuteReader();
					while (drChunk.Read())
					{
						QueuedFileDetail qdCopyDetail = (QueuedFileDetail)qdDetail.Clone();
						string sRequest = (string)drChunk[0];
						// Removes every "O|" and "C|" marker. Example: "C|D:\a\b.txt" becomes
						// "D:\a\b.txt", giving Filename b.txt and Directory D:\a.
						sRequest = sRequest.Replace("O|", "").Replace("C|", "");
						qdCopyDetail.Filename = Path.GetFileName(sRequest);
						qdCopyDetail.Directory = Path.GetDirectoryName(sRequest);
						axInitialCopy.Add(qdCopyDetail);
					}

					drChunk.Close();
				}

				chkInitialCopy.Text = string.Format(gsFormatInitialCopy, axInitialCopy.Count.ToString("N0"));

				return true;

			}
			catch (Exception x)
			{
				MessageBox.Show(this, "Failed to get the list of OFP files: " + x.Message);
				return true;
			}
			finally
			{
				if (drChunk != null && !drChunk.IsClosed)
					drChunk.Close();
			}
		}
		//-------------------------------------------------
		bool BuildOFPList(SQLiteConnection dbLite)
		{
			// Skips the query when the OFP database has not changed since the last rebuild.
			if (gdLastListUpdate >= FKSQLite.LastWriteTime(FKSQLite.FKDB.OFP))
				return false;

			SQLiteDataReader drChunk = null;
			string sSQL = "";
			// Needed to avoid memory problems when MANY pending OFP chunks (1000s, e.g.,
			// after a during-distribution shutdown/restart, user-initiated stop/start, or
			// internet outage)

			try
			{
				// Replaced before the query, so after a failure the caption counts only the groups
				// gathered so far.
				this.axOFP = new List<QueuedFileDetail>();

				QueuedFileDetail qdFileDetail = null;

				// Ordering by SourceChunk keeps chunks that share a timestamp prefix adjacent,
				// which the grouping below relies on.
				sSQL = "SELECT SourceChunk, SourceFile, CompletionTime"
					+ " FROM OFPChunks"
					+ " WHERE IsComplete=0"
					+ " AND TargetID=" + gxTarget.TargetID
					+ " ORDER BY SourceChunk";

				using (SQLiteCommand cmdMonitor = new SQLiteCommand(sSQL, dbLite))
				{
					drChunk = cmdMonitor.ExecuteReader();

					string sChunk;
					// Placeholder prefix the first chunk name is compared against.
					string sLastReal = "Last timestamp goes here.";
					while (drChunk.Read())
					{
						sChunk = drChunk.GetString(0);
						string sChunkFile = Path.GetFileName(sChunk);

						// If chunk filename is longer than typical timestamp-hosting filename,
						// compare first 23 characters to the timestamp of the last real chunk
						if (sChunkFile.Length > FKFilename.TIMESTAMP_LENGTH && !sChunkFile.StartsWith(sLastReal))
						{
							// A long name with a new prefix starts a group: the previous group is
							// stored and this row's source file and time seed the next. Short
							// names, or names with the stored prefix, only add to ChunksQueued.
							if (qdFileDetail != null)
								axOFP.Add(qdFileDetail);

							FKFilename xChunk = new FKFilename(sChunk);
							qdFileDetail = new QueuedFileDetail();
							qdFileDetail.ChunksQueued = 1;
							qdFileDetail.xChunk = xChunk;
							qdFileDetail.RequestType = "OFP";

							string sSourceFile = drChunk.GetString(1);
							qdFileDetail.Filename = Path.GetFileName(sSourceFile);
							qdFileDetail.Directory = Path.GetDirectoryName(sSourceFile);
							// Only OFP times are converted to local time; the other builders keep
							// the parsed value.
							qdFileDetail.RequestTime = FKSQLite.DateTimeParse(drChunk.GetString(2)).ToLocalTime();

							sLastReal = sChunkFile.Substring(0, FKFilename.TIMESTAMP_LENGTH); // chars allocated for timestamp
						}
						else
							qdFileDetail.ChunksQueued++;

					}
					// Stores the group still open when the rows run out.
					if (qdFileDetail != null)
						axOFP.Add(qdFileDetail);

					drChunk.Close();
				}

			}
			catch (Exception x)
			{
				MessageBox.Show(this, "Failed to get the list of OFP files: " + x.Message);
			}
			finally
			{
				if (drChunk != null && !drChunk.IsClosed)
					drChunk.Close();
				// The caption is updated on success and failure alike.
				chkOFP.Text = string.Format(gsFormatOFP, axOFP.Count.ToString("N0"));
			}

			// Requests a rebuild whenever OFP rows are shown, even if nothing changed.
			return chkOFP.Checked;
		}
		//-------------------------------------------------
		private void RefreshList(bool bForceUpdate)
		{
			// Skip if refresh already in progress
			if (this.gbRefreshInProgress)
				return;

            // A forced refresh also resets gdLastListUpdate so every builder re-queries.
            bool bUpdated = bForceUpdate;
			gbRefreshInProgress = true;
			if (bForceUpdate)
				gdLastListUpdate = DateTime.MinValue;

			SQLiteConnection dbLite = null;
			try
			{
				dbLite = FKSQLite.FKOpen();
				// The non-short-circuit |= runs all three builders even after one has returned
				// true.
				bUpdated |= BuildCFPList(dbLite);
				bUpdated |= BuildOFPList(dbLite);
				bUpdated |= BuildInitialCopyList(dbLite);
				dbLite.Close();
				dbLite = null;
			}
			catch (Exception x)
			{
				MessageBox.Show(this, "Failed to get the list of requests: " + x.Message);
				// A connection failure skips the rebuild.
				bUpdated = false;
			}
			finally
			{
				if (dbLite != null)
					dbLite.Close();
			} 

			if (!bUpdated)
			{
				gbRefreshInProgress = false;
				return;
			}
	
			// Controls are disabled because DoEvents below lets the user act during the rebuild.
			this.Cursor = Cursors.WaitCursor;
			btnDetails.Enabled = false;
			btnRefresh.Enabled = false;
			chkAutoRefresh.Enabled = false;

			listRequests.Enabled = false;
			chkCFP.Enabled = false;
			chkInitialCopy.Enabled = false;
			chkOFP.Enabled = false;

			// The existing comparer is kept so column and direction survive; removing it while
			// adding items leaves the sort to happen once when it is restored.
			ListViewDateComparer dateComparer = (ListViewDateComparer)listRequests.ListViewItemSorter;			
			listRequests.Sorting = SortOrder.None;
			listRequests.ListViewItemSorter = null;  // Improve performance when updating large amount of items
			listRequests.BeginUpdate();

			listRequests.Items.Clear();
			Application.DoEvents();

			try
			{

				// Each category is added only when its checkbox is checked; Tag carries the detail
				// for sorting and the details form.
				if (chkCFP.Checked)
				{
					foreach (QueuedFileDetail qd in axCFP)
					{
						string[] asItems = { qd.RequestTime.ToString("G"), qd.Filename, qd.Directory };
						ListViewItem lviToAdd = new ListViewItem(asItems);
						lviToAdd.Tag = qd;
						listRequests.Items.Add(lviToAdd);
					}
				}

				if (chkOFP.Checked)
				{
					foreach (QueuedFileDetail qd in axOFP)
					{
						string[] asItems = { qd.RequestTime.ToString("G"), qd.Filename, qd.Directory };
						ListViewItem lviToAdd = new ListViewItem(asItems);
						lviToAdd.Tag = qd;
						listRequests.Items.Add(lviToAdd);
					}
				}

				if (chkInitialCopy.Checked)
				{
					foreach (QueuedFileDetail qd in axInitialCopy)
					{
						string[] asItems = { qd.RequestTime.ToString("G"), qd.Filename, qd.Directory };
						ListViewItem lviToAdd = new ListViewItem(asItems);
						lviToAdd.Tag = qd;
						listRequests.Items.Add(lviToAdd);
					}
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(this, "Failed to get the list of requests: " + x.Message);
			}
			finally
			{
				// Set here so even a failed fill restarts the five-second wait.
				this.gdLastListUpdate = DateTime.Now;
				// Width -1 fits the longest item; -2 lets the last column fill the remaining
				// width.
				listRequests.Columns[0].Width = -1;
				listRequests.Columns[2].Width = -2;
				listRequests.EndUpdate();
				listRequests.ListViewItemSorter = dateComparer; // Set the ListViewItemSorter property

				// Number of items waiting = all queued items
				long nWaiting = (chkCFP.Checked ? axCFP.Count : glCFPCount) + axOFP.Count
					+ (chkInitialCopy.Checked ? axInitialCopy.Count : glInitialCopyCount);
				// Example: CFP unchecked with glCFPCount 1200, 3 OFP groups and 50 initial-copy
				// files shown gives 1,253; axOFP is always counted.
				labTotalWaiting.Text = string.Format(gsFormatTotal, nWaiting.ToString("N0"));

				this.Cursor = Cursors.Default;

				// btnDetails stays disabled until listRequests_SelectedIndexChanged sees a
				// selection.
				btnRefresh.Enabled = true;
				chkAutoRefresh.Enabled = true;

				listRequests.Enabled = true;
				chkCFP.Enabled = true;
				chkInitialCopy.Enabled = true;
				chkOFP.Enabled = true;

				gbRefreshInProgress = false;
			}
		}
		//-------------------------------------------------
		private void btnClose_Click(object sender, EventArgs e)
		{
			// The timer stops first so no refresh starts while the form closes.
			timer1.Enabled = false;
			this.gbClosing = true;
			this.Close();
		}
		//-------------------------------------------------
		private void timer1_Tick(object sender, EventArgs e)
		{
			this.labTime.Text = DateTime.Now.ToString("T");
			// Recentres the clock in its parent every tick.
			this.labTime.Left = this.labTime.Parent.Width / 2 - this.labTime.Width / 2;

			if (!chkAutoRefresh.Checked)
				return;

			// Refresh runs once more than five seconds have passed since the last rebuild.
			TimeSpan ts = DateTime.Now - gdLastListUpdate;
			if (ts.TotalMilliseconds > 5000)
			{	// To large of a GUI effort when distribution is running.
				RefreshList(false);
			}
		}
		//-------------------------------------------------
		private void frmFilesQueued_ResizeEnd(object sender, EventArgs e)
		{
			// Lets the last column refill the width after a resize.
			listRequests.Columns[2].Width = -2;
		}
		//-------------------------------------------------
		private void listRequests_ColumnClick(object sender, ColumnClickEventArgs e)
		{
			//  After clicking, sort the selected column. 
			ListViewDateComparer lvwcDateComparer = (ListViewDateComparer)listRequests.ListViewItemSorter;

			// Determine if clicked column is already the column that is being
			// sorted; if so, reverse the sort direction; otherwise, new column
			// was clicked, so sort the new column, ascending.
			if (e.Column == lvwcDateComparer.Column)
				lvwcDateComparer.Descending = !lvwcDateComparer.Descending;
			else
			{
				// A newly clicked column starts ascending; the same column toggles direction.
				lvwcDateComparer.Column = e.Column;
				lvwcDateComparer.Descending = false;
			}

			// View automatically refreshes after the next line executes.
			listRequests.Sort();
		}
		//-------------------------------------------------
		private void frmFilesQueued_Load(object sender, EventArgs e)
		{
			// Refreshes form immediately, then shows
			this.Visible = true;
			// The form is shown and painted before the first tick, which queries at once because
			// gdLastListUpdate is still MinValue.
			Application.DoEvents();
			this.timer1.Enabled = true;
			this.timer1_Tick(null, null);
		}
		//-------------------------------------------------
		private void button2_Click(object sender, EventArgs e)
		{
			// Forced, so every database is re-read whatever its last write time.
			RefreshList(true);
		}
		//-------------------------------------------------
		private void listRequests_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Details needs a selected item.
			this.btnDetails.Enabled = listRequests.SelectedItems.Count > 0;
		}
		//-------------------------------------------------
		private void btnDetails_Click(object sender, EventArgs e)
		{
			if (listRequests.SelectedItems.Count == 0)
				return;
			// The timer is paused while the modal details form is open, then a tick runs at once
			// on return.
			QueuedFileDetail qdFileDetail = (QueuedFileDetail)listRequests.SelectedItems[0].Tag;
			timer1.Enabled = false;
			frmQueuedFileDetail xDetailForm = new frmQueuedFileDetail(qdFileDetail, gxTarget);
			xDetailForm.ShowDialog();
			timer1.Enabled = true;
			timer1_Tick(null, null);
		}
		//-------------------------------------------------
		private void chkInitialCopy_CheckedChanged(object sender, EventArgs e)
		{
			// Shared by all three checkboxes; forced because switching between counting and
			// listing changes what each builder must fetch.
			RefreshList(true);
		}
		//-------------------------------------------------
		private void listRequests_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Enter opens details for the selected item, like a double-click.
			if (e.KeyChar == '\r')
			{
				// show details
				btnDetails_Click(null, null);
			}
		}
		//-------------------------------------------------
	}
}
