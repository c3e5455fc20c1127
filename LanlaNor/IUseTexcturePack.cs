
namespace LanlaNor
{
	/// <summary>
	/// Characters and static ObjectInstances can use these interfaces to get their texture packs.
	/// </summary>
	public interface IUseTexcturePack
	{
		/// <summary>
		/// The pack type is nested in TextureContainerCharacter, so implementers depend on that
		/// class.
		/// </summary>
		void SetTexturePack(TextureContainerCharacter.TexturePack txPack);
	}
}
