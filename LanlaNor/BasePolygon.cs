/*
 * Models a polygon as a ring of vertices and edges treated as a fan of triangles anchored at
 * vertex 0: face i is vertices 0, i+1 and i+2, so n vertices give n-2 faces. ComputeNormals fills
 * the per-face normals and emptyArea arrays that the normal-averaging methods and
 * FindNextValidNormalFace read, so it must run before them, and its results go stale once vertex
 * positions change. The static add, insert and remove helpers never edit in place; each builds a
 * new array and assigns it, so a reference to the old vertices or edges array keeps the old
 * contents.
 */
using System;


namespace LanlaNor {
    public class BasePolygon {
        public int[] meshFaceIndices;
        /// <summary>
        /// One entry per fan face, each holding the three corner angles at vertex 0, i+1 and i+2;
        /// filled by ComputeFaceAngles.
        /// </summary>
        public float[][] arFaceAngles;
        /// <summary>
        /// Unit normal per fan face, or Vector3.Empty where emptyArea marks the face degenerate;
        /// filled by ComputeNormals.
        /// </summary>
        public Microsoft.DirectX.Vector3[] normals;
        /// <summary>
        /// True for each fan face that ComputeNormals found degenerate; indexed like normals.
        /// </summary>
        public bool[] emptyArea;
        public SkinMaterial skinMaterial = null;
        /// <summary>
        /// Backing field for hidden; set it through the property so the visibility change is
        /// flagged.
        /// </summary>
        private bool hiddenInternal = false;
        public bool selected = false;
        public bool generalFlag;
        public bool generalFlag1;
        public bool generalFlag2;
        public BaseVertex[] vertices = new BaseVertex[0];
        public BaseEdge[] edges = new BaseEdge[0];
        /// <summary>
        /// visibles, frontFacings and backFacings each have four slots whose inner arrays start
        /// null and are not allocated in this class.
        /// </summary>
        public bool[][] visibles = new bool[4][];
        public bool[][] frontFacings = new bool[4][];
        public bool[][] backFacings = new bool[4][];
        public int index = 0;
        public int smoothFlags = 0;
        public PolygonTextureGroup polygonTextureGroup;
        public PolygonGroupHolder polygonGroupHolder;
        public int symmetryPolyIndex = -1;
        public BasePolygon splitPoly = null;

        /// <summary>
        /// Plain sum of the face normals, normalized, so every non-degenerate face counts equally
        /// whatever its size; degenerate faces hold Vector3.Empty and add nothing. A flat quad
        /// whose two faces share normal n sums to 2n and returns n. If the normalized sum is not
        /// within 0.1 of unit length, Vector3.Empty is returned instead.
        /// </summary>
        public static Microsoft.DirectX.Vector3 GetAverageNormal(BasePolygon polygon) {
            if (polygon.normals != null && polygon.normals.Length > 0) {
                Microsoft.DirectX.Vector3 retVal = Microsoft.DirectX.Vector3.Empty;
                foreach (Microsoft.DirectX.Vector3 normal in polygon.normals) {
                    retVal += normal;
                }
                retVal.Normalize();
                if (System.Math.Abs(1.0f - retVal.Length()) > 0.1f) {
                    retVal = Microsoft.DirectX.Vector3.Empty;
                }
                return retVal;
            } else {
                return Microsoft.DirectX.Vector3.Empty;
            }
        }

        /// <summary>
        /// Like GetAverageNormal, but each face normal is weighted by its area from
        /// ComputeFaceArea, so a large face outweighs slivers: areas 3 and 1 give 3·n0 + n1 before
        /// normalizing. The unit-length tolerance here is 0.0001. The loop runs to vertices.Length
        /// - 2, so normals must have been computed for the current vertex count.
        /// </summary>
        public static Microsoft.DirectX.Vector3 GetPolygonNormalBaseOnArea(BasePolygon polygon) {
            if (polygon.normals != null && polygon.normals.Length > 0) {
                float[] faceAreas = LanlaNor.BasePolygon.ComputeFaceArea(polygon);
                Microsoft.DirectX.Vector3 retVal = Microsoft.DirectX.Vector3.Empty;
                for (int i = 0; i < polygon.vertices.Length - 2; i++) {
                    retVal += polygon.normals[i] * faceAreas[i];
                }
                retVal.Normalize();
                if (System.Math.Abs(1.0f - retVal.Length()) > 0.0001f) {
                    retVal = Microsoft.DirectX.Vector3.Empty;
                }
                return retVal;
            } else {
                return Microsoft.DirectX.Vector3.Empty;
            }
        }

        /// <summary>
        /// Area of each fan face, computed as half the product of its two sides from vertex 0 times
        /// the sine of the angle between them. For v0 (0,0,0), v1 (2,0,0), v2 (0,3,0) the sides are
        /// 2 and 3 at a right angle, giving 0.5·2·3·1 = 3. Two vertices give an empty array; fewer
        /// make the size negative, and the allocation throws.
        /// </summary>
        public static float[] ComputeFaceArea(BasePolygon polygon) {
            float[] retVal = new float[polygon.vertices.Length - 2];
            for (int i = 0; i < polygon.vertices.Length - 2; i++) {
                BaseVertex v0 = polygon.vertices[0];
                BaseVertex v1 = polygon.vertices[i + 1];
                BaseVertex v2 = polygon.vertices[i + 2];
                Microsoft.DirectX.Vector3 a = v1.vPos - v0.vPos;
                Microsoft.DirectX.Vector3 b = v2.vPos - v0.vPos;
                float angleBetween = LanlaNor.My3DUtil.GetAngleBetweenTwoVectors(a, b);
                retVal[i] = 0.5f * a.Length() * b.Length() * (float)System.Math.Sin(angleBetween);
            }
            return retVal;
        }

        /// <summary>
        /// Replaces arFaceAngles with the three corner angles of each fan face. The angles at
        /// vertex 0 and vertex i+1 are measured, and the one at vertex i+2 is taken from the
        /// triangle sum.
        /// </summary>
        public static void ComputeFaceAngles(BasePolygon polygon) {
            float[][] retVal = new float[polygon.vertices.Length - 2][];
            for (int i = 0; i < polygon.vertices.Length - 2; i++) {
                float[] faceAngles = new float[3];
                BaseVertex v0 = polygon.vertices[0];
                BaseVertex v1 = polygon.vertices[i + 1];
                BaseVertex v2 = polygon.vertices[i + 2];
                faceAngles[0] = My3DUtil.GetAngleBetweenTwoVectors(v1.vPos - v0.vPos, v2.vPos - v0.vPos);
                faceAngles[1] = My3DUtil.GetAngleBetweenTwoVectors(v0.vPos - v1.vPos, v2.vPos - v1.vPos);
                // Pi minus the other two; Max clamps small negative results from rounding to zero.
                faceAngles[2] = System.Math.Max(0.0f, (float)Math.PI - faceAngles[0] - faceAngles[1]);
                retVal[i] = faceAngles;
            }
            polygon.arFaceAngles = retVal;
        }

        /// <summary>
        /// Replaces normals and emptyArea with fresh arrays, one entry per fan face, so every
        /// emptyArea entry starts false and only degenerate cases set it.
        /// </summary>
        public static void ComputeNormals(BasePolygon polygon) {
            polygon.normals = new Microsoft.DirectX.Vector3[polygon.vertices.Length - 2];
            polygon.emptyArea = new bool[polygon.vertices.Length - 2];
            for (int i = 0; i < polygon.normals.Length; i++) {
                // Unit directions of the face's three sides: 0 to i+1, 0 to i+2, and i+1 to i+2.
                Microsoft.DirectX.Vector3 v0 = LanlaNor.My3DUtil.NormalizeVector3(polygon.vertices[i + 1].vPos - polygon.vertices[0].vPos);
                Microsoft.DirectX.Vector3 v1 = LanlaNor.My3DUtil.NormalizeVector3(polygon.vertices[i + 2].vPos - polygon.vertices[0].vPos);
                Microsoft.DirectX.Vector3 v2 = LanlaNor.My3DUtil.NormalizeVector3(polygon.vertices[i + 2].vPos - polygon.vertices[i + 1].vPos);
                // A side that normalizes to Vector3.Empty, such as one joining two coincident
                // vertices, makes the face degenerate.
                if (v0 == Microsoft.DirectX.Vector3.Empty || v1 == Microsoft.DirectX.Vector3.Empty || v2 == Microsoft.DirectX.Vector3.Empty) {
                    polygon.normals[i] = Microsoft.DirectX.Vector3.Empty;
                    polygon.emptyArea[i] = true;
                } else {
                    // cos(0.1°) ≈ 0.9999985. If any two side directions have an absolute dot
                    // product above it, they are within 0.1° of parallel or opposite, so the
                    // triangle is a sliver with next to no area and gets no normal.
                    float testAngle = (float)System.Math.Cos(Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(0.1f));
                    if (System.Math.Abs(Microsoft.DirectX.Vector3.Dot(v0, v1)) > testAngle) {
                        polygon.emptyArea[i] = true;
                    } else if (System.Math.Abs(Microsoft.DirectX.Vector3.Dot(v1, v2)) > testAngle) {
                        polygon.emptyArea[i] = true;
                    } else if (System.Math.Abs(Microsoft.DirectX.Vector3.Dot(v2, v0)) > testAngle) {
                        polygon.emptyArea[i] = true;
                    }
                    if (!polygon.emptyArea[i]) {
                        // Cross product of the sides to i+1 and i+2, so the normal follows the
                        // vertex order by the right-hand rule; a result that still normalizes to
                        // Empty also marks the face degenerate.
                        polygon.normals[i] = Microsoft.DirectX.Vector3.Cross(v0, v1);
                        polygon.normals[i] = LanlaNor.My3DUtil.NormalizeVector3(polygon.normals[i]);
                        if (polygon.normals[i] == Microsoft.DirectX.Vector3.Empty) {
                            polygon.emptyArea[i] = true;
                        }
                    } else {
                        polygon.normals[i] = Microsoft.DirectX.Vector3.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Steps from index, which is itself skipped, to the nearest face in the chosen direction
        /// whose emptyArea entry is false, and returns -1 if none is left. Pass -1 going forward to
        /// start at face 0, or emptyArea.Length going backward to start at the last face. With
        /// emptyArea [false, true, false], index 0 forward skips face 1 and returns 2, while index
        /// 0 backward returns -1. emptyArea must already be filled by ComputeNormals.
        /// </summary>
        public static int FindNextValidNormalFace(BasePolygon polygon, int index, bool forward) {
            if (forward) {
                while (true) {
                    index++;
                    if (index < polygon.emptyArea.Length) {
                        if (!polygon.emptyArea[index]) {
                            break;
                        }
                        continue;
                    }
                    return -1;
                }
                return index;
            }
            while (true) {
                index--;
                if (index > -1) {
                    if (!polygon.emptyArea[index]) {
                        break;
                    }
                    continue;
                }
                return -1;
            }
            return index;
        }

        /// <summary>
        /// Maps an edge index, despite the parameter name, to a fan face index. The first two edges
        /// both map to face 0, the last edge maps to the last face, and any edge k in between maps
        /// to face k-1. For five vertices and five edges: 0→0, 1→0, 2→1, 3→2, 4→2.
        /// </summary>
        public static int GetFaceIndexFromEdgeIndex(BasePolygon poly, int faceIndex) {
            if (faceIndex == 0) {
                return 0;
            } else if (faceIndex == poly.edges.Length - 1) {
                return poly.vertices.Length - 3;
            }
            return faceIndex - 1;
        }

        /// <summary>
        /// Rebuilds the vertex ring from the edge ring. Each edge and the next one, wrapping at the
        /// end, must share exactly one endpoint, and the endpoint not shared is taken as that
        /// edge's starting vertex, so edges AB, BC, CA give A, B, C. Returns false without touching
        /// vertices if a pair shares no endpoint or both, or if a vertex would appear twice. An
        /// empty edge array yields an empty vertex array and true.
        /// </summary>
        public static bool SetVerticesBaseOnEdges(BasePolygon poly) {
            System.Collections.ArrayList verts = new System.Collections.ArrayList();
            for (int i = 0; i < poly.edges.Length; i++) {
                LanlaNor.BaseEdge current = poly.edges[i];
                LanlaNor.BaseEdge next = poly.edges[(i + 1) % poly.edges.Length];
                if (current.vertA != next.vertA
                        && current.vertA != next.vertB
                        && (current.vertB == next.vertA || current.vertB == next.vertB)) {
                    verts.Add(current.vertA);
                } else if (current.vertB != next.vertA
                        && current.vertB != next.vertB
                        && (current.vertA == next.vertA || current.vertA == next.vertB)) {
                    verts.Add(current.vertB);
                } else {
                    return false;
                }
            }
            // Rejects rings that revisit a vertex, such as a figure-eight outline.
            for (int i = 0; i < verts.Count; i++) {
                for (int j = i + 1; j < verts.Count; j++) {
                    if (verts[i] == verts[j]) {
                        return false;
                    }
                }
            }
            // Goes through the virtual SetVertices so a subclass override also sees the rebuilt
            // ring.
            poly.SetVertices(LanlaNor.BaseVertex.Convert(verts));
            return true;
        }

        /// <summary>
        /// Casts each element; anything that is not a BasePolygon throws InvalidCastException.
        /// </summary>
        public static BasePolygon[] Convert(System.Collections.ArrayList polys) {
            BasePolygon[] retVal = new BasePolygon[polys.Count];
            for (int i = 0; i < polys.Count; i++) {
                retVal[i] = (BasePolygon)polys[i];
            }
            return retVal;
        }

        public static System.Collections.ArrayList Convert(BasePolygon[] polys) {
            System.Collections.ArrayList retVal = new System.Collections.ArrayList();
            foreach (BasePolygon poly in polys) {
                retVal.Add(poly);
            }
            return retVal;
        }

        /// <summary>
        /// Compares by reference, not by content.
        /// </summary>
        public static bool Contains(BasePolygon poly, BasePolygon[] polys) {
            for (int i = 0; i < polys.Length; i++) {
                if (polys[i] == poly) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Position of the first reference-equal entry, or -1.
        /// </summary>
        public static int IndexOf(BasePolygon poly, BasePolygon[] polys) {
            for (int i = 0; i < polys.Length; i++) {
                if (polys[i] == poly) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Appends by copying into an array one longer and replacing vertices with it.
        /// </summary>
        public static void AddVertex(BasePolygon poly, BaseVertex vert) {
            BaseVertex[] verts = new BaseVertex[poly.vertices.Length + 1];
            for (int i = 0; i < poly.vertices.Length; i++) {
                verts[i] = poly.vertices[i];
            }
            verts[verts.Length - 1] = vert;
            poly.vertices = verts;
        }

        /// <summary>
        /// Valid indices run from 0 to vertices.Length, the latter appending, so [A, B, C] with
        /// index 1 and D becomes [A, D, B, C]. Any other index throws and leaves vertices
        /// unchanged.
        /// </summary>
        public static void InsertVertex(BasePolygon poly, int index, BaseVertex vert) {
            BaseVertex[] verts = new BaseVertex[poly.vertices.Length + 1];
            bool inserted = false;
            for (int i = 0; i < verts.Length; i++) {
                if (i == index) {
                    inserted = true;
                    verts[i] = vert;
                } else if (inserted) {
                    verts[i] = poly.vertices[i - 1];
                } else {
                    verts[i] = poly.vertices[i];
                }
            }
            if (inserted) {
                poly.vertices = verts;
            } else {
                throw new System.Exception();
            }
        }

        /// <summary>
        /// An index outside the array is silently ignored. Otherwise later vertices shift down one,
        /// so [A, B, C] with index 1 becomes [A, C].
        /// </summary>
        public static void RemoveVertex(BasePolygon poly, int index) {
            if (index > -1 && index < poly.vertices.Length) {
                BaseVertex[] verts = new BaseVertex[poly.vertices.Length - 1];
                bool removed = false;
                for (int i = 0; i < poly.vertices.Length; i++) {
                    if (i == index) {
                        removed = true;
                    } else if (removed) {
                        verts[i - 1] = poly.vertices[i];
                    } else {
                        verts[i] = poly.vertices[i];
                    }
                }
                poly.vertices = verts;
            }
        }

        /// <summary>
        /// Same append-by-copy as AddVertex, applied to edges.
        /// </summary>
        public static void AddEdge(BasePolygon poly, BaseEdge edge) {
            BaseEdge[] edges = new BaseEdge[poly.edges.Length + 1];
            for (int i = 0; i < poly.edges.Length; i++) {
                edges[i] = poly.edges[i];
            }
            edges[edges.Length - 1] = edge;
            poly.edges = edges;
        }

        /// <summary>
        /// Same index rules as InsertVertex: 0 to edges.Length is accepted, and any other index
        /// throws with edges unchanged.
        /// </summary>
        public static void InsertEdge(BasePolygon poly, int index, BaseEdge edge) {
            BaseEdge[] edges = new BaseEdge[poly.edges.Length + 1];
            bool inserted = false;
            for (int i = 0; i < edges.Length; i++) {
                if (i == index) {
                    inserted = true;
                    edges[i] = edge;
                } else if (inserted) {
                    edges[i] = poly.edges[i - 1];
                } else {
                    edges[i] = poly.edges[i];
                }
            }
            if (inserted) {
                poly.edges = edges;
            } else {
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored, as in RemoveVertex.
        /// </summary>
        public static void RemoveEdge(BasePolygon poly, int index) {
            if (index > -1 && index < poly.edges.Length) {
                BaseEdge[] edges = new BaseEdge[poly.edges.Length - 1];
                bool removed = false;
                for (int i = 0; i < poly.edges.Length; i++) {
                    if (i == index) {
                        removed = true;
                    } else if (removed) {
                        edges[i - 1] = poly.edges[i];
                    } else {
                        edges[i] = poly.edges[i];
                    }
                }
                poly.edges = edges;
            }
        }

        /// <summary>
        /// Removes the edge by reference. If it is absent, the i &lt; edges.Length guard keeps the
        /// copy in bounds and edges is left as it was: removing D from [A, B, C] copies A and B,
        /// skips C, and discards the result.
        /// </summary>
        public static void RemoveEdge(BasePolygon poly, BaseEdge edge) {
            if (poly.edges.Length > 0) {
                BaseEdge[] edges = new BaseEdge[poly.edges.Length - 1];
                bool removed = false;
                for (int i = 0; i < poly.edges.Length; i++) {
                    if (poly.edges[i] == edge) {
                        removed = true;
                    } else if (removed) {
                        edges[i - 1] = poly.edges[i];
                    } else if (i < edges.Length) {
                        edges[i] = poly.edges[i];
                    }
                }
                if (removed) {
                    poly.edges = edges;
                }
            }
        }

        /// <summary>
        /// Copies the group entries into a new holder, so later changes to the caller's list don't
        /// alter this polygon's membership; the group objects themselves are shared. A null or
        /// empty holder leaves polygonGroupHolder null.
        /// </summary>
        public BasePolygon(LanlaNor.PolygonTextureGroup polygonTextureGroup, LanlaNor.PolygonGroupHolder polygonGroupHolder) {
            if (polygonGroupHolder != null && polygonGroupHolder.polyGroups.Count > 0) {
                this.polygonGroupHolder = new LanlaNor.PolygonGroupHolder();
                foreach (object o in polygonGroupHolder.polyGroups) {
                    this.polygonGroupHolder.polyGroups.Add(o);
                }
            }
        }

        /// <summary>
        /// Setting the value also sets visibilityChanged on the change flags of the component
        /// reached through vertex 0. With no vertices, component or flags, only the local state
        /// changes.
        /// </summary>
        public bool hidden {
            get {
                return this.hiddenInternal;
            }
            set {
                this.hiddenInternal = value;
                if (vertices != null && vertices.Length > 0 && vertices[0].component != null && vertices[0].component.changeFlags != null) {
                    vertices[0].component.changeFlags.visibilityChanged = true;
                }
            }
        }

        /// <summary>
        /// Virtual hook used by SetVerticesBaseOnEdges; the base version only stores the array.
        /// </summary>
        public virtual void SetVertices(BaseVertex[] vertices) {
            this.vertices = vertices;
        }
    }
}
