/*
 * Keeps the time-ordered position steps of a bone action and rebases their matrices when the
 * character moves. GetPositionFrameDesiredMatrix builds a target frame from the current and stored
 * start frames. The Adjust methods pass that target to TransformStepBaseMatrix, which applies the
 * inverse-old-times-new change to the steps of each listed bone action.
 * SetStepStaticFixedBaseMatrix snapshots each step's base matrix, horizontal speed and attach
 * matrix; RestoreStepStaticBaseMatrixFromFixed puts them back and resets offSetMatrix. The
 * animation-start adjustment reads from that snapshot, so the snapshot must be taken first, and
 * sorting also recomputes each step's bindingChanged flag.
 */
using Microsoft.DirectX;
using System;
using System.Collections;

namespace LanlaNor
{
    public class PositionAction : BaseStepContainer
    {
        public static Matrix GetPositionFrameDesiredMatrix(
            BoneAction boneAction,
            Matrix currentPositionFrameMat, ref Matrix positionFrameStartMat,
            bool lineupToCurrentPosition,
            bool checkSecondDirection)
        {
            // Normalizing each axis row gives it unit length and strips scale from the current
            // frame, so the copies and comparisons below carry rotation without scale. The
            // translation in row four is left as it is.
            Vector3 vAxis1 = new Vector3(currentPositionFrameMat.M11, currentPositionFrameMat.M12, currentPositionFrameMat.M13);
            Vector3 vAxis2 = new Vector3(currentPositionFrameMat.M21, currentPositionFrameMat.M22, currentPositionFrameMat.M23);
            Vector3 vAxis3 = new Vector3(currentPositionFrameMat.M31, currentPositionFrameMat.M32, currentPositionFrameMat.M33);

            vAxis1.Normalize();
            vAxis2.Normalize();
            vAxis3.Normalize();

            currentPositionFrameMat.M11 = vAxis1.X;
            currentPositionFrameMat.M12 = vAxis1.Y;
            currentPositionFrameMat.M13 = vAxis1.Z;
            currentPositionFrameMat.M21 = vAxis2.X;
            currentPositionFrameMat.M22 = vAxis2.Y;
            currentPositionFrameMat.M23 = vAxis2.Z;
            currentPositionFrameMat.M31 = vAxis3.X;
            currentPositionFrameMat.M32 = vAxis3.Y;
            currentPositionFrameMat.M33 = vAxis3.Z;

            // The start matrix is a ref parameter, so this normalization is written back to the
            // caller. AdjustActionStepBaseMatrixByCharacterCurrentPosAsFirstStepPos then uses that
            // normalized copy as the old matrix in TransformStepBaseMatrix.
            Vector3 vStartAxis1 = new Vector3(positionFrameStartMat.M11, positionFrameStartMat.M12, positionFrameStartMat.M13);
            Vector3 vStartAxis2 = new Vector3(positionFrameStartMat.M21, positionFrameStartMat.M22, positionFrameStartMat.M23);
            Vector3 vStartAxis3 = new Vector3(positionFrameStartMat.M31, positionFrameStartMat.M32, positionFrameStartMat.M33);

            vStartAxis1.Normalize();
            vStartAxis2.Normalize();
            vStartAxis3.Normalize();

            positionFrameStartMat.M11 = vStartAxis1.X;
            positionFrameStartMat.M12 = vStartAxis1.Y;
            positionFrameStartMat.M13 = vStartAxis1.Z;
            positionFrameStartMat.M21 = vStartAxis2.X;
            positionFrameStartMat.M22 = vStartAxis2.Y;
            positionFrameStartMat.M23 = vStartAxis2.Z;
            positionFrameStartMat.M31 = vStartAxis3.X;
            positionFrameStartMat.M32 = vStartAxis3.Y;
            positionFrameStartMat.M33 = vStartAxis3.Z;

            Matrix desiredFrameMat;

            // Without horizontal-style adjusting, the normalized current frame is the result and
            // the two flags are ignored.
            if (!boneAction.isHorizontalStylePositionFrameAdjusting)
            {
                desiredFrameMat = currentPositionFrameMat;

            }
            else
            {
                desiredFrameMat = positionFrameStartMat;
                // Takes the current frame's translation so the result sits where the character is
                // now, while the start frame's orientation stays the base for the turn.
                if (lineupToCurrentPosition)
                {
                    desiredFrameMat.M41 = currentPositionFrameMat.M41;
                    desiredFrameMat.M42 = currentPositionFrameMat.M42;
                    desiredFrameMat.M43 = currentPositionFrameMat.M43;
                }
                Matrix startFrameMat = desiredFrameMat;
                // The main direction is mapped through both frames and flattened onto the XZ plane
                // by zeroing Y, so the turn depends only on heading, not on tilt.
                Vector3 v1 = Vector3.TransformNormal(boneAction.positionFrameDirectionMain, currentPositionFrameMat);
                v1.Y = 0;
                Vector3 v2 = Vector3.TransformNormal(boneAction.positionFrameDirectionMain, positionFrameStartMat);
                v2.Y = 0;
                // The value My3DUtil returns for the two flattened directions is used as the
                // rotation about world Y applied to the start frame.
                float fSin = My3DUtil.GetAngleBetweenTwoVectors(v2, v1, new Vector3(0, 1, 0));
                desiredFrameMat = My3DUtil.GetRotatedMatrix(startFrameMat, new Vector3(0, 1, 0), false, fSin);
                // If the second direction in the turned frame points against its direction in the
                // current frame (a negative dot product, e.g. -0.8), the start frame is turned
                // instead by the same amount plus π, a further half turn about Y.
                if (checkSecondDirection)
                {
                    Vector3 vSecondDirectionNow = Vector3.TransformNormal(boneAction.positionFrameDirectionSecond, desiredFrameMat);
                    Vector3 vSecondDirectionOld = Vector3.TransformNormal(boneAction.positionFrameDirectionSecond, currentPositionFrameMat);
                    if (Vector3.Dot(vSecondDirectionNow, vSecondDirectionOld) < 0)
                    {
                        desiredFrameMat = My3DUtil.GetRotatedMatrix(startFrameMat, new Vector3(0, 1, 0), false, fSin + (float)System.Math.PI);
                    }
                }
            }
            return desiredFrameMat;
        }


        /// <summary>
        /// Maps int keys to StepPosition pairs; Clone copies each entry into a new table.
        /// </summary>
        public System.Collections.Hashtable stepPositionHashtable = new System.Collections.Hashtable();
        /// <summary>
        /// Accumulates every matrix applied by TranslationStepBaseMatrix and
        /// TransformActionStepBaseMatrix. RestoreStepStaticBaseMatrixFromFixed resets it to
        /// identity, and Clone copies it.
        /// </summary>
        private Microsoft.DirectX.Matrix offSetMatrix = Matrix.Identity;
        public Microsoft.DirectX.Matrix OffSetMatrix
        {
            get
            {
                return offSetMatrix;
            }
        }

        public ArrayList freeFallGroups = new ArrayList();

        public PositionAction(BoneAction boneAction)
        {
            this.boneAction = boneAction;
        }

        /// <summary>
        /// Builds a copy bound to the given bone action: free-fall groups, step-position entries
        /// and steps are cloned, and each step is cloned with the new action passed as its
        /// container. offSetMatrix and canMoveFirstStep are copied as values. The step-position
        /// table is rebuilt inside the step loop, so with no steps the copy keeps an empty table.
        /// </summary>
        public PositionAction Clone(BoneAction boneAction)
        {
            PositionAction clonePositionAction = new PositionAction(boneAction);
            clonePositionAction.canMoveFirstStep = this.canMoveFirstStep;
            clonePositionAction.offSetMatrix = this.offSetMatrix;
            foreach (FreeFallGroup group in freeFallGroups)
            {
                clonePositionAction.freeFallGroups.Add(group.Clone());
            }
            // The foreach casts each step to BoneActionStep, so every entry must be one.
            foreach (BoneActionStep step in steps)
            {
                PositionAction.StepPosition pos;
                if ((object)stepPositionHashtable != null)
                {
                    Hashtable newHashtable = new Hashtable();
                    foreach (int key in stepPositionHashtable.Keys)
                    {
                        pos = ((PositionAction.StepPosition)stepPositionHashtable[key]).Clone();
                        newHashtable.Add(key, pos);
                    }
                    clonePositionAction.stepPositionHashtable = newHashtable;
                }
                clonePositionAction.steps.Add(step.Clone(clonePositionAction));
            }
            return clonePositionAction;
        }
        /// <summary>
        /// Relies on steps being sorted ascending: it scans forward and keeps the last step whose
        /// reading is at or below the given time, stopping at the first later one. Example:
        /// readings 0, 10, 20 and time 15 give index 1; a time below 0 gives null and -1.
        /// </summary>
        public void GetCurrentStep(float timeScaleReading, out BoneActionStep currentStep, out int currentStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            for (int i = 0; i < steps.Count; i++)
            {
                BoneActionStep step1 = (BoneActionStep)steps[i];
                if (step1.timeScaleReading > timeScaleReading)
                {
                    return;
                }
                currentStepSquenceNo = i;
                currentStep = step1;
            }
        }
        /// <summary>
        /// A next step is reported only when a current step exists and is not the last. A time
        /// before the first step therefore yields no next step either, even though one exists.
        /// </summary>
        public void GetCurrentAndNextSteps(
            float timeScaleReading,
            out BoneActionStep currentStep,
            out int currentStepSquenceNo,
            out BoneActionStep nextStep,
            out int nextStepSquenceNo
        )
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentStep(timeScaleReading, out currentStep, out currentStepSquenceNo);
            if (currentStep != null)
            {
                if (currentStepSquenceNo < steps.Count - 1)
                {
                    nextStepSquenceNo = currentStepSquenceNo + 1;
                    nextStep = (BoneActionStep)steps[nextStepSquenceNo];
                }
            }
        }
        /// <summary>
        /// The previous step is the one just before the current one, so it is set only when the
        /// current index is above 0. Example: readings 0, 10, 20 at time 25 give previous 1,
        /// current 2 and no next.
        /// </summary>
        public void GetPrevAndCurrentAndNextSteps(
            float timeScaleReading,
            out BoneActionStep prevStep,
            out int prevStepSquenceNo,
            out BoneActionStep currentStep,
            out int currentStepSquenceNo,
            out BoneActionStep nextStep,
            out int nextStepSquenceNo
        )
        {

            prevStep = null;
            prevStepSquenceNo = -1;
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentAndNextSteps(timeScaleReading, out currentStep, out currentStepSquenceNo, out nextStep, out nextStepSquenceNo);
            if (currentStep != null)
            {
                if (currentStepSquenceNo > 0)
                {
                    prevStepSquenceNo = currentStepSquenceNo - 1;
                    prevStep = (BoneActionStep)steps[prevStepSquenceNo];
                }
            }
        }


        /// <summary>
        /// Replaces the base sort so that, after ordering by reading, each step's bindingChanged
        /// flag is recomputed against the step before it. The first step is always marked changed
        /// because nothing precedes it. Any SetStep or DeleteStep on this container therefore
        /// refreshes these flags.
        /// </summary>
        public override void SortStepsByTime()
        {
            steps.Sort(new BasicStep.StepSortClass());

            for (int i = 0; i < steps.Count; i++)
            {
                BoneActionStep step = (BoneActionStep)steps[i];
                if (i == 0)
                {
                    step.bindingChanged = true;
                    continue;
                }
                BoneActionStep prevStep = (BoneActionStep)steps[i - 1];

                step.bindingChanged = IsBindingChanged(step, prevStep);
            }

            if (boneAction != null)
            {
                boneAction.SortTime();
            }
        }

        /// <summary>
        /// Treats the two steps' three binding start frames as unordered sets. A different count of
        /// non-null entries means changed. Otherwise each non-null frame of step1 must match some
        /// non-null frame of step2, where either one containing the other counts as a match.
        /// Example: {A, null, null} against {null, B, null}, with B containing A, is unchanged.
        /// </summary>
        private bool IsBindingChanged(BoneActionStep step1, BoneActionStep step2)
        {
            FrameDerived[] bindings1 = new FrameDerived[3];
            bindings1[0] = step1.firstBindingStartFrame;
            bindings1[1] = step1.secondBindingStartFrame;
            bindings1[2] = step1.thirdBindingStartFrame;
            FrameDerived[] bindings2 = new FrameDerived[3];
            bindings2[0] = step2.firstBindingStartFrame;
            bindings2[1] = step2.secondBindingStartFrame;
            bindings2[2] = step2.thirdBindingStartFrame;
            int c1 = 0;
            int c2 = 0;
            for (int i1 = 0; i1 < 3; i1++)
            {
                if ((object)bindings1[i1] != null)
                {
                    c1++;
                }
                if ((object)bindings2[i1] != null)
                {
                    c2++;
                }
            }
            if (c1 != c2)
            {
                return true;
            }
            for (int i1 = 0; i1 < 3; i1++)
            {
                if ((object)bindings1[i1] != null)
                {
                    bool found = false;
                    for (int j = 0; j < 3; j++)
                    {
                        if ((object)bindings2[j] != null)
                        {
                            if (FrameDerived.Contains(bindings1[i1], bindings2[j])
                            || FrameDerived.Contains(bindings2[j], bindings1[i1]))
                            {
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Puts back the snapshot taken by SetStepStaticFixedBaseMatrix and clears the accumulated
        /// offset. The attach matrix is wrapped in a new ReferenceMatrix, so the step and the
        /// snapshot hold separate objects.
        /// </summary>
        public void RestoreStepStaticBaseMatrixFromFixed()
        {
            foreach (BoneActionStep step in steps)
            {
                step.BaseMatrixStatic = step.baseMatrixStaticFixed;
                step.speedH = step.speedHStaticFixed;
                step.attachFrameCombinedMatrix =
                    step.attachFrameCombinedMatrixStaticFixed != null ?
                    new ReferenceMatrix(step.attachFrameCombinedMatrixStaticFixed.matrix) : null;
            }
            offSetMatrix = Matrix.Identity;
        }

        /// <summary>
        /// Snapshots each step's current base matrix, horizontal speed and attach matrix into the
        /// StaticFixed fields. The attach matrix gets its own ReferenceMatrix, or null when the
        /// step has none.
        /// </summary>
        public void SetStepStaticFixedBaseMatrix()
        {
            foreach (BoneActionStep step in steps)
            {
                step.baseMatrixStaticFixed = step.baseMatrixStatic;
                step.speedHStaticFixed = step.speedH;
                step.attachFrameCombinedMatrixStaticFixed =
                    step.attachFrameCombinedMatrix != null ?
                    new ReferenceMatrix(step.attachFrameCombinedMatrix.matrix) : null;
            }
        }
        /// <summary>
        /// Makes sure this action's bone action is in the list: the list is created when null, and
        /// otherwise the bone action is added to the caller's own list. It then applies matNew to
        /// each listed action's three binding positions and to its steps. Steps attached to a frame
        /// keep their base matrix and horizontal speed.
        /// </summary>
        private void TransformStepBaseMatrix(
            ArrayList boneActions,
            Matrix oldMat, Matrix newMat,
            bool isForAnimationStarting
        )
        {
            if (boneActions == null)
            {
                boneActions = new ArrayList();
            }
            bool found = false;
            foreach (BoneAction ba in boneActions)
            {
                if (ba.positionAction == this)
                {
                    found = true;
                }
            }
            if (!found)
            {
                boneActions.Add(boneAction);
            }
            // With DirectX row-vector order, inverse(old) * new takes a point placed relative to
            // the old frame to the same place relative to the new one. Example: old translation
            // (1,0,0) and new translation (3,0,0), with no rotation, give a translation of
            // (2,0,0).
            Matrix matNew = Matrix.Invert(oldMat) * newMat;

            foreach (BoneAction ba in boneActions)
            {
                ba.character.firstBindingFramePrevPos.TransformCoordinate(matNew);
                ba.character.secondBindingFramePrevPos.TransformCoordinate(matNew);
                ba.character.thirdBindingFramePrevPos.TransformCoordinate(matNew);

                foreach (BoneActionStep step in ba.positionAction.steps)
                {
                    // At animation start the change is applied to the StaticFixed snapshot, so
                    // repeating it with a new target replaces earlier moves rather than
                    // compounding them. When the attach snapshot is null, the attach matrix is
                    // left unchanged.
                    if (isForAnimationStarting)
                    {
                        if ((object)step.frameAttachTo == null)
                        {
                            step.BaseMatrixStatic = step.baseMatrixStaticFixed * matNew;
                            step.speedH = Vector3.TransformNormal(step.speedHStaticFixed, matNew);
                        }
                        if (step.attachFrameCombinedMatrix != null
                            && step.attachFrameCombinedMatrixStaticFixed != null)
                        {
                            step.attachFrameCombinedMatrix =
                                new ReferenceMatrix(
                                    step.attachFrameCombinedMatrixStaticFixed.matrix * matNew);
                        }

                    }
                    else
                    {
                        // In this branch the change compounds onto the values each step holds now.
                        if ((object)step.frameAttachTo == null)
                        {
                            step.BaseMatrixStatic = step.baseMatrixStatic * matNew;
                            step.speedH = Vector3.TransformNormal(step.speedH, matNew);
                        }
                        if (step.attachFrameCombinedMatrix != null)
                        {
                            step.attachFrameCombinedMatrix =
                                new ReferenceMatrix(
                                    step.attachFrameCombinedMatrix.matrix * matNew);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when there are no steps. It rebases all steps so the first step's stored
        /// position frame lines up with the position frame now (or with its blend frame when
        /// blending), facing the current heading. With ground restoring requested, or when the
        /// action has binding steps, the target height is set to the designed height above the
        /// ground under it. It reads from the StaticFixed snapshot, so SetStepStaticFixedBaseMatrix
        /// must have run first.
        /// </summary>
        public void AdjustActionStepBaseMatrixByCharacterCurrentPosAsFirstStepPos(
            ArrayList boneActions,
            bool restoreToDesignedGroundHeight,
            bool isForAnimationBlendingCharacter
            )
        {
            if (steps.Count > 0)
            {
                Matrix posFrameComb;
                if (isForAnimationBlendingCharacter)
                {
                    posFrameComb = boneAction.positionFrame.animationBlendFrame.CombinedTransformationMatrix;
                }
                else
                {
                    posFrameComb = boneAction.positionFrame.CombinedTransformationMatrix;
                }
                Matrix posMatFrame = boneAction.positionFrameFirstStepCombineMatrix;
                Matrix desiredPosMat =
                    GetPositionFrameDesiredMatrix(boneAction, posFrameComb, ref posMatFrame, true, true);
                if (restoreToDesignedGroundHeight || boneAction.hasBindingSteps)
                {
                    float ySuffering = boneAction.positionFrameFirstStepToGroundHeight;
                    Vector3 v = new Vector3(desiredPosMat.M41, desiredPosMat.M42, desiredPosMat.M43);
                    float y = desiredPosMat.M42;
                    // Example: y 5, ground 2 and designed height 1 give an offset of 3, so y
                    // becomes 5 + (1 - 3) = 3, one unit above the ground.
                    float groundHeight = boneAction.character.graphicWindow.GroundHeightField(v).height;
                    float offsetFromDesignHeight = y - groundHeight;
                    desiredPosMat.M42 = y + (ySuffering - offsetFromDesignHeight);
                }

                TransformStepBaseMatrix(boneActions, posMatFrame, desiredPosMat, true);
            }
        }

        /// <summary>
        /// Incremental counterpart of the method above: the target comes from the current position
        /// frame against the given previous frame, and the change compounds onto the steps' present
        /// matrices. CombinedTransformationMatrix is read only after UpdateFrameMatrices has run.
        /// </summary>
        public void AdjustActionStepBaseMatrixFromCharacterCurrentPosition(
            ArrayList boneActions,
            Matrix positionFramePrevMat,
            bool restoreToDesignedGroundHeight
            )
        {
            if (steps.Count > 0)
            {
                boneAction.character.UpdateFrameMatrices();

                Matrix posFrameComb = boneAction.positionFrame.CombinedTransformationMatrix;

                Matrix desiredPosMat =
                    GetPositionFrameDesiredMatrix(boneAction, posFrameComb, ref positionFramePrevMat, true, true);
                // The height is taken from the character's position frame matrix before blending,
                // not from the computed target.
                if (restoreToDesignedGroundHeight || boneAction.hasBindingSteps)
                {
                    desiredPosMat.M42 =
                        boneAction.character.posFrameCombinMatBeforeBlending.M42;
                }

                TransformStepBaseMatrix(boneActions, positionFramePrevMat, desiredPosMat, false);
            }
        }


        /// <summary>
        /// Multiplies positions, static positions, gravity and both speeds by the factor; e.g.
        /// scale 2 turns a position (1, 0, 3) into (2, 0, 6). offSetMatrix is not changed.
        /// </summary>
        public void ScaleStepPhisicalSize(float scale)
        {
            foreach (BoneActionStep step in steps)
            {
                Vector3 currentPosition = step.Position;
                currentPosition *= scale;
                step.Position = currentPosition;

                Vector3 staticPosition = step.PositionStatic;
                staticPosition *= scale;
                step.PositionStatic = staticPosition;

                step.gravity *= scale;
                step.speedH *= scale;
                step.speedV *= scale;
            }
        }
        /// <summary>
        /// Shifts the base translation of unattached steps directly in the field and moves attach
        /// matrices by the same offset. TransformNormal ignores translation, so speedH keeps its
        /// value.
        /// </summary>
        public void TranslationStepBaseMatrix(Vector3 vMoved)
        {
            Matrix mat = Matrix.Translation(vMoved);
            foreach (BoneActionStep step in steps)
            {
                if ((object)step.frameAttachTo == null)
                {
                    step.baseMatrixStatic.M41 += vMoved.X;
                    step.baseMatrixStatic.M42 += vMoved.Y;
                    step.baseMatrixStatic.M43 += vMoved.Z;

                }
                step.speedH = Vector3.TransformNormal(step.speedH, mat);
                if (step.attachFrameCombinedMatrix != null)
                {
                    // When the frame a step is attached to belongs to a character whose action has
                    // binding steps, the attach matrix keeps its old height and moves only
                    // horizontally.
                    float y = step.attachFrameCombinedMatrix.matrix.M42;
                    step.attachFrameCombinedMatrix = new ReferenceMatrix(step.attachFrameCombinedMatrix.matrix * mat);
                    if (
                        (object)step.frameAttachTo != null
                        && step.frameAttachTo.character.boneAction != null
                        && step.frameAttachTo.character.boneAction.hasBindingSteps)
                    {
                        step.attachFrameCombinedMatrix.matrix.M42 = y;
                    }
                }
            }
            offSetMatrix = offSetMatrix * mat;
        }


        // transform step's matrices when character's transformationMatrix is changed.
        public void TransformActionStepBaseMatrix(Matrix mediaMat,
            bool transformBindingInfoToo
            )
        {
            // The binding previous positions are moved only on request.
            if (transformBindingInfoToo)
            {
                boneAction.character.firstBindingFramePrevPos.TransformCoordinate(mediaMat);
                boneAction.character.secondBindingFramePrevPos.TransformCoordinate(mediaMat);
                boneAction.character.thirdBindingFramePrevPos.TransformCoordinate(mediaMat);
            }

            foreach (BoneActionStep step in steps)
            {
                if ((object)step.frameAttachTo == null)
                {
                    // When this action has binding steps, the base matrix keeps its old height, so
                    // only the horizontal part of the change applies.
                    float y = step.baseMatrixStatic.M42;

                    step.BaseMatrixStatic = step.baseMatrixStatic * mediaMat;
                    if (boneAction.hasBindingSteps)
                    {
                        step.baseMatrixStatic.M42 = y;
                    }

                }
                step.speedH = Vector3.TransformNormal(step.speedH, mediaMat);
                if (step.attachFrameCombinedMatrix != null)
                {
                    float y = step.attachFrameCombinedMatrix.matrix.M42;
                    step.attachFrameCombinedMatrix = new ReferenceMatrix(step.attachFrameCombinedMatrix.matrix * mediaMat);
                    if (
                        (object)step.frameAttachTo != null
                        && step.frameAttachTo.character.boneAction != null
                        && step.frameAttachTo.character.boneAction.hasBindingSteps)
                    {
                        step.attachFrameCombinedMatrix.matrix.M42 = y;
                    }
                }
            }
            // The offset accumulates in call order; e.g. a translation by (1,0,0) followed by one
            // by (0,0,2) leaves offSetMatrix translating by (1,0,2).
            offSetMatrix = offSetMatrix * mediaMat;
        }

        /// <summary>
        /// Pairs a base matrix with a root matrix. Matrix is a value type, so Clone returns a new
        /// holder with equal values.
        /// </summary>
        public class StepPosition
        {
            public Microsoft.DirectX.Matrix baseMatrix;
            public Microsoft.DirectX.Matrix rootMatrix;
            public StepPosition(Microsoft.DirectX.Matrix baseMatrix, Microsoft.DirectX.Matrix rootMatrix)
            {
                this.baseMatrix = baseMatrix;
                this.rootMatrix = rootMatrix;
            }
            public StepPosition Clone()
            {
                Microsoft.DirectX.Matrix clonedBaseMatrix = this.baseMatrix;
                Microsoft.DirectX.Matrix clonedRootMatrix = this.rootMatrix;
                return new StepPosition(clonedBaseMatrix, clonedRootMatrix);
            }
        }
    }
}
