namespace LanlaNor.AnimationPlay
{
    #region "using" clauses
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Microsoft.DirectX.Direct3D;
    using Microsoft.DirectX;
    using Microsoft.DirectX.DirectInput;
    using Microsoft.DirectX.DirectSound;
    using Microsoft.Win32;
    using System.Collections;
    using System.ComponentModel;
    using LanlaNor;
    #endregion

    public partial class AnimationPlayGraphicWindow : BaseGraphicWindow
    {
        #region "Private Fields"

        #region Field Declarations

        /// <summary>
        /// Scaled clock passed to every character's Update; FrameMove adds appTimeModifier times
        /// the real step since appTimeSave, so a modifier of 0.5 and a 0.04 s frame advance it by
        /// 0.02.
        /// </summary>
        private float localAppTime;
        /// <summary>
        /// The appTime seen on the previous FrameMove; its difference from the current appTime is
        /// the real length of the frame.
        /// </summary>
        private float appTimeSave;
        /// <summary>
        /// Half the edge of the cube, before scaling by VolumeScale, outside which UpdateCharacters
        /// pauses a character; with VolumeScale 2 the limit is ±6000 on each axis.
        /// </summary>
        private float boundarySizeDefault = 3000.0f;
        /// <summary>
        /// Multiplier applied to the real frame step before it is added to localAppTime; 1 plays at
        /// real speed.
        /// </summary>
        private float appTimeModifier = 1.0f;
        /// <summary>
        /// Set by SetAppTimeModifier together with speedModifier and each character's own
        /// appTimeModifier.
        /// </summary>
        private float appTimeModifierForIndividualObject = 1.0f;
        // objects that location not in boundary will be paused

        private ViewControlManager viewControlManager;
        private LightManager lightManager;
        private int[] globalCustomColors;

        /// <summary>
        /// Panels in registration order; InitializeDeviceObjects and Render walk this list, so a
        /// panel missing from it is neither given the device nor drawn. The view control and light
        /// managers are not in it and are driven separately.
        /// </summary>
        private ArrayList controlPanels = new ArrayList();

        private AnimationControlManager animationControlManager;
        private ObjectManipulateManager objectManipulateManager;
        private MiscControlPanelV miscControlPanelV;
        private MiscControlPanelH miscControlPanelH;
        private ObjectListBox objectListBox;

        /// <summary>
        /// Cursors are loaded from .cur files in the constructor, each falling back to a stock
        /// cursor when its file cannot be loaded.
        /// </summary>
        private Cursor arrowCursor;
        private Cursor normalCursor;
        private Cursor mouseUpCursor;
        private Cursor rotateViewCursor;
        private Cursor adVanceRotateViewCursor;
        private Cursor panViewCursor;
        private Cursor zoomViewCursor;
        private Cursor includeCursor;
        private Cursor pickObjectCursor;
        private Cursor setDestPtCursor;
        private Cursor lightAdjCursor;

        private bool isCursorHoveringControlUnits;
        private bool isCursorHoveringAffectAllSpot;
        /// <summary>
        /// When true and a character is selected, FrameMove takes the eye, look-at point and up
        /// vector from that character's camera setting instead of the free camera.
        /// </summary>
        private bool viewFromAttachingCamera = false;
        /// <summary>
        /// appTime at which a camera transition began; a positive value means FrameMove is still
        /// easing toward the attached camera, and FrameMove sets it to 0 once the transition is
        /// over.
        /// </summary>
        private float viewFromAttachingCameraEnableTime;
        /// <summary>
        /// Length of a camera transition in appTime units; elapsed time divided by this gives
        /// progress from 0 to 1.
        /// </summary>
        private float viewShiftingDurationTime = 1.0f;
        /// <summary>
        /// View matrix at the start of a camera transition, used as the start of the interpolation.
        /// </summary>
        private Matrix viewMatrixSave;
        /// <summary>
        /// Eye-to-look-at distance at the start of a transition, blended linearly toward the target
        /// camera's distance.
        /// </summary>
        private float lookAtPtToEyeLengthSave;

        /// <summary>
        /// The characters on stage; FrameMove and UpdateCharacters iterate playSet.characters every
        /// frame.
        /// </summary>
        private CharacterPlaySet playSet = new CharacterPlaySet();
        /// <summary>
        /// MasterCharacterInfo objects updated each frame with the same localAppTime, but not
        /// checked against the boundary or turned toward targets.
        /// </summary>
        private ArrayList extraCharacterInfos = new ArrayList();

        private bool changingAnimation;
        private bool pausingAnimation;
        private bool pausingAllAnimations;
        private bool resumingAnimation;
        private bool resumingAllAnimations;
        /// <summary>
        /// Starts true; when it is set false, the next FrameMove clears the affect-all flag, sets
        /// it back to true and calls ChangeAnimation once.
        /// </summary>
        private bool animationChanged = true;

        private Key currentPressedAnimationKey;

        private AnimationInfo.PlayStyle selectedAnimationPlayStyle;

        /// <summary>
        /// Each manual turn or move direction has a flag and a saved appTime; UpdateCharacters uses
        /// the time since the save as the step and then stores the current appTime, so a held key
        /// moves the character by real elapsed time.
        /// </summary>
        private float turningAnimationCCWTimeSave;
        /// <summary>
        /// Weight passed to RotateAnimation and MoveAnimation for every manual turn and move of the
        /// selected character.
        /// </summary>
        private float animationManupulateWeight = 1.0f;
        private bool turningAnimationCCW;
        private float turningAnimationCWTimeSave;
        private bool turningAnimationCW;
        private float moveAnimationUpTimeSave;
        private bool movingAnimationUp;
        private bool movingAnimationInScreenDirection;
        private bool movingAnimationInWorldUpDownDirection;
        private float moveAnimationDownTimeSave;
        private bool movingAnimationDown;
        private float moveAnimationLeftTimeSave;
        private bool movingAnimationLeft;
        private float moveAnimationRightTimeSave;
        private bool movingAnimationRight;
        private bool spaceKeyDown;

        /// <summary>
        /// Stays null when creating the keyboard device fails in the constructor.
        /// </summary>
        private Microsoft.DirectX.DirectInput.Device keyBoardInputDevice = null;
        /// <summary>
        /// Filled by SetAnimationKeys with A to Z, so index 0 is A and index 25 is Z.
        /// </summary>
        private Key[] animationKeys = new Key[26];

        /// <summary>
        /// Created with the field; the constructor sets its cooperative level to Priority against
        /// the main form.
        /// </summary>
        private Microsoft.DirectX.DirectSound.Device soundDevice = new Microsoft.DirectX.DirectSound.Device();
        private GraphicsFont drawingFont = null;
        /// <summary>
        /// When non-null, RenderObjects draws a yellow glow with alpha 50 around this character.
        /// </summary>
        private CharacterObject highlightedCharacterObject = null;
        /// <summary>
        /// Written through SelectedCharacterObject so the animation panel and the object list stay
        /// in step with it.
        /// </summary>
        private CharacterObject selectedCharacterObject = null;
        /// <summary>
        /// Acts only on a switch from false to true: it records the start time, the current view
        /// matrix and the current eye-to-look-at distance for FrameMove to ease from. Assigning
        /// false does nothing, so ResetView clears the field directly.
        /// </summary>
        private bool ViewFromAttachingCamera
        {
            set
            {
                if (value == true && value != viewFromAttachingCamera)
                {
                    viewFromAttachingCameraEnableTime = appTime;
                    viewMatrixSave = GetViewMatrix(vEyePt, vEyeLookAtPt, vEyeUp);
                    lookAtPtToEyeLengthSave = ((vEyeLookAtPt - vEyePt).Length());
                    viewFromAttachingCamera = value;
                }
            }
        }

        /// <summary>
        /// Stores the selection and passes its characterInfo to the animation panel and its name to
        /// the object list, or clears both when the value is null.
        /// </summary>
        private CharacterObject SelectedCharacterObject
        {
            set
            {
                // Restarts the camera transition from the current view only when the attached
                // camera is on and the selection moves between two different non-null characters,
                // so the camera glides to the new one; selecting the first character or clearing
                // the selection leaves the timer alone.
                if (viewFromAttachingCamera && value != null
                    && selectedCharacterObject != null && value != selectedCharacterObject)
                {
                    viewFromAttachingCameraEnableTime = appTime;
                    viewMatrixSave = GetViewMatrix(vEyePt, vEyeLookAtPt, vEyeUp);
                    lookAtPtToEyeLengthSave = ((vEyeLookAtPt - vEyePt).Length());
                }

                selectedCharacterObject = value;

                if (value != null)
                {
                    animationControlManager.CharacterInfo = value.characterInfo;
                    objectListBox.SetSelected(value.characterInfo.characterName);
                }
                else
                {
                    objectListBox.SetSelected(null);
                    animationControlManager.CharacterInfo = null;
                }
            }
        }

        /// <summary>
        /// Real application time at the moment the interface was disabled.
        /// </summary>
        private float appTimeAtPaused;
        private bool interfaceDisabled;
        /// <summary>
        /// Acts only when the value changes. Disabling records the real time; enabling adds the
        /// pause start minus the current time to appTimeOffSet, for example disabled at 10 and
        /// enabled at 14 adds -4, and then adds the resulting appTimeOffSet to the camera
        /// transition start. Sound follows the same flag and a redraw is requested either way.
        /// </summary>
        private bool InterfaceDisabled
        {
            set
            {
                if (value != interfaceDisabled)
                {
                    if (value == true && interfaceDisabled == false)
                        appTimeAtPaused = DXUtil.Timer(DirectXTimer.GetApplicationTime);
                    else
                    {
                        appTimeOffSet += (appTimeAtPaused - DXUtil.Timer(DirectXTimer.GetApplicationTime));
                        viewFromAttachingCameraEnableTime += appTimeOffSet;
                    }

                    interfaceDisabled = value;
                    soundDisabled = value;
                    UpdateView();
                }
            }
        }

        private Microsoft.DirectX.DirectInput.Device mouseInputDevice;
        /// <summary>
        /// Polls input through GrabData_Tick at a 1 ms interval; it stays disabled until
        /// InitializeDeviceObjects.
        /// </summary>
        private System.Windows.Forms.Timer grabData;
        private Jukebox jukebox;

        #endregion Field Declarations

        #endregion "Private Fields"

        #region "Constructor"

        /// <summary>
        /// The order matters: registryPath is built just before RetrieveCustomSettings, which does
        /// nothing while registryPath is null.
        /// </summary>
        public AnimationPlayGraphicWindow(BaseAppForm mainForm, Control ourRenderTarget,
            string ProdName, string Version)
            :
            base(mainForm, ourRenderTarget)
        {
            this.isMainWindow = true;
            this.prodName = ProdName;
            this.prodVersion = Version;

            // Colour the back buffer is cleared to in Render.
            this.sceneWindowBackColor = Color.DeepSkyBlue;

            // Instantiate control panels.
            viewControlManager = new ViewControlManager(this);
            lightManager = new LightManager(this);
            animationControlManager = new AnimationControlManager(this);
            objectManipulateManager = new ObjectManipulateManager(this);
            miscControlPanelV = new MiscControlPanelV(this);
            miscControlPanelH = new MiscControlPanelH(this);
            objectListBox = new ObjectListBox(this);

            // Register them to control panel list.
            controlPanels.Add(animationControlManager);
            controlPanels.Add(objectManipulateManager);
            controlPanels.Add(miscControlPanelV);
            controlPanels.Add(miscControlPanelH);
            controlPanels.Add(objectListBox);

            // set cursors
            try
            {
                // Each cursor is loaded in its own try, so one missing file falls back to its
                // stock cursor without affecting the others.
                arrowCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\Arrow.cur");
            }
            catch
            {
                arrowCursor = Cursors.Arrow;
            }
            try
            {
                rotateViewCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\rotationViewCursor.cur");
            }
            catch
            {
                rotateViewCursor = Cursors.Arrow;
            }
            // The advanced rotate cursor shares the same Cursor object as the plain rotate cursor.
            adVanceRotateViewCursor = rotateViewCursor;

            try
            {
                panViewCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\panViewCursor.cur");
            }
            catch
            {
                panViewCursor = Cursors.Arrow;
            }

            try
            {
                zoomViewCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\zoomViewCursor.cur");
            }
            catch
            {
                zoomViewCursor = Cursors.Arrow;
            }
            try
            {
                includeCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\includeCursor.cur");
            }
            catch
            {
                includeCursor = Cursors.Cross;
            }

            try
            {
                setDestPtCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\setDestPtCursor.cur");
            }
            catch
            {
                setDestPtCursor = Cursors.Cross;
            }
            try
            {
                pickObjectCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\pickObjectCursor.cur");
            }
            catch
            {
                pickObjectCursor = Cursors.Hand;
            }
            try
            {
                lightAdjCursor = new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\lightAdjCursor.cur");
            }
            catch
            {
                lightAdjCursor = Cursors.Arrow;
            }
            // The render target starts with the arrow cursor, which is also the cursor restored
            // after a mouse release.
            normalCursor = arrowCursor;
            mouseUpCursor = normalCursor;
            RenderTarget.Cursor = normalCursor;

            // The floor's device objects are only created later in InitializeDeviceObjects.
            floor = new AnimationDesign.Floor(this);
            soundManager = new AnimationDesign.SoundManager(mainForm, this);

            // The font needs the device too and is initialized in InitializeDeviceObjects.
            drawingFont = new GraphicsFont("Arial", System.Drawing.FontStyle.Bold);   // Init the font
            enumerationSettings.AppUsesDepthBuffer = true;

            // Device for keyboard input
            try
            {
                keyBoardInputDevice = new Microsoft.DirectX.DirectInput.Device(SystemGuid.Keyboard);
            }
            catch
            {
                MessageBox.Show("Unable to create key board input device.");
                // Without a keyboard device construction still continues, so the timer, jukebox,
                // key table and settings are set up.
            }

            // Device for mouse input
            try
            {
                // On failure a message is shown and mouseInputDevice is left null.
                mouseInputDevice = new Microsoft.DirectX.DirectInput.Device(SystemGuid.Mouse);
            }
            catch
            {
                MessageBox.Show("Unable to create key board input device.");
            }


            // The keyboard is held exclusively while the main form is in the foreground; the mouse
            // is non-exclusive, so other windows keep receiving it.
            CooperativeLevelFlags keyBoardFlags = CooperativeLevelFlags.Exclusive;
            keyBoardFlags |= CooperativeLevelFlags.Foreground;
            CooperativeLevelFlags mouseFlags = CooperativeLevelFlags.NonExclusive;
            mouseFlags |= CooperativeLevelFlags.Foreground;

            try
            {
                // Both levels are set in one try, so if the keyboard call throws the mouse level
                // is not set; any exception is swallowed and construction goes on.
                keyBoardInputDevice.SetCooperativeLevel(this.mainForm, keyBoardFlags);
                mouseInputDevice.SetCooperativeLevel(this.mainForm, mouseFlags);
            }
            catch
            {
            }

            grabData = new System.Windows.Forms.Timer();
            grabData.Interval = 1;
            grabData.Tick += new EventHandler(this.GrabData_Tick);
            grabData.Enabled = false;

            // Priority level lets the application set the primary buffer format in DirectSound.
            soundDevice.SetCooperativeLevel(this.mainForm, CooperativeLevel.Priority);

            jukebox = new Jukebox();
            jukebox.IsPlay = false;
            // The jukebox plays the songs in Media\Music.
            try
            {
                // Every file in the folder is added whatever its type; if the folder is missing
                // the exception is swallowed and the jukebox stays empty.
                foreach (string song in System.IO.Directory.GetFiles(Application.StartupPath + "\\Media\\Music"))
                {
                    jukebox.AddSong(song);
                }
            }
            catch { }

            // A depth buffer of at least 16 bits is required.
            base.MinDepthBits = 16;
            base.MinStencilBits = 4;	// We need at least 4 stencil bits to render shadows

            SetAnimationKeys();

            // The path holds the product name and version, so each version keeps its own settings
            // under the Player key.
            registryPath = "Software\\DigitalFossils\\" + this.prodName + "\\v " + this.prodVersion + "\\Player";

            RetrieveCustomSettings();
        }

        #endregion "Constructor"

        #region custom settings
        /// <summary>
        /// Calls the base save first, then writes the five AddCharacterForm node texts under
        /// registryPath in LocalMachine. Failing to create the key, or any failed write, is
        /// swallowed; the key is closed whenever it was opened.
        /// </summary>
        protected override void SaveCustomSettings()
        {
            base.SaveCustomSettings();
            if (registryPath != null)
            {
                RegistryKey rkMachine = null;
                try
                {
                    rkMachine = Registry.LocalMachine.CreateSubKey(registryPath);
                    try
                    {
                        rkMachine.SetValue("characterRootNodeTextMod", AddCharacterForm.characterRootNodeTextSave);
                        rkMachine.SetValue("characterTypeNodeTextMod", AddCharacterForm.characterTypeNodeTextSave);
                        rkMachine.SetValue("characterGroupNodeTextMod", AddCharacterForm.characterGroupNodeTextSave);
                        rkMachine.SetValue("characterNodeTextMod", AddCharacterForm.characterNodeTextSave);
                        rkMachine.SetValue("characterMeshNodeTextMod", AddCharacterForm.characterMeshNodeTextSave);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                    // nothing catch, execute next code
                }
                if (rkMachine != null)
                {
                    rkMachine.Close();
                }
            }
        }

        /// <summary>
        /// Calls the base retrieve, then reads the five node texts back into AddCharacterForm only
        /// when the stored Initialized value is "True". If the key does not exist, OpenSubKey
        /// returns null and the following GetValue throws into the outer catch, so the static
        /// defaults are kept.
        /// </summary>
        protected override void RetrieveCustomSettings()
        {
            base.RetrieveCustomSettings();

            if (registryPath != null)
            {
                RegistryKey rkMachine = null;
                try
                {
                    rkMachine = Registry.LocalMachine.OpenSubKey(registryPath);
                    // The third argument makes the comparison ignore case; a missing Initialized
                    // value is null and never compares equal.
                    if (string.Compare("True", (string)rkMachine.GetValue("Initialized"), true) == 0)
                    {
                        try
                        {
                            AddCharacterForm.characterRootNodeTextSave = (string)rkMachine.GetValue("characterRootNodeTextMod");
                            AddCharacterForm.characterTypeNodeTextSave = (string)rkMachine.GetValue("characterTypeNodeTextMod");
                            AddCharacterForm.characterGroupNodeTextSave = (string)rkMachine.GetValue("characterGroupNodeTextMod");
                            AddCharacterForm.characterNodeTextSave = (string)rkMachine.GetValue("characterNodeTextMod");
                            AddCharacterForm.characterMeshNodeTextSave = (string)rkMachine.GetValue("characterMeshNodeTextMod");
                        }
                        catch
                        {
                        }

                    }
                }
                catch
                {
                    // nothing catch, execute next code
                }
            }
        }
        #endregion

        #region "Public Methods"

        #region "Public Methods - Invokded Statement in Form1"

        /// <summary>
        /// Turning lights on rebuilds the default lighting and turning them off removes every
        /// light; either way a redraw is requested.
        /// </summary>
        private void SetLighting(bool on)
        {
            if (on == true)                // User wants to use lights
                lightManager.Initialize();                // Setup default lighting
            else                        // Turn off lighting
                lightManager.Clear();            // Clear all lights

            UpdateView();
        }

        #endregion "Public Methods - Invokded Statement in Form1"

        #region "Public Methods - Invokded by Other Methods"

        /// <summary>
        /// Fixed table from index to letter key, filled once from the constructor.
        /// </summary>
        private void SetAnimationKeys()
        {
            animationKeys[0] = Key.A;
            animationKeys[1] = Key.B;
            animationKeys[2] = Key.C;
            animationKeys[3] = Key.D;
            animationKeys[4] = Key.E;
            animationKeys[5] = Key.F;
            animationKeys[6] = Key.G;
            animationKeys[7] = Key.H;
            animationKeys[8] = Key.I;
            animationKeys[9] = Key.J;
            animationKeys[10] = Key.K;
            animationKeys[11] = Key.L;
            animationKeys[12] = Key.M;
            animationKeys[13] = Key.N;
            animationKeys[14] = Key.O;
            animationKeys[15] = Key.P;
            animationKeys[16] = Key.Q;
            animationKeys[17] = Key.R;
            animationKeys[18] = Key.S;
            animationKeys[19] = Key.T;
            animationKeys[20] = Key.U;
            animationKeys[21] = Key.V;
            animationKeys[22] = Key.W;
            animationKeys[23] = Key.X;
            animationKeys[24] = Key.Y;
            animationKeys[25] = Key.Z;
        }

        /// <summary>
        /// True only when the given pack is the one the floor uses; null always returns false.
        /// </summary>
        protected override bool UsingTexturePack(TextureContainerCharacter.TexturePack txPack)
        {
            if (txPack != null && floor.texturePack == txPack)
                return true;

            return false;
        }
        #endregion "Public Methods - Invokded by Other Methods"

        #region "Public Methods - Calledback by DirectX Sample Code"

        /// <summary>
        /// Every device and format combination is accepted.
        /// </summary>
        protected override bool ConfirmDevice(Microsoft.DirectX.Direct3D.Caps caps, VertexProcessingType vertexProcessingType,
            Microsoft.DirectX.Direct3D.Format adapterFormat, Microsoft.DirectX.Direct3D.Format backBufferFormat)
        {
            // If using vs or ps, you need to check the caps to make sure they support what you need here
            return true;
        }

        protected override void OneTimeSceneInitialization()
        {
        }

        /// <summary>
        /// Starts input polling and acquires both devices, ignoring acquire failures. Any failure
        /// while fitting the view or initializing the panels, floor or font is turned into a
        /// MediaNotFoundException, reported as a must-exit error and then thrown again.
        /// </summary>
        protected override void InitializeDeviceObjects()
        {
            grabData.Enabled = true;
            try
            {
                keyBoardInputDevice.Acquire();
                mouseInputDevice.Acquire();
            }
            catch { }

            try
            {
                // The best-fit view is set before the panels get the device.
                viewControlManager.SetBestFitView();
                foreach (BaseControl ctrlPanel in controlPanels)
                    ctrlPanel.InitializeDeviceObjects(device);

                floor.InitializeDeviceObjects(device);

                drawingFont.InitializeDeviceObjects(device);
            }
            catch
            {
                MediaNotFoundException mnfe = new MediaNotFoundException();
                HandleSampleException(mnfe, ApplicationMessage.ApplicationMustExit);
                throw mnfe;
            }
        }

        protected override void RestoreDeviceObjects(PresentTarget presentTarget)
        {
            // DirectX exceptions are suppressed for the base restore only and turned back on
            // afterwards.
            DirectXException.IgnoreExceptions();
            base.RestoreDeviceObjects(presentTarget);

            DirectXException.EnableExceptions();
        }

        /// <summary>
        /// Scales the near and far planes by the ratio of the new to the old volume scale; near 1
        /// and far 1000 with the scale going from 1 to 2 give 2 and 2000, and the projection is
        /// rebuilt with the same view angle.
        /// </summary>
        protected override void OnVolumeScaleChanged(float vlomeScalePrev, float volumeScaleCurrent)
        {
            float nearViewPlanePosCurrent = nearViewPlanePos * volumeScaleCurrent / vlomeScalePrev;
            float farViewPlanePosCurrent = farViewPlanePos * volumeScaleCurrent / vlomeScalePrev;
            SetProjectionMatrix(nearViewPlanePosCurrent, farViewPlanePosCurrent, eyeViewAngle);

            base.OnVolumeScaleChanged(vlomeScalePrev, volumeScaleCurrent);
        }

        protected override void OnClosing(object sender, CancelEventArgs e)
        {
            // The floor's dialog is closed before the base closing logic runs.
            floor.CloseDialogForm();
            base.OnClosing(sender, e);
        }

        /// <summary>
        /// Does not draw; it sets canRenderOnce on the main form, which therefore has to be an
        /// AnimationPlayForm or the cast throws.
        /// </summary>
        public override void UpdateView()
        {
            ((AnimationPlayForm)mainForm).canRenderOnce = true;
        }

        /// <summary>
        /// Public entry point that runs one FrameMove for the main form.
        /// </summary>
        public void AdvanceGraphicFrame()
        {
            FrameMove();
        }

        protected override void FrameMove()
        {

            // With appTimeModifier 2 and appTime going from 5.00 to 5.05, localAppTime grows by
            // 0.1.
            localAppTime += appTimeModifier * (appTime - appTimeSave);
            appTimeSave = appTime;

            // Process Keyboard
            // Down pressed
            if (!interfaceDisabled)
            {
                // Everything in this block, the view matrix included, is skipped while the
                // interface is disabled, so the scene holds still.
                PauseAnimation();
                ResumeAnimation();

                // A false flag means a change was requested; it is consumed here so
                // ChangeAnimation runs once per request.
                if (animationChanged == false)
                {
                    SetFlagAffectAll(false);

                    animationChanged = true;
                    ChangeAnimation();
                }

                if (playSet != null && playSet.characters != null)
                {

                    foreach (CharacterObject sceneObject in playSet.characters)
                    {
                        // Each character gets a chance to pick a random animation on every frame.
                        sceneObject.characterInfo.RandomSelectAnimations();
                    }
                }

                UpdateCharacters();

                // Update the music player
                if (jukebox.IsPlay)
                {
                    // Play is called on every frame while the jukebox is on; Stop is called once,
                    // when it is off and not already stopped.
                    jukebox.Play();
                }
                else
                {
                    if (!jukebox.IsStoped)
                        jukebox.Stop();
                }

                // Set up the view matrix.
                if (viewFromAttachingCamera && selectedCharacterObject != null
                    && selectedCharacterObject.characterInfo != null && selectedCharacterObject.characterInfo.character != null)
                {
                    // The character's camera-holding matrix places the stored camera, which is
                    // kept in the character's own mesh space.
                    Matrix characterWorldMatrix = selectedCharacterObject.GetCameraHoldingMatrix(true);
                    // The first time a character is viewed with no camera setting, a default is
                    // created: the eye at (-3, 1, 0) times 2 times the object radius, so radius 5
                    // gives (-30, 10, 0), looking at the mesh origin. The up vector is found in
                    // world space and brought back into mesh space with the inverse matrix, so the
                    // stored setting moves with the character.
                    if (selectedCharacterObject.characterInfo.cameraSetting == null)
                    {
                        Vector3 cameraPointInMeshSpace = new Vector3(-3.0f, 1.0f, 0.0f) * 2.0f
                            * selectedCharacterObject.characterInfo.character.ObjectRadius;
                        Vector3 lookatPointInMeshSpace = Vector3.Empty;

                        Vector3 cameraPointOutWorldSpace = Vector3.TransformCoordinate(cameraPointInMeshSpace, characterWorldMatrix);
                        Vector3 lookatPointOutWorldSpace = Vector3.TransformCoordinate(lookatPointInMeshSpace, characterWorldMatrix);
                        Vector3 eyeUpVector = CursorClerk.GetEyeUpVector(cameraPointOutWorldSpace, lookatPointOutWorldSpace,
                            new Vector3(0.0f, 1.0f, 0.0f), vFixedEyeUp);
                        Vector3 eyeUpVectorInMeshSpace = Vector3.TransformNormal(eyeUpVector, Matrix.Invert(characterWorldMatrix));
                        selectedCharacterObject.characterInfo.cameraSetting =
                            new CharacterInfo.CameraSetting(cameraPointInMeshSpace, lookatPointInMeshSpace, eyeUpVectorInMeshSpace);
                    }

                    // Set up the view matrix.
                    Vector3 vEyePoint = Vector3.TransformCoordinate(selectedCharacterObject.characterInfo.cameraSetting.vEyePoint, characterWorldMatrix);
                    // The stored setting is taken into world space each frame; the up vector uses
                    // TransformNormal, so the character's translation does not affect it.
                    Vector3 vLookatPoint = Vector3.TransformCoordinate(selectedCharacterObject.characterInfo.cameraSetting.vLookatPoint, characterWorldMatrix);
                    Vector3 vUpVector = Vector3.TransformNormal(selectedCharacterObject.characterInfo.cameraSetting.vEyeUpVector, characterWorldMatrix);

                    // A positive start time means a transition is running; otherwise the eye
                    // follows the character's camera exactly.
                    if (viewFromAttachingCameraEnableTime > 0.0f)
                    {
                        // Progress is the elapsed time over the duration: a start of 10, a current
                        // time of 10.5 and a duration of 1 give 0.5. Above 1 the transition ends,
                        // that frame keeps the previous eye values, and later frames take the
                        // direct branch.
                        float elapseTime = (appTime - viewFromAttachingCameraEnableTime) / viewShiftingDurationTime;
                        if (elapseTime > 1.0f)
                            viewFromAttachingCameraEnableTime = 0.0f; // stop
                        else
                        {
                            float timeTakenToAccele = 0.2f;
                            float timeTakenDeAccele = 0.08f;
                            float timeTakenDeAccele1 = 0.2f;
                            float timeTakenAccele1 = 0.08f;

                            // The raw progress is reshaped by GetSoftedElapseTime with the four
                            // timing constants, and the result is capped at 1.
                            elapseTime = My3DUtil.GetSoftedElapseTime(elapseTime, true, true, true, true, timeTakenToAccele, timeTakenDeAccele, timeTakenDeAccele1, timeTakenAccele1);
                            float timeValue = Math.Min(1.0f, elapseTime);

                            Matrix matvEnd = GetViewMatrix(vEyePoint, vLookatPoint, vUpVector);

                            // Blends from the view saved at the start of the transition to the
                            // view of the character's camera.
                            Matrix matvInterputed = My3DUtil.InterpulateBetween2Matrices(viewMatrixSave, matvEnd, timeValue, false);

                            // Measured from the character camera's target eye and look-at points.
                            // It is blended against the saved length so the
                            // distance to the look-at point changes smoothly as well.
                            float eyePtToLookAtPtLength = (vLookatPoint - vEyePoint).Length();

                            // A saved distance of 100, a target of 40 and timeValue 0.25 give 0.75
                            // × 100 + 0.25 × 40 = 85.
                            float eyePtToLookAtPtLengthCurrent = (1 - timeValue) * lookAtPtToEyeLengthSave + timeValue * eyePtToLookAtPtLength;

                            // Rows 4, 2 and 3 of the blended matrix are taken as the look-at
                            // point, the up vector and the viewing direction; the eye is placed
                            // the blended distance back from the look-at point along that
                            // direction.
                            vEyeLookAtPt = new Vector3(matvInterputed.M41, matvInterputed.M42, matvInterputed.M43);
                            vEyeUp = new Vector3(matvInterputed.M21, matvInterputed.M22, matvInterputed.M23);
                            vEyePt = vEyeLookAtPt - eyePtToLookAtPtLengthCurrent * new Vector3(matvInterputed.M31, matvInterputed.M32, matvInterputed.M33);
                            UpdateView();
                        }
                    }
                    else
                    {
                        vEyePt = vEyePoint;
                        vEyeLookAtPt = vLookatPoint;
                        vEyeUp = vUpVector;
                    }
                }

                // A left-handed view is built from whichever eye values are current, those of the
                // free camera or those of the attached one.
                matView = Matrix.LookAtLH(vEyePt, vEyeLookAtPt, vEyeUp);

                // Set up the view matrix.
                device.Transform.View = matView;
                // Set device matrices
                device.Transform.Projection = matProj; // This one should be okay in FrameMove
            }
        }

        /// <summary>
        /// Applies held-key turns and moves to the selected character, updates every character and
        /// extra info with localAppTime, pauses characters outside the boundary, and turns
        /// characters toward their target points. The manual steps use real appTime, so
        /// appTimeModifier does not change their speed.
        /// </summary>
        private void UpdateCharacters()
        {
            // for current select object
            if (selectedCharacterObject != null)
            {
                // for current appTime
                // ensure that the same appTime is used in every cases
                float currentAppTime = appTime;

                // Turning animation ccw
                if (turningAnimationCCW || turningAnimationCW)
                {
                    // A manual turn only applies when the play set has at least one character.
                    if (playSet.characters.Count > 0)
                    {
                        float elapsedTime;
                        // When both directions are set, the counter-clockwise one wins and only
                        // its saved time is updated.
                        if (turningAnimationCCW)
                        {
                            elapsedTime = currentAppTime - turningAnimationCCWTimeSave;
                            // save appTime
                            turningAnimationCCWTimeSave = currentAppTime;
                        }
                        else
                        {
                            elapsedTime = currentAppTime - turningAnimationCWTimeSave;
                            // save appTime
                            turningAnimationCWTimeSave = currentAppTime;
                        }

                        selectedCharacterObject.characterInfo.RotateAnimation(elapsedTime, turningAnimationCCW, animationManupulateWeight);
                    }
                }

                // Each direction is checked separately, so up and left held together both move the
                // character in the same frame.
                if (movingAnimationUp)
                {
                    float elapsedTime = currentAppTime - moveAnimationUpTimeSave;
                    // save appTime
                    moveAnimationUpTimeSave = currentAppTime;
                    selectedCharacterObject.characterInfo.MoveAnimation(elapsedTime, (int)MoveModifierLiteral.up, animationManupulateWeight, movingAnimationInScreenDirection, movingAnimationInWorldUpDownDirection);
                }

                if (movingAnimationDown)
                {
                    float elapsedTime = currentAppTime - moveAnimationDownTimeSave;
                    // save appTime
                    moveAnimationDownTimeSave = currentAppTime;
                    selectedCharacterObject.characterInfo.MoveAnimation(elapsedTime, (int)MoveModifierLiteral.down, animationManupulateWeight, movingAnimationInScreenDirection, movingAnimationInWorldUpDownDirection);
                }

                if (movingAnimationLeft)
                {
                    float elapsedTime = currentAppTime - moveAnimationLeftTimeSave;
                    // save appTime
                    moveAnimationLeftTimeSave = currentAppTime;
                    selectedCharacterObject.characterInfo.MoveAnimation(elapsedTime, (int)MoveModifierLiteral.left, animationManupulateWeight, movingAnimationInScreenDirection, movingAnimationInWorldUpDownDirection);
                }

                if (movingAnimationRight)
                {
                    float elapsedTime = currentAppTime - moveAnimationRightTimeSave;
                    // save appTime
                    moveAnimationRightTimeSave = currentAppTime;
                    selectedCharacterObject.characterInfo.MoveAnimation(elapsedTime, (int)MoveModifierLiteral.right, animationManupulateWeight, movingAnimationInScreenDirection, movingAnimationInWorldUpDownDirection);
                }
            }

            // for all objects
            foreach (CharacterObject scObject in playSet.characters)
            {
                // Characters advance on localAppTime, so the global speed modifier changes their
                // playback.
                scObject.characterInfo.Update(localAppTime, this, false);
            }

            foreach (MasterCharacterInfo scObject in extraCharacterInfos)
            {
                scObject.Update(localAppTime, this, false);
            }

            // Pause aniamtion objects outside of boundary
            foreach (CharacterObject scObject in playSet.characters)
            {
                Vector3 vInPos = scObject.characterInfo.character.ObjectPosition;

                // With the default 3000 and VolumeScale 0.5 the limit is ±1500, so a character at
                // X = 1600 is paused; Pause is called again on every frame it stays outside.
                float boundarySize = boundarySizeDefault * VolumeScale;
                if (vInPos.X < -boundarySize || vInPos.X > boundarySize || vInPos.Y < -boundarySize
                    || vInPos.Y > boundarySize || vInPos.Z < -boundarySize || vInPos.Z > boundarySize)
                {
                    scObject.characterInfo.Pause();
                }
            }

            // turn objects
            foreach (CharacterObject scObject in playSet.characters)
            {
                // Only characters that have a turning target, a loaded character and are not
                // paused are turned.
                if (scObject.hasTurningTarget && scObject.characterInfo.character != null && scObject.characterInfo.Paused == false)
                {
                    Vector3 currerntEndLoct = scObject.characterInfo.character.ObjectPosition;
                    Vector3 headingVector = scObject.characterInfo.character.ObjectFacingDirection;
                    // Heading and aim are flattened onto the horizontal plane, so turning is about
                    // the vertical axis only.
                    headingVector.Y = 0.0f;

                    Vector3 aimingVector = scObject.vTurningTargetPoint - currerntEndLoct;
                    aimingVector.Y = 0.0f;

                    // A zero vector, such as a target straight above or below, has no direction to
                    // normalize, so turning is skipped for that frame.
                    if (aimingVector != Vector3.Empty && headingVector != Vector3.Empty)
                    {
                        // get axial rotating vector
                        // Normalize vectors
                        aimingVector.Normalize();
                        headingVector.Normalize();

                        // How far off are we?
                        float fDot = Vector3.Dot(aimingVector, headingVector);

                        // Rounding can push the dot product just past ±1, where Math.Acos returns
                        // NaN, so the value is clamped.
                        if (Math.Abs(fDot) > 1.0f)
                            fDot = (float)(Math.Sign(fDot));

                        // angle to rotate by             
                        float ftheta = (float)Math.Acos(fDot);
                        // The sign of the cross product along the Y axis tells on which side the
                        // target lies; a negative value turns the other way.
                        if (Vector3.Dot(MasterCharacterInfo.YAxisVector, Vector3.Cross(headingVector, aimingVector)) < 0)
                        {
                            ftheta = -ftheta;
                        }

                        // The step is 2 radians per unit of elapsedTime times speedModifier, with
                        // the sign of the angle; elapsedTime 0.05 and speedModifier 1 give 0.1
                        // rad.
                        float fRotateRad = 2.0f * Math.Sign(ftheta) * (float)elapsedTime * speedModifier;

                        // A step that would pass the target is cut to the remaining angle; the
                        // target is cleared only when no secondary animation info is present, so
                        // otherwise it stays active.
                        if (Math.Abs(fRotateRad) >= Math.Abs(ftheta))
                        {
                            fRotateRad = ftheta;
                            // Reach target now
                            if (scObject.characterInfo.secondaryAnimationInfo == null)
                            {
                                scObject.hasTurningTarget = false;
                            }
                        }
                        scObject.characterInfo.RotateAnimation(fRotateRad);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the individual-object modifier, speedModifier and every current character's
        /// appTimeModifier to the same value; appTimeModifier, which scales localAppTime, is left
        /// unchanged.
        /// </summary>
        private void SetAppTimeModifier(float modifier)
        {
            appTimeModifierForIndividualObject = modifier;
            speedModifier = modifier;

            if (playSet != null)
            {
                foreach (CharacterObject scObject in playSet.characters)
                    scObject.characterInfo.appTimeModifier = modifier;
            }
        }

        /// <summary>
        /// Writes the field directly because the ViewFromAttachingCamera setter ignores false, then
        /// returns to the best-fit view.
        /// </summary>
        private void ResetView()
        {
            viewFromAttachingCamera = false;
            viewControlManager.SetBestFitView();
        }

        /// <summary>
        /// Skipped unless rendering is allowed or forced. The target, depth and stencil buffers are
        /// cleared to the back colour, depth 1 and stencil 0; the scene is drawn, then the panels
        /// in controlPanels order, then the debug text and the lights, before EndScene.
        /// </summary>
        protected override void Render()
        {
            if (!canDoRendering && !forcedRendering)
                return;

            // Clear the backbuffer and the zbuffer
            device.Clear(ClearFlags.Target | ClearFlags.ZBuffer | ClearFlags.Stencil,
                sceneWindowBackColor, 1.0f, 0);

            // Begin the scene
            device.BeginScene();

            // Render actual scene
            RenderObjects();

            // Render custom panels
            foreach (BaseControl ctrlPanel in controlPanels)
                ctrlPanel.Render();

            // Output statistics
            if (Debuging)
            {
                // Debug overlay with frame and device statistics, the current cursor position and
                // test values.
                drawingFont.DrawText(42, 40, Color.Black, frameStats);
                drawingFont.DrawText(42, 60, Color.Black, deviceStats);
                drawingFont.DrawText(400, 1, Color.Black, "mouseX: " + cursorClerk.XCurrent.ToString() + "\r\nmouseY: "+ cursorClerk.YCurrent.ToString());
                drawingFont.DrawText(42, 100, System.Drawing.Color.Red, "testA: A" + testA.ToString() + "  B " + testB.ToString() + "  C " + testC.ToString());
                drawingFont.DrawText(42, 120, System.Drawing.Color.Red, "test str: " + testStr);
            }

            // Render the lights.
            lightManager.Render();

            // End the scene
            device.EndScene();
        }

        /// <summary>
        /// The floor is drawn first without the flag set, the characters next, and the highlight
        /// glow last so it lies over them.
        /// </summary>
        private void RenderObjects()
        {
            // Render the floor
            floor.Render(false);
            RenderObjectsInOrder();

            // draw glowing effect
            if (highlightedCharacterObject != null)
                highlightedCharacterObject.characterInfo.character.DrawHighlitedGlow(Color.FromArgb(50, Color.Yellow));
        }
        // Event Handlers
        protected override void InvalidateDeviceObjects(object sender, EventArgs e)
        {
        }
        #endregion "Public Methods - Calledback by DirectX Sample Code"

        #endregion "Public Methods"
    }
}
