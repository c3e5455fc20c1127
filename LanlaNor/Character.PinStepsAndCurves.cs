/*
 * Poses a character for a given time reading. It interpolates each frame's bone-action steps,
 * places the root frame so that a pinned frame holds its stored pose, and blends frames that
 * attach to curve characters between position steps. UpdateFrameDetail picks the pair of steps
 * around the reading and hands a merged BoneActionSettings to frameUpdateObject. The three
 * AdjuctRootFrameMatrix methods rewrite frameRoot.TransformMatrixPrev and record the chosen frame
 * in pinnedFrame. ApplyCurveConstraint calls AttachToCurve, uses FindBlendingFrames to choose
 * which frames' matrices are captured, restored and interpolated, and uses
 * GetAttachingToCurvePosition to move along a curve. Every time fraction between two steps is
 * passed through My3DUtil.GetSoftedElapseTime before use.
 */
namespace LanlaNor {
	using System;
	using System.Windows.Forms;
	using System.Collections;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

    public partial class Character : BasicVisibleObject {
        /// <summary>
        /// Brings one frame to its pose at timeScaleReading using the steps of its FrameAction in
        /// boneActionIn. When a segment firstStep→secondStep applies, a merged settings object goes
        /// to frameUpdateObject.Update. Otherwise only the frame's parent boundary axis is
        /// refreshed.
        /// </summary>
        public void UpdateFrameDetail(FrameDerived frame, float timeScaleReading, BoneAction boneActionIn) {
            FrameAction frameAction;

            // A frame that is not its own mainAnimationBlendFrame reads the FrameAction keyed by
            // that main blend frame, so a blended copy follows the main frame's keys. The lookup
            // must find an entry, because frameAction is dereferenced right after.
            if (frame.mainAnimationBlendFrame != frame)
                frameAction = boneActionIn.frameActionsHashtable[frame.mainAnimationBlendFrame] as FrameAction;
            else
                frameAction = boneActionIn.frameActionsHashtable[frame] as FrameAction;
            // A frame with no steps keeps whatever pose it already has, and nothing below runs.
            if (frameAction.steps.Count > 0) {
                FrameActionStep prevStep, currentStep, nextStep;
                int currentStepIndex, prevStepIndex, nextStepIndex;
                frameAction.GetPrevAndCurrentAndNextSteps(timeScaleReading,
                    out prevStep, out currentStepIndex, out currentStep, out prevStepIndex, out nextStep, out nextStepIndex);
                // By default the segment runs from the current step to the next one. The branches
                // below may move it back by one step.
                FrameActionStep firstStep = currentStep, secondStep = nextStep;
                bool isFirstAndSecondStepsVaid = false;

                // Exactly on a key that has a predecessor, the pose is taken as the end of the
                // previous segment, but only when the previous step's swing or spin is not set to
                // suit the next key.
                if (prevStep != null && timeScaleReading == currentStep.timeScaleReading) {
                    // Swing and FreeSwing steps arrive at the key through the prev→current segment
                    // unless isSwingToSuitNextKey is set.
                    if (!prevStep.boneActionSettings.isSwingToSuitNextKey) {
                        if (prevStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.Swing ||
                            prevStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.FreeSwing) {
                            firstStep = prevStep;
                            secondStep = currentStep;
                            isFirstAndSecondStepsVaid = true;
                        }
                    }
                    // RotateSpin and FreeSwing do the same for spin, governed by
                    // isSpinToSuitNextKey. A FreeSwing step can pass both tests, and then both set
                    // the same pair.
                    if (!prevStep.boneActionSettings.isSpinToSuitNextKey) {
                        if (prevStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.RotateSpin ||
                            prevStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.FreeSwing) {
                            firstStep = prevStep;
                            secondStep = currentStep;
                            isFirstAndSecondStepsVaid = true;
                        }
                    }
                } else if (nextStep != null && timeScaleReading > currentStep.timeScaleReading) {
                    // Strictly between the current key and an existing next key, the default
                    // current→next segment is used. A reading on a key with no predecessor, or at
                    // or past the last key, leaves the flag false.
                    isFirstAndSecondStepsVaid = true;
                }
                // The start matrix and vScale come from firstStep even when no segment is
                // interpolated. The current and next keys are stored on the frame either way.
                frame.TransformMatrixPrev = firstStep.boneActionSettings.matrix;
                frame.vScale = firstStep.boneActionSettings.vScale;
                frame.currentMarkStep = currentStep;
                frame.nextMarkStep = nextStep;
                if (isFirstAndSecondStepsVaid) {
                    BoneActionSettings newBoneAction;

                    // When the segment starts from a Rotate step, the target is a clone of
                    // secondStep's settings forced to Rotate style, keeping firstStep's parent
                    // boundary angle and side. Otherwise firstStep's settings are cloned and given
                    // secondStep's end matrix, lastingTime and vScale. Either way, the first
                    // step's style drives the motion.
                    if (firstStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.Rotate) {
                        if (secondStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.Rotate)
                            newBoneAction = secondStep.boneActionSettings.Clone();
                        else {
                            newBoneAction = secondStep.boneActionSettings.Clone();
                            newBoneAction.style = BoneActionSettings.BoneActionStyle.Rotate;
                        }
                        newBoneAction.parentBoundaryAngle = firstStep.boneActionSettings.parentBoundaryAngle;
                        newBoneAction.oppositeParentBoundary = firstStep.boneActionSettings.oppositeParentBoundary;
                    } else {
                        newBoneAction = firstStep.boneActionSettings.Clone();
                        newBoneAction.matrix = secondStep.boneActionSettings.matrix;
                        newBoneAction.lastingTime = secondStep.boneActionSettings.lastingTime;
                        newBoneAction.vScale = secondStep.boneActionSettings.vScale;
                    }
                    // vSwingNextStep is cleared first. It is set below only when the step after
                    // the current one swings along a different direction.
                    newBoneAction.vSwingNextStep = null;
                    if (nextStep != null) {
                        if (nextStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.Swing ||
                            nextStep.boneActionSettings.style == BoneActionSettings.BoneActionStyle.FreeSwing) {
                            // For unit vectors, the absolute dot product is 1 when they are
                            // parallel or opposite. A difference above 1e-05 therefore marks a new
                            // swing direction, which is passed on as a ReferenceVector3. For
                            // example, perpendicular vectors give |0 - 1| = 1.
                            if (Math.Abs(Math.Abs(Vector3.Dot(nextStep.boneActionSettings.vSwing, newBoneAction.vSwing)) - 1) > 1e-05f) {
                                newBoneAction.vSwingNextStep = new ReferenceVector3(nextStep.boneActionSettings.vSwing);
                            }
                        }
                    }
                    // The time elapsed since firstStep is divided by the segment's lastingTime,
                    // reshaped by GetSoftedElapseTime, then scaled back to time units. For
                    // lastingTime 2, firstStep at 1.0 and reading 1.5, the fraction is 0.25; if it
                    // came back unchanged, fTimeCurrent would be 0.5.
                    float fTimeCurrent = newBoneAction.lastingTime * My3DUtil.GetSoftedElapseTime((timeScaleReading - firstStep.timeScaleReading) / newBoneAction.lastingTime, firstStep);
                    frameUpdateObject.Update(frame, newBoneAction, currentStep, fTimeCurrent);
                } else {
                    // Outside any segment the frame keeps the firstStep matrix set above, and only
                    // its parent boundary axis is updated.
                    frameUpdateObject.SetFrameParentBoundaryAxis(frame);
                }
            }
        }

        /// <summary>
        /// Positions the root frame so that the frame pinned by two pin steps follows a blend
        /// between two stored combine-to-base poses: startStep's current pose and endStep's
        /// previous pose. If either step belongs to the root frame, the root matrix is left as is
        /// and pinnedFrame is set to the root.
        /// </summary>
        private void AdjuctRootFrameMatrixFromTwoPinSteps(PinFrameStep startStep, PinFrameStep endStep, float timeScaleReading) {
            Matrix matrixPre, matrixNext, matrixInplt, matrixCombine;
            float timeCurrentStep, timeNextStep, advanceCurrentStepEffect;

            // A pin on the root frame itself needs no correction. The root matrix is solved only
            // when both steps pin non-root frames.
            if (((FrameAction)startStep.frameActionStep.parent).frame != ((FrameAction)startStep.frameActionStep.parent).frame.character.frameRoot ||
                ((FrameAction)endStep.frameActionStep.parent).frame != ((FrameAction)endStep.frameActionStep.parent).frame.character.frameRoot) {
                FrameDerived frame;

                // The pinned frame always comes from startStep, using its animationBlendFrame for
                // a blending character.
                if (isAnimationBlendingCharacter)
                    frame = ((FrameAction)startStep.frameActionStep.parent).frame.animationBlendFrame;
                else
                    frame = ((FrameAction)startStep.frameActionStep.parent).frame;
                // The blend crosses the segment between the two keys, from the pose the start step
                // leaves to the pose the end step arrives from.
                matrixPre = startStep.currentPinFrameCombineToBaseMatrix;
                matrixNext = endStep.prevPinFrameCombineToBaseMatrix;
                timeCurrentStep = startStep.frameActionStep.timeScaleReading;
                timeNextStep = endStep.frameActionStep.timeScaleReading;
                // This is the fraction of the way from startStep to endStep. Step times 2 and 6
                // with reading 3 give 0.25 before GetSoftedElapseTime reshapes it. Equal step
                // times divide by zero.
                advanceCurrentStepEffect = (timeScaleReading - timeCurrentStep) / (timeNextStep - timeCurrentStep);
                advanceCurrentStepEffect = My3DUtil.GetSoftedElapseTime(advanceCurrentStepEffect, startStep.frameActionStep);
                matrixInplt = My3DUtil.InterpulateBetween2Matrices(matrixPre, matrixNext, advanceCurrentStepEffect, true);
                matrixCombine = FrameDerived.GetFrameCombineToRootFrameMarix(frame);
                // Multiplying matrixCombine by this new root matrix gives matrixInplt back, so the
                // pinned frame's chain through the root lands on the interpolated pose. The
                // inverse sits on the left because DirectX composes row-vector matrices in that
                // order.
                frameRoot.TransformMatrixPrev = Matrix.Invert(matrixCombine) * matrixInplt;
                // pinnedFrame records which frame the root was solved for.
                pinnedFrame = frame;
            } else
                pinnedFrame = frameRoot;
        }

        /// <summary>
        /// Handles a pin that moves between frames. The root is first solved from startStep alone.
        /// If endStep pins a different frame, that frame is carried from its current
        /// combine-to-base pose toward endStep's stored pose, and the root is solved again through
        /// it. pinnedFrame still names the start frame.
        /// </summary>
        private void AdjuctRootFrameMatrixFromTwoPinStepsDynamic(PinFrameStep startStep, PinFrameStep endStep, float timeScaleReading) {
            Matrix matrixCombine;
            FrameDerived frameStart, frameEnd;

            if (((FrameAction)startStep.frameActionStep.parent).frame != ((FrameAction)startStep.frameActionStep.parent).frame.character.frameRoot ||
                ((FrameAction)endStep.frameActionStep.parent).frame != ((FrameAction)endStep.frameActionStep.parent).frame.character.frameRoot) {
                // This runs first, so when both steps pin the same frame the start pin alone
                // decides the root matrix.
                this.AdjuctRootFrameMatrixFromOnePinStep(startStep);
                if (isAnimationBlendingCharacter)
                    frameStart = ((FrameAction)startStep.frameActionStep.parent).frame.animationBlendFrame;
                else
                    frameStart = ((FrameAction)startStep.frameActionStep.parent).frame;
                if (isAnimationBlendingCharacter)
                    frameEnd = ((FrameAction)endStep.frameActionStep.parent).frame.animationBlendFrame;
                else
                    frameEnd = ((FrameAction)endStep.frameActionStep.parent).frame;
                // When the same frame is at both ends, the one-pin solution stands unchanged.
                if (frameEnd != frameStart) {
                    Matrix matrixStartFromBase, matrixEndFromBase, matrixInplt;
                    float timeCurrentStep, timeNextStep, advanceCurrentStepEffect;

                    // The blend starts from frameEnd's combine-to-base matrix as returned now, not
                    // from a stored step matrix. It ends at
                    // endStep.currentPinFrameCombineToBaseMatrix.
                    matrixStartFromBase = FrameDerived.GetFrameCombineToBaseMarix(frameEnd);
                    timeCurrentStep = startStep.frameActionStep.timeScaleReading;
                    timeNextStep = endStep.frameActionStep.timeScaleReading;
                    advanceCurrentStepEffect = (timeScaleReading - timeCurrentStep) / (timeNextStep - timeCurrentStep);
                    advanceCurrentStepEffect = My3DUtil.GetSoftedElapseTime(advanceCurrentStepEffect, startStep.frameActionStep);
                    matrixEndFromBase = endStep.currentPinFrameCombineToBaseMatrix;
                    matrixInplt = My3DUtil.InterpulateBetween2Matrices(matrixStartFromBase, matrixEndFromBase, advanceCurrentStepEffect, true);
                    matrixCombine = FrameDerived.GetFrameCombineToRootFrameMarix(frameEnd);
                    // This is the same root solve as in the two-pin method, now through frameEnd,
                    // so the final root places frameEnd on the blended pose.
                    frameRoot.TransformMatrixPrev = Matrix.Invert(matrixCombine) * matrixInplt;
                }
                pinnedFrame = frameStart;
            } else
                pinnedFrame = frameRoot;
        }

        /// <summary>
        /// Sets the root so that the step's pinned frame sits at its stored
        /// currentPinFrameCombineToBaseMatrix. A step on the root frame only sets pinnedFrame.
        /// </summary>
        private void AdjuctRootFrameMatrixFromOnePinStep(PinFrameStep step) {
            Matrix matrixIntpl, matrixCombine;

            if (((FrameAction)step.frameActionStep.parent).frame != ((FrameAction)step.frameActionStep.parent).frame.character.frameRoot) {
                FrameDerived frame;

                if (isAnimationBlendingCharacter)
                    frame = ((FrameAction)step.frameActionStep.parent).frame.animationBlendFrame;
                else
                    frame = ((FrameAction)step.frameActionStep.parent).frame;
                matrixIntpl = step.currentPinFrameCombineToBaseMatrix;
                matrixCombine = FrameDerived.GetFrameCombineToRootFrameMarix(frame);
                // The combine-to-root matrix times this root matrix gives matrixIntpl back.
                frameRoot.TransformMatrixPrev = Matrix.Invert(matrixCombine) * matrixIntpl;
                pinnedFrame = frame;
            } else
                pinnedFrame = frameRoot;
        }

        /// <summary>
        /// Returns the frame pinned at timeScaleReading: the frame of the current pin step's
        /// FrameAction, or frameRoot when there is no current step. Unlike the solve methods, it
        /// picks the blend frame by comparing the frame with its mainAnimationBlendFrame, not by
        /// isAnimationBlendingCharacter.
        /// </summary>
        public FrameDerived GetEffectivePinFrame(float timeScaleReading) {
            FrameDerived frame = frameRoot;
            PinFrameStep prevStep, currentStep, nextStep;
            int currentStepIndex, prevStepIndex, nextStepIndex;

            boneAction.pinFrameObject.GetPrevAndCurrentAndNextStep(timeScaleReading, out prevStep, out currentStepIndex, out currentStep, out prevStepIndex, out nextStep, out nextStepIndex);
            if (currentStep != null) {
                if (currentStep.frameActionStep.timeScaleReading == timeScaleReading)
                    frame = ((FrameAction)currentStep.frameActionStep.parent).frame;
                else
                    frame = ((FrameAction)currentStep.frameActionStep.parent).frame;
            }
            // A frame that is not its own main blend frame is swapped for its animationBlendFrame.
            if (frame.mainAnimationBlendFrame != frame)
                frame = frame.animationBlendFrame;
            return frame;
        }

        /// <summary>
        /// Lists the frames whose matrices must be captured and blended when attachment moves
        /// between the chain above branchLFrame and the chain above branchRFrame. Each branch is
        /// walked up to the point where they meet, then the shared chain is added up to the
        /// top-most parent. A null branchLFrame gives an empty list.
        /// </summary>
        private ArrayList FindBlendingFrames(FrameDerived crossFrame, FrameDerived branchLFrame, FrameDerived branchRFrame) {
            ArrayList result = new ArrayList();
            FrameDerived leftFrame, rightFrame;

            if (branchLFrame != null) {
                // With a single branch, the list is the frame and every ancestor.
                if (branchRFrame == null) {
                    for (leftFrame = branchLFrame; leftFrame != null; leftFrame = leftFrame.parentFrame)
                        result.Add(leftFrame);
                } else if (crossFrame == null) {
                    // When no meeting frame is given, the deeper branch first climbs until both
                    // sit at the same frameLevel, then both climb together until they reach one
                    // frame. For example, left at level 3 and right at level 1 first add the
                    // level-3 frame and its parent, if each parent is one level up.
                    leftFrame = branchLFrame;
                    rightFrame = branchRFrame;
                    if (leftFrame.frameLevel > rightFrame.frameLevel) {
                        for (; leftFrame.frameLevel != rightFrame.frameLevel; ) {
                            result.Add(leftFrame);
                            leftFrame = leftFrame.parentFrame;
                        }
                    } else if (leftFrame.frameLevel < rightFrame.frameLevel) {
                        for (; leftFrame.frameLevel != rightFrame.frameLevel; ) {
                            result.Add(rightFrame);
                            rightFrame = rightFrame.parentFrame;
                        }
                    }
                    // Frames are added alternately from the left and right chains. If both
                    // branches are already the same frame, nothing is added here.
                    for (; leftFrame != rightFrame; ) {
                        result.Add(leftFrame);
                        leftFrame = leftFrame.parentFrame;
                        result.Add(rightFrame);
                        rightFrame = rightFrame.parentFrame;
                    }
                    // The common ancestor and all frames above it close the list.
                    for (FrameDerived commonFrame = leftFrame; commonFrame != null; commonFrame = commonFrame.parentFrame)
                        result.Add(commonFrame);
                } else {
                    // When crossFrame is given, each branch is walked up to but not including it,
                    // then crossFrame and its ancestors are added once. crossFrame must lie on
                    // both chains for these walks to stop.
                    for (leftFrame = branchLFrame; leftFrame != crossFrame; leftFrame = leftFrame.parentFrame)
                        result.Add(leftFrame);
                    for (rightFrame = branchRFrame; rightFrame != crossFrame; rightFrame = rightFrame.parentFrame)
                        result.Add(rightFrame);
                    for (FrameDerived commonFrame = crossFrame; commonFrame != null; commonFrame = commonFrame.parentFrame)
                        result.Add(commonFrame);
                }
            }
            return result;
        }

        /// <summary>
        /// Enforces curve attachment for the position steps around timeScaleReading. Between two
        /// steps, AttachToCurve runs once for each step's settings on the same starting matrices,
        /// and the affected frames' local matrices are interpolated between the two results. The
        /// return value holds the effective attaching frames that were looked up, or null when no
        /// branch looked them up.
        /// </summary>
        public FrameDerived[] ApplyCurveConstraint(float timeScaleReading) {
            FrameDerived[] curveAttachingFramesOld = null;

            BoneActionStep prevPositionStep, currentPositionStep, nextPositionStep;
            int currentStepIndex, prevStepIndex, nextStepIndex;

            // currentPositionStep is dereferenced below without a null check, so the position
            // action must have a current step at this reading.
            this.boneAction.positionAction.GetPrevAndCurrentAndNextSteps(timeScaleReading,
                                        out prevPositionStep, out currentStepIndex, out currentPositionStep, out prevStepIndex, out nextPositionStep, out nextStepIndex);

            FrameDerived currentAttachingCurveFrame;

            // For a blending character the attach target is replaced by its animationBlendFrame. A
            // null target stays null.
            if (isAnimationBlendingCharacter)
                currentAttachingCurveFrame = (currentPositionStep.frameAttachTo == null ? null : currentPositionStep.frameAttachTo.animationBlendFrame);
            else
                currentAttachingCurveFrame = currentPositionStep.frameAttachTo;
            // Only a target owned by a CurveCharacter counts. Any other target leaves the curve
            // character null.
            CurveCharacter currentCurveCharacter = (currentAttachingCurveFrame == null ||
                currentAttachingCurveFrame.character is CurveCharacter == false ? null : currentAttachingCurveFrame.character) as CurveCharacter;
            FrameDerived nextAttachingCurveFrame = null;

            if (nextPositionStep != null) {
                if (isAnimationBlendingCharacter)
                    nextAttachingCurveFrame = (nextPositionStep.frameAttachTo == null ? null : nextPositionStep.frameAttachTo.animationBlendFrame);
                else
                    nextAttachingCurveFrame = nextPositionStep.frameAttachTo;
            }
            CurveCharacter nextCurveCharacter = (nextAttachingCurveFrame == null ||
                nextAttachingCurveFrame.character is CurveCharacter == false ? null : nextAttachingCurveFrame.character) as CurveCharacter;

            // Nothing happens unless the current step or the next step attaches to a curve
            // character.
            if (currentCurveCharacter != null || nextCurveCharacter != null) {
                // On a key, or past the last key, the current step's position and weight are
                // applied directly without blending.
                if (timeScaleReading == currentPositionStep.timeScaleReading || nextPositionStep == null) {
                    if (currentCurveCharacter != null && currentCurveCharacter.IsVlid) {
                        if (currentPositionStep.attachingToCurveFrames != null && currentPositionStep.attachingToCurveFrames.Length > 0) {
                            curveAttachingFramesOld = BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null);
                            if (curveAttachingFramesOld != null && curveAttachingFramesOld.Length > 0) {
                                this.AttachToCurve(curveAttachingFramesOld, currentPositionStep.curveAttachingPos, currentCurveCharacter, currentPositionStep.curveAttachingWeight);
                                // Exactly on a key, the lead frame's curve positions for the
                                // segment ending here and the segment starting here are saved on
                                // the step. GetAttachingToCurvePosition reads these two fields
                                // when blending between keys.
                                if (timeScaleReading == currentPositionStep.timeScaleReading) {
                                    if (prevPositionStep != null) {
                                        // With a previous step, the lead position comes from
                                        // element 0 of the frames effective for the prev→current
                                        // pair. Without one, it comes from the frames just
                                        // attached.
                                        FrameDerived[] curveAttachingFramesTemp = BoneAction.FindEffectiveAttachingToCurveFrames(this, prevPositionStep, currentPositionStep);
                                        if (curveAttachingFramesTemp != null)
                                            currentPositionStep.curveAttachingPosLeadFramePrevStep = curveAttachingFramesTemp[0].curveAttachingPosition;
                                    } else {
                                        currentPositionStep.curveAttachingPosLeadFramePrevStep = curveAttachingFramesOld[0].curveAttachingPosition;
                                    }
                                    // The same is done for the current→next pair, falling back to
                                    // the current frames at the last key.
                                    if (nextPositionStep != null) {
                                        FrameDerived[] curveAttachingFramesTemp = BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, nextPositionStep);
                                        if (curveAttachingFramesTemp != null)
                                            currentPositionStep.curveAttachingPosLeadFrameCurrentStep = curveAttachingFramesTemp[0].curveAttachingPosition;
                                    } else {
                                        currentPositionStep.curveAttachingPosLeadFrameCurrentStep = curveAttachingFramesOld[0].curveAttachingPosition;
                                    }
                                }
                            }
                        }
                    }
                } else {
                    float timeStart, timeEnd, advanceEffect;
                    timeStart = currentPositionStep.timeScaleReading;
                    timeEnd = nextPositionStep.timeScaleReading;
                    // This is the fraction of the way from the current position step to the next.
                    // Keys at 4 and 8 with reading 5 give 0.25 before GetSoftedElapseTime. Equal
                    // key times divide by zero.
                    advanceEffect = (timeScaleReading - timeStart) / (timeEnd - timeStart);
                    advanceEffect = My3DUtil.GetSoftedElapseTime(advanceEffect, currentPositionStep);

                    // When both steps attach frames, they are compared by curve character and by
                    // their first and last attaching frames.
                    if (currentPositionStep.attachingToCurveFrames != null && currentPositionStep.attachingToCurveFrames.Length > 0
                        && nextPositionStep.attachingToCurveFrames != null && nextPositionStep.attachingToCurveFrames.Length > 0) {
                        if (currentCurveCharacter == nextCurveCharacter) {
                            if (currentCurveCharacter.IsVlid) {
                                // With the same curve and the same first and last frames, only the
                                // position along the curve and the weight change. The frames are
                                // therefore attached once at the blended values; for example,
                                // weights 0.2 and 0.6 at advanceEffect 0.5 give 0.4.
                                if (currentPositionStep.attachingToCurveFrames[0] == nextPositionStep.attachingToCurveFrames[0] &&
                                    currentPositionStep.attachingToCurveFrames[currentPositionStep.attachingToCurveFrames.Length - 1] == nextPositionStep.attachingToCurveFrames[nextPositionStep.attachingToCurveFrames.Length - 1]) {
                                    curveAttachingFramesOld = BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null);
                                    if (curveAttachingFramesOld != null && curveAttachingFramesOld.Length > 0) {
                                        float curveAttachingPosition = this.GetAttachingToCurvePosition(currentCurveCharacter, currentPositionStep, nextPositionStep, advanceEffect);
                                        float curveAttachingWeight = (1 - advanceEffect) * currentPositionStep.curveAttachingWeight + advanceEffect * nextPositionStep.curveAttachingWeight;
                                        this.AttachToCurve(curveAttachingFramesOld, curveAttachingPosition, currentCurveCharacter, curveAttachingWeight);
                                    }
                                } else {
                                    // With the same curve but different frame sets, the frames are
                                    // looked up for the current→next pair. The frames between each
                                    // branch's last attaching frame and the meeting frame are then
                                    // blended.
                                    curveAttachingFramesOld = BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, nextPositionStep);
                                    if (curveAttachingFramesOld != null && curveAttachingFramesOld.Length > 0) {
                                        // The last effective frame serves as the meeting frame
                                        // where the two attaching chains join.
                                        ArrayList framesDependent = this.FindBlendingFrames(curveAttachingFramesOld[curveAttachingFramesOld.Length - 1],
                                            currentPositionStep.attachingToCurveFrames[currentPositionStep.attachingToCurveFrames.Length - 1],
                                            nextPositionStep.attachingToCurveFrames[nextPositionStep.attachingToCurveFrames.Length - 1]);
                                        // matricesNextStep and matricesNextStepCombined hold the
                                        // pose on entry, before either attach. Both local and
                                        // combined matrices are kept so that the second attach can
                                        // start from the same state as the first.
                                        Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                                        Matrix[] matricesNextStepCombined = new Matrix[framesDependent.Count];
                                        for (int i = 0; i < framesDependent.Count; i++) {
                                            matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                            matricesNextStepCombined[i] = (framesDependent[i] as FrameDerived).CombinedTransformationMatrix;
                                        }
                                        // Attach according to the current step, and record each
                                        // affected frame's local matrix as the start of the blend.
                                        this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null), currentPositionStep.curveAttachingPos, currentCurveCharacter, currentPositionStep.curveAttachingWeight);
                                        Matrix[] matricesStartStep = new Matrix[framesDependent.Count];
                                        for (int i = 0; i < framesDependent.Count; i++)
                                            matricesStartStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                        // Restore the entry pose, including combined matrices, so
                                        // the next-step attach is not built on top of the
                                        // current-step result.
                                        for (int i = 0; i < framesDependent.Count; i++) {
                                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = matricesNextStep[i];
                                            (framesDependent[i] as FrameDerived).CombinedTransformationMatrix = matricesNextStepCombined[i];
                                        }
                                        // Attach according to the next step. The frames' local
                                        // matrices now hold the end of the blend.
                                        this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, nextPositionStep, null), nextPositionStep.curveAttachingPos, currentCurveCharacter, nextPositionStep.curveAttachingWeight);
                                        // Each local matrix becomes the blend from its
                                        // current-step result to its next-step result at
                                        // advanceEffect. UpdateFrameMatrices then refreshes the
                                        // frames' matrices from the blended values.
                                        for (int i = 0; i < framesDependent.Count; i++) {
                                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesStartStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                                        }
                                        UpdateFrameMatrices();
                                        // After the skeleton is blended, the effective frames are
                                        // attached once more at the interpolated position and
                                        // weight.
                                        float curveAttachingPosition = this.GetAttachingToCurvePosition(currentCurveCharacter, currentPositionStep, nextPositionStep, advanceEffect);
                                        float curveAttachingWeight = (1 - advanceEffect) * currentPositionStep.curveAttachingWeight + advanceEffect * nextPositionStep.curveAttachingWeight;
                                        this.AttachToCurve(curveAttachingFramesOld, curveAttachingPosition, currentCurveCharacter, curveAttachingWeight);
                                    } else {
                                        // When no effective frames are found for the pair, the two
                                        // branches are blended from their own chains with no
                                        // meeting frame, and no final attach is made.
                                        ArrayList framesDependent = this.FindBlendingFrames(null, currentPositionStep.attachingToCurveFrames[currentPositionStep.attachingToCurveFrames.Length - 1], nextPositionStep.attachingToCurveFrames[nextPositionStep.attachingToCurveFrames.Length - 1]);
                                        Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                                        Matrix[] matricesNextStepCombined = new Matrix[framesDependent.Count];
                                        for (int i = 0; i < framesDependent.Count; i++) {
                                            matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                            matricesNextStepCombined[i] = (framesDependent[i] as FrameDerived).CombinedTransformationMatrix;
                                        }
                                        this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null), currentPositionStep.curveAttachingPos, currentCurveCharacter, currentPositionStep.curveAttachingWeight);
                                        Matrix[] matricesStartStep = new Matrix[framesDependent.Count];
                                        for (int i = 0; i < framesDependent.Count; i++)
                                            matricesStartStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                        for (int i = 0; i < framesDependent.Count; i++) {
                                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = matricesNextStep[i];
                                            (framesDependent[i] as FrameDerived).CombinedTransformationMatrix = matricesNextStepCombined[i];
                                        }
                                        this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, nextPositionStep, null), nextPositionStep.curveAttachingPos, currentCurveCharacter, nextPositionStep.curveAttachingWeight);
                                        for (int i = 0; i < framesDependent.Count; i++) {
                                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesStartStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                                        }
                                        UpdateFrameMatrices();
                                    }
                                }
                            }
                        } else if (currentCurveCharacter.IsVlid) {
                            // With different curve characters that are both valid, each step
                            // attaches to its own curve, and the results are blended in the same
                            // capture, restore and interpolate order.
                            if (nextCurveCharacter.IsVlid) {
                                ArrayList framesDependent = this.FindBlendingFrames(null, currentPositionStep.attachingToCurveFrames[currentPositionStep.attachingToCurveFrames.Length - 1], nextPositionStep.attachingToCurveFrames[nextPositionStep.attachingToCurveFrames.Length - 1]);
                                Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                                Matrix[] matricesNextStepCombined = new Matrix[framesDependent.Count];
                                for (int i = 0; i < framesDependent.Count; i++) {
                                    matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                    matricesNextStepCombined[i] = (framesDependent[i] as FrameDerived).CombinedTransformationMatrix;
                                }
                                this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null), currentPositionStep.curveAttachingPos, currentCurveCharacter, currentPositionStep.curveAttachingWeight);
                                Matrix[] matricesStartStep = new Matrix[framesDependent.Count];
                                for (int i = 0; i < framesDependent.Count; i++)
                                    matricesStartStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                for (int i = 0; i < framesDependent.Count; i++) {
                                    (framesDependent[i] as FrameDerived).TransformMatrixPrev = matricesNextStep[i];
                                    (framesDependent[i] as FrameDerived).CombinedTransformationMatrix = matricesNextStepCombined[i];
                                }
                                this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, nextPositionStep, null), nextPositionStep.curveAttachingPos, nextCurveCharacter, nextPositionStep.curveAttachingWeight);
                                for (int i = 0; i < framesDependent.Count; i++) {
                                    (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesStartStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                                }
                                UpdateFrameMatrices();
                            } else {
                                // When only the current curve is valid, the blend runs from the
                                // current-step attachment to the restored entry pose. The frames
                                // leave the curve as advanceEffect grows toward 1.
                                ArrayList framesDependent = this.FindBlendingFrames(null, currentPositionStep.attachingToCurveFrames[currentPositionStep.attachingToCurveFrames.Length - 1], null);
                                Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                                Matrix[] matricesNextStepCombined = new Matrix[framesDependent.Count];
                                for (int i = 0; i < framesDependent.Count; i++) {
                                    matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                    matricesNextStepCombined[i] = (framesDependent[i] as FrameDerived).CombinedTransformationMatrix;
                                }
                                this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null), currentPositionStep.curveAttachingPos, currentCurveCharacter, currentPositionStep.curveAttachingWeight);
                                Matrix[] matricesStartStep = new Matrix[framesDependent.Count];
                                for (int i = 0; i < framesDependent.Count; i++)
                                    matricesStartStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                                for (int i = 0; i < framesDependent.Count; i++) {
                                    (framesDependent[i] as FrameDerived).TransformMatrixPrev = matricesNextStep[i];
                                    (framesDependent[i] as FrameDerived).CombinedTransformationMatrix = matricesNextStepCombined[i];
                                }
                                // The end of each blend here is the restored entry matrix, since
                                // no next-step attach is made.
                                for (int i = 0; i < framesDependent.Count; i++) {
                                    (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesStartStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                                }
                                UpdateFrameMatrices();
                            }
                        } else if (nextCurveCharacter.IsVlid) {
                            // When only the next curve is valid, the blend runs from the entry
                            // pose toward the next-step attachment. Only one attach is made, so
                            // nothing needs restoring.
                            ArrayList framesDependent = this.FindBlendingFrames(null, nextPositionStep.attachingToCurveFrames[nextPositionStep.attachingToCurveFrames.Length - 1], null);
                            Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                            for (int i = 0; i < framesDependent.Count; i++) {
                                matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                            }
                            this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, nextPositionStep, null), nextPositionStep.curveAttachingPos, nextCurveCharacter, nextPositionStep.curveAttachingWeight);
                            for (int i = 0; i < framesDependent.Count; i++) {
                                (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesNextStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                            }
                            UpdateFrameMatrices();
                        }
                    } else if (currentPositionStep.attachingToCurveFrames != null && currentPositionStep.attachingToCurveFrames.Length > 0) {
                        // When only the current step attaches frames, the pose moves from the
                        // current-step attachment back to the entry pose, as in the case where the
                        // next curve is invalid.
                        ArrayList framesDependent = this.FindBlendingFrames(null, currentPositionStep.attachingToCurveFrames[currentPositionStep.attachingToCurveFrames.Length - 1], null);
                        Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                        Matrix[] matricesNextStepCombined = new Matrix[framesDependent.Count];
                        for (int i = 0; i < framesDependent.Count; i++) {
                            matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                            matricesNextStepCombined[i] = (framesDependent[i] as FrameDerived).CombinedTransformationMatrix;
                        }
                        this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, currentPositionStep, null), currentPositionStep.curveAttachingPos, currentCurveCharacter, currentPositionStep.curveAttachingWeight);
                        Matrix[] matricesStartStep = new Matrix[framesDependent.Count];
                        for (int i = 0; i < framesDependent.Count; i++)
                            matricesStartStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                        for (int i = 0; i < framesDependent.Count; i++) {
                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = matricesNextStep[i];
                            (framesDependent[i] as FrameDerived).CombinedTransformationMatrix = matricesNextStepCombined[i];
                        }
                        for (int i = 0; i < framesDependent.Count; i++) {
                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesStartStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                        }
                        UpdateFrameMatrices();
                    } else if (nextPositionStep.attachingToCurveFrames != null && nextPositionStep.attachingToCurveFrames.Length > 0) {
                        // When only the next step attaches frames, the pose moves from the entry
                        // pose toward the next-step attachment.
                        ArrayList framesDependent = this.FindBlendingFrames(null, nextPositionStep.attachingToCurveFrames[nextPositionStep.attachingToCurveFrames.Length - 1], null);
                        Matrix[] matricesNextStep = new Matrix[framesDependent.Count];
                        for (int i = 0; i < framesDependent.Count; i++) {
                            matricesNextStep[i] = (framesDependent[i] as FrameDerived).TransformMatrixPrev;
                        }
                        this.AttachToCurve(BoneAction.FindEffectiveAttachingToCurveFrames(this, nextPositionStep, null), nextPositionStep.curveAttachingPos, nextCurveCharacter, nextPositionStep.curveAttachingWeight);
                        for (int i = 0; i < framesDependent.Count; i++) {
                            (framesDependent[i] as FrameDerived).TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(matricesNextStep[i], (framesDependent[i] as FrameDerived).TransformMatrixPrev, advanceEffect, false);
                        }
                        UpdateFrameMatrices();
                    }
                }
            }
            // Null when no branch looked up effective frames; otherwise the lookup result, which
            // may be empty.
            return curveAttachingFramesOld;
        }

        /// <summary>
        /// Blends the lead frame's curve position, from the value stored for leaving the current
        /// step to the value stored for arriving at the next step. On a curve that is not enclosed,
        /// the result is plain linear interpolation; for example, 0.2 to 0.6 at advanceEffect 0.25
        /// gives 0.3.
        /// </summary>
        private float GetAttachingToCurvePosition(CurveCharacter curveCharacter, BoneActionStep currentStep, BoneActionStep nextStep, float advanceEffect) {
            float curveAttachingPosition = currentStep.curveAttachingPosLeadFrameCurrentStep + advanceEffect * (nextStep.curveAttachingPosLeadFramePrevStep - currentStep.curveAttachingPosLeadFrameCurrentStep);
            // On an enclosed curve, positions run from 0 to 1, and a change of more than half goes
            // the other way round through the 0/1 seam. From 0.9 to 0.1 the delta is -0.8, so the
            // position runs 0.9 + 0.2 × advanceEffect; at 0.75 that is 1.05, which wraps to 0.05.
            if (curveCharacter.IsEnclosed) {
                float deltaPosition = (nextStep.curveAttachingPosLeadFramePrevStep - currentStep.curveAttachingPosLeadFrameCurrentStep);
                bool isBackForward = false;
                if ((!isBackForward && Math.Abs(deltaPosition) > 0.5f) || (isBackForward && Math.Abs(deltaPosition) < 0.5f)) {
                    curveAttachingPosition = currentStep.curveAttachingPosLeadFrameCurrentStep -
                        Math.Sign(deltaPosition) * advanceEffect * (1 - Math.Abs(deltaPosition));
                }
                else {
                    curveAttachingPosition = currentStep.curveAttachingPosLeadFrameCurrentStep + advanceEffect * deltaPosition;
                }
                // Values above 1 wrap to their remainder. Exactly 1 is kept.
                if (curveAttachingPosition > 1)
                    curveAttachingPosition %= 1;
                // Negative values wrap from the top. Going from 0.1 to 0.9 at advanceEffect 1
                // gives -0.1, which becomes 0.1 after negation and remainder, then 1 - 0.1 = 0.9.
                if (curveAttachingPosition < 0) {
                    curveAttachingPosition = -curveAttachingPosition;
                    curveAttachingPosition %= 1;
                    curveAttachingPosition = 1 - curveAttachingPosition;
                }
            }
            return curveAttachingPosition;
        }
    }
}
