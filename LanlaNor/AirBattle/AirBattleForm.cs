using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using LanlaNor;

namespace LanlaNor.AirBattle
{
	/// <summary>
	/// Summary description for AirBattleForm.
	/// </summary>
	public class AirBattleForm : BaseAppForm
	{
		private System.Windows.Forms.Panel panel1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AirBattleForm(System.Windows.Forms.Form startForm, int option) : base(startForm)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Removes the designer panel so the graphic window owns the whole form.
			this.Controls.Clear();
			this.graphicWindow = new AirBattleGraphicWindow(option, this, this);

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.panel1 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel1.Location = new System.Drawing.Point(40, 40);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(480, 536);
            this.panel1.TabIndex = 0;
            // 
            // AirBattleForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(928, 582);
            this.Controls.Add(this.panel1);
            this.Name = "AirBattleForm";
            this.Text = "DesignForm";
            this.MouseEnter += new System.EventHandler(this.DesignForm_MouseEnter);
            this.ResumeLayout(false);

		}
		#endregion

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Escape closes the form; the key is marked handled, then base handling still runs.
            if (e.KeyChar == (char)Keys.Escape) //Escape-key
            {
                base.Close();
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }
         
		private void DesignForm_MouseEnter(object sender, System.EventArgs e)
		{
			// Shows the normal cursor whenever the mouse comes into the form.
			this.Cursor = System.Windows.Forms.Cursors.Default;
		}
	}
}
