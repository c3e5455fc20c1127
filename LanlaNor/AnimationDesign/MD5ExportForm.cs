/*
 * Builds an ordered list of animations to export from the stored character data, and records the
 * per-animation export settings. When the form loads, the character tree is filled and trimmed to
 * "StandardObject" characters. Choosing a character fills the animation tree, and the select
 * button or a double click copies chosen animations into animationSets and listView1. These two
 * lists must stay index-aligned, because every list-view handler uses a selected index to reach
 * the set it edits. Export first stores the up-axis choice in the static custInfo and writes
 * keys-per-scale and position type back to each character's stored data, then calls the virtual
 * Export, which is empty here and can be overridden by a derived form.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using static LanlaNor.AnimationDesign.ModelFormatConverter;
using System.Data;
using System.IO;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Export dialog form; it only collects and stores settings, and any file writing belongs to an
	/// override of Export.
	/// </summary>
	public class MD5ExportForm : FrontOperationForm
	{
        /// <summary>
        /// Options kept between openings of the form; the value is an index into cmbxUpAxis.
        /// </summary>
        public class CustInfo{
            /// <summary>
            /// 1 selects the second entry, "Y_UP", of the X_UP, Y_UP, Z_UP items.
            /// </summary>
            public int upAxisIndex = 1;
        }
        /// <summary>
        /// Static, so the last up-axis choice carries over to the next instance; it stays null
        /// until the first Load creates it.
        /// </summary>
        public static CustInfo custInfo;
        /// <summary>
        /// Holds AnimationSampler.AnimationSet objects in the same order as listView1.Items, so
        /// index i in one is row i in the other; add, move and delete keep both in step.
        /// </summary>
        protected ArrayList animationSets = new ArrayList();
        /// <summary>
        /// The last left-clicked animation node and when it was clicked, used by
        /// treeViewAnimationList_MouseDown to detect a double click by hand.
        /// </summary>
        private TreeNode selectedAnimationNodeSave;
        private DateTime selectedAnimationNodeSelectTimeSave;
        
        private string studioName;
        private string projectName;
        private string groupName;
        private string genericName;
        private string meshName;

        private DataSet dsCharacterList;
        private DataSet dsEngage;
        /// <summary>
        /// Stored data of the character chosen in treeViewCharacter, filled through ref arguments
        /// by the BaseExplorerOperation calls; AddAnimationSet reads its ActionTable and
        /// CharacterMeshTable.
        /// </summary>
        private DataSet dsCharacterIndividual;
        private TreeNode characterNodeOfcurrentCharacterDataSet = null;
        /// <summary>
        /// -1 means no character is chosen; btnSelect_Click does nothing then.
        /// </summary>
        private int selectedCharacterID = -1;

        private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.GroupBox groupBox2;
		protected System.Windows.Forms.ComboBox cmbxUpAxis;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnPreview;
		private System.Windows.Forms.Button btnMoveDownOne;
		private System.Windows.Forms.Button btnMoveUpOne;
		private System.Windows.Forms.Button btnDelete;
		private System.Windows.Forms.Button btnRename;
		private System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader chdrAnimationSetName;
		private System.Windows.Forms.ColumnHeader chdrKeysScale;
		private System.Windows.Forms.ColumnHeader chdrMaxKeys;
		private System.Windows.Forms.ColumnHeader chdrOriginalName;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Button btnSelect;
		private System.Windows.Forms.TreeView treeViewAnimationList;
		private System.Windows.Forms.Label label3;
		public System.Windows.Forms.TreeView treeViewCharacter;
		private System.Windows.Forms.ImageList imageListAnimationList;
		private System.Windows.Forms.Label label12;
		private System.Windows.Forms.ComboBox cmbxPositionControlType;
		private System.Windows.Forms.Label label11;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.NumericUpDown nudKeysPerScale;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label4;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Handlers are attached after InitializeComponent, so the defaults set at the end fire
		/// them; the position-type and keys handlers act only while their control has focus, so
		/// these defaults change no animation set.
		/// </summary>
		public MD5ExportForm(string studioName, string projectName, string groupName,
            BaseGraphicWindow graphicWindow, FrontOperationForm parentForm) : base(graphicWindow,parentForm)
		{
			InitializeComponent();

            this.studioName = studioName;
            this.projectName = projectName;
            this.groupName = groupName;

            this.treeViewCharacter.AfterSelect += new TreeViewEventHandler(treeViewCharacter_AfterSelect);
            this.treeViewAnimationList.AfterSelect += new TreeViewEventHandler(treeViewAnimationList_AfterSelect);
            this.treeViewAnimationList.MouseDown += new MouseEventHandler(treeViewAnimationList_MouseDown);

            this.listView1.AfterLabelEdit += new LabelEditEventHandler(listView1_AfterLabelEdit);
            this.listView1.MouseUp += new MouseEventHandler(listView1_MouseUp);
            this.listView1.SelectedIndexChanged += new EventHandler(listView1_SelectedIndexChanged);

            this.btnOK.Click += new EventHandler(btnOK_Click);
            this.btnSelect.Click += new EventHandler(btnSelect_Click);
            this.btnPreview.Click += new EventHandler(btnPreview_Click);
            this.btnRename.Click += new EventHandler(btnRename_Click);
            this.btnDelete.Click += new EventHandler(btnDelete_Click);
            this.btnMoveDownOne.Click += new EventHandler(btnMoveDownOne_Click);
            this.btnMoveUpOne.Click += new EventHandler(btnMoveUpOne_Click);
            this.nudKeysPerScale.ValueChanged += new EventHandler(nudKeysPerScale_ValueChanged);
            this.cmbxPositionControlType.SelectedIndexChanged += new EventHandler(cmbxPositionControlType_SelectedIndexChanged);
            this.nudKeysPerScale.GotFocus += new EventHandler(nudKeysPerScale_GotFocus);
            this.nudKeysPerScale.LostFocus += new EventHandler(nudKeysPerScale_LostFocus);

            this.cmbxPositionControlType.SelectedIndex = 0;
            this.nudKeysPerScale.Value = 3;
            this.treeViewCharacter.ImageList = this.imageListCharacterList;
		}

        /// <summary>
        /// Disposes the designer container and the components it owns, then lets the base form
        /// dispose.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		/// <summary>
		/// Designer layout; nudKeysPerScale is limited to 1 to 10, cmbxPositionControlType lists
		/// "Object" (index 0, Static) and "World" (index 1, Dynamic), and Load is wired to
		/// ColladaExportForm_Load.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MD5ExportForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbxUpAxis = new System.Windows.Forms.ComboBox();
            this.btnPreview = new System.Windows.Forms.Button();
            this.btnMoveDownOne = new System.Windows.Forms.Button();
            this.btnMoveUpOne = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnRename = new System.Windows.Forms.Button();
            this.listView1 = new System.Windows.Forms.ListView();
            this.chdrAnimationSetName = new System.Windows.Forms.ColumnHeader();
            this.chdrOriginalName = new System.Windows.Forms.ColumnHeader();
            this.chdrKeysScale = new System.Windows.Forms.ColumnHeader();
            this.chdrMaxKeys = new System.Windows.Forms.ColumnHeader();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.label2 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.btnSelect = new System.Windows.Forms.Button();
            this.treeViewAnimationList = new System.Windows.Forms.TreeView();
            this.imageListAnimationList = new System.Windows.Forms.ImageList(this.components);
            this.label3 = new System.Windows.Forms.Label();
            this.treeViewCharacter = new System.Windows.Forms.TreeView();
            this.label12 = new System.Windows.Forms.Label();
            this.cmbxPositionControlType = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.nudKeysPerScale = new System.Windows.Forms.NumericUpDown();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2.SuspendLayout();
            this.nudKeysPerScale.BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(616, 24);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(72, 24);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "Export";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.label4,
                                                                                    this.label1,
                                                                                    this.cmbxUpAxis});
            this.groupBox2.Location = new System.Drawing.Point(8, 8);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(336, 48);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Options";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(216, 20);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(104, 16);
            this.label4.TabIndex = 3;
            this.label4.Text = "coordinate  system";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(64, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "Export to";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbxUpAxis
            // 
            this.cmbxUpAxis.Items.AddRange(new object[] {
                                                            "X_UP",
                                                            "Y_UP",
                                                            "Z_UP"});
            this.cmbxUpAxis.Location = new System.Drawing.Point(88, 16);
            this.cmbxUpAxis.Name = "cmbxUpAxis";
            this.cmbxUpAxis.Size = new System.Drawing.Size(120, 21);
            this.cmbxUpAxis.TabIndex = 1;
            // 
            // btnPreview
            // 
            this.btnPreview.Location = new System.Drawing.Point(624, 16);
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.TabIndex = 63;
            this.btnPreview.Text = "Preview";
            // 
            // btnMoveDownOne
            // 
            this.btnMoveDownOne.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnMoveDownOne.Image = ((System.Drawing.Image)(resources.GetObject("btnMoveDownOne.Image")));
            this.btnMoveDownOne.Location = new System.Drawing.Point(968, 424);
            this.btnMoveDownOne.Name = "btnMoveDownOne";
            this.btnMoveDownOne.Size = new System.Drawing.Size(24, 16);
            this.btnMoveDownOne.TabIndex = 61;
            // 
            // btnMoveUpOne
            // 
            this.btnMoveUpOne.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnMoveUpOne.Image = ((System.Drawing.Image)(resources.GetObject("btnMoveUpOne.Image")));
            this.btnMoveUpOne.Location = new System.Drawing.Point(968, 408);
            this.btnMoveUpOne.Name = "btnMoveUpOne";
            this.btnMoveUpOne.Size = new System.Drawing.Size(24, 16);
            this.btnMoveUpOne.TabIndex = 60;
            // 
            // btnDelete
            // 
            this.btnDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnDelete.Location = new System.Drawing.Point(568, 408);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(65, 23);
            this.btnDelete.TabIndex = 53;
            this.btnDelete.Text = "Remove";
            // 
            // btnRename
            // 
            this.btnRename.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnRename.Location = new System.Drawing.Point(492, 408);
            this.btnRename.Name = "btnRename";
            this.btnRename.Size = new System.Drawing.Size(68, 23);
            this.btnRename.TabIndex = 52;
            this.btnRename.Text = "Rename";
            // 
            // listView1
            // 
            this.listView1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom 
                | System.Windows.Forms.AnchorStyles.Left 
                | System.Windows.Forms.AnchorStyles.Right;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
                                                                                        this.chdrAnimationSetName,
                                                                                        this.chdrOriginalName,
                                                                                        this.chdrKeysScale,
                                                                                        this.chdrMaxKeys,
                                                                                        this.columnHeader1});
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listView1.HideSelection = false;
            this.listView1.LabelEdit = true;
            this.listView1.Location = new System.Drawing.Point(488, 48);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(504, 352);
            this.listView1.TabIndex = 51;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // chdrAnimationSetName
            // 
            this.chdrAnimationSetName.Text = "Animation Name";
            this.chdrAnimationSetName.Width = 150;
            // 
            // chdrOriginalName
            // 
            this.chdrOriginalName.Text = "Original Name";
            this.chdrOriginalName.Width = 110;
            // 
            // chdrKeysScale
            // 
            this.chdrKeysScale.Text = "Keys/Scale";
            this.chdrKeysScale.Width = 70;
            // 
            // chdrMaxKeys
            // 
            this.chdrMaxKeys.Text = "Total Keys";
            this.chdrMaxKeys.Width = 62;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Sampling Space";
            this.columnHeader1.Width = 89;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(496, 24);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(128, 16);
            this.label2.TabIndex = 50;
            this.label2.Text = "Animations to export";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(240, 24);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(88, 16);
            this.label5.TabIndex = 49;
            this.label5.Text = "Animations";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnSelect
            // 
            this.btnSelect.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.btnSelect.Image = ((System.Drawing.Image)(resources.GetObject("btnSelect.Image")));
            this.btnSelect.Location = new System.Drawing.Point(456, 120);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(25, 23);
            this.btnSelect.TabIndex = 48;
            // 
            // treeViewAnimationList
            // 
            this.treeViewAnimationList.AllowDrop = true;
            this.treeViewAnimationList.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom 
                | System.Windows.Forms.AnchorStyles.Left;
            this.treeViewAnimationList.HideSelection = false;
            this.treeViewAnimationList.ImageList = this.imageListAnimationList;
            this.treeViewAnimationList.Location = new System.Drawing.Point(232, 48);
            this.treeViewAnimationList.Name = "treeViewAnimationList";
            this.treeViewAnimationList.Size = new System.Drawing.Size(216, 400);
            this.treeViewAnimationList.TabIndex = 47;
            // 
            // imageListAnimationList
            // 
            this.imageListAnimationList.ImageSize = new System.Drawing.Size(16, 16);
            this.imageListAnimationList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListAnimationList.ImageStream")));
            this.imageListAnimationList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 24);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(160, 16);
            this.label3.TabIndex = 65;
            this.label3.Text = "Animation source objects";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // treeViewCharacter
            // 
            this.treeViewCharacter.AllowDrop = true;
            this.treeViewCharacter.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom 
                | System.Windows.Forms.AnchorStyles.Left;
            this.treeViewCharacter.HideSelection = false;
            this.treeViewCharacter.ImageIndex = -1;
            this.treeViewCharacter.Indent = 19;
            this.treeViewCharacter.ItemHeight = 16;
            this.treeViewCharacter.Location = new System.Drawing.Point(8, 48);
            this.treeViewCharacter.Name = "treeViewCharacter";
            this.treeViewCharacter.SelectedImageIndex = -1;
            this.treeViewCharacter.Size = new System.Drawing.Size(216, 400);
            this.treeViewCharacter.TabIndex = 66;
            // 
            // label12
            // 
            this.label12.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.label12.Location = new System.Drawing.Point(880, 432);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(88, 14);
            this.label12.TabIndex = 68;
            this.label12.Text = "Sampling Space";
            // 
            // cmbxPositionControlType
            // 
            this.cmbxPositionControlType.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.cmbxPositionControlType.BackColor = System.Drawing.Color.WhiteSmoke;
            this.cmbxPositionControlType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxPositionControlType.Items.AddRange(new object[] {
                                                                         "Object",
                                                                         "World"});
            this.cmbxPositionControlType.Location = new System.Drawing.Point(880, 408);
            this.cmbxPositionControlType.Name = "cmbxPositionControlType";
            this.cmbxPositionControlType.Size = new System.Drawing.Size(88, 21);
            this.cmbxPositionControlType.TabIndex = 67;
            // 
            // label11
            // 
            this.label11.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.label11.Location = new System.Drawing.Point(753, 432);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(82, 14);
            this.label11.TabIndex = 70;
            this.label11.Text = "Keys/Scale";
            // 
            // nudKeysPerScale
            // 
            this.nudKeysPerScale.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.nudKeysPerScale.BackColor = System.Drawing.Color.WhiteSmoke;
            this.nudKeysPerScale.Location = new System.Drawing.Point(752, 408);
            this.nudKeysPerScale.Maximum = new System.Decimal(new int[] {
                                                                            10,
                                                                            0,
                                                                            0,
                                                                            0});
            this.nudKeysPerScale.Minimum = new System.Decimal(new int[] {
                                                                            1,
                                                                            0,
                                                                            0,
                                                                            0});
            this.nudKeysPerScale.Name = "nudKeysPerScale";
            this.nudKeysPerScale.Size = new System.Drawing.Size(69, 20);
            this.nudKeysPerScale.TabIndex = 69;
            this.nudKeysPerScale.Value = new System.Decimal(new int[] {
                                                                          1,
                                                                          0,
                                                                          0,
                                                                          0});
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom 
                | System.Windows.Forms.AnchorStyles.Left 
                | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                                    this.label12,
                                                                                    this.cmbxPositionControlType,
                                                                                    this.label11,
                                                                                    this.btnDelete,
                                                                                    this.nudKeysPerScale,
                                                                                    this.label2,
                                                                                    this.label5,
                                                                                    this.btnPreview,
                                                                                    this.btnSelect,
                                                                                    this.treeViewAnimationList,
                                                                                    this.btnMoveDownOne,
                                                                                    this.btnMoveUpOne,
                                                                                    this.btnRename,
                                                                                    this.listView1,
                                                                                    this.label3,
                                                                                    this.treeViewCharacter});
            this.groupBox1.Location = new System.Drawing.Point(8, 72);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(1000, 456);
            this.groupBox1.TabIndex = 73;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Animations To Export";
            // 
            // MD5ExportForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1016, 534);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.groupBox1,
                                                                          this.groupBox2,
                                                                          this.btnOK});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(408, 496);
            this.Name = "MD5ExportForm";
            this.Text = "Export To .md5 File";
            this.TopMost = false;
            this.Load += new System.EventHandler(this.ColladaExportForm_Load);
            this.groupBox2.ResumeLayout(false);
            this.nudKeysPerScale.EndInit();
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Overrides the base Enter handling with an empty body, so entering this form triggers
        /// nothing.
        /// </summary>
        protected override void FrontOperationForm_Enter(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Order matters: the axis choice and the per-animation settings are saved before Export
        /// runs, so the stored data matches what is exported.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            this.SaveCustInfo();
            SaveExportInfo();
            Export();
        }

        /// <summary>
        /// Writes each set's keysPerScale and position type back to its character's stored
        /// ActionTable, opening one dataset per run of equal characterID and writing it only if a
        /// row changed. Example: sets for characters 5, 5, 7 open 5, update two rows, write if
        /// needed, dispose, then open 7. If a character reappears after another one, its dataset is
        /// read again from storage, which already holds the earlier write.
        /// </summary>
        private void SaveExportInfo()
        {
            DataSet ds = null;
            int characterIDOpened = -1;
            bool changed = false;
            foreach(AnimationSampler.AnimationSet aniSet in this.animationSets)
            {
                // A new character ID closes the current dataset, writing it only when a value
                // differed, before the next one is opened.
                if((ds == null) || (characterIDOpened != aniSet.characterID))
                {
                    if(ds != null)
                    {
                        if(changed)
                        {
                            AnimationStorer.WriteCharacterIndividualDataSet(ds);
                        }
                        ds.Dispose();
                    }
                    ds = AnimationStorer.GetCharacterIndividualDataSet(aniSet.characterID);
                    characterIDOpened = aniSet.characterID;
                    changed = false;
                }

                if(ds != null)
                {
                    // The row is matched on type, group and original name; both branches below
                    // break, so only the first matching row is updated.
                    for(int i=0;i<ds.Tables["ActionTable"].Rows.Count;i++)
                    {
                        DataRow dataRow = ds.Tables["ActionTable"].Rows[i];
                        if(((string)dataRow["TypeName"]==aniSet.typeName) && 
                            ((string)dataRow["GroupName"]==aniSet.groupName) &&
                            ((string)dataRow["Name"]==aniSet.originalName))
                        {
                            // A DBNull value counts as changed, so missing settings get filled in.
                            if((dataRow["KeysPerScale"]==System.DBNull.Value) ||
                                ((int)dataRow["KeysPerScale"] != aniSet.keysPerScale))
                            {
                                changed = true;
                                dataRow["KeysPerScale"] = aniSet.keysPerScale;
                            }

                            // The stored flag is true for Dynamic; it is left alone only when
                            // present and already equal.
                            if((dataRow["DynamicPosition"]!=System.DBNull.Value) && 
                                ((bool)dataRow["DynamicPosition"]==
                                    (aniSet.positionType==AnimationSampler.AnimationSet.PositionType.Dynamic)))
                            {
                                break;
                            }
                            else
                            {
                                changed = true;
                                dataRow["DynamicPosition"] = 
                                    (aniSet.positionType==AnimationSampler.AnimationSet.PositionType.Dynamic);
                                break;
                            }
                        }
                    }
                }
            }
            // Flushes the last open dataset, which the loop leaves open.
            if(ds != null)
            {
                if(changed)
                {
                    AnimationStorer.WriteCharacterIndividualDataSet(ds);
                }
                ds.Dispose();
            }

            // Reloads the selected character's data so later additions read the values just
            // written.
            this.dsCharacterIndividual = 
                AnimationStorer.GetCharacterIndividualDataSet(this.selectedCharacterID);
        }

        protected virtual void Export()
        {
        }

        /// <summary>
        /// Restores the saved up axis, creating default options on first use, then loads the
        /// character list and engage data before filling the character tree, which needs
        /// dsCharacterList.
        /// </summary>
        private void ColladaExportForm_Load(object sender, System.EventArgs e)
        {
            if(custInfo==null)
            {
                custInfo = new CustInfo();
            }
            this.cmbxUpAxis.SelectedIndex = custInfo.upAxisIndex;

            this.dsCharacterList = AnimationStorer.GetCharacterListDataSet();
            this.dsEngage = AnimationStorer.GetEngageActionDataSet();
            this.PopulateTypeAndCharacterTreeNodes();
        }

        /// <summary>
        /// Replaces the shared options object; SelectedIndex is -1 when nothing is selected, and
        /// the next Load assigns that back as no selection.
        /// </summary>
        private void SaveCustInfo()
        {
            custInfo = new CustInfo();
            custInfo.upAxisIndex = this.cmbxUpAxis.SelectedIndex;
        }

        /// <summary>
        /// Fills treeViewCharacter, then walks the type, studio, project and character levels and
        /// drops every character node whose characterType is not "StandardObject". Nodes are
        /// collected first and removed afterwards, because removing from a Nodes collection while
        /// enumerating it throws. The cast assumes every fourth-level node is a TVCNodeAttribute.
        /// </summary>
        private void PopulateTypeAndCharacterTreeNodes()
        {
            this.dsCharacterIndividual = null;
            BaseExplorerOperation.PopulateCharacterTreeView(false, false, true, true, false, false, false, this.treeViewCharacter, 
                this.dsCharacterList, ref this.characterNodeOfcurrentCharacterDataSet, 
                ref this.dsCharacterIndividual, this.studioName, this.projectName, this.groupName, this.genericName, this.meshName);
            
            foreach(TreeNode typeNode in this.treeViewCharacter.Nodes)
            {
                foreach(TreeNode studioNode in typeNode.Nodes)
                {
                    foreach(TreeNode projectNode in studioNode.Nodes)
                    {
                        ArrayList removeNodes = new ArrayList();
                        foreach(TreeNode characterNode in projectNode.Nodes)
                        {
                            if(((BaseExplorerOperation.TVCNodeAttribute)characterNode).characterType != "StandardObject")
                            {
                                removeNodes.Add(characterNode);
                            }
                        }

                        foreach(TreeNode removeNode in removeNodes)
                        {
                            removeNode.Remove();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Root, type and group nodes clear the choice and the animation tree; a character node
        /// updates selectedCharacterID and dsCharacterIndividual through the out and ref arguments.
        /// Other node kinds change nothing.
        /// </summary>
        private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
        {
            BaseExplorerOperation.TVCNodeAttribute tNode = 
                (BaseExplorerOperation.TVCNodeAttribute)e.Node;
            if(tNode.isRootNode || tNode.isTypeNode || tNode.isGroupNode)
            {
                this.selectedCharacterID = -1;
                this.treeViewAnimationList.Nodes.Clear();
            }
            else if(tNode.isCharacterNode)
            {
                int priorCharacterID = this.selectedCharacterID;
                int meshID;
                float speedFactor;
                
                BaseExplorerOperation.FindSelectedCharacterIDAndMeshID(this.dsCharacterList, 
                    ref this.dsCharacterIndividual, tNode, out this.selectedCharacterID, out meshID, out speedFactor);
                // The animation tree is rebuilt only when the ID actually changed, so clicking the
                // same character again keeps the tree and its selection.
                if(this.selectedCharacterID!=priorCharacterID)
                {
                    BaseExplorerOperation.PopulateAnimationList(this.treeViewAnimationList, this.dsCharacterList, this.dsEngage,
                        this.dsCharacterIndividual, null, null, null);
                }
            }
        }

        /// <summary>
        /// Detects a double click by hand on animation leaves, nodes with a parent and a
        /// grandparent. A second press on the same node within
        /// BaseAppForm.MouseBtnDoubleClickInterval milliseconds runs btnSelect_Click, which acts on
        /// SelectedNode, already set by the first click.
        /// </summary>
        private void treeViewAnimationList_MouseDown(object sender, MouseEventArgs e)
        {
            if((this.treeViewAnimationList.Nodes!=null) &&
                (e.Button == MouseButtons.Left))
            {
                TreeNode nodeAt = ((TreeView)sender).GetNodeAt(e.X,e.Y);
                if((nodeAt != null)  &&
                    (nodeAt != null) &&
                    (nodeAt.Parent != null) &&
                    (nodeAt.Parent.Parent != null))
                {
                    if(nodeAt==this.selectedAnimationNodeSave)
                    {
                        TimeSpan ts = DateTime.Now - this.selectedAnimationNodeSelectTimeSave;
                        if(ts.TotalMilliseconds < BaseAppForm.MouseBtnDoubleClickInterval){
                            this.btnSelect_Click(null,null);
                        }
                    }
                    // The time is saved on every press, so a third quick press counts as another
                    // double click; AddAnimationSet ignores the duplicate.
                    this.selectedAnimationNodeSave = nodeAt;
                    this.selectedAnimationNodeSelectTimeSave = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Adds animations by tree depth: a leaf adds one animation and moves the selection to its
        /// next sibling; a group node adds all its leaves; a top node adds every leaf of every
        /// group.
        /// </summary>
        private void btnSelect_Click(object sender, System.EventArgs e)
        {
            if(this.selectedCharacterID < 0)
            {
                return;
            }
            if(this.treeViewAnimationList.SelectedNode != null)
            {
                TreeNode tn = this.treeViewAnimationList.SelectedNode;
                if((tn.Parent != null) && (tn.Parent.Parent != null))
                {
                    this.AddAnimationSet(tn);
                    this.treeViewAnimationList.SelectedNode = this.FindNextNodeToSelect(tn);
                }
                else if(tn.Parent != null)  // one
                {
                    foreach(TreeNode animTn in tn.Nodes)
                    {
                        this.AddAnimationSet(animTn);
                    }
                }
                else  // all
                {
                    foreach(TreeNode groupTn in tn.Nodes)
                    {
                        foreach(TreeNode animTn in groupTn.Nodes)
                        {
                            this.AddAnimationSet(animTn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns an animation leaf into an AnimationSet for the selected character. Type and group
        /// come from the parent and grandparent texts. An animation already listed for the same
        /// character, type, group and name is skipped. The set is added only when a mesh ID and a
        /// matching action ID are both found.
        /// </summary>
        private void AddAnimationSet(TreeNode aniNode)
        {
            string animationType = aniNode.Parent.Parent.Text;
            string animationGroup = aniNode.Parent.Text;
            string animationName = aniNode.Text;

            bool alreadyThere = false;
            foreach(AnimationSampler.AnimationSet charAni in this.animationSets)
            {
                if((charAni.characterID==this.selectedCharacterID) && 
                    (charAni.typeName==animationType) &&
                    (charAni.groupName==animationGroup) && 
                    (charAni.originalName==animationName))
                {
                    alreadyThere = true;
                    break;
                }
            }

            if(!alreadyThere)
            {
                if(this.dsCharacterIndividual != null)
                {
                    int meshID = -1;
                    // Takes the ID of the last mesh row; with no rows meshID stays -1 and nothing
                    // is added.
                    foreach(DataRow dataRow in this.dsCharacterIndividual.Tables["CharacterMeshTable"].Rows)
                    {
                        meshID = (int)dataRow["ID"];
                    }

                    int actionID = -1;
                    foreach(DataRow dataRow in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
                    {
                        if(((string)dataRow["TypeName"]==animationType) && 
                            ((string)dataRow["GroupName"]==animationGroup) &&
                            ((string)dataRow["Name"]==animationName))
                        {
                            actionID = (int)dataRow["ID"];
                            break;
                        }
                    }

                    if((meshID!=-1) && (actionID!=-1))
                    {
                        // An empty name or one starting with a digit gets an "L_" prefix, so
                        // "2Walk" becomes "L_2Walk"; a null name becomes "L_".
                        string validName = animationName;
                        if((validName==null) || (validName==String.Empty) || Char.IsDigit(validName[0]))
                        {
                            validName = "L_" + validName;
                        }

                        ArrayList currentNames = new ArrayList();
                        foreach(AnimationSampler.AnimationSet aniSet in this.animationSets)
                        {
                            currentNames.Add(aniSet.name);
                        }

                        // Made unique and free of white space against the export names already in
                        // the list, since export names must not repeat.
                        validName = My3DUtil.GetUniqueNoWhiteSpaceName(validName, currentNames);

                        AnimationSampler.AnimationSet anSet = 
                            new AnimationSampler.AnimationSet(this.selectedCharacterID, meshID, actionID,
                                animationType, animationGroup, animationName, validName);

                        this.AddAnimationSet(anSet);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the timing fields from the matching ActionTable row of dsCharacterIndividual,
        /// which belongs to the selected character. There is no break, so the last matching row
        /// wins. keysPerScale and positionType are copied only when stored, otherwise the set keeps
        /// its own defaults. The set is then appended to both animationSets and listView1, keeping
        /// them aligned.
        /// </summary>
        private void AddAnimationSet(AnimationSampler.AnimationSet aniSet)
        {
            foreach(DataRow dataRow in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
            {
                if(((string)dataRow["TypeName"]==aniSet.typeName) && 
                    ((string)dataRow["GroupName"]==aniSet.groupName) &&
                    ((string)dataRow["Name"]==aniSet.originalName))
                {
                    aniSet.maxScaleReading = (int)dataRow["MaxTimeScaleReading"];
                    aniSet.secondsPerTimeScale = (float)dataRow["SecondsPerTimeScale"];
                    if(dataRow["KeysPerScale"]!=System.DBNull.Value)
                    {
                        aniSet.keysPerScale = (int)dataRow["KeysPerScale"];
                    }
                    if(dataRow["DynamicPosition"]!=System.DBNull.Value)
                    {
                        aniSet.positionType = (bool)dataRow["DynamicPosition"] ? 
                            AnimationSampler.AnimationSet.PositionType.Dynamic : 
                            AnimationSampler.AnimationSet.PositionType.Static;
                    }
                }
            }
            this.animationSets.Add(aniSet);

            ListViewItem li = CreateListViewItem(aniSet);
            this.listView1.Items.Add(li);
        }

        private TreeNode FindNextNodeToSelect(TreeNode node)
        {
            // NextNode is null for the last sibling, which leaves no node selected.
            return node.NextNode;
        }

        private void treeViewAnimationList_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Scrolls the node into view, which also covers selections made by btnSelect_Click.
            if(e.Node != null)
            {
                e.Node.EnsureVisible();
            }
        }

        private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Reuses the mouse-up logic to show the settings of the newly selected row; the null
            // arguments are not read there.
            this.listView1_MouseUp(null,null);
        }

        /// <summary>
        /// A null label means the edit was cancelled or left unchanged. Labels over 100 characters,
        /// blank or duplicate trimmed names, and names with invalid characters or white space are
        /// rejected. Retyping the current name counts as a repeat, which cancels the edit and
        /// leaves the name as it was.
        /// </summary>
        private void listView1_AfterLabelEdit(object sender, System.Windows.Forms.LabelEditEventArgs e)
        {
            if((e.Label!=null) && (e.Label.Length>100))
            {
                e.CancelEdit = true;
            }
            else if((e.Label==null) || (this.IsNameRepeated(e.Label.Trim())) || (e.Label.Trim()==String.Empty))
            {
                e.CancelEdit = true;
            }
            else if(AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(e.Label, true))
            {
                this.RefreshScene();
                e.CancelEdit = true;
            }
            else
            {
                // e.Item is the row index, which also indexes animationSets; only the trimmed name
                // is stored on the set.
                AnimationSampler.AnimationSet anSet = (AnimationSampler.AnimationSet)this.animationSets[e.Item];
                anSet.name = e.Label.Trim();
            }
        }

        /// <summary>
        /// Compares the trimmed name against every export name, case-sensitively with ==, including
        /// the set being renamed.
        /// </summary>
        private bool IsNameRepeated(string newName)
        {
            newName = newName.Trim();
            foreach(AnimationSampler.AnimationSet aniSet in this.animationSets)
            {
                if(aniSet.name==newName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the first selected set's keys per scale and position type into the controls. These
        /// assignments fire the controls' handlers, which write nothing back because the controls
        /// lack focus. Static maps to index 0 (Object) and Dynamic to index 1 (World).
        /// </summary>
        private void listView1_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count>0))
            {
                int index = this.listView1.SelectedIndices[0];
                if((index > -1) && (index < this.animationSets.Count))
                {
                    AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[index];
                    this.nudKeysPerScale.Value = aniSet.keysPerScale;
                    if(aniSet.positionType==AnimationSampler.AnimationSet.PositionType.Static)
                    {
                        this.cmbxPositionControlType.SelectedIndex = 0;
                    }
                    else
                    {
                        this.cmbxPositionControlType.SelectedIndex = 1;
                    }
                }
            }
        }

        /// <summary>
        /// The focus check limits this to user changes, not to the programmatic ones from the
        /// constructor or listView1_MouseUp. The new type is applied to every selected row, and its
        /// text is copied into column 4, Sampling Space.
        /// </summary>
        private void cmbxPositionControlType_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if((this.cmbxPositionControlType.ContainsFocus) &&
                (this.cmbxPositionControlType.SelectedIndex > -1) && 
                (this.cmbxPositionControlType.SelectedIndex < 2))
            {
                if((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count>0))
                {
                    for(int i=0;i<this.listView1.SelectedIndices.Count;i++)
                    {
                        int index = this.listView1.SelectedIndices[i];
                        AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[index];
                        
                        if(this.cmbxPositionControlType.SelectedIndex==0)
                        {
                            aniSet.positionType = AnimationSampler.AnimationSet.PositionType.Static;
                        }
                        else
                        {
                            aniSet.positionType = AnimationSampler.AnimationSet.PositionType.Dynamic;
                        }
                        ListViewItem li = this.listView1.Items[index];
                        li.SubItems[4].Text = (string)cmbxPositionControlType.Items[this.cmbxPositionControlType.SelectedIndex];
                    }
                }
            }
        }

        /// <summary>
        /// Value when the keys control gained focus, compared on leaving so an unchanged value is
        /// not reapplied.
        /// </summary>
        private decimal keysPerScaleSave;
        private void nudKeysPerScale_GotFocus(object sender, System.EventArgs e)
        {
            this.keysPerScaleSave = this.nudKeysPerScale.Value;
        }

        /// <summary>
        /// Applies the value only when focus has left the whole control and the value differs from
        /// when focus arrived.
        /// </summary>
        private void nudKeysPerScale_LostFocus(object sender, System.EventArgs e)
        {
            if((!this.nudKeysPerScale.ContainsFocus) && (this.nudKeysPerScale.Value != this.keysPerScaleSave))
            {
                this.SetKeysPerSecondFromControl();
            }
        }

        /// <summary>
        /// Applies spinner changes at once while the control has focus; programmatic changes arrive
        /// without focus and are ignored.
        /// </summary>
        private void nudKeysPerScale_ValueChanged(object sender, System.EventArgs e)
        {
            if(this.nudKeysPerScale.Focused)
            {
                this.SetKeysPerSecondFromControl();
            }
        }

        /// <summary>
        /// Sets keysPerScale on every selected set and refreshes columns 2 and 3. Total keys is
        /// keysPerScale times maxScaleReading plus one, so 3 keys per scale over a reading of 40
        /// gives 121.
        /// </summary>
        private void SetKeysPerSecondFromControl()
        {
            int keysPerScale = (int)this.nudKeysPerScale.Value;

            if((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count>0))
            {
                for(int i=0;i<this.listView1.SelectedIndices.Count;i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[index];
                    aniSet.keysPerScale = keysPerScale;
                    ListViewItem li = this.listView1.Items[index];
                    li.SubItems[2].Text = aniSet.keysPerScale.ToString();
                    int maxKeys = (aniSet.keysPerScale * aniSet.maxScaleReading) + 1;
                    li.SubItems[3].Text = maxKeys.ToString();
                }
            }
        }

        /// <summary>
        /// Works only with exactly one selected row; the last row cannot move down. The set and its
        /// row are moved by the same steps, so both lists stay aligned.
        /// </summary>
        private void btnMoveDownOne_Click(object sender, System.EventArgs e)
        {
            if((this.listView1.SelectedItems != null) && (this.listView1.SelectedItems.Count==1))
            {
                int startIndex = this.listView1.SelectedItems[0].Index;
                if(startIndex < this.animationSets.Count-1)
                {
                    AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[startIndex];
                    this.animationSets.RemoveAt(startIndex);
                    this.animationSets.Insert(startIndex+1, aniSet);

                    ListViewItem li = this.listView1.Items[startIndex];
                    this.listView1.Items.RemoveAt(startIndex);
                    this.listView1.Items.Insert(startIndex+1, li);
                }
            }
        }

        /// <summary>
        /// Same as moving down, mirrored: the first row cannot move up.
        /// </summary>
        private void btnMoveUpOne_Click(object sender, System.EventArgs e)
        {
            if((this.listView1.SelectedItems != null) && (this.listView1.SelectedItems.Count==1))
            {
                int startIndex = this.listView1.SelectedItems[0].Index;
                if(startIndex > 0)
                {
                    AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[startIndex];
                    this.animationSets.RemoveAt(startIndex);
                    this.animationSets.Insert(startIndex-1, aniSet);

                    ListViewItem li = this.listView1.Items[startIndex];
                    this.listView1.Items.RemoveAt(startIndex);
                    this.listView1.Items.Insert(startIndex-1, li);
                }
            }
        }

        /// <summary>
        /// Collects the selected sets and rows first and removes them by reference afterwards,
        /// because removing by index would shift the later selected indices.
        /// </summary>
        private void btnDelete_Click(object sender, System.EventArgs e)
        {
            if((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count>0))
            {
                int highestIndexRemove = -1;

                ArrayList removeAnSetList = new ArrayList();
                ArrayList removeLVList = new ArrayList();
                for(int i=0;i<this.listView1.SelectedIndices.Count;i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[index];
                    ListViewItem li = this.listView1.Items[index];
                    removeAnSetList.Add(aniSet);
                    removeLVList.Add(li);

                    if(index > highestIndexRemove)
                    {
                        highestIndexRemove = index;
                    }
                }

                foreach(object removeAnSet in removeAnSetList)
                {
                    this.animationSets.Remove(removeAnSet);
                }

                foreach(ListViewItem removeLV in removeLVList)
                {
                    this.listView1.Items.Remove(removeLV);
                }

                // After removal, the old highest index points at the row that followed the last
                // removed one. Removing row 1 of 5 selects the old row 2. Removing rows 1 and 3 of
                // 5 leaves 3 rows, so index 3 is out of range and row 0 is selected.
                if((highestIndexRemove > -1) && (highestIndexRemove < this.listView1.Items.Count))
                {
                    this.listView1.Items[highestIndexRemove].Selected = true;
                }
                else if(this.listView1.Items.Count>0)
                {
                    this.listView1.Items[0].Selected = true;
                }
            }
        }

        /// <summary>
        /// Starts in-place editing of the first selected row; the result is checked and stored by
        /// listView1_AfterLabelEdit.
        /// </summary>
        private void btnRename_Click(object sender, System.EventArgs e)
        {
            if(this.listView1.SelectedItems.Count > 0)
            {
                this.listView1.SelectedItems[0].BeginEdit();
            }
        }
        
        /// <summary>
        /// Shows the first selected animation in a modal preview. The set's character data is
        /// loaded fresh, because the set may belong to a character other than the one now chosen.
        /// </summary>
        private void btnPreview_Click(object sender, System.EventArgs e)
        {
            if((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count>0))
            {
                int index = this.listView1.SelectedIndices[0];
                AnimationSampler.AnimationSet aniSet = (AnimationSampler.AnimationSet)this.animationSets[index];
                AnimationPreviewForm aForm = 
                    new AnimationPreviewForm(this.dsCharacterList, this.dsEngage, 
                        AnimationStorer.GetCharacterIndividualDataSet(aniSet.characterID), 
                        aniSet.typeName, aniSet.groupName, aniSet.originalName, aniSet.characterID);
                aForm.ShowDialog();
            }
        }

        /// <summary>
        /// Builds a row in column order: export name, original name, keys per scale, total keys
        /// (keysPerScale × maxScaleReading + 1) and the position type text from
        /// cmbxPositionControlType.
        /// </summary>
        private ListViewItem CreateListViewItem(AnimationSampler.AnimationSet aniSet)
        {
            ListViewItem li = new ListViewItem(aniSet.name);
            li.SubItems.Add(aniSet.originalName);
            li.SubItems.Add(aniSet.keysPerScale.ToString());
            int maxKeys = (aniSet.keysPerScale * aniSet.maxScaleReading) + 1;
            li.SubItems.Add(maxKeys.ToString());
            if(aniSet.positionType==AnimationSampler.AnimationSet.PositionType.Static)
            {
                li.SubItems.Add((string)cmbxPositionControlType.Items[0]);
            }
            else
            {
                li.SubItems.Add((string)cmbxPositionControlType.Items[1]);
            }
            return li;
        }
	}
}
