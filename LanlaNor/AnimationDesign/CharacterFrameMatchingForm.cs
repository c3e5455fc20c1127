/*
 * Matches each bone of one character to at most one bone of another and lets the user edit those
 * pairs in a dialog. The constructor fills the match table and the two-column list. Selecting a
 * row shows its match in the drop-down, and picking a drop-down entry writes the table and
 * rebuilds both name lists. The drop-down's items must stay in the order of character.allFrames,
 * with "(none)" first, because a selection is turned back into a frame by its index.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Matches the bones of the character an animation was made on (characterSource) to the bones of the
    /// character that takes it (character). A bone first takes the match stored for the two characters
    /// (frameNamesSource[i] goes with frameNames[i]), else the bone of the same name. frameSource_frame_table
    /// maps source frames to frames; when the user changes a match, matchPatternChanged is set and the two
    /// name lists are rebuilt from the table so the caller can store them.
    /// </summary>
    public class CharacterFrameMatchingForm : FrontOperationForm
    {
        public bool matchPatternChanged = false;
        /// <summary>
        /// Keys are the source FrameDerived objects themselves, not their names; a source bone with
        /// no match has no entry.
        /// </summary>
        public Hashtable frameSource_frame_table = new Hashtable();
        public ArrayList frameNamesSource;
        public ArrayList frameNames;

        private Character character;
        private Character characterSource;
        /// <summary>
        /// Set while a list selection pushes its match into the drop-down, so the drop-down handler
        /// does not treat that change as a user edit.
        /// </summary>
        private bool updatingControls;

        private Label lblAnimation;
        private ListView listViewFrames;
        private ColumnHeader chdrSource;
        private ColumnHeader chdrTarget;
        private Label label1;
        private ComboBox cmbxFrame;
        private Button btnOK;

        public CharacterFrameMatchingForm(string animationName, Character character, Character characterSource,
            ArrayList frameNames, ArrayList frameNamesSource, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
            : base(graphicWindow, parentForm)
        {
            InitializeComponent();

            this.character = character;
            this.characterSource = characterSource;
            // A null list becomes empty, so IndexOf below returns -1 and every bone falls back to
            // matching by name.
            this.frameNames = frameNames != null ? frameNames : new ArrayList();
            this.frameNamesSource = frameNamesSource != null ? frameNamesSource : new ArrayList();
            this.lblAnimation.Text = "Animation: " + animationName;

            // Index 0 is "(none)" and index i+1 holds allFrames[i]; the drop-down handler relies
            // on this offset.
            this.cmbxFrame.Items.Add("(none)");
            foreach (FrameDerived frame in character.allFrames)
            {
                this.cmbxFrame.Items.Add(frame.Name);
            }

            foreach (FrameDerived frameSource in characterSource.allFrames)
            {
                FrameDerived frame = null;
                int index = this.frameNamesSource.IndexOf(frameSource.Name);
                // The bound check covers name lists of unequal length: a source name at index 2 of
                // a list whose partner has only 2 entries is skipped. A stored name missing from
                // character also falls through to the same-name match.
                if (index > -1 && index < this.frameNames.Count)
                {
                    frame = FindFrame(character, (string)this.frameNames[index]);
                }
                if (frame == null)
                {
                    frame = FindFrame(character, frameSource.Name);
                }
                if (frame != null)
                {
                    this.frameSource_frame_table[frameSource] = frame;
                }

                ListViewItem item = new ListViewItem(frameSource.Name);
                item.SubItems.Add(frame != null ? frame.Name : string.Empty);
                // The tag is the key into frameSource_frame_table.
                item.Tag = frameSource;
                this.listViewFrames.Items.Add(item);
            }

            this.listViewFrames.SelectedIndexChanged += new EventHandler(listViewFrames_SelectedIndexChanged);
            this.cmbxFrame.SelectedIndexChanged += new EventHandler(cmbxFrame_SelectedIndexChanged);
        }

        /// <summary>
        /// Linear search; with duplicate names the first frame wins, and null means no frame has
        /// that name.
        /// </summary>
        private static FrameDerived FindFrame(Character character, string name)
        {
            foreach (FrameDerived frame in character.allFrames)
            {
                if (frame.Name == name)
                    return frame;
            }
            return null;
        }

        private void listViewFrames_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.listViewFrames.SelectedItems.Count > 0)
            {
                FrameDerived frame = (FrameDerived)this.frameSource_frame_table[this.listViewFrames.SelectedItems[0].Tag];
                this.updatingControls = true;
                // If the matched name is not among the drop-down items, IndexOf gives -1 and Max
                // turns it into 0, showing "(none)".
                this.cmbxFrame.SelectedIndex = frame != null ? Math.Max(0, this.cmbxFrame.Items.IndexOf(frame.Name)) : 0;
                this.updatingControls = false;
            }
        }

        private void cmbxFrame_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.updatingControls || this.listViewFrames.SelectedItems.Count == 0 || this.cmbxFrame.SelectedIndex < 0)
                return;

            ListViewItem item = this.listViewFrames.SelectedItems[0];
            // Undoes the "(none)" offset: SelectedIndex 3 gives allFrames[2], and 0 clears the
            // match.
            FrameDerived frame = this.cmbxFrame.SelectedIndex > 0 ? character.allFrames[this.cmbxFrame.SelectedIndex - 1] : null;
            if (frame != null)
                this.frameSource_frame_table[item.Tag] = frame;
            else
                this.frameSource_frame_table.Remove(item.Tag);
            item.SubItems[1].Text = frame != null ? frame.Name : string.Empty;

            this.matchPatternChanged = true;
            // Only matched pairs are kept, in characterSource.allFrames order, so entry i of each
            // list belongs to the same pair, as the constructor expects when it reads them back.
            this.frameNamesSource = new ArrayList();
            this.frameNames = new ArrayList();
            foreach (FrameDerived frameSource in characterSource.allFrames)
            {
                FrameDerived matched = (FrameDerived)this.frameSource_frame_table[frameSource];
                if (matched != null)
                {
                    this.frameNamesSource.Add(frameSource.Name);
                    this.frameNames.Add(matched.Name);
                }
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Both AcceptButton and CancelButton are btnOK, so Enter and Escape each close the dialog
        /// with DialogResult.OK, keeping any edits already made.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblAnimation = new System.Windows.Forms.Label();
            this.listViewFrames = new System.Windows.Forms.ListView();
            this.chdrSource = new System.Windows.Forms.ColumnHeader();
            this.chdrTarget = new System.Windows.Forms.ColumnHeader();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbxFrame = new System.Windows.Forms.ComboBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblAnimation
            // 
            this.lblAnimation.Location = new System.Drawing.Point(8, 8);
            this.lblAnimation.Name = "lblAnimation";
            this.lblAnimation.Size = new System.Drawing.Size(360, 16);
            this.lblAnimation.TabIndex = 0;
            // 
            // listViewFrames
            // 
            this.listViewFrames.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.chdrSource,
            this.chdrTarget});
            this.listViewFrames.FullRowSelect = true;
            this.listViewFrames.HideSelection = false;
            this.listViewFrames.Location = new System.Drawing.Point(8, 32);
            this.listViewFrames.MultiSelect = false;
            this.listViewFrames.Name = "listViewFrames";
            this.listViewFrames.Size = new System.Drawing.Size(360, 240);
            this.listViewFrames.TabIndex = 1;
            this.listViewFrames.View = System.Windows.Forms.View.Details;
            // 
            // chdrSource
            // 
            this.chdrSource.Text = "Animation bone";
            this.chdrSource.Width = 170;
            // 
            // chdrTarget
            // 
            this.chdrTarget.Text = "Model bone";
            this.chdrTarget.Width = 170;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(8, 284);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "Matches bone";
            // 
            // cmbxFrame
            // 
            this.cmbxFrame.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbxFrame.Location = new System.Drawing.Point(88, 280);
            this.cmbxFrame.Name = "cmbxFrame";
            this.cmbxFrame.Size = new System.Drawing.Size(184, 21);
            this.cmbxFrame.TabIndex = 3;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(288, 278);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(80, 24);
            this.btnOK.TabIndex = 4;
            this.btnOK.Text = "OK";
            // 
            // CharacterFrameMatchingForm
            // 
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnOK;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(376, 312);
            this.Controls.Add(this.lblAnimation);
            this.Controls.Add(this.listViewFrames);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbxFrame);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CharacterFrameMatchingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Match Bones";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
