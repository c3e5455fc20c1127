/*
 * Imports OBJ-parsed geometry into a character component and exports a character holder to a
 * binary .3DS file. For import, one OBJ object is turned into a component, which is then given
 * per-face materials, per-vertex UV and normal groups, smoothing flags and polygon groups, and
 * finally has its orphan vertices and duplicate material names cleaned up. For export, the
 * holder's components and names are first normalised, then the model is turned into right-handed
 * space and flattened into Mesh_3ds structures. These are written as nested chunks, each headed by
 * a 2-byte id and a 4-byte length that is back-patched once its body is written. Texture files are
 * copied next to the output file under their shortened names.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace LanlaNor.AnimationDesign
{
	//Responsible to convert the common .3ASE files and .3DS(MAX) file into CCS applicable ManagedAnimation objects also 
	//the CCS application formatted managedAnnimations into .OBJ or .3DS(MAX) file  
	public partial class ModelFormatConverter
	{
		//friend members of the BaseCharacterHolder
		private void BuildComponentFromOBJ(BaseCharacterHolder characterHolder, FrameDerived frame, Object_OBJ object_OBJ)
		{
			//create our mesh
			frame.MeshContainer = BaseCharacterHolder.CreateNewMeshContainer(false, graphicWindow);

			// The component is added to the holder before its geometry is built. It holds
			// back-references to both holder and frame, which later steps such as BuildMesh_3ds
			// read through component.characterHolder.
			BaseComponent component = new  BaseComponent();//have the outer characterHolder configure itself
			characterHolder.components.Add(component);
		
			component.characterHolder = characterHolder;
			component.frame = frame;
			component.Name = object_OBJ.objectName;
			// wVertexIndices holds, for each OBJ point, the list of component.vertices positions
			// built from it. wFaceIndices maps each OBJ face to its position in component.polys,
			// and a negative value means no polygon was created for that face.
			ArrayList[] wVertexIndices;
			int[] wFaceIndices;
			BaseComponent.ConstructComponentGeometryContent_OBJ(component,
				object_OBJ.vPoints, null, object_OBJ.arFaceIndices,
				out wVertexIndices, out wFaceIndices);
			
			if(component.vertices.Count>0)
			{
				//add materials to the polys
				for(int i=0; i<object_OBJ.arFaceIndices.Count; i++)
				{
					// Faces that produced no polygon are skipped here and in every later per-face
					// loop, so faceMaterials, faceSmoothGroups and arPolyGroups stay aligned with
					// arFaceIndices by OBJ face number.
					int wFaceIndex = wFaceIndices[i];
					if(wFaceIndex>=0)
					{
						BasePolygon wPoly = (BasePolygon)component.polys[wFaceIndex];
						wPoly.skinMaterial = (SkinMaterial)object_OBJ.faceMaterials[i];
					}
				}
			}
			if(component.vertices.Count>0 && component.polys.Count>0)
			{
				if(object_OBJ.vNormals!=null || object_OBJ.vTexturePoints!=null)
				{
					// The table maps each component vertex to a scratch VertexInfo_OBJ, which
					// collects the distinct UV and normal indices used by the faces around it
					// before the vertex's real groups are replaced.
					Hashtable vertex_vertexInfo = new Hashtable();
					foreach(BaseVertex vertex in component.vertices)
					{
						vertex_vertexInfo.Add(vertex, new VertexInfo_OBJ(vertex));
					}
					//establish groups (1 per uv,normal); instead of collecting data from vertices, we collect it
					//from polys, with every poly-vertex checked against its smoothingUVW vs smoothingNormal
					//input (face) and cataloge the results
					for(int i=0; i<object_OBJ.arFaceIndices.Count; i++)
					{
						int wPolyCatalogPosition = wFaceIndices[i];
						if(wPolyCatalogPosition>=0)
						{
							BasePolygon wPoly = (BasePolygon)component.polys[wPolyCatalogPosition];
							int[] polyVertexIndices = (int[])object_OBJ.arFaceIndices[i];
							int[] polyVertexUVWs = (int[])object_OBJ.arFaceUVWs[i];
							int[] polyVertexNormals = (int[])object_OBJ.arFaceNormals[i];
							for(int j=0; j<polyVertexIndices.Length; j++)
							{
								int wCatalogPosition = polyVertexIndices[j];
								BaseVertex wVertex = (BaseVertex)component.vertices[wCatalogPosition];
								// polyVertexIndices are used directly as component.vertices
								// positions here. This relies on the geometry builder keeping OBJ
								// point order for the first copy of each point.
								VertexInfo_OBJ wVertexInfo = (VertexInfo_OBJ)vertex_vertexInfo[wVertex];
								//uv/group assessment
								if(polyVertexUVWs!=null && object_OBJ.vTexturePoints!=null)
								{
									int wUVIndex = polyVertexUVWs[j];
									AttachingGroup_OBJ wAttachingGroup = null;
									// One attaching group is kept per distinct UV index at this
									// vertex. For example, if three faces meet a vertex with UV
									// indices 5, 5 and 7, the result is two groups: index 5 with
									// two polys and index 7 with one.
									foreach(AttachingGroup_OBJ wAttachingGroup_test in wVertexInfo.attachingGroups)
									{
										if(wAttachingGroup_test.textureUVIndex==wUVIndex)
										{
											wAttachingGroup = wAttachingGroup_test;
											break;
										}
									}
									if(wAttachingGroup==null)
									{
										wAttachingGroup = new AttachingGroup_OBJ();
										wAttachingGroup.textureUVIndex = wUVIndex;
										wVertexInfo.attachingGroups.Add(wAttachingGroup);
									}
									wAttachingGroup.polys.Add(wPoly);
								}
								//normal/group assessment
								if(polyVertexNormals!=null && object_OBJ.vNormals!=null)
								{
									int wNormalIndex = polyVertexNormals[j];
									SmoothGroup_OBJ wSmoothGroup = null;
									// The normal indices are grouped in the same way, so faces
									// that share a normal index at a vertex end up in one smooth
									// group and are shaded together.
									foreach(SmoothGroup_OBJ wSmoothGroup_test in wVertexInfo.smoothGroups)
									{
										if(wSmoothGroup_test.normalIndex==wNormalIndex)
										{
											wSmoothGroup = wSmoothGroup_test;
											break;
										}
									}
									if(wSmoothGroup==null)
									{
										wSmoothGroup = new SmoothGroup_OBJ();
										wSmoothGroup.normalIndex = wNormalIndex;
										wVertexInfo.smoothGroups.Add(wSmoothGroup);
									}
									wSmoothGroup.polys.Add(wPoly);
								}
							}
						}
					}
				
					//run (reset) groups in the vertices
					foreach(BaseVertex wVertex in component.vertices)
					{
						VertexInfo_OBJ wVertexInfo = (VertexInfo_OBJ)vertex_vertexInfo[wVertex];
						if(wVertexInfo.attachingGroups.Count>0) //<<UV>>
						{
							// The groups built by geometry construction are cleared and replaced
							// only when the OBJ data supplied UVs or normals for this vertex. A
							// vertex with neither keeps its existing groups.
							BaseVertex.ClearAttachingGroups(wVertex);
							ArrayList wAttachingGroups = new ArrayList();
							foreach(AttachingGroup_OBJ wAttachingGroup_OBJ in wVertexInfo.attachingGroups)
							{
								Vector3 wUVPoint = object_OBJ.vTexturePoints[wAttachingGroup_OBJ.textureUVIndex];
								VertexAttachingGroup wAttachingGroup = new VertexAttachingGroup();
								wAttachingGroup.polys = BasePolygon.Convert(wAttachingGroup_OBJ.polys);
								wAttachingGroup.u = wUVPoint.X;
								wAttachingGroup.v = wUVPoint.Y;
								wAttachingGroups.Add(wAttachingGroup);
							}
							BaseVertex.AddAttachingGroups(wVertex, wAttachingGroups);
						}
						if(wVertexInfo.smoothGroups.Count>0) //<<NORMAL>>
						{
							BaseVertex.ClearSmoothGroups(wVertex);
							ArrayList wSmoothGroups = new ArrayList();
							foreach(SmoothGroup_OBJ wSmoothGroup_OBJ in wVertexInfo.smoothGroups)
							{
								Vector3 wNormal = object_OBJ.vNormals[wSmoothGroup_OBJ.normalIndex];
								VertexSmoothGroup wSmoothGroup = new VertexSmoothGroup();
								wSmoothGroup.polys = BasePolygon.Convert(wSmoothGroup_OBJ.polys);
								wSmoothGroup.normal = wNormal;
								wSmoothGroups.Add(wSmoothGroup);
								// Setting normalsModified marks the normals as coming from the
								// file. This suppresses the automatic smoothing pass further down.
								component.normalsModified = true;
							}
							BaseVertex.AddSmoothGroups(wVertex, wSmoothGroups);
						}
						BaseVertex.AssignAttachingSmoothGroup(wVertex); //<<SMOOTH>>
					}
					if(object_OBJ.vNormals!=null)
					{
						// In faceFormats 0 and 2, when the normal count equals the point count,
						// the normals are treated as per-point. Each vertex made from point i then
						// gets normal i on its first smooth group, overwriting the per-face result
						// above. This requires every such vertex to have at least one smooth
						// group.
						if(object_OBJ.faceFormat==0 || object_OBJ.faceFormat==2)
						{
							if(object_OBJ.vNormals.Length==object_OBJ.vPoints.Length)
							{
								for(int i=0; i<object_OBJ.vPoints.Length; i++)
								{
									ArrayList wVertexindices = wVertexIndices[i];
									foreach(int wCatalogPosition in wVertexindices)
									{
										BaseVertex wVertex = (BaseVertex)component.vertices[wCatalogPosition];
										VertexSmoothGroup wSmoothGroup = wVertex.smoothGroups[0];
										wSmoothGroup.normal = object_OBJ.vNormals[i];
										component.normalsModified = true;
									}
								}
							}
						}
					}
					if(object_OBJ.vTexturePoints!=null)
					{
						// The same per-point override applies to UVs in faceFormats 0 and 1, and
						// it writes into the first attaching group of each vertex.
						if(object_OBJ.faceFormat==0 || object_OBJ.faceFormat==1)
						{
							if(object_OBJ.vTexturePoints.Length==object_OBJ.vPoints.Length)
							{
								for(int i=0; i<object_OBJ.vPoints.Length; i++)
								{
									ArrayList wVertexindices = wVertexIndices[i];
									foreach(int wCatalogPosition in wVertexindices)
									{
										BaseVertex wVertex = (BaseVertex)component.vertices[wCatalogPosition];
										VertexAttachingGroup wAttachingGroup = wVertex.attachingGroups[0];
										wAttachingGroup.u = object_OBJ.vTexturePoints[i].X;
										wAttachingGroup.v = object_OBJ.vTexturePoints[i].Y;
									}
								}
							}
						}
					}
				}
			}
			//now that smoothGroups are built
			//assign group int values to the polys
			for(int i=0; i<object_OBJ.arFaceIndices.Count; i++)
			{
				int wPolyCatalogPosition = wFaceIndices[i];
				if(wPolyCatalogPosition>=0)
				{
					BasePolygon wPoly = (BasePolygon)component.polys[wPolyCatalogPosition];
					// smoothFlags receives the OBJ smoothing-group value for the face. It is
					// stored even when explicit normals were applied, so the export can write it
					// out as the face's smoothing value.
					wPoly.smoothFlags = (int)object_OBJ.faceSmoothGroups[i];
				}
			}
			
			// assign orphan polys/vertices to premo smoothing groups
            if (!component.normalsModified)
            {
                // When the file gave no usable normals, smoothing is rebuilt for each vertex from
                // all the polygons reached through its edges. Vertices with no edges belong to no
                // polygon and are skipped.
                foreach (BaseVertex wVertex in component.vertices)
                {
                    if (wVertex.edges.Length > 0)
                    {
                                BaseVertex.AssignSmoothGroupNew(
                                    wVertex,
                                    BaseVertex.GetAllPolysFromEdges(wVertex));
                         
                    }
                }
            }

			
			//polygroups
			for(int i=0; i<object_OBJ.arFaceIndices.Count; i++)
			{
				int wPolyCatalogPosition = wFaceIndices[i];
				if(wPolyCatalogPosition>=0)
				{
					BasePolygon wPoly = (BasePolygon)component.polys[wPolyCatalogPosition];
					ArrayList wPolyGroups = (ArrayList)object_OBJ.arPolyGroups[i];
					if(wPolyGroups!=null && wPolyGroups.Count>0)
					{
						// Each face with polygon groups gets a new holder containing the same
						// PolygonGroup objects, so polygons from one OBJ group share those
						// instances.
						wPoly.polygonGroupHolder = new PolygonGroupHolder();
						foreach(PolygonGroup wPolyGroup in wPolyGroups)
						{
							wPoly.polygonGroupHolder.polyGroups.Add(wPolyGroup);
						}
					}
				}
			}
			//clean up extranueous things

			ArrayList wOrphanedVertices = new ArrayList();
			// Vertices without edges are collected first and removed afterwards, because removing
			// from component.vertices while enumerating it would make the enumerator throw.
			foreach(BaseVertex wVertex in component.vertices)
			{
				if(wVertex.edges.Length==0)
				{
					wOrphanedVertices.Add(wVertex);
				}
			}
			foreach(BaseVertex wVertex in wOrphanedVertices)
			{
				component.vertices.Remove(wVertex);
			}
			if(component.vertices.Count==0)
			{
				// A component left with no vertices after cleanup is rejected here rather than
				// being kept as an empty mesh.
				throw new System.Exception();
			}
			//preserved materials (no longer avail)
			if(object_OBJ.skinMaterialsInPending.Count>0)
			{
				ArrayList wRemovers = new ArrayList();
				// Pending materials are matched to loaded ones by case-insensitive name. For each
				// match, every polygon that points to the pending instance is re-pointed to the
				// loaded instance. Pending materials with no match are appended to skinMaterials,
				// so they are still available.
				foreach(SkinMaterial wPendingSkinMaterial in object_OBJ.skinMaterialsInPending)
				{
					foreach(SkinMaterial wSkinMaterial in object_OBJ.skinMaterials)
					{
						if(string.Compare(wSkinMaterial.name, wPendingSkinMaterial.name, true)==0)
						{
							wRemovers.Add(wPendingSkinMaterial);
							foreach(BasePolygon wPoly in component.polys)
							{
								if(object.ReferenceEquals(wPoly.skinMaterial, wPendingSkinMaterial))
								{
									wPoly.skinMaterial = wSkinMaterial;
								}
							}
							break;
						}				
					}
				}
				foreach(object wRemover in wRemovers)
				{
					object_OBJ.skinMaterialsInPending.Remove(wRemover);
				}
				foreach(object wSkinMaterial in object_OBJ.skinMaterialsInPending)
				{
					object_OBJ.skinMaterials.Add(wSkinMaterial);
				}
			}
			// The holder shares the OBJ object's material list instance rather than a copy, so the
			// renaming below also changes object_OBJ.skinMaterials.
			characterHolder.skinMaterials = object_OBJ.skinMaterials;
			foreach(SkinMaterial wSkinMaterial in characterHolder.skinMaterials) //make name unique
			{
				ArrayList wUnavailableNames = new ArrayList();
				foreach(SkinMaterial wSkin in characterHolder.skinMaterials)
				{
					if(!object.ReferenceEquals(wSkin, wSkinMaterial) )
					{
						wUnavailableNames.Add(wSkin.name);
					}
				}
				// Each material is compared against the current names of all the others in turn.
				// Renames done earlier in the loop are therefore already taken into account when
				// later names are checked.
				wSkinMaterial.name = My3DUtil.GetUniqueName(wUnavailableNames, wSkinMaterial.name);
			}
		}






		//exporting

		//exports selected model to 3DS
		public void ExportTo3ds(Form activatingForm, int characterID, string characterName, bool exportTexture)
		{
			BaseCharacterHolder characterHolder;//not nec. the object
			string exportNameKey;
			bool fileOKFlag, errorFlag;
			// CreateExportingData resolves the holder to export and the target path. errorFlag
			// ends the export silently. Any other outcome that gives no holder, or a file that is
			// not OK, reaches the throw below.
			CreateExportingData(graphicWindow, true, activatingForm, characterID, characterName, ".3ds", 
				exportTexture, out characterHolder, out exportNameKey, out fileOKFlag, out errorFlag);
			if(errorFlag)
			{
				return;
			}
			if(characterHolder!=null)
			{
				if(fileOKFlag)
				{
					ExportTo3ds(characterHolder, exportNameKey, exportTexture);
					return;
				}
			}
			throw new System.Exception();
		}

        private void ExportTo3ds(BaseCharacterHolder characterHolder, string fileName, bool exportTexture)
		{
			// remove dummy frame if it is top in hierarchy
			foreach(BaseComponent wComponent in characterHolder.components)
			{
				// Only the first top-level component is examined. It is dropped when it has no
				// polygons, and the break is needed both to stop the search and because the list
				// was just changed during enumeration.
				if(wComponent.frame.parentFrame==null)
				{
					if(wComponent.polys.Count==0)//is dummy
					{
						characterHolder.components.Remove(wComponent);
					}
					break;
				}
			}
			// find frames without components
			foreach(FrameDerived wFrameDerived in characterHolder.CharacterObject.allFrames)
			{
				// generalFlag is used as a scratch mark. All frames are set first, and then frames
				// owning a component are cleared, so frames still marked have no component.
				wFrameDerived.generalFlag = true;
			}
			foreach(BaseComponent wComponent in characterHolder.components)
			{
				wComponent.frame.generalFlag = false;
			}
			foreach(FrameDerived wFrameDerived in characterHolder.CharacterObject.allFrames)
			{
				// Every non-root frame without a component gets an empty component, so it still
				// produces a mesh entry and takes part in the exported hierarchy.
				if(wFrameDerived.generalFlag && wFrameDerived.parentFrame!=null)
				{
					//put wTrailingComponent into hierarchy with using lot's of code in same function
					BaseComponent wNewComponent = new BaseComponent();
					wNewComponent.frame = wFrameDerived;
					wNewComponent.characterHolder = characterHolder;
					characterHolder.components.Add(wNewComponent);
				}
			}
			// assemble names
			ArrayList wAllNames1 = new ArrayList();
			// Mesh components use their own Name and frame-only components use their frame's Name.
			// The list is built in component order so that index i below refers back to the same
			// component.
			foreach(BaseComponent wComponent in characterHolder.components)
			{
				if(wComponent.frame.MeshContainer!=null)
				{
					wAllNames1.Add(wComponent.Name);
				}
				else
				{
					wAllNames1.Add(wComponent.frame.Name);
				}
			}
			// assemble shortened names
			ArrayList wAllShortenedNames1 = My3DUtil.SortNamesToRangeNUnique(10, wAllNames1);
			//	assign shortened names
			for(int i=0; i<wAllShortenedNames1.Count; i++)
			{
				BaseComponent wComponent = (BaseComponent)characterHolder.components[i];
				if(wComponent.frame.MeshContainer!=null)
				{
					wComponent.Name = (string)wAllShortenedNames1[i];
				}
				else
				{
					wComponent.frame.Name = (string)wAllShortenedNames1[i];
				}
			}
			// guarantee distinct unshortened SkinMaterial names
			foreach(SkinMaterial wSkinMaterial in characterHolder.skinMaterials)
			{
				ArrayList wSkinMaterialUnavailableNames = new ArrayList();
				foreach(SkinMaterial wSkinMaterial_test in characterHolder.skinMaterials)
				{
					if(!object.ReferenceEquals(wSkinMaterial_test, wSkinMaterial))
					{
						wSkinMaterialUnavailableNames.Add(wSkinMaterial_test.name);
					}
				}
				// The default material's name is added to the taken names, so no exported material
				// can share a name with the default bucket that BuildMesh_3ds adds for unassigned
				// polygons.
				wSkinMaterialUnavailableNames.Add(SkinMaterial.DefaultMaterial.name); //MAX 'defult' material
				wSkinMaterial.name = My3DUtil.GetUniqueName(wSkinMaterialUnavailableNames, wSkinMaterial.name);
			}
			ArrayList wUnshortenedSkinMaterialNames = new ArrayList();
			foreach(SkinMaterial wSkinMaterial in characterHolder.skinMaterials )
			{
				wUnshortenedSkinMaterialNames.Add(wSkinMaterial.name);
			}
			// shorten SkinMaterial names
			ArrayList wShortenedSkinMaterialNames = 
				My3DUtil.SortNamesToRangeNUnique(16, wUnshortenedSkinMaterialNames);
			//	assign shortened SkinMaterial names
			for(int i=0; i<wUnshortenedSkinMaterialNames.Count; i++)
			{
				SkinMaterial wSkinMaterial = (SkinMaterial)characterHolder.skinMaterials[i];
				wSkinMaterial.name = (string)wShortenedSkinMaterialNames[i];
			}
			// file names restricted
			ArrayList wOldTextureFileNames = new ArrayList(); //to avoid write-over conflicts
			ArrayList wTextureDistinctNames = new ArrayList(); //to avoid write-over conflicts
			ArrayList wTextureExtensions = new ArrayList();
			ArrayList wNewFileNamesOnObject = new ArrayList();
			if(exportTexture)
			{
				foreach(SkinMaterial wSkinMaterial_Reference in characterHolder.skinMaterials)
				{
					if(wSkinMaterial_Reference.fileNameOnObject!=null)
					{
						string wTextureDistinctName;
						string wTextureExtension;
						AnimationStorer.GetFileBodyAndFileExtensionFromFileName(wSkinMaterial_Reference.fileNameOnObject,
							out wTextureDistinctName, out wTextureExtension);
						// Texture references are kept only when their extension string is 2 to 4
						// characters long. Any other extension clears both file names on the
						// material, so that material is exported without a texture.
						if(wTextureExtension.Length>1 && wTextureExtension.Length<5)
						{
							wOldTextureFileNames.Add(wSkinMaterial_Reference.fileNameOnObject);
							wTextureDistinctNames.Add(wTextureDistinctName);
							wTextureExtensions.Add(wTextureExtension);
						}
						else
						{
							wSkinMaterial_Reference.fileNameOnObject = null;
							wSkinMaterial_Reference.fileNameOnSource = null;
						}
					}
				}
				if(wOldTextureFileNames.Count>0) //just to make sure
				{
					// File bodies are shortened with a limit of 8, and the original extension is
					// added back by index. For example, a body shortened to "skin" with extension
					// ".bmp" becomes "skin.bmp".
					ArrayList wTextureDistinctNames2 = 
						My3DUtil.SortNamesToRangeNUnique(8,
						wTextureDistinctNames);
					//reattach extensions
					for(int i=0; i<wTextureDistinctNames2.Count; i++)
					{
						string wTextureDistinctName = (string)wTextureDistinctNames2[i];
						string wTextureExtension = (string)wTextureExtensions[i];
						wNewFileNamesOnObject.Add(wTextureDistinctName+wTextureExtension);
					}
					// wOldTextureFileNames and wNewFileNamesOnObject stay index-aligned, so the
					// texture writing loop at the end can map each stored file to its exported
					// name.
					for(int i=0; i<wNewFileNamesOnObject.Count; i++)
					{
						string wNewFileName = (string)wNewFileNamesOnObject[i];
						string wOldFileName = (string)wOldTextureFileNames[i];
						//look at material list of names
						foreach(SkinMaterial wSkinMaterial_Reference in characterHolder.skinMaterials)
						{
							if(wSkinMaterial_Reference.fileNameOnObject==wOldFileName)
							{
								wSkinMaterial_Reference.fileNameOnObject = wNewFileName;
								break;
							}
						}
					}
				}
			}
			//  homogenous hand-flip to MAX right hand view -- RIGHT HANDED (3DSMAX) SPACE
			Matrix wConversionMatrix = Matrix.Identity;
			// The 3x3 block swaps the Y and Z axes. A row vector (x, y, z) multiplied by this
			// matrix gives (x, z, y). Because the fourth row and column stay at identity,
			// translation is passed through unchanged.
			wConversionMatrix.M11 = 1.0f;
			wConversionMatrix.M12 = 0.0f;
			wConversionMatrix.M13 = 0.0f;
			wConversionMatrix.M21 = 0.0f;
			wConversionMatrix.M22 = 0.0f;
			wConversionMatrix.M23 = 1.0f;
			wConversionMatrix.M31 =  0.0f;
			wConversionMatrix.M32 =  1.0f;
			wConversionMatrix.M33 =  0.0f;
			ConvertToRightHandedSpace(wConversionMatrix, characterHolder);
			// build chunks
			Object_3ds object_3ds = new Object_3ds();
			object_3ds.rootFrame = characterHolder.CharacterObject.frameRoot;
			foreach(BaseComponent wComponent in characterHolder.components)
			{
				if(wComponent.frame.MeshContainer!=null) //assure frame name is the compoonent name
				{
					// The frame takes the mesh name so that the hierarchy data and the mesh chunk
					// refer to the same name.
					wComponent.frame.Name = wComponent.Name; //we are naming the frame the same name as the mesh for this command
				}
				ModelFormatConverter.Mesh_3ds wMesh_3ds;
				ArrayList wSkinMaterialsUsed;
				BuildMesh_3ds(wComponent, exportTexture, out wMesh_3ds, out wSkinMaterialsUsed);
				if(wMesh_3ds!=null)
				{
					object_3ds.meshes.Add(wMesh_3ds);
					// Materials are collected only from meshes that actually use them. Contains
					// keeps each one from being listed twice in the material chunks.
					foreach(SkinMaterial wSkinMaterial in wSkinMaterialsUsed)
					{
						if(!object_3ds.skinMaterials.Contains(wSkinMaterial))
						{
							object_3ds.skinMaterials.Add(wSkinMaterial);
						}
					}
				}
			}
			// material data written out
			FileStream st = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
            BinaryWriter writer = new BinaryWriter(st);
			try
			{
				st.Position = 0;
                // The outer chunk wraps everything written by WriteMainChunk. Its length is
                // patched last, so it covers the entire file.
                ChunkInfo_3ds wMainChunk = WriteChunkInfoStart(0x4D4D, st, writer);
                WriteMainChunk(object_3ds, st, writer);
                WriteChunkInfoEnd(wMainChunk, st, writer);
			}
            catch (Exception ex)
            {
                // Both the stream and the writer are closed before the exception is passed on, so
                // a failed export does not keep the file locked.
                st.Close();
                writer.Close();
                throw ex;
            }
			st.Close();
            writer.Close();
            // The meshes are cleared once the file is written to release their arrays.
            object_3ds.meshes.Clear();
			//  write out texture files
			if(exportTexture)
			{
				ArrayList wOldFileNames;
				ArrayList wData;
				ArrayList wExtensions;
				// The stored texture data comes back as three parallel lists: the original file
				// names, the file bytes, and the extensions.
				AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(
					characterHolder.CharacterObject.characterID, 100, out wOldFileNames, out wData, out wExtensions);
				// fileName must contain a backslash or slash. With none, LastIndexOfAny returns -1
				// and Substring throws.
				int i = fileName.LastIndexOfAny(new char[] { '\\', '/' });
				string wDirectory = fileName.Substring(0, i);
				if(wOldFileNames!=null)
				{
					for(int j=0; j<wOldFileNames.Count; j++)
					{
						string wOldFileName = (string)wOldFileNames[j];
						string wNewFileName = null;
						// Each stored texture is written once for every entry in
						// wOldTextureFileNames that has the same original name, using that entry's
						// new short name. wNewFileName is reset for each k so that a non-matching
						// k writes nothing.
						for(int k=0; k<wOldTextureFileNames.Count; k++)
						{
							wNewFileName = null;
							if((string)wOldTextureFileNames[k]==wOldFileName)
							{
								wNewFileName = (string)wNewFileNamesOnObject[k];
							}
							if(wNewFileName!=null)
							{
								// A texture file that fails to write is skipped, and the 3DS file
								// that has already been written is left in place.
								try
								{
									byte[] wData2 = (byte[])wData[j];
									FileStream st2 = new FileStream(wDirectory+"\\"+wNewFileName, FileMode.Create);
									st2.Write(wData2, 0, wData2.Length);
									st2.Close();
								}
								catch
								{
								}
							}
						}
						//throw away the memory
						wData[j] = null;
					}
				}
			}
		}



		// Convert Form3DS components into 3DS writable structures
		private void BuildMesh_3ds(BaseComponent component, bool exportTexture, 
			out Mesh_3ds mesh, out ArrayList skinMaterialsUsed)
		{
			// Every 3DS vertex comes from one attaching group, not from one model vertex. A vertex
			// with two UV groups therefore becomes two points at the same position with different
			// UVs.
			mesh = new ModelFormatConverter.Mesh_3ds();
			if(component.frame.MeshContainer!=null)
			{
				mesh.name = component.Name;
			}
			else
			{
				mesh.name = component.frame.Name;//should be dummy
			}
			
			mesh.frame_3ds = new Frame_3ds();
			mesh.frame_3ds.frame = component.frame;

			int wVertexCatalogPosition = 0;
			Hashtable wGroupCatalog = new Hashtable();
			foreach(BaseVertex wVertex in component.vertices)
			{
				foreach(VertexAttachingGroup wGroup in wVertex.attachingGroups)
				{
					// The catalog maps each attaching group to its 3DS vertex index. The fill loop
					// below must walk vertices and groups in this same order so that the indices
					// match.
					wGroupCatalog.Add(wGroup, wVertexCatalogPosition);
					wVertexCatalogPosition++;
				}
			}
			mesh.points = new Vector3[wVertexCatalogPosition];
			mesh.mappingUs = new float[wVertexCatalogPosition];
			mesh.mappingVs = new float[wVertexCatalogPosition];

			wVertexCatalogPosition=0;
			foreach(BaseVertex wVertex in component.vertices)
			{
				foreach(VertexAttachingGroup wGroup in wVertex.attachingGroups)
				{
					mesh.points[wVertexCatalogPosition] = wVertex.worldPosition;
					mesh.mappingUs[wVertexCatalogPosition] = wGroup.u;
					// V is flipped on output. For example, a stored v of 0.25 is written as 0.75.
					mesh.mappingVs[wVertexCatalogPosition] = 1.0f-wGroup.v; //invert old UV -> MAX V
					wVertexCatalogPosition++;
				}
			}
			if(!exportTexture)
			{
				mesh.mappingUs = null; //spare memory
				mesh.mappingVs = null; //spare memory
			}
			// form faces and smoothgroups from vertices and polys
			int wFaceCount = 0;
			Hashtable wPolyfaces = new Hashtable();
			foreach(BasePolygon wPoly in component.polys)
			{
				// A polygon with n corners becomes n-2 triangles, so a quad adds 2 to the face
				// count.
				wFaceCount+=wPoly.vertices.Length-2;
				int[] wFace = new int[wPoly.vertices.Length];
				wPolyfaces.Add(wPoly, wFace);
				for(int i=0; i<wPoly.vertices.Length; i++)
				{
					BaseVertex wVertex = wPoly.vertices[i];
					// For each corner, the 3DS index is taken from the first of the vertex's
					// attaching groups whose polygon list contains this polygon. This is how UV
					// seams select the right duplicated point.
					foreach(VertexAttachingGroup wGroup in wVertex.attachingGroups)
					{
						if(BasePolygon.Contains(wPoly, wGroup.polys))
						{
							wFace[i] = (int)wGroupCatalog[wGroup];
							break;
						}
					}
				}				
			}
			// make ordered and sorted polys and faces 
			// according to material and smooth groups
			skinMaterialsUsed = new ArrayList();
			ArrayList wAllPolysGrouped = new ArrayList();
			// The extra last pass of the loop collects the polygons that have no material or the
			// default material into a bundle for the default material. Faces are written bundle by
			// bundle, so faces that share a material are contiguous.
			for(int i=0; i<component.characterHolder.skinMaterials.Count+1; i++)
			{
				if(i<component.characterHolder.skinMaterials.Count)
				{
					SkinMaterial wSkinMaterial = (SkinMaterial)component.characterHolder.skinMaterials[i];
					ArrayList wPolysUsingSkinMaterial = new ArrayList();
					foreach(BasePolygon wPoly in component.polys)
					{
						if(object.ReferenceEquals(wPoly.skinMaterial, wSkinMaterial))
						{
							wPolysUsingSkinMaterial.Add(wPoly);
						}
					}	
					if(wPolysUsingSkinMaterial.Count>0)
					{
						skinMaterialsUsed.Add(wSkinMaterial);
						wAllPolysGrouped.Add(wPolysUsingSkinMaterial);
					}
				}
				else
				{
					SkinMaterial wSkinMaterial = SkinMaterial.DefaultMaterial;
					ArrayList wPolysUsingSkinMaterial = new ArrayList();
					foreach(BasePolygon wPoly in component.polys)
					{
						if(wPoly.skinMaterial==wSkinMaterial || wPoly.skinMaterial==null)
						{
							wPolysUsingSkinMaterial.Add(wPoly);
						}
					}	
					if(wPolysUsingSkinMaterial.Count>0)
					{
						skinMaterialsUsed.Add(wSkinMaterial);
						wAllPolysGrouped.Add(wPolysUsingSkinMaterial);
					}
				}
			}
			//  assign to faceIndices and faceSmooth
			mesh.faceIndices = new int[wFaceCount*3]; //MAX terms
			mesh.faceSmooths = new int[wFaceCount];
			int last3dsIndex=0;
			{
				for(int j=0; j<skinMaterialsUsed.Count; j++)
				{
					SkinMaterial wSkinMaterail = (SkinMaterial)skinMaterialsUsed[j];
					ArrayList wPolygons = (ArrayList)wAllPolysGrouped[j];
					MaterialFaceBundle_3ds wMaterialFaceBundle = new MaterialFaceBundle_3ds();
					
					wMaterialFaceBundle.materialName = wSkinMaterail.name;
					ArrayList wForthcomingIndicesForMaterial = new ArrayList();
					foreach(BasePolygon wPoly in wPolygons)
					{
						int[] wCatalogedPolyVertices = (int[])wPolyfaces[wPoly];
						// The polygon is fanned from its first corner. For example, corners (a, b,
						// c, d) give the triangles (a, b, c) and (a, c, d).
						for(int k=0; k<wPoly.vertices.Length-2; k++)
						{
							mesh.faceIndices[3*last3dsIndex] = wCatalogedPolyVertices[0];
							mesh.faceIndices[3*last3dsIndex+1] = wCatalogedPolyVertices[k+1];
							mesh.faceIndices[3*last3dsIndex+2] = wCatalogedPolyVertices[k+2];
							// Indices are later written as 16-bit values, so any 3DS vertex index
							// above 65534 aborts the export.
							if(mesh.faceIndices[3*last3dsIndex]>System.UInt16.MaxValue-1 ||
								mesh.faceIndices[3*last3dsIndex+1]>System.UInt16.MaxValue-1 ||
								mesh.faceIndices[3*last3dsIndex+2]>System.UInt16.MaxValue-1)
							{
								throw new System.Exception();
							}
							mesh.faceSmooths[last3dsIndex] = wPoly.smoothFlags;
							// The bundle records triangle numbers in the mesh's face list, not
							// vertex indices. They are cast to ushort, which relies on the face
							// count staying within 16 bits.
							wForthcomingIndicesForMaterial.Add(last3dsIndex);
							last3dsIndex++;
						}
					}
					wMaterialFaceBundle.faceIndcies = new ushort[wForthcomingIndicesForMaterial.Count];
					for(int i=0; i<wForthcomingIndicesForMaterial.Count; i++)
					{
						wMaterialFaceBundle.faceIndcies[i] = (ushort)(int)wForthcomingIndicesForMaterial[i];
					}
					mesh.materialFaceBundles.Add(wMaterialFaceBundle);
				}
			}
		}

		#region chunk formation and writing to .3DS
		//flow management
		private ChunkInfo_3ds WriteChunkInfoStart(short chunkID, FileStream st, BinaryWriter writer)
		{
			ChunkInfo_3ds wChunkInfo = new ChunkInfo_3ds();
			// The offset is the chunk's first byte. Four bytes are skipped after the 2-byte id and
			// filled in later by WriteChunkInfoEnd.
			wChunkInfo.offset = st.Position;
			wChunkInfo.id = chunkID;
			writer.Write(chunkID);
			st.Position = st.Position+4; //bypass integer for chunk length
			return wChunkInfo;
		}
		private void WriteChunkInfoEnd(ChunkInfo_3ds chunkInfo, FileStream st, BinaryWriter writer)
		{
			// The length counts the 6-byte header plus the body, including nested chunks. For
			// example, a chunk that starts at 100 and ends at 150 gets length 50, written at bytes
			// 102 to 105, and the position then returns to 150.
			int wLength = (int)(st.Position-chunkInfo.offset);
			st.Position = chunkInfo.offset+2;//place at the int to be written
			writer.Write(wLength);
			st.Position = chunkInfo.offset+wLength;//resume
		}

		//string
		private void WriteStringChunk(string str, BinaryWriter writer)
		{
			// A null or empty string writes nothing at all, not even the terminating zero.
			// Otherwise each character is written through the writer's encoding and followed by a
			// zero character.
			if(str != null && str != string.Empty)
			{
				for(int i=0; i<str.Length; i++)
				{
					writer.Write(str[i]);
				}
				writer.Write('\0');
			}
		}
		private void WriteColorChunk(System.Drawing.Color color, FileStream st, BinaryWriter writer)
		{
			ChunkInfo_3ds wChunkInfo = WriteChunkInfoStart(0x0011, st, writer);
			// Color components are bytes, so the chunk body is exactly three bytes in R, G, B
			// order.
			writer.Write(color.R);
			writer.Write(color.G);
			writer.Write(color.B);
			WriteChunkInfoEnd(wChunkInfo, st, writer);
		}
		private void WritePercentChunk(float val, FileStream st, BinaryWriter writer) 
		{
		//  Write out the float amount
			ChunkInfo_3ds wChunkInfo = WriteChunkInfoStart(0x0031, st, writer);
			writer.Write(val);
			WriteChunkInfoEnd(wChunkInfo, st, writer);
		}
		
		//vector and Matrix
		private void WriteMatrixChunk(Matrix matrix, BinaryWriter writer)
		{
			// Twelve floats are written: the first three columns of each of the four rows. The
			// fourth column is not stored, and unlike the other writers, this method writes no
			// chunk header.
			writer.Write(matrix.M11);
			writer.Write(matrix.M12);
			writer.Write(matrix.M13);

			writer.Write(matrix.M21);
			writer.Write(matrix.M22);
			writer.Write(matrix.M23);

			writer.Write(matrix.M31);
			writer.Write(matrix.M32);
			writer.Write(matrix.M33);

			writer.Write(matrix.M41);
			writer.Write(matrix.M42);
			writer.Write(matrix.M43);
		}
		private void WriteMainChunk(Object_3ds object_3ds, FileStream st, BinaryWriter writer)
		{
			ChunkInfo_3ds wChunkInfo;

			// The edit chunk is written before the keyframe chunk. Each call closes its own chunk
			// before the next one opens.
			wChunkInfo = WriteChunkInfoStart(0x3D3D, st, writer);
			WriteEditChunk(object_3ds, st, writer);
            WriteChunkInfoEnd(wChunkInfo, st, writer);

            // unchecked keeps the bit pattern of an id above short.MaxValue. It is written as the
            // same two bytes.
            wChunkInfo = WriteChunkInfoStart(unchecked((short)0xB000), st, writer);
			WriteKeyFrameChunk(object_3ds, st, writer);
            WriteChunkInfoEnd(wChunkInfo, st, writer);
		}
		private void WriteEditChunk(Object_3ds object_3ds, FileStream st, BinaryWriter writer)
		{
			//{<SkinMaterialChunk>}
			foreach(SkinMaterial skinMaterial in object_3ds.skinMaterials)
			{
				ChunkInfo_3ds wChunkInfo = WriteChunkInfoStart(unchecked((short)0xAFFF), st, writer);
				WriteMaterialChunk(skinMaterial, st, writer);
				WriteChunkInfoEnd(wChunkInfo, st, writer);
			}
			//</<SkinMaterialChunk>>

			//{<MeshChunk>}
			foreach(Mesh_3ds mesh in object_3ds.meshes)
			{
				if(mesh.faceIndices!=null && mesh.faceIndices.Length>0) //only for Meshes that actually have faces
				{
					ChunkInfo_3ds wChunkInfo = WriteChunkInfoStart(0x4000, st, writer);				
					WriteEditObjectChunk(mesh, st, writer);
					WriteChunkInfoEnd(wChunkInfo, st, writer);
				}			
			}
			//</<MeshChunk>>
		}
		#endregion
	}
}
