/*
 * Holds the camera, device and lighting state for a Direct3D view that can be shown on one or more
 * Windows Forms controls, and turns mouse input on those controls into camera moves. Each
 * PresentTarget creates and owns a device, keeps its view and projection matrices and has a
 * CursorClerk. The clerk turns cursor deltas into zoom, pan, rotate and spin changes. These go
 * through OnViewParameterChanged, which rebuilds the view matrix of CurrentPresentTarget, and then
 * through UpdateView. Many outer properties forward to CurrentPresentTarget, so that target must
 * be set before they are used, while user input is routed by SelectedPresentTarget. Lights are
 * kept as LightObject copies and committed to the device of each target, and characters sit in a
 * private manager that also tracks whether any terrain exists, for ground-height and
 * surface-picking queries.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    public partial class AbstractGraphicWindow
    {
        public static bool testX = false;
        public static bool testY = false;
        public static bool testZ = false;
        /// <summary>
        /// Because this flag is static, the Debuging property below reports one value shared by
        /// every AbstractGraphicWindow instance, and toggling it affects all of them at once.
        /// </summary>
        public static bool DebugingStatic = false;
        public float testA = 0f;
        public float testB = 0f;
        public float testC = 0f;
        public bool testI = false;
        public bool testJ = false;
        public bool testK = false;
        public string testStr = "Original Str Value";
        public string testStr2 = "Original Str2 Value";


        public bool Debuging { get { return AbstractGraphicWindow.DebugingStatic; } }

        /// <summary>
        /// Once true, the CursorClerk enter, up, leave and wheel handlers return before forwarding
        /// anything to the window or changing the camera, so camera input stops for this window.
        /// </summary>
        protected bool terminated = false;

        /// <summary>
        /// Bit masks for Direct3D Line.Pattern, built once in the static constructor and used by
        /// the stipple and dot Line objects that OnDeviceCreated makes for each PresentTarget.
        /// </summary>
        public static int StippleLinePatter;
        public static int DotLinePattern;

        /// <summary>
        /// Reads each pattern string left to right, so the first character becomes the highest bit:
        /// character i is shifted by Length - i - 1. For a four-character string "0011" the sum is
        /// 0&lt;&lt;3 + 0&lt;&lt;2 + 1&lt;&lt;1 + 1&lt;&lt;0 = 3. Any character other than '0'
        /// counts as a 1 bit. With 32 characters the first character lands on bit 31, the sign bit
        /// of an int.
        /// </summary>
        static AbstractGraphicWindow()
        {
            string pattern = "00001111000011110000111100001111";
            StippleLinePatter = 0;
            for (int i = 0; i < pattern.Length; i++)
            {
                int bit = pattern[i] == '0' ? 0 : 1;
                StippleLinePatter += bit << (pattern.Length - i - 1);
            }
            pattern = "00110011001100110011001100110011";
            DotLinePattern = 0;
            for (int i = 0; i < pattern.Length; i++)
            {
                int bit = pattern[i] == '0' ? 0 : 1;
                DotLinePattern += bit << (pattern.Length - i - 1);
            }
        }

        /// <summary>
        /// Dirty flags for up to four present targets, indexed by PresentTarget.index.
        /// SetViewChangeFlag sets one or all of them, and Clear resets them. An index of 4 or more
        /// passed to SetViewChangeFlag throws IndexOutOfRangeException, because the array has four
        /// slots.
        /// </summary>
        public class BaseChangeFlags
        {
            public void Clear()
            {
                for (int i = 0; i < viewChanged.Length; i++)
                    viewChanged[i] = false;
            }

            public bool[] viewChanged = new bool[4];
        }
        public BaseChangeFlags baseChangeFlags = new BaseChangeFlags();

        public partial class CursorClerk
        {
            /// <summary>
            /// The target whose camera this clerk reads and changes. Every projection helper below
            /// uses that target's device back-buffer size and its matView and matProj, so the clerk
            /// must not be used before the target has a device and matrices.
            /// </summary>
            private PresentTarget presentTarget;
            public bool mouseLeave = true;
            public bool isMousDown = false;
            public bool active = false;
            public System.Drawing.Point mouseLeftBtnPoint;
            /// <summary>
            /// Cursor positions in back-buffer pixels. The current pair minus the saved pair is the
            /// drag delta that zoom, pan, rotate and spin turn into camera motion; XMoved, YMoved
            /// and GetCursorMovedScreenVector expose that difference.
            /// </summary>
            private int xCurrent = 0;
            private int yCurrent = 0;
            private int xSaved = 0;
            private int ySaved = 0;
            private int mouseVoidMovX = 0;
            private int mouseVoidMovY = 0;
            private int mouseRightBtnMovX = 0;
            private int mouseRightBtnMovY = 0;
            public bool mouseLeftBtnDown = false;
            public bool mouseLeftBtnDown2 = false;
            private int mouseLeftBtnDownPosX = 0;
            private int mouseLeftBtnDownPosY = 0;
            public bool mouseLeftBtnDragged = false;
            public bool mouseRightBtnDown = false;
            public bool mouseRightBtnDown2 = false;
            private int mouseRightBtnDownPosX = 0;
            private int mouseRightBtnDownPosY = 0;
            public bool mouseRightBtnDragged = false;
            private int mouseRightBtnUpPosX = 0;
            private int mouseRightBtnUpPosY = 0;
            public bool mouseMiddleBtnDown = false;
            public bool mouseMiddleBtnDown2 = false;
            private int mouseMiddleBtnDownPosX = 0;
            private int mouseMiddleBtnDownPosY = 0;
            public bool mouseMiddleBtnDragged = false;
            public bool canAdjustView = true;
            /// <summary>
            /// Point that ZoomView pulls the look-at point toward, but only when both
            /// lookAtPointAdjustableAtZooming and the canChangeLookAtPt argument are true.
            /// </summary>
            private Microsoft.DirectX.Vector3 targetLookAtPt;
            /// <summary>
            /// Starts true. OnMouseEnter clears it, OnMousLeave sets it, and OnMouseUp recomputes
            /// it from the position of the event.
            /// </summary>
            public bool mouseOutsideControl = true;
            public bool lookAtPointAdjustableAtZooming = true;
            /// <summary>
            /// When true, RotateView negates the sign of the horizontal rotation, so a drag to the
            /// right turns the camera the other way.
            /// </summary>
            private bool viewRotationReversed = false;
            private float mouseRightButtonDownTimeSave = 0f;
            /// <summary>
            /// PerformRightMouseDown raises this around its synthetic down event, and OnMouseUp
            /// clears it when this clerk's target is the selected one.
            /// </summary>
            public bool mouseRightBtnDoubleClicked = false;

            public int XCurrent { get { return xCurrent; } }
            public int YCurrent { get { return yCurrent; } }
            /// <summary>
            /// Positive when the cursor moved right since the saved point, and for YMoved when it
            /// moved down, because screen Y grows downward.
            /// </summary>
            public int XMoved { get { return xCurrent - xSaved; } }
            public int YMoved { get { return yCurrent - ySaved; } }

            /// <summary>
            /// Re-derives the target's up vector at construction, so it is perpendicular to the eye
            /// direction before any camera change. The target's eye, look-at, up and fixed-up
            /// vectors must already be set when the clerk is created.
            /// </summary>
            public CursorClerk(AbstractGraphicWindow graphicWindow, AbstractGraphicWindow.PresentTarget presentTarget)
            {
                this.presentTarget = presentTarget;
                this.presentTarget.vEyeUp = GetEyeUpVector(this.presentTarget.vEyePt,
                    this.presentTarget.vEyeLookAtPt, this.presentTarget.vEyeUp, this.presentTarget.vFixedEyeUp);
            }
            public System.Drawing.Point GetMouseSavedPt()
            {
                return new System.Drawing.Point(xSaved, ySaved);
            }

            #region GetLengthFromMovedCursorLength ////////////////////////////////////////////////////////////////
            public Vector2 GetCursorMovedScreenVector()
            {
                return new Vector2((float)(xCurrent - xSaved), (float)(yCurrent - ySaved));
            }
            /// <summary>
            /// Converts a world-space length at vPos into pixels. The probe is a screen vector one
            /// pixel long on the diagonal (both components sin 45°, about 0.707), so pixelLength is
            /// the world length of one pixel on the near plane. In orthographic view that scale
            /// holds at every depth: 0.02 world units per pixel turns a size of 1 into 50 pixels.
            /// </summary>
            public float GetScrSizeFromWorldSize(Vector3 vPos, float size)
            {
                if (presentTarget.orthographicView)
                {
                    float pixelLength = TransformScreenNormalVectorIntoWoldSpaceNormalVector(
                        new Vector2(1.0f * (float)Math.Sin(Math.PI / 4), 1.0f * (float)Math.Sin(Math.PI / 4))).Length();
                    return size / pixelLength;
                }
                else
                {
                    // In perspective the near-plane scale is corrected by similar triangles,
                    // because an object at depth d looks smaller by near/d. With near 10, depth
                    // 100, pixelLength 0.001 and size 1, the result is (1*10)/(0.001*100) = 100
                    // pixels.
                    float scrCenterToEyeLength = GetScreenCenterPtToEyeLength();
                    float worldPtToEyeLength = GetWorldPtToEyeScreenDistance(vPos);
                    float pixelLength = TransformScreenNormalVectorIntoWoldSpaceNormalVector(
                        new Vector2(1.0f * (float)Math.Sin(Math.PI / 4), 1.0f * (float)Math.Sin(Math.PI / 4))).Length();
                    return (size * scrCenterToEyeLength) / (pixelLength * worldPtToEyeLength);
                }
            }
            #endregion // GetLengthFromMovedCursorLength
            #region GetVectorFromMovedCursorPath ////////////////////////////////////////////////////////////////
            /// <summary>
            /// Passes the current cursor pixel position to the float overload, which fills
            /// projectPt and projectDir.
            /// </summary>
            public void GetCursorPtAndDirInWorldSpace(out Vector3 projectPt, out Vector3 projectDir)
            {
                GetCursorPtAndDirInWorldSpace((float)xCurrent, (float)yCurrent, out projectPt, out projectDir);
            }
            /// <summary>
            /// Maps a pixel to normalized device coordinates and then unprojects it at depth 0, the
            /// near plane in Direct3D. On an 800-wide buffer, x = 400 gives (800 - 800)/800 = 0 and
            /// x = 0 gives -1. Y is negated because screen Y grows downward while device Y grows
            /// upward. TransformCoordinate divides by w, which the perspective inverse needs.
            /// </summary>
            public Vector3 GetCursorPtInWorldSpace(float screenX, float screenY)
            {
                float ptX = (2.0f * screenX - presentTarget.device.PresentationParameters.BackBufferWidth) / presentTarget.device.PresentationParameters.BackBufferWidth;
                float ptY = -(2.0f * screenY - presentTarget.device.PresentationParameters.BackBufferHeight) / presentTarget.device.PresentationParameters.BackBufferHeight;
                Microsoft.DirectX.Vector3 pt = new Vector3(ptX, ptY, 0f);
                Matrix mat = Matrix.Invert(presentTarget.matView * presentTarget.matProj);
                pt.TransformCoordinate(mat);
                return pt;
            }
            /// <summary>
            /// Reverses the mapping above: it projects to normalized device coordinates and scales
            /// them to pixels. A point on the eye plane gives w = 0 in perspective, so the division
            /// yields infinity or NaN. That case returns Vector2.Empty, the zero vector, which is
            /// the same value as the top-left pixel.
            /// </summary>
            public Vector2 GetScreenPtFromWorldSpacePt(Vector3 worldPt)
            {
                worldPt.TransformCoordinate(presentTarget.matView * presentTarget.matProj);
                float ptX = (worldPt.X + 1.0f) * presentTarget.device.PresentationParameters.BackBufferWidth / 2.0f;
                float ptY = (-worldPt.Y + 1.0f) * presentTarget.device.PresentationParameters.BackBufferHeight / 2.0f;
                if (!float.IsInfinity(ptX) && !float.IsNaN(ptX) && !float.IsInfinity(ptY) && !float.IsNaN(ptY))
                    return new Vector2(ptX, ptY);
                else
                    return Vector2.Empty;
            }

            /// <summary>
            /// Scales the pixel delta on each axis before converting it, so a modifier of 0 drops
            /// that axis. RotateView passes (0, 1) to keep only vertical motion, and PanView passes
            /// (1, 1).
            /// </summary>
            public Microsoft.DirectX.Vector3 GetCursorMovedVectorInWorldSpace(float horizontalModifier, float verticalModifier)
            {
                Vector2 screenVector = new Vector2(horizontalModifier * (xCurrent - xSaved), verticalModifier * (yCurrent - ySaved));
                return this.TransformScreenNormalVectorIntoWoldSpaceNormalVector(screenVector);
            }

            /// <summary>
            /// Turns a pixel offset into a world-space offset on the near plane. It unprojects the
            /// offset point and the screen centre and subtracts them. A pixel offset becomes a
            /// device offset per half-width: on an 800x600 buffer, (400, 0) pixels becomes (1, 0),
            /// the right edge. The result is not normalized and is measured on the near plane, so
            /// perspective callers rescale it by depth, as PanView and GetScrSizeFromWorldSize do.
            /// </summary>
            public Microsoft.DirectX.Vector3 TransformScreenNormalVectorIntoWoldSpaceNormalVector(Vector2 screenVector)
            {
                Vector3 vecPt1 = new Vector3(screenVector.X / (presentTarget.device.PresentationParameters.BackBufferWidth / 2f),
                    -screenVector.Y / (presentTarget.device.PresentationParameters.BackBufferHeight / 2f), 0f);
                Vector3 vecPt2 = new Vector3(0f, 0f, 0f);
                Matrix mat = Matrix.Invert(presentTarget.matView * presentTarget.matProj);
                vecPt1.TransformCoordinate(mat);
                vecPt2.TransformCoordinate(mat);
                return vecPt1 - vecPt2;
            }

            /// <summary>
            /// Returns the vertical cursor travel in normalized device units, 2*(ySaved -
            /// yCurrent)/height. With a 600-high buffer, moving 30 pixels up gives 60/600 = 0.1,
            /// and upward motion comes out positive because Y is negated.
            /// </summary>
            private float GetCursorScreenZoomLength()
            {
                float ptX = (2.0f * xCurrent - presentTarget.device.PresentationParameters.BackBufferWidth) / presentTarget.device.PresentationParameters.BackBufferWidth;
                float ptY = -(2.0f * yCurrent - presentTarget.device.PresentationParameters.BackBufferHeight) / presentTarget.device.PresentationParameters.BackBufferHeight;
                Vector3 vec1 = new Vector3(ptX, ptY, 0f);
                ptX = (2.0f * xSaved - presentTarget.device.PresentationParameters.BackBufferWidth) / presentTarget.device.PresentationParameters.BackBufferWidth;
                ptY = -(2.0f * ySaved - presentTarget.device.PresentationParameters.BackBufferHeight) / presentTarget.device.PresentationParameters.BackBufferHeight;
                Vector3 vec2 = new Vector3(ptX, ptY, 0f);
                Vector3 vecDif = vec1 - vec2;
                vecDif.X = 0;
                return vecDif.Y;
            }

     
            /// <summary>
            /// Uses the near-plane distance as the distance from the eye to the screen, the same
            /// depth at which the unprojection helpers above place their points.
            /// </summary>
            public float GetScreenCenterPtToEyeLength()
            {
                return presentTarget.nearViewPlanePos;
            }
            /// <summary>
            /// Returns the depth of a world point along the view axis in view space. Abs makes a
            /// point behind the eye report a positive depth as well.
            /// </summary>
            public float GetWorldPtToEyeScreenDistance(Vector3 pt)
            {
                pt.TransformCoordinate(this.presentTarget.matView);
                return Math.Abs(pt.Z);
            }
            #endregion // GetVectorFromMovedCursorPath

            #region PerformGeneralCamaraChange ////////////////
            /// <summary>
            /// Moves the eye along the line from the look-at point: the offset is scaled by 1 -
            /// 2000*cursorMovement/width. With width 1000 and one 120 wheel notch, cursorMovement
            /// is 120/4800 = 0.025, so the factor is 0.95 and the distance shrinks 5 percent. A
            /// negative movement moves the eye away. If the new offset is shorter than 0.001 or
            /// longer than 20000000, it is replaced by that length along the original direction.
            /// </summary>
            private void ZoomView(float cursorMovement, bool canChangeLookAtPt)
            {
                float aspectRatio = 2.0f/presentTarget.matProj.M11;
                Vector3 vDif = presentTarget.vEyePt - presentTarget.vEyeLookAtPt;
                Vector3 unitVector = vDif;
                float origDistance = unitVector.Length();
                unitVector.Normalize();
                float zoomRate = cursorMovement/presentTarget.device.PresentationParameters.BackBufferWidth;
                Vector3 vDif1 = vDif - origDistance * unitVector* zoomRate * 2000;
                float minZoomDistance = 0.001f;
                if(vDif1.Length() < minZoomDistance)
                    vDif1 = minZoomDistance * unitVector;
                float maxZoomDistance = 20000000f;
                if(vDif1.Length() > maxZoomDistance)
                    vDif1 = maxZoomDistance * unitVector;
                Vector3 vEyePtNew = presentTarget.vEyeLookAtPt + vDif1;
                Vector3 vEyeLookAtPtNew = presentTarget.vEyeLookAtPt;
                // lookAtRateNew is the fraction of the original distance the zoom removed. The eye
                // and the look-at point then both move that fraction of the way toward
                // targetLookAtPt, so a 5 percent zoom-in shifts the view 5 percent toward the
                // target. A zoom-out gives a negative rate and shifts the view away from it.
                if(lookAtPointAdjustableAtZooming)
                {
                    if(canChangeLookAtPt)
                    {
                        Vector3 vLookAtDif = vEyePtNew - vEyeLookAtPtNew;
                        float lookAtRateNew = 1.0f - vLookAtDif.Length() / origDistance;
                        Vector3 vLookAtDif1 = (targetLookAtPt - vEyeLookAtPtNew) * lookAtRateNew;
                        vEyePtNew += vLookAtDif1;
                        vEyeLookAtPtNew += vLookAtDif1;
                    }
                }
                // The base OnViewParameterChanged writes the view matrix of CurrentPresentTarget,
                // so the camera change lands on this clerk's target only while that target is the
                // current one.
                presentTarget.graphicWindow.OnViewParameterChanged(vEyePtNew, vEyeLookAtPtNew, presentTarget.vEyeUp);
                presentTarget.graphicWindow.UpdateView();
            }
            /// <summary>
            /// Shifts the eye and the look-at point by the same vector, so the view direction does
            /// not change. The cursor delta is negated so the scene follows the cursor. In
            /// perspective the near-plane offset is scaled by eye-to-look-at distance over near
            /// distance, so content at the look-at depth tracks the cursor: with near 10 and
            /// distance 200, a 0.5 near-plane offset becomes 10 world units.
            /// </summary>
            private void PanView()
            {
                Vector3 v2 = Vector3.Empty;
                if(!presentTarget.orthographicView)
                {
                    float scrCenterToEyeLength = GetScreenCenterPtToEyeLength();
                    v2 = (-GetCursorMovedVectorInWorldSpace(1.0f, 1.0f)) * (((presentTarget.vEyePt - presentTarget.vEyeLookAtPt).Length())/ scrCenterToEyeLength);
                }
                else
                {
                    v2 = -GetCursorMovedVectorInWorldSpace(1.0f, 1.0f);
                }
                Vector3 vEyePtNew = presentTarget.vEyePt + v2;
                Vector3 vEyeLookAtPtNew = presentTarget.vEyeLookAtPt + v2;
                presentTarget.graphicWindow.OnViewParameterChanged(vEyePtNew, vEyeLookAtPtNew, presentTarget.vEyeUp);
                presentTarget.graphicWindow.UpdateView();
            }
            /// <summary>
            /// Orbits the eye around the look-at point. A horizontal drag turns it about
            /// vFixedEyeUp, and a vertical drag turns it about an axis across the view. A drag the
            /// full width or height of the back buffer is 2π radians, so 100 pixels across an
            /// 800-wide buffer turns π/4.
            /// </summary>
            private void RotateView()
            {
                // The screen centre unprojected to the near plane lies on the view axis, so v
                // points from the look-at point back toward the eye. Its cross product with the
                // vertical cursor vector gives the tilt axis.
                Vector3 vEyeLookAtPtNew = GetCursorPtInWorldSpace(
                    presentTarget.device.PresentationParameters.BackBufferWidth / 2.0f,
                    presentTarget.device.PresentationParameters.BackBufferHeight / 2.0f);
                Vector3 v = vEyeLookAtPtNew - presentTarget.vEyeLookAtPt;
                float moveLength = v.Length();
                Vector3 unitVector = v;
                unitVector *= 1.0f / moveLength;
                
                Vector3 v2 = GetCursorMovedVectorInWorldSpace(0f, 1f);
                // Both angles use absolute deltas. The horizontal sign comes back through
                // angleSign, which is 0 when there is no horizontal motion. The vertical direction
                // comes from vRotAxis, whose sign follows v2 and so flips when the vertical drag
                // reverses.
                float angleY = Math.Abs(this.yCurrent - ySaved) * 2.0f * (float)Math.PI/ presentTarget.device.PresentationParameters.BackBufferHeight;
                float angleX = Math.Abs(xCurrent - xSaved) * 2.0f * (float)Math.PI/ presentTarget.device.PresentationParameters.BackBufferWidth;
                Vector3 vRotAxis = Vector3.Cross(v, v2);
				Microsoft.DirectX.Matrix matLookAtTrans = Microsoft.DirectX.Matrix.Translation(presentTarget.vEyeLookAtPt);
				int angleSign = Math.Sign(this.xCurrent - xSaved);
				if(viewRotationReversed)
					angleSign = -angleSign;
				Matrix matRot;
                // With no vertical cursor motion, v2 and so the cross product are the zero vector,
                // and the tilt rotation is skipped in favour of the horizontal turn alone.
                if(vRotAxis != Vector3.Empty)
                {
                    matRot = Matrix.RotationAxis(presentTarget.vFixedEyeUp, angleSign * angleX) *
                        Matrix.RotationAxis(vRotAxis, -angleY);
                }
                else
                {
                    matRot = Matrix.RotationAxis(presentTarget.vFixedEyeUp, angleSign * angleX);
                }
                Vector3 vEyeUpNew = GetEyeUpVector(presentTarget.vEyePt, presentTarget.vEyeLookAtPt, presentTarget.vEyeUp, presentTarget.vFixedEyeUp);
                Vector3 vEyePtNew = presentTarget.vEyePt;
                // Translating by the inverse look-at offset moves the pivot to the origin, the
                // rotation acts there, and the translation moves it back: eye' = R(eye - lookAt) +
                // lookAt.
                vEyePtNew.TransformCoordinate(Matrix.Invert(matLookAtTrans));
                vEyePtNew.TransformCoordinate(matRot * matLookAtTrans);
                // TransformNormal ignores the translation row, so only the rotation acts on the up
                // vector.
                vEyeUpNew.TransformNormal(matRot * matLookAtTrans);
                vEyeUpNew.Normalize();
                // The rotated up vector is squared against the new eye direction and passed on as
                // the new up. vFixedEyeUp itself is not changed here, and viewType becomes Custom
                // because the camera has left any named axis view.
                Vector3 newFixedEyeUp = GetEyeUpVector(vEyePtNew, presentTarget.vEyeLookAtPt, vEyeUpNew, presentTarget.vFixedEyeUp);
                
                Vector3 vEyePtNew2 = vEyePtNew;
                Vector3 vEyeLookAtPtNew2 = presentTarget.vEyeLookAtPt;
                presentTarget.viewType = ViewType.Custom;
                presentTarget.graphicWindow.OnViewParameterChanged(vEyePtNew2, vEyeLookAtPtNew2, newFixedEyeUp);
                presentTarget.graphicWindow.UpdateView();
            }

            /// <summary>
            /// Rolls the camera about its line of sight by the angle the cursor sweeps around
            /// viewSpinCircleCenter. The saved and current cursor points are taken relative to that
            /// centre, and the negated angle between them, measured about +Z, becomes the roll. The
            /// eye and look-at points stay where they are, while both vFixedEyeUp and the view's up
            /// vector are replaced by the rolled up vector.
            /// </summary>
            private void SpinView()
            {
                Vector3 eyeLookDir = presentTarget.vEyePt - presentTarget.vEyeLookAtPt;
                // Derive my own unit-length right-hand u-axis with v-axis and my
                // left-hand near-plane normal n-axis.
                Vector3 vector6 = Vector3.Cross(presentTarget.vEyeUp, eyeLookDir);
                if(My3DUtil.TwoVectorsAlligned(presentTarget.vEyeUp, eyeLookDir))
                {
                    if(Math.Abs(eyeLookDir.X) <= Math.Asin(eyeLookDir.Y) &&
                        Math.Abs(eyeLookDir.X) <= Math.Asin(eyeLookDir.Z))
                        vector6 = new Vector3(1.0f, 0, 0);
                    else if(Math.Abs(eyeLookDir.Y) <= Math.Asin(eyeLookDir.X) &&
                        Math.Abs(eyeLookDir.Y) <= Math.Asin(eyeLookDir.Z))
                        vector6 = new Vector3(0, 1.0f, 0);
                    else
                        vector6 = new Vector3(0, 0, 1.0f);
                }
                // v = eyeLookDir × side axis is perpendicular to the view line. It is flipped if
                // needed to agree with the current up vector, so the roll starts from the existing
                // orientation and not from its mirror.
                Vector3 v =  Vector3.Cross(eyeLookDir, vector6);
                if(Microsoft.DirectX.Vector3.Dot(v, presentTarget.vEyeUp) < 0)
                    v = -v;
				Vector3 lookAtVector = new Vector3(xCurrent, yCurrent, 0) - new Vector3(presentTarget.viewSpinCircleCenter.X, presentTarget.viewSpinCircleCenter.Y, 0);
				Vector3 prevLookAtVector = new Vector3(xSaved, ySaved, 0) - new Vector3(presentTarget.viewSpinCircleCenter.X, presentTarget.viewSpinCircleCenter.Y, 0);
				float angle =  -My3DUtil.GetAngleBetweenTwoVectors(prevLookAtVector, lookAtVector, new Vector3(0, 0, 1));
                eyeLookDir.Normalize();
                // eyeLookDir is normalized here, after its unnormalized use in the cross products
                // above, and then serves as the roll axis.
                Matrix mat = Matrix.RotationAxis(eyeLookDir, angle);
                v.TransformNormal(mat);
                v.Normalize();
                presentTarget.vFixedEyeUp = v;
                presentTarget.viewType = ViewType.Custom;
                presentTarget.graphicWindow.OnViewParameterChanged(presentTarget.vEyePt, presentTarget.vEyeLookAtPt, v);
                presentTarget.graphicWindow.UpdateView();
            }


            
            /// <summary>
            /// Casts a ray from projectPt along projectDir and returns the terrain hit nearest to
            /// projectPt; any terrain hit makes the result true. With no terrain hits it falls back
            /// to the plane Y = 0, where t = -projectPt.Y/projectDir.Y. For a point at height 10
            /// and direction (0, -1, 0), t = 10 and the hit is (x, 0, z).
            /// </summary>
            public bool GetNearestFrontFacingSurfacePoint(float maxDistance, Vector3 projectPt, Vector3 projectDir,
                bool onlyVisibleTerrainEffective, out Vector3 surfacePt)
            {
                ArrayList projTragPts = presentTarget.graphicWindow.GetSurfaceProjectTargetPoints(
                    maxDistance, projectPt, projectDir, false, onlyVisibleTerrainEffective);
                surfacePt = Vector3.Empty;
                if(projTragPts.Count > 0)
                {
                    float minDistance = float.MaxValue;
                    foreach(FullPhisicalPoint pt in projTragPts)
                    {
                        float testDistance = (projectPt - pt.position).Length();
                        if(minDistance > testDistance)
                        {
                            minDistance = testDistance;
                            surfacePt = pt.position;
                        }
                    }
                    return true;
                }
                else
                {
                    // A horizontal ray divides by zero, giving infinity, or NaN if projectPt is
                    // also on the plane, and is rejected. The hit counts only within maxDistance
                    // and when Dot(projectDir, projectPt - surfacePt) < 0, which holds exactly
                    // when t > 0, so the plane lies ahead of the ray. When the result is false,
                    // surfacePt may still hold the computed point.
                    float t = -projectPt.Y / projectDir.Y;
                    if(!float.IsNaN(t) && !float.IsInfinity(t))
                    {
                        surfacePt = projectPt + t * projectDir;
                        float distance = (projectPt - surfacePt).Length();
                        if(distance < maxDistance)
                        {
                            if(Microsoft.DirectX.Vector3.Dot(projectDir, projectPt - surfacePt) < 0)
                                return true;
                            else
                                return false;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                 
            }

            /// <summary>
            /// Asks the window for backward hits (isBackward true) and returns the one farthest
            /// from projectPt. There is no ground-plane fallback here, so with no hits it returns
            /// false and surfacePt stays Vector3.Empty.
            /// </summary>
            public bool GetFarestBackFacingSurfacePoint(float maxDistance, Vector3 projectPt, Vector3 projectDir, 
                bool onlyVisibleTerrainEffective, out Vector3 surfacePt)
            {
                ArrayList projTragPts = presentTarget.graphicWindow.GetSurfaceProjectTargetPoints(
                    maxDistance, projectPt, projectDir, true, onlyVisibleTerrainEffective);
                surfacePt = Vector3.Empty;
                if(projTragPts.Count == 0)
                    return false;
                float maxDistance1 = float.MinValue;
                foreach(FullPhisicalPoint pt in projTragPts)
                {
                    float testDistance = (projectPt - pt.position).Length();
                    if(maxDistance1 < testDistance)
                    {
                        maxDistance1 = testDistance;
                        surfacePt = pt.position;
                    }
                }
                return true;
            }

            /// <summary>
            /// Simulates a right click at the current cursor position, with a null sender. The
            /// double-click flag is raised only around the down event and cleared before the
            /// matching up event, which then resets the right-button state.
            /// </summary>
            public void PerformRightMouseDown()
            {
                mouseRightBtnDoubleClicked = true;
                OnMouseDown(null, new MouseEventArgs(MouseButtons.Right, 0, xCurrent, yCurrent, 0));
                mouseRightBtnDoubleClicked = false;
                OnMouseUp(null, new MouseEventArgs(MouseButtons.Right, 0, xCurrent, yCurrent, 0));
            }
            /// <summary>
            /// Sends a left-button up at int.MaxValue, which fails the bounds test in OnMouseUp.
            /// The left-button flags are reset and mouseOutsideControl becomes true.
            /// </summary>
            public void PerformMouseUpToClearFlags()
            {
                OnMouseUp(null, new MouseEventArgs(MouseButtons.Left, 0, int.MaxValue, int.MaxValue, 0));
            }

            #endregion // PerformGeneralCamaraChange
            #region handling camra related mouse events //////////////////
            /// <summary>
            /// mouseOutsideControl is cleared before the terminated check. Focus then moves to the
            /// render target, because Windows Forms delivers wheel messages to the focused control.
            /// </summary>
            public virtual void OnMouseEnter(object sender, System.EventArgs e)
            {
                mouseOutsideControl = false;
                if(presentTarget.graphicWindow.terminated)
                    return;
                presentTarget.renderTarget.Focus();
                presentTarget.graphicWindow.OnMouseEnter(sender, e);
            }

            public virtual void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
            {
                // The bounds test allows one pixel past each edge: x from 0 to Width and y from 0
                // to Height count as inside. On a 300-wide control, x = 300 is inside and x = 301
                // is outside.
                if(e.X > -1 && e.X < (presentTarget.renderTarget.Width + 1) && e.Y > -1 && e.Y < (presentTarget.renderTarget.Height + 1))
                    mouseOutsideControl = false;
                else
                    mouseOutsideControl = true;
                if(presentTarget.graphicWindow.terminated)
                    return;

                // The second set of button flags is cleared on every up event, before the window's
                // OnMouseUp runs, while the main flags are cleared after it. Window handlers
                // therefore see mouseLeftBtnDown still true but mouseLeftBtnDown2 already false.
                if(e.Button == System.Windows.Forms.MouseButtons.Left)
                    this.mouseLeftBtnDown2 = false;
                else if(e.Button == System.Windows.Forms.MouseButtons.Right)
                    this.mouseRightBtnDown2 = false;
                else if(e.Button == System.Windows.Forms.MouseButtons.Middle)
                    this.mouseMiddleBtnDown2 = false;
                presentTarget.renderTarget.Focus();
                // Only the selected target's clerk clears active and forwards the event to the
                // window, so an up event over an unselected target changes just this clerk's own
                // flags.
                if(presentTarget == presentTarget.graphicWindow.selectedPresentTarget)
                {
                    active = false;
                    presentTarget.graphicWindow.OnMouseUp(sender, e);
                    mouseRightBtnDoubleClicked = false;
                }
                if(e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    mouseLeftBtnDown = false;
                    mouseLeftBtnDragged = false;
                }
                else if(e.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    mouseRightBtnDown = false;
                    mouseRightBtnDragged = false;
                    // The right button's release point is stored and the void-movement counters
                    // start again from zero.
                    mouseRightBtnUpPosX = e.X;
                    mouseRightBtnUpPosY = e.Y;
                    mouseVoidMovX = 0;
                    mouseVoidMovY = 0;
                }
                else if(e.Button == System.Windows.Forms.MouseButtons.Middle)
                {
                    mouseMiddleBtnDown = false;
                    mouseMiddleBtnDragged = false;
                }
                isMousDown = false;
            }



            /// <summary>
            /// Leaving marks the cursor as outside, and the window is told only when this clerk's
            /// target is the selected one.
            /// </summary>
            public virtual void OnMousLeave(object sender, System.EventArgs e)
            {
                if(presentTarget.graphicWindow.terminated)
                    return;
                mouseLeave = true;
                mouseOutsideControl = true;
                if(presentTarget == presentTarget.graphicWindow.selectedPresentTarget)
                {
                    presentTarget.graphicWindow.OnMouseLeave(sender, e);
                }
            }
            /// <summary>
            /// The wheel is ignored for unselected targets and while the middle button is down.
            /// Delta/4800 turns a 120 notch into 0.025, which ZoomView scales by buffer width, and
            /// false keeps the look-at point fixed. When zoom is enabled, this target's change flag
            /// is set before the window's wheel handler runs.
            /// </summary>
            public virtual void OnMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
            {
                if(presentTarget.graphicWindow.terminated)
                    return;
                if(presentTarget == presentTarget.graphicWindow.selectedPresentTarget && !mouseMiddleBtnDown)
                {
                    if(!presentTarget.graphicWindow.mouseWheelZoomViewDisabled)
                    {
                        ZoomView(((float)e.Delta)/4800f, false);
                        presentTarget.graphicWindow.SetViewChangeFlag(this.presentTarget.index);
                    }
                    presentTarget.graphicWindow.OnMouseWheel(sender, e);
                }
            }
            #endregion // handling camra related mouse events

            #region EyeUpVector Calculation /////////////////////////
            /// <summary>
            /// Builds an up vector perpendicular to the eye direction with world Y as the
            /// reference. The sign of vUpHint.Y picks +Y or -Y, right = reference × eyeDir, and up
            /// = eyeDir × right. When the eye looks straight along Y, the hint's Y component is
            /// dropped and world Z is used if nothing remains.
            /// </summary>
            public Vector3 GetEyeUpVector_Obselete1(Vector3 vEyePt, Vector3 vLookPt, Vector3 vUpHint)
            {
                Vector3 eyeDir = vLookPt - vEyePt;
                eyeDir.Normalize();

                Vector3 vRightVector;
                if(eyeDir.X != 0 || eyeDir.Z != 0)
                {
                    if(vUpHint.Y > 0f)
                        vRightVector = Vector3.Cross(new Vector3(0, 1, 0), eyeDir);
                    else if(vUpHint.Y < 0f)
                        vRightVector = Vector3.Cross(new Vector3(0, -1, 0), eyeDir);
                    else
                    {
                        vRightVector = Vector3.Cross(vUpHint, eyeDir);
                        if(My3DUtil.TwoVectorsAlligned(vUpHint, eyeDir))
                            vRightVector = Vector3.Cross(new Vector3(0, 1, 0), eyeDir);
                    }
                }
                else // for direct top & bottom view
                {
                    vUpHint.Y = 0;
                    if(vUpHint == Vector3.Empty)
                        vUpHint = new Vector3(0, 0, 1);
                    vRightVector = Vector3.Cross(vUpHint, eyeDir);
                }
                Vector3 fixedEyeUpVector = Vector3.Cross(eyeDir, vRightVector);
                fixedEyeUpVector.Normalize();
                
                return fixedEyeUpVector;
            }

            /// <summary>
            /// Does the same as the method above but takes the target's vFixedEyeUp as the
            /// reference in place of world Y. It detects a view along that axis by an exact zero
            /// cross product.
            /// </summary>
            public Vector3 GetEyeUpVector_Obselete(Vector3 vEyePt, Vector3 vLookPt, Vector3 vUpHint)
            {
                Vector3 eyeDir = vLookPt - vEyePt;
                eyeDir.Normalize();
                Vector3 vRightVector;
                if(Vector3.Cross(eyeDir, presentTarget.vFixedEyeUp) != Vector3.Empty)
                {
                    if(Vector3.Dot(vUpHint, presentTarget.vFixedEyeUp) > 0f)
                        vRightVector = Vector3.Cross(presentTarget.vFixedEyeUp, eyeDir);
                    else if(Vector3.Dot(vUpHint, presentTarget.vFixedEyeUp) < 0f)
                        vRightVector = Vector3.Cross(-presentTarget.vFixedEyeUp, eyeDir);
                    else
                    {
                        vRightVector = Vector3.Cross(vUpHint, eyeDir);
                        if(My3DUtil.TwoVectorsAlligned(vUpHint, eyeDir))
                            vRightVector = Vector3.Cross(presentTarget.vFixedEyeUp, eyeDir);
                    }
                }
                else // for direct top & bottom view
                {
                    if(My3DUtil.TwoVectorsAlligned(vUpHint, presentTarget.vFixedEyeUp))
                        vUpHint = new Vector3(0, 0, 1);
                    vRightVector = Vector3.Cross(vUpHint, eyeDir);
                }
                Vector3 fixedEyeUpVector = Vector3.Cross(eyeDir, vRightVector);
                fixedEyeUpVector.Normalize();
                
                return fixedEyeUpVector;
            }

            /// <summary>
            /// Returns the part of vFixedEyeUp perpendicular to the view line: right = fixedUp ×
            /// eyeDir, then up = eyeDir × right, normalized. The sign of the hint's dot product
            /// with fixedUp picks +fixedUp or -fixedUp, so a camera that is upside down stays that
            /// way. For an eye at (0, 0, -10) looking at the origin with fixedUp and hint (0, 1,
            /// 0): eyeDir (0, 0, 1), right (1, 0, 0), up (0, 1, 0).
            /// </summary>
            public static Vector3 GetEyeUpVector(Vector3 vEyePt, Vector3 vLookPt, Vector3 vUpHint, Vector3 vFixedEyeUp)
            {
                Vector3 eyeDir = vLookPt - vEyePt;
                eyeDir.Normalize();
                Vector3 vRightVector;
                if(!My3DUtil.TwoVectorsAlligned(eyeDir, vFixedEyeUp))
                {
                    if(Vector3.Dot(vUpHint, vFixedEyeUp) > 0f)
                        vRightVector = Vector3.Cross(vFixedEyeUp, eyeDir);
                    else if(Vector3.Dot(vUpHint, vFixedEyeUp) < 0f)
                        vRightVector = Vector3.Cross(-vFixedEyeUp, eyeDir);
                    else
                    {
                        // A hint perpendicular to fixedUp is used directly. If that hint also lies
                        // along the view line, fixedUp is used instead.
                        vRightVector = Vector3.Cross(vUpHint, eyeDir);
                        if(My3DUtil.TwoVectorsAlligned(vUpHint, eyeDir))
                            vRightVector = Vector3.Cross(vFixedEyeUp, eyeDir);
                    }
                }
                else // for direct top & bottom view
                {
                    // When looking along fixedUp, the hint alone sets the right vector. If the
                    // hint is aligned too, the cross product is degenerate and the check below
                    // catches it.
                    vRightVector = Vector3.Cross(vUpHint, eyeDir);
                }
                Vector3 eyeUpVector = Vector3.Cross(eyeDir, vRightVector);
                eyeUpVector.Normalize();
                bool normalizable = true;
                // A degenerate cross product can leave NaN, infinite or non-unit components after
                // Normalize. Any result more than 0.001 away from unit length is replaced by the
                // world axis on which eyeDir has the smallest component: eyeDir (0, 1, 0) yields
                // (1, 0, 0).
                if(float.IsNaN(eyeUpVector.X) || float.IsNaN(eyeUpVector.Y) || float.IsNaN(eyeUpVector.Z))
                    normalizable = false;
                else if(float.IsInfinity(eyeUpVector.X) || float.IsInfinity(eyeUpVector.Y) || float.IsInfinity(eyeUpVector.Z))
                    normalizable = false;
                else if(Math.Abs(1.0f - eyeUpVector.Length()) > 0.001f)
                    normalizable = false;
                if(!normalizable)
                {
                    if(Math.Abs(eyeDir.X) <= Math.Abs(eyeDir.Y) &&
                        Math.Abs(eyeDir.X) <= Math.Abs(eyeDir.Z))
                        eyeUpVector = new Vector3(1.0f, 0, 0);
                    else if(Math.Abs(eyeDir.Y) <= Math.Abs(eyeDir.X) &&
                        Math.Abs(eyeDir.Y) <= Math.Abs(eyeDir.Z))
                        eyeUpVector = new Vector3(0, 1.0f, 0);
                    else
                        eyeUpVector = new Vector3(0, 0, 1.0f);
                }
                return eyeUpVector;
            }

            
            /// <summary>
            /// Uses the same construction as GetEyeUpVector, with three differences. It tests
            /// alignment by an exact zero cross product, substitutes world Z when the hint lies
            /// along fixedUp, and returns the normalized result with no unit-length check or
            /// fallback axis.
            /// </summary>
            public static Vector3 GetEyeUpVector_1(Vector3 vEyePt, Vector3 vLookPt, Vector3 vUpHint, Vector3 vFixedEyeUp)
            {
                Vector3 eyeDir = vLookPt - vEyePt;
                eyeDir.Normalize();
                Vector3 vRightVector;
                if(Vector3.Cross(eyeDir, vFixedEyeUp) != Vector3.Empty)
                {
                    if(Vector3.Dot(vUpHint, vFixedEyeUp) > 0f)
                        vRightVector = Vector3.Cross(vFixedEyeUp, eyeDir);
                    else if(Vector3.Dot(vUpHint, vFixedEyeUp) < 0f)
                        vRightVector = Vector3.Cross(-vFixedEyeUp, eyeDir);
                    else
                    {
                        vRightVector = Vector3.Cross(vUpHint, eyeDir);
                        if(My3DUtil.TwoVectorsAlligned(vUpHint, eyeDir))
                            vRightVector = Vector3.Cross(vFixedEyeUp, eyeDir);
                    }
                }
                else // for direct top & bottom view
                {
                    if(My3DUtil.TwoVectorsAlligned(vUpHint, vFixedEyeUp))
                        vUpHint = new Vector3(0, 0, 1);
                    vRightVector = Vector3.Cross(vUpHint, eyeDir);
                }
                Vector3 eyeUpVector = Vector3.Cross(eyeDir, vRightVector);
                eyeUpVector.Normalize();
                return eyeUpVector;
            }

            #endregion // EyeUpVector Calculation

        }
        /// <summary>
        /// Tolerance CalculateProjectMatrix uses to treat an orthographic view direction as lying
        /// on a coordinate axis; components below it count as zero.
        /// </summary>
        protected static float ViewDirectionSnapValue = 0.00001f;
        /// <summary>
        /// Starting near and far plane distances given to each new PresentTarget.
        /// </summary>
        public static float defaultNearViewPlanePos = 10.0f;
        public static float defaultFarViewPlanePos = 50000.0f;
		public partial class PresentTarget
		{
			/// <summary>
			/// Slot of this target in the window's BaseChangeFlags array, so it must be below 4.
			/// SelectedPresentTargetIndex and CurrentPresentTargetIndex report it.
			/// </summary>
			public int index;
			public AbstractGraphicWindow graphicWindow;
			public System.Windows.Forms.Control renderTarget;
			public Microsoft.DirectX.Direct3D.Device device;
			/// <summary>
			/// Raised when the device begins resizing.
			/// </summary>
			public bool sceneRefreshingBlocked = false;
			public AbstractGraphicWindow.CursorClerk cursorClerk;
			/// <summary>
			/// Change flag for one target. Setting it to true also marks the window-level flag for
			/// this target's index, while setting it to false clears only the local value.
			/// </summary>
			public class ChangeFlags
			{
				private PresentTarget presentTarget;
				private bool viewChangedInternal = false;
				public bool viewChanged 
				{
					get{ return viewChangedInternal;}
					set
					{ 
						viewChangedInternal = value;
						if(value)
							presentTarget.graphicWindow.SetViewChangeFlag(this.presentTarget.index);
					}
				}

				public ChangeFlags(PresentTarget presentTarget)
				{
					this.presentTarget = presentTarget;
				}

				public void Clear()
				{
					viewChanged = false;
				}
			}
			public AbstractGraphicWindow.PresentTarget.ChangeFlags changeFlags;
            public AbstractGraphicWindow.ViewType viewType = AbstractGraphicWindow.ViewType.Custom;
            public bool showMeshSelected = false;
            public bool showMeshUnselected = true;
            public bool showEdges = false;
            public bool showPolygons = false;
			public bool showVertices = false;
            public bool showBoundingBox = false;

			public AbstractGraphicWindow.ViewNavigateType viewNavigateType = ViewNavigateType.SimpleRotate;
            /// <summary>
            /// Centre in pixels around which SpinView measures the angle swept by the cursor.
            /// </summary>
            public Vector2 viewSpinCircleCenter = new Vector2(0, 0);
            public float viewSpinCircleRadius = 100f;

            public Line line_WD1;
            public Line line_WD2;
            public Line line_Stipple_WD1;
            public Line line_Stipple_WD2;
            public Line line_Dot_WD1;
            public Line line_Dot_WD2;

            /// <summary>
            /// Chooses between the perspective matrix and the width-based orthographic one in
            /// CalculateProjectMatrix. In orthographic mode every view-matrix change also rebuilds
            /// the projection.
            /// </summary>
            public bool orthographicView = false;
            /// <summary>
            /// Field of view in radians (π/4 is 45°). In orthographic mode it also sets the view
            /// width from the eye distance.
            /// </summary>
            public float eyeViewAngle = (float)Math.PI / 4;
            public float nearViewPlanePos = defaultNearViewPlanePos;
            public float currentNearViewPlanePos = defaultNearViewPlanePos;
            public float farViewPlanePos = defaultFarViewPlanePos;
            public float fAspect = 0f;
            public Vector3 vEyePt = new Vector3();
            public Vector3 vEyeLookAtPt = new Vector3();
            public Vector3 vEyeUp = new Vector3();
            public Vector3 vFixedEyeUp = new Vector3();
            /// <summary>
            /// Set after CalculateProjectMatrix moves the eye to keep an axis-aligned orthographic
            /// view in front of the near plane.
            /// </summary>
            public bool vEyePtCorrectedOnOrthographicView = false;
            public Microsoft.DirectX.Matrix matProj;
            public Microsoft.DirectX.Matrix matView;
            /// <summary>
            /// Back-buffer size cached on each device reset. The outer backBufferWidth property
            /// reads the live device value instead.
            /// </summary>
            public int backBufferWidth = 0;
            public int backBufferHeight = 0;
            public bool gridVisible = true;
            public bool orthographicGridVisible = false;
            public Vector3 gridStartPt = Vector3.Empty;
            public int numGridH = 0;
            public int numGridV = 0;
            public double gridSpaceH = 0.0;
            public double gridSpaceV = 0.0; 
            /// <summary>
            /// Hiding or showing the target toggles the control's Visible property, and
            /// isInMultyWindowDisplay reads it back.
            /// </summary>
            public bool hidden
            {
                set{renderTarget.Visible = !value;} 
                get{return !renderTarget.Visible;}
            }
            public bool deviceResetting = false;
            public bool active = false;

            /// <summary>
            /// Runs the two-argument constructor first, then creates changeFlags before the device.
            /// Device creation ends in device_DeviceReset, which calls HookMouseEvent and reads
            /// cursorClerk, so cursorClerk must already be set at that point.
            /// </summary>
            public PresentTarget(AbstractGraphicWindow graphicWindow, System.Windows.Forms.Control renderTarget,
                int adapterOrdinal, Microsoft.DirectX.Direct3D.DeviceType deviceType, Microsoft.DirectX.Direct3D.CreateFlags createFlags,
				Microsoft.DirectX.Direct3D.PresentParameters presentParameters) : this(graphicWindow, renderTarget)
            {
				this.changeFlags = new ChangeFlags(this);
				CreateDevice(adapterOrdinal, deviceType, createFlags, presentParameters);
                active = false;
            }

            /// <summary>
            /// Copies the caller's present parameters field by field but sizes the back buffer from
            /// the render target's client rectangle and binds the target as DeviceWindow, so the
            /// caller's size and window are not used. An existing device is disposed first, which
            /// raises the Disposing handler hooked in OnDeviceCreated and so DeleteDeviceObjects,
            /// before the new device exists.
            /// </summary>
            public void CreateDevice(int adapterOrdinal, Microsoft.DirectX.Direct3D.DeviceType deviceType, 
				Microsoft.DirectX.Direct3D.CreateFlags createFlags, Microsoft.DirectX.Direct3D.PresentParameters presentParameters)
			{
				Microsoft.DirectX.Direct3D.PresentParameters presParamsIn = 	new Microsoft.DirectX.Direct3D.PresentParameters();
				presParamsIn.ForceNoMultiThreadedFlag = presentParameters.ForceNoMultiThreadedFlag;
				presParamsIn.Windowed = presentParameters.Windowed;
				presParamsIn.BackBufferCount = presentParameters.BackBufferCount;
				presParamsIn.MultiSample = presentParameters.MultiSample;
				presParamsIn.MultiSampleQuality = presentParameters.MultiSampleQuality;
				presParamsIn.SwapEffect = presentParameters.SwapEffect;
				presParamsIn.EnableAutoDepthStencil = presentParameters.EnableAutoDepthStencil;
				presParamsIn.AutoDepthStencilFormat = presentParameters.AutoDepthStencilFormat;
				presParamsIn.PresentFlag = presentParameters.PresentFlag;
				presParamsIn.BackBufferWidth = renderTarget.ClientRectangle.Right - renderTarget.ClientRectangle.Left;
				presParamsIn.BackBufferHeight = renderTarget.ClientRectangle.Bottom - renderTarget.ClientRectangle.Top;
				presParamsIn.BackBufferFormat = presentParameters.BackBufferFormat;
				presParamsIn.FullScreenRefreshRateInHz = presentParameters.FullScreenRefreshRateInHz;
				presParamsIn.PresentationInterval = presentParameters.PresentationInterval;
				presParamsIn.DeviceWindow = renderTarget;
				if(device != null)
					device.Dispose();
                this.device = new Device(adapterOrdinal, deviceType, (System.Windows.Forms.Control)renderTarget, createFlags, 
					new Microsoft.DirectX.Direct3D.PresentParameters[]{presParamsIn});
				this.OnDeviceCreated();
			}
            /// <summary>
            /// Creates six Line objects: solid, stipple and dot, each in widths 1 and 2. It then
            /// hooks the device lifetime events and calls the reset handler directly, so the first
            /// render states, projection and mouse hooks are set without waiting for a real reset.
            /// It adds the handlers each time it runs, so it belongs once to each new device.
            /// </summary>
            public void OnDeviceCreated()
            {
                line_WD1 = new Line(device);
                line_WD1.Width = 1f;
                line_WD2 = new Line(device);
                line_WD2.Width = 2f;
                line_Stipple_WD1 = new Line(device);
                line_Stipple_WD1.Width = 1f;
                line_Stipple_WD1.Pattern = AbstractGraphicWindow.StippleLinePatter;
                line_Stipple_WD1.PatternScale = 1f;
                line_Stipple_WD2 = new Line(device);
                line_Stipple_WD2.Width = 2f;
                line_Stipple_WD2.Pattern = AbstractGraphicWindow.StippleLinePatter;
                line_Stipple_WD2.PatternScale = 1f;
                line_Dot_WD1 = new Line(device);
                line_Dot_WD1.Width = 1f;
                line_Dot_WD1.Pattern = AbstractGraphicWindow.DotLinePattern;
                line_Dot_WD2 = new Line(device);
                line_Dot_WD2.Width = 2f;
                line_Dot_WD2.Pattern = AbstractGraphicWindow.DotLinePattern;

                device.DeviceLost += new System.EventHandler(device_DeviceLost);
                device.DeviceReset += new System.EventHandler(device_DeviceReset);
                device.DeviceResizing += new System.ComponentModel.CancelEventHandler(device_DeviceResizing);
                device.Disposing += new System.EventHandler(device_Disposing);
                device_DeviceReset(device, null);
            }

            private void device_DeviceLost(object sender, System.EventArgs e)
            {
                graphicWindow.InvalidateDeviceObjects(sender, e);
            }
            /// <summary>
            /// Runs after each device reset and once at creation, with deviceResetting true for the
            /// duration. The window restores its own resources first. Ambient light, the projection
            /// (which recomputes the aspect from the new buffer size) and the cached buffer size
            /// are refreshed before the fixed render states.
            /// </summary>
            private void device_DeviceReset(object sender, System.EventArgs e)
            {
                deviceResetting = true;
                graphicWindow.RestoreDeviceObjects(this);
                device.RenderState.Ambient = graphicWindow.globalAmbientColor;
                SetProjectionMatrix(nearViewPlanePos, farViewPlanePos, eyeViewAngle);
                backBufferWidth = device.PresentationParameters.BackBufferWidth;
                backBufferHeight = device.PresentationParameters.BackBufferHeight;

                // With vertex colour off and every material source set to Material, lighting takes
                // its colours from the device material and not from per-vertex colours.
                device.RenderState.ColorVertex = false;

                device.RenderState.DiffuseMaterialSource = ColorSource.Material;
                device.RenderState.AmbientMaterialSource = ColorSource.Material;
                device.RenderState.EmissiveMaterialSource = ColorSource.Material;
                device.RenderState.SpecularMaterialSource = ColorSource.Material;
                
                // Stage 0 multiplies the texture colour and alpha by the lit colour from the
                // previous stage (Current).
                device.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
                device.TextureState[0].ColorArgument2 = TextureArgument.Current;
                device.TextureState[0].ColorOperation = TextureOperation.Modulate;
                device.TextureState[0].AlphaOperation = TextureOperation.Modulate;

                device.TextureState[0].AlphaArgument1  = TextureArgument.TextureColor;
                device.TextureState[0].AlphaArgument2  = TextureArgument.Current;


                device.SamplerState[0].MinFilter = TextureFilter.Linear;    // Linear min filter
                device.SamplerState[0].MagFilter = TextureFilter.Linear;    // Linear mag filter
                device.SamplerState[0].MipFilter = TextureFilter.Linear;    // Linear mip filter
                // Wrap addressing repeats the texture for coordinates outside 0 to 1.
                device.SamplerState[0].AddressU  = TextureAddress.Wrap;
                device.SamplerState[0].AddressV  = TextureAddress.Wrap;

                // Triangles that appear counter-clockwise on screen are discarded, so front faces
                // must be wound clockwise.
                device.RenderState.CullMode = Cull.CounterClockwise;
                device.RenderState.Lighting = true;
                device.RenderState.ZBufferEnable = true;
                device.RenderState.ZBufferWriteEnable = true;
                device.RenderState.DitherEnable = true;
                device.RenderState.SpecularEnable = false;
                device.RenderState.FillMode = FillMode.Solid;
                
                // Renormalizes normals after transformation, so scaled world matrices still light
                // correctly.
                device.RenderState.NormalizeNormals = true;

                // This runs on every reset, but HookMouseEvent detaches the handlers before
                // attaching them, so handlers do not pile up.
                HookMouseEvent();
                deviceResetting = false;
            }
            /// <summary>
            /// Blocks scene refreshing and lets the window react before Direct3D resets the device,
            /// passing the CancelEventArgs through to EnvironmentResized.
            /// </summary>
            private void device_DeviceResizing(object sender, System.ComponentModel.CancelEventArgs e)
            {
                sceneRefreshingBlocked = true;
                graphicWindow.EnvironmentResized(sender, e);
                graphicWindow.OnViewChanged();
            }

            private void device_Disposing(object sender, System.EventArgs e)
            {
                graphicWindow.DeleteDeviceObjects(sender, e);
            }

            /// <summary>
            /// Tells the window, and the selected-target hook when this is the selected target.
            /// Setting changeFlags.viewChanged also marks the window-level flag for this index.
            /// </summary>
            private void renderTarget_Resize(object sender, System.EventArgs e)
            {
                graphicWindow.OnResize(sender, e);
                if(this == graphicWindow.selectedPresentTarget)
                    graphicWindow.OnSelectedPresentTargetResized();
                changeFlags.viewChanged = true;
            }
			
			/// <summary>
			/// Only becoming visible marks the view as changed; hiding does not.
			/// </summary>
			private void renderTarget_VisibleChanged(object sender, System.EventArgs e)
			{
                if(((System.Windows.Forms.Control)sender).Visible)
                    changeFlags.viewChanged = true;
			}
            private void renderTarget_Move(object sender, System.EventArgs e)
            {
                if(this == graphicWindow.selectedPresentTarget)
                    graphicWindow.OnSelectedPresentTargetMoved();
            }
            /// <summary>
            /// Both focus changes clear the clerk's button-down flags, so a button released while
            /// focus was elsewhere does not leave a drag running. Losing focus also lets the window
            /// reset its cursor.
            /// </summary>
            private void renderTarget_GotFocus(object sender, System.EventArgs e)
            {
                cursorClerk.mouseLeftBtnDown = false;
                cursorClerk.mouseRightBtnDown = false;
                cursorClerk.mouseMiddleBtnDown = false;
            }

            private void renderTarget_LostFocus(object sender, System.EventArgs e)
            {
                graphicWindow.ResetRenderWindowCursor(this);
                cursorClerk.mouseLeftBtnDown = false;
                cursorClerk.mouseRightBtnDown = false;
                cursorClerk.mouseMiddleBtnDown = false;
            }
            private void renderTarget_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
            {
                graphicWindow.Refresh3DEvironment();
            }

            /// <summary>
            /// Builds a matrix whose rows are the camera's right (v2), up (v3) and forward (v1)
            /// axes, translated to vPivot, so local X, Y and Z follow the screen at the pivot. It
            /// returns null in three cases. The pivot is behind the eye and that is not allowed,
            /// the eye and look-at coincide, or the up vector lies along the view, because
            /// Normalize then cannot give unit length.
            /// </summary>
            public ReferenceMatrix CreateScreenViewMatrix(Vector3 vPivot, bool pivotPtBehindScrAllowed)
            {
                // A negative dot product means the pivot lies behind the plane through the eye
                // perpendicular to the view.
                if(!pivotPtBehindScrAllowed && Vector3.Dot(vEyeLookAtPt - vEyePt, vPivot - vEyePt) < 0)
                    return null;
                Matrix screenOutMatrix = Matrix.Translation(vPivot);
                Vector3 v1 = vEyeLookAtPt - vEyePt;
                v1.Normalize();
                if(Math.Abs(1 - v1.Length()) > 0.1f)
                    return null;
                Vector3 v2 = Vector3.Cross(vEyeUp, v1);
                v2.Normalize();
                if(Math.Abs(1 - v2.Length()) > 0.1f)
                    return null;
                Vector3 v3 = Vector3.Cross(v1, v2);
                screenOutMatrix.M11 = v2.X;
                screenOutMatrix.M12 = v2.Y;
                screenOutMatrix.M13 = v2.Z;
                screenOutMatrix.M21 = v3.X;
                screenOutMatrix.M22 = v3.Y;
                screenOutMatrix.M23 = v3.Z;
                screenOutMatrix.M31 = v1.X;
                screenOutMatrix.M32 = v1.Y;
                screenOutMatrix.M33 = v1.Z;
                return new ReferenceMatrix(screenOutMatrix);
            }
			


            /// <summary>
            /// Stores the planes and angle and resets currentNearViewPlanePos to the near plane. It
            /// then recomputes the aspect from the device back buffer (800x600 gives 1.333) and
            /// rebuilds the projection, so the device must exist.
            /// </summary>
            public void SetProjectionMatrix(float nearViewPlanePosNew, float farViewPlanePosNew, float eyeViewAngleNew)
            {
                this.nearViewPlanePos = nearViewPlanePosNew;
                this.farViewPlanePos = farViewPlanePosNew;
                this.eyeViewAngle = eyeViewAngleNew;
                this.currentNearViewPlanePos = this.nearViewPlanePos;
                fAspect = ((float)device.PresentationParameters.BackBufferWidth) / device.PresentationParameters.BackBufferHeight;
                CalculateProjectMatrix(orthographicView);
            }
            
            /// <summary>
            /// Stores the camera vectors and sends a left-handed look-at matrix to the device. The
            /// orthographic projection depends on the eye position, so it is rebuilt here too,
            /// while a perspective projection does not change with the camera.
            /// </summary>
            public void CalculateViewMatrix(Microsoft.DirectX.Vector3 vNewEyePoint, Microsoft.DirectX.Vector3 vNewLookAtPoint, Microsoft.DirectX.Vector3 vNewEyeUp)
            {
                vEyePt = vNewEyePoint;
                vEyeLookAtPt = vNewLookAtPoint;
                vEyeUp = vNewEyeUp;
                matView = Matrix.LookAtLH(vEyePt, vEyeLookAtPt, vEyeUp);
                device.Transform.View = matView;
                if(orthographicView)
                    CalculateProjectMatrix(orthographicView);
            }
            /// <summary>
            /// The projection type follows this target's orthographicView field, and the result is
            /// written to matProj and the device.
            /// </summary>
            public void CalculateProjectMatrix(bool forOrthographicView)
            {
                Matrix matProjNew;
                if(orthographicView)
                {
                    bool viewToLeft = false;
                    bool viewToRight = false;
                    bool viewToFront = false;
                    bool viewToBack = false;
                    bool viewToTop = false;
                    bool viewToBotoom = false;
                    Vector3 vEyeDir = vEyeLookAtPt - vEyePt;
                    vEyeDir.Normalize();
                    float temp = AbstractGraphicWindow.ViewDirectionSnapValue;
                    // A direction counts as axis-aligned when its two other components are below
                    // ViewDirectionSnapValue: (0.999999, 0.000001, 0) looks along X. The six flags
                    // record the axis and sign, and any one of them triggers the plane check
                    // below.
                    if(Math.Abs(vEyeDir.Y) < temp && Math.Abs(vEyeDir.Z) < temp)
                    {
                        viewToLeft = vEyeDir.X > 0;
                        viewToRight = !viewToLeft;
                    }
                    else if(Math.Abs(vEyeDir.X) < temp && Math.Abs(vEyeDir.Z) < temp)
                    {
                        viewToFront = vEyeDir.Y > 0;
                        viewToBack = !viewToFront;
                    }
                    else if(Math.Abs(vEyeDir.X) < temp && Math.Abs(vEyeDir.Y) < temp)
                    {
                        viewToTop = vEyeDir.Z > 0;
                        viewToBotoom = !viewToTop;
                    }
                    if(viewToLeft || viewToRight || viewToFront || viewToBack || viewToTop || viewToBotoom)
                    {
                        bool viewTranlationRequired = false;
                        Vector3 vEyeLookAtDir = vEyeLookAtPt - vEyePt;
                        
                        vEyeLookAtDir.Normalize();
                        // vPlanePosNew is the eye projected onto the coordinate plane through the
                        // origin that is perpendicular to the view axis. An eye at (50, 3, 4)
                        // looking along -X gives (0, 3, 4).
                        Vector3 vPlanePosNew = vEyePt;
                        if(viewToLeft || viewToRight)
                            vPlanePosNew.X = 0;
                        else if(viewToFront || viewToBack)
                            vPlanePosNew.Y = 0;
                        else if(viewToTop || viewToBotoom)
                            vPlanePosNew.Z = 0;
                        Vector3 vEyePlaneDif = vPlanePosNew - vEyePt;
                        // If that plane is behind the eye or closer than the near plane, the eye
                        // moves back to 1.01 near distances in front of it. The look-at point
                        // moves by the same amount and the far plane grows by that length. With
                        // near 10 and eye (5, 0, 0) looking along -X, the plane is 5 away, so the
                        // eye moves to (10.1, 0, 0) and far grows by 5.1.
                        if(Vector3.Dot(vPlanePosNew - vEyePt, vEyeLookAtDir) < 0) // out of view range
                            viewTranlationRequired = true;
                        else if(vEyePlaneDif.Length() < nearViewPlanePos) // out of view range
                            viewTranlationRequired = true;
                        if(viewTranlationRequired)
                        {
                            Vector3 vEyePtNew = vPlanePosNew - 1.01f * nearViewPlanePos * vEyeLookAtDir;
                            Vector3 translation = vEyePtNew - vEyePt;
                            vEyeLookAtPt += translation;
                            farViewPlanePos += translation.Length();
                            // In orthographic mode CalculateViewMatrix calls back into this
                            // method. That second pass finds the plane 1.01 near distances ahead,
                            // makes no further move, and builds the matrix from the updated eye.
                            CalculateViewMatrix(vEyePtNew, vEyeLookAtPt, vEyeUp);
                            vEyePtCorrectedOnOrthographicView = true;
                        }
                    }
                    // The orthographic width equals what a perspective frustum of the same angle
                    // would show at the look-at distance. Distance 100 and angle π/4 give
                    // 2*100*tan(π/8), about 82.8 units.
                    Vector3 difVector = vEyePt - vEyeLookAtPt;
                    float distanceEyeFromLookAtPt = difVector.Length();
                    float viewWidth = 2.0f * distanceEyeFromLookAtPt * (float)Math.Tan(eyeViewAngle / 2.0f);
                    matProjNew = BuildOrthographicProjectionMatrix(viewWidth, fAspect, nearViewPlanePos, farViewPlanePos);
                }
                else
                {
                     matProjNew = Matrix.PerspectiveFovLH(eyeViewAngle, fAspect, nearViewPlanePos, farViewPlanePos);
                }
                matProj = matProjNew;
                device.Transform.Projection = matProj;
            }

            /// <summary>
            /// Builds a left-handed orthographic matrix centred on the view axis. M11 = 2/viewWidth
            /// maps half the width to ±1, and M22 multiplies that by the aspect, so the visible
            /// height is viewWidth/aspect. M33 and M43 map depths from near to far onto 0 to 1.
            /// Width 80 and aspect 2 give M11 0.025, M22 0.05 and a height of 40; near 10 and far
            /// 110 send z = 10 to 0 and z = 110 to 1.
            /// </summary>
            public static Matrix BuildOrthographicProjectionMatrix(float viewWidth, float fAspect, float nearViewPlanePos, float farViewPlanePos)
            {
                float omega1 = 1.0f / (viewWidth / 2);
                float omega2 = omega1 * fAspect;
                Matrix matProjOrtho_o = Matrix.Identity;
                matProjOrtho_o.M11 = omega1;
                matProjOrtho_o.M22 = omega2;
                matProjOrtho_o.M33 = 1.0f / (farViewPlanePos - nearViewPlanePos);
                matProjOrtho_o.M43 = -nearViewPlanePos / (farViewPlanePos - nearViewPlanePos);
                return matProjOrtho_o;
            }

			/// <summary>
			/// Detaches the clerk's handlers from both the render target and baseForm, then
			/// attaches them to one of the two. Windowed mode listens on the render target,
			/// otherwise baseForm does. Removal works because delegates for the same instance and
			/// method compare equal, so repeated calls leave one subscription. baseForm must not be
			/// null even in windowed mode.
			/// </summary>
			private void HookMouseEvent()
			{
				renderTarget.MouseEnter -= new EventHandler(cursorClerk.OnMouseEnter);
				renderTarget.MouseDown -= new MouseEventHandler(cursorClerk.OnMouseDown);
				renderTarget.MouseUp -= new MouseEventHandler(cursorClerk.OnMouseUp);
				renderTarget.MouseMove -= new MouseEventHandler(cursorClerk.OnMouseMove);
				renderTarget.MouseLeave -= new EventHandler(cursorClerk.OnMousLeave);
				renderTarget.MouseWheel -= new MouseEventHandler(cursorClerk.OnMouseWheel);
                this.graphicWindow.baseForm.MouseEnter -= new EventHandler(cursorClerk.OnMouseEnter);
                this.graphicWindow.baseForm.MouseDown -= new MouseEventHandler(cursorClerk.OnMouseDown);
                this.graphicWindow.baseForm.MouseUp -= new MouseEventHandler(cursorClerk.OnMouseUp);
                this.graphicWindow.baseForm.MouseMove -= new MouseEventHandler(cursorClerk.OnMouseMove);
                this.graphicWindow.baseForm.MouseLeave -= new EventHandler(cursorClerk.OnMousLeave);
                this.graphicWindow.baseForm.MouseWheel -= new MouseEventHandler(cursorClerk.OnMouseWheel);
                if(graphicWindow.IsWindowed)
                {
                    renderTarget.MouseEnter += new EventHandler(cursorClerk.OnMouseEnter);
                    renderTarget.MouseDown += new MouseEventHandler(cursorClerk.OnMouseDown);
                    renderTarget.MouseUp += new MouseEventHandler(cursorClerk.OnMouseUp);
                    renderTarget.MouseMove += new MouseEventHandler(cursorClerk.OnMouseMove);
                    renderTarget.MouseLeave += new EventHandler(cursorClerk.OnMousLeave);
                    renderTarget.MouseWheel += new MouseEventHandler(cursorClerk.OnMouseWheel);
                }
                else
                {
                    this.graphicWindow.baseForm.MouseEnter += new EventHandler(cursorClerk.OnMouseEnter);
                    this.graphicWindow.baseForm.MouseDown += new MouseEventHandler(cursorClerk.OnMouseDown);
                    this.graphicWindow.baseForm.MouseUp += new MouseEventHandler(cursorClerk.OnMouseUp);
                    this.graphicWindow.baseForm.MouseMove += new MouseEventHandler(cursorClerk.OnMouseMove);
                    this.graphicWindow.baseForm.MouseLeave += new EventHandler(cursorClerk.OnMousLeave);
                    this.graphicWindow.baseForm.MouseWheel += new MouseEventHandler(cursorClerk.OnMouseWheel);
                }
                graphicWindow.UpdateView();
			}
		}

		/// <summary>
		/// SelectedPresentTarget receives user input, while CurrentPresentTarget
		/// (currentPresentTargetInternal) is the one the forwarding properties read and write. The
		/// two can differ.
		/// </summary>
		public PresentTarget defaultPresentTarget = null;
		public PresentTarget selectedPresentTarget = null;
        public PresentTarget currentPresentTargetInternal = null;
        protected PresentTarget presentTargetToSelect = null;
		/// <summary>
		/// Every target of the window. Ambient colour and LightObject.Apply write to each device in
		/// this list.
		/// </summary>
		public System.Collections.ArrayList presentTargets = new System.Collections.ArrayList();

        public System.Windows.Forms.Form baseForm;
        /// <summary>
        /// Time recorded in deferedLightAddingTime when a light index is queued.
        /// </summary>
        protected float appTime = 0;
        protected float speedModifier = 1.0f;
        public float SpeedModifier { get {return speedModifier;} }
        /// <summary>
        /// Decides whether HookMouseEvent attaches the mouse handlers to the render target or to
        /// baseForm.
        /// </summary>
        protected virtual bool IsWindowed { get{return true;}}

        protected bool soundDisabled = true;
        public bool SoundDisabled{get{return soundDisabled;}}
        public BaseSoundManager soundManager = null;
        protected bool isMainWindow = false;
        public static float VolumeScaleStatic = 1.0f;
        public float volumeScale = 1.0f;
        /// <summary>
        /// The hook receives the old and new values. Only the main window also publishes the value
        /// to the static VolumeScaleStatic shared by all windows.
        /// </summary>
        public float VolumeScale
        {
            get{return volumeScale;}
            set
            {
                float temp = volumeScale;
                volumeScale = value;
                OnVolumeScaleChanged(temp, volumeScale);
                if(isMainWindow)
                    AbstractGraphicWindow.VolumeScaleStatic = value;
            }
        }
        protected virtual void OnVolumeScaleChanged(float vlomeScalePrev, float volumeScaleCurrent)
        {
        }
        protected bool isSimplyTypeGraphicWindow = false;
        
        /// <summary>
        /// Default light settings that the ResetLightingData methods copy into the working fields
        /// below.
        /// </summary>
        private bool firstLightEnabledDefault;
        private System.Drawing.Color firstLightDefaultColor;
        private System.Drawing.Color firstLightDefaultColorAmbient;
        private System.Drawing.Color firstLightDefaultColorSpecular;
        private bool secondLightEnabledDefault;
        private System.Drawing.Color secondLightDefaultColor;
        private System.Drawing.Color secondLightDefaultColorAmbient;
        private System.Drawing.Color secondLightDefaultColorSpecular;
        private bool thirdLightEnabledDefault;
        private System.Drawing.Color thirdLightDefaultColor;
        private System.Drawing.Color thirdLightDefaultColorAmbient;
        private System.Drawing.Color thirdLightDefaultColorSpecular;
        /// <summary>
        /// Working light settings that the reset, black-out and environment methods write into
        /// lights 0, 1 and 2.
        /// </summary>
        protected bool firstLightEnabled;
        protected System.Drawing.Color firstLightColor;
        protected System.Drawing.Color firstLightColorAmbient;
        protected System.Drawing.Color firstLightColorSpecular;
        protected bool secondLightEnabled;
        protected System.Drawing.Color secondLightColor;
        protected System.Drawing.Color secondLightColorAmbient;
        protected System.Drawing.Color secondLightColorSpecular;
        protected bool thirdLightEnabled;
        protected System.Drawing.Color thirdLightColor;
        protected System.Drawing.Color thirdLightColorAmbient;
        protected System.Drawing.Color thirdLightColorSpecular;
        /// <summary>
        /// ResetLightingDataDir normalizes these in place before copying them into the working
        /// directions.
        /// </summary>
        private Microsoft.DirectX.Vector3 firstLightDefaultDir;
        private Microsoft.DirectX.Vector3 secondLightDefaultDir;
        private Microsoft.DirectX.Vector3 thirdLightDefaultDir;
        protected Microsoft.DirectX.Vector3 firstLightDir;
        protected Microsoft.DirectX.Vector3 secondLightDir;
        protected Microsoft.DirectX.Vector3 thirdLightDir;
        public Microsoft.DirectX.Vector3 FirstLightDir { get{return firstLightDir;}}
        /// <summary>
        /// Dim grey, 55 in each channel, which ResetLightingDataColor restores as the global
        /// ambient.
        /// </summary>
        protected System.Drawing.Color globalAmbientDefaultColor = Color.FromArgb(55, 55, 55);
        private System.Drawing.Color globalAmbientColor;
        /// <summary>
        /// The setter sends the colour to each target that has a device, and device_DeviceReset
        /// applies the stored value again after a reset.
        /// </summary>
        public System.Drawing.Color GlobalAmbientColor
        {
            get{return globalAmbientColor;}
            set
            {
                globalAmbientColor = value;
                foreach(PresentTarget presentTarget in presentTargets)
                {
                    if(presentTarget.device != null)
                        presentTarget.device.RenderState.Ambient = value;
                }
            }
        }

        /// <summary>
        /// Raised by UpdateAllViews just before it calls UpdateView.
        /// </summary>
        protected bool canUpdateAllWindows = false;
        /// <summary>
        /// Returns whether the graphic window being rendered to the first rendering target of the swapchains.
        /// if its value is false, it's being rendered to the second rendering target.
        /// </summary>
        public bool renderingFirstRenderTarget = false;
        /// <summary>
        /// Returns whether the reference device is being used.
        /// </summary>
        public bool referenceDevice = false;
        /// <summary>
        /// For marking whether the number of vertices created by the civilian model builders overs the maximum capability of single 3D mesh.
        /// </summary>
        public bool numberVerticesOverMaxShort = false;
        /// <summary>
        /// For marking whether the automatic device changing (from the hardware to software) is disabled.
        /// </summary>
        public bool changingToSoftWareDeviceDisabled = false;
        /// <summary>
        /// This is flag for making the checking of the number of vertices created by the civilian model builders should be aborted.
        /// </summary>
        protected bool numberVerticesOverMaxShortCheckAbort = false;
        /// <summary>
        /// For marking whether additional rendering device (software) creation was failed.
        /// </summary>
        public bool softwareDeviceFailedToCreate = false;
        /// <summary>
        /// Just for marking that rendering method of the graphic window was overloaded.
        /// </summary>
        public bool renderingOverLoaded;
        /// <summary>
        /// For marking that (for the case that there is no device object to retreive the width and height for recalculating aspect ratio,
        /// client rectangle width and height instead.
        /// </summary>
        public bool usingNonDeviceRenderParameters = false;
        /// <summary>
        /// The width for render target (client rectangle) when there is no device object to parameters to the client rectangle.
        /// </summary>
        public int nonDevicePresentationParameterWidth = 0;
        /// <summary>
        /// The height for render target (client rectangle) when there is no device object to parameters to the client rectangle.
        /// </summary>
        public int nonDevicePresentationParameterHeight = 0;
        /// <summary>
        /// Returns the stored size when no device is in use. Otherwise it reads the device through
        /// the device property, which belongs to CurrentPresentTarget.
        /// </summary>
        public int PresentationParameterWidth
        {
            get
            {
                if(usingNonDeviceRenderParameters)
                    return nonDevicePresentationParameterWidth;
                return device.PresentationParameters.BackBufferWidth;
            }
        }
        public int PresentationParameterHeight
        {
            get
            {
                if(usingNonDeviceRenderParameters)
                    return nonDevicePresentationParameterHeight;
                return device.PresentationParameters.BackBufferHeight;
            }
        }

        /// <summary>
        /// Overriding this to true stops CursorClerk.OnMouseWheel from zooming, while the wheel
        /// event is still forwarded to the window.
        /// </summary>
        public virtual bool mouseWheelZoomViewDisabled { get{return false;}}

        /// <summary>
        /// This and the similar properties below forward to CurrentPresentTarget, so they act on
        /// whichever target is current and need one to be set.
        /// </summary>
        public bool showMeshSelected 
        {
            set{CurrentPresentTarget.showMeshSelected = value;} 
            get{return CurrentPresentTarget.showMeshSelected;}
        }
        public bool showMeshUnselected 
        {
            set{CurrentPresentTarget.showMeshUnselected = value;} 
            get{return CurrentPresentTarget.showMeshUnselected;}
        }
        public bool showEdges 
        {
            set{CurrentPresentTarget.showEdges = value;} 
            get{return CurrentPresentTarget.showEdges;}
        }
        public bool showPolygons
        {
            set{CurrentPresentTarget.showPolygons = value;} 
            get{return CurrentPresentTarget.showPolygons;}
        }
        public bool showVertices
        {
            set{CurrentPresentTarget.showVertices = value;} 
            get{return CurrentPresentTarget.showVertices;}
        }
        public bool showBoundingBox
        {
            set{CurrentPresentTarget.showBoundingBox = value;} 
            get{return CurrentPresentTarget.showBoundingBox;}
        }
        /// <summary>
        /// Unlike its neighbours, this forwards to selectedPresentTarget and not to
        /// CurrentPresentTarget.
        /// </summary>
        public AbstractGraphicWindow.ViewNavigateType viewNavigateType 
        {
            set{selectedPresentTarget.viewNavigateType = value;} 
            get{return selectedPresentTarget.viewNavigateType;}
        }


        public Microsoft.DirectX.Vector2 viewSpinCircleCenter
        {
            set{CurrentPresentTarget.viewSpinCircleCenter = value;} 
            get{return CurrentPresentTarget.viewSpinCircleCenter;}
        }
        public float viewSpinCircleRadius
        {
            set{CurrentPresentTarget.viewSpinCircleRadius = value;} 
            get{return CurrentPresentTarget.viewSpinCircleRadius;}
        }
        public Line line_WD1
        { get{return CurrentPresentTarget.line_WD1;} }
        public Line line_WD2
        { get{return CurrentPresentTarget.line_WD2;} }
        public Line line_Stipple_WD1
        { get{return CurrentPresentTarget.line_Stipple_WD1;} }
        public Line line_Stipple_WD2
        { get{return CurrentPresentTarget.line_Stipple_WD2;} }
        public Line line_Dot_WD1
        { get{return CurrentPresentTarget.line_Dot_WD1;} }
        public Line line_Dot_WD2
        { get{return CurrentPresentTarget.line_Dot_WD2;} }

        public bool orthographicView
        {
            set{CurrentPresentTarget.orthographicView = value;} 
            get{return CurrentPresentTarget.orthographicView;}
        }
        /// <summary>
        /// Reverses M11 = 2/viewWidth from BuildOrthographicProjectionMatrix. On a perspective
        /// matrix the same formula gives the view width at distance 1 from the eye.
        /// </summary>
        public float orthographicViewWidth
        {
            get{return 2.0f/matProj.M11;}
        }
        public bool gridVisible
        {
            set{CurrentPresentTarget.gridVisible = value;} 
            get{return CurrentPresentTarget.gridVisible;}
        }
        public bool orthographicGridVisible
        {
            set{CurrentPresentTarget.orthographicGridVisible = value;} 
            get{return CurrentPresentTarget.orthographicGridVisible;}
        }
        public Microsoft.DirectX.Vector3 gridStartPt
        {
            set{CurrentPresentTarget.gridStartPt = value;} 
            get{return CurrentPresentTarget.gridStartPt;}
        }
        public int numGridH
        {
            set{CurrentPresentTarget.numGridH = value;} 
            get{return CurrentPresentTarget.numGridH;}
        }
        public int numGridV
        {
            set{CurrentPresentTarget.numGridV = value;} 
            get{return CurrentPresentTarget.numGridV;}
        }
        public double gridSpaceH
        {
            set{CurrentPresentTarget.gridSpaceH = value;} 
            get{return CurrentPresentTarget.gridSpaceH;}
        }
        public double gridSpaceV
        {
            set{CurrentPresentTarget.gridSpaceV = value;} 
            get{return CurrentPresentTarget.gridSpaceV;}
        }

        public float eyeViewAngle
        {
            set{CurrentPresentTarget.eyeViewAngle = value;} 
            get{return CurrentPresentTarget.eyeViewAngle;}
        }
        public float nearViewPlanePos
        {
            set{CurrentPresentTarget.nearViewPlanePos = value;} 
            get{return CurrentPresentTarget.nearViewPlanePos;}
        }
        public float currentNearViewPlanePos
        {
            set{CurrentPresentTarget.currentNearViewPlanePos = value;} 
            get{return CurrentPresentTarget.currentNearViewPlanePos;}
        }
        public float farViewPlanePos
        {
            set{CurrentPresentTarget.farViewPlanePos = value;} 
            get{return CurrentPresentTarget.farViewPlanePos;}
        }
        public float fAspect
        {
            set{CurrentPresentTarget.fAspect = value;} 
            get{return CurrentPresentTarget.fAspect;}
        }
        public Microsoft.DirectX.Vector3 vEyePt
        {
            set{CurrentPresentTarget.vEyePt = value;} 
            get{return CurrentPresentTarget.vEyePt;}
        }
        public Microsoft.DirectX.Vector3 vEyeLookAtPt
        {
            set{CurrentPresentTarget.vEyeLookAtPt = value;} 
            get{return CurrentPresentTarget.vEyeLookAtPt;}
        }
        public Microsoft.DirectX.Vector3 vEyeUp
        {
            set{CurrentPresentTarget.vEyeUp = value;} 
            get{return CurrentPresentTarget.vEyeUp;}
        }
        public Microsoft.DirectX.Vector3 vFixedEyeUp
        {
            set{CurrentPresentTarget.vFixedEyeUp = value;} 
            get{return CurrentPresentTarget.vFixedEyeUp;}
        }
        public Microsoft.DirectX.Matrix matProj
        {
            set{CurrentPresentTarget.matProj = value;} 
            get{return CurrentPresentTarget.matProj;}
        }
        public Microsoft.DirectX.Matrix matView
        {
            set{CurrentPresentTarget.matView = value;} 
            get{return CurrentPresentTarget.matView;}
        }
        /// <summary>
        /// Reads the live device value, unlike PresentTarget.backBufferWidth, which is cached at
        /// reset.
        /// </summary>
        public int backBufferWidth
        {
            get{return CurrentPresentTarget.device.PresentationParameters.BackBufferWidth;}
        }
        public int backBufferHeight
        {
            get{return CurrentPresentTarget.device.PresentationParameters.BackBufferHeight;}
        }
        /// <summary>
        /// Returns a device which was created in the very begining (as a default device).
        /// </summary>
        public Microsoft.DirectX.Direct3D.Device DefaultDevice { get{ return defaultPresentTarget.device;}}
        /// <summary>
        /// Returns an active device which is rendering at the moment. (hardware or software)
        /// </summary>
        public Microsoft.DirectX.Direct3D.Device device { get{ return CurrentPresentTarget.device;} set{CurrentPresentTarget.device = value;}}
        /// <summary>
        /// Retruns current view type for the current graphic window.
        /// </summary>
        public AbstractGraphicWindow.ViewType WindowViewType 
        {
            set{CurrentPresentTarget.viewType = value;} 
            get{return CurrentPresentTarget.viewType;}
        }

        /// <summary>
        /// Light objects indexed by device light slot; NumLights rebuilds this array.
        /// </summary>
        public LightObject[] lights = null;
        protected int numLights;

        /// <summary>
        /// Replaces the array with new LightObjects and copies each setting from the old light at
        /// the same index. Growing keeps the old settings and adds reset lights, while shrinking
        /// drops the extra ones. The copied values are not sent to the devices here; ApplyLighting
        /// or a later Apply does that.
        /// </summary>
        public int NumLights
        {
            get{ return numLights;}
            set
            { 
                LightObject[] lightsTemp = lights;
                numLights = value;
                lights = new LightObject[numLights];
                for(int i = 0; i < numLights; i++)
                {
                    lights[i] = new LightObject(this, i);
                    if(lightsTemp != null && i < lightsTemp.Length)
                    {
                        LightObject lightSrc = lightsTemp[i];
                        LightObject lightTarg = lights[i];
                        lightTarg.Ambient = lightSrc.Ambient;
                        lightTarg.Attenuation0 = lightSrc.Attenuation0;
                        lightTarg.Attenuation1 = lightSrc.Attenuation1;
                        lightTarg.Attenuation2 = lightSrc.Attenuation2;
                        lightTarg.Deferred = lightSrc.Deferred;
                        lightTarg.Diffuse = lightSrc.Diffuse;
                        lightTarg.Direction = lightSrc.Direction;
                        lightTarg.Enabled = lightSrc.Enabled;
                        lightTarg.Falloff = lightSrc.Falloff;
                        lightTarg.InnerConeAngle = lightSrc.InnerConeAngle;
                        lightTarg.OuterConeAngle = lightSrc.OuterConeAngle;
                        lightTarg.Position = lightSrc.Position;
                        lightTarg.Range = lightSrc.Range;
                        lightTarg.Specular = lightSrc.Specular;
                        lightTarg.Type = lightSrc.Type;
                    }
                }
            }
        }


 
        /// <summary>
        /// For temporal saving of render states.
        /// </summary>
        private bool lightStateSave;
        /// <summary>
        /// Written by SaveRenderStates and read back by RestoreRenderStates. There is one slot for
        /// each state, so saves do not nest.
        /// </summary>
        private bool fogStateSave;
        private Microsoft.DirectX.Direct3D.Cull faceCullingModeSave;
        private Microsoft.DirectX.Direct3D.FillMode fillModeSave;
        /// <summary>
        /// Returns capability description of current device object.
        /// </summary>
        public virtual Microsoft.DirectX.Direct3D.Caps Caps { get {return new Microsoft.DirectX.Direct3D.Caps();}} 





        /// <summary>
        /// Total container for all displayable characters in 3D environment.
        /// </summary>
        private class CharacterManager
        {
            /// <summary>
            /// containedCharacters returns a new list, so callers can remove characters while
            /// iterating it.
            /// </summary>
            public System.Collections.ArrayList characters = new System.Collections.ArrayList();
            public System.Collections.ArrayList containedCharacters 
            {
                get
                {
                    System.Collections.ArrayList list = new System.Collections.ArrayList();
                    foreach(Character character in characters)
                        list.Add(character);
                    return list;
                }
            }

            /// <summary>
            /// Copies the caller's list instead of keeping it, then reports whether any
            /// TerrainCharacter is present; the window stores that in hasTerrainCharacter.
            /// </summary>
            public bool ReplaceCharacters(System.Collections.ArrayList characters)
            {
                this.characters.Clear();
                foreach(Character character in characters)
                    this.characters.Add(character);
                bool hasTerrain = false;
                foreach(Character character in this.characters)
                {
                    if(character is TerrainCharacter)
                    {
                        hasTerrain = true;
                        break;
                    }
                }
                return hasTerrain;
            }
            /// <summary>
            /// ArrayList.Add accepts duplicates. The whole list is scanned again to report whether
            /// a terrain is present.
            /// </summary>
            public bool AddCharacter(Character character)
            {
                this.characters.Add(character);
                bool hasTerrain = false;
                foreach(Character character_1 in this.characters)
                {
                    if(character_1 is TerrainCharacter)
                    {
                        hasTerrain = true;
                        break;
                    }
                }
                return hasTerrain;
            }
            /// <summary>
            /// ArrayList.Remove drops the first matching reference and does nothing if the
            /// character is absent. OnRemovedFromGraphicWindow is still called for any non-null
            /// argument, even one that was not in the list.
            /// </summary>
            public bool RemoveCharacter(Character character)
            {
                this.characters.Remove(character);
                bool hasTerrain = false;
                foreach(Character character_1 in this.characters)
                {
                    if(character_1 is TerrainCharacter)
                    {
                        hasTerrain = true;
                        break;
                    }
                }
                if(character != null)
                    character.OnRemovedFromGraphicWindow();
                return hasTerrain;
            }
            public void Clear()
            {
                this.characters.Clear();
            }
            /// <summary>
            /// Returns the first live character whose characterID and meshID match. A
            /// StandardCharacter must also match the palette modifier by exact float equality.
            /// excludeCharacter and CurveCharacter instances are skipped, and null is returned when
            /// nothing qualifies.
            /// </summary>
            public Character FindSameGenericTypeCharacter(int characterID, int meshID, float meshPaletteEntriesModifier, Character excludeCharacter)
            {
                if(this.characters != null)
                {
                    foreach(Character character_1 in this.characters)
                    {
                        if(character_1 != null && !character_1.disposed && character_1.characterID == characterID && character_1.meshID == meshID)
                        {
                            if(!(character_1 is StandardCharacter) ||
                                character_1.meshPaletteEntriesModifier == meshPaletteEntriesModifier)
                            {
                                if(character_1 != excludeCharacter && !(character_1 is CurveCharacter))
                                    return character_1;
                            }
                        }
                    }
                }
                return null;
            }
            public System.Collections.ArrayList GetTerrainCharacters()
            {
                System.Collections.ArrayList terrains = new System.Collections.ArrayList();
                foreach(Character character in this.characters)
                {
                    if(character is TerrainCharacter)
                        terrains.Add(character);
                }
                return terrains;
            }
            /// <summary>
            /// Stops at the first character that reports using the whole container.
            /// </summary>
            public bool IsTheWholeTextureCharacterUsed(TextureContainerCharacter txCharacter)
            {
                bool result = false;
                foreach(Character character_1 in this.characters)
                {
                    if(character_1.UsingWholeTextureContainer(txCharacter))
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
            public bool IsTextureCharacterInUse(TextureContainerCharacter.TexturePack txPack)
            {
                bool result = false;
                foreach(Character character_1 in this.characters)
                {
                    if(character_1.UsingTexturePack(txPack))
                    {
                        result = true;
                        break;
                    }
                }
                return result;
            }
        }
        private CharacterManager characterManager = new CharacterManager();

        // Since Terrain charecter must get be accessed instantly and frequently, accessing such characters from whole characters must be avoided.
        // So we have this flag field for marking whether someting we should contain terrain charcters.
        private bool hasTerrainCharacter = false;
        /// <summary>
        /// Returns whether the containedCharacters conatiner contains terrain character.
        /// </summary>
        public bool HasTerrainCharacter{get{return hasTerrainCharacter;}}
        /// <summary>
        /// Height that GroundHeightField reports where no terrain gives a value.
        /// </summary>
        public virtual float defaultTerrainHeight{get{return 0.0f;}}

        /// <summary>
        /// For retrieving all contained character instances for pursose of checking before disposing them
        /// </summary>
        public System.Collections.ArrayList containedCharacters { get{return characterManager.containedCharacters;}}

        // Note that this methods should be called only for loading data to newly created graphic window.
        // For other cases, graphic window must not be empty. If you need to remove the all contents, call ClearContainedCharacters.
        public void ReplaceCharacters(System.Collections.ArrayList characters)
        {
            hasTerrainCharacter = characterManager.ReplaceCharacters(characters);
        }
        public void AddCharacter(Character character)
        {
            hasTerrainCharacter = characterManager.AddCharacter(character);
        }
        public void RemoveCharacter(Character character)
        {
            hasTerrainCharacter = characterManager.RemoveCharacter(character);
        }

        /// <summary>
        /// Unlike RemoveCharacter, clearing does not call OnRemovedFromGraphicWindow on the removed
        /// characters.
        /// </summary>
        public void ClearContainedCharacters()
        {
            characterManager.Clear();
            hasTerrainCharacter = false;
        }
        public virtual Character SelectedCharacter { get{return null;} set{}}


        /// <summary>
        /// Waiting for wainning method of canceling render without break current event thread (without freezing mouse buttons).
        /// </summary>
        public void WaitUntilCurrentRenderingFinish()
        {
            // Polls every 100 ms until both isRendering and refreshing are false.
            while(IsRendering)
                System.Threading.Thread.Sleep(100);
        }

        protected bool isRendering = false;
        /// <summary>
        /// Retruns whether the graphic window is refreshing or not.
        /// </summary>
        protected bool refreshing = false;
        public bool IsRendering { get{return isRendering || refreshing;}}

        protected void ResetLightingData()
        {
            ResetLightingDataColor();
            ResetLightingDataDir();
        }
        /// <summary>
        /// The defaults are normalized in place, so they stay unit length after the copy as well.
        /// </summary>
        protected void ResetLightingDataDir()
        {
            firstLightDefaultDir.Normalize();
            secondLightDefaultDir.Normalize();
            thirdLightDefaultDir.Normalize();
            firstLightDir = firstLightDefaultDir;
            secondLightDir = secondLightDefaultDir;
            thirdLightDir = thirdLightDefaultDir;
        }
        /// <summary>
        /// Copies each default colour and enable flag into the working fields and restores the
        /// global ambient; nothing reaches a device here.
        /// </summary>
        protected void ResetLightingDataColor()
        {
            firstLightEnabled = firstLightEnabledDefault;
            firstLightColor = firstLightDefaultColor;
            firstLightColorAmbient = firstLightDefaultColorAmbient;
            firstLightColorSpecular = firstLightDefaultColorSpecular;
            //
            secondLightEnabled = secondLightEnabledDefault;
            secondLightColor = secondLightDefaultColor;
            secondLightColorAmbient = secondLightDefaultColorAmbient;
            secondLightColorSpecular = secondLightDefaultColorSpecular;
            //
            thirdLightEnabled = thirdLightEnabledDefault;
            thirdLightColor = thirdLightDefaultColor;
            thirdLightColorAmbient = thirdLightDefaultColorAmbient;
            thirdLightColorSpecular = thirdLightDefaultColorSpecular;
            //
            globalAmbientColor = globalAmbientDefaultColor;
        }
        /// <summary>
        /// Turns the colours of the three lights black and the global ambient white, so after
        /// applying, shading comes from the ambient term alone. Enable flags are left as they are.
        /// </summary>
        protected void BlackOutLightingDataColor()
        {
            Color blackColor = Color.Black;
            firstLightColor = blackColor;
            firstLightColorAmbient = blackColor;
            firstLightColorSpecular = blackColor;
            secondLightColor = blackColor;
            secondLightColorAmbient = blackColor;
            secondLightColorSpecular = blackColor;
            thirdLightColor = blackColor;
            thirdLightColorAmbient = blackColor;
            thirdLightColorSpecular = blackColor;
            globalAmbientColor = Color.White;
        }
        /// <summary>
        /// Returns at once unless there are at least eight lights. Otherwise it resets environment
        /// lighting, then makes light 0 a directional light with black diffuse and specular and
        /// white ambient. It disables the others and commits each light immediately.
        /// </summary>
        public void SetFullLighting()
        {
            if(lights.Length < 8)
                return;
            this.SetEnvironmentLighting(true);
            for(int i = 0; i < lights.Length; i++)
            {
                LightObject light = lights[i];
                if(i < 1)
                {
                    light.Enabled = true;
                    light.Type = LightType.Directional;
                    light.Diffuse = Color.Black;
                    light.Ambient = Color.White;
                    light.Specular = Color.Black;
                    Vector3 direction = Vector3.Empty;
                    if(i == 0)
                        direction = new Vector3(-1f, -1f, 1f);
                    if(i == 1)
                        direction = new Vector3(1f, -1f, 1f);
                    else if(i == 2)
                        direction = new Vector3(1f, -1f, -1f);
                    else if(i == 3)
                        direction = new Vector3(-1f, -1f, -1f);
                    else if(i == 4)
                        direction = new Vector3(-1f, 1f, 1f);
                    else if(i == 5)
                        direction = new Vector3(1f, 1f, 1f);
                    else if(i == 6)
                        direction = new Vector3(1f, 1f, -1f);
                    else if(i == 7)
                        direction = new Vector3(-1f, 1f, -1f);
                    light.Direction = direction;
                }
                else
                {
                    light.Enabled = false;
                }
                light.Apply(false);
            }
        }
        /// <summary>
        /// Disables lights from index 3 up and clears their directions. It then resets the three
        /// working directions to the defaults, applies them and their enable flags to lights 0 to
        /// 2, and commits all lights, so lights must hold at least three entries.
        /// </summary>
        public void ResetLightDirections()
        {
            if(lights != null)
            {
                for(int i = 3; i < lights.Length; i++)
                {
                    LightObject light = lights[i];
                    light.Type = LightType.Directional;
                    light.Direction = Vector3.Empty;
                    light.Enabled = false;
                }
            }
            ResetLightingDataDir();
            LightObject firstLight = lights[0];
            firstLight.Enabled = firstLightEnabled;
            firstLight.Type = LightType.Directional;
            firstLightDir.Normalize();
            firstLight.Direction = firstLightDir;
            LightObject secondLight = lights[1];
            secondLight.Enabled = secondLightEnabled;
            secondLight.Type = LightType.Directional;
            secondLightDir.Normalize();
            secondLight.Direction = secondLightDir;
            LightObject thirdLight = lights[2];
            thirdLight.Enabled = thirdLightEnabled;
            thirdLight.Type = LightType.Directional;
            thirdLightDir.Normalize();
            thirdLight.Direction = thirdLightDir;
            foreach(LightObject light in lights)
                light.Apply(false);
        }
        /// <summary>
        /// Clears lights from index 3 up in the same way. It restores the default colours, sends
        /// the ambient to each device, writes the colours and enable flags to lights 0 to 2, and
        /// commits all lights.
        /// </summary>
        public void ResetLightColors()
        {
            if(lights != null)
            {
                for(int i = 3; i < lights.Length; i++)
                {
                    LightObject light = lights[i];
                    light.Type = LightType.Directional;
                    light.Direction = Vector3.Empty;
                    light.Enabled = false;
                }
            }
            ResetLightingDataColor();
            foreach(PresentTarget presentTarget in presentTargets)
            {
                if(presentTarget.device != null)
                    presentTarget.device.RenderState.Ambient = globalAmbientColor;
            }
            LightObject firstLight = lights[0];
            firstLight.Enabled = firstLightEnabled;
            firstLight.Type = LightType.Directional;
            firstLight.Diffuse = firstLightColor;
            firstLight.Ambient = firstLightColorAmbient;
            firstLight.Specular = firstLightColorSpecular;
            LightObject secondLight = lights[1];
            secondLight.Enabled = secondLightEnabled;
            secondLight.Type = LightType.Directional;
            secondLight.Diffuse = secondLightColor;
            secondLight.Ambient = secondLightColorAmbient;
            secondLight.Specular = secondLightColorSpecular;
            LightObject thirdLight = lights[2];
            thirdLight.Enabled = thirdLightEnabled;
            thirdLight.Type = LightType.Directional;
            thirdLight.Diffuse = thirdLightColor;
            thirdLight.Ambient = thirdLightColorAmbient;
            thirdLight.Specular = thirdLightColorSpecular;
            foreach(LightObject light in lights)
                light.Apply(false);
        }


        /// <summary>
        /// Runs the same sequence as ResetLightColors, but with the black-out colours and a white
        /// global ambient.
        /// </summary>
        public void BlackOutLightColors()
        {
            if(lights != null)
            {
                for(int i = 3; i < lights.Length; i++)
                {
                    LightObject light = lights[i];
                    light.Type = LightType.Directional;
                    light.Direction = Vector3.Empty;
                    light.Enabled = false;
                }
            }
            BlackOutLightingDataColor();
            foreach(PresentTarget presentTarget in presentTargets)
            {
                if(presentTarget.device != null)
                    presentTarget.device.RenderState.Ambient = globalAmbientColor;
            }
            LightObject firstLight = lights[0];
            firstLight.Enabled = firstLightEnabled;
            firstLight.Type = LightType.Directional;
            firstLight.Diffuse = firstLightColor;
            firstLight.Ambient = firstLightColorAmbient;
            firstLight.Specular = firstLightColorSpecular;
            LightObject secondLight = lights[1];
            secondLight.Enabled = secondLightEnabled;
            secondLight.Type = LightType.Directional;
            secondLight.Diffuse = secondLightColor;
            secondLight.Ambient = secondLightColorAmbient;
            secondLight.Specular = secondLightColorSpecular;
            LightObject thirdLight = lights[2];
            thirdLight.Enabled = thirdLightEnabled;
            thirdLight.Type = LightType.Directional;
            thirdLight.Diffuse = thirdLightColor;
            thirdLight.Ambient = thirdLightColorAmbient;
            thirdLight.Specular = thirdLightColorSpecular;
            foreach(LightObject light in lights)
                light.Apply(false);
        }

        /// <summary>
        /// With reset true it restores default colours and directions and clears lights from index
        /// 3 up. Either way it then sends the current global ambient to each device and, when a
        /// light array exists, writes the working colours and directions to lights 0 to 2 and
        /// commits all lights.
        /// </summary>
        public void SetEnvironmentLighting(bool reset)
        {
            if(reset)
            {
                ResetLightingData();
                if(lights != null)
                {
                    for(int i = 3; i < lights.Length; i++)
                    {
                        LightObject light = lights[i];
                        light.Type = LightType.Directional;
                        light.Direction = Vector3.Empty;
                        light.Enabled = false;
                    }
                }
            }
            foreach(PresentTarget presentTarget in presentTargets)
            {
                if(presentTarget.device != null)
                    presentTarget.device.RenderState.Ambient = globalAmbientColor;
            }
            if(lights != null)
            {
                LightObject firstLight = lights[0];
                firstLight.Enabled = firstLightEnabled;
                firstLight.Type = LightType.Directional;
                firstLightDir.Normalize();
                firstLight.Direction = firstLightDir;
                firstLight.Diffuse = firstLightColor;
                firstLight.Ambient = firstLightColorAmbient;
                firstLight.Specular = firstLightColorSpecular;
                LightObject secondLight = lights[1];
                secondLight.Enabled = secondLightEnabled;
                secondLight.Type = LightType.Directional;
                secondLightDir.Normalize();
                secondLight.Direction = secondLightDir;
                secondLight.Diffuse = secondLightColor;
                secondLight.Ambient = secondLightColorAmbient;
                secondLight.Specular = secondLightColorSpecular;
                LightObject thirdLight = lights[2];
                thirdLight.Enabled = thirdLightEnabled;
                thirdLight.Type = LightType.Directional;
                thirdLightDir.Normalize();
                thirdLight.Direction = thirdLightDir;
                thirdLight.Diffuse = thirdLightColor;
                thirdLight.Ambient = thirdLightColorAmbient;
                thirdLight.Specular = thirdLightColorSpecular;
                foreach(LightObject light in lights)
                    light.Apply(false);
            }
        }





        /// <summary>
        /// Applies latest light states to the rendering device and current lighting values in case of lighting changes before it.
        /// </summary>
        public void ApplyLighting()
        {
            foreach(LightObject light in lights)
                light.Apply(false);
        }
        /// <summary>
        /// Only ever turns lights on, and only on the device of CurrentPresentTarget. Lights whose
        /// Enabled is false are left as they are on the device.
        /// </summary>
        public void RefreshLightEnable()
        {
            foreach(LightObject light in lights)
                light.RefreshEnable();
        }
        /// <summary>
        /// Returns clones, so later changes to the window's lights do not alter the snapshot.
        /// Building each clone also queues a deferred apply of its index.
        /// </summary>
        public System.Collections.ArrayList RetrieveLights()
        {
            System.Collections.ArrayList list = new ArrayList();
            foreach(LightObject light in lights)
                list.Add(light.Clone());
            return list;
        }
        /// <summary>
        /// Copies settings into the existing lights by position and commits each one. Extra source
        /// entries are ignored, lights beyond the source count keep their settings, and a null list
        /// does nothing.
        /// </summary>
        public void ApplyLights(System.Collections.ArrayList sourceLights)
        {
            if(sourceLights != null)
            {
                for(int i = 0; i < lights.Length; i++)
                {
                    if(i < sourceLights.Count)
                        lights[i].Apply((AbstractGraphicWindow.LightObject)sourceLights[i]);
                }
            }
        }


        /// <summary>
        /// For clearing z-buffer.
        /// </summary>
        public virtual void ClearZBuffer()
        {
        }

        /// <summary>
        /// Returns whether we have character instance for same Generic Type Character as the parameter given.
        /// </summary>
        public Character FindSameGenericTypeCharacter(int characterID, int meshID, float meshPaletteEntriesModifier, Character excludeCharacter)
        {
            return characterManager.FindSameGenericTypeCharacter(characterID, meshID, meshPaletteEntriesModifier, excludeCharacter);
        }


        /// <summary>
        /// Removes all characters instance from graphic window.
        /// </summary>
        /// <param name="checkSaving">Whether we check the altered not-saved state of each characters before removing them.</param>
        public virtual void RemoveAllCharacters(bool checkSaving)
        {
        }

        public PhisicalPoint GroundHeightField(float x, float y, float z)
        {
            return GroundHeightField(new Vector3(x, y, z));
        }

        /// <summary>
        /// Returns renderd heigh value for a given WORLD coordinate to be standing said coordinate.
        /// </summary>
        public virtual PhisicalPoint GroundHeightField(Vector3 vPosition)
        {
            // Asks each terrain for the point under vPosition and keeps the highest height that is
            // not NaN, so overlapping terrains resolve to the top surface; with `<=`, a tie goes
            // to the later terrain. With no terrains, or none giving a height, the result uses
            // defaultTerrainHeight, (0, 1, 0) and null.
            ArrayList terrains = characterManager.GetTerrainCharacters();
            if(terrains.Count > 0)
            {
                PhisicalPoint phisicalPt = new PhisicalPoint(float.MinValue, new Vector3(0, 1, 0), null);
                bool validHeightExists = false;
                foreach(TerrainCharacter terrain in terrains)
                {
                    PhisicalPoint phisicalPtTemp = terrain.GetPhisicalPtForWorldPt(vPosition);
                    if(!float.IsNaN(phisicalPtTemp.height))
                    {
                        validHeightExists = true;
                        if(phisicalPt.height <= phisicalPtTemp.height)
                            phisicalPt = phisicalPtTemp;
                    }
                }
                if(validHeightExists)
                    return phisicalPt;
                
            }
            return new PhisicalPoint(defaultTerrainHeight, new Vector3(0, 1, 0), null);
        }

        /// <summary>
        /// Saves the states of the device of CurrentPresentTarget, so RestoreRenderStates must run
        /// while the same target is current.
        /// </summary>
        public void SaveRenderStates()
        {
            lightStateSave = device.RenderState.Lighting;
            fogStateSave = device.RenderState.FogEnable;
            faceCullingModeSave = device.RenderState.CullMode;
            fillModeSave = device.RenderState.FillMode;
        }
        public void RestoreRenderStates()
        {
            device.RenderState.Lighting = lightStateSave;
            device.RenderState.FogEnable = fogStateSave;
            device.RenderState.CullMode = faceCullingModeSave;
            device.RenderState.FillMode = fillModeSave;
        }
        public virtual void RestoreLighting()
        {
        }
        public virtual void SetThumneilLighting(){}


        /// <summary>
        /// Containers scanned by CleanUpUnUsedTextureContainers.
        /// </summary>
        public System.Collections.ArrayList textureContainers = new ArrayList();
        public bool renderBlocked = false;
        /// <summary>
        /// Queue of light indices for ProcessDerferedLighting, guarded by lock(this).
        /// </summary>
        private System.Collections.ArrayList deferedLightings = new System.Collections.ArrayList();
        private float deferedLightAddingTime;
        /// <summary>
        /// Collects texture packs that neither the window nor any character uses and removes them
        /// after the scan, so no texturePacks list changes while it is being enumerated. Containers
        /// used as a whole are skipped. Within a container the scan stops at the first pack the
        /// window itself uses, so packs after it are kept. The list named usedTextureContainers
        /// holds the packs to remove.
        /// </summary>
        public void CleanUpUnUsedTextureContainers()
        {
            System.Collections.ArrayList usedTextureContainers = new System.Collections.ArrayList();
            foreach(TextureContainerCharacter txContainer in textureContainers)
            {
                if(!UsingWholeTextureContainer(txContainer))
                {
                    bool wholeContainerUsed = characterManager.IsTheWholeTextureCharacterUsed(txContainer);
                    if(!wholeContainerUsed)
                    {
                        foreach(TextureContainerCharacter.TexturePack txPack in txContainer.texturePacks)
                        {
                            if(UsingTexturePack(txPack))
                                break;
                            bool txPackInUse = characterManager.IsTextureCharacterInUse(txPack);
                            if(!txPackInUse)
                                usedTextureContainers.Add(txPack);
                        }
                    }
                }
            }
            foreach(TextureContainerCharacter.TexturePack txPack in usedTextureContainers)
                txPack.Remove();
        }
        /// <summary>
        /// The base versions report that the window uses no container or pack, so only character
        /// use protects them from cleanup.
        /// </summary>
        protected virtual bool UsingWholeTextureContainer(TextureContainerCharacter txContainer){return false;}
        protected virtual bool UsingTexturePack(TextureContainerCharacter.TexturePack txPack){return false;}

        /// <summary>
        /// A light whose state is kept here and committed to the devices of all present targets.
        /// A deferred apply only queues the light index under a lock (monitor).
        /// </summary>
        public class LightObject
        {
            private AbstractGraphicWindow graphicWindow;
						
            /// <summary>
            /// index selects the device light slot that Apply and RefreshEnable write.
            /// </summary>
            public int index;
            public bool Enabled;
            public Vector3 Direction;
            public Vector3 Position;
            public Color Diffuse;
            public Color Ambient;
            public Color Specular;
            public LightType Type = LightType.Directional;
            public float Attenuation0;
            public float Attenuation1;
            public float Attenuation2;
            public bool Deferred = true;
            public float Falloff;
            public float InnerConeAngle;
            public float OuterConeAngle;
            public float Range;
            
            /// <summary>
            /// Reset runs at construction, so a new light starts disabled, directional and with
            /// empty colours, and its index is queued for a deferred apply.
            /// </summary>
            public LightObject(AbstractGraphicWindow graphicWindow, int index)
            {
                this.graphicWindow = graphicWindow;
                this.index = index;
                this.Reset();
            }

            /// <summary>
            /// Copies every field. The clone shares the window and index, so applying the clone
            /// writes the same device slot.
            /// </summary>
            public LightObject Clone()
            {
                LightObject light = new LightObject(graphicWindow, index);
                light.Enabled = this.Enabled;
                light.Type = this.Type;
                light.Direction = this.Direction;
                light.Position = this.Position;                
                light.Diffuse = this.Diffuse;
                light.Ambient = this.Ambient;
                light.Specular = this.Specular;
                light.Attenuation0 = this.Attenuation0;
                light.Attenuation1 = this.Attenuation1;
                light.Attenuation2 = this.Attenuation2;
                light.Deferred = this.Deferred;
                light.Falloff = this.Falloff;
                light.InnerConeAngle = this.InnerConeAngle;
                light.OuterConeAngle = this.OuterConeAngle;
                light.Range = this.Range;
                return light;
            }
            /// <summary>
            /// Color.Empty has all ARGB components zero. The reset values are then queued for a
            /// deferred apply and not written at once.
            /// </summary>
            public void Reset()
            {
                Enabled = false;
                Type = LightType.Directional;
                Direction = Vector3.Empty;
                Position = Vector3.Empty;
                Diffuse = Color.Empty;
                Ambient = Color.Empty;
                Specular = Color.Empty;
                Attenuation0 = 0;
                Attenuation1 = 0;
                Attenuation2 = 0;
                Deferred = true;
                Falloff = 0;
                InnerConeAngle = 0;
                OuterConeAngle = 0;
                Range = 0;
                Apply(true);
            }
            /// <summary>
            /// Copies every field from sourceLight and commits immediately with Apply(false).
            /// </summary>
            public void Apply(AbstractGraphicWindow.LightObject sourceLight)
            {
                Enabled = sourceLight.Enabled;
                Type = sourceLight.Type;
                Direction = sourceLight.Direction;
                Position = sourceLight.Position;
                Diffuse = sourceLight.Diffuse;
                Ambient = sourceLight.Ambient;
                Specular = sourceLight.Specular;
                Attenuation0 = sourceLight.Attenuation0;
                Attenuation1 = sourceLight.Attenuation1;
                Attenuation2 = sourceLight.Attenuation2;
                Deferred = sourceLight.Deferred;
                Falloff = sourceLight.Falloff;
                InnerConeAngle = sourceLight.InnerConeAngle;
                OuterConeAngle = sourceLight.OuterConeAngle;
                Range = sourceLight.Range;
                Apply(false);
            }
            /// <summary>
            /// With defered true, only the index is queued for ProcessDerferedLighting. Otherwise
            /// every field is written to this light's slot on each device that exists and is not
            /// disposed, and Commit sends it. A target without a live device gets the light only on
            /// a later apply.
            /// </summary>
            public void Apply(bool defered)
            {
                if(defered)
                {
                    graphicWindow.ProcessDerferedLighting(true, this.index);
                    return;
                }
                foreach(PresentTarget presentTarget in graphicWindow.presentTargets)
                {
                    if(presentTarget.device != null && !presentTarget.device.Disposed)
                    {
                        presentTarget.device.Lights[this.index].Type = Type;
                        presentTarget.device.Lights[this.index].Direction = Direction;
                        presentTarget.device.Lights[this.index].Position = Position;
                        presentTarget.device.Lights[this.index].Diffuse = Diffuse;
                        presentTarget.device.Lights[this.index].Ambient = Ambient;
                        presentTarget.device.Lights[this.index].Specular = Specular;
                        presentTarget.device.Lights[this.index].Enabled = Enabled;
                        presentTarget.device.Lights[this.index].Attenuation0 = Attenuation0;
                        presentTarget.device.Lights[this.index].Attenuation1 = Attenuation1;
                        presentTarget.device.Lights[this.index].Attenuation2 = Attenuation2;
                        presentTarget.device.Lights[this.index].Deferred = Deferred;
                        presentTarget.device.Lights[this.index].Falloff = Falloff;
                        presentTarget.device.Lights[this.index].InnerConeAngle = InnerConeAngle;
                        presentTarget.device.Lights[this.index].OuterConeAngle = OuterConeAngle;
                        presentTarget.device.Lights[this.index].Range = Range;
                        presentTarget.device.Lights[this.index].Commit();
                    }
                }
            }
            /// <summary>
            /// Turns on the slot of the device of CurrentPresentTarget when this light is enabled;
            /// a disabled light is not turned off here.
            /// </summary>
            public void RefreshEnable()
            {
                if(Enabled)
                    graphicWindow.device.Lights[index].Enabled = true;
            }
        }


        /// <summary>
        /// lock(this) keeps queueing and processing from running at the same time on different
        /// threads. Adding empties the queue first, so it holds at most the latest index, and an
        /// out-of-range index leaves it empty: queueing 2 and then 5 leaves only 5. Processing
        /// copies the queue, commits those lights from their current fields and clears it.
        /// </summary>
        protected void ProcessDerferedLighting(bool adding, int lightIndex)
        {
            lock(this)
            {
                if(adding)
                {
                    deferedLightings.Clear();
                    if( -1 < lightIndex && lightIndex < numLights)
                        deferedLightings.Add(lightIndex);
                    deferedLightAddingTime = appTime;
                }
                else
                {
                    System.Collections.ArrayList lightingsTemp = new ArrayList();
                    foreach(int index in deferedLightings)
                        lightingsTemp.Add(index);
                    foreach(int index in lightingsTemp)
                        lights[index].Apply(false);
                    deferedLightings.Clear();
                }
            }
        }



        /// <summary>
        /// Called from device_DeviceReset for the target being reset, before its render states are
        /// set.
        /// </summary>
        protected virtual void RestoreDeviceObjects(AbstractGraphicWindow.PresentTarget presentTarget)
        {
        }
        /// <summary>
        /// Called from the DeviceLost handler, and DeleteDeviceObjects below from the Disposing
        /// handler.
        /// </summary>
        protected virtual void InvalidateDeviceObjects(object sender, System.EventArgs e)
        {
        }
        protected virtual void DeleteDeviceObjects(object sender, System.EventArgs e)
        {
        }
        /// <summary>
        /// Rendermethod of control form has to be replacable by multiple domination graphic window class.
        /// </summary>
        public virtual void Refresh3DEvironment()
        {
        }

        protected virtual void OnPresentTargetChanged()
        {
        }
        protected virtual void ResetRenderWindowCursor(AbstractGraphicWindow.PresentTarget presentTarget)
        {
        }
        protected virtual void OnResize(object sender, System.EventArgs e)
        {
        }
        protected virtual void EnvironmentResized(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
        public virtual void UpdateView()
        {
        }
        /// <summary>
        /// Raises canUpdateAllWindows before UpdateView, so an override of UpdateView can tell that
        /// a full update was asked for.
        /// </summary>
        public virtual void UpdateAllViews()
        {
            canUpdateAllWindows = true;
            UpdateView();
        }
        /// <summary>
        /// The base version rebuilds the view matrix of the current target and raises
        /// OnViewChanged. An override that skips the base call leaves the matrix unchanged.
        /// </summary>
        protected virtual void OnViewParameterChanged(Microsoft.DirectX.Vector3 vNewEyePoint, Microsoft.DirectX.Vector3 vNewLookAtPoint, Microsoft.DirectX.Vector3 vNewEyeUp)
        {
            CurrentPresentTarget.CalculateViewMatrix(vNewEyePoint, vNewLookAtPoint, vNewEyeUp);
            OnViewChanged();
        }
        public virtual void OnViewChanged()
        {
        }
        public void SetProjectionMatrix(float nearViewPlanePosNew, float farViewPlanePosNew, float eyeViewAngleNew)
        {
            CurrentPresentTarget.SetProjectionMatrix(nearViewPlanePosNew, farViewPlanePosNew, eyeViewAngleNew);
        }
        public void CalculateProjectMatrix(bool forOrthographicView)
        {
            CurrentPresentTarget.CalculateProjectMatrix(forOrthographicView);
        }
        /// <summary>
        /// Gathers hits from each terrain character, optionally only the design-visible ones, while
        /// iterating a copy of the character list. CursorClerk casts each element to
        /// FullPhisicalPoint, so overrides must return that type.
        /// </summary>
        public virtual System.Collections.ArrayList GetSurfaceProjectTargetPoints(float maxDistance, Vector3 projectionPoint,
            Vector3 projectionDirection, bool isBackward, bool onlyVisibleTerrainEffective)
        {
            System.Collections.ArrayList surfaceProjectTargetPoints = new ArrayList();
            foreach(Character character in containedCharacters)
            {
                if(character is TerrainCharacter)
                {
                    if(!onlyVisibleTerrainEffective || character.isDesignVisible)
                    {
                        System.Collections.ArrayList surfacePointsTemp =
                            ((TerrainCharacter)character).GetTartgetPointFromProjectionPoint(
                            maxDistance, projectionPoint, projectionDirection, isBackward);
                        foreach(object ptX in surfacePointsTemp)
                            surfaceProjectTargetPoints.Add(ptX);
                    }
                }
            }
            return surfaceProjectTargetPoints;
        }
        protected virtual void OnMouseEnter(object sender, System.EventArgs e)
        {
        }
        protected virtual void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }
        protected virtual void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }
        protected virtual void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }
        protected virtual void OnMouseLeave(object sender, System.EventArgs e)
        {
        }
        protected virtual void OnMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
        }

        /// <summary>
        /// True when no target is hidden; an empty presentTargets list also gives true.
        /// </summary>
        public bool isInMultyWindowDisplay
        {
            get
            {
                foreach(PresentTarget presentTarget in presentTargets)
                {
                    if(presentTarget.hidden)
                        return false;
                }
                return true;
            }
        }
		/// <summary>
		/// True when every target is active; an empty list also gives true.
		/// </summary>
		public bool IsInMultyWindowMode
		{
			get
			{
				foreach(PresentTarget presentTarget in presentTargets)
				{
					if(!presentTarget.active)
						return false;
				}
				return true;
			}
		}

        public AbstractGraphicWindow.CursorClerk cursorClerk { get{return CurrentPresentTarget.cursorClerk;}}
        /// <summary>
        /// Property for simply accessing selected present target from several of them.
        /// </summary>
        public AbstractGraphicWindow.PresentTarget SelectedPresentTarget
        {
            get{return selectedPresentTarget;}
			// Also makes the value the current target and focuses its control, so the value must
			// not be null. The change hooks run only when a different target replaces an existing
			// selection, not on the first selection or when the same target is selected again.
			set
			{
				bool changed = false;
				if(selectedPresentTarget != value && selectedPresentTarget != null)
					changed = true;
				selectedPresentTarget = value;
				CurrentPresentTarget = value;
				selectedPresentTarget.renderTarget.Focus();
                OnSelectedPresentTargetSelected();
				if(changed)
				{
					OnPresentTargetChanged();
					// Marks the new target's view as changed, raises OnViewChanged and asks for an
					// update of all views.
					SetViewChangeFlag(value.index);
					OnViewChanged();
					UpdateAllViews();
				}
			}
		}
        public int SelectedPresentTargetIndex { get{return selectedPresentTarget.index;}}
        /// <summary>
        /// Now selected present target can be different from the present target currently rendering.
        /// So I need to keep the notion of CurrentPresentTarget for intenrally refreshing a selected present target parameters.
        /// </summary>
        public AbstractGraphicWindow.PresentTarget CurrentPresentTarget
        {
            get{return currentPresentTargetInternal;}
            set{currentPresentTargetInternal = value;}
        }
        public int CurrentPresentTargetIndex { get{return currentPresentTargetInternal.index;}}
		public bool IsSelectedPresentTargetDefault {get{return selectedPresentTarget == defaultPresentTarget;}}
        public bool IsCurrentPresentTargetDefault { get{return CurrentPresentTarget == defaultPresentTarget;}}
        public bool IsCurrentPresentTargetSelected { get{return CurrentPresentTarget == selectedPresentTarget;}}
        protected virtual void OnSelectedPresentTargetSelected()
        {
        }
        protected virtual void OnSelectedPresentTargetResized()
        {
        }
        protected virtual void OnSelectedPresentTargetMoved()
        {
        }

        /// <summary>
        /// Set flag mark for updating and refleshing the rendering target.
        /// </summary>
        /// <param name="presentTargetIndex">Index of the present target on which change has occured.</param>
        public void SetViewChangeFlag(int presentTargetIndex)
        {
            // A negative index marks every slot, so -1 flags all four targets. Otherwise the index
            // must be below 4.
            if(presentTargetIndex < 0)
            {
                for(int i = 0; i < this.baseChangeFlags.viewChanged.Length; i++)
                    baseChangeFlags.viewChanged[i] = true;
            }
            else
                baseChangeFlags.viewChanged[presentTargetIndex] = true;
        }

        /// <summary>
        /// Moves vPt toward the eye by (f1 - f4)*(radius/2)/(far - f4). Here f1 is the eye distance
        /// and f4 is the near distance divided by the cosine of the angle GetAngleBetweenTwoVectors
        /// returns for the eye-to-point and view directions. At f1 = f4 the point does not move,
        /// and at f1 = far it moves radius/2.
        /// </summary>
        protected Microsoft.DirectX.Vector3 GetViewShiftedPos_2(float radius, Microsoft.DirectX.Vector3 vPt)
        {
            Vector3 v1 = vEyePt - vPt;
            float f1 = v1.Length();
            Vector3 v2 = -v1;
            v2.Normalize();
            Vector3 v3 = vEyeLookAtPt - vEyePt;
            float f2 = My3DUtil.GetAngleBetweenTwoVectors(v2, v3);
            float f3 = (farViewPlanePos) / (float)Math.Cos(f2);
            float f4 = (nearViewPlanePos) / (float)Math.Cos(f2);
            Vector3 v4 = - v2 * ( (f1 - f4) * (radius/2) / (farViewPlanePos - f4));
            return vPt + v4;
        }

        /// <summary>
        /// Orthographic: pulls the point back along the view by (far - near)/10000, which is 0.5
        /// for planes at 10 and 5010. Perspective: when the depth past the near plane lies inside
        /// the frustum, it moves the point toward the eye along its ray. The distance grows
        /// linearly from 16*radius/(far - near) at the near plane to radius at the far plane and is
        /// divided by the ray's cosine to the view axis.
        /// </summary>
        protected Microsoft.DirectX.Vector3 GetViewShiftedPos_1(float radius, Microsoft.DirectX.Vector3 vPt)
        {

            Vector3 eyeLookAtPt = vEyeLookAtPt - vEyePt;
            eyeLookAtPt.Normalize();
            Vector3 shiftedPt = vPt;
            Vector3 shiftedEyeLookAtPt = vPt;
            if(orthographicView)
            {
                float defaultViewAperture = farViewPlanePos - nearViewPlanePos;
                float ratioModifier = defaultViewAperture / 10000;
                shiftedEyeLookAtPt = shiftedPt - eyeLookAtPt * ratioModifier;
            }
            else
            {
                Vector3 targetToEyePtVector = shiftedPt - vEyePt;
                Vector3 targetToEyePtUnitVector = targetToEyePtVector;
                targetToEyePtUnitVector.Normalize();
                float eyeToTargetPlaneLength =
                    Vector3.Dot(eyeLookAtPt, targetToEyePtVector) - nearViewPlanePos;
                float eyeToFarPlaneLength = farViewPlanePos - nearViewPlanePos;
                if(eyeToTargetPlaneLength > 0 && eyeToTargetPlaneLength < eyeToFarPlaneLength)
                {
                    float minEyeToFarPlaneLength = 16 * radius / eyeToFarPlaneLength;
                    float maxEyeToFarPlaneLength = radius;
                    float eyeToFarPlaneLength1 = minEyeToFarPlaneLength + (maxEyeToFarPlaneLength - minEyeToFarPlaneLength) * eyeToTargetPlaneLength / eyeToFarPlaneLength;
                    float eyeToTargetPlaneLength1 = Vector3.Dot(targetToEyePtUnitVector, eyeLookAtPt);
                    if(eyeToTargetPlaneLength1 > 0)
                    {
                        eyeToFarPlaneLength1 /= eyeToTargetPlaneLength1;
                        shiftedEyeLookAtPt = shiftedPt - eyeToFarPlaneLength1 * targetToEyePtUnitVector;
                    }
                }
            }
            return shiftedEyeLookAtPt;
        }
        /// <summary>
        /// Returns vPt pulled toward the eye by 20 steps of 1/65535 in normalized depth, so the
        /// result sits just in front of vPt in the depth buffer. Points outside the near-to-far
        /// range come back unchanged.
        /// </summary>
        public Microsoft.DirectX.Vector3 GetViewShiftedPos(float radius, Microsoft.DirectX.Vector3 vPt)
        {

            Vector3 eyeLookAtPt = vEyeLookAtPt - vEyePt;
            eyeLookAtPt.Normalize();
            Vector3 shiftedPt = vPt;
            Vector3 shiftedEyeLookAtPt = vPt;
            if(orthographicView)
            {
                Vector3 targetToEyePtVector_ortho = shiftedPt - vEyePt;
                
                    int zBufferResolution = 65535;
                    float unitLength = 1f/(float)zBufferResolution;
                    // Orthographic depth is linear, (d - near)/(far - near). Subtracting 20/65535
                    // and mapping back moves the point toward the eye by 20*(far - near)/65535
                    // along the view axis, about 0.0305 units for near 10 and far 110.
                    float eyeToTargetPlaneDistance = Vector3.Dot(eyeLookAtPt, targetToEyePtVector_ortho);
                    if(eyeToTargetPlaneDistance > nearViewPlanePos)
                    {
                        if(eyeToTargetPlaneDistance < farViewPlanePos)
                        {
                            float shiftedRatio =
                                (eyeToTargetPlaneDistance - nearViewPlanePos) / (farViewPlanePos - nearViewPlanePos);
                            float shiftingRatio = shiftedRatio - 20 * unitLength;
                            float shiftedPlaneDistance
                                = shiftingRatio * (farViewPlanePos - nearViewPlanePos) + nearViewPlanePos;
                            shiftedEyeLookAtPt = shiftedEyeLookAtPt + (shiftedPlaneDistance - eyeToTargetPlaneDistance) * eyeLookAtPt;
                        }
                    }
            }
            else
            {
                Vector3 targetToEyePtVector = shiftedPt - vEyePt;
                Vector3 targetToEyePtUnitVector = targetToEyePtVector;
                targetToEyePtUnitVector.Normalize();
                    int zBufferResolution = 65535;
                    float unitLength = 1f/(float)zBufferResolution;
                    float eyeToTargetPlaneLength = Vector3.Dot(eyeLookAtPt, targetToEyePtVector);
                    if(eyeToTargetPlaneLength > nearViewPlanePos && eyeToTargetPlaneLength < farViewPlanePos)
                    {
                        // Perspective depth is far*(d - near)/(d*(far - near)), the value
                        // PerspectiveFovLH produces. After the bias, d = far*near/(far - z*(far -
                        // near)) gives the new view depth, and dividing by the ray's cosine keeps
                        // the point on its original ray. With near 10 and far 50000, a point at
                        // depth 1000 moves to about 970, so the shift grows with distance.
                        float depthRatio = farViewPlanePos * (eyeToTargetPlaneLength - nearViewPlanePos) /
                            (eyeToTargetPlaneLength * (farViewPlanePos - nearViewPlanePos));
                        depthRatio -= 20 * unitLength;
                        float shiftedTargetPlaneLength = farViewPlanePos * nearViewPlanePos /
                            (farViewPlanePos - depthRatio * (farViewPlanePos - nearViewPlanePos));
                        shiftedEyeLookAtPt = vEyePt +
                            targetToEyePtUnitVector * (shiftedTargetPlaneLength/Vector3.Dot(targetToEyePtUnitVector, eyeLookAtPt));
                    }
            }
            return shiftedEyeLookAtPt;
        }

        /// <summary>
        /// Navigation modes for a drag; each PresentTarget starts with SimpleRotate.
        /// </summary>
        public enum ViewNavigateType
        {
            None = 0,
            Pan = 1,
            Zoom = 2,
            SimpleRotate = 3,
            AdvancedRotate = 4,
        }
        /// <summary>
        /// Named view directions. RotateView and SpinView switch the target to Custom.
        /// </summary>
        public enum ViewType
        {
            Custom = 0,
            Right = 1,
            Left = 2,
            Top = 3,
            Bottom = 4,
            Front = 5,
            Back = 6,
        }
    }
}
