/*
 * Keeps a fixed pool of Missile objects for one aircraft and passes device setup, movement,
 * rendering, sound and disposal on to each of them. On each frame MoveMissilesToNewPosition moves
 * every missile. If the aircraft has asked to fire, it then launches the first missile that is
 * both out of sight and done exploding, alternating the launch point between the two sides of the
 * aircraft.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using System.Collections;

namespace LanlaNor
{
	public class Missiles
	{
		public Aircraft aircraft;

		private bool isLastFireAtLeft = false;

		private Microsoft.DirectX.Direct3D.Device graphicDevice;
		private Microsoft.DirectX.DirectSound.Device soundDevice;

		public ArrayList missiles = new ArrayList();

		/// <summary>
		/// Pool size: at most this many missiles can be in flight or exploding at once.
		/// </summary>
		private int numberOfMissiles = 6;


		public Missiles(Aircraft aircraft)
		{
			this.aircraft = aircraft;

			for (int i = 0; i < this.numberOfMissiles; i++)
			{
				missiles.Add(new Missile(this));
			}

		}

		/// <summary>
		/// Must run before Render or PlaySound so that every missile has its devices.
		/// </summary>
		public void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device graphicDevice, Microsoft.DirectX.DirectSound.Device soundDevice)
		{
			this.graphicDevice = graphicDevice;
			this.soundDevice = soundDevice;

			foreach (Missile currentMissile in missiles)
			{
				currentMissile.InitializeDeviceObjects(graphicDevice, soundDevice);
			}
		}

		public void MoveMissilesToNewPosition(float appTime, Aircrafts aircrafts)
		{
			foreach (Missile currentMissile in this.missiles)
			{
				currentMissile.MoveToNewPosition(appTime, aircrafts);
			}

			if (aircraft.isFiringMissile)
			{
				this.FireMissile(appTime);
			}
		}

		private void FireMissile(float appTime)
		{
			// The request is cleared even when no missile is free, so it is dropped rather than
			// queued.
			aircraft.isFiringMissile = false;

			for (int i = 0; i < this.missiles.Count; i++)
			{
				if (((Missile)this.missiles[i]).isOutofSight && ((Missile)this.missiles[i]).isExplosionCompleted)
				{
					((Missile)this.missiles[i]).isOutofSight = false;
					((Missile)this.missiles[i]).isFired = true;
					((Missile)this.missiles[i]).fireTime = appTime;
					((Missile)this.missiles[i]).appTime = appTime;

					float relativeDistance = 0.3f;

					// The launch offset along the aircraft's local X alternates -0.3, +0.3, -0.3
					// and so on, starting with -0.3.
					if (!isLastFireAtLeft)
					{
						relativeDistance = -relativeDistance;
					}

					isLastFireAtLeft = !isLastFireAtLeft;

					Vector3 absoluteVector = My3DUtil.GetAbsoluteVector(new Vector3(relativeDistance, 0, 0), aircraft.position,
						aircraft.planeAngle, aircraft.rollAngle, aircraft.pitchAngle);

					((Missile)this.missiles[i]).position = absoluteVector;
					((Missile)this.missiles[i]).direction = aircraft.direction;
					((Missile)this.missiles[i]).isFiring = true;

					// Only one missile is launched per request.
					break;
				}
			}
		}

		public void Render(Microsoft.DirectX.Direct3D.Device graphicDevice, Matrix matView, Matrix matProj)
		{
			foreach (Missile currentMissile in this.missiles)
			{
				currentMissile.Render(graphicDevice, matView, matProj, aircraft.aircraftsContainer.graphicWindow.vEyePt,
					aircraft.aircraftsContainer.graphicWindow.vEyeLookAtPt);
			}
		}

		public void PlaySound(Vector3 vEyePosition, float yAngle, float zAngle, float xAngle)
		{
			foreach (Missile currentMissile in this.missiles)
			{
				currentMissile.PlaySound(vEyePosition, yAngle, zAngle, xAngle);
			}
		}

		public void Dispose()
		{
			foreach (Missile currentMissile in this.missiles)
			{
				currentMissile.Dispose();
			}
		}
	}
}
