/*
 * Animates an explosion as a series of spherical particle groups that are emitted at a fixed
 * interval, grow over time, and are drawn as textured quads turned to face the eye. Update is
 * called each frame with the explosion's position. It resizes every group, places each particle at
 * that position plus its scaled unit offset, and emits a new group until the count reaches
 * noOfGroups. In short mode the first group then becomes rising smoke, while the later flame
 * groups swell to its size and collapse. In the other mode the oldest group is dropped so that a
 * new one is emitted on the next frame. Render fills the shared vertex buffer from the group
 * state, draws the visible particles, and reports when a finished explosion has been reset.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Drawing;
using System.Collections;

namespace LanlaNor
{
	public partial class Explosion
	{
		private BaseGraphicWindow graphicWindow;
		/// <summary>
		/// Supplies the vertex array, the vertex buffer and the textures that FillVertexBuffer and
		/// the render methods share.
		/// </summary>
		private Particles particles;

		/// <summary>
		/// Particles at this distance from the eye or farther are not drawn.
		/// </summary>
		float visibleRange;

		/// <summary>
		/// Size every new group starts at, and also the reference size: a group's particle size is
		/// minParticaleSize times sphereSize divided by this value.
		/// </summary>
		float startSphereSize;
		float minParticaleSize;
		/// <summary>
		/// Per-axis scale of each particle's unit offset, so unequal components stretch the groups
		/// into ellipsoids.
		/// </summary>
		Vector3 shapeModifier;

		float lastGroupCreationTime;
		Color myColor;
		Color myFadeColor;

		/// <summary>
		/// Cap on the total number of particles across all groups; EmitNewGroup counts each
		/// existing group as noInAGroup particles.
		/// </summary>
		int arParticlesLimit;
		/// <summary>
		/// Group count at which Update stops emitting and switches to the smoke behavior or the
		/// rolling behavior.
		/// </summary>
		int noOfGroups;
		int noInAGroup;

		/// <summary>
		/// ParticleGroup objects in emission order; index 0 is the oldest and, in short mode, the
		/// smoke group.
		/// </summary>
		ArrayList particleGroups;

		/// <summary>
		/// Flat list of the particles in non-empty groups, rebuilt and sorted far to near only when
		/// FillVertexBuffer is asked to sort.
		/// </summary>
		ArrayList arParticles;

		Random rand;

		bool isShortExplosion;
		/// <summary>
		/// Minimum time between two group emissions.
		/// </summary>
		float explosionInterval;

		bool hasExplosionFinished = false;
		/// <summary>
		/// Time at which all flame groups reached size 0; it stays 0 until then, which the render
		/// methods treat as not yet finished.
		/// </summary>
		float explosionFinishTime = 0;
		bool hasGotSmoke = false;
		/// <summary>
		/// Size of group 0 at the moment it turned to smoke; the flame groups shrink from this
		/// size.
		/// </summary>
		float smokeSphereStartSize;

		/// <summary>
		/// Render skips every group after group 0 while this is true. Update sets it each
		/// short-explosion frame and clears it if any group is still growing or above the zero
		/// cutoff.
		/// </summary>
		public bool hasFlameDisapeared = false;



		/// <summary>
		/// Uses a unit shape modifier, so the groups are spheres.
		/// </summary>
		public Explosion(BaseGraphicWindow graphicWindow, Particles particles, bool isShortExplosion) : this(graphicWindow, particles, isShortExplosion, new Vector3(1.0f, 1.0f, 1.0f)) { }
		
		/// <summary>
		/// Switches to short mode with its own interval and sizes. Clearing the groups makes the
		/// next Update emit from nothing again; the flags are left as they are.
		/// </summary>
		public void SetToShortExplosion()
		{
			this.explosionInterval = 0.1f;
			this.startSphereSize = 200;
			this.minParticaleSize = 140;
			this.isShortExplosion = true;
			particleGroups.Clear();
		}

		/// <summary>
		/// Clears the groups so the next Update starts emitting from nothing. The finish time is
		/// left as it is.
		/// </summary>
		private void Reset()
		{
			hasGotSmoke = false;
			hasFlameDisapeared = false;
			hasExplosionFinished = false;
			particleGroups.Clear();
		}

		/// <summary>
		/// Passes the world axes to the full overload.
		/// </summary>
		public bool Update(Vector3 vPosition, float appTime)
		{
			Vector3 xAxis = new Vector3(1.0f, 0, 0);
			Vector3 yAxis = new Vector3(0, 1.0f, 0);
			Vector3 zAxis = new Vector3(0, 0, 1.0f);
			return Update(vPosition, xAxis, yAxis, zAxis, appTime);
		}

		public bool Update(Vector3 vPosition, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis, float appTime)
		{
			// The emission phase runs until the group count reaches noOfGroups; only after that do
			// the short and rolling branches apply.
			if (particleGroups.Count == noOfGroups)
			{
				if (isShortExplosion)
				{
					#region group0

					ParticleGroup group0 = (ParticleGroup)particleGroups[0];

					// Runs once. On the first frame after all groups exist, group 0 is marked as
					// smoke and its start time and size are recorded. From then on Update returns
					// true and no more groups are emitted.
					if (!group0.hasTurnedToSmoke)
					{
						group0.expandingFinishTime = appTime;
						group0.hasTurnedToSmoke = true;
						smokeSphereStartSize = group0.sphereSize;
						hasGotSmoke = true;
					}

					float oldSize = group0.sphereSize;
					// Growth is added every frame, and the amount added rises with the time since
					// the smoke began, so the sphere grows faster and faster. With 0.5 s elapsed,
					// each frame adds 0.005.
					group0.sphereSize = group0.sphereSize + 0.01f * (appTime - group0.expandingFinishTime);
					group0.particleSize = minParticaleSize * group0.sphereSize / startSphereSize;

					float deltaTime = appTime - group0.creationTime;
					// The smoke center rises 3500 units per second of group age, starting from the
					// point where the group was emitted.
					group0.center = group0.initialCenter + new Vector3(0f, deltaTime * 3500 * 1f, 0);

					// This point lies half a sphere size below the center. Particles within one
					// sphere size of it are pushed further up, so the lower part of the cloud
					// climbs past the rest.
					Vector3 sourceCenter = group0.center + new Vector3(0, -group0.sphereSize / 2, 0);
					float groupSphereSize = group0.sphereSize;

					for (int i = 0; i < group0.arParticlesList.Count; i++)
					{
						Particle p = (Particle)group0.arParticlesList[i];
						// Scales the existing offset by the growth ratio instead of recomputing it
						// from initialPosition, so the upward pushes from earlier frames are kept.
						p.positionToGroupCenter = p.positionToGroupCenter * (group0.sphereSize / oldSize);
						p.positionVector = p.positionToGroupCenter + group0.center;

						if ((p.positionVector - sourceCenter).Length() < groupSphereSize)
						{
							p.positionToGroupCenter = p.positionToGroupCenter + new Vector3(0, deltaTime * 70, 0);
							p.positionVector = p.positionToGroupCenter + group0.center;
						}

						group0.arParticlesList[i] = p;
					}

					// Treated as gone unless a later group in the loop below proves otherwise.
					hasFlameDisapeared = true;

					#endregion

					//The following for loop is wrote to expand all other particle groups so they cover the flame groups
					#region group>0

					for (int j = 1; j < particleGroups.Count; j++)
					{
						ParticleGroup group = (ParticleGroup)particleGroups[j];

						// Flame groups keep their normal growth until they pass the smoke sphere.
						// Then they are clamped to its size and begin to shrink.
						if (!group.hasExpandingFinished)
						{
							this.hasFlameDisapeared = false;
							float groupDeltaTime = appTime - group.creationTime;
							group.sphereSize = this.startSphereSize * (1 + 12 * groupDeltaTime);

							if (group.sphereSize > group0.sphereSize)
							{
								group.hasExpandingFinished = true;
								group.expandingFinishTime = appTime;
								group.sphereSize = group0.sphereSize;
							}

							group.particleSize = minParticaleSize * group.sphereSize / startSphereSize;

							for (int i = 0; i < group.arParticlesList.Count; i++)
							{
								Particle p = (Particle)group.arParticlesList[i];
								// Flame groups stay at vPosition and do not follow the rising
								// smoke center.
								p.positionToGroupCenter = group.sphereSize * p.initialPosition;
								p.positionVector = p.positionToGroupCenter + vPosition;
								group.arParticlesList[i] = p;
							}
						}
						else
						{
							// Shrinks linearly from the smoke's starting size, not from the
							// group's own clamped size. Example: with a smoke start of 400, 0.03 s
							// after clamping the size is 400 × 0.7 = 280. At 0.05 s it reaches
							// 200, and just after that it falls below half and snaps to 0.
							float newSize = smokeSphereStartSize * (1 - 10 * (appTime - group.expandingFinishTime));

							if (newSize < smokeSphereStartSize / 2)
							{
								newSize = 0;
							}
							else
							{
								this.hasFlameDisapeared = false;
							}

							group.sphereSize = newSize;
							group.particleSize = minParticaleSize * group.sphereSize / startSphereSize;

							for (int i = 0; i < group.arParticlesList.Count; i++)
							{
								Particle p = (Particle)group.arParticlesList[i];
								p.positionToGroupCenter = group.sphereSize * p.initialPosition;
								p.positionVector = p.positionToGroupCenter + vPosition;
								group.arParticlesList[i] = p;
							}
						}
					}

					// Checks on each frame until every flame group is at 0. It then stores the
					// finish time, which Render uses for the reset delay and the texture
					// countdown.
					if (!hasExplosionFinished)
					{
						hasExplosionFinished = true;

						for (int j = 1; j < particleGroups.Count; j++)
						{
							ParticleGroup group = (ParticleGroup)particleGroups[j];
							if (group.sphereSize != 0)
							{
								hasExplosionFinished = false;
								break;
							}
						}

						if (hasExplosionFinished)
						{
							explosionFinishTime = appTime;
						}
					}
					#endregion
				}
				else
				{
					if (particleGroups.Count == noOfGroups)
					{
						// Dropping the oldest group leaves the count one below noOfGroups. The
						// next call therefore takes the emission branch and adds a fresh group,
						// and the explosion keeps cycling.
						particleGroups.RemoveAt(0);
					}

					for (int j = 0; j < particleGroups.Count; j++)
					{
						ParticleGroup group = (ParticleGroup)particleGroups[j];
						float deltaTime = appTime - group.creationTime;
						group.sphereSize = this.startSphereSize * (1 + 12 * deltaTime);
						group.particleSize = minParticaleSize * group.sphereSize / startSphereSize;

						for (int i = 0; i < group.arParticlesList.Count; i++)
						{
							Particle p = (Particle)group.arParticlesList[i];
							p.positionToGroupCenter = group.sphereSize * p.initialPosition;
							p.positionVector = p.positionToGroupCenter + vPosition;
							group.arParticlesList[i] = p;
						}
					}
				}
			}
			else
			{
				foreach (ParticleGroup group in particleGroups)
				{
					float deltaTime = appTime - group.creationTime;
					// Growth is linear. With startSphereSize 200, a group that is 0.25 s old has
					// size 200 × 4 = 800, and its particles are drawn four times the minimum size.
					group.sphereSize = this.startSphereSize * (1 + 12 * deltaTime);
					group.particleSize = minParticaleSize * group.sphereSize / startSphereSize;

					for (int i = 0; i < group.arParticlesList.Count; i++)
					{
						Particle p = (Particle)group.arParticlesList[i];
						p.positionToGroupCenter = group.sphereSize * p.initialPosition;
						p.positionVector = p.positionToGroupCenter + vPosition;
						group.arParticlesList[i] = p;
					}
				}

				// Existing groups are resized before the new group is appended, so the new group
				// starts at startSphereSize.
				EmitNewGroup(appTime, vPosition);
			}

			return this.hasGotSmoke;
		}

		private void EmitNewGroup(float appTime, Vector3 vPosition)
		{
			// No new groups are added once the smoke phase has begun.
			if (hasGotSmoke)
			{
				return;
			}

			// Example: with a limit of 100 and 30 particles per group, groups are added while 3 or
			// fewer exist (90 < 100). The loop below cuts the fourth group to 10 particles, and
			// after that 4 × 30 = 120 blocks any further groups.
			if (particleGroups.Count * noInAGroup < arParticlesLimit && appTime - lastGroupCreationTime > explosionInterval)
			{
				lastGroupCreationTime = appTime;
				ParticleGroup newParticleGroup = new ParticleGroup();
				newParticleGroup.creationTime = appTime;
				newParticleGroup.particleSize = this.minParticaleSize;
				newParticleGroup.initialCenter = vPosition;

				newParticleGroup.sphereSize = startSphereSize;

				while (particleGroups.Count * noInAGroup + newParticleGroup.arParticlesList.Count < arParticlesLimit &&
							newParticleGroup.arParticlesList.Count < noInAGroup)
				{
					Particle newParticle = new Particle();
					// Two random angles in [0, 2π). gama acts as the angle from the Z axis, and
					// alpha as the angle around it in the XY plane.
					float alpha = ((float)rand.Next(Int32.MaxValue) / ((float)Int32.MaxValue)) * (float)Math.PI * 2;
					float gama = ((float)rand.Next(Int32.MaxValue) / ((float)Int32.MaxValue)) * (float)Math.PI * 2;

					// Radius factor in (0.75, 1], so the particles fill a shell rather than a thin
					// surface.
					float rModifier = 1 - ((float)rand.NextDouble() / 4);

					Vector3 positionToGroupCenter;
					positionToGroupCenter.X = rModifier * (float)Math.Cos(alpha) * (float)Math.Sin(gama) * shapeModifier.X;
					positionToGroupCenter.Z = rModifier * (float)Math.Cos(gama) * shapeModifier.Z;
					positionToGroupCenter.Y = rModifier * (float)Math.Sin(alpha) * (float)Math.Sin(gama) * shapeModifier.Y;

					newParticle.initialPosition = positionToGroupCenter;
					// initialPosition keeps the unit offset; every later resize multiplies it by
					// the current sphere size.
					newParticle.positionToGroupCenter = newParticleGroup.sphereSize * positionToGroupCenter;
					// Per-particle size factor in [0.5, 1.5).
					newParticle.sizeModifier = (float)rand.NextDouble() + 0.5f;

					newParticle.positionVector = vPosition + newParticle.positionToGroupCenter;
					newParticleGroup.arParticlesList.Add(newParticle);
				}

				this.particleGroups.Add(newParticleGroup);
			}
		}

		/// <summary>
		/// Builds a four-vertex quad for each particle in every non-empty group, records where each
		/// quad starts, and uploads all quads to the vertex buffer. When isWithSort is true it also
		/// rebuilds arParticles for far-to-near drawing.
		/// </summary>
		private void FillVertexBuffer(float appTime, Vector3 vEyePt, bool isWithSort)
		{
			Color initialColor;

			int offSet = 0;
			for (int j = 0; j < particleGroups.Count; j++)
			{
				ParticleGroup group = (ParticleGroup)particleGroups[j];
				if (group.sphereSize != 0)
				{
					if (!group.hasTurnedToSmoke)
					{
						// Flame groups fade from near white to orange red over their first 0.2 s
						// (dT = age × 5, capped at 1).
						float dT = (appTime - group.creationTime) * 5;
						if (dT > 1)
						{
							dT = 1;
						}
						initialColor = ColorOperator.Lerp(Color.GhostWhite, Color.OrangeRed, dT);
					}
					else
					{
						// The smoke color moves from a dark tone toward a lighter blue grey over
						// about 3.3 s after the smoke began; dT is not capped here.
						float dT = (appTime - group.expandingFinishTime) * 0.3f;
						initialColor = ColorOperator.Lerp(Color.FromArgb(255, 6, 25, 25), Color.FromArgb(255, 60, 150, 200), dT);
					}

					for (int i = 0; i < group.arParticlesList.Count; i++)
					{
						Particle p = (Particle)group.arParticlesList[i];
						// Half the side length: the quad spans ±particleSize around the particle's
						// local origin in its own XY plane.
						float particleSize = p.sizeModifier * group.particleSize / 2;

						// The vertex order bottom-left, top-left, bottom-right, top-right forms
						// two triangles as a strip. Texture v runs from 1 at the bottom to 0 at
						// the top.
						p.v0.Color = initialColor.ToArgb();
						p.v0.Tu = 0;
						p.v0.Tv = 1;
						p.v0.SetPosition(new Vector3(-particleSize, -particleSize, 0f));

						p.v1.Color = initialColor.ToArgb();
						p.v1.Tu = 0;
						p.v1.Tv = 0;
						p.v1.SetPosition(new Vector3(-particleSize, particleSize, 0f));

						p.v2.Color = initialColor.ToArgb();
						p.v2.Tu = 1;
						p.v2.Tv = 1;
						p.v2.SetPosition(new Vector3(particleSize, -particleSize, 0f));

						p.v3.Color = initialColor.ToArgb();
						p.v3.Tu = 1;
						p.v3.Tv = 0;
						p.v3.SetPosition(new Vector3(particleSize, particleSize, 0f));

						// Start vertex of this quad. Only non-empty groups advance the offset, so
						// the offsets match the packing loop below.
						p.offSet = offSet;
						group.arParticlesList[i] = p;
						offSet += 4;
					}
				}
			}

			CustomVertex.PositionColoredTextured[] verts = particles.verts;

			int k = 0;
			// Uses the same group and particle order and the same skip rule as the loop above, so
			// each quad lands at the offSet recorded for it.
			for (int j = 0; j < particleGroups.Count; j++)
			{
				ParticleGroup group = (ParticleGroup)particleGroups[j];
				if (group.sphereSize == 0)
				{
					continue;
				}
				for (int i = 0; i < group.arParticlesList.Count; i++)
				{
					Particle p = (Particle)group.arParticlesList[i];
					verts[k] = p.v0;
					verts[k + 1] = p.v1;
					verts[k + 2] = p.v2;
					verts[k + 3] = p.v3;
					k += 4;
				}
			}

			particles.particleVertexBuffer.SetData(verts, 0, LockFlags.None);

			if (isWithSort)
			{
				arParticles.Clear();

				for (int count = 0; count < particleGroups.Count; count++)
				{
					ParticleGroup group = (ParticleGroup)(particleGroups[count]);

					if (group.sphereSize != 0)
					{
						foreach (Particle p in group.arParticlesList)
						{
							// Records the group so that the sorted draw can still choose smoke or
							// flame state for each particle.
							p.groupIndex = count;
							arParticles.Add(p);
						}
					}

				}

				Vector3 globalEyeToDirection = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
				globalEyeToDirection.Normalize();

				// Sorts far to near along the view direction, so that alpha blending layers the
				// quads correctly.
				arParticles.Sort(new ParticleSortClass(vEyePt, globalEyeToDirection));
			}
		}

		/// <summary>
		/// Sets blending and depth state for the transparent particles, draws them, then restores
		/// fog and lighting. Returns true on the one frame, more than 3 s after all flame groups
		/// collapsed, on which the explosion is reset.
		/// </summary>
		public bool Render(Device dev, float appTime, Vector3 vEyePt, Vector3 vLookAtPt)
		{
			bool oldFog = dev.RenderState.FogEnable;
			bool oldLighting = dev.RenderState.Lighting;

			dev.RenderState.Lighting = false;

			// Depth writes are off so that overlapping transparent quads do not hide each other
			// through the depth buffer; depth testing is left as it was set.
			dev.RenderState.ZBufferWriteEnable = false;

			dev.RenderState.AlphaBlendEnable = true;

			dev.SetStreamSource(0, particles.particleVertexBuffer, 0);

			dev.VertexFormat = CustomVertex.PositionColoredTextured.Format;

			// Identity to start with; each drawn particle replaces it with its own billboard
			// matrix.
			dev.Transform.World = Matrix.Identity;

			RenderWithoutSort(dev, vEyePt, oldFog, appTime);

			dev.RenderState.AlphaBlendEnable = false;
			dev.RenderState.ZBufferWriteEnable = true;

			dev.RenderState.FogEnable = oldFog;
			dev.RenderState.Lighting = oldLighting;


			// hasExplosionFinished is only set in short mode, so in the rolling mode Render always
			// returns false.
			if (hasExplosionFinished && appTime - explosionFinishTime > 3)
			{
				Reset();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Draws the groups in list order, choosing blend state for each group. Each particle is
		/// culled against the view before its quad is drawn with a billboard transform.
		/// </summary>
		private void RenderWithoutSort(Device dev, Vector3 vEyePt, bool fogState, float appTime)
		{
			FillVertexBuffer(appTime, vEyePt, false);

			Vector3 xAxis, zAxis, globalEyeToDirection;
			Matrix matParticleTransform = Matrix.Identity;
			for (int count = 0; count < this.particleGroups.Count; count++)
			{
				// Once the flame has gone, only the smoke group is drawn, and the loop ends when
				// it reaches group 1.
				if (this.hasFlameDisapeared && count > 0)
				{
					return;
				}

				ParticleGroup group = (ParticleGroup)(particleGroups[count]);
				// A group of size 0 got no vertices in FillVertexBuffer, so its offsets are stale.
				if (group.sphereSize == 0)
				{
					continue;
				}

				// Group 0 in the smoke phase is alpha blended with fog. Every other group, and
				// group 0 before the smoke starts, is drawn additively with fog off and the flame
				// texture.
				if (this.hasGotSmoke && count == 0)
				{
					dev.RenderState.FogEnable = fogState;
					dev.RenderState.SourceBlend = Blend.SourceAlpha;
					dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;

					int textureIndex = 19;

					// During the 3 s before Render resets, the texture index counts down from the
					// last texture to 0. Example: with 11 textures, 1.5 s after finishing gives 10
					// − (int)(1.5 × 10 / 3) = 5.
					if (this.explosionFinishTime != 0)
					{
						textureIndex = (particles.particleTextures.Length - 1) -
															(int)((appTime - this.explosionFinishTime) * (particles.particleTextures.Length - 1) / 3);
					}

					// Past the end of the countdown the index goes negative and falls back to the
					// default.
					if (textureIndex < 0)
					{
						textureIndex = 19;
					}

					dev.SetTexture(0, particles.particleTextures[textureIndex]);
				}
				else
				{
					dev.RenderState.FogEnable = false;
					dev.RenderState.SourceBlend = Blend.One;
					dev.RenderState.DestinationBlend = Blend.One;
					dev.SetTexture(0, particles.flameTexture);
				}

				foreach (Particle currentParticle in group.arParticlesList)
				{
					Vector3 v = (currentParticle.positionVector - vEyePt);
	
					globalEyeToDirection = this.graphicWindow.vEyeLookAtPt - this.graphicWindow.vEyePt;
					globalEyeToDirection.Normalize();

					float eyeAngle = My3DUtil.GetAngleBetweenTwoVectors(v, globalEyeToDirection,
							My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(v, globalEyeToDirection));

					float projVal = Vector3.Dot(v, globalEyeToDirection);

					// A particle is drawn only if it lies within the eye view angle of the look
					// direction, more than one unit beyond the near plane along it, and closer
					// than visibleRange.
					if (eyeAngle < (graphicWindow).eyeViewAngle && projVal > (graphicWindow).nearViewPlanePos + 1 && v.Length() < this.visibleRange)
					{

						#region Another method to get the angle

						v.Normalize();

						// Builds a frame that faces the eye: xAxis comes from world up and the
						// normalized ray, and zAxis from the ray and xAxis.
						xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1.0f, 0), v);
						// If the first helper call yields an empty vector, world Z is used in
						// place of world up.
						if (xAxis == Vector3.Empty)
						{
							xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 0.0f, 1), v);
						}

						zAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(v, xAxis);


						// Rows one and two become the quad's local X and Y, and row three becomes
						// the ray, so the quad's plane faces the eye. Row four moves the quad to
						// the particle.
						matParticleTransform.M11 = xAxis.X;
						matParticleTransform.M12 = xAxis.Y;
						matParticleTransform.M13 = xAxis.Z;

						matParticleTransform.M21 = zAxis.X;
						matParticleTransform.M22 = zAxis.Y;
						matParticleTransform.M23 = zAxis.Z;

						matParticleTransform.M31 = v.X;
						matParticleTransform.M32 = v.Y;
						matParticleTransform.M33 = v.Z;

						matParticleTransform.M41 = currentParticle.positionVector.X;
						matParticleTransform.M42 = currentParticle.positionVector.Y;
						matParticleTransform.M43 = currentParticle.positionVector.Z;

						dev.Transform.World = matParticleTransform;

						// Draws two triangles starting at the quad's recorded vertex offset.
						dev.DrawPrimitives(PrimitiveType.TriangleStrip, currentParticle.offSet, 2);

						#endregion
					}
				}
			}
		}

		/// <summary>
		/// Draws arParticles in sorted far-to-near order, setting smoke or flame state for each
		/// particle from its groupIndex. Culling and the billboard matrix work as in
		/// RenderWithoutSort, but without the fallback axis.
		/// </summary>
		private void RenderWithSort(Device dev, Vector3 vEyePt, bool fogState, float appTime)
		{
			FillVertexBuffer(appTime, vEyePt, true);

			Vector3 xAxis, zAxis, globalEyeToDirection;
			Matrix matParticleTransform = Matrix.Identity;

			foreach (Particle currentParticle in arParticles)
			{
				if (this.hasGotSmoke && currentParticle.groupIndex == 0)
				{
					dev.RenderState.FogEnable = fogState;
					dev.RenderState.SourceBlend = Blend.SourceAlpha;
					dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;

					int textureIndex = 19;

					if (this.explosionFinishTime != 0)
					{
						textureIndex = (particles.particleTextures.Length - 1) -
															(int)((appTime - this.explosionFinishTime) * (particles.particleTextures.Length - 1) / 3);
					}

					if (textureIndex < 0)
					{
						textureIndex = 19;
					}

					dev.SetTexture(0, particles.particleTextures[textureIndex]);
				}
				else
				{
					dev.RenderState.FogEnable = false;
					dev.RenderState.SourceBlend = Blend.One;
					dev.RenderState.DestinationBlend = Blend.One;
					dev.SetTexture(0, particles.flameTexture);
				}

				globalEyeToDirection = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
				globalEyeToDirection.Normalize();

				Vector3 v = (currentParticle.positionVector - vEyePt);

				float eyeAngle = My3DUtil.GetAngleBetweenTwoVectors(v, globalEyeToDirection,
						My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(v, globalEyeToDirection));

				float projVal = Vector3.Dot(v, globalEyeToDirection);

				if (eyeAngle < graphicWindow.eyeViewAngle && projVal > graphicWindow.nearViewPlanePos + 1 && v.Length() < this.visibleRange)
				{

					#region Another method to get the angle

					v.Normalize();

					xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1.0f, 0), v);
					zAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(v, xAxis);


					matParticleTransform.M11 = xAxis.X;
					matParticleTransform.M12 = xAxis.Y;
					matParticleTransform.M13 = xAxis.Z;

					matParticleTransform.M21 = zAxis.X;
					matParticleTransform.M22 = zAxis.Y;
					matParticleTransform.M23 = zAxis.Z;

					matParticleTransform.M31 = v.X;
					matParticleTransform.M32 = v.Y;
					matParticleTransform.M33 = v.Z;

					matParticleTransform.M41 = currentParticle.positionVector.X;
					matParticleTransform.M42 = currentParticle.positionVector.Y;
					matParticleTransform.M43 = currentParticle.positionVector.Z;

					dev.Transform.World = matParticleTransform;

					dev.DrawPrimitives(PrimitiveType.TriangleStrip, currentParticle.offSet, 2);

					#endregion
				}
			}
		}

		public void DeleteDeviceObjects()
		{
		}

		public void Dispose()
		{
			this.DeleteDeviceObjects();
		}

		/// <summary>
		/// Orders particles by their distance from the eye along the view direction, largest
		/// distance first.
		/// </summary>
		public class ParticleSortClass : IComparer
		{
			private Vector3 vEye;
			private Vector3 globalDirection;

			public ParticleSortClass(Vector3 vEye, Vector3 globalDirection)
			{
				this.vEye = vEye;
				this.globalDirection = globalDirection;
			}

			public int Compare(object left, object right)
			{
				Explosion.Particle prtLeft = (Explosion.Particle)left;
				Explosion.Particle prtRight = (Explosion.Particle)right;

				Vector3 tmpLeft = (prtLeft.positionVector - vEye);
				Vector3 tmpRight = (prtRight.positionVector - vEye);

				float lengthLeft = Vector3.Dot(tmpLeft, globalDirection);
				float lengthRight = Vector3.Dot(tmpRight, globalDirection);

				if (lengthLeft == lengthRight)
				{
					return 0;
				}

				// The nearer particle compares greater, so it sorts later and is drawn over
				// farther ones.
				if (lengthLeft < lengthRight)
				{
					return 1;
				}
				else
				{
					return -1;
				}
			}
		}

		private class ParticleGroup
		{

			public float creationTime;
			public float particleSize;

			public Vector3 initialCenter;
			/// <summary>
			/// Current center; only the smoke group moves away from its emit position.
			/// </summary>
			public Vector3 center;
			/// <summary>
			/// Scale applied to each particle's initialPosition; a value of 0 means the group gets
			/// no vertices and is not drawn.
			/// </summary>
			public float sphereSize;

			public bool hasTurnedToSmoke;
			public bool hasExpandingFinished;
			/// <summary>
			/// For group 0, the time it turned to smoke; for the other groups, the time their
			/// growth was clamped.
			/// </summary>
			public float expandingFinishTime;

			public ArrayList arParticlesList = new ArrayList();
		}

		private class Particle
		{
			/// <summary>
			/// Index of the particle's group in particleGroups; it is set only when sorting.
			/// </summary>
			public int groupIndex;

			public CustomVertex.PositionColoredTextured v0;
			public CustomVertex.PositionColoredTextured v1;
			public CustomVertex.PositionColoredTextured v2;
			public CustomVertex.PositionColoredTextured v3;

			public Vector3 positionToGroupCenter;
			/// <summary>
			/// World position, recomputed by Update on each frame.
			/// </summary>
			public Vector3 positionVector;

			public Vector3 initialPosition;

			public float sizeModifier;

			/// <summary>
			/// First vertex of this particle's quad in the shared vertex buffer, set by
			/// FillVertexBuffer.
			/// </summary>
			public int offSet;
		}
	}
}
