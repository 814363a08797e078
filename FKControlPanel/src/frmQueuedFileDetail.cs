using System;
using System.Drawing;
using System.Windows.Forms;
using EvviRix;

namespace FKControlPanel
{
	/// <summary>
	/// The details of one file waiting to go to a target: request, time, file, folder, the name it
	/// was renamed from and, for an open file, its chunks.
	/// </summary>
	public class frmQueuedFileDetail : Form
	{
		public frmQueuedFileDetail(frmFilesQueued.QueuedFileDetail xDetail, FKTarget xTarget)
		{
			Text = xTarget == null ? Branding.ShortProductName : xTarget.ToString();
			Icon = Branding.Logo;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(520, 200);
			ListView listDetail = new ListView();
			listDetail.View = View.Details;
			listDetail.FullRowSelect = true;
			listDetail.HeaderStyle = ColumnHeaderStyle.None;
			listDetail.Columns.Add("", 120);
			listDetail.Columns.Add("", 380);
			listDetail.Dock = DockStyle.Fill;
			string[,] asRows = {
				{ "RequestType", xDetail.RequestType }, { "RequestTime", xDetail.RequestTime.ToString("G") },
				{ "Filename", xDetail.Filename }, { "Directory", xDetail.Directory }, { "RenamedFrom", xDetail.RenamedFrom },
				{ "ChunksQueued", xDetail.ChunksQueued.ToString() }, { "Chunk", xDetail.xChunk == null ? "" : xDetail.xChunk.ToString() } };
			for (int i = 0; i < asRows.GetLength(0); i++)
				listDetail.Items.Add(new ListViewItem(new string[] { asRows[i, 0], asRows[i, 1] ?? "" }));
			Controls.Add(listDetail);
		}
	}
}
