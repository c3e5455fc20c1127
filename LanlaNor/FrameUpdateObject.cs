/*
 * Moves one animated bone frame from its current pose toward the pose of a keyframe step over
 * time. The public Update stores the frame and its settings, SetActionSettings rebuilds the
 * per-step motion values only when the step changes or the character is not in playing mode, and
 * the private Update then advances the frame by the elapsed time. Setup picks one of three motion
 * modes through rotateStyle (0 rotate, 1 swing, 2 free swing). Each mode has a Set…Settings method
 * that derives speeds and a per-tick method that applies them, with spin about the local X axis
 * layered on top through SetSpinControlSetting. All state lives on the shared FrameDerived object,
 * so setup must run before the per-tick methods read it.
 */
using System;

namespace LanlaNor
{
    public partial class FrameUpdateObject
    {
        /// <summary>
        /// Assigned by the public Update on every call; every private method reads and writes
        /// through it, so none of them may run before that assignment.
        /// </summary>
        private FrameDerived frame;

        public FrameUpdateObject()
        {
        }

        /// <summary>
        /// The order matters: frame must be stored before SetActionSettings dereferences it, and
        /// actionSetting must be set on the frame before setup reads it back through
        /// frame.actionSetting.
        /// </summary>
        public void Update(FrameDerived frame, BoneActionSettings setting, FrameActionStep step, float elapsedTeme)
        {
            this.frame = frame;
            this.frame.actionSetting = setting;
            this.SetActionSettings(step);
            this.Update(elapsedTeme);
        }

        private void SetActionSettings(FrameActionStep step)
        {
            // The non-short-circuit | evaluates both sides; setup reruns when the step object
            // differs from the cached one or whenever the character is not in playing mode,
            // otherwise the method returns and the previous step's speeds stay in force.
            if (((object)step != (object)this.frame.currentStep | !this.frame.character.isInAnimationPlayingMode))
            {
                this.SetFrameParentBoundaryAxis(this.frame);
                // Cleared so that only the swing setup, which rebuilds it, leaves a pivot matrix;
                // the other modes never read it.
                this.frame.swingPivotMat = null;
                this.frame.currentStep = step;
                // All speeds are zeroed first, so motion from the previous step does not carry
                // over into modes whose setup leaves a speed unset, and no motion at all happens
                // for a style the switch does not list.
                this.frame.spinSpeed = 0.0f;
                this.frame.swingSpeed = 0.0f;
                this.frame.vScaleRate = Microsoft.DirectX.Vector3.Empty;
                this.frame.rotateSpeed = 0.0f;
                BoneActionSettings actionSetting = this.frame.actionSetting;
                this.frame.vScaleSaved = this.frame.vScale;
                // Linear rate toward the target scale. For example, a saved scale of (1,1,1), a
                // target of (2,1,1) and a lastingTime of 0.5 give a rate of (2,0,0), so Update
                // yields 1.5 on X at elapsed 0.25.
                this.frame.vScaleRate = (actionSetting.vScale - this.frame.vScaleSaved)  * (1.0f / actionSetting.lastingTime);
                // The start pivot is the translation row (M41..M43) of the current transform; the
                // speed below moves it to the translation row of the target matrix over
                // lastingTime.
                this.frame.pivotPosSaved = new Microsoft.DirectX.Vector3(this.frame.TransformMatrixPrev.M41, this.frame.TransformMatrixPrev.M42, this.frame.TransformMatrixPrev.M43);
                this.frame.pivotMovingSpeed = (new Microsoft.DirectX.Vector3(actionSetting.matrix.M41, actionSetting.matrix.M42, actionSetting.matrix.M43) - this.frame.pivotPosSaved)  * (1.0f / actionSetting.lastingTime);
                switch (actionSetting.style)
                {
                    case BoneActionSettings.BoneActionStyle.Rotate:
                        // Plain rotation passes a spin speed of 0, which makes
                        // SetSpinControlSetting derive the spin needed to match the target's twist
                        // instead of using a fixed rate.
                        this.SetRotateActionSettings(actionSetting.matrix, true, 0.0f, actionSetting.lastingTime);
                        break;
                    case BoneActionSettings.BoneActionStyle.RotateSpin:
                        this.SetRotateActionSettings(actionSetting.matrix, actionSetting.isSpinToSuitNextKey, actionSetting.spinSpeed, actionSetting.lastingTime);
                        break;
                    case BoneActionSettings.BoneActionStyle.Swing:
                        // When a next-step swing vector exists, the target matrix is pre-rotated
                        // by the angle from that vector to vSwing about their cross product before
                        // swing setup uses it.
                        if (this.frame.actionSetting.vSwingNextStep != null)
                        {
                            Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwingNextStep.v, this.frame.actionSetting.vSwing);
                            float angle = My3DUtil.GetAngleBetweenTwoVectors(
this.frame.actionSetting.vSwingNextStep.v, this.frame.actionSetting.vSwing, vector3);
                            Microsoft.DirectX.Matrix matrix = Microsoft.DirectX.Matrix.RotationAxis(vector3, angle);
                            actionSetting.matrix = (actionSetting.matrix * matrix);
                        }
                        this.SetSwingControlSettings(actionSetting.isSwingToSuitNextKey, actionSetting.isSpinToSuitNextKey, actionSetting.matrix, actionSetting.swingSpeed, actionSetting.spinSpeed, actionSetting.lastingTime);
                        break;
                    case BoneActionSettings.BoneActionStyle.FreeSwing:
                        if (this.frame.actionSetting.vSwingNextStep != null)
                        {
                            Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwingNextStep.v, this.frame.actionSetting.vSwing);
                            float num = My3DUtil.GetAngleBetweenTwoVectors(
this.frame.actionSetting.vSwingNextStep.v, this.frame.actionSetting.vSwing, vector3);
                            Microsoft.DirectX.Matrix matrix;
                            matrix = Microsoft.DirectX.Matrix.RotationAxis(vector3, num);
                            actionSetting.matrix = (actionSetting.matrix * matrix);
                        }
                        // Same pre-rotation as the swing case, followed by free-swing setup, which
                        // works directly on the current transform instead of a pivot matrix.
                        this.SetFreeSwingControlSettings(actionSetting.isSwingToSuitNextKey, actionSetting.isSpinToSuitNextKey, actionSetting.matrix, actionSetting.swingSpeed, actionSetting.spinSpeed, actionSetting.lastingTime);
                        break;
                }
            }
            else
                return;
            // Style setup may have marked the action finished (for example, a rotation already at
            // its target); any scale or pivot motion above 1e-6 reopens it so those values still
            // interpolate.
            if (this.frame.vScaleRate.Length() > 1E-06f)
                this.frame.isActionFinished = false;
            if (this.frame.pivotMovingSpeed.Length() > 1E-06)
                this.frame.isActionFinished = false;
        }

        private void Update(float elapsedTime)
        {
            // A finished action is skipped entirely, so scale and pivot also stop updating once
            // the style setup reports nothing left to do.
            if ((!this.frame.isActionFinished))
            {
                if (this.frame.rotateStyle == 0)
                {
                    this.RotateFrame(elapsedTime);
                    // After rotating, the frame's check axis is carried into parent space and
                    // measured against the parent's check axis to keep currentAngle in step with
                    // the new transform.
                    Microsoft.DirectX.Vector3 vector3 = this.frame.vCheckAxis;
                    vector3.TransformNormal(this.frame.TransformMatrixPrev);
                    this.frame.currentAngle = My3DUtil.GetAngleBetweenTwoVectors(
vector3, this.frame.vParentCheckAxis, Microsoft.DirectX.Vector3.Cross(vector3, this.frame.vParentCheckAxis), true);
                }
                else if (this.frame.rotateStyle == 1)
                    this.SwingFrame(elapsedTime);
                else if (this.frame.rotateStyle == 2)
                    this.FreeSwingFrame(elapsedTime);
                // Scale and pivot are computed from the values saved at step start plus rate ×
                // elapsedTime, so these lines read elapsedTime as time since the step began rather
                // than a per-tick delta.
                this.frame.vScale = (this.frame.vScaleSaved + this.frame.vScaleRate *elapsedTime);
                Microsoft.DirectX.Vector3 vector3_1 = this.frame.pivotPosSaved + this.frame.pivotMovingSpeed * elapsedTime;
                // The interpolated pivot is written into the translation row of transformPrev.
                this.frame.transformPrev.M41 = vector3_1.X;
                this.frame.transformPrev.M42 = vector3_1.Y;
                this.frame.transformPrev.M43 = vector3_1.Z;
            }
        }

        /// <summary>
        /// Builds a basis with Y along the rotation axis, Z from the rotation axis and the parent
        /// check axis, and X = Y × Z, then returns the position angle of vInParent from its Z and X
        /// components.
        /// </summary>
        private void GetCheckingMatrixAndPositionAngle_outdated(Microsoft.DirectX.Vector3 vInParent, out Microsoft.DirectX.Vector3 vX, out Microsoft.DirectX.Vector3 vY, out Microsoft.DirectX.Vector3 vZ, out float positionAngle)
        {
            vY = this.frame.vRotateAxis;
            vY.Normalize();
            vZ = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(this.frame.vRotateAxis, this.frame.vParentCheckAxis);
            vX = Microsoft.DirectX.Vector3.Cross(vY, vZ);
            positionAngle = My3DUtil.GetPositionAngleByTwoAxisValues(Microsoft.DirectX.Vector3.Dot(vInParent, vZ), Microsoft.DirectX.Vector3.Dot(vInParent, vX), true);
        }

        /// <summary>
        /// Depends on frame.vX and frame.vZ, which SetRotationControlAxisesAndRotationSpeed sets;
        /// calling it before that setup measures against stale axes.
        /// </summary>
        private float GetPositionAngle(Microsoft.DirectX.Vector3 vCheckAxisInParent)
        {
            return My3DUtil.GetPositionAngleByTwoAxisValues(Microsoft.DirectX.Vector3.Dot(vCheckAxisInParent, this.frame.vZ), Microsoft.DirectX.Vector3.Dot(vCheckAxisInParent, this.frame.vX), true);
        }

        /// <summary>
        /// Rotation is applied to TransformMatrixPrev itself, so each call builds on the result of
        /// the previous one.
        /// </summary>
        private void RotateFrame(float elapsedTime)
        {
            if ((double)this.frame.rotateSpeed != 0.0)
            {
                float angle = this.frame.rotateSpeed*elapsedTime;
                if ((double)this.frame.rotateSpeed != 0.0)
                    this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, this.frame.vRotateAxis, false, angle);
            }
            // Spin about the local X axis is applied after the main rotation, so it acts on the
            // already rotated matrix.
            if ((double)this.frame.spinSpeed != 0.0)
                this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), true, elapsedTime*this.frame.spinSpeed);
        }

        /// <summary>
        /// Targets the direction of the target matrix's X axis. The action counts as finished only
        /// when the rotation setup returns 0 and the derived spin is 0. The rotation setup returns
        /// 0 only on its early exit, when the check axis already points along the target.
        /// </summary>
        private void SetRotateActionSettings(Microsoft.DirectX.Matrix targetMat, bool isSpinToSuitNextKey, float spinSpeed, float lastingTime)
        {
            Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), targetMat);
            Microsoft.DirectX.Vector3 empty = Microsoft.DirectX.Vector3.Empty;
            float num = this.SetRotationControlAxisesAndRotationSpeed(vector3, empty, lastingTime);
            this.SetSpinControlSetting(targetMat, this.frame.TransformMatrixPrev, isSpinToSuitNextKey, spinSpeed, lastingTime);
            if (num == 0.0f & this.frame.spinSpeed == 0.0f)
                this.frame.isActionFinished = true;
            else
                this.frame.isActionFinished = false;
        }

        /// <summary>
        /// Sets up mode 0. It finds a rotation axis from the current check direction v and the
        /// target, then builds an in-plane basis: vY is the axis, vX = vY × target and vZ = vX ×
        /// vY. The target therefore projects onto vZ with no vX component, which is why
        /// targetPositonAngle is fixed at 0. The method returns 0 on the early exit and
        /// |lastingTime| otherwise.
        /// </summary>
        private float SetRotationControlAxisesAndRotationSpeed(Microsoft.DirectX.Vector3 targetVectorInParent, Microsoft.DirectX.Vector3 secondTargetVectorInParent, float lastingTime)
        {
            this.frame.rotateStyle = 0;
            float num1 = 0.0f;
            Microsoft.DirectX.Vector3 v = Microsoft.DirectX.Vector3.TransformNormal(this.frame.vCheckAxis, this.frame.TransformMatrixPrev);
            this.frame.isActionFinished = false;
            this.frame.vRotateAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(v, targetVectorInParent);
            Microsoft.DirectX.Vector3 vector3_1 = v;
            vector3_1.Normalize();
            Microsoft.DirectX.Vector3 vector3_2 = targetVectorInParent;
            vector3_2.Normalize();
            // v and the target are parallel or antiparallel within 1e-6, so the cross product
            // gives no usable axis.
            if (Math.Abs(1.0f - Math.Abs(Microsoft.DirectX.Vector3.Dot(vector3_1, vector3_2))) < 1E-06f)
            {
                // Already pointing at the target, so nothing needs to rotate.
                if ((double)Microsoft.DirectX.Vector3.Dot(v, targetVectorInParent) > 0.0)
                {
                    this.frame.isActionFinished = true;
                    return 0.0f;
                }
                // Opposite directions: the current Y or Z axis is used as the turning axis,
                // choosing whichever has the smaller absolute dot product with the matching axis
                // of the target matrix.
                Microsoft.DirectX.Vector3 vector3_3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), this.frame.TransformMatrixPrev);
                Microsoft.DirectX.Vector3 vector3_4 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 0.0f, 1f), this.frame.TransformMatrixPrev);
                Microsoft.DirectX.Vector3 vector3_5 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), this.frame.actionSetting.matrix);
                Microsoft.DirectX.Vector3 vector3_6 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 0.0f, 1f), this.frame.actionSetting.matrix);
                if ((double)Math.Abs(Microsoft.DirectX.Vector3.Dot(vector3_3, vector3_5)) < (double)Math.Abs(Microsoft.DirectX.Vector3.Dot(vector3_4, vector3_6)))
                    this.frame.vRotateAxis = vector3_3;
                else
                    this.frame.vRotateAxis = vector3_4;
            }
            this.frame.vY = this.frame.vRotateAxis;
            this.frame.vY.Normalize();
            this.frame.vX = Microsoft.DirectX.Vector3.Cross(this.frame.vY, vector3_2);
            this.frame.vZ = Microsoft.DirectX.Vector3.Cross(this.frame.vX, this.frame.vY);
            this.frame.targetPositonAngle = 0.0f;
            float positionAngle = this.GetPositionAngle(v);
            this.frame.prevPositionAngle = positionAngle;
            this.frame.startPositionAngle = this.frame.prevPositionAngle;
            float num2 = this.frame.targetPositonAngle - positionAngle;
            // After clamping, num3 is the forward turn from the current position to the target.
            // Subtracting 2π below gives the same end position reached by turning the other way.
            float num3 = My3DUtil.ClampAngle0To360(num2);
            // The limit vector in parent space is flipped when the setting asks for the opposite
            // boundary.
            Microsoft.DirectX.Vector3 vector3_7 = this.frame.vLimitVectorInParent;
            if (this.frame.actionSetting.oppositeParentBoundary)
                vector3_7 = -vector3_7;
            // The boundary rule applies only with a parent frame, a nonzero boundary angle and a
            // non-empty limit vector; otherwise the shorter direction is chosen.
            if (this.frame.parentFrame != null && this.frame.actionSetting.parentBoundaryAngle != 0 && vector3_7 != Microsoft.DirectX.Vector3.Empty)
            {
                float angleBetweenTwoVectors = My3DUtil.GetAngleBetweenTwoVectors(vector3_7, this.frame.vRotateAxis, Microsoft.DirectX.Vector3.Cross(vector3_7, this.frame.vRotateAxis));
                // Tests whether the limit vector lies within parentBoundaryAngle degrees of the
                // rotation plane, using |angle(limit, axis) − 90°|. For example, an angle of 80°
                // gives 10°, which is inside a 15° boundary.
                if (Math.Abs(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(angleBetweenTwoVectors - 1.5707964f)) < this.frame.actionSetting.parentBoundaryAngle)
                {
                    float positionAngle2 = this.GetPositionAngle(vector3_7);
                    float num4 = this.frame.targetPositonAngle - positionAngle2;
                    float num5 = My3DUtil.ClampAngle0To360(num4);
                    float num6 = positionAngle - positionAngle2;
                    float num7 = My3DUtil.ClampAngle0To360(num6);
                    // Shown in degrees for readability: with the boundary at 90°, the current
                    // position at 45° and the target at 0°, num3 = 315, num5 = 270 and num7 = 315.
                    // Because 270 − 315 < 0, num3 becomes −45, a backward turn that does not cross
                    // the boundary.
                    if (num5 - num7 < 0.0f)
                        num3 = num3 - 6.2831855f;
                }
                else
                {
                    // Picks the shorter way round. For example, a forward turn of 300° becomes
                    // −60° because |−60| < 300.
                    float num4 = num3 - 6.2831855f;
                    if ((double)Math.Abs(num4) < (double)num3)
                        num3 = num4;
                }
            }
            else
            {
                float num4 = num3 - 6.2831855f;
                if ((double)Math.Abs(num4) < (double)num3)
                    num3 = num4;
            }
            // A turn below 1e-6 is treated as done. Speed is zeroed and the action is marked
            // finished, but |lastingTime| is still returned.
            if (Math.Abs(num3) < 1E-06f)
            {
                this.frame.rotateSpeed = 0.0f;
                this.frame.isActionFinished = true;
                return Math.Abs(lastingTime);
            }
            // Constant angular speed, so the whole turn completes in lastingTime.
            this.frame.rotateSpeed = num3/lastingTime;
            num1 = Math.Abs(lastingTime);
            return num1;
        }

        private void SetSwingControlSettings(bool isSwingToSuitNextKey, bool isSpinToSuitNextKey, Microsoft.DirectX.Matrix targetMatrix, float swingSpeed, float spinSpeed, float lastingTime)
        {
            // Under a right-handed parent the swing direction is mirrored by negating the speed.
            if ((this.frame.parentFrame != null && this.frame.parentFrame.isRightHanded))
                swingSpeed = -swingSpeed;
            this.frame.rotateStyle = 1;
            this.frame.isActionFinished = false;
            // The current X axis is read from the first matrix row; its angle to vSwing is the
            // starting cone angle.
            Microsoft.DirectX.Vector3 v1 = new Microsoft.DirectX.Vector3(this.frame.TransformMatrixPrev.M11, this.frame.TransformMatrixPrev.M12, this.frame.TransformMatrixPrev.M13);
            Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.Cross(v1, this.frame.actionSetting.vSwing);
            // When X is aligned with vSwing the cross product degenerates, so the matrix's Y row
            // serves as the tilt axis.
            if (My3DUtil.TwoVectorsAlligned(v1, this.frame.actionSetting.vSwing))
                vector3 = new Microsoft.DirectX.Vector3(this.frame.TransformMatrixPrev.M21, this.frame.TransformMatrixPrev.M22, this.frame.TransformMatrixPrev.M23);
            this.frame.swingConeAngle = My3DUtil.GetAngleBetweenTwoVectors(v1, this.frame.actionSetting.vSwing, vector3);
            this.frame.vSwingSpinVectorInParent = vector3;
            // The pivot matrix is the current transform rotated by the cone angle about the tilt
            // axis. SwingFrame rebuilds each pose from this pivot by tilting it by the negative
            // cone angle.
            this.frame.swingPivotMat = new ReferenceMatrix(My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, vector3, false, this.frame.swingConeAngle));
            Microsoft.DirectX.Vector3 target = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), targetMatrix);
            vector3 = Microsoft.DirectX.Vector3.Cross(target, this.frame.actionSetting.vSwing);
            // Same degeneracy guard for the target, with a tolerance of 1e-5 on |dot| near 1,
            // falling back to the target's Y axis.
            if ((double)Math.Abs(Math.Abs(Microsoft.DirectX.Vector3.Dot(target, this.frame.actionSetting.vSwing)) - 1f) < 9.9999997473787516E-06)
                vector3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), targetMatrix);
            this.frame.swingConeAngleTarget = My3DUtil.GetAngleBetweenTwoVectors(target, this.frame.actionSetting.vSwing, vector3);
            // Linear cone change. For example, a cone angle going from 0.2 to 0.6 over a
            // lastingTime of 2 gives a rate of 0.2, so SwingFrame tilts by 0.4 at elapsed 1.
            this.frame.swingConeAngleChangeRate = (this.frame.swingConeAngleTarget - this.frame.swingConeAngle)/lastingTime;
            this.frame.currentConeAngle = this.frame.swingConeAngle;
            // Matching the next key: swingSpeed is first tried as a total swing angle, and the
            // resulting pose is compared with the target around vSwing to correct that angle.
            if (isSwingToSuitNextKey)
            {
                float angle = swingSpeed;
                Microsoft.DirectX.Vector3 vector3_1 = Microsoft.DirectX.Vector3.TransformNormal(this.frame.vSwingSpinVectorInParent, Microsoft.DirectX.Matrix.RotationAxis(this.frame.actionSetting.vSwing, angle));
                Microsoft.DirectX.Matrix matrix1 = My3DUtil.GetRotatedMatrix(this.frame.swingPivotMat.matrix, vector3_1, false, -this.frame.swingConeAngleTarget);
                Microsoft.DirectX.Vector3 sourceVector = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), targetMatrix);
                Microsoft.DirectX.Vector3 targetVector = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), matrix1);
                // Both X axes have their component along vSwing removed, so the measured angle is
                // the azimuth difference around vSwing.
                Microsoft.DirectX.Vector3 v2 = sourceVector - Microsoft.DirectX.Vector3.Dot(sourceVector, this.frame.actionSetting.vSwing)*this.frame.actionSetting.vSwing;
                Microsoft.DirectX.Vector3 v3 = targetVector - Microsoft.DirectX.Vector3.Dot(targetVector, this.frame.actionSetting.vSwing)*this.frame.actionSetting.vSwing;
                // If either projection is zero, no azimuth can be measured and the given speed is
                // used unchanged.
                if (v2 != Microsoft.DirectX.Vector3.Empty && v3 != Microsoft.DirectX.Vector3.Empty)
                {
                    float angleBetweenTwoVectors = My3DUtil.GetAngleBetweenTwoVectors(v2, v3, this.frame.actionSetting.vSwing);
                    angle = angle - angleBetweenTwoVectors;
                    // The corrected angle keeps the requested direction and is never nearly zero.
                    // For example, a speed of 1.0 with a measured 1.3 gives −0.3; the signs
                    // differ, so the angle becomes −0.3 + 2π ≈ 5.98.
                    if (Math.Sign(swingSpeed) != Math.Sign(angle) | Math.Abs(angle) < 0.01f)
                        angle = angle + Math.Sign(swingSpeed)*2f*3.1415927f;
                    this.frame.swingSpeed = angle/lastingTime;
                }
                else
                    this.frame.swingSpeed = swingSpeed;
                // Predicts the end pose at the computed swing speed after lastingTime; the spin
                // setup uses it as the target without spin.
                Microsoft.DirectX.Vector3 vector3_2 = Microsoft.DirectX.Vector3.TransformNormal(this.frame.vSwingSpinVectorInParent, Microsoft.DirectX.Matrix.RotationAxis(this.frame.actionSetting.vSwing, lastingTime*this.frame.swingSpeed));
                Microsoft.DirectX.Matrix matrix2 = My3DUtil.GetRotatedMatrix(this.frame.swingPivotMat.matrix, vector3_2, false, -this.frame.swingConeAngleTarget);
                this.SetSpinControlSetting(targetMatrix, matrix2, isSpinToSuitNextKey, spinSpeed, lastingTime);
            }
            else
            {
                // Without key matching, swing and spin run at the raw speeds (negated already if
                // the parent is right-handed).
                this.frame.swingSpeed = swingSpeed;
                this.frame.spinSpeed = spinSpeed;
            }
        }

        /// <summary>
        /// Each pose is rebuilt from swingPivotMat, not from the previous pose. The spin vector
        /// turns about vSwing by elapsed × swingSpeed and the cone angle is interpolated. When
        /// swingSpeed is 0, the whole swing step, including the cone change, is skipped.
        /// </summary>
        private void SwingFrame(float elapsedTime)
        {
            if ((double)this.frame.swingSpeed != 0.0)
            {
                Microsoft.DirectX.Vector3 vector3_1 = Microsoft.DirectX.Vector3.TransformNormal(this.frame.
vSwingSpinVectorInParent, Microsoft.DirectX.Matrix.RotationAxis(this.frame.actionSetting.vSwing, elapsedTime* this.frame.swingSpeed));
                float angle = this.frame.currentConeAngle + this.frame.swingConeAngleChangeRate*elapsedTime;
                if (this.frame.actionSetting.vSwingNextStep == null)
                    this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(this.frame.swingPivotMat.matrix, vector3_1, false, -angle);
                else
                {
                    Microsoft.DirectX.Matrix matrix = My3DUtil.GetRotatedMatrix(this.frame.swingPivotMat.matrix, vector3_1, false, -angle);
                    Microsoft.DirectX.Vector3 vector3_2 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwing, this.frame.actionSetting.vSwingNextStep.v);
                    float nextStepAngle = My3DUtil.GetAngleBetweenTwoVectors(this.frame.actionSetting.vSwing, this.frame.actionSetting.vSwingNextStep.v, vector3_2);
                    // The tilt toward the next step's vector grows in proportion to elapsedTime /
                    // lastingTime, reaching the full angle between vSwing and the next vector at
                    // the end of the step.
                    float angle1 = nextStepAngle*elapsedTime/this.frame.actionSetting.lastingTime;
                    this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(matrix, vector3_2, false, angle1);
                }
            }
            // Spin is layered on after the swing pose is set.
            if ((double)this.frame.spinSpeed != 0.0)
                this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), true, elapsedTime*this.frame.spinSpeed);
        }

        /// <summary>
        /// Sets up mode 2. Unlike swing, it builds no pivot matrix; FreeSwingFrame turns the
        /// current transform about vSwing and tilts it by the cone-angle change on every tick.
        /// </summary>
        private void SetFreeSwingControlSettings(bool isSwingToSuitNextKey, bool isSpinToSuitNextKey, Microsoft.DirectX.Matrix targetMatrix, float freeSwingSpeed, float spinSpeed, float lastingTime)
        {
            if ((this.frame.parentFrame != null && this.frame.parentFrame.isRightHanded))
                freeSwingSpeed = -freeSwingSpeed;
            this.frame.rotateStyle = 2;
            this.frame.isActionFinished = false;
            Microsoft.DirectX.Vector3 v1 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), this.frame.TransformMatrixPrev);
            Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.Cross(v1, this.frame.actionSetting.vSwing);
            // Falls back to the Y axis only when X is nearly parallel to vSwing (dot near +1).
            if ((double)Math.Abs(Microsoft.DirectX.Vector3.Dot(v1, this.frame.actionSetting.vSwing) - 1f) < 9.9999997473787516E-06)
                vector3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), this.frame.TransformMatrixPrev);
            float angleBetweenTwoVectors1 = My3DUtil.GetAngleBetweenTwoVectors(v1, this.frame.actionSetting.vSwing, vector3);
            Microsoft.DirectX.Vector3 v2 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), targetMatrix);
            vector3 = Microsoft.DirectX.Vector3.Cross(v2, this.frame.actionSetting.vSwing);
            if ((double)Math.Abs(Microsoft.DirectX.Vector3.Dot(v2, this.frame.actionSetting.vSwing) - 1f) < 9.9999997473787516E-06)
                vector3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), targetMatrix);
            float angleBetweenTwoVectors2 = My3DUtil.GetAngleBetweenTwoVectors(v2, this.frame.actionSetting.vSwing, vector3);
            // The cone-angle difference between the target and current X axes, spread evenly over
            // lastingTime.
            this.frame.freeSwingConeAngleChangeRate = (angleBetweenTwoVectors2 - angleBetweenTwoVectors1)/lastingTime;
            // Matching the next key: a trial pose turns by freeSwingSpeed about vSwing and tilts
            // by the full cone difference, and its azimuth error against the target corrects the
            // angle with the same sign and 0.01 wrap rule as swing.
            if (isSwingToSuitNextKey)
            {
                float angle = freeSwingSpeed;
                Microsoft.DirectX.Matrix matrix1 = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, this.frame.actionSetting.vSwing, false, angle);
                Microsoft.DirectX.Vector3 v3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), matrix1);
                Microsoft.DirectX.Vector3 vector3_1 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwing, v3);
                if ((double)Math.Abs(Microsoft.DirectX.Vector3.Dot(v3, this.frame.actionSetting.vSwing) - 1f) < 9.9999997473787516E-06)
                    vector3_1 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), matrix1);
                Microsoft.DirectX.Matrix matrix2 = My3DUtil.GetRotatedMatrix(matrix1, vector3_1, false, angleBetweenTwoVectors2 - angleBetweenTwoVectors1);
                Microsoft.DirectX.Vector3 v4 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), targetMatrix);
                Microsoft.DirectX.Vector3 v5 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), matrix2);
                Microsoft.DirectX.Vector3 v6 = v4 - Microsoft.DirectX.Vector3.Dot(v4, this.frame.actionSetting.vSwing)*this.frame.actionSetting.vSwing;
                Microsoft.DirectX.Vector3 v7 = v5 - Microsoft.DirectX.Vector3.Dot(v5, this.frame.actionSetting.vSwing)*this.frame.actionSetting.vSwing;
                if (v6 != Microsoft.DirectX.Vector3.Empty && v7 != Microsoft.DirectX.Vector3.Empty)
                {
                    float angleBetweenTwoVectors3 = My3DUtil.GetAngleBetweenTwoVectors(v6, v7, this.frame.actionSetting.vSwing);
                    angle = angle - angleBetweenTwoVectors3;
                    if (Math.Sign(freeSwingSpeed) != Math.Sign(angle) | Math.Abs(angle) < 0.01f)
                        angle = angle + Math.Sign(freeSwingSpeed)*2f*3.1415927f;
                    this.frame.freeSwingSpeed = angle/lastingTime;
                }
                else
                    this.frame.freeSwingSpeed = freeSwingSpeed;
                // The predicted end pose without spin, built from the corrected total angle and
                // the full cone difference, is handed to the spin setup.
                Microsoft.DirectX.Matrix targetMatrixExcludeSpin = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, this.frame.actionSetting.vSwing, false, angle);
                Microsoft.DirectX.Vector3 v8 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), targetMatrixExcludeSpin);
                Microsoft.DirectX.Vector3 vector3_2 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwing, v8);
                if ((double)Math.Abs(Microsoft.DirectX.Vector3.Dot(v8, this.frame.actionSetting.vSwing) - 1f) < 9.9999997473787516E-06)
                    vector3_2 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), targetMatrixExcludeSpin);
                Microsoft.DirectX.Matrix matrix3 = My3DUtil.GetRotatedMatrix(targetMatrixExcludeSpin, vector3_2, false, angleBetweenTwoVectors2 - angleBetweenTwoVectors1);
                this.SetSpinControlSetting(targetMatrix, matrix3, isSpinToSuitNextKey, spinSpeed, lastingTime);
            }
            else
            {
                this.frame.freeSwingSpeed = freeSwingSpeed;
                this.frame.spinSpeed = spinSpeed;
            }
        }

        /// <summary>
        /// Works incrementally on TransformMatrixPrev: turns about vSwing by freeSwingSpeed ×
        /// elapsed, then tilts by coneRate × elapsed about vSwing × X. A freeSwingSpeed of 0 skips
        /// the tilt as well.
        /// </summary>
        private void FreeSwingFrame(float elapsedTime)
        {
            if ((double)this.frame.freeSwingSpeed != 0.0)
            {
                float angle = this.frame.freeSwingSpeed * (elapsedTime);
                Microsoft.DirectX.Matrix matrix = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, this.frame.actionSetting.vSwing, false, angle);
                Microsoft.DirectX.Vector3 v = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), matrix);
                Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwing, v);
                if ((double)Math.Abs(Microsoft.DirectX.Vector3.Dot(v, this.frame.actionSetting.vSwing) - 1f) < 9.9999997473787516E-06)
                    vector3 = Microsoft.DirectX.Vector3.TransformNormal(new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f), matrix);
                // Without a next-step vector, the tilted pose is used as is; otherwise it is
                // turned further toward the next vector by the elapsed fraction of lastingTime.
                if (this.frame.actionSetting.vSwingNextStep == null)
                    this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(matrix, vector3, false, this.frame.freeSwingConeAngleChangeRate * (elapsedTime));
                else
                {
                    Microsoft.DirectX.Matrix matrix1 = My3DUtil.GetRotatedMatrix(matrix, vector3, false,
this.frame.freeSwingConeAngleChangeRate * (elapsedTime));
                    Microsoft.DirectX.Vector3 vector3_1 = Microsoft.DirectX.Vector3.Cross(this.frame.actionSetting.vSwing, this.frame.actionSetting.vSwingNextStep.v);
                    float nextStepAngle = My3DUtil.GetAngleBetweenTwoVectors(this.frame.actionSetting.vSwing,
this.frame.actionSetting.vSwingNextStep.v, vector3_1);
                    float angle1 = nextStepAngle*elapsedTime/this.frame.actionSetting.lastingTime;
                    this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(matrix1, vector3_1, false,
angle1);
                }
            }
            // Spin is applied last, on top of the free-swing pose.
            if ((double)this.frame.spinSpeed != 0.0)
                this.frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(this.frame.TransformMatrixPrev, new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), true, elapsedTime*this.frame.spinSpeed);
        }

        /// <summary>
        /// Sets frame.spinSpeed in one of three ways. With a speed of 0, the twist between the
        /// target and the spin-free end pose is spread over lastingTime. With key matching, the
        /// residual twist after a trial spin of lastingTime × spinSpeed is added to spinSpeed.
        /// Otherwise the given speed is kept.
        /// </summary>
        private void SetSpinControlSetting(Microsoft.DirectX.Matrix targetMatrix, Microsoft.DirectX.Matrix targetMatrixExcludeSpin, bool isSpinToSuitNextKey, float spinSpeed, float lastingTime)
        {
            if ((this.frame.parentFrame != null && this.frame.parentFrame.isRightHanded))
                spinSpeed = -spinSpeed;
            if ((double)spinSpeed == 0.0)
            {
                float num = this.CalculateSpinnedAngle(targetMatrix, targetMatrixExcludeSpin);
                this.frame.spinSpeed = num/lastingTime;
            }
            else if (isSpinToSuitNextKey)
            {
                float angle = spinSpeed;
                float fSpinnedAngle = this.CalculateSpinnedAngle(targetMatrix, My3DUtil.GetRotatedMatrix(targetMatrixExcludeSpin, new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f), true, lastingTime*spinSpeed));
                angle = angle + fSpinnedAngle;
                // As with swing, the result keeps the requested spin direction and is pushed a
                // full turn away from zero when below 0.01.
                if (Math.Sign(angle) != Math.Sign(spinSpeed) | Math.Abs(angle) < 0.01f)
                    angle = angle + Math.Sign(spinSpeed)*2f*3.1415927f;
                this.frame.spinSpeed = angle/lastingTime;
            }
            else
                this.frame.spinSpeed = spinSpeed;
        }

        /// <summary>
        /// Returns the twist between two poses. It first turns matCurrent so its X axis lies along
        /// matTarget's X axis, then measures the angle from the target's Z axis to the turned
        /// current Z axis about that shared X direction.
        /// </summary>
        private float CalculateSpinnedAngle(Microsoft.DirectX.Matrix matCurrent, Microsoft.DirectX.Matrix matTarget)
        {
            Microsoft.DirectX.Vector3 vector1 = new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f);
            Microsoft.DirectX.Vector3 target = Microsoft.DirectX.Vector3.TransformNormal(vector1, matTarget);
            Microsoft.DirectX.Matrix identity = Microsoft.DirectX.Matrix.Identity;
            Microsoft.DirectX.Vector3 v = Microsoft.DirectX.Vector3.TransformNormal(vector1, matCurrent);
            Microsoft.DirectX.Vector3 vector3 = Microsoft.DirectX.Vector3.Cross(v, target);
            bool flag = true;
            // X axes already pointing the same way need no alignment (flag false). Opposite X axes
            // need an explicit turning axis because their cross product is degenerate.
            if (My3DUtil.TwoVectorsAlligned(v, target))
            {
                if ((double)Microsoft.DirectX.Vector3.Dot(v, target) < 0.0)
                {
                    vector3 = Microsoft.DirectX.Vector3.Cross(v, this.frame.vLimitVectorInParent);
                    // If the limit vector is also aligned with v, the turning axis is v crossed
                    // with the world axis on which v has the smallest absolute component. For
                    // example, v = (0.1, 0.7, −0.7) picks the X axis.
                    if (My3DUtil.TwoVectorsAlligned(v, this.frame.vLimitVectorInParent))
                    {
                        if ((double)Math.Abs(v.X) <= (double)Math.Abs(v.Y) && (double)Math.Abs(v.X) <= (double)Math.Abs(v.Z))
                            vector3 = Microsoft.DirectX.Vector3.Cross(v, new Microsoft.DirectX.Vector3(1f, 0.0f, 0.0f));
                        else if ((double)Math.Abs(v.Y) <= (double)Math.Abs(v.X) && (double)Math.Abs(v.Y) <= (double)Math.Abs(v.Z))
                            vector3 = Microsoft.DirectX.Vector3.Cross(v, new Microsoft.DirectX.Vector3(0.0f, 1f, 0.0f));
                        else
                            vector3 = Microsoft.DirectX.Vector3.Cross(v, new Microsoft.DirectX.Vector3(0.0f, 0.0f, 1f));
                    }
                }
                else
                    flag = false;
            }
            float angleBetweenTwoVectors1 = My3DUtil.GetAngleBetweenTwoVectors(v, target, vector3);
            if (flag)
                identity = My3DUtil.GetRotatedMatrix(matCurrent, vector3, false, angleBetweenTwoVectors1);
            else
                identity = matCurrent;
            Microsoft.DirectX.Vector3 vector2 = new Microsoft.DirectX.Vector3(0.0f, 0.0f, 1f);
            Microsoft.DirectX.Vector3 v1 = Microsoft.DirectX.Vector3.TransformNormal(vector2, identity);
            Microsoft.DirectX.Vector3 sourceVector = Microsoft.DirectX.Vector3.TransformNormal(vector2, matTarget);
            return My3DUtil.GetAngleBetweenTwoVectors(sourceVector, v1, target);
        }
    }
}
