using System;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Serialized record read by Floor.CheckCharacterStates.
	/// </summary>
	[Serializable]
	public class PointStaff
	{
		public char myChar;
		public string str1;
		public int Length;
		public int width;
		public char[] backGroundType;
		public char[] fontName;
	}
}
