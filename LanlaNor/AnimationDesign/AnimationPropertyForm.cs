/*
 * Shows a dialog with an animation's file count, byte total, sound-file count and sound byte
 * total, and lets the user set its protection flag. The caller passes all four figures as
 * preformatted strings. After the dialog closes, the caller reads ApplyProtection to learn whether
 * Apply was pressed and reads ItemProtected for the chosen state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Summary description for Property.
	/// </summary>
	public class AnimationPropertyForm : FrontOperationForm
	{
		/// <summary>
		/// Stays false unless Apply is clicked, so closing the dialog any other way leaves it false
		/// and tells the caller to ignore ItemProtected.
		/// </summary>
		public bool ApplyProtection;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Label lblNumFile;
		private System.Windows.Forms.Label lblNumBytes;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox cbxProtected;
		private System.Windows.Forms.Label lblNumSoundFileBytes;
		private System.Windows.Forms.Label lblNumSoundFile;
		private System.Windows.Forms.GroupBox groupBox2;

		/// <summary>
		/// Reads the checkbox when asked, so it reflects whatever the user left ticked, whether or
		/// not Apply was pressed.
		/// </summary>
		public bool ItemProtected
		{
			get{return this.cbxProtected.Checked;}
		}
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AnimationPropertyForm(string itemName,
			string strNumFiles, string strTotalBytes,
			string strNumSoundFiles, string strTotalSoundBytes,
			bool itemProtected,
			bool canEditProtection, 
			BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
			:base(graphicWindow, parentForm)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// set our text 
			this.Text = "Animation: " + itemName;

			// set our content items
			this.lblNumFile.Text = strNumFiles;
			this.lblNumBytes.Text = strTotalBytes;
			this.lblNumSoundFile.Text = strNumSoundFiles;
			this.lblNumSoundFileBytes.Text = strTotalSoundBytes;

			//If this item is protected or not
			this.cbxProtected.Checked = itemProtected;

			// Disabling the whole Protection group also disables the Apply button inside it, so
			// ApplyProtection can never become true in this mode.
			if(!canEditProtection)
			{
				this.groupBox2.Enabled = false;
			}
			// wire the ok click
			this.btnOK.Click += new EventHandler(btnOK_Click);

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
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
			this.btnOK = new System.Windows.Forms.Button();
			this.lblNumFile = new System.Windows.Forms.Label();
			this.lblNumBytes = new System.Windows.Forms.Label();
			this.cbxProtected = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.lblNumSoundFileBytes = new System.Windows.Forms.Label();
			this.lblNumSoundFile = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnOK
			// 
			this.btnOK.BackColor = System.Drawing.Color.Silver;
			this.btnOK.Location = new System.Drawing.Point(72, 56);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "Apply";
			// 
			// lblNumFile
			// 
			this.lblNumFile.Location = new System.Drawing.Point(16, 24);
			this.lblNumFile.Name = "lblNumFile";
			this.lblNumFile.Size = new System.Drawing.Size(208, 24);
			this.lblNumFile.TabIndex = 7;
			this.lblNumFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblNumBytes
			// 
			this.lblNumBytes.Location = new System.Drawing.Point(16, 48);
			this.lblNumBytes.Name = "lblNumBytes";
			this.lblNumBytes.Size = new System.Drawing.Size(208, 24);
			this.lblNumBytes.TabIndex = 8;
			this.lblNumBytes.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// cbxProtected
			// 
			this.cbxProtected.Location = new System.Drawing.Point(32, 24);
			this.cbxProtected.Name = "cbxProtected";
			this.cbxProtected.Size = new System.Drawing.Size(192, 24);
			this.cbxProtected.TabIndex = 9;
			this.cbxProtected.Text = "Delete/ Override Protected";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.lblNumSoundFileBytes);
			this.groupBox1.Controls.Add(this.lblNumSoundFile);
			this.groupBox1.Controls.Add(this.lblNumBytes);
			this.groupBox1.Controls.Add(this.lblNumFile);
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(240, 128);
			this.groupBox1.TabIndex = 10;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Contents";
			// 
			// lblNumSoundFileBytes
			// 
			this.lblNumSoundFileBytes.Location = new System.Drawing.Point(16, 96);
			this.lblNumSoundFileBytes.Name = "lblNumSoundFileBytes";
			this.lblNumSoundFileBytes.Size = new System.Drawing.Size(208, 24);
			this.lblNumSoundFileBytes.TabIndex = 10;
			this.lblNumSoundFileBytes.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// lblNumSoundFile
			// 
			this.lblNumSoundFile.Location = new System.Drawing.Point(16, 72);
			this.lblNumSoundFile.Name = "lblNumSoundFile";
			this.lblNumSoundFile.Size = new System.Drawing.Size(208, 24);
			this.lblNumSoundFile.TabIndex = 9;
			this.lblNumSoundFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.cbxProtected);
			this.groupBox2.Controls.Add(this.btnOK);
			this.groupBox2.Location = new System.Drawing.Point(8, 144);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(240, 96);
			this.groupBox2.TabIndex = 11;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Protection";
			// 
			// AnimationPropertyForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(258, 248);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AnimationPropertyForm";
			this.Text = "";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void btnOK_Click(object sender, EventArgs e)
		{
			this.ApplyProtection = true;
			// Setting DialogResult on a form shown as a modal dialog closes it and returns OK to
			// the caller.
			this.DialogResult = DialogResult.OK;
		}
	}
}
