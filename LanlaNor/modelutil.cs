/*
 * Welds mesh vertices that lie within a per-axis distance threshold, then keeps edges, polygons
 * and each vertex's smooth and attaching groups consistent. WeldVertices narrows the input with a
 * spatial grid and then runs three strategies in order: pairs joined by a border edge, pairs
 * joined by any edge, and finally any close pair. Each strategy repeats rounds until a round welds
 * nothing or a round cap is reached. Every merge is first checked by VertexWeldInfo, which also
 * lists the edges and triangles to collapse, and is then carried out by Weld2Vertices, which
 * removes the welded-away vertex from its component. The generalFlag fields on vertices, edges and
 * polygons are scratch state that many methods here overwrite, so their values do not survive
 * these calls.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    /// <summary>
    /// Holds only static methods; all mesh state they change lives on the BaseVertex, BaseEdge,
    /// BasePolygon and BaseComponent objects handed in.
    /// </summary>
    public class ModelUtil
    {
        /// <summary>
        /// Splits the edges around v into fans, where each consecutive pair of edges shares a
        /// polygon. edgesGroup and polysGroup get one list per fan, in walk order, and
        /// numClosedGroup counts the fans whose walk ended at one of the starting edge's polygons.
        /// Example: a vertex inside a closed surface gives one closed fan. A vertex on a border
        /// gives an open fan whose edge list starts and ends with the border edges.
        /// </summary>
        public static void GetVertexEdgeGroup(BaseVertex v, out ArrayList edgesGroup, out ArrayList polysGroup, out int numClosedGroup)
        {

            // Working copy, so edges can be consumed as they are placed in a fan; v.edges itself
            // is not modified.
            ArrayList workEdgesA = new ArrayList();
            foreach (BaseEdge e in v.edges)
            {
                workEdgesA.Add(e);
            }

            edgesGroup = new ArrayList();
            polysGroup = new ArrayList();
            numClosedGroup = 0;

            // Each outer round builds one fan. Every inner step removes at least one edge, so the
            // loop ends, and each edge lands in exactly one group.
            while (workEdgesA.Count > 0)
            {
                ArrayList edges = new ArrayList();
                ArrayList polys = new ArrayList();

                edgesGroup.Add(edges);
                polysGroup.Add(polys);

                BaseEdge startingEdge = null;
                // Starting from an edge with an open side puts the walk at one end of an open fan,
                // so a single forward walk can reach the other end.
                foreach (BaseEdge e in workEdgesA)
                {
                    // The casts to object make these reference comparisons with null, even if the
                    // types overload ==.
                    if ((object)e.polyA == null || (object)e.polyB == null)
                    {
                        startingEdge = e;
                        break;
                    }
                }

                // if there is no edge with null polyA or polyB, it means the edges are form a closed loop.
                // in that case, we can just use the first one.
                if ((object)startingEdge == null)
                    startingEdge = (BaseEdge)workEdgesA[0];

                // The walk leaves the starting edge through polyA when it has one, otherwise
                // through polyB.
                BasePolygon startingPoly;
                if ((object)startingEdge.polyA != null)
                    startingPoly = startingEdge.polyA;
                else
                    startingPoly = startingEdge.polyB;


                BaseEdge currentEdge = startingEdge;
                BasePolygon connectedPoly = startingPoly;
                bool closedGroup = false;

                // Each step records the current polygon and edge, then looks for another unplaced
                // edge that borders that polygon and crosses to that edge's opposite polygon.
                while (true)
                {
                    polys.Add(connectedPoly);
                    edges.Add(currentEdge);
                    // The edge is removed before the search, so the walk cannot step back onto it.
                    workEdgesA.Remove(currentEdge);

                    BaseEdge attachedEdge = null;
                    BasePolygon attachedPoly = null;
                    foreach (BaseEdge e in workEdgesA)
                    {
                        if (e.polyA == connectedPoly)
                        {
                            attachedEdge = e;
                            attachedPoly = e.polyB;
                            break;
                        }
                        else if (e.polyB == connectedPoly)
                        {
                            attachedEdge = e;
                            attachedPoly = e.polyA;
                            break;
                        }
                    }

                    // No unplaced edge borders the current polygon. If that polygon is one of the
                    // starting edge's sides, the walk has come back to where it began, and the fan
                    // counts as closed. This test also holds on the very first step, because
                    // connectedPoly starts as one of the starting edge's sides.
                    if (attachedEdge == null)
                    {
                        if (startingEdge.polyA == connectedPoly || startingEdge.polyB == connectedPoly)
                        {
                            closedGroup = true;
                            break;
                        }
                        else
                            break;
                    }
                    else if (workEdgesA.Count == 0)
                    {
                        break;
                    }
                    else if (attachedPoly == null)
                    {
                        // The next edge is open on its far side, so it ends an open fan. It is
                        // recorded and consumed but adds no polygon, which leaves an open fan with
                        // one more edge than polygons.
                        edges.Add(attachedEdge);
                        workEdgesA.Remove(attachedEdge);
                        break;
                    }
                    else
                    {
                        // Crosses the shared polygon: the attached edge becomes current, and its
                        // far side becomes the polygon to search from next.
                        currentEdge = attachedEdge;
                        connectedPoly = attachedPoly;
                    }

                }

                if (closedGroup)
                    numClosedGroup++;

            }

        }

        /// <summary>
        /// Reports whether two or more closed fans meet at v, using GetVertexEdgeGroup. The out
        /// lists are the per-fan group lists, that is lists of lists, not a single flat ordering.
        /// Both are set to null when forCheckingOnly is true.
        /// </summary>
        public static bool OrderVertexEgesAndPolys(BaseVertex v, bool forCheckingOnly, out ArrayList orderedEdges, out ArrayList orderedPolys)
        {
            ArrayList workEdgesA = new ArrayList();
            foreach (BaseEdge e in v.edges)
            {
                workEdgesA.Add(e);
            }

            ArrayList edges;
            ArrayList polys;
            int numClosedGroup;

            GetVertexEdgeGroup(v, out edges, out polys, out numClosedGroup);

            if (!forCheckingOnly)
            {
                orderedEdges = edges;
                orderedPolys = polys;
            }
            else
            {
                orderedEdges = null;
                orderedPolys = null;
            }

            // Example: two cones touching tip to tip at v give two closed fans, so this returns
            // true. A single closed fan, or open fans only, returns false.
            if (numClosedGroup > 1)
                return true;

            return false;
        }

        /// <summary>
        /// Runs the weld strategies on a shrinking candidate list and returns true if any of them
        /// merged a pair. massWeld is passed as true whenever more than two candidates remain at
        /// that point, which turns on VertexWeldInfo's stricter neighbourhood checks. The order is
        /// border edges, then any edge, then plain proximity.
        /// </summary>
        public static bool WeldVertices(ArrayList vertices, float threshold, bool ignoreThreshold, bool allowPivotVertex, bool shiftToAvePos)
        {
            bool somethingWelded = false;

            // filter out vertices with no welding potentials.
            vertices = FilterWeldingVerticesByRange(vertices, threshold, ignoreThreshold);

            // Border-edge pairs are welded first. The list is filtered again afterwards because
            // welded-away vertices are gone from it and some survivors may no longer have a
            // partner in range.
            if (WeldVertices_OpenAdj(ref vertices, threshold, ignoreThreshold, allowPivotVertex, vertices.Count > 2, shiftToAvePos))
            {
                somethingWelded = true;
                vertices = FilterWeldingVerticesByRange(vertices, threshold, ignoreThreshold);  
            }

            // Next, pairs joined by any edge, interior edges included, under the same threshold.
            if (WeldVertices_Adj(ref vertices, threshold, ignoreThreshold, allowPivotVertex, vertices.Count > 2, shiftToAvePos))
            {
                somethingWelded = true;
                vertices = FilterWeldingVerticesByRange(vertices, threshold, ignoreThreshold);  
            }

            // Two proximity passes. The first refuses welds that fail the object-division test,
            // and the second allows them, since allowObjectDividing is pass != 0.
            for (int pass = 0; pass < 2; pass++)
            {
                // WeldVertices_General leaves generalFlag set on vertices it welded away or found
                // to have no partner in range. The second pass therefore retries only vertices
                // that had a partner in range but were not merged, together with the vertices that
                // received welds.
                if (pass == 1)
                {
                    ArrayList work = new ArrayList();
                    foreach (BaseVertex v in vertices)
                    {
                        if (!v.generalFlag)
                            work.Add(v);
                    }
                    vertices = work;
                }

                if (WeldVertices_General(vertices, threshold, ignoreThreshold, 
                    allowPivotVertex, vertices.Count > 2, (pass != 0), shiftToAvePos))
                {
                    somethingWelded = true;
                }
            }

            return somethingWelded;
        }

        private static ArrayList FilterWeldingVerticesByRange_Obselete(
            ArrayList vertices, float threshold, bool ignoreThreshold)
        {
            if (ignoreThreshold)
                return vertices;

            foreach (BaseVertex v in vertices)
            {
                v.generalFlag = false;
            }

            for (int pass = 0; pass < vertices.Count; pass++)
            {
                BaseVertex vA = (BaseVertex)vertices[pass];
                bool weldable = false; 

                for (int pass2 = 0; pass2 < vertices.Count; pass2++)
                {
                    BaseVertex vB = (BaseVertex)vertices[pass2];

                    if (vB != vA &&
                        Math.Abs(vA.vPos.X - vB.vPos.X) <= threshold && 
                        Math.Abs(vA.vPos.Y - vB.vPos.Y) <= threshold &&
                        Math.Abs(vA.vPos.Z - vB.vPos.Z) <= threshold)
                    {
                        weldable = true;
                        break;
                    }
                }

                if (!weldable)
                    vA.generalFlag = true;
            }

            ArrayList work = new ArrayList();
            foreach (BaseVertex v in vertices)
            {
                if (!v.generalFlag)
                {
                    work.Add(v);
                }
            }

            return work;

        }

        /// <summary>
        /// Returns the vertices that have at least one other vertex within threshold on every axis,
        /// without comparing every pair. Vertices are bucketed into a box grid over their bounding
        /// box, with at most 30 cells per axis, and only vertices that share a cell are compared.
        /// With ignoreThreshold the input list is returned as is. The result follows grid order,
        /// not input order. generalFlag ends true on each returned vertex and false on the others.
        /// </summary>
        private static ArrayList FilterWeldingVerticesByRange(
            ArrayList vertices, float threshold, bool ignoreThreshold)
        {
            if (ignoreThreshold)
                return vertices;

            // Bounding box of the input positions; its size on each axis sets the grid resolution.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;

            foreach (BaseVertex v in vertices)
            {
                if (minX > v.vPos.X)
                    minX = v.vPos.X;
                if (maxX < v.vPos.X)
                    maxX = v.vPos.X;
                if (minY > v.vPos.Y)
                    minY = v.vPos.Y;
                if (maxY < v.vPos.Y)
                    maxY = v.vPos.Y;
                if (minZ > v.vPos.Z)
                    minZ = v.vPos.Z;
                if (maxZ < v.vPos.Z)
                    maxZ = v.vPos.Z;
            }

            float rangeX = maxX - minX;
            float rangeY = maxY - minY;
            float rangeZ = maxZ - minZ;

            // Cells per axis are ceil(range / threshold), capped at 30 and at least 1. Example:
            // range 10 and threshold 0.45 give 22.2, so 23 cells of about 0.435. Range 10 and
            // threshold 0.3 give 33.3, capped to 30 cells. A zero threshold gives an infinite or
            // NaN ratio, which is treated as 30. A zero range gives one cell.
            int numGrid = 30;
            
            float valx = rangeX / threshold;
            if (float.IsInfinity(valx) || float.IsNaN(valx))
                valx = numGrid;
            int numGridX = numGrid;
            if (valx < numGrid)
                numGridX = (int)valx;
            if (numGridX < valx)
                numGridX++;
            
            if (rangeX == 0 || numGridX == 0)
                numGridX = 1;

            numGridX = Math.Min(numGrid, numGridX);

            // Same rule as the X axis, applied to Y.
            float valy = rangeY / threshold;
            if (float.IsInfinity(valy) || float.IsNaN(valy))
                valy = numGrid;
            int numGridY = numGrid;
            if (valy < numGrid)
                numGridY = (int)valy;
            if (numGridY < valy)
                numGridY++;
            if (rangeY == 0 || numGridY == 0)
                numGridY = 1;

            numGridY = Math.Min(numGrid, numGridY);

            // Same rule again, applied to Z.
            float valz = rangeZ / threshold;
            if (float.IsInfinity(valz) || float.IsNaN(valz))
                valz = numGrid;
            int numGridZ = numGrid;
            if (valz < numGrid)
                numGridZ = (int)valz;
            if (numGridZ < valz)
                numGridZ++;
            if (rangeZ == 0 || numGridZ == 0)
                numGridZ = 1;

            numGridZ = Math.Min(numGrid, numGridZ);

            // Cells can be narrower than threshold, as with 0.435 in the example above. That is
            // why a vertex near a lower boundary can be copied into several cells below its own.
            float gridSizeX = rangeX / numGridX;
            float gridSizeY = rangeY / numGridY;
            float gridSizeZ = rangeZ / numGridZ;

            // Each cell holds the vertices to be compared with each other; one vertex may sit in
            // many cells.
            ArrayList[,,] gridVertices = new ArrayList[numGridX, numGridY, numGridZ];

            for (int i = 0; i < numGridX; i++)
            {
                for (int j = 0; j < numGridY; j++)
                {
                    for (int k = 0; k < numGridZ; k++)
                    {
                        gridVertices[i, j, k] = new ArrayList();
                    }
                }
            }

            foreach (BaseVertex v in vertices)
            {
                int segmentIndexX = 0;
                int extraSegmentIndexX = -1;
                if (numGridX > 1)
                {
                    // Own cell index. It is clamped because the maximum coordinate divides to
                    // exactly numGridX, and that value must fall into the last cell.
                    segmentIndexX = Math.Min(numGridX - 1, (int)((v.vPos.X - minX) / gridSizeX));

                    // when the point is close to the edge, it needs to be in two groups.
                    // because vertices in different groups will not be checked.
                    float minSegmentVal = v.vPos.X - minX - gridSizeX * segmentIndexX;
                    // A vertex within threshold of its cell's lower boundary is also placed in
                    // every cell below, down to the cell holding its position minus threshold.
                    // Pairs that straddle boundaries then still meet in some shared cell. The
                    // extra index holds that lowest cell, and -1 means there is none.
                    if (minSegmentVal <= threshold)
                    {
                        // Example: cell size 0.5, threshold 0.5 and x − minX = 1.2 give own cell
                        // 2, offset 0.2 ≤ 0.5, and extra cell (int)(0.7 / 0.5) = 1, so the vertex
                        // goes into cells 1 and 2. A vertex at 0.9 goes into cells 0 and 1. The
                        // pair, 0.3 apart, meets in cell 1.
                        extraSegmentIndexX = Math.Min(segmentIndexX, Math.Max(0, (int)((v.vPos.X - threshold - minX) / gridSizeX)));
                    }
                }

                // Y and Z use the same placement rule as X. An axis with a single cell always uses
                // index 0 and no extra index.
                int segmentIndexY = 0;
                int extraSegmentIndexY = -1;
                if (numGridY > 1)
                {
                    segmentIndexY = Math.Min(numGridY - 1, (int)((v.vPos.Y - minY) / gridSizeY));
                    float minSegmentVal = v.vPos.Y - minY - gridSizeY * segmentIndexY;
                    if (minSegmentVal <= threshold)
                    {
                        extraSegmentIndexY = Math.Min(segmentIndexY, Math.Max(0, (int)((v.vPos.Y - threshold - minY) / gridSizeY)));
                    }
                }

                int segmentIndexZ = 0;
                int extraSegmentIndexZ = -1;
                if (numGridZ > 1)
                {
                    segmentIndexZ = Math.Min(numGridZ - 1, (int)((v.vPos.Z - minZ) / gridSizeZ));
                    float minSegmentVal = v.vPos.Z - minZ - gridSizeZ * segmentIndexZ;
                    if (minSegmentVal <= threshold)
                    {
                        extraSegmentIndexZ = Math.Min(segmentIndexZ, Math.Max(0, (int)((v.vPos.Z - threshold - minZ) / gridSizeZ)));
                    }
                }

                gridVertices[segmentIndexX, segmentIndexY, segmentIndexZ].Add(v);

                // Every combination of cells between the lowest extra index and the own index on
                // each axis is added, so a pair close on all axes always shares a cell.
                int lowX = (extraSegmentIndexX > -1) ? extraSegmentIndexX : segmentIndexX;
                // With no extra index on an axis, that axis's range is just the vertex's own cell.
                int lowY = (extraSegmentIndexY > -1) ? extraSegmentIndexY : segmentIndexY;
                int lowZ = (extraSegmentIndexZ > -1) ? extraSegmentIndexZ : segmentIndexZ;
                for (int gx = lowX; gx <= segmentIndexX; gx++)
                {
                    for (int gy = lowY; gy <= segmentIndexY; gy++)
                    {
                        for (int gz = lowZ; gz <= segmentIndexZ; gz++)
                        {
                            // The own cell was filled above, so it is skipped here to avoid a
                            // second entry in it.
                            if (gx != segmentIndexX || gy != segmentIndexY || gz != segmentIndexZ)
                                gridVertices[gx, gy, gz].Add(v);
                        }
                    }
                }

            }

            // The flag now means "already accepted". A vertex that appears in several cells is
            // added to the result only once, but an accepted vertex still serves as a partner for
            // the others.
            foreach (BaseVertex v in vertices)
            {
                v.generalFlag = false;
            }

            ArrayList weldingVertices = new ArrayList();

            for (int w = 0; w < numGridX; w++)
            {
                for (int h = 0; h < numGridY; h++)
                {
                    for (int d = 0; d < numGridZ; d++)
                    {
                        for (int pass = 0; pass < gridVertices[w, h, d].Count; pass++)
                        {
                            BaseVertex vA = (BaseVertex)gridVertices[w, h, d][pass];
                            
                            if (!vA.generalFlag)
                            {
                                bool weldable = false;
                                
                                for (int pass2 = 0; pass2 < gridVertices[w, h, d].Count; pass2++)
                                {
                                    BaseVertex vB = (BaseVertex)gridVertices[w, h, d][pass2];

                                    // The test is per axis, a cube with sides of twice the
                                    // threshold, not a Euclidean distance.
                                    if (vB != vA &&
                                        Math.Abs(vA.vPos.X - vB.vPos.X) <= threshold &&
                                        Math.Abs(vA.vPos.Y - vB.vPos.Y) <= threshold &&
                                        Math.Abs(vA.vPos.Z - vB.vPos.Z) <= threshold)
                                    {
                                        weldable = true;
                                        break;
                                    }
                                }

                                if (weldable)
                                {
                                    weldingVertices.Add(vA);

                                    vA.generalFlag = true;
                                }
                            }
                        } // end of for
                        // Each cell is visited once, so its list is emptied right after its scan.
                        gridVertices[w, h, d].Clear();

                    }
                }
            }

            return weldingVertices;
        }

        /// <summary>
        /// Welds pairs of candidates joined by an edge that is open on at least one side and whose
        /// ends are within threshold. Rounds repeat until one welds nothing or the cap is hit. On
        /// return, vertices refers to a new list holding only the candidates that were not welded
        /// away. The component of the first candidate supplies the vertex and edge lists scanned
        /// each round. An empty list returns false at once.
        /// </summary>
        private static bool WeldVertices_OpenAdj(ref ArrayList vertices, float threshold, bool ignoreThreshold,
            bool allowPivotVertex, bool massWeld, bool shiftToAvePos)
        {
            if (vertices.Count == 0)
                return false;

            BaseComponent tempComponent = ((BaseVertex)vertices[0]).component;
            
            bool somethingWelded = false;
            int stackOverflow = 0;
            while (true)
            {
                bool keepLooping = false;

                // generalFlag first marks which component vertices are candidates, so each edge
                // can be tested cheaply for having both ends selected.
                foreach (BaseVertex v in tempComponent.vertices)
                {
                    v.generalFlag = false;
                }
                
                foreach (BaseVertex v in vertices)
                {
                    v.generalFlag = true;
                }

                ArrayList weldingEdges = new ArrayList();

                // An edge qualifies when it is open on a side, both of its ends are candidates,
                // and its ends are within threshold on each axis, or when ignoreThreshold is set.
                foreach (BaseEdge e in tempComponent.edges)
                {
                    if (e.polyA == null || e.polyB == null) // at least one border
                    {
                        if (e.vertA.generalFlag && e.vertB.generalFlag)
                        {

                            if (ignoreThreshold ||
                                (Math.Abs(e.vertA.vPos.X - e.vertB.vPos.X) <= threshold &&
                                Math.Abs(e.vertA.vPos.Y - e.vertB.vPos.Y) <= threshold &&
                                Math.Abs(e.vertA.vPos.Z - e.vertB.vPos.Z) <= threshold))
                            {
                                weldingEdges.Add(e);
                            }
                        }
                    }

                }

                // The flags are then reused with a new meaning: set on a vertex once it has been
                // welded away in this round, which keeps later edges in the round from using it.
                foreach (BaseVertex v in vertices)
                {
                    v.generalFlag = false;
                }

                foreach (BaseEdge e in weldingEdges)
                {
                    // find the vert weight.
                    if (!e.vertA.generalFlag && !e.vertB.generalFlag)
                    {

                        // The direction is fixed: the edge's vertA is merged into its vertB. The
                        // candidate list is passed along so VertexWeldInfo can count selected
                        // neighbours.
                        VertexWeldInfo weldInfo = new VertexWeldInfo(vertices, e.vertA, e.vertB, allowPivotVertex, massWeld);

                        if (weldInfo.canWeldTogether)
                        {
                            // Only vertA is flagged, so vertB can still take part in another weld
                            // in the same round.
                            Weld2Vertices(e.vertA, e.vertB, weldInfo, allowPivotVertex, massWeld, false, false, shiftToAvePos);
                            e.vertA.generalFlag = true;
                            somethingWelded = true;
                            keepLooping = true;

                        }
                    }

                }   // end of edges

                // clean up
                ArrayList work = new ArrayList();
                // The survivors are the candidates that were not welded away in this round.
                foreach (BaseVertex v in vertices)
                {
                    if (!v.generalFlag)
                        work.Add(v);
                }
                vertices.Clear();
                vertices = work;

                // The counter caps the loop. It breaks once stackOverflow exceeds 1000, so at most
                // 1002 rounds run even if welds keep succeeding.
                if (!keepLooping || stackOverflow > 1000)
                    break;

                stackOverflow++;

            } // end of true loop

            return somethingWelded;

        }    

        /// <summary>
        /// Same round structure as WeldVertices_OpenAdj, but any component edge with both ends
        /// selected and within threshold qualifies, so interior edges are collapsed here too.
        /// </summary>
        private static bool WeldVertices_Adj(ref ArrayList vertices, float threshold, bool ignoreThreshold,
            bool allowPivotVertex, bool massWeld, bool shiftToAvePos)
        {
            if (vertices.Count == 0)
                return false;

            BaseComponent tempComponent = ((BaseVertex)vertices[0]).component;
                        
            bool somethingWelded = false;
            int stackOverflow = 0;
            while (true)
            {
                bool keepLooping = false;

                foreach (BaseVertex v in tempComponent.vertices)
                {
                    v.generalFlag = false;
                }

                foreach (BaseVertex v in vertices)
                {
                    v.generalFlag = true;
                }

                ArrayList weldingEdges = new ArrayList();

                foreach (BaseEdge e in tempComponent.edges)
                {
                    // Unlike the open-edge variant, there is no test for a null polygon side here.
                    if (e.vertA.generalFlag && e.vertB.generalFlag)
                    {

                        if (ignoreThreshold ||
                            (Math.Abs(e.vertA.vPos.X - e.vertB.vPos.X) <= threshold &&
                            Math.Abs(e.vertA.vPos.Y - e.vertB.vPos.Y) <= threshold &&
                            Math.Abs(e.vertA.vPos.Z - e.vertB.vPos.Z) <= threshold))
                        {
                            weldingEdges.Add(e);
                        }
                    }

                }

                foreach (BaseVertex v in vertices)
                {
                    v.generalFlag = false;
                }

                // As in the open-edge variant, the edge's vertA merges into vertB and only vertA
                // is then excluded for the rest of the round.
                foreach (BaseEdge e in weldingEdges)
                {
                    // find the vert weight.
                    if (!e.vertA.generalFlag && !e.vertB.generalFlag)
                    {

                        VertexWeldInfo weldInfo = new VertexWeldInfo(vertices, e.vertA, e.vertB, allowPivotVertex, massWeld);

                        if (weldInfo.canWeldTogether)
                        {
                            Weld2Vertices(e.vertA, e.vertB, weldInfo, allowPivotVertex, massWeld, false, false, shiftToAvePos);
                            e.vertA.generalFlag = true;
                            somethingWelded = true;
                            keepLooping = true;
                        }
                    }

                }

                // clean up
                ArrayList work = new ArrayList();
                foreach (BaseVertex v in vertices)
                {
                    if (!v.generalFlag)
                        work.Add(v);
                }
                vertices.Clear();
                vertices = work;

                if (!keepLooping || stackOverflow > 1000)
                    break;

                stackOverflow++;

            } // end of true loop

            return somethingWelded;
                       
        }        

        /// <summary>
        /// Welds candidates by proximity alone; no edge between them is required. Each round scans
        /// pairs in list order. For each unflagged vA, the first later unflagged vB in range that
        /// VertexWeldInfo accepts receives vA. vA is flagged once it is welded away or once no
        /// candidate is in range at all, and flagged vertices are skipped in later rounds. Rounds
        /// repeat until one welds nothing, under the same cap as the other strategies. The list
        /// itself is not shortened.
        /// </summary>
        public static bool WeldVertices_General(ArrayList vertices, float threshold, bool ignoreThreshold,
            bool allowPivotVertex, bool massWeld, bool allowObjectDividing, bool shiftToAvePos)
        {
            if (vertices.Count == 0)
                return false;

            foreach (BaseVertex v in vertices)
            {
                v.generalFlag = false;
            }

            bool somethingWelded = false;
            int stackOverflow = 0;
            while (true)
            {
                bool keepLooping = false;

                for (int pass = 0; pass < vertices.Count; pass++)
                {
                    BaseVertex vA = (BaseVertex)vertices[pass];

                    if (!vA.generalFlag)
                    {

                        bool isolated = true;

                        // Only later entries are scanned as partners, because earlier ones have
                        // already had their turn as vA.
                        for (int pass2 = pass + 1; pass2 < vertices.Count; pass2++)
                        {
                            BaseVertex vB = (BaseVertex)vertices[pass2];

                            if (!vB.generalFlag)
                            {

                                if (ignoreThreshold ||
                                    (Math.Abs(vA.vPos.X - vB.vPos.X) <= threshold &&
                                    Math.Abs(vA.vPos.Y - vB.vPos.Y) <= threshold &&
                                    Math.Abs(vA.vPos.Z - vB.vPos.Z) <= threshold))
                                {
                                    // vA counts as isolated only when no candidate is in range at
                                    // all. A pair that VertexWeldInfo refuses still clears
                                    // isolated and leaves vA unflagged, so it is tried again in a
                                    // later round.
                                    isolated = false;
                                    VertexWeldInfo weldInfo = new VertexWeldInfo(vertices, vA, vB, allowPivotVertex, massWeld);

                                    if (weldInfo.canWeldTogether)
                                    {
                                        bool flag_objDivision = false;

                                        // Object-division test: for each neighbour n reached from
                                        // vA by an edge e that does not go to vB, if n also has an
                                        // edge e2 to vB, and e and e2 have no polygon slot in
                                        // common, the weld is refused. A null slot compared with a
                                        // null slot counts as common, so two border edges into n
                                        // do not trigger it.
                                        if (!allowObjectDividing)
                                        {                                            

                                            foreach (BaseEdge e in vA.edges)
                                            {
                                                if (e.vertA != vB && e.vertB != vB)
                                                {
                                                    BaseVertex neighborVertex = (e.vertA != vA) ? e.vertA : e.vertB;

                                                    foreach (BaseEdge e2 in neighborVertex.edges)
                                                    {
                                                        if (e2.vertA == vB || e2.vertB == vB)
                                                        {
                                                            if (e2.polyA != e.polyA && e2.polyA != e.polyB &&
                                                                e2.polyB != e.polyA && e2.polyB != e.polyB)
                                                            {
                                                                flag_objDivision = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }

                                                if (flag_objDivision)
                                                    break;
                                            } 
                                            
                                        }

                                        // A refused pair ends the partner scan for this vA in this
                                        // round without flagging it. vA is therefore retried in
                                        // later rounds and in the pass that allows division.
                                        if (flag_objDivision)
                                            break;

                                        somethingWelded = true;
                                        keepLooping = true;
                                        // Flagged before welding because Weld2Vertices removes vA
                                        // from its component while vA stays in this list, where it
                                        // must be skipped from now on.
                                        vA.generalFlag = true;
                                        Weld2Vertices(vA, vB, weldInfo, allowPivotVertex, massWeld, false, false, shiftToAvePos);
                                        break;
                                    }
                                }
                            }
                        }

                        if (isolated)
                            vA.generalFlag = true;
                    }
                }

                // Same cap as the other strategies: at most 1002 rounds.
                if (!keepLooping || stackOverflow > 1000)
                    break;

                stackOverflow++;

            } // end of true loop

            return somethingWelded;
        }

        /// <summary>
        /// Runs the full VertexWeldInfo checks for one pair without merging anything. No candidate
        /// list is passed, so the massWeld exception that re-allows small selections cannot apply.
        /// A null vertex returns false.
        /// </summary>
        public static bool Is2VerticesWeldable(BaseVertex vertA, BaseVertex vertB, 
            bool allowPivotVertex, bool massWeld)
        {
            if (vertA == null || vertB == null)
                return false;

            VertexWeldInfo weldInfo = new VertexWeldInfo(null, vertA, vertB, allowPivotVertex, massWeld);
            return weldInfo.canWeldTogether;
        }

        /// <summary>
        /// Public entry point. The weld info is built inside from the two vertices. symmetryWelding
        /// and assignAttachingSmoothGroup are chosen by the caller, while the internal strategies
        /// always pass false for both.
        /// </summary>
        public static bool Weld2Vertices(BaseVertex weldingVertex, BaseVertex weldToVertex,
            bool allowPivotVertex, bool massWeld, 
            bool symmetryWelding, bool assignAttachingSmoothGroup, bool shiftToAvePos)
        {
            return Weld2Vertices(weldingVertex, weldToVertex, null,
                allowPivotVertex, massWeld, 
                symmetryWelding, assignAttachingSmoothGroup, shiftToAvePos);
        }
        
        /// <summary>
        /// Merges weldingVertex into weldToVertex and returns true. It returns false without
        /// changes when either vertex is null or the pair is refused. Steps in order: repoint
        /// polygons and edges from weldingVertex, drop weldingVertex from the component, remove the
        /// common edges, collapse duplicate edge pairs and their triangles, merge smooth and
        /// attaching groups, then optionally move weldToVertex to the midpoint. weldingVertex is
        /// discarded, but its group lists and position are still read in the later steps.
        /// </summary>
        private static bool Weld2Vertices(BaseVertex weldingVertex, BaseVertex weldToVertex,
            VertexWeldInfo weldInfo, 
            bool allowPivotVertex, bool massWeld,
            bool symmetryWelding, bool assignAttachingSmoothGroup, bool shiftToAvePos)
        {
            if (weldingVertex == null || weldToVertex == null)
                return false;

            if (weldInfo == null)
            {
                weldInfo = new VertexWeldInfo(null, weldingVertex, weldToVertex, allowPivotVertex, massWeld);
            }

            if (!weldInfo.canWeldTogether)
            {
                return false;
            }

            // Only weldingVertex's component is edited. The code does not check that weldToVertex
            // belongs to the same one.
            BaseComponent tempComponent = weldingVertex.component;

            ArrayList bridgePolysA = null;
            ArrayList bridgePolysB = null;

            // Bridge polygons are the side polygons of edges that directly join the two vertices.
            // They exist only when there are such common edges.
            if (weldInfo.commonEdges != null)
            {
                bridgePolysA = weldInfo.bridgePolysA;
                bridgePolysB = weldInfo.bridgePolysB;
            }
            
            // Polygons are found through weldingVertex's smooth groups, so each polygon reached
            // this way has its first weldingVertex slot changed to weldToVertex.
            ArrayList affectedPolys = BaseVertex.GetAllPolysFromSmoothGroups(weldingVertex);

            foreach (BasePolygon p in affectedPolys)
            {
                // traverse all polys of vertex A
                // assign vertA to all polygons vertices.

                // if any of the affected polys contains both A and B vertices
                // it will be deleted, so do not assign vertexB to it.

                if ((weldInfo.commonEdges == null) ||
                    (!bridgePolysA.Contains(p) && !bridgePolysB.Contains(p)))
                {
                    for (int pass = 0; pass < p.vertices.Length; pass++)
                    {
                        if (p.vertices[pass] == weldingVertex)
                        {
                            p.vertices[pass] = weldToVertex;
                            break;
                        }
                    }
                }
            }

            // Every edge of weldingVertex except the common ones is repointed to weldToVertex
            // while its other end stays put. An edge A–C therefore becomes B–C and may duplicate
            // an existing B–C; such pairs are removed by the weldingEdges step below.
            foreach (BaseEdge e in weldingVertex.edges)
            {
                if (weldInfo.commonEdges == null ||
                    !weldInfo.commonEdges.Contains(e))
                {
                    if (e.vertA == weldingVertex)
                        e.vertA = weldToVertex;
                    else
                        e.vertB = weldToVertex;

                    // because vertA was not deleted yet
                    // vert edges needs to be reassigned for proper deletion later.
                    BaseVertex.AddEdge(weldToVertex, e);
                }
            }

            // all edges should be reassigned before the vertex deletion
            tempComponent.vertices.Remove(weldingVertex);

            // Triangles erased in the duplicate-edge step are collected so that their entries can
            // be removed from both vertices' groups later.
            ArrayList removedPolys = new ArrayList();

            if (weldInfo.commonEdges != null)
            {

                // Each common edge is removed from weldToVertex's edge list and from the
                // component. Triangle side polygons are left for the duplicate-edge step, which
                // erases them.
                for (int pass = 0; pass < weldInfo.commonEdges.Count; pass++)
                {
                    BaseEdge e = (BaseEdge)weldInfo.commonEdges[pass];

                    // drop all edges
                    BaseVertex.RemoveEdge(weldToVertex, e);
                    tempComponent.edges.Remove(e);

                    // edges are reassigned by the fillingPolys.

                    BasePolygon fillingPolyA = (BasePolygon)weldInfo.bridgePolysA[pass];
                    // A side polygon with more than three edges loses the common edge and rebuilds
                    // its vertex list from the remaining edges. Example: quad A-B-C-D welding A
                    // into B keeps B–C, C–D and the repointed D–B, which leaves triangle B-C-D.
                    if (fillingPolyA != null && fillingPolyA.edges.Length > 3)
                    {
                        BasePolygon.RemoveEdge(fillingPolyA, e);
                        BasePolygon.SetVerticesBaseOnEdges(fillingPolyA);
                    }

                    BasePolygon fillingPolyB = (BasePolygon)weldInfo.bridgePolysB[pass];
                    if (fillingPolyB != null && fillingPolyB.edges.Length > 3)
                    {
                        BasePolygon.RemoveEdge(fillingPolyB, e);
                        BasePolygon.SetVerticesBaseOnEdges(fillingPolyB);
                    }

                }
            }

            if (weldInfo.weldingEdgesA != null && weldInfo.weldingEdgesA.Count > 0)
            {
                // Each pair holds the edge to erase, the one that touched weldingVertex, and the
                // parallel edge to keep; after repointing, both join weldToVertex to the same
                // third vertex. Example: welding A into B across triangle A-B-C, edge A–C became
                // B–C, duplicating the kept B–C. The triangle is erased, and the kept edge takes
                // over the polygon that lay beyond the erased edge.
                for (int pass = 0; pass < weldInfo.weldingEdgesA.Count; pass++)
                {
                    BaseEdge eraseEdge = (BaseEdge)weldInfo.weldingEdgesA[pass];
                    BaseEdge keepingEdge = (BaseEdge)weldInfo.weldingEdgesB[pass];

                    // eraseTarget is the polygon the two edges share, which is the collapsed
                    // triangle. It stays null for a pair of border edges matched without a shared
                    // polygon. In that case the erased edge's only polygon is stitched onto the
                    // kept edge's open side.
                    BasePolygon eraseTarget = null;

                    if (eraseEdge.polyA != null)
                    {
                        if (eraseEdge.polyA == keepingEdge.polyA || 
                            eraseEdge.polyA == keepingEdge.polyB)
                        {
                            eraseTarget = eraseEdge.polyA;
                        }
                    }

                    if (eraseTarget == null && eraseEdge.polyB != null)
                    {
                        if (eraseEdge.polyB == keepingEdge.polyA || 
                            eraseEdge.polyB == keepingEdge.polyB)
                        {
                            eraseTarget = eraseEdge.polyB;
                        }
                    }

                    // The erased edge's far-side polygon. With a null eraseTarget this is the
                    // erased edge's non-null side.
                    BasePolygon erasingEdgeOtherPoly = (eraseEdge.polyA != eraseTarget) ? eraseEdge.polyA : eraseEdge.polyB;

                    // convert reminiscent edge
                    if (keepingEdge.polyA == eraseTarget)
                        keepingEdge.polyA = erasingEdgeOtherPoly;
                    else
                        keepingEdge.polyB = erasingEdgeOtherPoly;

                    // edge poly update
                    if (erasingEdgeOtherPoly != null)
                    {
                        // That polygon's edge array is patched in place so it refers to the kept
                        // edge instead of the erased one.
                        for (int pass2 = 0; pass2 < erasingEdgeOtherPoly.edges.Length; pass2++)
                        {
                            if (erasingEdgeOtherPoly.edges[pass2] == eraseEdge)
                            {
                                erasingEdgeOtherPoly.edges[pass2] = keepingEdge;
                                break;
                            }
                        }
                    }

                    if (eraseTarget != null)
                    {
                        // The kept edge's end other than weldToVertex is the third corner of the
                        // erased triangle. That vertex drops the triangle from its groups and
                        // reassigns its attaching smooth group.
                        BaseVertex erasingPolyValidVertex = (keepingEdge.vertA != weldToVertex) ? keepingEdge.vertA : keepingEdge.vertB;

                        // Existing polys will be assigned to existing smooth group (or attaching group)
                        // So they will keep their current smooth index (or attaching index)
                        RemoveVertexPolysForWelding(erasingPolyValidVertex, eraseTarget);

                        // only smoothgroup index update needs
                        BaseVertex.AssignAttachingSmoothGroup(erasingPolyValidVertex);
                        
                        // eraseTarget poly erase
                        removedPolys.Add(eraseTarget);
                        tempComponent.polys.Remove(eraseTarget);                        

                    }

                    // vertex edge assign
                    BaseVertex.RemoveEdge(eraseEdge.vertA, eraseEdge);
                    BaseVertex.RemoveEdge(eraseEdge.vertB, eraseEdge);

                    // Edge element erase
                    tempComponent.edges.Remove(eraseEdge);

                }
            }
                       
            // Symmetry welding: each smooth group of weldToVertex is rebuilt so that every polygon
            // is followed by its splitPoly, and then weldingVertex's attaching groups are moved
            // over. Smooth groups of weldingVertex are not carried over on this path.
            if (symmetryWelding)
            {
                foreach (VertexSmoothGroup g in weldToVertex.smoothGroups)
                {
                    ArrayList separatedPolys = new ArrayList();
                    foreach (BasePolygon p in g.polys)
                    {
                        separatedPolys.Add(p);
                        separatedPolys.Add(p.splitPoly);
                    }
                    g.polys = BasePolygon.Convert(separatedPolys);
                }

                BaseVertex.AddAttachingGroups(weldToVertex, weldingVertex.attachingGroups);
                BaseVertex.AssignAttachingSmoothGroup(weldToVertex);

            }
            else
            { // !! Important !!
              // Vertex A's polygon will be reassigned to their vertices before the vertex is deleted.
              // But they are keeping their group index number the same.
              // So, we need to check the duplicated indices of the welded vertex.
              // weldToVertex's existing poly and new poly (from welding vertex) need to be checked.


                if (weldInfo.commonEdges != null)
                {
                    // 1. Clear the flags of all the welding vertex polygons.
                    ArrayList weldingVertexPolygons = BaseVertex.GetAllPolysFromSmoothGroups(weldingVertex);
                    foreach (BasePolygon p in weldingVertexPolygons)
                    {
                        p.generalFlag = false;
                    }

                    // 2. Mark the pivot polygons.
                    foreach (BasePolygon p in weldInfo.bridgePolysA)
                    {
                        if (p != null)
                            p.generalFlag = true;
                    }

                    foreach (BasePolygon p in weldInfo.bridgePolysB)
                    {
                        if (p != null)
                            p.generalFlag = true;
                    }                    

                    // 3. Pivot polys and Rebinding
                    // Find the smoothindex of the common edge polys from the welding vertex,
                    // and for the found poly, contiguous polys with the same smoothindex from weldToVertex are added
                    // creating a single smoothindex for the angle shape.
                    for (int pass = 0; pass < weldInfo.commonEdges.Count; pass++)
                    {
                        // For each side polygon p of each common edge, find weldToVertex's smooth
                        // group that contains p and weldingVertex's group that contains p. The
                        // non-bridge polygons of the latter move into the former, and the latter
                        // is emptied, so the fans on both sides of the bridge end up in one group.
                        BaseEdge commonEdge = (BaseEdge)weldInfo.commonEdges[pass];

                        for (int pass2 = 0; pass2 < 2; pass2++)
                        {
                            BasePolygon p;
                            if (pass2 == 0)
                                p = commonEdge.polyA;
                            else
                                p = commonEdge.polyB;

                            // do it when the edge has a poly
                            if (p != null)
                            {

                                // affectedThisPoly records whether a smooth-group pair was merged
                                // for p. Only smooth groups set it; attaching groups do not.
                                bool affectedThisPoly = false;

                                // find the edge weldToVertex's smooth group index
                                foreach (VertexSmoothGroup group in weldToVertex.smoothGroups)
                                {
                                    if (BasePolygon.Contains(p, group.polys))
                                    {
                                        // now find where the edge is in the welding vertex.
                                        // the incoming edge is already assigned.
                                        foreach (VertexSmoothGroup group2 in weldingVertex.smoothGroups)
                                        {
                                            if (BasePolygon.Contains(p, group2.polys))
                                            {
                                                affectedThisPoly = true;

                                                // offset the incoming polys, which were from the welding vertex, which surrounds the bridged edge.
                                                ArrayList holdingPolys = new ArrayList();
                                                foreach (BasePolygon p2 in group2.polys)
                                                {                                                    
                                                    if(!p2.generalFlag)
                                                        holdingPolys.Add(p2);
                                                }

                                                VertexSmoothGroup.AddPolygons(group, holdingPolys);                                                
                                                // The group is emptied, not removed, so the
                                                // enumeration of weldingVertex.smoothGroups stays
                                                // valid. Empty groups are dropped when groups are
                                                // carried over below.
                                                VertexSmoothGroup.ClearPolygons(group2);
                                                
                                                break;
                                            }
                                        }

                                        break;
                                    }
                                }

                                // Attaching groups are merged the same way. Only the first
                                // matching group on each side is used.
                                foreach (VertexAttachingGroup group in weldToVertex.attachingGroups)
                                {
                                    if (BasePolygon.Contains(p, group.polys))
                                    {
                                        foreach (VertexAttachingGroup group2 in weldingVertex.attachingGroups)
                                        {
                                            if (BasePolygon.Contains(p, group2.polys))
                                            {
                                                ArrayList holdingPolys = new ArrayList();
                                                foreach (BasePolygon p2 in group2.polys)
                                                {
                                                    if (!p2.generalFlag)
                                                        holdingPolys.Add(p2);

                                                }

                                                VertexAttachingGroup.AddPolygons(group, holdingPolys);
                                                VertexAttachingGroup.ClearPolygons(group2);
                                                break;
                                            }
                                        }

                                        break;
                                    }
                                }

                                // delete the bridging polygons which will get separated from both smoothingroup
                                // if assigned to either smooth group.
                                if (!affectedThisPoly)
                                {
                                    RemoveVertexPolysForWelding(weldingVertex, p);                                    
                                }
                            }
                        }
                    }

                }

                // no need to prepare removed polys separation.
                // there will be no symmetry welding here.
               
                // the remove poly's polygon was not preassigned to new index
                // 2 cases
                // 1. both side has free side edge: The selection will be rather vertices than polygons.
                //    on this case, simple pivot is not allowed.

                // 2. only one side has free edge. 
                // only the side with free edge is preassigned.
                foreach (BasePolygon p in removedPolys)
                {
                    RemoveVertexPolysForWelding(weldingVertex, p);
                    RemoveVertexPolysForWelding(weldToVertex, p);
                }

                // now we are defining the smoothgroup index of the welded result.
                // the weldingVertexes smooth groups are adopted by the weldToVertex.

                ArrayList weldingGroups = new ArrayList();
                {
                    // Only non-empty groups are carried over, which leaves out those emptied by
                    // the bridge merge above.
                    foreach (VertexSmoothGroup g in weldingVertex.smoothGroups)
                    {
                        if (g.polys.Length > 0)
                            weldingGroups.Add(g);
                    }
                }

                // add in order to avoid display error.
                BaseVertex.AddSmoothGroups(weldToVertex, weldingGroups);

                // attaching group assignment.
                {
                    ArrayList weldingGroups2 = new ArrayList();
                    foreach (VertexAttachingGroup g in weldingVertex.attachingGroups)
                    {
                        if (g.polys.Length > 0)
                            weldingGroups2.Add(g);
                    }

                    BaseVertex.AddAttachingGroups(weldToVertex, weldingGroups2);

                    // all the duplicated polys in smooth group will be removed individually
                    // virtual trash collection.
                    BaseVertex.AssignSmoothGroupNew(weldToVertex);

                    // Optional, so callers that pass false keep the attaching groups as they stand
                    // after the merge.
                    if (assignAttachingSmoothGroup)
                    {
                        // assign attaching group by virtually swapping the groups.
                        BaseVertex.AssignAttachingSmoothGroup(weldToVertex);
                    }
                }
            }

            // The midpoint is taken from weldingVertex's stored position, which is still readable
            // after the vertex left the component. Example: (0,0,0) welded to (0.2,0,0) leaves
            // weldToVertex at (0.1,0,0). Without this flag, weldToVertex keeps its own position.
            if (shiftToAvePos)
            {
                // now shift the position of weldvertex to average.
                BaseVertex weldTestVertex = weldToVertex;
                Vector3 vAve = 0.5f * (weldingVertex.vPos + weldToVertex.vPos);
                weldTestVertex.vPos = vAve;
            }

            return true;
        }

        static void ShowVertexData(BaseVertex v)
        {
            ArrayList polys = BaseVertex.GetAllPolysFromSmoothGroups(v);            
            
            string data = polys.Count.ToString() + "\r";
            foreach (object o in polys)
            {
                data = data + o.GetHashCode().ToString() + "\r";
            }
            ArrayList attachingGroupPolys = new ArrayList();
            
            string data2 = String.Empty;
            foreach (VertexAttachingGroup g in v.attachingGroups)
            {                                
                foreach (object o in g.polys)
                {                    
                    data2 = data2 + o.GetHashCode().ToString() + "\r";
                    attachingGroupPolys.Add(o);
                }
                data2 = data2 + "--------" + "\r";
            }
            data2 = data2 + attachingGroupPolys.Count.ToString();

            MessageBox.Show(data + "\r\r" + data2);

        }
     

        /// <summary>
        /// Removes poly from every smooth group and attaching group of vertex, then drops the
        /// groups left empty. Empty groups are gathered first and removed after each loop, so a
        /// group list is never changed while it is being enumerated.
        /// </summary>
        public static void RemoveVertexPolysForWelding(BaseVertex vertex, BasePolygon poly)
        {
            ArrayList smoothGroupsToBeErased = new ArrayList();

            foreach (VertexSmoothGroup group in vertex.smoothGroups)
            {

                VertexSmoothGroup.RemovePolygon(group, poly);

                if (group.polys.Length == 0)
                {
                    smoothGroupsToBeErased.Add(group);
                }
            }

            BaseVertex.RemoveSmoothGroups(vertex, smoothGroupsToBeErased);

            ArrayList attachingGroupsToBeErased = new ArrayList();

            foreach (VertexAttachingGroup group in vertex.attachingGroups)
            {
                VertexAttachingGroup.RemovePolygon(group, poly);

                if (group.polys.Length == 0)
                {
                    attachingGroupsToBeErased.Add(group);
                }
            }

            BaseVertex.RemoveAttachingGroups(vertex, attachingGroupsToBeErased);
        }

        /// <summary>
        /// Decides whether vertA can be merged into vertB and, if it can, records which edges and
        /// polygons the merge must collapse. All work happens in the constructor. BuildInfo writes
        /// generalFlag on edges and polygons and generalFlag1 on vertices, but leaves vertex
        /// generalFlag alone; the weld loops keep their own state in that flag across these checks.
        /// </summary>
        class VertexWeldInfo
        {
            public bool allowPivotVertex;
            public bool massWeld;

            /// <summary>
            /// Result of the checks. BuildInfo starts it as true, and the first check that fails
            /// clears it.
            /// </summary>
            public bool canWeldTogether;            

            public BaseVertex vertA;
            public BaseVertex vertB;

            /// <summary>
            /// The whole candidate list, or null for single-pair calls. It is used only to count
            /// selected vertices around the pair in the massWeld exception.
            /// </summary>
            public ArrayList verticesToWeld;

            public BaseEdge commonEdge;
            public BasePolygon bridgePolyA;
            public BasePolygon bridgePolyB;

            /// <summary>
            /// Edges that directly join vertA and vertB, or null when there are none. bridgePolysA
            /// and bridgePolysB are parallel to it and hold each edge's polyA and polyB, which may
            /// be null.
            /// </summary>
            public ArrayList commonEdges;            
            public ArrayList bridgePolysA;
            public ArrayList bridgePolysB;

            /// <summary>
            /// Parallel lists. Index i of weldingEdgesA is the edge on vertA's side to erase, and
            /// index i of weldingEdgesB is the edge at vertB to keep; both reach the same third
            /// vertex. Both are null unless the weld is allowed and at least one pair was found.
            /// </summary>
            public ArrayList weldingEdgesA;
            public ArrayList weldingEdgesB;            

            /// <summary>
            /// Works in three stages. A pair joined by common edges is examined triangle by
            /// triangle. A pair with no common edge is checked as a pivot or border weld. Finally,
            /// any surviving polygon that would contain both vertices refuses the merge. Edge pairs
            /// found along the way go to connectedCommonEdges and connectedWeldingEdges, which
            /// become the welding edge lists on success.
            /// </summary>
            static private void BuildInfo(VertexWeldInfo info)
            {
                info.canWeldTogether = true;

                BaseVertex vertA = info.vertA;
                BaseVertex vertB = info.vertB;

                ArrayList connectedCommonEdges = new ArrayList();
                ArrayList connectedWeldingEdges = new ArrayList();
                
                ArrayList weldingEdges = new ArrayList();
                // Common edges are every edge of vertA whose other end is vertB. The list can hold
                // more than one.
                foreach (BaseEdge e in vertA.edges)
                {
                    if (e.vertA == vertB || e.vertB == vertB)
                    {
                        weldingEdges.Add(e);
                    }
                }

                if (weldingEdges.Count > 0)
                {
                    info.commonEdges = weldingEdges;                    
                    info.bridgePolysA = new ArrayList();
                    info.bridgePolysB = new ArrayList();
                }
                else
                    weldingEdges = null;

                // 1. find common edges
                // 2. process border
                if (weldingEdges != null)
                {
                    // skipPolys collects the triangles on either side of the common edges, which
                    // are the triangles the weld will erase.
                    ArrayList skipPolys = new ArrayList();

                    foreach (BaseEdge e in weldingEdges)
                    {
                        info.bridgePolysA.Add(e.polyA);
                        info.bridgePolysB.Add(e.polyB);

                        // Only triangle sides are collected. A larger side polygon just loses the
                        // common edge in Weld2Vertices.
                        if (e.polyA != null && e.polyA.edges.Length == 3)
                        {
                            skipPolys.Add(e.polyA);
                        }

                        if (e.polyB != null && e.polyB.edges.Length == 3)
                        {
                            skipPolys.Add(e.polyB);
                        }
                    }

                    // Each common edge is checked on both of its sides, and the loop stops at the
                    // first refusal.
                    foreach (BaseEdge WeldingEdge in weldingEdges)
                    {                     
                        ArrayList borderPolys = new ArrayList();

                        for (int pass = 0; pass < 2; pass++)
                        {
                            BasePolygon p;
                            if (pass == 0)
                                p = WeldingEdge.polyA;
                            else
                                p = WeldingEdge.polyB;

                            if (p != null)
                            {
                                if (pass == 0)
                                    info.bridgePolyA = p;
                                else
                                    info.bridgePolyB = p;

                                // Only the triangle polys are supported for vertex welding for now.
                                if (p.edges.Length == 3)
                                {
                                    BaseEdge leftEdge;
                                    BaseEdge rightEdge;

                                    // leftEdge and rightEdge are the triangle's other two edges,
                                    // in array order. Which of them touches vertA is sorted out
                                    // below.
                                    if (p.edges[0] == WeldingEdge)
                                    {
                                        leftEdge = p.edges[1];
                                        rightEdge = p.edges[2];

                                    }
                                    else if (p.edges[1] == WeldingEdge)
                                    {
                                        leftEdge = p.edges[0];
                                        rightEdge = p.edges[2];
                                    }
                                    else
                                    {
                                        leftEdge = p.edges[0];
                                        rightEdge = p.edges[1];
                                    }

                                    // one triangle side has borders for both left and right.
                                    // bridgeBorder vertex needs outside border so this is not allowed.
                                    if (leftEdge.polyA == null || leftEdge.polyB == null)
                                        if (rightEdge.polyA == null || rightEdge.polyB == null)
                                        {
                                            // This break leaves only the side loop; the
                                            // common-edge loop stops at the check further down.
                                            info.canWeldTogether = false;
                                            break;
                                        }

                                    // The side touching vertA is recorded for erasing and the
                                    // other side, which touches vertB, for keeping. borderPolys
                                    // gathers the polygons beyond those two edges, which are the
                                    // neighbours that get stitched together.
                                    if (info.canWeldTogether)
                                    {
                                        // assign connected edges by border
                                        if (leftEdge.vertA == vertA || leftEdge.vertB == vertA)
                                        {
                                            connectedCommonEdges.Add(leftEdge);
                                            connectedWeldingEdges.Add(rightEdge);
                                        }
                                        else
                                        {
                                            connectedCommonEdges.Add(rightEdge);
                                            connectedWeldingEdges.Add(leftEdge);
                                        }

                                        // check border polygon group

                                        if (leftEdge.polyA != p && leftEdge.polyA != null)
                                            borderPolys.Add(leftEdge.polyA);
                                        else if (leftEdge.polyB != p && leftEdge.polyB != null)
                                            borderPolys.Add(leftEdge.polyB);

                                        if (rightEdge.polyA != p && rightEdge.polyA != null)
                                            borderPolys.Add(rightEdge.polyA);
                                        else if (rightEdge.polyB != p && rightEdge.polyB != null)
                                            borderPolys.Add(rightEdge.polyB);

                                    }
                                }
                            }
                            else
                            {
                                // search the border edge neighborhood

                                foreach (BaseEdge e1 in vertA.edges)
                                {
                                    // The common edge is open on this side. Each border edge of
                                    // vertA is matched against vertB's border edges that reach the
                                    // same far vertex v1. A match becomes an erase/keep pair, and
                                    // each edge's single polygon is recorded as a neighbour.
                                    if (e1.polyA == null || e1.polyB == null)
                                    {
                                        BaseVertex v1 = (e1.vertA != vertA) ? e1.vertA : e1.vertB;

                                        foreach (BaseEdge e2 in vertB.edges)
                                        {
                                            if (e2.polyA == null || e2.polyB == null)
                                            {
                                                BaseVertex v2 = (e2.vertA != vertB) ? e2.vertA : e2.vertB;

                                                if (v2 == v1)
                                                {
                                                    connectedCommonEdges.Add(e1);
                                                    connectedWeldingEdges.Add(e2);
                                                                                                        
                                                    if (e1.polyA != null)
                                                        borderPolys.Add(e1.polyA);
                                                    else
                                                        borderPolys.Add(e1.polyB);

                                                    if (e2.polyA != null)
                                                        borderPolys.Add(e2.polyA);
                                                    else
                                                        borderPolys.Add(e2.polyB);

                                                    break;
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }

                        // Flags are cleared on the neighbours and then set on the triangles to be
                        // erased, so a neighbour that is still flagged is itself one of those
                        // triangles, and the weld is refused.
                        if (info.canWeldTogether && borderPolys.Count > 0)
                        {
                            foreach (BasePolygon p in borderPolys)
                            {
                                p.generalFlag = false;
                            }

                            foreach (BasePolygon p in skipPolys)
                            {
                                p.generalFlag = true;
                            }

                            foreach (BasePolygon p in borderPolys)
                            {
                                if (p.generalFlag)
                                {
                                    info.canWeldTogether = false;
                                    break;
                                }

                            }
                        }

                        // Edges already paired are flagged and skipped. If an unpaired edge of
                        // vertA and an unpaired edge of vertB still reach the same third vertex,
                        // the weld is refused.
                        if (info.massWeld && info.canWeldTogether)
                        {
                            // check if some section is closed between welding vertices.

                            foreach (BaseEdge e in vertA.edges)
                            {
                                e.generalFlag = false;
                            }

                            foreach (BaseEdge e in vertB.edges)
                            {
                                e.generalFlag = false;
                            }

                            foreach (BaseEdge e in connectedCommonEdges)
                            {
                                e.generalFlag = true;
                            }

                            foreach (BaseEdge e in connectedWeldingEdges)
                            {
                                e.generalFlag = true;
                            }

                            // this common neighborhood is not allowed
                            // since it will be a disjointed.

                            foreach (BaseEdge e1 in vertA.edges)
                            {
                                if (!e1.generalFlag)
                                {
                                    BaseVertex v1 = (e1.vertA != vertA) ? e1.vertA : e1.vertB;

                                    foreach (BaseEdge e2 in vertB.edges)
                                    {
                                        if (!e2.generalFlag)
                                        {
                                            BaseVertex v2 = (e2.vertA != vertB) ? e2.vertA : e2.vertB;

                                            if (v1 == v2 && v1 != vertA && v1 != vertB)
                                            {
                                                info.canWeldTogether = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Exception for small selections: vertices of verticesToWeld that
                            // touch any edge of vertA or vertB, including vertA and vertB
                            // themselves, are counted through generalFlag1, and a count below 4
                            // re-allows the weld. Example: selecting only vertA, vertB and one
                            // shared neighbour gives 3, so the pair may weld. A fourth selected
                            // neighbour keeps it refused.
                            if (!info.canWeldTogether && info.verticesToWeld != null)
                            {
                                foreach (BaseVertex v in info.verticesToWeld)
                                {
                                    v.generalFlag1 = false;
                                }

                                foreach (BaseEdge e in info.vertA.edges)
                                {
                                    e.vertA.generalFlag1 = true;
                                    e.vertB.generalFlag1 = true;
                                }

                                foreach (BaseEdge e in info.vertB.edges)
                                {
                                    e.vertA.generalFlag1 = true;
                                    e.vertB.generalFlag1 = true;
                                }

                                int count = 0;
                                foreach (BaseVertex v in info.verticesToWeld)
                                {
                                    if (v.generalFlag1)
                                        count++;
                                }

                                if (count < 4)
                                    info.canWeldTogether = true;
                            }

                        }

                        // After a refusal, the remaining common edges are not examined.
                        if (!info.canWeldTogether)
                            break;

                    } // foreach
                    
                }


                else
                {

                    // No common edge. Under massWeld, any third vertex reached from both vertA and
                    // vertB by interior edges, with polygons on both sides, refuses the weld.
                    if (info.massWeld)
                    {

                        // check if some section is closed between welding vertices.                   
                        foreach (BaseEdge e in vertA.edges)
                        {
                            if (e.polyA != null && e.polyB != null)
                            {
                                BaseVertex v1 = (e.vertA != vertA) ? e.vertA : e.vertB;

                                foreach (BaseEdge e2 in vertB.edges)
                                {
                                    if (e2.polyA != null && e2.polyB != null)
                                    {
                                        BaseVertex v2 = (e2.vertA != vertB) ? e2.vertA : e2.vertB;

                                        if (v1 == v2)
                                        {
                                            info.canWeldTogether = false;
                                            break;
                                        }
                                    }
                                }

                            }

                            if (!info.canWeldTogether)
                                break;
                        }
                    }

                    if (info.canWeldTogether)
                    {

                        // True only when every edge of vertA has polygons on both sides, so vertA
                        // lies off any border. The next flag tests vertB the same way.
                        bool checkVertA_vert_by_edge_atLeastOneOpenEnd = true;
                        foreach (BaseEdge e in vertA.edges)
                        {
                            if (e.polyA == null || e.polyB == null)
                            {
                                checkVertA_vert_by_edge_atLeastOneOpenEnd = false;
                                break;
                            }
                        }


                        bool checkVertB_vert_by_edge_atLeastOneOpenEnd = true;
                        foreach (BaseEdge e in vertB.edges)
                        {
                            if (e.polyA == null || e.polyB == null)
                            {
                                checkVertB_vert_by_edge_atLeastOneOpenEnd = false;
                                break;
                            }
                        }

                        // If either vertex is off the border, there are no border edges to pair.
                        // Such a weld is refused unless pivots are allowed, and it is always
                        // refused under massWeld.
                        if (checkVertA_vert_by_edge_atLeastOneOpenEnd ||
                            checkVertB_vert_by_edge_atLeastOneOpenEnd)
                        {
                            // This is an island: allow pivot set to false on default
                            // since self cutting with island can result in weird results.
                            if (!info.allowPivotVertex || info.massWeld)
                                info.canWeldTogether = false;

                        }
                        else
                        {
                            // General pivot

                            bool somethingPariable = false;

                            // Both vertices are on a border. Each border edge of vertA is paired
                            // with an unused border edge of vertB that ends at the same far
                            // vertex. pairedEdgesA is indexed by vertA's edge position and holds
                            // the matching vertB edge, while pairedEdgesB marks vertB edges
                            // already used so that none is paired twice. Finding no pair does not
                            // refuse the weld here.
                            BaseEdge[] pairedEdgesA = new BaseEdge[vertA.edges.Length];
                            BaseEdge[] pairedEdgesB = new BaseEdge[vertB.edges.Length];

                            // existing check
                            for (int pass = 0; pass < vertA.edges.Length; pass++)
                            {

                                BaseEdge eA = vertA.edges[pass];

                                BasePolygon eA_polyA = eA.polyA;
                                BasePolygon eA_polyB = eA.polyB;

                                // only one side should be present.
                                if (eA_polyA == null || eA_polyB == null)
                                {
                                    BaseVertex v1 = (eA.vertA != vertA) ? eA.vertA : eA.vertB;

                                    for (int pass2 = 0; pass2 < vertB.edges.Length; pass2++)
                                    {
                                        if (pairedEdgesB[pass2] == null)
                                        {

                                            BaseEdge eB = vertB.edges[pass2];

                                            BasePolygon oA_polyA = eB.polyA;
                                            BasePolygon oA_polyB = eB.polyB;

                                            if (oA_polyA == null || oA_polyB == null)
                                            {
                                                BaseVertex v2 = (eB.vertA != vertB) ? eB.vertA : eB.vertB;

                                                if (v1 == v2)
                                                {
                                                    somethingPariable = true;
                                                    pairedEdgesA[pass] = eB;
                                                    pairedEdgesB[pass2] = eA;
                                                    break;

                                                }

                                            }

                                        }

                                    }
                                }

                            }

                            if (info.canWeldTogether)
                            {
                                if (somethingPariable)
                                {
                                    for (int pass = 0; pass < vertA.edges.Length; pass++)
                                    {
                                        if (pairedEdgesA[pass] != null)
                                        {
                                            connectedCommonEdges.Add(vertA.edges[pass]);
                                            connectedWeldingEdges.Add(pairedEdgesA[pass]);
                                        }
                                    }

                                }
                            }


                        } // End of new pivot 

                        // Under massWeld each pair is checked by walking around their shared far
                        // vertex. The walk starts at the vertA edge on its polygon, steps to the
                        // next edge of the shared vertex that borders the current polygon, and
                        // crosses to that edge's other polygon, until it reaches an open side. The
                        // weld is refused if the walk dead-ends or returns to its start.
                        if (info.massWeld && info.canWeldTogether && connectedCommonEdges.Count > 0)
                        {
                            // walk around the shared neighbor vertex, polygon by polygon, from each paired border edge.
                            for (int pass = 0; pass < connectedCommonEdges.Count; pass++)
                            {
                                BaseEdge pairedCommonEdge = (BaseEdge)connectedCommonEdges[pass];
                                BaseEdge pairedWeldingEdge = (BaseEdge)connectedWeldingEdges[pass];

                                BaseVertex sharedVertex = (pairedCommonEdge.vertA != vertA) ? pairedCommonEdge.vertA : pairedCommonEdge.vertB;

                                BaseEdge currentEdge = pairedCommonEdge;
                                BasePolygon currentPoly = (pairedCommonEdge.polyA != null) ? pairedCommonEdge.polyA : pairedCommonEdge.polyB;

                                // numIteration counts the edges visited, including the open edge
                                // at the end. Example: a shared vertex with three edges (vertA's
                                // border edge, one interior edge, vertB's border edge) gives 3,
                                // equal to its edge count, so the weld is allowed. With two more
                                // edges elsewhere, 3 would be below 5 and the weld refused.
                                int numIteration = 0;
                                BaseEdge endEdge = null;

                                while (true)
                                {
                                    numIteration++;

                                    BaseEdge nextEdge = null;
                                    BasePolygon nextPoly = null;

                                    foreach (BaseEdge polyEdge in sharedVertex.edges)
                                    {
                                        if (polyEdge != currentEdge)
                                        {
                                            if (polyEdge.polyA == currentPoly || polyEdge.polyB == currentPoly)
                                            {
                                                nextEdge = polyEdge;
                                                nextPoly = (polyEdge.polyA != currentPoly) ? polyEdge.polyA : polyEdge.polyB;
                                                break;
                                            }
                                        }
                                    }

                                    // Either no edge continues from the current polygon, or the
                                    // walk is back at the starting edge; both cases refuse the
                                    // weld.
                                    if (nextEdge == null || nextEdge == pairedCommonEdge)
                                    {
                                        info.canWeldTogether = false;
                                        break;
                                    }

                                    if (nextPoly == null)
                                    {
                                        // reached the open end.
                                        endEdge = nextEdge;
                                        numIteration++;
                                        break;
                                    }

                                    currentEdge = nextEdge;
                                    currentPoly = nextPoly;
                                }

                                // chained down to the paired edge without covering all the edges: a coherent group, do not allow welding.
                                if (info.canWeldTogether && endEdge == pairedWeldingEdge && numIteration < sharedVertex.edges.Length)
                                {
                                    info.canWeldTogether = false;
                                }

                                if (!info.canWeldTogether)
                                    break;
                            }
                        }

                    }
                }

                {

                    // Final check for both branches. The polygons of vertA and vertB are gathered
                    // through their smooth groups, those containing a common edge (the ones the
                    // weld erases or trims) are skipped, and the weld is refused if any remaining
                    // polygon holds both vertices. Such a polygon would list weldToVertex twice
                    // after the merge.
                    if (info.canWeldTogether)
                    {
                        ArrayList orderedPolys = new ArrayList();
                        ArrayList vertAPolysBySmoothGroup = BaseVertex.GetAllPolysFromSmoothGroups(vertA);
                        ArrayList vertBPolysBySmoothGroup = BaseVertex.GetAllPolysFromSmoothGroups(vertB);

                        if (weldingEdges != null)
                        {

                            // the polygon needs to avoid
                            foreach (BasePolygon p in vertAPolysBySmoothGroup)
                            {
                                // Edge flags are cleared on every edge of those polygons before
                                // the common edges are set, so in the test below only common edges
                                // read as flagged.
                                foreach (BaseEdge e in p.edges)
                                {
                                    e.generalFlag = false;
                                }
                            }

                            foreach (BasePolygon p in vertBPolysBySmoothGroup)
                            {
                                foreach (BaseEdge e in p.edges)
                                {
                                    e.generalFlag = false;
                                }
                            }

                            foreach (BaseEdge e in weldingEdges)
                            {
                                e.generalFlag = true;
                            }

                        }

                        foreach (BasePolygon p in vertAPolysBySmoothGroup)
                        {
                            if (weldingEdges == null)
                            {
                                orderedPolys.Add(p);
                            }
                            else
                            {
                                bool flag = false;
                                foreach (BaseEdge e in p.edges)
                                {
                                    if (e.generalFlag)
                                    {
                                        flag = true;
                                        break;
                                    }
                                }

                                if (!flag)
                                {
                                    orderedPolys.Add(p);
                                }
                            }
                        }

                        foreach (BasePolygon p in vertBPolysBySmoothGroup)
                        {
                            if (weldingEdges == null)
                            {
                                orderedPolys.Add(p);
                            }
                            else
                            {
                                bool flag = false;
                                foreach (BaseEdge e in p.edges)
                                {
                                    if (e.generalFlag)
                                    {
                                        flag = true;
                                        break;
                                    }
                                }

                                if (!flag)
                                {
                                    orderedPolys.Add(p);
                                }
                            }
                        }

                        foreach (BasePolygon p in orderedPolys)
                        {
                            if (BaseVertex.Contains(vertA, p.vertices) && BaseVertex.Contains(vertB, p.vertices))
                            {
                                info.canWeldTogether = false;
                                break;
                            }
                        }
                    }
                }

                // The pairs are published only on success. A pair list stays empty when nothing
                // was paired, and then Weld2Vertices skips the collapse step.
                if (info.canWeldTogether && connectedCommonEdges.Count > 0)
                {
                    info.weldingEdgesA = connectedCommonEdges;
                    info.weldingEdgesB = connectedWeldingEdges;
                }
            }

            /// <summary>
            /// Stores the inputs and runs BuildInfo at once, so callers can read canWeldTogether
            /// and the edge lists right after construction.
            /// </summary>
            public VertexWeldInfo(
                ArrayList verticesToWeld,
                BaseVertex vertA, BaseVertex vertB,
                bool allowPivotVertex, bool massWeld)
            {
                this.allowPivotVertex = allowPivotVertex;
                this.massWeld = massWeld;

                this.vertA = vertA;
                this.vertB = vertB;
                this.verticesToWeld = verticesToWeld;

                ModelUtil.VertexWeldInfo.BuildInfo(this);

                // On refusal every list is reset to null, common edges and bridge polygons
                // included, so Weld2Vertices never acts on pairs gathered before a later check
                // failed.
                if (!canWeldTogether)
                {
                    weldingEdgesA = null;
                    weldingEdgesB = null;
                    commonEdge = null;
                    bridgePolyA = null;
                    bridgePolyB = null;
                    commonEdges = null;
                    bridgePolysA = null;
                    bridgePolysB = null;
                }
            }
        }
    }
}
