/*
 * Provides the on-screen controls drawn over the 3D animation player view and the camera framing
 * helpers they trigger. ViewControlManager fits the camera around all loaded characters, levels it
 * to the horizontal, and derives the near and far clip planes from the eye distance and the
 * characters' combined bounding radius. Each ControlPanel subclass receives mouse input through
 * BaseControl's virtual handlers. It hit-tests its buttons and remembers the pressed or hovered
 * button in underCursorBtn between mouse down, move and up, acting only when the release lands on
 * that same button. A panel creates its Sprite in InitializeDeviceObjects and the speed track bar
 * draws with it, so device objects must be initialized before Render.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationPlay
{
	public partial class AnimationPlayGraphicWindow:BaseGraphicWindow
	{      
        private partial class ViewControlManager
        {
            /// <summary>
            /// Aims the camera so that every character fits in view, then rebuilds the projection
            /// and redraws. The eye is placed first because SetViewPlanePosition derives the clip
            /// planes from the eye-to-target distance.
            /// </summary>
            private void SetBestFitAllView()
            {
                Vector3 vEyeDir;
                // An identity projection means no perspective has been set yet, so a fixed
                // diagonal direction looking down from above is used. Otherwise the current
                // viewing direction is kept by casting a ray through the centre of the back
                // buffer.
                if (graphicWindow.device.Transform.Projection == Matrix.Identity)
                {
                    vEyeDir = new Vector3(-1, 0.5f, -1);
                }
                else
                {
                    Vector3 vSrcCrsrPt, vSrcDir;
                    graphicWindow.cursorClerk.GetCursorPtAndDirInWorldSpace(graphicWindow.device.PresentationParameters.BackBufferWidth / 2f, graphicWindow.device.PresentationParameters.BackBufferHeight / 2f, out vSrcCrsrPt, out vSrcDir);
                    // The ray points away from the eye into the scene, so it is negated to get the
                    // offset from the look-at point back to the eye.
                    vEyeDir = -vSrcDir;
                }
                vEyeDir.Normalize();

                if (graphicWindow.containedCharacters.Count > 0)
                {
                    Vector3 center;
                    float radius;
                    CalculateCharactersGeometryCombinedData(out center, out radius);
                    graphicWindow.vEyeLookAtPt = center;
                    // Places the eye at radius / sin(half view angle), which keeps a sphere of
                    // that radius inside the view cone. For example, radius 100 and a view angle
                    // of PI/4 give 100 / sin(PI/8) ≈ 100 / 0.3827 ≈ 261.3 units from the centre.
                    vEyeDir *= radius / (float)(Math.Sin(graphicWindow.eyeViewAngle / 2));
                    graphicWindow.SetEyeViewByEyeVector(vEyeDir, graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));
                }
                else
                {
                    // With no characters the camera looks at the world origin from a distance that
                    // scales with VolumeScale.
                    graphicWindow.vEyeLookAtPt = Vector3.Empty;
                    vEyeDir *= 1000 * graphicWindow.VolumeScale;
                    graphicWindow.SetEyeViewByEyeVector(vEyeDir, graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));
                }

                SetViewPlanePosition();

                graphicWindow.UpdateView();
            }

            /// <summary>
            /// Moves the eye onto the horizontal plane through Y = 0 at its current distance,
            /// keeping its compass heading.
            /// </summary>
            private void SetToHorizontalView()
            {
                Vector3 vEyeDir = graphicWindow.vEyePt - graphicWindow.vEyeLookAtPt;
                float fEyeDis = vEyeDir.Length();
                vEyeDir.Normalize();
                Vector3 vUpDir = new Vector3(0, 1, 0);
                // The eye is leveled only when it is not directly above the look-at point. When
                // the dot product is 1 within the tolerance, the camera is left as it is and only
                // the redraw happens.
                if (Math.Abs(Vector3.Dot(vEyeDir, vUpDir) - 1) > 0.00001)
                {
                    // Crossing up with the direction and then crossing the result with up gives
                    // the horizontal part of the direction, d - (d·up)up. Rescaling it to fEyeDis
                    // keeps the same viewing distance.
                    Vector3 vRDir = Vector3.Cross(new Vector3(0, 1, 0), vEyeDir);
                    Vector3 vNewEyeDir = Vector3.Cross(vRDir, vUpDir);
                    vNewEyeDir.Normalize();
                    vNewEyeDir = vNewEyeDir * fEyeDis;

                    Vector3 tmpV = graphicWindow.vEyeLookAtPt;
                    // The look-at point is dropped to the floor height, so the leveled eye ends up
                    // at Y = 0 as well.
                    tmpV.Y = 0;
                    graphicWindow.vEyeLookAtPt = tmpV;
                    graphicWindow.SetEyeViewByEyeVector(vNewEyeDir, graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));
                }
                graphicWindow.UpdateView();
            }

            /// <summary>
            /// Recomputes the near and far clip distances from the current eye and look-at points
            /// and applies them with the existing view angle.
            /// </summary>
            public void SetViewPlanePosition()
            {
                Vector3 vEyeVector = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
                // The near plane is a tenth of the eye distance. An eye 261.3 units away gets a
                // near plane at about 26.1.
                float nearViewPlanePos = 0.1f * vEyeVector.Length();
                float farViewPlanePos = graphicWindow.farViewPlanePos;

                if (graphicWindow.containedCharacters.Count > 0)
                {
                    Vector3 center;
                    float radius;
                    CalculateCharactersGeometryCombinedData(out center, out radius);
                    // The combined radius is raised to at least 10000, so small scenes still get a
                    // deep far plane. With an eye distance of 261.3 and a radius of 100, the far
                    // plane becomes 261.3 + 2 * 10000 = 20261.3.
                    if (radius < 10000)
                    {
                        radius = 10000;
                    }
                    farViewPlanePos = vEyeVector.Length() + 2 * radius;
                }
                else
                {
                    // Without characters the far plane falls back to the shared default, scaled by
                    // VolumeScale.
                    farViewPlanePos = AbstractGraphicWindow.defaultFarViewPlanePos * graphicWindow.VolumeScale;
                }
                graphicWindow.SetProjectionMatrix(nearViewPlanePos, farViewPlanePos, graphicWindow.eyeViewAngle);
            }

            /// <summary>
            /// Computes a bounding center and radius for all characters. Callers must check that
            /// the list is not empty, because the average divides by the count and the maximum
            /// would stay at float.MinValue.
            /// </summary>
            private void CalculateCharactersGeometryCombinedData(out Vector3 center, out float radius)
            {
                center = Vector3.Empty;
                foreach (Character character in graphicWindow.containedCharacters)
                {
                    center += character.ObjectCenter;
                }
                // The center is the plain average of each character's ObjectCenter, not weighted
                // by size.
                center = center * (1 / (float)graphicWindow.containedCharacters.Count);
                float fMaxDis = float.MinValue;
                // Tries every ordered pair, including a character paired with itself, so one
                // character yields 2 * ObjectRadius and the result is its own radius. This costs
                // n² iterations.
                for (int i = 0; i < graphicWindow.containedCharacters.Count; i++)
                {
                    Character character = (Character)graphicWindow.containedCharacters[i];
                    for (int j = 0; j < graphicWindow.containedCharacters.Count; j++)
                    {
                        Character character2 = (Character)graphicWindow.containedCharacters[j];
                        float tmpDis = (character.ObjectCenter - character2.ObjectCenter).Length() + character.ObjectRadius + character2.ObjectRadius;
                        if (tmpDis > fMaxDis)
                        {
                            fMaxDis = tmpDis;
                        }
                    }
                }
                // Half of the widest pair span becomes the radius. Two characters at x=0 and x=10,
                // each with radius 1, give a span of 10+1+1=12, so the radius is 6 and the center
                // is at x=5.
                radius = fMaxDis / 2;
            }


        }

        /// <summary>
        /// The base for overlay controls. Every handler is an empty virtual, and Contains returns
        /// false, so a subclass that does not override hit-testing never claims the cursor.
        /// </summary>
        private class BaseControl
        {
            public AnimationPlayGraphicWindow graphicWindow;

            public BaseControl(AnimationPlayGraphicWindow graphicWindow)
            {
                this.graphicWindow = graphicWindow;
            }

            public virtual void InitializeDeviceObjects(Device device)
			{

			}

			public virtual bool Contains(int x, int y)
			{
				return false;
			}

			public virtual void OnMouseEnter(object sender, EventArgs e)
			{
				
			}
			
			public virtual void OnMouseUp(object sender, MouseEventArgs e)
			{
				
			}

			public virtual void OnMouseDown(object sender, MouseEventArgs e)
			{
				
			}

			public virtual void OnMouseMove(object sender, MouseEventArgs e)
			{
				
			}

			public virtual void OnMouseLeave(object sender, EventArgs e)
			{

			}

			public virtual void Render()
			{

			}

			public virtual void Dispose()
			{

			}
		}

		/// <summary>
		/// A rectangular panel at location and size that owns the Sprite its units draw with.
		/// </summary>
		private class ControlPanel:BaseControl
		{
			protected Point location;
		    protected Size size;

            public Sprite sprite;

			/// <summary>
			/// The render target's client area inset by 10 pixels on the left, top and right and by
			/// 40 at the bottom. An 800x600 target gives (10, 10, 780, 550).
			/// </summary>
			protected Rectangle renderWindowBondaryRectangle
			{
				get
				{
					Control control = graphicWindow.RenderTarget;
					return new Rectangle(10, 10, control.Width - 20, control.Height - 50);
				}
			}

            protected bool movingPosition;
		    protected int scrXSave;
		    protected int scrYSave;

		    protected ArrayList controls = new ArrayList();

            public ControlPanel(AnimationPlayGraphicWindow graphicWindow)
			    : base(graphicWindow)
			{
				this.graphicWindow = graphicWindow;
			}

		    public override void InitializeDeviceObjects(Device device)
			{
				sprite = new Sprite(device);
			}

			/// <summary>
			/// Reports a hit only when the point lies inside the panel rectangle and also inside
			/// one of the units in controls. Points in the gaps between units do not count.
			/// </summary>
			public override bool Contains(int x, int y)
			{
				if (AreaContains(x, y))
				{
					foreach (BaseControlUnit unit in controls)
					{
						if (unit.Contains(x, y))
						{
							return true;
						}
					}
				}
				return false;
			}

			public bool AreaContains(int x, int y)
			{
				return new Rectangle(location, size).Contains(x, y);
			}

		    public override void Dispose()
		    {
		        // The sprite stays null until InitializeDeviceObjects runs, so disposing a panel
		        // that was never initialized is skipped here.
		        if (sprite != null)
		        {
		            sprite.Dispose();
		        }
		    }
		}

		private partial class MiscControlPanelV:ControlPanel
		{
			private BaseButton addCharacterBtn;
		    private BaseButton removeCharacterBtn;

			private BaseButton rotationViewBtn;
			private BaseButton panViewBtn;
			private BaseButton zoomViewBtn;
			private BaseButton cameraBtn;

			private BaseButton floorVisibleBtn;
			private BaseButton envirLightingBtn;
			private BaseButton backColorBtn;

			private BaseButton viewResetBtn;

			private ArrayList buttons;

			private BaseButton underCursorBtn;
			
			/// <summary>
			/// Set when a mouse press has just switched a feature on, so the matching release does
			/// not switch it straight back off. Together they make a single click toggle the
			/// feature in either direction.
			/// </summary>
			private bool justTurnOnFloor;
			private bool justTurnOnLightManager;
			private bool justTurnOnAttachingCamera;

			public override void InitializeDeviceObjects(Device device)
			{
				base.InitializeDeviceObjects(device);
				foreach (BaseButton item in buttons)
				{
					item.InitializeDeviceObjects(device);
				}
			}

			public override void Render()
			{
				// The toggle buttons are re-synced with the window state on every frame, so
				// changes made elsewhere, such as through menus or the lighting form, show up on
				// the panel.
				floorVisibleBtn.Selected = graphicWindow.ShowFloor;
				envirLightingBtn.Selected = !graphicWindow.lightManager.Cleared;
				cameraBtn.Selected = graphicWindow.viewFromAttachingCamera;

				foreach (BaseButton item in buttons)
				{
					item.Render();
				}
			}

			private BaseButton GetUnderCursorButton(int x, int y)
			{
				foreach (BaseButton item in buttons)
				{
					if (item.Contains(x, y))
					{
						return item;
					}
				}
				return null;
			}

			public override void OnMouseEnter(object sender, EventArgs e)
			{
				
			}

		    public override void OnMouseUp(object sender, MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
				    // Switching off happens on release, and only if the feature was already on
				    // before this press. Tracing floor off: the press sets ShowFloor and
				    // justTurnOnFloor, and the release sees the flag and leaves it on. On the next
				    // click the press does nothing and the release turns it off.
				    if (floorVisibleBtn.Contains(e.X, e.Y) && underCursorBtn == floorVisibleBtn)
					{
						if (graphicWindow.ShowFloor && !justTurnOnFloor)
						{
							graphicWindow.ShowFloor = false;
						}
					}
					if (envirLightingBtn.Contains(e.X, e.Y) && underCursorBtn == envirLightingBtn)
					{
						if (!graphicWindow.lightManager.Cleared && !justTurnOnLightManager)
						{
							graphicWindow.SetLighting(false);
						}
					}
					if (cameraBtn.Contains(e.X, e.Y) && underCursorBtn == cameraBtn)
					{
						if (graphicWindow.viewFromAttachingCamera && !justTurnOnAttachingCamera)
						{
							graphicWindow.viewFromAttachingCamera = false;
						}
					}
					// Each action requires that the release is over the same button recorded at
					// press or hover, so dragging off a button cancels it.
					if (addCharacterBtn.Contains(e.X, e.Y) && underCursorBtn == addCharacterBtn)
					{
						graphicWindow.AddCharacter();
					}
				    if (removeCharacterBtn.Contains(e.X, e.Y) && underCursorBtn == removeCharacterBtn)
				    {
				        graphicWindow.RemoveCharacter();
				    }
					if (backColorBtn.Contains(e.X, e.Y) && underCursorBtn == backColorBtn)
					{
						// Interface input is disabled while the modal color dialog is open and
						// re-enabled afterwards.
						graphicWindow.InterfaceDisabled = true;

						ColorDialog dlg = new ColorDialog();
						dlg.FullOpen = true;
						dlg.SolidColorOnly = true;
						dlg.Color = graphicWindow.BackColor;
						// When no custom colors have been saved yet, the dialog starts with two
						// preset entries.
						dlg.CustomColors = graphicWindow.globalCustomColors == null ? new int[] {10855077, 16760576} : graphicWindow.globalCustomColors;
						if (DialogResult.OK == dlg.ShowDialog())
						{
							graphicWindow.BackColor = dlg.Color;
						}

						// Custom colors are copied back whether or not OK was pressed, so palette
						// edits survive a cancelled dialog.
						if (dlg.CustomColors != null && dlg.CustomColors.Length > 0)
						{
							graphicWindow.globalCustomColors = new int[dlg.CustomColors.Length];
							for (int i = 0; i < dlg.CustomColors.Length; i++)
							{
								graphicWindow.globalCustomColors[i] = dlg.CustomColors[i];
							}
						}

						graphicWindow.InterfaceDisabled = false;
					}
					if (viewResetBtn.Contains(e.X, e.Y) && underCursorBtn == viewResetBtn)
					{
						graphicWindow.ResetView();
					}

					// Momentary buttons are released here, while stuck-style buttons keep their
					// selection as a mode indicator.
					foreach (BaseButton item in buttons)
					{
						if (!item.isStuckStyle)
						{
							item.Selected = false;
						}
					}

					// The just-turned-on flags are cleared after every left release so they only
					// ever affect the release that follows their own press.
					justTurnOnFloor = false;
					justTurnOnLightManager = false;
					justTurnOnAttachingCamera = false;
					return;
				}

				// Right-clicking the floor or lighting buttons opens their settings instead of
				// toggling them.
				if (e.Button == MouseButtons.Right)
				{
					if (floorVisibleBtn.Contains(e.X, e.Y) && underCursorBtn == floorVisibleBtn)
					{
						ArrayList charsWasNotPausedArr = new ArrayList();
						// Running characters are paused while the floor texture is changed, and
						// they are recorded so that only those are resumed afterwards. Characters
						// that were already paused stay paused.
						foreach (CharacterObject character in graphicWindow.playSet.characters)
						{
						    if (!character.characterInfo.Paused)
						    {
						        charsWasNotPausedArr.Add(character.characterInfo);
						        character.characterInfo.Pause();
						    }
						}

						graphicWindow.InterfaceDisabled = true;
						graphicWindow.floor.SetTexture();
						graphicWindow.InterfaceDisabled = false;

						// Forces an immediate redraw so the new texture shows before playback
						// resumes.
						graphicWindow.FullRender();

						foreach (CharacterInfo characterInfo in charsWasNotPausedArr)
						{
							((MasterCharacterInfo)characterInfo).Resume();
						}
					}
					else if (envirLightingBtn.Contains(e.X, e.Y) && underCursorBtn == envirLightingBtn)
					{
						graphicWindow.InterfaceDisabled = true;

						Form frm = new AnimationDesign.EnvironmentLightingSettingForm(graphicWindow, null);
						frm.ShowDialog();

						graphicWindow.InterfaceDisabled = false;
					}
				}
			}

			public override void OnMouseDown(object sender, MouseEventArgs e)
			{
				// Only left presses inside the panel area are handled. Even a press that misses
				// every button still turns off canAdjustView, so clicks on the panel never start
				// camera navigation.
				if (AreaContains(e.X, e.Y) && e.Button == MouseButtons.Left)
			    {
			        underCursorBtn = GetUnderCursorButton(e.X, e.Y);
			        if (underCursorBtn != null)
			        {
			            // The floor, lighting and camera buttons only switch on at press time and
			            // record that fact. Switching off is left to OnMouseUp.
			            if (underCursorBtn == floorVisibleBtn)
			            {
			                if (!graphicWindow.ShowFloor)
			                {
			                    graphicWindow.ShowFloor = true;
			                    justTurnOnFloor = true;
			                }
			            }
			            else if (underCursorBtn == envirLightingBtn)
			            {
			                if (graphicWindow.lightManager.Cleared)
			                {
			                    graphicWindow.SetLighting(true);
			                    justTurnOnLightManager = true;
			                }
			            }
			            else if (underCursorBtn == cameraBtn)
			            {
			                if (!graphicWindow.viewFromAttachingCamera)
			                {
			                    graphicWindow.ViewFromAttachingCamera = true;
			                    justTurnOnAttachingCamera = true;
			                }
			            }
			            else
			            {
			                underCursorBtn.Selected = true;

			                // The rotate, pan and zoom buttons behave as a radio group: selecting
			                // one deselects the other two and sets the matching viewNavigateType.
			                if (underCursorBtn == rotationViewBtn || underCursorBtn == panViewBtn || underCursorBtn == zoomViewBtn)
			                {
			                    foreach (BaseButton item in buttons)
			                    {
			                        if (item == rotationViewBtn || item == panViewBtn || item == zoomViewBtn)
			                        {
			                            if (item != underCursorBtn)
			                            {
			                                item.Selected = false;
			                            }
			                        }
			                    }

			                    if (underCursorBtn == rotationViewBtn)
			                    {
			                        graphicWindow.viewNavigateType = ViewNavigateType.SimpleRotate;
			                    }
			                    else if (underCursorBtn == panViewBtn)
			                    {
			                        graphicWindow.viewNavigateType = ViewNavigateType.Pan;
			                    }
			                    else if (underCursorBtn == zoomViewBtn)
			                    {
			                        graphicWindow.viewNavigateType = ViewNavigateType.Zoom;
			                    }
			                }
			            }
			        }

			        graphicWindow.cursorClerk.canAdjustView = false;
			    }
			}

			public override void OnMouseMove(object sender, MouseEventArgs e)
			{
				// Hover tracking runs only while no mouse button is held, so underCursorBtn keeps
				// the pressed button during a drag. This lets OnMouseUp compare the release
				// position against it.
				if (AreaContains(e.X, e.Y) && e.Button == MouseButtons.None)
				{
					foreach (BaseButton item in buttons)
					{
						item.Highlighted = false;
					}
					underCursorBtn = GetUnderCursorButton(e.X, e.Y);
					if (underCursorBtn != null)
					{
						// Marks the cursor as over a control unit. This handler sets the flag but
						// never clears it.
						graphicWindow.isCursorHoveringControlUnits = true;
						underCursorBtn.Highlighted = true;
					}
				}
			}

			public override void OnMouseLeave(object sender, EventArgs e)
			{
				
			}

			public override void Dispose()
			{
				// Disposes the panel's sprite first, then each button's own device resources.
				base.Dispose();
				foreach (BaseButton item in buttons)
				{
					item.Dispose();
				}
			}

		}

		private partial class MiscControlPanelH:ControlPanel
		{
			#region private class WindowButton

			private class WindowButton : BaseButton
			{
				public WindowButton(ControlPanel miscControlPanel, Point location, string imageFileNamePlain, string imageFileNameHighlighted, string imageFileNameSelected, bool isStuckStyle)
					: base(miscControlPanel, location, imageFileNamePlain, imageFileNameHighlighted, imageFileNameSelected, isStuckStyle)
				{

				}

				/// <summary>
				/// Shrinks the hit area by 2 pixels on each side. A button at (100, 5) sized 20x20
				/// responds only within (102, 7, 16, 16).
				/// </summary>
				public override bool Contains(int x, int y)
				{
                    Rectangle rect = new Rectangle(new Point(location.X + 2, location.Y + 2), new Size(size.Width - 4, size.Height - 4));

					if (rect.Contains(x, y))
					{
						return true;
					}
					return false;
				}
			}

			#endregion

			#region private class SpeedTrackBar

			private partial class SpeedTrackBar : WindowButton
			{
				/// <summary>
				/// Indicator geometry and the track box are stored relative to the track bar's
				/// location, which is why every hit test adds location first.
				/// </summary>
				private Size indicatorSize;

				private Point indicatorLocation;

				/// <summary>
				/// The indicator-centre X that represents value 0, with one pixel equal to one
				/// value step.
				/// </summary>
				private int centerPos;
				
				private Rectangle containBoxRect;

				private int maxVal;
				private int minVal;

				/// <summary>
				/// Two triangles, in indicator-local coordinates, that form the grabbable shape of
				/// the indicator.
				/// </summary>
				private Point indicatorTriangleLPoint1;
				private Point indicatorTriangleLPoint2;
				private Point indicatorTriangleLPoint3;

				private Point indicatorTriangleRPoint1;
				private Point indicatorTriangleRPoint2;
				private Point indicatorTriangleRPoint3;

				private bool mouseDownOnIndicator;
				private int mouseXSave;

                public void OnMouseUp(object sender, MouseEventArgs e)
				{
					if (e.Button == MouseButtons.Left)
					{
						// Ends a drag. MiscControlPanelH forwards every release here, so a drag
						// ends even when the button is released outside the panel.
						mouseDownOnIndicator = false;
					}
				}

                public void OnMouseDown(object sender, MouseEventArgs e)
				{
					if (e.Button == MouseButtons.Left)
					{
						// Pressing on the indicator starts a drag from the current X. Pressing
						// elsewhere in the track box nudges the indicator one step toward the
						// click.
						if (IndicatorContainsPoint(e.X, e.Y))
						{
							mouseDownOnIndicator = true;

							mouseXSave = e.X;
						}
						else if (containeBoxContains(e.X, e.Y))
						{
							// Compares the click with the indicator centre, both relative to the
							// track bar. A click exactly on the centre causes no movement.
							int abspos = (e.X - location.X) - (indicatorLocation.X + indicatorSize.Width / 2);
							if (abspos > 0)
							{
								MovePosition(1);
							}
							else if (abspos < 0)
							{
								MovePosition(-1);
							}
						}
					}
					else if (e.Button == MouseButtons.Right)
					{
				        // A right-click anywhere in the track box returns the speed to value 0,
				        // which is a modifier of 1.
				        if (containeBoxContains(e.X, e.Y))
				        {
				            ResetPosition();
				        }
					}
				}
				
				public void OnMouseMove(object sender, MouseEventArgs e)
				{
					if (e.Button == MouseButtons.Left)
					{
                        if (mouseDownOnIndicator)
                        {
                            // Moves by the pixel delta since the last move event and then
                            // re-bases, so the indicator follows the cursor incrementally.
                            MovePosition(e.X - mouseXSave);

                            mouseXSave = e.X;
                        }
					}
				}

				private bool containeBoxContains(int x, int y)
				{
					Rectangle rectangle = new Rectangle(new Point(location.X + containBoxRect.X, location.Y + containBoxRect.Y), containBoxRect.Size);

					return rectangle.Contains(x, y);
				}

				private bool IndicatorContainsPoint(int x, int y)
				{
					// Checks the bounding rectangle first and then the two triangles, so clicks on
					// the transparent corners of the indicator image miss.
					Rectangle rectangle = new Rectangle(new Point(location.X + indicatorLocation.X, location.Y + indicatorLocation.Y), indicatorSize);
				    if (rectangle.Contains(x, y))
				    {
				        if (My3DUtil.IsTriangleContainsPoint(new Vector2(x - location.X - indicatorLocation.X, y - location.Y - indicatorLocation.Y), new Vector2(indicatorTriangleLPoint1.X, indicatorTriangleLPoint1.Y), new Vector2(indicatorTriangleLPoint2.X, indicatorTriangleLPoint2.Y), new Vector2(indicatorTriangleLPoint3.X, indicatorTriangleLPoint3.Y)))
				        {
				            return true;
				        }
				        if (My3DUtil.IsTriangleContainsPoint(new Vector2(x - location.X - indicatorLocation.X, y - location.Y - indicatorLocation.Y), new Vector2(indicatorTriangleRPoint1.X, indicatorTriangleRPoint1.Y), new Vector2(indicatorTriangleRPoint2.X, indicatorTriangleRPoint2.Y), new Vector2(indicatorTriangleRPoint3.X, indicatorTriangleRPoint3.Y)))
				        {
				            return true;
				        }
				    }
				    return false;
				}

				private int GetValueFromePosition()
				{
					// Converts the indicator's left X to a value. With centerPos 60 and an
					// indicator width of 10, an X of 70 gives 70 + 5 - 60 = 15.
					return indicatorLocation.X + indicatorSize.Width / 2 - centerPos;
				}

			    private int GetPositionFrameValue(int val)
				{
					// The inverse of GetValueFromePosition: with the same numbers, value 0 maps to
					// X 55.
					return val + (centerPos - indicatorSize.Width / 2);
				}

				private void ResetPosition()
				{
					SetPosition(GetPositionFrameValue(0));
					SetModifier();
				}

				private void MovePosition(int amount)
				{
					// The position is applied first and the resulting value is then checked, being
					// reset to the position for maxVal or minVal when it falls outside that range.
					SetPosition(indicatorLocation.X + amount);

					int posValue = GetValueFromePosition();
					if (posValue > maxVal)
					{
						SetPosition(GetPositionFrameValue(maxVal));
					}
					else if (posValue < minVal)
					{
						SetPosition(GetPositionFrameValue(minVal));
					}

					SetModifier();
				}

				private void SetModifier()
				{
					// Each value step compounds the speed by 3%, giving 1.03^v for positive values
					// and 0.97^|v| for negative ones. For example, v = 10 gives about 1.344 and v
					// = -10 about 0.737.
					float timeModifier = GetValueFromePosition();
					float stepStep = 0.03f;
					float modifier = 1.0f;
					if (timeModifier >= 0)
					{
						for (int i = 0; i < timeModifier; i ++)
						{
							modifier += modifier * stepStep;
						}
					}
					else
					{
						for (int i = 0; i < Math.Abs(timeModifier); i++)
						{
							modifier -= modifier * stepStep;
						}
					}
					controlPanel.graphicWindow.SetAppTimeModifier(modifier);
				}

				#region Render

				public override void Render()
				{
					// Draws the track background with the plain texture at the bar's location,
					// then the indicator with the highlighted texture at its offset. Each draw
					// uses its own alpha-blended Begin/End on the panel's shared sprite.
					Texture tx0 = plainTx;
					if (tx0 != null)
					{
						Sprite sprite = controlPanel.sprite;

                        sprite.Begin(SpriteFlags.AlphaBlend);
						sprite.Draw(tx0, new Rectangle(new Point(0, 0), size), new Vector3(0, 0, 0), new Vector3(location.X, location.Y, 0), Color.White);
						sprite.End();
					}

					Texture tx = highlightedTx;
					if (tx != null)
					{
						Sprite sprite = controlPanel.sprite;

                        sprite.Begin(SpriteFlags.AlphaBlend);
						sprite.Draw(tx, new Rectangle(new Point(0, 0), indicatorSize), new Vector3(0, 0, 0), new Vector3(location.X + indicatorLocation.X, location.Y + indicatorLocation.Y, 0), Color.White);
						sprite.End();
					}
				}
                #endregion

            }
			#endregion

            private ArrayList buttons;

		    private WindowButton minimizeButton;
			private WindowButton closeButton;
			private WindowButton helpButton;
			private WindowButton designButton;

			private SpeedTrackBar speedTrackBar;

            private BaseButton underCursorBtn;

            /// <summary>
            /// After the first help click, later clicks open the table of contents instead of the
            /// introduction topic.
            /// </summary>
            private bool helpShowed;

			public override void InitializeDeviceObjects(Device device)
			{
				base.InitializeDeviceObjects(device);
				foreach (BaseButton item in buttons)
				{
					item.InitializeDeviceObjects(device);
				}
			}

			private BaseButton GetUnderCursorButton(int x, int y)
			{
				foreach (BaseButton item in buttons)
				{
					if (item.Contains(x, y))
					{
						return item;
					}
				}
				return null;
			}

			public override void OnMouseEnter(object sender, EventArgs e)
			{
				
			}

		    public override void OnMouseUp(object sender, MouseEventArgs e)
			{
                // The track bar always sees releases, so a drag that started on its indicator ends
                // wherever the mouse is released.
                speedTrackBar.OnMouseUp(sender, e);

				if (e.Button == MouseButtons.Left)
				{
					// A button acts only when the release is inside the panel and still over the
					// button recorded by hover.
					if (AreaContains(e.X, e.Y) && underCursorBtn != null && underCursorBtn.Contains(e.X, e.Y))
					{
						if (underCursorBtn == closeButton)
						{
							graphicWindow.mainForm.Close();
						}
						else if (underCursorBtn == minimizeButton)
						{
							graphicWindow.mainForm.WindowState = FormWindowState.Minimized;
						}
                        else if (underCursorBtn == helpButton)
                        {
                            // The help file is looked up on a path relative to the working
                            // directory, and its name is built from the product name and version.
                            string chmFileName = graphicWindow.prodName + " " + graphicWindow.prodVersion + " Help.chm";
                            string chmFilePath = "Help\\" + chmFileName;
                            string htmPath = chmFileName + "::/Topics/Animation Player/IntroductionToAnimationPlay.htm";
                            if (helpShowed)
                            {
                                Help.ShowHelp(graphicWindow.mainForm, chmFilePath, HelpNavigator.TableOfContents);
                            }
                            else
                            {
                                Help.ShowHelp(graphicWindow.mainForm, chmFilePath, HelpNavigator.Topic, htmPath);
                            }
                            helpShowed = true;
                        }
						else if (underCursorBtn == designButton)
						{
                            ((AnimationPlayForm)graphicWindow.mainForm).GotoAnimationDesigner = true;
							graphicWindow.mainForm.Close();
						}
					}

					// Every left release clears all button states and forgets the hovered button,
					// so the next press needs a fresh hover.
					foreach (BaseButton item in buttons)
					{
						item.Selected = false;
						item.Highlighted = false;
					}

					underCursorBtn = null;
				}
			}

            public override void OnMouseDown(object sender, MouseEventArgs e)
			{
                if (AreaContains(e.X, e.Y))
                {
                    // The track bar only receives presses that fall inside the panel area.
                    speedTrackBar.OnMouseDown(sender, e);
                }

				if (AreaContains(e.X, e.Y) && e.Button == MouseButtons.Left)
				{
					// underCursorBtn comes from the last hover in OnMouseMove, and the press marks
					// that button as pressed and stops camera navigation.
					if (underCursorBtn != null)
					{
						underCursorBtn.Selected = true;

						graphicWindow.cursorClerk.canAdjustView = false;
					}
				}
			}

			public override void OnMouseMove(object sender, MouseEventArgs e)
			{
                // Moves are always forwarded so that dragging the indicator keeps working after
                // the cursor leaves the panel.
                speedTrackBar.OnMouseMove(sender, e);

				// Highlights are cleared on every unpressed move, even outside the panel, so
				// leaving the panel removes the hover highlight.
				if (e.Button == MouseButtons.None)
				{
					foreach (BaseButton item in buttons)
					{
						item.Highlighted = false;
					}
					if (AreaContains(e.X, e.Y))
					{
						underCursorBtn = GetUnderCursorButton(e.X, e.Y);
                        if (underCursorBtn != null)
                        {
                            graphicWindow.isCursorHoveringControlUnits = true;
                            underCursorBtn.Highlighted = true;
                        }
					}
				}
			}

			public override void OnMouseLeave(object sender, EventArgs e)
			{
				
			}

            public override void Dispose()
            {
                base.Dispose();
                foreach (BaseButton item in buttons)
                {
                    item.Dispose();
                }
            }

        }

		/// <summary>
		/// The base for items hit-tested inside a panel. By default it reports no hit.
		/// </summary>
		private class BaseControlUnit
		{
			public virtual bool Contains(int x, int y)
			{
			    return false;
			}
		}

		private partial class BaseButton : BaseControlUnit
		{
			protected ControlPanel controlPanel;

            public Point location;
            protected Size size;

			/// <summary>
			/// When true, MiscControlPanelV leaves the button selected after the mouse is released,
			/// so it can show an active mode.
			/// </summary>
			public bool isStuckStyle;

			public string imageFileNamePlain;
			public string imageFileNameHighlighted;
			private string imageFileNameSelected;
		    
            /// <summary>
            /// These textures are read by SpeedTrackBar.Render: the plain one for the track and the
            /// highlighted one for the indicator.
            /// </summary>
            protected Texture plainTx;
			protected Texture highlightedTx;
			protected Texture selectedTx;

			private bool highlighted;
			private bool selected;

            public bool Highlighted
		    {
                get { return highlighted; }
                set { highlighted = value; }
		    }

            public bool Selected
            {
                get { return selected; }
                set { selected = value; }
            }
		}

	}
}
