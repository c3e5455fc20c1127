/*
 * Writes a rigged character out as an MD5 mesh file plus one MD5 animation file per animation set,
 * and also parses a single mesh block when reading. Export first flattens the bone hierarchy into
 * an ordered joint list through BuildMD5Frames, and the list positions become the joint indices
 * that every later section uses. Each component that still has polygons becomes a mesh block of
 * shader, vertices, triangles and weights. Its skinned vertices are kept in a shared list so that
 * every animation frame can be re-skinned to compute bounds. Export consumes its input: each
 * component's face indices, vertices, edges and polygons are cleared once written, and writing
 * animation bounds overwrites frame transforms with sampled poses.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		private partial class Object_md5
		{
			#region mesh information: single mesh

			private partial class Mesh
			{
				/// <summary>
				/// Back-reference to the owning object, set only by the constructor.
				/// </summary>
				private Object_md5 obj_md5;
				public string name;

				public FrameDerived frame;

				public string shader;
				/// <summary>
				/// Read fills these in file order, one entry per vert, tri and weight line; entries
				/// are never removed here.
				/// </summary>
				public ArrayList verts = new ArrayList();
				public ArrayList faces = new ArrayList();
				public ArrayList weights = new ArrayList();

				public Mesh(Object_md5 obj_md5)
				{
					this.obj_md5 = obj_md5;
				}

				/// <summary>
				/// Consumes lines up to the closing brace of the current mesh block and returns
				/// there, leaving the reader just past it. Keywords are matched case-insensitively,
				/// and an opening brace or an unrecognised keyword is ignored. Each vert, tri or
				/// weight line is handed whole to the matching constructor. If the input ends
				/// before a closing brace, the loop exits and an exception is thrown, so a
				/// truncated block never returns normally.
				/// </summary>
				public void Read(StreamReader sr)
				{
					while(true)
					{
						char[] sLine_c = ReadLine(sr);

						if(sLine_c == null)
							break;

						string[] words = GetWords(sLine_c);

						// Lines for which GetWords gives null are skipped, so words[0] below
						// always exists.
						if(words == null)
							continue;

						if(words[0] == "{")
						{
						}
						else if(words[0] == "}")
							return;
						else if(string.Compare("shader", words[0], true) == 0)
						{
							// A shader line without a value leaves the previous shader unchanged.
							if(words.Length > 1)
							{
								shader = words[1].Trim();
							}
						}
						else if(string.Compare("vert", words[0], true) == 0)
						{
							verts.Add(new Vert(words));
						}
						else if(string.Compare("tri", words[0], true) == 0)
						{
							faces.Add(new Face(words));
						}
						else if(string.Compare("weight", words[0], true) == 0)
						{
							weights.Add(new Weight(words));
						}
					}

					throw new Exception();
				}
			}

			#endregion mesh information: single mesh

			/// <summary>
			/// Writes the mesh file to fileName, the texture images its materials use into
			/// filePath, then one .md5anim file per animation set that samples successfully. Sets
			/// that throw, or that yield no poses, are gathered and reported together in one
			/// message box and do not stop the export.
			/// </summary>
			public void Export()
			{
                BaseCharacterHolder characterHolder = MD5Exporter.exportMiscInfo.characterHolder;
                // This writer stays open through all mesh blocks and the texture writing, and is
                // closed only after the texture files are written.
                StreamWriter sw = new StreamWriter(this.fileName);

                //
                //head information
                //
                sw.WriteLine("MD5Version 10");
                sw.WriteLine("commandline \"\"");
                sw.WriteLine("");

                // Counted before the mesh loop clears polygons, so numMeshes matches the number of
                // mesh blocks written below.
                int nComponentCount = 0;

                foreach(BaseComponent component in characterHolder.components)
                {
                    if(component.polys.Count > 0)
                        nComponentCount ++;
                }

                ArrayList ar_frame_md5 = new ArrayList();
                // Depth-first walk from the root: a joint's index in ar_frame_md5 is its MD5 joint
                // number, and its parent always comes before it.
                BuildMD5Frames(characterHolder.CharacterObject.frameRoot, null, ar_frame_md5);

                sw.WriteLine("numJoints " + ar_frame_md5.Count.ToString());
                sw.WriteLine("numMeshes " + nComponentCount.ToString());

                sw.WriteLine("");
                sw.WriteLine("joints {");

                foreach(Frame_md5 frame_md5 in ar_frame_md5)
                {
                    // Each joint line holds the padded name, the padded parent index and the base
                    // position and rotation, followed by an MD5 line comment naming the parent,
                    // which is empty for a root.
                    string s = frame_md5.printName + " " + frame_md5.strParentID + " " + frame_md5.strMatrix + "        //  "
                        + (frame_md5.parentFrame != null && frame_md5.parentFrame.name != null ? frame_md5.parentFrame.name : string.Empty);

                    sw.WriteLine("      " + s);
                }

                sw.WriteLine("}");

                //
                //mesh information
                //
                ArrayList ar_skinMaterial = new ArrayList();
                // Every skinned vertex of every mesh, in output order, with its per-bone local
                // positions and weights; reused for each animation frame to compute the bounds.
                ArrayList ar_vert = new ArrayList();

                for(int i = 0; i < characterHolder.components.Count; i ++)
                {
                    BaseComponent component = (BaseComponent)characterHolder.components[i];

                    // Components without polygons produce no block, matching the count written as
                    // numMeshes.
                    if(component.polys.Count == 0)
                        continue;

                    #region frame

                    // frames and matrixes_offset are parallel: a vertex's blending index j selects
                    // bone frames[j] and its offset matrix matrixes_offset[j].
                    FrameDerived[] frames = component.GetFrames();
                    Matrix[] matrixes_offset = component.GetOffsetMatrices();

                    int[] frameIndices_local;

                    if(frames != null && frames.Length > 0)
                    {
                        // Maps each local bone index to its joint number in the exported list, so
                        // weights refer to the global joint order.
                        frameIndices_local = new int[frames.Length];

                        for(int j = 0; j < frames.Length; j ++)
                        {
                            int n = -1;

                            for(int m = 0; m < ar_frame_md5.Count; m ++)
                            {
                                if(((Frame_md5)ar_frame_md5[m]).frame == frames[j])
                                {
                                    n = m;
                                    break;
                                }
                            }

                            // A bone missing from the exported hierarchy, such as a virtual bone
                            // frame, which BuildMD5Frames leaves out, aborts the export.
                            if(n == -1)
                                throw new Exception();

                            frameIndices_local[j] = n;

                            Matrix matrix = matrixes_offset[j];

                            // Net effect is a change into a Z-mirrored coordinate system: the
                            // entries that mix Z with X or Y, and the Z translation, change sign,
                            // while M33 ends as it was.
                            matrix.M31 = -matrix.M31;
                            matrix.M32 = -matrix.M32;
                            matrix.M33 = -matrix.M33;

                            matrix.M13 = -matrix.M13;
                            matrix.M23 = -matrix.M23;
                            matrix.M33 = -matrix.M33;

                            matrix.M43 = -matrix.M43;

                            matrixes_offset[j] = matrix;
                        }
                    }
                    else
                    {
                        // A component with no skin bones is bound wholly to its own frame with an
                        // identity offset, so the weight loop below can treat it as one bone at
                        // local index 0.
                        frames = new FrameDerived[1];
                        frames[0] = component.frame;

                        matrixes_offset = new Matrix[1];
                        matrixes_offset[0] = Matrix.Identity;

                        frameIndices_local = new int[1];
                        int n = -1;

                        for(int m = 0; m < ar_frame_md5.Count; m ++)
                        {
                            if(((Frame_md5)ar_frame_md5[m]).frame == component.frame)
                            {
                                n = m;
                                break;
                            }
                        }

                        if(n == -1)
                            throw new Exception();

                        frameIndices_local[0] = n;
                    }

                    #endregion frame

                    string prefix = "      ";

                    //
                    sw.WriteLine("");
                    sw.WriteLine("mesh {");

                    #region shader

                    // The shader comes only from the first polygon's material; the materials of
                    // other polygons are not consulted.
                    SkinMaterial skinMaterial = ((BasePolygon)component.polys[0]).skinMaterial;

                    if(skinMaterial.fileNameOnObject != null)
                    {
                        // Writes the renamed texture file name from the export table, not the name
                        // stored on the object, so it matches the file written in the texture
                        // section below.
                        sw.WriteLine(prefix + "shader \"" + (string)MD5Exporter.exportMiscInfo.txFileName_txFilenameNew_table[skinMaterial.fileNameOnObject] + "\"");

                        ar_skinMaterial.Add(skinMaterial);
                    }
                    else
                    {
                        sw.WriteLine(prefix + "shader \"\"");
                    }

                    #endregion shader

                    #region vertex

                    sw.WriteLine("");

                    // This first pass only counts: there is one MD5 vert per smooth group of each
                    // attaching group of each vertex, so a vertex split by UV or smoothing yields
                    // several verts.
                    int nIndex_vertex = 0;

                    foreach(BaseVertex vertex in component.vertices)
                    {
                        foreach(VertexAttachingGroup attachingGroup in vertex.attachingGroups)
                        {
                            foreach(VertexAttachingSmoothGroup smoothGroup in attachingGroup.smoothGroups)
                            {
                                nIndex_vertex ++;
                            }
                        }
                    }

                    sw.WriteLine(prefix + "numverts " + nIndex_vertex.ToString());

                    nIndex_vertex = 0;
                    // Running start index into this mesh's weight list, since each vert records
                    // where its weights begin and how many it has. For example, after 5 weights, a
                    // vert with 2 bones writes start 5 and count 2, and the counter becomes 7.
                    int nWeightCount = 0;

                    // Three parallel lists with one entry per weight record in output order, so
                    // entry j of each describes weight j.
                    ArrayList ar_frameIndex_weight = new ArrayList();
                    ArrayList ar_weight = new ArrayList();
                    ArrayList ar_vPos_weight = new ArrayList();

                    foreach(BaseVertex vertex in component.vertices)
                    {
                        foreach(VertexAttachingGroup attachingGroup in vertex.attachingGroups)
                        {
                            foreach(VertexAttachingSmoothGroup smoothGroup in attachingGroup.smoothGroups)
                            {
                                int[] blendingFrameIndices = vertex.blendingFrameIndices;
                                float[] blendingWeights = vertex.blendingWeights;

                                // Vertices without blend data get a single full weight on local
                                // bone 0, which for a rigid component is its own frame.
                                if(blendingFrameIndices == null || blendingFrameIndices.Length == 0)
                                {
                                    blendingFrameIndices = new int[1];
                                    blendingFrameIndices[0] = 0;

                                    blendingWeights = new float[1];
                                    blendingWeights[0] = 1.0f;
                                }

                                // All split verts of one attaching group share its UV; only
                                // position and weights come from the base vertex.
                                float u = attachingGroup.u;
                                float v = attachingGroup.v;

                                // Both coordinates use the invariant culture, so the decimal
                                // separator is a point regardless of the machine's locale.
                                string s = prefix + "vert " + nIndex_vertex.ToString() + " ( " + u.ToString("f6", CultureInfo.InvariantCulture) + " " + v.ToString(CultureInfo.InvariantCulture) + " ) "
                                    + nWeightCount.ToString() + " " + blendingFrameIndices.Length.ToString();

                                sw.WriteLine(s);

                                nIndex_vertex ++;
                                nWeightCount += blendingFrameIndices.Length;

                                #region weight

                                for(int j = 0; j < blendingFrameIndices.Length; j ++)
                                {
                                    ar_frameIndex_weight.Add(frameIndices_local[blendingFrameIndices[j]]);
                                    ar_weight.Add(blendingWeights[j]);

                                    Matrix matrix_offset = matrixes_offset[blendingFrameIndices[j]];
                                    // Stores the vertex position in the bone's local space through
                                    // the offset matrix, which is the position an MD5 weight
                                    // holds.
                                    ar_vPos_weight.Add(Vector3.TransformCoordinate(vertex.vPos, matrix_offset));
                                }

                                #endregion weight

                                // The same local positions and weights go into a Vert kept across
                                // meshes, so bounds can be recomputed for each animation frame.
                                Vert vert = new Vert();
                                ar_vert.Add(vert);

                                vert.vPositions = new Vector3[blendingFrameIndices.Length];
                                vert.weights = new float[blendingFrameIndices.Length];
                                vert.frames = new FrameDerived[blendingFrameIndices.Length];

                                for(int j = 0; j < blendingFrameIndices.Length; j ++)
                                {
                                    vert.weights[j] = blendingWeights[j];
                                    vert.frames[j] = frames[blendingFrameIndices[j]];

                                    Matrix matrix_offset = matrixes_offset[blendingFrameIndices[j]];
                                    vert.vPositions[j] = Vector3.TransformCoordinate(vertex.vPos, matrix_offset);
                                }
                            }
                        }
                    }

                    #endregion vertex

                    #region triangle

                    sw.WriteLine("");
                    // Integer division, so trailing indices that don't fill a triangle are not
                    // written. Indices are written as they are and refer to vert numbers within
                    // this mesh block.
                    int nTriangle = component.exportingMeshFaceIndices.Count / 3;
                    sw.WriteLine(prefix + "numtris " + nTriangle.ToString());

                    for(int j = 0; j < nTriangle; j ++)
                    {
                        string s = prefix + "tri " + j.ToString() + " " + component.exportingMeshFaceIndices[j * 3].ToString() + " "
                            + component.exportingMeshFaceIndices[j * 3 + 1].ToString() + " " + component.exportingMeshFaceIndices[j * 3 + 2].ToString();

                        sw.WriteLine(s);
                    }

                    // Face indices, vertices, edges and polygons are released once written, so
                    // running Export again on the same components finds no polygons and writes no
                    // meshes.
                    component.exportingMeshFaceIndices = null;

                    #endregion triangle

                    #region weight record

                    sw.WriteLine("");
                    sw.WriteLine(prefix + "numweights " + nWeightCount.ToString());

                    // nWeightCount equals the number of entries added to the three parallel lists,
                    // since both grow by blendingFrameIndices.Length per vert.
                    for(int j = 0; j < nWeightCount; j ++)
                    {
                        int nIndex_frame = (int)ar_frameIndex_weight[j];
                        float weight = (float)ar_weight[j];
                        Vector3 vPos = (Vector3)ar_vPos_weight[j];

                        string s = prefix + "weight " + j.ToString() + " " + nIndex_frame.ToString() + " " + weight.ToString("f6", CultureInfo.InvariantCulture)
                            + " ( " + vPos.X.ToString("f6", CultureInfo.InvariantCulture) + " " + vPos.Y.ToString("f6", CultureInfo.InvariantCulture) + " " + vPos.Z.ToString("f6", CultureInfo.InvariantCulture) + " )";

                        sw.WriteLine(s);
                    }

                    #endregion weight record

                    sw.WriteLine("}");

                    component.vertices.Clear();
                    component.edges.Clear();
                    component.polys.Clear();
                }

                #region texture files

                // Texture data is fetched only when at least one material named a file.
                if(ar_skinMaterial.Count > 0)
                {
                    ArrayList ar_txFileName, ar_txData, ar_txInfo;

                    AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(characterHolder.CharacterObject.characterID, 100, out ar_txFileName, out ar_txData, out ar_txInfo);

                    foreach(SkinMaterial skinMaterial in ar_skinMaterial)
                    {
                        for(int j = 0; j < ar_txFileName.Count; j ++)
                        {
                            // Each material writes at most one file and the first matching name
                            // wins; an exception while writing is swallowed and skips that
                            // texture.
                            if((string)ar_txFileName[j] == skinMaterial.fileNameOnObject)
                            {
                                try
                                {
                                    byte[] data = (byte[])ar_txData[j];

                                    FileStream fs = new FileStream(filePath + (string)MD5Exporter.exportMiscInfo.txFileName_txFilenameNew_table[(string)ar_txFileName[j]], FileMode.Create);
                                    fs.Write(data, 0, data.Length);
                                    fs.Close();

                                    break;
                                }
                                catch
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                #endregion texture files

                // Closes the mesh file before any animation file reuses the sw variable.
                sw.Close();

                if(MD5Exporter.exportMiscInfo.animationSets != null && MD5Exporter.exportMiscInfo.animationSets.Count > 0)
                {
                    // Base poses are captured from transformPrev before sampling, because the
                    // bounds loop below overwrites transformPrev with sampled poses.
                    ArrayList ar_md5FramePose_base = new ArrayList();

                    foreach(Frame_md5 frame_md5 in ar_frame_md5)
                    {
                        MD5_FramePose md5FramePose_base = new MD5_FramePose(frame_md5.frame.transformPrev);
                        ar_md5FramePose_base.Add(md5FramePose_base);
                    }

                    string animFileName = AnimationStorer.GetFileNameNoExtensionFromFullName(this.fileName);
                    // Passed by reference to every sampler so that one sample character can be
                    // built and reused across sets; it is disposed once at the end.
                    Character characterHolder_sample = null;

                    ArrayList ar_unperfectedAnimationSet = new ArrayList();

                    foreach(AnimationSampler.AnimationSet animSet in MD5Exporter.exportMiscInfo.animationSets)
                    {
                        try
                        {
                            // Each set gets a new sampler built with the conversion matrix for the
                            // chosen up axis; sampling fills framePoseInfoHolderTable, whose
                            // holders each pair a frame with its sampled poses.
                            AnimationSampler animationSampler = new AnimationSampler(MD5Exporter.exportMiscInfo.productRegistered, this.graphicWindow, MD5Exporter.exportMiscInfo.characterHolder.CharacterObject, animSet, false,
                                GetConvertMatrix(MD5Exporter.exportMiscInfo.upAxisType));

                            animationSampler.SampleData(ref characterHolder_sample);

                            if(animationSampler.framePoseInfoHolderTable != null && animationSampler.framePoseInfoHolderTable.Values.Count > 0)
                            {
                                //
                                //the first frame is the initial frame in maya, therefor the animated frame count should be maxScaleReading +1
                                //
                                int nFrame = animSet.keysPerScale * animSet.maxScaleReading + 1;

                                // Keys per second, rounded half up by adding 0.5 before
                                // truncation: 25 keys over 0.8 seconds gives 31.25 + 0.5 = 31.75,
                                // written as 31.
                                int nFrameRate = (int)((float)animSet.keysPerScale / animSet.secondsPerTimeScale + 0.5f);

                                // Maps each exported joint to its list of sampled poses. Joints
                                // the sampler did not animate stay absent, and a lookup for them
                                // gives null.
                                Hashtable hashTable_framePose = new Hashtable();

                                foreach(Frame_md5 frame_md5 in ar_frame_md5)
                                {
                                    foreach(AnimationSampler.FramePoseInfoHolder framePoseInfoHolder in animationSampler.framePoseInfoHolderTable.Values)
                                    {
                                        if(framePoseInfoHolder.FramePoseInfos != null && framePoseInfoHolder.FramePoseInfos.Count > 0 && frame_md5.frame == framePoseInfoHolder.frame)
                                        {
                                            // The frame count becomes the pose count of the last
                                            // animated joint matched. Every frame below indexes
                                            // each animated joint's list by i, so every animated
                                            // joint needs at least that many poses.
                                            nFrame = framePoseInfoHolder.FramePoseInfos.Count;

                                            ArrayList ar_md5FramePose = new ArrayList();
                                            hashTable_framePose[frame_md5] = ar_md5FramePose;

                                            foreach(AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo in framePoseInfoHolder.FramePoseInfos)
                                            {
                                                MD5_FramePose md5FramePose = new MD5_FramePose(framePoseInfo.matrix);
                                                ar_md5FramePose.Add(md5FramePose);
                                            }

                                            break;
                                        }
                                    }
                                }

                                // The poses have been copied into hashTable_framePose, so the
                                // sampler's table can be emptied.
                                animationSampler.framePoseInfoHolderTable.Clear();

                                int nAnimatedComponents = 0;

                                // Six components per animated joint: position x, y and z and
                                // rotation qx, qy and qz, matching the six values each frame line
                                // writes.
                                foreach(Frame_md5 frame_md5 in ar_frame_md5)
                                {
                                    if(hashTable_framePose[frame_md5] != null)
                                        nAnimatedComponents += 6;
                                }

                                #region output animation file

                                //
                                //head
                                //
                                string fileName_animation = filePath + animFileName + "_" + animSet.name + ".md5anim";

                                // The output name joins filePath, the mesh file name without
                                // extension, an underscore and the set name, for example
                                // hero_walk.md5anim.
                                sw = new StreamWriter(fileName_animation);

                                sw.WriteLine("MD5Version 10");
                                sw.WriteLine("commandline \"\"");
                                sw.WriteLine("");
                                sw.WriteLine("numFrames " + nFrame.ToString());
                                sw.WriteLine("numJoints " + ar_frame_md5.Count.ToString());
                                sw.WriteLine("frameRate " + nFrameRate.ToString());
                                sw.WriteLine("numAnimatedComponents " + nAnimatedComponents.ToString());

                                //
                                //hierarchy information
                                //
                                sw.WriteLine("");
                                sw.WriteLine("hierarchy {");

                                nAnimatedComponents = 0;

                                foreach(Frame_md5 frame_md5 in ar_frame_md5)
                                {
                                    int frameComponentStartIndex = nAnimatedComponents;
                                    int anim_flags = 0;

                                    if(hashTable_framePose[frame_md5] != null)
                                    {
                                        // 63 sets the six low bits, one per component written for
                                        // the joint. frameComponentStartIndex is the offset of the
                                        // joint's first value in each frame's component list; for
                                        // example, the third animated joint starts at 12.
                                        anim_flags = 63;
                                        nAnimatedComponents += 6;
                                    }
                                    else
                                    {
                                        anim_flags = 0;
                                    }

                                    string s = frame_md5.printName + " " + frame_md5.strParentID + " " + anim_flags.ToString() + " " + frameComponentStartIndex.ToString()
                                        + "        //  "
                                        + (frame_md5.parentFrame != null && frame_md5.parentFrame.name != null ? frame_md5.parentFrame.name : string.Empty);

                                    sw.WriteLine("      " + s);
                                }

                                sw.WriteLine("}");

                                //
                                //bounds
                                //
                                sw.WriteLine("");
                                sw.WriteLine("bounds {");
                                string prefix_bound = "      ";

                                // For each frame, this loop poses every animated joint, refreshes
                                // world matrices, re-skins every vertex of every mesh and writes
                                // the box that encloses them.
                                for(int i = 0; i < nFrame; i ++)
                                {
                                    #region adjust frame matrices

                                    foreach(Frame_md5 frame_md5 in ar_frame_md5)
                                    {
                                        // Scale is reset to one so that world matrices come only
                                        // from the sampled pose; unanimated joints keep their
                                        // current transform.
                                        frame_md5.frame.vScale = new Vector3(1.0f, 1.0f, 1.0f);

                                        if(hashTable_framePose[frame_md5] != null)
                                        {
                                            ArrayList ar_md5FramePose = (ArrayList)hashTable_framePose[frame_md5];

                                            MD5_FramePose md5FramePose = (MD5_FramePose)ar_md5FramePose[i];

                                            frame_md5.frame.transformPrev = frame_md5.frame.TransformationMatrix = md5FramePose.ToMatrix();
                                        }
                                    }

                                    #endregion adjust frame matrices

                                    #region convert vertices

                                    Hashtable hashTable_framePre_matrixWorld = new Hashtable();

                                    // Must run after all joint transforms for this frame are set
                                    // and before the world matrices are read.
                                    characterHolder.CharacterObject.UpdateFrameMatrices();

                                    foreach(Frame_md5 frame_md5 in ar_frame_md5)
                                    {
                                        // Cached per frame so that each vertex's bones look up
                                        // their world matrix instead of recomputing it.
                                        hashTable_framePre_matrixWorld[frame_md5.frame] = FrameDerived.GetFrameCombineToBaseMarix(frame_md5.frame);
                                    }

                                    // With no verts at all, the minima stay float.MaxValue and the
                                    // maxima stay float.MinValue in the written box.
                                    float xMin = float.MaxValue, yMin = float.MaxValue, zMin = float.MaxValue;
                                    float xMax = float.MinValue, yMax = float.MinValue, zMax = float.MinValue;

                                    foreach(Vert vert in ar_vert)
                                    {
                                        vert.vPos = Vector3.Empty;

                                        for(int m = 0; m < vert.frames.Length; m ++)
                                        {
                                            // Linear blend skinning: each bone's local position is
                                            // moved into world space by that bone's combined
                                            // matrix and scaled by its weight. For example,
                                            // weights 0.25 and 0.75 with results p1 and p2 give
                                            // 0.25·p1 + 0.75·p2.
                                            vert.vPos += vert.weights[m] * Vector3.TransformCoordinate(vert.vPositions[m],
                                                (Matrix)hashTable_framePre_matrixWorld[vert.frames[m]]);
                                        }

                                        if(xMin > vert.vPos.X)
                                            xMin = vert.vPos.X;

                                        if(yMin > vert.vPos.Y)
                                            yMin = vert.vPos.Y;

                                        if(zMin > vert.vPos.Z)
                                            zMin = vert.vPos.Z;

                                        if(xMax < vert.vPos.X)
                                            xMax = vert.vPos.X;

                                        if(yMax < vert.vPos.Y)
                                            yMax = vert.vPos.Y;

                                        if(zMax < vert.vPos.Z)
                                            zMax = vert.vPos.Z;
                                    }

                                    #endregion convert vertices

                                    string s = prefix_bound + "(" + xMin.ToString("f6", CultureInfo.InvariantCulture) + " " + yMin.ToString("f6", CultureInfo.InvariantCulture) + " " + zMin.ToString("f6", CultureInfo.InvariantCulture) + " ) ( "
                                        + xMax.ToString("f6", CultureInfo.InvariantCulture) + " " + yMax.ToString("f6", CultureInfo.InvariantCulture) + " " + zMax.ToString("f6", CultureInfo.InvariantCulture) + " )";

                                    sw.WriteLine(s);
                                }

                                sw.WriteLine("}");

                                //
                                //baseframe
                                //
                                sw.WriteLine("");
                                sw.WriteLine("baseframe {");
                                string prefix_baseframe = "      ";

                                // One baseframe line per joint, in joint order, from the poses
                                // captured before sampling.
                                foreach(MD5_FramePose md5FramePose_base in ar_md5FramePose_base)
                                {
                                    string s = prefix_baseframe + "( " + md5FramePose_base.x.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose_base.y.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose_base.z.ToString("f6", CultureInfo.InvariantCulture)
                                        + " ) ( " + md5FramePose_base.qx.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose_base.qy.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose_base.qz.ToString("f6", CultureInfo.InvariantCulture) + " )";

                                    sw.WriteLine(s);
                                }

                                sw.WriteLine("}");

                                //
                                //frame information
                                //
                                sw.WriteLine("");
                                string prefix_animframe = "      ";

                                for(int i = 0; i < nFrame; i ++)
                                {
                                    sw.WriteLine("frame " + i.ToString() + " {");

                                    foreach(Frame_md5 frame_md5 in ar_frame_md5)
                                    {
                                        // Unanimated joints contribute no values, consistent with
                                        // their flags of 0 in the hierarchy.
                                        if(hashTable_framePose[frame_md5] != null)
                                        {
                                            ArrayList ar_md5FramePose = (ArrayList)hashTable_framePose[frame_md5];

                                            MD5_FramePose md5FramePose = (MD5_FramePose)ar_md5FramePose[i];

                                            string s = prefix_animframe + md5FramePose.x.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.y.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.z.ToString("f6", CultureInfo.InvariantCulture)
                                                + " " + md5FramePose.qx.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.qy.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.qz.ToString("f6", CultureInfo.InvariantCulture);

                                            sw.WriteLine(s);
                                        }
                                    }

                                    sw.WriteLine("}");

                                    // A blank line separates frame blocks, but none follows the
                                    // last one.
                                    if(i < nFrame - 1)
                                        sw.WriteLine("");
                                }

                                #endregion output animation file

                                sw.Close();
                            }
                            else
                                ar_unperfectedAnimationSet.Add(animSet);
                        }
                        catch
                        {
                            // Any exception while sampling or writing marks the set as failed and
                            // moves on to the next set.
                            ar_unperfectedAnimationSet.Add(animSet);
                            continue;
                        }
                    }

                    // Releases the per-vertex skinning data once every set has been handled.
                    ar_vert.Clear();

                    if(ar_unperfectedAnimationSet.Count > 0)
                    {
                        string e = "Failed to export the following animations:\r\n\r\n";

                        foreach(AnimationSampler.AnimationSet animSet in ar_unperfectedAnimationSet)
                        {
                            e += animSet.name + "\r\n";
                        }

                        System.Windows.Forms.MessageBox.Show(e, string.Empty, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    }

                    // Disposed only after the last set, since the same sample character served
                    // every sampler.
                    if(characterHolder_sample != null)
                        characterHolder_sample.Dispose();
                }
			}

			#region help methods

			/// <summary>
			/// Builds the joint list in depth-first preorder: a frame is added, then its children,
			/// then its siblings with the same parent. A virtual bone frame is left out along with
			/// its whole subtree, but its siblings are still visited. Each joint's ID is its index
			/// in the list, so a parent's ID is always smaller than its children's.
			/// </summary>
			private void BuildMD5Frames(FrameDerived frame, Frame_md5 frame_md5_Parent, ArrayList ar_frame_md5)
            {
                Frame_md5 frame_md5 = new Frame_md5();
                
                if(!frame.isVirtualBoneFrame)
                {
				    frame_md5.frame = frame;
				    frame_md5.name = frame.Name;
				    frame_md5.printName = "\"" + frame_md5.name + "\"";

				    // Pads the quoted name to 16 characters so that columns line up: "hip" in
				    // quotes is 5 characters and gets 11 spaces. Longer names are left as they
				    // are.
				    if(frame_md5.printName.Length < 16)
				    {
					    string s = string.Empty;

					    for(int i = 0; i < 16 - frame_md5.printName.Length; i ++)
						    s += " ";

					    frame_md5.printName += s;
				    }

				    #region info for hierarchy

				    frame_md5.ID = ar_frame_md5.Count;

				    if(frame_md5_Parent != null)
				    {
					    frame_md5.parentID = frame_md5_Parent.ID;
				    }
				    else
				    {
					    frame_md5.parentID = -1;
				    }

				    frame_md5.parentFrame = frame_md5_Parent;
				    // Padded to three characters, so -1 becomes "-1 " and 7 becomes "7  ".
				    frame_md5.strParentID = frame_md5.parentID.ToString();

				    if(frame_md5.strParentID.Length < 3)
				    {
					    string s = string.Empty;

					    for(int i = 0; i < 3 - frame_md5.strParentID.Length; i ++)
						    s += " ";

					    frame_md5.strParentID += s;
				    }

				    #endregion info for hierarchy

				    #region info for base frame

                    // The joint's base pose in the mesh file comes from the combined, world-space
                    // matrix, reduced to a position and three rotation components.
                    MD5_FramePose md5FramePose = new MD5_FramePose(frame.CombinedTransformationMatrix);

				    frame_md5.strMatrix = "( " + md5FramePose.x.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.y.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.z.ToString("f6", CultureInfo.InvariantCulture)
					    + " ) ( " + md5FramePose.qx.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.qy.ToString("f6", CultureInfo.InvariantCulture) + " " + md5FramePose.qz.ToString("f6", CultureInfo.InvariantCulture) + " )";

				    #endregion info for base frame

				    ar_frame_md5.Add(frame_md5);
                }

				//
				if(frame.FrameFirstChild != null && !frame.isVirtualBoneFrame)
				{
					// Children take this frame's joint as their parent.
					BuildMD5Frames((FrameDerived)frame.FrameFirstChild, frame_md5, ar_frame_md5);
				}

				if(frame.FrameSibling != null)
				{
					// Siblings share the incoming parent, so recursion depth grows with the number
					// of siblings as well as with hierarchy depth.
					BuildMD5Frames((FrameDerived)frame.FrameSibling, frame_md5_Parent, ar_frame_md5);
				}
			}

			#endregion help methods
		}
	}
}
