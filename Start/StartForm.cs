/*
 * Launches the three programs from buttons. Each handler builds its program's form, passing this
 * form in, and RunAppForm sets up that form's graphics, runs it to the end and makes this form
 * visible again. After the animation player closes, its GotoAnimationDesigner flag can lead
 * straight on to the designer.
 */
using System;
using System.Windows.Forms;
using LanlaNor.AnimationDesign;
using LanlaNor.AnimationPlay;
using LanlaNor.AirBattle;

namespace LanlaNor
{
    /// <summary>
    /// The start form: one button per program. Each program's form hides it while it runs, and
    /// it shows again when the program closes.
    /// </summary>
    public class StartForm : Form
    {
        private System.Windows.Forms.Button buttonAnimationPlayer;
        private System.Windows.Forms.Button buttonAnimationDesigner;
        private System.Windows.Forms.Button buttonAirBattle;
        private System.ComponentModel.Container components = null;

        public StartForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.buttonAnimationPlayer = new System.Windows.Forms.Button();
            this.buttonAnimationDesigner = new System.Windows.Forms.Button();
            this.buttonAirBattle = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonAnimationPlayer
            // 
            this.buttonAnimationPlayer.Location = new System.Drawing.Point(40, 20);
            this.buttonAnimationPlayer.Name = "buttonAnimationPlayer";
            this.buttonAnimationPlayer.Size = new System.Drawing.Size(160, 28);
            this.buttonAnimationPlayer.TabIndex = 0;
            this.buttonAnimationPlayer.Text = "Animation Player";
            this.buttonAnimationPlayer.Click += new System.EventHandler(this.buttonAnimationPlayer_Click);
            // 
            // buttonAnimationDesigner
            // 
            this.buttonAnimationDesigner.Location = new System.Drawing.Point(40, 60);
            this.buttonAnimationDesigner.Name = "buttonAnimationDesigner";
            this.buttonAnimationDesigner.Size = new System.Drawing.Size(160, 28);
            this.buttonAnimationDesigner.TabIndex = 1;
            this.buttonAnimationDesigner.Text = "Animation Designer";
            this.buttonAnimationDesigner.Click += new System.EventHandler(this.buttonAnimationDesigner_Click);
            // 
            // buttonAirBattle
            // 
            this.buttonAirBattle.Location = new System.Drawing.Point(40, 100);
            this.buttonAirBattle.Name = "buttonAirBattle";
            this.buttonAirBattle.Size = new System.Drawing.Size(160, 28);
            this.buttonAirBattle.TabIndex = 2;
            this.buttonAirBattle.Text = "Air Battle";
            this.buttonAirBattle.Click += new System.EventHandler(this.buttonAirBattle_Click);
            // 
            // StartForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(240, 150);
            this.Controls.Add(this.buttonAnimationPlayer);
            this.Controls.Add(this.buttonAnimationDesigner);
            this.Controls.Add(this.buttonAirBattle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "StartForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LanlaNor";
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// Sets up the program form's graphics and runs it until it closes, then shows this form
        /// again.
        /// </summary>
        private void RunAppForm(BaseAppForm form)
        {
            // If the graphics setup fails, the program form is not run, but this form is still
            // made visible again.
            if (form.CreateGraphicsInvironment())
                form.Run();
            this.Visible = true;
        }

        private void buttonAnimationPlayer_Click(object sender, EventArgs e)
        {
            AnimationPlayForm form = new AnimationPlayForm(this);
            RunAppForm(form);
            // The flag is read only after the player has finished running, so the designer starts
            // after the player has closed.
            if (form.GotoAnimationDesigner)
                buttonAnimationDesigner_Click(sender, e);
        }

        private void buttonAnimationDesigner_Click(object sender, EventArgs e)
        {
            RunAppForm(new AnimationDesignForm(this));
        }

        private void buttonAirBattle_Click(object sender, EventArgs e)
        {
            RunAppForm(new AirBattleForm(this, 0));
        }
    }
}
