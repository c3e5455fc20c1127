/*
 * Drives a Direct3D device for a Windows Forms application: it enumerates adapters, picks a
 * windowed or fullscreen device combination, creates the device with a fallback to the reference
 * device, and renders frames into one or more present targets. CreateGraphicsInvironment must run
 * once after construction and before FullRender, because it fills graphicsSettings, builds
 * presentParams and sets the ready and active flags that FullRenderDetail checks. FullRender times
 * the frame, draws each chosen present target with the selected one last, then DoPostFullRender
 * may swap between hardware and reference devices when a mesh exceeds the 16-bit vertex limit.
 * Lighting and floor choices go to and come from the registry, and the nested LightManager lets
 * the user drag light-direction arrows on a sphere around the look-at point.
 */
using System;
using System.ComponentModel ;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Text;
using Microsoft.DirectX.Direct3D;
using  Microsoft.DirectX ;
using Microsoft.Win32 ;
using System.Collections ;
using System.Threading ;

/**
 * This is the fundamental class that governs all other graphics classes in this
 assembly. To use this assembly you should create an instance of BaseGraphicWindow for
the form that represents the main application window.
**/
namespace LanlaNor
{
	/// <summary>
	/// Holds the device-creation and render-loop state; members used here but not declared here,
	/// such as device, lights, presentTargets, appTime, vEyePt and vEyeLookAtPt, are inherited.
	/// </summary>
	public class BaseGraphicWindow : AbstractGraphicWindow
	{
        # region Instance fields
		//Application aspect fields. All these fields should be set by an actual application class that uses this class.
		public string prodName ;
		public string prodVersion;
		public string formatVersion;
		protected string registryPath;
	    /// <summary>
	    /// Filled by RetrieveCustomSettings from the registry and applied once at the end of
	    /// CreateGraphicsInvironment, after the lights exist, if it differs from the current
	    /// head-light state.
	    /// </summary>
	    private bool headLightOnFromCustomSetting = false;

		/// <summary>
		/// Snapshot of every light's Enabled flag taken when the head light is switched on; it is
		/// null while no snapshot is held and is cleared again once the flags are restored on
		/// switch-off.
		/// </summary>
		private bool[] lightEnablesSave ;

        private bool headLightOn = false ;

        /// <summary>
        /// Direction of light 0 from before the head light took it over; FullRender overwrites
        /// lights[0].Direction with each target's look direction, so this copy is what gets
        /// restored on switch-off and what SaveCustomSettings stores while the head light is on.
        /// </summary>
        public Vector3 firstLightDirSave ;

        protected bool isForDesigning;

        /// <summary>
        /// Forms whose TopMost flag ShowDialog lowers and raises around a modal dialog; each
        /// element is cast to FrontOperationForm there, so other types cause an
        /// InvalidCastException.
        /// </summary>
        public ArrayList frontOperationForms = new ArrayList();

        public bool HeadLightOn
        {
            get
            {
                return headLightOn; ;
            }
            set
            {
                // Setting the same value again does nothing, so a repeated "on" cannot overwrite
                // the saved direction and enable flags with head-light values.
                if (value != headLightOn)
                {
                    if (value)
                    {
                        if ((lights != null)
                              && (lights.Length > 0))
                        {
                            // Saved before FullRender starts steering light 0 along the camera's
                            // look direction.
                            firstLightDirSave = lights[0].Direction ;
                        }
                    }
                  
                    else  // Toggling off
                    {
                        // In this branch headLightOn still holds the old value (true), so light 0
                        // gets back the direction saved when the head light was switched on.
                        if ( (headLightOn )
                            && (lights != null )
                            && (lights.Length > 0 ))
                         lights[0].Direction = firstLightDirSave ;
                    }
                    // Updated before Apply and before the HeadLightOn getter below is read, so the
                    // enable bookkeeping follows the new state.
                    headLightOn = value ;

                   // Any exception from applying light 0 is ignored so the enable bookkeeping
                   // below still runs.
                   try
                   {
                    if ((lights != null)
                      && (lights.Length > 0))
                    {
                        lights[0].Apply(false);
                    }
                   }
                   catch
                   {
                   }
                    
                    if (HeadLightOn)
                    {
                        // A snapshot is only taken if none is held; unlike the checks above, this
                        // path reads lights.Length directly, so lights must exist when the head
                        // light is switched on.
                        if (lightEnablesSave == null)
                        {
                            lightEnablesSave = new bool[lights.Length];

                            for (int i = 0; i < lights.Length; i++)
                            {
                                lightEnablesSave[i] = lights[i].Enabled ;
                                if (lights[i].Enabled)
                                {
                                    // Light 0 is left as it is here (FullRender forces it on per
                                    // target) while every other enabled light is switched off; for
                                    // example enables {true, true, false} are saved as such and
                                    // light 1 is turned off.
                                    if (i != 0)
                                    {
                                        lights[i].Enabled = false;
                                        lights[i].Apply(false);
                                    }
                                }
                            }

                        }
                    }
                    else if (lightEnablesSave != null)  // Toggling off
                    {
                        // Only lights whose state differs from the snapshot are changed and
                        // re-applied, which also returns light 0 to its saved enable state after
                        // FullRender forced it on.
                        for (int i = 0; i < lights.Length; i++)
                        {
                            if (lights[i].Enabled != lightEnablesSave[i])
                            {
                                lights[i].Enabled = lightEnablesSave[i];
                                lights[i].Apply(false);
                            }
                        }

                        // Dropping the snapshot lets the next switch-on take a fresh one.
                        lightEnablesSave = null;

                    }

                }


            }
        }



        public bool isFixedEyePoint = true;
		/// <summary>
		/// Colour used by ClearZBuffer and exposed through BackColor; SaveCustomSettings stores it
		/// as an ARGB integer string.
		/// </summary>
		public Color sceneWindowBackColor = Color.FromArgb(165, 162, 165);

        /// <summary>
        /// Base value is 0; derived windows override it to supply a snap angle.
        /// </summary>
        public virtual  float angleSnapValue
        {
            get
            {
                return 0f ;
            }
        }

        /// <summary>
        /// Forwards straight to floor, so floor must be assigned before this is used;
        /// RetrieveCustomSettings checks floor for null but this property does not.
        /// </summary>
        public virtual bool ShowFloor
        {
            get
            {
                return floor.Visible;
            }
            set
            {
                floor.Visible = value;
            }
        }


        public bool isAbsEyeUp = true; //this tells eye's up whether to face z- or be constant  



		//D3D settings and areas
		protected D3DEnumeration enumerationSettings = new D3DEnumeration();
		/// <summary>
		/// FindBestWindowedMode and FindBestFullscreenMode fill its windowed and fullscreen fields
		/// and set IsWindowed; InitializeEnvironment, BuildPresentParamsFromSettings and
		/// UpdateStats read the combined AdapterInfo, DeviceCombo, DisplayMode and related values.
		/// </summary>
		public D3DSettings graphicsSettings = new D3DSettings();
		
		//Status flags
		private bool	isMaximized = false;	
		/// <summary>
		/// Cleared when the device is reported lost and during ToggleFullscreen, and set back to
		/// true when ToggleFullscreen finishes.
		/// </summary>
		private bool	isHandlingSizeChanges = true;
		/// <summary>
		/// Set by OnClosing; from then on EnvironmentResized cancels every resize.
		/// </summary>
		private bool	isClosing = false;
		protected bool	active;
		protected bool	ready;
		/// <summary>
		/// True from the start of ToggleFullscreen until the new border style is applied;
		/// EnvironmentResized cancels resizes in the meantime so the border change is not treated
		/// as a user resize.
		/// </summary>
		private bool	isChangingFormStyle = false;
		/// <summary>
		/// Starts true and is set false when TestCooperativeLevel reports a lost device; while
		/// false EnvironmentResized cancels resizes.
		/// </summary>
		private bool	isWindowActive = true;
		protected bool	hasFocus;
		/// <summary>
		/// Set after a hardware device failed and a reference device was created instead; it stops
		/// DoPostFullRender from trying to switch back to hardware.
		/// </summary>
		private bool	onlyReferenceDeviceAvailable = false;
		/// <summary>
		/// While true, FullRender skips a pass whose elapsed time is zero; while false,
		/// EnvironmentResized sets singleStep.
		/// </summary>
		protected bool	frameMoving = true;
		protected bool	singleStep;
		/// <summary>
		/// Start of the current fps window and the number of frames counted in it, both maintained
		/// by UpdateStats.
		/// </summary>
		private float	lastTime = 0f;
		private int	    frames = 0;
        private System.Windows.Forms.Timer timer;

		//Render state and flags
		protected RenderStates	  renderState;
		protected SamplerStates   sampleState;
		protected TextureStates   textureStates;
		private Caps			  graphicsCaps;
        private bool maxVertexBlendMatrixIndexTooSmall = false;
		private CreateFlags		  behavior;
		private int				  appPausedCount = 0;
        private bool isMainWindowShowing = true ;
		/// <summary>
		/// Copied inverted into presentParams.ForceNoMultiThreadedFlag before the device is
		/// created.
		/// </summary>
		protected bool isMultiThreaded = false;

		//Scene stats
		protected float			elapsedTime = 0.0f;
		protected float			framePerSecond = 0;
		protected string		deviceStats;
		protected string		frameStats = null;

		//Application main form
        public GraphicForm mainForm;
       
		/// <summary>
		/// Mirrors graphicsSettings.IsWindowed after InitializeEnvironment; ToggleFullscreen flips
		/// it first and BuildPresentParamsFromSettings branches on this field, not on the settings.
		/// </summary>
		public bool windowed = false;
		protected PresentParameters	presentParams = new PresentParameters();
		/// <summary>
		/// True while ChangeDeviceTypeTry recreates the device; in that state a failing
		/// InitializeEnvironment rethrows instead of exiting the application.
		/// </summary>
		public  bool				changingDeviceType;
		/// <summary>
		/// Set when Present throws DeviceLostException and cleared once TestCooperativeLevel
		/// succeeds or the device has been reset.
		/// </summary>
		private bool				deviceLost = false;
		
		private int minDepthBits = 16;
		private int minStencilBits = 0;
		protected bool showCursorWhenFullscreen = false;     // Whether to show cursor when fullscreen
		protected bool clipCursorWhenFullscreen = true;
		protected bool startFullscreen = false;		
		/// <summary>
		/// Size and position restored on the main form when ToggleFullscreen returns to windowed
		/// mode.
		/// </summary>
		private Size   storedSize;
		private Point  storedLocation;

        public bool errorFormSuppressed;
        /// <summary>
        /// True only for the duration of one FullRender call made with forced set.
        /// </summary>
        protected bool forcedRendering;
        /// <summary>
        /// Added to the timer's absolute time to produce appTime; with an offset of 2 and a timer
        /// reading of 12.5, appTime becomes 14.5.
        /// </summary>
        protected float appTimeOffSet;
        /// <summary>
        /// While true, Refresh3DEvironment returns without presenting anything.
        /// </summary>
        protected bool render3DEnvironmentDisabled;
        /// <summary>
        /// Timer value at the last pass that got through FullRender's minimum-interval check.
        /// </summary>
        private float lastPresentTime;
        /// <summary>
        /// FullRenderDetail only sleeps for the lost-device or inactive-form case while this is
        /// true.
        /// </summary>
        public bool canDoRendering = true;

        public string currentDirectory;


        // Declare the sample's modeChange event delegate.
        public delegate void ModeChangCallBack() ;
        // Define the sample's change event.
        private ModeChangCallBack m;
        /// <summary>
        /// Both accessors are Synchronized, so adding and removing handlers lock on this instance;
        /// OnModeChanged invokes the combined delegate.
        /// </summary>
        public event ModeChangCallBack modeChangCallBack
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m -= value;
            }
        }


        #endregion

        public LanlaNor.AnimationDesign.Floor floor ;
        /// <summary>
        /// Copy of fAspect taken each time RestoreDeviceObjects runs.
        /// </summary>
        protected float fAspectStatic;

        public bool candRenderShadow ;

	/// <summary>
	/// Hooks the main form's Closing and SizeChanged events, then wraps the render control in one
	/// PresentTarget that starts as default, selected and current; ourRenderTarget reads the
	/// selected target, so this must be in place before CreateGraphicsInvironment.
	/// </summary>
	public BaseGraphicWindow(GraphicForm mainForm, Control ourRenderTarget)
		{
			
			this.mainForm = mainForm;
			baseForm = mainForm;
			this.mainForm.Closing += new CancelEventHandler(OnClosing);
			this.mainForm.SizeChanged += new EventHandler(mainForm_SizeChanged);

            PresentTarget p = new PresentTarget(this, ourRenderTarget);

            presentTargets.Add(p);
            defaultPresentTarget = p;
            SelectedPresentTarget = p;
            CurrentPresentTarget = p;

			device			= null;
			active			= false;
			ready			= false;
			hasFocus		= false;
			behavior        = 0;
			frameMoving		= true;
			singleStep		= false;
            framePerSecond = 0;
            deviceStats = null;
            frameStats = null;

            minDepthBits = 16;
            minStencilBits  = 0;
            showCursorWhenFullscreen = false;
            startFullscreen = false;
            clipCursorWhenFullscreen = true ;
			if (startFullscreen)
				this.mainForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
		}





        /// <summary>
        /// Lowers TopMost on every other front form that allows it so the modal dialog is not
        /// hidden behind them, then after the dialog closes raises TopMost on every form in the
        /// list, including those that could not change it.
        /// </summary>
        public virtual System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.Form form)
        {
            foreach (FrontOperationForm f in frontOperationForms)
            {
                if ( (f != form)
                    && f.canChangeTopmostStatus)
                {
                    f.TopMost = false;
                }
            }
            System.Windows.Forms.DialogResult result = form.ShowDialog() ;
            foreach (FrontOperationForm f in frontOperationForms)
            {
                f.TopMost = true;
            }

            return result;
        }


        public virtual void ClearKeysStatus()
        {
        }


        protected virtual void OnLightManagerActivated()
        { }
       
        protected virtual void OnLightManagerDeactivated()
        { }

		/**
		 * This method called by actual application class using BaseGraphicWindow,
		 * to create the graphics area.
		 **/
		public bool  CreateGraphicsInvironment()
		{
			// The callback is hooked before Enumerate so an override of ConfirmDevice can reject
			// device combinations during enumeration.
			enumerationSettings.ConfirmDeviceCallback = new D3DEnumeration.ConfirmDeviceCallbackType(ConfirmDevice);
			enumerationSettings.Enumerate();
            // A render control without a cursor is given the default one.
            if (ourRenderTarget.Cursor  == null)
            {
                ourRenderTarget.Cursor = Cursors.Default;
            }		
			try
			{
				// Order matters: one-time scene setup runs before any device exists,
				// FindBestWindowedMode then fills the windowed settings from the render target's
				// current size, and InitializeEnvironment creates the device from them, so startup
				// is always windowed.
				OneTimeSceneInitialization();
				FindBestWindowedMode(false, false);
				InitializeEnvironment();
			}
			catch (SampleException e)
			{
				// Any failure is reported and false returned with ready still false, so
				// FullRenderDetail will not render.
				HandleSampleException(e, ApplicationMessage.ApplicationMustExit);
				return false ;
			}
            catch 
            {
                HandleSampleException(new SampleException(), ApplicationMessage.ApplicationMustExit);
                return false;
            }
			// Set only after the device was created; FullRenderDetail needs both ready and active.
			ready = true;

            // The registry's head-light choice is applied here because the HeadLightOn setter
            // needs the lights created during InitializeEnvironment.
            if (headLightOn != headLightOnFromCustomSetting)
            {
                HeadLightOn = headLightOnFromCustomSetting;
            }

			return true ;
		}

        /// <summary>
        /// Acts only when the requested type differs from the current one: true switches away from
        /// a hardware device, false switches back from a non-hardware device. On failure it clears
        /// changingDeviceType; a failed switch to the reference device is rethrown so
        /// DoPostFullRender can fall back, while a failed switch back to hardware shows a message
        /// and exits.
        /// </summary>
        private void ChangeDeviceType(bool softwareReferenceType)
        {
            if ((softwareReferenceType && graphicsSettings.DeviceInfo.DevType == DeviceType.Hardware) ||
                ((!softwareReferenceType) && (graphicsSettings.DeviceInfo.DevType != DeviceType.Hardware)))
            {
                try
                {
                    ChangeDeviceTypeTry(softwareReferenceType);
                }
                catch (System.Exception e)
                {
                    if (Debuging)
                    {
                        MessageBox.Show(e.ToString()) ;
                    }
                    changingDeviceType = false;

                    if (softwareReferenceType)
                    {
                        throw new System.Exception();
                    }

                    else
                    {
                        MessageBox.Show("Can not create the device, now shut down the programe.");

                        Application.Exit();
                    }
                }
            }
        }

        /// <summary>
        /// Every present target's device is disposed before the new one is built, because
        /// InitializeEnvironment creates a fresh device for the default target and extra windows.
        /// </summary>
        protected void ChangeDeviceTypeTry(bool softwareReferenceType)
        {

            foreach (PresentTarget p in presentTargets)
            {
                if (p.device != null)
                {
                    p.device.Dispose();
                    p.device = null;
                }
            }

            // Makes InitializeEnvironment rethrow on failure instead of exiting, so
            // ChangeDeviceType can handle the error.
            changingDeviceType = true;

            // With softwareReferenceType true only reference devices qualify; with false any type
            // does and hardware is preferred.
            FindBestWindowedMode(false, softwareReferenceType);
            InitializeEnvironment();
            changingDeviceType = false;
                  
         }


		/// <summary>
		/// Both searches run, and each sets graphicsSettings.IsWindowed, with the windowed search
		/// last; so the settings end up windowed unless startFullscreen is set and a fullscreen
		/// combo was found.
		/// </summary>
		private void ChooseInitialSettings()
		{
			// Look for an adapter that supports the given refresh rate, resolution, and
			// back buffer format.  Start with non-reference device, unless application requires
			// it, and make sure the desktop bit depth is at least as large as the screen depth.
			// Otherwise, look for a full screen adapter.

			bool foundFullscreen = FindBestFullscreenMode(false, false);
			bool foundWindowed   = FindBestWindowedMode(false, false);

			if (startFullscreen)
			{
				if (foundFullscreen)
					graphicsSettings.IsWindowed = false;
			}

			// If we didn't find any adapter that supports GDI (e.g. Intel 810), switch to Reference
			if (!foundFullscreen && !foundWindowed)
				throw new NoCompatibleDevicesException();
		}


        /// <summary>
        /// Walks adapters, then devices, then device combos, keeping the best windowed combo whose
        /// adapter format equals the primary adapter's desktop format, and stops at the first
        /// hardware combo whose back-buffer format equals the adapter format.
        /// </summary>
        private bool FindBestWindowedMode(bool doesRequireHardware, bool doesRequireReference)
        {
            // Get display mode of primary adapter (which is assumed to be where the window 
            // will appear)
            DisplayMode primaryDesktopDisplayModeIn = Manager.Adapters[0].CurrentDisplayMode;

            GraphicsAdapterInfo bestAdapterInfo = null;
            GraphicsDeviceInfo bestDeviceInfo = null;
            DeviceCombo bestDeviceCombo = null;
            bool bestFound = false;

            foreach (GraphicsAdapterInfo adapterInfo in enumerationSettings.AdapterInfoList)
            {
                foreach (GraphicsDeviceInfo deviceInfo in adapterInfo.DeviceInfoList)
                {
                    // The two flags filter by device type; both false accepts every type.
                    if (doesRequireHardware && deviceInfo.DevType != DeviceType.Hardware)
                        continue;
                    if (doesRequireReference && deviceInfo.DevType != DeviceType.Reference)
                        continue;

                    foreach (DeviceCombo deviceCombo in deviceInfo.DeviceComboList)
                    {
                        bool adapterMatchesBackBuffer = (deviceCombo.BackBufferFormat == deviceCombo.AdapterFormat);

                        // Only windowed combos on the desktop's current format can be used for a
                        // window on the primary display.
                        if (!deviceCombo.IsWindowed)
                            continue;

                        if (deviceCombo.AdapterFormat != primaryDesktopDisplayModeIn.Format)
                            continue;

                        // If we haven't found a compatible DeviceCombo yet, or if this set
                        // is better (because it's a HAL/HW, and/or because formats match better),
                        // save it
                        if (bestDeviceCombo == null || 
                            bestDeviceCombo.DevType != DeviceType.Hardware && deviceInfo.DevType == DeviceType.Hardware
                            || (deviceCombo.DevType == DeviceType.Hardware  && adapterMatchesBackBuffer)
                            || (bestDeviceInfo.Caps.MaxVertexIndex <= 65535 && deviceInfo.Caps.MaxVertexIndex > 65535))
                        {
                            // Replaced when nothing is kept yet, when the kept combo is not
                            // hardware and this device is, when this combo is hardware with
                            // matching formats, or when the kept device's MaxVertexIndex is at
                            // most 65535 and this one's is higher. For example a reference combo
                            // taken first is replaced by a later hardware combo with back buffer
                            // and adapter on the same format, and the search stops there.
                            bestAdapterInfo = adapterInfo;
                            bestDeviceInfo = deviceInfo;
                            bestDeviceCombo = deviceCombo;
                            if (deviceInfo.DevType == DeviceType.Hardware  && adapterMatchesBackBuffer)
                            {
                                bestFound = true;
                                break;
                            }
                        }
                    }
                    if (bestFound)
                        break;
                }
                if (bestFound)
                    break;
            }

            // With no usable combo a message is shown, Application.Exit is requested and false is
            // returned; Application.Exit does not end this call, so callers continue with the
            // settings unchanged.
            if (bestDeviceCombo == null)
            {
                System.Windows.Forms.MessageBox.Show("Can not create the device") ;
                Application.Exit();
                return false;
            }

            graphicsSettings.WindowedAdapterInfo = bestAdapterInfo;
            graphicsSettings.WindowedDeviceInfo = bestDeviceInfo;
            graphicsSettings.WindowedDeviceCombo = bestDeviceCombo;
            graphicsSettings.IsWindowed = true;
            graphicsSettings.WindowedDisplayMode = primaryDesktopDisplayModeIn;
            // The back-buffer size comes from the selected render target's current client area,
            // for example 640 by 480 for a panel of that client size.
            graphicsSettings.WindowedWidth = ourRenderTarget.ClientRectangle.Right - ourRenderTarget.ClientRectangle.Left;
            graphicsSettings.WindowedHeight = ourRenderTarget.ClientRectangle.Bottom - ourRenderTarget.ClientRectangle.Top;

            // The first entry of each combo list is taken, so these lists must not be empty; the
            // depth format is only set when the application asked for a depth buffer.
            if (enumerationSettings.AppUsesDepthBuffer)
                graphicsSettings.WindowedDepthStencilBufferFormat = (DepthFormat)bestDeviceCombo.DepthStencilFormatList[0];

            graphicsSettings.WindowedMultisampleType = (MultiSampleType)bestDeviceCombo.MultiSampleTypeList[0];
            graphicsSettings.WindowedMultisampleQuality = 0;
            graphicsSettings.WindowedVertexProcessingType = (VertexProcessingType)bestDeviceCombo.VertexProcessingTypeList[0];
            // This interval is stored for windowed mode, but BuildPresentParamsFromSettings uses
            // PresentInterval.Immediate when windowed.
            graphicsSettings.WindowedPresentInterval = (PresentInterval)bestDeviceCombo.PresentIntervalList[0];

            return true;
        }

        /// <summary>
        /// Walks every adapter's fullscreen combos, preferring hardware, then among hardware a
        /// combo whose adapter format matches that adapter's desktop format, and stops at a
        /// hardware combo matching both the desktop and the back buffer; it then picks a display
        /// mode close to that adapter's desktop mode.
        /// </summary>
        private bool FindBestFullscreenMode(bool doesRequireHardware, bool doesRequireReference)
        {
            // For fullscreen, default to first HAL DeviceCombo that supports the current desktop 
            // display mode, or any display mode if HAL is not compatible with the desktop mode, or 
            // non-HAL if no HAL is available
            DisplayMode primaryDesktopDisplayModeIn = new DisplayMode();
            DisplayMode primaryBestDisplayModeIn = new DisplayMode();
            DisplayMode bestDisplayMode = new DisplayMode();

            primaryBestDisplayModeIn.Width = 0;
            primaryBestDisplayModeIn.Height = 0;
            primaryBestDisplayModeIn.Format = 0;
            primaryBestDisplayModeIn.RefreshRate = 0;

            GraphicsAdapterInfo bestAdapterInfo = null;
            GraphicsDeviceInfo bestDeviceInfo = null;
            DeviceCombo bestDeviceCombo = null;
            bool bestFound = false;

            foreach (GraphicsAdapterInfo adapterInfo in enumerationSettings.AdapterInfoList)
            {
                // The desktop mode is read per adapter because each adapter can run a different
                // format and resolution.
                primaryDesktopDisplayModeIn = Manager.Adapters[adapterInfo.AdapterOrdinal].CurrentDisplayMode;
                foreach (GraphicsDeviceInfo deviceInfo in adapterInfo.DeviceInfoList)
                {
                    if (doesRequireHardware && deviceInfo.DevType != DeviceType.Hardware)
                        continue;
                    if (doesRequireReference && deviceInfo.DevType != DeviceType.Reference)
                        continue;

                    foreach (DeviceCombo deviceCombo in deviceInfo.DeviceComboList)
                    {
                        bool adapterMatchesBackBuffer = deviceCombo.BackBufferFormat == deviceCombo.AdapterFormat;
                        bool adapterMatchesDesktop = deviceCombo.AdapterFormat == primaryDesktopDisplayModeIn.Format;

                        if (deviceCombo.IsWindowed) continue;

                        // If we haven't found a compatible set yet, or if this set
                        // is better (because it's a HAL, and/or because formats match better),
                        // save it
                        if (bestDeviceCombo == null || bestDeviceCombo.DevType != DeviceType.Hardware && deviceInfo.DevType == DeviceType.Hardware ||
                            (bestDeviceCombo.DevType == DeviceType.Hardware && bestDeviceCombo.AdapterFormat != primaryDesktopDisplayModeIn.Format && adapterMatchesDesktop) ||                            (bestDeviceCombo.DevType == DeviceType.Hardware && adapterMatchesDesktop && adapterMatchesBackBuffer))
                        {
                            // Replaced when nothing is kept yet, when the kept combo is not
                            // hardware and this device is, when the kept hardware combo misses the
                            // desktop format and this one matches it, or when the kept combo is
                            // hardware and this one matches both desktop and back-buffer formats.
                            bestAdapterInfo = adapterInfo;
                            bestDeviceInfo = deviceInfo;
                            bestDeviceCombo = deviceCombo;
                            // The desktop mode of the adapter that owns the chosen combo is kept
                            // so the resolution search below can aim for it.
                            primaryBestDisplayModeIn = primaryDesktopDisplayModeIn;
                            if (deviceInfo.DevType == DeviceType.Hardware && adapterMatchesDesktop && adapterMatchesBackBuffer)
                            {
                                bestFound = true;
                                break;
                            }
                        }
                    }
                    if (bestFound)
                        break;
                }
                if (bestFound)
                    break;
            }

            // Unlike the windowed search, no message is shown here; the caller only sees false.
            if (bestDeviceCombo == null)
                return false;

            bestDisplayMode.Width = 0;
            bestDisplayMode.Height = 0;
            bestDisplayMode.Format = 0;
            bestDisplayMode.RefreshRate = 0;

            // Among modes in the combo's adapter format: an exact width, height and refresh match
            // is taken and ends the search; a same-size mode with a higher refresh rate is kept;
            // otherwise a mode is taken when the kept mode already has the desktop width or
            // nothing is kept yet. For desktop 1024x768 at 60 Hz and modes 800x600@60,
            // 1024x768@75, 1024x768@60, the picks are 800x600, then 1024x768@75, then the exact
            // 1024x768@60.
            foreach (DisplayMode displayMode in bestAdapterInfo.DisplayModeList)
            {
                // Skip display modes that don't match the combo's adapter format
                if (displayMode.Format != bestDeviceCombo.AdapterFormat)
                    continue;

                
                if (displayMode.Width == primaryBestDisplayModeIn.Width &&
                    displayMode.Height == primaryBestDisplayModeIn.Height &&
                    displayMode.RefreshRate == primaryBestDisplayModeIn.RefreshRate )
                {
                    // found a perfect match, so stop
                    bestDisplayMode = displayMode;
                    break;
                }
                else if (displayMode.Width == primaryBestDisplayModeIn.Width &&
                         displayMode.Height == primaryBestDisplayModeIn.Height &&
                         displayMode.RefreshRate > bestDisplayMode.RefreshRate)
                {
                    // refresh rate doesn't match, but width/height match, so keep this
                    // and keep looking
                    bestDisplayMode = displayMode;
                }                
                else if (bestDisplayMode.Width == primaryBestDisplayModeIn.Width)
                {
                    // width matches, so keep this and keep looking
                    bestDisplayMode = displayMode;
                }
                else if (bestDisplayMode.Width == 0)
                {
                    // we don't have anything better yet, so keep this and keep looking
                    bestDisplayMode = displayMode;
                }
            }

            graphicsSettings.FullscreenAdapterInfo = bestAdapterInfo;
            graphicsSettings.FullscreenDeviceInfo = bestDeviceInfo;
            graphicsSettings.FullscreenDeviceCombo = bestDeviceCombo;
            graphicsSettings.IsWindowed = false;
            graphicsSettings.FullscreenDisplayMode = bestDisplayMode;
            if (enumerationSettings.AppUsesDepthBuffer)
                graphicsSettings.FullscreenDepthStencilBufferFormat = (DepthFormat)bestDeviceCombo.DepthStencilFormatList[0];
            graphicsSettings.FullscreenMultisampleType = (MultiSampleType)bestDeviceCombo.MultiSampleTypeList[0];
            graphicsSettings.FullscreenMultisampleQuality = 0;
            graphicsSettings.FullscreenVertexProcessingType = (VertexProcessingType)bestDeviceCombo.VertexProcessingTypeList[0];
            // Fullscreen uses PresentInterval.Default rather than an entry from the combo's list.
            graphicsSettings.FullscreenPresentInterval = PresentInterval.Default;

            return true;
        }

        /// <summary>
        /// Initalizes the environment, toggling windowed state and creating the device.
        /// </summary>
        public void InitializeEnvironment()
        {
            // windowed must be copied from the settings before BuildPresentParamsFromSettings,
            // which branches on it.
            GraphicsAdapterInfo adapterInfo = graphicsSettings.AdapterInfo;
            GraphicsDeviceInfo deviceInfo = graphicsSettings.DeviceInfo;
            windowed = graphicsSettings.IsWindowed;

            BuildPresentParamsFromSettings();

            // A null reference device only triggers a message; creation still goes ahead.
            if (deviceInfo.Caps.PrimitiveMiscCaps.IsNullReference)
            {
                // Warn user about null ref device that can't render anything
                HandleSampleException(new NullReferenceDeviceException(), ApplicationMessage.None);
            }

            CreateFlags createFlags;
            // The vertex processing type maps to create flags: 0 and Software give software
            // processing, Mixed gives mixed, Hardware gives hardware, and PureHardware adds
            // PureDevice; any other value throws and ends in the fallback handler below.
            if ((int)graphicsSettings.VertexProcessingType == 0)   // 0, when at graphic card installation
            {
                createFlags = CreateFlags.SoftwareVertexProcessing;
            }
            else if (graphicsSettings.VertexProcessingType == VertexProcessingType.Mixed)
            {
                createFlags = CreateFlags.MixedVertexProcessing;
            }
            else if (graphicsSettings.VertexProcessingType == VertexProcessingType.Hardware)
            {
                createFlags = CreateFlags.HardwareVertexProcessing;
            }
            else if (graphicsSettings.VertexProcessingType == VertexProcessingType.PureHardware)
            {
                createFlags = CreateFlags.HardwareVertexProcessing | CreateFlags.PureDevice;
            }
            else
            {
                throw new ApplicationException();
            }

            // Multithreaded protection is requested only when isMultiThreaded is set.
            presentParams.ForceNoMultiThreadedFlag = !isMultiThreaded;

            try
            {
                // A windowed device is bound to the default target's control, a fullscreen device
                // to the main form.
                Device device = new Device(
                    graphicsSettings.AdapterOrdinal,
                    graphicsSettings.DevType,
                    windowed ? defaultPresentTarget.renderTarget : mainForm,
                    createFlags,
                    presentParams);

                if (device == null)
                {
                    throw new Exception();
                }


                // A device lacking the required caps is disposed and the failure goes to the outer
                // handler, which can retry with a reference device.
                if (!CheckDeviceCaps(device))
                {
                    device.Dispose();
                    throw  new Exception();
                }


                // Cached state accessors of this device for derived classes.
                renderState = device.RenderState;
                sampleState = device.SamplerState;
                textureStates = device.TextureState;

                // If the ourRenderTarget is different from the mainform, like a panel rather 
                // than the entire form, we need to bring the ourRenderTarget to the front. 
                // Otherwise it will show no rendering in effect.
                if (windowed)
                {
                    Size tempSize = mainForm.ClientSize;
                    mainForm.Size = mainForm.ClientSize;
                    mainForm.SendToBack();
                    mainForm.BringToFront();
                    mainForm.ClientSize = tempSize;
                }


                // Store device Caps
                graphicsCaps = device.DeviceCaps;
                behavior = createFlags;

                // Store render target surface desc
                StringBuilder sb = new StringBuilder();
                // deviceStats reads for example "HAL (pure hw vp): " followed by the adapter's
                // description; the description is only added for hardware devices.
                if (deviceInfo.DevType == DeviceType.Reference)
                    sb.Append("REF");
                else if (deviceInfo.DevType == DeviceType.Hardware)
                    sb.Append("HAL");
                else if (deviceInfo.DevType == DeviceType.Software)
                    sb.Append("SW");

                BehaviorFlags bf = new BehaviorFlags(createFlags);
                if (bf.HardwareVertexProcessing && bf.PureDevice)
                {
                    if (deviceInfo.DevType == DeviceType.Hardware)
                        sb.Append(" (pure hw vp)");
                    else
                        sb.Append(" (simulated pure hw vp)");
                }
                else if (bf.HardwareVertexProcessing)
                {
                    if (deviceInfo.DevType == DeviceType.Hardware)
                        sb.Append(" (hw vp)");
                    else
                        sb.Append(" (simulated hw vp)");
                }
                else if (bf.MixedVertexProcessing)
                {
                    if (deviceInfo.DevType == DeviceType.Hardware)
                        sb.Append(" (mixed vp)");
                    else
                        sb.Append(" (simulated mixed vp)");
                }
                else if (bf.SoftwareVertexProcessing)
                {
                    sb.Append(" (sw vp)");
                }

                if (deviceInfo.DevType == DeviceType.Hardware)
                {
                    sb.Append(": ");
                    sb.Append(adapterInfo.AdapterDetails.Description);
                }

                deviceStats = sb.ToString();

                // Set up the fullscreen cursor
                if (showCursorWhenFullscreen && !windowed)
                {
                    Cursor cursor = mainForm.Cursor;
                    device.SetCursor(cursor, true);
                    device.ShowCursor(true);
                }

                // Confine cursor to fullscreen window
                if (clipCursorWhenFullscreen && !windowed)
                {
                    Rectangle windowRct = mainForm.ClientRectangle;
                }
                try
                {
                    // NumLights becomes the smaller of 8 and the card's MaxActiveLights; if the
                    // card reports none, or reading or setting throws, 8 and then 3 are tried in
                    // turn.
                    if (device.DeviceCaps.MaxActiveLights > 0)
                    {
                        NumLights = Math.Min(8, device.DeviceCaps.MaxActiveLights);
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                catch
                {
                    try
                    {
                        NumLights = 8;
                    }
                    catch
                    {
                        try
                        {
                            NumLights = 3;
                        }
                        catch
                        {
                            throw new Exception();
                        }
                    }
                }
                // Fewer than three lights are rejected; for example MaxActiveLights 2 gives
                // NumLights 2 and this throws into the handlers below. SaveCustomSettings also
                // indexes lights 0 to 2.
                if (NumLights < 3)
                {
                    throw new Exception();
                }
                try
                {
                    bool refreshLight = false;
                    // On re-creation the old default device is disposed and the existing lights
                    // are re-applied to the new one; on first creation the environment lighting is
                    // set up instead.
                    if (defaultPresentTarget.device != null)
                    {
                        defaultPresentTarget.device.Dispose();
                        refreshLight = true;
                    }
                    defaultPresentTarget.device = device;
                    defaultPresentTarget.OnDeviceCreated();

                    if (refreshLight)
                    {
                        ApplyLighting();
                    }
                    else
                    {
                        SetEnvironmentLighting(false);
                    }
                    // Extra render windows are created with the same adapter, device type, create
                    // flags and present parameters as the default target.
                    CreateExtraRenderWindows(graphicsSettings.AdapterOrdinal,
                        graphicsSettings.DevType, createFlags, presentParams);

                    InitializeDeviceObjects();

                    // Set only after the device, lighting, extra windows and device objects are
                    // all in place.
                    active = true;
                }
                catch (Exception e)
                {
                    if (Debuging)
                    {
                        MessageBox.Show(e.ToString());
                    }
                    // The partly built device's objects are released and the device disposed
                    // before the failure is passed on.
                    InvalidateDeviceObjects(device, null);

                    DeleteDeviceObjects(null, null);
                    device.Dispose();
                    // While the main form is disposing the failure is swallowed; otherwise a new
                    // exception goes to the outer handler.
                    if (!mainForm.Disposing)

                       throw new Exception();
                }				

            }
            catch (Exception e)
            {
                // A failed hardware device leads to one attempt with a windowed reference device;
                // outside a device-type change any other failure shows a message and exits, and
                // during a change the failure is rethrown to ChangeDeviceType.
                if (Debuging)
                {
                    MessageBox.Show(e.ToString());
                }
                // If creating a hardware device failed, try the software reference device.
                if (!referenceDevice && deviceInfo.DevType == DeviceType.Hardware)
                {
                    // Requiring a reference device here means the recursive InitializeEnvironment
                    // below builds a reference device.
                    if (FindBestWindowedMode(false, true))
                    {
                        windowed = true;
                        
                        Size tempSize = mainForm.ClientSize;
                        mainForm.Size = mainForm.ClientSize;
                        mainForm.SendToBack();
                        mainForm.BringToFront();
                        mainForm.ClientSize = tempSize;

                        String strMsg;
                        strMsg = "Failed to create a proper hardware device.\n\r";
                        strMsg += "A software device will be created instead.\n\r";
                        strMsg += "A software device implements the entire Direct3D feature set, but runs very slowly.";

                        MessageBox.Show(strMsg, "Creating Graphics Device", MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);

                        this.InitializeEnvironment();
                        // Set after the recursive call returns, so DoPostFullRender will not try
                        // to switch back to hardware.
                        onlyReferenceDeviceAvailable = true;

                    }
                }
                else if (!changingDeviceType)
                {
                    // Outside a device-type change a failure that cannot fall back ends the
                    // application.
                    MessageBox.Show("Can not create a device.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();

                }
                else
                {

                    throw new Exception();

                }
            }


        }



		


        public void BuildPresentParamsFromSettings()
        {
            // One back buffer with discard swapping; the depth-stencil buffer follows the
            // enumeration's depth-buffer setting.
            presentParams.Windowed = graphicsSettings.IsWindowed;
            presentParams.BackBufferCount = 1;
            presentParams.MultiSample = graphicsSettings.MultisampleType;
            presentParams.MultiSampleQuality = graphicsSettings.MultisampleQuality;
            presentParams.SwapEffect = SwapEffect.Discard;
            presentParams.EnableAutoDepthStencil = enumerationSettings.AppUsesDepthBuffer;
            presentParams.AutoDepthStencilFormat = graphicsSettings.DepthStencilBufferFormat;
            presentParams.PresentFlag = 0;

            // Windowed: the back buffer takes the selected render target's client size, refresh
            // rate 0 as windowed Direct3D requires, immediate presentation, and the default target
            // as device window.
            if (windowed)
            {
             
                presentParams.BackBufferWidth = ourRenderTarget.ClientRectangle.Right - ourRenderTarget.ClientRectangle.Left;
                presentParams.BackBufferHeight = ourRenderTarget.ClientRectangle.Bottom - ourRenderTarget.ClientRectangle.Top;

                presentParams.BackBufferFormat = graphicsSettings.DeviceCombo.BackBufferFormat;
                presentParams.FullScreenRefreshRateInHz = 0;
                presentParams.PresentationInterval = PresentInterval.Immediate;
                presentParams.DeviceWindow = defaultPresentTarget.renderTarget;
            }
            else
            {
                // Fullscreen: the back buffer takes the chosen display mode's size and refresh
                // rate and the main form becomes the device window.
                presentParams.BackBufferWidth = graphicsSettings.DisplayMode.Width;
                presentParams.BackBufferHeight = graphicsSettings.DisplayMode.Height;
                presentParams.BackBufferFormat = graphicsSettings.DeviceCombo.BackBufferFormat;
                presentParams.FullScreenRefreshRateInHz = graphicsSettings.DisplayMode.RefreshRate;
                presentParams.PresentationInterval = graphicsSettings.PresentInterval;
                presentParams.DeviceWindow = mainForm;
            }
        }



        protected override void EnvironmentResized(object sender, CancelEventArgs e)
        {
		
            // During closing or a form-style change the resize is cancelled and nothing else runs.
            if (isClosing || isChangingFormStyle)
            {
                e.Cancel = true;
                return ;
            }
            // The resize is also cancelled when the render target is a child control of a
            // minimized main form or the window has been marked inactive, but the cursor and
            // single-step handling below still run.
            if (ourRenderTarget != (Control)mainForm && mainForm.WindowState == FormWindowState.Minimized)
                e.Cancel = true;
            if (!isWindowActive)
                e.Cancel = true;
            // Setup the fullscreen cursor
            if (showCursorWhenFullscreen && !windowed)
            {
                Cursor cursor = mainForm.Cursor;
                device.SetCursor(cursor, true);
                device.ShowCursor(true);
            }

            // Pause while we're minimized or we're normally handling resizing
            if (!frameMoving)
            {
                // When frames are not moving, one single step is requested and the DXUtil timer is
                // started and stopped.
                singleStep = true;
                DXUtil.Timer(DirectXTimer.Start);
                DXUtil.Timer(DirectXTimer.Stop);
            }
        }

		

		public void HandleSampleException(SampleException e, ApplicationMessage Type)
		{

            // Only shows the exception's message; callers decide whether to return false or carry
            // on.
            MessageBox.Show("HandleException : " + e.Message);
		}


		/// <summary>
		/// A device is accepted only with alpha or alpha-palette textures, vertex shader 1.1 or
		/// later, source and destination blend One, at least four vertex blend matrices and
		/// directional lights. The skinning flags are set before the last check, so they change
		/// even if that check then rejects the device.
		/// </summary>
		private bool CheckDeviceCaps(Device device)
		{
			// If we are going to use alpha test for drawing then
			// either alpha palate or alpha needs to be supported
			if (!device.DeviceCaps.TextureCaps.SupportsAlphaPalette)
			{
				if (!device.DeviceCaps.TextureCaps.SupportsAlpha)
					return false;
			}
			// Vertex Shader version checking
			if (device.DeviceCaps.VertexShaderVersion.Major < 1)
			{
				return false;
			}

			// A major version of at least 1 passed above, so this rejects 1.0.
			if (device.DeviceCaps.VertexShaderVersion < new Version(1, 1))
			{
				return false;
			}

			// Need at least one bit of source & dest alpha for this sample
			if (!device.DeviceCaps.SourceBlendCaps.SupportsOne)
				return false;
			if (!device.DeviceCaps.DestinationBlendCaps.SupportsOne)
				return false;

            if (device.DeviceCaps.MaxVertexBlendMatrices < 4)
            {
                return false;
            }

            // With MaxVertexBlendMatrixIndex 7 the index count is 8, below 12, so the flag is set;
            // with 11 the count is 12 and it is not.
            maxVertexBlendMatrixIndexTooSmall =  (device.DeviceCaps.MaxVertexBlendMatrixIndex + 1) < 12 ;

            // Indexed skinning is switched on for Character only when at least 12 blend matrix
            // indices are available.
            Character.usingIndexedSkining
                = ! maxVertexBlendMatrixIndexTooSmall  ;

            if (! device.DeviceCaps.VertexProcessingCaps.SupportsDirectionalLights)
            {
                return false ;
            }
			return true;
		}




        public void OnViewParameterChanged(Vector3 eyeLookAtPt, Vector3 eyeUp)
        {
            // The eye moves with the look-at point at the same offset: with vLookAtPtToEye (0, 0,
            // 10) and look-at (1, 2, 3) the eye becomes (1, 2, -7).
            vEyePt = eyeLookAtPt - vLookAtPtToEye;
            vEyeLookAtPt = eyeLookAtPt;
            vEyeUp = eyeUp;
            kbv.anyPanMode = false;


                UpdateEnvironmentView();
           
        }


        protected override void OnViewParameterChanged(Vector3 vNewEyePoint, Vector3 vEyeLookAtPt, Vector3 vEyeUp)
        {
            // The offset is recomputed from the given eye so later look-at-only changes keep this
            // distance; the next line therefore gives back vNewEyePoint.
            this.vLookAtPtToEye = vEyeLookAtPt - vNewEyePoint;
            vEyePt = vEyeLookAtPt - vLookAtPtToEye;
            this.vEyeLookAtPt = vEyeLookAtPt;
            this.vEyeUp = vEyeUp;

            kbv.anyPanMode = false;

            UpdateEnvironmentView();      
        }


        /// <summary>
        /// From the look-at point to the eye, negated: the eye sits at vEyeLookAtPt - vLookAtPtToEye.
        /// </summary>
        protected Vector3 vLookAtPtToEye;
        /// <summary>
        /// Its pan-mode flag is cleared on every view change made through OnViewParameterChanged.
        /// </summary>
        private KeyboardViewState kbv = new KeyboardViewState();

        private class KeyboardViewState
        {
            public bool anyPanMode;
        }

        /// <summary>
        /// Builds the view from vEyePt, vEyeLookAtPt and vEyeUp and redraws.
        /// </summary>
        protected void UpdateEnvironmentView()
        {
            // The base class gets the new eye, look-at and up vectors before the view is rebuilt.
            base.OnViewParameterChanged(vEyePt, vEyeLookAtPt, vEyeUp);
            UpdateView();
        }

        public void SetEyeViewByEyeVector(Vector3 vLookAtPtToEye, 
            Vector3 vEyeLookAtPt, Vector3 vEyeUp)
        {
           // Here the vector runs from the look-at point to the eye, so it is added; with (0, 0,
           // 5) and look-at at the origin the eye is (0, 0, 5) and the stored vLookAtPtToEye
           // becomes (0, 0, -5).
           OnViewParameterChanged(vEyeLookAtPt + vLookAtPtToEye, vEyeLookAtPt, vEyeUp);
        }


        public  Color BackColor
        {
            get
            {
                return sceneWindowBackColor;
            }
            set
            {
                sceneWindowBackColor = value;
            }
        }


        public virtual void MarkTexture(float x, float z, bool isBigMark)
        {

        }


        public void ResetProjectionMatrixToStaticNearViewPlanePos()
       {
       }

        public void SetProjectionMatrixToNewNearViewPlanePos(float newNearViewPlanePos)
        {
        }


        /// <summary>
        /// Follows selectedPresentTarget, so sizes read through it change when another present
        /// target is selected, while the device window stays the default target's control.
        /// </summary>
        protected Control ourRenderTarget
        {
            get
            {
                return selectedPresentTarget.renderTarget;
            }
        }


        protected override bool IsWindowed
        {
            get
            {
                return graphicsSettings.IsWindowed;
            }
        }


        /// <summary>
        /// Caps of the device last created by InitializeEnvironment; DoPostFullRender checks its
        /// vertex and primitive limits.
        /// </summary>
        public override Microsoft.DirectX.Direct3D.Caps Caps
        {
            get
            {
                return graphicsCaps;
            }
        }

        public bool MaxVertexBlendMatrixIndexTooSmall
        {
            get
            {
                return maxVertexBlendMatrixIndexTooSmall ;
            }
        }

        /// <summary>
        /// A new wrapper over the create flags used for the current device on each read.
        /// </summary>
        protected BehaviorFlags BehaviorFlags
        {
            get
            {
                return new BehaviorFlags(behavior);
            }
        }




        public Control RenderTarget
        {
            get
            {
                return ourRenderTarget;
            }
        }


        /// <summary>
        /// Frames for one second
        /// </summary>
        public float FramePerSecond
        {
            get
            {
                return framePerSecond;
            }
        }


        protected int MinDepthBits
        {
            get
            {
                return minDepthBits;
            }
            set
            {
                minDepthBits = value;
                // Kept in step with the enumeration's minimum so both see the same value.
                enumerationSettings.AppMinDepthBits = value;
            }
        }


        protected int MinStencilBits
        {
            get
            {
                return minStencilBits;
            }
            set
            {
                minStencilBits = value;
                enumerationSettings.AppMinStencilBits = value;
            }
        }

        #region Overridable sample functions

        /// <summary>
        /// This function is the applications opportunity to do whatever it wants
        /// to accept or reject graphics devices.
        /// </summary>
        protected virtual bool ConfirmDevice(Caps caps, VertexProcessingType vertexProcessingType,
            Format adapterFormat, Format backBufferFormat)
        {
            // Accepts every combination; override to reject devices during enumeration.
            return true ;
        }

        /// <summary>
        /// This method is called once when the application starts, before the device has
        ///  been created, to allow the app to create resources
        /// </summary>
        protected virtual void OneTimeSceneInitialization()
        {
        }

        /// <summary>
        /// This method is called when the device is created to allow the app to create 
        /// any D3DPOOL_DEFAULT resources. 
        /// </summary>
        protected virtual void InitializeDeviceObjects()
        {
 
        }

        /// <summary>
        /// Called after the default target has its device, with the same creation arguments.
        /// </summary>
        protected virtual void CreateExtraRenderWindows(
            int deviceOrdinal,
            DeviceType deviceType,
            CreateFlags createFlags,
            PresentParameters presentParameters)
        {
        }

        /// <summary>
        /// This method is called by OnResetDevice to allow the app to initialize 
        /// any D3DPOOL_DEFAULT resources. app has a pointer to the new device in OnResetDevice
        /// </summary>
        protected override void RestoreDeviceObjects(PresentTarget presentTarget)
        {
            // Every light is re-applied to the device being restored.
            foreach (LightObject lightObj in lights)
            {
                lightObj.Apply(false);            
            }

            fAspectStatic = fAspect;
            // Character's static properties are tied to the default target's device only.
            if (presentTarget == defaultPresentTarget)
            {
                SetStaticDeviceObjects(presentTarget.device );
            }

        }

        /// <summary>
        /// This method is called from Cleanup or OnResetDevice to allow the app to 
        /// free any D3DPOOL_DEFAULT resources
        /// </summary>
        protected override void InvalidateDeviceObjects(Object sender, EventArgs e)
        {

         
            
        }

        /// <summary>
        /// This method is called from Cleanup or OnResetDevice to allow the app 
        /// to free any D3DPOOL_MANAGED resources.
        /// </summary>
        protected override void DeleteDeviceObjects(Object sender,
            EventArgs e)
        {
        }

        /// <summary>
        /// This method is called once per frame, and is optionally called when the scene
        /// needs to be redrawn. Use this function to handle graphics of the 3-D scene.
        /// </summary>
        protected virtual void FrameMove()
        {
        }
        #endregion



        public void GetEffectElements(out Vector3 vEyePt, out Vector3 mainLightDir)
        {
            vEyePt = this.vEyePt;

           mainLightDir = firstLightDir;
        }

        public override void ClearZBuffer()
        {
            // Clears depth only to 1.0; the colour is not used for a depth-only clear.
            device.Clear(ClearFlags.ZBuffer, sceneWindowBackColor, 1.0f, 0);
        }

        /// <summary>
        /// This method, which is optimally overridden by the derived classes, is called every 
        /// frame to render the 3-D environment
        /// </summary>
        protected virtual void Render()
        {
            // The base render clears the colour target and draws an empty scene; derived windows
            // override it.
            device.Clear(ClearFlags.Target, Color.DeepSkyBlue, 1.0f, 0);
            device.BeginScene();

            device.EndScene();
        }

        /// <summary>
        /// When true, RenderObjectsInOrder draws only the selected character; the next property,
        /// when true, skips the selected character, and both true draws nothing.
        /// </summary>
        protected virtual bool unselectedObjectRenderBlocked
        {
            get
            {
                return false;
            }
        }

        protected virtual bool selectedObjectRenderBlocked
        {
            get
            {
                return false;
            }
        }


        protected void RenderObjectsInOrder(System.Collections.ArrayList charactersToRender)
        {
            // Sorting works on copies so the caller's list keeps its order.
            ArrayList listCopy1 = new ArrayList();
            foreach (Character character in charactersToRender)
            {
                listCopy1.Add(character);
            }

            Vector3 theLookDirection = vEyeLookAtPt - vEyePt;
            theLookDirection.Normalize();

            // The first pass draws solid materials with the sort built with false; the second pass
            // below draws the remaining materials with the sort built with true.
            listCopy1.Sort(new Character.PositionSortClass(vEyePt, theLookDirection, false));

            foreach (Character character in listCopy1)
            {
                // Characters are drawn only if the blocking rules let them through and they are
                // design-visible.
                if ((!unselectedObjectRenderBlocked) || (character == SelectedCharacter))
                {
                    if ((! selectedObjectRenderBlocked) || (character != SelectedCharacter))
                    {
                        if (character.isDesignVisible)
                        {
                            character.renderSolidMaterials = true;
                            character.Render();
                        }
                    }
                }
            }

            ArrayList listCopy2 = new ArrayList();
            foreach (Character character in charactersToRender)
            {
                listCopy2.Add(character);
            }

            listCopy2.Sort(new Character.PositionSortClass(vEyePt, theLookDirection, true));

            foreach (Character character in listCopy2)
            {
                if ((!unselectedObjectRenderBlocked) || (character == SelectedCharacter))
                {
                    if ((!selectedObjectRenderBlocked) || (character != SelectedCharacter))
                    {

                        if (character.isDesignVisible)
                        {
                            character.renderSolidMaterials = false;
                            character.Render();
                        }
                    }
                }
            }
        }


        protected void RenderObjectsInOrder()
        {

            ArrayList terrainCharacters = new ArrayList();
            ArrayList specificCharacters = new ArrayList();

            // Terrain is grouped with a sky box whose radius contains the eye; for a radius of 100
            // and the eye 40 from its position it joins the terrain group, and at 150 it is drawn
            // with the other characters.
            foreach (Character myCharacter in containedCharacters)
            {
                if (myCharacter is TerrainCharacter)
                {
                    terrainCharacters.Add(myCharacter);
                }
                else if (myCharacter is SkyBoxCharacter)
                {
                    if ((myCharacter.Position - vEyePt).Length()
                        < myCharacter.ObjectRadius)
                    {
                        terrainCharacters.Add(myCharacter);
                    }
                    else
                    {
                        specificCharacters.Add(myCharacter);
                    }
                    
                }
                else
                {
                   specificCharacters.Add(myCharacter);
                }
            }

            RenderObjectsInOrder(terrainCharacters);

            // Shadows of visible characters are drawn after the terrain and before the characters
            // themselves.
            foreach (Character specificCharacter in specificCharacters)
            {
                if (specificCharacter.isDesignVisible)
                {
                    specificCharacter.RenderShadowEffect();
                }
            }
            RenderObjectsInOrder(specificCharacters);

            return ;
        }

        private void SetStaticDeviceObjects(Device deviceIn)
        {
            try
            {
                // Any exception from setting Character's static properties is ignored.
                Character.SetStaticProperties(deviceIn);
            }
            catch
            {
            }
        }

        /// <summary>
        /// This method sets up render states, clears the viewport, and renders the scene.
        /// </summary>
        public void FullRender()
        {
            FullRender(false);
        }

        public void FullRender(bool forced)
        {
            FullRender(false, false) ;

        }

        public void FullRender(bool forced, bool allWindows)
        {
            // Nothing happens while rendering is blocked, after termination or before a device
            // exists.
            if (renderBlocked)
            {
                return;
            }
            
            if (terminated || device == null)
            {
                return ;
            }

            forcedRendering = forced ;
            float tempAppTime, tempElapsedTime;
            int faNumber ;
            float tempTime;

            tempAppTime = appTime - appTimeOffSet;
            tempElapsedTime = elapsedTime;

            if (!DXUtil.TimerStopped)
            {
                // Get the accumulated time
                tempAppTime = DXUtil.Timer(DirectXTimer.GetAbsoluteTime);

                // Get the time that elapsed since FullRender() was last called
                tempElapsedTime = DXUtil.Timer(DirectXTimer.GetElapsedTime);

                // A pass with no elapsed time is skipped while frames are moving.
                if ((0.0f == tempElapsedTime) && (frameMoving))
                {
                    return ;
                }
                // appTime includes the offset, while elapsedTime is the timer's value since the
                // last read.
                appTime = tempAppTime + appTimeOffSet ;
                elapsedTime = tempElapsedTime;

                faNumber = 1000 ;
                tempTime = DXUtil.Timer(DirectXTimer.GetAbsoluteTime) ;
                // Passes closer than 1/1000 s apart are skipped: last present at 2.0000 s and now
                // 2.0004 s gives 0.0004 < 0.001, so this pass returns.
                if (tempTime - lastPresentTime < 1.0f / faNumber)
                {
                    return ;
                }
                lastPresentTime = tempTime ;
            }



            // Updates the light effect and initializes.
            ProcessDerferedLighting(false, -1);

            UpdateStats() ;

            // canUpdateAllWindows forces every window to redraw once and is consumed here.
            bool renderAllWindows = canUpdateAllWindows ? true : allWindows;
            canUpdateAllWindows = false;

            // If a fullRender is called while rendering is on,
            // we ignore the fullRender.
            if ( (forced)
                ||  (!(isRendering || refreshing)))
            {
                // Entered only when forced or when neither a render nor a refresh is already in
                // progress; isRendering keeps later calls out until the loop ends.
                isRendering = true;

                ArrayList windows = new ArrayList();
                // Other targets are drawn only if all windows were requested or their view
                // changed, and only when active and not hidden.
                foreach (PresentTarget window in presentTargets)
                {
                    if (renderAllWindows || window.changeFlags.viewChanged)
                    {
                        if (window != selectedPresentTarget)
                        {
                            if (window.active && (!window.hidden))
                            {
                                windows.Add(window);
                            }
                        }
                    }
                }
                // The selected target is always added last, so it is drawn after the others; with
                // A selected, B changed and C unchanged the order is B then A.
                windows.Add(selectedPresentTarget);

                for (int i = 0; i < windows.Count; i++)
                {
                    if (terminated)
                    {
                        break;
                    }
                    // renderingFirstRenderTarget is true only for the first target of this pass.
                    renderingFirstRenderTarget = i == 0;
                    PresentTarget window = (PresentTarget)windows[i];
                    CurrentPresentTarget = window;

                    // Each target has its own eye, so the head light is re-aimed along that
                    // target's look direction before it is drawn.
                    if (headLightOn)
                    {
                        Vector3 lookDir;
                        lookDir = window.vEyeLookAtPt - window.vEyePt;
                        lookDir.Normalize();

                        lights[0].Direction = lookDir;
                        lights[0].Enabled = true;
                        lights[0].Apply(false);
                    }

					FullRenderDetail(forced); 
                    // Allows Refresh3DEvironment to present this target again.
                    CurrentPresentTarget.sceneRefreshingBlocked = false;
                }

                isRendering = false;
            }
            

            if (terminated)
            {
                return;
            }
            // The current target returns to the selected one and a pending selection is applied
            // only after the loop, so the selection never changes during a pass.
            CurrentPresentTarget = selectedPresentTarget;
            if (presentTargetToSelect != null)
            {
               SelectedPresentTarget = presentTargetToSelect ;
               presentTargetToSelect = null ;             
            }

            forcedRendering = false;
            // Runs whenever the call got past the early returns and the application was not
            // terminated during the pass, even if the drawing loop was skipped.
            DoPostFullRender();
        }

        private void FullRenderDetail(bool forced)
        {
			// A target whose device is resetting is skipped entirely; FrameMove still runs when
			// the window is not active or ready.
			if (!CurrentPresentTarget.deviceResetting)
			{
                FrameMove();

                if (active && ready)
                {
                    try
                    {
                        // A lost device or an inactive main form gives other processes 100 ms
                        // before rendering.
                        if (deviceLost || (Form.ActiveForm != mainForm))
                        {
                            if (canDoRendering)
                            {
                                Thread.Sleep(100); // Give some time to other processes
                            }
                        }

                        if (active)
                        {
                            Render3DEnvironment();
                        }

                    }
                    catch (Exception ex)
                    {

                        // Any rendering exception ends the application through CloseApplication,
                        // once.
                        if (!terminated)
                        {
                            CloseApplication(ex.ToString(), errorFormSuppressed);


                            if (Debuging)
                            {
                                MessageBox.Show(ex.ToString());
                            }
                        }
                    }
                }
            }              
        }


		private void Render3DEnvironment()
		{
			// Test the cooperative mode first
			if (deviceLost)
			{
				// Test if the device can be reset
				try
				{
					// Lost and not resettable: rendering waits for a later pass with
					// isHandlingSizeChanges and isWindowActive cleared. Ready for reset: the
					// windowed display format is read again, the device reset and the resize
					// handler run.
					device.TestCooperativeLevel();
				}
				catch (DeviceLostException)
				{
					// The device has been lost, try again later
					isHandlingSizeChanges = false;
					isWindowActive  = false;
					return;
				}
				catch (DeviceNotResetException)
				{
					// Device ready for reset

                    if (windowed)
                    {
                        // The desktop mode may have changed while the device was lost, so the
                        // windowed mode and back-buffer format are read again.
                        GraphicsAdapterInfo adapterInfo = graphicsSettings.AdapterInfo;
                        graphicsSettings.WindowedDisplayMode = Manager.Adapters[adapterInfo.AdapterOrdinal].CurrentDisplayMode;
                        presentParams.BackBufferFormat = graphicsSettings.WindowedDisplayMode.Format;
                    }


					// The reset uses the device's own current presentation parameters.
					device.Reset(device.PresentationParameters);

					EnvironmentResized(device, new CancelEventArgs());
				}
				// Reached when the test succeeded or after a reset.
				deviceLost = false;
			}

			// Render the scene
				Render();

		
			// Show the frame on the primary surface.
			try
			{
				device.Present();
			}
			catch (DeviceLostException)
			{
				// Marks the device lost so the next pass tests the cooperative level before
				// rendering.
				deviceLost = true;
			}
            
		}


        /// <summary>
        /// Closes down the application displaying a message to the user
        /// </summary>
        public void CloseApplication(string message, bool suppresseErrorForm)
        {
            // Only the first call has an effect; terminated makes FullRender and
            // Refresh3DEvironment stop.
            if (!terminated)
            {
                terminated = true;
                if (Debuging)
                {
                      MessageBox.Show(message);
                }
                
                // Unless suppressed, a modal error form shows the message with prodName and
                // prodVersion.
                if (!suppresseErrorForm)
				{
					LanlaNor.BasicD3DClasses.ErrorShutDownForm errorForm = new LanlaNor.BasicD3DClasses.ErrorShutDownForm(message, prodName, prodVersion);
					errorForm.ShowDialog() ;
				}
            }
        }


        protected virtual void DoPostFullRender()
        {
            // Change flags of every target are cleared after the pass, so viewChanged only selects
            // targets for one pass.
            foreach (PresentTarget presentTarget in presentTargets)
            {
                  presentTarget.changeFlags.Clear() ;                
            }

            bool theRenderingOverLoaded = false;
            // numberVerticesOverMaxShortCheckAbort skips the device-type decision for one pass and
            // is reset at the end.
            if (!numberVerticesOverMaxShortCheckAbort)
            {
                if (numberVerticesOverMaxShort 
                    && (! changingToSoftWareDeviceDisabled  ))
                {
                    // After a failed software device, an over-limit mesh only marks rendering as
                    // overloaded.
                    if (softwareDeviceFailedToCreate)
                    {
                        theRenderingOverLoaded = true;
                    }
                    else if (!referenceDevice)
                    {
                      
                        // A switch happens only if the card's MaxVertexIndex or MaxPrimitiveCount
                        // is at most 65535; a card above both limits keeps its device and the
                        // request is just cleared.
                        if (this.Caps.MaxVertexIndex <= ushort.MaxValue
                            ||  this.Caps.MaxPrimitiveCount <= ushort.MaxValue )
                        {
                  
                            string strMsg ;
                            strMsg = "One mesh object's rendering vertices number is over "
                                + ushort.MaxValue.ToString();

                            strMsg += " or its triangle faces number or other render primitives number is over "
                                + ushort.MaxValue.ToString() ;
                            strMsg +=" and the local graphic card doesn't have the ability to handle this.";
                            strMsg += "\r\nThe programe now switches to software device. A software device runs very slowly."; 
     
                            
                            MessageBox.Show(strMsg , "",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);

                            // Lights are read before the switch because ChangeDeviceTypeTry
                            // disposes every device, and they are applied to the new device
                            // afterwards.
                            ArrayList lightObjects = RetrieveLights() ;
					

                            try
                            {
                                ChangeDeviceType(true);
                         
                                referenceDevice = true;
                            }
                            catch
                            {
                                // If the reference device cannot be built, the failure is
                                // remembered and the hardware device is rebuilt.
                                MessageBox.Show("Failed to create software device. Now switch back to hardware device. Objects may not be rendered properly.");
                                softwareDeviceFailedToCreate = true;
                                ChangeDeviceType(false);

                                referenceDevice = false;
                            }

                            ApplyLights(lightObjects);                      
                            canUpdateAllWindows = true;
                            // The nested pass still sees numberVerticesOverMaxShort set, but with
                            // referenceDevice now true it only clears the request.
                            FullRender();
                        }
                    }

                    // The request is consumed whether or not a switch happened.
                    numberVerticesOverMaxShort = false;
                }
                else if (referenceDevice  && (! onlyReferenceDeviceAvailable))
                {
					// On the reference device, any pass without an over-limit request switches
					// back to hardware, unless only a reference device was available.
					string strMsg = "Switch back to hardware device.";
					MessageBox.Show(strMsg, "",
						MessageBoxButtons.OK, MessageBoxIcon.Information);

					ArrayList lightObjects = RetrieveLights() ;
					ChangeDeviceType(false);

					referenceDevice = false;
					ApplyLights(lightObjects);
					canUpdateAllWindows = true;
					FullRender();
                }
                // Published for other code to read; true only after a failed software device met
                // an over-limit mesh in this pass.
                renderingOverLoaded = theRenderingOverLoaded;
            }
			numberVerticesOverMaxShortCheckAbort = false;

            baseChangeFlags.Clear();
        }

        protected void ClearRenderingBlocking()
        {
            // Releases both guards so FullRender and Refresh3DEvironment can run again.
            isRendering = false;
            refreshing = false;
        }

        public override void Refresh3DEvironment()
        {
            if (renderBlocked)
            {
                return;
            }
            
            if (terminated)
            {
                return;
            }

            if (render3DEnvironmentDisabled)
            {
                return;
            }

            if (device != null)
            {
                // While set, FullRender skips drawing unless forced.
                refreshing = true ;
                    
				try
				{
					foreach (PresentTarget presentTarget in presentTargets)
					{
						if (presentTarget.active && (!presentTarget.hidden))
						{
							// Presents the back buffers already drawn, without re-rendering;
							// exceptions are swallowed so the flag below is always cleared.
							if (!presentTarget.sceneRefreshingBlocked)
							{
								presentTarget.device.Present();
							}
						}
					}
				}
				catch
				{
				}
				refreshing = false ;
			}
        }



        public virtual void ToggleFullscreen()
        {
            // Adapter and device type are captured before flipping, to see whether the other mode
            // uses the same device.
            int adapterOrdinal = graphicsSettings.AdapterOrdinal;
            DeviceType devType = graphicsSettings.DevType;

            isHandlingSizeChanges = false;
            isChangingFormStyle = true;

            ready = false;
            // windowed is flipped before the settings, and BuildPresentParamsFromSettings reads
            // the flipped value.
            windowed = !(windowed);

            if ((!windowed
                && isMaximized ))   // From windowed to full-screen
            {
                // If we are going to full screen mode, and we are in maximized window mode
                mainForm.WindowState = System.Windows.Forms.FormWindowState.Normal ;
            }
  
            graphicsSettings.IsWindowed = windowed ;

            // Same adapter and type: the device is reset in place; otherwise it is disposed and
            // recreated.
            if ((graphicsSettings.AdapterOrdinal == adapterOrdinal)
                && (graphicsSettings.DevType == devType))
            {
                BuildPresentParamsFromSettings();

                while (true)
                {
					try
					{
						this.device.Reset(presentParams);
					}
					catch
					{
						// A failed reset into windowed mode resets windowed to false so
						// ForceWindowed does not return at once, and a new windowed device is
						// built.
						if (windowed)
						{
							windowed = false;
							ForceWindowed();
						}
						else
						{
							// A failed reset into fullscreen waits 100 ms and retries while the
							// device reports it is not reset; other exceptions leave this method.
							try
							{
								device.TestCooperativeLevel();
							}
							catch (DeviceNotResetException)
							{
								// Device ready for reset
								System.Threading.Thread.Sleep(100);
								continue ;
							}
						}
					}
					// Reached after a successful reset or a handled failure; the loop runs once
					// unless a retry is needed.
					EnvironmentResized(device, new CancelEventArgs());
					break ;
                }
            }
            else   // As in the case of changing back to hardware device from reference device after the limit is exceeded.
            {
                // Recreating needs device cleared, since InitializeEnvironment builds a fresh one.
                device.Dispose();
                device = null;
                InitializeEnvironment();
            }

			if (windowed)
			{
				// Back in windowed mode the border becomes sizable, the maximized state returns,
				// and the stored size and position are restored.
				mainForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable ;
				isChangingFormStyle = false;
                
                if (isMaximized)
                {
                    mainForm.WindowState = FormWindowState.Maximized;
                }

                mainForm.SendToBack();
                mainForm.BringToFront();

				mainForm.ClientSize = storedSize;
				mainForm.Location = storedLocation;                
			}
			else
			{
				// Fullscreen uses a borderless form.
				mainForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
				isChangingFormStyle = false;
			}

			// Size handling and rendering resume only after the new device and form style are in
			// place.
			isHandlingSizeChanges = true;
			ready = true;

        }

        public virtual void OnFrontOperationClosed()
        { }

        public virtual void OnFrontOperationActivated()
        { }

        public virtual void OnFrontOperationVisibleChanged()
        { }


		private void UpdateStats()
		{			
			// Each call counts one frame; the rate is updated once more than a second has passed
			// since lastTime.
			float s = DXUtil.Timer(DirectXTimer.GetAbsoluteTime);
			frames ++ ;
			if (s - lastTime > 1.0f)
			{
				// For example 90 frames over 1.5 s give 60 fps; the counter then restarts from
				// this time.
				framePerSecond = (float)frames / (s - lastTime) ;
				lastTime = s ;
				frames = 0 ;
			
				string szDevice;
				DisplayMode dmd = graphicsSettings.DisplayMode;
				Format format = dmd.Format;
				// One format name when adapter and back buffer match, otherwise both are shown.
				if (format == device.PresentationParameters.BackBufferFormat)
					szDevice = format.ToString();
				else
					szDevice = String.Format("backbuf {0}, adapter {1}",
						device.PresentationParameters.BackBufferFormat.ToString(),
						format.ToString());

				// Show the depth buffer format if the app has requested a depth buffer
				string szDepth;
				if (enumerationSettings.AppUsesDepthBuffer)
					szDepth = String.Format(" ({0})", graphicsSettings.DepthStencilBufferFormat.ToString());
				else
					szDepth = "";

				// Show the multisample type if multisas are enabled
				string szMultiSample;
                MultiSampleType multiSampleType = graphicsSettings.MultisampleType ;
                switch (multiSampleType ) 
                {						
						case MultiSampleType.NonMaskable:
							  szMultiSample = " (NonMaskable Multisample)";
							  break ;
						case MultiSampleType.TwoSamples:
							szMultiSample = " (2x Multisample)";
							break;
						case MultiSampleType.ThreeSamples:
							szMultiSample = " (3x Multisample)";
							break;
						case MultiSampleType.FourSamples:
							szMultiSample = " (4x Multisample)";
							break;
						case MultiSampleType.FiveSamples:
							szMultiSample = " (5x Multisample)";
							break;
						case MultiSampleType.SixSamples:
							szMultiSample = " (6x Multisample)";
							break;
						case MultiSampleType.SevenSamples:
							szMultiSample = " (7x Multisample)";
							break;
						case MultiSampleType.EightSamples:
							szMultiSample = " (8x Multisample)";
							break;
						case MultiSampleType.NineSamples:
							szMultiSample = " (9x Multisample)";
							break;
						case MultiSampleType.TenSamples:
							szMultiSample = " (10x Multisample)";
							break;
						case MultiSampleType.ElevenSamples:
							szMultiSample = " (11x Multisample)";
							break;
						case MultiSampleType.TwelveSamples:
							szMultiSample = " (12x Multisample)";
							break;
						case MultiSampleType.ThirteenSamples:
							szMultiSample = " (13x Multisample)";
							break;
						case MultiSampleType.FourteenSamples:
							szMultiSample = " (14x Multisample)";
							break;
						case MultiSampleType.FifteenSamples:
							szMultiSample = " (15x Multisample)";
							break;
						case MultiSampleType.SixteenSamples:
							szMultiSample = " (16x Multisample)";
							break;
					default:
						szMultiSample = string.Empty;
						break;
                }

				// The line reads like "60.00 fps (800x600), " followed by the format text, the
				// depth format in brackets when a depth buffer is used, and the multisample text.
				frameStats = String.Format("{0} fps ({1}x{2}), {3}{4}{5}",
					framePerSecond.ToString("f2"),
					device.PresentationParameters.BackBufferWidth,
					device.PresentationParameters.BackBufferHeight, szDevice, szDepth, szMultiSample);
			}
		}



		/// <summary>
		/// Switches to a windowed mode device.
		/// </summary>
		private void ForceWindowed()
		{
			// Nothing changes when already windowed or when no windowed combo is found.
			if (windowed) return;

			// Try to change to a Windowed mode
			if (!FindBestWindowedMode(false, false))
				return;
            
			windowed = true;

			// Now destroy the current 3D device objects, then reinitialize

			ready = false;

			// The old device is disposed first because InitializeEnvironment creates a fresh one.
			device.Dispose();
			device = null ;

			// Create the new device
			try
			{
				InitializeEnvironment();
			}
			catch (SampleException ex)
			{
				HandleSampleException(ex, ApplicationMessage.ApplicationMustExit);
			}
			catch
			{
				HandleSampleException(new SampleException(), ApplicationMessage.ApplicationMustExit);
			}
			// ready is set again even if creation failed; the failure was already reported.
			ready = true;
		}


		
		public virtual void Dispose()
		{
			// Cleared first so render calls that still arrive do not draw.
			active = false;
			ready = false;

            // Every present target's device is disposed, then the characters, texture containers
            // and sound manager.
            foreach (PresentTarget presentTarget in presentTargets)
            {
                if (presentTarget.device != null)
                {
                    presentTarget.device.Dispose();
                }
            }

			device = null ;

            foreach (Character myCharacter in  containedCharacters)
            {
                if (myCharacter != null)
                {
                    myCharacter.Dispose(false);                
                }
            }


            foreach (Character myCharacter in textureContainers)
            {
                if (myCharacter != null)
                {
                    myCharacter.Dispose(false);                
                }
            }


            if (soundManager != null)
            {
                soundManager.Dispose() ;
            }
		}



		void RenderTimer_Tick(Object sender, System.EventArgs e)
		{

			Refresh3DEvironment ();
		}


        public void ActivateRenderTimer()
        {
        }


        public void StopRenderTimer()
        {
            // Stops and drops the timer; nothing happens when none exists.
            if (timer != null)
            {
                timer.Stop();
                timer = null ;
            }
        }

        protected void OnModeChanged()
        {
            // Invokes every handler added through modeChangCallBack; nothing happens when none are
            // subscribed.
            if (m    != null)
            {
                m() ;
            }
        }

        #region Form events

        protected virtual void OnClosing(object sender, CancelEventArgs e)
        {
            // Flags are set first so rendering and resize handling stop before teardown; the close
            // itself is never cancelled here.
            isClosing = true;
            terminated = true;
        


        // Settings are saved while lights and floor still exist, before Dispose releases them.
        SaveCustomSettings()  ;
                
            Dispose();


        }

        private void mainForm_SizeChanged(object sender, EventArgs e)
        {
            // Every main-form size change rebuilds the view.
            UpdateView();
        }
        #endregion

        protected virtual void SaveCustomSettings()
		{
			// With no registryPath nothing is saved.
			if (registryPath != null)
			{
				RegistryKey key = null;

				try
				{
					// Writes under HKEY_LOCAL_MACHINE; any exception ends the writing silently, so
					// later values are not written.
					key = Registry.LocalMachine.CreateSubKey(registryPath);

					key.SetValue("VolumeScale", VolumeScale.ToString());
                    key.SetValue("SceneColor", sceneWindowBackColor.ToArgb().ToString());
                    key.SetValue("GlobalAmbientColor", GlobalAmbientColor.ToArgb().ToString());

                    key.SetValue("HeadLightOn", HeadLightOn ? "True" : "False");
                    key.SetValue("FirstLightEnabled", lights[0].Enabled ? "True" : "False");
                    key.SetValue("FirstLightColor", lights[0].Diffuse.ToArgb().ToString());
                    key.SetValue("FirstLightColorAmbient", lights[0].Ambient.ToArgb().ToString());
                    key.SetValue("FirstLightColorSpecular", lights[0].Specular.ToArgb().ToString());

                    key.SetValue("SecondLightEnabled", lights[1].Enabled ? "True" : "False");
                    key.SetValue("SecondLightColor", lights[1].Diffuse.ToArgb().ToString());
                    key.SetValue("SecondLightColorAmbient", lights[1].Ambient.ToArgb().ToString());
                    key.SetValue("SecondLightColorSpecular", lights[1].Specular.ToArgb().ToString());

                    key.SetValue("ThirdLightEnabled", lights[2].Enabled ? "True" : "False");
                    key.SetValue("ThirdLightColor", lights[2].Diffuse.ToArgb().ToString());
                    key.SetValue("ThirdLightColorAmbient", lights[2].Ambient.ToArgb().ToString());
                    key.SetValue("ThirdLightColorSpecular", lights[2].Specular.ToArgb().ToString());

                    // While the head light is on, light 0 points along the camera, so the
                    // direction saved before it was switched on is stored instead.
                    if (headLightOn)
                    {
                        key.SetValue("FirstLightDirX", firstLightDirSave.X.ToString()) ;
                        key.SetValue("FirstLightDirY", firstLightDirSave.Y.ToString()) ;
                        key.SetValue("FirstLightDirZ", firstLightDirSave.Z.ToString()) ;
                    }
                    else
                    {                         
                        key.SetValue("FirstLightDirX", lights[0].Direction.X.ToString());
                        key.SetValue("FirstLightDirY", lights[0].Direction.Y.ToString());
                        key.SetValue("FirstLightDirZ", lights[0].Direction.Z.ToString());
                    }

                    key.SetValue("SecondLightDirX", lights[1].Direction.X.ToString());
                    key.SetValue("SecondLightDirY", lights[1].Direction.Y.ToString());
                    key.SetValue("SecondLightDirZ", lights[1].Direction.Z.ToString());

                    key.SetValue("ThirdLightDirX", lights[2].Direction.X.ToString());
                    key.SetValue("ThirdLightDirY", lights[2].Direction.Y.ToString());
                    key.SetValue("ThirdLightDirZ", lights[2].Direction.Z.ToString());

                    
                    // bool.ToString gives "True" or "False", which RetrieveCustomSettings compares
                    // against.
                    key.SetValue("FloorVisible", floor.Visible.ToString());
                                       
                    key.SetValue("FloorTxCharacterID", floor.textureCharacterID.ToString());
                    key.SetValue("FloorTxMeshID", floor.textureMeshID.ToString());
                    key.SetValue("FloorTxHasAlpha", floor.textureHasAlpha.ToString());
                    key.SetValue("FloorAlpha", floor.alphaValue.ToString());
                    key.SetValue("FloorNormallMaping", floor.isNormalMap.ToString());
                    key.SetValue("FloorTile", floor.tile.ToString());



                    // Written last, so a first save that fails part-way leaves no marker and the
                    // values are not read back.
                    key.SetValue("Initialized", "True");
				}
				catch
				{}				

				// The key is closed whether or not writing succeeded.
				if (key != null) 
				{
					key.Close();
				}
			}
        }

        /// <summary>
        /// Reads back what SaveCustomSettings wrote, once "Initialized" is there. Lights and head
        /// light take effect when the lights are made; a value that is missing keeps its default.
        /// </summary>
        protected virtual void RetrieveCustomSettings()
        {
            if (registryPath == null)
            {
                return;
            }
            RegistryKey key = null;
            try
            {
                // Opened read-only; a missing key or a missing or non-"True" marker (compared
                // ignoring case) leaves every setting unchanged.
                key = Registry.LocalMachine.OpenSubKey(registryPath);
                if (key == null || string.Compare("True", (string)key.GetValue("Initialized"), true) != 0)
                {
                    return;
                }
                // Values are read in order, and the first missing or unparsable number ends the
                // read in the empty catch; fields assigned before it keep the stored values.
                VolumeScale = float.Parse((string)key.GetValue("VolumeScale"));
                sceneWindowBackColor = Color.FromArgb(int.Parse((string)key.GetValue("SceneColor")));
                GlobalAmbientColor = Color.FromArgb(int.Parse((string)key.GetValue("GlobalAmbientColor")));
                // Stored here and applied by CreateGraphicsInvironment once lights exist.
                headLightOnFromCustomSetting = (string)key.GetValue("HeadLightOn") == "True";

                firstLightEnabled = (string)key.GetValue("FirstLightEnabled") == "True";
                firstLightColor = Color.FromArgb(int.Parse((string)key.GetValue("FirstLightColor")));
                firstLightColorAmbient = Color.FromArgb(int.Parse((string)key.GetValue("FirstLightColorAmbient")));
                firstLightColorSpecular = Color.FromArgb(int.Parse((string)key.GetValue("FirstLightColorSpecular")));
                secondLightEnabled = (string)key.GetValue("SecondLightEnabled") == "True";
                secondLightColor = Color.FromArgb(int.Parse((string)key.GetValue("SecondLightColor")));
                secondLightColorAmbient = Color.FromArgb(int.Parse((string)key.GetValue("SecondLightColorAmbient")));
                secondLightColorSpecular = Color.FromArgb(int.Parse((string)key.GetValue("SecondLightColorSpecular")));
                thirdLightEnabled = (string)key.GetValue("ThirdLightEnabled") == "True";
                thirdLightColor = Color.FromArgb(int.Parse((string)key.GetValue("ThirdLightColor")));
                thirdLightColorAmbient = Color.FromArgb(int.Parse((string)key.GetValue("ThirdLightColorAmbient")));
                thirdLightColorSpecular = Color.FromArgb(int.Parse((string)key.GetValue("ThirdLightColorSpecular")));

                firstLightDir = new Vector3(float.Parse((string)key.GetValue("FirstLightDirX")),
                    float.Parse((string)key.GetValue("FirstLightDirY")), float.Parse((string)key.GetValue("FirstLightDirZ")));
                secondLightDir = new Vector3(float.Parse((string)key.GetValue("SecondLightDirX")),
                    float.Parse((string)key.GetValue("SecondLightDirY")), float.Parse((string)key.GetValue("SecondLightDirZ")));
                thirdLightDir = new Vector3(float.Parse((string)key.GetValue("ThirdLightDirX")),
                    float.Parse((string)key.GetValue("ThirdLightDirY")), float.Parse((string)key.GetValue("ThirdLightDirZ")));

                // Floor values are read only when a floor exists.
                if (floor != null)
                {
                    floor.Visible = (string)key.GetValue("FloorVisible") == "True";
                    floor.textureCharacterID = int.Parse((string)key.GetValue("FloorTxCharacterID"));
                    floor.textureMeshID = int.Parse((string)key.GetValue("FloorTxMeshID"));
                    floor.textureHasAlpha = (string)key.GetValue("FloorTxHasAlpha") == "True";
                    // The stored alpha is applied through SetMaterialTransparency rather than
                    // written to a field.
                    floor.SetMaterialTransparency(int.Parse((string)key.GetValue("FloorAlpha")));
                    floor.isNormalMap = (string)key.GetValue("FloorNormallMaping") == "True";
                    floor.tile = int.Parse((string)key.GetValue("FloorTile"));
                }
            }
            catch
            {
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }

    # region LightManager

        /// <summary>
        /// Draws an arrow for each enabled light on a sphere around the look-at point and lets the
        /// user drag one with the left mouse button to change that light's direction. Hover
        /// detection runs on mouse moves with no button pressed, and the drag uses the arrow
        /// matrices stored by the last Render, so Render must have run before arrows can be picked.
        /// </summary>
        protected class LightManager
        {
            BaseGraphicWindow graphicWindow;
            private Microsoft.DirectX.Direct3D.Line line
            {
                get
                {
                    return graphicWindow.line_WD1;
                }
            }


            public bool Cleared
            {
                get
                {
                    return cleared;
                }
            }


            /// <summary>
            /// One LightObject per light index, created on the first Initialize.
            /// </summary>
            ArrayList lights = new ArrayList();

            public LightManager(BaseGraphicWindow graphicWindow)
            {
                this.graphicWindow = graphicWindow;
            }

            bool cleared = true;
            ConeArrow arrow ;
            float circleRadius ;


            /// <summary>
            /// Light objects are created only on the first call, with the NumLights value at that
            /// time; later calls only make the manager visible and notify the window.
            /// </summary>
            public void Initialize()
            {
                cleared = false;

                if (arrow == null)
                {
                    arrow = new ConeArrow(graphicWindow);

                    for (int i = 0; i < graphicWindow.NumLights; i++)
                    {
                        lights.Add(new LightObject(this, i));
                    }
                }
                graphicWindow.OnLightManagerActivated();
            }

            /// <summary>
            /// Only hides the arrows and notifies the window; the light objects are kept.
            /// </summary>
            public void Clear()
            {
                cleared = true;
                graphicWindow.OnLightManagerDeactivated();
            }

            /// <summary>
            /// Draws the arrows of the enabled lights on a sphere around the look-at point, a third
            /// of the way to the eye; nothing while cleared.
            /// </summary>
            public void Render()
            {
                if (cleared || arrow == null)
                {
                    return;
                }
                // The sphere radius is a third of the eye distance and the arrow scale a fifth of
                // that: an eye 30 away gives radius 10 and scale 2. Move reads the radius stored
                // here.
                circleRadius = (graphicWindow.vEyePt - graphicWindow.vEyeLookAtPt).Length() / 3f;
                float scaleForArrow = circleRadius / 5f;
                foreach (LightObject lightObj in lights)
                {
                    lightObj.Render(circleRadius, scaleForArrow);
                }
            }

            public void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
            {

            }

            /// <summary>
            /// When the left button goes down on a light arrow under the cursor, this records
            /// whether the arrow is facing the camera, which decides its placement while dragging.
            /// </summary>
            public void OnMouseDown(Object sender, MouseEventArgs e)
            {
                // The light flagged under the cursor records which side of the sphere it is on and
                // stops the view from being adjusted during the drag.
                if (e.Button == MouseButtons.Left)
                {
                    foreach (LightObject lightObj in lights)
                    {
                        if (lightObj.underCursor)
                        {
                            lightObj.SetDirectionSign();
                            graphicWindow.cursorClerk.canAdjustView = false;
                        }
                    }
                }
            }


            public void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
            {
                // With no button pressed, all flags are cleared and lights are tested in order
                // until the first hit, so at most one light is flagged.
                if (e.Button == MouseButtons.None)
                {
                    Vector3 pt, dir;
                    
                    graphicWindow.selectedPresentTarget.cursorClerk.GetCursorPtAndDirInWorldSpace(out pt, out dir);

                    foreach (LightObject lightObj in lights)
                    {
                        lightObj.underCursor = false;
                    }
                    foreach (LightObject lightObj in lights)
                    {
                        if (lightObj.IsUnderCursor(pt, dir))
                        {
                            break;
                        }
                    }

                }

                else if (e.Button == MouseButtons.Left)
                {
                    // With the left button held, the first flagged light follows the cursor
                    // movement and every view is redrawn.
                    LightObject alreadyUnderCursor = null;
                    foreach (LightObject lightObj in lights)
                    {
                        if (lightObj.underCursor)
                        {
                            alreadyUnderCursor = lightObj;
                            break;
                        }
                    }

                    if (alreadyUnderCursor != null)
                    {
                        alreadyUnderCursor.Move(graphicWindow.cursorClerk.GetCursorMovedScreenVector());
                        graphicWindow.UpdateAllViews();
                    }
                }
            }


            public void OnMouseEnter(Object sender, EventArgs e)
            {

            }


            public void OnMouseLeave(object sender, EventArgs e)
            {
            }



            /// <summary>
            /// Wraps one entry of the window's lights for hit testing and dragging; matrix is the
            /// world matrix the arrow was last drawn with, or zero when the light's direction is
            /// empty.
            /// </summary>
            class LightObject
            {
                LightManager lightManager;
                int index;
                Matrix matrix;
                public bool underCursor = false ;



                bool Enabled
                {
                    get
                    {
                        // Reads the live Enabled flag of the window's light at this index.
                        return lightManager.graphicWindow.lights[index].Enabled ;
                    }
                }



                public LightObject(LightManager lightManager, int index)
                {
                    this.index = index;
                    this.lightManager = lightManager;

                }

                /// <summary>
                /// Disabled lights and lights without a drawn arrow are never under the cursor; the
                /// result is also stored in underCursor.
                /// </summary>
                public bool IsUnderCursor(Vector3 projectPt, Vector3 projectDir)
                {

                    if (Enabled)
                    {
                        if (matrix != Matrix.Zero)
                        {
                            underCursor = lightManager.arrow.isUnderCursor(projectPt, projectDir, matrix);
                        }
                        else
                        {
                            underCursor = false;
                        }
                    }
                    else
                    {
                        underCursor = false;
                    }

                    return underCursor;
                }

                /// <summary>
                /// Decides which of the two sphere intersections Move uses.
                /// </summary>
                bool isFacingCamera;

                /// <summary>
                /// Set when the cursor ray leaves the sphere during a drag and cleared by the next
                /// accepted move.
                /// </summary>
                bool onEdge = false;

                public void SetDirectionSign()
                {
                    onEdge = false;

                    // The arrow's position is the translation row of its world matrix.
                    Vector3 conePosition = new Vector3(matrix.M41, matrix.M42, matrix.M43);
                    Vector2 conePtScreen = lightManager.graphicWindow.cursorClerk.GetScreenPtFromWorldSpacePt(conePosition) ;

                    // Obtain the projected point in the screen.
                    Vector2 undergroundPtScreen = conePtScreen ;

                    Vector3 pt, dir;

                    lightManager.graphicWindow.cursorClerk.GetCursorPtAndDirInWorldSpace(
                         undergroundPtScreen.X, undergroundPtScreen.Y,
                         out pt, out dir);

                    // A negative dot product means the direction from the arrow to the look-at
                    // point runs against the view ray, so the arrow lies beyond the look-at point
                    // along that ray.
                    if (Vector3.Dot(lightManager.graphicWindow.vEyeLookAtPt - conePosition
                        , dir) < 0)
                    {
                        isFacingCamera = true;
                    }
                    else
                    {
                        isFacingCamera = false;
                    }

                }

                public void Move(Vector2 vScreenCursorMoved)
                {

                    // The arrow's screen position plus the cursor movement gives the new screen
                    // point, and the ray through it is intersected with the sphere around the
                    // look-at point.
                    Vector3 conePosition = new Vector3(matrix.M41, matrix.M42, matrix.M43);
                    Vector2 conePtScreen = lightManager.graphicWindow.cursorClerk.GetScreenPtFromWorldSpacePt(conePosition) ;

                    // Obtain the projected point in the screen.
                    Vector2 undergroundPtScreen = conePtScreen + vScreenCursorMoved;

                    Vector3 pt, dir;

                    lightManager.graphicWindow.cursorClerk.GetCursorPtAndDirInWorldSpace(
                         undergroundPtScreen.X, undergroundPtScreen.Y,
                         out pt, out dir);

                    Vector3 pt1, pt2;

                    if (My3DUtil.FindSpereInterSectionPoint(pt, dir, lightManager.graphicWindow.vEyeLookAtPt,
                        lightManager.circleRadius, out pt1, out pt2
                        ))
                    {

                       
                        // Back on the sphere after leaving it, a move pointing away from the
                        // screen centre is ignored: an arrow at (500, 300) with centre (400, 300)
                        // moving by (+5, 0) gives 100 × 5 ≥ 0 and returns, while (−5, 0) is
                        // accepted.
                        if (onEdge)
                        {
                             Vector2 center = new Vector2(lightManager.graphicWindow.device.PresentationParameters.BackBufferWidth / 2,
                                 lightManager.graphicWindow.device.PresentationParameters.BackBufferHeight / 2) ;

                             if (Vector2.Dot(conePtScreen - center, vScreenCursorMoved) >= 0)
                             {
                                 return ;
                             }
                        }

                        Vector3 intersectionPt ;
                       
                        // The stored side picks the intersection, so the arrow stays on the same
                        // side of the sphere while dragging.
                        if (isFacingCamera)
                        {
                            intersectionPt = pt1;
                        }
                        else
                        {
                            intersectionPt = pt2;
                        }
                        // The light now shines from the intersection point toward the look-at
                        // point.
                        Vector3 lightDir = lightManager.graphicWindow.vEyeLookAtPt - intersectionPt;
                        lightDir.Normalize();

                        lightManager.graphicWindow.lights[index].Direction = lightDir;
                        lightManager.graphicWindow.lights[index].Apply(true);

                        onEdge = false;
                    }
                    else
                    {
                        // On first leaving the sphere the side is flipped, so a drag past the rim
                        // continues on the other side.
                        if (!onEdge)
                        {
                            isFacingCamera = !isFacingCamera ;
                            onEdge = true;
                        }

                    }



                }






                /// <summary>
                /// Builds the arrow's world matrix from the light direction: rotation toward the
                /// direction, translation to lookAt − direction × radius, and scaling applied
                /// first. With the look-at at the origin, direction (0, 0, 1) and radius 10 the
                /// arrow sits at (0, 0, −10).
                /// </summary>
                public void Render(float circleRadius, float scaleForArrow)
                {
                    if (! Enabled)
                    {
                        return ;
                    }


                    Vector3 lightDir = lightManager.graphicWindow.lights[index].Direction ;
                   
                    // An empty direction draws nothing and zeroes the matrix so IsUnderCursor
                    // skips this light.
                    if (lightDir != Vector3.Empty)
                    {
                        // The translation is put together with the rotation.
                        Matrix rotationMatrix = My3DUtil.CreateDirectionalMatrix(lightDir);

                        Vector3 translationVec =
                            lightManager.graphicWindow.vEyeLookAtPt - lightDir * circleRadius ;

                        rotationMatrix.M41 = translationVec.X;
                        rotationMatrix.M42 = translationVec.Y;
                        rotationMatrix.M43 = translationVec.Z;

                        rotationMatrix
                            = Matrix.Scaling(scaleForArrow, scaleForArrow, scaleForArrow) * rotationMatrix;


                        Material material = new Material();
                        int brightness ;

                        float brightnessValue = 
                            lightManager.graphicWindow.lights[index].Diffuse.GetBrightness() ;
                        // Brightness 0.5 gives (int)(127.5 + 0.5) = 128, giving a grey material of
                        // that level; values are capped at 255.
                        brightness = (int) (brightnessValue * 255 + 0.5f) ; 
                        if (brightness > 255)
                        {
                            brightness = 255 ;
                        }
                       
                        material.Diffuse = Color.FromArgb(brightness, brightness, brightness);

                        material.Ambient = material.Diffuse;

                        // A hovered arrow is drawn as wireframe and the previous fill mode is
                        // restored afterwards.
                        FillMode fillMode = lightManager.graphicWindow.device.RenderState.FillMode;

                        if (underCursor)
                        {
                            lightManager.graphicWindow.device.RenderState.FillMode = FillMode.WireFrame;
                        }
                        else
                        {
                            lightManager.graphicWindow.device.RenderState.FillMode = FillMode.Solid;
                        }


                        lightManager.arrow.Render(rotationMatrix, false, material, true);
                        lightManager.graphicWindow.device.RenderState.FillMode = fillMode;
                        // The drawn matrix is kept for hit testing and dragging.
                        this.matrix = rotationMatrix;

                    }
                    else
                    {
                        matrix = Matrix.Zero;
                    }
                }


            }


        }

    #endregion
    }

}
