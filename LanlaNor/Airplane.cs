using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public partial class Airplane
	{
		/// <summary>
		/// The master airplane stands with its engine off on the ground at position, heading along
		/// the given horizontal direction (its nose is -direction). Others start in the air at
		/// position with the gear up, flying that way at the speed the given power holds. radius and
		/// height are the cruising circle and height.
		/// </summary>
		public Airplane(BaseGraphicWindow graphicWindow, Aircrafts aircraftsContainer, int aircraftTypeIndex, AirplaneTask task, float powerStrength, bool isEnemy, int aircraftIndex, float radius, float height, Vector3 position, Vector3 heading, bool isMasterAircraft, LandingInfo landingInfo)
			: base(graphicWindow, aircraftsContainer, aircraftIndex, aircraftTypeIndex, isEnemy, powerStrength)
		{
			this.brain = new AirplaneBrain(this);
			this.task = task;
			// Its target is taken to be there until the radar finds it gone.
			this.isChaseTargetExist = true;
			this.landingInfo = landingInfo;
			this.flame = new AirplaneSmokeMaster(this);
			this.isMaster = isMasterAircraft;

			groundCrashCheckTime = 5;
			mass = 1;
			maxSpeed = My3DUtil.KMPH2CMPS(900);
			// Thrust (Kpf) and lift (Krf, maxRaiseAngle) as the landing needs them: at its approach
			// power of 0.2 the plane still holds its height (at about 130 km/h), and a full raise
			// down sinks it at about 13 degrees, so from 50 m up and 200 m before the runway head
			// it touches down on the runway.
			Kpf = 4000;
			// Drag along the heading balances full thrust at maxSpeed.
			Kff = Kpf / maxSpeed;
			Kbf = 0.3f;
			Krf = 20;
			maxRaiseAngle = Geometry.DegreeToRadian(10);
			dropingStyle = (rand.NextDouble() < 0.5 ? -1 : 1) * 2.0f;
			isConstantOwnSound = false;

			raiseStrengthIncreaseRateDefault = 0.002f;
			pitchStrengthIncreaseRateDefault = 0.0005f;
			swingStrengthIncreaseRateDefault = 0.0004f;
			rollStrengthIncreaseRateDefault = 0.001f;
			raiseStrengthIncreaseRate = raiseStrengthIncreaseRateDefault;
			pitchStrengthIncreaseRate = pitchStrengthIncreaseRateDefault;
			swingStrengthIncreaseRate = swingStrengthIncreaseRateDefault;
			rollStrengthIncreaseRate = rollStrengthIncreaseRateDefault;

			cruisingRadius = radius;
			cruisingHeight = height;

			// landingPoints holds the gear-down points first, then the gear-up points.
			Vector3[] landingPoints = ((AirplaneType)AircraftTypes.types[this.aircraftTypeIndex]).misProperties.landingPoints;
			wheels = new AircraftWheels(this, landingPoints.Length / 2);
			for (int i = 0; i < wheels.wheels.Length; i++)
			{
				wheels[i].position = landingPoints[i];
			}

			// Turns the nose (-Z) onto the heading about the up axis.
			heading.Y = 0;
			if (heading != Vector3.Empty)
			{
				spinAircraft(new Vector3(0, 1, 0), (float)Math.Atan2(-heading.X, -heading.Z), Vector3.Empty);
			}
			theAPositon.Position = position;

			if (isMasterAircraft)
			{
				this.task = AirplaneTask.standBy;
				this.powerStrength = 0;
			}
			else
			{
				isHidingWheels = true;
				landingWheelangle = Geometry.DegreeToRadian(90);
				vSpeed = -direction * (Kpf * powerStrength / Kff);
			}
			aircraftMatrix = aircraftMatrixPreScale;
		}

		public partial class AirplaneBrain
		{
			/// <summary>
			/// Climbs to the cruising height, then flies round the cruising circle: outside 1.3 radii
			/// it heads along a tangent to the circle, inside it flies on.
			/// </summary>
			private void SetActionsForCruising(float appTime)
			{
				if (!CheckInteruptions(appTime, true, true))
				{
					return;
				}
				switch (cruisingStep)
				{
					case CruisingStep.AdjAttitude:
						body.Climb(appTime, body.cruisingHeight, true);
						if (Math.Abs(body.cruisingHeight - body.position.Y) < 1f)
						{
							isStepFinished = true;
							cruisingStep = CruisingStep.Cruising;
						}
						break;
					case CruisingStep.Cruising:
						if (isStepFinished)
						{
							isStepFinished = false;
							body.horizontalAdjustTurnDirection = 0;
							body.isHorizontalAdjustingByPoint = false;
							body.isHorizontalAdjustingByDirection = true;
						}
						body.Climb(appTime, body.cruisingHeight);
						Vector3 vGotoCenter = body.cruisingCenter - body.position;
						vGotoCenter.Y = 0;
						float distToCenter = vGotoCenter.Length();
						if (distToCenter > body.cruisingRadius * 1.3f)
						{
							// asin(R/d) off the centre line is the tangent to the circle.
							vGotoCenter.TransformNormal(Matrix.RotationY((float)Math.Asin(body.cruisingRadius / distToCenter)));
							body.horizontalAdjustDirection = vGotoCenter;
							body.AdjustHorizontalDirection(appTime);
						}
						break;
				}
			}
		}
	}
}
