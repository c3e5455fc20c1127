using System;
using System.Collections;
using Microsoft.DirectX;

namespace LanlaNor
{
	public abstract partial class Aircraft
	{
		/// <summary>
		/// Common set-up of every aircraft. The container may still be null here: Aircrafts sets
		/// itself on each aircraft it is given. The subclass places the wheels and the position.
		/// </summary>
		protected Aircraft(BaseGraphicWindow graphicWindow, Aircrafts aircraftsContainer, int aircraftIndex, int aircraftTypeIndex, bool isEnemy, float powerStrength)
		{
			this.graphicWindow = graphicWindow;
			this.aircraftsContainer = aircraftsContainer;
			this.aircraftIndex = aircraftIndex;
			this.aircraftTypeIndex = aircraftTypeIndex;
			this.isEnemy = isEnemy;
			this.powerStrength = powerStrength;
			this.rand = Aircrafts.rand;

			theAPositon = new AircraftPosition(this);
			aircraftMatrixPreScale = Matrix.Identity;
			aircraftMatrix = Matrix.Identity;
			Scale = 1;
			UpdateAxesFromMatrix();

			drivingForces = new ArrayList();
			frictionForces = new ArrayList();

			// Gravity per unit mass, chosen so that a helicopter (Kpf 8000) hovers at half power.
			Kgf = 4000;

			maxPowerStrength = 1;
			powerStrengthIncreaseRate = 0.0005f;	// per millisecond: 2 s from 0 to full power
			maxPitchStrengthDefault = 0.5f;			// radians per second
			maxSwingStrengthDefault = 0.3f;
			maxRollStrengthDefault = 1.5f;
			maxRaiseStrengthDefault = 1;
			maxPitchStrength = maxPitchStrengthDefault;
			maxSwingStrength = maxSwingStrengthDefault;
			maxRollStrength = maxRollStrengthDefault;
			maxRaiseStrength = maxRaiseStrengthDefault;

			keyPressInterval = 0.1f;
			maxBulletsCantake = 60;
			maxVisibleDistanceToEye = 1000000;
			maxShadowVisibleDistanceToEye = 200000;
			maxShadowDistance = 100000;
			isRollingStoped = true;

			bullets = new Bullets(false, this);
			smoke = new AircraftSmoke(this);

			AirplaneMisProperties misProperties = ((AirplaneType)AircraftTypes.types[aircraftTypeIndex]).misProperties;
			int numberOfWheels = misProperties.wheels != null ? misProperties.wheels.Length : 0;
			int numberOfRotars = misProperties.rotars != null ? misProperties.rotars.Length : 0;
			wheelsMatrices = new Matrix[numberOfWheels];
			rotarsMatrices = new Matrix[numberOfRotars];
			rotarRestAngles = new float[numberOfRotars];
			// Index 0 is the hull, then the wheels, then the rotors (see RenderShadow).
			shadows = new ShadowVolume[1 + numberOfWheels + numberOfRotars];
			for (int i = 0; i < shadows.Length; i++)
			{
				shadows[i] = new ShadowVolume(graphicWindow);
			}
		}

		/// <summary>
		/// Turns the aircraft by angle about an axis given in its own (model) space, through a
		/// pivot point also in model space; the pivot keeps its place in the world.
		/// </summary>
		public void spinAircraft(Vector3 axis, float angle, Vector3 pivot)
		{
			if (angle == 0 || axis == Vector3.Empty)
			{
				return;
			}
			axis.Normalize();
			aircraftMatrixPreScale = Matrix.Translation(-pivot) * Matrix.RotationAxis(axis, angle) * Matrix.Translation(pivot) * aircraftMatrixPreScale;
			UpdateAxesFromMatrix();
		}

		/// <summary>
		/// Applies the attitude rotations of one step (angles in the order My3DUtil takes them) in
		/// the aircraft's own space.
		/// </summary>
		public void SetNewMatrixAfterMatrixRotations(float angle1, float angle2, float angle3, float angle4, float angle5)
		{
			aircraftMatrixPreScale = My3DUtil.GetNewMatrixAfterMatrixRotations(aircraftMatrixPreScale, angle1, angle2, angle3, angle4, angle5);
			UpdateAxesFromMatrix();
		}

		/// <summary>
		/// Turns the aircraft by angle about a world-space axis through its position.
		/// </summary>
		public void SetNewMatrixAfterSpinnedAroundAnVector(Vector3 worldAxis, float angle)
		{
			if (angle == 0 || worldAxis == Vector3.Empty)
			{
				return;
			}
			worldAxis.Normalize();
			Vector3 currentPosition = theAPositon.Position;
			aircraftMatrixPreScale = aircraftMatrixPreScale * Matrix.Translation(-currentPosition) * Matrix.RotationAxis(worldAxis, angle) * Matrix.Translation(currentPosition);
			UpdateAxesFromMatrix();
		}

		/// <summary>
		/// Reads the axes, the position and the three attitude angles back from
		/// aircraftMatrixPreScale, whose rows are xAxis, yAxis, direction (the nose is -direction)
		/// and the position.
		/// </summary>
		protected void UpdateAxesFromMatrix()
		{
			// Rounding in the chained turns skews the axes; they are kept square.
			aircraftMatrixPreScale = My3DUtil.RegulateMatrix(aircraftMatrixPreScale);
			Matrix m = aircraftMatrixPreScale;
			xAxis = new Vector3(m.M11, m.M12, m.M13);
			yAxis = new Vector3(m.M21, m.M22, m.M23);
			direction = new Vector3(m.M31, m.M32, m.M33);
			position = new Vector3(m.M41, m.M42, m.M43);
			// The angles undo Matrix.RotationYawPitchRoll(planeAngle, pitchAngle, rollAngle), the
			// rotation My3DUtil.GetAbsoluteVector/GetRelatedVector build from them.
			float sinPitch = -direction.Y;
			if (sinPitch > 1) sinPitch = 1;
			if (sinPitch < -1) sinPitch = -1;
			pitchAngle = (float)Math.Asin(sinPitch);
			planeAngle = (float)Math.Atan2(direction.X, direction.Z);
			rollAngle = (float)Math.Atan2(xAxis.Y, yAxis.Y);
		}
	}
}
