/*
 * A named polygon group whose string form is its name.
 */
namespace LanlaNor {
	public class PolygonGroup {
		public string name;
		public int index;
		public bool generalFlag;

		public PolygonGroup(string name) {
			this.name = name;
		}

		public override string ToString() {
			return name;
		}
	}
}
