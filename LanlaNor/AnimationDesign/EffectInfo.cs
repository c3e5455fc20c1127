using System;
using Microsoft.DirectX.DirectSound;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// One DirectSound effect of a sound buffer: its description, its parameters
	/// (EffectsChorus, EffectsEcho, ...) and the effect object the buffer gave back for it.
	/// </summary>
	public class EffectInfo
	{
		public EffectDescription description;
		public object EffectSettings;
		public object Effect;
	}
}
