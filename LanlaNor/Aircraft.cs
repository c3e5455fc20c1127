/*
 * Simulates one aircraft per instance. Each frame it integrates velocity from accumulated driving
 * and friction forces, ramps pitch, roll, swing and power controls from key flags, and
 * automatically levels roll and approaches a heading. It also animates wheels and rotors, plays
 * explosion and 3D sounds, and builds radar object lists. InitializeDeviceObjects must run first,
 * because Render, PlaySound and MoveToNewPosition use the missiles, explosion and sound buffers it
 * creates. Forces are added to drivingForces and frictionForces by UpdateSpeedForOnLand and by
 * overrides of GetNonLandingForces, and GetNewSpeed consumes and clears them. Frame steps are
 * computed as the appTime argument minus the appTime field, which MoveToNewPosition stores only at
 * its end; control strengths are timed separately with Environment.TickCount milliseconds.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using Device = Microsoft.DirectX.Direct3D.Device;

namespace LanlaNor
{
    public abstract partial class Aircraft : BasicVisibleObjectAircraft
    {
        public float testA;
        public float testB;
        public float testC;

        public float testX;
        public float testY;
        public float testZ;

        public bool testI;
        public bool testJ;
        public bool testK;

        public String testS;

        /// <summary>
        /// Shared container giving access to the graphic window, the particle system, the list of
        /// all aircraft and the index of the player's plane.
        /// </summary>
        public Aircrafts aircraftsContainer;

        /// <summary>
        /// Index into AircraftTypes.types. The entry is cast to AirplaneType, whose misProperties
        /// supply the wheels, rotors and landing points used every frame.
        /// </summary>
        public int aircraftTypeIndex; 
		/// <summary>
		/// Compared with masterAirplaneIndex to detect the player's plane, and with other planes'
		/// aircraftIndex so that the radar lists skip this plane.
		/// </summary>
		public int aircraftIndex;

		protected AircraftWheels wheels;

		protected Random rand;

		/// <summary>
		/// One angle per rotor, in radians. SetRotarRestAngles randomizes it, MoveToNewPosition
		/// rewrites it each frame (with magnitude below 2π after the modulo), and it is kept
		/// unchanged as the standing angle while power is zero.
		/// </summary>
		protected float[] rotarRestAngles;
		/// <summary>
		/// World matrices rebuilt in MoveToNewPosition. RenderShadow pairs them with shadow volumes
		/// after index 0.
		/// </summary>
		public Matrix[] rotarsMatrices;
		public Matrix[] wheelsMatrices;		
		protected float lastpowerStrength;		
		protected float lastRotarRenderintTime;

		/// <summary>
		/// Uniform scale multiplied in front of aircraftMatrixPreScale to form aircraftMatrix.
		/// Parts and shadows use the unscaled matrix.
		/// </summary>
		protected float Scale; 

		/// <summary>
		/// When bulletsTaken reaches this count, MoveToNewPosition sets isBeenHit.
		/// </summary>
		protected int maxBulletsCantake;
		public int bulletsTaken;

		protected float cruisingRadius;
		protected float cruisingHeight;
		protected Vector3 cruisingCenter;		

		public bool isEnemy;

		public bool isMaster;

        public bool isBraking;

		/// <summary>
		/// Once set, MoveToNewPosition shuts the engine down with power 0, and PlaySound plays the
		/// final explosion once and stops the engine sound.
		/// </summary>
		public bool isMotionless;

		public bool isBeenHit; 

		public bool isExploded;
		/// <summary>
		/// Latches after the final explosion sound has played. It also stops MoveToNewPosition from
		/// zeroing speed and shortening the explosion again.
		/// </summary>
		private bool isFinalExploded;

		/// <summary>
		/// Makes sure the ground texture under the wreck is marked only once.
		/// </summary>
		private bool hasMarkedLand;

		/// <summary>
		/// Time of the last completed MoveToNewPosition. Methods that need a frame step subtract
		/// this field from their appTime argument.
		/// </summary>
		public float appTime; 
		public float gotHitTime;	
		
		public bool isEnginShutDowned;		
		/// <summary>
		/// Engine power, kept by UpdatePowerStrength in the range 0 to maxPowerStrength. It sets
		/// engine volume and rotor spin speed.
		/// </summary>
		public float powerStrength; 
		protected float maxPowerStrength;

		/// <summary>
		/// Velocity. initialSpeed is a copy taken right after each integration, before new forces
		/// are added.
		/// </summary>
		public Vector3 vSpeed; 
		public Vector3 initialSpeed;
		protected float speedInSupportDir;

		public AircraftPosition theAPositon;
		/// <summary>
		/// Body frame of the aircraft. OrientHorizontally and the small radar treat -direction as
		/// the nose.
		/// </summary>
		public Vector3 xAxis;
		public Vector3 yAxis;
		public Vector3 direction;
        public float posAngle;
		public float planeAngle; 
		public float pitchAngle; 
		public float swingrollAngle;
		public float rollAngle; 

		/// <summary>
		/// Landing gear angle in radians, clamped to 0..π/2. It grows while isHidingWheels is set;
		/// 0 means fully extended.
		/// </summary>
		protected float landingWheelangle;		
		public bool isHidingWheels; 

		/// <summary>
		/// aircraftMatrix includes Scale. aircraftMatrixPreScale is the unscaled body matrix used
		/// for wheels, rotors, shadows and turn axes.
		/// </summary>
		public Matrix aircraftMatrix; 
		public Matrix aircraftMatrixPreScale; 

		protected float mass;		
		/// <summary>
		/// Lists of Vector3 forces gathered during a frame and consumed, then cleared, by
		/// GetNewSpeed. Friction forces are handled per direction so that they can stop motion
		/// without reversing it.
		/// </summary>
		protected ArrayList drivingForces;
		protected ArrayList frictionForces;
		protected float maxSpeed; 
		protected float Kpf;
		protected float Kgf;
		protected float Kff;
		/// <summary>
		/// Kbf scales both ground friction terms added in UpdateSpeedForOnLand.
		/// </summary>
		protected float Kbf;
		private float Ksf;
		
		/// <summary>
		/// Look-ahead time in seconds. The safety checks probe the distance vSpeed.Length() *
		/// groundCrashCheckTime ahead along the velocity.
		/// </summary>
		protected float groundCrashCheckTime;
		
		protected float lastSwingStrenth;
        protected float maxSwingStrengthDefault;

		protected float maxRaiseStrengthDefault;

		protected float maxPitchStrengthDefault;

		protected float maxRollStrengthDefault;
				
		/// <summary>
		/// Current caps; each matching strength is clamped to the range -max..+max by its Update
		/// method.
		/// </summary>
		protected float maxSwingStrength;		
		protected float maxRaiseStrength;		
		protected float maxPitchStrength;		
		protected float maxRollStrength;		
		public float swingStrength;		
		public float raiseStrength;		
		public float pitchStrength;		
		public float rollStrength;		
		protected float raiseStrengthIncreaseRateDefault;

		protected float pitchStrengthIncreaseRateDefault;

		protected float swingStrengthIncreaseRateDefault;

		protected float rollStrengthIncreaseRateDefault;
				
		/// <summary>
		/// Increase per millisecond of Environment.TickCount elapsed between updates.
		/// </summary>
		protected float raiseStrengthIncreaseRate;		
		protected float pitchStrengthIncreaseRate;		
		protected float swingStrengthIncreaseRate;		
		protected float rollStrengthIncreaseRate;		
		protected float powerStrengthIncreaseRate;		
		protected float minPitchRadius;		
		protected float minSwingRadius;


		/// <summary>
		/// Autopilot planes, and planes other than the player's, level roll with modifier 2 instead
		/// of 1.
		/// </summary>
		public bool isAutoPilot;

		/// <summary>
		/// isSwingHold freezes swingStrength in UpdateSwingStrength while its tick count keeps
		/// refreshing.
		/// </summary>
		public bool isSwingLeft;		
		public bool isSwingRight;		
		public bool isSwingHold; 
		/// <summary>
		/// Environment.TickCount snapshots, one per axis. They are refreshed on every update, so
		/// each call only adds the milliseconds since the previous call.
		/// </summary>
		protected int swingTickCount;		
		protected int swingTickCountWindBack;
		public bool isRollingLeft;		
		public bool isRollingRight;		
		/// <summary>
		/// While set, AutoLevelPlane_Roll zeroes rollStrength, marks rolling stopped and blocks
		/// auto-leveling unless canLevelRoll is set.
		/// </summary>
		public bool isRollingState; 
		protected int rollTickCount;		
		protected int rollTickCountWindBack;		
		protected bool isRollingStoped;
		public bool isPitchingUp;		
		public bool isPitchingDown; 
		protected int pitchTickCount;		
		protected int pitchTickCountWindBack;          
		public bool isRaisingUp;		
		public bool isRaisingDown; 
		protected int raiseTickCount;		
		protected int raiseLevelTickCount;         
		public bool isPoweringDown;		
		public bool isPoweringUp; 
		protected int powerTickCount; 

		/// <summary>
		/// Forces roll leveling even when the other auto-level conditions fail.
		/// </summary>
		protected bool canLevelRoll;
		public bool isLevelingRollStarted;		
		/// <summary>
		/// Reference angle that GeneralLeveling shapes the leveling strength curve against.
		/// </summary>
		protected float levelAngleRoll;		
		protected int levelingRollTickCount;
		protected bool isLevelingPitchStarted;		
		protected float levelAnglePitch;		
		protected int levelingPitchTickCount;

		/// <summary>
		/// Seconds that Aproaching waits after releasing one simulated key before pressing the
		/// opposite one.
		/// </summary>
		protected float keyPressInterval;
		protected float lastPitchKeyReleaseTime;
        protected float lastSwingKeyReleaseTime;
        /// <summary>
        /// Time of the last failed safety check. Checks within 0.5 s of it return false without
        /// probing.
        /// </summary>
        protected float lastBadSafetyTime;

		public bool isLeveled;
		protected int horizontalAdjustTurnDirection; //0, not set; 1, left; 2, right
		/// <summary>
		/// Choose whether AdjustHorizontalDirection steers toward horizontalAdjustPoint or along
		/// horizontalAdjustDirection.
		/// </summary>
		public bool isHorizontalAdjustingByPoint;
		public bool isHorizontalAdjustingByDirection;
		protected bool isHorizontalAdjustingFineTune;
		protected Vector3 horizontalAdjustPoint;
		protected Vector3 horizontalAdjustDirection;
		
		/// <summary>
		/// State that Aproaching keeps for the heading channel: which side of zero the error is on,
		/// whether it has passed the change point, and the last error on each side.
		/// </summary>
		protected bool isPlusHAproachStarted;
		protected bool isPlusHAproachReducing;
		protected float plusHAproachLast;
		protected bool isMinusHAproachStarted;
		protected bool isMinusHAproachReducing;
		protected float minusHAproachLast;
		
		/// <summary>
		/// Flips the sign of the small power-dependent offset added to non-blade rotor angles.
		/// </summary>
		protected bool rotarSign;

		//visuals

		protected AircraftSmoke smoke;

		/// <summary>
		/// isExplosionCompleted latches true once explosion.Render reports completion after the
		/// plane is motionless. After that Render stops drawing the explosion.
		/// </summary>
		protected Explosion explosion;
		protected bool isExplosionCompleted=false;

		protected Bullets bullets;
		public bool isFiringMachineGun;
		public Missiles missiles;
		public bool isFiringMissile;
		protected float lastMissileFireTime;

		/// <summary>
		/// Index 0 is the hull, followed by one volume per wheel and then one per rotor, matching
		/// RenderShadow.
		/// </summary>
		public ShadowVolume[] shadows;
		
		//sound
		protected int soundOwnIndex;
		/// <summary>
		/// Per-aircraft clones of the shared engine sound, so that volume and 3D position can be
		/// set independently for each plane.
		/// </summary>
		protected Buffer3D soundBuffer3DOwn;
		protected SecondaryBuffer soundBufferOwn;
		/// <summary>
		/// Chooses between the two engine volume formulas in PlaySound and between the two position
		/// divisors.
		/// </summary>
		protected bool isConstantOwnSound;
		

		protected string soundFileExplosion;
		protected Buffer3D soundBuffer3DExplosion;
		protected SecondaryBuffer soundBufferExplosion;

		protected string soundFileNameMachineGun;
		protected Buffer3D soundBuffer3DMachineGun;
		protected SecondaryBuffer soundBufferMachineGun;

		/// <summary>
		/// Height of position above the ground beneath it. Ground heights below 0 are clamped to 0,
		/// so for Y 500 over ground at -30 the result is 500, not 530.
		/// </summary>
		protected float GetToGroundHeight(){

			float testA = ((AbstractGraphicWindow)aircraftsContainer.graphicWindow).GroundHeightField(position).height;
			if(testA < 0){
				testA = 0;
			}

			return position.Y - testA;
		}
        /// <summary>
        /// Creates missiles and the explosion, clones the engine, explosion and machine gun sounds
        /// from Aircrafts.soundsContainer, switches each 3D buffer to head-relative mode, then
        /// randomizes rotor angles. rand and rotarRestAngles must already exist.
        /// </summary>
        public virtual void InitializeDeviceObjects(Device graphicDevice, Microsoft.DirectX.DirectSound.Device soundDevice)
        {
            missiles = new Missiles(this);

            explosion = new Explosion(graphicWindow, aircraftsContainer.particles, false);

            soundBufferOwn = Aircrafts.soundsContainer.aircraftSoundBuffers[soundOwnIndex].Clone(soundDevice);
            soundBuffer3DOwn = new Buffer3D(soundBufferOwn);
            Buffer3DSettings buffer3DSettingsOwn = soundBuffer3DOwn.AllParameters;
            // The 3D settings are fetched, changed and assigned back as a whole. Head-relative
            // mode is needed because PlaySound gives positions already expressed in the listener's
            // frame.
            buffer3DSettingsOwn.Mode = Mode3D.HeadRelative;
            soundBuffer3DOwn.AllParameters = buffer3DSettingsOwn;

            soundBufferExplosion = Aircrafts.soundsContainer.misSoundBuffers[2].Clone(soundDevice);
            soundBuffer3DExplosion = new Buffer3D(soundBufferExplosion);
            Buffer3DSettings buffer3DSettingsExplosion = soundBuffer3DExplosion.AllParameters;
            buffer3DSettingsExplosion.Mode = Mode3D.HeadRelative;
            soundBuffer3DExplosion.AllParameters = buffer3DSettingsExplosion;

            soundBufferMachineGun = Aircrafts.soundsContainer.misSoundBuffers[1].Clone(soundDevice);
            soundBuffer3DMachineGun = new Buffer3D(soundBufferMachineGun);
            Buffer3DSettings buffer3DSettingsMachineGun = soundBuffer3DMachineGun.AllParameters;
            buffer3DSettingsMachineGun.Mode = Mode3D.HeadRelative;
            soundBuffer3DMachineGun.AllParameters = buffer3DSettingsMachineGun;

            missiles.InitializeDeviceObjects(graphicDevice, soundDevice);

            SetRotarRestAngles();
        }
        /// <summary>
        /// Only for types that define rotors, gives each rotor a random starting angle in [0, 2π).
        /// </summary>
        protected void SetRotarRestAngles()
        {
			if(((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.rotars != null){
				for(int i=0; i<rotarRestAngles.Length; i++){
					rotarRestAngles[i] = (float)rand.NextDouble() * 2 * (float)Math.PI;
				}
			}
        }

		
        /// <summary>
        /// Draws effects rather than the airframe. While the plane is hit and still moving, the
        /// explosion is rendered every frame when in view. Once it is motionless, rendering
        /// continues until explosion.Render returns true. Sound is positioned using the player's
        /// plane orientation, and bullets and missiles are drawn even when this plane is out of
        /// view.
        /// </summary>
        public virtual void Render(Device graphicDevice, 
									Vector3 vEyePosition, 
									Vector3 vLookatPoint,
									Matrix matView, 
									Matrix matProjection)
        {
			if(IsInView && (isBeenHit && !isMotionless)){
				explosion.Render(graphicDevice, appTime, vEyePosition, vLookatPoint);		
			}
			if(IsInView && isMotionless && !isExplosionCompleted){
				isExplosionCompleted = explosion.Render(graphicDevice, appTime, vEyePosition, vLookatPoint);
			}
			//play sounds
			Aircraft playerPlane = (Aircraft)aircraftsContainer.aircrafts[aircraftsContainer.masterAirplaneIndex];
			PlaySound(vEyePosition, playerPlane.planeAngle, playerPlane.rollAngle, playerPlane.pitchAngle);
			//render bullets
            bullets.Render(graphicDevice, appTime, matView, matProjection);
			//render missile
            missiles.Render(graphicDevice, matView, matProjection);
        }
		/// <summary>
		/// Visible only if three tests pass: the angle from the view direction to the plane is at
		/// most eyeViewAngle, the depth along the view direction is at least nearViewPlanePos, and
		/// the distance is within maxVisibleDistanceToEye.
		/// </summary>
		protected override bool IsInView
		{
			get{			
				
				Vector3 vEyeLookAtPosition = ((AbstractGraphicWindow)graphicWindow).vEyeLookAtPt-((AbstractGraphicWindow)graphicWindow).vEyePt;
				vEyeLookAtPosition.Normalize();
				Vector3 vEyeVisiblePosition = position - ((AbstractGraphicWindow)graphicWindow).vEyePt;
				float angleH = My3DUtil.GetAngleBetweenTwoVectors(vEyeVisiblePosition, vEyeLookAtPosition, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vEyeVisiblePosition, vEyeLookAtPosition));		
				// vEyeLookAtPosition is unit length, so this dot product is the depth in front of
				// the eye; it is negative for objects behind the eye.
				float resultPlaneDistance = Vector3.Dot(vEyeVisiblePosition, vEyeLookAtPosition);
				
				if(angleH > ((AbstractGraphicWindow)graphicWindow).eyeViewAngle){
					return false;
				}
				if(resultPlaneDistance < ((AbstractGraphicWindow)graphicWindow).nearViewPlanePos){
					return false;
				}
				if(vEyeVisiblePosition.Length() > maxVisibleDistanceToEye){
					return false;
				}
				return true;
			}
		}
        /// <summary>
        /// Draws the part shadows first, then the hull shadow. With 3 wheels and 2 rotors, shadows
        /// 1–3 use wheelsMatrices[0..2] and shadows 4–5 use rotarsMatrices[0..1]. Part volumes with
        /// no vertices are skipped.
        /// </summary>
        public void RenderShadow(Device graphicDevice)
        {
			for(int i=0; i<shadows.Length; i++){
				Matrix theMatrix = Matrix.Identity;
				if(i != 0){
					if(i < (wheelsMatrices.Length+1)){
						theMatrix = wheelsMatrices[i-1];
					}
					else{
						theMatrix = rotarsMatrices[i-(wheelsMatrices.Length+1)];
					}
				
					if(shadows[i].numVertices > 0){
						shadows[i].Render(graphicDevice, theMatrix);
					}
				}
			}
			shadows[0].Render(graphicDevice, aircraftMatrixPreScale);
        }
        /// <summary>
        /// Volumes are in DirectSound hundredths of a decibel, where 0 is full volume and -10000 is
        /// silent. The angle parameters receive the player's plane angles from Render.
        /// </summary>
        private void PlaySound(Vector3 vEyePosition, float yAngle, float zAngle, float xAngle)
        {
			if(!isConstantOwnSound){
				// Power 1 gives 0, 0.55 gives -500 and 0.1 gives -1000; anything below 0.1 is
				// muted.
				soundBufferOwn.Volume = (int)(1000 * (powerStrength - 1)/0.9f);
				if(powerStrength < 0.1f){
					soundBufferOwn.Volume = -10000;				
				}
			}
			else{
				if(isEnginShutDowned){
					// Fades steeply as power drops: power 0.5 gives -(0.5^8 * 4000) = -15, and
					// power 0 would give -4000, but power under 0.01 is muted.
					soundBufferOwn.Volume = - (int)(Math.Pow(1-powerStrength, 8.0) * 4000);
					if(powerStrength < 0.01f){
						soundBufferOwn.Volume = -10000;				
					}
				}
				else{
					// A running engine with constant sound plays at full volume and is muted only
					// when power is exactly 0.
					soundBufferOwn.Volume = 0;	
					if(powerStrength == 0){
						soundBufferOwn.Volume = -10000;				
					}			
				}
			}

			// Offset from the eye to the plane, rotated into the listener's frame; used with
			// head-relative buffers.
			Vector3 adjustedPosition = My3DUtil.GetRelatedVector(position - vEyePosition, yAngle, zAngle, xAngle);

			if(!isMotionless){
				Vector3 theSoundVelocity = new Vector3();

				Buffer3DSettings buffer3DSettingsOwn = soundBuffer3DOwn.AllParameters;
		        buffer3DSettingsOwn.Mode = Mode3D.HeadRelative;
				if(!isConstantOwnSound){
					// Dividing by a smaller number places the sound farther away. An offset of
					// 4000 becomes 2 for this sound and 4 for the constant sound, so the constant
					// engine sound fades faster with distance.
					buffer3DSettingsOwn.Position = new Vector3(adjustedPosition.X/2000, adjustedPosition.Y/2000, adjustedPosition.Z/2000);
				}
				else{
					buffer3DSettingsOwn.Position = new Vector3(adjustedPosition.X/1000, adjustedPosition.Y/1000, adjustedPosition.Z/1000);
				}
		        buffer3DSettingsOwn.Velocity = theSoundVelocity;
		        soundBuffer3DOwn.AllParameters = buffer3DSettingsOwn;
	            if (!soundBufferOwn.Status.Playing)
	            {
	                soundBufferOwn.Play(0, BufferPlayFlags.Looping);
	            }

				// Once hit, the engine sound stops every frame. The explosion is placed at 1/15000
				// of the offset and started once, guarded by isExploded.
				if(isBeenHit){
					soundBufferOwn.Stop();

					Buffer3DSettings buffer3DSettingsExplosion = soundBuffer3DExplosion.AllParameters;
			        buffer3DSettingsExplosion.Mode = Mode3D.HeadRelative;
			        buffer3DSettingsExplosion.Position = new Vector3(adjustedPosition.X/15000, adjustedPosition.Y/15000, adjustedPosition.Z/15000);
			        buffer3DSettingsExplosion.Velocity = theSoundVelocity;
			        soundBuffer3DExplosion.AllParameters = buffer3DSettingsExplosion;
					if(!isExploded){
						isExploded = true;
						soundBufferExplosion.Play(0, BufferPlayFlags.Default);
					}
				}
				if(isFiringMachineGun){
					// The machine gun reuses the engine's settings, so it sounds from the same
					// point.
					soundBuffer3DMachineGun.AllParameters = buffer3DSettingsOwn;
		            if (!soundBufferMachineGun.Status.Playing)
		            {
		                soundBufferMachineGun.Play(0, BufferPlayFlags.Looping);
		            }
				}
				if(!isFiringMachineGun){
		            if (soundBufferMachineGun.Status.Playing)
		            {
		                soundBufferMachineGun.Stop();
		            }
				}
			}
			else{
				// The final explosion is rewound and played once, while the engine sound is
				// stopped on every frame.
				if(!isFinalExploded){
					soundBufferExplosion.SetCurrentPosition(0);
					soundBufferExplosion.Play(0, BufferPlayFlags.Default);
					isFinalExploded = true;
				}
	            soundBufferOwn.Stop();
			}

			//missiles
			missiles.PlaySound(vEyePosition, yAngle, zAngle, xAngle);
        }
        /// <summary>
        /// Per-frame update, in order: damage and explosion state, landing gear, bullets and
        /// missiles, then body, wheel and rotor matrices, then shadows. appTime is stored last, so
        /// every delta above uses the previous frame time.
        /// </summary>
        public virtual void MoveToNewPosition(float appTime)
         {
			// Being hit forces power down on every frame; UpdatePowerStrength then ramps power
			// toward 0.
			if(isBeenHit){
				isPoweringDown = true;
				isPoweringUp = false;
			}
			if(isMotionless){
				isEnginShutDowned = true;
				powerStrength = 0f;
			}

			// Runs until the final explosion sound plays: movement stops and the explosion
			// switches to its short form.
			if(isMotionless && !isFinalExploded){
				vSpeed = Vector3.Empty;
				explosion.SetToShortExplosion();
			}
            // The !isBeenHit guard keeps gotHitTime at the moment of the first fatal hit.
            if (bulletsTaken >= maxBulletsCantake && !isBeenHit)
            {
                isBeenHit = true;
				gotHitTime = appTime;
			}
            if (isBeenHit && !isExplosionCompleted)
            {
				isPoweringDown = true;
				isPoweringUp = false;				
				// When explosion.Update returns true, the ground texture at the plane's X and Z is
				// marked, once only.
				if(explosion.Update(position, xAxis, yAxis, direction, appTime) && !hasMarkedLand){
					hasMarkedLand = true;
					aircraftsContainer.graphicWindow.MarkTexture(position.X, position.Z, true);
				}
			} 
			
			if (((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.wheels != null)
            {
				// The gear moves one radian per second of app time, so going from fully extended
				// to π/2 takes about 1.57 s.
				float deltaAppTime = 1.0f * (appTime - this.appTime);
				if(isHidingWheels){
					landingWheelangle += deltaAppTime;
					if(landingWheelangle > Geometry.DegreeToRadian(90)){
						landingWheelangle = Geometry.DegreeToRadian(90);
					}
				}
				else{
					landingWheelangle -= deltaAppTime;
					if(landingWheelangle < 0){
						landingWheelangle = 0;
					}

				}

				// Only an angle of exactly 0 uses the first wheels.Length landing points; any
				// other angle uses the next wheels.Length. landingPoints therefore needs twice as
				// many entries as there are wheels.
				if(landingWheelangle==0)
				{
					for (int i = 0; i < wheels.wheels.Length; i++)
					{
						wheels[i].position = ((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.landingPoints[i];
					}
				}
				else{
					for (int i = 0; i < wheels.wheels.Length; i++)
					{
						wheels[i].position = ((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.landingPoints[i + wheels.wheels.Length];
					}
				}
			}

			bullets.Update(appTime);
			
			missiles.MoveMissilesToNewPosition(appTime, aircraftsContainer);

			// Scaling sits on the left, so it acts in model space before the body transform.
			Matrix scaling = Matrix.Scaling(Scale, Scale, Scale);
			aircraftMatrix = scaling * aircraftMatrixPreScale;

			if (((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.wheels != null)
			{
				for(int i=0; i<wheelsMatrices.Length; i++){
					LandingWheel landingWheel = ((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.wheels[i];
					// Each wheel turns by landingWheelangle about direction1 around its pivot,
					// then optionally by the same angle about direction2.
					Matrix wheelMatrix = My3DUtil.GetNewMatrixAfterSpinningArounAnVectorByAnAngleAtOnePoint(landingWheel.direction1, landingWheelangle, aircraftMatrixPreScale, landingWheel.pivotPosition);
					if(landingWheel.direction2 != Vector3.Empty){
						wheelMatrix = My3DUtil.GetNewMatrixAfterSpinningArounAnVectorByAnAngleAtOnePoint(landingWheel.direction2, landingWheelangle, wheelMatrix, landingWheel.pivotPosition);
					}	
					wheelsMatrices[i] = wheelMatrix;
				}
			}
			
			if (((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.rotars != null)
			{
				float deltaT = appTime-this.appTime;

				// Power is floored at 0.1 for the propeller rate below, which limits the 1/p²
				// factor to 100. This only matters for power between 0.09 and 0.1.
				float adjustPowerStrength = powerStrength;
				if(powerStrength <= 0.1f){
					adjustPowerStrength = 0.1f;					
				}

				float rotarRestAngle = 0;
				float periodAngle = 2f * (float)Math.PI;
				for(int i=0; i<rotarsMatrices.Length; i++){
					Rotar theRotar = ((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.rotars[i];
					
					// With no power the rotor keeps its stored angle and stands still.
					if(powerStrength == 0){
						rotarRestAngle = rotarRestAngles[i];
					}
					else{
						// Below 0.09 power the spin is incremental and proportional to power, so
						// rotors slow smoothly. A propeller at power 0.05 with deltaT 0.02
						// advances 250 * 0.02 * 0.05 = 0.25 rad.
						if(powerStrength < 0.09f){
							if(theRotar.isBlade){
								rotarRestAngle = 100 * deltaT * powerStrength;
							}
							else{
								if(theRotar.isHeliRotar){
									rotarRestAngle = 5 * deltaT * powerStrength;
								}
								else{
									rotarRestAngle = 250 * deltaT * powerStrength;
								}
							}
							rotarRestAngle += rotarRestAngles[i];
						}
						else{
							// From 0.09 up, the angle is computed from absolute appTime rather
							// than accumulated. A propeller turns at 0.25/p² rad/s: power 1 gives
							// 0.25, power 0.5 gives 1.0.
							if(theRotar.isBlade){
								rotarRestAngle = - 10 * appTime;
							}
							else{
								if(theRotar.isHeliRotar){
									rotarRestAngle = - 0.5f * appTime;
								}
								else{
									rotarRestAngle = - 0.25f * appTime / (adjustPowerStrength * adjustPowerStrength);
								}
								float adjustBase = 0.02f;
								if(rotarSign){
									adjustBase = -adjustBase;
								}
								rotarRestAngle += adjustBase * (1 - powerStrength);
							}
						}
					}
					// C# % keeps the sign, so negative angles stay negative. The value is stored
					// back so the low-power and zero-power branches continue from it.
					rotarRestAngle = rotarRestAngle % periodAngle;
					rotarRestAngles[i] = rotarRestAngle;
					Matrix restangleMatrix = Matrix.RotationY(rotarRestAngle);

					Matrix scalingMatrix = Matrix.Scaling(theRotar.scale, theRotar.scale, theRotar.scale);
					Matrix directionMatrix = My3DUtil.GetNewMatrixAfterOldVectorSpinned(new Vector3(0, 1, 0), theRotar.direction, Matrix.Identity);
					Matrix positionMatrix = Matrix.Translation(theRotar.position);						
					// Spin about the rotor's local Y axis, scale, turn Y onto the rotor's
					// direction, move to the mount point, then apply the body transform.
					Matrix rotarMatrixWithRestAngle = restangleMatrix * scalingMatrix * directionMatrix * positionMatrix * aircraftMatrixPreScale;
					rotarsMatrices[i] = rotarMatrixWithRestAngle;
				}
			}

			// Shadows are reset every frame and rebuilt only when in view and allowed. Otherwise
			// the part volumes stay empty and RenderShadow skips them.
			foreach(ShadowVolume shadow in shadows){
				shadow.Reset();
			}

			if(IsShadowInView() && graphicWindow.candRenderShadow){
				((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).BuildShadow(this);
			}
            this.appTime = appTime;
        }
		/// <summary>
		/// Integrates the current forces, snapshots the result into initialSpeed, then lets
		/// GetNonLandingForces add forces that take effect at the next integration.
		/// </summary>
		protected void UpdateSpeedForInAir(float appTime, Vector3 oldDirection, float speedDirTransferPercentage){

			GetNewSpeed(appTime, oldDirection, speedDirTransferPercentage);			
			
			initialSpeed = vSpeed;
			
			GetNonLandingForces();
		}
		/// <summary>
		/// Same as the in-air update, followed by ground constraints. A velocity component into the
		/// ground along the wheels' average normal is removed: (0,-5,100) with normal (0,1,0)
		/// becomes (0,0,100).
		/// </summary>
		protected void UpdateSpeedForOnLand(float appTime, Vector3 oldDirection, float speedDirTransferPercentage){
			
			GetNewSpeed(appTime, oldDirection, speedDirTransferPercentage);
			
			Vector3 supportDir = wheels.AverageNormal;
			speedInSupportDir = Vector3.Dot(supportDir, vSpeed);
			if(speedInSupportDir<0){
				vSpeed = vSpeed - speedInSupportDir * supportDir;
				speedInSupportDir = 0;
			}
			
            initialSpeed = vSpeed;

			GetNonLandingForces();
                                   
            // Side friction acts along direction × normal and opposes sideways sliding. Its speed
            // term is clamped between the KMPH2CMPS values of 50 and 200, so even slight slip gets
            // the 50 value; exactly 0 gets no force because Math.Sign(0) is 0.
            Vector3 groundBreakingDir = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(direction, supportDir);
            float groundBreakingSpeed = -Vector3.Dot(vSpeed, groundBreakingDir);
            if (Math.Abs(groundBreakingSpeed) > My3DUtil.KMPH2CMPS(200))
            {
                groundBreakingSpeed = My3DUtil.KMPH2CMPS(200)*Math.Sign(groundBreakingSpeed);
            }
            if (Math.Abs(groundBreakingSpeed) < My3DUtil.KMPH2CMPS(50))
            {
                groundBreakingSpeed = My3DUtil.KMPH2CMPS(50) * Math.Sign(groundBreakingSpeed);
            }
            if (groundBreakingSpeed != 0)
            {
                frictionForces.Add(20 * Kbf * groundBreakingSpeed * groundBreakingDir);
            }

            // Rolling friction acts along xAxis × normal, only while some wheel touches. It is ten
            // times stronger when braking below the KMPH2CMPS value of 100, and its speed term is
            // clamped between the values of 25 and 50.
            Vector3 groundDrItDcDir = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(xAxis, wheels.AverageNormal);
            float Kf;
            
            if (wheels.IsAnyWheelTouched)
            {
                {
                    Kf = Kbf;

                    if(isBraking && vSpeed.Length()<My3DUtil.KMPH2CMPS(100)){
                        Kf *= 10;
                    }

                    groundBreakingSpeed = -Vector3.Dot(vSpeed, groundDrItDcDir);
                    if (Math.Abs(groundBreakingSpeed) > My3DUtil.KMPH2CMPS(50))
                    {
                        groundBreakingSpeed = My3DUtil.KMPH2CMPS(50) * Math.Sign(groundBreakingSpeed);
                    }

                    if (Math.Abs(groundBreakingSpeed) < My3DUtil.KMPH2CMPS(25))
                    {
                        groundBreakingSpeed = My3DUtil.KMPH2CMPS(25) * Math.Sign(groundBreakingSpeed);
                    }

                    if (groundBreakingSpeed != 0)
                    {
                        frictionForces.Add(Kf * groundBreakingSpeed * groundDrItDcDir);
                    }
                }
            }

            // The support reaction is the negated normal part of all forces gathered so far. It is
            // dropped if it would pull toward the ground. 90% of it becomes a driving force: flat
            // gravity (0,-1000,0) adds (0,900,0).
            Vector3 contactForce = Vector3.Empty;
            foreach (Vector3 dForce in drivingForces)
            {
                contactForce += -Vector3.Dot(dForce, supportDir) * supportDir;
            }
            foreach (Vector3 dForce in frictionForces)
            {
                contactForce += -Vector3.Dot(dForce, supportDir) * supportDir;
            }
            if (Vector3.Dot(contactForce,supportDir) < 0)
            {
                contactForce = Vector3.Empty;
            }
            drivingForces.Add(0.9f * contactForce);
		}

		/// <summary>
		/// First rotates the velocity by speedDirTransferPercentage of the angle the nose turned
		/// since oldDirection: 1 follows the turn fully, 0 leaves the velocity unchanged. Frictions
		/// are then applied without letting them reverse motion, the driving sum is integrated, and
		/// both lists are cleared. The step uses this.appTime, so it must run before
		/// MoveToNewPosition stores the new time.
		/// </summary>
		private void GetNewSpeed(float appTime, Vector3 oldDirection, float speedDirTransferPercentage)
		{		
			
			Vector3 theTempSpeed = vSpeed;
			
			Vector3 rotationAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(oldDirection, direction);
			if(rotationAxis.Length()!=0){
				float changeAngle = 0;
                changeAngle = My3DUtil.GetAngleBetweenTwoVectors(oldDirection, direction, rotationAxis);
				theTempSpeed = My3DUtil.GetNewVectorBySpinAVectorArounAnotherVector(vSpeed, rotationAxis, changeAngle*speedDirTransferPercentage);				
			}

			Vector3 sumOfForces = Vector3.Empty;
			foreach(Vector3 aForce in drivingForces){
                sumOfForces += aForce;
			}

			Vector3 aFriendForceUnitVector;
			float sumOfForcesNumbeOnFriendForceDir;
			Vector3 theFriendPartOfSumOfForces;
			Vector3 deltaVFromFriendForce;
			float deltaVFromFriendForceOnFDir;
			float currentDeltaVOnThatFriendForceDir;
			foreach (Vector3 aFrictionForce in frictionForces)
			{
				aFriendForceUnitVector = aFrictionForce;
				aFriendForceUnitVector.Normalize();	
				sumOfForcesNumbeOnFriendForceDir = Vector3.Dot(sumOfForces, aFriendForceUnitVector);
				theFriendPartOfSumOfForces = sumOfForcesNumbeOnFriendForceDir * aFriendForceUnitVector;	
				deltaVFromFriendForce = (theFriendPartOfSumOfForces+aFrictionForce) * ((appTime-this.appTime) / mass);

				deltaVFromFriendForceOnFDir = Vector3.Dot(deltaVFromFriendForce, aFriendForceUnitVector);
				currentDeltaVOnThatFriendForceDir = Vector3.Dot(theTempSpeed, aFriendForceUnitVector);
				
				// If friction together with the driving part along its axis would push the speed
				// component past zero, the object is held instead. For example, a speed of -2
				// along the axis plus a change of +3 gives +1, so that component becomes 0 and the
				// matching driving part is cancelled.
				if(deltaVFromFriendForceOnFDir + currentDeltaVOnThatFriendForceDir > 0){
					theTempSpeed -= currentDeltaVOnThatFriendForceDir * aFriendForceUnitVector;
					sumOfForces -= theFriendPartOfSumOfForces;
				}
				else{
					theTempSpeed  += aFrictionForce * ((appTime-this.appTime) / mass);
				}
			}

			vSpeed = theTempSpeed+sumOfForces * ((appTime-this.appTime) / mass);

			drivingForces.Clear();
			frictionForces.Clear();
		}

		/// <summary>
		/// Hook for derived types to add aerodynamic or other forces; empty here.
		/// </summary>
		protected virtual void GetNonLandingForces()
		{		
		}
		/// <summary>
		/// Clears autopilot control flags and roll strength. Pitch and swing strengths are left to
		/// wind back gradually.
		/// </summary>
		public virtual void ResetAutoManipulationSettings(){
			isFiringMachineGun = false;

			isMinusHAproachStarted = false;
			isPlusHAproachStarted = false;

			canLevelRoll = false;
			isLevelingRollStarted = false;

			isPitchingDown = false;
			isPitchingUp = false;

			isSwingLeft = false;
			isSwingRight = false;

			isRollingLeft = false;
			isRollingRight = false;

			isRaisingDown = false;
			isRaisingUp = false;

			rollStrength = 0;

		}
		/// <summary>
		/// Order matters: key ramps first, then wind-back of released axes, then the LevelRaise
		/// hook.
		/// </summary>
		protected virtual void UpdateControlFactors(float appTime, bool additionalConditionForAutoLevel_Roll)
        {	

			UpdatePitchStrength();

			UpdateRollStrength();

			UpdateSwingStrength();
                   
			UpdatePowerStrength();
            
			WindBackConrolFactors(additionalConditionForAutoLevel_Roll);
						
			LevelRaise(appTime);
        }
        /// <summary>
        /// Power falls in proportion to itself below 0.1 and linearly above. At a rate of 0.0005
        /// per ms over 20 ms, power 0.5 drops 0.01 while power 0.05 drops only 0.0005. It snaps to
        /// 0 below 0.001. Raising power is linear up to maxPowerStrength.
        /// </summary>
        private void UpdatePowerStrength()
        {
			if(isPoweringDown){
				if(powerStrength > 0){
					if(powerStrength < 0.1f){
						powerStrength -= powerStrength * (Environment.TickCount - powerTickCount) * powerStrengthIncreaseRate;
					}
					else{
						powerStrength -= (Environment.TickCount - powerTickCount) * powerStrengthIncreaseRate;
					}
				}
				if(powerStrength < 0.001f){
					powerStrength = 0;
				}
			}
			if(isPoweringUp){
				if(powerStrength < maxPowerStrength){
					powerStrength += (Environment.TickCount - powerTickCount) * powerStrengthIncreaseRate;
				}
				if(powerStrength > maxPowerStrength){
					powerStrength = maxPowerStrength;
				}
			}
			powerTickCount = Environment.TickCount;
        }

        /// <summary>
        /// Pitch and raise strengths ramp together from the same tick delta, each clamped to its
        /// own ±max.
        /// </summary>
        private void UpdatePitchStrength()
        {
			if(isPitchingDown){
				if (pitchStrength > -maxPitchStrength)
				{
					pitchStrength -= ((int)Environment.TickCount - pitchTickCount) * pitchStrengthIncreaseRate;
				}
				if (pitchStrength < - maxPitchStrength)
				{
					pitchStrength = - maxPitchStrength;
				}
				if (raiseStrength > -maxRaiseStrength)
				{
					raiseStrength -= ((int)Environment.TickCount - pitchTickCount) * raiseStrengthIncreaseRate;
				}
				if (raiseStrength < -maxRaiseStrength)
				{
					raiseStrength = -maxRaiseStrength;
				}
			}
			if(isPitchingUp){
				if (pitchStrength < maxPitchStrength){
					pitchStrength += ((int)Environment.TickCount - pitchTickCount) * pitchStrengthIncreaseRate;
				}
				if (pitchStrength > maxPitchStrength){
					pitchStrength = maxPitchStrength;
				}
				if (raiseStrength < maxRaiseStrength)
				{
					raiseStrength += ((int)Environment.TickCount - pitchTickCount) * raiseStrengthIncreaseRate;
				}
				if (raiseStrength > maxRaiseStrength)
				{
					raiseStrength = maxRaiseStrength;
				}
			}
			pitchTickCount = Environment.TickCount;
        }
        /// <summary>
        /// Pressing a roll key cancels the stopped state and any leveling in progress.
        /// </summary>
        private void UpdateRollStrength()
        {
			if(isRollingLeft){
				isRollingStoped = false;
				isLevelingRollStarted = false;
				if (rollStrength > -maxRollStrength)
				{
					rollStrength -= ((int)Environment.TickCount - rollTickCount) * rollStrengthIncreaseRate;
				}
				if (rollStrength < - maxRollStrength)
				{
					rollStrength = - maxRollStrength;
				}
			}
			if(isRollingRight){
				isRollingStoped = false;
				isLevelingRollStarted = false;
				if (rollStrength < maxRollStrength)
				{
					rollStrength += ((int)Environment.TickCount - rollTickCount) * rollStrengthIncreaseRate;
				}
				if (rollStrength > maxRollStrength)
				{
					rollStrength = maxRollStrength;
				}
			}			
			rollTickCount = Environment.TickCount;	
        }
        /// <summary>
        /// strengthFactor is fixed at 1, so the cap is maxSwingStrength. While held, the strength
        /// freezes, but the tick refresh below still runs so no time builds up.
        /// </summary>
        private void UpdateSwingStrength()
        {
			float strengthFactor = 0;
			strengthFactor = 1;
			float theMaxSwingStrengrh = strengthFactor * maxSwingStrength;
			if(!isSwingHold){
				if (isSwingLeft)
				{

					if (swingStrength > -theMaxSwingStrengrh)
					{
						swingStrength -= ((int)Environment.TickCount - swingTickCount) * swingStrengthIncreaseRate;
					}
					if (swingStrength < - theMaxSwingStrengrh)
					{
						swingStrength = - theMaxSwingStrengrh;
					}
				}
				if (isSwingRight)
				{
					if (swingStrength < theMaxSwingStrengrh)
					{
						swingStrength += ((int)Environment.TickCount - swingTickCount) * swingStrengthIncreaseRate;
					}

					if (swingStrength > theMaxSwingStrengrh)
					{
						swingStrength = theMaxSwingStrengrh;
					}
				}				
			}
			swingTickCount = Environment.TickCount;
        }
        /// <summary>
        /// Released controls wind back and roll auto-levels only while the plane is not hit.
        /// </summary>
        private void WindBackConrolFactors(bool additionalConditionForAutoLevel_Roll)
        {			
			if(!isBeenHit){
				//swing
				WindBackSwing();
				//pitch
				WindBackPitch();
				StopRolling();		
				AutoLevelPlane_Roll(additionalConditionForAutoLevel_Roll);
			}			
        }
		/// <summary>
		/// Winds back when the key matching the strength's sign is released. Reaching exactly 0
		/// also clears swingrollAngle.
		/// </summary>
		private void WindBackSwing(){

			bool condition = (!isSwingLeft && swingStrength < 0) || (!isSwingRight && swingStrength > 0);
			if(condition){
				WindBackSmothly(0.002f, 0.025f, ref swingStrength, ref swingTickCountWindBack);
				
					if (swingStrength == 0)
					{
						swingrollAngle = 0f;
					}
			}	
			swingTickCountWindBack = Environment.TickCount;
		}	
		private void WindBackPitch(){
			bool condition = (!isPitchingDown && pitchStrength<0) || (!isPitchingUp && pitchStrength>0);
			if(condition){
				WindBackSmothly(0.002f, 0.1f, ref pitchStrength, ref pitchTickCountWindBack);				
			}			
			pitchTickCountWindBack = Environment.TickCount;
		}
		/// <summary>
		/// Treats the value as Ky·x² and lowers x by Kx per ms. With Ky 0.025, Kx 0.002 and value
		/// 0.1: x = 2, after 20 ms x = 1.96, value = 0.096; it reaches 0 after 1000 ms in total.
		/// Callers only call it with a nonzero value, since Ky·sign is the divisor.
		/// </summary>
		private void WindBackSmothly(float Kx, float Ky, ref float theValue, ref int tickCount){
			float StopKy = Ky * Math.Sign(theValue);
			float StopRolllKx = (float)Math.Sqrt((double)Math.Abs((theValue/StopKy)));
			float winBackTickCount = Environment.TickCount - tickCount;
			float winBackStopKx =  winBackTickCount * Kx;							
			float deltaKStopX = StopRolllKx - winBackStopKx;
			theValue = StopKy * deltaKStopX * deltaKStopX;
			if (deltaKStopX<0)
			{
				theValue = 0;
			}
			tickCount = Environment.TickCount;
		}
        /// <summary>
        /// Levels the wings once roll is stopped, no swing or pitch key is active, swing is 0 and
        /// the nose is within 45° of horizontal; canLevelRoll bypasses all of these tests. A bank
        /// of asin(xAxis.Y) = 0.5236 rad becomes π - 0.5236 = 2.618 when inverted, so an
        /// upside-down plane rolls through ±π.
        /// </summary>
        protected void AutoLevelPlane_Roll(bool additionalCondition)
        {
			if(isRollingState)
			{
				isRollingStoped = true;
				rollStrength = 0;
			}
			bool condition = additionalCondition;
			condition = condition && !isBeenHit;
			condition = condition && !isRollingState;
			condition = condition && isRollingStoped;
			condition = condition && !isSwingLeft && !isSwingRight;            
			condition = condition && swingStrength == 0;
			condition = condition && !isPitchingDown && !isPitchingUp;

			float theHVDirAngle = (float)Math.Abs(Math.Asin(direction.Y));
			condition = condition && theHVDirAngle * 180/Math.PI < 45;

			condition = condition || canLevelRoll;
            if (condition)
            {				
				// When exactly inverted with xAxis.Y at 0, the asin would give 0. A tiny random
				// roll gives it a sign to level toward.
				if(xAxis.Y == 0 && yAxis.Y < 0){
					spinAircraft(new Vector3(0, 0, 1), Math.Sign(0.5 - rand.NextDouble()) * 0.00001f, Vector3.Empty);
				}
				
				float angleToLevel = (float)Math.Asin(xAxis.Y);
				try{
					if(yAxis.Y < 0){
						angleToLevel = (float)((Math.PI - Math.Abs(angleToLevel)) * Math.Sign(angleToLevel));
                    }
				}
				catch{
					MessageBox.Show(xAxis.Y.ToString());
				}

				// The player's manual plane levels with modifier 1 and others with modifier 2,
				// which doubles the peak strength in GeneralLeveling.
				if(Math.Abs(angleToLevel) > 0.002f || rollStrength>0.01){
					float modifier;
					if(aircraftIndex == aircraftsContainer.masterAirplaneIndex && !isAutoPilot){
						modifier = 1;
					}
					else{
						modifier = 2;
					}					
					GeneralLeveling(angleToLevel, ref rollStrength, ref isLevelingRollStarted, ref levelAngleRoll, ref levelingRollTickCount, modifier, false);
				}
				else{
					rollStrength = 0;
					swingrollAngle = 0;
					isLevelingRollStarted = false;
				}
			}
			else{
				isLevelingRollStarted = false;
            }
        }
        protected virtual void LevelRaise(float appTime){        }       
		/// <summary>
		/// Same quadratic decay as WindBackSmothly, with a factor of 1 and a rate of 0.002 per ms.
		/// Roll 0.25 gives x = 0.5 and stops after 250 ms, then marks rolling stopped. It is
		/// skipped while leveling is running.
		/// </summary>
		private void StopRolling(){
			if(!isRollingStoped){
				bool condition = !isRollingLeft && !isRollingRight;			
				condition = condition && rollStrength!=0;
				condition = condition && !isLevelingRollStarted;
				if(condition)
				{
					float StopRolllKy = 0.002f;
					float StopRolllKx = 1 * Math.Sign(rollStrength);
					float winBackTickCount = (float)Math.Sqrt((double)Math.Abs((rollStrength/StopRolllKx)));
					float winBackStopKx = ((int)Environment.TickCount - rollTickCountWindBack) * StopRolllKy;							
					float deltaKStopX = winBackTickCount - winBackStopKx;
					rollStrength = StopRolllKx * deltaKStopX * deltaKStopX;
					if (deltaKStopX<0)
					{
						isRollingStoped = true;
						isLevelingRollStarted = false;
						rollStrength = 0;
					}
				}					
			}
			rollTickCountWindBack = Environment.TickCount;
        }
		/// <summary>
		/// Stops rolling immediately, with no wind-back.
		/// </summary>
		public void ThingsToDoBeforeSwingOperation(){
			isRollingStoped = true;
			rollStrength = 0;
		}
		
		/// <summary>
		/// Throttled for 0.5 s after a failure. Probes along the velocity from the plane and
		/// reports unsafe when the ground distance found is shorter than the look-ahead
		/// vSpeed.Length() * groundCrashCheckTime.
		/// </summary>
		protected bool CheckSafety(float appTime){

			if(appTime - lastBadSafetyTime < 0.5f){
				return false;
			}
			Vector3[] ABPoints = new Vector3[]{
												new Vector3(0, 0, 0),
												};
				
			bool result = true;
			foreach(Vector3 aPoint in ABPoints){
				Vector3 startPoint = My3DUtil.GetAbsoluteVector(aPoint, position, planeAngle, rollAngle, pitchAngle);
				Vector3 planeDirection = vSpeed;

				planeDirection.Normalize();

				float theIntersectValue = CheckRoughToGroundDistance(startPoint, planeDirection, vSpeed.Length()*groundCrashCheckTime, 1000);
				if(vSpeed.Length()*groundCrashCheckTime > theIntersectValue){
					result = false;
					break;
				}
			}
			if(!result){
				lastBadSafetyTime = appTime;
			}
			return result;
		}
		/// <summary>
		/// Same throttling as CheckSafety, but samples ground heights directly along the path.
		/// </summary>
		protected bool CheckSafety_1(float appTime){

			if(appTime - lastBadSafetyTime < 0.5f){
				return false;
			}
			Vector3[] ABPoints = new Vector3[]{
												new Vector3(0, 0, 0),
												};
				
			bool result = true;
			foreach(Vector3 aPoint in ABPoints){
				Vector3 startPoint = My3DUtil.GetAbsoluteVector(aPoint, position, planeAngle, rollAngle, pitchAngle);
				result = SingleStepForGroundSafetyChecking(startPoint);
				if(!result)
				{
					break;
				}
			}
			if(!result){
				lastBadSafetyTime = appTime;
			}
			return result;
		}
        /// <summary>
        /// Samples every 1000 units along the velocity up to the look-ahead length and fails if any
        /// sample lies below the ground. Speed 5000 with look-ahead time 2 samples at 1000..10000.
        /// A look-ahead shorter than 1000 samples nothing and passes.
        /// </summary>
        protected bool SingleStepForGroundSafetyChecking(Vector3 startPoint)
        {
			float stepLength = 1000;
			float sumLength = 0;
			Vector3 normalizedSpeedDir = vSpeed * (1/vSpeed.Length());
			bool result = true;
			while(true){
				sumLength += stepLength;
				Vector3 endPoint = startPoint + sumLength * normalizedSpeedDir;
				if(sumLength <= vSpeed.Length()*groundCrashCheckTime)
                {					
					if(endPoint.Y < ((AbstractGraphicWindow)aircraftsContainer.graphicWindow).GroundHeightField(endPoint.X, endPoint.Y, endPoint.Z).height)
					{
						result = false;
						break;
					}
				}
				else{
					break;
				}
			}
			return result;
        }
        /// <summary>
        /// Turns the flattened nose (-direction) toward the flattened target about world up. The
        /// rate is 0.5·sqrt(|angle|/(π/2)) rad/s clamped to 0.1..0.5, so π/8 gives 0.25. The step
        /// never overshoots. World up is moved into the body frame before spinAircraft. Returns the
        /// absolute error before this step; errors under 0.1° are not turned.
        /// </summary>
        protected float OrientHorizontally(float appTime, Vector3 dirToLineUp)
        {
			dirToLineUp.Y = 0;
			Vector3 horizontalNoseDirection = -direction;
			horizontalNoseDirection.Y = 0;
			Vector3 yAxis = new Vector3(0, 1, 0);
			float angleBetweenNoseADir = My3DUtil.GetAngleBetweenTwoVectors(horizontalNoseDirection, dirToLineUp, yAxis);
			if(Math.Abs(angleBetweenNoseADir) >= Geometry.DegreeToRadian(0.1f))
			{
				Vector3 transferedYAxis = new Vector3(0, 1, 0);
				transferedYAxis.TransformNormal(Matrix.Invert(aircraftMatrixPreScale));
				
				float turnQuality = (float)(0.5f *  Math.Sqrt(Math.Abs(angleBetweenNoseADir)/(Math.PI/2)));
				turnQuality = (turnQuality>0.5f?(0.5f):(turnQuality<0.1f?0.1f:turnQuality));
				turnQuality = turnQuality * Math.Sign(angleBetweenNoseADir);

				float turnAngle = turnQuality*(appTime-this.appTime);

				if(Math.Abs(turnAngle) > Math.Abs(angleBetweenNoseADir)){
						turnAngle = angleBetweenNoseADir;
				}

				spinAircraft(transferedYAxis, turnAngle, Vector3.Empty);
            }
			return Math.Abs(angleBetweenNoseADir);
        }
		/// <summary>
		/// Signed angle between direction and its horizontal projection, measured about the
		/// horizontal side axis. If direction is vertical the cross product is empty, and xAxis is
		/// used instead.
		/// </summary>
		protected float GetNoseAngle(){
			Vector3 horizonTotalPlaneXAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), direction);
			if(horizonTotalPlaneXAxis == Vector3.Empty){
				horizonTotalPlaneXAxis = xAxis;
			}
			Vector3 horizonTotalPlaneDir = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(horizonTotalPlaneXAxis, new Vector3(0, 1, 0));						
			return - My3DUtil.GetAngleBetweenTwoVectors(direction, horizonTotalPlaneDir, horizonTotalPlaneXAxis);			
		}
        /// <summary>
        /// Moves the nose angle toward angle at the same clamped rate as OrientHorizontally. The
        /// sign comes from comparing the target with GetNoseAngle, since deltaAngle is absolute.
        /// Returns that absolute difference.
        /// </summary>
        protected float OrientVertically(float appTime, float angle)
        {
			float angleToOrient = angle;

			Vector3 horizonTotalPlaneXAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), direction);
			if(horizonTotalPlaneXAxis == Vector3.Empty){
				horizonTotalPlaneXAxis = xAxis;
			}

			float currentAngle = GetNoseAngle();			
			
			float deltaAngle = Math.Abs(angleToOrient - currentAngle);
			if(Math.Abs(deltaAngle) >= Geometry.DegreeToRadian(0.1f))
			{
				float turnQuality = (float)(0.5f *  Math.Sqrt(Math.Abs(deltaAngle)/(Math.PI/2)));
				turnQuality = (turnQuality>0.5f?(0.5f):(turnQuality<0.1f?0.1f:turnQuality));
				if(angleToOrient<currentAngle){
					turnQuality = -Math.Abs(turnQuality);
				}				
				float turnAngle = turnQuality*(appTime-this.appTime);
				if(Math.Abs(turnAngle) > Math.Abs(deltaAngle)){
						turnAngle = deltaAngle * Math.Sign(turnAngle);
				}

				if(Math.Abs(turnAngle) > deltaAngle){
					turnAngle = Math.Sign(turnAngle) * deltaAngle;
				}

				Matrix matr = Matrix.Invert(aircraftMatrixPreScale);
				horizonTotalPlaneXAxis.TransformNormal(matr);				
				spinAircraft(horizonTotalPlaneXAxis, turnAngle, Vector3.Empty);
			}
			return deltaAngle;
        }

        /// <summary>
        /// Steers toward an aim point when point mode is on, and otherwise along the stored
        /// direction.
        /// </summary>
        protected virtual void AdjustHorizontalDirection(float appTime)
        {
			if(isHorizontalAdjustingByPoint){
				AdjustHorizontalDirectionByAimPosition(appTime);
            }
			else
			{
				AdjustHorizontalDirectionByDirection(appTime);
			}
        }

		/// <summary>
		/// Builds a signed heading error and drives isSwingLeft and isSwingRight through
		/// Aproaching. Fine-tuning starts at 1° in direction mode and 10° in point mode, or when
		/// swing is at least 0.01. It stops below minAngle, which is 10° in direction mode and 1°
		/// otherwise, once |swing| is under 0.1.
		/// </summary>
		protected void AdjustHorizontalDirection(float appTime, Vector3 adDirection){
			float minAngle = 1;
			if(isHorizontalAdjustingByDirection){
				minAngle = 10;
			}
			float planeJoinAngle = 0;
			float withoutSpeedAngle = 0;
			if(isHorizontalAdjustingByPoint){
				Vector3 yAxis = new Vector3(0, 1, 0);
				Vector3 planeXAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(direction, yAxis);
				Vector3 planeZAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(planeXAxis, yAxis);

				Vector3 horizontalAdjustPointWithThePlaneHeight = new Vector3(horizontalAdjustPoint.X, position.Y, horizontalAdjustPoint.Z);
				Vector3 targetAdjustDirDrivenByAimPositionInPlaneCord = My3DUtil.GetRelatedVector(horizontalAdjustPointWithThePlaneHeight - position, planeZAxis, planeXAxis, yAxis);
				// In point mode, half the reversed velocity is added to the offset to the aim
				// point, so planeJoinAngle leads the turn against the current drift.
				Vector3 targetAdjustDirInPlaneCordAfterTreatSpeed = 0.5f * My3DUtil.GetRelatedVector((-1) * vSpeed, planeZAxis, planeXAxis, yAxis);
				Vector3 targetAdjustDirInPlaneCordWithThisDriver = targetAdjustDirDrivenByAimPositionInPlaneCord + targetAdjustDirInPlaneCordAfterTreatSpeed;
				float angleFromPlaneX = My3DUtil.GetPositionAngleByTwoAxisValues(targetAdjustDirInPlaneCordWithThisDriver.X, targetAdjustDirInPlaneCordWithThisDriver.Y);
				
				float currentTargetDriverPlaneAngle = My3DUtil.GetPositionAngleByTwoAxisValues(targetAdjustDirDrivenByAimPositionInPlaneCord.X, targetAdjustDirDrivenByAimPositionInPlaneCord.Y);
				planeJoinAngle = angleFromPlaneX - currentTargetDriverPlaneAngle;				
			}
			if(adDirection.Length() != 0)
			{
				Vector3 aAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(adDirection, new Vector3(0, 1, 0));
				if(aAxis.Length()!=0){
					Vector3 secondAxisOneNoseDir = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(direction, new Vector3(0, 1, 0));
					if(secondAxisOneNoseDir.Length()!=0){
						Vector3 thirdAxisOfNoseDirSystem = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(secondAxisOneNoseDir, direction);
						Vector3 bAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(aAxis, thirdAxisOfNoseDirSystem);
						if(bAxis.Length() != 0){
							if(Vector3.Dot(bAxis, adDirection) < 0){
								bAxis *= -1;
							}

							Vector3 reverseNoseDirection = direction*-1;
						
							// the whole angle is calculated but adjusting now only affects  y axis
						
							withoutSpeedAngle = My3DUtil.GetAngleBetweenTwoVectors(reverseNoseDirection, bAxis, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(reverseNoseDirection, bAxis));
							if(Vector3.Dot(reverseNoseDirection, aAxis) < 0){
								withoutSpeedAngle = - withoutSpeedAngle;
							}

							float angle = withoutSpeedAngle + planeJoinAngle;
							// Beyond 90°, a preset turn direction forces the long way round. With
							// direction 1, an angle of -2.5 rad becomes 2π - 2.5 = 3.78.
							if(Math.Abs(angle) > Math.PI/2){//when the angle is involved in more than 90
								if(horizontalAdjustTurnDirection == 1){
									if(angle < 0){
										angle = (float)(2*Math.PI) + angle;
									}
								}
								else if(horizontalAdjustTurnDirection == 2){
									if(angle > 0){
										angle = ((float)(-2*Math.PI) + angle);
									}
								}
							}
							

							if (isHorizontalAdjustingByDirection && ((Math.Abs(angle) * 180.0f / Math.PI >= 1) || (swingStrength >= 0.01f)))
							{
								isHorizontalAdjustingFineTune = true;
							}
							if (isHorizontalAdjustingByPoint && ((Math.Abs(angle) * 180.0f / Math.PI >= 10) || (swingStrength >= 0.01f)))
							{
								isHorizontalAdjustingFineTune = true;
							}

							if ((Math.Abs(angle) * 180.0f / Math.PI < minAngle) && (Math.Abs(swingStrength) < 0.1f))
							{
								isPlusHAproachStarted = false;
								isMinusHAproachStarted = false;
								isHorizontalAdjustingFineTune = false;

								isSwingLeft = false;
								isSwingRight = false;
							}
								
							if(isHorizontalAdjustingFineTune)
							{
								// The change point grows with swing: swing 0.4 gives 0.4^1.5 · 0.5
								// = 0.126 rad. Aproaching releases the turn that far before the
								// target, allowing for momentum. The right swing flag acts as
								// decreasing and the left as increasing.
								float aCoe = Math.Sign(swingStrength) * (float)Math.Pow(Math.Abs(swingStrength), 1.5f) * 0.5f;
								Aproaching(appTime, angle, aCoe, ref isPlusHAproachStarted, ref isMinusHAproachStarted, ref isPlusHAproachReducing, ref isMinusHAproachReducing, 
											ref plusHAproachLast, ref minusHAproachLast, ref isSwingRight, ref isSwingLeft, ref lastSwingKeyReleaseTime);
							}							
						}
						else{
							isLeveled = false;
						}
					}
					else{
						isLeveled = false;
					}
				}
			}
			else{
				isLeveled = false;
			}			
		}        
		protected void AdjustHorizontalDirectionByDirection(float appTime)
        {
			Vector3 horizontalAdjustDirectionWithoutHeight = horizontalAdjustDirection;
			AdjustHorizontalDirection(appTime, horizontalAdjustDirectionWithoutHeight);
        }
        /// <summary>
        /// Passes the full vector from the plane to the aim point. The horizontal handling happens
        /// inside AdjustHorizontalDirection.
        /// </summary>
        protected void AdjustHorizontalDirectionByAimPosition(float appTime)
        {
			Vector3 horizontalAdjustPointWithoutHeight = horizontalAdjustPoint;
			Vector3 directionFromTargetPosition = horizontalAdjustPointWithoutHeight - position;
			AdjustHorizontalDirection(appTime, directionFromTargetPosition);
        }		
		/// <summary>
		/// Uses a heading-aligned horizontal frame: world up, and up × direction as X unless the
		/// nose is within |Y| ≥ 0.9, where world X is used. The island marker is the world origin.
		/// The missile loop also covers this plane's own missiles, each added with enemy flag true
		/// and zero speed.
		/// </summary>
		public ArrayList GetBigRadarObjects()
		{
			Vector3 tempWorldYAxis = new Vector3(0, 1, 0);
			Vector3 tempWorldXAxis = new Vector3(1, 0, 0);
			if(Math.Abs(direction.Y) < 0.9){
				tempWorldXAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(tempWorldYAxis, direction);
			}
			Vector3 tempWorldZAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(tempWorldXAxis, tempWorldYAxis);

			ArrayList bigRadarObjectsList = new ArrayList();			
			
			Vector3 rPosition = My3DUtil.GetRelatedVector(new Vector3(0, 0 ,0) - position, tempWorldXAxis, tempWorldYAxis, tempWorldZAxis);
			bigRadarObjectsList.Add(new BigRadarObject(rPosition, Vector3.Empty, RadarObjectType.island, true, false));

			foreach(Aircraft otherPlane in aircraftsContainer.aircrafts){
				if(aircraftIndex != otherPlane.aircraftIndex){
					Vector3 rOPosition = My3DUtil.GetRelatedVector(otherPlane.position - position, tempWorldXAxis, tempWorldYAxis, tempWorldZAxis);
					Vector3 rOSpeed = My3DUtil.GetRelatedVector(otherPlane.vSpeed, tempWorldXAxis, tempWorldYAxis, tempWorldZAxis);
					bigRadarObjectsList.Add(new BigRadarObject(rOPosition, rOSpeed, RadarObjectType.airplane, !otherPlane.isBeenHit, otherPlane.isEnemy));
				}
				foreach(Missile missile in otherPlane.missiles.missiles){
					if(!missile.isOutofSight){
						Vector3 rMPosition = My3DUtil.GetRelatedVector(missile.position - position, tempWorldXAxis, tempWorldYAxis, tempWorldZAxis);
						Vector3 rMSpeed = Vector3.Empty;
						bigRadarObjectsList.Add(new BigRadarObject(rMPosition, rMSpeed, RadarObjectType.missile, !missile.isOutofSight, true));
					}
				}
			}
			return bigRadarObjectsList;
		}
		/// <summary>
		/// Uses the body frame with X and Y negated and Z along direction. Entries hold the
		/// relative position and velocity, the polar angle of X/Y for display, and the angle
		/// between the offset and the nose (-direction).
		/// </summary>
		public ArrayList GetSmallRadarObjects()
		{
			Vector3 tempWorldYAxis = yAxis * -1;
			Vector3 tempWorldXAxis = xAxis * -1;
			Vector3 tempWorldZAxis = direction;

			ArrayList smallRadarObjectsList = new ArrayList();			
			
			foreach(Aircraft otherPlane in aircraftsContainer.aircrafts){
				if(aircraftIndex != otherPlane.aircraftIndex){
					Vector3 distanceVector = otherPlane.position - position;
					Vector3 rOPosition = My3DUtil.GetRelatedVector(distanceVector, tempWorldXAxis, tempWorldYAxis, tempWorldZAxis);
					Vector3 rOSpeed = My3DUtil.GetRelatedVector(otherPlane.vSpeed-vSpeed, tempWorldXAxis, tempWorldYAxis, tempWorldZAxis);
					float tempAngle = My3DUtil.GetPositionAngleByTwoAxisValues(rOPosition.X, rOPosition.Y);
					float tempOrientAngle = My3DUtil.GetAngleBetweenTwoVectors(distanceVector, -1*tempWorldZAxis, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(distanceVector, -1*tempWorldZAxis));
					smallRadarObjectsList.Add(new SmallRadarObject(rOPosition, otherPlane.position, tempOrientAngle, tempAngle, !otherPlane.isBeenHit, otherPlane.isEnemy, otherPlane.aircraftIndex, rOSpeed, otherPlane.vSpeed));
				}
			}
			return smallRadarObjectsList;
		}
        /// <summary>
        /// Two-key controller with anticipation. For a positive error it presses decreasing until
        /// the error drops below changePointValue, then releases it. After keyPressInterval it
        /// presses increasing to counter-steer. Negative errors mirror this. An error that grows
        /// again after reducing restarts the approach, and an error of exactly 0 releases both
        /// keys.
        /// </summary>
        protected void Aproaching(float appTime, float targetValue, float changePointValue, ref bool isPlusAproachStarted, ref bool isMinusAproachStarted, ref bool isPlusAproachReducing, ref bool isMinusAproachReducing, 
								    	ref float plusAproachLast, ref float minusAproachLast, ref bool isDecreasing, ref bool isIncreasing, ref float lastKeyReleaseTime)
        {
            if (targetValue > 0)
            {
                if (!isPlusAproachStarted)
                {
                    isPlusAproachStarted = true;
                    isMinusAproachStarted = false;
                    isPlusAproachReducing = false;
                }
                if (targetValue < changePointValue)
                {
                    isPlusAproachReducing = true;
                    if(isDecreasing)
                    {
						lastKeyReleaseTime = appTime;
                    }
                    isDecreasing = false;
                    if (appTime - lastKeyReleaseTime > keyPressInterval)
                    {
                        isIncreasing = true;                   
                    }                    
                }
                else
                {
                    if (isIncreasing)
                    {
						lastKeyReleaseTime = appTime;
                    }
                    isIncreasing = false;
                    if (appTime - lastKeyReleaseTime > keyPressInterval)
                    {
                        isDecreasing = true;                                    
                    }
                }
                if (targetValue > plusAproachLast)
                {
                    if (isPlusAproachReducing)
                    {
                        isPlusAproachStarted = false;
                    }
                }
                plusAproachLast = targetValue;                
            }
            else if (targetValue < 0)
            {
                if (!isMinusAproachStarted)
                {
                    isMinusAproachStarted = true;
                    isPlusAproachStarted = false;
                    isMinusAproachReducing = false;
                }
                if (targetValue > changePointValue)
                {
                    isMinusAproachReducing = true;
                    if(isIncreasing)
                    {
						lastKeyReleaseTime = appTime;
                    }
                    isIncreasing = false;
                    if (appTime - lastKeyReleaseTime > keyPressInterval)
                    {

                        isDecreasing = true;
                        
                    }
                }
                else
                {
                    if (isDecreasing)
                    {
						lastKeyReleaseTime = appTime;
                    }
                    isDecreasing = false;
                    if (appTime - lastKeyReleaseTime > keyPressInterval)
                    {
                        isIncreasing = true;
                    }
                }
                if (targetValue < minusAproachLast)
                {
                    if (isMinusAproachReducing)
                    {
                        isMinusAproachStarted = false;
                    }
                }
                minusAproachLast = targetValue;                
            }
            else
            {
                if (isDecreasing || isIncreasing)
                {
					lastKeyReleaseTime = appTime;
                }
                isDecreasing = false;
                isIncreasing = false;
            }
        }
        /// <summary>
        /// The first call only records the starting angle and tick. Afterwards the reference grows
        /// with larger same-sign angles and resets on a sign change. Every 10 ms or more, strength
        /// = -sign·sin(π(1 - a/L))·|modifier·L|: for L 0.4, a 0.3 and modifier 2 this is -0.707·0.8
        /// = -0.566. Strength peaks at a = L/2 and reaches 0 at a = 0.
        /// </summary>
        protected void GeneralLeveling(float angleToLevel, ref float strength, ref bool isLevelingStarted, ref float levelAngle, ref int levelingTickCount, float modifier, bool isFullStart)
        {
            if (!isLevelingStarted)
            {
                isLevelingStarted = true;
                levelAngle = angleToLevel;
                levelingTickCount = Environment.TickCount;
                return;
            }
            if ((Math.Sign(angleToLevel) == Math.Sign(levelAngle)) && (Math.Abs(angleToLevel) > Math.Abs(levelAngle)))
            {
                levelAngle = angleToLevel;
            }
            if (Math.Sign(angleToLevel) != Math.Sign(levelAngle))
            {
                levelAngle = angleToLevel;
            }
            if(Environment.TickCount - levelingTickCount>10){
				float curvePos = (float)(Math.PI * (1 - (angleToLevel / levelAngle)));
				strength = - Math.Sign(levelAngle) * (0 + (float)Math.Sin(curvePos) * Math.Abs(modifier * levelAngle));
				// In the first half of the curve, where a > L/2, the strength is at least 0.01, or
				// jumps to |L| when isFullStart is set, so leveling does not stall at the start.
				if(Math.Abs(curvePos) < Math.PI/2){
					if(isFullStart){
						strength = -Math.Sign(levelAngle) * Math.Abs(levelAngle);
					}
					else if(Math.Abs(strength) < 0.01){
						strength = - Math.Sign(levelAngle) * 0.01f;
					}
				}
				levelingTickCount = Environment.TickCount;
            }
        }
		/// <summary>
		/// Releases this plane's engine and explosion sounds, bullets and missiles.
		/// </summary>
		public void Dispose(){
			soundBuffer3DOwn.Dispose();
			soundBufferOwn.Dispose();
			
			soundBuffer3DExplosion.Dispose();
			soundBufferExplosion.Dispose();
			
			bullets.Dispose();
			missiles.Dispose();
		}
		/// <summary>
		/// Device-loss teardown, which is the same as Dispose.
		/// </summary>
		public void DeleteDeviceObjects(){
			Dispose();
		}
    }
}
