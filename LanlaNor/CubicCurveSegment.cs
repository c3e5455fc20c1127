namespace LanlaNor 
{
    using Microsoft.DirectX;

    /// <summary>
    /// A class that represents a cubic, Bezier segment in 3D space
    /// </summary>
    public class CubicCurveSegment
    {
        ///<summary>point1 and point2 represent the endpoints of this cubic curve. The
        /// endpoints are used to compute the tangent handle locations for point1 and point2.
        /// These handles are used to compute the cubic's A, B, C, and D.</summary>
        public CubicPoint point1, point2;

        private Vector3 D = new Vector3();
        private Vector3 C = new Vector3();
        private Vector3 A = new Vector3();
        private Vector3 B = new Vector3();

        /// <summary>these points are points along the cubic that have been precomputed. These points are used
        /// to compute and store the distances along the cubic.</summary>
        public Vector3[] vPts;

        /// <summary>
        /// cumulative lengths from the start of the curve to the end of each sub-segment.
        /// </summary>
        private float[] subSegLengths;

        /// <summary>
        /// Gets the absolute distance along a cubic curve (well, gets the distance from the beginning of
        /// the curve, but inside the "sub-portion" at subSegIndex) from the supplied
        /// advancePos. advancePos must be between 0.0 and 1.0 - it is the relative distance along the element
        /// at subSegIndex.
        /// </summary>
        /// <param name="cubicCurveSegment"></param>
        /// <param name="subSegIndex"></param>
        /// <param name="advancePos"></param>
        /// <returns></returns>
        public static float GetInSegmentLength(CubicCurveSegment cubicCurveSegment, int subSegIndex, float advancePos)
        {
            // Interpolates linearly inside one sub-segment, e.g. with lengths [2, 5] at index 1
            // and advancePos 0.5, this gives 2 + 0.5 * 3 = 3.5.
            return (subSegIndex > 0 ? cubicCurveSegment.subSegLengths[subSegIndex - 1] : 0.0f) +
                advancePos * (cubicCurveSegment.subSegLengths[subSegIndex] - (subSegIndex > 0 ? cubicCurveSegment.subSegLengths[subSegIndex - 1] : 0.0f));
        }

        /// <summary>
        /// This function computes all the dynamic variables for the given
        /// curve segment. If lineList is true, then the out-tangent for the begining
        /// point and the incoming tangent for the end point will be assumed have zero-length. This
        /// causes them to lose their affect on the computation of A, B, C, and D (which results in
        /// this cubic segment being rendered as a line segment).
        /// </summary>
        /// <param name="cubicCurveSegment"></param>
        /// <param name="lineList"></param>
        /// <returns></returns>
        public static float ComputeData(CubicCurveSegment cubicCurveSegment, bool lineList)
        {
            cubicCurveSegment.point1 = cubicCurveSegment.point1;
            cubicCurveSegment.point2 = cubicCurveSegment.point2;

            Vector3 p0 = cubicCurveSegment.point1.vPos;
            Vector3 p1 = cubicCurveSegment.point1.outTangent;
            if (lineList)
            {
                // With a zero tangent at both ends, the derivative vanishes at the endpoints and
                // the points stay on the straight line from p0 to p2.
                p1 = Vector3.Empty;
            }
            Vector3 p2 = cubicCurveSegment.point2.vPos;
            Vector3 p3 = cubicCurveSegment.point2.inTangent;
            if (lineList)
            {
                p3 = Vector3.Empty;
            }

            cubicCurveSegment.D = p0;
            cubicCurveSegment.C = p1;
            // Hermite coefficients: the curve passes through p0 at t=0 and p2 at t=1, with
            // derivative p1 at t=0 and p3 at t=1.
            cubicCurveSegment.A = 2 * (p0 - p2) + p1 + p3;
            cubicCurveSegment.B = 3 * (p2 - p0) - 2 * p1 - p3;

            // Twenty samples give 19 sub-segments; the lengths are a chord approximation, so more
            // samples give a closer arc length.
            Vector3[] vPoints = new Vector3[20];
            for (int i = 0; i < vPoints.Length; i++)
            {
                // t runs evenly from 0 to 1 inclusive, e.g. i=19 gives t=1 and the sample equals
                // p2.
                float t = (float)i / (float)(vPoints.Length - 1);
                vPoints[i] = cubicCurveSegment.A * (t * t * t) +
                    cubicCurveSegment.B * (t * t) +
                    cubicCurveSegment.C * t +
                    cubicCurveSegment.D;
            }

            cubicCurveSegment.vPts = vPoints;
            cubicCurveSegment.subSegLengths = new float[vPoints.Length - 1];
            for (int j = 0; j < cubicCurveSegment.subSegLengths.Length; j++)
            {
                // Each entry is cumulative, so entries never decrease and the last one holds the
                // whole chord length of the segment.
                cubicCurveSegment.subSegLengths[j] = (cubicCurveSegment.vPts[j + 1] - cubicCurveSegment.vPts[j]).Length() + (j > 0 ?
                    cubicCurveSegment.subSegLengths[j - 1] : 0.0f);
            }

            // Returns the total approximate length; GetPoint, GetInSegmentLength and Clone read
            // arrays that exist only after this call.
            return cubicCurveSegment.subSegLengths[cubicCurveSegment.subSegLengths.Length - 1];
        }
        /// <summary>
        /// Creates a cubic from the supplied endpoints.
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        public CubicCurveSegment(CubicPoint point1, CubicPoint point2)
        {
            this.point1 = point1;
            this.point2 = point2;
        }

        /// <summary>
        /// Makes a copy of this cubic segment - note that point1 and point2 must already have been cloned.
        /// </summary>
        /// <returns></returns>
        public CubicCurveSegment Clone()
        {
            // The new segment shares the same point1 and point2 references, so the caller must
            // pass or set already-cloned points.
            CubicCurveSegment newSeg = new CubicCurveSegment(point1, point2);

            newSeg.D = this.D;
            newSeg.C = this.C;
            newSeg.A = this.A;
            newSeg.B = this.B;
            // Arrays are copied element by element, so recomputing one segment never changes the
            // other.
            newSeg.vPts = new Vector3[this.vPts.Length];
            for (int i = 0; i < this.vPts.Length; i++)
            {
                newSeg.vPts[i] = this.vPts[i];
            }
            newSeg.subSegLengths = new float[this.subSegLengths.Length];
            for (int i = 0; i < this.subSegLengths.Length; i++)
            {
                newSeg.subSegLengths[i] = this.subSegLengths[i];
            }
            return newSeg;
        }

        /// <summary>
        /// Computes a position and associated tangent along the cubic for the demand length.
        /// </summary>
        /// <param name="lengthFromStartPoint"></param>
        /// <param name="vPosition"></param>
        /// <param name="vTangent"></param>
        public void GetPoint(float lengthFromStartPoint, out Vector3 vPosition, out Vector3 vTangent)
        {
            Vector3 vTangentDT;
            GetPoint(lengthFromStartPoint,
                out vPosition, out vTangent, out vTangentDT);
        }

        /// <summary>
        /// Computes a position, tangent (first derivative), and "tangent at a distance"
        /// (second derivative) for the demand length.
        /// </summary>
        /// <param name="lengthFromStartPoint"></param>
        /// <param name="vPosition"></param>
        /// <param name="vTangent"></param>
        /// <param name="vTangentDT"></param>
        public void GetPoint(float lengthFromStartPoint, out Vector3 vPosition,
            out Vector3 vTangent, out Vector3 vTangentDT)
        {
            // Outputs get defaults first because C# requires every out parameter to be assigned on
            // every return path.
            vPosition = Vector3.Empty;
            vTangent = Vector3.Empty;
            vTangentDT = Vector3.Empty;

            for (int i = 0; i < subSegLengths.Length; i++)
            {
                // The last sub-segment also takes any length at or past the end, so t then
                // extrapolates beyond 1 along the same cubic.
                if (lengthFromStartPoint < subSegLengths[i] ||
                    i == subSegLengths.Length - 1)
                {
                    // t0 and t1 are the curve parameters at the two samples bounding sub-segment
                    // i.
                    float t0 = (float)i / (float)(vPts.Length - 1);
                    float t1 = (float)(i + 1) / (float)(vPts.Length - 1);
                    float tDerivative = 0.0f;

                    if (i == 0)
                    {
                        tDerivative = lengthFromStartPoint / (subSegLengths[i]);
                    }
                    else
                    {
                        // Fraction of the way through sub-segment i, measured in length; it is 0
                        // at its start and 1 at its end.
                        tDerivative = (lengthFromStartPoint - subSegLengths[i - 1]) /
                            (subSegLengths[i] - subSegLengths[i - 1]);
                    }

                    // Maps that fraction linearly onto the sub-segment's t range, e.g. i=0 and a
                    // fraction of 0.5 give t = 0.5/19 ≈ 0.026.
                    float t = (float)t0 + tDerivative * (t1 - t0);


                    vPosition = A * (t * t * t) +
                        B * (t * t) +
                        C * t +
                        D;
                    // Derivative with respect to t, not arc length, so its magnitude varies along
                    // the curve; normalize it to get a direction.
                    vTangent = 3 * A * (t * t) + 2 * B * t + C;
                    // Second derivative with respect to t; for a line segment built with zero
                    // tangents it points along the line and carries no bending.
                    vTangentDT = 6 * A * t + 2 * B;
                    return;
                }
            }

            vPosition = point2.vPos;
            vTangent = point2.outTangent;
        }
    }
}
