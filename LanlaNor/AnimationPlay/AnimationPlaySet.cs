using System;
using System.Collections;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// A stored play set: its guid and its top-level characters (MasterCharacterInfo).
	/// </summary>
	public class AnimationPlaySet
	{
		public string setGuid;
		public ArrayList characterInfos = new ArrayList();
	}
}
