/*
 * Drives a character's base matrix from the steps of a bone action's position track and installs
 * bone actions on a character and on its animation-blending twin. The interpolation methods take a
 * start step, an end step and a time reading, then write Character.BaseMatrix, moving between
 * world space and the local space of any frame a step is attached to. The free-fall variant
 * replaces the interpolated translation with a projectile path and can write the result back into
 * the steps. ApplyBoneAction copies an action's settings onto the character and resets its saved
 * state. ApplyAnimationBlendingCharacterBoneAction then mirrors that state, pose and binding
 * frames onto animationBlendingCharacter.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Drawing.Design;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;

namespace LanlaNor
{
	public partial class Character:BasicVisibleObject
	{
		#region Methods

		/// <summary>
		/// Make calculations that may be used when a character is changed to a different player or action.
		/// </summary>
		/// <param name="character">The playing character we need to calculate the position/velocity adjustment fed by</param>
		/// <param name="startStep">The current step of the character</param>
		/// <param name="endStep">The next step we want the character move to</param>
		/// <param name="timeScaleReading">Time scaler reading represent how far the next frame has moved from this current frame</param>
		private void UpdateCharacterFromLastStepPositionNoFreeFallDynamic_Obselete(Character character,BoneActionStep startStep,BoneActionStep endStep,float timeScaleReading)
		{
			// Interpolates the character's base matrix between two steps at a time reading. The
			// general branch takes position from startStep.Position plus the PositionStatic delta.
			// Attached end matrices use the frame's live CombinedTransformationMatrix instead of a
			// stored combined matrix.
			FrameDerived startStepFrameAttachTo = null;
			if(isAnimationBlendingCharacter)
			{
				// A blending character works on the twin frames, so each attach frame is swapped
				// for its animationBlendFrame. A null attach frame stays null.
				startStepFrameAttachTo = startStep.frameAttachTo != null? startStep.frameAttachTo.animationBlendFrame : null;
			}
			else
			{
				startStepFrameAttachTo = startStep.frameAttachTo;
			}

			FrameDerived endStepFrameAttachTo = null;
			if(isAnimationBlendingCharacter)
			{
				endStepFrameAttachTo = endStep.frameAttachTo != null? endStep.frameAttachTo.animationBlendFrame : null;
			}
			else
			{
				endStepFrameAttachTo = endStep.frameAttachTo ;
			}

			// The comparison uses the raw attach frames, not the blend counterparts resolved
			// above.
			if(startStep.frameAttachTo == endStep.frameAttachTo)
			{			
				// Both ends are Static and unattached, so only the orientation moves; the
				// character keeps the translation it already has.
				if(startStep.style == BoneActionStep.Style.Static && endStep.style == BoneActionStep.Style.Static && startStep.frameAttachTo == null)
				{
					//If both are static, Just move from one state to another
					Vector3 pos = new Vector3(character.BaseMatrix.M41,character.BaseMatrix.M42,character.BaseMatrix.M43);

					// The fraction is (t - start)/(end - start). For example, steps at 2 and 6
					// with t = 3 give 0.25 before softening.
					float inferpolatorFront = (timeScaleReading - startStep.timeScaleReading);
					float inferpolatorLength = (endStep.timeScaleReading - startStep.timeScaleReading);
					float inferpolator = inferpolatorFront / inferpolatorLength;

					// The linear fraction is reshaped by GetSoftedElapseTime using the start
					// step's settings before any matrix blending.
					inferpolator = My3DUtil.GetSoftedElapseTime(inferpolator,startStep);

					Matrix curBase = My3DUtil.InterpulateBetween2Matrices(startStep.baseMatrixStatic,endStep.baseMatrixStatic,inferpolator,true);
					// The blended matrix carries the stored steps' translation, so the saved
					// current position is put back over it.
					curBase.M41 = pos.X;
					curBase.M42 = pos.Y;
					curBase.M43 = pos.Z;
					
					character.BaseMatrix = curBase;

					// Pivot binding and the height constraint run only after BaseMatrix holds the
					// new orientation, because both read it.
					this.MoveCharacterPosByPivotBinding(character,startStep);
					if(startStep.frameAttachTo == null  && 
						(startStep.style == BoneActionStep.Style.Static || startStep.style == BoneActionStep.Style.SurfaceBind) && 
						(endStep.style == BoneActionStep.Style.Static || endStep.style == BoneActionStep.Style.SurfaceBind) )
					{
						ConstraintHeight(character,startStep,false,true);
					}
				}
				else
				{
					// Static and SurfaceBind ends are handled together: translation follows the
					// straight line between the two stored positions.
					if(startStep.style == BoneActionStep.Style.Static || startStep.style == BoneActionStep.Style.SurfaceBind)
					{
						if(endStep.style == BoneActionStep.Style.Static || endStep.style == BoneActionStep.Style.SurfaceBind)
						{
							float inferpolatorFront = (timeScaleReading - startStep.timeScaleReading);
							float inferpolatorLength = (endStep.timeScaleReading - startStep.timeScaleReading);

							float inferpolator = inferpolatorFront / inferpolatorLength;
							inferpolator = My3DUtil.GetSoftedElapseTime(inferpolator,startStep);

							// Post-multiplying by a translation adds the scaled delta to the start
							// translation. Start (0,0,0), end (4,0,0) and fraction 0.5 put the
							// character at (2,0,0).
							character.BaseMatrix = startStep.baseMatrixStatic * Matrix.Translation((endStep.PositionStatic - startStep.PositionStatic) * inferpolator );

							Vector3 pos = new Vector3(character.BaseMatrix.M41,character.BaseMatrix.M42,character.BaseMatrix.M43);

							// Orientation is blended separately, and the translation just computed
							// is restored over the blended one.
							Matrix curBase = My3DUtil.InterpulateBetween2Matrices(startStep.baseMatrixStatic,endStep.baseMatrixStatic,inferpolator,true);
							curBase.M41 = pos.X;
							curBase.M42 = pos.Y;
							curBase.M43 = pos.Z;
					
							character.BaseMatrix = curBase;

							if(startStep.frameAttachTo == null  && 
								(startStep.style == BoneActionStep.Style.Static || startStep.style == BoneActionStep.Style.SurfaceBind) && 
								(endStep.style == BoneActionStep.Style.Static || endStep.style == BoneActionStep.Style.SurfaceBind) )
							{
								ConstraintHeight(character,startStep,false,true);
							}
							// Returning here keeps the general calculation below from overwriting
							// the result.
							return;
						}
					}

					// Any other style pair, such as one Static and one of another style, falls
					// through to this general interpolation.
					float inferpolatorFront1 = (timeScaleReading - startStep.timeScaleReading);
					float inferpolatorLength1 = (endStep.timeScaleReading - startStep.timeScaleReading);

					float inferpolator1 = inferpolatorFront1 / inferpolatorLength1;
					inferpolator1 = My3DUtil.GetSoftedElapseTime(inferpolator1,startStep);

					//General Calculation
					Vector3 inferPosition = startStep.Position + (endStep.PositionStatic - startStep.PositionStatic) * inferpolator1;
					Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startStep.baseMatrixStatic,endStep.baseMatrixStatic,inferpolator1,true);

					// The blended matrix keeps only its rotation and scale; its translation is
					// replaced by the interpolated position.
					inferMatrix.M41 = inferPosition.X;
					inferMatrix.M42 = inferPosition.Y;
					inferMatrix.M43 = inferPosition.Z;

					character.BaseMatrix = inferMatrix;

				}
			}
			else
			{
				// The steps are attached to different frames, or one is attached and one is not.
				// The same softened fraction is used in every case below.
				float roleFactorFront = (timeScaleReading - startStep.timeScaleReading);
				float roleFactorEnd = (endStep.timeScaleReading - startStep.timeScaleReading);

				float roleFactor = roleFactorFront / roleFactorEnd;
				roleFactor = My3DUtil.GetSoftedElapseTime(roleFactor,startStep);

				if(startStep.frameAttachTo != null && endStep.frameAttachTo != null )
				{
					// With both steps attached, the frames' owning characters decide the space
					// used. The owners are compared on the resolved frames.
					if(startStepFrameAttachTo.character == endStepFrameAttachTo.character)
					{
						// Same owner: both ends are expressed relative to that owner. The start
						// uses its stored frame-to-base matrix; the end removes the owner's matrix
						// from the frame's combined matrix.
						Matrix startMatrix = startStep.baseMatrixStatic * startStep.attachFrameCombinedToBaseMatrix.matrix;
						Matrix endMatrix = endStep.baseMatrixStatic * endStep.frameAttachTo.CombinedTransformationMatrix * Matrix.Invert(endStep.frameAttachTo.character.Matrix);

						Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);

						// Before the end time the result is made local to the start frame; exactly
						// at the end time it is made local to the end frame.
						if(timeScaleReading != endStep.timeScaleReading)
						{
							// Only the start step's canInheritParentScale picks between the scaled
							// and unscaled combined matrix, in both time branches.
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedTransformationMatrix * Matrix.Invert(startStepFrameAttachTo.character.Matrix));
							}
							else
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedMatNoSizeScaled * Matrix.Invert(startStepFrameAttachTo.character.Matrix));
							}
						}
						else
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedTransformationMatrix * Matrix.Invert(endStepFrameAttachTo.character.Matrix));
							}
							else
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedMatNoSizeScaled * Matrix.Invert(endStepFrameAttachTo.character.Matrix));
							}
						}
					}
					else
					{
						// Different owners: both ends are taken in world space before blending.
						// The result is then divided back into the chosen frame's local space.
						Matrix startMatrix = startStep.baseMatrixStatic * startStep.attachFrameCombinedToBaseMatrix.matrix * startStep.frameAttachTo.character.Matrix;
						Matrix endMatrix = endStep.baseMatrixStatic * endStep.frameAttachTo.CombinedTransformationMatrix;

						Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);
						
						if(timeScaleReading != endStep.timeScaleReading)
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(startStepFrameAttachTo.CombinedTransformationMatrix);
							}
							else
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(startStepFrameAttachTo.CombinedMatNoSizeScaled);
							}
						}
						else
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(endStepFrameAttachTo.CombinedTransformationMatrix);
							}
							else
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(endStepFrameAttachTo.CombinedMatNoSizeScaled);
							}
						}
					}
				}
				else if(startStep.frameAttachTo == null)
				{
					Matrix startMatrix = startStep.baseMatrixStatic;
					// The frames differ and the start is unattached, so the end step is attached
					// here.
					Matrix endMatrix = endStep.baseMatrixStatic * endStep.frameAttachTo.CombinedTransformationMatrix;

					Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);
					
					if(timeScaleReading !=endStep.timeScaleReading)
					{
						// An unattached start means the character stays in world space until the
						// end time is reached.
						character.BaseMatrix =  inferMatrix;
					}
					else
					{
						if(startStep.canInheritParentScale)
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedTransformationMatrix);
						}
						else
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedMatNoSizeScaled);
						}
					}
				}
				else
				{
					// Start attached, end unattached: the result is local to the start frame until
					// the end time, then stays in world space.
					Matrix startMatrix = startStep.baseMatrixStatic * startStep.frameAttachTo.CombinedTransformationMatrix;
					Matrix endMatrix = endStep.baseMatrixStatic;

					Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);
					
					if(timeScaleReading !=endStep.timeScaleReading)
					{
						if(startStep.canInheritParentScale)
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedTransformationMatrix);
						}
						else
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedMatNoSizeScaled);
						}
					}
					else
					{
						character.BaseMatrix =  inferMatrix;
					}
				}
			}
		}
		

		/// <summary>
		/// Same branching as the method above, but every attached end uses the step's stored
		/// combined matrices instead of live frame matrices. The general branch blends the full
		/// stored matrices, translation included.
		/// </summary>
		private void UpdateCharacterFromLastStepPositionNoFreeFall(Character character,BoneActionStep startStep,BoneActionStep endStep,float timeScaleReading)
		{
			FrameDerived startStepFrameAttachTo = null;
			if(isAnimationBlendingCharacter)
			{
				startStepFrameAttachTo = startStep.frameAttachTo != null? startStep.frameAttachTo.animationBlendFrame : null;
			}
			else
			{
				startStepFrameAttachTo = startStep.frameAttachTo;
			}

			FrameDerived endStepFrameAttachTo = null;
			if(isAnimationBlendingCharacter)
			{
				endStepFrameAttachTo = endStep.frameAttachTo != null? endStep.frameAttachTo.animationBlendFrame : null;
			}
			else
			{
				endStepFrameAttachTo = endStep.frameAttachTo;
			}

			// An equal attach frame, including both null, keeps the character in one space for the
			// whole blend.
			if(startStep.frameAttachTo == endStep.frameAttachTo)
			{			
				if(startStep.style == BoneActionStep.Style.Static && endStep.style == BoneActionStep.Style.Static && startStep.frameAttachTo == null)
				{
					//If both are static, Just move from one state to another
					Vector3 pos = new Vector3(character.BaseMatrix.M41,character.BaseMatrix.M42,character.BaseMatrix.M43);

					float inferpolatorFront = (timeScaleReading - startStep.timeScaleReading);
					float inferpolatorLength = (endStep.timeScaleReading - startStep.timeScaleReading);
					float inferpolator = inferpolatorFront / inferpolatorLength;

					inferpolator = My3DUtil.GetSoftedElapseTime(inferpolator,startStep);

					Matrix curBase = My3DUtil.InterpulateBetween2Matrices(startStep.baseMatrixStatic,endStep.baseMatrixStatic,inferpolator,true);
					curBase.M41 = pos.X;
					curBase.M42 = pos.Y;
					curBase.M43 = pos.Z;
					
					character.BaseMatrix = curBase;

					this.MoveCharacterPosByPivotBinding(character,startStep);
					if(startStep.frameAttachTo == null  && 
						(startStep.style == BoneActionStep.Style.Static || startStep.style == BoneActionStep.Style.SurfaceBind) && 
						(endStep.style == BoneActionStep.Style.Static || endStep.style == BoneActionStep.Style.SurfaceBind) )
					{
						ConstraintHeight(character,startStep,false,true);
					}
				}
				else
				{
					if(startStep.style == BoneActionStep.Style.Static || startStep.style == BoneActionStep.Style.SurfaceBind)
					{
						if(endStep.style == BoneActionStep.Style.Static || endStep.style == BoneActionStep.Style.SurfaceBind)
						{
							float inferpolatorFront = (timeScaleReading - startStep.timeScaleReading);
							float inferpolatorLength = (endStep.timeScaleReading - startStep.timeScaleReading);

							float inferpolator = inferpolatorFront / inferpolatorLength;
							inferpolator = My3DUtil.GetSoftedElapseTime(inferpolator,startStep);

							character.BaseMatrix = startStep.baseMatrixStatic * Matrix.Translation((endStep.PositionStatic - startStep.PositionStatic) * inferpolator );

							Vector3 pos = new Vector3(character.BaseMatrix.M41,character.BaseMatrix.M42,character.BaseMatrix.M43);

							Matrix curBase = My3DUtil.InterpulateBetween2Matrices(startStep.baseMatrixStatic,endStep.baseMatrixStatic,inferpolator,true);
							curBase.M41 = pos.X;
							curBase.M42 = pos.Y;
							curBase.M43 = pos.Z;
					
							character.BaseMatrix = curBase;

							// The styles are already known to be Static or SurfaceBind here, so
							// only attachment decides whether the height constraint runs.
							if(startStep.frameAttachTo == null  && 
								(startStep.style == BoneActionStep.Style.Static || startStep.style == BoneActionStep.Style.SurfaceBind) && 
								(endStep.style == BoneActionStep.Style.Static || endStep.style == BoneActionStep.Style.SurfaceBind) )
							{
								ConstraintHeight(character,startStep,false,true);
							}
							return;
						}
					}

					float inferpolatorFront1 = (timeScaleReading - startStep.timeScaleReading);
					float inferpolatorLength1 = (endStep.timeScaleReading - startStep.timeScaleReading);

					float inferpolator1 = inferpolatorFront1 / inferpolatorLength1;
					inferpolator1 = My3DUtil.GetSoftedElapseTime(inferpolator1,startStep);
					//General Calculation

					character.BaseMatrix = My3DUtil.InterpulateBetween2Matrices(startStep.baseMatrixStatic,endStep.baseMatrixStatic,inferpolator1,true);
				}
			}
			else
			{
				float roleFactorFront = (timeScaleReading - startStep.timeScaleReading);
				float roleFactorEnd = (endStep.timeScaleReading - startStep.timeScaleReading);

				float roleFactor = roleFactorFront / roleFactorEnd;
				roleFactor = My3DUtil.GetSoftedElapseTime(roleFactor,startStep);

				if(startStep.frameAttachTo != null && endStep.frameAttachTo != null )
				{
					if(startStepFrameAttachTo.character == endStepFrameAttachTo.character)
					{
						// Both ends use the stored frame-to-base matrix captured on each step, so
						// no live owner matrix is read.
						Matrix startMatrix = startStep.baseMatrixStatic * startStep.attachFrameCombinedToBaseMatrix.matrix;
						Matrix endMatrix = endStep.baseMatrixStatic * endStep.attachFrameCombinedToBaseMatrix.matrix;

						Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);

						if(timeScaleReading != endStep.timeScaleReading)
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedTransformationMatrix * Matrix.Invert(startStepFrameAttachTo.character.Matrix));
							}
							else
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedMatNoSizeScaled * Matrix.Invert(startStepFrameAttachTo.character.Matrix));
							}
						}
						else
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedTransformationMatrix * Matrix.Invert(endStepFrameAttachTo.character.Matrix));
							}
							else
							{
								character.BaseMatrix =  inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedMatNoSizeScaled * Matrix.Invert(endStepFrameAttachTo.character.Matrix));
							}
						}
					}
					else
					{
						// Different owners: the stored world-space combined matrices of each step
						// are blended.
						Matrix startMatrix = startStep.baseMatrixStatic * startStep.attachFrameCombinedMatrix.matrix;
						Matrix endMatrix = endStep.baseMatrixStatic * endStep.attachFrameCombinedMatrix.matrix;

						Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);
						
						if(timeScaleReading != endStep.timeScaleReading)
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(startStepFrameAttachTo.CombinedTransformationMatrix);
							}
							else
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(startStepFrameAttachTo.CombinedMatNoSizeScaled);
							}
						}
						else
						{
							if(startStep.canInheritParentScale)
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(endStepFrameAttachTo.CombinedTransformationMatrix);
							}
							else
							{
								character.BaseMatrix =  inferMatrix *  Matrix.Invert(endStepFrameAttachTo.CombinedMatNoSizeScaled);
							}
						}
					}
				}
				else if(startStep.frameAttachTo == null)
				{
					Matrix startMatrix = startStep.baseMatrixStatic;
					// The end step's stored combined matrix lifts its base matrix into world space
					// to match the unattached start.
					Matrix endMatrix = endStep.baseMatrixStatic * endStep.attachFrameCombinedMatrix.matrix;

					Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);
					
					if(timeScaleReading !=endStep.timeScaleReading)
					{
						character.BaseMatrix =  inferMatrix;
					}
					else
					{
						if(startStep.canInheritParentScale)
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedTransformationMatrix);
						}
						else
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(endStepFrameAttachTo.CombinedMatNoSizeScaled);
						}
					}
				}
				else
				{
					// The start step's stored combined matrix lifts it into world space; the
					// unattached end is already there.
					Matrix startMatrix = startStep.baseMatrixStatic * startStep.attachFrameCombinedMatrix.matrix;
					Matrix endMatrix = endStep.baseMatrixStatic;

					Matrix inferMatrix = My3DUtil.InterpulateBetween2Matrices(startMatrix,endMatrix,roleFactor,true);
					
					if(timeScaleReading !=endStep.timeScaleReading)
					{
						if(startStep.canInheritParentScale)
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedTransformationMatrix);
						}
						else
						{
							character.BaseMatrix = inferMatrix * Matrix.Invert(startStepFrameAttachTo.CombinedMatNoSizeScaled);
						}
					}
					else
					{
						character.BaseMatrix =  inferMatrix;
					}
				}
			}
		}



		/// <summary>
		/// Update the Character's current position and pose from a Bone Action's current position action.
		/// </summary>
		private void UpdateCharacterPositionWithFreeFall(float timeScaleReading,Character character ,BoneActionStep currentStep ,BoneActionStep nextStep,FreeFallGroup freeFallGroup,bool isUpdateStepPositionToo,bool isSettingDynamicStepPosition,bool isGoFreeAnimation)
		{
			// Moves the character along the free-fall arc of a group defined by start, highest and
			// end steps. Orientation is blended between currentStep and nextStep, and translation
			// comes from the projectile formula. The result then feeds the height constraints and
			// can be written back into the steps.
			Matrix newMat;

			// The group stores step indices into positionAction.steps, so those indices must be in
			// range.
			BoneActionStep startStep = (BoneActionStep)character.boneAction.positionAction.steps[freeFallGroup.startStepNo];
			BoneActionStep highestStep = (BoneActionStep)character.boneAction.positionAction.steps[freeFallGroup.highestStepNo];
			BoneActionStep endStep = (BoneActionStep)character.boneAction.positionAction.steps[freeFallGroup.endStepNo];
			
			// With no next step, or at any of the group's three key times, the stored step matrix
			// is used exactly. This also avoids blending at the joints.
			if(nextStep == null || timeScaleReading == startStep.timeScaleReading || timeScaleReading == highestStep.timeScaleReading || timeScaleReading == endStep.timeScaleReading)
			{
				newMat = currentStep.baseMatrixStatic;
			}
			else
			{
				Vector3 vecFreeFall;
				// Up to the apex the path starts from the start step; after it, the path falls
				// from the highest step.
				if(timeScaleReading <= highestStep.timeScaleReading)
				{
					//Calculate the end-Pos
					Vector3 velocityOffH = startStep.speedH * (timeScaleReading - startStep.timeScaleReading);
					Vector3 velocityOffV = new Vector3(0,1,0);
					// A gravity magnitude below 1e-6 zeroes the vertical offset, so the divisions
					// by gravity below are skipped.
					if(Math.Abs(startStep.gravity) < 0.000001f)
					{
						velocityOffV *= 0f;
					}
					else
					{
						// With upward speed, m = k - t', so b(k² - m²) = |v|t' - g t'²/2. For g =
						// 10, |v| = 20 and t' = 1: b = 5, k = 2, m = 1, and the offset is 5·(4 -
						// 1) = 15.
						float b = startStep.gravity / 2;
						float k = startStep.speedV.Length() / startStep.gravity;
						float m = (float)Math.Sign(startStep.speedV.Y) * startStep.speedV.Length() / startStep.gravity - (timeScaleReading - startStep.timeScaleReading);

						velocityOffV *= (b * k * k  -  b * m * m);
					}

					if(startStep.frameAttachTo == null)
					{
						vecFreeFall = startStep.Position + velocityOffH + velocityOffV ;
					}
					else
					{
						// An attached start step's position is taken into world space through its
						// stored combined matrix before the offsets are added.
						vecFreeFall =  Vector3.TransformCoordinate(startStep.Position,startStep.attachFrameCombinedMatrix.matrix) + velocityOffH + velocityOffV ;
					}
				}
				else
				{
					//Calculate the end-Pos
					Vector3 velocityOffH = highestStep.speedH * (timeScaleReading - highestStep.timeScaleReading);
					Vector3 velocityOffV = new Vector3(0,1,0);
					velocityOffV.Normalize();
					if(Math.Abs(highestStep.gravity) < 0.000001f)
					{
						velocityOffV *= 0f;
					}
					else
					{
						float stepOffTime =  timeScaleReading - highestStep.timeScaleReading;
						// The fall from the apex is -g s²/2. With g = 10 and s = 2 seconds past
						// the apex, the drop is -20.
						float velocityOffVValue = - highestStep.gravity * stepOffTime * stepOffTime/ 2 ;

						velocityOffV *= velocityOffVValue;
					}
				
					if(highestStep.frameAttachTo == null)
					{
						vecFreeFall = highestStep.Position + velocityOffH + velocityOffV ;
					}
					else
					{
						vecFreeFall =  Vector3.TransformCoordinate(highestStep.Position,highestStep.attachFrameCombinedMatrix.matrix) + velocityOffH + velocityOffV ;
					}
				}

				// This fraction is not softened and only steers orientation; translation comes
				// from vecFreeFall.
				float roleFactor = (timeScaleReading - currentStep.timeScaleReading)/(nextStep.timeScaleReading - currentStep.timeScaleReading);
			
				// Each end is lifted into world space through its attach frame, so both ends of
				// the blend are in world space.
				Matrix matFrom = currentStep.baseMatrixStatic;
				if(currentStep.frameAttachTo != null)
				{
					FrameDerived frameAttach = null;
					if(isAnimationBlendingCharacter)
					{
						frameAttach = currentStep.frameAttachTo != null? currentStep.frameAttachTo.animationBlendFrame : null;
					}
					else
					{
						frameAttach = currentStep.frameAttachTo;
					}

					if(currentStep.canInheritParentScale)
					{
						matFrom *= frameAttach.CombinedTransformationMatrix;
					}
					else
					{
						matFrom *= frameAttach.CombinedMatNoSizeScaled;
					}
				}

				Matrix  matTo = nextStep.baseMatrixStatic;
				if(nextStep.frameAttachTo != null)
				{
					FrameDerived frameAttach = null;
					if(isAnimationBlendingCharacter)
					{
						frameAttach = nextStep.frameAttachTo != null? nextStep.frameAttachTo.animationBlendFrame : null;
					}
					else
					{
						frameAttach = nextStep.frameAttachTo;
					}
					if(nextStep.canInheritParentScale)
					{
						matTo *= frameAttach.CombinedTransformationMatrix;
					}
					else
					{
						matTo *= frameAttach.CombinedMatNoSizeScaled;
					}
				}

				// Orientation and scale come from the blend; the translation slots are then
				// overwritten with the free-fall point.
				newMat = My3DUtil.InterpulateBetween2Matrices(matFrom,matTo,roleFactor,true);				

				newMat.M41 = vecFreeFall.X;
				newMat.M42 = vecFreeFall.Y;
				newMat.M43 = vecFreeFall.Z;

				// When the character's current action step is attached, the world result is turned
				// back into the frame's local space by the inverse combined matrix.
				if(currentActionStep.frameAttachTo != null)
				{
					FrameDerived frameAttach = null;
					if(isAnimationBlendingCharacter)
					{
						frameAttach = currentStep.frameAttachTo != null? currentStep.frameAttachTo.animationBlendFrame : null;
					}
					else
					{
						frameAttach = currentStep.frameAttachTo;
					}
					if(currentStep.canInheritParentScale)
					{
						newMat *= Matrix.Invert(frameAttach.CombinedTransformationMatrix);
					}
					else
					{
						newMat *= Matrix.Invert(frameAttach.CombinedMatNoSizeScaled);
					}
				}
			}
			
			//We need to have the Character to update its pos as well as the nextStep's frame as well
			character.BaseMatrix = newMat;
			// At the group's start step the height constraint uses the next step; otherwise it
			// uses the current step.
			if(currentStep == startStep && nextStep != null)
			{
				ConstraintHeight(character,nextStep,true,true);
			}
			else
			{
				ConstraintHeight(character,currentStep,true,true);
			}
			// On reaching the landing step, Static and SurfaceBind styles get a second constraint
			// call with the first flag false.
			if(currentStep == endStep )
			{
				if(currentStep.style == BoneActionStep.Style.Static || (currentStep.style == BoneActionStep.Style.SurfaceBind))
				{
					ConstraintHeight(character,currentStep,false,true);
				}
			}

			//Update Steps' poses as well
			if(isUpdateStepPositionToo && currentStep.timeScaleReading == timeScaleReading)
			{
				// Runs only when the time lands exactly on the current step. For an unattached
				// step in go-free mode, drift from the stored position is measured first.
				if(isGoFreeAnimation && currentStep.frameAttachTo == null)
				{
					Vector3 offset = new Vector3(character.BaseMatrix.M41,character.BaseMatrix.M42,character.BaseMatrix.M43)
						- new Vector3(currentStep.baseMatrixStatic.M41,currentStep.baseMatrixStatic.M42,currentStep.baseMatrixStatic.M43);
					// Threshold is a ten-thousandth of the object radius, so tiny drift does not
					// shift the whole path. Each component of the offset is tested by magnitude.
					float pp = ObjectRadius / 10000.0f;

					if(Math.Abs(offset.X) > pp || Math.Abs(offset.Y) > pp || Math.Abs(offset.Z) > pp)
					{
						// The offset is passed to TranslationStepBaseMatrix on the position action
						// before this step's own matrix is stored.
						boneAction.positionAction.TranslationStepBaseMatrix(offset);
					}
				}
				// The step keeps the constrained matrix, so later interpolation starts from where
				// the character really is.
				currentStep.BaseMatrixStatic = character.BaseMatrix;
			}
		}

		/// <summary>
		/// View-dependent state here is only the effect update for the given time reading.
		/// </summary>
		public virtual void UpdateViewRelatedStatus(float timeScaleReading)
		{
			UpdateEffect(timeScaleReading);
		}

		/// <summary>
		/// Take an input boneAction and update this character's boneAction. Lots of initialization and updating work
		/// </summary>
		public virtual void ApplyBoneAction(BoneAction boneAction)
		{
			// Installs an action and points it back at this character. Any saved base matrix and
			// acting step are cleared at the end, so callers must save them first if needed.
			boneAction.isPrimary = true;//If the character is using the boneAction. The boneAction will be primary's

			this.boneAction = boneAction;		
			this.boneAction.character = this;

			this.characterName = boneAction.characterName;

			this.VScale =  new Vector3(boneAction.scale ,boneAction.scale ,boneAction.scale );
			this.actionLevelScale =  boneAction.scale;

			// The original position frame is kept as the default before the action's positionFrame
			// is replaced by its mainAnimationBlendFrame.
			this.defaultPositionFrame = boneAction.positionFrame;
			this.boneAction.positionFrame = boneAction.positionFrame.mainAnimationBlendFrame;
			this.defaultPositionFrameDirectionMain = boneAction.positionFrameDirectionMain;
			this.defaultPositionFrameDirectionSecond = boneAction.positionFrameDirectionSecond;
			
			this.eyeFrame = boneAction.eyeFrame;
			this.eyeDirInEyeFrame = boneAction.eyeDirInEyeFrame;
			this.eyeUpInEyeFrame = boneAction.eyeUpInEyeFrame;
			this.eyePosInEyeFrame = boneAction.eyePosInEyeFrame;

			this.LightingEnabled = boneAction.lightingEnabled;
			this.FaceCullMode = boneAction.faceCullMode;

			// The saved time reading restarts at zero for every applied action.
			timeScalerReadingSaved = 0;
			SetSpecular(boneAction.specularColor,boneAction.specularPower);

			// Each fresh-scale set pushes its scale and length onto its frame, so these values
			// come from the action, not from the frame.
			foreach(FrameFreshScaleSet fs in boneAction.FrameFreshScaleSets)
			{
				fs.frame.freshScale = fs.freshScale ;
				fs.frame.freshScaleLength = fs.freshScaleLength ;
			}

			// Steps are ordered by time before any interpolation reads them.
			boneAction.SortTime();

			//Deal with Embeded Character and boneAction
			if(!IsInDesignMode)
			{
				// For embedded actions outside design mode, every frame is first cleared, so
				// frames marked by a previous action do not stay marked.
				if(boneAction.type == BoneAction.Type.Embeded)
				{			
					foreach(FrameDerived fd in allFrames)
					{
						fd.isInAnimation = false;
					}					
					foreach(FrameDerived fm in boneAction.framesInAnimation)
					{
						// A primary embedded character marks its primaryAnimationBlendFrame
						// counterparts instead of the frames themselves.
						if(isPrimaryEmbededCharacter)
						{
							fm.primaryAnimationBlendFrame.isInAnimation = true;
						}
						else
						{
							fm.isInAnimation = true;
						}
					}
				}	
			}
			//Make Sure no base matrix is remembered
			this.baseMatrxSave = null;
			// Clearing the acting step forces the next update to choose a step afresh.
			boneAction.currentActingStep = null;
		}


		/// <summary>
		/// Embeded Bone Action for this Character, Add to animationBlendingCharacter
		/// </summary>
		public virtual void ApplyAnimationBlendingCharacterBoneAction(BoneAction boneActionIn)
		{
			// A null argument reuses this character's own action.
			if(boneActionIn == null)
			{
				boneActionIn = this.boneAction;
			}

			//Save the current character position
			ReferenceMatrix baseMatSave = this.baseMatrxSave;

			// Saved before ApplyBoneAction runs on the twin, because that call clears
			// currentActingStep on this same action object.
			BoneActionStep currentStepSave = boneActionIn.currentActingStep;

			
			//Let the animation blending character behave exactly like the primaryCharacter
			this.animationBlendingCharacter.ApplyBoneAction(boneActionIn);

			//Remmember the frame's combinedMatrix outside the character pos the frame attached on
			this.animationBlendingCharacter.mainCharacterMatrixSave = this.mainCharacterMatrixSave != null?new ReferenceMatrix(this.mainCharacterMatrixSave.matrix):null;
			// The saved main-character matrix and vector are copied into new reference objects for
			// the twin and cleared here. Only the twin holds them afterwards.
			this.mainCharacterMatrixSave = null;
			this.animationBlendingCharacter.mainCharacterVXSave = this.mainCharacterVXSave != null?new ReferenceVector3 (this.mainCharacterVXSave.v):null;
			this.mainCharacterVXSave = null;

			//Let the animation blending character's current Step be the exactly the same as the primaryCharacter's currentStep
			this.animationBlendingCharacter.baseMatrxSave = baseMatSave;
			// The twin resumes from the primary's saved base matrix and acting step, so both
			// characters stand on the same step.
			this.animationBlendingCharacter.boneAction.currentActingStep = currentStepSave;
			this.animationBlendingCharacter.currentActionStep = this.currentActionStep;
			// The twin's default position frame is the blend counterpart of the action's current
			// positionFrame.
			this.animationBlendingCharacter.defaultPositionFrame = this.animationBlendingCharacter.boneAction.positionFrame.animationBlendFrame;
			this.animationBlendingCharacter.defaultPositionFrameDirectionMain = this.animationBlendingCharacter.boneAction.positionFrameDirectionMain;
			this.animationBlendingCharacter.defaultPositionFrameDirectionSecond = this.animationBlendingCharacter.boneAction.positionFrameDirectionSecond;
			
			//The pla-back will be controled by the primaryCharacter, so , remove its secondaryBuffer's
			//pointer so that it wont really play it
			this.animationBlendingCharacter.boneAction.isPrimary = false;

			// ApplyBoneAction marked the action primary; marking it non-primary and stopping its
			// sound buffer leaves playback to the primary character.
			if(this.animationBlendingCharacter.boneAction.secondaryBuffer != null)
			{
				this.animationBlendingCharacter.boneAction.secondaryBuffer.Stop();
			}

			this.animationBlendingCharacter.timeScalerReadingSaved = this.timeScalerReadingSaved;
			this.animationBlendingCharacter.currentActionStep = this.currentActionStep;			

			//Use another way to have animationBlendingCharacter's skeleton fit right for joint-point matching
			//Just have a function that will make yourself fit into the same framework of animationBlendingCharacter
			this.TransferPositionAndPoseToSecondaryCharacter();

			// Each of the three binding frames maps to its blend counterpart, and the pivot
			// position is copied onto it. A null binding clears the twin's binding.
			if(this.firstBindingFrame != null)
			{
				this.animationBlendingCharacter.firstBindingFrame = this.firstBindingFrame.animationBlendFrame;
				this.animationBlendingCharacter.firstBindingFrame.pivotPos = this.firstBindingFrame.pivotPos;
			}
			else
			{
				this.animationBlendingCharacter.firstBindingFrame = null;
			}
			// Previous binding frames also carry their saved positions across, kept on the twin
			// character, not on the frame.
			if(this.firstBindingFramePrev != null)
			{
				this.animationBlendingCharacter.firstBindingFramePrev = this.firstBindingFramePrev.animationBlendFrame;
				this.animationBlendingCharacter.firstBindingFramePrevPos = this.firstBindingFramePrevPos;
			}
			else
			{
				this.animationBlendingCharacter.firstBindingFramePrev = null;
			}
			if(this.secondBindingFrame != null)
			{
				this.animationBlendingCharacter.secondBindingFrame = this.secondBindingFrame.animationBlendFrame;
				this.animationBlendingCharacter.secondBindingFrame.pivotPos = this.secondBindingFrame.pivotPos;
			}
			else
			{
				this.animationBlendingCharacter.secondBindingFrame = null;
			}
			if(this.secondBindingFramePrev != null)
			{
				this.animationBlendingCharacter.secondBindingFramePrev = this.secondBindingFramePrev.animationBlendFrame;
				this.animationBlendingCharacter.secondBindingFramePrevPos = this.secondBindingFramePrevPos;
			}
			else
			{
				this.animationBlendingCharacter.secondBindingFramePrev = null;
			}
			if(this.thirdBindingFrame != null)
			{
				this.animationBlendingCharacter.thirdBindingFrame = this.thirdBindingFrame.animationBlendFrame;
				this.animationBlendingCharacter.thirdBindingFrame.pivotPos = this.thirdBindingFrame.pivotPos;
			}
			else
			{
				this.animationBlendingCharacter.thirdBindingFrame = null;
			}
			if(this.thirdBindingFramePrev != null)
			{
				this.animationBlendingCharacter.thirdBindingFramePrev = this.thirdBindingFramePrev.animationBlendFrame;
				this.animationBlendingCharacter.thirdBindingFramePrevPos = this.thirdBindingFramePrevPos;
			}
			else
			{
				this.animationBlendingCharacter.thirdBindingFramePrev = null;
			}
		}

		
		/// <summary>
		/// Every frame in allFrames must have an animationBlendFrame; each one receives the frame's
		/// matrices and scales.
		/// </summary>
		public void TransferPositionAndPoseToSecondaryCharacter()
		{
			this.animationBlendingCharacter.VScale = this.VScale;	

			// The baseMatrix field is assigned directly, not through the BaseMatrix property.
			this.animationBlendingCharacter.baseMatrix = this.baseMatrix;			
			foreach(FrameDerived fd in allFrames)
			{
				fd.animationBlendFrame.TransformMatrixPrev = fd.TransformMatrixPrev;			
				fd.animationBlendFrame.CombinedTransformationMatrix = fd.CombinedTransformationMatrix;

				fd.animationBlendFrame.vScale = fd.vScale;
				fd.animationBlendFrame.freshScale = fd.freshScale;
				fd.animationBlendFrame.freshScaleLength = fd.freshScaleLength;
				
				fd.animationBlendFrame.freshThickness = fd.freshThickness;
				// Resetting the twin frame's current step keeps it from continuing a stale step
				// after the copy.
				fd.animationBlendFrame.ResetCurrentStep();				
			}
			
		}

		/// <summary>
		/// The base character has no particle pack; subclasses override this to report one.
		/// </summary>
		protected virtual TextureContainerCharacter.TexturePack GetParticleTexturePack()
		{
			return null;
		}
		
		/// <summary>
		/// Without an action there is no shadow pack.
		/// </summary>
		private TextureContainerCharacter.TexturePack GetShadowTexturPack()
		{
			if(boneAction != null)
			{
				return boneAction.shadowTexturePack;
			}
			return null;
		}

		
		/// <summary>
		/// Containers are looked up from the action's texture animation object by this character's
		/// meshGUID.
		/// </summary>
		private ArrayList GetTextureAnimationContainers()
		{

			if(boneAction != null && boneAction.textureAnimationObject != null)
			{
				return TextureAnimationObject.GetTextureContainerCharacters(boneAction.textureAnimationObject,meshGUID);
			}
			return null;
		}

		/// <summary>
		/// Uses reference equality; a null container or a missing list gives false.
		/// </summary>
		public bool UsingWholeTextureContainer(TextureContainerCharacter txContainer)
		{
			if(txContainer != null)
			{
				ArrayList textureAnimationContainers = GetTextureAnimationContainers();
				if(textureAnimationContainers != null)
				{
					foreach(TextureContainerCharacter tx in textureAnimationContainers)
					{
						if(tx == txContainer)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True only when the pack is this character's shadow pack or its particle pack; null input
		/// gives false.
		/// </summary>
		public bool UsingTexturePack(TextureContainerCharacter.TexturePack txPack)
		{
			if(txPack != null)
			{
				TextureContainerCharacter.TexturePack shadowPack = GetShadowTexturPack();
				if(txPack == shadowPack)
				{
					return true;
				}

				TextureContainerCharacter.TexturePack particlePack = GetParticleTexturePack();
				if(txPack == particlePack)
				{
					return true;
				}

			}
			return false;
		}
		/// <summary>
		/// Empty hook for subclasses, called by code outside this class.
		/// </summary>
		public virtual void OnRemovedFromGraphicWindow()
		{
		}

		#endregion
	}
}
