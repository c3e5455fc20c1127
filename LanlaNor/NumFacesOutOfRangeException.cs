/*
 * Exception that carries a face count and a flag saying whether that count is only approximate.
 */
using System;

namespace LanlaNor
{
	public class NumFacesOutOfRangeException : Exception
	{
		public int numFaces;
		public bool roughNumber;

		public NumFacesOutOfRangeException(int numFaces, bool roughNumber)
		{
			this.numFaces = numFaces;
			this.roughNumber = roughNumber;
		}
	}
}
