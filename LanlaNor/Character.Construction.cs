using System;
using System.Collections;
using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    /// <summary>
    /// Construction, initialisation, per-device statics and the frame matrix walk of Character.
    /// </summary>
    public partial class Character : BasicVisibleObject
    {
        #region construction
        public Character()
        {
            SetDefaultValues();
        }

        public Character(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName,
            string groupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName,
            AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying)
        {
            SetDefaultValues();
            this.characterID = characterID;
            this.meshID = meshID;
            this.meshGUID = meshGUID;
            this.isMeshIntrinsic = isMeshIntrinsic;
            this.characterName = characterName;
            this.typeNameInDataBase = typeName;
            this.groupName = groupName;
            this.characterGuid = characterGuid;
            this.isCharacterIntrinsic = isCharacterIntrinsic;
            this.bodyMeshPath = bodyMeshPath;
            this.bodyMeshFileName = bodyMeshFileName;
            this.graphicWindow = graphicWindow;
            this.IsInDesignMode = isInDesignMode;
            this.isInModifying = isInModifying;
        }

        /// <summary>
        /// Unit scale at the origin, facing -Z with +X to the side (the position frame's default
        /// directions), visible, no specular set (-1), full skinning palette, its own frame updater.
        /// </summary>
        private void SetDefaultValues()
        {
            this.visible = true;
            this.vScale = new Vector3(1f, 1f, 1f);
            this.baseMatrix = Matrix.Identity;
            this.objectDirection = new Vector3(0f, 0f, -1f);
            this.actionLevelScale = 1f;
            this.stepLevelScale = 1f;
            this.meshPaletteEntriesModifier = 1f;
            this.specularPower = -1;
            this.specularColor = Color.White;
            this.maxVisibleDistanceToEye = float.MaxValue;
            this.maxShadowVisibleDistanceToEye = float.MaxValue;
            this.maxShadowDistance = float.MaxValue;
            this.defaultPositionFrameDirectionMain = new Vector3(0f, 0f, -1f);
            this.defaultPositionFrameDirectionSecond = new Vector3(1f, 0f, 0f);
            this.maintainBaseMatixOnBinding = true;
            this.childCharacters = new ArrayList();
            this.stringConstraintCharacters = new ArrayList();
            this.frameUpdateObject = new FrameUpdateObject();
        }
        #endregion

        #region initialisation
        /// <summary>
        /// Loads the body (from xFileStream, else bodyMeshPath + bodyMeshFileName; the subclasses that
        /// build their own frames ignore it), then builds the frame caches, the position and eye
        /// frames, the device objects and the first frame matrices. False when the body cannot be loaded.
        /// </summary>
        public virtual bool InitializeCharacter(Microsoft.DirectX.Direct3D.Device device, bool isImportingCharacter)
        {
            this.isImportingCharacter = isImportingCharacter;
            if (isImportingCharacter)
            {
                this.oldFrameNames = new ArrayList();
                this.modifiedFrameNames = new ArrayList();
                this.textureFileNames = new ArrayList();
            }
            if (device != null && GetDeviceIndex(device) == -1)
            {
                SetStaticProperties(device);
            }

            string file = null;
            if (this.xFileStream == null && this.bodyMeshFileName != null)
            {
                file = (this.bodyMeshPath != null ? this.bodyMeshPath : string.Empty) + this.bodyMeshFileName;
            }
            try
            {
                this.CreateAnimation(file);
            }
            catch
            {
                return false;
            }
            if (this.frameRoot == null)
            {
                return false;
            }
            if (this.objectRadiusStatic == 0f)
            {
                this.objectRadiusStatic = this.objectRadius;
            }

            this.InitializeBasicInfo();

            FrameDerived positionFrame = this.defaultPositionFrameName != null ? this.GetFrame(this.defaultPositionFrameName) : null;
            this.defaultPositionFrame = positionFrame != null ? positionFrame : this.frameRoot;
            if (this.eyeFrameName != null)
            {
                this.eyeFrame = this.GetFrame(this.eyeFrameName);
            }

            this.InitializeDeviceObjects(device);
            this.UpdateFrameMatrices();
            if (this.isInDesignMode || this.isInModeling)
            {
                this.SetupAnimationDrawingData(true);
            }
            return true;
        }

        /// <summary>
        /// Builds the statics shared by every character on a device: the shadow and glow effects, the
        /// shadow quad, the line, the ball mesh, the bone joint rings, the bone and wire-frame
        /// materials. Each device is set up once and forgotten again when it is disposed.
        /// </summary>
        public static void SetStaticProperties(Device device)
        {
            if (shadowEffectContainer == null)
            {
                shadowEffectContainer = new EffectContainer("Media\\Character\\Effects\\Shadow.fx", new string[] { "TN", "TB" });
                blendedSkinGlowEffectContainer = new EffectContainer("Media\\Character\\Effects\\BlendedSkinGlow.fx", new string[] { "t0", "t1", "t2" });
                staticSkinGlowEffectContainer = new EffectContainer("Media\\Character\\Effects\\StaticSkinGlow.fx", new string[] { "t" });
                staticModelGlowEffectContainer = new EffectContainer("Media\\Character\\Effects\\StaticModelGlow.fx", new string[] { "t", "tUV", "t1" });
                shadowVertexBufferContainer = new VertexBufferContainer();
                generalLineContainer = new LineContainer();
                ballMeshContainer = new GeneralMeshContainer();
                SetStaticMaterials();
            }
            if (GetDeviceIndex(device) != -1)
            {
                return;
            }
            devices.Add(device);
            device.Disposing += new EventHandler(Character.device_Disposing);

            shadowEffectContainer.BuildEffect(device);
            blendedSkinGlowEffectContainer.BuildEffect(device);
            staticSkinGlowEffectContainer.BuildEffect(device);
            staticModelGlowEffectContainer.BuildEffect(device);

            // The ground shadow: a white textured quad on the XZ plane, 100 wide (a radius 50
            // character's size), drawn as a two-triangle strip.
            VertexBuffer shadowBuffer = new VertexBuffer(typeof(CustomVertex.PositionColoredTextured), 4, device, Usage.WriteOnly,
                CustomVertex.PositionColoredTextured.Format, Pool.Managed);
            CustomVertex.PositionColoredTextured[] quad = new CustomVertex.PositionColoredTextured[4];
            for (int i = 0; i < 4; i++)
            {
                float u = i % 2, v = i / 2;
                quad[i].SetPosition(new Vector3(u * 100f - 50f, 0f, 50f - v * 100f));
                quad[i].Color = Color.White.ToArgb();
                quad[i].Tu = u;
                quad[i].Tv = v;
            }
            shadowBuffer.SetData(quad, 0, LockFlags.None);
            shadowVertexBufferContainer.AddBuffer(shadowBuffer, device);

            generalLineContainer.AddLine(new Line(device), device);
            ballMeshContainer.AddMesh(Mesh.Sphere(device, 1f, 16, 16), device);
            SetDesignStaticProperties(device);
        }

        private static void SetStaticMaterials()
        {
            boneSelectedMaterial = CreateMaterial(Color.Red, 255);
            boneParentSelectedMaterial = CreateMaterial(Color.Orange, 255);
            boneCharacterUnSelectedMaterial = CreateMaterial(Color.LightGray, 255);
            boneCharacterSelectedMaterial = CreateMaterial(Color.White, 255);
            boneSupportMaterial = CreateMaterial(Color.LightBlue, 255);
            boneSupportMaterialDark = CreateMaterial(Color.SteelBlue, 255);
            boneSelectedAndSupportMaterial = CreateMaterial(Color.Magenta, 255);
            boneSelectedForScalingMaterial = CreateMaterial(Color.Yellow, 255);
            boneSelectedForScalingHighlightMaterial = CreateMaterial(Color.LightYellow, 255);
            boneSelectedForParentMaterial = CreateMaterial(Color.Green, 255);
            boneSelectedForParentHighlightMaterial = CreateMaterial(Color.LightGreen, 255);
            boneVirtualMaterialSelected = CreateMaterial(Color.Red, 128);
            boneVirtualMaterialUnselected = CreateMaterial(Color.Gray, 128);
            boneSkinSelectedMaterial = CreateMaterial(Color.Cyan, 255);
            transparentMaterialUnselected = CreateMaterial(Color.Gray, 100);
            transParentMaterialSelected = CreateMaterial(Color.White, 100);
            grayMaterialSelected = CreateMaterial(Color.Silver, 255);
            grayMaterialUnselected = CreateMaterial(Color.Gray, 255);
            backFacingFaceMaterial = CreateMaterial(Color.Black, 255);
            WireFrameMaterial = CreateMaterial(Color.Black, 255);
        }

        private static Material CreateMaterial(Color color, int alpha)
        {
            Material material = new Material();
            material.Diffuse = Color.FromArgb(alpha, color);
            material.Ambient = Color.FromArgb(alpha, color);
            material.Specular = Color.Black;
            material.Emissive = Color.Black;
            return material;
        }
        #endregion

        #region frame matrices
        /// <summary>
        /// Walks frame (and, unless singleBranch, its following siblings) and their children. Each frame's
        /// offset is stretched by its parent's vScale, combinedMatToChildren is local * parent's, and the
        /// frame's own combined matrix adds its vScale in front; pivotPos is the frame's world origin.
        /// A stopFrame is updated (unless excludeStopFrame) but not gone below.
        /// </summary>
        protected void UpdateFrameMatrices(FrameDerived frame, Matrix parentCombinedMatrix, Vector3 vScaleParent, FrameDerived stopFrame,
            bool excludeStopFrame, bool singleBranch)
        {
            for (FrameDerived current = frame; current != null; current = (FrameDerived)current.FrameSibling)
            {
                if (!(current == stopFrame && excludeStopFrame))
                {
                    Matrix local = current.TransformMatrixPrev;
                    local.M41 *= vScaleParent.X;
                    local.M42 *= vScaleParent.Y;
                    local.M43 *= vScaleParent.Z;
                    current.combinedMatToChildren = local * parentCombinedMatrix;
                    current.CombinedTransformationMatrix = Matrix.Scaling(current.vScale) * current.combinedMatToChildren;
                    current.pivotPos = new Vector3(current.combinedMatToChildren.M41, current.combinedMatToChildren.M42, current.combinedMatToChildren.M43);
                    if (current != stopFrame && current.FrameFirstChild != null)
                    {
                        UpdateFrameMatrices((FrameDerived)current.FrameFirstChild, current.combinedMatToChildren, current.vScale, stopFrame,
                            excludeStopFrame, false);
                    }
                }
                if (singleBranch)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Places one frame at a known combined (world) matrix, without touching its children, and takes
        /// its local matrix back from its parent's current combined matrix, so the pose holds on the next
        /// update.
        /// </summary>
        public void Update1SingleFrameMatrix(FrameDerived frame, Matrix combinedMatrix)
        {
            Matrix parentCombined = frame.parentFrame != null ? frame.parentFrame.CombinedTransformationMatrix : Matrix.Identity;
            frame.TransformMatrixPrev = FrameDerived.GetFrameTransformMatrixPrevByKnownItsAndParentCombinedTransformation(frame, combinedMatrix, parentCombined);
            frame.CombinedTransformationMatrix = combinedMatrix;
            frame.combinedMatToChildren = Matrix.Invert(Matrix.Scaling(frame.vScale)) * combinedMatrix;
            frame.pivotPos = new Vector3(frame.combinedMatToChildren.M41, frame.combinedMatToChildren.M42, frame.combinedMatToChildren.M43);
        }
        #endregion

        #region design drawing
        /// <summary>
        /// The three axis marks of a frame's gismo: from the origin along X, Y and Z, gismoAxisLength
        /// long at the frame's fresh scale.
        /// </summary>
        private void SetupAnimationDrawingDataGismo(FrameDerived frame)
        {
            if (frame.designPurposeProperies == null)
            {
                return;
            }
            float length = gismoAxisLength * (frame.freshScale > 0f ? frame.freshScale : 1f);
            frame.designPurposeProperies.xAxisGismoPoints = new Vector3[] { Vector3.Empty, new Vector3(length, 0f, 0f) };
            frame.designPurposeProperies.yAxisGismoPoints = new Vector3[] { Vector3.Empty, new Vector3(0f, length, 0f) };
            frame.designPurposeProperies.zAxisGismoPoints = new Vector3[] { Vector3.Empty, new Vector3(0f, 0f, length) };
        }

        /// <summary>
        /// Draws the twelve edges of the cube around the character's bounding sphere, in its world
        /// placement, in the given colour.
        /// </summary>
        public static void DrawObjectCubicLines(int argb, Character character)
        {
            if (generalLineContainer == null || character.graphicWindow == null)
            {
                return;
            }
            Line line = generalLineContainer.GetLine(character.device);
            if (line == null)
            {
                return;
            }
            float r = character.objectRadius;
            Vector3 c = character.objectCenter;
            Vector3[] corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = c + new Vector3((i & 1) == 0 ? -r : r, (i & 2) == 0 ? -r : r, (i & 4) == 0 ? -r : r);
            }
            Matrix world = character.Matrix;
            line.Begin();
            for (int i = 0; i < 8; i++)
            {
                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    if ((i & bit) == 0)
                    {
                        DrawLineFrom2PointsCliping(line, argb, character.graphicWindow, corners[i], corners[i | bit], world);
                    }
                }
            }
            line.End();
        }

        /// <summary>The bounding cube of the character in a soft white.</summary>
        public void DrawObjectOutLine()
        {
            DrawObjectCubicLines(Color.FromArgb(100, Color.White).ToArgb(), this);
        }
        #endregion

        #region symmetry
        /// <summary>
        /// Mirrors a pair of symmetric branches across centerMatrix (the pair's center plane in world
        /// space, Matrix.Zero when the pair has no common parent). The mirror data of both branches is
        /// measured first, before either moves.
        /// </summary>
        private static void SwapMirrorMatricesForSymmetricalFramesInternal(FrameDerived frame1, FrameDerived frame2, Matrix centerMatrix,
            FrameDerived commonParentFrame, bool isSymmetric, bool swapScale)
        {
            if (commonParentFrame == null || centerMatrix == Matrix.Zero)
            {
                return;
            }
            CalculateMirrorVectorsForSymmetricBranch(frame1, centerMatrix, true);
            CalculateMirrorVectorsForSymmetricBranch(frame2, centerMatrix, true);
            SwapMirrorMatricesForSymmetricalFramesInternal(frame1, frame2, centerMatrix, !My3DUtil.IsMatrixLeftHanded(centerMatrix), true,
                isSymmetric, swapScale);
        }

        private static void CalculateMirrorVectorsForSymmetricBranch(FrameDerived frame, Matrix centerMatrix, bool firstFrame)
        {
            if (frame.designPurposeProperies == null)
            {
                frame.designPurposeProperies = new FrameDerived.DesignPurposeProperies(frame);
            }
            if (frame.designPurposeProperies.symmetricMirroringProperties == null)
            {
                frame.designPurposeProperies.symmetricMirroringProperties = new FrameDerived.DesignPurposeProperies.SymmetricMirroringProperties();
            }
            CalculateMirrorVectorForSymmetricBones(frame, centerMatrix);
            if (frame.FrameFirstChild != null)
            {
                CalculateMirrorVectorsForSymmetricBranch((FrameDerived)frame.FrameFirstChild, centerMatrix, false);
            }
            if (!firstFrame && frame.FrameSibling != null)
            {
                CalculateMirrorVectorsForSymmetricBranch((FrameDerived)frame.FrameSibling, centerMatrix, false);
            }
        }
        #endregion
    }
}
