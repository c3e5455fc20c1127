using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.Direct3DX;

namespace LanlaNor
{
	/// <summary>
	/// A curve can have selected points, which are displayed differently. The holders
	/// know how they are drawn and such, but the first curve is somehow special.
	/// The curve holder can express that. Using an interface we can use VoxelObjects
	/// and VertexFrames, maybe others to hold a curve.
	/// </summary>
	public interface ICurveHolder
	{
		/// <summary>
		/// The curve holder handles its own drawing of curves. This allows it
		/// to keep the style of drawing the same for all curves.
		/// </summary>
		/// <returns></returns>
		Line				GetDrawLine();

		// This is so Curve can convert the view points to world points. Who knows, maybe
		// different GraphicWindows will have different matrices.
		AbstractGraphicWindow				GetGraphicWindow();
		/// <summary>
		/// Transform of the holder itself, used with the window's matrices when mapping curve
		/// points between view and world space.
		/// </summary>
		Matrix				GetCurveHoldingMatrix();

		Vector3				AdvancePointInView(Vector3 vPos, Matrix matVP);
		/// <summary>
		/// Lets Curve ask whether it is the special first curve without knowing the holder's type.
		/// </summary>
		bool				IsFirstCurve(Curve curve);
		/// <summary>
		/// This allows a ICurveHolder to determine when its data won't support drawing highlights,
		/// that is when the curve can't be associated with vertices.
		/// </summary>
		/// <returns></returns>
		bool				CanDrawHighlight();
	}
}
