/*
 * Draws a Character's frame hierarchy with Direct3D. DrawFrame walks every frame and its chain of
 * mesh containers. A container that holds its own non-empty index arrays goes down the raw-data
 * path; otherwise its mesh object is drawn. Vertex colors drive the diffuse and ambient material
 * only around each draw, and are reset afterwards. GetUsedMaterial swaps in a transparent or gray
 * material from the class-wide drawInTransparent and drawInGray flags. The raw-data routine sorts
 * each material's faces into front-facing and back-facing index lists kept on the mesh, draws the
 * front faces in the mesh's vertex format, and draws the back faces in black.
 */
using System;
using Microsoft.DirectX;
using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.DirectX.Direct3D;


namespace LanlaNor
{
	public partial class Character : BasicVisibleObject
	{
		/// <summary>
		/// Depth-first traversal: the while loop body runs once per call because frame is set to
		/// null at the end, so all further frames are reached through recursion on the sibling and
		/// the first child, and each sibling adds one level of call depth.
		/// </summary>
		private void DrawFrame( FrameDerived frame, bool drawMaterialWithTransparent )
		{
			while( frame != null )
			{

				MeshContainerDerived mesh;
				// Mesh containers of one frame form a linked list, walked through
				// NextMeshContainder until it returns null.
				for( mesh = (MeshContainerDerived)frame.MeshContainer; mesh != null; mesh = (MeshContainerDerived)mesh.NextMeshContainder() )
				{
					if( mesh.visible == true )
					{
						// The raw-data path needs at least one non-empty index array, either
						// 16-bit or 32-bit; containers without one fall back to their mesh object
						// if it exists and are otherwise skipped.
						if( ( ( mesh.faceIndicesShort != null ) && ( mesh.faceIndicesShort.Length > 0 ) ) || ( ( mesh.faceIndicesInt != null ) && ( mesh.faceIndicesInt.Length > 0 ) ) )
						{
							if( ( mesh.vertsPositionNormalColored != null ) || ( mesh.vertsPositionNormalColoredTextured != null ) )
							{
								//use the vertex colors for the diffuse and ambient material when drawing in normal colors.
								if( ( drawInTransparent == false ) && ( drawInGray == false ) )
								{
									// Vertex colors replace the material's diffuse and ambient
									// only in normal drawing, so the transparent and gray override
									// materials are not overridden by vertex colors.
									device.RenderState.ColorVertex = true;
									device.RenderState.DiffuseMaterialSource = ColorSource.Color1;
									device.RenderState.AmbientMaterialSource = ColorSource.Color1;
								}
							}

							// Passes the class's own device to the public raw-data overload, which
							// applies the visibility filters before drawing.
							DrawMeshContainerInRawData( device, mesh, frame, drawMaterialWithTransparent );
						}
						else if( mesh.MeshData.Mesh != null )
						{
							//use the vertex colors for the diffuse and ambient material when the mesh has them.
							if( ( ( mesh.MeshData.Mesh.VertexFormat & VertexFormats.Diffuse ) == VertexFormats.Diffuse ) && ( ( drawInTransparent == false ) && ( drawInGray == false ) ) )
							{
								// Only meshes whose vertex format includes a diffuse color get
								// vertex-color sourcing here; others keep the material sources set
								// below.
								device.RenderState.ColorVertex = true;
								device.RenderState.DiffuseMaterialSource = ColorSource.Color1;
								device.RenderState.AmbientMaterialSource = ColorSource.Color1;
							}

							DrawMeshContainer( mesh, frame, drawMaterialWithTransparent );
						}

						// Reset after every visible container, whatever path ran, so the next
						// container and later drawing start from material-sourced colors again.
						device.RenderState.ColorVertex = false;
						device.RenderState.DiffuseMaterialSource = ColorSource.Material;
						device.RenderState.AmbientMaterialSource = ColorSource.Material;

					}
				}

				// Siblings are drawn before children, so the order is: this frame's meshes, then
				// the whole sibling chain with its subtrees, then this frame's children.
				if( frame.FrameSibling != null )
				{
					DrawFrame( (FrameDerived)frame.FrameSibling, drawMaterialWithTransparent );
				}

				if( frame.FrameFirstChild != null )
				{
					DrawFrame( (FrameDerived)frame.FrameFirstChild, drawMaterialWithTransparent );
				}

				// Ends the loop after one pass; without it the same frame would be drawn forever.
				frame = null;
			}

		}

		/// <summary>
		/// Transparent takes precedence over gray: with both flags true the transparent material is
		/// returned, and with neither the given material comes back unchanged.
		/// </summary>
		protected Material GetUsedMaterial( Material mtr )
		{
			if( drawInTransparent == true )
			{
				return GetTransparentMaterial( this );
			}
			else if( drawInGray == true )
			{
				return GetGrayMaterial( this );
			}
			else
			{
				return mtr;
			}

		}


		//used for materials
		private void DrawMeshContainerInRawData_Obselete( MeshContainerDerived mesh, FrameDerived frame, bool drawMaterialWithTransparent )
		{
			// While a texture is being baked, only the baking mesh itself is drawn; every other
			// container returns at once.
			if( ( textureBakingMesh != null ) && ( mesh != textureBakingMesh ) )
				return;

			// The window's show-selected and show-unselected switches hide meshes by selection
			// state, except while a thumbnail image is rendered, which draws them regardless.
			if( ( isSelectedForAnimationDesign == true ) && ( graphicWindow.showMeshSelected == false ) && ( isRenderingThumbNailImg == false ) )
				return;
			if( ( isSelectedForAnimationDesign == false ) && ( graphicWindow.showMeshUnselected == false ) && ( isRenderingThumbNailImg == false ) )
				return;
			if( mesh.modelMeshHidden == true )
				return;

			// Materials and texture bundles are indexed by material number, and that number is
			// also the attribute id used to find the faces below.
			ExtendedMaterial[] materials = mesh.GetMaterials();

			DeviceTextureBundle[] textureBundles = mesh.GetTextureBundles();

			//only draw when the transparency mode matches the requested one
			if( drawInTransparent != drawMaterialWithTransparent )
				return;

			// With an identity world matrix the vertex arrays are drawn as given, in world
			// coordinates.
			device.Transform.World = Matrix.Identity;

			//store the lighting state so it can be restored after rendering.
			bool originalLightingState = device.RenderState.Lighting;

			// Lighting is switched off only when lightingOff is set, and is put back at the end
			// from the saved value.
			if( lightingOff == true )
			{
				device.RenderState.Lighting = false;
			}

			//the first pass draws the opaque materials, the second the transparent ones.
			for( int pass = 0; pass < 2; pass++ )
			{
				// With drawMaterialWithTransparent only pass 1 runs; gray drawing that isn't
				// transparent only runs pass 0; otherwise both passes run and pass 1 turns on
				// standard source-alpha blending.
				if( ( pass == 0 ) && ( drawMaterialWithTransparent == true ) )
				{
					continue; //we don't draw the mesh without the transparency. only with it.
				}
				else if( ( pass == 1 ) && ( RenderingInGrayMaterial == true ) && ( drawInTransparent == false ) )
				{
					continue; //gray drawing needs no transparent pass.
				}
				else if( pass == 1 )//ok do draw it with transparency.
				{
					device.RenderState.AlphaBlendEnable = true;
					device.RenderState.SourceBlend = Blend.SourceAlpha;
					device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
				}

				for( int materialCount = 0; materialCount < materials.Length; materialCount++ )
				{
					Material material = materials[ materialCount ].Material3D;
					// The original material is kept for the opacity and specular tests, while
					// renderMaterial, possibly a transparent or gray override, is what the device
					// gets.
					Material renderMaterial = GetUsedMaterial( material );

					//opaque materials are drawn in the first pass, transparent ones in the second.
					if( ( drawMaterialWithTransparent == false ) && ( RenderingInGrayMaterial == false ) )
					{
						// In normal drawing a material goes to exactly one pass: pass 0 takes it
						// when diffuse alpha is 255 and its texture has no alpha, pass 1 takes the
						// rest. Example: diffuse alpha 200 is skipped in pass 0 and drawn in pass
						// 1. In transparent or gray drawing this sorting is skipped and every
						// material is drawn in each pass that runs.
						if( pass == 0 )
						{
							if( material.Diffuse.A < 255 )
							{
								continue;
							}
							else if( mesh.GetTextureAlphaStates()[ materialCount ] == true )
							{
								continue;
							}
						}
						else if( pass == 1 )
						{
							if( ( material.Diffuse.A == 255 ) && ( mesh.GetTextureAlphaStates()[ materialCount ] == false ) )
							{
								continue;
							}
						}

						// Specular highlights are enabled only for a material whose specular color
						// is not pure black.
						if( ( material.Specular.R == 0 ) && ( material.Specular.G == 0 ) && ( material.Specular.B == 0 ) )
						{
							device.RenderState.SpecularEnable = false;
						}
						else
						{
							device.RenderState.SpecularEnable = true;
						}

					}

					device.Material = renderMaterial;

					// Vertex-colored meshes always draw untextured; other meshes get a texture
					// only when textures are shown and drawing is neither transparent nor gray.
					if( mesh.vertsPositionNormalColored != null )
					{
						device.SetTexture( 0, null ); // this makes it render with color not texture.
					}
					else if( ( showTexture == true ) && ( drawMaterialWithTransparent == false ) && ( RenderingInGrayMaterial == false ) )
					{
						// A bundle keeps parallel lists of devices and textures; the texture
						// created for this device is chosen, and if there is no bundle or no match
						// the texture stays null and the faces draw untextured.
						Texture currentTexture = null;
						DeviceTextureBundle textureBundle = textureBundles[ materialCount ];

						if( textureBundle != null )
						{
							for( int textureCount = 0; textureCount < textureBundle.devices.Count; textureCount++ )
							{
								Device deviceInList = (Device)textureBundle.devices[ textureCount ];
								if( deviceInList == device )
								{
									currentTexture = (Texture)textureBundle.textures[ textureCount ];
									break;
								}
							}
						}

						device.SetTexture( 0, currentTexture );
					}
					else // material only - no texture
					{
						device.SetTexture( 0, null );
					}

					//render the faces of the attribute group that uses this material.
					foreach( AttributeRange attr in mesh.attrTable )
					{
						//if this attribute name/id matches, we draw the faces that use it as a vertexbuffer themselves.
						if( attr.AttribId == materialCount )
						{
							//backfaces draw in my graphic window as black - they don't get textures, etc.
							int backFaceCount = 0;
							int frontFaceCount = 0;

							// First pass over the faces of this attribute range records each face
							// in backFaceStates; when black back faces are off or a texture is
							// being baked, every face counts as front-facing.
							for( int faceIndex = attr.FaceStart; faceIndex < ( attr.FaceStart + attr.FaceCount ); faceIndex++ )
							{
								bool isBackFaceFound = false;
								if( ( IsRenderingBackFaceInBlack == true ) && ( textureBakingMesh == null ) )
								{

									// The face normal is (v1 - v0) x (v2 - v0), so it depends on
									// winding order, and a face is back-facing when the dot
									// product with the view vector is positive. The orthographic
									// view uses the single look-at direction for all faces; the
									// perspective view uses the vector from the eye to the face's
									// first vertex.
									if( graphicWindow.orthographicView == true )
									{
										if( mesh.faceIndicesShort != null )
										{
											Vector3 segment1 = mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) + 1 ] ] - mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) ] ];
											Vector3 segment2 = mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) + 2 ] ] - mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) ] ];

											Vector3 faceNormal = Vector3.Cross( segment1, segment2 );

											// Example: looking along -Z with a face normal of
											// (0,0,1) gives a dot product below 0, so the face is
											// front-facing.
											Vector3 eyeLookAtDirection = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;

											isBackFaceFound = Vector3.Dot( eyeLookAtDirection, faceNormal ) > 0;

										}
										else
										{
											Vector3 segment1 = mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) + 1 ] ] - mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) ] ];
											Vector3 segment2 = mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) + 2 ] ] - mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) ] ];

											Vector3 faceNormal = Vector3.Cross( segment1, segment2 );

											Vector3 eyeLookAtDirection = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;

											isBackFaceFound = Vector3.Dot( eyeLookAtDirection, faceNormal ) > 0;

										}
									}
									else
									{
										if( mesh.faceIndicesShort != null )
										{
											Vector3 segment1 = mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) + 1 ] ] - mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) ] ];
											Vector3 segment2 = mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) + 2 ] ] - mesh.vertWDPoses[ mesh.faceIndicesShort[ ( faceIndex * 3 ) ] ];

											Vector3 faceNormal = Vector3.Cross( segment1, segment2 );

											//this calculation is done in world space, using vertWDPoses.
											Vector3 eyeVectorInFaceSpace = mesh.vertWDPoses[ mesh.faceIndicesShort[ faceIndex * 3 ] ] - graphicWindow.vEyePt;

											isBackFaceFound = Vector3.Dot( eyeVectorInFaceSpace, faceNormal ) > 0;

										}
										else
										{
											Vector3 segment1 = mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) + 1 ] ] - mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) ] ];
											Vector3 segment2 = mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) + 2 ] ] - mesh.vertWDPoses[ mesh.faceIndicesInt[ ( faceIndex * 3 ) ] ];
											Vector3 faceNormal = Vector3.Cross( segment1, segment2 );

											Vector3 eyeVectorInFaceSpace = mesh.vertWDPoses[ mesh.faceIndicesInt[ faceIndex * 3 ] ] - graphicWindow.vEyePt;

											isBackFaceFound = Vector3.Dot( eyeVectorInFaceSpace, faceNormal ) > 0;
										}
									}
								}

								if( isBackFaceFound == true )
								{
									// backFaceStates is indexed by face over the whole mesh, so it
									// must hold at least FaceStart + FaceCount entries.
									mesh.backFaceStates[ faceIndex ] = true;
									backFaceCount++;
								}
								else
								{
									mesh.backFaceStates[ faceIndex ] = false;
									frontFaceCount++;
								}

							}

							if( frontFaceCount > 0 )
							{
								// Front faces are copied into the start of the preallocated front
								// index array. A face is skipped when faceDrawStates exists and
								// marks it false; a null faceDrawStates draws all. Example: range
								// faces 4 to 7 with face 5 back-facing fill slots 0 to 2 with
								// faces 4, 6 and 7, giving a count of 3.
								int front_faceIndexMissingCount = 0;
								for( int faceIndex = attr.FaceStart; faceIndex < ( attr.FaceStart + attr.FaceCount ); faceIndex++ )
								{
									if( mesh.backFaceStates[ faceIndex ] == false )
									{
										if( ( faceDrawStates == null ) || ( faceDrawStates[ faceIndex ] == true ) )
										{

											if( mesh.frontFaceIndicesShort != null )
											{
												mesh.frontFaceIndicesShort[ ( front_faceIndexMissingCount * 3 ) ] = mesh.faceIndicesShort[ ( faceIndex * 3 ) ];
												mesh.frontFaceIndicesShort[ ( front_faceIndexMissingCount * 3 ) + 1 ] = mesh.faceIndicesShort[ ( faceIndex * 3 ) + 1 ];
												mesh.frontFaceIndicesShort[ ( front_faceIndexMissingCount * 3 ) + 2 ] = mesh.faceIndicesShort[ ( faceIndex * 3 ) + 2 ];
											}
											else
											{
												mesh.frontFaceIndicesInt[ ( front_faceIndexMissingCount * 3 ) ] = mesh.faceIndicesInt[ ( faceIndex * 3 ) ];
												mesh.frontFaceIndicesInt[ ( front_faceIndexMissingCount * 3 ) + 1 ] = mesh.faceIndicesInt[ ( faceIndex * 3 ) + 1 ];
												mesh.frontFaceIndicesInt[ ( front_faceIndexMissingCount * 3 ) + 2 ] = mesh.faceIndicesInt[ ( faceIndex * 3 ) + 2 ];
											}

											front_faceIndexMissingCount++;
										}
									}
								}

								//render the front faces with the vertex format the mesh holds.
								if( mesh.vertsPositionNormalTextured != null )
								{
									// The vertex format comes from the first vertex array that
									// exists, checked in this order: textured, plain normal,
									// colored, colored-textured.
									device.VertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;

									if( mesh.frontFaceIndicesShort != null )
									{
										// Draws front_faceIndexMissingCount triangles from the
										// 16-bit index list, with vertex indices from 0 up to the
										// vertex array length.
										device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
									0, mesh.vertsPositionNormalTextured.Length,
									front_faceIndexMissingCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormalTextured );
									}
									else
									{
										// With 32-bit indices the window is flagged. If the
										// software device failed to be created, the primitive
										// count is capped at 65535. Otherwise the faces are drawn
										// only on the reference device or when the device's
										// maximum vertex index exceeds 65535, and in any other
										// case this range's front faces are not drawn.
										graphicWindow.numberVerticesOverMaxShort = true;
										if( graphicWindow.softwareDeviceFailedToCreate == true )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormalTextured.Length,
										Math.Min( 65535, front_faceIndexMissingCount ), mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormalTextured );
										}
										else if( ( graphicWindow.referenceDevice == true || graphicWindow.Caps.MaxVertexIndex > 65535 ) )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormalTextured.Length,
										front_faceIndexMissingCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormalTextured );
										}
									}

								}
								else if( mesh.vertsPositionNormal != null )
								{
									device.VertexFormat = VertexFormats.Position | VertexFormats.Normal;

									if( mesh.frontFaceIndicesShort != null )
									{
										device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
									0, mesh.vertsPositionNormal.Length,
									front_faceIndexMissingCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormal );
									}
									else
									{
										graphicWindow.numberVerticesOverMaxShort = true;
										if( graphicWindow.softwareDeviceFailedToCreate == true )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormal.Length,
										Math.Min( 65535, front_faceIndexMissingCount ), mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormal );
										}
										else if( ( graphicWindow.referenceDevice == true || graphicWindow.Caps.MaxVertexIndex > 65535 ) )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormal.Length,
										front_faceIndexMissingCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormal );
										}
									}

								}
								else if( mesh.vertsPositionNormalColored != null )
								{
									device.VertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
									if( mesh.frontFaceIndicesShort != null )
									{
										device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
									0, mesh.vertsPositionNormalColored.Length,
									front_faceIndexMissingCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormalColored );
									}
									else
									{
										graphicWindow.numberVerticesOverMaxShort = true;
										if( graphicWindow.softwareDeviceFailedToCreate == true )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormalColored.Length,
										Math.Min( 65535, front_faceIndexMissingCount ), mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormalColored );
										}
										else if( ( graphicWindow.referenceDevice == true || graphicWindow.Caps.MaxVertexIndex > 65535 ) )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormalColored.Length,
										front_faceIndexMissingCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormalColored );
										}
									}
								}
								else if( mesh.vertsPositionNormalColoredTextured != null )
								{
									// The colored-textured vertex struct supplies its own format
									// value instead of combined flags.
									device.VertexFormat = PositionNormalColoredTextured.Format;

									if( mesh.frontFaceIndicesShort != null )
									{
										device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
									0, mesh.vertsPositionNormalColoredTextured.Length,
									front_faceIndexMissingCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormalColoredTextured );
									}
									else
									{
										graphicWindow.numberVerticesOverMaxShort = true;
										if( graphicWindow.softwareDeviceFailedToCreate == true )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormalColoredTextured.Length,
										Math.Min( 65535, front_faceIndexMissingCount ), mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormalColoredTextured );
										}
										else if( ( graphicWindow.referenceDevice == true || graphicWindow.Caps.MaxVertexIndex > 65535 ) )
										{
											device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
										0, mesh.vertsPositionNormalColoredTextured.Length,
										front_faceIndexMissingCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormalColoredTextured );
										}
									}
								}
							}


							//render back faces in black, but not while baking textures.
							if( ( backFaceCount > 0 ) && ( textureBakingMesh == null ) )
							{
								// Back faces of the same range are copied into the start of the
								// back-face index array, in the same way as the front faces.
								int back_faceIndexMissingCount = 0;
								for( int faceIndex = attr.FaceStart; faceIndex < ( attr.FaceStart + attr.FaceCount ); faceIndex++ )
								{
									if( mesh.backFaceStates[ faceIndex ] == true )
									{
										if( mesh.backFaceIndicesShort != null )
										{
											mesh.backFaceIndicesShort[ ( back_faceIndexMissingCount * 3 ) ] = mesh.faceIndicesShort[ ( faceIndex * 3 ) ];
											mesh.backFaceIndicesShort[ ( back_faceIndexMissingCount * 3 ) + 1 ] = mesh.faceIndicesShort[ ( faceIndex * 3 ) + 1 ];
											mesh.backFaceIndicesShort[ ( back_faceIndexMissingCount * 3 ) + 2 ] = mesh.faceIndicesShort[ ( faceIndex * 3 ) + 2 ];
										}
										else
										{
											mesh.backFaceIndicesInt[ ( back_faceIndexMissingCount * 3 ) ] = mesh.faceIndicesInt[ ( faceIndex * 3 ) ];
											mesh.backFaceIndicesInt[ ( back_faceIndexMissingCount * 3 ) + 1 ] = mesh.faceIndicesInt[ ( faceIndex * 3 ) + 1 ];
											mesh.backFaceIndicesInt[ ( back_faceIndexMissingCount * 3 ) + 2 ] = mesh.faceIndicesInt[ ( faceIndex * 3 ) + 2 ];
										}

										back_faceIndexMissingCount++;
									}
								}

								//switch to a black material with a black ambient color instead of turning lighting off.
								device.VertexFormat = VertexFormats.Position | VertexFormats.Diffuse;
								// Back faces use their own vertex array with a
								// position-and-diffuse format, the back-face material and no
								// texture.
								device.Material = backFacingFaceMaterial;
								device.SetTexture( 0, null );
								// Ambient is forced to black so lit back faces stay dark; the
								// stored value is put back after the draw.
								Color ambientColorStored = device.RenderState.Ambient;
								device.RenderState.Ambient = Color.Black;

								if( mesh.frontFaceIndicesShort != null )
								{
									device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
									0, mesh.vertsToRenderBackFace.Length,
									back_faceIndexMissingCount, mesh.backFaceIndicesShort, true, mesh.vertsToRenderBackFace );
								}
								else
								{
									graphicWindow.numberVerticesOverMaxShort = true;
									if( graphicWindow.softwareDeviceFailedToCreate == true )
									{
										device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
								0, mesh.vertsToRenderBackFace.Length,
								Math.Min( 65535, back_faceIndexMissingCount ), mesh.backFaceIndicesInt, true, mesh.vertsToRenderBackFace );
									}
									else if( ( graphicWindow.referenceDevice == true || graphicWindow.Caps.MaxVertexIndex > 65535 ) )
									{
										device.DrawIndexedUserPrimitives( PrimitiveType.TriangleList,
								0, mesh.vertsToRenderBackFace.Length,
								back_faceIndexMissingCount, mesh.backFaceIndicesInt, false, mesh.vertsToRenderBackFace );
									}
								}

								//restore the ambient color.
								device.RenderState.Ambient = ambientColorStored;
							}

							// Only the first attribute range whose id matches the material is
							// drawn for that material.
							break; //we found the material attributes in the mesh. we are done drawing this material.
						}
					}

				}

			}

			// After both passes, specular, alpha blending and vertex blending are switched off
			// regardless of their earlier state.
			device.RenderState.SpecularEnable = false;
			device.RenderState.AlphaBlendEnable = false;
			device.RenderState.VertexBlend = VertexBlend.Disable;
			device.RenderState.IndexedVertexBlendEnable = false;

			//this is the reference to the original state we want to put back.
			if( lightingOff == true )
			{
				// Lighting is restored only when this call changed it.
				device.RenderState.Lighting = originalLightingState;
			}

		}

		//used again for materials and textures.
		public void DrawMeshContainerInRawData( Device deviceIn, MeshContainerDerived mesh, FrameDerived frame, bool drawMaterialWithTransparent )
		{
			// Same baking, selection and hidden filters as the routine above, checked before any
			// device state is touched.
			if( ( textureBakingMesh != null ) && ( mesh != textureBakingMesh ) )
				return;

			if( ( isSelectedForAnimationDesign == true ) && ( graphicWindow.showMeshSelected == false ) && ( isRenderingThumbNailImg == false ) )
				return;
			if( ( isSelectedForAnimationDesign == false ) && ( graphicWindow.showMeshUnselected == false ) && ( isRenderingThumbNailImg == false ) )
				return;
			if( mesh.modelMeshHidden == true )
				return;

			//keep the color values at 80% of full intensity.
			float LIGHT_DIRECT_LEVEL = 80;

			// Forwards to the longer overload with a light level of 80, false and black for the
			// extra arguments.
			DrawMeshContainerInRawData( deviceIn, mesh, frame, drawMaterialWithTransparent, LIGHT_DIRECT_LEVEL, false, Color.Black );
		}


	}




}
