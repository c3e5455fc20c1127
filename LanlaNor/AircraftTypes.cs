/*
 * Builds one shared static list of AirplaneType objects, one for each subfolder of
 * Media\Aircraft\Airplanes and then of Media\Aircraft\Helicopters under the startup path, and
 * later passes a Direct3D device to each entry so it can load its meshes. GenerateTypes must run
 * before InitializeDeviceObjects, which only walks what the list already holds.
 */
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public class AircraftTypes
	{
		/// <summary>
		/// Never cleared here, so a second GenerateTypes call appends a second full set of types.
		/// </summary>
		public static ArrayList types = new ArrayList();
		public AircraftTypes()
		{
			
		}

		public static void GenerateTypes()
		{
			string folderPath = System.Windows.Forms.Application.StartupPath + "\\Media\\Aircraft\\Airplanes";
			DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
			DirectoryInfo[] dirs =  dirInfo.GetDirectories();
			foreach (DirectoryInfo dir in dirs)
			{
				// Each subfolder must contain an AirplaneMisProperty.amp file, because the
				// AirplaneType constructor opens it.
				AirplaneType airType = new AirplaneType(dir.FullName);
				types.Add(airType);
			}
			folderPath = System.Windows.Forms.Application.StartupPath + "\\Media\\Aircraft\\Helicopters";
			dirInfo = new DirectoryInfo(folderPath);
			dirs =  dirInfo.GetDirectories();
			foreach (DirectoryInfo dir in dirs)
			{
				AirplaneType airType = new AirplaneType(dir.FullName);
				types.Add(airType);
			}
		}

		public static void InitializeDeviceObjects(Device device)
		{
			foreach (AirplaneType type in types)
			{
				type.InitializeDeviceObjects(device);
			}
		}
	}
}
