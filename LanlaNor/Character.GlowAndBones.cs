/*
 * Draws a character's extra visuals: a textured shadow quad placed on the ground under its
 * position frame, a glow halo around its meshes, a 128×128 thumbnail bitmap, and editor aids
 * (bones, base-line axes, skin envelopes). The glow path starts in DrawGlow, which sets blend
 * state and walks the frame tree through DrawFrameGlow. Each mesh container is then drawn with the
 * static glow effect, the indexed palette glow effect, or fixed-function non-indexed blending,
 * depending on its skin data. Effects are fetched lazily from their containers; when setting an
 * effect parameter throws, the effect reference is nulled, a rebuild is requested and that draw is
 * abandoned. Thumbnail rendering blocks the graphic window, overrides the display flags and the
 * projection, renders offscreen, and restores everything afterwards, even on failure.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public partial class Character:BasicVisibleObject
    {
		/// <summary>
		/// Places one quad, scaled by the character's size, at the position frame's X and Z and
		/// just above the ground height there, textured with the bone action's shadow texture.
		/// </summary>
		public void RenderShadowEffect()
		{
            // The vertex buffer is fetched once and cached on the instance.
            if (shadowVertexBuffer == null)
            {
                shadowVertexBuffer = shadowVertexBufferContainer.GetBuffer(device);
            }
            // The effect and its two technique handles are fetched together, so the handles always
            // belong to the current effect. This also runs after a failed SetValue below nulls the
            // effect, picking up the rebuilt one.
            if (shadowEffect == null)
            {
                shadowEffect = shadowEffectContainer.GetEffect(device);
                shadowEffectHandleNormal = shadowEffectContainer.GetEffectHandle("TN", device);
                shadowEffectHandleBrighten = shadowEffectContainer.GetEffectHandle("TB", device);
            }
            #region release code
            if (shadowVertexBuffer == null || shadowVertexBuffer == null)
				return;

			// A shadow is drawn only when there is a bone action whose shadow texture pack exists
			// and is not disposed.
			if (boneAction != null && boneAction.shadowTexturePack != null && !boneAction.shadowTexturePack.disposed)
			{
                Texture shadTexture = boneAction.shadowTexturePack.GetNormalTexture();
				device.SetStreamSource (0, shadowVertexBuffer, 0);
                // The vertex format must match the shadow buffer's layout: position, diffuse
                // colour and one set of texture coordinates.
                device.VertexFormat = VertexFormats.Diffuse |
                                              VertexFormats.Position | 
                                              VertexFormats.Texture1;

				// M41, M42 and M43 are the translation row of the combined matrix, that is, the
				// position frame's world position.
				Vector3 shadowPos = new Vector3 (boneAction.positionFrame.CombinedTransformationMatrix.M41,
                    boneAction.positionFrame.CombinedTransformationMatrix.M42 , boneAction.positionFrame.CombinedTransformationMatrix.M43 );
                Vector3 camToShadowPos = shadowPos - graphicWindow.vEyePt;
                // Lift above the ground grows with camera distance and radius but is capped at
                // radius/20. For example, with radius 100 at distance 1000 the result is
                // 0.00001·1000·100 = 1, under the cap of 5; at distance 10000 it is 10, so the cap
                // of 5 is used.
                float factor1 = 0.00001f * camToShadowPos.Length() * ObjectRadius;
                float ratio1 = ObjectRadius / 20f; //this is to prevent the parent's shadow shows up on top of the child's shadow
                float factor = factor1 < ratio1 ? factor1 : ratio1;
                {
                    // Only Y is replaced: it becomes the ground height sampled at the shadow
                    // position plus the lift.
                    Vector3 shadowPos2 = new Vector3(shadowPos.X, graphicWindow.GroundHeightField(shadowPos.X, shadowPos.Y, shadowPos.Z).height + factor, shadowPos.Z);
                    // Each length is the scale of the object's Matrix along one axis. The largest
                    // is used, so a scale of (2,1,3) gives 3. With shadowScale 1 and radius 100,
                    // the final scale is 1·(100/50)·3 = 6.
                    float xScale = Vector3.TransformNormal(new Vector3(1.0f, 0, 0), Matrix).Length();
                    float yScale = Vector3.TransformNormal(new Vector3(0, 1.0f, 0), Matrix).Length();
                    float zScale = Vector3.TransformNormal(new Vector3(0, 0, 1.0f), Matrix).Length();
                    float shadowFinalScale = boneAction.shadowScale * (objectRadius / 50) * System.Math.Max(xScale, System.Math.Max(yScale, zScale));
				    // Scaling comes before translation, so the quad is sized about its own origin
				    // and then moved onto the ground point.
				    device.Transform.World = Matrix.Scaling(shadowFinalScale, shadowFinalScale, shadowFinalScale) * Matrix.Translation(shadowPos2);
                    // The texture factor's alpha is shadowTransparency with white RGB.
                    // Color.FromArgb throws for an alpha outside 0–255.
                    device.RenderState.TextureFactor = System.Drawing.Color.FromArgb(boneAction.shadowTransparency, Color.White).ToArgb();

                    // A failing SetValue is treated as a lost effect: it is nulled, rebuilt
                    // through the container, and the shadow is skipped for this call.
                    try
                    {
                        shadowEffect.SetValue("TEXTURE", shadTexture);
                    }
                    catch
                    {
                        shadowEffect = null;
                        shadowEffectContainer.BuildEffect(device);
                        return;
                    }
                    if (boneAction.isBrightenShadow)
                    {
                        //draw the shadow with the brighten effect
                        shadowEffect.Technique = shadowEffectHandleBrighten;
                    }
                    else //draw normal shadow
                    {
                        shadowEffect.Technique = shadowEffectHandleNormal;
                    }
                    // The pass is drawn as a triangle strip of 2 primitives from vertex 0, which
                    // uses four vertices and forms one quad.
                    shadowEffect.Begin(0);
                    for (int i = 0; i < 1; i++)
                    {
                        // Set the current pass associated with the pass number.
                        shadowEffect.Pass(i);
                        device.DrawPrimitives(PrimitiveType.TriangleStrip,
                            0, 2);
                    }
                    shadowEffect.End();          
                }
			}
            #endregion
		}

        #region Glow Effect

        /// <summary>
        /// Emissive carries the highlight colour. Diffuse and ambient are black but keep the
        /// highlight's alpha, so lighting adds no hue while blending still sees that alpha. A size
        /// of 1.01 enlarges by 1%; with radius 50 the shaders receive (1.01−1)·50 = 0.5.
        /// </summary>
        public virtual void DrawHighlitedGlow(Color highlightedColor)//used to draw highlited glow in prodCenter and chazaPlay
        {
            Material mat = new Material();
            mat.Emissive = highlightedColor;
            mat.Diffuse = Color.FromArgb(highlightedColor.A, Color.Black);
            mat.Ambient = mat.Diffuse;
            DrawGlow(mat, 1.01f, true);
        }
        /// <summary>
        /// draw the glow around a character
        /// </summary>
        /// <param name="isGlowBright">whether the glow is bright or transparent against background</param>
        public virtual void DrawGlow(Material glowMaterial, float glowSize, bool isGlowBright)
        {
            // Cull mode is saved here and restored at the end of the method.
            Cull tmpCull = device.RenderState.CullMode;
            // Texture stage 0 is unbound and lighting is turned on, so the glow shows the flat
            // material colour rather than the mesh texture.
            device.RenderState.FillMode = FillMode.Solid;
            device.Material = glowMaterial;
            device.SetTexture(0, null);
            device.RenderState.Lighting = true;

            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            // A bright glow adds to the background (dest·1). Otherwise the usual alpha blend src·α
            // + dest·(1−α) is used.
            if (isGlowBright)
            {
                device.RenderState.DestinationBlend = Blend.One;
            }
            else
            {
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            }

            DrawFrameGlow(frameRoot, glowMaterial, glowSize, isGlowBright);
            
            // VertexBlend is reset here as well, because the non-indexed path sets it per bone
            // combination.
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.VertexBlend = 0;
            device.RenderState.CullMode = tmpCull;
        }
        /// <summary>
        /// Recursion covers the frame's own mesh-container chain first, then its sibling, then its
        /// first child. Sibling chains therefore also deepen the call stack.
        /// </summary>
        private void DrawFrameGlow(FrameDerived frame, Material glowMaterial, float glowSize, bool isGlowBright)
        {
            // When the character is drawn transparent, the whole tree is skipped and no glow
            // appears.
            if (!drawInTransparent)
            {
                //draw all the mesh container belongs to this frame
                for (MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
                    meshContainer != null; 
                    meshContainer = meshContainer.NextMeshContainder())
                {
                    DrawMeshContainerGlow(meshContainer, frame, glowMaterial, glowSize, isGlowBright);
                }
                //draw the siblings
                if (frame.FrameSibling != null)
                {
                    DrawFrameGlow((FrameDerived)frame.FrameSibling, glowMaterial, glowSize, isGlowBright);
                }
                //draw the children
                if (frame.FrameFirstChild != null)
                {
                    DrawFrameGlow((FrameDerived)frame.FrameFirstChild, glowMaterial, glowSize, isGlowBright);
                }
            }
        }
        /// <summary>
        /// Containers without a mesh are skipped. Skinned meshes with valid skin info go to the
        /// indexed or non-indexed path according to usingIndexedSkining; everything else uses the
        /// static glow effect below.
        /// </summary>
        private void DrawMeshContainerGlow(MeshContainerDerived mesh, FrameDerived frame, Material glowMaterial, float glowSize, bool isGlowBright )
        {
            if (mesh.MeshData.Mesh == null)
                return;
            if (mesh.SkinInformation != null && mesh.IsSkinInfoValid)
            {
                if (usingIndexedSkining)
                {
                    DrawIndexedSkinGlow(mesh, glowSize, glowMaterial);
                }
                else
                {
                    DrawNonIndexedSkinGlow(mesh,  glowSize, glowMaterial);
                }
            }
            #region
            else
            {
                Matrix theWorldMatrix;
                // For an exploded mesh, the frame's world matrix is taken into object space
                // through the inverse of Matrix, the explode matrix is applied there, and the
                // result is returned to world space. Glow scaling is not applied in this case.
                if (mesh.explosionSize != 0 )
                {
                    theWorldMatrix = frame.CombinedTransformationMatrix * Matrix.Invert(Matrix) * mesh.explodeMatrice * Matrix;
                }
                else//frame.CombinedTransformationMatrix is in local space, local space = world space in single frame(this is not true in tempMatrix space )
                {
                    // The glow scale is applied before the frame transform, so the mesh is
                    // enlarged about its own local origin.
                    theWorldMatrix = Matrix.Scaling(glowSize, glowSize, glowSize) * frame.CombinedTransformationMatrix;//render the none skins
                }
                device.Transform.World = theWorldMatrix;
                ExtendedMaterial[] materials = mesh.GetMaterials();

                // Each material subset is drawn separately, and all effect parameters are set
                // again for every subset.
                for (int j = 0; j < materials.Length; j++)
                {
                    try
                    {
                        staticSkinGlowEffect.SetValue("World", theWorldMatrix);

                        {
                            staticSkinGlowEffect.SetValue("ViewProj", graphicWindow.matView * graphicWindow.matProj);
                            // The shader's colour comes from the glow material's emissive colour
                            // as four floats, not from its diffuse colour.
                            staticSkinGlowEffect.SetValue("Diffuse", new Vector4(glowMaterial.EmissiveColor.Red, glowMaterial.EmissiveColor.Green, glowMaterial.EmissiveColor.Blue, glowMaterial.EmissiveColor.Alpha));
                            staticSkinGlowEffect.SetValue("ObjectRadius", ObjectRadius);
                            staticSkinGlowEffect.SetValue("OrthographicView", graphicWindow.orthographicView);
                            staticSkinGlowEffect.SetValue("NearPlane", graphicWindow.nearViewPlanePos);
                            staticSkinGlowEffect.SetValue("FarPlane", graphicWindow.farViewPlanePos);
                            // The shader offset is (glowSize−1)·ObjectRadius; for example, 1.05
                            // with radius 20 gives 1. It is 0 for exploded meshes, so they get no
                            // enlargement.
                            staticSkinGlowEffect.SetValue("GlowSize", mesh.explosionSize == 0 ? (glowSize - 1.0f) * ObjectRadius : 0);
                        }

                    }
                    catch
                    {
                        // On failure the effect is nulled, a rebuild is requested, and the
                        // remaining subsets of this container are skipped.
                        staticSkinGlowEffect = null;
                        staticSkinGlowEffectContainer.BuildEffect(device);
                        break;
                    }
                    {
                        staticSkinGlowEffect.Technique = staticSkinGlowEffectHandle;
                        // Begin returns the technique's pass count, and each pass redraws subset
                        // j.
                        int numPasses = staticSkinGlowEffect.Begin(0);
                        for (int i = 0; i < numPasses; i++ )
                        {
                            // Set the current pass associated with the pass number.
                            staticSkinGlowEffect.Pass(i);
                            // A failing subset draw is ignored so the remaining passes and subsets
                            // still run.
                            try
                            {
                                mesh.MeshData.Mesh.DrawSubset(j);
                            }
                            catch
                            { }
                        }
                        staticSkinGlowEffect.End();
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Draws each attribute group with its own bone palette through the blended glow effect.
        /// The weight count is influences−1, so 3 influences give (VertexBlend)2, and 1 influence
        /// gives ZeroWeights.
        /// </summary>
        private void DrawIndexedSkinGlow(MeshContainerDerived mesh, float glowSize, Material glowMaterial)
        {
            if (mesh.NumberInfluences == 1)
            {
                device.RenderState.VertexBlend = VertexBlend.ZeroWeights;
            }
            else
            {
                device.RenderState.VertexBlend = (VertexBlend)(mesh.NumberInfluences - 1);
            }
            if (mesh.NumberInfluences > 0)
                device.RenderState.IndexedVertexBlendEnable = true;

            BoneCombination[] boneCombinations = mesh.GetBones();
            Matrix[] offsetTransforms = mesh.GetOffsetMatrices();
            FrameDerived[] frameMatrices = mesh.GetFrames();

            //create parallel array for the bone matrices from the frame matrices
            Matrix[] boneMatrices = new Matrix[mesh.NumberPaletteEntries];
            // Attribute group i matches bone combination i and is drawn as subset i.
            for (int i = 0; i < mesh.NumberAttributes; i++)
            {
                //Setup the bone matrices
                for (int k = 0; k < mesh.NumberPaletteEntries; k++)
                {
                    int influence = boneCombinations[i].BoneId[k];
                    if (influence != -1)
                    {
                        Matrix theWorldMatrix;
                        if (mesh.explosionSize != 0)
                        {
                            // The offset matrix moves vertices into bone space and the frame
                            // matrix moves them to world space. The exploded case then applies
                            // that group's explode matrix in object space.
                            theWorldMatrix = offsetTransforms[influence] * frameMatrices[influence].CombinedTransformationMatrix
                                * Matrix.Invert(Matrix) 
                                * mesh.explodeMatrices[i]
                                * Matrix;
                        }
                        else
                        {
                            // No glow scaling is applied here; the enlargement reaches the shader
                            // only through the glowSize parameter.
                            theWorldMatrix = offsetTransforms[influence] * frameMatrices[influence].CombinedTransformationMatrix;
                        }
                        boneMatrices[k] = theWorldMatrix;

                    }
                }
                try
                {
                    blendedSkinGlowEffect.SetValue("amPalette", boneMatrices);

                    {
                        blendedSkinGlowEffect.SetValue("mViewProj", graphicWindow.matView * graphicWindow.matProj);
                        blendedSkinGlowEffect.SetValue("diffuseIn", new Vector4(glowMaterial.EmissiveColor.Red, glowMaterial.EmissiveColor.Green, glowMaterial.EmissiveColor.Blue, glowMaterial.EmissiveColor.Alpha));
                        blendedSkinGlowEffect.SetValue("ObjectRadius", ObjectRadius);
                        blendedSkinGlowEffect.SetValue("OrthographicView", graphicWindow.orthographicView);
                        blendedSkinGlowEffect.SetValue("NearPlane", graphicWindow.nearViewPlanePos);
                        blendedSkinGlowEffect.SetValue("FarPlane", graphicWindow.farViewPlanePos);
                        // The shader receives influences−1, matching the weight count chosen
                        // above.
                        blendedSkinGlowEffect.SetValue("CurNumBones", mesh.NumberInfluences - 1);
                        blendedSkinGlowEffect.SetValue("glowSize", mesh.explosionSize == 0 ? (glowSize - 1.0f) * ObjectRadius : 0);
                    }

                }
                catch
                {
                    // This early return skips the reset at the end of the method, so vertex
                    // blending is turned off here before leaving.
                    blendedSkinGlowEffect = null;
                    blendedSkinGlowEffectContainer.BuildEffect(device);
                    device.RenderState.VertexBlend = VertexBlend.Disable;
                    device.RenderState.IndexedVertexBlendEnable = false;
                    return;
                }
                // Only an exact vertex shader version of 1.1 selects handle 1; every other version
                // uses handle 0.
                if (graphicWindow.Caps.VertexShaderVersion == new Version(1, 1))
                {
                    blendedSkinGlowEffect.Technique = blendedSkinGlowEffectHandle1;
                }
                else
                {
                    blendedSkinGlowEffect.Technique = blendedSkinGlowEffectHandle0;
                }
                int numPasses = blendedSkinGlowEffect.Begin(0);
                for (int passNum = 0; passNum < numPasses; passNum++)
                {
                    // Set the current pass associated with the pass number.
                    blendedSkinGlowEffect.Pass(passNum);

                    try
                    {
                        mesh.MeshData.Mesh.DrawSubset(i);
                    }
                    catch
                    { }
                }
                blendedSkinGlowEffect.End();
            }
            // Blending is turned off so later draws are not skinned with this palette.
            device.RenderState.VertexBlend = VertexBlend.Disable;
            device.RenderState.IndexedVertexBlendEnable = false;
        }
        /// <summary>
        /// For each bone combination, matNum becomes the highest slot k that holds a bone. For
        /// example, BoneId {4, 7, -1, -1} gives matNum 1, which needs 2 blend matrices.
        /// </summary>
        private void DrawNonIndexedSkinGlow(MeshContainerDerived mesh, float glowSize, Material glowMaterial)
        {
            BoneCombination[] boneCombinations = mesh.GetBones();
            Matrix[] offsetTransforms = mesh.GetOffsetMatrices();
            FrameDerived[] frameMatrices = mesh.GetFrames();

            for (int i = 0; i < boneCombinations.Length; i++)
            {
                int matNum = 0;
                for (int k = 0; k < mesh.NumberInfluences; k++)//loop through each bone
                {
                    if (boneCombinations[i].BoneId[k] != -1)
                    {
                        matNum = k;
                    }
                }


                // World matrices and the blend mode are set only when the device supports matNum+1
                // blend matrices. Otherwise the subset is still drawn, using whatever world and
                // blend state is already set.
                if (device.DeviceCaps.MaxVertexBlendMatrices >= matNum + 1)
                {
                    for (int k = 0; k < mesh.NumberInfluences; k++)//loop through each bone
                    {
                        int influence = boneCombinations[i].BoneId[k];
                        if (influence != -1)
                        {
                            Matrix theWorldMatrix;
                            if (mesh.explosionSize != 0)
                            {
                                theWorldMatrix = offsetTransforms[influence]
                                    * frameMatrices[influence].CombinedTransformationMatrix
                                    * Matrix.Invert(Matrix)
                                    * mesh.explodeMatrices[i]
                                    * Matrix;
                            }
                            else
                            {
                                // The glow scale sits between the offset and frame matrices, so
                                // the enlargement happens in bone space, around each bone.
                                theWorldMatrix = offsetTransforms[influence] * Matrix.Scaling(glowSize, glowSize, glowSize) * frameMatrices[influence].CombinedTransformationMatrix;
                            }
                            // Slot k of the bone combination maps to indexed world matrix k.
                            device.Transform.SetWorldMatrixByIndex(k, theWorldMatrix);
                        }
                    }
                    // The cast makes 0 Disable (a single world matrix), 1 OneWeights, and so on.
                    device.RenderState.VertexBlend = (VertexBlend)matNum;
                    
                }
                try
                {
                    mesh.MeshData.Mesh.DrawSubset(i);
                }
                catch
                {
                }
            }
            // 0 is VertexBlend.Disable.
            device.RenderState.VertexBlend = 0;//restore the vertex blend
        }
        #endregion
        
        /// <summary>
        /// The default thumbnail is the rendered model without bones.
        /// </summary>
        public virtual Bitmap GenerateThumbneilImage()
        {
            return GenerateThumbneilImage(false);
        }
        /// <summary>
        /// Rendering is blocked and the current frame is allowed to finish, so the offscreen render
        /// does not interleave with the window's rendering. The display flags are saved and forced
        /// to textured, coloured, opaque and solid, then restored at the end.
        /// </summary>
        public Bitmap GenerateThumbneilImage(bool drawBoneInThumbneil)
        {
            
            graphicWindow.renderBlocked = true;
            graphicWindow.WaitUntilCurrentRenderingFinish();//wait until current rendering is done before do this
            isRenderingThumbNailImg = true;
            bool savedShowTexture = showTexture;
            bool savedDrawInGray = drawInGray;
            bool savedDrawInTransparent = drawInTransparent;
            bool savedDrawInWireFrame = drawInWireFrame;
            showTexture = true;
            drawInGray = false;
            drawInTransparent = false;
            drawInWireFrame = false;

            graphicWindow.SaveRenderStates();

            Bitmap returnBitmap = null;
            // View and projection are saved because the projection is replaced below. Both are
            // restored at the end, along with graphicWindow.matProj.
            Matrix viewMatrix = device.Transform.View;
            Matrix projectMatrix = device.Transform.Projection;
            try
            {
                int picWidth = 512;
                Texture texture = null;
                Surface textureSurface = null;
                RenderToSurface renderToSurface = null;

                // The offscreen target is 512×512 with 32-bit ARGB colour and a 16-bit depth
                // buffer.
                renderToSurface = new RenderToSurface(device,
                    picWidth,
                    picWidth, Format.A8R8G8B8,
                    true, DepthFormat.D16);
                
                // A single-level texture in the managed pool serves as the render target surface
                // and is locked later to read the pixels.
                texture = new Texture(device,
                    picWidth, picWidth, //width , height
                    1, 0, //levels, usage
                    Format.A8R8G8B8, Pool.Managed);
                textureSurface = texture.GetSurfaceLevel(0);
                Viewport viewport = new Viewport();
                viewport.Width = picWidth;
                viewport.Height = picWidth;
                viewport.MaxZ = 1.0f;
                renderToSurface.BeginScene(textureSurface, viewport);
                try
                {
                    device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Gray, 1.0f, 0);
                    device.Transform.World = Matrix.Identity;
                    device.RenderState.FillMode = FillMode.Solid;
                    Vector3 dir = graphicWindow.vEyePt - graphicWindow.vEyeLookAtPt;
                    // The projection uses a π/4 field of view and square aspect, with near and far
                    // planes derived from the eye distance. A distance of 200 gives near 20 and
                    // far 600.
                    Matrix projMatrix = Matrix.PerspectiveFovLH(0.7853982f, 1, (dir.Length()) / 10.0f, (dir.Length()) * 3);
                    graphicWindow.matProj = projMatrix;
                    device.Transform.Projection = projMatrix;
                    // The first RenderBegin runs with renderSolidMaterials set. The second pass is
                    // either another RenderBegin or the bones without the base-line pass.
                    renderSolidMaterials = true;
                    RenderBegin();
                    renderSolidMaterials = false;
                    if (drawBoneInThumbneil)
                    {
                        drawBaseLine = false;
                        DrawBonesAndGismos();
                        drawBaseLine = true;
                    }
                    else
                    {
                        RenderBegin(); //values are set in RenderBegin()
                    }
                    renderToSurface.EndScene(Filter.None);
                }
                catch
                {
                    renderToSurface.EndScene(Filter.None);
                    texture.Dispose();
                    textureSurface.Dispose();
                    renderToSurface.Dispose();
                    throw new Exception();
                }

                //get the image
                SurfaceDescription desc = texture.GetLevelDescription(0);
                returnBitmap = new Bitmap(picWidth, picWidth);

                #region
                // The locked array is indexed [row, column], hence data[y, x]. Each uint is a
                // packed A8R8G8B8 value, which Color.FromArgb reads directly.
                uint[,] data = (uint[,])texture.LockRectangle(
                    typeof(uint),
                    0,
                    LockFlags.None,
                    new int[2] { desc.Width, desc.Height });
                //Copy contents of the texture to the bitmap
                for (int x = 0; x < picWidth; x++)
                {
                    for (int y = 0; y < picWidth; y++)
                    {
                        returnBitmap.SetPixel(x, y, Color.FromArgb((int)data[y, x]));
                    }
                }
                texture.UnlockRectangle(0);
                // The 512-pixel image is reduced to 128×128. A new Bitmap copies the thumbnail so
                // the temporary image can be disposed.
                Image temp = returnBitmap.GetThumbnailImage(128, 128, null, new System.IntPtr());
                returnBitmap.Dispose();
                returnBitmap = new Bitmap(temp);
                temp.Dispose();
                #endregion
                if (texture != null)
                    texture.Dispose();
                if (textureSurface != null)
                    textureSurface.Dispose();
                if (renderToSurface != null)
                    renderToSurface.Dispose();

            }
            catch
            {
            }

            // These restores run on every path, because the outer catch swallows any failure
            // above.
            graphicWindow.RestoreRenderStates();
            device.Transform.View = viewMatrix;
            device.Transform.Projection = projectMatrix;
            graphicWindow.matProj = projectMatrix;

            showTexture = savedShowTexture;
            drawInGray = savedDrawInGray;
            drawInTransparent = savedDrawInTransparent;
            drawInWireFrame = savedDrawInWireFrame;
            isRenderingThumbNailImg = false;
            graphicWindow.renderBlocked = false;
            
            // The result is null if a failure happened before the bitmap was created.
            return returnBitmap;
        }
        /// <summary>
        /// Bones and gizmos are drawn only while boneVisible is set.
        /// </summary>
        public void DrawBones()
        {
            if (boneVisible)
            {
                DrawBonesAndGismos();
            }
        }
        /// <summary>
        /// Draws six segments from the object's origin through its Matrix, each 0.12·radius long
        /// (12 units for radius 100). The negative halves use the combined colour and the positive
        /// halves use the per-axis colours. Selection for animation design switches to the selected
        /// colour set.
        /// </summary>
        private void DrawBaseLine()
        {
            if (drawBaseLine)
            {
                Matrix theWorldMatrix = Matrix;
                int colorXyz, colorX, colorY, colorZ;
                if (isSelectedForAnimationDesign)
                {
                    colorXyz = selectedBaseLineColor;
                    colorX = selectedBaseLineColorX;
                    colorY = selectedBaseLineColorY;
                    colorZ = selectedBaseLineColorZ;
                }
                else
                {
                    colorXyz = unselectedBaseLineColor;
                    colorX = unselectedBaseLineColorX;
                    colorY = unselectedBaseLineColorY;
                    colorZ =unselectedBaseLineColorZ;
                }


                float scale = 0.12f;
                Vector3 pxPos = scale * objectRadius * new Vector3(1, 0, 0);
                Vector3 pxNeg = scale * objectRadius * new Vector3(-1, 0, 0);
                Vector3 pyPos = scale * objectRadius * new Vector3(0, 1, 0);
                Vector3 pyNeg = scale * objectRadius * new Vector3(0, -1, 0);
                Vector3 pzPos = scale * objectRadius * new Vector3(0, 0, 1);
                Vector3 pzNeg = scale * objectRadius * new Vector3(0, 0, -1);

                // If the container returns no line, nothing is drawn.
                Line aLine = generalLineContainer.GetLine(device);
                if (aLine != null)
                {
                    aLine.Begin();

                    DrawLineFrom2PointsCliping(aLine, colorXyz, graphicWindow, Vector3.Empty, pxNeg, theWorldMatrix);
                    DrawLineFrom2PointsCliping(aLine, colorXyz, graphicWindow, Vector3.Empty, pyNeg, theWorldMatrix);
                    DrawLineFrom2PointsCliping(aLine, colorXyz, graphicWindow, Vector3.Empty, pzNeg, theWorldMatrix);

                    DrawLineFrom2PointsCliping(aLine, colorX, graphicWindow, pxPos, Vector3.Empty, theWorldMatrix);
                    DrawLineFrom2PointsCliping(aLine, colorY, graphicWindow, pyPos, Vector3.Empty, theWorldMatrix);
                    DrawLineFrom2PointsCliping(aLine, colorZ, graphicWindow, pzPos, Vector3.Empty, theWorldMatrix);

                    aLine.End();
                }
            }
        }
        /// <summary>
        /// The frame tree is drawn once with specular on and the flag false. When the base line is
        /// enabled, it is drawn again unlit with the flag true, lighting is restored, and the axes
        /// are added. The thumbnail path clears drawBaseLine first, so only the first pass runs
        /// there.
        /// </summary>
        protected virtual void DrawBonesAndGismos()
        {
            device.SetTexture(0, null);
            device.RenderState.SpecularEnable = true;
            DrawFrameBoneAndGismo(frameRoot, false);
            device.RenderState.SpecularEnable = false;
            if (drawBaseLine)
            {
                bool savedLighting = device.RenderState.Lighting;
                device.RenderState.Lighting = false;
                DrawFrameBoneAndGismo(frameRoot, true);
                device.RenderState.Lighting = savedLighting;
            }
            DrawBaseLine();
        }
        /// <summary>
        /// The envelope's own matrix is applied before the frame's combined matrix. Each ring is a
        /// line strip of its vertex count minus one segments, so 33 vertices give 32. The four
        /// rings are always drawn, and cylinderEnvelopeType selects which set of four profile
        /// arrays is added.
        /// </summary>
        public void DrawSkinEnvelope(FrameDerived frame)
        {
            device.Transform.World = frame.designPurposeProperies.skinEnvelope.matrix * frame.CombinedTransformationMatrix;
            // Texture0 means no texture coordinates: the vertices carry only position and diffuse
            // colour.
            device.VertexFormat = VertexFormats.Diffuse | VertexFormats.Texture0 | VertexFormats.Position;
            device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsInnerRing1.Length -1, frame.designPurposeProperies.envelopeVertsInnerRing1);
            device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsInnerRing2.Length -1, frame.designPurposeProperies.envelopeVertsInnerRing2);
            device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsOuterRing1.Length -1, frame.designPurposeProperies.envelopeVertsOuterRing1);
            device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsOuterRing2.Length -1, frame.designPurposeProperies.envelopeVertsOuterRing2);
            if (!frame.designPurposeProperies.skinEnvelope.cylinderEnvelopeType)
            {
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsInnerXY.Length - 1, frame.designPurposeProperies.envelopeVertsInnerXY);
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsInnerXZ.Length - 1, frame.designPurposeProperies.envelopeVertsInnerXZ);
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsOuterXY.Length - 1, frame.designPurposeProperies.envelopeVertsOuterXY);
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsOuterXZ.Length - 1, frame.designPurposeProperies.envelopeVertsOuterXZ);
            }
            else
            {
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsInnerXYC.Length - 1, frame.designPurposeProperies.envelopeVertsInnerXYC);
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsInnerXZC.Length - 1, frame.designPurposeProperies.envelopeVertsInnerXZC);
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsOuterXYC.Length - 1, frame.designPurposeProperies.envelopeVertsOuterXYC);
                device.DrawUserPrimitives(PrimitiveType.LineStrip, frame.designPurposeProperies.envelopeVertsOuterXZC.Length - 1, frame.designPurposeProperies.envelopeVertsOuterXZC);
            }

        }
    }



}
