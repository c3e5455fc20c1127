/*
 * Base for a placed 3D object: a base matrix of rotation and translation, kept apart from a
 * uniform scale, from which world matrix, position, direction, center and radius are derived. The
 * BaseMatrix and Position setters and OrientDirection call UpdateFrameMatrices, an empty virtual
 * hook that subclasses can fill. Visibility tests compare the object and its shadow with the
 * graphic window's eye point, look direction, view angle, near plane and distance limits; design
 * mode makes IsInView true. Also supplies ground probing along a ray, a nearest-first comparer,
 * and a ray test for picking.
 */
using System;
using System.Collections.Generic;

namespace LanlaNor
{
	using System;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;
	using Microsoft.DirectX.DirectInput;

	using System.Windows.Forms;
	public  class BasicVisibleObjectAircraft
	{
		public BaseGraphicWindow graphicWindow;
		protected Vector3 objectDirection;
		public Vector3 objectCenter;
		public float objectRadius;
		
		//---- 
		protected float scale;
		protected Matrix baseMatrix;
		
		public bool isSelectedForPosShifting;
		public bool isShiftingToNewPosition;

		public bool isUpdatingFrameMatrixces;
		
		public Vector3 vPtToShiftTo;
		public Vector3 position;   
		
		private bool isInView;
		protected float maxVisibleDistanceToEye; 
		protected float maxShadowVisibleDistanceToEye;
		public float maxShadowDistance;
		
		protected bool isInDesignMode = false;
		
		public virtual  float Scale
		{
			get {return scale;}
			set {scale= value;}
		}
		public Matrix BaseMatrix 
		{
			get {return baseMatrix;}
			set {baseMatrix = value; UpdateFrameMatrices(); }
		}
		
		public virtual Matrix Matrix
		{
			// Scale is applied first, then the base rotation and translation.
			get { return Matrix.Scaling(Scale, Scale, Scale) * baseMatrix; }
			set 
			{ 
				// Recovers the scale as the length of the transformed X axis and strips it from
				// the base, e.g. Scaling(2)*R*T gives 2 and R*T; unlike BaseMatrix, this setter
				// does not call UpdateFrameMatrices.
				Vector3 v = new Vector3(1,0,0);
				v.TransformNormal(value);
				Scale = v.Length();
				baseMatrix = Matrix.Invert( Matrix.Scaling(Scale, Scale, Scale) ) * value;
			}
		}
		public Vector3 Direction
		{
			get
			{
				// TransformNormal ignores translation, so this is the local direction turned by
				// the base rotation only; the setter stores the local-space direction.
				Vector3 dir = Vector3.TransformNormal(objectDirection, baseMatrix);  
				dir.Normalize();
				return dir;
			}
			set 
			{ 
				objectDirection = value;
			}
		}
		
		public virtual Vector3 Position
		{
			// Read from the base matrix's translation row, which is separate from the public
			// position field that IsShadowInView uses.
			get {return new Vector3( baseMatrix.M41, baseMatrix.M42, baseMatrix.M43);}
			set
			{
				baseMatrix.M41 = value.X;
				baseMatrix.M42 = value.Y;
				baseMatrix.M43 = value.Z;
				UpdateFrameMatrices();
			}
		}
		public virtual Vector3 ObjectCenter
		{
			get {return Vector3.TransformCoordinate(objectCenter, Matrix);}
			set {objectCenter = value;}
		}
		public virtual float ObjectRadius
		{
			get{return Scale * objectRadius;}
			set{objectRadius = value;}
		}
		
		public virtual  bool IsInDesignMode
		{
			get{return isInDesignMode;}
			set{isInDesignMode = value;}
		}
		protected void OrientDirection(Vector3 orientDir)
		{
			// A zero vector leaves the orientation unchanged.
			if (orientDir == Vector3.Empty)
				return;
			// The target is moved into local space and flattened to horizontal, so only a turn
			// about Y is computed.
			orientDir.TransformNormal(Matrix.Invert(baseMatrix));
			orientDir.Y = 0;
			Vector3 upDir = new Vector3(0,1,0);
			float angle = My3DUtil.GetAngleBetweenTwoVectors(objectDirection, orientDir, upDir);
			Matrix matOrient = Matrix.RotationAxis(upDir, angle );
			// Multiplying on the left applies the turn in the object's local frame, before the
			// existing rotation and translation.
			baseMatrix = matOrient * baseMatrix;
			UpdateFrameMatrices();
		}
		
		public virtual void UpdateFrameMatrices()
		{
		}
		
		protected virtual bool IsInView
		{
			get
			{
				if (! isInDesignMode)
				{
					Vector3 posVector;
					posVector = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
					posVector.Normalize();
					Vector3 objPos = this.Position - graphicWindow.vEyePt;
					if (objPos.Length() > maxVisibleDistanceToEye)
						return false;
					float angle = My3DUtil.GetAngleBetweenTwoVectors( objPos, posVector, 
						My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(objPos,posVector));
					if (angle > graphicWindow.eyeViewAngle)
						return false;
					// Depth along the view direction; objects behind the eye or nearer than the
					// near plane give a smaller value and are culled.
					float distance = Vector3.Dot(objPos, posVector);
					if ( distance < graphicWindow.nearViewPlanePos)
						return false;
					return true;
				}
				else
					return true;
			}
		}
		
		protected bool IsShadowInView( ) 
		{
			// Beyond the distance limit the shadow is hidden; outside the view angle it is hidden
			// only when farther than 5000.
			Vector3 objPos = position - graphicWindow.vEyePt;
			if (objPos.Length() > maxShadowVisibleDistanceToEye)
				return false;
			Vector3 vEyeDir = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;			
			vEyeDir.Normalize();
			float angle = My3DUtil.GetAngleBetweenTwoVectors( objPos, vEyeDir, 
				My3DUtil.GetUnitVectorFromTwoVectorsByMultyPlying(objPos,vEyeDir));
			if (angle > graphicWindow.eyeViewAngle && objPos.Length() > 5000)
				return false;
			return true;
		}
		protected float CheckRoughToGroundDistance(Vector3 startPoint, Vector3 direction, float maxDistance, float increament)
		{
			// Steps from one increment past the start until beyond maxDistance or below ground,
			// e.g. step 100 with max 250 samples 100, 200 and 300 and returns 300 if no ground is
			// met.
			float distance = 0;
			Vector3 pt = new Vector3(0,0,0);
			do
			{
				distance += increament;
				pt = startPoint + distance * direction;
			}
			while (distance <= maxDistance  && 
				pt.Y >= graphicWindow.GroundHeightField( pt.X, pt.Y, pt.Z).height);
			return distance;
		}
		
		public class BasicVisibleObjectSortClass : System.Collections.IComparer {
		        private Vector3 vProjectPt;
			    public BasicVisibleObjectSortClass(Vector3 vProjectPt)
				{
					this.vProjectPt = vProjectPt;
				}
		        public int Compare(object left, object right) {
		            // Sorts ascending by distance from vProjectPt to each object's center, nearest
		            // first; items must be BasicVisibleObject, not this class.
		            BasicVisibleObject leftO = (BasicVisibleObject) left;
		            BasicVisibleObject rightO = (BasicVisibleObject) right;
		            float leftLength = (vProjectPt - leftO.ObjectCenter).Length();
		            float rightLength = (vProjectPt - rightO.ObjectCenter).Length();
		            if (leftLength == rightLength)
		                return 0;
					
		            if (leftLength < rightLength)
		                return -1;
		            else
		                return 1;
		        }
		    }
		
		public bool IsUnderCursor(float maxDistance, Vector3 projectPt, Vector3 projectDir, float radiusModifier )
		{
			// radiusModifier widens or narrows the picking sphere around the scaled object radius.
			return My3DUtil.IsProjectionLineGoesThroughObject(maxDistance, ObjectCenter, ObjectRadius * radiusModifier , projectPt, projectDir);
		}
	}
	
}
