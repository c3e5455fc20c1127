/*
 * Loads one image into a separate Direct3D texture for every present target of a graphic window,
 * keeping each texture at the same index as the device it was created on. Create accepts a file
 * path, a stream or a byte array. It returns null when the window is null or when any load throws.
 */
using System.Collections;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public class DeviceTextureBundle
	{
		/// <summary>
		/// Parallel to textures: entry i is the device that textures[i] was created on.
		/// </summary>
		public ArrayList devices = new ArrayList();
		public ArrayList textures = new ArrayList();
		
		public static DeviceTextureBundle Create(string fileName, AbstractGraphicWindow graphicWindow)
		{
			return Create(fileName, null, null, graphicWindow);
		}
	
		public static DeviceTextureBundle Create(System.IO.MemoryStream mst, AbstractGraphicWindow graphicWindow)
		{
			return Create(null, mst, null, graphicWindow);
		}
	
		public static DeviceTextureBundle Create(byte[] bytes, AbstractGraphicWindow graphicWindow)
		{
			return Create(null, null, bytes, graphicWindow);
		}
	
		/// <summary>
		/// A non-null fileName takes precedence over the stream and the bytes. A null stream is
		/// built from bytes, so when all three are null the MemoryStream constructor throws and the
		/// catch returns null.
		/// </summary>
		public static DeviceTextureBundle Create(string fileName, System.IO.Stream mst, byte[] bytes, AbstractGraphicWindow graphicWindow)
		{
			DeviceTextureBundle bundle = null;
			if(graphicWindow != null)
			{
			try
			{
				bundle = new DeviceTextureBundle();
				Microsoft.DirectX.Direct3D.Texture tex;
				if(fileName != null)
				{
					foreach(AbstractGraphicWindow.PresentTarget pr in graphicWindow.presentTargets)
					{
						tex = Microsoft.DirectX.Direct3D.TextureLoader.FromFile(pr.device, fileName, -1, -1, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.Triangle|Filter.Mirror, Filter.Triangle|Filter.Mirror, 0);
						bundle.devices.Add(pr.device);
						bundle.textures.Add(tex);
					}
				}
				else
				{
					if(mst == null)
					{
						mst = new System.IO.MemoryStream(bytes);
					}
					mst.Position = 0;
					foreach(AbstractGraphicWindow.PresentTarget pr in graphicWindow.presentTargets)
					{
						// The stream is rewound before every device because each load reads it
						// forward. After the last device the stream is closed, even when the
						// caller passed it in.
						mst.Position = 0;
						tex = Microsoft.DirectX.Direct3D.TextureLoader.FromStream(pr.device, mst, -1, -1, 1, Usage.None, Format.A8R8G8B8, Pool.Managed, Filter.Triangle|Filter.Mirror, Filter.Triangle|Filter.Mirror, 0);
						bundle.devices.Add(pr.device);
						bundle.textures.Add(tex);
					}
					mst.Close();
				}
			}
			catch
			{
				bundle = null;
			}
				
			}
			return bundle;
		}

		/// <summary>
		/// The clone shares the same device and texture objects, so disposing either bundle
		/// disposes textures the other still lists.
		/// </summary>
		public DeviceTextureBundle Clone()
		{
			DeviceTextureBundle clone = new DeviceTextureBundle();
			foreach(object device in devices)
			{
				clone.devices.Add(device);
			}
			foreach(object texture in textures)
			{
				clone.textures.Add(texture);
			}
			return clone;
		}
		
		public void Dispose()
		{
			foreach(Microsoft.DirectX.Direct3D.Texture texture in this.textures)
			{
				if(texture != null)
				{
					texture.Dispose();
				}
			}		
		}
	}
}
