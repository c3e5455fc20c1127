/*
 * Poses two-bone rigs toward a target matrix by inverse kinematics, records frame-local position
 * and eye directions for a character, clips a line segment to the camera view frustum before
 * drawing it, and sets or clears per-frame mirror-axis and symmetry flags. The IK solver works in
 * the local space of the chain's IK plane. It first pins the plane sideways by the goal's offset,
 * then solves the elbow with the law of cosines, and finally writes the master, slave, fixed and
 * control frame matrices through the character's UpdateFrameMatrices calls. The line clipper works
 * in view space and chains IsWithinViewFrustum, FindViewConePlanePoint and FindPlanePoint. Frame
 * matrices must be current before SetPositionFrame and SetEyeFrame run, since both read
 * CombinedTransformationMatrix.
 */
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor{
	public partial class Character: BasicVisibleObject
	{
		/// <summary>
		/// Poses the chain whose end effector is endEffectFrame so that it reaches
		/// targetCombineMat, using ikInfo for the rig frames, their stored combined matrices, the
		/// pin point, the axis and the IK plane. When rigging is disabled, or the goal cannot be
		/// reached, only the control frame is moved onto the target. With performWithinBoundryOnly
		/// set, an out-of-range solve returns without posing, and an in-range solve keeps the
		/// previous translations of the frames' local matrices.
		/// </summary>
		public static void SetIKFramesPoses_CommonIKZAxis_NotUsed(FrameDerived endEffectFrame, ReferenceMatrix targetCombineMat, bool performWithinBoundryOnly)
		{
			// v is the goal point in IK-plane local coordinates; its Y value later gives how far
			// the plane must be pinned sideways.
			Microsoft.DirectX.Vector3 v = Microsoft.DirectX.Vector3.TransformCoordinate(endEffectFrame.ikInfo.goalPt, Microsoft.DirectX.Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix) );

			FrameDerived masterFrame = endEffectFrame.ikInfo.masterRigFrame;
			FrameDerived slaveFrame = endEffectFrame.ikInfo.slaveRigFrame;
			FrameDerived fixedFrame = endEffectFrame.ikInfo.fixedRigFrame;
			FrameDerived controlFrame = endEffectFrame.ikInfo.controlRigFrame;
			bool offset = endEffectFrame.ikInfo.isCenterBoneOffSetRigging;

			Vector3 target;
			// Without rigging no bones are solved. The offset rig moves the root so the control
			// frame lands on the target, and other rigs push the target matrix downward from the
			// control frame.
			if(!endEffectFrame.ikInfo.canDoRigging){
				if(endEffectFrame.ikInfo.isCenterBoneOffSetRigging){
					// The root's previous transform becomes inverse(control relative to the root)
					// times (target relative to the character), so composing the control's
					// placement with it yields the target.
					Matrix endEffectTargetMatrix = targetCombineMat.matrix * Matrix.Invert(endEffectFrame.character.Matrix);
					Matrix controlInitialMatrix = endEffectFrame.ikInfo.controlRigFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

					endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlInitialMatrix) * endEffectTargetMatrix;
					endEffectFrame.character.UpdateFrameMatrices(controlFrame);
					endEffectFrame.character.UpdateFrameMatrices(masterFrame, masterFrame.CombinedTransformationMatrix, slaveFrame);
				} else {
					endEffectFrame.character.UpdateFrameMatricesDownward(endEffectFrame.ikInfo.controlRigFrame, targetCombineMat.matrix);
				}

				return;
			} else {
				// The target point is the translation row (M41..M43) of the target matrix; with
				// center-bone offset rigging it is instead the master frame's local origin carried
				// through the target matrix.
				target = new Vector3(targetCombineMat.matrix.M41, targetCombineMat.matrix.M42, targetCombineMat.matrix.M43);
				if(offset){
					target = Vector3.TransformCoordinate(Vector3.Empty, endEffectFrame.ikInfo.masterRigFrame.TransformMatrixPrev * targetCombineMat.matrix);
				}
			}

			// For a unit vZDirWS, pinnedPt is the foot of the target on the axis line through
			// pinPt, and vPerp below is the target's offset perpendicular to that axis.
			Vector3 pinnedPt = endEffectFrame.ikInfo.pinPt + Vector3.Dot(target - endEffectFrame.ikInfo.pinPt, endEffectFrame.ikInfo.vZDirWS) * endEffectFrame.ikInfo.vZDirWS;   //Project pt2 to the 3D plane passing pt1, whose normal is the IK plane Z direction.
			Vector3 vPerp = target - pinnedPt;
			float length = vPerp.Length();
			// pinLen is the goal's sideways distance from the IK plane. Solving needs it strictly
			// below length; otherwise no triangle exists and control falls to the fallback at the
			// end with isInMoveRange still false.
			float pinLen = System.Math.Abs(v.Y);
			float rZ = 0;
			float cutLen = 0;
			bool isInMoveRange = false;


			if(pinLen < length) {
				Vector3 pNorm;
				Vector3 pCutMiddle;
				Vector3 dirIKZ;
				Matrix matRotIKPlane;
				//	IK plane needs to be pinned by the goal.
				Vector3 u = v;
				u.Y = 0; //Modify the orginal Y value of the position vector p as zero.
				bool rotPositive;
				// The sign of the rotation is the Z component of v × (u − v), which tells on which
				// side of the plane's local Y the goal lies.
				if(Vector3.Dot(Vector3.Cross(v, u-v), new Vector3(0, 0, 1)) > 0){
					rotPositive = true;
				} else {
					rotPositive = false;
				}
				// Example: pinLen 3 and length 5 give asin(0.6) ≈ 0.6435 rad, and below cutLen =
				// sqrt(25 − 9) = 4, so the perpendicular offset becomes a length-4 vector turned
				// by that angle about the axis.
				rZ = (rotPositive?1:-1) * (float)System.Math.Asin(pinLen/length);  //rZ is the angle between the [IKZ, goalPos] and [-Z, u].

				//Calculate the cutting length of the end-effect bone.
				cutLen = (float)System.Math.Sqrt(length * length - pinLen*pinLen);

				pNorm = Vector3.TransformNormal(vPerp, Matrix.RotationAxis(endEffectFrame.ikInfo.vZDirWS, rZ));  //Rotate IKZ-goalPos (non-cutted length) vector by rZ angle
				pNorm.Normalize();

				pCutMiddle = pinnedPt + cutLen*pNorm;   //Project the direction vector from pinned position, due to the cutLen, the goalPos is moved to the pCutMiddle.

				Vector3 localZWS;
				localZWS = pCutMiddle - endEffectFrame.ikInfo.pinPt;   //localZWS is a vector from ikPark position to goalPos

				// A zero localZWS (cut point on pinPt) has no direction, so the original IK plane
				// matrix is kept.
				if(localZWS != Vector3.Empty) {
					localZWS.Normalize();
					Vector3 localX = Vector3.Cross(endEffectFrame.ikInfo.vZDirWS, localZWS);    //IK RotX
				
					// When localZWS is not parallel to the axis, an orthonormal basis is built:
					// row one is localZWS, row two is localX = axis × localZWS, row three is
					// localY, and the origin is pinPt. The 1e-8 tolerance avoids normalizing a
					// near-zero cross product.
					if(System.Math.Abs(1-System.Math.Abs(Vector3.Dot(endEffectFrame.ikInfo.vZDirWS, localZWS))) > 0.00000001f) {
						 //IK RotZ
						localX.Normalize();
						Vector3 localY = Vector3.Cross(localZWS, localX);      //IK RotY
						localY.Normalize();

						matRotIKPlane = Matrix.Translation(endEffectFrame.ikInfo.pinPt);
						matRotIKPlane.M11 = localZWS.X;
						matRotIKPlane.M12 = localZWS.Y;
						matRotIKPlane.M13 = localZWS.Z;
						matRotIKPlane.M21 = localX.X;
						matRotIKPlane.M22 = localX.Y;
						matRotIKPlane.M23 = localX.Z;
						matRotIKPlane.M31 = localY.X;
						matRotIKPlane.M32 = localY.Y;
						matRotIKPlane.M33 = localY.Z;
					} else{
						// For a (near) parallel localZWS, the plane's own first row is turned
						// about its cross product with localZWS until it meets it; a zero cross
						// product leaves the plane matrix unchanged.
						matRotIKPlane = endEffectFrame.ikInfo.ikPlaneMatrix.matrix;
						Vector3 p = new Vector3(endEffectFrame.ikInfo.ikPlaneMatrix.matrix.M11, endEffectFrame.ikInfo.ikPlaneMatrix.matrix.M12, endEffectFrame.ikInfo.ikPlaneMatrix.matrix.M13 );
						Vector3 cp = Vector3.Cross(p, localZWS);
						if(cp != Vector3.Empty){
							float ang = My3DUtil.GetAngleBetweenTwoVectors(p, localZWS, cp);
							matRotIKPlane = My3DUtil.GetRotatedMatrix(matRotIKPlane, cp, false, ang);
						}

					}
				} else {
					matRotIKPlane = endEffectFrame.ikInfo.ikPlaneMatrix.matrix;
				}

				//For the effective calculation, rotate the ik plane angle to let the IK frame vertical to the plane.
				//The IK frame was initialized as vertical to the plane. The rotation is due to the IK chain setting.
				Matrix matChain = matRotIKPlane * Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix);
				// matChain is the change from the original IK plane to the new one, and ang2 is
				// how far it turns the plane's Y axis about local Z. rotZm combines a Z turn of
				// ang2 with the old plane matrix and the inverse of the new one.
				Vector3 ikPlaneDir = Vector3.TransformNormal(new Vector3(0, 1, 0), matChain);
				float ang2 = My3DUtil.GetAngleBetweenTwoVectors(new Vector3(0, 1, 0), ikPlaneDir, new Vector3(0, 0, 1));
				Matrix rotZm = Matrix.RotationZ(ang2) * endEffectFrame.ikInfo.ikPlaneMatrix.matrix * Matrix.Invert(matRotIKPlane);
				// Forcing M44 to 1 keeps TransformCoordinate from dividing its results by a W
				// other than 1.
				rotZm.M44 = 1;

//---------------- Clear the error, 
				Vector3 oldElbow = Vector3.TransformCoordinate(endEffectFrame.ikInfo.oldInterPt, rotZm);
				Vector3 testTarget = Vector3.TransformCoordinate(v, rotZm);

				Vector3 oldElbow2D = oldElbow;
				oldElbow2D.Y = 0;
				Vector3 testTarget2D = testTarget;
				testTarget2D.Y = 0;

				Vector3 interPt = pCutMiddle;
				// interPt is the cut point in the new plane's local coordinates, and its length is
				// the first triangle side. With the basis built above, pCutMiddle − pinPt lies
				// along row one, so interPt falls on the local X axis.
				interPt.TransformCoordinate(Matrix.Invert(matRotIKPlane)); //Make the cut direction of pinned-goal position vector as in YZ 2D space
			                                                            //The interPt is cutted lenth from goalPos to pinPos
			    //Let the IK plane cut the pinned-goal direction vector.
				float interPtLen = interPt.Length();  //New length => The cutted distance length
				float oElbowLen = oldElbow2D.Length();  //Original length of position of oldElbow
				float targetLen = (testTarget2D-oldElbow2D).Length();  //Goal position vector from the elbow

				// rotElbow is the sign of Y in testTarget2D × oldElbow2D and chooses on which side
				// the elbow bends.
				bool rotElbow = System.Math.Sign(Vector3.Dot(new Vector3(0, 1, 0), Vector3.Cross(testTarget2D, oldElbow2D))) > 0;

				// Law of cosines with a = interPtLen, b = oElbowLen and c = targetLen gives the
				// angle at the origin between sides a and b; for example, 5, 3 and 4 give (25 + 9
				// − 16) / 30 = 0.6.
				float cosGamma =  (interPtLen*interPtLen + oElbowLen*oElbowLen - targetLen*targetLen) / (2 * interPtLen * oElbowLen);

				// A zero side length leaves cosGamma undefined, so nothing is posed and
				// isInMoveRange stays false, which leads to the fallback.
				if(interPtLen*oElbowLen == 0)
				{
				} else {
					// |cosGamma| > 1 means the lengths break the triangle inequality. The cosine
					// is clamped to ±1 and interPt is scaled by (targetLen −
					// oElbowLen)/interPtLen, a negative factor when oElbowLen is larger, or by
					// (oElbowLen + targetLen)/interPtLen. Bounded mode returns here without
					// posing.
					if (System.Math.Abs(cosGamma) > 1) {
						cosGamma = System.Math.Min(1, System.Math.Abs(cosGamma)) * System.Math.Sign(cosGamma);

						if(interPtLen < oElbowLen + targetLen){
							interPt *= (float)(targetLen - oElbowLen) / (float)interPtLen;
						} else {
							interPt *= (float)(oElbowLen + targetLen) / (float)interPtLen;
						}
						if(performWithinBoundryOnly) {
							return;
						}
					}
				
					// Continuing cosGamma 0.6: acos ≈ 0.9273, so with rotElbow true newAngleB ≈
					// 2.498, and oElbowLen 3 puts the new elbow at (3·0.6, 0, 3·(−0.8)) = (1.8, 0,
					// −2.4).
					float newAngleB = (float)Math.PI/2 + (rotElbow?1:-1) * (float)System.Math.Acos(cosGamma);
				
					//the original oldInterPt is (0, a, 0)
					Vector3 newElbow = new Vector3(
						oElbowLen * (float)System.Math.Sin(newAngleB),
						0,
						oElbowLen * (float)System.Math.Cos(newAngleB));

					// newAngleA is the Y-axis turn from the old elbow to the new one; newAngleC
					// turns the old elbow-to-target direction onto the new elbow-to-cut-point
					// direction.
					float newAngleA = My3DUtil.GetAngleBetweenTwoVectors(oldElbow2D, newElbow, new Vector3(0, 1, 0));

					//Rotate the newElbow by newAngleA, so that the new vector between oldElbow & newElbow can point to the target.
					Vector3 testTargetVirt = testTarget2D - oldElbow2D;
					Vector3 interPtVirt = interPt - newElbow;

					float newAngleC = My3DUtil.GetAngleBetweenTwoVectors(testTargetVirt, interPtVirt, new Vector3(0, 1, 0));

					// The Y components dropped for the 2D solve are restored before these points
					// become translations.
					newElbow.Y = oldElbow.Y;
					interPt.Y = testTarget.Y;

					//Rotate the posture according to the change caused by the ik rotation.
					Matrix finalRotate = Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix) * rotZm;
					finalRotate.M44 = 1;

					Matrix masterFinalM = endEffectFrame.ikInfo.masterRigFrameCombineMat * finalRotate;
					Matrix slaveFinalM = endEffectFrame.ikInfo.slaveRigFrameCombineMat * finalRotate;
					Matrix fixedFinalM = endEffectFrame.ikInfo.fixedRigFrameCombineMat;
					Matrix controlFinalM = endEffectFrame.ikInfo.controlRigFrameCombineMat * finalRotate;

					// Offset rig: the master gets turn C at interPt and the slave gets turn A at
					// newElbow. Their translations are cleared first so only the new positions,
					// mapped back by matRotIKPlane, apply. M44 is copied back from the stored
					// matrices because the products overwrite it.
					if(offset) {
						Matrix posA = Matrix.RotationY(newAngleC) * Matrix.Translation(interPt);
						Matrix posB = Matrix.RotationY(newAngleA) * Matrix.Translation(newElbow);
						masterFinalM.M41 = 0;
						masterFinalM.M42 = 0;
						masterFinalM.M43 = 0;
						slaveFinalM.M41 = 0;
						slaveFinalM.M42 = 0;
						slaveFinalM.M43 = 0;
						masterFinalM = masterFinalM * posA * matRotIKPlane;
						slaveFinalM = slaveFinalM * posB * matRotIKPlane;
						masterFinalM.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
						slaveFinalM.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;
						// Bounded mode saves the translation rows of the four frames' local
						// matrices, poses the chain, then writes the saved translations back, so
						// only the solved rotations remain.
						if(performWithinBoundryOnly){
							Vector3 oldSlavePos = new Vector3(slaveFrame.TransformMatrixPrev.M41, slaveFrame.TransformMatrixPrev.M42, slaveFrame.TransformMatrixPrev.M43);							
							Vector3 oldMasterPos = new Vector3(masterFrame.TransformMatrixPrev.M41, masterFrame.TransformMatrixPrev.M42, masterFrame.TransformMatrixPrev.M43);
							Vector3 oldFixedPos = new Vector3(fixedFrame.TransformMatrixPrev.M41, fixedFrame.TransformMatrixPrev.M42, fixedFrame.TransformMatrixPrev.M43);
							Vector3 oldControlPos = new Vector3(controlFrame.TransformMatrixPrev.M41, controlFrame.TransformMatrixPrev.M42, controlFrame.TransformMatrixPrev.M43);

							// Same root placement as the no-rigging case, followed by the solved
							// master, slave and fixed matrices in chain order.
							Matrix endEffectTargetMatrix = targetCombineMat.matrix * Matrix.Invert(endEffectFrame.character.Matrix);
							Matrix controlInitialMatrix = endEffectFrame.ikInfo.controlRigFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

							endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlInitialMatrix) * endEffectTargetMatrix;
							endEffectFrame.character.UpdateFrameMatrices(controlFrame);
							endEffectFrame.character.UpdateFrameMatrices(masterFrame, masterFinalM, slaveFrame);
							endEffectFrame.character.UpdateFrameMatrices(slaveFrame, slaveFinalM, fixedFrame);
							endEffectFrame.character.Update1SingleFrameMatrix(fixedFrame, fixedFinalM);

							Matrix m;
							m = slaveFrame.TransformMatrixPrev;
							m.M41 = oldSlavePos.X;
							m.M42 = oldSlavePos.Y;
							m.M43 = oldSlavePos.Z;
							slaveFrame.TransformMatrixPrev = m;
							m = masterFrame.TransformMatrixPrev;
							m.M41 = oldMasterPos.X;
							m.M42 = oldMasterPos.Y;
							m.M43 = oldMasterPos.Z;
							masterFrame.TransformMatrixPrev = m;
							m = fixedFrame.TransformMatrixPrev;
							m.M41 = oldFixedPos.X;
							m.M42 = oldFixedPos.Y;
							m.M43 = oldFixedPos.Z;
							fixedFrame.TransformMatrixPrev = m;
							m = controlFrame.TransformMatrixPrev;
							m.M41 = oldControlPos.X;
							m.M42 = oldControlPos.Y;
							m.M43 = oldControlPos.Z;
							controlFrame.TransformMatrixPrev = m;
						} else {
							//Update the position frame
							Matrix endEffectTargetMatrix = targetCombineMat.matrix * Matrix.Invert(endEffectFrame.character.Matrix);
							Matrix controlInitialMatrix = endEffectFrame.ikInfo.controlRigFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

							endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlInitialMatrix) * endEffectTargetMatrix;
							endEffectFrame.character.UpdateFrameMatrices(controlFrame);
							endEffectFrame.character.UpdateFrameMatrices(masterFrame, masterFinalM, slaveFrame);
							endEffectFrame.character.UpdateFrameMatrices(slaveFrame, slaveFinalM, fixedFrame);
							endEffectFrame.character.Update1SingleFrameMatrix(fixedFrame, fixedFinalM);
						}
					} else {
						// Non-offset rig: the roles swap, so the master gets turn C at newElbow
						// and the slave gets turn A at the origin. Frames update from slave to
						// master to control, then the target matrix is pushed downward from the
						// control frame.
						Matrix posA = Matrix.RotationY(newAngleA);
						Matrix posB = Matrix.RotationY(newAngleC) * Matrix.Translation(newElbow);

						masterFinalM.M41 = 0;
						masterFinalM.M42 = 0;
						masterFinalM.M43 = 0;
						slaveFinalM.M41 = 0;
						slaveFinalM.M42 = 0;
						slaveFinalM.M43 = 0;

						masterFinalM = masterFinalM * posB * matRotIKPlane;
						slaveFinalM = slaveFinalM * posA * matRotIKPlane;
						masterFinalM.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
						slaveFinalM.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;
						// As in the offset branch, the translations of the slave, master and
						// control local matrices are saved and restored around the update, so only
						// rotations change.
						if(performWithinBoundryOnly){
							Vector3 oldSlavePos = new Vector3(slaveFrame.TransformMatrixPrev.M41, slaveFrame.TransformMatrixPrev.M42, slaveFrame.TransformMatrixPrev.M43);
							Vector3 oldMasterPos = new Vector3(masterFrame.TransformMatrixPrev.M41, masterFrame.TransformMatrixPrev.M42, masterFrame.TransformMatrixPrev.M43);
							Vector3 oldControlPos = new Vector3(controlFrame.TransformMatrixPrev.M41, controlFrame.TransformMatrixPrev.M42, controlFrame.TransformMatrixPrev.M43);

							endEffectFrame.character.UpdateFrameMatrices(slaveFrame, slaveFinalM, masterFrame);
							endEffectFrame.character.UpdateFrameMatrices(masterFrame, masterFinalM, controlFrame);
							endEffectFrame.character.UpdateFrameMatricesDownward(controlFrame, targetCombineMat.matrix);
							Matrix m;
							m = slaveFrame.TransformMatrixPrev;
							m.M41 = oldSlavePos.X;
							m.M42 = oldSlavePos.Y;
							m.M43 = oldSlavePos.Z;
							slaveFrame.TransformMatrixPrev = m;
							m = masterFrame.TransformMatrixPrev;
							m.M41 = oldMasterPos.X;
							m.M42 = oldMasterPos.Y;
							m.M43 = oldMasterPos.Z;
							masterFrame.TransformMatrixPrev = m;
							m = controlFrame.TransformMatrixPrev;
							m.M41 = oldControlPos.X;
							m.M42 = oldControlPos.Y;
							m.M43 = oldControlPos.Z;
							controlFrame.TransformMatrixPrev = m;
						} else {
							endEffectFrame.character.UpdateFrameMatrices(slaveFrame, slaveFinalM, masterFrame);
							endEffectFrame.character.UpdateFrameMatrices(masterFrame, masterFinalM, controlFrame);
							endEffectFrame.character.UpdateFrameMatricesDownward(controlFrame, targetCombineMat.matrix);
						}
					}
				
					// Set only after a solved pose; it suppresses the fallback below.
					isInMoveRange = true;
				}
			}

			// Fallback for an unreachable goal or a zero side length, using the same placement as
			// the no-rigging case; bounded mode skips it.
			if(!performWithinBoundryOnly){
				if(!isInMoveRange){
					if(offset){
						
						Matrix endEffectTargetMatrix = targetCombineMat.matrix * Matrix.Invert(endEffectFrame.character.Matrix);
						Matrix controlInitialMatrix = endEffectFrame.ikInfo.controlRigFrame.CombinedTransformationMatrix * Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);
						
						endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(controlInitialMatrix) * endEffectTargetMatrix;
						endEffectFrame.character.UpdateFrameMatrices(controlFrame);
						endEffectFrame.character.UpdateFrameMatrices(masterFrame, masterFrame.CombinedTransformationMatrix, slaveFrame);
					} else {
						endEffectFrame.character.UpdateFrameMatricesDownward(endEffectFrame.ikInfo.controlRigFrame, targetCombineMat.matrix);
					}
				}
			}
		}
		/// <summary>
		/// Forwards to SetIKFramesPoses_New with null as its third argument and returns its result.
		/// </summary>
		public static bool SetIKFramesPoses(FrameDerived endEffectFrame, ReferenceMatrix targetCombineMat, bool performWithinBoundryOnly)
		{
			return SetIKFramesPoses_New(endEffectFrame, targetCombineMat, null, performWithinBoundryOnly);
		}
		/// <summary>
		/// Adds a frame when its current or next mark step is nailed or carries attaching info. It
		/// recurses into the first child, then the next sibling, so one call covers the frame, its
		/// subtree, and every later sibling with their subtrees. Recursion depth grows with both
		/// tree depth and sibling count.
		/// </summary>
		private static void FindNailedFramesDownward(FrameDerived frame, ArrayList nailedFrames)
		{
			if( (frame.currentMarkStep != null &&
				(frame.currentMarkStep.isNailed || frame.currentMarkStep.attachingInfo != null ) )
				||
				frame.nextMarkStep != null &&
				(frame.nextMarkStep.isNailed || frame.nextMarkStep.attachingInfo != null)
				){
				nailedFrames.Add(frame);
			}
			if((Frame)frame.FrameFirstChild != null){
				FindNailedFramesDownward((FrameDerived)frame.FrameFirstChild, nailedFrames);
			}
			if((Frame)frame.FrameSibling != null){
				FindNailedFramesDownward((FrameDerived)frame.FrameSibling, nailedFrames);
			}
		}
		/// <summary>
		/// Walks from the frame toward the root. At each level it checks the frame itself, scans
		/// the parent's other children with FindNailedFramesDownward, then recurses on the parent,
		/// which is checked the same way.
		/// </summary>
		private static void FindNailedFramesUpward(FrameDerived frame, ArrayList nailedFrames)
		{
			if( (frame.currentMarkStep != null &&
				(frame.currentMarkStep.isNailed || frame.currentMarkStep.attachingInfo != null ) )
				||
				frame.nextMarkStep != null &&
				(frame.nextMarkStep.isNailed || frame.nextMarkStep.attachingInfo != null)
				){
				nailedFrames.Add(frame);
			}
			if(frame.parentFrame != null){

				Frame childFrame;

				for(childFrame = frame.parentFrame.FrameFirstChild; childFrame != null; childFrame = childFrame.FrameSibling){
					if(childFrame != frame){
						FindNailedFramesDownward((FrameDerived)childFrame, nailedFrames);
					}
				}

				FindNailedFramesUpward(frame.parentFrame, nailedFrames);
			}
		}
		/// <summary>
		/// Stores frame as the default position frame and converts both world-space directions into
		/// its local space with the inverse of its current combined matrix. TransformNormal ignores
		/// translation, and normalizing removes any scale. The character's boneAction, when
		/// present, receives the same values.
		/// </summary>
		public static void SetPositionFrame(Character character, FrameDerived frame, Vector3 dirMainWS, Vector3 dirSecondWS)
		{
			character.defaultPositionFrame = frame;
			character.defaultPositionFrameDirectionMain = Vector3.TransformNormal(dirMainWS, Matrix.Invert(frame.CombinedTransformationMatrix) );
			character.defaultPositionFrameDirectionMain.Normalize();
			character.defaultPositionFrameDirectionSecond = Vector3.TransformNormal(dirSecondWS, Matrix.Invert(frame.CombinedTransformationMatrix) );
			character.defaultPositionFrameDirectionSecond.Normalize();

			if(character.boneAction != null){
				character.boneAction.positionFrame = frame;
				character.boneAction.positionFrameDirectionMain = character.defaultPositionFrameDirectionMain;
				character.boneAction.positionFrameDirectionSecond = character.defaultPositionFrameDirectionSecond;
			}
		}
		/// <summary>
		/// Same as SetPositionFrame but for the eye: directions go through TransformNormal and are
		/// normalized. The eye position uses TransformCoordinate, so the frame's translation is
		/// removed as well, and it is not normalized.
		/// </summary>
		public static void SetEyeFrame(Character character, FrameDerived frame, Vector3 eyeDirWS, Vector3 eyeUpWS, Vector3 eyePosition)
		{
			character.eyeFrame = frame;
			character.eyeDirInEyeFrame = Vector3.TransformNormal(eyeDirWS, Matrix.Invert(frame.CombinedTransformationMatrix) );
			character.eyeUpInEyeFrame = Vector3.TransformNormal(eyeUpWS, Matrix.Invert(frame.CombinedTransformationMatrix) );
			character.eyePosInEyeFrame = Vector3.TransformCoordinate(eyePosition, Matrix.Invert(frame.CombinedTransformationMatrix) );
			character.eyeDirInEyeFrame.Normalize();
			character.eyeUpInEyeFrame.Normalize();

			if(character.boneAction != null){
				character.boneAction.eyeFrame= frame;
				character.boneAction.eyeDirInEyeFrame = character.eyeDirInEyeFrame;
				character.boneAction.eyeUpInEyeFrame = character.eyeUpInEyeFrame;
				character.boneAction.eyePosInEyeFrame = character.eyePosInEyeFrame;
			}
		}
		/// <summary>
		/// Draws the segment vPt1–vPt2, given in matWorld's space, clipped to the view frustum.
		/// Both ends are moved to view space, and an end outside is replaced by a boundary point
		/// from FindViewConePlanePoint. The line is then drawn with the projection matrix; when
		/// both ends are inside it is drawn unchanged.
		/// </summary>
		public static void DrawLineFrom2PointsCliping(Line line, int lineColor, AbstractGraphicWindow graphicWindow, Vector3 vPt1, Vector3 vPt2, Matrix matWorld)
		{
			Vector3 vWolPt1 = Vector3.TransformCoordinate(vPt1, matWorld);
			Vector3 vWolPt2 = Vector3.TransformCoordinate(vPt2, matWorld);

			Vector3 vViewPt1 = vWolPt1;
			Vector3 vViewPt2 = vWolPt2;
			vViewPt1.TransformCoordinate(graphicWindow.matView);
			vViewPt2.TransformCoordinate(graphicWindow.matView);

			bool isInViewFrust1 = IsWithinViewFrustum(vViewPt1, graphicWindow, graphicWindow.nearViewPlanePos, graphicWindow.farViewPlanePos);
			bool isInViewFrust2 = IsWithinViewFrustum(vViewPt2, graphicWindow, graphicWindow.nearViewPlanePos, graphicWindow.farViewPlanePos);

			// One end inside: the search runs from it toward the outside end with facingPlane
			// true, so only planes being left count; no hit means nothing is drawn.
			if(isInViewFrust1 && (!isInViewFrust2)) {
				Vector3 vF;
				if(FindViewConePlanePoint(graphicWindow, vViewPt1, vViewPt2, graphicWindow.matProj, graphicWindow.nearViewPlanePos, graphicWindow.farViewPlanePos, out vF, true) ){
					vViewPt2 = vF;
				} else {
					return;
				}
			} else if(!isInViewFrust1 && isInViewFrust2) {
				Vector3 vF;
				if(FindViewConePlanePoint(graphicWindow, vViewPt2, vViewPt1, graphicWindow.matProj, graphicWindow.nearViewPlanePos, graphicWindow.farViewPlanePos, out vF, true)){
					vViewPt1 = vF;
				} else {
					return;
				}
			} else if(!isInViewFrust1 && !isInViewFrust2){
				Vector3 vF;
				if(FindViewConePlanePoint(graphicWindow, vViewPt1, vViewPt2, graphicWindow.matProj, graphicWindow.nearViewPlanePos, graphicWindow.farViewPlanePos, out vF, false)){
					vViewPt1 = vF;

					if(FindViewConePlanePoint(graphicWindow, vViewPt2, vViewPt1, graphicWindow.matProj, graphicWindow.nearViewPlanePos, graphicWindow.farViewPlanePos, out vF, false)){
						vViewPt2 = vF;
					} else {
						return;
					}
				} else {
					return;
				}
			}
			line.DrawTransform(new Vector3[]{vViewPt1, vViewPt2}, graphicWindow.matProj, lineColor); 
		}
		/// <summary>
		/// View-space test with several conditions. Z must be positive. In perspective, |X|/Z and
		/// |Y|/Z must be at most 1/M11 and 1/M22; orthographically, |X|·M11 and |Y|·M22 must be at
		/// most 1. Z must also lie strictly between Zn and Zf. Example: M11 = 1 with X 3 and Z 2
		/// gives 1.5 &gt; 1, so the point is outside.
		/// </summary>
		public static bool IsWithinViewFrustum(Vector3 vPt, AbstractGraphicWindow graphicWindow, float Zn, float Zf)
		{
			bool isWithinViewFrustHorizontal = true;
			if(vPt.Z <= 0) {
				isWithinViewFrustHorizontal = false;
			} else {
				if(!graphicWindow.orthographicView){
					if(System.Math.Abs(vPt.X) / vPt.Z > 1 / graphicWindow.matProj.M11){
						isWithinViewFrustHorizontal = false;
					}
				} else {
					if(System.Math.Abs(vPt.X) * graphicWindow.matProj.M11 > 1) {
						isWithinViewFrustHorizontal = false;
					}
				}
			}

			bool isWithinViewFrustVertical = true;
			if(vPt.Z <= 0) {
				isWithinViewFrustVertical = false;
			} else {
				if(!graphicWindow.orthographicView){
					if(System.Math.Abs(vPt.Y) / vPt.Z > 1 / graphicWindow.matProj.M22){
						isWithinViewFrustVertical = false;
					}
				} else {
					if(System.Math.Abs(vPt.Y) * graphicWindow.matProj.M22 > 1) {
						isWithinViewFrustVertical = false;
					}
				}
			}
			return ( (isWithinViewFrustHorizontal&&isWithinViewFrustVertical) && vPt.Z > Zn && vPt.Z < Zf); //Inside Z
		}
		/// <summary>
		/// Intersects the ray vPt1 + t·(vPt2 − vPt1), for t &gt; 0, with six frustum planes and
		/// keeps the smallest t whose hit point has Z ≥ 0. In perspective the side planes pass
		/// through the eye, with outward normals such as (−1,0,0) × (0,1,M22) = (0, M22, −1) for
		/// the plane y = z/M22. Orthographically they are axis planes at ±1/M11 and ±1/M22. t is
		/// not capped at 1.
		/// </summary>
		static bool FindViewConePlanePoint(AbstractGraphicWindow graphicWindow, Vector3 vPt1, Vector3 vPt2, Matrix matProj, float Zn, float Zf, out Vector3 vPt,  bool facingPlane)
		{
			bool isIn = false;
			Vector3 vDir = vPt2-vPt1;
			float minVal = float.MaxValue;
			Vector3 vP1, vN1;
			if(!graphicWindow.orthographicView){
				vN1 = Vector3.Cross(new Vector3(-1, 0, 0), new Vector3(0, 1, matProj.M22) );
			} else {
				vN1 = new Vector3(0, 1, 0);
			}
			vP1 = graphicWindow.orthographicView? new Vector3(0, 1 / matProj.M22, 0):Vector3.Empty;
			float d1 = FindPlanePoint(vPt1, vDir, vP1, vN1, facingPlane);
			if(!float.IsNaN(d1) && d1 > 0 && d1 < minVal) {
				Vector3 vPRet1 = vPt1 + d1*vDir;

				if(vPRet1.Z >= 0 ) {
					isIn = true;
					minVal = d1;
				}
			}
			Vector3 vP2, vN2;
			if(!graphicWindow.orthographicView){
				vN2 = Vector3.Cross(new Vector3(1, 0, 0), new Vector3(0, -1, matProj.M22) );
			} else {
				vN2 = new Vector3(0, -1, 0);
			}
			vP2 = graphicWindow.orthographicView? new Vector3(0, -1 / matProj.M22, 0):Vector3.Empty;
			float d2 = FindPlanePoint(vPt1, vDir, vP2, vN2, facingPlane);
			if(!float.IsNaN(d2) && d2 > 0 && d2 < minVal) {
				Vector3 vPRet2 = vPt1 + d2*vDir;
				if(vPRet2.Z >= 0 ) {
					isIn = true;
					minVal = d2;
				}
			}
			Vector3 vP3, vN3;
			if(!graphicWindow.orthographicView){
				vN3 = Vector3.Cross(new Vector3(0, -1, 0), new Vector3(-1, 0, matProj.M11));
			} else {
				vN3 = new Vector3(-1, 0, 0);
			}
			vP3 = graphicWindow.orthographicView? new Vector3(-1 / matProj.M11, 0, 0):Vector3.Empty;
			float d3 = FindPlanePoint(vPt1, vDir, vP3, vN3, facingPlane);
			if(!float.IsNaN(d3) && d3 > 0 && d3 < minVal) {
				Vector3 vPRet3 = vPt1 + d3*vDir;
				if(vPRet3.Z >= 0 ) {
					isIn = true;
					minVal = d3;
				}
			}
			Vector3 vP4, vN4;
			if(!graphicWindow.orthographicView){
				vN4 = Vector3.Cross(new Vector3(0, 1, 0), new Vector3(1, 0, matProj.M11));
			} else {
				vN4 = new Vector3(1, 0, 0);
			}
			vP4 = graphicWindow.orthographicView? new Vector3(1 / matProj.M11, 0, 0):Vector3.Empty;
			float d4 = FindPlanePoint(vPt1, vDir, vP4, vN4, facingPlane);
			if(!float.IsNaN(d4) && d4 > 0 && d4 < minVal) {
				Vector3 vPRet4 = vPt1 + d4*vDir;
				if(vPRet4.Z >= 0 ) {
					isIn = true;
					minVal = d4;
				}
			}
			Vector3 vP5 = new Vector3(0, 0, graphicWindow.nearViewPlanePos), vN5 = new Vector3(0, 0, -1);
			float d5 = FindPlanePoint(vPt1, vDir, vP5, vN5, facingPlane);
			if(!float.IsNaN(d5) && d5 > 0 && d5 < minVal) {
				Vector3 vPRet5 = vPt1 + d5*vDir;
				if(vPRet5.Z >= 0) {
					isIn = true;
					minVal = d5;
				}
			}
			Vector3 vP6 = new Vector3(0, 0, graphicWindow.farViewPlanePos), vN6 = new Vector3(0, 0, 1);
			float d6 = FindPlanePoint(vPt1, vDir, vP6, vN6, facingPlane);
			if(!float.IsNaN(d6) && d6 > 0 && d6 < minVal){
				Vector3 vPRet6 = vPt1 + d6*vDir;
				if(vPRet6.Z >= 0){
					isIn = true;
					minVal = d6;
				}
			}

			// With no accepted hit, minVal stays float.MaxValue and vPt carries no meaning;
			// callers read it only when the return is true.
			vPt = vPt1 + minVal*vDir;
			return isIn;
		}
		/// <summary>
		/// Returns t = ((vPtPlane − vPt)·n)/(vDir·n), where vPt + t·vDir meets the plane, or NaN
		/// when vDir is parallel to it. facingPlane true keeps only rays moving along the normal;
		/// false keeps the rest. Example: vPt (0,0,0.5), vDir (0,0,2) and the plane Z = 10 with
		/// normal (0,0,1) give 9.5/2 = 4.75.
		/// </summary>
		static float FindPlanePoint(Vector3 vPt, Vector3 vDir, Vector3 vPtPlane, Vector3 vNormal, bool facingPlane)
		{
			float den = Vector3.Dot(vDir, vNormal);
			if(den != 0) {
				if(facingPlane) {
					if(Vector3.Dot(vDir, vNormal) > 0){
						float num = Vector3.Dot(vPtPlane - vPt, vNormal);
						return num / den;
					} else {
						return float.NaN;
					}
				} else {
					if(Vector3.Dot(vDir, vNormal) <= 0){
						float num = Vector3.Dot(vPtPlane - vPt, vNormal);
						return num / den;
					} else {
						return float.NaN;
					}
				}
			} else {
				return float.NaN;
			}
		}
		/// <summary>
		/// Runs only when the root frame has design properties, and recomputes all frame matrices
		/// first. For each frame it takes the local Z and Y axes relative to centerMatrix and
		/// compares their components along X (if isZMirrorAxis) or Z. mirrorAxisIsZ becomes false
		/// when Z's component is larger, and true otherwise, ties included.
		/// </summary>
		public static void SetFrameSymmetricDirAxisStatus(Character character, Matrix centerMatrix, bool isZMirrorAxis)
		{
			if(character.frameRoot.designPurposeProperies != null){
				Vector3 vWol, v1, v2;
				character.UpdateFrameMatrices();
				foreach(FrameDerived frame in character.allFrames){
					Matrix m = frame.CombinedTransformationMatrix * Matrix.Invert(centerMatrix);
					vWol = Vector3.TransformNormal(new Vector3(0, 0, 1), m);
					v1 = Vector3.TransformNormal(new Vector3(0, 1, 0), m);
					vWol.Normalize();
					v1.Normalize();
					if(isZMirrorAxis){
						if(System.Math.Abs(vWol.X) > System.Math.Abs(v1.X)){
							frame.designPurposeProperies.mirrorAxisIsZ = false;
						} else {
							frame.designPurposeProperies.mirrorAxisIsZ = true;
						}
					} else {
						if(System.Math.Abs(vWol.Z) > System.Math.Abs(v1.Z)){
							frame.designPurposeProperies.mirrorAxisIsZ = false;
						} else {
							frame.designPurposeProperies.mirrorAxisIsZ = true;
						}
					}
				}
			}
		}
		/// <summary>
		/// Clears the symmetry-center flag and counterpart link of every frame that has design
		/// properties; frames without them are skipped.
		/// </summary>
		public static void ClearFrameSymmetryInfo(Character character){
			foreach(FrameDerived frame in character.allFrames){
				if(frame.designPurposeProperies != null){
					frame.designPurposeProperies.isSymmetryCenterFrame = false;
					frame.designPurposeProperies.symmetryCounterPartFrame = null;
				}
			}
		}
	}
}
