/*
 * A Character for effect objects. CreateAnimation ignores its file argument and builds a fixed
 * two-frame bone hierarchy in code, and every frame is treated as a bone. The object's outline and
 * highlight are drawn as cube lines. ObjectCenter is simply Position, and SetOnGroundPosition
 * raises the object by ObjectRadius. RenderBegin always runs the DrawAditionalStaff hook, then
 * asks boneAction to render its effect when the object is in view and the current action step is
 * absent or visible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;


namespace LanlaNor{
	//다른 캐릭터나 지형과 상호작용(충돌 등)이 없는 이펙트용 오브젝트입니다.
	public class EffectCharacter:Character{
		/// <summary>
		/// Alpha 100 of 255 makes the white outline translucent; it is packed to an ARGB int
		/// because DrawObjectCubicLines is passed an int colour.
		/// </summary>
		private static int boundingBoxSideColor=Color.FromArgb(100, Color.White).ToArgb();
		
		#region Static Staff

		private static ArrayList devices=new ArrayList();




		/// <summary>
		/// Linear search by reference equality; -1 means the device is not in the list.
		/// </summary>
		private static int GetDeviceIndex(Microsoft.DirectX.Direct3D.Device device){
			for(int i=0;i<devices.Count;i++){
				if((Device)devices[i]==device){
					return i;
				}
			}
			return -1;
		}

		//static device 저장 배열에서 디바이스에 해당하는 오브젝트를 리턴
		private static object GetStaticDeviceObject(ArrayList objects, Microsoft.DirectX.Direct3D.Device device){
			int i = GetDeviceIndex(device);
  			// The index can be -1, or past the end when objects is shorter than devices, so both
  			// bounds are checked; a null entry also yields null.
  			if(-1<i && i<objects.Count && objects[i] != null){
    			return objects[i];
			}
  			return null;
		}


		private static void SetStaticProperties(Microsoft.DirectX.Direct3D.Device device)
		{
			//device가 존재하는지 확인
			if(EffectCharacter.GetDeviceIndex(device)==-1){

				//static device 배열에 device 추가
				devices.Add(device);

				// The handler is attached only on first registration, so each device is removed
				// once when it is disposed.
				device.Disposing+=new EventHandler(device_Disposing);
			}
		}

		private static void device_Disposing(object sender, EventArgs e){
			//static device들 분리
			Microsoft.DirectX.Direct3D.Device device=(Microsoft.DirectX.Direct3D.Device)sender;

			//static device 배열에서 device 삭제
			devices.Remove(device);
		}


		#endregion


		public override Vector3 ObjectCenter { get {return Position;}}

		public EffectCharacter():base(){}

		//Model 에서 사용됩니다
		public EffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, 
			string characterGroupName, string characterGuid , bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, 
			AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying):base(characterID, meshID, meshGUID, isMeshIntrinsic,
			characterName, typeName, characterGroupName, characterGuid , isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, 
			graphicWindow, isInDesignMode, isInModifying){
			
			renderBackFaceFirstInNoneCullMode=false;
			renderFrontFaceFirstInNoneCullMode=false;
		}


		//애니메이션 초기화
		protected override void CreateAnimation(string file){
			//mesh까지 포함하여 animation을 작성
			//Bone Frame 구성
			frameRoot=new FrameDerived();
			frameRoot.character=this;
			frameRoot.isBoneFrame=true;
			frameRoot.Name=FrameRootDefaultName;
			// The root is turned 90° about Y and the child 90° about Z; seeding
			// TransformMatrixPrev with the same matrix means the first frame sees no change
			// between previous and current transforms.
			frameRoot.TransformationMatrix=Matrix.RotationY((float)Math.PI/2.0f);
			frameRoot.TransformMatrixPrev=frameRoot.TransformationMatrix;
			
			FrameDerived boneFrame2=new FrameDerived();
			boneFrame2.character=this;
			boneFrame2.Name = "Bone_Second"; //중복되어서는 안된다
			boneFrame2.isBoneFrame = true;
			// The second frame carries an empty MeshContainerDerived, so the hierarchy has a
			// container without loading any mesh.
			boneFrame2.MeshContainer = new MeshContainerDerived();
			boneFrame2.TransformationMatrix=Matrix.RotationZ((float)Math.PI/2.0f);
			boneFrame2.TransformMatrixPrev=boneFrame2.TransformationMatrix;

			FrameDerived.AppendChild(frameRoot, boneFrame2);
			


			objectRadius=50;

			EmptyMeshContainers();

			// Bone matrices are set up only after the child is appended, so both frames are
			// included.
			SetupBoneMatrices(frameRoot);
		}

		protected override void DrawBonesAndGismos(){
			base.DrawBonesAndGismos();
			// The outline is drawn after the base gizmos, so it lies over them.
			DrawEffectObjectOutLine();
		}


		
		protected void DrawEffectObjectOutLine(){
			DrawObjectCubicLines(boundingBoxSideColor, this);
		}


		public override void DrawHighlitedGlow(Color highlightedColor){
			// Alpha 150 against 100 for the plain outline, so a highlighted object's cube lines
			// are more opaque, in the colour passed in.
			int intHighlightedColor=Color.FromArgb(150, highlightedColor).ToArgb();
			DrawObjectCubicLines(intHighlightedColor, this);
		}




		/// <summary>
		/// The incoming boneLength is ignored: the root gets 20 and every other frame gets 50.
		/// </summary>
		protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth){
			//root frame의 경우 작게 만들어 둡니다
			if(frame!=frameRoot){
				return 50f;
			}
			
			return 20f;
		}


		/// <summary>
		/// For example, boneWidth 4 gives 8 for the root and 4 for any other frame.
		/// </summary>
		protected override float SetBoneWidth(FrameDerived frame, float boneWidth){
			//root frame의 경우 크게 만들어 둡니다
			if(frame!=frameRoot){
				return boneWidth;
			}

			return boneWidth*2;
		}


		protected override  void CheckIfFrameIsBoneFrame(FrameDerived frame){
			// Any test the base class would apply is skipped.
			frame.isBoneFrame=true; //모든 Frame을 bone으로 렌더하게 합니다
		}

	
		/// <summary>
		/// After the base places the object, Y is raised by ObjectRadius; with a radius of 50, the
		/// centre ends up 50 units above the ground point.
		/// </summary>
		public override void SetOnGroundPosition(Vector3 vPos){
			base.SetOnGroundPosition(vPos);
			
			//어떤 효과든 장판 위에 그려지도록 움직입니다
			Position = Position + new Vector3(0,ObjectRadius,0);
		}


		protected override  void RenderBegin(){

			// The hook runs on every call, even when the effect is hidden or out of view.
			DrawAditionalStaff();

			//보일 경우에만 가벼운 렌더일 수행합니다; 보이지 않더라도 행성은 계속된다
			if(currentActionStep == null || (currentActionStep!= null && currentActionStep.visible)){	
				// The outer test reduces to: no current step, or a visible one.
				if(IsInView && boneAction!=null){
					boneAction.RenderEffect();
				}
			}
		}



		/// <summary>
		/// An empty hook that subclasses override to draw extra items before the effect.
		/// </summary>
		protected virtual void DrawAditionalStaff(){
		}
	}
}
