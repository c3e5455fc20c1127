using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{

	public partial class Airplane : Aircraft
	{
		private AirplaneBrain brain;
		public AirplaneTask task;
		private bool isFightingMode;
		private float dropingStyle;
		private float Krf;
		private float maxRaiseAngle;
		private Vector3 raiseForce;
		private float takeOffSpeed;
		private float groundSpeed;
		private bool isChaseTargetExist;
		public int chasingTargetIndex;
		public SmallRadarObject chasingTarget;
		private bool isPlusXAproachStarted;
		private bool isPlusXAproachSwingReducing;
		private float plusXAproachLastX;
		private bool isMinusXAproachStarted;
		private bool isMinusXAproachSwingReducing;
		private float minusXAproachLastX;
		private bool isPlusYAproachStarted;
		private bool isPlusYAproachSwingReducing;
		private float plusYAproachLastY;
		private bool isMinusYAproachStarted;
		private bool isMinusYAproachSwingReducing;
		private float minusYAproachLastY;
		private LandingInfo landingInfo;
		public bool isLeftWheelLocked;
		public bool isRightWheelLocked;
		private AirplaneSmokeMaster flame;

		public bool IsRollingStoped
		{
			get
			{
				return this.isRollingStoped;
			}
		}

		public float SwingStrength
		{
			get
			{
				return this.swingStrength;
			}
		}

		public AirplaneBrain Brain
		{
			get
			{
				return this.brain;
			}
		}

		public override void InitializeDeviceObjects(Device graphicDevice, Microsoft.DirectX.DirectSound.Device soundDevice)
		{
			this.soundOwnIndex = 1;
			base.InitializeDeviceObjects(graphicDevice, soundDevice);
		}

		public override void Render(Device graphicDevice, Vector3 vEyePosition, Vector3 vLookatPoint, Matrix matView, Matrix matProjection)
		{
			this.rotarSign = !this.rotarSign;
			// Rotor rest angles are reset while power drops from at least 0.09 to under 0.9.
			if ((this.lastpowerStrength >= 0.09f) && (this.powerStrength < 0.9f))
			{
				this.SetRotarRestAngles();
			}
			if (this.IsInView)
			{
				((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).Render(graphicDevice, this.aircraftMatrixPreScale, this.wheelsMatrices, this.rotarsMatrices, matView, matProjection, vEyePosition, this.landingWheelangle, isHidingWheels, this.powerStrength, appTime, appTime - this.lastRotarRenderintTime, rotarSign, ref rotarRestAngles);
			}
			this.lastRotarRenderintTime = this.appTime;
			this.lastpowerStrength = this.powerStrength;
			base.Render(graphicDevice, vEyePosition, vLookatPoint, matView, matProjection);
			// Another plane, or this one once shot down, draws smoke; the player's own damaged
			// plane draws flame instead.
			if (this.isBeenHit || (this.bulletsTaken != 0f))
			{
				if ((this.aircraftIndex != this.aircraftsContainer.masterAirplaneIndex) || this.isBeenHit)
				{
					this.smoke.Render(graphicDevice, this.appTime, vEyePosition, vLookatPoint);
				}
				else
				{
					this.flame.Render(graphicDevice, this.appTime, vEyePosition, vLookatPoint);
				}
			}
			if (((!this.isBeenHit && this.IsInView) && (this.powerStrength > 0f)) && (((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.thrusts != null))
			{
				// The plume length grows with the 0.3 power of thrust; random jitter of up to 5
				// percent makes it flicker, e.g. full power gives 570 to 600.
				float lenScale = 600f * (float)System.Math.Pow(this.powerStrength, 0.30000001192092896) * (1 - (0.05f * (1 - ((float)new System.Random().NextDouble()))));
				foreach (Thrust thrust in ((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.thrusts)
				{
					this.aircraftsContainer.blurMeshes.Render(1, lenScale, this.aircraftMatrixPreScale, matView, matProjection, vEyePosition, thrust.size, false, thrust.position);
				}
			}
		}

		public override void MoveToNewPosition(float appTime)
		{
			if (!this.aircraftsContainer.isGameStarted)
			{   //Stop Moving when the game is stoped
				return;
			}
			this.UpdateAirplanePosition(appTime);
			this.brain.UpdateControlFactorControlers(appTime);
			// The player's plane levels its roll automatically only while no pitch key is held;
			// auto-piloted planes always may.
			if ((this.aircraftIndex == this.aircraftsContainer.masterAirplaneIndex) && !this.isAutoPilot)
			{
				this.UpdateControlFactors(appTime, !this.isPitchingDown && !this.isPitchingUp);
			}
			else
			{
				this.UpdateControlFactors(appTime, true);
			}
			if (this.isBeenHit || (this.bulletsTaken != 0f))
			{
				if ((this.aircraftIndex != this.aircraftsContainer.masterAirplaneIndex) || this.isBeenHit)
				{//If the craft is not my host air craft
					if (this.isMotionless)
					{
						this.smoke.SetFinishingStatus(appTime); //Set Smoke fading away
					}
					// Smoke strength is the fraction of maxBulletsCantake already taken, capped at
					// 1.
					float smokeStrength = ((float)this.bulletsTaken) / ((float)this.maxBulletsCantake);
					if (isBeenHit)
					{  //Show maximum strong color when the craft has already been blasted
						smokeStrength = 1f;
					}
					if (smokeStrength > 1f)
					{ //Set smokeStrength cannot higher than 1
						smokeStrength = 1f;
					}
					this.smoke.Update(smokeStrength, this.position, this.vSpeed, this.xAxis, this.yAxis, this.direction, System.Math.Abs(Vector3.Dot(vSpeed, this.direction)), appTime);
				}
				else
				{
					this.flame.smokeStrength = ((float)this.bulletsTaken) / ((float)this.maxBulletsCantake);
					if (isBeenHit)
					{
						this.flame.smokeStrength = 1f;
					}
					this.flame.Update(this.position, this.xAxis, this.yAxis, this.direction, System.Math.Abs(Vector3.Dot(vSpeed, this.direction)), appTime);
				}
			}
			base.MoveToNewPosition(appTime);
		}

		protected override void UpdateControlFactors(float appTime, bool additionalConditionForAutoLevel_Roll)
		{
			//This indicates strength of pitching down or up
			//controls the angle between the direction and horizontal plane
			//If it is positive, pitching up
			//Else, pitching down

			//This indicates strength of swing
			//controls the angle between the horizontal plane and the xAxis
			//If it is positive, swing left
			//Else, swing right

			//This indicates strength of rolling
			//controls the rotation force by the direction axis
			//If it is positive, roll left
			//Else, roll right

			//This indicates strength of uping or downing
			//controls the angle between the direction and the horizontal plane
			//Simaler with pitching but this may not cause the change of direction
			//If only this change, no direction will be changed
			//This task wll be alternated by a style of plane
			//Some plane may not support this attitude, so it is always 0
			//If it is positive, raising up
			//Else, raising down

			this.UpdateRaiseStrength();
			base.UpdateControlFactors(appTime, additionalConditionForAutoLevel_Roll);
		}

		private void UpdateRaiseStrength()
		{
			if (this.isRaisingDown)
			{
				if (this.raiseStrength > (-this.maxRaiseStrength))
				{
					// The change scales with the milliseconds since the last call; raiseTickCount
					// is reset on every call, so held keys build up strength and idle frames add
					// nothing.
					this.raiseStrength -= ((System.Environment.TickCount - this.raiseTickCount) * this.raiseStrengthIncreaseRate);
				}
				if (this.raiseStrength < (-this.maxRaiseStrength))
				{
					this.raiseStrength = -this.maxRaiseStrength;
				}
			}
			if (this.isRaisingUp)
			{
				if (this.raiseStrength < this.maxRaiseStrength)
				{
					this.raiseStrength += ((System.Environment.TickCount - this.raiseTickCount) * this.raiseStrengthIncreaseRate);
				}
				if (this.raiseStrength > this.maxRaiseStrength)
				{
					this.raiseStrength = this.maxRaiseStrength;
				}
			}
			// This runs even when no raise key is held, so a later press does not count the idle
			// time.
			this.raiseTickCount = System.Environment.TickCount;
		}

		private void Rise(float appTime)
		{
			theAPositon.Position += vSpeed.Length() / 3f * ((appTime - this.appTime) * new Vector3(0f, 1f, 0f)); //Rising Algorithm, moving upwards alone y axis
		}

		private void Climb(float appTime, float climbAtitude, bool canAdjNose)
		{
			if (!this.isLeveled)
			{
				this.LevelPitch(appTime);
				return;
			}

			this.isPitchingDown = false;
			this.isPitchingUp = false;
			this.isSwingLeft = false;
			this.isSwingRight = false;
			this.isRaisingDown = false;
			this.isRaisingUp = false;

			if (canAdjNose && System.Math.Abs(this.position.Y - climbAtitude) >= 10000f)
			{   //When the height difference is big, nose the plane head down or up
				// When more than 10000 from the target height, the nose points 10 degrees toward
				// it and no vertical slide happens this frame.
				this.OrientVertically(appTime, -Geometry.DegreeToRadian(10f) * System.Math.Sign(this.position.Y - climbAtitude));
				return;
			}

			// A nose angle over 1 degree clears isLeveled, so the next call levels the pitch
			// before climbing again.
			if (System.Math.Abs(GetNoseAngle()) > Geometry.DegreeToRadian(1) ) {
				this.isLeveled = false;
			}

			if (System.Math.Abs(climbAtitude - this.position.Y) >= 1f)
			{
				float lastOffsetY = this.position.Y;
				int dirOffsetY = System.Math.Sign(climbAtitude - lastOffsetY);
				// The vertical slide is speed/20 per second; passing the target height in one step
				// snaps the plane exactly onto it.
				theAPositon.Position += vSpeed.Length() / 20f * (appTime - this.appTime) * new Vector3(0f, dirOffsetY, 0f); //Climbing Algorithm, moving horizontally alone y axis
				float offsetY = this.position.Y;
				if (System.Math.Sign(lastOffsetY - climbAtitude) != System.Math.Sign(offsetY - climbAtitude))
				{
					//When a state such as passing the climb point finished, adjust the offsetY to the peak
					theAPositon.Position -= (offsetY - climbAtitude) * new Vector3(0f, 1f, 0f);
				}
			}
		}
		private void Climb(float appTime, float climbAtitude){
			Climb(appTime, climbAtitude, false);
		}

		private void Climb_1(float appTime, float climbAtitude)
		{
			if (!this.isLeveled || (System.Math.Abs(GetNoseAngle()) > Geometry.DegreeToRadian(1)))
			{
				this.LevelPitch(appTime);
				return;
			}

			this.isPitchingDown = false;
			this.isPitchingUp = false;
			this.isSwingLeft = false;
			this.isSwingRight = false;
			this.isRaisingDown = false;
			this.isRaisingUp = false;

			if (System.Math.Abs(climbAtitude - this.position.Y) >= 1f)
			{
				float lastOffsetY = this.position.Y;
				int dirOffsetY = System.Math.Sign(climbAtitude - lastOffsetY);
				theAPositon.Position += vSpeed.Length() / 20f * (appTime - this.appTime) * new Vector3(0f, dirOffsetY, 0f); //Climbing Algorithm, moving horizontally alone y axis
				float offsetY = this.position.Y;
				if (System.Math.Sign(lastOffsetY - climbAtitude) != System.Math.Sign(offsetY - climbAtitude))
				{
					//When a state such as passing the climb point finished, adjust the offsetY to the peak
					theAPositon.Position -= (offsetY - climbAtitude) * new Vector3(0f, 1f, 0f);
				}
			}
		}

		private void LineUpLine(float appTime, Vector3 lineDirToLineUp, Vector3 lineLocationPt)
		{
			Vector3 unitGroundVectorToRightOfLine = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(lineDirToLineUp, new Vector3(0f, 1f, 0f));
			float planeToLineOnGroundDim = Vector3.Dot(unitGroundVectorToRightOfLine, this.position - lineLocationPt);
			if (System.Math.Abs(planeToLineOnGroundDim) >= 1)
			{
				// The sideways slide is speed/3 per second toward the line; crossing it in one
				// step snaps the plane onto it.
				theAPositon.Position -= System.Math.Sign(planeToLineOnGroundDim) * (this.vSpeed.Length() / 3f) * (appTime - this.appTime) * unitGroundVectorToRightOfLine;
				float lastPlaneToLineOnGroundDim = Vector3.Dot(unitGroundVectorToRightOfLine, Vector3.Subtract(this.position, lineLocationPt));
				if (System.Math.Sign(planeToLineOnGroundDim) != System.Math.Sign(lastPlaneToLineOnGroundDim))
				{
					//When a state such as passing the line finished, adjust the position to the right one
					theAPositon.Position -= lastPlaneToLineOnGroundDim * unitGroundVectorToRightOfLine;
				}
			}
		}

		protected override void AdjustHorizontalDirection(float appTime)
		{
			if (!this.isLeveled)
			{
				this.LevelPitch(appTime);
				return;
			}
			base.AdjustHorizontalDirection(appTime);
		}

		private void UpdateAirplanePosition(float appTime)
		{
			if (this.isMotionless)
			{
				return;
			}

			Vector3 lastDirection = this.direction;

			if (!this.isBeenHit)
			{
				// Ground handling applies only when a wheel touches and the speed along the
				// support direction is at most 1; otherwise the air model runs even with a wheel
				// touching.
				if (this.wheels.IsAnyWheelTouched && (this.speedInSupportDir <= 1))
				{
					UpdatePositionForOnLand(appTime);
				}
				else
				{
					UpdatePositionForInAir(appTime);
				}
				// Landing status is refreshed after the move so the next frame's ground test uses
				// the new position.
				this.wheels.CheckLandingStatus();
			}
			else
			{
				UpdatePositionForDroping(appTime);
			}
			UpdateSpeed(appTime, lastDirection);
		}


		private void UpdatePositionForOnLand(float appTime)
		{
			if (this.wheels.IsAllWheelTouched)
			{
				float swingAngle = 0f;
				// Pivot steering on one wheel works only at 30 km/h or less; faster ground turns
				// go through the swing rotation below.
				float maxAngleOnSpeed = My3DUtil.KMPH2CMPS(30);
				if (this.isSwingLeft && (!this.isSwingRight) && (this.vSpeed.Length() <= maxAngleOnSpeed))
				{
					//When the left key pressed
					float right_wheel_loc_len = (float)System.Math.Sqrt((wheels[1].position.X * wheels[1].position.X) + (wheels[1].position.Z * wheels[1].position.Z));
					float third_wheel_move = 0.2f * this.vSpeed.Length() * (appTime - this.appTime);
					// The arc moved by the other wheel divided by the pivot wheel's horizontal
					// distance from the origin gives the turn angle in radians.
					float third_move_angle = third_wheel_move / right_wheel_loc_len; //The right rolling wheel is fixed
					swingAngle = -third_move_angle;
					this.spinAircraft(new Vector3(0f, 1f, 0f), swingAngle, this.wheels[1].position);
					//Spin the airplane horizontally around the right wheel which pass the Point(0,y,whight);
					return;
				}
				if ((!this.isSwingLeft) && this.isSwingRight && (this.vSpeed.Length() <= maxAngleOnSpeed))
				{
					//When the right key pressed
					float left_wheel_loc_len = (float)System.Math.Sqrt((wheels[2].position.X * wheels[2].position.X) + (wheels[2].position.Z * wheels[2].position.Z));
					float second_wheel_move = 0.2f * this.vSpeed.Length() * (appTime - this.appTime);
					float second_move_angle = second_wheel_move / left_wheel_loc_len; //The left rolling wheel is fixed
					swingAngle = second_move_angle;
					this.spinAircraft(new Vector3(0f, 1f, 0f), swingAngle, this.wheels[2].position);
					//Spin the airplane horizontally around the left wheel which pass the Point(0,y,whight);
					return;
				}
				// Both keys at low speed leave the plane in place for this frame.
				if (this.isSwingLeft && this.isSwingRight && this.vSpeed.Length() <= maxAngleOnSpeed)
				{
					//When Both keys pressed, not support yet
					return;
				}
				//When landed up, do as normal
				swingAngle = this.SwingStrength * (appTime - this.appTime);
				this.SetNewMatrixAfterMatrixRotations(-this.swingrollAngle, swingAngle, 0, this.swingrollAngle, 0);
				//Go straight
				theAPositon.Position += (vSpeed * (appTime - this.appTime));
				return;
			}

			// fAngleOnTake times elapsed time over 100 sets how fast the body tips toward the
			// wheels not yet touching, e.g. 30 * 0.033 / 100 ≈ 0.01 rad per frame.
			float fAngleOnTake = 30f;
			float directionOn190Degree = 1f;
			// The pitch sign is flipped when wheel 0 sits at negative Z, so the tip always settles
			// onto that wheel.
			if (wheels[0].position.Z < 0)
			{
				directionOn190Degree = -1f;
			}

			if ((!wheels[0].isTouched) && (!wheels[1].isTouched) && wheels[2].isTouched)
			{
				float angle = -fAngleOnTake * (appTime - this.appTime) / 100;
				this.spinAircraft(My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(wheels[2].position, new Vector3(0f, 1f, 0f)), -angle, wheels[2].position);
				//Spin the airplane Line around the position of the tounched pole
			}
			if ((!wheels[0].isTouched) && wheels[1].isTouched && (!wheels[2].isTouched))
			{
				float angle = -fAngleOnTake * (appTime - this.appTime) / 100;
				this.spinAircraft(My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(wheels[1].position, new Vector3(0f, 1f, 0f)), -angle, wheels[1].position);
			}
			if ((!wheels[0].isTouched) && wheels[1].isTouched && wheels[2].isTouched)
			{   //Going Forward
				float upAngleForTakeOff = fAngleOnTake * directionOn190Degree * (appTime - this.appTime) / 100;
				this.spinAircraft(new Vector3(1f, 0f, 0f), upAngleForTakeOff, wheels[1].position);
			}
			if (wheels[0].isTouched && (!wheels[1].isTouched) && (!wheels[2].isTouched))
			{
				float angle = fAngleOnTake * directionOn190Degree * (appTime - this.appTime) / 100;
				this.spinAircraft(new Vector3(1f, 0f, 0f), -angle, wheels[0].position);
			}
			if (wheels[0].isTouched && wheels[1].isTouched && (!wheels[2].isTouched))
			{
				float angle = fAngleOnTake * directionOn190Degree * (appTime - this.appTime) / 100;
				this.spinAircraft(wheels[0].position - wheels[1].position, angle, wheels[0].position);
			}
			if (wheels[0].isTouched && (!wheels[1].isTouched) && wheels[2].isTouched)
			{
				float angle = -fAngleOnTake * directionOn190Degree * (appTime - this.appTime) / 100;
				this.spinAircraft(wheels[0].position - wheels[2].position, angle, wheels[0].position);
			}
			theAPositon.Position += (vSpeed * (appTime - this.appTime));
		}

		private void UpdatePositionForInAir(float appTime)
		{
			//Calculate Aircraft Position in the next 1/30s
			//This is a calculation for changing the values of matrix which represent the attitude of the plane
			//Moving (vSpeed * (appTime - this.appTime)) further
			float pitchActualAngle = this.pitchStrength * (appTime - this.appTime);    //This indicates check the actual angle of pitching
			float swingActualAngle = this.SwingStrength * (appTime - this.appTime);	//This indicates check the actual angle of swing
			//Following sentance is very important to determine the rolling angle of the plane with the swing factor
			//As changing the xAxis to rolling plus sometimes (when downing the stick) makes xAxis direction change, not the roll angle
			//Same story when upping the stick, changing xAxis direction in the beginning, but roll angle comes up later
			//For Reducing adding the swingrollAngle, what is calculated is added to swingrollAngle
			float swingAngleAdjusting = (this.swingStrength - this.lastSwingStrenth) * 0.8f;
			lastSwingStrenth = swingStrength;
			float rollActualAngle = 0f;
			if (this.aircraftIndex == this.aircraftsContainer.masterAirplaneIndex && !this.isAutoPilot)
			{	//When controling the air craft manully, make the plane feel lighter
				if (isRollingLeft || isRollingRight)
				{
					// Manual control doubles the roll rate while a roll key is held.
					rollActualAngle = this.rollStrength * 2 * (appTime - this.appTime);
				}
				else
				{
					rollActualAngle = this.rollStrength * (appTime - this.appTime);
				}
			}
			else
			{
				rollActualAngle = this.rollStrength * (appTime - this.appTime);
			}

			float oldSwingAngleAdjusting = swingAngleAdjusting;
			if (!this.isSwingLeft && !this.isSwingRight && (swingAngleAdjusting != 0))
			{
				//Roll while going up and down
				Matrix matrix1 = My3DUtil.GetNewMatrixAfterMatrixRotations(this.aircraftMatrixPreScale, -this.swingrollAngle, swingActualAngle, 0f, this.swingrollAngle + swingAngleAdjusting + rollActualAngle, pitchActualAngle);
				Vector3 oldXAxis = new Vector3(matrix1.M11, matrix1.M12, matrix1.M13);
				//Reducing the power of angle adjusting
				if ((System.Math.Abs(oldXAxis.Y) > System.Math.Abs(this.xAxis.Y)) || System.Math.Sign(oldXAxis.Y) == -System.Math.Sign(xAxis.Y))
				{
					swingAngleAdjusting = 0f;
				}
			}
			SetNewMatrixAfterMatrixRotations(-this.swingrollAngle, swingActualAngle, 0, this.swingrollAngle + swingAngleAdjusting + rollActualAngle, pitchActualAngle);
			// swingrollAngle still grows by the full change even when this frame's rotation
			// dropped it, so the lost roll comes back in later frames.
			this.swingrollAngle += oldSwingAngleAdjusting; //Update the swingrollAngle (rolling by the y axis) biased of the moving of gravity
			//Update the position by the speed
			theAPositon.Position += (vSpeed * (appTime - this.appTime));
		}

		private void UpdatePositionForDroping(float appTime)
		{
			//Droping Position Move
			Vector3 upAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(this.direction, new Vector3(0f, 1f, 0f));
			// A vertical heading gives an empty cross product, so the tumble rotations are skipped
			// and only the straight move is applied.
			if (upAxis != Vector3.Empty)
			{
				if (rollStrength > 0.1f)
				{
					SetNewMatrixAfterMatrixRotations(rollStrength * (appTime - this.appTime), 0, 0, 0, 0);                                  //Set the alignment of the craft, roll strength is determined by the old value
				}
				else
				{
					SetNewMatrixAfterMatrixRotations(this.dropingStyle * (appTime - this.appTime), 0, 0, 0, 0);                             //Set the alignment of the craft by the droping style
				}
				float loopAngle = 0.1f * (appTime - this.appTime);
				SetNewMatrixAfterSpinnedAroundAnVector(upAxis, loopAngle);
			}
			theAPositon.Position += (vSpeed * (appTime - this.appTime));
			float groundHeight = ((AbstractGraphicWindow)this.aircraftsContainer.graphicWindow).GroundHeightField(theAPositon.X, theAPositon.Y, theAPositon.Z).height;
			if ((theAPositon.Y - groundHeight) < 0f)   //If crashed with the ground
			{
				// After impact the wreck is placed 100 above the ground and frozen; isMotionless
				// stops all further position updates.
				theAPositon.Y = groundHeight + 100f;
				this.isMotionless = true;
			}
		}

		protected override void GetNonLandingForces()
		{
			//Driving force from attached engine
			Vector3 powerDirection = ((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.powerDirection;
			// powerDirection is a copy, so turning it into world space leaves the type's stored
			// value unchanged.
			powerDirection.TransformNormal(this.aircraftMatrixPreScale);
			this.drivingForces.Add(this.Kpf * this.powerStrength * powerDirection);

			//Driving force from gravity
			Vector3 gravityForce = this.Kgf * this.mass * new Vector3(0, -1, 0);
			drivingForces.Add(gravityForce);

			//Friction force
			if (this.vSpeed.Length() != 0)
			{
				//Calculate frictional force in 3 specific directions
				Vector3 projecedSpeedOnXAxis = Vector3.Dot(this.vSpeed, this.xAxis) * this.xAxis;
				Vector3 projecedSpeedOnYAxis = Vector3.Dot(this.vSpeed, this.yAxis) * this.yAxis;
				Vector3 projecedSpeedOnDirection = Vector3.Dot(this.vSpeed, this.direction) * this.direction;

				// Speed along xAxis is damped 4 times as hard as speed along the heading and speed
				// along yAxis 8 times as hard, which makes the heading the direction that carries
				// speed.
				float kff_for_frontface = 4f, kff_for_sideface = 8f;
				Vector3 frictionForce4YAxis = -Kff * kff_for_frontface * projecedSpeedOnXAxis;
				Vector3 frictionForce4XAxis = -Kff * kff_for_sideface * projecedSpeedOnYAxis;
				Vector3 frictionForce4Direction = -Kff * (projecedSpeedOnDirection);
				this.frictionForces.Add(frictionForce4YAxis);
				this.frictionForces.Add(frictionForce4XAxis);
				this.frictionForces.Add(frictionForce4Direction);
			}

			//Raising and Downing pit force
			raiseForce = Vector3.Empty;
			if (this.vSpeed.Length() > My3DUtil.KMPH2CMPS(1f))
			{
				//This is for maintain the attitude of the aircraft
				this.GetRaiseStrength(gravityForce);
				// theta tilts the lift axis from yAxis toward the heading by maxRaiseAngle times
				// raiseStrength; at raiseStrength 0 the axis is yAxis itself.
				float theta = this.maxRaiseAngle * this.raiseStrength;
				//Combination by xAxis and yAxis is above xAxis and yAxis plane
				Vector3 upperYAxis = this.yAxis * (float)Math.Cos(theta) + direction * (float)Math.Sin(theta);
				upperYAxis.Normalize();
				// The force opposes the speed component along the tilted axis, so it damps
				// vertical motion rather than adding thrust.
				raiseForce = -this.Krf * Vector3.Dot(upperYAxis, vSpeed) * upperYAxis;
			}
			//For damping
			drivingForces.Add(raiseForce);
		}

		private void GetRaiseStrength(Vector3 vForce)
		{
			//This will make the airplane keep the attitude regardless of wind and gravity
			if (this.isBeenHit){
				return;
			}
			if ( this.vSpeed.Length() < 1 ) { //Avoid nan error
				return;
			}
			if (isRaisingDown || isRaisingUp) {
				return;
			}
			
			// Force and speed are projected onto the plane's y and forward axes; the angle solved
			// below tilts the lift axis so that drag on it cancels this force.
			float aY = Vector3.Dot(vForce, this.yAxis);	//Get force by gravity and pressure on the y axis
			float kv = this.Krf;
			float vY = - Vector3.Dot(this.vSpeed, this.yAxis);	//Get forward speed on the y axis
			float vZ = - Vector3.Dot(this.vSpeed, this.direction);	//Get forward speed on the direction
			float fY = kv * vY;	//Get friction on the y axis
			float fZ = kv * vZ; //Get friction on the direction axis
			float resF = aY;	//Resolving all the force on the y axis as minix

			//Resolved force on the y axis
			float compositionX = fY / 2f;
			float compositionY = fZ / 2f;
			float compositionZ = -fY / 2f - resF;

			// radius is the length of the (X, Y) part; when both components are zero the division
			// would give NaN, so the previous raiseStrength is kept.
			float radius = (float)System.Math.Sqrt(compositionX * compositionX + compositionY * compositionY);
			if (radius == 0) { //Avoid nan error
				return;	
			}
			compositionX = compositionX / radius;
			compositionY = compositionY / radius;
			compositionZ = compositionZ / radius;

			//Avoid nan error for the recursive function
			if (Math.Abs(compositionZ) > 1) {
				compositionZ = Math.Sign(compositionZ);	
			}

			//Calculate the position angle between vector and z axis plane
			float rtheta2 = My3DUtil.GetPositionAngleByTwoAxisValues(compositionY, compositionX);
			float rtheta = (float)Math.Asin(compositionZ);
			// The raise angle is halfway between the asin angle and the position angle, then
			// divided by maxRaiseAngle and clamped to [-1, 1].
			float investigatedTheta = (rtheta - rtheta2)/2f;

			//Give the raiseStrength by the power caused by gravity
			//The basic raise style is same as other type, using ti radian * raiseStrength
			this.raiseStrength = investigatedTheta / maxRaiseAngle;
			//Avoid nan error
			if (System.Math.Abs(this.raiseStrength) > 1f)
			{
				this.raiseStrength = Math.Sign(this.raiseStrength);	
			}
		}

		private void UpdateSpeed(float appTime, Vector3 oldDirection)
		{
			if (!this.isBeenHit)
			{
				float staticRotationForce = 0.8f;
				if (this.wheels.IsAnyWheelTouched)
				{//When the wheel are touched to the ground
					UpdateSpeedForOnLand(appTime, oldDirection, staticRotationForce);
				}
				else
				{
					UpdateSpeedForInAir(appTime, oldDirection, staticRotationForce);
				}

				//Calcuate for the minimum radius for push up
				this.minPitchRadius = 1f * vSpeed.Length() / (2f * (float)System.Math.Cos(System.Math.PI / 2 - 0.5));
				this.minSwingRadius = 1f * vSpeed.Length() / (2f * (float)System.Math.Cos(System.Math.PI / 2 - 0.5));

				// Speed for adjusting and positioningr, 1f is the expecting speed
				float divide = (float)Math.Abs((this.vSpeed.X * this.direction.X + this.vSpeed.Y * this.direction.Y + this.vSpeed.Z * this.direction.Z) / 18000); //When flying upwards or horizontaly, divide will be big
				this.pitchStrengthIncreaseRate = pitchStrengthIncreaseRateDefault * divide;
				this.swingStrengthIncreaseRate = swingStrengthIncreaseRateDefault * divide;
				this.rollStrengthIncreaseRate = rollStrengthIncreaseRateDefault * divide;
			}
			else{
				UpdateSpeedForInAir(appTime, oldDirection, 0);
			}
		}

		private void LevelPitch(float appTime)
		{
			this.isPitchingUp = false;
			this.isPitchingDown = false;
			this.isSwingLeft = false;
			this.isSwingRight = false;
			this.isRaisingDown = false;
			this.isRaisingUp = false;

			// Leveled requires a pitch error under 0.1 degree, the plane upright, and the wings
			// within 0.01 of horizontal.
			if ((Geometry.RadianToDegree((float)this.OrientVertically(appTime, 0f)) < 0.1f) && (this.yAxis.Y > 0f)
				&& (System.Math.Abs(this.xAxis.Y) < 0.01f))
			{//When the plane is almost leveled
				this.isLeveled = true;
			}
		}

		private bool SelectTarget()
		{
			ArrayList smallRadarObjects = GetSmallRadarObjects();
			foreach (SmallRadarObject smallRadarObject in smallRadarObjects)
			{
				// Only a dead target moves the index, and only by one per frame, so the next
				// living object is reached over successive frames; a missing index is left to
				// CheckTargetPosition.
				if ((smallRadarObject.index == this.chasingTargetIndex) && !smallRadarObject.isAlive)
				{	//When the selectedindex is for the plane destroyed, select next
					ResetAutoManipulationSettings();
					this.isLeveled = false;
					this.isFiringMachineGun = false;
					this.chasingTargetIndex++;
					return true;
				}
			}
			return false;
		}

		private void CheckTargetPosition(float appTime)
		{	//Decide whether should shoot the target or fly toward it
			ArrayList smallRadarObjects = GetSmallRadarObjects();
			bool findIt = false;
			foreach (SmallRadarObject smallRadarObject in smallRadarObjects)
			{
				if (smallRadarObject.index == this.chasingTargetIndex)
				{//When the index for target has found
					findIt = true;
					// Firing decisions are made only above the ground surface; on or under it the
					// firing flags keep their previous values.
					if ((this.position.Y - ((AbstractGraphicWindow)this.aircraftsContainer.graphicWindow).GroundHeightField(this.position.X, this.position.Y, this.position.Z).height) > 0)
					{	//When above the ground
						if ((float)(smallRadarObject.projectAngle * 180 / System.Math.PI) < 4)
						{	//When the angle of the target is low than 4 degrees
							// in missile
							float End_speed = 10.0f;
							float Launch_speed = 45f;
							float Launch_distance = 150000f;
							// beta is the cube root of end speed over launch speed, (10/45)^(1/3)
							// ≈ 0.606, so Range_coef ≈ 0.606*150000/0.394 ≈ 230700 and deno grows
							// with the cube of (Range_coef + distance).
							float beta = (float)System.Math.Pow(End_speed / Launch_speed, 1.0f / 3.0f);
							float Range_coef = beta * Launch_distance / (1 - beta);
							float Air_drag_factor = End_speed / (Range_coef * Range_coef * Range_coef);

							Vector3 plusVector3 = smallRadarObject.vPosition;
							float vDisLen = (plusVector3).Length();
							float deno = Air_drag_factor * (Range_coef + vDisLen) * (Range_coef + vDisLen) * (Range_coef + vDisLen);
							// angleBetween is in degrees and compares the target's velocity with
							// the reverse of this plane's heading: near 0 the target is flying
							// straight at us, near 180 it flies the same way ahead of us.
							float angleBetween = My3DUtil.GetAngleBetweenTwoVectors(smallRadarObject.speedAbs, -1 * this.direction, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(smallRadarObject.speedAbs, -1 * this.direction)) *180/(float)Math.PI;
							if (vDisLen < 200000)
							{//When distance is near
								// A missile is fired when the target is slow and close, within the
								// drag-derived angle at mid range, within 45 degrees from 150000
								// to 200000, or nearly aligned with us (within 10 degrees) under
								// 150000.
								if ((smallRadarObject.speedAbs.Length() < My3DUtil.KMPH2CMPS(300) && vDisLen < 70000)
									||(angleBetween < deno && vDisLen < 140000) || (angleBetween < 45 && vDisLen >= 150000)
									|| ((180f - angleBetween < 10) && (vDisLen < 150000)))
								{//When target is not so fast, at the rear of the plane or a horizental target flying into sight
									// Firing also needs more than 10.1 s since the last missile
									// and swing and raise strengths both under 0.2, so a missile
									// never leaves during a hard turn.
									if ((appTime - lastMissileFireTime > 10.1) && System.Math.Abs(this.SwingStrength) < 0.2f && System.Math.Abs(this.raiseStrength) < 0.2f)
									{//When attitude is steady and has passed 10s since last firing
										this.isFiringMissile = true;
										lastMissileFireTime = appTime;
									}
								}
							}
						}

						// The gun is held back while one of our fired missiles is already tracking
						// this target.
						bool isMissilefired = false;
						foreach (Missile missile in this.missiles.missiles)
						{   //Check all missiles, when one of the fired missile has chased the target, false this.isFiringMissile
							// This compares against chasingTarget from the previous frame, which
							// is only assigned further down, so on the first pass chasingTarget
							// must already be set.
							if (missile.isFired && missile.target != null && missile.target.aircraftIndex == this.chasingTarget.index)
							{
								isMissilefired = true;
								break;
							}
						}
						bool isGunFiring = false;
						if (!isMissilefired && (float)(smallRadarObject.projectAngle * 180 / System.Math.PI) < 2f)
						{	//When the angle of the target is low than 2 degrees, free from escape force
							Vector3 plusVector3 = smallRadarObject.vPosition;
							if (plusVector3.Length() < 150000f)
							{	//When distance is near
								isGunFiring = true;
							}
						}
						// The gun flag is rewritten every frame, so it turns off as soon as the
						// aim leaves 2 degrees or the range goes past 150000.
						isFiringMachineGun = isGunFiring;
					}
					this.chasingTarget = smallRadarObject;
					break;
				}
			}
			// When no radar object carries the chased index, the flag goes false and UpdateTasks
			// switches the task to landing.
			this.isChaseTargetExist = findIt;
		}

		private bool CheckHeight()
		{//If the craft is low and almost level, no height check passes
			bool result = true;
			// Below 2000 with pitch under 0.03 rad the check fails and the auto settings are
			// reset, so the caller lifts the plane with Rise.
			if (position.Y < 2000f && System.Math.Abs(this.pitchAngle) < 0.03f)
			{
				result = false;
			}

			if (!result)
			{	//When in safety region
				ResetAutoManipulationSettings();
			}
			return result;
		}

		private bool CheckDistance()
		{	//Check the aircraft not too far from the battle place
			bool result = true;
			Vector3 vPlaneToTarget = chasingTarget.vAbsPosition - this.position;
			// The distance is horizontal only (X and Z); height difference is ignored.
			float dis = (float)System.Math.Sqrt(vPlaneToTarget.X * vPlaneToTarget.X + vPlaneToTarget.Z * vPlaneToTarget.Z);
			if (dis > 300f)
			{
				result = false;
				this.isHorizontalAdjustingByPoint = true;
				this.horizontalAdjustPoint = chasingTarget.vAbsPosition;
			}
			return result;
		}

		private bool CheckMissiles()
		{   //Check the missile chasing him
			bool result = true;
			foreach (Aircraft aircraft in  aircraftsContainer.aircrafts)
			{
				foreach (Missile missile in aircraft.missiles.missiles)
				{
					// Only missiles still in sight that target this aircraft count; any one within
					// 50 units fails the check.
					if (!missile.isOutofSight && (missile.target!=null && missile.target.aircraftIndex == this.aircraftIndex))
					{
						Vector3 direction = this.position - missile.position;
						float leng = direction.Length();
						if (leng < 50f)
						{//When near the missile, give up pitch down for escape
							result = false;
						}
					}
				}
			}
			return result;
		}

		private void PullUp()
		{
			// Clearing isLeveled makes the next Climb or ChasingTarget call level the pitch again
			// before anything else.
			this.isLeveled = false;
			this.canLevelRoll = true;
			float yAxisY = (float)System.Math.Abs(this.yAxis.Y);
			float xAxisY = (float)System.Math.Abs(this.xAxis.Y);
			if (this.yAxis.Y > 0f)
			{	//When plane head air up
				if (this.xAxis.Y > 0f)
				{	//When left wings is up
					if (yAxisY > xAxisY)
					{	//When yAxis is bigger, pitch up more
						if (xAxisY > (yAxisY / 2f))
						{	//When xAxis is bigger half of yAxis, some angle pitching and swing
							this.isPitchingDown = false;
							this.isPitchingUp = true;
							this.isSwingLeft = true;
							this.isSwingRight = false;
							return;
						}
						else
						{	//When xAxis is smaller than half of yAxis, just pitching up
							this.isPitchingDown = false;
							this.isPitchingUp = true;
							this.isSwingLeft = false;
							this.isSwingRight = false;
							return;
						}
					}
					if (yAxisY < xAxisY)
					{   //When xAxis is bigger, roll more
						if (yAxisY > (xAxisY / 2))
						{	//When xAxis is smaller half of yAxis, some angle pitching and swing
							this.isPitchingDown = false;
							this.isPitchingUp = true;
							this.isSwingLeft = true;
							this.isSwingRight = false;
							return;
						}
						else
						{	//When xAxis is bigger than half of yAxis, just swing left because the nose already pitch up
							this.isPitchingDown = false;
							this.isPitchingUp = false;
							this.isSwingLeft = true;
							this.isSwingRight = false;
							return;
						}
					}
					{	//When both xAxis and yAxis are same, roll and pitch is in the same ratio
						this.isPitchingDown = false;
						this.isPitchingUp = true;
						this.isSwingLeft = true;
						this.isSwingRight = false;
						return;
					}
				}
				else//When right wings is up
					if (this.xAxis.Y < 0f)
				{
					if (yAxisY > xAxisY)
					{	//When yAxis is bigger, pitch up more
						if (xAxisY > (yAxisY / 2f))
						{	//When xAxis is bigger half of yAxis, some angle pitching and swing
							this.isPitchingDown = false;
							this.isPitchingUp = true;
							this.isSwingLeft = false;
							this.isSwingRight = true;
							return;
						}
						else
						{	//When xAxis is smaller than half of yAxis, just pitching up
							this.isPitchingDown = false;
							this.isPitchingUp = true;
							this.isSwingLeft = false;
							this.isSwingRight = false;
							return;
						}
					}
					if (yAxisY < xAxisY)
					{   //When xAxis is bigger, roll more
						if (yAxisY > (xAxisY / 2))
						{	//When xAxis is smaller half of yAxis, some angle pitching and swing
							this.isPitchingDown = false;
							this.isPitchingUp = true;
							this.isSwingLeft = false;
							this.isSwingRight = true;
							return;
						}
						else
						{	//When xAxis is bigger than half of yAxis, just swing left because the nose already pitch up
							this.isPitchingDown = false;
							this.isPitchingUp = false;
							this.isSwingLeft = false;
							this.isSwingRight = true;
							return;
						}
					}
					{	//When both xAxis and yAxis are same, roll and pitch is in the same ratio
						this.isPitchingDown = false;
						this.isPitchingUp = true;
						this.isSwingLeft = false;
						this.isSwingRight = true;
						return;
					}
				}
				else
				{	//When just direction, just pitch more
					this.isPitchingDown = false;
					this.isPitchingUp = true;
					this.isSwingLeft = false;
					this.isSwingRight = false;
					return;
				}
			}
			if (this.yAxis.Y < 0f)
			{	//When plane head air down
				if (this.xAxis.Y > 0f)
				{	//When left wings is up
					if (yAxisY > xAxisY)
					{	//When yAxis is bigger, pitch up more
						if (xAxisY > (yAxisY / 2f))
						{	//When xAxis is bigger half of yAxis, some angle pitching and swing
							this.isPitchingDown = true;
							this.isPitchingUp = false;
							this.isSwingLeft = true;
							this.isSwingRight = false;
							return;
						}
						else
						{	//When xAxis is smaller than half of yAxis, just pitching up
							this.isPitchingDown = true;
							this.isPitchingUp = false;
							this.isSwingLeft = false;
							this.isSwingRight = false;
							return;
						}
					}
					if (yAxisY < xAxisY)
					{   //When xAxis is bigger, roll more
						if (yAxisY > (xAxisY / 2))
						{	//When xAxis is smaller half of yAxis, some angle pitching and swing
							this.isPitchingDown = true;
							this.isPitchingUp = false;
							this.isSwingLeft = true;
							this.isSwingRight = false;
							return;
						}
						else
						{	//When xAxis is bigger than half of yAxis, just swing left because the nose already pitch up
							this.isPitchingDown = false;
							this.isPitchingUp = false;
							this.isSwingLeft = true;
							this.isSwingRight = false;
							return;
						}
					}
					{	//When both xAxis and yAxis are same, roll and pitch is in the same ratio
						this.isPitchingDown = true;
						this.isPitchingUp = false;
						this.isSwingLeft = true;
						this.isSwingRight = false;
						return;
					}
				}
				else
				{//When right wings is up
					if (this.xAxis.Y < 0f)
					{
						if (yAxisY > xAxisY)
						{	//When yAxis is bigger, pitch up more
							if (xAxisY > (yAxisY / 2f))
							{	//When xAxis is bigger half of yAxis, some angle pitching and swing
								this.isPitchingDown = true;
								this.isPitchingUp = false;
								this.isSwingLeft = false;
								this.isSwingRight = true;
								return;
							}
							else
							{	//When xAxis is smaller than half of yAxis, just pitching up
								this.isPitchingDown = true;
								this.isPitchingUp = false;
								this.isSwingLeft = false;
								this.isSwingRight = false;
								return;
							}
						}
						if (yAxisY < xAxisY)
						{   //When xAxis is bigger, roll more
							if (yAxisY > (xAxisY / 2))
							{	//When xAxis is smaller half of yAxis, some angle pitching and swing
								this.isPitchingDown = true;
								this.isPitchingUp = false;
								this.isSwingLeft = false;
								this.isSwingRight = true;
								return;
							}
							else
							{	//When xAxis is bigger than half of yAxis, just swing left because the nose already pitch up
								this.isPitchingDown = false;
								this.isPitchingUp = false;
								this.isSwingLeft = false;
								this.isSwingRight = true;
								return;
							}
						}
						{	//When both xAxis and yAxis are same, roll and pitch is in the same ratio
							this.isPitchingDown = true;
							this.isPitchingUp = false;
							this.isSwingLeft = false;
							this.isSwingRight = true;
							return;
						}
					}
					else
					{	//When just direction, just pitch more
						this.isPitchingDown = true;
						this.isPitchingUp = false;
						this.isSwingLeft = false;
						this.isSwingRight = false;
						return;
					}
				}
			}
			// This point is reached only when yAxis.Y is exactly 0, meaning the plane is on its
			// side or vertical.
			if (this.direction.Y > 0)
			{	//When direction is up and xAxis is almost level, going to crash soon, prevent it
				if (!this.isPitchingDown && !this.isPitchingUp)
				{
					this.isPitchingUp = true;
				}

				if (xAxis.Y > 0.5)
				{	//Altanative left and right
					// With the wings past 0.5 the swing follows the raised wing to bring it back
					// down.
					this.isSwingLeft = true; //What ever induces rashing
					this.isSwingRight = false;
				}
				else if (xAxis.Y < -0.5)
				{
					this.isSwingLeft = false; //What ever induces rashing
					this.isSwingRight = true;
				}
				else
				{
					this.isSwingLeft = false; //What ever induces rashing
					this.isSwingRight = false;
				}
				return;
			}
			if (this.direction.Y <= 0)
			{	//When direction is down and xAxis is almost top to bottom, going to crash soon, prevent it
				if (this.xAxis.Y > 0f)
				{
					this.isPitchingDown = false;
					this.isPitchingUp = false;
					this.isSwingLeft = true;
					this.isSwingRight = false;
					return;
				}
				if (this.xAxis.Y < 0f)
				{
					this.isPitchingDown = false;
					this.isPitchingUp = false;
					this.isSwingLeft = false;
					this.isSwingRight = true;
					return;
				}
				this.isPitchingDown = false;
				this.isPitchingUp = false;
				this.isSwingLeft = false;
				this.isSwingRight = false;
				return;
			}
		}

		private void ChasingTarget(float appTime)
		{	
			float disPlaneToTarget = (float)chasingTarget.vPosition.Length();  //Distance from plane to target
			// Leveling comes first unless the target is both within 45 degrees and closer than
			// 50000; a target that close and in front is chased even while not level.
			if (!(chasingTarget.projectAngle < Math.PI / 4) || !(disPlaneToTarget < 50000))
			{
				if (!isLeveled)
				{
					LevelPitch(appTime); //Keep the attitude horizontal
					return;
				}
			}

			float pitchCurveAdjustLen = 2f * this.minSwingRadius;	//anyway
			float dis = (chasingTarget.vPosition - new Vector3(0f, 0f, pitchCurveAdjustLen)).Length();

			float achievableAngularRate = 1.0f;
			float expectedTurnRate = 0.6f;
			float range2MakeAngle = 150; 
			// beta = (1.0/0.6)^(1/3) ≈ 1.186, which is above 1, so turnRange = 1.186*150/(1-1.186)
			// comes out negative (about -956).
			float beta = (float)System.Math.Pow(achievableAngularRate / expectedTurnRate, 1.0f / 3.0f);
			float turnRange = beta * range2MakeAngle / (1 - beta); 
			//Air_drag_factor is designed to make the chasing fly plane more expected
			float airDragFactor = achievableAngularRate / (turnRange * turnRange * turnRange);

			float absTargetDisPlaneToTarget = (float)chasingTarget.vPosition.Length();

			// a little estimation for target movement to make the plane chasing steady
			Vector3 TarSpeed = 0.3f * new Vector3(-chasingTarget.speed.Z, chasingTarget.speed.X, chasingTarget.speed.Y);
				
			// vPosition is remapped as (-Z, X, Y) so that X holds the forward offset and Y and Z
			// hold the two side offsets passed to the angle helper.
			Vector3 vTargetSpeed = new Vector3(-chasingTarget.vPosition.Z, chasingTarget.vPosition.X, chasingTarget.vPosition.Y);
			Vector3 vTargetSpeedUpward = vTargetSpeed + TarSpeed;

			float ratioPitch = My3DUtil.GetPositionAngleByTwoAxisValues(vTargetSpeedUpward.X, vTargetSpeedUpward.Y);
			float ratioSwing = My3DUtil.GetPositionAngleByTwoAxisValues(vTargetSpeedUpward.X, vTargetSpeedUpward.Z) ;

			// A projected angle above pi zeroes both ratios, so neither approach receives a turn
			// command this frame.
			if ( chasingTarget.projectAngle > Math.PI) {
				ratioPitch = 0;
				ratioSwing = 0;
			}

			float pitchActualRate = ratioPitch; // PitchStrengthFactor of target

			float swingCurveAdjustLen = 2f * this.minSwingRadius;	//anyway
			float ip = (chasingTarget.vPosition - new Vector3(0f, -swingCurveAdjustLen, 0f)).Length();
			float in1 = (chasingTarget.vPosition - new Vector3(0f, swingCurveAdjustLen, 0f)).Length();

			bool Flag = dis > pitchCurveAdjustLen;
			Flag = (Flag && (ip > swingCurveAdjustLen));
			Flag = (Flag && (in1 > swingCurveAdjustLen));
			Flag = Flag && ((chasingTarget.projectAngle > (System.Math.PI / 4.0d)) ? (System.Math.Abs(pitchActualRate) * 180.0d / System.Math.PI) >= 10.0d : true);

			float scaleOfPitchStrengthActualRate = 0.5f;
			if (System.Math.Abs(pitchActualRate) < Geometry.DegreeToRadian(5f))
			{
				scaleOfPitchStrengthActualRate = 4f;
			}
				
			// upDownValue keeps the sign of swingStrength but grows with its square, scaled by 4
			// when the pitch offset is under 5 degrees and by 0.5 otherwise; e.g. swingStrength
			// 0.5 with a small offset gives 0.5*0.5*4 = 1.0, and -0.5 gives -1.0.
			float upDownValue = System.Math.Sign(this.swingStrength) * (float)System.Math.Pow(this.swingStrength, 2) * scaleOfPitchStrengthActualRate;
			ThingsToDoBeforeSwingOperation();
			Aproaching(appTime, pitchActualRate, upDownValue,
				ref isPlusXAproachStarted, ref isMinusXAproachStarted, 
				ref isPlusXAproachSwingReducing, ref isMinusXAproachSwingReducing, 
				ref plusXAproachLastX, ref minusXAproachLastX, 
				ref this.isSwingRight, ref this.isSwingLeft, ref lastSwingKeyReleaseTime);	//In X-Z plane

			Vector3 vUpToDownDir = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(direction, chasingTarget.vAbsPosition - position);
			vUpToDownDir *= 1 / vUpToDownDir.Length();

			// Pitch approaching runs only when the target lies at negative Z in plane space:
			// beyond 100 units always, and within 100 units only when the pitch offset is under 20
			// degrees.
			bool isUpward = ((disPlaneToTarget > 100) //Make the pitch more agile if near the target and in the region behind the target from X-Z Plane
				&& (chasingTarget.vPosition.Z < 0f))
				|| ((chasingTarget.vPosition.Z < 0f)//Give it more of control when the target is behind and direction not too much different and height is low
				&& (disPlaneToTarget <= 100)
				&& (System.Math.Abs(pitchActualRate) * 180.0f / System.Math.PI < 20));

			//Adjust Attitude by target position
			float lengUpFromPB = ratioSwing;	//Using Y axis to caculate
			float scaleOfPitchMoveActualRate = 0.5f;
			if (System.Math.Abs(pitchActualRate) < Geometry.DegreeToRadian(5f))
			{
				scaleOfPitchMoveActualRate = 4f;
			}
			
			//Catch up to the target
			float upDownMoveValue = -System.Math.Sign(this.pitchStrength) * (float)System.Math.Pow(this.pitchStrength, 2) * scaleOfPitchMoveActualRate;
			if (isUpward)
			{
				Aproaching(appTime, lengUpFromPB, upDownMoveValue,
					ref isPlusYAproachStarted, ref isMinusYAproachStarted,
					ref isPlusYAproachSwingReducing, ref isMinusYAproachSwingReducing,
					ref plusYAproachLastY, ref minusYAproachLastY,
					ref this.isPitchingDown, ref this.isPitchingUp, ref lastPitchKeyReleaseTime);	//In Y-Z plane
			}
			else
			{
				// The release time is stored only on the frame the pitch keys go from pressed to
				// released, so later frames keep the first release time.
				if (isPitchingDown || isPitchingUp)
				{//If last state was pitching, remember the time of the key releasing
					lastPitchKeyReleaseTime = appTime;
				}
				isPitchingDown = false;
				isPitchingUp = false;
			}

			//When almost going to the target, set all thing back to normally
			if (System.Math.Abs(pitchActualRate) < 0.5 && System.Math.Abs(lengUpFromPB) < 0.5 && disPlaneToTarget > 50)
			{//When almost aiming the target, start level angle rolling and go straight
				this.canLevelRoll = true;
			}
			else
			{
				this.canLevelRoll = false;
				this.isLevelingRollStarted = false;
			}
		}

		public override void ResetAutoManipulationSettings()
		{
			this.isMinusXAproachStarted = false;
			this.isPlusXAproachStarted = false;
			this.isMinusYAproachStarted = false;
			this.isPlusYAproachStarted = false;
			this.isLevelingPitchStarted = false;

			// Both step machines restart from AdjAttitude with isStepFinished set, so the next
			// step re-runs its one-time setup.
			this.brain.landingStep = AirplaneBrain.LandingStep.AdjAttitude;
			this.brain.cruisingStep = AirplaneBrain.CruisingStep.AdjAttitude;
			this.brain.isStepFinished = true;
			//To open other flag
			base.ResetAutoManipulationSettings();
		}

		#region AirplaneBrain class

		public partial class AirplaneBrain
		{
			private Airplane body;
			public LandingStep landingStep;
			public CruisingStep cruisingStep;
			public ArrayList actions = new ArrayList();
			public bool isStepFinished = true;
			private float heightBeforeLanding = 50000f;
			private float lastBodyToRunwayCenterOnDir;

			public AirplaneBrain(Airplane body)
			{
				this.body = body;
			}

			public void UpdateControlFactorControlers(float appTime)
			{
				if (this.body.isAutoPilot)
				{
					UpdateActions(appTime);
					UpdateTasks(appTime);
				}
			}

			private void UpdateActions(float appTime)
			{
				switch (this.body.task)
				{
					case AirplaneTask.cruising:
						SetActionsForCruising(appTime);
						break;
					case AirplaneTask.destroyTarget:
						SetActionsForDestroyTarget(appTime);
						break;
					case AirplaneTask.landing:
						SetActionsForLanding(appTime);
						break;
					case AirplaneTask.takeOff:
						break;
				}
			}

			#region Common parts

			private bool CheckInteruptions(float appTime, bool conditionForGroundCrash, bool conditionForGroundHeight)
			{
				if (conditionForGroundCrash && !this.body.CheckSafety(appTime))
				{//Level the pitch to stop crashing to the ground
					this.body.ResetAutoManipulationSettings();
					this.body.PullUp();
					return false;
				}
				if (conditionForGroundHeight && System.Math.Abs(this.body.GetNoseAngle()) < Geometry.DegreeToRadian(30f) && !this.body.CheckHeight())
				{	//For avoiding the collision to the island
					this.body.Rise(appTime);
					return true;
				}
				return true;
			}

			#endregion



			#region Actions for landing
			private void SetActionsForLanding(float appTime)
			{
				Vector3 vBodyToRunwayCenter = new Vector3(this.body.position.X - this.body.landingInfo.RunwayCenter.X, 0f, this.body.position.Z - this.body.landingInfo.RunwayCenter.Z);
				// Ground crash checks stop at the Landing step and island height checks stop at
				// LineUpToRunway, so the final descent is not pulled back up.
				if (!CheckInteruptions(appTime, landingStep < LandingStep.Landing, landingStep < LandingStep.LineUpToRunway)) {
					return;
				}
				switch (landingStep)
				{	//Landing process				
					case LandingStep.AdjAttitude:
						if (isStepFinished)
						{	//Clean the last changes
							isStepFinished = false;
							if ( body.powerStrength != 0.5f ) {
								body.powerStrength = 0.5f;
							}
						}
						this.body.Climb(appTime, heightBeforeLanding, true);
						if (System.Math.Abs(heightBeforeLanding - this.body.position.Y) < 1f)
						{//When the craft has come to the height where it is going to land
							// Above half max speed the plane cuts to 0.1 power, otherwise it goes
							// to full power; AdjSpeed keeps this until the speed crosses half max
							// speed.
							if ( body.vSpeed.Length() > body.maxSpeed/2 ) {
								body.powerStrength = 0.1f;
							} else {
								body.powerStrength = 1f;
							}
							isStepFinished = true;
							landingStep = LandingStep.AdjSpeed;
							break;
						}
						break;
					case LandingStep.AdjSpeed:
						if ((body.powerStrength == 0.1f && body.vSpeed.Length() < body.maxSpeed/2) ||
							(body.powerStrength == 1f && body.vSpeed.Length() > body.maxSpeed/2) )
						{//When the craft has slown down (which is near the speed of running on the land)
							body.powerStrength = 0.5f;
							isStepFinished = true;
							landingStep = LandingStep.AproachRunwayCenter;
						}
						if (landingStep == LandingStep.AdjSpeed) {
							if (body.vSpeed.Length() > body.maxSpeed/2) {
								body.powerStrength = 0.1f;
							} else {
								body.powerStrength = 1f;
							}
						}
						break;
					case LandingStep.AproachRunwayCenter:
						body.Climb(appTime, heightBeforeLanding);
						if (isStepFinished)
						{
							isStepFinished = false;
							// Starting at 0 makes the first product 0, so the crossing test cannot
							// fire on the first frame.
							lastBodyToRunwayCenterOnDir = 0f;
							body.horizontalAdjustTurnDirection = 0;
							body.isHorizontalAdjustingByDirection = false;
							body.isHorizontalAdjustingByPoint = true;
							body.horizontalAdjustPoint = body.landingInfo.RunwayCenter;
							body.isHorizontalAdjustingFineTune = true;
						}
						//This is a step of going road center of the landing target 'AdjustHorizontalDirection'
						body.AdjustHorizontalDirection(appTime);
						//Check if the craft got on the road
						float u = Vector3.Dot(body.direction, vBodyToRunwayCenter);
						// The step ends when the forward projection changes sign, meaning the
						// runway center has passed abeam, and the sideways offset is under 10000.
						if ((u * this.lastBodyToRunwayCenterOnDir < 0f) && System.Math.Abs(Vector3.Dot(My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(body.direction, new Vector3(0f, 1f, 0f)), vBodyToRunwayCenter)) < 10000f)
						{	//In this logic, 'AdjustHorizontalDirection' cause big change of direction
							//When the craft passed throgh road center, turn direction to the road and the influence of GetVerticalStrength is minimized
							isStepFinished = true;
							landingStep = LandingStep.AproachLandingStartPt;
						}
						this.lastBodyToRunwayCenterOnDir = u;	//For compare the relation of the body and the road center
						break;
					case LandingStep.AproachLandingStartPt:
						body.Climb(appTime, body.landingInfo.RunwayHeadPoint.Y + 10000f);
						if (isStepFinished)
						{
							isStepFinished = false;
							body.horizontalAdjustTurnDirection = 0;
							body.isHorizontalAdjustingByDirection = true;
							body.isHorizontalAdjustingByPoint = false;
							body.horizontalAdjustDirection = body.landingInfo.RunwayDirection;
						}
						//This is a step of going road center of the landing target 'AdjustHorizontalDirection'
						body.AdjustHorizontalDirection(appTime);
						// 500000 of horizontal distance from the center leaves room for the turn
						// back onto the runway.
						if (vBodyToRunwayCenter.Length() > 500000)
						{	//When it will be necessary to turn to road around the head point
							isStepFinished = true;
							landingStep = LandingStep.TurnToRunway;
							break;
						}
						break;
					case LandingStep.TurnToRunway:
						if (isStepFinished)
						{
							isStepFinished = false;
							float angleKey = My3DUtil.GetAngleBetweenTwoVectors(body.landingInfo.RunwayDirection, vBodyToRunwayCenter, new Vector3(0f, 1f, 0f));
							//When the target are on left of the current rotation direction, turn right
							if (angleKey < 0)
							{
								body.horizontalAdjustTurnDirection = 1;
							}
							else
							{
								body.horizontalAdjustTurnDirection = 2;
							}
							body.isHorizontalAdjustingByDirection = true;
							body.isHorizontalAdjustingByPoint = false;
							// The plane points opposite RunwayDirection, i.e. from head toward
							// tail, to line up on approach.
							body.horizontalAdjustDirection = -1 * body.landingInfo.RunwayDirection;
						}
						body.AdjustHorizontalDirection(appTime);
						if ((body.SwingStrength == 0) && Vector3.Dot(body.direction, body.landingInfo.RunwayDirection) > 0 && System.Math.Abs(body.xAxis.Y) < 0.05f)
						{	//When the swing of the craft has stabilized, go to next step avoiding blocking the control
							body.isLeveled = false;
							isStepFinished = true;
							landingStep = LandingStep.LineUpToRunway;
							break;
						}
						break;
					case LandingStep.LineUpToRunway:
						if (isStepFinished)
						{	//This step should be after the above attitude is stabilized
							isStepFinished = false;
						}
						body.Climb(appTime, body.landingInfo.RunwayHeadPoint.Y + (5000));
						body.OrientHorizontally(appTime, -1f * (body.landingInfo.RunwayDirection));
						body.LineUpLine(appTime, body.landingInfo.RunwayDirection, body.landingInfo.RunwayCenter);

						Vector3 vAircraftToRunwayHeadPt;
						vAircraftToRunwayHeadPt.X = body.position.X - body.landingInfo.RunwayHeadPoint.X;
						vAircraftToRunwayHeadPt.Y = 0;
						vAircraftToRunwayHeadPt.Z = body.position.Z - body.landingInfo.RunwayHeadPoint.Z;
						float disOfAircraftToRunwayHeadPtOnGround = vAircraftToRunwayHeadPt.Length();
						// Within 250000 horizontal units of the head point, power drops to 0.2 and
						// the wheels come down; within 20000 the Landing step begins.
						if ( disOfAircraftToRunwayHeadPtOnGround < 500f*500 ) {
							body.powerStrength = 0.2f;
							body.isHidingWheels = false;
						}
						if (disOfAircraftToRunwayHeadPtOnGround < 200*100)
						{//When the craft has come to the head point of the land runway
							isStepFinished = true;
							landingStep = LandingStep.Landing;
							break;
						}
						break;
					case LandingStep.Landing:	//Landing step
						if (isStepFinished)
						{
							isStepFinished = false;
							body.powerStrength = 0.1f;
							body.isBraking = false;
							body.isRaisingUp = false;
							body.isRaisingDown = true;
						}
						// Below 30 km/h the sink command ends and braking starts at the Stop step.
						if (body.vSpeed.Length() < My3DUtil.KMPH2CMPS(30))
						{
							isStepFinished = true;
							body.isRaisingDown = false;
							landingStep = LandingStep.Stop;
							break;
						}
						break;
					case LandingStep.Stop:
						if (isStepFinished)
						{
							isStepFinished = false;
							body.isBraking = true;
							body.powerStrength = 0;
						}
						// Stop sets isStepFinished again every frame, so the braking and zero
						// power setup in the block above runs again on each frame.
						isStepFinished = true;
						break;
				}



			}
			#endregion


			#region Actions for destroying enemy aicraft

			private void SetActionsForDestroyTarget(float appTime)
			{
				if (!CheckInteruptions(appTime, true, true))
				{
					return;
				}
				this.body.SelectTarget();
				this.body.ChasingTarget(appTime);
				this.body.CheckTargetPosition(appTime);
			}
			#endregion

			#region Tasks

			public enum CruisingStep
			{
				AdjAttitude,
				Cruising

			}

			public enum LandingStep
			{
				AdjAttitude,
				AdjSpeed,
				AproachRunwayCenter,
				AproachLandingStartPt,
				TurnToRunway,
				LineUpToRunway,
				Landing,
				Stop

			}

			private void UpdateTasks(float appTime)
			{
				AirplaneTask task = this.body.task;
				
				switch (task)
				{
					case AirplaneTask.cruising:
						break;
					case AirplaneTask.destroyTarget:
						// Once no chased target remains, the autopilot switches straight to
						// landing from the first landing step.
						if (!body.isChaseTargetExist)
						{
							body.task = AirplaneTask.landing;
							body.isLeveled = false;
							landingStep = LandingStep.AdjAttitude;
						}
						break;
					case AirplaneTask.takeOff:
						break;
					case AirplaneTask.landing:
						break;
				}
			}
			#endregion
		}
		#endregion

		#region AirplaneTask enum type

		public enum AirplaneTask
		{
			cruising,
			destroyTarget,
			takeOff,
			landing,
			standBy
		}
		#endregion

		public class LandingInfo
		{
			private Island island;
			private int runwayIndex;
			private int parkPortIndex;

			public Vector3 RunwayCenter
			{	//Helper for providing road center
				get
				{
					// Runway offsets are relative to the island, so center and head point move
					// with the island's position; the direction is used as is.
					return this.island.Position + this.island.misProperties.runways[this.runwayIndex].Center;
				}
			}
			public Vector3 RunwayDirection
			{	//Helper for providing road direction from tail to head
				get
				{
					return this.island.misProperties.runways[this.runwayIndex].Direction;
				}
			}
			public Vector3 RunwayHeadPoint
			{	//Helper for providing road head point
				get
				{
					return this.island.Position + this.island.misProperties.runways[this.runwayIndex].headPt;
				}
			}
			public LandingInfo(Island island, int runwayIndex, int parkPortIndex)
			{
				this.island = island;
				this.runwayIndex = runwayIndex;
				this.parkPortIndex = parkPortIndex;
			}
		}

	}


}
