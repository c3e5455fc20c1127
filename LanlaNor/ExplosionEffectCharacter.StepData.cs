using System;

namespace LanlaNor
{
    public partial class ExplosionEffectCharacter : ParticleEffectCharacter
    {
        public partial class ExplosionEffectStep : EffectStep
        {
            /// <summary>
            /// Scatters the particles' start points around the centre, within unit distance. Style 1 is
            /// a ring in the XZ plane, ringWidth thick; any other style a ball shell wallWidth thick
            /// (1: a solid ball). squashRate flattens the shape along Y, ovalRate stretches it along X.
            /// Each point's length is kept too: farther points spread and change colour faster.
            /// </summary>
            public void InitializeData()
            {
                Random random = new Random();
                this.particlePositionsStatic = new Microsoft.DirectX.Vector3[this.numOfParticles];
                this.particlePositionsStaticLengths = new float[this.numOfParticles];
                for (int i = 0; i < this.numOfParticles; i++)
                {
                    Microsoft.DirectX.Vector3 direction;
                    float radius;
                    if (this.style == 1)
                    {
                        double angle = random.NextDouble() * 2 * Math.PI;
                        direction = new Microsoft.DirectX.Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle));
                        radius = 1f - Math.Max(0f, Math.Min(1f, this.ringWidth)) * (float)random.NextDouble();
                    }
                    else
                    {
                        // A uniform direction: z even in -1..1 and an even turn about the axis.
                        double z = random.NextDouble() * 2 - 1;
                        double angle = random.NextDouble() * 2 * Math.PI;
                        double r = Math.Sqrt(1 - z * z);
                        direction = new Microsoft.DirectX.Vector3((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)), (float)z);
                        radius = 1f - Math.Max(0f, Math.Min(1f, this.wallWidth)) * (float)random.NextDouble();
                    }
                    Microsoft.DirectX.Vector3 position = direction * radius;
                    position.Y *= 1f - Math.Max(0f, Math.Min(1f, this.squashRate));
                    position.X *= 1f + Math.Max(0f, this.ovalRate);
                    this.particlePositionsStatic[i] = position;
                    this.particlePositionsStaticLengths[i] = position.Length();
                }
            }
        }
    }
}
