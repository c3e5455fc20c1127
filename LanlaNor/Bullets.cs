/*
 * Simulates machine-gun fire for one Aircraft with a fixed pool of 100 particles in 25 groups of
 * four. Fire launches the first idle group, at most once per fireInterval. Update moves each fired
 * group's particles along the group velocity, retires the group after range seconds, stops
 * particles at the terrain height, and adds to bulletsTaken on other aircraft that are hit. Update
 * should be called every frame with a rising appTime, and it triggers Fire itself while
 * isFiringMachineGun is set. Render draws only the BulletsBlur effect, at most once per 0.1
 * seconds.
 */
using System;
using System.Drawing;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// The firing effects class.
	/// Use by aircraft, to simulate the firing of bullets...
	/// </summary>
	public class Bullets
	{
		//Parameters 
		private Aircraft aircraft;
		/// <summary>
		/// The value is given in km/h and converted by My3DUtil.KMPH2CMPS in the constructor before
		/// any use.
		/// </summary>
		private float bulletStartSpeed=36000f;
		private float fireInterval=0.01f;
		private float lastBulletsFiringTime=0;
		/// <summary>
		/// Seconds a fired group stays active before Update returns it to the pool.
		/// </summary>
		private float range=0.1f;
		private float particleSize=0.55f;
		private float explosionSize=1;
		private float lastRenderTime;
		private float lastUpdateTime=0;

		/// <summary>
		/// Distance threshold for a hit, used both as a direct distance and as a distance from the
		/// bullet's line.
		/// </summary>
		private float accuracy=200f;

		//BulletsBlur
		private float maxParticaleSize=0.3f;
		private float minParticaleSize=0.1f;
		private Color myColor=Color.GhostWhite;
		private Color myFadeColor= Color.FromArgb(255, Color.OrangeRed);

		//Public variables
		public ArrayList particleGroups=new ArrayList();

		public Bullets(bool isShortExplosion, Aircraft aircraft)
		{
			this.aircraft=aircraft;
			this.bulletStartSpeed=My3DUtil.KMPH2CMPS(this.bulletStartSpeed);

			// The outer loop runs while groups*4 < 100, and the inner loop fills each group up to
			// four particles. This gives exactly 25 full groups, all hidden at the aircraft's
			// position.
			int noInAGroup=4;
			int particlesLimit=100;
			while (particleGroups.Count*noInAGroup<particlesLimit)
			{
				ParticleGroup particleGroup=new ParticleGroup();
				while(particleGroups.Count*noInAGroup+particleGroup.particlesList.Count<particlesLimit
					&&particleGroup.particlesList.Count<noInAGroup)
				{
					Particle particle=new Particle();
					particle.group=particleGroup;
					particle.positionVector=this.aircraft.position;
					particle.isOutOfSight=true;
					particle.size=this.maxParticaleSize;
					particleGroup.particlesList.Add(particle);
				}
				particleGroups.Add (particleGroup);
			}
		}

		/// <summary>
		/// Particle is a struct, so each particle is copied out, changed, and written back to its
		/// list. The time step appTime-lastUpdateTime is shared by all groups. It is updated only
		/// after the loop, so the first call measures from time 0.
		/// </summary>
		public void Update(float appTime)
		{
			foreach (ParticleGroup particleGroup in particleGroups)
			{
				if (particleGroup.isFired)
				{
					if (appTime-particleGroup.firedTime>this.range)
					{
						particleGroup.isFired=false;
					}
					else
					{
						int nParticle;
						int nRef;
						for (nParticle=0; nParticle<particleGroup.particlesList.Count; nParticle++)
						{
							Particle particle=(Particle)particleGroup.particlesList[nParticle];

							if (!particle.isOutOfSight)
							{
								if (particle.isHitGround)
								{
									particle.size=0;
								}
								else
								{
									Vector3 oldPosition=particle.positionVector;
									particle.positionVector=particle.positionVector+particleGroup.initialVelocity*(appTime-this.lastUpdateTime);

									// The size is set to 0 on every path through Update, so only
									// Fire sets a nonzero size.
									particle.size=0;
									Vector3 newPosition=particle.positionVector;

									// A particle is below ground when its Y minus the height-field
									// height at its position is negative.
									if (newPosition.Y-(aircraft.aircraftsContainer.graphicWindow as AbstractGraphicWindow).GroundHeightField(newPosition.X, newPosition.Y, newPosition.Z).height<0)
									{
										particle.isHitGround=true;
										particle.hitGroundTime=appTime;
										particle.size=0;
										Vector3 resultGroundPosition=newPosition;

										// Steps back against the velocity, 100 units at a time,
										// until the point is above ground. The do-while always
										// steps at least once. With a speed of 10000, each step is
										// velocity*0.01.
										do
										{
											resultGroundPosition=resultGroundPosition-particleGroup.initialVelocity*(100/particleGroup.initialVelocity.Length());
										}
										while(!((resultGroundPosition).Y-(aircraft.aircraftsContainer.graphicWindow as AbstractGraphicWindow).GroundHeightField(resultGroundPosition.X, resultGroundPosition.Y, resultGroundPosition.Z).height>0));

										particle.positionVector=resultGroundPosition;
									}
									else
									{
										// Checks every other aircraft that is not already hit. The
										// loop breaks on the first hit, so one particle scores at
										// most once.
										for (nRef=0; nRef<aircraft.aircraftsContainer.aircrafts.Count; nRef++)
										{
											if (nRef!=aircraft.aircraftIndex && !(aircraft.aircraftsContainer.aircrafts[nRef] as Aircraft).isBeenHit)
											{
												Vector3 relativePosition=(aircraft.aircraftsContainer.aircrafts[nRef] as Aircraft).position-newPosition;
												float distanceInBulletsDirection=Microsoft.DirectX.Vector3.Dot(relativePosition, particle.group.initialVelocity)/particle.group.initialVelocity.Length();
												float relativeDistance=relativePosition.Length();
												if (relativeDistance<accuracy)
												{
													particle.isOutOfSight=true;
													(aircraft.aircraftsContainer.aircrafts[nRef] as Aircraft).bulletsTaken++;
													break;
												}
												else
												{
													// Pythagoras on the full distance and the distance
													// along the velocity gives the distance from the
													// bullet's line.
													float distanceInNonBulletsDirection=(float)Math.Sqrt(relativeDistance*relativeDistance-distanceInBulletsDirection*distanceInBulletsDirection);
													float ninetyAngle=My3DUtil.GetAngleBetweenTwoVectors(relativePosition, particle.group.initialVelocity, Microsoft.DirectX.Vector3.Empty);

													Vector3 oldRelativePosition=(aircraft.aircraftsContainer.aircrafts[nRef] as Aircraft).position-oldPosition;
													float oldNinetyAngle=My3DUtil.GetAngleBetweenTwoVectors(oldRelativePosition, particle.group.initialVelocity, Microsoft.DirectX.Vector3.Empty);

													// A pass-through hit: the target was within accuracy
													// of the line, and its angle to the velocity went
													// from below 90° (ahead) to above 90° (behind)
													// during this step.
													if (distanceInNonBulletsDirection<accuracy && ninetyAngle>((float)Math.PI/2) && oldNinetyAngle<((float)Math.PI/2))
													{
														particle.isOutOfSight=true;
														(aircraft.aircraftsContainer.aircrafts[nRef] as Aircraft).bulletsTaken++;
														break;
													}
												}
											}
										}
									}
								}
								particleGroup.particlesList[nParticle]=particle;
							}
						}

					}
				}
			}

			this.lastUpdateTime=appTime;
			// Firing happens after movement, so a newly launched group first moves on the next
			// call.
			if (this.aircraft.isFiringMachineGun)
			{
				this.Fire(appTime);
			}
		}

		/// <summary>
		/// Each call launches at most one idle group. Its velocity is opposite to
		/// aircraft.direction. With four particles, half is 2 and the step is 0.3, so the x offsets
		/// are -0.6, -0.3, 0.3 and 0.6 (integer division). The offsets are turned into world
		/// positions with the aircraft's position and angles. The firing time is updated even when
		/// no group is idle.
		/// </summary>
		private void Fire(float appTime)
		{
			if (appTime-this.lastBulletsFiringTime>this.fireInterval)
			{
				for (int i=0; i<this.particleGroups.Count; i++)
				{
					ParticleGroup particleGroup=(ParticleGroup)this.particleGroups[i];
					if (!particleGroup.isFired)
					{
						particleGroup.isFired=true;
						particleGroup.firedTime=appTime;
						particleGroup.initialVelocity=this.aircraft.direction*-this.bulletStartSpeed;

						for (int nParticle=0; nParticle<particleGroup.particlesList.Count; nParticle++)
						{
							float xOffset=0;
							float len=0.6f/(particleGroup.particlesList.Count/2);
							if (nParticle<particleGroup.particlesList.Count/2)
							{
								xOffset=-(particleGroup.particlesList.Count/2-nParticle)*len;
							}
							else
							{
								xOffset=len*(nParticle+1-particleGroup.particlesList.Count/2);
							}
							Vector3 initialPosition=My3DUtil.GetAbsoluteVector(new Vector3(xOffset, -0.05f, 0), this.aircraft.position, this.aircraft.planeAngle, this.aircraft.rollAngle, this.aircraft.pitchAngle);
							Particle particle=((Particle)particleGroup.particlesList[nParticle]);
							particle.positionVector=initialPosition;
							particle.isOutOfSight=false;
							particle.isHitGround=false;
							particle.size=this.maxParticaleSize;
							particleGroup.particlesList[nParticle]=particle;
						}

						break;
					}
				}
				this.lastBulletsFiringTime=appTime;
			}
		}

		/// <summary>
		/// A reference type shared by its particles through Particle.group, so state set on a group
		/// is seen from each particle.
		/// </summary>
		public class ParticleGroup
		{
			public bool isFired;
			public float firedTime;
			public Vector3 initialVelocity;
			public ArrayList particlesList=new ArrayList();
		}

		/// <summary>
		/// A value type: copies read from particlesList must be stored back for changes to stick.
		/// </summary>
		public struct Particle
		{
			public ParticleGroup group;
			public Vector3 positionVector;
			public float size;
			public bool isOutOfSight;
			public bool isHitGround;
			public float hitGroundTime;
		}

		public void Render(Device dev, float appTime, Matrix matView, Matrix matProj)
		{
			if (this.aircraft.isFiringMachineGun && appTime-this.lastRenderTime>0.1f)
			{
				// The effect is turned half a turn about Y before the aircraft's pre-scale
				// transform is applied.
				BulletsBlur.Render(dev, matView, matProj, Matrix.RotationY((float)Math.PI)*aircraft.aircraftMatrixPreScale, 1);
				this.lastRenderTime=appTime;
			}
		}

		public void DeleteDeviceObjects()
		{
		}

		public void Dispose()
		{
			this.DeleteDeviceObjects();
		}
	}
}
