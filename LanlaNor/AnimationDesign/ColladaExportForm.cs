/*
 * A Windows Forms dialog that gathers Collada export settings and an ordered list of animations to
 * export, choosing each animation from a character tree. Selecting a character node loads that
 * character's animations into a second tree. Clicks or the select button turn those animations
 * into AnimationSet entries, which the form keeps in animationSets with a matching row in
 * listView1. Per-animation keys-per-scale and sampling-space edits write straight into the
 * selected entries. On Export, the option values are stored in the static custInfo, keys-per-scale
 * and position choices are written back to each character's stored action rows, and then the
 * overridable Export step runs.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using static LanlaNor.AnimationDesign.ModelFormatConverter.AnimationSampler;
using Microsoft.DirectX;
using System.Data;
using Microsoft.DirectX.Direct3D;
using System.ComponentModel;


namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Summary description for ColladaExportForm.
    /// </summary>
    public class ColladaExportForm : FrontOperationForm
    {
        /// <summary>
        /// Holds the dialog's option choices so they outlive one form instance. Index fields are
        /// positions in the matching combo boxes, for example upAxisIndex 1 is "Y_UP" and
        /// meterNameIndex 1 is "meter".
        /// </summary>
        public class CustInfo
        {
            /// <summary>
            /// The default 1 selects "Y_UP" among X_UP, Y_UP and Z_UP.
            /// </summary>
            public int upAxisIndex = 1;
            public int meterNameIndex = 1;
            /// <summary>
            /// Kept as the raw text box string, not parsed, so whatever the text box held is
            /// restored as typed.
            /// </summary>
            public string meterValue = "100";
            /// <summary>
            /// True maps to face format index 0 ("polylist") and false to index 1 ("triangles").
            /// </summary>
            public bool polylist = true;
            public int animationScalingStyleIndex = 0;
            public bool exportTexture = true;
            public bool flipV = true;
            public int rotationStyleIndex = 0;
        }

        private Button btnOK;
        private GroupBox groupBox2;
        protected ComboBox cmbxUpAxis;
        private Label label1;
        protected TextBox txtMeter;
        protected ComboBox cmbxMeter;
        private Label label4;
        protected CheckBox cbxExportTexture;
        protected CheckBox cbxExportVertexColor;
        protected CheckBox cbxExportGroupingInfo;
        private Button btnPreview;
        /// <summary>
        /// Static, so it is shared by every ColladaExportForm and carries the last saved options
        /// into the next dialog opened in the same process. It stays null until the first Load
        /// creates the defaults.
        /// </summary>
        public static CustInfo custInfo;
        private Button btnMoveDownOne;
        private Button btnMoveUpOne;
        private Button btnDelete;
        private Button btnRename;
        private ListView listView1;
        private ColumnHeader chdrAnimationSetName;
        private ColumnHeader chdrKeysScale;
        private ColumnHeader chdrMaxKeys;
        private ColumnHeader chdrOriginalName;
        private Label label2;
        private Label label5;
        private System.Windows.Forms.Button btnSelect;
        private TreeView treeViewAnimationList;
        private System.ComponentModel.IContainer components;

        
        /// <summary>
        /// This node and the time below form a hand-made double-click test on the animation tree,
        /// compared against the next left mouse-down.
        /// </summary>
        private TreeNode selectedAnimationNodeSave = null;
        private DateTime selectedAnimationNodeSelectTimeSave = DateTime.MinValue;


        /// <summary>
        /// These names are passed to the character tree population as filters. genericName and
        /// meshName are never assigned in this class and stay null.
        /// </summary>
        private string studioName = null;
        private string projectName = null;
        private string groupName = null;
        private string genericName = null;
        private string meshName = null;
        
        
        private DataSet dsCharacterList = null;
        private DataSet dsEngage = null;
        /// <summary>
        /// Dataset of the currently selected character, filled by ref through the
        /// BaseExplorerOperation helpers. AddAnimationSet reads its mesh and action tables, so it
        /// has to belong to selectedCharacterID whenever an animation is added.
        /// </summary>
        private DataSet dsCharacterIndividual = null;
        /// <summary>
        /// Passed by ref to the tree population helper, which decides its value.
        /// </summary>
        private TreeNode characterNodeOfcurrentCharacterDataSet = null;
        /// <summary>
        /// -1 means no character is selected. btnSelect_Click refuses to add anything in that
        /// state.
        /// </summary>
        private int selectedCharacterID = -1;
        
        /// <summary>
        /// Holds AnimationSet objects in the same order as listView1.Items, so index i in one
        /// always matches index i in the other. Every add, move and delete changes both lists
        /// together, and the list view handlers index this list with list view indices.
        /// </summary>
        protected ArrayList animationSets = new ArrayList();
        private Label label3;
        public TreeView treeViewCharacter;
        private ImageList imageListAnimationList;
        private Label label12;
        private ComboBox cmbxPositionControlType;
        private Label label11;
        private ColumnHeader columnHeader1;
        private Label label6;
        protected ComboBox cmbxAnimationScaling;
        private NumericUpDown nudKeysPerScale;
        private GroupBox groupBox1;
        protected CheckBox cbxFlipV;
        protected ComboBox cmbxFaceFormat;
        protected ComboBox cmbxRotationFormat;
        private Label label7;
        private Label label8;
        

        /// <summary>
        /// The three names are stored for filtering the character tree. Data loading waits until
        /// Load, while the event wiring and default values happen here.
        /// </summary>
        public ColladaExportForm(string studioName,
                                string projectName,
                                string groupName,
                                BaseGraphicWindow graphicWindow,
                                FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Only these three filter names come from the caller.
            this.studioName = studioName;
            this.projectName = projectName;
            this.groupName = groupName;

            #region treeview and select button
            //
            // These Event Handlers could NOT be set in the Designer, so I set them here
            //
            treeViewCharacter.AfterSelect += new TreeViewEventHandler(treeViewCharacter_AfterSelect);
            // Wired after InitializeComponent, because the controls must exist before handlers can
            // be attached.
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

            // The focus handlers below and the Focused/ContainsFocus tests in the change handlers
            // together keep programmatic value changes from being written into the selected
            // animation sets.
            this.nudKeysPerScale.ValueChanged += new EventHandler(nudKeysPerScale_ValueChanged);
            this.cmbxPositionControlType.SelectedIndexChanged += new EventHandler(cmbxPositionControlType_SelectedIndexChanged);
            this.nudKeysPerScale.GotFocus += new EventHandler(nudKeysPerScale_GotFocus);
            this.nudKeysPerScale.LostFocus += new EventHandler(nudKeysPerScale_LostFocus);

            // default sampling method
            this.cmbxPositionControlType.SelectedIndex = 0;
            // default keys per scale
            this.nudKeysPerScale.Value = 3;
            // Uses an image list inherited from the base form, since it is not declared in this
            // class.
            this.treeViewCharacter.ImageList = this.imageListCharacterList;
            #endregion

            
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, never from a finalizer,
            // and then lets the base form release its own resources.
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager( typeof( ColladaExportForm ) );
            this.btnOK = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.cmbxRotationFormat = new System.Windows.Forms.ComboBox();
            this.cmbxFaceFormat = new System.Windows.Forms.ComboBox();
            this.cbxFlipV = new System.Windows.Forms.CheckBox();
            this.cbxExportGroupingInfo = new System.Windows.Forms.CheckBox();
            this.cbxExportVertexColor = new System.Windows.Forms.CheckBox();
            this.cbxExportTexture = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbxMeter = new System.Windows.Forms.ComboBox();
            this.txtMeter = new System.Windows.Forms.TextBox();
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
            this.imageListAnimationList = new System.Windows.Forms.ImageList( this.components );
            this.label3 = new System.Windows.Forms.Label();
            this.treeViewCharacter = new System.Windows.Forms.TreeView();
            this.label12 = new System.Windows.Forms.Label();
            this.cmbxPositionControlType = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.nudKeysPerScale = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.cmbxAnimationScaling = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudKeysPerScale)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point( 824, 48 );
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size( 72, 48 );
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "Export";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add( this.label8 );
            this.groupBox2.Controls.Add( this.label7 );
            this.groupBox2.Controls.Add( this.cmbxRotationFormat );
            this.groupBox2.Controls.Add( this.cmbxFaceFormat );
            this.groupBox2.Controls.Add( this.cbxFlipV );
            this.groupBox2.Controls.Add( this.cbxExportGroupingInfo );
            this.groupBox2.Controls.Add( this.cbxExportVertexColor );
            this.groupBox2.Controls.Add( this.cbxExportTexture );
            this.groupBox2.Controls.Add( this.label4 );
            this.groupBox2.Controls.Add( this.cmbxMeter );
            this.groupBox2.Controls.Add( this.txtMeter );
            this.groupBox2.Controls.Add( this.label1 );
            this.groupBox2.Controls.Add( this.cmbxUpAxis );
            this.groupBox2.Location = new System.Drawing.Point( 8, 8 );
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size( 704, 128 );
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Options";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point( 24, 88 );
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size( 100, 16 );
            this.label8.TabIndex = 14;
            this.label8.Text = "Face output format";
            this.label8.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(24, 56);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(120, 16);
            this.label7.TabIndex = 13;
            this.label7.Text = "Rotation output format";
            this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbxRotationFormat
            // 
            this.cmbxRotationFormat.Items.AddRange(new object[] {
            "Rotation ZYX",
            "Rotation XYZ",
            "Rotation Axis"});
            this.cmbxRotationFormat.Location = new System.Drawing.Point(144, 56);
            this.cmbxRotationFormat.Name = "cmbxRotationFormat";
            this.cmbxRotationFormat.Size = new System.Drawing.Size(121, 21);
            this.cmbxRotationFormat.TabIndex = 12;
            // 
            // cmbxFaceFormat
            // 
            this.cmbxFaceFormat.Items.AddRange(new object[] {
            "polylist",
            "triangles"});
            this.cmbxFaceFormat.Location = new System.Drawing.Point(144, 88);
            this.cmbxFaceFormat.Name = "cmbxFaceFormat";
            this.cmbxFaceFormat.Size = new System.Drawing.Size(121, 21);
            this.cmbxFaceFormat.TabIndex = 11;
            // 
            // cbxFlipV
            // 
            this.cbxFlipV.Checked = true;
            this.cbxFlipV.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxFlipV.Location = new System.Drawing.Point(488, 64);
            this.cbxFlipV.Name = "cbxFlipV";
            this.cbxFlipV.Size = new System.Drawing.Size( 128, 16 );
            this.cbxFlipV.TabIndex = 10;
            this.cbxFlipV.Text = "Flip Texcoord V";
            // 
            // cbxExportGroupingInfo
            // 
            this.cbxExportGroupingInfo.Location = new System.Drawing.Point( 488, 88 );
            this.cbxExportGroupingInfo.Name = "cbxExportGroupingInfo";
            this.cbxExportGroupingInfo.Size = new System.Drawing.Size(160, 32);
            this.cbxExportGroupingInfo.TabIndex = 8;
            this.cbxExportGroupingInfo.Text = "Export Polygon Grouping and Smooth Group info";
            // 
            // cbxExportVertexColor
            // 
            this.cbxExportVertexColor.Location = new System.Drawing.Point( 328, 96 );
            this.cbxExportVertexColor.Name = "cbxExportVertexColor";
            this.cbxExportVertexColor.Size = new System.Drawing.Size( 128, 16 );
            this.cbxExportVertexColor.TabIndex = 7;
            this.cbxExportVertexColor.Text = "Export Vertex Color";
            // 
            // cbxExportTexture
            // 
            this.cbxExportTexture.Checked = true;
            this.cbxExportTexture.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxExportTexture.Location = new System.Drawing.Point( 328, 64 );
            this.cbxExportTexture.Name = "cbxExportTexture";
            this.cbxExportTexture.Size = new System.Drawing.Size( 128, 16 );
            this.cbxExportTexture.TabIndex = 6;
            this.cbxExportTexture.Text = "Export Texture";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point( 392, 26 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 40, 16 );
            this.label4.TabIndex = 5;
            this.label4.Text = "as one";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmbxMeter
            // 
            this.cmbxMeter.Items.AddRange(new object[] {
            "centimeter",
            "meter",
            "inch",
            "foot"});
            this.cmbxMeter.Location = new System.Drawing.Point( 440, 24 );
            this.cmbxMeter.Name = "cmbxMeter";
            this.cmbxMeter.Size = new System.Drawing.Size( 88, 21 );
            this.cmbxMeter.TabIndex = 4;
            // 
            // txtMeter
            // 
            this.txtMeter.Location = new System.Drawing.Point( 328, 24 );
            this.txtMeter.Name = "txtMeter";
            this.txtMeter.Size = new System.Drawing.Size( 64, 20 );
            this.txtMeter.TabIndex = 3;
            this.txtMeter.Text = "100";
            this.txtMeter.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMeter_KeyPress);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point( 24, 24 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 104, 16 );
            this.label1.TabIndex = 2;
            this.label1.Text = "Coordinate  System";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // cmbxUpAxis
            // 
            this.cmbxUpAxis.Items.AddRange(new object[] {
            "X_UP",
            "Y_UP",
            "Z_UP"});
            this.cmbxUpAxis.Location = new System.Drawing.Point( 144, 24 );
            this.cmbxUpAxis.Name = "cmbxUpAxis";
            this.cmbxUpAxis.Size = new System.Drawing.Size( 120, 21 );
            this.cmbxUpAxis.TabIndex = 1;
            // 
            // btnPreview
            // 
            this.btnPreview.Location = new System.Drawing.Point( 624, 16 );
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.TabIndex = 63;
            this.btnPreview.Text = "Preview";
            // 
            // btnMoveDownOne
            // 
            this.btnMoveDownOne.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.btnMoveDownOne.Image = ((System.Drawing.Image)(resources.GetObject( "btnMoveDownOne.Image" )));
            this.btnMoveDownOne.Location = new System.Drawing.Point( 968, 352 );
            this.btnMoveDownOne.Name = "btnMoveDownOne";
            this.btnMoveDownOne.Size = new System.Drawing.Size( 24, 16 );
            this.btnMoveDownOne.TabIndex = 61;
            // 
            // btnMoveUpOne
            // 
            this.btnMoveUpOne.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.btnMoveUpOne.Image = ((System.Drawing.Image)(resources.GetObject( "btnMoveUpOne.Image" )));
            this.btnMoveUpOne.Location = new System.Drawing.Point( 968, 336 );
            this.btnMoveUpOne.Name = "btnMoveUpOne";
            this.btnMoveUpOne.Size = new System.Drawing.Size( 24, 16 );
            this.btnMoveUpOne.TabIndex = 60;
            // 
            // btnDelete
            // 
            this.btnDelete.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.btnDelete.Location = new System.Drawing.Point( 568, 336 );
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size( 65, 23 );
            this.btnDelete.TabIndex = 53;
            this.btnDelete.Text = "Remove";
            // 
            // btnRename
            // 
            this.btnRename.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.btnRename.Location = new System.Drawing.Point( 492, 336 );
            this.btnRename.Name = "btnRename";
            this.btnRename.Size = new System.Drawing.Size( 68, 23 );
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
            this.listView1.Location = new System.Drawing.Point( 488, 48 );
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size( 504, 280 );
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
            this.label2.Location = new System.Drawing.Point( 496, 24 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 128, 16 );
            this.label2.TabIndex = 50;
            this.label2.Text = "Animations to export";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point( 240, 24 );
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size( 88, 16 );
            this.label5.TabIndex = 49;
            this.label5.Text = "Animations";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnSelect
            // 
            this.btnSelect.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ) );
            this.btnSelect.Image = ((System.Drawing.Image)(resources.GetObject( "btnSelect.Image" )));
            this.btnSelect.Location = new System.Drawing.Point( 456, 120 );
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size( 25, 23 );
            this.btnSelect.TabIndex = 48;
            // 
            // treeViewAnimationList
            // 
            this.treeViewAnimationList.AllowDrop = true;
            this.treeViewAnimationList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.treeViewAnimationList.HideSelection = false;
            this.treeViewAnimationList.ImageList = this.imageListAnimationList;
            this.treeViewAnimationList.Location = new System.Drawing.Point( 232, 48 );
            this.treeViewAnimationList.Name = "treeViewAnimationList";
            this.treeViewAnimationList.Size = new System.Drawing.Size( 216, 328 );
            this.treeViewAnimationList.TabIndex = 47;
            // 
            // imageListAnimationList
            // 
            this.imageListAnimationList.ImageSize = new System.Drawing.Size( 16, 16 );
            this.imageListAnimationList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject( "imageListAnimationList.ImageStream" )));
            this.imageListAnimationList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point( 16, 24 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 160, 16 );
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
            this.treeViewCharacter.Location = new System.Drawing.Point( 8, 48 );
            this.treeViewCharacter.Name = "treeViewCharacter";
            this.treeViewCharacter.SelectedImageIndex = -1;
            this.treeViewCharacter.Size = new System.Drawing.Size( 216, 328 );
            this.treeViewCharacter.TabIndex = 66;
            // 
            // label12
            // 
            this.label12.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.label12.Location = new System.Drawing.Point( 880, 360 );
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size( 88, 14 );
            this.label12.TabIndex = 68;
            this.label12.Text = "Sampling Space";
            // 
            // cmbxPositionControlType
            // 
            this.cmbxPositionControlType.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.cmbxPositionControlType.BackColor = System.Drawing.Color.WhiteSmoke;
            this.cmbxPositionControlType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxPositionControlType.Items.AddRange(new object[] {
            "Object",
            "World"});
            this.cmbxPositionControlType.Location = new System.Drawing.Point( 880, 336 );
            this.cmbxPositionControlType.Name = "cmbxPositionControlType";
            this.cmbxPositionControlType.Size = new System.Drawing.Size( 88, 21 );
            this.cmbxPositionControlType.TabIndex = 67;
            // 
            // label11
            // 
            this.label11.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.label11.Location = new System.Drawing.Point( 753, 360 );
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size( 82, 14 );
            this.label11.TabIndex = 70;
            this.label11.Text = "Keys/Scale";
            // 
            // nudKeysPerScale
            // 
            this.nudKeysPerScale.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom));
            this.nudKeysPerScale.BackColor = System.Drawing.Color.WhiteSmoke;
            this.nudKeysPerScale.Location = new System.Drawing.Point( 752, 336 );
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
            this.nudKeysPerScale.Size = new System.Drawing.Size( 69, 20 );
            this.nudKeysPerScale.TabIndex = 69;
            this.nudKeysPerScale.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point( 728, 20 );
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size( 128, 14 );
            this.label6.TabIndex = 72;
            this.label6.Text = "Animation Scaling Style";
            this.label6.TextAlign = ContentAlignment.MiddleRight;

            // 
            // cmbxAnimationScaling
            // 
            this.cmbxAnimationScaling.BackColor = System.Drawing.Color.WhiteSmoke;
            this.cmbxAnimationScaling.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxAnimationScaling.Items.AddRange(new object[] {
            "Traditional",
            "Independent"});
            this.cmbxAnimationScaling.Location = new System.Drawing.Point( 864, 16 );
            this.cmbxAnimationScaling.Name = "cmbxAnimationScaling";
            this.cmbxAnimationScaling.Size = new System.Drawing.Size( 87, 21 );
            this.cmbxAnimationScaling.TabIndex = 71;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add( this.label12 );
            this.groupBox1.Controls.Add( this.cmbxPositionControlType );
            this.groupBox1.Controls.Add( this.label11 );
            this.groupBox1.Controls.Add( this.btnDelete );
            this.groupBox1.Controls.Add( this.nudKeysPerScale );
            this.groupBox1.Controls.Add( this.label6 );
            this.groupBox1.Controls.Add( this.cmbxAnimationScaling );
            this.groupBox1.Controls.Add( this.label2 );
            this.groupBox1.Controls.Add( this.label5 );
            this.groupBox1.Controls.Add( this.btnPreview );
            this.groupBox1.Controls.Add( this.btnSelect );
            this.groupBox1.Controls.Add( this.treeViewAnimationList );
            this.groupBox1.Controls.Add( this.btnMoveDownOne );
            this.groupBox1.Controls.Add( this.btnMoveUpOne );
            this.groupBox1.Controls.Add( this.btnRename );
            this.groupBox1.Controls.Add( this.listView1 );
            this.groupBox1.Controls.Add( this.label3 );
            this.groupBox1.Controls.Add( this.treeViewCharacter );
            this.groupBox1.Location = new System.Drawing.Point( 8, 144 );
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size( 1000, 384 );
            this.groupBox1.TabIndex = 73;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Animations To Export";
            // 
            // ColladaExportForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size( 5, 13 );
            this.ClientSize = new System.Drawing.Size( 1016, 534 );
            this.Controls.Add( this.groupBox1 );
            this.Controls.Add( this.groupBox2 );
            this.Controls.Add( this.btnOK );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject( "$this.Icon" )));
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size( 408, 496 );
            this.Name = "ColladaExportForm";
            this.Text = "Export To Collada 1.4.1";
            this.TopMost = false;
            this.Load += new System.EventHandler( this.ColladaExportForm_Load );
            this.groupBox2.ResumeLayout( false );
            ((System.ComponentModel.ISupportInitialize)(this.nudKeysPerScale)).EndInit();
            this.groupBox1.ResumeLayout( false );
            this.ResumeLayout( false );

        }
        #endregion
        #region FrontOperationForm abstract interface implementation



        /// <summary>
        /// Required by the base form. Entering this form needs no extra work.
        /// </summary>
        protected override void FrontOperationForm_Enter( object sender, EventArgs e )
        {
        }

        #endregion

        #region OK and On Closing handling
        /// <summary>
        /// The export button handler. The order matters: options and per-animation settings are
        /// saved before Export runs, so they persist even if the export step changes nothing.
        /// </summary>
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Rebuilds the static custInfo from the current control values.
            SaveCustInfo();
            SaveExportInfo();

            // The body here is empty. A derived form overrides Export to produce the file.
            Export();
        }

        /// <summary>
        /// Writes each export entry's keysPerScale and Dynamic/Static choice back into its
        /// character's ActionTable row. One character dataset is kept open at a time and written
        /// only if a value changed. Because it reloads whenever characterID differs from the
        /// previous entry, a list that alternates characters reloads and writes each character
        /// several times.
        /// </summary>
        private void SaveExportInfo()
        {
            DataSet dsCharacterIndividual = null;
            int currentCharacterID = -1;
            bool changed = false;

            // Walks the entries in list order. Grouping by character relies only on consecutive
            // entries sharing characterID.
            foreach (AnimationSet aniSet in this.animationSets)
            {
                // Before moving to another character, the previous dataset is written if dirty and
                // then disposed, so its edits are never lost.
                if (dsCharacterIndividual == null || currentCharacterID != aniSet.characterID)
                {
                    if (dsCharacterIndividual != null)
                    {
                        if(changed)
                            AnimationStorer.WriteCharacterIndividualDataSet(dsCharacterIndividual);
                        dsCharacterIndividual.Dispose();
                    }
                    // The dataset for the new character is loaded fresh. The loop's local variable
                    // hides the field of the same name.
                    dsCharacterIndividual = AnimationStorer.GetCharacterIndividualDataSet(aniSet.characterID);
                    currentCharacterID = aniSet.characterID;
                    changed = false;
                }

                if (dsCharacterIndividual != null)
                {
                    // The first row whose TypeName, GroupName and Name all match the entry is
                    // updated, and the loop then breaks. An entry with no matching row changes
                    // nothing.
                    for (int i = 0; i < dsCharacterIndividual.Tables["ActionTable"].Rows.Count; i++)
                    {
                        DataRow dataRow = dsCharacterIndividual.Tables["ActionTable"].Rows[i];
                        // Matching uses original names, not the user-edited export name, so
                        // renaming in the list view never breaks this lookup.
                        if ( (string)dataRow["TypeName"] == aniSet.typeName &&
                            (string)dataRow["GroupName"] == aniSet.groupName &&
                            (string)dataRow["Name"] == aniSet.originalName)
                        {
                            // A null stored value counts as a change, so the entry's value is
                            // always written once.
                            if (dataRow["KeysPerScale"] == System.DBNull.Value || (int)dataRow["KeysPerScale"] != aniSet.keysPerScale)
                            {
                                changed = true;
                                dataRow["KeysPerScale"] = aniSet.keysPerScale;
                            }
                            // If the stored flag already equals the entry's choice, the row is
                            // left alone. Otherwise the flag is set and the dataset marked dirty.
                            // Either way, the search stops at this row.
                            if (dataRow["DynamicPosition"] != System.DBNull.Value &&
                                (bool)dataRow["DynamicPosition"] == (aniSet.positionType == AnimationSet.PositionType.Dynamic))
                            {
                                break;
                            }
                            changed = true;
                            dataRow["DynamicPosition"] = (aniSet.positionType == AnimationSet.PositionType.Dynamic);
                            break;
                        }
                    }
                }
            }
            // Flushes the last character's dataset, which the loop itself never reaches.
            if (dsCharacterIndividual != null)
            {
                if (changed)
                    AnimationStorer.WriteCharacterIndividualDataSet(dsCharacterIndividual);
                dsCharacterIndividual.Dispose();
            }

            // Reloads the form's own dataset for the selected character, so later adds read the
            // values just written rather than a stale copy.
            this.dsCharacterIndividual = AnimationStorer.GetCharacterIndividualDataSet(this.selectedCharacterID);
        }

        /// <summary>
        /// Hook for subclasses. It runs after both save steps in btnOK_Click.
        /// </summary>
        protected virtual void Export( )
        {
        }
        #endregion
    

        /// <summary>
        /// Restores the saved options, then loads the character list and engage datasets. Both
        /// datasets must exist before the tree population and the later character selection use
        /// them.
        /// </summary>
        private void ColladaExportForm_Load(object sender, EventArgs e)
        {
            // On the first opening, the CustInfo defaults are used: Y_UP, meter, "100", polylist,
            // Traditional, texture on, flip V on, Rotation ZYX.
            if (custInfo == null)
                custInfo = new CustInfo();
            this.cmbxUpAxis.SelectedIndex = custInfo.upAxisIndex;
            this.cmbxMeter.SelectedIndex = custInfo.meterNameIndex;
            this.txtMeter.Text = custInfo.meterValue;
            // Maps the boolean back to the combo index: true gives 0 ("polylist"), false gives 1
            // ("triangles").
            this.cmbxFaceFormat.SelectedIndex = custInfo.polylist ? 0 : 1;
            this.cmbxAnimationScaling.SelectedIndex = custInfo.animationScalingStyleIndex;
            this.cbxExportTexture.Checked = custInfo.exportTexture;
            this.cbxFlipV.Checked = custInfo.flipV;
            this.cmbxRotationFormat.SelectedIndex = custInfo.rotationStyleIndex;

            // These two datasets are used by tree population, animation list loading and preview.
            dsCharacterList = AnimationStorer.GetCharacterListDataSet();
            this.dsEngage = AnimationStorer.GetEngageActionDataSet();

            // Runs last, because population reads dsCharacterList.
            PopulateTypeAndCharacterTreeNodes();
        }

        /// <summary>
        /// Builds a new CustInfo rather than editing the shared one, so every field is taken from
        /// the controls at the moment of export.
        /// </summary>
        private void SaveCustInfo()
        {
            // A combo with nothing selected stores -1, which the next Load assigns back as
            // SelectedIndex -1, meaning no selection.
            custInfo = new CustInfo();
            custInfo.upAxisIndex = this.cmbxUpAxis.SelectedIndex;
            custInfo.meterNameIndex = this.cmbxMeter.SelectedIndex;
            custInfo.meterValue = this.txtMeter.Text;
            custInfo.polylist = (this.cmbxFaceFormat.SelectedIndex == 0);
            custInfo.exportTexture = this.cbxExportTexture.Checked;
            custInfo.animationScalingStyleIndex = this.cmbxAnimationScaling.SelectedIndex;
            custInfo.flipV = cbxFlipV.Checked;
            custInfo.rotationStyleIndex = this.cmbxRotationFormat.SelectedIndex;
        }

        /// <summary>
        /// Delegates filtering of typed characters to a shared helper for numeric text with a
        /// single dot, passing this text box and the key event.
        /// </summary>
        private void txtMeter_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            My3DUtil.HandleKeyInputForSingledotDigitTextBox(txtMeter, e, 6, 4, false);
        }

        #region Character treeview Management
        /// <summary>
        /// Fills the character tree, then strips it down. The tree is expected to nest type, group,
        /// character and mesh nodes four levels deep, and only mesh nodes whose characterType is
        /// "StandardObject" are kept.
        /// </summary>
        private void PopulateTypeAndCharacterTreeNodes()
        {
            // these are character individual record sets associated with each character node
            // node, and these will be passed to the animations to export list, to help it
            // get the right action list stored in the character individual record set
            this.dsCharacterIndividual = null;

            // Resets dsCharacterIndividual through the ref argument, along with the
            // current-character node. The boolean arguments choose which node kinds the helper
            // shows.
            BaseExplorerOperation.PopulateCharacterTreeView( false, 
                false, 
                true, 
                true,  // do show generic characters
                false, 
                false, 
                false, 
                this.treeViewCharacter, 
                this.dsCharacterList, 
                ref this.characterNodeOfcurrentCharacterDataSet,
                ref this.dsCharacterIndividual,
                this.studioName, 
                this.projectName, 
                this.groupName,
                this.genericName,
                this.meshName );

            
            // keep only the mesh nodes of standard objects
            ArrayList nodesTobeRemoved;
            // Only the fourth level is examined, so nodes at other depths are never removed.
            foreach( TreeNode typeNode in this.treeViewCharacter.Nodes )
            {
                foreach( TreeNode groupNode in typeNode.Nodes )
                {
                    foreach( TreeNode charNode in groupNode.Nodes )
                    {
                        // Doomed nodes are collected first and removed afterwards, because
                        // removing from charNode.Nodes inside its own foreach would invalidate the
                        // enumerator.
                        nodesTobeRemoved = new ArrayList();
                        foreach( TreeNode meshNode in charNode.Nodes )
                        {
                            BaseExplorerOperation.TVCNodeAttribute attr = (BaseExplorerOperation.TVCNodeAttribute) meshNode;
                            if( attr.characterType != "StandardObject" )
                                nodesTobeRemoved.Add( meshNode );
                        }

                        // A second pass does the actual removal, now safe because it iterates the
                        // separate list.
                        foreach( TreeNode meshNode in nodesTobeRemoved )
                        {
                            meshNode.Remove();
                        }
                    }
                }
            }
        }


        #region treeview and button Event Handlers
        /// <summary>
        /// Root, type and group nodes clear the current character and its animation list. Character
        /// nodes look up the character ID and reload the animation list only when the ID changes. A
        /// node with none of these flags leaves both untouched.
        /// </summary>
        private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
        {
            BaseExplorerOperation.TVCNodeAttribute attr = (BaseExplorerOperation.TVCNodeAttribute) e.Node;
            // Clearing selectedCharacterID here also disables btnSelect_Click until a character is
            // chosen again.
            if(attr.isRootNode || attr.isTypeNode || attr.isGroupNode)
            {
                this.selectedCharacterID = -1;
                this.treeViewAnimationList.Nodes.Clear();
            }
            else if(attr.isCharacterNode)
            {
                // since this is a character node,
                // nothing is selected currently, so we will
                // traverse up to the group node to find parent character ID
                int previousCharacterID = this.selectedCharacterID;
                // meshID and animationSamplingInterval are required out arguments and are not used
                // further here.
                int meshID;
                float animationSamplingInterval;
                BaseExplorerOperation.FindSelectedCharacterIDAndMeshID( this.dsCharacterList,
                                                                        ref this.dsCharacterIndividual,
                                                                        attr, 
                                                                        out this.selectedCharacterID,
                                                                        out meshID,
                                                                        out animationSamplingInterval);

                // Selecting the same character again keeps the current animation tree, including
                // its expansion and selection state.
                if(this.selectedCharacterID != previousCharacterID)
                {
                    // since user chose a new character node,
                    // we must reload the animation list

                    // load animation list
                    BaseExplorerOperation.PopulateAnimationList(this.treeViewAnimationList,
                                                                this.dsCharacterList,
                                                                this.dsEngage,
                                                                this.dsCharacterIndividual,
                                                                null, null, null);
                }
            }
        }
        #endregion

        #region Animation Day Clicking events
        
        /// <summary>
        /// Detects a double click by hand. A left click on an animation leaf that repeats the
        /// previous such click within BaseAppForm.MouseBtnDoubleClickInterval milliseconds adds it
        /// through btnSelect_Click. By the second click, the node is already the tree's
        /// SelectedNode from the first click, and that is the node btnSelect_Click acts on.
        /// </summary>
        void treeViewAnimationList_MouseDown(object sender, MouseEventArgs e)
        {
            if(this.treeViewAnimationList.Nodes == null)
                return;

            // Right and middle clicks neither add nor reset the saved click.
            if(e.Button != MouseButtons.Left)
                return;

            TreeNode selectedNode = ((TreeView)sender).GetNodeAt(e.X, e.Y);
            if(selectedNode == null)
                return;

            // Only nodes with a grandparent, meaning animation leaves under a type and group node,
            // take part. Clicks on type or group nodes do not update the saved node or time.
            if(selectedNode == null || selectedNode.Parent == null || selectedNode.Parent.Parent == null)
                return;

            // if the node is already selected,
            if(selectedNode == this.selectedAnimationNodeSave)
            {
                // and clicked again within the double click interval,
                if((DateTime.Now - this.selectedAnimationNodeSelectTimeSave).TotalMilliseconds < BaseAppForm.MouseBtnDoubleClickInterval)
                {
                    // Called with null arguments, which the handler supports.
                    btnSelect_Click(null, null);
                }
            }
            // Every qualifying click, double or not, becomes the new reference for the next
            // comparison.
            this.selectedAnimationNodeSave = selectedNode;
            this.selectedAnimationNodeSelectTimeSave = DateTime.Now;
        }
        
        /// <summary>
        /// Adds the selected animation node, or every animation under
        /// the selected group or root node, to the export list.
        /// Can be called with null sender and e.
        /// </summary>
        private void btnSelect_Click(object sender, System.EventArgs e)
        {
            // Without a selected character there is no dataset to resolve mesh and motion IDs
            // from.
            if (selectedCharacterID < 0)
                return;

            if (this.treeViewAnimationList.SelectedNode != null)
            {
                // we want to make sure it's selected child node 
                // and not the parent dtype nodes (and the grandchildren),
                // which are illegal to select
                if (this.treeViewAnimationList.SelectedNode.Parent != null)
                {
                    // if selected node has grandparent that means
                    // the selected node is the child node and legit to be selected
                    if (this.treeViewAnimationList.SelectedNode.Parent.Parent != null)
                    {
                        // Duplicates are filtered inside AddAnimationSet, so adding the same leaf
                        // twice leaves one entry.
                        AddAnimationSet(this.treeViewAnimationList.SelectedNode);
                        // Moves selection to the next sibling, so repeated presses walk down a
                        // group adding one animation each time. After the last sibling NextNode is
                        // null, which clears the selection.
                        this.treeViewAnimationList.SelectedNode = FindNextNodeToSelect(this.treeViewAnimationList.SelectedNode);
                    }
                    else
                    {
                        // since it has parent, but no grandparent,
                        // these are group nodes,
                        // so user apparently wants to just add everything under the group node
                        foreach (TreeNode child in this.treeViewAnimationList.SelectedNode.Nodes)
                        {
                            // Adds every leaf of this group in tree order.
                            AddAnimationSet(child);
                        }
                    }
                }
                else
                {
                    // it has no parent,
                    // so it's root node and has no grandparent either,
                    // user apparently wants add everything, as the selected node is the root node.
                    foreach (TreeNode child in this.treeViewAnimationList.SelectedNode.Nodes)
                    {
                        // Adds every leaf under every group of this top-level node.
                        foreach (TreeNode grandChild in child.Nodes)
                        {
                            AddAnimationSet(grandChild);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns an animation leaf into an export entry. The grandparent's text becomes the type
        /// name and the parent's the group name. The key of character ID, type, group and original
        /// name must not already be in animationSets, and both a mesh ID and a matching action row
        /// must be found, or nothing is added.
        /// </summary>
        private void AddAnimationSet(TreeNode aniNode)
        {
            // first, we have to find out if we have this node in the record set already,
            // and if so, do not add, and return
            string typeName = aniNode.Parent.Parent.Text;
            string gName = aniNode.Parent.Text;
            string aniName = aniNode.Text;

            // Duplicate checks use the original animation name. Renaming an entry in the list view
            // therefore does not let the same animation be added again.
            bool alreadyExists = false;
            foreach (AnimationSet aniSet in this.animationSets)
            {
                if (aniSet.characterID == this.selectedCharacterID &&
                    aniSet.typeName == typeName &&
                    aniSet.groupName == gName &&
                    aniSet.originalName == aniName)
                {
                    alreadyExists = true;
                    break;
                }
            }
            if (alreadyExists)
                return;

            if (dsCharacterIndividual != null)
            {
                // retrieve the actual mesh ID from the character individual record set
                int meshID = -1;
                // The loop keeps overwriting meshID, so the ID of the last CharacterMeshTable row
                // is used. With no rows it stays -1 and nothing is added.
                foreach (DataRow dataRow in this.dsCharacterIndividual.Tables["CharacterMeshTable"].Rows)
                {
                    meshID = (int)dataRow["ID"];
                }

                // retrieve the actual motion ID from the looped character individual record set ID
                int motionID = -1;
                // The first ActionTable row matching type, group and name supplies the motion ID.
                foreach (DataRow dataRow in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
                {
                    if ((string)dataRow["TypeName"] == typeName &&
                        (string)dataRow["GroupName"] == gName &&
                        (string)dataRow["Name"] == aniName)
                    {
                        motionID = (int)dataRow["ID"];
                        break;
                    }
                }

                // Both IDs must be found. With a missing action row the click silently adds
                // nothing.
                if (meshID != -1 && motionID != -1)
                {
                    // create uniquified name for new animationset
                    string newName = aniName;
                    // An empty name or one starting with a digit gets the "L_" prefix, for example
                    // "3Walk" becomes "L_3Walk". A null name would fail earlier when it is
                    // compared.
                    if (newName == null || newName == string.Empty || Char.IsDigit(newName[0]))
                    {
                        newName = "L_" + newName;
                    }
                    // create name from existing animationSet
                    ArrayList nameList = new ArrayList();
                    foreach (AnimationSet aniSet in animationSets)
                    {
                        nameList.Add(aniSet.name);
                    }
                    // Made unique against the export names already in the list by the shared
                    // helper, so two groups with an animation called "Run" give two distinct
                    // entries.
                    newName = My3DUtil.GetUniqueNoWhiteSpaceName(newName, nameList);

                    AnimationSet newAniSet = new AnimationSet(this.selectedCharacterID, meshID, motionID, typeName, gName, aniName, newName);
                    AddAnimationSet(newAniSet); 
                }
            }
        }

        /// <summary>
        /// Completes an entry from the selected character's ActionTable and appends it to both
        /// animationSets and listView1 together, keeping their indices aligned. Matching rows are
        /// scanned without a break, so the last match wins. Null KeysPerScale or DynamicPosition
        /// leave the entry's own defaults in place.
        /// </summary>
        private void AddAnimationSet(AnimationSet aniSet)
        {
            // find animation action's max scale
            foreach (DataRow aniRow in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
            {
                // Reads this.dsCharacterIndividual, which belongs to the selected character. The
                // only caller builds the entry from that same character.
                if ((string)aniRow["TypeName"] == aniSet.typeName &&
                    (string)aniRow["GroupName"] == aniSet.groupName &&
                    (string)aniRow["Name"] == aniSet.originalName)
                {
                    // maxScaleReading feeds the total-keys column, and it is not null-checked like
                    // the next two columns.
                    aniSet.maxScaleReading = (int)aniRow["MaxTimeScaleReading"];
                    if (aniRow["KeysPerScale"] != System.DBNull.Value)
                    {
                        aniSet.keysPerScale = (int)aniRow["KeysPerScale"];
                    }
                    if (aniRow["DynamicPosition"] != System.DBNull.Value)
                    {
                        if ((bool)aniRow["DynamicPosition"])
                        {
                            aniSet.positionType = AnimationSet.PositionType.Dynamic;
                        }
                        else
                        {
                            aniSet.positionType = AnimationSet.PositionType.Static;
                        }
                    }
                }
            }

            // Both lists are appended in the same step, which preserves the index pairing the list
            // view handlers depend on.
            this.animationSets.Add(aniSet);

            ListViewItem lvItemAni = CreateListViewItem(aniSet);
            this.listView1.Items.Add(lvItemAni);
        }

        /// <summary>
        /// Returns the next sibling only, so selection never moves into another group. Null is
        /// returned at the end of a group.
        /// </summary>
        TreeNode FindNextNodeToSelect(TreeNode node)
        {
            return node.NextNode;
        }

        #endregion // Animation Day Clicking events


        #region Animation Day selection events

        /// <summary>
        /// Scrolls the newly selected animation node into view, which matters when btnSelect_Click
        /// moves the selection programmatically.
        /// </summary>
        private void treeViewAnimationList_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node != null)
            {
                e.Node.EnsureVisible();
            }
        }

        #endregion // Animation Day selection events


        #region AnimationSet ListView Events
        /// <summary>
        /// Reuses the mouse-up logic to sync the keys-per-scale and sampling-space controls with
        /// the first selected entry. Keyboard selection changes therefore update them too.
        /// </summary>
        private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.listView1_MouseUp(null,null);
        }

                

        /// <summary>
        /// Validates an in-place rename before the list view accepts it. Cancelling keeps the old
        /// text in the view and the old name in the entry.
        /// </summary>
        private void listView1_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Labels longer than 100 characters are refused outright.
            if (e.Label != null && e.Label.Length > 100)
            {
                e.CancelEdit = true;
                return;
            }
            // e.Label is null when the edit ends without a change. The duplicate check also covers
            // the entry being edited, so re-entering its current name is cancelled too.
            if(e.Label == null || IsNameRepeated(e.Label.Trim()) || e.Label.Trim() == string.Empty)
            {
                e.CancelEdit = true;
                return;
            }

            // Names with characters that AnimationStorer forbids, whitespace included, are refused
            // after the scene is refreshed.
            if (AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(e.Label, true))
            {
                this.RefreshScene();
                e.CancelEdit = true;
                return;
            }

            // e.Item is a list view index. It addresses animationSets only because the two lists
            // are kept in the same order.
            AnimationSet aniSet = (AnimationSet)this.animationSets[e.Item];
            aniSet.name = e.Label.Trim();
        }

        /// <summary>
        /// Compares the trimmed candidate with the export names, not the original names, using
        /// exact case-sensitive string equality.
        /// </summary>
        private bool IsNameRepeated(string newName)
        {
            newName = newName.Trim();
            foreach (AnimationSet aniSet in this.animationSets)
            {
                if (aniSet.name == newName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Pushes the first selected entry's values into the shared controls. These assignments
        /// happen while those controls lack focus, so their change handlers do not write the values
        /// back.
        /// </summary>
        private void listView1_MouseUp(object sender, MouseEventArgs e)
        {
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                int index = this.listView1.SelectedIndices[0];
                // Guards against a list view index with no matching entry.
                if (index > -1 && index < this.animationSets.Count)
                {
                    AnimationSet aniSet = (AnimationSet)this.animationSets[index];
                    this.nudKeysPerScale.Value = aniSet.keysPerScale;
                    if (aniSet.positionType == AnimationSet.PositionType.Static)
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
        /// Applies the sampling-space choice to every selected entry and refreshes column 4. The
        /// ContainsFocus test limits this to user changes, so the constructor's default and the
        /// sync in listView1_MouseUp do not overwrite entries.
        /// </summary>
        private void cmbxPositionControlType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 ("Object") maps to Static and index 1 ("World") to Dynamic. Other indices
            // are ignored.
            if (this.cmbxPositionControlType.ContainsFocus && this.cmbxPositionControlType.SelectedIndex > -1 && this.cmbxPositionControlType.SelectedIndex < 2 &&
                this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    AnimationSet aniSet = (AnimationSet)this.animationSets[index];
                    if (this.cmbxPositionControlType.SelectedIndex == 0)
                    {
                        aniSet.positionType = AnimationSet.PositionType.Static;
                    }
                    else
                    {
                        aniSet.positionType = AnimationSet.PositionType.Dynamic;
                    }
                    // update list view
                    ListViewItem lvItem = this.listView1.Items[index];
                    // Column 4 is the "Sampling Space" column created last in CreateListViewItem.
                    lvItem.SubItems[4].Text = (string)this.cmbxPositionControlType.Items[this.cmbxPositionControlType.SelectedIndex];
                }
            }
        }

        /// <summary>
        /// The value when the spinner gained focus. LostFocus compares against it to catch typed
        /// edits that did not raise a focused ValueChanged.
        /// </summary>
        private decimal keysPerScaleSave = 0;
        private void nudKeysPerScale_GotFocus(object sender, EventArgs e)
        {
            keysPerScaleSave = nudKeysPerScale.Value;
        }
        /// <summary>
        /// Applies the value on leaving only if it differs from the value at entry.
        /// </summary>
        private void nudKeysPerScale_LostFocus(object sender, EventArgs e)
        {
            // Skips the case where focus merely moved inside the control itself.
            if (this.nudKeysPerScale.ContainsFocus == false)
            {
                if (this.nudKeysPerScale.Value != keysPerScaleSave)
                {
                    this.SetKeysPerSecondFromControl();
                }
            }
        }
        /// <summary>
        /// Spin buttons and arrow keys change the value while focused and apply at once.
        /// Programmatic sets happen unfocused and do nothing here.
        /// </summary>
        private void nudKeysPerScale_ValueChanged(object sender, EventArgs e)
        {
            if (this.nudKeysPerScale.Focused)
            {
                this.SetKeysPerSecondFromControl();
            }
        }
        /// <summary>
        /// Writes the spinner's integer value to every selected entry and refreshes columns 2 and
        /// 3, computing total keys the same way as CreateListViewItem.
        /// </summary>
        private void SetKeysPerSecondFromControl()
        {
            int updateValue = (int)(this.nudKeysPerScale.Value);
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    AnimationSet aniSet = (AnimationSet)this.animationSets[index];
                    aniSet.keysPerScale = updateValue;
                    // update list view
                    ListViewItem lvItem = this.listView1.Items[index];
                    lvItem.SubItems[2].Text = aniSet.keysPerScale.ToString();
                    // For example, keysPerScale 5 with maxScaleReading 10 gives 5 * 10 + 1 = 51
                    // total keys.
                    int maxTotalKeys = aniSet.keysPerScale * aniSet.maxScaleReading + 1;
                    lvItem.SubItems[3].Text = maxTotalKeys.ToString();
                }
            }
        }


        /// <summary>
        /// Works only with exactly one selected item. It swaps that item with the next one in both
        /// lists, keeping their indices aligned, and does nothing for the last item.
        /// </summary>
        private void btnMoveDownOne_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedItems != null && this.listView1.SelectedItems.Count == 1)
            {
                int index = this.listView1.SelectedItems[0].Index;
                // The last item cannot move down.
                if (index < this.animationSets.Count - 1)
                {
                    AnimationSet aniSet = (AnimationSet)this.animationSets[index];
                    // The list view item is removed and reinserted as the same object, so its text
                    // and selection state travel with it.
                    this.animationSets.RemoveAt(index);
                    this.animationSets.Insert(index + 1, aniSet);

                    ListViewItem lvItem = this.listView1.Items[index];
                    this.listView1.Items.RemoveAt(index);
                    this.listView1.Items.Insert(index + 1, lvItem);
                }
            }
        }

        /// <summary>
        /// The mirror of the move-down case. The first item cannot move up.
        /// </summary>
        private void btnMoveUpOne_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedItems != null && this.listView1.SelectedItems.Count == 1)
            {
                int index = this.listView1.SelectedItems[0].Index;
                if (index > 0)
                {
                    AnimationSet aniSet = (AnimationSet)this.animationSets[index];
                    this.animationSets.RemoveAt(index);
                    this.animationSets.Insert(index - 1, aniSet);

                    ListViewItem lvItem = this.listView1.Items[index];
                    this.listView1.Items.RemoveAt(index);
                    this.listView1.Items.Insert(index - 1, lvItem);
                }
            }
        }

        /// <summary>
        /// Removes every selected entry from both lists, then reselects whatever now sits at the
        /// largest removed index, or the first item if that index is past the end. For example,
        /// removing indices 1 and 2 from five items leaves three, and index 2, formerly item 4,
        /// becomes selected.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                int largestIndex = -1;
                ArrayList aniSetList = new ArrayList();
                ArrayList lvItemList = new ArrayList();
                // References are gathered before any removal. Removing by index during this loop
                // would shift later indices and change SelectedIndices while it is being read.
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    AnimationSet aniSet = (AnimationSet)this.animationSets[index];
                    ListViewItem lvItem = this.listView1.Items[index];

                    aniSetList.Add(aniSet);
                    lvItemList.Add(lvItem);

                    if (index > largestIndex)
                        largestIndex = index;
                }
                // Removal goes by object, not by index, so the order of removal does not matter.
                foreach (object ani in aniSetList)
                {
                    this.animationSets.Remove(ani);
                }
                foreach (ListViewItem item in lvItemList)
                {
                    this.listView1.Items.Remove(item);
                }

                // Setting Selected raises SelectedIndexChanged, which syncs the shared controls to
                // the newly selected entry.
                if (largestIndex > -1 && largestIndex < this.listView1.Items.Count)
                {
                    this.listView1.Items[largestIndex].Selected = true;
                }
                else if (this.listView1.Items.Count > 0)
                {
                    this.listView1.Items[0].Selected = true;
                }
            }
        }

        /// <summary>
        /// Starts in-place editing of the first selected item. The outcome is decided in
        /// listView1_AfterLabelEdit.
        /// </summary>
        private void btnRename_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedItems.Count > 0)
            {
                // I would like to rename this one.
                this.listView1.SelectedItems[0].BeginEdit();
            }
        }
        #endregion //Animation Day Listview Events

        /// <summary>
        /// Previews the first selected entry using its original type, group and name.
        /// </summary>
        private void btnPreview_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedIndices != null && this.listView1.SelectedIndices.Count > 0)
            {
                int index = this.listView1.SelectedIndices[0];
                AnimationSet aniSet = (AnimationSet)this.animationSets[index];

                // Loads a fresh dataset for the entry's own character, so the preview works even
                // when another character is selected in the tree.
                AnimationPreviewForm preview = new AnimationPreviewForm(this.dsCharacterList,
                                                    this.dsEngage,
                                                    AnimationStorer.GetCharacterIndividualDataSet( aniSet.characterID),
                                                    aniSet.typeName,
                                                    aniSet.groupName,
                                                    aniSet.originalName,
                                                    aniSet.characterID);
                preview.ShowDialog();
            }
        }

        #endregion // AnimationSet ListView Events

        /// <summary>
        /// Builds a row whose five cells follow the column order: export name, original name, keys
        /// per scale, total keys and sampling space. Other handlers address cells 2, 3 and 4 by
        /// these positions.
        /// </summary>
        private ListViewItem CreateListViewItem(AnimationSet aniSet)
        {
            ListViewItem lvItem = new ListViewItem(aniSet.name);
            lvItem.SubItems.Add(aniSet.originalName);
            lvItem.SubItems.Add(aniSet.keysPerScale.ToString());
            // Key count over maxScaleReading units at keysPerScale keys each, plus one for the
            // final key. For example, 3 keys per scale over 10 units gives 31.
            int maxTotalKeys = aniSet.keysPerScale * aniSet.maxScaleReading +1;//keeps keyframe at integer always
            lvItem.SubItems.Add(maxTotalKeys.ToString());
            // Shows the combo's own text, "Object" for Static and "World" otherwise, so the column
            // matches what cmbxPositionControlType_SelectedIndexChanged writes later.
            if (aniSet.positionType == AnimationSet.PositionType.Static)
            {
                lvItem.SubItems.Add((string)this.cmbxPositionControlType.Items[0]);
            }
            else
            {
                lvItem.SubItems.Add((string)this.cmbxPositionControlType.Items[1]);
            }
            return lvItem;
        }




    }
}
