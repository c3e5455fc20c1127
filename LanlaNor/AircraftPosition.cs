/*
 * Exposes an aircraft's location as a view onto the translation row (M41, M42, M43) of its
 * aircraftMatrixPreScale, so reads always come from the matrix. Setters write that row and mirror
 * the value into aircraft.position, which keeps the two copies in step.
 */
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace LanlaNor
{
	public class AircraftPosition
	{
		Aircraft aircraft;
		public AircraftPosition(Aircraft aircraft)
		{
			this.aircraft = aircraft;
		}

		/// <summary>
		/// Lets an AircraftPosition be passed where a Vector3 is expected, and returns the same
		/// values as the Position getter.
		/// </summary>
		public static implicit operator Vector3(AircraftPosition aircraftPosition)
		{
			return new Vector3(
				aircraftPosition.aircraft.aircraftMatrixPreScale.M41,
				aircraftPosition.aircraft.aircraftMatrixPreScale.M42,
				aircraftPosition.aircraft.aircraftMatrixPreScale.M43);
		}

		public Vector3 Position
		{
			get
			{
				return new Vector3(
						aircraft.aircraftMatrixPreScale.M41,
						aircraft.aircraftMatrixPreScale.M42,
						aircraft.aircraftMatrixPreScale.M43);
			}
			set
			{
				aircraft.aircraftMatrixPreScale.M41 = value.X;
				aircraft.aircraftMatrixPreScale.M42 = value.Y;
				aircraft.aircraftMatrixPreScale.M43 = value.Z;
				aircraft.position = value;
			}
		}

		public float X
		{
			get { return aircraft.aircraftMatrixPreScale.M41; }
			set
			{
				aircraft.aircraftMatrixPreScale.M41 = value;
				aircraft.position.X = value;
			}
		}

		public float Y
		{
			get { return aircraft.aircraftMatrixPreScale.M42; }
			set
			{
				aircraft.aircraftMatrixPreScale.M42 = value;
				aircraft.position.Y = value;
			}
		}

		public float Z
		{
			get { return aircraft.aircraftMatrixPreScale.M43; }
			set
			{
				aircraft.aircraftMatrixPreScale.M43 = value;
				aircraft.position.Z = value;
			}
		}
	}
}
