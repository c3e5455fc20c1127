/*
 * Three dialog subclasses connect form controls to the Collada import and export code. The import
 * form fills its scene combo from a Collada object when it loads. Choosing a scene rebuilds the
 * scene tree and the animation list, and stores one scale-to length per animation in
 * scaleToLengths; two overrides keep those lengths in step with nudAniLength. The two export forms
 * read their controls into a settings object and into the static Collada.exportMiscInfo, then
 * construct a Collada for the chosen file and call Export. The character export form sets
 * exportMiscInfo to null when it closes.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Summary description for ModelFormatConverter.
    /// </summary>
    public partial class ModelFormatConverter
    {
        ///////////////////////
        /// Forms:
        class ColladaImportFormDerived : ColladaImportForm
        {
            /// <summary>
            /// Source of scene names and scene contents for the load and selection handlers.
            /// </summary>
            Collada colladaObj;

            /// <summary>
            /// One boxed int per row of listViewAni, in the same order, matching the number in that
            /// row's third column; replaced with a new list each time a scene is selected.
            /// </summary>
            public ArrayList scaleToLengths;

            // Constructor
            public ColladaImportFormDerived(Collada colladaObj, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm) : base(graphicWindow, parentForm)
            {
                this.colladaObj = colladaObj;
                // Setting SelectedIndex in the load handler raises this event, so the first scene
                // is filled in as soon as the form loads.
                cmbxScene.SelectedIndexChanged += new EventHandler(cmbxScene_SelectedIndexChanged);

                Load += new EventHandler(ColladaImportFormDerived_Load);
            }

            void ColladaImportFormDerived_Load(Object sender, EventArgs e) {
                // Initialize
                ArrayList scenes;
                string defaultScene;
                // Returns every scene name, plus the name of the scene to preselect.
                colladaObj.GetSceneList(out scenes, out defaultScene);

                // The index stays -1 when there are no scenes, which leaves the combo unselected;
                // otherwise the first scene is the fallback when no name equals defaultScene.
                int defaultIndex = -1;
                if (scenes.Count > 0) {
                    defaultIndex = 0;
                }

                for (int i = 0; i < scenes.Count; i++) {
                    string scene = (string)scenes[i];
                    cmbxScene.Items.Add(scene);
                    // If the same name appears more than once, the last match is selected.
                    if (scene == defaultScene) {
                        defaultIndex = i;
                    }
                }

                // Any value other than -1 raises SelectedIndexChanged, which fills the tree and
                // the animation list.
                cmbxScene.SelectedIndex = defaultIndex;

            }

            void cmbxScene_SelectedIndexChanged(Object sender, EventArgs e) {
                // -1 means nothing is selected, and the tree and list are left as they are.
                if (cmbxScene.SelectedIndex > -1) {
                    tvScene.Nodes.Clear();
                    string sceneName = (string)cmbxScene.Items[cmbxScene.SelectedIndex];
                    int numbModels;

                    // The wait cursor covers RetrieveSceneInfo and the list rebuild, and the
                    // previous cursor is put back afterwards.
                    Cursor previousCursor = this.Cursor;
                    this.Cursor = Cursors.WaitCursor;

                    ArrayList aniNames;
                    ArrayList aniLengthInMeter;
                    // Adds the scene's nodes straight into tvScene.Nodes and returns the model
                    // count, plus two lists that are read below by the same index: animation names
                    // and their lengths in meters as floats.
                    colladaObj.RetrieveSceneInfo(sceneName, tvScene.Nodes, out numbModels, out aniNames, out aniLengthInMeter);

                    listViewAni.Items.Clear();
                    scaleToLengths = new ArrayList();
                    for (int i = 0; i < aniNames.Count; i++) {
                        string aniName = (string)aniNames[i];
                        float lengthInMeter = (float)aniLengthInMeter[i];
                        // Ten units per meter, rounded by adding 0.5 before the truncating cast,
                        // then capped at the control's maximum. Example: 2.34 m gives 23.4 + 0.5 =
                        // 23.9, which becomes 23.
                        int maxnd = System.Math.Min((int)nudAniLength.Maximum, (int)(10.0f * lengthInMeter + 0.5f));
                        scaleToLengths.Add(maxnd);
                        ListViewItem newItem = new ListViewItem(aniName);
                        // "f4" shows four decimals, so 2.34 is displayed as 2.3400.
                        newItem.SubItems.Add( lengthInMeter.ToString("f4") );
                        newItem.SubItems.Add( maxnd.ToString() );
                        listViewAni.Items.Add(newItem);
                    }

                    this.Cursor = previousCursor;

                    lblNumbModels.Text = numbModels.ToString();
                }
            }

			/// <summary>
			/// Copies nudAniLength's value into the first selected row's third column and into
			/// scaleToLengths at the same index, so the list and the array stay equal. While
			/// updatingScaleToNud is set, nothing is written, so values pushed into the control by
			/// SetControlByAniLength are not copied back.
			/// </summary>
			protected override void UpdateAniLengthFromControl()
			{
			    if (listViewAni.SelectedIndices.Count > 0) {
			        int index = listViewAni.SelectedIndices[0];
			        if (index >= 0 && !updatingScaleToNud) {
			            ListViewItem item = listViewAni.Items[index];

			            int scaleValue = (int)nudAniLength.Value;
			            item.SubItems[2].Text = scaleValue.ToString();
			            scaleToLengths[index] = scaleValue;   // update
			        }
			    }
			}

			/// <summary>
			/// True only while SetControlByAniLength assigns nudAniLength.Value;
			/// UpdateAniLengthFromControl reads it.
			/// </summary>
			bool updatingScaleToNud;
			/// <summary>
			/// Loads the first selected row's stored length into nudAniLength, with
			/// updatingScaleToNud raised around the assignments.
			/// </summary>
			protected override void SetControlByAniLength() {
		        if (this.listViewAni.SelectedIndices.Count > 0) {
		            int index = listViewAni.SelectedIndices[0];
		            if (index >= 0) {
		                updatingScaleToNud = true;
		                nudAniLength.Value = nudAniLength.Value;
		                // NumericUpDown throws if the value lies outside Minimum..Maximum; entries
		                // are capped at Maximum when the selection handler creates them, and
		                // UpdateAniLengthFromControl copies them from the control itself.
		                nudAniLength.Value = (int)scaleToLengths[index];
		                nudAniLength.Value = nudAniLength.Value;    // set the nudAniLength.Value to "confirmed"
		                updatingScaleToNud = false;
		            }
		        }
			}
        }

        class ColladaExportFormDerived : ColladaExportForm
        {
            /// <summary>
            /// This form's cursor is switched to the wait cursor during an export.
            /// </summary>
            Form activatingForm;
            /// <summary>
            /// The character being exported; when textures are exported, it is disposed and
            /// replaced by a newly built holder.
            /// </summary>
            BaseCharacterHolder characterHolder;
            /// <summary>
            /// Copied into Collada.exportMiscInfo.productRegistered before each export.
            /// </summary>
            bool productRegistered;

            public ColladaExportFormDerived(
                    bool productRegistered,
                    string studioName, string projectName, string groupName,
                    Form activatingForm,
                    BaseCharacterHolder characterHolder, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm) :
                base(studioName, projectName, groupName, graphicWindow, parentForm)
            {
                this.activatingForm = activatingForm;
                this.characterHolder = characterHolder;
                this.productRegistered = productRegistered;

                // Closing the form sets the static Collada.exportMiscInfo to null.
                Closed += new EventHandler(ColladaExportFormDerived_Closed);
            }

            /// <summary>
            /// Stores the control values in colladaUserCustomSettings, asks for a .dae file name,
            /// and on OK runs ExportToCollada, reporting success or failure in a message box.
            /// </summary>
            protected override void Export()
            {
                colladaUserCustomSettings = new ColladaUserCustomSettings();
                // Math.Max(0, ...) turns a missing selection (-1) into the first entry.
                colladaUserCustomSettings.rotationStyle = Math.Max(0, cmbxRotationFormat.SelectedIndex);     // To support the value of (-1)
                colladaUserCustomSettings.upAxisType = Math.Max(0, cmbxUpAxis.SelectedIndex);               // To support the value of (-1)
                colladaUserCustomSettings.polylist_output = cmbxFaceFormat.SelectedIndex == 0;
                // 100 remains when txtMeter is not an integer, because the parse exception is
                // swallowed. For example, "2.5" keeps 100 here, while ExportToCollada parses the
                // same text as the float 2.5.
                colladaUserCustomSettings.output_unit = 100;
                try {
                    colladaUserCustomSettings.output_unit = int.Parse(txtMeter.Text);
                } catch {}
                colladaUserCustomSettings.output_unit_term = Math.Max(0, cmbxMeter.SelectedIndex);          // To support the value of (-1)
                colladaUserCustomSettings.aniScalingStyle = Math.Max(0, cmbxAnimationScaling.SelectedIndex);      // To support the value of (-1)


                string defaultExt = ".dae";
                // Suggests the character's name as the file name, starts in Media\My Models under
                // the startup path, and offers only the .dae filter.
                MySaveFileDialog dlg = new MySaveFileDialog(characterHolder.CharacterObject.characterName, graphicWindow, null, true,
                                                 Application.StartupPath + @"\Media\My Models",
                                                 defaultExt + " files (*" + defaultExt + ")|*" + defaultExt, /* defaultIndex */ 0, /* persistent */ false);

                if (dlg.ShowDialog() == DialogResult.OK) {
                    // The wait cursor is set on the activating form, the main window and this
                    // form; only this form's previous cursor is saved and put back.
                    activatingForm.Cursor = Cursors.WaitCursor;
                    graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
                    Cursor pc = this.Cursor;

                    this.Cursor = Cursors.WaitCursor;
                    graphicWindow.Refresh3DEvironment();

                    // The returned name, not dlg.FileName, is the one written to.
                    string fileName = AnimationStorer.CorrectFileName(dlg.FileName, defaultExt);

                    try {
                        ExportToCollada(fileName);
                        MessageBox.Show("Exporting completed.", "Exporting", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } catch(Exception err) {
                        if (graphicWindow.Debuging) {
                            MessageBox.Show(err.ToString());
                        }
                        MessageBox.Show("Failed to export to " + defaultExt + " file for unknown reason.");
                    }

                    this.Cursor = pc;
                    // END OF (dlg.ShowDialog() == DialogResult.OK)
                }
            }

            /// <summary>
            /// Optionally rebuilds the character with textures, then fills Collada.exportMiscInfo
            /// from the controls. It removes components that have no polygons, flips V if asked,
            /// converts the character to right-handed space, collects the name tables, and writes
            /// the file.
            /// </summary>
            private void ExportToCollada(string fileName) {
                // For exporting textures,
                // we need to do the following so that the textures get written.
                if (cbxExportTexture.Checked) {
                    // Clears each component's geometry and frame mesh before CreateExportingData
                    // builds a new holder that includes textures.
                    foreach (BaseComponent component in characterHolder.components) {
                        component.polys.Clear();
                        component.vertices.Clear();
                        component.vertices.Clear();
                        component.isolatedVertices.Clear();
                        component.frame.MeshContainer = null;
                    }

                    BaseCharacterHolder holder;
                    string possibleErr;
                    bool availableTx;
                    bool availableAnyTx;
                    // Only the new holder is used; the error text and the two texture-availability
                    // flags are ignored here.
                    ModelFormatConverter.CreateExportingData(graphicWindow, false, this  /* activatingForm */, characterHolder.CharacterObject.characterID, characterHolder.CharacterObject.characterName, null /* extraInfo */, cbxExportTexture.Checked, out holder, out possibleErr, out availableTx, out availableAnyTx);
                    // The old holder is disposed and the field now refers to the new one; if the
                    // new holder is null, the export block below is skipped.
                    characterHolder.Dispose();
                    characterHolder = holder;
                }


                // Export
                if (characterHolder != null) {
                    // The settings are written to the static Collada.exportMiscInfo, and the
                    // Collada object is created only after all of them are set.
                    Collada.exportMiscInfo.productRegistered = productRegistered;

                    Collada.exportMiscInfo.characterHolder = characterHolder;

                    Collada.exportMiscInfo.traditionalAnimationScaling = cmbxAnimationScaling.SelectedIndex == 0;
                    // Index 0 gives X_UP and index 2 gives Z_UP; anything else, including 1 and
                    // -1, gives Y_UP.
                    if (cmbxUpAxis.SelectedIndex == 0) {
                        Collada.exportMiscInfo.upAxisType = UpAxisType.X_UP;
                    } else if (cmbxUpAxis.SelectedIndex == 2) {
                        Collada.exportMiscInfo.upAxisType = UpAxisType.Z_UP;
                    } else {
                        Collada.exportMiscInfo.upAxisType = UpAxisType.Y_UP;
                    }

                    // With no selection, the second item's text is used, so the combo has to hold
                    // at least two items.
                    if (cmbxMeter.SelectedIndex > -1) {
                        Collada.exportMiscInfo.meterName = (string)cmbxMeter.Items[cmbxMeter.SelectedIndex];
                    } else {
                        Collada.exportMiscInfo.meterName = (string)cmbxMeter.Items[1];
                    }
                    // Same default as output_unit, but the text is parsed as a float, and a parsed
                    // 0 is also replaced by 100: "0" becomes 0, which then becomes 100.
                    Collada.exportMiscInfo.meterValue = 100f;
                    try {
                        Collada.exportMiscInfo.meterValue = My3DUtil.CorrectFloatValue(float.Parse(txtMeter.Text));
                    } catch {
                    }
                    if (Collada.exportMiscInfo.meterValue == 0f) {
                        Collada.exportMiscInfo.meterValue = 100f;
                    }

                    Collada.exportMiscInfo.exportTexture = cbxExportTexture.Checked;
                    Collada.exportMiscInfo.flipV = cbxFlipV.Checked;
                    Collada.exportMiscInfo.exportVertexColor = cbxExportVertexColor.Checked;
                    Collada.exportMiscInfo.exportGrouping = cbxExportGroupingInfo.Checked;

                    // Only face-format index 0 selects polylist output; -1 counts as not polylist.
                    Collada.exportMiscInfo.polylist = cmbxFaceFormat.SelectedIndex == 0;
                    Collada.exportMiscInfo.animationSets = animationSets;

                    Collada.exportMiscInfo.rotationStyle = (RotationStyle)Math.Max(0, cmbxRotationFormat.SelectedIndex);     // To support the value of (-1)

                    // Empty components are collected first and removed after the loop, because
                    // removing them inside the foreach would change the collection being
                    // enumerated.
                    ArrayList toRemove = new ArrayList();

                    foreach (BaseComponent component in characterHolder.components) {
                        if (component.polys.Count == 0) {
                            toRemove.Add(component);
                        }

                        // Each attaching group's v becomes 1 - v, so 0.25 becomes 0.75. Applying
                        // it twice restores the value, so it must run once per export.
                        if (cbxFlipV.Checked) {
                            foreach (BaseVertex vertex in component.vertices) {
                                foreach (VertexAttachingGroup group in vertex.attachingGroups) {
                                    group.v = 1 - group.v;
                                }
                            }
                        }
                    }

                    foreach (BaseComponent component in toRemove) {
                        characterHolder.components.Remove(component);
                    }

                    // Do
                    // Order: (1) baseMatrix; (2) vertices and normals

                    // (1)
                    characterHolder.CharacterObject.baseMatrix = Matrix.Identity;
                    // We want to convert the keyframes to right-handed, so we need to check whether the values for the keyframes need to be left-handed.
                    // In case of using inverse matrix, to convert to left-handed:
                    //     M*v       to       ( - Zi) * M * Zi * v
                    // Same as: Zi * (M)
                    // What will also work for converting the baseMatrix to right-handed is easy to spot;
                    // what will use the inverse of it is this:  Zi * ( M ) * Zi
                    // so Zi * M is the correct answer.

                    Matrix convertMatrix = GetConvertMatrix(Collada.exportMiscInfo.upAxisType);  // Zi
                    // Runs after baseMatrix has been reset to identity, following the order stated
                    // above; the matrix depends on the chosen up axis.
                    ConvertToRightHandedSpace(convertMatrix, characterHolder);

                    ////////////////////////////

                    BaseCharacterHolder.CollectCommonExportingData(
                        characterHolder,
                        out Collada.exportMiscInfo.frame_name_talble,
                        out Collada.exportMiscInfo.frame_component_table,
                        out Collada.exportMiscInfo.component_name_talble,
                        out Collada.exportMiscInfo.skinMaterial_name_talble,
                        out Collada.exportMiscInfo.txFileName_imageName_table,
                        out Collada.exportMiscInfo.txFileName_txFilenameNew_table,
                        out Collada.exportMiscInfo.usedMaterials);


                    // Writes the file from the exportMiscInfo fields assigned above.
                    Collada c = new Collada(fileName, graphicWindow);
                    c.Export();
                    // END OF if (this.characterHolder != null)
                }

                // END OF private void ExportToCollada(string fileName)
            }

            /// <summary>
            /// Drops the shared export settings, together with their reference to the character
            /// holder, once the dialog has closed.
            /// </summary>
            private void ColladaExportFormDerived_Closed(Object sender, EventArgs e) {
                Collada.exportMiscInfo = null;
            }
            // END OF class ColladaExportFormDerived
        }

        /// <summary>
        /// Scene export dialog; it saves every character in the graphic window, its first three
        /// lights and the ambient color.
        /// </summary>
        class SceneExportFormDerived : SceneExportForm
        {
            public SceneExportFormDerived(BaseGraphicWindow graphicWindow, FrontOperationForm parentForm) :
                base(graphicWindow, parentForm)
            {
            }

            /// <summary>
            /// Stores the control values in the static sceneExportUserCustomSettings, asks for a
            /// file name, and on OK writes the scene and closes the form; on Cancel the form stays
            /// open.
            /// </summary>
            protected override void Save()
            {
                ModelFormatConverter.sceneExportUserCustomSettings = new SceneExportUserCustomSettings();
                ModelFormatConverter.sceneExportUserCustomSettings.rotationStyle = Math.Max(0, cmbxRotationFormat.SelectedIndex);     // To support the value of (-1)
                ModelFormatConverter.sceneExportUserCustomSettings.upAxisType = Math.Max(0, cmbxUpAxis.SelectedIndex);               // To support the value of (-1)
                // Same integer parse with a default of 100 as in the character export.
                ModelFormatConverter.sceneExportUserCustomSettings.output_unit = 100;
                try {
                    ModelFormatConverter.sceneExportUserCustomSettings.output_unit = int.Parse(txtMeter.Text);
                } catch {}
                ModelFormatConverter.sceneExportUserCustomSettings.output_unit_term = Math.Max(0, cmbxMeter.SelectedIndex);          // To support the value of (-1)

                string defaultExt = ".dae";
                MySaveFileDialog dlg = new MySaveFileDialog("Scene", graphicWindow, null, true,
                                                 Application.StartupPath + @"\Media\My Models",
                                                 defaultExt + " files (*" + defaultExt + ")|*" + defaultExt, /* defaultIndex */ 0, /* persistent */ false);

                if (dlg.ShowDialog() == DialogResult.OK) {
                    // Both cursors are saved here and put back after Save; only the main window's
                    // cursor is switched to the wait cursor.
                    Cursor cspt = this.Cursor;
                    Cursor csgw = graphicWindow.mainForm.Cursor;

                    graphicWindow.mainForm.Cursor = Cursors.WaitCursor;
                    graphicWindow.Refresh3DEvironment();

                    string fileName = AnimationStorer.CorrectFileName(dlg.FileName, defaultExt);
                    Save(fileName);

                    this.Cursor = cspt;
                    graphicWindow.mainForm.Cursor = csgw;
                    Close();
                }
            }

            /// <summary>
            /// Writes the up axis, unit, rotation style, characters, lights and ambient color into
            /// Collada.exportMiscInfo, then exports the file; the axis and unit mapping matches
            /// ExportToCollada.
            /// </summary>
            private void Save(string fileName) {
                if (cmbxUpAxis.SelectedIndex == 0) {
                    Collada.exportMiscInfo.upAxisType = UpAxisType.X_UP;
                } else if (cmbxUpAxis.SelectedIndex == 2) {
                    Collada.exportMiscInfo.upAxisType = UpAxisType.Z_UP;
                } else {
                    Collada.exportMiscInfo.upAxisType = UpAxisType.Y_UP;
                }

                if (cmbxMeter.SelectedIndex > -1) {
                    Collada.exportMiscInfo.meterName = (string)cmbxMeter.Items[cmbxMeter.SelectedIndex];
                } else {
                    Collada.exportMiscInfo.meterName = (string)cmbxMeter.Items[1];
                }
                Collada.exportMiscInfo.meterValue = 100f;
                try {
                    Collada.exportMiscInfo.meterValue = My3DUtil.CorrectFloatValue(float.Parse(txtMeter.Text));
                } catch {
                }
                if (Collada.exportMiscInfo.meterValue == 0f) {
                    Collada.exportMiscInfo.meterValue = 100f;
                }

                Collada.exportMiscInfo.rotationStyle = (RotationStyle)Math.Max(0, cmbxRotationFormat.SelectedIndex);     // To support the value of (-1)

                ////////////////////////////

                Collada.exportMiscInfo.characters = graphicWindow.containedCharacters;

                ArrayList allLights = graphicWindow.RetrieveLights();
                Collada.exportMiscInfo.lightObjects = new ArrayList();
                // Takes exactly the first three entries of RetrieveLights; the ArrayList indexer
                // throws if fewer than three come back.
                for (int i = 0; i < 3; i++) {
                    Collada.exportMiscInfo.lightObjects.Add(allLights[i]);
                }

                // The ambient color is read from the device's current render state.
                Collada.exportMiscInfo.ambientColor = graphicWindow.device.RenderState.Ambient;

                Collada c = new Collada(fileName, graphicWindow);
                c.Export();
            }
        }
    }
}
