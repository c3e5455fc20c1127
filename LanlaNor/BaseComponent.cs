/*
 * Holds an editable polygon mesh and turns it into Direct3D vertex and index data. The mesh is
 * made of polygons, edges and vertices, where each vertex's smooth groups carry normals and its
 * attaching groups carry UVs. The two static construction methods build this topology from flat
 * point and face-index arrays: they drop out-of-range or degenerate faces, and they give a point
 * pair a fresh edge once its stored edges already have two faces. BuildMesh runs ComputeNormals,
 * then BuildMeshVertexInfo, then groups visible polygons by skin material, and fills vertex
 * arrays, fan-triangulated face indices, an attribute table and adjacency. For rendering it stores
 * these on the frame's mesh container; for export or fetching it creates a Mesh. UpdateNormals,
 * ApplyNormals, RetrieveNormals and ApplyVertexColor rewrite existing arrays in place, and they
 * depend on BuildMesh's walk order: vertex, then attaching group, then smooth group or fan corner.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
namespace LanlaNor
{
	/// <summary>
	/// One editable mesh object. The topology lists are the source data; the index maps, counts and
	/// the frame container's arrays are derived from them each time BuildMesh runs.
	/// </summary>
	public class BaseComponent
	{
        /// <summary>
        /// Change tracking; ChangeFlags.Clear moves the current flags into the Prev fields before
        /// resetting them.
        /// </summary>
        public ChangeFlags changeFlags = new ChangeFlags();

        public BaseCharacterHolder characterHolder;
        public FrameDerived frame;
        public MeshContainerDerived meshContainer;

        /// <summary>
        /// BasePolygon items. BuildMesh fan-triangulates each one, so a polygon with n vertices
        /// yields n - 2 triangles.
        /// </summary>
        public ArrayList polys = new ArrayList();
        public ArrayList borders = new ArrayList();
        /// <summary>
        /// BaseVertex items. Their order fixes the order of mesh vertices in BuildMesh and the
        /// order of normals read by ApplyNormals and returned by RetrieveNormals.
        /// </summary>
        public ArrayList vertices = new ArrayList();
        /// <summary>
        /// BaseEdge items, each linking two vertices and up to two polygons (polyA, polyB).
        /// </summary>
        public ArrayList edges = new ArrayList();
        public ArrayList isolatedVertices = new ArrayList();
        public int symmetrixAxis = -1;
        /// <summary>
        /// Set by ApplyNormals in standard mode. It is cleared by UpdateNormals and by BuildMesh
        /// unless fetchingMesh is set. RetrieveNormals returns null while it is false.
        /// </summary>
        public bool normalsModified = false;
        /// <summary>
        /// Normal list used in sharp-edge mode: ApplyNormals stores its input here and
        /// RetrieveNormals hands it back. BuildMesh clears it when renderInSharpEdges is set, and
        /// standard-mode ApplyNormals clears it too.
        /// </summary>
        public ArrayList normals;
        /// <summary>
        /// When true, BuildMesh always picks a textured vertex format, so UVs are written even if
        /// no used material names a texture file.
        /// </summary>
        public bool updateWithUV = false;
        /// <summary>
        /// Read through buildMeshInVertexColor; it selects the colored vertex formats and lets
        /// ApplyVertexColor run.
        /// </summary>
        public bool inVertexColorMode = false;
        public Vector3 massCenter;
        public Vector3 meshMassCenter;
        public float boundingRadius;
        public Vector3 boundingBoxCenterPoint;
        public float boundingBoxWidth;
        public float boundingBoxLength;
        public float boundingBoxHeight;

        /// <summary>
        /// Refilled by BuildMesh. Entry j is the material of attribute range j and of the j-th
        /// polygon bucket, and AssignMaterialToMesh builds its material arrays in the same order.
        /// </summary>
        public ArrayList skinMaterialsUsed = new ArrayList();
        public bool freezed = false;
        public bool symmetryWeld = false;
        public bool generalFlag = false;
        public bool generalFlag1 = false;

        /// <summary>
        /// Number of render vertices, counted by BuildMeshVertexInfo. It grows beyond the editable
        /// vertex count whenever a vertex is split across attaching groups, smooth groups or
        /// sharp-edge fan corners.
        /// </summary>
        protected int numMeshVertices = 0;
        /// <summary>
        /// Triangle count from the last BuildMeshVertexInfo call, summed as n - 2 per polygon.
        /// </summary>
        public int numFaces = 0;
         // it maps mesh vert indices to vertex indices
        protected int[] vertexIndexMap;
        /// <summary>
        /// For each mesh vertex, the index of the attaching group inside its BaseVertex that
        /// produced it.
        /// </summary>
        protected int[] attachingGroupIndexMap;
        // it maps mesh vert indices to UV vert indices
        protected int[] uvVertexIndexMap;
        /// <summary>
        /// Face index list, three entries per triangle, kept from BuildMesh only when exporting to
        /// MD5; other builds leave it unchanged.
        /// </summary>
        public ArrayList exportingMeshFaceIndices = null;

        /// <summary>
        /// When set, BuildMesh forces a textured format and creates a Mesh instead of updating the
        /// container's render arrays. It also reports adjacency through adjOut and leaves
        /// normalsModified unchanged.
        /// </summary>
        public bool fetchingMesh = false;

		/// <summary>
		/// Limits checked by BuildMesh against both the editable and the render vertex and triangle
		/// counts; at int.MaxValue no count can exceed them.
		/// </summary>
		public static int maxNumberVertices = int.MaxValue;
		public static int maxNumberFaces = int.MaxValue;

		/// <summary>
		/// Builds vertices, edges and polygons on component from a triangle list. points holds
		/// positions; normals and the two UV arrays are optional per-point data indexed like
		/// points; faceIndices holds three point indices per triangle. faceMappings gets one entry
		/// per input triangle: -1 if the triangle was dropped, otherwise its position among the
		/// faces built here, which is also its order among the polygons appended to
		/// component.polys. Example: triangles {0,1,2}, {0,0,3}, {2,1,4} give mappings {0,-1,1}.
		/// </summary>
		public static void ConstructComponentGeometryContent(
			BaseComponent component,
            Vector3[] points,
			Vector3[] normals,
            float[] mapUs,
            float[] mapVs,
			int[] faceIndices,
            out int[] faceMappings)
		{
            // One MeshPoint per input point, so meshPoints[i] starts as point i. Clones made later
            // are appended after these, and their sourcePointIndex still points back to the input
            // point.
            ArrayList meshPoints = new ArrayList();

			int i;
			MeshPoint meshPoint;
			for (i = 0 ; i < points.Length ; i++)
			{
				meshPoint = new MeshPoint();
				meshPoint.sourcePointIndex = i;
				meshPoint.vPos = points[i];
                // When given, normals, mapUs and mapVs must have at least points.Length entries.
                // UVs are read only when both UV arrays are present; otherwise u and v stay 0.
                if (normals != null)
                    meshPoint.vNormal = normals[i];

                if (mapUs != null && mapVs != null)
                {
					meshPoint.u = mapUs[i];
					meshPoint.v = mapVs[i];
                }

                meshPoints.Add(meshPoint);
			}

            ArrayList meshEdges = new ArrayList();
            ArrayList meshFaces = new ArrayList();

			// data checking 
			// exceed array, wrong indices
			int j;
			bool indicesInRange; 
			int corner;
            // dropFace marks triangles to drop: those with an out-of-range index and those with a
            // repeated corner.
            bool[] dropFace = new bool[faceIndices.Length / 3];
			// First pass, done before any point lookup. It drops triangles with an index outside
			// 0..points.Length-1, then registers each kept triangle's three sides as candidate
			// edges on both endpoints so the second pass can find them.
			for (j = 0 ; j < faceIndices.Length / 3 ; j++)
			{
				indicesInRange = true;
				for (corner = 0 ; corner < 3 ; corner++)
				{
					int index = faceIndices[3 * j + corner];
					if (index < 0 || index >= meshPoints.Count)
					{
						indicesInRange = false;
						break;
					}
				}

				if (!indicesInRange)
				{
					dropFace[j] = true;
					continue;
				}

				for (corner = 0 ; corner < 3 ; corner++)
				{
					int index = faceIndices[3 * j + corner];
					int index1 = faceIndices[3 * j + (corner + 1) % 3];

					MeshPoint ptA = (MeshPoint)meshPoints[index];
					MeshPoint ptB = (MeshPoint)meshPoints[index1];

					// AddEdge keeps only the first MeshEdge for each unordered point pair, so two
					// triangles sharing a side leave a single candidate edge on each endpoint.
					MeshEdge edge = new MeshEdge(ptA, ptB);
					ptA.AddEdge(edge);
					ptB.AddEdge(edge);
				}

				// The repeated-corner test comes after edge registration, so a degenerate triangle
				// still leaves candidate edges behind; they are published only if a kept triangle
				// claims them. Example: {4,4,7} is dropped here.
				int yci, mci, yycei;
				yci = faceIndices[3 * j];
				mci = faceIndices[3 * j + 1];
				yycei = faceIndices[3 * j + 2];
				if (yci == mci || yci == yycei || mci == yycei)
				{
					dropFace[j] = true;
					continue;
				}
			}

            // Second pass: a MeshFace is built for each kept triangle in input order, and the
            // mapping stays -1 for dropped ones.
            int[] newFaceMappings = new int[faceIndices.Length / 3];
			int i_, j_;
			for (i_ = 0 ; i_ < newFaceMappings.Length ; i_++)
			{
				newFaceMappings[i_] = -1;
                if (!dropFace[i_] && !dropFace[i_])
                {
                    // edgesP holds the edge chosen for each side, where side j_ runs from corner
                    // j_ to corner j_+1. bsEs flags a side whose chosen edge already records a
                    // second face.
                    MeshEdge[] edgesP = new MeshEdge[3];
                    bool[] bsEs = new bool[3];

					for (j_ = 0 ; j_ < 3 ; j_++)
					{
						bsEs[j_] = false;
						int index = faceIndices[3 * i_ + j_];
						int index1 = faceIndices[3 * i_ + (j_ + 1) % 3];

						MeshPoint ptA = (MeshPoint)meshPoints[index];
						MeshPoint ptB = (MeshPoint)meshPoints[index1];

						if (ptA == ptB) throw new Exception();

						// GetEdge returns the first stored edge for the pair that still has a free
						// face slot. When every stored edge for that pair is full, it creates and
						// stores a new one, so a third triangle on the same pair gets its own
						// edge.
						MeshEdge edge = ptA.GetEdge(ptA, ptB);
						if (edge == null) throw new Exception();
						edgesP[j_] = edge;
						if (edge.meshFaceB != null)
                            bsEs[j_] = true;
						else
							bsEs[j_] = false;
					}

                    ArrayList newEdgesForMesh = new ArrayList();
                    ArrayList newMeshPointsForMesh = new ArrayList();

					// No flagged side: the face uses the original points and the chosen edges
					// directly.
					if (!(bsEs[0]) && !(bsEs[1]) && !(bsEs[2]))
					{
						MeshFace face = new MeshFace();
						meshFaces.Add(face);
						newFaceMappings[i_] = meshFaces.Count - 1;

						for (j_ = 0 ; j_ < 3 ; j_++)
						{
							int index = faceIndices[3 * i_ + j_];
							int index1 = faceIndices[3 * i_ + (j_ + 1) % 3];

							MeshPoint ptA = (MeshPoint)meshPoints[index];
							MeshPoint ptB = (MeshPoint)meshPoints[index1];

							face.meshPoints.Add(ptA);

                            MeshEdge edge = edgesP[j_];
                            // The first face to claim an edge fills meshFaceA and publishes the
                            // edge, both to the output list and to the meshEgdes of both
                            // endpoints. A later face only fills meshFaceB, so each edge is
                            // published and listed on its points once.
                            if (edge.meshFaceA == null)
                            {
                                edge.meshFaceA = face;
                                newEdgesForMesh.Add(edge);
                                ptA.meshEgdes.Add(edge);
                                ptB.meshEgdes.Add(edge);
                            }
                            else
                                edge.meshFaceB = face;
							
							face.meshEdges.Add(edge);
						}  // for j_ = 0 ; j_ < 3 ; j_++
					}
					else
					{
						// At least one flagged side: for each one, the point at the side's far
						// corner is cloned, so this face gets its own copy of that point instead
						// of sharing it.
						MeshFace face = new MeshFace();
						meshFaces.Add(face);
						newFaceMappings[i_] = meshFaces.Count - 1;

						MeshPoint[] ptA_ = new MeshPoint[3];
						MeshPoint[] ptA__ = new MeshPoint[3];

						for (j_ = 0 ; j_ < 3 ; j_++)
						{
							int index = faceIndices[3 * i_ + j_];
							ptA_[j_] = (MeshPoint)meshPoints[index];
							if (bsEs[j_] && ptA__[j_] == null)
							{
								int index1 = faceIndices[3 * i_ + (j_ + 1) % 3];
								MeshPoint ptA1 = ((MeshPoint)meshPoints[index1]).Clone();
								ptA__[(j_ + 1) % 3] = ptA1;
								newMeshPointsForMesh.Add(ptA1);
							}
                        }

						// meshPointsT is the face's final corner list: the clone where one was
						// made, otherwise the original point.
						MeshPoint[] meshPointsT = new MeshPoint[3];
						int t;
						for (t = 0 ; t < 3 ; t++)
							meshPointsT[t] = ptA__[t] != null ? ptA__[t] : ptA_[t];

						MeshEdge[] edgesT = new MeshEdge[3];
						for (t = 0 ; t < 3 ; t++)
						{
							int index = t;
							int index1 = (t + 1) % 3;
							MeshPoint ptA = meshPointsT[index];
							MeshPoint ptB = meshPointsT[index1];

							face.meshPoints.Add(ptA);
							MeshEdge edge;
							// A side touching a cloned corner gets a brand-new edge owned by this
							// face alone; other sides reuse the chosen edge as in the unflagged
							// case.
							if (ptA__[index] != null || ptA__[index1] != null)
							{
								edge = new MeshEdge();
								edge.meshPointA = ptA;
								edge.meshPointB = ptB;
								edge.meshFaceA = face;
								newEdgesForMesh.Add(edge);
								ptA.meshEgdes.Add(edge);
								ptB.meshEgdes.Add(edge);
							}
							else
							{
								edge = edgesP[t];
								if (edge.meshFaceA == null)
								{
									edge.meshPointA = ptA;
									edge.meshPointB = ptB;
									edge.meshFaceA = face;
									newEdgesForMesh.Add(edge);
									ptA.meshEgdes.Add(edge);
									ptB.meshEgdes.Add(edge);
								}
								else
								{
									edge = edgesP[t];
									edge.meshFaceB = face;
								}
							}
							
							face.meshEdges.Add(edge);
						}
					}

					// New edges and clones are appended only after the face is complete, so clones
					// land at the end of meshPoints and the indices of earlier points never shift.
					foreach (object edge in newEdgesForMesh)
						meshEdges.Add(edge);
					foreach (object pt in newMeshPointsForMesh)
						meshPoints.Add(pt);
                }
			} // for i_

            // One BaseVertex per MeshPoint, clones included, so vertsP[k] pairs with
            // meshPoints[k].
            ArrayList vertsP = new ArrayList();

            // create real vertex, real edge, real face
            int i1;

            for (i1 = 0 ; i1 < meshPoints.Count ; i1++)
            {
                BaseVertex vert = new BaseVertex();
                vert.component = component;
                vertsP.Add(vert);

                ((MeshPoint)meshPoints[i1]).vertex = vert;
            }

            int i2;
            // One BaseEdge per published MeshEdge, appended to component.edges in publication
            // order.
            for (i2 = 0 ; i2 < meshEdges.Count ; i2++)
            {
                BaseEdge edge = new BaseEdge();
                component.edges.Add(edge);

                ((MeshEdge)meshEdges[i2]).edge = edge;
            }

            int j1;
            // Polygons are created in the input order of kept triangles. Corner hi and edge hi are
            // added together, so edge hi of a polygon runs from corner hi to corner hi+1.
            for (j1 = 0 ; j1 < faceIndices.Length / 3 ; j1++)
            {
                if (newFaceMappings[j1] != -1)
                {
                    MeshFace face = (MeshFace)meshFaces[newFaceMappings[j1]];
                    BasePolygon poly = new BasePolygon(null, null);
                    component.polys.Add(poly);
                    face.poly = poly;
                    int hi;
                    for (hi = 0 ; hi < face.meshPoints.Count ; hi++)
                    {
                        BasePolygon.AddVertex(poly, ((MeshPoint)face.meshPoints[hi]).vertex);
                        BasePolygon.AddEdge(poly, ((MeshEdge)face.meshEdges[hi]).edge);
                    }
                }
            }


            // Each BaseEdge is linked to its endpoints and faces; a null polyB marks a border edge
            // with only one face.
            int i3;
            for (i3 = 0 ; i3 < meshEdges.Count ; i3++)
            {
                BaseEdge edge = ((MeshEdge)meshEdges[i3]).edge;
                edge.vertA = ((MeshEdge)meshEdges[i3]).meshPointA.vertex;
                edge.vertB = ((MeshEdge)meshEdges[i3]).meshPointB.vertex;
                edge.polyA = ((MeshEdge)meshEdges[i3]).meshFaceA != null ? ((MeshEdge)meshEdges[i3]).meshFaceA.poly : null;
                edge.polyB = ((MeshEdge)meshEdges[i3]).meshFaceB != null ? ((MeshEdge)meshEdges[i3]).meshFaceB.poly : null;
            }

            // Each vertex is finished with its edges and position, then one smooth group and one
            // attaching group that both cover every polygon around it, with the normal and UV
            // taken from its point. A freshly built vertex is therefore fully smooth with a single
            // UV.
            int i_1;
            for (i_1 = 0 ; i_1 < meshPoints.Count ; i_1++)
            {
                BaseVertex vert = (BaseVertex)vertsP[i_1];
                MeshPoint meshPoint1 = (MeshPoint)meshPoints[i_1];
                foreach (MeshEdge me in ((MeshPoint)meshPoints[i_1]).meshEgdes)
                {
                    BaseVertex.AddEdge(vert, me.edge);
                }

                vert.vPos = ((MeshPoint)meshPoints[i_1]).vPos;

                // smooth group
                ArrayList polys = BaseVertex.GetAllPolysFromEdges(vert);
                VertexSmoothGroup smoothGroup = new VertexSmoothGroup();
                BaseVertex.AddSmoothGroup(vert, smoothGroup);
                smoothGroup.polys = BasePolygon.Convert(polys);
                smoothGroup.normal = ((MeshPoint)meshPoints[i_1]).vNormal;
                // attaching group
                polys = BaseVertex.GetAllPolysFromSmoothGroups(vert);
                VertexAttachingGroup attachingGroup = new VertexAttachingGroup();
                BaseVertex.AddAttachingGroup(vert, attachingGroup);
                attachingGroup.polys = BasePolygon.Convert(polys);
                attachingGroup.u = ((MeshPoint)meshPoints[i_1]).u;
                attachingGroup.v = ((MeshPoint)meshPoints[i_1]).v;
            }

            // The temporary lists are dropped; the built objects hold their own references.
            meshEdges = null;
            meshFaces = null;
            dropFace = null;

            // setup mapping
            ArrayList[] mapVertexes = new ArrayList[points.Length];
            int i2_;
            for (i2_ = 0 ; i2_ < points.Length ; i2_++)
            {
                mapVertexes[i2_] = new ArrayList();
            }
            int j2;
            // Only vertices that received at least one edge are appended to component.vertices, so
            // a point used by no kept triangle produces no listed vertex.
            for (j2 = 0 ; j2 < vertsP.Count ; j2++)
            {
                MeshPoint mp = (MeshPoint)meshPoints[j2];
                if (((BaseVertex)vertsP[j2]).edges.Length > 0)
                {
                    component.vertices.Add(vertsP[j2]);
                    mapVertexes[mp.sourcePointIndex].Add(j2);
                }
            }
            faceMappings = newFaceMappings;
		} // ConstructComponentGeometryContent

		/// <summary>
		/// Builds topology like ConstructComponentGeometryContent, but from polygons of any size:
		/// each arFaceIndices entry is an int[] of point indices, and no UVs are read. A polygon is
		/// dropped for fewer than three corners or for any repeated index. Every created vertex,
		/// isolated ones included, becomes component.vertices. The int[] arrays inside
		/// arFaceIndices are rewritten in place when a clone replaces a corner. vertexMappings[p]
		/// lists every vertex index derived from input point p, clones included.
		/// </summary>
		public static void ConstructComponentGeometryContent_OBJ(
			BaseComponent component,
			Vector3[] points,
			Vector3[] normals,
			ArrayList arFaceIndices,
			out ArrayList[] vertexMappings,
			out int[] faceMappings)
		{
			ArrayList meshPoints = new ArrayList();

			int i;
			MeshPoint meshPoint;
			for (i = 0 ; i < points.Length ; i++)
			{
				meshPoint = new MeshPoint();
				meshPoint.sourcePointIndex = i;
				meshPoint.vPos = points[i];
				if (normals != null)
					meshPoint.vNormal = normals[i];

				meshPoints.Add(meshPoint);
			}

			ArrayList meshEdges = new ArrayList();
			ArrayList meshFaces = new ArrayList();

			// data checking 
			// exceed array, wrong indices
			int j;
			bool indicesInRange; 
			int corner;
			// Per-polygon drop flags. The range check and edge registration mirror the triangle
			// version, using the polygon's own corner count.
			bool[] dropFace = new bool[arFaceIndices.Count];
			for (j = 0 ; j < arFaceIndices.Count ; j++)
			{
				int[] faceIndices = (int[])arFaceIndices[j];
				if (faceIndices.Length < 3)
				{
					dropFace[j] = true;
					continue;
				}
				indicesInRange = true;
				for (corner = 0 ; corner < faceIndices.Length ; corner++)
				{
					int index = faceIndices[corner];
					if (index < 0 || index >= meshPoints.Count)
					{
						indicesInRange = false;
						break;
					}
				}

				if (!indicesInRange)
				{
					dropFace[j] = true;
					continue;
				}

				for (corner = 0 ; corner < faceIndices.Length ; corner++)
				{
					int index = faceIndices[corner];
					int index1 = faceIndices[(corner + 1) % faceIndices.Length];

					MeshPoint ptA = (MeshPoint)meshPoints[index];
					MeshPoint ptB = (MeshPoint)meshPoints[index1];

					MeshEdge edge = new MeshEdge(ptA, ptB);
					ptA.AddEdge(edge);
					ptB.AddEdge(edge);
				}

				// Any repeated index drops the polygon, not only neighbouring repeats. Example:
				// {1,2,3,2} is dropped because 2 appears twice.
				for (corner = 0 ; corner < faceIndices.Length ; corner++)
				{
					int index = faceIndices[corner];
					int k1;
					for (k1 = corner + 1 ; k1 < faceIndices.Length ; k1++)
					{
						int index1 = faceIndices[k1];
						if (index == index1)
						{
							dropFace[j] = true;
							break;
						}
					}
					if (dropFace[j])
						break;
				}
			}

			int[] newFaceMappings = new int[arFaceIndices.Count];
			int i_, j_;
			// Second pass, in polygon input order; the mapping stays -1 for dropped polygons.
			for (i_ = 0 ; i_ < newFaceMappings.Length ; i_++)
			{
				int[] faceIndices = (int[])arFaceIndices[i_];

				newFaceMappings[i_] = -1;
				if (!dropFace[i_])
				{
					MeshEdge[] edgesP = new MeshEdge[faceIndices.Length];
					bool[] bsEs = new bool[faceIndices.Length];

					// nonAdj becomes true when any side's chosen edge already records a second
					// face, and the polygon then takes the cloning branch.
					bool nonAdj = false;
					for (j_ = 0 ; j_ < faceIndices.Length ; j_++)
					{
						bsEs[j_] = false;
						int index = faceIndices[j_];
						int index1 = faceIndices[(j_ + 1) % faceIndices.Length];

						MeshPoint ptA = (MeshPoint)meshPoints[index];
						MeshPoint ptB = (MeshPoint)meshPoints[index1];

						if (ptA == ptB)
							throw new Exception();

						MeshEdge edge = ptA.GetEdge(ptA, ptB);
						if (edge == null) throw new Exception();
						edgesP[j_] = edge;
						if (edge.meshFaceB != null)
						{
							bsEs[j_] = true;
							nonAdj = true;
						}
						else
							bsEs[j_] = false;
					}

					ArrayList newEdgesForMesh = new ArrayList();
					ArrayList newMeshPointsForMesh = new ArrayList();

					// No flagged side: the face uses the original points and chosen edges, with
					// publication rules as in the triangle version.
					if (!nonAdj)
					{
						MeshFace face = new MeshFace();
						meshFaces.Add(face);
						newFaceMappings[i_] = meshFaces.Count - 1;

						for (j_ = 0 ; j_ < faceIndices.Length ; j_++)
						{
							int index = faceIndices[j_];
							int index1 = faceIndices[(j_ + 1) % faceIndices.Length];

							MeshPoint ptA = (MeshPoint)meshPoints[index];
							MeshPoint ptB = (MeshPoint)meshPoints[index1];

							face.meshPoints.Add(ptA);

							MeshEdge edge = edgesP[j_];
							if (edge.meshFaceA == null)
							{
								edge.meshFaceA = face;
								newEdgesForMesh.Add(edge);
								ptA.meshEgdes.Add(edge);
								ptB.meshEgdes.Add(edge);
							}
							else
							{
								edge.meshFaceB = face;
							}

							face.meshEdges.Add(edge);
						}  // for j_ = 0 ; j_ < faceIndices.Length ; j_++
					}        
					else
					{
						// Cloning branch, generalised from the triangle version to n corners.
						MeshFace face = new MeshFace();
						meshFaces.Add(face);
						newFaceMappings[i_] = meshFaces.Count - 1;

						MeshPoint[] ptA_ = new MeshPoint[faceIndices.Length];
						MeshPoint[] ptA__ = new MeshPoint[faceIndices.Length];
						// newFaceIndices starts as a copy of the polygon's indices. A slot is
						// replaced by the index the clone will have once appended:
						// meshPoints.Count plus its position in newMeshPointsForMesh, minus one.
						// The copy is then written back into the caller's int[], which changes
						// arFaceIndices.
						int[] newFaceIndices = new int[faceIndices.Length];
						faceIndices.CopyTo(newFaceIndices, 0);

						for (j_ = 0 ; j_ < faceIndices.Length ; j_++)
						{
							int index = faceIndices[j_];
							ptA_[j_] = (MeshPoint)meshPoints[index];
							if (bsEs[j_])
							{
								if (ptA__[j_] == null)
								{
									int index1 = faceIndices[(j_ + 1) % faceIndices.Length];
									MeshPoint ptA1 = ((MeshPoint)meshPoints[index1]).Clone();
									ptA__[(j_ + 1) % faceIndices.Length] = ptA1;
									newMeshPointsForMesh.Add(ptA1);
									newFaceIndices[j_] = meshPoints.Count + newMeshPointsForMesh.Count - 1;
								}
							}
						}  // for j_ = 0 ; j_ < faceIndices.Length ; j_++
	
						// copy back
						newFaceIndices.CopyTo(faceIndices, 0);

						MeshPoint[] meshPointsT = new MeshPoint[faceIndices.Length];
						int t;
						for (t = 0 ; t < faceIndices.Length ; t++)
							meshPointsT[t] = ptA__[t] != null ? ptA__[t] : ptA_[t];

						MeshEdge[] edgesT = new MeshEdge[faceIndices.Length];
						// Sides touching a clone get new edges owned by this face; the other sides
						// reuse or complete the chosen edge.
						for (t = 0 ; t < faceIndices.Length ; t++)
						{
							int index = t;
							int index1 = (t + 1) % faceIndices.Length;
							MeshPoint ptA = meshPointsT[index];
							MeshPoint ptB = meshPointsT[index1];

							face.meshPoints.Add(ptA);
							MeshEdge edge;
							if (ptA__[index] != null || ptA__[index1] != null)
							{
								edge = new MeshEdge();
								edge.meshPointA = ptA;
								edge.meshPointB = ptB;
								edge.meshFaceA = face;
								newEdgesForMesh.Add(edge);
								ptA.meshEgdes.Add(edge);
								ptB.meshEgdes.Add(edge);
							}
							else
							{
								edge = edgesP[t];
								if (edge.meshFaceA == null)
								{
									edge.meshPointA = ptA;
									edge.meshPointB = ptB;
									edge.meshFaceA = face;
									newEdgesForMesh.Add(edge);
									ptA.meshEgdes.Add(edge);
									ptB.meshEgdes.Add(edge);
								}
								else
								{
									edge = edgesP[t];
									edge.meshFaceB = face;
								}
							}

							face.meshEdges.Add(edge);
						}
					}

					// As in the triangle version, edges and clones are appended after the polygon
					// is done, so existing indices stay valid.
					foreach (object edge in newEdgesForMesh)
						meshEdges.Add(edge);
					foreach (object pt in newMeshPointsForMesh)
						meshPoints.Add(pt);
				}
			} // for i_

			ArrayList vertsP = new ArrayList();

			// create real vertex, real edge, real face
			int i1;

			// One BaseVertex per MeshPoint. Because component.vertices is replaced below, vertex k
			// here is also component.vertices[k].
			for (i1 = 0 ; i1 < meshPoints.Count ; i1++)
			{
				BaseVertex vert = new BaseVertex();
				vert.component = component;
				vertsP.Add(vert);

				((MeshPoint)meshPoints[i1]).vertex = vert;
			}

			int i2;
			for (i2 = 0 ; i2 < meshEdges.Count ; i2++)
			{
				BaseEdge edge = new BaseEdge();
				component.edges.Add(edge);

				((MeshEdge)meshEdges[i2]).edge = edge;
			}

			int j1;
			for (j1 = 0 ; j1 < arFaceIndices.Count ; j1++)
			{
				if (newFaceMappings[j1] != -1)
				{
					MeshFace face = (MeshFace)meshFaces[newFaceMappings[j1]];
					BasePolygon poly = new BasePolygon(null, null);
					component.polys.Add(poly);
					face.poly = poly;
					int hi;
					for (hi = 0 ; hi < face.meshPoints.Count ; hi++)
					{
						BasePolygon.AddVertex(poly, ((MeshPoint)face.meshPoints[hi]).vertex);
						BasePolygon.AddEdge(poly, ((MeshEdge)face.meshEdges[hi]).edge);
					}
				}
			}


			int i3;
			for (i3 = 0 ; i3 < meshEdges.Count ; i3++)
			{
				BaseEdge edge = ((MeshEdge)meshEdges[i3]).edge;
				edge.vertA = ((MeshEdge)meshEdges[i3]).meshPointA.vertex;
				edge.vertB = ((MeshEdge)meshEdges[i3]).meshPointB.vertex;
				edge.polyA = ((MeshEdge)meshEdges[i3]).meshFaceA != null ? ((MeshEdge)meshEdges[i3]).meshFaceA.poly : null;
				edge.polyB = ((MeshEdge)meshEdges[i3]).meshFaceB != null ? ((MeshEdge)meshEdges[i3]).meshFaceB.poly : null;
			}

			int i_1;
			for (i_1 = 0 ; i_1 < meshPoints.Count ; i_1++)
			{
				BaseVertex vert = (BaseVertex)vertsP[i_1];
				MeshPoint meshPoint1 = (MeshPoint)meshPoints[i_1];
				foreach (MeshEdge me in ((MeshPoint)meshPoints[i_1]).meshEgdes)
				{
					BaseVertex.AddEdge(vert, me.edge);
				}

				vert.vPos = ((MeshPoint)meshPoints[i_1]).vPos;

				// smooth group
				ArrayList polys = BaseVertex.GetAllPolysFromEdges(vert);
				VertexSmoothGroup smoothGroup = new VertexSmoothGroup();
				BaseVertex.AddSmoothGroup(vert, smoothGroup);
				smoothGroup.polys = BasePolygon.Convert(polys);
				smoothGroup.normal = ((MeshPoint)meshPoints[i_1]).vNormal;
				// attaching group
				polys = BaseVertex.GetAllPolysFromSmoothGroups(vert);
				VertexAttachingGroup attachingGroup = new VertexAttachingGroup();
				BaseVertex.AddAttachingGroup(vert, attachingGroup);
				attachingGroup.polys = BasePolygon.Convert(polys);
				attachingGroup.u = ((MeshPoint)meshPoints[i_1]).u;
				attachingGroup.v = ((MeshPoint)meshPoints[i_1]).v;
			}

			meshEdges = null;
			meshFaces = null;
			dropFace = null;
			// This replaces component.vertices rather than extending it, so vertex indices equal
			// meshPoints indices, which vertexMappings relies on.
			component.vertices = vertsP;

			// setup mapping
			vertexMappings = new ArrayList[points.Length];
			int i2_;
			for (i2_ = 0 ; i2_ < points.Length ; i2_++)
			{
				vertexMappings[i2_] = new ArrayList();
			}
			int j2;
			// Example: if point 5 was cloned once and the clone became vertex 12,
			// vertexMappings[5] ends as {5, 12}.
			for (j2 = 0 ; j2 < vertsP.Count ; j2++)
			{
				MeshPoint mp = (MeshPoint)meshPoints[j2];
				vertexMappings[mp.sourcePointIndex].Add(j2);
			}
			faceMappings = newFaceMappings;
		} // ConstructComponentGeometryContent_OBJ

        /// <summary>
        /// Temporary point used only while topology is built. storeEdges holds candidate edges for
        /// lookup by point pair; meshEgdes holds the edges a face actually claimed and becomes the
        /// vertex's edge list.
        /// </summary>
        private class MeshPoint
        {
			public int sourcePointIndex;
            public int meshVertexIndex;
            public BaseVertex vertex;
            public ArrayList meshEgdes = new ArrayList();
			public Vector3 vPos;
			public Vector3 vNormal;
			public float u, v;

            ArrayList storeEdges = new ArrayList();

            public MeshPoint() { }

            /// <summary>
            /// Copies position, normal, UV and both indices, but no edges or vertex, so a clone
            /// starts unattached.
            /// </summary>
            public MeshPoint Clone()
            {
                MeshPoint pt = new MeshPoint();
                pt.sourcePointIndex = sourcePointIndex;
                pt.meshVertexIndex = meshVertexIndex;
                pt.vPos = vPos;
				pt.vNormal = vNormal;
				pt.u = u;
				pt.v = v;
                
                return pt;
            }

            /// <summary>
            /// Stores edge unless one for the same unordered pair is already present; A-B and B-A
            /// count as the same pair.
            /// </summary>
            public void AddEdge(MeshEdge edge)
            {
                bool bAdd = false;
                foreach (MeshEdge ed_ in storeEdges)
                {
                    if (ed_.meshPointA == edge.meshPointA && ed_.meshPointB == edge.meshPointB ||
                        ed_.meshPointA == edge.meshPointB && ed_.meshPointB == edge.meshPointA)
                    {
                        bAdd = true;
                    }
                }

                if (!bAdd)
                    storeEdges.Add(edge);
            }

            /// <summary>
            /// Returns the first stored edge for the pair, in either direction, that still has an
            /// empty face slot. If there is none, a new edge is created and stored on this point
            /// only, so the result is never null.
            /// </summary>
            public MeshEdge GetEdge(MeshPoint ptA, MeshPoint ptB)
            {
                MeshEdge edgeP = null;

                foreach (MeshEdge ed_ in storeEdges)
                {
                    if (ed_.meshPointA == ptA && ed_.meshPointB == ptB ||
                        ed_.meshPointA == ptB && ed_.meshPointB == ptA)
                    {
                        if (ed_.meshFaceA == null || ed_.meshFaceB == null)
                        {
                            edgeP = ed_;
                            break;
                        }
                    }
                }

                if (edgeP == null)
                {
                    edgeP = new MeshEdge(ptA, ptB);
                    storeEdges.Add(edgeP);
                }

                 return edgeP;
            }

        } // class MeshPoint
        /// <summary>
        /// Temporary edge: edge is the BaseEdge made for it, meshFaceA the first face that claimed
        /// it and meshFaceB the second.
        /// </summary>
        private class MeshEdge
        {
            public BaseEdge edge;
            public MeshPoint meshPointA;
            public MeshPoint meshPointB;
            public MeshFace meshFaceA;
            public MeshFace meshFaceB;

            public MeshEdge() { }
            public MeshEdge(MeshPoint ptA, MeshPoint ptB)
            {
                meshPointA = ptA;
                meshPointB = ptB;
            }
        } // class MeshEdge

        /// <summary>
        /// Temporary face. meshPoints[k] and meshEdges[k] are added together, so edge k starts at
        /// corner k.
        /// </summary>
        private class MeshFace
        {
            public BasePolygon poly;
            public ArrayList meshPoints = new ArrayList();
            public ArrayList meshEdges = new ArrayList();
        } // class MeshFace

        /// <summary>
        /// Reads and writes the name of the frame's mesh container. Without a frame or container
        /// the getter returns null and the setter does nothing.
        /// </summary>
        public string Name
        {
            get
            {
                if (frame != null && frame.MeshContainer != null)
                {
                    return frame.MeshContainer.Name;
                }
                else
                    return null;
            }
            set
            {
                if (frame != null && frame.MeshContainer != null)
                    frame.MeshContainer.Name = value;
            }
        }

        /// <summary>
        /// Read-only alias of inVertexColorMode, used by BuildMesh and ApplyVertexColor.
        /// </summary>
        bool buildMeshInVertexColor
        {
            get
            {
                return inVertexColorMode;
            }
        }

        /// <summary>
        /// In the base class a component is always visible and the setter has no effect; derived
        /// types may override both.
        /// </summary>
        public virtual bool hidden
        {
            set
            {
            }
            get
            {
                return false;
            }
        }

        public int NumVertices
        {
            get { return vertices.Count; }
        }

        /// <summary>
        /// Triangle count after fan triangulation, n - 2 per polygon. Example: a quad and a
        /// pentagon give 2 + 3 = 5.
        /// </summary>
        public int NumFaces
        {
            get
            {
                int nTriangles = 0;
                foreach (BasePolygon polyP in polys)
                {
                    nTriangles += (polyP.vertices.Length - 2);
                }

                return nTriangles;
            }
        }

        /// <summary>
        /// Per-frame change flags; the Prev fields hold the values from before the last Clear.
        /// </summary>
        public class ChangeFlags
        {
            public bool modifiedPrev = true;
            public bool modified = true;
            public bool transformed;
            public bool skinModified;
            public bool visibilityChanged;

            public bool transformedPrev = false;
            public bool skinModifiedPrev = false;
            public bool visibilityChangedPrev = false;

            /// <summary>
            /// Copies each current flag into its Prev field, then resets the current flags. Since
            /// modified starts true, the first Clear leaves modifiedPrev true.
            /// </summary>
            public void Clear()
            {
                modifiedPrev = modified;
                transformedPrev = transformed;
                skinModifiedPrev = skinModified;
                visibilityChangedPrev = visibilityChanged;

                modified = false;
                transformed = false;
                skinModified = false;
                visibilityChanged = false;
            }
        }

        /// <summary>
        /// Copies the normals state, counts, bounds and the three index maps into component, giving
        /// it its own arrays and its own normals list of copied vectors. The topology lists are not
        /// copied here.
        /// </summary>
        public virtual void Clone(BaseComponent component
            , Hashtable materialTable, Hashtable polyGroupTable)
        {
            component.normalsModified = normalsModified;
            if (normals != null)
            {
                component.normals = new ArrayList();
                foreach (Vector3 nn in normals)
                {
                    component.normals.Add(nn);
                }
            }

            component.numMeshVertices = numMeshVertices;
            component.numFaces = numFaces;
            component.inVertexColorMode = inVertexColorMode;
            component.massCenter = massCenter;
            component.meshMassCenter = meshMassCenter;
            component.boundingRadius = boundingRadius;
            component.boundingBoxCenterPoint = boundingBoxCenterPoint;
            component.boundingBoxWidth = boundingBoxWidth;
            component.boundingBoxLength = boundingBoxLength;
            component.boundingBoxHeight = boundingBoxHeight;

            if (vertexIndexMap != null)
            {
                component.vertexIndexMap = new int[vertexIndexMap.Length];
                vertexIndexMap.CopyTo(component.vertexIndexMap, 0);
            }
            if (attachingGroupIndexMap != null)
            {
                component.attachingGroupIndexMap = new int[attachingGroupIndexMap.Length];
                attachingGroupIndexMap.CopyTo(component.attachingGroupIndexMap, 0);
            }
            if (uvVertexIndexMap != null)
            {
                component.uvVertexIndexMap = new int[uvVertexIndexMap.Length];
                uvVertexIndexMap.CopyTo(component.uvVertexIndexMap, 0);
            }
        }

        /// <summary>
        /// Builds material, texture-bundle and alpha arrays parallel to skinMaterialsUsed, so index
        /// j matches attribute id j of BuildMesh's attribute table, and passes them to the frame's
        /// mesh container. A bundle is cloned only when it has at least one device; otherwise its
        /// slot is null.
        /// </summary>
        protected void AssignMaterialToMesh()
        {
            ExtendedMaterial[] emsA = new ExtendedMaterial[skinMaterialsUsed.Count];
            DeviceTextureBundle[] dtbBA = new DeviceTextureBundle[skinMaterialsUsed.Count];
            bool[] alphaStatesA = new bool[skinMaterialsUsed.Count];
            for (int i = 0 ; i < skinMaterialsUsed.Count ; i++)
            {
                emsA[i].Material3D = ((SkinMaterial)skinMaterialsUsed[i]).material;
                if (((SkinMaterial)skinMaterialsUsed[i]).textureBundle != null
                    && ((SkinMaterial)skinMaterialsUsed[i]).textureBundle.devices.Count > 0)
                {
                    dtbBA[i] = ((SkinMaterial)skinMaterialsUsed[i]).textureBundle.Clone();
                }
                else
                {
                    dtbBA[i] = null;
                }
                emsA[i].TextureFilename = ((SkinMaterial)skinMaterialsUsed[i]).fileNameOnObject;
                alphaStatesA[i] = ((SkinMaterial)skinMaterialsUsed[i]).alphaState;
            }
            ((MeshContainerDerived)frame.MeshContainer).SetTextureBundles(dtbBA);
            ((MeshContainerDerived)frame.MeshContainer).SetTextureAlphaStates(alphaStatesA);
            frame.MeshContainer.SetMaterials(emsA);
        }

        /// <summary>
        /// Computes the tangent and bitangent of triangle vert1-vert2-vert3 of poly. Each corner's
        /// UV comes from the first of its attaching groups whose polygons include poly; a corner
        /// with no such group keeps UV 0,0. The results are made perpendicular to vertexNormal but
        /// are not normalized; callers normalize them.
        /// </summary>
        void ComputeTextureTangent(
            BasePolygon poly,
            Vector3 vertexNormal,
            BaseVertex vert1, BaseVertex vert2, BaseVertex vert3,
            out Vector3 tangent, out Vector3 bitangent)
        {
            tangent = Vector3.Empty;
            bitangent = Vector3.Empty;

            BaseVertex[] verts = new BaseVertex[] { vert1, vert2, vert3 };
            float[] us = new float[3];
            float[] vs = new float[3];
            int i;
            for (i = 0 ; i < 3 ; i++)
            {
                BaseVertex vert = verts[i];
                foreach (VertexAttachingGroup vag in vert.attachingGroups)
                {
                    if (BasePolygon.Contains(poly, vag.polys))
                    {
                        us[i] = vag.u;
                        vs[i] = vag.v;

                        break;
                    }
                }
            }

            My3DUtil.ComputeTextureTangent(
                verts[0].vPos, verts[1].vPos, verts[2].vPos,
                us[0], us[1], us[2], vs[0], vs[1], vs[2],
                out tangent, out bitangent);
            
            // make it perpendicular to normal
            tangent -= Vector3.Dot(tangent, vertexNormal) * vertexNormal;
            // Removing the projection onto vertexNormal is exact only when vertexNormal has unit
            // length, for the tangent above as well as here.
            bitangent -= Vector3.Dot(bitangent, vertexNormal) * vertexNormal;
        }

        /// <summary>
        /// Computes one tangent and bitangent per vertex, in vertices order, by summing over every
        /// polygon of all its attaching groups. ComputeFaceAngles runs first because the sums are
        /// weighted by corner angles, and the angle arrays are released at the end.
        /// </summary>
        public void ComputeTextureTengents_Obselete(
            out ArrayList tangents, out ArrayList bitangents)
        {
            // compute face angle
            foreach (BasePolygon polyP in polys)
            {
                BasePolygon.ComputeFaceAngles(polyP);
            }

            tangents = new ArrayList();
            bitangents = new ArrayList();

            foreach (BaseVertex vert in vertices)
            {
                Vector3 vertexNormal = BaseVertex.GetAverageNormal(vert, false);

                Vector3 tangent, bitangent;

                Vector3 tangentSum = Vector3.Empty, bitangentSum = Vector3.Empty;

                foreach (VertexAttachingGroup va_ in vert.attachingGroups)
                {
                    foreach (BasePolygon polyP in va_.polys)
                    {
                        int k;
                        for (k = 0 ; k < polyP.vertices.Length ; k++)
                        {
                            // Fan triangle k of an n-gon is (0, k+1, k+2). Corner 0 lies in every
                            // fan triangle, corner 1 only in triangle 0, and corner n-1 only in
                            // triangle n-3; any other corner k lies in triangle k-2 as its third
                            // corner and triangle k-1 as its second. Example: pentagon corner 2
                            // uses triangles (0,1,2) and (0,2,3).
                            if (polyP.vertices[k] == vert)
                            {  // check index 
                                if (k == 0)
                                {
                                    int l;
                                    for (l = 0 ; l < polyP.vertices.Length - 2 ; l++)
                                    {
                                        ComputeTextureTangent(
                                            polyP, vertexNormal,
                                            polyP.vertices[0], polyP.vertices[l + 1], polyP.vertices[l + 2],
                                            out tangent, out bitangent);

                                        tangentSum += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[l][0];
                                        bitangentSum += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[l][0];
                                    }
                                } // if (k == 0)
                                else
                                {
                                    if (k == 1)
                                    {
                                        ComputeTextureTangent(
                                            polyP, vertexNormal,
                                            polyP.vertices[0], polyP.vertices[1], polyP.vertices[2],
                                            out tangent, out bitangent);

                                        tangentSum += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[0][1];
                                        bitangentSum += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[0][1];
                                    }
                                    else
                                    {
                                        if (k == polyP.vertices.Length - 1)
                                        {
                                            ComputeTextureTangent(
                                                polyP, vertexNormal,
                                                polyP.vertices[0], polyP.vertices[polyP.vertices.Length - 2], polyP.vertices[polyP.vertices.Length - 1],
                                                out tangent, out bitangent);

                                            tangentSum += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[polyP.vertices.Length - 3][2];
                                            bitangentSum += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[polyP.vertices.Length - 3][2];
                                        }
                                        else
                                        {
                                            ComputeTextureTangent(
                                                polyP, vertexNormal,
                                                polyP.vertices[0], polyP.vertices[k - 1], polyP.vertices[k],
                                                out tangent, out bitangent);

                                            tangentSum += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[k - 2][2];
                                            bitangentSum += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[k - 2][2];

                                            ComputeTextureTangent(
                                                polyP, vertexNormal,
                                                polyP.vertices[0], polyP.vertices[k], polyP.vertices[k + 1],
                                                out tangent, out bitangent);

                                            tangentSum += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[k - 1][1];
                                            bitangentSum += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[k - 1][1];
                                        }
                                    }
                                }

                                break;
                            } // if (polyP.vertices[k] == vert)
                        } // for (k = 0 ; k < polyP.vertices.Length ; k++)
                    } // foreach (BasePolygon polyP in va_.polys)
                } // foreach (VertexAttachingGroup va_ in vert.attachingGroups)

                // The angle-weighted sums are normalized and added to the output lists at the
                // vertex's position.
                tangentSum = My3DUtil.NormalizeVector3(tangentSum);
                bitangentSum = My3DUtil.NormalizeVector3(bitangentSum);

                tangents.Add(tangentSum);
                bitangents.Add(bitangentSum);
            } // foreach (BaseVertex vert in vertices)

            // The per-polygon angles are released; later users must call ComputeFaceAngles again.
            foreach (BasePolygon polyP in polys)
            {
                polyP.arFaceAngles = null;
            }
        }

        /// <summary>
        /// Drops the cached tangent info of every attaching group; ComputeTextureTengents recreates
        /// it.
        /// </summary>
        public void ClearTextureTengentInfos()
        {
            foreach (BaseVertex vert in vertices)
            {
                foreach (VertexAttachingGroup va_ in vert.attachingGroups)
                {
                    va_.textrueTangentInfo = null;
                }
            }
        }

        /// <summary>
        /// Works like the obsolete version but stores a separate tangent frame in each attaching
        /// group. A vertex split by a UV seam therefore gets one tangent per UV group instead of
        /// one shared average.
        /// </summary>
        public void ComputeTextureTengents()
        {
            // compute face angle
            foreach (BasePolygon polyP in polys)
            {
                BasePolygon.ComputeFaceAngles(polyP);
            }

            foreach (BaseVertex vert in vertices)
            {
                Vector3 vertexNormal = BaseVertex.GetAverageNormal(vert, false);

                Vector3 tangent, bitangent;

                foreach (VertexAttachingGroup va_ in vert.attachingGroups)
                {
                    // The cache is reused or created, then zeroed before accumulating.
                    if (va_.textrueTangentInfo == null)
                        va_.textrueTangentInfo = new VertexAttachingGroup.TextrueTangentInfo();
                    va_.textrueTangentInfo.txTangent = Vector3.Empty;
                    va_.textrueTangentInfo.txBitangent = Vector3.Empty;

                    foreach (BasePolygon polyP in va_.polys)
                    {
                        int k;
                        for (k = 0 ; k < polyP.vertices.Length ; k++)
                        {
                            if (polyP.vertices[k] == vert)
                            {  // check index 
                                // The corner-to-fan-triangle selection matches the obsolete
                                // version, weighted by the angle at that corner.
                                if (k == 0)
                                {
                                    int l;
                                    for (l = 0 ; l < polyP.vertices.Length - 2 ; l++)
                                    {
                                        ComputeTextureTangent(
                                            polyP, vertexNormal,
                                            polyP.vertices[0], polyP.vertices[l + 1], polyP.vertices[l + 2],
                                            out tangent, out bitangent);

                                        va_.textrueTangentInfo.txTangent += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[l][0];
                                        va_.textrueTangentInfo.txBitangent += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[l][0];
                                    }
                                }  // if (k == 0)
                                else
                                {
                                    if (k == 1)
                                    {
                                        ComputeTextureTangent(
                                            polyP, vertexNormal,
                                            polyP.vertices[0], polyP.vertices[1], polyP.vertices[2],
                                            out tangent, out bitangent);

                                        va_.textrueTangentInfo.txTangent += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[0][1];
                                        va_.textrueTangentInfo.txBitangent += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[0][1];
                                    }
                                    else
                                    {
                                        if (k == polyP.vertices.Length - 1)
                                        {
                                            ComputeTextureTangent(
                                                polyP, vertexNormal,
                                                polyP.vertices[0], polyP.vertices[polyP.vertices.Length - 2], polyP.vertices[polyP.vertices.Length - 1],
                                                out tangent, out bitangent);

                                            va_.textrueTangentInfo.txTangent += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[polyP.vertices.Length - 3][2];
                                            va_.textrueTangentInfo.txBitangent += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[polyP.vertices.Length - 3][2];
                                        }
                                        else
                                        {
                                            ComputeTextureTangent(
                                                polyP, vertexNormal,
                                                polyP.vertices[0], polyP.vertices[k - 1], polyP.vertices[k],
                                                out tangent, out bitangent);

                                            va_.textrueTangentInfo.txTangent += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[k - 2][2];
                                            va_.textrueTangentInfo.txBitangent += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[k - 2][2];

                                            ComputeTextureTangent(
                                                polyP, vertexNormal,
                                                polyP.vertices[0], polyP.vertices[k], polyP.vertices[k + 1],
                                                out tangent, out bitangent);

                                            va_.textrueTangentInfo.txTangent += My3DUtil.NormalizeVector3(tangent) * polyP.arFaceAngles[k - 1][1];
                                            va_.textrueTangentInfo.txBitangent += My3DUtil.NormalizeVector3(bitangent) * polyP.arFaceAngles[k - 1][1];
                                        }
                                    }
                                }

                                break;
                            } // if (polyP.vertices[k] == vert)
                        } // for (k = 0 ; k < polyP.vertices.Length ; k++)
                    } // foreach (BasePolygon polyP in va_.polys)

                    // Normalized per attaching group, independently of the vertex's other groups.
                    va_.textrueTangentInfo.txTangent = My3DUtil.NormalizeVector3(va_.textrueTangentInfo.txTangent);
                    va_.textrueTangentInfo.txBitangent = My3DUtil.NormalizeVector3(va_.textrueTangentInfo.txBitangent);
                } // foreach (VertexAttachingGroup va_ in vert.attachingGroups)
            } // foreach (BaseVertex vert in vertices)

            foreach (BasePolygon polyP in polys)
            {
                polyP.arFaceAngles = null;
            }
        }

        /// <summary>
        /// Recomputes the fan-triangle normals of affectedPolys. Unless sharp-edge rendering is
        /// active outside export, it also recomputes the normal of every smooth group of
        /// affectedVertices. polygonVertexIndexTables must map each polygon in those smooth groups
        /// to a vertex-to-corner table. Each smooth-group normal is the sum of the normals of the
        /// fan triangles touching that corner, weighted by the angle at the corner, then
        /// normalized.
        /// </summary>
        protected void ComputeNormals(
            Hashtable polygonVertexIndexTables,
            ArrayList affectedVertices, ArrayList affectedPolys)
        {
            foreach (BasePolygon poly in affectedPolys)
            {
                BasePolygon.ComputeNormals(poly);
            }

            // Sharp-edge rendering uses face normals directly, so smooth-group normals are needed
            // only when smoothing or exporting.
            if (!characterHolder.renderInSharpEdges || characterHolder.exporting)
            {
                // compute face angle
                foreach (BasePolygon polyP in affectedPolys)
                {
                    BasePolygon.ComputeFaceAngles(polyP);
                }

                foreach (BaseVertex vert in affectedVertices)
                {
                    foreach (VertexSmoothGroup vs in vert.smoothGroups)
                    {
                        vs.normal = Vector3.Empty;
                        foreach (BasePolygon polya in vs.polys)
                        {
                            Hashtable vertexIndexTable = (Hashtable)polygonVertexIndexTables[polya];
                            int index = (int)vertexIndexTable[vert];
                            // Corner 0 touches every fan triangle, so every triangle normal is
                            // added with its corner-0 angle.
                            if (index == 0)
                            {
                                // average all face normals
                                int k;
                                for (k = 0 ; k < polya.normals.Length ; k++)
                                {
                                    vs.normal += polya.normals[k] * polya.arFaceAngles[k][0];
                                }
                            }
                            else if (index == 1)
                            {
                                // Corner 1 touches only triangle 0. If that triangle has zero
                                // area, FindNextValidNormalFace picks another triangle to take the
                                // normal from, and nothing is added when it returns -1.
                                if (!polya.emptyArea[0])
                                    vs.normal += polya.normals[0] * polya.arFaceAngles[0][1];
                                else
                                {
                                    int hs = BasePolygon.FindNextValidNormalFace(polya, 0, true);
                                    if (hs != -1)
                                        vs.normal += polya.normals[hs] * polya.arFaceAngles[hs][1];
                                }
                            }
                            else if (index == polya.vertices.Length - 1)
                            {
                                // The last corner touches only the last triangle. A zero-area
                                // triangle is handled as for corner 1, but with
                                // FindNextValidNormalFace's flag false.
                                if (!polya.emptyArea[polya.normals.Length - 1])
                                    vs.normal += polya.normals[polya.normals.Length - 1] * polya.arFaceAngles[polya.normals.Length - 1][2];
                                else
                                {
                                    int hs = BasePolygon.FindNextValidNormalFace(polya, polya.normals.Length - 1, false);
                                    if (hs != -1)
                                        vs.normal += polya.normals[hs] * polya.arFaceAngles[hs][2];
                                }
                            }
                            else
                            {
                                // A middle corner k touches triangle k-2 as its third corner and
                                // triangle k-1 as its second. Example: pentagon corner 3 adds
                                // triangles 1 and 2.
                                if (!polya.emptyArea[index - 2])
                                    vs.normal += polya.normals[index - 2] * polya.arFaceAngles[index - 2][2];
                                else
                                {
                                    int hs = BasePolygon.FindNextValidNormalFace(polya, index - 2, false);
                                    if (hs != -1)
                                        vs.normal += polya.normals[hs] * polya.arFaceAngles[hs][2];
                                }
                                if (!polya.emptyArea[index - 1])
                                    vs.normal += polya.normals[index - 1] * polya.arFaceAngles[index - 1][1];
                                else
                                {
                                    int hs = BasePolygon.FindNextValidNormalFace(polya, index - 1, true);
                                    if (hs != -1)
                                        vs.normal += polya.normals[hs] * polya.arFaceAngles[hs][1];
                                }
                            }
                        }
                        // normalize it             
                        vs.normal = My3DUtil.NormalizeVector3(vs.normal);
                    }
                }
            }

            // reset to null
            foreach (BasePolygon polyP in affectedPolys)
            {
                polyP.arFaceAngles = null;
            }
       }

        /// <summary>
        /// Assigns render vertex numbers and fills polygonMeshVertexIndexTable with an int[] of
        /// mesh vertex indices for each polygon, after resetting and recounting numMeshVertices and
        /// numFaces. The numbering must follow the same walk BuildMesh uses to fill the vertex
        /// arrays; otherwise face indices would point at the wrong vertices.
        /// </summary>
        protected void BuildMeshVertexInfo(
            Hashtable polygonVertexIndexTables,
            out Hashtable polygonMeshVertexIndexTable)
        {
            numMeshVertices = 0;
            numFaces = 0;

            polygonMeshVertexIndexTable = new Hashtable();
            // Smooth layout: one mesh vertex per attaching smooth group, numbered in vertex,
            // attaching group, smooth group order. Each polygon's table has one entry per corner.
            if (!characterHolder.renderInSharpEdges || characterHolder.exporting)
            {
                Hashtable vsVertexIndexTable = new Hashtable();
                // compute number mesh vertices so we need to also construct the hashtable
                foreach (BaseVertex vP in vertices)
                {
                    foreach (VertexAttachingGroup vaP in vP.attachingGroups)
                    {
                        foreach (VertexAttachingSmoothGroup vsP in vaP.smoothGroups)
                        {
                            // Hashtable.Add throws on a duplicate key, so each attaching smooth
                            // group must appear under only one vertex and attaching group.
                            vsVertexIndexTable.Add(vsP, numMeshVertices);
                            numMeshVertices++;
                        }
                    }
                }

                // so we can compute the vertex index for each polygon
                foreach (BasePolygon polyP in polys)
                {
                    numFaces += (polyP.vertices.Length - 2);
                    int[] vertexIndexTable = new int[polyP.vertices.Length];
                    polygonMeshVertexIndexTable.Add(polyP, vertexIndexTable);
                    int j;
                    for (j = 0 ; j < polyP.vertices.Length ; j++)
                    {
                        BaseVertex vert = polyP.vertices[j];
                        // A corner's mesh vertex is the smooth group that also contains the
                        // polygon, taken from the first attaching group containing the polygon. If
                        // no group matches, the entry stays 0.
                        foreach (VertexAttachingGroup va_ in vert.attachingGroups)
                        {
                            if (BasePolygon.Contains(polyP, va_.polys))
                            {
                                foreach (VertexAttachingSmoothGroup vs_ in va_.smoothGroups)
                                {
                                    if (BasePolygon.Contains(polyP, vs_.polys))
                                    {
                                        vertexIndexTable[j] = (int)vsVertexIndexTable[vs_];

                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Sharp layout: every fan triangle gets its own three corner vertices, so a
                // polygon needs h = 3(n-2) entries. Slots 0..n-3 hold corner 0 for each triangle,
                // slot n-2 holds corner 1, slot n-1+2(k-2) and the next slot hold middle corner k,
                // and the final slot holds corner n-1. Example: a quad uses 6 slots: corner 0 in 0
                // and 1, corner 1 in 2, corner 2 in 3 and 4, corner 3 in 5.
                foreach (BasePolygon polyP in polys)
                {
                    numFaces += (polyP.vertices.Length - 2);
                    int h = polyP.vertices.Length - 2 + 2 + (polyP.vertices.Length - 3) * 2;
                    int[] vertexIndexTable = new int[h];
                    polygonMeshVertexIndexTable.Add(polyP, vertexIndexTable);
                }
                // Numbers are handed out by walking vertices, then attaching groups, then their
                // polygons. BuildMesh and ApplyVertexColor use the same walk when writing
                // sharp-layout vertices.
                foreach (BaseVertex vert in vertices)
                {
                    foreach (VertexAttachingGroup va_ in vert.attachingGroups)
                    {
                        foreach (BasePolygon polyP in va_.polys)
                        {
                            Hashtable vertexIndexTable = (Hashtable)polygonVertexIndexTables[polyP];
                            int vertIndex = (int)vertexIndexTable[vert];
                            int[] meshVertexIndexTable = (int[])polygonMeshVertexIndexTable[polyP];
                            if (vertIndex == 0)
                            {
                                int i;
                                for (i = 0 ; i < polyP.vertices.Length - 2 ; i++)
                                {
                                    meshVertexIndexTable[i] = numMeshVertices;
                                    ++numMeshVertices;
                                }
                            }
                            else if (vertIndex == 1 || vertIndex == polyP.vertices.Length - 1)
                            {
                                if (vertIndex == 1)
                                {
                                    meshVertexIndexTable[polyP.vertices.Length - 2] = numMeshVertices;
                                }
                                else
                                {
                                    // The last corner takes the final slot n-2+1+2(n-3), which
                                    // equals 3(n-2)-1.
                                    meshVertexIndexTable[polyP.vertices.Length - 2 + 1 + (polyP.vertices.Length - 3) * 2] = numMeshVertices;
                                }
                                ++numMeshVertices;
                            }
                            else
                            {
                                int i;
                                for (i = 0 ; i < 2 ; i++)
                                {
                                    meshVertexIndexTable[polyP.vertices.Length - 2 + 1 + (vertIndex - 2) * 2 + i] = numMeshVertices;
                                    ++numMeshVertices;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the global mesh triangle of the polygon across edge from poly, for the adjacency
        /// array, or -1. The result is -1 when the edge has no other polygon, the other polygon has
        /// no meshFaceIndices, or it is hidden outside export. It is also -1 when the first smooth
        /// group of edge.vertA does not contain both polygons: both loops break after their first
        /// pass, so only that one group is examined.
        /// </summary>
        protected int FindAdjFaceIndex(BasePolygon poly, BaseEdge edge,  Hashtable polygonEdgeIndexTables)
        {
            int retIndex = -1; // invalid index

            BasePolygon adjPoly = (edge.polyA != poly) ? edge.polyA : edge.polyB;
            if (adjPoly != null)
            {
                if (adjPoly.meshFaceIndices != null)
                {
                    if (!adjPoly.hidden || characterHolder.exporting)
                    {
                        foreach (VertexSmoothGroup vs_ in edge.vertA.smoothGroups)
                        {
                            if (BasePolygon.Contains(poly, vs_.polys) && BasePolygon.Contains(adjPoly, vs_.polys))
                            {
                                foreach (VertexSmoothGroup vs1_ in edge.vertA.smoothGroups)
                                {
                                    if (BasePolygon.Contains(poly, vs1_.polys) && BasePolygon.Contains(adjPoly, vs1_.polys))
                                    {
                                        Hashtable edgeIndexTable = (Hashtable)polygonEdgeIndexTables[adjPoly];
                                        int index = (int)edgeIndexTable[edge];

                                        // The other polygon's table gives the edge's side index
                                        // there. GetFaceIndexFromEdgeIndex turns that into one of
                                        // its fan triangles, and meshFaceIndices maps it to the
                                        // global triangle number.
                                        retIndex = adjPoly.meshFaceIndices[BasePolygon.GetFaceIndexFromEdgeIndex(adjPoly, index)];
                                    }
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }

            return retIndex;
        }

        /// <summary>
        /// Maps each polygon to a vertex-to-corner table; a vertex listed twice in a polygon keeps
        /// its last corner index.
        /// </summary>
        private Hashtable BuildPolygonVertexIndexTable()
        {
            Hashtable ht = new Hashtable();
            int i;
            for (i = 0 ; i < polys.Count ; i++)
            {
                BasePolygon pP = (BasePolygon)polys[i];
                Hashtable ht1 = new Hashtable();
                int j;
                for (j = 0 ; j < pP.vertices.Length ; j++)
                {
                    ht1[pP.vertices[j]] = j;
                }
                ht.Add(pP, ht1);
            }
            
            return ht;
        }

        /// <summary>
        /// Rewrites only the color of the container's existing colored vertex arrays, walking
        /// vertices in the order BuildMesh filled them. It therefore relies on arrays left by a
        /// non-exporting BuildMesh in vertex color mode. In gray and transparent character modes,
        /// each vertex's own color is replaced by that material's diffuse color.
        /// </summary>
        public void ApplyVertexColor()
        {
            if (!buildMeshInVertexColor)
                return;

            if (characterHolder.exporting)
                return;

            if (frame == null)
                return;

            if (frame.MeshContainer == null)
                return;

            MeshContainerDerived msC = (MeshContainerDerived)frame.MeshContainer;

            if (msC.vertsPositionNormalColored == null
                && msC.vertsPositionNormalColoredTextured == null)
                return;

            CustomVertex.PositionNormalColored[] vertsPNC =
                    msC.vertsPositionNormalColored;
            Character.PositionNormalColoredTextured[] vertsPNCT =
                msC.vertsPositionNormalColoredTextured;
            bool bPNCT = (vertsPNCT !=  null) ? true : false;
			
            Hashtable polygonMeshVertexIndexTable = null;

            // In sharp mode the walk needs each vertex's corner index per polygon to know how many
            // fan vertices it owns.
            if (characterHolder.renderInSharpEdges)
                polygonMeshVertexIndexTable = BuildPolygonVertexIndexTable();

            int n = 0;
            int i, j, k;
            for (i = 0 ; i < vertices.Count ; i++)
            {
                BaseVertex vert = (BaseVertex)vertices[i];

                int ar = vert.vertexColor;
                if (characterHolder.CharacterObject.RenderingInGrayMaterial)
                {
                    Material grayMat = Character.GetGrayMaterial(characterHolder.CharacterObject);
                    System.Drawing.Color color = grayMat.Diffuse;
                    ar = color.ToArgb();
                }
                else if (characterHolder.CharacterObject.drawInTransparent)
                {
                    Material trMat = Character.GetTransparentMaterial(characterHolder.CharacterObject);
                    System.Drawing.Color color = trMat.Diffuse;
                    ar = color.ToArgb();
                }

                for (j = 0 ; j < vert.attachingGroups.Length ; j++)
                {
                    VertexAttachingGroup va = vert.attachingGroups[j];
                    // Smooth layout: one mesh vertex per attaching smooth group.
                    if (!characterHolder.renderInSharpEdges)
                    {
                        foreach (VertexAttachingSmoothGroup vsm_ in va.smoothGroups)
                        {
                            if (!bPNCT)
                                vertsPNC[n].Color = ar;
                            else
                                vertsPNCT[n].color = ar;

                            ++n;
                        }
                    }
                    else
                    {
                        foreach (BasePolygon opoly in va.polys)
                        {
							Hashtable vertexIndexTable = (Hashtable)polygonMeshVertexIndexTable[opoly];
							int index = (int)vertexIndexTable[vert];
							// Sharp layout counts, matching BuildMesh: corner 0 owns n-2 vertices,
							// corners 1 and n-1 own one each, and every other corner owns two.
							if (index == 0)
							{
								for (k = 0 ; k < opoly.vertices.Length - 2 ; k++)
								{
									if (!bPNCT)
										vertsPNC[n].Color = ar;
									else
										vertsPNCT[n].color = ar;

									++n;
								}
							}
							else if (index == 1 || index == opoly.vertices.Length - 1)
							{
								if (index == 1)
								{
									if (!bPNCT)
										vertsPNC[n].Color = ar;
									else
										vertsPNCT[n].color = ar;
								}
								else
								{
									if (!bPNCT)
										vertsPNC[n].Color = ar;
									else
										vertsPNCT[n].color = ar;
								}
								++n;
							}
							else
							{
								int u;
								for (u = 0 ; u < 2 ; u++)
								{
									if (!bPNCT)
										vertsPNC[n].Color = ar;
									else
										vertsPNCT[n].color = ar;
									++n;
								}
							}
						}
                    }
                }
            }
        }

        /// <summary>
        /// Reorders polys into chains of neighbours. From each unvisited polygon it follows
        /// neighbours through the last edge, or through the second-to-last when the last is a
        /// border, until it reaches a visited polygon or none. generalFlag marks unvisited polygons
        /// and ends false on all of them. The old list object is cleared, so any holder of it sees
        /// it empty.
        /// </summary>
        void OptimizePolysOrder()
        {
            foreach(BasePolygon poly in polys)
            {
                poly.generalFlag = true;
            }

            ArrayList arPolys = new ArrayList();
            foreach(BasePolygon poly in polys)
            {
                if (poly.generalFlag)
                {
                    GrowPolyArrayFromAdj(poly, arPolys);
                }
            }
            polys.Clear();
            polys = arPolys;
        }

        /// <summary>
        /// Adds poly and recurses into one unvisited neighbour, one recursion level per polygon in
        /// a chain, so a long chain means deep recursion.
        /// </summary>
        void GrowPolyArrayFromAdj(BasePolygon poly, ArrayList arPolys)
        {
            poly.generalFlag = false;
            arPolys.Add(poly);

            BaseEdge ed = poly.edges[poly.vertices.Length - 1];
            BasePolygon polyAdj = null;
            if (ed.polyA == poly)
            {
                polyAdj = ed.polyB;
            }
            else
            {
                polyAdj = ed.polyA;
            }
            if (polyAdj == null)
            {
                ed = poly.edges[poly.vertices.Length - 2];
                if (ed.polyA == poly)
                {
                    polyAdj = ed.polyB;
                }
                else
                {
                    polyAdj = ed.polyA;
                }
            }
            if (polyAdj != null && polyAdj.generalFlag)
            {
                GrowPolyArrayFromAdj(polyAdj, arPolys);
            }
        }
 
        /// <summary>
        /// Builds the same data as BuildMesh, with the same steps and layout. It differs in three
        /// ways: it records each vertex's mesh vertex indices through
        /// BaseVertex.ClearMeshVerticesIndices and AddMeshVerticesIndex, it has no adjacency
        /// output, and it ignores fetchingMesh. It returns a Mesh only on the X export path.
        /// </summary>
        public Mesh BuildMesh_Old(AbstractGraphicWindow graphicWindow)
        {
            Mesh mesh = null;

            // Every polygon gets fresh zeroed meshFaceIndices, so FindAdjFaceIndex never reads
            // indices from a previous build; hidden polygons left out of this build keep zeros.
            foreach (BasePolygon poly in polys)
            {
                poly.meshFaceIndices = new int[poly.vertices.Length - 2];
            }

            try
            {
            // The editable counts are checked here. The render counts, which grow with splitting,
            // are checked after BuildMeshVertexInfo.
            if (vertices.Count > maxNumberVertices)
            {
                MessageBox.Show("Number vertices is over the limit of " + maxNumberVertices.ToString(),
                    "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw new NumVerticesOutOfRangeException(vertices.Count, false);
            }
            int numTriangles = 0;
            foreach (BasePolygon polyP in polys)
            {
                numTriangles += (polyP.vertices.Length - 2);
            }
            if (numTriangles > maxNumberFaces)
                throw new NumFacesOutOfRangeException(numTriangles, false);

            if (characterHolder.renderInSharpEdges)
                normals = null;

            characterHolder.ComputeProfileData();

            if (characterHolder.exporting && !characterHolder.exportTexture)
            {
                foreach (BaseVertex vertP in vertices)
                    BaseVertex.SortAttachingGroupsForExporting(vertP);
            }

			// Per-polygon vertex and edge corner tables, as in BuildMesh.
			Hashtable vertexIndexTables = new Hashtable();
			Hashtable edgeIndexTables = new Hashtable();
			// build vertex index hashtable, so we can figure out where 
			// the vertex is for solving tangent
			int i;
			for (i = 0 ; i < polys.Count ; i++)
			{
                BasePolygon polyP = (BasePolygon)polys[i];
				Hashtable vertexTable = new Hashtable();
				Hashtable edgeTable = new Hashtable();
				int j;

				for (j = 0 ; j < polyP.vertices.Length ; j++)
				{
					vertexTable[polyP.vertices[j]] = j;
					edgeTable[polyP.edges[j]] = j;
				}

				vertexIndexTables.Add(polyP, vertexTable);
				edgeIndexTables.Add(polyP, edgeTable);
			}

			// Normals come first, then render vertex numbering; the array sizes below depend on
			// numMeshVertices.
			ComputeNormals(
				vertexIndexTables,
				vertices, polys);

			Hashtable polygonMeshVertexIndexTable;
			BuildMeshVertexInfo(vertexIndexTables, out polygonMeshVertexIndexTable);

            if (numMeshVertices > maxNumberVertices || numFaces > maxNumberFaces)
            {
                if (numMeshVertices > maxNumberVertices)
                {
                    MessageBox.Show("Number vertices is over the limit of " + maxNumberVertices.ToString(),
                        "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new NumVerticesOutOfRangeException(numMeshVertices, true);
                }
                else
                {
                    MessageBox.Show("Number faces is over the limit of " + maxNumberFaces.ToString(),
                        "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new NumFacesOutOfRangeException(numFaces, true);
                }
            }
			bool exportingToXNew = characterHolder.exportingToXNew;

			skinMaterialsUsed.Clear();

			ArrayList arPosM = new ArrayList();
			ArrayList affectedPolys = new ArrayList();

			// classify polygons accoring to used skin materials
            int ic2 = 0;
			// Material buckets and the 65535-triangle cap for X export work as in BuildMesh.
			for (i = 0; i < characterHolder.skinMaterials.Count + 1 ; i++)
			{
				if (exportingToXNew && ic2 >= 65535) break;
				if (i < characterHolder.skinMaterials.Count)
				{
                    SkinMaterial skm = (SkinMaterial)characterHolder.skinMaterials[i];
					ArrayList polyA_ = new ArrayList();
                    foreach (BasePolygon poly_ in polys)
					{
						if (exportingToXNew && ic2 >= 65535) break;
						if (poly_.skinMaterial == skm)
						{
							if (!poly_.hidden || characterHolder.exporting)
							{
                                polyA_.Add(poly_);
								ic2 += (poly_.vertices.Length - 2);
							}
						}
					}
					if (polyA_.Count > 0)
					{
						skinMaterialsUsed.Add(skm);
						arPosM.Add(polyA_);
					}
				}
				else
				{
                    SkinMaterial skm = SkinMaterial.DefaultMaterial;
                    ArrayList polyA_ = new ArrayList();
						
                    foreach (BasePolygon poly_ in polys)
					{
						if (exportingToXNew && ic2 >= 65535) break;
						if (poly_.skinMaterial == skm || poly_.skinMaterial == null)
						{
							if (!poly_.hidden || characterHolder.exporting)
							{
								polyA_.Add(poly_);
								ic2 += (poly_.vertices.Length - 2);
							}
						}
					}
					if (polyA_.Count > 0)
					{
						skinMaterialsUsed.Add(skm);
						arPosM.Add(polyA_);
					}
				}
			}

			foreach (ArrayList a_ in arPosM)
			{
				foreach (object obj in a_)
				{
					affectedPolys.Add(obj);
				}
			}

			CustomVertex.PositionNormalTextured[] vertsPNT = null;
			CustomVertex.PositionNormal[] vertsPN = null;
			CustomVertex.PositionNormalColored[] vertsPNC = null;
			Character.PositionNormalColoredTextured[] vertsPNCT = null;

            // Texture need is decided as in BuildMesh, without the fetchingMesh override.
            bool bTextureNeeded = false;
			if (characterHolder.exporting)
			{
				bTextureNeeded = characterHolder.exportTexture;
			}
			else
			{
				foreach (SkinMaterial ms_ in skinMaterialsUsed)
				{
                    if (ms_.fileNameOnObject != null)
					{
						bTextureNeeded = true;
						break;
					}
				}
			}

			if (updateWithUV)
				bTextureNeeded = true;

            // With nothing visible, the maps and container data are reset and null is returned.
            if (affectedPolys.Count == 0)
			{
				vertexIndexMap = null;
				attachingGroupIndexMap = null;
				uvVertexIndexMap = null;
				if (characterHolder.exporting)
				{
					frame.MeshContainer.SetAdjacency(new int[0]);
					frame.MeshContainer.SetMaterials((ExtendedMaterial[])null);
					((MeshContainerDerived)frame.MeshContainer).SetTextures(null);
					((MeshContainerDerived)frame.MeshContainer).SetTextureAlphaStates(null);
				}
				else
				{
					MeshContainerDerived MCD = (MeshContainerDerived)frame.MeshContainer;
					MCD.vertsPositionNormalTextured = null;
					MCD.vertsPositionNormal = null;
					MCD.vertsPositionNormalColored = null;
					MCD.vertsPositionNormalColoredTextured = null;
					MCD.vertsToRenderPositionNormalTextured = null;
					MCD.vertsToRenderPositionNormal = null;
					MCD.vertsToRenderPositionNormalColored = null;
					MCD.vertsToRenderPositionNormalColoredTextured = null;
					MCD.vertsToRenderBackFace = null;
					MCD.vertWDPoses = null;
					MCD.vertWDNormals = null;
					MCD.faceIndicesShort = null;
					MCD.frontFaceIndicesShort = null;
					MCD.backFaceIndicesShort = null;
					MCD.faceIndicesInt = null;
					MCD.frontFaceIndicesInt = null;
					MCD.backFaceIndicesInt = null;
					MCD.backFaceStates = null;
					MCD.attrTable = null;
					MCD.adj = null;
					MCD.SetTextures(null);
					MCD.SetTextureAlphaStates(null);
					MCD.SetMaterials((ExtendedMaterial[])null);
					MCD.SetTextureBundles(null);
				}
				// remove mesh data
				mesh = null;
			}
            else
			{
                // Same format choice and reuse rule as BuildMesh; bMesh32 marks a reallocation.
                bool bMesh32 = false;

				if (!buildMeshInVertexColor)
				{
					if (bTextureNeeded)
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormalTextured != null
							&& meshContainer.vertsPositionNormalTextured.Length == numMeshVertices)
						{
							vertsPNT = meshContainer.vertsPositionNormalTextured;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormalTextured = null;
							vertsPNT = new CustomVertex.PositionNormalTextured[numMeshVertices];
							bMesh32 = true;
						}
					}
					else
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormal != null
							&& meshContainer.vertsPositionNormal.Length == numMeshVertices)
						{
							vertsPN = meshContainer.vertsPositionNormal;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormal = null;
							vertsPN = new CustomVertex.PositionNormal[numMeshVertices];
							bMesh32 = true;
						}
					}
				}
				else
				{
					if (bTextureNeeded)
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormalColoredTextured != null
							&& meshContainer.vertsPositionNormalColoredTextured.Length == numMeshVertices)
						{
							vertsPNCT = meshContainer.vertsPositionNormalColoredTextured;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormalColoredTextured = null;
							vertsPNCT = new Character.PositionNormalColoredTextured[numMeshVertices];
							bMesh32 = true;
						}
					}
					else
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormalColored != null
							&& meshContainer.vertsPositionNormalColored.Length == numMeshVertices)
						{
							vertsPNC = meshContainer.vertsPositionNormalColored;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormalColored = null;
							vertsPNC = new CustomVertex.PositionNormalColored[numMeshVertices];
							bMesh32 = true;
						}
					}
				}


				vertexIndexMap = new int[numMeshVertices];
				attachingGroupIndexMap = new int[numMeshVertices];
				uvVertexIndexMap = new int[numMeshVertices];

				int j;
				int n = 0;
				int nUVs = 0; // also the UV vertex index
				for (i = 0 ; i < vertices.Count ; i++)
				{
					BaseVertex vert = (BaseVertex)vertices[i];
                    // ClearMeshVerticesIndices empties the vertex's record, then
                    // AddMeshVerticesIndex appends each mesh vertex it produces, in walk order.
                    BaseVertex.ClearMeshVerticesIndices(vert);
					// build mesh vert
					int ar = vert.vertexColor;

					int k;
					for (j = 0 ; j < vert.attachingGroups.Length ; j++)
					{
						VertexAttachingGroup va = vert.attachingGroups[j];
						// Exporting always takes the smooth layout.
						if (!characterHolder.renderInSharpEdges || characterHolder.exporting)
						{
							foreach (VertexAttachingSmoothGroup vs_ in va.smoothGroups)
							{
								if (!buildMeshInVertexColor)
								{
									if (bTextureNeeded)
									{
										vertsPNT[n].SetPosition(vert.vPos);
										vertsPNT[n].SetNormal(vs_.vertexSmoothGroup.normal);
										vertsPNT[n].Tu = va.u;
										vertsPNT[n].Tv = va.v;
									}
									else
									{
										vertsPN[n].SetPosition(vert.vPos);
										vertsPN[n].SetNormal(vs_.vertexSmoothGroup.normal);
									}
								}
								else
								{
									if (bTextureNeeded)
									{
										vertsPNCT[n].SetPosition(vert.vPos);
										vertsPNCT[n].SetNormal(vs_.vertexSmoothGroup.normal);
										vertsPNCT[n].color = ar;
										vertsPNCT[n].tu = va.u;
										vertsPNCT[n].tv = va.v;
									}
									else
									{
										vertsPNC[n].SetPosition(vert.vPos);
										vertsPNC[n].SetNormal(vs_.vertexSmoothGroup.normal);
										vertsPNC[n].Color = ar;
									}
								}
								/*** Add Mesh vertex index ***/
								BaseVertex.AddMeshVerticesIndex(vert, n);
								vertexIndexMap[n] = i;
								attachingGroupIndexMap[n] = j;
								uvVertexIndexMap[n] = nUVs;

								++n;
							}
						}
						else
						{
							// Sharp-layout walk, with the same corner counts and normals as in
							// BuildMesh.
							foreach (BasePolygon polyInVa in va.polys)
							{
								Hashtable vertexIndexTable = (Hashtable)vertexIndexTables[polyInVa];
								int index = (int)vertexIndexTable[vert];
								if (index == 0)
								{
									for (k = 0 ; k < polyInVa.vertices.Length - 2 ; k++)
									{
                                        BaseVertex.AddMeshVerticesIndex(vert, n);

                                        vertexIndexMap[n] = i;
										attachingGroupIndexMap[n] = j;
										uvVertexIndexMap[n] = nUVs;

										Vector3 normal_ = polyInVa.normals[k];
										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}

										++n;
									}
								}
								else if (index == 1 || index == polyInVa.vertices.Length - 1)
								{
                                    BaseVertex.AddMeshVerticesIndex(vert, n);
									vertexIndexMap[n] = i;
									attachingGroupIndexMap[n] = j;
									uvVertexIndexMap[n] = nUVs;

									if (index == 1)
									{
										Vector3 normal_ = polyInVa.normals[0];
										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}
									}
									else
									{
										Vector3 normal_ = polyInVa.normals[polyInVa.vertices.Length - 3];
										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}
									}

									++n;
								}
								else
								{
									int u;
									for (u = 0 ; u < 2 ; u++)
									{
                                        BaseVertex.AddMeshVerticesIndex(vert, n);

                                        vertexIndexMap[n] = i;
										attachingGroupIndexMap[n] = j;
										uvVertexIndexMap[n] = nUVs;

										Vector3 normal_ = polyInVa.normals[index - 2 + u];

										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}

										++n;
									}
								}
							}
						}
						++nUVs;
					}
				}


				// construct attribute table and face indices
				ArrayList faceIndices = new ArrayList();
				// Attribute ranges and fan face indices are built as in BuildMesh.
				AttributeRange[] asT = new AttributeRange[skinMaterialsUsed.Count];
				int nFace = 0;
				for (j = 0 ; j < skinMaterialsUsed.Count ; j++)
				{
					SkinMaterial sm = (SkinMaterial)skinMaterialsUsed[j];
					asT[j].AttribId = j;
					asT[j].FaceStart = nFace;
					asT[j].VertexStart = 0;
					asT[j].VertexCount = 0;
					ArrayList arpolys = (ArrayList)arPosM[j];
					foreach (BasePolygon polyp in arpolys)
					{
						polyp.meshFaceIndices = new int[polyp.vertices.Length - 2];
						int[] meshPolyIndices = (int[])polygonMeshVertexIndexTable[polyp];
						if (!characterHolder.renderInSharpEdges || characterHolder.exporting)
						{
							int k;
							for (k = 0 ; k < polyp.vertices.Length - 2 ; k++)
							{
								faceIndices.Add(meshPolyIndices[0]);
								faceIndices.Add(meshPolyIndices[k + 1]);
								faceIndices.Add(meshPolyIndices[k + 2]);

								polyp.meshFaceIndices[k] = nFace;
								nFace++;
							}
						}
						else
						{
							int k;
							for (k = 0 ; k < polyp.vertices.Length - 2 ; k++)
							{
								if (k == 0)
								{
									faceIndices.Add(meshPolyIndices[0]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 2]);
								}
								else if (k == polyp.vertices.Length - 3)
								{
									faceIndices.Add(meshPolyIndices[k]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2 + 1]);
								}
								else
								{
									faceIndices.Add(meshPolyIndices[k]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2 + 1]);
								}

								polyp.meshFaceIndices[k] = nFace;
								nFace++;
							}
						}
					}
					asT[j].FaceCount = nFace - asT[j].FaceStart;
				}

				ushort[] vIndicesUS = null;
				ushort[] vIndicesUSA = null;
                int[] vIndicesL = null;
                int[] vIndicesLA = null;

                bool theFaceNeedsToBeCreated = false;

				// Index width and reuse follow BuildMesh; here the 16-bit copy is kept only for X
				// export.
				if (numMeshVertices <= ushort.MaxValue && faceIndices.Count / 3 <= ushort.MaxValue)
				{
					if (meshContainer != null
						&& meshContainer.faceIndicesShort != null
						&& meshContainer.faceIndicesShort.Length == faceIndices.Count)
					{
						vIndicesUS = meshContainer.faceIndicesShort;
					}
					else
					{
						if (meshContainer != null)
							meshContainer.faceIndicesShort = null;
						vIndicesUS = new ushort[faceIndices.Count];
                        theFaceNeedsToBeCreated = true;
					}
					if (exportingToXNew)
					{
						vIndicesUSA = new ushort[faceIndices.Count];
					}
					for (j = 0 ; j < faceIndices.Count ; j++)
					{
						vIndicesUS[j] = (ushort)(int)faceIndices[j];
						if (exportingToXNew)
							vIndicesUSA[j] = (ushort)(int)faceIndices[j];
					}
				}
				else
				{
					if (meshContainer != null
						&& meshContainer.faceIndicesInt != null
						&& meshContainer.faceIndicesInt.Length == faceIndices.Count)
					{
						vIndicesL = meshContainer.faceIndicesInt;
					}
					else
					{
						if (meshContainer != null)
							meshContainer.faceIndicesInt = null;
						vIndicesL = new int[faceIndices.Count];
                        theFaceNeedsToBeCreated = true;
					}
					if (exportingToXNew)
					{
						vIndicesLA = new int[faceIndices.Count];
					}
					for (j = 0 ; j < faceIndices.Count ; j++)
					{
						vIndicesL[j] = (int)faceIndices[j];
						if (exportingToXNew)
							vIndicesLA[j] = (int)faceIndices[j];
					}
				}

				// Adjacency per fan triangle, with the same side rules as in BuildMesh.
				int[] adj = new int[faceIndices.Count];
                
                if (((MeshContainerDerived)frame.MeshContainer).adj != null
					&& ((MeshContainerDerived)frame.MeshContainer).adj.Length == faceIndices.Count)
				{
					adj = ((MeshContainerDerived)frame.MeshContainer).adj;
				}
				else
				{
					adj = new int[faceIndices.Count];
				}
				foreach (BasePolygon polyP in affectedPolys)
				{
					for (i = 0 ; i < polyP.vertices.Length - 2 ; i++)
					{
						int index1 = -1;
						int index2 = -1;
						int index3 = -1;
						int ll = i;
						int ll1 = i + 1;
						int ll2 = i + 2;
						if (ll == 0)
						{
							index1 = FindAdjFaceIndex(polyP, polyP.edges[ll], edgeIndexTables);
						}
						else
						{
							index1 = polyP.meshFaceIndices[i - 1];
						}
						index2 = FindAdjFaceIndex(polyP, polyP.edges[ll1], edgeIndexTables);
						if (ll2
							== polyP.edges.Length - 1)
						{
							index3 = FindAdjFaceIndex(polyP, polyP.edges[ll2], edgeIndexTables);
						}
						else
						{
							index3 = polyP.meshFaceIndices[i + 1];
						}

						int nFace_ = polyP.meshFaceIndices[i];
						adj[3 * nFace_] = index1;
						adj[3 * nFace_ + 1] = index2;
						adj[3 * nFace_ + 2] = index3;
					}
				}

                if (characterHolder.exporting && characterHolder.exportToMD5)
                {
                    exportingMeshFaceIndices = faceIndices;
                }
                else
                {
                    faceIndices.Clear();
                }

                AssignMaterialToMesh();

                Mesh meshXFile = null;

				// Render path: the arrays are published on the container.
				if (!characterHolder.exporting)
				{
					((MeshContainerDerived)frame.MeshContainer).adj = adj;

					MeshContainerDerived mcd = (MeshContainerDerived)frame.MeshContainer;
					mcd.vertsPositionNormalTextured = vertsPNT;
					mcd.vertsPositionNormal = vertsPN;
					mcd.vertsPositionNormalColored = vertsPNC;
					mcd.vertsPositionNormalColoredTextured = vertsPNCT;
                    if (theFaceNeedsToBeCreated)
                    {
                        mcd.faceIndicesShort = vIndicesUS;
                        if (vIndicesUS != null)
                        {
                            mcd.frontFaceIndicesShort = new ushort[vIndicesUS.Length];
                            mcd.backFaceIndicesShort = new ushort[vIndicesUS.Length];
                            mcd.backFaceStates = new bool[vIndicesUS.Length];   // bool default to false
                            mcd.frontFaceIndicesInt = null;
                            mcd.backFaceIndicesInt = null;
                        }
                        mcd.faceIndicesInt = vIndicesL;
                        if (vIndicesL != null)
                        {
                            mcd.frontFaceIndicesShort = null;
                            mcd.backFaceIndicesShort = null;
                            mcd.frontFaceIndicesInt = new int[vIndicesL.Length];
                            mcd.backFaceIndicesInt = new int[vIndicesL.Length];
                            mcd.backFaceStates = new bool[vIndicesL.Length];   // bool default to false
                        }
                    }
					mcd.attrTable = asT;
                    if (bMesh32)
                    {
                        mcd.vertsToRenderPositionNormalTextured = null;
                        mcd.vertsToRenderPositionNormal = null;
                        mcd.vertsToRenderPositionNormalColored = null;
                        mcd.vertsToRenderPositionNormalColoredTextured = null;

                        int vc0 = 0;
                        if (mcd.vertsPositionNormalTextured != null)
                        {
                            mcd.vertsToRenderPositionNormalTextured = new CustomVertex.PositionNormalTextured[mcd.vertsPositionNormalTextured.Length];
                            vc0 = mcd.vertsPositionNormalTextured.Length;
                        }
                        else if (mcd.vertsPositionNormal != null)
                        {
                            mcd.vertsToRenderPositionNormal = new CustomVertex.PositionNormal[mcd.vertsPositionNormal.Length];
                            vc0 = mcd.vertsPositionNormal.Length;
                        }
                        else if (mcd.vertsPositionNormalColored != null)
                        {
                            mcd.vertsToRenderPositionNormalColored = new CustomVertex.PositionNormalColored[mcd.vertsPositionNormalColored.Length];
                            vc0 = mcd.vertsPositionNormalColored.Length;
                        }
                        else if (mcd.vertsPositionNormalColoredTextured != null)
                        {
                            mcd.vertsToRenderPositionNormalColoredTextured = new Character.PositionNormalColoredTextured[mcd.vertsPositionNormalColoredTextured.Length];
                            vc0 = mcd.vertsPositionNormalColoredTextured.Length;
                        }
                        if (mcd.vertsToRenderBackFace == null || mcd.vertsToRenderBackFace.Length != vc0)
                            mcd.vertsToRenderBackFace = new CustomVertex.PositionColored[vc0];
                        if (mcd.vertWDPoses == null || mcd.vertWDPoses.Length != vc0)
                            mcd.vertWDPoses = new Vector3[vc0];
                        if (mcd.vertWDNormals == null || mcd.vertWDNormals.Length != vc0)
                            mcd.vertWDNormals = new Vector3[vc0];
                    }
				}
				else // exporting
				{
					// X export: a placeholder is built when 16-bit data is missing or too large;
					// otherwise a real Mesh with attributes, adjacency and skin data when frames
					// exist.
					if (characterHolder.exportingToXNew)
					{
                        frame.MeshContainer.SkinInformation = null;

                        if (vIndicesUSA == null || vIndicesUSA.Length / 3 > ushort.MaxValue || numMeshVertices > ushort.MaxValue)
                        {
                            meshXFile = new Mesh(
                                1,
                                3,
                                MeshFlags.Managed,
                                VertexFormats.Position | VertexFormats.Normal,
                                graphicWindow.device);

                            CustomVertex.PositionNormal[] vbO = new CustomVertex.PositionNormal[3];
                            vbO[0].SetPosition(Vector3.Empty);
                            vbO[1].SetPosition(new Vector3(0, 0, 0.00001f));
                            vbO[2].SetPosition(new Vector3(0.00001f, 0, 0));
                            vbO[0].SetNormal(new Vector3(0, 1, 0));
                            vbO[1].SetNormal(new Vector3(0, 1, 0));
                            vbO[2].SetNormal(new Vector3(0, 1, 0));
                            meshXFile.SetVertexBufferData(vbO, LockFlags.NoSystemLock);

                            vIndicesUSA = new ushort[3];
                            vIndicesUSA[0] = 0;
                            vIndicesUSA[1] = 1;
                            vIndicesUSA[2] = 2;

                            meshXFile.SetIndexBufferData(vIndicesUSA, LockFlags.NoSystemLock);

                            vIndicesL = new int[3];
                            vIndicesL[0] = -1;
                            vIndicesL[1] = -1;
                            vIndicesL[2] = -1;
                            frame.MeshContainer.SetAdjacency(vIndicesL);

                            asT = new AttributeRange[1];
                            asT[0].FaceStart = 0;
                            asT[0].FaceCount = 1;

                            int[] attri = meshXFile.LockAttributeBuffer(LockFlags.None);
                            int ii, jj;
                            for (ii = 0 ; ii < attri.Length ; ii++)
                            {
                                for (jj = 0 ; jj < asT.Length ; jj++)
                                {
                                    if (ii >= asT[jj].FaceStart && ii < asT[jj].FaceStart + asT[jj].FaceCount)
                                    {
                                        attri[ii] = jj;
                                    }
                                }
                            }
                            meshXFile.UnlockAttributeBuffer(attri);
                            meshXFile.SetAttributeTable(asT);

                            // dummy materials
                            ExtendedMaterial[] ms = new ExtendedMaterial[1];
                            Material mat = new Material();
                            mat.Diffuse = System.Drawing.Color.Red;
                            ms[0].Material3D = mat;
                            frame.MeshContainer.SetMaterials(ms);
                        }
                        else
                        {
                            frame.MeshContainer.SetAdjacency(adj);

                            MeshFlags mfs = MeshFlags.Managed;
                            if (numMeshVertices > ushort.MaxValue)
                            {
                                MessageBox.Show("Object " + Name
                                    + "'s number vertices " + numMeshVertices.ToString()
                                    + " is over 16 bit (" + ushort.MaxValue.ToString() + ")"
                                    , "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                mfs |= MeshFlags.Use32Bit;
                            }
                            if (!buildMeshInVertexColor)
                            {
                                if (bTextureNeeded)
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPNT.Length,
                                        mfs,
                                        VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPNT, LockFlags.NoSystemLock);
                                }
                                else
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPN.Length,
                                        mfs,
                                        VertexFormats.Position | VertexFormats.Normal,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPN, LockFlags.NoSystemLock);
                                }
                            }
                            else
                            {
                                if (bTextureNeeded)
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPNCT.Length,
                                        mfs,
                                        Character.PositionNormalColoredTextured.Format,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPNCT, LockFlags.NoSystemLock);
                                }
                                else
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPNC.Length,
                                        mfs,
                                        CustomVertex.PositionNormalColored.Format,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPNC, LockFlags.NoSystemLock);
                                }
                            }
                            if (numMeshVertices > ushort.MaxValue)
                            {
                                meshXFile.SetIndexBufferData(vIndicesLA, LockFlags.NoSystemLock);
                            }
                            else
                            {
                                meshXFile.SetIndexBufferData(vIndicesUSA, LockFlags.NoSystemLock);
                            }

                            int[] attri = meshXFile.LockAttributeBuffer(LockFlags.None);
                            int ii, jj;
                            for (ii = 0 ; ii < attri.Length ; ii++)
                            {
                                for (jj = 0 ; jj < asT.Length ; jj++)
                                {
                                    if (ii >= asT[jj].FaceStart && ii < asT[jj].FaceStart + asT[jj].FaceCount)
                                    {
                                        attri[ii] = jj;
                                    }
                                }
                            }
                            meshXFile.UnlockAttributeBuffer(attri);
                            meshXFile.SetAttributeTable(asT);
                            frame.MeshContainer.SetAdjacency(adj);

                            // **************************** BEGIN *************************** //
                            if (characterHolder.exportingToXNew)
                            {
                                FrameDerived[] frames = GetFrames();
                                Matrix[] offSetMatrices = GetOffsetMatrices();
                                if ((frames != null && frames.Length > 0)
                                    && characterHolder.exporting)
                                {
                                    SkinInformation skInfo = new SkinInformation(numMeshVertices,
                                            meshXFile.VertexFormat, frames.Length);
                                    skInfo.MinBoneInfluence = 0.0f;
                                    ArrayList[] indicesA = new ArrayList[frames.Length];
                                    ArrayList[] bwA = new ArrayList[frames.Length];
                                    for (i = 0 ; i < frames.Length ; i++)
                                    {
                                        indicesA[i] = new ArrayList();
                                        bwA[i] = new ArrayList();
                                    }
                                    // Bone influences are taken per render vertex through
                                    // vertexIndexMap.
                                    for (i = 0 ; i < numMeshVertices ; i++)
                                    {
                                        int indexInMeshVertsArray = vertexIndexMap[i];

                                        BaseVertex vert = (BaseVertex)vertices[indexInMeshVertsArray];
                                        if (vert.blendingFrameIndices != null)
                                        {
                                            int m;
                                            for (m = 0 ; m < vert.blendingFrameIndices.Length ; m++)
                                            {
                                                int blendingIndex = vert.blendingFrameIndices[m];
                                                ArrayList index_ = indicesA[blendingIndex];
                                                ArrayList bw_ = bwA[blendingIndex];
                                                index_.Add(i);
                                                bw_.Add(vert.blendingWeights[m]);
                                            }
                                        }
                                    }

                                    for (i = 0 ; i < frames.Length ; i++)
                                    {
                                        ArrayList ind_ = indicesA[i];
                                        ArrayList bw_ = bwA[i];
                                        int[] ind = new int[ind_.Count];
                                        float[] bw = new float[bw_.Count];
                                        int k;
                                        for (k = 0 ; k < bw.Length ; k++)
                                        {
                                            ind[k] = (int)ind_[k];
                                            bw[k] = (float)bw_[k];
                                        }
                                        skInfo.SetBoneInfluence(i, ind.Length, ind, bw);
                                        skInfo.SetBoneName(i, frames[i].Name);
                                        skInfo.SetBoneOffsetMatrix(i, offSetMatrices[i]);
                                    }
                                    frame.MeshContainer.SkinInformation = skInfo;
                                }
                            }
                            // **************************** END *************************** //
                        }
					} // if (exportingToX)
				} // else !(exporting)

                // The current normals are now part of the built data.
                normalsModified = false;
                mesh = meshXFile;
			} // else
            }
            catch (Exception e)
            {
                if (graphicWindow.Debuging)
                    MessageBox.Show(e.ToString());
                throw e;
            }
			return mesh;
		} // End BuildMesh_Old

        /// <summary>
        /// Same flow as UpdateMesh, but it calls BuildMesh_Old.
        /// </summary>
        public void UpdateMesh_Old(AbstractGraphicWindow graphicWindow)
        {
            if (characterHolder.isMeshObject)
            {
                if (frame != null && frame.MeshContainer != null)
                {
                    if (polys.Count == 0 && characterHolder.exporting)
                    {
                        frame.MeshContainer = null;
                        return;
                    }
                    if (characterHolder.exporting && characterHolder.trimSkinFramesOnExporting)
                        UpdateSkinFramesByVerticesForExport();
                    Mesh mesh = BuildMesh_Old(graphicWindow);
                    if (characterHolder.exportingToXNew && mesh == null)
                    {
                        int[] adj = null;
                        frame.MeshContainer.SetAdjacency(adj);
                        frame.MeshContainer.SetMaterials((ExtendedMaterial[])null);
                        frame.MeshContainer.SkinInformation = null;
                    }
                    if (characterHolder.exportingToXNew)
                    {
                        MeshData md;
                        md = frame.MeshContainer.MeshData;
                        if (md.Mesh != null)
                            md.Mesh.Dispose();
                        md = BaseCharacterHolder.CreateNewMeshContainer(true,
                            graphicWindow).MeshData;
                        md.Mesh = mesh;
                        frame.MeshContainer.MeshData = md;
                    }
                    else
                    {
                        if (characterHolder.exporting)
                        {
                            MeshData md;
                            // dispose mesh data
                            md = frame.MeshContainer.MeshData;
                            if (md.Mesh != null)
                            {
                                md.Mesh.Dispose();
                                md.Mesh = null;
                                frame.MeshContainer.MeshData = md;
                            }
                        }
                        if (mesh != null)
                            mesh.Dispose();
                    }
                }
            }
        } // End UpdateMesh_Old
        
        /// <summary>
        /// Builds render data from the current topology. For rendering it fills the frame's mesh
        /// container with vertex arrays, 16- or 32-bit face indices, attribute ranges and
        /// adjacency, and returns null. For export to X, or when fetchingMesh is set, it creates
        /// and returns a Direct3D Mesh and gives adjOut the adjacency when a real mesh is built.
        /// With no visible polygon it clears the data and returns null; any exception is shown in
        /// debug mode and rethrown.
        /// </summary>
        public Mesh BuildMesh(AbstractGraphicWindow graphicWindow, out int[] adjOut)
        {
            Mesh mesh = null;
            adjOut = null;

            // Every polygon gets fresh zeroed meshFaceIndices before any adjacency lookup, so no
            // index from an earlier build is read.
            foreach (BasePolygon poly in polys)
            {
                poly.meshFaceIndices = new int[poly.vertices.Length - 2];
            }

            try
            {
            // Editable counts are checked before any work. Over the vertex limit a message box is
            // shown before the exception is thrown; over the triangle limit only the exception is
            // thrown.
            if (vertices.Count > maxNumberVertices)
            {
                MessageBox.Show("Number vertices is over the limit of " + maxNumberVertices.ToString(),
                    "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw new NumVerticesOutOfRangeException(vertices.Count, false);
            }
            int numTriangles = 0;
            foreach (BasePolygon polyP in polys)
            {
                numTriangles += (polyP.vertices.Length - 2);
            }
            if (numTriangles > maxNumberFaces)
                throw new NumFacesOutOfRangeException(numTriangles, false);

            // Sharp-edge mode uses face normals, so the stored normal list is dropped.
            if (characterHolder.renderInSharpEdges)
                normals = null;

            characterHolder.ComputeProfileData();

            if (characterHolder.exporting && !characterHolder.exportTexture)
            {
                foreach (BaseVertex vertP in vertices)
                    BaseVertex.SortAttachingGroupsForExporting(vertP);
            }

			Hashtable vertexIndexTables = new Hashtable();
			Hashtable edgeIndexTables = new Hashtable();
			// build vertex index hashtable, so we can figure out where 
			// the vertex is for solving tangent
			int i;
			// Per polygon, vertex-to-corner and edge-to-side tables; ComputeNormals, the sharp
			// layout and FindAdjFaceIndex look corners and sides up here.
			for (i = 0 ; i < polys.Count ; i++)
			{
                BasePolygon polyP = (BasePolygon)polys[i];
				Hashtable vertexTable = new Hashtable();
				Hashtable edgeTable = new Hashtable();
				int j;

				for (j = 0 ; j < polyP.vertices.Length ; j++)
				{
					vertexTable[polyP.vertices[j]] = j;
					edgeTable[polyP.edges[j]] = j;
				}

				vertexIndexTables.Add(polyP, vertexTable);
				edgeIndexTables.Add(polyP, edgeTable);
			}

			// Normals must be current before vertices are written, and BuildMeshVertexInfo must
			// run before the arrays are sized by numMeshVertices.
			ComputeNormals(
				vertexIndexTables,
				vertices, polys);

			Hashtable polygonMeshVertexIndexTable;
			BuildMeshVertexInfo(vertexIndexTables, out polygonMeshVertexIndexTable);

            // Render counts, now including split vertices, are checked again; the vertex limit is
            // reported first when both are exceeded.
            if (numMeshVertices > maxNumberVertices || numFaces > maxNumberFaces)
            {
                if (numMeshVertices > maxNumberVertices)
                {
                    MessageBox.Show("Number vertices is over the limit of " + maxNumberVertices.ToString(),
                        "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new NumVerticesOutOfRangeException(numMeshVertices, true);
                }
                else
                {
                    MessageBox.Show("Number faces is over the limit of " + maxNumberFaces.ToString(),
                        "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new NumFacesOutOfRangeException(numFaces, true);
                }
            }
			bool exportingToXNew = characterHolder.exportingToXNew;

			skinMaterialsUsed.Clear();

			ArrayList arPosM = new ArrayList();
			ArrayList affectedPolys = new ArrayList();

			// classify polygons accoring to used skin materials
            int ic2 = 0;
            // Visible polygons are bucketed by skin material: one bucket per holder material in
            // list order, then a final bucket for the default material or no material. A polygon
            // whose material is neither listed nor default joins no bucket. Hidden polygons are
            // kept only when exporting. Only non-empty buckets are recorded, so
            // skinMaterialsUsed[j] and arPosM[j] stay paired.
            for (i = 0; i < characterHolder.skinMaterials.Count + 1 ; i++)
			{
				// For X export, polygons stop being added once the running triangle total reaches
				// 65535. The test comes before each polygon, so the last one may push the total
				// past the cap. Example: at 65534 a quad is still added, giving 65536.
				if (exportingToXNew && ic2 >= 65535) break;
				if (i < characterHolder.skinMaterials.Count)
				{
                    SkinMaterial skm = (SkinMaterial)characterHolder.skinMaterials[i];
					ArrayList polyA_ = new ArrayList();
                    foreach (BasePolygon poly_ in polys)
					{
						if (exportingToXNew && ic2 >= 65535) break;
						if (poly_.skinMaterial == skm)
						{
							if (!poly_.hidden || characterHolder.exporting)
							{
                                polyA_.Add(poly_);
								ic2 += (poly_.vertices.Length - 2);
							}
						}
					}
					if (polyA_.Count > 0)
					{
						skinMaterialsUsed.Add(skm);
						arPosM.Add(polyA_);
					}
				}
				else
				{
                    SkinMaterial skm = SkinMaterial.DefaultMaterial;
                    ArrayList polyA_ = new ArrayList();
						
                    foreach (BasePolygon poly_ in polys)
					{
						if (exportingToXNew && ic2 >= 65535) break;
						if (poly_.skinMaterial == skm || poly_.skinMaterial == null)
						{
							if (!poly_.hidden || characterHolder.exporting)
							{
								polyA_.Add(poly_);
								ic2 += (poly_.vertices.Length - 2);
							}
						}
					}
					if (polyA_.Count > 0)
					{
						skinMaterialsUsed.Add(skm);
						arPosM.Add(polyA_);
					}
				}
			}

            // Concatenating the buckets gives the final triangle order, grouped by material.
            foreach (ArrayList a_ in arPosM)
			{
				foreach (object obj in a_)
				{
					affectedPolys.Add(obj);
				}
            }

			CustomVertex.PositionNormalTextured[] vertsPNT = null;
			CustomVertex.PositionNormal[] vertsPN = null;
			CustomVertex.PositionNormalColored[] vertsPNC = null;
			Character.PositionNormalColoredTextured[] vertsPNCT = null;

            // Texture coordinates are written when exporting with exportTexture, or otherwise when
            // any used material names a texture file; updateWithUV and fetchingMesh force them on.
            bool bTextureNeeded = false;
			if (characterHolder.exporting)
			{
				bTextureNeeded = characterHolder.exportTexture;
			}
			else
			{
				foreach (SkinMaterial ms_ in skinMaterialsUsed)
				{
                    if (ms_.fileNameOnObject != null)
					{
						bTextureNeeded = true;
						break;
					}
				}
			}

			if (updateWithUV)
				bTextureNeeded = true;

            if (fetchingMesh)
                bTextureNeeded = true;

            // With nothing to draw, the index maps are cleared, and the container's render arrays
            // and materials are reset (only adjacency and materials when exporting). The method
            // then returns null.
            if (affectedPolys.Count == 0)
			{
				vertexIndexMap = null;
				attachingGroupIndexMap = null;
				uvVertexIndexMap = null;
				if (characterHolder.exporting)
				{
					frame.MeshContainer.SetAdjacency(new int[0]);
					frame.MeshContainer.SetMaterials((ExtendedMaterial[])null);
					((MeshContainerDerived)frame.MeshContainer).SetTextures(null);
					((MeshContainerDerived)frame.MeshContainer).SetTextureAlphaStates(null);
				}
				else
				{
					MeshContainerDerived MCD = (MeshContainerDerived)frame.MeshContainer;
					MCD.vertsPositionNormalTextured = null;
					MCD.vertsPositionNormal = null;
					MCD.vertsPositionNormalColored = null;
					MCD.vertsPositionNormalColoredTextured = null;
					MCD.vertsToRenderPositionNormalTextured = null;
					MCD.vertsToRenderPositionNormal = null;
					MCD.vertsToRenderPositionNormalColored = null;
					MCD.vertsToRenderPositionNormalColoredTextured = null;
					MCD.vertsToRenderBackFace = null;
					MCD.vertWDPoses = null;
					MCD.vertWDNormals = null;
					MCD.faceIndicesShort = null;
					MCD.frontFaceIndicesShort = null;
					MCD.backFaceIndicesShort = null;
					MCD.faceIndicesInt = null;
					MCD.frontFaceIndicesInt = null;
					MCD.backFaceIndicesInt = null;
					MCD.backFaceStates = null;
					MCD.attrTable = null;
					MCD.adj = null;
					MCD.SetTextures(null);
					MCD.SetTextureAlphaStates(null);
					MCD.SetMaterials((ExtendedMaterial[])null);
					MCD.SetTextureBundles(null);
				}
				// remove mesh data
				mesh = null;
			}
            else
			{
                bool bMesh32 = false;

				// One of four vertex formats is picked from color mode and texture need. A
				// container array of exactly numMeshVertices entries is reused and overwritten in
				// place. Otherwise a new array is made and bMesh32 is set, which later reallocates
				// the container's render-copy arrays to the new size.
				if (!buildMeshInVertexColor)
				{
					if (bTextureNeeded)
					{
						// meshContainer is this component's own field, checked separately from
						// frame.MeshContainer, which receives the results below.
						if (meshContainer != null
							&& meshContainer.vertsPositionNormalTextured != null
							&& meshContainer.vertsPositionNormalTextured.Length == numMeshVertices)
						{
							vertsPNT = meshContainer.vertsPositionNormalTextured;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormalTextured = null;
							vertsPNT = new CustomVertex.PositionNormalTextured[numMeshVertices];
							bMesh32 = true;
						}
					}
					else
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormal != null
							&& meshContainer.vertsPositionNormal.Length == numMeshVertices)
						{
							vertsPN = meshContainer.vertsPositionNormal;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormal = null;
							vertsPN = new CustomVertex.PositionNormal[numMeshVertices];
							bMesh32 = true;
						}
					}
				}
				else
				{
					if (bTextureNeeded)
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormalColoredTextured != null
							&& meshContainer.vertsPositionNormalColoredTextured.Length == numMeshVertices)
						{
							vertsPNCT = meshContainer.vertsPositionNormalColoredTextured;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormalColoredTextured = null;
							vertsPNCT = new Character.PositionNormalColoredTextured[numMeshVertices];
							bMesh32 = true;
						}
					}
					else
					{
						if (meshContainer != null
							&& meshContainer.vertsPositionNormalColored != null
							&& meshContainer.vertsPositionNormalColored.Length == numMeshVertices)
						{
							vertsPNC = meshContainer.vertsPositionNormalColored;
						}
						else
						{
							if (meshContainer != null)
								meshContainer.vertsPositionNormalColored = null;
							vertsPNC = new CustomVertex.PositionNormalColored[numMeshVertices];
							bMesh32 = true;
						}
					}
				}


				// Per mesh vertex: the source vertex index, the attaching group index within that
				// vertex, and a UV index shared by all mesh vertices of one attaching group.
				vertexIndexMap = new int[numMeshVertices];
				attachingGroupIndexMap = new int[numMeshVertices];
				uvVertexIndexMap = new int[numMeshVertices];

				int j;
				int n = 0;
				int nUVs = 0; // also the UV vertex index
                ArrayList vertsMeshIndices = new ArrayList();
				// Vertex data is filled by walking vertices, then attaching groups, then smooth
				// groups (smooth layout) or polygons and fan corners (sharp layout). This walk
				// must match BuildMeshVertexInfo's numbering, and n ends equal to numMeshVertices.
				// Example: a vertex with two attaching groups of two smooth groups each gets mesh
				// vertices n..n+3, with UV indices u, u, u+1, u+1.
				for (i = 0 ; i < vertices.Count ; i++)
				{
					BaseVertex vert = (BaseVertex)vertices[i];
                    vertsMeshIndices.Clear();
					// build mesh vert
					int ar = vert.vertexColor;

					int k;
					for (j = 0 ; j < vert.attachingGroups.Length ; j++)
					{
						VertexAttachingGroup va = vert.attachingGroups[j];
						// Exporting always uses the smooth layout, even in sharp-edge mode.
						if (!characterHolder.renderInSharpEdges || characterHolder.exporting)
						{
							foreach (VertexAttachingSmoothGroup vs_ in va.smoothGroups)
							{
								if (!buildMeshInVertexColor)
								{
									if (bTextureNeeded)
									{
										vertsPNT[n].SetPosition(vert.vPos);
										vertsPNT[n].SetNormal(vs_.vertexSmoothGroup.normal);
										vertsPNT[n].Tu = va.u;
										vertsPNT[n].Tv = va.v;
									}
									else
									{
										vertsPN[n].SetPosition(vert.vPos);
										vertsPN[n].SetNormal(vs_.vertexSmoothGroup.normal);
									}
								}
								else
								{
									if (bTextureNeeded)
									{
										vertsPNCT[n].SetPosition(vert.vPos);
										vertsPNCT[n].SetNormal(vs_.vertexSmoothGroup.normal);
										vertsPNCT[n].color = ar;
										vertsPNCT[n].tu = va.u;
										vertsPNCT[n].tv = va.v;
									}
									else
									{
										vertsPNC[n].SetPosition(vert.vPos);
										vertsPNC[n].SetNormal(vs_.vertexSmoothGroup.normal);
										vertsPNC[n].Color = ar;
									}
								}
								/*** Add Mesh vertex index ***/
                                vertsMeshIndices.Add(n);
								vertexIndexMap[n] = i;
								attachingGroupIndexMap[n] = j;
								uvVertexIndexMap[n] = nUVs;

								++n;
							}
						}
						else
						{
							foreach (BasePolygon polyInVa in va.polys)
							{
								Hashtable vertexIndexTable = (Hashtable)vertexIndexTables[polyInVa];
								int index = (int)vertexIndexTable[vert];
								// Corner 0 of the polygon gets one vertex per fan triangle k, each
								// carrying that triangle's face normal normals[k].
								if (index == 0)
								{
									for (k = 0 ; k < polyInVa.vertices.Length - 2 ; k++)
									{
                                        vertsMeshIndices.Add(n);

                                        vertexIndexMap[n] = i;
										attachingGroupIndexMap[n] = j;
										uvVertexIndexMap[n] = nUVs;

										Vector3 normal_ = polyInVa.normals[k];
										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}

										++n;
									}
								}
								else if (index == 1 || index == polyInVa.vertices.Length - 1)
								{
                                    vertsMeshIndices.Add(n);
									vertexIndexMap[n] = i;
									attachingGroupIndexMap[n] = j;
									uvVertexIndexMap[n] = nUVs;

									if (index == 1)
									{
										Vector3 normal_ = polyInVa.normals[0];
										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}
									}
									else
									{
										Vector3 normal_ = polyInVa.normals[polyInVa.vertices.Length - 3];
										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}
									}

									++n;
								}
								else
								{
									// A middle corner k gets two vertices, with the normals of
									// triangles k-2 and k-1.
									int u;
									for (u = 0 ; u < 2 ; u++)
									{
                                        vertsMeshIndices.Add(n);

                                        vertexIndexMap[n] = i;
										attachingGroupIndexMap[n] = j;
										uvVertexIndexMap[n] = nUVs;

										Vector3 normal_ = polyInVa.normals[index - 2 + u];

										if (!buildMeshInVertexColor)
										{
											if (bTextureNeeded)
											{
												vertsPNT[n].SetPosition(vert.vPos);
												vertsPNT[n].SetNormal(normal_);
												vertsPNT[n].Tu = va.u;
												vertsPNT[n].Tv = va.v;
											}
											else
											{
												vertsPN[n].SetPosition(vert.vPos);
												vertsPN[n].SetNormal(normal_);
											}
										}
										else
										{
											if (bTextureNeeded)
											{
												vertsPNCT[n].SetPosition(vert.vPos);
												vertsPNCT[n].SetNormal(normal_);
												vertsPNCT[n].color = ar;
												vertsPNCT[n].tu = va.u;
												vertsPNCT[n].tv = va.v;
											}
											else
											{
												vertsPNC[n].SetPosition(vert.vPos);
												vertsPNC[n].SetNormal(normal_);
												vertsPNC[n].Color = ar;
											}
										}

										++n;
									}
								}
							}
						}
						++nUVs;
					}
                    // This vertex's mesh vertex indices are stored in walk order, reusing the
                    // array when the count is unchanged; UpdateNormals reads them back in the same
                    // order.
                    if (vert.meshVerticesIndices.Length != vertsMeshIndices.Count)
                        vert.meshVerticesIndices = new int[vertsMeshIndices.Count];
                    for (int kk = 0; kk < vertsMeshIndices.Count; kk++)
                        vert.meshVerticesIndices[kk] = (int)vertsMeshIndices[kk];
				}


				// construct attribute table and face indices
				ArrayList faceIndices = new ArrayList();
				// One attribute range per used material, each covering contiguous faces, with id j
				// matching skinMaterialsUsed[j]; vertex start and count are left at 0.
				AttributeRange[] asT = new AttributeRange[skinMaterialsUsed.Count];
				int nFace = 0;
				for (j = 0 ; j < skinMaterialsUsed.Count ; j++)
				{
					SkinMaterial sm = (SkinMaterial)skinMaterialsUsed[j];
					asT[j].AttribId = j;
					asT[j].FaceStart = nFace;
					asT[j].VertexStart = 0;
					asT[j].VertexCount = 0;
					ArrayList arpolys = (ArrayList)arPosM[j];
					foreach (BasePolygon polyp in arpolys)
					{
						// meshFaceIndices[k] receives the global number of fan triangle k, which
						// the adjacency step and FindAdjFaceIndex read.
						polyp.meshFaceIndices = new int[polyp.vertices.Length - 2];
						int[] meshPolyIndices = (int[])polygonMeshVertexIndexTable[polyp];
						// Smooth layout: fan triangle k uses the polygon's corner entries 0, k+1
						// and k+2.
						if (!characterHolder.renderInSharpEdges || characterHolder.exporting)
						{
							int k;
							for (k = 0 ; k < polyp.vertices.Length - 2 ; k++)
							{
								faceIndices.Add(meshPolyIndices[0]);
								faceIndices.Add(meshPolyIndices[k + 1]);
								faceIndices.Add(meshPolyIndices[k + 2]);

								polyp.meshFaceIndices[k] = nFace;
								nFace++;
							}
						}
						else
						{
							int k;
							// Sharp layout: triangle k takes corner 0's k-th slot plus the slots
							// of its other two corners. Example quad: triangle 0 uses slots 0, 2,
							// 3 and triangle 1 uses slots 1, 4, 5.
							for (k = 0 ; k < polyp.vertices.Length - 2 ; k++)
							{
								if (k == 0)
								{
									faceIndices.Add(meshPolyIndices[0]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 2]);
								}
								else if (k == polyp.vertices.Length - 3)
								{
									faceIndices.Add(meshPolyIndices[k]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2 + 1]);
								}
								else
								{
									faceIndices.Add(meshPolyIndices[k]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2]);
									faceIndices.Add(meshPolyIndices[polyp.vertices.Length - 3 + 1 + k * 2 + 1]);
								}

								polyp.meshFaceIndices[k] = nFace;
								nFace++;
							}
						}
					}
					asT[j].FaceCount = nFace - asT[j].FaceStart;
				}

				ushort[] vIndicesUS = null;
				ushort[] vIndicesUSA = null;
                int[] vIndicesL = null;
                int[] vIndicesLA = null;

                bool theFaceNeedsToBeCreated = false;

				// 16-bit indices are used when both the render vertex count and the triangle count
				// fit in 65535; otherwise 32-bit. A container index array of the same length is
				// reused; otherwise a new one is made, and theFaceNeedsToBeCreated tells the
				// render path to reset its front- and back-face buffers.
				if (numMeshVertices <= ushort.MaxValue && faceIndices.Count / 3 <= ushort.MaxValue)
				{
					if (meshContainer != null
						&& meshContainer.faceIndicesShort != null
						&& meshContainer.faceIndicesShort.Length == faceIndices.Count)
					{
						vIndicesUS = meshContainer.faceIndicesShort;
					}
					else
					{
						if (meshContainer != null)
							meshContainer.faceIndicesShort = null;
						vIndicesUS = new ushort[faceIndices.Count];
                        theFaceNeedsToBeCreated = true;
					}
					// A separate 16-bit copy is kept for creating a Mesh when exporting to X or
					// fetching; the 32-bit copy below is kept only for X export.
					if (exportingToXNew || fetchingMesh)
					{
						vIndicesUSA = new ushort[faceIndices.Count];
					}
					for (j = 0 ; j < faceIndices.Count ; j++)
					{
						vIndicesUS[j] = (ushort)(int)faceIndices[j];
						if (exportingToXNew || fetchingMesh)
							vIndicesUSA[j] = (ushort)(int)faceIndices[j];
					}
				}
				else
				{
					if (meshContainer != null
						&& meshContainer.faceIndicesInt != null
						&& meshContainer.faceIndicesInt.Length == faceIndices.Count)
					{
						vIndicesL = meshContainer.faceIndicesInt;
					}
					else
					{
						if (meshContainer != null)
							meshContainer.faceIndicesInt = null;
						vIndicesL = new int[faceIndices.Count];
                        theFaceNeedsToBeCreated = true;
					}
					if (exportingToXNew)
					{
						vIndicesLA = new int[faceIndices.Count];
					}
					for (j = 0 ; j < faceIndices.Count ; j++)
					{
						vIndicesL[j] = (int)faceIndices[j];
						if (exportingToXNew)
							vIndicesLA[j] = (int)faceIndices[j];
					}
				}

				// Adjacency holds three entries per triangle, one per side, with -1 for no
				// neighbour; the container's array is reused when its length matches.
				int[] adj = new int[faceIndices.Count];
                
                if (((MeshContainerDerived)frame.MeshContainer).adj != null
					&& ((MeshContainerDerived)frame.MeshContainer).adj.Length == faceIndices.Count)
				{
					adj = ((MeshContainerDerived)frame.MeshContainer).adj;
				}
				else
				{
					adj = new int[faceIndices.Count];
				}
				foreach (BasePolygon polyP in affectedPolys)
				{
					// Fan triangle i has corners 0, i+1 and i+2. Its first side is polygon edge 0
					// when i is 0, otherwise the diagonal shared with triangle i-1. Its second
					// side is always polygon edge i+1. Its third side is the last polygon edge
					// when i+2 is n-1, otherwise the diagonal shared with triangle i+1. Example
					// quad: triangle 0 gets {across edge 0, across edge 1, triangle 1} and
					// triangle 1 gets {triangle 0, across edge 2, across edge 3}.
					for (i = 0 ; i < polyP.vertices.Length - 2 ; i++)
					{
						int index1 = -1;
						int index2 = -1;
						int index3 = -1;
						int ll = i;
						int ll1 = i + 1;
						int ll2 = i + 2;
						if (ll == 0)
						{
							index1 = FindAdjFaceIndex(polyP, polyP.edges[ll], edgeIndexTables);
						}
						else
						{
							index1 = polyP.meshFaceIndices[i - 1];
						}
						index2 = FindAdjFaceIndex(polyP, polyP.edges[ll1], edgeIndexTables);
						if (ll2
							== polyP.edges.Length - 1)
						{
							index3 = FindAdjFaceIndex(polyP, polyP.edges[ll2], edgeIndexTables);
						}
						else
						{
							index3 = polyP.meshFaceIndices[i + 1];
						}

						int nFace_ = polyP.meshFaceIndices[i];
						adj[3 * nFace_] = index1;
						adj[3 * nFace_ + 1] = index2;
						adj[3 * nFace_ + 2] = index3;
					}
				}

                // The face index list is kept only for MD5 export; otherwise it is emptied, since
                // the index arrays now hold the data.
                if (characterHolder.exporting && characterHolder.exportToMD5)
                {
                    exportingMeshFaceIndices = faceIndices;
                }
                else
                {
                    faceIndices.Clear();
                }

                // Materials go to frame.MeshContainer in skinMaterialsUsed order, matching the
                // attribute ids.
                AssignMaterialToMesh();

                Mesh meshXFile = null;

				// Render path: the arrays are published on the frame's mesh container.
				if (!characterHolder.exporting && !fetchingMesh)
				{
					((MeshContainerDerived)frame.MeshContainer).adj = adj;

					MeshContainerDerived mcd = (MeshContainerDerived)frame.MeshContainer;
					mcd.vertsPositionNormalTextured = vertsPNT;
					mcd.vertsPositionNormal = vertsPN;
					mcd.vertsPositionNormalColored = vertsPNC;
					mcd.vertsPositionNormalColoredTextured = vertsPNCT;
                    // New index arrays need front-face, back-face and back-face-state arrays of
                    // the same length, and the arrays for the other index width are cleared.
                    if (theFaceNeedsToBeCreated)
                    {
                        mcd.faceIndicesShort = vIndicesUS;
                        if (vIndicesUS != null)
                        {
                            mcd.frontFaceIndicesShort = new ushort[vIndicesUS.Length];
                            mcd.backFaceIndicesShort = new ushort[vIndicesUS.Length];
                            mcd.backFaceStates = new bool[vIndicesUS.Length];   // bool default to false
                            mcd.frontFaceIndicesInt = null;
                            mcd.backFaceIndicesInt = null;
                        }
                        mcd.faceIndicesInt = vIndicesL;
                        if (vIndicesL != null)
                        {
                            mcd.frontFaceIndicesShort = null;
                            mcd.backFaceIndicesShort = null;
                            mcd.frontFaceIndicesInt = new int[vIndicesL.Length];
                            mcd.backFaceIndicesInt = new int[vIndicesL.Length];
                            mcd.backFaceStates = new bool[vIndicesL.Length];   // bool default to false
                        }
                    }
					mcd.attrTable = asT;
                    // After a vertex array was reallocated, the render copy for the active format
                    // is resized to the new vertex count, along with the back-face, position and
                    // normal work arrays; the other formats' render copies stay null.
                    if (bMesh32)
                    {
                        mcd.vertsToRenderPositionNormalTextured = null;
                        mcd.vertsToRenderPositionNormal = null;
                        mcd.vertsToRenderPositionNormalColored = null;
                        mcd.vertsToRenderPositionNormalColoredTextured = null;

                        int vc0 = 0;
                        if (mcd.vertsPositionNormalTextured != null)
                        {
                            mcd.vertsToRenderPositionNormalTextured = new CustomVertex.PositionNormalTextured[mcd.vertsPositionNormalTextured.Length];
                            vc0 = mcd.vertsPositionNormalTextured.Length;
                        }
                        else if (mcd.vertsPositionNormal != null)
                        {
                            mcd.vertsToRenderPositionNormal = new CustomVertex.PositionNormal[mcd.vertsPositionNormal.Length];
                            vc0 = mcd.vertsPositionNormal.Length;
                        }
                        else if (mcd.vertsPositionNormalColored != null)
                        {
                            mcd.vertsToRenderPositionNormalColored = new CustomVertex.PositionNormalColored[mcd.vertsPositionNormalColored.Length];
                            vc0 = mcd.vertsPositionNormalColored.Length;
                        }
                        else if (mcd.vertsPositionNormalColoredTextured != null)
                        {
                            mcd.vertsToRenderPositionNormalColoredTextured = new Character.PositionNormalColoredTextured[mcd.vertsPositionNormalColoredTextured.Length];
                            vc0 = mcd.vertsPositionNormalColoredTextured.Length;
                        }
                        if (mcd.vertsToRenderBackFace == null || mcd.vertsToRenderBackFace.Length != vc0)
                            mcd.vertsToRenderBackFace = new CustomVertex.PositionColored[vc0];
                        if (mcd.vertWDPoses == null || mcd.vertWDPoses.Length != vc0)
                            mcd.vertWDPoses = new Vector3[vc0];
                        if (mcd.vertWDNormals == null || mcd.vertWDNormals.Length != vc0)
                            mcd.vertWDNormals = new Vector3[vc0];
                    }
				}
				else // exporting
				{
					// Export to X or fetch: a Direct3D Mesh is built.
					if (characterHolder.exportingToXNew || fetchingMesh)
					{
                        frame.MeshContainer.SkinInformation = null;

                        // With no 16-bit copy, or with counts beyond the 16-bit range, no real
                        // mesh is built: fetching yields null, and X export gets a placeholder of
                        // one tiny triangle with a red material and no neighbours.
                        if (vIndicesUSA == null || vIndicesUSA.Length / 3 > ushort.MaxValue || numMeshVertices > ushort.MaxValue)
                        {
                            if (fetchingMesh)
                            {
                                meshXFile = null;
                            }
                            else
                            {
                                meshXFile = new Mesh(
                                    1,
                                    3,
                                    MeshFlags.Managed,
                                    VertexFormats.Position | VertexFormats.Normal,
                                    graphicWindow.device);

                                CustomVertex.PositionNormal[] vbO = new CustomVertex.PositionNormal[3];
                                vbO[0].SetPosition(Vector3.Empty);
                                vbO[1].SetPosition(new Vector3(0, 0, 0.00001f));
                                vbO[2].SetPosition(new Vector3(0.00001f, 0, 0));
                                vbO[0].SetNormal(new Vector3(0, 1, 0));
                                vbO[1].SetNormal(new Vector3(0, 1, 0));
                                vbO[2].SetNormal(new Vector3(0, 1, 0));
                                meshXFile.SetVertexBufferData(vbO, LockFlags.NoSystemLock);

                                vIndicesUSA = new ushort[3];
                                vIndicesUSA[0] = 0;
                                vIndicesUSA[1] = 1;
                                vIndicesUSA[2] = 2;

                                meshXFile.SetIndexBufferData(vIndicesUSA, LockFlags.NoSystemLock);

                                vIndicesL = new int[3];
                                vIndicesL[0] = -1;
                                vIndicesL[1] = -1;
                                vIndicesL[2] = -1;
                                frame.MeshContainer.SetAdjacency(vIndicesL);

                                asT = new AttributeRange[1];
                                asT[0].FaceStart = 0;
                                asT[0].FaceCount = 1;

                                int[] attri = meshXFile.LockAttributeBuffer(LockFlags.None);
                                int ii, jj;
                                for (ii = 0 ; ii < attri.Length ; ii++)
                                {
                                    for (jj = 0 ; jj < asT.Length ; jj++)
                                    {
                                        if (ii >= asT[jj].FaceStart && ii < asT[jj].FaceStart + asT[jj].FaceCount)
                                        {
                                            attri[ii] = jj;
                                        }
                                    }
                                }
                                meshXFile.UnlockAttributeBuffer(attri);
                                meshXFile.SetAttributeTable(asT);

                                // dummy materials
                                ExtendedMaterial[] ms = new ExtendedMaterial[1];
                                Material mat = new Material();
                                mat.Diffuse = System.Drawing.Color.Red;
                                ms[0].Material3D = mat;
                                frame.MeshContainer.SetMaterials(ms);
                            }
                        }
                        else
                        {
                            // adjOut reports the adjacency only when a real mesh is built here.
                            frame.MeshContainer.SetAdjacency(adj);
                            adjOut = adj;

                            MeshFlags mfs = MeshFlags.Managed;
                            if (numMeshVertices > ushort.MaxValue)
                            {
                                MessageBox.Show("Object " + Name
                                    + "'s number vertices " + numMeshVertices.ToString()
                                    + " is over 16 bit (" + ushort.MaxValue.ToString() + ")"
                                    , "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                mfs |= MeshFlags.Use32Bit;
                            }
                            if (!buildMeshInVertexColor)
                            {
                                if (bTextureNeeded)
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPNT.Length,
                                        mfs,
                                        VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPNT, LockFlags.NoSystemLock);
                                }
                                else
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPN.Length,
                                        mfs,
                                        VertexFormats.Position | VertexFormats.Normal,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPN, LockFlags.NoSystemLock);
                                }
                            }
                            else
                            {
                                if (bTextureNeeded)
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPNCT.Length,
                                        mfs,
                                        Character.PositionNormalColoredTextured.Format,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPNCT, LockFlags.NoSystemLock);
                                }
                                else
                                {
                                    meshXFile = new Mesh(
                                        vIndicesUSA.Length / 3,
                                        vertsPNC.Length,
                                        mfs,
                                        CustomVertex.PositionNormalColored.Format,
                                        graphicWindow.device);
                                    meshXFile.SetVertexBufferData(vertsPNC, LockFlags.NoSystemLock);
                                }
                            }
                            if (numMeshVertices > ushort.MaxValue)
                            {
                                meshXFile.SetIndexBufferData(vIndicesLA, LockFlags.NoSystemLock);
                            }
                            else
                            {
                                meshXFile.SetIndexBufferData(vIndicesUSA, LockFlags.NoSystemLock);
                            }

                            // Each face gets the id of the attribute range containing it, found by
                            // a linear scan over the ranges.
                            int[] attri = meshXFile.LockAttributeBuffer(LockFlags.None);
                            int ii, jj;
                            for (ii = 0 ; ii < attri.Length ; ii++)
                            {
                                for (jj = 0 ; jj < asT.Length ; jj++)
                                {
                                    if (ii >= asT[jj].FaceStart && ii < asT[jj].FaceStart + asT[jj].FaceCount)
                                    {
                                        attri[ii] = jj;
                                    }
                                }
                            }
                            meshXFile.UnlockAttributeBuffer(attri);
                            meshXFile.SetAttributeTable(asT);
                            frame.MeshContainer.SetAdjacency(adj);

                            // **************************** BEGIN *************************** //
                            if (characterHolder.exportingToXNew && !fetchingMesh)
                            {
                                FrameDerived[] frames = GetFrames();
                                Matrix[] offSetMatrices = GetOffsetMatrices();
                                if ((frames != null && frames.Length > 0)
                                    && characterHolder.exporting)
                                {
                                    SkinInformation skInfo = new SkinInformation(numMeshVertices,
                                            meshXFile.VertexFormat, frames.Length);
                                    skInfo.MinBoneInfluence = 0.0f;
                                    ArrayList[] indicesA = new ArrayList[frames.Length];
                                    ArrayList[] bwA = new ArrayList[frames.Length];
                                    for (i = 0 ; i < frames.Length ; i++)
                                    {
                                        indicesA[i] = new ArrayList();
                                        bwA[i] = new ArrayList();
                                    }
                                    // Each render vertex takes the bone indices and weights of its
                                    // source vertex through vertexIndexMap, so all splits of one
                                    // vertex are skinned the same way.
                                    for (i = 0 ; i < numMeshVertices ; i++)
                                    {
                                        int indexInMeshVertsArray = vertexIndexMap[i];

                                        BaseVertex vert = (BaseVertex)vertices[indexInMeshVertsArray];
                                        if (vert.blendingFrameIndices != null)
                                        {
                                            int m;
                                            for (m = 0 ; m < vert.blendingFrameIndices.Length ; m++)
                                            {
                                                int blendingIndex = vert.blendingFrameIndices[m];
                                                ArrayList index_ = indicesA[blendingIndex];
                                                ArrayList bw_ = bwA[blendingIndex];
                                                index_.Add(i);
                                                bw_.Add(vert.blendingWeights[m]);
                                            }
                                        }
                                    }

                                    // Bone i gets its vertex list and weights, the name of frame i
                                    // and offset matrix i, so frames and offset matrices must line
                                    // up by index.
                                    for (i = 0 ; i < frames.Length ; i++)
                                    {
                                        ArrayList ind_ = indicesA[i];
                                        ArrayList bw_ = bwA[i];
                                        int[] ind = new int[ind_.Count];
                                        float[] bw = new float[bw_.Count];
                                        int k;
                                        for (k = 0 ; k < bw.Length ; k++)
                                        {
                                            ind[k] = (int)ind_[k];
                                            bw[k] = (float)bw_[k];
                                        }
                                        skInfo.SetBoneInfluence(i, ind.Length, ind, bw);
                                        skInfo.SetBoneName(i, frames[i].Name);
                                        skInfo.SetBoneOffsetMatrix(i, offSetMatrices[i]);
                                    }
                                    frame.MeshContainer.SkinInformation = skInfo;
                                }
                            }
                            // **************************** END *************************** //
                        }
					} // if (exportingToX)
				} // else !(exporting)

                // Fetching leaves normalsModified unchanged, so pending normal edits are still
                // reported by RetrieveNormals.
                if (!fetchingMesh)
                {
                    normalsModified = false;
                }

                mesh = meshXFile;
			} // else
            }
            catch (Exception e)
            {
                if (graphicWindow.Debuging)
                    MessageBox.Show(e.ToString());
                throw e;
            }
			return mesh;
		} // End BuildMesh
        
        /// <summary>
        /// Rebuilds the mesh of a mesh object that has a frame and a container. An export with no
        /// polygons removes the container instead. When trimming is requested on export, unused
        /// skin frames are removed before the build, so bone indices are renumbered first. For X
        /// export the built Mesh replaces the container's mesh data and the previous mesh is
        /// disposed. Otherwise the rendered data lives in the container's arrays and any returned
        /// Mesh is disposed.
        /// </summary>
        public void UpdateMesh(AbstractGraphicWindow graphicWindow)
        {
            if (characterHolder.isMeshObject)
            {
				if (frame != null && frame.MeshContainer != null)
				{
					if (polys.Count == 0 && characterHolder.exporting)
					{
						frame.MeshContainer = null;
						return;
					}
                    if (characterHolder.exporting && characterHolder.trimSkinFramesOnExporting)
                        UpdateSkinFramesByVerticesForExport();
                    int[] adj1;
                    Mesh mesh = BuildMesh(graphicWindow, out adj1);
                    adj1 = null;
					if (characterHolder.exportingToXNew && mesh == null)
					{
						int[] adj = null;
						frame.MeshContainer.SetAdjacency(adj);
						frame.MeshContainer.SetMaterials((ExtendedMaterial[])null);
						frame.MeshContainer.SkinInformation = null;
					}
					if (characterHolder.exportingToXNew)
					{
						MeshData md;
						md = frame.MeshContainer.MeshData;
						if (md.Mesh != null)
							md.Mesh.Dispose();
						md = BaseCharacterHolder.CreateNewMeshContainer(true, 
                            graphicWindow).MeshData;
						md.Mesh = mesh;
						frame.MeshContainer.MeshData = md;
					}
					else
					{
						// For export other than X, any mesh in the container's data is disposed
						// and cleared.
						if (characterHolder.exporting)
						{
							MeshData md;
							// dispose mesh data
							md = frame.MeshContainer.MeshData;
							if (md.Mesh != null)
							{
								md.Mesh.Dispose();
								md.Mesh = null;
								frame.MeshContainer.MeshData = md;
							}
						}
						if (mesh != null)
							mesh.Dispose();
					}
				}
            }
		} // End UpdateMesh

        /// <summary>
        /// Writes one normal into whichever vertex array the container holds. It checks textured,
        /// plain, colored-textured, then colored, and writes only into the first one present.
        /// </summary>
        private void UpdateNormals(MeshContainerDerived mesh, int meshVertIndex, Vector3 normal)
        {
            if (mesh.vertsPositionNormalTextured != null)
            {
                mesh.vertsPositionNormalTextured[meshVertIndex].SetNormal(normal);
            }
            else if (mesh.vertsPositionNormal != null)
            {
                mesh.vertsPositionNormal[meshVertIndex].SetNormal(normal);
            }
            else if (mesh.vertsPositionNormalColoredTextured != null)
            {
                mesh.vertsPositionNormalColoredTextured[meshVertIndex].SetNormal(normal);
            }
            else if (mesh.vertsPositionNormalColored != null)
            {
                mesh.vertsPositionNormalColored[meshVertIndex].SetNormal(normal);
            }
        }

        /// <summary>
        /// Recomputes normals after vertices moved and patches them into the container's vertex
        /// arrays without a rebuild. When only part of the mesh is affected, the region grows in
        /// three steps: polygons in the given vertices' smooth groups, then every vertex of those
        /// polygons, then polygons in those vertices' smooth groups. This is needed because moving
        /// a vertex changes face normals that neighbouring vertices average. It relies on
        /// meshVerticesIndices from the last BuildMesh.
        /// </summary>
        public void UpdateNormals(ArrayList affectedVertices)
        {
            if (affectedVertices == null || affectedVertices.Count == 0)
                return;
            // The method works on a copy, so the caller's list is not altered.
            ArrayList affectedVertices_ = new ArrayList();
            foreach (object obj_ in affectedVertices)
            {
                affectedVertices_.Add(obj_);
            }
            ArrayList affectedPolys;
            // Equal counts are taken to mean all vertices, and the region growth is skipped.
            if (affectedVertices_.Count == vertices.Count)
            {
                affectedPolys = polys;
            }
            else
            {
                affectedPolys = new ArrayList();
                foreach (BasePolygon poly in polys)
                {
                    // generalFlag true means not yet collected; clearing it on collection prevents
                    // duplicates.
                    poly.generalFlag = true;
                }
                foreach (BaseVertex vert in affectedVertices_)
                {
                    ArrayList allPolysFromSmooth = BaseVertex.GetAllPolysFromSmoothGroups(vert);
                    foreach (BasePolygon poly in allPolysFromSmooth)
                    {
                        if (poly.generalFlag)
                        {
                            poly.generalFlag = false;
                            affectedPolys.Add(poly);
                        }
                    }
                }
                affectedVertices_.Clear();

                // add adjacent vertices
                foreach(BasePolygon poly in affectedPolys)
                {
                    foreach(BaseVertex vert in poly.vertices)
                    {
                        vert.generalFlag = true;
                    }
                }
                foreach (BasePolygon poly in affectedPolys)
                {
                    foreach (BaseVertex vert in poly.vertices)
                    {
                        if (vert.generalFlag)
                        {
                            vert.generalFlag = false;
                            affectedVertices_.Add(vert);
                        }
                    }
                }

                affectedPolys.Clear();
                foreach (BasePolygon poly in polys)
                {
                    poly.generalFlag = true;
                }
                foreach (BaseVertex vert in affectedVertices_)
                {
                    ArrayList allPolysFromSmooth = BaseVertex.GetAllPolysFromSmoothGroups(vert);
                    foreach (BasePolygon poly in allPolysFromSmooth)
                    {
                        if (poly.generalFlag)
                        {
                            poly.generalFlag = false;
                            affectedPolys.Add(poly);
                        }
                    }
                }
            }

            // Vertex-to-corner tables for the affected polygons only, used by ComputeNormals and
            // by the sharp-layout walk below.
            Hashtable vertexIndexTables = new Hashtable();
            // build vertex index hashtable, so we can figure out where 
            // the vertex is in each polygon
            int i;
            for (i = 0 ; i < affectedPolys.Count ; i++)
            {
                BasePolygon polyP = (BasePolygon)affectedPolys[i];
                Hashtable vertexTable = new Hashtable();
                int j;

                for (j = 0 ; j < polyP.vertices.Length ; j++)
                {
                    vertexTable[polyP.vertices[j]] = j;
                }

                vertexIndexTables.Add(polyP, vertexTable);
            }

            ComputeNormals(
                vertexIndexTables,
                affectedVertices_, affectedPolys);
            normalsModified = false;
            MeshContainerDerived mesh = (MeshContainerDerived)frame.MeshContainer;
            foreach (BaseVertex vert in affectedVertices_)
            {
                // index walks the vertex's meshVerticesIndices in the order BuildMesh stored them:
                // one per attaching smooth group in the smooth layout, or n-2, one or two per
                // polygon corner in the sharp layout.
                int index = 0;
                foreach (VertexAttachingGroup va in vert.attachingGroups)
                {
                    // The layout here is chosen by renderInSharpEdges alone, as in a non-exporting
                    // build.
                    if (!characterHolder.renderInSharpEdges)
                    {
                        foreach (VertexAttachingSmoothGroup vs_ in va.smoothGroups)
                        {
                            Vector3 normal_ = vs_.vertexSmoothGroup.normal;
                            int meshVertIndex = vert.meshVerticesIndices[index];
                            UpdateNormals(mesh, meshVertIndex, normal_);
                            ++index;
                        }
                    }
                    else
                    {
                        foreach (BasePolygon polyInVa in va.polys)
                        {
                            Hashtable vertexIndexTable = (Hashtable)vertexIndexTables[polyInVa];
                            int temp = (int)vertexIndexTable[vert];
                            if (temp == 0)
                            {
                                int k;
                                for (k = 0 ; k < polyInVa.vertices.Length - 2 ; k++)
                                {
                                    Vector3 normal_ = polyInVa.normals[k];
                                    int meshVertIndex = vert.meshVerticesIndices[index];
                                    UpdateNormals(mesh, meshVertIndex, normal_);

                                    ++index;
                                }
                            }
                            else if (temp == 1 || temp == polyInVa.vertices.Length - 1)
                            {
                                int meshVertIndex = vert.meshVerticesIndices[index];

                                if (temp == 1)
                                {
                                    Vector3 normal_ = polyInVa.normals[0];
                                    UpdateNormals(mesh, meshVertIndex, normal_);
                                }
                                else
                                {
                                    Vector3 normal_ = polyInVa.normals[polyInVa.vertices.Length - 3];
                                    UpdateNormals(mesh, meshVertIndex, normal_);
                                }

                                ++index;
                            }
                            else
                            {
                                int u;
                                for (u = 0 ; u < 2 ; u++)
                                {
                                    Vector3 normal_ = polyInVa.normals[temp - 2 + u];
                                    int meshVertIndex = vert.meshVerticesIndices[index];
                                    UpdateNormals(mesh, meshVertIndex, normal_);

                                    ++index;
                                }
                            }
                        }
                    }
                }
            }
        } // end UpdateNormals

        /// <summary>
        /// Recomputes the offset matrices of the container's skin frames relative to this
        /// component's frame. With no frames it clears the offset matrices, and also clears the
        /// frames when an empty array was present.
        /// </summary>
        public void UpdateSkinFrameOffSetMatrices()
        {
            FrameDerived[] frames = GetFrames();
            if (frames != null && frames.Length > 0)
            {
                Matrix[] offSetMatrices = BaseCharacterHolder.ComputeOffsetMatrices(
                    frames, frame);
                SetOffsetMatrices(offSetMatrices);
            }
            else
            {
                if (frames != null)
                    SetFrames(null);
                SetOffsetMatrices(null);
            }
        } // end UpdateSkinFrameOffSetMatrices

        /// <summary>
        /// Removes skin frames that no vertex uses and renumbers vertex bone indices, keeping
        /// offset matrices paired with their frames. Example: frames A, B, C with only A and C used
        /// give the table {0, -1, 1}, so index 2 becomes 1. A vertex with an out-of-range bone
        /// index loses all its blending indices.
        /// </summary>
        public void UpdateSkinFramesByVerticesForExport()
        {
            FrameDerived[] frames = GetFrames();
            if (frames != null && frames.Length > 0)
            {
                bool[] flags = new bool[frames.Length];
                int i;
                for (i = 0 ; i < flags.Length ; i++)
                {
                    flags[i] = false;
                }
                foreach (BaseVertex vert in vertices)
                {
                    if (vert.blendingFrameIndices != null)
                    {
                        // An invalid index nulls this vertex's blending indices and ends its scan;
                        // indices seen before it have already marked their frames.
                        foreach (int index in vert.blendingFrameIndices)
                        {
                            if (index > -1 && index < flags.Length)
                                flags[index] = true;
                            else
                            {
                                vert.blendingFrameIndices = null;
                                break;
                            }
                        }
                    }
                }
                ArrayList framesActive = new ArrayList();
                ArrayList indicesActive = new ArrayList();
                // indicesAssignTable maps each old frame index to its new one, or to -1 for a
                // dropped frame.
                int[] indicesAssignTable = new int[flags.Length];
                int t = 0;
                for (i = 0 ; i < flags.Length ; i++)
                {
                    if (flags[i])
                    {
                        framesActive.Add(frames[i]);
                        indicesAssignTable[i] = t;
                        indicesActive.Add(i);
                        ++t;
                    }
                    else
                    {
                        indicesAssignTable[i] = -1;
                    }
                }
                // re-assign blending frame indices for vertices
                foreach (BaseVertex vert in vertices)
                {
                    if (vert.blendingFrameIndices != null)
                    {
                        int j;
                        for (j = 0 ; j < vert.blendingFrameIndices.Length ; j++)
                        {
                            int previousIndex = vert.blendingFrameIndices[j];
                            vert.blendingFrameIndices[j] = indicesAssignTable[previousIndex];
                        }
                    }
                }
                // assign new skin frames
                FrameDerived[] framesC = new FrameDerived[framesActive.Count];
                for(i = 0; i < framesC.Length ; i++)
                    framesC[i] = (FrameDerived)framesActive[i];

                FrameDerived[] frames1 = GetFrames();
                Matrix[] offSet1 = GetOffsetMatrices();
                Matrix[] matsCC = new Matrix[framesC.Length];
                // Offset matrices are matched by frame identity, so each kept frame keeps its own
                // matrix after renumbering.
                if (frames1 != null)
                {
                    for (i = 0 ; i < framesC.Length ; i++)
                    {
                        int j;
                        for (j = 0 ; j < frames1.Length ; j++)
                        {
                            if (frames1[j] == framesC[i])
                            {
                                matsCC[i] = offSet1[j];
                                break;
                            }
                        }
                    }

                    SetFrames(framesC);
                    SetOffsetMatrices(matsCC);
                }
            }
            else
            {
                SetFrames(null);
                SetOffsetMatrices(null);
            }
        }

        /// <summary>
        /// Returns the container's offset matrices, or null without a container; frame must be set.
        /// </summary>
        public Matrix[] GetOffsetMatrices()
        {
            if (frame.MeshContainer != null)
            {
                return ((MeshContainerDerived)frame.MeshContainer).GetOffsetMatrices();
            }
            else
                return null;
        }
        
        public void SetOffsetMatrices(Matrix[] offsetMatrices)
        {
            if (frame.MeshContainer != null)
                 ((MeshContainerDerived)frame.MeshContainer).SetOffsetMatrices(offsetMatrices);
        }

        /// <summary>
        /// Returns the container's skin frames, or null when there is no frame or container.
        /// </summary>
        public FrameDerived[] GetFrames()
        {
            if (frame != null && frame.MeshContainer != null)
            {
                return ((MeshContainerDerived)frame.MeshContainer).GetFrames();
            }
            else
                return null;
        }

        public void SetFrames( FrameDerived[] frames )
        {
            if (frame.MeshContainer != null)
                ((MeshContainerDerived)frame.MeshContainer).SetFrames( frames );
        }

        /// <summary>
        /// Pairs a vertex with one smooth-group normal.
        /// </summary>
        private class VertexNormal
        {
            public BaseVertex vertex;
            public Vector3 normal;
        }
        
        /// <summary>
        /// One entry per smooth group, in vertex then smooth-group order, which is the order
        /// ApplyNormals reads.
        /// </summary>
        ArrayList GetVertexNormals()
        {
            ArrayList vnA = new ArrayList();
            foreach (BaseVertex vP in vertices)
            {
                foreach (VertexSmoothGroup vsp in vP.smoothGroups)
                {
                    VertexNormal vnp = new VertexNormal();
                    vnp.vertex = vP;
                    vnp.normal = vsp.normal;
                    vnA.Add(vnp);
                }
            }
            return vnA;
        }
        
        /// <summary>
        /// Returns edited normals: null unless normalsModified is set. In sharp-edge mode it
        /// returns the stored list; otherwise the smooth-group normals in vertex then smooth-group
        /// order, or null when there are none.
        /// </summary>
        public ArrayList RetrieveNormals()
        {
            if (!normalsModified)
                return null;
            else
            {
                if (characterHolder != null && characterHolder.renderInSharpEdges)
                {
                    return normals;
                }
                else
                {
                    ArrayList vnA = GetVertexNormals();
                    if (vnA.Count > 0)
                    {
                        ArrayList arj = new ArrayList();
                        foreach (VertexNormal vn in vnA)
                        {
                            arj.Add(vn.normal);
                        }
                        return arj;
                    }
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Applies normals given in vertex then smooth-group order, the order RetrieveNormals
        /// produces. When exporting, it sets the smooth-group normals and patches the exported
        /// mesh's vertex buffer. In sharp-edge mode it only stores the list. Otherwise it sets the
        /// smooth-group normals, marks normalsModified and patches the container's arrays.
        /// Exceptions are caught and shown only in debug mode.
        /// </summary>
        public void ApplyNormals(ArrayList normalsIn)
        {
			if (normalsIn == null || normalsIn.Count == 0)
				return;

			try
			{
            if (characterHolder.exporting)
            {
                if (normalsIn != null && normalsIn.Count > 0)
                {
					MeshData md = frame.MeshContainer.MeshData;
					Mesh mesh = md.Mesh;
                    if (mesh != null)
                    {
						// Position-and-normal buffer: it is locked, the smooth-group normals are
						// set, and then they are written in vertex, attaching group, attaching
						// smooth group order, the smooth layout used for export.
						if (mesh.VertexFormat == (VertexFormats.Position | VertexFormats.Normal))
						{
							CustomVertex.PositionNormal[] vertsPN = (CustomVertex.PositionNormal[])
								mesh.VertexBuffer.Lock(0, 
							   typeof(CustomVertex.PositionNormal), 
							   LockFlags.NoSystemLock, 
							   mesh.NumberVertices);
							if (vertsPN != null)
							{
								int index = 0;
								foreach (BaseVertex vert in vertices)
								{
									foreach (VertexSmoothGroup vs in vert.smoothGroups)
									{
										// normalsIn must hold at least one entry per smooth group.
										vs.normal = (Vector3)normalsIn[index];
										++index;
									}
								}

								// mesh.Normal[] does not map normals to the buffer by vertex index,
								// so the buffer is written in mesh creation order
								index = 0;
								foreach (BaseVertex vert in vertices)
								{
									foreach (VertexAttachingGroup vag in vert.attachingGroups)
									{
										foreach (VertexAttachingSmoothGroup vsm in vag.smoothGroups)
										{
											Vector3 vsmNormal_ = vsm.vertexSmoothGroup.normal;
											vertsPN[index].SetNormal(vsm.vertexSmoothGroup.normal);
											++index;
										}
									}
								}
							}
							mesh.VertexBuffer.Unlock();
						}
						else
						{
							md = frame.MeshContainer.MeshData;
							// Same update for a textured vertex buffer.
							if (md.Mesh.VertexFormat == CustomVertex.PositionNormalTextured.Format)
							{
								CustomVertex.PositionNormalTextured[] vertsPNT = (CustomVertex.PositionNormalTextured[])
									mesh.VertexBuffer.Lock(0, 
									typeof(CustomVertex.PositionNormalTextured), 
									LockFlags.NoSystemLock, 
									mesh.NumberVertices);
								if (vertsPNT != null)
								{
									int index = 0;
									foreach (BaseVertex vert in vertices)
									{
										foreach (VertexSmoothGroup vs in vert.smoothGroups)
										{
											vs.normal = (Vector3)normalsIn[index];
											++index;
										}
									}

									index = 0;
									foreach (BaseVertex vert in vertices)
									{
										foreach (VertexAttachingGroup vag in vert.attachingGroups)
										{
											foreach (VertexAttachingSmoothGroup vsm in vag.smoothGroups)
											{
												Vector3 vsmNormal_ = vsm.vertexSmoothGroup.normal;
												vertsPNT[index].SetNormal(vsm.vertexSmoothGroup.normal);
												++index;
											}
										}
									}
								}
								mesh.VertexBuffer.Unlock();
							}
							else
							{
								md = frame.MeshContainer.MeshData;
								// Same update for a colored vertex buffer; for other formats
								// nothing is changed.
								if (md.Mesh.VertexFormat == CustomVertex.PositionNormalColored.Format)
								{
									CustomVertex.PositionNormalColored[] vertsPNC = (CustomVertex.PositionNormalColored[])
										mesh.VertexBuffer.Lock(0, 
										typeof(CustomVertex.PositionNormalColored), 
										LockFlags.NoSystemLock, 
										mesh.NumberVertices);
									if (vertsPNC != null)
									{
										int index = 0;
										foreach (BaseVertex vert in vertices)
										{
											foreach (VertexSmoothGroup vs in vert.smoothGroups)
											{
												vs.normal = (Vector3)normalsIn[index];
												++index;
											}
										}

										index = 0;
										foreach (BaseVertex vert in vertices)
										{
											foreach (VertexAttachingGroup vag in vert.attachingGroups)
											{
												foreach (VertexAttachingSmoothGroup vsm in vag.smoothGroups)
												{
													Vector3 vsmNormal_ = vsm.vertexSmoothGroup.normal;
													vertsPNC[index].SetNormal(vsm.vertexSmoothGroup.normal);
													++index;
												}
											}
										}
									}
									mesh.VertexBuffer.Unlock();
								}
							}
						}
					} // if (mesh != null)
					else
					{
						// With no built mesh, only the smooth-group normals are set.
						int index = 0;
						foreach (BaseVertex vert in vertices)
						{
							foreach (VertexSmoothGroup vs in vert.smoothGroups)
							{
								vs.normal = (Vector3)normalsIn[index];
								++index;
							}
						}
					}
				}
            } // if (exporting)
			else if (characterHolder.renderInSharpEdges)
			{
				// Sharp-edge mode keeps the list as given, without applying it to smooth groups.
				if (normalsIn != null && polys.Count > 0)
				{
					normals = normalsIn;
				}
			}
			else
			{
				// Standard mode: any sharp-edge list is dropped and the normals are marked as
				// edited, so RetrieveNormals returns them.
				normals= null;
				if (normalsIn != null && polys.Count > 0)
				{
					normalsModified = true;
					ArrayList normalss = normalsIn;

					// standard rendering mode, change mesh normals
					CustomVertex.PositionNormal[] normalsPN = 
						((MeshContainerDerived)frame.MeshContainer).vertsPositionNormal;
					CustomVertex.PositionNormalTextured[] normalsPNT =
						((MeshContainerDerived)frame.MeshContainer).vertsPositionNormalTextured;
					CustomVertex.PositionNormalColored[] normalsPNC = 
						((MeshContainerDerived)frame.MeshContainer).vertsPositionNormalColored;
					Character.PositionNormalColoredTextured[] normalsPNCT =
						((MeshContainerDerived)frame.MeshContainer).vertsPositionNormalColoredTextured;
					int index = 0;
					foreach (BaseVertex vert in vertices)
					{
						foreach (VertexSmoothGroup vs in vert.smoothGroups)
						{
							vs.normal = (Vector3)normalss[index];
							++index;
						}
					}
					// Every vertex array present is patched, with each index bounds-checked, in
					// the smooth-layout order BuildMesh uses outside sharp-edge mode.
					if (normalsPN != null || normalsPNT != null || normalsPNC != null ||
						normalsPNCT != null)
					{
						index = 0;
						foreach (BaseVertex vert in vertices)
						{
							foreach (VertexAttachingGroup vag in vert.attachingGroups)
							{
								foreach (VertexAttachingSmoothGroup vsm in vag.smoothGroups)
								{
									if (normalsPN != null)
									{
										if (index < normalsPN.Length)
											normalsPN[index].SetNormal(vsm.vertexSmoothGroup.normal);
									}
									if (normalsPNT != null)
									{
										if (index < normalsPNT.Length)
											normalsPNT[index].SetNormal(vsm.vertexSmoothGroup.normal);
									}
									if (normalsPNC != null)
									{
										if (index < normalsPNC.Length)
											normalsPNC[index].SetNormal(vsm.vertexSmoothGroup.normal);
									}
									if (normalsPNCT != null)
									{
										if (index < normalsPNCT.Length)
											normalsPNCT[index].SetNormal(vsm.vertexSmoothGroup.normal);
									}
									++index;
								}
							}
						}
					}
				}
			}
			}
			catch (Exception e)
			{
				if (AbstractGraphicWindow.DebugingStatic)
					MessageBox.Show(e.ToString());
			}
		} // end ApplyNormals
	}
}
