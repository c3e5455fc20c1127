/*
 * Holds the intermediate model data used when importing 3DS and SMD files and turns it into a
 * character hierarchy. For 3DS, each mesh is first paired with the frame of the same name, and its
 * vertices are then moved into that frame's local space; each frame rebuilds its matrix from keyed
 * position, rotation and scale at a given animation time. For SMD, Read tokenizes the text file
 * and hands the nodes, skeleton and triangles sections to their own readers, which fill shared
 * tables on the object. BuildCharacterHolder then builds FrameDerived frames from those tables and
 * places them in the first skeleton's pose. It wraps the meshes as components and recomputes their
 * offset matrices. GetPose, SetPose and RestoreFrameMatrixToOriginalValues drive animation
 * afterwards through the bone-index table filled during the build.
 */
using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		#region 3ds
		private partial class Object_3ds
		{
			/// <summary>
			/// Holds Mesh_3ds items, which TransformVerticesToLocal casts without checking.
			/// </summary>
			public ArrayList meshes = new ArrayList();
			/// <summary>
			/// Holds Frame_3ds items, matched to meshes by frame name.
			/// </summary>
			public ArrayList frames = new ArrayList();
			public ArrayList skinMaterials = new ArrayList();

			public void TransformVerticesToLocal()
			{
				if (meshes == null) return;

				// Meshes are paired with frames only when rootFrame is set; otherwise each mesh
				// keeps whatever frame_3ds it already has, possibly null.
				if(rootFrame != null)
				{
					foreach(Mesh_3ds mesh_3ds in meshes)
					{
						foreach(Frame_3ds frame_3ds in frames)
						{
							// The first frame whose name equals the mesh name wins, and later
							// frames with the same name are ignored.
							if(frame_3ds.frame.Name == mesh_3ds.name)
							{
								mesh_3ds.frame_3ds = frame_3ds;
								break;
							}

						}
					}
				}

				// Pairing must finish before this loop, because each mesh's transform reads its
				// frame's pivot.
				foreach(Mesh_3ds mesh_3ds in meshes)
				{
					mesh_3ds.TransformVerticesToLocal();
				}
			}
		}

		private class Mesh_3ds
		{
			public string name;
			public Frame_3ds frame_3ds = null;
			public Microsoft.DirectX.Vector3[] points = null;
			public float[] mappingUs = null;
			public float[] mappingVs = null;
			public int[] faceIndices = null;
			public int[] faceSmooths = null;
			public Matrix matrix = Matrix.Identity;
			public ArrayList materialFaceBundles = new ArrayList();

			/// <summary>
			/// Maps every point from model space into the space of its frame, using the inverse of
			/// pivot-translation times the mesh matrix.
			/// </summary>
			public void TransformVerticesToLocal()
			{
				if (points == null) return;

				// The flag is true when My3DUtil.IsMatrixLeftHanded reports the mesh matrix as
				// left-handed. When it is false, both the pivot X and each transformed point's X
				// are negated.
				bool isRightHanded = My3DUtil.IsMatrixLeftHanded(matrix);

				// No idea why we need to invert, but it works fine when we do
				if(isRightHanded == false && frame_3ds != null)
				{
					// This writes to the shared frame's pivot, so it applies again on every call
					// for a mesh paired with that frame.
					frame_3ds.vPivot.X = -frame_3ds.vPivot.X;
				}

				Microsoft.DirectX.Matrix toLocalMatrix;
				if(frame_3ds != null)
				{
					// The pivot translation is applied before the mesh matrix, so inverting the
					// product first undoes the mesh matrix and then the pivot.
					toLocalMatrix = Matrix.Invert(Matrix.Translation(frame_3ds.vPivot) * matrix);
				}
				else
				{
					toLocalMatrix = Matrix.Invert(matrix);
				}

				for(int i = 0; i < points.Length; i ++)
				{
					// TransformCoordinate divides by w, so projective terms in the matrix are
					// honored.
					points[i] = Vector3.TransformCoordinate(points[i], toLocalMatrix);

					if(isRightHanded == false)
					{
						 points[i].X = - points[i].X;
					}
				}

			}
		}

		private class MaterialFaceBundle_3ds
		{
			public string materialName;
			public ushort[] faceIndcies;
		}

		private partial class Frame_3ds
		{
			public FrameDerived frame;
			/// <summary>
			/// Position keys: vPositions[i] belongs to the frame given by positionKeysPositions[i],
			/// so the two arrays must be index-aligned and in ascending frame order.
			/// </summary>
			public Microsoft.DirectX.Vector3[] vPositions = null;
			public int[] positionKeysPositions = null;
			/// <summary>
			/// Rotation keys use the same layout as position keys, with rotationKeysPositions as
			/// the frame numbers.
			/// </summary>
			public Microsoft.DirectX.Matrix[] rotationMatrices = null;
			public int[] rotationKeysPositions = null;
			/// <summary>
			/// Scale keys use the same layout, with scaleKeysPositions as the frame numbers.
			/// </summary>
			public Microsoft.DirectX.Vector3[] vScales = null;
			public int[] scaleKeysPositions = null;
			public Vector3 vPivot = Vector3.Empty;

			/// <summary>
			/// Used as the position, rotation and scale whenever that channel has no keys, or the
			/// time falls before its first key.
			/// </summary>
			public Microsoft.DirectX.Vector3 originalPos;
			public Microsoft.DirectX.Matrix originalRotationMatrix;
			public Microsoft.DirectX.Vector3 originalScale;

			/// <summary>
			/// True only when the frame has a parent and the two disagree on isRightHanded; a root
			/// frame is never flagged.
			/// </summary>
			public bool handedChanged
			{
				get
				{
					if(frame.parentFrame == null)
					{
						return false;
					}
					else
					{
						if( frame.isRightHanded == frame.parentFrame.isRightHanded)
						{
							return false;
						}
						else
						{
							return true;
						}
					}
				}
			}

			/// <summary>
			/// Samples each channel at aniPosition and rebuilds the frame matrix from the three
			/// results.
			/// </summary>
			public void SetMatrix(float aniPosition)
			{
				// position

				Microsoft.DirectX.Vector3 framePosition = originalPos;
				if (vPositions != null && vPositions.Length > 0)
				{
					int keyIndex_1 = -1;
					int keyIndex_2 = -1;
					// Finds the key span containing aniPosition. With keys 0,10,20 and time 15,
					// index 0 fails because 15 is not below 10, and index 1 gives keyIndex_1 1 and
					// keyIndex_2 2.
					for (int i = 0; i < positionKeysPositions.Length; i++)
					{
						int keyPosition_i = positionKeysPositions[i];
						int keyPosition_i_next = keyPosition_i;
						if(i < positionKeysPositions.Length - 1)
						{
							keyPosition_i_next = positionKeysPositions[i + 1];
						}

						if(aniPosition >= keyPosition_i)
						{
							// The last key accepts any later time and leaves keyIndex_2 at -1, so
							// time 25 with keys 0,10,20 holds the value of key 20.
							if(aniPosition < keyPosition_i_next || i == positionKeysPositions.Length - 1)
							{
								keyIndex_1 = i;

								if(i >= positionKeysPositions.Length - 1)
								{
									break;
								}
								keyIndex_2 = i + 1;
								break;
							}
						}
					}

					// keyIndex_1 stays -1 only when aniPosition is before the first key, in which
					// case originalPos is kept.
					if(keyIndex_1 != -1)
					{
						// This check keeps delta above zero before the divide.
						if(keyIndex_2 != -1 && positionKeysPositions[keyIndex_2] > positionKeysPositions[keyIndex_1])
						{
							float delta = positionKeysPositions[keyIndex_2] - positionKeysPositions[keyIndex_1];
							// In the 0,10,20 example, time 15 gives (15-10)/10 = 0.5, an even
							// blend of keys 1 and 2.
							float factor = (aniPosition - positionKeysPositions[keyIndex_1])/delta;
							framePosition = (1 - factor) * vPositions[keyIndex_1] + factor * vPositions[keyIndex_2];
						}
						else
						{
							framePosition = vPositions[keyIndex_1];
						}
					}
				}

				// rotation

				Microsoft.DirectX.Matrix frameRotationMatrix = originalRotationMatrix;
				// Uses the same key search as position, but blends rotations through
				// My3DUtil.InterpulateBetween2Matrices rather than linearly.
				if (rotationMatrices != null && rotationMatrices.Length > 0)
				{
					int keyIndex_1 = -1;
					int keyIndex_2 = -1;
					for (int i = 0; i < rotationKeysPositions.Length; i++)
					{
						int keyPosition_i = rotationKeysPositions[i];
						int keyPosition_i_next = keyPosition_i;
						if(i < rotationKeysPositions.Length - 1)
						{
							keyPosition_i_next = rotationKeysPositions[i + 1];
						}

						if(aniPosition >= keyPosition_i)
						{
							if(aniPosition < keyPosition_i_next || i == rotationKeysPositions.Length - 1)
							{
								keyIndex_1 = i;

								if(i >= rotationKeysPositions.Length - 1)
								{
									break;
								}
								keyIndex_2 = i + 1;
								break;
							}
						}
					}

					if(keyIndex_1 != -1)
					{
						if(keyIndex_2 != -1 && rotationKeysPositions[keyIndex_2] > rotationKeysPositions[keyIndex_1])
						{
							float delta = rotationKeysPositions[keyIndex_2] - rotationKeysPositions[keyIndex_1];
							float factor = (aniPosition - rotationKeysPositions[keyIndex_1])/delta;
							frameRotationMatrix = My3DUtil.InterpulateBetween2Matrices(rotationMatrices[keyIndex_1], rotationMatrices[keyIndex_2], factor, false);
						}
						else
						{
							frameRotationMatrix = rotationMatrices[keyIndex_1];
						}
					}
				}

				// scale

				Microsoft.DirectX.Vector3 frameScale = originalScale;
				// Uses the same key search as position, with a linear blend of the scale vectors.
				if (vScales != null && vScales.Length > 0)
				{
					int keyIndex_1 = -1;
					int keyIndex_2 = -1;
					for (int i = 0; i < scaleKeysPositions.Length; i++)
					{
						int keyPosition_i = scaleKeysPositions[i];
						int keyPosition_i_next = keyPosition_i;
						if(i < scaleKeysPositions.Length - 1)
						{
							keyPosition_i_next = scaleKeysPositions[i + 1];
						}

						if(aniPosition >= keyPosition_i)
						{
							if(aniPosition < keyPosition_i_next || i == scaleKeysPositions.Length - 1)
							{
								keyIndex_1 = i;

								if(i >= scaleKeysPositions.Length - 1)
								{
									break;
								}
								keyIndex_2 = i + 1;
								break;
							}
						}
					}

					if(keyIndex_1 != -1)
					{
						if(keyIndex_2 != -1 && scaleKeysPositions[keyIndex_2] > scaleKeysPositions[keyIndex_1])
						{
							float delta = scaleKeysPositions[keyIndex_2] - scaleKeysPositions[keyIndex_1];
							float factor = (aniPosition - scaleKeysPositions[keyIndex_1])/delta;
							frameScale = (1 - factor) * vScales[keyIndex_1] + factor * vScales[keyIndex_2];
						}
						else
						{
							frameScale = vScales[keyIndex_1];
						}
					}
				}

				SetMatrix(framePosition, frameRotationMatrix, frameScale);
			}

			/// <summary>
			/// Composes the frame matrix as scale, then rotation, then translation, in the DirectX
			/// row-vector order. It writes the result to both transformPrev and
			/// TransformationMatrix.
			/// </summary>
			public void SetMatrix(Microsoft.DirectX.Vector3 framePosition, Microsoft.DirectX.Matrix frameRotationMatrix, Microsoft.DirectX.Vector3 frameScale)
			{
				if(handedChanged == false)
				{
					Microsoft.DirectX.Matrix scaleMatrix = Matrix.Scaling(frameScale);
					Microsoft.DirectX.Matrix transMatrix = Matrix.Translation(framePosition);
					Microsoft.DirectX.Matrix rotationMatrix = frameRotationMatrix;
		
					Microsoft.DirectX.Matrix temp = scaleMatrix * rotationMatrix * transMatrix;
					frame.transformPrev = temp;
					frame.TransformationMatrix = frame.transformPrev;
				}
				else
				{
					Microsoft.DirectX.Matrix scaleMatrix = Matrix.Scaling(frameScale);
					Microsoft.DirectX.Matrix transMatrix = Matrix.Translation(framePosition);
					Microsoft.DirectX.Matrix rotationMatrix = frameRotationMatrix;

					
					Microsoft.DirectX.Matrix temp = scaleMatrix* rotationMatrix * transMatrix;
					
					// When handedness differs from the parent, a direct child of a root negates
					// only the first column of the 3x3 block. Deeper frames negate all three
					// columns. The translation row is left as it is in both cases.
					if(frame.parentFrame != null && frame.parentFrame.parentFrame == null)
					{
						temp.M11 = -temp.M11;
						temp.M21 = -temp.M21;
						temp.M31 = -temp.M31;
					}
					else
					{
						temp.M11 = -temp.M11;
						temp.M21 = -temp.M21;
						temp.M31 = -temp.M31;


						temp.M12 = -temp.M12;
						temp.M22 = -temp.M22;
						temp.M32 = -temp.M32;
						temp.M13 = -temp.M13;
						temp.M23 = -temp.M23;
						temp.M33 = -temp.M33;
					}
					
					frame.transformPrev = temp;

					frame.TransformationMatrix = frame.transformPrev;
				}
			}
		}
		#endregion

		#region smd
		private partial class Object_SMD
		{
			public string fileName;
			public string filePath;

			public ArrayList meshes = new ArrayList();
			private ArrayList materials = new ArrayList();
			/// <summary>
			/// Maps each built FrameDerived to its Frame_SMD. The synthetic Bone_Root maps to null.
			/// </summary>
			public Hashtable frame_SMDFrame_table = new Hashtable();
			/// <summary>
			/// Maps SMD bone IDs to frames. It is filled by BuildCharacterHolder, and SetPose
			/// depends on it.
			/// </summary>
			public Hashtable boneIndex_frame_table = new Hashtable();

			private Joints joints = null;
			private Skeletons skeletons = null;

			/// <summary>
			/// These wrappers return null, false or -1 when the matching section has not been read.
			/// </summary>
			public int[] HierarchListParent
			{
				get
				{
					if(joints != null)
					{
						return joints.HierarchListParent;
					}
					else
					{
						return null;
					}
				}
			}

			public int[] HierarchList
			{
				get
				{
					if(joints != null)
					{
						return joints.HierarchList;
					}
					else
					{
						return null;
					}
				}
			}

			public bool HasHeadFrames
			{
				get
				{
					if(joints != null)
					{
						if(joints.HeadFrames != null)
						{
							return true;
						}
						else
						{
							return false;
						}
					}
					else
					{
						return false;
					}
				}
			}

			public int timeLength
			{
				get
				{
					if(skeletons != null)
					{
						return skeletons.timeLength;
					}
					else
					{
						return - 1;
					}
				}
			}

			public int NumSkeletons
			{
				get
				{
					if(skeletons != null)
					{
						return skeletons.NumSkeletons;
					}
					else
					{
						return - 1;
					}
				}
			}

			private BaseGraphicWindow graphicWindow;
			private Hashtable frame_originalMatrix_table = new Hashtable();

			public Object_SMD(string fileName, BaseGraphicWindow graphicWindow)
			{
				this.fileName = fileName;
				filePath = AnimationStorer.GetFilePathFromFileFullName(fileName);
				this.graphicWindow = graphicWindow;
			}

			/// <summary>
			/// Reads the file line by line. Each recognized keyword hands the same reader to a
			/// section reader, which consumes lines up to its own end. Other lines are ignored.
			/// </summary>
			public void Read(bool readAnimationOnly)
			{
				StreamReader reader = new StreamReader(fileName);
				while(true)
				{
					char[] lineCharString = ReadLine(reader);

					if(lineCharString == null)
					{
						break;
					}

					string[] words = GetWords(lineCharString);
					
					// Blank and comment-only lines tokenize to null and are skipped.
					if(words == null)
					{
						continue;
					}

					// "version" is compared case-sensitively, while the section keywords below
					// ignore case.
					if(String.Compare("version", words[0]) == 0)
					{
						int version = Int32.Parse(words[1]);
						if(version != 1)
						{
							MessageBox.Show("Only SMD version 1 is supported.", "", MessageBoxButtons.OK,MessageBoxIcon.Error);
							reader.Close();
							// The reader is closed before the throw, so a failed version check
							// leaves no open file.
							throw new Exception();
						}
					}
					else
					{
						if(String.Compare("nodes", words[0], true) == 0)
						{
							joints = new Joints(this);
							joints.Read(reader);
						}
						else
						{
							if(String.Compare("skeleton", words[0], true) == 0)
							{
								skeletons = new Skeletons(this);
								skeletons.Read(reader);
							}
							else
							{
								if(String.Compare("triangles", words[0], true) == 0)
								{
									// With readAnimationOnly set, triangle data is skipped and
									// meshes stays as it was.
									if(readAnimationOnly == false)
									{
										Triangles triangles = new Triangles(this);
										triangles.Read(reader);

									}
								}
							}
						}
					}
				}

				reader.Close();
			}

			/// <summary>
			/// Builds the character from the parsed data. It needs both a nodes and a skeleton
			/// section, and returns null when there are no head frames or no meshes.
			/// </summary>
			public BaseCharacterHolder BuildCharacterHolder(string characterName, BaseGraphicWindow graphicWindow, UpAxisType upAxisType)
			{
				ArrayList headFrames = joints.HeadFrames;
				if(headFrames.Count < 1 || meshes.Count < 1)
				{
					return null;
				}

				int modelIndex = -1;
				int skeletonIndex = - 1;
				bool isRootHidden = false;
				string name = characterName;
				Guid guid = Guid.NewGuid();

				Character character = new StandardCharacter(modelIndex, skeletonIndex, null, isRootHidden, name, null, null, guid.ToString(), false, null, null, graphicWindow, false, false);

				BaseCharacterHolder characterHolder = new BaseCharacterHolder();
				characterHolder.CharacterObject = character;

				character.genericName = null;
				character.isInModeling = true;
				character.boneVisible = true;

				bool createSkeletonParentFrame;

				// Several head frames get a shared identity Bone_Root as parent, and
				// createSkeletonParentFrame reports this to DoCommonImportTask; a single head
				// frame becomes the root itself.
				if(headFrames.Count > 1)
				{
					createSkeletonParentFrame = true;

					character.frameRoot = new FrameDerived();
					character.frameRoot.TransformMatrixPrev = character.frameRoot.TransformationMatrix = Matrix.Identity;
					character.frameRoot.Name = "Bone_Root";
					character.frameRoot.character = character;
					frame_SMDFrame_table.Add(character.frameRoot, null);

					GrowCharacterHierarchy(character, character.frameRoot, headFrames);
				}
				else
				{
					createSkeletonParentFrame = false;

					Frame_SMD frame_SMD = (Frame_SMD)headFrames[0];
					character.frameRoot = new FrameDerived();
					character.frameRoot.Name = frame_SMD.name;
					character.frameRoot.character = character;
					frame_SMDFrame_table.Add(character.frameRoot, frame_SMD);
					frame_SMD.frame = character.frameRoot;
					GrowCharacterHierarchy(character, character.frameRoot, frame_SMD.childFrames);
				}

				// envelop bones (especially cubes)
				foreach(FrameDerived frame in frame_SMDFrame_table.Keys)
				{
					Frame_SMD smd = (Frame_SMD)frame_SMDFrame_table[frame];
					if(smd != null)
					{
						boneIndex_frame_table[smd.ID] = frame;

						// Every bone starts from skeleton 0's matrix for its ID.
						frame.TransformationMatrix = frame.transformPrev = skeletons.GetBoneMatrix(0, smd.ID).matrix;
					}
				}
				character.UpdateFrameMatrices();

				characterHolder.skinMaterials = materials;

				ArrayList skinMaterials = new ArrayList();
				ArrayList groupBounds = new ArrayList();
				for(int i = 0; i < meshes.Count; i ++)
				{
					Mesh meshSMD = (Mesh)meshes[i];
					meshSMD.name = "Mesh_" + i.ToString();

					BaseComponent component;

					// Hashtable returns null for an absent key, so a mesh bound to a bone ID with
					// no frame is left out of the character.
					FrameDerived skinFrame = (FrameDerived)boneIndex_frame_table[meshSMD.boneIndex];
					if(skinFrame != null)
					{
						meshSMD.frame = skinFrame;
						meshSMD.BuildComponent(characterHolder, this.graphicWindow, skinMaterials, groupBounds, out component);

						if(component != null)
						{
							characterHolder.components.Add(component);
						}
					}
				}

				// Captures the skeleton-0 pose before DoCommonImportTask applies the up-axis
				// conversion, so restoring returns to the unconverted pose.
				SaveFrameOriginalMatrix();

				{

					Matrix matrix = GetConvertMatrix(upAxisType);
					ModelFormatConverter.DoCommonImportTask(characterHolder, true, matrix, createSkeletonParentFrame, false);
		
					// when we create a charater from SMD, we don't need to use the original offset matrix calculated in bone chorme since we've transfromed the vertices to local
					characterHolder.CharacterObject.UpdateFrameMatrices();
					foreach(BaseComponent component in characterHolder.components)
					{
						FrameDerived[] frames = component.GetFrames();
						if(frames != null)
						{
							Matrix[] offsetMatrices = new Matrix[frames.Length];
							for(int i = 0; i < frames.Length; i ++)
							{
								// The offset is the component frame's combined matrix times the
								// inverse of the bone's combined matrix, taken after the import
								// task has updated all frames.
								offsetMatrices[i] = component.frame.CombinedTransformationMatrix * Matrix.Invert(frames[i].CombinedTransformationMatrix);
							}

							component.SetOffsetMatrices(offsetMatrices);
						}
						else
						{
							component.SetOffsetMatrices(null);
						}

					}
				}
				return characterHolder;
			}

			/// <summary>
			/// Depth-first: each child is appended under its parent, recorded in both directions,
			/// then recursed into.
			/// </summary>
			private void GrowCharacterHierarchy(Character character, FrameDerived parentFrame, ArrayList childSMDFrames)
			{
				foreach(Frame_SMD frame_SMD in childSMDFrames)
				{
					FrameDerived frame = new FrameDerived();
					frame.character = character;
					frame.Name = frame_SMD.name;
					frame.parentFrame = parentFrame;
					Microsoft.DirectX.Direct3D.Frame.AppendChild(parentFrame, frame);
					frame_SMDFrame_table.Add(frame, frame_SMD);
					frame_SMD.frame = frame;

					GrowCharacterHierarchy(character, frame, frame_SMD.childFrames);
				}
			}

			private void SaveFrameOriginalMatrix()
			{
				foreach(FrameDerived frame in frame_SMDFrame_table.Keys)
				{
					// Stores a Matrix value in the table for each frame, including Bone_Root.
					frame_originalMatrix_table[frame] = frame.transformPrev;
				}
			}

			/// <summary>
			/// Writes each saved matrix back to both matrix fields. It only has effect after
			/// BuildCharacterHolder has filled the table.
			/// </summary>
			public void RestoreFrameMatrixToOriginalValues()
			{
				foreach(FrameDerived frame in frame_originalMatrix_table.Keys)
				{
					frame.transformPrev = frame.TransformationMatrix = (Matrix)frame_originalMatrix_table[frame];
				}
			}

			public Hashtable GetPose(float animationPosition)
			{
				return skeletons.GetPose(animationPosition);
			}

			/// <summary>
			/// Only bones found in both tables change. Bones missing from boneIndex_matrix_table
			/// keep their current matrix.
			/// </summary>
			public void SetPose(Hashtable boneIndex_matrix_table)
			{
				foreach(int boneIndex in boneIndex_frame_table.Keys)
				{
					if(boneIndex_matrix_table[boneIndex] != null)
					{
						FrameDerived frame = (FrameDerived)boneIndex_frame_table[boneIndex];
						frame.transformPrev = frame.TransformationMatrix = (Matrix)boneIndex_matrix_table[boneIndex];
					}
				}
			}

			/// <summary>
			/// Control characters such as tabs become spaces, so GetWords has to split on ' '
			/// alone. It returns null at end of stream.
			/// </summary>
			private static char[] ReadLine(StreamReader streamReader)
			{
				string lineString = streamReader.ReadLine();
				if(lineString != null)
				{
					char[] charString = new char[lineString.Length];
					for(int i = 0; i < lineString.Length; i ++)
					{
						char c = lineString[i];
						if(Char.IsControl(c))
						{
							c = ' ';
						}
						charString[i] = c;
					}

					return charString;
				}
				else
				{
					return null;
				}
			}

			/// <summary>
			/// Splits a line into words, with quoted text kept whole, including spaces. The example
			/// below yields NAME, "  ABC", PARENT and 23. Returns null when no words remain.
			/// </summary>
			private static string[] GetWords(char[] charString)
			{
				ArrayList arrayList = new ArrayList();
				// NAME "  ABC" PARENT 23 #

				string word = String.Empty;
				bool bBreak = false;
				bool bBetweenQuotes = false;
				for(int i = 0; i < charString.Length; i ++)
				{
					if(bBreak == true)
					{
						break;
					}

					if(bBetweenQuotes == false)
					{
						if(charString[i] == ' ')
						{
							if(word != String.Empty)
							{
								arrayList.Add(word);
								word = String.Empty;
							}
						}
						else
						{
							// && binds tighter than ||, so this matches a // pair, a ';' or a '#',
							// each of which ends the line outside quotes.
							if(charString[i] == '/' && i < charString.Length - 1 && charString[i + 1] == '/' || charString[i] == ';' || charString[i] == '#')
							{
								if(word != String.Empty)
								{    									
									arrayList.Add(word);
									word = String.Empty;
								}

								bBreak = true;
								// Whatever i becomes, bBreak or the length test stops the loop on
								// its next pass.
								i ++; // here is tricky, it's also used in the outside, cautious of bugs.
							}
							else
							{
								if(charString[i] == '"')
								{    
									bBetweenQuotes = true;
								}
								else
								{
									word += charString[i];
								}
							}
						}
					}
					else
					{
						if(charString[i] == '"')
						{   
							// Closing quotes add the word unconditionally, so "" yields an empty
							// word.
							arrayList.Add(word);
							word = String.Empty;
							bBetweenQuotes = false;
						}
						else
						{
							word += charString[i];
						}
					}
				}

				// Flushes the last word, which also keeps the text of an unclosed quote.
				if(word != String.Empty)
				{
					arrayList.Add(word);
				}

				if(arrayList.Count > 0)
				{
					string[] words = new string[arrayList.Count];
					for(int j = 0; j < words.Length; j ++)
					{
						words[j] = (string)arrayList[j];
					}
					return words;
				}
				else
				{
					return null;
				}
			}

			/// <summary>
			/// Writes the version and nodes header in the layout Read accepts, with one line per
			/// Frame_SMD in list order.
			/// </summary>
			private void WriteCommonPart(StreamWriter writer, ArrayList ar_frame_SMD)
			{
				writer.WriteLine("version 1");
				writer.WriteLine(String.Empty);

				writer.WriteLine("nodes");
				foreach(Frame_SMD frame_SMD in ar_frame_SMD)
				{
					string aline = frame_SMD.ID + " " + frame_SMD.printName + " " + frame_SMD.strParentID;
					writer.WriteLine(aline);
				}
				writer.WriteLine("end");
				writer.WriteLine(String.Empty);
			}
		}
		#endregion
	}
}
