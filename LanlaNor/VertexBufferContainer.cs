/*
 * Keeps one vertex buffer per Direct3D device in two parallel lists, where index i of vbs belongs
 * to devices[i]; buffers are created elsewhere and only stored, looked up and disposed here.
 */
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// VertexBufferContainer 的摘要说明。
	/// </summary>
	public class VertexBufferContainer
	{
		#region Variables
		private ArrayList							vbs					= new ArrayList();
		private ArrayList							devices				= new ArrayList();
		#endregion

		#region Contructors
		public VertexBufferContainer()
		{
		}
		#endregion

		#region 添加和获得Buffer
		/// <summary>
		/// 维护vbs集合
		/// </summary>
		/// <param name="vb"></param>
		/// <param name="device"></param>
		public void AddBuffer(VertexBuffer vb, Device device)
		{
			// No duplicate check; a second buffer for the same device stays unreachable through
			// GetBuffer, which returns the first match.
			this.vbs.Add(vb);
			this.devices.Add(device);
		}

		/// <summary>
		/// 获得vbs集合中的vb
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public VertexBuffer GetBuffer (Device device)
		{			
			int pos									= GetDevicePos(device);

			if(pos != -1)
				return (VertexBuffer)vbs[pos];
			else
				return null;
		}
		#endregion

		#region 删除Buffer
		/// <summary>
		/// 删除Buffer
		/// </summary>
		/// <param name="device"></param>
		public void DeleteBuffer(Device device)
		{
			int pos									= GetDevicePos(device);

			// Unknown devices are ignored; otherwise the buffer is disposed before both lists drop
			// the same index.
			if(pos != -1)
			{
				if(this.vbs[pos] != null)
					((VertexBuffer)vbs[pos]).Dispose();

				this.vbs.RemoveAt(pos);
				this.devices.RemoveAt(pos);
			}
        }
        #endregion

		#region 获得和返回索引
		private int GetDevicePos(Device device)
		{
			int pos									= -1;

			// Linear search; -1 means the device has no buffer.
			for (int i=0; i<devices.Count; i++)
			{
				if((Device)this.devices[i] == device)
				{
					pos								= i;
					break;
				}
			}

            return pos;
        }
        #endregion
		
    }


}
