/*
 * Keeps an aircraft's landing gear on uneven ground. Each wheel holds a point in the aircraft's
 * own frame. CheckLandingStatus samples the ground under each wheel, raises the aircraft out of
 * the ground, updates the touch flags and then turns the aircraft so the touching wheels rest on
 * the surface. The cached heights are re-sampled after every move, and BindWheelsToGround reads
 * wheels 0 to 2, so at least three wheels are needed.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace LanlaNor
{
	public class AircraftWheels
	{
		public AircraftWheel[] wheels;
		Aircraft aircraft;
		public bool IsAnyWheelTouched
		{
			get
			{
				foreach( AircraftWheel wheel in wheels)
					if( wheel.isTouched )
						return true;
				return false;
			}
		}

		public bool IsAllWheelTouched
		{
			get
			{
				foreach( AircraftWheel wheel in wheels)
					if( !wheel.isTouched )
						return false;
				return true;
			}
		}

		/// <summary>
		/// Adds only the touched wheels' normals and normalizes the sum, e.g. (0,1,0) and (1,1,0)
		/// give about (0.45,0.89,0).
		/// </summary>
		public Vector3 AverageNormal
		{
			get
			{
				Vector3 averageNormal = Vector3.Empty;
				foreach(AircraftWheel wheel in wheels)
				{
					if( wheel.isTouched )
					{
						averageNormal += wheel.normal;
					}
				}

				averageNormal.Normalize();
				return averageNormal;
			}
		}

		public AircraftWheels(Aircraft aircraft, int numberOfWheels)
		{
			this.aircraft = aircraft;
			wheels = new AircraftWheel[numberOfWheels];
			for(int i=0;i<numberOfWheels;i++)
			{
				wheels[i] = new AircraftWheel();
			}
		}

		public AircraftWheel this[int index]
		{
			get { return wheels[index]; }
		}

		public class AircraftWheel
		{
			public Vector3 position;
			public float heightToGround;
			public Vector3 normal;
			public float heightInNormal;
			public bool isTouched;
		}

		public int NumberOfTouchedWheels
		{
			get
			{
				int number = 0;
				foreach(AircraftWheel wheel in wheels)
					if (wheel.isTouched)
						number ++;
				return number;
			}
		}

		private void GetWheelsLandingHeights()
		{
			foreach( AircraftWheel wheel in wheels)
			{
				GetToGroungHeight( wheel.position, out wheel.heightToGround, out wheel.normal, out wheel.heightInNormal );
			}
		}

		/// <summary>
		/// The wheel point is placed with the aircraft matrix and compared with the ground there,
		/// so a negative height means below ground. heightInNormal works out to height times
		/// normal.Y: a height of 2 on (0,0.8,0.6) gives 1.6.
		/// </summary>
		private void GetToGroungHeight(Vector3 checkPoint, out float height, out Vector3 normal, out float heightInNormal)
		{
			Vector3 thepoint = My3DUtil.GetAbsoluteVector(checkPoint, aircraft.aircraftMatrixPreScale);
			PhisicalPoint field = ((AbstractGraphicWindow)aircraft.aircraftsContainer.graphicWindow).GroundHeightField(thepoint);
			height = thepoint.Y - field.height;
			normal = field.normal;
			heightInNormal = Vector3.Dot( new Vector3(0, height, 0), normal);
		}

		/// <summary>
		/// Shifts the aircraft vertically and re-samples every wheel so the cached heights match.
		/// </summary>
		private void ResetHeights(float heightToOffset)
		{
			aircraft.theAPositon.Y = aircraft.theAPositon.Y + heightToOffset;
			GetWheelsLandingHeights();
		}

		/// <summary>
		/// Drops the aircraft so wheel1 sits on the ground, then turns it about wheel1 until wheel2
		/// meets its ground anchor. It stops early if wheel2 is within 0.1 of the ground or has no
		/// normal.
		/// </summary>
		private void Bind2WheelsToGround(AircraftWheel wheel1, AircraftWheel wheel2)
		{
			ResetHeights( - wheel1.heightToGround);

			if ( System.Math.Abs( wheel2.heightToGround ) < 0.1f || (wheel2.normal == Vector3.Empty) )
				return;
			Vector3 transfWheel1 = Vector3.TransformCoordinate( wheel1.position, aircraft.aircraftMatrixPreScale);
			Vector3 transfWheel2 = Vector3.TransformCoordinate( wheel2.position, aircraft.aircraftMatrixPreScale);
			Vector3 transfWheel2Anchor = new Vector3( transfWheel2.X , transfWheel2.Y - wheel2.heightToGround, transfWheel2.Z );

			float distance = (wheel1.position - wheel2.position).Length();

			Vector3 spinAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying( transfWheel2 - transfWheel1, new Vector3(0, 1, 0) );
			if ( spinAxis == Vector3.Empty)
				return;

			float spinAngle;

			if (My3DUtil.GetBindingSpinAngle( transfWheel2Anchor, wheel2.normal, transfWheel1, transfWheel2, spinAxis, distance , out spinAngle) )
			{
				// spinAircraft pivots on wheel1.position in the aircraft's own frame, so the axis
				// also goes through the inverse matrix.
				Matrix invertsMatrix = Matrix.Invert(aircraft.aircraftMatrixPreScale);
				spinAxis.TransformNormal(invertsMatrix);
				aircraft.spinAircraft(spinAxis, spinAngle, wheel1.position);
				GetWheelsLandingHeights();
			}
		}

		public void CheckLandingStatus()
		{
			GetWheelsLandingHeights();
			// Starting at 0 lets only below-ground wheels lower it: heights 3, -2 and -0.5 give
			// -2, which raises the aircraft by 2 and leaves them near 5, 0 and 1.5.
			float newHeight = 0;

			foreach( AircraftWheel wheel in wheels)
			{
				if (newHeight > wheel.heightToGround)
					newHeight = wheel.heightToGround ;
			}

			if (newHeight < 0)
			{
				ResetHeights( - newHeight);
				foreach( AircraftWheel wheel in wheels)
				{
					if( !wheel.isTouched && wheel.heightInNormal < 10 )
					{
						wheel.isTouched = true;
					}
				}
			}
			// A wheel lets go when it sits more than 10 above ground along the normal, or when the
			// aircraft moves away faster than 10 along the average normal.
			foreach( AircraftWheel wheel in wheels)
			{
				if (wheel.isTouched)
					if (wheel.heightInNormal > 10	 || Vector3.Dot( aircraft.vSpeed, AverageNormal ) > 10)
					{
						wheel.isTouched = false;
					}
			}
			// Binding is skipped only when every wheel touches and the speed is exactly zero.
			if(!IsAllWheelTouched || aircraft.vSpeed.Length() !=0 )
				BindWheelsToGround();
			GetWheelsLandingHeights();
		}

		private void BindWheelsToGround()
		{
			if ( !wheels[0].isTouched && wheels[1].isTouched && wheels[2].isTouched )
				Bind2WheelsToGround( wheels[1], wheels[2] );
			if ( wheels[0].isTouched && wheels[1].isTouched && !wheels[2].isTouched )
				Bind2WheelsToGround( wheels[0], wheels[1] );
			if ( wheels[0].isTouched && !wheels[1].isTouched && wheels[2].isTouched )
				Bind2WheelsToGround( wheels[0], wheels[2] );

			// With all three touching, wheels 0 and 1 are bound first, then the aircraft turns
			// about their line to bring wheel 2 down.
			if ( wheels[0].isTouched && wheels[1].isTouched && wheels[2].isTouched )
			{
				Bind2WheelsToGround( wheels[0], wheels[1] );
				if ( System.Math.Abs( wheels[2].heightToGround ) < 0.1f || (wheels[2].normal == Vector3.Empty) )
					return;
					
				Vector3 transfWheel1 = Vector3.TransformCoordinate(wheels[0].position, aircraft.aircraftMatrixPreScale);
				Vector3 transfWheel2 = Vector3.TransformCoordinate(wheels[1].position, aircraft.aircraftMatrixPreScale);
				Vector3 transfWheel3 = Vector3.TransformCoordinate(wheels[2].position, aircraft.aircraftMatrixPreScale);
				Vector3 transfWheel3Anchor = new Vector3( transfWheel3.X , transfWheel3.Y - wheels[2].heightToGround, transfWheel3.Z );

				Vector3 binding = transfWheel2 - transfWheel1;

				Vector3 s = (transfWheel2 - transfWheel1);
				s.Normalize();


				Vector3 v = transfWheel3 - transfWheel1;
				float scalar = Vector3.Dot( v, s );

				// This is the foot of the perpendicular from wheel 2 onto that line: wheels at
				// (0,0,0), (4,0,0) and (1,0,3) give (1,0,0) and a radius of 3.
				Vector3 projected = transfWheel1 + s * scalar;

				float spinAngle;

				if (My3DUtil.GetBindingSpinAngle( transfWheel3Anchor, wheels[2].normal, projected, transfWheel3, binding , (transfWheel3-projected).Length(), out spinAngle) )
				{
					Matrix invertsMatrix = Matrix.Invert(aircraft.aircraftMatrixPreScale);
					binding.TransformNormal(invertsMatrix);
					projected.TransformCoordinate(invertsMatrix);
					aircraft.spinAircraft(binding, spinAngle, projected);
					GetWheelsLandingHeights();
				}
			}
		}
	}
}
