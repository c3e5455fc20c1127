/*
 * Supports COLLADA import and export through option holders, a Model that gathers scene nodes into
 * one character, an AnimationSet that resolves channel targets, an Asset reader, and static text
 * and number helpers. Model's constructor runs Build, which grows the node set by following each
 * controller's skeleton references to lead nodes. CreateCharacter then turns those nodes into a
 * frame hierarchy with materials, components and skinning. Nodes share a generalFlag that Grow
 * sets and SearchMeshNode reads, so once a node is flagged, later searches skip it. The static
 * helpers parse whitespace-separated numbers into arrays, matrices and colors, and write matrices
 * and colors back in the same order.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Xml;
using System.Drawing;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		private partial class Collada {
			/// <summary>
			/// Read by ComputeTransform: when false, any transform whose sid is "scale_animation"
			/// is left out of the product. ExportMiscInfo has its own instance field with the same
			/// name, which is separate from this static one.
			/// </summary>
			static public bool traditionalAnimationScaling = true;
			/// <summary>
			/// Holds export options together with lookup tables. The tables are created with the
			/// object, so callers can add entries without first checking for null.
			/// </summary>
			public class ExportMiscInfo {
				public bool forSceneExporting;
				public bool modelingMode;
				public System.Collections.ArrayList characters;
				public System.Collections.ArrayList lightObjects;
				public Color ambientColor;
				public ArrayList usedMaterials = new ArrayList();
				public bool productRegistered;
				public Hashtable skinMaterial_name_talble = new Hashtable();
				public BaseCharacterHolder characterHolder;
				public string prodName;
				public string meterName;
				public float meterValue;
				public Hashtable txFileName_imageName_table = new Hashtable();
				public Hashtable txFileName_txFilenameNew_table = new Hashtable();
				public ModelFormatConverter.UpAxisType upAxisType;
				public bool exportTexture;
				public bool flipV;
				public bool exportVertexColor;
				public bool exportGrouping;
				public bool polylist;
				public ModelFormatConverter.RotationStyle rotationStyle;
				public ArrayList animationSets;
				public bool traditionalAnimationScaling = true;
				public Hashtable frame_component_table = new Hashtable();
				public Hashtable frame_name_talble = new Hashtable();
				public Hashtable component_name_talble = new Hashtable();
			}
			/// <summary>
			/// Holds import options. CreateCharacter reads flipTextureCoordV and upAxisType through
			/// the static Collada.importMiscInfo.
			/// </summary>
			public class ImportMiscInfo {
				public bool forSceneImporting;
				public ModelFormatConverter.UpAxisType upAxisType;
				public bool usingBindMatrixForInitialPose;
				public bool importAnimation;
				public bool flipTextureCoordV;
			}
			/// <summary>
			/// Groups the lead nodes of one visual scene that make up one character, and keeps the
			/// node-to-frame tables that character creation and later matrix updates rely on.
			/// </summary>
			class Model {
				private ModelFormatConverter.Collada colladaObj;
				private ModelFormatConverter.Collada.Visual_scene vScene;
				/// <summary>
				/// Lead nodes in the order they joined. CreateCharacter makes nodes[0] the root
				/// frame only when this list holds exactly one node.
				/// </summary>
				public ArrayList nodes = new ArrayList();
				/// <summary>
				/// First-in, first-out queue of lead nodes whose subtrees Grow has not yet walked.
				/// </summary>
				private ArrayList nodesInCue = new ArrayList();
				/// <summary>
				/// Mesh nodes whose lead node could not join yet. SearchMeshNode ignores them until
				/// Build clears this list after another lead node joins.
				/// </summary>
				private ArrayList skippedMeshNodes = new ArrayList();
				private ArrayList skinedFrames = new ArrayList();
				public ArrayList polyGroups = new ArrayList();
				/// <summary>
				/// Maps each node to the frame built for it. CreateCharacter and
				/// GrowCharacterHierarchy fill it, and BuildSkinning and
				/// UpdateCharacterHolderFrameMatricesFromNodes read it.
				/// </summary>
				public Hashtable node_frame_Table = new Hashtable();
				public BaseCharacterHolder characterHolder;
				public bool isRootFrameNew;
				public Character aniCharacter;
				public bool aniCharacterFailedToCreate;
				/// <summary>
				/// Holds each frame's transformPrev as captured in CreateCharacter before
				/// DoCommonImportTask runs.
				/// </summary>
				public Hashtable frame_originalMatrix_table = new Hashtable();
				/// <summary>
				/// This table and the next are filled by SetAnimationCharacter, which pairs frames
				/// by name.
				/// </summary>
				public Hashtable frame_aniFrame_table = new Hashtable();
				public Hashtable aniFrame_originalMatrix_table = new Hashtable();
				public string studioName;
				public string projectName;
				public string groupName;
				public string characterNameTempX;
				public bool generalFlag;
				/// <summary>
				/// Build must run first because it fills nodes. Afterwards every node reachable
				/// from a lead node, children included, is pointed back at this model.
				/// </summary>
				public Model(ModelFormatConverter.Collada colladaObj, ModelFormatConverter.Collada.Visual_scene vScene) {
					this.colladaObj = colladaObj;
					this.vScene = vScene;
					this.Build();
					foreach (ModelFormatConverter.Collada.Node node in nodes) {
						this.LinkNodeModel(node);
					}
				}
				/// <summary>
				/// Recurses through the whole subtree, so descendants of a lead node are linked as
				/// well as the node itself.
				/// </summary>
				private void LinkNodeModel(ModelFormatConverter.Collada.Node node) {
					node.model = this;
					foreach (ModelFormatConverter.Collada.Node node1 in node.ar_node) {
						this.LinkNodeModel(node1);
					}
				}
				/// <summary>
				/// Each pass takes the first unflagged node that has a controller or geometry, then
				/// takes its lead node. The first lead node always starts the model. Later ones
				/// join only if one of their controllers' skeletons resolves into a lead node
				/// already in it. The loop ends only when SearchMeshNode finds no unflagged node,
				/// so a pass that joins nothing sets its mesh node aside until another lead node joins.
				/// </summary>
				private void Build() {
					while (true) {
						ModelFormatConverter.Collada.Node meshNode = null;
						foreach (ModelFormatConverter.Collada.Node node in vScene.ar_node) {
							meshNode = this.SearchMeshNode(node);
							if (meshNode != null) {
								break;
							}
						}
						if (meshNode == null) {
							break;
						}
						ModelFormatConverter.Collada.Node leadNode = ModelFormatConverter.Collada.Node.GetLeadNode(meshNode);
						if (!nodes.Contains(leadNode)) {
							// The first lead node joins without any skeleton check, because there
							// is nothing yet to test it against.
							if (nodes.Count == 0) {
								this.nodes.Add(leadNode);
								this.nodesInCue.Add(leadNode);
								this.Grow();
							}
							else if (this.InThisModel(leadNode)) {
								this.nodes.Add(leadNode);
								this.nodesInCue.Add(leadNode);
								this.Grow();
								// A newly joined lead node may be the one an earlier skipped mesh
								// node's skeleton points to, so the skipped list is cleared and
								// those nodes become candidates again.
								this.skippedMeshNodes.Clear();
							}
							else {
								this.skippedMeshNodes.Add(meshNode);
							}
						}
					}
				}
				/// <summary>
				/// Checks this node's controllers and then, recursively, its children's
				/// controllers, and returns true at the first skeleton whose resolved lead node is
				/// already in nodes. Each skeleton is resolved by searching the scene roots in
				/// order, and the first match wins. A skeleton that matches no node is ignored.
				/// </summary>
				private bool InThisModel(ModelFormatConverter.Collada.Node node) {
					foreach (ModelFormatConverter.Collada.Instance_controller instancecontroller in node.ar_instance_controller) {
						foreach (string skeleton in instancecontroller.ar_skeleton) {
							ModelFormatConverter.Collada.Node sknode = null;
							foreach (ModelFormatConverter.Collada.Node node1 in vScene.ar_node) {
								sknode = this.SearchSkeletonNode(skeleton, node1);
								if (sknode != null) {
									break;
								}
							}
							if (sknode != null) {
								ModelFormatConverter.Collada.Node leadNode = ModelFormatConverter.Collada.Node.GetLeadNode(sknode);
								if (this.nodes.Contains(leadNode)) {
									return true;
								}
							}
						}
					}
					foreach (ModelFormatConverter.Collada.Node node1 in node.ar_node) {
						if (this.InThisModel(node1)) {
							return true;
						}
					}
					return false;
				}
				/// <summary>
				/// Grow(node) can append to nodesInCue while this loop runs, so Count is read again
				/// on each pass. The head is removed only after it has been processed, which gives
				/// breadth-first order over lead nodes.
				/// </summary>
				private void Grow() {
					while (this.nodesInCue.Count > 0) {
						this.Grow((ModelFormatConverter.Collada.Node)this.nodesInCue[0]);
						this.nodesInCue.RemoveAt(0);
					}
				}
				/// <summary>
				/// generalFlag marks a node as walked, so each node is processed at most once. Any
				/// lead node reached through a controller skeleton that is neither flagged nor
				/// already in nodes is added to nodes and queued for its own walk.
				/// </summary>
				private void Grow(ModelFormatConverter.Collada.Node node) {
					if (!node.generalFlag) {
						node.generalFlag = true;
						foreach (ModelFormatConverter.Collada.Instance_controller instancecontroller in node.ar_instance_controller) {
							foreach (string skeleton in instancecontroller.ar_skeleton) {
								ModelFormatConverter.Collada.Node sknode = null;
								foreach (ModelFormatConverter.Collada.Node node1 in vScene.ar_node) {
									sknode = this.SearchSkeletonNode(skeleton, node1);
									if (sknode != null) {
										break;
									}
								}
								if (sknode != null) {
									ModelFormatConverter.Collada.Node leadNode = ModelFormatConverter.Collada.Node.GetLeadNode(sknode);
									// Both checks are needed. A flagged node has already been
									// walked, and the Contains test stops the same lead node from
									// being queued twice before its walk starts.
									if (!leadNode.generalFlag && !this.nodes.Contains(leadNode)) {
										this.nodes.Add(leadNode);
										this.nodesInCue.Add(leadNode);
									}
								}
							}
						}
						foreach (ModelFormatConverter.Collada.Node node1 in node.ar_node) {
							this.Grow(node1);
						}
					}
				}
				/// <summary>
				/// Depth-first, preorder search. A skeleton string is a fragment reference, so
				/// "#Hip" matches the node whose id is "Hip". Returns null when no node in the
				/// subtree matches.
				/// </summary>
				private ModelFormatConverter.Collada.Node SearchSkeletonNode(string strSkeleton, ModelFormatConverter.Collada.Node node) {
					if (strSkeleton == "#" + node.id) {
						return node;
					}
					foreach (ModelFormatConverter.Collada.Node node1 in node.ar_node) {
						ModelFormatConverter.Collada.Node sknode = this.SearchSkeletonNode(strSkeleton, node1);
						if (sknode != null) {
							return sknode;
						}
					}
					return null;
				}
				/// <summary>
				/// Preorder search for the first unflagged node that has a controller or geometry
				/// instance. A flagged node ends the search down that branch, so its children are
				/// never returned. A skipped node is not returned itself, but its children are
				/// still searched.
				/// </summary>
				private ModelFormatConverter.Collada.Node SearchMeshNode(ModelFormatConverter.Collada.Node node) {
					if (!node.generalFlag) {
						if ((node.ar_instance_controller.Count > 0 || node.ar_instance_geometry.Count > 0) && !this.skippedMeshNodes.Contains(node)) {
							return node;
						}
						foreach (ModelFormatConverter.Collada.Node node1 in node.ar_node) {
							ModelFormatConverter.Collada.Node n = this.SearchMeshNode(node1);
							if (n != null) {
								return n;
							}
						}
					}
					return null;
				}
				/// <summary>
				/// Each node adds its materials to the shared outputs. fileName_skinMaterial_table
				/// is shared across nodes only for this one call. Material names are then made
				/// unique, and textures are imported last.
				/// </summary>
				private void CreateMaterials(AbstractGraphicWindow graphicWindow, out ArrayList skinMaterials, out Hashtable symbol_skinMaterial_table) {
					skinMaterials = new ArrayList();
					symbol_skinMaterial_table = new Hashtable();
					Hashtable fileName_skinMaterial_table = new Hashtable();
					foreach (ModelFormatConverter.Collada.Node node in nodes) {
						node.CreateMaterials(this, skinMaterials, symbol_skinMaterial_table, fileName_skinMaterial_table);
					}
					{
						// Names are made unique in list order, each checked against the names
						// already kept before it.
						ArrayList names = new ArrayList();
						foreach (SkinMaterial skinMaterial in skinMaterials) {
							skinMaterial.name = My3DUtil.GetUniqueName(names, skinMaterial.name);
							names.Add(skinMaterial.name);
						}
					}
					{
						// For each material with fileNameOnObject set, the first image whose id
						// equals it is imported, and both loops stop. txFileNames is passed to
						// every ImportTexture call made here.
						ArrayList txFileNames = new ArrayList();
						foreach (SkinMaterial skinMaterial in skinMaterials) {
							if (skinMaterial.fileNameOnObject != null) {
								foreach (ModelFormatConverter.Collada.Library_images library_images in colladaObj.ar_library_images) {
									bool found = false;
									foreach (ModelFormatConverter.Collada.Image image in library_images.ar_image) {
										if (skinMaterial.fileNameOnObject == image.id) {
											ModelFormatConverter.ImportTexture(colladaObj.filePath, image.fileUrl, skinMaterial, txFileNames, graphicWindow);
											found = true;
											break;
										}
									}
									if (found) {
										break;
									}
								}
							}
						}
					}
				}
				/// <summary>
				/// Builds the character in this order: materials, frame hierarchy and components,
				/// skinning, frame and component naming, optional V flip, matrix capture, then
				/// DoCommonImportTask. Any exception escaping these steps leads to a null return,
				/// with the error shown first when Debuging is on.
				/// </summary>
				public BaseCharacterHolder CreateCharacter(string characterName, AbstractGraphicWindow graphicWindow) {
					try {
						bool rotateBone = true;
						ArrayList skinMaterials;
						Hashtable symbol_skinMaterial_table;
						CreateMaterials(graphicWindow, out skinMaterials, out symbol_skinMaterial_table);
						Character character = new StandardCharacter(-1, -1, null, false, characterName, null, null, Guid.NewGuid().ToString(), false, null, null, graphicWindow, false, false);
						BaseCharacterHolder characterHolder = new BaseCharacterHolder();
						characterHolder.CharacterObject = character;
						characterHolder.skinMaterials = skinMaterials;
						character.genericName = null;
						character.isInModeling = true;
						character.boneVisible = true;
						// Any count other than one, zero included, gets a synthetic identity root
						// named "Bone_Root" with every lead node as its child. For example, two
						// lead nodes give Bone_Root with two child frames.
						bool createNewRoot = (this.nodes.Count != 1);
						this.isRootFrameNew = createNewRoot;
						Hashtable frame_node_Table = new Hashtable();
						if (createNewRoot) {
							character.frameRoot = new FrameDerived();
							character.frameRoot.TransformationMatrix = Matrix.Identity;
							character.frameRoot.TransformMatrixPrev = Matrix.Identity;
							character.frameRoot.Name = "Bone_Root";
							character.frameRoot.character = character;
							// The null node marks this frame as having no source node. The
							// skinning and naming loops skip it, so it keeps the name "Bone_Root".
							frame_node_Table.Add(character.frameRoot , null);
							this.GrowCharacterHierarchy(graphicWindow, frame_node_Table , node_frame_Table, characterHolder, character.frameRoot, nodes, symbol_skinMaterial_table);
						}
						else {
							ModelFormatConverter.Collada.Node rootNode = (ModelFormatConverter.Collada.Node)nodes[0];
							character.frameRoot = new FrameDerived();
							character.frameRoot.TransformationMatrix = character.frameRoot.TransformMatrixPrev = rootNode.Matrix;
							character.frameRoot.character = character;
							frame_node_Table.Add(character.frameRoot, rootNode);
							// The root node has to be added here, because GrowCharacterHierarchy
							// records only the nodes it is handed, which are rootNode's children.
							this.node_frame_Table.Add(rootNode, character.frameRoot);
							rootNode.BuildComponent(graphicWindow, this, characterHolder, character.frameRoot, this.colladaObj, symbol_skinMaterial_table);
							this.GrowCharacterHierarchy(graphicWindow, frame_node_Table, node_frame_Table, characterHolder, character.frameRoot, rootNode.ar_node, symbol_skinMaterial_table);
						}
						// Skinning runs only after the whole hierarchy exists, because
						// BuildSkinning looks up frames in node_frame_Table. Only a component that
						// is attached to the frame and has vertices gets skinned. A skinning
						// failure is ignored unless Debuging is on. In that case it is shown,
						// rethrown and caught by the outer handler, which shows it again and
						// returns null.
						foreach(FrameDerived frame in frame_node_Table.Keys) {
							ModelFormatConverter.Collada.Node node = (ModelFormatConverter.Collada.Node)frame_node_Table[frame];
							if (node != null) {
								BaseComponent component = null;
								foreach (BaseComponent component1 in characterHolder.components) {
									if (component1.frame == frame) {
										component = component1;
										break;
									}
								}
								if (component != null && component.vertices.Count > 0) {
									try {
										node.BuildSkinning(component, this.node_frame_Table, skinedFrames);
									}
									catch(Exception err) {
										if (graphicWindow.Debuging) {
											MessageBox.Show(err.ToString());
											throw new Exception();
										}
									}
								}
							}
						}
						// Names fall back from name to id to "Bone_01". The result is trimmed and
						// becomes "b" if that leaves it empty. For example, a name of "  " is not
						// empty, so it is kept, trims to "", and becomes "b". Hashtable
						// enumeration order is not defined, so which of two equal names keeps its
						// plain form is not fixed.
						ArrayList frameNames = new ArrayList();
						foreach (FrameDerived frame in frame_node_Table.Keys) {
							ModelFormatConverter.Collada.Node node = (ModelFormatConverter.Collada.Node)frame_node_Table[frame];
							if (node != null) {
								string frameName = node.name;
								if (frameName == null || frameName == string.Empty) {
									frameName = node.id;
								}
								if (frameName == null || frameName == string.Empty) {
									frameName = "Bone_01";
								}
								frameName = frameName.Trim();
								if (frameName == string.Empty || frameName == null) {
									frameName = "b";
								}
								frameName = My3DUtil.GetUniqueName(frameNames, frameName);
								frameNames.Add(frameName);
								frame.Name = frameName;
							}
						}
						// A component name that is empty after trimming becomes "c", and all names
						// are then made unique in component order.
						ArrayList componentNames = new ArrayList();
						foreach (BaseComponent component in characterHolder.components) {
							component.Name = component.Name.Trim();
							if (component.Name == string.Empty || component.Name == null) {
								component.Name = "c";
							}
							component.Name = My3DUtil.GetUniqueName(componentNames, component.Name);
							componentNames.Add(component.Name);
						}
						// Each attaching group's v becomes 1 - v, so 0.25 becomes 0.75.
						if (ModelFormatConverter.Collada.importMiscInfo.flipTextureCoordV) {
							foreach (BaseComponent component in characterHolder.components) {
								foreach (BaseVertex vertex in component.vertices) {
									foreach (VertexAttachingGroup group in vertex.attachingGroups) {
										group.v = 1.0f - group.v;
									}
								}
							}
						}
						// Captures each frame's transformPrev as it stands before
						// DoCommonImportTask runs with the up-axis conversion matrix.
						foreach (FrameDerived frame in frame_node_Table.Keys) {
							frame_originalMatrix_table[frame] = frame.transformPrev;
						}
						Matrix convertMatrix = GetConvertMatrix(ModelFormatConverter.Collada.importMiscInfo.upAxisType);
						// rotateBone is always true on this path, and createNewRoot tells the
						// common task whether a synthetic root was added.
						ModelFormatConverter.DoCommonImportTask(characterHolder, rotateBone, convertMatrix, createNewRoot, false);
						return characterHolder;
					}
					catch (Exception err) {
						if (graphicWindow.Debuging) {
							MessageBox.Show(err.ToString());
						}
					}
					return null;
				}
				/// <summary>
				/// Depth-first. Each node gets a frame whose current and previous matrices both
				/// start as node.Matrix. The frame is attached to frameParent and recorded in both
				/// tables before its component is built and its children are walked. Hashtable.Add
				/// throws if a node or frame is already present, and CreateCharacter's catch then
				/// returns null.
				/// </summary>
				private void GrowCharacterHierarchy(AbstractGraphicWindow graphicWindow, Hashtable frame_node_Table, Hashtable node_frame_Table, BaseCharacterHolder characterHolder, FrameDerived frameParent, ArrayList nodes, Hashtable symbol_skinMaterial_table) {
					foreach (ModelFormatConverter.Collada.Node node in nodes) {
						FrameDerived frame = new FrameDerived();
						frame.TransformationMatrix = frame.TransformMatrixPrev = node.Matrix;
						frame.character = characterHolder.CharacterObject;
						frame.parentFrame = frameParent;
						Frame.AppendChild(frameParent, frame);
						frame_node_Table.Add(frame, node);
						node_frame_Table.Add(node, frame);
						node.BuildComponent(graphicWindow, this, characterHolder, frame, this.colladaObj, symbol_skinMaterial_table);
						this.GrowCharacterHierarchy(graphicWindow, frame_node_Table, node_frame_Table, characterHolder, frame, node.ar_node, symbol_skinMaterial_table);
					}
				}
				/// <summary>
				/// Does nothing until characterHolder is set. Otherwise it copies each node's
				/// matrix and scale back onto its frame, walking every subtree.
				/// </summary>
				public void UpdateCharacterHolderFrameMatricesFromNodes() {
					if (this.characterHolder != null) {
						foreach (ModelFormatConverter.Collada.Node node in nodes) {
							this.UpdateCharacterHolderFrameMatricesFromNodes(node);
						}
					}
				}
				
				/// <summary>
				/// A node with no frame is skipped, but its children are still visited.
				/// </summary>
				private void UpdateCharacterHolderFrameMatricesFromNodes(ModelFormatConverter.Collada.Node node) {
					FrameDerived frame = (FrameDerived)this.node_frame_Table[node];
					if (frame != null) {
						frame.TransformationMatrix = frame.TransformMatrixPrev = node.Matrix;
						frame.vScale = node.vScaleAnimation;
					}
					foreach (ModelFormatConverter.Collada.Node node1 in node.ar_node) {
						this.UpdateCharacterHolderFrameMatricesFromNodes(node1);
					}
				}
				/// <summary>
				/// Pairs each model frame with the animation character's frame of the same name.
				/// The model frame's current matrix is recorded under the paired animation frame.
				/// </summary>
				public void SetAnimationCharacter(Character character) {
					this.aniCharacter = character;
					foreach (FrameDerived frame in this.characterHolder.CharacterObject.allFrames) {
						FrameDerived aniFrame = this.aniCharacter.GetFrame(frame.Name);
						this.frame_aniFrame_table[frame] = aniFrame;
						this.aniFrame_originalMatrix_table[aniFrame] = frame.TransformationMatrix;
					}
				}
			}

			/// <summary>
			/// Gathers a set of animations and, in its constructor, resolves each channel's target
			/// string to a scene node and transform.
			/// </summary>
			class AnimationSet {
				private ModelFormatConverter.Collada collada;
				public string name;
				public ModelFormatConverter.Collada.Animation animation;
				public ArrayList animations = new ArrayList();
				public ArrayList models = new ArrayList();
				public float animationLength = -1f;
				public int scaleToLength;
				/// <summary>
				/// The name is taken from the animation's name, falling back to its id. It stays
				/// null when no animation is given.
				/// </summary>
				public AnimationSet(ModelFormatConverter.Collada collada, ModelFormatConverter.Collada.Animation animation, ArrayList animations) {
					this.collada = collada;
					this.animation = animation;
					this.animations = animations;
					if (this.animation != null) {
						this.name = this.animation.name;
						if (name == null || name == string.Empty) {
							name = this.animation.id;
						}
					}
					foreach (ModelFormatConverter.Collada.Animation ani in this.animations) {
						foreach (ModelFormatConverter.Collada.Channel channel in ani.ar_channel) {
							if (channel.target != null && channel.target != string.Empty) {
								string nodeSid = null;
								string transformSid = null;
								string outputTarget = null;
								ArrayList outputTargetIndices = new ArrayList();
								// The target is split at its first slash. For example,
								// "Bone1/rotateZ.ANGLE" gives nodeSid "Bone1" and channelTarget
								// "rotateZ.ANGLE". With no slash, or a slash as the last
								// character, nodeSid stays null and the channel is left
								// unresolved.
								int slashIndex = channel.target.IndexOf('/');
								string channelTarget = channel.target;
								if (slashIndex > -1 && slashIndex < channel.target.Length - 1) {
									nodeSid = channel.target.Substring(0, slashIndex);
									channelTarget = channel.target.Substring(slashIndex + 1, channel.target.Length - slashIndex - 1);
								}
								// The last dot separates transform from member, so "rotateZ.ANGLE"
								// gives transformSid "rotateZ" and outputTarget "ANGLE".
								int seperatorIndex = channelTarget.LastIndexOf('.');
								if (seperatorIndex > -1 && seperatorIndex < channel.target.Length - 1) {
									transformSid = channelTarget.Substring(0, seperatorIndex);
									outputTarget = channelTarget.Substring(seperatorIndex + 1, channelTarget.Length - seperatorIndex - 1);
								}
								else { //try using blank char as seperator
									transformSid = string.Empty;
									bool foundSeperator = false;
									bool foundLeftParenthesis = false;
									string outputTargetIndex = string.Empty;
									// Text up to the first space or '(' becomes transformSid, and
									// each parenthesized number after it becomes an index.
									// "transform(3)(2)" gives "transform" with indices [3, 2], and
									// "matrix (3)" gives "matrix" with [3]. Text in parentheses
									// that does not parse as an int is dropped. outputTarget stays
									// null on this path.
									for (int i=0; i<channelTarget.Length; ++i) {
										if (!foundSeperator) {
											if (channelTarget[i] == ' ' || channelTarget[i] == '(') //seperator found
											{
												foundSeperator = true;
												if (channelTarget[i] == '(') {
													foundLeftParenthesis = true;
												}
											}
											else { 
												transformSid = transformSid + channelTarget[i];
											}
										}
										else {
											if (channelTarget[i] == '(' || channelTarget[i] == ')') {
												if (channelTarget[i] == '(') {
													foundLeftParenthesis = true;
													outputTargetIndex = string.Empty;
												}
												else if (foundLeftParenthesis) {//found right
													try {
														int index = int.Parse(outputTargetIndex);
														outputTargetIndices.Add(index);
													}
													catch {
													}
													foundLeftParenthesis = false;
													outputTargetIndex = string.Empty;
												}
											}
											else if (foundLeftParenthesis) {
												outputTargetIndex = outputTargetIndex + channelTarget[i];
											}
										}
									}

								}
								// Searches every root node of every visual scene in each library
								// and stops at the first node found. The channel fields are
								// written even when nothing matches, in which case they are null.
								if (nodeSid != null && transformSid != null && transformSid != string.Empty) {
									ModelFormatConverter.Collada.Node node = null;
									ModelFormatConverter.Collada.TransformObject transformObj = null;
									foreach (ModelFormatConverter.Collada.Library_visual_scenes libVscenes in collada.ar_library_visual_scenes) {
										foreach (ModelFormatConverter.Collada.Visual_scene vScene in libVscenes.ar_visual_scene) {
											foreach (ModelFormatConverter.Collada.Node node1 in vScene.ar_node) {
												node1.SearchNode(nodeSid, transformSid, ref node, ref transformObj);
												if (node != null) {
													break;
												}
											}
											if (node != null) {
												break;
											}
										}
										if (node != null) {
											break;
										}
									}
									channel.node = node;
									channel.transformObject = transformObj;
									channel.outputTarget = outputTarget;
									channel.outputTargetIndices = outputTargetIndices;
								}
							}
						}
					}
				}

				/// <summary>
				/// Only the ar_source references are dropped, from the main animation and from each
				/// listed animation.
				/// </summary>
				public void Clear() {
					if (this.animation != null) {
						this.animation.ar_source = null;
					}

					if (this.animations != null) {
						foreach (ModelFormatConverter.Collada.Animation animation in this.animations) {
							animation.ar_source = null;
						}
					}
				}
			}
			partial class Asset {
				/// <summary>
				/// Records the start element's name and whether it is empty, then moves past its
				/// attributes without reading them. An empty element returns at once. Otherwise
				/// up_axis children are read and other children are skipped. A mismatched end
				/// element, or input that ends before the end element, throws.
				/// </summary>
				public void Read(XmlTextReader reader) {
					string name = reader.Name;
					bool empty = reader.IsEmptyElement;
					while (reader.MoveToNextAttribute()) {}
					if (empty) {
						return;
					}
					while (reader.Read()) {
						switch (reader.NodeType) {
							case XmlNodeType.Element:
								if (reader.Name == "up_axis") {
									this.ReadAxisUpInfo(reader);
								}
								else {
									// SkipElementToEnd consumes the whole subtree of an unknown child.
									SkipElementToEnd(reader);
								}
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name) {
									throw new Exception();
								}
								return;
							default:
								break;
						}
					}
					throw new Exception();
				}
			}
			/// <summary>
			/// A params wrapper, so ConvertFloatParamsToColor(r, g, b) behaves like
			/// ConvertFloatsToColor with a three-element array.
			/// </summary>
			private static Color ConvertFloatParamsToColor(params float[] floats) {
				return ModelFormatConverter.Collada.ConvertFloatsToColor(floats);
			}
			/// <summary>
			/// Accepts only 3 or 4 components, and alpha is 255 when there are three. Null or any
			/// other length gives Color.White.
			/// </summary>
			private static Color ConvertFloatsToColor(float[] floats) {
				if (floats != null && (floats.Length == 3 || floats.Length == 4)) {
					int red = ModelFormatConverter.Collada.ConvertFloatToColorInt(floats[0]);
					int green = ModelFormatConverter.Collada.ConvertFloatToColorInt(floats[1]);
					int blue = ModelFormatConverter.Collada.ConvertFloatToColorInt(floats[2]);
					int opacity = 255;
					if (floats.Length == 4) {
						opacity = ModelFormatConverter.Collada.ConvertFloatToColorInt(floats[3]);
					}
					return Color.FromArgb(opacity, red, green, blue);
				}
				return Color.White;
			}
			/// <summary>
			/// Scales to 0..255 by adding 0.5 and truncating, then clamps. For example, 0.5 gives
			/// 128, 1.2 gives 306 then 255, and -0.1 gives -25 then 0.
			/// </summary>
			private static int ConvertFloatToColorInt(float input) {
				int intSignal = (int)((input * 255) + 0.5f);
				intSignal = Math.Max(0, intSignal);
				intSignal = Math.Min(255, intSignal);
				return intSignal;
			}
			/// <summary>
			/// Needs at least 16 numbers. Bad text gives a null array, and indexing that null, or a
			/// shorter array, throws. Extra values are ignored.
			/// </summary>
			private static Matrix ReadMatrixFromString(string input) {
				float[] floats = ModelFormatConverter.Collada.ReadFloatArrayFromString(input);
				return ModelFormatConverter.Collada.ReadMatrixFromFloatArray(floats);
			}
			/// <summary>
			/// The 16 floats are read in row-major order, as COLLADA stores matrices for column
			/// vectors, and are transposed for DirectX row vectors. In "1 0 0 5 0 1 0 6 0 0 1 7 0 0
			/// 0 1" the translation 5, 6, 7 lands in M41, M42, M43.
			/// </summary>
			private static Matrix ReadMatrixFromFloatArray(float[] floats) {
				Matrix matrix = Matrix.Identity;
				matrix.M11 = floats[0];
				matrix.M12 = floats[4];
				matrix.M13 = floats[8];
				matrix.M14 = floats[12];
				matrix.M21 = floats[1];
				matrix.M22 = floats[5];
				matrix.M23 = floats[9];
				matrix.M24 = floats[13];
				matrix.M31 = floats[2];
				matrix.M32 = floats[6];
				matrix.M33 = floats[10];
				matrix.M34 = floats[14];
				matrix.M41 = floats[3];
				matrix.M42 = floats[7];
				matrix.M43 = floats[11];
				matrix.M44 = floats[15];
				return matrix;
			}
			/// <summary>
			/// A word is true when it equals "true" or "1", ignoring case, and any other word is
			/// false. Returns null when the input has no words.
			/// </summary>
			private static bool[] ReadBoolArrayFromString(string input) {
				string[] strs = ModelFormatConverter.Collada.ReadWordArrayFromString(input);
				if (strs != null && strs.Length > 0) {
					try {
						bool[] bools = new bool[strs.Length];
						for (int i = 0; i < strs.Length; ++i) {
							bools[i] = string.Compare("true", strs[i], true) == 0 || string.Compare("1", strs[i], true) == 0;
						}
						return bools;
					}
					catch {}
				}
				return null;
			}
			/// <summary>
			/// Invariant culture makes "1.5" parse the same on every locale. If any word fails to
			/// parse, the whole result is null rather than a partial array.
			/// </summary>
			private static float[] ReadFloatArrayFromString(string input) {
				string[] strs = ModelFormatConverter.Collada.ReadWordArrayFromString(input);
				if (strs != null && strs.Length > 0) {
					try {
						float[] floats = new float[strs.Length];
						for (int i = 0; i < strs.Length; ++i) {
							floats[i] = My3DUtil.CorrectFloatValue(float.Parse(strs[i], CultureInfo.InvariantCulture));
						}
						return floats;
					}
					catch {}
				}
				return null;
			}
			/// <summary>
			/// A single word that fails to parse or overflows makes the whole result null.
			/// </summary>
			private static int[] ReadIntArrayFromString(string input) {
				string[] strs = ModelFormatConverter.Collada.ReadWordArrayFromString(input);
				if (strs != null && strs.Length > 0) {
					try {
						int[] ints = new int[strs.Length];
						for (int i = 0; i < strs.Length; ++i) {
							ints[i] = int.Parse(strs[i]);
						}
						return ints;
					}
					catch {}
				}
				return null;
			}
			/// <summary>
			/// Negative or out-of-range words fail uint.Parse, so the whole result is null.
			/// </summary>
			private static uint[] ReadUIntArrayFromString(string input) {
				string[] strs = ModelFormatConverter.Collada.ReadWordArrayFromString(input);
				if (strs != null && strs.Length > 0) {
					try {
						uint[] uints = new uint[strs.Length];
						for (int i = 0; i < strs.Length; ++i) {
							uints[i] = uint.Parse(strs[i]);
						}
						return uints;
					}
					catch {}
				}
				return null;
			}
			/// <summary>
			/// Splits on whitespace and control characters, and runs of separators produce no empty
			/// words. For example, "1  2\n3" gives ["1", "2", "3"]. Null, empty or separator-only
			/// input returns null.
			/// </summary>
			private static string[] ReadWordArrayFromString(string input) {
				if (input != null && input != string.Empty) {
					ArrayList arrayList = new ArrayList();
					int i = 0;
					string word = null;
					do {
						char c = input[i];
						if (c != ' ' && !Char.IsWhiteSpace(c) && !Char.IsControl(c)) {
							if (word == null) {
								word = string.Empty;
							}
							word = word + c;
						}
						else {
							if (word != null) {
								arrayList.Add(word);
							}
							word = null;
						}
						++i;
					} while (i < input.Length);
					if (word != null) {
						arrayList.Add(word);
					}
					if (arrayList.Count > 0) {
						string[] strs = new string[arrayList.Count];
						for (int j = 0; j < arrayList.Count; ++j) {
							strs[j] = (string)arrayList[j];
						}
						return strs;
					}
				}
				return null;
			}
			/// <summary>
			/// Keeps only digits, '.', '-' and ',' in words, and every other character separates.
			/// "1e-3" therefore splits into "1" and "-3".
			/// </summary>
			private static string[] ReadWordArrayFromString_Obselete(string input) {
				if (input != null && input != string.Empty) {
					ArrayList arrayList = new ArrayList();
					int i = 0;
					string word = null;
					do {
						char c = input[i];
						if (Char.IsDigit(c) || c == '.' || c == '-' || c == ',') {
							if (word == null) {
								word = string.Empty;
							}
							word = word + c;
						}
						else {
							if (word != null) {
								arrayList.Add(word);
							}
							word = null;
						}
						++i;
					} while (i < input.Length);
					if (word != null) {
						arrayList.Add(word);
					}
					if (arrayList.Count > 0) {
						string[] strs = new string[arrayList.Count];
						for (int j = 0; j < arrayList.Count; ++j) {
							strs[j] = (string)arrayList[j];
						}
						return strs;
					}
				}
				return null;
			}
			/// <summary>
			/// Multiplies from the last transform to the first, so [A, B, C] gives C*B*A. With row
			/// vectors, C acts on a point first and A last. A null list gives the identity.
			/// </summary>
			private static Matrix ComputeTransform(ArrayList transformObjects) {
				Matrix matrix = Matrix.Identity;
				if (transformObjects != null) {
					for (int i = 0; i < transformObjects.Count; ++i) {
						ModelFormatConverter.Collada.TransformObject transf = (ModelFormatConverter.Collada.TransformObject)transformObjects[transformObjects.Count - 1 - i];
						if (!ModelFormatConverter.Collada.traditionalAnimationScaling && transf.sid == "scale_animation") {
							continue;
						}
						matrix *= transf.Matrix;
					}
				}
				return matrix;
			}
			/// <summary>
			/// Writes column by column, which is the row-major order that ReadMatrixFromFloatArray
			/// reads, so a written matrix reads back unchanged apart from float formatting. Every
			/// value, the last one included, is followed by a space.
			/// </summary>
			private static string GetMatrixString(Matrix matrix) {
				string str = string.Empty;
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M11) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M21) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M31) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M41) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M12) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M22) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M32) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M42) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M13) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M23) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M33) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M43) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M14) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M24) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M34) + " ";
				str = str + ModelFormatConverter.GetTrimedFloatString(matrix.M44) + " ";
				return str;
			}	
			/// <summary>
			/// Writes red, green, blue and alpha, in that order, each divided by 255, with a space
			/// after each of the four values.
			/// </summary>
			private static string GetColorString(Color color) {
				float red = (float)color.R / 255.0f;
				float green = (float)color.G / 255.0f;
				float blue = (float)color.B / 255.0f;
				float alpha = (float)color.A / 255.0f;
				return GetTrimedFloatString(red) + " " + GetTrimedFloatString(green) + " " + GetTrimedFloatString(blue) + " " + GetTrimedFloatString(alpha) + " ";
			}
		}

	}

}
