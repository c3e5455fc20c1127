/*
 * Presents a dialog for choosing character animations and per-animation sampling settings for
 * export to a .smd file. A character picked in the left tree fills the animation tree; picked
 * animations become AnimationSet objects kept in animationSets and mirrored, index for index, by
 * rows in listView1, so every add, remove or reorder must touch both lists the same way. Editing
 * Keys/Scale or Sampling Space writes to every selected set and its row. Export saves the options
 * to the static custInfo, writes changed per-action settings back through AnimationStorer, then
 * calls the virtual Export, which derived forms override.
 */
namespace LanlaNor.AnimationDesign
{
    using LanlaNor.FileManager;
    using static ModelFormatConverter;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Resources;
    using System.Windows.Forms;

    public class SMDExportForm : FrontOperationForm
    {
        /// <summary>
        /// Holds the chosen animation sets in the same order as listView1.Items; position i in one
        /// list always describes position i in the other.
        /// </summary>
        protected ArrayList animationSets = new ArrayList();
        private Button btnDelete;
        private Button btnMoveDownOne;
        private Button btnMoveUpOne;
        private Button btnOK;
        private Button btnPreview;
        private Button btnRename;
        private Button btnSelect;
        protected CheckBox cbxAttachAllMeshToRootBone;
        private ColumnHeader chdrAnimationSetName;
        private ColumnHeader chdrKeysScale;
        private ColumnHeader chdrMaxKeys;
        private ColumnHeader chdrOriginalName;
        protected ComboBox cmbxUpAxis;
        /// <summary>
        /// Static, so the up-axis and root-bone choices outlive this form and are restored when the
        /// next instance loads; it stays null until the first Load or export.
        /// </summary>
        public static SMDExportForm.CustInfo custInfo;
        private ColumnHeader columnHeader1;
        private IContainer components;
        private DataSet dsCharacterIndividual;
        private DataSet dsCharacterList;
        private DataSet dsEngage;
        private ImageList imageListAnimationList;
        private Label label1;
        private Label label11;
        private Label label12;
        private Label label2;
        private Label label3;
        private Label label4;
        private Label label5;
        /// <summary>
        /// Keys/Scale value captured when the spinner gains focus, compared on focus loss to tell
        /// whether the user changed it.
        /// </summary>
        private decimal keysPerScaleSave;
        private ListView listView1;
        private ComboBox cmbxPositionControlType;
        private NumericUpDown nudKeysPerScale;
        /// <summary>
        /// Last animation node pressed and the time of the press, used by
        /// treeViewAnimationList_MouseDown to detect a double click by hand.
        /// </summary>
        private TreeNode selectedAnimationNodeSave;
        private DateTime selectedAnimationNodeSelectTimeSave;
        private TreeView treeViewAnimationList;
        public TreeView treeViewCharacter;
        private string studioName;
        private string projectName;
        private string groupName;
        private string genericName;
        private string meshName;
        /// <summary>
        /// Filled and used by reference inside BaseExplorerOperation.PopulateCharacterTreeView.
        /// </summary>
        private TreeNode characterNodeOfcurrentCharacterDataSet;
        /// <summary>
        /// Set to -1 when a root, type or group node is selected; btnSelect_Click adds nothing
        /// while it is negative.
        /// </summary>
        private int selectedCharacterID;
        private GroupBox groupBox2;
        private GroupBox groupBox1;

        /// <summary>
        /// Stores the explorer path names used later to fill the character tree and wires every
        /// control event. Setting SelectedIndex 0 and Value 3 here raises their change handlers,
        /// but those act only when the control has focus, so the defaults just appear in the
        /// controls and change no set.
        /// </summary>
        public SMDExportForm(string studioName, string projectName, string groupName, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm): base(graphicWindow, parentForm)
        {
            this.InitializeComponent();
            this.studioName = studioName;
            this.projectName = projectName;
            this.groupName = groupName;
            this.treeViewCharacter.AfterSelect += new TreeViewEventHandler(this.treeViewCharacter_AfterSelect);
            this.treeViewAnimationList.AfterSelect += new TreeViewEventHandler(this.treeViewAnimationList_AfterSelect);
            this.treeViewAnimationList.MouseDown += new MouseEventHandler(this.treeViewAnimationList_MouseDown);
            this.listView1.AfterLabelEdit += new LabelEditEventHandler(this.listView1_AfterLabelEdit);
            this.listView1.MouseUp += new MouseEventHandler(this.listView1_MouseUp);
            this.listView1.SelectedIndexChanged += new EventHandler(this.listView1_SelectedIndexChanged);
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnSelect.Click += new EventHandler(this.btnSelect_Click);
            this.btnPreview.Click += new EventHandler(this.btnPreview_Click);
            this.btnRename.Click += new EventHandler(this.btnRename_Click);
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            this.btnMoveDownOne.Click += new EventHandler(this.btnMoveDownOne_Click);
            this.btnMoveUpOne.Click += new EventHandler(this.btnMoveUpOne_Click);
            this.nudKeysPerScale.ValueChanged += new EventHandler(this.nudKeysPerScale_ValueChanged);
            this.cmbxPositionControlType.SelectedIndexChanged += new EventHandler(this.cmbxPositionControlType_SelectedIndexChanged);
            this.nudKeysPerScale.GotFocus += new EventHandler(this.nudKeysPerScale_GotFocus);
            this.nudKeysPerScale.LostFocus += new EventHandler(this.nudKeysPerScale_LostFocus);
            this.cmbxPositionControlType.SelectedIndex = 0;
            this.nudKeysPerScale.Value = 3M;
            this.treeViewCharacter.ImageList = base.imageListCharacterList;
        }

        /// <summary>
        /// Collects the selected sets and rows first, then removes them, because removing while
        /// walking SelectedIndices would shift the indices being read. After removal it selects the
        /// row now sitting at the highest removed index; with five rows and rows 1 and 3 removed,
        /// num is 3 but only three rows remain, so row 0 is selected instead.
        /// </summary>
        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedIndices != null)
            {
                int num = -1;
                if (this.listView1.SelectedIndices.Count > 0)
                {
                    ArrayList list = new ArrayList();
                    ArrayList list2 = new ArrayList();
                    for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                    {
                        int index = this.listView1.SelectedIndices[i];
                        ModelFormatConverter.AnimationSampler.AnimationSet item = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                        ListViewItem item2 = (ListViewItem) this.listView1.Items[index];
                        list.Add(item);
                        list2.Add(item2);
                        // Tracks the largest selected index, the row after which the following
                        // survivor slides into place.
                        if (index > num)
                        {
                            num = index;
                        }
                    }
                    foreach (object obj2 in list)
                    {
                        this.animationSets.Remove(obj2);
                    }
                    foreach (ListViewItem item3 in list2)
                    {
                        this.listView1.Items.Remove(item3);
                    }
                    // num is still in range only when rows followed the last removed one;
                    // otherwise fall back to the first row if any remain.
                    if ((num > -1) && (num < this.listView1.Items.Count))
                    {
                        this.listView1.Items[num].Selected = true;
                    }
                    else if (this.listView1.Items.Count > 0)
                    {
                        this.listView1.Items[0].Selected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the single selected row one place down by removing it and reinserting it at index
        /// + 1 in both animationSets and listView1, keeping the two lists aligned; it does nothing
        /// for multiple selections or the last row.
        /// </summary>
        private void btnMoveDownOne_Click(object sender, EventArgs e)
        {
            if ((this.listView1.SelectedItems != null) && (this.listView1.SelectedItems.Count == 1))
            {
                int index = this.listView1.SelectedItems[0].Index;
                if (index < (this.animationSets.Count - 1))
                {
                    ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                    this.animationSets.RemoveAt(index);
                    this.animationSets.Insert(index + 1, set);
                    ListViewItem item = (ListViewItem) this.listView1.Items[index];
                    this.listView1.Items.RemoveAt(index);
                    this.listView1.Items.Insert(index + 1, item);
                }
            }
        }

        /// <summary>
        /// Mirror of the move-down handler: swaps the single selected row with the one above it in
        /// both lists, and does nothing on row 0.
        /// </summary>
        private void btnMoveUpOne_Click(object sender, EventArgs e)
        {
            if ((this.listView1.SelectedItems != null) && (this.listView1.SelectedItems.Count == 1))
            {
                int index = this.listView1.SelectedItems[0].Index;
                if (index > 0)
                {
                    ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                    this.animationSets.RemoveAt(index);
                    this.animationSets.Insert(index - 1, set);
                    ListViewItem item = (ListViewItem) this.listView1.Items[index];
                    this.listView1.Items.RemoveAt(index);
                    this.listView1.Items.Insert(index - 1, item);
                }
            }
        }

        /// <summary>
        /// Order matters: the options and per-action settings are saved before Export runs, so an
        /// overriding Export sees the stored values and a refreshed dsCharacterIndividual.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            this.SaveCustInfo();
            this.SaveExportInfo();
            this.Export();
        }

        /// <summary>
        /// Empty in this class; derived export forms override it to do the actual writing.
        /// </summary>
        protected virtual void Export()
        {
        }

        /// <summary>
        /// Previews only the first selected set, loading that set's own character data by
        /// characterID rather than the currently selected character, and blocks until the preview
        /// dialog closes.
        /// </summary>
        private void btnPreview_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedIndices != null)
            {
                if (this.listView1.SelectedIndices.Count > 0)
                {
                    int index = this.listView1.SelectedIndices[0];
                    ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                    new AnimationPreviewForm(this.dsCharacterList, this.dsEngage, AnimationStorer.GetCharacterIndividualDataSet(set.characterID), set.typeName, set.groupName, set.originalName, set.characterID).ShowDialog();
                }
            }
        }

        private void btnRename_Click(object sender, EventArgs e)
        {
            if (this.listView1.SelectedItems.Count > 0)
            {
                this.listView1.SelectedItems[0].BeginEdit();
            }
        }

        /// <summary>
        /// Adds animations according to the depth of the selected node: a node two levels down is a
        /// single animation, one level down is a group whose children are all added, and a top node
        /// is a type whose grandchildren are all added. After a single add, selection moves to the
        /// next sibling, or to nothing at the end of the list, so repeated clicks walk down the
        /// list.
        /// </summary>
        private void btnSelect_Click(object sender, EventArgs e)
        {
            if (this.selectedCharacterID >= 0)
            {
                if (this.treeViewAnimationList.SelectedNode != null)
                {
                    TreeNode selectedNode = this.treeViewAnimationList.SelectedNode;
                    if ((selectedNode.Parent != null) && (selectedNode.Parent.Parent != null))
                    {
                        this.AddAnimationSet(selectedNode);
                        this.treeViewAnimationList.SelectedNode = this.FindNextNodeToSelect(selectedNode);
                    }
                    else if (selectedNode.Parent != null)
                    {
                        foreach (TreeNode node2 in selectedNode.Nodes)
                        {
                            this.AddAnimationSet(node2);
                        }
                    }
                    else
                    {
                        foreach (TreeNode node3 in selectedNode.Nodes)
                        {
                            foreach (TreeNode node4 in node3.Nodes)
                            {
                                this.AddAnimationSet(node4);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new set from an animation node whose grandparent text is the type name, parent
        /// text the group name and own text the action name. It is skipped if the same character,
        /// type, group and action is already listed, if no character data is loaded, or if no mesh
        /// or matching action row exists.
        /// </summary>
        private void AddAnimationSet(TreeNode aniNode)
        {
            string str = aniNode.Parent.Parent.Text;
            string str2 = aniNode.Parent.Text;
            string str3 = aniNode.Text;
            bool flag = false;
            foreach (ModelFormatConverter.AnimationSampler.AnimationSet set in this.animationSets)
            {
                if (((set.characterID == this.selectedCharacterID) && (set.typeName == str)) && ((set.groupName == str2) && (set.originalName == str3)))
                {
                    flag = true;
                    break;
                }
            }
            if (!flag && (this.dsCharacterIndividual != null))
            {
                int meshID = -1;
                // Keeps the ID of the last row, so with several mesh rows the last one wins; an
                // empty table leaves -1 and nothing is added.
                foreach (DataRow row in this.dsCharacterIndividual.Tables["CharacterMeshTable"].Rows)
                {
                    meshID = (int) row["ID"];
                }
                int actionID = -1;
                foreach (DataRow row2 in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
                {
                    if ((((string) row2["TypeName"]) == str) && (((string) row2["GroupName"]) == str2))
                    {
                        if (((string) row2["Name"]) == str3)
                        {
                            actionID = (int) row2["ID"];
                            break;
                        }
                    }
                }
                if ((meshID != -1) && (actionID != -1))
                {
                    string name = str3;
                    // Export names may not be empty or start with a digit, so "1Walk" becomes
                    // "L_1Walk" and an empty name becomes "L_".
                    if (((name == null) || (name == string.Empty)) || char.IsDigit(name[0]))
                    {
                        name = "L_" + name;
                    }
                    ArrayList nameList = new ArrayList();
                    foreach (ModelFormatConverter.AnimationSampler.AnimationSet set2 in this.animationSets)
                    {
                        nameList.Add(set2.name);
                    }
                    // Makes the name unique against every existing export name, with whitespace
                    // not allowed, before the set is created.
                    name = My3DUtil.GetUniqueNoWhiteSpaceName(name, nameList);
                    ModelFormatConverter.AnimationSampler.AnimationSet aniSet = new ModelFormatConverter.AnimationSampler.AnimationSet(this.selectedCharacterID, meshID, actionID, str, str2, str3, name);
                    this.AddAnimationSet(aniSet);
                }
            }
        }

        /// <summary>
        /// Copies MaxTimeScaleReading and SecondsPerTimeScale from each ActionTable row matching
        /// type, group and action name; KeysPerScale and DynamicPosition are copied only when not
        /// DBNull, otherwise the set keeps the values it was built with. The set and its new row
        /// are appended together so indices stay aligned.
        /// </summary>
        private void AddAnimationSet(ModelFormatConverter.AnimationSampler.AnimationSet aniSet)
        {
            foreach (DataRow row in this.dsCharacterIndividual.Tables["ActionTable"].Rows)
            {
                if (((((string) row["TypeName"]) == aniSet.typeName) && (((string) row["GroupName"]) == aniSet.groupName)) && (((string) row["Name"]) == aniSet.originalName))
                {
                    aniSet.maxScaleReading = (int) row["MaxTimeScaleReading"];
                    aniSet.secondsPerTimeScale = (float) row["SecondsPerTimeScale"];
                    if (row["KeysPerScale"] != DBNull.Value)
                    {
                        aniSet.keysPerScale = (int) row["KeysPerScale"];
                    }
                    if (row["DynamicPosition"] != DBNull.Value)
                    {
                        if ((bool) row["DynamicPosition"])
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
            this.animationSets.Add(aniSet);
            ListViewItem value = this.CreateListViewItem(aniSet);
            this.listView1.Items.Add(value);
        }

        /// <summary>
        /// Restores the saved options, creating default CustInfo on first use so the up axis starts
        /// at index 2 (Z_UP), then loads the character list and engage-action data before building
        /// the character tree, which needs dsCharacterList.
        /// </summary>
        private void ColladaExportForm_Load(object sender, EventArgs e)
        {
            if (custInfo == null)
            {
                custInfo = new CustInfo();
            }
            this.cmbxUpAxis.SelectedIndex = custInfo.upAxisIndex;
            this.cbxAttachAllMeshToRootBone.Checked = custInfo.attachAllMeshesToRootBone;
            this.dsCharacterList = AnimationStorer.GetCharacterListDataSet();
            this.dsEngage = AnimationStorer.GetEngageActionDataSet();
            this.PopulateTypeAndCharacterTreeNodes();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the next sibling, or null when node is the last child, which clears the
        /// selection.
        /// </summary>
        private TreeNode FindNextNodeToSelect(TreeNode node)
        {
            if (node.NextNode != null)
            {
                return node.NextNode;
            }
            return null;
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            ResourceManager manager = new ResourceManager(typeof(SMDExportForm));
            this.btnOK = new Button();
            this.groupBox2 = new GroupBox();
            this.cbxAttachAllMeshToRootBone = new CheckBox();
            this.label4 = new Label();
            this.label1 = new Label();
            this.cmbxUpAxis = new ComboBox();
            this.btnPreview = new Button();
            this.btnMoveDownOne = new Button();
            this.btnMoveUpOne = new Button();
            this.btnDelete = new Button();
            this.btnRename = new Button();
            this.listView1 = new ListView();
            this.chdrAnimationSetName = new ColumnHeader();
            this.chdrOriginalName = new ColumnHeader();
            this.chdrKeysScale = new ColumnHeader();
            this.chdrMaxKeys = new ColumnHeader();
            this.columnHeader1 = new ColumnHeader();
            this.label2 = new Label();
            this.label5 = new Label();
            this.btnSelect = new Button();
            this.treeViewAnimationList = new TreeView();
            this.imageListAnimationList = new ImageList(this.components);
            this.label3 = new Label();
            this.treeViewCharacter = new TreeView();
            this.label12 = new Label();
            this.cmbxPositionControlType = new ComboBox();
            this.label11 = new Label();
            this.nudKeysPerScale = new NumericUpDown();
            this.groupBox1 = new GroupBox();
            this.groupBox2.SuspendLayout();
            this.nudKeysPerScale.BeginInit();
            this.groupBox1.SuspendLayout();
            base.SuspendLayout();
            this.btnOK.Location = new Point(0x318, 0x18);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(0x48, 0x18);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "Export";
            this.groupBox2.Controls.Add(this.cbxAttachAllMeshToRootBone);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.cmbxUpAxis);
            this.groupBox2.Location = new Point(8, 8);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new Size(640, 0x30);
            this.groupBox2.TabIndex = 9;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Options";
            this.cbxAttachAllMeshToRootBone.Location = new Point(0x181, 0x11);
            this.cbxAttachAllMeshToRootBone.Name = "cbxAttachAllMeshToRootBone";
            this.cbxAttachAllMeshToRootBone.Size = new Size(0xe5, 0x15);
            this.cbxAttachAllMeshToRootBone.TabIndex = 4;
            this.cbxAttachAllMeshToRootBone.Text = "Attach all meshes to root bone";
            this.label4.Location = new Point(0xd8, 20);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0x68, 0x10);
            this.label4.TabIndex = 3;
            this.label4.Text = "coordinate  system";
            this.label4.TextAlign = ContentAlignment.MiddleLeft;
            this.label1.Location = new Point(0x10, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x40, 0x10);
            this.label1.TabIndex = 2;
            this.label1.Text = "Export to";
            this.label1.TextAlign = ContentAlignment.MiddleRight;
            this.cmbxUpAxis.Items.AddRange(new object[] { "X_UP", "Y_UP", "Z_UP" });
            this.cmbxUpAxis.Location = new Point(0x58, 0x10);
            this.cmbxUpAxis.Name = "cmbxUpAxis";
            this.cmbxUpAxis.Size = new Size(120, 0x15);
            this.cmbxUpAxis.TabIndex = 1;
            this.btnPreview.Location = new Point(0x270, 0x10);
            this.btnPreview.Name = "btnPreview";
            this.btnPreview.TabIndex = 0x3f;
            this.btnPreview.Text = "Preview";
            this.btnMoveDownOne.Anchor = AnchorStyles.Bottom;
            this.btnMoveDownOne.Image = (Image) manager.GetObject("btnMoveDownOne.Image");
            this.btnMoveDownOne.Location = new Point(0x3c8, 0x1a8);
            this.btnMoveDownOne.Name = "btnMoveDownOne";
            this.btnMoveDownOne.Size = new Size(0x18, 0x10);
            this.btnMoveDownOne.TabIndex = 0x3d;
            this.btnMoveUpOne.Anchor = AnchorStyles.Bottom;
            this.btnMoveUpOne.Image = (Image) manager.GetObject("btnMoveUpOne.Image");
            this.btnMoveUpOne.Location = new Point(0x3c8, 0x198);
            this.btnMoveUpOne.Name = "btnMoveUpOne";
            this.btnMoveUpOne.Size = new Size(0x18, 0x10);
            this.btnMoveUpOne.TabIndex = 60;
            this.btnDelete.Anchor = AnchorStyles.Bottom;
            this.btnDelete.Location = new Point(0x238, 0x198);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new Size(0x41, 0x17);
            this.btnDelete.TabIndex = 0x35;
            this.btnDelete.Text = "Remove";
            this.btnRename.Anchor = AnchorStyles.Bottom;
            this.btnRename.Location = new Point(492, 0x198);
            this.btnRename.Name = "btnRename";
            this.btnRename.Size = new Size(0x44, 0x17);
            this.btnRename.TabIndex = 0x34;
            this.btnRename.Text = "Rename";
            this.listView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listView1.Columns.AddRange(new ColumnHeader[] { this.chdrAnimationSetName, this.chdrOriginalName, this.chdrKeysScale, this.chdrMaxKeys, this.columnHeader1 });
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.listView1.HideSelection = false;
            this.listView1.LabelEdit = true;
            this.listView1.Location = new Point(488, 0x30);
            this.listView1.Name = "listView1";
            this.listView1.Size = new Size(0x1f8, 352);
            this.listView1.TabIndex = 0x33;
            this.listView1.View = View.Details;
            this.chdrAnimationSetName.Text = "Animation Name";
            this.chdrAnimationSetName.Width = 150;
            this.chdrOriginalName.Text = "Original Name";
            this.chdrOriginalName.Width = 110;
            this.chdrKeysScale.Text = "Keys/Scale";
            this.chdrKeysScale.Width = 70;
            this.chdrMaxKeys.Text = "Total Keys";
            this.chdrMaxKeys.Width = 0x3e;
            this.columnHeader1.Text = "Sampling Space";
            this.columnHeader1.Width = 0x59;
            this.label2.Location = new Point(496, 24);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x80, 0x10);
            this.label2.TabIndex = 50;
            this.label2.Text = "Animations to export";
            this.label2.TextAlign = ContentAlignment.MiddleLeft;
            this.label5.Location = new Point(240, 24);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0x58, 0x10);
            this.label5.TabIndex = 0x31;
            this.label5.Text = "Animations";
            this.label5.TextAlign = ContentAlignment.MiddleLeft;
            this.btnSelect.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.btnSelect.Image = (Image) manager.GetObject("btnSelect.Image");
            this.btnSelect.Location = new Point(0x1c8, 120);
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new Size(0x19, 0x17);
            this.btnSelect.TabIndex = 0x30;
            this.treeViewAnimationList.AllowDrop = true;
            this.treeViewAnimationList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.treeViewAnimationList.HideSelection = false;
            this.treeViewAnimationList.ImageList = this.imageListAnimationList;
            this.treeViewAnimationList.Location = new Point(0xe8, 0x30);
            this.treeViewAnimationList.Name = "treeViewAnimationList";
            this.treeViewAnimationList.Size = new Size(0xd8, 400);
            this.treeViewAnimationList.TabIndex = 0x2f;
            this.imageListAnimationList.ImageSize = new Size(0x10, 0x10);
            this.imageListAnimationList.ImageStream = (ImageListStreamer) manager.GetObject("imageListAnimationList.ImageStream");
            this.imageListAnimationList.TransparentColor = Color.Transparent;
            this.label3.Location = new Point(0x10, 24);
            this.label3.Name = "label3";
            this.label3.Size = new Size(160, 0x10);
            this.label3.TabIndex = 0x41;
            this.label3.Text = "Animation source objects";
            this.label3.TextAlign = ContentAlignment.MiddleLeft;
            this.treeViewCharacter.AllowDrop = true;
            this.treeViewCharacter.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.treeViewCharacter.HideSelection = false;
            this.treeViewCharacter.ImageIndex = -1;
            this.treeViewCharacter.Indent = 0x13;
            this.treeViewCharacter.ItemHeight = 0x10;
            this.treeViewCharacter.Location = new Point(8, 0x30);
            this.treeViewCharacter.Name = "treeViewCharacter";
            this.treeViewCharacter.SelectedImageIndex = -1;
            this.treeViewCharacter.Size = new Size(0xd8, 400);
            this.treeViewCharacter.TabIndex = 0x42;
            this.label12.Anchor = AnchorStyles.Bottom;
            this.label12.Location = new Point(0x370, 0x1b0);
            this.label12.Name = "label12";
            this.label12.Size = new Size(0x58, 14);
            this.label12.TabIndex = 0x44;
            this.label12.Text = "Sampling Space";
            this.cmbxPositionControlType.Anchor = AnchorStyles.Bottom;
            this.cmbxPositionControlType.BackColor = Color.WhiteSmoke;
            this.cmbxPositionControlType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbxPositionControlType.Items.AddRange(new object[] { "Object", "World" });
            this.cmbxPositionControlType.Location = new Point(880, 0x198);
            this.cmbxPositionControlType.Name = "cmbxPositionControlType";
            this.cmbxPositionControlType.Size = new Size(0x58, 0x15);
            this.cmbxPositionControlType.TabIndex = 0x43;
            this.label11.Anchor = AnchorStyles.Bottom;
            this.label11.Location = new Point(0x2f1, 0x1b0);
            this.label11.Name = "label11";
            this.label11.Size = new Size(0x52, 14);
            this.label11.TabIndex = 70;
            this.label11.Text = "Keys/Scale";
            this.nudKeysPerScale.Anchor = AnchorStyles.Bottom;
            this.nudKeysPerScale.BackColor = Color.WhiteSmoke;
            this.nudKeysPerScale.Location = new Point(0x2f0, 0x198);
            this.nudKeysPerScale.Maximum = new decimal(new int[] { 10, 0, 0, 0 });
            this.nudKeysPerScale.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.nudKeysPerScale.Name = "nudKeysPerScale";
            this.nudKeysPerScale.Size = new Size(0x45, 20);
            this.nudKeysPerScale.TabIndex = 0x45;
            this.nudKeysPerScale.Value = new decimal(new int[] { 1, 0, 0, 0 });
            this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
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
            this.groupBox1.Location = new Point(8, 0x48);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(0x3e8, 0x1c8);
            this.groupBox1.TabIndex = 0x49;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Animations To Export";
            base.AutoScaleBaseSize = new Size(5, 13);
            base.ClientSize = new Size(0x3f8, 0x216);
            base.Controls.Add(this.groupBox1);
            base.Controls.Add(this.groupBox2);
            base.Controls.Add(this.btnOK);
            base.FormBorderStyle = FormBorderStyle.Sizable;
            base.Icon = (Icon) manager.GetObject("$this.Icon");
            base.MinimizeBox = false;
            base.MinimumSize = new Size(0x198, 0x1f0);
            base.Name = "SMDExportForm";
            this.Text = "Export To .smd File";
            base.TopMost = false;
            base.Load += new EventHandler(this.ColladaExportForm_Load);
            this.groupBox2.ResumeLayout(false);
            this.nudKeysPerScale.EndInit();
            this.groupBox1.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// The ListView passes a null Label when the edit is cancelled without change, which is
        /// rejected here. A label is also rejected when longer than 100 characters, blank after
        /// trimming, or equal to any existing export name; renaming an item to its own current name
        /// counts as a repeat and is cancelled. Names with characters the storer rejects refresh
        /// the scene and cancel; otherwise the trimmed text is stored in the set at e.Item.
        /// </summary>
        private void listView1_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            if ((((e.Label != null) && ((e.Label.Length > 100) || (this.IsNameRepeated(e.Label.Trim()) || (e.Label.Trim() == string.Empty)))) || ((e.Label == null) || (e.Label.Trim() == string.Empty))) || this.IsNameRepeated(e.Label.Trim()))
            {
                e.CancelEdit = true;
            }
            else if (AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(e.Label, true))
            {
                base.RefreshScene();
                e.CancelEdit = true;
            }
            else
            {
                ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[e.Item];
                set.name = e.Label.Trim();
            }
        }

        /// <summary>
        /// Loads the first selected set's settings into the Keys/Scale spinner and Sampling Space
        /// box; Static maps to index 0 (Object), anything else to index 1 (World). The spinner only
        /// takes 1 to 10, so a keysPerScale outside that range makes setting Value throw. These
        /// controls are not focused here, so their change handlers do not write the values back.
        /// </summary>
        private void listView1_MouseUp(object sender, MouseEventArgs e)
        {
            if ((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count > 0))
            {
                int index = this.listView1.SelectedIndices[0];
                if ((index > -1) && (index < this.animationSets.Count))
                {
                    ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                    this.nudKeysPerScale.Value = set.keysPerScale;
                    if (set.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static)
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
        /// Reuses the mouse-up handler so keyboard selection also syncs the controls; that handler
        /// reads neither argument, so passing null is allowed.
        /// </summary>
        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.listView1_MouseUp(null, null);
        }

        /// <summary>
        /// Acts only when the box has focus, so changes made in code by listView1_MouseUp are
        /// ignored. Index 0 sets Static and index 1 Dynamic on every selected set, and column 4 of
        /// each row gets the matching item text.
        /// </summary>
        private void cmbxPositionControlType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (((this.cmbxPositionControlType.ContainsFocus && (this.cmbxPositionControlType.SelectedIndex > -1)) && ((this.cmbxPositionControlType.SelectedIndex < 2) && (this.listView1.SelectedIndices != null))) && (this.listView1.SelectedIndices.Count > 0))
            {
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                    if (this.cmbxPositionControlType.SelectedIndex == 0)
                    {
                        set.positionType = ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static;
                    }
                    else
                    {
                        set.positionType = ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic;
                    }
                    ListViewItem item = this.listView1.Items[index];
                    item.SubItems[4].Text = (string) this.cmbxPositionControlType.Items[this.cmbxPositionControlType.SelectedIndex];
                }
            }
        }

        /// <summary>
        /// Remembers the value on entry so the lost-focus check can skip the write when nothing
        /// changed.
        /// </summary>
        private void nudKeysPerScale_GotFocus(object sender, EventArgs e)
        {
            this.keysPerScaleSave = this.nudKeysPerScale.Value;
        }

        /// <summary>
        /// Applies a value typed into the spinner, which may not have been applied while typing,
        /// once focus leaves the control and its children and the value differs from the one saved
        /// on entry.
        /// </summary>
        private void nudKeysPerScale_LostFocus(object sender, EventArgs e)
        {
            if (!this.nudKeysPerScale.ContainsFocus && (this.nudKeysPerScale.Value != this.keysPerScaleSave))
            {
                this.SetKeysPerSecondFromControl();
            }
        }

        /// <summary>
        /// Spinner arrow clicks raise this while focused and apply at once; changes made in code
        /// happen without focus and are ignored.
        /// </summary>
        private void nudKeysPerScale_ValueChanged(object sender, EventArgs e)
        {
            if (this.nudKeysPerScale.Focused)
            {
                this.SetKeysPerSecondFromControl();
            }
        }

        /// <summary>
        /// Clears dsCharacterIndividual, fills the character tree, then walks it to the fourth
        /// level and removes every node whose characterType is not "StandardObject". The nodes are
        /// collected first and removed afterwards because removing during a foreach over the same
        /// Nodes collection would break the enumeration.
        /// </summary>
        private void PopulateTypeAndCharacterTreeNodes()
        {
            this.dsCharacterIndividual = null;
            BaseExplorerOperation.PopulateCharacterTreeView(false, false, true, true, false, false, false, this.treeViewCharacter, this.dsCharacterList, ref this.characterNodeOfcurrentCharacterDataSet, ref this.dsCharacterIndividual, this.studioName, this.projectName, this.groupName, this.genericName, this.meshName);
            foreach (TreeNode node in this.treeViewCharacter.Nodes)
            {
                foreach (TreeNode node2 in node.Nodes)
                {
                    foreach (TreeNode node3 in node2.Nodes)
                    {
                        ArrayList list = new ArrayList();
                        foreach (TreeNode node4 in node3.Nodes)
                        {
                            if (((BaseExplorerOperation.TVCNodeAttribute) node4).characterType != "StandardObject")
                            {
                                list.Add(node4);
                            }
                        }
                        foreach (TreeNode node5 in list)
                        {
                            node5.Remove();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a row with the columns name, original name, keys per scale, total keys and
        /// sampling space. Total keys is keysPerScale × maxScaleReading + 1, counting both end
        /// frames; for 3 keys per scale and a reading of 40 it shows 121. The sampling text is
        /// taken from the combo box items so the row matches the box labels.
        /// </summary>
        private ListViewItem CreateListViewItem(ModelFormatConverter.AnimationSampler.AnimationSet aniSet)
        {
            ListViewItem item = new ListViewItem(aniSet.name);
            item.SubItems.Add(aniSet.originalName);
            item.SubItems.Add(aniSet.keysPerScale.ToString());
            int num = (aniSet.keysPerScale * aniSet.maxScaleReading) + 1;
            item.SubItems.Add(num.ToString());
            if (aniSet.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Static)
            {
                item.SubItems.Add((string) this.cmbxPositionControlType.Items[0]);
                return item;
            }
            item.SubItems.Add((string) this.cmbxPositionControlType.Items[1]);
            return item;
        }

        /// <summary>
        /// Compares the trimmed name exactly, case-sensitively, against every export name,
        /// including the one being renamed.
        /// </summary>
        private bool IsNameRepeated(string newName)
        {
            newName = newName.Trim();
            foreach (ModelFormatConverter.AnimationSampler.AnimationSet set in this.animationSets)
            {
                if (set.name == newName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Overridden with an empty body, so the base implementation does not run when this handler
        /// is called for this form.
        /// </summary>
        protected override void FrontOperationForm_Enter(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Replaces the static settings with a new instance instead of changing the old one.
        /// </summary>
        private void SaveCustInfo()
        {
            custInfo = new CustInfo();
            custInfo.upAxisIndex = this.cmbxUpAxis.SelectedIndex;
            custInfo.attachAllMeshesToRootBone = this.cbxAttachAllMeshToRootBone.Checked;
        }

        /// <summary>
        /// Writes each listed set's keysPerScale and position type back to the matching ActionTable
        /// row of its character's data. Character data is loaded once for each run of consecutive
        /// sets sharing a characterID and written only if a value changed; IDs 5, 5, 7, 5 load
        /// character 5, then 7, then 5 again, each earlier write finishing before the reload.
        /// Finally the selected character's data is reloaded so later adds read the stored values.
        /// </summary>
        private void SaveExportInfo()
        {
            int num;
            DataSet dsCI = null;
            int characterID = -1;
            bool flag = false;
            foreach (ModelFormatConverter.AnimationSampler.AnimationSet set in this.animationSets)
            {
                if ((dsCI == null) || (characterID != set.characterID))
                {
                    // A different character is about to load, so the previous one is written if
                    // changed and then disposed.
                    if (dsCI != null)
                    {
                        if (flag)
                        {
                            AnimationStorer.WriteCharacterIndividualDataSet(dsCI);
                        }
                        dsCI.Dispose();
                    }
                    dsCI = AnimationStorer.GetCharacterIndividualDataSet(set.characterID);
                    characterID = set.characterID;
                    flag = false;
                }
                if (dsCI != null)
                {
                    for (num = 0; num < dsCI.Tables["ActionTable"].Rows.Count; num++)
                    {
                        DataRow drAction = dsCI.Tables["ActionTable"].Rows[num];
                        // Only the first row matching type, group and original name is updated;
                        // the break stops at it.
                        if ((((string) drAction["TypeName"]) == set.typeName) && (((string) drAction["GroupName"]) == set.groupName) && (((string) drAction["Name"]) == set.originalName))
                        {
                            // A DBNull cell counts as different, so the first export always stores
                            // an explicit value.
                            if ((drAction["KeysPerScale"] == DBNull.Value) || (((int) drAction["KeysPerScale"]) != set.keysPerScale))
                            {
                                flag = true;
                                drAction["KeysPerScale"] = set.keysPerScale;
                            }
                            if ((drAction["DynamicPosition"] == DBNull.Value) || (((bool) drAction["DynamicPosition"]) != (set.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic)))
                            {
                                flag = true;
                                drAction["DynamicPosition"] = set.positionType == ModelFormatConverter.AnimationSampler.AnimationSet.PositionType.Dynamic;
                            }
                            break;
                        }
                    }
                }
            }
            // Flushes the last character, which the loop leaves pending because no later set
            // triggers the switch.
            if (dsCI != null)
            {
                if (flag)
                {
                    AnimationStorer.WriteCharacterIndividualDataSet(dsCI);
                }
                dsCI.Dispose();
            }
            this.dsCharacterIndividual = AnimationStorer.GetCharacterIndividualDataSet(this.selectedCharacterID);
        }

        /// <summary>
        /// Applies the spinner value, cut to an int, to every selected set and refreshes columns 2
        /// and 3 of each row; with value 4 and a reading of 40 the total becomes 161.
        /// </summary>
        private void SetKeysPerSecondFromControl()
        {
            int num = (int) this.nudKeysPerScale.Value;
            if ((this.listView1.SelectedIndices != null) && (this.listView1.SelectedIndices.Count > 0))
            {
                for (int i = 0; i < this.listView1.SelectedIndices.Count; i++)
                {
                    int index = this.listView1.SelectedIndices[i];
                    ModelFormatConverter.AnimationSampler.AnimationSet set = (ModelFormatConverter.AnimationSampler.AnimationSet) this.animationSets[index];
                    set.keysPerScale = num;
                    ListViewItem item = (ListViewItem) this.listView1.Items[index];
                    item.SubItems[2].Text = set.keysPerScale.ToString();
                    int num4 = (set.keysPerScale * set.maxScaleReading) + 1;
                    item.SubItems[3].Text = num4.ToString();
                }
            }
        }

        /// <summary>
        /// Scrolls the animation tree so the selected node stays visible, which matters after
        /// btnSelect_Click moves the selection to the next sibling.
        /// </summary>
        private void treeViewAnimationList_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node != null)
            {
                e.Node.EnsureVisible();
            }
        }

        /// <summary>
        /// Detects a double click by hand on animation-level nodes, two levels deep: a second left
        /// press on the same node within BaseAppForm.MouseBtnDoubleClickInterval milliseconds runs
        /// the add button's logic. Presses on type or group nodes neither trigger an add nor reset
        /// the saved node and time.
        /// </summary>
        private void treeViewAnimationList_MouseDown(object sender, MouseEventArgs e)
        {
            if ((this.treeViewAnimationList.Nodes != null) && (e.Button == MouseButtons.Left))
            {
                TreeNode nodeAt = ((TreeView) sender).GetNodeAt(e.X, e.Y);
                if (((nodeAt != null) && (nodeAt.Parent != null)) && (nodeAt.Parent.Parent != null))
                {
                    if (nodeAt == this.selectedAnimationNodeSave)
                    {
                        DateTime now = DateTime.Now;
                        TimeSpan span = (TimeSpan) (now - this.selectedAnimationNodeSelectTimeSave);
                        if (span.TotalMilliseconds < BaseAppForm.MouseBtnDoubleClickInterval)
                        {
                            this.btnSelect_Click(null, null);
                        }
                    }
                    this.selectedAnimationNodeSave = nodeAt;
                    this.selectedAnimationNodeSelectTimeSave = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Root, type or group nodes clear the character choice to -1 and empty the animation tree.
        /// A character node looks up its character ID and reloads dsCharacterIndividual by
        /// reference; the animation tree is rebuilt only when the ID differs from the previous one,
        /// so selecting the same character again keeps its tree and selection.
        /// </summary>
        private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
        {
            BaseExplorerOperation.TVCNodeAttribute attribute = (BaseExplorerOperation.TVCNodeAttribute) e.Node;
            if ((attribute.isRootNode || attribute.isTypeNode) || attribute.isGroupNode)
            {
                this.selectedCharacterID = -1;
                this.treeViewAnimationList.Nodes.Clear();
            }
            else if (attribute.isCharacterNode)
            {
                int meshID;
                float num3;
                int selectedCharacterID = this.selectedCharacterID;
                BaseExplorerOperation.FindSelectedCharacterIDAndMeshID(this.dsCharacterList, ref this.dsCharacterIndividual, attribute, out this.selectedCharacterID, out meshID, out num3);
                if (this.selectedCharacterID != selectedCharacterID)
                {
                    BaseExplorerOperation.PopulateAnimationList(this.treeViewAnimationList, this.dsCharacterList, this.dsEngage, this.dsCharacterIndividual, null, null, null);
                }
            }
        }

        /// <summary>
        /// Default upAxisIndex 2 selects the third cmbxUpAxis item, Z_UP, until the user picks
        /// another and exports.
        /// </summary>
        public class CustInfo
        {
            public int upAxisIndex = 2;
            public bool attachAllMeshesToRootBone;
        }
    }
}
