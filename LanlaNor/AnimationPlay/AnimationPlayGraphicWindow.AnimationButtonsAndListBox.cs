/*
 * Supplies part of the animation play window: the concrete buttons of an animation control bar, a
 * drop-down list of character names, and small holders for the characters being played. The
 * buttons all draw through the control manager's shared sprite and read state from their bar's
 * AnimationInfo; the name button turns its label red when another button in the same bar is
 * selected. The list box keeps a sorted copy of the names, renders them into a texture, and
 * scrolls that texture by a draggable button. Picking a name there sets the window's selected
 * character by searching the current play set. Textures are built after InitializeDeviceObjects
 * stores the device, and each class disposes its own textures.
 */
using System;
using System.Collections;				//	ArrayList
using System.ComponentModel;			//	Container

using System.Windows.Forms;             //  Control, MouseEventArgs
using System.Drawing;                   //  Image, Bitmap, Graphics, FillRectangle
using System.Drawing.Drawing2D;         //  InterpolationMode, SmootingMode

using System.IO;						//	FileStream, Stream
using System.Reflection;				//	Assembly

using Microsoft.DirectX;	            //  Vector3 
using Microsoft.DirectX.DirectInput;    //  Device, Key
using Microsoft.DirectX.Direct3D;		//	Device, Frustum, Mesh,
										//	MeshFlags, Sprite 값

using System.Diagnostics;	// Debug

using LanlaNor;

namespace LanlaNor.AnimationPlay
{

	/// <summary>
	/// BaseGraphicWindow 로부터 상속받아 구체적인 내용을 구현한 Configuration 윈도우.
	/// </summary>
	public partial class AnimationPlayGraphicWindow : BaseGraphicWindow
	{
		#region ** animation control manager

		/// <summary>
		/// an implementation of ControlPanel(AnimationPlayGraphicWindow.ControlPanel). 
		/// 내용이 많은 관계로 소스 파일을 따로 나누었습니다.
		/// </summary>
		partial class AnimationControlManager : ControlPanel
		{
			/// <summary>
			/// 각 AnimationInof 별로 하나씩 생기는 셋트. 애니메이션 이름과 컨트롤 버튼들로 구성된다.
			/// </summary>
			public partial class AnimationControlBar
			{
				#region -- animation buttons

				public partial class AnimationControlButton
				{
					#region +++ member variables and functions

					//
					//	본인이 생성한 texture 들을 dispose 합니다.
					//
					public void Dispose()
					{
						// Each texture is checked for null because any of the three may have been
						// passed in as null.
						if (plainTx != null) plainTx.Dispose();
						if (highlightedTx != null) highlightedTx.Dispose();
						if (selectedTx != null) selectedTx.Dispose();
					}

					#endregion


				} // AnimationControlButton


				/// <summary>
				/// Shows the animation's disabled flag instead of playing anything, so its action
				/// is empty.
				/// </summary>
				public class DisableStatusButton : AnimationControlButton
				{
					public DisableStatusButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
						: base(animationControlBar, location, size, plainTx, highlightedTx, selectedTx)
					{
					}

					protected override void DoAction()
					{
					}

					/// <summary>
					/// Draws nothing while hidden; otherwise draws one texture at the button's
					/// location, using the texture's top-left region of the button's size.
					/// </summary>
					public override void Render()
					{
						if( visible)
						{
							Texture renderTx;

							// A disabled animation shows the selected image and an enabled one the
							// plain image, whatever the mouse is doing.
							if( animationControlBar.aniInfo.disabled)
							{
								renderTx = selectedTx;
							}
							else
							{
								renderTx = plainTx;
							};

							// Falls back to the plain image when no selected image exists; with no
							// plain image either, nothing is drawn.
							if (renderTx == null) renderTx = plainTx;
							if (renderTx != null)
							{
								Sprite sprite = animationControlBar.animationControlManager.sprite;
								sprite.Begin(SpriteFlags.AlphaBlend);
								sprite.Draw(renderTx, new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), size), new Vector3(0, 0, 0), new Vector3(location.X, location.Y, 0), Color.White);
								sprite.End();
							}
						}
					}

				} // DisableStatusButton

			
				/// <summary>
				/// Labels the bar with its key and animation name and performs no action when
				/// clicked.
				/// </summary>
				public class AniNameButton : AnimationControlButton
				{
					static Color clrPlaine = Color.Black;
					static Color clrActive = Color.DarkRed;

					public AniNameButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
						: base(animationControlBar, location, size, plainTx, highlightedTx, selectedTx) { }

					protected override void DoAction()
					{
					}

					/// <summary>
					/// Draws the base button image first so the text lands on top of it.
					/// </summary>
					public override void Render()
					{
						base.Render();

						Color textColor = clrPlaine;
						// The label turns dark red as soon as any other button in this bar reports
						// Selected; the name button itself is skipped, so its own state never
						// colors the text.
						foreach (AnimationControlButton animationControlButton in animationControlBar.animationControlButtons)
						{
							if( animationControlButton != this && animationControlButton.Selected)
							{
								textColor = clrActive;
								break;
							}
						}

						// Builds "<key> name", with an empty key when the key is Escape, so F1 and
						// "Walk" give "<F1> Walk" and Escape gives "<> Walk". The text box is
						// inset 3 pixels on each side and 1 pixel top and bottom.
						animationControlBar.animationControlManager.drawingFont.DrawText(null,
							"<" + ( animationControlBar.aniInfo.key == Key.Escape ? string .Empty : animationControlBar.aniInfo.key.ToString()) + "> " + ( animationControlBar.aniInfo.aniName),
							new System.Drawing.Rectangle( new Point( location.X+3, location.Y+1), new Size(size.Width-6, size.Height-2)), 
							DrawTextFormat.None, textColor);
					}


				} // AniNameButton


				/// <summary>
				/// This button and the three below differ only in the play style they report to the
				/// base class.
				/// </summary>
				public class AniLoopButton : AnimationControlButton
				{
					protected override AnimationInfo.PlayStyle playStyle { get { return AnimationInfo.PlayStyle.Loop; } }

					public AniLoopButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
						: base(animationControlBar, location, size, plainTx, highlightedTx, selectedTx){}

				} // AniLoopButton


				public class AniStopButton : AnimationControlButton
				{
					protected override AnimationInfo.PlayStyle playStyle { get { return AnimationInfo.PlayStyle.Stop; } }

					public AniStopButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
						: base(animationControlBar, location, size, plainTx, highlightedTx, selectedTx)
					{
						// Stop and once-and-retreat are offered only for embedded bone actions, and
						// stay hidden for other animations.
						visible = animationControlBar.aniInfo.BoneAction.type == BoneAction.Type.Embeded;
					}

				} // AniStopButton

			
				public class AniOnceButton : AnimationControlButton
				{
					protected override AnimationInfo.PlayStyle playStyle { get { return AnimationInfo.PlayStyle.Once; } }

					public AniOnceButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
						: base(animationControlBar, location, size, plainTx, highlightedTx, selectedTx) { }

				} // AniOnceButton


				public class AniOnceAndRetreatButton : AnimationControlButton
				{
					protected override AnimationInfo.PlayStyle playStyle { get { return AnimationInfo.PlayStyle.OnceAndRetreat; } }

					public AniOnceAndRetreatButton(AnimationControlBar animationControlBar, Point location, Size size, Texture plainTx, Texture highlightedTx, Texture selectedTx)
						: base(animationControlBar, location, size, plainTx, highlightedTx, selectedTx)
					{
						// Uses the same embedded bone action test as the stop button, so both
						// appear or hide together.
						visible = animationControlBar.aniInfo.BoneAction.type == BoneAction.Type.Embeded;
					}

				} // AniOnceAndRetreatButton


				#endregion

			} // AnimationControlBar

		} // AnimationControlManager

		#endregion
		
		#region ** ObjectListBox

		partial class ObjectListBox : BaseControl
		{
			#region * member variables and functions

			/// <summary>
			/// Shared by every draw in Render, each wrapped in its own Begin and End.
			/// </summary>
			Sprite sprite;

			/// <summary>
			/// Holds the header strip and the list frame composited by BuildBitmap; it is rebuilt
			/// whenever the selection changes.
			/// </summary>
			Texture tx;	// TopImage

			Texture txScrollBtn;
			Texture txList;
			Texture txHighlight;

			bool expanded;
			public bool Expanded
			{
				get { return expanded; }
				set
				{
					expanded = value;
				}
			}

			/// <summary>
			/// location and size give the full expanded rectangle in window coordinates;
			/// topImgHeight is the height of the header strip at its top.
			/// </summary>
			Point location;
			Size size;
			int topImgHeight;

			/// <summary>
			/// Stored relative to the list area below the header; ScrollBtnSRCLoc adds location and
			/// topImgHeight to turn it into window coordinates.
			/// </summary>
			Point scrollBtnLoc;
			private Point ScrollBtnSRCLoc
			{
				get { return new Point(scrollBtnLoc.X + location.X, scrollBtnLoc.Y + topImgHeight + location.Y); }
			}
			int scrollBtnWidth, scrollBtnHeight;
			/// <summary>
			/// True while the left button holds the scroll button, from OnMouseDown until
			/// OnMouseUp.
			/// </summary>
			bool scrollBtnCaptured;

			int ScrollBtnLocY
			{
				set { scrollBtnLoc.Y = value; }
				get { return scrollBtnLoc.Y; }
			}

			private int ScrollBtnLocX { get { return ( size.Width - scrollBtnWidth - 1); /*실제 사이즈의 오른쪽에서 1픽셀 떨어진 곳부터*/ } }
			private int ScrollBtnHighestLocY { get { return 1;/*실제 사이즈의 위쪽에서 1픽셀 떨어진 곳*/ } }
			/// <summary>
			/// The button's lowest top edge within the list area, one pixel above the bottom
			/// border.
			/// </summary>
			private int ScrollBtnLowestLocY { get { return size.Height - topImgHeight - scrollBtnHeight - 1;/*실제 사이즈의 아래쪽 1픽셀 위에*/ } }

			ArrayList names;	// 리스트내의 이름들

			/// <summary>
			/// hilightedIndex follows the mouse (-1 for none) while selectedIndex is the committed
			/// choice shown in the header.
			/// </summary>
			int hilightedIndex;
			int selectedIndex;
			/// <summary>
			/// Setting this always collapses the list and rebuilds the header texture. A valid
			/// index whose name differs from the current character's name selects the first
			/// character in the play set with that name; an unknown name leaves the character as it
			/// was.
			/// </summary>
			private int SelectedIndex
			{
				get { return selectedIndex; }
				set
				{
					selectedIndex = value;
					
					Expanded = false;

					if( selectedIndex > -1 && names != null && names.Count > selectedIndex)
					{
						string characterName = (string)names[selectedIndex];

						if( graphicWindow.selectedCharacterObject == null || graphicWindow.selectedCharacterObject.characterInfo == null || characterName != graphicWindow.selectedCharacterObject.characterInfo.characterName)
						{
							if( graphicWindow.playSet != null)
							{
								foreach( CharacterObject character in graphicWindow.playSet.characters)
								{
									if ( character.characterInfo.characterName == characterName)
									{
										graphicWindow.SelectedCharacterObject = character;
										break;
									}
								}
							}
						}
					}

					BuildBaseTexture();
				}
			}

			int nameHeight;

			int contentMargin;

			/// <summary>
			/// Margin above and below plus one row per name, so 5 names with margin 2 and rows 16
			/// give 4 + 80 = 84; an empty or null list gives 0.
			/// </summary>
			private int ContentHeight
			{
				get
				{
					if (names != null && names.Count > 0)
					{
						return (contentMargin * 2) + (names.Count * nameHeight);
					}

					return 0;
				}
			}
			/// <summary>
			/// Maps the scroll button's position to a non-positive pixel shift of the list.
			/// Example: height 200, header 20, button 16 gives lowest Y 163 and a 180-pixel list
			/// area. With 20 rows of 16 and margin 2 the content is 324, so the maximum shift is
			/// 324 - 180 + 2 = 146. With the button at Y 82, the portion is 81/162 = 0.5, giving
			/// -73.
			/// </summary>
			private int ContentPosOffSet
			{
				get
				{
					int totalOffset = Math.Max( 0, ContentHeight - (size.Height-topImgHeight) + contentMargin);

					float portion = (float)( ScrollBtnLocY - ScrollBtnHighestLocY) / (float)( ScrollBtnLowestLocY - ScrollBtnHighestLocY);

					return -(int)( portion * totalOffset + .5f);
				}
			}

			int mouseX, mouseY;

			Microsoft.DirectX.Direct3D.Device device;
			#endregion

			#region ** initialize

			/// <summary>
			/// The device must be stored before BuildBaseTexture and BuildListTexture run, since
			/// both create textures on it.
			/// </summary>
			public override void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device device)
			{
				sprite = new Sprite(device);
				this.device = device;

				// 스크롤바 imaging 을 만들어 준다.
				{
					// Paints a 16 by 16 blue scroll button with two white-over-black line pairs as
					// a grip.
					Bitmap image = new Bitmap(16, 16);
					Graphics imageGrp = Graphics.FromImage(image);

					Brush bgBrush = new SolidBrush(Color.CornflowerBlue);
					imageGrp.FillRectangle(bgBrush, 0, 0, image.Width, image.Height);

					Pen whitePen = new Pen(new SolidBrush(Color.White), 1);
					Pen blackPen = new Pen(new SolidBrush(Color.Black), 1);

					imageGrp.DrawLine(whitePen, new System.Drawing.Point(2, 2), new System.Drawing.Point(9, 2));
					imageGrp.DrawLine(blackPen, new System.Drawing.Point(2, 3), new System.Drawing.Point(9, 3));

					imageGrp.DrawLine(whitePen, new System.Drawing.Point(2, 6), new System.Drawing.Point(9, 6));
					imageGrp.DrawLine(blackPen, new System.Drawing.Point(2, 7), new System.Drawing.Point(9, 7));

					// A failed texture creation is swallowed and leaves the field null; Render
					// skips any null texture.
					try
					{
						txScrollBtn = Texture.FromBitmap(device, image, Usage.None, Pool.Managed);
					}
					catch{}

					image.Dispose();
					imageGrp.Dispose();
				}

				// 하일라이트
				{
					Bitmap image = new Bitmap(32, size.Width);
					Graphics imageGrp = Graphics.FromImage(image);

					// An alpha of 30 keeps the highlight faint so the name under it stays
					// readable.
					Brush bgBrush = new SolidBrush( Color.FromArgb( 30, Color.Blue));	// 반투명 
					imageGrp.FillRectangle(bgBrush, 0, 0, image.Width, image.Height);

					try
					{
						txHighlight = Texture.FromBitmap(device, image, Usage.None, Pool.Managed);
					}
					catch { }

					image.Dispose();
					imageGrp.Dispose();
				}
				
				BuildBaseTexture();
				// Starts with an empty list, which also builds the blank list texture.
				SetContents( null);
			}

			/// <summary>
			/// Copies the given names rather than keeping the caller's list, sorts the copy with
			/// the default string comparer, and redraws the list texture. A null argument just
			/// empties the list. The selected index is left unchanged.
			/// </summary>
			public void SetContents(ArrayList names)
			{
				this.names.Clear();

				if( names != null)
				{
					foreach (string name in names)
					{
						this.names.Add(name);
					}

					this.names.Sort();	// 가나다순으로 정렬한다.
				}

				BuildListTexture();
			}

			/// <summary>
			/// Selects the first entry equal to name; when no entry matches, nothing changes. An
			/// empty list instead clears the selection and the contents.
			/// </summary>
			public void SetSelected(string name)
			{
				if( names != null && names.Count > 0)
				{
					for ( int index =0; index < names.Count; index ++)
					{
						if (((string)names[index]) == name)
						{
							SelectedIndex = index;

							break;
						}
					}
				}
				else
				{
					SelectedIndex = -1;
					SetContents(null);
				}
			}
			#endregion

			#region ** event

			/// <summary>
			/// Only the header strip counts as the control while collapsed; once expanded, the
			/// whole rectangle does.
			/// </summary>
			public override bool Contains(int x, int y)
			{
				if (expanded)
				{
					return new System.Drawing.Rectangle(location, size).Contains(x, y);
				}

				return new System.Drawing.Rectangle(location, new Size(size.Width, topImgHeight)).Contains(x, y);
			}

			bool ScrollBtnContains(int x, int y)
			{
				if (expanded)
				{
					return new System.Drawing.Rectangle(ScrollBtnSRCLoc, new Size(scrollBtnWidth, scrollBtnHeight)).Contains(x, y);
				}

				return false;
			}

			/// <summary>
			/// The hit area leaves out the scroll bar column. The row is the distance below the
			/// list top, plus the scroll shift, divided by the row height. Example: top 100, header
			/// 20, shift -73, row 16; y 150 gives (150 - 49) / 16 = 6. A point outside the list, or
			/// one past the last row, clears the highlight to -1.
			/// </summary>
			void HighLightSelectedName(int x, int y)
			{
				if (expanded)
				{
					int selectedIndex = -1;

					Rectangle validArea = new Rectangle(location.X, location.Y+topImgHeight, size.Width-scrollBtnWidth-4, size.Height-topImgHeight);
					if ( names != null && names.Count > 0 && validArea.Contains(x, y))
					{
						int tempHilightedIndex = (y - (location.Y + topImgHeight + 2 + ContentPosOffSet)) / nameHeight;
						if ( (-1 < tempHilightedIndex) && (tempHilightedIndex < names.Count))
						{
							selectedIndex = tempHilightedIndex;
						}
					}

					hilightedIndex = selectedIndex;
				}

			}

			/// <summary>
			/// Releasing the left button always ends a scroll drag. Inside a collapsed box the
			/// release opens the list; inside an expanded one it commits the highlighted row, if
			/// that row is valid.
			/// </summary>
			public override void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					scrollBtnCaptured = false;

					if( this.Contains(e.X, e.Y))
					{
						if ( expanded)
						{

							if( names != null && names.Count > 0 && hilightedIndex > -1 && hilightedIndex < names.Count)
							{
								SelectedIndex = hilightedIndex;
							}
						}
						else
						{
							Expanded = true;
						}
					}
				}
			} // OnMouseUp();

			/// <summary>
			/// A press on the control stops the cursor from adjusting the view. A press outside an
			/// open list closes it before the scroll test, so such a press can never start a drag.
			/// </summary>
			public override void OnMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
			{
				if (e.Button == MouseButtons.Left)
				{
					if ( Contains(e.X, e.Y))
					{
						graphicWindow.cursorClerk.canAdjustView = false;
					}

					if ( expanded && !this.Contains(e.X, e.Y))
					{
						Expanded = false;
					}

					if( expanded && ScrollBtnContains( e.X, e.Y))
					{
						scrollBtnCaptured = true;

						// Records the press point so that OnMouseMove can move the button by the
						// change since the last event.
						mouseX = e.X;
						mouseY = e.Y;
					}
				}
			} // OnMouseDown

			/// <summary>
			/// The highlight tracks the mouse on every move, button or not. A drag adds only the
			/// vertical change since the previous event and then stores the new point, so the
			/// deltas build up without drift.
			/// </summary>
			public override void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
			{
				HighLightSelectedName(e.X, e.Y);

				if ( e.Button == MouseButtons.Left)
				{
					if( scrollBtnCaptured)
					{
						int deltaY = e.Y - mouseY;

						ScrollBtnLocY += deltaY;

						mouseX = e.X;
						mouseY = e.Y;
					}
				}
			} // OnMouseMove

			#endregion

			#region ** build element's texture

			/// <summary>
			/// Composites the header strip and the list frame into one control-sized bitmap; the
			/// caller must dispose it.
			/// </summary>
			private Bitmap BuildBitmap()
			{
				Brush blackBrush = new SolidBrush(Color.Black);
				Brush greyBrush = new SolidBrush(Color.LightGray);

				Pen blackPen = new Pen(blackBrush, 1);

				System.Drawing.Font font = new System.Drawing.Font("Arial", 10);

				// The header is drawn 32 pixels tall, but only its top topImgHeight rows survive,
				// because the list frame is drawn over the rest.
				Bitmap image = new Bitmap(size.Width, 32);	// 머리부분
				Graphics imageGrp = Graphics.FromImage(image);

				imageGrp.FillRectangle( new SolidBrush( Color.FromArgb( 100, Color.Gainsboro)), 0, 0, size.Width, topImgHeight);

				// The header shows the selected name only when selectedIndex is inside the list.
				if (selectedIndex > -1 && names != null && names.Count > selectedIndex)
				{
					imageGrp.DrawString(((string)names[selectedIndex]), font, blackBrush, 2, 1, new StringFormat(StringFormatFlags.NoWrap));
				}

				Pen topNameBorderPen = new Pen( new SolidBrush( Color.Gray), 2);

				imageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(0,1), new System.Drawing.Point(size.Width, 0));						// 윗테두리
				imageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(1,0), new System.Drawing.Point(0, topImgHeight));						// 왼쪽

				imageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point( 0, topImgHeight), new System.Drawing.Point( size.Width, topImgHeight));// 아래쪽
				imageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point( size.Width-1, 0), new System.Drawing.Point( size.Width-1, topImgHeight));	// 오른쪽
				
				Bitmap listImage = null;
				Graphics listImageGrp = null;


				listImage = new Bitmap(size.Width, size.Height);
				listImageGrp = Graphics.FromImage(listImage);

				listImageGrp.FillRectangle(greyBrush, 0, 0, size.Width, size.Height);
					
				listImageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(0, 0), new System.Drawing.Point(size.Width, 0));							// 윗테두리
				listImageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(0, 0), new System.Drawing.Point(0, size.Height-topImgHeight));					// 왼테두리					
				listImageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(0, size.Height-topImgHeight-1), new System.Drawing.Point(size.Width, size.Height-topImgHeight-1));	// 아래쪽 테두리
				listImageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(size.Width-1, 0), new System.Drawing.Point(size.Width-1, size.Height-topImgHeight));	// 오른쪽 테두리

					// A vertical line separating the scroll bar column from the names.
					listImageGrp.DrawLine(topNameBorderPen, new System.Drawing.Point(size.Width - scrollBtnWidth - 1, 0), new System.Drawing.Point(size.Width - scrollBtnWidth - 1, size.Height - topImgHeight)); // 스크롤바 틀

				Bitmap bitmap = new Bitmap(size.Width, size.Height);
				Graphics bitmapGrp = Graphics.FromImage(bitmap);

				bitmapGrp.DrawImage(image, new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new Size(image.Width, image.Height)));
				// The list frame is full control height but starts at topImgHeight, so its lower
				// part falls outside the bitmap and is cut off.
				bitmapGrp.DrawImage(listImage, new System.Drawing.Rectangle(new System.Drawing.Point(0, topImgHeight), new Size(listImage.Width, listImage.Height)));


				// clean resource
				imageGrp.Dispose();
				image.Dispose();

				if (listImageGrp != null) listImageGrp.Dispose();
				if (listImage != null) listImage.Dispose();

				bitmapGrp.Dispose();
				
				return bitmap;
			}

			/// <summary>
			/// The old texture is released before the new one is built. If creation fails, tx stays
			/// null and Render draws nothing at all, not even the header.
			/// </summary>
			private void BuildBaseTexture()
			{
				if (tx != null) { tx.Dispose(); tx = null; }

				Bitmap bitmap = BuildBitmap();
				if (bitmap != null)
				{
					try
					{
						tx = Texture.FromBitmap(device, bitmap, Usage.None, Pool.Managed);
					}
					catch { }

					bitmap.Dispose();
				}
			}

			/// <summary>
			/// The texture height is the smallest power of two, starting from 2, that covers the
			/// content, up to 512. Content of 84 gives 128; content of 1000 stops at 512, so rows
			/// below that never appear.
			/// </summary>
			private void BuildListTexture()
			{
				if (txList != null) { txList.Dispose(); txList = null; }
				try
				{
					Brush greyBrush = new SolidBrush(Color.LightSteelBlue);

					if (names != null && names.Count > 0)
					{
						// 케릭터 이름 리스트를 갖는 텍스쳐를 준비한다.
						ArrayList namesToDisplay = names;

						// Same sum as ContentHeight, computed here so the texture size matches the
						// scrolling math.
						int totalContentHeight = ((contentMargin * 2) + (namesToDisplay.Count * nameHeight));

						int contentHeight = 2;
						while ((contentHeight < totalContentHeight) && (contentHeight <= 256))	// 604 Driver 가 허용하는 이미지 사이즈는 512 을 넘지 아니함.
						{
							contentHeight *= 2;
						}

						Bitmap imageList = new Bitmap(size.Width, contentHeight);
						Graphics imageListGrp = Graphics.FromImage(imageList);

						imageListGrp.FillRectangle(greyBrush, 0, 0, imageList.Width, imageList.Height);

						System.Drawing.Font font = new System.Drawing.Font("Arial", 10);
						Brush blackBrush = new SolidBrush(Color.Black);

						if (namesToDisplay != null && namesToDisplay.Count > 0)
						{
							int contentPosY = contentMargin;

							for (int index = 0; index < namesToDisplay.Count; index++)
							{
								// Rows begin at contentMargin from the top and left and are kept
								// clear of the scroll bar column.
								imageListGrp.DrawString(
									(string)namesToDisplay[index],
									font,
									blackBrush,
									new System.Drawing.Rectangle(new System.Drawing.Point(contentMargin, contentPosY), new Size(size.Width - scrollBtnWidth - 3, nameHeight)),
									new StringFormat(StringFormatFlags.NoWrap));

								contentPosY += nameHeight;
							}
						}

						txList = Texture.FromBitmap(device, imageList, Usage.None, Pool.Managed);
					}
					else
					{
						// With no names, a blank texture sized for 8 rows is still made, so an
						// expanded empty list shows a filled background.
						int totalContentHeight = ((contentMargin * 2) + (8 * nameHeight));	// 기본적인 텍스쳐사이즈 정해주기

						int contentHeight = 2;
						while ((contentHeight < totalContentHeight) && (contentHeight <= 256))	// 604 Driver 가 허용하는 이미지 사이즈는 512 을 넘지 아니함.
						{
							contentHeight *= 2;
						}

						Bitmap imageList = new Bitmap(size.Width, contentHeight);
						Graphics imageListGrp = Graphics.FromImage(imageList);

						imageListGrp.FillRectangle(greyBrush, 0, 0, imageList.Width, imageList.Height);

						txList = Texture.FromBitmap(device, imageList, Usage.None, Pool.Managed);
					}
				}
				catch { }
			}
			#endregion

			#region ** render

			/// <summary>
			/// Draws nothing unless the base texture exists. A collapsed box draws only the header
			/// plus one row of its border. An expanded box adds the list, the scroll button and the
			/// highlight.
			/// </summary>
			public override void Render()
			{
				if (tx != null)
				{
					if (expanded)
					{
						// 기본 머리와 왼쪽 라인 texture
						if (tx != null)
						{
							sprite.Begin(SpriteFlags.AlphaBlend);
							sprite.Draw(tx, new System.Drawing.Rectangle( new System.Drawing.Point(0,0), size), new Vector3(0, 0, 0), new Vector3(location.X, location.Y, 0), Color.White);
							sprite.End();
						}

						// 이름 리스트들 텍스
						if (txList != null)
						{
							sprite.Begin(SpriteFlags.AlphaBlend);
							// The negated scroll shift becomes the source row in the list texture,
							// so a shift of -73 shows the texture from pixel 73 down. The result
							// is drawn one pixel inside the list area.
							sprite.Draw(txList, 
								new System.Drawing.Rectangle( new System.Drawing.Point(0, -ContentPosOffSet), new Size( size.Width-scrollBtnWidth-2, size.Height - topImgHeight - 2)), new Vector3(0, 0, 0), new Vector3(location.X + 1, location.Y + topImgHeight + 1, 0), Color.White);
							sprite.End();
						}

						// 스크롤바 텍스쳐
						if (txScrollBtn != null)
						{
							sprite.Begin(SpriteFlags.AlphaBlend);
							sprite.Draw(txScrollBtn, new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new Size(scrollBtnWidth-1, scrollBtnHeight)), new Vector3(0, 0, 0), new Vector3(ScrollBtnSRCLoc.X, ScrollBtnSRCLoc.Y, 0), Color.White);
							sprite.End();
						}

						// The highlight uses the same row arithmetic as the list text, moved by
						// the current scroll shift.
						if (hilightedIndex > -1 && hilightedIndex < names.Count && txHighlight != null)
						{
							sprite.Begin(SpriteFlags.AlphaBlend);

							int pmY = location.Y + topImgHeight + contentMargin + 1 + (hilightedIndex * nameHeight) + ContentPosOffSet;
							int rectHeight = nameHeight;

							// A row partly above the list top is moved down and shortened: with
							// the list top at 121 and the row at 115, the offset 6 gives a top of
							// 121 and a height of 10. A row past the bottom is only shortened.
							if (pmY < (location.Y + topImgHeight + 1))
							{
								int offset = (location.Y + topImgHeight + 1) - pmY;

								pmY += offset;
								rectHeight -= offset;
							}
							else if((pmY+nameHeight) > (location.Y + size.Height - 1))
							{
								int offset = (pmY + nameHeight) - (location.Y+size.Height-1);

								rectHeight -= offset;
							}

							sprite.Draw(txHighlight, new System.Drawing.Rectangle(new System.Drawing.Point(0, 0), new Size(size.Width - scrollBtnWidth - 2, rectHeight)), new Vector3(0, 0, 0), new Vector3( location.X + 1, pmY, 0), Color.White);
							sprite.End();
						}
					}
					else
					{
						{
							sprite.Begin(SpriteFlags.AlphaBlend);
							sprite.Draw(tx, new System.Drawing.Rectangle(new System.Drawing.Point(0, 0) , new Size( size.Width, topImgHeight+1)), new Vector3(0, 0, 0), new Vector3(location.X, location.Y, 0), Color.White);
							sprite.End();
						}
					}
				}
			}
			#endregion

			#region ** dispose

			/// <summary>
			/// Releases only the four textures this box created; the shared device is not disposed
			/// here.
			/// </summary>
			public override void Dispose()
			{
				if( tx != null)			tx.Dispose();
				if( txList != null)		txList.Dispose();
				if( txScrollBtn != null)txScrollBtn.Dispose();
				if( txHighlight != null)txHighlight.Dispose();
			}
			#endregion
		} 


		#endregion

		#region ** character object related classes

		public partial class CharacterObject
		{
			/// <summary>
			/// Owned by this object and disposed together with it.
			/// </summary>
			public MasterCharacterInfo characterInfo;

			public bool hasTurningTarget;
			public Vector3 vTurningTargetPoint;

			public CharacterObject(MasterCharacterInfo characterInfo)
			{
				this.characterInfo = characterInfo;
			}

			public void Dispose()
			{
				if( characterInfo != null) characterInfo.Dispose();
			}
		}

		public class CharacterPlaySet
		{
			public ArrayList characters = new ArrayList();
			public string animationPlaySetGuid;

			/// <summary>
			/// Disposes every character in the list; the list itself keeps its entries afterwards.
			/// </summary>
			public void Dispose()
			{
				if ( characters != null)
				{
					foreach(CharacterObject character in characters)
					{
						character.Dispose();
					}
				}
			}
		}
		#endregion

	} // class AnimationPlayGraphicWindow
}
