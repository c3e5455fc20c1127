/*
 * Plain value record for one entry on the small radar, holding two positions, two velocities, two
 * angles, alive and enemy flags and an index. The constructor copies each argument unchanged into
 * the matching field.
 */
using Microsoft.DirectX;

namespace LanlaNor
{
	public struct SmallRadarObject	{
		public Vector3 vPosition;
		public Vector3 vAbsPosition;
		public float projectAngle;
		public float posAngle;
		public bool isAlive;
		public bool isEnemy;
		public int index;

		public Vector3 speed;
		public Vector3 speedAbs;

		public SmallRadarObject(Vector3 vPosition,
							Vector3 vAbsPosition,
							float projectAngle,
							float posAngle,
							bool isAlive,
							bool isEnemy,
							int index,
							Vector3 speed,
							Vector3 speedAbs) {

			this.vPosition=vPosition;
			this.vAbsPosition=vAbsPosition;
			this.projectAngle=projectAngle;
			this.posAngle=posAngle;
			this.isAlive=isAlive;
			this.isEnemy=isEnemy;
			this.index=index;
			this.speed=speed;
			this.speedAbs=speedAbs;
		}
	}
}
