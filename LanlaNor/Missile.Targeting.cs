using System;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class Missile
	{
		/// <summary>
		/// Homing and hits in the air. Without a target the seeker takes the live aircraft of the
		/// other side nearest to the flight line within eyeViewAngle; the missile then turns toward
		/// it by at most maxTurnAngle a step. A target within accuracy of this step's path is hit
		/// and the missile is spent.
		/// </summary>
		private void CheckTargets(float appTime, Aircrafts aircrafts, Vector3 oldPosition)
		{
			Aircraft shooter = this.missilesContainer.aircraft;
			Vector3 flightDirection = -1.0f * direction;
			flightDirection.Normalize();

			if (target != null && target.isBeenHit)
			{
				target = null;
			}
			if (target == null)
			{
				float nearestAngle = eyeViewAngle;
				foreach (Aircraft aircraft in aircrafts.aircrafts)
				{
					if (aircraft == shooter || aircraft.isEnemy == shooter.isEnemy || aircraft.isBeenHit)
					{
						continue;
					}
					Vector3 toAircraft = aircraft.position - position;
					float angle = My3DUtil.GetAngleBetweenTwoVectors(flightDirection, toAircraft, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(flightDirection, toAircraft));
					if (angle < nearestAngle)
					{
						nearestAngle = angle;
						target = aircraft;
					}
				}
			}
			if (target == null)
			{
				return;
			}

			// Nearest point of the path travelled in this step to the target.
			Vector3 path = position - oldPosition;
			float t = 0;
			if (path.LengthSq() > 0)
			{
				t = Vector3.Dot(target.position - oldPosition, path) / path.LengthSq();
				t = Math.Max(0, Math.Min(1, t));
			}
			if ((oldPosition + t * path - target.position).Length() < accuracy)
			{
				target.isBeenHit = true;
				target.gotHitTime = appTime;
				isOutofSight = true;
				isFired = false;
				return;
			}

			Vector3 toTarget = target.position - position;
			Vector3 axis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(flightDirection, toTarget);
			if (axis != Vector3.Empty)
			{
				float turnAngle = Math.Min(My3DUtil.GetAngleBetweenTwoVectors(flightDirection, toTarget, axis), maxTurnAngle);
				flightDirection.TransformNormal(Matrix.RotationAxis(axis, turnAngle));
				direction = -1.0f * flightDirection;
			}
		}
	}
}
