/*
 * Draws a mesh-based swing arrow for a bone and tests whether a picking ray hits it.
 * InitializeDeviceObjects loads one mesh into static vertex and index arrays that every arrow
 * shares. Render and isUnderCursor both build the same world transform: a length scale on X, a
 * uniform size scale, then matrix times parentMatrix with its axis rows normalized. Render
 * computes lengthScale from the on-screen size at the parent's position, and isUnderCursor reuses
 * the value from the last Render, so picking follows drawing. SetScale fixes the size factors, and
 * the selected flag picks the material.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace LanlaNor
{
	public partial class BoneSwingArrow
	{
		/// <summary>
		/// Static, so the first successful InitializeDeviceObjects fills them for every arrow, and
		/// Render draws from them.
		/// </summary>
		private static CustomVertex.PositionNormal[] verts = null;
		private static short[] indices;
		private BaseGraphicWindow graphicWindow;
		private Device device
		{
			get{ return graphicWindow.device;}
		}

		/// <summary>
		/// The setter normalizes the three axis rows, which removes any scale from the parent but
		/// keeps its rotation and its translation row. GetGismoWorldSpaceHalfSize reads that
		/// translation row as the arrow's position.
		/// </summary>
		private Matrix parentMatrix;
		public Matrix ParentMatrix
		{
			get{ return parentMatrix;}
			set{
				parentMatrix = value;
				Vector3 t0 = new Vector3(parentMatrix.M11, parentMatrix.M12, parentMatrix.M13);
				Vector3 t1 = new Vector3(parentMatrix.M21, parentMatrix.M22, parentMatrix.M23);
				Vector3 t2 = new Vector3(parentMatrix.M31, parentMatrix.M32, parentMatrix.M33);
				t0.Normalize();
				t1.Normalize();
				t2.Normalize();
				parentMatrix.M11 = t0.X;
				parentMatrix.M12 = t0.Y;
				parentMatrix.M13 = t0.Z;

				parentMatrix.M21 = t1.X;
				parentMatrix.M22 = t1.Y;
				parentMatrix.M23 = t1.Z;

				parentMatrix.M31 = t2.X;
				parentMatrix.M32 = t2.Y;
				parentMatrix.M33 = t2.Z;
			}
		}
		/// <summary>
		/// Applied before parentMatrix, so the world is matrix*parentMatrix, and its axis rows are
		/// normalized again in Render and isUnderCursor.
		/// </summary>
		public Matrix matrix;
		private float scale;
		/// <summary>
		/// Written by each Render and read by isUnderCursor, so a hit test uses the length the
		/// arrow was last drawn at.
		/// </summary>
		private float lengthScale;
		private float lengthAfterSizeScale;

		public bool isSelectedFrameSetForSwingSpinOp = false;

		private SurfaceTriangle[] triangleList;
		private Vector3 arrowCenterPt;
		private float arrowRadius;
		/// <summary>
		/// Picks the material in Render: selectedMaterial when true, unSelectedMaterialSwingSpinSet
		/// otherwise.
		/// </summary>
		private bool selected = false;
		private Material selectedMaterial;
		private Material unSelectedMaterialSwingSpinSet;

		/// <summary>
		/// Highlighted in yellow when selected, grey otherwise, at the default bone size 0.9.
		/// </summary>
		public BoneSwingArrow(BaseGraphicWindow graphicWindow)
		{
			this.graphicWindow = graphicWindow;
			selectedMaterial.Diffuse = Color.Yellow;
			selectedMaterial.Ambient = selectedMaterial.Diffuse;
			unSelectedMaterialSwingSpinSet.Diffuse = Color.Gray;
			unSelectedMaterialSwingSpinSet.Ambient = unSelectedMaterialSwingSpinSet.Diffuse;
			parentMatrix = Matrix.Identity;
			matrix = Matrix.Identity;
			// With boneSize 0.9, scale becomes 1 and lengthAfterSizeScale becomes 8 before any
			// caller sets a size.
			SetScale(0.9f, 0);
		}

		/// <summary>
		/// Runs the first constructor, then replaces only the unselected colour, so the selected
		/// colour stays yellow.
		/// </summary>
		public BoneSwingArrow(BaseGraphicWindow graphicWindow, Color materialColor):this(graphicWindow)
		{
			unSelectedMaterialSwingSpinSet.Diffuse = materialColor;
			unSelectedMaterialSwingSpinSet.Ambient = unSelectedMaterialSwingSpinSet.Diffuse;
		}

		public void InitializeDeviceObjects(Device device)
		{
			// Because verts is static, only the first call for any arrow loads the file, and later
			// calls return at once.
			if(verts == null)
			{
				try
				{
					Mesh mesh = Mesh.FromFile(Application.StartupPath + "\\Media\\AnimationDesign\\swingArrow.x", MeshFlags.Managed, graphicWindow.device);
					// Vertices are read in position-normal-texture layout, and only position and
					// normal are copied, which matches the PositionNormal arrays passed to
					// DrawIndexedUserPrimitives.
					CustomVertex.PositionNormalTextured[] verticesFileFormat = (CustomVertex.PositionNormalTextured[])mesh.LockVertexBuffer(typeof(CustomVertex.PositionNormalTextured), 0, mesh.NumberVertices);
					mesh.UnlockVertexBuffer();
					verts = new CustomVertex.PositionNormal[verticesFileFormat.Length];
					for(int i=0; i<verticesFileFormat.Length; i++)
					{
						verts[i].SetPosition(verticesFileFormat[i].GetPosition());
						verts[i].SetNormal(verticesFileFormat[i].GetNormal());
					}

					// Three 16-bit indices per face are read, so indices.Length/3 in Render equals
					// the face count.
					short[] verticesIndicesFileFormat = (short[])mesh.LockIndexBuffer(typeof(short), 0, mesh.NumberFaces*3);
					mesh.UnlockIndexBuffer();
					indices = new short[verticesIndicesFileFormat.Length];
					for(int i=0; i<verticesIndicesFileFormat.Length; i++)
					{
						indices[i] = verticesIndicesFileFormat[i];
					}
					mesh.Dispose();

				}catch
				{
					// Any failure while loading or copying shows this message and ends the
					// application.
					MessageBox.Show("Failed to initialize arrow object");
					Application.Exit();
				}
			}
		}
		public void SetScale(float boneSize, float boneLength)
		{
			// For example, boneSize 1.8 gives scale 2, and 0.9 gives 1.
			scale = boneSize/0.9f;	// default 0.9 is the actual total width, when boneSize is default value  0.9f

			float desiredTotalLengthBeforeScale = 8;
			// For example, scale 2 gives 16.
			lengthAfterSizeScale = desiredTotalLengthBeforeScale*scale;
		}

		public bool isUnderCursor(Vector3 projectPt, Vector3 projectDir)
		{
			// Rebuilds the same normalized transform Render uses, so the ray is tested against the
			// shape as drawn.
			Matrix invMatrix = matrix*parentMatrix;
			Vector3 t0 = new Vector3(invMatrix.M11, invMatrix.M12, invMatrix.M13);
			Vector3 t1 = new Vector3(invMatrix.M21, invMatrix.M22, invMatrix.M23);
			Vector3 t2 = new Vector3(invMatrix.M31, invMatrix.M32, invMatrix.M33);
			t0.Normalize();
			t1.Normalize();
			t2.Normalize();
			invMatrix.M11 = t0.X;
			invMatrix.M12 = t0.Y;
			invMatrix.M13 = t0.Z;

			invMatrix.M21 = t1.X;
			invMatrix.M22 = t1.Y;
			invMatrix.M23 = t1.Z;

			invMatrix.M31 = t2.X;
			invMatrix.M32 = t2.Y;
			invMatrix.M33 = t2.Z;
			// Inverting the full world transform maps the ray into the mesh's own space. The
			// Vector3 arguments are structs, so the caller's values are not changed.
			invMatrix = Matrix.Invert(Matrix.Scaling(lengthScale, 1,1)* Matrix.Scaling(scale, scale, scale)* invMatrix);
			projectPt.TransformCoordinate(invMatrix);
			projectDir.TransformNormal(invMatrix);
			projectDir.Normalize();

			// check with approximate bounding sphere first
			if(!My3DUtil.IsProjectionLineGoesThroughObject(-1, arrowCenterPt, arrowRadius, projectPt, projectDir))
			{
				return false;
			}

			// dont choose if direction is pointing to the behind of the ball
			if(Vector3.Dot(projectDir, arrowCenterPt-projectPt)<0)
			{
				return false;
			}

			// check with actual triangle shape
			for(int i=0; i<triangleList.Length; i++)
			{
				Vector3 t10 = projectPt-triangleList[i].vPt0;
				Vector3 t11 = projectPt-triangleList[i].vPt1;
				Vector3 t12 = projectPt-triangleList[i].vPt2;

				Vector3 n0 = Vector3.Cross(t10, t11);
				n0.Normalize();
				Vector3 n1 = Vector3.Cross(t11, t12);
				n1.Normalize();
				Vector3 n2 = Vector3.Cross(t12, t10);
				n2.Normalize();

				// Which side of the triangle's plane the origin lies on flips the sign the three
				// edge tests must have, so hits are found from either face.
				bool isPositive = Vector3.Dot(projectPt-triangleList[i].vCenterPt, triangleList[i].vNormal)>0;
				if(isPositive)
				{
					if(Vector3.Dot(projectDir, n0) >0
						|| Vector3.Dot(projectDir, n1)>0
						|| Vector3.Dot(projectDir, n2)>0)
					{
						continue; // this triangle is not it...
					}
					else
					{
						return true; // found it
					}
				}
				else
				{
					if(Vector3.Dot(projectDir, n0) <0
						|| Vector3.Dot(projectDir, n1)<0
						|| Vector3.Dot(projectDir, n2)<0)
					{
						continue; // this triangle is not it...
					}
					else
					{
						return true; // found it
					}
				}
			}
			// did not find the matched triangle
			return false;
		}

		public void MakeSelectedLooking()
		{
			selected = true;
		}
		public void MakeUnSelectedLooking()
		{
			selected = false;
		}
		public void Render()
		{
			if(!canRender)
				return;

			// Clearing depth first lets the arrow draw over geometry already on screen.
			graphicWindow.ClearZBuffer();
			// Fill and cull modes are saved here and restored at the end, so later drawing keeps
			// its own settings.
			FillMode originalFillMode = device.RenderState.FillMode;
			Cull originalCullMode = device.RenderState.CullMode;
			
			device.RenderState.FillMode = FillMode.Solid;			

			Matrix theInvMatrix = matrix*parentMatrix;

			Vector3 t0 = new Vector3(theInvMatrix.M11, theInvMatrix.M12, theInvMatrix.M13);
			Vector3 t1 = new Vector3(theInvMatrix.M21, theInvMatrix.M22, theInvMatrix.M23);
			Vector3 t2 = new Vector3(theInvMatrix.M31, theInvMatrix.M32, theInvMatrix.M33);
			t0.Normalize();
			t1.Normalize();
			t2.Normalize();
			theInvMatrix.M11 = t0.X;
			theInvMatrix.M12 = t0.Y;
			theInvMatrix.M13 = t0.Z;

			theInvMatrix.M21 = t1.X;
			theInvMatrix.M22 = t1.Y;
			theInvMatrix.M23 = t1.Z;

			theInvMatrix.M31 = t2.X;
			theInvMatrix.M32 = t2.Y;
			theInvMatrix.M33 = t2.Z;
			
			float xPosHalfSizeInWorld = GetGismoWorldSpaceHalfSize();
			// The X factor lengthScale*scale reduces to halfSize/8 whatever the bone size. For
			// example, boneSize 1.8 and halfSize 4 give lengthScale 4/16 = 0.25, and 0.25*2 = 0.5
			// = 4/8. Y and Z still follow scale.
			lengthScale = xPosHalfSizeInWorld/lengthAfterSizeScale;

			// With no culling, both faces of each triangle draw.
			device.RenderState.CullMode = Cull.None;

			device.Transform.World =  Matrix.Scaling(lengthScale, 1, 1)* Matrix.Scaling(scale, scale, scale) * theInvMatrix;
			// Clearing the texture leaves only the material colour to shade the arrow.
			graphicWindow.device.SetTexture(0, null);
			if(selected)
			{
				this.graphicWindow.device.Material = selectedMaterial;
			}
			else
			{
				this.graphicWindow.device.Material = unSelectedMaterialSwingSpinSet;
			}
			graphicWindow.device.DrawIndexedUserPrimitives(PrimitiveType.TriangleList, 0, verts.Length, indices.Length/3, indices,true, verts);

			device.RenderState.FillMode = originalFillMode;
			device.RenderState.CullMode = originalCullMode;
		}
		public bool canRender = false;
		private float GetGismoWorldSpaceHalfSize()
		{
			// The parent's translation row gives the point whose on-screen size sets the arrow
			// length.
			return My3DUtil.GetGismoWroldSpaceHalfSizeStatic(graphicWindow, new Vector3(parentMatrix.M41, parentMatrix.M42, parentMatrix.M43), new Vector2(28, 0));
		}

		public void Dispose()
		{
		}
	}
}
