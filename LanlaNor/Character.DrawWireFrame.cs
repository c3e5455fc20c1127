/// A class for generic game characters. Provides support for both
/// regular mesh transformation and matrix pallet based skinning.
using System;
using System.Collections;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor {
	/// <summary>
	/// Description of Character.
	/// </summary>
	public partial class Character : BasicVisibleObject {
		#region Drawing Technique

		/// <summary>
		/// Draws the mesh container in wireframe.
		/// </summary>
		/// <param name="mesh">The mesh container to draw.</param>
		private void DrawMeshContainerInWireFrame_Obselete(MeshContainerDerived mesh, FrameDerived frame) {
			// A container without a mesh returns before any render state is touched, so there is
			// no fill mode to restore.
			if (mesh.MeshData.Mesh == null)
				return;

			// The fill mode is saved here and restored after the label at the end, which both the
			// skinned path (via goto) and the rigid path reach.
			FillMode prevouseFillMode = device.RenderState.FillMode;
			device.RenderState.FillMode = FillMode.WireFrame;

			// Skinned drawing runs only when skin info is present and valid, and then only when
			// the character is not being modified or this mesh is in skinning mode; otherwise the
			// mesh falls through and is drawn rigidly with its frame matrix.
			if ((mesh.SkinInformation != null) && (mesh.IsSkinInfoValid == true)) {
				//=================
				// Skinned Meshes | 
				//=================
				if (isInModifying == false || mesh.isMeshInSkiningMode == true) {
					if (usingIndexedSkining == true) {
						DrawIndexedSkinInWireFrame(mesh);
					}
					else {
						DrawNonIndexedSkinInWireFrame(mesh);
					}
					// Jumps past the rigid world transform and subset loop straight to the state
					// restore, so a skinned mesh is never drawn twice.
					goto SkinDrawingExecuted;
				}
			}
			
			// World matrix priority: the swing pivot matrix when mesh movement is disabled, else
			// the exploded matrix, else the plain combined frame matrix. The explosion form takes
			// the frame result into the character's local space with the inverse character matrix,
			// applies the explode matrix there, then returns to world space.
			if (isMeshMoveDisabled) {
				device.Transform.World = frame.swingPivotMat.matrix;
			}
			else if (mesh.explosionSize != 0f) {
				device.Transform.World =
					frame.CombinedTransformationMatrix *
					Matrix.Invert(this.Matrix) *
					mesh.explodeMatrice *
					this.Matrix;
			}
			else
				device.Transform.World = frame.CombinedTransformationMatrix;
			// Clearing the texture and using the wireframe material draws every line in one flat
			// material whatever the mesh's own textures are.
			device.SetTexture(0, null);
			device.Material = WireFrameMaterial;

			// One subset is drawn per material entry, the material index being used as the
			// attribute id; an exception from one subset is swallowed so the remaining subsets
			// still draw.
			ExtendedMaterial[] meshMaterials = mesh.GetMaterials();
			for (int i = 0; i < meshMaterials.Length; i++) {
				try {
					mesh.MeshData.Mesh.DrawSubset(i);
				}
				catch {}
			}
			device.RenderState.AlphaBlendEnable = false;
			

			SkinDrawingExecuted:;

			device.RenderState.FillMode = prevouseFillMode;
			device.RenderState.AlphaBlendEnable = false;
		}

		/// <summary>
		/// With one influence, ZeroWeights blends a single matrix with no stored weight; otherwise
		/// the enum value is influences minus one, e.g. 3 influences gives value 2 (two stored
		/// weights, the third implied as one minus their sum).
		/// </summary>
		private void DrawIndexedSkinInWireFrame(MeshContainerDerived mesh) {
			if (mesh.NumberInfluences == 1)
				device.RenderState.VertexBlend = VertexBlend.ZeroWeights;
			else
				device.RenderState.VertexBlend = (VertexBlend)(mesh.NumberInfluences - 1);
			// Indexed blending is switched on only for a positive influence count; with zero it
			// keeps whatever value it had.
			if (mesh.NumberInfluences > 0) 
				device.RenderState.IndexedVertexBlendEnable = true;
			// The offset matrices and frames are indexed by bone id, while the bone combinations
			// are indexed by attribute group.
			BoneCombination [] boneCombinations = mesh.GetBones();
			Matrix [] offsetMatrices = mesh.GetOffsetMatrices();
			FrameDerived [] frames = mesh.GetFrames();
			device.SetTexture(0, null);
			device.Material = WireFrameMaterial;
			// For each attribute group every palette slot p is loaded with its bone's matrix
			// before subset i is drawn; a bone id of -1 marks an empty slot and leaves that slot's
			// previous matrix on the device.
			for (int i = 0; i < mesh.NumberAttributes; i++) {
				for (int p = 0; p < mesh.NumberPaletteEntries; p++) {
					int matrixIndex = boneCombinations[i].BoneId[p];
					if (matrixIndex != -1) {
						Matrix mat;
						if (mesh.explosionSize != 0f) {
							// Skin matrix is offset times combined frame; with explosion it is
							// then moved into character space, offset by this attribute group's
							// explode matrix, and moved back.
							mat =  offsetMatrices[matrixIndex] *
								frames[matrixIndex].CombinedTransformationMatrix *
								Matrix.Invert(this.Matrix) * mesh.explodeMatrices[i] *
								this.Matrix;
						}
						else {
							mat =  offsetMatrices[matrixIndex] *
								frames[matrixIndex].CombinedTransformationMatrix;
						}
						device.Transform.SetWorldMatrixByIndex(p, mat);
					}
				}
				try {
					mesh.MeshData.Mesh.DrawSubset(i);
				}
				catch {}
			}
			// Blending is switched off afterwards so later rigid draws are not blended with stale
			// palette matrices.
			device.RenderState.VertexBlend = VertexBlend.Disable;
			device.RenderState.IndexedVertexBlendEnable = false;
		}

		/// <summary>
		/// Non-indexed skinning: each bone combination uses fixed blend slots 0 to
		/// NumberInfluences-1 rather than a palette.
		/// </summary>
		private void DrawNonIndexedSkinInWireFrame(MeshContainerDerived mesh) {
			BoneCombination [] boneCombinations = mesh.GetBones();
			Matrix [] offsetMatrices = mesh.GetOffsetMatrices();
			FrameDerived [] frames = mesh.GetFrames();
			device.SetTexture(0, null);
			device.Material = WireFrameMaterial;
			for(int i=0;i<boneCombinations.Length;++i) {
				if (isRenderingShadow == false) {
					// Ends as the highest slot index holding a valid bone, not a count: BoneId {4,
					// 7, -1, -1} gives 1, so two blend matrices are needed.
					int currentMaxInfluences = 0;
					for (int j =0; j < mesh.NumberInfluences; j++) {
						if (boneCombinations[i].BoneId[j] != -1) { 
							currentMaxInfluences = j;
						}
					}
					// If the device supports fewer blend matrices than needed, no matrices or
					// blend state are set and the subset is still drawn with whatever state is
					// left.
					if (device.DeviceCaps.MaxVertexBlendMatrices >= (currentMaxInfluences + 1)) {
						for (int p = 0; p < mesh.NumberInfluences; p++) {
							int matrixIndex = boneCombinations[i].BoneId[p];
							if(matrixIndex != -1) {
								Matrix mat;
								if (mesh.explosionSize != 0f) {
									mat =  offsetMatrices[matrixIndex] *
										frames[matrixIndex].CombinedTransformationMatrix *
										Matrix.Invert(this.Matrix) * mesh.explodeMatrices[i] *
										this.Matrix;
								}
								else {
									mat =  offsetMatrices[matrixIndex] *
										frames[matrixIndex].CombinedTransformationMatrix;
								}
								device.Transform.SetWorldMatrixByIndex(p, mat);
							}
							
						}
						// The highest used index doubles as the weight count: index 1 maps to
						// OneWeights, blending two matrices with one stored weight.
						device.RenderState.VertexBlend = (VertexBlend)currentMaxInfluences;
					}
				}
				else {
					// While rendering shadows, skinning is bypassed with an identity world and
					// blending disabled.
					device.Transform.World = Matrix.Identity;
					device.RenderState.VertexBlend = VertexBlend.Disable;
				}
				try {
					mesh.MeshData.Mesh.DrawSubset(i);
				}
				catch {}
				device.RenderState.SpecularEnable = false;
			}
			device.RenderState.AlphaBlendEnable = false;
			device.RenderState.VertexBlend = VertexBlend.Disable;
		}

		/// <summary>
		/// Skinned meshes here are drawn only through the shader-based indexed path; when indexed
		/// skinning is off the goto still runs, so a skinned mesh draws nothing in this method.
		/// </summary>
		private void DrawMeshContainerInWireFrameGlow(MeshContainerDerived mesh, FrameDerived frame) {
			if (mesh.MeshData.Mesh == null)
				return;

			FillMode prevouseFillMode = device.RenderState.FillMode;
			device.RenderState.FillMode = FillMode.WireFrame;
			
			// The emissive white is what feeds the effect's Diffuse parameter below, giving (1, 1,
			// 1, 1).
			Material glowMaterial = new Material();
			glowMaterial.Emissive = Color.White;

			if ((mesh.SkinInformation != null) && (mesh.IsSkinInfoValid == true)) {
				//=================
				// Skinned Meshes | 
				//=================
				if (isInModifying == false || mesh.isMeshInSkiningMode == true) {
					if (usingIndexedSkining == true) {
						DrawIndexedSkinInWireFrameGlow(mesh, 1f, glowMaterial);
					}
					goto SkinDrawingExecuted;
				}
			}

			// Same world selection as the plain wireframe path, kept in a local because it goes
			// both to the device transform and to the effect's World parameter.
			Matrix matWorld;
			if (isMeshMoveDisabled) 
				matWorld = frame.swingPivotMat.matrix;
			else if (mesh.explosionSize != 0f) {
				matWorld =
					frame.CombinedTransformationMatrix *
					Matrix.Invert(this.Matrix) *
					mesh.explodeMatrice *
					this.Matrix;
			}
			else
				matWorld = frame.CombinedTransformationMatrix;
			device.Transform.World = matWorld;
			device.SetTexture(0, null);

			ExtendedMaterial[] meshMaterials = mesh.GetMaterials();
			// Effect parameters are set per material entry; if any SetValue throws, the effect
			// field is cleared, the container's BuildEffect is called with the device, and the
			// loop ends, so no further subsets draw in this call.
			for (int i = 0; i < meshMaterials.Length; i++) {
				try {
					staticSkinGlowEffect.SetValue("World", matWorld);
					staticSkinGlowEffect.SetValue("ViewProj",
						graphicWindow.matView *
						graphicWindow.matProj);
					staticSkinGlowEffect.SetValue("Diffuse", 
						new Microsoft.DirectX.Vector4(
							glowMaterial.EmissiveColor.Red,
							glowMaterial.EmissiveColor.Green,
							glowMaterial.EmissiveColor.Blue,
							glowMaterial.EmissiveColor.Alpha));
					staticSkinGlowEffect.SetValue("ObjectRadius", this.ObjectRadius);
					staticSkinGlowEffect.SetValue("OrthographicView", graphicWindow.orthographicView);
					staticSkinGlowEffect.SetValue("HasEffect", !isInModeling);
					staticSkinGlowEffect.SetValue("NearPlane", graphicWindow.nearViewPlanePos);
					staticSkinGlowEffect.SetValue("FarPlane", graphicWindow.farViewPlanePos);
					// The glow size is passed as zero.
					float radiusOfGlow = 0f;
					staticSkinGlowEffect.SetValue("GlowSize", radiusOfGlow);
				}
				catch {
					staticSkinGlowEffect = null;
					staticSkinGlowEffectContainer.BuildEffect(device);	
					break;
				}

				// The technique is applied after the parameters; Begin returns the pass count,
				// each pass draws subset i, and End closes the effect before the next material.
				staticSkinGlowEffect.Technique = this.staticSkinGlowEffectHandle;

				// Draws the mesh using the specified effect
				int numPasses = staticSkinGlowEffect.Begin(FX.None);
				for (int p = 0; p < numPasses; ++p) {
					staticSkinGlowEffect.Pass(p);
					try {
						mesh.MeshData.Mesh.DrawSubset(i);
					}
					catch {}
				}
				staticSkinGlowEffect.End();
			}
			SkinDrawingExecuted:;

			device.RenderState.FillMode = prevouseFillMode;
			device.RenderState.AlphaBlendEnable = false;
		}

		private void DrawIndexedSkinInWireFrameGlow(MeshContainerDerived mesh, float glowSize, Material glowMaterial) {
			device.SetTexture(0, null);

			// Blend state is set from the influence count the same way as in the fixed-function
			// indexed path.
			if (mesh.NumberInfluences == 1)
				device.RenderState.VertexBlend = VertexBlend.ZeroWeights;
			else
				device.RenderState.VertexBlend = (VertexBlend)(mesh.NumberInfluences - 1);
			if (mesh.NumberInfluences > 0) 
				device.RenderState.IndexedVertexBlendEnable = true;
			BoneCombination [] boneCombinations = mesh.GetBones();
			Matrix [] offsetMatrices = mesh.GetOffsetMatrices();
			FrameDerived [] frames = mesh.GetFrames();
			// One palette array is reused across attribute groups; slots with bone id -1 keep the
			// previous group's matrix, or the all-zero default matrix if never written.
			Matrix [] boneMatrices = new Matrix[mesh.NumberPaletteEntries];
			
			for (int i = 0; i < mesh.NumberAttributes; i++) {
				for (int p = 0; p < mesh.NumberPaletteEntries; p++) {
					int matrixIndex = boneCombinations[i].BoneId[p];
					if (matrixIndex != -1) {
						Matrix mat;
						if (mesh.explosionSize != 0f) {
							mat =  offsetMatrices[matrixIndex] *
								frames[matrixIndex].CombinedTransformationMatrix *
								Matrix.Invert(this.Matrix) * mesh.explodeMatrices[i] *
								this.Matrix;
						}
						else {
							mat =  offsetMatrices[matrixIndex] *
								frames[matrixIndex].CombinedTransformationMatrix;
						}
						boneMatrices[p] = mat;
					}
				}

				try {
					// The whole palette is uploaded each group; CurNumBones gets influences minus
					// one, matching the value used for VertexBlend above.
					blendedSkinGlowEffect.SetValue("amPalette", boneMatrices); 
					blendedSkinGlowEffect.SetValue("mViewProj", graphicWindow.matView * graphicWindow.matProj); 
					blendedSkinGlowEffect.SetValue("diffuseIn", 
						new Microsoft.DirectX.Vector4(
							glowMaterial.EmissiveColor.Red,
							glowMaterial.EmissiveColor.Green,
							glowMaterial.EmissiveColor.Blue,
							glowMaterial.EmissiveColor.Alpha));
					blendedSkinGlowEffect.SetValue("ObjectRadius", this.ObjectRadius); 
					blendedSkinGlowEffect.SetValue("OrthographicView", graphicWindow.orthographicView); 
					blendedSkinGlowEffect.SetValue("NearPlane", graphicWindow.nearViewPlanePos); 
					blendedSkinGlowEffect.SetValue("FarPlane", graphicWindow.farViewPlanePos); 
					blendedSkinGlowEffect.SetValue("CurNumBones", mesh.NumberInfluences - 1);
					float radiusOfGlow = 0f;
					blendedSkinGlowEffect.SetValue("glowSize", radiusOfGlow);
				}
				catch {
					blendedSkinGlowEffect = null;
					blendedSkinGlowEffectContainer.BuildEffect(device);
					device.RenderState.VertexBlend = VertexBlend.Disable;
					device.RenderState.IndexedVertexBlendEnable = false;
					return;
				}
				// Vertex shader version exactly 1.1 selects the second technique handle; any other
				// version selects the first.
				if (graphicWindow.Caps.VertexShaderVersion == new Version(1, 1)) {
					blendedSkinGlowEffect.Technique = blendedSkinGlowEffectHandle1;
				}
				else
					blendedSkinGlowEffect.Technique = blendedSkinGlowEffectHandle0;

				// Draws the mesh using the specified effect
				int numPasses = blendedSkinGlowEffect.Begin(FX.None);
				for (int p = 0; p < numPasses; ++p) {
					blendedSkinGlowEffect.Pass(p);
					try {
						mesh.MeshData.Mesh.DrawSubset(i);
					}
					catch {}

				}
				blendedSkinGlowEffect.End();
			}
			
			device.RenderState.VertexBlend = VertexBlend.Disable;
			device.RenderState.IndexedVertexBlendEnable = false;
		}

		/// <summary>
		/// Draws the mesh container.
		/// </summary>
		/// <param name="mesh">The mesh container to draw.</param>
		/// <param name="frame">The FrameDerived in which the mesh 'data' is in container in.</param>
		private void DrawMeshContainer_WithEffect(MeshContainerDerived mesh, FrameDerived frame) {
			if (mesh.MeshData.Mesh == null)
				return;

			// Holds the last attribute id whose material and texture were applied, shared by both
			// loops so consecutive groups with the same id skip repeating those state changes; -1
			// means none yet.
			int prev = -1;
			
			if ((mesh.SkinInformation != null) && mesh.IsSkinInfoValid == true) {
				BoneCombination[] boneCombos = mesh.GetBones();
				if (drawInTransparent == false) {
					for (int i = 0; i < boneCombos.Length; i++) {
						// Subsets with diffuse alpha below 255 are left for the second loop.
						Microsoft.DirectX.Direct3D.Material currentMoreMaterial = mesh.GetMaterials()[boneCombos[i].AttribId].Material3D;
						if (currentMoreMaterial.Diffuse.A < 255) continue;

						if (prev != boneCombos[i].AttribId || prev == -1) {
							Microsoft.DirectX.Direct3D.Material mat = mesh.GetMaterials()[boneCombos[i].AttribId].Material3D;
							Microsoft.DirectX.Direct3D.Material usedMaterial = GetUsedMaterial(mat);
							// Specular is enabled only when the source material has nonzero
							// specular RGB; the test reads the original material while the device
							// receives GetUsedMaterial's result.
							if (mat.Specular.R == 0 && mat.Specular.G == 0 && mat.Specular.B == 0)
								device.RenderState.SpecularEnable = false;
							else
								device.RenderState.SpecularEnable = true;
							device.Material = usedMaterial;
							device.SetTexture(0, mesh.GetTextures()[boneCombos[i].AttribId]);
							prev = boneCombos[i].AttribId;
						}

						int currMaxBoneIndex = 0;
						for (int a =0 ;a < mesh.NumberInfluences ; a++) {
							if (boneCombos[i].BoneId[a] != -1)
								currMaxBoneIndex = a;
						}

						// One matrix per valid bone, in slot order; when the device lacks enough
						// blend matrices the list stays empty and none of the effect branches
						// below runs, so that subset is not drawn in this loop.
						System.Collections.ArrayList mats = new ArrayList();
						if (device.DeviceCaps.MaxVertexBlendMatrices >= (currMaxBoneIndex + 1)) {
							Matrix [] offsetMatrices = mesh.GetOffsetMatrices();
							FrameDerived [] frames = mesh.GetFrames();
							for (int j = 0; j < mesh.NumberInfluences; j++) {
								int matrixIndex = boneCombos[i].BoneId[j];
								if (matrixIndex != -1) {
									Matrix matResult;
									if (mesh.explosionSize != 0f) {
										matResult =  offsetMatrices[matrixIndex] *
											frames[matrixIndex].CombinedTransformationMatrix *
											Matrix.Invert(this.Matrix) * mesh.explodeMatrices[i] *
											this.Matrix;
									}
									else
										matResult =  offsetMatrices[matrixIndex] *
											frames[matrixIndex].CombinedTransformationMatrix;
									
									mats.Add(matResult);
								}
							}
						}
						// Diffuse is fixed to red, which the divisions by 255 turn into (1, 0, 0,
						// 1).
						System.Drawing.Color diffuse = System.Drawing.Color.Red;
						// The effect is picked by matrix count: one matrix uses enMapEffect0 with
						// World, up to four uses enMapEffect3 with World through World3; zero or
						// more than four matrices draw nothing. Unlike the glow path, SetValue
						// failures here are not caught.
						if (mats.Count == 1) {
							enMapEffect0.SetValue("EyeLocation", new Microsoft.DirectX.Vector4(
								graphicWindow.vEyePt.X,
								graphicWindow.vEyePt.Y,
								graphicWindow.vEyePt.Z,
								1.0f));
							enMapEffect0.SetValue("ViewProj",
								graphicWindow.matView * graphicWindow.matProj);
							enMapEffect0.SetValue("DiffuseIn", 
								new Microsoft.DirectX.Vector4(
									diffuse.R/255f,
									diffuse.G/255f,
									diffuse.B/255f,
									diffuse.A/255f));
							enMapEffect0.SetValue("World", (Microsoft.DirectX.Matrix)mats[0]);
							enMapEffect0.Technique = "enMapTechnique";
							
							// Draws the mesh using the specified effect
							int numPasses = enMapEffect0.Begin(FX.None);
							for (int p = 0; p < numPasses; ++p) {
								enMapEffect0.Pass(p);
								try {
									mesh.MeshData.Mesh.DrawSubset(i);
								}
								catch {}
							}
							enMapEffect0.End();
						}
						else if (mats.Count == 2) {
							enMapEffect1.SetValue("EyeLocation", new Microsoft.DirectX.Vector4(
								graphicWindow.vEyePt.X,
								graphicWindow.vEyePt.Y,
								graphicWindow.vEyePt.Z,
								1.0f));
							enMapEffect1.SetValue("ViewProj",
								graphicWindow.matView * graphicWindow.matProj);
							enMapEffect1.SetValue("DiffuseIn", 
								new Microsoft.DirectX.Vector4(
									diffuse.R/255f,
									diffuse.G/255f,
									diffuse.B/255f,
									diffuse.A/255f));
							enMapEffect1.SetValue("World", (Microsoft.DirectX.Matrix)mats[0]);
							enMapEffect1.SetValue("World1", (Microsoft.DirectX.Matrix)mats[1]);
							enMapEffect1.Technique = "enMapTechnique";
							
							// Draws the mesh using the specified effect
							int numPasses = enMapEffect1.Begin(FX.None);
							for (int p = 0; p < numPasses; ++p) {
								enMapEffect1.Pass(p);
								try {
									mesh.MeshData.Mesh.DrawSubset(i);
								}
								catch {}
							}
							enMapEffect1.End();
						}
						else if (mats.Count == 3) {
							enMapEffect2.SetValue("EyeLocation", new Microsoft.DirectX.Vector4(
								graphicWindow.vEyePt.X,
								graphicWindow.vEyePt.Y,
								graphicWindow.vEyePt.Z,
								1.0f));
							enMapEffect2.SetValue("ViewProj",
								graphicWindow.matView * graphicWindow.matProj);
							enMapEffect2.SetValue("DiffuseIn", 
								new Microsoft.DirectX.Vector4(
									diffuse.R/255f,
									diffuse.G/255f,
									diffuse.B/255f,
									diffuse.A/255f));
							enMapEffect2.SetValue("World", (Microsoft.DirectX.Matrix)mats[0]);
							enMapEffect2.SetValue("World1", (Microsoft.DirectX.Matrix)mats[1]);
							enMapEffect2.SetValue("World2", (Microsoft.DirectX.Matrix)mats[2]);
							enMapEffect2.Technique = "enMapTechnique";
							
							// Draws the mesh using the specified effect
							int numPasses = enMapEffect2.Begin(FX.None);
							for (int p = 0; p < numPasses; ++p) {
								enMapEffect2.Pass(p);
								try {
									mesh.MeshData.Mesh.DrawSubset(i);
								}
								catch {}
							}
							enMapEffect2.End();
						}
						else if (mats.Count == 4) {
							enMapEffect3.SetValue("EyeLocation", new Microsoft.DirectX.Vector4(
								graphicWindow.vEyePt.X,
								graphicWindow.vEyePt.Y,
								graphicWindow.vEyePt.Z,
								1.0f));
							enMapEffect3.SetValue("ViewProj",
								graphicWindow.matView * graphicWindow.matProj);
							enMapEffect3.SetValue("DiffuseIn", 
								new Microsoft.DirectX.Vector4(
									diffuse.R/255f,
									diffuse.G/255f,
									diffuse.B/255f,
									diffuse.A/255f));
							enMapEffect3.SetValue("World", (Microsoft.DirectX.Matrix)mats[0]);
							enMapEffect3.SetValue("World1", (Microsoft.DirectX.Matrix)mats[1]);
							enMapEffect3.SetValue("World2", (Microsoft.DirectX.Matrix)mats[2]);
							enMapEffect3.SetValue("World3", (Microsoft.DirectX.Matrix)mats[3]);
							enMapEffect3.Technique = "enMapTechnique";
							
							// Draws the mesh using the specified effect
							int numPasses = enMapEffect3.Begin(FX.None);
							for (int p = 0; p < numPasses; ++p) {
								enMapEffect3.Pass(p);
								try {
									mesh.MeshData.Mesh.DrawSubset(i);
								}
								catch {}
							}
							enMapEffect3.End();
						}
					}
				}
				
				// Second pass over the same bone combinations; when drawInTransparent is true this
				// is the only pass.
				for (int i = 0; i < boneCombos.Length; i++) {
					if (drawInTransparent == false) {
						Microsoft.DirectX.Direct3D.Material currentMoreMaterial = mesh.GetMaterials()[boneCombos[i].AttribId].Material3D;
						// Fully opaque subsets were already drawn by the effect loop and are
						// skipped.
						if (currentMoreMaterial.Diffuse.A == 255) continue;

						if (prev != boneCombos[i].AttribId || prev == -1) {
							Microsoft.DirectX.Direct3D.Material mat = mesh.GetMaterials()[boneCombos[i].AttribId].Material3D;
							Microsoft.DirectX.Direct3D.Material usedMaterial = GetUsedMaterial(mat);
							if (mat.Specular.R == 0 && mat.Specular.G == 0 && mat.Specular.B == 0)
								device.RenderState.SpecularEnable = false;
							else
								device.RenderState.SpecularEnable = true;
							device.Material = usedMaterial;
							device.SetTexture(0, mesh.GetTextures()[boneCombos[i].AttribId]);
							prev = boneCombos[i].AttribId;
						}
					}
					else {
						// In transparent mode textures are dropped and the material reflects
						// whether the character is selected for animation design; prev is not
						// updated on this branch.
						device.SetTexture(0, null);
						if (isSelectedForAnimationDesign) {
							device.Material = transParentMaterialSelected;
						}
						else {
							device.Material = transparentMaterialUnselected;
						}
					}

					// Highest valid slot index, computed as in the non-indexed wireframe path.
					int currMaxBoneIndex = 0;
					for (int a =0 ;a < mesh.NumberInfluences ; a++) {
						if (boneCombos[i].BoneId[a] != -1)
							currMaxBoneIndex = a;
					}
					if (isRenderingShadow == false) {
						// When the device has too few blend matrices, the matrices and blend state
						// from the previous draw are left in place.
						if (device.DeviceCaps.MaxVertexBlendMatrices >= currMaxBoneIndex + 1) {
							Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
							FrameDerived[] frames = mesh.GetFrames();
							for (int j = 0; j < mesh.NumberInfluences; j++) {
								int matrixIndex = boneCombos[i].BoneId[j];
								if (matrixIndex != -1) {
									Matrix mat;
									if (mesh.explosionSize != 0f) {
										mat =  offsetMatrices[matrixIndex] *
											frames[matrixIndex].CombinedTransformationMatrix *
											Matrix.Invert(this.Matrix) * mesh.explodeMatrices[i] *
											this.Matrix;
									}
									else
										mat =  offsetMatrices[matrixIndex] *
											frames[matrixIndex].CombinedTransformationMatrix;
									device.Transform.SetWorldMatrixByIndex(j, mat);
								}
							}
							device.RenderState.VertexBlend = (VertexBlend)currMaxBoneIndex;
						}
					}
					else {
						// Shadow rendering bypasses skinning with an identity world and blending
						// off.
						device.Transform.World = Matrix.Identity;
						device.RenderState.VertexBlend = VertexBlend.Disable;
					}

					// Standard alpha blending gives source times alpha plus destination times one
					// minus alpha; a diffuse alpha of 128 mixes about half and half.
					device.RenderState.AlphaBlendEnable = true;
					device.RenderState.SourceBlend = Microsoft.DirectX.Direct3D.Blend.SourceAlpha;
					device.RenderState.DestinationBlend = Microsoft.DirectX.Direct3D.Blend.InvSourceAlpha;
					try {
						mesh.MeshData.Mesh.DrawSubset(i);
					}
					catch {}
					// Blending and specular are switched off after every subset so the next group
					// and later draws start from a known state.
					device.RenderState.AlphaBlendEnable = false;
					device.RenderState.SpecularEnable = false;
				}
			}
		}
		#endregion
	}
}
