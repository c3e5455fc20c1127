/*
 * Keeps Direct3D Line objects per device in two parallel lists, where index i of lines belongs to
 * devices[i].
 */
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// LineContainer 的摘要说明。
	/// </summary>
	public class LineContainer
	{
		#region Variables
		private ArrayList							lines					= new ArrayList();
		private ArrayList							devices					= new ArrayList();
		#endregion

		#region Contructors
		public LineContainer()
		{
		}

		#endregion

		#region 增加和获得Line
		/// <summary>
		/// 将Line加入到Device
		/// </summary>
		/// <param name="line"></param>
		/// <param name="device"></param>
		public void AddLine(Line line, Device device)
		{
			// Adds without checking for an existing entry; with duplicates, GetLine and DeleteLine
			// act on the first.
			lines.Add(line);
			devices.Add(device);
		}

		/// <summary>
		/// 获得Line
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public Line GetLine(Device device)
		{			
			int pos									= GetDevicePos(device);

			if(pos != -1)
				return (Line) lines[pos];
			else
				return null;
		}
		#endregion

		#region 删除管理的Line
		public void DeleteLine(Device device)
		{
			int pos									= GetDevicePos(device);

			// Does nothing for an unknown device; otherwise disposes the line and removes the same
			// index from both lists.
			if(pos != -1)
			{
				if(lines[pos] != null)
					((Line)lines[pos]).Dispose();

				lines.RemoveAt(pos);
				devices.RemoveAt(pos);
			}
        }
        #endregion

		#region 查找位置
		private int GetDevicePos(Device device)
		{
			int pos									= -1;

			// Returns the first index whose device equals the argument by ==, or -1.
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
