/*
 * A tool-window explorer for animation play sets, shown as a studio > project > group > set tree.
 * It works in one of two modes, chosen by the constructor flag: save mode stores the held playSet
 * under a typed name in the selected group, and retrieval mode loads the chosen set into playSet
 * and sets DialogResult to OK. Load reads the studio table and play-set data set from the storers,
 * builds the tree, and restores the last path saved in static fields by the Closed handler.
 * Context-menu edits, label renames and drag-drop moves first call a CharacterAnimationPlayStorer
 * method on that shared data set and table. They change the tree only after that call returns
 * without an exception.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.IO;

using LanlaNor;
using LanlaNor.AnimationDesign;
using AnimationPlayTreeNode = LanlaNor.AnimationDesign.BaseExplorerOperation.AnimationPlayTreeNode;
using TreeNodeSorter = LanlaNor.AnimationDesign.BaseExplorerOperation.TreeNodeSorter;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// Built on FrontOperationForm, whose graphicWindow, CanRenderAllTime, UpdateScene and
	/// RefreshScene members this form uses. Around each message box, CanRenderAllTime is raised
	/// before the box and lowered after it.
	/// </summary>
	public class AnimationPlaySetExplorer : FrontOperationForm
	{
		#region windows form designer variables
        /// <summary>
        /// Every node in this tree is cast to AnimationPlayTreeNode by the handlers below, so only
        /// nodes of that type may be added to it.
        /// </summary>
        public TreeView treeViewAnimationPlaySet;
        /// <summary>
        /// Holds the name a play set is saved under. It is hidden in retrieval mode and prefilled
        /// by Load or by clicking a set node in save mode.
        /// </summary>
        private TextBox txtAnimationName;
        /// <summary>
        /// Its caption and action follow the mode: as Save it runs SaveAnimationSet, and as Select
        /// it runs OpenAnimationSet.
        /// </summary>
        private Button btnSave;
        private Label lblAniSetName;
        /// <summary>
        /// Shared by every node. MouseDown decides which items are visible before each opening and
        /// detaches the menu while a label is being edited.
        /// </summary>
        private ContextMenu contextMenu1;
        private MenuItem mnuRename;
        private MenuItem mnuDelete;
        private MenuItem mnuSelect;
        private MenuItem mnuNewProject;
        private MenuItem mnuNewGroup;
        private MenuItem mnuHideStudio;
        private MenuItem mnuUnhideStudio;
        private MainMenu mainMenu1;
        private MenuItem menuItem1;
        private MenuItem menuItem3;
        private MenuItem menuItem2;
        private ImageList imageListPlaySet;
        private System.ComponentModel.IContainer components;

        // use this to record the last project name opened, might be useful
        // all other variables are released after operations
        // but this one is saved across application use time
        private static string studioNameSave = null;
        /// <summary>
        /// Together with studioNameSave, these static fields are written by the Closed handler from
        /// the selected node's ancestors and read by the Load handler, so a new explorer reopens at
        /// the same path; a null entry leaves that level unselected.
        /// </summary>
        private static string projectNameSave = null;
        private static string groupNameSave = null;
        private static string setNameSave = null;
		#endregion

		#region Constructors
		/// <summary>
		/// Leaves playSet null and retreavingPlaySet false. Load reads playSet.setGuid after
		/// populating the tree, so playSet must be assigned before the form is shown, or Load's
		/// catch shows the load-failure message.
		/// </summary>
		public AnimationPlaySetExplorer()
		{
			InitializeComponent();
		}

        /// <summary>
        /// A true retreavingPlaySet selects retrieval mode, which hides the name label and box and
        /// captions the button Select. False selects save mode, where playSet is the set to be
        /// stored.
        /// </summary>
        public AnimationPlaySetExplorer(bool retreavingPlaySet, AnimationPlaySet playSet, 
            BaseGraphicWindow graphicWindow,
            FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
		{
			InitializeComponent();
            this.playSet = playSet;
            this.retreavingPlaySet = retreavingPlaySet;

            if (this.retreavingPlaySet)
            {
                this.lblAniSetName.Visible = false;
                this.txtAnimationName.Visible = false;
                this.btnSave.Text = "Select";
            }
            else
            {
                this.lblAniSetName.Visible = true;
                this.txtAnimationName.Visible = true;
                this.btnSave.Text = "Save";
            }
		}
		#endregion
 
		#region Property Name : DataSet dsAnimationPlaySetList
		/// <summary>
		/// Private data holders
		/// </summary>
		public AnimationPlaySet playSet;
		/// <summary>
		/// Filled once in Load and passed to every storer call. Its PlaySetTable rows carry the
		/// SetGuid, StudioGuid, projectName, GroupName and SetName columns read in Load.
		/// </summary>
		private DataSet dsAnimationPlaySetList;
		/// <summary>
		/// Studio table that goes with the data set into each storer call. Load uses it to turn a
		/// row's StudioGuid into a studio name.
		/// </summary>
		private DataTable dtStudioList;
		/// <summary>
		/// The mode flag fixed in the constructor, consulted by the button, the mouse handler and
		/// Load.
		/// </summary>
		private bool retreavingPlaySet;
		#endregion

		#region Method Name : Dispose
		/// <summary>
		/// Dispose Method
		/// </summary>
		/// <param name="disposing">bool</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing)
			{
				if(components != null)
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AnimationPlaySetExplorer));
			this.treeViewAnimationPlaySet = new System.Windows.Forms.TreeView();
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.mnuSelect = new System.Windows.Forms.MenuItem();
			this.mnuRename = new System.Windows.Forms.MenuItem();
			this.mnuDelete = new System.Windows.Forms.MenuItem();
			this.mnuNewProject = new System.Windows.Forms.MenuItem();
			this.mnuNewGroup = new System.Windows.Forms.MenuItem();
			this.mnuHideStudio = new System.Windows.Forms.MenuItem();
			this.mnuUnhideStudio = new System.Windows.Forms.MenuItem();
			this.txtAnimationName = new System.Windows.Forms.TextBox();
			this.btnSave = new System.Windows.Forms.Button();
			this.lblAniSetName = new System.Windows.Forms.Label();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.imageListPlaySet = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// imageListCharacterList
			// 
			this.imageListCharacterList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListCharacterList.ImageStream")));
			// 
			// treeViewAnimationPlaySet
			// 
			this.treeViewAnimationPlaySet.AllowDrop = true;
			this.treeViewAnimationPlaySet.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.treeViewAnimationPlaySet.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.treeViewAnimationPlaySet.ContextMenu = this.contextMenu1;
			this.treeViewAnimationPlaySet.HideSelection = false;
			this.treeViewAnimationPlaySet.ImageList = this.imageListPlaySet;
			this.treeViewAnimationPlaySet.Indent = 19;
			this.treeViewAnimationPlaySet.ItemHeight = 16;
			this.treeViewAnimationPlaySet.Location = new System.Drawing.Point(2, 41);
			this.treeViewAnimationPlaySet.Name = "treeViewAnimationPlaySet";
			this.treeViewAnimationPlaySet.Size = new System.Drawing.Size(352, 375);
			this.treeViewAnimationPlaySet.TabIndex = 1;
			this.treeViewAnimationPlaySet.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewAnimationPlaySet_MouseDown);
			this.treeViewAnimationPlaySet.DragOver += new System.Windows.Forms.DragEventHandler(this.treeViewAnimationPlaySet_DragOver);
			this.treeViewAnimationPlaySet.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeViewAnimationPlaySet_AfterLabelEdit);
			this.treeViewAnimationPlaySet.MouseMove += new System.Windows.Forms.MouseEventHandler(this.treeViewAnimationPlaySet_MouseMove);
			this.treeViewAnimationPlaySet.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeViewAnimationPlaySet_DragDrop);
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.mnuSelect,
																						 this.mnuRename,
																						 this.mnuDelete,
																						 this.mnuNewProject,
																						 this.mnuNewGroup,
																						 this.mnuHideStudio,
																						 this.mnuUnhideStudio});
			// 
			// mnuSelect
			// 
			this.mnuSelect.Index = 0;
			this.mnuSelect.Text = "Select";
			this.mnuSelect.Click += new System.EventHandler(this.mnuSelect_Click);
			// 
			// mnuRename
			// 
			this.mnuRename.Index = 1;
			this.mnuRename.Text = "Rename";
			this.mnuRename.Click += new System.EventHandler(this.mnuRename_Click);
			// 
			// mnuDelete
			// 
			this.mnuDelete.Index = 2;
			this.mnuDelete.Text = "Delete";
			this.mnuDelete.Click += new System.EventHandler(this.mnuDelete_Click);
			// 
			// mnuNewProject
			// 
			this.mnuNewProject.Index = 3;
			this.mnuNewProject.Text = "New project folder";
			this.mnuNewProject.Click += new System.EventHandler(this.mnuNewProject_Click);
			// 
			// mnuNewGroup
			// 
			this.mnuNewGroup.Index = 4;
			this.mnuNewGroup.Text = "New group folder";
			this.mnuNewGroup.Click += new System.EventHandler(this.mnuNewGroup_Click);
			// 
			// mnuHideStudio
			// 
			this.mnuHideStudio.Index = 5;
			this.mnuHideStudio.Text = "Hide this studio folder";
			this.mnuHideStudio.Click += new System.EventHandler(this.mnuHideStudio_Click);
			// 
			// mnuUnhideStudio
			// 
			this.mnuUnhideStudio.Index = 6;
			this.mnuUnhideStudio.Text = "Unhide studio folers";
			this.mnuUnhideStudio.Click += new System.EventHandler(this.mnuUnhideStudio_Click);
			// 
			// txtAnimationName
			// 
			this.txtAnimationName.Location = new System.Drawing.Point(122, 11);
			this.txtAnimationName.Name = "txtAnimationName";
			this.txtAnimationName.Size = new System.Drawing.Size(144, 20);
			this.txtAnimationName.TabIndex = 2;
			this.txtAnimationName.Text = "";
			// 
			// btnSave
			// 
			this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSave.Location = new System.Drawing.Point(272, 9);
			this.btnSave.Name = "btnSave";
			this.btnSave.Size = new System.Drawing.Size(80, 23);
			this.btnSave.TabIndex = 3;
			this.btnSave.Text = "Save";
			this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
			// 
			// lblAniSetName
			// 
			this.lblAniSetName.Location = new System.Drawing.Point(10, 11);
			this.lblAniSetName.Name = "lblAniSetName";
			this.lblAniSetName.Size = new System.Drawing.Size(104, 16);
			this.lblAniSetName.TabIndex = 4;
			this.lblAniSetName.Text = "animation set name";
			this.lblAniSetName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem3,
																					  this.menuItem2});
			this.menuItem1.Text = "File";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 0;
			this.menuItem3.Text = "Unhide hidden studios";
			this.menuItem3.Click += new System.EventHandler(this.mnuUnhideStudio_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "Close";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// imageListPlaySet
			// 
			this.imageListPlaySet.ImageSize = new System.Drawing.Size(16, 16);
			this.imageListPlaySet.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListPlaySet.ImageStream")));
			this.imageListPlaySet.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// AnimationPlaySetExplorer
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(356, 418);
			this.Controls.Add(this.lblAniSetName);
			this.Controls.Add(this.btnSave);
			this.Controls.Add(this.txtAnimationName);
			this.Controls.Add(this.treeViewAnimationPlaySet);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Name = "AnimationPlaySetExplorer";
			this.Text = "Animation Play Set Explorer";
			this.Load += new System.EventHandler(this.AnimationPlaySetExplorer_Load);
			this.Closed += new System.EventHandler(this.AnimationPlaySetExplorer_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		#region ProcessUtil methods

		#region Method Name : Form_Load
		/// <summary>
		/// Form_Load Method
		/// </summary>
		/// <param name="sender">Object</param>
		/// <param name="e">eventArgs</param>
		private void AnimationPlaySetExplorer_Load(object sender, EventArgs e)
		{
			// Any exception while loading, populating or locating the selection lands in the
			// catch, which only shows a message and leaves the tree as far as it got.
			try
			{
                dtStudioList =
                    AnimationStorer.GetStudioListTable();

                dsAnimationPlaySetList =
                    CharacterAnimationPlayStorer.GetAnimationPlayBaseDataSet();

                // Populates from the static path saved by the previous Closed event, so a reopened
                // explorer starts at the last selection. The guid match below may then replace
                // that selection.
                this.PopulateTreeNode(studioNameSave, projectNameSave, groupNameSave, setNameSave);

                // When the incoming set has a guid, this scans PlaySetTable for the row with that
                // SetGuid, maps its StudioGuid to a studio name and selects the node at studio >
                // project > group > set. Only the first matching row is used.
                if (playSet.setGuid != null &&
                    playSet.setGuid != string.Empty)
                {
                    foreach (DataRow row in dsAnimationPlaySetList.Tables["PlaySetTable"].Rows)
                    {
                        if ((string)row["SetGuid"] == playSet.setGuid)
                        {
                            treeViewAnimationPlaySet.SelectedNode =
                                TreeNodeSorter.FindTreeNodeCascade(
                                    this.treeViewAnimationPlaySet.Nodes,
                                    true,
                                    CharacterAnimationPlayStorer.FindStudioName(dtStudioList, (string)row["StudioGuid"]),
                                    (string)row["projectName"],
                                    (string)row["GroupName"],
                                    (string)row["SetName"]);

                            // In retrieval mode the name box is hidden, so only the selection is
                            // set. In save mode the stored name is prefilled, so pressing Save
                            // straight away finds a same-named sibling and takes the overwrite
                            // path.
                            if (this.retreavingPlaySet) break;

                            this.txtAnimationName.Text = (string)row["SetName"];
                            break;
                        }
                    }
                }
			}
			catch(Exception)
			{
				MessageBox.Show( "Failed to load data.\rFile may be removed or damaged.", "Loading Play Set Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

            // Applied whether or not loading succeeded.
            this.TopMost = true;
		}
		#endregion

        /// <summary>
        /// Rebuilds the tree through BaseExplorerOperation from dtStudioList and
        /// dsAnimationPlaySetList, with the four names as the path to select. Both holders must
        /// already be loaded, as Load does first.
        /// </summary>
        public void PopulateTreeNode(string studioName, string projectName, string groupName, string setName)
        {
            BaseExplorerOperation.PopulateAnimationPlaySetTreeNode(
                this.treeViewAnimationPlaySet,
                this.dtStudioList, 
                this.dsAnimationPlaySetList, 
                studioName, 
                projectName,
                groupName,
                setName,
                false);
        }

        /// <summary>
        /// Dispatches on the mode. The double-click check and the Select menu item also call it,
        /// passing nulls, which it never reads.
        /// </summary>
        private void btnSave_Click(object sender, System.EventArgs e)
		{
            if (!this.retreavingPlaySet)
            {
                this.SaveAnimationSet();
            }
            else
            {
                this.OpenAnimationSet();
            }
		}

        /// <summary>
        /// Saves the held playSet under the trimmed text-box name, inside the group of the selected
        /// node. Without a selection nothing happens; a studio or project node gets the
        /// select-a-path error. On success the form closes.
        /// </summary>
        private void SaveAnimationSet()
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                if (n.isGroupNode ||
                    n.isSetNode)
                {
                    // groupNode is the enclosing group, or the node itself when a group is
                    // selected. Its Parent and Parent.Parent supply the project and studio names
                    // for the storer call below.
                    TreeNode parentNode = n.groupNode;

                    // take the value from the text box
                    string name = this.txtAnimationName.Text.Trim();

                    //WRITE PLAY SET TO DATASETS AND SAVE TO FILE, PROVIDE PROTECTION TO OVERRIDES
                    //CHECK TO SEE PROTECTION
                    if (n.isSetNode &&
                        n.Text == name &&
                        n.NodeFont != null &&
                        n.NodeFont.Style == FontStyle.Underline)
                    {
                        // Reached when a set node is selected, its text equals the typed name, and
                        // it is underlined, which is the mark this form treats as override
                        // protection. The save is refused and the scene updated.
                        this.CanRenderAllTime = true;
                        MessageBox.Show("Can not override the existing play set, because it is override protected.\r Please use a different name.", "Saving Play Set", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.CanRenderAllTime = false;
                        this.UpdateScene();
                        return;
                    }
                    else
                    {
                        // A name that trims to empty falls through with no message, and the form
                        // stays open.
                        if (name != null &&
                            name != string.Empty)
                        {
                            // When the storer reports invalid characters or white space, the scene
                            // is refreshed and the text is selected and focused for correction,
                            // and nothing is written.
                            if (AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(name, true))
                            {
                                this.RefreshScene();
                                txtAnimationName.SelectAll();
                                txtAnimationName.Focus();
                                return;
                            }
                            // Becomes true only when a sibling in the target group already has
                            // this name and the user confirms. It is then passed to
                            // AddAnimationPlayDataSet.
                            bool overrideRow = false;

                            // check if the node is already existed
                            foreach (TreeNode t in parentNode.Nodes)
                            {
                                // Exact, case-sensitive comparison: 'Walk' and 'walk' count as
                                // different sets here. A protected sibling blocks the save even
                                // when a different node is selected.
                                if (t.Text == name)
                                {
                                    if (t.NodeFont != null &&
                                        t.NodeFont.Style == FontStyle.Underline)
                                    {
                                        this.CanRenderAllTime = true;
                                        MessageBox.Show("Can not override the existing play set, because it is override protected.\r Please use a different name.", "Saving Play Set", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        this.CanRenderAllTime = false;
                                        this.UpdateScene();
                                        return;
                                    }
                                    // ask to overrider
                                    this.CanRenderAllTime = true;
                                    // Answering No returns with nothing written and the form still
                                    // open. Yes records the override and stops scanning at the
                                    // first match.
                                    if (DialogResult.No ==
                                        MessageBox.Show("Are you sure you want to overwrite this play set ?", string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                                    {
                                        return;
                                    }
                                    overrideRow = true;
                                    break;
                                }
                            }

                            // On success playSet is cleared and the form closes, which also
                            // records the selection path in the Closed handler. On failure the
                            // exception text is shown and the form stays open with playSet intact.
                            try
                            {
                                // now find the parameter for adding data row
                                CharacterAnimationPlayStorer.AddAnimationPlayDataSet(
                                    this.dsAnimationPlaySetList,
                                    this.dtStudioList,
                                    overrideRow,
                                    parentNode.Parent.Parent.Text,
                                    parentNode.Parent.Text,
                                    parentNode.Text,
                                    name,
                                    this.playSet);

                                // the playset is not used, dispose it
                                this.playSet = null;
                                this.Close();
                            }
                            catch (Exception exc)
                            {
                                MessageBox.Show(exc.ToString());
                            }
                        }
                    }

                }
                else
                {
                    this.CanRenderAllTime = true;
                    MessageBox.Show("Please select or create a path.", "Saving Animation Play Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.CanRenderAllTime = false;
                }
            }
        }

        /// <summary>
        /// Only a set node is accepted. The storer looks the set up by its four ancestor names; a
        /// non-null result replaces playSet, and DialogResult is then set to OK whichever way that
        /// went. Any exception is swallowed, leaving DialogResult unchanged.
        /// </summary>
        private void OpenAnimationSet()
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                if (n.isSetNode)
                {
                    try
                    {
                        AnimationPlaySet p =
                            CharacterAnimationPlayStorer.GetAnimationSet(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text,
                                n.groupNode.Text,
                                n.setNode.Text);

                        if (p != null)
                        {
                            this.playSet = p;
                        }

                        // Setting DialogResult closes the form when it was shown with ShowDialog,
                        // and returns OK to the caller.
                        this.DialogResult = DialogResult.OK;
                    }
                    catch
                    {
                    }
                }
            }
        }

		#endregion

        #region events for treeview

        // clicking event
        private TreeNode selectedSetNodeSave = null;
        /// <summary>
        /// Paired with selectedSetNodeSave to detect a second left press on the same set node
        /// within clickInterval milliseconds. In retrieval mode that second press acts as Select.
        /// </summary>
        private DateTime selectedSetNodeSelectTimeSave;
        /// <summary>
        /// Resets the context menu on every press: all items are hidden, then shown by node kind on
        /// a right press. A left press records the node for dragging and, in retrieval mode, feeds
        /// the double-click check.
        /// </summary>
        private void treeViewAnimationPlaySet_MouseDown(object sender, MouseEventArgs e)
        {
            // prepare to show the context menu
            this.treeViewAnimationPlaySet.ContextMenu = this.contextMenu1;

            // hide all menu items
            foreach (MenuItem item in this.contextMenu1.MenuItems)
            {
                item.Visible = false;
            }

            // if editing, do not show context menu
            if (((TreeView)sender).SelectedNode != null &&
                ((TreeView)sender).SelectedNode.IsEditing)
            {
                // Detaching the menu during a label edit stops a right click from opening it over
                // the edit box. The next press reattaches it.
                treeViewAnimationPlaySet.ContextMenu = null;
                return;
            }

            // if there is no nodes, show unhide folder menu
            if (this.treeViewAnimationPlaySet.Nodes.Count == 0)
            {
                // With an empty tree only the unhide item is offered, and only on a right press; a
                // left press leaves every item hidden.
                if (e.Button == MouseButtons.Right)
                {
                    // hide all the menu first
                    foreach (MenuItem item in this.contextMenu1.MenuItems)
                    {
                        item.Visible = false;
                    }
                    this.mnuUnhideStudio.Visible = true;
                }
            }
            else
            {
                // GetNodeAt returns null over blank space, which leaves every item hidden, so the
                // menu opens empty.
                TreeNode node = ((TreeView)sender).GetNodeAt(e.X, e.Y);
                if (node != null)
                {
                    AnimationPlayTreeNode n = (AnimationPlayTreeNode)node;

                    if (!this.retreavingPlaySet &&
                        n.isSetNode)
                    {
                        // In save mode a press with either button on a set copies its name into
                        // the box, so saving without editing it overwrites that set after
                        // confirmation.
                        this.txtAnimationName.Text = n.Text;
                    }

                    //detect node selected twice
                    //this event will fire before construction dialog
                    //so it works
                    if (this.retreavingPlaySet &&
                        node != null &&
                        e.Button == MouseButtons.Left &&
                        n.isSetNode)
                    {
                        // Example: if clickInterval were 500, two presses on the same set 300 ms
                        // apart trigger Select, while presses 700 ms apart only restart the
                        // timing. A press on a different set just becomes the new reference.
                        if (node == this.selectedSetNodeSave)
                        {
                            TimeSpan t = DateTime.Now - this.selectedSetNodeSelectTimeSave;
                            if (t.TotalMilliseconds < clickInterval)
                            {
                                this.btnSave_Click(null, null);
                            }
                        }
                        this.selectedSetNodeSave = node;
                        this.selectedSetNodeSelectTimeSave = DateTime.Now;
                    }

                    // record current selected node for drag drop procedure
                    if (e.Button == MouseButtons.Left)
                    {
                        // This node becomes the drag candidate that MouseMove starts dragging
                        // while the left button stays down.
                        this.dragDropNodeSave = node;
                    }

                    // if pressing the right button, show context menu
                    if (e.Button == MouseButtons.Right)
                    {
                        ((TreeView)sender).SelectedNode = node;

                        // Underlined nodes are protected, so Rename is disabled for them. Delete
                        // is never disabled here.
                        if (((TreeView)sender).SelectedNode.NodeFont != null &&
                            ((TreeView)sender).SelectedNode.NodeFont.Style == FontStyle.Underline)
                            this.mnuRename.Enabled = false;
                        else
                            this.mnuRename.Enabled = true;

                        // Studios offer new projects and hiding. Projects offer new sibling
                        // projects and child groups. Groups offer new sibling groups. Only sets
                        // show Select, in either mode; in save mode Select runs the save path.
                        if (n.isStudioNode)
                        {
                            this.mnuNewProject.Visible = true;
                            this.mnuHideStudio.Visible = true;
                            this.mnuUnhideStudio.Visible = true;
                        }
                        else if (n.isProjectNode)
                        {
                            this.mnuRename.Visible = true;
                            this.mnuDelete.Visible = true;
                            this.mnuNewProject.Visible = true;
                            this.mnuNewGroup.Visible = true;
                        }
                        else if (n.isGroupNode)
                        {
                            this.mnuRename.Visible = true;
                            this.mnuDelete.Visible = true;
                            this.mnuNewGroup.Visible = true;
                        }
                        else if (n.isSetNode)
                        {
                            this.mnuSelect.Visible = true;
                            this.mnuRename.Visible = true;
                            this.mnuDelete.Visible = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates and applies a rename begun by mnuRename_Click. A null label, as on a cancelled
        /// edit, changes nothing.
        /// </summary>
        private void treeViewAnimationPlaySet_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // switch off editing 
            treeViewAnimationPlaySet.LabelEdit = false;

            if (e.Label != null)
            {
                // A blank label is cancelled, and the old text stays.
                if (e.Label.Trim() == string.Empty)
                {
                    e.CancelEdit = true;
                    return;
                }

                string val = e.Label.Trim();

                // When the storer reports invalid characters or white space, the scene is
                // refreshed and the edit cancelled.
                if (AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(val, true))
                {
                    this.RefreshScene();
                    e.CancelEdit = true;
                    return;
                }

                if (val == string.Empty) e.CancelEdit = true;

                // check if the node already exist
                AnimationPlayTreeNode n = (AnimationPlayTreeNode)e.Node;

                // compare if different
                if (e.Node.Parent != null)
                {
                    // Any sibling with the same text cancels the edit, and that includes the node
                    // itself, whose Text is still the old name. Example: renaming 'Walk' to ' Walk
                    // ' trims to 'Walk', matches itself, and is rejected with no storer call. Root
                    // nodes have no parent and skip this check.
                    foreach (TreeNode t in e.Node.Parent.Nodes)
                    {
                        if (t.Text == val)
                        {
                            e.CancelEdit = true;
                        }
                    }
                }

                if (!e.CancelEdit)
                {
                    try
                    {
                        // The storer receives the old path read from the node, whose Text has not
                        // changed yet, followed by the new name.
                        if (n.isProjectNode)
                        {
                            CharacterAnimationPlayStorer.RenameProject(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text,
                                val);
                        }
                        else if (n.isGroupNode)
                        {
                            CharacterAnimationPlayStorer.RenameGroup(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text,
                                n.groupNode.Text,
                                val);
                        }
                        else if (n.isSetNode)
                        {
                            CharacterAnimationPlayStorer.RenameAnimationSet(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text,
                                n.groupNode.Text,
                                n.setNode.Text,
                                val);
                        }
                    }
                    catch
                    {
                        // A storer failure cancels the edit, so the node keeps its old name.
                        e.CancelEdit = true;
                    }

                    // The text is assigned here and the edit then cancelled, so the tree does not
                    // apply e.Label itself, and the node keeps the trimmed value rather than the
                    // raw label.
                    if (!e.CancelEdit)
                    {
                        e.Node.Text = val;
                        e.CancelEdit = true;
                    }
                }
            }
        }

        // drag and drog mouse moving operation
        TreeNode dragDropNodeSave = null;
        /// <summary>
        /// Starts a drag when the mouse moves with the left button held over a recorded node.
        /// Studio nodes are never dragged, and the dragged node turns dark green.
        /// </summary>
        private void treeViewAnimationPlaySet_MouseMove(object sender, MouseEventArgs e)
        {
            // restore color when mouse up, though not valid here
            if (e.Button == MouseButtons.None)
            {
                // Moving with no button held restores the recorded node's colour and clears it.
                // This covers drags that end off the tree, where DragDrop does not run.
                if (this.dragDropNodeSave != null)
                    this.dragDropNodeSave.ForeColor = ((TreeView)sender).ForeColor;
                this.dragDropNodeSave = null;
            }

            if (e.Button == MouseButtons.Left &&
                this.dragDropNodeSave != null)
            {
                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.dragDropNodeSave;

                if (!n.isStudioNode)
                {
                    n.ForeColor = Color.DarkGreen;
                    ((TreeView)sender).DoDragDrop(n, DragDropEffects.Move);
                }
            }
        }

        // drag and drog over operation
        float dragOverTimeSave = 0f;
        /// <summary>
        /// Delegates to BaseExplorerOperation. dragOverTimeSave is passed by ref so its value
        /// persists between DragOver events. DragDrop uses the tree's SelectedNode as the target,
        /// so whatever is selected here decides where a node lands.
        /// </summary>
        private void treeViewAnimationPlaySet_DragOver(object sender, DragEventArgs e)
        {
            BaseExplorerOperation.PerformMovingNodeParentSelectionOnDragOver((TreeView)sender, e, typeof(AnimationPlayTreeNode), true, ref dragOverTimeSave
                , false, false);
        }

        // drag and drop ending
        private void treeViewAnimationPlaySet_DragDrop(object sender, DragEventArgs e)
        {
            // The target is the selected node, not the node under the cursor.
            TreeNode destination = ((TreeView)sender).SelectedNode;
            TreeNode source = (TreeNode)e.Data.GetData(typeof(AnimationPlayTreeNode));

            if (destination != null)
            {
                // Only three moves are handled: project onto studio, group onto project and set
                // onto group. Any other pairing just restores the source colour.
                AnimationPlayTreeNode s = (AnimationPlayTreeNode)source;
                AnimationPlayTreeNode d = (AnimationPlayTreeNode)destination;

                //drop project to studio
                if (s.isProjectNode && d.isStudioNode)
                {
                    // Dropping a project back on its own studio finds the project itself among the
                    // children and reports the name clash.
                    bool exist = false;
                    foreach (TreeNode t in d.Nodes)
                    {
                        if (s.Text == t.Text)
                        {
                            exist = true;
                            break;
                        }
                    }

                    if (!exist)
                    {
                        try
                        {
                            // The storer gets the source path and the destination studio before
                            // the tree changes. A failure is swallowed and leaves the tree as it
                            // was.
                            CharacterAnimationPlayStorer.RelocateProject(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                s.studioNode.Text,
                                s.projectNode.Text,
                                d.studioNode.Text);

                            // The existing node object is moved, so its whole subtree goes with
                            // it, and it stays selected.
                            s.Parent.Nodes.Remove(s);
                            d.Nodes.Add(s);
                            this.treeViewAnimationPlaySet.SelectedNode = s;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        this.CanRenderAllTime = true;
                        MessageBox.Show("Failed to move project folder.\rThe destination studio folder has an project folder with the same name.");
                        this.CanRenderAllTime = false;
                        this.UpdateScene();
                    }
                }

                //drop groups to projects
                else if (s.isGroupNode && d.isProjectNode)
                {
                    // Same duplicate-name rule as for projects, applied to the target project's
                    // groups.
                    bool exist = false;
                    foreach (TreeNode t in d.Nodes)
                    {
                        if (s.Text == t.Text)
                        {
                            exist = true;
                            break;
                        }
                    }

                    if (!exist)
                    {
                        try
                        {
                            // Passes the group's old studio, project and group, then the
                            // destination studio and project.
                            CharacterAnimationPlayStorer.RelocateGroup(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                s.studioNode.Text,
                                s.projectNode.Text,
                                s.groupNode.Text,
                                d.studioNode.Text,
                                d.projectNode.Text);

                            s.Parent.Nodes.Remove(s);
                            d.Nodes.Add(s);
                            this.treeViewAnimationPlaySet.SelectedNode = s;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        this.CanRenderAllTime = true;
                        MessageBox.Show("Failed to move group folder.\rThe destination project folder has an group folder with the same name.");
                        this.CanRenderAllTime = false;
                        this.UpdateScene();
                    }
                }

                //drop set to groups
                else if (s.isSetNode && d.isGroupNode)
                {
                    // Same rule again, applied to the sets in the target group.
                    bool exist = false;
                    foreach (TreeNode t in d.Nodes)
                    {
                        if (s.Text == t.Text)
                        {
                            exist = true;
                            break;
                        }
                    }

                    if (!exist)
                    {
                        try
                        {
                            // Passes the set's old four-level path, then the destination studio,
                            // project and group.
                            CharacterAnimationPlayStorer.RelocateAnimationSet(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                s.studioNode.Text,
                                s.projectNode.Text,
                                s.groupNode.Text,
                                s.setNode.Text,
                                d.studioNode.Text,
                                d.projectNode.Text,
                                d.groupNode.Text);

                            s.Parent.Nodes.Remove(s);
                            d.Nodes.Add(s);
                            this.treeViewAnimationPlaySet.SelectedNode = s;
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        this.CanRenderAllTime = true;
                        MessageBox.Show("Failed to move animaiton set.\rThe destination group folder has an animation set with the same name.");
                        this.CanRenderAllTime = false;
                        this.UpdateScene();
                    }
                }
            }

            // Resets the dragged node's dark green colour, whatever the outcome.
            source.ForeColor = ((TreeView)sender).ForeColor;
        }
        #endregion

        #region events for contextmenu and project treenode

        /// <summary>
        /// From a studio or project node, the name starts as 'New Project' and is made unique among
        /// the studio's existing projects by My3DUtil.GetUniqueName. The entry is then written, and
        /// the new node is added and selected.
        /// </summary>
        private void mnuNewProject_Click(object sender, System.EventArgs e)
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                string projectName = "New Project";

                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                if (n.isStudioNode ||
                    n.isProjectNode)
                {
                    string studioName = n.studioNode.Text;

                    System.Collections.ArrayList projectNames = new System.Collections.ArrayList();
                    foreach (TreeNode tn in n.studioNode.Nodes)
                    {
                        projectNames.Add(tn.Text);
                    }
                    projectName = My3DUtil.GetUniqueName(projectNames, projectName);

                    // WRITE TO DATASET
                    try
                    {
                        // If the storer throws, no node is added and nothing is shown.
                        CharacterAnimationPlayStorer.CreateNewProjectEntry(
                            this.dsAnimationPlaySetList,
                            this.dtStudioList,
                            studioName,
                            projectName);

                        AnimationPlayTreeNode t = new AnimationPlayTreeNode(projectName);
                        t.AddTo(n.studioNode.Nodes);
                        this.treeViewAnimationPlaySet.SelectedNode = t;
                        // Opens the label edit at once. A rename then goes through AfterLabelEdit
                        // and RenameProject, while cancelling keeps the generated name, which is
                        // already stored.
                        this.mnuRename_Click(null, null);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same flow for groups, with names checked against the project's existing groups, starting
        /// from 'New Group'.
        /// </summary>
        private void mnuNewGroup_Click(object sender, System.EventArgs e)
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                string groupName = "New Group";

                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                if (n.isProjectNode ||
                    n.isGroupNode)
                {
                    string studioName = n.studioNode.Text;
                    string projectName = n.projectNode.Text;

                    System.Collections.ArrayList groupNames = new System.Collections.ArrayList();
                    foreach (TreeNode tn in n.projectNode.Nodes)
                    {
                        groupNames.Add(tn.Text);
                    }
                    groupName = My3DUtil.GetUniqueName(groupNames, groupName);

                    // WRITE TO DATASET
                    try
                    {
                        CharacterAnimationPlayStorer.CreateNewGroupEntry(
                            this.dsAnimationPlaySetList,
                            this.dtStudioList,
                            studioName,
                            projectName,
                            groupName);

                        AnimationPlayTreeNode t = new AnimationPlayTreeNode(groupName);
                        t.AddTo(n.projectNode.Nodes);
                        this.treeViewAnimationPlaySet.SelectedNode = t;
                        this.mnuRename_Click(null, null);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation that names the full path built from Parent texts, for example
        /// 'Studio &gt; Intro &gt; Walk' for a set. The node is removed from the tree only after
        /// the storer call returns; a studio node matches no branch and nothing happens.
        /// </summary>
        private void mnuDelete_Click(object sender, System.EventArgs e)
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                if (n.isProjectNode)
                {
                    this.CanRenderAllTime = true;
                    // Yes deletes; No or a storer exception leaves both data and tree unchanged.
                    if (DialogResult.Yes ==
                        MessageBox.Show("Are you sure you want to delete '" + n.Parent.Text + " > " + n.Text + "' and all the contents it contains?", string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                    {
                        try
                        {
                            CharacterAnimationPlayStorer.DeleteProject(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text);

                            n.Parent.Nodes.Remove(n);
                        }
                        catch
                        {
                        }
                    }
                    this.CanRenderAllTime = false;
                }
                else if (n.isGroupNode)
                {
                    this.CanRenderAllTime = true;
                    if (DialogResult.Yes ==
                        MessageBox.Show("Are you sure you want to delete '" + n.Parent.Parent.Text + " > " + n.Parent.Text + " > " + n.Text + "' and all the contents it contains?", string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                    {
                        try
                        {
                            CharacterAnimationPlayStorer.DeleteGroup(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text,
                                n.groupNode.Text);

                            n.Parent.Nodes.Remove(n);
                        }
                        catch
                        {
                        }
                    }
                    this.CanRenderAllTime = false;
                }
                else if (n.isSetNode)
                {
                    this.CanRenderAllTime = true;
                    if (DialogResult.Yes ==
                        MessageBox.Show("Are you sure you want to delete '" + n.Parent.Parent.Parent.Text + " > " + n.Parent.Parent.Text + " > " + n.Parent.Text + " > " + n.Text + "'?", string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                    {
                        try
                        {
                            CharacterAnimationPlayStorer.DeleteAnimationSet(
                                this.dsAnimationPlaySetList,
                                this.dtStudioList,
                                n.studioNode.Text,
                                n.projectNode.Text,
                                n.groupNode.Text,
                                n.setNode.Text);

                            n.Parent.Nodes.Remove(n);
                        }
                        catch
                        {
                        }
                    }
                    this.CanRenderAllTime = false;
                }
            }
        }

        /// <summary>
        /// Follows the same mode dispatch as the button.
        /// </summary>
        private void mnuSelect_Click(object sender, System.EventArgs e)
        {
            this.btnSave_Click(null, null);
        }

        /// <summary>
        /// LabelEdit is switched on only for this one edit, and AfterLabelEdit switches it off
        /// again. Labels are therefore editable only through this item or right after a new node is
        /// created.
        /// </summary>
        private void mnuRename_Click(object sender, System.EventArgs e)
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                // switch on editing
                this.treeViewAnimationPlaySet.LabelEdit = true;
                // begin edit
                treeViewAnimationPlaySet.SelectedNode.BeginEdit();
            }
        }

        /// <summary>
        /// For a studio node, records the studio as hidden through the storer, then removes the
        /// node from the tree. Other selections and storer failures do nothing.
        /// </summary>
        private void mnuHideStudio_Click(object sender, System.EventArgs e)
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                try
                {
                    AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                    if (n.isStudioNode)
                    {
                        CharacterAnimationPlayStorer.AddHiddenStudio(
                            this.dsAnimationPlaySetList,
                            this.dtStudioList,
                            n.studioNode.Text);

                        n.Remove();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens the hidden-studio dialog modally, passing this form twice along with the shared
        /// data set and studio table.
        /// </summary>
        private void mnuUnhideStudio_Click(object sender, System.EventArgs e)
        {
            HiddenStudioFolderForm frmHiddenStudioFolder = new HiddenStudioFolderForm(
                graphicWindow, this, this.dsAnimationPlaySetList, this.dtStudioList, this);
            frmHiddenStudioFolder.ShowDialog();
        }

        #endregion

        /// <summary>
        /// Records the selected node's path in the static fields for the next Load. Each level
        /// whose node reference is null is stored as null, and with no selection all four fields
        /// are cleared.
        /// </summary>
        private void AnimationPlaySetExplorer_Closed(object sender, System.EventArgs e)
        {
            if (this.treeViewAnimationPlaySet.SelectedNode != null)
            {
                AnimationPlayTreeNode n = (AnimationPlayTreeNode)this.treeViewAnimationPlaySet.SelectedNode;

                studioNameSave = (n.studioNode == null ? null : n.studioNode.Text);
                projectNameSave = (n.projectNode == null ? null : n.projectNode.Text);
                groupNameSave = (n.groupNode == null ? null : n.groupNode.Text);
                setNameSave = (n.setNode == null ? null : n.setNode.Text);
            }
            else
            {
                studioNameSave = null;
                projectNameSave = null;
                groupNameSave = null;
                setNameSave = null;
            }
        }
        /// <summary>
        /// Double-click window compared with TotalMilliseconds in MouseDown. It is read from
        /// BaseAppForm when the form is constructed.
        /// </summary>
        int clickInterval = BaseAppForm.MouseBtnDoubleClickInterval;
        /// <summary>
        /// File &gt; Close. Closing saves no play set but still runs the Closed handler, which
        /// records the selected path.
        /// </summary>
        private void menuItem2_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
	}
}
