/*
 * Produces a smoke plume behind an aircraft as camera-facing, alpha-blended textured quads. Update
 * replaces the single particle group with a fresh burst of 200 particles spread in a widening
 * elliptical cone along the supplied axes, sized by smokeStrength. Render first rewrites the
 * vertex buffer owned by the aircraft's container with four vertices per particle. It then draws
 * each particle that passes a view test, using a world matrix that turns its quad toward the eye.
 * Fog and lighting are saved and restored around drawing.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Collections;
using System.Drawing;

namespace LanlaNor
{
	public class AirplaneSmokeMaster
	{
		private Aircraft aircraft;
		/// <summary>
		/// Scales the spawn radius and particle size, shifts the spawn point along zAxis by 1.5 ×
		/// (1 − smokeStrength), and serves as the Lerp weight for the smoke colour.
		/// </summary>
		public float smokeStrength = 0;
		private float startSphereSize = 0.06f;
		private float lastGroupCreationTime;
		private float minParticaleSize = 1.0f;
		private int  noOfGroupsMax = 2;
		private int noInAGroup = 200;
		private int particlesLimit;
		private Random rand;
		private ArrayList particleGroups = new ArrayList();
		private ArrayList particles = new ArrayList();

		public AirplaneSmokeMaster(Aircraft aircraft)
		{
			this.aircraft = aircraft;
			// 2 groups × 200 particles gives a cap of 400 particles.
			particlesLimit = noOfGroupsMax * noInAGroup;
		}

		public void Update(Vector3 vPosition, Vector3 xAxis, Vector3 yAxis, Vector3 zAxis, float inDirectionSpeed, float appTime)
		{
			
			// Reseeded on every call from the current millisecond, so two updates in the same
			// millisecond produce the same scatter pattern.
			rand = new Random(DateTime.Now.Millisecond);
			startSphereSize = 0.06f * smokeStrength;
			
			lastGroupCreationTime = appTime;
			ParticleGroup particleGroup = new ParticleGroup();
			particleGroup.creationTime = appTime;
			particleGroup.particleSize = minParticaleSize;
			particleGroup.center = vPosition;
			particleGroup.particleSize = 1 * minParticaleSize;
			particleGroup.sizeIncreaseRate = 6 * (float)Math.Pow(smokeStrength,1);
			particleGroup.velocityIncreaseRate = 4 * (float)Math.Pow(smokeStrength,1);
            
			
			// On the first call no group exists (0×200 + n < 400). On later calls the previous
			// group is still counted (200 + n < 400). In both cases the loop stops at n = 200.
			while (particleGroups.Count*noInAGroup + particleGroup.particlesList.Count <  particlesLimit&&particleGroup.particlesList.Count<noInAGroup)
			{
				Particle particle = new Particle();
				float angle1 = rand.Next(Int32.MaxValue) / (float)Int32.MaxValue * (float)Math.PI * 2;
				float angle2 =  rand.Next(Int32.MaxValue) / (float)Int32.MaxValue * (float)Math.PI * 2;
				// Random radial shrink in the range (0.5, 1], so particles fill the cone's
				// cross-section rather than only its rim.
				float decreaseValue = 1 - (float)rand.NextDouble()/2;
				Vector3 pointVector = new Vector3(0,0,0);
				// angle2 lies in [0, 2π), so Z runs from 0 to about 94. The factor 1 + 0.05·Z
				// widens the cone from 1 to about 5.7 at the far end. The 1.5 multiplier and
				// divisor stretch X and flatten Y into an ellipse.
				pointVector.Z = angle2 * 15;
				pointVector.X = decreaseValue * (float)Math.Cos(angle1) * (1 + 0.05f * pointVector.Z)*1.5f;
				pointVector.Y = decreaseValue * (float)Math.Sin(angle1) * (1 + 0.05f * pointVector.Z)/1.5f;
				// Maps the local offset into world space using the aircraft's axes. The same
				// vector is used both as the spawn offset and as the initial velocity.
				Vector3 xAxis1 = My3DUtil.GetAbsoluteVector(pointVector,Vector3.Empty,xAxis,yAxis,zAxis);
				// Example: smokeStrength 1 gives startSphereSize 0.06 and no zAxis shift.
				// smokeStrength 0.5 gives 0.03 and a shift of 0.75 along zAxis.
				particle.initialPosition = startSphereSize *  xAxis1 + vPosition + 1.5f* (1-smokeStrength) *  zAxis;
				particle.initialVelocity = xAxis1;
				particle.positionVector = particle.initialPosition;
				// Size grows with distance down the cone. With startSphereSize 0.06, a particle at
				// Z = 0 gets 0.12 and one at Z ≈ 94 gets about 0.69.
				particle.size =  2 *(1 + 0.05f * pointVector.Z) * startSphereSize;
				particleGroup.particlesList.Add(particle);
			}
			
			particleGroups.Clear();
			particleGroups.Add(particleGroup);
		}

		/// <summary>
		/// Builds a local quad for each particle and records its first vertex index in offSet. It
		/// then copies the quads, in the same group and particle order, into the shared vertex
		/// array so those offsets match the buffer positions.
		/// </summary>
		private void FillVertexBuffer(float appTime)
		{
            Color color;
			int noOfParticles = 0;
			for (int i = 0; i< particleGroups.Count; i++)
			{
				// Alpha is fixed at 10 for every particle, and the colour does not vary per group.
				color = ColorOperator.Lerp(Color.FromArgb(10,230,255,255),
		                                   Color.FromArgb(10,15,60,80),smokeStrength);
												   
				ParticleGroup partGroup = (ParticleGroup)particleGroups[i];
				for (int j = 0; j < partGroup.particlesList.Count; j++)
				{
					// Particle is a struct stored boxed in an ArrayList, so this is a copy; the
					// write-back below is what keeps the new vertices and offSet.
					Particle particle = (Particle)partGroup.particlesList[j];
					float size = particle.size / 2.0f; 
					particle.v0.Color = color.ToArgb();
					particle.v0.Tu = 0.0f;
					particle.v0.Tv = 1.0f;
					// The corner order (−,−), (−,+), (+,−), (+,+) forms a two-triangle strip
					// centred on the origin in the XY plane.
					particle.v0.SetPosition(new Vector3(-size,-size,0.0f));
					particle.v1.Color = color.ToArgb();
					particle.v1.Tu = 0.0f;
					particle.v1.Tv = 0.0f;
					particle.v1.SetPosition(new Vector3(-size,size,0.0f));
					particle.v2.Color = color.ToArgb();
					particle.v2.Tu = 1.0f;
					particle.v2.Tv = 1.0f;
					particle.v2.SetPosition(new Vector3(size,-size,0.0f));
					particle.v3.Color = color.ToArgb();
					particle.v3.Tu = 1.0f;
					particle.v3.Tv = 0.0f;
					particle.v3.SetPosition(new Vector3(size,size,0.0f));
					particle.offSet = noOfParticles;
					partGroup.particlesList[j] = particle;
					
					noOfParticles += 4;
				}
			}
			// The shared array must hold four entries per particle, which is 800 for a full group.
			CustomVertex.PositionColoredTextured[] verts = aircraft.aircraftsContainer.particles.verts;
			int lastGroupStartIndex = 0;
			for (int i = 0; i< particleGroups.Count; i++)
			{
				ParticleGroup particleGroup = (ParticleGroup)particleGroups[i];
				for (int j = 0; j < particleGroup.particlesList.Count; j++)
				{
					Particle particle = (Particle)particleGroup.particlesList[j];
					verts[lastGroupStartIndex] = particle.v0;
					verts[lastGroupStartIndex + 1] = particle.v1;
					verts[lastGroupStartIndex + 2] = particle.v2;
					verts[lastGroupStartIndex + 3] = particle.v3;
					lastGroupStartIndex += 4;
				}

			}	
			// Uploads the whole array from offset 0 without lock flags.
			aircraft.aircraftsContainer.particles.particleVertexBuffer.SetData(verts, 0, 0);
		}

		public bool Render(Device dev,float appTime,Vector3 vEyePt, Vector3 vLookAtPt)
		{
			Vector3 vUpVec = vLookAtPt - vEyePt;
			vUpVec.Normalize();

			// Saved so that the caller's fog and lighting settings are restored after drawing.
			bool fogEnable = dev.RenderState.FogEnable;
			bool lightingEnable = dev.RenderState.Lighting;
			dev.RenderState.FogEnable = true;
			dev.RenderState.Lighting = false;


			dev.SamplerState[0].MipFilter = TextureFilter.Linear;

			// Depth writes are off so overlapping translucent quads do not cut each other out, and
			// blending uses the texture and vertex alpha.
			dev.RenderState.ZBufferWriteEnable = false;
			dev.RenderState.AlphaBlendEnable = true;
			dev.RenderState.SourceBlend = Blend.SourceAlpha;
			dev.RenderState.DestinationBlend = Blend.InvSourceAlpha;

			dev.SetTexture(0,aircraft.aircraftsContainer.particles.particleTextures[19]);

			// Where the device supports it, alpha testing discards texels whose alpha is 0 before
			// blending.
			if (dev.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
			{
				dev.RenderState.AlphaTestEnable = true;
				dev.RenderState.ReferenceAlpha = 0x01;
				dev.RenderState.AlphaFunction = Compare.GreaterEqual;
			}

			dev.SetStreamSource(0,aircraft.aircraftsContainer.particles.particleVertexBuffer,0);
			dev.VertexFormat = VertexFormats.Position | VertexFormats.Diffuse | VertexFormats.Texture1;
			dev.Transform.World = Matrix.Identity;
			bool smokeRendered = false;
			
			
			// Refilled every frame because Update may have replaced every particle since the last
			// draw.
			FillVertexBuffer(appTime);
			// The view direction comes from the graphic window's own eye and look-at points, while
			// the per-particle offset below uses the vEyePt argument.
			Vector3 vLookAtPt1 = ((AbstractGraphicWindow)aircraft.graphicWindow).vEyeLookAtPt; 
			Vector3 vEyePt1 = ((AbstractGraphicWindow)aircraft.graphicWindow).vEyePt; 
			Vector3 vView = vLookAtPt1 - vEyePt1;
			vView.Normalize();
			Vector3 vectorForUse, vectorForUse1, xAxis;
			Matrix smokeRepositionMatrix = Matrix.Identity;
			for (int i = 0; i < particleGroups.Count;i ++)
			{
				ParticleGroup renderedGroup = (ParticleGroup)particleGroups[i];
				for (int j = 0; j < renderedGroup.particlesList.Count; j++)
				{
					Particle p = (Particle)renderedGroup.particlesList[j];
					xAxis = p.positionVector - vEyePt;
					float cos = My3DUtil.GetAngleBetweenTwoVectors(xAxis,vView,My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(xAxis,vView));
					float length = Vector3.Dot(xAxis,vView);
					// A particle is drawn only if the value from GetAngleBetweenTwoVectors is
					// below the window's eyeViewAngle and its depth along the view direction is
					// greater than 1. Particles behind or right at the camera are skipped.
					if (cos < (((AbstractGraphicWindow)aircraft.graphicWindow).eyeViewAngle))
					{
						if (length > 1)
						{
							// Builds a basis from the eye-to-particle direction: a right vector
							// from world up crossed with it, then an up vector. The local quad
							// therefore lies perpendicular to the line of sight, and the
							// translation places it at the particle.
							xAxis.Normalize();
							vectorForUse = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(new Vector3(0,1,0),xAxis);
							vectorForUse1 = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(xAxis,vectorForUse);
							smokeRepositionMatrix.M11 = vectorForUse.X;
							smokeRepositionMatrix.M12 = vectorForUse.Y;
							smokeRepositionMatrix.M13 = vectorForUse.Z;
							smokeRepositionMatrix.M21 = vectorForUse1.X;
							smokeRepositionMatrix.M22 = vectorForUse1.Y;
							smokeRepositionMatrix.M23 = vectorForUse1.Z;
							smokeRepositionMatrix.M31 = xAxis.X;
							smokeRepositionMatrix.M32 = xAxis.Y;
							smokeRepositionMatrix.M33 = xAxis.Z;
							smokeRepositionMatrix.M41 = p.positionVector.X;
							smokeRepositionMatrix.M42 = p.positionVector.Y;
							smokeRepositionMatrix.M43 = p.positionVector.Z;
							dev.Transform.World = smokeRepositionMatrix;
							// Two triangles starting at the particle's own vertex offset.
							dev.DrawPrimitives(PrimitiveType.TriangleStrip,p.offSet,2);
						}
					}
				}
			}
			
			
			
			

			// Depth writes and blending are set to fixed values rather than restored from saved
			// ones.
			dev.RenderState.ZBufferWriteEnable = true;
			dev.RenderState.AlphaBlendEnable = false;
			dev.RenderState.AlphaTestEnable = false;
			dev.RenderState.FogEnable = fogEnable;
			dev.RenderState.Lighting = lightingEnable;
			return smokeRendered;
			
			
		}

		public void DeleteDeviceObjects()
		{
			
		}

		public void Dispose()
		{
			DeleteDeviceObjects();
		}

		/// <summary>
		/// One smoke quad: four corner vertices, a position, a size, and offSet, the index of its
		/// first vertex in the shared buffer.
		/// </summary>
		struct Particle
		{
			public CustomVertex.PositionColoredTextured v0; 
			public CustomVertex.PositionColoredTextured v1; 
			public CustomVertex.PositionColoredTextured v2; 
			public CustomVertex.PositionColoredTextured v3;
			public Vector3 positionVector;
			public float size;
			public Vector3 initialPosition;
			public Vector3 initialVelocity;
			public int offSet;
		}
		
		/// <summary>
		/// Holds one burst's particles as boxed Particle values, together with the spawn time,
		/// centre and rates set by Update.
		/// </summary>
		class ParticleGroup
		{
			public ArrayList particlesList = new ArrayList();
			public float creationTime;
			public float particleSize;
			public float sizeIncreaseRate;
			public float velocityIncreaseRate;
			public Vector3 center;
		}
	}

}
