/*
 * Reads a 3ds file as a tree of chunks into an Object_3ds, then turns one parsed mesh into an
 * editable component. Each chunk starts with a 2-byte id and a 4-byte size, and the size is
 * counted from the chunk's own start. ReadMainChunk sends the editor and keyframer chunks to their
 * readers. Each reader walks its children the same way: it handles the ids it knows, then seeks to
 * the child's offset plus size. Meshes and materials fill object_3ds, keyframe descriptions
 * rebuild a frame tree from level numbers, and BuildComponentFrom3dsMesh later applies a mesh to a
 * frame.
 */
namespace LanlaNor.AnimationDesign
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Windows.Forms;
	using System.Xml.Serialization;

	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using BasicD3DClasses;

	public partial class ModelFormatConverter
	{
		#region 3ds file parsing functions

		void BuildComponentFrom3dsMesh(BaseCharacterHolder characterHolder, FrameDerived frame, Mesh_3ds mesh_3ds)
		{
			// The frame is right-handed unless the matrix tests as left-handed.
			frame.TransformationMatrix = mesh_3ds.matrix;
			frame.isRightHanded = !My3DUtil.IsMatrixLeftHanded(mesh_3ds.matrix);

			// This takes the parent's TransformationMatrix as it is right now, so
			// TransformMatrixPrev is relative to the parent only if the parent was built first. A
			// frame with no parent keeps the matrix unchanged.
			if (frame.parentFrame != null)
				frame.TransformMatrixPrev = frame.TransformationMatrix * Matrix.Invert(frame.parentFrame.TransformationMatrix);
			else
				frame.TransformMatrixPrev = frame.TransformationMatrix;

			//Build Polys
			if (mesh_3ds.points != null && mesh_3ds.points.Length > 2 && mesh_3ds.faceIndices != null && mesh_3ds.faceIndices.Length>2)
			{
				frame.MeshContainer = BaseCharacterHolder.CreateNewMeshContainer(true, graphicWindow);

				BaseComponent component = new BaseComponent();

				if (mesh_3ds.points != null && mesh_3ds.points.Length > 2)
				{
					int[] polyIndices;
					// polyIndices maps each 3ds face number to its polygon index in
					// component.polys. A face that got no polygon has a negative entry, which the
					// checks below skip.
					BaseComponent.ConstructComponentGeometryContent(component, mesh_3ds.points, null, mesh_3ds.mappingUs, mesh_3ds.mappingVs, mesh_3ds.faceIndices, out polyIndices);

					if (characterHolder.skinMaterials != null && characterHolder.skinMaterials.Count > 0 && component.polys.Count > 0)
					{
						// Each bundle gives its faces to the first skin material with the same
						// name; later materials with that name are never used, because of the
						// break. Face numbers outside polyIndices, or pointing past polys, are
						// ignored.
						foreach (MaterialFaceBundle_3ds bundle in mesh_3ds.materialFaceBundles)
						{
							foreach (SkinMaterial skinMaterial in characterHolder.skinMaterials)
							{
								if (skinMaterial.name == bundle.materialName)
								{
									foreach (ushort faceIndex in bundle.faceIndcies)
									{
										if (faceIndex<polyIndices.Length && polyIndices[faceIndex]>-1 && polyIndices[faceIndex]<component.polys.Count)
											((BasePolygon)component.polys[polyIndices[faceIndex]]).skinMaterial = skinMaterial;
									}

									break;
								}
							}
						}
					}

					// Smoothing flags must be on the polygons before the vertex pass below,
					// because that pass assigns smoothing groups from the polygons around each
					// vertex.
					if (mesh_3ds.faceSmooths != null)
					{
						for (int j = 0; j < mesh_3ds.faceIndices.Length; j++)
						{
							if (j < polyIndices.Length &&  polyIndices[j]>-1 && polyIndices[j]<component.polys.Count)
								((BasePolygon)component.polys[polyIndices[j]]).smoothFlags = mesh_3ds.faceSmooths[j];
						}
					}

					foreach (BaseVertex curVertex in component.vertices)
						BaseVertex.AssignSmoothGroupNew(curVertex, BaseVertex.GetAllPolysFromEdges(curVertex));

					//MAKE SURE WE CAN EDIT THIS COMPONENT
					if (component.vertices.Count > BaseComponent.maxNumberVertices || component.polys.Count > BaseComponent.maxNumberFaces)
					{
						component.vertices.Clear();
						component.edges.Clear();
						component.polys.Clear();	
					}

					// WeldVertices gets its own ArrayList holding the same vertex objects, not
					// component.vertices itself.
					ArrayList vertices = new ArrayList();
					foreach (BaseVertex vertex in component.vertices)
						vertices.Add(vertex);
					ModelUtil.WeldVertices(vertices, 0f, false, false, false);
				}


				//add new Component to Scene
				characterHolder.components.Add(component);
				// The component is linked to both the holder and the frame. The mesh name is given
				// to both, so the frame and its component share a name.
				component.characterHolder = characterHolder;
				component.frame = frame;
				component.Name = mesh_3ds.name;
				frame.Name = mesh_3ds.name;
			}
		}

		void ReadMainChunk(ChunkInfo_3ds chunkInfo, FileStream st, Object_3ds object_3ds)
		{
			// The top chunk must be the main id and its size must equal the whole file length; any
			// other file is rejected before any parsing.
			if (chunkInfo.id != (int)ChunkID_3ds.Main3DS || chunkInfo.size != (int)st.Length)
				throw new Exception();

			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				switch (childChunkInfo.id)
				{
					case (short)ChunkID_3ds.KeyFramer:
						ReadKeyFrameChunk(childChunkInfo, st, object_3ds);
						break;
					case (short)ChunkID_3ds.Chunk3DEditor:
						ReadEditChunk(childChunkInfo, st, object_3ds);
						break;
				}

				#region Ensure that stream will move on to the next chunk

				// pos is where the next sibling chunk starts. A zero or negative size would give
				// pos at or before the offset and loop forever, so the loop stops. It also stops
				// once pos reaches the end of this parent chunk. If pos is past the end of the
				// stream, it returns quietly instead of throwing.
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;
				if (pos >= chunkInfo.offset + chunkInfo.size)
					break;

				if (pos > st.Length)
					return;

				st.Position = pos;
				#endregion
			}
		}

		void ReadEditChunk(ChunkInfo_3ds chunkInfo, FileStream st, Object_3ds object_3ds)
		{
			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				switch (childChunkInfo.id)
				{
					// Object chunks become meshes and material chunks become skin materials. Any
					// other editor chunk is skipped by the seek below.
					case (short)ChunkID_3ds.EditObject:
						ReadEditObjectChunk(childChunkInfo, st, object_3ds);
						break;
					case (short)ChunkID_3ds.EditMaterial:
						ReadMaterialChunk(childChunkInfo, st, object_3ds);
						break;
				}

				#region Ensure that stream will move on to the next chunk

				//adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;
				if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
					break;

				if (pos > st.Length)//no exception, to tolerate low quality 3ds files
					return;

				st.Position = pos;
				#endregion
			}
		}

		void ReadMaterialChunk(ChunkInfo_3ds chunkInfo, FileStream st, Object_3ds object_3ds)
		{
			// The material is added to the list before its children are read. A material whose
			// fields run short still appears, with default values.
			SkinMaterial skinMaterial = new SkinMaterial();
			object_3ds.skinMaterials.Add(skinMaterial);
			Material material = new Material();

			float percentTransparency = 0, percentShininess = 0, specularLevel = 0;

			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				#region Specific functions according to the type of chunk found
				switch (childChunkInfo.id)
				{
					case (short)ChunkID_3ds.MaterialTransparency:
						// Percentages are clamped to the range 0 to 1. The specular level is not
						// clamped and is only scaled further down.
						percentTransparency = ReadPercentChunk(childChunkInfo, st);
						percentTransparency = Math.Max(0, percentTransparency);
						percentTransparency = Math.Min(1, percentTransparency);
						break;

					case (short)ChunkID_3ds.MaterialShininess:
						percentShininess = ReadPercentChunk(childChunkInfo, st);
						percentShininess = Math.Max(0, percentShininess);
						percentShininess = Math.Min(1, percentShininess);
						break;

					case (short) ChunkID_3ds.MaterialSpecularLevel:
						specularLevel = ReadPercentChunk(childChunkInfo, st);
						break;

					case (short) ChunkID_3ds.MaterialName:
						// The name is trimmed. A name string that runs past the end of its chunk
						// throws, which ends the whole import.
						skinMaterial.name = ReadString_3ds(st);
						skinMaterial.name = skinMaterial.name.Trim();
						if (st.Position > childChunkInfo.offset + childChunkInfo.size)
							throw new Exception();
						break;
	
					case (short) ChunkID_3ds.MaterialAmbient:
						material.Ambient = ReadColorChunk(childChunkInfo, st);
						break;
					
					case (short) ChunkID_3ds.MaterialDiffuse:
						material.Diffuse = ReadColorChunk(childChunkInfo, st);
						break;

					case (short) ChunkID_3ds.MaterialSpecular:
						material.Specular = ReadColorChunk(childChunkInfo, st);
						break;

					case (short) ChunkID_3ds.DiffuseMapTexture:
						skinMaterial.fileNameOnMachine = ReadTextureChunk(childChunkInfo, st);
						break;
				}
				#endregion

				#region Ensure that stream will move on to the next chunk

				//Adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;
				if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
					break;

				// Unlike the main reader, this breaks instead of returning, so the adjustments
				// below still run on a truncated file.
				if (pos > st.Length) //no exception, to tolerate low quality 3ds files
					break;

				st.Position = pos;
				#endregion
			}

			#region Adjust material settings

			// Alpha is one minus the transparency, on a 0 to 255 scale, rounded. For example, 0.3
			// gives 0.7 × 255 + 0.5 = 179. A tiny transparency of 0.001 gives 255.245, which
			// becomes 255, so alphaState stays false.
			if (percentTransparency > 0)
			{
				int alpha = (int) ((1 - percentTransparency) * 255 + 0.5f);
				alpha = Math.Max(0, alpha);
				alpha = Math.Min(255, alpha);
				material.Diffuse = Color.FromArgb(alpha, material.Diffuse);
	
				if (alpha < 255)
					skinMaterial.alphaState = true;
			}

			// Only shininess is checked for NaN or infinity here. Transparency has been clamped,
			// and the specular level is used as read.
			if (float.IsInfinity(percentShininess) || float.IsNaN(percentShininess))
				percentShininess = 0;

			float maxSharpness = 1000;
			// Sharpness grows with the fourth power of shininess and is capped at 1000. For
			// example, 0.5 gives 1000 × 0.0625 = 62.5, and 1.0 gives the cap.
			material.SpecularSharpness = (float)Math.Min(maxSharpness, maxSharpness * Math.Pow(percentShininess, 4));

			Color specularColorTrue = My3DUtil.GetTuningPointColor(material.Specular);
			// The specular level is divided by 9.99 and used as a brightness. A byte percent of 50
			// reads as 0.5 and becomes about 0.05.
			material.Specular = My3DUtil.GetLinearColorByBrightness(specularColorTrue, specularLevel / 9.99f);

			#endregion

			skinMaterial.material = material;

			if (skinMaterial.fileNameOnMachine != null && skinMaterial.fileNameOnMachine != string.Empty)
			{
				// The texture name is resolved against the folder of the 3ds file.
				string dirLocation = AnimationStorer.GetFilePathFromFileFullName(object_3ds.filename);
				string completeFilename = dirLocation + skinMaterial.fileNameOnMachine;
				FileInfo fileInfo = new FileInfo(completeFilename);
				// The texture is fetched only if the file exists and its full path stays inside
				// that folder. A name climbing out with ".." fails the folder test and is left as
				// it is.
				if (fileInfo.Exists && IsPathInsideFolder(dirLocation, fileInfo.FullName))
				{
					byte [] pngBytes;
					Bitmap tempBitmapImage;
					bool hasApha, hasBlending;
					if (ImageFileFetcher.Fetch(completeFilename, graphicWindow.device, 64, 64, Color.Gray, true, out pngBytes, out tempBitmapImage, out hasApha, out hasBlending))
					{
						if (tempBitmapImage != null)
						{
							// Only the PNG bytes are kept, so the fetched bitmap is released at
							// once.
							tempBitmapImage.Dispose();
							tempBitmapImage = null;
						}

						if (pngBytes != null)
						{
							// fileNameOnObject keeps the name from the file, while
							// fileNameOnMachine now points to the temporary PNG. If Fetch returns
							// false, fileNameOnMachine still holds the relative name from the
							// chunk.
							skinMaterial.fileNameOnObject = skinMaterial.fileNameOnMachine;
							skinMaterial.alphaState = skinMaterial.alphaState || hasApha;
							skinMaterial.fileNameOnMachine = AnimationStorer.WriteTemperaryTextureFile(pngBytes);
							//BITMAP FETCHING WORK IS COMPLETED

							ArrayList names = new ArrayList();
							// names collects the other materials' object names. GetUniqueFileName
							// is applied again on each pass, so the last pass checks against all
							// of them.
							foreach (SkinMaterial itemSkinMaterial in object_3ds.skinMaterials)
							{
								if (itemSkinMaterial != skinMaterial)
									names.Add(itemSkinMaterial.fileNameOnObject);

								skinMaterial.fileNameOnObject = AnimationStorer.GetUniqueFileName(skinMaterial.fileNameOnObject, names, null);
							}
						}
						else
						{
							//DIDN'T RESOLVE A BITMAP AS EXPECTED
							skinMaterial.fileNameOnMachine = null;
						}
					}
				}
			}
		}

		private static bool IsPathInsideFolder(string folder, string path)
		{
			// An empty folder means the current directory.
			string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
			// A trailing separator is added so that a folder like "tex" does not accept a sibling
			// like "textures" by prefix. The match ignores case.
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseFull += Path.DirectorySeparatorChar;

			string full = Path.GetFullPath(path);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}

		string ReadTextureChunk(ChunkInfo_3ds chunkInfo, FileStream st)
		{
			// The method returns null if no filename child is found. Only the filename child is
			// read; the map sizes, matrix, icon and flags are listed but skipped by the seek.
			string fileName = null;

			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				#region Specific functions according to the type of chunk found
				switch (childChunkInfo.id)
				{
					case (short) ChunkID_3ds.MappingFilename:
						fileName = ReadString_3ds(st);
						fileName = fileName.Trim();

						if (st.Position > childChunkInfo.offset + childChunkInfo.size)
							throw new Exception();

						break;

					case (short) ChunkID_3ds.MapPercentWidth:
					case (short) ChunkID_3ds.MapPercentHeight:

					case (short) ChunkID_3ds.MapMatrix:
					case (short) ChunkID_3ds.MapIcon:
					case (short) ChunkID_3ds.MapFlags:
						break;
				}
				#endregion

				#region Ensure that stream will move on to the next chunk

				//Adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;
				if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
					break;

				// A truncated chunk still returns any filename already read.
				if (pos > st.Length) //no exception, to tolerate low quality 3ds files
					return fileName;

				st.Position = pos;
				#endregion
			}

			return fileName;
		}

		void ReadEditObjectChunk(ChunkInfo_3ds chunkInfo, FileStream st, Object_3ds object_3ds)
		{
			Mesh_3ds mesh_3ds = new Mesh_3ds();
			// The object's name is a null-terminated string placed before the child chunks.
			// Reading it leaves the stream on the first child. A name running past the chunk
			// throws outside the try below, so it is not caught there.
			mesh_3ds.name = ReadString_3ds(st);
			mesh_3ds.name = mesh_3ds.name.Trim();
			if (st.Position > chunkInfo.offset + chunkInfo.size)
				throw new Exception();

			// Any exception from the child readers is caught here. Examples are too many vertices
			// or faces, a non-finite coordinate, an overrun, or a bad axis matrix. The mesh is
			// then left out of object_3ds.meshes while parsing of other objects goes on.
			try
			{
				ChunkInfo_3ds childChunkInfo;
				long pos;
				while (true)
				{
					childChunkInfo = ReadChunkInfo(st);

					if (childChunkInfo.id == (short)ChunkID_3ds.EditTriMesh)
						ReadMeshChunk(childChunkInfo, st, mesh_3ds);

					#region Ensure that stream will move on to the next chunk

					//Adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
					pos = childChunkInfo.offset + childChunkInfo.size;
					if (pos <= childChunkInfo.offset)
						break;
					if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
						break;

					if (pos > st.Length) //no exception, to tolerate low quality 3ds files
						break;

					st.Position = pos;
					#endregion
				}

				object_3ds.meshes.Add(mesh_3ds);
			}
			catch
			{
			}
		}

		void ReadMeshChunk(ChunkInfo_3ds chunkInfo, FileStream st, Mesh_3ds mesh_3ds)
		{
			// Points and UVs are collected in locals and stored on the mesh only after every child
			// is read. A mesh without a vertex chunk keeps null points, and
			// BuildComponentFrom3dsMesh then makes no geometry.
			Vector3[] points = null;
			float[] mappingUs = null;
			float[] mappingVs = null;

			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				//Specific functions according to the type of chunk found

				switch (childChunkInfo.id)
				{
					case (int)ChunkID_3ds.MeshVertexLocations:
						ReadVertexChunk(childChunkInfo, st, ref points);
						break;

					case (int)ChunkID_3ds.MeshMappingCoordinates:
						ReadMappingChunk(childChunkInfo, st, ref mappingUs, ref mappingVs);
						break;


					case (int)ChunkID_3ds.MeshLocalAxis:
						mesh_3ds.matrix = ReadMatrixChunk(st);
						break;

					case (int)ChunkID_3ds.MeshFaces:
						ReadFacelChunk(childChunkInfo, st, mesh_3ds);
						break;
				}

				#region Ensure that stream will move on to the next chunk

				//Adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;
				if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
					break;

				if (pos > st.Length) //no exception, to tolerate low quality 3ds files
					break;

				st.Position = pos;
				#endregion
			}

			mesh_3ds.points = points;
			mesh_3ds.mappingUs = mappingUs;
			mesh_3ds.mappingVs = mappingVs;
		}

		void ReadVertexChunk(ChunkInfo_3ds vertexChunkInfo, FileStream st, ref Vector3 [] points)
		{
			// The count is an unsigned 16-bit value, 0 to 65535, and it is checked against the
			// editor's vertex limit before any allocation.
			int pointsLength = ReadUShort(st);

			if (pointsLength > BaseComponent.maxNumberVertices)
				throw new Exception(); //too many vertices

			if (pointsLength > 0)
			{
				// Each vertex is three floats. A count of 0 leaves points untouched.
				points = new Vector3[pointsLength];
				for (int j = 0; j < pointsLength; j++)
				{
					points[j] = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));

					if (float.IsInfinity(points[j].X) || float.IsNaN(points[j].X) ||
						float.IsInfinity(points[j].Y) || float.IsNaN(points[j].Y) ||
						float.IsInfinity(points[j].Z) || float.IsNaN(points[j].Z) )
					{
						throw new Exception(); //invalid vertex coordinate
					}
				}
			}

			// Reading past the chunk end means the count claimed more vertices than the chunk
			// holds.
			if (st.Position > vertexChunkInfo.offset + vertexChunkInfo.size)
				throw new Exception();
		}

		void ReadMappingChunk(ChunkInfo_3ds mappinChunkInfo, FileStream st, ref float [] mappingUs, ref float [] mappingVs)
		{
			int mappingLength = ReadUShort(st);
			if (mappingLength > 0)
			{
				mappingUs = new float[mappingLength];
				mappingVs = new float[mappingLength];
				for (int j = 0; j < mappingLength; j++)
				{
					mappingUs[j] = ReadFloat(st);
					// Non-finite UVs become 0, where a non-finite vertex coordinate throws
					// instead. The UV count is not compared with the vertex count here.
					if (float.IsNaN(mappingUs[j]) || float.IsInfinity(mappingUs[j]))
						mappingUs[j] = 0;

					mappingVs[j] = ReadFloat(st);
					if (float.IsNaN(mappingVs[j]) || float.IsInfinity(mappingVs[j]))
						mappingVs[j] = 0;
				}
			}

			if (st.Position > mappinChunkInfo.offset + mappinChunkInfo.size)
				throw new Exception();
		}

		void ReadFacelChunk(ChunkInfo_3ds chunkInfo, FileStream st, Mesh_3ds mesh_3ds)
		{
			// The face list holds the count, then four unsigned shorts per face. The first three
			// are vertex indices and the fourth is read and discarded. Sub-chunks follow right
			// after the list.
			int faceCount = ReadUShort(st);

			if (faceCount > BaseComponent.maxNumberFaces)
				throw new Exception(); //too many faces

			if (faceCount > 0)
			{
				// faceIndices holds three entries per face, so face n uses entries 3n to 3n+2. It
				// stays null when the count is 0.
				mesh_3ds.faceIndices = new int[faceCount * 3];
				//per face, there are also indices used in materials, smooths, and others

				for (int faceInd = 0; faceInd < faceCount; faceInd++)
				{
					int facePtInd1 = ReadUShort(st);
					int facePtInd2 = ReadUShort(st);
					int facePtInd3 = ReadUShort(st);
					ReadUShort(st);

					mesh_3ds.faceIndices[3 * faceInd] = facePtInd1;
					mesh_3ds.faceIndices[3 * faceInd + 1] = facePtInd2;
					mesh_3ds.faceIndices[3 * faceInd + 2] = facePtInd3;
				}
			}

			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				//Specific functions according to the type of chunk found
				switch (childChunkInfo.id)
				{
					case (int)ChunkID_3ds.MeshFaceBundling: //2 types - materials bound to subsets of mesh
						#region
						// A bundle holds a material name, a count, and that many face numbers,
						// each an unsigned short. The name is not trimmed here.
						MaterialFaceBundle_3ds bundle = new MaterialFaceBundle_3ds();

						bundle.materialName = ReadString_3ds(st);
						if (st.Position > childChunkInfo.offset + childChunkInfo.size)
							throw new Exception();

						int bundleCount = ReadUShort(st);
						bundle.faceIndcies = new ushort[bundleCount];
						for (int bundleInd = 0; bundleInd < bundleCount; bundleInd++)
							bundle.faceIndcies[bundleInd] = ReadUShort(st);

						mesh_3ds.materialFaceBundles.Add(bundle);
						break;
					#endregion

					case (int)ChunkID_3ds.MeshSmoothing: //one with smooth data
						#region mesh smoothing
						// Smoothing holds one int per face. It sizes its array from the face count
						// read above, not from this chunk's size.
						mesh_3ds.faceSmooths = new int[faceCount];

						for (int faceInd = 0; faceInd < faceCount; faceInd++)
							mesh_3ds.faceSmooths[faceInd] = ReadInt(st);
						break;
						#endregion
				}


				#region Ensure that stream will move on to the next chunk

				//Adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;
				if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
					break;

				if (pos > st.Length) //no exception, to tolerate low quality 3ds files
					return;

				st.Position = pos;
				#endregion
			}
		}

		void ReadKeyFrameChunk(ChunkInfo_3ds chunkInfo, FileStream st, Object_3ds object_3ds)
		{
			// A synthetic root holds every top-level frame. frameCount starts at 1 for this root.
			FrameDerived rootFrame = new FrameDerived();
			rootFrame.isRightHanded = true;

			FrameDerived prevFrame = null;
			int frameCount = 1;
			ChunkInfo_3ds childChunkInfo;
			long pos;
			while (true)
			{
				childChunkInfo = ReadChunkInfo(st);

				//Specific functions according to the type of chunk found
				switch (childChunkInfo.id)
				{

					case (int)ChunkID_3ds.KeyFrameDes:
						#region
						Frame_3ds frame_3ds = ReadKeyFrameDesChunk(childChunkInfo, st);
						object_3ds.frames.Add(frame_3ds);

						FrameDerived frame = frame_3ds.frame;
						if (frame != null)
						{
							// A negative level always starts a new tree under the root.
							if (frame.frameLevel < 0)
							{
								#region New hierarchy goes with new root frame regardsless
								Frame.AppendChild(rootFrame, frame);
								frame.parentFrame = rootFrame;
								frameCount++;
								#endregion
							}
							else if (prevFrame == null)
							{
								#region Previous Frame is Null - This is Child of Root
								Frame.AppendChild(rootFrame, frame);
								frame.parentFrame = rootFrame;
								frameCount++;
								#endregion
							}
							else if (frame.frameLevel > prevFrame.frameLevel)
							{
								#region Bigger level num - This is Child of Previous
								Frame.AppendChild(prevFrame, frame);
								frame.parentFrame = prevFrame;
								frameCount++;
								#endregion
							}
							else //Smaller level num - Must go back to ancestor
							{
								// Otherwise the walk climbs from the previous frame to the first
								// ancestor with a lower level. For example, levels 0, 1, 2, 1 give
								// A under the root, B under A and C under B. The last frame, at
								// level 1, walks past B (level 1, not lower) to A (level 0) and
								// becomes A's child.
								FrameDerived curFrame = prevFrame;
								while (true)
								{
									FrameDerived parent = curFrame.parentFrame;
									if (parent != null) //Scene Root Frame is one of the parents
									{
										if (frame.frameLevel > parent.frameLevel)
										{
											#region Connect the frame with the parent
											Frame.AppendChild(parent, frame);
											frame.parentFrame = parent;
											frameCount++;
											break;
											#endregion
										}
									}
									else
									{
										#region Parent wasn't found; Connect the frame with Scene as the new hierarchy
										Frame.AppendChild(rootFrame, frame);
										frame.parentFrame = rootFrame;
										frameCount++;
										break;
										#endregion
									}

									curFrame = parent;
								}
							}

							prevFrame = frame;
						}
						break;
					#endregion

					// The scene, animation, ambient and other keyframe chunks are recognised but
					// not read.
					case (int)ChunkID_3ds.KeyFrameInfo: //readSceneData
						break;

					case (int)ChunkID_3ds.KeyFrameAnimation: //readObjectData
						break;

					case (int)ChunkID_3ds.KeyFrameAmbient:
						break;

					case (int)ChunkID_3ds.KeyFrameMotionBlurEffect:
						break;
					case (int)ChunkID_3ds.KeyFrameCollisionEvent:
						break;
					case (int)ChunkID_3ds.KeyFramePreviewTimelineInfo:
						break;

					case (int)ChunkID_3ds.KeyFrameMesh:
						break;
				}

				#region Ensure that stream will move on to the next chunk

				//Adding chunkInfo.size bytes to decoded points - ie ensure that we are past this chunk
				pos = childChunkInfo.offset + childChunkInfo.size;
				if (pos <= childChunkInfo.offset)
					break;

				//Function can't return, because there might be more
				if (pos >= chunkInfo.offset + chunkInfo.size) //we are past the area of *this* chunk
					break;

				if (pos > st.Length) //no exception, to tolerate low quality 3ds files
					break;

				st.Position = pos;
				#endregion
			}

			//If root Frame was associated to 3ds Frames, set it to the object
			if (frameCount > 1)
				object_3ds.rootFrame = rootFrame;
		}

		FrameDerived ReadHierarchyChunk(ChunkInfo_3ds chunkInfo, FileStream st)
		{
			// The name is followed by two unsigned shorts that are skipped and a signed level,
			// which the keyframe reader uses to nest frames.
			string name = ReadString_3ds(st);
			name = name.Trim();

			//Get info about Frame hierarchy
			//firstSibling, secondSibling
			//parent = firstSibling

			ReadUShort(st);
			ReadUShort(st);
			short hierarchyLevel = ReadShort(st);

			//Finish creating frame with available info
			FrameDerived frameDerived = new FrameDerived();
			frameDerived.Name = name;
			frameDerived.frameLevel = hierarchyLevel;
			frameDerived.isRightHanded = true;

			return frameDerived;
		}

		#region Read Basic variable data
		string ReadString_3ds(Stream stream)
		{
			// Characters are read until a zero value. There is no length limit, so the chunk
			// checks made after each call are what catch an overrun.
			string characters = string.Empty;
			while (true)
			{
				char c = ReadChar(stream);
				if (c == 0)
					break;

				characters = characters + c;
			}
			return characters;
		}

		Matrix ReadMatrixChunk(FileStream st)
		{
			/*
			Stream order (3ds Euler vectors)

			first object:
			X,Y,Z

			then: Last Child to Parent Order for native bone directions(asome this cooresponds to how stored in chunk):
			1 Pitch (rotation about X)
			2 Yaw (rotation about Y)
			3 Roll (rotation about Z)
			*/
			Matrix matrix = Microsoft.DirectX.Matrix.Identity;
			// Twelve floats come in four rows. The first three rows form the upper 3×3 part, and
			// the fourth becomes the translation in M41 to M43. M14, M24 and M34 stay 0, and M44
			// stays 1, from Identity.
			Vector3 row1 = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));
			Vector3 row2 = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));
			Vector3 row3 = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));
			Vector3 row4 = new Vector3(ReadFloat(st), ReadFloat(st), ReadFloat(st));

			//DirectX transform matrix wants columns ordered in another config.
			matrix.M11 = row1.X; matrix.M12 = row1.Y; matrix.M13 = row1.Z; 
			matrix.M21 = row2.X; matrix.M22 = row2.Y; matrix.M23 = row2.Z;
			matrix.M31 = row3.X; matrix.M32 = row3.Y; matrix.M33 = row3.Z;
			matrix.M41 = row4.X; matrix.M42 = row4.Y; matrix.M43 = row4.Z;

			// Vector3 is a struct, so normalizing these copies does not change the matrix; the
			// stored rows keep their scale. Rows 1 to 3 must come out within 0.1 of unit length
			// after Normalize, or the read throws. The translation row is not checked.
			row1.Normalize();
			if (Math.Abs(1 - row1.Length()) > 0.1f) throw new Exception();
			row2.Normalize();
			if (Math.Abs(1 - row2.Length()) > 0.1f) throw new Exception();
			row3.Normalize();
			if (Math.Abs(1 - row3.Length()) > 0.1f) throw new Exception();

			return matrix;
		}

		float ReadPercentChunk(ChunkInfo_3ds chunkInfo, FileStream st) //ch1int, ch2float
		{
			float percent = 0;

			// Only the first sub-chunk header is read and the stream is not moved past it; the
			// caller's loop seeks on. A byte value is a whole percent, so 75 gives 0.75. A float
			// is used as read. Any other id gives 0.
			ChunkInfo_3ds childChunkInfo = ReadChunkInfo(st);
			switch (childChunkInfo.id)
			{
				case (int) ChunkID_3ds.BiteData:
					percent = (byte) ReadChar(st) / 100f;
					break;

				case (int) ChunkID_3ds.FloatData:
					percent = ReadFloat(st);
					break;
			}

			return percent;
		}

		Color ReadColorChunk(ChunkInfo_3ds chunkInfo, FileStream st) //order of rgb is important in 3ds
		{
			// The color is white if the sub-chunk id is not one of the four color forms.
			Color color = Color.White;

			ChunkInfo_3ds childChunkInfo = ReadChunkInfo(st);
			switch (childChunkInfo.id)
			{
				case (int)ChunkID_3ds.FloatColor:
				case (int)ChunkID_3ds.FloatColorGammaAdjusted:
					int [] rgb = new int[3];
					for (int j = 0; j < 3; j++)
					{
						float color_3ds = ReadFloat(st);
						color_3ds = Math.Max(0, color_3ds);
						color_3ds = Math.Min(1, color_3ds);
						// Float channels are clamped to 0 to 1 and rounded to a byte. For example,
						// 0.5 gives 0.5 × 255 + 0.5 = 128.
						int colorByte = (int)(color_3ds * 255 + 0.5f);
						colorByte = Math.Max(0, colorByte);
						colorByte = Math.Min(255, colorByte);
						rgb[j] = colorByte;
					}
					color = Color.FromArgb(rgb[0], rgb[1], rgb[2]);
					break;
				case (int)ChunkID_3ds.BiteColor:
				case (int)ChunkID_3ds.BiteColorGammaAdjusted:
					// Byte channels are read in red, green, blue order and used directly. The
					// color is opaque.
					int r = ReadChar(st);
					int g = ReadChar(st);
					int b = ReadChar(st);
					color = Color.FromArgb(r, g, b);
					break;
			}
			return color;
		}

		ChunkInfo_3ds ReadChunkInfo(FileStream st)
		{
			ChunkInfo_3ds chunkInfoNew = new ChunkInfo_3ds();
			// The offset is taken before the 6-byte header is read, so offset plus size is where
			// the next sibling begins.
			chunkInfoNew.offset = st.Position;
			chunkInfoNew.id = ReadShort(st);
			chunkInfoNew.size = ReadInt(st);

			return chunkInfoNew;
		}
		#endregion
		#endregion

		public void ExportToSMD(bool productRegistered, string prodName, Form activatingForm, int characterID, string characterName, string studioName, string projectName, string groupName)
		{
			// The export is handed to a new SMDExporter that is given this converter, with every
			// argument passed through unchanged.
			SMDExporter exporter = new SMDExporter(this);
			exporter.Export(productRegistered, prodName, activatingForm, characterID, characterName, studioName, projectName, groupName);
		}
	}
}
