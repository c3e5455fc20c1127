/*
 * Holds a set of polygons and their smooth subgroups, together with u and v values and optional
 * tangent data. The add, remove and clear helpers never edit the polys or smoothGroups arrays in
 * place; each change goes into a new array that replaces the old one, so a caller holding the old
 * array keeps the old contents. Polygons and smooth groups are matched by reference throughout,
 * and duplicates are never filtered out on add. Clone duplicates the smooth groups but shares the
 * polygon objects.
 */
using System;

namespace LanlaNor
{
	public class VertexAttachingGroup
	{
		/// <summary>
		/// Pair of tangent and bitangent vectors, held by a group in textrueTangentInfo.
		/// </summary>
		public class TextrueTangentInfo
		{
			public Microsoft.DirectX.Vector3 txTangent;
			public Microsoft.DirectX.Vector3 txBitangent;
		}

		public PolygonTextureGroup polygonTextureGroup;
		public BasePolygon[] polys = new BasePolygon[0];
		public VertexAttachingSmoothGroup[] smoothGroups = new VertexAttachingSmoothGroup[0];
		public float u;
		public float v;
		/// <summary>
		/// Null until something assigns it; Clone does not copy it.
		/// </summary>
		public VertexAttachingGroup.TextrueTangentInfo textrueTangentInfo;
		public int index;

		/// <summary>
		/// A null list yields an empty array; an element of any other type throws
		/// InvalidCastException on the cast.
		/// </summary>
		public static LanlaNor.VertexAttachingGroup[] Convert(System.Collections.ArrayList vags)
		{
			if (vags == null)
			{
				vags = new System.Collections.ArrayList();
			}
			VertexAttachingGroup[] retVal = new VertexAttachingGroup[vags.Count];
			for (int i = 0; i < vags.Count; i++)
			{
				retVal[i] = (VertexAttachingGroup)vags[i];
			}
			return retVal;
		}

		/// <summary>
		/// A null array yields an empty list.
		/// </summary>
		public static System.Collections.ArrayList Convert(VertexAttachingGroup[] vags)
		{
			if (vags == null)
			{
				vags = new VertexAttachingGroup[0];
			}
			System.Collections.ArrayList retVal = new System.Collections.ArrayList();
			foreach (VertexAttachingGroup vag in vags)
			{
				retVal.Add(vag);
			}
			return retVal;
		}

		/// <summary>
		/// Reference match; IndexOf below returns the first matching position or -1.
		/// </summary>
		public static bool Contains(VertexAttachingGroup vag, VertexAttachingGroup[] vags)
		{
			for (int i = 0; i < vags.Length; i++)
			{
				if (vags[i] == vag)
				{
					return true;
				}
			}
			return false;
		}

		public static int IndexOf(VertexAttachingGroup vag, VertexAttachingGroup[] vags)
		{
			for (int i = 0; i < vags.Length; i++)
			{
				if (vags[i] == vag)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Appends without checking for duplicates, so the same polygon can be listed twice.
		/// </summary>
		public static void AddPolygon(VertexAttachingGroup vag, BasePolygon poly)
		{
			BasePolygon[] polys = new BasePolygon[vag.polys.Length + 1];
			for (int i = 0; i < vag.polys.Length; i++)
			{
				polys[i] = vag.polys[i];
			}
			polys[polys.Length - 1] = poly;
			vag.polys = polys;
		}

		/// <summary>
		/// Appends polysIn after the current polygons in order, keeping duplicates. A null polysIn
		/// throws when enumerated.
		/// </summary>
		public static void AddPolygons(VertexAttachingGroup vag, System.Collections.ArrayList polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vag.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Add(poly);
			}
			vag.polys = BasePolygon.Convert(polys);
		}

		/// <summary>
		/// Array form of the same append.
		/// </summary>
		public static void AddPolygons(VertexAttachingGroup vag, BasePolygon[] polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vag.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Add(poly);
			}
			vag.polys = BasePolygon.Convert(polys);
		}

		/// <summary>
		/// Removes a single occurrence. The copy writes into an array one shorter; if poly is not
		/// there, the i &lt; newPolys.Length guard stops the last element from overflowing it, and
		/// polys is left unchanged. Removing B from [A, B, C] gives [A, C].
		/// </summary>
		public static void RemovePolygon(VertexAttachingGroup vag, BasePolygon poly)
		{
			if (vag.polys.Length > 0)
			{
				BasePolygon[] newPolys = new BasePolygon[vag.polys.Length - 1];
				bool found = false;
				for (int i = 0; i < vag.polys.Length; i++)
				{
					if (vag.polys[i] == poly)
					{
						found = true;
					}
					else if (found)
					{
						newPolys[i - 1] = vag.polys[i];
					}
					else if (i < newPolys.Length)
					{
						newPolys[i] = vag.polys[i];
					}
				}
				if (found)
				{
					vag.polys = newPolys;
				}
			}
		}

		/// <summary>
		/// ArrayList.Remove drops only the first equal entry per call, so a polygon listed twice in
		/// the group and once in polysIn stays once. Entries of polysIn that aren't in the group
		/// are ignored.
		/// </summary>
		public static void RemovePolygons(VertexAttachingGroup vag, System.Collections.ArrayList polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vag.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Remove(poly);
			}
			vag.polys = BasePolygon.Convert(polys);
		}

		/// <summary>
		/// Array form of the same removal.
		/// </summary>
		public static void RemovePolygons(VertexAttachingGroup vag, BasePolygon[] polysIn)
		{
			System.Collections.ArrayList polys = new System.Collections.ArrayList();
			foreach (BasePolygon poly in vag.polys)
			{
				polys.Add(poly);
			}
			foreach (BasePolygon poly in polysIn)
			{
				polys.Remove(poly);
			}
			vag.polys = BasePolygon.Convert(polys);
		}

		/// <summary>
		/// Drops every polygon but leaves the smooth groups untouched.
		/// </summary>
		public static void ClearPolygons(VertexAttachingGroup vag)
		{
			vag.polys = new BasePolygon[0];
		}

		/// <summary>
		/// Same append pattern as AddPolygon, applied to smooth groups.
		/// </summary>
		public static void AddVertexAttachingSmoothGroup(VertexAttachingGroup vag, VertexAttachingSmoothGroup smoothGroup)
		{
			VertexAttachingSmoothGroup[] smoothGroups = new VertexAttachingSmoothGroup[vag.smoothGroups.Length + 1];
			for (int i = 0; i < vag.smoothGroups.Length; i++)
			{
				smoothGroups[i] = vag.smoothGroups[i];
			}
			smoothGroups[smoothGroups.Length - 1] = smoothGroup;
			vag.smoothGroups = smoothGroups;
		}

		/// <summary>
		/// Appends in order, keeping duplicates.
		/// </summary>
		public static void AddVertexAttachingSmoothGroups(VertexAttachingGroup vag, System.Collections.ArrayList smoothGroupsIn)
		{
			System.Collections.ArrayList smoothGroups = new System.Collections.ArrayList();
			foreach (VertexAttachingSmoothGroup smoothGroup in vag.smoothGroups)
			{
				smoothGroups.Add(smoothGroup);
			}
			foreach (VertexAttachingSmoothGroup smoothGroup in smoothGroupsIn)
			{
				smoothGroups.Add(smoothGroup);
			}
			vag.smoothGroups = LanlaNor.VertexAttachingSmoothGroup.Convert(smoothGroups);
		}

		public static void AddVertexAttachingSmoothGroups(VertexAttachingGroup vag, VertexAttachingSmoothGroup[] smoothGroupsIn)
		{
			System.Collections.ArrayList smoothGroups = new System.Collections.ArrayList();
			foreach (VertexAttachingSmoothGroup smoothGroup in vag.smoothGroups)
			{
				smoothGroups.Add(smoothGroup);
			}
			foreach (VertexAttachingSmoothGroup smoothGroup in smoothGroupsIn)
			{
				smoothGroups.Add(smoothGroup);
			}
			vag.smoothGroups = LanlaNor.VertexAttachingSmoothGroup.Convert(smoothGroups);
		}

		/// <summary>
		/// Same single-occurrence removal as RemovePolygon, with the same guard for an absent
		/// group.
		/// </summary>
		public static void RemoveVertexAttachingSmoothGroup(VertexAttachingGroup vag, VertexAttachingSmoothGroup smoothGroup)
		{
			if (vag.smoothGroups.Length > 0)
			{
				VertexAttachingSmoothGroup[] newSmoothGroups = new VertexAttachingSmoothGroup[vag.smoothGroups.Length - 1];
				bool found = false;
				for (int i = 0; i < vag.smoothGroups.Length; i++)
				{
					if (vag.smoothGroups[i] == smoothGroup)
					{
						found = true;
					}
					else if (found)
					{
						newSmoothGroups[i - 1] = vag.smoothGroups[i];
					}
					else if (i < newSmoothGroups.Length)
					{
						newSmoothGroups[i] = vag.smoothGroups[i];
					}
				}
				if (found)
				{
					vag.smoothGroups = newSmoothGroups;
				}
			}
		}

		/// <summary>
		/// Removes one occurrence per entry of smoothGroupsIn, as in RemovePolygons.
		/// </summary>
		public static void RemoveVertexAttachingSmoothGroups(VertexAttachingGroup vag, System.Collections.ArrayList smoothGroupsIn)
		{
			System.Collections.ArrayList smoothGroups = new System.Collections.ArrayList();
			foreach (VertexAttachingSmoothGroup smoothGroup in vag.smoothGroups)
			{
				smoothGroups.Add(smoothGroup);
			}
			foreach (VertexAttachingSmoothGroup smoothGroup in smoothGroupsIn)
			{
				smoothGroups.Remove(smoothGroup);
			}
			vag.smoothGroups = LanlaNor.VertexAttachingSmoothGroup.Convert(smoothGroups);
		}

		public static void RemoveVertexAttachingSmoothGroups(VertexAttachingGroup vag, VertexAttachingSmoothGroup[] smoothGroupsIn)
		{
			System.Collections.ArrayList smoothGroups = new System.Collections.ArrayList();
			foreach (VertexAttachingSmoothGroup smoothGroup in vag.smoothGroups)
			{
				smoothGroups.Add(smoothGroup);
			}
			foreach (VertexAttachingSmoothGroup smoothGroup in smoothGroupsIn)
			{
				smoothGroups.Remove(smoothGroup);
			}
			vag.smoothGroups = LanlaNor.VertexAttachingSmoothGroup.Convert(smoothGroups);
		}

		/// <summary>
		/// Drops all smooth groups but keeps the polygons.
		/// </summary>
		public static void ClearVertexAttachingSmoothGroups(VertexAttachingGroup vag)
		{
			vag.smoothGroups = new VertexAttachingSmoothGroup[0];
		}

		/// <summary>
		/// Copies u and v, puts the same polygon objects into a new array, and clones each smooth
		/// group, so edits to the clone's smooth group lists don't reach the source.
		/// polygonTextureGroup, textrueTangentInfo and index are not copied and keep their
		/// defaults.
		/// </summary>
		public static VertexAttachingGroup Clone(VertexAttachingGroup sourceGroup)
		{
			VertexAttachingGroup newGroup = new VertexAttachingGroup();
			newGroup.u = sourceGroup.u;
			newGroup.v = sourceGroup.v;
			AddPolygons(newGroup, sourceGroup.polys);
			System.Collections.ArrayList vasgs = new System.Collections.ArrayList();
			foreach (VertexAttachingSmoothGroup vasg in sourceGroup.smoothGroups)
			{
				vasgs.Add(VertexAttachingSmoothGroup.Clone(vasg));
			}
			AddVertexAttachingSmoothGroups(newGroup, vasgs);
			return newGroup;
		}
	}
}
