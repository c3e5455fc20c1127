/*
 * Groups mesh containers under one mesh ID, each paired with a frame name. Dispose disposes every
 * grouped container, together with its Mesh and textures.
 */
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX.DirectSound;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public class MeshContainerSet
	{
		public ArrayList meshContainerSubSets = new ArrayList();
		public int meshID;
		public MeshContainerSet(int meshID)
		{
			this.meshID = meshID;
		}
		
		public void Dispose()
		{
			foreach(MeshContainerSubSet meshContainerSubSet in this.meshContainerSubSets)
			{
				meshContainerSubSet.meshContainer.Dispose();
			}
		}
		
		/// <summary>
		/// Pairs a container with a frame name. Only objects of this type may be stored in
		/// meshContainerSubSets, because Dispose casts every entry to it.
		/// </summary>
		public class MeshContainerSubSet
		{
			public MeshContainerDerived meshContainer;
			public string frameName;
			public MeshContainerSubSet(MeshContainerDerived meshContainer, string frameName)
			{
				this.meshContainer = meshContainer;
				this.frameName = frameName;
			}
		}
	}
}
