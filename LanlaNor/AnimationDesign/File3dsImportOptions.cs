/*
 * Sets up the 3ds import dialog from the key count read from the file and returns the choices
 * through three read-only properties. With keys present, both check boxes start checked and the
 * sample count starts at the key count, clamped to the spinner's range of 1 to 233. With no keys,
 * all three inputs are disabled and both boxes are unchecked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Options of a 3ds import: whether the frames take the pose of the first keys, and whether the
    /// keyframes are imported as an animation sampled AnimationLength times. Without keys in the file
    /// (maxTimeReading 0) the animation options are off.
    /// </summary>
    public class File3dsImportOptions : FrontOperationForm
    {
        private CheckBox cbxApplyAnimation;
        private CheckBox cbxImportAnimation;
        private Label label1;
        private NumericUpDown nudAnimationLength;
        private Button btnOK;
        private Button btnCancel;

        public File3dsImportOptions(int maxTimeReading, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
        {
            InitializeComponent();

            bool hasKeys = maxTimeReading > 0;
            this.cbxApplyAnimation.Checked = this.cbxApplyAnimation.Enabled = hasKeys;
            this.cbxImportAnimation.Checked = this.cbxImportAnimation.Enabled = hasKeys;
            this.nudAnimationLength.Enabled = hasKeys;
            // Clamps into the spinner's 1 to 233 range, since an out-of-range Value throws
            // ArgumentOutOfRangeException: 0 keys gives 1, 40 gives 40 and 500 gives 233.
            this.nudAnimationLength.Value = Math.Min(this.nudAnimationLength.Maximum, Math.Max(1, maxTimeReading));
            this.label1.Text = "Samples (keys in file: " + maxTimeReading + ")";
        }

        public bool ApplyAnimation
        {
            get { return this.cbxApplyAnimation.Checked; }
        }

        public bool ImportAnimation
        {
            get { return this.cbxImportAnimation.Checked; }
        }

        public int AnimationLength
        {
            get { return (int)this.nudAnimationLength.Value; }
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.cbxApplyAnimation = new System.Windows.Forms.CheckBox();
            this.cbxImportAnimation = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.nudAnimationLength = new System.Windows.Forms.NumericUpDown();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.nudAnimationLength)).BeginInit();
            this.SuspendLayout();
            // 
            // cbxApplyAnimation
            // 
            this.cbxApplyAnimation.Location = new System.Drawing.Point(16, 16);
            this.cbxApplyAnimation.Name = "cbxApplyAnimation";
            this.cbxApplyAnimation.Size = new System.Drawing.Size(240, 20);
            this.cbxApplyAnimation.TabIndex = 0;
            this.cbxApplyAnimation.Text = "Pose the model as the first keys";
            // 
            // cbxImportAnimation
            // 
            this.cbxImportAnimation.Location = new System.Drawing.Point(16, 44);
            this.cbxImportAnimation.Name = "cbxImportAnimation";
            this.cbxImportAnimation.Size = new System.Drawing.Size(240, 20);
            this.cbxImportAnimation.TabIndex = 1;
            this.cbxImportAnimation.Text = "Import animation";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 76);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(168, 16);
            this.label1.TabIndex = 2;
            // 
            // nudAnimationLength
            // 
            this.nudAnimationLength.Location = new System.Drawing.Point(192, 72);
            this.nudAnimationLength.Maximum = new decimal(new int[] {
            233,
            0,
            0,
            0});
            this.nudAnimationLength.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.nudAnimationLength.Name = "nudAnimationLength";
            this.nudAnimationLength.Size = new System.Drawing.Size(64, 20);
            this.nudAnimationLength.TabIndex = 3;
            this.nudAnimationLength.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(88, 104);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 24);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "Import";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(176, 104);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 24);
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "Cancel";
            // 
            // File3dsImportOptions
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(272, 136);
            this.Controls.Add(this.cbxApplyAnimation);
            this.Controls.Add(this.cbxImportAnimation);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.nudAnimationLength);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "File3dsImportOptions";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Import 3ds";
            ((System.ComponentModel.ISupportInitialize)(this.nudAnimationLength)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
