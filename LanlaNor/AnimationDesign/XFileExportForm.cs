/*
 * Lets the user build an ordered list of character animations, each with its own sampling
 * settings, and hands that list to Export when the Export button is clicked. Selecting a character
 * in the character tree (trimmed to StandardObject characters) fills the animation tree. Picking
 * animation nodes creates AnimationSet objects in animationSets and matching rows in listView1,
 * and every add, move and remove keeps the two at the same indices. The keys-per-scale spinner and
 * sampling-space combo write to the selected sets only while they hold focus, so loading a
 * selection into them never writes back. On export, each set's keys-per-scale and dynamic-position
 * values are stored into its character's data set before Export runs, and the texture option is
 * kept in a static field for the next time the form loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Data;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using static LanlaNor.AnimationDesign.ModelFormatConverter;
using System.IO;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// The Form for exporting to an x file.
    /// </summary>
    public class XFileExportForm : FrontOperationForm
    {
        #region Customizable Information

        /// <summary>
        /// Options remembered between openings of the form; Load copies exportTexture into the
        /// check box and SaveCustInfo refreshes it after each export.
        /// </summary>
        class CustInfo
        {
            public int xFormatIndex = 0;
            public bool exportTexture = true;
        }

        /// <summary>
        /// Static, so it is shared by every instance of the form for the life of the process; it
        /// stays null until the first Load creates a default instance.
        /// </summary>
        static CustInfo custInfo = null; 
        
        #endregion

        #region Class Variables

        // animationLibraryID
        String studioName = null;
        /// <summary>
        /// Together with studioName and groupName, these are handed to PopulateCharacterTreeView to
        /// choose which characters the tree shows.
        /// </summary>
        String projectName = null;
        String groupName = null;
        String genericName = null;
        String meshName = null;

        // animationLibrarySet
        DataSet dsCharacterList = null;
        /// <summary>
        /// Loaded once in Load and passed both to the animation-tree population and to the preview
        /// form.
        /// </summary>
        DataSet dsEngage = null;

        // characterInd animationLibrarySet
        DataSet dsCharacterIndividual = null;
        
        // Character list variables
        TreeNode characterNodeOfcurrentCharacterDataSet = null;

        /// <summary>
        /// Set to -1 when a root, type or group node is selected, which makes btnSelect_Click do
        /// nothing until a character node is chosen.
        /// </summary>
        int selectedCharacterID;

        /// <summary>
        /// Holds AnimationSet objects in the same order as listView1.Items, so an index from the
        /// list view's selection is used directly as an index here; any change to one collection
        /// must be mirrored in the other.
        /// </summary>
        protected System.Collections.ArrayList animationSets = new System.Collections.ArrayList();

        /// <summary>
        /// Together with the select time below, this lets a second left click on the same animation
        /// node within the double-click interval act like the select button.
        /// </summary>
        TreeNode selectedAnimationNodeSave;
        DateTime selectedAnimationNodeSelectTimeSave;

        /// <summary>
        /// Spinner value captured when it gains focus, compared on focus loss to decide whether the
        /// selected sets need updating.
        /// </summary>
        decimal keysPerScaleSave;

        #endregion

        #region Controls

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.GroupBox groupBox2;
        protected System.Windows.Forms.CheckBox cbxExportTexture;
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
        private System.Windows.Forms.GroupBox groupBox3;
        protected System.Windows.Forms.RadioButton rdbText;
        protected System.Windows.Forms.RadioButton rdbBinary;
        protected System.Windows.Forms.RadioButton rdbCompressed;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.ComboBox cmbxPlayBackType;
        protected System.Windows.Forms.NumericUpDown nudMaxNumEvents;
        private System.Windows.Forms.Label label7;
        protected System.Windows.Forms.NumericUpDown nudMaxNumTrack;
        private System.Windows.Forms.Label label1;
        protected System.Windows.Forms.NumericUpDown nudTicksPerSecond;
        private System.Windows.Forms.Label label6;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Constructor
        
        /// <summary>
        /// Initializing new instance of the XFileExportForm
        /// </summary>
        /// <param name="graphicWindow">Graphic Window Panel</param>
        /// <param name="parentForm">Parent form</param>
		public XFileExportForm(String studioName, String projectName, String groupName, BaseGraphicWindow graphicWindow,
                    FrontOperationForm parentForm)
			: base (graphicWindow, parentForm)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // Kept for PopulateCharacterTreeView during Load, which runs after construction.
            this.studioName = studioName;
            this.projectName = projectName;
            this.groupName = groupName;

            // Selection Event
            this.treeViewCharacter.AfterSelect += new TreeViewEventHandler(treeViewCharacter_AfterSelect);
            // Wiring is done here rather than in InitializeComponent, so these handlers are
            // attached only after every control exists.
            this.treeViewAnimationList.AfterSelect += new TreeViewEventHandler(treeViewAnimationList_AfterSelect);
            this.treeViewAnimationList.MouseDown += new MouseEventHandler(treeViewAnimationList_MouseDown);
            this.listView1.AfterLabelEdit += new LabelEditEventHandler(listView1_AfterLabelEdit);
            this.listView1.MouseUp += new MouseEventHandler(listView1_MouseUp);
            this.listView1.SelectedIndexChanged += new EventHandler(listView1_SelectedIndexChanged);

            // Button clicking
            this.btnOK.Click += new EventHandler(btnOK_Click);
            this.btnSelect.Click += new EventHandler(btnSelect_Click);
            this.btnPreview.Click += new EventHandler(btnPreview_Click);
            this.btnRename.Click += new EventHandler(btnRename_Click);
            this.btnDelete.Click += new EventHandler(btnDelete_Click);
            this.btnMoveDownOne.Click += new EventHandler(btnMoveDownOne_Click);
            this.btnMoveUpOne.Click += new EventHandler(btnMoveUpOne_Click);

            // spin control value change
            this.nudKeysPerScale.ValueChanged += new EventHandler(nudKeysPerScale_ValueChanged);
            // The spinner and combo handlers check focus before acting, so the programmatic value
            // changes just below, and those made when a row is selected, do not alter any
            // animation set.
            this.cmbxPositionControlType.SelectedIndexChanged += new EventHandler(cmbxPositionControlType_SelectedIndexChanged);
            this.cmbxPlayBackType.SelectedIndexChanged += new EventHandler(cmbxPlayBackType_SelectedIndexChanged);
            this.nudKeysPerScale.GotFocus += new EventHandler(nudKeysPerScale_GotFocus);
            this.nudKeysPerScale.LostFocus += new EventHandler(nudKeysPerScale_LostFocus);

            // set indexes
            this.cmbxPositionControlType.SelectedIndex = 0;
            // Overrides the designer value of 1, so new selections start at 3 keys per scale until
            // a row is selected.
            this.nudKeysPerScale.Value = 3;
            this.cmbxPlayBackType.SelectedIndex = 0;

            // The character tree uses the base form's image list, while the animation tree's list
            // is set in InitializeComponent.
            this.treeViewCharacter.ImageList = this.imageListCharacterList;
		}
        #endregion

        #region Dispose

        /// <summary>
        /// Releases all resources used by this Control.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			// Only a Dispose call, not finalization, releases the designer container and the
			// components it owns.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(XFileExportForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.rdbText = new System.Windows.Forms.RadioButton();
            this.rdbBinary = new System.Windows.Forms.RadioButton();
            this.rdbCompressed = new System.Windows.Forms.RadioButton();
            this.cbxExportTexture = new System.Windows.Forms.CheckBox();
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
            this.nudTicksPerSecond = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.cmbxPlayBackType = new System.Windows.Forms.ComboBox();
            this.nudMaxNumEvents = new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            this.nudMaxNumTrack = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudKeysPerScale)).BeginInit();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudTicksPerSecond)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxNumEvents)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxNumTrack)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(752, 24);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(72, 48);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "Export";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.groupBox3);
            this.groupBox2.Controls.Add(this.cbxExportTexture);
            this.groupBox2.Location = new System.Drawing.Point(8, 8);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(440, 80);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Options";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.rdbText);
            this.groupBox3.Controls.Add(this.rdbBinary);
            this.groupBox3.Controls.Add(this.rdbCompressed);
            this.groupBox3.Location = new System.Drawing.Point(16, 20);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(264, 44);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "x format";
            // 
            // rdbText
            // 
            this.rdbText.Checked = true;
            this.rdbText.Location = new System.Drawing.Point(16, 16);
            this.rdbText.Name = "rdbText";
            this.rdbText.Size = new System.Drawing.Size(56, 24);
            this.rdbText.TabIndex = 1;
            this.rdbText.TabStop = true;
            this.rdbText.Text = "Text";
            // 
            // rdbBinary
            // 
            this.rdbBinary.Location = new System.Drawing.Point(80, 16);
            this.rdbBinary.Name = "rdbBinary";
            this.rdbBinary.Size = new System.Drawing.Size(64, 24);
            this.rdbBinary.TabIndex = 0;
            this.rdbBinary.Text = "Binary";
            // 
            // rdbCompressed
            // 
            this.rdbCompressed.Location = new System.Drawing.Point(152, 16);
            this.rdbCompressed.Name = "rdbCompressed";
            this.rdbCompressed.TabIndex = 2;
            this.rdbCompressed.Text = "Compressed";
            // 
            // cbxExportTexture
            // 
            this.cbxExportTexture.Checked = true;
            this.cbxExportTexture.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxExportTexture.Location = new System.Drawing.Point(304, 40);
            this.cbxExportTexture.Name = "cbxExportTexture";
            this.cbxExportTexture.Size = new System.Drawing.Size(128, 16);
            this.cbxExportTexture.TabIndex = 6;
            this.cbxExportTexture.Text = "Export Texture";
            // 
            // btnPreview
            // 
            this.btnPreview.Location = new System.Drawing.Point(600, 16);
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.TabIndex = 63;
            this.btnPreview.Text = "Preview";
            // 
            // btnMoveDownOne
            // 
            this.btnMoveDownOne.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnMoveDownOne.Image = ((System.Drawing.Image)(resources.GetObject("btnMoveDownOne.Image")));
            this.btnMoveDownOne.Location = new System.Drawing.Point(980, 392);
            this.btnMoveDownOne.Name = "btnMoveDownOne";
            this.btnMoveDownOne.Size = new System.Drawing.Size(24, 16);
            this.btnMoveDownOne.TabIndex = 61;
            // 
            // btnMoveUpOne
            // 
            this.btnMoveUpOne.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnMoveUpOne.Image = ((System.Drawing.Image)(resources.GetObject("btnMoveUpOne.Image")));
            this.btnMoveUpOne.Location = new System.Drawing.Point(980, 376);
            this.btnMoveUpOne.Name = "btnMoveUpOne";
            this.btnMoveUpOne.Size = new System.Drawing.Size(24, 16);
            this.btnMoveUpOne.TabIndex = 60;
            // 
            // btnDelete
            // 
            this.btnDelete.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnDelete.Location = new System.Drawing.Point(534, 376);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(65, 23);
            this.btnDelete.TabIndex = 53;
            this.btnDelete.Text = "Remove";
            // 
            // btnRename
            // 
            this.btnRename.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnRename.Location = new System.Drawing.Point(462, 376);
            this.btnRename.Name = "btnRename";
            this.btnRename.Size = new System.Drawing.Size(68, 23);
            this.btnRename.TabIndex = 52;
            this.btnRename.Text = "Rename";
            // 
            // listView1
            // 
            this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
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
            this.listView1.Location = new System.Drawing.Point(456, 48);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(548, 320);
            this.listView1.TabIndex = 51;
            this.listView1.View = System.Windows.Forms.View.Details;
            // 
            // chdrAnimationSetName
            // 
            this.chdrAnimationSetName.Text = "Animation Name";
            this.chdrAnimationSetName.Width = 155;
            // 
            // chdrOriginalName
            // 
            this.chdrOriginalName.Text = "Original Name";
            this.chdrOriginalName.Width = 144;
            // 
            // chdrKeysScale
            // 
            this.chdrKeysScale.Text = "Keys/Scale";
            this.chdrKeysScale.Width = 68;
            // 
            // chdrMaxKeys
            // 
            this.chdrMaxKeys.Text = "Num Keys";
            this.chdrMaxKeys.Width = 62;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Sampling Space";
            this.columnHeader1.Width = 89;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(472, 24);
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
            this.btnSelect.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnSelect.Image = ((System.Drawing.Image)(resources.GetObject("btnSelect.Image")));
            this.btnSelect.Location = new System.Drawing.Point(424, 120);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size(25, 23);
            this.btnSelect.TabIndex = 48;
            // 
            // treeViewAnimationList
            // 
            this.treeViewAnimationList.AllowDrop = true;
            this.treeViewAnimationList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.treeViewAnimationList.HideSelection = false;
            this.treeViewAnimationList.ImageList = this.imageListAnimationList;
            this.treeViewAnimationList.Location = new System.Drawing.Point(232, 48);
            this.treeViewAnimationList.Name = "treeViewAnimationList";
            this.treeViewAnimationList.Size = new System.Drawing.Size(184, 368);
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
            this.treeViewCharacter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.treeViewCharacter.HideSelection = false;
            this.treeViewCharacter.ImageIndex = -1;
            this.treeViewCharacter.Indent = 19;
            this.treeViewCharacter.ItemHeight = 16;
            this.treeViewCharacter.Location = new System.Drawing.Point(8, 48);
            this.treeViewCharacter.Name = "treeViewCharacter";
            this.treeViewCharacter.SelectedImageIndex = -1;
            this.treeViewCharacter.Size = new System.Drawing.Size(216, 368);
            this.treeViewCharacter.TabIndex = 66;
            // 
            // label12
            // 
            this.label12.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.label12.Location = new System.Drawing.Point(891, 400);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(91, 14);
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
            this.cmbxPositionControlType.Location = new System.Drawing.Point(889, 376);
            this.cmbxPositionControlType.Name = "cmbxPositionControlType";
            this.cmbxPositionControlType.Size = new System.Drawing.Size(88, 21);
            this.cmbxPositionControlType.TabIndex = 67;
            // 
            // label11
            // 
            this.label11.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.label11.Location = new System.Drawing.Point(757, 400);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(73, 14);
            this.label11.TabIndex = 70;
            this.label11.Text = "Keys/Scale";
            // 
            // nudKeysPerScale
            // 
            this.nudKeysPerScale.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.nudKeysPerScale.BackColor = System.Drawing.Color.WhiteSmoke;
            this.nudKeysPerScale.Location = new System.Drawing.Point(757, 376);
            this.nudKeysPerScale.Maximum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudKeysPerScale.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudKeysPerScale.Name = "nudKeysPerScale";
            this.nudKeysPerScale.Size = new System.Drawing.Size(69, 20);
            this.nudKeysPerScale.TabIndex = 69;
            this.nudKeysPerScale.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.nudTicksPerSecond);
            this.groupBox1.Controls.Add(this.label6);
            this.groupBox1.Controls.Add(this.label12);
            this.groupBox1.Controls.Add(this.cmbxPositionControlType);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.btnDelete);
            this.groupBox1.Controls.Add(this.nudKeysPerScale);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.btnPreview);
            this.groupBox1.Controls.Add(this.btnSelect);
            this.groupBox1.Controls.Add(this.treeViewAnimationList);
            this.groupBox1.Controls.Add(this.btnMoveDownOne);
            this.groupBox1.Controls.Add(this.btnMoveUpOne);
            this.groupBox1.Controls.Add(this.btnRename);
            this.groupBox1.Controls.Add(this.listView1);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.treeViewCharacter);
            this.groupBox1.Location = new System.Drawing.Point(8, 104);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(1012, 424);
            this.groupBox1.TabIndex = 73;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Animations To Export";
            // 
            // nudTicksPerSecond
            // 
            this.nudTicksPerSecond.Location = new System.Drawing.Point(872, 18);
            this.nudTicksPerSecond.Maximum = new decimal(new int[] {
            500000,
            0,
            0,
            0});
            this.nudTicksPerSecond.Minimum = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.nudTicksPerSecond.Name = "nudTicksPerSecond";
            this.nudTicksPerSecond.Size = new System.Drawing.Size(72, 20);
            this.nudTicksPerSecond.TabIndex = 74;
            this.nudTicksPerSecond.Value = new decimal(new int[] {
            4800,
            0,
            0,
            0});
            this.nudTicksPerSecond.Visible = false;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(776, 20);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(88, 16);
            this.label6.TabIndex = 73;
            this.label6.Text = "ticks per second";
            this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.label6.Visible = false;
            // 
            // label10
            // 
            this.label10.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label10.Location = new System.Drawing.Point(600, 80);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(82, 14);
            this.label10.TabIndex = 72;
            this.label10.Text = "Pay Back Type";
            this.label10.Visible = false;
            // 
            // cmbxPlayBackType
            // 
            this.cmbxPlayBackType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cmbxPlayBackType.BackColor = System.Drawing.Color.WhiteSmoke;
            this.cmbxPlayBackType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxPlayBackType.Items.AddRange(new object[] {
            "Loop",
            "Once",
            "PingPong"});
            this.cmbxPlayBackType.Location = new System.Drawing.Point(600, 56);
            this.cmbxPlayBackType.Name = "cmbxPlayBackType";
            this.cmbxPlayBackType.Size = new System.Drawing.Size(80, 21);
            this.cmbxPlayBackType.TabIndex = 71;
            this.cmbxPlayBackType.Visible = false;
            // 
            // nudMaxNumEvents
            // 
            this.nudMaxNumEvents.Location = new System.Drawing.Point(936, 80);
            this.nudMaxNumEvents.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudMaxNumEvents.Name = "nudMaxNumEvents";
            this.nudMaxNumEvents.Size = new System.Drawing.Size(48, 20);
            this.nudMaxNumEvents.TabIndex = 75;
            this.nudMaxNumEvents.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.nudMaxNumEvents.Visible = false;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(824, 80);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(104, 16);
            this.label7.TabIndex = 76;
            this.label7.Text = "max number events";
            this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.label7.Visible = false;
            // 
            // nudMaxNumTrack
            // 
            this.nudMaxNumTrack.Location = new System.Drawing.Point(784, 80);
            this.nudMaxNumTrack.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudMaxNumTrack.Name = "nudMaxNumTrack";
            this.nudMaxNumTrack.Size = new System.Drawing.Size(40, 20);
            this.nudMaxNumTrack.TabIndex = 73;
            this.nudMaxNumTrack.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.nudMaxNumTrack.Visible = false;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(680, 80);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(101, 16);
            this.label1.TabIndex = 74;
            this.label1.Text = "max number tracks";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.label1.Visible = false;
            // 
            // XFileExportForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(1028, 534);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.nudMaxNumEvents);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.nudMaxNumTrack);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbxPlayBackType);
            this.Controls.Add(this.label10);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(408, 496);
            this.Name = "XFileExportForm";
            this.Text = "Export To x File";
            this.TopMost = false;
            this.Load += new System.EventHandler(this.ColladaExportForm_Load);
            this.groupBox2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nudKeysPerScale)).EndInit();
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nudTicksPerSecond)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxNumEvents)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nudMaxNumTrack)).EndInit();
            this.ResumeLayout(false);

        }
		#endregion

        #region Control workings

        /// <summary>
        /// Event when the form is entered.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void FrontOperationForm_Enter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Button OK Click Event Handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // we save the export info becanse that's what the person sees
            SaveExportInfo();

            // Runs after SaveExportInfo, so the stored per-character data already holds the
            // settings being exported, and before SaveCustInfo, so the remembered options change
            // only after an export attempt.
            Export();

            SaveCustInfo();

            // We don't close the form anymore, just continue on working
        }

        /// <summary>
        /// Walks animationSets and loads each character's individual data set when the character ID
        /// changes from the previous set. It then updates the ActionTable row whose type, group and
        /// name match the set. A data set is written back only if a KeysPerScale or DynamicPosition
        /// cell actually changed, and it is disposed before the next one is loaded. Sets for one
        /// character that are not next to each other cause that data set to be loaded and possibly
        /// written more than once.
        /// </summary>
        private void SaveExportInfo()
        {
            DataSet currDS = null;
            int currCharacterID = -1;
            bool changed = false;
            foreach (ModelFormatConverter.AnimationSampler.AnimationSet exportingAnimationSet in animationSets)
            {
                // Starts a new run on the first set or whenever the character changes; the
                // previous run's data set is flushed first.
                if (currDS == null || currCharacterID != exportingAnimationSet.characterID)
                {
                    if (currDS != null)
                    {
                        if (changed)
                        {
                            AnimationStorer.WriteCharacterIndividualDataSet(currDS);
                        }
                        currDS.Dispose();
                    }

                    // The data set may be null for a character, in which case the row search below
                    // is skipped for every set of that run.
                    currDS = AnimationStorer.GetCharacterIndividualDataSet(exportingAnimationSet.characterID);
                    currCharacterID = exportingAnimationSet.characterID;
                    changed = false;
                }

                if (currDS != null)
                {
                    for (int i = 0; i < currDS.Tables["ActionTable"].Rows.Count; i++)
                    {
                        DataRow dr = currDS.Tables["ActionTable"].Rows[i];
                        // Rows are matched on type, group and original name, the same key
                        // AddAnimationSet uses, so a renamed set still finds its row.
                        if ((string)dr["TypeName"] == exportingAnimationSet.typeName
                            && (string)dr["GroupName"] == exportingAnimationSet.groupName
                            && (string)dr["Name"] == exportingAnimationSet.originalName)
                        {
                            // A null cell counts as different, so the first export always stores a
                            // value for it.
                            if (dr["KeysPerScale"] == System.DBNull.Value
                                || (int)dr["KeysPerScale"] != exportingAnimationSet.keysPerScale)
                            {
                                changed = true;
                                dr["KeysPerScale"] = exportingAnimationSet.keysPerScale;
                            }
                            // A null DynamicPosition cell also falls into the else branch and gets
                            // written, as the first export stores every new position choice.
                            if (dr["DynamicPosition"] != System.DBNull.Value
                                && (bool)dr["DynamicPosition"] == (exportingAnimationSet.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic))
                            {
                                // it was the same, so don't save it
                            }
                            else
                            {
                                changed = true;
                                dr["DynamicPosition"] = exportingAnimationSet.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic;
                            }
                            // Only the first matching row is updated.
                            break;
                        }
                    }
                }
            }
            // Flushes the last run, which the loop itself never reaches because it only flushes
            // when the character changes.
            if (currDS != null)
            {
                if (changed)
                {
                    AnimationStorer.WriteCharacterIndividualDataSet(currDS);
                }
                currDS.Dispose();
            }

            // Reloads the selected character's data set so later additions read the values just
            // stored rather than the ones loaded before export.
            this.dsCharacterIndividual = AnimationStorer.GetCharacterIndividualDataSet(this.selectedCharacterID);
        }

        /// <summary>
        /// Empty in this class; btnOK_Click calls it after the per-set settings have been stored,
        /// with animationSets in list order.
        /// </summary>
        protected virtual void Export() { }

        #endregion

        /// <summary>
        /// Wired to the form's Load event in InitializeComponent. It restores the remembered
        /// texture option, loads the character list and engage-action data sets, and then fills the
        /// character tree, which needs those data sets.
        /// </summary>
        private void ColladaExportForm_Load(object sender, System.EventArgs e)
        {
            // Get Customizable Information.
            if (custInfo == null)
            {
                // First load in the process: the defaults apply, so exportTexture is true.
                custInfo = new CustInfo();
            }

            // Set Customizable Classes
            cbxExportTexture.Checked = custInfo.exportTexture;

            // Must be loaded before PopulateTypeAndCharacterTreeNodes, which reads it.
            dsCharacterList = AnimationStorer.GetCharacterListDataSet();
            dsEngage = AnimationStorer.GetEngageActionDataSet();



            PopulateTypeAndCharacterTreeNodes();            
        }

        /// <summary>
        /// Replaces the static options with a fresh instance, so any field not copied here returns
        /// to its default value; at present only the texture check box is kept.
        /// </summary>
        private void SaveCustInfo()
        {
            // Save customized information.
            custInfo = new CustInfo();
            custInfo.exportTexture = cbxExportTexture.Checked;

            return;
        }

        /// <summary>
        /// Clears dsCharacterIndividual and rebuilds the character tree through
        /// BaseExplorerOperation. The helper can hand back a character data set and current node
        /// through the ref arguments. It then strips fourth-level nodes, the level the code treats
        /// as characters, whose characterType is not StandardObject.
        /// </summary>
        private void PopulateTypeAndCharacterTreeNodes()
        {
            dsCharacterIndividual = null;
            BaseExplorerOperation.PopulateCharacterTreeView(false, false, true, true, false, false, false,
                this.treeViewCharacter, this.dsCharacterList,
                ref characterNodeOfcurrentCharacterDataSet, ref dsCharacterIndividual,
                this.studioName, this.projectName, this.groupName, this.genericName, this.meshName);
            // remove all non-standard characters.
            foreach (TreeNode n1 in treeViewCharacter.Nodes)
            {
                foreach (TreeNode n2 in n1.Nodes)
                {
                    foreach (TreeNode n3 in n2.Nodes)
                    {
                        // Nodes are collected first and removed afterwards, because removing from
                        // n3.Nodes while enumerating it would break the foreach.
                        ArrayList toRemove = new ArrayList();
                        foreach (TreeNode n4 in n3.Nodes)
                        {
                            // Every fourth-level node is cast to TVCNodeAttribute, so the tree
                            // builder must create that node type at this depth.
                            if (((BaseExplorerOperation.TVCNodeAttribute)n4).characterType != "StandardObject")
                            {
                                toRemove.Add(n4);
                            }
                        }
                        foreach (TreeNode n5 in toRemove)
                        {
                            n5.Remove();
                        }
                    }
                }
            }
        }

        // Character Node Selection
        private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // All nodes in this tree are cast to TVCNodeAttribute; a node that is none of root,
            // type, group or character is ignored.
            BaseExplorerOperation.TVCNodeAttribute selectedNode = (BaseExplorerOperation.TVCNodeAttribute)e.Node;
            if (selectedNode.isRootNode || selectedNode.isTypeNode || selectedNode.isGroupNode)
            {
                this.selectedCharacterID = -1;
                this.treeViewAnimationList.Nodes.Clear();
            }
            else if (selectedNode.isCharacterNode)
            {
                // The previous ID is kept so the animation tree is rebuilt only when a different
                // character is chosen, which keeps the tree's expansion and selection when the
                // same character is clicked again.
                int currAnimationSelectedCharacterID = this.selectedCharacterID;
                int selectedMeshID;
                float selectedHeight;
                // Fills selectedCharacterID and may replace dsCharacterIndividual through the ref
                // argument; the mesh ID and height are not used here.
                BaseExplorerOperation.FindSelectedCharacterIDAndMeshID(this.dsCharacterList,
                    ref this.dsCharacterIndividual, selectedNode,
                    out this.selectedCharacterID, out selectedMeshID, out selectedHeight);

                // just re-populate the animation list if we have selected a new character
                if (this.selectedCharacterID != currAnimationSelectedCharacterID)
                {
                    // Builds the animation tree from the character's individual data set;
                    // AddAnimationSet later reads type, group and name back from this tree's node
                    // texts.
                    BaseExplorerOperation.PopulateAnimationList(this.treeViewAnimationList,
                        this.dsCharacterList, this.dsEngage, this.dsCharacterIndividual,
                        null, null, null);
                }
            }
        }

        /// <summary>
        /// Emulates a double click on an animation node. The first left click on a node at the
        /// third level records the node and time; a second click on the same node within
        /// BaseAppForm.MouseBtnDoubleClickInterval milliseconds runs the select handler. Clicks on
        /// higher-level nodes are ignored, so they neither trigger nor reset the timer.
        /// </summary>
        private void treeViewAnimationList_MouseDown(object sender, MouseEventArgs e)
        {
            if (this.treeViewAnimationList.Nodes != null)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    TreeNode tNode = ((TreeView)sender).GetNodeAt(e.X, e.Y);
                    if (tNode != null && tNode != null && tNode.Parent != null && tNode.Parent.Parent != null)
                    {
                        if (tNode == this.selectedAnimationNodeSave) // the node selected last time
                        {
                            if ((DateTime.Now - this.selectedAnimationNodeSelectTimeSave).TotalMilliseconds < BaseAppForm.MouseBtnDoubleClickInterval)
                            {
                                // then it has been selected recently, so double-click
                                this.btnSelect_Click(null, null);
                            }
                        }
                        // The time is refreshed on every qualifying click, so a third quick click
                        // counts as another double click.
                        this.selectedAnimationNodeSave = tNode;
                        this.selectedAnimationNodeSelectTimeSave = DateTime.Now;
                    }
                }
            }
        }

        // Select animation command event handler
        private void btnSelect_Click(object sender, System.EventArgs e)
        {
            // No character chosen; without this check sets would be created under ID -1.
            if (this.selectedCharacterID < 0)
            {
                return;
            }

            if (treeViewAnimationList.SelectedNode != null)
            {
                // Depth decides what is added: a third-level node is one animation, a second-level
                // node adds its children, and a top-level node adds all grandchildren.
                TreeNode selectedNode = treeViewAnimationList.SelectedNode;

                // if it is a single animation, add that.
                if (selectedNode.Parent != null && selectedNode.Parent.Parent != null)
                {
                    AddAnimationSet(selectedNode);
                    // Moves the selection to the next sibling so repeated clicks add consecutive
                    // animations; after the last sibling NextNode is null and the selection is
                    // cleared.
                    treeViewAnimationList.SelectedNode = this.FindNextNodeToSelect(selectedNode);
                }
                else
                {
                    // otherwise a category or type, so select all the children underneath
                    if (selectedNode.Parent != null)
                    {
                        // it's a type, so select all the children
                        foreach (TreeNode nextNode in selectedNode.Nodes)
                        {
                            AddAnimationSet(nextNode);
                        }
                    }
                    else
                    {
                        // it's a category so select all the children deep.

                        foreach (TreeNode nextNode1 in selectedNode.Nodes)
                        {
                            foreach (TreeNode nextNode2 in nextNode1.Nodes)
                            {
                                AddAnimationSet(nextNode2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an AnimationSet from an animation node whose grandparent text is the type name
        /// and whose parent text is the group name. It skips the node if the current character
        /// already has a set with the same type, group and original name. It also skips it if no
        /// mesh row or no matching action row is found. The export name is derived from the
        /// original name and made unique against the names already in the list.
        /// </summary>
        private void AddAnimationSet(TreeNode aniNode)
        {
            string typeName = aniNode.Parent.Parent.Text;
            string groupName = aniNode.Parent.Text;
            string originalName = aniNode.Text;

            // see if it's already in the list
            bool alreadyInList = false;
            // Duplicates are judged on the source animation, not the editable export name, so a
            // renamed set still blocks adding its source again.
            foreach (ModelFormatConverter.AnimationSampler.AnimationSet existingAnimationSet in this.animationSets)
            {
                if (existingAnimationSet.characterID == this.selectedCharacterID
                    && existingAnimationSet.typeName == typeName
                    && existingAnimationSet.groupName == groupName
                    && existingAnimationSet.originalName == originalName)
                {
                    alreadyInList = true;
                    break;
                }
            }
            if (!alreadyInList)
            {
                if (this.dsCharacterIndividual != null)
                {
                    int characterMeshID = -1;

                    // No break, so the ID of the last mesh row is used; an empty table leaves -1
                    // and the animation is not added.
                    foreach (System.Data.DataRow dr in dsCharacterIndividual.Tables["CharacterMeshTable"].Rows)
                    {
                        characterMeshID = (int)dr["ID"];
                    }

                    int actionID = -1;
                    foreach (DataRow dr in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
                    {
                        if ((string)dr["TypeName"] == typeName
                            && (string)dr["GroupName"] == groupName
                            && (string)dr["Name"] == originalName)
                        {
                            actionID = (int)dr["ID"];
                            break;
                        }
                    }

                    if (characterMeshID != -1 && actionID != -1)
                    {
                        string name = originalName;
                        // Names that are empty or start with a digit get a prefix, for example
                        // "2Walk" becomes "L_2Walk" and an empty name becomes "L_".
                        if (name == null || name == String.Empty || Char.IsDigit(name[0]))
                        {
                            name = "L_" + name;
                        }
                        ArrayList usedNames = new ArrayList();
                        foreach (ModelFormatConverter.AnimationSampler.AnimationSet existingAnimationSet in this.animationSets)
                        {
                            usedNames.Add(existingAnimationSet.name);
                        }
                        // The current export names are passed in so the new name is made unique
                        // against them; the result is stored as the set's editable name.
                        name = My3DUtil.GetUniqueNoWhiteSpaceName(name, usedNames);

                        ModelFormatConverter.AnimationSampler.AnimationSet aniSet = new ModelFormatConverter.AnimationSampler.AnimationSet(
                            this.selectedCharacterID, characterMeshID, actionID,
                            typeName, groupName, originalName, name);

                        this.AddAnimationSet(aniSet);
                    }
                }
            }
        }

        /// <summary>
        /// Copies MaxTimeScaleReading and any stored KeysPerScale and DynamicPosition from the
        /// matching ActionTable row into the set. Null cells leave the set's own defaults in place.
        /// It then appends the set and its list row together to keep the two collections aligned.
        /// It reads dsCharacterIndividual, so that data set must belong to the set's character and
        /// be non-null.
        /// </summary>
        private void AddAnimationSet(ModelFormatConverter.AnimationSampler.AnimationSet aniSet)
        {
            foreach (System.Data.DataRow dr in dsCharacterIndividual.Tables["ActionTable"].Rows)
            {
                if ((string)dr["TypeName"] == aniSet.typeName && (string)dr["GroupName"] == aniSet.groupName
                    && (string)dr["Name"] == aniSet.originalName)
                {
                    // Cast without a null check, so every matching row needs a MaxTimeScaleReading
                    // value.
                    aniSet.maxScaleReading = (int)dr["MaxTimeScaleReading"];
                    // The loop has no break, so if several rows match, the last one's values win.
                    if (dr["KeysPerScale"] != System.DBNull.Value)
                    {
                        aniSet.keysPerScale = (int)dr["KeysPerScale"];
                    }
                    if (dr["DynamicPosition"] != System.DBNull.Value)
                    {
                        if ((bool)dr["DynamicPosition"])
                        {
                            aniSet.positionType = ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic;
                        }
                        else
                        {
                            aniSet.positionType = ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static;
                        }
                    }
                }
            }

            // Appended to both collections at the end, so the new set and its row share the same
            // index.
            this.animationSets.Add(aniSet);


            ListViewItem item = this.CreateListViewItem(aniSet);
            this.listView1.Items.Add(item);
        }

        private TreeNode FindNextNodeToSelect(TreeNode node)
        {
            return node.NextNode;
        }

        /// <summary>
        /// Keeps a selection made by code visible, such as the next node chosen after adding an
        /// animation.
        /// </summary>
        private void treeViewAnimationList_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node != null)
            {
                e.Node.EnsureVisible();
            }
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Reuses the mouse-up logic to load the first selected set into the spinner and
            // combos, including when the selection changes by keyboard; the arguments are not
            // read.
            this.listView1_MouseUp(null, null);
        }

        /// <summary>
        /// Validates a label edit on listView1 and, if it passes, stores the trimmed text as the
        /// set's export name. Edits are cancelled when the text is over 100 characters, null
        /// because the edit ended without a change, already used by any set, blank after trimming,
        /// or containing characters AnimationStorer rejects. Entering the same name again counts as
        /// repeated and is cancelled, which leaves it unchanged.
        /// </summary>
        private void listView1_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if (e.Label != null && e.Label.Length > 100)
            {
                e.CancelEdit = true;
                return;
            }
            if (e.Label == null || this.IsNameRepeated(e.Label.Trim()) || e.Label.Trim() == String.Empty)
            {
                e.CancelEdit = true;
                return;
            }
            if (AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(e.Label, true))
            {
                // The scene is refreshed before cancelling only in the invalid-character case.
                this.RefreshScene();
                e.CancelEdit = true;
                return;
            }

            // The edited item's index selects the set, relying on the list view and animationSets
            // sharing indices.
            ModelFormatConverter.AnimationSampler.AnimationSet editedSet = this.animationSets[e.Item] as ModelFormatConverter.AnimationSampler.AnimationSet;
            editedSet.name = e.Label.Trim();
        }

        /// <summary>
        /// Trims before comparing, so " Walk " clashes with an existing "Walk"; the comparison is
        /// case-sensitive.
        /// </summary>
        private bool IsNameRepeated(string newName)
        {
            newName = newName.Trim();
            foreach (ModelFormatConverter.AnimationSampler.AnimationSet animationSet in this.animationSets)
            {
                if (animationSet.name == newName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads only the first selected set into the controls. Because the spinner and position
        /// combo act only when focused, these assignments change the display without writing to any
        /// set.
        /// </summary>
        private void listView1_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                int index = this.listView1.SelectedIndices[0];
                // Guards against a list view that holds more rows than animationSets.
                if (index > -1 && index < this.animationSets.Count)
                {

                    ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;
                    // The spinner allows 1 to 10, so a stored keysPerScale outside that range
                    // would throw here.
                    this.nudKeysPerScale.Value = set.keysPerScale;
                    if (set.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static)
                    {
                        // Combo index 0 is Object, shown for Static, and index 1 is World, shown
                        // for Dynamic, matching the order CreateListViewItem uses.
                        this.cmbxPositionControlType.SelectedIndex = 0;
                    }
                    else
                    {
                        this.cmbxPositionControlType.SelectedIndex = 1;
                    }
                    this.cmbxPlayBackType.SelectedIndex = set.playbackTypeIndex;
                }
            }
        }

        private void cmbxPositionControlType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Acts only while the user is using the combo, and only for index 0 or 1, the two
            // entries it holds.
            if (this.cmbxPositionControlType.ContainsFocus 
                && this.cmbxPositionControlType.SelectedIndex > -1 && this.cmbxPositionControlType.SelectedIndex < 2)
            {
                if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
                {
                    for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                    {
                        int index = this.listView1.SelectedIndices[i];
                        ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;
                        if (this.cmbxPositionControlType.SelectedIndex == 0)
                        {
                            set.positionType = ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static;
                        }
                        else
                        {
                            set.positionType = ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic;
                        }

                        ListViewItem item = this.listView1.Items[index];
                        // Sub-item 4 is the Sampling Space column created in CreateListViewItem.
                        item.SubItems[4].Text = (string)this.cmbxPositionControlType.Items[this.cmbxPositionControlType.SelectedIndex];
                    }
                }
            }
        }

        private void cmbxPlayBackType_SelectedIndexChanged(object sender, System.EventArgs e)
        {
        }

        private void nudKeysPerScale_GotFocus(object sender, EventArgs e)
        {
            this.keysPerScaleSave = this.nudKeysPerScale.Value;
        }

        private void nudKeysPerScale_LostFocus(object sender, EventArgs e)
        {
            // Focus may move to the spinner's own edit box; only when it truly leaves is the value
            // compared.
            if (!this.nudKeysPerScale.ContainsFocus)
            {
                // Catches a typed value that changed while ValueChanged did not apply it, and
                // skips the work when nothing changed since focus was gained.
                if (this.nudKeysPerScale.Value != this.keysPerScaleSave)
                {
                    this.SetKeysPerSecondFromControl();
                }
            }
        }

        private void nudKeysPerScale_ValueChanged(object sender, EventArgs e)
        {
            // Only changes made by the user count, so values set by the row-selection code are not
            // copied back into the sets.
            if (this.nudKeysPerScale.Focused)
            {
                this.SetKeysPerSecondFromControl();
            }
        }

        /// <summary>
        /// Applies the spinner value to every selected set and refreshes its Keys/Scale and Num
        /// Keys cells.
        /// </summary>
        private void SetKeysPerSecondFromControl()
        {
            int keysPerScale = (int)this.nudKeysPerScale.Value;

            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;
                    set.keysPerScale = keysPerScale;

                    ListViewItem item = this.listView1.Items[index];
                    item.SubItems[2].Text = set.keysPerScale.ToString();
                    // Num Keys is keys per scale times the maximum scale reading plus one, for
                    // example 3 × 10 + 1 = 31; the same formula is used in CreateListViewItem.
                    int maxNumScales = set.keysPerScale * set.maxScaleReading + 1;
                    item.SubItems[3].Text = maxNumScales.ToString(); 
                }
            }
        }

        private void btnMoveDownOne_Click(object sender, EventArgs e)
        {
            // Moving is allowed only with exactly one row selected.
            if (this.listView1.SelectedItems != null && this.listView1.SelectedItems.Count == 1)
            {
                int index = this.listView1.SelectedItems[0].Index;

                // The last row cannot move down; the set and its row are moved together so indices
                // stay aligned.
                if (index < this.animationSets.Count - 1)
                {
                    ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;
                    this.animationSets.RemoveAt(index);
                    this.animationSets.Insert(index + 1, set);

                    ListViewItem item = this.listView1.Items[index];
                    this.listView1.Items.RemoveAt(index);
                    // Reinserting the same ListViewItem keeps its sub-items.
                    this.listView1.Items.Insert(index + 1, item);
                }
            }
        }

        private void btnMoveUpOne_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedItems != null && this.listView1.SelectedItems.Count == 1)
            {
                int index = this.listView1.SelectedItems[0].Index;

                // The first row cannot move up.
                if (index > 0)
                {
                    ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;
                    this.animationSets.RemoveAt(index);
                    this.animationSets.Insert(index - 1, set);

                    ListViewItem item = this.listView1.Items[index];
                    this.listView1.Items.RemoveAt(index);
                    this.listView1.Items.Insert(index - 1, item);
                }
            }
        }

        /// <summary>
        /// Removes every selected set and row, then selects a nearby row. Items are collected first
        /// because removing while reading SelectedIndices would shift the indices being read.
        /// Removal is by reference, so the order of removal does not matter.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                int maxIndex = -1;
                ArrayList sToRemove = new ArrayList();
                ArrayList iToRemove = new ArrayList();
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;

                    ListViewItem item = this.listView1.Items[index];


                    sToRemove.Add(set);
                    iToRemove.Add(item);
                    if (index > maxIndex)
                    {
                        maxIndex = index;
                    }
                }
                foreach (object o in sToRemove)
                {
                    this.animationSets.Remove(o);
                }
                foreach (ListViewItem item in iToRemove)
                {
                    this.listView1.Items.Remove(item);
                }
                // maxIndex is the highest deleted position, which now holds the next surviving
                // row. With rows 0–4, deleting 1 selects the old row 2. Deleting 1 and 3 leaves
                // three rows, so index 3 is out of range and row 0 is selected.
                if (maxIndex > -1 && maxIndex < this.listView1.Items.Count)
                {
                    this.listView1.Items[maxIndex].Selected = true;
                }
                else if (this.listView1.Items.Count > 0)
                {
                    this.listView1.Items[0].Selected = true;
                }
            }
        }

        private void btnRename_Click(object sender, EventArgs e)
        {
            // Starts an in-place edit of the first selected row; listView1_AfterLabelEdit then
            // validates the result.
            if (this.listView1.SelectedItems.Count > 0)
            {
                this.listView1.SelectedItems[0].BeginEdit();
            }
        }

        private void btnPreview_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                int index = this.listView1.SelectedIndices[0];

                ModelFormatConverter.AnimationSampler.AnimationSet set = this.animationSets[index] as ModelFormatConverter.AnimationSampler.AnimationSet;

                // Opens a modal preview of the set's source animation, using a freshly loaded data
                // set for that set's character rather than the one in use.
                AnimationPreviewForm apf = new AnimationPreviewForm(this.dsCharacterList, this.dsEngage,
                    AnimationStorer.GetCharacterIndividualDataSet(set.characterID), 
                    set.typeName, set.groupName, set.originalName, set.characterID);
                apf.ShowDialog();
            }
        }

        #region Helper functions

        /// <summary>
        /// Builds a row whose columns follow the headers: export name, original name, keys per
        /// scale, key count and sampling space. Sub-items 2, 3 and 4 are updated in place by the
        /// spinner and combo handlers.
        /// </summary>
        private ListViewItem CreateListViewItem(ModelFormatConverter.AnimationSampler.AnimationSet aniSet)
        {
            ListViewItem item = new ListViewItem(aniSet.name);
            item.SubItems.Add(aniSet.originalName);
            item.SubItems.Add(aniSet.keysPerScale.ToString());
            int numKeys = aniSet.keysPerScale * aniSet.maxScaleReading + 1;
            item.SubItems.Add(numKeys.ToString());
            if (aniSet.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static)
            {
                // The column shows the combo's own text, Object for Static and World otherwise, so
                // the column and combo always read the same.
                item.SubItems.Add((string)this.cmbxPositionControlType.Items[0]);
            }
            else
            {
                item.SubItems.Add((string)this.cmbxPositionControlType.Items[1]);
            }

            return item;
        }

        #endregion
    }
}
