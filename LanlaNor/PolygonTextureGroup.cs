/*
 * A texture group identified by a name, which ToString returns.
 */
namespace LanlaNor {
	public class PolygonTextureGroup {
		public string groupName;
		public int index;

		public PolygonTextureGroup(string groupName) {
			this.groupName = groupName;
		}

		public override string ToString() {
			return groupName;
		}
	}
}
