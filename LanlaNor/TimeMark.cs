using Microsoft.DirectX;

namespace LanlaNor
{
	/// <summary>
	/// Used to time sound plays from a bone action list. Normally
	/// this is an action_list sound line.
	/// </summary>
	public struct TimeMark
	{
		#region Constants and Variables
		/// <summary>
		/// Point on the animation timeline at which this mark applies.
		/// </summary>
		public float timePosition;
		// In case we want action marks at this timePosition.
		public bool on;
		#endregion

		#region Constructor
		/// <summary>
		/// A struct constructor must assign every field before it returns, hence both assignments.
		/// </summary>
		public TimeMark(float timePosition, bool on)
		{
			this.timePosition = timePosition;
			this.on = on;
		}
		#endregion
	}
}
