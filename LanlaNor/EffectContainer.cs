/*
 * Keeps one compiled effect per Direct3D device, loaded from one file, together with the technique
 * handles named at construction. devices, effects and each inner list of effectHandlesColl are
 * parallel: index i in all of them belongs to the same device, so every add and remove touches all
 * of them. BuildEffect creates or replaces a device's entry, GetEffect and GetEffectHandle read
 * it, and DeleteEffect disposes and removes it.
 */
using System.Windows.Forms;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace LanlaNor
{
	/// <summary>
	/// 特效对象复用Container
	/// </summary>
	public class EffectContainer
	{
		#region Variables
		private System.Collections.ArrayList		effects				= new System.Collections.ArrayList();
		/// <summary>
		/// One inner list per handle name, in handleNames order; each inner list is indexed by
		/// device position.
		/// </summary>
		private System.Collections.ArrayList		effectHandlesColl	= new System.Collections.ArrayList();
		private System.Collections.ArrayList		devices				= new System.Collections.ArrayList();
        private string								filePath;
		private string[]							handleNames;
		/// <summary>
		/// Set to false after the first failed load and never reset; after that, BuildEffect stores
		/// null for every device without trying the file again.
		/// </summary>
		private bool								deviceSupported			= true;
		#endregion

		#region Contructors
		/// <summary>
		/// 特效对象复用Container构造
		/// </summary>
		/// <param name="filePath"></param>
		/// <param name="handleNames"></param>
		public EffectContainer(string filePath, params string[] handleNames)
		{
			this.filePath						= filePath;
			this.handleNames					= handleNames;

			for(int i=0; i<this.handleNames.Length; i++)
				this.effectHandlesColl.Add(new System.Collections.ArrayList());
		}
		#endregion

		#region 获得effect和effectHandle
		/// <summary>
		/// 获得effect
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public Effect GetEffect(Device device)
		{		
			int pos									= GetDevicePos(device);

			if(pos != -1)
				return effects[pos] as Effect;
			else
				return null;
		}

		/// <summary>
		/// 返回effectHandle
		/// </summary>
		/// <param name="handleName"></param>
		/// <param name="device"></param>
		/// <returns></returns>
		public EffectHandle GetEffectHandle(string handleName, Device device)
		{
			// Unknown handle names and unknown devices both yield null; a duplicated name resolves
			// to its first occurrence.
			int handlePos					= GetHandlePosition(handleName);

			if(handlePos != -1)
			{
				int pos						= GetDevicePos(device);

				if(pos != -1)
					return (EffectHandle)((System.Collections.ArrayList)effectHandlesColl[handlePos])[pos];
				else
					return null;
			}
			else
				return null;
        }
        #endregion

        #region 生成或删除effect
        /// <summary>
		/// 生成effect或重新生成effect
		/// </summary>
		/// <param name="device"></param>
		public void BuildEffect(Device device)
		{
			Effect effect					= null;

			if(this.deviceSupported)
			{
                try
                {
                    // The path is relative to the application's startup folder; a throwing load
                    // and a null result both mark the container as unsupported.
                    effect = Effect.FromFile(device, Application.StartupPath + "\\" + this.filePath, null, 0, null);
                }
                catch
                {
                    deviceSupported = false;
                }

                if (effect == null)
                    deviceSupported = false;
			}

			int pos									= GetDevicePos(device);

			if(pos != -1)
			{
				// Rebuilding for a known device disposes the old effect first; when the new effect
				// is null the handle entries at pos keep their previous values.
				if(this.effects[pos] != null)
					((Effect)this.effects[pos]).Dispose();
				this.effects[pos]					= effect;

				if(effect != null)
					for(int i=0; i<this.handleNames.Length; i++)
						((System.Collections.ArrayList)this.effectHandlesColl[i])[pos] = effect.GetTechnique(this.handleNames[i]);
			}
			else
			{
				this.devices.Add(device);
				this.effects.Add(effect);

				// A null effect still adds null handles so every list keeps the same length as
				// devices.
				for(int i=0; i<this.handleNames.Length; i++)
					if(effect != null)
						((System.Collections.ArrayList)this.effectHandlesColl[i]).Add(effect.GetTechnique(this.handleNames[i]));
					else
						((System.Collections.ArrayList)this.effectHandlesColl[i]).Add(null);
			}
		}

		/// <summary>
		/// 删除effect
		/// </summary>
		/// <param name="device"></param>
		public void DeleteEffect(Device device)
		{
			int pos									= GetDevicePos(device);

			if(pos != -1)
			{
				if(this.effects[pos] != null)
					((Effect)this.effects[pos]).Dispose();
				
				// Removes the same index from all lists to keep them aligned; technique handles
				// are not disposed here.
				this.effects.RemoveAt(pos);
				this.devices.RemoveAt(pos);

				for(int i=0; i<this.handleNames.Length; i++)
					((System.Collections.ArrayList)this.effectHandlesColl[i]).RemoveAt(pos);
			}
		}
		#endregion

		#region 返回和获得位置方法
		/// <summary>
		/// 返回位置
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		private int GetDevicePos(Device device)
		{
			int pos									= -1;

			// Linear search returning the first entry equal to device by ==, or -1.
			for (int i=0; i<this.devices.Count; i++)
			{
				if((Device)this.devices[i] == device)
				{
					pos								= i;
					break;
				}
			}

			return pos;
		}

		/// <summary>
		/// 获得Handle位置
		/// </summary>
		/// <param name="handleName"></param>
		/// <returns></returns>
		private int GetHandlePosition(string handleName)
		{
			int pos									= -1;

			for(int i=0; i<this.handleNames.Length; i++)
			{
				if(this.handleNames[i] == handleName)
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
