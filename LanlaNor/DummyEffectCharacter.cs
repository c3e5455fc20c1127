namespace LanlaNor{
	[CharacterAttribute("DummyObject", IsEffectObject = true, IsPlayVisible = false, CanHaveMultipleSkin = false)]
	public class DummyEffectCharacter:EffectCharacter{

		public DummyEffectCharacter():base(){}

		//Model 에서 사용됩니다
		public DummyEffectCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, 
			string characterGroupName, string characterGuid , bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, 
			AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying):base(characterID, meshID, meshGUID, isMeshIntrinsic,
			characterName, typeName, characterGroupName, characterGuid , isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, 
			graphicWindow, isInDesignMode, isInModifying){
		}

		public override Character Clone(){
			// The parameterless constructor gives the base Clone a target of this runtime type, so
			// the copy stays a DummyEffectCharacter.
			DummyEffectCharacter character=new DummyEffectCharacter();
			return Clone(character);
		}

		public override void Render(){
			if(!renderSolidMaterials){
				base.Render();
			}
		}
	}
}
