/*
 * Simulates and draws an aircraft's smoke trail as groups of textured quads that are turned to
 * face the eye. Update takes the current smoke strength and the aircraft's motion. It raises and
 * widens the existing groups and drops the oldest one. At most once per explosionInterval it
 * spawns a new group of randomly placed particles around the aircraft, then trims five particles
 * from each older group. Render writes one four-vertex quad per particle into a vertex buffer
 * owned by the aircraft's container, sets blend states and draws each visible quad. After
 * SetFinishingStatus, strength and rise decay until the smoke is cleared, and both Update and
 * Render then return at once.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Collections;

namespace LanlaNor
{
	public class AircraftSmoke
	{
		/// <summary>
		/// FillVertexBuffer blends from this colour toward endColor by 1 - smokeStrength, so weaker
		/// smoke starts closer to endColor.
		/// </summary>
		private Color startColor = Color.FromArgb(6, 25, 25);
        private Color endColor = Color.FromArgb(60, 150, 200);

        /// <summary>
        /// Recomputed from the strength on every Update. New groups copy it as their starting
        /// radius.
        /// </summary>
        private float startSphereSize = 200;
        private float minParticaleSize = 350;

        /// <summary>
        /// Growth of a group's sphere size per second of app time. Each new group copies it, and
        /// finishing mode lowers it by 0.03 per step.
        /// </summary>
        private float groupSizeIncreaseRate = 1400;

        /// <summary>
        /// Together these cap the particle count: 20 groups of 50 gives 1000 quads, or 4000
        /// vertices.
        /// </summary>
        private int noOfGroupsMax = 20;
        private int noInAGroupMax = 50;
        private int noInAGroup = 50;

        /// <summary>
        /// Ordered oldest first, so RemoveAt(0) always discards the oldest group.
        /// </summary>
        private ArrayList particleGroups = new ArrayList();
        /// <summary>
        /// Flat copy of every particle, rebuilt and sorted by depth in FillVertexBuffer when
        /// sorting is requested. RenderWithSort draws from it.
        /// </summary>
        private ArrayList particles = new ArrayList();

        /// <summary>
        /// Minimum app time in seconds between two new groups. It becomes 0.1 in finishing mode.
        /// </summary>
        private float explosionInterval = 0.05f;

        /// <summary>
        /// Multiplier on the upward drift in GetSmokeRaiseSpeed. Finishing mode decays it to zero.
        /// </summary>
        private float smokeRaiseRate = 1.0f;

        float visibleRange = 1000000f;

        float lastGroupCreationTime;

        private bool isFinished;

        private Aircraft aircraft;

        int particlesLimit;

        int noOfGroups;

        System.Random rand;

        /// <summary>
        /// Below 0.1 no group is updated or spawned.
        /// </summary>
        public float smokeStrength;

        /// <summary>
        /// Zero means normal mode. Otherwise it holds the app time of the last decay step and moves
        /// forward by about one second each step.
        /// </summary>
        float finishingStartTime = 0;

        public AircraftSmoke(Aircraft aircraft)
		{
			this.aircraft = aircraft;

            // 20 * 50 = 1000.
            this.particlesLimit = noOfGroupsMax * noInAGroupMax;
        }

        /// <summary>
        /// Only the first call has an effect, because later calls find finishingStartTime already
        /// set.
        /// </summary>
        public void SetFinishingStatus(float appTime)
        {
            if (finishingStartTime == 0)
            {
                this.explosionInterval = 0.1f;
                finishingStartTime = appTime;
            }
        }

        public void Update(float smokeStrength, Vector3 vPosition, Vector3 vSpeed, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis, float inDirectionSpeed, float appTime)
        {
            if (isFinished)
                return;

            // Finishing mode: roughly once per second, the rise rate and strength each drop by
            // 0.01. From strength 1.0 it takes about 90 steps to fall under 0.1.
            if (finishingStartTime != 0)
            {
                if ((appTime - finishingStartTime) > 1.0f)
                {
                    finishingStartTime = appTime;
                    smokeRaiseRate -= 0.01f;
                    this.smokeStrength -= 0.01f;
                    if (smokeRaiseRate < 0)
                        smokeRaiseRate = 0;
                    this.groupSizeIncreaseRate -= 0.03f;
                    if (groupSizeIncreaseRate < 0)
                        groupSizeIncreaseRate = 0;
                }

                // Clearing both lists and setting isFinished makes every later Update and Render
                // return at once.
                if (this.smokeStrength < 0.1f)
                {
                    this.isFinished = true;
                    particleGroups.Clear();
                    particles.Clear();
                    return;
                }
            }
            else
                this.smokeStrength = smokeStrength;

            if (this.smokeStrength < 0.1f)
                return;

            // Target group count is the strength times 20, rounded. Strength 0.47 gives 9.4 + 0.5
            // = 9.9, which truncates to 9 groups.
            this.noOfGroups = (int)(this.smokeStrength * noOfGroupsMax + 0.5f);
            if (noOfGroups > noOfGroupsMax)
                noOfGroups = noOfGroupsMax;
            if (noOfGroups < 1)
                return;

            float minStartSphereSize = 35;
            float maxStartSphereSize = 200;
            if (finishingStartTime != 0)
                minStartSphereSize = maxStartSphereSize;
            // Maps strength 0.1..1.0 linearly onto sizes 35..200. Strength 0.55 gives 0.45 * 165 /
            // 0.9 + 35 = 117.5, and 141 for minParticaleSize. In finishing mode both ends are 200,
            // so the size stays 200.
            this.startSphereSize = (this.smokeStrength - 0.1f) * (maxStartSphereSize - minStartSphereSize) / 0.9f + minStartSphereSize;
            this.minParticaleSize = startSphereSize * 1.2f;

            for (int i = 0; i < particleGroups.Count; i++)
            {
                ParticleGroup group = (ParticleGroup)particleGroups[i];
                for (int j = 0; j < (group.particlesList.Count - noInAGroup); j++)
                {
                    group.particlesList.RemoveAt(j);
                }
                // The center is recomputed from initialCenter and the group's age. It is not
                // stepped from the previous frame, and the rise speed is taken at the current
                // height.
                Vector3 groupCenterRaiseSpeedCorrected = GetSmokeRaiseSpeed(group.center);
                group.center = group.initialCenter + ((appTime - group.creationTime) * groupCenterRaiseSpeedCorrected);
                // The sphere grows linearly with age. The particle size grows by the same ratio,
                // up to ten times the group's minimum.
                group.sphereSize = group.startSphereSize + group.sizeIncreaseRate * (appTime - group.creationTime);
                float particleSize = group.minParticleSize * group.sphereSize / group.startSphereSize;
                if (particleSize > 10 * group.minParticleSize)
                    particleSize = 10 * group.minParticleSize;
                group.particleSize = particleSize;

                for (int j = 0; j < group.particlesList.Count; j++)
                {
                    Particle particle = (Particle)group.particlesList[j];
                    // X and Y offsets scale with the group's current sphere, but Z scales with the
                    // controller's current startSphereSize. As a group ages it therefore spreads
                    // across the trail axis, not along it.
                    particle.positionToGroupCenter = group.sphereSize * particle.vXAbs
                                                 + group.sphereSize * particle.vYAbs
                                                 + this.startSphereSize * particle.vZAbs;
                    particle.positionVector = particle.positionToGroupCenter + group.center;
                    group.particlesList[j] = particle;
                }
            }

            // With the group count at or above the target, the oldest group is dropped. This
            // leaves room for a new one on this same frame.
            if ((particleGroups.Count >= noOfGroups) && (particleGroups.Count > 0))
            {
                particleGroups.RemoveAt(0);
            }

            rand = new System.Random(System.DateTime.Now.Millisecond);
            // A new group needs both room under the target count and enough time since the last
            // spawn.
            if ((particleGroups.Count < noOfGroups) && ((appTime - lastGroupCreationTime) > explosionInterval))
            {
                lastGroupCreationTime = appTime;

                ParticleGroup particleGroup = new ParticleGroup();
                particleGroup.creationTime = appTime;
                particleGroup.particleSize = minParticaleSize;

                float height = 0;

                if (height < 0)
                {
                    height = 0;
                }
                Vector3 groupCenterRaiseSpeedCorrected = GetSmokeRaiseSpeed(vPosition);
                // Velocity of the air relative to the aircraft plus the upward drift. Its
                // direction becomes the trail axis zAxis, overriding the caller's.
                Vector3 smokeRaiseSpeed = -1 * vSpeed + groupCenterRaiseSpeedCorrected;
                float adding = 1f;
                // If the relative speed is 0.1 or less, zAxis stays empty. The group then sits at
                // vPosition with no Z spread, and the caller's xAxis and yAxis are kept.
                zAxis = Vector3.Empty;
                if (smokeRaiseSpeed.Length() > 0.1f)
                {
                    zAxis = smokeRaiseSpeed;

                    zAxis *= (1 / zAxis.Length());
                    // Builds a frame around zAxis. If the result for the vertical reference comes
                    // back empty, the world Z reference is used instead.
                    xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), zAxis);
                    if (xAxis == Vector3.Empty)
                        xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 0, 1), zAxis);
                    yAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(zAxis, xAxis);

                    // dist is how far the air moves between spawns, and adding works out to 2 *
                    // dist / startSphereSize. At interval 0.05, speed 4000 and size 200: dist 200,
                    // h 400, adding 2, so the center is placed 400 back and the Z spread doubles
                    // to close the gap.
                    float dist = explosionInterval * smokeRaiseSpeed.Length();

                    float h = 2 * dist;
                    float lengthToPlaneCenter = h - startSphereSize;
                    adding = 1 + (float)1.0 * lengthToPlaneCenter / startSphereSize;
                }

                particleGroup.initialCenter = vPosition + (startSphereSize * adding) * zAxis;
                particleGroup.startSphereSize = this.startSphereSize;
                particleGroup.sizeIncreaseRate = this.groupSizeIncreaseRate;
                particleGroup.sphereSize = this.startSphereSize;
                particleGroup.center = particleGroup.initialCenter;
                particleGroup.minParticleSize = this.minParticaleSize;
                particleGroup.particleSize = this.minParticaleSize;

                // Each new group is filled to noInAGroupMax particles.
                while (particleGroup.particlesList.Count < noInAGroupMax)
                {
                    Particle particle = new Particle();
                    // Both angles are uniform in [0, 2π), and radius lies in (0.5, 1]. The
                    // resulting ellipsoid is widened 1.5 times on X, narrowed 1.5 times on Y and
                    // stretched by adding on Z.
                    float thetaRadian = rand.Next(int.MaxValue) / (float)int.MaxValue * (float)Math.PI * 2.0f;
                    float phiRadian = rand.Next(int.MaxValue) / (float)int.MaxValue * (float)Math.PI * 2.0f;
                    float radius = 1 - ((float)rand.NextDouble() / 2);
                    Vector3 vAbs = new Vector3();
                    vAbs.X = radius * (float)Math.Cos(thetaRadian) * (float)Math.Sin(phiRadian) * 1.5f;
                    vAbs.Z = radius * (float)Math.Cos(phiRadian) * adding;
                    vAbs.Y = radius * (float)Math.Sin(thetaRadian) * (float)Math.Sin(phiRadian) / 1.5f;
                    particle.vXAbs = xAxis * vAbs.X;
                    particle.vYAbs = yAxis * vAbs.Y;
                    particle.vZAbs = zAxis * vAbs.Z;
                    particle.positionToGroupCenter = particleGroup.sphereSize * (particle.vXAbs
                                                    + particle.vYAbs
                                                    + particle.vZAbs);
                    particle.positionVector = particleGroup.center + particle.positionToGroupCenter;
                    // Each quad's size is scaled by a random factor in [0.5, 1.5).
                    particle.sizeModifier = (float)rand.NextDouble()+0.5f;
                    particle.groupIndex = 0;
                    particleGroup.particlesList.Add(particle);
                }

                particleGroups.Add(particleGroup);

                // Each new group thins every older group by up to five particles taken from the
                // front. A group with five or fewer is left as it is, so a 50-particle group stops
                // shrinking at 5 after nine later spawns.
                int indexNew = particleGroups.Count - 1;
                //decrease previous group particles
                if (particleGroups.Count > 1)
                {
                    for (int i = 0; i < particleGroups.Count; i++)
                    {
                        if (i != indexNew)
                        {
                            ParticleGroup group = (ParticleGroup)particleGroups[i];
                            if (group.particlesList.Count > 5)
                                for (int j = 0; j < 5; j++)
                                {
                                    if (j > group.particlesList.Count - 1)
                                        break;
                                    group.particlesList.RemoveAt(0);
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Vertical speed is 7000 * (1 - y / 100000) * smokeRaiseRate, clamped at zero, so drift
        /// stops at height 100000. At y = 50000 and rate 1 it is 3500.
        /// </summary>
        private Vector3 GetSmokeRaiseSpeed(Vector3 groupCenterPosition)
        {
            float speed = (1 - (groupCenterPosition.Y / 100000)) * 7000 * smokeRaiseRate;
            if (speed < 0)
                speed = 0;
            Vector3 result = new Vector3(0, speed, 0);
            return result;
        }

        /// <summary>
        /// Builds each particle's quad around the origin, with the world placement left to the draw
        /// call. It copies all quads in group order into the container's vertex array, uploads it,
        /// and optionally builds the depth-sorted list.
        /// </summary>
        private void FillVertexBuffer(float appTime, Vector3 vEyePt, bool isWithSort)
        {
            // In finishing mode the base colour stays fixed at the start colour. Otherwise it
            // depends on strength.
            Color currentColor = Color.FromArgb(6, 25, 25);
            if (finishingStartTime == 0)
                currentColor = ColorOperator.Lerp(startColor, endColor, 1 - smokeStrength);

            Color colorNext;

            int k = 0;
            for (int i = 0; i < particleGroups.Count; i++)
            {
                float speed = 1f;
                // A group's colour moves from the base colour to endColor over its first two
                // seconds of age, since age * 0.5 is capped at 1.
                float timePassed = (appTime - ((ParticleGroup)particleGroups[i]).creationTime) * 0.5f * speed;
                if (timePassed > 1)
                    timePassed = 1;
                colorNext = ColorOperator.Lerp(currentColor, endColor, timePassed);
                ParticleGroup group = (ParticleGroup)particleGroups[i];
                for (int j = 0; j < group.particlesList.Count; j++)
                {
                    Particle particle = (Particle)group.particlesList[j];
                    // Half the edge length, so a quad is sizeModifier * particleSize wide.
                    float sizeCofficient = particle.sizeModifier * group.particleSize / 2f;
                    // The corner order (-,-), (-,+), (+,-), (+,+) forms the two triangles of a
                    // triangle strip. V runs from 1 at the bottom to 0 at the top.
                    particle.v0.Color = colorNext.ToArgb();
                    particle.v0.Tu = 0.0f;
                    particle.v0.Tv = 1.0f;
                    particle.v0.SetPosition(new Vector3(-sizeCofficient, -sizeCofficient, 0.0f));

                    particle.v1.Color = colorNext.ToArgb();
                    particle.v1.Tu = 0.0f;
                    particle.v1.Tv = 0.0f;
                    particle.v1.SetPosition(new Vector3(-sizeCofficient, sizeCofficient , 0.0f));

                    particle.v2.Color = colorNext.ToArgb();
                    particle.v2.Tu = 1.0f;
                    particle.v2.Tv = 1.0f;
                    particle.v2.SetPosition(new Vector3(sizeCofficient, -sizeCofficient, 0.0f));

                    particle.v3.Color = colorNext.ToArgb();
                    particle.v3.Tu = 1.0f;
                    particle.v3.Tv = 0.0f;
                    particle.v3.SetPosition(new Vector3(sizeCofficient, sizeCofficient, 0.0f));
                    // Index of this quad's first vertex in the buffer, which DrawPrimitives uses.
                    // It matches m in the copy loop below because both walk the groups in the same
                    // order.
                    particle.offSet = k;
                    group.particlesList[j] = particle;
                    k += 4;
                }
            }

            // The array must hold four vertices for each current particle.
            CustomVertex.PositionColoredTextured[] verts = aircraft.aircraftsContainer.particles.verts;

            int m = 0;
            for (int i = 0; i < particleGroups.Count; i++)
            {
                ParticleGroup group = (ParticleGroup)particleGroups[i];
                for (int j = 0; j < group.particlesList.Count; j++)
                {
                    Particle particle = (Particle)group.particlesList[j];
                    verts[m] = particle.v0;
                    verts[m + 1] = particle.v1;
                    verts[m + 2] = particle.v2;
                    verts[m + 3] = particle.v3;
                    m += 4;
                }
            }
            // Uploads the whole array from offset 0.
            aircraft.aircraftsContainer.particles.particleVertexBuffer.SetData(verts, 0, 0);

            if (isWithSort)
            {
                // groupIndex is recorded here so RenderWithSort can pick each particle's texture
                // once the order is mixed.
                this.particles.Clear();
                for (int i = 0; i < particleGroups.Count; i++)
                {
                    ParticleGroup group = (ParticleGroup)particleGroups[i];
                    for (int j = 0; j < group.particlesList.Count; j++)
                    {
                        Particle particle = (Particle)group.particlesList[j];
                        particle.groupIndex = i;
                        this.particles.Add(particle);
                    }
                }

                Vector3 globalDirection = aircraft.graphicWindow.vEyeLookAtPt - aircraft.graphicWindow.vEyePt;
                globalDirection.Normalize();

                // Sorted farthest first along the view direction, so nearer quads blend over
                // farther ones.
                this.particles.Sort(new ParticleSortClass(vEyePt, globalDirection));
            }
        }

        public void Render(Device dev, float appTime, Vector3 vEyePt, Vector3 vLookAtPt)
        {
            if (isFinished)
                return;
            
			if ((this.aircraft.position - vEyePt).Length() < 20f)
                this.noInAGroupMax = 50;
            else
            	this.noInAGroupMax = 50;

            FillVertexBuffer(appTime, vEyePt, true);

            // Only lighting is restored to its earlier value. The other states are reset to fixed
            // values after drawing.
            bool oldIsLighting = dev.RenderState.Lighting;
            
            dev.RenderState.Lighting = false;
            // With depth writes off, overlapping translucent quads do not hide one another. Where
            // supported, the alpha test drops pixels whose alpha is zero.
            dev.RenderState.ZBufferWriteEnable = false;
            
            dev.RenderState.AlphaBlendEnable = true;
			dev.RenderState.SourceBlend = Blend.SourceAlpha;
            dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;

            if (dev.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
            {
                dev.RenderState.AlphaTestEnable = true;
                dev.RenderState.ReferenceAlpha = 1;
                dev.RenderState.AlphaFunction = Compare.GreaterEqual;
            }

            // The stream is bound once, and each particle is then drawn by its own vertex offset.
            dev.SetStreamSource(0, aircraft.aircraftsContainer.particles.particleVertexBuffer, 0);
            dev.VertexFormat = CustomVertex.PositionColoredTextured.Format;
            this.RenderWithoutSort(dev, vEyePt, appTime);

            dev.RenderState.ZBufferWriteEnable = true;
            dev.RenderState.AlphaBlendEnable = false;
            dev.RenderState.AlphaTestEnable = false;
            dev.RenderState.Lighting = oldIsLighting;
        }

        /// <summary>
        /// Draws group by group using texture i for group i, so the container needs a texture for
        /// each group index in use.
        /// </summary>
        private void RenderWithoutSort(Device dev, Vector3 vEyePt, float appTime)
        {
            Vector3 globalDirection = aircraft.graphicWindow.vEyeLookAtPt - aircraft.graphicWindow.vEyePt;
            globalDirection.Normalize();

            this.FillVertexBuffer(appTime, vEyePt, false);

            Vector3 xAxis;
            Vector3 yAxis;

            Matrix matView = Matrix.Identity;

            for (int i = 0; i < particleGroups.Count; i++)
            {
                ParticleGroup group = (ParticleGroup)particleGroups[i];
                dev.SetTexture(0, aircraft.aircraftsContainer.particles.particleTextures[i]);
                foreach (Particle particle in group.particlesList)
                {
                    Vector3 vDist = particle.positionVector - vEyePt;
                    // A particle is drawn only if it is within the eye's view angle, beyond the
                    // near plane plus one, and closer than visibleRange.
                    float angleToViewCenter = My3DUtil.GetAngleBetweenTwoVectors(vDist, globalDirection, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vDist, globalDirection));
                    float visLenght = Vector3.Dot(vDist, globalDirection);
                    if ((angleToViewCenter < aircraft.graphicWindow.eyeViewAngle)
                        && (visLenght > (aircraft.graphicWindow.nearViewPlanePos + 1))
                        && (vDist.Length() < visibleRange))
                    {
                        // The world matrix rows are the side axis, the up axis, the view ray and
                        // the particle position. This puts the quad at the particle and turns its
                        // plane toward the eye; the rest stays as in Identity.
                        vDist.Normalize();
                        xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), vDist);
                        if (xAxis == Vector3.Empty)
                            xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 0, 1), vDist);
                        yAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vDist, xAxis);

                        matView.M11 = xAxis.X;
                        matView.M12 = xAxis.Y;
                        matView.M13 = xAxis.Z;

                        matView.M21 = yAxis.X;
                        matView.M22 = yAxis.Y;
                        matView.M23 = yAxis.Z;

                        matView.M31 = vDist.X;
                        matView.M32 = vDist.Y;
                        matView.M33 = vDist.Z;

                        matView.M41 = particle.positionVector.X;
                        matView.M42 = particle.positionVector.Y;
                        matView.M43 = particle.positionVector.Z;

                        dev.Transform.World = matView;
                        dev.DrawPrimitives(PrimitiveType.TriangleStrip, particle.offSet, 2);
                    }
                }
            }
        }

        /// <summary>
        /// Same culling and orientation as RenderWithoutSort, but it walks the depth-sorted list
        /// and sets the texture per particle from its groupIndex.
        /// </summary>
        private void RenderWithSort(Device dev, Vector3 vEyePt, float appTime)
        {
            Vector3 globalDirection = aircraft.graphicWindow.vEyeLookAtPt - aircraft.graphicWindow.vEyePt;
            globalDirection.Normalize();

            this.FillVertexBuffer(appTime, vEyePt, true);

            Vector3 xAxis;
            Vector3 yAxis;
            Matrix matView = Matrix.Identity;

            foreach (Particle particle in this.particles)
            {
                dev.SetTexture(0, aircraft.aircraftsContainer.particles.particleTextures[particle.groupIndex]);
                Vector3 vDist = particle.positionVector - vEyePt;
                float angleToViewCenter = My3DUtil.GetAngleBetweenTwoVectors(vDist, globalDirection, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vDist, globalDirection));
                float visLenght = Vector3.Dot(vDist, globalDirection);
                if ((angleToViewCenter < aircraft.graphicWindow.eyeViewAngle)
                    && (visLenght > (aircraft.graphicWindow.nearViewPlanePos + 1))
                    && (vDist.Length() < visibleRange))
                {
                    vDist.Normalize();
                    xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 1, 0), vDist);
                    if (xAxis == Vector3.Empty)
                        xAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0, 0, 1), vDist);
                    yAxis = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vDist, xAxis);

                    matView.M11 = xAxis.X;
                    matView.M12 = xAxis.Y;
                    matView.M13 = xAxis.Z;

                    matView.M21 = yAxis.X;
                    matView.M22 = yAxis.Y;
                    matView.M23 = yAxis.Z;

                    matView.M31 = vDist.X;
                    matView.M32 = vDist.Y;
                    matView.M33 = vDist.Z;

                    matView.M41 = particle.positionVector.X;
                    matView.M42 = particle.positionVector.Y;
                    matView.M43 = particle.positionVector.Z;

                    dev.Transform.World = matView;
                    dev.DrawPrimitives(PrimitiveType.TriangleStrip, particle.offSet, 2);
                }
            }
        }

        /// <summary>
        /// Empty, since the vertex buffer and textures used here belong to the aircraft's
        /// container.
        /// </summary>
        public void DeleteDeviceObjects()
        {
        }

        public void Dispose()
        {
            this.DeleteDeviceObjects();
        }

        /// <summary>
        /// One burst of smoke. Its size and position are derived from its creation time and
        /// starting values.
        /// </summary>
        private class ParticleGroup
        {
            public float creationTime;
            public float minParticleSize;
            public float particleSize;
            public Vector3 initialCenter;
            public Vector3 center;
            public float startSphereSize;
            public float sizeIncreaseRate;
            public float sphereSize;
            public ArrayList particlesList = new ArrayList();
        }

        /// <summary>
        /// vXAbs, vYAbs and vZAbs are offsets along the group's axes at unit sphere size. Update
        /// scales them into positionToGroupCenter.
        /// </summary>
        private class Particle
        {
            public int groupIndex;
            public CustomVertex.PositionColoredTextured v0;
            public CustomVertex.PositionColoredTextured v1;
            public CustomVertex.PositionColoredTextured v2;
            public CustomVertex.PositionColoredTextured v3;
            public Vector3 positionToGroupCenter;
            public Vector3 positionVector;
            public Vector3 vXAbs;
            public Vector3 vYAbs;
            public Vector3 vZAbs;
            public float sizeModifier;
            public int offSet;
        }

        /// <summary>
        /// Compares particles by depth along the view direction and puts the larger depth first.
        /// Equal depths compare as 0.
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
                Particle particleLeft = (Particle)left;
                Particle particleRight = (Particle)right;

                Vector3 vDistLeft = particleLeft.positionVector - vEye;
                Vector3 vDistRight = particleRight.positionVector - vEye;

                float visLengthLeft = Vector3.Dot(vDistLeft, globalDirection);
                float visLengthRight = Vector3.Dot(vDistRight, globalDirection);
                if (visLengthLeft == visLengthRight)
                    return 0;
                if (visLengthLeft < visLengthRight)
                    return 1;
                return -1;
            }
        }

    }
}
