/*
 * Draws one mesh container of the character with Direct3D, one material subset at a time, in
 * either an opaque or a transparent pass chosen by the caller. For each subset whose transparency
 * matches the pass, it sets the device material and texture. It then sorts the subset's faces into
 * front and back faces using world vertex positions and the eye, and compacts their indices into
 * the mesh's scratch arrays. Front faces are drawn with whichever vertex format the mesh carries,
 * and back faces in a flat black material. Per-face flags, index arrays and per-device vertex and
 * index buffer tables live on the mesh and are rewritten on each call. Render states changed here
 * are reset at the end.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace LanlaNor
{
	public partial class Character : BasicVisibleObject
	{
		/// <summary>
		/// Draws nothing, and changes no device state, when another mesh is being texture baked,
		/// when the selection-based visibility toggle hides this character, or when the mesh is
		/// hidden. When drawMaterialWithTransparent is true only subsets judged transparent are
		/// drawn, otherwise only opaque ones, so a subset appears in exactly one of the two passes.
		/// </summary>
		public void DrawMeshContainerInRawDataBufferStyle_Obselete2(Device deviceIn,
			MeshContainerDerived mesh, FrameDerived frame, bool drawMaterialWithTransparent)
		{
			if (this.textureBakingMesh != null && mesh != this.textureBakingMesh)
				return;

			// Thumbnail rendering bypasses both visibility toggles, so a thumbnail still shows a
			// character hidden in the window.
			if (this.isSelectedForAnimationDesign && graphicWindow.showMeshSelected == false && !isRenderingThumbNailImg)
				return;

			if (!this.isSelectedForAnimationDesign && graphicWindow.showMeshUnselected == false && !isRenderingThumbNailImg)
				return;

			if (mesh.modelMeshHidden)
				return;
			
			// These arrays are indexed by the same material index i that the attribute table uses
			// as AttribId, so they are expected to be parallel.
			ExtendedMaterial[] materials = mesh.GetMaterials();
			DeviceTextureBundle[] deviceTextureBundles = mesh.GetTextureBundles();
			bool[] textureAlphaStates = (bool[])mesh.GetTextureAlphaStates();
			// Vertex data is used without a world transform, and the back-face test below likewise
			// compares vertWDPoses directly with the eye position.
			deviceIn.Transform.World = Matrix.Identity;

			// The saved value is restored at the end only when lightingOff forced lighting off
			// here.
			bool lightingSaved = deviceIn.RenderState.Lighting;
			if (Character.lightingOff)
				deviceIn.RenderState.Lighting = false;

			// Standard alpha blending: result = src * srcAlpha + dest * (1 - srcAlpha).
			if (drawMaterialWithTransparent)
			{
				deviceIn.RenderState.AlphaBlendEnable = true;
				deviceIn.RenderState.SourceBlend = Blend.SourceAlpha;
				deviceIn.RenderState.DestinationBlend = Blend.InvSourceAlpha;
			}

			for (int i = 0; i < materials.Length; i++)
			{
				Material dxMaterial = materials[i].Material3D;
				Material matToUse = GetUsedMaterial(dxMaterial);

				// Example: a diffuse alpha of 200 marks the subset transparent, and 255 marks it
				// opaque unless its texture has alpha.
				bool vertAlphaSuggestsTransparency = matToUse.Diffuse.A < 255;
				// Texture alpha only counts in normal shading mode and when a texture bundle
				// exists for this material.
				if (!this.drawInTransparent && !RenderingInGrayMaterial && deviceTextureBundles[i] != null)
					vertAlphaSuggestsTransparency = vertAlphaSuggestsTransparency || textureAlphaStates[i];

				if ((drawMaterialWithTransparent && vertAlphaSuggestsTransparency) ||
					(vertAlphaSuggestsTransparency == false && !drawMaterialWithTransparent))
				{
					if (!this.drawInTransparent && !RenderingInGrayMaterial)
					{
						// The specular test reads the mesh's own material, not the substitute from
						// GetUsedMaterial, so specular follows the model even when another
						// material is shown.
						if (dxMaterial.Specular.R == 0 && dxMaterial.Specular.G == 0 && dxMaterial.Specular.B == 0)
							deviceIn.RenderState.SpecularEnable = false;
						else
							deviceIn.RenderState.SpecularEnable = true;
					}
					deviceIn.Material = matToUse;

					// Colored vertices without texture coordinates get no texture, and colored
					// textured vertices look one up. In transparent or gray mode the texture stage
					// is always cleared.
					if (mesh.vertsPositionNormalColored != null || mesh.vertsPositionNormalColoredTextured != null)
					{
						if (!this.drawInTransparent && !RenderingInGrayMaterial)
						{
							if (mesh.vertsPositionNormalColored != null)
								deviceIn.SetTexture(0, null);
							else
							{
								if (this.showTexture && !drawInTransparent && !RenderingInGrayMaterial)
								{
									Texture texture = null;
									DeviceTextureBundle dtb = deviceTextureBundles[i];
									if (dtb != null)
									{
										// A bundle keeps parallel lists of devices and textures;
										// the texture made for this device is chosen, and null is
										// bound if none matches.
										for (int j = 0; j < dtb.devices.Count; j++)
										{
											Device dev = (Device)dtb.devices[j];
											if (dev == deviceIn)
											{
												texture = (Texture)dtb.textures[j];
												break;
											}
										}
									}
									deviceIn.SetTexture(0, texture);
								}
								else
									deviceIn.SetTexture(0, null);
							}
						}
						else
							deviceIn.SetTexture(0, null);
					}
					else
					{
						// Same per-device texture lookup as above, for meshes without colored
						// vertices.
						if (this.showTexture && !drawInTransparent && !RenderingInGrayMaterial)
						{
							Texture texture = null;
							DeviceTextureBundle dtb = deviceTextureBundles[i];
							if (dtb != null)
							{
								for (int j = 0; j < dtb.devices.Count; j++)
								{
									Device dev = (Device)dtb.devices[j];
									if (dev == deviceIn)
									{
										texture = (Texture)dtb.textures[j];
										break;
									}
								}
							}
							deviceIn.SetTexture(0, texture);
						}
						else
							deviceIn.SetTexture(0, null);
					}

					// Only the first range with this material's id is drawn, because of the break
					// after it.
					foreach (AttributeRange range in mesh.attrTable)
					{
						if (range.AttribId == i)
						{
							int backFaceCount = 0;
							int frontFaceCount = 0;

							// First pass: flag each face in the range as back or front in
							// mesh.backFaceStates.
							for (int f = range.FaceStart; f < range.FaceStart + range.FaceCount; f++)
							{
								bool backFace = false;
								// Without back-face rendering, or while baking, every face stays
								// front facing.
								if (IsRenderingBackFaceInBlack && this.textureBakingMesh == null)
								{
									if (mesh.faceIndicesShort != null)
									{
										// Normal = (v1 - v0) x (v2 - v0). A face counts as back
										// facing when this normal points along the view direction:
										// with view (0,0,1) and normal (0,0,-1) the dot is -1, so
										// the face is front.
										Vector3 normal = Vector3.Cross(mesh.vertWDPoses[mesh.faceIndicesShort[f * 3 + 1]] -
											mesh.vertWDPoses[mesh.faceIndicesShort[f * 3]],
											mesh.vertWDPoses[mesh.faceIndicesShort[f * 3 + 2]] -
											mesh.vertWDPoses[mesh.faceIndicesShort[f * 3]]);

										// Orthographic views use the one camera direction;
										// perspective views use the ray from the eye to the face's
										// first vertex.
										if (this.graphicWindow.orthographicView == true)
										{
											Vector3 viewDir = this.graphicWindow.vEyeLookAtPt - this.graphicWindow.vEyePt;

											backFace = Vector3.Dot(viewDir, normal) > 0;

										}
										else
										{
											Vector3 viewDir = mesh.vertWDPoses[mesh.faceIndicesShort[f * 3]] - this.graphicWindow.vEyePt;

											backFace = Vector3.Dot(viewDir, normal) > 0;
										}
									}
									else
									{
										Vector3 normal = Vector3.Cross(mesh.vertWDPoses[mesh.faceIndicesInt[f * 3 + 1]] -
											mesh.vertWDPoses[mesh.faceIndicesInt[f * 3]],
											mesh.vertWDPoses[mesh.faceIndicesInt[f * 3 + 2]] -
											mesh.vertWDPoses[mesh.faceIndicesInt[f * 3]]);

										if (this.graphicWindow.orthographicView == true)
										{
											Vector3 viewDir = this.graphicWindow.vEyeLookAtPt - this.graphicWindow.vEyePt;

											backFace = Vector3.Dot(viewDir, normal) > 0;

										}
										else
										{
											Vector3 viewDir = mesh.vertWDPoses[mesh.faceIndicesInt[f * 3]] - this.graphicWindow.vEyePt;

											backFace = Vector3.Dot(viewDir, normal) > 0;
										}
									}
								}

								// A back face switched off in faceDrawStates is flagged front
								// here, so frontFaceCount can exceed the number of triangles
								// actually drawn; j below is that drawn count.
								if (backFace && (this.faceDrawStates == null || this.faceDrawStates[f] == true))
								{
									mesh.backFaceStates[f] = true;
									backFaceCount++;
								}
								else
								{
									mesh.backFaceStates[f] = false;
									frontFaceCount++;
								}
							}
							if (frontFaceCount > 0)
							{
								// Second pass: copy the kept front faces' three indices each into
								// the front index array, packed from slot 0, with j as the
								// triangle count.
								int j = 0;
								for (int f = range.FaceStart; f < range.FaceStart + range.FaceCount; f++)
								{
									if (mesh.backFaceStates[f] == false)
									{
										if (this.faceDrawStates == null || this.faceDrawStates[f] == true)
										{
											if (mesh.frontFaceIndicesShort != null)
											{
												mesh.frontFaceIndicesShort[j * 3] = mesh.faceIndicesShort[f * 3];
												mesh.frontFaceIndicesShort[j * 3 + 1] = mesh.faceIndicesShort[f * 3 + 1];
												mesh.frontFaceIndicesShort[j * 3 + 2] = mesh.faceIndicesShort[f * 3 + 2];
											}
											else
											{
												mesh.frontFaceIndicesInt[j * 3] = mesh.faceIndicesInt[f * 3];
												mesh.frontFaceIndicesInt[j * 3 + 1] = mesh.faceIndicesInt[f * 3 + 1];
												mesh.frontFaceIndicesInt[j * 3 + 2] = mesh.faceIndicesInt[f * 3 + 2];
											}
											j++;
										}
									}
								}

								// The first non-null vertex array decides the vertex format; the
								// indices stay valid because they refer to the same vertex
								// ordering.
								if (mesh.vertsPositionNormalTextured != null)
								{
									deviceIn.VertexFormat = CustomVertex.PositionNormalTextured.Format;
									if (mesh.frontFaceIndicesShort != null)
									{
										// Short indices are drawn straight from user memory with
										// the full vertex count as range.
										deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
											mesh.vertsPositionNormalTextured.Length, j, mesh.frontFaceIndicesShort,
											true, mesh.vertsToRenderPositionNormalTextured);
									}
									else
									{
										// Int indices set the window's flag. With no software
										// device, draws are capped at 65535 triangles. Otherwise
										// the full count is drawn only on the reference device or
										// hardware whose caps exceed 65535; if neither holds, the
										// subset is not drawn.
										graphicWindow.numberVerticesOverMaxShort = true;
										if (this.graphicWindow.softwareDeviceFailedToCreate)
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormalTextured.Length, Math.Min(65535, j),
												mesh.frontFaceIndicesInt, true,
												mesh.vertsToRenderPositionNormalTextured);
										}
										else if (this.graphicWindow.referenceDevice ||
											(this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535))
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormalTextured.Length, j, mesh.frontFaceIndicesInt,
												false, mesh.vertsToRenderPositionNormalTextured);
										}
									}
								}
								else if (mesh.vertsPositionNormal != null)
								{
									// Vertex buffers are dropped and disposed for devices that are
									// no longer present targets. Keys are copied first so the
									// table can be changed while looping.
									if (mesh.device_vertsToRenderPositionNormalVB_table != null)
									{
										foreach (Device foundKeyDevice in new ArrayList(mesh.device_vertsToRenderPositionNormalVB_table.Keys))
										{
											bool removeIt = true;
											foreach (AbstractGraphicWindow.PresentTarget pT in graphicWindow.presentTargets)
											{
												if (pT.device == foundKeyDevice)
												{
													removeIt = false;
													break;
												}
											}
											if (removeIt && mesh.device_vertsToRenderPositionNormalVB_table[foundKeyDevice] != null)
											{
												VertexBuffer foundKeyObj = (VertexBuffer)mesh.device_vertsToRenderPositionNormalVB_table[foundKeyDevice];
												foundKeyObj.Dispose();
												mesh.device_vertsToRenderPositionNormalVB_table.Remove(foundKeyDevice);
											}
										}
									}
									if (mesh.device_vertsToRenderPositionNormalVB_table == null)
										mesh.device_vertsToRenderPositionNormalVB_table = new Hashtable();
									// The default-pool vertex buffer is filled only when first
									// created per device, so later vertex changes do not reach it.
									if (mesh.device_vertsToRenderPositionNormalVB_table[deviceIn] == null)
									{
										VertexBuffer vb = new VertexBuffer(typeof(CustomVertex.PositionNormal), mesh.vertsPositionNormal.Length, deviceIn, Usage.Dynamic | Usage.WriteOnly, CustomVertex.PositionNormal.Format, Pool.Default);
										vb.SetData(mesh.vertsToRenderPositionNormal, 0, LockFlags.None);

										mesh.device_vertsToRenderPositionNormalVB_table[deviceIn] = vb;
									}

									deviceIn.VertexFormat = CustomVertex.PositionNormal.Format;

									if (mesh.frontFaceIndicesShort != null)
									{
										// One index buffer per device, created in the default pool
										// on first use.
										if (mesh.device_frontFaceIndicesShortIB_table == null)
											mesh.device_frontFaceIndicesShortIB_table = new Hashtable();
										if (mesh.device_frontFaceIndicesShortIB_table[deviceIn] == null)
										{
											// The index buffer is sized to the full face index
											// array, and the current front indices are written in
											// on every draw.
											IndexBuffer ib = new IndexBuffer(typeof(short), mesh.faceIndicesShort.Length,
												deviceIn, Usage.WriteOnly, Pool.Default);
											mesh.device_frontFaceIndicesShortIB_table[deviceIn] = ib;
										}
										((IndexBuffer)mesh.device_frontFaceIndicesShortIB_table[deviceIn]).SetData(mesh.frontFaceIndicesShort, 0, LockFlags.None);
										deviceIn.SetStreamSource(0, (VertexBuffer)
											mesh.device_vertsToRenderPositionNormalVB_table[deviceIn], 0);
										deviceIn.Indices = (IndexBuffer)mesh.device_frontFaceIndicesShortIB_table[deviceIn];
										// Draws j triangles from the start of the freshly uploaded
										// index buffer, over the whole vertex range.
										deviceIn.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
											mesh.vertsPositionNormal.Length, 0, j);
									}
									else
									{
										graphicWindow.numberVerticesOverMaxShort = true;
										if (this.graphicWindow.softwareDeviceFailedToCreate)
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormal.Length, Math.Min(65535, j),
												mesh.frontFaceIndicesInt, true,
												mesh.vertsToRenderPositionNormal);
										}
										else if (this.graphicWindow.referenceDevice ||
											(this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535))
										{
											// Same per-device index buffer scheme as the short
											// path, using 32-bit indices.
											if (mesh.device_frontFaceIndicesIntIB_table == null)
												mesh.device_frontFaceIndicesIntIB_table = new Hashtable();
											if (mesh.device_frontFaceIndicesIntIB_table[deviceIn] == null)
											{
												IndexBuffer ib = new IndexBuffer(typeof(int), mesh.faceIndicesInt.Length,
													deviceIn, Usage.WriteOnly, Pool.Default);
												mesh.device_frontFaceIndicesIntIB_table[deviceIn] = ib;
											}
											((IndexBuffer)mesh.device_frontFaceIndicesIntIB_table[deviceIn]).SetData(mesh.frontFaceIndicesInt, 0, LockFlags.None);
											deviceIn.SetStreamSource(0, (VertexBuffer)
												mesh.device_vertsToRenderPositionNormalVB_table[deviceIn], 0);
											deviceIn.Indices = (IndexBuffer)mesh.device_frontFaceIndicesIntIB_table[deviceIn];
											deviceIn.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0,
												mesh.vertsPositionNormal.Length, 0, j);
										}
									}
								}
								else if (mesh.vertsPositionNormalColored != null)
								{
									// Colored vertices take the user-memory path with no device
									// buffers.
									deviceIn.VertexFormat = CustomVertex.PositionNormalColored.Format;
									if (mesh.frontFaceIndicesShort != null)
									{
										deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
											mesh.vertsPositionNormalColored.Length, j,
											mesh.frontFaceIndicesShort, true,
											mesh.vertsToRenderPositionNormalColored);
									}
									else
									{
										graphicWindow.numberVerticesOverMaxShort = true;
										if (this.graphicWindow.softwareDeviceFailedToCreate)
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormalColored.Length, Math.Min(65535, j),
												mesh.frontFaceIndicesInt, true,
												mesh.vertsToRenderPositionNormalColored);
										}
										else if (this.graphicWindow.referenceDevice ||
											(this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535))
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormalColored.Length, j,
												mesh.frontFaceIndicesInt, false,
												mesh.vertsToRenderPositionNormalColored);
										}
									}
								}
								else if (mesh.vertsPositionNormalColoredTextured != null)
								{
									// The custom colored-textured format follows the same short
									// and int index rules.
									deviceIn.VertexFormat = PositionNormalColoredTextured.Format;
									if (mesh.frontFaceIndicesShort != null)
									{
										deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
											mesh.vertsPositionNormalColoredTextured.Length, j,
											mesh.frontFaceIndicesShort, true,
										mesh.vertsToRenderPositionNormalColoredTextured);
									}
									else
									{
										graphicWindow.numberVerticesOverMaxShort = true;
										if (this.graphicWindow.softwareDeviceFailedToCreate)
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormalColoredTextured.Length, Math.Min(65535, j),
												mesh.frontFaceIndicesInt, true,
												mesh.vertsToRenderPositionNormalColoredTextured);
										}
										else if (this.graphicWindow.referenceDevice ||
											(this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535))
										{
											deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
												mesh.vertsPositionNormalColoredTextured.Length, j,
												mesh.frontFaceIndicesInt, false,
												mesh.vertsToRenderPositionNormalColoredTextured);
										}
									}
								}
							}
							// Back faces are drawn after front faces and never while baking.
							if (backFaceCount > 0 && this.textureBakingMesh == null)
							{
								// Packs the flagged back faces into the back index array, as with
								// front faces.
								int j = 0;
								for (int f = range.FaceStart; f < range.FaceStart + range.FaceCount; f++)
								{
									if (mesh.backFaceStates[f] == true)
									{
										if (mesh.backFaceIndicesShort != null)
										{
											mesh.backFaceIndicesShort[j * 3] = mesh.faceIndicesShort[f * 3];
											mesh.backFaceIndicesShort[j * 3 + 1] = mesh.faceIndicesShort[f * 3 + 1];
											mesh.backFaceIndicesShort[j * 3 + 2] = mesh.faceIndicesShort[f * 3 + 2];
										}
										else
										{
											mesh.backFaceIndicesInt[j * 3] = mesh.faceIndicesInt[f * 3];
											mesh.backFaceIndicesInt[j * 3 + 1] = mesh.faceIndicesInt[f * 3 + 1];
											mesh.backFaceIndicesInt[j * 3 + 2] = mesh.faceIndicesInt[f * 3 + 2];
										}
										j++;
									}
								}

								// Back faces use their own position-colored vertices, a fixed
								// material, no texture and black ambient light, so they come out
								// in flat black.
								deviceIn.VertexFormat = CustomVertex.PositionColored.Format;
								deviceIn.Material = Character.backFacingFaceMaterial;
								deviceIn.SetTexture(0, null);

								System.Drawing.Color saveColor = deviceIn.RenderState.Ambient;
								deviceIn.RenderState.Ambient = System.Drawing.Color.Black;
								// The index width is chosen by the same test as for front faces.
								if (mesh.frontFaceIndicesShort != null)
								{
									deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
										mesh.vertsToRenderBackFace.Length, backFaceCount,
										mesh.backFaceIndicesShort, true, mesh.vertsToRenderBackFace);
								}
								else
								{
									graphicWindow.numberVerticesOverMaxShort = true;
									if (this.graphicWindow.softwareDeviceFailedToCreate)
									{
										deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
											mesh.vertsToRenderBackFace.Length, Math.Min(65535, backFaceCount),
											mesh.backFaceIndicesInt,
											true, mesh.vertsToRenderBackFace);
									}
									else if (this.graphicWindow.referenceDevice ||
										(this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535))
									{
										deviceIn.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0,
											mesh.vertsToRenderBackFace.Length, backFaceCount,
											mesh.backFaceIndicesInt,
											false, mesh.vertsToRenderBackFace);
									}
								}
								// Ambient is restored so later subsets and meshes keep the
								// window's ambient color.
								deviceIn.RenderState.Ambient = saveColor;
							}
							break;
						}
					}
				}
			}

			// Shared states are reset after all subsets, so the next draw starts with specular,
			// blending and vertex blending off.
			deviceIn.RenderState.SpecularEnable = false;
			deviceIn.RenderState.AlphaBlendEnable = false;
			deviceIn.RenderState.VertexBlend = VertexBlend.Disable;
			deviceIn.RenderState.IndexedVertexBlendEnable = false;

			if (Character.lightingOff)
				deviceIn.RenderState.Lighting = lightingSaved;
		}
	}
}
