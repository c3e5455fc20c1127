namespace LanlaNor
{
	/// <summary>
	/// What a BigRadarObject stands for.
	/// </summary>
	public enum RadarObjectType
	{
		island,
		airplane,
		missile
	}
}
