/*
 * Base state for a placeable 3D object: a base transform (baseMatrix), a separate scale vector
 * (vScale), and an object-space center, radius and facing that are turned into world values on
 * read. Matrix composes Scaling(VScale) * baseMatrix, so under DirectX's row-vector convention a
 * point is scaled first and then placed. Setters that change baseMatrix, namely BaseMatrix,
 * Position and OrientDirection, call the virtual UpdateFrameMatrices hook, which is empty here.
 * Visibility, shadow, ground-distance and picking tests read camera and terrain data from
 * graphicWindow. A nested comparer orders objects by distance to a point.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Base class of all visible objects. 
	/// </summary>
	public class BasicVisibleObject
	{
		#region Variables
		public AbstractGraphicWindow	graphicWindow;									
		public	bool					visible;										
		/// <summary>
		/// Facing in object space; Direction maps it through baseMatrix and OrientDirection
		/// measures its turn relative to it.
		/// </summary>
		protected Vector3				objectDirection;								
		public	Vector3					objectCenter;									
		public	float					objectRadius;									
		public	Vector3					massCenter;										
		public	Vector3					boundingCenter;									
		public	Vector3					vScale;											
		public	Matrix					baseMatrix;										
		public	bool					isSelectedForPosShifting;						
		public	bool					isShiftingToNewPosition;						
		public	bool					isUpdatingFrameMatrixces;						
		public	Vector3					vPtToShiftTo;									
		/// <summary>
		/// Read by IsShadowInView; the Position setter writes baseMatrix and leaves this field
		/// unchanged.
		/// </summary>
		public	Vector3					position;										
        private bool					isInView;										
		/// <summary>
		/// Both distance limits are left at 0 by the constructors, so until set the view tests
		/// reject every point away from the eye.
		/// </summary>
		protected float					maxVisibleDistanceToEye;						
		protected float					maxShadowVisibleDistanceToEye;					
		public	float					maxShadowDistance;								
		protected bool					isInDesignMode;									
		public	bool					isInModeling;									
		public	bool					isInVertexMode;									
		#endregion

		/// <summary>
		/// Leaves vScale at (0,0,0) and baseMatrix all zero, so Matrix is the zero matrix until
		/// both are assigned.
		/// </summary>
		public BasicVisibleObject()
		{
		}

		/// <summary>
		/// An object of the window, unscaled at the origin.
		/// </summary>
		public BasicVisibleObject(AbstractGraphicWindow graphicWindow)
		{
			this.graphicWindow = graphicWindow;
			vScale = new Vector3(1, 1, 1);
			baseMatrix = Matrix.Identity;
		}

		#region 获得中点的位置
		/// <summary>
		/// 获得中点的位置
		/// </summary>
		public Vector3 MassCenter
		{
			get
			{
				// Example: massCenter (0,1,0), VScale (2,2,2) and a baseMatrix that only
				// translates by (10,0,0) give (10,2,0).
				return Vector3.TransformCoordinate(massCenter, this.Matrix);
			}
		}

		public Vector3 BoundingCenter
		{
			get
			{
				return Vector3.TransformCoordinate(boundingCenter, this.Matrix);
			}
		}
		#endregion

		#region 增减或设置的属性
		/// <value> Serv As Vector3</value>
		/// <remarks> 增减或设置的属性 </remarks>
		public virtual Vector3 VScale 					
		{
			// Clone Scaling Vector of Frame.
			get
			{
				return vScale;
			}
			set
			{ 
				vScale = value;
			}
		}

		/// <value> Serv As Matrix</value>
		/// <remarks> 获得矩阵的属性</remarks>
		public Matrix BaseMatrix
		{
			// Clone Frame Matrix.
			get 
			{ 
				return baseMatrix; 
			}
			set
			{ 
				baseMatrix = value;
				UpdateFrameMatrices();
			}
		}

		/// <value> Serv As Matrix</value>
		/// <remarks> 获得矩阵的属性</remarks>
		public virtual Matrix Matrix
		{
			// Clone Frame Matrix and Scaling 
			get 
			{ 
				return Matrix.Scaling(VScale) * baseMatrix; 
			}
			set 
			{ 
                // Solves Scaling(VScale) * baseMatrix = value for baseMatrix so the getter returns
                // value; unlike BaseMatrix and Position, this setter does not call
                // UpdateFrameMatrices.
                baseMatrix = Matrix.Invert(Matrix.Scaling(VScale)) * value; 		
            }
		}

		/// <value> Serv As Vector3</value>
		/// <remarks> 获得方向 </remarks>
		public Vector3 Direction
		{
			get 
			{ 
				// TransformNormal ignores translation and VScale is not included, so only
				// baseMatrix's rotation and any scale inside it shape the result before
				// normalizing.
				Vector3 direction = Vector3.TransformNormal(objectDirection, baseMatrix);
				direction.Normalize(); 
				return direction; 			
			}
			set 
			{ 
				objectDirection = value; 
			}
		}

		/// <value> Serv As Vector3</value>
		/// <remarks>  获得Frame的位置 </remarks>
		public virtual Vector3 Position
		{
			get 
			{
				// Row 4 of Scaling(VScale) * baseMatrix equals row 4 of baseMatrix, so this is
				// also the world position given by Matrix.
				return new Vector3(baseMatrix.M41, baseMatrix.M42, baseMatrix.M43);
			}
			set
			{
				baseMatrix.M41 = value.X;
				baseMatrix.M42 = value.Y;
				baseMatrix.M43 = value.Z;
				UpdateFrameMatrices();
			}
		}

		/// <value> Serv As Vector3</value>
		/// <remarks> 获得Frame对象中心点位置 </remarks>
		public virtual Vector3 ObjectCenter
		{
			get 
			{                
                return Vector3.TransformCoordinate(objectCenter, Matrix); 
            }
			set 
			{
                objectCenter = value;
            }
		}

		public virtual float ObjectRadius
		{
			get 
			{
                // The cube root of |det(Matrix)| is the mean linear scale. Example: VScale (2,2,2)
                // with a rotation-only base gives det 8 and scale 2; VScale (1,1,8) also gives 2.
                float scale = (float)Math.Pow(Math.Abs(Matrix.Determinant), 1.0 / 3); 
                return scale * objectRadius; 
            }
			set 
			{
                objectRadius = value; 
            }
		}

		/// <value> Serv As Vector3</value>
		/// <remarks> 获得frame对象位置</remarks>
		public virtual Vector3 ObjectPosition
		{
			get 
			{                
                return Vector3.TransformCoordinate(this.objectCenter, Matrix); 
            }
			set 
			{
                objectCenter = value; 
            }
		}

		/// <value> Serv As Boolean</value>
		/// <remarks> 获得或设置是否在设计状态 </remarks>
		public virtual bool IsInDesignMode		
		{ 
			get
			{
				return isInDesignMode;
			}
			set
			{
				isInDesignMode = value;
			}
		}
		#endregion

		#region 这宏和定位方向
		/// <summary>
		/// 这宏和定位方向
		/// </summary>
		/// <param name = "orientDir"> 定位方向</param>
        protected void OrientDirection(Vector3 orientDir)
		{
			if (orientDir == Vector3.Empty)
				return;
			
			// Converts the world-space target into object space so it can be compared with
			// objectDirection; Y is then dropped to keep the turn about the vertical axis.
			orientDir.TransformNormal(Matrix.Invert(baseMatrix));
            orientDir.Y = 0;
            Vector3 up = new Vector3(0, 1f, 0);
            float angleBetween = My3DUtil.GetAngleBetweenTwoVectors(objectDirection, orientDir, up);

			Matrix rotation = Matrix.RotationAxis(up, angleBetween);
            
            // Pre-multiplying applies the rotation in object space before the existing transform;
            // row 4 of the product is still baseMatrix's, so the position stays put.
            baseMatrix = rotation * baseMatrix;
			UpdateFrameMatrices();
		}
		#endregion

		#region 更新矩阵Frame
		/// <summary>
		/// 更新矩阵Frame
		/// </summary>
		public virtual void UpdateFrameMatrices()
		{

		}
		#endregion

        #region 是否在视图内
        /// <summary>
		/// 是否在视图内
		/// </summary>
		protected virtual bool IsInView
		{
			get
			{
				// Objects in design or modelling mode always count as visible; otherwise the
				// distance, angle and near-plane tests must all pass.
				if(isInDesignMode || isInModeling)
					return true;

				Vector3 vLookAt							= graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
				vLookAt.Normalize();

				Vector3 vDirToPosition					= Position - graphicWindow.vEyePt;

				if(vDirToPosition.Length() > this.maxVisibleDistanceToEye)
					return false;

				// 视见距离内
				float angle								= My3DUtil.GetAngleBetweenTwoVectors(vDirToPosition, vLookAt, 
					My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vDirToPosition, vLookAt));

				if(angle > graphicWindow.eyeViewAngle) // 视见角度内
					return false;

				// Projecting the offset onto the unit look direction gives its depth along the
				// view axis; points nearer than nearViewPlanePos are rejected, including points
				// behind the eye when that value is not negative.
				float distToNearView					= Vector3.Dot(vDirToPosition, vLookAt);

				if(distToNearView < graphicWindow.nearViewPlanePos) // 视见近平面前
					return false;

				return true;
			}
        }
        #endregion


        #region 是否在视图内
		protected bool IsShadowInView()
		{
			Vector3 vDirToPosition					= this.position - graphicWindow.vEyePt;

			if(vDirToPosition.Length() > this.maxShadowVisibleDistanceToEye)
				return false;

			Vector3 vLookAt							= graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
			vLookAt.Normalize();

			// 相机视见距离内
			float angle								= My3DUtil.GetAngleBetweenTwoVectors(vDirToPosition, vLookAt, 
                My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(vDirToPosition, vLookAt));

			// Rejects only when the object is both outside the view angle and farther than 5000
			// units; an object 3000 units behind the camera still passes.
			if(angle > graphicWindow.eyeViewAngle && vDirToPosition.Length() > 5000) // 相机视见角度内
				return false;

			return true;
        }
        #endregion

        #region 检查到地面的距离
        /// <summary>
        /// 检查到地面的距离
        /// </summary>
        /// <param name = "startPoint"> 开始点</param>
        /// <param name = "direction"> 方向</param>
        /// <param name = "maxDistance"> 最大距离</param>
        /// <param name = "increament"> 增量</param>
		protected float CheckRoughToGroundDistance(Vector3 startPoint, Vector3 direction, float maxDistance, float increament)
		{
			float distance							= 0;

			while(true)
			{
				// Marching starts one step out, so distance 0 is never tested; increament must be
				// positive for the loop to reach maxDistance.
				distance							+= increament;

				Vector3 vPoint						= startPoint + distance * direction;

				// Stops past maxDistance or once the sample is below the terrain height, so the
				// result can overshoot by up to one step. Example: increament 10, maxDistance 25
				// and no ground hit return 30.
				if(distance > maxDistance || vPoint.Y < graphicWindow.GroundHeightField(vPoint.X, vPoint.Y, vPoint.Z).height)
					break;
			}

			return distance;
        }
        #endregion

        #region 是否投影的行走通过对象
        /// <summary>
        /// 是否投影的行走通过对象
        /// </summary>
        /// <param name = "maxDistance"> 最大距离</param>
        /// <param name = "projectPt"> 投影点</param>
        /// <param name = "projectDir"> 投影方向</param>
        /// <param name = "radiusModifier"> 半径修改器</param>
		public bool IsUnderCursor(float maxDistance, Vector3 projectPt, Vector3 projectDir, float radiusModifier)
		{
			// Tests the world-space center against a sphere whose radius is the scaled
			// ObjectRadius times radiusModifier.
			return My3DUtil.IsProjectionLineGoesThroughObject(maxDistance, this.ObjectPosition, this.ObjectRadius * radiusModifier, projectPt, projectDir);
        }
        #endregion

        #region BasicVisibleObjectSort class
        /// <summary>
		/// BasicVisibleObject排序
		/// </summary>
		public class BasicVisibleObjectSortClass : IComparer    
		{                        
			private Vector3									vProjectPt;					// 投影点
																								
			/// <summary>
			/// 初始化
			/// </summary>
			public BasicVisibleObjectSortClass(Vector3 vProjectPt)
			{
				this.vProjectPt								= vProjectPt;
			}

			// 按到物体的距离远近排序
			public int Compare(object left, object right)    
			{
				BasicVisibleObject obj1					= (BasicVisibleObject) left;
				BasicVisibleObject obj2					= (BasicVisibleObject) right;

				// Plain Euclidean distances to each object's world-space ObjectCenter; the
				// ordering puts nearer objects first.
				float distSq1							= (vProjectPt - obj1.ObjectCenter).Length();
				float distSq2							= (vProjectPt - obj2.ObjectCenter).Length();

				if(distSq1 == distSq2)
					return 0;
				else if(distSq1 < distSq2)
					return -1;
				else
					return 1;
			}
		}
		#endregion
	}
}
