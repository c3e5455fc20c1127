/*
 * Exports a character to an .smd file through a modal form, and reads md5 text files into a
 * character holder. Export builds export data for a character and opens a derived form. When the
 * user confirms, the form rebuilds the data, gives each component a single material, mirrors v
 * values, drops components without polygons, converts the axes and fills the static exportMiscInfo
 * before Object_SMD writes the file. The form reads that shared object during export, and it is
 * reset to null on cancel, after the dialog returns, and when the form closes. Object_md5 needs
 * Read before BuildCharacterHolder, which in turn must run before SetPose, because SetPose uses
 * the frames that BuildCharacterHolder creates.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using System.Collections;
using System.IO;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// This class contains methods for converting from/to
	/// format other than rms.
	/// </summary>
	public partial class ModelFormatConverter
	{
		/// <summary>
		/// This class contains methods for export
		/// to .smd( Valve Source Model) files.
		/// </summary>
		private partial class SMDExporter
		{
			/// <summary>
			/// Export to .smd file
			/// </summary>
			public void Export(bool productRegistered, string prodName, Form activatingForm, int characterID, string characterName, string studioName, string projectName, string groupName)
			{
				// The shared info is created fresh for each call, so nothing from an earlier
				// export carries over into this one.
				exportMiscInfo = new ExportMiscInfo();
				exportMiscInfo.prodName = prodName;
				exportMiscInfo.productRegistered = productRegistered;
				BaseCharacterHolder characterHolder;
				string errorMessage;
				bool needToRunUnlock;
				bool canceled;
				// needToRunUnlock decides whether the form is shown at all; errorMessage is not
				// read here.
				ModelFormatConverter.CreateExportingData(modelFormatConverter.graphicWindow, false, activatingForm, characterID, characterName, null, true, out characterHolder, out errorMessage, out needToRunUnlock, out canceled);
				// On cancel the shared info is cleared before returning, so no stale export state
				// is left behind.
				if(canceled)
				{
					exportMiscInfo = null;
					return;
				}
				// If the holder is null or needToRunUnlock is false, control falls through to the
				// throw at the end, so callers must handle an exception here.
				if(characterHolder != null)
				{
					if(needToRunUnlock)
					{
						// The geometry of this holder is dropped and its mesh container detached.
						// The form's file export later builds a new holder from the same character
						// ID instead of using this one.
						foreach(BaseComponent component in characterHolder.components)
						{
							component.polys.Clear();						
							component.vertices.Clear();
							component.vertices.Clear();
							component.isolatedVertices.Clear();
							component.frame.MeshContainer = null;
						}
						// ShowDialog blocks, so exportMiscInfo stays set for the whole time the
						// form is open and is cleared once it returns.
						SMDExportFormDerived form = new SMDExportFormDerived(this, productRegistered, studioName, projectName, groupName, activatingForm, characterHolder, modelFormatConverter.graphicWindow, null);
						form.ShowDialog();
						exportMiscInfo = null;
						return;
					}
				}
				exportMiscInfo = null;
				throw new Exception();
			}
			/// <summary>
			/// Export form whose override asks for a file name and then runs the full SMD
			/// conversion on a newly built character holder.
			/// </summary>
			private class SMDExportFormDerived : SMDExportForm
			{
				private Form activatingForm;
				private BaseCharacterHolder characterHolder;
				private bool productRegistered;
				private SMDExporter SMDExporter;
				public SMDExportFormDerived(SMDExporter SMDExporter, bool productRegistered, string studioName, string projectName, string groupName, Form activatingForm, BaseCharacterHolder characterHolder, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm) : base(studioName, projectName, groupName, graphicWindow, parentForm)
				{
					this.SMDExporter = SMDExporter;
					this.activatingForm = activatingForm;
					this.characterHolder = characterHolder;
					this.productRegistered = productRegistered;
					// The Closed handler also clears the shared info, so it is null again however
					// the form is dismissed.
					this.Closed += new EventHandler(SMDExportFormDerived_Closed);
				}
				protected override void Export()
				{				
					// These settings go into the static smdUserCustomSettings, not into
					// exportMiscInfo.
					ModelFormatConverter.smdUserCustomSettings = new SMDUserCustomSettings();
					// SelectedIndex is -1 when nothing is chosen; Math.Max stores it as 0.
					smdUserCustomSettings.upAxisType = Math.Max(0,cmbxUpAxis.SelectedIndex);
					smdUserCustomSettings.attachAllMeshesToRootBone = cbxAttachAllMeshToRootBone.Checked;
					string fileExtension = ".smd";
					// The dialog suggests the character name and opens in Media\My Models under
					// the application folder, filtered to .smd.
					MySaveFileDialog saveFileDialog = new MySaveFileDialog(this.characterHolder.CharacterObject.characterName, graphicWindow, null, true, Application.StartupPath + @"\Media\My Models", fileExtension + " files (*" + fileExtension + ")|*" + fileExtension, 0, false);
					if(saveFileDialog.ShowDialog() == DialogResult.OK)
					{
						activatingForm.Cursor = Cursors.WaitCursor;
						graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
						Cursor originalCursor = this.Cursor;
						this.Cursor = Cursors.WaitCursor;
						graphicWindow.Refresh3DEvironment();
						// make sure the file ends with .smd
						string fileFullName = AnimationStorer.CorrectFileName(saveFileDialog.FileName, fileExtension);

						// The holder is disposed before the export, but Export(string) still reads
						// its CharacterObject ID and name to build the replacement holder.
						characterHolder.Dispose();
						// Any exception in the export produces the generic failure message; the
						// full exception text is shown first only when graphicWindow.Debuging is
						// set.
						try
						{
							this.Export(fileFullName);
							MessageBox.Show("Exporting completed.", "Exporting", MessageBoxButtons.OK, MessageBoxIcon.Information);
						}
						catch(Exception exception)
						{
							if(graphicWindow.Debuging)
							{
								MessageBox.Show(exception.ToString());
							}
							MessageBox.Show("Failed to export to .SMD file for unknown reason.");
						}
						this.Cursor = originalCursor;
					}
				}
				/// <summary>
				/// Rebuilds the export data, prepares it for SMD, stores it in the shared info and
				/// writes fileName through Object_SMD.
				/// </summary>
				private void Export(string fileName)
				{
					BaseCharacterHolder characterHolder;
					string errorMessage;
					bool dummy;
					bool canceled;
					// A new holder is built from the same character ID and name, and the field is
					// then pointed at it. errorMessage and canceled are not checked.
					ModelFormatConverter.CreateExportingData(graphicWindow, false, this, this.characterHolder.CharacterObject.characterID, this.characterHolder.CharacterObject.characterName, null, true, out characterHolder, out errorMessage, out dummy, out canceled);
					this.characterHolder.Dispose();
					this.characterHolder = characterHolder;
					foreach(BaseComponent component in this.characterHolder.components)
					{
						// Flags are reset on every material for each component, so marks left by
						// the previous component do not count.
						foreach(SkinMaterial skinMaterial in this.characterHolder.skinMaterials)
						{
							skinMaterial.generalFlag = false;
						}
						foreach(BasePolygon file in component.polys)
						{
							SkinMaterial skinMaterial = file.skinMaterial;
							skinMaterial.generalFlag = true;
						}
						// selectedMaterials keeps the order of skinMaterials and holds only the
						// materials that this component's polygons use.
						ArrayList selectedMaterials = new ArrayList();
						foreach(SkinMaterial skinMaterial in this.characterHolder.skinMaterials)
						{
							if(skinMaterial.generalFlag)
							{
								selectedMaterials.Add(skinMaterial);
							}
						}
						SkinMaterial oneOfSelectedMaterial = null;
						// The pick is the last material in that order with fileNameOnObject set,
						// or the first one when none has it. For example, with [A (no file), B
						// (file), C (no file)] the loop picks A, then B, and keeps B.
						foreach(SkinMaterial material1 in selectedMaterials)
						{
							if(oneOfSelectedMaterial == null)
							{
								oneOfSelectedMaterial = material1;
							}
							else if(material1.fileNameOnObject != null)
							{
								oneOfSelectedMaterial = material1;
							}
						}
						// The pick is null only when the component has no polygons, and then
						// nothing is reassigned.
						if(oneOfSelectedMaterial != null)
						{
							foreach(BasePolygon poly1 in component.polys)
							{
								poly1.skinMaterial = oneOfSelectedMaterial;
							}
						}
					}

					if(this.characterHolder != null)
					{
						// Frame matrices are normalized before the axis settings are applied and
						// before the conversion below.
						BaseCharacterHolder.NormalizeFrameMatrix(this.characterHolder);
						ModelFormatConverter.SMDExporter.exportMiscInfo.productRegistered = this.productRegistered;
						ModelFormatConverter.SMDExporter.exportMiscInfo.characterHolder = this.characterHolder;
						// Index 0 gives X_UP and index 2 gives Z_UP. Any other index, including
						// -1, gives Y_UP.
						if(this.cmbxUpAxis.SelectedIndex == 0)
						{
							ModelFormatConverter.SMDExporter.exportMiscInfo.upAxisType = ModelFormatConverter.UpAxisType.X_UP;
						}
						else if(this.cmbxUpAxis.SelectedIndex == 2)
						{
							ModelFormatConverter.SMDExporter.exportMiscInfo.upAxisType = ModelFormatConverter.UpAxisType.Z_UP;
						}
						else
						{
							ModelFormatConverter.SMDExporter.exportMiscInfo.upAxisType = ModelFormatConverter.UpAxisType.Y_UP;
						}
						ModelFormatConverter.SMDExporter.exportMiscInfo.attachAllMeshesToRootBone = this.cbxAttachAllMeshToRootBone.Checked;
						ModelFormatConverter.SMDExporter.exportMiscInfo.animationSets = this.animationSets;
						// Components without polygons are collected first and removed after the
						// loop, because removing them during the foreach would break the
						// enumeration.
						ArrayList bonesUnattachedToAnyMesh = new ArrayList();
						foreach(BaseComponent component in this.characterHolder.components)
						{
							if(component.polys.Count == 0)
							{
								bonesUnattachedToAnyMesh.Add(component);						
							}
							foreach(BaseVertex vertex in component.vertices)
							{
								foreach(VertexAttachingGroup attachingGroup in vertex.attachingGroups)
								{
									// Each attaching group's v is mirrored, so 0.25 becomes 0.75.
									// Vertices of components that are removed later are flipped as
									// well.
									attachingGroup.v = 1.0f - attachingGroup.v;
								}
							}
						}
						foreach(BaseComponent component in bonesUnattachedToAnyMesh)
						{
							this.characterHolder.components.Remove(component);
						}
						// The base matrix is reset to identity so the conversion below starts from
						// the holder's frames alone.
						this.characterHolder.CharacterObject.baseMatrix = Matrix.Identity;
						Matrix convertMatrix = ModelFormatConverter.GetConvertMatrix(ModelFormatConverter.SMDExporter.exportMiscInfo.upAxisType);
						// The conversion matrix follows the up axis chosen above, so the same
						// holder is converted differently for X_UP, Y_UP and Z_UP.
						ModelFormatConverter.ConvertToRightHandedSpace(convertMatrix, this.characterHolder);

						// The out parameters replace the empty tables that ExportMiscInfo starts
						// with. This all happens before Object_SMD is created and told to export.
						BaseCharacterHolder.CollectCommonExportingData(this.characterHolder, out ModelFormatConverter.SMDExporter.exportMiscInfo.frame_name_talble, out ModelFormatConverter.SMDExporter.exportMiscInfo.frame_component_table, out ModelFormatConverter.SMDExporter.exportMiscInfo.component_name_talble, out ModelFormatConverter.SMDExporter.exportMiscInfo.skinMaterial_name_talble, out ModelFormatConverter.SMDExporter.exportMiscInfo.txFileName_imageName_table, out ModelFormatConverter.SMDExporter.exportMiscInfo.txFileName_txFilenameNew_table, out ModelFormatConverter.SMDExporter.exportMiscInfo.usedMaterials);
						Object_SMD obj_SMD = new Object_SMD(fileName, graphicWindow);
						obj_SMD.Export();
					}
				}
				private void SMDExportFormDerived_Closed(object sender, EventArgs e)
				{
					// Clearing the info here means the static field never outlives the form.
					ModelFormatConverter.SMDExporter.exportMiscInfo = null;
				}
			}
			/// <summary>
			/// Some settings that must be gotten by the exporting form is stored in this object
			/// </summary>
			public class ExportMiscInfo
			{
				/// <summary>
				/// These fields are written by the export form just before Object_SMD runs.
				/// </summary>
				public bool productRegistered;
				public BaseCharacterHolder characterHolder;
				public string prodName;
				public ModelFormatConverter.UpAxisType upAxisType;
				public bool attachAllMeshesToRootBone;
				public ArrayList animationSets;
				// to ensure that all materials used are exported
				public ArrayList usedMaterials = new ArrayList();
				/// <summary>
				/// The initial empty tables are replaced when CollectCommonExportingData returns
				/// them as out values.
				/// </summary>
				public Hashtable skinMaterial_name_talble = new Hashtable();
				public Hashtable txFileName_imageName_table = new Hashtable();
				public Hashtable txFileName_txFilenameNew_table = new Hashtable();				
				public Hashtable frame_component_table = new Hashtable();
				public Hashtable frame_name_talble = new Hashtable();
				public Hashtable component_name_talble = new Hashtable();
			}
		}
		/// <summary>
		///  Represents md5 objects
		/// </summary>
		private partial class Object_md5
		{
			/// <summary>
			/// The full path of the md5 file; filePath holds only its folder.
			/// </summary>
			public string fileName;
			public string filePath;
			private Joints joints;
			private BaseGraphicWindow graphicWindow;
			// to record the mapping, for md5 file, these frames contain predefined relative transform matrix.
			public Hashtable frame_md5Frame_table = new Hashtable();
			// Record integer bone index = frame
			public Hashtable boneIndex_frame_table = new Hashtable();
			/// <summary>
			/// Holds only meshes with more than two vertices and at least one face.
			/// </summary>
			private ArrayList meshes = new ArrayList();
			/// <summary>
			/// A snapshot of each frame's transformPrev, taken by SaveFrameOriginalMatrix and
			/// written back by RestoreFrameMatrixToOriginalValues.
			/// </summary>
			private Hashtable frame_originalMatrix_table = new Hashtable();
			public Object_md5(string fileName, BaseGraphicWindow graphicWindow)
			{
				this.fileName = fileName;
				this.filePath = AnimationStorer.GetFilePathFromFileFullName(fileName);
				this.graphicWindow = graphicWindow;
			}
			/// <summary>
			/// Control characters such as tabs become spaces, because GetWords splits words only on
			/// ' '. Returns null at end of stream.
			/// </summary>
			static char[] ReadLine(StreamReader streamReader)
			{
				string line = streamReader.ReadLine();
				if(line != null)
				{
					char[] result = new char[line.Length];
					for(int index = 0; index < line.Length; index++)
					{
						char c = line[index];
						if(char.IsControl(c))
						{
							c = ' ';
						}
						result[index] = c;
					}
					return result;
				}
				return null;
			}
			/// <summary>
			/// Scans the file line by line. Joints and Mesh are given the same reader so they read
			/// the lines that follow their keyword; lines with other first words are ignored.
			/// </summary>
			public void Read()
			{
				StreamReader reader = new StreamReader(this.fileName);
				while(true)
				{
					char[] line = ReadLine(reader);
					if(line == null) break;
					string[] words = GetWords(line);
					if(words != null)
					{
						// The MD5Version match is case-sensitive, while the joints and mesh
						// matches ignore case.
						if(string.Compare("MD5Version", words[0]) == 0)
						{
							// int.Parse throws if the second word is not an integer, and a missing
							// second word throws an index error.
							int index1 = int.Parse(words[1]);
							if(index1 != 10)
							{
								MessageBox.Show("Only MD5 version 10 is supported.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
								// The reader is closed before the throw, so the file is not left
								// open after a version error.
								reader.Close();
								throw new Exception();
							}
						}
						else if(string.Compare("joints", words[0], true) == 0)
						{
							this.joints = new Joints(this);
							joints.Read(reader);
						}
						else if(string.Compare("mesh", words[0], true) == 0)
						{
							Mesh mesh = new Mesh(this);
							mesh.Read(reader);
							// Meshes with two or fewer vertices, or with no faces, are read past
							// but not kept.
							if(mesh.verts.Count > 2)
							{
								if(mesh.faces.Count > 0)
								{
									this.meshes.Add(mesh);
								}
							}
						}
					}
				}
				reader.Close();
			}
			/// <summary>
			/// Splits a line into tokens. For example, joint "Hips" -1 ( 0 1 2 ) // note yields
			/// joint, Hips, -1, 0, 1, 2. Braces become their own tokens, round brackets are
			/// dropped, and quoted text is kept as one word with its spaces. Returns null for a
			/// blank line.
			/// </summary>
			private static string[] GetWords(char[] charString)
			{
				ArrayList wordList = new ArrayList();
				string word = string.Empty;
				bool gotComment = false;
				bool gotQuote = false;

				for(int i = 0; i < charString.Length; i++)
				{

					// stop
					if(gotComment) break;

					// building word
					if(!gotQuote)
					{

						// space
						if(charString[i] == ' ')
						{
							if(word != string.Empty)
							{
								wordList.Add(word);
								word = string.Empty;
							}
						}
						// split braces
						else if(charString[i] == '{' ||
							charString[i] == '}')
						{
							if(word != string.Empty)
							{
								wordList.Add(word);
								word = string.Empty;
							}
							word += charString[i];
							wordList.Add(word);
							word = string.Empty;
						}
						// strip round brackets
						else if(charString[i] == '(' ||
							charString[i] == ')')
						{

							// save previous word
							if(word != string.Empty)
							{
								wordList.Add(word);
								word = string.Empty;
							}
						}
						// found comment start
						else if(charString[i] == '/' && i < charString.Length - 1 && charString[i + 1] == '/')
						{

							// save previous word
							if(word != string.Empty)
							{
								wordList.Add(word);
								word = string.Empty;
							}
							// i is advanced past the second '/', and the next iteration stops the
							// scan.
							gotComment = true;
							i++;
						}
						else if(charString[i] == '"')
						{
							gotQuote = true;
						}
						// add to word
						else
						{
							word += charString[i];
							continue;
						}

					}
					// building quoted word
					else
					{
						if(charString[i] == '"')
						{
							// A quoted word is added even when empty, so "" gives an empty token.
							wordList.Add(word);
							word = string.Empty;
							gotQuote = false;
						}
						else
						{
							word += charString[i];
						}
						continue;
					}
				}

				// add remaining characters to wordList
				if(word != string.Empty)
				{
					// Text from a quote that is never closed ends up here as the last word.
					wordList.Add(word);
				}

				// return if wordList > 0
				if(wordList.Count > 0)
				{
					string[] words = new string[wordList.Count];
					for(int i = 0; i < words.Length; i++)
					{
						words[i] = (string)wordList[i];
					}
					return words;
				}
				return null;

			}
			public int[] HierarchList
			{
				get 
				{
					// Null until a joints block has been read.
					if(joints != null)
					{
						return this.joints.HierarchList;
					}
					return null;
				}
			}
			public bool HasHeadFrames
			{
				get 
				{
					// False when no joints block was read or Joints has no head frames.
					if(this.joints != null && this.joints.HeadFrames != null)
					{
						return true;
					}
					return false;
				}
			}
			public BaseCharacterHolder BuildCharacterHolder(string characterName, BaseGraphicWindow graphicWindow, UpAxisType upAxisType)
			{
				// Needs a joints block from Read, because joints is used without a null check.
				// Returns null when there are no head frames or no kept meshes.
				ArrayList headFrames = this.joints.HeadFrames;
				if(headFrames.Count > 0 && this.meshes.Count > 0)
				{
					int genericCharacterID = -1;
					int characterID = -1;
					bool isFemale = false;
					string currentName = characterName;				
					Guid guid = Guid.NewGuid();
					Character character = new StandardCharacter(genericCharacterID, characterID, null, isFemale, currentName, null, null, guid.ToString(), false, null, null, graphicWindow, false, false);
					BaseCharacterHolder characterHolder = new BaseCharacterHolder();
					characterHolder.CharacterObject = character;
					character.genericName = null;
					character.isInModeling = true;
					character.boneVisible = true;
					bool needToRestoreFrameMatrix;

					// Several head frames are placed under a synthetic identity frame named
					// Bone_Root, which maps to null in frame_md5Frame_table. A single head frame
					// becomes the root itself.
					if(headFrames.Count > 1)
					{
						needToRestoreFrameMatrix = true;
						Matrix frameRootInitPoseMatrix = Matrix.Identity;
						character.frameRoot = new FrameDerived();
						character.frameRoot.TransformMatrixPrev = character.frameRoot.TransformationMatrix = frameRootInitPoseMatrix;
						character.frameRoot.Name = "Bone_Root";
						character.frameRoot.character = character;
						this.frame_md5Frame_table.Add(character.frameRoot, null);
						GrowCharacterHierarchy(character, character.frameRoot, headFrames);
					}
					else
					{
						needToRestoreFrameMatrix = false;
						Frame_md5 headFrame = (Frame_md5)headFrames[0];
						character.frameRoot = new FrameDerived();
						character.frameRoot.TransformMatrixPrev = character.frameRoot.TransformationMatrix = headFrame.matrix;
						character.frameRoot.Name = headFrame.name;
						character.frameRoot.character = character;
						this.frame_md5Frame_table.Add(character.frameRoot, headFrame);
						headFrame.frame = character.frameRoot;
						GrowCharacterHierarchy(character, character.frameRoot, headFrame.childFrames);
					}
					for(int index = 0; index < this.joints.frames.Count; index++)
					{
						// Maps each joint index to the frame built for it, so the index can be
						// used later to find the bone.
						this.boneIndex_frame_table[index] = ((Frame_md5)this.joints.frames[index]).frame;
					}
					// Names of the md5 bones are gathered so that the mesh frame names chosen
					// below cannot collide with them.
					ArrayList UsedFrameNames = new ArrayList();
					foreach(Frame_md5 frame_md5 in this.frame_md5Frame_table.Values)
					{
						if(frame_md5 != null) 
						{
							UsedFrameNames.Add(frame_md5.name);
						}
					}
					// set meshes names. AddBoneGivenVerticesInformation requires them to be iniialized
					// in advance
					for(int index = 0; index < this.meshes.Count; index++)
					{
						Mesh mesh = (Mesh)this.meshes[index];
						mesh.name = "Mesh_" + index.ToString();
						// For example, Mesh_0 gives Bone_Mesh_0, made unique against the names
						// already used.
						string frameName = My3DUtil.GetUniqueName(UsedFrameNames, "Bone_" + mesh.name);
						UsedFrameNames.Add(frameName);
						// initialize MD5 Mesh's frame.
						// if this mesh is not added to any bone frame, the mesh will not be shown
						FrameDerived subFrame = new FrameDerived();
						subFrame.TransformMatrixPrev = subFrame.TransformationMatrix = Matrix.Identity;
						subFrame.Name = frameName;
						subFrame.character = character;
						subFrame.parentFrame = character.frameRoot;
						Microsoft.DirectX.Direct3D.Frame.AppendChild(character.frameRoot, subFrame);
						this.frame_md5Frame_table.Add(subFrame, null);
						mesh.frame = subFrame;
					}
					// Combined matrices are updated so that the components are built against the
					// current hierarchy.
					character.UpdateFrameMatrices();
					characterHolder.skinMaterials = new ArrayList();
					ArrayList unmappableBaseVertices = new ArrayList();
					ArrayList unmappableVertices = new ArrayList();
					foreach(Mesh mesh in this.meshes)
					{
						BaseComponent component;
						SkinMaterial skinMaterial;
						mesh.BuildComponent(characterHolder, this.graphicWindow, unmappableBaseVertices, unmappableVertices, out component, out skinMaterial);
						if(component != null)				
						{
							characterHolder.components.Add(component);
							characterHolder.skinMaterials.Add(skinMaterial);
						}				
					}
					// Frame matrices are saved after the components are built and before
					// DoCommonImportTask converts the hierarchy.
					this.SaveFrameOriginalMatrix();
					// convert the hierarchy tree
					Matrix convertMatrix = ModelFormatConverter.GetConvertMatrix(upAxisType);
					ModelFormatConverter.DoCommonImportTask(characterHolder, true, convertMatrix, needToRestoreFrameMatrix, false);
					character.UpdateFrameMatrices();
					// recalculate the offset matrices because the matrices will not be converted in
					// ConvertCommonVisibleObject
					foreach(BaseComponent component in characterHolder.components)
					{
						FrameDerived[] frames = component.GetFrames();
						Matrix[] offsetMatrices = new Matrix[frames.Length];
						for(int index = 0; index < frames.Length; index++)
						{
							// Each offset is the component frame's combined matrix times the
							// inverse of the bone's. With an identity component frame and a bone
							// translated by (0,2,0), the offset is a translation by (0,-2,0).
							offsetMatrices[index] = component.frame.CombinedTransformationMatrix * Matrix.Invert(frames[index].CombinedTransformationMatrix);
						}
						component.SetOffsetMatrices(offsetMatrices);
					}
					return characterHolder;
				}
				else
				{
					return null;
				}
				
			}
			/// <summary>
			/// Builds the frames depth-first and records the link between each frame and its md5
			/// joint in both directions.
			/// </summary>
			private void GrowCharacterHierarchy(Character character, FrameDerived parentFrame, ArrayList childMD5Frames)
			{
				foreach(Frame_md5 frame_md5 in childMD5Frames)
				{
					FrameDerived frame = new FrameDerived();
					frame.TransformationMatrix = frame.TransformMatrixPrev = frame_md5.matrix;
					if(frame_md5.parentFrame != null)
					{
						// md5 matrices are treated as absolute, so the local matrix divides out
						// the parent's. A child at (0,3,0) under a parent at (0,1,0) gets a local
						// translation of (0,2,0). Without an md5 parent, the matrix is used as it
						// is.
						frame.TransformationMatrix = frame.TransformMatrixPrev = frame_md5.matrix * Matrix.Invert(frame_md5.parentFrame.matrix);
					}
					frame.character = character;
					frame.Name = frame_md5.name;				
					frame.parentFrame = parentFrame;
					Microsoft.DirectX.Direct3D.Frame.AppendChild(parentFrame, frame);
					this.frame_md5Frame_table.Add(frame, frame_md5);
					frame_md5.frame = frame;
					GrowCharacterHierarchy(character, frame, frame_md5.childFrames);
				}
			}
			private void SaveFrameOriginalMatrix()
			{
				foreach(FrameDerived linkDataFrame in this.frame_md5Frame_table.Keys)
				{
					// The snapshot covers every frame in frame_md5Frame_table, including Bone_Root
					// and the mesh frames.
					this.frame_originalMatrix_table[linkDataFrame] = linkDataFrame.transformPrev;
				}
			}
			public void RestoreFrameMatrixToOriginalValues()
			{
				foreach(FrameDerived linkDataFrame in this.frame_originalMatrix_table.Keys)
				{
					// Writes both transformPrev and TransformationMatrix back from the snapshot.
					linkDataFrame.transformPrev = linkDataFrame.TransformationMatrix = (Matrix)this.frame_originalMatrix_table[linkDataFrame];
				}
			}
			/// <summary>
			/// Set pose. This method should be called after the frames has restored their own orginal matrices, and the length of framePoses
			/// should be the same as joints.frames.Count
			/// </summary>
			/// <param name="framePoses"></param>
			public void SetPose(Matrix[] framePoses)
			{
				// framePoses needs at least joints.frames.Count entries, and each joint's frame
				// must already be set by BuildCharacterHolder. Each pose becomes that frame's
				// local transform directly.
				for(int index = 0; index < this.joints.frames.Count; index++)
				{
					Frame_md5 frame_md5 = (Frame_md5)this.joints.frames[index];
					Matrix m = framePoses[index];
					frame_md5.frame.transformPrev = frame_md5.frame.TransformationMatrix = m;
				}
			}
		}
	}
}
