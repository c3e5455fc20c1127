using System;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class BaseCharacterHolder
	{
		/// <summary>
		/// Measures the model in the character's own space (frame matrices up to date): the
		/// axis-aligned box of all component vertices (width along X, height along Y, length along
		/// Z) and its centre, the vertices' mean point as mass centre, and the radius of the box
		/// centre's sphere through the farthest vertex. With no vertices everything is zero.
		/// </summary>
		public void ComputeProfileData()
		{
			Matrix characterInverse = Matrix.Invert(character.Matrix);
			Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			Vector3 sum = Vector3.Empty;
			int count = 0;
			foreach (BaseComponent component in components)
			{
				Matrix toCharacter = component.frame != null ? component.frame.CombinedTransformationMatrix * characterInverse : Matrix.Identity;
				foreach (BaseVertex vertex in component.vertices)
				{
					Vector3 p = Vector3.TransformCoordinate(vertex.vPos, toCharacter);
					min = new Vector3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
					max = new Vector3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
					sum += p;
					count++;
				}
			}
			if (count == 0)
			{
				boundingBoxWidth = boundingBoxHeight = boundingBoxLength = 0f;
				boundingBoxCenterPoint = Vector3.Empty;
				meshMassCenter = Vector3.Empty;
				massCenter = Vector3.Empty;
				boundingRadius = 0f;
				return;
			}
			boundingBoxWidth = max.X - min.X;
			boundingBoxHeight = max.Y - min.Y;
			boundingBoxLength = max.Z - min.Z;
			boundingBoxCenterPoint = (min + max) * 0.5f;
			meshMassCenter = sum * (1f / count);
			massCenter = meshMassCenter;
			boundingRadius = (max - min).Length() * 0.5f;
		}
	}
}
