/*
 * Defines a character whose mesh is spread over a frame tree. Vertex and face counts are summed
 * over every mesh container of every frame. A "last helping frame" is found by walking down bone
 * frames that carry no mesh or skin. On first start, the root frame's stored matrix can be rotated
 * so its first row points along negative Z. Before the new root matrix is stored, the direct child
 * bone frames get new stored matrices, re-expressed against that new root matrix, and only then
 * are frame matrices updated.
 */
using System;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	[CharacterAttribute("StandardObject",IsMeshObject=true,CanExportToXFile=true)]
	public class StandardCharacter:Character
	{
		public StandardCharacter():base()
		{		
			notMaintainBaseMatixOnBindingAtAll=false;
		}		
        public StandardCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName,string typeName,string characterGroupName,string characterGuid,bool isCharacterIntrinsic,string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow,bool isInDesignMode,bool isInModifying)
			:base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName,typeName,characterGroupName,characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow,isInDesignMode,isInModifying)
		{			
			notMaintainBaseMatixOnBindingAtAll=false;
		}
		public override Character Clone()
		{
			StandardCharacter standardMeshCharacter=new StandardCharacter();
			return this.Clone(standardMeshCharacter);			
		}		
		public override void GetProperties(out int numVertices,out int numFaces)
		{						
			// The out values must start at zero because the recursive overload only adds to them.
			numVertices=0;
			numFaces=0;			
			this.GetProperties(this.frameRoot,ref numVertices,ref numFaces);
		}				

		/// <summary>
		/// Walks the whole tree from the given frame: every container chained through
		/// NextContainer, then the first child, then the next sibling. For example, a root with one
		/// 100-vertex container and a child with 50- and 30-vertex containers gives 180 vertices.
		/// </summary>
		private void GetProperties(Frame frame,ref int numVertices, ref int numFaces)
		{
			for(MeshContainer mesh=frame.MeshContainer;mesh!=null;mesh=mesh.NextContainer)
			{
				numVertices+=mesh.MeshData.Mesh.NumberVertices;
				numFaces+=mesh.MeshData.Mesh.NumberFaces;
			}
            if( frame.FrameFirstChild != null )
            {
                this.GetProperties( frame.FrameFirstChild, ref numVertices, ref numFaces );
            }
            if (frame.FrameSibling != null)
            {
                this.GetProperties(frame.FrameSibling, ref numVertices, ref numFaces);
            }
		}		 
		
		protected override void SetLastHelpingFrame()
		{
			// Starts at the root, so the root stays the result when the walk below never records a
			// bone frame.
			this.lastHelpingFrame=frameRoot;
			this.SetLastHelpingFrameCascade(frameRoot);
		}
		/// <summary>
		/// A bone frame ends the walk if any later sibling is also a bone frame, or if it has a
		/// mesh or skin; otherwise it is recorded and the walk goes to its first child. A non-bone
		/// frame passes the walk to its next sibling. For example, a bone root with one bone child
		/// A, where A has no mesh and A's only child has a mesh, yields A.
		/// </summary>
		private void SetLastHelpingFrameCascade(FrameDerived frame)
		{	
			if(frame.isBoneFrame==true)
			{	
				if(frame.FrameSibling!=null)
				{
					bool canSet=false;
					// Only siblings after this frame in the chain are scanned; earlier siblings
					// are not reachable from here.
					Frame f=frame;
					while(f.FrameSibling!=null)
					{				
						if(((FrameDerived)f.FrameSibling).isBoneFrame==true)
						{
							canSet=true;
							break;
						}
						f=f.FrameSibling;
					}
					if(canSet==true)
					{
						return;
					}
				}
				if((frame.hasMesh==true)||(frame.hasSkin==true))
				{
					return;
				}
				this.lastHelpingFrame=frame;
				
				if(frame.FrameFirstChild!=null)
				{
					this.SetLastHelpingFrameCascade((FrameDerived)frame.FrameFirstChild);
				}
			}
			else
			{				
				if(frame.FrameSibling!=null)
				{
					this.SetLastHelpingFrameCascade((FrameDerived)frame.FrameSibling);
				}
			}
		}

		public override void SetRootFrameMatrixOnInitialStart(bool setPositionFrameDirToo)
		{		
			// The first row of the stored root matrix is taken as the up direction that is turned
			// onto negative Z.
			Matrix matrix=this.frameRoot.TransformMatrixPrev;

			Vector3 upVector=new Vector3(matrix.M11,matrix.M12,matrix.M13);
			upVector.Normalize();

			Vector3 rotateAxis=Vector3.Cross(upVector,new Vector3(0,0,-1));
			// Nothing changes when the direction is already parallel or opposite to negative Z:
			// the cross product is zero, or the absolute dot product is within 1e-7 of 1.
			if(rotateAxis!=Vector3.Empty&&Math.Abs(1.0f-Math.Abs(Vector3.Dot(upVector,new Vector3(0,0,-1))))>0.0000001)
			{
				float pitchAngle=My3DUtil.GetAngleBetweenTwoVectors(upVector,new Vector3(0,0,-1));			

				// The axis is brought into the matrix's local space because the rotation is
				// multiplied on the left, which in the row-vector convention applies it before the
				// existing transform.
				Vector3 rotateAxisLocal=Vector3.TransformNormal(rotateAxis,Matrix.Invert(matrix));
				matrix=Matrix.RotationAxis(rotateAxisLocal,pitchAngle)*matrix;								
				
				FrameDerived[] bonedFrames=FrameDerived.FindDirectChildBoneFrames(this.frameRoot,false);

				if((bonedFrames!=null)&&(bonedFrames.Length>0))
				{
					foreach(FrameDerived fr in bonedFrames)
					{
						// Each direct child bone frame's matrix combined up to the base is
						// multiplied by the inverse of the new root matrix. This is done before
						// the root's stored matrix is replaced further down.
						Matrix parentCombinedMatrix=FrameDerived.GetFrameCombineToBaseMarix(fr);

						Matrix parentCombinedMatrixCorrected=parentCombinedMatrix*Matrix.Invert(matrix);
						
                        // The translation is divided by the root's scale per axis; with a scale of
                        // 2 on X, an M41 of 4 becomes 2.
                        parentCombinedMatrixCorrected.M41 = parentCombinedMatrixCorrected.M41 / frameRoot.vScale.X;
                        parentCombinedMatrixCorrected.M42 = parentCombinedMatrixCorrected.M42 / frameRoot.vScale.Y;
                        parentCombinedMatrixCorrected.M43 = parentCombinedMatrixCorrected.M43 / frameRoot.vScale.Z;

						fr.TransformMatrixPrev=parentCombinedMatrixCorrected;
					}
				}
				
				this.frameRoot.TransformMatrixPrev=matrix;

				// Runs after all stored matrices are set, so the combined matrices are built from
				// the corrected values.
				this.UpdateFrameMatrices();
				
				if(this.defaultPositionFrame==this.frameRoot)
				{
					if(setPositionFrameDirToo==true)
					{
						// Assigned through the property rather than the field, and only when the
						// root already is the default position frame.
						DefaultPositionFrame=frameRoot;
					}
				}
			}
		}
	}
}
