/*
 * Shows a small window that previews one animation. The constructor stores the datasets and the
 * type, group and animation names. It wraps the picture box in an AnimationPreviewGraphicWindow
 * and starts a timer whose ticks call FullRender. On Load, if the graphics environment is created,
 * the preview characters are built and the character-list and engage datasets are reloaded.
 * Closing sets a flag that stops rendering, and Closed then deletes the characters.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Threading;
using System.ComponentModel;
using LanlaNor;



namespace LanlaNor.AnimationDesign
{
    public class AnimationPreviewForm : FrontOperationForm
    {
        private PictureBox pictureBox2;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Owns the Direct3D rendering of the preview and the characters shown in it. It draws into
        /// pictureBox2.
        /// </summary>
        private AnimationPreviewGraphicWindow aniPreviewgraphicWindow;
        private DataSet dsCharacterList;
        private DataSet dsEngage;
        private DataSet dsCharacter;
        private string typeName;
        private string groupName;
        private string animationName;
        private int currentSelectedCharacterID;
        private System.Windows.Forms.Timer renderTimer;
        private System.Windows.Forms.MethodInvoker mi;
        private Thread renderThread;
        /// <summary>
        /// Set by the Closing handler. The render tick and the render loop both check it before
        /// drawing.
        /// </summary>
        private bool closing;
        public AnimationPreviewForm(DataSet dsCharacterList, DataSet dsEngage, DataSet dsCharacter, string typeName, string groupName, string animationName, int currentSelectedCharacterID)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            this.dsCharacterList = dsCharacterList;
            this.dsEngage = dsEngage;
            this.dsCharacter = dsCharacter;
            this.typeName = typeName;
            this.groupName = groupName;
            this.animationName = animationName;
            this.currentSelectedCharacterID = currentSelectedCharacterID;
            aniPreviewgraphicWindow = new AnimationPreviewGraphicWindow(this, this.pictureBox2);
            mi = new System.Windows.Forms.MethodInvoker(this.RenderAnimationPreViewWindow);
            renderTimer = new System.Windows.Forms.Timer();
            // A Windows Forms timer ticks on the UI thread, so rendering stays on the thread that
            // owns the form. The actual tick rate is limited by the system timer resolution, not
            // by this 1 ms interval.
            renderTimer.Interval = 1;
            renderTimer.Tick += new EventHandler(renderTimer_Tick);
            renderTimer.Enabled = true;
            renderTimer.Start();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox2 = new System.Windows.Forms.PictureBox();

            this.SuspendLayout();

            this.pictureBox2.BackColor = System.Drawing.SystemColors.ControlDark;
            this.pictureBox2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox2.Location = new System.Drawing.Point(0, 0);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(294, 268);
            this.pictureBox2.TabIndex = 52;
            this.pictureBox2.TabStop = false;


            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(294, 268);
            this.Controls.Add(this.pictureBox2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AnimationPreviewForm";
            this.Text = "Animation Preview";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.AnimationPreviewForm_Closing);
            this.Load += new System.EventHandler(this.Form2_Load);
		    this.Closed += new System.EventHandler(this.AnimationPreviewForm_Closed);
              
            this.ResumeLayout(false);


        }
        #endregion
        private void Form2_Load(object sender, EventArgs e)
        {
            // Nothing is built or shown on top when the graphics environment fails to start. The
            // window then stays open with an empty picture box.
            if (aniPreviewgraphicWindow.CreateGraphicsInvironment())
            {
                aniPreviewgraphicWindow.cursorClerk.canAdjustView = true;
                CreateAnimationPerviewCharacters();
                // The characters were built from the datasets passed to the constructor. Only
                // afterwards are these fields replaced with freshly loaded datasets.
                dsCharacterList = AnimationStorer.GetCharacterListDataSet();
                dsEngage = AnimationStorer.GetEngageActionDataSet();
                TopMost = true;
            }

        }


        private void RenderAnimationPreViewWindow()
        {
            while (this.Created && !closing)
            {

                aniPreviewgraphicWindow.FullRender();


                Application.DoEvents();
            }

        }

        public void Render()
        {
            aniPreviewgraphicWindow.FullRender();
        }
        /// <summary>
        /// Guards against a nested tick starting a second FullRender before the current one has
        /// returned.
        /// </summary>
        private bool rendering = false;
        private void renderTimer_Tick(object sender, EventArgs e)
        {
            if (!rendering)
            {
                rendering = true;
                if (this.Created && !closing)
                {
                    aniPreviewgraphicWindow.FullRender();
                }
                rendering = false;
            }
        }

        private void CreateAnimationPerviewCharacters()
        {
            ArrayList characters = new ArrayList();
            // The engaged type goes through InitializeEngagedCharacters, which fills the
            // characters list. All other types look up a single action row and create one
            // character.
            if (typeName == BoneAction.Type.Engaged.ToString())
            {
                try
                {
                    AnimationStorer.InitializeEngagedCharacters(dsCharacterList, null, groupName, animationName, -1, characters, aniPreviewgraphicWindow, false);
                }
                catch (Exception err)
                {
                    // On failure, any characters created so far are disposed. The method then
                    // returns before IsPlayingAnimation is set.
                    foreach (Character character in characters)
                    {
                        if (character != null)
                        {
                            character.Dispose(false);
                        }
                    }
                    return;
                }
            }
            else
            {

                int animationID = -1;
                int characterID = -1;
                // The row must match animation name, group and type. If several rows match, the
                // last one wins. If none match, both IDs stay -1 and are passed on as they are.
                foreach (DataRow row2 in dsCharacter.Tables["ActionTable"].Rows)
                {
                    if ((string)row2["Name"] == animationName && (string)row2["GroupName"] == groupName && (string)row2["TypeName"] == typeName)
                    {
                        characterID = (int)row2["MeshID"];
                        animationID = (int)row2["ID"];
                    }
                }
                Character mainCharacter = null;
                try
                {

                    mainCharacter = AnimationStorer.CreateCharacter(dsCharacterList,null,false,false,currentSelectedCharacterID, characterID, aniPreviewgraphicWindow,dsCharacter);
                    // The action is loaded and the character added to the list only when the mesh
                    // initializes on the device. Otherwise the list stays empty.
                    if (mainCharacter.InitializeCharacter(aniPreviewgraphicWindow.device))
                    {
                        AnimationStorer.InitializeCharacterActionFromDataSet(dsCharacterList, dsCharacter, mainCharacter, animationID, aniPreviewgraphicWindow, aniPreviewgraphicWindow.soundManager, null, false, false);
                        characters.Add(mainCharacter);
                    }
                }
                catch
                {

                }

                // Runs even if character creation threw, so the window's character set is
                // replaced, possibly with an empty list.
                aniPreviewgraphicWindow.ReplaceCharacters(characters);
                Character.AssignFrameConstraintTargets(characters);
            }
            aniPreviewgraphicWindow.IsPlayingAnimation = true;
        }

        private void AnimationPreviewForm_Closing(object sender, CancelEventArgs e)
        {
            // Setting the flag here, before the form is destroyed, stops the timer tick from
            // rendering while the window is being torn down.
            this.closing = true;
        }




        private void AnimationPreviewForm_Closed(object sender, System.EventArgs e)
        {
            if (aniPreviewgraphicWindow != null)
            {

                // By now the closing flag has stopped new renders. The short pause comes before
                // the characters are freed.
                Thread.Sleep(100);
                aniPreviewgraphicWindow.DeleteCharacters();
                if (renderThread != null)
                {
                    renderThread.Abort();
                }
            }
        }





    }
}
