using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.Tests.Engine
{
	/// <summary>
	/// A bare engine window on a form with one view and its device, as the programs' windows set
	/// it up, for the engine tests.
	/// </summary>
	sealed class EngineWindow : IDisposable
	{
		public readonly Form Form = new Form();
		public readonly AbstractGraphicWindow Window = new AbstractGraphicWindow();
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));

		public EngineWindow()
		{
			Panel panel = new Panel();
			panel.Size = new System.Drawing.Size(320, 240);
			Form.Controls.Add(panel);
			Window.baseForm = Form;
			PresentParameters presentParameters = new PresentParameters();
			presentParameters.Windowed = true;
			presentParameters.SwapEffect = SwapEffect.Discard;
			AbstractGraphicWindow.PresentTarget target = new AbstractGraphicWindow.PresentTarget(Window, panel, 0,
				DeviceType.Hardware, CreateFlags.SoftwareVertexProcessing, presentParameters);
			Window.presentTargets.Add(target);
			Window.defaultPresentTarget = target;
			Window.SelectedPresentTarget = target;
			Window.CurrentPresentTarget = target;
			Window.NumLights = 3;
			Directory.CreateDirectory(Folder);
		}

		public Device Device { get { return Window.device; } }

		/// <summary>Writes a text .x file into the test folder and returns its name.</summary>
		public string WriteFile(string name, string text)
		{
			File.WriteAllText(Path.Combine(Folder, name), text);
			return name;
		}

		public void Dispose()
		{
			Form.Dispose();
			Directory.Delete(Folder, true);
		}
	}
}
