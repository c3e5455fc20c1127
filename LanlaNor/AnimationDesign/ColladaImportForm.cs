/*
 * Holds the COLLADA import dialog, which Import or Cancel closes with DialogResult OK or Cancel,
 * and reports its three check boxes through read-only properties. Selecting an animation row calls
 * an empty virtual hook, and so does changing the length spinner. Only a subclass that overrides
 * SetControlByAniLength and UpdateAniLengthFromControl keeps the spinner and the selected
 * animation's length in step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Options of a COLLADA import: the scene to import with its node tree and model count, its animations
    /// with the length each is scaled to, and how skins, animation and texture coordinates are taken. The up
    /// axis comes from the file. The derived form in ModelFormatConverter fills the scene controls.
    /// </summary>
    public class ColladaImportForm : FrontOperationForm
    {
        protected ComboBox cmbxScene;
        protected TreeView tvScene;
        protected Label lblNumbModels;
        protected ListView listViewAni;
        protected NumericUpDown nudAniLength;
        protected CheckBox cbxSkinBindPose;
        protected CheckBox cbxImportAnimation;
        protected CheckBox cbxFlipTextureCoordV;
        private Button btnOK;
        private Button btnCancel;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private Label label1;
        private Label label2;
        private Label label3;
        private ColumnHeader chdrName;
        private ColumnHeader chdrLength;
        private ColumnHeader chdrScaleTo;

        public ColladaImportForm(BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
        {
            // This must run before the two subscriptions below, because the list and the spinner
            // exist only once it has created them; subscribing first would throw
            // NullReferenceException.
            InitializeComponent();

            this.listViewAni.SelectedIndexChanged += new EventHandler(listViewAni_SelectedIndexChanged);
            this.nudAniLength.ValueChanged += new EventHandler(nudAniLength_ValueChanged);
        }

        /// <summary>Bones take their initial pose from the skin's bind matrices.</summary>
        public bool SkinBindPose
        {
            // Read live from the check box, which starts unchecked while the other two start
            // checked.
            get { return this.cbxSkinBindPose.Checked; }
        }

        public bool ImportAnimation
        {
            get { return this.cbxImportAnimation.Checked; }
        }

        public bool FlipTextureCoordV
        {
            get { return this.cbxFlipTextureCoordV.Checked; }
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbxScene = new System.Windows.Forms.ComboBox();
            this.tvScene = new System.Windows.Forms.TreeView();
            this.label2 = new System.Windows.Forms.Label();
            this.lblNumbModels = new System.Windows.Forms.Label();
            this.cbxSkinBindPose = new System.Windows.Forms.CheckBox();
            this.cbxImportAnimation = new System.Windows.Forms.CheckBox();
            this.cbxFlipTextureCoordV = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.listViewAni = new System.Windows.Forms.ListView();
            this.chdrName = new System.Windows.Forms.ColumnHeader();
            this.chdrLength = new System.Windows.Forms.ColumnHeader();
            this.chdrScaleTo = new System.Windows.Forms.ColumnHeader();
            this.label3 = new System.Windows.Forms.Label();
            this.nudAniLength = new System.Windows.Forms.NumericUpDown();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.nudAniLength)).BeginInit();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.cmbxScene);
            this.groupBox1.Controls.Add(this.tvScene);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.lblNumbModels);
            this.groupBox1.Controls.Add(this.cbxSkinBindPose);
            this.groupBox1.Controls.Add(this.cbxImportAnimation);
            this.groupBox1.Controls.Add(this.cbxFlipTextureCoordV);
            this.groupBox1.Location = new System.Drawing.Point(8, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(376, 248);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Scene";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Scene";
            // 
            // cmbxScene
            // 
            this.cmbxScene.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxScene.Location = new System.Drawing.Point(56, 16);
            this.cmbxScene.Name = "cmbxScene";
            this.cmbxScene.Size = new System.Drawing.Size(200, 21);
            this.cmbxScene.TabIndex = 1;
            // 
            // tvScene
            // 
            this.tvScene.Location = new System.Drawing.Point(8, 44);
            this.tvScene.Name = "tvScene";
            this.tvScene.Size = new System.Drawing.Size(248, 196);
            this.tvScene.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(264, 44);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(56, 16);
            this.label2.TabIndex = 3;
            this.label2.Text = "Models:";
            // 
            // lblNumbModels
            // 
            this.lblNumbModels.Location = new System.Drawing.Point(320, 44);
            this.lblNumbModels.Name = "lblNumbModels";
            this.lblNumbModels.Size = new System.Drawing.Size(48, 16);
            this.lblNumbModels.TabIndex = 4;
            this.lblNumbModels.Text = "0";
            // 
            // cbxSkinBindPose
            // 
            this.cbxSkinBindPose.Location = new System.Drawing.Point(264, 72);
            this.cbxSkinBindPose.Name = "cbxSkinBindPose";
            this.cbxSkinBindPose.Size = new System.Drawing.Size(104, 32);
            this.cbxSkinBindPose.TabIndex = 5;
            this.cbxSkinBindPose.Text = "Skin bind pose";
            // 
            // cbxImportAnimation
            // 
            this.cbxImportAnimation.Checked = true;
            this.cbxImportAnimation.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxImportAnimation.Location = new System.Drawing.Point(264, 108);
            this.cbxImportAnimation.Name = "cbxImportAnimation";
            this.cbxImportAnimation.Size = new System.Drawing.Size(104, 32);
            this.cbxImportAnimation.TabIndex = 6;
            this.cbxImportAnimation.Text = "Import animation";
            // 
            // cbxFlipTextureCoordV
            // 
            this.cbxFlipTextureCoordV.Checked = true;
            this.cbxFlipTextureCoordV.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxFlipTextureCoordV.Location = new System.Drawing.Point(264, 144);
            this.cbxFlipTextureCoordV.Name = "cbxFlipTextureCoordV";
            this.cbxFlipTextureCoordV.Size = new System.Drawing.Size(104, 32);
            this.cbxFlipTextureCoordV.TabIndex = 7;
            this.cbxFlipTextureCoordV.Text = "Flip Texcoord V";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.listViewAni);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.nudAniLength);
            this.groupBox2.Location = new System.Drawing.Point(8, 264);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(376, 176);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Animations";
            // 
            // listViewAni
            // 
            this.listViewAni.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chdrName,
            this.chdrLength,
            this.chdrScaleTo});
            this.listViewAni.FullRowSelect = true;
            this.listViewAni.HideSelection = false;
            this.listViewAni.Location = new System.Drawing.Point(8, 16);
            this.listViewAni.Name = "listViewAni";
            this.listViewAni.Size = new System.Drawing.Size(360, 120);
            this.listViewAni.TabIndex = 0;
            this.listViewAni.View = System.Windows.Forms.View.Details;
            // 
            // chdrName
            // 
            this.chdrName.Text = "Animation";
            this.chdrName.Width = 180;
            // 
            // chdrLength
            // 
            this.chdrLength.Text = "Length";
            this.chdrLength.Width = 80;
            // 
            // chdrScaleTo
            // 
            this.chdrScaleTo.Text = "Scale To";
            this.chdrScaleTo.Width = 80;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 148);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(104, 16);
            this.label3.TabIndex = 1;
            this.label3.Text = "Scale length to";
            // 
            // nudAniLength
            // 
            this.nudAniLength.Location = new System.Drawing.Point(112, 144);
            this.nudAniLength.Maximum = new decimal(new int[] {
            233,
            0,
            0,
            0});
            this.nudAniLength.Name = "nudAniLength";
            this.nudAniLength.Size = new System.Drawing.Size(64, 20);
            this.nudAniLength.TabIndex = 2;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(216, 448);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 24);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "Import";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(304, 448);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 24);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            // 
            // ColladaImportForm
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(392, 480);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ColladaImportForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Import Collada";
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.nudAniLength)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        private void listViewAni_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetControlByAniLength();
        }

        private void nudAniLength_ValueChanged(object sender, EventArgs e)
        {
            // ValueChanged also fires when an override of SetControlByAniLength sets Value in
            // code, so this store hook can run while a newly selected animation is being shown.
            UpdateAniLengthFromControl();
        }

        /// <summary>
        /// Called when the length control changes: the derived form stores it for the selected animation.
        /// </summary>
        protected virtual void UpdateAniLengthFromControl()
        {
        }

        /// <summary>
        /// Called when the selection changes: the derived form shows the selected animation's length.
        /// </summary>
        protected virtual void SetControlByAniLength()
        {
        }
    }
}
