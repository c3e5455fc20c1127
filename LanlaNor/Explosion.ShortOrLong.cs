using System;
using System.Collections;
using System.Drawing;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class Explosion
	{
		/// <summary>
		/// A short explosion (missile, crash) grows its groups quickly and turns to smoke; a long
		/// one (burning aircraft) keeps emitting. All groups together stay within the shared
		/// particle buffer (four vertices a particle).
		/// </summary>
		public Explosion(BaseGraphicWindow graphicWindow, Particles particles, bool isShortExplosion, Vector3 shapeModifier)
		{
			this.graphicWindow = graphicWindow;
			this.particles = particles;
			this.isShortExplosion = isShortExplosion;
			this.shapeModifier = shapeModifier;

			this.particleGroups = new ArrayList();
			this.arParticles = new ArrayList();
			this.rand = new Random(Aircrafts.rand.Next());

			this.noOfGroups = 10;
			this.noInAGroup = 30;
			this.arParticlesLimit = Math.Min(noOfGroups * noInAGroup, particles.verts.Length / 4);
			this.visibleRange = 1000000;

			this.explosionInterval = isShortExplosion ? 0.1f : 0.2f;
			this.startSphereSize = 200;
			this.minParticaleSize = 140;

			this.myColor = Color.GhostWhite;
			this.myFadeColor = Color.OrangeRed;
		}
	}
}
