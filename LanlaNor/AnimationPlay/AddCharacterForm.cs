/*
 * A dialog for editing a play set, built from three trees: library characters on the left, the
 * animations of the selected play set character in the middle, and the set itself on the right.
 * Add, remove and rename actions change playSet.characterInfos in place, then rebuild the right
 * tree through PopulatePlaySetTree. Selecting a node there raises AfterSelect, which runs
 * UpdateControls to reload the middle tree and enable the buttons. Keys are held as strings and
 * mirrored into DirectInput Key values by GetKey. A separate shortcut key window reads and writes
 * the selected animation's key through GetCurrentAnimationKey and SetAnimationKey.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;

using LanlaNor;
using LanlaNor.AnimationDesign;
using TVCNodeAttribute = LanlaNor.AnimationDesign.BaseExplorerOperation.TVCNodeAttribute;
using AnimationNode = LanlaNor.AnimationDesign.BaseExplorerOperation.AnimationNode;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// Edits the player's play set: characters are picked from the library, their animations
	/// added with a key and speed each. The set can be saved to and opened from the play set
	/// explorer. On OK, playSet holds the edited set.
	/// </summary>
	public class AddCharacterForm : FrontOperationForm
	{
		// Library tree path selected when the dialog last closed (kept for the session and in
		// the registry by the window).
		public static string characterRootNodeTextSave = null;
		public static string characterTypeNodeTextSave = null;
		public static string characterGroupNodeTextSave = null;
		public static string characterNodeTextSave = null;
		/// <summary>
		/// Set to null when the added library node had no mesh node.
		/// </summary>
		public static string characterMeshNodeTextSave = null;

		/// <summary>
		/// Edited in place. Open Set can swap in a different set object, so after the dialog closes
		/// the set to use is this field, not the object passed to the constructor.
		/// </summary>
		public AnimationPlaySet playSet;
		public DataSet dsCharacterList;
		/// <summary>
		/// Created by the first Shortcut Key click, reused by later clicks, and closed by OK.
		/// </summary>
		public AnimationShortCutKeyForm animationShortCutKeyForm;

		private DataSet dsEngage;
		/// <summary>
		/// Data set of one library character. UpdateControls reuses it while its ID matches the
		/// selected character and reloads it otherwise. The explorer helpers also replace it
		/// through ref. btnAddAnimation_Click reads its ActionTable.
		/// </summary>
		private DataSet dsCharacter;
		private TreeNode characterNodeOfDataSet;

		private TreeView treeViewCharacter;
		private TreeView treeViewAnimation;
		private TreeView treeViewPlaySet;
		private Label lblLibrary;
		private Label lblAnimations;
		private Label lblPlaySet;
		private Button btnAddCharacter;
		private Button btnAddAnimation;
		private Button btnRemove;
		private Button btnKey;
		private Label lblName;
		private TextBox txtName;
		private Label lblSpeed;
		private NumericUpDown numSpeed;
		private Button btnOpenSet;
		private Button btnSaveSet;
		private Button btnOK;
		private Button btnCancel;
		private System.ComponentModel.Container components = null;

		public AddCharacterForm()
		{
			InitializeComponent();
		}

		public AddCharacterForm(AnimationPlayGraphicWindow graphicWindow, AnimationPlaySet playSet)
			: base(graphicWindow, null)
		{
			InitializeComponent();
			this.playSet = playSet;
			if (this.playSet.characterInfos == null) this.playSet.characterInfos = new ArrayList();
			// Must run before the tree is shown: it fills the Key of every animation from its
			// strKey.
			SetKeysFromStrings();

			dsCharacterList = AnimationStorer.GetCharacterListDataSet();
			dsEngage = AnimationStorer.GetEngageActionDataSet();
			this.treeViewCharacter.ImageList = this.imageListCharacterList;

			// The saved *TextSave path is handed over, so the library tree reopens on the node
			// last used to add a character.
			BaseExplorerOperation.PopulateCharacterTreeView(false, true, true, false, true, false, false,
				treeViewCharacter, dsCharacterList, ref characterNodeOfDataSet, ref dsCharacter,
				characterRootNodeTextSave, characterTypeNodeTextSave, characterGroupNodeTextSave,
				characterNodeTextSave, characterMeshNodeTextSave);
			PopulatePlaySetTree(null);
			UpdateControls();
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
		/// <summary>
		/// The speed box runs from 0.01 to 10, in steps of 0.1 with two decimals. The fourth int of
		/// each decimal array carries the scale: 65536 is scale 1, so {1,0,0,65536} is 0.1; 131072
		/// is scale 2, so {1,0,0,131072} is 0.01. Double-clicking a library or animation node calls
		/// the matching Add handler.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblLibrary = new System.Windows.Forms.Label();
			this.lblAnimations = new System.Windows.Forms.Label();
			this.lblPlaySet = new System.Windows.Forms.Label();
			this.treeViewCharacter = new System.Windows.Forms.TreeView();
			this.treeViewAnimation = new System.Windows.Forms.TreeView();
			this.treeViewPlaySet = new System.Windows.Forms.TreeView();
			this.btnAddCharacter = new System.Windows.Forms.Button();
			this.btnAddAnimation = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.btnKey = new System.Windows.Forms.Button();
			this.lblName = new System.Windows.Forms.Label();
			this.txtName = new System.Windows.Forms.TextBox();
			this.lblSpeed = new System.Windows.Forms.Label();
			this.numSpeed = new System.Windows.Forms.NumericUpDown();
			this.btnOpenSet = new System.Windows.Forms.Button();
			this.btnSaveSet = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numSpeed)).BeginInit();
			this.SuspendLayout();
			// 
			// lblLibrary
			// 
			this.lblLibrary.Location = new System.Drawing.Point(8, 8);
			this.lblLibrary.Size = new System.Drawing.Size(200, 16);
			this.lblLibrary.Text = "Characters";
			// 
			// lblAnimations
			// 
			this.lblAnimations.Location = new System.Drawing.Point(216, 8);
			this.lblAnimations.Size = new System.Drawing.Size(200, 16);
			this.lblAnimations.Text = "Animations";
			// 
			// lblPlaySet
			// 
			this.lblPlaySet.Location = new System.Drawing.Point(424, 8);
			this.lblPlaySet.Size = new System.Drawing.Size(232, 16);
			this.lblPlaySet.Text = "Play set";
			// 
			// treeViewCharacter
			// 
			this.treeViewCharacter.HideSelection = false;
			this.treeViewCharacter.Location = new System.Drawing.Point(8, 24);
			this.treeViewCharacter.Name = "treeViewCharacter";
			this.treeViewCharacter.Size = new System.Drawing.Size(200, 300);
			this.treeViewCharacter.TabIndex = 0;
			this.treeViewCharacter.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewCharacter_AfterSelect);
			this.treeViewCharacter.DoubleClick += new System.EventHandler(this.btnAddCharacter_Click);
			// 
			// treeViewAnimation
			// 
			this.treeViewAnimation.HideSelection = false;
			this.treeViewAnimation.Location = new System.Drawing.Point(216, 24);
			this.treeViewAnimation.Name = "treeViewAnimation";
			this.treeViewAnimation.Size = new System.Drawing.Size(200, 300);
			this.treeViewAnimation.TabIndex = 1;
			this.treeViewAnimation.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewAnimation_AfterSelect);
			this.treeViewAnimation.DoubleClick += new System.EventHandler(this.btnAddAnimation_Click);
			// 
			// treeViewPlaySet
			// 
			this.treeViewPlaySet.HideSelection = false;
			this.treeViewPlaySet.Location = new System.Drawing.Point(424, 24);
			this.treeViewPlaySet.Name = "treeViewPlaySet";
			this.treeViewPlaySet.Size = new System.Drawing.Size(232, 240);
			this.treeViewPlaySet.TabIndex = 2;
			this.treeViewPlaySet.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewPlaySet_AfterSelect);
			// 
			// btnAddCharacter
			// 
			this.btnAddCharacter.Location = new System.Drawing.Point(8, 332);
			this.btnAddCharacter.Name = "btnAddCharacter";
			this.btnAddCharacter.Size = new System.Drawing.Size(200, 23);
			this.btnAddCharacter.TabIndex = 3;
			this.btnAddCharacter.Text = "Add Character >>";
			this.btnAddCharacter.Click += new System.EventHandler(this.btnAddCharacter_Click);
			// 
			// btnAddAnimation
			// 
			this.btnAddAnimation.Location = new System.Drawing.Point(216, 332);
			this.btnAddAnimation.Name = "btnAddAnimation";
			this.btnAddAnimation.Size = new System.Drawing.Size(200, 23);
			this.btnAddAnimation.TabIndex = 4;
			this.btnAddAnimation.Text = "Add Animation >>";
			this.btnAddAnimation.Click += new System.EventHandler(this.btnAddAnimation_Click);
			// 
			// lblName
			// 
			this.lblName.Location = new System.Drawing.Point(424, 272);
			this.lblName.Size = new System.Drawing.Size(48, 20);
			this.lblName.Text = "Name";
			// 
			// txtName
			// 
			this.txtName.Location = new System.Drawing.Point(472, 270);
			this.txtName.Name = "txtName";
			this.txtName.Size = new System.Drawing.Size(184, 20);
			this.txtName.TabIndex = 5;
			this.txtName.Leave += new System.EventHandler(this.txtName_Leave);
			// 
			// lblSpeed
			// 
			this.lblSpeed.Location = new System.Drawing.Point(424, 300);
			this.lblSpeed.Size = new System.Drawing.Size(48, 20);
			this.lblSpeed.Text = "Speed";
			// 
			// numSpeed
			// 
			this.numSpeed.DecimalPlaces = 2;
			this.numSpeed.Increment = new decimal(new int[] {1, 0, 0, 65536});
			this.numSpeed.Location = new System.Drawing.Point(472, 298);
			this.numSpeed.Maximum = new decimal(new int[] {10, 0, 0, 0});
			this.numSpeed.Minimum = new decimal(new int[] {1, 0, 0, 131072});
			this.numSpeed.Name = "numSpeed";
			this.numSpeed.Size = new System.Drawing.Size(64, 20);
			this.numSpeed.TabIndex = 6;
			this.numSpeed.Value = new decimal(new int[] {1, 0, 0, 0});
			this.numSpeed.ValueChanged += new System.EventHandler(this.numSpeed_ValueChanged);
			// 
			// btnKey
			// 
			this.btnKey.Location = new System.Drawing.Point(544, 297);
			this.btnKey.Name = "btnKey";
			this.btnKey.Size = new System.Drawing.Size(112, 23);
			this.btnKey.TabIndex = 7;
			this.btnKey.Text = "Shortcut Key...";
			this.btnKey.Click += new System.EventHandler(this.btnKey_Click);
			// 
			// btnRemove
			// 
			this.btnRemove.Location = new System.Drawing.Point(424, 332);
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.Size = new System.Drawing.Size(232, 23);
			this.btnRemove.TabIndex = 8;
			this.btnRemove.Text = "Remove";
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// btnOpenSet
			// 
			this.btnOpenSet.Location = new System.Drawing.Point(8, 372);
			this.btnOpenSet.Name = "btnOpenSet";
			this.btnOpenSet.Size = new System.Drawing.Size(100, 23);
			this.btnOpenSet.TabIndex = 9;
			this.btnOpenSet.Text = "Open Set...";
			this.btnOpenSet.Click += new System.EventHandler(this.btnOpenSet_Click);
			// 
			// btnSaveSet
			// 
			this.btnSaveSet.Location = new System.Drawing.Point(116, 372);
			this.btnSaveSet.Name = "btnSaveSet";
			this.btnSaveSet.Size = new System.Drawing.Size(100, 23);
			this.btnSaveSet.TabIndex = 10;
			this.btnSaveSet.Text = "Save Set...";
			this.btnSaveSet.Click += new System.EventHandler(this.btnSaveSet_Click);
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(500, 372);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(75, 23);
			this.btnOK.TabIndex = 11;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(581, 372);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 12;
			this.btnCancel.Text = "Cancel";
			// 
			// AddCharacterForm
			// 
			this.AcceptButton = this.btnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(664, 403);
			this.Controls.Add(this.lblLibrary);
			this.Controls.Add(this.lblAnimations);
			this.Controls.Add(this.lblPlaySet);
			this.Controls.Add(this.treeViewCharacter);
			this.Controls.Add(this.treeViewAnimation);
			this.Controls.Add(this.treeViewPlaySet);
			this.Controls.Add(this.btnAddCharacter);
			this.Controls.Add(this.btnAddAnimation);
			this.Controls.Add(this.lblName);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.lblSpeed);
			this.Controls.Add(this.numSpeed);
			this.Controls.Add(this.btnKey);
			this.Controls.Add(this.btnRemove);
			this.Controls.Add(this.btnOpenSet);
			this.Controls.Add(this.btnSaveSet);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Name = "AddCharacterForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Play Set - Add Characters and Animations";
			((System.ComponentModel.ISupportInitialize)(this.numSpeed)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		#region play set tree

		/// <summary>
		/// On an animation node the parent's tag is used, so the character is found whichever level
		/// is selected.
		/// </summary>
		private MasterCharacterInfo SelectedCharacterInfo
		{
			get
			{
				TreeNode node = treeViewPlaySet.SelectedNode;
				if (node == null) return null;
				if (node.Tag is AnimationInfo) node = node.Parent;
				return node.Tag as MasterCharacterInfo;
			}
		}

		/// <summary>
		/// Null while a character node is selected; only animation nodes carry an AnimationInfo.
		/// </summary>
		private AnimationInfo SelectedAnimationInfo
		{
			get
			{
				TreeNode node = treeViewPlaySet.SelectedNode;
				return node == null ? null : node.Tag as AnimationInfo;
			}
		}

		private static string GetAnimationNodeText(AnimationInfo aniInfo)
		{
			// Example: key "A", name "Walk", speed 1.5 gives "<A> Walk  x1.5". At speed 1 the
			// suffix is dropped ("<A> Walk"), and an empty key gives "<> Walk".
			return "<" + aniInfo.strKey + "> " + aniInfo.aniName + (aniInfo.speed != 1 ? "  x" + aniInfo.speed.ToString("0.##") : string.Empty);
		}

		/// <summary>
		/// Rebuilds the play set tree: one node per character, its animations below.
		/// </summary>
		private void PopulatePlaySetTree(object selectedTag)
		{
			treeViewPlaySet.BeginUpdate();
			treeViewPlaySet.Nodes.Clear();
			// selectedTag is matched by reference. A tag that is not in the set leaves nothing
			// selected.
			TreeNode selected = null;
			foreach (MasterCharacterInfo characterInfo in playSet.characterInfos)
			{
				TreeNode characterNode = new TreeNode(characterInfo.characterName);
				characterNode.Tag = characterInfo;
				treeViewPlaySet.Nodes.Add(characterNode);
				if (characterInfo == selectedTag) selected = characterNode;

				if (characterInfo.animationInfos != null)
				{
					foreach (AnimationInfo aniInfo in characterInfo.animationInfos)
					{
						TreeNode aniNode = new TreeNode(GetAnimationNodeText(aniInfo));
						aniNode.Tag = aniInfo;
						characterNode.Nodes.Add(aniNode);
						if (aniInfo == selectedTag) selected = aniNode;
					}
				}
				characterNode.Expand();
			}
			treeViewPlaySet.EndUpdate();
			// Selecting a node raises AfterSelect, which runs UpdateControls. Assigning null to an
			// already empty selection raises nothing, so that case calls UpdateControls itself.
			treeViewPlaySet.SelectedNode = selected;
			if (selected == null) UpdateControls();
		}

		/// <summary>
		/// Shows the library animations of the selected play set character, and the name, speed
		/// and key of the selection.
		/// </summary>
		private void UpdateControls()
		{
			MasterCharacterInfo characterInfo = SelectedCharacterInfo;
			AnimationInfo aniInfo = SelectedAnimationInfo;

			treeViewAnimation.Nodes.Clear();
			if (characterInfo != null)
			{
				// The set stores a GUID, but the library is keyed by int ID. If the character is
				// not in CharacterTable (-1), the middle tree stays empty.
				int characterID = GetCharacterID(characterInfo.characterGuid);
				if (characterID != -1)
				{
					// Reloads only when the cached data set belongs to another character, which
					// saves a read for each selection under the same character.
					if (dsCharacter == null || AnimationStorer.GetCharacterIDFromCharacterIndividualDataSet(dsCharacter) != characterID)
					{
						dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
					}
					BaseExplorerOperation.PopulateAnimationList(treeViewAnimation, dsCharacterList, dsEngage, dsCharacter, string.Empty, string.Empty, string.Empty);
					treeViewAnimation.ExpandAll();
				}
			}

			txtName.Enabled = (characterInfo != null);
			txtName.Text = (characterInfo != null ? characterInfo.characterName : string.Empty);
			numSpeed.Enabled = (aniInfo != null);
			if (aniInfo != null)
			{
				// NumericUpDown throws outside Minimum..Maximum, so the stored speed is clamped
				// first. A speed of 20 shows as 10, and ValueChanged then writes 10 back into the
				// animation.
				numSpeed.Value = Math.Max(numSpeed.Minimum, Math.Min(numSpeed.Maximum, (decimal)aniInfo.speed));
			}
			btnKey.Enabled = (aniInfo != null);
			btnRemove.Enabled = (characterInfo != null);
			btnAddAnimation.Enabled = (characterInfo != null && treeViewAnimation.SelectedNode is AnimationNode && ((AnimationNode)treeViewAnimation.SelectedNode).isAnimationNode);

			TVCNodeAttribute libraryNode = treeViewCharacter.SelectedNode as TVCNodeAttribute;
			// The same test btnAddCharacter_Click applies: a character or mesh node whose
			// character is play-visible.
			btnAddCharacter.Enabled = (libraryNode != null && (libraryNode.isCharacterNode || libraryNode.isMeshNode) && libraryNode.characterNode.IsPlayVisible);

			if (animationShortCutKeyForm != null)
			{
				// Keeps the key window's check boxes in step with the new selection.
				animationShortCutKeyForm.SetKeyCheckBoxCheckeState();
			}
		}

		private int GetCharacterID(string characterGuid)
		{
			foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows)
			{
				// Exact, case-sensitive string comparison of GUIDs; the ID column is cast to int.
				if ((string)row["GUID"] == characterGuid) return (int)row["ID"];
			}
			return -1;
		}

		/// <summary>
		/// Keys are stored as strings ("A".."Z", empty for none); Escape stands for no key.
		/// </summary>
		private static Key GetKey(string strKey)
		{
			// "B" gives Key.B. Null, "", "ab" and "1" all give Key.Escape. Enum.Parse resolves the
			// letter by its Key member name.
			if (strKey == null || strKey.Length != 1 || strKey[0] < 'A' || strKey[0] > 'Z') return Key.Escape;
			return (Key)Enum.Parse(typeof(Key), strKey);
		}

		private void SetKeysFromStrings()
		{
			foreach (MasterCharacterInfo characterInfo in playSet.characterInfos)
			{
				if (characterInfo.animationInfos == null) continue;
				foreach (AnimationInfo aniInfo in characterInfo.animationInfos)
				{
					aniInfo.key = GetKey(aniInfo.strKey);
				}
			}
		}

		#endregion

		#region shortcut keys (AnimationShortCutKeyForm)

		/// <summary>
		/// The selected animation's key, and the keys of all animations of its character.
		/// </summary>
		public void GetCurrentAnimationKey(out string currentKey, out ArrayList usedKeyList)
		{
			currentKey = string.Empty;
			usedKeyList = new ArrayList();
			AnimationInfo aniInfo = SelectedAnimationInfo;
			MasterCharacterInfo characterInfo = SelectedCharacterInfo;
			if (aniInfo == null || characterInfo == null) return;

			currentKey = aniInfo.strKey;
			// The selected animation's own key is included here as well as in currentKey.
			foreach (AnimationInfo otherAniInfo in characterInfo.animationInfos)
			{
				if (otherAniInfo.strKey != null && otherAniInfo.strKey != string.Empty)
				{
					usedKeyList.Add(otherAniInfo.strKey);
				}
			}
		}

		public void SetAnimationKey(string key)
		{
			AnimationInfo aniInfo = SelectedAnimationInfo;
			if (aniInfo == null) return;

			// No check against other animations' keys is made here. Passing "" stores Key.Escape.
			aniInfo.strKey = key;
			aniInfo.key = GetKey(key);
			// Only the selected node is relabelled; the tree is not rebuilt, so the selection is
			// kept.
			treeViewPlaySet.SelectedNode.Text = GetAnimationNodeText(aniInfo);
		}

		private void btnKey_Click(object sender, System.EventArgs e)
		{
			if (SelectedAnimationInfo == null) return;
			// Only one key window exists per dialog; later clicks refresh and reactivate it.
			if (animationShortCutKeyForm == null)
			{
				animationShortCutKeyForm = new AnimationShortCutKeyForm(this, graphicWindow, this);
				animationShortCutKeyForm.Show();
			}
			else
			{
				animationShortCutKeyForm.SetKeyCheckBoxCheckeState();
				animationShortCutKeyForm.Activate();
			}
		}

		#endregion

		#region event handlers

		private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
		{
			TVCNodeAttribute node = e.Node as TVCNodeAttribute;
			// A character's mesh children are loaded on its first selection, when it has no child
			// nodes yet.
			if (node != null && node.isCharacterNode && node.Nodes.Count == 0)
			{
				BaseExplorerOperation.PopulatMeshListNodes(treeViewCharacter, node, dsCharacterList, ref characterNodeOfDataSet, ref dsCharacter);
			}
			UpdateControls();
		}

		private void treeViewAnimation_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// Only this button is updated. UpdateControls would clear the middle tree, including
			// the node just clicked.
			btnAddAnimation.Enabled = (SelectedCharacterInfo != null && e.Node is AnimationNode && ((AnimationNode)e.Node).isAnimationNode);
		}

		private void treeViewPlaySet_AfterSelect(object sender, TreeViewEventArgs e)
		{
			UpdateControls();
		}

		/// <summary>
		/// Adds the library character (or mesh) selected on the left to the set, under a name not
		/// yet used in the set. A new character has no start placement (startScale 0): the window
		/// places it on the ground at the origin.
		/// </summary>
		private void btnAddCharacter_Click(object sender, System.EventArgs e)
		{
			TVCNodeAttribute node = treeViewCharacter.SelectedNode as TVCNodeAttribute;
			// Checked again because a double-click on the tree reaches here whatever the button's
			// enabled state.
			if (node == null || !(node.isCharacterNode || node.isMeshNode) || !node.characterNode.IsPlayVisible) return;

			string characterGuid, meshGuid;
			DataSet dsSelected = null;
			BaseExplorerOperation.FindSelectedCharacterGUIDAndMeshGUID(dsCharacterList, ref dsSelected, node, out characterGuid, out meshGuid);
			if (characterGuid == null || meshGuid == null) return;

			string baseName = node.characterNode.Text;
			string name = baseName;
			// If "Knight" is taken the name becomes "Knight 2", then "Knight 3", and so on.
			for (int i = 2; ContainsCharacterName(name); i++)
			{
				name = baseName + " " + i.ToString();
			}

			MasterCharacterInfo characterInfo = new MasterCharacterInfo(name, characterGuid, meshGuid, Matrix.Identity, 0.0f);
			// Ensures a list exists, because btnAddAnimation_Click and GetCurrentAnimationKey loop
			// over it without a null check.
			if (characterInfo.animationInfos == null) characterInfo.animationInfos = new ArrayList();
			playSet.characterInfos.Add(characterInfo);

			// Remembers the library path, so the next dialog opens on it.
			characterRootNodeTextSave = node.rootNode.Text;
			characterTypeNodeTextSave = node.typeNode.Text;
			characterGroupNodeTextSave = node.groupNode.Text;
			characterNodeTextSave = node.characterNode.Text;
			characterMeshNodeTextSave = (node.meshNode != null ? node.meshNode.Text : null);

			// Selecting the new character makes UpdateControls load its animations into the middle
			// tree.
			PopulatePlaySetTree(characterInfo);
		}

		private bool ContainsCharacterName(string name)
		{
			foreach (MasterCharacterInfo characterInfo in playSet.characterInfos)
			{
				// Case-sensitive: "knight" and "Knight" count as different names.
				if (characterInfo.characterName == name) return true;
			}
			return false;
		}

		/// <summary>
		/// Adds the selected library animation to the selected play set character. Embedded
		/// actions play as embedded animations, all others as main animations. The first letter
		/// no other animation of the character uses becomes its key.
		/// </summary>
		private void btnAddAnimation_Click(object sender, System.EventArgs e)
		{
			MasterCharacterInfo characterInfo = SelectedCharacterInfo;
			AnimationNode node = treeViewAnimation.SelectedNode as AnimationNode;
			if (characterInfo == null || node == null || !node.isAnimationNode || dsCharacter == null) return;

			DataRow actionRow = null;
			// The middle-tree node carries only the action ID; the GUID and type name come from
			// the matching ActionTable row.
			foreach (DataRow row in dsCharacter.Tables["ActionTable"].Rows)
			{
				if ((int)row["ID"] == node.actionID)
				{
					actionRow = row;
					break;
				}
			}
			if (actionRow == null) return;

			string aniGuid = (string)actionRow["GUID"];
			foreach (AnimationInfo existing in characterInfo.animationInfos)
			{
				// An animation can be added to a character once; a second add of the same GUID
				// does nothing.
				if (existing.aniGuid == aniGuid) return;
			}

			MasterAnimationInfo aniInfo;
			if ((string)actionRow["TypeName"] == BoneAction.Type.Embeded.ToString())
			{
				aniInfo = new EmbededAnimationInfo(characterInfo, node.Text, aniGuid, BoneAction.Type.Embeded);
			}
			else
			{
				aniInfo = new MainAnimationInfo(characterInfo, node.Text, aniGuid, BoneAction.Type.Standard);
			}

			aniInfo.strKey = string.Empty;
			// With A and C taken, B is chosen. With all 26 letters taken, strKey stays empty and
			// the key is Escape.
			for (char c = 'A'; c <= 'Z'; c++)
			{
				bool used = false;
				foreach (AnimationInfo existing in characterInfo.animationInfos)
				{
					if (existing.strKey == c.ToString()) used = true;
				}
				if (!used)
				{
					aniInfo.strKey = c.ToString();
					break;
				}
			}
			aniInfo.key = GetKey(aniInfo.strKey);
			characterInfo.animationInfos.Add(aniInfo);

			// Selects the new animation, which enables Speed and Shortcut Key for it.
			PopulatePlaySetTree(aniInfo);
		}

		private void btnRemove_Click(object sender, System.EventArgs e)
		{
			AnimationInfo aniInfo = SelectedAnimationInfo;
			MasterCharacterInfo characterInfo = SelectedCharacterInfo;
			// With an animation selected, only that animation is removed and its character stays
			// selected. With a character selected, the character is removed together with all its
			// animations.
			if (aniInfo != null)
			{
				characterInfo.animationInfos.Remove(aniInfo);
				PopulatePlaySetTree(characterInfo);
			}
			else if (characterInfo != null)
			{
				playSet.characterInfos.Remove(characterInfo);
				PopulatePlaySetTree(null);
			}
		}

		private void txtName_Leave(object sender, System.EventArgs e)
		{
			MasterCharacterInfo characterInfo = SelectedCharacterInfo;
			string name = txtName.Text.Trim();
			// Blank or unchanged names are ignored, so calling this again after the name is
			// applied has no effect.
			if (characterInfo == null || name == string.Empty || name == characterInfo.characterName) return;

			if (ContainsCharacterName(name))
			{
				MessageBox.Show("Another character of the play set has this name.", "Play Set", MessageBoxButtons.OK, MessageBoxIcon.Error);
				txtName.Text = characterInfo.characterName;
				return;
			}
			characterInfo.characterName = name;
			// The rebuild keeps whichever node was selected: the animation, or else the character.
			PopulatePlaySetTree(SelectedAnimationInfo != null ? (object)SelectedAnimationInfo : characterInfo);
		}

		private void numSpeed_ValueChanged(object sender, System.EventArgs e)
		{
			AnimationInfo aniInfo = SelectedAnimationInfo;
			if (aniInfo == null) return;
			// Also fires when UpdateControls loads the value for a newly selected animation; it
			// then writes the same or clamped value back.
			aniInfo.speed = (float)numSpeed.Value;
			treeViewPlaySet.SelectedNode.Text = GetAnimationNodeText(aniInfo);
		}

		/// <summary>
		/// Replaces the set being edited with one chosen in the play set explorer.
		/// </summary>
		private void btnOpenSet_Click(object sender, System.EventArgs e)
		{
			AnimationPlaySetExplorer explorer = new AnimationPlaySetExplorer(true, playSet, graphicWindow, this);
			// The set is replaced only on OK and only by a different object.
			if (explorer.ShowDialog() == DialogResult.OK && explorer.playSet != null && explorer.playSet != playSet)
			{
				playSet = explorer.playSet;
				if (playSet.characterInfos == null) playSet.characterInfos = new ArrayList();
				SetKeysFromStrings();
				PopulatePlaySetTree(null);
			}
		}

		private void btnSaveSet_Click(object sender, System.EventArgs e)
		{
			// A pending name edit is applied before the set is saved.
			txtName_Leave(sender, e);
			AnimationPlaySetExplorer explorer = new AnimationPlaySetExplorer(false, playSet, graphicWindow, this);
			explorer.ShowDialog();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// Enter triggers the AcceptButton without moving focus, so Leave may not have run for
			// a pending name.
			txtName_Leave(sender, e);
			if (animationShortCutKeyForm != null)
			{
				// The key window acts on this dialog's selection, so it is closed along with the
				// dialog.
				animationShortCutKeyForm.Close();
			}
		}

		#endregion
	}
}
