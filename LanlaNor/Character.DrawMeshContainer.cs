/*
 * Draws a Character's mesh containers through Direct3D, choosing between skinned subset drawing,
 * static subset drawing, and drawing straight from the container's own vertex and index arrays.
 * DrawMeshContainer reads the modifying, transparent, wireframe and gray flags to decide which
 * drawing routines run in the opaque pass and which in the transparent pass. The raw-data path
 * classifies each face of a material's attribute range as front or back and packs the kept faces
 * into the container's front and back index buffers. It then hands those buffers to
 * RenderInRetopoModeWithEffect, which draws them either directly or through each pass of a shared
 * glow effect. The routines change device render states such as specular, alpha blending and
 * lighting, and turn them off or restore them before returning, so later draws start from a known
 * state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Character
	/// </summary>
	public partial class Character : LanlaNor.BasicVisibleObject
	{
        /// <summary>
        /// Draws one container from its CPU-side vertex arrays with an identity world matrix, so
        /// the arrays are drawn with their stored coordinates. Each material is drawn in only one
        /// of two calls: drawMaterialWithTransparent false draws the opaque materials and true
        /// draws the alpha ones. With forEdgeRendering set, that split is skipped, every material
        /// is drawn in edgeColor with lighting off, and the effect path is always used.
        /// </summary>
        public void DrawMeshContainerInRawData(Device deviceIn, MeshContainerDerived mesh, FrameDerived frame, bool drawMaterialWithTransparent, float effectAmount, bool forEdgeRendering, Color edgeColor)
        {
            // The materials, texture bundles and texture alpha states are parallel arrays indexed
            // by material number, and that number is also the AttribId matched in the attribute
            // table below.
            Microsoft.DirectX.Direct3D.ExtendedMaterial[] materials = mesh.GetMaterials();
            DeviceTextureBundle[] textureBundles = mesh.GetTextureBundles();
            bool[] textureAlphaStates = mesh.GetTextureAlphaStates();
            deviceIn.Transform.World = Microsoft.DirectX.Matrix.Identity;
            // The current lighting state is saved so it can be restored at the end, under the same
            // condition that turns it off here.
            bool lighting = deviceIn.RenderState.Lighting;
            if (Character.lightingOff || forEdgeRendering)
            {
                deviceIn.RenderState.Lighting = false;
            }
            // Blending is set up once for the whole transparent call, not per material, and is
            // never enabled for edge rendering.
            if (!forEdgeRendering)
            {
                if (drawMaterialWithTransparent)
                {
                    deviceIn.RenderState.AlphaBlendEnable = true;
                    deviceIn.RenderState.SourceBlend = Microsoft.DirectX.Direct3D.Blend.SourceAlpha;
                    deviceIn.RenderState.DestinationBlend = Microsoft.DirectX.Direct3D.Blend.InvSourceAlpha;
                }
            }
            for (int i = 0; i < materials.Length; i++)
            {
                Microsoft.DirectX.Direct3D.ExtendedMaterial extendedMaterial = materials[i];
                Microsoft.DirectX.Direct3D.Material material3D = extendedMaterial.Material3D;
                // The alpha test below reads the diffuse alpha of this returned material, while
                // the specular test further down reads the material stored in the mesh.
                Microsoft.DirectX.Direct3D.Material usedMaterial = this.GetUsedMaterial(material3D);
                if (forEdgeRendering)
                {
                    usedMaterial.Diffuse = edgeColor;
                }
                deviceIn.Material = usedMaterial;
                if (!forEdgeRendering)
                {
                    // A material counts as alpha when its diffuse alpha is below 255, or, outside
                    // transparent and gray modes, when its texture is flagged as having alpha. For
                    // example, diffuse alpha 255 with a texture whose alpha state is true gives
                    // alpha true, so the material is drawn only in the transparent call.
                    bool alpha = usedMaterial.Diffuse.A < 255;
                    if (!this.drawInTransparent && !this.RenderingInGrayMaterial && textureBundles[i] != null)
                    {
                        alpha = (!alpha ? textureAlphaStates[i] : true);
                    }
                    // This skips alpha materials in the opaque call and opaque materials in the
                    // transparent call.
                    if ((!drawMaterialWithTransparent && alpha) || (drawMaterialWithTransparent && !alpha))
                    {
                        continue;
                    }
                    // In transparent or gray mode the specular state is left as it was set
                    // earlier, since these materials' specular values are ignored there.
                    if (!this.drawInTransparent && !this.RenderingInGrayMaterial)
                    {
                        if (material3D.Specular.R != 0 || material3D.Specular.G != 0 || material3D.Specular.B != 0)
                        {
                            deviceIn.RenderState.SpecularEnable = true;
                        }
                        else
                        {
                            deviceIn.RenderState.SpecularEnable = false;
                        }
                    }
                    // Vertex-colored data is always drawn without a texture, and the texture is
                    // also cleared when textures are hidden or a transparent or gray mode is
                    // active.
                    if (mesh.vertsPositionNormalColored == null)
                    {
                        if (this.showTexture && !this.drawInTransparent && !this.RenderingInGrayMaterial)
                        {
                            Microsoft.DirectX.Direct3D.Texture texture = null;
                            DeviceTextureBundle materialTextureBundle = textureBundles[i];
                            if (materialTextureBundle != null)
                            {
                                // A bundle holds parallel lists of devices and textures; the
                                // texture used is the one at the index where deviceIn appears. If
                                // the device is not listed, texture stays null and the material is
                                // drawn untextured.
                                int deviceIndex = 0;
                                while (deviceIndex < materialTextureBundle.devices.Count)
                                {
                                    if ((Device)materialTextureBundle.devices[deviceIndex] != deviceIn)
                                    {
                                        deviceIndex++;
                                    }
                                    else
                                    {
                                        texture = (Microsoft.DirectX.Direct3D.Texture)materialTextureBundle.textures[deviceIndex];
                                        break;
                                    }
                                }
                            }
                            deviceIn.SetTexture(0, texture);
                        }
                        else
                        {
                            deviceIn.SetTexture(0, null);
                        }
                    }
                    else
                    {
                        deviceIn.SetTexture(0, null);
                    }
                }
                // Only ranges whose AttribId equals the material index are used, and both exits of
                // this body break out of the loop, so at most the first matching range is drawn
                // for each material.
                foreach (Microsoft.DirectX.Direct3D.AttributeRange attributeRange in mesh.attrTable)
                {
                    if (attributeRange.AttribId != i)
                    {
                        continue;
                    }
                    // The two counters record how many faces of this range face the viewer and how
                    // many face away, which decides whether the front and back draws happen at
                    // all.
                    int frontFaceNum = 0;
                    int backFaceNum = 0;
                    int faceIndex = attributeRange.FaceStart;
                    while (faceIndex < attributeRange.FaceStart + attributeRange.FaceCount)
                    {
                        Microsoft.DirectX.Vector3 faceNormal = new Microsoft.DirectX.Vector3();
                        Microsoft.DirectX.Vector3 eyeToFace = new Microsoft.DirectX.Vector3();
                        Microsoft.DirectX.Vector3 viewDirection = new Microsoft.DirectX.Vector3();
                        // Faces count as front faces unless back-face rendering is on and no
                        // texture-baking mesh is set, so with the test off the whole range is
                        // drawn as front.
                        bool isBackFace = false;
                        if (this.IsRenderingBackFaceInBlack && this.textureBakingMesh == null)
                        {
                            // Each face takes three consecutive entries starting at faceIndex * 3;
                            // the 16-bit array is used when present and the 32-bit array
                            // otherwise.
                            if (mesh.faceIndicesShort != null)
                            {
                                // The normal is cross(v1 - v0, v2 - v0). In perspective view a
                                // face is back-facing when the vector from the eye to its first
                                // vertex has a positive dot with the normal. For example, eye at
                                // the origin, v0 at (0,0,5) and normal (0,0,1) give dot 5, so
                                // back; normal (0,0,-1) gives -5, so front.
                                faceNormal = Microsoft.DirectX.Vector3.Cross(Microsoft.DirectX.Vector3.Subtract(mesh.vertWDPoses[mesh.faceIndicesShort[faceIndex * 3 + 1]], mesh.vertWDPoses[mesh.faceIndicesShort[faceIndex * 3]]), Microsoft.DirectX.Vector3.Subtract(mesh.vertWDPoses[mesh.faceIndicesShort[faceIndex * 3 + 2]], mesh.vertWDPoses[mesh.faceIndicesShort[faceIndex * 3]]));
                                if (!this.graphicWindow.orthographicView)
                                {
                                    eyeToFace = Microsoft.DirectX.Vector3.Subtract(mesh.vertWDPoses[mesh.faceIndicesShort[faceIndex * 3]], this.graphicWindow.vEyePt);
                                    isBackFace = Microsoft.DirectX.Vector3.Dot(eyeToFace, faceNormal) > 0f;
                                }
                                else
                                {
                                    // In orthographic view every face is tested against the same
                                    // look-at-minus-eye direction rather than a per-face eye
                                    // vector.
                                    viewDirection = Microsoft.DirectX.Vector3.Subtract(this.graphicWindow.vEyeLookAtPt, this.graphicWindow.vEyePt);
                                    isBackFace = Microsoft.DirectX.Vector3.Dot(viewDirection, faceNormal) > 0f;
                                }
                            }
                            else
                            {
                                faceNormal = Microsoft.DirectX.Vector3.Cross(Microsoft.DirectX.Vector3.Subtract(mesh.vertWDPoses[mesh.faceIndicesInt[faceIndex * 3 + 1]], mesh.vertWDPoses[mesh.faceIndicesInt[faceIndex * 3]]), Microsoft.DirectX.Vector3.Subtract(mesh.vertWDPoses[mesh.faceIndicesInt[faceIndex * 3 + 2]], mesh.vertWDPoses[mesh.faceIndicesInt[faceIndex * 3]]));
                                if (!this.graphicWindow.orthographicView)
                                {
                                    eyeToFace = Microsoft.DirectX.Vector3.Subtract(mesh.vertWDPoses[mesh.faceIndicesInt[faceIndex * 3]], this.graphicWindow.vEyePt);
                                    isBackFace = Microsoft.DirectX.Vector3.Dot(eyeToFace, faceNormal) > 0f;
                                }
                                else
                                {
                                    viewDirection = Microsoft.DirectX.Vector3.Subtract(this.graphicWindow.vEyeLookAtPt, this.graphicWindow.vEyePt);
                                    isBackFace = Microsoft.DirectX.Vector3.Dot(viewDirection, faceNormal) > 0f;
                                }
                            }
                        }
                        if (!isBackFace)
                        {
                            // The result is stored per face, by its index in the whole mesh, for
                            // the two packing loops that follow.
                            mesh.backFaceStates[faceIndex] = false;
                            frontFaceNum++;
                        }
                        else
                        {
                            mesh.backFaceStates[faceIndex] = true;
                            backFaceNum++;
                        }
                        faceIndex++;
                    }
                    // Front faces are packed into the start of the front index buffer, and
                    // frontIndexCount counts triangles, not indices. A non-null faceDrawStates
                    // also drops faces flagged false, so frontIndexCount can be smaller than
                    // frontFaceNum, even zero. Example: FaceStart 10 and FaceCount 4 with face 11
                    // back gives faces 10, 12 and 13 in slots 0 to 2 and a count of 3.
                    if (frontFaceNum > 0)
                    {
                        int frontIndexCount = 0;
                        for (int j = attributeRange.FaceStart; j < attributeRange.FaceStart + attributeRange.FaceCount; j++)
                        {
                            if (!mesh.backFaceStates[j])
                            {
                                if (this.faceDrawStates == null || this.faceDrawStates[j])
                                {
                                    // The front buffer type follows frontFaceIndicesShort: a null
                                    // short buffer means the 32-bit source and destination are
                                    // used.
                                    if (mesh.frontFaceIndicesShort == null)
                                    {
                                        mesh.frontFaceIndicesInt[frontIndexCount * 3] = mesh.faceIndicesInt[j * 3];
                                        mesh.frontFaceIndicesInt[frontIndexCount * 3 + 1] = mesh.faceIndicesInt[j * 3 + 1];
                                        mesh.frontFaceIndicesInt[frontIndexCount * 3 + 2] = mesh.faceIndicesInt[j * 3 + 2];
                                    }
                                    else
                                    {
                                        mesh.frontFaceIndicesShort[frontIndexCount * 3] = mesh.faceIndicesShort[j * 3];
                                        mesh.frontFaceIndicesShort[frontIndexCount * 3 + 1] = mesh.faceIndicesShort[j * 3 + 1];
                                        mesh.frontFaceIndicesShort[frontIndexCount * 3 + 2] = mesh.faceIndicesShort[j * 3 + 2];
                                    }
                                    frontIndexCount++;
                                }
                            }
                        }
                        // The vertex format comes from the first non-null array in this order:
                        // position-normal-textured, position-normal, position-normal-colored,
                        // position-normal-colored-textured. If all four are null, nothing is drawn
                        // for these front faces.
                        if (mesh.vertsPositionNormalTextured == null)
                        {
                            if (mesh.vertsPositionNormal == null)
                            {
                                if (mesh.vertsPositionNormalColored == null)
                                {
                                    if (mesh.vertsPositionNormalColoredTextured != null)
                                    {
                                        deviceIn.VertexFormat = Character.PositionNormalColoredTextured.Format;
                                        bool textured = true;
                                        if (mesh.frontFaceIndicesShort != null)
                                        {
                                            // The effect path is taken when RenderInRetopoMode or
                                            // forEdgeRendering is set. The vertex count passed is
                                            // the full length of the vertex array, and the
                                            // primitive count is the number of packed front
                                            // triangles.
                                            this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalColoredTextured.Length, frontIndexCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormalColoredTextured);
                                        }
                                        else
                                        {
                                            // 32-bit indices set the window's
                                            // numberVerticesOverMaxShort flag. Apart from the
                                            // softwareDeviceFailedToCreate case, they are drawn
                                            // only on the reference device or when the caps allow
                                            // more than 65535 for both the maximum vertex index
                                            // and the primitive count; otherwise these faces are
                                            // not drawn.
                                            this.graphicWindow.numberVerticesOverMaxShort = true;
                                            if (this.graphicWindow.softwareDeviceFailedToCreate)
                                            {
                                                this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalColoredTextured.Length, frontIndexCount, mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormalColoredTextured);
                                            }
                                            else if (this.graphicWindow.referenceDevice || this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535)
                                            {
                                                this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalColoredTextured.Length, frontIndexCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormalColoredTextured);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // This format and the untextured flag match the
                                    // position-normal-colored array passed below.
                                    deviceIn.VertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Diffuse;
                                    bool textured = false;
                                    if (mesh.frontFaceIndicesShort != null)
                                    {
                                        this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalColored.Length, frontIndexCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormalColored);
                                    }
                                    else
                                    {
                                        this.graphicWindow.numberVerticesOverMaxShort = true;
                                        if (this.graphicWindow.softwareDeviceFailedToCreate)
                                        {
                                            this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalColored.Length, frontIndexCount, mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormalColored);
                                        }
                                        else if (this.graphicWindow.referenceDevice || this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535)
                                        {
                                            this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalColored.Length, frontIndexCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormalColored);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Position-normal data carries no texture coordinates, so the
                                // effect uses its untextured technique.
                                deviceIn.VertexFormat = VertexFormats.Position | VertexFormats.Normal;
                                bool textured = false;
                                if (mesh.frontFaceIndicesShort != null)
                                {
                                    this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormal.Length, frontIndexCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormal);
                                }
                                else
                                {
                                    this.graphicWindow.numberVerticesOverMaxShort = true;
                                    if (this.graphicWindow.softwareDeviceFailedToCreate)
                                    {
                                        this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormal.Length, frontIndexCount, mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormal);
                                    }
                                    else if (this.graphicWindow.referenceDevice || this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535)
                                    {
                                        this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormal.Length, frontIndexCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormal);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This format has one texture coordinate set, so the textured
                            // technique is chosen when the effect path is taken.
                            deviceIn.VertexFormat = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1;
                            bool textured = true;
                            if (mesh.frontFaceIndicesShort != null)
                            {
                                this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalTextured.Length, frontIndexCount, mesh.frontFaceIndicesShort, true, mesh.vertsToRenderPositionNormalTextured);
                            }
                            else
                            {
                                this.graphicWindow.numberVerticesOverMaxShort = true;
                                if (this.graphicWindow.softwareDeviceFailedToCreate)
                                {
                                    this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalTextured.Length, frontIndexCount, mesh.frontFaceIndicesInt, true, mesh.vertsToRenderPositionNormalTextured);
                                }
                                else if (this.graphicWindow.referenceDevice || this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535)
                                {
                                    this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), textured, effectAmount, deviceIn, usedMaterial, mesh.vertsPositionNormalTextured.Length, frontIndexCount, mesh.frontFaceIndicesInt, false, mesh.vertsToRenderPositionNormalTextured);
                                }
                            }
                        }
                    }
                    // Back faces are not drawn when there are none or during texture baking, and
                    // the break also ends the attribute-range scan for this material.
                    if (backFaceNum <= 0 || this.textureBakingMesh != null)
                    {
                        break;
                    }
                    // Back faces are packed the same way as front faces but without the
                    // faceDrawStates filter, so every back face of the range is kept.
                    int backIndexCount = 0;
                    for (int k = attributeRange.FaceStart; k < attributeRange.FaceStart + attributeRange.FaceCount; k++)
                    {
                        if (mesh.backFaceStates[k])
                        {
                            if (mesh.backFaceIndicesShort == null)
                            {
                                mesh.backFaceIndicesInt[backIndexCount * 3] = mesh.faceIndicesInt[k * 3];
                                mesh.backFaceIndicesInt[backIndexCount * 3 + 1] = mesh.faceIndicesInt[k * 3 + 1];
                                mesh.backFaceIndicesInt[backIndexCount * 3 + 2] = mesh.faceIndicesInt[k * 3 + 2];
                            }
                            else
                            {
                                mesh.backFaceIndicesShort[backIndexCount * 3] = mesh.faceIndicesShort[k * 3];
                                mesh.backFaceIndicesShort[backIndexCount * 3 + 1] = mesh.faceIndicesShort[k * 3 + 1];
                                mesh.backFaceIndicesShort[backIndexCount * 3 + 2] = mesh.faceIndicesShort[k * 3 + 2];
                            }
                            backIndexCount++;
                        }
                    }
                    // Back faces use position and diffuse vertices from vertsToRenderBackFace, the
                    // shared back-face material, no texture and black ambient. The effect path
                    // still receives usedMaterial, so there its Diffuse comes from the mesh
                    // material, and its AmbientColor is zero because the ambient is black.
                    deviceIn.VertexFormat = VertexFormats.Position | VertexFormats.Diffuse;
                    bool backFaceTextured = false;
                    deviceIn.Material = Character.backFacingFaceMaterial;
                    deviceIn.SetTexture(0, null);
                    Color ambient = deviceIn.RenderState.Ambient;
                    deviceIn.RenderState.Ambient = Color.Black;
                    if (mesh.frontFaceIndicesShort != null)
                    {
                        this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), backFaceTextured, effectAmount, deviceIn, usedMaterial, mesh.vertsToRenderBackFace.Length, backIndexCount, mesh.backFaceIndicesShort, true, mesh.vertsToRenderBackFace);
                    }
                    else
                    {
                        this.graphicWindow.numberVerticesOverMaxShort = true;
                        if (this.graphicWindow.softwareDeviceFailedToCreate)
                        {
                            this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), backFaceTextured, effectAmount, deviceIn, usedMaterial, mesh.vertsToRenderBackFace.Length, backIndexCount, mesh.backFaceIndicesInt, true, mesh.vertsToRenderBackFace);
                        }
                        else if (this.graphicWindow.referenceDevice || this.graphicWindow.Caps.MaxVertexIndex > 65535 && this.graphicWindow.Caps.MaxPrimitiveCount > 65535)
                        {
                            this.RenderInRetopoModeWithEffect((this.RenderInRetopoMode ? true : forEdgeRendering), backFaceTextured, effectAmount, deviceIn, usedMaterial, mesh.vertsToRenderBackFace.Length, backIndexCount, mesh.backFaceIndicesInt, false, mesh.vertsToRenderBackFace);
                        }
                    }
                    // The ambient color saved before the back-face draw is put back here, so later
                    // materials are lit with the original ambient.
                    deviceIn.RenderState.Ambient = ambient;
                    break;
                }
            }
            // These states are reset unconditionally, while lighting is restored only under the
            // same condition that switched it off.
            deviceIn.RenderState.SpecularEnable = false;
            deviceIn.RenderState.AlphaBlendEnable = false;
            deviceIn.RenderState.VertexBlend = Microsoft.DirectX.Direct3D.VertexBlend.Disable;
            deviceIn.RenderState.IndexedVertexBlendEnable = false;
            if (Character.lightingOff || forEdgeRendering)
            {
                deviceIn.RenderState.Lighting = lighting;
            }
        }

        /// <summary>
        /// Draws an indexed triangle list from user memory, either directly or through every pass
        /// of the glow effect. The effect and its "t" and "tUV" technique handles are fetched per
        /// device on each call. If any of the three is null, the geometry is drawn directly
        /// instead.
        /// </summary>
        private void RenderInRetopoModeWithEffect(bool useEffect, bool textured, float effectAmount, Device deviceIn, Microsoft.DirectX.Direct3D.Material mtrl, int numVertexIndices, int primitiveCount, object indexData, bool sixteenBitIndices, object vertexStreamZeroData)
        {
            // The cached effect fields are cleared first, so when useEffect is false no effect
            // from an earlier call stays attached.
            this.staticModelGlowEffect = null;
            this.staticModelGlowEffectHandle = null;
            this.staticModelGlowUVEffectHandle = null;
            if (useEffect)
            {
                this.staticModelGlowEffect = Character.staticModelGlowEffectContainer.GetEffect(deviceIn);
                this.staticModelGlowEffectHandle = Character.staticModelGlowEffectContainer.GetEffectHandle("t", deviceIn);
                this.staticModelGlowUVEffectHandle = Character.staticModelGlowEffectContainer.GetEffectHandle("tUV", deviceIn);
            }
            if (!useEffect)
            {
                deviceIn.DrawIndexedUserPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.TriangleList, 0, numVertexIndices, primitiveCount, indexData, sixteenBitIndices, vertexStreamZeroData);
                return;
            }
            else
            {
                if (this.staticModelGlowEffect != null && this.staticModelGlowEffectHandle != null && this.staticModelGlowUVEffectHandle != null)
                {
                    // The world matrix is identity because the vertex arrays are already in the
                    // space the raw-data drawing uses, matching the identity device world set by
                    // the caller.
                    Matrix identity = Matrix.Identity;
                    bool parametersSet = true;
                    try
                    {
                        this.staticModelGlowEffect.SetValue("World", identity);
                        this.staticModelGlowEffect.SetValue("ViewProj", this.graphicWindow.matView * this.graphicWindow.matProj);
                        this.staticModelGlowEffect.SetValue("OrthographicView", this.graphicWindow.orthographicView);
                        this.staticModelGlowEffect.SetValue("NearPlane", this.graphicWindow.nearViewPlanePos);
                        this.staticModelGlowEffect.SetValue("FarPlane", this.graphicWindow.farViewPlanePos);
                        // Amount is effectAmount divided by 65535, so 0 to 65535 maps to 0 to 1.
                        // For example, 32767.5 gives 0.5.
                        int amountRange = 65535;
                        this.staticModelGlowEffect.SetValue("Amount", effectAmount * (1f / (float)amountRange));
                        // Lights 0 to 2 are read whether or not they are enabled. Each direction
                        // is normalized and negated so it points toward the light, with w set to 0
                        // for a direction.
                        Vector3 lightDirection0 = deviceIn.Lights[0].Direction;
                        lightDirection0.Normalize();
                        Vector3 lightDirection1 = deviceIn.Lights[1].Direction;
                        lightDirection1.Normalize();
                        Vector3 lightDirection2 = deviceIn.Lights[2].Direction;
                        lightDirection2.Normalize();
                        this.staticModelGlowEffect.SetValue("LightDir0", new Vector4(-lightDirection0.X, -lightDirection0.Y, -lightDirection0.Z, 0f));
                        this.staticModelGlowEffect.SetValue("LightDir1", new Vector4(-lightDirection1.X, -lightDirection1.Y, -lightDirection1.Z, 0f));
                        this.staticModelGlowEffect.SetValue("LightDir2", new Vector4(-lightDirection2.X, -lightDirection2.Y, -lightDirection2.Z, 0f));
                        Color ambient = deviceIn.RenderState.Ambient;
                        // Device ambient bytes are scaled to 0 to 1 and multiplied per channel by
                        // the material ambient. For example, an ambient of 128 and a material
                        // ambient red of 1.0 give about 0.502. The alpha is taken from the diffuse
                        // color.
                        Microsoft.DirectX.Direct3D.ColorValue ambientValue = new Microsoft.DirectX.Direct3D.ColorValue((float)ambient.R / 255f, (float)ambient.G / 255f, (float)ambient.B / 255f);
                        this.staticModelGlowEffect.SetValue("Diffuse", new Vector4(mtrl.DiffuseColor.Red, mtrl.DiffuseColor.Green, mtrl.DiffuseColor.Blue, mtrl.DiffuseColor.Alpha));
                        this.staticModelGlowEffect.SetValue("AmbientColor", new Vector4(mtrl.AmbientColor.Red * ambientValue.Red, mtrl.AmbientColor.Green * ambientValue.Green, mtrl.AmbientColor.Blue * ambientValue.Blue, mtrl.DiffuseColor.Alpha));
                        this.staticModelGlowEffect.SetValue("LightColor0", new Vector4(deviceIn.Lights[0].DiffuseColor.Red, deviceIn.Lights[0].DiffuseColor.Green, deviceIn.Lights[0].DiffuseColor.Blue, 1f));
                        this.staticModelGlowEffect.SetValue("LightColor1", new Vector4(deviceIn.Lights[1].DiffuseColor.Red, deviceIn.Lights[1].DiffuseColor.Green, deviceIn.Lights[1].DiffuseColor.Blue, 1f));
                        this.staticModelGlowEffect.SetValue("LightColor2", new Vector4(deviceIn.Lights[2].DiffuseColor.Red, deviceIn.Lights[2].DiffuseColor.Green, deviceIn.Lights[2].DiffuseColor.Blue, 1f));
                    }
                    catch
                    {
                        // If any parameter fails to set, the effect is rebuilt for this device and
                        // nothing is drawn in this call; the next call fetches the rebuilt effect.
                        this.staticModelGlowEffect = null;
                        Character.staticModelGlowEffectContainer.BuildEffect(deviceIn);
                        parametersSet = false;
                    }
                    if (parametersSet)
                    {
                        // Untextured vertices use the "t" technique and textured ones use "tUV".
                        if (!textured)
                        {
                            this.staticModelGlowEffect.Technique = this.staticModelGlowEffectHandle;
                        }
                        else
                        {
                            this.staticModelGlowEffect.Technique = this.staticModelGlowUVEffectHandle;
                        }
                        // Begin returns the number of passes, and the same geometry is drawn once
                        // in each pass. A failed draw is ignored so the remaining passes and End
                        // still run.
                        int passCount = this.staticModelGlowEffect.Begin(FX.None);
                        for (int i = 0; i < passCount; i++)
                        {
                            this.staticModelGlowEffect.Pass(i);
                            try
                            {
                                deviceIn.DrawIndexedUserPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.TriangleList, 0, numVertexIndices, primitiveCount, indexData, sixteenBitIndices, vertexStreamZeroData);
                            }
                            catch
                            {
                            }
                        }
                        this.staticModelGlowEffect.End();
                    }
                    // The field is cleared so the effect is not kept on the instance between
                    // calls.
                    this.staticModelGlowEffect = null;
                    return;
                }
                else
                {
                    deviceIn.DrawIndexedUserPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.TriangleList, 0, numVertexIndices, primitiveCount, indexData, sixteenBitIndices, vertexStreamZeroData);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs once per pass with drawMaterialWithTransparent false or true, and decides which
        /// drawing routines apply in that pass.
        /// </summary>
        private void DrawMeshContainer(MeshContainerDerived mesh, FrameDerived frame, bool drawMaterialWithTransparent)
        {
            // The value is true only while modifying without bone modifying, and it switches to a
            // second set of rules below.
            bool modifyingWithoutBones = (!this.isInModifying ? false : !this.isInBoneModifying);
            if (!modifyingWithoutBones)
            {
                if (!this.drawInTransparent)
                {
                    this.DrawMeshContainerInNormal(mesh, frame, drawMaterialWithTransparent);
                }
            }
            else
            {
                // While modifying without bones, normal drawing runs unless both transparent and
                // wireframe are set; otherwise it runs only when not drawing transparent.
                if (!this.drawInTransparent || !this.drawInWireFrame)
                {
                    this.DrawMeshContainerInNormal(mesh, frame, drawMaterialWithTransparent);
                }
            }
            if (!modifyingWithoutBones)
            {
                // The transparent-mode drawing runs only in the transparent pass, outside
                // modifying without bones, and only when neither wireframe nor gray is set.
                if (this.drawInTransparent && !this.drawInWireFrame && !this.drawInGray && drawMaterialWithTransparent)
                {
                    this.DrawMeshContainerInTransparent(mesh, frame);
                }
            }
            // Wireframe glow runs only in the opaque pass: normally it needs both wireframe and
            // transparent, and while modifying without bones it needs only transparent. For
            // example, modifying without bones with transparent set and wireframe off draws
            // normally in both passes and adds the glow in the opaque pass.
            if (!drawMaterialWithTransparent)
            {
                if (!modifyingWithoutBones)
                {
                    if (this.drawInWireFrame && this.drawInTransparent)
                    {
                        this.DrawMeshContainerInWireFrameGlow(mesh, frame);
                        return;
                    }
                    else
                    {
                        return;
                    }
                }
                else if (!this.drawInTransparent)
                {
                    return;
                }
                else
                {
                    this.DrawMeshContainerInWireFrameGlow(mesh, frame);
                    return;
                }
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Draws a container with the skinning routines, or by drawing its mesh subsets with the
        /// current world transform. Containers with no Direct3D mesh are skipped.
        /// </summary>
        private void DrawMeshContainerInNormal(MeshContainerDerived mesh, FrameDerived frame, bool drawMaterialWithTransparent)
        {
            if (mesh.MeshData.Mesh == null)
            {
                return;
            }
            // Valid skin info is used unless modifying is active and the mesh is not in skinning
            // mode; in that case the mesh is drawn as static geometry.
            if (mesh.SkinInformation != null && mesh.IsSkinInfoValid && (!this.isInModifying || mesh.isMeshInSkiningMode))
            {
                if (!Character.usingIndexedSkining)
                {
                    this.DrawNonIndexedSkinInNormal(mesh, drawMaterialWithTransparent);
                }
                else
                {
                    this.DrawIndexedSkinInNormal(mesh, drawMaterialWithTransparent);
                    // Indexed skinning adds a second pass only in the transparent call.
                    if (drawMaterialWithTransparent)
                    {
                        this.DrawIndexedSkinInNormalSecondPass(mesh);
                    }
                }
            }
            else
            {
                if (!this.isMeshMoveDisabled)
                {
                    // With an explosion the combined frame transform is followed by the inverse of
                    // the character matrix, the explode matrix, and the character matrix again, so
                    // the explode offset is applied in the character's own space.
                    if (mesh.explosionSize != 0f)
                    {
                        this.device.Transform.World = frame.CombinedTransformationMatrix * Microsoft.DirectX.Matrix.Invert(this.Matrix) * mesh.explodeMatrice * this.Matrix;
                    }
                    else
                    {
                        this.device.Transform.World = frame.CombinedTransformationMatrix;
                    }
                }
                else
                {
                    // When mesh movement is disabled, the frame's pivot matrix replaces the
                    // combined transform.
                    this.device.Transform.World = frame.swingPivotMat.matrix;
                }
                Microsoft.DirectX.Direct3D.ExtendedMaterial[] materials = mesh.GetMaterials();
                Microsoft.DirectX.Direct3D.Texture[] textures = mesh.GetTextures();
                bool[] textureAlphaStates = mesh.GetTextureAlphaStates();
                // In the opaque call the inner test reduces to drawing materials that are not
                // alpha, using the same alpha rule as the raw-data path.
                if (!drawMaterialWithTransparent)
                {
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Microsoft.DirectX.Direct3D.ExtendedMaterial extendedMaterial = materials[i];
                        Microsoft.DirectX.Direct3D.Material material3D = extendedMaterial.Material3D;
                        Microsoft.DirectX.Direct3D.Material usedMaterial = this.GetUsedMaterial(material3D);
                        bool alpha = usedMaterial.Diffuse.A < 255;
                        if (!this.drawInTransparent && !this.RenderingInGrayMaterial && textures[i] != null)
                        {
                            alpha = (!alpha ? textureAlphaStates[i] : true);
                        }
                        if ((drawMaterialWithTransparent || !alpha) && (!drawMaterialWithTransparent || alpha))
                        {
                            if (this.RenderingInGrayMaterial)
                            {
                                this.device.SetTexture(0, null);
                            }
                            else
                            {
                                this.device.SetTexture(0, textures[i]);
                                if (material3D.Specular.R != 0 || material3D.Specular.G != 0 || material3D.Specular.B != 0)
                                {
                                    this.device.RenderState.SpecularEnable = true;
                                }
                                else
                                {
                                    this.device.RenderState.SpecularEnable = false;
                                }
                            }
                            this.device.Material = usedMaterial;
                            try
                            {
                                // A failed subset draw is ignored so the remaining subsets are
                                // still drawn.
                                mesh.MeshData.Mesh.DrawSubset(i);
                            }
                            catch
                            {
                            }
                            // Specular is turned off after each subset, so a specular material
                            // does not carry over to the next one.
                            this.device.RenderState.SpecularEnable = false;
                        }
                    }
                }
                else if (!this.drawInGray)
                {
                    // The transparent call draws nothing here in gray mode; otherwise it blends by
                    // source alpha and its test reduces to drawing only alpha materials.
                    this.device.RenderState.AlphaBlendEnable = true;
                    this.device.RenderState.SourceBlend = Microsoft.DirectX.Direct3D.Blend.SourceAlpha;
                    this.device.RenderState.DestinationBlend = Microsoft.DirectX.Direct3D.Blend.InvSourceAlpha;
                    for (int j = 0; j < materials.Length; j++)
                    {
                        Microsoft.DirectX.Direct3D.ExtendedMaterial transparentExtendedMaterial = materials[j];
                        Microsoft.DirectX.Direct3D.Material transparentMaterial3D = transparentExtendedMaterial.Material3D;
                        Microsoft.DirectX.Direct3D.Material material = this.GetUsedMaterial(transparentMaterial3D);
                        bool transparentAlpha = material.Diffuse.A < 255;
                        if (!this.drawInTransparent && !this.RenderingInGrayMaterial && textures[j] != null)
                        {
                            transparentAlpha = (!transparentAlpha ? textureAlphaStates[j] : true);
                        }
                        if ((drawMaterialWithTransparent || !transparentAlpha) && (!drawMaterialWithTransparent || transparentAlpha))
                        {
                            if (this.RenderingInGrayMaterial)
                            {
                                this.device.SetTexture(0, null);
                            }
                            else
                            {
                                this.device.SetTexture(0, textures[j]);
                                if (transparentMaterial3D.Specular.R != 0 || transparentMaterial3D.Specular.G != 0 || transparentMaterial3D.Specular.B != 0)
                                {
                                    this.device.RenderState.SpecularEnable = true;
                                }
                                else
                                {
                                    this.device.RenderState.SpecularEnable = false;
                                }
                            }
                            this.device.Material = material;
                            try
                            {
                                mesh.MeshData.Mesh.DrawSubset(j);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // The static second pass runs after all alpha subsets, and only in the
                    // non-gray transparent call.
                    this.DrawStaticSkinInNormalSecondPass(mesh, frame);
                }
            }
            // Both branches leave specular and alpha blending off for whatever is drawn next.
            this.device.RenderState.SpecularEnable = false;
            this.device.RenderState.AlphaBlendEnable = false;
        }

	}
}
