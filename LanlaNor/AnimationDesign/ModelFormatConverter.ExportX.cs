/*
 * Exports a character to a DirectX .x file through a dialog. ExportToX gathers the export data and
 * opens XFileExportFormDerived. When the user confirms a file name, that form's Export override
 * calls the private ExportToX. That method works out .x-valid frame names and samples each chosen
 * animation set into one AnimationController. It then rebuilds every component mesh while keeping
 * its normals, renames the frames, and writes the hierarchy and, optionally, its textures. Export
 * state reaches the mesh rebuild through flags set on the shared characterHolder.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
    public partial class ModelFormatConverter
    {
        /// <summary>
        /// Shows the X export form for the character, as ExportToCollada does for COLLADA. It throws when the
        /// character has no polygons.
        /// </summary>
        public void ExportToX(bool productRegistered, Form activatingForm, int characterID, string characterName,
            string studioName, string projectName, string groupName)
        {
            BaseCharacterHolder characterHolder = null;
            string charaName;
            bool paramReady = false;
            bool canceled = false;

            // CreateExportingData fills the holder, the name and both flags through out
            // parameters. When the user cancels, the method returns quietly without showing any
            // form.
            CreateExportingData(graphicWindow, false, activatingForm, characterID, characterName, null, true,
                out characterHolder, out charaName, out paramReady, out canceled);

            if (canceled)
            {
                return;
            }

            // Reaching the throw below takes a non-canceled call that left the holder null or the
            // parameters not ready.
            if (characterHolder != null && paramReady)
            {
                XFileExportFormDerived exportForm = new XFileExportFormDerived(productRegistered, studioName, projectName,
                    groupName, activatingForm, characterHolder, this.graphicWindow, null);
                // The dialog is modal; the export itself runs from the form's Export override
                // while it is open.
                exportForm.ShowDialog();
                return;
            }

            throw (new System.Exception());
        }

        class XFileExportFormDerived : XFileExportForm
        {
            /// <summary>
            /// The three fields keep the constructor arguments for Export and ExportToX, which run
            /// later from the form.
            /// </summary>
            Form activatingForm;
            BaseCharacterHolder characterHolder;
            bool productRegistered;

            public XFileExportFormDerived(
                    bool productRegistered,
                    string studioName, string projectName, string groupName,
                    Form activatingForm,
                    BaseCharacterHolder characterHolder, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm) :
                base(studioName, projectName, groupName, graphicWindow, parentForm)
            {
                this.activatingForm = activatingForm;
                this.characterHolder = characterHolder;
                this.productRegistered = productRegistered;
            }

            protected override void Export()
            {
                string defaultExt = ".x";
                // The filter is built from defaultExt, giving ".x files (*.x)|*.x". The dialog
                // starts in Media\My Models under the application's startup folder.
                MySaveFileDialog dlg = new MySaveFileDialog(characterHolder.CharacterObject.characterName, graphicWindow, null, true,
                                                 Application.StartupPath + @"\Media\My Models",
                                                 defaultExt + " files (*" + defaultExt + ")|*" + defaultExt, 0, false);

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    activatingForm.Cursor = Cursors.WaitCursor;
                    graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
                    // Only this form's previous cursor is saved, and it is put back after the
                    // export.
                    Cursor pc = this.Cursor;

                    this.Cursor = Cursors.WaitCursor;
                    graphicWindow.Refresh3DEvironment();

                    string fileName = AnimationStorer.CorrectFileName(dlg.FileName, defaultExt);

                    // Any exception from the export shows the generic failure message. The full
                    // exception text is shown first only when graphicWindow.Debuging is set.
                    try
                    {
                        ExportToX(fileName);
                        MessageBox.Show("Exporting completed.", "Exporting", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception err)
                    {
                        if (graphicWindow.Debuging)
                        {
                            MessageBox.Show(err.ToString());
                        }
                        MessageBox.Show("Failed to export to " + defaultExt + " file for unknown reason.");
                    }

                    this.Cursor = pc;
                }
            }

            /// <summary>
            /// Samples each chosen animation into a keyframed set, builds the meshes and writes the hierarchy
            /// with the sets through AnimationStorer.SaveHierarchyToXFile; the store's textures are written beside the file.
            /// Frame names are made valid for .x before sampling, so the keys name the frames as written.
            /// </summary>
            private void ExportToX(string fileName)
            {
                Character character = characterHolder.CharacterObject;

                // names is shared by every call in the loop, so each regulated name is produced
                // knowing the names given before it.
                ArrayList names = new ArrayList();
                // Keyed by frame object, so the new names can be looked up without renaming the
                // frames yet.
                Hashtable frame_name_table = new Hashtable();
                foreach (FrameDerived frame in character.allFrames)
                {
                    frame_name_table[frame] = ModelFormatConverter.RegulateNameStringForXExport(frame.Name, names);
                }

                AnimationController animationController = null;
                // With no sets, the controller stays null and is passed as null to
                // SaveHierarchyToXFile.
                if (animationSets.Count > 0)
                {
                    // Sized with one output per frame and one slot per chosen set; the track and
                    // event limits come from the form's numeric fields.
                    animationController = new AnimationController(character.allFrames.Length, animationSets.Count,
                        (int)nudMaxNumTrack.Value, (int)nudMaxNumEvents.Value);
                    // Passed by ref, so the sampler can create one working character and reuse it
                    // across all sets. It is disposed after the loop.
                    Character animationCharacter = null;
                    foreach (AnimationSampler.AnimationSet aniSet in animationSets)
                    {
                        KeyframedAnimationSet keyframedAnimationSet = ModelFormatConverter.RetrieveAnimationFromBoneAction(character,
                            ref animationCharacter, aniSet.name, aniSet.actionID, aniSet.typeName, aniSet.groupName, aniSet.originalName,
                            aniSet.playbackTypeIndex, aniSet.keysPerScale, aniSet.positionType == AnimationSampler.AnimationSet.PositionType.Dynamic,
                            (float)nudTicksPerSecond.Value, frame_name_table, productRegistered, graphicWindow, aniSet);
                        // A set the sampler returns as null is skipped, so the controller may hold
                        // fewer sets than were chosen.
                        if (keyframedAnimationSet != null)
                        {
                            animationController.RegisterAnimationSet(keyframedAnimationSet);
                        }
                    }
                    if (animationCharacter != null)
                    {
                        animationCharacter.Dispose();
                    }
                }

                // These flags are set before UpdateMesh so the rebuilt meshes are made for .x
                // export. This method never resets them.
                characterHolder.exporting = true;
                characterHolder.exportingToXNew = true;
                characterHolder.exportTexture = cbxExportTexture.Checked;
                foreach (BaseComponent component in characterHolder.components)
                {
                    // Normals are read before the rebuild and reapplied afterwards, so the
                    // existing normals end up on the rebuilt mesh.
                    ArrayList existingNormals = component.RetrieveNormals();
                    component.UpdateMesh(graphicWindow);
                    component.ApplyNormals(existingNormals);
                }

                // Renaming happens only after sampling, so sampling sees the original names and
                // the new names reach it through the table.
                foreach (FrameDerived frame in character.allFrames)
                {
                    frame.Name = (string)frame_name_table[frame];
                }

                // Text is the default; the Binary button wins over Compressed when both are
                // checked.
                XFileFormat xFileFormat = XFileFormat.Text;
                if (rdbBinary.Checked)
                {
                    xFileFormat = XFileFormat.Binary;
                }
                else if (rdbCompressed.Checked)
                {
                    xFileFormat = XFileFormat.Compressed;
                }
                AnimationStorer.SaveHierarchyToXFile(graphicWindow.device, fileName, character.frameRoot, xFileFormat, animationController);

                if (cbxExportTexture.Checked)
                {
                    string folder = Path.GetDirectoryName(Path.GetFullPath(fileName));
                    ArrayList textureFileNames;
                    ArrayList textureBytes;
                    ArrayList alphaStates;
                    // textureFileNames and textureBytes are parallel lists, so index j in one
                    // picks the matching bytes in the other.
                    AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(character.characterID, 100, out textureFileNames, out textureBytes, out alphaStates);
                    foreach (SkinMaterial skinMaterial in characterHolder.skinMaterials)
                    {
                        // A material whose object file name is null or not in the store's list
                        // writes no file. File.WriteAllBytes replaces any file of the same name in
                        // the folder.
                        int j = textureFileNames.IndexOf(skinMaterial.fileNameOnObject);
                        if (skinMaterial.fileNameOnObject != null && j >= 0)
                        {
                            File.WriteAllBytes(Path.Combine(folder, skinMaterial.fileNameOnObject), (byte[])textureBytes[j]);
                        }
                    }
                }
            }
        }
    }
}
