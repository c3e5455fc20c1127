using System;
using System.Collections;
using System.IO;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Inverse kinematics settings of one bone and, below it, those of its child bones.
	/// </summary>
	public class IKBoneSettingsTree
	{
		public string frameName = string.Empty;
		public bool enabled = true;
		private ArrayList children = new ArrayList();

		public ArrayList Children
		{
			get { return children; }
		}

		public int ChildCount
		{
			get { return children.Count; }
		}

		/// <summary>
		/// Number of nodes in this tree, this node included.
		/// </summary>
		public int CountOfNodes
		{
			get
			{
				int count = 1;
				foreach(IKBoneSettingsTree child in children)
				{
					count += child.CountOfNodes;
				}
				return count;
			}
		}

		public void Export(BinaryWriter writer)
		{
			writer.Write(frameName == null ? string.Empty : frameName);
			writer.Write(enabled);
		}
	}
}
