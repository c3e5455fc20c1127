/*
 * Poses a character's skeleton at a given time reading. It interpolates keyframed frames, corrects
 * the root frame from pin steps, applies look-at, nailing and attaching constraints, self-blends
 * toward an action's first step, and interpolates mesh explosion. Each frame carries a
 * currentMarkStep and a nextMarkStep. The constraint passes turn the time reading into a softened
 * 0..1 ratio between those two steps, build a target matrix for each side, and blend the two. The
 * result is pushed through SetIKFramesPoses when a nailed step is involved, and through
 * UpdateFrameMatricesDownward otherwise. Several methods refresh combined matrices with
 * UpdateFrameMatrices before reading CombinedTransformationMatrix, because the targets are built
 * from those matrices.
 */
using System;
using System.Collections;
using System.Windows;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor {
	public partial class Character : BasicVisibleObject {
        #region Frame Constraint handles
        /// <summary>
        /// Aims each animated frame so its step's constraint axis points at a focusing frame's
        /// pivot, blending the aim between the current and next mark steps. The frame worked on is
        /// the animation-blend copy, the primary-embedded copy, or the frame itself, depending on
        /// the character's role. Focusing frames are mapped to their animation-blend copy in the
        /// same way, so the aim targets frames posed by the same character.
        /// </summary>
        private void ApplyFrameOrientationConstraint_Obselete(float timeScaleReading, FrameDerived[] attachingToCurveFrames) {
			// The keys of frameActionsHashtable are the frames that have actions; Hashtable
			// enumeration order is unspecified, so no frame may depend on another being aimed
			// first.
			foreach(FrameDerived needSightFrame in boneAction.frameActionsHashtable.Keys) {
				FrameDerived frame;
				if (isAnimationBlendingCharacter) {
					frame = needSightFrame.animationBlendFrame;
				}
				else if (isPrimaryEmbededCharacter)
					{
					frame = needSightFrame.primaryAnimationBlendFrame;
				}
				else {
					frame = needSightFrame;
				}

				// && binds tighter than ||, so the frame is processed when the current step
				// exists, is not nailed and has a focus, or when the next step has a focus,
				// whatever the current step's nailing.
				if (frame.currentMarkStep != null && (!frame.currentMarkStep.isNailed && frame.currentMarkStep.focusingFrame != null)  || (frame.nextMarkStep != null && frame.nextMarkStep.focusingFrame != null)) {
					bool skip = false;
					if (!skip) {
						FrameDerived currentFocusingFrame = null;
						if (frame.currentMarkStep != null) {
							if (!(frame.currentMarkStep.focusingFrame == null)) {
								if (isAnimationBlendingCharacter) {
									currentFocusingFrame = frame.currentMarkStep.focusingFrame.animationBlendFrame;
								}
								else {
									currentFocusingFrame = frame.currentMarkStep.focusingFrame;
								}
							}
						}

						if (!(currentFocusingFrame == null)) {
							bool found = false;
							// In design mode the focus only counts if the focusing frame's owner,
							// compared through its mainAnimationBlendingCharacter, is still among
							// the window's contained characters; outside design mode it is taken
							// as present.
							if (IsInDesignMode) {
								foreach(Character character in graphicWindow.containedCharacters)
									if (frame.currentMarkStep.focusingFrame.character.mainAnimationBlendingCharacter == character) {
										found = true;
										break;
									}
							}
							else {
								found = true;
							}

							if (!found) {
								currentFocusingFrame = null;
								// Only a non-blending character erases the step's stored
								// focusingFrame and constraintAxis; a blending character just
								// ignores the stale link for this pass.
								if (!isAnimationBlendingCharacter) {
									frame.currentMarkStep.focusingFrame = null;
									frame.currentMarkStep.constraintAxis = null;
								}
							}
						}

						FrameDerived nextFocusingFrame = null;
						if (frame.nextMarkStep != null) {
							if (!(frame.nextMarkStep.focusingFrame == null)) {
								if (isAnimationBlendingCharacter) {
									nextFocusingFrame = frame.nextMarkStep.focusingFrame.animationBlendFrame;
								}
								else {
									nextFocusingFrame = frame.nextMarkStep.focusingFrame;
								}
							}
						}

						if (!(nextFocusingFrame == null)) {
							bool found = false;
							if (IsInDesignMode) {
								foreach(Character character in graphicWindow.containedCharacters)
									if (frame.nextMarkStep.focusingFrame.character.mainAnimationBlendingCharacter == character) {
										found = true;
										break;
									}
							}
							else {
								found = true;
							}

							if (!found) {
								nextFocusingFrame = null;
								if (!isAnimationBlendingCharacter) {
									frame.nextMarkStep.focusingFrame = null;
									frame.nextMarkStep.constraintAxis = null;
								}
							}
						}

						if (currentFocusingFrame != null) {
							if (frame.nextMarkStep != null) {
								if (nextFocusingFrame != null) {
									// Raw ratio is (t - tCurrent) / (tNext - tCurrent): steps at
									// 10 and 20 with t = 15 give 0.5, which GetSoftedElapseTime
									// then reshapes using the current step's settings.
									float elapsedTimeRatio = My3DUtil.GetSoftedElapseTime((float) (timeScaleReading - frame.currentMarkStep.timeScaleReading) / (float) (frame.nextMarkStep.timeScaleReading - frame.currentMarkStep.timeScaleReading), frame.currentMarkStep);

									// The cross product of the two axes is the axis to sweep
									// around; it is the zero vector when the axes are parallel.
									Vector3 rotateAxis = Vector3.Cross(frame.currentMarkStep.constraintAxis.v, frame.nextMarkStep.constraintAxis.v);
									// Every case enters this branch except exactly opposite axes
									// (zero cross product and a negative dot), where no sweep axis
									// exists; that case blends two complete aim matrices instead.
									if (rotateAxis != Vector3.Empty || Vector3.Dot(frame.currentMarkStep.constraintAxis.v, frame.nextMarkStep.constraintAxis.v) >= 0) {
										Vector3 currentFocusingPoint = currentFocusingFrame.pivotPos;
										Vector3 nextFocusingPoint = nextFocusingFrame.pivotPos;
										// The look-at point is a straight blend of the two pivots:
										// ratio 0.25 gives 75% of the current pivot plus 25% of
										// the next.
										Vector3 focusingPoint = (1 - elapsedTimeRatio) * currentFocusingPoint + elapsedTimeRatio * nextFocusingPoint;

										Vector3 axis;
										if (rotateAxis != Vector3.Empty) {
											float angle = My3DUtil.GetAngleBetweenTwoVectors(frame.currentMarkStep.constraintAxis.v, frame.nextMarkStep.constraintAxis.v);
											// The current axis is rotated toward the next axis by
											// ratio × angle, so the axis ends on the next step's
											// axis at ratio 1.
											axis = Vector3.TransformNormal(frame.currentMarkStep.constraintAxis.v, Matrix.RotationAxis(rotateAxis, elapsedTimeRatio * angle));
										}
										else
											axis = frame.currentMarkStep.constraintAxis.v;

										// A weight of 1 turns the frame fully onto the point.
										Matrix frameMatrix = GetFocusingFrameMatrix(frame, focusingPoint, 1, axis);

										UpdateFrameMatricesDownward(frame, frameMatrix);

									}
									else {
										// For opposite axes, each step gets its own full aim
										// matrix, and the two are interpolated with the softened
										// ratio.
										Matrix currentMatrix = GetFocusingFrameMatrix(frame, currentFocusingFrame.pivotPos, 1, frame.currentMarkStep.constraintAxis.v);
										Matrix nextMatrix = GetFocusingFrameMatrix(frame, nextFocusingFrame.pivotPos, 1, frame.nextMarkStep.constraintAxis.v);
										Matrix frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentMatrix, nextMatrix, elapsedTimeRatio, false);

										UpdateFrameMatricesDownward(frame, frameMatrix);

									}

								}
								else {
									// The next step has no focus, so the weight runs from 1 at the
									// current step down to 0 at the next, fading the aim out.
									float elapsedTimeRatio = 1 - My3DUtil.GetSoftedElapseTime((float) (timeScaleReading - frame.currentMarkStep.timeScaleReading) / (float) (frame.nextMarkStep.timeScaleReading - frame.currentMarkStep.timeScaleReading), frame.currentMarkStep);

									Matrix frameMatrix = GetFocusingFrameMatrix(frame, currentFocusingFrame.pivotPos, elapsedTimeRatio, frame.currentMarkStep.constraintAxis.v);

									UpdateFrameMatricesDownward(frame, frameMatrix);

								}
							}
							else {
								// With no next step, the current aim is held at full weight.
								Matrix frameMatrix = GetFocusingFrameMatrix(frame, currentFocusingFrame.pivotPos, 1, frame.currentMarkStep.constraintAxis.v);

								UpdateFrameMatricesDownward(frame, frameMatrix);
							}
						}
						else if (nextFocusingFrame != null && frame.currentMarkStep != null) {
							// Only the next step has a focus (nextMarkStep is non-null here), so
							// the weight rises with the ratio, fading the aim in toward the next
							// pivot and axis.
							float elapsedTimeRatio = My3DUtil.GetSoftedElapseTime((float) (timeScaleReading - frame.currentMarkStep.timeScaleReading) / (float) (frame.nextMarkStep.timeScaleReading - frame.currentMarkStep.timeScaleReading), frame.currentMarkStep);

							Matrix frameMatrix = GetFocusingFrameMatrix(frame, nextFocusingFrame.pivotPos, elapsedTimeRatio, frame.nextMarkStep.constraintAxis.v);

							UpdateFrameMatricesDownward(frame, frameMatrix);

						}
					}
				}
			}
		}

        /// <summary>
        /// Returns the frame's combined matrix, rotated so that constraintAxis, given in the
        /// frame's own space, turns toward focusingPoint by weight times the angle between them.
        /// Weight 0 returns the orientation unchanged and weight 1 aims it fully. The translation
        /// in the returned matrix comes from the rotation helper applied to the combined matrix.
        /// </summary>
        private Matrix GetFocusingFrameMatrix(FrameDerived focusingframe, Vector3 focusingPoint, float weight, Vector3 constraintAxis) {
			Matrix focusingFrameOrientation = focusingframe.CombinedTransformationMatrix;
			// TransformNormal ignores translation, so the axis is only rotated and scaled into
			// world space; it is a by-value struct parameter, so the caller's vector is untouched.
			constraintAxis.TransformNormal(focusingFrameOrientation);

			// World-space direction from the frame's own pivot to the target point.
			Vector3 idealMapPoint = focusingPoint - focusingframe.pivotPos;

			bool isThisAIrplaneAppraoch = false;
			if (isThisAIrplaneAppraoch) {
				constraintAxis.Y = 0;
				idealMapPoint.Y = 0;
				if (constraintAxis != Vector3.Empty && idealMapPoint != Vector3.Empty) {
					Vector3 perpenPlane = new Vector3(0, 1, 0);
					float angle = weight * My3DUtil.GetAngleBetweenTwoVectors(constraintAxis, idealMapPoint, perpenPlane);
					focusingFrameOrientation = My3DUtil.GetRotatedMatrix(focusingFrameOrientation, perpenPlane, false, angle);
				}
			}
			else {
				Vector3 rotateDir = Vector3.Cross(constraintAxis, idealMapPoint);
				float angle;
				// When the two vectors are aligned, their cross product cannot serve as an axis,
				// so the frame's second matrix row is used: a turn of π for opposite directions, 0
				// for the same direction.
				if (My3DUtil.TwoVectorsAlligned(constraintAxis, idealMapPoint)) {
					rotateDir = new Vector3(focusingFrameOrientation.M21, focusingFrameOrientation.M22, focusingFrameOrientation.M23);
					if (Vector3.Dot(constraintAxis, idealMapPoint) < 0)
						angle = (float) Math.PI;
					else
						angle = 0;
				}
				else {
					angle = My3DUtil.GetAngleBetweenTwoVectors(constraintAxis, idealMapPoint);
				}
				// A weight of 0.5 applies half the angle, e.g. 90° between axis and target becomes
				// a 45° turn.
				angle *= weight;

				focusingFrameOrientation = My3DUtil.GetRotatedMatrix(focusingFrameOrientation, rotateDir, false, angle);

			}

			return focusingFrameOrientation;
		}
        #endregion

        #region Nailing Constraint handles
        /// <summary>
        /// Runs the nailing pass only when the character has a pin frame node and the bone action
        /// or character has nailing or attaching constraints. Combined matrices are refreshed first
        /// because the per-node pass blends from CombinedTransformationMatrix. The ref flag is set
        /// to true only in that case and left as it was otherwise.
        /// </summary>
        private void ApplyFrameNailingConstraint(float timeScaleReading, ref bool frameMatricesUpdated) {
			if (pinFrameNode != null)
			{
				if (boneAction.hasFrameHavingNailingConstraint || hasFrameHavingNailingOrAttachingConstraint)
				{

					UpdateFrameMatrices();
					frameMatricesUpdated = true;
					ApplyFrameNailingConstraint(pinFrameNode, timeScaleReading);
				}
			}

        }

        /// <summary>
        /// Walks the frame-node tree depth-first, first child then next sibling, starting at the
        /// given node. At each node it applies the node frame's nailing or attaching constraint
        /// between its mark steps. The pin frame passed to IK setup is always the owning
        /// character's pin frame, whatever node is being visited.
        /// </summary>
        private void ApplyFrameNailingConstraint(FrameNode frameNode, float timeScaleReading) {
			if (pinFrameNode != null) {
				FrameDerived frame = frameNode.frame;
				if (frame.currentMarkStep != null) {
					if (frame.nextMarkStep != null) {
						// Softened 0..1 position of the time reading between the two mark steps,
						// computed the same way as in the orientation pass.
						float elapsedTimeRatio = My3DUtil.GetSoftedElapseTime((timeScaleReading - frame.currentMarkStep.timeScaleReading) / (float) (frame.nextMarkStep.timeScaleReading - frame.currentMarkStep.timeScaleReading), frame.currentMarkStep);
						if (frame.currentMarkStep.isNailed || frame.currentMarkStep.attachingInfo != null) {
							if (frame.nextMarkStep.isNailed || frame.nextMarkStep.attachingInfo != null) {
								Matrix frameMatrix;
								// Both steps attach to the same curve character, so the frame
								// slides along the curve rather than blending two matrices, and
								// the path follows the curve instead of a straight chord.
								if (frame.currentMarkStep.attachingInfo != null 
									&& frame.currentMarkStep.attachingInfo.attachingCurveCharacter != null 
									&& frame.nextMarkStep.attachingInfo != null
									&& frame.nextMarkStep.attachingInfo.attachingCurveCharacter != null
									&& frame.currentMarkStep.attachingInfo.attachingCurveCharacter == frame.nextMarkStep.attachingInfo.attachingCurveCharacter) {
									float curvePos;
									// On an enclosed curve a gap over 0.5 is crossed the short way
									// round the seam: from 0.9 to 0.1 gives distance -0.8, so the
									// position moves by +0.2 × ratio and reaches 1.0 at ratio 0.5,
									// past the end value.
									if(frame.currentMarkStep.attachingInfo.attachingCurveCharacter.IsEnclosed) {
										float distance = frame.nextMarkStep.attachingInfo.attachingCurvePos - frame.currentMarkStep.attachingInfo.attachingCurvePos;
										if (Math.Abs(distance) > 0.5f) {
											curvePos = frame.currentMarkStep.attachingInfo.attachingCurvePos - Math.Sign(distance) * elapsedTimeRatio * (1 - Math.Abs(distance));
										} else {
											curvePos =  frame.currentMarkStep.attachingInfo.attachingCurvePos + elapsedTimeRatio * distance;
										}
									}
									else
										curvePos = (1-elapsedTimeRatio) * frame.currentMarkStep.attachingInfo.attachingCurvePos+ elapsedTimeRatio * frame.nextMarkStep.attachingInfo.attachingCurvePos;
									// A nailed current step needs IK frames found and the original
									// IK plane defined before its stored base matrix is used.
									if (frame.currentMarkStep.isNailed) {
										FindIKFrames(timeScaleReading, frame, frameNode.frame.character.pinFrameNode.frame, true);
										DefineOriginalIKPlane(frame, true);
										// Nailed matrix = the frame's scale × the step's stored
										// combined-to-base matrix × the character's Matrix, which
										// puts the stored pose into world space.
										Matrix currentFrameMatrix = Matrix.Scaling(frame.vScale) * frame.currentMarkStep.combinedToBaseMatrix.matrix * Matrix;
										Matrix nextFrameMatrix;
										if (frame.nextMarkStep.isNailed)
											nextFrameMatrix = Matrix.Scaling(frame.vScale) * frame.nextMarkStep.combinedToBaseMatrix.matrix * Matrix;
										else
											nextFrameMatrix = frame.CombinedTransformationMatrix;
										frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
									}
									else if (frame.nextMarkStep.isNailed) {
										Matrix currentFrameMatrix = frame.CombinedTransformationMatrix;
										Matrix nextFrameMatrix = Matrix.Scaling(frame.vScale) * frame.nextMarkStep.combinedToBaseMatrix.matrix * Matrix;
										frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
									}
									else {
										frameMatrix = frame.CombinedTransformationMatrix;
									}
									// The blend supplies only the orientation; the translation row
									// is replaced by the curve point, and the tangent is not used.
									Vector3 point, tan;
									frame.currentMarkStep.attachingInfo.attachingCurveCharacter.GetPoint(0, curvePos, true, out point, out tan);
									frameMatrix.M41 = point.X;
									frameMatrix.M42 = point.Y;
									frameMatrix.M43 = point.Z;
								}
								else {
									// When the steps are not on one shared curve, each step builds
									// its own target matrix and the two are interpolated with the
									// softened ratio.
									Matrix currentFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.currentMarkStep, timeScaleReading, frameNode.frame.character.pinFrameNode.frame);
									Matrix nextFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.nextMarkStep, timeScaleReading, frameNode.frame.character.pinFrameNode.frame);

									frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
								}

								Matrix pinFrameMatrix = frameNode.frame.CombinedTransformationMatrix;

								// If either step is nailed, the blended matrix goes to
								// SetIKFramesPoses, which uses the IK frames found above;
								// otherwise the frame and everything below it are set directly.
								if (frame.currentMarkStep.isNailed || frame.nextMarkStep.isNailed) {
									SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
								}
								else
									UpdateFrameMatricesDownward(frame, frameMatrix);
							}
							else {
								// The next step is unconstrained, so the frame blends from the
								// constrained target toward its animated matrix, releasing the
								// constraint by the next step.
								Matrix currentFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.currentMarkStep, timeScaleReading, frameNode.frame.character.pinFrameNode.frame);
								Matrix nextFrameMatrix = frame.CombinedTransformationMatrix;
								Matrix frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
								if (frame.currentMarkStep.isNailed) {
									SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
								}
								else
									UpdateFrameMatricesDownward(frame, frameMatrix);
							}
						}
						else if (frame.nextMarkStep.isNailed || frame.nextMarkStep.attachingInfo != null) {
							// Only the next step constrains, so the frame blends from its animated
							// matrix into the next step's target.
							Matrix currentFrameMatrix = frame.CombinedTransformationMatrix;
							Matrix nextFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.nextMarkStep, timeScaleReading, frameNode.frame.character.pinFrameNode.frame);
							Matrix frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
							if (frame.nextMarkStep.isNailed) {
								SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
							}
							else
								UpdateFrameMatricesDownward(frame, frameMatrix);
						}
					}
					else {
						// With no next step, the current constraint is held fully for all later
						// time readings.
						if (frame.currentMarkStep.isNailed || frame.currentMarkStep.attachingInfo != null) {
							Matrix frameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.currentMarkStep, timeScaleReading, frameNode.frame.character.pinFrameNode.frame);
							if (frame.currentMarkStep.isNailed) {
								SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
							}
							else
								UpdateFrameMatricesDownward(frame, frameMatrix);
						}
					}
				}
			}

			// Children are visited before siblings, so a frame is constrained after its parent's
			// constraint has been pushed down.
			if (frameNode.FirstChildNode != null)
				ApplyFrameNailingConstraint((FrameNode) frameNode.FirstChildNode, timeScaleReading);

			if (frameNode.NextNode != null)
				ApplyFrameNailingConstraint((FrameNode) frameNode.NextNode, timeScaleReading);
		}

        /// <summary>
        /// A list-driven form of the nailing pass. It collects nailed frames downward from the
        /// effective pin frame and upward from the pin frame's parent, then applies the same
        /// per-frame step logic to each collected frame. Matrices are refreshed and the ref flag is
        /// set only when at least one frame was found; an empty list leaves everything untouched.
        /// </summary>
        private void ApplyFrameNailingConstraint_Obselete(float timeScaleReading, ref bool frameMatricesUpdated) {
			ArrayList hasDoneFrameAxisConstraintFrames = new ArrayList();
			FrameDerived pinFrame = GetEffectivePinFrame(timeScaleReading);
			FindNailedFramesDownward(pinFrame, hasDoneFrameAxisConstraintFrames);
			if (pinFrame.parentFrame != null) {
				FindNailedFramesUpward(pinFrame.parentFrame, hasDoneFrameAxisConstraintFrames);
			}

			if (hasDoneFrameAxisConstraintFrames.Count > 0) {
				UpdateFrameMatrices();
				frameMatricesUpdated = true;
				foreach(FrameDerived frame in hasDoneFrameAxisConstraintFrames) {
					if (frame.currentMarkStep != null) {
						if (frame.nextMarkStep != null) {
							// Same softened ratio between the frame's two mark steps as in the
							// tree-walking pass.
							float elapsedTimeRatio = My3DUtil.GetSoftedElapseTime((timeScaleReading - frame.currentMarkStep.timeScaleReading) / (float) (frame.nextMarkStep.timeScaleReading - frame.currentMarkStep.timeScaleReading), frame.currentMarkStep);
							if (frame.currentMarkStep.isNailed || frame.currentMarkStep.attachingInfo != null) {
								if (frame.nextMarkStep.isNailed || frame.nextMarkStep.attachingInfo != null) {
									Matrix frameMatrix;
									if (frame.currentMarkStep.attachingInfo != null 
										&& frame.currentMarkStep.attachingInfo.attachingCurveCharacter != null 
										&& frame.nextMarkStep.attachingInfo != null
										&& frame.nextMarkStep.attachingInfo.attachingCurveCharacter != null
										&& frame.currentMarkStep.attachingInfo.attachingCurveCharacter == frame.nextMarkStep.attachingInfo.attachingCurveCharacter) {
										float curvePos;
										// Enclosed curve: a gap larger than 0.5 is traversed
										// across the seam, exactly as in the tree-walking pass.
										if(frame.currentMarkStep.attachingInfo.attachingCurveCharacter.IsEnclosed) {
											float distance = frame.nextMarkStep.attachingInfo.attachingCurvePos - frame.currentMarkStep.attachingInfo.attachingCurvePos;
											if (Math.Abs(distance) > 0.5f) {
												curvePos = frame.currentMarkStep.attachingInfo.attachingCurvePos - Math.Sign(distance) * elapsedTimeRatio * (1 - Math.Abs(distance));
											} else {
												curvePos =  frame.currentMarkStep.attachingInfo.attachingCurvePos + elapsedTimeRatio * distance;
											}
										}
										else
											curvePos = (1-elapsedTimeRatio) * frame.currentMarkStep.attachingInfo.attachingCurvePos+ elapsedTimeRatio * frame.nextMarkStep.attachingInfo.attachingCurvePos;
										if (frame.currentMarkStep.isNailed) {
											FindIKFrames(timeScaleReading, frame, pinFrame, true);
											DefineOriginalIKPlane(frame, true);
											Matrix currentFrameMatrix = Matrix.Scaling(frame.vScale) * frame.currentMarkStep.combinedToBaseMatrix.matrix * Matrix;
											Matrix nextFrameMatrix;
											if (frame.nextMarkStep.isNailed)
												nextFrameMatrix = Matrix.Scaling(frame.vScale) * frame.nextMarkStep.combinedToBaseMatrix.matrix * Matrix;
											else
												nextFrameMatrix = frame.CombinedTransformationMatrix;
											frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
										}
										else if (frame.nextMarkStep.isNailed) {
											Matrix currentFrameMatrix = frame.CombinedTransformationMatrix;
											Matrix nextFrameMatrix = Matrix.Scaling(frame.vScale) * frame.nextMarkStep.combinedToBaseMatrix.matrix * Matrix;
											frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
										}
										else {
											frameMatrix = frame.CombinedTransformationMatrix;
										}
										Vector3 point, tan;
										// Orientation comes from the blend above, position from
										// the curve point at the blended curve position.
										frame.currentMarkStep.attachingInfo.attachingCurveCharacter.GetPoint(0, curvePos, true, out point, out tan);
										frameMatrix.M41 = point.X;
										frameMatrix.M42 = point.Y;
										frameMatrix.M43 = point.Z;
									}
									else
									{
										Matrix currentFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.currentMarkStep, timeScaleReading, pinFrame);
										Matrix nextFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.nextMarkStep, timeScaleReading, pinFrame);

										frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
									}

									// A nailed step on either side routes the pose through IK;
									// otherwise the frame's subtree is updated directly.
									if (frame.currentMarkStep.isNailed || frame.nextMarkStep.isNailed) {
										SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
									}
									else
										UpdateFrameMatricesDownward(frame, frameMatrix);
								}
								else {
									Matrix currentFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.currentMarkStep, timeScaleReading, pinFrame);
									Matrix nextFrameMatrix = frame.CombinedTransformationMatrix;
									Matrix frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
									if (frame.currentMarkStep.isNailed) {
										SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
									}
									else
										UpdateFrameMatricesDownward(frame, frameMatrix);
								}
							}
							else if (frame.nextMarkStep.isNailed || frame.nextMarkStep.attachingInfo != null) {
								Matrix currentFrameMatrix = frame.CombinedTransformationMatrix;
								Matrix nextFrameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.nextMarkStep, timeScaleReading, pinFrame);
								Matrix frameMatrix = My3DUtil.InterpulateBetween2Matrices(currentFrameMatrix, nextFrameMatrix, elapsedTimeRatio, true);
								if (frame.nextMarkStep.isNailed) {
									SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
								}
								else
									UpdateFrameMatricesDownward(frame, frameMatrix);
							}
						}
						else {
							if (frame.currentMarkStep.isNailed || frame.currentMarkStep.attachingInfo != null) {
								Matrix frameMatrix = ObtainFrameTargetMatrixFrameStepSetting(frame, frame.currentMarkStep, timeScaleReading, pinFrame);
								if (frame.currentMarkStep.isNailed) {
									SetIKFramesPoses(frame, new ReferenceMatrix(frameMatrix), false);
								}
								else
									UpdateFrameMatricesDownward(frame, frameMatrix);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the world matrix a single step asks for, starting from the frame's animated
		/// combined matrix. A nailed step replaces it with its stored base pose, after setting up
		/// IK frames for that pose. Attaching is applied afterward: attaching to a frame replaces
		/// the whole matrix with attachingMatrix × that frame's combined matrix, and attaching to a
		/// curve keeps the rotation and moves the translation to the curve point. A step with
		/// neither setting returns the animated matrix unchanged.
		/// </summary>
		private Matrix ObtainFrameTargetMatrixFrameStepSetting(FrameDerived frame, FrameActionStep step, float time, FrameDerived pinFrame) {
			Matrix frameMatrix = frame.CombinedTransformationMatrix;
			if (step.isNailed) {
				FindIKFrames(time, frame, pinFrame, true);
				DefineOriginalIKPlane(frame, true);
				frameMatrix = Matrix.Scaling(frame.vScale) * step.combinedToBaseMatrix.matrix * Matrix;
			}

			// Attachment runs after nailing, so on a step with both, a frame attachment overrides
			// the nailed pose entirely.
			if (step.attachingInfo != null) {
				if (step.attachingInfo.attachingFrame != null) {
					frameMatrix = step.attachingInfo.attachingMatrix.matrix * step.attachingInfo.attachingFrame.CombinedTransformationMatrix;
				}
				else if(step.attachingInfo.attachingCurveCharacter != null ){
					Vector3 point, tan;
					step.attachingInfo.attachingCurveCharacter.GetPoint(0, step.attachingInfo.attachingCurvePos, true, out point, out tan);
					frameMatrix.M41 = point.X;
					frameMatrix.M42 = point.Y;
					frameMatrix.M43 = point.Z;
				}
			}
			return frameMatrix;
		}

        #endregion
        #region Mesh Explosion handles
        /// <summary>
        /// Sets the mesh explosion for the time reading from the bone action's surrounding steps. A
        /// shrinking size eases with 1 - sqrt(1 - r), and a growing size, or a change in gravity
        /// only, eases with sqrt(r). Gravity and swirling come from the next step while the
        /// explosion changes.
        /// </summary>
        private void UpdateExplosion(BoneActionStep currentStep, BoneActionStep nextStep, float timeScaleReading) {
			// Interpolation is used only between two steps and off the current step's exact time;
			// otherwise the current step's values apply.
			if ((nextStep != null) && (timeScaleReading != currentStep.timeScaleReading))
			{
				if (currentStep.explosionSize != 0  || nextStep.explosionSize != 0)
				{
					float elapsedTimeRatio = (timeScaleReading - currentStep.timeScaleReading) / (float) (nextStep.timeScaleReading - currentStep.timeScaleReading);
					if (currentStep.explosionSize > nextStep.explosionSize)
					{
						// For shrinking, the ratio is reversed: softened 0 maps to 1, giving the
						// current size, and softened 1 maps to 0, giving the next size.
						elapsedTimeRatio = 1 - My3DUtil.GetSoftedElapseTime(elapsedTimeRatio, currentStep);

						// Current 10, next 0, softened 0.75: the ratio becomes 0.25, damp = 1 -
						// sqrt(0.75) ≈ 0.134, and the size ≈ 1.34, so most of the shrink happens
						// early.
						float dampRatio = 1 - (float) Math.Sqrt(1 - elapsedTimeRatio);
						float size = nextStep.explosionSize + dampRatio * (currentStep.explosionSize - nextStep.explosionSize);

						SetMeshExplodeMatrices(false, size, nextStep.explosionGravity, dampRatio, elapsedTimeRatio, nextStep.isSwirling);
					}
					else if (currentStep.explosionSize < nextStep.explosionSize || currentStep.explosionGravity != nextStep.explosionGravity)
					{
						elapsedTimeRatio = My3DUtil.GetSoftedElapseTime(elapsedTimeRatio, currentStep);

                        // Current 0, next 10, softened 0.25: damp = sqrt(0.25) = 0.5, giving size
                        // 5, so the growth is front-loaded.
                        float dampRatio = (float)Math.Sqrt(elapsedTimeRatio);
						float size = currentStep.explosionSize + dampRatio * (nextStep.explosionSize - currentStep.explosionSize);

						SetMeshExplodeMatrices(false, size, nextStep.explosionGravity, dampRatio, elapsedTimeRatio, nextStep.isSwirling);
					}
					else
					{
						// Equal sizes with equal gravity: the current explosion is held at full
						// ratios.
						SetMeshExplodeMatrices(false, currentStep.explosionSize, currentStep.explosionGravity, 1, 1, currentStep.isSwirling);
					}
				}
				else
					SetMeshExplodeMatrices(false, 0, 0, 0, 0, true);
			}
			else {
				if (currentStep.explosionSize != 0)
				{
					SetMeshExplodeMatrices(false, currentStep.explosionSize, currentStep.explosionGravity, 1, 1, currentStep.isSwirling);
				}
				else
					SetMeshExplodeMatrices(false, 0, 0, 0, 0, true);
			}

		}
#endregion
		/// <summary>
		/// Copies the three current binding frames into their Prev fields and records each one's
		/// pivot. A null frame leaves its Prev position at the last recorded value.
		/// </summary>
		public void RecordLastBindingPivotPositions() {
			firstBindingFramePrev = firstBindingFrame;
			if (firstBindingFramePrev != null)
				firstBindingFramePrevPos = firstBindingFramePrev.pivotPos;

			secondBindingFramePrev = secondBindingFrame;
			if (secondBindingFramePrev != null)
				secondBindingFramePrevPos = secondBindingFramePrev.pivotPos;

			thirdBindingFramePrev = thirdBindingFrame;
			if (thirdBindingFramePrev != null)
				thirdBindingFramePrevPos = thirdBindingFramePrev.pivotPos;

		}

		/// <summary>
		/// Poses the whole character at a time reading. It updates each animated frame, refreshes
		/// matrices, and places the root from the pin steps around the time. It then either caches
		/// per-frame pivot lengths and updates string-constrained characters, or in the other case
		/// only refreshes matrices. Design mode also records which frame is pinned.
		/// </summary>
		public void UpdateFrames(float timeScaleReading, bool applyConstraint) {
			// Each animated frame is updated through its animation-blend copy, its
			// primary-embedded copy, or itself, according to this character's role.
			foreach(FrameDerived frame in boneAction.frameActionsHashtable.Keys) {
				if (isAnimationBlendingCharacter) {
					UpdateFrame(frame.animationBlendFrame, timeScaleReading);
				}
				else if (isPrimaryEmbededCharacter) {
					UpdateFrame(frame.primaryAnimationBlendFrame, timeScaleReading);
				}
				else {
					UpdateFrame(frame, timeScaleReading);
				}
			}

			// A primary embedded character stops after the per-frame update; it gets no matrix
			// refresh, root pinning or pivot caching here.
			if (!isPrimaryEmbededCharacter) {
				// Matrices must be current before the pin adjustment reads them.
				UpdateFrameMatrices();
				PinFrameStep prevPinFrameStep;
				int prevPinFrameStepIndex;
				PinFrameStep currentPinFrameStep;
				int currentPinFrameStepIndex;
				PinFrameStep nextPinFrameStep;
				int nextPinFrameStepIndex;
				boneAction.pinFrameObject.GetPrevAndCurrentAndNextStep(timeScaleReading, out prevPinFrameStep, out prevPinFrameStepIndex, out currentPinFrameStep, out currentPinFrameStepIndex, out nextPinFrameStep, out nextPinFrameStepIndex);
				if (currentPinFrameStep != null) {
					// Exactly on a pin step, that step alone places the root; between two steps
					// they are blended; past the last step the current step is held.
					if (currentPinFrameStep.frameActionStep.timeScaleReading == timeScaleReading) {
						AdjuctRootFrameMatrixFromOnePinStep(currentPinFrameStep);
					}
					else {
						if (nextPinFrameStep != null)
							AdjuctRootFrameMatrixFromTwoPinSteps(currentPinFrameStep, nextPinFrameStep, timeScaleReading);
						else
							AdjuctRootFrameMatrixFromOnePinStep(currentPinFrameStep);
					}
				}

				if (applyConstraint) {
					bool isUpdate = false;
					{
						if (!isUpdate) {
							UpdateFrameMatrices();
						}

						// For every frame, caches the length of its pivot offset as seen in world
						// space, next to the local design-time length.
						foreach (FrameDerived childFrame in allFrames) {
							// The pivot offset is the translation row of the frame's local
							// TransformMatrixPrev.
							Vector3 pivotPosition = new Vector3(childFrame.TransformMatrixPrev.M41, childFrame.TransformMatrixPrev.M42, childFrame.TransformMatrixPrev.M43);
							if (IsInDesignMode)
								childFrame.designPurposeProperies.pivotLength = pivotPosition.Length();

							// TransformNormal drops translation, so only the parent's rotation and
							// scale apply: an offset of (0,2,0) under a uniformly scaled ×3 parent
							// has length 6.
							if (childFrame.parentFrame != null)
								pivotPosition.TransformNormal(childFrame.parentFrame.CombinedTransformationMatrix);
							else
								pivotPosition.TransformNormal(childFrame.character.Matrix);

							childFrame.pivotPtToParentWSLength = pivotPosition.Length();
						}

						if (stringConstraintCharacters != null) {
							foreach(Character characterInStringConstraint in stringConstraintCharacters) {
								// Each string-constrained character is updated at the same time
								// reading, using this character's playback state fields and its
								// own saved scaler reading.
								characterInStringConstraint.UpdateCharacter(timeScaleReading, isUpdateStepPositionToo, withFreeFallEffect, isPlayingAnimation, currentTimeScalerReading, ref characterInStringConstraint.timeScalerReadingSaved, isGoFreeAnimation, isSettingFreeFall);
							}
							isUpdate = true;
						}
					}
				}
				else
				{
					UpdateFrameMatrices();
					foreach (FrameDerived childFrame in allFrames) {
						if (IsInDesignMode) {
							Vector3 pivotPosition = new Vector3(childFrame.TransformMatrixPrev.M41, childFrame.TransformMatrixPrev.M42, childFrame.TransformMatrixPrev.M43);
							childFrame.designPurposeProperies.pivotLength = pivotPosition.Length();
						}
					}
				}

				// In design mode the pinned frame is the frame of the current pin step's
				// FrameAction, or the root frame when no pin step applies.
				if (isInDesignMode)
				{
					if (currentPinFrameStep != null)
						pinnedFrame = ((FrameAction) currentPinFrameStep.frameActionStep.parent).frame;
					else
						pinnedFrame = frameRoot;
				}
			}
		}

		/// <summary>
		/// For selfBlendingPos &gt; 0, pulls every frame whose action does not start and end on the
		/// same matrix toward its action's first step. The local matrix and the scale are blended
		/// by selfBlendingPos, so 0 keeps the current pose and 1 reaches the first step. The source
		/// values come from frameAction.frame, and the results are written to the role-specific
		/// copy. If any frame changed, the root is corrected and the character's matrices are
		/// refreshed; otherwise nothing is written.
		/// </summary>
		private void SelfBlendFrame(Character character, float selfBlendingPos, BoneAction boneAction, float timeScaleReading) {
			if (selfBlendingPos > 0) {
				FrameDerived targetedFrame;
				if (character.isAnimationBlendingCharacter) {
					targetedFrame = boneAction.positionFrame.animationBlendFrame;
				}
				else if (character.isPrimaryEmbededCharacter) {
					targetedFrame = boneAction.positionFrame.primaryAnimationBlendFrame;
				}
				else {
					targetedFrame = boneAction.positionFrame;
				}

				// The position frame's base-space location before blending, kept to measure how
				// far the blend moves it.
				Matrix currentFrameMatrix = FrameDerived.GetFrameCombineToBaseMarix(targetedFrame);
				Vector3 referencePoint = new Vector3(currentFrameMatrix.M41, currentFrameMatrix.M42, currentFrameMatrix.M43);

				bool needUpdateChildFrame = false;
				foreach(FrameAction frameAction in boneAction.frameActionsHashtable.Values) {
					if (!frameAction.isStartAndEndMatrixTheSame) {
						needUpdateChildFrame = true;
						// steps[0] is the action's first step, whose bone settings are the blend
						// target.
						FrameActionStep frameActionStep = (FrameActionStep) frameAction.steps[0];
						FrameDerived frame;
						if (character.isAnimationBlendingCharacter) {
							frame = frameAction.frame.animationBlendFrame;
						}
						else if (character.isPrimaryEmbededCharacter) {
							frame = frameAction.frame.primaryAnimationBlendFrame;
						}
						else {
							frame = frameAction.frame;
						}

						frame.TransformMatrixPrev = My3DUtil.InterpulateBetween2Matrices(frameAction.frame.TransformMatrixPrev, frameActionStep.boneActionSettings.matrix, selfBlendingPos, false);
						frame.vScale = (1-selfBlendingPos) * frameAction.frame.vScale + selfBlendingPos * frameActionStep.boneActionSettings.vScale;
					}
				}

				if (needUpdateChildFrame)
				{
					if (!isPrimaryEmbededCharacter) {
						if (isLeadCharacter || (mainAnimationBlendingCharacter != null && mainAnimationBlendingCharacter.isLeadCharacter)) {
							// For a lead character, or one whose main blending character leads,
							// the root is shifted by the opposite of the position frame's drift:
							// if the position frame moved by (1,0,0), the root is translated by
							// (-1,0,0).
							Matrix newFrameMatrix = FrameDerived.GetFrameCombineToBaseMarix(targetedFrame);
							Vector3 newReferencePoint = new Vector3(newFrameMatrix.M41, newFrameMatrix.M42, newFrameMatrix.M43);
							Vector3 diff = newReferencePoint - referencePoint;
							character.frameRoot.TransformMatrixPrev *= Matrix.Translation(-diff);
						}
						BoneActionStep prevPosStep = null;
						int prevPosStepIndex;
						BoneActionStep currentPosStep = null;
						int currentPosStepIndex;
						BoneActionStep nextPosStep = null;
						int nextPosStepIndex;
						boneAction.positionAction.GetPrevAndCurrentAndNextSteps(timeScaleReading, out prevPosStep, out prevPosStepIndex, out currentPosStep, out currentPosStepIndex, out nextPosStep, out nextPosStepIndex);
						// The position action's desired placement is reapplied only when no
						// position step is current or the current one is not attached to a frame.
						if (currentPosStep == null || (currentPosStep.frameAttachTo == null)) {
							Vector3 newFrameRootPivotPos = new Vector3(character.frameRoot.TransformMatrixPrev.M41, character.frameRoot.TransformMatrixPrev.M42, character.frameRoot.TransformMatrixPrev.M43);
							Matrix boneActionMatrixInverse = FrameDerived.GetFrameCombineToBaseMarix(targetedFrame);
							// boneActionMatrixInverse is passed by ref, and the value it holds
							// after the call is what gets inverted on the next line.
							Matrix desiredMatrix = PositionAction.GetPositionFrameDesiredMatrix(boneAction, currentFrameMatrix, ref boneActionMatrixInverse, false, false);
							character.frameRoot.TransformMatrixPrev *= Matrix.Invert(boneActionMatrixInverse) * desiredMatrix;
						}
					} 

					// Combined matrices are refreshed only when at least one frame was blended.
					character.UpdateFrameMatrices();
				}

			}
		}

		/// <summary>
		/// Detailed frame update is skipped only for an embedded bone action outside design mode
		/// whose frame is not marked as in animation.
		/// </summary>
		public void UpdateFrame(FrameDerived frame, float timeScaleReading) {
			if (boneAction.type != BoneAction.Type.Embeded || isInDesignMode || frame.isInAnimation) {
				UpdateFrameDetail(frame, timeScaleReading, boneAction);
			}
		}
	}
}
