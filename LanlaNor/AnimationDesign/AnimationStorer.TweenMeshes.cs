/*
 * Builds per-character tween vertex and index buffers from the rows of a character's mesh table,
 * checks a replacement mesh against the table's first mesh, assigns unique character names,
 * collects characters linked through parent and attachment lookups, and turns sound effect rows
 * into DirectSound effect descriptions. Both tween builders read each row's mesh file through
 * CharacterSourceClerk.Read and clone it to TweenVertex format. Only the first row supplies the
 * materials, ambient colors, textures and transparency flag. The index buffer, attribute table and
 * adjacency stream left on the character come from the last row read, so the rows are expected to
 * share vertex count, face count and 16-bit index order.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using System.IO;
using System.Windows.Forms;
using LanlaNor.FileManagerTwoPointOne;
using LanlaNor;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace LanlaNor.AnimationDesign {
	public partial class AnimationStorer {
		/// <summary>
		/// Works toward a fixed point. Parents of the character seed the search, or the character
		/// itself if it has none. Everything attached to the seeds is collected, then the parents
		/// of those attached characters are gathered. Any parent not seen in the previous pass
		/// seeds a further attachment search. The loop stops when a pass leaves the parent list the
		/// same length as the previous snapshot.
		/// </summary>
		public static ArrayList FindAllAttachingCharacters_Obselete(Character character, ArrayList characters) {
			ArrayList attachingCharacters = new ArrayList();
			ArrayList tempArrayList = new ArrayList();
			FindParentCharactersCascade(character, tempArrayList);
			// With no parents found, the character itself becomes the only root, so its own
			// attachments are still collected.
			if(tempArrayList.Count == 0) {
				tempArrayList.Add(character);
			}
			foreach(Character tempCharacter in tempArrayList) {
				FindAllAttachingCharactersCascade(tempCharacter, attachingCharacters, characters);
			}
			// Snapshot of the parent list, used after each pass to detect growth and to tell which
			// parents are new.
			ArrayList tempArrayList2 = new ArrayList();
			foreach(Character tempCharacter in tempArrayList) {
				tempArrayList2.Add(tempCharacter);
			}
			while(true) {
				foreach(Character tempCharacter in attachingCharacters) {
					FindParentCharactersCascade(tempCharacter, tempArrayList);
				}
				// Ends only when no parent was added during this pass; any growth triggers another
				// round of attachment searches.
				if(tempArrayList2.Count == tempArrayList.Count) {
					break;
				}
				// Collects parents present now but absent from the snapshot, compared with ==, so
				// each root's attachments are searched only once.
				ArrayList tempArrayList3 = new ArrayList();
				foreach(Character tempCharacter in tempArrayList) {
					bool tempBool = true;
					foreach(Character tempCharacter2 in tempArrayList2) {
						if(tempCharacter == tempCharacter2) {
							tempBool = false;
							break;
						}
					}
					if(tempBool) {
						tempArrayList3.Add(tempCharacter);
					}
				}
				tempArrayList2 = new ArrayList();
				foreach(Character tempCharacter in tempArrayList) {
					tempArrayList2.Add(tempCharacter);
				}
				foreach(Character tempCharacter in tempArrayList3) {
					FindAllAttachingCharactersCascade(tempCharacter, attachingCharacters, characters);
				}
			}
			return attachingCharacters;
		}

		/// <summary>
		/// Returns null when meshToCheck matches the character's first stored mesh and a message
		/// otherwise. The checks are vertex and face counts, then every 16-bit index, then the
		/// adjacency array passed in. Any exception while loading or comparing returns the
		/// load-failure message. For example, a 100-face mesh compares 300 indices and 300
		/// adjacency entries.
		/// </summary>
		public static string CheckIfMeshCompatible(Device device, DataSet ds, int characterID, Mesh meshToCheck, int[] adj) {
			try {
				// The first row of CharacterMeshTable identifies the mesh that every replacement
				// is compared against.
				int originalID = (int)ds.Tables["CharacterMeshTable"].Rows[0]["ID"];
				ExtendedMaterial[] exMaterials = null;
				GraphicsStream adjStream;
				string meshFilename = GetCharacterIndividualMeshFolderPath(characterID, originalID);
				MemoryStream meshStream;
				ArrayList textureFilenamesToRead;
				ArrayList streams;
				ArrayList textureAlphaStates;
				CharacterSourceClerk.Read(meshFilename, out meshStream, out textureFilenamesToRead, out streams, out textureAlphaStates);
				Mesh tempMesh = Mesh.FromStream(meshStream, MeshFlags.SystemMemory, device, out adjStream, out exMaterials);
				// D3DX adjacency holds three ints per face, one per edge, so the array length is
				// NumberFaces * 3.
				int[] jumi = (int[])adjStream.Read(typeof(int), tempMesh.NumberFaces * 3);
				bool compat = true;
				int originalVertices = tempMesh.NumberVertices, originalFaces = tempMesh.NumberFaces;
				if(originalVertices != meshToCheck.NumberVertices || originalFaces != meshToCheck.NumberFaces) {
					compat = false;
				}
				if(compat) {
					// Both index buffers are read as shorts, so this comparison assumes 16-bit
					// indices. It runs only when the counts already match, which keeps both reads
					// in range.
					short[] ind1 = (short[])tempMesh.IndexBuffer.Lock(0, typeof(short), 0, originalFaces * 3);
					short[] ind2 = (short[])meshToCheck.IndexBuffer.Lock(0, typeof(short), 0, originalFaces * 3);
					for(int n = 0; n < originalFaces * 3; n++) {
						if(ind1[n] != ind2[n]) {
							compat = false;
							break;
						}
					}
					tempMesh.IndexBuffer.Unlock();
					meshToCheck.IndexBuffer.Unlock();
				}
				// A length mismatch in adjacency also rejects the mesh, even when vertices and
				// indices matched.
				if(jumi.Length != adj.Length) {
					compat = false;
				}
				if(compat) {
					for(int x = 0; x < jumi.Length; x++) {
						if(jumi[x] != adj[x]) {
							compat = false;
							break;
						}
					}
				}
				adjStream.Close();
				tempMesh.Dispose();
				if(!compat) {
					return "The new skin mesh is not compatible with the existing mesh.";
				}
				return null;
			} catch {
				return "Failed to load media.";
			}
		}

		/// <summary>
		/// Builds one vertex buffer for each consecutive pair of mesh rows. Each vertex holds
		/// position, normal and texture coordinates for both meshes of the pair, so a shader can
		/// interpolate between them. Example: three rows give two buffers, pairing rows 0 with 1
		/// and 1 with 2. At least two rows are required.
		/// </summary>
		public static void CreateCharacterTweenMeshes(TweeningCharacter character, Device device) {
			DataSet ds = GetCharacterIndividualDataSet(character.characterID);
			// With fewer than two rows there is no pair to tween, so a plain Exception is thrown.
			if(ds.Tables["CharacterMeshTable"].Rows.Count < 2) {
				throw new Exception();
			}
			// One 64-byte vertex in stream 0. Usage index 0 holds the first mesh's position at
			// offset 0, normal at 12 and UV at 24. Usage index 1 holds the second mesh's data at
			// offsets 32, 44 and 56.
			VertexElement[] vertElems = new VertexElement[7];
			vertElems[0] = new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0);
			vertElems[1] = new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0);
			vertElems[2] = new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0);
			vertElems[3] = new VertexElement(0, 32, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 1);
			vertElems[4] = new VertexElement(0, 44, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 1);
			vertElems[5] = new VertexElement(0, 56, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1);
			vertElems[6] = VertexElement.VertexDeclarationEnd;
			VertexDeclaration vertexDeclaration = new VertexDeclaration(device, vertElems);

			GraphicsStream adj = null;
			ExtendedMaterial[] materials = null;
			Texture[] textures = null;
			// One buffer fewer than rows, one for each adjacent pair.
			VertexBuffer[] tweenVBs = new VertexBuffer[ds.Tables["CharacterMeshTable"].Rows.Count - 1];
			ArrayList vertList = new ArrayList();
			IndexBuffer ibTween = null;
			AttributeRange[] attribTable = null;
			int numVertices = 0;
			int numFaces = 0;
			for(int i = 0; i < ds.Tables["CharacterMeshTable"].Rows.Count; i++) {
				DataRow row = ds.Tables["CharacterMeshTable"].Rows[i];
				int meshID = (int)row["ID"];
				string meshFilename = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + character.characterID.ToString() + "\\Mesh_" + meshID.ToString();
				MemoryStream meshStream = null;
				ArrayList textureFilenames = null;
				ArrayList streams = null;
				ArrayList textureAlphaStates = null;
				CharacterSourceClerk.Read(meshFilename, out meshStream, out textureFilenames, out streams, out textureAlphaStates);
				Mesh tempMesh1 = Mesh.FromStream(meshStream, MeshFlags.SystemMemory, device, out adj, out materials);
				// Cloning to TweenVertex.Format makes the vertex data match the TweenVertex layout
				// read back below.
				Mesh tempMesh2 = tempMesh1.Clone(MeshFlags.SystemMemory, TweenVertex.Format, device);
				tempMesh1.Dispose();
				tempMesh1 = tempMesh2;
				numVertices = tempMesh1.NumberVertices;
				numFaces = tempMesh1.NumberFaces;
				VertexBuffer tempMeshVB = tempMesh1.VertexBuffer;
				// The locked vertices are kept in vertList after unlocking; the pairing loop reads
				// them by row index.
				TweenVertex[] verts = (TweenVertex[])tempMeshVB.Lock(0, typeof(TweenVertex), 0, numVertices);
				tempMeshVB.Unlock();
				tempMeshVB.Dispose();
				vertList.Add(verts);

				IndexBuffer ibTempMesh = tempMesh1.IndexBuffer;
				// A new index buffer is made for every row, and only the last one reaches
				// character.tweenIB. Indices are copied byte for byte: 2 bytes times numFaces * 3.
				ibTween = new IndexBuffer(typeof(short), numFaces * 3, device, Usage.WriteOnly, Pool.Managed);
				GraphicsStream gs = ibTween.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * numFaces * 3, 0);
				short[] indices = (short[])ibTempMesh.Lock(0, typeof(short), 0, numFaces * 3);
				gs.Write(indices);
				ibTween.Unlock();
				ibTempMesh.Unlock();
				ibTempMesh.Dispose();
				// Overwritten each row, so the attribute ranges stored on the character belong to
				// the last mesh.
				attribTable = tempMesh1.GetAttributeTable();
				// Only the first row supplies materials, textures and transparency. Later rows
				// contribute vertex positions, normals and UVs only.
				if(i == 0) {
					character.meshID = meshID;
					RetreaveAmbienColorInfoFromDB(character, ds);
					// Ambient colors for the first mesh are indexed by material number, so the
					// list needs at least as many entries as there are materials.
					ArrayList ambients = (ArrayList)character.arAmbients[0];
					for(int n = 0; n < materials.Length; n++) {
						Material tempMaterial = materials[n].Material3D;
						tempMaterial.Ambient = (Color)ambients[n];
						materials[n].Material3D = tempMaterial;
					}
					textures = new Texture[materials.Length];
					for(int n = 0; n < materials.Length; n++) {
						// A material's texture is found by matching its filename against the
						// file's texture list. If several entries match, the last one wins.
						if(materials[n].TextureFilename != null) {
							for(int m = 0; m < textureFilenames.Count; m++) {
								if(materials[n].TextureFilename == (string)textureFilenames[m]) {
									textures[n] = TextureLoader.FromStream(device, (Stream)streams[m]);
								}
							}
						}
					}
					((BaseTweeningCharacter)character).TweenMaterialsOriginal = materials;
					((BaseTweeningCharacter)character).tweenTextures = textures;
					character.textureAlphaStates = textureAlphaStates;
					// The character counts as transparent as soon as one material has diffuse
					// alpha below 255, or has a loaded texture whose alpha state, looked up by
					// material index, is true.
					for(int n = 0; n < materials.Length; n++) {
						Material tempMaterial = materials[n].Material3D;
						if(tempMaterial.Diffuse.A < 255) {
							character.hasTransparentMaterial = true;
							break;
						}
						if(textures[n] != null && (bool)textureAlphaStates[n]) {
							character.hasTransparentMaterial = true;
							break;
						}
					}
					// Only the first row's mesh and texture streams are closed here.
					meshStream.Close();
					meshStream = null;
					for(int n = 0; n < streams.Count; n++) {
						Stream stream = (Stream)streams[n];
						stream.Close();
						stream = null;
					}
					streams = null;
				}
			}
			// Pair i interleaves row i's vertex data into the first half of each vertex and row
			// i+1's into the second half. For example, vertex 5 of buffer 1 takes row 1's vertex 5
			// as p, n, tu and tv, and row 2's vertex 5 as p1, n1, tu1 and tv1. numVertices is the
			// last row's count, so every row must have at least that many vertices.
			for(int i = 0; i < tweenVBs.Length; i++) {
				VertexBuffer rangeVB = new VertexBuffer(typeof(TweenVertex2), numVertices, device, Usage.WriteOnly, VertexFormats.None, Pool.Managed);
				TweenVertex2[] dataRange = (TweenVertex2[])rangeVB.Lock(0, typeof(TweenVertex2), 0, numVertices);
				TweenVertex[] verts1 = (TweenVertex[])vertList[i];
				TweenVertex[] verts2 = (TweenVertex[])vertList[i + 1];
				for(int n = 0; n < numVertices; n++) {
					dataRange[n].p = verts1[n].p;
					dataRange[n].n = verts1[n].n;
					dataRange[n].tu = verts1[n].tu;
					dataRange[n].tv = verts1[n].tv;
					dataRange[n].p1 = verts2[n].p;
					dataRange[n].n1 = verts2[n].n;
					dataRange[n].tu1 = verts2[n].tu;
					dataRange[n].tv1 = verts2[n].tv;
				}
				rangeVB.Unlock();
				tweenVBs[i] = rangeVB;
			}
			character.tweenVBs = tweenVBs;
			character.tweenIB = ibTween;
			character.tweenVertexDeclaration = vertexDeclaration;
			character.tweenVertexSize = Microsoft.DirectX.DXHelp.GetTypeSize(typeof(TweenVertex2));
			character.tweenVertices = numVertices;
			character.numFaces = numFaces;
			character.tweenAttributeRanges = attribTable;
			// adj holds only the adjacency of the last row loaded; earlier streams were replaced
			// as the loop advanced.
			if(adj != null) {
				adj.Close();
			}
		}

		/// <summary>
		/// Loads each mesh row into its own TweenVertex buffer, not into pairs. For every row after
		/// the first, it writes per-vertex blend weights. In design mode it also collects a
		/// thumbnail and description for each row. At least two rows are required. meshCount counts
		/// the rows after the first, so the buffer array has one slot per row.
		/// </summary>
		public static void CreateCharacterAdvancedTweenMeshes(AdvancedTweeningCharacter character, Device device) {
			DataSet ds = GetCharacterIndividualDataSet(character.characterID);
			Image[] meshImages = null;
			string[] meshDescriptions = null;
			// Thumbnails and descriptions are gathered before the row-count check, so they load
			// even when the method then throws.
			if(character.IsInDesignMode) {
				meshImages = new Image[ds.Tables["CharacterMeshTable"].Rows.Count];
				meshDescriptions = new string[ds.Tables["CharacterMeshTable"].Rows.Count];
				for(int i = 0; i < ds.Tables["CharacterMeshTable"].Rows.Count; i++) {
					int meshID = (int)ds.Tables["CharacterMeshTable"].Rows[i]["ID"];
					meshImages[i] = AnimationStorer.GetCharacterThumbneilImage(character.characterID, meshID);
					meshDescriptions[i] = (string)ds.Tables["CharacterMeshTable"].Rows[i]["Description"];
				}
			}
			if(ds.Tables["CharacterMeshTable"].Rows.Count < 2) {
				throw new Exception();
			}
			int meshCount = ds.Tables["CharacterMeshTable"].Rows.Count - 1;
			// One position per row after the first. The array starts at zero, and the branches
			// below write zero into at most the first three slots.
			character.advancedTweeningPositions = new float[meshCount];
			if(meshCount == 1) {
				character.advancedTweeningPositions[0] = 0.0f;
			} else if(meshCount == 2) {
				character.advancedTweeningPositions[0] = 0.0f;
				character.advancedTweeningPositions[1] = 0.0f;
			} else {
				character.advancedTweeningPositions[0] = 0.0f;
				character.advancedTweeningPositions[1] = 0.0f;
				character.advancedTweeningPositions[2] = 0.0f;
			}
			GraphicsStream adj = null;
			ExtendedMaterial[] materials = null;
			Texture[] textures = null;
			VertexBuffer[] tweenVBs = new VertexBuffer[meshCount + 1];
			IndexBuffer ibTween = null;
			AttributeRange[] attribTable = null;
			int numVertices = 0;
			int numFaces = 0;
			for(int i = 0; i < meshCount + 1; i++) {
				DataRow row = ds.Tables["CharacterMeshTable"].Rows[i];
				int meshID = (int)row["ID"];
				string meshFilename = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + character.characterID.ToString() + "\\Mesh_" + meshID.ToString();
				MemoryStream meshStream = null;
				ArrayList textureFilenames = null;
				ArrayList streams = null;
				ArrayList textureAlphaStates = null;
				int[] attrTable = null;
				float[] blendTable = null;
				CharacterSourceClerk.Read(meshFilename, out meshStream, out textureFilenames, out streams, out textureAlphaStates, out attrTable, out blendTable);
				Mesh tempMesh1 = Mesh.FromStream(meshStream, MeshFlags.SystemMemory, device, out adj, out materials);
				Mesh tempMesh2 = tempMesh1.Clone(MeshFlags.SystemMemory, TweenVertex.Format, device);
				tempMesh1.Dispose();
				tempMesh1 = tempMesh2;
				// The first row keeps whatever blend value the clone produced. Other rows take
				// weights from the file. If the file has no attribute table, every vertex gets
				// 1.0.
				if(i != 0) {
					TweenVertex[] verts = (TweenVertex[])tempMesh1.LockVertexBuffer(typeof(TweenVertex), LockFlags.Discard, tempMesh1.NumberVertices);
					if(attrTable != null && attrTable.Length > 0) {
						for(int n = 0; n < attrTable.Length; n++) {
							// attrTable lists vertex indices and blendTable the weight for each at
							// the same position, so the two arrays are read in parallel and each
							// index must be below the vertex count.
							verts[attrTable[n]].blend = blendTable[n];
						}
					} else {
						for (int n = 0; n < verts.Length; n++) {
							verts[n].blend = 1.0f;
						}
					}
					tempMesh1.UnlockVertexBuffer();
				}
				numVertices = tempMesh1.NumberVertices;
				numFaces = tempMesh1.NumberFaces;
				VertexBuffer tempMeshVB = tempMesh1.VertexBuffer;
				// The mesh's vertices are copied into a write-only managed buffer that the
				// character owns. The mesh's own buffer is then unlocked and disposed.
				VertexBuffer tempVertBuf = new VertexBuffer(typeof(TweenVertex), numVertices, device, Usage.WriteOnly, VertexFormats.None, Pool.Managed);
				GraphicsStream wToGraphicsStream = tempVertBuf.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(TweenVertex)) * numVertices, 0);
				TweenVertex[] verts2 = (TweenVertex[])tempMeshVB.Lock(0, typeof(TweenVertex), 0, numVertices);
				wToGraphicsStream.Write(verts2);
				tempVertBuf.Unlock();
				tempMeshVB.Unlock();
				tweenVBs[i] = tempVertBuf;

				tempMeshVB.Dispose();
				// As in the paired builder, a fresh index buffer is made per row and the last one
				// is kept. The same holds for the attribute table.
				ibTween = new IndexBuffer(typeof(short), numFaces * 3, device, Usage.WriteOnly, Pool.Managed);
				IndexBuffer ibTempMesh = tempMesh1.IndexBuffer;
				GraphicsStream gs = ibTween.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * numFaces * 3, 0);
				short[] indices = (short[])ibTempMesh.Lock(0, typeof(short), 0, numFaces * 3);
				gs.Write(indices);
				ibTween.Unlock();
				ibTempMesh.Unlock();
				ibTempMesh.Dispose();
				attribTable = tempMesh1.GetAttributeTable();
				// Material, texture and transparency setup matches the paired builder and uses
				// only the first row.
				if(i == 0) {
					character.meshID = meshID;
					RetreaveAmbienColorInfoFromDB(character, ds);
					ArrayList ambients = (ArrayList)character.arAmbients[0];
					for(int n = 0; n < materials.Length; n++) {
						Material tempMaterial = materials[n].Material3D;
						tempMaterial.Ambient = (Color)ambients[n];
						materials[n].Material3D = tempMaterial;
					}
					textures = new Texture[materials.Length];
					for(int n = 0; n < materials.Length; n++) {
						if(materials[n].TextureFilename != null) {
							for(int m = 0; m < textureFilenames.Count; m++) {
								if(materials[n].TextureFilename == (string)textureFilenames[m]) {
									textures[n] = TextureLoader.FromStream(device, (Stream)streams[m]);
								}
							}
						}
					}
					((BaseTweeningCharacter)character).TweenMaterialsOriginal = materials;
					((BaseTweeningCharacter)character).tweenTextures = textures;
					character.textureAlphaStates = textureAlphaStates;
					for(int n = 0; n < materials.Length; n++) {
						Material tempMaterial = materials[n].Material3D;
						if(tempMaterial.Diffuse.A < 255) {
							character.hasTransparentMaterial = true;
							break;
						}
						if(textures[n] != null && (bool)textureAlphaStates[n]) {
							character.hasTransparentMaterial = true;
							break;
						}
					}
					meshStream.Close();
					meshStream = null;
					for(int n = 0; n < streams.Count; n++) {
						Stream stream = (Stream)streams[n];
						stream.Close();
						stream = null;
					}
					streams = null;
				}
			}
			// meshImages and meshDescriptions stay null outside design mode.
			character.bitmaps = meshImages;
			character.meshDescriptions = meshDescriptions;
			character.tweenVBs = tweenVBs;
			character.tweenIB = ibTween;
			// The vertex size is TweenVertex's, since each buffer here holds a single mesh rather
			// than a pair.
			character.tweenVertexSize = Microsoft.DirectX.DXHelp.GetTypeSize(typeof(TweenVertex));
			character.tweenVertices = numVertices;
			character.numFaces = numFaces;
			character.tweenAttributeRanges = attribTable;
			if(adj != null) {
				adj.Close();
			}
		}

		public static void SetCharacterName(Character character, ArrayList characters) {
			character.characterName = SetCharacterName(character.characterName, characters);
		}
		/// <summary>
		/// Gathers every existing name, including the character's own if it is in the list, and
		/// asks My3DUtil.GetUniqueName for a name that differs from them. A null list gives an
		/// empty set of names.
		/// </summary>
		public static string SetCharacterName(string oldName, ArrayList characters) {
			ArrayList names = new ArrayList();
			if(characters != null) {
				foreach(Character character in characters) {
					names.Add(character.characterName);
				}
			}
			return My3DUtil.GetUniqueName(names, oldName);
		}
		/// <summary>
		/// Converts the rows whose BackGround flag equals backGround into EffectInfo objects. Each
		/// holds a DirectSound effect GUID and settings taken from Value0 to Value6 according to
		/// EfftectType 0 to 7. A null rows collection returns an empty list, but rows that exist
		/// with none matching return null, so callers see two different empty results.
		/// </summary>
		private static ArrayList GetSoundEffectInfosFromDataSet(SoundEffectTable table, bool backGround) {
			if(table.rows == null) {
				return new ArrayList();
			}
			ArrayList soundEffectInfos = new ArrayList();
			foreach(SoundEffectTableRow row in table.rows) {
				// A description and info are made for every row, but only rows with a matching
				// BackGround flag are added.
				Microsoft.DirectX.DirectSound.EffectDescription description = new Microsoft.DirectX.DirectSound.EffectDescription();
				EffectInfo soundEffectInfo = new EffectInfo();
				if(row.BackGround == backGround) {
					// Types 0 to 7 map to chorus, compressor, distortion, echo, flanger, gargle,
					// parametric EQ and waves reverb. Any other type is still added, with a
					// default description and no settings.
					if(row.EfftectType == 0) {
						description.GuidEffectClass = DSoundHelper.StandardChorusGuid;
						EffectsChorus effect = new EffectsChorus();
						effect.WetDryMix = (float)row.Value0;
						effect.Frequency = (float)row.Value1;
						effect.Feedback = (float)row.Value2;
						effect.Depth = (float)row.Value3;
						effect.Delay = (float)row.Value4;
						effect.Waveform = row.Value5;
						effect.Phase = row.Value6;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 1) {
						description.GuidEffectClass = DSoundHelper.StandardCompressorGuid;
						EffectsCompressor effect = new EffectsCompressor();
						effect.Gain = (float)row.Value0;
						effect.Attack = (float)row.Value1;
						effect.Release = (float)row.Value2;
						effect.Threshold = (float)row.Value3;
						effect.Ratio = (float)row.Value4;
						effect.Predelay = (float)row.Value5;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 2) {
						description.GuidEffectClass = DSoundHelper.StandardDistortionGuid;
						EffectsDistortion effect = new EffectsDistortion();
						effect.Gain = (float)row.Value0;
						effect.Edge = (float)row.Value1;
						effect.PostEqCenterFrequency = (float)row.Value2;
						effect.PostEqBandwidth = (float)row.Value3;
						effect.PreLowpassCutoff = (float)row.Value4;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 3) {
						description.GuidEffectClass = DSoundHelper.StandardEchoGuid;
						EffectsEcho effect = new EffectsEcho();
						effect.WetDryMix = (float)row.Value0;
						effect.Feedback = (float)row.Value1;
						effect.LeftDelay = (float)row.Value2;
						effect.RightDelay = (float)row.Value3;
						effect.PanDelay = row.Value4;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 4) {
						description.GuidEffectClass = DSoundHelper.StandardFlangerGuid;
						EffectsFlanger effect = new EffectsFlanger();
						effect.WetDryMix = (float)row.Value0;
						effect.Depth = (float)row.Value1;
						effect.Feedback = (float)row.Value2;
						effect.Frequency = (float)row.Value3;
						effect.Delay = (float)row.Value4;
						effect.Waveform = row.Value5;
						effect.Phase = row.Value6;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 5) {
						description.GuidEffectClass = DSoundHelper.StandardGargleGuid;
						EffectsGargle effect = new EffectsGargle();
						// Gargle reads its rate from Value0 and its wave shape from Value5,
						// leaving Value1 to Value4 unused.
						effect.RateHz = row.Value0;
						effect.WaveShape = row.Value5;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 6) {
						description.GuidEffectClass = DSoundHelper.StandardParamEqGuid;
						EffectsParamEq effect = new EffectsParamEq();
						effect.Center = (float)row.Value0;
						effect.Bandwidth = (float)row.Value1;
						effect.Gain = (float)row.Value2;
						soundEffectInfo.EffectSettings = effect;
					} else if(row.EfftectType == 7) {
						description.GuidEffectClass = DSoundHelper.StandardWavesReverbGuid;
						EffectsWavesReverb effect = new EffectsWavesReverb();
						effect.InGain = (float)row.Value0;
						effect.ReverbMix = (float)row.Value1;
						effect.ReverbTime = (float)row.Value2;
						effect.HighFrequencyRtRatio = (float)row.Value3;
						soundEffectInfo.EffectSettings = effect;
					}
					soundEffectInfo.description = description;
					soundEffectInfos.Add(soundEffectInfo);
				}
			}
			if(soundEffectInfos.Count > 0) {
				return soundEffectInfos;
			}
			return null;
		}
	}
}
