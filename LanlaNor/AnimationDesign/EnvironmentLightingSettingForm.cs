/*
 * A dialog that edits the diffuse, ambient and specular colors of three lights, a global ambient
 * color and a head-light switch on a graphic window, and applies each change to the window as it
 * is made. On load it saves the window's lights, global ambient color and head-light state, and
 * Cancel writes those saved values back. OK only closes the dialog, so the changes already applied
 * are kept. The small color labels work as swatches: clicking one opens a color picker, and
 * dragging one onto another copies its color. ApplySetting copies every swatch color into the
 * window, and SetColorLbelBackColor copies the window's colors back into the swatches, so it has
 * to run after any reset done on the window.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Data ;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Dialog for editing the environment lighting of the graphic window.
	/// </summary>
	public class EnvironmentLightingSettingForm : FrontOperationForm
	{
		/// <summary>
		/// Set only while the picker is open: SelectColor creates it only when this is null, then
		/// disposes it and clears it again.
		/// </summary>
		private SelectColorForm selectColorForm;
		private bool changed = false;
		/// <summary>
		/// Saved from RetrieveLights when the form loads and passed to ApplyLights on Cancel.
		/// </summary>
		private ArrayList lights ;
		/// <summary>
		/// Global ambient color and head-light state saved at load, restored by Cancel.
		/// </summary>
		Color globalAmbientColorSave ;
		bool headLightOn ;
		
		private System.Windows.Forms.Button btnReset;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label lblFirstLightColor;
		private System.Windows.Forms.Label lblGlobalAmbientColor;
		private System.Windows.Forms.Label lblSecondLightColor;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Label lblSecondLightColorAmbient;
		private System.Windows.Forms.Label lblFirstLightColorAmbient;
		private System.Windows.Forms.Label lblSecondLightColorSpecular;
		private System.Windows.Forms.Label lblFirstLightColorSpecular;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.CheckBox cbxHeadLight;
        private System.Windows.Forms.Label lblFirstLight;
        private System.Windows.Forms.Label lblSecondLight;
        private System.Windows.Forms.Label lblThirdLightColorSpecular;
        private System.Windows.Forms.Label lblThirdLightColorAmbient;
        private System.Windows.Forms.Label lblThirdLightColor;
        private System.Windows.Forms.Label lblThirdLight;
        private System.Windows.Forms.Button btnResetDirection;
        private Button btnResetColor;
        private Button btnBlackOut;
		private System.ComponentModel.Container components = null;

		public EnvironmentLightingSettingForm( BaseGraphicWindow graphicWindow,
			FrontOperationForm parentForm )
			:base( graphicWindow, parentForm )
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
			this.btnReset = new System.Windows.Forms.Button();
			this.lblFirstLightColor = new System.Windows.Forms.Label();
			this.lblFirstLight = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.lblGlobalAmbientColor = new System.Windows.Forms.Label();
			this.lblSecondLight = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.btnResetColor = new System.Windows.Forms.Button();
			this.btnResetDirection = new System.Windows.Forms.Button();
			this.lblThirdLight = new System.Windows.Forms.Label();
			this.lblThirdLightColorSpecular = new System.Windows.Forms.Label();
			this.lblThirdLightColorAmbient = new System.Windows.Forms.Label();
			this.lblThirdLightColor = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.lblSecondLightColorSpecular = new System.Windows.Forms.Label();
			this.lblFirstLightColorSpecular = new System.Windows.Forms.Label();
			this.lblSecondLightColorAmbient = new System.Windows.Forms.Label();
			this.lblFirstLightColorAmbient = new System.Windows.Forms.Label();
			this.lblSecondLightColor = new System.Windows.Forms.Label();
			this.cbxHeadLight = new System.Windows.Forms.CheckBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnBlackOut = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnReset
			// 
			this.btnReset.Location = new System.Drawing.Point(184, 144);
			this.btnReset.Name = "btnReset";
			this.btnReset.Size = new System.Drawing.Size(96, 23);
			this.btnReset.TabIndex = 0;
			this.btnReset.Text = "Reset All";
			this.btnReset.Visible = false;
			this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
			// 
			// lblFirstLightColor
			// 
			this.lblFirstLightColor.AllowDrop = true;
			this.lblFirstLightColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblFirstLightColor.Location = new System.Drawing.Point(95, 38);
			this.lblFirstLightColor.Name = "lblFirstLightColor";
			this.lblFirstLightColor.Size = new System.Drawing.Size(24, 24);
			this.lblFirstLightColor.TabIndex = 1;
			this.lblFirstLightColor.Click += new System.EventHandler(this.lblColor_Click);
			this.lblFirstLightColor.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblFirstLightColor.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblFirstLightColor.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblFirstLight
			// 
			this.lblFirstLight.Location = new System.Drawing.Point(16, 38);
			this.lblFirstLight.Name = "lblFirstLight";
			this.lblFirstLight.Size = new System.Drawing.Size(64, 23);
			this.lblFirstLight.TabIndex = 2;
			this.lblFirstLight.Text = "First light";
			this.lblFirstLight.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(27, 139);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(112, 23);
			this.label3.TabIndex = 4;
			this.label3.Text = "Global ambient color";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lblGlobalAmbientColor
			// 
			this.lblGlobalAmbientColor.AllowDrop = true;
			this.lblGlobalAmbientColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblGlobalAmbientColor.Location = new System.Drawing.Point(149, 139);
			this.lblGlobalAmbientColor.Name = "lblGlobalAmbientColor";
			this.lblGlobalAmbientColor.Size = new System.Drawing.Size(24, 24);
			this.lblGlobalAmbientColor.TabIndex = 3;
			this.lblGlobalAmbientColor.Click += new System.EventHandler(this.lblColor_Click);
			this.lblGlobalAmbientColor.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblGlobalAmbientColor.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblGlobalAmbientColor.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblSecondLight
			// 
			this.lblSecondLight.Location = new System.Drawing.Point(8, 68);
			this.lblSecondLight.Name = "lblSecondLight";
			this.lblSecondLight.Size = new System.Drawing.Size(72, 23);
			this.lblSecondLight.TabIndex = 6;
			this.lblSecondLight.Text = "Second light";
			this.lblSecondLight.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.btnBlackOut);
			this.groupBox1.Controls.Add(this.btnResetColor);
			this.groupBox1.Controls.Add(this.btnResetDirection);
			this.groupBox1.Controls.Add(this.lblThirdLight);
			this.groupBox1.Controls.Add(this.lblThirdLightColorSpecular);
			this.groupBox1.Controls.Add(this.lblThirdLightColorAmbient);
			this.groupBox1.Controls.Add(this.lblThirdLightColor);
			this.groupBox1.Controls.Add(this.label10);
			this.groupBox1.Controls.Add(this.label8);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.lblSecondLightColorSpecular);
			this.groupBox1.Controls.Add(this.lblFirstLightColorSpecular);
			this.groupBox1.Controls.Add(this.lblSecondLightColorAmbient);
			this.groupBox1.Controls.Add(this.lblFirstLightColorAmbient);
			this.groupBox1.Controls.Add(this.lblSecondLightColor);
			this.groupBox1.Controls.Add(this.lblGlobalAmbientColor);
			this.groupBox1.Controls.Add(this.lblSecondLight);
			this.groupBox1.Controls.Add(this.lblFirstLightColor);
			this.groupBox1.Controls.Add(this.lblFirstLight);
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.cbxHeadLight);
			this.groupBox1.Controls.Add(this.btnReset);
			this.groupBox1.Location = new System.Drawing.Point(8, 2);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(261, 254);
			this.groupBox1.TabIndex = 7;
			this.groupBox1.TabStop = false;
			// 
			// btnResetColor
			// 
			this.btnResetColor.Location = new System.Drawing.Point(8, 200);
			this.btnResetColor.Name = "btnResetColor";
			this.btnResetColor.Size = new System.Drawing.Size(120, 20);
			this.btnResetColor.TabIndex = 24;
			this.btnResetColor.Text = "Reset Colors";
			this.btnResetColor.Click += new System.EventHandler(this.btnResetColor_Click);
			// 
			// btnResetDirection
			// 
			this.btnResetDirection.Location = new System.Drawing.Point(8, 224);
			this.btnResetDirection.Name = "btnResetDirection";
			this.btnResetDirection.Size = new System.Drawing.Size(120, 20);
			this.btnResetDirection.TabIndex = 23;
			this.btnResetDirection.Text = "Reset Directions";
			this.btnResetDirection.Click += new System.EventHandler(this.btnResetDirection_Click);
			// 
			// lblThirdLight
			// 
			this.lblThirdLight.Location = new System.Drawing.Point(23, 98);
			this.lblThirdLight.Name = "lblThirdLight";
			this.lblThirdLight.Size = new System.Drawing.Size(57, 23);
			this.lblThirdLight.TabIndex = 22;
			this.lblThirdLight.Text = "Third light";
			this.lblThirdLight.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// lblThirdLightColorSpecular
			// 
			this.lblThirdLightColorSpecular.AllowDrop = true;
			this.lblThirdLightColorSpecular.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblThirdLightColorSpecular.Location = new System.Drawing.Point(204, 98);
			this.lblThirdLightColorSpecular.Name = "lblThirdLightColorSpecular";
			this.lblThirdLightColorSpecular.Size = new System.Drawing.Size(24, 24);
			this.lblThirdLightColorSpecular.TabIndex = 21;
			this.lblThirdLightColorSpecular.Click += new System.EventHandler(this.lblColor_Click);
			this.lblThirdLightColorSpecular.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblThirdLightColorSpecular.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblThirdLightColorSpecular.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblThirdLightColorAmbient
			// 
			this.lblThirdLightColorAmbient.AllowDrop = true;
			this.lblThirdLightColorAmbient.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblThirdLightColorAmbient.Location = new System.Drawing.Point(149, 98);
			this.lblThirdLightColorAmbient.Name = "lblThirdLightColorAmbient";
			this.lblThirdLightColorAmbient.Size = new System.Drawing.Size(24, 24);
			this.lblThirdLightColorAmbient.TabIndex = 20;
			this.lblThirdLightColorAmbient.Click += new System.EventHandler(this.lblColor_Click);
			this.lblThirdLightColorAmbient.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblThirdLightColorAmbient.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblThirdLightColorAmbient.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblThirdLightColor
			// 
			this.lblThirdLightColor.AllowDrop = true;
			this.lblThirdLightColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblThirdLightColor.Location = new System.Drawing.Point(95, 98);
			this.lblThirdLightColor.Name = "lblThirdLightColor";
			this.lblThirdLightColor.Size = new System.Drawing.Size(24, 24);
			this.lblThirdLightColor.TabIndex = 19;
			this.lblThirdLightColor.Click += new System.EventHandler(this.lblColor_Click);
			this.lblThirdLightColor.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblThirdLightColor.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblThirdLightColor.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(200, 16);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(53, 12);
			this.label10.TabIndex = 16;
			this.label10.Text = "Specular";
			this.label10.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(146, 16);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(46, 12);
			this.label8.TabIndex = 15;
			this.label8.Text = "Ambient";
			this.label8.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(92, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(44, 12);
			this.label4.TabIndex = 14;
			this.label4.Text = "Diffuse";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// lblSecondLightColorSpecular
			// 
			this.lblSecondLightColorSpecular.AllowDrop = true;
			this.lblSecondLightColorSpecular.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblSecondLightColorSpecular.Location = new System.Drawing.Point(204, 68);
			this.lblSecondLightColorSpecular.Name = "lblSecondLightColorSpecular";
			this.lblSecondLightColorSpecular.Size = new System.Drawing.Size(24, 24);
			this.lblSecondLightColorSpecular.TabIndex = 13;
			this.lblSecondLightColorSpecular.Click += new System.EventHandler(this.lblColor_Click);
			this.lblSecondLightColorSpecular.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblSecondLightColorSpecular.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblSecondLightColorSpecular.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblFirstLightColorSpecular
			// 
			this.lblFirstLightColorSpecular.AllowDrop = true;
			this.lblFirstLightColorSpecular.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblFirstLightColorSpecular.Location = new System.Drawing.Point(204, 38);
			this.lblFirstLightColorSpecular.Name = "lblFirstLightColorSpecular";
			this.lblFirstLightColorSpecular.Size = new System.Drawing.Size(24, 24);
			this.lblFirstLightColorSpecular.TabIndex = 11;
			this.lblFirstLightColorSpecular.Click += new System.EventHandler(this.lblColor_Click);
			this.lblFirstLightColorSpecular.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblFirstLightColorSpecular.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblFirstLightColorSpecular.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblSecondLightColorAmbient
			// 
			this.lblSecondLightColorAmbient.AllowDrop = true;
			this.lblSecondLightColorAmbient.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblSecondLightColorAmbient.Location = new System.Drawing.Point(149, 68);
			this.lblSecondLightColorAmbient.Name = "lblSecondLightColorAmbient";
			this.lblSecondLightColorAmbient.Size = new System.Drawing.Size(24, 24);
			this.lblSecondLightColorAmbient.TabIndex = 10;
			this.lblSecondLightColorAmbient.Click += new System.EventHandler(this.lblColor_Click);
			this.lblSecondLightColorAmbient.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblSecondLightColorAmbient.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblSecondLightColorAmbient.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblFirstLightColorAmbient
			// 
			this.lblFirstLightColorAmbient.AllowDrop = true;
			this.lblFirstLightColorAmbient.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblFirstLightColorAmbient.Location = new System.Drawing.Point(149, 38);
			this.lblFirstLightColorAmbient.Name = "lblFirstLightColorAmbient";
			this.lblFirstLightColorAmbient.Size = new System.Drawing.Size(24, 24);
			this.lblFirstLightColorAmbient.TabIndex = 8;
			this.lblFirstLightColorAmbient.Click += new System.EventHandler(this.lblColor_Click);
			this.lblFirstLightColorAmbient.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblFirstLightColorAmbient.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblFirstLightColorAmbient.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// lblSecondLightColor
			// 
			this.lblSecondLightColor.AllowDrop = true;
			this.lblSecondLightColor.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.lblSecondLightColor.Location = new System.Drawing.Point(95, 68);
			this.lblSecondLightColor.Name = "lblSecondLightColor";
			this.lblSecondLightColor.Size = new System.Drawing.Size(24, 24);
			this.lblSecondLightColor.TabIndex = 7;
			this.lblSecondLightColor.Click += new System.EventHandler(this.lblColor_Click);
			this.lblSecondLightColor.DragDrop += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragDrop);
			this.lblSecondLightColor.DragEnter += new System.Windows.Forms.DragEventHandler(this.lblSecondLightColor_DragEnter);
			this.lblSecondLightColor.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lblSecondLightColor_MouseMove);
			// 
			// cbxHeadLight
			// 
			this.cbxHeadLight.Location = new System.Drawing.Point(144, 200);
			this.cbxHeadLight.Name = "cbxHeadLight";
			this.cbxHeadLight.Size = new System.Drawing.Size(85, 24);
			this.cbxHeadLight.TabIndex = 17;
			this.cbxHeadLight.Text = "Head Light";
			this.cbxHeadLight.CheckedChanged += new System.EventHandler(this.cbxHeadLight_CheckedChanged);
			// 
			// btnOK
			// 
			this.btnOK.Location = new System.Drawing.Point(144, 264);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(64, 23);
			this.btnOK.TabIndex = 8;
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(64, 264);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(64, 23);
			this.btnCancel.TabIndex = 9;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnBlackOut
			// 
			this.btnBlackOut.Location = new System.Drawing.Point(8, 176);
			this.btnBlackOut.Name = "btnBlackOut";
			this.btnBlackOut.Size = new System.Drawing.Size(120, 20);
			this.btnBlackOut.TabIndex = 25;
			this.btnBlackOut.Text = "Black Out All Lights";
			this.btnBlackOut.Click += new System.EventHandler(this.btnBlackOut_Click);
			// 
			// EnvironmentLightingSettingForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(278, 296);
			this.ControlBox = false;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.groupBox1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EnvironmentLightingSettingForm";
			this.Text = "Environment Lighting";
			this.Load += new System.EventHandler(this.EnvironmentLightingSettingForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Hides every control in the group box, then shows only the first light's caption, its
		/// diffuse and specular swatches, the three column headings and the Reset Colors button. OK
		/// and Cancel sit outside the group box and stay visible.
		/// </summary>
		public void SetAsNormalViewerStyle()
		{
			foreach ( Control c in groupBox1.Controls )
			{
				c.Visible = false;
			}
			lblFirstLight.Visible = true ;
			lblFirstLightColor.Visible = true ;
			lblFirstLightColorSpecular.Visible = true ;
			label4.Visible = true ;
			label8.Visible = true ;
			label10.Visible = true ;
			btnResetColor .Visible = true ;

		}


		/// <summary>
		/// The saved values are taken before anything is changed. The handler is called directly
		/// because setting Checked to the value it already has raises no CheckedChanged event, so
		/// without this call the head-light state, the caption enabling and the redraw could be
		/// skipped.
		/// </summary>
		private void EnvironmentLightingSettingForm_Load(object sender, System.EventArgs e)
		{
			lights = graphicWindow.RetrieveLights() ;
			globalAmbientColorSave = graphicWindow.GlobalAmbientColor ;
			headLightOn = graphicWindow.HeadLightOn ;

			cbxHeadLight.Checked = graphicWindow.HeadLightOn ;
			SetColorLbelBackColor();
			cbxHeadLight_CheckedChanged( null, null );
		}

		/// <summary>
		/// Copies the window's light colors into the swatches, the reverse of ApplySetting. Indexes
		/// 0 to 2 are read, so the window must hold at least three lights.
		/// </summary>
		private void SetColorLbelBackColor()
		{
			lblFirstLightColor.BackColor = graphicWindow.lights[0].Diffuse;
			lblFirstLightColorAmbient.BackColor = graphicWindow.lights[0].Ambient;
			lblFirstLightColorSpecular.BackColor = graphicWindow.lights[0].Specular;
			lblSecondLightColor.BackColor = graphicWindow.lights[1].Diffuse;
			lblSecondLightColorAmbient.BackColor = graphicWindow.lights[1].Ambient;
			lblSecondLightColorSpecular.BackColor = graphicWindow.lights[1].Specular;
			lblThirdLightColor.BackColor = graphicWindow.lights[2].Diffuse ;
			lblThirdLightColorAmbient.BackColor = graphicWindow.lights[2].Ambient ;
			lblThirdLightColorSpecular.BackColor = graphicWindow.lights[2].Specular ;
			lblGlobalAmbientColor.BackColor = graphicWindow.GlobalAmbientColor;

		}

		/// <summary>
		/// Returns true whenever the user confirms the picker with OK, even if the color is
		/// Color.Empty or matches the swatch; in those cases the swatch keeps its color but
		/// ApplySetting still runs. Five preset values are passed to the picker as they stand.
		/// </summary>
		private bool SelectColor( Label lbl )
		{  
			bool selected = false ;
			// Displays the color selection form
			if ( selectColorForm == null )
			{
				selectColorForm = new SelectColorForm(
					lbl.BackColor,
					new int[]{6908265, 8421504, 11119017, 12632256,13882323},
					graphicWindow, null ) ;
				if ( DialogResult.OK == selectColorForm.ShowDialog())
				{
					if ( selectColorForm.color != Color.Empty && 
						selectColorForm.color != lbl.BackColor )
					{
					lbl.BackColor = 
						selectColorForm.color;
					}
                    selected = true;
					changed = true ;
					ApplySetting();
				}
				selectColorForm.Dispose( ) ; 
				selectColorForm = null ;
			}
            return selected;
		}


		/// <summary>
		/// Redraws the scene whether or not a color was picked.
		/// </summary>
		private void lblColor_Click(object sender, System.EventArgs e)
		{
			SelectColor( (Label)sender );
			UpdateScene( true );
		}

		/// <summary>
		/// Nothing is saved here because every edit has already been applied to the window.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Sets a light's three colors first and then calls Apply for it. The global ambient color
		/// is written last.
		/// </summary>
		private void ApplySetting( )
		{
			graphicWindow.lights[0].Diffuse = lblFirstLightColor.BackColor;
			graphicWindow.lights[0].Ambient = lblFirstLightColorAmbient.BackColor;
			graphicWindow.lights[0].Specular = lblFirstLightColorSpecular.BackColor;
			graphicWindow.lights[0].Apply( false );
			graphicWindow.lights[1].Diffuse = lblSecondLightColor.BackColor;
			graphicWindow.lights[1].Ambient = lblSecondLightColorAmbient.BackColor;
			graphicWindow.lights[1].Specular = lblSecondLightColorSpecular.BackColor;
			graphicWindow.lights[1].Apply( false );
			graphicWindow.lights[2].Diffuse = lblThirdLightColor.BackColor ;
			graphicWindow.lights[2].Ambient = lblThirdLightColorAmbient .BackColor ;
			graphicWindow.lights[2].Specular = lblThirdLightColorSpecular.BackColor ;
			graphicWindow.lights[2].Apply(false);
			graphicWindow.GlobalAmbientColor = lblGlobalAmbientColor.BackColor;
		}

		/// <summary>
		/// Puts back the lights, global ambient color and head-light state saved at load, then
		/// redraws before closing.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			graphicWindow.ApplyLights( lights );
			graphicWindow.GlobalAmbientColor = globalAmbientColorSave ;
			graphicWindow.HeadLightOn = headLightOn ;
			UpdateScene( true );
			this.Close();
		}

		/// <summary>
		/// The dragged label itself is the drag data, as set up in the MouseMove handler. Dropping
		/// a swatch on itself does nothing, and only R, G and B are compared, so alpha is ignored:
		/// for example, 255,0,0 dropped on 255,0,0 with a different alpha leaves the target
		/// unchanged.
		/// </summary>
		private void lblSecondLightColor_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			Label srcLbl = ( Label)e.Data.GetData( typeof( Label ));
			Label destLbl = ( Label)sender;
			if ( destLbl != srcLbl )
			{
				Color srcLblColor = srcLbl.BackColor;
				if ( destLbl.BackColor.R != srcLblColor.R ||
					destLbl.BackColor.G != srcLblColor.G ||
					destLbl.BackColor.B != srcLblColor.B )
				{
					destLbl.BackColor = srcLblColor;
					changed = true ;
					ApplySetting();

					UpdateScene( true );
				}
			}
		}

		/// <summary>
		/// Accepts a drop only when the data is a Label; anything else shows the no-drop effect.
		/// </summary>
		private void lblSecondLightColor_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			if ( e.Data.GetDataPresent(typeof(Label) ))
			{
				e.Effect = DragDropEffects.Move;
			}
			else
				e.Effect = DragDropEffects.None ;
		}

		/// <summary>
		/// Every mouse move with the left button held starts a drag that carries the label as its
		/// data.
		/// </summary>
		private void lblSecondLightColor_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if ( e.Button == MouseButtons.Left )
			{
				((Control)sender).DoDragDrop( (Control)sender, DragDropEffects.Move);
			}
		}

		/// <summary>
		/// Only the second and third light captions are disabled while the head light is on; their
		/// swatches stay enabled.
		/// </summary>
		private void cbxHeadLight_CheckedChanged(object sender, System.EventArgs e)
		{
			graphicWindow.HeadLightOn = cbxHeadLight.Checked  ;
			UpdateScene( true );
			lblSecondLight.Enabled =  !cbxHeadLight.Checked ;
			lblThirdLight.Enabled =  !cbxHeadLight.Checked ;

		}

        /// <summary>
        /// The button is hidden in the designer. Unchecking the box raises CheckedChanged only if
        /// it was checked, and the swatches are refreshed because the window's colors change.
        /// </summary>
        private void btnReset_Click(object sender, System.EventArgs e)
        {
            cbxHeadLight.Checked = false;
            graphicWindow.SetEnvironmentLighting( true );
            SetColorLbelBackColor();
            UpdateScene(true);
        }

        /// <summary>
        /// Does nothing while the head light is on. The swatches are refreshed after the reset.
        /// </summary>
        private void btnResetDirection_Click(object sender, System.EventArgs e)
        {
            if (!graphicWindow.HeadLightOn)
            {

                graphicWindow.ResetLightDirections();
                SetColorLbelBackColor();
                UpdateScene(true);
            }
        }

        private void btnResetColor_Click(object sender, EventArgs e)
        {
            // Each light's Enabled flag is saved before the reset and restored afterwards, so
            // resetting colors never switches a light on or off; only lights whose flag changed
            // are reapplied.
            bool[] sts = new bool[graphicWindow.lights.Length];
            for (int i = 0; i < graphicWindow.lights.Length; i++)
                sts[i] = graphicWindow.lights[i].Enabled;

            graphicWindow.ResetLightColors();
            SetColorLbelBackColor();

            // Only lights whose Enabled flag the reset changed are set back and applied again.
            for (int i = 0; i < graphicWindow.lights.Length; i++)
                if (graphicWindow.lights[i].Enabled != sts[i])
                {
                    graphicWindow.lights[i].Enabled = sts[i];
                    graphicWindow.lights[i].Apply(false);
                }


            UpdateScene(true);
        }

        private void btnBlackOut_Click(object sender, EventArgs e)
        {
            // Same save and restore of Enabled as the color reset, so blacking out changes colors
            // only and leaves each light's on or off state as it was.
            bool[] sts = new bool[graphicWindow.lights.Length];
            for (int i = 0; i < graphicWindow.lights.Length; i++)
                sts[i] = graphicWindow.lights[i].Enabled;

            graphicWindow.BlackOutLightColors();
            SetColorLbelBackColor();

            // Lights whose Enabled flag the black-out left alone are not applied again.
            for (int i = 0; i < graphicWindow.lights.Length; i++)
            {
                if (graphicWindow.lights[i].Enabled != sts[i])
                {
                    graphicWindow.lights[i].Enabled = sts[i];
                    graphicWindow.lights[i].Apply(false);
                }
            }
            UpdateScene(true);

        }

	}
}
