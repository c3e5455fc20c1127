/*
 * Stores one control point of a cubic curve: its position, separate incoming and outgoing
 * tangents, and the selection and highlight flags used when drawing it.
 */
using Microsoft.DirectX;

namespace LanlaNor
{
	/// <summary>
	/// Summary description for CubicPoint.
	/// </summary>
	public class CubicPoint
	{
		public Vector3 vPos;
		public Vector3 inTangent;
		public Vector3 outTangent;
		public bool selected;
		public bool highLighted;

		/// <summary>
		/// Writes one value to both inTangent and outTangent; there is no getter.
		/// </summary>
		public Vector3 Tangent { set { inTangent = outTangent = value; } }
		public CubicPoint()
		{
		}
		public CubicPoint(Vector3 vPos)
		{
			this.vPos = vPos;
		}
		public CubicPoint(Vector3 vPos, Vector3 inTangent, Vector3 outTangent)
		{
			this.vPos = vPos;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}
		public CubicPoint Clone()
		{
			CubicPoint newPoint = new CubicPoint(vPos);
			newPoint.inTangent = inTangent;
			newPoint.outTangent = outTangent;
			newPoint.highLighted = highLighted;
			newPoint.selected = selected;
			return newPoint;
		}
	}
}
