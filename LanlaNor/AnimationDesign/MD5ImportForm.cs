/*
 * Holds the MD5 import dialog: an up-axis drop-down, plus an animation list with a length spinner,
 * closed by Import or Cancel with DialogResult OK or Cancel. Selection changes and spinner changes
 * call empty virtual hooks. A subclass that overrides SetControlByAniLength and
 * UpdateAniLengthFromControl keeps the spinner and the selected row in step, and the combo and
 * both list buttons are protected for it to use.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Options of an MD5 import: the file's up axis and the .md5anim files with the length each is scaled to.
    /// The derived form in ModelFormatConverter fills the list and keeps the lengths.
    /// </summary>
    public class MD5ImportForm : FrontOperationForm
    {
        protected ComboBox cmbxUpAxis;
        protected ListView listViewAni;
        protected NumericUpDown nudAniLength;
        protected Button btnImportAnimation;
        protected Button btnRemove;
        private Button btnOK;
        private Button btnCancel;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private Label label1;
        private Label label2;
        private ColumnHeader chdrName;
        private ColumnHeader chdrLength;
        private ColumnHeader chdrSeconds;
        private ColumnHeader chdrScaleTo;

        public MD5ImportForm(BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
        {
            InitializeComponent();

            this.listViewAni.SelectedIndexChanged += new EventHandler(listViewAni_SelectedIndexChanged);
            this.nudAniLength.ValueChanged += new EventHandler(nudAniLength_ValueChanged);
            // Y up, as the MD5 exporter writes by default.
            this.cmbxUpAxis.SelectedIndex = 1;
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbxUpAxis = new System.Windows.Forms.ComboBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.listViewAni = new System.Windows.Forms.ListView();
            this.chdrName = new System.Windows.Forms.ColumnHeader();
            this.chdrLength = new System.Windows.Forms.ColumnHeader();
            this.chdrSeconds = new System.Windows.Forms.ColumnHeader();
            this.chdrScaleTo = new System.Windows.Forms.ColumnHeader();
            this.label2 = new System.Windows.Forms.Label();
            this.nudAniLength = new System.Windows.Forms.NumericUpDown();
            this.btnImportAnimation = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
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
            this.groupBox1.Controls.Add(this.cmbxUpAxis);
            this.groupBox1.Location = new System.Drawing.Point(8, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(376, 48);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Options";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 20);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(112, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Coordinate System";
            // 
            // cmbxUpAxis
            // 
            this.cmbxUpAxis.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxUpAxis.Items.AddRange(new object[] {
            "X_UP",
            "Y_UP",
            "Z_UP"});
            this.cmbxUpAxis.Location = new System.Drawing.Point(136, 16);
            this.cmbxUpAxis.Name = "cmbxUpAxis";
            this.cmbxUpAxis.Size = new System.Drawing.Size(120, 21);
            this.cmbxUpAxis.TabIndex = 1;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.listViewAni);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.nudAniLength);
            this.groupBox2.Controls.Add(this.btnImportAnimation);
            this.groupBox2.Controls.Add(this.btnRemove);
            this.groupBox2.Location = new System.Drawing.Point(8, 64);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(376, 224);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Animations";
            // 
            // listViewAni
            // 
            this.listViewAni.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chdrName,
            this.chdrLength,
            this.chdrSeconds,
            this.chdrScaleTo});
            this.listViewAni.FullRowSelect = true;
            this.listViewAni.HideSelection = false;
            this.listViewAni.Location = new System.Drawing.Point(8, 16);
            this.listViewAni.Name = "listViewAni";
            this.listViewAni.Size = new System.Drawing.Size(272, 168);
            this.listViewAni.TabIndex = 0;
            this.listViewAni.View = System.Windows.Forms.View.Details;
            // 
            // chdrName
            // 
            this.chdrName.Text = "Animation";
            this.chdrName.Width = 100;
            // 
            // chdrLength
            // 
            this.chdrLength.Text = "Frames";
            this.chdrLength.Width = 50;
            // 
            // chdrSeconds
            // 
            this.chdrSeconds.Text = "Seconds";
            this.chdrSeconds.Width = 56;
            // 
            // chdrScaleTo
            // 
            this.chdrScaleTo.Text = "Scale To";
            this.chdrScaleTo.Width = 60;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 196);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(104, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "Scale length to";
            // 
            // nudAniLength
            // 
            this.nudAniLength.Location = new System.Drawing.Point(112, 192);
            this.nudAniLength.Maximum = new decimal(new int[] {
            233,
            0,
            0,
            0});
            this.nudAniLength.Name = "nudAniLength";
            this.nudAniLength.Size = new System.Drawing.Size(64, 20);
            this.nudAniLength.TabIndex = 2;
            // 
            // btnImportAnimation
            // 
            this.btnImportAnimation.Location = new System.Drawing.Point(288, 16);
            this.btnImportAnimation.Name = "btnImportAnimation";
            this.btnImportAnimation.Size = new System.Drawing.Size(80, 24);
            this.btnImportAnimation.TabIndex = 3;
            this.btnImportAnimation.Text = "Add...";
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new System.Drawing.Point(288, 48);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(80, 24);
            this.btnRemove.TabIndex = 4;
            this.btnRemove.Text = "Remove";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(216, 296);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 24);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "Import";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(304, 296);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 24);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            // 
            // MD5ImportForm
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(392, 328);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MD5ImportForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Import MD5";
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
            // This also fires when an override sets Value in code, including while it is showing a
            // new selection.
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
