/*
 * Loads one terrain island from a folder, prepares it for drawing and answers height and ray-hit
 * queries against it. The constructor reads the serialized properties and places the island at
 * their center. InitializeDeviceObjects then loads the mesh, builds a progressive mesh for
 * distance-based detail, and through SortVertices and FillTriangleListObject fills the integer
 * grid bounds, per-cell height lists and per-triangle circumscribed spheres that the queries rely
 * on. Queries take world coordinates, move them into local space through the inverse of Matrix,
 * and move results back. The first texture is tinted by height once and can later be marked at a
 * point, and the nested Trees class scatters, sorts and draws billboard trees on suitable ground.
 */
using System;
using System.Collections;
using System.Threading;
using System.Drawing;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace LanlaNor
{
	public partial class Island : BasicVisibleObject, IDisposable
	{
		/// <summary>
		/// Owning collection; its loweastSeaBedHeight is passed as the y argument of every local
		/// height lookup in this class.
		/// </summary>
		private Islands islandsContainer;
		
		/// <summary>
		/// Folder holding IslandMisProperty.imp, terrain.x, the mesh's texture files and
		/// height.jpg; each is found by appending a backslash and the file name.
		/// </summary>
		private string folderPath;
		public IslandMisProperties misProperties;

		/// <summary>
		/// Parallel to meshTextures: entry i is the material for mesh subset i, and Render draws
		/// subset i with both.
		/// </summary>
		private Material[] meshMaterials;
		private Texture[] meshTextures;
		/// <summary>
		/// Terrain used for drawing; InitializeDeviceObjects sets it to full detail and Render
		/// lowers its vertex count with distance.
		/// </summary>
		private ProgressiveMesh pTerrainmesh = null;

		/// <summary>
		/// Integer bounds and smallest nonzero spacing of the rounded vertex X and Z values, set by
		/// SortVertices and used to size and index landHeights.
		/// </summary>
		private int minX;
		private int maxX;
		private int intervalX;
		private int minZ;
		private int maxZ;
		private int intervalZ;
		/// <summary>
		/// Indexed [(x - minX) / intervalX, (z - minZ) / intervalZ]; each cell holds the sorted
		/// distinct heights of the vertices that fall in it.
		/// </summary>
		private LandHeight[,] landHeights;		
		/// <summary>
		/// One entry per mesh face in index-buffer order; entries for degenerate faces stay null.
		/// </summary>
		private SurfaceTriangle[] triangleList;

		private Trees trees;

		#region Constructor and initializer

		public Island(Islands islandsContainer, string folderPath, BaseGraphicWindow graphicWindow, float scale, float maxVisibleDistanceToEye, float maxShadowVisibleDistanceToEye, float maxShadowDistance) : base(graphicWindow)
		{
			this.islandsContainer = islandsContainer;
			this.folderPath = folderPath;

			// Must run first: Trees reads misProperties.NumberOfTrees and the translation below
			// reads misProperties.center.
			this.RetrieveMisProperties();
			
			this.trees = new Trees(this);
			
			// Multiplying on the right applies the move to the island's center after whatever
			// transform Matrix already holds.
			this.Matrix = this.Matrix * Matrix.Translation(misProperties.center);
		}
		

		
		/// <summary>
		/// Retrieving Island Properties
		/// </summary>
		private void RetrieveMisProperties()
		{
			IFormatter formatter = new BinaryFormatter();
			
			Stream stream = new FileStream(folderPath + "\\IslandMisProperty.imp", FileMode.Open, FileAccess.Read, FileShare.Read);
			misProperties = (IslandMisProperties)formatter.Deserialize(stream);
			// The Trees object built next in the constructor copies this count, so with it forced
			// to zero no tree positions are generated.
			misProperties.NumberOfTrees = 0;
			
			stream.Close();
		
		}

		
		private void InvalidateDeviceObjects(object sender, EventArgs e)
		{
		}
		
		private void RestoreDeviceObjects(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Order matters: the mesh must be loaded and measured before SortVertices clones it,
		/// SortVertices must fill the grid bounds and heights before ModifyTexture and the trees
		/// use them, and terrainMesh is disposed only after SortVertices has finished with it.
		/// </summary>
		public void InitializeDeviceObjects(Device device)
		{
			if (device != null)
			{
				device.DeviceLost += new EventHandler(this.InvalidateDeviceObjects);
				device.Disposing += new EventHandler(this.InvalidateDeviceObjects);
				device.DeviceReset += new EventHandler(this.RestoreDeviceObjects);
			}
			
			ExtendedMaterial[] xMaterials;
		
			GraphicsStream adjacency;
			Mesh terrainMesh;
			terrainMesh = Mesh.FromFile(this.folderPath + "\\terrain.x", MeshFlags.Managed, device, out adjacency, out xMaterials);
			
			if ((xMaterials != null) && (xMaterials.Length > 0))
			{
				meshMaterials = new Material[xMaterials.Length];
				meshTextures = new Texture[xMaterials.Length];

				for (int i = 0; i < xMaterials.Length; i ++)
				{
					meshMaterials[i] = xMaterials[i].Material3D;
					// Ambient is copied from diffuse so ambient light tints each subset in its own
					// diffuse color.
					meshMaterials[i].Ambient = meshMaterials[i].Diffuse;
					if ((xMaterials[i].TextureFilename != null) && (xMaterials[i].TextureFilename != String.Empty))
					{
						// Loaded into the managed pool in a format with an alpha channel, which
						// ModifyTexture and MarkTexture lock and rewrite and Render's alpha test
						// reads.
						meshTextures[i] = TextureLoader.FromFile(device, this.folderPath + "\\" + xMaterials[i].TextureFilename, -1, -1, -1, 0, Format.A8B8G8R8, Pool.Managed, Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
					}
					
				}
			}

			VertexBuffer verBuffer = terrainMesh.VertexBuffer;
			GraphicsStream verBufferData = verBuffer.Lock(0, 0, LockFlags.NoSystemLock);

			// The bounding sphere computed here drives the early rejection in ray queries and the
			// culling and detail choice in Render.
			this.objectRadius = Geometry.ComputeBoundingSphere(verBufferData, terrainMesh.NumberVertices, terrainMesh.VertexFormat, out this.objectCenter);
			
			verBuffer.Unlock();
			verBuffer.Dispose();
			
			// Cleaning, welding and validating rewrite the adjacency in place so the progressive
			// mesh built from it has consistent topology.
			using (Mesh cleanedMesh = Mesh.Clean(terrainMesh, adjacency, adjacency))
			{
				cleanedMesh.WeldVertices(WeldEpsilonsFlags.None, new WeldEpsilons(), adjacency, adjacency);
				cleanedMesh.Validate(adjacency);

				// A minimum value of 1 with SimplifyVertex lets detail be reduced by vertex count,
				// which is how Render uses it.
				ProgressiveMesh pm = new ProgressiveMesh(cleanedMesh, adjacency, null, 1, MeshFlags.SimplifyVertex);
				this.pTerrainmesh = pm.Clone(MeshFlags.Managed|MeshFlags.VbShare, pm.VertexFormat, device);
			
				this.pTerrainmesh.Optimize(MeshFlags.OptimizeCompact | MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeVertexCache);
				// Starts at full detail; Render sets NumberVertices again on every draw.
				pTerrainmesh.NumberVertices = pTerrainmesh.MaxVertices;
				pTerrainmesh.NumberFaces = pTerrainmesh.MaxFaces;
			
				pm.Dispose();
			}
			
			adjacency.Close();
			adjacency = null;

			SortVertices(terrainMesh);

			terrainMesh.Dispose();
			ModifyTexture(device);
			
			trees.InitializeDeviceObjects(device);
		}

		/// <summary>
		/// Builds the height grid from the terrain vertices and hands the rounded vertex data to
		/// FillTriangleListObject. Needs at least one vertex, since the first sorted element is
		/// read unguarded.
		/// </summary>
		private void SortVertices(Mesh meshIn)
		{
			// Cloning to position-plus-normal makes the locked data match the
			// CustomVertex.PositionNormal layout read below.
			Mesh meshOut = meshIn.Clone(meshIn.Options.Value, VertexFormats.Position|VertexFormats.Normal, meshIn.Device);
			VertexBuffer terrainMeshVertexBuffer = meshOut.VertexBuffer;
			int offset = 0;
			CustomVertex.PositionNormal[] v = (CustomVertex.PositionNormal[])terrainMeshVertexBuffer.Lock(offset, typeof(CustomVertex.PositionNormal), LockFlags.ReadOnly, meshOut.NumberVertices);
			
			ArrayList verticesArray = new ArrayList();
			
			for (int i = 0; i < meshOut.NumberVertices; i ++)
			{
				// Rounds to the nearest integer with halves away from zero: 2.5 gives 3, -2.5
				// gives -3, 1.4 gives 1. The rounded values are written back into v, so the
				// triangles built later use the same integer X and Z.
				int x = (int)(v[i].X + 0.5f * Math.Sign(v[i].X)); 
				int z = (int)(v[i].Z + 0.5f * Math.Sign(v[i].Z));
				v[i].X = x;
				v[i].Z = z;
				BasicVertex verTemp;
				verTemp.X = x;
				verTemp.Y = v[i].Y;
				verTemp.Z = z;
				verticesArray.Add(verTemp);
			}
			meshOut.VertexBuffer.Unlock();
			meshOut.VertexBuffer.Dispose();
			// After sorting by Z the first and last elements give the bounds, and adjacent
			// differences give the spacing.
			verticesArray.Sort(new VerticesSortClassZ());
			
			this.minZ = ((BasicVertex)verticesArray[0]).Z;
			this.maxZ = ((BasicVertex)verticesArray[verticesArray.Count - 1]).Z;
			// Starts at int.MaxValue and keeps the smallest nonzero gap; for Z values 0, 0, 100,
			// 200 it becomes 100. If every Z is equal it stays at int.MaxValue and the division
			// below yields a single row.
			this.intervalZ = int.MaxValue;

			for (int i = 1; i < verticesArray.Count; i ++)
			{
				int interval = ((BasicVertex)verticesArray[i]).Z - ((BasicVertex)verticesArray[i-1]).Z;
				
				if (this.intervalZ > interval  && interval != 0)
				{
					this.intervalZ = interval;
				}
			}

			verticesArray.Sort(new VerticesSortClassX());

			this.minX = ((BasicVertex)verticesArray[0]).X;
			this.maxX = ((BasicVertex)verticesArray[verticesArray.Count - 1]).X;
			this.intervalX = int.MaxValue;

			for (int i = 1; i < verticesArray.Count; i ++)
			{
				int interval = ((BasicVertex)verticesArray[i]).X - ((BasicVertex)verticesArray[i-1]).X;
				
				if (this.intervalX > interval && interval != 0)
				{
					this.intervalX = interval;
				}
			}

			// Cell counts include both ends: X from -1000 to 1000 with spacing 100 gives 2000 /
			// 100 + 1 = 21 cells.
			int xNo = (this.maxX - this.minX) / this.intervalX + 1;
			int zNo = (this.maxZ - this.minZ) / this.intervalZ + 1;

			this.landHeights = new LandHeight[xNo, zNo];
			for (int i = 0 ; i < xNo; i ++)
			{
				for (int j = 0; j < zNo; j ++)
				{
					this.landHeights[i,j] = new LandHeight();
				}
			}

			System.Collections.IEnumerator enumerator = verticesArray.GetEnumerator();
			while (enumerator.MoveNext()) 
			{
				BasicVertex verTemp = (BasicVertex)enumerator.Current;
				// Every vertex lands in a valid cell because its coordinate lies between the
				// bounds, so the integer division yields 0 up to xNo - 1 or zNo - 1.
				ArrayList heightsTemp = this.landHeights[(verTemp.X - this.minX) / this.intervalX, (verTemp.Z - this.minZ) / this.intervalZ].heightsTemp;
				heightsTemp.Add(verTemp.Y);
			}

			for (int i = 0; i < xNo ; i ++)
			{
				for (int j = 0 ; j < zNo ; j ++)
				{
					ArrayList heightsTemp = this.landHeights[i,j].heightsTemp;
					// Sorting first lets duplicates be removed by comparing each value only with
					// the last one kept, using exact float equality.
					heightsTemp.Sort(new FloatSortClass());
					ArrayList usedHeights = new ArrayList(); 
					int noDist = heightsTemp.Count;
					for (int m = 0; m < noDist; m ++)
					{
						if (usedHeights.Count == 0)
						{
							usedHeights.Add(heightsTemp[m]);
						}
						else if ((float)usedHeights[usedHeights.Count -1] != (float)heightsTemp[m])
						{
							usedHeights.Add(heightsTemp[m]);
						}
					}
					
					int noOfDisHeights = usedHeights.Count;
					if (noOfDisHeights == 0)
					{
						// A cell with no vertices gets the single height -1.
						this.landHeights[i,j].heights = new float[1];
						this.landHeights[i,j].heights[0] = -1.0f;
					}
					else
					{
						this.landHeights[i,j].heights = new float[noOfDisHeights];
						for (int n = 0 ; n < noOfDisHeights ; n ++)
						{
							this.landHeights[i,j].heights[n] = (float)usedHeights[n];
						}
					}
					// The temporary list is dropped once the compact array is filled.
					this.landHeights[i,j].heightsTemp = null;
				}
			}
			
			FillTriangleListObject(meshOut, v);
		}

		#endregion

		/// <summary>
		/// Precomputes, for each face, its vertices, a face normal oriented like the vertex
		/// normals, and a sphere around it for quick ray rejection. positionVertices must be the
		/// rounded data from SortVertices, indexed the same as meshIn's vertices.
		/// </summary>
		private void FillTriangleListObject(Mesh meshIn, CustomVertex.PositionNormal[] positionVertices)
		{
			int noOfSurfaceTriangle = meshIn.NumberFaces;
			short[] indices = (short[])meshIn.LockIndexBuffer(typeof(short), LockFlags.None, noOfSurfaceTriangle * 3);
			meshIn.UnlockIndexBuffer();
			
			triangleList = new SurfaceTriangle[noOfSurfaceTriangle];

			for (int i = 0 ; i < noOfSurfaceTriangle ; i ++)
			{
				// Indices are 16-bit; the ushort cast keeps values above 32767 positive.
				int index0 = (ushort)indices[3 * i];
				int index1 = (ushort)indices[3 * i + 1];
				int index2 = (ushort)indices[3 * i + 2];
				Vector3 v0 = new Vector3(positionVertices[index0].X, positionVertices[index0].Y, positionVertices[index0].Z);
				Vector3 v1 = new Vector3(positionVertices[index1].X, positionVertices[index1].Y, positionVertices[index1].Z);
				Vector3 v2 = new Vector3(positionVertices[index2].X, positionVertices[index2].Y, positionVertices[index2].Z);
				
				Vector3 n0 = new Vector3(positionVertices[index0].Nx, positionVertices[index0].Ny, positionVertices[index0].Nz);
				Vector3 n1 = new Vector3(positionVertices[index1].Nx, positionVertices[index1].Ny, positionVertices[index1].Nz);
				Vector3 n2 = new Vector3(positionVertices[index2].Nx, positionVertices[index2].Ny, positionVertices[index2].Nz);
				
				Vector3 nt = n0 + n1 + n2;
				
				// Faces with repeated vertices or vertex normals summing to zero are reported and
				// skipped, leaving a null entry that the ray query checks for.
				if ((v0 == v1) || (v0 == v2) || (v1 == v2) || (nt == Vector3.Empty))
				{
					System.Windows.Forms.MessageBox.Show("Surface Triangle Constructing: Invalid triangle.");
					continue;
				}
				
				Vector3 v01 = v1 - v0;
				Vector3 v02 = v2 - v0;
				Vector3 normal = Vector3.Cross(v01, v02);
				normal.Normalize();
				
				// When the cross product opposes the summed vertex normals, v1 and v2 are swapped
				// so the stored winding agrees with the flipped normal. v01 keeps the pre-swap
				// edge, which is why p0 and d0 below use it.
				if (Vector3.Dot(nt, normal) < 0.0f)
				{
					Vector3 vt = v1;
					v1 = v2;
					v2 = vt;
					normal = -1.0f * normal;
				}
		
				// p0 is the midpoint of edge v01 and d0 lies in the face plane perpendicular to
				// it, so every point p0 + t·d0 is equally far from v0 and the other end of that
				// edge.
				Vector3 p0 = v0 + 0.5f * v01;
				Vector3 d0 = Vector3.Cross(normal, v01) ;
				
				
						
				float p0X = p0.X; 
				float p0Y = p0.Y; 
				float p0Z = p0.Z;
				float d0X = d0.X;
				float d0Y = d0.Y; 
				float d0Z = d0.Z;
						
				float v1X = v1.X; 
				float v1Y = v1.Y; 
				float v1Z = v1.Z;
				float v2X = v2.X; 
				float v2Y = v2.Y; 
				float v2Z = v2.Z;
				
						
				// Setting |p - v1|² = |p - v2|² for p = p0 + t·d0 is linear in t and gives t =
				// (coef1 + factor) / coef2, so temp is equidistant from all three vertices: the
				// circumcenter. For v0=(0,0,0), v1=(2,0,0), v2=(0,0,2) with upward vertex normals,
				// the swap gives normal (0,1,0), p0=(1,0,0), d0=(0,0,-2), factor 0, coef1 4, coef2
				// -8, t -0.5, center (1,0,1) and radius √2.
				float factor = v1X * v1X + v1Y * v1Y + v1Z * v1Z - v2X * v2X - v2Y * v2Y - v2Z * v2Z;
				float coef1 = 2.0f * (p0X * (v2X - v1X) + p0Y * (v2Y - v1Y) + p0Z * (v2Z - v1Z));
				float coef2 = 2.0f * (d0X * (v1X - v2X) + d0Y * (v1Y - v2Y) + d0Z * (v1Z - v2Z));
						
				float t  = (coef1 + factor) / coef2;
				Vector3 temp   = (p0 + t * d0);
				float radius = (temp - v0).Length();
				
				this.triangleList[i] = new SurfaceTriangle();
				this.triangleList[i].vPt0 = v0;
				this.triangleList[i].vPt1 = v1;
				this.triangleList[i].vPt2 = v2;
				this.triangleList[i].vNormal = normal;
				this.triangleList[i].vCenterPt = temp;
				this.triangleList[i].radius = 1.1f * radius;
				//enlarging the radius, avoiding the point from being out the sphere			
			}
		}

		#region IMover info Interfaces

		/// <summary>
		/// Only X and Z are tested, after moving the point into local space; height plays no part.
		/// </summary>
		public bool ContainsWorldSpaceIn(float x, float z)
		{
			Vector3 pt = new Vector3(x, 0.0f, z);
			pt.TransformCoordinate(Matrix.Invert(this.Matrix));
			return this.ContainsLocalSpaceIn(pt.X, pt.Z);
		}

		/// <summary>
		/// Inclusive bounds check against the rounded vertex extent, so a point exactly on minX or
		/// maxX counts as inside.
		/// </summary>
		private bool ContainsLocalSpaceIn(float x, float z)
		{
			if ((x > this.maxX) || (x < this.minX) || (z > this.maxZ) || (z < this.minZ))
			{
				return false;
			}
			else
			{
				return true;
			}
		}


		/// <summary>
		/// Moves a local hit point and its normal into world space; TransformNormal leaves out
		/// Matrix's translation.
		/// </summary>
		private FullPhisicalPoint GetWorldFullPhisicalPoint(Vector3 localPt, Vector3 localNormal)
		{
			localPt.TransformCoordinate(Matrix);
			localNormal.TransformNormal(Matrix);
			return new FullPhisicalPoint(localPt, localNormal);
		}

		/// <summary>
		/// Intersects a line with the terrain and returns world-space FullPhisicalPoint hits.
		/// Forward mode keeps faces whose normal points back toward the origin, backward mode the
		/// opposite. If the origin is within 0.1 of a face center or vertex, that single point is
		/// returned at once and hasGotTargetPoint is true; otherwise every crossed face adds a hit
		/// and hasGotTargetPoint stays false.
		/// </summary>
		public ArrayList GetTartgetPointFormProjectionPoint(float maxDistance, Vector3 projectionPoint, Vector3 projectionDirection, bool isBackward, out bool hasGotTargetPoint)
		{
			Matrix invertMatrix = Matrix.Invert(this.Matrix);
			projectionPoint.TransformCoordinate(invertMatrix);
			projectionDirection.TransformNormal(invertMatrix);
			projectionDirection.Normalize();

			ArrayList targetPoints = new ArrayList();
			hasGotTargetPoint = false;
			// Rejects the whole island when the line misses its bounding sphere.
			if (!My3DUtil.IsProjectionLineGoesThroughObject(-1.0f, this.objectCenter, this.objectRadius, projectionPoint, projectionDirection))
			{
				return targetPoints;
			}
			
			for (int i = 0 ; i < triangleList.Length ; i ++)
			{
				if (triangleList[i] != null)
				{
					Vector3 dir = triangleList[i].vCenterPt - projectionPoint;
					if (isBackward)
					{
						if ((Vector3.Dot(dir, triangleList[i].vNormal)) < 0.0f)
						{
							continue;
						}
					}
					else
					{
						if ((Vector3.Dot(dir, triangleList[i].vNormal)) > 0.0f)
						{
							continue;
						}
					}

					if (dir.Length() < 0.1)
					{
						targetPoints.Add(this.GetWorldFullPhisicalPoint(triangleList[i].vCenterPt, triangleList[i].vNormal));
						hasGotTargetPoint = true;
						return targetPoints;
					}

					// The enlarged circumscribed sphere is a cheap test before the exact per-edge
					// checks.
					if (My3DUtil.IsProjectionLineGoesThroughObject(-1.0f, triangleList[i].vCenterPt, triangleList[i].radius, projectionPoint, projectionDirection))
					{

						Vector3 pt0 = projectionPoint - triangleList[i].vPt0;
						if (pt0.Length() < 0.1)
						{
							targetPoints.Add(this.GetWorldFullPhisicalPoint(triangleList[i].vPt0, triangleList[i].vNormal));
							hasGotTargetPoint = true;
							return targetPoints;
						}

						Vector3 pt1 = projectionPoint - triangleList[i].vPt1;
						if (pt1.Length() < 0.1)
						{
							targetPoints.Add(this.GetWorldFullPhisicalPoint(triangleList[i].vPt1, triangleList[i].vNormal));
							hasGotTargetPoint = true;
							return targetPoints;
						}

						Vector3 pt2 = projectionPoint - triangleList[i].vPt2;
						if (pt2.Length() < 0.1)
						{
							targetPoints.Add(this.GetWorldFullPhisicalPoint(triangleList[i].vPt2, triangleList[i].vNormal));
							hasGotTargetPoint = true;
							return targetPoints;
						}

						// Each cross product of two vertex-to-origin vectors is the normal of the
						// plane through the origin and one edge. The line passes inside the face
						// only if its direction lies on the same side of all three planes, within
						// a 0.0001 tolerance.
						Vector3 pt01 = Vector3.Cross(pt0, pt1);
						pt01.Normalize();
						if (isBackward)
						{
							if (Vector3.Dot(projectionDirection, pt01) < -0.0001f)
							{
								continue;
							}
						}
						else
						{
							if (Vector3.Dot(projectionDirection, pt01) > 0.0001f)
							{
								continue;
							}
						}

						Vector3 pt12 = Vector3.Cross(pt1, pt2);
						pt12.Normalize();
						if (isBackward)
						{
							if (Vector3.Dot(projectionDirection, pt12) < -0.0001f)
							{
								continue;
							}
						}
						else
						{
							if (Vector3.Dot(projectionDirection, pt12) > 0.0001f)
							{
								continue;
							}
						}

						Vector3 pt20 = Vector3.Cross(pt2, pt0);
						pt20.Normalize();
						if (isBackward)
						{
							if (Vector3.Dot(projectionDirection, pt20) < -0.0001f)
							{
								continue;
							}
						}
						else
						{
							if (Vector3.Dot(projectionDirection, pt20) > 0.0001f)
							{
								continue;
							}
						}

						// Skips lines nearly parallel to the face, where the plane intersection
						// would divide by almost zero.
						if (Math.Abs(Vector3.Dot(triangleList[i].vNormal, projectionDirection)) >= 0.0001f)
						{

							Vector3 normal = triangleList[i].vNormal;
							pt0.Normalize();
							pt1.Normalize();
							pt2.Normalize();
							float dot0 = Math.Abs(Vector3.Dot(pt0, projectionDirection));
							float dot1 = Math.Abs(Vector3.Dot(pt1, projectionDirection));
							float dot2 = Math.Abs(Vector3.Dot(pt2, projectionDirection));
							
							// Chooses as plane reference the vertex whose direction from the
							// origin is most aligned with the line (largest absolute cosine).
							Vector3 pt = triangleList[i].vPt0;
							if (dot0 < dot1 || dot0 < dot2)
							{
								if (dot1 < dot2)
								{
									pt = triangleList[i].vPt2;
								}
								else
								{
									pt = triangleList[i].vPt1;
								}
							}
						
							// Plane intersection: t = ((pt - origin)·n) / (direction·n), and the
							// hit is origin + t·direction.
							float t =	(pt.X - projectionPoint.X) * triangleList[i].vNormal.X
								+ (pt.Y - projectionPoint.Y) * triangleList[i].vNormal.Y
								+ (pt.Z - projectionPoint.Z) * triangleList[i].vNormal.Z;
							float dotValue = 	projectionDirection.X * triangleList[i].vNormal.X
								+ projectionDirection.Y * triangleList[i].vNormal.Y
								+ projectionDirection.Z * triangleList[i].vNormal.Z;
							t = t / dotValue;
							

							targetPoints.Add(this.GetWorldFullPhisicalPoint(projectionPoint + t * projectionDirection, triangleList[i].vNormal));
						}
					}
				}
			}
			
			return targetPoints;
			
		}

		/// <summary>
		/// Maps integer local coordinates to a grid cell by truncating division: with minX -1000
		/// and intervalX 100, x = -750 gives cell 2. The caller must stay inside the bounds.
		/// </summary>
		private LandHeight GetHeights(int x, int z)
		{
			return this.landHeights[(x - this.minX) / this.intervalX, (z - this.minZ) / this.intervalZ];
		}

		/// <summary>
		/// Looks up the surface below a world point; when contained, the local height is turned
		/// back into a world height by transforming (0, height, 0) with Matrix and keeping Y.
		/// </summary>
		public PhisicalPoint GetPhisicalPointWorldSpaceIn(float x, float y, float z, out bool isContained)
		{
			Vector3 pt = new Vector3(x, y, z);
			pt.TransformCoordinate(Matrix.Invert(this.Matrix));
			x = pt.X;
			y = pt.Y;
			z = pt.Z;

			PhisicalPoint phisicalPoint = this.GetPhisicalPointLocalSpaceIn(x, y, z, out isContained);
			if (isContained)
			{
				Vector3 phisicalPointVectorHeight = new Vector3(0.0f, phisicalPoint.height, 0.0f);
				phisicalPointVectorHeight.TransformCoordinate(this.Matrix);
				phisicalPoint.height = phisicalPointVectorHeight.Y;
			}
			return phisicalPoint;
		}

		/// <summary>
		/// Convenience overload that discards the containment flag.
		/// </summary>
		private PhisicalPoint GetPhisicalPointLocalSpaceIn(float x, float y, float z)
		{
			bool isContained;
			return this.GetPhisicalPointLocalSpaceIn(x, y, z, out isContained);
		}

		/// <summary>
		/// Returns the height of the face's plane at (x, z). Solves n·(p - v0) = 0 for p.Y with the
		/// normal turned upward, so the face must not be vertical. A face rising one unit per unit
		/// of X through the origin gives height 3 at x = 3.
		/// </summary>
		private PhisicalPoint GetHeightFromTriangle(Vector3[] vs, float x, float y, float z)
		{
			Vector3 v0 = vs[0];
			Vector3 v1 = vs[1];
			Vector3 v2 = vs[2];
			Vector3 v01 = v1 - v0;
			Vector3 v02 = v2 - v0;
			
			Vector3 normal = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(v01, v02);
			if (normal.Y < 0.0f)
			{
				normal = -1.0f * normal;
			}
				
			float centerY = (v0.Y * normal.Y - (x - v0.X) * normal.X - (z - v0.Z) * normal.Z) / normal.Y;
			Vector3 pt = new Vector3(0.0f, centerY, 0.0f);
			
			return new PhisicalPoint(pt.Y, normal, null);		
		}

		#endregion



		/// <summary>
		/// Runs once after SortVertices and tints the first texture by terrain height: texels over
		/// ground below zero are darkened to half and given reduced alpha.
		/// </summary>
		private void ModifyTexture(Device device)
		{
			float xDistance = (float)(this.maxX - this.minX);
			float zDistance = (float)(this.maxZ - this.minZ);
		
			Vector3 ptInIsland = new Vector3((float)this.minX, 0.0f, (float)this.maxZ);
			
			SurfaceDescription surfaceDesc = this.meshTextures[0].GetLevelDescription(0);
			
			uint[,] grayValues = (uint[,])this.meshTextures[0].LockRectangle(typeof(uint), 0, LockFlags.None, surfaceDesc.Width, surfaceDesc.Height);
			float ptX = 0.0f;
			float ptY = 0.0f;
			for (int i = 0; i < surfaceDesc.Width ; i ++)
			{
				for (int j = 0 ; j < surfaceDesc.Height ; j ++)
				{
					// Texture rows step along Z downward from maxZ, and columns step along X from
					// minX, matching the mapping MarkTexture uses.
					ptY = - zDistance * ((float)i / (float)(surfaceDesc.Width - 1));
					ptX = xDistance * ((float)j / (float)(surfaceDesc.Height - 1));
					ptX = ptX + ptInIsland.X;
					ptY = ptY + ptInIsland.Z;
					float height = this.GetPhisicalPointLocalSpaceIn(ptX, islandsContainer.loweastSeaBedHeight, ptY).height;
					if (height < 0.0f)
					{
						grayValues[i, j] = My3DUtil.ScaleColor(grayValues[i, j], 0.5f);
						// Alpha falls linearly from 255 at height 0 to 0 at -500 and is clamped:
						// height -250 gives (int)(-127.5) + 255 = 128. With Render's alpha test at
						// reference 8, texels below about -486 are not drawn.
						int alpha = (int)((255.0f * (height - (0.0f))) / 500.0f) + 255;
						if (alpha < 0)
						{
							alpha = 0;
						}
						if (alpha > 255)
						{
							alpha = 255;
						}
						grayValues[i, j] = this.AlphaColor(grayValues[i, j], alpha);
					}
					
				}
			}

			this.meshTextures[0].UnlockRectangle(0);
		}
		

		/// <summary>
		/// Keeps the red, green and blue of colorIn and replaces its alpha.
		/// </summary>
		private uint AlphaColor(uint colorIn, int alpha)
		{
			Color temp = Color.FromArgb((int)colorIn);
			
			return (uint)Color.FromArgb(alpha, temp.R, temp.G, temp.B).ToArgb();
		}

		/// <summary>
		/// Darkens the first texture at a world point, ignoring points outside the bounds or whose
		/// ground height is below 100. It uses the inverse of ModifyTexture's mapping.
		/// </summary>
		public void MarkTexture(float x, float z, bool isBigMark)
		{

			Vector3 pt = new Vector3(x, 0.0f, z);
			pt.TransformCoordinate(Matrix.Invert(this.Matrix));
			x = pt.X;
			z = pt.Z;
			if (!this.ContainsLocalSpaceIn(x, z))
			{
				return;
			}
			
			if(this.GetPhisicalPointLocalSpaceIn(x, islandsContainer.loweastSeaBedHeight, z).height < 100.0f)
			{
				return;
			}

			float xDistance = (float)(this.maxX - this.minX);
			float zDistance = (float)(this.maxZ - this.minZ);
		
			Vector3 ptInIsland = new Vector3((float)this.minX, 0.0f, (float)this.maxZ);
			
			SurfaceDescription surfaceDesc = this.meshTextures[0].GetLevelDescription(0);
			
			Vector3 ptIn = new Vector3(x, 0.0f, z);
			Vector3 ptR = ptIn - ptInIsland;
			
			// Fractions run along X from minX and downward in Z from maxZ, then are rounded to the
			// nearest texel: with X from 0 to 1000 and width 256, x = 500 gives column 0.5 × 255 +
			// 0.5 = 128.
			float texI = ptR.X / xDistance;
			float texJ = - ptR.Z / zDistance;
			
			int j = (int)(texI * ((float)surfaceDesc.Width - 1.0f) + 0.5f);
			int i = (int)(texJ * ((float)surfaceDesc.Height - 1.0f) + 0.5f);
			

			uint[,] grayValues = (uint[,])this.meshTextures[0].LockRectangle(typeof(uint), 0, LockFlags.None, surfaceDesc.Width, surfaceDesc.Height);
			grayValues[i, j] = (uint)Color.Black.ToArgb();

			float adjustFactor = .8f;
			float adjustFactor2 = .55f;
			
			// A big mark also scales the eight neighbors that lie inside the texture: side
			// neighbors to 0.55 and diagonal ones to 0.8, so the mark fades outward.
			if (isBigMark)
			{
				if (i > 0)
				{
					if (j > 0)
					{
						grayValues[i - 1, j - 1] = My3DUtil.ScaleColor(grayValues[i - 1, j - 1], adjustFactor);
					}
					grayValues[i - 1, j] = My3DUtil.ScaleColor(grayValues[i - 1, j], adjustFactor2);
					if (j < surfaceDesc.Width - 1)
					{
						grayValues[i - 1, j + 1] = My3DUtil.ScaleColor(grayValues[i - 1, j + 1], adjustFactor);
					}
				}

				if (j > 0)
				{
					grayValues[i, j - 1] = My3DUtil.ScaleColor(grayValues[i, j - 1], adjustFactor2);
				}
				if (j < surfaceDesc.Width - 1)
				{
					grayValues[i, j + 1] = My3DUtil.ScaleColor(grayValues[i, j + 1], adjustFactor2);
				}

				if (i < surfaceDesc.Height - 1)
				{
					if (j > 0)
					{
						grayValues[i + 1, j - 1] = My3DUtil.ScaleColor(grayValues[i + 1, j - 1], adjustFactor);
					}
					grayValues[i + 1, j] = My3DUtil.ScaleColor(grayValues[i + 1, j], adjustFactor2);
					if (j < surfaceDesc.Width - 1)
					{
						grayValues[i + 1, j + 1] = My3DUtil.ScaleColor(grayValues[i + 1, j + 1], adjustFactor);
					}
				}
			}

			this.meshTextures[0].UnlockRectangle(0);
		}

		#region Render

		/// <summary>
		/// Skips the island when its bounding sphere lies wholly outside the view cone, then draws
		/// every material subset with a vertex count scaled by distance.
		/// </summary>
		public void Render(Device device, Vector3 vEyePosition, Vector3 vLookatPoint)
		{

			Vector3 globalDirection = this.graphicWindow.vEyeLookAtPt - this.graphicWindow.vEyePt;
			globalDirection.Normalize();

			Vector3 angle = this.ObjectCenter - vEyePosition;
			if (angle.Length() > this.ObjectRadius)
			{
				// When the eye is outside the sphere, ang1 is the angle from the view direction to
				// the center and ang2 = asin(radius / distance) is the sphere's angular
				// half-width; the island is culled when the nearest edge is beyond eyeViewAngle.
				float ang1 = My3DUtil.GetAngleBetweenTwoVectors(globalDirection, angle, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(globalDirection, angle));
				float ang2 = (float)Math.Asin(this.ObjectRadius / angle.Length());
				if(Math.Abs(ang1) - ang2 > this.graphicWindow.eyeViewAngle)
				{
					return;
				}
			}
			
			int noOfVertices = pTerrainmesh.MaxVertices;
			if (angle.Length() > this.ObjectRadius)
			{
				// Detail falls with the square of radius over distance: at twice the radius a
				// quarter of MaxVertices is used.
				noOfVertices = (int)(pTerrainmesh.MaxVertices * Math.Pow(this.ObjectRadius / angle.Length(), 2));
			}
			pTerrainmesh.NumberVertices = noOfVertices;
			
			device.RenderState.Lighting = true;
			device.Transform.World = this.Matrix;

			// Alpha testing drops texels whose alpha is below 8, which ModifyTexture sets for the
			// lowest ground; it is switched off again after drawing.
			if (device.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
			{
				device.RenderState.AlphaTestEnable = true;
				device.RenderState.ReferenceAlpha = 8;
				device.RenderState.AlphaFunction = Compare.GreaterEqual;
			}
							
			for (int i = 0; i < meshMaterials.Length; i ++)
			{
				device.Material = meshMaterials[i];
				device.SetTexture(0, meshTextures[i]);
				pTerrainmesh.DrawSubset(i);
			}

			
			device.RenderState.AlphaTestEnable = false;

		}

		public void RenderTrees(Device device, Vector3 vEyePosition, Vector3 vLookatPoint)
		{
			this.trees.DrawTrees(device, vEyePosition, vLookatPoint);
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Frees the textures and progressive mesh and then the trees' device objects; materials
		/// are plain values and need no release.
		/// </summary>
		public void Dispose()
		{
			if (this.meshTextures != null)
			{
				for (int i = 0; i < meshTextures.Length; i ++)
				{
					if (meshTextures[i] != null)
					{
						meshTextures[i].Dispose();
					}
					meshTextures[i] = null;
				}
				meshTextures = null;
			}
			if (this.pTerrainmesh != null)
			{
				this.pTerrainmesh.Dispose();
			}
			this.pTerrainmesh = null;
			GC.SuppressFinalize(this);
			this.trees.Dispose();
		}


		#endregion
		
		#region IComparer Classes
		/// <summary>
		/// Orders BasicVertex values by ascending X; SortVertices uses it to find X bounds and
		/// spacing.
		/// </summary>
		public class VerticesSortClassX : IComparer
		{
			public int Compare(object left, object right)  
			{
				BasicVertex pl = (BasicVertex)left;
				BasicVertex pr = (BasicVertex)right;
	
				if (pl.X == pr.X)
				{
					return 0;
				}
				else if (pl.X < pr.X)
				{
					return -1;
				}
				else
				{
					return 1;
				}
			}
		}
		
		/// <summary>
		/// Orders BasicVertex values by ascending Z, for the Z bounds and spacing.
		/// </summary>
		public class VerticesSortClassZ : IComparer
		{
			public int Compare(object left, object right)  
			{
				BasicVertex pl = (BasicVertex)left;
				BasicVertex pr = (BasicVertex)right;
	
				if (pl.Z == pr.Z)
				{
					return 0;
				}
				else if (pl.Z < pr.Z)
				{
					return -1;
				}
				else
				{
					return 1;
				}
			}
		}
		/// <summary>
		/// Orders boxed floats ascending so equal heights become adjacent for removal.
		/// </summary>
		public class FloatSortClass : IComparer
		{
			public int Compare(object left, object right)  
			{
				float pl = (float)left;
				float pr = (float)right;
	
				if (pl == pr)
				{
					return 0;
				}
				else if (pl < pr)
				{
					return -1;
				}
				else
				{
					return 1;
				}
			}
		}
		#endregion
		
		#region Tree Characters

		/// <summary>
		/// Places, stores and draws billboard trees for one island. Positions are chosen at device
		/// initialization, vertex data lives in a default-pool buffer rebuilt on device reset, and
		/// each draw sorts the trees by depth before drawing them.
		/// </summary>
		public class Trees
		{
			/// <summary>
			/// A tree quad of four vertices drawn as a two-triangle strip, its world-space
			/// position, which texture to use, and where its vertices start in the shared buffer.
			/// </summary>
			public struct Tree
			{
				public CustomVertex.PositionColoredTextured v0;
				public CustomVertex.PositionColoredTextured v1;
				public CustomVertex.PositionColoredTextured v2;
				public CustomVertex.PositionColoredTextured v3;
				public Vector3 position;
				public int treeTextureIndex;
				public int offsetIndex;
					
			}

			/// <summary>
			/// Orders trees by decreasing distance along the view direction, so blended billboards
			/// are drawn farthest first.
			/// </summary>
			public class TreeSortClass : IComparer
			{
				private Vector3 vEye;
				private Vector3 globalDirection;

				public TreeSortClass(Vector3 vEye, Vector3 globalDirection)
				{
					this.vEye = vEye;
					this.globalDirection = globalDirection;
				}
				
				public int Compare(object left, object right)  
				{
					Tree pl = (Tree)left;
					Tree pr = (Tree)right;

					Vector3 pvl = pl.position - vEye;
					Vector3 pvr = pr.position - vEye;

					float disL = Vector3.Dot(pvl, this.globalDirection);
					float disR = Vector3.Dot(pvr, this.globalDirection);
					
					if (disL == disR)
					{
						return 0;
					}
					else if (disL < disR )
					{
						return 1;
					}
					else
					{
						return -1;
					}
				}
			}

			private static readonly string[] treeTextureFileNames = {"Tree02S.dds", "Tree35S.dds", "Tree01S.dds"};
			private Island island;
			/// <summary>
			/// Values read from height.jpg; a position whose value exceeds 0.2 is rejected for
			/// trees.
			/// </summary>
			private float[,] treeValidHeights;
			private int numberOfTrees;

			private VertexBuffer treeVertexBuffer = null;
			private Texture[] treeTextures = new Texture[Trees.treeTextureFileNames.Length];
			private Texture[] treeTexturesBurned = new Texture[Trees.treeTextureFileNames.Length];
			private ArrayList trees = new ArrayList();

			private Matrix billboardMatrix;
			
			public Trees(Island island)
			{
				this.island = island;
				this.numberOfTrees = this.island.misProperties.NumberOfTrees;
				this.treeValidHeights = My3DUtil.BitMapHeights(this.island.folderPath + "\\height.jpg");
			}

			/// <summary>
			/// A candidate position is accepted only if it lies inside the grid bounds, its ground
			/// height reaches 5000, its map value is at most 0.2, and it is at least √2100 ≈ 45.8
			/// units in X and Z from every tree already placed.
			/// </summary>
			private bool IsTreePositionValid(Tree t)
			{
				Vector3 pos = t.position;
				
				if (!this.island.ContainsLocalSpaceIn(pos.X, pos.Z))
				{
					return false;
				}

				// Tree is a struct passed by value, so this assignment changes only the local
				// copy.
				t.position.Y = this.island.GetPhisicalPointLocalSpaceIn(t.position.X, this.island.islandsContainer.loweastSeaBedHeight, t.position.Z).height;
				
				if (this.island.GetPhisicalPointLocalSpaceIn(t.position.X, this.island.islandsContainer.loweastSeaBedHeight, t.position.Z).height < 5000.0f)
				{
					return false;
				}

				float localPtX = pos.X;
				float localPtZ = pos.Z;
				// Scales the local position onto index range 0 to 199 of the height map, rounded
				// to the nearest.
				int i = (int)((localPtX - this.island.minX) * 199.0f / (this.island.maxX - this.island.minX) + 0.5f);
				int j = (int)((localPtZ - this.island.minZ) * 199.0f / (this.island.maxZ - this.island.minZ) + 0.5f);
			
				if (this.treeValidHeights[i, j] > 0.2f)
				{
					return false;
				}

				if (trees.Count < 1)
				{
					return true;
				}

				float xPosition = pos.X;
				float zPosition = pos.Z;
				for (int i1 = 0 ; i1 < this.trees.Count; i1 ++)
				{
					float pDistanceX = Math.Abs(xPosition - ((Tree)trees[i1]).position.X);
					float pDistanceZ = Math.Abs(zPosition - ((Tree)trees[i1]).position.Z);
					if (2100.0f > (Math.Pow(pDistanceX, 2) + Math.Pow(pDistanceZ, 2)))
					{
						return false;
					}
				}

				return true;
			}

			#region DirectX Methods
			/// <summary>
			/// Textures must be loaded and positions chosen before RestoreDeviceObjects, which
			/// builds the vertex buffer from the positions; the reset handler repeats that step
			/// when the device is reset.
			/// </summary>
			public void InitializeDeviceObjects(Device device)
			{
				for (int i = 0 ; i < Trees.treeTextureFileNames.Length ; i ++)
				{
					this.treeTextures[i] = GraphicsUtility.CreateTexture(device, Application.StartupPath + "\\Media\\Scene\\Trees\\" + Trees.treeTextureFileNames[i]);
				}
				this.InitializeTreePositions();
				device.DeviceReset += new System.EventHandler(RestoreDeviceObjects);
				this.RestoreDeviceObjects(device, null);
			}

			/// <summary>
			/// Rejection sampling: random points are drawn around the local origin, within the
			/// half-diagonal of the bounds, until one passes IsTreePositionValid. Placement stops
			/// early for all remaining trees once the Seconds part of the elapsed time exceeds 5.
			/// </summary>
			private void InitializeTreePositions()
			{
				Random rnd = new Random(DateTime.Now.Millisecond);

				bool timeout = false;
				DateTime timeStart = DateTime.Now;
				for (int i = 0 ; i < this.numberOfTrees ; i ++)
				{
					Tree t = new Tree();
					do
					{
						if ((DateTime.Now - timeStart).Seconds > 5)
						{
							timeout = true;
							break;
						}
						
						double a = Math.PI * 2.0f * rnd.NextDouble();
						
						float maxX = (float)(island.maxX - island.minX) / 2.0f;
						float maxZ = (float)(island.maxZ - island.minZ) / 2.0f;
						float maxR = (float)(Math.Sqrt(maxX * maxX + maxZ * maxZ) * ((float)rnd.NextDouble()));
						float disX = maxR * (float)Math.Sin(a);
						float disZ = maxR * (float)Math.Cos(a);
						
						t.position.X = disX;
						t.position.Z = disZ; 

					} while(!this.IsTreePositionValid(t));

					if (timeout)
					{
						break;
					}

					// The tree's base is set 100 units below the ground so the billboard's bottom
					// edge is not seen floating, then the position is moved into world space.
					t.position.Y = this.island.GetPhisicalPointLocalSpaceIn(t.position.X, this.island.islandsContainer.loweastSeaBedHeight, t.position.Z).height - 100.0f;
					t.position.TransformCoordinate(this.island.Matrix);
					
					
					// The difference of two uniform values gives a width of 600 and a half-height
					// of 1500, each varying by up to ±200, most often near the middle.
					float billboardWidth = 600.0f + 200.0f * ((float)rnd.NextDouble() - (float)rnd.NextDouble());
					float billboardHeight = 1500.0f + 200.0f * ((float)rnd.NextDouble() - (float)rnd.NextDouble());	
					int colorR = 65 + (int)(190.0f * (float)rnd.NextDouble());
					int colorG = 65 + (int)(190.0f * (float)rnd.NextDouble());
					int colorB = 0;
					// Opaque color with red and green each from 65 to 254 and no blue: red 65 and
					// green 200 give 0xFF41C800.
					int color = unchecked((int)(255L << 24)) + (colorR << 16) + (colorG << 8) + (int)colorB;
					// The quad spans -width to +width across and 0 to twice the height upward,
					// with the texture's top row at the top.
					t.v0.SetPosition(new Vector3(-billboardWidth, 0.0f * billboardHeight, 0.0f));
					t.v0.Color = color;
					t.v0.Tu = 0.0f; t.v0.Tv = 1.0f; 
					t.v1.SetPosition(new Vector3(-billboardWidth, 2.0f * billboardHeight, 0.0f));
					t.v1.Color = color;
					t.v1.Tu = 0.0f; t.v1.Tv = 0.0f;
					t.v2.SetPosition(new Vector3(billboardWidth, 0.0f * billboardHeight, 0.0f));
					t.v2.Color = color;
					t.v2.Tu = 1.0f; t.v2.Tv = 1.0f;
					t.v3.SetPosition(new Vector3(billboardWidth, 2.0f * billboardHeight, 0.0f));
					t.v3.Color = color;
					t.v3.Tu = 1.0f; t.v3.Tv = 0.0f;

					// NextDouble is below 1, so the index is 0, 1 or 2, matching the three texture
					// files.
					t.treeTextureIndex = (int)(rnd.NextDouble() * 3.0f);
					this.trees.Add(t);
				}
			}
		

			/// <summary>
			/// Creates the vertex buffer when it is missing or disposed, sized four vertices per
			/// tree; sender must be the Device. The Created handler refills the data if the buffer
			/// is recreated.
			/// </summary>
			public void RestoreDeviceObjects(object sender, EventArgs e)
			{
				if (this.trees.Count == 0)
				{
					return;
				}
				if (this.treeVertexBuffer == null || this.treeVertexBuffer.Disposed)
				{
					this.treeVertexBuffer = new VertexBuffer(typeof(CustomVertex.PositionColoredTextured), trees.Count * 4, (Device)sender, Usage.WriteOnly, CustomVertex.PositionColoredTextured.Format, Pool.Default);
					this.treeVertexBuffer.Created += new EventHandler(this.CreateTreeData);
					this.CreateTreeData(this.treeVertexBuffer, null);
				}
			}

			/// <summary>
			/// Copies each quad into the buffer in the current list order and stores its start
			/// vertex in offsetIndex. Tree is a struct, so the changed copy must be written back
			/// into the list.
			/// </summary>
			public void CreateTreeData(object sender, EventArgs e)
			{
				VertexBuffer vb = (VertexBuffer)sender;
				CustomVertex.PositionColoredTextured[] pVertices = new CustomVertex.PositionColoredTextured[trees.Count * 4];
			
				for (int i = 0 ; i < this.trees.Count ; i ++)
				{
					pVertices[i*4] = ((Tree)trees[i]).v0;
					pVertices[i*4+1] = ((Tree)trees[i]).v1;
					pVertices[i*4+2] = ((Tree)trees[i]).v2;
					pVertices[i*4+3] = ((Tree)trees[i]).v3;
					
					Tree tTemp = (Tree)trees[i];
					tTemp.offsetIndex = i * 4;
					trees[i] = tTemp;
				}

				vb.SetData(pVertices, 0, LockFlags.None);
			}

			/// <summary>
			/// Draws trees with lighting off and alpha blending and testing on, restoring lighting
			/// afterwards and leaving blending and testing off.
			/// </summary>
			public void DrawTrees(Device device, Vector3 vEyePosition, Vector3 vLookatPoint)
			{
				if (this.trees.Count == 0)
				{
					return;
				}
				bool pLighting = device.RenderState.Lighting;
				device.RenderState.Lighting = false;
				device.SamplerState[0].MipFilter = TextureFilter.Linear;
				
				device.RenderState.AlphaBlendEnable = true;
				device.RenderState.SourceBlend = Blend.SourceAlpha;
				device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

				if (device.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
				{
					device.RenderState.AlphaTestEnable = true;
					device.RenderState.ReferenceAlpha = 8;
					device.RenderState.AlphaFunction = Compare.GreaterEqual;
				}

				device.SetStreamSource(0, treeVertexBuffer, 0);
				device.VertexFormat = CustomVertex.PositionColoredTextured.Format;
				
				Vector3 globalDirection = this.island.graphicWindow.vEyeLookAtPt - this.island.graphicWindow.vEyePt;
				globalDirection.Normalize();
				
				// Turns the quad about Y to face along the view direction; when that direction's X
				// is exactly zero the previous rotation is kept.
				if (globalDirection.X > 0.0f)
				{
					this.billboardMatrix = Matrix.RotationY((float)(-Math.Atan(globalDirection.Z / globalDirection.X) + Math.PI/ 2.0));
				}
				else if (globalDirection.X < 0.0f)
				{
					this.billboardMatrix = Matrix.RotationY((float)(-Math.Atan(globalDirection.Z / globalDirection.X) - Math.PI/ 2.0));
				}
				// Sorting moves whole Tree values, and each keeps its offsetIndex, so draws still
				// point at the right vertices.
				this.trees.Sort(new TreeSortClass(vEyePosition, globalDirection));
				
				foreach (Tree t in this.trees)
				{
					Vector3 distanceFromEye = t.position - vEyePosition;
					float angle = My3DUtil.GetAngleBetweenTwoVectors(distanceFromEye, globalDirection, My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(distanceFromEye, globalDirection));
					float dis = Vector3.Dot(distanceFromEye, globalDirection);

					// Draws only trees within the view angle and more than one unit in front of
					// the eye.
					if (angle < this.island.graphicWindow.eyeViewAngle && dis > 1.0f)
					{
						device.SetTexture(0, this.treeTextures[t.treeTextureIndex]);
						
						// The shared rotation is reused for each tree by writing the tree's
						// position into the matrix's translation row.
						this.billboardMatrix.M41 = t.position.X;
						this.billboardMatrix.M42 = t.position.Y;
						this.billboardMatrix.M43 = t.position.Z;
						device.Transform.World = this.billboardMatrix;
						device.DrawPrimitives(PrimitiveType.TriangleStrip, t.offsetIndex, 2);
					}
				}
				
				device.RenderState.AlphaTestEnable = false;
				device.RenderState.AlphaBlendEnable = false;
				device.RenderState.Lighting = pLighting;
			}

			public void DeleteDeviceObjects()
			{
				for (int i = 0 ; i < Trees.treeTextureFileNames.Length ; i ++)
				{
					if (this.treeTextures[i] != null)
					{
						this.treeTextures[i].Dispose();
					}
				}
				if (this.treeVertexBuffer != null)
				{
					this.treeVertexBuffer.Dispose();
				}
			}
			#endregion

			public void Dispose()
			{
				this.DeleteDeviceObjects();
			}
			
		}

		
		

		
		#endregion
		
		/// <summary>
		/// A terrain vertex after SortVertices' rounding: integer X and Z, original height.
		/// </summary>
		public struct BasicVertex
		{
			public int X;
			public int Z;
			public float Y;		
		}

		/// <summary>
		/// heightsTemp collects heights only while SortVertices runs and is then set to null;
		/// heights keeps the sorted distinct values, or -1 alone for an empty cell.
		/// </summary>
		public class LandHeight
		{
			public float[] heights;
			public ArrayList heightsTemp = new ArrayList();
			
		}

		
	}
}
