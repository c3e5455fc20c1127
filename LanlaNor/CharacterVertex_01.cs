using System.Runtime.InteropServices;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Same layout as CharacterVertex_00 without tu and tv, so field order must stay as declared.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CharacterVertex_01
	{
		public Vector3 p; // Position.
		public float blend1; // Blending for bone animation.
		public float blend2; // Blending for bone animation.
		public float blend3; // Blending for bone animation.
		public Vector3 n; // Normal.
	}
}
