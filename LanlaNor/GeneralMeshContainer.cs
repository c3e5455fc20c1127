/*
 * Pairs meshes with Direct3D devices in two parallel lists, so index i of meshes belongs to
 * devices[i]; lookups and deletes act on the first matching device.
 */
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// MeshContainer 的摘要说明。
	/// </summary>
	public class GeneralMeshContainer
	{
		#region Variables
		private ArrayList							meshes					= new ArrayList();
		private ArrayList							devices					= new ArrayList();
		#endregion

		#region Contructors
		public GeneralMeshContainer()
		{
		
		}
		#endregion

		#region 增加Mesh到devices管理集合中
		/// <summary>
		/// 增加Mesh到devices管理集合中
		/// </summary>
		/// <param name="mesh"></param>
		/// <param name="device"></param>
		public void AddMesh(Mesh mesh, Device device)
		{
			// No duplicate check: adding again for a device already present leaves GetMesh
			// returning the earlier mesh.
			meshes.Add(mesh);
			devices.Add(device);
		}				

		/// <summary>
		/// 获得Mesh对象
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public Mesh GetMesh(Device device)
		{			
			int pos									= GetDevicePos(device);

			if(pos != -1)
				return (Mesh) meshes[pos];
			else
				return null;
		}
		#endregion

		#region 删除Mesh
		/// <summary>
		/// 删除Mesh
		/// </summary>
		/// <param name="device"></param>
		public void DeleteMesh(Device device)
		{
			int pos									= GetDevicePos(device);

			// Unknown devices are ignored; otherwise the mesh is disposed and both lists lose the
			// same index.
			if(pos != -1)
			{
				// Dispose Mesh.
				if(meshes[pos] != null)
					((Mesh)meshes[pos]).Dispose();

				meshes.RemoveAt(pos);
				devices.RemoveAt(pos);
			}
        }
        #endregion

		#region 获得Mesh的位置
		/// <summary>
		/// 获得
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		private int GetDevicePos(Device device)
		{
			int pos									= -1;

			// Returns -1 when the device was never added.
			for (int i=0; i<devices.Count; i++)
			{
				if((Device)devices[i] == device)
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
