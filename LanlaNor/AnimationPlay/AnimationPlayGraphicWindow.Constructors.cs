/*
 * Builds the on-screen control panels of the player's graphic window. These are the vertical tool
 * column, the horizontal speed bar with window buttons, the 3×3 object manipulation pad, the
 * per-character animation bars and the object list box. Each constructor sets a location, computes
 * a size from the buttons it places, and fills the buttons list and controls. Dragging a panel
 * shifts it within the render window bounds: the pad offsets each button, while the animation
 * panel lays itself out again with BuildControlBars. Hover handlers highlight one button and set
 * the window's isCursorHovering flags. Also here: the level camera frame for the follow camera.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// Move directions handed to MasterCharacterInfo.MoveAnimation as int: 0 forward (up), 1 back
	/// (down), 2 and 3 sideways.
	/// </summary>
	public enum MoveModifierLiteral : int
	{
		/// <summary>
		/// The numeric values are what MoveAnimation receives, so reordering members changes which
		/// move is played.
		/// </summary>
		up = 0,
		down = 1,
		left = 2,
		right = 3
	}

	/// <summary>
	/// Constructors and layout of the control panels, and the small helpers the other pieces call.
	/// </summary>
	public partial class AnimationPlayGraphicWindow : BaseGraphicWindow
	{
		/// <summary>
		/// A key change acts on the selected character only: a pending pause or resume request for
		/// all characters is dropped.
		/// </summary>
		private void SetFlagAffectAll(bool affectAll)
		{
			// With affectAll true, the pending flags are left as they are rather than set.
			if (!affectAll)
			{
				pausingAllAnimations = false;
				resumingAllAnimations = false;
			}
		}

		/// <summary>
		/// The frame the follow camera is held in: the character's position with its facing
		/// direction turned level, so the camera turns with the character but never rolls or
		/// pitches with it.
		/// </summary>
		private static Matrix GetCameraHoldingMatrix(Character character)
		{
			// Example: facing (0.6, 0.8, 0) loses its Y part and normalizes to (1, 0, 0); right =
			// up × dir = (0, 0, -1). Facing +Z gives right +X.
			Vector3 vDir = character.ObjectFacingDirection;
			vDir.Y = 0.0f;
			// Straight up or down facing has no level part. +Z is used instead, so Normalize never
			// gets a zero vector.
			if (vDir == Vector3.Empty)
			{
				vDir = new Vector3(0.0f, 0.0f, 1.0f);
			}
			vDir.Normalize();
			Vector3 vUp = new Vector3(0.0f, 1.0f, 0.0f);
			Vector3 vRight = Vector3.Cross(vUp, vDir);

			// Translation fills the fourth row. Rows one to three become unit right, up and
			// forward, so local X, Y and Z map to them and the character's scale is not carried
			// over.
			Matrix mat = Matrix.Translation(character.ObjectPosition);
			mat.M11 = vRight.X; mat.M12 = vRight.Y; mat.M13 = vRight.Z;
			mat.M21 = vUp.X; mat.M22 = vUp.Y; mat.M23 = vUp.Z;
			mat.M31 = vDir.X; mat.M32 = vDir.Y; mat.M33 = vDir.Z;
			return mat;
		}

		public partial class CharacterObject
		{
			/// <summary>
			/// level: the camera frame of GetCameraHoldingMatrix(Character); otherwise the
			/// character's own world matrix.
			/// </summary>
			public Matrix GetCameraHoldingMatrix(bool level)
			{
				if (level)
				{
					return AnimationPlayGraphicWindow.GetCameraHoldingMatrix(characterInfo.character);
				}
				// The full world matrix, including tilt and scale.
				return characterInfo.character.Matrix;
			}
		}

		#region panel constructors

		private partial class BaseButton
		{
			public BaseButton(ControlPanel controlPanel, Point location, string imageFileNamePlain, string imageFileNameHighlighted, string imageFileNameSelected, bool isStuckStyle)
			{
				this.controlPanel = controlPanel;
				this.location = location;
				// Every button of these panels is 28×28.
				this.size = new Size(28, 28);
				this.imageFileNamePlain = imageFileNamePlain;
				this.imageFileNameHighlighted = imageFileNameHighlighted;
				this.imageFileNameSelected = imageFileNameSelected;
				this.isStuckStyle = isStuckStyle;
			}
		}

		private partial class MiscControlPanelV
		{
			public MiscControlPanelV(AnimationPlayGraphicWindow graphicWindow)
				: base(graphicWindow)
			{
				// Buttons are 30 apart, leaving a 2 px gap between 28 px buttons. step / 3 adds a
				// 10 px gap between groups.
				int step = 30;
				location = new Point(10, 50);
				int y = location.Y;

				// From y 50: add 50, remove 80, rotation 120, pan 150, zoom 180, camera 210, floor
				// 250, lighting 280, back colour 310, reset 340; y ends at 370.
				addCharacterBtn = NewButton("addCharacter", ref y, step, false);
				removeCharacterBtn = NewButton("removeCharacter", ref y, step, false);
				y += step / 3;
				rotationViewBtn = NewButton("rotationView", ref y, step, true);
				panViewBtn = NewButton("panView", ref y, step, true);
				zoomViewBtn = NewButton("zoomView", ref y, step, true);
				cameraBtn = NewButton("attachingCamera", ref y, step, true);
				y += step / 3;
				floorVisibleBtn = NewButton("floorVisible", ref y, step, true);
				envirLightingBtn = NewButton("environmentLighting", ref y, step, true);
				backColorBtn = NewButton("backColor", ref y, step, false);
				viewResetBtn = NewButton("viewReset", ref y, step, false);

				buttons = new ArrayList(new BaseButton[] { addCharacterBtn, removeCharacterBtn, rotationViewBtn, panViewBtn, zoomViewBtn,
					cameraBtn, floorVisibleBtn, envirLightingBtn, backColorBtn, viewResetBtn });
				foreach (BaseButton item in buttons)
				{
					controls.Add(item);
				}
				// Height is the y left after the last button: 370 - 50 = 320.
				size = new Size(28, y - location.Y);

				// Rotation is the navigation mode the window starts in.
				rotationViewBtn.Selected = true;
			}

			private BaseButton NewButton(string name, ref int y, int step, bool isStuckStyle)
			{
				// "panView" becomes "panViewPlain.gif", "panViewHighlighted.gif" and
				// "panViewSelected.gif".
				BaseButton button = new BaseButton(this, new Point(location.X, y), name + "Plain.gif", name + "Highlighted.gif", name + "Selected.gif", isStuckStyle);
				y += step;
				return button;
			}
		}

		private partial class MiscControlPanelH
		{
			public MiscControlPanelH(AnimationPlayGraphicWindow graphicWindow)
				: base(graphicWindow)
			{
				location = new Point(50, 10);
				// The 20 px high bar is moved down 4 px to centre it in the 28 px row.
				speedTrackBar = new SpeedTrackBar(this, new Point(location.X, location.Y + 4), "speedTrackBar.gif", "speedTrackBarIndicator.gif");
				// Buttons start 8 px past the right end of the 128 px track and are spaced 30
				// apart. The close button ends at x + 118, so the panel is 136 + 118 = 254 px
				// wide.
				int x = location.X + 136;
				designButton = new WindowButton(this, new Point(x, location.Y), "designPlain.gif", "designHighlighted.gif", "designSelected.gif", false);
				helpButton = new WindowButton(this, new Point(x + 30, location.Y), "helpPlain.gif", "helpHighlighted.gif", "helpSelected.gif", false);
				minimizeButton = new WindowButton(this, new Point(x + 60, location.Y), "minimizePlain.gif", "minimizeHighlighted.gif", "minimizeSelected.gif", false);
				closeButton = new WindowButton(this, new Point(x + 90, location.Y), "closePlain.gif", "closeHighlighted.gif", "closeSelected.gif", false);

				buttons = new ArrayList(new BaseButton[] { speedTrackBar, designButton, helpButton, minimizeButton, closeButton });
				foreach (BaseButton item in buttons)
				{
					controls.Add(item);
				}
				size = new Size(x + 118 - location.X, 28);
			}

			private partial class SpeedTrackBar
			{
				/// <summary>
				/// The plain image is the track, the highlighted image the indicator. Values run
				/// from -50 to 50 (speed 0.97^50 to 1.03^50), 0 in the middle.
				/// </summary>
				public SpeedTrackBar(ControlPanel miscControlPanel, Point location, string imageFileNameTrack, string imageFileNameIndicator)
					: base(miscControlPanel, location, imageFileNameTrack, imageFileNameIndicator, null, false)
				{
					size = new Size(128, 20);
					indicatorSize = new Size(10, 16);
					containBoxRect = new Rectangle(0, 0, size.Width, size.Height);
					// 64, the middle of the 128 px track.
					centerPos = size.Width / 2;
					maxVal = 50;
					minVal = -50;

					// A downward pointer split into its left and right halves.
					indicatorTriangleLPoint1 = new Point(0, 0);
					indicatorTriangleLPoint2 = new Point(indicatorSize.Width / 2, 0);
					indicatorTriangleLPoint3 = new Point(indicatorSize.Width / 2, indicatorSize.Height);
					indicatorTriangleRPoint1 = new Point(indicatorSize.Width / 2, 0);
					indicatorTriangleRPoint2 = new Point(indicatorSize.Width, 0);
					indicatorTriangleRPoint3 = new Point(indicatorSize.Width / 2, indicatorSize.Height);

					// (20 - 16) / 2 = 2 px from the top; only X changes after this.
					indicatorLocation = new Point(0, (size.Height - indicatorSize.Height) / 2);
					SetPosition(GetPositionFrameValue(0));
				}

				/// <summary>
				/// Places the indicator's left edge at x, in pixels from the track's left edge.
				/// </summary>
				public void SetPosition(int x)
				{
					indicatorLocation.X = x;
				}
			}
		}

		private partial class ObjectManipulateManager
		{
			public ObjectManipulateManager(AnimationPlayGraphicWindow graphicWindow)
				: base(graphicWindow)
			{
				int b = 24;
				// The 72×72 pad sits 50 px from the left, its bottom 60 px above the render
				// target's bottom. A 640 px target gives y 508.
				location = new Point(50, graphicWindow.RenderTarget.Height - 60 - 3 * b);
				size = new Size(3 * b, 3 * b);
				int x = location.X, y = location.Y;

				// Rotation arrows at the corners, move arrows at the sides, the drag button in the
				// middle. The order follows the Buttons enum.
				rotationButtonCWTop = new RotationButtonCWTop(this, new Point(x + 2 * b, y));
				rotationButtonCWBottom = new RotationButtonCWBottom(this, new Point(x + 2 * b, y + 2 * b));
				rotationButtonCCWTop = new RotationButtonCCWTop(this, new Point(x, y));
				rotationButtonCCWBottom = new RotationButtonCCWBottom(this, new Point(x, y + 2 * b));
				motionButtonTop = new MotionButtonTop(this, new Point(x + b, y));
				motionButtonBottom = new MotionButtonBottom(this, new Point(x + b, y + 2 * b));
				motionButtonLeft = new MotionButtonLeft(this, new Point(x, y + b));
				motionButtonRight = new MotionButtonRight(this, new Point(x + 2 * b, y + b));
				centerButton = new CenterButton(this, new Point(x + b, y + b));

				buttons = new ArrayList(new BaseButton[] { rotationButtonCWTop, rotationButtonCWBottom, rotationButtonCCWTop, rotationButtonCCWBottom,
					motionButtonTop, motionButtonBottom, motionButtonLeft, motionButtonRight, centerButton });
				foreach (BaseButton ab in buttons)
				{
					controls.Add(ab);
				}
			}

			private partial class BaseButton
			{
				public BaseButton(ObjectManipulateManager objectManipulateManager, Point location)
				{
					this.objectManipulateManager = objectManipulateManager;
					this.location = location;
					this.size = new System.Drawing.Size(24, 24);
				}
			}

			/// <summary>
			/// Hover highlights the arrow under the cursor; a left drag started on the centre
			/// button moves the whole panel.
			/// </summary>
			public override void OnMouseMove(object sender, MouseEventArgs e)
			{
				if (movingPosition && e.Button == MouseButtons.Left)
				{
					Rectangle bound = renderWindowBondaryRectangle;
					// The move is clamped so the panel stays inside the bounds. With Right 928,
					// width 72 and X 850, dx is at most 6 even if the mouse moved 20. The saved
					// point advances only by the applied dx, so the panel follows again only once
					// the cursor comes back to it.
					int dx = Math.Max(bound.Left - location.X, Math.Min(bound.Right - size.Width - location.X, e.X - scrXSave));
					int dy = Math.Max(bound.Top - location.Y, Math.Min(bound.Bottom - size.Height - location.Y, e.Y - scrYSave));
					location.Offset(dx, dy);
					foreach (BaseButton ab in buttons)
					{
						// Each button holds its own location and is shifted by the same amount.
						ab.location.Offset(dx, dy);
					}
					scrXSave += dx;
					scrYSave += dy;
					return;
				}

				// Hover applies only with no mouse button held. All highlights are cleared first,
				// so at most one arrow is lit.
				if (e.Button == MouseButtons.None)
				{
					foreach (BaseButton ab in buttons)
					{
						ab.Highlighted = false;
					}
					if (AreaContains(e.X, e.Y))
					{
						BaseButton ab = GetUnderCursorButton(e.X, e.Y);
						if (ab != null)
						{
							ab.Highlighted = true;
							graphicWindow.isCursorHoveringControlUnits = true;
						}
					}
				}
			}
		}

		private partial class AnimationControlManager
		{
			public AnimationControlManager(AnimationPlayGraphicWindow graphicWindow)
				: base(graphicWindow)
			{
				location = new Point(50, 50);
				// These must exist before BuildControlBars, which positions and shows them.
				pauseButton = new PauseButton(this);
				randomButton = new RandomButton(this);
				characterNameLabel = new CharacterNameLabel(this);
				animationControlBars = new ArrayList();
				BuildControlBars();
			}

			/// <summary>
			/// Lays out the name label, the pause and random buttons and one bar per animation of
			/// the current character (animations without a built bone action get none).
			/// </summary>
			private void BuildControlBars()
			{
				animationControlBars = new ArrayList();
				// The old buttons are discarded, so references to them are cleared with the old
				// bars.
				highlightedButton = null;
				selectedButton = null;

				bool visible = (characterInfo != null);
				characterNameLabel.visible = visible;
				pauseButton.visible = visible;
				randomButton.visible = visible;
				if (characterInfo is MasterCharacterInfo)
				{
					// Other character types leave the random button's state as it was.
					randomButton.selected = ((MasterCharacterInfo)characterInfo).isInRandomPlayMode;
				}

				ArrayList aniInfos = new ArrayList();
				if (characterInfo != null && characterInfo.animationInfos != null)
				{
					foreach (AnimationInfo aniInfo in characterInfo.animationInfos)
					{
						if (aniInfo.BoneAction != null)
						{
							aniInfos.Add(aniInfo);
						}
					}
				}

				// The name button is as wide as the longest "<key> name" text.
				nameButtonLength = 24;
				// A 1×1 bitmap only provides a Graphics to measure text with. The width is the
				// text plus 8 px, with a minimum of 24.
				using (Bitmap bmp = new Bitmap(1, 1))
				using (Graphics g = Graphics.FromImage(bmp))
				using (System.Drawing.Font font = new System.Drawing.Font("Microsoft Sans Serif", 8, FontStyle.Regular))
				{
					foreach (AnimationInfo aniInfo in aniInfos)
					{
						// Uses the Key name, so an animation without a key reads "<Escape> name".
						int width = (int)g.MeasureString("<" + aniInfo.key.ToString() + "> " + aniInfo.aniName, font).Width + 8;
						nameButtonLength = Math.Max(nameButtonLength, width);
					}
				}

				// Disable, loop, once, retreat and stop buttons plus the name button, the same sum
				// AnimationControlBar adds up.
				int barWidth = nameButtonLength + 5 * buttonSize.Width;
				int labelHeight = 20;
				int spotButtonWidth = 20;
				characterNameLabel.location = location;
				// Leaves room for two 20 px spot buttons with 2 px gaps, with a minimum of 80.
				// Example: name 100 and 20 px buttons give bar 200, label 156, pause at X + 158,
				// random at X + 180.
				characterNameLabel.Size = new Size(Math.Max(barWidth - 2 * (spotButtonWidth + 2), 80), labelHeight);
				pauseButton.location = new Point(location.X + characterNameLabel.Size.Width + 2, location.Y);
				randomButton.location = new Point(pauseButton.location.X + spotButtonWidth + 2, location.Y);

				// Bars stack below the label row, each followed by a 2 px gap.
				int y = location.Y + labelHeight + 2;
				foreach (AnimationInfo aniInfo in aniInfos)
				{
					animationControlBars.Add(new AnimationControlBar(this, aniInfo, new Point(location.X, y)));
					y += buttonSize.Height + 2;
				}
				// Wide enough for whichever is wider: the bars or the label row.
				size = new Size(Math.Max(barWidth, randomButton.location.X + spotButtonWidth - location.X), y - location.Y);
			}

			/// <summary>
			/// Hover highlights the bar button under the cursor and flags the affect-all corners; a
			/// left drag started on the name label or an animation name moves the panel.
			/// </summary>
			public override void OnMouseMove(object sender, MouseEventArgs e)
			{
				if (movingPosition && e.Button == MouseButtons.Left)
				{
					Rectangle bound = renderWindowBondaryRectangle;
					int dx = Math.Max(bound.Left - location.X, Math.Min(bound.Right - size.Width - location.X, e.X - scrXSave));
					int dy = Math.Max(bound.Top - location.Y, Math.Min(bound.Bottom - size.Height - location.Y, e.Y - scrYSave));
					location.Offset(dx, dy);
					scrXSave += dx;
					scrYSave += dy;
					// The drag lays everything out again at the new location rather than
					// offsetting each part; this also drops the highlight and selection.
					BuildControlBars();
					return;
				}

				if (e.Button == MouseButtons.None)
				{
					// Every bar's highlight is cleared; the first bar that reports a button under
					// the cursor wins.
					AnimationControlBar.AnimationControlButton underCursorButton = null;
					foreach (AnimationControlBar animationControlBar in animationControlBars)
					{
						animationControlBar.RemoveButtonHighlightState();
						if (underCursorButton == null)
						{
							underCursorButton = animationControlBar.GetUnderCursorButton(e.X, e.Y);
						}
					}
					HighlightedButton = underCursorButton;

					if (characterInfo != null && Contains(e.X, e.Y))
					{
						graphicWindow.isCursorHoveringControlUnits = true;
						// The affect-all flag is raised only over the spot areas of pause or
						// random.
						if (pauseButton.ContainsInAffectAllSpot(e.X, e.Y) || randomButton.ContainsInAffectAllSpot(e.X, e.Y))
						{
							graphicWindow.isCursorHoveringAffectAllSpot = true;
						}
					}
				}
			}

			private partial class AffectAllSpotButton
			{
				public AffectAllSpotButton()
				{
					// Matches the 20 px spot width and label height used by BuildControlBars.
					this.size = new Size(20, 20);
				}
			}

			private partial class CharacterNameLabel
			{
				public CharacterNameLabel(AnimationControlManager animationControlManager)
				{
					this.animationControlManager = animationControlManager;
				}

				public Size Size
				{
					get { return size; }
					set { size = value; }
				}
			}

			public partial class AnimationControlBar
			{
				/// <summary>
				/// One row: disable marker, "&lt;key&gt; name", then loop, once, once-and-retreat and
				/// stop.
				/// </summary>
				public AnimationControlBar(AnimationControlManager animationControlManager, AnimationInfo aniInfo, Point location)
				{
					this.animationControlManager = animationControlManager;
					this.aniInfo = aniInfo;
					this.location = location;

					AnimationControlManager m = animationControlManager;
					Size bs = m.buttonSize;
					int x = location.X;
					animationControlButtons = new ArrayList();
					// The disable marker and the name button have no highlight texture; the name
					// button also has no selected one.
					animationControlButtons.Add(new DisableStatusButton(this, new Point(x, location.Y), bs, m.txDisabledPlain, null, m.txDisabledSelected));
					x += bs.Width;
					animationControlButtons.Add(new AniNameButton(this, new Point(x, location.Y), new Size(m.nameButtonLength, bs.Height), m.txNamePlain, null, null));
					x += m.nameButtonLength;
					animationControlButtons.Add(new AniLoopButton(this, new Point(x, location.Y), bs, m.txLoopPlain, m.txLoopHighlighted, m.txLoopSelected));
					x += bs.Width;
					animationControlButtons.Add(new AniOnceButton(this, new Point(x, location.Y), bs, m.txOncePlain, m.txOnceHighlighted, m.txOnceSelected));
					x += bs.Width;
					animationControlButtons.Add(new AniOnceAndRetreatButton(this, new Point(x, location.Y), bs, m.txOnceAndRetreatPlain, m.txOnceAndRetreatHighlighted, m.txOnceAndRetreatSelected));
					x += bs.Width;
					animationControlButtons.Add(new AniStopButton(this, new Point(x, location.Y), bs, m.txStopPlain, m.txStopHighlighted, m.txStopSelected));
					x += bs.Width;
					// Width = 5 button widths + nameButtonLength, equal to barWidth in
					// BuildControlBars.
					size = new Size(x - location.X, bs.Height);
				}

				public partial class AnimationControlButton
				{
					public AnimationControlButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
					{
						this.animationControlBar = animationControlBar;
						this.location = location;
						this.size = size;
						this.plainTx = plainTx;
						this.highlightedTx = highlightedTx;
						this.selectedTx = selectedTx;
						this.visible = true;
					}
				}
			}
		}

		private partial class ObjectListBox
		{
			public ObjectListBox(AnimationPlayGraphicWindow graphicWindow)
				: base(graphicWindow)
			{
				location = new Point(300, 10);
				size = new Size(160, 180);
				topImgHeight = 20;
				nameHeight = 16;
				contentMargin = 2;
				scrollBtnWidth = 12;
				scrollBtnHeight = 16;
				scrollBtnLoc = new Point(ScrollBtnLocX, ScrollBtnHighestLocY);
				names = new ArrayList();
				// -1 means no row is selected or highlighted.
				selectedIndex = -1;
				hilightedIndex = -1;
			}
		}

		#endregion panel constructors
	}
}
