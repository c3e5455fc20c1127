/*
 * Draws overlay buttons with Direct3D sprites that let the user rotate and move an object in the
 * animation view, plus a second button type that draws animation-control buttons from image file
 * names. ObjectManipulateManager keeps one BaseButton per control. When InitializeDeviceObjects
 * runs, each button loads its plain, highlighted and pressed textures from GIF files under the
 * startup folder, and each Render call then draws every button with the texture its state flags
 * select. A mouse press inside the panel finds the first button under the cursor, marks it pressed
 * and records which mouse button is held. A release clears that record and unpresses all buttons
 * once no tracked mouse button is still held. The button list must be filled before device objects
 * are created, rendering starts or mouse events arrive, and Dispose releases the textures at the
 * end.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Collections;

using Microsoft.DirectX.Direct3D;


namespace LanlaNor.AnimationPlay
{
    	public partial class AnimationPlayGraphicWindow: BaseGraphicWindow
	{

        private partial class ObjectManipulateManager: ControlPanel 
        {
                /// <summary>
                /// Numbers the eight rotation and motion buttons from 0 to 7; the center button has
                /// no entry here.
                /// </summary>
                enum Buttons: int
                {
                    RotationButtonCWTop = 0,
                    RotationButtonCWBottom = 1,
                    RotationButtonCCWTop = 2,
                    RotationButtonCCWBottom = 3,
                    MotionButtonTop = 4,
                    MotionButtonBottom = 5,
                    MotionButtonLeft = 6,
                    MotionButtonRight = 7
                }
            private partial class BaseButton: BaseControlUnit
            {   
                /// <summary>
                /// Owning panel; Render takes the shared sprite from it, so it has to be set before
                /// the first Render call.
                /// </summary>
                protected ObjectManipulateManager 
                    objectManipulateManager;

                /// <summary>
                /// Top-left corner in panel pixels, used both as the hit-test origin and as the
                /// sprite draw position, so the drawn image and the clickable area line up.
                /// </summary>
                public Point location;
                
                /// <summary>
                /// Shared by hit testing and by the source rectangle cut from each texture; a
                /// texture larger than this size is cropped to its top-left part.
                /// </summary>
                private System.Drawing.Size size;

                /// <summary>
                /// One texture per visual state; any of them stays null if its image failed to
                /// load.
                /// </summary>
                protected Microsoft.DirectX.Direct3D.Texture plainTx;
                protected Microsoft.DirectX.Direct3D.Texture highlightedTx;
                protected Microsoft.DirectX.Direct3D.Texture pressedTx;

                /// <summary>
                /// Hover flag; Render only shows it while the button is not pressed.
                /// </summary>
                private bool highlighted=false;
                public bool Highlighted
                {
                    get{return highlighted;}
                    set{highlighted=value;}
                }

                /// <summary>
                /// Set by OnMouseDown and cleared for every button in OnMouseUp; it takes
                /// precedence over Highlighted when the texture is chosen.
                /// </summary>
                private bool pressed=false;
                public bool Pressed
                {
                    get{return pressed;}
                    set{pressed=value;}
                }

                /// <summary>
                /// Empty in the base; each concrete button overrides it to load its own images, and
                /// a live Device is needed because the textures are created on it.
                /// </summary>
                public virtual void InitializeDeviceObjects( Device  device )
                {
                }

                /// <summary>
                /// Rectangle.Contains counts the left and top edges but not the right and bottom
                /// ones: with location (10,20) and size (16,16), x from 10 to 25 and y from 20 to
                /// 35 hit, while x 26 misses.
                /// </summary>
                public override bool Contains( int x, int y )
                {
                	Rectangle r=new Rectangle( location, size );
                	if ( r.Contains( x, y ) )
                	  return true;
                	return false;
                }

                /// <summary>
                /// Picks one texture by priority (pressed, then highlighted, then plain) and draws
                /// it as a single alpha-blended sprite at location.
                /// </summary>
                public virtual void Render()
                {
                  Microsoft.DirectX.Direct3D.Texture tx=null;

                  if ( pressed )
                  {
                    tx=pressedTx;
                  }
                  else
                  if ( highlighted )
                  {
                    tx=highlightedTx;
                  }
                  else 
                  {
                    tx=plainTx;
                  }
                  
                  // A state whose image did not load leaves tx null, so the button draws nothing
                  // while it is in that state.
                  if ( tx!=null )
                  {
                    Microsoft.DirectX.Direct3D.Sprite PrimarySprite=objectManipulateManager.sprite;
                    // Begin and End wrap each button separately, so every button is its own sprite
                    // batch; AlphaBlend lets transparent pixels of the GIF show the scene beneath.
                    PrimarySprite.Begin( SpriteFlags.AlphaBlend );
                    // The source rectangle starts at the texture origin with the button size, and
                    // the zero center makes the position the top-left corner; white modulation
                    // leaves the image colours unchanged.
                    PrimarySprite.Draw( tx, new Rectangle( new Point(0,0), size ), new Microsoft.DirectX.Vector3( 0,0,0 ), new Microsoft.DirectX.Vector3( location.X, location.Y,0 ), Color.White );
                    PrimarySprite.End();
                  }
                }

                /// <summary>
                /// Releases the textures this button created; the null checks cover images that
                /// never loaded.
                /// </summary>
                public void Dispose()
                {
                  if ( plainTx!=null )
                    plainTx.Dispose();
                  if ( highlightedTx!=null )
                    highlightedTx.Dispose();
                  if ( pressedTx!=null )
                    pressedTx.Dispose();
                }
            }

            /// <summary>
            /// Upper clockwise rotation control, loading its three state images from the rotationCW
            /// Top set; its pressed flag feeds RotateCWBtnDown.
            /// </summary>
            private class RotationButtonCWTop :BaseButton
            {
                public RotationButtonCWTop(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Each state is loaded in its own try block, so a missing or unreadable file
                /// leaves only that texture null while the other states still load; the exception
                /// is dropped without any report.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    // The folder is built from Application.StartupPath, so the images are found
                    // relative to the executable rather than the current working directory.
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    // Reused for all three loads; each bitmap is disposed before the next one is
                    // read.
                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        // Image.FromFile throws if the file is missing or is not an image, and the
                        // cast requires the decoded GIF to be a Bitmap.
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCWPlainTop.gif");
                        // Usage 0 with Pool.Managed makes Direct3D keep a system-memory copy of
                        // the texture, so it survives a device reset without being reloaded here.
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        // The bitmap is only the source of the copy; disposing it releases the
                        // file that Image.FromFile keeps open.
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCWHighlightedTop.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCWPressedTop.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Lower clockwise rotation control using the Bottom variants of the CW images;
            /// together with the top one it drives RotateCWBtnDown, so either half presses the same
            /// control.
            /// </summary>
            private class RotationButtonCWBottom :BaseButton
            {
                public RotationButtonCWBottom(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Same three independent loads as the top button; any state that fails keeps a
                /// null texture and draws nothing while in that state.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCWPlainBottom.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCWHighlightedBottom.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCWPressedBottom.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Upper counter-clockwise rotation control, loading the CCW Top images for plain,
            /// highlighted and pressed.
            /// </summary>
            private class RotationButtonCCWTop :BaseButton
            {
                public RotationButtonCCWTop(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Each file is read, copied into a managed-pool texture and released in turn;
                /// failures are swallowed per state.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCCWPlainTop.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCCWHighlightedTop.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCCWPressedTop.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Lower counter-clockwise rotation control; with the upper one it feeds
            /// RotateCCWBtnDown.
            /// </summary>
            private class RotationButtonCCWBottom :BaseButton
            {
                public RotationButtonCCWBottom(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Loads the CCW Bottom images with the same per-state error handling.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCCWPlainBottom.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCCWHighlightedBottom.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"rotationCCWPressedBottom.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Up-movement control; apart from MotionButtonBottom it is the only button the middle
            /// mouse button can press.
            /// </summary>
            private class MotionButtonTop :BaseButton
            {
                public MotionButtonTop(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Loads the moveUp images for plain, highlighted and pressed states.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveUpPlain.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveUpHighlighted.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveUpPressed.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Down-movement control; like MotionButtonTop it can be pressed by left, right or
            /// middle mouse button.
            /// </summary>
            private class MotionButtonBottom :BaseButton
            {
                public MotionButtonBottom(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Loads the moveDown images for the three states.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveDownPlain.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveDownHighlighted.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveDownPressed.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Left-movement control; only the left and right mouse buttons press it.
            /// </summary>
            private class MotionButtonLeft :BaseButton
            {
                public MotionButtonLeft(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Loads the moveLeft images for the three states.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveLeftPlain.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveLeftHighlighted.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveLeftPressed.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }
            /// <summary>
            /// Right-movement control; only the left and right mouse buttons press it.
            /// </summary>
            private class MotionButtonRight :BaseButton
            {
                public MotionButtonRight(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Loads the moveRight images for the three states.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveRightPlain.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveRightHighlighted.gif");
                        highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}

                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"moveRightPressed.gif");
                        pressedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();
                    }
                        catch{}
                }
            }

            /// <summary>
            /// Center control with a single image; OnMouseDown never marks it pressed, and a left
            /// press on it starts position dragging instead.
            /// </summary>
            private class CenterButton:BaseButton
            {
                public CenterButton(ObjectManipulateManager objectManipulateManager, Point location):base(objectManipulateManager,location)
                {
                }

                /// <summary>
                /// Only one file is read; the other two states reuse its texture.
                /// </summary>
                public override void InitializeDeviceObjects( Device  device )
                {
                    string path=
                        Application.StartupPath
                        +
                        @"\Media\Animation Play Data\Control Button Images";

                    System.Drawing.Bitmap bmp=null;
                    try
                    {
                        bmp=(System.Drawing.Bitmap)Image.FromFile(
                            path+@"\"+@"orientCenter.gif");
                        plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                            device,
                            bmp,
                            0,
                            Pool.Managed);
                        bmp.Dispose();

                    }
                        catch{}
                    // All three state fields point to the same texture, so the button looks the
                    // same whether plain, highlighted or pressed; if the load failed, all three
                    // are null and nothing is drawn.
                    highlightedTx=plainTx;
                    pressedTx=plainTx;
                }
            }

            /// <summary>
            /// Each field names one member of buttons; OnMouseDown compares the hit button against
            /// these by reference to decide what a press does.
            /// </summary>
            BaseButton 
                rotationButtonCWTop;

            BaseButton 
                rotationButtonCWBottom;

            BaseButton 
                rotationButtonCCWTop;

            BaseButton 
                rotationButtonCCWBottom;

            BaseButton 
                motionButtonTop;

            BaseButton 
                motionButtonBottom;

            BaseButton 
                motionButtonLeft;

            BaseButton 
                motionButtonRight;

            BaseButton 
                centerButton;

            /// <summary>
            /// Holds every button in hit-test and draw order; it starts null and has to be filled
            /// before InitializeDeviceObjects, Render or any mouse handler runs, since each of them
            /// iterates it.
            /// </summary>
            ArrayList
                buttons=null;

            /// <summary>
            /// Set only when a left press lands on a panel button, and cleared by any left release.
            /// </summary>
            bool
                leftMouseDown;

            public bool LeftMouseDown
            {
                get{ return leftMouseDown;}
            }

            /// <summary>
            /// Set by a middle press on any panel button, even one the middle button does not
            /// press.
            /// </summary>
            bool
                middleMouseDown;

            public bool MiddleMouseDown
            {
                get{ return middleMouseDown;}
            }

            bool
                rightMouseDown;

            public bool RightMouseDown
            {
                get{ return rightMouseDown;}
            }

            /// <summary>
            /// True while either clockwise button is held, so the top and bottom pair act as one
            /// control.
            /// </summary>
            public bool RotateCWBtnDown
            {
                    get{ return 
                            ( rotationButtonCWTop.Pressed ||
                              rotationButtonCWBottom.Pressed
                            );
                        }
            }

            /// <summary>
            /// Same pairing for the two counter-clockwise buttons.
            /// </summary>
            public bool RotateCCWBtnDown
            {
                    get{ return 
                            ( rotationButtonCCWTop.Pressed ||
                              rotationButtonCCWBottom.Pressed
                            );
                        }
            }

            /// <summary>
            /// Each movement property reflects exactly one button's pressed flag.
            /// </summary>
            public bool MoveUpBtnDown
            {
                    get{ return 
                            ( motionButtonTop.Pressed);
                        }
            }

            public bool MoveDownBtnDown
            {
                    get{ return 
                            ( motionButtonBottom.Pressed);
                        }
            }

            public bool MoveLeftBtnDown
            {
                    get{ return 
                            ( motionButtonLeft.Pressed);
                        }
            }

            public bool MoveRightBtnDown
            {
                    get{ return 
                            ( motionButtonRight.Pressed);
                        }
            }


            /// <summary>
            /// The base panel objects are created first, then each button loads its textures in
            /// list order on the same device.
            /// </summary>
            public override void InitializeDeviceObjects( Device  device )
            {
                base.InitializeDeviceObjects(device);

                foreach ( BaseButton ab in buttons )
                {
                    ab.InitializeDeviceObjects( device );
                }

            }


            /// <summary>
            /// Draws buttons in list order, so where two overlap the later one ends up on top,
            /// while GetUnderCursorButton picks the earlier one.
            /// </summary>
            public override void Render()
            {
              foreach ( BaseButton ab in buttons )
              {
                ab.Render();
              }
            }

            /// <summary>
            /// Linear search that returns the first button whose rectangle holds the point, or null
            /// when the point hits none.
            /// </summary>
            private BaseButton GetUnderCursorButton( int x, int y )
            {
                foreach( BaseButton ab in buttons )
                {
                    if ( ab.Contains( x, y ) )
                    {
                        return ab;
                    }
                }
                return null;
            }

            /// <summary>
            /// Entering the panel changes no state; highlights are only cleared on leave.
            /// </summary>
            public override void OnMouseEnter(object sender, EventArgs e)
            {
            }

            /// <summary>
            /// Clears the flag of the released mouse button; any other button, such as an X button,
            /// changes no flag.
            /// </summary>
            public override void OnMouseUp(object sender, MouseEventArgs e)
            {
                if ( e.Button == MouseButtons.Left )
                {
                   leftMouseDown=false;
                }
                else
                if ( e.Button == MouseButtons.Middle )
                {
                   middleMouseDown=false;
                }
                else
                if ( e.Button == MouseButtons.Right )
                {
                   rightMouseDown=false;
                }

                // Buttons are released together only once every tracked mouse button is up: with
                // left held on a clockwise button and right held on move-left, releasing left
                // keeps both pressed, and releasing right then clears both.
                if ( 
                      (! leftMouseDown) && 
                      (! middleMouseDown) &&
                      (! rightMouseDown) 
                   )
                {
                    foreach( BaseButton ab in buttons )
                    {
                            ab.Pressed=false;
                    }
                }

                // Ends a center-button drag on any left release, wherever the cursor is.
                if ( e.Button == MouseButtons.Left )
                {
                    movingPosition=false;
                }

            }

            /// <summary>
            /// Presses outside the panel area, as reported by AreaContains, or not over any button
            /// are ignored entirely.
            /// </summary>
            public override void OnMouseDown(object sender, MouseEventArgs e)
            {
                if ( AreaContains( e.X, e.Y ) )
                {
                  BaseButton ab=GetUnderCursorButton( e.X, e.Y );

                  if ( ab!=null )
                  {
                    if ( ( e.Button == MouseButtons.Left ) ||
                         ( e.Button == MouseButtons.Right ) ||
                         ( e.Button == MouseButtons.Middle ) 
                       ) 
                    {
                        // Left and right presses behave the same for all eight rotation and motion
                        // buttons.
                        if ( ( e.Button == MouseButtons.Left ) ||
                             ( e.Button == MouseButtons.Right ) 
                            )
                        {
                            if ( e.Button == MouseButtons.Left )
                            {
                               leftMouseDown=true;
                            }
                            else
                            if ( e.Button == MouseButtons.Right )
                            {
                               rightMouseDown=true;
                            }

                            // The center button is not in this list, so a left or right press on
                            // it sets only the held flag here.
                            if ( 
                                  (ab==rotationButtonCWTop) ||
                                  (ab==rotationButtonCWBottom) ||
                                  (ab==rotationButtonCCWTop) ||
                                  (ab==rotationButtonCCWBottom) ||
                                  (ab==motionButtonTop) ||
                                  (ab==motionButtonBottom) ||
                                  (ab==motionButtonLeft) ||
                                  (ab==motionButtonRight) 
                               )
                            {
                                 // Clearing Highlighted means that after release the button shows
                                 // its plain image until Highlighted is set again; canAdjustView
                                 // on the window's cursorClerk is cleared at the same time.
                                 ab.Highlighted=false;
                                 ab.Pressed=true;
                                 graphicWindow.cursorClerk.
                                   canAdjustView=false;
                            }
                        }
                        else 
                        if ( e.Button == MouseButtons.Middle )
                        {
                            // Set before the button check, so a middle press over a rotation
                            // button is still recorded and a later middle release still goes
                            // through the release check.
                            middleMouseDown=true;

                            // Only up and down movement respond to the middle mouse button.
                            if ( 
                                  (ab==motionButtonTop) ||
                                  (ab==motionButtonBottom) 
                               )
                            {
                                 ab.Highlighted=false;
                                 ab.Pressed=true;
                                 graphicWindow.cursorClerk.
                                   canAdjustView=false;
                            }
                        }
                    }

                    // Runs after the press handling above, so it only adds drag start for the
                    // center button; right or middle presses on the center button do nothing more.
                    if ( e.Button == MouseButtons.Left )
                    {
                        if ( centerButton == ab )
                        {
                            // Starts a drag flagged by movingPosition, which OnMouseUp clears on
                            // the left release; the press point goes into scrXSave and scrYSave,
                            // and canAdjustView is cleared as for the other buttons.
                            movingPosition=true;
                            scrXSave=e.X;
                            scrYSave=e.Y;
                            graphicWindow.cursorClerk.canAdjustView=
                               false;
                        }
                    }
                  }
                }
            }

            /// <summary>
            /// Leaving the panel clears every hover highlight but leaves pressed flags alone, so a
            /// held button stays pressed until the mouse button is released.
            /// </summary>
            public override void OnMouseLeave(object sender, EventArgs e)
            {
                foreach( BaseButton ab in buttons )
                {
                    ab.Highlighted=false;
                }
            }

            /// <summary>
            /// Base panel resources are released first, then each button's textures.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();
                foreach( BaseButton ab in buttons )
                {
                    ab.Dispose();
                }
            }
        }

        private partial class AnimationControlManager:ControlPanel
        {
            /// <summary>
            /// Fixed size of 18 by 12 for this panel's buttons.
            /// </summary>
            System.Drawing.Size 
                buttonSize=
                    new System.Drawing.Size(18,12);

            int nameButtonLength=24;
            /// <summary>
            /// Two separate Direct3D fonts, one of them named for the character name.
            /// </summary>
            Microsoft.DirectX.Direct3D.Font drawingFont = null;
            Microsoft.DirectX.Direct3D.Font drawingFontCharacterName = null;

            ArrayList 
                animationControlBars;

            /// <summary>
            /// Textures grouped by name: disabled and name images, then for each of loop,
            /// once-and-retreat, once and stop a plain, highlighted and selected variant.
            /// </summary>
            Texture 
                txDisabledPlain;
            Texture 
                txDisabledSelected;

            Texture 
                txNamePlain;

            Texture 
                txLoopPlain;
            Texture 
                txLoopHighlighted;
            Texture 
                txLoopSelected;

            Texture 
                txOnceAndRetreatPlain;
            Texture 
                txOnceAndRetreatHighlighted;
            Texture 
                txOnceAndRetreatSelected;

            Texture 
                txOncePlain;
            Texture 
                txOnceHighlighted;
            Texture 
                txOnceSelected;

            Texture 
                txStopPlain;
            Texture 
                txStopHighlighted;
            Texture 
                txStopSelected;

            PauseButton 
                pauseButton;

            RandomButton
                randomButton;

            CharacterNameLabel
                characterNameLabel;

            /// <summary>
            /// TransformedColoredTextured vertices carry screen-space positions with a colour and
            /// texture coordinate, so Direct3D skips the world, view and projection transforms when
            /// drawing them.
            /// </summary>
            VertexBuffer imageVertexBuffer = null;
            CustomVertex.TransformedColoredTextured[] ImageVertices;

            CharacterInfo
                characterInfo=null;

            /// <summary>
            /// Two separate references let one button be selected while a different one is
            /// highlighted.
            /// </summary>
            AnimationControlBar.AnimationControlButton
                selectedButton;

            AnimationControlBar.AnimationControlButton
                highlightedButton;
        }

          private partial class BaseButton: BaseControlUnit
          { 
            /// <summary>
            /// This BaseButton takes its images from file-name fields; each image is optional,
            /// since a null name skips loading and a failed load is swallowed and leaves that
            /// texture unset.
            /// </summary>
            public virtual void InitializeDeviceObjects( Microsoft.DirectX.Direct3D.Device device )
            {
                string path=
                    Application.StartupPath
                    +
                    @"\Media\Animation Play Data\Control Button Images";

                System.Drawing.Bitmap bmp=null;
                try
                {
                  if ( imageFileNamePlain!=null )
                  {
                    bmp=(System.Drawing.Bitmap)Image.FromFile(
                        path+@"\"+imageFileNamePlain);
                    plainTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                        device,
                        bmp,
                        0,
                        Pool.Managed);
                    bmp.Dispose();
                  }
                }
                    catch{}

                try
                {
                if ( imageFileNameHighlighted!=null )
                {
                  bmp=(System.Drawing.Bitmap)Image.FromFile(
                      path+@"\"+imageFileNameHighlighted);
                  highlightedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                      device,
                      bmp,
                      0,
                      Pool.Managed);
                  bmp.Dispose();
                 }
                }
                    catch{}
                // When no highlighted image loaded, the plain texture stands in, so hovering never
                // blanks the button.
                if ( highlightedTx==null ) highlightedTx=plainTx;


                // selectedTx has no such fallback; a button without a selected image draws nothing
                // while selected, because Render skips a null texture.
                try
                {
                if ( imageFileNameSelected!=null )
                {
                  bmp=(System.Drawing.Bitmap)Image.FromFile(
                      path+@"\"+imageFileNameSelected);
                  selectedTx=Microsoft.DirectX.Direct3D.Texture.FromBitmap(
                      device,
                      bmp,
                      0,
                      Pool.Managed);
                  bmp.Dispose();
                 }
                }
                    catch{}
             }
            
            /// <summary>
            /// Same edge rule as the other hit test: the left and top edges count, the right and
            /// bottom ones do not.
            /// </summary>
            public override bool Contains( int x, int y )
            {
              Rectangle r=new Rectangle( location, size );
              if ( r.Contains( x, y ) )
                 return true;
              return false;
            }

                /// <summary>
                /// Stuck-style buttons show only the selected or plain image and ignore hover,
                /// reading the selected field; other buttons use the priority Selected, then
                /// Highlighted, then plain through the properties.
                /// </summary>
                public virtual void Render()
                {
                  Microsoft.DirectX.Direct3D.Texture tx=null;

                  if ( isStuckStyle )
                  {
                    if ( selected )
                    {
                      tx=selectedTx;
                    }
                    else
                      tx=plainTx;
                  }
                  else
                  if ( Selected )
                  {
                    tx=selectedTx;
                  }
                  else
                  if ( Highlighted )
                  {
                    tx=highlightedTx;
                  }
                  else 
                  {
                    tx=plainTx;
                  }

                  if ( tx!=null )
                  {
                    // The sprite belongs to controlPanel and is shared by all its buttons; each
                    // button begins and ends its own batch on it.
                    Microsoft.DirectX.Direct3D.Sprite PrimarySprite=controlPanel.sprite;
                    PrimarySprite.Begin( SpriteFlags.AlphaBlend );
                    PrimarySprite.Draw( tx, new Rectangle( new Point(0,0), size ), new Microsoft.DirectX.Vector3( 0,0,0 ), new Microsoft.DirectX.Vector3( location.X, location.Y,0 ), Color.White );
                    PrimarySprite.End();
                  }
                }

            /// <summary>
            /// Only plainTx and selectedTx are disposed; highlightedTx can be the same object as
            /// plainTx through the fallback in InitializeDeviceObjects.
            /// </summary>
            public void Dispose()
            {
              if ( plainTx!=null )
                 plainTx.Dispose();
              if ( selectedTx!=null )
                 selectedTx.Dispose();
            }
         }
	}
} //End of namespace LanlaNor.AnimationPlay
