using System;
using System.Windows.Forms;
using Microsoft.DirectX;

namespace LanlaNor
{
    public partial class AbstractGraphicWindow
    {
        /// <summary>The folder the file dialogs last used.</summary>
        public string currentDirectory;

        public partial class CursorClerk
        {
            /// <summary>Two right clicks within this many seconds make a double click.</summary>
            private const float RightButtonDoubleClickTime = 0.3f;
            /// <summary>A press moved farther than this many pixels counts as a drag.</summary>
            private const int DragThreshold = 2;

            /// <summary>
            /// The near-plane point under the screen point and the direction of the line of sight
            /// through it: from the eye in perspective, along the view in an orthographic view.
            /// </summary>
            public void GetCursorPtAndDirInWorldSpace(float screenX, float screenY, out Vector3 projectPt, out Vector3 projectDir)
            {
                projectPt = GetCursorPtInWorldSpace(screenX, screenY);
                if (presentTarget.orthographicView)
                {
                    projectDir = presentTarget.vEyeLookAtPt - presentTarget.vEyePt;
                }
                else
                {
                    projectDir = projectPt - presentTarget.vEyePt;
                }
                projectDir.Normalize();
            }

            /// <summary>
            /// The ground point under the cursor: where its line of sight meets the plane y = 0, or,
            /// with followGroundHeight, the window's ground height field. False when the line never
            /// comes down to it.
            /// </summary>
            public bool GetGroundPointFromScreenPoint(out Vector3 groundPoint, bool followGroundHeight)
            {
                Vector3 pt, dir;
                GetCursorPtAndDirInWorldSpace((float)xCurrent, (float)yCurrent, out pt, out dir);
                groundPoint = Vector3.Empty;
                if (!followGroundHeight)
                {
                    if (!My3DUtil.GetLineIntersectionPointOnPlane(pt, dir, Vector3.Empty, new Vector3(0, 1, 0), out groundPoint))
                        return false;
                    return Vector3.Dot(groundPoint - pt, dir) >= 0f;
                }
                // Marches along the line until it is below the ground, then halves the last step.
                float step = Math.Max(1f, (presentTarget.vEyePt - presentTarget.vEyeLookAtPt).Length() / 100f);
                float far = presentTarget.farViewPlanePos;
                float previous = 0f;
                for (float t = 0f; t <= far; t += step)
                {
                    Vector3 p = pt + t * dir;
                    if (p.Y <= presentTarget.graphicWindow.GroundHeightField(p).height)
                    {
                        float low = previous, high = t;
                        for (int i = 0; i < 20; i++)
                        {
                            float mid = (low + high) / 2f;
                            Vector3 m = pt + mid * dir;
                            if (m.Y <= presentTarget.graphicWindow.GroundHeightField(m).height)
                                high = mid;
                            else
                                low = mid;
                        }
                        groundPoint = pt + high * dir;
                        groundPoint.Y = presentTarget.graphicWindow.GroundHeightField(groundPoint).height;
                        return true;
                    }
                    previous = t;
                }
                return false;
            }

            /// <summary>
            /// Records the press: the button flags and position, the right double click, the point the
            /// zoom heads for, and the target becomes the selected one. The selected target passes the
            /// event on to the window.
            /// </summary>
            public virtual void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
            {
                mouseOutsideControl = false;
                if (presentTarget.graphicWindow.terminated)
                    return;
                xCurrent = xSaved = e.X;
                yCurrent = ySaved = e.Y;
                isMousDown = true;
                active = true;
                mouseLeave = false;
                if (e.Button == MouseButtons.Left)
                {
                    mouseLeftBtnDown = true;
                    mouseLeftBtnDown2 = true;
                    mouseLeftBtnDragged = false;
                    mouseLeftBtnDownPosX = e.X;
                    mouseLeftBtnDownPosY = e.Y;
                    mouseLeftBtnPoint = new System.Drawing.Point(e.X, e.Y);
                }
                else if (e.Button == MouseButtons.Right)
                {
                    float now = presentTarget.graphicWindow.appTime;
                    if (now - mouseRightButtonDownTimeSave < RightButtonDoubleClickTime)
                        mouseRightBtnDoubleClicked = true;
                    mouseRightButtonDownTimeSave = now;
                    mouseRightBtnDown = true;
                    mouseRightBtnDown2 = true;
                    mouseRightBtnDragged = false;
                    mouseRightBtnDownPosX = e.X;
                    mouseRightBtnDownPosY = e.Y;
                    mouseRightBtnMovX = 0;
                    mouseRightBtnMovY = 0;
                }
                else if (e.Button == MouseButtons.Middle)
                {
                    mouseMiddleBtnDown = true;
                    mouseMiddleBtnDown2 = true;
                    mouseMiddleBtnDragged = false;
                    mouseMiddleBtnDownPosX = e.X;
                    mouseMiddleBtnDownPosY = e.Y;
                }
                // The zoom heads for the point under the cursor at the look-at depth.
                Vector3 pt, dir;
                GetCursorPtAndDirInWorldSpace((float)e.X, (float)e.Y, out pt, out dir);
                Vector3 viewDir = presentTarget.vEyeLookAtPt - presentTarget.vEyePt;
                if (!My3DUtil.GetLineIntersectionPointOnPlane(pt, dir, presentTarget.vEyeLookAtPt, viewDir, out targetLookAtPt))
                    targetLookAtPt = presentTarget.vEyeLookAtPt;

                if (presentTarget != presentTarget.graphicWindow.selectedPresentTarget)
                    presentTarget.graphicWindow.SelectedPresentTarget = presentTarget;
                presentTarget.renderTarget.Focus();
                presentTarget.graphicWindow.OnMouseDown(sender, e);
            }

            /// <summary>
            /// Follows the cursor. Dragging with the right button moves the view of the selected target
            /// by its navigate type (pan, zoom, rotate, or the advanced rotate that rolls the view
            /// outside the spin circle); the middle button pans. The window gets the event before the
            /// saved position moves on, so it can read how far the cursor went.
            /// </summary>
            public virtual void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
            {
                mouseOutsideControl = !(e.X > -1 && e.X < (presentTarget.renderTarget.Width + 1) && e.Y > -1 && e.Y < (presentTarget.renderTarget.Height + 1));
                if (presentTarget.graphicWindow.terminated)
                    return;
                mouseLeave = false;
                xCurrent = e.X;
                yCurrent = e.Y;
                int dx = xCurrent - xSaved;
                int dy = yCurrent - ySaved;
                bool isSelected = presentTarget == presentTarget.graphicWindow.selectedPresentTarget;

                if (mouseLeftBtnDown && (Math.Abs(e.X - mouseLeftBtnDownPosX) > DragThreshold || Math.Abs(e.Y - mouseLeftBtnDownPosY) > DragThreshold))
                    mouseLeftBtnDragged = true;
                if (mouseMiddleBtnDown && (Math.Abs(e.X - mouseMiddleBtnDownPosX) > DragThreshold || Math.Abs(e.Y - mouseMiddleBtnDownPosY) > DragThreshold))
                    mouseMiddleBtnDragged = true;
                if (!mouseLeftBtnDown && !mouseRightBtnDown && !mouseMiddleBtnDown)
                {
                    mouseVoidMovX += dx;
                    mouseVoidMovY += dy;
                }

                if (isSelected && canAdjustView && (dx != 0 || dy != 0))
                {
                    if (mouseRightBtnDown)
                    {
                        mouseRightBtnMovX += dx;
                        mouseRightBtnMovY += dy;
                        if (Math.Abs(e.X - mouseRightBtnDownPosX) > DragThreshold || Math.Abs(e.Y - mouseRightBtnDownPosY) > DragThreshold)
                            mouseRightBtnDragged = true;
                        switch (presentTarget.viewNavigateType)
                        {
                            case ViewNavigateType.Pan:
                                PanView();
                                break;
                            case ViewNavigateType.Zoom:
                                // Upward drag zooms in; 30 pixels match one wheel notch.
                                ZoomView(-dy / 1200f, true);
                                break;
                            case ViewNavigateType.SimpleRotate:
                                RotateView();
                                break;
                            case ViewNavigateType.AdvancedRotate:
                                Vector2 fromCenter = new Vector2(xCurrent, yCurrent) - presentTarget.viewSpinCircleCenter;
                                if (fromCenter.Length() > presentTarget.viewSpinCircleRadius)
                                    SpinView();
                                else
                                    RotateView();
                                break;
                        }
                        if (presentTarget.viewNavigateType != ViewNavigateType.None)
                            presentTarget.graphicWindow.SetViewChangeFlag(presentTarget.index);
                    }
                    else if (mouseMiddleBtnDown)
                    {
                        PanView();
                        presentTarget.graphicWindow.SetViewChangeFlag(presentTarget.index);
                    }
                }
                if (isSelected)
                    presentTarget.graphicWindow.OnMouseMove(sender, e);
                xSaved = xCurrent;
                ySaved = yCurrent;
            }
        }

        public partial class PresentTarget
        {
            /// <summary>
            /// A view of the window drawn on renderTarget, looking from the -Z side at the origin with
            /// world Y up, with its own cursor clerk, following the control's size, place and
            /// visibility. The device comes later (CreateDevice).
            /// </summary>
            public PresentTarget(AbstractGraphicWindow graphicWindow, System.Windows.Forms.Control renderTarget)
            {
                this.graphicWindow = graphicWindow;
                this.renderTarget = renderTarget;
                this.index = graphicWindow.presentTargets.Count;
                this.changeFlags = new ChangeFlags(this);
                this.vEyePt = new Vector3(0f, 0f, -100f);
                this.vEyeLookAtPt = Vector3.Empty;
                this.vFixedEyeUp = new Vector3(0f, 1f, 0f);
                this.vEyeUp = this.vFixedEyeUp;
                this.matView = Matrix.LookAtLH(this.vEyePt, this.vEyeLookAtPt, this.vEyeUp);
                this.matProj = Matrix.Identity;
                this.cursorClerk = new AbstractGraphicWindow.CursorClerk(graphicWindow, this);
                renderTarget.Resize += new EventHandler(renderTarget_Resize);
                renderTarget.Move += new EventHandler(renderTarget_Move);
                renderTarget.VisibleChanged += new EventHandler(renderTarget_VisibleChanged);
            }
        }
    }
}
