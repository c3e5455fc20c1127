/*
 * Lists, in a multi-select box, the studio names behind the studio guids in the play set list's
 * HiddenStudioTable, looked up in the studio table, each name shown once. Unhiding deletes every
 * hidden row of each chosen studio, writes the data set out, has the explorer rebuild its tree
 * around the last chosen studio, and refills the box. The data set and studio table are the
 * caller's own objects, so deletions show up there too.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using LanlaNor;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// Lists the studios hidden in the play set explorer and brings the chosen ones back.
	/// </summary>
	public class HiddenStudioFolderForm : FrontOperationForm
	{
		private ListBox listBoxHiddenStudios;
		private Button btnUnhide;
		private Button btnClose;
		private System.ComponentModel.Container components = null;

		private DataSet dsAnimationPlaySetList;
		private DataTable dtStudioList;
		private AnimationPlaySetExplorer animationPlaySetExplorer;

		public HiddenStudioFolderForm()
		{
			InitializeComponent();
		}

		public HiddenStudioFolderForm(BaseGraphicWindow graphicWindow, FrontOperationForm parentForm,
			DataSet dsAnimationPlaySetList, DataTable dtStudioList, AnimationPlaySetExplorer animationPlaySetExplorer)
			: base(graphicWindow, parentForm)
		{
			InitializeComponent();
			this.dsAnimationPlaySetList = dsAnimationPlaySetList;
			this.dtStudioList = dtStudioList;
			this.animationPlaySetExplorer = animationPlaySetExplorer;
			// Only this constructor fills the box; the parameterless one leaves it empty.
			FillList();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.listBoxHiddenStudios = new System.Windows.Forms.ListBox();
			this.btnUnhide = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listBoxHiddenStudios
			// 
			this.listBoxHiddenStudios.Location = new System.Drawing.Point(8, 8);
			this.listBoxHiddenStudios.Name = "listBoxHiddenStudios";
			this.listBoxHiddenStudios.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
			this.listBoxHiddenStudios.Size = new System.Drawing.Size(220, 160);
			this.listBoxHiddenStudios.TabIndex = 0;
			// 
			// btnUnhide
			// 
			this.btnUnhide.Location = new System.Drawing.Point(72, 176);
			this.btnUnhide.Name = "btnUnhide";
			this.btnUnhide.Size = new System.Drawing.Size(75, 23);
			this.btnUnhide.TabIndex = 1;
			this.btnUnhide.Text = "Unhide";
			this.btnUnhide.Click += new System.EventHandler(this.btnUnhide_Click);
			// 
			// btnClose
			// 
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnClose.Location = new System.Drawing.Point(153, 176);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 23);
			this.btnClose.TabIndex = 2;
			this.btnClose.Text = "Close";
			// 
			// HiddenStudioFolderForm
			// 
			this.AcceptButton = this.btnUnhide;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(236, 207);
			this.Controls.Add(this.listBoxHiddenStudios);
			this.Controls.Add(this.btnUnhide);
			this.Controls.Add(this.btnClose);
			this.Name = "HiddenStudioFolderForm";
			this.Text = "Hidden Studios";
			this.ResumeLayout(false);
		}
		#endregion

		private void FillList()
		{
			listBoxHiddenStudios.Items.Clear();
			foreach (DataRow row in dsAnimationPlaySetList.Tables["HiddenStudioTable"].Rows)
			{
				string studioName = CharacterAnimationPlayStorer.FindStudioName(dtStudioList, (string)row["StudioGuid"]);
				// Guids with no studio name are skipped, and a studio with several hidden rows is
				// listed once.
				if (studioName != null && !listBoxHiddenStudios.Items.Contains(studioName))
				{
					listBoxHiddenStudios.Items.Add(studioName);
				}
			}
		}

		/// <summary>
		/// Drops the hidden-studio rows of the chosen studios, writes the list out and rebuilds the
		/// explorer's tree with the last one selected.
		/// </summary>
		private void btnUnhide_Click(object sender, System.EventArgs e)
		{
			// With nothing selected, nothing is deleted or written and the tree is left as it is.
			if (listBoxHiddenStudios.SelectedItems.Count == 0) return;

			string studioName = null;
			foreach (string name in listBoxHiddenStudios.SelectedItems)
			{
				string studioGuid = CharacterAnimationPlayStorer.FindStudioGuid(dtStudioList, name);
				// Matching rows are collected first and deleted after the scan, so no row is
				// deleted while Rows is being enumerated.
				ArrayList rows = new ArrayList();
				foreach (DataRow row in dsAnimationPlaySetList.Tables["HiddenStudioTable"].Rows)
				{
					if ((string)row["StudioGuid"] == studioGuid) rows.Add(row);
				}
				foreach (DataRow row in rows)
				{
					row.Delete();
				}
				// Ends as the last entry of SelectedItems; the tree is rebuilt with that studio
				// selected.
				studioName = name;
			}
			CharacterAnimationPlayStorer.WriteAnimationPlaySetListDataSet(dsAnimationPlaySetList);

			if (animationPlaySetExplorer != null)
			{
				animationPlaySetExplorer.PopulateTreeNode(studioName, null, null, null);
			}
			FillList();
		}
	}
}
