/*
 * Offers two check boxes built from a scene file's object and light counts and reports them
 * through LoadObjects and ApplyLights once Load or Cancel has closed the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Asks what to take from a scene file: its objects, its lights, or both. A part the file does not
    /// have cannot be chosen.
    /// </summary>
    public class LoadSceneForm : FrontOperationForm
    {
        private CheckBox cbxLoadObjects;
        private CheckBox cbxApplyLights;
        private Button btnOK;
        private Button btnCancel;

        public LoadSceneForm(int numObjects, int numLights, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
        {
            InitializeComponent();

            this.cbxLoadObjects.Text = "Load objects (" + numObjects + ")";
            // Enabled is set first and the same value then goes to Checked, so a count of 3 shows
            // the box enabled and ticked, while a count of 0 leaves it disabled and unchecked and
            // the property reads false.
            this.cbxLoadObjects.Checked = this.cbxLoadObjects.Enabled = numObjects > 0;
            this.cbxApplyLights.Text = "Apply lights (" + numLights + ")";
            this.cbxApplyLights.Checked = this.cbxApplyLights.Enabled = numLights > 0;
        }

        public bool LoadObjects
        {
            get { return this.cbxLoadObjects.Checked; }
        }

        public bool ApplyLights
        {
            get { return this.cbxApplyLights.Checked; }
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.cbxLoadObjects = new System.Windows.Forms.CheckBox();
            this.cbxApplyLights = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // cbxLoadObjects
            // 
            this.cbxLoadObjects.Location = new System.Drawing.Point(16, 16);
            this.cbxLoadObjects.Name = "cbxLoadObjects";
            this.cbxLoadObjects.Size = new System.Drawing.Size(200, 20);
            this.cbxLoadObjects.TabIndex = 0;
            // 
            // cbxApplyLights
            // 
            this.cbxApplyLights.Location = new System.Drawing.Point(16, 44);
            this.cbxApplyLights.Name = "cbxApplyLights";
            this.cbxApplyLights.Size = new System.Drawing.Size(200, 20);
            this.cbxApplyLights.TabIndex = 1;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(56, 76);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 24);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "Load";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(144, 76);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 24);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            // 
            // LoadSceneForm
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(232, 108);
            this.Controls.Add(this.cbxLoadObjects);
            this.Controls.Add(this.cbxApplyLights);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoadSceneForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Load Scene";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
