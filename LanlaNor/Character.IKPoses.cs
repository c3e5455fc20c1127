/*
 * Solves a two-bone leg IK for a character rig. Given a new goal point, it swings the stored IK
 * plane about its axis so the goal fits it, then solves the upper bone, lower bone and goal
 * triangle with the law of cosines in the plane's local XZ plane. The resulting rotations go into
 * the master, slave, fixed and control rig frames, through the character's frame-update calls and
 * direct writes to TransformMatrixPrev and the frame root. Every input comes from
 * endEffectFrame.ikInfo: plane matrix, pin point, old goal and knee points, and stored combined
 * matrices. Two write-back layouts exist, chosen by isCenterBoneOffSetRigging, plus a limit-only
 * mode that leaves the pose alone when the goal is out of reach and otherwise restores the frames'
 * previous translations. The public SetIKFramesPoses forwards to SetIKFramesPoses_New.
 */
namespace LanlaNor {
    using System;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;

    public partial class Character : BasicVisibleObject {

        #region IK solving

        ///  <summary> 
        /// Two bone IK without hip and upper body influence.
        /// </summary>
        /// <param name="endEffectFrame">
        /// The end effect frame referes to foot rig frame in reverse foot affection rigging and foot IK goal in inverse kinematics rigging mode.
        /// endEffectFrame.ikInfo.oldInterPt  Refers to lower leg bone most left position pt in the local coordinate system of "IK Plane".
        /// </param>
        /// <param name="newGoalPt">
        /// The IK goal point in 3D world space after goalPoint change,i.e. after end effect moved to newGoalPt.
        /// </param>
        /// <param name="performWithinBoundryOnly">
        /// The parameter performWithinBoundryOnly should be set to true if you want to limit the IK results within bound.
        /// </param>
        public static void SetIKFramesPoses_CommonIKZAxis_NotUsed(FrameDerived endEffectFrame,
                                Vector3 newGoalPt, bool performWithinBoundryOnly) {
            // Old goal in the IK plane's local frame. Its Y is the out-of-plane offset (d_proj),
            // and its X and Y together set the sign of Alpha.
            Vector3 goal = Vector3.TransformCoordinate(endEffectFrame.ikInfo.goalPt,
                                Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix));

            // Frames the solve writes. With offset-center rigging, control is posed at the foot
            // and master follows it while slave goes to the knee; otherwise slave is posed at the
            // plane origin and master at the knee.
            FrameDerived masterRigFrame = endEffectFrame.ikInfo.masterRigFrame;
            FrameDerived slaveRigFrame = endEffectFrame.ikInfo.slaveRigFrame;
            FrameDerived fixedRigFrame = endEffectFrame.ikInfo.fixedRigFrame;
            FrameDerived controlRigFrame = endEffectFrame.ikInfo.controlRigFrame;
            bool useOffsetCenterRigging = endEffectFrame.ikInfo.isCenterBoneOffSetRigging;

            // Foot of the perpendicular from newGoalPt onto the line through pinPt along vZDirWS,
            // assuming vZDirWS has unit length; the point lies on that axis line.
            Vector3 newGoalPtProjecedOnIKPlane = endEffectFrame.ikInfo.pinPt +
                                                (Vector3.Dot(newGoalPt - endEffectFrame.ikInfo.pinPt,
                                                                endEffectFrame.ikInfo.vZDirWS) *
                                                endEffectFrame.ikInfo.vZDirWS);
            // Perpendicular offset from that axis line to the new goal, so k is the new goal's
            // distance from the axis.
            Vector3 newGoalPtToProject = newGoalPt - newGoalPtProjecedOnIKPlane;
            float k = newGoalPtToProject.Length();
            // The swing below needs this old out-of-plane offset to be smaller than k.
            float d_proj = Math.Abs(goal.Y);

            // Alpha is the swing angle about the axis and a the distance of the swung target from
            // it. newGoalSuitIKInBothCases records whether a full solve ran, which decides the
            // fallback at the end.
            float a = 0, Alpha = 0;
            bool newGoalSuitIKInBothCases = false;

            // A point at distance d_proj from the new goal can only be built when the goal is
            // farther from the axis than d_proj. For example, k=2 with d_proj=3 skips straight to
            // the fallback that only moves the control frame.
            if (d_proj < k) {
                // To project    2bone IK onto the same plane, instead of
                // obtaining the IK solution in 3D
                Vector3 newGoalSuitableP = goal;
                // Only the difference from goal is used, which is (0,-goal.Y,0).
                newGoalSuitableP.Y = 0;

                // Calculate alpha, the angle by which to rotate the ik plane
                // so that IK plane would suit the new goal exactly 
                bool alphaCounterClockwise =
                    Vector3.Dot(Vector3.Cross(goal,
                                              newGoalSuitableP - goal),
                                new Vector3(0, 0, 1)) > 0;
                // The cross product's Z reduces to -goal.X*goal.Y, so Alpha is positive when
                // goal.X and goal.Y have opposite signs. Example: k=5, d_proj=3 gives
                // Alpha=±asin(0.6)≈±0.644 rad and a=4.
                Alpha = (alphaCounterClockwise ? 1 : -1) * (float)Math.Asin(d_proj / k);
                // Projection of the distance between goal and the new goal on the previous IK plane
                a = (float)Math.Sqrt(k * k - d_proj * d_proj);

                // Calculate the new IK plane (rotated)
                Vector3 ikPlaneZDirRotated = Vector3.TransformNormal(newGoalPtToProject,
                                                                     Matrix.RotationAxis(
                                                                        endEffectFrame.ikInfo.vZDirWS, Alpha));

                // Made unit length so that a scales it to length a. Since cos(Alpha)=a/k, the
                // point built next lies sqrt(k²+a²-2a²)=d_proj from newGoalPt (3 in the example),
                // matching the old goal's offset.
                ikPlaneZDirRotated.Normalize();

                // Update the interim point, so that we actually perform IK
                // for the pt in the lower leg which would actually coincide with the goal point
                // while on the projected IK Plane (it would instead coincide with NewGoalPtProjecedOnIKPlane if the Ik Plane remained the same by no rotating (by alpha))
                Vector3 newGoalPtProjecedOnRotatedIKPlane =
                    newGoalPtProjecedOnIKPlane + a * ikPlaneZDirRotated;

                // Update the IK plane
                // ---------- Rotate IK Plane about Y axis (for IK to be on one plane) ------------
                // ------------- Rotate IK Plane about X Axis (for IK to be suitable to new Goal Pt)
                Vector3 ikPlaneProperYDirVector = newGoalPtProjecedOnRotatedIKPlane - endEffectFrame.ikInfo.pinPt;
                // Direction from pinPt to the swung target; it becomes the new plane's first basis
                // row.
                Vector3 ikPlaneNewXDirWS;
                Matrix ikPlaneMatrix;

                // If the vector from pinPt to newGoalPtProjecedOnRotatedIKPlane is non-zero
                if (ikPlaneProperYDirVector != Vector3.Empty) {
                    // Perpendicular to both the old axis and the target direction, and zero when
                    // those two are parallel.
                    ikPlaneNewXDirWS = Vector3.Cross(endEffectFrame.ikInfo.vZDirWS, ikPlaneProperYDirVector);

                    // If this X vector is  not zero
                    if (ikPlaneNewXDirWS != Vector3.Empty) {
                        // Just a simple construction of a Cartesian Coordinate Axis with 3 vectors,
                        // existing at the pinPt , just with a change of directions for green and blue vectors

                        ikPlaneProperYDirVector.Normalize();
                        ikPlaneNewXDirWS.Normalize();
                        // Completes an orthonormal basis. With translation pinPt, the inverse of
                        // this matrix maps the swung target onto local +X at its distance from
                        // pinPt.
                        Vector3 ikPlaneNewZDirWS = Vector3.Cross(ikPlaneProperYDirVector, ikPlaneNewXDirWS);
                        ikPlaneNewZDirWS.Normalize();

                        // Sets the origin at pinPt. The rotation rows are overwritten below; in
                        // Direct3D's row-vector layout the rows are the local X, Y and Z axes in
                        // world space.
                        ikPlaneMatrix = Matrix.Translation(endEffectFrame.ikInfo.pinPt);

                        // Local X row: toward the swung target.
                        ikPlaneMatrix.M11 = ikPlaneProperYDirVector.X;
                        ikPlaneMatrix.M12 = ikPlaneProperYDirVector.Y;
                        ikPlaneMatrix.M13 = ikPlaneProperYDirVector.Z;

                        // Local Y row: the old axis crossed with the target direction.
                        ikPlaneMatrix.M21 = ikPlaneNewXDirWS.X;
                        ikPlaneMatrix.M22 = ikPlaneNewXDirWS.Y;
                        ikPlaneMatrix.M23 = ikPlaneNewXDirWS.Z;

                        // Local Z row.
                        ikPlaneMatrix.M31 = ikPlaneNewZDirWS.X;
                        ikPlaneMatrix.M32 = ikPlaneNewZDirWS.Y;
                        ikPlaneMatrix.M33 = ikPlaneNewZDirWS.Z;
                    } else { // If the vector from pinPt to newGoalPtProjecedOnRotatedIKPlane is parallel to the IK plane's Z axis
                        // Start from the old plane and turn it so its first row points at the
                        // target, rotating about the axis perpendicular to both by the angle
                        // between them.
                        ikPlaneMatrix = endEffectFrame.ikInfo.ikPlaneMatrix.matrix;
                        Vector3 ikPlaneXDir = new Vector3(endEffectFrame.ikInfo.ikPlaneMatrix.matrix.M11,
                                                          endEffectFrame.ikInfo.ikPlaneMatrix.matrix.M12,
                                                          endEffectFrame.ikInfo.ikPlaneMatrix.matrix.M13);
                        Vector3 axisToRotateIKPlane = Vector3.Cross(ikPlaneXDir,
                                                                    ikPlaneProperYDirVector);

                        // A zero cross means the first row is already parallel to the target
                        // direction, so the old plane is kept.
                        if (axisToRotateIKPlane != Vector3.Empty) {
                            float angle2 = My3DUtil.GetAngleBetweenTwoVectors(ikPlaneXDir, ikPlaneProperYDirVector,
                                                                      axisToRotateIKPlane);

                            ikPlaneMatrix = My3DUtil.GetRotatedMatrix(ikPlaneMatrix, axisToRotateIKPlane, false, angle2);
                        }
                    }
                } else {
                    // The target coincides with pinPt, leaving no direction to aim at, so the old
                    // plane is reused.
                    ikPlaneMatrix = endEffectFrame.ikInfo.ikPlaneMatrix.matrix;
                }

                // Calculate (parent?) control space local Y direction vector (cur_y) and compute the angle between the cur_y and IK plane's y vector
                // Rotate the IK plane about IK Plane's z axis such that (parent?) control local Y vector and new IK plane's y vector would coincide
                Vector3 cur_y = Vector3.TransformNormal(new Vector3(0, 1, 0),
                                                        ikPlaneMatrix *
                                                        Matrix.Invert(
                                                        endEffectFrame.ikInfo.ikPlaneMatrix.matrix));

                // Twist about local Z from the old plane's Y axis to the new plane's Y axis, both
                // read in the old plane's frame.
                float alpha2 = My3DUtil.GetAngleBetweenTwoVectors(new Vector3(0, 1, 0), cur_y,
                                                              new Vector3(0, 0, 1));

                // Maps old-plane local coordinates to new-plane local coordinates: twist by
                // alpha2, old plane to world, then world into the new plane. M44 is set back to 1
                // so TransformCoordinate does not rescale the points.
                Matrix tempMatrix = Matrix.RotationZ(alpha2) * endEffectFrame.ikInfo.ikPlaneMatrix.matrix *
                                    Matrix.Invert(ikPlaneMatrix);
                tempMatrix.M44 = 1;

                // Get interim point
                Vector3 interimPt = Vector3.TransformCoordinate(endEffectFrame.ikInfo.oldInterPt,
                                                                tempMatrix);
                // Get end effector point
                Vector3 endEffectRigFramePt = Vector3.TransformCoordinate(goal,
                                                                          tempMatrix);

                // The triangle is solved in the local XZ plane, so the knee (interimPt) and foot
                // points drop their out-of-plane Y here and get it back after the solve.
                Vector3 interimPtLowY = interimPt;
                interimPtLowY.Y = 0;
                Vector3 endEffectRigFramePtLowY = endEffectRigFramePt;
                endEffectRigFramePtLowY.Y = 0;

                // Given: three sides of a triangle (solve for two bone IK)
                Vector3 goalProjOnNewIKPlane =
                    Vector3.TransformCoordinate(newGoalPtProjecedOnRotatedIKPlane, Matrix.Invert(ikPlaneMatrix));
                // Triangle side from the plane origin to the target.
                float fGoalLengthProjOnIKPane = goalProjOnNewIKPlane.Length();
                // Upper bone length, from origin to knee.
                float fInterimPtLowYLen = interimPtLowY.Length();
                // Lower bone length, from knee to foot.
                float fInterimPtEndEffectPtLen = (endEffectRigFramePtLowY - interimPtLowY).Length();

                // Sign of the Y part of foot × knee tells which side of the origin-to-foot line
                // the knee currently bends to.
                bool upperLegBendingCounterClockwise
                    = Math.Sign(Vector3.Dot(new Vector3(0, 1, 0),
                                            Vector3.Cross(endEffectRigFramePtLowY, interimPtLowY))) > 0;

                // Law of cosines for the angle at the origin between target and upper bone.
                // Example: upper 3, lower 4, target 5 gives (25+9-16)/30=0.6, about 53.1 degrees.
                float middle = (fGoalLengthProjOnIKPane * fGoalLengthProjOnIKPane +
                                fInterimPtLowYLen * fInterimPtLowYLen -
                                fInterimPtEndEffectPtLen * fInterimPtEndEffectPtLen) /
                                (2 * fGoalLengthProjOnIKPane * fInterimPtLowYLen);

                // A zero target distance or zero upper length would divide by zero above. Then no
                // solve runs, and outside limit-only mode the fallback at the end moves only the
                // control frame.
                if (fGoalLengthProjOnIKPane * fInterimPtLowYLen != 0) {
                    // Set when the target was out of reach and scaled to the reach limit; later it
                    // also places the control frame at the true goal.
                    bool withinBoundary = false;
                    if (Math.Abs(middle) > 1) { // IK is beyond the bound
                        // IK must STOP at its limit.
                        middle = Math.Min(1, Math.Abs(middle)) * Math.Sign(middle);
                        // Determine stretching direction
                        float fIKRangeIfFlond;
                        // When the goal is too close, the folded length (difference of the bones) is
                        // used; when it is too far, the stretched length (upper plus lower) is
                        // used. Example: upper 3 and lower 4 scale a goal at 8 down to 7, and a
                        // goal at 0.5 out to 1.
                        if (fGoalLengthProjOnIKPane < fInterimPtLowYLen + fInterimPtEndEffectPtLen)
                            fIKRangeIfFlond = Math.Abs(fInterimPtEndEffectPtLen - fInterimPtLowYLen);
                        else
                            fIKRangeIfFlond = fInterimPtLowYLen + fInterimPtEndEffectPtLen;
                        // Scales the target along its own direction to the reachable length, so
                        // the leg ends fully stretched or folded toward it.
                        goalProjOnNewIKPlane *= fIKRangeIfFlond / fGoalLengthProjOnIKPane;
                        withinBoundary = true;

                        // Nothing has been written to the frames yet, so in limit-only mode an
                        // unreachable goal leaves the pose as it was.
                        if (performWithinBoundryOnly) return;
                    }

                    // New goal in the old plane's frame. A negative local X flips the bend side
                    // chosen from the current pose.
                    Vector3 goalPtAdjusted = Vector3.TransformCoordinate(newGoalPt, Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix));
                    if (goalPtAdjusted.X < 0)
                        upperLegBendingCounterClockwise = !upperLegBendingCounterClockwise;

                    // When the plane was rebuilt, the target lies on local +X, so the upper bone
                    // is placed acos(middle) to one side of it, with the angle measured from +Z
                    // toward +X. Example: middle 0.6, counterclockwise, upper 3 gives π/2+0.927,
                    // so vUpLeg=(1.8,0,-2.4), which is 4 from a target at (5,0,0).
                    float absoluteAngle = (float)(Math.PI / 2) + (upperLegBendingCounterClockwise ? 1 : -1) * (float)Math.Acos(middle);
                    Vector3 vUpLeg = new Vector3(fInterimPtLowYLen * (float)Math.Sin(absoluteAngle),
                                               0, fInterimPtLowYLen * (float)Math.Cos(absoluteAngle));
                    // Turn about local Y that takes the current upper bone onto the solved one.
                    float angleUpLeg = My3DUtil.GetAngleBetweenTwoVectors(interimPtLowY, vUpLeg,
                                                                      new Vector3(0, 1, 0));
                    // Current and solved lower bone, knee to foot; the angle between them is the
                    // lower bone's turn.
                    Vector3 vUndoLeg = endEffectRigFramePtLowY - interimPtLowY;
                    Vector3 vDoLeg = goalProjOnNewIKPlane - vUpLeg;
                    float angleDownLeg = My3DUtil.GetAngleBetweenTwoVectors(vUndoLeg, vDoLeg,
                                                                        new Vector3(0, 1, 0));

                    goalProjOnNewIKPlane.Y = endEffectRigFramePt.Y; // Elevated back to world space equivalent
                    vUpLeg.Y = interimPt.Y; // Elevated back to world space
                    // World to new-plane transform including the alpha2 twist (inverse old plane,
                    // then tempMatrix). Applying it expresses the stored combined matrices in the
                    // solving frame.
                    Matrix InvWorldRigPlaneMatrix = Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix) * tempMatrix;
                    InvWorldRigPlaneMatrix.M44 = 1;

                    // Pose starting points are the stored combined matrices carried into the
                    // solving frame; the fixed frame keeps its stored matrix.
                    Matrix masterRigFramePoseMatrix = endEffectFrame.ikInfo.masterRigFrameCombineMat *
                                                        InvWorldRigPlaneMatrix;
                    Matrix slaveRigFramePoseMatrix = endEffectFrame.ikInfo.slaveRigFrameCombineMat *
                                                        InvWorldRigPlaneMatrix;
                    Matrix fixedRigFramePoseMatrix = endEffectFrame.ikInfo.fixedRigFrameCombineMat;
                    Matrix controlRigFramePoseMatrix = endEffectFrame.ikInfo.controlRigFrameCombineMat *
                                                        InvWorldRigPlaneMatrix;

                    if (useOffsetCenterRigging) {
                        // Standard: foot effect rig - reverse control - foot IK
                        Matrix CheatDownRigMatrix = Matrix.RotationY(angleDownLeg) *
                                                    Matrix.Translation(goalProjOnNewIKPlane);
                        // Local placements: the lower bone turn at the solved foot, and the upper
                        // bone turn at the solved knee. Both are later mapped to world by
                        // ikPlaneMatrix.
                        Matrix CheatUpRigMatrix = Matrix.RotationY(angleUpLeg) *
                                                    Matrix.Translation(vUpLeg);
                        // IMPORTANT!!! Here we make difference
                        controlRigFramePoseMatrix.M41 = 0;
                        // Control and slave translations are cleared, so the products below keep
                        // only their rotation and take their position from the solved foot and
                        // knee.
                        controlRigFramePoseMatrix.M42 = 0;
                        controlRigFramePoseMatrix.M43 = 0;
                        slaveRigFramePoseMatrix.M41 = 0;
                        slaveRigFramePoseMatrix.M42 = 0;
                        slaveRigFramePoseMatrix.M43 = 0;

                        controlRigFramePoseMatrix *= CheatDownRigMatrix * ikPlaneMatrix;
                        // Master's stored pose relative to the control frame; multiplying it by
                        // the new control pose carries master rigidly with control.
                        Matrix l5ControlInC7Xform = endEffectFrame.ikInfo.masterRigFrameCombineMat *
                                                    Matrix.Invert(endEffectFrame.ikInfo.controlRigFrameCombineMat);
                        masterRigFramePoseMatrix = l5ControlInC7Xform * controlRigFramePoseMatrix;
                        // IMPORTANT! 
                        slaveRigFramePoseMatrix *= CheatUpRigMatrix * ikPlaneMatrix;

                        // M44 is kept at the stored combined matrices' value rather than whatever
                        // the products leave.
                        masterRigFramePoseMatrix.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
                        slaveRigFramePoseMatrix.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;

                        // Limit-only mode: translation rows of TransformMatrixPrev are saved
                        // before the updates and written back after them, so these frames take the
                        // new rotations but keep their previous local positions.
                        if (performWithinBoundryOnly) {
                            // Save current state of transforms
                            // Save and adjust matrices and prev matrices states
                            Vector3 SlaveRigFrameHeadPos = new Vector3(slaveRigFrame.TransformMatrixPrev.M41,
                                                                        slaveRigFrame.TransformMatrixPrev.M42,
                                                                        slaveRigFrame.TransformMatrixPrev.M43);
                            Vector3 MasterRigFrameHeadPos = new Vector3(masterRigFrame.TransformMatrixPrev.M41,
                                                                        masterRigFrame.TransformMatrixPrev.M42,
                                                                        masterRigFrame.TransformMatrixPrev.M43);
                            Vector3 FixedRigFrameHeadPos = new Vector3(fixedRigFrame.TransformMatrixPrev.M41,
                                                                        fixedRigFrame.TransformMatrixPrev.M42,
                                                                        fixedRigFrame.TransformMatrixPrev.M43);


                            // Master's solved pose in character space.
                            Matrix EffWolrdXform = masterRigFramePoseMatrix * Matrix.Invert(endEffectFrame.character.Matrix);

                            // Master's current matrix relative to the root's children matrix.
                            Matrix PWorldXform = masterRigFrame.CombinedTransformationMatrix *
                                                Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

                            // Root transform combines master's current placement (inverted) with
                            // its solved placement before the chain is refreshed.
                            endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(PWorldXform) * EffWolrdXform;

                            // Updates run in chain order master, slave, fixed, each call naming
                            // the frame that follows; fixed gets its stored matrix through the
                            // single-frame update.
                            endEffectFrame.character.UpdateFrameMatrices(masterRigFrame);
                            endEffectFrame.character.UpdateFrameMatrices(masterRigFrame,
                                                                            masterRigFramePoseMatrix,
                                                                            slaveRigFrame);
                            endEffectFrame.character.UpdateFrameMatrices(slaveRigFrame,
                                                                            slaveRigFramePoseMatrix,
                                                                            fixedRigFrame);

                            endEffectFrame.character.Update1SingleFrameMatrix(fixedRigFrame, fixedRigFramePoseMatrix);

                            // Writes the saved translations back after the updates.
                            Matrix TempMat = slaveRigFrame.TransformMatrixPrev;
                            TempMat.M41 = SlaveRigFrameHeadPos.X;
                            TempMat.M42 = SlaveRigFrameHeadPos.Y;
                            TempMat.M43 = SlaveRigFrameHeadPos.Z;
                            slaveRigFrame.TransformMatrixPrev = TempMat;

                            TempMat = masterRigFrame.TransformMatrixPrev;
                            TempMat.M41 = MasterRigFrameHeadPos.X;
                            TempMat.M42 = MasterRigFrameHeadPos.Y;
                            TempMat.M43 = MasterRigFrameHeadPos.Z;
                            masterRigFrame.TransformMatrixPrev = TempMat;

                            TempMat = fixedRigFrame.TransformMatrixPrev;
                            TempMat.M41 = FixedRigFrameHeadPos.X;
                            TempMat.M42 = FixedRigFrameHeadPos.Y;
                            TempMat.M43 = FixedRigFrameHeadPos.Z;
                            fixedRigFrame.TransformMatrixPrev = TempMat;
                        } else {
                            // Same root correction and chain updates as the limit-only path,
                            // without restoring translations.
                            Matrix EffWolrdXform = masterRigFramePoseMatrix * Matrix.Invert(endEffectFrame.character.Matrix);

                            Matrix PWorldXform = masterRigFrame.CombinedTransformationMatrix *
                                                Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

                            endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(PWorldXform) * EffWolrdXform;

                            endEffectFrame.character.UpdateFrameMatrices(masterRigFrame);
                            endEffectFrame.character.UpdateFrameMatrices(masterRigFrame,
                                                                            masterRigFramePoseMatrix,
                                                                            slaveRigFrame);
                            endEffectFrame.character.UpdateFrameMatrices(slaveRigFrame,
                                                                            slaveRigFramePoseMatrix,
                                                                            fixedRigFrame);

                            endEffectFrame.character.Update1SingleFrameMatrix(fixedRigFrame, fixedRigFramePoseMatrix);
                        }

                        // Only after a clamp: the control frame keeps its solved rotation but
                        // moves to the true new goal while the leg stays at its reach limit. The
                        // root correction and updates are then redone from the control frame.
                        if (withinBoundary) { // Add IK goal node in the meantime
                            controlRigFramePoseMatrix.M41 = newGoalPt.X;
                            controlRigFramePoseMatrix.M42 = newGoalPt.Y;
                            controlRigFramePoseMatrix.M43 = newGoalPt.Z;

                            Matrix EffWolrdXform = controlRigFramePoseMatrix * Matrix.Invert(endEffectFrame.character.Matrix);
                            Matrix PWorldXform = controlRigFrame.CombinedTransformationMatrix *
                                                Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

                            endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(PWorldXform) * EffWolrdXform;

                            endEffectFrame.character.UpdateFrameMatrices(controlRigFrame);
                            endEffectFrame.character.UpdateFrameMatrices(masterRigFrame,
                                                                         masterRigFrame.CombinedTransformationMatrix,
                                                                         slaveRigFrame);
                        }
                    } else {
                        // Plain layout: CheatDownRigMatrix carries the upper bone turn with no
                        // translation, so slave stays at the plane origin (pinPt).
                        // CheatUpRigMatrix carries the lower bone turn placed at the solved knee,
                        // for master.
                        Matrix CheatDownRigMatrix = Matrix.RotationY(angleUpLeg);
                        Matrix CheatUpRigMatrix = Matrix.RotationY(angleDownLeg) * Matrix.Translation(vUpLeg);

                        // Translations are cleared so position comes only from the placement
                        // matrices.
                        masterRigFramePoseMatrix.M41 = 0;
                        masterRigFramePoseMatrix.M42 = 0;
                        masterRigFramePoseMatrix.M43 = 0;
                        slaveRigFramePoseMatrix.M41 = 0;
                        slaveRigFramePoseMatrix.M42 = 0;
                        slaveRigFramePoseMatrix.M43 = 0;

                        // Carries both poses from the solving frame back to world.
                        masterRigFramePoseMatrix *= CheatUpRigMatrix * ikPlaneMatrix;
                        slaveRigFramePoseMatrix *= CheatDownRigMatrix * ikPlaneMatrix;

                        masterRigFramePoseMatrix.M44 = endEffectFrame.ikInfo.masterRigFrameCombineMat.M44;
                        slaveRigFramePoseMatrix.M44 = endEffectFrame.ikInfo.slaveRigFrameCombineMat.M44;

                        // Same save and restore of translation rows as above, for slave and master
                        // only.
                        if (performWithinBoundryOnly) {
                            // Save current state of transforms
                            // Save and adjust matrices and prev matrices states
                            Vector3 SlaveHeadPos = new Vector3(slaveRigFrame.TransformMatrixPrev.M41,
                                                                        slaveRigFrame.TransformMatrixPrev.M42,
                                                                        slaveRigFrame.TransformMatrixPrev.M43);
                            Vector3 MasterHeadPos = new Vector3(masterRigFrame.TransformMatrixPrev.M41,
                                                                        masterRigFrame.TransformMatrixPrev.M42,
                                                                        masterRigFrame.TransformMatrixPrev.M43);

                            // Slave is updated first, naming master as the next frame; master is
                            // then updated through the downward update.
                            endEffectFrame.character.UpdateFrameMatrices(slaveRigFrame,
                                                                            slaveRigFramePoseMatrix,
                                                                            masterRigFrame);
                            endEffectFrame.character.UpdateFrameMatricesDownward(masterRigFrame, masterRigFramePoseMatrix);

                            Matrix TempMat = slaveRigFrame.TransformMatrixPrev;
                            TempMat.M41 = SlaveHeadPos.X;
                            TempMat.M42 = SlaveHeadPos.Y;
                            TempMat.M43 = SlaveHeadPos.Z;
                            slaveRigFrame.TransformMatrixPrev = TempMat;

                            TempMat = masterRigFrame.TransformMatrixPrev;
                            TempMat.M41 = MasterHeadPos.X;
                            TempMat.M42 = MasterHeadPos.Y;
                            TempMat.M43 = MasterHeadPos.Z;
                            masterRigFrame.TransformMatrixPrev = TempMat;
                        } else {
                            endEffectFrame.character.UpdateFrameMatrices(slaveRigFrame,
                                                                            slaveRigFramePoseMatrix,
                                                                            masterRigFrame);
                            endEffectFrame.character.UpdateFrameMatricesDownward(masterRigFrame, masterRigFramePoseMatrix);
                        }

                        // After a clamp, the control frame keeps its current rotation and is moved
                        // to the true new goal.
                        if (withinBoundary) {
                            controlRigFramePoseMatrix = controlRigFrame.CombinedTransformationMatrix;
                            controlRigFramePoseMatrix.M41 = newGoalPt.X;
                            controlRigFramePoseMatrix.M42 = newGoalPt.Y;
                            controlRigFramePoseMatrix.M43 = newGoalPt.Z;

                            endEffectFrame.character.UpdateFrameMatricesDownward(controlRigFrame,
                                                                                    controlRigFramePoseMatrix);
                        }
                    }

                    // Flag that IK succeeded
                    newGoalSuitIKInBothCases = true;
                }
            }

            // Fallback when no solve ran (goal too close to the axis, or a zero length) outside
            // limit-only mode: the control frame moves to the new goal with its current rotation,
            // and the leg bones get no new angles.
            if ((!performWithinBoundryOnly) && (!newGoalSuitIKInBothCases)) {
                if (useOffsetCenterRigging) {
                    // Offset layout: same root correction and update sequence as after a clamp,
                    // with master refreshed from its current matrix.
                    Matrix ControlRigFramePoseMatrix = controlRigFrame.CombinedTransformationMatrix;
                    ControlRigFramePoseMatrix.M41 = newGoalPt.X;
                    ControlRigFramePoseMatrix.M42 = newGoalPt.Y;
                    ControlRigFramePoseMatrix.M43 = newGoalPt.Z;

                    Matrix EffWolrdXform = ControlRigFramePoseMatrix * Matrix.Invert(endEffectFrame.character.Matrix);

                    Matrix PWorldXform = controlRigFrame.CombinedTransformationMatrix *
                                        Matrix.Invert(endEffectFrame.character.frameRoot.combinedMatToChildren);

                    endEffectFrame.character.frameRoot.TransformMatrixPrev = Matrix.Invert(PWorldXform) * EffWolrdXform;

                    endEffectFrame.character.UpdateFrameMatrices(controlRigFrame);
                    endEffectFrame.character.UpdateFrameMatrices(masterRigFrame,
                                                                    masterRigFrame.CombinedTransformationMatrix,
                                                                    slaveRigFrame);
                } else {
                    // Plain layout: only a downward update from the control frame.
                    Matrix ControlRigFramePoseMatrix = controlRigFrame.CombinedTransformationMatrix;
                    ControlRigFramePoseMatrix.M41 = newGoalPt.X;
                    ControlRigFramePoseMatrix.M42 = newGoalPt.Y;
                    ControlRigFramePoseMatrix.M43 = newGoalPt.Z;
                    endEffectFrame.character.UpdateFrameMatricesDownward(controlRigFrame, ControlRigFramePoseMatrix);
                }
            }
        }

        /// <summary>
        /// Wraps the goal in a ReferenceVector3, passes null as the second argument and returns
        /// SetIKFramesPoses_New's result.
        /// </summary>
        public static bool SetIKFramesPoses(FrameDerived endEffectFrame, Vector3 newGoalPt,
                                bool performWithinBoundryOnly) {
            return SetIKFramesPoses_New(endEffectFrame, null, new ReferenceVector3(newGoalPt), performWithinBoundryOnly);
        }

        #endregion
    }
}
