/*
 * Holds the list of aircraft, marks one of them as the master, and passes device setup, rendering,
 * per-frame movement and disposal on to each aircraft. The constructor links every aircraft back
 * to this container and picks the camera distance by whether the master is a Helicopter.
 * InitializeDeviceObjects has to run before Render, RenderShadow or RenderCompass, since those
 * draw with the device it stores. Each frame, MoveAirCraftsToNewPosition first moves every
 * aircraft. It then sets the graphic window's near plane, eye point, look-at point and up vector
 * from the master's position, angles and pitch and swing strengths.
 */
namespace LanlaNor
{
	using System;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectInput;
	using Microsoft.DirectX.DirectSound;

	using System.Windows.Forms;

	//---------------------------------------------------------------------------------------------
	/// <summary>
	/// this is an airport 
	/// </summary>
	public class Aircrafts
	{
		/// <summary>
		/// Static, so one container is shared by every instance; InitializeDeviceObjects replaces
		/// it with a new container bound to the given sound device.
		/// </summary>
		public static SoundsContainer soundsContainer = new SoundsContainer(); // thisisis for a11 of your game needs to share sounds throu container
		public BaseGraphicWindow graphicWindow;
		private float appTime;
		public int masterAirplaneIndex;
		public float eyeToMasterAircraftDistance;
		public Compass compass;
		private Microsoft.DirectX.Direct3D.Device graphicDevice;
		private Microsoft.DirectX.DirectSound.Device soundDevice;

		public bool isGameStarted = false;
		public MotionBlurMeshes blurMeshes = new MotionBlurMeshes();
		public System.Collections.ArrayList aircrafts = new System.Collections.ArrayList();
		
		public bool isAddingAircraft;
		public Particles particles = new Particles();
		/// <summary>
		/// Seeded from the millisecond part of the clock only, so just 1000 seeds (0 to 999) can
		/// occur.
		/// </summary>
		public static Random rand = new Random( System.DateTime.Now.Millisecond );

		public Aircrafts(BaseGraphicWindow graphicWindow, System.Collections.ArrayList arAircrafts, int masterAircraftIndex)
		{
			this.graphicWindow = graphicWindow;
			aircrafts = arAircrafts;
			foreach( Aircraft a in aircrafts)
				a.aircraftsContainer = this;
			this.masterAirplaneIndex = masterAircraftIndex;
			// A Helicopter master gets a closer chase camera (5000) than other aircraft (10000);
			// an index outside the list throws here.
			if (aircrafts[masterAirplaneIndex] is Helicopter)
				eyeToMasterAircraftDistance = 5000;
			else 
				eyeToMasterAircraftDistance = 10000;
			compass = new Compass(graphicWindow);
		}
		//-----------------------------------------------------------
		public void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device graphicDevice, Microsoft.DirectX.DirectSound.Device soundDevice)
		{
			compass.InitializeDeviceObjects(graphicDevice);
			particles.InitializeDeviceObjects(graphicDevice);
			AirplaneType.InitializeStaticObjects(graphicDevice);
			AircraftTypes.InitializeDeviceObjects(graphicDevice); 

			soundsContainer = new SoundsContainer();
			soundsContainer.InitializeDeviceObjects(soundDevice);

			// The devices are kept for the later Render, RenderShadow and RenderCompass calls,
			// which pass them on to the aircraft.
			this.graphicDevice = graphicDevice;
			this.soundDevice = soundDevice;
			foreach (Aircraft a in aircrafts)  a.InitializeDeviceObjects(this.graphicDevice, this.soundDevice);
			blurMeshes.InitializeDeviceObjects(graphicDevice);
		}
		//-----------------------------------------
		public void AddAircrafts()
		{
		}
		//-----------------------------------------
			
		//-----------------------------------------------
		public void Render(Vector3 vEyePosition, Vector3 vEyeUp, Vector3 vLookatPoint, Matrix matView, Matrix matProjection )
		{
			foreach (Aircraft a in aircrafts)
				a.Render(graphicDevice, vEyePosition, vLookatPoint, matView, matProjection);
		}
		
		//-------------------------------------------------------------
		public void RenderShadow()
		{
			foreach (Aircraft a in aircrafts)
				a.RenderShadow(graphicDevice);
		}
		//-------------------------------------------
		public void RenderCompass()
		{
				// The compass is oriented by the master's matrix taken before scaling.
				compass.Render(graphicDevice, ((Aircraft)aircrafts[masterAirplaneIndex]).aircraftMatrixPreScale );
		}
		//-------------------------------------------------
		public void MoveAirCraftsToNewPosition(float appTime)
		{
			this.appTime = appTime;
			foreach (Aircraft a in aircrafts)
				a.MoveToNewPosition(appTime);

			Aircraft masterAircraft = (Aircraft)aircrafts[masterAirplaneIndex];
			// Low and unhit, the window keeps its fixed near plane; otherwise the plane moves up
			// to the aircraft: eye distance minus object radius minus 1000, clamped to
			// 1000..10000, e.g. distance 8000 and radius 2000 give 5000.
			if ( masterAircraft.position.Y < 20000 && ! masterAircraft.isBeenHit) 
				graphicWindow.ResetProjectionMatrixToStaticNearViewPlanePos();
			else
			{
				Vector3 vectorDist = masterAircraft.position - graphicWindow.vEyePt;
				float newNearViewPlanePos = vectorDist.Length() - ((AirplaneType) AircraftTypes.types[masterAircraft.aircraftTypeIndex] ).misProperties.objectRadius - 1000;
				if (newNearViewPlanePos < 1000)
					newNearViewPlanePos = 1000;
				if (newNearViewPlanePos > 10000)
					newNearViewPlanePos = 10000;
				graphicWindow.SetProjectionMatrixToNewNearViewPlanePos( newNearViewPlanePos );
			}

			// sets holding offset from master aircraft position
			float ySecDisp = -5;
			float xSecDisp = -3 * (float) System.Math.Sin( masterAircraft.pitchStrength / 20);
			float zSecDisp = -3 * (float) System.Math.Sin( masterAircraft.swingStrength / 20 );
			
			float masterSeceondXdisplacement;
			float masterSeceondYdisplacement;
			float masterSeceondZdisplacement;

			if ( graphicWindow.isFixedEyePoint)
			{
				// Fixed eye: the camera sits at the chase distance, 8 degrees above the local Z
				// axis; at 10000 that is Z about 9903 and Y about 1392 (masterPoint takes the "Y"
				// value as Z).
				masterSeceondYdisplacement = eyeToMasterAircraftDistance * (float)System.Math.Cos(Geometry.DegreeToRadian(8)); 
				masterSeceondZdisplacement = eyeToMasterAircraftDistance * (float)System.Math.Sin(Geometry.DegreeToRadian(8));  
				masterSeceondXdisplacement = 0;
			}
			else
			{
				masterSeceondYdisplacement = eyeToMasterAircraftDistance * (float)System.Math.Cos(masterAircraft.pitchStrength /10 + 
					Geometry.DegreeToRadian(8)); 
				// Equals 10 at distance 50000 and rises to 20 at 3000 (10000 gives about 18.5), so
				// pitch tilts a close camera less; beyond 50000 it is held at 10.
				float divider = 10 * (eyeToMasterAircraftDistance - 50000 ) / (-50000 + 3000) + 10;
				if (divider < 10)
					divider = 10;
				masterSeceondZdisplacement = eyeToMasterAircraftDistance * (float)System.Math.Sin( masterAircraft.pitchStrength / divider + 
					Geometry.DegreeToRadian(8));  

				// Same scheme from 1 up to 2, dividing the swing angle that gives the sideways
				// offset of -0.2 times the distance.
				divider = 1* (eyeToMasterAircraftDistance - 50000 ) / (-50000 + 3000) + 1;
				if (divider < 1)
					divider = 1;
				masterSeceondXdisplacement = -.2f * eyeToMasterAircraftDistance * (float)System.Math.Sin(masterAircraft.swingStrength / divider);
			}
			Vector3 masterSecondOffset= new Vector3(zSecDisp, xSecDisp, ySecDisp);
			// end of holding offset


			Vector3 masterPoint = new Vector3(masterSeceondXdisplacement ,masterSeceondZdisplacement ,masterSeceondYdisplacement );
			masterPoint += masterSecondOffset;
			
			// Subtracting the offset again returns the bare camera point, so this is the unit
			// direction from the aircraft to the camera in local space.
			Vector3 lookAtMasterPoint = masterPoint - masterSecondOffset;
			lookAtMasterPoint.Normalize();
			Vector3 tempUpStart = new Vector3(0,1,0);
			Vector3 sideVector = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(tempUpStart, lookAtMasterPoint);
			Vector3 upVector = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying( sideVector, lookAtMasterPoint);

			Vector3 eyeDirNormlized = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(lookAtMasterPoint, upVector);
			// Once the master is hit, the eye stays where it was and only the look-at point
			// follows the aircraft.
			if (!masterAircraft.isBeenHit)
			{
				// Turns the local camera point into world space using the master's position and
				// its plane, roll and pitch angles.
				Vector3 eyePoint  = My3DUtil.GetAbsoluteVector( masterPoint, masterAircraft.position, 
					masterAircraft.planeAngle, masterAircraft.rollAngle, masterAircraft.pitchAngle );
				float groundH = graphicWindow.GroundHeightField( eyePoint.X, masterPoint.Y, eyePoint.Z).height;
				// Keeps the eye at least 1000 above the ground, e.g. ground 3500 and eye at 4000
				// give 4500.
				if (eyePoint.Y - groundH < 1000 || eyePoint.Y < 1000)
					eyePoint = new Vector3( eyePoint.X, groundH + 1000, eyePoint.Z);

				// Needed when the ground is below zero, where ground plus 1000 can still be under
				// 1000.
				if ( eyePoint.Y < 1000)
					eyePoint = new Vector3( eyePoint.X, 1000, eyePoint.Z);

				graphicWindow.vEyePt = eyePoint;
				graphicWindow.vEyeLookAtPt = My3DUtil.GetAbsoluteVector( masterSecondOffset,  masterAircraft.position, 
					masterAircraft.planeAngle, masterAircraft.rollAngle, masterAircraft.pitchAngle );
				// Either world up, or the local up turned by the aircraft's angles; the zero
				// position makes the transform a pure rotation.
				graphicWindow.vEyeUp = graphicWindow.isAbsEyeUp 
					? new Vector3(0,1,0) 
					: My3DUtil.GetAbsoluteVector( tempUpStart,new Vector3(0.0f,0,0), 
					masterAircraft.planeAngle, masterAircraft.rollAngle, masterAircraft.pitchAngle );
			}
			else
				graphicWindow.vEyeLookAtPt = masterAircraft.position;
			if (isAddingAircraft)
			{
				// The flag is cleared first, so one request leads to exactly one AddAircrafts
				// call.
				isAddingAircraft = false;
				this.AddAircrafts();
			}
		}
		//---------------------------------
		public void Dispose()
		{
			foreach (Aircraft a in aircrafts)
				a.Dispose();
			this.compass.Dispose();
			this.blurMeshes.Dispose();
			soundsContainer.Dispose();
		}
	}
}
