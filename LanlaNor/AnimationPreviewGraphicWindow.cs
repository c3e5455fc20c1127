/*
 * Renders a looping preview of the contained characters' bone animations over a floor, using a
 * camera that is fitted automatically around them. Setting IsPlayingAnimation resets each
 * character to time zero, fits the view and records the start time. After that, FrameMove turns
 * elapsed application time into time-scale units and poses terrain characters before the others.
 * When the reading passes the largest action key time of any character, playback starts over from
 * zero. The nested ViewControlManager reads and writes the window's eye, look-at and projection
 * fields directly to frame all characters.
 */
using System;
using System.Collections;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using System.Windows.Forms;
using LanlaNor.AnimationDesign;
namespace LanlaNor
{
	/// <summary>
	/// A simple preview window: the mouse handlers only manage cursors, and the camera is placed
	/// only by ViewControlManager.
	/// </summary>
	public class AnimationPreviewGraphicWindow : BaseGraphicWindow
	{
		#region Animation preview attributes and properties
		//Our view control manager
		private ViewControlManager viewControlManager;
		// Our cursors
		private Cursor normalCursor;    // Arrow cursor
		private Cursor mouseUpCursor;
		private Cursor rotateViewCursor;
		private Cursor panViewCursor;
		private Cursor zoomViewCursor;
		private Cursor myCursor; // Used in global mouse down and mouse up and OntMouseEnter event handlers 

		/// <summary>
		/// Time at which playback was enabled; it sets each character's ActingTime and is not reset
		/// when the loop restarts.
		/// </summary>
		private float playAnimationEnableTime;
		/// <summary>
		/// Start time of the current loop; FrameMove resets it to appTime each time playback wraps
		/// around.
		/// </summary>
		private float playAnimationStartTime;
		private float playAnimationStartTimeScaleReading;

		private bool isPlayingAnimation;
		/// <summary>
		/// The setter changes each character before it stores the flag, so FrameMove only sees true
		/// after the setup below is complete.
		/// </summary>
		public bool IsPlayingAnimation
		{
			get{return isPlayingAnimation;}
			set
			{
				foreach(Character eachCharacter in containedCharacters)
				{
					eachCharacter.isInAnimationPlayingMode = value;
				}
				if (value == true)
				{
	
					// Restoring each character's static base matrix and posing it at time 0
					// happens before the view is fitted, so the fit uses the characters as they
					// stand at time 0.
					foreach(Character eachCharacter in containedCharacters)
					{
                        eachCharacter.boneAction.positionAction.RestoreStepStaticBaseMatrixFromFixed();
						UpdateCharacter(eachCharacter, 0.0f);
					}

					this.viewControlManager.SetBestFitView();

					BoneActionStep tmpCurrentStep;
					int tmpNextStepIndex;

					// Each character overwrites secondsPerScale with its own value, so the last
					// character in the list sets the playback rate for all of them.
					foreach(Character eachCharacter in containedCharacters)
					{
						eachCharacter.boneAction.positionAction.GetCurrentStep(0.0f, out tmpCurrentStep, out tmpNextStepIndex);
						eachCharacter.boneAction.currentActingStep = tmpCurrentStep;
					this.secondsPerScale = eachCharacter.boneAction.secondsPerTimeScale;

					}


					// Both start times come from the same clock reading, so loop time and acting
					// time begin in step.
					this.playAnimationStartTime = DXUtil.Timer(DirectXTimer.GetApplicationTime); 
					this.playAnimationEnableTime = playAnimationStartTime;

					this.playAnimationStartTimeScaleReading = 0.0f;

				}
				else // set acting time to 0;
				{
					// Stopping playback only zeroes ActingTime; characters keep the pose from
					// their last update.
					foreach(Character eachCharacter in containedCharacters)
					{
						eachCharacter.boneAction.ActingTime = 0.0f;
					}

					
				}
				
				this.isPlayingAnimation = value;
			}

		}

		/// <summary>
		/// Seconds of real time per time-scale unit; at 0.1, 2.5 seconds of playback gives a
		/// reading of 25.
		/// </summary>
		private float secondsPerScale = 0.1f;

		private Microsoft.DirectX.DirectSound.Device soundDevice = new Microsoft.DirectX.DirectSound.Device();

		#endregion Animation preview attributes and properties

	
		#region Constructor



		public AnimationPreviewGraphicWindow(FrontOperationForm mainForm, Control ourRenderTarget) 
			:base(mainForm, ourRenderTarget)
		{
			this.isSimplyTypeGraphicWindow = true;
			//Create the view control manager
			this.viewControlManager = new ViewControlManager(this);

			// Create the cursors
			this.normalCursor = Cursors.Arrow;
			this.myCursor = normalCursor;
			this.mouseUpCursor = normalCursor;
			this.RenderTarget.Cursor = normalCursor;
			// Each view cursor is loaded from a .cur file under the application's Media folder, so
			// these files must be present when the window is built.
			this.rotateViewCursor = 
				new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\rotationViewCursor.cur");
			this.panViewCursor = 
				new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\panViewCursor.cur");
			this.zoomViewCursor =
				new Cursor(Application.StartupPath + "\\Media\\AnimationDesign\\Cursors\\zoomViewCursor.cur");


			//Create the floor and the sound manager
			this.floor = new Floor(this);
			this.soundManager = new SoundManager(mainForm, this);
            
			this.enumerationSettings.AppUsesDepthBuffer = true;

			//Prepare to set input device cooperative level once the app initialization gets
			//a chance to enumerate all the devices
			Microsoft.DirectX.DirectInput.CooperativeLevelFlags openDeviceFlags = Microsoft.DirectX.DirectInput.CooperativeLevelFlags.Exclusive | Microsoft.DirectX.DirectInput.CooperativeLevelFlags.Foreground;
			Microsoft.DirectX.DirectInput.CooperativeLevelFlags acquireDeviceFlags = Microsoft.DirectX.DirectInput.CooperativeLevelFlags.NonExclusive | Microsoft.DirectX.DirectInput.CooperativeLevelFlags.Foreground;
             
			//Now prepare to call RetrieveCustomSettings, which will be responsible for
			//setting preferred parameters
			this.RetrieveCustomSettings();

			//Initailize sound
			this.soundDevice.SetCooperativeLevel(this.mainForm, CooperativeLevel.Priority);

			// Marks errors as suppressed once the main form starts closing, so no error form
			// appears during shutdown.
			this.mainForm.Closing +=new System.ComponentModel.CancelEventHandler(this.mainForm_Closing);

		}
		#endregion Constructor

        #region One time area
        protected override bool ConfirmDevice(Microsoft.DirectX.Direct3D.Caps caps, VertexProcessingType vertexProcessingType, Microsoft.DirectX.Direct3D.Format adapterFormat, Microsoft.DirectX.Direct3D.Format backBufferFormat)
        {
            return true;
        }

		protected override void OneTimeSceneInitialization()
		{

		}

		protected override void InitializeDeviceObjects()
		{
			this.viewControlManager.SetBestFitView();

			SampleException ex;
			// Any failure while setting up the floor is turned into a MediaNotFoundException,
			// reported as fatal and rethrown, so device setup does not go on without a floor.
			try
			{

				this.floor.InitializeDeviceObjects(this.device);
				this.floor.SetMaterialTransparency(50);
			}
			catch
			{
				ex = new MediaNotFoundException();
				this.HandleSampleException(ex, ApplicationMessage.ApplicationMustExit);
				throw ex;
			}

			return;
		}

		#endregion One time area

		#region Per Device
		protected override void RestoreDeviceObjects(AbstractGraphicWindow.PresentTarget presentTarget)
		{
			base.RestoreDeviceObjects(presentTarget);

			// DirectX exceptions are switched off only around the projection update and switched
			// back on straight after.
			DirectXException.IgnoreExceptions();
			this.SetProjectionMatrix(this.nearViewPlanePos, this.farViewPlanePos, this.eyeViewAngle);

			DirectXException.EnableExceptions();

		}
		#endregion Per Device

		#region Frame handling
		public override void UpdateView()
		{

		}

		// Where the app should perform any per-frame rendering logic, this includes: checking an input
		// device's state, updating animation state, or animating a camera.
		protected override void FrameMove()
		{
			//Set up our per-frame information
			this.matView             = Matrix.LookAtLH(this.vEyePt, this.vEyeLookAtPt, this.vEyeUp);
			// The view matrix is rebuilt from the eye fields on every frame, so camera changes
			// made by ViewControlManager take effect on the next frame.
			this.device.Transform.View       = this.matView;
			this.device.Transform.Projection = this.matProj;

			if(isPlayingAnimation == true)
			{
				// Example: with appTime 3.0, a loop start of 0.5 and 0.1 seconds per scale, the
				// reading is 25 units.
				float readingInScales = (appTime - playAnimationStartTime)/this.secondsPerScale + playAnimationStartTimeScaleReading;
					foreach(Character eachCharacter in containedCharacters)
					{

						eachCharacter.boneAction.ActingTime = (appTime - playAnimationEnableTime)/this.secondsPerScale;
					}
				// Takes the largest maxActionKeyTime among the characters as the loop length; with
				// no characters it stays 0, so the restart branch runs on every frame.
				int acActionKeyTime = 0;
				foreach(Character eachCharacter in containedCharacters)
				{
					if(acActionKeyTime < eachCharacter.boneAction.maxActionKeyTime)
					{
						acActionKeyTime = eachCharacter.boneAction.maxActionKeyTime;
					}
				}

				
                // Terrain characters are posed before the others, each group keeping the order
                // from SortUpdateItems.
                if(readingInScales < acActionKeyTime)
				{
					ArrayList terrainCharacters;
					ArrayList charactersInPlay;


					this.ReorderCharactersBeforeUpdate(this.containedCharacters, readingInScales,
						out terrainCharacters, out charactersInPlay);
					foreach(Character eachCharacter in terrainCharacters)
					{
						this.UpdateCharacter(eachCharacter, readingInScales);
					}
					foreach(Character eachCharacter in charactersInPlay)
					{
						this.UpdateCharacter(eachCharacter, readingInScales);
					}
				}
				else	// restart the animation play
				{
					// Wrapping around resets only the loop start; ActingTime keeps counting from
					// playAnimationEnableTime.
					this.playAnimationStartTime = this.appTime;
					this.playAnimationStartTimeScaleReading = 0.0f;


					ArrayList terrainCharacters;
					ArrayList charactersInPlay;


					this.ReorderCharactersBeforeUpdate(this.containedCharacters, 0.0f,
						out terrainCharacters, out charactersInPlay);
					foreach(Character eachCharacter in terrainCharacters)
					{
						this.UpdateCharacter(eachCharacter, 0.0f);
					}
					foreach(Character eachCharacter in charactersInPlay)
					{
						this.UpdateCharacter(eachCharacter, 0.0f);
					}
				}
			}
		}

		/// <summary>
		/// Sorts the shared list in place for the given time, then splits it into terrain and
		/// non-terrain lists. Both lists keep the sorted order, and every character ends up in
		/// exactly one of them.
		/// </summary>
		private void ReorderCharactersBeforeUpdate(ArrayList characters, float timePosition,
			out ArrayList terrainCharacters, out ArrayList charactersInPlay)
		{
			Character.SortUpdateItems(characters, timePosition);

			terrainCharacters = new ArrayList();
			foreach(Character eachCharacter in characters)
			{
				if(eachCharacter is TerrainCharacter)
				{
					terrainCharacters.Add(eachCharacter);
				}
			}

			charactersInPlay = new ArrayList();
			foreach(Character eachCharacter in characters)
			{
				if(!(eachCharacter is TerrainCharacter))
				{
					charactersInPlay.Add(eachCharacter);
				}
			}

		}

		private int timeScaleReadingSaved = 0;
		/// <summary>
		/// Shared by every call, passed by reference into Character.UpdateCharacter.
		/// </summary>
		private void UpdateCharacter(Character character, float timeScaleReading)
		{
			if(character.boneAction != null)
			{
				// The whole character list is re-sorted and string constraints are resolved for
				// this time before the character is posed.
				Character.SortUpdateItems(containedCharacters, timeScaleReading);
				Character.FindStringConstraintCharacters(character, timeScaleReading, this.containedCharacters);
				
				
					// Adding 0.5 before truncating rounds a non-negative reading to the nearest
					// whole unit, so 24.6 becomes 25.
					character.UpdateCharacter(timeScaleReading, false, true, true, (int)(timeScaleReading+0.5), ref timeScaleReadingSaved, false, false);
			}
		}

		protected override void Render()
		{

			// Both the depth buffer and the colour target are cleared on every frame, because the
			// window asks for a depth buffer.
			device.Clear(ClearFlags.ZBuffer|ClearFlags.Target, Color.DeepSkyBlue, 1.0f, 0);
			device.BeginScene();

			this.RenderObjects();

			device.EndScene();

		}

		private void RenderObjects()
		{
			// The floor is drawn before the characters.
			this.floor.Render(false);
			this.RenderObjectsInOrder();
		}
		#endregion Frame handling

		#region Events handling
		protected override void InvalidateDeviceObjects(object sender, EventArgs e)
		{
		}

		protected override void DeleteDeviceObjects(object sender, EventArgs e)
		{

			//Delete our sound device
			if(this.soundDevice != null)
			{
				this.soundDevice.Dispose();
				this.soundDevice = null;
			}

			this.DeleteCharacters();
			return;
		}
		public void DeleteCharacters()
		{
			// Each character is disposed before the list is emptied, so the window holds no
			// disposed characters afterwards.
			foreach(Character eachCharacter in this.containedCharacters)
			{
				eachCharacter.Dispose(false);
			}
			this.ClearContainedCharacters();

		}
		#endregion Events handling

		#region Events handing
		private void mainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// prevent the error form from showing since we're closing.
			this.errorFormSuppressed = true;
		}
		#endregion Events handing

		#region Dispose
		public override void Dispose()
		{
			if(this.floor != null)
			{
				this.floor.Dispose();
			}

			base.Dispose ();
		}

		#endregion Dispose
		#region On FormClosing
		protected override void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing (sender, e);
		}
		#endregion

		#region Global Mouse Move/ Down/ Up

		// OnMouseEnter
		protected override void OnMouseEnter(object sender, System.EventArgs e)
		{

			// The main form's cursor is assigned only when it differs from myCursor.
			if(this.mainForm.Cursor != myCursor)
			{
				this.mainForm.Cursor = myCursor;
			}
		}

		protected override void OnMouseUp(object sender, MouseEventArgs e)
		{
			this.RenderTarget.Cursor = this.mouseUpCursor;
		}

		protected override void OnMouseDown(object sender, MouseEventArgs e)
		{
			if(this.cursorClerk.canAdjustView)
			{
				if(e.Button == MouseButtons.Right)
				{
				}
				else if((e.Button & MouseButtons.Left) == MouseButtons.Left)
				{
				}
			}
		}

		protected override void OnMouseMove(object sender, MouseEventArgs e)
		{
			this.UpdateView();
		}


		#endregion Global Mouse Move/ Down/ Up

		#region ViewControlManager class
		/// <summary>
		/// Holds a back-reference to the window and changes its camera fields in place; all camera
		/// fitting goes through here.
		/// </summary>
		private class ViewControlManager
		{
			private AnimationPreviewGraphicWindow graphicWindow;
			public ViewControlManager(AnimationPreviewGraphicWindow graphicWindow)
			{
				this.graphicWindow = graphicWindow;
			}

			/// <summary>
			/// Keeps the current direction from the look-at point to the eye and changes only the
			/// distance and the target, then recomputes the near and far planes.
			/// </summary>
			public void SetBestFitView()
			{
				Vector3 tmpVEyeDir = this.graphicWindow.vEyePt - this.graphicWindow.vEyeLookAtPt;
				tmpVEyeDir.Normalize();
				if(this.graphicWindow.containedCharacters.Count > 0)
				{
					Vector3 combinedCenter;
					float combinedRadius;
					this.CalculateCharactersGeometryCombinedData(
						out combinedCenter, out combinedRadius);

					this.graphicWindow.vEyeLookAtPt = combinedCenter;
					// Scene scale follows the combined radius, with a lower limit of 0.0001; a
					// radius of 100 gives a scale of 1.
					this.graphicWindow.VolumeScale = Math.Max(0.0001F,
						10 * combinedRadius /1000);
					// Places the eye 1.5 radii divided by the sine of half the view angle away;
					// with radius 100 and a 90-degree angle that is 150 / 0.707, about 212 units.
					tmpVEyeDir *= (1.5F * combinedRadius) / (Single) Math.Sin(this.graphicWindow.eyeViewAngle / 2);

					this.graphicWindow.SetEyeViewByEyeVector(tmpVEyeDir,
						this.graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));

				}
				else
				{
					// With no characters, the camera aims at the origin from 1000 times the
					// current volume scale.
					this.graphicWindow.vEyeLookAtPt = Vector3.Empty;
					tmpVEyeDir *=this.graphicWindow.volumeScale * 1000;
					this.graphicWindow.SetEyeViewByEyeVector(tmpVEyeDir,
						this.graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));

				}
				this.SetViewPlanePosition();
				this.graphicWindow.UpdateView();
			}

			private void SetBestFitAllView()
			{
			
				Vector3 direction;
				//Give default direction when current projection matrix is identity, on running the program?
				if(this.graphicWindow.device.Transform.Projection == Matrix.Identity)
				{
					// A projection still equal to identity means none has been set yet, so a fixed
					// diagonal direction is used; otherwise the camera looks along the ray through
					// the centre of the back buffer.
					direction = new Vector3(-1, 0.5F, -1);

				}
				else
				{
					Vector3 cursorRay;
					Vector3 temp;
					this.graphicWindow.cursorClerk.GetCursorPtAndDirInWorldSpace(
						this.graphicWindow.device.PresentationParameters.BackBufferWidth/2F,
						this.graphicWindow.device.PresentationParameters.BackBufferHeight/2F,
						out temp, out cursorRay);

					direction = -cursorRay;

				}
 				
				direction.Normalize();
				


				if(this.graphicWindow.containedCharacters.Count > 0)
				{
					Vector3 combinedCenter;
					float combinedRadius;
					this.CalculateCharactersGeometryCombinedData(
						out combinedCenter, out combinedRadius);

					this.graphicWindow.vEyeLookAtPt = combinedCenter;
					direction *= (1*combinedRadius) / (Single) Math.Sin(this.graphicWindow.eyeViewAngle / 2);

					this.graphicWindow.SetEyeViewByEyeVector(direction,
						this.graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));

				}
				else
				{
					this.graphicWindow.vEyeLookAtPt = Vector3.Empty;
					direction *=this.graphicWindow.volumeScale * 1000;
					this.graphicWindow.SetEyeViewByEyeVector(direction,
						this.graphicWindow.vEyeLookAtPt, new Vector3(0, 1, 0));

				}
				this.SetViewPlanePosition();
				this.graphicWindow.UpdateView();
			}

			public void SetViewPlanePosition()
			{

				Vector3 vEyePt2LookAtPt =this.graphicWindow.vEyeLookAtPt - this.graphicWindow.vEyePt;
				// Near plane sits at one tenth of the eye distance; at 212 units that is 21.2.
				float nearViewPlanePos = 0.1F * vEyePt2LookAtPt.Length();
				float farViewPlanePos = this.graphicWindow.farViewPlanePos;
				if(this.graphicWindow.containedCharacters.Count > 0)
				{
					Vector3 combinedCenter;
					float combinedRadius;
					this.CalculateCharactersGeometryCombinedData(
						out combinedCenter, out combinedRadius);

					// The radius used for the far plane is at least 10000 times the volume scale.
					// With a volume scale of 1 and an eye distance of 212, the far plane lands at
					// 212 + 2 × 10000 = 20212.
					if(combinedRadius < this.graphicWindow.volumeScale * 10000)
					{
						combinedRadius = this.graphicWindow.volumeScale * 10000;
					}
					farViewPlanePos = vEyePt2LookAtPt.Length()
						+ 2 * combinedRadius;
				}


				this.graphicWindow.SetProjectionMatrix(nearViewPlanePos,
					farViewPlanePos, this.graphicWindow.eyeViewAngle);

			}
			/// <summary>
			/// Needs at least one character, because the centre is divided by the count; every
			/// caller checks Count &gt; 0 first.
			/// </summary>
			private void CalculateCharactersGeometryCombinedData(out Vector3 center, out float radius)
			{
				center = Vector3.Empty;
				foreach(Character eachCharacter in this.graphicWindow.containedCharacters)
				{
					center += eachCharacter.ObjectCenter;
				}


				// The centre is the plain average of the characters' object centres.
				center = (1 /(Single)this.graphicWindow.containedCharacters.Count) * center;

				// Radius is half the largest value, over all pairs including a character with
				// itself, of centre distance plus both radii. Two characters 10 apart with radii 2
				// and 3 give 15 / 2 = 7.5. Pairing a character with itself makes the result at
				// least its own radius.
				radius = float.MinValue;
				for(int i = 0; i < this.graphicWindow.containedCharacters.Count; i++)
				{
					Character ithCharacter = this.graphicWindow.containedCharacters[i] as Character;
					for(int j = 0; j < this.graphicWindow.containedCharacters.Count; j++)
					{
						Character jthCharacter = this.graphicWindow.containedCharacters[j] as Character;
						float lengthSum = (ithCharacter.ObjectCenter - jthCharacter.ObjectCenter).Length() 
							+ ithCharacter.ObjectRadius + jthCharacter.ObjectRadius;
						if(radius < lengthSum)
						{
							radius = lengthSum;
						}
					}
				}
				radius = radius/2;



			}

		}
		#endregion ViewControlManager
	}
}
