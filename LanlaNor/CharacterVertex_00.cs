using System.Runtime.InteropServices;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Sequential layout keeps this field order in memory, which any Direct3D vertex format
	/// describing it must match.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CharacterVertex_00
	{
		public Vector3 p; // Position.
		public float blend1; // Blending for bone animation.
		public float blend2; // Blending for bone animation.
		public float blend3; // Blending for bone animation.
		public Vector3 n; // Normal.
		public float tu, tv; // Texture Coordinates.
	}
}
