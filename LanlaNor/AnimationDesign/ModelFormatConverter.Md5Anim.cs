/*
 * Turns MD5 skeletal mesh and animation text into the editor's skinned component and per-joint
 * pose matrices. Lines are read with control characters turned into spaces and split into words
 * that drop parentheses, comments and quote marks. Joints.Read builds the joint tree;
 * Mesh.BuildComponent then uses the joints' combined transforms to work out bind positions, blend
 * weights and offset matrices, and builds a BaseComponent with one default material.
 * Object_md5Anim reads an animation file in its constructor, stops early if the file's joint
 * parent list differs from the one given, and SetPose samples a per-joint matrix at a fractional
 * frame position. MD5_FramePose converts between the six-value pose (translation plus quaternion
 * x, y, z) and a matrix.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		#region md5mesh
		#region MD5MeshImportInfo
		partial class Object_md5
		{
			#region Mesh
			partial class Mesh
			{
				/// <summary>
				/// Works in three passes over the parsed data: it resolves each vertex's weights
				/// into normalized effects and a bind position, collects every joint frame used by
				/// any vertex into one shared list with an offset matrix each, and then builds the
				/// component's geometry, copies skin weights and UVs onto it and gives it a new
				/// material. The mesh's vertex, face and weight lists are emptied at the end, so
				/// the parsed data is used up by one call.
				/// </summary>
				public void BuildComponent(BaseCharacterHolder characterHolder, BaseGraphicWindow graphicWindow, ArrayList existingMaterialNames, ArrayList existingFileNames, out BaseComponent component, out SkinMaterial skinMaterial)
				{
					// Both outputs start as null, and any exception is caught at the end of the
					// method, so a failure before a value is assigned leaves it null for the
					// caller.
					component = null;
					skinMaterial = null;

					try
					{
                        // Holds each distinct joint frame used by any vertex, in order of first
                        // use; positions in this list become the blend indices and the offset
                        // matrix order.
                        ArrayList framesInVerts = new ArrayList();
                        foreach (Vert vert in this.verts)
                        {
                            ArrayList weights = new ArrayList();
                            ArrayList frames = new ArrayList();
                            ArrayList joints = new System.Collections.ArrayList();
                            ArrayList oldWeights = new System.Collections.ArrayList();
                            // A vertex uses a slice of the mesh's weight list; for example,
                            // startWeight 4 with countWeight 2 reads weights 4 and 5.
                            for (int i = vert.startWeight; i < vert.startWeight + vert.countWeight; i++)
                            {
                                Weight weight = (Weight)this.weights[i];
                                // Only the first weight per joint in a vertex is kept; a later
                                // weight naming the same joint is skipped, so the weights, frames
                                // and oldWeights lists stay the same length and aligned.
                                if (!joints.Contains(weight.joint))
                                {
                                    joints.Add(weight.joint);
                                    oldWeights.Add(weight);

                                    weights.Add(weight.weight);
                                    Frame_md5 joint = (Frame_md5)obj_md5.joints.frames[weight.joint];
                                    FrameDerived frame = joint.frame;
                                    frames.Add(frame);
                                    if (!framesInVerts.Contains(frame))
                                    {
                                        framesInVerts.Add(frame);
                                    }
                                }
                            }
                            // A vertex with no weights aborts the whole build through the catch
                            // below.
                            if (weights.Count == 0)
                            {
                                throw (new Exception());
                            }
                            float weightTotal = 0.0f;
                            foreach (float weight in weights)
                            {
                                weightTotal += weight;
                            }
                            float[] effects = new float[weights.Count];
                            FrameDerived[] framesInFloatArray = new FrameDerived[frames.Count];
                            // Effects are each weight divided by the total. If any result is
                            // infinite or NaN (for example, all weights zero), or the effects add
                            // up to more than 0.1 away from 1, every weight gets an equal share
                            // instead; for example, weights 0 and 0 become 0.5 and 0.5.
                            bool mustUseAverage = true;
                            float totalEffect = 0.0f;
                            for (int i = 0; i < weights.Count; i++)
                            {
                                effects[i] = (float)(weights[i]) / (weightTotal);
                                if (float.IsInfinity(effects[i]) || float.IsNaN(effects[i]))
                                {
                                    mustUseAverage = false;
                                }
                                else
                                {
                                    totalEffect += effects[i];
                                }
                                framesInFloatArray[i] = (FrameDerived)frames[i];
                            }
                            if ((mustUseAverage) && (Math.Abs(1 - totalEffect) > 0.1f))
                            {
                                mustUseAverage = false;
                            }
                            if (!mustUseAverage)
                            {
                                for (int i = 0; i < weights.Count; i++)
                                {
                                    effects[i] = 1.0f / (weights.Count);
                                }
                            }
                            vert.weights = effects;
                            vert.frames = framesInFloatArray;
                            // The bind position is the effect-weighted sum of each weight's offset
                            // moved by its joint's combined matrix; for example, effects 0.5 and
                            // 0.5 place the vertex halfway between the two transformed offsets.
                            Vector3 position = Vector3.Empty;
                            for (int i = 0; i < weights.Count; i++)
                            {
                                Weight oldWeight = (Weight)oldWeights[i];
                                Vector3 vPos2 = oldWeight.vPos;
                                float effect = effects[i];
                                FrameDerived fm = framesInFloatArray[i];
                                position += (effect * (Vector3.TransformCoordinate(vPos2, fm.CombinedTransformationMatrix)));
                            }
                            // Brings the world-space result into the space of the mesh's own frame
                            // by applying the inverse of that frame's combined matrix.
                            vert.vPos = Vector3.TransformCoordinate(position, Matrix.Invert(frame.CombinedTransformationMatrix));
                        }

						FrameDerived[] framesInVertsInFloatArray = new FrameDerived[framesInVerts.Count];
                        for (int i = 0; i < framesInVertsInFloatArray.Length; i++)
                        {
                            framesInVertsInFloatArray[i] = (FrameDerived)framesInVerts[i];
                        }

						// Each offset matrix is the mesh frame's combined matrix times the inverse
						// of the joint's combined matrix, stored at the same index as the joint in
						// framesInVertsInFloatArray.
						Matrix[] offsetMatrices = new Matrix[framesInVertsInFloatArray.Length];
						for (int i = 0; i < framesInVertsInFloatArray.Length; i++)
						{
							offsetMatrices[i] = (frame.CombinedTransformationMatrix * 
								Matrix.Invert(framesInVertsInFloatArray[i].CombinedTransformationMatrix));
						}

						// Maps each vertex's frames to their positions in the shared frame list;
						// every frame was added to that list in the first pass, and the -1 check
						// turns a missing match into an exception.
						foreach (Vert vert in this.verts)
						{
							vert.blendingFrameIndices = new int[vert.frames.Length];
							for (int i = 0; i < vert.frames.Length; i++)
							{
								vert.blendingFrameIndices[i] = -1;
								for (int j = 0; j < framesInVertsInFloatArray.Length; j++)
								{
									if (vert.frames[i] == framesInVertsInFloatArray[j])
									{
										vert.blendingFrameIndices[i] = j;
										break;
									}
								}
								if (vert.blendingFrameIndices[i] == -1)
								{
									throw (new Exception());
								}
							}
						}

                        component = new BaseComponent();
                        component.characterHolder = characterHolder;
						component.frame = this.frame;
                        ((Microsoft.DirectX.Direct3D.Frame)component.frame).MeshContainer = (MeshContainer)BaseCharacterHolder.CreateNewMeshContainer(true, graphicWindow);
                        component.Name = name;

						component.SetFrames(framesInVertsInFloatArray);
						component.SetOffsetMatrices(offsetMatrices);

						// Positions stay in the order of verts, so the vertex indices in faces
						// refer to this array directly.
						Vector3[] vertices = new Vector3[verts.Count];
						for (int i = 0; i < verts.Count; i++)
						{
							vertices[i] = ((Vert)verts[i]).vPos;
						}

						ArrayList componentFaces = new System.Collections.ArrayList();
						foreach (Face f in faces)
						{
							// Copies a face's boxed vertex indices into a plain int array, keeping
							// the order set when the face was parsed.
							int[] componentFaceInFloatArray = new int[f.vertexIndices.Count];
							for (int i = 0; i < componentFaceInFloatArray.Length; i++)
							{
								componentFaceInFloatArray[i] = (int)f.vertexIndices[i];
							}
							componentFaces.Add(componentFaceInFloatArray);
						}

						ArrayList[] verticesUsingSameVertexPositions;
						int[] posIndicesForVerticesThatNeedProcessing;
						// The loop below reads the i-th list in verticesUsingSameVertexPositions
						// as the component vertices built from position i, that is, from verts[i].
						BaseComponent.ConstructComponentGeometryContent_OBJ(component, vertices, null, componentFaces, out verticesUsingSameVertexPositions, out posIndicesForVerticesThatNeedProcessing);

						foreach (BaseVertex v in component.vertices)
						{
							BaseVertex.AssignAttachingSmoothGroup(v);
						}

						// Every component vertex made from the same source position gets that
						// vertex's blend indices, effects and UV on all of its attaching groups.
						for (int i = 0; i < verticesUsingSameVertexPositions.Length; i++)
						{
							ArrayList accompanyingVertexIndices = verticesUsingSameVertexPositions[i];
                            Vert oldVert = (Vert)verts[i];
							foreach (int accompanyingIndex in accompanyingVertexIndices)
							{
								BaseVertex key = (BaseVertex)component.vertices[accompanyingIndex];

								ArrayList blendingFrameIndices = new System.Collections.ArrayList();
								ArrayList weights = new System.Collections.ArrayList();
								if (oldVert.blendingFrameIndices != null)
								{
									for (int j = 0; j < oldVert.blendingFrameIndices.Length; j++)
									{
										blendingFrameIndices.Add(oldVert.blendingFrameIndices[j]);
										weights.Add(oldVert.weights[j]);
									}
								}

								BaseVertex.ApplySkinWeight(key, blendingFrameIndices, weights);
								foreach (VertexAttachingGroup vag in key.attachingGroups)
								{
									vag.u = oldVert.u;
									vag.v = oldVert.v;
								}
							}
						}
						// The parsed lists are emptied once the component holds the data.
						verts.Clear();
						faces.Clear();
						weights.Clear();

						skinMaterial = new SkinMaterial();
						// The name starts from "Mtrl_01" and is made unique against names already
						// used; adding it to the shared list keeps later imports from reusing it.
						skinMaterial.name = My3DUtil.GetUniqueName(existingMaterialNames, "Mtrl_01");
						existingMaterialNames.Add(skinMaterial.name);
						Microsoft.DirectX.Direct3D.Material m3 = new Microsoft.DirectX.Direct3D.Material();
						m3.Diffuse = Color.White;
						m3.Ambient = Color.Gray;
						skinMaterial.material = m3;
						// All polygons of the component share this one material.
						foreach (BasePolygon p in component.polys)
						{
							p.skinMaterial = skinMaterial;
						}

						// A texture is imported only when the mesh has a shader.
						if (shader != null)
						{
							ModelFormatConverter.ImportTexture(obj_md5.filePath, shader, skinMaterial, existingFileNames, obj_md5.graphicWindow);
						}
					}
					catch (Exception ex)
					{
						// Errors are swallowed here; a message box appears only when the static
						// debugging flag is on.
						if (AbstractGraphicWindow.DebugingStatic)
						{
							MessageBox.Show(ex.ToString());
						}
					}
				}
			}
			#endregion

			#region About Vert & Face &Joint & Frame
			/// <summary>
			/// Holds one parsed vertex line and, after BuildComponent, its normalized effects,
			/// joint frames, blend indices and bind position.
			/// </summary>
			class Vert
			{
				public int index;
				public float u;
				public float v;
				public int startWeight;
				public int countWeight;
				public Vector3 vPos;
				public Vector3[] vPositions;
				public float[] weights;
				public FrameDerived[] frames;
				public int[] blendingFrameIndices;

				public Vert()
				{
				}
				/// <summary>
				/// Expects the keyword in words[0], then index, u, v, start weight and weight
				/// count.
				/// </summary>
				public Vert(string[] words)
				{
					index = int.Parse(words[1]);
					u = float.Parse(words[2], CultureInfo.InvariantCulture);
					// V is flipped, so a file value of 0.25 is stored as 0.75.
					v = 1 - float.Parse(words[3], CultureInfo.InvariantCulture);
					startWeight = int.Parse(words[4]);
					countWeight = int.Parse(words[5]);
				}
			}
			class Face
			{
				public int index;
				public ArrayList vertexIndices = new ArrayList();
				public Face(string[] words)
				{
					index = int.Parse(words[1]);
					// Reads the indices from the last word down to words[2], which reverses their
					// order; for example, "tri 0 1 2 3" gives index 0 and vertexIndices 3, 2, 1,
					// flipping the triangle's winding.
					for (int i = words.Length - 1; i > 1; i--)
					{
						vertexIndices.Add(int.Parse(words[i]));
					}
				}
			}
			/// <summary>
			/// Owns the mesh's joint list; the index of a joint in frames is the number weights and
			/// parent IDs refer to.
			/// </summary>
			class Joints
			{
				Object_md5 obj_md5;
				public ArrayList frames = new System.Collections.ArrayList();
				public Joints(Object_md5 obj_md5)
				{
					this.obj_md5 = obj_md5;
				}

				/// <summary>
				/// Gives each joint's parent ID in file order, or null when there are no joints;
				/// Object_md5Anim compares an animation's hierarchy against a list like this.
				/// </summary>
				public int[] HierarchList
				{
					get
					{
						if (this.frames.Count > 0)
						{
							int[] hierarch = new int[this.frames.Count];
							for (int i = 0; i < hierarch.Length; i++)
							{
								Frame_md5 frame = (Frame_md5)this.frames[i];
								hierarch[i] = frame.parentID;
							}
							return hierarch;
						}
						else
						{
							return null;
						}
					}
				}
				/// <summary>
				/// Returns the joints with a negative parent ID, or null if there are none.
				/// </summary>
				public ArrayList HeadFrames
				{
					get
					{
						ArrayList frames = new System.Collections.ArrayList();
						foreach (Frame_md5 frame in this.frames)
						{
							if (frame.parentID < 0) frames.Add(frame);
						}
						if (frames.Count > 0)
						{
							return frames;
						}
						else
						{
							return null;
						}
					}
				}
				/// <summary>
				/// Reads joint lines until the closing brace, then links parents and fixes names
				/// before returning; reaching end of stream first throws.
				/// </summary>
				public void Read(StreamReader sr)
				{
					while (true)
					{
						char[] charArray = Object_md5.ReadLine(sr);
						if (charArray == null) break;
						string[] words = Object_md5.GetWords(charArray);
						if (words == null)
						{
							continue;
						}
						switch (words[0])
						{
							case "{":
								break;
							case "}":
								// A parent ID of -1 marks a root. An ID at or beyond the joint
								// count, or one naming the joint itself, throws.
								foreach (Frame_md5 frame in this.frames)
								{
									if (frame.parentID != -1)
									{
										if (frame.parentID < this.frames.Count)
										{
											Frame_md5 parentMatrix = (Frame_md5)this.frames[frame.parentID];
											if (parentMatrix != frame)
											{
												frame.parentFrame = parentMatrix;
												parentMatrix.childFrames.Add(frame);
											}
											else
											{
												throw (new Exception());
											}
										}
										else
										{
											throw (new Exception());
										}
									}
								}
								{
									// Empty names become "Bone_01", and duplicates are made unique
									// against the names taken so far, so joint names are distinct
									// after reading.
									ArrayList existingNames = new System.Collections.ArrayList();
									foreach (Frame_md5 frame in this.frames)
									{
										string name = frame.name;
										if ((name == null) || (name == string.Empty))
										{
											name = "Bone_01";
										}
										name = My3DUtil.GetUniqueName(existingNames, name);
										frame.name = name;
										existingNames.Add(name);
									}
									return;
								}
							default:
								Frame_md5 jointMatrix = new Frame_md5(words);
								this.frames.Add(jointMatrix);
								break;
						}
					}
					throw (new Exception());
				}
			}
			class Frame_md5
			{
				public string name;
				public string printName;
				public int ID;
				public int parentID = -1;
				public string strParentID;
				public string strMatrix;
				public Matrix matrix = Matrix.Identity;
				public ArrayList childFrames = new System.Collections.ArrayList();
				public Frame_md5 parentFrame;
				public FrameDerived frame;
				public Frame_md5()
				{
				}
				/// <summary>
				/// Expects name, parent ID, position x y z and quaternion x y z; the parentheses of
				/// the file were already removed by GetWords.
				/// </summary>
				public Frame_md5(string[] words)
				{
					name = words[0];
					parentID = int.Parse(words[1]);
					float x = float.Parse(words[2], CultureInfo.InvariantCulture);
					float y = float.Parse(words[3], CultureInfo.InvariantCulture);
					float z = float.Parse(words[4], CultureInfo.InvariantCulture);
					float qX = float.Parse(words[5], CultureInfo.InvariantCulture);
					float qY = float.Parse(words[6], CultureInfo.InvariantCulture);
					float qZ = float.Parse(words[7], CultureInfo.InvariantCulture);
					MD5_FramePose framePose = new MD5_FramePose(x, y, z, qX, qY, qZ);
					this.matrix = framePose.ToMatrix();
				}
			}
			class Weight
			{
				public int index;
				public int joint;
				public float weight;
				/// <summary>
				/// Offset that BuildComponent moves by this weight's joint combined matrix to get a
				/// world position.
				/// </summary>
				public Vector3 vPos;
				/// <summary>
				/// A weight line: "weight", index, joint, bias, then the position x y z.
				/// </summary>
				public Weight(string[] words)
				{
					index = int.Parse(words[1]);
					joint = int.Parse(words[2]);
					weight = float.Parse(words[3], CultureInfo.InvariantCulture);
					vPos = new Vector3(float.Parse(words[4], CultureInfo.InvariantCulture), float.Parse(words[5], CultureInfo.InvariantCulture), float.Parse(words[6], CultureInfo.InvariantCulture));
				}
			}
			#endregion
		}
		#endregion

		#region md5anim
		#region md5anim
		/// <summary>
		/// Loads one MD5 animation file in its constructor and keeps the hierarchy, base frame and
		/// per-frame values needed by SetPose.
		/// </summary>
		class Object_md5Anim
		{
			ArrayList aniframes = new System.Collections.ArrayList();
			public string fileName;
			private bool hierarchyCheckOnly;
			private int numFrames;
			private int frameRate;
			private Hierarchy hierarchy;
			private Bounds bounds;
			private Baseframe baseframe;
			/// <summary>
			/// When hierarchyCheckOnly is true, frames are counted but their values, bounds and
			/// base frame are not stored, so SetPose cannot be used on that object.
			/// </summary>
			public Object_md5Anim(string fileName, bool hierarchyCheckOnly, int[] hierarchList)
			{
				this.fileName = fileName;
				this.hierarchyCheckOnly = hierarchyCheckOnly;
				Read(hierarchList);
			}
			/// <summary>
			/// Returns null at end of stream; control characters such as tabs become spaces so
			/// GetWords only has to split on spaces.
			/// </summary>
			static char[] ReadLine(StreamReader streamReader)
			{
				string line = streamReader.ReadLine();
				if (line != null)
				{
					char[] charLine = new char[line.Length];
					for (int i = 0; i < line.Length; i++)
					{
						char ch = line[i];
						if (char.IsControl(ch))
						{
							ch = ' ';
						}
						charLine[i] = ch;
					}
					return charLine;
				}
				return null;
			}
			/// <summary>
			/// Splits a line into words; for example, "origin" -1 ( 0 0 0 ) // root gives origin,
			/// -1, 0, 0, 0. Returns null for a line with no words, which callers skip.
			/// </summary>
			static string[] GetWords(char[] charString)
			{
				ArrayList words = new ArrayList();
				string str = string.Empty;
				bool flag = false;
				bool flagQuotationOpen = false;
				for (int i = 0; i < charString.Length; i++)
				{
					if (flag)
					{
						break;
					}
					if (!flagQuotationOpen)
					{
						if (charString[i] == ' ')
						{
							if (str != string.Empty)
							{
								words.Add(str);
								str = string.Empty;
							}
							continue;
						}
						else if ((charString[i] == '{') || (charString[i] == '}'))
						{
							// A brace ends any pending word and becomes a word of its own, which
							// is how the block readers find "{" and "}".
							if (str != string.Empty)
							{
								words.Add(str);
								str = string.Empty;
							}
							str += charString[i];
							words.Add(str);
							str = string.Empty;
							continue;
						}
						else if ((charString[i] == '(') || (charString[i] == ')'))
						{
							// Parentheses only separate words and are dropped.
							if (str != string.Empty)
							{
								words.Add(str);
								str = string.Empty;
							}
							continue;
						}
						else if ((charString[i] == '/') && (i < charString.Length - 1) && (charString[i + 1] == '/'))
						{
							// A double slash ends the line; the flag stops the loop on its next
							// pass.
							if (str != string.Empty)
							{
								words.Add(str);
								str = string.Empty;
							}
							flag = true;
							i++;
							continue;
						}
						else if (charString[i] == '"')
						{
							// Text inside quotes, spaces included, is gathered into one word; the
							// quote marks themselves are dropped, so an empty quoted string adds
							// no word.
							flagQuotationOpen = true;
							continue;
						}
						else
						{
							str += charString[i];
							continue;
						}
					}
					if (charString[i] == '"')
					{
						if (str != string.Empty)
						{
							words.Add(str);
							str = string.Empty;
						}
						flagQuotationOpen = false;
						continue;
					}
					else
					{
						str += charString[i];
						continue;
					}
				}
				// Keeps a word still pending at the end of the line.
				if (str != string.Empty)
				{
					words.Add(str);
				}
				if (words.Count > 0)
				{
					return (string[])words.ToArray(typeof(string));
				}
				return null;
			}
			/// <summary>
			/// Per-joint animation flags from the hierarchy, or null before a hierarchy block has
			/// been read.
			/// </summary>
			public int[] FlagList
			{
				get
				{
					if (hierarchy != null)
					{
						return hierarchy.FlagList;
					}
					return null;
				}
			}
			public int[] HierarchList
			{
				get
				{
					if (hierarchy != null)
					{
						return hierarchy.HierarchList;
					}
					return null;
				}
			}
			public int NumFrames
			{
				get
				{
					return numFrames;
				}
			}
			public int FrameRate
			{
				get
				{
					return frameRate;
				}
			}
			/// <summary>
			/// True for each joint whose animation flags are nonzero, meaning at least one of its
			/// six pose values changes per frame.
			/// </summary>
			public bool[] frameAnimateds
			{
				get
				{
					return hierarchy.frameAnimateds;
				}
			}
			/// <summary>
			/// Reads top-level keywords line by line; lines that match none, such as stray numbers
			/// or braces, are ignored.
			/// </summary>
			void Read(int[] hierarchList)
			{
				StreamReader streamReader = new StreamReader(this.fileName);

				while (true)
				{
					char[] charArray = ReadLine(streamReader);
					if (charArray == null) break;
					string[] words = GetWords(charArray);
					if (words == null)
					{
						continue;
					}
					if (string.Compare("MD5Version", words[0]) == 0)
					{
						// Only MD5 version 10 is accepted; any other version throws.
						if (int.Parse(words[1]) != 10)
						{
							throw (new Exception());
						}
						continue;
					}
					else if (string.Compare("numFrames", words[0]) == 0)
					{
						// This value is replaced by the number of frame blocks actually read once
						// the loop ends.
						this.numFrames = int.Parse(words[1]);
						continue;
					}
					else if (string.Compare("frameRate", words[0]) == 0)
					{
						this.frameRate = int.Parse(words[1]);
						continue;
					}
					else if (string.Compare("hierarchy", words[0], true) == 0)
					{
						this.hierarchy = new Hierarchy(this);
						this.hierarchy.Read(streamReader);

						//test to see wether the file can share the specified hierarch status
						int[] specificHierarch = hierarchList;
						int[] thisHierarch = this.HierarchList;
						bool flag = ((thisHierarch != null) && (specificHierarch.Length == thisHierarch.Length));
						if (flag)
						{
							for (int i = 0; i < specificHierarch.Length; i++)
							{
								if (specificHierarch[i] != thisHierarch[i])
								{
									flag = false;
									break;
								}
							}
						}
						if (flag == true)
						{
							continue;
						}
						else break;
					}
					else if (string.Compare("bounds", words[0], true) == 0)
					{
						// When only checking, the bounds block is not consumed; its lines fall
						// through to the main loop, which ignores them.
						if (!this.hierarchyCheckOnly)
						{
							this.bounds = new Bounds();
							this.bounds.Read(streamReader);
						}
					}
					else if (string.Compare("baseframe", words[0], true) == 0)
					{
						if (!this.hierarchyCheckOnly)
						{
							this.baseframe = new Baseframe();
							this.baseframe.Read(streamReader);
						}
					}
					else if (string.Compare("frame", words[0], true) == 0)
					{
						// An empty frame is still added in check-only mode, so the frame count
						// stays right while the values are skipped.
						Aniframe aniframe = new Aniframe();
						if (!this.hierarchyCheckOnly)
						{
							aniframe.Read(streamReader);
						}
						this.aniframes.Add(aniframe);
					}
				}
				// numFrames ends as the number of frame blocks read, whatever the header said.
				this.numFrames = this.aniframes.Count;
				streamReader.Close();
			}

			/// <summary>
			/// Samples every hierarchy joint at a fractional frame position and returns one matrix
			/// per joint in file order, built only from that joint's own pose values; parent
			/// transforms are not combined here.
			/// </summary>
			public Matrix[] SetPose(float animationPosition)
			{
				int thisFrameIndex = (int)animationPosition;
				// The next frame is capped at the last one; for example, with 10 frames, position
				// 2.25 uses frames 2 and 3, and position 9.5 uses frame 9 alone.
				int nextFrameIndex = Math.Min(numFrames - 1, thisFrameIndex + 1);
				Aniframe aniframe_1 = (Aniframe)aniframes[thisFrameIndex];
				Aniframe aniframe_2 = (Aniframe)aniframes[nextFrameIndex];
				for (int i = 0; i < hierarchy.frames.Count; i++)
				{
					Frame_md5 frame = (Frame_md5)hierarchy.frames[i];
					// Starts from the base frame row for this joint (tx, ty, tz, qx, qy, qz); the
					// animated components then replace entries in both copies.
					float[] array1 = (float[])baseframe.ar_value[i];
					float[] array2 = new float[6];
					array1.CopyTo(array2, 0);
					float[] array3 = new float[6];
					array1.CopyTo(array3, 0);
					int index = 0;
					// Animated components take consecutive values starting at aniIndex. For
					// example, aniFlag 7 with aniIndex 12 fills tx, ty and tz from values 12, 13
					// and 14.
					for (int j = 0; j < 6; j++)
					{
						if (frame.flags[j])
						{
							array2[j] = (float)aniframe_1.values[frame.aniIndex + index];
							array3[j] = (float)aniframe_2.values[frame.aniIndex + index];
							index++;
						}
					}

					// When both frames are the same, the fractional part is ignored and that
					// frame's pose is used directly.
					if (thisFrameIndex == nextFrameIndex)
					{
						MD5_FramePose mFramePose1 = new MD5_FramePose(array2[0], array2[1], array2[2], array2[3], array2[4], array2[5]);
						frame.matrix = mFramePose1.ToMatrix();
					}
					else
					{
						// The weight of the next frame; position 2.25 gives 0.25.
						float comp = animationPosition - thisFrameIndex;
						//Assume Rotational Coordinates are Dependent
						MD5_FramePose mFramePose1 = new MD5_FramePose(0, 0, 0, array2[3], array2[4], array2[5]);
						MD5_FramePose mFramePose2 = new MD5_FramePose(0, 0, 0, array3[3], array3[4], array3[5]);
						Matrix oldMatrix = mFramePose1.ToMatrix();
						Matrix newMatrix = mFramePose2.ToMatrix();
						Matrix interMatrix = My3DUtil.InterpulateBetween2Matrices(oldMatrix, newMatrix, comp, false);
						// Translation is interpolated linearly; with comp 0.25 it is 0.75 of the
						// first frame plus 0.25 of the second.
						interMatrix.M41 = (1 - comp) * array2[0] + comp * array3[0];
						interMatrix.M42 = (1 - comp) * array2[1] + comp * array3[1];
						interMatrix.M43 = (1 - comp) * array2[2] + comp * array3[2];
						frame.matrix = interMatrix;
					}
				}
				Matrix[] result = new Matrix[hierarchy.frames.Count];
				for (int i = 0; i < result.Length; i++)
				{
					result[i] = ((Frame_md5)hierarchy.frames[i]).matrix;
				}
				return result;
			}

			#region Components
			#region Hierarchy
			/// <summary>
			/// Holds the animation's joints in file order, each with parent ID and animation flags.
			/// </summary>
			class Hierarchy
			{
				Object_md5Anim obj_md5Anim;
				public ArrayList frames = new System.Collections.ArrayList();
				public Hierarchy(Object_md5Anim obj_md5Anim)
				{
					this.obj_md5Anim = obj_md5Anim;
				}

				public int[] FlagList
				{
					get
					{
						int[] flags = new int[frames.Count];
						for (int i = 0; i < flags.Length; i++)
						{
							Frame_md5 frame = (Frame_md5)frames[i];
							flags[i] = frame.aniFlag;
						}
						return flags;
					}
				}
				public int[] HierarchList
				{
					get
					{
						int[] hierarch = new int[frames.Count];
						for (int i = 0; i < hierarch.Length; i++)
						{
							Frame_md5 frame = (Frame_md5)frames[i];
							hierarch[i] = frame.parentID;
						}
						return hierarch;
					}
				}
				/// <summary>
				/// A flag value of 0 gives false; any other value gives true.
				/// </summary>
				public bool[] frameAnimateds
				{
					get
					{
						bool[] flags = new bool[frames.Count];
						for (int i = 0; i < flags.Length; i++)
						{
							flags[i] = (((Frame_md5)frames[i]).aniFlag == 0) ? false : true;
						}
						return flags;
					}
				}
				/// <summary>
				/// Adds one joint per line until the closing brace; end of stream first throws.
				/// </summary>
				public void Read(StreamReader sr)
				{
					while (true)
					{
						char[] charArray = Object_md5Anim.ReadLine(sr);
						if (charArray == null) break;
						string[] words = Object_md5Anim.GetWords(charArray);
						if (words == null)
						{
							continue;
						}
						switch (words[0])
						{
							case "{":
								break;
							case "}":
								return;
							default:
								this.frames.Add(new Frame_md5(words));
								break;
						}
					}
					throw (new Exception());
				}
			}
			class Bounds
			{

				public ArrayList ar_value = new System.Collections.ArrayList();
				/// <summary>
				/// Advances the reader past the bounds block to its closing brace so the main loop
				/// resumes after it; end of stream first throws.
				/// </summary>
				public void Read(StreamReader sr)
				{
					while (true)
					{
						char[] charArray = Object_md5Anim.ReadLine(sr);
						if (charArray == null) break;
						string[] words = Object_md5Anim.GetWords(charArray);
						if (words == null)
						{
							continue;
						}
						switch (words[0])
						{
							case "{":
								break;
							case "}":
								return;
							default:
								break;
						}
					}
					throw (new Exception());
				}
			}
			class Baseframe
			{
				public ArrayList ar_value = new System.Collections.ArrayList();
				/// <summary>
				/// Stores one float array per line, in joint order, so SetPose can read row i for
				/// joint i.
				/// </summary>
				public void Read(StreamReader sr)
				{
					while (true)
					{
						char[] charArray = Object_md5Anim.ReadLine(sr);
						if (charArray == null) break;
						string[] words = Object_md5Anim.GetWords(charArray);
						if (words == null)
						{
							continue;
						}
						switch (words[0])
						{
							case "{":
								break;
							case "}":
								return;
							default:
								float[] floats = new float[words.Length];
								for (int i = 0; i < words.Length; i++)
								{
									floats[i] = float.Parse(words[i], CultureInfo.InvariantCulture);
								}
								ar_value.Add(floats);
								break;
						}
					}
					throw (new Exception());
				}
			}
			class Aniframe
			{
				public ArrayList values = new System.Collections.ArrayList();
				/// <summary>
				/// Flattens every number in the block into one list in order, so a joint's aniIndex
				/// is an offset into the whole frame.
				/// </summary>
				public void Read(StreamReader sr)
				{
					while (true)
					{
						char[] charArray = Object_md5Anim.ReadLine(sr);
						if (charArray == null) break;
						string[] words = Object_md5Anim.GetWords(charArray);
						if (words == null)
						{
							continue;
						}
						switch (words[0])
						{
							case "{":
								break;
							case "}":
								return;
							default:
								for (int i = 0; i < words.Length; i++)
								{
									this.values.Add(float.Parse(words[i], CultureInfo.InvariantCulture));
								}
								break;
						}
					}
					throw (new Exception());
				}
			}
			#endregion
			#region Frame_md5
			/// <summary>
			/// Joint entry of an animation hierarchy: name, parent ID, animation flags and the
			/// start offset of its values in each frame.
			/// </summary>
			class Frame_md5
			{
				public string name;
				public int parentID = -1;
				/// <summary>
				/// Bits 8, 16 and 32 select qx, qy and qz; for example, aniFlag 56 animates only
				/// the rotation and gives anicomponents 3.
				/// </summary>
				public int aniFlag;
				public int aniIndex;
				public int anicomponents;
				public Matrix matrix = Matrix.Identity;
				public bool[] flags = new bool[6];
				public Frame_md5(string[] words)
				{
					name = words[0];
					parentID = int.Parse(words[1]);
					aniFlag = int.Parse(words[2]);
					// Bits 0x01 up to 0x20 map to tx, ty, tz, qx, qy, qz in flags[0..5]. For
					// example, aniFlag 63 sets all six and gives anicomponents = 6.
					if ((aniFlag & 0x20) == 32)
					{
						flags[5] = true;
						anicomponents++;
					}
					if ((aniFlag & 0x10) == 16)
					{
						flags[4] = true;
						anicomponents++;
					}
					if ((aniFlag & 8) == 8)
					{
						flags[3] = true;
						anicomponents++;
					}
					if ((aniFlag & 4) == 4)
					{
						flags[2] = true;
						anicomponents++;
					}
					if ((aniFlag & 2) == 2)
					{
						flags[1] = true;
						anicomponents++;
					}
					if ((aniFlag & 1) == 1)
					{
						flags[0] = true;
						anicomponents++;
					}
					aniIndex = int.Parse(words[3]);
				}
			}
			#endregion
			#endregion
		}
		#endregion
		/// <summary>
		/// Six-value pose: translation x, y, z and the x, y, z parts of a unit quaternion whose w
		/// is rebuilt as a non-positive value.
		/// </summary>
		class MD5_FramePose
		{
			public float x;
			public float y;
			public float z;
			public float qx;
			public float qy;
			public float qz;
			/// <summary>
			/// Takes the translation from the fourth row, then clears it on the local copy of the
			/// matrix so only the rotation part is turned into a quaternion.
			/// </summary>
			public MD5_FramePose(Matrix matrix)
			{
				this.x = matrix.M41;
				this.y = matrix.M42;
				this.z = matrix.M43;
				matrix.M41 = 0;
				matrix.M42 = 0;
				matrix.M43 = 0;
				Quaternion q = Quaternion.RotationMatrix(My3DUtil.NormalizeMatrix(matrix));
				q.Normalize();
				// A quaternion and its negation give the same rotation; flipping keeps w
				// non-positive to match the sign ToMatrix rebuilds.
				if (q.W > 0)
				{
					q.X = -q.X;
					q.Y = -q.Y;
					q.Z = -q.Z;
					q.W = -q.W;
				}
				this.qx = q.X;
				this.qy = q.Y;
				this.qz = q.Z;
			}
			public MD5_FramePose(float x, float y, float z, float qx, float qy, float qz)
			{
				this.x = x;
				this.y = y;
				this.z = z;
				this.qx = qx;
				this.qy = qy;
				this.qz = qz;
			}
			public Matrix ToMatrix()
			{
				// Rebuilds w from the unit length; for example, qx 0.6 with qy and qz 0 gives 1 -
				// 0.36 = 0.64 and w = -0.8.
				float qW = 1 - (qx * qx + qy * qy + qz * qz);
				if (qW < 0)
				{
					// A negative value from rounding is clamped so w becomes 0 rather than the
					// square root of a negative number.
					qW = 0;
				}
				else
				{
					qW = -(float)Math.Sqrt(qW);
				}
				Quaternion q = new Quaternion(qx, qy, qz, qW);
				Matrix matrix = Matrix.RotationQuaternion(q);
				matrix.M41 = x;
				matrix.M42 = y;
				matrix.M43 = z;
				return matrix;
			}
		}
		#endregion

		#region md5animImportInfo
		/// <summary>
		/// Pairs an animation file name with the scaleToLength value chosen for it.
		/// </summary>
		class MD5AnimationImportInfo
		{
			public string fileName;
			public int scaleToLength;

			public MD5AnimationImportInfo(string fileName, int scaleToLength)
			{
				this.fileName = fileName;
				this.scaleToLength = scaleToLength;
			}
		}
		#endregion

		#region MD5ImportFormDerived
		partial class MD5ImportFormDerived : MD5ImportForm
		{
			#region UpAxisType
			/// <summary>
			/// Combo index 0, 1 and 2 map to X, Y and Z up; any other index, such as -1 with
			/// nothing selected, gives Y up.
			/// </summary>
			public UpAxisType UpAxisType
			{
				get
				{
					if (this.cmbxUpAxis.SelectedIndex == 0) return UpAxisType.X_UP;
					if (this.cmbxUpAxis.SelectedIndex == 1) return UpAxisType.Y_UP;
					if (this.cmbxUpAxis.SelectedIndex == 2) return UpAxisType.Z_UP;
					return UpAxisType.Y_UP;
				}
			}
			#endregion

			Object_md5 object_md5;

			public ArrayList animationImportInfos = new System.Collections.ArrayList();

			/// <summary>
			/// Keeps the parsed mesh object and hooks the import and remove buttons to their click
			/// handlers.
			/// </summary>
			public MD5ImportFormDerived(Object_md5 object_md5, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
				: base(graphicWindow, parentForm)
			{
				this.object_md5 = object_md5;
                this.btnImportAnimation.Click += new EventHandler(btnImportAnimation_Click);
				this.btnRemove.Click += new EventHandler(btnRemove_Click);
			}

			bool updatingScaleToNud;
		}
		#endregion
		#endregion
	}
}
