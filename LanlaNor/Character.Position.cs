/*
 * Places a character's frames and base matrix for the current time scale reading. AttachToCurve
 * lays a chain of frames along another character's curve, turns each frame toward the next sample
 * point and twists it about its local X axis, then can blend the result with the pose held before
 * attaching. UpdateCharacterPosition looks for a free fall group that covers the reading and hands
 * off to either the free-fall or the non-free-fall path. The non-free-fall path sets the base
 * matrix from the current step, by interpolating between steps, or by pivot binding.
 * MoveCharacterPosByPivotBinding and ConstraintHeight then keep binding frames planted: the first
 * cancels horizontal pivot drift, and the second binds frames to the ground or lifts the character
 * out of it.
 */
using System;
using System.Collections;

using Microsoft.DirectX;          // main namespace; always needed
using Microsoft.DirectX.Direct3D; // for the Device object, and other 3D objects

namespace LanlaNor
{	
	public partial class Character : BasicVisibleObject
	{
		/// <summary>
		/// Walks the attaching frames in order. Frame 0 gets the curve position
		/// leadFrameCurveAttachingPos, and each later frame gets the position reached by stepping
		/// along the curve by that frame's pivot-to-parent length, so consecutive frames sit one
		/// bone length apart. A weight below 1 mixes the attached pose with the pose held before
		/// the call.
		/// </summary>
		private void AttachToCurve(
				FrameDerived[] effectiveAttachingFrames
				,float leadFrameCurveAttachingPos
				,CurveCharacter curveCharacter
				,float curveAttachingWeight)
		{
			// With nothing to attach, the pose and frame matrices are left untouched.
			if (effectiveAttachingFrames == null || effectiveAttachingFrames.Length == 0) {
				return;
			}
			
			// These hold a snapshot of the blending frames' local matrices taken before any
			// attaching. They are filled and read only when the weight is below 1, and stay null
			// otherwise.
			Matrix[] effectiveAttachingFrameMatrixSingleAttached = null;
			ArrayList effectiveFrames = null;
			
			if (curveAttachingWeight < 1f) {
				effectiveFrames = FindBlendingFrames(null, effectiveAttachingFrames[0], null);
				
				effectiveAttachingFrameMatrixSingleAttached = new Matrix[effectiveFrames.Count];
				for (int i = 0; i < effectiveFrames.Count; i++) {
					effectiveAttachingFrameMatrixSingleAttached[i]  = ((FrameDerived)(effectiveFrames[i])).TransformMatrixPrev;
				}
			}
			
			
			// The curve character's first child frame stands for its root when present; otherwise
			// the root itself is used.
			FrameDerived effectiveCharacterFrameRootRepresentativeFrame = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot; 
			
			// This is the representative frame's local X axis in world space, used as the
			// reference up direction.
			Vector3 curveCharacterRootUpVector =
				Vector3.TransformNormal(new Vector3(1f, 0f, 0f), effectiveCharacterFrameRootRepresentativeFrame.CombinedTransformationMatrix);
			
			// Stores the reference direction in each frame's own local space, measured against the
			// frame's combined matrix before it is moved, for the twist step further down.
			foreach (FrameDerived frame in effectiveAttachingFrames) {
				frame.curveAttachingUpVector = 
					Vector3.TransformNormal(
						curveCharacterRootUpVector, 
						Matrix.Invert(frame.CombinedTransformationMatrix)
					);
			}		
			
			
			
			float curveCharacterCurveSpaceLengthPerOneWorldUnit = curveCharacter.WorldLengthToCurveSpaceLengthConversionRate;
			
			float myTraversedWorldCoordinateLength = 0;
			
			Vector3 attachmentPt = Vector3.Empty;
			Vector3 attachmentPivotNextPt = Vector3.Empty;
			
			Vector3 ptAtCurve = Vector3.Empty;
			Vector3 ptDerivativeAtCurve = Vector3.Empty;
			
			// Each iteration reuses the point and derivative sampled for the next frame in the
			// previous iteration, so GetPoint is called once per frame in all.
			for (int i = 0; i < effectiveAttachingFrames.Length; i++) 
			{
				
				FrameDerived myFrame = effectiveAttachingFrames[i];
				FrameDerived myNextFrame = (i+1 < effectiveAttachingFrames.Length ? effectiveAttachingFrames[i+1] : null);
				
				float myAttachmentPos;
				if (i == 0) {
					myAttachmentPos = leadFrameCurveAttachingPos;
					curveCharacter.GetPoint(0, myAttachmentPos, true, out attachmentPt, out ptDerivativeAtCurve);
				}
				else {
					// ptAtCurve holds the derivative returned by the previous iteration's GetPoint
					// call at this frame's position.
					myAttachmentPos = myTraversedWorldCoordinateLength;
					attachmentPt = attachmentPivotNextPt;
					ptDerivativeAtCurve = ptAtCurve;
				}
				
				effectiveAttachingFrames[i].curveAttachingPosition = myAttachmentPos;
				
				// boneAction belongs to this character, not to curveCharacter. Reversing walks the
				// chain toward lower curve positions.
				bool effectiveAttachingToCurveReverted = boneAction.reverseAttachingToCurve;
				
				if (myNextFrame != null) {
					float myNextFramePivot2ParentLength = myNextFrame.pivotPtToParentWSLength; 
					
					// Example: a pivot length of 2 world units, a rate of 0.5 and a TotalLength of
					// 10 give a step of 2*0.5/10 = 0.1. A frame at 0.3 then puts the next frame at
					// 0.4, or at 0.2 when reversed.
					myTraversedWorldCoordinateLength =
						myAttachmentPos + (effectiveAttachingToCurveReverted ? -1f : 1f) 
							* (myNextFramePivot2ParentLength * curveCharacterCurveSpaceLengthPerOneWorldUnit / curveCharacter.TotalLength);
					
					
					
					curveCharacter.GetPoint(0, myTraversedWorldCoordinateLength, true, out attachmentPivotNextPt, out ptAtCurve);
				}
				else {	
					// NaN marks the last frame, which has no next point, so its direction comes
					// from the curve derivative alone.
					myTraversedWorldCoordinateLength = float.NaN;
				}
				
				
				
				
				// Keeps the frame's current rotation and scale but moves its origin onto the curve
				// point.
				Matrix combinedMat = myFrame.CombinedTransformationMatrix;
				
				combinedMat.M41 = attachmentPt.X;
				combinedMat.M42 = attachmentPt.Y;
				combinedMat.M43 = attachmentPt.Z;
				
				
				
				// The first matrix row is the frame's local X axis in world space, treated as the
				// bone's forward direction.
				Vector3 myForwardVector = new Vector3(combinedMat.M11, combinedMat.M12, combinedMat.M13);
				Vector3 myVelocityVector = effectiveAttachingToCurveReverted ? -ptDerivativeAtCurve : ptDerivativeAtCurve;
				// Where a next point exists, the chord to it replaces the derivative, so the bone
				// points exactly at its child's position. A zero chord, where both points are
				// equal, falls back to the derivative.
				if (!float.IsNaN(myTraversedWorldCoordinateLength)) {
					Vector3 preliminaryVelocityVector = attachmentPivotNextPt-attachmentPt;

					if (preliminaryVelocityVector != Vector3.Empty) {
						myVelocityVector = preliminaryVelocityVector;
					}
				}
				
				
				
				
				// Rotating about the cross product of forward and velocity swings forward onto
				// velocity by the angle between them.
				Vector3 myRotateAxis = Vector3.Cross(myForwardVector,myVelocityVector);
				
				float myRotateAngle;
				
				// Parallel vectors give a zero cross product, so the frame's Y row is used as the
				// axis instead. The turn is half a circle when the vectors point opposite ways and
				// zero when they match.
				if (My3DUtil.TwoVectorsAlligned(myForwardVector, myVelocityVector)) {
					myRotateAxis = new Vector3(combinedMat.M21, combinedMat.M22, combinedMat.M23);	// the character's vertical axis in its local space
					
					if (Vector3.Dot(myForwardVector, myVelocityVector) < 0f) {
						myRotateAngle = (float)System.Math.PI;
					}
					else {
						myRotateAngle = 0f;
					}
				}
				else {
					myRotateAngle = My3DUtil.GetAngleBetweenTwoVectors(myForwardVector,myVelocityVector);
				}
				
				combinedMat = My3DUtil.GetRotatedMatrix(combinedMat,myRotateAxis,false,myRotateAngle);
				
				
				// The target up direction is taken in the frame's newly rotated local space. It is
				// the curve character's root X axis when the bone action fixes up on the curve
				// character, and world Y otherwise.
				Vector3 myUpAxisVector;
				
				if (boneAction.attachingToCurveUpVectorFixedOnCurveCharacter) {
					FrameDerived effectiveCharacterFrameRootRepresentativeFrame2 = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot; 
			
					myUpAxisVector = Vector3.TransformNormal(
							Vector3.TransformNormal(new Vector3(1f, 0f, 0f), effectiveCharacterFrameRootRepresentativeFrame2.CombinedTransformationMatrix),
							Matrix.Invert(combinedMat)
							);	// the normal vector of two other axes
				}
				else {
					myUpAxisVector = Vector3.TransformNormal(
						new Vector3(0f, 1f, 0f),
						Matrix.Invert(combinedMat)
					);	// the normal vector of two other axes
				}
				
				// Crossing with X and then crossing X with the result keeps only the part of the
				// up vector that is perpendicular to local X. A zero result means up lies along X,
				// and no twist is done.
				Vector3 myUpPlaneDesiredVector = Vector3.Cross(
						myUpAxisVector,
						new Vector3(1f, 0f, 0f)
				);
				
				if (myUpPlaneDesiredVector != Vector3.Empty) {
					
					Vector3 myUpPlaneDesiredVector2 = Vector3.Cross(new Vector3(1f, 0f, 0f), myUpPlaneDesiredVector);
					
					// The same projection is applied to the reference direction stored for each
					// frame before the loop.
					myUpPlaneDesiredVector = Vector3.Cross(
							myFrame.curveAttachingUpVector,
							new Vector3(1f, 0f, 0f)
					);
					
					if (myUpPlaneDesiredVector != Vector3.Empty) {
						Vector3 myUpPlaneDesiredVector3 = Vector3.Cross(new Vector3(1f, 0f, 0f), myUpPlaneDesiredVector);
						
						// Twists the matrix about local X by the angle from the stored reference
						// direction to the target up direction, with X passed as the axis for
						// measuring that angle.
						combinedMat = My3DUtil.GetRotatedMatrix(
							combinedMat,
							new Vector3(1f, 0f, 0f),
							true,
							 My3DUtil.GetAngleBetweenTwoVectors(
								myUpPlaneDesiredVector3,
								myUpPlaneDesiredVector2,
								new Vector3(1f, 0f, 0f)
								)
							);
					}
					
				}
				
				if (i == 0) {
					// The frame's combined matrix is its chain from the root times the root's
					// matrix. So root × inverse(frame) × target is the root transform that puts
					// this frame at the target, and the rest of the skeleton moves with it.
					Matrix finalMat = frameRoot.CombinedTransformationMatrix * Matrix.Invert(myFrame.CombinedTransformationMatrix) * combinedMat;
					
					// Removes the root scale on the left and the character's Matrix on the right,
					// so the stored local matrix equals finalMat once it is rescaled and
					// multiplied by that Matrix again.
					frameRoot.TransformMatrixPrev = Matrix.Invert(Matrix.Scaling(frameRoot.vScale)) * finalMat * Matrix.Invert(this.Matrix);
					UpdateFrameMatrices();
				}
				else  if (i < effectiveAttachingFrames.Length - 1) {
					// Middle frames pass their new combined matrix together with the next
					// attaching frame. The last frame instead updates its whole subtree downward.
					UpdateFrameMatrices(myFrame, combinedMat, effectiveAttachingFrames[i+1]);
				}
				else {
					UpdateFrameMatricesDownward(myFrame, combinedMat);
				}
				
			}
			
			
			
			
			// now for the effective frames, go through them to interplot their transformation matrices
			
			if (curveAttachingWeight < 1f) {
				// Blends each snapshot matrix with its new local matrix by curveAttachingWeight,
				// then recomputes the combined matrices from the blended locals. The indices line
				// up because both arrays were built from the same effectiveFrames list.
				for (int i = 0; i < effectiveFrames.Count; i++) {
					
					((FrameDerived)(effectiveFrames[i])).TransformMatrixPrev  = 
							My3DUtil.InterpulateBetween2Matrices(
									effectiveAttachingFrameMatrixSingleAttached[i]
									,((FrameDerived)(effectiveFrames[i])).TransformMatrixPrev
									,curveAttachingWeight
									,false
							);
				}
				
				UpdateFrameMatrices();
			}
		}
		
		/// <summary>
		/// Clears the moved-by-binding flag first, because the binding routines called below set it
		/// again when they move the character.
		/// </summary>
		private void UpdateCharacterPosition(float timeScaleReading, Character character, BoneActionStep prevStep, BoneActionStep currentStep, BoneActionStep nextStep, bool isUpdateStepPositionToo, bool withFreeFallEffect, bool isSettingDynamicStepPosition, bool isGoFreeAnimation, bool isSettingFreeFall) {
			
			positionHasbeenMovedByBinding = false;
			
			if (!withFreeFallEffect) {
				UpdateCharacterPositionNoFreeFall(timeScaleReading, character, prevStep, currentStep, nextStep, isUpdateStepPositionToo, isSettingDynamicStepPosition, isGoFreeAnimation, isSettingFreeFall); 
				return;
			}
			
			// Now check if it is within a free fall group and proceed.
			
			FreeFallGroup freeFallGroup = null;
			// A group covers readings after its start step's reading, up to and including its end
			// step's reading, and the first group that matches wins. Example: a start at 2 and an
			// end at 5 cover 3 and 5 but not 2, unless the start step is InAir.
			if (character.boneAction.positionAction.freeFallGroups != null) {
				BoneActionStep prevFreeFallStep;
				BoneActionStep followingFreeFallStep;
				
				foreach (FreeFallGroup freeFallGrp in character.boneAction.positionAction.freeFallGroups) {
					prevFreeFallStep = (BoneActionStep)character.boneAction.positionAction.steps[freeFallGrp.startStepNo];
					followingFreeFallStep = (BoneActionStep)character.boneAction.positionAction.steps[freeFallGrp.endStepNo];
					
					if (timeScaleReading > prevFreeFallStep.timeScaleReading && timeScaleReading <= followingFreeFallStep.timeScaleReading) {
						freeFallGroup = freeFallGrp;
						break;
					}
					else if (timeScaleReading == prevFreeFallStep.timeScaleReading && prevFreeFallStep.style == BoneActionStep.Style.InAir) {
						freeFallGroup = freeFallGrp;
						break;
					}
				}
			}
			
			// prevStep and isSettingFreeFall are not passed to the free-fall path.
			if (freeFallGroup == null) {
				UpdateCharacterPositionNoFreeFall(timeScaleReading, character, prevStep, currentStep, nextStep, isUpdateStepPositionToo, isSettingDynamicStepPosition, isGoFreeAnimation, isSettingFreeFall);
			}
			else {
				UpdateCharacterPositionWithFreeFall(timeScaleReading, character, currentStep, nextStep, freeFallGroup, isUpdateStepPositionToo, isSettingDynamicStepPosition, isGoFreeAnimation);
			}
		}
		
		/// <summary>
		/// Sets character.BaseMatrix for one reading. Exactly on a step, it uses the step's static
		/// matrix, interpolates from the previous step, or applies pivot binding, and it may write
		/// the result back into the step. Between steps, it interpolates toward the next step, or
		/// holds the last step's pose when there is none.
		/// </summary>
		private void UpdateCharacterPositionNoFreeFall(float timeScaleReading, Character character, BoneActionStep prevStep, BoneActionStep currentStep, BoneActionStep nextStep, bool isUpdateStepPositionToo, bool isSettingDynamicStepPosition, bool isGoFreeAnimation, bool isSettingFreeFall) {
			
			if (currentStep == null) {
				return;
			}
			
			// Exact equality means the reading sits on this step's key time.
			if (timeScaleReading == currentStep.timeScaleReading) {
				// Captures the attach frame's current combined matrix, both in world space and
				// relative to its owning character's Matrix, so later readings can follow that
				// frame. The static copy is a separate ReferenceMatrix holding the same value.
				if (isUpdateStepPositionToo && !isUpdatingFreeFallData && currentStep.frameAttachTo != null) {
					FrameDerived frameAttachedTo = null;
					// An animation blending character uses the frame's animationBlendFrame
					// counterpart rather than the frame itself.
					if (isAnimationBlendingCharacter) {
						frameAttachedTo = currentStep.frameAttachTo != null ? currentStep.frameAttachTo.animationBlendFrame : null;
					}
					else {
						frameAttachedTo = currentStep.frameAttachTo;
					}
					
					// AnimationBlendCharacter's FrameDerivied structure is constructed by itself, character is constructed by Directx.
					if (currentStep.canInheritParentScale) {
						currentStep.attachFrameCombinedMatrix = new ReferenceMatrix(frameAttachedTo.CombinedTransformationMatrix);
						currentStep.attachFrameCombinedToBaseMatrix = new ReferenceMatrix(frameAttachedTo.CombinedTransformationMatrix * Matrix.Invert(frameAttachedTo.character.Matrix));
					}
					else {
						currentStep.attachFrameCombinedMatrix = new ReferenceMatrix(frameAttachedTo.CombinedMatNoSizeScaled);
						currentStep.attachFrameCombinedToBaseMatrix = new ReferenceMatrix(frameAttachedTo.CombinedMatNoSizeScaled * Matrix.Invert(frameAttachedTo.character.Matrix));
					}
					
					currentStep.attachFrameCombinedMatrixStaticFixed = new ReferenceMatrix(currentStep.attachFrameCombinedMatrix.matrix);
				}
				
				// The first step has nothing to interpolate from, so it always takes its static
				// base matrix.
				if (prevStep == null) {
					if (currentStep.frameAttachTo == null) {
						character.BaseMatrix = currentStep.baseMatrixStatic;
						
						// On a first Stand step, pivot binding runs only when maxActionKeyTime is
						// 0.
						if (boneAction.maxActionKeyTime == 0 && currentStep.style == BoneActionStep.Style.Stand) {
							MoveCharacterPosByPivotBinding(character, currentStep);
						}
						
						if (currentStep.style == BoneActionStep.Style.Stand || currentStep.style == BoneActionStep.Style.SurfaceBind) {
							ConstraintHeight(character, currentStep, false, true);
						}
					}
					else {
						character.BaseMatrix = currentStep.baseMatrixStatic;
					}
				}
				else if (currentStep.frameAttachTo == null) {
					if (isSettingFreeFall) {
						character.BaseMatrix = currentStep.baseMatrixStatic;
					}
					else {
						// Two consecutive unattached Stand steps keep the static pose and let
						// pivot binding cancel pivot drift. Otherwise dynamic mode interpolates
						// from prevStep.
						if (prevStep.style == BoneActionStep.Style.Stand && currentStep.style == BoneActionStep.Style.Stand && prevStep.frameAttachTo == null) {
							character.BaseMatrix = currentStep.baseMatrixStatic;
							MoveCharacterPosByPivotBinding(character, currentStep); 
						}
						else if (!isSettingDynamicStepPosition) {
							character.BaseMatrix = currentStep.baseMatrixStatic;
						}
						else {
							UpdateCharacterFromLastStepPositionNoFreeFall(character, prevStep, currentStep, timeScaleReading);
						}
						
						if (currentStep.style == BoneActionStep.Style.Stand || currentStep.style == BoneActionStep.Style.SurfaceBind) {
							ConstraintHeight(character, currentStep, false, true);
						}
					}
				}
				else {
					// Attached steps interpolate only in dynamic mode, and only when free fall is
					// not being set.
					if ( (!isSettingDynamicStepPosition ) || isSettingFreeFall) {
						character.BaseMatrix = currentStep.baseMatrixStatic;
					}
					else {
						UpdateCharacterFromLastStepPositionNoFreeFall(character, prevStep, currentStep, timeScaleReading);
					}
				}
				
				// Writes the resolved base matrix back into the step, so the step records where
				// the character actually ended up.
				if (isUpdateStepPositionToo) {
					if (isGoFreeAnimation && currentStep.frameAttachTo == null) {						
						// Compares the base translation reached above with the step's stored
						// translation. This must run before the write-back below, which would make
						// the difference zero.
						Vector3 diffVect = 
								new Vector3(character.BaseMatrix.M41, character.BaseMatrix.M42, character.BaseMatrix.M43) 
								- new Vector3(currentStep.baseMatrixStatic.M41, currentStep.baseMatrixStatic.M42, currentStep.baseMatrixStatic.M43);
						
						// The threshold scales with the object: a radius of 50 gives 0.005. Any
						// axis above it hands the whole offset vector to
						// TranslationStepBaseMatrix.
						float diffFloatEpsilon = ObjectRadius/10000f;
						
						if (Math.Abs(diffVect.X) > diffFloatEpsilon || Math.Abs(diffVect.Y) > diffFloatEpsilon || Math.Abs(diffVect.Z) > diffFloatEpsilon) {
							boneAction.positionAction.TranslationStepBaseMatrix(diffVect);
						}
					}
					
					currentStep.BaseMatrixStatic = character.BaseMatrix;
				}
			}
			else {
				// Between key times, the pose is interpolated from currentStep toward nextStep.
				if (nextStep != null) {
					UpdateCharacterFromLastStepPositionNoFreeFall(character, currentStep, nextStep, timeScaleReading);
				}
				else {
					// Past the last step, the pose is held at the last step's static matrix. Pivot
					// binding and the height constraint still apply to unattached steps.
					character.BaseMatrix = currentStep.baseMatrixStatic;
					if (currentStep.frameAttachTo == null) {
						if (currentStep.style == BoneActionStep.Style.Stand) {
							MoveCharacterPosByPivotBinding(character, currentStep);
						}
						
						if (currentStep.style == BoneActionStep.Style.Stand || currentStep.style == BoneActionStep.Style.SurfaceBind) {
							ConstraintHeight(character, currentStep, false, true);
						}
					}
				}
			}
		}
		
		
		/// <summary>
		/// process pivot binding, after process pivot binding, there still might be some binding information left or none.
		/// the possibilities: 
		/// 		1> pivot binding totally done and one last bindingFrame left. 
		/// 		2> two binding points are left. 
		/// 		3> no binding frame left.
		/// </summary>
		private void MoveCharacterPosByPivotBinding(Character character, BoneActionStep currentStep) {
			
			// Does nothing unless a previous binding frame is recorded. It expects
			// firstBindingFramePrev to be set whenever the second or third one is.
			if (character.thirdBindingFramePrev != null || character.secondBindingFramePrev != null || character.firstBindingFramePrev != null) {
				Vector3 originalCharacterPos = character.Position;
				// Two or three binding frames are first grounded by ConstraintHeight. A single
				// frame goes straight to the horizontal correction.
				if ( (character.thirdBindingFramePrev != null) || (character.secondBindingFramePrev != null) ) {
					ConstraintHeight(character, currentStep, false, true);
				}
				
				// Only horizontal pivot movement is cancelled, and Y is left to ground binding.
				// With three frames, only the first frame's movement is used.
				if (character.thirdBindingFramePrev != null) {
					Vector3 firstBindingFramePivotPointMovement = (character.firstBindingFramePrev.pivotPos - character.firstBindingFramePrevPos);
					firstBindingFramePivotPointMovement.Y = 0f;
					
					character.Position = character.Position - firstBindingFramePivotPointMovement;
				}
				else if (character.secondBindingFramePrev != null) {
					Vector3 secondBindingFramePivotPointMovement = (character.secondBindingFramePrev.pivotPos - character.secondBindingFramePrevPos);
					secondBindingFramePivotPointMovement.Y = 0f;
					Vector3 firstBindingFramePivotPointMovement = (character.firstBindingFramePrev.pivotPos - character.firstBindingFramePrevPos);
					firstBindingFramePivotPointMovement.Y = 0f;
					
					// Example: movements (0.2, 0.5, 0) and (0.4, -0.1, 0.2) flatten to (0.2, 0, 0)
					// and (0.4, 0, 0.2). Their average (0.3, 0, 0.1) is subtracted from the
					// position.
					character.Position = character.Position - ((firstBindingFramePivotPointMovement + secondBindingFramePivotPointMovement) * 0.5f);
				}
				else if (character.firstBindingFramePrev != null) {
					Vector3 firstBindingFramePivotPointMovement = (character.firstBindingFramePrev.pivotPos - character.firstBindingFramePrevPos);
					firstBindingFramePivotPointMovement.Y = 0f;
					character.Position = character.Position - firstBindingFramePivotPointMovement;
				}
				
				// Records the net offset, including any height change, so the caller can see how
				// far binding moved the character.
				character.positionMovementByBinding = character.Position - originalCharacterPos;
				character.positionHasbeenMovedByBinding = true;
			} 
		}
		
		/// <summary>
		/// With onlyForUnderGround false, rebinds the character to the ground through its lowest
		/// frames, repeating while those lowest frames keep changing. With it true, the character
		/// is only lifted when a binding pivot has sunk below ground. In both cases the actual move
		/// needs bindingCharacter.
		/// </summary>
		private void ConstraintHeight (Character character, BoneActionStep currentStep, bool onlyForUnderGround, bool bindingCharacter) {
			
			// Terrain characters are never height-constrained.
			if ( !(this is TerrainCharacter) ) {
				if (!onlyForUnderGround) {
					character.positionHasbeenMovedByBinding = true;
					
					if (currentStep.thirdBindingStartFrame != null || currentStep.secondBindingStartFrame != null) {
						if (currentStep.thirdBindingStartFrame != null) {
							
							// here run the binding repeatedly to make sure the
							// 3 pivot points point stay at the same orginal position
							Vector3 combinedMesh3Position = Position;
							
							// Binding can change which frame in each train is lowest, so binding
							// repeats. It runs at most five passes, or two when the window has no
							// terrain character, and stops on the second or a later pass once the
							// lowest frames found before and after binding agree.
							for (int i = 0; i < 5; i++) {
								if (isAnimationBlendingCharacter) {
									character.firstBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame);
									character.secondBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame.animationBlendFrame);
									character.thirdBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.thirdBindingStartFrame.animationBlendFrame);
								}
								else {
									character.firstBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame);
									character.secondBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame);
									character.thirdBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.thirdBindingStartFrame);
								}
								
								if (bindingCharacter) {
									character.BindThreeFramesToGround(character.firstBindingFrame, character.secondBindingFrame, character.thirdBindingFrame);
								}
								// Binding may move the character in any direction. Only the new
								// height is kept, and X and Z return to the position saved before
								// the loop.
								Position = new Vector3(combinedMesh3Position.X, Position.Y, combinedMesh3Position.Z);
								
								if (!graphicWindow.HasTerrainCharacter && i >= 1) {
									return;
								}
								
								// calculate 3 pivots again, and check if the pivot binding rule still applied to them, if not, not reestablish them.
								FrameDerived firstBindingFrameReMatch;
								FrameDerived secondBindingFrameReMatch;
								FrameDerived thirdBindingFrameReMatch;
								
								if (isAnimationBlendingCharacter) {
									firstBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame);
									secondBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame.animationBlendFrame);
									thirdBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.thirdBindingStartFrame.animationBlendFrame);
								}
								else {
									firstBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame);
									secondBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame);
									thirdBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.thirdBindingStartFrame);
								}
								
								if (firstBindingFrameReMatch == character.firstBindingFrame && secondBindingFrameReMatch == character.secondBindingFrame && thirdBindingFrameReMatch == character.thirdBindingFrame && i > 0) {
									return;
								}
							}
						}
						else if (currentStep.secondBindingStartFrame != null) {
							
							Vector3 combinedMesh2Position = Position;
							
							// Follows the same scheme as the three-frame case, with at most four
							// passes.
							for (int i = 0; i < 4; i++) {
								if (isAnimationBlendingCharacter) {
									character.firstBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame);
									character.secondBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame.animationBlendFrame);
								}
								else {
									character.firstBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame);
									character.secondBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame);
								}
								
								// Two-frame binding clears the third frame, so no third frame from
								// an earlier step stays in use.
								character.thirdBindingFrame = null;
								
								if (bindingCharacter) {
									character.BindTwoFramesToGroundAndStraightUp(character.firstBindingFrame, character.secondBindingFrame);
								}
								Position = new Vector3(combinedMesh2Position.X, Position.Y, combinedMesh2Position.Z);
								
								if (!graphicWindow.HasTerrainCharacter && i >= 1) {
									return;
								}
								
								// calculate 2 pivots again, and check if the pivot binding rule still applied to them, if not, not reestablish them.
								FrameDerived firstBindingFrameReMatch;
								FrameDerived secondBindingFrameReMatch;
								
								if (isAnimationBlendingCharacter) {
									firstBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame);
									secondBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame.animationBlendFrame);
								}
								else {
									firstBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame);
									secondBindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame);
								}
								
								if (firstBindingFrameReMatch == character.firstBindingFrame && secondBindingFrameReMatch == character.secondBindingFrame  && i > 0) {
									return;
								}
							}
						}
					}
					else {
						if (currentStep.firstBindingStartFrame != null) {
							// Runs a single pass, so the character is bound once. Unlike the other
							// cases, X and Z are not restored afterwards.
							for (int i = 0; i < 1; i++) {
								if (isAnimationBlendingCharacter) {
									character.firstBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame);
								}
								else {
									character.firstBindingFrame = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame);
								}
								
								character.secondBindingFrame = null;
								character.thirdBindingFrame = null;
								
								if (bindingCharacter) {
									character.BindOneFrameToGround(character.firstBindingFrame);
								}
								
								if (!graphicWindow.HasTerrainCharacter) {
									return ;
								}
								
								FrameDerived firstbindingFrameReMatch;
															
								if (isAnimationBlendingCharacter) {
									firstbindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame);
								}
								else {
									firstbindingFrameReMatch = character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame);
								}
								
								if ( (firstbindingFrameReMatch == character.firstBindingFrame) && i > 0) {
									return;
								}
							}
						}
						else {	// no binding frame
							// With no binding frame there is nothing to ground, so the binding
							// state is cleared and the method returns.
							ClearBindingInfo();
							
							// here we no longer need to consider constraining the model on the ground since there is no binding frame.
							return;
						}
					}

				}
				else {
					if (bindingCharacter) {
						// Missing frames keep float.MaxValue, so they never become the minimum.
						float firstBindingFramePivotHeight = float.MaxValue;
						float secondBindingFramePivotHeight = float.MaxValue;
						float thirdBindingFramePivotHeight = float.MaxValue;
						
						if (currentStep.firstBindingStartFrame != null) {
							if (isAnimationBlendingCharacter) {
								firstBindingFramePivotHeight = character.GetFramePivotPtToGroundHeight(character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame.animationBlendFrame)); 
							}
							else {
								firstBindingFramePivotHeight = character.GetFramePivotPtToGroundHeight(character.GetLowestFrameInFrameTrain(currentStep.firstBindingStartFrame));
							}
						}
						if (currentStep.secondBindingStartFrame != null) {
							if (isAnimationBlendingCharacter) {
								secondBindingFramePivotHeight = character.GetFramePivotPtToGroundHeight(character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame.animationBlendFrame)); 
							}
							else {
								secondBindingFramePivotHeight = character.GetFramePivotPtToGroundHeight(character.GetLowestFrameInFrameTrain(currentStep.secondBindingStartFrame));
							}
						}
						if (currentStep.thirdBindingStartFrame != null) {
							if (isAnimationBlendingCharacter) {
								thirdBindingFramePivotHeight = character.GetFramePivotPtToGroundHeight(character.GetLowestFrameInFrameTrain(currentStep.thirdBindingStartFrame.animationBlendFrame)); 
							}
							else {
								thirdBindingFramePivotHeight = character.GetFramePivotPtToGroundHeight(character.GetLowestFrameInFrameTrain(currentStep.thirdBindingStartFrame));
							}
						}
						
						// Example: pivot heights of 0.3 and -0.2 with no third frame give -0.2, so
						// the character rises by 0.2 and the lowest pivot lands on the ground.
						// With no binding frames, the minimum stays at MaxValue and nothing moves.
						float minYDisplacement = Math.Min(firstBindingFramePivotHeight, Math.Min(secondBindingFramePivotHeight, thirdBindingFramePivotHeight));

						
						
						// The character only moves when the minimum pivot point distance to ground is below zero.
						if (minYDisplacement < 0 ) {
							character.positionHasbeenMovedByBinding = true;
							character.Position = character.Position - new Vector3(0, minYDisplacement, 0);
						}
					}
				}
			}	// end of if ( !(this is TerrainCharacter) )
				
		}
	}
}
