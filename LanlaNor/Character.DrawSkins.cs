/*
 * Draws a character's mesh containers with fixed-function Direct3D in several modes: skinning with
 * indexed or non-indexed vertex blending, an opaque or an alpha-blended pass, a variant posed by
 * animation-blend frames, a texture-animation overlay pass, and a flat untextured transparent
 * pass. Each skinned method reads the container's bone combinations, offset matrices and frames.
 * For each blend slot it loads the product of a bone's offset matrix and its frame's combined
 * transform, then sets material, texture and specular per subset and calls DrawSubset. An
 * explosion size other than zero swaps in a matrix that also applies the container's explode
 * matrices. The methods share device render state with the rest of the class, so they clear the
 * blending states they turned on before returning.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
using System.Drawing;

namespace LanlaNor
{
    public partial class Character : BasicVisibleObject
    {
        /// <summary>
        /// Draws a skinned mesh with hardware indexed vertex blending, in a pass chosen by
        /// drawMaterialWithTransparent. False draws every subset without alpha blending. True
        /// draws, unless drawInGray is set, only the subsets whose material or texture carries
        /// alpha, using source-alpha blending.
        /// </summary>
        private void DrawIndexedSkinInNormal(MeshContainerDerived mesh, bool drawMaterialWithTransparent)
        {
            // VertexBlend counts explicit weights, one fewer than the influences, because the last
            // weight is one minus the sum of the others. With three influences the cast gives 2,
            // TwoWeights. With one influence the count would be 0, which is Disable, so
            // ZeroWeights is used to keep the single indexed matrix applied.
            if (mesh.NumberInfluences == 1)
            {
                device.RenderState.VertexBlend = VertexBlend.ZeroWeights;
            }
            else
            {
                device.RenderState.VertexBlend = (VertexBlend)(mesh.NumberInfluences - 1);
            }
            // Indexed blending lets each vertex pick its matrices by palette slot, so every slot
            // loaded below can be used within one DrawSubset call.
            if (mesh.NumberInfluences > 0)
                device.RenderState.IndexedVertexBlendEnable = true;

            // The arrays are fetched once and indexed per subset below; bones holds one
            // combination per subset, and offsetMatrices and frames are indexed by the bone ids
            // that each combination lists.
            BoneCombination[] bones = mesh.GetBones();
            Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
            FrameDerived[] frames = mesh.GetFrames();
            ExtendedMaterial[] materials = mesh.GetMaterials();
            Texture[] textures = mesh.GetTextures();
            bool[] texturesAlphaState = mesh.GetTextureAlphaStates();

            if (!drawMaterialWithTransparent)
            {
                for (int attrId = 0; attrId < mesh.NumberAttributes; attrId++)
                {
                    // The combination's AttribId, not the loop index, selects the material and
                    // texture slot for this subset.
                    int matId = bones[attrId].AttribId;
                    Material material = materials[matId].Material3D;
                    Material usedMaterial = GetUsedMaterial(material);
                    // A diffuse alpha below 255 marks the material as see-through; for example, A
                    // = 128 makes containAlpha true whatever the texture holds.
                    bool containAlpha = (material.Diffuse.A < 255);
                    // The texture's alpha state counts only when a texture exists and neither
                    // drawInTransparent nor RenderingInGrayMaterial is set. In those modes only
                    // the material's diffuse alpha decides.
                    if (!drawInTransparent && !RenderingInGrayMaterial && textures[matId] != null)
                    {
                        containAlpha = containAlpha || texturesAlphaState[matId];
                    }
                    // In this branch drawMaterialWithTransparent is false, so the second operand
                    // is true and every subset passes. In the blended branch below, the same test
                    // reduces to containAlpha.
                    if (drawMaterialWithTransparent == containAlpha
                        || !drawMaterialWithTransparent)
                    {
                        // Gray rendering unbinds the texture and leaves specular as it was, so the
                        // subset shows only usedMaterial's colors.
                        if (RenderingInGrayMaterial)
                        {
                            device.SetTexture(0, null);
                        }
                        else
                        {
                            // Specular is turned on only for a non-black specular color; for
                            // example, (0,0,0) keeps it off for this subset.
                            if (material.Specular.R != 0 || material.Specular.G != 0 || material.Specular.B != 0)
                            {
                                device.RenderState.SpecularEnable = true;
                            }
                            else
                            {
                                device.RenderState.SpecularEnable = false;
                            }
                            device.SetTexture(0, textures[bones[attrId].AttribId]);
                        }
                        device.Material = usedMaterial;
                        // Each palette slot pal receives the skinning matrix of the bone that the
                        // combination assigns to it. The offset matrix takes vertices from mesh
                        // space into the bone's space, and the frame's combined transform places
                        // that bone, so their product moves each vertex with its bone.
                        for (int pal = 0; pal < mesh.NumberPaletteEntries; pal++)
                        {
                            int matrixIndex = bones[attrId].BoneId[pal];
                            // A bone id of -1 marks an unused slot, and the device matrix at that
                            // slot is left as it was.
                            if (matrixIndex != -1)
                            {
                                // With an explosion active, the bone transform is taken back
                                // through Invert(Matrix), moved by this subset's explode matrix,
                                // then returned through Matrix. With row vectors the leftmost
                                // factor acts first, so the explode offset applies in the space
                                // that Matrix maps from rather than in world space.
                                if (mesh.explosionSize != 0)
                                {
                                    Matrix deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                        * Matrix.Invert(Matrix) * mesh.explodeMatrices[attrId]) * Matrix;
                                    device.Transform.SetWorldMatrixByIndex(pal, deviceMatrix);
                                }
                                else
                                {
                                    Matrix matrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix);
                                    device.Transform.SetWorldMatrixByIndex(pal, matrix);
                                }
                            }
                        }
                        // If DrawSubset throws, the exception is swallowed, so that subset is
                        // missing from the frame and the loop goes on to the next one.
                        try
                        {
                            mesh.MeshData.Mesh.DrawSubset(attrId);
                        }
                        catch
                        {

                        }
                    }
                }
            }
            else
            {
                // When drawInGray is set the blended pass draws nothing, and only the state reset
                // at the end runs.
                if (!drawInGray)
                {
                    // Standard alpha blending gives src*srcAlpha + dest*(1 - srcAlpha); for
                    // example, alpha 0.25 keeps three quarters of what is already in the target.
                    device.RenderState.AlphaBlendEnable = true;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                    for (int attrId = 0; attrId < mesh.NumberAttributes; attrId++)
                    {
                        int matId = bones[attrId].AttribId;
                        Material material = materials[matId].Material3D;
                        Material usedMaterial = GetUsedMaterial(material);
                        bool containAlpha = (material.Diffuse.A < 255);
                        if (!drawInTransparent && !RenderingInGrayMaterial && textures[matId] != null)
                        {
                            containAlpha = containAlpha || texturesAlphaState[matId];
                        }
                        // Here drawMaterialWithTransparent is true, so only subsets with
                        // containAlpha set are drawn.
                        if (drawMaterialWithTransparent == containAlpha
                            || !drawMaterialWithTransparent)
                        {
                            if (RenderingInGrayMaterial)
                            {
                                device.SetTexture(0, null);
                            }
                            else
                            {
                                if (material.Specular.R != 0 || material.Specular.G != 0 || material.Specular.B != 0)
                                {
                                    device.RenderState.SpecularEnable = true;
                                }
                                else
                                {
                                    device.RenderState.SpecularEnable = false;
                                }
                                device.SetTexture(0, textures[bones[attrId].AttribId]);
                            }
                            device.Material = usedMaterial;
                            for (int pal = 0; pal < mesh.NumberPaletteEntries; pal++)
                            {
                                int matrixIndex = bones[attrId].BoneId[pal];
                                if (matrixIndex != -1)
                                {
                                    // The explode matrix is picked by attrId, so every bone in one
                                    // subset moves by the same offset.
                                    if (mesh.explosionSize != 0)
                                    {
                                        Matrix deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                            * Matrix.Invert(Matrix) * mesh.explodeMatrices[attrId]) * Matrix;
                                        device.Transform.SetWorldMatrixByIndex(pal, deviceMatrix);
                                    }
                                    else
                                    {
                                        Matrix matrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix);
                                        device.Transform.SetWorldMatrixByIndex(pal, matrix);
                                    }
                                }
                            }
                            try
                            {
                                mesh.MeshData.Mesh.DrawSubset(attrId);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }

            // The state is reset so meshes drawn after this one don't inherit blending, specular
            // or indexed vertex blending.
            device.RenderState.SpecularEnable = false;
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.VertexBlend = VertexBlend.Disable;
            device.RenderState.IndexedVertexBlendEnable = false;
        }

        /// <summary>
        /// Performs the same two-pass indexed skinning, but poses the bones from each frame's
        /// animationBlendFrame. Alpha is judged by the material's diffuse alpha and the texture
        /// alpha state, with no texture or mode checks. When animationBlendingCharacter is null it
        /// draws nothing and changes no state.
        /// </summary>
        private void DrawIndexedSkinInNormalAnimationBlendCharacter(MeshContainerDerived mesh, bool drawMaterialWithTransparent)
        {
            if (animationBlendingCharacter == null)
            {
                return;
            }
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

            BoneCombination[] bones = mesh.GetBones();
            Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
            FrameDerived[] frames = mesh.GetFrames();

            if (!drawMaterialWithTransparent)
            {
                for (int attrId = 0; attrId < mesh.NumberAttributes; attrId++)
                {
                    Material material = mesh.GetMaterials()[bones[attrId].AttribId].Material3D;
                    // Unless drawInGray is set, the opaque pass skips any subset that has alpha in
                    // its diffuse color or its texture, leaving it for the blended pass. In gray
                    // mode every subset is drawn here.
                    if (!drawInGray)
                    {
                        if (material.Diffuse.A < 255 || mesh.GetTextureAlphaStates()[bones[attrId].AttribId])
                        {
                            continue;
                        }
                    }
                    Material usedMaterial = GetUsedMaterial(material);
                    if (material.Specular.R != 0 || material.Specular.G != 0 || material.Specular.B != 0)
                    {
                        device.RenderState.SpecularEnable = true;
                    }
                    else
                    {
                        device.RenderState.SpecularEnable = false;
                    }
                    device.Material = usedMaterial;
                    device.SetTexture(0, mesh.GetTextures()[bones[attrId].AttribId]);
                    for (int pal = 0; pal < mesh.NumberPaletteEntries; pal++)
                    {
                        int matrixIndex = bones[attrId].BoneId[pal];
                        if (matrixIndex != -1)
                        {
                            // In this explosion case the matrix is built from the frame's own
                            // CombinedTransformationMatrix; only the case without an explosion
                            // reads animationBlendFrame.
                            if (mesh.explosionSize != 0)
                            {
                                Matrix deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                    * Matrix.Invert(Matrix) * mesh.explodeMatrices[attrId]) * Matrix;
                                device.Transform.SetWorldMatrixByIndex(pal, deviceMatrix);
                            }
                            else
                            {
                                // The combined transform of the frame's animationBlendFrame
                                // replaces the frame's own, so the skin follows the pose held
                                // there.
                                Matrix matrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].animationBlendFrame.CombinedTransformationMatrix);
                                device.Transform.SetWorldMatrixByIndex(pal, matrix);
                            }
                        }
                    }
                    try
                    {
                        mesh.MeshData.Mesh.DrawSubset(attrId);
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                // The blended pass is skipped entirely under drawInGray, which matches the opaque
                // pass drawing every subset in that mode.
                if (!drawInGray)
                {
                    device.RenderState.AlphaBlendEnable = true;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                    for (int attrId = 0; attrId < mesh.NumberAttributes; attrId++)
                    {
                        Material material = mesh.GetMaterials()[bones[attrId].AttribId].Material3D;
                        // Diffuse.A is a byte, so A == 255 is the exact complement of the opaque
                        // pass's A < 255 test. Outside gray mode, each subset is drawn in exactly
                        // one of the two passes.
                        if (material.Diffuse.A == 255 && !mesh.GetTextureAlphaStates()[bones[attrId].AttribId])
                        {
                            continue;
                        }
                        Material usedMaterial = GetUsedMaterial(material);
                        if (material.Specular.R != 0 || material.Specular.G != 0 || material.Specular.B != 0)
                        {
                            device.RenderState.SpecularEnable = true;
                        }
                        else
                        {
                            device.RenderState.SpecularEnable = false;
                        }
                        device.Material = usedMaterial;
                        device.SetTexture(0, mesh.GetTextures()[bones[attrId].AttribId]);
                        for (int pal = 0; pal < mesh.NumberPaletteEntries; pal++)
                        {
                            int matrixIndex = bones[attrId].BoneId[pal];
                            if (matrixIndex != -1)
                            {
                                if (mesh.explosionSize != 0)
                                {
                                    Matrix deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                        * Matrix.Invert(Matrix) * mesh.explodeMatrices[attrId]) * Matrix;
                                    device.Transform.SetWorldMatrixByIndex(pal, deviceMatrix);
                                }
                                else
                                {
                                    Matrix matrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].animationBlendFrame.CombinedTransformationMatrix);
                                    device.Transform.SetWorldMatrixByIndex(pal, matrix);
                                }
                            }
                        }
                        try
                        {
                            mesh.MeshData.Mesh.DrawSubset(attrId);
                        }
                        catch
                        {

                        }
                    }
                }
            }

            device.RenderState.SpecularEnable = false;
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.VertexBlend = VertexBlend.Disable;
            device.RenderState.IndexedVertexBlendEnable = false;
        }

        /// <summary>
        /// Draws a skinned mesh without indexed blending: combination i is drawn as subset i, with
        /// its bone matrices loaded into blend slots 0 to n-1 and VertexBlend set to the highest
        /// used slot. Material and texture are sent only when the attribute differs from the one
        /// last sent. Nothing is drawn if any of the bone, offset or frame arrays is null.
        /// </summary>
        private void DrawNonIndexedSkinInNormal(MeshContainerDerived mesh, bool drawMaterialWithTransparent)
        {

            // Holds the attribute last sent to the device, or -1 before the first, so consecutive
            // combinations that share an attribute skip repeated material and texture changes.
            int currentAttribute = -1;
            BoneCombination[] bones = mesh.GetBones();
            Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
            FrameDerived[] frames = mesh.GetFrames();
            if (bones == null || offsetMatrices == null || frames == null) return;
            if (!drawMaterialWithTransparent)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    // This is the same alpha split as the indexed variants: outside gray mode,
                    // combinations with diffuse or texture alpha are left for the blended branch.
                    if (!drawInGray)
                    {
                        Material material = (Material)mesh.GetMaterials()[bones[i].AttribId].Material3D;
                        if (material.Diffuse.A < 255 || mesh.GetTextureAlphaStates()[bones[i].AttribId])
                        {
                            continue;
                        }
                    }

                    // Material, specular and texture are set only when AttribId changes; for
                    // example, attributes 2, 2, 5 set state twice. Combinations skipped above
                    // never update currentAttribute.
                    if (currentAttribute != bones[i].AttribId || currentAttribute == -1)
                    {
                        Material material = (Material)mesh.GetMaterials()[bones[i].AttribId].Material3D;
                        Material usedMaterial = GetUsedMaterial(material);
                        if (material.Specular.R != 0 || material.Specular.G != 0 || material.Specular.B != 0)
                        {
                            device.RenderState.SpecularEnable = true;
                        }
                        else
                        {
                            device.RenderState.SpecularEnable = false;
                        }

                        device.Material = usedMaterial;
                        device.SetTexture(0, mesh.GetTextures()[bones[i].AttribId]);
                        currentAttribute = bones[i].AttribId;
                    }

                    // In the shadow pass no blend matrices are loaded. The world matrix becomes
                    // identity and vertex blending is off, so the vertices are drawn as stored in
                    // the mesh.
                    if (!isRenderingShadow)
                    {
                        // influence ends as the highest slot j holding a bone id. For example, ids
                        // [4, 9, -1, -1] give 1, which casts to OneWeights: one explicit weight
                        // blending two matrices.
                        int influence = 0;
                        for (int j = 0; j < mesh.NumberInfluences; j++)
                        {
                            if (bones[i].BoneId[j] != -1)
                            {
                                influence = j;
                            }
                        }

                        // Blending is set up only when the device can hold influence + 1 matrices.
                        // Otherwise this subset draws with whatever matrices and VertexBlend the
                        // previous subset left.
                        if (device.DeviceCaps.MaxVertexBlendMatrices >= influence + 1)
                        {
                            for (int j = 0; j < mesh.NumberInfluences; j++)
                            {
                                int matrixIndex = bones[i].BoneId[j];
                                if (matrixIndex != -1)
                                {
                                    Matrix deviceMatrix;
                                    if (mesh.explosionSize != 0)
                                    {
                                        deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                            * Matrix.Invert(Matrix) * mesh.explodeMatrices[i]) * Matrix;
                                    }
                                    else
                                    {
                                        deviceMatrix = offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix;
                                    }
                                    // Slot j matches the influence position in the combination, so
                                    // the matrices line up with the per-vertex weights by
                                    // position.
                                    device.Transform.SetWorldMatrixByIndex(j, deviceMatrix);
                                }
                            }
                            // VertexBlend is set after the matrices, once per combination, because
                            // the number of used slots can differ from one combination to the
                            // next.
                            device.RenderState.VertexBlend = (VertexBlend)influence;
                        }
                    }
                    else
                    {
                        device.Transform.World = Matrix.Identity;
                        device.RenderState.VertexBlend = VertexBlend.Disable;
                    }

                    try
                    {
                        mesh.MeshData.Mesh.DrawSubset(i);
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                // Under drawInGray the blended branch draws nothing, because the opaque branch has
                // already drawn every combination.
                if (!drawInGray)
                {
                    device.RenderState.AlphaBlendEnable = true;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                    for (int i = 0; i < bones.Length; i++)
                    {
                        Material material = (Material)mesh.GetMaterials()[bones[i].AttribId].Material3D;
                        // As a byte test, A == 255 with no texture alpha is the exact complement
                        // of the opaque branch's skip rule.
                        if (material.Diffuse.A == 255 && !mesh.GetTextureAlphaStates()[bones[i].AttribId])
                        {
                            continue;
                        }
                        // Only one branch runs per call, so currentAttribute is still -1 here and
                        // the first drawn combination always sets material and texture.
                        if (currentAttribute != bones[i].AttribId || currentAttribute == -1)
                        {
                            Material material2 = (Material)mesh.GetMaterials()[bones[i].AttribId].Material3D;
                            Material usedMaterial = GetUsedMaterial(material2);

                            if (material2.Specular.R != 0 || material2.Specular.G != 0 || material2.Specular.B != 0)
                            {
                                device.RenderState.SpecularEnable = true;
                            }
                            else
                            {
                                device.RenderState.SpecularEnable = false;
                            }

                            device.Material = usedMaterial;
                            device.SetTexture(0, mesh.GetTextures()[bones[i].AttribId]);
                            currentAttribute = bones[i].AttribId;
                        }

                        if (!isRenderingShadow)
                        {
                            int influence = 0;
                            for (int j = 0; j < mesh.NumberInfluences; j++)
                            {
                                if (bones[i].BoneId[j] != -1)
                                {
                                    influence = j;
                                }
                            }

                            if (device.DeviceCaps.MaxVertexBlendMatrices >= influence + 1)
                            {
                                for (int j = 0; j < mesh.NumberInfluences; j++)
                                {
                                    int matrixIndex = bones[i].BoneId[j];
                                    if (matrixIndex != -1)
                                    {
                                        Matrix deviceMatrix;
                                        if (mesh.explosionSize != 0)
                                        {
                                            deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                                * Matrix.Invert(Matrix) * mesh.explodeMatrices[i]) * Matrix;
                                        }
                                        else
                                        {
                                            deviceMatrix = offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix;
                                        }
                                        device.Transform.SetWorldMatrixByIndex(j, deviceMatrix);
                                    }
                                }
                                device.RenderState.VertexBlend = (VertexBlend)influence;
                            }
                        }
                        else
                        {
                            device.Transform.World = Matrix.Identity;
                            device.RenderState.VertexBlend = VertexBlend.Disable;
                        }

                        try
                        {
                            mesh.MeshData.Mesh.DrawSubset(i);
                        }
                        catch
                        {

                        }
                    }
                }
            }

            // IndexedVertexBlendEnable is left alone because this method never sets it.
            device.RenderState.SpecularEnable = false;
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.VertexBlend = VertexBlend.Disable;
        }

        /// <summary>
        /// Draws a texture-animation overlay on an unskinned mesh. It runs only when
        /// drawInTransparent is off and the bone action's texture animation object returns an
        /// overlay for this mesh at animationTexturePos. Every material slot is then redrawn with
        /// the overlay texture and a white diffuse that carries the overlay alpha, placed by the
        /// frame's combined transform.
        /// </summary>
        private void DrawStaticSkinInNormalSecondPass(MeshContainerDerived mesh, FrameDerived frame)
        {
            bool isAdd, isSelfGlow;
            float alpha;
            Texture texture;
            if (!drawInTransparent && boneAction != null && boneAction.textureAnimationObject != null
                && boneAction.textureAnimationObject.GetTextureAnimation(meshGUID, mesh.Name, animationTexturePos,
                out texture, out isAdd, out isSelfGlow, out alpha))
            {
                device.RenderState.AlphaBlendEnable = true;
                Material material = new Material();
                // The alpha, from 0 to 1, is scaled to a byte and rounded; for example, 0.5 gives
                // 128, and 1.2 gives 306, which is clamped to 255. The color stays white so the
                // texture shows its own colors.
                material.Diffuse = Color.FromArgb(Math.Min((int)(alpha * 255 + 0.5f), 255), Color.White);
                // Additive mode uses One as the destination factor, so the overlay only adds
                // light; for example, a texel of 0.4 at alpha 0.5 adds 0.2. Otherwise the overlay
                // is blended over the surface.
                if (isAdd)
                {
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.One;
                }
                else
                {
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
                // Self-glow sets ambient to black and turns off lights 1 and 2, so those lights
                // don't shade the overlay.
                if (isSelfGlow)
                {
                    material.Ambient = Color.Black;
                    device.Lights[1].Enabled = false;
                    device.Lights[2].Enabled = false;
                }
                else
                {
                    material.Ambient = Color.White;
                }

                // An unskinned mesh uses the single explodeMatrice for the whole container, not
                // one explode matrix per subset.
                if (mesh.explosionSize != 0)
                {
                    device.Transform.World = frame.CombinedTransformationMatrix
                        * Matrix.Invert(Matrix) * mesh.explodeMatrice * Matrix;
                }
                else
                {
                    device.Transform.World = frame.CombinedTransformationMatrix;
                }

                ExtendedMaterial[] materials = mesh.GetMaterials();

                    // Every material slot is drawn with the same overlay texture; only specular
                    // color and sharpness come from each slot's own material.
                    for (int attrId = 0; attrId < materials.Length; attrId++)
                    {
                        Material material3D = materials[attrId].Material3D;
                        Material material3D2 = GetUsedMaterial(material3D);
                        if (material3D.Specular.R != 0 || material3D.Specular.G != 0 || material3D.Specular.B != 0)
                        {
                            device.RenderState.SpecularEnable = true;
                        }
                        else
                        {
                            device.RenderState.SpecularEnable = false;
                        }
                        // The shared overlay material takes this slot's specular settings before
                        // going through GetUsedMaterial, so each subset keeps its own highlight.
                        material.SpecularColor = material3D2.SpecularColor;
                        material.SpecularSharpness = material3D2.SpecularSharpness;
                        device.Material = GetUsedMaterial(material);
                        device.SetTexture(0, texture);

                        try
                        {
                            mesh.MeshData.Mesh.DrawSubset(attrId);
                        }
                        catch
                        {
                        

                        }
                    }


                // The reset sits inside the if, because nothing is changed when no overlay
                // applies.
                device.RenderState.SpecularEnable = false;
                device.RenderState.AlphaBlendEnable = false;
            }
        }

        /// <summary>
        /// Draws the same overlay pass for an indexed-skinned mesh: the material and blend setup
        /// are the same, and the bone palette is loaded per subset as in DrawIndexedSkinInNormal.
        /// </summary>
        private void DrawIndexedSkinInNormalSecondPass(MeshContainerDerived mesh)
        {
            bool isAdd, isSelfGlow;
            float alpha;
            Texture texture;
            if (!drawInTransparent && boneAction != null && boneAction.textureAnimationObject != null
                && boneAction.textureAnimationObject.GetTextureAnimation(meshGUID, mesh.Name, animationTexturePos,
                out texture, out isAdd, out isSelfGlow, out alpha))
            {
                device.RenderState.AlphaBlendEnable = true;
                Material material = new Material();
                material.Diffuse = Color.FromArgb(Math.Min((int)(alpha * 255 + 0.5f), 255), Color.White);
                if (isAdd)
                {
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.One;
                }
                else
                {
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
                if (isSelfGlow)
                {
                    material.Ambient = Color.Black;
                    device.Lights[1].Enabled = false;
                    device.Lights[2].Enabled = false;
                }
                else
                {
                    material.Ambient = Color.White;
                }

                // The VertexBlend count follows the same rule as the other indexed methods:
                // influences minus one, or ZeroWeights for a single influence.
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

                BoneCombination[] bones = mesh.GetBones();
                Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
                FrameDerived[] frames = mesh.GetFrames();

                // Every subset is drawn with no alpha test, because the overlay material supplies
                // the alpha.
                for (int attrId = 0; attrId < mesh.NumberAttributes; attrId++)
                {
                    Material material3D = mesh.GetMaterials()[bones[attrId].AttribId].Material3D;
                    Material material3D2 = GetUsedMaterial(material3D);
                    if (material3D.Specular.R != 0 || material3D.Specular.G != 0 || material3D.Specular.B != 0)
                    {
                        device.RenderState.SpecularEnable = true;
                    }
                    else
                    {
                        device.RenderState.SpecularEnable = false;
                    }
                    material.SpecularColor = material3D2.SpecularColor;
                    material.SpecularSharpness = material3D2.SpecularSharpness;
                    // The overlay material is sent directly here, without going through
                    // GetUsedMaterial.
                    device.Material = material;
                    device.SetTexture(0, texture);
                    for (int pal = 0; pal < mesh.NumberPaletteEntries; pal++)
                    {
                        int matrixIndex = bones[attrId].BoneId[pal];
                        if (matrixIndex != -1)
                        {
                            Matrix deviceMatrix;
                            if (mesh.explosionSize != 0)
                            {
                                deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                    * Matrix.Invert(Matrix) * mesh.explodeMatrices[attrId]) * Matrix;
                            }
                            else
                            {
                                deviceMatrix = offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix;
                            }
                            device.Transform.SetWorldMatrixByIndex(pal, deviceMatrix);
                        }
                    }
                    try
                    {
                        mesh.MeshData.Mesh.DrawSubset(attrId);
                    }
                    catch
                    {


                    }
                }

                // The reset is kept inside the if for the same reason as in the static overlay
                // pass: no state changes when no overlay applies.
                device.RenderState.SpecularEnable = false;
                device.RenderState.AlphaBlendEnable = false;
                device.RenderState.VertexBlend = VertexBlend.Disable;
                device.RenderState.IndexedVertexBlendEnable = false;
            }
        }

        /// <summary>
        /// Draws one mesh container as a flat, untextured, alpha-blended shape, using one of two
        /// fixed materials picked by isSelectedForAnimationDesign. A container with valid skin info
        /// goes to the indexed or non-indexed transparent skinning method according to
        /// usingIndexedSkining. When isInModifying is set and the mesh is not in skinning mode, it
        /// is drawn as a static mesh instead.
        /// </summary>
        private void DrawMeshContainerInTransparent(MeshContainerDerived mesh, FrameDerived frame)
        {
            // A container with no mesh is skipped before any state changes.
            if (mesh.MeshData.Mesh == null)
            {
                return;
            }
            if (mesh.SkinInformation != null && mesh.IsSkinInfoValid)
            {
                // Skinned drawing is skipped only while modifying a mesh that is not in skinning
                // mode; such a mesh falls through to the static path below.
                if (!isInModifying || mesh.isMeshInSkiningMode)
                {
                    if (LanlaNor.Character.usingIndexedSkining)
                    {
                        DrawIndexedSkinInTransparent(mesh);
                    }
                    else
                    {
                        DrawNonIndexedSkinInTransparent(mesh);
                    }
                    return;
                }

            }
            
            // isMeshMoveDisabled takes precedence over an explosion: the frame's swing pivot
            // matrix is used and the explode offset is ignored.
            if (isMeshMoveDisabled)
            {
                device.Transform.World = frame.swingPivotMat.matrix;
            }
            else if (mesh.explosionSize != 0)
            {
                device.Transform.World = frame.CombinedTransformationMatrix
                    * Matrix.Invert(Matrix) * mesh.explodeMatrice * Matrix;
            }
            else
            {
                device.Transform.World = frame.CombinedTransformationMatrix;
            }


            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

            // The texture is cleared so only the chosen transparent material's color and alpha
            // show.
            device.SetTexture(0, null);

            if(isSelectedForAnimationDesign) {
                device.Material = transParentMaterialSelected;
            }
            else
            {
                device.Material = transparentMaterialUnselected;
            }

            ExtendedMaterial[] materials = mesh.GetMaterials();
            // One DrawSubset per material slot covers every attribute of the unskinned mesh.
            for (int attrId = 0; attrId < materials.Length; attrId++)
            {
                try
                {
                    mesh.MeshData.Mesh.DrawSubset(attrId);
                }
                catch
                {
                }
            }

            // Only alpha blending was turned on in this path, so only that is reset.
            device.RenderState.AlphaBlendEnable = false;
        }

        /// <summary>
        /// Performs the transparent pass with indexed skinning: material, texture and blending are
        /// set once for all subsets, and the loop only reloads the bone palette before each
        /// DrawSubset.
        /// </summary>
        private void DrawIndexedSkinInTransparent(MeshContainerDerived mesh)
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

            BoneCombination[] bones = mesh.GetBones();
            Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
            FrameDerived[] frames = mesh.GetFrames();


            device.SetTexture(0, null);

            if (isSelectedForAnimationDesign)
            {
                device.Material = transParentMaterialSelected;
            }
            else
            {
                device.Material = transparentMaterialUnselected;
            }

            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            

            // All NumberAttributes subsets are drawn whatever their own material alpha, because
            // the fixed transparent material supplies the alpha.
            for (int attrId = 0; attrId < mesh.NumberAttributes; attrId++)
            {
                for (int pal = 0; pal < mesh.NumberPaletteEntries; pal++)
                {
                    // The palette is loaded in the same way as in the opaque pass, so the
                    // transparent shape follows the same pose.
                    int matrixIndex = bones[attrId].BoneId[pal];
                    if (matrixIndex != -1)
                    {
                        Matrix deviceMatrix;
                        if (mesh.explosionSize != 0)
                        {
                            deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                           * Matrix.Invert(Matrix) * mesh.explodeMatrices[attrId]) * Matrix;
                        }
                        else
                        {
                            deviceMatrix = offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix;
                        }
                        device.Transform.SetWorldMatrixByIndex(pal, deviceMatrix);
                    }
                }
                try
                {
                    mesh.MeshData.Mesh.DrawSubset(attrId);
                }
                catch
                {
                }
            }

            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.VertexBlend = VertexBlend.Disable;
            device.RenderState.IndexedVertexBlendEnable = false;
        }

        /// <summary>
        /// Performs the non-indexed transparent pass: the fixed material and blending are the same,
        /// and each combination's blend slots are loaded as in DrawNonIndexedSkinInNormal.
        /// </summary>
        private void DrawNonIndexedSkinInTransparent(MeshContainerDerived mesh)
        {
            BoneCombination[] bones = mesh.GetBones();
            Matrix[] offsetMatrices = mesh.GetOffsetMatrices();
            FrameDerived[] frames = mesh.GetFrames();

            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

            device.SetTexture(0, null);

            if (isSelectedForAnimationDesign)
            {
                device.Material = transParentMaterialSelected;
            }
            else
            {
                device.Material = transparentMaterialUnselected;
            }
            // Every combination is drawn, with no alpha test and no attribute tracking, because
            // material and texture don't change inside this loop.
            for (int i = 0; i < bones.Length; i++)
            {


                // The shadow pass again draws with the identity world matrix and no blending
                // instead of loading bone matrices.
                if (!isRenderingShadow)
                {
                    int influence = 0;
                    for (int j = 0; j < mesh.NumberInfluences; j++)
                    {
                        if (bones[i].BoneId[j] != -1)
                        {
                            influence = j;
                        }
                    }

                    // The device must support influence + 1 blend matrices; otherwise this
                    // combination keeps the matrices and VertexBlend left by the previous one.
                    if (device.DeviceCaps.MaxVertexBlendMatrices >= influence + 1)
                    {
                        for (int j = 0; j < mesh.NumberInfluences; j++)
                        {
                            int matrixIndex = bones[i].BoneId[j];
                            if (matrixIndex != -1)
                            {

                                Matrix deviceMatrix;
                                if (mesh.explosionSize != 0)
                                {
                                    deviceMatrix = (offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix
                                        * Matrix.Invert(Matrix) * mesh.explodeMatrices[i]) * Matrix;
                                }
                                else
                                {

                                    deviceMatrix = offsetMatrices[matrixIndex] * frames[matrixIndex].CombinedTransformationMatrix;
                                }

                                device.Transform.SetWorldMatrixByIndex(j, deviceMatrix);
                            }
                        }
                        // The highest used slot becomes the explicit weight count; for example, 2
                        // gives TwoWeights, blending three matrices.
                        device.RenderState.VertexBlend = (VertexBlend)influence;
                    }
                }
                else
                {
                    device.Transform.World = Matrix.Identity;
                    device.RenderState.VertexBlend = VertexBlend.Disable;
                }





                try
                {
                    mesh.MeshData.Mesh.DrawSubset(i);
                }
                catch
                {

                }
                // Specular is cleared after each subset, so it is off when this method returns
                // whatever earlier draws had set.
                device.RenderState.SpecularEnable = false;
            }
            device.RenderState.AlphaBlendEnable = false;
            device.RenderState.VertexBlend = VertexBlend.Disable;
        }
    }//end of class
}//end of namespace
