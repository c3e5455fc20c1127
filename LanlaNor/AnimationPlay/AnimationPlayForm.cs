using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using LanlaNor;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// The Animation Player's main form. Its graphic window draws over the whole form and renders
	/// while animations play, or once after each view change.
	/// </summary>
	public class AnimationPlayForm : BaseAppForm
	{
		/// <summary>
		/// Set by the window's UpdateView: the next loop pass renders one frame.
		/// </summary>
		public bool canRenderOnce = true;
		/// <summary>
		/// Continuous rendering: on once the play set holds characters, off while it is rebuilt.
		/// While off, the loop renders only on request.
		/// </summary>
		public bool canRenderSwitch = false;
		/// <summary>
		/// Set by the "design" button before the form closes: the start opens the designer next.
		/// </summary>
		public bool GotoAnimationDesigner = false;

		private KeyboardControler keyboardControler;

		public bool Key_Ctrl_Down
		{
			get { return keyboardControler.Key_Ctrl_Down; }
			set { keyboardControler.Key_Ctrl_Down = value; }
		}

		public bool Key_Shift_Down
		{
			get { return keyboardControler.Key_Shift_Down; }
			set { keyboardControler.Key_Shift_Down = value; }
		}

		private System.ComponentModel.Container components = null;

		public AnimationPlayForm(System.Windows.Forms.Form startForm)
			: this(startForm, Application.ProductName, Application.ProductVersion)
		{
		}

		public AnimationPlayForm(System.Windows.Forms.Form startForm, string prodName, string version) : base(startForm)
		{
			InitializeComponent();

			keyboardControler = new KeyboardControler(this, null, null, null);

			this.Controls.Clear();
			this.graphicWindow = new AnimationPlayGraphicWindow(this, this, prodName, version);
		}

		public override void ClearKeysStatus()
		{
			keyboardControler.ClearKeysStatus();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// AnimationPlayForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(928, 640);
			this.Name = "AnimationPlayForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Animation Player";
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// One pass of the Run loop: renders while rendering is switched on, or when a single
		/// frame was asked for; otherwise it idles briefly.
		/// </summary>
		protected override void FullRender()
		{
			if (canRenderOnce || canRenderSwitch)
			{
				canRenderOnce = false;
				graphicWindow.FullRender();
			}
			else
			{
				System.Threading.Thread.Sleep(10);
			}
		}
	}
}
