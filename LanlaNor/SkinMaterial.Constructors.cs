using System;
using System.Drawing;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    public partial class SkinMaterial
    {
        /// <summary>The material of polygons that have none of their own.</summary>
        static SkinMaterial()
        {
            DefaultMaterial = new SkinMaterial("Default");
        }

        /// <summary>An unnamed, untextured material: white diffuse and ambient, no specular or emission.</summary>
        public SkinMaterial()
        {
            this.material = new Material();
            this.material.Diffuse = Color.White;
            this.material.Ambient = Color.White;
            this.material.Specular = Color.Black;
            this.material.Emissive = Color.Black;
            this.characterID = -1;
            this.meshID = -1;
        }
    }
}
