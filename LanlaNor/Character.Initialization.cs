/*
 * Builds helper characters by copying a character's frame tree, copies frame state into those
 * copies, and computes bone display geometry for each frame. CloneFrameCascade walks the source
 * tree through sibling and first-child links and attaches a clone of each frame to the new tree.
 * While it walks, pending swap, insert and delete fields can reorder, add or remove frames, and
 * each field is cleared once it has been used. FillAnimationBlendingCharacter seeds each copy with
 * a cloned root, runs the cascade, and rebuilds the copy's frame arrays. InitializeBasicInfo runs
 * a fixed sequence of per-character setup steps, and SetupAnimationDrawingData fills each frame's
 * bone shape after an optional matrix update.
 */
namespace LanlaNor
{
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class Character : BasicVisibleObject
    {
        /// <summary>
        /// Takes the source frame and its already made clone newFrame, and attaches newFrame under
        /// parentFrame, the clone parent (null for the root). Each recursive call clones the next
        /// source frame before passing it in. Siblings are visited before children. forLinking
        /// stops the sibling walk only at the top call, because every recursive call passes false,
        /// so a linking call copies just the given frame and its subtree.
        /// </summary>
        private void CloneFrameCascade(Character character, FrameDerived parentFrame, FrameDerived newFrame, FrameDerived frame, bool forAnimationBlending, bool forPrimaryEmededAnimationBlending, bool forScondaryEmbededAnimationBlending, bool forLinking)
        {
            // Set when the source frame's sibling has already been cloned by the swap branch, so
            // the sibling walk below skips that sibling and goes on to the one after it.
            bool flag = false;
            // A clone named like linkFrame gets no parent, no blend links and is not appended
            // here, but the recursion below still visits its siblings, and its children are cloned
            // under it.
            if ((this.linkFrame == null) || (newFrame.Name != this.linkFrame.Name))
            {
                newFrame.parentFrame = parentFrame;
                // Records the clone whose name matches linkParentFrame in linkParentFrameNew,
                // which makes the matching frame in the new tree available after the walk.
                if ((this.linkParentFrame != null) && (newFrame.Name == this.linkParentFrame.Name))
                {
                    this.linkParentFrameNew = newFrame;
                }
                // Each clone records its source frame as mainAnimationBlendFrame, and the source
                // records the clone in the slot for the kind of helper being built. A plain clone
                // points at itself, and so does a blending clone as its own animationBlendFrame.
                if (forAnimationBlending)
                {
                    frame.animationBlendFrame = newFrame;
                    newFrame.animationBlendFrame = newFrame;
                    ((FrameDerived) newFrame).mainAnimationBlendFrame = frame;
                }
                else if (forPrimaryEmededAnimationBlending)
                {
                    frame.primaryAnimationBlendFrame = newFrame;
                    ((FrameDerived) newFrame).mainAnimationBlendFrame = frame;
                }
                else if (forScondaryEmbededAnimationBlending)
                {
                    frame.secondaryAnimationBlendFrame = newFrame;
                    ((FrameDerived) newFrame).mainAnimationBlendFrame = frame;
                }
                else
                {
                    ((FrameDerived) newFrame).mainAnimationBlendFrame = newFrame;
                }
                FrameDerived newChildI = null;
                // At the root call parentFrame is null, so the root clone is never appended. The
                // caller keeps it as the new frameRoot.
                if (parentFrame != null)
                {
                    // Swap case: swapping is on, the source name equals swapFrameName, and the
                    // source has a sibling. The sibling is cloned and appended first, together
                    // with its subtree, and then newFrame is appended. Example: source children A,
                    // B with swapFrameName "A" give clone children B, A. Clearing swapingFrames
                    // means only the first match is swapped.
                    if (((this.swapingFrames && (frame.Name == this.swapFrameName)) && ((this.swapFrameName != null) && (((FrameDerived) frame.FrameSibling) != null))) && (this.swapFrameName != null))
                    {
                        FrameDerived destFrame = ((FrameDerived) frame.FrameSibling).Clone(character);
                        Microsoft.DirectX.Direct3D.Frame.AppendChild(parentFrame, destFrame);
                        destFrame.parentFrame = parentFrame;
                        this.swapingFrames = false;
                        if (frame.FrameSibling.FrameFirstChild != null)
                        {
                            // The swapped-in sibling's children are cloned under destFrame. Their
                            // own siblings are walked normally inside that call.
                            this.CloneFrameCascade(character, destFrame, ((FrameDerived) frame.FrameSibling.FrameFirstChild).Clone(character), (FrameDerived) frame.FrameSibling.FrameFirstChild, forAnimationBlending, forPrimaryEmededAnimationBlending, forScondaryEmbededAnimationBlending, false);
                        }
                        flag = true;
                        // newFrame is appended after destFrame, and this order is what reverses
                        // the pair in the new tree.
                        Microsoft.DirectX.Direct3D.Frame.AppendChild(parentFrame, newFrame);
                    }
                    else if ((frame == this.insertingFrameChild) && ((this.insertingFrameName != null) && (this.insertingFrameName != string.Empty)))
                    {
                        newChildI = new FrameDerived();
                        newChildI.Name = this.insertingFrameName;
                        newChildI.isBoneFrame = true;
                        newChildI.character = character;
                        newChildI.hasMesh = false;
                        newChildI.hasSkin = false;
                        newChildI.vScale = new Vector3(1f, 1f, 1f);
                        newChildI.freshScale = 1f;
                        newChildI.freshScaleLength = 1f;
                        newChildI.freshThicknessStatic = ((FrameDerived) parentFrame).freshThicknessStatic;
                        Microsoft.DirectX.Direct3D.Frame.AppendChild(parentFrame, newChildI);
                        newChildI.parentFrame = parentFrame;
                        Microsoft.DirectX.Direct3D.Frame.AppendChild(newChildI, newFrame);
                        ((FrameDerived) newFrame).parentFrame = newChildI;
                        this.insertingFrameChild = null;
                    }
                    else if (frame != this.deletingFrame)
                    {
                        Microsoft.DirectX.Direct3D.Frame.AppendChild(parentFrame, newFrame);
                    }
                }
            }
            // The sibling walk reuses parentFrame, so siblings land beside newFrame under the same
            // clone parent.
            if ((((FrameDerived) frame.FrameSibling) != null) && !forLinking)
            {
                if (!flag)
                {
                    this.CloneFrameCascade(character, parentFrame, ((FrameDerived) frame.FrameSibling).Clone(character), (FrameDerived) frame.FrameSibling, forAnimationBlending, forPrimaryEmededAnimationBlending, forScondaryEmbededAnimationBlending, false);
                }
                else if (((FrameDerived) frame.FrameSibling.FrameSibling) != null)
                {
                    this.CloneFrameCascade(character, parentFrame, ((FrameDerived) frame.FrameSibling.FrameSibling).Clone(character), (FrameDerived) frame.FrameSibling.FrameSibling, forAnimationBlending, forPrimaryEmededAnimationBlending, forScondaryEmbededAnimationBlending, false);
                }
            }
            // Children normally go under newFrame. For the deleted frame they go under parentFrame
            // instead, and because the first child's call walks its siblings there too, all of the
            // children move up.
            if (frame.FrameFirstChild != null)
            {
                if (frame != this.deletingFrame)
                {
                    this.CloneFrameCascade(character, newFrame, ((FrameDerived) frame.FrameFirstChild).Clone(character), (FrameDerived) frame.FrameFirstChild, forAnimationBlending, forPrimaryEmededAnimationBlending, forScondaryEmbededAnimationBlending, false);
                }
                else
                {
                    this.CloneFrameCascade(character, parentFrame, ((FrameDerived) frame.FrameFirstChild).Clone(character), (FrameDerived) frame.FrameFirstChild, forAnimationBlending, forPrimaryEmededAnimationBlending, forScondaryEmbededAnimationBlending, false);
                    // deletingFrame is cleared only on this path, so it is cleared only after a
                    // deleted frame's children have been handled.
                    this.deletingFrame = null;
                }
            }
            // Insert-as-child case: this runs after the children have been cloned, so the new leaf
            // frame becomes the last child of newFrame. Its thickness comes from the clone parent,
            // or from this.frameRoot when the frame is the root and parentFrame is null. The
            // parent name is cleared so the insertion happens once.
            if ((frame.Name == this.insertingFrameParentName) && ((this.insertingFrameName != null) && (this.insertingFrameName != string.Empty)))
            {
                FrameDerived child = new FrameDerived();
                child.Name = this.insertingFrameName;
                child.isBoneFrame = true;
                child.character = character;
                child.hasMesh = false;
                child.hasSkin = false;
                child.vScale = new Vector3(1f, 1f, 1f);
                child.freshScale = 1f;
                child.freshScaleLength = 1f;
                child.freshThicknessStatic = (parentFrame == null) ? ((FrameDerived) this.frameRoot).freshThicknessStatic : ((FrameDerived) parentFrame).freshThicknessStatic;
                Microsoft.DirectX.Direct3D.Frame.AppendChild(newFrame, child);
                child.parentFrame = newFrame;
                this.insertingFrameParentName = null;
            }
        }

        /// <summary>
        /// Walks the source tree from frame and finds the frame with the same name in character
        /// through GetFrame, so character's frame hashtable must already be filled. It then gives
        /// that frame clones of the whole mesh container chain. A frame with no container or no
        /// match is skipped, but its siblings and children are still visited.
        /// </summary>
        private void CloneMeshContainerCascade(Character character, FrameDerived frame)
        {
            FrameDerived frame2 = character.GetFrame(frame.Name);
            if ((frame.MeshContainer != null) && (frame2 != null))
            {
                // Every clone in the chain is linked back to frame2.
                frame2.MeshContainer = (MeshContainerDerived) ((MeshContainerDerived) frame.MeshContainer).Clone(character);
                ((MeshContainerDerived) frame2.MeshContainer).frame = frame2;
                MeshContainerDerived derived = (MeshContainerDerived) frame2.MeshContainer;
                // derived is the tail of the new chain, and each pass clones the next source
                // container and appends it. Example: a source chain M1→M2→M3 becomes M1'→M2'→M3'
                // on frame2.
                for (MeshContainerDerived derived2 = ((MeshContainerDerived) frame.MeshContainer).NextMeshContainder(); derived2 != null; derived2 = derived2.NextMeshContainder())
                {
                    derived.nextMeshContainer = derived2.Clone(character);
                    derived.nextMeshContainer.frame = frame2;
                    derived = derived.nextMeshContainer;
                }
            }
            if (frame.FrameSibling != null)
            {
                this.CloneMeshContainerCascade(character, (FrameDerived) frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.CloneMeshContainerCascade(character, (FrameDerived) frame.FrameFirstChild);
            }
        }

        /// <summary>
        /// Always starts from a new Character. Overrides can supply a different instance and then
        /// reuse FillAnimationBlendingCharacter.
        /// </summary>
        public virtual void CreateAnimationBlendingCharacter(bool createEmbededBlendingCharacterToo)
        {
            this.animationBlendingCharacter = new Character();
            this.FillAnimationBlendingCharacter(createEmbededBlendingCharacterToo);
        }

        /// <summary>
        /// Needs animationBlendingCharacter already set and defaultPositionFrame non-null. Both
        /// helper characters point back to this through mainAnimationBlendingCharacter and share
        /// its graphicWindow.
        /// </summary>
        protected void FillAnimationBlendingCharacter(bool createEmbededBlendingCharacterToo)
        {
            this.animationBlendingCharacter.mainAnimationBlendingCharacter = this;
            this.animationBlendingCharacter.isAnimationBlendingCharacter = true;
            this.animationBlendingCharacter.graphicWindow = this.graphicWindow;
            // The root is cloned here because CloneFrameCascade expects the clone of the frame it
            // starts from. The true flag for blending makes every source frame record its blending
            // clone in animationBlendFrame.
            this.animationBlendingCharacter.frameRoot = this.frameRoot.Clone(this.animationBlendingCharacter);
            this.CloneFrameCascade(this.animationBlendingCharacter, null, this.animationBlendingCharacter.frameRoot, this.frameRoot, true, false, false, false);
            // The frame arrays are built only after the copied tree is complete.
            this.animationBlendingCharacter.allFrames = GetAllFramesArray(this.animationBlendingCharacter);
            this.animationBlendingCharacter.allBoneFrames = GetAllBoneFramesArray(this.animationBlendingCharacter);
            if (createEmbededBlendingCharacterToo)
            {
                this.primaryEmbededCharacter = new Character();
                this.primaryEmbededCharacter.mainAnimationBlendingCharacter = this;
                this.primaryEmbededCharacter.isPrimaryEmbededCharacter = true;
                this.primaryEmbededCharacter.graphicWindow = this.graphicWindow;
                this.primaryEmbededCharacter.frameRoot = this.frameRoot.Clone(this.primaryEmbededCharacter);
                // This pass sets primaryAnimationBlendFrame on each source frame and leaves
                // animationBlendFrame as the blending pass set it.
                this.CloneFrameCascade(this.primaryEmbededCharacter, null, this.primaryEmbededCharacter.frameRoot, this.frameRoot, false, true, false, false);
                this.primaryEmbededCharacter.allFrames = GetAllFramesArray(this.primaryEmbededCharacter);
                this.primaryEmbededCharacter.allBoneFrames = GetAllBoneFramesArray(this.primaryEmbededCharacter);
            }
            // Reads the animationBlendFrame link set by the blending pass above, so it must run
            // after that pass. The result is the blending tree's counterpart of
            // defaultPositionFrame, which also becomes its lastHelpingFrame.
            this.animationBlendingCharacter.defaultPositionFrame = (FrameDerived) this.defaultPositionFrame.animationBlendFrame;
            this.animationBlendingCharacter.defaultPositionFrameDirectionMain = this.defaultPositionFrameDirectionMain;
            this.animationBlendingCharacter.defaultPositionFrameDirectionSecond = this.defaultPositionFrameDirectionSecond;
            this.animationBlendingCharacter.lastHelpingFrame = (FrameDerived) this.defaultPositionFrame.animationBlendFrame;
        }

        /// <summary>
        /// Does nothing when no blending character exists. Frame state is copied before Position.
        /// </summary>
        public void TransplantPositionAndFramePositionsToBlendingCharacter()
        {
            if (this.animationBlendingCharacter != null)
            {
                this.TransplantFramePositionCascade(this.animationBlendingCharacter.frameRoot, this.frameRoot);
                this.animationBlendingCharacter.Position = this.Position;
            }
        }

        /// <summary>
        /// Walks both trees in step through first-child and sibling links and pairs frames by
        /// position, not by name. It copies the previous transform, scale and thickness from frameR
        /// into frameL. A branch stops as soon as either tree has no child or sibling there.
        /// </summary>
        private void TransplantFramePositionCascade(FrameDerived frameL, FrameDerived frameR)
        {
            frameL.TransformMatrixPrev = frameR.TransformMatrixPrev;
            frameL.vScale = frameR.vScale;
            frameL.freshScale = frameR.freshScale;
            frameL.freshScaleLength = frameR.freshScaleLength;
            frameL.freshThickness = frameR.freshThickness;
            if ((frameL.FrameFirstChild != null) && (frameR.FrameFirstChild != null))
            {
                this.TransplantFramePositionCascade((FrameDerived) frameL.FrameFirstChild, (FrameDerived) frameR.FrameFirstChild);
            }
            if ((frameL.FrameSibling != null) && (frameR.FrameSibling != null))
            {
                this.TransplantFramePositionCascade((FrameDerived) frameL.FrameSibling, (FrameDerived) frameR.FrameSibling);
            }
        }

        /// <summary>
        /// The base returns null, so callers get a list only from an override.
        /// </summary>
        public virtual ArrayList GetAnimationTextureHoldingFrames()
        {
            return null;
        }

        /// <summary>
        /// A null name is looked up as the empty string. A name with no entry gives null.
        /// </summary>
        public FrameDerived GetFrame(string frameName)
        {
            if (frameName == null)
            {
                frameName = string.Empty;
            }
            return (FrameDerived) this.allFrameHashtable[frameName];
        }

        public virtual bool InitializeCharacter(Microsoft.DirectX.Direct3D.Device device)
        {
            return this.InitializeCharacter(device, false);
        }

        /// <summary>
        /// The order matters: frame properties and bone roles are set first, and the helping-frame
        /// setup and the affecting-frame pass depend on frames that are already prepared.
        /// SetLastHelpingFrame runs last.
        /// </summary>
        public void InitializeBasicInfo()
        {
            this.SetFrameAdditionalProperies(this.frameRoot, null);
            SetBoneNature(this);
            // A SpecularPower of -1 skips the specular setup.
            if (this.SpecularPower != -1)
            {
                this.SetSpecular(this.SpecularColor, this.SpecularPower);
            }
            if ((!this.isImportingCharacter && !this.isInModifying) && !this.isInModeling)
            {
                this.InitializeMeshExplosionData();
            }
            SetupHelpingFrameInfos(this);
            // In design, extraction or import mode, a frame affects animation when it has a skin
            // or a static mesh. A frame also affects animation when any frame returned by
            // GetContainingFrames for it has one.
            if ((this.isInDesignMode || this.isForExtractingAnimation) || this.isImportingCharacter)
            {
                foreach (FrameDerived derived in this.allFrames)
                {
                    bool flag = false;
                    if (derived.hasSkin || (derived.hasMesh && derived.hasStaticMesh))
                    {
                        flag = true;
                    }
                    else
                    {
                        foreach (FrameDerived derived2 in FrameDerived.GetContainingFrames(derived))
                        {
                            if (derived2.hasSkin || (derived2.hasMesh && derived2.hasStaticMesh))
                            {
                                flag = true;
                                break;
                            }
                        }
                    }
                    derived.affectingAnimation = flag;
                }
                // Collects the flagged frames in allFrames order, then copies them into an array
                // of exactly that size. The array can hold any frame, not only bone frames.
                ArrayList list = new ArrayList();
                foreach (FrameDerived derived3 in this.allFrames)
                {
                    if (derived3.affectingAnimation)
                    {
                        list.Add(derived3);
                    }
                }
                this.allAffectingBoneFrames = new FrameDerived[list.Count];
                for (int i = 0; i < this.allAffectingBoneFrames.Length; i++)
                {
                    this.allAffectingBoneFrames[i] = (FrameDerived) list[i];
                }
            }
            // Stored ambients are applied once and then dropped. If applying throws, the exception
            // is swallowed before the two lists are cleared, so they stay set.
            if ((!this.isImportingCharacter && this.IsMeshObjectType) && (this.arAmbients != null))
            {
                try
                {
                    SetAmbientColor(this, this.frameRoot);
                    this.meshNames = null;
                    this.arAmbients = null;
                }
                catch
                {
                }
            }
            // The base version points lastHelpingFrame at frameRoot, and overrides can choose
            // another frame.
            this.SetLastHelpingFrame();
        }

        protected virtual void SetLastHelpingFrame()
        {
            this.lastHelpingFrame = this.frameRoot;
        }

        /// <summary>
        /// Works in two modes. With exactly one mesh name, the first non-empty ambient list is
        /// applied to the first container of the first frame reached that has one. The method then
        /// returns without visiting that frame's children or siblings, although calls higher up
        /// still go on to their siblings. Otherwise each container in the chain is matched by name
        /// against meshNames, and the ambient list at the same index is used.
        /// </summary>
        private static void SetAmbientColor(Character character, FrameDerived frame)
        {
            MeshContainerDerived meshContainer = (MeshContainerDerived) frame.MeshContainer;
            if ((character.meshNames.Count == 1) && (meshContainer != null))
            {
                ArrayList list = null;
                for (int num = 0; num < character.arAmbients.Count; num++)
                {
                    ArrayList list2 = (ArrayList) character.arAmbients[num];
                    if (list2.Count > 0)
                    {
                        list = list2;
                        break;
                    }
                }
                ExtendedMaterial[] meshMaterials = meshContainer.GetMaterials();
                ExtendedMaterial[] materials = meshContainer.GetMaterials();
                // Ambient entry i is used for material i, so the list needs at least as many
                // colors as the container has materials. The same material is written into both
                // the current and the original material arrays.
                for (int i = 0; i < meshMaterials.Length; i++)
                {
                    Microsoft.DirectX.Direct3D.Material material = meshMaterials[i].Material3D;
                    material.Ambient = (Color) list[i];
                    meshMaterials[i].Material3D = material;
                    materials[i].Material3D = material;
                }
                meshContainer.SetMaterials(meshMaterials);
                meshContainer.SetOriginalMaterial(materials);
                return;
            }
            else
            {
                while (meshContainer != null)
                {
                    // If a name appears in meshNames more than once, every matching index is
                    // applied in turn, and the last one wins.
                    for (int j = 0; j < character.meshNames.Count; j++)
                    {
                        if (((string) character.meshNames[j]) == meshContainer.Name)
                        {
                            ArrayList list3 = (ArrayList) character.arAmbients[j];
                            ExtendedMaterial[] materialArray2 = meshContainer.GetMaterials();
                            ExtendedMaterial[] materialArray3 = meshContainer.GetMaterials();
                            for (int k = 0; k < materialArray2.Length; k++)
                            {
                                Microsoft.DirectX.Direct3D.Material material2 = materialArray2[k].Material3D;
                                material2.Ambient = (Color) list3[k];
                                materialArray2[k].Material3D = material2;
                                materialArray3[k].Material3D = material2;
                            }
                            meshContainer.SetMaterials(materialArray2);
                            meshContainer.SetOriginalMaterial(materialArray3);
                        }
                    }
                    meshContainer = meshContainer.nextMeshContainer;
                }
            }
            if (frame.FrameFirstChild != null)
            {
                SetAmbientColor(character, (FrameDerived) frame.FrameFirstChild);
            }
            if (frame.FrameSibling != null)
            {
                SetAmbientColor(character, (FrameDerived) frame.FrameSibling);
            }
        }

        /// <summary>
        /// Hooks the device's dispose and reset events, then calls RestoreDeviceObjects at once
        /// with the device as sender, even when device is null.
        /// </summary>
        protected virtual void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device device)
        {
            if (device != null)
            {
                device.Disposing += new EventHandler(this.InvalidateDeviceObjects);
                device.DeviceReset += new EventHandler(this.RestoreDeviceObjects);
            }
            this.RestoreDeviceObjects(device, null);
        }

        /// <summary>
        /// Updates frame matrices first, because the bone lengths are taken from child transforms.
        /// </summary>
        public void SetupAnimationDrawingData()
        {
            this.SetupAnimationDrawingData(false);
        }

        public void SetupAnimationDrawingData(bool updateFrameMatricesSupressed)
        {
            if (!updateFrameMatricesSupressed)
            {
                this.UpdateFrameMatrices();
            }
            this.SetupAnimationDrawingData(this.frameRoot);
        }

        /// <summary>
        /// Visits siblings before children and sets both the bone shape and the gismo data for each
        /// frame.
        /// </summary>
        private void SetupAnimationDrawingData(FrameDerived frame)
        {
            SetupAnimationDrawingDataBone(this, frame);
            this.SetupAnimationDrawingDataGismo(frame);
            if (frame.FrameSibling != null)
            {
                this.SetupAnimationDrawingData((FrameDerived) frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.SetupAnimationDrawingData((FrameDerived) frame.FrameFirstChild);
            }
        }

        /// <summary>
        /// The base version keeps the computed length, and overrides can change it using the frame
        /// and width.
        /// </summary>
        protected virtual float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
        {
            return boneLength;
        }

        /// <summary>
        /// The parameter named boneLength receives the width computed from thickness, and the base
        /// version returns it unchanged.
        /// </summary>
        protected virtual float SetBoneWidth(FrameDerived frame, float boneLength)
        {
            return boneLength;
        }

        /// <summary>
        /// Only frames with designPurposeProperies get geometry. Width = 2 × static thickness ×
        /// freshScale, so a thickness of 0.5 at scale 1 gives 1. The length comes from the child
        /// bone whose offset points closest to +X. A frame with no child bones, or whose closest
        /// child is more than 5 degrees off +X, gets a length equal to its width.
        /// </summary>
        private static void SetupAnimationDrawingDataBone(Character character, FrameDerived frame)
        {
            if (frame.designPurposeProperies != null)
            {
                FrameDerived[] nextDirectChildBoneFrames = FrameDerived.FindDirectChildBoneFrames(frame, false);
                float num3 = (2f * frame.freshThicknessStatic) * frame.freshScale;
                num3 = character.SetBoneWidth(frame, num3);
                float num2 = 0f;
                if (nextDirectChildBoneFrames.Length == 0)
                {
                    num2 = num3;
                }
                else
                {
                    float num4 = float.MaxValue;
                    for (int i = 0; i < nextDirectChildBoneFrames.Length; i++)
                    {
                        FrameDerived derived = nextDirectChildBoneFrames[i];
                        // Transforming the origin by the child's matrix gives the child's
                        // translation in this frame's space.
                        Vector3 vector = Vector3.TransformCoordinate(Vector3.Empty, derived.TransformationMatrix);
                        float num5 = vector.Length();
                        float angleBetweenTwoVectors = My3DUtil.GetAngleBetweenTwoVectors(vector, new Vector3(1f, 0f, 0f));
                        if (num4 > angleBetweenTwoVectors)
                        {
                            // A clearly smaller angle, more than 0.0001 smaller, always wins. A
                            // near tie wins only when that child is closer. Lengths below width/20
                            // are raised to it. Example: width 1 and children at (3,0,0) and
                            // (0,2,0) give length 3. A lone child at (0.01,0,0) gives 0.05.
                            if (Math.Abs((float) (num4 - angleBetweenTwoVectors)) > 0.0001f)
                            {
                                num4 = angleBetweenTwoVectors;
                                num2 = num5;
                                if ((double) num2 < (num3 / 20f))
                                {
                                    num2 = num3 / 20f;
                                }
                            }
                            else if (num2 > num5)
                            {
                                num4 = angleBetweenTwoVectors;
                                num2 = num5;
                                if ((double) num2 < (num3 / 20f))
                                {
                                    num2 = num3 / 20f;
                                }
                            }
                        }
                    }
                    // Example: a lone child at (0,2,0) lies 90 degrees off +X, so the length falls
                    // back to the width, 1.
                    if (Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(num4) > 5f)
                    {
                        num2 = num3;
                    }
                }
                num2 *= frame.freshScaleLength;
                num2 = character.SetBoneLength(frame, num2, num3);
                if (frame.designPurposeProperies != null)
                {
                    frame.designPurposeProperies.boneLengthLocal = num2;
                    frame.designPurposeProperies.boneWidthLocal = num3;
                }
                int num1;
                // Runs after the local length and width are stored. In modeling mode it builds a
                // default envelope when none exists or the current one is marked default, and
                // otherwise refreshes its render data.
                if (character.isInModeling && (frame.designPurposeProperies != null))
                {
                    if ((frame.designPurposeProperies.skinEnvelope == null) || frame.designPurposeProperies.skinEnvelope.isDefault)
                    {
                        FrameDerived.BuildDefaultEnvelope(frame);
                    }
                    else
                    {
                        FrameDerived.PopulateEnvelopeRenderData(frame);
                    }
                }
                // The bone is a double pyramid along +X, with one tip at the origin and the other
                // at (length,0,0). Its square waist has half-size width/2 and sits at x = width/2,
                // or at length/2 when the bone is no longer than its width. Example: length 3,
                // width 1 puts the corners at (0.5,±0.5,±0.5). vector9, vector10 and vector11 add
                // a small raised marker on the +Y edge.
                Vector3 vector2 = Vector3.Empty;
                Vector3 vector4 = new Vector3(num2, 0f, 0f);
                float num6 = num3 / 2f;
                float num7 = num3 / 2f;
                if (!(num2 > num3))
                {
                    num6 = num2 / 2f;
                }
                Vector3 vector5 = new Vector3(num6, num7, num7);
                Vector3 vector6 = new Vector3(num6, -num7, num7);
                Vector3 vector7 = new Vector3(num6, -num7, -num7);
                Vector3 vector8 = new Vector3(num6, num7, -num7);
                Vector3 vector9 = new Vector3(num6, num7 + (num7 / 5f), 0f);
                Vector3 vector10 = new Vector3(num6, num7, num7 / 3f);
                Vector3 vector11 = new Vector3(num6, num7, -num7 / 3f);
                // The center is the average of the two tips and the four waist corners. For length
                // 3 and width 1 that is (5/6,0,0).
                frame.designPurposeProperies.boneCenterPt = (((((vector2 + vector4) + vector5) + vector6) + vector7) + vector8) * (1f / 6f);
                frame.designPurposeProperies.boneRadius = My3DUtil.GetObjectRadius(frame.designPurposeProperies.boneCenterPt, new Vector3[] { vector2, vector4, vector5, vector6, vector7, vector8 });
                // boneTriangles needs at least eight slots, and each is refilled with a new
                // triangle. Triangles 0–3 fan from the origin tip and 4–7 from the far tip.
                for (num1 = 0; num1 < frame.designPurposeProperies.boneTriangles.Length; num1++)
                {
                    frame.designPurposeProperies.boneTriangles[num1] = new SurfaceTriangle();
                }
                frame.designPurposeProperies.boneTriangles[0].vPt0 = vector2;
                frame.designPurposeProperies.boneTriangles[0].vPt1 = vector6;
                frame.designPurposeProperies.boneTriangles[0].vPt2 = vector5;
                frame.designPurposeProperies.boneTriangles[1].vPt0 = vector2;
                frame.designPurposeProperies.boneTriangles[1].vPt1 = vector7;
                frame.designPurposeProperies.boneTriangles[1].vPt2 = vector6;
                frame.designPurposeProperies.boneTriangles[2].vPt0 = vector2;
                frame.designPurposeProperies.boneTriangles[2].vPt1 = vector8;
                frame.designPurposeProperies.boneTriangles[2].vPt2 = vector7;
                frame.designPurposeProperies.boneTriangles[3].vPt0 = vector2;
                frame.designPurposeProperies.boneTriangles[3].vPt1 = vector5;
                frame.designPurposeProperies.boneTriangles[3].vPt2 = vector8;
                frame.designPurposeProperies.boneTriangles[4].vPt0 = vector4;
                frame.designPurposeProperies.boneTriangles[4].vPt1 = vector5;
                frame.designPurposeProperies.boneTriangles[4].vPt2 = vector6;
                frame.designPurposeProperies.boneTriangles[5].vPt0 = vector4;
                frame.designPurposeProperies.boneTriangles[5].vPt1 = vector6;
                frame.designPurposeProperies.boneTriangles[5].vPt2 = vector7;
                frame.designPurposeProperies.boneTriangles[6].vPt0 = vector4;
                frame.designPurposeProperies.boneTriangles[6].vPt1 = vector7;
                frame.designPurposeProperies.boneTriangles[6].vPt2 = vector8;
                frame.designPurposeProperies.boneTriangles[7].vPt0 = vector4;
                frame.designPurposeProperies.boneTriangles[7].vPt1 = vector8;
                frame.designPurposeProperies.boneTriangles[7].vPt2 = vector5;
                // For right-handed frames the winding of each triangle is reversed by swapping its
                // first and last points.
                if (frame.isRightHanded)
                {
                    for (num1 = 0; num1 < frame.designPurposeProperies.boneTriangles.Length; num1++)
                    {
                        SurfaceTriangle triangle = frame.designPurposeProperies.boneTriangles[num1];
                        Vector3 vPt = triangle.vPt2;
                        Vector3 vector13 = triangle.vPt1;
                        Vector3 vector14 = triangle.vPt0;
                        frame.designPurposeProperies.boneTriangles[num1].vPt0 = vPt;
                        frame.designPurposeProperies.boneTriangles[num1].vPt1 = vector13;
                        frame.designPurposeProperies.boneTriangles[num1].vPt2 = vector14;
                    }
                }
                // After SurfaceTriangle.SetProperties, each normal is scaled to 0.8 and flipped
                // for right-handed frames.
                foreach (SurfaceTriangle triangle2 in frame.designPurposeProperies.boneTriangles)
                {
                    SurfaceTriangle.SetProperties(triangle2);
                    triangle2.vNormal *= 0.8f;
                    if (frame.isRightHanded)
                    {
                        triangle2.vNormal = -triangle2.vNormal;
                    }
                }
                // Starting at -3 makes the first step write at index 0. Each pass writes seven
                // triangles around one tip, and the edge between vector8 and vector5 is split
                // through the marker points. The two passes fill boneVertsTriangle indices 0–41,
                // so the array needs 42 entries. The second pass reverses the winding because its
                // tip faces the other way.
                num1 = -3;
                for (int j = 0; j < 2; j++)
                {
                    Vector3 vPtA = vector2;
                    if (j == 1)
                    {
                        vPtA = vector4;
                    }
                    num1 += 3;
                    Vector3 vPtB = vector6;
                    Vector3 vector18 = vector5;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                    num1 += 3;
                    vPtB = vector7;
                    vector18 = vector6;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                    num1 += 3;
                    vPtB = vector8;
                    vector18 = vector7;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                    num1 += 3;
                    vPtB = vector11;
                    vector18 = vector8;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                    num1 += 3;
                    vPtB = vector9;
                    vector18 = vector11;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                    num1 += 3;
                    vPtB = vector10;
                    vector18 = vector9;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                    num1 += 3;
                    vPtB = vector5;
                    vector18 = vector10;
                    SetBoneFaceVerts(frame, num1, vPtA, vPtB, vector18, j == 1);
                }
                // Twenty-four vertices form twelve segments drawn in one color: four from each tip
                // to the waist corners and four around the waist square.
                int argb = frame.designPurposeProperies.boneLineColor.ToArgb();
                frame.designPurposeProperies.boneVertsLine[0].SetPosition(vector2);
                frame.designPurposeProperies.boneVertsLine[0].Color = argb;
                frame.designPurposeProperies.boneVertsLine[1].SetPosition(vector5);
                frame.designPurposeProperies.boneVertsLine[1].Color = argb;
                frame.designPurposeProperies.boneVertsLine[2].SetPosition(vector2);
                frame.designPurposeProperies.boneVertsLine[2].Color = argb;
                frame.designPurposeProperies.boneVertsLine[3].SetPosition(vector6);
                frame.designPurposeProperies.boneVertsLine[3].Color = argb;
                frame.designPurposeProperies.boneVertsLine[4].SetPosition(vector2);
                frame.designPurposeProperies.boneVertsLine[4].Color = argb;
                frame.designPurposeProperies.boneVertsLine[5].SetPosition(vector7);
                frame.designPurposeProperies.boneVertsLine[5].Color = argb;
                frame.designPurposeProperies.boneVertsLine[6].SetPosition(vector2);
                frame.designPurposeProperies.boneVertsLine[6].Color = argb;
                frame.designPurposeProperies.boneVertsLine[7].SetPosition(vector8);
                frame.designPurposeProperies.boneVertsLine[7].Color = argb;
                frame.designPurposeProperies.boneVertsLine[8].SetPosition(vector4);
                frame.designPurposeProperies.boneVertsLine[8].Color = argb;
                frame.designPurposeProperies.boneVertsLine[9].SetPosition(vector5);
                frame.designPurposeProperies.boneVertsLine[9].Color = argb;
                frame.designPurposeProperies.boneVertsLine[10].SetPosition(vector4);
                frame.designPurposeProperies.boneVertsLine[10].Color = argb;
                frame.designPurposeProperies.boneVertsLine[11].SetPosition(vector6);
                frame.designPurposeProperies.boneVertsLine[11].Color = argb;
                frame.designPurposeProperies.boneVertsLine[12].SetPosition(vector4);
                frame.designPurposeProperies.boneVertsLine[12].Color = argb;
                frame.designPurposeProperies.boneVertsLine[13].SetPosition(vector7);
                frame.designPurposeProperies.boneVertsLine[13].Color = argb;
                frame.designPurposeProperies.boneVertsLine[14].SetPosition(vector4);
                frame.designPurposeProperies.boneVertsLine[14].Color = argb;
                frame.designPurposeProperies.boneVertsLine[15].SetPosition(vector8);
                frame.designPurposeProperies.boneVertsLine[15].Color = argb;
                frame.designPurposeProperies.boneVertsLine[16].SetPosition(vector5);
                frame.designPurposeProperies.boneVertsLine[16].Color = argb;
                frame.designPurposeProperies.boneVertsLine[17].SetPosition(vector6);
                frame.designPurposeProperies.boneVertsLine[17].Color = argb;
                frame.designPurposeProperies.boneVertsLine[18].SetPosition(vector6);
                frame.designPurposeProperies.boneVertsLine[18].Color = argb;
                frame.designPurposeProperies.boneVertsLine[19].SetPosition(vector7);
                frame.designPurposeProperies.boneVertsLine[19].Color = argb;
                frame.designPurposeProperies.boneVertsLine[20].SetPosition(vector7);
                frame.designPurposeProperies.boneVertsLine[20].Color = argb;
                frame.designPurposeProperies.boneVertsLine[21].SetPosition(vector8);
                frame.designPurposeProperies.boneVertsLine[21].Color = argb;
                frame.designPurposeProperies.boneVertsLine[22].SetPosition(vector8);
                frame.designPurposeProperies.boneVertsLine[22].Color = argb;
                frame.designPurposeProperies.boneVertsLine[23].SetPosition(vector5);
                frame.designPurposeProperies.boneVertsLine[23].Color = argb;
            }
        }

        /// <summary>
        /// Writes one flat triangle at boneVertPos through boneVertPos+2. The reversed flag and
        /// right-handed frames each swap B and C, so the two together cancel. Swapping for
        /// handedness flips the cross product and the later negation flips it back, so the normal's
        /// direction does not depend on handedness. Example: A=0, B=(0,1,0), C=(0,0,1) gives the
        /// normal (0.8,0,0).
        /// </summary>
        private static void SetBoneFaceVerts(FrameDerived frame, int boneVertPos, Vector3 vPtA, Vector3 vPtB, Vector3 vPtC, bool reversed)
        {
            if (reversed)
            {
                Vector3 vector = vPtB;
                vPtB = vPtC;
                vPtC = vector;
            }
            if (frame.isRightHanded)
            {
                Vector3 vector2 = vPtB;
                vPtB = vPtC;
                vPtC = vector2;
            }
            frame.designPurposeProperies.boneVertsTriangle[boneVertPos].SetPosition(vPtA);
            frame.designPurposeProperies.boneVertsTriangle[boneVertPos + 1].SetPosition(vPtB);
            frame.designPurposeProperies.boneVertsTriangle[boneVertPos + 2].SetPosition(vPtC);
            Vector3 vector3 = 0.8f * My3DUtil.NormalizeVector3(Vector3.Cross(vPtB - vPtA, vPtC - vPtA));
            if (frame.isRightHanded)
            {
                vector3 = -vector3;
            }
            frame.designPurposeProperies.boneVertsTriangle[boneVertPos].SetNormal(vector3);
            frame.designPurposeProperies.boneVertsTriangle[boneVertPos + 1].SetNormal(vector3);
            frame.designPurposeProperies.boneVertsTriangle[boneVertPos + 2].SetNormal(vector3);
        }
    }
}
