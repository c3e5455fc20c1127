/*
 * Builds and queries a height grid for a terrain mesh and draws that mesh. The grid comes either
 * from downward rays cast at evenly spaced sample points or from snapping the vertices of a
 * regular grid mesh to cells; either way the bounds and per-cell height lists go into the shared
 * fields minX, maxX, minZ, maxZ and landHeights. SetupHeights rebuilds the grid from flat arrays
 * and fills triangleList with two triangles per cell, which GetTartgetPointFromProjectionPoint
 * tests against a ray in local space and returns as world points. CreateAnimation loads the mesh,
 * materials and textures and recomputes the spacing from landHeights, while RenderBegin, DrawMesh
 * and the glow methods draw in separate passes and set device render states around each one.
 */
using System;
using System.Drawing;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// TerrainCharacter（地形Character）
	/// </summary>
	[Character("TerrainObject", IsMeshObject=true, CanExportToXFile=true)]
	public partial class TerrainCharacter : Character
	{
		// 三角Meshを使った場合の地形の高さを求めるための情報
		public float minZ;
		public float maxZ;
		public float minX;
		public float maxX;
		
		// 「GenerateHeightsData」にて情報を更新する必要がある
		public float intervalX;
		/// <summary>
		/// CreateAnimation and SetupHeights recompute both spacings as (max - min) / (count - 1);
		/// for example, X from 0 to 100 over 51 columns gives intervalX = 2.
		/// </summary>
		public float intervalZ = int.MaxValue;
		public int numRows = 51;
		public int numColumns = 51;
		
		/// <summary>
		/// Indexed [column along X, row along Z]. Each cell holds its distinct heights in ascending
		/// order, or a single NaN where no surface was found.
		/// </summary>
		public LandHeight[,] landHeights;
		/// <summary>
		/// Only SetupHeights fills this, with two triangles per grid cell;
		/// GetTartgetPointFromProjectionPoint reads it.
		/// </summary>
		SurfaceTriangle[] triangleList;
		
		public byte[] textureFileBytes;
		public string textureFileName;
		
		/// <summary>
		/// Fallback counts that GetProperties reports when no mesh is attached to the root frame's
		/// container.
		/// </summary>
		public int numVertices = 0;
		public int numFaces = 0;

		//-----------------------------------------------
		//ClassName: TerrainCharacter.LandHight
		//Summary: 
		//地形データ格納クラス
		//Created Date: 2003/9/15
		//Last Revision: 2003/9/17
		//------------------------------------------------
		public class LandHeight
		{
			/// <summary>
			/// Final per-cell values. Grid building stores them ascending without duplicates, and
			/// sampling stores exactly one. A lone NaN means no data. SetupHeights reads only
			/// heights[0], which is the lowest value for a grid-built cell.
			/// </summary>
			public float[] heights;
			/// <summary>
			/// Scratch list of Y values collected while the grid is built. It is set to null once
			/// heights is filled, and the sampling path nulls it at once.
			/// </summary>
			public ArrayList heightsTemp = new ArrayList();
		}
		//-----------------------------------------------
		//ClassName: TerrainCharacter.VerticesSortClassX
		//Summary: 
		//メッシュ分割サイズ計算時にメッシュの頂点を並べ替える
		//Created Date: 2003/9/15
		//Updated Date: 2003/9/15
		//------------------------------------------------
		public class VerticesSortClassX : System.Collections.IComparer
		{
			/// <summary>
			/// Orders boxed BasicVertex values by ascending X, and equal X compares as 0.
			/// ArrayList.Sort is not stable, so vertices that share an X may come out in any order
			/// among themselves.
			/// </summary>
			public int Compare( Object left, Object right ) 
			{
				BasicVertex vLeft = (BasicVertex)left;
				BasicVertex vRight = (BasicVertex)right;
				
				if(vLeft.X==vRight.X)  
				{
					return 0;
				}
				
				if(vLeft.X < vRight.X) 
				{
					return -1;
				}
				else
				{
					return 1;
				}    
			}

		}
		//-----------------------------------------------
		//ClassName: TerrainCharacter.VerticesSortClassZ
		//Summary: 
		//メッシュ分割サイズ計算時にメッシュの頂点を並べ替える
		//Created Date: 2003/9/18
		//Updated Date: 2003/9/18
		//------------------------------------------------
		public class VerticesSortClassZ : System.Collections.IComparer
		{
			/// <summary>
			/// Same ordering as VerticesSortClassX, but by ascending Z. The grid builders use it to
			/// read the Z bounds from the ends of the list and the row gaps from neighbouring
			/// entries.
			/// </summary>
			public int Compare( Object left, Object right ) 
			{
				BasicVertex vLeft = (BasicVertex)left;
				BasicVertex vRight = (BasicVertex)right;
				
				if(vLeft.Z==vRight.Z)  
				{
					return 0;
				}
				
				if(vLeft.Z < vRight.Z) 
				{
					return -1;
				}
				else
				{
					return 1;
				}    
			}

		}

		public class FloatSortClass : System.Collections.IComparer
		{
			/// <summary>
			/// Orders boxed floats ascending. A NaN on either side makes both comparisons false, so
			/// the result is 1.
			/// </summary>
			public int Compare( Object left, Object right ) 
			{
				float vLeft = (float)left;
				float vRight = (float)right;
				
				if(vLeft==vRight)  
				{
					return 0;
				}
				
				if(vLeft < vRight) 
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
		/// Position-only copy of a mesh vertex, boxed into ArrayLists so the grid builders can sort
		/// vertices by X or by Z.
		/// </summary>
		public struct BasicVertex
		{
			public float X;
			public float Z;
			public float Y;
		}

		//-----------------------------------------------
		//ClassName: .GenerateHeightsData
		//Summary: 
		//地形用Meshから、、地形情報を取得し、地形Characterに格納する
		//Created Date: 2003/9/15
		//Updated Date: 2003/9/15
		//------------------------------------------------
		public static void GenerateHeightsData(TerrainCharacter character, Mesh mesh, bool bySampling, int columnCounts, int rowCounts)
		{
			// The helper returns a temporary mesh along with the vertex array and the triangle
			// list. Only the array and the list are used after this point, so the temporary mesh
			// is disposed before any heights are built.
			Mesh tempMesh;
			
			CustomVertex.PositionNormal[] positionVertices;
	   		
	   		SurfaceTriangle[] TriangleList = My3DUtil.GetPositionNormalMeshTriangleList(mesh, out tempMesh, out positionVertices);
	   			
	   		tempMesh.Dispose();
	   		
	   		// When bySampling is true, the caller's column and row counts set the grid size.
	   		// Otherwise the grid size comes from vertex spacing, and columnCounts and rowCounts
	   		// are ignored.
	   		if(bySampling)
	   		{
				SetupHeightsInfoBySampling(character, TriangleList, columnCounts, rowCounts, positionVertices);
			}
			else
			{
				SetupHeightsInfoByGridMesh(character, positionVertices);
	   		}
	   	}
		
		//-----------------------------------------------
		//ClassName: .SetupHeightsInfoBySampling
		//Summary: 
		//地形情報用Meshを横および縦に　指定したサイズ+1　スライスし
		//その地点を通る直線を負方向Y方向に引き、Meshとの交点を求め、地形情報を取得する。
		//Created Date: 2003/9/15
		//Updated Date: 2003/9/15
		//------------------------------------------------
		static private void SetupHeightsInfoBySampling(TerrainCharacter character, SurfaceTriangle[] TriangleList, int numColumns, int numRows, CustomVertex.PositionNormal[] positionVertices)
		{
			// The counts are stored before landHeights is sized [numColumns, numRows] from them
			// below.
			character.numRows = numRows;
			character.numColumns = numColumns;

			// Bounds over all vertices. The Y range is used only to place the ray start above the
			// highest point. With an empty vertex array every bound keeps its float.MaxValue or
			// float.MinValue start.
			float minZ=float.MaxValue;
			float maxZ=float.MinValue;
			float minX=float.MaxValue;
			float maxX=float.MinValue;
			float maxY=float.MinValue;
			float minY=float.MaxValue;
			
			for(int i=0; i<positionVertices.Length; i++)
	    	{
	    		if(minZ>positionVertices[i].Z) { minZ = positionVertices[i].Z; }
	    		if(maxZ<positionVertices[i].Z) { maxZ = positionVertices[i].Z; }
	    		if(minX>positionVertices[i].X) { minX = positionVertices[i].X; }
	    		if(maxX<positionVertices[i].X) { maxX = positionVertices[i].X; }
	    		if(minY>positionVertices[i].Y) { minY = positionVertices[i].Y; }
	    		if(maxY<positionVertices[i].Y) { maxY = positionVertices[i].Y; }
		    }

			character.minX = minX;
			character.maxX = maxX;
			character.minZ = minZ;
			character.maxZ = maxZ;
	   		
	   		//サンプリング単位の大きさ計算
			float checkIntervalX = (maxX-minX) / (numColumns - 1);
			float checkIntervalZ = (maxZ-minZ) / (numRows - 1);
			
			//投影する向きを負方向の垂直に
			Vector3 projectionDirection = new Vector3(0, -1, 0);
			// Rays start 100 units above the highest vertex and point straight down, so every
			// point of the mesh lies below the ray origin.
			float checkHeight = maxY + 100;
			
			//サンプリング分のスペースを画用
			character.landHeights = new LandHeight[ numColumns, numRows ];
			
			//地形情報用配列にスペースをもたせてクラスを新規作成
			LandHeight[,] heightData = character.landHeights;
			// Every cell gets its own LandHeight whose heights array holds one slot. Each sample
			// point is tested against the whole triangle list.
			for( int i=0; i<numColumns; i++ ){
				for( int j=0; j<numRows; j++ ){
					heightData[i, j] = new LandHeight();
					
					//Tempは使わないので、メモリ節約のためnullに。
					heightData[i, j].heightsTemp = null;
					
					//念のため、テストとして、Nan を入れておく
					heightData[i, j].heights = new float[1];
					// NaN remains in this slot when no triangle is hit below the sample point.
					heightData[i, j].heights[0] = float.NaN;
					
					// Sample position for column i and row j; for example, minX 0, spacing 2 and i
					// = 3 give X = 6, at the ray start height.
					Vector3 checkPoint = new Vector3(minX+i*checkIntervalX, checkHeight, minZ+j*checkIntervalZ);
					
					//用いるTriangleを選びだす
					ArrayList triangles = new ArrayList();
					foreach(SurfaceTriangle triangle in TriangleList)
					{
						// Cheap rejection: a triangle is skipped when all three of its vertices
						// lie strictly on one side of the sample point in X, or in Z. A vertex
						// lying exactly on the sample line keeps the triangle for the exact
						// projection test.
						if(triangle.vPt0.X>checkPoint.X && triangle.vPt1.X>checkPoint.X && triangle.vPt2.X>checkPoint.X)
						{
							continue;
						}
						if(triangle.vPt0.X<checkPoint.X && triangle.vPt1.X<checkPoint.X && triangle.vPt2.X<checkPoint.X)
						{
							continue;
						}
						if(triangle.vPt0.Z>checkPoint.Z && triangle.vPt1.Z>checkPoint.Z && triangle.vPt2.Z>checkPoint.Z)
						{
							continue;
						}
						if(triangle.vPt0.Z<checkPoint.Z && triangle.vPt1.Z<checkPoint.Z && triangle.vPt2.Z<checkPoint.Z)
						{
							continue;
						}

						// Each triangle that passes IsSurfaceTriangleUnderProjection adds the Y of
						// its projection point to the candidate list.
						if( My3DUtil.IsSurfaceTriangleUnderProjection(checkPoint, projectionDirection, triangle) )
						{
							triangles.Add( My3DUtil.GetSurfaceTriangleProjectionPoint(checkPoint, projectionDirection, triangle).Y );
						}
					}
					// The highest non-NaN hit wins, which picks the top surface where the mesh
					// overlaps itself; for example, hits 3.0, NaN and 7.5 give 7.5.
					if(triangles.Count>0)
					{
						float goodHeight = float.MinValue;
						// This flag separates "no valid hit" from a height that happens to equal
						// the float.MinValue start, so a list holding only NaN values leaves the
						// cell at NaN.
						bool isGoodHeightSettled = false;
						foreach(float height in triangles)
						{
							if(float.IsNaN(height))
							{
								continue;
							}
							//最も上にある接点を採用
							if(height>goodHeight)
							{
								isGoodHeightSettled = true;
								goodHeight = height;
							}
						}
						
						if(isGoodHeightSettled)
						{
							heightData[i, j].heights[0] = goodHeight;
						}
					}
				}
			}
		}

		//-----------------------------------------------
		//ClassName: .SetupHeightsInfoByGridMesh
		//Summary: 
		//地形情報用Meshを基に地形情報を作成する
		//Created Date: 2003/9/15
		//Updated Date: 2003/9/18
		//------------------------------------------------
		static private void SetupHeightsInfoByGridMesh(TerrainCharacter character, CustomVertex.PositionNormal[] positionVertices)
		{
			//すべての頂点情報のみを並び変える
	    	System.Collections.ArrayList heightsTemp = new System.Collections.ArrayList();
			// Vertex positions are copied out so they can be sorted twice, first by Z and then by
			// X.
			for(int i=0; i<positionVertices.Length; i++)
	    	{
	    		BasicVertex bV = new BasicVertex();
	    		bV.X = positionVertices[i].X;
	    		bV.Y = positionVertices[i].Y;
	    		bV.Z = positionVertices[i].Z;
	    		heightsTemp.Add( bV );
		    }
		    // After sorting by Z, the first and last entries give the Z bounds and neighbouring
		    // entries give the row gaps.
		    heightsTemp.Sort( new TerrainCharacter.VerticesSortClassZ() );

			//Zの最大値、最小値を求める
			float minZ = ((BasicVertex)heightsTemp[0]).Z;
			float maxZ = ((BasicVertex)heightsTemp[heightsTemp.Count-1]).Z;
			float intervalZ = float.MaxValue;
			
			//Z方向の分割幅を求める
			for(int i=1; i<heightsTemp.Count; i++)
			{
				// Row spacing is the smallest gap between consecutive sorted Z values that exceeds
				// 0.1, and smaller gaps count as the same row. For example, Z values 0, 0, 0.05,
				// 2, 2 and 4 give gaps 0, 0.05, 1.95, 0 and 2, so intervalZ = 1.95. If no gap
				// exceeds 0.1, the spacing stays float.MaxValue.
				float newInterval = ((BasicVertex)heightsTemp[i]).Z - ((BasicVertex)heightsTemp[i-1]).Z;
				if(intervalZ>newInterval && newInterval>0.1f)
				{
					intervalZ = newInterval;
				}
			}

			//すべての頂点情報のみを並び変える
		    heightsTemp.Sort( new TerrainCharacter.VerticesSortClassX() );
			
			//Xの最大値、最小値を求める
			float minX = ((BasicVertex)heightsTemp[0]).X;
			float maxX = ((BasicVertex)heightsTemp[heightsTemp.Count-1]).X;
			float intervalX = float.MaxValue;
			
			//X方向の分割幅を求める
			for(int i=1; i<heightsTemp.Count; i++)
			{
				// Column spacing follows the same smallest-gap-above-0.1 rule, applied to the
				// X-sorted list.
				float newInterval = ((BasicVertex)heightsTemp[i]).X - ((BasicVertex)heightsTemp[i-1]).X;
				if(intervalX>newInterval && newInterval>0.1f)
				{
					intervalX = newInterval;
				}
			}
			
			// Only the bounds go into the character here. The spacings are passed on as arguments,
			// and the interval fields are left for CreateAnimation or SetupHeights to derive from
			// the bounds and grid size.
			character.minX = minX;
			character.maxX = maxX;
			character.minZ = minZ;
			character.maxZ = maxZ;
			
			//地形情報配列作成
			FillLandHeightsDateArrayByGridPt(character, heightsTemp, minX, maxX, intervalX, minZ, maxZ, intervalZ);
		}
		
		//-----------------------------------------------
		//ClassName: .FillLandHeightsDateArrayByGridPt
		//Summary: 
		//地形情報配列作成
		//Created Date: 2003/9/18
		//Updated Date: 2003/9/18
		//------------------------------------------------
		static private void FillLandHeightsDateArrayByGridPt(TerrainCharacter character,System.Collections.ArrayList heightsTemp, float minX, float maxX, float intervalX, float minZ, float maxZ, float intervalZ)
		{
			//地形配列の縦横の個数
			int columnCounts = (int)((maxX-minX)/intervalX + 0.5f)+1;
			int rowCounts = (int)((maxZ-minZ)/intervalZ + 0.5f)+1;
			
			character.numRows = rowCounts;
			character.numColumns = columnCounts;
			//地形情報配列作成
			character.landHeights = new LandHeight[character.numColumns, character.numRows];
			LandHeight[,] landHeights = character.landHeights;

			//X、Z平面の各点にスペースを持たせてクラスを新規作成
			for( int i=0; i<columnCounts; i++ )
			{
				for( int j=0; j<rowCounts; j++ )
				{
					landHeights[i, j] = new LandHeight();
				}
			}
			
			//地形データ作成
			//y値をlandHeightsと紐づけて、座標を丸めた位置の配列に入れる
			foreach(BasicVertex vertex in heightsTemp)
			{
				// Each vertex goes to its nearest cell by rounding; for example, X = 6.02 with
				// minX 0 and spacing 2 gives 3.01 + 0.5 → column 3. A vertex shared by several
				// faces can land in the same cell more than once, and the copies are removed
				// below.
				ArrayList list = landHeights[(int)((vertex.X-minX)/intervalX + 0.5f), (int)((vertex.Z-minZ)/intervalZ + 0.5f)].heightsTemp;
				list.Add( vertex.Y );
			}

			//地形データの配列の長さをきめてそれに値をいれる
			//landHeightsの値をソートして、同値を除いた配列に格納
			//ひとつも値を持たない場合は NaN を入れる
			for( int i=0; i<columnCounts; i++ )
			{
				for( int j=0; j<rowCounts; j++ )
				{
					//ソートしてそろえて
					ArrayList temp = landHeights[i, j].heightsTemp;
					// Sorting first lets the loop below drop duplicates by comparing each value
					// only with the last one kept; for example, [2, 5, 2, 5, 9] becomes [2, 5, 9].
					temp.Sort( new TerrainCharacter.FloatSortClass() );
					
					//同値を除外し、つめなおしたTempを作成
					ArrayList shrinkTemp = new ArrayList();
					for(int cLength = temp.Count, countTemp=0; countTemp<cLength; countTemp++)
					{
						if(shrinkTemp.Count==0)
						{
							shrinkTemp.Add(temp[countTemp]);
						}
						else if(((float)shrinkTemp[shrinkTemp.Count-1])!=((float)temp[countTemp]))
						{
							shrinkTemp.Add(temp[countTemp]);
						}
					}
					//Tempを格納できるクラスに格納
					int datasNum = shrinkTemp.Count;
					// A cell that received no vertex still gets a one-element array holding NaN,
					// so readers can always index heights[0].
					if(datasNum==0)
					{
						landHeights[i, j].heights = new float[1];
						landHeights[i, j].heights[0] = float.NaN;
					}
					else
					{
						 landHeights[i, j].heights = new float[datasNum];
						 
						//格納領域を確保した配列に　記録する
						for(int codeNo=0; codeNo<datasNum; codeNo++)
						{
							landHeights[i, j].heights[codeNo] = (float)shrinkTemp[codeNo];
						}
					}
					// The scratch list is released once every cell's final heights array is
					// filled.
					landHeights[i, j].heightsTemp = null;
				}
			}
		}

		/// <summary>
		/// Returns the character's Position instead of a computed mesh centre.
		/// </summary>
		public override Vector3 ObjectCenter
		{
			get
			{
				return Position;
			}
		}


		/// <summary>
		/// Used by Clone to create an empty instance before the terrain fields are copied.
		/// </summary>
		public TerrainCharacter()
		{}
		public TerrainCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying):base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
		{}
		/// <summary>
		/// Copies the terrain bounds, spacings and counts, then hands the clone to Clone(clone) in
		/// the base class. The clone shares the same landHeights array object, so changing a cell
		/// affects both characters. triangleList and the texture fields are not copied here.
		/// </summary>
		public override Character Clone()
		{
			TerrainCharacter clone = new TerrainCharacter();
			
			//地形用の情報をコピー
			clone.minZ = this.minZ;
			clone.maxZ = this.maxZ;
			clone.intervalZ = this.intervalZ;
			clone.minX = this.minX;
			clone.maxX = this.maxX;
			clone.intervalX = this.intervalX;
			clone.numRows = this.numRows;
			clone.numColumns = this.numColumns;
			clone.landHeights = this.landHeights;
			
			return Clone(clone);
		}

		/// <summary>
		/// Starts from the stored fallback counts and replaces them with the live mesh's vertex and
		/// face counts whenever a mesh container holding a mesh is attached.
		/// </summary>
		public override void GetProperties(out int numVertices, out int numFaces)
		{
			FrameDerived frame = this.frameRoot;
			MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;

			numVertices = this.numVertices;
			numFaces = this.numFaces;
			
			if(meshContainer!=null)
			{
				if(meshContainer.MeshData.Mesh != null)
				{
					numVertices = meshContainer.MeshData.Mesh.NumberVertices;
					numFaces = meshContainer.MeshData.Mesh.NumberFaces;
				}
			}
		}
		//----------------------------------------
		//Method:　CreateAnimation
		//Summary:　型の固有情報などを作成する
		//Args:	string file
		//Returns:	なし
		//------------------------------------------
		protected override void CreateAnimation(string file)
		{
			Mesh meshFocusObjectMesh;
			ExtendedMaterial[] focusObjectMaterials;
			GraphicsStream adjacency;
	
			// CreateAnimationSingleMesh supplies the mesh, the adjacency stream and the materials
			// used by the rest of this method.
			CreateAnimationSingleMesh(file, true, out meshFocusObjectMesh, out adjacency, out focusObjectMaterials);

			EmptyMeshContainers();
			
			//地形情報の更新
			if(landHeights != null)
			{
				// When a height grid already exists, its array lengths and the stored bounds
				// decide the counts and spacing; for example, 51 columns over X 0..100 give
				// intervalX = 2. Both counts must be at least 2, or the divisor is zero.
				numColumns = landHeights.GetLength(0);
				numRows = landHeights.GetLength(1);
				intervalX = ((float)(maxX-minX))/(numColumns-1);
				intervalZ = ((float)(maxZ-minZ))/(numRows-1);
			}
			
			// When skeletonObjectOnly is set, all mesh, material, texture and stream handling
			// below is skipped.
			if(!skeletonObjectOnly)
			{
				Mesh mesh = meshFocusObjectMesh;
				// The MeshData is read, changed and written back as a whole, rather than modified
				// in place through the container.
				MeshData data = frameRoot.MeshContainer.MeshData;
				data.Mesh = mesh;
				frameRoot.MeshContainer.MeshData = data;

				for(int i=0; i<focusObjectMaterials.Length; i++)
				{
					//マテリアルの色をAmbientもDiffuseと同じにする
					Material temp;
					// Material is copied, changed and stored back so that the ambient colour
					// equals the diffuse colour. Any diffuse alpha below 255 marks the character
					// as having transparent materials.
					temp = focusObjectMaterials[i].Material3D;
					temp.AmbientColor = temp.DiffuseColor;
					focusObjectMaterials[i].Material3D = temp;

					if( temp.Diffuse.A < 255) { hasTransparentMaterial = true; }
				}
				
				frameRoot.MeshContainer.SetMaterials(focusObjectMaterials);

				((MeshContainerDerived)frameRoot.MeshContainer).SetOriginalMaterial(focusObjectMaterials);
				
				// While importing, every material starts with a false alpha flag. The texture loop
				// below overwrites the flag by index for each texture it loads.
				if(isImportingCharacter)
				{
					textureAlphaStates = new ArrayList();
					for(int i=0; i<focusObjectMaterials.Length; i++)
					{
						this.textureAlphaStates.Add(false);
					}
				}
	
				//テクスチャをセットアップ
				Texture[] textures = new Texture[focusObjectMaterials.Length];
				for(int i=0; i<focusObjectMaterials.Length; i++)
				{
					if(focusObjectMaterials[i].TextureFilename != null)
					{
						if(isImportingCharacter)
						{
							// The material's texture name is appended directly to bodyMeshPath, so
							// the path has to end with a separator. Each texture is loaded as
							// A8R8G8B8 into the managed pool.
							string currentTextureFileName = bodyMeshPath + focusObjectMaterials[i].TextureFilename;

							try
							{
								textures[i] = TextureLoader.FromFile(device, currentTextureFileName, -1, -1, -1, 0, Format.A8R8G8B8, Pool.Managed, Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
								bool alphaExists = My3DUtil.TextureContainesAlpha(textures[i]);
								if(this.textureAlphaStates==null) { this.textureAlphaStates = new ArrayList(); }
								// The assignment is by index, so it relies on the list created
								// above holding one entry per material.
								this.textureAlphaStates[i] = alphaExists;

								if(this.textureFileNames==null) { this.textureFileNames = new ArrayList(); }
								// Each texture that loads successfully adds one name here, so
								// indexes in this list match materials only when every material
								// has a texture.
								this.textureFileNames.Add(currentTextureFileName);
							}
							catch
							{
								// A texture that fails to load shows a message and throws
								// FileNotFoundException, which stops CreateAnimation partway
								// through.
								System.Windows.Forms.MessageBox.Show("Can not find file: " + currentTextureFileName);
								throw new System.IO.FileNotFoundException(currentTextureFileName);
							}
						}
						else
						{
							// When not importing, the material's texture name is looked up in
							// textureFileNames_FromSourceFile, and the texture is loaded from the
							// stream at the same index. A load that fails leaves that slot null
							// without any message. If several names match, the last match wins.
							if(textureFileNames_FromSourceFile != null && textureStreams != null && textureStreams.Count>0)
							{
								for(int textureCounter=0; textureCounter<this.textureFileNames_FromSourceFile.Count; textureCounter++)
								{
									if(focusObjectMaterials[i].TextureFilename == (string)this.textureFileNames_FromSourceFile[textureCounter])
									{
										try
										{
											textures[i] = TextureLoader.FromStream(device, (System.IO.Stream)textureStreams[textureCounter], -1, -1, -1, 0, Format.A8R8G8B8, Pool.Managed, Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
										}
										catch
										{
										}
										
									}
								}
							}
						}
					}
				}

				((MeshContainerDerived)frameRoot.MeshContainer).SetTextures(textures);

				// Transparency is flagged when a material's diffuse alpha is below 255, or when it
				// has a loaded texture whose alpha flag is set. The flag list is read only for
				// materials that have a texture.
				for(int i=0; i<focusObjectMaterials.Length; i++)
				{
					Material temp;
					temp = focusObjectMaterials[i].Material3D;
					Color colorTemp = temp.Diffuse;
					if( colorTemp.A < 255) 
					{ 
						hasTransparentMaterial = true;
						break;
					}
					else if(textures[i] != null && (bool)textureAlphaStates[i])
					{
						hasTransparentMaterial = true;
						break;
					}
				}

				// After setup, the adjacency stream, the X file stream and every texture stream
				// are closed. The source-file texture names are cleared so that this data is used
				// only once.
				adjacency.Close();
				if(xFileStream != null)
				{
					xFileStream.Close();
					xFileStream = null;
				}
				this.textureFileNames_FromSourceFile = null;
				if(textureStreams != null)
				{
					for(int i=0; i<textureStreams.Count; i++)
					{
						System.IO.Stream textureStream = (System.IO.Stream)textureStreams[i];
						if(textureStream != null) 
						{ 
							textureStream.Close(); 
							textureStream = null;
						}
					}
					this.textureStreams = null;
				}
			}
		}
		
		//: メッシュの分割数を求める
		public void GetMeshGridDivisionInfo(out int numWidthCount, out int numHeightCount)
		{
			MeshData meshData = frameRoot.MeshContainer.MeshData;
			Mesh originalMesh = meshData.Mesh;
			MeshOptions opts = meshData.Mesh.Options;
			// The clone uses a Position | Normal vertex format so the vertex buffer can be read as
			// a PositionNormal array.
			Mesh mesh = originalMesh.Clone(opts.Value, VertexFormats.Position | VertexFormats.Normal, device);
			
			VertexBuffer vb = mesh.VertexBuffer;
		
			CustomVertex.PositionNormal[] verts = (CustomVertex.PositionNormal[]) vb.Lock(0, typeof(CustomVertex.PositionNormal), 0, mesh.NumberVertices);
		    
			int faceCount = mesh.NumberFaces;
   			
   			// Find the index buffer; lock it, read the indices.
			Array dummy = mesh.LockIndexBuffer(typeof(Int16), 0, faceCount * 3);
			mesh.UnlockIndexBuffer();
		
			//高さをセットアップするために、情報を取得する
		    System.Collections.ArrayList heightsTemp = new System.Collections.ArrayList();
			for(int i=0; i<mesh.NumberVertices; i++)
	    	{
	    		BasicVertex bV = new BasicVertex();
	    		bV.X = verts[i].X;
	    		bV.Y = verts[i].Y;
	    		bV.Z = verts[i].Z;
	    		heightsTemp.Add( bV );
		    }
		    mesh.Dispose();
		    
		    // Uses the same gap analysis as SetupHeightsInfoByGridMesh, but writes the bounds and
		    // both spacings straight into this character's fields.
		    heightsTemp.Sort( new TerrainCharacter.VerticesSortClassZ() );
			
			//Zの最大値、最小値を求める
			this.minZ = ((BasicVertex)heightsTemp[0]).Z;
			this.maxZ = ((BasicVertex)heightsTemp[heightsTemp.Count-1]).Z;
			
			//Z方向の分割幅を求める
			this.intervalZ = float.MaxValue;
			for(int i=1; i<heightsTemp.Count; i++)
			{
				// The row spacing is the smallest sorted Z gap above 0.1; it stays float.MaxValue
				// if there is none.
				float newInterval = ((BasicVertex)heightsTemp[i]).Z - ((BasicVertex)heightsTemp[i-1]).Z;
				if(this.intervalZ>newInterval && newInterval>0.1f)
				{
					this.intervalZ = newInterval;
				}
			}

			//すべての頂点情報のみを並び変える
		    heightsTemp.Sort( new TerrainCharacter.VerticesSortClassX() );
			
			//Xの最大値、最小値を求める
			this.minX = ((BasicVertex)heightsTemp[0]).X;
			this.maxX = ((BasicVertex)heightsTemp[heightsTemp.Count-1]).X;
			this.intervalX = float.MaxValue;
			
			//X方向の分割幅を求める
			for(int i=1; i<heightsTemp.Count; i++)
			{
				// The column spacing is the smallest sorted X gap above 0.1.
				float newInterval = ((BasicVertex)heightsTemp[i]).X - ((BasicVertex)heightsTemp[i-1]).X;
				if(this.intervalX>newInterval && newInterval>0.1f)
				{
					this.intervalX = newInterval;
				}
			}
			
			// The counts use the same rounding as FillLandHeightsDateArrayByGridPt, so this method
			// predicts the grid size that grid-mode generation would build from this mesh.
			numWidthCount = (int)((this.maxX-this.minX)/this.intervalX + 0.5f) + 1;
			numHeightCount = (int)((this.maxZ-this.minZ)/this.intervalZ + 0.5f) + 1;
			
			mesh.Dispose();
		}

		//----------------------------------------
		//Method:　GetHeightsAtPt
		//Summary:　指定点の地形高さを求める
		//Args:	float x, float z
		//Returns:	指定点の高さを含む地形情報
		//------------------------------------------
		private LandHeight GetHeightsAtPt(float x, float z)
		{
			// Maps a local point to its nearest cell by rounding; for example, x = 5.1 with minX 0
			// and intervalX 2 gives 2.55 + 0.5 → column 3. The cast truncates toward zero, so
			// points up to half a cell below the minimum map to 0. Points further out fall outside
			// the array, so callers check the bounds first.
			return this.landHeights[(int)((x-this.minX)/this.intervalX + 0.5f), (int)((z-this.minZ)/this.intervalZ + 0.5f)];
		}
		
		//----------------------------------------
		//Method:　GetHeigthsArrayForSourceFile
		//Summary:　GetHeigthsArrayForSourceFile
		//Args:	なし
		//Returns:	配列の1次元目、２次元目の長さ、高さ情報
		//資料のためのメソッド
		//------------------------------------------
		public void GetHeigthsArrayForSourceFile(out int heigthsArrayDimension0, out int heigthsArrayDimension1, out float[][] heigthsArray )
		{
			// Flattens the grid row by row, with cell [i, j] stored at i * dimension1 + j; for
			// example, [2, 3] in a 51-row grid lands at index 105. The per-cell arrays are the
			// same objects, not copies.
			heigthsArrayDimension0 = this.landHeights.GetLength(0);
			heigthsArrayDimension1 = this.landHeights.GetLength(1);
			heigthsArray = new float[heigthsArrayDimension0 * heigthsArrayDimension1][];
			for(int i=0; i<heigthsArrayDimension0; i++)
			{
				for(int j=0; j<heigthsArrayDimension1; j++)
				{
					heigthsArray[i*heigthsArrayDimension1+j] = this.landHeights[i, j].heights;
				}
			}
		}
		
		//----------------------------------------
		//Method:　SetupHeights
		//Summary:　SetupHeights
		//Args:	配列の1次元目、２次元目の長さ、高さ情報
		//Returns:	
		//資料のためのメソッド
		//------------------------------------------
		public void SetupHeights( int heigthsArrayDimension0, int heigthsArrayDimension1, float[][] heigthsArray )
		{
			// Reverses GetHeigthsArrayForSourceFile. The bounds must already be set, because the
			// spacings below come from them, and both dimensions must be at least 2.
			this.landHeights = new LandHeight[heigthsArrayDimension0, heigthsArrayDimension1];
			for(int i=0; i<heigthsArrayDimension0; i++)
			{
				for(int j=0; j<heigthsArrayDimension1; j++)
				{
					this.landHeights[i, j] = new LandHeight();
					this.landHeights[i, j].heights = heigthsArray[i*heigthsArrayDimension1+j];
				}
			}
			
			this.intervalX = ((float)(this.maxX-this.minX))/(heigthsArrayDimension0-1);
			this.intervalZ = ((float)(this.maxZ-this.minZ))/(heigthsArrayDimension1-1);

			// Each cell holds two triangles, so a 51 × 51 grid gives 50 × 50 × 2 = 5000 triangles.
			this.triangleList = new SurfaceTriangle[(heigthsArrayDimension0-1) * (heigthsArrayDimension1-1) * 2];
			
			//三角形の集まりで初期化
			int counter = 0;
			for(int counterX=0; counterX<heigthsArrayDimension0-1; counterX++)
			{
				for(int counterZ=0; counterZ<heigthsArrayDimension1-1; counterZ++)
				{
					//四角の各点を求める
					Vector3 vPt0 = new Vector3( this.minX+counterX*this.intervalX, this.landHeights[counterX, counterZ].heights[0], this.minZ+counterZ*this.intervalZ );
					Vector3 vPt1 = new Vector3( this.minX+counterX*this.intervalX, this.landHeights[counterX, counterZ+1].heights[0], this.minZ+(counterZ+1)*this.intervalZ );
					Vector3 vPt2 = new Vector3( this.minX+(counterX+1)*this.intervalX, this.landHeights[counterX+1, counterZ+1].heights[0], this.minZ+(counterZ+1)*this.intervalZ );
					Vector3 vPt3 = new Vector3( this.minX+(counterX+1)*this.intervalX, this.landHeights[counterX+1, counterZ].heights[0], this.minZ+counterZ*this.intervalZ );
					
					// The last argument is true only when all three corner heights are numbers. In
					// addition, GetTartgetPointFromProjectionPoint skips any triangle with a NaN
					// corner.
					this.triangleList[counter++] = new SurfaceTriangle(vPt0, vPt1, vPt2, (!float.IsNaN(vPt0.Y) && !float.IsNaN(vPt1.Y) && !float.IsNaN(vPt2.Y)));
					this.triangleList[counter++] = new SurfaceTriangle(vPt0, vPt2, vPt3, (!float.IsNaN(vPt0.Y) && !float.IsNaN(vPt2.Y) && !float.IsNaN(vPt3.Y)));
				}
			}
		}

		//----------------------------------------
		//Method:　GetPhisicalPtForWorldPt
		//Summary:　ワールド上での位置の　地形の高さと法線を取得する
		//Args:	vPt ワールド上の座標
		//Returns:	PhisicalPoint
		//------------------------------------------
		public PhisicalPoint GetPhisicalPtForWorldPt(Vector3 vPt)
		{
			//ワールド上の座標を自身が置かれた結果の座標に
			vPt.TransformCoordinate( Matrix.Invert(this.frameRoot.CombinedTransformationMatrix) );
			//自身が置かれた結果の座標上での、高さおよび法線を求める
			if(ContaindLocalPt(vPt))
			{
				// The local query runs only inside the X/Z bounds. A NaN height comes back
				// unchanged, while a real height is turned back into world space by keeping only
				// the Y of (0, height, 0) after the combined transform.
				PhisicalPoint pP = GetPhisicalPtForLocalPt(vPt);
				if(!float.IsNaN(pP.height))
				{
					Vector3 vTemp = new Vector3(0, pP.height, 0);
					vTemp.TransformCoordinate( frameRoot.CombinedTransformationMatrix );
					pP.height = vTemp.Y;
				}
				return pP;
			}
			else
			{
				// A point outside the bounds gets a PhisicalPoint built with the parameterless
				// constructor.
				return new PhisicalPoint();
			}
		}

		/// <summary>
		/// Finds the height of the triangle's plane at (x, z). The normal comes from the two edge
		/// vectors and is flipped to point upward; the plane equation n · (p − v1) = 0 is then
		/// solved for Y.
		/// </summary>
		private PhisicalPoint GetHeightFromTriangle(Vector3[] vs, float x, float y, float z)
		{
			Vector3 v1 = vs[0];
			Vector3 v2 = vs[1];
			Vector3 v3 = vs[2];
		
			Vector3 a = v2 - v1;
			Vector3 b = v3 - v1;
			Vector3 normal = My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(a, b);
			
			if(normal.Y<0)
			{
				normal =  -1 * normal;
			}

			// Worked example: for a plane y = x, the upward normal is about (−0.707, 0.707, 0); at
			// x = 0.5 through v1 = (0, 0, 0) this gives (0 + 0.354) / 0.707 = 0.5. A vertical
			// triangle has normal.Y = 0, and the division then has no finite result.
			float hy = (v1.Y * normal.Y - (x - v1.X) * normal.X - (z - v1.Z) * normal.Z) / normal.Y;
			
			Vector3 vTemp = new Vector3(0, hy, 0);

			return new PhisicalPoint(vTemp.Y, normal, this);
		}
	
	
		/// <summary>
		/// Positions use TransformCoordinate, which includes translation, while normals use
		/// TransformNormal, which does not. Both use this.Matrix rather than the frame's combined
		/// matrix.
		/// </summary>
		private FullPhisicalPoint GetWorldSpaceFullPhisicalPoint(Vector3 localPt, Vector3 localNormal)
		{
			localPt.TransformCoordinate(this.Matrix);
			localNormal.TransformNormal(this.Matrix);
			return new FullPhisicalPoint(localPt, localNormal);
		}
		
		//-----------------------------------------------
		//ClassName: TerrainCharacter.GetTartgetPointFromProjectionPoint
		//Summary: 
		//誤差は 1/10000
		//Created Date: 2003/9/15
		//------------------------------------------------
		public ArrayList GetTartgetPointFromProjectionPoint(float maxDistance, Vector3 projectionPoint, Vector3 projectionDirection, bool isBackward)
		{
			// The ray origin and direction are moved into local space with the inverse combined
			// transform. The direction is normalised again because scaling in the transform
			// changes its length.
			Matrix inverted = Matrix.Invert(frameRoot.CombinedTransformationMatrix);
			projectionPoint.TransformCoordinate( inverted );
			projectionDirection.TransformNormal( inverted );
			projectionDirection.Normalize();

			ArrayList fullPhisicalPointList = new ArrayList();
			
			// If the ray misses the bounding sphere from objectCenter and objectRadius, the method
			// returns an empty list before testing any triangle.
			if(My3DUtil.IsProjectionLineGoesThroughObject(-1, this.objectCenter, this.objectRadius, projectionPoint, projectionDirection)==false)
			{
				return fullPhisicalPointList;
			}
			
			// triangleList is built only by SetupHeights, so that method must have run first.
			for(int counter=0; counter<triangleList.Length; counter++)
			{
				if(triangleList[counter]!=null)
				{
					if(!float.IsNaN(triangleList[counter].vPt0.Y) && !float.IsNaN(triangleList[counter].vPt1.Y) && !float.IsNaN(triangleList[counter].vPt2.Y))
					{
						//投射点→ジェネレータ位置
						Vector3 temp;
						// Facing test using the vector from the ray origin to the triangle centre.
						// In forward mode a triangle is kept only when that vector points against
						// its normal; for example, an origin above an upward-facing flat triangle
						// gives a negative dot, so the triangle is kept. Backward mode keeps the
						// opposite faces.
						temp = triangleList[counter].vCenterPt - projectionPoint;
							
						if(isBackward)
						{
							if(Vector3.Dot(temp, triangleList[counter].vNormal)<0)
							{
								continue;
							}
						}
						else
						{
							if(Vector3.Dot(temp, triangleList[counter].vNormal)>0)
							{
								continue;
							}
						}
						
						// The snap tolerance scales with the object; for example, radius 500 gives
						// 0.05.
						float errorlength = (objectRadius/10000.0f);
						
						//ほとんど中心から出ている
						if(temp.Length()<errorlength)
						{
							fullPhisicalPointList.Add(GetWorldSpaceFullPhisicalPoint(triangleList[counter].vCenterPt, triangleList[counter].vNormal));
							continue;
						}
						
						// Per-triangle sphere test using the triangle's centre and radius, applied
						// before the more costly edge tests.
						if( My3DUtil.IsProjectionLineGoesThroughObject(-1, triangleList[counter].vCenterPt, triangleList[counter].radius, projectionPoint, projectionDirection)==false )
						{
							continue;
						}
						
						Vector3 v0 = projectionPoint - triangleList[counter].vPt0;
						
						//ほとんど0から出ている
						if(v0.Length()<errorlength)
						{
							fullPhisicalPointList.Add(GetWorldSpaceFullPhisicalPoint(triangleList[counter].vPt0, triangleList[counter].vNormal));
							continue;
						}

						Vector3 v1 = projectionPoint - triangleList[counter].vPt1;
						
						//ほとんど1から出ている
						if(v1.Length()<errorlength)
						{
							fullPhisicalPointList.Add(GetWorldSpaceFullPhisicalPoint(triangleList[counter].vPt1, triangleList[counter].vNormal));
							continue;
						}

						Vector3 v2 = projectionPoint - triangleList[counter].vPt2;
						
						//ほとんど2から出ている
						if(v2.Length()<errorlength)
						{
							fullPhisicalPointList.Add(GetWorldSpaceFullPhisicalPoint(triangleList[counter].vPt2, triangleList[counter].vNormal));
							continue;
						}
						
						//外積をもとめる
						Vector3 cross01 = Vector3.Cross( v0, v1 );
						cross01.Normalize();
						if(isBackward)
						{
							if(Vector3.Dot(projectionDirection, cross01)<(-0.0001f))
							{
								continue;
							}
						}
						else
						{
							if(Vector3.Dot(projectionDirection, cross01)>0.0001f)
							{
								continue;
							}
						}
						
						// Second edge plane, through the origin and the v1-v2 edge; it uses the
						// same sign rule as the first.
						Vector3 cross12 = Vector3.Cross( v1, v2 );
						cross12.Normalize();
						if(isBackward)
						{
							if(Vector3.Dot(projectionDirection, cross12)<(-0.0001f))
							{
								continue;
							}
						}
						else
						{
							if(Vector3.Dot(projectionDirection, cross12)>0.0001f)
							{
								continue;
							}
						}
						
						// Third edge plane, which closes the inside test around the v2-v0 edge.
						Vector3 cross20 = Vector3.Cross( v2, v0 );
						cross20.Normalize();
						if(isBackward)
						{
							if(Vector3.Dot(projectionDirection, cross20)<(-0.0001f))
							{
								continue;
							}
						}
						else
						{
							if(Vector3.Dot(projectionDirection, cross20)>0.0001f)
							{
								continue;
							}
						}
						
						//面の法線と投影方向が直行していない場合のみ接点を求める
						if(Math.Abs(Vector3.Dot(triangleList[counter].vNormal, projectionDirection))>=0.0001f)
						{
							v0.Normalize();
							v1.Normalize();
							v2.Normalize();
							// Picks the vertex whose direction from the origin is most closely
							// aligned with the ray. Every vertex lies on the plane, so the choice
							// affects only rounding.
							float dotForV0 = Math.Abs(Vector3.Dot(v0, projectionDirection));
							float dotForV1 = Math.Abs(Vector3.Dot(v1, projectionDirection));
							float dotForV2 = Math.Abs(Vector3.Dot(v2, projectionDirection));

							//投影点を通る面に沿った線のパラメータを求めるための点
							Vector3 targetVertex = triangleList[counter].vPt0;
							if(dotForV0>=dotForV1 && dotForV0>=dotForV2)
							{
								targetVertex = triangleList[counter].vPt0;
							}
							else
							{
								if(dotForV1<dotForV2)
								{
									targetVertex = triangleList[counter].vPt2;
								}
								else
								{
									targetVertex = triangleList[counter].vPt1;
								}
							}

							//投影点を通る線の面に沿った線のパラメータを求める
							float nXx0  = 	(targetVertex.X-projectionPoint.X) * triangleList[counter].vNormal.X;
							float nYy0  = 	(targetVertex.Y-projectionPoint.Y) * triangleList[counter].vNormal.Y;
							float nZz0  = 	(targetVertex.Z-projectionPoint.Z) * triangleList[counter].vNormal.Z;
							float nXu = projectionDirection.X * triangleList[counter].vNormal.X;
							float nYv = projectionDirection.Y * triangleList[counter].vNormal.Y;
							float nZw = projectionDirection.Z * triangleList[counter].vNormal.Z;
							
							float param = (nXx0+nYy0+nZz0)/(nXu+nYv+nZw);
							//面上の目標点を求める
							fullPhisicalPointList.Add(GetWorldSpaceFullPhisicalPoint(projectionPoint+(param*projectionDirection), triangleList[counter].vNormal));
						}
					}
				}
			}
			
			// The list holds one world-space point per triangle hit, in triangleList order, and is
			// empty when nothing is hit.
			return fullPhisicalPointList;
		}
		
		//-----------------------------------------------
		//	Method:	ContainsWorldPt
		//	Summary:	ワールド上でのVector3が自身の上にしかれた状態のTriangleListの上に来ているかを知りたい
		//	Args:		Vector3 vPt　自身の外部でのチェック座標
		//	Returns:	boolean
		//	Created Date: 2003/09/26
		//	Updated Date: 2003/09/26
		//------------------------------------------------
		public bool ContainsWorldPt(Vector3 vPt)
		{
			//ワールド上の座標を自身が置かれた結果の座標に
			vPt.TransformCoordinate( Matrix.Invert(this.frameRoot.CombinedTransformationMatrix) );
			//自身が置かれた結果の座標上での、範囲を調べる
			return ContaindLocalPt(vPt);
		}
		
		//-----------------------------------------------
		//	Method:	ContaindLocalPt
		//	Summary:	自身のローカル座標上でのVector3が自身のTriangleListの上に来ているかを知りたい
		//	Args:		Vector3 vPt　自身座標でのチェック座標
		//	Returns:	boolean
		//	Created Date: 2003/09/26
		//	Updated Date: 2003/09/26
		//------------------------------------------------
		private bool ContaindLocalPt(Vector3 vPt)
		{
			// Inclusive bounds test on X and Z only. Y is ignored, so points above or below the
			// terrain still count as contained.
			if(vPt.X>=minX && vPt.X<=maxX && vPt.Z>=minZ && vPt.Z<=maxZ)
			{
				return true;
			}
			return false;
		}

		//-----------------------------------------------
		//Method:	TerrainCharacter.ChangeCharacterSkin
		//Summary:	スキンの変更
		//Args:		Character characterWithNewSkin 新しいスキンデータをもつCharacte
		//Returns:	なし
		//Created Date: 2003/09/15
		//Updated Date: 2003/09/15
		//------------------------------------------------
		public override void ChangeCharacterSkin(Character characterWithNewSkin)
		{
			// Throws on the cast unless the new skin is a TerrainCharacter. The grid fields are
			// copied and landHeights is shared before the base class swaps the skin.
			TerrainCharacter tC = (TerrainCharacter)characterWithNewSkin;
			
			this.minZ = tC.minZ;
			this.maxZ = tC.maxZ;
			this.intervalZ = tC.intervalZ;
			this.minX = tC.minX;
			this.maxX = tC.maxX;
			this.intervalX = tC.intervalX;
			this.numRows = tC.numRows;
			this.numColumns = tC.numColumns;
			this.landHeights = tC.landHeights;
			
			base.ChangeCharacterSkin(characterWithNewSkin);
		}
		
		//----------------------------------------
		//Method:　Render
		//Summary:　レンダリングする
		//Args:	void
		//Returns:	void
		//------------------------------------------
		protected override void RenderBegin()
		{
			// renderSolidMaterials chooses a single call for this frame: either the opaque
			// subsets, or the transparent subsets followed by the texture animation and
			// boneAction's effect.
			if(skinVisible)
			{
				if(this.renderSolidMaterials)
				{
					DrawMesh(false);
				}
			
				if(!this.renderSolidMaterials)
				{
					//色の情報があるメッシュで入る場合は　レンダリングステートを変更
					FrameDerived frame = frameRoot;
					MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
					// Meshes whose vertex format carries a diffuse colour take all lighting colour
					// sources from the vertex colour during the transparent draw.
					if((meshContainer.MeshData.Mesh.VertexFormat&VertexFormats.Diffuse)==VertexFormats.Diffuse)
					{
						this.device.RenderState.ColorVertex = true;
						this.device.RenderState.DiffuseMaterialSource = ColorSource.Color1;
						this.device.RenderState.AmbientMaterialSource = ColorSource.Color1;
						this.device.RenderState.SpecularMaterialSource = ColorSource.Color1;
					}
					
					DrawMesh(true);
					
					// The colour sources go back to the material afterwards, so later draws are
					// lit from their materials again.
					this.device.RenderState.ColorVertex = false;
					this.device.RenderState.DiffuseMaterialSource = ColorSource.Material;
					this.device.RenderState.AmbientMaterialSource = ColorSource.Material;
					this.device.RenderState.SpecularMaterialSource = ColorSource.Material;

					if(boneAction!=null) { 
						boneAction.RenderEffect(); 
					}
				}
			}
		}
		
		//----------------------------------------
		//Method:　DrawMesh
		//Summary:　DrawMesh
		//Args:	void
		//Returns:	void
		//------------------------------------------
		private void DrawMesh(bool drawMaterialWithTransparent)
		{
			//---------------------------------------
			FrameDerived frame = frameRoot;
			MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;

			Matrix world;
			
			//爆破アニメーションを行うかを選択した場合は
			if(meshContainer.explosionSize != 0)
			{	
				// Removes this.Matrix from the combined transform, applies explodeMatrice, and
				// then reapplies this.Matrix.
				world = frame.CombinedTransformationMatrix 
							* Matrix.Invert( this.Matrix )
							* meshContainer.explodeMatrice
							* this.Matrix;
			}
			else
			{
				world = frame.CombinedTransformationMatrix;
			}

			device.Transform.World = world;
			
			//手足の選択中はデフォルトで　見えるようにしたいのでtrue
			bool meshSelectedForCharacterSkinEliminitation = isInModifying && !isInBoneModifying;
			
			// With S = meshSelected…, T = drawInTransparent and W = drawInWireFrame, the material
			// pass runs for !S with both T and W false, for !S with both true, and for S unless
			// both T and W are true.
			if((!meshSelectedForCharacterSkinEliminitation && !this.drawInTransparent && !this.drawInWireFrame)
			 ||(!meshSelectedForCharacterSkinEliminitation && this.drawInTransparent && this.drawInWireFrame)
			 ||(meshSelectedForCharacterSkinEliminitation && ((!this.drawInTransparent && !this.drawInWireFrame)||(this.drawInTransparent && !this.drawInWireFrame)||(!this.drawInTransparent && this.drawInWireFrame))))
			{
				ExtendedMaterial[] materials;
				//---1pass目---------------------
				materials = meshContainer.GetMaterials();

				//パススルー用
				if(!drawMaterialWithTransparent)
				{
					// The opaque call draws subsets whose diffuse alpha is 255 and whose texture
					// has no alpha; the transparent call draws all the others. textureAlphaStates
					// needs one entry per material.
					for(int i=0; i<materials.Length; i++)
					{
						Material tempMaterial = materials[i].Material3D;
						Color tempColor;
						tempColor = tempMaterial.Diffuse;
						if(tempColor.A>=255 && !(bool)textureAlphaStates[i])
						{
							Material usedMaterial = GetUsedMaterial(tempMaterial);
							
							// Gray mode drops the texture and leaves SpecularEnable as it was.
							// Otherwise specular is switched on only for a non-black specular
							// colour.
							if(this.RenderingInGrayMaterial)
							{
								this.device.SetTexture(0, null);
							}
							else
							{
								this.device.SetTexture(0, meshContainer.GetTextures()[i]);
								tempColor = tempMaterial.Specular;
								if(tempColor.R==0 && tempColor.G==0 && tempColor.B==0)
								{
									this.device.RenderState.SpecularEnable = false;
								}
								else
								{
									this.device.RenderState.SpecularEnable = true;
								}
							}

							device.Material = usedMaterial;
							try
							{
								// An exception from a subset draw is swallowed, so only that
								// subset is skipped.
								meshContainer.MeshData.Mesh.DrawSubset(i);
							}
							catch
							{
							}
						}
					}
				}
				else
				{
					// Standard alpha blending: the result is source × alpha + destination × (1 −
					// alpha).
					this.device.RenderState.AlphaBlendEnable = true;
					this.device.RenderState.SourceBlend = Blend.SourceAlpha;
					this.device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
						
					//色の透明化(表示してパススルー)用
					for(int i=0; i<materials.Length; i++)
					{
						Material tempMaterial = materials[i].Material3D;
						Color tempColor;
						tempColor = tempMaterial.Diffuse;
						if(tempColor.A!=255 || (bool)textureAlphaStates[i])
						{
							Material usedMaterial = GetUsedMaterial(tempMaterial);
							
							if(this.RenderingInGrayMaterial)
							{
								this.device.SetTexture(0, null);
							}
							else
							{
								this.device.SetTexture(0, meshContainer.GetTextures()[i]);
								tempColor = tempMaterial.Specular;
								if(tempColor.R==0 && tempColor.G==0 && tempColor.B==0)
								{
									this.device.RenderState.SpecularEnable = false;
								}
								else
								{
									this.device.RenderState.SpecularEnable = true;
								}
							}

							device.Material = usedMaterial;
							try
							{
								meshContainer.MeshData.Mesh.DrawSubset(i);
							}
							catch
							{
							}
						}
					}
					
					// The texture-animation pass follows only the transparent subsets, so it draws
					// over them within the same call.
					DrawMeshSecondPass(meshContainer);
				}
				
				// Specular and blending are switched off here whichever branch ran.
				this.device.RenderState.SpecularEnable = false;
				this.device.RenderState.AlphaBlendEnable = false;
			}
			
			// The ghost overlay draws only for !S, T and !W, and only in the transparent call. It
			// draws every subset with no texture and with a shared material chosen by the
			// selection state.
			if(!meshSelectedForCharacterSkinEliminitation && this.drawInTransparent && !this.drawInWireFrame)
			{
				//---2pass目<<（Transparent）>>---------------------
				if(drawMaterialWithTransparent)
				{
					device.RenderState.AlphaBlendEnable = true;
					device.RenderState.SourceBlend = Blend.SourceAlpha;
					device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
					
					device.SetTexture(0,null);
					
					//選択されたspriteは　選択されたmeshのマテリアル
					Material materialTemp;
					if(this.isSelectedForAnimationDesign)
					{
						materialTemp = Character.transParentMaterialSelected;
					}
					else
					{
						materialTemp = Character.transparentMaterialUnselected;
					}
						
					device.Material = materialTemp;
					
					ExtendedMaterial[] extendedMaterials = this.frameRoot.MeshContainer.GetMaterials();
					for(int i=0; i<extendedMaterials.Length; i++)
					{
						// Every subset is drawn with the same world matrix as the passes above.
						device.Transform.World = world;
						
						try
						{
							meshContainer.MeshData.Mesh.DrawSubset(i);
						}
						catch
						{
						}
					}
					
					device.RenderState.AlphaBlendEnable = false;
				}
			}
			
			if(!drawMaterialWithTransparent)
			{
				// The wire glow draws only in the opaque call, when wireframe is on and either
				// transparency is on or the mesh is selected.
				if((!meshSelectedForCharacterSkinEliminitation && this.drawInWireFrame && this.drawInTransparent) 
				|| (meshSelectedForCharacterSkinEliminitation && ((!this.drawInTransparent && this.drawInWireFrame)||(this.drawInTransparent && this.drawInWireFrame))))
				{
					//メッシュの光らせ
					DrawMeshInWireGlow();
				}
			}
		}
		
		//----------------------------------------
		//Method:　DrawMeshSecondPass
		//Summary:　DrawMeshSecondPass
		//Args:	void
		//Returns:	void
		//------------------------------------------
		private void DrawMeshSecondPass(MeshContainerDerived mesh)
		{
			//アニメーションシーンが有効な場合
			if(!this.drawInTransparent)
			{
				//Animationの設定があり、TextureAnimationであれば
				if(boneAction!=null && boneAction.textureAnimationObject!=null)
				{
					// Runs only while drawInTransparent is off and boneAction has a texture
					// animation object, and draws only when GetTextureAnimation returns true.
					bool applyToAllMaterials;
					bool ambientShutDown;
					float alpha;
					Texture textureEmitter;
					if(boneAction.textureAnimationObject.GetTextureAnimation(this.meshGUID, mesh.Name, this.animationTexturePos, out textureEmitter, out applyToAllMaterials, out ambientShutDown, out alpha))
					{
						ExtendedMaterial[] extendedMaterials = mesh.GetMaterials();

						//通常パスで設定されてっるマテリアルを、セカンドパスでやりすぎないように変える
						//特に渡されたDiffuseをまぶしくしたマテリアルにしておく
						device.RenderState.AlphaBlendEnable = true;
						device.RenderState.SourceBlend = Blend.SourceAlpha;
						device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
						
						for(int i=0; i<extendedMaterials.Length; i++)
						{
							Material originalMaterial = extendedMaterials[i].Material3D;
							Material newMaterial = new Material();
							// Alpha is scaled and rounded into 0..255; for example, 0.5 gives
							// 127.5 + 0.5 → 128, and 1.2 is capped at 255. A negative alpha below
							// about −0.002 yields a negative value, which Color.FromArgb rejects
							// with an exception.
							newMaterial.Diffuse = Color.FromArgb(Math.Min((int)(alpha * 255.0f + 0.5f), 255), Color.White);
							if(applyToAllMaterials)
							{
								// applyToAllMaterials switches to additive blending, with
								// destination One. Otherwise normal alpha blending is used, and
								// the choice is reset for each subset.
								device.RenderState.SourceBlend = Blend.SourceAlpha;
								device.RenderState.DestinationBlend = Blend.One;
							}
							else
							{
								device.RenderState.SourceBlend = Blend.SourceAlpha;
								device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
							}
						
							if(ambientShutDown)
							{
								newMaterial.Ambient = Color.Black;
								
								//DirectionalライトのスペキュラおよびDiffuseの光を0にする
								device.Lights[1].Enabled = false;
								device.Lights[2].Enabled = false;
							}
							else
							{
								newMaterial.Ambient = Color.White;
							}
						
							// Only the specular colour and sharpness come from the original
							// material, so SpecularEnable below follows the original specular
							// colour.
							newMaterial.SpecularColor = originalMaterial.SpecularColor;
							newMaterial.SpecularSharpness = originalMaterial.SpecularSharpness;
						
							device.Material = newMaterial;
						
							device.SetTexture(0, textureEmitter);

							Color colorTemp;
							colorTemp = newMaterial.Specular;
							if(colorTemp.R==0 && colorTemp.G==0 && colorTemp.B==0)
							{
								this.device.RenderState.SpecularEnable = false;
							}
							else
							{
								this.device.RenderState.SpecularEnable = true;
							}

							try
							{
								mesh.MeshData.Mesh.DrawSubset(i);
							}
							catch
							{
							}
						}
						
						// Specular and blending are switched off once every subset has been drawn.
						device.RenderState.SpecularEnable = false;
						device.RenderState.AlphaBlendEnable = false;
					}
				}
			}
		}
		
		//----------------------------------------
		//Method:　DrawGlow
		//Summary:　ひかる光を表示する
		//Args:	void
		//Returns:	void
		//------------------------------------------
		public override void DrawGlow(Material glowMaterial, float glowSize, bool isGlowBright)
		{
			// Nothing is drawn while the character renders as transparent. Cull.None is replaced
			// by counterclockwise culling, so the glow culls faces even for a character drawn
			// two-sided.
			if(!this.drawInTransparent)
			{
				if(this.FaceCullMode == Cull.None)
				{
					device.RenderState.CullMode = Cull.CounterClockwise;
				
				}
				else
				{
					device.RenderState.CullMode = this.FaceCullMode;
				}
			
				device.Material = glowMaterial;
			
				device.SetTexture(0, null);			// NULL Texture を設定する。
			
				device.RenderState.Lighting = true;
			
				device.RenderState.AlphaBlendEnable = true;
				device.RenderState.SourceBlend = Blend.SourceAlpha;
				// A bright glow adds to the destination, while a normal glow alpha-blends over it.
				if(isGlowBright)
				{
					device.RenderState.DestinationBlend = Blend.One;
				}
				else
				{
					device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
				}

				this.RenderGlow(glowMaterial);
				
				// Only blending is reset. The cull mode, material, texture and lighting stay as
				// set above.
				device.RenderState.AlphaBlendEnable = false;
			}
		}
		
		//----------------------------------------
		//Method:　RenderGlow
		//Summary:　ひかる光を表示する
		//Args:	void
		//Returns:	void
		//------------------------------------------
		private void RenderGlow(Material glowMaterial)
		{
			// Uses the same world-matrix rule as DrawMesh, then draws every subset with whatever
			// material and states the caller set.
			FrameDerived frame = frameRoot;
			MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
			Matrix world;
			if(meshContainer.explosionSize != 0)
			{	
				world = frame.CombinedTransformationMatrix 
							* Matrix.Invert( this.Matrix )
							* meshContainer.explodeMatrice
							* this.Matrix;
			}
			else
			{
				world = frame.CombinedTransformationMatrix;
			}
			
			device.Transform.World = world;
		
			ExtendedMaterial[] extendedMaterials = meshContainer.GetMaterials();
			
			//---1pass目　Transparent送りしたものの下地書き---------------------
			for(int counter = 0; counter < extendedMaterials.Length; counter++)
			{
				try
				{
					meshContainer.MeshData.Mesh.DrawSubset(counter);
				}
				catch
				{
				}
			}
		}
		
		//----------------------------------------
		//Method:　DrawMeshInWireGlow
		//Summary:　ワイヤーフレームで光らせて表示する
		//Args:	void
		//Returns:	void
		//------------------------------------------
		private void DrawMeshInWireGlow()
		{
			//---------------------------------------
			FrameDerived frame = frameRoot;
			MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
			// The current fill mode is saved and put back after the wireframe passes.
			FillMode fM = device.RenderState.FillMode;
			device.RenderState.FillMode = FillMode.WireFrame;
			
			//一時的にマテリアル変更
			Material emittingMaterial = new Material();
			emittingMaterial.Emissive = Color.White;

			Matrix world;
			if(this.isMeshMoveDisabled)
			{
				// When the mesh cannot move, the swing pivot matrix replaces the combined
				// transform as the world matrix.
				world = frame.swingPivotMat.matrix;
			}
			else if(meshContainer.explosionSize != 0)
			{	
				world = frame.CombinedTransformationMatrix 
							* Matrix.Invert( this.Matrix )
							* meshContainer.explodeMatrice
							* this.Matrix;
			}
			else
			{
				world = frame.CombinedTransformationMatrix;
			}
			
			device.Transform.World = world;
			
			device.SetTexture(0, null);
			
			ExtendedMaterial[] extendedMaterials = meshContainer.GetMaterials();
			
			//---2pass目---------------------
			for(int counter = 0; counter < extendedMaterials.Length; counter++)
			{
				try
				{
					// The effect parameters are set again for each subset, and GlowSize is always
					// 0. If any SetValue throws, the effect is cleared, its container rebuilds it,
					// and the loop stops, so the remaining subsets are not drawn this frame.
					staticSkinGlowEffect.SetValue("World", world);
					staticSkinGlowEffect.SetValue("ViewProj", this.graphicWindow.matView * this.graphicWindow.matProj);
					staticSkinGlowEffect.SetValue("Diffuse", new Vector4(emittingMaterial.EmissiveColor.Red, emittingMaterial.EmissiveColor.Green, emittingMaterial.EmissiveColor.Blue, emittingMaterial.EmissiveColor.Alpha));
					staticSkinGlowEffect.SetValue("ObjectRadius", this.ObjectRadius);
					staticSkinGlowEffect.SetValue("OrthographicView", this.graphicWindow.orthographicView);
					staticSkinGlowEffect.SetValue("NearPlane", this.graphicWindow.nearViewPlanePos);
					staticSkinGlowEffect.SetValue("FarPlane", this.graphicWindow.farViewPlanePos);
					float height = 0.0f;
					staticSkinGlowEffect.SetValue("GlowSize", height);
				}
				catch
				{
					staticSkinGlowEffect = null;
					staticSkinGlowEffectContainer.BuildEffect(device);
					break;
				}

				// 使用するテクニックを設定する
				staticSkinGlowEffect.Technique = staticSkinGlowEffectHandle;
			
				// 定義されているテクニックの実行開始を宣言する
				int numPasses = staticSkinGlowEffect.Begin(0);	
			
				// Begin returns the number of passes in the technique. Each pass is applied before
				// the subset is drawn, and End closes the technique for that subset.
				for (int j = 0; j < numPasses; j++)
				{
					// シェーダプログラムの有効化
					staticSkinGlowEffect.Pass(j);
				
					// 3次元図形の描画
					try
					{
						meshContainer.MeshData.Mesh.DrawSubset(counter);	
					}
					catch
					{
					}
				}

				// シェーダプログラムの適用終了
				staticSkinGlowEffect.End();
			}
			
			// The saved fill mode is restored and blending is switched off before returning.
			device.RenderState.FillMode = fM;
			
			device.RenderState.AlphaBlendEnable = false;
		}
	}
}
