/*
 * Exception that carries a vertex count and a flag saying whether that count is only approximate.
 */
using System;

namespace LanlaNor
{
	public class NumVerticesOutOfRangeException : Exception
	{
		public int numVertieces;
		public bool roughNumber;

		public NumVerticesOutOfRangeException(int numVertieces, bool roughNumber)
		{
			this.numVertieces = numVertieces;
			this.roughNumber = roughNumber;
		}
	}
}
