/*
 * Draws a character's bone frames and axis gizmos, picks the bone under a cursor ray, and keeps
 * per-frame selection flags (selected, parent-selected, support, scale and scale-highlight) on the
 * frame tree. It also drives per-tick updates of frame matrices and of the main character's
 * animation. Nearly every method walks the frame hierarchy recursively through FrameSibling and
 * FrameFirstChild, so a walk started at a first child also covers that child's siblings, and so
 * all children of the parent. Selection setters first clear a flag across the tree from frameRoot,
 * then set it on a frame and its descendants; the draw and picking code read those flags back. The
 * update entry points set isDummyUpdateAtAnimationEnd, round the time, and dispatch to the
 * blending-character or main-character update; the main-character update saves baseMatrix and
 * VScale between calls.
 */
namespace LanlaNor
{
    using System;
    using System.Collections;
    using System.Drawing;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;


    public partial class Character : BasicVisibleObject
    {
        /// <summary>
        /// Recursive draw for one frame and, through its sibling and first child, the rest of the
        /// tree. Only bone and virtual bone frames draw anything. forLines chooses the pass: true
        /// draws joint strips and wireframe bones, false draws solid lit bones. The axis gizmo
        /// lines are drawn in both passes.
        /// </summary>
        private void DrawFrameBoneAndGismo(FrameDerived frame, bool forLines)
        {

            if (frame.isBoneFrame || frame.isVirtualBoneFrame)
            {
                // w is the frame's combined world matrix. It transforms the gizmo lines and is the
                // world transform for the bone geometry below.
                Matrix w = frame.CombinedTransformationMatrix;
                Matrix matrix2 = frame.CombinedTransformationMatrix * graphicWindow.matView * graphicWindow.matProj;
                // Begin and End bracket the three axis lines on the shared line object. Each line
                // runs from the frame origin to the second point of that axis's gizmo point pair,
                // transformed by w.
                graphicWindow.line_WD2.Begin();
                DrawLineFrom2PointsCliping(this.graphicWindow.line_WD2, gismoLineColorX.ToArgb(), this.graphicWindow, Microsoft.DirectX.Vector3.Empty, frame.designPurposeProperies.xAxisGismoPoints[1], w);
                DrawLineFrom2PointsCliping(this.graphicWindow.line_WD2, gismoLineColorY.ToArgb(), this.graphicWindow, Microsoft.DirectX.Vector3.Empty, frame.designPurposeProperies.yAxisGismoPoints[1], w);
                DrawLineFrom2PointsCliping(this.graphicWindow.line_WD2, gismoLineColorZ.ToArgb(), this.graphicWindow, Microsoft.DirectX.Vector3.Empty, frame.designPurposeProperies.zAxisGismoPoints[1], w);
                graphicWindow.line_WD2.End();
                if (forLines)
                {
                    if (drawBaseLine)
                    {
                        // Joint markers show outside modify and model modes, or inside them only
                        // for frames with a mesh. They never show during skin symmetry setting.
                        if (((!isInModifying && !isInModeling) || frame.hasMesh) && !frame.character.isInSkinSymmetrySetting)
                        {
                            float zoomRatioEx = frame.FreshThickness;
                            // Copies w and normalizes its three upper 3x3 rows. This removes any
                            // scale but keeps rotation and translation, so the size of the joint
                            // strips is set only by FreshThickness. Example: a row (2,0,0) becomes
                            // (1,0,0).
                            matrix2 = w;
                            Microsoft.DirectX.Vector3 col1 = new Microsoft.DirectX.Vector3(matrix2.M11, matrix2.M12, matrix2.M13);
                            Microsoft.DirectX.Vector3 col2 = new Microsoft.DirectX.Vector3(matrix2.M21, matrix2.M22, matrix2.M23);
                            Microsoft.DirectX.Vector3 col3 = new Microsoft.DirectX.Vector3(matrix2.M31, matrix2.M32, matrix2.M33);
                            col1.Normalize();
                            col2.Normalize();
                            col3.Normalize();
                            matrix2.M11 = col1.X;
                            matrix2.M12 = col1.Y;
                            matrix2.M13 = col1.Z;
                            matrix2.M21 = col2.X;
                            matrix2.M22 = col2.Y;
                            matrix2.M23 = col2.Z;
                            matrix2.M31 = col3.X;
                            matrix2.M32 = col3.Y;
                            matrix2.M33 = col3.Z;
                            // The uniform thickness scale is applied before the unscaled frame
                            // transform.
                            device.Transform.World = Matrix.Scaling(zoomRatioEx, zoomRatioEx, zoomRatioEx) * matrix2;
                            device.VertexFormat = VertexFormats.Diffuse | VertexFormats.Position;
                            // The nailed strip variants are used in two cases: the bone is
                            // selected on a character that is selected for animation design and
                            // allows bone selection, or the frame's current mark step is nailed.
                            if (((frame.designPurposeProperies.selected && this.isSelectedForAnimationDesign) && frame.character.canShowBoneSelection) || ((frame.currentMarkStep != null) && frame.currentMarkStep.isNailed))
                            {
                                // A line strip of n vertices has n-1 segments, hence Length - 1.
                                device.DrawUserPrimitives(PrimitiveType.LineStrip, boneJointVertsNailedX.Length - 1, boneJointVertsNailedX);
                                device.DrawUserPrimitives(PrimitiveType.LineStrip, boneJointVertsNailedY.Length - 1, boneJointVertsNailedY);
                                device.DrawUserPrimitives(PrimitiveType.LineStrip, boneJointVertsNailedZ.Length - 1, boneJointVertsNailedZ);
                            }
                            else
                            {
                                device.DrawUserPrimitives(PrimitiveType.LineStrip, boneJointVertsX.Length - 1, boneJointVertsX);
                                device.DrawUserPrimitives(PrimitiveType.LineStrip, boneJointVertsY.Length - 1, boneJointVertsY);
                                device.DrawUserPrimitives(PrimitiveType.LineStrip, boneJointVertsZ.Length - 1, boneJointVertsZ);
                            }
                        }
                    }
                }
                // Bone geometry is drawn in the frame's full combined space, scale included,
                // unlike the joint strips.
                device.Transform.World = w;
                // Three cases, in priority order. Non-virtual bones in swing-spin setting (or its
                // highlight) draw as lines, but only when drawBaseLine is on. Otherwise wireframe
                // mode draws lines: base lines on a non-ghost without solid bones, or a ghost
                // without solid ghost bones. Anything else draws solid triangles. So the first two
                // cases draw nothing in the solid pass, and the last draws nothing in the line
                // pass.
                if (this.drawBaseLine && !frame.isVirtualBoneFrame && (frame.designPurposeProperies.isBoneInSwingSpinStyleSeting || frame.designPurposeProperies.isBoneInSwingSpinStyleSetingHighlight))
                {
                    if (forLines)
                    {
                        device.VertexFormat = VertexFormats.Diffuse | VertexFormats.Normal | VertexFormats.Position;
                        FrameDerived.SetLineColor(frame);
                        // 12 line-list primitives read 24 vertices from boneVertsLine.
                        device.DrawUserPrimitives(PrimitiveType.LineList, 12, frame.designPurposeProperies.boneVertsLine);
                    }
                }
                else if ((this.drawBaseLine && !this.isGhost && !IsSolidBone) || (this.isGhost && !IsGhostSolidBone))
                {
                    if (forLines)
                    {
                        FrameDerived.SetLineColor(frame);
                        device.VertexFormat = VertexFormats.Diffuse | VertexFormats.Normal | VertexFormats.Position;
                        device.DrawUserPrimitives(PrimitiveType.LineList, 12, frame.designPurposeProperies.boneVertsLine);
                    }
                }
                else if (!forLines)
                {
                    // This vertex format has no Diffuse, so color comes from the material under
                    // lighting.
                    device.VertexFormat = VertexFormats.Normal | VertexFormats.Position;
                    // Lighting and fill mode are saved, forced to lit solid for the bone
                    // triangles, and restored after the draw, so later drawing sees the caller's
                    // state.
                    bool lighting = this.device.RenderState.Lighting;
                    this.device.RenderState.Lighting = true;
                    FillMode fillMode = this.device.RenderState.FillMode;
                    this.device.RenderState.FillMode = FillMode.Solid;
                    // The first match wins. Order: symmetry side flags; parent selection, then
                    // scaling selection (highlight before plain); bone or parent selection
                    // combined with support; support and virtual bones, split by whether the
                    // character is selected for animation design; else the character's selected or
                    // unselected material.
                    Microsoft.DirectX.Direct3D.Material material;
                    if (frame.designPurposeProperies.isSymmetryLeft)
                    {
                        material = boneSupportMaterial;
                    }
                    else if (frame.designPurposeProperies.isSymmetryRight)
                    {
                        material = boneCharacterUnSelectedMaterial;
                    }
                    else if (frame.designPurposeProperies.isSymmetryCenter)
                    {
                        material = boneSelectedForParentHighlightMaterial;
                    }
                    else if (frame.designPurposeProperies.isSelectedForParentHighlight)
                    {
                        material = boneSelectedForParentHighlightMaterial;
                    }
                    else if (frame.designPurposeProperies.isSelectedForParent)
                    {
                        material = boneSelectedForParentMaterial;
                    }
                    else if (frame.designPurposeProperies.isSelectedForScalingHighlight)
                    {
                        material = boneSelectedForScalingHighlightMaterial;
                    }
                    else if (frame.designPurposeProperies.isSelectedForScaling)
                    {
                        material = boneSelectedForScalingMaterial;
                    }
                    else if ((frame.designPurposeProperies.isBoneSelected || frame.designPurposeProperies.isParentBoneSelected) && frame.designPurposeProperies.isSupportBone)
                    {
                        material = boneSelectedAndSupportMaterial;
                    }
                    else if (frame.designPurposeProperies.isBoneSelected)
                    {
                        material = boneSelectedMaterial;
                    }
                    else if (frame.designPurposeProperies.isParentBoneSelected)
                    {
                        material = boneParentSelectedMaterial;
                    }
                    else if (frame.designPurposeProperies.isSupportBone && frame.character.isSelectedForAnimationDesign)
                    {
                        material = boneSupportMaterial;
                    }
                    else if (frame.designPurposeProperies.isSupportBone && !frame.character.isSelectedForAnimationDesign)
                    {
                        material = boneSupportMaterialDark;
                    }
                    else if (frame.isVirtualBoneFrame && frame.character.isSelectedForAnimationDesign)
                    {
                        material = boneVirtualMaterialSelected;
                    }
                    else if (frame.isVirtualBoneFrame && !frame.character.isSelectedForAnimationDesign)
                    {
                        material = boneVirtualMaterialUnselected;
                    }
                    else if (frame.character.isSelectedForAnimationDesign)
                    {
                        material = boneCharacterSelectedMaterial;
                    }
                    else
                    {
                        material = boneCharacterUnSelectedMaterial;
                    }
                    // Pinned frames, and frames being chosen as pin, get diffuse and ambient
                    // blended halfway toward pinnedFrameColor, plus the bone specular color and
                    // power.
                    if ((frame == pinnedFrame) || frame.designPurposeProperies.isSelectingForpinFrame)
                    {
                        Color param = material.Diffuse;
                        param = ColorOperator.Lerp(param, pinnedFrameColor, 0.5f);
                        material.Diffuse = param;
                        material.Ambient = material.Diffuse;
                        material.Specular = boneSpecularColor;
                        material.SpecularSharpness = boneSpecularPower;
                    }
                    // These checks run after the pin tint and replace the whole material when they
                    // match. The last match decides: symmetry branch over skin selection over bone
                    // selection.
                    if ((frame.designPurposeProperies.skinningSelected || frame.designPurposeProperies.selected) && this.isSelectedForAnimationDesign && (frame.character.canShowBoneSelection && !frame.character.isInSkinSymmetrySetting))
                    {
                        material = boneSelectedForScalingMaterial;
                    }
                    if (frame.designPurposeProperies.skinningSelected && !frame.character.isInSkinSymmetrySetting)
                    {
                        material = boneSkinSelectedMaterial;
                    }
                    if (frame.designPurposeProperies.inSymmetryBranch)
                    {
                        material = boneSelectedForScalingHighlightMaterial;
                    }
                    device.Material = material;
                    // 14 triangle-list primitives read 42 vertices from boneVertsTriangle.
                    device.DrawUserPrimitives(PrimitiveType.TriangleList, 14, frame.designPurposeProperies.boneVertsTriangle);
                    this.device.RenderState.Lighting = lighting;
                    this.device.RenderState.FillMode = fillMode;
                }
            }
            // Recursion runs for every frame, bone or not, so bones under non-bone frames are
            // still drawn.
            if (frame.FrameSibling != null)
            {
                DrawFrameBoneAndGismo((FrameDerived)frame.FrameSibling, forLines);
            }
            if (frame.FrameFirstChild != null)
            {
                DrawFrameBoneAndGismo((FrameDerived)frame.FrameFirstChild, forLines);
            }
        }

        /// <summary>
        /// Draws shadows for the mesh containers in the tree only when isRenderingShadow is set.
        /// </summary>
        public void RenderShadow()
        {
            if (this.isRenderingShadow)
            {
                this.RenderShadow(this.frameRoot);
            }
        }

         private void RenderShadow(FrameDerived frame)
        {
            // Walks the whole mesh container chain of this frame, not just the first container,
            // passing an identity matrix.
            for (MeshContainerDerived derived = (MeshContainerDerived)frame.MeshContainer; derived != null; derived = (MeshContainerDerived)derived.NextMeshContainder())
            {
                derived.RenderShadow(this.device, Microsoft.DirectX.Matrix.Identity);
            }
            if (frame.FrameSibling != null)
            {
                this.RenderShadow((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.RenderShadow((FrameDerived)frame.FrameFirstChild);
            }
        }
        /// <summary>
        /// Collects every hit bone, orders the hits with FrameDerived.SortClass built from the ray
        /// origin projectPt, and returns the first. Returns null when nothing is hit.
        /// </summary>
        public FrameDerived FindUnderCursorBone(Vector3 projectPt, Vector3 projectDir, bool excludeVirtualBone)
        {
            FrameDerived down = null;
            ArrayList ar = new ArrayList();
            this.FindUnderCursorBone(this.frameRoot, ar, projectPt, projectDir, excludeVirtualBone);
            if (ar.Count > 0)
            {
                ar.Sort(new FrameDerived.SortClass(projectPt));
                down = (FrameDerived)ar[0];
            }
            return down;
        }

        private void FindUnderCursorBone(FrameDerived frame, ArrayList ar, Vector3 projectPt, Vector3 projectDir, bool excludeVirtualBone)
        {
            // Real bone frames are always candidates. Virtual bones are candidates only in modify
            // or model mode and only when excludeVirtualBone is false. FrameDerived.IsUnderCursor
            // decides with the ray whether a candidate is hit.
            if ((frame.isBoneFrame || ((isInModifying || isInModeling) && frame.isVirtualBoneFrame && !excludeVirtualBone)) && FrameDerived.IsUnderCursor(frame, projectPt, projectDir))
            {
                ar.Add(frame);
            }
            if (frame.FrameSibling != null)
            {
                this.FindUnderCursorBone((FrameDerived)frame.FrameSibling, ar, projectPt, projectDir, excludeVirtualBone);
            }
            if (frame.FrameFirstChild != null)
            {
                this.FindUnderCursorBone((FrameDerived)frame.FrameFirstChild, ar, projectPt, projectDir, excludeVirtualBone);
            }
        }
        /// <summary>
        /// Clears bone and parent-bone selection across the tree, skipping frameExclude and its
        /// descendants. Then marks frame as selected and all its descendants as parent-selected. A
        /// null frame just clears the selection.
        /// </summary>
        public void SelectFrame(FrameDerived frame, FrameDerived frameExclude)
        {
            this.BeginDeselectFrame(frameExclude);
            if (frame != null)
            {
                frame.designPurposeProperies.isBoneSelected = true;
                if (frame.FrameFirstChild != null)
                {
                    this.SetSelectedFrameChildrenProperty((FrameDerived)frame.FrameFirstChild);
                }
            }
        }

        /// <summary>
        /// This starts at a first child and visits siblings as well as children, so it marks every
        /// descendant of the selected frame.
        /// </summary>
        private void SetSelectedFrameChildrenProperty(FrameDerived frame)
        {
            frame.designPurposeProperies.isParentBoneSelected = true;
            if (frame.FrameSibling != null)
            {
                this.SetSelectedFrameChildrenProperty((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.SetSelectedFrameChildrenProperty((FrameDerived)frame.FrameFirstChild);
            }
        }

        private void BeginDeselectFrame(FrameDerived frameExclude)
        {
            this.DeselectFrame(this.frameRoot, frameExclude);
        }

        /// <summary>
        /// The excluded frame keeps its flags and its whole subtree is skipped, but its siblings
        /// are still visited. With frameExclude null, every frame is cleared.
        /// </summary>
        private void DeselectFrame(FrameDerived frame, FrameDerived frameExclude)
        {
            if (frame != frameExclude)
            {
                frame.designPurposeProperies.isBoneSelected = false;
                frame.designPurposeProperies.isParentBoneSelected = false;
                if (frame.FrameFirstChild != null)
                {
                    this.DeselectFrame((FrameDerived)frame.FrameFirstChild, frameExclude);
                }
            }
            if (frame.FrameSibling != null)
            {
                this.DeselectFrame((FrameDerived)frame.FrameSibling, frameExclude);
            }
        }
        /// <summary>
        /// Same as SelectFrame, but sets the swing-spin setting flag instead of isBoneSelected. The
        /// deselect pass does not clear the swing-spin flag, so it persists on frames set earlier.
        /// </summary>
        public void SelectFrameForSwing(FrameDerived frame, FrameDerived frameExclude)
        {
            this.BeginDeselectFrame(frameExclude);
            if (frame != null)
            {
                frame.designPurposeProperies.isBoneInSwingSpinStyleSeting = true;
                if (frame.FrameFirstChild != null)
                {
                    this.SetSelectedFrameChildrenProperty((FrameDerived)frame.FrameFirstChild);
                }
            }
        }

        /// <summary>
        /// Clears every support flag (a null array, so nothing is excluded). Then marks each frame
        /// in allFrames for which FrameDerived.Contains returns true against any starting frame.
        /// Cost grows with allFrames times startingFrames; duplicates in startingFrames have no
        /// extra effect.
        /// </summary>
        public void SelectSupportFrame(ArrayList startingFrames)
        {
            BeginDeselectSupportFrame(null);
            foreach(FrameDerived f0 in allFrames)
            {
                foreach (FrameDerived f1 in startingFrames)
                {
                    if (FrameDerived.Contains(f1, f0))
                    {
                        f0.designPurposeProperies.isSupportBone = true;
                    }
                }
            }
        }

        /// <summary>
        /// Clears support flags outside the excluded subtrees, then marks frame and all its
        /// descendants as support bones.
        /// </summary>
        public void SelectSupportFrame(FrameDerived frame, params FrameDerived[] framesExclude)
        {
            BeginDeselectSupportFrame(framesExclude);
            if (frame != null)
            {
                frame.designPurposeProperies.isSupportBone = true;
                if (frame.FrameFirstChild != null)
                {
                    // With a single argument this call binds to the private overload, which marks
                    // the child, its siblings and all their descendants.
                    this.SelectSupportFrame((FrameDerived)frame.FrameFirstChild);
                }
            }
        }

        private void BeginDeselectSupportFrame(params FrameDerived[] framesExclude)
        {
            this.DeselectSupportFrameCascade(this.frameRoot, framesExclude);
        }

        /// <summary>
        /// framesExclude may be null, as it is from the ArrayList overload. A frame that matches
        /// keeps its flag, and its subtree is skipped.
        /// </summary>
        private void DeselectSupportFrameCascade(FrameDerived frame, params FrameDerived[] framesExclude)
        {
            bool goDeselect=true;
            if (framesExclude != null)
            {
                foreach (FrameDerived fe in framesExclude)
                {
                    if (frame == fe)
                    {
                        goDeselect = false;
                        break;
                    }
                }
            }
            if (goDeselect)
            {
                frame.designPurposeProperies.isSupportBone = false;
                if (frame.FrameFirstChild != null)
                {
                    this.DeselectSupportFrameCascade((FrameDerived)frame.FrameFirstChild, framesExclude);
                }
            }
            if (frame.FrameSibling != null)
            {
               this.DeselectSupportFrameCascade((FrameDerived)frame.FrameSibling, framesExclude);
            }
        }
        /// <summary>
        /// Clears support on frame and every descendant; the empty array excludes nothing. frame
        /// must not be null.
        /// </summary>
        public void DeselectSupportFrames(FrameDerived frame)
        {
            frame.designPurposeProperies.isSupportBone = false;
            if (frame.FrameFirstChild != null)
            {
                this.DeselectSupportFrameCascade((FrameDerived)frame.FrameFirstChild, new FrameDerived[]{});
            }

        }
        private void SelectSupportFrame(FrameDerived frame)
        {
            frame.designPurposeProperies.isSupportBone = true;
            if (frame.FrameSibling != null)
            {
                this.SelectSupportFrame((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.SelectSupportFrame((FrameDerived)frame.FrameFirstChild);
            }
        }

        /// <summary>
        /// Only one scale-highlight subtree exists at a time: the whole tree is cleared before
        /// frame and its descendants are marked.
        /// </summary>
        public void SelectScaleHighlightFrames(FrameDerived frame)
        {
            this.DeselectScaleHighlightFrame(this.frameRoot);
            if (frame != null)
            {
                frame.designPurposeProperies.isSelectedForScalingHighlight = true;
                if (frame.FrameFirstChild != null)
                {
                    this.SelectScaleHighlightFrameCascade((FrameDerived)frame.FrameFirstChild);
                }
            }
        }

        private void SelectScaleHighlightFrameCascade(FrameDerived frame)
        {
            frame.designPurposeProperies.isSelectedForScalingHighlight = true;
            if (frame.FrameSibling != null)
            {
                this.SelectScaleHighlightFrameCascade((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.SelectScaleHighlightFrameCascade((FrameDerived)frame.FrameFirstChild);
            }
        }
        private void DeselectScaleHighlightFrame(FrameDerived frame)
        {
            frame.designPurposeProperies.isSelectedForScalingHighlight = false;
            if (frame.FrameSibling != null)
            {
                this.DeselectScaleHighlightFrame((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.DeselectScaleHighlightFrame((FrameDerived)frame.FrameFirstChild);
            }
        }
        
        /// <summary>
        /// Collects every frame flagged for scaling, in traversal order: a frame, then its
        /// siblings' subtrees, then its own children.
        /// </summary>
        private ArrayList GetSelectedForScaleFrames()
        {
            ArrayList ar = new ArrayList();
            this.GetSelectedForScaleFrameCascade(this.frameRoot, ar);
            return ar;
        }

        private void GetSelectedForScaleFrameCascade(FrameDerived frame, ArrayList selectedForScaleFrames)
        {
            if (frame.designPurposeProperies.isSelectedForScaling)
            {
                selectedForScaleFrames.Add(frame);
            }
            if (frame.FrameSibling != null)
            {
                this.GetSelectedForScaleFrameCascade((FrameDerived)frame.FrameSibling, selectedForScaleFrames);
            }
            if (frame.FrameFirstChild != null)
            {
                this.GetSelectedForScaleFrameCascade((FrameDerived)frame.FrameFirstChild, selectedForScaleFrames);
            }
        }

        /// <summary>
        /// Adds to the existing scale selection rather than replacing it. oneFrameOnly flags just
        /// frame; otherwise its descendants are flagged too. The returned list holds every flagged
        /// frame in the tree, even when frame is null.
        /// </summary>
        public ArrayList SelecteScaleFrames(FrameDerived frame, bool oneFrameOnly)
        {
            if (frame != null)
            {
                frame.designPurposeProperies.isSelectedForScaling = true;
                if (!oneFrameOnly && frame.FrameFirstChild != null)
                {
                    this.SelecteScaleFrameCascade((FrameDerived)frame.FrameFirstChild);
                }
            }
            return this.GetSelectedForScaleFrames();
        }

        private void SelecteScaleFrameCascade(FrameDerived frame)
        {
            frame.designPurposeProperies.isSelectedForScaling = true;
            if (frame.FrameSibling != null)
            {
                this.SelecteScaleFrameCascade((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.SelecteScaleFrameCascade((FrameDerived)frame.FrameFirstChild);
            }
        }

        /// <summary>
        /// Mirror of SelecteScaleFrames that clears the flag. Frames flagged elsewhere stay
        /// selected and appear in the returned list.
        /// </summary>
        public ArrayList DeselecteScaleFrames(FrameDerived frame, bool oneFrameOnly)
        {
            if (frame != null)
            {
                frame.designPurposeProperies.isSelectedForScaling = false;
                if (!oneFrameOnly && (frame.FrameFirstChild != null))
                {
                    this.DeselecteScaleFrameCascade((FrameDerived)frame.FrameFirstChild);
                }
            }
            return this.GetSelectedForScaleFrames();
        }
        private void DeselecteScaleFrameCascade(FrameDerived frame)
        {
            frame.designPurposeProperies.isSelectedForScaling = false;
            if (frame.FrameSibling != null)
            {
                this.DeselecteScaleFrameCascade((FrameDerived)frame.FrameSibling);
            }
            if (frame.FrameFirstChild != null)
            {
                this.DeselecteScaleFrameCascade((FrameDerived)frame.FrameFirstChild);
            }
        }
        /// <summary>
        /// Returns null, not an empty list, when there is no bone action.
        /// </summary>
        public ArrayList GetEffectSteps()
        {
            ArrayList ar = null;
            if (this.boneAction != null)
            {
                ar=this.boneAction.GetEffectSteps();
            }
            return ar;
        }
       
        /// <summary>
        /// Primary embedded characters skip the frame matrix update, here and in the next overload.
        /// </summary>
        public override void UpdateFrameMatrices()
        {
            if (!this.isPrimaryEmbededCharacter)
            {
                this.UpdateFrameMatrices((FrameDerived)null);
            }
        }
        /// <summary>
        /// Starts from frameRoot under the character's Matrix with a unit parent scale.
        /// </summary>
        public void UpdateFrameMatrices(FrameDerived stopFrame)
        {
            if (!this.isPrimaryEmbededCharacter)
            {
                UpdateFrameMatrices(this.frameRoot, this.Matrix, new Vector3(1f, 1f, 1f), stopFrame);
            }
        }
        /// <summary>
        /// Sets frame's own matrix from the given combined matrix. Then re-propagates each direct
        /// child from frame.combinedMatToChildren and frame.vScale, skipping exludeChildFrame,
        /// whose subtree keeps its previous matrices. Unlike the parameterless overloads, this does
        /// not check isPrimaryEmbededCharacter.
        /// </summary>
        public void UpdateFrameMatrices(FrameDerived frame, Matrix CombinedMatrix, FrameDerived exludeChildFrame)
        {
            Update1SingleFrameMatrix(frame, CombinedMatrix);

            //Update its children
            for (FrameDerived child = (FrameDerived)frame.FrameFirstChild; child != null; child = (FrameDerived)child.FrameSibling)
            {
                if (child != exludeChildFrame)
                {
                    UpdateFrameMatrices(child, frame.combinedMatToChildren, frame.vScale, null, false, true);
                }
            }
        }
        /// <summary>
        /// Sets frame from CombinedMatrix, then hands its first child to the four-argument overload
        /// with no stop frame.
        /// </summary>
        public void UpdateFrameMatricesDownward(FrameDerived frame, Matrix CombinedMatrix)
        {
            Update1SingleFrameMatrix(frame, CombinedMatrix);
            if (frame.FrameFirstChild != null)
            {
                UpdateFrameMatrices((FrameDerived)frame.FrameFirstChild, frame.combinedMatToChildren, frame.vScale, null);
            }
        }
        /// <summary>
        /// Recomputes frame and everything below it from the parent's stored combinedMatToChildren
        /// and vScale, so the frame's current local matrix is used as is. A root frame uses the
        /// character Matrix and a unit scale.
        /// </summary>
        public void UpdateFrameMatricesDownwardWithKnownLocalMatrix(FrameDerived frame)
        {
            if (frame.parentFrame != null)
            {
                UpdateFrameMatrices(frame, frame.parentFrame.combinedMatToChildren, frame.parentFrame.vScale, null, false, true);
            }
            else
            {
                UpdateFrameMatrices(frame, this.Matrix, new Vector3(1f, 1f, 1f), null, false, true);
            }
        }
        /// <summary>
        /// The four-argument form passes false for both trailing flags.
        /// </summary>
        protected void UpdateFrameMatrices(FrameDerived frame, Matrix parentCombinedMatrix, Vector3 vScaleParent, FrameDerived stopFrame)
        {
            UpdateFrameMatrices(frame, parentCombinedMatrix, vScaleParent, stopFrame, false, false);
        }
       
        /// <summary>
        /// Re-poses bones after movedFrame gets a new combined matrix. frameToFix is
        /// lastHelpingFrame when movedFrame is deeper than it, else movedFrame's parent.
        /// lastHelpingFrame must not be null here.
        /// </summary>
        public void FixHelpingFrameMatrix_obselete(FrameDerived movedFrame, Matrix movedFrameNewCombinedMatrix)
        {   
            FrameDerived frameToFix;
            if (movedFrame.frameLevel > lastHelpingFrame.frameLevel)
	        {
		        frameToFix = lastHelpingFrame;
	        }
            else
	        {
                frameToFix = movedFrame.parentFrame;
	        }
            if (frameToFix != null)
            {
                // Keeps frameToFix's pose relative to movedFrame: the inverse takes frameToFix's
                // combined matrix into movedFrame's old space, and the new matrix takes it back
                // out. If the new matrix equals the old one, the product is frameToFix's current
                // combined matrix.
                Matrix newLocalTheFixedFrame = frameToFix.CombinedTransformationMatrix * Matrix.Invert(movedFrame.CombinedTransformationMatrix) * movedFrameNewCombinedMatrix;
                //Update the matrices of the direct child bone frames and their child frames.
                FrameDerived[] directBoneChildren = FrameDerived.FindDirectChildBoneFrames(frameToFix, true);
                foreach (FrameDerived child in directBoneChildren)
                {
                    // Each direct bone child gets the same treatment relative to frameToFix's new
                    // matrix, then its subtree is recomputed downward from the result.
                    Matrix cm = child.CombinedTransformationMatrix * Matrix.Invert(frameToFix.CombinedTransformationMatrix) * newLocalTheFixedFrame;
                    UpdateFrameMatricesDownward(child, cm);
                }              
            }
            else
            {
                // With no frame to fix, the root's TransformMatrixPrev is solved by removing the
                // root scale on the left and the character Matrix on the right from the requested
                // combined matrix. Then the whole tree is updated.
                frameRoot.TransformMatrixPrev = Matrix.Invert(Matrix.Scaling(frameRoot.vScale)) * movedFrameNewCombinedMatrix * Matrix.Invert(this.Matrix);
                UpdateFrameMatrices();
            }
        }
        /// <summary>
        /// Clearing baseMatrxSave also stops UpdateAsMainCharacter from restoring baseMatrix and
        /// VScale on its next call.
        /// </summary>
        public void ClearBindingInfo()
        {
            this.firstBindingFrame = null;
            this.secondBindingFrame = null;
            this.thirdBindingFrame = null;
            this.firstBindingFramePrev = null;
            this.secondBindingFramePrev = null;
            this.thirdBindingFramePrev = null;
            this.baseMatrxSave = null;

        }
        public void ResetFrameSettingStep()
        {
            foreach (FrameDerived frame in this.allFrames)
            {
                frame.ResetCurrentStep();
            }
        }
        /// <summary>
        /// Starts at frameRoot. Frames are only changed while isInModeling is set.
        /// </summary>
        public void UpdateOnDesignMode(bool skinMode)
        {
            this.UpdateOnDesignMode((Microsoft.DirectX.Direct3D.Frame)this.frameRoot, skinMode);
        }
        /// <summary>
        /// Visits children before siblings. Outside modeling mode the walk still covers the tree
        /// but changes nothing.
        /// </summary>
        public void UpdateOnDesignMode(Microsoft.DirectX.Direct3D.Frame frame, bool skinMode)
        {
            if (isInModeling)
            {
                FrameDerived frameD = (FrameDerived)frame;
                if (frame.MeshContainer != null)
                {
                    MeshContainerDerived curMesh = (MeshContainerDerived)frame.MeshContainer;
                    curMesh.UpdateOnDesignMode(frameD, skinMode);
                }
            }
            if (frame.FrameFirstChild != null)
            {
                this.UpdateOnDesignMode(frame.FrameFirstChild, skinMode);
            }
            if (frame.FrameSibling != null)
            {
                this.UpdateOnDesignMode(frame.FrameSibling, skinMode);
            }
        }
        public virtual void ResetBeforeAnimationStart()
        {
            
        }
        public void Update(float animationTimePos, BaseSoundManager soundManager, Microsoft.DirectX.Matrix matView, 
            bool isGoFree,  bool canPlaySound, bool canBlend, bool canBlendPosition, bool canBlendStartPosition, 
            bool maintainPosition)
        {
            this.Update(animationTimePos, soundManager,matView, isGoFree,false, canPlaySound, canBlend, 
                canBlendPosition, canBlendStartPosition,maintainPosition);
        }
        /// <summary>
        /// Same as Update, but runs the inner update with isDummyUpdateAtAnimationEnd set to true.
        /// </summary>
        public void DummyUpdateAtAnimationEnd(float animationTimePos, BaseSoundManager soundManager, Microsoft.DirectX.Matrix matView, 
            bool isGoFree, bool canPlaySound, bool canBlend, bool canBlendPosition, bool canBlendStartPosition, 
            bool maintainPosition)
        {
            this.Update(animationTimePos, soundManager,matView, isGoFree,true,canPlaySound, canBlend, 
                canBlendPosition, canBlendStartPosition, maintainPosition);
        }
        private void Update(float animationTimePos, BaseSoundManager soundManager, Microsoft.DirectX.Matrix matView, 
            bool isGoFree, bool isDummyUpdateAtAnimationEnd, bool canPlaySound, bool canBlend, bool canBlendPosition, bool canBlendStartPosition, 
            bool maintainPosition)
        {
            // The flag is true only for the duration of the inner update and is reset afterwards.
            // If the inner call throws, it is not reset.
            this.isDummyUpdateAtAnimationEnd = isDummyUpdateAtAnimationEnd;
            // Rounds the time to the nearest integer reading for non-negative times: 3.4 gives 3,
            // 3.5 gives 4. For negative times the cast truncates toward zero, so -0.7 gives 0.
            int newTimeScalerReading = (int)(animationTimePos + 0.5f);
            this.Update(animationTimePos, newTimeScalerReading, soundManager, matView, isGoFree, canPlaySound, canBlend, 
                canBlendPosition, canBlendStartPosition,maintainPosition);
            this.isDummyUpdateAtAnimationEnd = false;
        }
        private void Update(float animationTimePos, int newTimeScalerReading, BaseSoundManager soundManager, Microsoft.DirectX.Matrix matView, bool isGoFree, bool canPlaySound, 
            bool canBlend, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
        {
            // Primary embedded characters are not updated. Blending characters take a separate
            // path that does not receive the sound, blend or maintainPosition flags.
            if (!this.isPrimaryEmbededCharacter)
            {
                if (this.isAnimationBlendingCharacter)
                {
                    this.UpdateAsAnimationBlendingCharacter(animationTimePos, newTimeScalerReading, soundManager, matView, isGoFree);
                }
                else
                {
                    this.UpdateAsMainCharacter(animationTimePos, newTimeScalerReading, soundManager, matView, 
                        isGoFree,canPlaySound, canBlend, canBlendPosition, canBlendStartPosition, maintainPosition);
                }
            }
        }

        protected virtual void UpdateAsMainCharacter(float animationTimePos, int newTimeScalerReading, BaseSoundManager soundManager, 
            Microsoft.DirectX.Matrix matView, bool isGoFree, bool canPlaySound, bool canBlend, bool canBlendPosition, 
            bool canBlendStartPosition, bool maintainPosition)
        {
           // baseOrig is the position before this update: the translation of the position frame's
           // combined matrix when an action exists, else Position. The maintainPosition step below
           // measures drift against it.
           Vector3 baseOrig = this.Position;
            if (this.boneAction != null)
            {
                baseOrig = new Vector3(this.boneAction.positionFrame.CombinedTransformationMatrix.M41,
                    this.boneAction.positionFrame.CombinedTransformationMatrix.M42, this.boneAction.positionFrame.CombinedTransformationMatrix.M43);
            }
        
            if ((this.boneAction != null) && (this.boneAction.positionAction.steps.Count > 0))
            {
                // Restores the baseMatrix and VScale saved after the previous call's
                // UpdateCharacter, so UpdateCharacter starts each tick from those stored values.
                if(this.baseMatrxSave!=null)
                {
                    this.baseMatrix = this.baseMatrxSave.matrix;
                    this.VScale = this.scaleSave;
                }
                this.UpdateCharacter(animationTimePos, false, true, true, newTimeScalerReading,
                    ref this.timeScalerReadingSaved, isGoFree);
                // Stores the position frame's matrix before blending runs, then saves the base
                // matrix and scale for the next call's restore.
                this.posFrameCombinMatBeforeBlending = boneAction.positionFrame.CombinedTransformationMatrix;
                this.baseMatrxSave = new ReferenceMatrix(this.baseMatrix);
                this.scaleSave = this.VScale;
                if (this.boneAction.isPrimary)
                {
                    // Sound plays only for primary actions and only when allowed, using the
                    // action's seconds per time scale.
                    if (canPlaySound)
                    {
                        this.PlaySound(null, animationTimePos, this.boneAction.secondsPerTimeScale, matView, 0);
                    }

                }
            }
            else
            {
                // Without position steps, each frame's current TransformationMatrix is copied into
                // TransformMatrixPrev before the whole tree is recomputed.
                foreach (FrameDerived frame in this.allFrames)
                {
                    frame.TransformMatrixPrev = frame.TransformationMatrix;
                }
                this.UpdateFrameMatrices();
            }
            // Blending runs on both paths, after the frame matrices are updated.
            this.BlendAsMainCharacter(this.animationBlendingPos, canBlendStartMatrix, this.characterAnimationStartMatrixBlendingPos, 
                this.embededAnimationBlendingObjects, canBlend, canBlendPosition, canBlendStartPosition);
            // Applies only when there is a current action step that is not attached to a frame.
            if(maintainPosition && currentActionStep!=null && currentActionStep.frameAttachTo==null)
            {
                if (this.boneAction != null)
                {
                    Vector3 positionFramePosition = new Vector3(this.boneAction.positionFrame.CombinedTransformationMatrix.M41,
                        this.boneAction.positionFrame.CombinedTransformationMatrix.M42, this.boneAction.positionFrame.CombinedTransformationMatrix.M43);

                    // Horizontal drift of the position frame is cancelled by moving the character
                    // back; vertical movement is kept. Example: baseOrig (2,0,5) and a new
                    // position (3,1,5) give a diff of (1,0,0), so Position moves by -1 on X.
                    Vector3 diff = positionFramePosition - baseOrig;
                    diff.Y = 0;
                    this.Position -= diff;
 
                }
                else
                {
                    // Without a bone action, baseOrig is the Position read at the start, so this
                    // undoes any change made to Position during the update.
                    this.Position = baseOrig;
                }
                this.ClearBindingInfo();
            }
        }
    }

}
