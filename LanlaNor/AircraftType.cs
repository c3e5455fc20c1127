using System;

namespace LanlaNor
{
	/// <summary>
	/// Kind of aircraft an AirplaneMisProperty.amp file describes. Its folder (Airplanes or
	/// Helicopters) is what AircraftTypes goes by; this value is only stored with the file.
	/// </summary>
	[Serializable()]
	public enum AircraftType
	{
		airplane,
		helicopter
	}
}
