/*
 * Solves a two-segment inverse-kinematics pose for a character limb and writes the result into the
 * character's frame hierarchy. SetIKFramesPoses_New reads the chain's frames and stored combined
 * matrices from endEffectFrame.ikInfo and reduces the target, a matrix or a point, to a 3D point.
 * It turns the stored IK plane to face that point and places the middle joint in that plane with
 * the law of cosines. The new matrices are written through the character's UpdateFrameMatrices,
 * UpdateFrameMatricesDownward and Update1SingleFrameMatrix calls. When no solution is written and
 * performWithinBoundryOnly is false, the control frame is moved to the target instead.
 */
using System;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class Character: BasicVisibleObject
	{
		//If the arguments contain both targetCombineMat and targetPos, targetCombineMat will take priority.
		public static bool SetIKFramesPoses_New (FrameDerived endEffectFrame, ReferenceMatrix targetCombineMat, ReferenceVector3 targetPos, bool performWithinBoundryOnly)
		{
			// Without IK data nothing can be solved, so the method reports failure and changes no
			// frame.
			if (endEffectFrame.ikInfo == null)
			{
				return false;
			}
			// A point target needs a plane that already exists, while a matrix target may have its
			// plane built further down.
			if (targetPos != null && endEffectFrame.ikInfo.ikPlaneMatrix == null)
			{
				return false;
			}

			// The four chain frames are read once from ikInfo. The local names thigh, shin, foot
			// and torso stand for the master, slave, fixed and control frames.
			FrameDerived indexThighFrame = endEffectFrame.ikInfo.masterRigFrame;
			FrameDerived indexShinFrame = endEffectFrame.ikInfo.slaveRigFrame;
			FrameDerived indexFootFrame = endEffectFrame.ikInfo.fixedRigFrame;
			FrameDerived torsoFrame = endEffectFrame.ikInfo.controlRigFrame;
			bool isCenterBoneOffSetRigging = endEffectFrame.ikInfo.isCenterBoneOffSetRigging;
			Matrix temp1, controlCombineMatMoveBy;
			// With rigging disabled no angles are solved. A matrix target only repositions the
			// control frame, and a point-only target returns false with no changes.
			if (!endEffectFrame.ikInfo.canDoRigging)
			{
				if (targetCombineMat != null)
				{
					if (endEffectFrame.ikInfo.isCenterBoneOffSetRigging)
					{
						// The target is taken into character space and the control frame's
						// combined matrix is expressed relative to the root's child matrix. The
						// root's local matrix becomes inverse(offset) × target. The torso is then
						// updated, and the thigh-to-shin call refreshes the limb with the thigh's
						// current matrix.
						temp1 = targetCombineMat.matrix * Matrix.Invert (endEffectFrame.character.Matrix);
						controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
						endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert (controlCombineMatMoveBy) * temp1;
						endEffectFrame.character.UpdateFrameMatrices (torsoFrame);
						endEffectFrame.character.UpdateFrameMatrices (indexThighFrame, indexThighFrame.CombinedTransformationMatrix, indexShinFrame);
					}
					else
					{
						endEffectFrame.character.UpdateFrameMatricesDownward (torsoFrame, targetCombineMat.matrix);
					}
					return true;
				}
				return false;
			}

			// Stays false until the planar solve finishes. Both the fallback at the end and the
			// return value read it.
			bool performResultValue = false;

			Vector3 target3Dpt;
			if (targetCombineMat != null)
			{
				// M41..M43 form the translation row in Managed DirectX, so only the target's
				// position drives the solve.
				target3Dpt = new Vector3 (targetCombineMat.matrix.M41, targetCombineMat.matrix.M42, targetCombineMat.matrix.M43);
			}
			else
			{
				target3Dpt = targetPos.v;
			}
	
			// Only a matrix target can get here without a plane, because a point target without
			// one was rejected above.
			if (endEffectFrame.ikInfo.ikPlaneMatrix == null)
			{
				DefineOriginalIKPlane (endEffectFrame, false, new ReferenceVector3 (endEffectFrame.ikInfo.goalPt), new ReferenceVector3(target3Dpt));
			}

			if (endEffectFrame.ikInfo.ikPlaneMatrix == null)
			{
				return false;
			}	

			//Transform the original endeffector point to IKPlane based.
			Vector3 goalPtInIKPlane = Vector3.TransformCoordinate (endEffectFrame.ikInfo.goalPt, Matrix.Invert (endEffectFrame.ikInfo.ikPlaneMatrix.matrix));
			if (isCenterBoneOffSetRigging && targetCombineMat != null)
			{
				// For center-offset rigging, the target point becomes the origin transformed by
				// masterRigFrame's previous local matrix followed by the target matrix.
				target3Dpt = Vector3.TransformCoordinate (Vector3.Empty, (endEffectFrame.ikInfo.masterRigFrame.TransformMatrixPrev * targetCombineMat.matrix));
			}
			Vector3 target2Goal = target3Dpt - endEffectFrame.ikInfo.goalPt;
			// The goal is flattened to the plane's local Y = 0 and carried back to world space.
			// Shifting it by the goal-to-target offset shows where it would go if it moved with
			// the target. Both points are taken relative to pinPt, and their cross product is the
			// axis that swings the plane from one toward the other.
			Vector3 translationOfGoalInIKPlane = goalPtInIKPlane;
			translationOfGoalInIKPlane.Y = 0;
			translationOfGoalInIKPlane.TransformCoordinate (endEffectFrame.ikInfo.ikPlaneMatrix.matrix);
			Vector3 translated_goalpt = translationOfGoalInIKPlane + target2Goal;
			Vector3 p_gpt_ipt = translationOfGoalInIKPlane - endEffectFrame.ikInfo.pinPt;
			Vector3 p_tpt_ipt = translated_goalpt - endEffectFrame.ikInfo.pinPt;
			Vector3 cross = Vector3.Cross (p_gpt_ipt, p_tpt_ipt);

			// Parallel vectors give no usable cross product, so an axis is chosen by hand.
			if (My3DUtil.TwoVectorsAlligned (p_gpt_ipt, p_tpt_ipt))
			{
				if (Vector3.Dot (p_gpt_ipt, p_tpt_ipt) < 0) //When TargetPt and GoalPt are at the opposite side of PinPt
				{
					// The chosen axis is the world axis along which the goal-to-target shift is
					// smallest. For example, a shift of (5, 0.1, -3) picks Y.
					Vector3 aVector = (translated_goalpt - translationOfGoalInIKPlane);
					if (Math.Abs (aVector.X) <= Math.Abs (aVector.Y) && Math.Abs (aVector.X) <= Math.Abs (aVector.Z))
					{
						cross = new Vector3 (1, 0, 0);
					}
					else if (Math.Abs (aVector.Y) <= Math.Abs (aVector.Z) && Math.Abs (aVector.Y) <= Math.Abs (aVector.X))
					{
						cross = new Vector3 (0, 1, 0);
					}
					else
					{
						cross = new Vector3 (0, 0, 1);
					}
				}
				else if (p_gpt_ipt != p_tpt_ipt) //When TargetPt is on top of the GoalPt, we leave it.
				{
					// The angle between two same-direction vectors is zero, so X only lets the
					// solve go on.
					cross = new Vector3 (1, 0, 0);
				}
			}
			// Equal vectors leave Cross(a, a), which is exactly zero, so the solve is skipped.
			if (cross != Vector3.Empty) //If all 3 points are not in a line, which means they can make a plane.
			{
				// The plane turns about cross by the angle between the two pinPt-relative vectors,
				// which gives ikPlaneMatrix1.
				float angleToRotate1 = My3DUtil.GetAngleBetweenTwoVectors (p_gpt_ipt, p_tpt_ipt);
				Matrix ikPlaneMatrix1 = My3DUtil.GetRotatedMatrix (endEffectFrame.ikInfo.ikPlaneMatrix.matrix, cross, false, angleToRotate1);

				Vector3 ikPlaneToTargetVector = target3Dpt - endEffectFrame.ikInfo.pinPt;
				// The rotated Y axis is flipped, if needed, to point toward the target's side.
				Vector3 ikPlaneMatrixY = Vector3.TransformNormal(new Vector3(0, 1, 0), ikPlaneMatrix1);
				if (Vector3.Dot (ikPlaneMatrixY, ikPlaneToTargetVector) < 0)
				{
					ikPlaneMatrixY *= -1;
				}
				// When the goal lies off the plane, the plane is tipped so the target's angle to Y
				// becomes acos(height / distance). For example, height 1 and distance 2 give pi/3.
				// If the target is now pi/2 from Y, the plane turns by -pi/6 about the axis
				// perpendicular to both.
				if (Math.Abs (goalPtInIKPlane.Y) > 0)
				{
					Vector3 rotationAxis = Vector3.Cross (ikPlaneToTargetVector, ikPlaneMatrixY);
					if (rotationAxis != Vector3.Empty)
					{					
						float ratioOfGoalPt = Math.Abs(goalPtInIKPlane.Y) / ikPlaneToTargetVector.Length();
						// A ratio above 1 means the target is nearer to pinPt than the goal's
						// height, which acos cannot take, so the tilt is skipped.
						if (ratioOfGoalPt <= 1.0f)
						{
							float angleBetweenTargetAndYAxis = (float)Math.Acos(ratioOfGoalPt);
							float angleBetweenTarget2YAxis = My3DUtil.GetAngleBetweenTwoVectors(ikPlaneToTargetVector, ikPlaneMatrixY);
							float angleBetweenZAxis2Goal = angleBetweenTargetAndYAxis - angleBetweenTarget2YAxis;
							ikPlaneMatrix1 = My3DUtil.GetRotatedMatrix(ikPlaneMatrix1, rotationAxis, false, angleBetweenZAxis2Goal);
						}
					}
				}		
				// The target is moved into the rotated plane's local space and flattened, so the
				// triangle is solved in its XZ layer.
				Vector3 targetInTriangle = Vector3.TransformCoordinate(target3Dpt, Matrix.Invert(ikPlaneMatrix1));
				targetInTriangle.Y = 0;
				if (targetInTriangle.X != 0 || targetInTriangle.Z != 0) //If target point is not aligned with the pin point on the Y Axis in ikplane.
				{
					Vector3 vecAlignToZAxis = targetInTriangle;
					vecAlignToZAxis.Normalize();
					Vector3 yAxis = new Vector3 (0, 1, 0);
					Vector3 xAxis = Vector3.Cross(vecAlignToZAxis, yAxis);
					Matrix tempMat = Matrix.Identity;
					tempMat.M11 = vecAlignToZAxis.X;
					tempMat.M12 = vecAlignToZAxis.Y;
					tempMat.M13 = vecAlignToZAxis.Z;
					tempMat.M21 = yAxis.X;
					tempMat.M22 = yAxis.Y;
					tempMat.M23 = yAxis.Z;
					tempMat.M31 = xAxis.X;
					tempMat.M32 = xAxis.Y;
					tempMat.M33 = xAxis.Z;

					Matrix vecAlignToZAxisInverse = Matrix.Invert (tempMat);
					vecAlignToZAxisInverse.M44 = 1;
					tempMat = tempMat * ikPlaneMatrix1;

					Vector3 oldInterPt = Vector3.TransformCoordinate (endEffectFrame.ikInfo.oldInterPt, vecAlignToZAxisInverse);

					//These next vectors are in : 1. GOAL IKPlane AND 2. some rotated angle AROUND pinPt 3. relative to pinPt
					Vector3 NewStartPt = Vector3.TransformCoordinate (goalPtInIKPlane, vecAlignToZAxisInverse);
					Vector3 tempStartPt = oldInterPt;
					tempStartPt.Y = 0;
					Vector3 tempEndPt = NewStartPt;
					tempEndPt.Y = 0;
					targetInTriangle.TransformCoordinate (vecAlignToZAxisInverse);

					// length1 is the first segment, from the origin to the middle point, and
					// length2 runs from the middle point to the goal. lengthTarget is the target's
					// distance. deterFirstTri records which side of Y the old bend lies on, so the
					// new bend keeps that side.
					float length1 = tempStartPt.Length ();
					float length2 = (tempEndPt - tempStartPt).Length ();
					float lengthTarget = targetInTriangle.Length ();

					//Check if the the startPoint of slave rig, short vector triVec1, stands
					bool deterFirstTri = Math.Sign (Vector3.Dot (new Vector3 (0, 1, 0), Vector3.Cross (tempEndPt, tempStartPt))) > 0;
					//law of cosine :3

					float u20 = (lengthTarget * lengthTarget + length1 * length1 - length2 * length2) / (2 * lengthTarget * length1);

					// u20 is the cosine at the origin between the first segment and the target, by
					// the law of cosines. For example, lengths 3, 4 and 5 give (25 + 9 - 16) / 30
					// = 0.6. A zero product skips this block.
					if (lengthTarget * length1 != 0)
					{
						//The following processes are intended to solve the prblem that Target is too far that the angle we get is 1.0000234 or something, which will cause
						//the failure of Acos function and breaks the entire program.
						bool isOutOfFrame = false;
						// Outside [-1, 1] Acos returns NaN; the value is clamped and the target
						// pulled back to the nearest reachable distance: length1 + length2 when
						// too far, |length2 - length1| when too close.
						if (Math.Abs (u20) > 1f)
						{
							// The sign is kept, so -1.2 becomes -1. isOutOfFrame later sends the
							// control frame to the unmoved target3Dpt.
							u20 = Math.Min (1f, Math.Abs (u20)) * Math.Sign (u20);

							if (lengthTarget < (length1 + length2))
							{
								targetInTriangle *= (Math.Abs (length2 - length1) / lengthTarget);
							}
							else
							{
								targetInTriangle *= ((length1 + length2) / lengthTarget);
							}
							isOutOfFrame = true;
							// An unreachable target fails here, before this method has written any
							// frame.
							if (performWithinBoundryOnly)
							{
								return false;
							}
						}	
						// The middle joint is placed length1 from the origin, at acos(u20) from
						// +X, on the side given by deterFirstTri. In the 3-4-5 case with
						// deterFirstTri true, newStartPt ≈ (1.8, 0, -2.4), which lies 4 from the
						// target at (5, 0, 0).
						float angularNew = (deterFirstTri ? 1.0f : -1.0f) * (float)Math.Acos (u20) + (float)Math.PI / 2f;
						Vector3 newStartPt = new Vector3 (length1 * (float)Math.Sin (angularNew), 0, length1 * (float)Math.Cos (angularNew));
						// temp11 and temp22 are the angles, with Y passed as reference, from the
						// old to the new direction of the first and second segments.
						float temp11 = My3DUtil.GetAngleBetweenTwoVectors (tempStartPt, newStartPt, new Vector3 (0, 1, 0));
						Vector3 tempTempStartPt = tempEndPt - tempStartPt;
						Vector3 tempTempEndPt = targetInTriangle - newStartPt;
						float temp22 = My3DUtil.GetAngleBetweenTwoVectors (tempTempStartPt, tempTempEndPt, new Vector3 (0, 1, 0));

						// The solve ran flat, so the goal's and the middle point's original
						// heights are restored.
						targetInTriangle.Y = NewStartPt.Y;
						newStartPt.Y = oldInterPt.Y;

						// residualMat maps world space into the original plane's local space and
						// then into the aligned frame, re-expressing the stored matrices there.
						// The fixed matrix is used as stored.
						Matrix residualMat = Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix) * vecAlignToZAxisInverse;
						residualMat.M44 = 1;

						Matrix masterRigMat = endEffectFrame.ikInfo.masterRigFrameCombineMat * residualMat;
						Matrix slaveRigMat = endEffectFrame.ikInfo.slaveRigFrameCombineMat * residualMat;
						Matrix fixedRigMat = endEffectFrame.ikInfo.fixedRigFrameCombineMat;
						Matrix controlRigMat = endEffectFrame.ikInfo.controlRigFrameCombineMat * residualMat;

						// Each branch below clears translations so only orientations remain. It
						// then applies a Y rotation, moves the matrix to a solved point, and uses
						// tempMat to return it to world space.
						if (targetCombineMat != null)
						{
							if (isCenterBoneOffSetRigging)
							{
								// The master matrix takes temp22 and the target point, and the
								// slave matrix takes temp11 and the new middle point.
								Matrix slaveRigFrameTransMat = Matrix.RotationY(temp22) * Matrix.Translation (targetInTriangle);
								Matrix masterRigFrameTransMat = Matrix.RotationY(temp11) * Matrix.Translation (newStartPt);

								masterRigMat.M41 = 0;
								masterRigMat.M42 = 0;
								masterRigMat.M43 = 0;
								slaveRigMat.M41 = 0;
								slaveRigMat.M42 = 0;
								slaveRigMat.M43 = 0;

								masterRigMat = masterRigMat * slaveRigFrameTransMat * tempMat ;
								slaveRigMat = slaveRigMat * masterRigFrameTransMat * tempMat;
								masterRigMat.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
								slaveRigMat.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;

								if (performWithinBoundryOnly)
								{
									// The root is solved so the control frame meets the target
									// matrix. The chain is then rewritten from thigh to foot,
									// ending with the foot's stored matrix.
									temp1 = targetCombineMat.matrix * Matrix.Invert(endEffectFrame.character.Matrix);
									controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
									endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlCombineMatMoveBy) * temp1;
									endEffectFrame.character.UpdateFrameMatrices(torsoFrame);

									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									fixedRigMat.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, masterRigMat, indexShinFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexFootFrame);	
									endEffectFrame.character.Update1SingleFrameMatrix(indexFootFrame, fixedRigMat);
								}
								else
								{
									temp1 = targetCombineMat.matrix * Matrix.Invert(endEffectFrame.character.Matrix);
									controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
									endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlCombineMatMoveBy) *  temp1;
									endEffectFrame.character.UpdateFrameMatrices(torsoFrame); 

									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									fixedRigMat.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, masterRigMat, indexShinFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexFootFrame);	
									endEffectFrame.character.Update1SingleFrameMatrix(indexFootFrame, fixedRigMat); 
								}
							}
							else
							{
								// The master matrix rotates by temp22 and moves to newStartPt,
								// while the slave matrix only rotates by temp11.
								Matrix masterRigFrameTransMat = Matrix.RotationY(temp11);
								Matrix slaveRigFrameTransMat = Matrix.RotationY(temp22) * Matrix.Translation (newStartPt);

								masterRigMat.M41 = 0;
								masterRigMat.M42 = 0;
								masterRigMat.M43 = 0;
								slaveRigMat.M41 = 0;
								slaveRigMat.M42 = 0;
								slaveRigMat.M43 = 0;

								masterRigMat = masterRigMat * slaveRigFrameTransMat * tempMat;
								slaveRigMat = slaveRigMat * masterRigFrameTransMat * tempMat;

								masterRigMat.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
								slaveRigMat.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;

								if (performWithinBoundryOnly)
								{
									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									// This writes M44 = 1 into the caller's ReferenceMatrix. The
									// shin is updated first, then the thigh, then the control
									// frame downward from the target matrix.
									targetCombineMat.matrix.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexThighFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, masterRigMat, torsoFrame);
									endEffectFrame.character.UpdateFrameMatricesDownward(torsoFrame, targetCombineMat.matrix);
								}
								else
								{
									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									targetCombineMat.matrix.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexThighFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, masterRigMat, torsoFrame);
									endEffectFrame.character.UpdateFrameMatricesDownward(torsoFrame, targetCombineMat.matrix);
								}
							}
						}
						else
						{
							// For a point target, this is the aligned-to-world map.
							Matrix masterRigFrameTransMat = tempMat;
							if (isCenterBoneOffSetRigging)
							{
								Matrix slaveRigFrameTransMat = Matrix.RotationY(temp22) * Matrix.Translation (targetInTriangle);
								Matrix masterRigFrameTransMat1 = Matrix.RotationY(temp11) * Matrix.Translation (newStartPt);

								controlRigMat.M41 = 0;
								controlRigMat.M42 = 0;
								controlRigMat.M43 = 0;
								slaveRigMat.M41 = 0;
								slaveRigMat.M42 = 0;
								slaveRigMat.M43 = 0;

								// The control matrix is posed like a chain joint. The master
								// matrix is rebuilt from it with the stored master-to-control
								// offset.
								controlRigMat = controlRigMat * slaveRigFrameTransMat * masterRigFrameTransMat;
								Matrix testMat =  endEffectFrame.ikInfo.masterRigFrameCombineMat * Matrix.Invert (endEffectFrame.ikInfo.controlRigFrameCombineMat);		
								masterRigMat = testMat * controlRigMat;
								slaveRigMat = slaveRigMat * masterRigFrameTransMat1 * masterRigFrameTransMat;
								masterRigMat.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
								slaveRigMat.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;

								if (performWithinBoundryOnly)
								{
									// The root's local matrix is solved so the thigh's combined
									// matrix matches masterRigMat in character space, before the
									// limb below is rewritten.
									Matrix testMatInterNewer = masterRigMat * Matrix.Invert(endEffectFrame.character.Matrix);
									Matrix testParentTransInterNewer = indexThighFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
									endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(testParentTransInterNewer) * testMatInterNewer;
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame);

									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									fixedRigMat.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, masterRigMat, indexShinFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexFootFrame);
									endEffectFrame.character.Update1SingleFrameMatrix(indexFootFrame, fixedRigMat);
								}
								else
								{
									Matrix testMatInterNewer = masterRigMat * Matrix.Invert(endEffectFrame.character.Matrix);
									Matrix testParentTransInterNewer = indexThighFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
									endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(testParentTransInterNewer) * testMatInterNewer;
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame);

									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									fixedRigMat.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, masterRigMat, indexShinFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexFootFrame);
									endEffectFrame.character.Update1SingleFrameMatrix(indexFootFrame, fixedRigMat);
								}
								// The chain was solved for the pulled-back target, so the control
								// frame is moved with its translation set to target3Dpt, and the
								// limb is refreshed.
								if (isOutOfFrame)
								{
									controlRigMat.M41 = target3Dpt.X;
									controlRigMat.M42 = target3Dpt.Y;
									controlRigMat.M43 = target3Dpt.Z;
									temp1 = controlRigMat * Matrix.Invert(endEffectFrame.character.Matrix);
									controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
									endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlCombineMatMoveBy) * temp1;
									endEffectFrame.character.UpdateFrameMatrices(torsoFrame);
									endEffectFrame.character.UpdateFrameMatrices(indexThighFrame, indexThighFrame.CombinedTransformationMatrix, indexShinFrame);	
								}

							}
							else
							{
								// The master matrix takes temp22 and newStartPt, and the slave
								// matrix takes only temp11. tempMat then carries both to world
								// space.
								Matrix slaveRigFrameTransMat = Matrix.RotationY(temp11);
								Matrix masterRigFrameTransMat1 = Matrix.RotationY(temp22) * Matrix.Translation (newStartPt);

								masterRigMat.M41 = 0;
								masterRigMat.M42 = 0;
								masterRigMat.M43 = 0;
								slaveRigMat.M41 = 0;
								slaveRigMat.M42 = 0;
								slaveRigMat.M43 = 0;

								masterRigMat = masterRigMat * masterRigFrameTransMat1 * masterRigFrameTransMat;
								slaveRigMat = slaveRigMat * slaveRigFrameTransMat * masterRigFrameTransMat;
								masterRigMat.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
								slaveRigMat.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;

								if (performWithinBoundryOnly)
								{
									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexThighFrame);
									endEffectFrame.character.UpdateFrameMatricesDownward(indexThighFrame, masterRigMat);	
								}
								else
								{
									slaveRigMat.M44 = 1;
									masterRigMat.M44 = 1;
									endEffectFrame.character.UpdateFrameMatrices(indexShinFrame, slaveRigMat, indexThighFrame);
									endEffectFrame.character.UpdateFrameMatricesDownward(indexThighFrame, masterRigMat);	
								}
								if (isOutOfFrame)
								{
									// The control frame keeps its current orientation, gets
									// target3Dpt as its translation, and is propagated downward.
									controlRigMat = torsoFrame.CombinedTransformationMatrix;
									controlRigMat.M41 = target3Dpt.X;
									controlRigMat.M42 = target3Dpt.Y;
									controlRigMat.M43 = target3Dpt.Z;
									endEffectFrame.character.UpdateFrameMatricesDownward(torsoFrame, controlRigMat);
								}
							}
						}
						// Success is reported even when the target was pulled back into reach.
						performResultValue = true;
					}
				}
			}
			// Nothing was solved and partial results are allowed, so the limb is not bent. The
			// control frame is moved to the target matrix if one was given, otherwise only its
			// translation is set to target3Dpt.
			if (performWithinBoundryOnly == false && performResultValue == false)
			{
				if (targetCombineMat != null)
				{
					if (isCenterBoneOffSetRigging)
					{
						temp1 = targetCombineMat.matrix * Matrix.Invert (endEffectFrame.character.Matrix);
						controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
						endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert (controlCombineMatMoveBy) * temp1;
						endEffectFrame.character.UpdateFrameMatrices (torsoFrame);
						endEffectFrame.character.UpdateFrameMatrices (indexThighFrame, indexThighFrame.CombinedTransformationMatrix, indexShinFrame);
					}
					else
					{
						endEffectFrame.character.UpdateFrameMatricesDownward (torsoFrame, targetCombineMat.matrix);
					}
				}
				else if (isCenterBoneOffSetRigging)
				{
					// This is the same root solve as above, using the control frame's own
					// orientation with target3Dpt as its translation.
					controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix;
					controlCombineMatMoveBy.M41 = target3Dpt.X;
					controlCombineMatMoveBy.M42 = target3Dpt.Y;
					controlCombineMatMoveBy.M43 = target3Dpt.Z;
					temp1 = controlCombineMatMoveBy * Matrix.Invert (endEffectFrame.character.Matrix);
					controlCombineMatMoveBy = torsoFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
					endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert (controlCombineMatMoveBy) * temp1;
					endEffectFrame.character.UpdateFrameMatrices (torsoFrame);
					endEffectFrame.character.UpdateFrameMatrices (indexThighFrame, indexThighFrame.CombinedTransformationMatrix, indexShinFrame);
				}
				else
				{
					Matrix controlRigMat = torsoFrame.CombinedTransformationMatrix;
					controlRigMat.M41 = target3Dpt.X;
					controlRigMat.M42 = target3Dpt.Y;
					controlRigMat.M43 = target3Dpt.Z;
					endEffectFrame.character.UpdateFrameMatricesDownward (torsoFrame, controlRigMat);
				}
			}
			// True only after a completed planar solve. The only other path that returns true is
			// the no-rigging early return.
			return performResultValue;
		}
	}
}
