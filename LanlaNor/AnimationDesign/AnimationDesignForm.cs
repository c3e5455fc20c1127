/*
 * Keeps a character library and a scene of loaded characters in step through one form. Every
 * library job (add, rename, delete, relocate, import) writes to dsCharacterList through
 * AnimationStorer or the converter, then calls PopulateCharacterTree with the names of the node to
 * select. That call also rebuilds the animation tree, so both trees follow each change. Scene jobs
 * work on graphicWindow.containedCharacters, and most use only the first one. Each top menu
 * recomputes which items are enabled as it opens, so most handlers can assume a suitable
 * selection. Sound recording keeps its state in isRecording and recordingStartTime between the two
 * clicks.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using LanlaNor;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// The Animation Designer: the character library tree and the selected character's animation
	/// tree beside the graphic window, with one menu item per design job of the store and the
	/// model converters. Each job works on the studio, project, group or character selected in the
	/// tree, or on the characters loaded into the scene. Relocation is by dragging a node onto its
	/// new parent.
	/// </summary>
	public class AnimationDesignForm : BaseAppForm
	{
		// The importers save a model (its mesh, frames and textures, no character flags); the
		// character tree lists this type only when asked to show model objects.
		public const string importTypeName = "MeshModel";

		public TreeView treeViewCharacter;
		public TreeView treeViewAnimation;
		private Panel panelGraphic;
		private Splitter splitter1;
		private MainMenu mainMenu1;
		private MenuItem mnuImportSMD, mnuImportMD5, mnu3ds, mnuImportCollada, mnuSaveScene,
			mnuExportSMD, mnuExportMD5, mnuExport3ds, mnuExportCollada, mnuExportX,
			mnuNewProject, mnuNewGroup, mnuRename, mnuDelete, mnuFileInfo, mnuLoadCharacter,
			mnuSaveAnimation, mnuPreview, mnuAnimationFileInfo, mnuRecordSound, mnuPlaySound;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Holds the studio, project, group and character tables. Rows are matched by their name
		/// columns, and the whole set is reloaded after the file info dialog.
		/// </summary>
		public DataSet dsCharacterList;
		/// <summary>
		/// Passed with dsCharacterList to the animation list, the previews and every delete, so
		/// engage entries follow library changes.
		/// </summary>
		public DataSet dsEngage;
		/// <summary>
		/// The selected character's own data set. It is passed by ref into BaseExplorerOperation
		/// and AnimationStorer calls and cleared after an animation is saved.
		/// </summary>
		public DataSet dsCharacter;
		/// <summary>
		/// Only carried by ref through PopulateCharacterTreeView between rebuilds.
		/// </summary>
		private TreeNode characterNodeOfDataSet;
		public ModelFormatConverter converter;
		public SoundManager soundManager;
		// From the product's own check; no setting or test turns it on.
		public bool productRegistered;
		/// <summary>
		/// Chooses what the record item does and shows. It takes the result of
		/// CreateRecordingBuffer, not just the click.
		/// </summary>
		public bool isRecording;
		/// <summary>
		/// Application time when recording began. StopRecording turns the elapsed seconds into time
		/// scales.
		/// </summary>
		private float recordingStartTime;
		/// <summary>
		/// Kept across DragOver events, because the drag helper reads and updates it on each call.
		/// </summary>
		private float dragOverTimeSave;

		public AnimationDesignForm(System.Windows.Forms.Form startForm) : base(startForm)
		{
			InitializeComponent();

			// The window must exist first: the floor, the sound manager and the converter are all
			// built on it.
			GeneralGraphicWindow3 window = new GeneralGraphicWindow3(this, this.panelGraphic);
			window.prodName = Application.ProductName;
			window.prodVersion = Application.ProductVersion;
			window.floor = new Floor(window);
			this.soundManager = new SoundManager(this, window);
			window.soundManager = this.soundManager;
			this.graphicWindow = window;

			// Needs the floor created just above. The result is handed to the SMD, MD5, Collada
			// and X exporters.
			this.productRegistered = window.floor.CheckCharacterStates(window.prodName, window.prodVersion);
			this.converter = new ModelFormatConverter(window);
			this.dsCharacterList = AnimationStorer.GetCharacterListDataSet();
			this.dsEngage = AnimationStorer.GetEngageActionDataSet();
			this.treeViewCharacter.ImageList = this.imageListCharacterList;
			// Both data sets must be loaded before this first build of the trees. No names are
			// given, so no node is named for selection.
			PopulateCharacterTree(null, null, null, null);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Docking is laid out in reverse order of Controls.Add. The character tree, added last,
		/// docks left first, the splitter sits next to it, the animation tree docks right, and the
		/// panel fills what is left.
		/// </summary>
		private void InitializeComponent()
		{
			this.treeViewCharacter = new System.Windows.Forms.TreeView();
			this.treeViewAnimation = new System.Windows.Forms.TreeView();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.panelGraphic = new System.Windows.Forms.Panel();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.SuspendLayout();
			// 
			// treeViewCharacter
			// 
			this.treeViewCharacter.AllowDrop = true;
			this.treeViewCharacter.Dock = System.Windows.Forms.DockStyle.Left;
			this.treeViewCharacter.HideSelection = false;
			this.treeViewCharacter.Name = "treeViewCharacter";
			this.treeViewCharacter.Width = 220;
			this.treeViewCharacter.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewCharacter_AfterSelect);
			this.treeViewCharacter.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.treeViewCharacter_AfterLabelEdit);
			this.treeViewCharacter.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeViewCharacter_ItemDrag);
			this.treeViewCharacter.DragOver += new System.Windows.Forms.DragEventHandler(this.treeViewCharacter_DragOver);
			this.treeViewCharacter.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeViewCharacter_DragDrop);
			// 
			// treeViewAnimation
			// 
			this.treeViewAnimation.Dock = System.Windows.Forms.DockStyle.Right;
			this.treeViewAnimation.HideSelection = false;
			this.treeViewAnimation.Name = "treeViewAnimation";
			this.treeViewAnimation.Width = 180;
			// 
			// splitter1
			// 
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Left;
			this.splitter1.Name = "splitter1";
			// 
			// panelGraphic
			// 
			this.panelGraphic.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelGraphic.Name = "panelGraphic";
			// 
			// mainMenu1
			// 
			AddMenu("&File",
				this.mnuImportSMD = new MenuItem("Import &SMD...", new EventHandler(this.mnuImport_Click)),
				this.mnuImportMD5 = new MenuItem("Import &MD5...", new EventHandler(this.mnuImport_Click)),
				this.mnu3ds = new MenuItem("Import &3DS...", new EventHandler(this.mnuImport_Click)),
				this.mnuImportCollada = new MenuItem("Import &Collada...", new EventHandler(this.mnuImport_Click)),
				new MenuItem("-"),
				new MenuItem("&Load Scene...", delegate { LoadScene(); }),
				this.mnuSaveScene = new MenuItem("Sa&ve Scene...", delegate { SaveScene(); }),
				new MenuItem("-"),
				this.mnuExportSMD = new MenuItem("Export SMD...", delegate { Export(".smd"); }),
				this.mnuExportMD5 = new MenuItem("Export MD5...", delegate { Export(".md5"); }),
				this.mnuExport3ds = new MenuItem("Export 3DS...", delegate { Export(".3ds"); }),
				this.mnuExportCollada = new MenuItem("Export Collada...", delegate { Export(".dae"); }),
				this.mnuExportX = new MenuItem("Export X...", delegate { Export(".x"); }),
				new MenuItem("-"),
				new MenuItem("E&xit", delegate { Close(); }));
			AddMenu("&Library",
				new MenuItem("New &Studio", new EventHandler(this.mnuNew_Click)),
				this.mnuNewProject = new MenuItem("New &Project", new EventHandler(this.mnuNew_Click)),
				this.mnuNewGroup = new MenuItem("New &Group", new EventHandler(this.mnuNew_Click)),
				this.mnuRename = new MenuItem("&Rename", delegate { BeginRename(); }),
				this.mnuDelete = new MenuItem("&Delete", new EventHandler(this.mnuDelete_Click)),
				this.mnuFileInfo = new MenuItem("File &Info...", delegate { ShowFileInfo(); }),
				new MenuItem("-"),
				this.mnuLoadCharacter = new MenuItem("&Load Into Scene", delegate { LoadSelectedCharacter(); }));
			AddMenu("&Animation",
				this.mnuSaveAnimation = new MenuItem("&Save Animation...", delegate { SaveAnimation(); }),
				this.mnuPreview = new MenuItem("&Preview...", delegate { Preview(); }),
				this.mnuAnimationFileInfo = new MenuItem("File &Info...", delegate { ShowAnimationFileInfo(); }),
				new MenuItem("-"),
				this.mnuRecordSound = new MenuItem("&Record Sound", new EventHandler(this.mnuRecordSound_Click)),
				this.mnuPlaySound = new MenuItem("P&lay Sound", delegate { PlaySound(); }));
			AddMenu("&Environment",
				new MenuItem("&Floor Texture...", delegate { graphicWindow.floor.SetTexture(); }),
				new MenuItem("Texture From &File...", delegate { FetchTexture(true); }),
				new MenuItem("Texture From S&tore...", delegate { FetchTexture(false); }));
			// 
			// AnimationDesignForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(928, 640);
			this.Controls.Add(this.panelGraphic);
			this.Controls.Add(this.treeViewAnimation);
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.treeViewCharacter);
			this.Menu = this.mainMenu1;
			this.Name = "AnimationDesignForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Animation Designer";
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Every top menu gets menu_Popup, so item states are recomputed each time any menu opens.
		/// </summary>
		private void AddMenu(string text, params MenuItem[] items)
		{
			MenuItem menu = new MenuItem(text, items);
			menu.Popup += new System.EventHandler(this.menu_Popup);
			this.mainMenu1.MenuItems.Add(menu);
		}

		#region selection
		/// <summary>
		/// A hard cast, so every node put in the character tree must be a TVCNodeAttribute. It is
		/// null when nothing is selected.
		/// </summary>
		public BaseExplorerOperation.TVCNodeAttribute SelectedNode
		{
			get { return (BaseExplorerOperation.TVCNodeAttribute)this.treeViewCharacter.SelectedNode; }
		}

		/// <summary>
		/// Gives null for any selected node of another type.
		/// </summary>
		public BaseExplorerOperation.AnimationNode SelectedAnimationNode
		{
			get { return this.treeViewAnimation.SelectedNode as BaseExplorerOperation.AnimationNode; }
		}

		/// <summary>
		/// Only the first contained character counts. SaveAnimation, Preview-free scene jobs and
		/// recording use it without a null check, relying on the menu enabling.
		/// </summary>
		public Character SceneCharacter
		{
			get { return graphicWindow.containedCharacters.Count > 0 ? (Character)graphicWindow.containedCharacters[0] : null; }
		}

		/// <summary>
		/// Items are enabled by what the job needs: a group (or a node below it) for imports and
		/// new characters, a character for exports, loaded characters for scene jobs.
		/// </summary>
		private void menu_Popup(object sender, EventArgs e)
		{
			BaseExplorerOperation.TVCNodeAttribute node = SelectedNode;
			// True for any node below the studio (root) level.
			bool hasProject = node != null && !node.isRootNode;
			// Below the project (type) level, that is, a group or a character. A project node
			// gives hasProject true and hasGroup false.
			bool hasGroup = hasProject && !node.isTypeNode;
			bool isCharacter = node != null && node.isCharacterNode;
			bool hasScene = graphicWindow.containedCharacters.Count > 0;
			BaseExplorerOperation.AnimationNode aniNode = SelectedAnimationNode;

			mnuImportSMD.Enabled = mnuImportMD5.Enabled = mnu3ds.Enabled = mnuImportCollada.Enabled = hasGroup;
			mnuExportSMD.Enabled = mnuExportMD5.Enabled = mnuExport3ds.Enabled = mnuExportCollada.Enabled = mnuExportX.Enabled = isCharacter;
			mnuSaveScene.Enabled = mnuSaveAnimation.Enabled = mnuPlaySound.Enabled = hasScene;
			// Stays enabled while recording, so the same item can stop it even after the scene
			// empties.
			mnuRecordSound.Enabled = hasScene || isRecording;
			mnuRecordSound.Text = isRecording ? "Stop &Recording" : "&Record Sound";
			mnuNewProject.Enabled = node != null;
			mnuNewGroup.Enabled = hasProject;
			mnuRename.Enabled = mnuDelete.Enabled = mnuFileInfo.Enabled = node != null;
			// isCharacter being true guarantees node is not null here.
			mnuLoadCharacter.Enabled = isCharacter && node.IsMeshObject;
			mnuPreview.Enabled = aniNode != null && aniNode.isAnimationNode;
			mnuAnimationFileInfo.Enabled = isCharacter;
		}

		/// <summary>
		/// Used to make an imported name unique within its group. All three names must match
		/// exactly.
		/// </summary>
		private ArrayList GetCharacterNames(string studioName, string projectName, string groupName)
		{
			ArrayList names = new ArrayList();
			foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows)
			{
				if ((string)row["StudioName"] == studioName && (string)row["ProjectName"] == projectName && (string)row["GroupName"] == groupName)
				{
					names.Add((string)row["Name"]);
				}
			}
			return names;
		}

		public void PopulateCharacterTree(string studioName, string projectName, string groupName, string characterName)
		{
			BaseExplorerOperation.PopulateCharacterTreeView(false, true, true, true, false, false, false, this.treeViewCharacter,
				this.dsCharacterList, ref this.characterNodeOfDataSet, ref this.dsCharacter, studioName, projectName, groupName, characterName, null);
			PopulateAnimationTree();
		}

		private void PopulateAnimationTree()
		{
			// Mono's TreeView keeps its selected node after its nodes are cleared.
			this.treeViewAnimation.SelectedNode = null;
			// The animation tree is filled only for a character node, and otherwise emptied.
			BaseExplorerOperation.TVCNodeAttribute node = SelectedNode;
			if (node != null && node.isCharacterNode)
			{
				int characterID, meshID;
				float modifier;
				// Fills dsCharacter for the selected character before the animation list is built
				// from it.
				BaseExplorerOperation.FindSelectedCharacterIDAndMeshID(dsCharacterList, ref dsCharacter, node, out characterID, out meshID, out modifier);
				BaseExplorerOperation.PopulateAnimationList(this.treeViewAnimation, dsCharacterList, dsEngage, dsCharacter, null, null, null);
			}
			else
			{
				this.treeViewAnimation.Nodes.Clear();
			}
		}

		private void treeViewCharacter_AfterSelect(object sender, TreeViewEventArgs e)
		{
			PopulateAnimationTree();
		}
		#endregion

		#region import, export and scene
		private void mnuImport_Click(object sender, EventArgs e)
		{
			// Picks the dialog filter by the clicked item. Any sender other than the first three,
			// here the Collada item, gets the dae filter.
			string filter = sender == mnuImportSMD ? "SMD files (*.smd)|*.smd"
				: sender == mnuImportMD5 ? "MD5 mesh files (*.md5mesh)|*.md5mesh"
				: sender == mnu3ds ? "3DS files (*.3ds)|*.3ds"
				: "Collada dae files (*.dae)|*.dae";
			MyOpenFileDialog dlg = new MyOpenFileDialog(graphicWindow, this, true, Application.StartupPath + @"\Media\My Models", filter,
				MyOpenFileDialog.BrowseFilterType.All, false, false);
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				ImportFile(dlg.FileName);
			}
		}

		/// <summary>
		/// Imports a model file into the selected group under its file name (made unique in the
		/// group); the format follows the extension. A file the converter cannot read is reported.
		/// </summary>
		public bool ImportFile(string fileName)
		{
			// Reads the root, type and group nodes' texts, so the selection must be a group or a
			// character. The import items are enabled only for such a node.
			BaseExplorerOperation.TVCNodeAttribute node = SelectedNode;
			string studioName = node.rootNode.Text;
			string projectName = node.typeNode.Text;
			string groupName = node.groupNode.Text;
			ArrayList names = GetCharacterNames(studioName, projectName, groupName);
			// The file name without its extension becomes the character name, changed by
			// GetUniqueName if the group already holds it.
			string characterName = My3DUtil.GetUniqueName(names, Path.GetFileNameWithoutExtension(fileName));
			// Lower-cased so that, for example, "MODEL.SMD" still takes the SMD branch.
			string extension = Path.GetExtension(fileName).ToLower();
			bool success = false;
			try
			{
				// Any extension other than the first three goes to the Collada importer, which
				// alone also gets the group's name list.
				if (extension == ".smd")
					success = converter.ImportSMD(this, fileName, importTypeName, dsCharacterList, studioName, projectName, groupName, characterName);
				else if (extension == ".md5mesh")
					success = converter.ImportMD5(this, fileName, importTypeName, dsCharacterList, studioName, projectName, groupName, characterName);
				else if (extension == ".3ds")
					success = converter.Import3ds(this, fileName, importTypeName, dsCharacterList, studioName, projectName, groupName, characterName);
				else
					success = converter.ImportCollada(this, fileName, importTypeName, dsCharacterList, studioName, projectName, groupName, characterName, names);
			}
			catch (Exception ex)
			{
				if (graphicWindow.Debuging)
				{
					MessageBox.Show(ex.ToString());
				}
				MessageBox.Show("The selected file could not be imported.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Reset on both paths, whatever cursor the converter left.
			this.Cursor = Cursors.Default;
			if (success)
			{
				PopulateCharacterTree(studioName, projectName, groupName, characterName);
			}
			return success;
		}

		/// <summary>
		/// Exports the selected character through the converter's dialog for the format. An
		/// unregistered product's exports are cut short by the converters themselves.
		/// </summary>
		public void Export(string format)
		{
			// Needs a character node, which the export items require, since all three ancestor
			// names are read.
			BaseExplorerOperation.TVCNodeAttribute node = SelectedNode;
			string studioName = node.rootNode.Text;
			string projectName = node.typeNode.Text;
			string groupName = node.groupNode.Text;
			try
			{
				// The 3DS exporter alone takes no registration flag or product name.
				if (format == ".smd")
					converter.ExportToSMD(productRegistered, graphicWindow.prodName, this, node.characterID, node.Text, studioName, projectName, groupName);
				else if (format == ".md5")
					converter.ExportToMD5(productRegistered, graphicWindow.prodName, this, node.characterID, node.Text, studioName, projectName, groupName);
				else if (format == ".3ds")
					converter.ExportTo3ds(this, node.characterID, node.Text, true);
				else if (format == ".dae")
					converter.ExportToCollada(productRegistered, graphicWindow.prodName, this, node.characterID, node.Text, studioName, projectName, groupName);
				else
					converter.ExportToX(productRegistered, this, node.characterID, node.Text, studioName, projectName, groupName);
			}
			catch (Exception ex)
			{
				if (graphicWindow.Debuging)
				{
					MessageBox.Show(ex.ToString());
				}
				MessageBox.Show("The selected character could not be exported.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			this.Cursor = Cursors.Default;
		}

		public void SaveScene()
		{
			converter.SaveScene(false, graphicWindow.prodName);
		}

		/// <summary>
		/// Loads an animation-mode scene file: its characters (found by their guids in the library)
		/// replace the scene's, and its lights and ambient colour are applied, as the user chose.
		/// </summary>
		public void LoadScene()
		{
			bool canceled, ambientColorValid, loadObjects, applyLights;
			ArrayList names, characterGuids, meshGuids, matrices, scales, lightObjects;
			Color ambientColor;
			// The lists come back parallel: entry i of characterGuids, meshGuids, matrices and
			// scales describes one character.
			converter.LoadScene(false, out canceled, out names, out characterGuids, out meshGuids, out matrices, out scales,
				out ambientColor, out ambientColorValid, out lightObjects, out loadObjects, out applyLights);
			if (!canceled && loadObjects)
			{
				// The scene is emptied only when objects are to be loaded, so loading lights alone
				// keeps the current characters.
				ClearScene();
				for (int i = 0; i < characterGuids.Count; i++)
				{
					// Finds the library row by GUID and stops at the first match. A GUID with no
					// row loads nothing for that entry.
					foreach (DataRow row in dsCharacterList.Tables["CharacterTable"].Rows)
					{
						if ((string)row["GUID"] == (string)characterGuids[i])
						{
							DataSet ds = AnimationStorer.GetCharacterIndividualDataSet((int)row["ID"]);
							// Stays -1 when no mesh row matches. When several match, the last one
							// wins.
							int meshID = -1;
							foreach (DataRow meshRow in ds.Tables["CharacterMeshTable"].Rows)
							{
								if ((string)meshRow["GUID"] == (string)meshGuids[i])
									meshID = (int)meshRow["ID"];
							}
							Character character = LoadCharacter((int)row["ID"], meshID, ds);
							if (character != null)
							{
								float scale = (float)scales[i];
								// The uniform scale comes before the saved matrix in DirectX's
								// row-vector order, so the mesh is scaled about its own origin.
								// With scale 2, a vertex at (1,0,0) becomes (2,0,0) before the
								// matrix moves it.
								character.Matrix = Matrix.Scaling(scale, scale, scale) * (Matrix)matrices[i];
							}
							break;
						}
					}
				}
			}
			// Lights are applied independently of loadObjects.
			if (!canceled && applyLights)
			{
				if (ambientColorValid)
				{
					graphicWindow.GlobalAmbientColor = ambientColor;
				}
				// Stops at the shorter of the two, so saved lights beyond the window's light array
				// are dropped.
				for (int i = 0; i < lightObjects.Count && i < graphicWindow.lights.Length; i++)
				{
					graphicWindow.lights[i] = (AbstractGraphicWindow.LightObject)lightObjects[i];
					graphicWindow.lights[i].Apply(false);
				}
			}
			this.Cursor = Cursors.Default;
		}
		#endregion

		#region scene characters
		public Character LoadSelectedCharacter()
		{
			int characterID, meshID;
			float modifier;
			BaseExplorerOperation.FindSelectedCharacterIDAndMeshID(dsCharacterList, ref dsCharacter, SelectedNode, out characterID, out meshID, out modifier);
			// The selected character replaces everything in the scene.
			ClearScene();
			return LoadCharacter(characterID, meshID, dsCharacter);
		}

		public Character LoadCharacter(int characterID, int meshID, DataSet ds)
		{
			Character character = AnimationStorer.CreateCharacter(dsCharacterList, characterID, meshID, graphicWindow, ds);
			// A character that fails to be created or initialised is neither given an action nor
			// added, and null is returned.
			if (character != null && character.InitializeCharacter(graphicWindow.device))
			{
				// A new animation to design, one time scale a tenth of a second, no sound yet; the
				// pose the character is loaded in is its first key, for every frame.
				BoneAction action = ModelFormatConverter.CreateBoneAction(character, 0.1f);
				action.timeMarks = new ArrayList();
				action.effectInfos = new ArrayList();
				foreach (FrameDerived frame in character.allFrames)
				{
					FrameActionStep step = new FrameActionStep();
					// The bone action's hashtable, keyed by frame, gives each frame its
					// FrameAction. The single step is appended to it.
					step.parent = (FrameAction)action.frameActionsHashtable[frame];
					step.boneActionSettings = new BoneActionSettings();
					step.boneActionSettings.matrix = frame.TransformationMatrix;
					step.boneActionSettings.vScale = frame.vScale;
					step.parent.steps.Add(step);
				}
				// Added only after its action is complete.
				graphicWindow.AddCharacter(character);
				return character;
			}
			return null;
		}

		public void ClearScene()
		{
			// Each character is disposed while the list still holds it, and only then is the list
			// cleared.
			foreach (Character character in graphicWindow.containedCharacters)
			{
				character.Dispose(false);
			}
			graphicWindow.ClearContainedCharacters();
		}
		#endregion

		#region library
		private void mnuNew_Click(object sender, EventArgs e)
		{
			BaseExplorerOperation.TVCNodeAttribute node = SelectedNode;
			// New Studio is the fallback branch, taken for any sender other than the project and
			// group items.
			if (sender == mnuNewProject)
				AddEntry(node.rootNode.Text, null, "New Project");
			else if (sender == mnuNewGroup)
				AddEntry(node.rootNode.Text, node.typeNode.Text, "New Group");
			else
				AddEntry(null, null, "New Studio");
			// The new entry is selected: its name is edited at once.
			BeginRename();
		}

		/// <summary>
		/// Adds a studio (no studio given), a project (no project given) or a group, under a name
		/// made unique among its siblings, and selects it.
		/// </summary>
		public string AddEntry(string studioName, string projectName, string name)
		{
			ArrayList names = new ArrayList();
			// The table follows the given names. For example, studioName "S" with a null project
			// reads ProjectTable rows whose StudioName is "S". StudioTable rows are not filtered.
			string table = studioName == null ? "StudioTable" : projectName == null ? "ProjectTable" : "GroupTable";
			foreach (DataRow row in dsCharacterList.Tables[table].Rows)
			{
				if ((studioName == null || (string)row["StudioName"] == studioName) &&
					(projectName == null || (string)row["ProjectName"] == projectName))
				{
					names.Add((string)row["Name"]);
				}
			}
			name = My3DUtil.GetUniqueName(names, name);
			if (studioName == null)
			{
				// A new studio gets two empty strings and a fresh GUID string.
				AnimationStorer.AddStudioEntry(dsCharacterList, name, string.Empty, string.Empty, Guid.NewGuid().ToString());
				PopulateCharacterTree(name, null, null, null);
			}
			else if (projectName == null)
			{
				AnimationStorer.AddProjectEntry(dsCharacterList, studioName, name);
				PopulateCharacterTree(studioName, name, null, null);
			}
			else
			{
				AnimationStorer.AddGroupEntry(dsCharacterList, studioName, projectName, name);
				PopulateCharacterTree(studioName, projectName, name, null);
			}
			return name;
		}

		public void BeginRename()
		{
			if (this.treeViewCharacter.SelectedNode != null)
			{
				// Label editing is switched on only for this edit. AfterLabelEdit switches it off
				// again.
				this.treeViewCharacter.LabelEdit = true;
				this.treeViewCharacter.SelectedNode.BeginEdit();
			}
		}

		private void treeViewCharacter_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
		{
			this.treeViewCharacter.LabelEdit = false;
			// The tree never keeps the typed label itself. An accepted name shows after Rename
			// rebuilds the tree, and a refused one leaves the old text. A null label means nothing
			// was entered.
			e.CancelEdit = true;
			if (e.Label != null)
			{
				Rename((BaseExplorerOperation.TVCNodeAttribute)e.Node, e.Label);
			}
		}

		/// <summary>
		/// Renames the node's studio, project, group or character. An empty name, one with
		/// characters a file name cannot hold, or one a sibling already has is refused.
		/// </summary>
		public bool Rename(BaseExplorerOperation.TVCNodeAttribute node, string name)
		{
			// Surrounding spaces are dropped before the checks, so "  Hero " is stored as "Hero".
			name = name.Trim();
			if (name == string.Empty || AnimationStorer.NameContainsInvalidCharacterWhiteSpaceNotAllowed(name, true))
			{
				return false;
			}
			// Top-level nodes are compared with the tree's root nodes. The comparison is
			// case-sensitive and includes the node itself, so renaming to the unchanged name
			// returns false.
			foreach (TreeNode sibling in node.Parent != null ? node.Parent.Nodes : this.treeViewCharacter.Nodes)
			{
				if (sibling.Text == name)
				{
					return false;
				}
			}
			if (node.isRootNode)
				AnimationStorer.RenameStudioEntry(dsCharacterList, node.Text, name);
			else if (node.isTypeNode)
				AnimationStorer.RenameProjectEntry(dsCharacterList, node.rootNode.Text, node.Text, name);
			else if (node.isGroupNode)
				AnimationStorer.RenameGroupEntry(dsCharacterList, node.rootNode.Text, node.typeNode.Text, node.Text, name);
			else
				AnimationStorer.RenameCharacterEntry(dsCharacterList, node.rootNode.Text, node.typeNode.Text, node.groupNode.Text, node.Text, name);
			// Names above the node are kept, the node's own level takes the new name, and lower
			// levels are null. For example, renaming group "G1" in studio "S", project "P" to "G2"
			// rebuilds with (S, P, G2, null).
			PopulateCharacterTree(node.rootNode == node ? name : node.rootNode.Text, node.isTypeNode ? name : node.typeNode == null ? null : node.typeNode.Text,
				node.isGroupNode ? name : node.groupNode == null ? null : node.groupNode.Text, node.isCharacterNode ? name : null);
			return true;
		}

		private void mnuDelete_Click(object sender, EventArgs e)
		{
			BaseExplorerOperation.TVCNodeAttribute node = SelectedNode;
			// The protected check comes before any confirmation, and a protected node is not
			// deleted.
			if (node.ContainsProtected())
			{
				MessageBox.Show("\"" + node.Text + "\" holds protected items and cannot be deleted.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			else if (MessageBox.Show("Delete \"" + node.Text + "\" and everything in it?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
			{
				Delete(node);
			}
		}

		public void Delete(BaseExplorerOperation.TVCNodeAttribute node)
		{
			if (node.isRootNode)
				AnimationStorer.DeleteStudioEntry(dsCharacterList, dsEngage, node.Text);
			else if (node.isTypeNode)
				AnimationStorer.DeleteProjectEntry(dsCharacterList, dsEngage, node.rootNode.Text, node.Text);
			else if (node.isGroupNode)
				AnimationStorer.DeleteGroupEntry(dsCharacterList, dsEngage, node.rootNode.Text, node.typeNode.Text, node.Text);
			else
				AnimationStorer.DeleteCharacterEntry(dsCharacterList, dsEngage, node.rootNode.Text, node.typeNode.Text, node.groupNode.Text, node.Text);
			// Selects the deleted node's parent. Deleting group "G" in "S"/"P" rebuilds with (S,
			// P, null, null), and deleting a studio passes all nulls.
			PopulateCharacterTree(node.isRootNode ? null : node.rootNode.Text, node.isTypeNode || node.typeNode == null ? null : node.typeNode.Text,
				node.isGroupNode || node.groupNode == null ? null : node.groupNode.Text, null);
		}

		private void treeViewCharacter_ItemDrag(object sender, ItemDragEventArgs e)
		{
			// Studios cannot be dragged, as they have no parent level to move to.
			if (!((BaseExplorerOperation.TVCNodeAttribute)e.Item).isRootNode)
			{
				this.treeViewCharacter.DoDragDrop(e.Item, DragDropEffects.Move);
			}
		}

		private void treeViewCharacter_DragOver(object sender, DragEventArgs e)
		{
			BaseExplorerOperation.PerformMovingNodeParentSelectionOnDragOver(this.treeViewCharacter, e, typeof(BaseExplorerOperation.TVCNodeAttribute),
				true, ref dragOverTimeSave, false, false);
		}

		private void treeViewCharacter_DragDrop(object sender, DragEventArgs e)
		{
			// The drop uses the tree's selected node as the new parent, not the node under the
			// pointer.
			BaseExplorerOperation.TVCNodeAttribute node = (BaseExplorerOperation.TVCNodeAttribute)e.Data.GetData(typeof(BaseExplorerOperation.TVCNodeAttribute));
			if (node != null && SelectedNode != null)
			{
				Relocate(node, SelectedNode);
			}
		}

		/// <summary>
		/// Moves a project to another studio, a group to another project, or a character to
		/// another group; the new parent is the node one level above the moved node's level.
		/// </summary>
		public void Relocate(BaseExplorerOperation.TVCNodeAttribute node, BaseExplorerOperation.TVCNodeAttribute newParent)
		{
			// Only a move exactly one level up is acted on. Any other pairing of levels leaves the
			// library unchanged.
			if (node.isTypeNode && newParent.isRootNode)
			{
				AnimationStorer.RelocateProjectEntry(dsCharacterList, node.rootNode.Text, newParent.Text, node.Text);
				PopulateCharacterTree(newParent.Text, node.Text, null, null);
			}
			else if (node.isGroupNode && newParent.isTypeNode)
			{
				AnimationStorer.RelocateGroupEntry(dsCharacterList, node.rootNode.Text, node.typeNode.Text, newParent.rootNode.Text, newParent.Text, node.Text);
				PopulateCharacterTree(newParent.rootNode.Text, newParent.Text, node.Text, null);
			}
			else if (node.isCharacterNode && newParent.isGroupNode)
			{
				AnimationStorer.RelocateCharacterEntry(dsCharacterList, node.rootNode.Text, node.typeNode.Text, node.groupNode.Text,
					newParent.rootNode.Text, newParent.typeNode.Text, newParent.Text, node.Text);
				PopulateCharacterTree(newParent.rootNode.Text, newParent.typeNode.Text, newParent.Text, node.Text);
			}
		}

		public void ShowFileInfo()
		{
			AnimationStorer.ShowCharacterFileInfo(SelectedNode, graphicWindow, true, ref dsCharacter);
			// The dialog wrote the character list from its own copy.
			dsCharacterList = AnimationStorer.GetCharacterListDataSet();
		}

		public void ShowAnimationFileInfo()
		{
			// Works on the selected animation node and the character selected in the library tree.
			AnimationStorer.ShowAnimationFileInfo(this.treeViewAnimation.SelectedNode, SelectedNode.characterID, graphicWindow, true, ref dsEngage, ref dsCharacter);
		}
		#endregion

		#region animation and sound
		public void SaveAnimation()
		{
			Character character = SceneCharacter;
			// The dialog starts with the scene character's current action name and time scale.
			graphicWindow.ShowDialog(new AnimationSaveForm(character, false, character.boneAction.name, character.boneAction.secondsPerTimeScale, graphicWindow, null));
			// The dialog wrote the character's data set from its own copy.
			dsCharacter = null;
			PopulateAnimationTree();
		}

		public void Preview()
		{
			BaseExplorerOperation.AnimationNode node = SelectedAnimationNode;
			new AnimationPreviewForm(dsCharacterList, dsEngage, AnimationStorer.GetCharacterIndividualDataSet(node.characterID),
				node.typeNode.Text, node.groupNode.Text, node.Text, node.characterID).ShowDialog();
		}

		/// <summary>
		/// The first click asks for the capture device and format and starts recording for the
		/// scene's first character; the second click ends it.
		/// </summary>
		private void mnuRecordSound_Click(object sender, EventArgs e)
		{
			if (!isRecording)
			{
				// The device and format are chosen before every recording starts.
				soundManager.SelectDeviceAndFormat(true, graphicWindow);
				StartRecording();
			}
			else
			{
				StopRecording();
			}
		}

		public bool StartRecording()
		{
			Character character = SceneCharacter;
			// isRecording takes the buffer's creation result, while the start time and buffer
			// activation follow either way.
			isRecording = soundManager.CreateRecordingBuffer(character, character.boneAction.secondsPerTimeScale, true, false);
			recordingStartTime = DXUtil.Timer(DirectXTimer.GetApplicationTime);
			soundManager.ActivateRecordingBuffer(0f);
			return isRecording;
		}

		public void StopRecording()
		{
			Character character = SceneCharacter;
			// Elapsed seconds over seconds per time scale: started at 10.0 s, stopped at 12.5 s,
			// with 0.1 s per scale, gives 25 time scales.
			float timePosition = (DXUtil.Timer(DirectXTimer.GetApplicationTime) - recordingStartTime) / character.boneAction.secondsPerTimeScale;
			soundManager.TerminateRecording(timePosition, false);
			isRecording = false;
		}

		public void PlaySound()
		{
			Character character = SceneCharacter;
			// Plays the first scene character's sound from time 0 with the current view matrix.
			soundManager.Play(character, null, 0f, character.boneAction.secondsPerTimeScale, graphicWindow.matView);
		}
		#endregion

		#region environment
		/// <summary>
		/// Fetches a texture from an image file or from the store and lays it on the floor: the
		/// fetched file's bytes make the floor's texture pack, as a stored texture's do.
		/// </summary>
		public bool FetchTexture(bool fromFile)
		{
			byte[] bytes;
			Bitmap bitmap;
			bool hasAlpha;
			string skinName, fileName;
			// The texture is requested at 256 by 256 with black as its colour. On cancel or
			// failure the floor is left as it was.
			if (ImageFileFetcher.GetTextureFromSource(fromFile, null, false, graphicWindow, graphicWindow.device, 256, 256, Color.Black,
				out bytes, out bitmap, out hasAlpha, out skinName, out fileName))
			{
				// A fresh container holds each fetched texture, and the floor's pack is made from
				// the returned bytes.
				TextureContainerCharacter container = new TextureContainerCharacter(-1, -1, null, false, null, null, null, null, false, null, null, graphicWindow, false, false);
				graphicWindow.textureContainers.Add(container);
				graphicWindow.floor.texturePack = container.AddTexturePack(null, hasAlpha, new MemoryStream(bytes), false);
				// Run after the floor's pack is replaced.
				graphicWindow.CleanUpUnUsedTextureContainers();
				return true;
			}
			return false;
		}
		#endregion
	}
}
