using System;
using Microsoft.DirectX.AudioVideoPlayback;

namespace LanlaNor
{
	/// <summary>
	/// One song of the Jukebox play list.
	/// </summary>
	public class Music : Audio
	{
		public Music(string fileName) : base(fileName)
		{
		}
	}
}
