using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

namespace LanlaNor
{
	public class AllocateHierarchyDerived : AllocateHierarchy
	{
		private Character character;

		public AllocateHierarchyDerived(Character character)
		{            
			this.character= character;
		}

		public override Frame CreateFrame(string name)
		{
			FrameDerived frame = new FrameDerived();
			frame.Name = name;
			// Frames start at identity, so a frame with no transform from the file leaves its
			// children unchanged when combined.
			frame.TransformationMatrix = Matrix.Identity; // only for skining
			frame.CombinedTransformationMatrix = Matrix.Identity; // only for skining
			frame.actionSetting = new BoneActionSettings();
			return frame;
		}

		public override MeshContainer CreateMeshContainer(
			string name, 
			MeshData meshData, 
			ExtendedMaterial[] materials, 
			EffectInstance effectInstances, 
			GraphicsStream adjacency, 
			SkinInformation skinInfo)
		{
            // In skeleton-only mode the container is returned empty. No mesh, material or texture
            // is read.
            if (character.skeletonObjectOnly)
                return new MeshContainerDerived();

			if (meshData.Mesh == null)
				throw new ArgumentException();

			if (meshData.Mesh.VertexFormat == VertexFormats.None)
				throw new ArgumentException();

			MeshContainerDerived meshContainer = new MeshContainerDerived();
					
			meshContainer.EffectInstance = effectInstances;            
			meshContainer.Name = name;
			meshContainer.character = character;

			// meta data for this mesh
			Device dev = meshData.Mesh.Device;

			// perpare materials for this mesh
			for (int i = 0; i < materials.Length; i++)
			{
				Material m = materials[i].Material3D;
				// for skin mesh and skeleton animation, we don't need specular setting
				m.Ambient = materials[i].Material3D.Diffuse;
				materials[i].Material3D = m;

				// before we convert memberial to D3DXMATRIAL format, we detect if semi-transparency exist in it
				Color c = materials[i].Material3D.Diffuse;
				// Any diffuse alpha below 255 marks the whole container as transparent.
				if (c.A < 255)
					meshContainer.hasTransparentMaterial = true;
			}

			meshContainer.SetMaterials(materials);
			meshContainer.SetOriginalMaterial(materials);
			meshContainer.SetAdjacency(adjacency);

			// perpare textures for this mesh
			Texture[] textures = new Texture[materials.Length];
			bool[] alphaStates = new bool[materials.Length];

			// load texture from file only when needed (in playback mode)
			if (!character.isForExtractingAnimation && !character.skeletonObjectOnly)
				for (int i = 0; i < materials.Length; i++)
				{
					if (materials[i].TextureFilename != null)
					{
						if (character.isImportingCharacter)
						{
							string textureFilePath = character.bodyMeshPath + materials[i].TextureFilename;
									

							try
							{
                                textures[i] = TextureLoader.FromFile(dev, textureFilePath);

                                bool textureHasAlpha = My3DUtil.TextureContainesAlpha(textures[i]);
    							alphaStates[i] = textureHasAlpha;

								// remember the alpha states
								if (character.textureAlphaStates == null)
									character.textureAlphaStates = new ArrayList();
								// An alpha state is appended together with its file name, only
								// the first time that name is seen.

								// remember names of textures
								if (character.textureFileNames == null)
									character.textureFileNames = new ArrayList();

								// add file name of texture, avoid add repeatedly
								bool textureFileNameExist= false;
								foreach (string textureFileName in character.textureFileNames)
								{
									if (textureFileName == materials[i].TextureFilename)
									{
										textureFileNameExist= true;
										break;
									}
								}

								if (!textureFileNameExist)
								{
									character.textureFileNames.Add(materials[i].TextureFilename);
									character.textureAlphaStates.Add(textureHasAlpha);
								}
							}
							catch
							{
								// A texture that fails to load leaves its slot null and its alpha
								// state false. Loading goes on with the next material.
								MessageBox.Show("Can not find texture file: " + textureFilePath + ".\n\rMake sure it resides in the same folder as the mesh file", "Improting", MessageBoxButtons.OK, MessageBoxIcon.Warning);
							}
						}
						else
						{
							if (character.textureFileNames_FromSourceFile != null)
							{
								for (int j = 0; j < character.textureFileNames_FromSourceFile.Count; j++)
								{
									// use the same name of texture when saved in stream
									if (materials[i].TextureFilename == (string)character.textureFileNames_FromSourceFile[j])
									{
										((Stream)character.textureStreams[j]).Position = 0;

										try
										{
											textures[i] = TextureLoader.FromStream(dev, (Stream)character.textureStreams[j]);                                             

											// The alpha state is looked up with the same index j
											// that matched the name in
											// textureFileNames_FromSourceFile.
											bool textureHasAlpha = (bool)character.textureAlphaStates[j];
											alphaStates[i] = textureHasAlpha;
											if (textureHasAlpha == true)
												meshContainer.hasTransparentMaterial = true;
										}
										catch
										{
										}
									}
								}
							}   
						}
                    }
				}

			meshContainer.SetTextures(textures);
			meshContainer.SetTextureAlphaStates(alphaStates);
			meshContainer.MeshData = meshData;
			meshContainer.SkinInformation = skinInfo;            

			// generate another mesh if the current one is skin mesh
			// Note: skins meshes can be hard animated also
			MeshContainerDerived.CheckIfSkinInfoValid(meshContainer);

			if (character.skeletonObjectOnly)
			{
				meshContainer.MeshData = meshData;
			}
			else if (skinInfo == null) // if current mesh is a hard mesh
			{
				if (character.isInModifying == false && character.isImportingCharacter == false)
				{
					meshContainer.MeshData = meshData;
				}
			}                
			else // if current mesh is a skin mesh
			{
				// The mesh is only rebuilt for skinning in playback. Importing, modifying and
				// extracting animation keep the mesh as loaded.
				if (character.isImportingModel == false && character.isInModifying == false && character.isImportingCharacter == false && character.isForExtractingAnimation == false && meshContainer.IsSkinInfoValid)
					GenerateSkinnedMesh(meshContainer);

				// software skinning needs initialization of offset matrices
				if (Character.usingIndexedSkining == false)
				{
					// Software skinning reads the offset matrices from this array. The indexed
					// path fills the same array inside GenerateSkinnedIndexedMesh.
					int numberBones = meshContainer.SkinInformation.NumberBones;
					Matrix[] offsetMatrices = new Matrix[numberBones];
					for(int i= 0; i < numberBones; i++)
						offsetMatrices[i] = meshContainer.SkinInformation.GetBoneOffsetMatrix(i);

					meshContainer.SetOffsetMatrices(offsetMatrices);
				}
			}

			return meshContainer;        
		}

		// this is for skining an mesh first time (in modeling state)
		private void GenerateSkinnedMesh(MeshContainerDerived mesh)
		{
			// no gurantee it will work on graphics card (use old method) 
			if (Character.usingIndexedSkining)
			{
				try
				{
					GenerateSkinnedIndexedMesh(mesh, character.meshPaletteEntriesModifier);
				}
				catch (Exception e)
				{
					if (AbstractGraphicWindow.DebugingStatic)
						MessageBox.Show(e.ToString());
					// The original exception is shown only in debug mode. The caller always gets a
					// new plain Exception.
					throw new Exception();
				}
			}
			else
			{
				GenerateSkinnedNonIndexedMesh(mesh);
			}
		}

		private void GenerateSkinnedNonIndexedMesh(MeshContainerDerived mesh)
		{
			if (mesh.SkinInformation == null)
				throw new ArgumentException();

			int numberInfluences = 0;
			BoneCombination[] boneCombinations;

			MeshData meshData = mesh.MeshData;
			// The blended mesh replaces the loaded mesh in MeshData, and its bone combinations
			// drive drawing.
			meshData.Mesh = mesh.SkinInformation.ConvertToBlendedMesh(meshData.Mesh, MeshFlags.OptimizeVertexCache | MeshFlags.Managed, mesh.GetAdjacencyStream(), out numberInfluences, out boneCombinations);

			mesh.MeshData = meshData; 

			mesh.NumberInfluences = numberInfluences;
			mesh.SetBones(boneCombinations);
			// There is one attribute per bone combination, so NumberAttributes follows the
			// conversion, not the material count.
			mesh.NumberAttributes = boneCombinations.Length;			
		}

		// create skin mesh (from unskin mesh, for indexed skining)
		public static void GenerateSkinnedIndexedMesh(MeshContainerDerived mesh, float meshPaletteEntriesModifier)
		{
			if (mesh.SkinInformation == null)
				throw new ArgumentException();
			
			int numberBones = mesh.SkinInformation.NumberBones;
			Matrix[] offsetMatrices = new Matrix[numberBones];
			for (int i = 0; i < numberBones; i++)
				offsetMatrices[i] = mesh.SkinInformation.GetBoneOffsetMatrix(i);
			mesh.SetOffsetMatrices(offsetMatrices);

			MeshFlags flags= MeshFlags.OptimizeVertexCache;
			MeshData meshData = mesh.MeshData;
			int maxFaceInfluences;
			// The using block disposes the index buffer reference fetched from the mesh once the
			// face influences are counted.
			using (IndexBuffer ib = meshData.Mesh.IndexBuffer)
			{
				maxFaceInfluences = mesh.SkinInformation.GetMaxFaceInfluences(ib, meshData.Mesh.NumberFaces);
			}

			// no more than 12, if more than 12, the Skined Mesh will not work
			maxFaceInfluences = Math.Min(maxFaceInfluences, 12);

			// setup the device caps
			Device dev = meshData.Mesh.Device;
			// The value clamped to 12 just above is what is compared against the device caps here.
			Caps caps = dev.DeviceCaps;
			// When the device cannot address enough blend matrices for the worst face, the mesh is
			// set to null and nothing else is set. Callers must handle a null MeshData.Mesh after
			// this returns.
			if (caps.MaxVertexBlendMatrixIndex+1 < maxFaceInfluences) // if the graphics card's maximum blend matrices amount is less then need 
			{
				meshData.Mesh = null;
				mesh.MeshData = meshData;
				return;
			}

			// palette 
			// file the correct palette value we should use 
			int maxPaletteEntries = Character.GetMaxPaletteEntries(dev);
			// Half of the device's blend matrix index count is offered as the per-vertex limit. It
			// is then capped again by the palette size and the bone count.
			int maxVertexInfluences = (caps.MaxVertexBlendMatrixIndex+1) / 2;
			// Example: with maxFaceInfluences 12, paletteEntries 26 and a modifier of 0.5, the
			// palette size is (int)(12 + 14 * 0.5 + 0.5) = 19. A modifier of 0 keeps 12 and a
			// modifier of 1 gives 26. The + 0.5f rounds to nearest before truncation.
			int numBoneMatrices = mesh.SkinInformation.NumberBones;			

			// 12 entry palette guarantees that any triangle (4 independent influences per vertex of a tri list)
			// can be rendered
			int paletteEntries= System.Math.Min(maxPaletteEntries, System.Math.Min(maxVertexInfluences, numBoneMatrices));

			// usually need more for higher quality skinning
			// maxFaceInfluences default is 12				
			mesh.NumberPaletteEntries = (int)(maxFaceInfluences + (paletteEntries-maxFaceInfluences)*meshPaletteEntriesModifier + 0.5f);
			// In skinning mode the modifier is ignored and the largest allowed palette is used.
			if (mesh.isMeshInSkiningMode)
				mesh.NumberPaletteEntries = paletteEntries;

			// not exceed allowed palettes
			if (mesh.NumberPaletteEntries < maxFaceInfluences)
				mesh.NumberPaletteEntries = maxFaceInfluences;
			else if (mesh.NumberPaletteEntries > paletteEntries)				
				mesh.NumberPaletteEntries = paletteEntries;
            
			// Managed is added for both conversion paths, so the converted mesh uses the managed
			// pool.
			flags |= MeshFlags.Managed;
            
// convert mesh
			BoneCombination[] boneCombinations = null;
			int numberInfluences = 0;

			// get the adjacency stream
			int[] adjacency = mesh.GetAdjacency();

			int[] vertexRemap;
			// if mesh does not support SetAttributeTable
			try
			{
				GraphicsStream faceRemap = null;
				int[] remapVerticesIn;
				int[] remapBonesIn;

				// with vertexRemap and faceRemap, we now can easy to know which face, which vertex in the new mesh is from old mesh
				meshData.Mesh = mesh.SkinInformation.ConvertToIndexedBlendedMesh(
					meshData.Mesh, 
					flags, 
					adjacency, 
					mesh.NumberPaletteEntries, 
					out numberInfluences, 
					out boneCombinations, 
					out remapVerticesIn, 
					out remapBonesIn, 
					out faceRemap);

				// remember
				if (mesh.isMeshInSkiningMode)
					mesh.vertexRemap = (int[])faceRemap.Read(typeof(int), new int[] { meshData.Mesh.NumberVertices });
				if (faceRemap != null)
					faceRemap.Close();
			}
			catch
			{
				GraphicsStream finalVertexRemap;
				int[] finalFaceRemap;
				int[] adjacencyOut;

				// for mesh which is limited (actually does not support attrubite buffer)
				meshData.Mesh = ConvertToIndexedBlendedMesh(
					meshData.Mesh, 
					mesh.SkinInformation, 
					adjacency, 
					flags, 
					mesh.NumberPaletteEntries, 
					out numberInfluences, 
					out boneCombinations, 
					out vertexRemap);

				// The custom conversion orders vertices group by group. This pass then reorders
				// faces and vertices for the vertex cache, which changes the vertex order the
				// remap above has to follow.
				meshData.Mesh.OptimizeInPlace(
					MeshFlags.OptimizeVertexCache,
					adjacency,
					out adjacencyOut,
					out finalFaceRemap,
					out finalVertexRemap);

				// remember
				if (mesh.isMeshInSkiningMode)
				{
					int[] finalVertexRemapAsInt = (int[])finalVertexRemap.Read(typeof(int), new int[]{meshData.Mesh.NumberVertices});
					for (int i= 0; i < finalVertexRemapAsInt.Length; i++)
					{
						// finalVertexRemap maps each optimized vertex to its slot before
						// optimization, and vertexRemap maps that slot to an original vertex.
						// Chaining the two gives final vertex to original vertex. For example, if
						// final 0 came from slot 5 and slot 5 came from original 17, the entry
						// becomes 17.
						finalVertexRemapAsInt[i]= vertexRemap[finalVertexRemapAsInt[i]];
					}
					
					mesh.vertexRemap = finalVertexRemapAsInt;
				}

				if (finalVertexRemap != null)
					finalVertexRemap.Close();
			}

			mesh.SetBones(boneCombinations);
			mesh.NumberInfluences = numberInfluences;
			mesh.NumberAttributes = boneCombinations.Length;
			mesh.MeshData = meshData;
		}

		// get more vertext attributes which make this new mesh able to do indexed weighting
		private static Mesh ConvertToIndexedBlendedMesh(
			Mesh mesh, 
			SkinInformation skinInformation, 
			int[] adj, 
			MeshFlags flags, 
			int numberPaletteEntries, 
			out int numInfl, 
			out BoneCombination[] bones,
			out int[] vertexRemap)
		{
			numInfl = 0;
			bones = null;
			vertexRemap= null;

			// An empty mesh is refused here. Every later step assumes at least one vertex and one
			// face.
			if (mesh.NumberVertices == 0 || mesh.NumberFaces == 0)
				throw new Exception();

			// construct each (old) vertex's weighting influence relations
			SkinnedVertex[] skinVerts= new SkinnedVertex[mesh.NumberVertices];
			for (int i= 0; i < skinVerts.Length; i++)
				skinVerts[i]= new SkinnedVertex();  // initialize the vertices

			// each vertex belongs to one or more bones, when we have higher graphics card and more than 1 influence per vertex, 
			// that means one vertex can be affected by more than 1 bones which have different effect weight
			for (int i= 0; i < skinInformation.NumberBones; i++)
			{				
				BoneInfluences influence= skinInformation.GetBoneInfluence(i);
				int[] affectedVertices= influence.GetVertices();
				float[] affectedWeights= influence.GetWeights();
				for (int j= 0; j < affectedVertices.Length; j++)
				{
					// A bone listing the same vertex twice throws. Each vertex must hold a bone at
					// most once, which keeps its bones and weights lists the same length and in
					// step.
					if (skinVerts[affectedVertices[j]].bones.Contains(i)) throw new Exception(); // should not be in this branch
					skinVerts[affectedVertices[j]].bones.Add(i);  // bone which will have an infulence on the particluar vertex
					skinVerts[affectedVertices[j]].weights.Add(affectedWeights[j]); // the influence weighting value
				}
			}

			// find out dimension of the new mesh - the max amount of influences on a single vertex
			int maxInfluences = Int32.MinValue;
			foreach (SkinnedVertex skinVert in skinVerts)
				if (skinVert.bones.Count > maxInfluences) maxInfluences= skinVert.bones.Count;

			// With no bone influences at all this is 0, and BuildSkinnedMesh treats 0 like 1. More
			// than 4 makes BuildSkinnedMesh throw.
			numInfl= maxInfluences;

			// build new mesh
			VertexFormats origVertexFormat= mesh.VertexFormat;

			// mark the faceFlags, initialize it to be false
			bool[] faceFlags= new bool[mesh.NumberFaces];

			// get the attribute table of the original mesh
			AttributeRange[] attributeTable= mesh.GetAttributeTable();

			// if original mesh's vertex format is position and normal
			if ((VertexFormats.Position | VertexFormats.Normal) == mesh.VertexFormat)
			{
				// lock all vertices in the original mesh, and get its vertex position, normal and old bone indexes & possible weights
				CustomVertex.PositionNormal[] rawVertices = (CustomVertex.PositionNormal[])mesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionNormal), LockFlags.ReadOnly, mesh.NumberVertices);
				{
					for (int i= 0; i < rawVertices.Length; i++)
					{
						SkinnedVertex currVertex= skinVerts[i];
						currVertex.vPos= rawVertices[i].GetPosition(); // get each vertex's position
						currVertex.vNormal= rawVertices[i].GetNormal(); // get each vertex's normal
					}
				}
				mesh.VertexBuffer.Unlock();
			}
			else if ((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse) == mesh.VertexFormat)
			{
				CustomVertex.PositionNormalColored[] rawVertices = (CustomVertex.PositionNormalColored[])mesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionNormalColored), LockFlags.ReadOnly, mesh.NumberVertices);
				{
					for (int i= 0; i < rawVertices.Length; i++)
					{
						SkinnedVertex currVertex= skinVerts[i];
						currVertex.vPos= rawVertices[i].GetPosition(); // get each vertex's position
						currVertex.vNormal= rawVertices[i].GetNormal(); // get each vertex's normal
						currVertex.color= rawVertices[i].Color;
					}
				}
				mesh.VertexBuffer.Unlock();					
			}
			else if ((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1) == mesh.VertexFormat)
			{
				CustomVertex.PositionNormalTextured[] rawVertices = (CustomVertex.PositionNormalTextured[])mesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionNormalTextured), LockFlags.ReadOnly, mesh.NumberVertices);
				{
					// Only this format checks that the locked vertex count matches the skinned
					// vertex array. The other formats index skinVerts by the raw vertex index.
					if (rawVertices.Length == 0 || rawVertices.Length != skinVerts.Length)
						throw new Exception();

					for (int i= 0; i < rawVertices.Length; i++)
					{
						SkinnedVertex currVertex= skinVerts[i];
						currVertex.vPos= rawVertices[i].GetPosition(); // get each vertex's position
						currVertex.vNormal= rawVertices[i].GetNormal(); // get each vertex's normal						
						currVertex.u= rawVertices[i].Tu;
						currVertex.v= rawVertices[i].Tv;
					}
				}
				mesh.VertexBuffer.Unlock();					
			}
			else if (Character.PositionNormalColoredTextured.Format == mesh.VertexFormat)
			{
				Character.PositionNormalColoredTextured[] rawVertices = (Character.PositionNormalColoredTextured[])mesh.VertexBuffer.Lock(0, typeof(Character.PositionNormalColoredTextured), LockFlags.ReadOnly, mesh.NumberVertices);
				{
					for (int i= 0; i < rawVertices.Length; i++)
					{
						SkinnedVertex currVertex= skinVerts[i];
						currVertex.vPos= rawVertices[i].GetPosition(); // get each vertex's position
						currVertex.vNormal= rawVertices[i].GetNormal(); // get each vertex's normal						
						currVertex.u= rawVertices[i].tu;
						currVertex.v= rawVertices[i].tv;
						currVertex.color= rawVertices[i].color;
					}
				}
				mesh.VertexBuffer.Unlock();										
			}
			else
				throw new Exception();

			// lock the old mesh's face indices to get vertex indices that make up each face (triangle)
			ushort[] faceIndices = (ushort[])mesh.IndexBuffer.Lock(0, typeof(ushort), LockFlags.None, mesh.NumberFaces*3);
			// The index buffer is unlocked right away. Only the faceIndices array returned by Lock
			// is used afterwards.
			mesh.IndexBuffer.Unlock();

			// FaceGroups divided faces into smaller groups, each face has the same max number of blending bones
			ArrayList indexSkinGroups= new ArrayList();

			// divides up the model into other smaller meshes to get around the 4 influences per vertex restriction.
			// iterate thru all attribute groups
			foreach (AttributeRange currAttr in attributeTable)
			{
				for (int j = currAttr.FaceStart; j < currAttr.FaceStart + currAttr.FaceCount; j++)
				{
					// A face already taken by an earlier group is skipped. So every face in the
					// attribute table ends up in exactly one group.
					if (faceFlags[j])
						continue;

					IndexSkinGroup indexSkinGroup= new IndexSkinGroup(currAttr);						
					GrowIndexedBlendFaceGroup(j, currAttr, faceFlags, adj, faceIndices, skinVerts, indexSkinGroup, numberPaletteEntries);

                    indexSkinGroups.Add(indexSkinGroup);
				}
			}

			// Without an attribute table entry there are no groups, and the conversion cannot
			// build a mesh.
			if (indexSkinGroups.Count == 0)
				throw new Exception();

			// contain a list of all indices to the vertices in the original mesh that make up each attribute group
			ArrayList attributeGroupVertices= new ArrayList();

			// the compload triangle list
			ushort[] faceIndicesNew= new ushort[faceIndices.Length];
			int faceIndicesNewIndex= 0;

			// after this these will be the final top level attribute groups
			foreach (IndexSkinGroup indexSkinGroup in indexSkinGroups)
			{
				// faceStart counts faces, not indices, in faceIndicesNew. Groups are written there
				// one after another, so each group's faces are contiguous.
				indexSkinGroup.faceStart = faceIndicesNewIndex; // face from the faceIndicesNew face, which faces belong to this new attri group

				// resetting
				indexSkinGroup.vertexStart = attributeGroupVertices.Count; // vertex from the original mesh, which need to be cloned and contributed to the new mesh, also NEW attri group

				// foreach attribute group (index skin group) find the vertices
				Hashtable indexFromAttrToFinal= new Hashtable();

				// faces currently have been indexed by attribute group
				foreach (int j in indexSkinGroup.faces)
				{
					// rip out all the attribute group vertices and put them in a separate index buffer. Optimization
					for (int m = 0; m < 3; m++)
					{
						int attrGroupVertIndex= faceIndices[3*j+m];
						int index;

						// since the start vertex is a long int across groups, so we start building index at 0
						if (indexFromAttrToFinal[attrGroupVertIndex] == null)
						{
							// The new index is the running total over all groups. The 16-bit index
							// buffer therefore has to cover the whole new mesh.
							index= attributeGroupVertices.Count;
							attributeGroupVertices.Add(attrGroupVertIndex);

							// count up how many unique vertices we will have in the new mesh
							indexFromAttrToFinal[attrGroupVertIndex]= index;

							// More than 65536 distinct vertices cannot be addressed by the ushort
							// indices, so the conversion stops here.
							if (index > UInt16.MaxValue)
							{
								MessageBox.Show("Mesh is too big");

								throw new Exception();
							}
						}
						else
							index= (int)indexFromAttrToFinal[attrGroupVertIndex];

						// also, doing remap on the faces, so using new indexed, points to new vertices of new mesh
						faceIndicesNew[faceIndicesNewIndex*3 + m] = (ushort)index;
					}
					faceIndicesNewIndex++;
				}

				// A group's vertices fill attributeGroupVertices from vertexStart for vertexCount
				// entries, in the order they were first met.
				indexSkinGroup.vertexCount = indexFromAttrToFinal.Keys.Count;
			}
			
			// all vertices which comprised the whole set of FaceGroups
			vertexRemap= new int[attributeGroupVertices.Count];

			// vertexRemap[i] is the original vertex that new vertex i copies. It is handed back to
			// the caller, which chains it with the optimizer's remap.
			for (int i= 0; i < vertexRemap.Length; i++)
				vertexRemap[i]= (int)attributeGroupVertices[i];
		
			attributeGroupVertices.Clear();

			// dynamic array for new mesh
			ArrayList newSkinnedVertices= new ArrayList();

			AttributeRange[] attributeTableNew = new AttributeRange[indexSkinGroups.Count];
			bones= new BoneCombination[indexSkinGroups.Count];

			// for each attribute group
			for (int i= 0; i < indexSkinGroups.Count; i++)
			{
				IndexSkinGroup indexSkinGroup = (IndexSkinGroup)indexSkinGroups[i];

				attributeTableNew[i].AttribId = i;
				attributeTableNew[i].FaceStart = indexSkinGroup.faceStart;
				attributeTableNew[i].FaceCount = indexSkinGroup.faces.Count;
				// The vertex range in the new attribute table is left at zero. Only the face
				// ranges are filled in here.
				attributeTableNew[i].VertexStart = 0;
				attributeTableNew[i].VertexCount = 0;
				bones[i].FaceStart = indexSkinGroup.faceStart;
				bones[i].FaceCount = indexSkinGroup.faces.Count;
				// AttribId keeps the material of the source attribute range, while the new
				// attribute table uses the group index.
				bones[i].AttribId = indexSkinGroup.attributeRange.AttribId;
				// BoneId always holds numberPaletteEntries slots. Slots past the group's bones are
				// filled with -1.
				bones[i].BoneId = new int[numberPaletteEntries];

				// initialize bone id
				for (int j = 0; j < bones[i].BoneId.Length; j++)
				{
					if (j < indexSkinGroup.bones.Count)
						bones[i].BoneId[j] = (int)indexSkinGroup.bones[j];
					else
						bones[i].BoneId[j] = -1;
				}
				
				// map out vertices and the indices to the new mesh
				// all the ATTRIBUTE group vertices are added again to a new position in this list
				for (int j = indexSkinGroup.vertexStart; j < indexSkinGroup.vertexStart + indexSkinGroup.vertexCount; j++)
				{
					int index = vertexRemap[j];
					SkinnedVertex skinVert = (SkinnedVertex)skinVerts[index];
					SkinnedVertex newVert = new SkinnedVertex();
					// The weights list is shared with the source vertex, not copied. Weights stay
					// in the same order as the source vertex's bones, which is also the order of
					// bonePaletteIndices built below.
					newVert.weights= skinVert.weights;
					newVert.vPos= skinVert.vPos;
					newVert.vNormal= skinVert.vNormal;
					newVert.color= skinVert.color;
					newVert.u= skinVert.u;
					newVert.v= skinVert.v;

					foreach (int originalBoneIndex in skinVert.bones)
					{
						int k = -1;
						for (int m = 0; m < indexSkinGroup.bones.Count; m++)
						{
							if (originalBoneIndex == (int)indexSkinGroup.bones[m])
							{
								k = m;
								break;
							}
						}
							
						// This cannot happen if the group holds every bone of its vertices. If it
						// does happen, the conversion stops instead of writing a wrong palette
						// slot.
						if (k == -1)
							throw new Exception();

						// The value stored is the position of the bone in this group's palette,
						// not the bone number in the skin information.
						newVert.bonePaletteIndices.Add(k);
					}

					newSkinnedVertices.Add(newVert);
				}
			}
			
			// new mesh             
			Mesh newMesh = BuildSkinnedMesh(newSkinnedVertices, maxInfluences, origVertexFormat, mesh.Device, mesh.Options.Value, faceIndicesNew);
			
			// remap the new attribut table according to the num of pointers each face have
			int[] attrRemap = newMesh.LockAttributeBuffer(0);
			// Each face gets the index of the group whose face range contains it. This matches the
			// AttribId values in attributeTableNew.
			for (int i= 0; i < attrRemap.Length; i++)
				for (int j= 0; j < attributeTableNew.Length; j++)
					if (i >= attributeTableNew[j].FaceStart && i < attributeTableNew[j].FaceStart + attributeTableNew[j].FaceCount)
						attrRemap[i]= j;

			newMesh.UnlockAttributeBuffer(attrRemap);

// INDEX BUFFERS CONTAIN ORDERED SETS OF INDEXES INTO THE VERTEX BUFFER THAT DEFINE THE SURFACES OF INDIVIDUAL POLYGONS
			// done - get it out
			mesh.Dispose();

			// let the current issue to be called each time when draw and update the bone
			newMesh.SetAttributeTable(attributeTableNew);

			return newMesh;
		}

		// this class store all faces which share at most same number of palette entries (bone matrices in graphics card, currently up to 12)
		class IndexSkinGroup
		{
			/// <summary>
			/// A group holds connected faces from one attribute range. Its bone list is the
			/// palette: a bone's position in it is the index written into the vertices.
			/// </summary>
			public AttributeRange attributeRange; // store like face cout, face pointer
			public int faceStart;
			public int vertexStart;
			public int vertexCount;
			public ArrayList faces = new ArrayList();
			public ArrayList bones = new ArrayList();

			public IndexSkinGroup(AttributeRange attributeRange)
			{
				this.attributeRange = attributeRange;
			}
		}

		// this class keeps all bone influencial relations for a specific vertex
		class SkinnedVertex 
		{
			/// <summary>
			/// One entry per original vertex. The bones and weights lists have the same length and
			/// order.
			/// </summary>
			public Vector3 vPos;
			public Vector3 vNormal;
			public int color;
			public float u, v;
			public ArrayList bones = new ArrayList();	// list of Ints
			public ArrayList bonePaletteIndices = new ArrayList(); // list of Ints
			public ArrayList weights = new ArrayList(); // list of Floats
		}        

		#region Skined-Mesh Difinition

		// skined face group descriptions, because almost face in triangle-list shape mesh, 
		// if the mesh have been skined, the mean value of how much bones need to be involved in only 4, the others (group that have more than 4 bones) are not be able to be render. 
		// function below will grow up groups, faces in each group only involve up to 4 bones (most cards)
		private static void GrowIndexedBlendFaceGroup(
			int face, 
			AttributeRange attributeRange, 
			bool[] faceFlags, 
			int[] adj, 
			ushort[] faceIndices, 
			SkinnedVertex[] skinVerts, 
			IndexSkinGroup indexSkinGroup,
			int numberPaletteEntries)
		{
			// The seed face is always added, whatever its bone count. Only neighbours pass the
			// palette check below.
			indexSkinGroup.faces.Add(face);

			// 3 vertex of the face (triangle)
			for (int i= 0; i < 3; i++)
			{
				// which vertex is to be examined, probably many more will be added into in a loop
				int vertIndex= (int)faceIndices[3*face+i];

				// only grab the skinning weight relation at very first
				SkinnedVertex vert= (SkinnedVertex)skinVerts[vertIndex];

				// for each vertexindex (has 2 or 4 influence bones, while max is 4, ortherwise will be trimed to 4)
				foreach (int vertInfluence in vert.bones)
				{
					// Every bone of every vertex of an accepted face goes into the group.
					// ConvertToIndexedBlendedMesh relies on this when it maps each vertex bone to
					// a palette slot.
					if (!indexSkinGroup.bones.Contains(vertInfluence))
						indexSkinGroup.bones.Add(vertInfluence);
				}
			}

			// The flag is set before recursing. A face reached again through another neighbour is
			// then skipped, not added twice.
			faceFlags[face]= true;

			// grow outward, check 3 adjacent faces first
			for (int i= 0; i < 3; i++)
			{
				int adjIndex= adj[3*face+i];

				// if we haven't examined it
				if (!(adjIndex >= attributeRange.FaceStart && adjIndex < attributeRange.FaceStart+attributeRange.FaceCount) || faceFlags[adjIndex])
					continue;

				// try to grow the current set, faceInfluences is the max influences bones amount that the availabe group have
				bool grow= true;
				ArrayList newBones= new ArrayList();
				for (int j= 0; j < 3; j++)
				{
					int vertIndex= (int)faceIndices[3*adjIndex+j];
					SkinnedVertex vert= (SkinnedVertex)skinVerts[vertIndex];							
					foreach (int vertInfluence in vert.bones)
					{
						// GROUP is MAX 12 bones (who ever have 2 or more which may make having 24 or so bones in a group), 
						// if new bone is not recorded and group record has already exceed paletteentries, stop grow, otherwise keep grwong
						if (!indexSkinGroup.bones.Contains(vertInfluence) && !newBones.Contains(vertInfluence))
						{
							newBones.Add(vertInfluence);
							if (indexSkinGroup.bones.Count + newBones.Count > numberPaletteEntries)
							{
								grow= false;
								break;
							}
						}
					}

					if (!grow)
						break;
				}

				if (grow)
				{
					// Growth is depth first and recursive. The call depth can reach the number of
					// faces in one attribute range.
					GrowIndexedBlendFaceGroup(adjIndex, attributeRange, faceFlags, adj, faceIndices, skinVerts, indexSkinGroup, numberPaletteEntries);
				}
			}
		}

		private static Microsoft.DirectX.Direct3D.Mesh BuildSkinnedMesh(
			ArrayList skinVerts, 
			int maxNumInfluencesPerVertex, 
			VertexFormats originalVertexFormat, 
			Device device,
			Microsoft.DirectX.Direct3D.MeshFlags meshFlags, 
			ushort[] faceIndicesNew)
		{
			Microsoft.DirectX.Direct3D.Mesh newMesh= null;

			// the skinVerts has orginal vertex buffer (with position, normal, colors, etc data in it)
			// here use special vertex buffer which is allowed to be converted to indexed vertex blending (more details)
			if (maxNumInfluencesPerVertex == 0 || maxNumInfluencesPerVertex == 1)
			{
				if ((VertexFormats.Position | VertexFormats.Normal) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB1N.Format, device);

					Vertex_PB1N[] tempStream = new Vertex_PB1N[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;

						// Palette indices are written as bytes. This holds as long as the palette
						// has at most 256 entries.
						if (skinVert.bonePaletteIndices.Count > 0) tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB1NC.Format, device);

					Vertex_PB1NC[] tempStream = new Vertex_PB1NC[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;

						if (skinVert.bonePaletteIndices.Count > 0) tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB1NT.Format, device);

					Vertex_PB1NT[] tempStream = new Vertex_PB1NT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;

						if (skinVert.bonePaletteIndices.Count > 0) tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if(Character.PositionNormalColoredTextured.Format == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB1NCT.Format, device);

					Vertex_PB1NCT[] tempStream = new Vertex_PB1NCT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;

						if (skinVert.bonePaletteIndices.Count > 0) tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else
					throw new Exception();
			}
			else if (maxNumInfluencesPerVertex == 2)
			{
				if((VertexFormats.Position | VertexFormats.Normal) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB2N.Format, device);

					Vertex_PB2N[] tempStream = new Vertex_PB2N[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						// The vertex formats hold one weight fewer than indices. The last weight
						// is implied as one minus the stored ones, so only weights[0] is written
						// here.
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB2NC.Format, device);

					Vertex_PB2NC[] tempStream = new Vertex_PB2NC[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB2NT.Format, device);

					Vertex_PB2NT[] tempStream = new Vertex_PB2NT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if(Character.PositionNormalColoredTextured.Format == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB2NCT.Format, device);

					Vertex_PB2NCT[] tempStream = new Vertex_PB2NCT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else
					throw new Exception();
			}
			else if (maxNumInfluencesPerVertex == 3)
			{
				if ((VertexFormats.Position | VertexFormats.Normal) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB3N.Format, device);

					Vertex_PB3N[] tempStream = new Vertex_PB3N[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB3NC.Format, device);

					Vertex_PB3NC[] tempStream = new Vertex_PB3NC[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if ((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB3NT.Format, device);

					Vertex_PB3NT[] tempStream = new Vertex_PB3NT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;

						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if(Character.PositionNormalColoredTextured.Format == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB3NCT.Format, device);

					Vertex_PB3NCT[] tempStream = new Vertex_PB3NCT[skinVerts.Count];

					for(int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}

						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else
					throw new Exception();
			}
			else if (maxNumInfluencesPerVertex == 4)
			{
				if ((VertexFormats.Position | VertexFormats.Normal) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB4N.Format, device);

					Vertex_PB4N[] tempStream = new Vertex_PB4N[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}
						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
						{
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
							tempStream[i].blend3 = (float)skinVert.weights[2];
						}

						// For the fourth influence only the index is written. Its weight is the
						// remainder left after the three stored weights.
						if (skinVert.bonePaletteIndices.Count > 3)
							tempStream[i].index4 = (byte)(int)skinVert.bonePaletteIndices[3];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if ((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB4NC.Format, device);

					Vertex_PB4NC[] tempStream = new Vertex_PB4NC[skinVerts.Count];

					for(int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}
						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
						{
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
							tempStream[i].blend3 = (float)skinVert.weights[2];
						}

						if (skinVert.bonePaletteIndices.Count > 3)
							tempStream[i].index4 = (byte)(int)skinVert.bonePaletteIndices[3];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if((VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1) == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB4NT.Format, device);

					Vertex_PB4NT[] tempStream = new Vertex_PB4NT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}
						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
						{
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
							tempStream[i].blend3 = (float)skinVert.weights[2];
						}

						if (skinVert.bonePaletteIndices.Count > 3)
							tempStream[i].index4 = (byte)(int)skinVert.bonePaletteIndices[3];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else if(Character.PositionNormalColoredTextured.Format == originalVertexFormat)
				{
					newMesh = new Microsoft.DirectX.Direct3D.Mesh(faceIndicesNew.Length/3, skinVerts.Count, meshFlags, Vertex_PB4NCT.Format, device);

					Vertex_PB4NCT[] tempStream = new Vertex_PB4NCT[skinVerts.Count];

					for (int i = 0; i < tempStream.Length; i++)
					{
						SkinnedVertex skinVert = (SkinnedVertex)skinVerts[i];
						tempStream[i].pos = skinVert.vPos;
						tempStream[i].normal = skinVert.vNormal;
						tempStream[i].color = skinVert.color;
						tempStream[i].tu = skinVert.u;
						tempStream[i].tv = skinVert.v;
						if (skinVert.bonePaletteIndices.Count > 0)
						{
							tempStream[i].index1 = (byte)(int)skinVert.bonePaletteIndices[0];
							tempStream[i].blend1 = (float)skinVert.weights[0];
						}
						if (skinVert.bonePaletteIndices.Count > 1)
						{
							tempStream[i].index2 = (byte)(int)skinVert.bonePaletteIndices[1];
							tempStream[i].blend2 = (float)skinVert.weights[1];
						}

						if (skinVert.bonePaletteIndices.Count > 2)
						{
							tempStream[i].index3 = (byte)(int)skinVert.bonePaletteIndices[2];
							tempStream[i].blend3 = (float)skinVert.weights[2];
						}

						if (skinVert.bonePaletteIndices.Count > 3)
							tempStream[i].index4 = (byte)(int)skinVert.bonePaletteIndices[3];
					}
					newMesh.SetVertexBufferData(tempStream, 0);
				}
				else
					throw new Exception();
			}
			else
			{
				// More than four influences per vertex has no vertex format here, so the
				// conversion fails.
				throw new Exception();
			}

			// set index buffer for the new mesh
			newMesh.SetIndexBufferData(faceIndicesNew, 0);
			return newMesh;
		}
	
		#endregion
	}     
}
