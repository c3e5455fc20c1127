/*
 * A GraphicForm that hosts a BaseGraphicWindow and drives its rendering. CreateGraphicsInvironment
 * snapshots the current controls and menu so that ClearControls and RestoreControls can later
 * remove and re-add them. Run hides the start form and renders in a loop until the form is
 * destroyed. Closing the form disposes the graphic window.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor 
{
	public class BaseAppForm : LanlaNor.GraphicForm 
	{

		public Form startForm;
		private MainMenu savedMenu;
        public BaseGraphicWindow graphicWindow;


		/// <summary>
		/// Filled by CreateGraphicsInvironment; each call appends again without clearing.
		/// </summary>
		private ArrayList savedControls = new ArrayList();
		private System.ComponentModel.Container components = null;
        public static int MouseBtnDoubleClickInterval = 500;

		public BaseAppForm()
		{
			InitializeComponent();
		}
		public BaseAppForm(Form startForm)
			: this()
		{
			this.startForm = startForm;
			this.KeyPreview = true;
		}

		public override void ClearControls()
		{
			Controls.Clear();
			Menu=null;
		}

		public override void RestoreControls()
		{
			foreach(Control control in savedControls)
				Controls.Add(control);

			Menu = savedMenu;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null) 
				{
					components.Dispose();
				}
			base.Dispose( disposing );
		}

		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Name = "BaseAppForm";
			this.Text = "BasicAppForm";
			this.Closed += new System.EventHandler(this.BaseAppForm_Closed);

		}
		#endregion


        /// <summary>
        /// The snapshot is always taken. The timer starts only when a graphic window exists and
        /// reports success.
        /// </summary>
        public bool CreateGraphicsInvironment()
        {
            foreach (Control control in this.Controls)
                savedControls.Add(control);
            savedMenu = Menu;

            if (graphicWindow != null)
            {
                if (graphicWindow.CreateGraphicsInvironment())
                {
                    DXUtil.Timer(DirectXTimer.Start);
                    return true;
                }

            }
            return false;
        }

        public void Run()
        {
            startForm.Visible = false;
            this.Show();
            // Created turns false once the window handle is destroyed. DoEvents handles messages
            // between frames so the form responds and can close.
            while (Created)
            {
                FullRender();
                Application.DoEvents();
            }
        }

        protected virtual void FullRender()
        {
            this.graphicWindow.FullRender();
        }

        private void BaseAppForm_Closed(object sender, EventArgs e)
        {
            // Releases graphicWindow when one was assigned.
            if (this.graphicWindow != null)
                this.graphicWindow.Dispose();
        }
        
    }
}
