namespace LanlaNor
{
	/// <summary>
	/// CharacterNode 的摘要说明。
	/// </summary>
	public class CharacterNode : BasicNode
	{
		// Properties.
		public Character character;						
		/// <summary>
		/// Set elsewhere; the constructor only stores the character.
		/// </summary>
		public CharacterNode TopNode;		
											
		/// <summary>
		///  Initialize a new instance of the CharacterNode class.
		/// </summary>
		public CharacterNode(Character character)
		{
			this.character						= character;
		}
    }
}
