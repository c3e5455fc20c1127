/*
 * Plain serializable data for one aircraft type: its type value and name, a radius, a power
 * direction, and arrays of landing wheels, thrust points, landing points and rotars. Thrust,
 * LandingWheel and Rotar are small serializable classes of public fields with no behaviour, so the
 * whole graph can be serialized together.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Summary description for AirplaneMisProperties.
	/// </summary>
	[Serializable()]
	public class AirplaneMisProperties
	{
		public AircraftType type;
		public string  typeName;
		public float objectRadius;
		public Vector3 powerDirection;
		public LandingWheel[] wheels;
		public Thrust[] thrusts;
		public Vector3[] landingPoints;
		/// <summary>
		/// The rotars in the plane collection.
		/// </summary>
		public Rotar[] rotars;
	}

	[Serializable()]
	public class Thrust
	{
		public float size;
		public Vector3 position;
	}

	[Serializable()]
	public class LandingWheel
	{
		public string meshFileName;
		public int meshIndex;
		public Vector3 direction1;
		public Vector3 direction2;
		public Vector3 pivotPosition;
	}

	[Serializable()]
	public class Rotar
	{
		public string meshFileName;
		public int meshIndex;
		public float radius;
		/// <summary>
		/// This is the only field in the file with an initializer. Every other field starts at
		/// zero, false or null until it is set.
		/// </summary>
		public float scale=1;
		public float positiveWidth;
		public float negativeWidth;
		public int devides;
		public bool isBlade;
		public bool isHeliRotar;
		public Vector3 position;
		public Vector3 direction;
	}
}
