/*
 * Loads DirectSound buffers for two fixed lists of wave files and provides the base forms for
 * windows that float over a 3D graphic window. SoundsContainer's arrays stay null until
 * InitializeDeviceObjects runs, so Dispose must come after it. FrontOperationForm adds itself to
 * its BaseGraphicWindow's frontOperationForms list when built and removes itself on close or
 * dispose. Redraw requests climb the parentForm chain to the root form, which asks the graphic
 * window to render or refresh. Each form follows the main form's minimized state and closes when
 * the main form closes or the graphic window's mode changes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.AudioVideoPlayback;

namespace LanlaNor
{
    /// <summary>
    /// Holds one DirectSound secondary buffer per sound file, kept in the same order as the
    /// file-name arrays so callers can pick a sound by index.
    /// </summary>
    public class SoundsContainer
    {
        public Microsoft.DirectX.DirectSound.Device device = null;

        /// <summary>
        /// Names are joined to the relative folder Media\Sound\ when loaded; index 0 here becomes
        /// aircraftSoundBuffers[0].
        /// </summary>
        private   string[] aircraftSoundFileNames = {  "Hel22.wav", "rock2.wav"  };
        /// <summary>
        /// Null until InitializeDeviceObjects runs, then the same length as aircraftSoundFileNames.
        /// </summary>
        public  SecondaryBuffer[] aircraftSoundBuffers = null;

        private string[] misSoundFileNames = {  "missilefiringsound.WAV", 
											 "LASER.WAV",
											 "explore.wav",
											 "EXPLODE_1.WAV" };
       
        /// <summary>
        /// Null until InitializeDeviceObjects runs, then four entries matching misSoundFileNames by
        /// position.
        /// </summary>
        public SecondaryBuffer[] misSoundBuffers = null;

        public SoundsContainer()
        {
        }

        /// <summary>
        /// Uses the device passed in, not the device field. If one file fails to load, the
        /// constructor's exception leaves the loop and the remaining entries of that array stay
        /// null.
        /// </summary>
        public void InitializeDeviceObjects(Microsoft.DirectX.DirectSound.Device device)
        {
            // One description serves every buffer, so all six get both 3D and volume control.
            BufferDescription dsbd = new BufferDescription();
            dsbd.Control3D = true;              // Enable 3D control
            dsbd.ControlVolume = true;          // Enable volume control

            //init aircraft sound buffer 
            aircraftSoundBuffers = new SecondaryBuffer[aircraftSoundFileNames.Length];
            for (int i = 0; i < aircraftSoundFileNames.Length; ++i)
            {
                aircraftSoundBuffers[i] = new SecondaryBuffer("Media\\Sound\\" + aircraftSoundFileNames[i], dsbd, device);
            }

            //init mis sound buffer 
            misSoundBuffers = new SecondaryBuffer[misSoundFileNames.Length];
            for (int j = 0; j < misSoundFileNames.Length; ++j)
            {
                misSoundBuffers[j] = new SecondaryBuffer("Media\\Sound\\" + misSoundFileNames[j], dsbd, device);
            }

        }

        /// <summary>
        /// Iterating a null array throws, so call this only after InitializeDeviceObjects has
        /// filled both arrays.
        /// </summary>
        public void Dispose()
        {
            foreach(SecondaryBuffer buffer in aircraftSoundBuffers)
            {
                buffer.Dispose();
            }

            foreach(SecondaryBuffer buffer in misSoundBuffers)
            {
                buffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Base form offering overridable hooks for control and key state, plus a loaded notification
    /// that subclasses raise themselves.
    /// </summary>
    public class GraphicForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ImageList characterTreeViewImgList;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Gives subclasses read access to the image list built in InitializeComponent.
        /// </summary>
        protected System.Windows.Forms.ImageList imageListCharacterList { get { return characterTreeViewImgList; } }

        public delegate void FormLoadedCallBack();
        /// <summary>
        /// Raised only through DoActionsAfterFormLoaded, so a subclass decides when it fires.
        /// </summary>
        public  event FormLoadedCallBack onFormLoaded;

        public GraphicForm()
        {
            InitializeComponent();

            // Key-up events after deactivation go to another window, so key state is reset here
            // through the overridable ClearKeysStatus.
            this.Deactivate += new EventHandler(GraphicForm_Deactivate);
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(GraphicForm));
            this.characterTreeViewImgList = new System.Windows.Forms.ImageList(this.components);
            // 
            // characterTreeViewImgList
            // 
            this.characterTreeViewImgList.ImageSize = new System.Drawing.Size(16, 16);
            this.characterTreeViewImgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("characterTreeViewImgList.ImageStream")));
            this.characterTreeViewImgList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // GraphicForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Name = "GraphicForm";
            this.Text = "GraphicForm";

        }

        private void GraphicForm_Deactivate(object sender, EventArgs e)
        {
            ClearKeysStatus();
        }

        public virtual void ClearControls()
        { 
        }

        public virtual void RestoreControls()
        {
        }

        public virtual void ClearKeysStatus()
        {
        }

        /// <summary>
        /// An event with no subscribers is null, hence the check before invoking.
        /// </summary>
        protected virtual void DoActionsAfterFormLoaded()
        {
            if (onFormLoaded != null)
                onFormLoaded();
        }
    }

    /// <summary>
    /// Tool window that sits on top of a BaseGraphicWindow and keeps the 3D scene redrawn as it
    /// moves, resizes and closes.
    /// </summary>
    public class FrontOperationForm : GraphicForm
    {
        protected BaseGraphicWindow graphicWindow;
        /// <summary>
        /// Null for a root form; a form with a parent hands every render or refresh request to that
        /// parent instead of the graphic window.
        /// </summary>
        private FrontOperationForm  parentForm;
        private System.Windows.Forms.Timer renderTimer;        
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Set on close or dispose. The main form's Resize handler stays subscribed afterwards, and
        /// this flag makes it do nothing.
        /// </summary>
        protected bool eliminated;
        /// <summary>
        /// Static, so all instances share one record and the last form to close overwrites it.
        /// </summary>
        private static FormPositionRecord  formPositionRecord;

        /// <summary>
        /// When true, minimizing the main form also minimizes this form.
        /// </summary>
        public bool followMainFormWindowState = true;
        public bool canChangeTopmostStatus = true;
        private bool canRenerAllTime = false;
        public bool CanRenderAllTime
        { set { } }

        /// <summary>
        /// Only applies designer settings: no events are wired and graphicWindow stays null.
        /// </summary>
        public FrontOperationForm()
        {
            InitializeComponent();
        }


        public FrontOperationForm(BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
        {
            InitializeComponent();

            this.graphicWindow = graphicWindow;
            this.parentForm = parentForm;

            this.KeyDown += new KeyEventHandler(FrontOperationForm_KeyDown);
            this.Move += new EventHandler(FrontOperationForm_Moved);
            // Resizing is routed to the same handler as moving, so both refresh the scene.
            this.Resize += new EventHandler(FrontOperationForm_Moved);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FrontOperationForm_Closing);
            this.Layout += new LayoutEventHandler(FrontOperationForm_Layout);
            this.Disposed += new EventHandler(FrontOperationForm_Disposed);
            this.KeyDown += new KeyEventHandler(FrontOperationForm_KeyDown);
            this.Closed += new EventHandler(FrontOperationForm_Closed);
            
            // These subscriptions on the main form let this form close with it and track its
            // minimized state.
            this.graphicWindow.mainForm.Closed += new EventHandler(mainForm_Closed);
            this.graphicWindow.mainForm.Resize += new EventHandler(mainForm_Resize);
            // Activation reuses the main-form resize handler to resync this form's window state.
            this.Activated += new EventHandler(mainForm_Resize);
            this.VisibleChanged += new EventHandler(FrontOperationForm_VisibleChanged);
            this.graphicWindow.frontOperationForms.Add(this);
            graphicWindow.modeChangCallBack += new BaseGraphicWindow.ModeChangCallBack(OnGraphicWindowModeChanged);
            this.MouseEnter += new EventHandler(FrontOperationForm_Enter);
            this.Load += new EventHandler(FrontOperationForm_Load);
        }
        
             
        /// <summary>
        /// The timer is stopped and released before base disposal so it cannot tick on a disposed
        /// form.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if(renderTimer != null) 
            {
                renderTimer.Stop();
                renderTimer.Enabled = false;
                renderTimer.Dispose();
                renderTimer = null;
            }

            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }



        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.Silver;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.Name = "FrontOperationForm";
            this.ShowInTaskbar = false;
            this.Text = "FrontOperationForm";
            this.TopMost = true;

        }
        #endregion

        /// <summary>
        /// Walks the whole control tree recursively. Clicking forms, group boxes, labels, picture
        /// boxes or panels, which do not take focus themselves, then focuses this form. Controls
        /// added after Load are not wired.
        /// </summary>
        private void SetControlMouseDownEvents(Control control)
        {
         
            
            if(control is Form || 
                control is GroupBox ||
                control is Label ||
                control is PictureBox||
                control is Panel)
            {
                control.MouseDown += new MouseEventHandler(OnControlMouseDown);
            }

            foreach(Control control1 in control.Controls)
            {
                SetControlMouseDownEvents(control1);
            }
        }



        private void OnControlMouseDown(object sender, MouseEventArgs e)
        {
            this.Focus();
        }

        protected virtual void FrontOperationForm_Enter(object sender, EventArgs e)
        {
        }

        protected virtual void mainForm_Resize(object sender, EventArgs e)
        {
            if(!eliminated)
            {
                // Any other main-form state, including Maximized, puts this form back to Normal;
                // only Minimized is followed, and only when the flag allows it.
                if (graphicWindow.mainForm.WindowState == FormWindowState.Minimized)
                {
                    if(followMainFormWindowState)
                    {
                        this.WindowState = FormWindowState.Minimized;
                    }
                }
                else
                {
                    this.WindowState = FormWindowState.Normal; 
                }
            }
        }


        protected virtual void RenderBackGround(object sender, EventArgs e)
        {
            if(canRenerAllTime)
            {
                this.RefreshScene();
            }

        }

        public void UpdateScene()
        {
            UpdateScene(false);
        }

        /// <summary>
        /// Does nothing before the window handle exists. A child calls its parent's parameterless
        /// overload, so the root renders with allWindows false whatever a child was given.
        /// </summary>
        public void UpdateScene(bool allWindows)
        {
            if(!this.Created)
            {
                return;
            }

            // Taken while canRenerAllTime is false, its initial value.
            if(!canRenerAllTime)
            {
                if(parentForm == null)
                {
                    try
                    {
                        // Render exceptions are swallowed so a failed frame does not escape into
                        // callers such as the Closing handler.
                        graphicWindow.FullRender(true, allWindows);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    parentForm.UpdateScene();
                }
            }
        }

        /// <summary>
        /// Same climb to the root as UpdateScene, but it calls Refresh3DEvironment and does not
        /// catch exceptions.
        /// </summary>
        public void RefreshScene()
        {
            if(!this.Created)
            {
                return;
            }

            if(parentForm == null)
            {
                graphicWindow.Refresh3DEvironment();
            }
            else
            {
                parentForm.RefreshScene();
            }
        }


        public void OnGraphicWindowModeChanged()
        {
            this.Close();
        }

        private void FrontOperationForm_Moved(object sender, EventArgs e)
        {
            if(!canRenerAllTime)
            {
                RefreshScene();
            }
        }
        
        private void FrontOperationForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(renderTimer != null)
            {
                renderTimer.Stop();
            }
            
			// Runs while this form is still in frontOperationForms, because removal happens only
			// in the Closed and Disposed handlers.
			UpdateScene();
        }


        private void FrontOperationForm_Disposed(object sender, EventArgs e)
        {
            graphicWindow.frontOperationForms.Remove(this);
            eliminated = true;
        }

        /// <summary>
        /// Layout fires on every size or layout change, so the timer start, the parent's loss of
        /// TopMost and the activation notice repeat each time.
        /// </summary>
        private void FrontOperationForm_Layout(object sender, LayoutEventArgs e)
        {
            if(renderTimer != null)
            {
                renderTimer.Start();
            }

            if(parentForm != null)
            {
                parentForm.TopMost = false;
                parentForm.Refresh();
            }

            graphicWindow.OnFrontOperationActivated();
        }
        

        private void FrontOperationForm_VisibleChanged(object sender, EventArgs e)
        {
            graphicWindow.OnFrontOperationVisibleChanged();
        }

        protected virtual void FrontOperationForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Escape)
            {
                // This closes the form only when it was shown with ShowDialog. KeyPreview lets
                // Escape reach here even when a child control has focus.
                DialogResult = DialogResult.Cancel;
            }
        }

        private void mainForm_Closed(object sender, EventArgs e)
        {
            this.Close();
        }

        private void FrontOperationForm_Load(object sender, EventArgs e)
        {
            if(graphicWindow != null && graphicWindow.mainForm != null)
            {
                // Clears the main form's key state so keys held when this form appeared are not
                // left marked as pressed.
                graphicWindow.mainForm.ClearKeysStatus();
            }
            
            SetControlMouseDownEvents(this);
        }
        
        private void FrontOperationForm_Closed(object sender, EventArgs e)
        {
            // Removal matches on target and method, so a new delegate instance detaches the one
            // added in the constructor.
            graphicWindow.modeChangCallBack -= new BaseGraphicWindow.ModeChangCallBack(OnGraphicWindowModeChanged);
            graphicWindow.frontOperationForms.Remove(this);
            eliminated = true;
            graphicWindow.OnFrontOperationClosed();
            
            // Captures the final location and size into the shared static record.
            formPositionRecord = new FormPositionRecord();
            formPositionRecord.location = this.Location;
            formPositionRecord.size = this.Size;
        }

        private class FormPositionRecord
        {
            public Point location;
            public Size size;

            public FormPositionRecord()
            { }
        }
    }
}
