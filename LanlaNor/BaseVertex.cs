/*
 * Holds per-vertex mesh data, plus static helpers that edit it. The edge, smooth-group,
 * attaching-group and mesh-index lists are arrays, and every add or remove builds a new array. A
 * reference taken before a call therefore keeps the old contents. AssignSmoothGroupNew builds
 * smooth groups from the polygons' smoothFlags. AssignAttachingSmoothGroup then sorts each
 * attaching group's polygons by those smooth groups, so it must run again after any smooth-group
 * change. Normals come from corner cross products on the polygons reached through the vertex's
 * edges, and skin weights are cut down to the heaviest four distinct bones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    public partial class BaseVertex
    {
        public BaseComponent component;

        /// <summary>
        /// vPos is the position used by every normal calculation below.
        /// </summary>
        public Vector3 vPos;
        public Vector3 worldPosition;
        /// <summary>
        /// These are parallel arrays filled by ApplySkinWeight. They hold at most four entries,
        /// heaviest weight first, or both are null when no bones are given.
        /// </summary>
        public float[] blendingWeights;
        public int[] blendingFrameIndices;

        /// <summary>
        /// The default colour is stored as a packed ARGB int.
        /// </summary>
        public int vertexColor = System.Drawing.Color.Blue.ToArgb();
        public bool selfHidden;
        public bool polyHidden;

        /// <summary>
        /// The collection fields start as empty arrays rather than null, and the Clear helpers
        /// reset them to empty arrays, so the helpers can read Length without null checks.
        /// </summary>
        public BaseEdge[] edges = new BaseEdge[] { };

        public VertexSmoothGroup[] smoothGroups = new VertexSmoothGroup[] { };
        public VertexAttachingGroup[] attachingGroups = new VertexAttachingGroup[] { };

        public int[] meshVerticesIndices = new int[] { };

        public bool symmetryCenter;
        public bool symmetryNone = true;
        public bool symmetryPositive;
        public int symmetryVertexIndex = -1;

        public bool generalFlag;
        public bool generalFlag1;
        public bool generalFlag2;
        public int index;




        #region skin blending processes
        /// <summary>
        /// Pairs a bone index with its weight so the two stay together while ApplySkinWeight sorts
        /// them.
        /// </summary>
        private class SkinBlendingUnit
        {
            public int boneIndex;
            public float weight;

            public SkinBlendingUnit(int boneIndex, float weight)
            {
                this.boneIndex = boneIndex;
                this.weight = weight;
            }
        }


        /// <summary>
        /// Orders units by weight in ascending order.
        /// </summary>
        private class SkinBlendingUnitSortClass : IComparer
        {

            #region IComparer Members

            public int Compare(object left, object right)
            {
                SkinBlendingUnit l = (SkinBlendingUnit)left;
                SkinBlendingUnit r = (SkinBlendingUnit)right;
                if ((l != null) && (r != null))
                {
                    if (l.weight == r.weight)
                    {
                        return 0;
                    }
                    else if (l.weight < r.weight)
                    {
                        return -1;
                    }
                    return 1;
                }
                // A null on either side compares as equal.
                return 0;

            }

            #endregion
        }


        /// <summary>
        /// Rebuilds the vertex's blending arrays from parallel lists of boxed int bone indices and
        /// boxed float weights. A boxed double would throw when unboxed to float, and weights needs
        /// at least as many entries as boneIndices. A repeated bone index keeps only its first
        /// weight. The rest are sorted heaviest first, cut to four and passed to
        /// NormalizeBlendingWeights. Example: bones [3,5,3,7,2,9] with weights [.1,.4,.2,.3,.05,.6]
        /// drop the second 3 and its .2. They sort to 9,5,7,3,2 and keep 9,5,7,3 with .6,.4,.3,.1.
        /// </summary>
        public static void ApplySkinWeight(BaseVertex vertex, ArrayList boneIndices, ArrayList weights)
        {
            // Both arrays are cleared first, so a null or empty bone list leaves them null.
            vertex.blendingFrameIndices = null;
            vertex.blendingWeights = null;

            if ((boneIndices != null) && (boneIndices.Count > 0))
            {
                bool[] removeTags = new bool[boneIndices.Count];
                for (int i = 0; i < removeTags.Length; i++)
                {
                    removeTags[i] = false;
                }
                // Marks every later repeat of a bone index, so only the first occurrence survives.
                for (int i = 0; i < boneIndices.Count; i++)
                {
                    int boneIndex1 = (int)boneIndices[i];
                    for (int j = (i + 1); j < boneIndices.Count; j++)
                    {
                        int boneIndex2 = (int)boneIndices[j];
                        if (boneIndex2 == boneIndex1)
                        {
                            removeTags[j] = true;
                        }
                    }
                }
                ArrayList boneUnits = new ArrayList();
                for (int i = 0; i < boneIndices.Count; i++)
                {
                    if (!removeTags[i])
                    {
                        boneUnits.Add(new BaseVertex.SkinBlendingUnit((int)boneIndices[i], (float)weights[i]));
                    }
                }

                if (boneUnits.Count > 0)
                {
                    // The list is sorted ascending and then reversed to get descending order.
                    // ArrayList.Sort is not stable, so units with equal weights can come out in
                    // either order.
                    boneUnits.Sort(new BaseVertex.SkinBlendingUnitSortClass());
                    boneUnits.Reverse();
                    // At most four bones are kept; fewer distinct bones give shorter arrays.
                    int dataCount = Math.Min(4, boneUnits.Count);
                    vertex.blendingFrameIndices = new int[dataCount];
                    vertex.blendingWeights = new float[dataCount];
                    for (int i = 0; i < dataCount; i++)
                    {
                        BaseVertex.SkinBlendingUnit soleUnit = (BaseVertex.SkinBlendingUnit)boneUnits[i];
                        vertex.blendingFrameIndices[i] = soleUnit.boneIndex;
                        vertex.blendingWeights[i] = soleUnit.weight;
                    }

                    BaseVertex.NormalizeBlendingWeights(vertex);
                }
            }
        }
        #endregion



        /// <summary>
        /// Folds all attaching groups into the first one. Every group is taken off the vertex, the
        /// polygons of the others go to VertexAttachingGroup.AddPolygons on the first, and that
        /// group is put back with its own u and v. Attaching smooth groups are rebuilt because the
        /// group's polygons changed. A vertex with no attaching groups is left untouched.
        /// </summary>
        public static void SortAttachingGroupsForExporting(BaseVertex vertex)
        {
            ArrayList newAgs = new ArrayList();

            foreach (VertexAttachingGroup vag in vertex.attachingGroups)
            {
                if (vag.polys.Length > 0)
                {
                    newAgs.Add(vag);
                }
                else
                {
                    newAgs.Add(vag);
                }
            }

            if (newAgs.Count > 0)
            {
                // Every group is removed, so after AddAttachingGroup below the vertex holds only
                // ag1.
                BaseVertex.RemoveAttachingGroups(vertex, newAgs);

                VertexAttachingGroup ag1 = (VertexAttachingGroup)newAgs[0];
                for (int i = 1; i < newAgs.Count; i++)
                {
                    VertexAttachingGroup ag2 = (VertexAttachingGroup)newAgs[i];
                    VertexAttachingGroup.AddPolygons(ag1, ag2.polys);
                }

                BaseVertex.AddAttachingGroup(vertex, ag1);

                BaseVertex.AssignAttachingSmoothGroup(vertex);
            }

        }


        /// <summary>
        /// Splits each attaching group whose polygons use more than one skinMaterial into one group
        /// per material. The polygons of the first material found stay in the original group. Each
        /// other material's polygons move to a new group that copies the original u and v.
        /// polygonTextureGroup is set to null on the split group and on every polygon in it.
        /// </summary>
        public static void SortAttachingConflict_Obselete(BaseVertex vertex)
        {
            ArrayList newAgs = new ArrayList();

            foreach (VertexAttachingGroup vag in vertex.attachingGroups)
            {
                ArrayList polyTextureGroupsInVag = new ArrayList();
                foreach (BasePolygon poly in vag.polys)
                {
                    if (!polyTextureGroupsInVag.Contains(poly.skinMaterial))
                    {
                        polyTextureGroupsInVag.Add(poly.skinMaterial);
                    }
                }

                // A group whose polygons share one material is not changed.
                if (polyTextureGroupsInVag.Count > 1)
                {
                    ArrayList[] polysInVertex = new ArrayList[polyTextureGroupsInVag.Count];
                    for (int i = 0; i < polyTextureGroupsInVag.Count; i++)
                    {
                        polysInVertex[i] = new ArrayList();
                        SkinMaterial matKit = (SkinMaterial)polyTextureGroupsInVag[i];
                        foreach (BasePolygon poly in vag.polys)
                        {
                            // This runs once per material for every polygon, so all polygons in
                            // the group are reset, not only the matching ones.
                            poly.polygonTextureGroup = null;
                            if (poly.skinMaterial == matKit)
                            {
                                polysInVertex[i].Add(poly);
                            }
                        }
                    }

                    vag.polygonTextureGroup = null;

                    // The loop starts at 1 because index 0 is the material that stays in the
                    // original group.
                    for (int i = 1; i < polysInVertex.Length; i++)
                    {
                        VertexAttachingGroup.RemovePolygons(vag, polysInVertex[i]);

                        VertexAttachingGroup newVAG = new VertexAttachingGroup();
                        newVAG.polys = BasePolygon.Convert(polysInVertex[i]);
                        newVAG.u = vag.u;
                        newVAG.v = vag.v;

                        newAgs.Add(newVAG);
                    }
                }

            }

            // New groups are appended after the loop, and attaching smooth groups are then rebuilt
            // to cover them.
            if (newAgs.Count > 0)
            {
                BaseVertex.AddAttachingGroups(vertex, newAgs);
                BaseVertex.AssignAttachingSmoothGroup(vertex);
            }

        }

        /// <summary>
        /// Returns each distinct polygon on either side of the vertex's edges, in edge order, using
        /// each polygon's generalFlag as a visited marker. The first pass clears the flags so that
        /// values left by other code cannot hide a polygon. On return, every listed polygon has
        /// generalFlag set to true, whatever it held before.
        /// </summary>
        public static ArrayList GetAllPolysFromEdges(BaseVertex vertex)
        {
            ArrayList polys = new ArrayList();

            foreach (BaseEdge edge in vertex.edges)
            {
                if (edge.polyA != null)
                {
                    edge.polyA.generalFlag = false;
                }
                if (edge.polyB != null)
                {
                    edge.polyB.generalFlag = false;
                }
            }

            foreach (BaseEdge edge in vertex.edges)
            {
                if ((edge.polyA != null) && (!edge.polyA.generalFlag))
                {
                    polys.Add(edge.polyA);
                    edge.polyA.generalFlag = true;
                }
                if ((edge.polyB != null) && (!edge.polyB.generalFlag))
                {
                    polys.Add(edge.polyB);
                    edge.polyB.generalFlag = true;
                }
            }

            return polys;
        }

        /// <summary>
        /// Lists the polygons of all smooth groups without dropping repeats, so a polygon in two
        /// groups appears twice.
        /// </summary>
        public static ArrayList GetAllPolysFromSmoothGroups(BaseVertex vertex)
        {
            ArrayList polys = new ArrayList();

            foreach (VertexSmoothGroup vsg1 in vertex.smoothGroups)
            {
                foreach (BasePolygon poly in vsg1.polys)
                {
                    polys.Add(poly);
                }
            }

            return polys;
        }

        /// <summary>
        /// Works the same way for attaching groups, and repeats are kept here too.
        /// </summary>
        public static ArrayList GetAllPolysFromAttachingGroups(BaseVertex vertex)
        {
            ArrayList polys = new ArrayList();

            foreach (VertexAttachingGroup vag in vertex.attachingGroups)
            {
                foreach (BasePolygon poly in vag.polys)
                {
                    polys.Add(poly);
                }
            }

            return polys;
        }

        /// <summary>
        /// Rebuilds the smooth groups from the polygons they already hold. The list is gathered
        /// before AssignSmoothGroupNew clears the groups.
        /// </summary>
        public static void AssignSmoothGroupNew(BaseVertex vertex)
        {
            AssignSmoothGroupNew(vertex, GetAllPolysFromSmoothGroups(vertex));
        }

        /// <summary>
        /// Replaces the vertex's smooth groups by clustering polys on shared smoothFlags bits, and
        /// empties the list passed in. Each cluster starts from the first remaining polygon. It
        /// keeps taking in any polygon that shares a bit with the union of flags gathered so far,
        /// so links are transitive. Example: with A=1, B=2, C=3, starting at A gives flags 1, and B
        /// shares nothing. C shares bit 1, so the union becomes 3, and then B shares bit 2, giving
        /// one group A, C, B. A polygon with flags 0 always forms its own group.
        /// </summary>
        public static void AssignSmoothGroupNew(BaseVertex vertex, ArrayList polys)
        {
            ClearSmoothGroups(vertex);

            ArrayList vsgs = new ArrayList();

            while (polys.Count > 0)
            {
                ArrayList group = new ArrayList();
                VertexSmoothGroup vsg = new VertexSmoothGroup();
                vsgs.Add(vsg);
                BasePolygon poly = (BasePolygon)polys[0];
                polys.Remove(poly);
                group.Add(poly);
                int flag = poly.smoothFlags;
                while (polys.Count > 0)
                {
                    bool found = false;
                    foreach (BasePolygon otherPoly in polys)
                    {
                        if ((flag & otherPoly.smoothFlags) != 0)
                        {
                            found = true;
                            // Breaking right after Remove stops the foreach from moving on over
                            // the changed list, which would throw. The scan then restarts from the
                            // front with the wider flag set.
                            polys.Remove(otherPoly);
                            group.Add(otherPoly);
                            flag |= otherPoly.smoothFlags;
                            break;
                        }
                    }
                    if (!found)
                    {
                        break;
                    }
                }
                vsg.polys = BasePolygon.Convert(group);
            }

            // All new groups are added at once, after ClearSmoothGroups emptied the field.
            AddSmoothGroups(vertex, vsgs);
        }





        /// <summary>
        /// Appends one new attaching group with the given polygons and u, v. Existing groups are
        /// kept, and no attaching smooth groups are built here.
        /// </summary>
        public static void AssignAttachingGroup(BaseVertex vertex, ArrayList polys, float u, float v)
        {
            VertexAttachingGroup vag = new VertexAttachingGroup();
            VertexAttachingGroup.AddPolygons(vag,polys);
            vag.u = u;
            vag.v = v;
            AddAttachingGroup(vertex,vag);
        }


        /// <summary>
        /// For each attaching group, sorts its polygons into buckets by the vertex smooth group
        /// that holds them. It then replaces the group's attaching smooth groups with one per
        /// bucket, in the order the smooth groups were first met. A polygon found in no smooth
        /// group goes into no bucket. The smooth groups must be current, so call this after
        /// AssignSmoothGroupNew or any smooth-group edit.
        /// </summary>
        public static void AssignAttachingSmoothGroup(BaseVertex vertex)
        {
            foreach (VertexAttachingGroup vag in vertex.attachingGroups)
            {
                ArrayList vsgList = new ArrayList();
                ArrayList parentPolysList = new ArrayList();
                foreach (BasePolygon agPoly in vag.polys)
                {
                    VertexSmoothGroup vsgParent = null;
                    foreach (VertexSmoothGroup vsg in vertex.smoothGroups)
                    {
                        foreach (BasePolygon vsgPoly in vsg.polys)
                        {
                            if (agPoly == vsgPoly)
                            {
                                vsgParent = vsg;
                                // This break leaves only the inner loop, and later smooth groups
                                // are still scanned, so a polygon held by several groups ends up
                                // under the last one.
                                break;
                            }
                        }
                    }

                    if (vsgParent != null)
                    {

                        int indexBegin = vsgList.IndexOf(vsgParent);
                        if (indexBegin == -1)
                        {
                            vsgList.Add(vsgParent);
                            parentPolysList.Add(new ArrayList());
                            indexBegin = vsgList.Count - 1;
                        }
                        ((ArrayList)parentPolysList[indexBegin]).Add(agPoly);
                    }
                }

                VertexAttachingGroup.ClearVertexAttachingSmoothGroups(vag);

                ArrayList list = new ArrayList();
                for (int index = 0; index < vsgList.Count; index++)
                {
                    VertexAttachingSmoothGroup vasg = new VertexAttachingSmoothGroup();
                    vasg.vertexSmoothGroup = (VertexSmoothGroup)vsgList[index];
                    vasg.polys = BasePolygon.Convert((ArrayList)parentPolysList[index]);
                    list.Add(vasg);
                }
                VertexAttachingGroup.AddVertexAttachingSmoothGroups(vag, list);
            }
        }




        /// <summary>
        /// Returns, in radians, the widest angle between corner normals of the polygons around the
        /// vertex, or 0 with fewer than two polygons. Each corner normal is the normalized cross
        /// product of the edges to the next and previous vertex. maxNormalCos holds the smallest
        /// pairwise dot product, which is the cosine of the widest angle. Example: two faces
        /// meeting at a right angle give a dot of 0 and a result of acos(0), about 1.571.
        /// </summary>
        public static float GetMaxNormalAngle(BaseVertex vertex)
        {
            ArrayList edgePolys = GetAllPolysFromEdges(vertex);
            Vector3[] normals = new Vector3[edgePolys.Count];
            for (int i = 0; i < edgePolys.Count; i++)
            {
                BasePolygon poly = (BasePolygon)edgePolys[i];

                for (int j = 0; j < poly.vertices.Length; j++)
                {
                    if (poly.vertices[j] == vertex)
                    {
                        // Wraps j-1 and j+1 around the polygon so that the first and last vertices
                        // find their neighbours.
                        int vBeginIndex = j - 1;
                        if (vBeginIndex < 0)
                        {
                            vBeginIndex += poly.vertices.Length;
                        }
                        int vNextIndex = j + 1;
                        vNextIndex %= poly.vertices.Length;

                        Vector3 v1 = poly.vertices[vNextIndex].vPos - poly.vertices[j].vPos;
                        Vector3 v2 = poly.vertices[vBeginIndex].vPos - poly.vertices[j].vPos;
                        Vector3 normal = Vector3.Cross(v1, v2);

                        normal.Normalize();
                        // If the normalized length is off from 1 by more than 0.1, as when the two
                        // edges are collinear, the corner counts as a zero normal. A zero normal
                        // dots to 0 with every other normal, so it reads as a right angle.
                        if (Math.Abs(1.0f - normal.Length()) > 0.1f)
                        {
                            normal = Vector3.Empty;
                        }

                        normals[i] = normal;
                        break;
                    }
                }
            }

            if (normals.Length > 1)
            {
                float maxNormalCos = float.MaxValue;

                for (int i = 0; i < normals.Length; i++)
                {
                    for (int j = (i + 1); j < normals.Length; j++)
                    {
                        float cos = Vector3.Dot(normals[i], normals[j]);
                        if (maxNormalCos > cos)
                        {
                            maxNormalCos = cos;
                        }
                    }
                }

                // The value is clamped because rounding can push the dot product of unit vectors
                // just past ±1, where Math.Acos returns NaN.
                maxNormalCos = Math.Max(-1.0f, Math.Min(1.0f, maxNormalCos));
                return (float)Math.Acos(maxNormalCos);
            }

            return 0.0f;
        }

        /// <summary>
        /// Averages corner normals over the vertex's edge polygons, using only those with selected
        /// set when selectedPolysOnly is true.
        /// </summary>
        public static Vector3 GetAverageNormal(BaseVertex vertex, bool selectedPolysOnly)
        {
            ArrayList edgePolys = GetAllPolysFromEdges(vertex);
            ArrayList polys = new ArrayList();
            foreach (BasePolygon poly in edgePolys)
            {
                if ((!selectedPolysOnly) || poly.selected)
                {
                    polys.Add(poly);
                }
            }

            return GetAverageNormal(vertex, polys);
        }

        /// <summary>
        /// Returns an angle-weighted average of the vertex's corner normals in polys. Each
        /// normalized corner normal is scaled by the angle between its two edges, as given by
        /// My3DUtil.GetAngleBetweenTwoVectors, so a corner twice as wide counts twice as much.
        /// Polygons without the vertex and degenerate corners add nothing. The result is
        /// Vector3.Empty for an empty list, or when the sum does not normalize to about unit
        /// length, as when opposite normals cancel.
        /// </summary>
        public static Vector3 GetAverageNormal(BaseVertex vertex, ArrayList polys)
        {
            Vector3 average = Vector3.Empty;

            if (polys.Count > 0)
            {
                foreach (BasePolygon poly in polys)
                {

                    for (int j = 0; j < poly.vertices.Length; j++)
                    {
                        if (poly.vertices[j] == vertex)
                        {
                            int vBeginIndex = j - 1;
                            if (vBeginIndex < 0)
                            {
                                vBeginIndex += poly.vertices.Length;
                            }
                            int vNextIndex = j + 1;
                            vNextIndex %= poly.vertices.Length;

                            Vector3 v1 = poly.vertices[vNextIndex].vPos - poly.vertices[j].vPos;
                            Vector3 v2 = poly.vertices[vBeginIndex].vPos - poly.vertices[j].vPos;
                            Vector3 normal = Vector3.Cross(v1, v2);

                            normal.Normalize();
                            if (Math.Abs(1.0f - normal.Length()) > 0.1f)
                            {
                                normal = Vector3.Empty;
                            }

                            if (normal != Vector3.Empty)
                            {
                                float angle = My3DUtil.GetAngleBetweenTwoVectors(v1, v2);
                                average += angle * normal;
                            }
                            break;
                        }
                    }
                }

                average.Normalize();
                if (Math.Abs(1.0f - average.Length()) > 0.1f)
                {
                    average = Vector3.Empty;
                }
            }

            return average;
        }



        /// <summary>
        /// Copies an ArrayList into a typed array. A null list gives an empty array, and an element
        /// that is not a BaseVertex throws InvalidCastException.
        /// </summary>
        public static BaseVertex[] Convert(ArrayList verts)
        {
            if (verts == null)
            {
                verts = new ArrayList();
            }
            BaseVertex[] vs = new BaseVertex[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                vs[i] = (BaseVertex)verts[i];
            }

            return vs;
        }
        /// <summary>
        /// Copies the other way; a null array gives an empty list.
        /// </summary>
        public static ArrayList Convert(BaseVertex[] verts)
        {
            if (verts == null)
            {
                verts = new BaseVertex[] { };
            }
            ArrayList list = new ArrayList();
            foreach (object obj in verts)
            {
                list.Add(obj);
            }

            return list;
        }

        public static bool Contains(BaseVertex vert, BaseVertex[] verts)
        {
            for (int i = 0; i < verts.Length; i++)
            {
                if (verts[i] == vert)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns -1 when vert is absent.
        /// </summary>
        public static int IndexOf(BaseVertex vert, BaseVertex[] verts)
        {
            for (int i = 0; i < verts.Length; i++)
            {
                if (verts[i] == vert)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Grows the array by one on each call and appends at the end, without checking for
        /// duplicates.
        /// </summary>
        public static void AddEdge(BaseVertex vert, BaseEdge edge)
        {
            BaseEdge[] newEdges = new BaseEdge[vert.edges.Length + 1];
            for (int i = 0; i < vert.edges.Length; i++)
            {
                newEdges[i] = vert.edges[i];
            }
            newEdges[newEdges.Length - 1] = edge;
            vert.edges = newEdges;
        }
        /// <summary>
        /// Builds an array one shorter without the matching edge, and keeps the old array when
        /// nothing matches. The i &lt; newEdges.Length guard stops the last element from
        /// overflowing the shorter array when there is no match. Example: removing b from [a, b, c]
        /// gives [a, c], while removing d leaves [a, b, c].
        /// </summary>
        public static void RemoveEdge(BaseVertex vert, BaseEdge edge)
        {
            if (vert.edges.Length > 0)
            {
                BaseEdge[] newEdges = new BaseEdge[vert.edges.Length - 1];

                bool found = false;
                for (int i = 0; i < vert.edges.Length; i++)
                {
                    if (vert.edges[i] == edge)
                    {
                        found = true;
                        continue;
                    }
                    else if (found)
                    {
                        newEdges[i - 1] = vert.edges[i];
                    }
                    else
                    {
                        if (i < newEdges.Length)
                        {
                            newEdges[i] = vert.edges[i];
                        }
                    }
                }

                if (found)
                {
                    vert.edges = newEdges;
                }
            }
        }
        /// <summary>
        /// Allocates only when there is something to clear.
        /// </summary>
        public static void ClearEdges(BaseVertex vert)
        {
            if (vert.edges.Length > 0)
            {
                vert.edges = new BaseEdge[] { };
            }
        }

        /// <summary>
        /// Appends one index, growing the array by one.
        /// </summary>
        public static void AddMeshVerticesIndex(BaseVertex vert, int index)
        {
            int[] newMeshVerticesIndices = new int[vert.meshVerticesIndices.Length + 1];
            for (int i = 0; i < vert.meshVerticesIndices.Length; i++)
            {
                newMeshVerticesIndices[i] = vert.meshVerticesIndices[i];
            }
            newMeshVerticesIndices[newMeshVerticesIndices.Length - 1] = index;
            vert.meshVerticesIndices = newMeshVerticesIndices;
        }
        public static void ClearMeshVerticesIndices(BaseVertex vert)
        {
            if (vert.meshVerticesIndices.Length > 0)
            {
                vert.meshVerticesIndices = new int[] { };
            }
        }

        public static void AddSmoothGroup(BaseVertex vert, VertexSmoothGroup vsg)
        {
            VertexSmoothGroup[] newSmoothGroups = new VertexSmoothGroup[vert.smoothGroups.Length + 1];
            for (int i = 0; i < vert.smoothGroups.Length; i++)
            {
                newSmoothGroups[i] = vert.smoothGroups[i];
            }
            newSmoothGroups[newSmoothGroups.Length - 1] = vsg;
            vert.smoothGroups = newSmoothGroups;
        }
        /// <summary>
        /// Appends the given groups after the existing ones in a new array. An empty input leaves
        /// the field as it was.
        /// </summary>
        public static void AddSmoothGroups(BaseVertex vert, ArrayList vsgsIn)
        {
            if (vsgsIn.Count == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.smoothGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vsgsIn)
            {
                newList.Add(obj);
            }

            vert.smoothGroups = VertexSmoothGroup.Convert(newList);
        }
        public static void AddSmoothGroups(BaseVertex vert, VertexSmoothGroup[] vsgsIn)
        {
            if (vsgsIn.Length == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.smoothGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vsgsIn)
            {
                newList.Add(obj);
            }

            vert.smoothGroups = VertexSmoothGroup.Convert(newList);
        }
        /// <summary>
        /// Uses the same one-shorter copy as RemoveEdge, and the array is unchanged when vsg is
        /// absent.
        /// </summary>
        public static void RemoveSmoothGroup(BaseVertex vert, VertexSmoothGroup vsg)
        {
            if (vert.smoothGroups.Length > 0)
            {
                VertexSmoothGroup[] newGroups = new VertexSmoothGroup[vert.smoothGroups.Length - 1];

                bool found = false;
                for (int i = 0; i < vert.smoothGroups.Length; i++)
                {
                    if (vert.smoothGroups[i] == vsg)
                    {
                        found = true;
                        continue;
                    }
                    else if (found)
                    {
                        newGroups[i - 1] = vert.smoothGroups[i];
                    }
                    else
                    {
                        if (i < newGroups.Length)
                        {
                            newGroups[i] = vert.smoothGroups[i];
                        }
                    }
                }

                if (found)
                {
                    vert.smoothGroups = newGroups;
                }
            }
        }
        /// <summary>
        /// For each entry in vsgsIn, removes its first occurrence, matched by ArrayList.Remove
        /// through Equals. Entries that are not present are ignored.
        /// </summary>
        public static void RemoveSmoothGroups(BaseVertex vert, ArrayList vsgsIn)
        {
            if (vsgsIn.Count == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.smoothGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vsgsIn)
            {
                newList.Remove(obj);
            }

            vert.smoothGroups = VertexSmoothGroup.Convert(newList);
        }
        public static void RemoveSmoothGroups(BaseVertex vert, VertexSmoothGroup[] vsgsIn)
        {
            if (vsgsIn.Length == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.smoothGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vsgsIn)
            {
                newList.Remove(obj);
            }

            vert.smoothGroups = VertexSmoothGroup.Convert(newList);
        }
        public static void ClearSmoothGroups(BaseVertex vert)
        {
            if (vert.smoothGroups.Length > 0)
            {
                vert.smoothGroups = new VertexSmoothGroup[] { };
            }
        }

        /// <summary>
        /// Uses the same append-by-copy as AddEdge.
        /// </summary>
        public static void AddAttachingGroup(BaseVertex vert, VertexAttachingGroup vag)
        {
            VertexAttachingGroup[] newAttachingGroups = new VertexAttachingGroup[vert.attachingGroups.Length + 1];
            for (int i = 0; i < vert.attachingGroups.Length; i++)
            {
                newAttachingGroups[i] = vert.attachingGroups[i];
            }
            newAttachingGroups[newAttachingGroups.Length - 1] = vag;
            vert.attachingGroups = newAttachingGroups;
        }
        public static void AddAttachingGroups(BaseVertex vert, ArrayList vagsIn)
        {
            if (vagsIn.Count == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.attachingGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vagsIn)
            {
                newList.Add(obj);
            }

            vert.attachingGroups = VertexAttachingGroup.Convert(newList);
        }
        public static void AddAttachingGroups(BaseVertex vert, VertexAttachingGroup[] vagsIn)
        {
            if (vagsIn.Length == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.attachingGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vagsIn)
            {
                newList.Add(obj);
            }

            vert.attachingGroups = VertexAttachingGroup.Convert(newList);
        }
        /// <summary>
        /// Uses the same one-shorter copy as RemoveEdge.
        /// </summary>
        public static void RemoveAttachingGroup(BaseVertex vert, VertexAttachingGroup vag)
        {
            if (vert.attachingGroups.Length > 0)
            {
                VertexAttachingGroup[] newGroups = new VertexAttachingGroup[vert.attachingGroups.Length - 1];

                bool found = false;
                for (int i = 0; i < vert.attachingGroups.Length; i++)
                {
                    if (vert.attachingGroups[i] == vag)
                    {
                        found = true;
                        continue;
                    }
                    else if (found)
                    {
                        newGroups[i - 1] = vert.attachingGroups[i];
                    }
                    else
                    {
                        if (i < newGroups.Length)
                        {
                            newGroups[i] = vert.attachingGroups[i];
                        }
                    }
                }

                if (found)
                {
                    vert.attachingGroups = newGroups;
                }
            }
        }
        /// <summary>
        /// Removes the first occurrence of each entry. SortAttachingGroupsForExporting passes every
        /// group here to empty the field.
        /// </summary>
        public static void RemoveAttachingGroups(BaseVertex vert, ArrayList vagsIn)
        {
            if (vagsIn.Count == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.attachingGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vagsIn)
            {
                newList.Remove(obj);
            }

            vert.attachingGroups = VertexAttachingGroup.Convert(newList);
        }
        public static void RemoveAttachingGroups(BaseVertex vert, VertexAttachingGroup[] vagsIn)
        {
            if (vagsIn.Length == 0) { return; }

            ArrayList newList = new ArrayList();
            foreach (object obj in vert.attachingGroups)
            {
                newList.Add(obj);
            }
            foreach (object obj in vagsIn)
            {
                newList.Remove(obj);
            }

            vert.attachingGroups = VertexAttachingGroup.Convert(newList);
        }
        public static void ClearAttachingGroups(BaseVertex vert)
        {
            if (vert.attachingGroups.Length > 0)
            {
                vert.attachingGroups = new VertexAttachingGroup[] { };
            }
        }

    }

}
