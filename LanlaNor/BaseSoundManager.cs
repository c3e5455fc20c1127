using System.IO;
using System.Collections;

using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;

namespace LanlaNor
{
	/// <summary>
	/// Interfaces with the sound system.
	/// </summary>
	/// 
	public class BaseSoundManager
	{
		#region Constants and Variables
		/// <summary>
		/// Used to play the sound files.
		/// </summary>
		public Device soundDevice = new Device();
		#endregion

		#region Methods
		#region Public Methods
		#region Virtual Methods
		/// <summary>
		/// Play the sounds from the character that need to be played at this time.
		/// </summary>
		/// <param name="character"></param>
		/// <param name="actualBoneAction"></param>
		/// <param name="animationTimePos"></param>
		/// <param name="secondsPerTimeScale"></param>
		/// <param name="matView"></param>
		/// 
		public virtual void Play(
			Character		character,
			BoneAction		actualBoneAction,
			float			animationTimePos,
			float			secondsPerTimeScale,
			Matrix			matView)
		{
		}

		/// <summary>
		/// Converts soundStream to a SecondaryBuffer, typically adding it to a sound manager list
		/// to handle its disposal.
		/// </summary>
		/// <param name="soundStream"></param>
		/// <returns></returns>
		public virtual SecondaryBuffer CreateSoundBufferFromMemoryStream(MemoryStream soundStream, ArrayList effectInfos)
		{
			// The base plays nothing and builds no buffer, so callers must handle a null result. A
			// subclass that returns buffers takes on their disposal, because this Dispose releases
			// nothing.
			return null;
		}

		/// <summary>
		/// Dispose of things here.
		/// </summary>
		public virtual void Dispose()
		{
		}
		#endregion
		#endregion
		#endregion
	}
}
