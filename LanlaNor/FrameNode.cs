namespace LanlaNor
{
	/// <summary>
	/// FrameNode 的摘要说明。
	/// </summary>
	public class FrameNode : BasicNode
	{
		/// <summary>
		///  Initialize a new instance of the FrameNode class.
		/// </summary>
		public FrameNode(FrameDerived frame)
		{
			this.frame						= frame;
			// The link goes both ways: the frame gets a back reference to this node.
			this.frame.frameNode				= this;
		}

		// Variables.
		public FrameDerived frame;							
	}
}
