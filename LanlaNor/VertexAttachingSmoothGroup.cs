/*
 * Pairs a vertex smooth group with the polygons that belong to it, using the same array helpers as
 * VertexAttachingGroup. Additions and removals replace polys with a new array, matching is by
 * reference, and duplicates are kept on add. Clone is shallow: it shares the smooth group and the
 * polygon objects under a new array.
 */
using System;

namespace LanlaNor
{
	public class VertexAttachingSmoothGroup
	{
		public VertexSmoothGroup vertexSmoothGroup = null;
		public BasePolygon[] polys = new BasePolygon[0];

		/// <summary>
		/// A null list yields an empty array; an element of any other type throws on the cast.
		/// </summary>
		public static LanlaNor.VertexAttachingSmoothGroup[] Convert(System.Collections.ArrayList vasgs)
		{
			if (vasgs == null)
			{
				vasgs = new System.Collections.ArrayList();
			}
			VertexAttachingSmoothGroup[] retVal = new VertexAttachingSmoothGroup[vasgs.Count];
			for (int i = 0; i < vasgs.Count; i++)
			{
				retVal[i] = (VertexAttachingSmoothGroup)vasgs[i];
			}
			return retVal;
		}

		/// <summary>
		/// A null array yields an empty list.
		/// </summary>
		public static System.Collections.ArrayList Convert(VertexAttachingSmoothGroup[] vasgs)
		{
			if (vasgs == null)
			{
				vasgs = new VertexAttachingSmoothGroup[0];
			}
			System.Collections.ArrayList retVal = new System.Collections.ArrayList();
			foreach (VertexAttachingSmoothGroup vasg in vasgs)
			{
				retVal.Add(vasg);
			}
			return retVal;
		}

		/// <summary>
		/// Reference match; IndexOf below returns the first matching position or -1.
		/// </summary>
		public static bool Contains(VertexAttachingSmoothGroup vasg, VertexAttachingSmoothGroup[] vasgs)
		{
			for (int i = 0; i < vasgs.Length; i++)
			{
				if (vasgs[i] == vasg)
				{
					return true;
				}
			}
			return false;
		}

		public static int IndexOf(VertexAttachingSmoothGroup vasg, VertexAttachingSmoothGroup[] vasgs)
		{
			for (int i = 0; i < vasgs.Length; i++)
			{
				if (vasgs[i] == vasg)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Appends with no duplicate check.
		/// </summary>
		public static void AddPolygon(VertexAttachingSmoothGroup vasg, BasePolygon poly)
		{
			BasePolygon[] polys = new BasePolygon[vasg.polys.Length + 1];
			for (int i = 0; i < vasg.polys.Length; i++)
			{
				polys[i] = vasg.polys[i];
			}
			polys[polys.Length - 1] = poly;
			vasg.polys = polys;
		}

		/// <summary>
		/// Appends polysIn after the current polygons, keeping order and duplicates.
		/// </summary>
		public static void AddPolygons(VertexAttachingSmoothGroup vasg, System.Collections.ArrayList polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vasg.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Add(poly);
			}
			vasg.polys = LanlaNor.BasePolygon.Convert(polys);
		}

		public static void AddPolygons(VertexAttachingSmoothGroup vasg, BasePolygon[] polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vasg.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Add(poly);
			}
			vasg.polys = LanlaNor.BasePolygon.Convert(polys);
		}

		/// <summary>
		/// Removes one occurrence. When poly is absent, the i &lt; newPolys.Length guard keeps the
		/// copy in bounds and polys stays as it was. [A, B, C] minus B gives [A, C].
		/// </summary>
		public static void RemovePolygon(VertexAttachingSmoothGroup vasg, BasePolygon poly)
		{
			if (vasg.polys.Length > 0)
			{
				BasePolygon[] newPolys = new BasePolygon[vasg.polys.Length - 1];
				bool found = false;
				for (int i = 0; i < vasg.polys.Length; i++)
				{
					if (vasg.polys[i] == poly)
					{
						found = true;
					}
					else if (found)
					{
						newPolys[i - 1] = vasg.polys[i];
					}
					else if (i < newPolys.Length)
					{
						newPolys[i] = vasg.polys[i];
					}
				}
				if (found)
				{
					vasg.polys = newPolys;
				}
			}
		}

		/// <summary>
		/// ArrayList.Remove takes out only the first equal entry per call, so a polygon present
		/// twice and removed once remains once.
		/// </summary>
		public static void RemovePolygons(VertexAttachingSmoothGroup vasg, System.Collections.ArrayList polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vasg.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Remove(poly);
			}
			vasg.polys = LanlaNor.BasePolygon.Convert(polys);
		}

		public static void RemovePolygons(VertexAttachingSmoothGroup vasg, BasePolygon[] polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vasg.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Remove(poly);
			}
			vasg.polys = LanlaNor.BasePolygon.Convert(polys);
		}

		/// <summary>
		/// Builds a new polys array holding the same polygon objects and keeps the same
		/// vertexSmoothGroup reference. Changing a polygon through the clone also changes it in the
		/// source, while adding or removing polygons does not.
		/// </summary>
		public static VertexAttachingSmoothGroup Clone(VertexAttachingSmoothGroup sourceGroup)
		{
			VertexAttachingSmoothGroup newGroup = new VertexAttachingSmoothGroup();
			newGroup.vertexSmoothGroup = sourceGroup.vertexSmoothGroup;
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in sourceGroup.polys)
			{
				polys.Add((BasePolygon)poly);
			}
			newGroup.polys = BasePolygon.Convert(polys);
			return newGroup;
		}
	}
}
