/*
 * Hit-tests the mouse against a curve drawn on screen, and rebuilds a curve animation from a
 * stream; the two static methods work independently. FindMouseOverPosition projects each cubic
 * segment's sampled points into pixels through the character's frame and the window's view and
 * projection. It then measures the mouse against every visible chord and reports the nearest place
 * as a fraction of the curve's length. SetSpecialAnimationData reads an XML DataSet of three
 * tables and builds curve actions first, then vertex actions grouped per curve, then steps. That
 * order matters because each later table points into the earlier ones by index.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using Microsoft.DirectX;

namespace LanlaNor
{
    public partial class CurveCharacter : Character, ICurveHolder
    {
        /// <summary>Pixels from the drawn curve within which the cursor counts as over it.</summary>
        private const float MouseOverPixelRange = 6f;

        /// <summary>
        /// Finds the point of the curve drawn nearest to mousePt on screen: its place along the curve
        /// (0 at the start, 1 at the end) and its distance in pixels. True when that distance is
        /// within a few pixels.
        /// </summary>
        public static bool FindMouseOverPosition(CurveCharacter curveCharacter, int curveIndex, Point mousePt,
            out float lengthFromCurveStartPoint, out float dist)
        {
            // A false return keeps these values: place 0 and distance MaxValue.
            lengthFromCurveStartPoint = 0f;
            dist = float.MaxValue;

            Curve curve = curveCharacter.GetCurve(curveIndex);
            if (curve == null || curve.points.Count < 2 || curve.segments.Count == 0)
            {
                return false;
            }
            AbstractGraphicWindow window = curveCharacter.graphicWindow;
            // Segment points are in the space of the first child frame when there is one, else the
            // root; its combined transform times view and projection maps them to normalized
            // device coordinates.
            FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
            Matrix toScreen = boneInModelingSpace.CombinedTransformationMatrix * window.matView * window.matProj;
            // Half sizes turn -1..1 into pixels with Y flipped: on an 800 by 600 window, (0.5,
            // 0.5) lands at (600, 150).
            float halfWidth = window.PresentationParameterWidth / 2f;
            float halfHeight = window.PresentationParameterHeight / 2f;
            Vector2 mouse = new Vector2(mousePt.X, mousePt.Y);

            for (int i = 0; i < curve.segments.Count; i++)
            {
                CubicCurveSegment segment = (CubicCurveSegment)curve.segments[i];
                Vector2[] pts = new Vector2[segment.vPts.Length];
                bool[] inFront = new bool[segment.vPts.Length];
                for (int j = 0; j < segment.vPts.Length; j++)
                {
                    Vector3 v = Vector3.TransformCoordinate(segment.vPts[j], toScreen);
                    // Depth outside 0..1 marks a point behind the eye or past the far plane; any
                    // chord touching such a point is skipped.
                    inFront[j] = v.Z >= 0f && v.Z <= 1f && !float.IsNaN(v.X) && !float.IsNaN(v.Y);
                    pts[j] = new Vector2(halfWidth + v.X * halfWidth, halfHeight - v.Y * halfHeight);
                }
                for (int j = 0; j < pts.Length - 1; j++)
                {
                    if (!inFront[j] || !inFront[j + 1])
                    {
                        continue;
                    }
                    Vector2 along = pts[j + 1] - pts[j];
                    float lengthSq = Vector2.Dot(along, along);
                    // t is where the mouse projects onto the chord, clamped to the chord's ends; a
                    // zero-length chord uses its start. Chord (0,0)-(10,0) and mouse (4,3) give t
                    // 0.4 and d 3.
                    float t = lengthSq > 0f ? Vector2.Dot(mouse - pts[j], along) / lengthSq : 0f;
                    t = Math.Max(0f, Math.Min(1f, t));
                    float d = (mouse - pts[j] - new Vector2(along.X * t, along.Y * t)).Length();
                    if (d < dist)
                    {
                        dist = d;
                        // segLengths[i - 1] is added as the length before segment i, so the place
                        // counts along the whole curve.
                        float length = CubicCurveSegment.GetInSegmentLength(segment, j, t) + (i > 0 ? curve.segLengths[i - 1] : 0f);
                        // A curve of zero total length reports place 0 instead of dividing by
                        // zero.
                        lengthFromCurveStartPoint = curve.TotalLength == 0f ? 0f : length / curve.TotalLength;
                    }
                }
            }
            // With no visible chord, dist stays MaxValue, so the result is false.
            return dist <= MouseOverPixelRange;
        }

        /// <summary>
        /// Reads back what GetAnimationSepecialDataSetStream wrote: the curve actions in order, each
        /// curve's vertex actions in row order, and each vertex action's steps.
        /// </summary>
        private static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction,
            out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            txUser = null;
            txCharacterGuid = null;
            txMeshGuid = null;

            CurveCharacter character = (CurveCharacter)characterIn;
            CurveCharacterAnimation action = (CurveCharacterAnimation)boneAction;
            DataSet dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
            // The stream is rewound before reading; IgnoreSchema keeps the tables built for this
            // type name and drops any schema found in the stream.
            st.Position = 0;
            dataSet.ReadXml(st, XmlReadMode.IgnoreSchema);

            action.curveActionObject = new CurveActionObject(action);
            // One list per curve action, in row order, gathers vertex actions before they become
            // arrays.
            ArrayList vertexActionsPerCurve = new ArrayList();
            foreach (DataRow curveActionRow in dataSet.Tables["CurveActionTable"].Rows)
            {
                CurveAction curveAction = new CurveAction(action);
                curveAction.isCurveEnclosed = (bool)curveActionRow["IsEnclosed"];
                curveAction.isCurveAutoNatralizing = (bool)curveActionRow["IsAutoNatralizing"];
                action.curveActionObject.curveActions.Add(curveAction);
                vertexActionsPerCurve.Add(new ArrayList());
            }
            // CurveIndex picks the curve by its row position; a vertex action's array index is its
            // order among the rows with that CurveIndex.
            foreach (DataRow vertexActionRow in dataSet.Tables["CurveVertexActionTable"].Rows)
            {
                CurveVertexAction vertexAction = new CurveVertexAction(action);
                vertexAction.curveAttachToIndex = (int)vertexActionRow["CurveAttachToIndex"];
                ((ArrayList)vertexActionsPerCurve[(int)vertexActionRow["CurveIndex"]]).Add(vertexAction);
            }
            for (int i = 0; i < action.curveActionObject.curveActions.Count; i++)
            {
                ArrayList vertexActions = (ArrayList)vertexActionsPerCurve[i];
                if (vertexActions.Count > 0)
                {
                    ((CurveAction)action.curveActionObject.curveActions[i]).curveVertexActions =
                        (CurveVertexAction[])vertexActions.ToArray(typeof(CurveVertexAction));
                }
            }
            // Steps come last because they find their vertex action by CurveIndex and VertexIndex
            // in the arrays built above.
            foreach (DataRow stepRow in dataSet.Tables["CurveVertexActionStepTable"].Rows)
            {
                CurveAction curveAction = (CurveAction)action.curveActionObject.curveActions[(int)stepRow["CurveIndex"]];
                CurveVertexAction vertexAction = curveAction.curveVertexActions[(int)stepRow["VertexIndex"]];
                CubicPoint point = new CubicPoint(
                    new Vector3((float)stepRow["vPosX"], (float)stepRow["vPosY"], (float)stepRow["vPosZ"]),
                    new Vector3((float)stepRow["inTangentX"], (float)stepRow["inTangentY"], (float)stepRow["inTangentZ"]),
                    new Vector3((float)stepRow["outTangentX"], (float)stepRow["outTangentY"], (float)stepRow["outTangentZ"]));
                CurveVertexActionStep step = new CurveVertexActionStep(vertexAction, point);
                step.curveAttachingPos = (float)stepRow["curveAttachingPos"];
                step.timeScaleReading = (int)stepRow["TimeScaleReading"];
                step.softingStart = (bool)stepRow["SoftingStart"];
                step.softingFinish = (bool)stepRow["SoftingFinish"];
                step.smothStart = (bool)stepRow["SmothStart"];
                step.smothFinish = (bool)stepRow["SmothFinish"];
                step.softTf = (float)stepRow["SoftTf"];
                step.softTfm = (float)stepRow["SoftTfm"];
                step.softTr = (float)stepRow["SoftTr"];
                step.softTrm = (float)stepRow["SoftTrm"];
                vertexAction.steps.Add(step);
            }
            // Only the DataSet is disposed; st stays open.
            dataSet.Dispose();
        }
    }
}
