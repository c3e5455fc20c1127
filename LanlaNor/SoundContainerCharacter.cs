/*
 * Character subclass that holds a sound file as raw bytes. Its attribute marks it as a sound
 * container with IsPlayVisible false. It loads no mesh: CreateAnimation builds only a bare root
 * frame, and Dispose has nothing to release.
 */
namespace LanlaNor
{
	[CharacterAttribute("SoundContainerObject", IsSoundContainerObject=true, IsPlayVisible=false)]
	public class SoundContainerCharacter : Character
	{
		public byte[] soundFileBytes;

		public SoundContainerCharacter(int characterID,int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying) : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
		{
		}

		/// <summary>
		/// Ignores file. The identity transform is also copied into TransformMatrixPrev so both
		/// start out equal.
		/// </summary>
		protected override void CreateAnimation(string file)
		{
			this.frameRoot = new FrameDerived();
			this.frameRoot.character = this;
			this.frameRoot.isBoneFrame = true;
			this.frameRoot.Name = Character.FrameRootDefaultName;
			this.frameRoot.TransformationMatrix = Microsoft.DirectX.Matrix.Identity;
			this.frameRoot.TransformMatrixPrev = this.frameRoot.TransformationMatrix;
		}

		public override void Dispose()
		{
		}
	}
}
