/*
 * A particle effect object that draws textured quads with a shared flame/smoke effect file. The
 * effect and the default texture are static and kept per device. They are built the first time
 * InitializeCharacter meets a device and released when that device is disposed. Each instance owns
 * a dynamic vertex buffer of four vertices per particle, made in InitializeDeviceObjects, or in
 * Clone for copies. RenderParticleEffect fetches the effect, its technique handles and the default
 * textures on first use. It then picks a texture and technique by isFlameStyle and draws each
 * particle as a two-triangle strip, using the first child frame's combined transform.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using LanlaNor;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor {
	public class ParticleEffectCharacter:EffectCharacter{

		//1000개의 파티플을 1회 렌더 개산
		//스태틱으로 할당해 두어야할 리소스들
		private static EffectContainer effectContainer;
		
		//default texture 
		public static GeneralTextureContainer defaultTextureContainer;

		//static device
		private static ArrayList devices;

		/// <summary>
		/// Runs once before first use; it only records file paths and technique names, because
		/// device objects are built per device in SetStaticProperties.
		/// </summary>
		static ParticleEffectCharacter(){
			string effectFile="Media\\Character\\Effects\\Particle.fx";
			// These names must match the strings later passed to GetEffectHandle in
			// RenderParticleEffect.
			string[] techniqueNames=new string[2];
			techniqueNames[0]="TFlame";
			techniqueNames[1]="TSmoke";
			effectContainer=new EffectContainer(effectFile, techniqueNames);
			defaultTextureContainer=new GeneralTextureContainer("Media\\Particle\\Particle.bmp");
			devices=new ArrayList();
		}

		/// <summary>
		/// This class keeps its own device list, because EffectCharacter's static members are
		/// private.
		/// </summary>
		private static int GetDeviceIndex(Device device){
			for(int i=0;i<devices.Count;i++){
				if((Device)devices[i]==device){
					return i;
				}
			}
			return -1;
		}
		//static device 저장 배열에서 디바이스에 해당하는 오브젝트를 리턴
		private static object GetStaticDeviceObject(ArrayList objects, Device device){
			int i = GetDeviceIndex(device);
  			// The bounds and null checks mirror EffectCharacter: out-of-range or empty slots
  			// return null.
  			if(-1<i && i<objects.Count && objects[i] != null){
    			return objects[i];
			}
  			return null;
		}
		/// <summary>
		/// A device's effect and default texture are built only when it is first registered, so
		/// repeated calls for the same device cost one list search.
		/// </summary>
		private static void SetStaticProperties(Device device)
		{
			//device가 존재하는지 확인
			if(ParticleEffectCharacter.GetDeviceIndex(device)==-1){

				//static device 배열에 device 추가
				devices.Add(device);

				device.Disposing+=new EventHandler(device_Disposing);

				//Effect File을 Load 합니다
				effectContainer.BuildEffect(device);

				//default texture
				defaultTextureContainer.BuildTexture(device);
			}
		}
		private static void device_Disposing(object sender, EventArgs e){
			//static device들 분리
			Device device=(Device)sender;

			// Device-bound resources are released before the device leaves the list, so a later
			// InitializeCharacter on a new device builds them again.
			effectContainer.DeleteEffect(device);
			defaultTextureContainer.DeleteTexture(device);

			//static device 배열에서 device 삭제
			devices.Remove(device);
		}


		//개별 인스턴스 변수
		Microsoft.DirectX.Direct3D.Effect effect;
		/// <summary>
		/// Cached per instance from effectContainer on the first RenderParticleEffect call.
		/// </summary>
		EffectHandle effectHandleFlame, effectHandleSmoke;
		public Microsoft.DirectX.Direct3D.Texture defaultNormalTexture; //diffuseNormal
		public Microsoft.DirectX.Direct3D.Texture defaultAlphaedTexture; //diffuseAlphaed
		
		public VertexBuffer particleVertexBuffer;
		public CustomVertex.PositionColoredTextured[] particleVerts;

		/// <summary>
		/// Read in InitializeDeviceObjects, so changing it afterwards does not resize the vertex
		/// array or buffer.
		/// </summary>
		public int numParticles = 1000;


		//최초 로딩할 때만 사용됩니다
		public ParticleEffectCharacter():base(){}


		//Model에서 로딩할 때만 사용됩니다
		public ParticleEffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, 
			string characterGroupName, string characterGuid , bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, 
			AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying):
			base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, 
			characterGroupName, characterGuid , isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName,
			graphicWindow, isInDesignMode, isInModifying){
		}

		public override bool InitializeCharacter(Device device){
			// Static setup for this device happens before the base initialization runs.
			if(ParticleEffectCharacter.GetDeviceIndex(device)==-1){
				
				//Static 초기화
				ParticleEffectCharacter.SetStaticProperties(device);
			}

			//super's InitailizeCharacter
			return base.InitializeCharacter(device);
		}

		/// <summary>
		/// The copy gets a fresh array of the same length, not a copy of the vertex contents, and a
		/// new buffer on this instance's device.
		/// </summary>
		protected override Character Clone(Character character){
			//clone other static objects -device에 Generic한 unmanaged resource들 생성
			((ParticleEffectCharacter)character).particleVerts=new CustomVertex.PositionColoredTextured[this.particleVerts.Length];
			
			//CreateRenderStaff 전에 아래 vertexBuffer가 먼저 생성되어야한다
			((ParticleEffectCharacter)character).particleVertexBuffer=new VertexBuffer(typeof(CustomVertex.PositionColoredTextured), particleVerts.Length  , device , Usage.Dynamic | Usage.WriteOnly  , CustomVertex.PositionColoredTextured.Format   , Pool.Default);
			
			return base.Clone(character);
		}


		
		/// <summary>
		/// With the default 1000 particles, the array and buffer each hold 4000 vertices.
		/// </summary>
		protected override void InitializeDeviceObjects(Device device){
			base.InitializeDeviceObjects(device);

			//particle 한개당 vertex=4
			particleVerts=new CustomVertex.PositionColoredTextured[4*numParticles];

			// A dynamic, write-only buffer in the default pool, sized to match particleVerts one
			// vertex for one vertex.
			particleVertexBuffer = new VertexBuffer(typeof(CustomVertex.PositionColoredTextured), particleVerts.Length  , this.device , Usage.Dynamic | Usage.WriteOnly  , CustomVertex.PositionColoredTextured.Format   , Pool.Default);
		}


		
		/// <summary>
		/// Null means no action or no effect object is attached, so no texture pack is available.
		/// </summary>
		protected override TextureContainerCharacter.TexturePack GetParticleTexturePack(){
			if(boneAction!=null && boneAction.effectObject!=null){
				return boneAction.effectObject.GetParticleTexturePack();
			}
			return null;
		}

		public void RenderParticleEffect(int numOfParticles, TextureContainerCharacter.TexturePack texturePack, bool isFlameStyle){

			// Lazy fetch: it repeats on every call until an effect is obtained, because effect
			// stays null until then.
			if(effect==null){
				effect = effectContainer.GetEffect(device);
				effectHandleFlame = effectContainer.GetEffectHandle("TFlame", device);
				effectHandleSmoke = effectContainer.GetEffectHandle("TSmoke", device);
				defaultNormalTexture=defaultTextureContainer.GetTexture(device, true);
				defaultAlphaedTexture=defaultTextureContainer.GetTexture(device, false);

				// Nothing is drawn if the container has no effect for this device; the next call
				// tries again.
				if(effect==null){
					return;
				}
			}


			/////////////////////////////////////////
			//Start from frameRoot.TransformedTransformation
			FrameDerived nextFrame;
			// With EffectCharacter's hierarchy this is the Z-rotated second frame; the root is
			// used only if it has no child.
			nextFrame = (frameRoot.FrameFirstChild!=null)? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;

			device.SetStreamSource(0, particleVertexBuffer, 0);
			device.VertexFormat=CustomVertex.PositionColoredTextured.Format;

			device.Transform.World=nextFrame.CombinedTransformationMatrix;

			// The cull mode is set here and not restored at the end.
			device.RenderState.CullMode = Cull.CounterClockwise;
			
			Texture texture;
			// A missing or disposed pack falls back to the defaults: the flame style uses the
			// texture fetched with true, and smoke uses the one fetched with false.
			if(texturePack!=null && texturePack.disposed==false){
				texture=texturePack.GetTexture(isFlameStyle);
			}
			else{
				if(isFlameStyle){
					texture=defaultNormalTexture;
				}
				else{
					texture=defaultAlphaedTexture;
				}
			}
			

			// Depth writes are off while particles draw and are switched back on at both exits,
			// the failure path and the end.
			device.RenderState.ZBufferWriteEnable=false;
			//set Effect Valuse
			try{
				effect.SetValue("TEXTURE", texture);
			}
			catch{
				//어떨 땐 안된다
				effect=null;
				effectContainer.BuildEffect(device);
				device.RenderState.ZBufferWriteEnable=true;
				return;
			}
			if(isFlameStyle){
				effect.Technique=effectHandleFlame;
			}
			else{
				effect.Technique=effectHandleSmoke;
			}
			

			//draw
			effect.Begin(0);
			// Only pass 0 is run.
			for(int i=0; i<1; i++){
				effect.Pass(i);

				//Draw
				for(int j=0; j<numOfParticles; j++){
					// Particle j uses vertices j*4 to j*4+3; for example, particle 3 uses 12 to
					// 15. numOfParticles must stay at or below numParticles to remain inside the
					// buffer.
					device.DrawPrimitives(PrimitiveType.TriangleStrip, j*4,2);
				}
			}
			effect.End();
			device.RenderState.ZBufferWriteEnable=true;
		}
	}
}
