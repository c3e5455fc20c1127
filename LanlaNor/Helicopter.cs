/*
 * Each frame MoveToNewPosition moves the helicopter, lets the nested HelicopterBrain set climb and
 * descent flags and attitude goals when isAutoPilot is on, and then updates raise and power
 * strength. Movement takes one of four paths: falling after a hit, resting on the wheels, banked
 * airplane-style flight, or rotor-style flight. The difference between the appTime argument and
 * the appTime field is the step size for every rotation and translation. The brain reaches into
 * the body's private state (vSpeed, the isRaising flags, landingInfo, the orientation helpers), so
 * the two classes share one set of flight variables. LevelRaise turns raiseStrength into
 * powerStrength, and GetNonLandingForces turns powerStrength into thrust along the model's power
 * direction.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.Direct3DX;
using System.Windows.Forms;
using System.Collections;

namespace LanlaNor
{
	public class Helicopter : Aircraft
	{
		/// <summary>
		/// Autopilot for one Helicopter. It keeps only the landing stage and reads and writes the
		/// body's fields directly.
		/// </summary>
		public class HelicopterBrain
		{
			/// <summary>
			/// Stages of an approach, run in declaration order. DropHorizontalSpeed is both the
			/// start and the stage an approach falls back to when it drifts off line.
			/// </summary>
			public enum LandingStep:int{
				DropHorizontalSpeed=0,
				FaceToTargetPoint,
				FlightToTargetPoint,
				OrientToParkDir,
				Landing
			}
			Helicopter body=null;
			/// <summary>
			/// Kept across frames so the approach can resume. ResetAutoManipulationSettings sets it
			/// back to DropHorizontalSpeed.
			/// </summary>
			public LandingStep landingStep=LandingStep.DropHorizontalSpeed;
			public HelicopterBrain(Helicopter body){
				this.body=body;
			}
			/// <summary>
			/// Without autopilot nothing here runs, so manual input keeps full control of the
			/// flags. Actions run before the task step.
			/// </summary>
			public void UpdateControlFactorControlers(float appTime){
				if(!body.isAutoPilot){
					return;
				}
				UpdateActions(appTime);
				UpdateTasks(appTime);
			}
			/// <summary>
			/// standBy has no case, so a standing-by helicopter gets no actions from the brain.
			/// </summary>
			private void UpdateActions(float appTime){
				switch(body.task){
					case HelicopterTask.cruising:
						SetActionsForCruising(appTime);
						return;
					case HelicopterTask.destroyTarget:
						SetActionsForDestroyTarget(appTime);
						return;
					case HelicopterTask.landing:
						SetActionsForLanding(appTime);
						return;
					case HelicopterTask.takeOff:
						SetActionsForTakeOff(appTime);
						return;
				}
			}
			private void SetActionsForTakeOff(float appTime){
				
			}
			/// <summary>
			/// Returns true when the path to the park point is off line by the test below, which
			/// sends the approach back to DropHorizontalSpeed. The argument is the horizontal
			/// vector from the helicopter to the park point.
			/// </summary>
			bool CheckLandingPrecision(Vector3 vParkPointToThis){
				// Horizontal side vector from the aircraft x axis crossed with world up. It is
				// zero when the x axis is vertical, and then the test gives false.
				Vector3 vToRight=-My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(body.xAxis
					,new Vector3(0,1,0));

				vToRight.Y=0;
				if(vToRight.Length()==0){
					return false;
				}
				float angleToRight=My3DUtil.GetAngleBetweenTwoVectors(vToRight,vParkPointToThis,
					My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vToRight,vParkPointToThis));
				// At 10000 or more the test uses the sine of the angle alone: a sine of 0.02 at
				// 20000 exceeds 0.01 and returns true.
				if(vParkPointToThis.Length()>=10000&&
					(float)Math.Sin(angleToRight)>0.01f){
					return true;
				}
				// Closer in, the test scales the sine by distance: at 5000 with a sine of 0.02 the
				// product is 100, which is over 50, so it returns true. At 2000 the product is 40,
				// which passes.
				if(vParkPointToThis.Length()<10000&&
					vParkPointToThis.Length()*Math.Abs((float)Math.Sin(angleToRight))>50){
					return true;
				}
				return false;
			}
			/// <summary>
			/// Altitude flags are set first on every frame, then the current landing stage adds its
			/// own commands. vToPark ignores height, so the stages steer only in the horizontal
			/// plane.
			/// </summary>
			private void SetActionsForLanding(float appTime){
				body.CheckInteruptions(appTime,true,true);
				Vector3 vToPark=body.landingInfo.ParkPortPosition-body.position;
				vToPark.Y=0;
				float tempf=Vector3.Dot(-body.direction,vToPark);


				switch(landingStep){
					case LandingStep.DropHorizontalSpeed:
						// DropHorizoztalSpeed returns float.MaxValue until it has actually zeroed
						// the drift, so this passes only after settling. Within 100 of the park
						// point the flight stages are skipped.
						if(body.DropHorizoztalSpeed(appTime,Geometry.DegreeToRadian(30))<My3DUtil.KMPH2CMPS(0.1f)){
							if(vToPark.Length()<100){
								landingStep=LandingStep.OrientToParkDir;
							}else{
								landingStep=LandingStep.FaceToTargetPoint;
							}
						}
						break;
					case LandingStep.FaceToTargetPoint:
						if(body.OrientHorizontally(appTime,vToPark)<Geometry.DegreeToRadian(0.1f)){
							landingStep=LandingStep.FlightToTargetPoint;
						}
						break;
					case LandingStep.FlightToTargetPoint:
						// There is no break after the fallback, so the speed command below still
						// runs this frame, and the check under 100 can still move the stage
						// straight to OrientToParkDir.
						if(CheckLandingPrecision(vToPark)){
							landingStep=LandingStep.DropHorizontalSpeed;
						}
						// Target ground speed tapers with distance: under 200 it is 1 km/h, under
						// 1000 it is 10, under 10000 it is 20, under 20000 it is 30, otherwise
						// half maxSpeed. For example, 5000 away gives 20 km/h.
						if(vToPark.Length()<200){
							body.AdjustPowerAngleForSpeed(appTime,My3DUtil.KMPH2CMPS(1));
						}else if(vToPark.Length()<1000){
							body.AdjustPowerAngleForSpeed(appTime,My3DUtil.KMPH2CMPS(10));
						}else if(vToPark.Length()<10000){
							body.AdjustPowerAngleForSpeed(appTime,My3DUtil.KMPH2CMPS(20));
						}else if(vToPark.Length()<20000){
							body.AdjustPowerAngleForSpeed(appTime,My3DUtil.KMPH2CMPS(30));
						}else{
							body.AdjustPowerAngleForSpeed(appTime,body.maxSpeed/2);
						}
						if(vToPark.Length()<100){
							body.vSpeed=Vector3.Empty;
							landingStep=LandingStep.OrientToParkDir;
							
						}
						break;
					case LandingStep.OrientToParkDir:
						// Horizontal and vertical speed are zeroed on every frame of this stage,
						// so it turns in place.
						body.vSpeed=Vector3.Empty;
						if(body.OrientHorizontally(appTime,body.landingInfo.ParkPortDirection)<Geometry.DegreeToRadian(1)){
							landingStep=LandingStep.Landing;
						}
						break;
					// Final stage: there is no exit from it here. Each frame holds horizontal
					// speed at zero and requests a normal-speed descent.
					case LandingStep.Landing:
						body.vSpeed.X=0;
						body.vSpeed.Z=0;
						body.isRaisingUp=false;
						body.isRaisingDown=true;
						break;
				}
			}
			private void SetActionsForDestroyTarget(float appTime){
			}
			/// <summary>
			/// Same decision order as the Helicopter's own CheckInteruptions: a crash risk forces a
			/// climb, then low altitude forces a climb, then excess altitude forces a descent, else
			/// the flags are cleared.
			/// </summary>
			private void CheckInteruptions(float appTime,bool conditionForGroundCrash,bool conditionForGroundHeight){
				if(conditionForGroundCrash&&!body.CheckSafety(appTime)){
					body.isRaisingUp=true;
					body.isRaisingDown=false;
					return;
				}
				if(conditionForGroundHeight&& body.GetToGroundHeight()<body.cruisingHeight){
					body.isRaisingUp=true;
					body.isRaisingDown=false;
					return;
				}
				if(body.GetToGroundHeight()>body.cruisingHeight+3000){
					body.isFastRaisingDown=false;
					body.isRaisingDown=true;
					body.isRaisingUp=false;
					return;
				}
				body.isRaisingDown=false;
				body.isRaisingUp=false;

			}
			/// <summary>
			/// Circles cruisingCenter. Within 1.3 radii it only holds pitch and lets the current
			/// heading carry on. Farther out it steers toward a tangent of the cruising circle.
			/// </summary>
			private void SetActionsForCruising(float appTime){
				body.CheckInteruptions(appTime,true,true);
				body.OrientVertically(appTime,-Geometry.DegreeToRadian(15));
				// The pitch goal of -15 degrees is applied first, and with yAxis.Y at exactly zero
				// no heading is set this frame.
				if(body.yAxis.Y==0){
					return;
				}

				Vector3 vGotoCenter=body.cruisingCenter-body.position;
				vGotoCenter.Y=0;
				float distToCenter=vGotoCenter.Length();
				if(distToCenter<=body.cruisingRadius*1.3f){
					return;
				}
				// The angle whose sine is radius over distance is the angle between the line to
				// the centre and a tangent to the circle. For example, at d=40000 and r=20000 it
				// is asin(0.5) = 30 degrees. The 1.3 guard keeps the ratio at or below about 0.77,
				// so Asin is defined.
				float shiftAngle=(float)Math.Asin(body.cruisingRadius/distToCenter);
				Matrix m=Matrix.RotationY(shiftAngle);
				vGotoCenter.TransformNormal(m);
				body.OrientHorizontally(appTime,vGotoCenter );
			}


			



			private void UpdateTasks(float appTime){

				switch(body.task){
					case HelicopterTask.cruising:
						break;
					case HelicopterTask.destroyTarget:
						break;
					case HelicopterTask.takeOff:
						break;
					case HelicopterTask.landing:
						break;
				}
			}
		}

		/// <summary>
		/// Landing target, fixed at construction: the park point in world coordinates and the
		/// heading to face when parked.
		/// </summary>
		public class LandingInfo{
			Island island=null;
			int parkPortIndex=0;
			Vector3 parkPosition=Vector3.Empty;
			Vector3 parDirection=Vector3.Empty;
			public Vector3 ParkPortPosition{
				get{
					return parkPosition;
				}
			}
			public Vector3 ParkPortDirection{
				get{
					return parDirection;
				}
			}
			public LandingInfo(Island island,int parkPortIndex){
				this.island=island;
				this.parkPortIndex=parkPortIndex;
				// The position is the island position plus the port offset, copied once, so later
				// island movement is not reflected. The same index is also used into runways, so
				// that array must be at least as long.
				parkPosition=this.island.Position+this.island.misProperties.airplaneParkPorts[this.parkPortIndex].position;
				parDirection=this.island.misProperties.runways[this.parkPortIndex].Direction;
			}
		}

		/// <summary>
		/// standBy is also forced by the constructor for the master aircraft.
		/// </summary>
		public enum HelicopterTask:int{
			cruising,
			destroyTarget,
			takeOff,
			landing,
			standBy
		}
		public bool IsRollingStoped{
			get{
				return isRollingStoped;
			}
		}

		public float SwingStrength{
			get{
				return swingStrength;
			}
		}
		HelicopterBrain brain=null;
		public HelicopterBrain Brain{
			get{
				return brain;
			}
		}
		public HelicopterTask task=HelicopterTask.cruising;
		bool isChaseTargetExist=true;
		public int chasingTargetIndex=-1;
		public bool isAirplaneSwingStyle=false;
		/// <summary>
		/// Descent speed limits used by UpdateRaiseStrength: isFastRaisingDown chooses the 120 km/h
		/// limit instead of the 40 km/h one.
		/// </summary>
		float maxDescendingSpeedNormal=0;
		float maxDescendingSpeedFast=0;
		public bool isFastRaisingDown=false;
		bool isPlusCAproachStarted=false;
		bool isPlusCAproachReducing=false;
		float plusCAproachLast=0;
		bool isMinusCAproachStarted=false;
		bool isMinusCAproachReducing=false;
		float minusCAproachLast=0;
		public SmallRadarObject chasingTarget;
		/// <summary>
		/// State carried between frames by GeneralLeveling for the vertical-speed spring and damper
		/// in LevelRaise.
		/// </summary>
		bool isLevelingRaiseStarted=false;
		float levelRaiseValue=0;
		int levelingRaiseTickCount=0;
		LandingInfo landingInfo=null;
		public bool isLeftWheelLocked=false;
		public bool isRightWheelLocked=false;
		

		/// <summary>
		/// Sets the flight constants, the wheel layout and the cruising circle. The master aircraft
		/// is also placed on its wheels and parked.
		/// </summary>
		public Helicopter(BaseGraphicWindow graphicWindow, Aircrafts aircraftsContainer, int aircraftTypeIndex, HelicopterTask task,float powerStrength, bool isEnemy, int aircraftIndex, float radius, float height, Vector3 position,bool isMasterAircraft,LandingInfo landingInfo)
			:base(graphicWindow,aircraftsContainer,aircraftIndex,aircraftTypeIndex,isEnemy,powerStrength)
		{
			brain=new HelicopterBrain(this);
			this.aircraftTypeIndex=aircraftTypeIndex;
			this.landingInfo=landingInfo;


			this.task=task;
			groundCrashCheckTime=6;
			mass=1;
			Kpf=8000;
			Kbf=0.3f;

			maxSpeed=296;
			maxSpeed=My3DUtil.KMPH2CMPS(maxSpeed);
			
			
			
			float maxTurnAngle=Geometry.DegreeToRadian(30);
			// Kff is chosen so a rotor tilted 30 degrees reaches maxSpeed: the thrust needed is
			// Kgf·mass/cos30, its horizontal part Kgf·mass·tan30 equals Kff·maxSpeed.
			// GetSatulatedSpeed inverts this.
			float tempf=(float)(Kgf*mass/Math.Cos(maxTurnAngle));
			Kff=tempf*(float)Math.Sin(maxTurnAngle)/maxSpeed;
			
			maxDescendingSpeedNormal=My3DUtil.KMPH2CMPS(40);
			maxDescendingSpeedFast=My3DUtil.KMPH2CMPS(120);

			isBraking=true;
			isConstantOwnSound=true;
			Scale=1;

	
			// The wheel count comes from landingPoints, but three wheels are read unconditionally,
			// so a type needs at least three landing points.
			wheels=new AircraftWheels(this,((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.landingPoints.Length);
	
			wheels[0].position=((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.landingPoints[0];
			wheels[1].position=((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.landingPoints[1];
			wheels[2].position=((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.landingPoints[2];
			

			raiseStrengthIncreaseRateDefault=0.002f;
			pitchStrengthIncreaseRateDefault=0.00025f;
			swingStrengthIncreaseRateDefault=0.0004f;
			rollStrengthIncreaseRateDefault=0.0005f;
			raiseStrengthIncreaseRate=raiseStrengthIncreaseRateDefault;
			pitchStrengthIncreaseRate=pitchStrengthIncreaseRateDefault;
			swingStrengthIncreaseRate=swingStrengthIncreaseRateDefault;
			rollStrengthIncreaseRate=rollStrengthIncreaseRateDefault;


			cruisingRadius=20000;
			cruisingHeight=3000;


			theAPositon.Position=position;
			// Master aircraft: lifted by the distance from the model origin to the plane of its
			// three wheels, turned 180 degrees about Y, then rolled so the wheel plane's normal
			// lines up with world up.
			if(isMasterAircraft){//place center of gravity of airplane at the center of wheels.
				this.task=HelicopterTask.standBy;
				Vector3 v1;
				v1=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(wheels[0].position-wheels[1].position,wheels[0].position-wheels[2].position);

				// v1 is the unit normal of the wheel plane, so the dot product with origin minus
				// wheel 0 is the origin's distance from that plane.
				float paddingDistToGround=Math.Abs(Vector3.Dot(v1,Vector3.Empty-wheels[0].position));

				Vector3 positionNew=new Vector3(position.X,position.Y+paddingDistToGround,position.Z);
			
				Vector3 rollAxis=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying
					(v1,new Vector3(0,1,0));
				float rollAngle=My3DUtil.GetAngleBetweenTwoVectors(v1,new Vector3(0,1,0)
					,rollAxis);
				theAPositon.Position=positionNew;

				spinAircraft(new Vector3(0,1,0),-(float)Math.PI,Vector3.Empty);
				spinAircraft(rollAxis,rollAngle,Vector3.Empty);
				// With Scale set to 1 above, the pre-scale matrix can be used as the final matrix.
				aircraftMatrix=aircraftMatrixPreScale;

				
				this.powerStrength=0;
			}


		}
		public override void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device graphicDevice, Microsoft.DirectX.DirectSound.Device soundDevice){
			// The sound index must be chosen before the base class builds the device objects.
			soundOwnIndex=0;
			base.InitializeDeviceObjects(graphicDevice, soundDevice);
			
		}
		
		/// <summary>
		/// rotarSign flips on every render, and the rotor is drawn with the time since the previous
		/// render. Rest angles are set when the previous power was at least 0.09 and the current
		/// power is below 0.9.
		/// </summary>
		public override void Render(Microsoft.DirectX.Direct3D.Device graphicDevice, Microsoft.DirectX.Vector3 vEyePosition, Microsoft.DirectX.Vector3 vLookatPoint, Microsoft.DirectX.Matrix matView, Microsoft.DirectX.Matrix matProjection){
			rotarSign=!rotarSign;
			if(lastpowerStrength>=90.0f/1000 && powerStrength<900.0f/1000){
				SetRotarRestAngles();
			}
			if(IsInView){
				((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).Render(graphicDevice,  aircraftMatrix,wheelsMatrices,
					rotarsMatrices,matView, matProjection,vEyePosition,0,true,powerStrength,
					appTime,appTime-lastRotarRenderintTime,rotarSign,ref rotarRestAngles);
			}
			lastRotarRenderintTime=appTime;
			lastpowerStrength=powerStrength;
			base.Render(graphicDevice,vEyePosition,vLookatPoint,matView,matProjection);
			// Smoke is drawn only after the wreck has come to rest.
			if(isMotionless){
				smoke.Render(graphicDevice,appTime,vEyePosition,vLookatPoint);
			}
		}
		/// <summary>
		/// Order matters: movement uses the previous frame's flags, the brain then sets new flags,
		/// and the control factors read them.
		/// </summary>
		public override void MoveToNewPosition(float appTime){
			UpdateAirplanePosition(appTime);
			brain.UpdateControlFactorControlers(appTime);
			// Automatic roll levelling is off while climbing hard, and during the autopilot's
			// DropHorizontalSpeed stage, where DropHorizoztalSpeed tilts the rotor itself.
			bool isNormalLevel_Roll=!isRaisingUp;
			isNormalLevel_Roll=isNormalLevel_Roll&&(!isAutoPilot||task!=HelicopterTask.landing ||
			brain.landingStep != HelicopterBrain.LandingStep.DropHorizontalSpeed);

			UpdateControlFactors(appTime,isNormalLevel_Roll);
			if(explosion.hasFlameDisapeared){
				float tempf=1;
				smoke.Update(tempf,position,vSpeed,xAxis,yAxis,direction,
					Math.Abs(Vector3.Dot(vSpeed,direction)),appTime);
				smoke.SetFinishingStatus(appTime);
			}
			base.MoveToNewPosition(appTime);
			
		}

		protected override void UpdateControlFactors(float appTime, bool additionalConditionForAutoLevel_Roll)
		{
			UpdateRaiseStrength();
			base.UpdateControlFactors(appTime,additionalConditionForAutoLevel_Roll);
		}
		/// <summary>
		/// While descending, raiseStrength falls by elapsed milliseconds times the rate, down to
		/// -maxRaiseStrength, until the descent limit is reached, then switches to the balance
		/// value. At 0.002 per tick, 50 ms lowers it by 0.1. A climb request overrides this with 1.
		/// </summary>
		void UpdateRaiseStrength(){
			if(isRaisingDown){
				if(vSpeed.Y>(isFastRaisingDown? -maxDescendingSpeedFast:-maxDescendingSpeedNormal)){
					
					if(raiseStrength>-maxRaiseStrength){
						raiseStrength-=(System.Environment.TickCount-raiseTickCount)*raiseStrengthIncreaseRate;
					}
					if(raiseStrength<-maxRaiseStrength){
						raiseStrength=-maxRaiseStrength;
					}
				}else{
					raiseStrength=GetBalanceRaiseStrength();
				}
			}
			if(isRaisingUp){
				raiseStrength=1;
			}
			// Stamped on every call, so the next decrement measures time only from here, even when
			// neither branch ran.
			raiseTickCount=System.Environment.TickCount;
		}
		public override void ResetAutoManipulationSettings(){
			isMinusCAproachStarted=false;
			isPlusCAproachStarted=false;
			brain.landingStep=HelicopterBrain.LandingStep.DropHorizontalSpeed;
			base.ResetAutoManipulationSettings ();
		}
		/// <summary>
		/// Chooses one movement path in priority order: hit, then wheels touching while not
		/// climbing, then banked style (chosen by the flag or by a leftover swing roll with no
		/// swing key held), then rotor style. Speed is then updated with the direction from before
		/// the turn.
		/// </summary>
		private void UpdateAirplanePosition(float appTime){
			if(isMotionless){
				return;
			}
			Vector3 oldDirection=new Vector3(direction.X,direction.Y,direction.Z);
			if(isBeenHit){//falling by gravity
				UpdatePositionForDroping(appTime);
			}else{
				if(wheels.IsAnyWheelTouched && vSpeed.Y<=0){
					UpdatePositionForOnLand(appTime);
				}else if(isAirplaneSwingStyle||
					swingrollAngle!=0&&!isSwingLeft&&!isSwingRight){
					UpdatePositionForInAirAirplaneStyle(appTime);
				}else{
					UpdatePositionForInAir(appTime);
				}
				wheels.CheckLandingStatus();
			}
			UpdateSpeed(appTime,oldDirection);
		}
		
		
		/// <summary>
		/// With all wheels down and exactly one side locked at near-zero speed, the helicopter
		/// pivots about the opposite wheel. Otherwise it yaws by swing and slides by vSpeed. With
		/// only some wheels down it tips about the touching ones.
		/// </summary>
		private void UpdatePositionForOnLand(float appTime)
		{//play with wheels
			if(wheels.IsAllWheelTouched){
			    float tempf=0;
				if((isLeftWheelLocked&&!isRightWheelLocked)||
					(!isLeftWheelLocked&&isRightWheelLocked)){
				    if(vSpeed .Length ()<1){
					    if(isLeftWheelLocked&&!isRightWheelLocked){
						    float radius=(float)Math.Sqrt(wheels[1].position.X*wheels[1].position.X+
							    wheels[1].position.Z*wheels[1].position.Z);
						    // The pivot distance is 0.2 per time unit, turned into an angle by the
						    // wheel's horizontal radius. For example, radius 200 and a step of
						    // 0.05 give 0.00005.
						    float speed=0.2f*(appTime-this.appTime);
						    float rotarAngle=speed/radius;
						    tempf=-rotarAngle;
						    spinAircraft(new Vector3(0,1,0),tempf,wheels[1].position);
						    return;
					    }else if(!isLeftWheelLocked&&isRightWheelLocked){
						    float radius=(float)Math.Sqrt(wheels[2].position.X*wheels[2].position.X+
							    wheels[2].position.Z*wheels[2].position.Z);
						    float speed=0.2f*(appTime-this.appTime);
						    float rotarAngle=speed/radius;
						    tempf=rotarAngle;
						    spinAircraft(new Vector3(0,1,0),tempf,wheels[2].position);
						    return;
					    }
				    }
				}
			    tempf=SwingStrength*(appTime-this.appTime);
			    SetNewMatrixAfterMatrixRotations(-swingrollAngle, tempf,0, swingrollAngle,0f);
				theAPositon.Position=theAPositon.Position+vSpeed*(appTime-this.appTime);
			    
			}else{

				float maxSpinAnglePerSecond=30;
				float tempf=1;
				// The sign flips when wheel 0 lies behind the origin, so the roll still tips
				// toward the ground.
				if(wheels[0].position.Z<0){
					tempf=-1;
				}
				if(!wheels[0].isTouched && !wheels[1].isTouched && wheels[2].isTouched ){
					// Tipping rate is 30/100 = 0.3 per time unit.
					float pitchAngleNow=-maxSpinAnglePerSecond*(appTime-this.appTime)/100;
					spinAircraft(My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(wheels[2].position,new Vector3(0,1,0)),
						-pitchAngleNow,wheels[2].position);
				}
				if(!wheels[0].isTouched && wheels[1].isTouched && !wheels[2].isTouched ){
					float pitchAngleNow=-maxSpinAnglePerSecond*(appTime-this.appTime)/100;
					spinAircraft(My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(wheels[1].position,new Vector3(0,1,0)),
						-pitchAngleNow,wheels[1].position);
				}
				if(!wheels[0].isTouched && wheels[1].isTouched && wheels[2].isTouched){
					float rollAngleNow=maxSpinAnglePerSecond*tempf*(appTime-this.appTime)/100;
					spinAircraft(new Vector3(1,0,0),rollAngleNow,wheels[1].position);
				}
				if(wheels[0].isTouched && !wheels[1].isTouched && !wheels[2].isTouched){
					float rollAngleNow=maxSpinAnglePerSecond*tempf*(appTime-this.appTime)/100;
					spinAircraft(new Vector3(1,0,0),-rollAngleNow,wheels[0].position);
				}
				if(wheels[0].isTouched && wheels[1].isTouched && !wheels[2].isTouched){
					float rollAngleNow=maxSpinAnglePerSecond*tempf*(appTime-this.appTime)/100;
					spinAircraft(wheels[0].position-wheels[1].position,
						rollAngleNow,wheels[0].position);
				}
				if(wheels[0].isTouched && !wheels[1].isTouched && wheels[2].isTouched){
					float rollAngleNow=-maxSpinAnglePerSecond*tempf*(appTime-this.appTime)/100;
					spinAircraft(wheels[0].position-wheels[2].position,
						rollAngleNow,wheels[0].position);
				}
				theAPositon.Position=theAPositon.Position+vSpeed*(appTime-this.appTime);
			}
		}
		/// <summary>
		/// Swing also banks here: the swing roll angle follows 0.8 times the change in
		/// swingStrength. A manually flown master aircraft with a roll key held rolls twice as
		/// fast.
		/// </summary>
		private void UpdatePositionForInAirAirplaneStyle(float appTime){
			float pitchAngleNow=pitchStrength*(appTime-this.appTime);
			float swingAngleNow=SwingStrength*(appTime-this.appTime);
			float swingRollAngleIncrease=(swingStrength-lastSwingStrenth)*0.8f;
			lastSwingStrenth=swingStrength;

			float rollAngleNow=0;
			if(aircraftIndex==aircraftsContainer.masterAirplaneIndex&&!isAutoPilot)
			{
				if(isRollingLeft||isRollingRight){
					rollAngleNow=rollStrength*2*(appTime-this.appTime);
				}else{
					rollAngleNow=rollStrength*(appTime-this.appTime);
				}
			}else{
				rollAngleNow=rollStrength*(appTime-this.appTime);
			}

			float tempSwingRollIncrease=swingRollAngleIncrease;
			// With no swing key held, a trial rotation is built and the bank increase is dropped
			// if it would tilt the x axis further or flip it to the other side. swingrollAngle
			// still accumulates the unclamped increase.
			if(!isSwingLeft&&!isSwingRight&&swingRollAngleIncrease!=0){
				//to prevent spinning too mcuh when roll and swing comes to equlibrium.
				//to prevent it from shaking
				Matrix m=My3DUtil.GetNewMatrixAfterMatrixRotations(aircraftMatrixPreScale,
					-swingrollAngle, swingAngleNow,0,  swingrollAngle+swingRollAngleIncrease+
					rollAngleNow,   pitchAngleNow);
				Vector3 vAxisXNew=new Vector3(m.M11,m.M12,m.M13);
				if( Math.Abs(vAxisXNew.Y)>Math.Abs(xAxis.Y) ||
					Math.Sign(vAxisXNew.Y)==-Math.Sign(xAxis.Y)){
					swingRollAngleIncrease=0;
				}
			}
			SetNewMatrixAfterMatrixRotations(
				-swingrollAngle, swingAngleNow,0,  swingrollAngle+swingRollAngleIncrease+
				rollAngleNow,   pitchAngleNow);
			swingrollAngle+=tempSwingRollIncrease;

			theAPositon.Position=theAPositon.Position+vSpeed*(appTime-this.appTime);
		}
		/// <summary>
		/// Helicopter style: the swing turns it about its own up axis without banking, and pitch
		/// and roll tilt the rotor, whose thrust then moves it.
		/// </summary>
		private void UpdatePositionForInAir(float appTime){
			float pitchAngleNow=pitchStrength*(appTime-this.appTime);
			float swingAngleNow=SwingStrength*(appTime-this.appTime);
			float rollAngleNow=rollStrength*(appTime-this.appTime);
			lastSwingStrenth=swingStrength;
			SetNewMatrixAfterMatrixRotations(0, swingAngleNow, 0, rollAngleNow, pitchAngleNow);
			theAPositon.Position=theAPositon.Position+vSpeed*(appTime-this.appTime);
		}
		
		/// <summary>
		/// After a hit: the aircraft spins about its own up axis at 5.1 per time unit and moves by
		/// vSpeed times the step. Below ground it is set 100 above the terrain and frozen.
		/// </summary>
		private void UpdatePositionForDroping(float appTime)
		{//when aircraft droping
			float accelerationFactor= 0* (appTime-gotHitTime)* 9.8f*1000;
			Vector3  accelerationVector=new Vector3(0,-accelerationFactor * (appTime-this.appTime),0);
			Vector3 newSpeed=vSpeed* (appTime-this.appTime)  +accelerationVector;
			Vector3 newSpeedInverseDirection=new Vector3(0,1,0);
			newSpeedInverseDirection.TransformNormal (aircraftMatrixPreScale);
			float spinAngle;
			if(newSpeedInverseDirection != Vector3.Empty){
				spinAngle=  5.1f* (appTime-this.appTime);
				SetNewMatrixAfterSpinnedAroundAnVector(  newSpeedInverseDirection, spinAngle);
			}
			theAPositon.Position=theAPositon.Position+newSpeed;
			float groundHeight=((AbstractGraphicWindow)aircraftsContainer.graphicWindow).GroundHeightField(theAPositon.X, theAPositon.Y, theAPositon.Z).height;
			if(theAPositon.Y-groundHeight<0){
				theAPositon.Y=groundHeight+100;
				isMotionless=true;
			}
			
		}
		/// <summary>
		/// Thrust is Kpf·powerStrength along the type's power direction turned into world space.
		/// Gravity is Kgf·mass straight down. Friction opposes velocity with factor Kff and is
		/// added only while moving.
		/// </summary>
		protected override void GetNonLandingForces(){
			Vector3 vDrivingDirection=((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.powerDirection;
			vDrivingDirection.TransformNormal(aircraftMatrixPreScale);
			
			drivingForces.Add(Kpf*powerStrength*vDrivingDirection);
			drivingForces.Add(Kgf*mass*new Vector3(0,-1,0));
			if(vSpeed.Length ()!=0){
				frictionForces.Add(-Kff*vSpeed);
			}
		}
		/// <summary>
		/// A hit aircraft always uses the in-air update with a zero minimum angle change. Otherwise
		/// ground contact picks the on-land update with 0.3.
		/// </summary>
		private void UpdateSpeed(float appTime,Vector3 oldDirection){
			if(!isBeenHit){
				
				float degreeChangingMinimum=0.3f;
				if(wheels.IsAnyWheelTouched){
					UpdateSpeedForOnLand(appTime,oldDirection,degreeChangingMinimum);
				}else{
					UpdateSpeedForInAir(appTime,oldDirection,degreeChangingMinimum);
				}
			}else{
				UpdateSpeedForInAir(appTime,oldDirection,0);
			}
		}
		/// <summary>
		/// Solves Kpf·(0.5+raise)·cos(pitch) = Kgf, where pitch is the power direction's angle from
		/// up, so raise = Kgf/(Kpf·cos) - 0.5. The constructor sets mass to 1, so Kgf here equals
		/// the weight.
		/// </summary>
		float GetBalanceRaiseStrength(){
			Vector3 vPowerDirection=((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.powerDirection;
			vPowerDirection.TransformNormal(aircraftMatrixPreScale);
			float pitchAngle=0;
			Vector3 vPitchAxis=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vPowerDirection,
				new Vector3(0,1,0));
			if(vPitchAxis.Length()!=0){
				pitchAngle=My3DUtil.GetAngleBetweenTwoVectors(vPowerDirection,
					new Vector3(0,1,0),vPitchAxis);
			}
			float tempf1=Kgf/(float)Math.Cos(pitchAngle);
			float tempf2=tempf1/Kpf;
			float balancedraiseStrength=tempf2-0.5f;
			return balancedraiseStrength;


		}
		/// <summary>
		/// Turns raiseStrength into powerStrength. In free upright flight with no climb or descent
		/// request, vertical speed over 200 is damped through GeneralLeveling, with gain 1 above
		/// 2000 and 0.1 otherwise. Smaller vertical speed is zeroed and power is balanced.
		/// </summary>
		protected override void LevelRaise(float appTime){
			if(isEnginShutDowned ||isBeenHit){
				return;
			}
			float balancedraiseStrength=GetBalanceRaiseStrength();
			if(!isRaisingDown && !isRaisingUp && !wheels.IsAnyWheelTouched && yAxis.Y>0){
				if(Math.Abs(vSpeed.Y)>200){
					float sungOutput=0;//already combined spring and damper
					float leveingFactor=Math.Abs(vSpeed.Y)>2000? 1 :0.1f;
					GeneralLeveling(vSpeed.Y,ref sungOutput,ref isLevelingRaiseStarted,ref  levelRaiseValue,ref levelingRaiseTickCount
						,leveingFactor,true);
			
					raiseStrength=balancedraiseStrength+sungOutput;
				}else{
					vSpeed.Y=0;
					raiseStrength=balancedraiseStrength;
				}
			}
			else{
				isLevelingRaiseStarted=false;
			}
			// When every wheel's heightInNormal is within 200, power drops to the minimum. An
			// empty wheel list also counts as near.
			if(!isRaisingUp){
				bool isStopDwnNow=true;
				foreach(AircraftWheels.AircraftWheel wheel in wheels.wheels){
					if(Math.Abs(wheel.heightInNormal)>200){
						isStopDwnNow=false;
						break;
					}
				}
				if(isStopDwnNow){
					raiseStrength=-0.5f;
				}
			}
			// raise is clamped to ±0.5, so power = 0.5 + raise spans 0 to 1 before the outer
			// limits. For example, raise -0.5 gives 0, which is lifted to 0.1.
			if(raiseStrength<-0.5f){
				raiseStrength=-0.5f;
			}
			if(raiseStrength>0.5f){
				raiseStrength=0.5f;
			}
			
			powerStrength=0.5f+raiseStrength;
			if(powerStrength>maxPowerStrength ){
				powerStrength=maxPowerStrength;
			}
			if(powerStrength<0.1f){
				powerStrength=0.1f;
			}
			raiseLevelTickCount=System.Environment.TickCount;
		}
		/// <summary>
		/// When the chased radar object is present but no longer alive, auto-manipulation is reset,
		/// guns stop, the index moves one up, and the method returns true.
		/// </summary>
		bool SelectTarget(){
			ArrayList smallRadarObjects= GetSmallRadarObjects();
			foreach(SmallRadarObject obj in smallRadarObjects){
				if(obj.index ==chasingTargetIndex){
					if(!obj.isAlive){//the target hs been destroyed
						ResetAutoManipulationSettings();
						isLeveled=false;
						isFiringMachineGun=false;
						chasingTargetIndex++;//find next object
						return true;
					}
				}
			}
			return false;


		}
		/// <summary>
		/// Searches the radar list for chasingTargetIndex, decides on missile and gun fire, stores
		/// the object in chasingTarget, and records in isChaseTargetExist whether it was found.
		/// </summary>
		void CheckTargetPosition(float appTime){
			ArrayList smallRadarObjects= GetSmallRadarObjects();
			bool isTargetFound=false;
			foreach(SmallRadarObject obj in smallRadarObjects){
				if(obj.index ==chasingTargetIndex){
					isTargetFound=true;
					if(obj.projectAngle*180/Math.PI<8){

						float x=10;
						float y=45;
						float z=200;
						// Fits k·(h+d)^3 so it equals x=10 at d=0 and y=45 at d=z=200, giving h =
						// 200/(4.5^(1/3)-1), about 307. The allowed azimuth grows from 10 to 45
						// degrees over the first 200.
						float h=(float)Math.Pow(x/y,1.0/3)*z/(1-(float)Math.Pow(x/y,1.0/3));
						float k=x/(h*h*h);
						float distance=obj.vPosition.Length ();
						float targetMaxAzimuth=k*(h+distance)*(h+distance)*(h+distance);
						
						// Heading of the target's velocity in degrees, taken as an absolute value
						// from its (-Z, X) components.
						float targetAzimuth=Math.Abs( 
							My3DUtil.GetPositionAngleByTwoAxisValues
							(-obj.speed.Z,obj.speed.X)*180/(float)Math.PI);

						if(distance<400){
							if( targetAzimuth<targetMaxAzimuth &&distance<200 
								|| targetAzimuth <45 &&distance>=200
								|| 180-targetAzimuth<10 && distance<200
								){
								// A missile fires at most once per 10.1 time units, and only while
								// swing and raise are both under 0.2 and the machine gun is off.
								if( appTime-lastMissileFireTime>10.1f && 
									Math.Abs(SwingStrength)<0.2f && Math.Abs(raiseStrength)<0.2f &&
									!isFiringMachineGun){
									isFiringMissile=true;//fire
									lastMissileFireTime=appTime;
								}
							}
						}
					}
					bool isMissileChasing=false;
					foreach(Missile missile in missiles.missiles){
						if(missile.isFired&&missile.target!= null
							&&missile.target.aircraftIndex==chasingTarget.index){
							//there is another missile chasing  this target.
							isMissileChasing=true;
							break;
						}
					}
					
					// The gun fires only when no fired missile is already chasing this target and
					// the target is within 7 degrees and 200.
					if( !isMissileChasing && obj.projectAngle*180/Math.PI<7 && obj.vPosition.Length()<200){
						
						isFiringMachineGun=true;
						
					}else{
						isFiringMachineGun=false;
					}

					chasingTarget=obj;
					break;
				}
			}
			isChaseTargetExist=isTargetFound;
		}
		float LevelPowerDirection(float appTime){
			return 0;
		}

		/// <summary>
		/// Rotates the aircraft so its power direction moves toward a goal. Without horizontal
		/// speed nothing turns and it returns 0; otherwise it returns the horizontal speed from
		/// before the turn.
		/// </summary>
		float AdjustPowerDirection(float appTime,bool isAbsAdj,float maxTurnAngle,bool isAbsAdjWithRotation,ref Vector3 powerDirection){
			Vector3 vSpeedH=new Vector3(vSpeed.X,0,vSpeed.Z);
			if(vSpeedH.Length ()==0){
				return 0;
			}
			Vector3 vHeadDirection=new Vector3(0,1,0);
			float segmentAngle;
			Vector3 axis;
			// In relative mode the goal is up, tilted against the drift by the saturated power
			// angle, capped at maxTurnAngle. Both absolute modes keep straight up.
			if(!isAbsAdj && !isAbsAdjWithRotation){

				segmentAngle=GetSatulatedPowerDirAngle(vSpeedH.Length ());

				if(segmentAngle>maxTurnAngle){
					segmentAngle=maxTurnAngle;
				}
			
				axis=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying
					(new Vector3(0,1,0),vSpeedH);

				Matrix m=Matrix.RotationAxis(axis,-segmentAngle);
				vHeadDirection.TransformNormal(m);//head direction wish to be;
			}
			axis=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying
				(powerDirection,vHeadDirection);
			float angle=My3DUtil.GetAngleBetweenTwoVectors(powerDirection,vHeadDirection,axis); ;
			// The world-space axis is taken into the aircraft frame by the inverse matrix before
			// spinAircraft uses it.
			axis.TransformNormal(Matrix.Invert(aircraftMatrixPreScale));
			// Turn rate is 0.5 per time unit at a 30-degree error, clamped to 0.001..0.5. For
			// example, a 15-degree error gives 0.25. isAbsAdj covers the whole angle in one step.
			float spinAngleSpeed=0.5f*angle/Geometry.DegreeToRadian(30);
			spinAngleSpeed=spinAngleSpeed>0.5f? 0.5f:(spinAngleSpeed<0.001f? 0.001f : spinAngleSpeed);
			float angleCovered=spinAngleSpeed*(appTime-this.appTime);
			if(angleCovered>angle|| isAbsAdj){
				angleCovered=angle;
			}
			spinAircraft(axis,angleCovered,Vector3.Empty);
			return vSpeedH.Length();

		}
		/// <summary>
		/// Turns the rotor toward vertical and returns the angle from up of the power direction
		/// computed before the turn, since AdjustPowerDirection does not write back to it.
		/// </summary>
		private float StraightUpPowerDirection(float appTime){

			Vector3 vPowerDirection=((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.powerDirection;
			vPowerDirection.TransformNormal(aircraftMatrixPreScale);
			AdjustPowerDirection(appTime,false , 0,true ,ref vPowerDirection);
			Vector3 axis=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying
				(vPowerDirection,new Vector3(0,1,0));
			return My3DUtil.GetAngleBetweenTwoVectors
				(vPowerDirection,new Vector3(0,1,0),axis);
		}
		/// <summary>
		/// Tilts the rotor against the drift. Once drift is under 1 km/h and the rotor, measured
		/// before this frame's turn, is within 0.1 degrees of vertical, it snaps upright, zeroes
		/// horizontal speed, clears the force lists, and returns the residual speed.
		/// </summary>
		float DropHorizoztalSpeed(float appTime,float maxTurnAngle){//return the rest of speed of vSpeedH.Length()
			Vector3 vPowerDirection=((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.powerDirection;
			vPowerDirection.TransformNormal(aircraftMatrixPreScale);
			Vector3 vHeadDirection=new Vector3(0,1,0);
			Vector3 xDirection;
			xDirection=My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying
				(vPowerDirection ,vHeadDirection);
			float powerDirAngle=My3DUtil.GetAngleBetweenTwoVectors
				(vPowerDirection,vHeadDirection,xDirection);
			float rest=AdjustPowerDirection(appTime,false , maxTurnAngle,false   ,ref vPowerDirection);
			if(rest < My3DUtil.KMPH2CMPS(1) && powerDirAngle<Geometry.DegreeToRadian(0.1f)){
				
				AdjustPowerDirection(appTime,true , maxTurnAngle,false   ,ref vPowerDirection);
				Vector3 vSpeedH=vSpeed;
				vSpeedH.Y=0;
				vSpeed.X=0;
				vSpeed.Z=0;
				drivingForces.Clear();
				frictionForces.Clear();
				return vSpeedH.Length();
			}
			// float.MaxValue makes the caller's speed threshold fail until settling is done.
			return float.MaxValue;
		}
		/// <summary>
		/// sin(theta) = 2·Kff·v/(Kgf·mass), clamped to 1, and half of theta is returned. At
		/// maxSpeed the ratio is 2·tan30, about 1.155, so it clamps and gives 45 degrees. At half
		/// maxSpeed it gives about 17.6 degrees.
		/// </summary>
		private float GetSatulatedPowerDirAngle(float horizontalSpeed){
			float tempf=2*Kff*(horizontalSpeed)/(Kgf*mass);//sin(theda)=v*2K/mg
			if(tempf>1){
				tempf=1;
			}
			float powerDirAngle=(float)Math.Asin(tempf);
			return powerDirAngle/2;
		}
		/// <summary>
		/// Inverse of the Kff relation from the constructor: an angle of 30 degrees gives exactly
		/// maxSpeed.
		/// </summary>
		private float GetSatulatedSpeed(float powerDirAngle){
			float tempf1=Kgf*mass/(float)Math.Cos(powerDirAngle);
			return tempf1*(float)Math.Sin(powerDirAngle)/Kff;
		}
		/// <summary>
		/// Pitch goal is minus the saturated angle for the wanted speed, plus the model's own angle
		/// between its power direction and up about X. OrientVertically then steers toward that
		/// goal.
		/// </summary>
		private void AdjustPowerAngleForSpeed(float appTime,float speedRequired){
			float powerDirAngle=-GetSatulatedPowerDirAngle(speedRequired);
			Vector3 vPowerDirection=((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties.powerDirection;
			float angle=My3DUtil.GetAngleBetweenTwoVectors(vPowerDirection,new Vector3(0,1,0),
				new Vector3(1,0,0));
			powerDirAngle+=angle;
			OrientVertically(appTime,powerDirAngle);
		}

		/// <summary>
		/// The first rule that applies wins: a failed safety check climbs, then height below
		/// cruisingHeight climbs, then height more than 3000 above it descends at normal speed.
		/// With cruisingHeight 3000 it holds between 3000 and 6000.
		/// </summary>
		private void CheckInteruptions(float appTime,bool conditionForGroundCrash, 
			bool conditionForGroundHeight){

			if(conditionForGroundCrash&&!CheckSafety(appTime)){
				isRaisingUp=true ;
				isRaisingDown=false ;
				return;
			}
			if(conditionForGroundHeight&& GetToGroundHeight()<cruisingHeight){
				isRaisingUp=true;
				isRaisingDown=false;
				return;
			}
			if(GetToGroundHeight()>cruisingHeight+3000){
				isFastRaisingDown=false ;
				isRaisingDown=true;
				isRaisingUp=false;
				return;
			}
			isRaisingDown=false ;
			isRaisingUp=false ;
			

		}


	}
}
