using System;
using System.Drawing;

namespace LanlaNor
{
    public partial class GlowEffect : EffectObject
    {
        /// <summary>
        /// Sets the glow drawn around the character: the colour shines as emissive light, while black
        /// diffuse and ambient carry the colour's alpha.
        /// </summary>
        public void SetGlow(Color color, float size, bool isBright)
        {
            this.glowColor = color;
            this.glowSize = size;
            this.isGlowBright = isBright;
            Microsoft.DirectX.Direct3D.Material material = new Microsoft.DirectX.Direct3D.Material();
            material.Emissive = Color.FromArgb(255, color);
            material.Diffuse = Color.FromArgb(color.A, Color.Black);
            material.Ambient = material.Diffuse;
            material.Specular = Color.Black;
            this.glowMaterial = material;
        }
    }
}
