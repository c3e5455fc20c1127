/*
 * Draws and handles a DirectX control panel for one character's animations: a pause button, a
 * random-play button, a name label and one bar of buttons per animation. InitializeDeviceObjects
 * loads the textures for each button state from GIF files, and the name label reuses a grey
 * texture that the manager generates. Render draws every widget through the manager's sprite.
 * OnMouseDown sends a press to whichever widget it hits, so it may set pause or resume flags on
 * the graphic window, change random-play mode on characters, or select an animation button.
 * Selecting a button clears the other selections and then asks the master character to change
 * animation.
 */
using System;
using System.Collections;

using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


using LanlaNor;

namespace LanlaNor.AnimationPlay {
	public partial class AnimationPlayGraphicWindow : BaseGraphicWindow {
		#region AnimationControlManager class

		// AnimationControlManager class (ControlPanel child)
		private partial class AnimationControlManager : ControlPanel {
			// The character this class is currently managing the display of
			public CharacterInfo CharacterInfo {
				get { return this.characterInfo; }
				// Assigning a character immediately calls BuildControlBars, so the bar list always
				// matches the current character; Render and the name label read characterInfo
				// directly.
				set {
					this.characterInfo = value;
					BuildControlBars();
				}
			}

			private AnimationControlBar.AnimationControlButton SelectedButton {
				// A non-null value goes through the button's Selected property, which clears other
				// selections and runs DoAction; null only clears the stored reference.
				set {
					selectedButton = value;
					if (value != null) {
						value.Selected = true;
					}
				}
			}

			private AnimationControlBar.AnimationControlButton HighlightedButton {
				// Unlike SelectedButton, this writes the public highlighted field directly, so it
				// only changes how the button is drawn and starts no action.
				set {
					highlightedButton = value;
					if (value != null) {
						value.highlighted = true;
					}
				}
			}
			
			#region ControlPanel implementation

			/// <summary>
			/// Creates two fonts and a vertex buffer, then one texture per button state. Each load
			/// has its own empty catch, so a missing or unreadable file leaves only that texture
			/// null; button Render methods fall back to the plain texture or skip drawing. The
			/// child widgets are initialised last because the name label copies txNamePlain, which
			/// must already exist.
			/// </summary>
			public override void InitializeDeviceObjects(Device device) {
				base.InitializeDeviceObjects(device);
				
				this.drawingFont = new Microsoft.DirectX.Direct3D.Font(device, new System.Drawing.Font("Microsoft Sans Serif", 8, FontStyle.Regular));
				this.drawingFontCharacterName = new Microsoft.DirectX.Direct3D.Font(device, new System.Drawing.Font("Microsoft Sans Serif", 10, FontStyle.Bold));

				// Six transformed, coloured, textured vertices, which is enough for two triangles
				// making one quad.
				this.imageVertexBuffer = new VertexBuffer(typeof(CustomVertex.TransformedColoredTextured), 6, device, Usage.WriteOnly, CustomVertex.TransformedColoredTextured.Format, Pool.Managed);

				// Paths are built from the executable's startup folder, not from the current
				// directory.
				string imageDir = Application.StartupPath + @"\Media\Animation Play Data\Control Button Images";

				// One variable is reused for every load, so each block disposes its bitmap once
				// the texture has been made from it.
				Bitmap cImage = null;

				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\disabledPlain.gif");
					this.txDisabledPlain = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\disabledSelected.gif");
					this.txDisabledSelected = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }

				// The name background is generated rather than loaded: a flat grey bitmap
				// nameButtonLength wide and buttonSize.Height tall, filled one pixel at a time.
				try {
					cImage = new Bitmap(nameButtonLength, this.buttonSize.Height);
					Color color = Color.FromArgb(170, 170, 170);
					for (int x = 0; x < nameButtonLength; x++) {
						for (int y = 0; y < this.buttonSize.Height; y++) {
							cImage.SetPixel(x, y, color);
						}
					}
					this.txNamePlain = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
				} catch { }

				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\loopPlain.gif");
					this.txLoopPlain = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\loopHighlighted.gif");
					this.txLoopHighlighted = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\loopSelected.gif");
					this.txLoopSelected = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }

				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\onceAndRetreatPlain.gif");
					this.txOnceAndRetreatPlain = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\onceAndRetreatHighlighted.gif");
					this.txOnceAndRetreatHighlighted = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\onceAndRetreatSelected.gif");
					this.txOnceAndRetreatSelected = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }

				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\oncePlain.gif");
					this.txOncePlain = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\onceHighlighted.gif");
					this.txOnceHighlighted = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\onceSelected.gif");
					this.txOnceSelected = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }

				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\stopPlain.gif");
					this.txStopPlain = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\stopHighlighted.gif");
					this.txStopHighlighted = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }
				try {
					cImage = (Bitmap)Image.FromFile(imageDir + @"\stopSelected.gif");
					this.txStopSelected = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
					cImage.Dispose();
				} catch { }

				// The name label takes txNamePlain by reference, so that texture must be created
				// above before this call.
				this.pauseButton.InitializeDeviceObjects(device);
				this.randomButton.InitializeDeviceObjects(device);
				this.characterNameLabel.InitializeDeviceObjects(device);
			}
			
			/// <summary>
			/// Hit test that returns true only when the point lies on a widget, not anywhere in the
			/// panel's overall area. The fixed widgets are checked before the bars, and the bars
			/// are skipped when their list is null.
			/// </summary>
			public override bool Contains(int x, int y) {
				if (this.randomButton.Contains(x, y)) {
					return true;
				}
				if (this.pauseButton.Contains(x, y)) {
					return true;
				}
				if (this.characterNameLabel.Contains(x, y)) {
					return true;
				}

				if (this.animationControlBars != null) {
					foreach (AnimationControlBar animationControlBar in this.animationControlBars) {
						if (animationControlBar.Contains(x, y)) {
							return true;
						}
					}
				}
				return false;
			}

			public override void Render() {
				// The pause button mirrors the character's Paused state on every frame, so a click
				// changes its look only until the next frame unless Paused changes too. With no
				// character, the button keeps its last state.
				if (this.characterInfo != null) {
					if (this.characterInfo.Paused) {
						this.pauseButton.selected = true;
					} else {
						this.pauseButton.selected = false;
					}
				}

				// Widgets are drawn in this order: pause, random, name and then the bars, so
				// anything drawn later appears on top where widgets overlap.
				this.pauseButton.Render();
				this.randomButton.Render();

				this.characterNameLabel.Render();

				foreach (AnimationControlBar animationControlBar in this.animationControlBars) {
					animationControlBar.Render();
				}
			}

			public override void OnMouseEnter(object sender, EventArgs e) {
			}

			public override void OnMouseUp(object sender, MouseEventArgs e) {
				// A left release ends the moving state. A move that began with a right press also
				// ends only when the left button is released.
				if (e.Button == MouseButtons.Left) {
					movingPosition = false;
				}
			}

			/// <summary>
			/// Acts only inside the panel area and only for left or right presses. Each widget
			/// check is independent of the others. Any widget that is hit turns off canAdjustView
			/// on the window's cursor handler for this press.
			/// </summary>
			public override void OnMouseDown(object sender, MouseEventArgs e) {
				if (this.AreaContains(e.X, e.Y)) {
					if ((e.Button == MouseButtons.Left) || (e.Button == MouseButtons.Right)) {
						if (this.pauseButton.Contains(e.X, e.Y)) {
							// The button is toggled first, and its new state then decides between
							// pausing and resuming.
							this.pauseButton.Selected = !this.pauseButton.Selected;
							// A left click inside the small corner spot, or any right click, sets
							// the flags that apply to all animations; a left click elsewhere on
							// the button sets the single-animation flags. Each pause flag is set
							// together with the opposite value of its resume flag.
							if (e.Button == MouseButtons.Left) {
								if (this.pauseButton.ContainsInAffectAllSpot(e.X, e.Y)) {
									if (this.pauseButton.Selected) {
										graphicWindow.pausingAllAnimations = true;
										graphicWindow.resumingAllAnimations = false;
									} else {
										graphicWindow.pausingAllAnimations = false;
										graphicWindow.resumingAllAnimations = true;
									}
								} else {
									if (this.pauseButton.Selected) {
										graphicWindow.pausingAnimation = true;
										graphicWindow.resumingAnimation = false;
									} else {
										graphicWindow.pausingAnimation = false;
										graphicWindow.resumingAnimation = true;
									}
								}
							} else {
								if (this.pauseButton.Selected) {
									graphicWindow.pausingAllAnimations = true;
									graphicWindow.resumingAllAnimations = false;
								} else {
									graphicWindow.pausingAllAnimations = false;
									graphicWindow.resumingAllAnimations = true;
								}
							}

							this.graphicWindow.cursorClerk.canAdjustView = false;
						}
						// Routed like the pause button, but here the mode is applied directly.
						// Turning random play on also resumes paused characters, and turning it
						// off cancels any waiting animations. With no play set, or no selected
						// character, only the button's look changes.
						if (this.randomButton.Contains(e.X, e.Y)) {
							this.randomButton.Selected = !this.randomButton.Selected;
							if (e.Button == MouseButtons.Left) {
								if (this.randomButton.ContainsInAffectAllSpot(e.X, e.Y)) {
									if ((graphicWindow.playSet != null) && (graphicWindow.playSet.characters != null)) {
										foreach (CharacterObject co in graphicWindow.playSet.characters) {
											co.characterInfo.isInRandomPlayMode = this.randomButton.Selected;
											if (this.randomButton.Selected && co.characterInfo.Paused) {
												co.characterInfo.Resume();
											}
											if (!this.randomButton.Selected) {
												co.characterInfo.CancelWaitingAnimations();
											}
										}
									}
								} else {
									if (graphicWindow.selectedCharacterObject != null) {
										graphicWindow.selectedCharacterObject.characterInfo.isInRandomPlayMode = this.randomButton.Selected;
										if (this.randomButton.Selected && graphicWindow.selectedCharacterObject.characterInfo.Paused) {
											graphicWindow.selectedCharacterObject.characterInfo.Resume();
										}
										if (!this.randomButton.Selected) {
											graphicWindow.selectedCharacterObject.characterInfo.CancelWaitingAnimations();
										}
									}
								}
							} else {
								if ((graphicWindow.playSet != null) && (graphicWindow.playSet.characters != null)) {
									foreach (CharacterObject co in graphicWindow.playSet.characters) {
										co.characterInfo.isInRandomPlayMode = this.randomButton.Selected;
										if (this.randomButton.Selected && co.characterInfo.Paused) {
											co.characterInfo.Resume();
										}
										if (!this.randomButton.Selected) {
											co.characterInfo.CancelWaitingAnimations();
										}
									}
								}
							}

							this.graphicWindow.cursorClerk.canAdjustView = false;
						}
						// Pressing the name label starts a move and saves the press point as the
						// reference for later movement.
						if (this.characterNameLabel.Contains(e.X, e.Y)) {
							this.graphicWindow.cursorClerk.canAdjustView = false;
							this.movingPosition = true;
							this.scrXSave = e.X;
							this.scrYSave = e.Y;
						}

						// The button acted on is the stored highlightedButton, not one found by a
						// hit test at e.X, e.Y.
						if (this.highlightedButton != null) {
							// A disable-status button toggles the animation's disabled flag, and a
							// name button starts a move just as the label does.
							if (this.highlightedButton is AnimationControlBar.DisableStatusButton) {
								this.highlightedButton.AniInfo.disabled = !this.highlightedButton.AniInfo.disabled;
							} else if (this.highlightedButton is AnimationControlBar.AniNameButton) {
								this.movingPosition = true;
								this.scrXSave = e.X;
								this.scrYSave = e.Y;
							} else {
								// The change style must be stored before selection because
								// selecting runs DoAction, which passes it on. For example,
								// right-clicking a loop button stores Wait, while a left click
								// stores Instant.
								this.highlightedButton.animationChangeStyle = (e.Button == MouseButtons.Right ? AnimationInfo.ChangeStyle.Wait : AnimationInfo.ChangeStyle.Instant);
								this.SelectedButton = this.highlightedButton;
							}
							this.graphicWindow.cursorClerk.canAdjustView = false;
						}
					}
				}
			}

			/// <summary>
			/// Leaving the panel clears every bar's highlight and the stored highlightedButton, so
			/// a later press outside the widgets does nothing through the last branch of
			/// OnMouseDown.
			/// </summary>
			public override void OnMouseLeave(object sender, EventArgs e) {
				foreach (AnimationControlBar animationControlBar in this.animationControlBars) {
					animationControlBar.RemoveButtonHighlightState();
				}
				this.highlightedButton = null;
			}

			/// <summary>
			/// The name label's Dispose releases txNamePlain, because it holds the same texture
			/// object as this manager.
			/// </summary>
			public override void Dispose() {
				base.Dispose();

				if (this.imageVertexBuffer != null) {
					this.imageVertexBuffer.Dispose();
				}

				this.pauseButton.Dispose();
				this.randomButton.Dispose();
				this.characterNameLabel.Dispose();

				foreach (AnimationControlBar animationControlBar in this.animationControlBars) {
					animationControlBar.Dispose();
				}
			}
			#endregion ControlPanel implementation

			#region Special Other Buttons
			private partial class AffectAllSpotButton {
				/// <summary>
				/// Button with a small affect-all spot at its corner. Subclasses set this owner in
				/// their constructors and use its sprite for drawing, and their
				/// InitializeDeviceObjects fills the two textures.
				/// </summary>
				protected AnimationControlManager animationControlManager;

				public Point location;
				private Size size;
				public bool visible;
				public bool selected;
				protected Texture unselectedTx;
				protected Texture selectedTx;

				/// <summary>
				/// Unlike AnimationControlButton.Selected, setting this has no side effects;
				/// OnMouseDown reads the value back right after toggling it.
				/// </summary>
				public bool Selected {
					get {
						return this.selected;
					}
					set {
						this.selected = value;
					}
				}

				public virtual void InitializeDeviceObjects(Device device) { }

				public bool Contains(int x, int y) {
					if (new Rectangle(this.location, this.size).Contains(x, y)) {
						return true;
					}
					return false;
				}

				/// <summary>
				/// The spot is the 6 by 5 pixel area at the button's top-left corner; with location
				/// (100, 20) it covers x from 100 to 105 and y from 20 to 24.
				/// </summary>
				public bool ContainsInAffectAllSpot(int x, int y) {
					if (new Rectangle(this.location, new Size(6, 5)).Contains(x, y)) {
						return true;
					}
					return false;
				}

				/// <summary>
				/// Draws nothing while invisible, or when the texture for the current state is
				/// null; there is no fallback to the other texture. Each draw opens and closes its
				/// own alpha-blended sprite batch.
				/// </summary>
				public void Render() {
					if (this.visible) {
						Texture tx;
						if (this.selected) {
							tx = this.selectedTx;
						} else {
							tx = this.unselectedTx;
						}
						if (tx != null) {
							Sprite sprite = this.animationControlManager.sprite;
							sprite.Begin(SpriteFlags.AlphaBlend);
							sprite.Draw(tx, new Rectangle(new Point(0, 0), this.size), new Vector3(0.0f, 0.0f, 0.0f), new Vector3(this.location.X, this.location.Y, 0.0f), System.Drawing.Color.White);
							sprite.End();
						}
					}
				}

				public void Dispose() {
					if (this.unselectedTx != null) {
						this.unselectedTx.Dispose();
					}
					if (this.selectedTx != null) {
						this.selectedTx.Dispose();
					}
				}
			}
			
			private class PauseButton : AffectAllSpotButton {
				public PauseButton(AnimationControlManager animationControlManager) { this.animationControlManager = animationControlManager; }

				/// <summary>
				/// A failed load is caught and turned into null, so that texture is left unset and
				/// the button simply draws nothing in that state.
				/// </summary>
				public override void InitializeDeviceObjects(Device device) {
					string imageDir = Application.StartupPath + @"\Media\Animation Play Data\Control Button Images";

					Bitmap cImage = null;

					try {
						cImage = (Bitmap)Image.FromFile(imageDir + @"\pauseUnselected.gif");
					} catch {
						cImage = null;
					}
					if (cImage != null) {
						this.unselectedTx = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
						cImage.Dispose();
					}
					try {
						cImage = (Bitmap)Image.FromFile(imageDir + @"\pauseSelected.gif");
					} catch {
						cImage = null;
					}
					if (cImage != null) {
						this.selectedTx = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
						cImage.Dispose();
					}
				}
			}

			private class RandomButton : AffectAllSpotButton {
				public RandomButton(AnimationControlManager animationControlManager) { this.animationControlManager = animationControlManager; }

				/// <summary>
				/// Follows the same pattern as the pause button, using the random-play images.
				/// </summary>
				public override void InitializeDeviceObjects(Device device) {
					string imageDir = Application.StartupPath + @"\Media\Animation Play Data\Control Button Images";

					Bitmap cImage = null;

					try {
						cImage = (Bitmap)Image.FromFile(imageDir + @"\randomPlayUnselected.gif");
					} catch {
						cImage = null;
					}
					if (cImage != null) {
						this.unselectedTx = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
						cImage.Dispose();
					}
					try {
						cImage = (Bitmap)Image.FromFile(imageDir + @"\randomPlaySelected.gif");
					} catch {
						cImage = null;
					}
					if (cImage != null) {
						this.selectedTx = Texture.FromBitmap(device, (Bitmap)cImage, 0, Pool.Managed);
						cImage.Dispose();
					}
				}
			}

			private partial class CharacterNameLabel {
				/// <summary>
				/// Owner whose sprite, font, grey texture and characterInfo this label uses.
				/// </summary>
				protected AnimationControlManager animationControlManager;

				public Point location;
				private Size size;
				private Texture tx;
				public bool visible;

				/// <summary>
				/// Takes the manager's generated grey texture instead of loading its own, so the
				/// manager must have created it first.
				/// </summary>
				public void InitializeDeviceObjects(Device device) {
					this.tx = this.animationControlManager.txNamePlain;
				}

				public bool Contains(int x, int y) {
					if (new Rectangle(this.location, this.size).Contains(x, y)) {
						return true;
					}
					return false;
				}

				/// <summary>
				/// The name is drawn in black bold text inset 5 pixels left and right and 3 pixels
				/// top and bottom. For a 100 by 20 label at (10, 10), the text box is at (15, 13)
				/// and is 90 by 14. The text draws even when the background is null, and it needs
				/// characterInfo to be set.
				/// </summary>
				public void Render() {
					if (this.visible) {
						Texture tx = this.tx;
						if (tx != null) {
							Sprite sprite = this.animationControlManager.sprite;
							sprite.Begin(SpriteFlags.AlphaBlend);
							sprite.Draw(tx, new Rectangle(new Point(0, 0), this.size), new Vector3(0.0f, 0.0f, 0.0f), new Vector3(this.location.X, this.location.Y, 0.0f), System.Drawing.Color.White);
							sprite.End();
						}
						this.animationControlManager.drawingFontCharacterName.DrawText(null, this.animationControlManager.characterInfo.characterName, new Rectangle(new Point(this.location.X + 5, this.location.Y + 3), new Size(this.size.Width - 10, this.size.Height - 6)), DrawTextFormat.None, System.Drawing.Color.Black.ToArgb());
					}
				}

				/// <summary>
				/// This frees the texture shared with the manager's txNamePlain field.
				/// </summary>
				public void Dispose() {
					if (this.tx != null) {
						this.tx.Dispose();
					}
				}
			}
			#endregion

			#region AnimationControlBar class

			public partial class AnimationControlBar {
				private AnimationControlManager animationControlManager;

				/// <summary>
				/// The animation this bar controls; every button reads it through AniInfo.
				/// </summary>
				private AnimationInfo aniInfo;
				private Point location;
				private Size size;
				/// <summary>
				/// The bar's buttons, searched in list order both for hit tests and for selection.
				/// </summary>
				public ArrayList animationControlButtons;

				public bool Contains(int x, int y) {
					if (this.GetUnderCursorButton(x, y) != null) {
						return true;
					}
					return false;
				}

				/// <summary>
				/// The bar rectangle is checked first, so a point outside it skips the per-button
				/// loop; otherwise the first visible button containing the point is returned.
				/// </summary>
				public AnimationControlButton GetUnderCursorButton(int x, int y) {
					if (new Rectangle(this.location, this.size).Contains(x, y)) {
						foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
							if (animationControlButton.Contains(x, y)) {
								return animationControlButton;
							}
						}
					}
					return null;
				}

				/// <summary>
				/// Selection is derived from the animation's state on every frame before drawing.
				/// An inactive animation shows no selection. A MainAnimationInfo shows only loop or
				/// once, and any non-loop style maps to the once button. Other animations show the
				/// button matching their play style. Clearing uses the Selected property, which
				/// does nothing more when false, and marking uses the field, so drawing never
				/// triggers DoAction.
				/// </summary>
				public void Render() {
					if (!this.aniInfo.Active) {
						foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
							animationControlButton.Selected = false;
						}
					} else if (this.aniInfo is MainAnimationInfo) {
						foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
							animationControlButton.Selected = false;
						}
						if (this.aniInfo.playStyle == AnimationInfo.PlayStyle.Loop) {
							foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
								if (animationControlButton is AniLoopButton) {
									animationControlButton.selected = true;
									break;
								}
							}
						} else {
							foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
								if (animationControlButton is AniOnceButton) {
									animationControlButton.selected = true;
									break;
								}
							}
						}
					} else {
						foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
							animationControlButton.Selected = false;
						}

						switch (this.aniInfo.playStyle) {
							case AnimationInfo.PlayStyle.Loop:
								foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
									if (animationControlButton is AniLoopButton) {
										animationControlButton.selected = true;
										break;
									}
								}
								break;
							case AnimationInfo.PlayStyle.Once:
								foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
									if (animationControlButton is AniOnceButton) {
										animationControlButton.selected = true;
										break;
									}
								}
								break;
							case AnimationInfo.PlayStyle.OnceAndRetreat:
								foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
									if (animationControlButton is AniOnceAndRetreatButton) {
										animationControlButton.selected = true;
										break;
									}
								}
								break;
							case AnimationInfo.PlayStyle.Stop:
								foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
									if (animationControlButton is AniStopButton) {
										animationControlButton.selected = true;
										break;
									}
								}
								break;
						}
					}
					foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
						animationControlButton.Render();
					}
				}

				/// <summary>
				/// Only the highlight is cleared; the selection is left as it is.
				/// </summary>
				public void RemoveButtonHighlightState() {
					foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
						animationControlButton.highlighted = false;
					}
				}

				/// <summary>
				/// Releases each button's textures.
				/// </summary>
				public void Dispose() {
					foreach (AnimationControlButton animationControlButton in this.animationControlButtons) {
						animationControlButton.Dispose();
					}
				}

				#region AnimationControlButton class

				public partial class AnimationControlButton {
					protected AnimationControlBar animationControlBar;

					protected Point location;
					protected Size size;
					protected Texture plainTx;
					protected Texture highlightedTx;
					protected Texture selectedTx;

					/// <summary>
					/// Public, so the manager's HighlightedButton setter and the bar's
					/// RemoveButtonHighlightState write it directly.
					/// </summary>
					public bool highlighted;
					public bool selected;
					protected bool visible;

					/// <summary>
					/// Set by OnMouseDown just before selection; DoAction passes it to
					/// ChangeAnimation.
					/// </summary>
					public AnimationInfo.ChangeStyle animationChangeStyle;

					/// <summary>
					/// Read through the owning bar, so every button in a bar reports the same
					/// animation.
					/// </summary>
					public AnimationInfo AniInfo {
						get { return this.animationControlBar.aniInfo; }
					}

					/// <summary>
					/// Setting true removes the highlight, clears sibling buttons through the
					/// property (which with false only clears the field), clears buttons on other
					/// locking bars and then runs DoAction. Setting true again on an already
					/// selected button runs DoAction again.
					/// </summary>
					public bool Selected {
						get { return this.selected; }
						set {
							this.selected = value;
							if (value == true) {
								this.highlighted = false;
								foreach (AnimationControlButton animationControlButton in this.animationControlBar.animationControlButtons) {
									if (animationControlButton != this) {
										animationControlButton.Selected = false;
									}
								}
								// Only one bar with a body-locking (non-embedded) bone action may
								// show a selection at a time. Other locking bars have their buttons
								// cleared through the field rather than the property, so no
								// recursion and no DoAction run for them.
								if (this.animationControlBar.aniInfo.BoneAction.type != BoneAction.Type.Embeded) {
									foreach (AnimationControlBar otherAnimationControlBar in this.animationControlBar.animationControlManager.animationControlBars) {
										if (otherAnimationControlBar != this.animationControlBar) {
											if (otherAnimationControlBar.aniInfo.BoneAction.type != BoneAction.Type.Embeded) {
												foreach (AnimationControlButton animationControlButton in otherAnimationControlBar.animationControlButtons) {
													animationControlButton.selected = false;
												}
											}
										}
									}
								}
								DoAction();
							}
						}
					}

					/// <summary>
					/// The base button reports Loop; DoAction uses whatever the runtime type
					/// returns.
					/// </summary>
					protected virtual AnimationInfo.PlayStyle playStyle {
						get {
							return AnimationInfo.PlayStyle.Loop;
						}
					}

					/// <summary>
					/// A hidden button is never hit, even when the point lies inside its rectangle.
					/// </summary>
					public bool Contains(int x, int y) {
						if (this.visible) {
							if (new Rectangle(this.location, this.size).Contains(x, y)) {
								return true;
							}
						}
						return false;
					}

					/// <summary>
					/// The animation's characterInfo must be a MasterCharacterInfo or this cast
					/// throws. The two trailing true arguments are passed on unchanged each time.
					/// </summary>
					protected virtual void DoAction() {
						((MasterCharacterInfo)this.animationControlBar.aniInfo.characterInfo).ChangeAnimation(this.animationControlBar.aniInfo, this.playStyle, this.animationChangeStyle, true, true);
					}
					
					/// <summary>
					/// The texture is chosen in this order of priority: selected, then highlighted,
					/// then plain. A missing state texture falls back to plain, and nothing is
					/// drawn if plain is missing too.
					/// </summary>
					public virtual void Render() {
						if (this.visible) {
							Texture tx;
							if (this.selected) {
								tx = this.selectedTx;
							} else if (this.highlighted) {
								tx = this.highlightedTx;
							} else {
								tx = this.plainTx;
							}
							if (tx == null) {
								tx = this.plainTx;
							}
							if (tx != null) {
								Sprite sprite = this.animationControlBar.animationControlManager.sprite;
								sprite.Begin(SpriteFlags.AlphaBlend);
								sprite.Draw(tx, new Rectangle(new Point(0, 0), this.size), new Vector3(0.0f, 0.0f, 0.0f), new Vector3(this.location.X, this.location.Y, 0.0f), System.Drawing.Color.White);
								sprite.End();
							}
						}
					}
				}
				#endregion AnimationControlButton class
			}
			#endregion AnimationControlBar class
		}
		#endregion AnimationControlManager class
	}
}
