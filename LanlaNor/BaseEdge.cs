/*
 * Represents an edge between two vertices that borders up to two polygons. Static helpers convert
 * edge sets between ArrayList and array form and find entries by reference. Its hidden state is
 * derived from the bordering polygons, not stored.
 */
using System;

namespace LanlaNor {
	public class BaseEdge {
		public BaseVertex vertA;
		public BaseVertex vertB;
		public BasePolygon polyA;
		public BasePolygon polyB;
		public bool generalFlag;
		public bool generalFlag1;
		public int index = 0;

		/// <summary>
		/// A null list gives an empty array; an element that is not a BaseEdge throws
		/// InvalidCastException on the cast.
		/// </summary>
		public static LanlaNor.BaseEdge[] Convert(System.Collections.ArrayList edges) {
			if(edges == null) {
				edges = new System.Collections.ArrayList();
			}
			BaseEdge[] retVal = new BaseEdge[edges.Count];
			for (int i = 0; i < edges.Count; i++) {
				retVal[i] = (BaseEdge)edges[i];
			}
			return retVal;
		}

		public static System.Collections.ArrayList Convert(BaseEdge[] edges) {
			if(edges == null) {
				edges = new BaseEdge[0];
			}
			System.Collections.ArrayList retVal = new System.Collections.ArrayList();
			foreach (BaseEdge edge in edges) {
				retVal.Add(edge);
			}
			return retVal;
		}

		public static bool Contains(BaseEdge edge, BaseEdge[] edges) {
			for (int i = 0; i < edges.Length; i++) {
				if (edges[i] == edge) {
					return true;
				}
			}
			return false;
		}

		public static int IndexOf(BaseEdge edge, BaseEdge[] edges) {
			for (int i = 0; i < edges.Length; i++) {
				if (edges[i] == edge) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Hidden unless some non-null bordering polygon is visible, so an edge with neither
		/// polygon set also counts as hidden.
		/// </summary>
		public bool hidden {
			get {
				if (polyA != null && !polyA.hidden) {
					return false;
				}
				if (polyB != null && !polyB.hidden) {
					return false;
				}
				return true;
			}
		}
	}
}
