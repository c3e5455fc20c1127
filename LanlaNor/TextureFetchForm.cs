/*
 * Lets the user choose a texture from the stored characters. On Load the tree is filled from the
 * character list data set; picking a character node also fills in its mesh nodes. Each pick looks
 * up the character and mesh GUIDs and IDs, keeps them in the public selection fields, shows the
 * mesh thumbnail and passes the choice to OnTextureSelected. The No Texture button resets the same
 * fields and makes the same call with empty values, so the selection fields and the hook always
 * agree.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using LanlaNor.AnimationDesign;

namespace LanlaNor
{
	/// <summary>
	/// Picks a texture out of the library: the tree lists the mesh characters, a selected
	/// character or skin shows its thumbnail and is handed to OnTextureSelected.
	/// </summary>
	public class TextureFetchForm : FrontOperationForm
	{
		protected System.Windows.Forms.Panel panel1;
		protected System.Windows.Forms.PictureBox pictureBox1;
		protected System.Windows.Forms.TreeView treeViewCharacter;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnClear;

		/// <summary>
		/// -1 means no character or mesh is selected; ClearSelection and selections that resolve to
		/// no mesh leave these at -1.
		/// </summary>
		public int selectedCharacterID = -1;
		public int selectedMeshID = -1;
		public string selectedCharacterMeshName;

		/// <summary>
		/// These are kept for callers and subclasses; nothing in this class reads them.
		/// </summary>
		protected TextureContainerCharacter.TexturePack txPackInUse;
		protected TextureContainerCharacter textureContainerCharacter;
		/// <summary>
		/// dsCharacterList is the full list, while dsCharacter and characterNodeOfCharacterDataSet
		/// track the one character whose details were last loaded into the tree; they are passed by
		/// ref so the populate helpers can replace them.
		/// </summary>
		private DataSet dsCharacterList;
		private DataSet dsCharacter;
		private TreeNode characterNodeOfCharacterDataSet;

		public TextureFetchForm()
		{
			InitializeComponent();
		}

		public TextureFetchForm(BaseGraphicWindow graphicWindow, FrontOperationForm parentForm,
			TextureContainerCharacter.TexturePack txPackInUse, TextureContainerCharacter textureContainerCharacter)
			: base(graphicWindow, parentForm)
		{
			InitializeComponent();
			this.txPackInUse = txPackInUse;
			this.textureContainerCharacter = textureContainerCharacter;
			// The tree is filled on Load rather than here, so the storage is only read once the
			// form is shown.
			this.Load += new EventHandler(TextureFetchForm_Load);
		}

		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnClear = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.treeViewCharacter = new System.Windows.Forms.TreeView();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.btnOK);
			this.panel1.Controls.Add(this.btnCancel);
			this.panel1.Controls.Add(this.btnClear);
			this.panel1.Location = new System.Drawing.Point(226, 8);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(137, 300);
			// 
			// btnOK
			// 
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(8, 8);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(120, 23);
			this.btnOK.Text = "OK";
			// 
			// btnCancel
			// 
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(8, 40);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(120, 23);
			this.btnCancel.Text = "Cancel";
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(8, 72);
			this.btnClear.Name = "btnClear";
			this.btnClear.Size = new System.Drawing.Size(120, 23);
			this.btnClear.Text = "No Texture";
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// treeViewCharacter
			// 
			this.treeViewCharacter.HideSelection = false;
			this.treeViewCharacter.Location = new System.Drawing.Point(4, 8);
			this.treeViewCharacter.Name = "treeViewCharacter";
			this.treeViewCharacter.Size = new System.Drawing.Size(216, 300);
			this.treeViewCharacter.ImageList = this.imageListCharacterList;
			this.treeViewCharacter.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewCharacter_AfterSelect);
			// 
			// pictureBox1
			// 
			this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pictureBox1.Location = new System.Drawing.Point(4, 316);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(96, 96);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			// 
			// TextureFetchForm
			// 
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(367, 420);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.treeViewCharacter);
			this.Name = "TextureFetchForm";
			this.Text = "Texture";
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private void TextureFetchForm_Load(object sender, EventArgs e)
		{
			dsCharacterList = AnimationStorer.GetCharacterListDataSet();
			BaseExplorerOperation.PopulateCharacterTreeView(false, false, true, false, true, false, true,
				treeViewCharacter, dsCharacterList, ref characterNodeOfCharacterDataSet, ref dsCharacter,
				null, null, null, null, null);
		}

		private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
		{
			BaseExplorerOperation.TVCNodeAttribute node = e.Node as BaseExplorerOperation.TVCNodeAttribute;
			// Any other node kind is ignored, and the previous selection and thumbnail are left as
			// they are.
			if(node == null || !(node.isCharacterNode || node.isMeshNode))
			{
				return;
			}
			if(node.isCharacterNode)
			{
				// A character node has its mesh children filled in first, so the GUID lookup below
				// sees them.
				BaseExplorerOperation.PopulatMeshListNodes(treeViewCharacter, node, dsCharacterList,
					ref characterNodeOfCharacterDataSet, ref dsCharacter);
			}
			// the character data set in hand may be another character's
			DataSet ds = null;
			string characterGuid;
			string meshGuid;
			bool hasAlpha;
			// This overwrites selectedCharacterID and selectedMeshID directly through the out
			// arguments.
			BaseExplorerOperation.FindSelectedCharacterGUIDAndMeshGUID(dsCharacterList, ref ds, node,
				out characterGuid, out meshGuid, out selectedCharacterID, out selectedMeshID, out hasAlpha);
			// For a character node the name comes from node.characterNode, so the same field
			// serves both node kinds.
			selectedCharacterMeshName = node.isMeshNode ? node.Text : node.characterNode.Text;

			// The old thumbnail is disposed before it is replaced, so its image resources are
			// released instead of waiting for the garbage collector.
			if(pictureBox1.Image != null)
			{
				pictureBox1.Image.Dispose();
				pictureBox1.Image = null;
			}
			// Only a mesh selection has a thumbnail; when only a character is picked, the picture
			// box stays empty.
			if(selectedMeshID != -1)
			{
				pictureBox1.Image = AnimationStorer.GetCharacterThumbneilImage(selectedCharacterID, selectedMeshID);
			}
			OnTextureSelected(characterGuid, meshGuid, selectedCharacterID, selectedMeshID, hasAlpha);
		}

		private void btnClear_Click(object sender, EventArgs e)
		{
			ClearSelection();
		}

		/// <summary>
		/// Drops the selection: no character, no skin, no texture.
		/// </summary>
		public void ClearSelection()
		{
			treeViewCharacter.SelectedNode = null;
			selectedCharacterID = -1;
			selectedMeshID = -1;
			selectedCharacterMeshName = null;
			if(pictureBox1.Image != null)
			{
				pictureBox1.Image.Dispose();
				pictureBox1.Image = null;
			}
			OnTextureSelected(null, null, -1, -1, false);
		}

		/// <summary>
		/// This base version does nothing; subclasses override it to react to each selection or
		/// clear.
		/// </summary>
		public virtual void OnTextureSelected(string characterGuid, string meshGuid, int characterID, int meshID, bool hasAlpha)
		{
		}
	}
}
