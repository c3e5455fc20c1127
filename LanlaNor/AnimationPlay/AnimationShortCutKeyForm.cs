/*
 * Lets the user pick one letter A–Z as the shortcut key of the current animation, shown as 26
 * push-style toggle buttons in three keyboard-like rows. On load, SetKeyCheckBoxCheckeState asks
 * addCharacterForm for the current key and the keys already taken, disables the taken letters and
 * presses the current one. Clicking a letter releases every other letter and sends the chosen key
 * back through SetAnimationKey. Releasing the pressed letter sends an empty key. Closing the form
 * clears addCharacterForm's reference to it.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using LanlaNor;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// AnimationShortCutKeyForm için özet açıklama
	/// </summary>
	public class AnimationShortCutKeyForm : FrontOperationForm
	{
		/// <summary>
		/// Owner that supplies the current and used keys and receives the chosen one; Load, the
		/// click handler and Closing all dereference it, so the parameterless constructor suits
		/// only the designer.
		/// </summary>
		AddCharacterForm addCharacterForm;
		private CheckBox cbxQ;
		private CheckBox cbxW;
		private CheckBox cbxR;
		private CheckBox cbxE;
		private CheckBox cbxY;
		private CheckBox cbxT;
		private CheckBox cbxO;
		private CheckBox cbxI;
		private CheckBox cbxU;
		private CheckBox cbxP;
		private CheckBox cbxL;
		private CheckBox cbxK;
		private CheckBox cbxJ;
		private CheckBox cbxH;
		private CheckBox cbxG;
		private CheckBox cbxF;
		private CheckBox cbxD;
		private CheckBox cbxS;
		private CheckBox cbxA;
		private CheckBox cbxM;
		private CheckBox cbxN;
		private CheckBox cbxB;
		private CheckBox cbxV;
		private CheckBox cbxC;
		private CheckBox cbxX;
		private CheckBox cbxZ;
		private GroupBox groupBox1;
		private GroupBox groupBox2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AnimationShortCutKeyForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Passes the graphic window and parent form to the base form and keeps the owner for key
		/// exchange.
		/// </summary>
		public AnimationShortCutKeyForm(AddCharacterForm addCharacterForm, BaseGraphicWindow graphicWindow, FrontOperationForm parent): base(graphicWindow,parent)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.addCharacterForm = addCharacterForm;
		}

		/// <summary>
		/// Kullanılan tüm kaynakları temizleyin.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Tasarımcı desteği için gerekli metot - bu metodun içeriğini
		/// kod düzenleyicisi ile değiştirmeyin.
		/// </summary>
		private void InitializeComponent()
		{
			this.cbxQ = new System.Windows.Forms.CheckBox();
			this.cbxW = new System.Windows.Forms.CheckBox();
			this.cbxR = new System.Windows.Forms.CheckBox();
			this.cbxE = new System.Windows.Forms.CheckBox();
			this.cbxY = new System.Windows.Forms.CheckBox();
			this.cbxT = new System.Windows.Forms.CheckBox();
			this.cbxO = new System.Windows.Forms.CheckBox();
			this.cbxI = new System.Windows.Forms.CheckBox();
			this.cbxU = new System.Windows.Forms.CheckBox();
			this.cbxP = new System.Windows.Forms.CheckBox();
			this.cbxL = new System.Windows.Forms.CheckBox();
			this.cbxK = new System.Windows.Forms.CheckBox();
			this.cbxJ = new System.Windows.Forms.CheckBox();
			this.cbxH = new System.Windows.Forms.CheckBox();
			this.cbxG = new System.Windows.Forms.CheckBox();
			this.cbxF = new System.Windows.Forms.CheckBox();
			this.cbxD = new System.Windows.Forms.CheckBox();
			this.cbxS = new System.Windows.Forms.CheckBox();
			this.cbxA = new System.Windows.Forms.CheckBox();
			this.cbxM = new System.Windows.Forms.CheckBox();
			this.cbxN = new System.Windows.Forms.CheckBox();
			this.cbxB = new System.Windows.Forms.CheckBox();
			this.cbxV = new System.Windows.Forms.CheckBox();
			this.cbxC = new System.Windows.Forms.CheckBox();
			this.cbxX = new System.Windows.Forms.CheckBox();
			this.cbxZ = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// cbxQ
			// 
			this.cbxQ.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxQ.Location = new System.Drawing.Point(8, 16);
			this.cbxQ.Name = "cbxQ";
			this.cbxQ.Size = new System.Drawing.Size(24, 24);
			this.cbxQ.TabIndex = 0;
			this.cbxQ.Text = "Q";
			this.cbxQ.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxQ.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxW
			// 
			this.cbxW.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxW.Location = new System.Drawing.Point(32, 16);
			this.cbxW.Name = "cbxW";
			this.cbxW.Size = new System.Drawing.Size(24, 24);
			this.cbxW.TabIndex = 1;
			this.cbxW.Text = "W";
			this.cbxW.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxW.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxR
			// 
			this.cbxR.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxR.Location = new System.Drawing.Point(80, 16);
			this.cbxR.Name = "cbxR";
			this.cbxR.Size = new System.Drawing.Size(24, 24);
			this.cbxR.TabIndex = 3;
			this.cbxR.Text = "R";
			this.cbxR.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxR.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxE
			// 
			this.cbxE.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxE.Location = new System.Drawing.Point(56, 16);
			this.cbxE.Name = "cbxE";
			this.cbxE.Size = new System.Drawing.Size(24, 24);
			this.cbxE.TabIndex = 2;
			this.cbxE.Text = "E";
			this.cbxE.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxE.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxY
			// 
			this.cbxY.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxY.Location = new System.Drawing.Point(128, 16);
			this.cbxY.Name = "cbxY";
			this.cbxY.Size = new System.Drawing.Size(24, 24);
			this.cbxY.TabIndex = 5;
			this.cbxY.Text = "Y";
			this.cbxY.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxY.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxT
			// 
			this.cbxT.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxT.Location = new System.Drawing.Point(104, 16);
			this.cbxT.Name = "cbxT";
			this.cbxT.Size = new System.Drawing.Size(24, 24);
			this.cbxT.TabIndex = 4;
			this.cbxT.Text = "T";
			this.cbxT.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxT.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxO
			// 
			this.cbxO.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxO.Location = new System.Drawing.Point(200, 16);
			this.cbxO.Name = "cbxO";
			this.cbxO.Size = new System.Drawing.Size(24, 24);
			this.cbxO.TabIndex = 8;
			this.cbxO.Text = "O";
			this.cbxO.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxO.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxI
			// 
			this.cbxI.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxI.Location = new System.Drawing.Point(176, 16);
			this.cbxI.Name = "cbxI";
			this.cbxI.Size = new System.Drawing.Size(24, 24);
			this.cbxI.TabIndex = 7;
			this.cbxI.Text = "I";
			this.cbxI.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxI.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxU
			// 
			this.cbxU.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxU.Location = new System.Drawing.Point(152, 16);
			this.cbxU.Name = "cbxU";
			this.cbxU.Size = new System.Drawing.Size(24, 24);
			this.cbxU.TabIndex = 6;
			this.cbxU.Text = "U";
			this.cbxU.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxU.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxP
			// 
			this.cbxP.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxP.Location = new System.Drawing.Point(224, 16);
			this.cbxP.Name = "cbxP";
			this.cbxP.Size = new System.Drawing.Size(24, 24);
			this.cbxP.TabIndex = 9;
			this.cbxP.Text = "P";
			this.cbxP.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxP.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxL
			// 
			this.cbxL.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxL.Location = new System.Drawing.Point(211, 48);
			this.cbxL.Name = "cbxL";
			this.cbxL.Size = new System.Drawing.Size(24, 24);
			this.cbxL.TabIndex = 20;
			this.cbxL.Text = "L";
			this.cbxL.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxL.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxK
			// 
			this.cbxK.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxK.Location = new System.Drawing.Point(187, 48);
			this.cbxK.Name = "cbxK";
			this.cbxK.Size = new System.Drawing.Size(24, 24);
			this.cbxK.TabIndex = 19;
			this.cbxK.Text = "K";
			this.cbxK.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxK.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxJ
			// 
			this.cbxJ.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxJ.Location = new System.Drawing.Point(163, 48);
			this.cbxJ.Name = "cbxJ";
			this.cbxJ.Size = new System.Drawing.Size(24, 24);
			this.cbxJ.TabIndex = 18;
			this.cbxJ.Text = "J";
			this.cbxJ.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxJ.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxH
			// 
			this.cbxH.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxH.Location = new System.Drawing.Point(139, 48);
			this.cbxH.Name = "cbxH";
			this.cbxH.Size = new System.Drawing.Size(24, 24);
			this.cbxH.TabIndex = 17;
			this.cbxH.Text = "H";
			this.cbxH.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxH.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxG
			// 
			this.cbxG.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxG.Location = new System.Drawing.Point(115, 48);
			this.cbxG.Name = "cbxG";
			this.cbxG.Size = new System.Drawing.Size(24, 24);
			this.cbxG.TabIndex = 16;
			this.cbxG.Text = "G";
			this.cbxG.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxG.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxF
			// 
			this.cbxF.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxF.Location = new System.Drawing.Point(91, 48);
			this.cbxF.Name = "cbxF";
			this.cbxF.Size = new System.Drawing.Size(24, 24);
			this.cbxF.TabIndex = 15;
			this.cbxF.Text = "F";
			this.cbxF.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxF.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxD
			// 
			this.cbxD.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxD.Location = new System.Drawing.Point(67, 48);
			this.cbxD.Name = "cbxD";
			this.cbxD.Size = new System.Drawing.Size(24, 24);
			this.cbxD.TabIndex = 14;
			this.cbxD.Text = "D";
			this.cbxD.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxD.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxS
			// 
			this.cbxS.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxS.Location = new System.Drawing.Point(43, 48);
			this.cbxS.Name = "cbxS";
			this.cbxS.Size = new System.Drawing.Size(24, 24);
			this.cbxS.TabIndex = 13;
			this.cbxS.Text = "S";
			this.cbxS.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxS.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxA
			// 
			this.cbxA.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxA.Location = new System.Drawing.Point(19, 48);
			this.cbxA.Name = "cbxA";
			this.cbxA.Size = new System.Drawing.Size(24, 24);
			this.cbxA.TabIndex = 12;
			this.cbxA.Text = "A";
			this.cbxA.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxA.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxM
			// 
			this.cbxM.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxM.Location = new System.Drawing.Point(174, 80);
			this.cbxM.Name = "cbxM";
			this.cbxM.Size = new System.Drawing.Size(24, 24);
			this.cbxM.TabIndex = 30;
			this.cbxM.Text = "M";
			this.cbxM.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxM.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxN
			// 
			this.cbxN.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxN.Location = new System.Drawing.Point(150, 80);
			this.cbxN.Name = "cbxN";
			this.cbxN.Size = new System.Drawing.Size(24, 24);
			this.cbxN.TabIndex = 29;
			this.cbxN.Text = "N";
			this.cbxN.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxN.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxB
			// 
			this.cbxB.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxB.Location = new System.Drawing.Point(126, 80);
			this.cbxB.Name = "cbxB";
			this.cbxB.Size = new System.Drawing.Size(24, 24);
			this.cbxB.TabIndex = 28;
			this.cbxB.Text = "B";
			this.cbxB.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxB.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxV
			// 
			this.cbxV.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxV.Location = new System.Drawing.Point(102, 80);
			this.cbxV.Name = "cbxV";
			this.cbxV.Size = new System.Drawing.Size(24, 24);
			this.cbxV.TabIndex = 27;
			this.cbxV.Text = "V";
			this.cbxV.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxV.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxC
			// 
			this.cbxC.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxC.Location = new System.Drawing.Point(78, 80);
			this.cbxC.Name = "cbxC";
			this.cbxC.Size = new System.Drawing.Size(24, 24);
			this.cbxC.TabIndex = 26;
			this.cbxC.Text = "C";
			this.cbxC.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxC.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxX
			// 
			this.cbxX.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxX.Location = new System.Drawing.Point(54, 80);
			this.cbxX.Name = "cbxX";
			this.cbxX.Size = new System.Drawing.Size(24, 24);
			this.cbxX.TabIndex = 25;
			this.cbxX.Text = "X";
			this.cbxX.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxX.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// cbxZ
			// 
			this.cbxZ.Appearance = System.Windows.Forms.Appearance.Button;
			this.cbxZ.Location = new System.Drawing.Point(30, 80);
			this.cbxZ.Name = "cbxZ";
			this.cbxZ.Size = new System.Drawing.Size(24, 24);
			this.cbxZ.TabIndex = 24;
			this.cbxZ.Text = "Z";
			this.cbxZ.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.cbxZ.CheckedChanged += new System.EventHandler(this.cbx_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.cbxV);
			this.groupBox1.Controls.Add(this.cbxJ);
			this.groupBox1.Controls.Add(this.cbxW);
			this.groupBox1.Controls.Add(this.cbxM);
			this.groupBox1.Controls.Add(this.cbxO);
			this.groupBox1.Controls.Add(this.cbxC);
			this.groupBox1.Controls.Add(this.cbxX);
			this.groupBox1.Controls.Add(this.cbxZ);
			this.groupBox1.Controls.Add(this.cbxA);
			this.groupBox1.Controls.Add(this.cbxS);
			this.groupBox1.Controls.Add(this.cbxD);
			this.groupBox1.Controls.Add(this.cbxF);
			this.groupBox1.Controls.Add(this.cbxG);
			this.groupBox1.Controls.Add(this.cbxH);
			this.groupBox1.Controls.Add(this.cbxN);
			this.groupBox1.Controls.Add(this.cbxU);
			this.groupBox1.Controls.Add(this.cbxE);
			this.groupBox1.Controls.Add(this.cbxL);
			this.groupBox1.Controls.Add(this.cbxK);
			this.groupBox1.Controls.Add(this.cbxB);
			this.groupBox1.Controls.Add(this.cbxR);
			this.groupBox1.Controls.Add(this.cbxY);
			this.groupBox1.Controls.Add(this.cbxT);
			this.groupBox1.Controls.Add(this.cbxQ);
			this.groupBox1.Controls.Add(this.cbxP);
			this.groupBox1.Controls.Add(this.cbxI);
			this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.groupBox1.Location = new System.Drawing.Point(8, 8);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(256, 112);
			this.groupBox1.TabIndex = 31;
			this.groupBox1.TabStop = false;
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.groupBox1);
			this.groupBox2.Font = new System.Drawing.Font("MS Outlook", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(2)));
			this.groupBox2.Location = new System.Drawing.Point(8, 8);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(272, 128);
			this.groupBox2.TabIndex = 32;
			this.groupBox2.TabStop = false;
			// 
			// AnimationShortCutKeyForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 13);
			this.ClientSize = new System.Drawing.Size(290, 144);
			this.Controls.Add(this.groupBox2);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "AnimationShortCutKeyForm";
			this.Text = "Animation Short Cut Key Selection";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.AnimationShortCutKeyForm_Closing);
			this.Load += new System.EventHandler(this.AnimationShortCutKeyForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void AnimationShortCutKeyForm_Load(object sender, System.EventArgs e)
		{
			SetKeyCheckBoxCheckeState();

			TopMost = true;
		}
		/// <summary>
		/// Rebuilds button state from the owner, and can be called again while the form is open to
		/// resync it.
		/// </summary>
		public void SetKeyCheckBoxCheckeState()
		{
			string currentKey;
			ArrayList usedKeyList;
			addCharacterForm.GetCurrentAnimationKey( out currentKey, out usedKeyList );

			// The cast in this loop requires every control in groupBox1 to be a CheckBox.
			// Unchecking also fires cbx_CheckedChanged, which clears each yellow highlight.
			foreach(CheckBox cbx in groupBox1.Controls)
			{
				cbx.Checked = false;
				cbx.Enabled = true;
			}

			// A letter used by another animation is disabled, but the current animation's own
			// letter stays enabled so it can be released. For example, used {A, K} with current K
			// disables only A. Strings outside A–Z match no case and are ignored.
			foreach( String s in usedKeyList )
			{
				if( s != currentKey )
				{
					switch( s )
					{
						case "A":
							cbxA.Enabled = false;
							break;
						case "B":
							cbxB.Enabled = false;
							break;
						case "C":
							cbxC.Enabled = false;
							break;
						case "D":
							cbxD.Enabled = false;
							break;
						case "E":
							cbxE.Enabled = false;
							break;
						case "F":
							cbxF.Enabled = false;
							break;
						case "G":
							cbxG.Enabled = false;
							break;
						case "H":
							cbxH.Enabled = false;
							break;
						case "I":
							cbxI.Enabled = false;
							break;
						case "J":
							cbxJ.Enabled = false;
							break;
						case "K":
							cbxK.Enabled = false;
							break;
						case "L":
							cbxL.Enabled = false;
							break;
						case "M":
							cbxM.Enabled = false;
							break;
						case "N":
							cbxN.Enabled = false;
							break;
						case "O":
							cbxO.Enabled = false;
							break;
						case "P":
							cbxP.Enabled = false;
							break;
						case "Q":
							cbxQ.Enabled = false;
							break;
						case "R":
							cbxR.Enabled = false;
							break;
						case "S":
							cbxS.Enabled = false;
							break;
						case "T":
							cbxT.Enabled = false;
							break;
						case "U":
							cbxU.Enabled = false;
							break;
						case "V":
							cbxV.Enabled = false;
							break;
						case "W":
							cbxW.Enabled = false;
							break;
						case "X":
							cbxX.Enabled = false;
							break;
						case "Y":
							cbxY.Enabled = false;
							break;
						case "Z":
							cbxZ.Enabled = false;
							break;
					}
				}
			}

			// A null, empty or non-letter current key matches no case, so every button stays
			// unpressed. Pressing here fires the change handler, which highlights the button and
			// releases the others.
			switch( currentKey )
			{
				case "A":
					cbxA.Checked = true;
					break;
				case "B":
					cbxB.Checked = true;
					break;
				case "C":
					cbxC.Checked = true;
					break;
				case "D":
					cbxD.Checked = true;
					break;
				case "E":
					cbxE.Checked = true;
					break;
				case "F":
					cbxF.Checked = true;
					break;
				case "G":
					cbxG.Checked = true;
					break;
				case "H":
					cbxH.Checked = true;
					break;
				case "I":
					cbxI.Checked = true;
					break;
				case "J":
					cbxJ.Checked = true;
					break;
				case "K":
					cbxK.Checked = true;
					break;
				case "L":
					cbxL.Checked = true;
					break;
				case "M":
					cbxM.Checked = true;
					break;
				case "N":
					cbxN.Checked = true;
					break;
				case "O":
					cbxO.Checked = true;
					break;
				case "P":
					cbxP.Checked = true;
					break;
				case "Q":
					cbxQ.Checked = true;
					break;
				case "R":
					cbxR.Checked = true;
					break;
				case "S":
					cbxS.Checked = true;
					break;
				case "T":
					cbxT.Checked = true;
					break;
				case "U":
					cbxU.Checked = true;
					break;
				case "V":
					cbxV.Checked = true;
					break;
				case "W":
					cbxW.Checked = true;
					break;
				case "X":
					cbxX.Checked = true;
					break;
				case "Y":
					cbxY.Checked = true;
					break;
				case "Z":
					cbxZ.Checked = true;
					break;
			}
		}

		/// <summary>
		/// The Focused checks separate a user click from programmatic changes, such as the reset
		/// above or the release loop below. Only the button that has focus reports to the owner.
		/// </summary>
		private void cbx_CheckedChanged(object sender, System.EventArgs e)
		{
			CheckBox cbx = (CheckBox)sender;
			cbx.BackColor = cbx.Checked ? Color.Yellow : this.BackColor;

			// When the user releases the pressed letter, the animation is left with no shortcut.
			if( !cbx.Checked )
			{
				if( cbx.Focused )
				{
					addCharacterForm.SetAnimationKey("");
				}
			}
			else
			{
				// Keeps at most one letter pressed. The released buttons are not focused, so their
				// own handler calls do not send an empty key that would overwrite the new one.
				foreach(CheckBox checkBox in groupBox1.Controls)
				{
					if( checkBox != cbx && checkBox.Checked )
					{
						checkBox.Checked=false;
					}
				}

				if( cbx.Focused )
				{
					string key;
					// After the loop only the clicked button is checked, so this chain yields
					// exactly its letter. The trailing empty string is reached only if nothing is
					// checked.
					if( cbxA.Checked )
						key = "A";
					else if( cbxB.Checked )
						key = "B";
					else if( cbxC.Checked )
						key = "C";
					else if( cbxD.Checked )
						key = "D";
					else if( cbxE.Checked )
						key = "E";
					else if( cbxF.Checked )
						key = "F";
					else if( cbxG.Checked )
						key = "G";
					else if( cbxH.Checked )
						key = "H";
					else if( cbxI.Checked )
						key = "I";
					else if( cbxJ.Checked )
						key = "J";
					else if( cbxK.Checked )
						key = "K";
					else if( cbxL.Checked )
						key = "L";
					else if( cbxM.Checked )
						key = "M";
					else if( cbxN.Checked )
						key = "N";
					else if( cbxO.Checked )
						key = "O";
					else if( cbxP.Checked )
						key = "P";
					else if( cbxQ.Checked )
						key = "Q";
					else if( cbxR.Checked )
						key = "R";
					else if( cbxS.Checked )
						key = "S";
					else if( cbxT.Checked )
						key = "T";
					else if( cbxU.Checked )
						key = "U";
					else if( cbxV.Checked )
						key = "V";
					else if( cbxW.Checked )
						key = "W";
					else if( cbxX.Checked )
						key = "X";
					else if( cbxY.Checked )
						key = "Y";
					else if( cbxZ.Checked )
						key = "Z";
					else 
						key = "";

					addCharacterForm.SetAnimationKey(key);
				}
			}
		}

		private void AnimationShortCutKeyForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Tells the owner this window is gone, so the owner's field no longer refers to a
			// closed form.
			addCharacterForm.animationShortCutKeyForm = null;
		}


	}
}
