/*
 * Holds a polygon's group memberships and tests two holders for equal group sets.
 */
using System;

namespace LanlaNor {
	public class PolygonGroupHolder {
		public System.Collections.ArrayList polyGroups = new System.Collections.ArrayList();

		/// <summary>
		/// Null and empty holders count as equal to each other. Otherwise the counts must match;
		/// then every group of A is flagged and every group of B cleared, so any group of A still
		/// flagged is missing from B. This overwrites generalFlag on all those groups.
		/// </summary>
		public static bool SameGroup(PolygonGroupHolder pghA, PolygonGroupHolder pghB) {
			if (pghA == null || pghA.polyGroups.Count == 0) {
				if (pghB == null || pghB.polyGroups.Count == 0) {
					return true;
				}
				return false;
			} else {
				if (pghB == null || pghB.polyGroups.Count == 0) {
					return false;
				}
				if (pghA.polyGroups.Count != pghB.polyGroups.Count) {
					return false;
				}
				foreach (PolygonGroup polyGroup in pghA.polyGroups) {
					polyGroup.generalFlag = true;
				}
				foreach (PolygonGroup polyGroup in pghB.polyGroups) {
					polyGroup.generalFlag = false;
				}
				bool match = true;
				foreach (PolygonGroup polyGroup in pghA.polyGroups) {
					if (polyGroup.generalFlag) {
						match = false;
						break;
					}
				}
				return match;
			}
		}
	}
}
