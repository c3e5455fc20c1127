/*
 * Loads one image file as a texture for each Direct3D device and keeps a second, alpha-processed
 * variant alongside it. normalTextures, alphaedTextures and devices are parallel lists indexed by
 * device position. BuildTexture creates or replaces both textures for a device, GetTexture picks
 * one by the normal flag, and DeleteTexture disposes and removes them.
 */
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// TextureContainer 的摘要说明。
	/// </summary>
	public class GeneralTextureContainer
	{
		#region Variables
		private ArrayList							normalTextures				= new ArrayList();
		private ArrayList							alphaedTextures				= new ArrayList();
		private ArrayList							devices						= new ArrayList();
		private string								filePath;
		#endregion

		#region Contructors
		public GeneralTextureContainer(string filePath)
		{
			this.filePath							= filePath;
		}
		#endregion

		#region 得到Texture
		/// <summary>
		/// 得到Texture
		/// </summary>
		/// <param name="device"></param>
		/// <param name="normal"></param>
		/// <returns></returns>
		public Texture GetTexture(Device device, bool normal)
		{
			int pos									= GetDevicePos(device);

			if(pos != -1)
			{
				if(normal == true)
					return (Texture) this.normalTextures[pos];
				else
					return (Texture) this.alphaedTextures[pos];
			}
			else
				return null;
		}
		#endregion
	
		#region 创建Texture
		/// <summary>
		/// 创建Texture
		/// </summary>
		/// <param name="device"></param>
		public void BuildTexture(Device device)
		{
			Texture normalTexture					= null;
			string srcPath;

			// Load failures are swallowed, leaving normalTexture null; the path is relative to the
			// application's startup folder and the texture is created in the managed pool with
			// A8B8G8R8 format.
			try
			{
				srcPath								= Application.StartupPath + "\\" + this.filePath;
					
				normalTexture						= TextureLoader.FromFile(device, srcPath, -1, -1, -1, 0, 
					Format.A8B8G8R8, Pool.Managed, Filter.Triangle | Filter.Mirror, Filter.Triangle | Filter.Mirror, 0);
			}
			catch
			{
				
			}
			
			// Puts them into the collections.
			int pos									= GetDevicePos(device);

			if(pos != -1) // 设备在中
			{
				// Replacing an existing device's textures disposes both old ones first.
				if(normalTextures[pos] != null)
					((Texture)normalTextures[pos]).Dispose();

				if(alphaedTextures[pos] != null)
					((Texture)alphaedTextures[pos]).Dispose();
				
				normalTextures[pos]					= normalTexture;
				Texture alphaedTexture				= TextureContainerCharacter.TexturePack.GetAlphaedTextureNormalTexture(device, normalTexture);

				// Without an alpha variant the alphaed slot holds the same Texture object as the
				// normal slot.
				if(alphaedTexture != null)
					this.alphaedTextures[pos]		= alphaedTexture;
				else
					this.alphaedTextures[pos]		= normalTexture;
			}
			else
			{
				devices.Add(device);
				normalTextures.Add(normalTexture);

				Texture alphaedTexture				= TextureContainerCharacter.TexturePack.GetAlphaedTextureNormalTexture(device, normalTexture);
				// Adds first and then overwrites the new last element, so both texture lists stay
				// the same length as devices.
				this.alphaedTextures.Add(alphaedTexture);

				if(alphaedTexture != null)
					this.alphaedTextures[alphaedTextures.Count-1]		= alphaedTexture;
				else
					this.alphaedTextures[alphaedTextures.Count-1]		= normalTexture;
			}
		}
		#endregion

		#region 删除Texture
		/// <summary>
		/// 删除Texture
		/// </summary>
		/// <param name="device"></param>
		public void DeleteTexture(Device device)
		{
			int pos									= this.GetDevicePos(device);

			if(pos != -1)
			{
				// The two entries may be one shared object, as set up by BuildTexture.
				if(normalTextures[pos] != null)
					((Texture)this.normalTextures[pos]).Dispose();
					
				if(alphaedTextures[pos] != null)
					((Texture)this.alphaedTextures[pos]).Dispose();

				this.normalTextures.RemoveAt(pos);
				this.alphaedTextures.RemoveAt(pos);
				this.devices.RemoveAt(pos);
			}
        }
        #endregion

		#region 获得Device位置
		private int GetDevicePos(Device device)
		{
			int pos									= -1;

			// First matching device by ==, or -1 when absent.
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
