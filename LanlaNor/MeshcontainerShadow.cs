/*
 * Keeps a CPU-side copy of a skinned mesh's vertices and indices, re-skins that copy on demand,
 * and feeds it to a shadow volume. The constructor snapshots the bind-pose vertices and 16-bit
 * indices once. Each UpdateMesh call clones the snapshot, blends every vertex by its bone
 * matrices, rebuilds the shadow from the blended copy, and writes that copy back into the mesh's
 * vertex buffer. The character's shadowVectexFormatIndex picks which vertex struct and which array
 * pair is in use, and it must not change after construction. Only values 0 and 1 are handled; any
 * other value leaves every vertex array null.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Collections;

namespace LanlaNor
{
	public class MeshcontainerShadow
	{
		/// <summary>
		/// Source of the mesh, skin data, bone frames and owning character; it is read on every
		/// update.
		/// </summary>
		private MeshContainerDerived meshContainer;
		/// <summary>
		/// Shadow volume rebuilt from the skinned vertices by BuildShadow and drawn by Render.
		/// </summary>
		private CharacterShadowVolume shadow;

		/// <summary>
		/// Working copy for format 0, replaced by a fresh clone on each skinned update; BuildShadow
		/// reads it.
		/// </summary>
		private CharacterVertex_00[] verts_00 = null;
		/// <summary>
		/// Bind-pose vertices for format 0, read once in Initialize and never modified; each update
		/// and ResetMesh start from it.
		/// </summary>
		private CharacterVertex_00[] vertsOriginal_00;

		/// <summary>
		/// Working copy for format 1, used the same way as verts_00.
		/// </summary>
		private CharacterVertex_01[] verts_01 = null;
		/// <summary>
		/// Bind-pose vertices for format 1.
		/// </summary>
		private CharacterVertex_01[] vertsOriginal_01;

		private int numVerts;
		private int numFaces;

		/// <summary>
		/// Triangle list indices as 16-bit values, three per face, so numFaces * 3 entries.
		/// </summary>
		private short[] indices;
		
		/// <summary>
		/// Construction order matters: Initialize must fill the arrays before any update or
		/// BuildShadow runs.
		/// </summary>
		public MeshcontainerShadow(MeshContainerDerived meshContainer)
		{
			this.meshContainer = meshContainer;

			//initialize the mesh
			this.Initialize();

			//create a shadow volume of correct vertex type
			shadow = new CharacterShadowVolume(
				this.meshContainer.character.graphicWindow,
				true );
		}

		/// <summary>
		/// Copies the vertex and index data out of the GPU buffers into managed arrays that the
		/// skinning code can work on.
		/// </summary>
		private void Initialize()
		{
			this.numVerts = this.meshContainer.MeshData.Mesh.NumberVertices;
			VertexBuffer vb = this.meshContainer.MeshData.Mesh.VertexBuffer;

			switch ( this.meshContainer.character.shadowVectexFormatIndex )
			{
				case 0:
					// Lock with a struct type returns a typed array of numVerts elements from
					// offset 0, so the struct layout must match the mesh's vertex format.
					this.vertsOriginal_00 = (CharacterVertex_00[])vb.Lock( 0, typeof(CharacterVertex_00),0,numVerts );
					vb.Unlock();
					// Only this VertexBuffer reference is disposed; later code fetches the buffer
					// again from the mesh.
					vb.Dispose();
					break;

				case 1:
					this.vertsOriginal_01 = (CharacterVertex_01[])vb.Lock ( 0, typeof(CharacterVertex_01),0,numVerts );
					vb.Unlock();
					vb.Dispose();
					break;
			}

			this.numFaces = this.meshContainer.MeshData.Mesh.NumberFaces;
			// Reads numFaces * 3 shorts, which assumes a 16-bit triangle-list index buffer. For
			// example, 200 faces give 600 indices.
			indices = (short[])this.meshContainer.MeshData.Mesh.LockIndexBuffer( typeof(short),0,numFaces * 3 );
			this.meshContainer.MeshData.Mesh.UnlockIndexBuffer();
		}

		/// <summary>
		/// Must be called each frame after the bone frames' CombinedTransformationMatrix values are
		/// updated, because the blend reads them.
		/// </summary>
		public void UpdateMesh()
		{
			switch ( this.meshContainer.character.shadowVectexFormatIndex )
			{
				case 0:
					this.UpdateMesh_00();
					break;

				case 1:
					this.UpdateMesh_01();
					break;
			}

		}

		/// <summary>
		/// Software skinning for format 0. It does nothing for meshes without SkinInformation, so
		/// those keep their original vertices.
		/// </summary>
		private void UpdateMesh_00()
		{
			if (meshContainer.SkinInformation != null)    //weighted mesh structure
			{
				// Cloning from the bind pose on every call keeps bone transforms from piling up
				// across frames.
				verts_00 = (CharacterVertex_00[])vertsOriginal_00.Clone();    //duplicate original vertices
				if (verts_00 == null)    //first time through?
					return;

				BoneCombination[] bones = meshContainer.GetBones();
				// Each BoneCombination covers a contiguous vertex range (VertexStart, VertexCount)
				// that shares one set of up to NumberInfluences bones.
				for (int i = 0; i < bones.Length; ++i)     //cycle through bones
				{
					ArrayList offsetCMatrices = new ArrayList();
					Matrix[] offsetMatrices = meshContainer.GetOffsetMatrices();    //offsets

					FrameDerived[] boneFrames = meshContainer.GetFrames();      //object space

					//Build a transformation matrix for the bone. The fun thing is
					//that the offset has no knowledge of the other matrices in the
					//heirarchy, so we compute the effective transformation matricies

					for (int x = 0; x < meshContainer.NumberInfluences; ++x)
					{
						int frameIndex = bones[i].BoneId[x];	//frame index of this bone
						// A BoneId of -1 marks an unused influence slot; skipping it makes
						// offsetCMatrices.Count the number of bones that really act on this range.
						if (frameIndex != -1)
						{
							// The offset matrix moves the vertex from mesh space into the bone's
							// space, and the frame's combined matrix carries it back out in its
							// posed place. With DirectX row vectors the left matrix applies first.
							// The same index selects both arrays.
							offsetCMatrices.Add( offsetMatrices[frameIndex] * boneFrames[frameIndex].CombinedTransformationMatrix);
						}
					}

					for (int j = 0; j < bones[i].VertexCount; ++j)    //cycle through verts using weight from BW
					{
						int index = bones[i].VertexStart + j;
						Vector3 pos1 = verts_00[index].p;
						Vector3 norm1 = verts_00[index].n;

						//blending requires temporary variables
						Vector3 pos2 = pos1;
						Vector3 pos3 = pos1;
						Vector3 pos4 = pos1;
						Vector3 pos5 = pos1;
						Vector3 norm2 = norm1;
						Vector3 norm3 = norm1;
						Vector3 norm4 = norm1;
						Vector3 norm5 = norm1;
						Vector3 anim = Vector3.Empty;
						Vector3 animn = Vector3.Empty;

						//transforms verts to the attached bones using offsets and factoring in the bones combined matrix
						switch (offsetCMatrices.Count)
						{
							// The number of matrices found picks the blend. With one bone, the
							// vertex follows that bone fully and no weight is read.
							case 1:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);    //one bone
								anim = pos1;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								animn = norm1;
								break;
							case 2:    //blend
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								// The last weight is implied as 1 minus the stored ones. For
								// example, blend1 = 0.25 gives 0.25 * pos1 + 0.75 * pos2.
								anim = verts_00[index].blend1 * pos1 + (1.0f - verts_00[index].blend1) * pos2;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								animn = verts_00[index].blend1 * norm1 + (1.0f - verts_00[index].blend1) * norm2;
								break;
							case 3:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								pos3.TransformCoordinate((Matrix)offsetCMatrices[2]);
								// Three bones use blend1 and blend2; the third weight is 1 -
								// blend1 - blend2. With 0.5 and 0.3, pos3 gets 0.2.
								anim = verts_00[index].blend1 * pos1 + verts_00[index].blend2 * pos2 + (1.0f - verts_00[index].blend1 - verts_00[index].blend2) * pos3;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								norm3.TransformNormal((Matrix)offsetCMatrices[2]);
								animn = verts_00[index].blend1 * norm1 + verts_00[index].blend2 * norm2 + (1.0f - verts_00[index].blend1 - verts_00[index].blend2) * norm3;
								break;
							case 4:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								pos3.TransformCoordinate((Matrix)offsetCMatrices[2]);
								pos4.TransformCoordinate((Matrix)offsetCMatrices[3]);
								// Four bones use blend1 to blend3, and pos4 takes what is left of
								// 1.
								anim = verts_00[index].blend1 * pos1 + verts_00[index].blend2 * pos2 + verts_00[index].blend3 * pos3 + (1.0f - verts_00[index].blend1 - verts_00[index].blend2 - verts_00[index].blend3) * pos4;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								norm3.TransformNormal((Matrix)offsetCMatrices[2]);
								norm4.TransformNormal((Matrix)offsetCMatrices[3]);
								animn = verts_00[index].blend1 * norm1 + verts_00[index].blend2 * norm2 + verts_00[index].blend3 * norm3 + (1.0f - verts_00[index].blend1 - verts_00[index].blend2 - verts_00[index].blend3) * norm4;
								break;
						}
						verts_00[bones[i].VertexStart + j].p = anim;		//write back transformed position
						// A weighted sum of unit normals is usually shorter than one, for example
						// two opposite-leaning normals at 0.5 each, so it is normalized again
						// before the write-back.
						animn.Normalize();
						verts_00[bones[i].VertexStart + j].n = animn;		//write back transformed normal
					}
				}
				// Identity means the light direction is used as given, without a change into
				// object space.
				BuildShadow(Matrix.Identity, this.meshContainer.character.maxShadowDistance);
				// Uploads the skinned copy so the mesh draws in the same pose that the shadow was
				// built from.
				meshContainer.MeshData.Mesh.VertexBuffer.SetData(verts_00, 0, 0);   //update verts
			}
		}

		/// <summary>
		/// Same skinning as UpdateMesh_00, but for CharacterVertex_01 and the verts_01 and
		/// vertsOriginal_01 arrays.
		/// </summary>
		private void UpdateMesh_01()
		{
			if (meshContainer.SkinInformation != null)    //weighted mesh structure
			{
				verts_01 = (CharacterVertex_01[])vertsOriginal_01.Clone();    //duplicate original vertices
				if (verts_01 == null)    //first time through?
					return;

				BoneCombination[] bones = meshContainer.GetBones();
				for (int i = 0; i < bones.Length; ++i)     //cycle through bones
				{
					ArrayList offsetCMatrices = new ArrayList();
					Matrix[] offsetMatrices = meshContainer.GetOffsetMatrices();    //offsets

					FrameDerived[] boneFrames = meshContainer.GetFrames();      //object space

					//Build a transformation matrix for the bone. The fun thing is
					//that the offset has no knowledge of the other matrices in the
					//heirarchy, so we compute the effective transformation matricies

					for (int x = 0; x < meshContainer.NumberInfluences; ++x)
					{
						int frameIndex = bones[i].BoneId[x];	//frame index of this bone
						if (frameIndex != -1)
						{
							offsetCMatrices.Add( offsetMatrices[frameIndex] * boneFrames[frameIndex].CombinedTransformationMatrix);
						}
					}

					for (int j = 0; j < bones[i].VertexCount; ++j)    //cycle through verts using weight from BW
					{
						int index = bones[i].VertexStart + j;
						Vector3 pos1 = verts_01[index].p;
						Vector3 norm1 = verts_01[index].n;

						//blending requires temporary variables
						Vector3 pos2 = pos1;
						Vector3 pos3 = pos1;
						Vector3 pos4 = pos1;
						Vector3 pos5 = pos1;
						Vector3 norm2 = norm1;
						Vector3 norm3 = norm1;
						Vector3 norm4 = norm1;
						Vector3 norm5 = norm1;
						Vector3 anim = Vector3.Empty;
						Vector3 animn = Vector3.Empty;

						//transforms verts to the attached bones using offsets and factoring in the bones combined matrix
						switch (offsetCMatrices.Count)
						{
							case 1:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);    //one bone
								anim = pos1;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								animn = norm1;
								break;
							case 2:    //blend
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								anim = verts_01[index].blend1 * pos1 + (1.0f - verts_01[index].blend1) * pos2;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								animn = verts_01[index].blend1 * norm1 + (1.0f - verts_01[index].blend1) * norm2;
								break;
							case 3:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								pos3.TransformCoordinate((Matrix)offsetCMatrices[2]);
								anim = verts_01[index].blend1 * pos1 + verts_01[index].blend2 * pos2 + (1.0f - verts_01[index].blend1 - verts_01[index].blend2) * pos3;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								norm3.TransformNormal((Matrix)offsetCMatrices[2]);
								animn = verts_01[index].blend1 * norm1 + verts_01[index].blend2 * norm2 + (1.0f - verts_01[index].blend1 - verts_01[index].blend2) * norm3;
								break;
							case 4:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								pos3.TransformCoordinate((Matrix)offsetCMatrices[2]);
								pos4.TransformCoordinate((Matrix)offsetCMatrices[3]);
								anim = verts_01[index].blend1 * pos1 + verts_01[index].blend2 * pos2 + verts_01[index].blend3 * pos3 + (1.0f - verts_01[index].blend1 - verts_01[index].blend2 - verts_01[index].blend3) * pos4;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								norm3.TransformNormal((Matrix)offsetCMatrices[2]);
								norm4.TransformNormal((Matrix)offsetCMatrices[3]);
								animn = verts_01[index].blend1 * norm1 + verts_01[index].blend2 * norm2 + verts_01[index].blend3 * norm3 + (1.0f - verts_01[index].blend1 - verts_01[index].blend2 - verts_01[index].blend3) * norm4;
								break;
						}
						verts_01[bones[i].VertexStart + j].p = anim;		//write back transformed position
						animn.Normalize();
						verts_01[bones[i].VertexStart + j].n = animn;		//write back transformed normal
					}
				}
				BuildShadow(Matrix.Identity, this.meshContainer.character.maxShadowDistance);
				meshContainer.MeshData.Mesh.VertexBuffer.SetData(verts_01, 0, 0);   //update verts
			}
		}
		
		/// <summary>
		/// Variant of the format 1 skinning that blends with at most three matrices, handling
		/// counts of 1, 2 and 3.
		/// </summary>
		private void UpdateMesh_0A()
		{
			if (meshContainer.SkinInformation != null)    //weighted mesh structure
			{
				verts_01 = (CharacterVertex_01[])vertsOriginal_01.Clone();    //duplicate original vertices
				if (verts_01 == null)    //first time through?
					return;

				BoneCombination[] bones = meshContainer.GetBones();
				for (int i = 0; i < bones.Length; ++i)     //cycle through bones
				{
					ArrayList offsetCMatrices = new ArrayList();
					Matrix[] offsetMatrices = meshContainer.GetOffsetMatrices();    //offsets

					FrameDerived[] boneFrames = meshContainer.GetFrames();      //object space

					//Build a transformation matrix for the bone. The fun thing is
					//that the offset has no knowledge of the other matrices in the
					//heirarchy, so we compute the effective transformation matricies

					for (int x = 0; x < meshContainer.NumberInfluences; ++x)
					{
						int frameIndex = bones[i].BoneId[x];	//frame index of this bone
						if (frameIndex != -1)
						{
							offsetCMatrices.Add( offsetMatrices[frameIndex] * boneFrames[frameIndex].CombinedTransformationMatrix);
						}
					}

					for (int j = 0; j < bones[i].VertexCount; ++j)    //cycle through verts using weight from BW
					{
						int index = bones[i].VertexStart + j;
						Vector3 pos1 = verts_01[index].p;
						Vector3 norm1 = verts_01[index].n;

						//blending requires temporary variables
						Vector3 pos2 = pos1;
						Vector3 pos3 = pos1;
						Vector3 norm2 = norm1;
						Vector3 norm3 = norm1;
						Vector3 anim = Vector3.Empty;
						Vector3 animn = Vector3.Empty;

						//transforms verts to the attached bones using offsets and factoring in the bones combined matrix
						switch (offsetCMatrices.Count)
						{
							case 1:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);    //one bone
								anim = pos1;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								animn = norm1;
								break;
							case 2:    //blend
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								anim = verts_01[index].blend1 * pos1 + (1.0f - verts_01[index].blend1) * pos2;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								animn = verts_01[index].blend1 * norm1 + (1.0f - verts_01[index].blend1) * norm2;
								break;
							case 3:
								pos1.TransformCoordinate((Matrix)offsetCMatrices[0]);
								pos2.TransformCoordinate((Matrix)offsetCMatrices[1]);
								pos3.TransformCoordinate((Matrix)offsetCMatrices[2]);
								anim = verts_01[index].blend1 * pos1 + verts_01[index].blend2 * pos2 + (1.0f - verts_01[index].blend1 - verts_01[index].blend2) * pos3;
								norm1.TransformNormal((Matrix)offsetCMatrices[0]);
								norm2.TransformNormal((Matrix)offsetCMatrices[1]);
								norm3.TransformNormal((Matrix)offsetCMatrices[2]);
								animn = verts_01[index].blend1 * norm1 + verts_01[index].blend2 * norm2 + (1.0f - verts_01[index].blend1 - verts_01[index].blend2) * norm3;
								break;
						}
						verts_01[bones[i].VertexStart + j].p = anim;		//write back transformed position
						animn.Normalize();
						verts_01[bones[i].VertexStart + j].n = animn;		//write back transformed normal
					}
				}
				BuildShadow(Matrix.Identity, this.meshContainer.character.maxShadowDistance);
				meshContainer.MeshData.Mesh.VertexBuffer.SetData(verts_01, 0, 0);   //update verts
			}
		}

		/// <summary>
		/// Rebuilds the shadow volume from the current working vertex array for the active format.
		/// That array must already exist, which means a skinned update has run first.
		/// </summary>
		public void BuildShadow( Matrix matWorld, float maxShadowDistance )
		{
			// Clears the previous volume so that each build starts empty instead of adding to the
			// last frame's geometry.
			shadow.Reset();

			Vector3 light = this.meshContainer.character.graphicWindow.FirstLightDir;
			// The inverse world matrix turns the world-space light direction into the mesh's
			// object space. TransformNormal ignores translation, so only rotation and scale affect
			// it.
			light.TransformNormal( Matrix.Invert( matWorld ) );

			// Besides the mesh data, the shadow gets the extrusion distance, the character's
			// position and its object radius.
			switch ( meshContainer.character.shadowVectexFormatIndex )
			{
				case 0:
					shadow.BuildFromMesh_00(
							this.verts_00,
							this.indices,
							this.numFaces,
							this.numVerts,
							light,
							maxShadowDistance,
							this.meshContainer.character.Position,
							this.meshContainer.character.objectRadius );
					break;

				case 1:
					shadow.BuildFromMesh_01(
						this.verts_01,
						this.indices,
						this.numFaces,
						this.numVerts,
						light,
						maxShadowDistance,
						this.meshContainer.character.Position,
						this.meshContainer.character.objectRadius );
					break;
			}
		}
		
		/// <summary>
		/// Draws the most recently built shadow volume; it does not rebuild it.
		/// </summary>
		public void Render( Device device, Matrix matWorld )
		{
			shadow.Render( device, matWorld );
		}

		/// <summary>
		/// Restores the mesh's vertex buffer to the bind pose by writing back the untouched
		/// snapshot for the active format.
		/// </summary>
		public void ResetMesh()
		{
			switch ( this.meshContainer.character.shadowVectexFormatIndex )
			{
				case 0:
					this.meshContainer.MeshData.Mesh.VertexBuffer.SetData( vertsOriginal_00, 0, 0 );
					break;

				case 1:
					this.meshContainer.MeshData.Mesh.VertexBuffer.SetData( vertsOriginal_01, 0, 0 );
					break;
			}
		}
	}
}
