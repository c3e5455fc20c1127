/*
 * Plain value record for one entry on the large radar, holding position, velocity, object kind and
 * alive and enemy flags; the constructor only copies its arguments.
 */
using Microsoft.DirectX;

namespace LanlaNor
{
	public struct BigRadarObject	{
		public Vector3 vPosition;
		public Vector3 vSpeed;
		public RadarObjectType objectType;
		public bool isAlive;
		public bool isEnemy;

		public BigRadarObject(Vector3 vPosition,
							Vector3 vSpeed,
							RadarObjectType objectType,
							bool isAlive,
							bool isEnemy) {

			this.vPosition=vPosition;
			this.vSpeed=vSpeed;
			this.objectType=objectType;
			this.isAlive=isAlive;
			this.isEnemy=isEnemy;
		}
	}
}
