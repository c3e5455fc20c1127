/*
 * Holds a piecewise cubic curve as an ordered list of CubicPoint control points, the
 * CubicCurveSegment objects that join neighbouring points, and an array of cumulative segment
 * lengths used to look up positions by arc length. SetupSegments builds the segments from the
 * points. ComputeSegmentLength, which AddSegment and UpdateTangent also reach, computes each
 * segment's data and the running lengths, then resizes the vertex buffers. GetPoint maps a
 * fraction of the total length to one segment and a length within it. DrawCurve and DrawPoint
 * render through the Direct3D device and Line that the ICurveHolder supplies, along with the model
 * matrix, and DrawPoint also records each point's screen position.
 */
using System;
using System.Collections;
using System.Drawing;
using Microsoft.DirectX;
using System.Windows.Forms;
using Microsoft.Win32;

using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Summary description for Curve.
	/// </summary>
	public class Curve
	{
		/// <summary>
		/// Source of the model matrix, graphic window, draw Line and curve ordering; the drawing
		/// members dereference it without a check.
		/// </summary>
		public ICurveHolder curveHolder;
		public bool isSelectedForAnimationDesign;
		public bool lastPointIsTemperary = false;
		public bool isMiscCurve = false;
		public bool isCurveAutoNatralizing = false;
		public bool highLightingCurveLine = false;

		/// <summary>
		/// Half-size in pixels of each point marker drawn by DrawPoint, so 3 gives a cross spanning
		/// 6 pixels each way.
		/// </summary>
		public int pointSize = 3;

		public bool isEnclosed = false;

		/// <summary>
		/// Pixel position of each point, in point order, refilled by DrawPoint only while the
		/// window's current present target is selected.
		/// </summary>
		public ArrayList curvePointScreenPositions = new ArrayList();
		public ArrayList curvePointHightLightStatus = new ArrayList();

		/// <summary>
		/// Colours are kept as packed ARGB integers, the form taken by Line.DrawTransform and the
		/// vertex Color fields.
		/// </summary>
		private static int curveLineColorMisc = System.Drawing.Color.Lime.ToArgb();
		private static int curveLineColor = System.Drawing.Color.Orange.ToArgb();
		private static int curveLineHighLightColor = System.Drawing.Color.Yellow.ToArgb();
		private static int curveLineColorSecond = System.Drawing.Color.Green.ToArgb();
		private static int curveLineHighLightColorSecond = System.Drawing.Color.GreenYellow.ToArgb();

		private static int pointColorActive = System.Drawing.Color.White.ToArgb();
		private static int pointColorInactive = System.Drawing.Color.FromArgb(200, 200, 200).ToArgb();
		private static int pointColorHighlighted = System.Drawing.Color.Cyan.ToArgb();
		private static int pointColorSelected = System.Drawing.Color.Red.ToArgb();

		public ArrayList points = new ArrayList();
		public ArrayList segments = new ArrayList();
		/// <summary>
		/// segLengths[i] is the length from the curve start to the end of segment i, so the last
		/// entry is the total; segment lengths 2, 3 and 4 give {2, 5, 9}.
		/// </summary>
		public float[] segLengths = new float[0];

		/// <summary>
		/// Takes lengthFromCurveStartPoint as a fraction of TotalLength (0 start, 1 end), turns it
		/// into an arc length, and returns what the containing segment's GetPoint reports. All
		/// outputs stay empty and segmentIndex stays -1 when there are no segments.
		/// </summary>
		public static void GetPoint(
			Curve curve,
			float lengthFromCurveStartPoint,
			out Vector3 vPosition,
			out Vector3 vTangent,
			out Vector3 vTangentDT,
			out int segmentIndex)
		{
			lengthFromCurveStartPoint = lengthFromCurveStartPoint * curve.TotalLength;
			vPosition = Vector3.Empty;
			vTangent = Vector3.Empty;
			vTangentDT = Vector3.Empty;
			segmentIndex = -1;
			if (curve.segments.Count > 0)
			{
				if (curve.isEnclosed)
				{
					// Closed curves wrap: a length past the end is reduced modulo the total, and a
					// negative one is measured back from the end, so with total 9 a length of -3
					// becomes 9 - 3 = 6.
					if (lengthFromCurveStartPoint > curve.TotalLength)
						lengthFromCurveStartPoint = lengthFromCurveStartPoint % curve.TotalLength;
					if (lengthFromCurveStartPoint < 0)
					{
						lengthFromCurveStartPoint = -lengthFromCurveStartPoint;
						lengthFromCurveStartPoint = lengthFromCurveStartPoint % curve.TotalLength;
						lengthFromCurveStartPoint = curve.TotalLength - lengthFromCurveStartPoint;
					}
				}
				// Picks the first segment whose cumulative end exceeds the length and passes it
				// the local length; with {2, 5, 9} and fraction 0.5, 4.5 lands in segment 1 at 4.5
				// - 2 = 2.5. On open curves a negative length goes to segment 0 and one past the
				// end to the last segment, with a local length outside that segment's range.
				for (int i = 0; i < curve.segLengths.Length; i++)
				{
					if (lengthFromCurveStartPoint < curve.segLengths[i] || i == curve.segLengths.Length - 1)
					{
						CubicCurveSegment segment = (CubicCurveSegment)curve.segments[i];
						segment.GetPoint(
							lengthFromCurveStartPoint - ((i > 0) ? (curve.segLengths[i - 1]) : 0f),
							out vPosition,
							out vTangent,
							out vTangentDT);
						segmentIndex = i;
						return;
					}
				}
				// The loop returns whenever segLengths has any entry, so this runs only when
				// segLengths is empty while segments exist.
				CubicCurveSegment lastSegment = (CubicCurveSegment)curve.segments[curve.segments.Count - 1];
				lastSegment.GetPoint(
					lengthFromCurveStartPoint - ((curve.segments.Count > 1) ? (curve.segLengths[curve.segments.Count - 2]) : 0f),
					out vPosition,
					out vTangent,
					out vTangentDT);
				segmentIndex = curve.segments.Count - 1;
			}	
		}

		public bool LastPointIsTemperary
		{
			get
			{
				return lastPointIsTemperary;
			}
		}

		public bool IsEnclosed
		{
			get
			{
				return isEnclosed;
			}
		}

		public bool IsValid
		{
			get
			{
				// A curve whose lengths have not yet been computed has TotalLength 0 and so counts
				// as invalid.
				return points.Count > 1 && TotalLength > 0;
			}
		}

		public int NumPoints  
		{ 
			get
			{
				return points.Count;
			}
		}

		public float TotalLength
		{
			get
			{
				// Returns 0 before ComputeSegmentLength has run.
				if (segLengths != null && segLengths.Length > 0)
				{
					return segLengths[segLengths.Length - 1];
				}
				return 0;
			}
		}

		/// <summary>
		/// Scale from world lengths back to curve space: the cube root of the holder matrix's
		/// determinant magnitude is its geometric-mean scale, so a uniform scale of 2 gives det 8,
		/// root 2 and factor 0.5. Any exception, including a null holder, and a NaN result both
		/// give 0; a singular matrix gives infinity, since 1f / 0 is not NaN.
		/// </summary>
		public float WorldLengthToCurveSpaceLengthConversionRate
		{
			get
			{
				try
				{
					float factor = 1f / (float)System.Math.Pow( System.Math.Abs(curveHolder.GetCurveHoldingMatrix().Determinant), 1.0/3.0);
					if (float.IsNaN(factor)) { return 0; }
					return factor;
				}
				catch
				{
				}
				return 0;
			}
		}

		public Curve()
		{
		}
		public Curve(ICurveHolder curveHolder)
		{
			this.curveHolder = curveHolder;
		}
		/// <summary>
		/// Deep-copies points and segments, then points each copied segment at the copied points
		/// that match the original endpoints by reference, so later edits to the clone do not reach
		/// the original. Of the flags only isEnclosed is copied; the others take their defaults.
		/// </summary>
		public Curve Clone(ICurveHolder curveHolder)
		{
			Curve curve = new Curve(curveHolder);
			curve.isEnclosed = isEnclosed;
			curve.points = new ArrayList();
			foreach (CubicPoint point in points)
			{
				curve.points.Add(point.Clone());
			}
			curve.segments = new ArrayList();
			foreach (CubicCurveSegment segment in segments)
			{
				curve.segments.Add(segment.Clone());
			}
			for(int i = 0; i < curve.segments.Count; i++)
			{
				CubicCurveSegment otherSegment = (CubicCurveSegment)segments[i];
				CubicCurveSegment selfSegment = (CubicCurveSegment)curve.segments[i];
				// bDone records the first endpoint found, so the scan stops at the second match;
				// an endpoint not found in points keeps whatever segment.Clone gave it.
				bool bDone = false;
				for(int j = 0; j < curve.points.Count; j++)
				{
					if (otherSegment.point1 == points[j])
					{
						selfSegment.point1 = (CubicPoint)curve.points[j];
						if (bDone)
							break;
						bDone = true;
					}
					if (otherSegment.point2 == points[j])
					{
						selfSegment.point2 = (CubicPoint)curve.points[j];
						if (bDone)
							break;
						bDone = true;
					}
				}
			}
			curve.segLengths = new float[segLengths.Length];
			for (int i = 0; i < segLengths.Length; i++)
			{
				curve.segLengths[i] = segLengths[i];
			}
			// Sizes the clone's vertex buffers from its own segments.
			curve.UpdateRenderData();
			return curve;
		}

		/// <summary>
		/// Rebuilds segments from consecutive point pairs: n points give n - 1 segments, and a
		/// closed curve with more than two points adds a closing segment from the last point back
		/// to the first, giving n. Lengths and vertex buffers are not refreshed here, so
		/// ComputeSegmentLength has to follow before GetPoint or drawing.
		/// </summary>
		public void SetupSegments(bool lineList)
		{
			segments.Clear();
			if (isEnclosed && points.Count > 2)
			{
				for (int i = 0; i < points.Count; i++)
				{
					if (i != points.Count - 1)
					{
						CubicCurveSegment tempSegment = new CubicCurveSegment((CubicPoint)points[i], (CubicPoint)points[i + 1]);
						segments.Add(tempSegment);

					}
					else
					{
						CubicCurveSegment tempSegment = new CubicCurveSegment((CubicPoint)points[i], (CubicPoint)points[0]);
						segments.Add(tempSegment);
					}
				}
			}
			else
			{
				for (int i = 0; i < points.Count - 1; i++)
				{
					CubicCurveSegment tempSegment = new CubicCurveSegment((CubicPoint)points[i], (CubicPoint)points[i + 1]);
					segments.Add(tempSegment);
				}
			}
		}

		public void AddSegment(CubicCurveSegment segment, bool lineList)
		{
			// Recomputes every segment's data and all cumulative lengths, not only those of the
			// new segment.
			segments.Add(segment);
			ComputeSegmentLength(lineList);
		}

		public void ComputeSegmentLength(bool lineList)
		{
			// Runs ComputeData on every segment and sums its returned lengths into segLengths,
			// then resizes the vertex buffers because their size comes from each segment's vPts.
			segLengths = new float[segments.Count];
			for (int i = 0; i < segments.Count; i++)
			{
				CubicCurveSegment s = (CubicCurveSegment)segments[i];
				segLengths[i] = CubicCurveSegment.ComputeData(s, lineList) + ((i > 0) ? (segLengths[i - 1]) : 0f);
			}
			UpdateRenderData();
		}

		/// <summary>
		/// Sets both tangents of one point, recomputes the segments that meet there and then all
		/// lengths; returns false and changes nothing when pointIndex lies outside the points list.
		/// Segment i is taken to start at point i, as SetupSegments builds them.
		/// </summary>
		public bool UpdateTangent(
			int pointIndex,
			Vector3 inTangent,
			Vector3 outTangent,
			bool lineList)
		{
			if (pointIndex > -1 && pointIndex < NumPoints)
			{
				CubicPoint point = (CubicPoint)points[pointIndex];
				point.inTangent = inTangent;
				point.outTangent = outTangent;
				CubicCurveSegment curSegment;
				CubicCurveSegment prevSegment;
				// On a closed curve the first point is shared by the closing segment and segment
				// 0, and the last point by the two final segments; on an open curve each end
				// touches only one segment.
				if (pointIndex == 0 || pointIndex == NumPoints - 1)
				{
					if (isEnclosed)
					{
						if (pointIndex == 0)
						{
							prevSegment = (CubicCurveSegment)segments[segments.Count - 1];
							curSegment = (CubicCurveSegment)segments[0];
						}
						else
						{
							prevSegment = (CubicCurveSegment)segments[segments.Count - 2];
							curSegment = (CubicCurveSegment)segments[segments.Count - 1];
						}
					}
					else
					{
						if (pointIndex == 0)
						{
							prevSegment = null;
							curSegment = (CubicCurveSegment)segments[0];
						}
						else
						{
							prevSegment = (CubicCurveSegment)segments[segments.Count - 1];	
							curSegment = null;
						}
					}
				}
				else
				{
					// An interior point i ends segment i - 1 and starts segment i.
					prevSegment = (CubicCurveSegment)segments[pointIndex - 1];
					curSegment = (CubicCurveSegment)segments[pointIndex];
				}
				if (prevSegment != null)
				{
					CubicCurveSegment.ComputeData(
						prevSegment,
						lineList);
				}
				if (curSegment != null)
				{
					CubicCurveSegment.ComputeData(
						curSegment,
						lineList);
				}
				// Runs ComputeData on every segment again and rebuilds the cumulative lengths that
				// GetPoint depends on.
				ComputeSegmentLength(lineList);
				return true;
			}
			return false;
		}

		/// <summary>
		/// lineVertices holds every segment's vPts in order; pointVertices holds four pixel-space
		/// vertices per point.
		/// </summary>
		public CustomVertex.PositionColored[] lineVertices = new CustomVertex.PositionColored[0];
		public CustomVertex.TransformedColored[] pointVertices = new CustomVertex.TransformedColored[0];

		/// <summary>
		/// Resizes both buffers and discards their contents; 3 points give 12 point vertices, two
		/// line pairs forming a cross for each.
		/// </summary>
		private void UpdateRenderData()
		{
			int numVertices = 0;
			foreach (CubicCurveSegment segment in segments)
			{
				numVertices += segment.vPts.Length;
			}
			lineVertices = new CustomVertex.PositionColored[numVertices];
			pointVertices = new CustomVertex.TransformedColored[4 * points.Count];
		}

		public void DrawPoint(bool selected, bool drawEndPointsOnly, bool inModelingMode, bool curveHolderSelected)
		{
			// Passes the holder's highlight permission on to the private overload.
			DrawPoint(this, selected, drawEndPointsOnly, inModelingMode, curveHolderSelected, curveHolder.CanDrawHighlight());
		}

		/// <summary>
		/// Draws each shown point as a fixed 6-pixel cross through Line alone, with a square at the
		/// first point and a diamond at the last, and clears the screen-position list on every
		/// call.
		/// </summary>
		private void DrawPoint_Old(Curve curve, bool selected, bool drawEndPointsOnly, bool canDrawHighlight)
		{
			Microsoft.DirectX.Direct3D.Line line = curve.curveHolder.GetDrawLine();
			AbstractGraphicWindow window = curve.curveHolder.GetGraphicWindow();
			Matrix mat = curve.curveHolder.GetCurveHoldingMatrix();
			Matrix matP = mat * window.matView * window.matProj;
			Matrix matP2 = window.matView * window.matProj;
			float halfPresentationParametersBackBufferWidth = window.device.PresentationParameters.BackBufferWidth / 2f;
			float halfPresentationParametersBackBufferHeight = window.device.PresentationParameters.BackBufferHeight / 2f;
			float oldPointSize = 6f;
			line.Begin();

			int activePointProperty = pointColorInactive;

			if (curve.isSelectedForAnimationDesign && !drawEndPointsOnly)
			{
				activePointProperty = pointColorActive;
			}
			else
			{
				activePointProperty = pointColorInactive;
			}

			curve.curvePointScreenPositions.Clear();

			for (int i = 0; i < curve.points.Count; i++)
			{
				CubicPoint p = (CubicPoint)curve.points[i];
				Vector3 v;
				if (!selected)
				{
					v = Vector3.TransformCoordinate(p.vPos, matP);
				}
				else
				{
					v = curve.curveHolder.AdvancePointInView(
						Vector3.TransformCoordinate(p.vPos, mat),
						matP2);
				}
				if (float.IsInfinity(v.X) || float.IsNaN(v.X) ||
					float.IsInfinity(v.Y) || float.IsNaN(v.Y)
					|| float.IsInfinity(v.Z) || float.IsNaN(v.Z))
				{
					v.X = 0;
					v.Y = 0;
					v.Z = -1000f;
				}
				if (curve.curveHolder.GetGraphicWindow().IsCurrentPresentTargetSelected)
				{
					curve.curvePointScreenPositions.Add(
						new Vector3(halfPresentationParametersBackBufferWidth + v.X * halfPresentationParametersBackBufferWidth,
						halfPresentationParametersBackBufferHeight - v.Y * halfPresentationParametersBackBufferHeight,
						v.Z));
				}

				if (drawEndPointsOnly && (i == 0 || i == curve.points.Count - 1) || !drawEndPointsOnly)
				{
					int activeProperty;
					if (p.highLighted && !drawEndPointsOnly)
					{
						activeProperty = pointColorHighlighted;
					}
					else if (
						canDrawHighlight &&
						p.selected && !drawEndPointsOnly)
					{
						activeProperty = pointColorSelected;
					}
					else
					{
						activeProperty = activePointProperty;
					}
					Vector3 vX1 = new Vector3(v.X - oldPointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
					Vector3 vX2 = new Vector3(v.X + oldPointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
					Vector3 vX3 = new Vector3(v.X, v.Y, v.Z);
					Vector3 vY1 = new Vector3(v.X, v.Y - oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);
					Vector3 vY2 = new Vector3(v.X, v.Y + oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);

					line.DrawTransform(new Vector3[] {
													 vX1,
													 vX2,
													 vX3,
													 vY1,
													 vY2},
						Matrix.Identity, activeProperty);
					if (i == 0)
					{
						Vector3 vA1 = new Vector3(v.X - oldPointSize / halfPresentationParametersBackBufferWidth, v.Y - oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vA2 = new Vector3(v.X + oldPointSize / halfPresentationParametersBackBufferWidth, v.Y - oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vB1 = new Vector3(v.X + oldPointSize / halfPresentationParametersBackBufferWidth, v.Y + oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vB2 = new Vector3(v.X - oldPointSize / halfPresentationParametersBackBufferWidth, v.Y + oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);

						line.DrawTransform(new Vector3[] {
														 vA1,
														 vA2,
														 vB1,
														 vB2,
														 vA1},
							Matrix.Identity, activeProperty);
					}
					else if (i == curve.points.Count - 1)
					{
						Vector3 vA1 = new Vector3(v.X - oldPointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
						Vector3 vA2 = new Vector3(v.X, v.Y + oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vB1 = new Vector3(v.X + oldPointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
						Vector3 vB2 = new Vector3(v.X, v.Y - oldPointSize / halfPresentationParametersBackBufferHeight, v.Z);

						line.DrawTransform(new Vector3[] {
														 vA1,
														 vA2,
														 vB1,
														 vB2,
														 vA1},
							Matrix.Identity, activeProperty);
					}
				}
			}
			line.End();
		}

		/// <summary>
		/// Projects each point to normalized device coordinates, records its pixel position and
		/// draws markers: Line crosses with a square or diamond at the two ends and, unless
		/// drawEndPointsOnly, a crosshair for each drawn point from pointVertices as
		/// pre-transformed lines.
		/// </summary>
		private void DrawPoint(Curve curve, bool selected, bool drawEndPointsOnly, bool inModelingMode, bool curveHolderSelected,
			bool canDrawHighlight)
		{
			Microsoft.DirectX.Direct3D.Line line = curve.curveHolder.GetDrawLine();
			AbstractGraphicWindow window = curve.curveHolder.GetGraphicWindow();
			Matrix mat = curve.curveHolder.GetCurveHoldingMatrix();
			Matrix matP = mat * window.matView * window.matProj;
			Matrix matP2 = window.matView * window.matProj;
			// One normalized unit equals half the back-buffer width or height in pixels.
			float halfPresentationParametersBackBufferWidth = window.PresentationParameterWidth / 2f;
			float halfPresentationParametersBackBufferHeight = window.PresentationParameterHeight / 2f;
			line.Begin();
			int activePointProperty;
			// In modeling mode the base colour follows whether the holder is selected; otherwise a
			// curve chosen for animation design is active unless only end points are drawn.
			if (inModelingMode)
			{
				if (curveHolderSelected)
				{
					activePointProperty = pointColorActive;
				}
				else
				{
					activePointProperty = pointColorInactive;
				}
			}
			else if (curve.isSelectedForAnimationDesign && !drawEndPointsOnly)
			{
				activePointProperty = pointColorActive;
			}
			else
			{
				activePointProperty = pointColorInactive;
			}

			// The list is cleared and refilled only for the selected present target, so other
			// targets leave the positions from the last such pass in place.
			if (curve.curveHolder.GetGraphicWindow().IsCurrentPresentTargetSelected)
			{
				curve.curvePointScreenPositions.Clear();
			}
			int pointVertexIndex = 0;
			for (int i = 0; i < curve.points.Count; i++)
			{
				CubicPoint p = (CubicPoint)curve.points[i];
				Vector3 v;
				// Selected points go to world space first and are adjusted by the holder against
				// the view-projection matrix; the others are projected straight through the model,
				// view and projection matrices.
				if (!selected)
				{
					v = Vector3.TransformCoordinate(p.vPos, matP);
				}
				else
				{
					v = curve.curveHolder.AdvancePointInView(
						Vector3.TransformCoordinate(p.vPos, mat),
						matP2);
				}
				// A non-finite projection is replaced with a fixed point so the drawing calls
				// receive finite numbers.
				if (float.IsInfinity(v.X) || float.IsNaN(v.X) ||
					float.IsInfinity(v.Y) || float.IsNaN(v.Y)
					|| float.IsInfinity(v.Z) || float.IsNaN(v.Z))
				{
					v.X = 0;
					v.Y = 0;
					v.Z = -1000f;
				}
				// Converts to pixels with Y flipped: on an 800 by 600 back buffer, x 0.5 maps to
				// 400 + 200 = 600 and y 0.5 to 300 - 150 = 150.
				Vector3 onScreenPos = new Vector3(
					halfPresentationParametersBackBufferWidth + v.X * halfPresentationParametersBackBufferWidth,
					halfPresentationParametersBackBufferHeight - v.Y * halfPresentationParametersBackBufferHeight,
					v.Z);
				if (curve.curveHolder.GetGraphicWindow().IsCurrentPresentTargetSelected)
				{
					curve.curvePointScreenPositions.Add(onScreenPos);
				}

				if (drawEndPointsOnly && (i == 0 || i == curve.points.Count - 1) || !drawEndPointsOnly)
				{
					int pointVertexColor;
					// Highlight takes priority over selection, and both are ignored when only end
					// points are drawn.
					if (p.highLighted && !drawEndPointsOnly)
					{
						pointVertexColor = pointColorHighlighted;
					}
					else if (
						canDrawHighlight &&
						p.selected && !drawEndPointsOnly)
					{
						pointVertexColor = pointColorSelected;
					}
					else
					{
						pointVertexColor = activePointProperty;
					}
					// pointSize divided by the half width is the marker's reach in normalized
					// units, matching pointSize pixels on screen.
					Vector3 vX1 = new Vector3(v.X - pointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
					Vector3 vX2 = new Vector3(v.X + pointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
					Vector3 vX3 = new Vector3(v.X, v.Y, v.Z);
					Vector3 vY1 = new Vector3(v.X, v.Y - pointSize / halfPresentationParametersBackBufferHeight, v.Z);
					Vector3 vY2 = new Vector3(v.X, v.Y + pointSize / halfPresentationParametersBackBufferHeight, v.Z);

					Vector3 sX1 = new Vector3(onScreenPos.X - pointSize, onScreenPos.Y, onScreenPos.Z);
					Vector3 sX2 = new Vector3(onScreenPos.X + pointSize, onScreenPos.Y, onScreenPos.Z);
					Vector3 sX3 = new Vector3(onScreenPos.X, onScreenPos.Y, onScreenPos.Z);
					Vector3 sY1 = new Vector3(onScreenPos.X, onScreenPos.Y - pointSize, onScreenPos.Z);
					Vector3 sY2 = new Vector3(onScreenPos.X, onScreenPos.Y + pointSize, onScreenPos.Z);
					// pointVertexIndex counts drawn points, not point indices; the check stops
					// writing once the buffer, sized at four vertices per point, is full.
					if (pointVertexIndex < pointVertices.Length / 4)
					{
						pointVertices[pointVertexIndex * 4].SetPosition(new Vector4(sX1.X, sX1.Y, sX1.Z, 1));
						pointVertices[pointVertexIndex * 4].Color = pointVertexColor;
						pointVertices[pointVertexIndex * 4 + 1].SetPosition(new Vector4(sX2.X, sX2.Y, sX2.Z, 1));
						pointVertices[pointVertexIndex * 4 + 1].Color = pointVertexColor;
						pointVertices[pointVertexIndex * 4 + 2].SetPosition(new Vector4(sY1.X, sY1.Y, sY1.Z, 1));
						pointVertices[pointVertexIndex * 4 + 2].Color = pointVertexColor;
						pointVertices[pointVertexIndex * 4 + 3].SetPosition(new Vector4(sY2.X, sY2.Y, sY2.Z, 1));
						pointVertices[pointVertexIndex * 4 + 3].Color = pointVertexColor;
					}
					pointVertexIndex++;

					// Only the two end points get Line markers; interior points appear only
					// through pointVertices.
					if (i == 0 || i == curve.points.Count - 1)
					{
						line.DrawTransform(new Vector3[] {
														 vX1,
														 vX2,
														 vX3,
														 vY1,
														 vY2},
							Matrix.Identity, pointVertexColor);
					}
					// The fifth vertex repeats the first to close the outline; a single-point
					// curve gets only the square.
					if (i == 0)
					{
						Vector3 vA1 = new Vector3(v.X - pointSize / halfPresentationParametersBackBufferWidth, v.Y - pointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vA2 = new Vector3(v.X + pointSize / halfPresentationParametersBackBufferWidth, v.Y - pointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vB1 = new Vector3(v.X + pointSize / halfPresentationParametersBackBufferWidth, v.Y + pointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vB2 = new Vector3(v.X - pointSize / halfPresentationParametersBackBufferWidth, v.Y + pointSize / halfPresentationParametersBackBufferHeight, v.Z);

						line.DrawTransform(new Vector3[] {
														 vA1,
														 vA2,
														 vB1,
														 vB2,
														 vA1},
							Matrix.Identity, pointVertexColor);
					}
					else if (i == curve.points.Count - 1)
					{
						Vector3 vA1 = new Vector3(v.X - pointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
						Vector3 vA2 = new Vector3(v.X, v.Y + pointSize / halfPresentationParametersBackBufferHeight, v.Z);
						Vector3 vB1 = new Vector3(v.X + pointSize / halfPresentationParametersBackBufferWidth, v.Y, v.Z);
						Vector3 vB2 = new Vector3(v.X, v.Y - pointSize / halfPresentationParametersBackBufferHeight, v.Z);

						line.DrawTransform(new Vector3[] {
														 vA1,
														 vA2,
														 vB1,
														 vB2,
														 vA1},
							Matrix.Identity, pointVertexColor);
					}
				}
			}
			line.End();
			// Draws pointVertices.Length / 2 separate lines, two per point, with lighting switched
			// off and restored afterwards; the vertex format matches TransformedColored, so
			// positions are taken as pixels.
			if (!drawEndPointsOnly && pointVertices.Length > 1)
			{
				bool oldLighting = window.device.RenderState.Lighting;
				window.device.RenderState.Lighting = false;
				window.device.VertexFormat = VertexFormats.Transformed | VertexFormats.Diffuse;
				window.device.DrawUserPrimitives(
					Microsoft.DirectX.Direct3D.PrimitiveType.LineList, pointVertices.Length / 2, pointVertices);
				window.device.RenderState.Lighting = oldLighting;
			}
		}

		public void DrawCurve()
		{
			DrawCurve(this);
		}

		/// <summary>
		/// Draws each segment as its own Line strip from its projected vPts; in a perspective view
		/// a point with negative view-space Z has its projected coordinates negated.
		/// </summary>
		public void DrawCurve_Old(Curve curve)
		{
			Microsoft.DirectX.Direct3D.Line line = curve.curveHolder.GetDrawLine();
			AbstractGraphicWindow window = curve.curveHolder.GetGraphicWindow();
			Matrix mat = curve.curveHolder.GetCurveHoldingMatrix();
			Matrix matP = mat * window.matView * window.matProj;
			int color;
			if (curve.curveHolder.IsFirstCurve(curve))
			{
				color = (curve.highLightingCurveLine) ? (curveLineHighLightColor) : (curveLineColor);
			}
			else
			{
				color = (curve.highLightingCurveLine) ? (curveLineHighLightColorSecond) : (curveLineColorSecond);
			}
			foreach (CubicCurveSegment segment in curve.segments)
			{
				line.Begin();
				Vector3[] lineV = new Vector3[segment.vPts.Length];
				for (int i = 0; i < segment.vPts.Length; i++)
				{
					Vector3 pos;					
					pos = Vector3.TransformCoordinate(segment.vPts[i],
						mat * window.matView);
					lineV[i] = Vector3.TransformCoordinate(pos, window.matProj);
					if (float.IsInfinity(lineV[i].X) || float.IsNaN(lineV[i].X) ||
						float.IsInfinity(lineV[i].Y) || float.IsNaN(lineV[i].Y)
						|| float.IsInfinity(lineV[i].Z) || float.IsNaN(lineV[i].Z))
					{
						lineV[i].X = 0;
						lineV[i].Y = 0;
						lineV[i].Z = -1000f;
					}

					if (pos.Z < 0 && !window.orthographicView)
					{
						lineV[i] = -lineV[i];
					}
				}
				line.DrawTransform(lineV, Matrix.Identity, color);
				line.End();
			}
		}

		/// <summary>
		/// Fills lineVertices with every segment's vPts and draws them as one line strip with the
		/// device world transform set to the holder matrix, so the positions stay in curve space.
		/// Miscellaneous curves draw in lime, the holder's first curve in orange or yellow when
		/// highlighted, and others in green or green-yellow.
		/// </summary>
		public void DrawCurve(Curve curve)
		{
			AbstractGraphicWindow window = curve.curveHolder.GetGraphicWindow();
			Matrix mat = curve.curveHolder.GetCurveHoldingMatrix();
			int color;
			if (isMiscCurve)
			{
				color = curveLineColorMisc;
			}
			else if (curve.curveHolder.IsFirstCurve(curve))
			{
				color = (curve.highLightingCurveLine) ? (curveLineHighLightColor) : (curveLineColor);
			}
			else
			{
				color = (curve.highLightingCurveLine) ? (curveLineHighLightColorSecond) : (curveLineColorSecond);
			}
			// The buffer is filled only on the first render target, or on every call for
			// miscellaneous curves; later targets redraw what the first one stored.
			if (window.renderingFirstRenderTarget || isMiscCurve)
			{
				Matrix inverseCurveHolderMatrix = Matrix.Invert(mat);
				int offset = 0;
				foreach (CubicCurveSegment segment in curve.segments)
				{
					Vector3[] lineV = new Vector3[segment.vPts.Length];
					for (int i = 0; i < segment.vPts.Length; i++)
					{
						Vector3 pos = segment.vPts[i];
						if (offset < lineVertices.Length)
						{
							// Miscellaneous curves are moved to world space, shifted by the window
							// and moved back with the inverse matrix, so the world transform set
							// below places them at the shifted world position.
							if (isMiscCurve)
							{
								pos = Vector3.TransformCoordinate(pos, mat);
								pos = window.GetViewShiftedPos(1.0f, pos);
								pos = Vector3.TransformCoordinate(pos, inverseCurveHolderMatrix);
							}
							lineVertices[offset].SetPosition(pos);
							lineVertices[offset].Color = color;
						}
						offset++;
					}
				}
			}
			// One strip joins all segments in order, drawing lineVertices.Length - 1 lines;
			// afterwards lighting is restored but the world transform is left set to mat.
			if (lineVertices.Length > 1)
			{
				bool oldLighting = window.device.RenderState.Lighting;
				window.device.RenderState.Lighting = false;
				window.device.Transform.World = mat;
				window.device.VertexFormat = VertexFormats.Position | VertexFormats.Diffuse;
				window.device.DrawUserPrimitives(
					Microsoft.DirectX.Direct3D.PrimitiveType.LineStrip, lineVertices.Length - 1, lineVertices);
				window.device.RenderState.Lighting = oldLighting;
			}
		}
	}
}
