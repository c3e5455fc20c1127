/*
 * Imports .md5anim files into an import dialog's list, exports a character to an .md5mesh file
 * through an export dialog, and writes the first part of a COLLADA XML document. On import, each
 * chosen animation is loaded against the mesh's joint hierarchy. It is kept only if the hierarchy
 * matches and it has frames, and its list row and import info are appended in step. On export,
 * MD5Exporter.Export creates the static exportMiscInfo, prepares a character, and shows
 * MD5ExportFormDerived modally. That form rebuilds the character, fills exportMiscInfo, and then
 * runs Object_md5.Export; exportMiscInfo is cleared when Export returns and when the form closes.
 * The Collada writer reads its own static exportMiscInfo, which must be set before Export is
 * called.
 */
using System;
using System.Collections;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Text;


using LanlaNor.FileManager;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;



namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Responsible for providing model/animation file format conversions
    /// </summary>
    public partial class ModelFormatConverter
    {
        #region MD5 importer

        partial class MD5ImportFormDerived : MD5ImportForm
        {
            /// <summary>
            /// Called when click the btnImportAnimation control
            /// </summary>
            private void btnImportAnimation_Click(object sender, EventArgs e)
            {
                // Both cursors are saved before anything changes so they can be put back at the
                // end on the accepted and the cancelled path alike.
                Cursor originalCursor = this.Cursor;
                Cursor originalCursor2 = graphicWindow.mainForm.Cursor;

                // The dialog starts in the Media folder under the application's startup path and
                // filters on .md5anim; the results are read through FileNames, so every selected
                // path goes through the loop below.
                MyOpenFileDialog openFileDialog = new MyOpenFileDialog(
                    graphicWindow,
                    null,
                    true,
                    Application.StartupPath + "\\Media",
                    "md5anim files (*.md5anim)|*.md5anim",
                    0,
                    true,
                    false);

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    this.Cursor = Cursors.WaitCursor;
                    graphicWindow.mainForm.Cursor = Cursors.WaitCursor;

                    // RefreshScene runs on both branches: here before the files are loaded, and in
                    // the else branch when the dialog is cancelled.
                    this.RefreshScene();

                    if (openFileDialog.FileNames != null &&
                        openFileDialog.FileNames.Length > 0)
                    {
                        // Each path is handled on its own; a file that is already listed, fails to
                        // load or does not match the mesh is skipped without stopping the others.
                        foreach (string fileName in openFileDialog.FileNames)
                        {
                            // The duplicate test is an exact string comparison against the
                            // fileName of each import info already held, so picking the same path
                            // twice adds it only once, while the same file reached through a
                            // differently spelled path counts as new.
                            bool added = false;
                            foreach (MD5AnimationImportInfo info in this.animationImportInfos)
                            {
                                if (info.fileName == fileName)
                                {
                                    added = true;
                                    break;
                                }
                            }

                            if (!added)
                            {
                                try
                                {
                                    // The animation is loaded with the mesh's HierarchList so it
                                    // can be checked against the mesh before it is accepted.
                                    Object_md5Anim object_md5Anim = new Object_md5Anim(
                                        fileName,
                                        true,
                                        this.object_md5.HierarchList);

                                    int[] int_array1 = this.object_md5.HierarchList;
                                    int[] int_array2 = object_md5Anim.HierarchList;
                                    // An animation is accepted only when both hierarchy arrays
                                    // exist, have the same length and are equal element by
                                    // element; a null array on either side rejects the file
                                    // silently.
                                    if (int_array1 != null &&
                                        int_array2 != null &&
                                        int_array1.Length == int_array2.Length)
                                    {
                                        bool hierarchyComatible = int_array2 != null &&
                                                                  int_array1.Length == int_array2.Length;
                                        if (hierarchyComatible)
                                        {
                                            // Element-wise comparison: a mesh hierarchy [-1,0,1]
                                            // against an animation hierarchy [-1,0,0] differs at
                                            // index 2, so hierarchyComatible becomes false and the
                                            // file is not added.
                                            for (int i = 0; i < int_array1.Length; i++)
                                            {
                                                if (int_array1[i] != int_array2[i])
                                                {
                                                    hierarchyComatible = false;
                                                    break;
                                                }
                                            }
                                        }

                                        // Requiring at least one frame and a positive frame rate
                                        // also keeps the time division below from dividing by
                                        // zero.
                                        if (hierarchyComatible &&
                                            object_md5Anim.NumFrames > 0 &&
                                            object_md5Anim.FrameRate > 0)
                                        {
                                            // Only the file name without its directory is shown in
                                            // the first column; the full path is kept in the
                                            // import info.
                                            string remainder = AnimationStorer.GetFileNameFromFullName(fileName);

                                            ListViewItem animationItem = new ListViewItem(remainder);
                                            animationItem.SubItems.Add(object_md5Anim.NumFrames.ToString());
                                            // Duration counts the gaps between frames, not the
                                            // frames themselves: 31 frames at 30 fps gives (31 -
                                            // 1) / 30 = 1.00 seconds, shown with two decimals.
                                            float total_time = (object_md5Anim.NumFrames - 1f) / object_md5Anim.FrameRate;
                                            animationItem.SubItems.Add(total_time.ToString("f2"));
                                            // The default target length is the frame-gap count
                                            // capped at 233: 31 frames give 30, while 300 frames
                                            // give min(233, 299) = 233. It fills the fourth
                                            // column, SubItems[3], which
                                            // UpdateAniLengthFromControl later rewrites.
                                            int scaleTolength = Math.Min(233, object_md5Anim.NumFrames - 1);
                                            animationItem.SubItems.Add(scaleTolength.ToString());
                                            // The list row and the import info are appended
                                            // together so that row i of listViewAni always matches
                                            // entry i of animationImportInfos; the remove and
                                            // length-update handlers index one list by the
                                            // position of the other.
                                            this.listViewAni.Items.Add(animationItem);
                                            this.animationImportInfos.Add(
                                                new MD5AnimationImportInfo(fileName, scaleTolength));
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Load or parse errors are swallowed so the remaining files
                                    // are still processed; the exception text is shown only in
                                    // debugging mode.
                                    if (AbstractGraphicWindow.DebugingStatic)
                                    {
                                        MessageBox.Show(ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.RefreshScene();
                }

                // Both cursors are restored after the dialog, whether or not anything was
                // imported.
                this.Cursor = originalCursor;
                graphicWindow.mainForm.Cursor = originalCursor2;
            }

            /// <summary>
            /// Called when click the btnRemove control
            /// </summary>
            private void btnRemove_Click(object sender, EventArgs e)
            {
                if (this.listViewAni.SelectedIndices != null &&
                    this.listViewAni.SelectedIndices.Count > 0)
                {
                    // Rows and infos are gathered first and removed afterwards, because removing
                    // by index while walking SelectedIndices would shift later positions and
                    // change the selection being enumerated.
                    ArrayList removedItems = new ArrayList();
                    ArrayList removedInfos = new ArrayList();

                    foreach (int index in this.listViewAni.SelectedIndices)
                    {
                        removedItems.Add(this.listViewAni.Items[index]);
                        // The info is taken at the same index as the row, relying on the two lists
                        // being kept in parallel order.
                        removedInfos.Add(this.animationImportInfos[index]);
                    }

                    foreach (ListViewItem item in removedItems)
                    {
                        this.listViewAni.Items.Remove(item);
                    }

                    foreach (object info_in_removed in removedInfos)
                    {
                        // Removal goes by object rather than index, so the shifting positions
                        // after each removal do not matter and both lists stay aligned.
                        this.animationImportInfos.Remove(info_in_removed);
                    }
                }
            }

            /// <summary>
            /// Update the AnimationLength property of the selected item in the animation list
            /// </summary>
            protected override void UpdateAniLengthFromControl()
            {
                // With several rows selected, only the first selected row is updated.
                if (this.listViewAni.SelectedIndices.Count > 0)
                {
                    int index = this.listViewAni.SelectedIndices[0];

                    if (index >= 0)
                    {
                        // The updatingScaleToNud flag is raised by SetControlByAniLength while it
                        // writes nudAniLength.Value, so if setting the control leads back here,
                        // the value is not written back into the row and the info.
                        if (!this.updatingScaleToNud)
                        {
                            ListViewItem item = this.listViewAni.Items[index];

                            int length = (int)this.nudAniLength.Value;
                            // Column 3 is the scale-to column filled during import; the same value
                            // is stored in the import info at the same index so the list and the
                            // info agree.
                            item.SubItems[3].Text = length.ToString();

                            ((MD5AnimationImportInfo)this.animationImportInfos[index]).scaleToLength = 
                                length;
                        }
                    }
                }
            }

            /// <summary>
            /// Update the animation length control from the selected item in the animation list
            /// </summary>
            protected override void SetControlByAniLength()
            {
                if (this.listViewAni.SelectedIndices.Count > 0)
                {
                    int index = this.listViewAni.SelectedIndices[0];
                    if (index >= 0)
                    {
                        // The flag is raised before the control is written and lowered afterwards,
                        // which keeps UpdateAniLengthFromControl from treating this programmatic
                        // change as a user edit.
                        this.updatingScaleToNud = true;
                        {
                            this.nudAniLength.Value = this.nudAniLength.Value;

                            // The control shows the scaleToLength of the info at the first
                            // selected index, converted to decimal as NumericUpDown.Value
                            // requires.
                            this.nudAniLength.Value = 
                                (decimal)(((MD5AnimationImportInfo)this.animationImportInfos[index]).scaleToLength);

                            this.nudAniLength.Value = this.nudAniLength.Value;
                        }
                        this.updatingScaleToNud = false;
                    }
                }
            }
        }

        #endregion MD5 importer

        #region MD5 exporter

        /// <summary>
        /// Drives an .md5mesh export: prepares a character, shows the export dialog, and shares
        /// per-export data with the rest of the export through the static exportMiscInfo.
        /// </summary>
        class MD5Exporter
        {
            /// <summary>
            /// Static, so only one export's data exists at a time; it is created at the start of
            /// Export, set to null on each path out of Export, and cleared again when the export
            /// form closes.
            /// </summary>
            public static ExportMiscInfo exportMiscInfo;
            ModelFormatConverter modelFormatConverter;
            public MD5Exporter(ModelFormatConverter modelFormatConverter)
            {
                this.modelFormatConverter = modelFormatConverter;
            }

            /// <summary>
            /// Holds the data for one export; the tables start empty and are replaced through the
            /// out parameters of CollectCommonExportingData in the form's Export.
            /// </summary>
            public class ExportMiscInfo
            {
                public bool productRegistered;
                public BaseCharacterHolder characterHolder;
                public string prodName;
                public ModelFormatConverter.UpAxisType upAxisType;
                public ArrayList animationSets;
                public ArrayList usedMaterials = new ArrayList();
                public System.Collections.Hashtable skinMaterial_name_talble =
                    new System.Collections.Hashtable();
                public System.Collections.Hashtable txFileName_imageName_table =
                    new System.Collections.Hashtable();
                public System.Collections.Hashtable txFileName_txFilenameNew_table =
                    new System.Collections.Hashtable();
                public System.Collections.Hashtable frame_component_table =
                    new System.Collections.Hashtable();
                public System.Collections.Hashtable frame_name_talble =
                    new System.Collections.Hashtable();
                public System.Collections.Hashtable component_name_talble =
                    new System.Collections.Hashtable();
            }

            /// <summary>
            /// Builds a first copy of the character, strips its mesh data and opens the export form
            /// modally. The real export happens inside the form, which builds its own fresh copy.
            /// Cancelling returns quietly, and a missing or failed build ends in an exception.
            /// </summary>
            public void Export(bool productRegistered,
                               string prodName,
                               Form activatingForm,
                               int characterID,
                               string characterName,
                               string studioName,
                               string projectName,
                               string groupName)
            {
                // A new info object per call, so nothing from an earlier export carries over.
                exportMiscInfo = new MD5Exporter.ExportMiscInfo();
                exportMiscInfo.prodName = prodName;
                exportMiscInfo.productRegistered = productRegistered;

                BaseCharacterHolder characterHolder;
                string studioName_out;
                bool success;
                bool userCancelled;
                // Builds the character data to be exported and reports through out parameters
                // whether it worked and whether the user cancelled; the cancel flag is checked
                // first.
                ModelFormatConverter.CreateExportingData(
                    modelFormatConverter.graphicWindow,
                    false,
                    activatingForm,
                    characterID,
                    characterName,
                    null,
                    true,
                    out characterHolder,
                    out studioName_out,
                    out success,
                    out userCancelled);

                // A user cancel ends the export quietly, with no exception and no dialog.
                if (userCancelled)
                {
                    exportMiscInfo = null;
                    return;
                }

                if (characterHolder != null)
                {
                    if (success)
                    {
                        // The mesh data of this copy is cleared. The form only uses this holder
                        // for its character ID and name, and its Export(string) disposes it and
                        // builds a new holder before writing.
                        foreach (BaseComponent component in characterHolder.components)
                        {
                            component.polys.Clear();
                            component.vertices.Clear();
                            component.vertices.Clear();
                            component.isolatedVertices.Clear();
                            component.frame.MeshContainer = null;
                        }

                        MD5ExportFormDerived md5ExportForm = new MD5ExportFormDerived(
                            this,
                            productRegistered,
                            studioName,
                            projectName,
                            groupName,
                            activatingForm,
                            characterHolder,
                            modelFormatConverter.graphicWindow,
                            null);

                        // Modal, so the static info stays in place until the user closes the
                        // dialog; it is cleared as soon as ShowDialog returns.
                        md5ExportForm.ShowDialog();

                        exportMiscInfo = null;
                        return;
                    }
                }

                // Reached when the holder is null or the build reported failure; the shared info
                // is cleared before the exception is thrown.
                exportMiscInfo = null;
                throw new Exception();
            }

            /// <summary>
            /// The export dialog for one character; it keeps the activating form and the holder so
            /// the export can rebuild the character and restore cursors.
            /// </summary>
            class MD5ExportFormDerived : MD5ExportForm
            {
                BaseCharacterHolder characterHolder;
                Form activatingForm;
                bool productRegistered;
                MD5Exporter md5Exporter;

                public MD5ExportFormDerived(MD5Exporter md5Exporter,
                                             bool productRegistered,
                                             string studioName,
                                             string projectName,
                                             string groupName,
                                             Form activatingForm,
                                             BaseCharacterHolder characterHolder,
                                             BaseGraphicWindow graphicWindow,
                                             FrontOperationForm parentForm)
                    : base(studioName, projectName, groupName, graphicWindow, parentForm)
                {
                    this.md5Exporter = md5Exporter;
                    this.activatingForm = activatingForm;
                    this.characterHolder = characterHolder;
                    this.productRegistered = productRegistered;
                    // Closing the dialog clears the shared export info, so it cannot outlive the
                    // dialog even if the export never ran.
                    this.Closed += new EventHandler(MD5ExportFormDerived_Closed);
                }

                /// <summary>
                /// Called when need export
                /// </summary>
                protected override void Export()
                {
                    //create and set global user custom settings
                    {
                        // A fresh settings object per export; SelectedIndex is -1 when nothing is
                        // chosen, and Math.Max turns that into 0.
                        ModelFormatConverter.md5UserCustomSettings = new MD5UserCustomSettings();
                        ModelFormatConverter.md5UserCustomSettings.upAxisType =
                            Math.Max(0, this.cmbxUpAxis.SelectedIndex);
                    }

                    string fileExtension = ".md5mesh";
                    // The save dialog suggests the character's name and starts in Media\My Models
                    // under the startup folder, with the filter limited to .md5mesh.
                    MySaveFileDialog saveFileDialog = new MySaveFileDialog(
                                                            this.characterHolder.CharacterObject.characterName,
                                                            this.graphicWindow,
                                                            null,
                                                            true,
                                                            Application.StartupPath + "\\Media\\My Models",
                                                            fileExtension + " files (*" + fileExtension + ")|*" + fileExtension,
                                                            0,
                                                            false);

                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        this.activatingForm.Cursor = Cursors.WaitCursor;
                        this.graphicWindow.mainForm.Cursor = Cursors.WaitCursor;

                        // originalCursor is captured before this form's cursor changes, so it
                        // holds the cursor this form had before the export.
                        Cursor originalCursor = this.Cursor;
                        this.Cursor = Cursors.WaitCursor;

                        this.graphicWindow.Refresh3DEvironment();

                        string fileName_out = AnimationStorer.CorrectFileName(
                                                    saveFileDialog.FileName,
                                                    fileExtension);

                        this.characterHolder.Dispose();
                        {
                            try
                            {
                                // A success message follows only when the whole export finished;
                                // any exception leads to the generic failure message, with details
                                // first when debugging is on.
                                this.Export(fileName_out);
                                MessageBox.Show(
                                    "Exporting completed.",
                                    "Exporting",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                            }
                            catch (Exception ex)
                            {
                                if (this.graphicWindow.Debuging)
                                {
                                    MessageBox.Show(ex.ToString());
                                }
                                MessageBox.Show(
                                    "Failed to export to .md5 file for unknown reason.");
                            }
                        }
                        this.Cursor = originalCursor;
                    }
                }

                /// <summary>
                /// Rebuilds the character and gives each component a single material. It then
                /// refreshes the meshes in MD5 mode and normalises the frame matrices. The shared
                /// export info is filled in next, components without polygons are dropped, and the
                /// character is converted to right-handed space. Finally the lookup tables are
                /// collected and the file is written through Object_md5, which runs last so that
                /// every field of exportMiscInfo is in place.
                /// </summary>
                void Export(string fileName)
                {
                    BaseCharacterHolder characterHolder2;
                    string studioName_out;
                    bool success;
                    bool userCancelled;
                    // This form is passed as the activating form, and the character is looked up
                    // by the ID and name of the holder built before the dialog opened.
                    ModelFormatConverter.CreateExportingData(
                        this.graphicWindow,
                        false,
                        this,
                        this.characterHolder.CharacterObject.characterID,
                        this.characterHolder.CharacterObject.characterName,
                        null,
                        true,
                        out characterHolder2,
                        out studioName_out,
                        out success,
                        out userCancelled);

                    this.characterHolder.Dispose();
                    // From here on every step works on the freshly built holder, which is what the
                    // shared info will point to.
                    this.characterHolder = characterHolder2;

                    foreach (BaseComponent component in this.characterHolder.components)
                    {
                        // The flags are reset for every material at the start of each component,
                        // so after the next loop only materials used by this component's polygons
                        // are flagged.
                        foreach (SkinMaterial material in this.characterHolder.skinMaterials)
                        {
                            material.generalFlag = false;
                        }

                        foreach (BasePolygon poly in component.polys)
                        {
                            SkinMaterial m = poly.skinMaterial;
                            m.generalFlag = true;
                        }

                        ArrayList sameMaterials = new ArrayList();
                        foreach (SkinMaterial m in this.characterHolder.skinMaterials)
                        {
                            if (m.generalFlag)
                            {
                                sameMaterials.Add(m);
                            }
                        }

                        // Picks one material for the component: the first flagged material in
                        // skinMaterials order, replaced by any later flagged material that has a
                        // texture file. Flagged [A without texture, B with texture, C without]
                        // yields B; [A with texture, B with texture] yields B, the last one with a
                        // texture.
                        SkinMaterial materialUsed = null;
                        foreach (SkinMaterial m in sameMaterials)
                        {
                            if (materialUsed == null)
                            {
                                materialUsed = m;
                            }
                            else
                            {
                                if (m.fileNameOnObject != null)
                                {
                                    materialUsed = m;
                                }
                            }
                        }

                        // A component without polygons flags no material, so materialUsed stays
                        // null and nothing is reassigned.
                        if (materialUsed != null)
                        {
                            foreach (BasePolygon poly in component.polys)
                            {
                                poly.skinMaterial = materialUsed;
                            }
                        }
                    }

                    #region  update vertex weight and bind-pose matrix for each component
                    // The exportToMD5 flag is set on the holder before each component's UpdateMesh
                    // call, which, per the region title, recomputes vertex weights and bind-pose
                    // matrices.
                    this.characterHolder.exportToMD5 = true;
                    foreach (BaseComponent component in this.characterHolder.components)
                    {
                        component.UpdateMesh(this.graphicWindow);
                    }
                    #endregion  update vertex weight and bind-pose matrix for each component

                    if (this.characterHolder != null)
                    {
                        BaseCharacterHolder.NormalizeFrameMatrix(this.characterHolder);

                        MD5Exporter.exportMiscInfo.productRegistered = productRegistered;

                        //export to md5
                        MD5Exporter.exportMiscInfo.characterHolder = this.characterHolder;
                        // Index 0 maps to X_UP and index 2 to Z_UP; index 1 and -1 (nothing
                        // selected) both map to Y_UP. The settings object written at the start of
                        // Export turned -1 into 0 instead.
                        if (this.cmbxUpAxis.SelectedIndex == 0)
                        {
                            MD5Exporter.exportMiscInfo.upAxisType = UpAxisType.X_UP;
                        }
                        else if (this.cmbxUpAxis.SelectedIndex == 2)
                        {
                            MD5Exporter.exportMiscInfo.upAxisType = UpAxisType.Z_UP;
                        }
                        else
                        {
                            MD5Exporter.exportMiscInfo.upAxisType = UpAxisType.Y_UP;
                        }
                        MD5Exporter.exportMiscInfo.animationSets = this.animationSets;

                        #region get rid of components without polygons
                        {
                            // Empty components are collected first and removed after the loop,
                            // since removing from the ArrayList while enumerating it with foreach
                            // would make the enumerator throw.
                            ArrayList componentsWithNoPolys = new ArrayList();
                            foreach (BaseComponent comp in this.characterHolder.components)
                            {
                                if (comp.polys.Count == 0)
                                {
                                    componentsWithNoPolys.Add(comp);
                                }

                                foreach (BaseVertex vertex in comp.vertices)
                                {
                                    foreach (VertexAttachingGroup group in vertex.attachingGroups)
                                    {
                                        // Flips the v coordinate of every attaching group, so 0.25
                                        // becomes 0.75. It runs once per call on the newly built
                                        // holder and also covers components that are about to be
                                        // removed.
                                        group.v = 1 - group.v;
                                    }
                                }
                            }

                            foreach (BaseComponent comp in componentsWithNoPolys)
                            {
                                this.characterHolder.components.Remove(comp);
                            }
                        }
                        #endregion get rid of components without polygons

                        #region convert to right-handed space and collect exporting data
                        BasicVisibleObject co = (BasicVisibleObject)this.characterHolder.CharacterObject;
                        {
                            // The character's base matrix is reset to identity before conversion,
                            // so the axis conversion below is applied without the object's own
                            // base transform.
                            co.baseMatrix = Matrix.Identity;
                        }
                        // The conversion matrix depends on the chosen up axis, and
                        // ConvertToRightHandedSpace applies it to the whole holder before the
                        // lookup tables are collected from it.
                        Matrix convertMatrix = GetConvertMatrix(MD5Exporter.exportMiscInfo.upAxisType);
                        ConvertToRightHandedSpace(convertMatrix, this.characterHolder);

                        // The out parameters write straight into the static info, replacing the
                        // empty tables and material list created with it.
                        BaseCharacterHolder.CollectCommonExportingData(
                            this.characterHolder,
                            out MD5Exporter.exportMiscInfo.frame_name_talble,
                            out MD5Exporter.exportMiscInfo.frame_component_table,
                            out MD5Exporter.exportMiscInfo.component_name_talble,
                            out MD5Exporter.exportMiscInfo.skinMaterial_name_talble,
                            out MD5Exporter.exportMiscInfo.txFileName_imageName_table,
                            out MD5Exporter.exportMiscInfo.txFileName_txFilenameNew_table,
                            out MD5Exporter.exportMiscInfo.usedMaterials);
                        #endregion convert to right-handed space and collect exporting data

                        Object_md5 md5 = new Object_md5(fileName, this.graphicWindow);
                        {
                            md5.Export();
                        }
                    }
                }

                /// <summary>
                /// Clears the shared export info however the dialog is closed.
                /// </summary>
                private void MD5ExportFormDerived_Closed(object sender, EventArgs e)
                {
                    MD5Exporter.exportMiscInfo = null;
                }
            }
        }
        #endregion MD5 exporter

        partial class Collada
        {
            ArrayList ar_library_animations = new ArrayList();
            ArrayList ar_library_effects = new ArrayList();
            ArrayList ar_library_images = new ArrayList();
            ArrayList ar_library_materials = new ArrayList();
            ArrayList ar_library_controllers = new ArrayList();
            ArrayList ar_library_geometries = new ArrayList();
            ArrayList ar_library_lights = new ArrayList();
            ArrayList ar_library_visual_scenes = new ArrayList();
            ArrayList ar_library_nodes = new ArrayList();
            ArrayList models = new ArrayList();

            ArrayList animationSets = new ArrayList();

            /// <summary>
            /// The static export info is read by every writer below, so it must be set before
            /// Export is called; each writer dereferences it without a null check.
            /// </summary>
            public static ExportMiscInfo exportMiscInfo;
            public static ImportMiscInfo importMiscInfo;

            BaseGraphicWindow graphicWindow;
            string fileName;
            string filePath;
            string version;
            Scene scene;
            ArrayList animationSetsInSelectedScene;

            /// <summary>
            /// filePath holds the directory part of the target file and is used as the prefix when
            /// texture files are written next to the XML.
            /// </summary>
            public Collada(string fileName, BaseGraphicWindow graphicWindow)
            {
                this.fileName = fileName;
                this.filePath = AnimationStorer.GetFilePathFromFileFullName(fileName);

                this.graphicWindow = graphicWindow;
            }

            public void Export()
            {
                WriteXml(this.fileName);
            }

            void WriteXml(string xmlFile)
            {
                // The file is written as UTF-8 with indented output, four-space indentation and
                // double-quoted attributes; Close flushes the writer and releases the file.
                XmlTextWriter w_xtw = new XmlTextWriter(xmlFile, System.Text.Encoding.UTF8);
                w_xtw.Namespaces = true;
                w_xtw.Formatting = System.Xml.Formatting.Indented;
                w_xtw.Indentation = 4;
                w_xtw.QuoteChar = '"';
                WriteXmlDocument(w_xtw);
                w_xtw.Close();
            }

            void WriteXmlDocument(XmlWriter writer)
            {
                // WriteStartDocument emits the XML declaration and WriteEndDocument closes any
                // elements still open.
                writer.WriteStartDocument();
                WriteColladaElement(writer);
                writer.WriteEndDocument();
            }

            void WriteColladaElement(XmlWriter writer)
            {
                // The root element carries the COLLADA schema namespace and version 1.4.1 as plain
                // attributes.
                writer.WriteStartElement("COLLADA");
                writer.WriteAttributeString("xmlns", "http://www.collada.org/2005/11/COLLADASchema");
                writer.WriteAttributeString("version", "1.4.1");

                Write_asset_Element(writer);

                // Character exports write the animation, controller, geometry, effect, image and
                // material libraries in that order; scene exports write only the lights library.
                // Visual scenes and the scene element follow in both cases.
                if (!Collada.exportMiscInfo.forSceneExporting)
                {
                    Write_library_animations_Element(writer);
                    Write_library_controllers_Element(writer);
                    Write_library_geometries_Element(writer);
                    Write_library_effects_Element(writer);
                    Write_library_images_Element(writer);
                    Write_library_materials_Element(writer);
                }
                else
                {
                    Write_library_lights_Element(writer);
                }

                Write_library_visual_scenes_Element(writer);
                Write_scene_Element(writer);

                // The root is closed before any texture files are copied, so the texture step
                // below never writes into the XML.
                writer.WriteEndElement();       // Ending "COLLADA" element

                // Textures are copied only for character exports and only when exportTexture is
                // set.
                if (!Collada.exportMiscInfo.forSceneExporting &&
                    Collada.exportMiscInfo.exportTexture)
                {
                    // Checks whether any used material names a texture file, so the texture data
                    // is only fetched when it will be needed.
                    bool usingTextureFile = false;
                    foreach (SkinMaterial m in Collada.exportMiscInfo.usedMaterials)
                    {
                        if (m.fileNameOnObject != null)
                        {
                            usingTextureFile = true;
                            break;
                        }
                    }

                    if (usingTextureFile)
                    {
                        ArrayList texture_names;
                        ArrayList texture_byte_arrays;
                        ArrayList sizes;
                        // Fetches the character's stored textures as parallel lists of names and
                        // byte arrays, indexed alike.
                        AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(
                            Collada.exportMiscInfo.characterHolder.CharacterObject.characterID,
                            100,
                            out texture_names,
                            out texture_byte_arrays,
                            out sizes);

                        // For each material, the first texture whose name matches its
                        // fileNameOnObject is written under the new name from
                        // txFileName_txFilenameNew_table in the output folder. FileMode.Create
                        // overwrites an existing file, so materials sharing a texture write it
                        // again. A failed write is ignored and the search moves on to the next
                        // material.
                        foreach (SkinMaterial m in Collada.exportMiscInfo.usedMaterials)
                        {
                            for (int i = 0; i < texture_names.Count; i++)
                            {
                                if ((string)texture_names[i] == m.fileNameOnObject)
                                {
                                    try
                                    {
                                        byte[] bytes = (byte[])texture_byte_arrays[i];
                                        System.IO.FileStream fileStream = new System.IO.FileStream(
                                            filePath + (string)Collada.exportMiscInfo.txFileName_txFilenameNew_table[(string)texture_names[i]],
                                            System.IO.FileMode.Create);
                                        fileStream.Write(bytes, 0, bytes.Length);
                                        fileStream.Close();
                                    }
                                    catch
                                    {
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            void Write_asset_Element(XmlWriter writer)
            {
                writer.WriteStartElement("asset");

                writer.WriteStartElement("contributor");
                writer.WriteElementString("authoring_tool", Collada.exportMiscInfo.prodName);
                writer.WriteEndElement();

                // The "u" format gives a sortable form such as 2000-01-31 13:45:00Z, here applied
                // to local time.
                writer.WriteElementString("created", DateTime.Now.ToString("u"));

                writer.WriteStartElement("unit");
                // The invariant culture keeps the decimal separator a period under any regional
                // setting, so 0.01 is never written as 0,01.
                writer.WriteAttributeString("meter", Collada.exportMiscInfo.meterValue.ToString("", System.Globalization.CultureInfo.InvariantCulture));
                writer.WriteAttributeString("name", Collada.exportMiscInfo.meterName);
                writer.WriteEndElement();

                // The enum name itself is written, for example Y_UP.
                writer.WriteElementString("up_axis", Collada.exportMiscInfo.upAxisType.ToString());

                writer.WriteEndElement();
            }

            void Write_scene_Element(XmlWriter writer)
            {
                writer.WriteStartElement("scene");

                writer.WriteStartElement("instance_visual_scene");
                // The URL fragment refers to a visual scene with the id DefaultScene.
                writer.WriteAttributeString("url", "#DefaultScene");
                writer.WriteEndElement();

                this.WriteExtraSceneInfo(writer);

                writer.WriteEndElement();
            }

            /// <summary>
            /// Adds an application-specific extra block to the scene element, whose contents depend
            /// on whether this is a scene or a character export.
            /// </summary>
            void WriteExtraSceneInfo(XmlWriter writer)
            {
                writer.WriteStartElement("extra");
                writer.WriteStartElement("technique");
                writer.WriteAttributeString("profile", "VoidWorld");

                if (!Collada.exportMiscInfo.forSceneExporting)
                {
                    // Written as the inverse of traditionalAnimationScaling: true gives FALSE and
                    // false gives TRUE.
                    writer.WriteElementString(
                        "independent_animation_scaling",
                        Collada.exportMiscInfo.traditionalAnimationScaling ? "FALSE" : "TRUE");
                }
                else
                {
                    writer.WriteElementString("scene_file", "TRUE");
                    // Scene exports mark the file as a scene and record whether modelling mode was
                    // active.
                    writer.WriteElementString(
                        "scene_mode",
                        Collada.exportMiscInfo.modelingMode ? "MODELING" : "ANIMATION");
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            void Write_library_animations_Element(XmlWriter writer)
            {
                // The library is written only when at least one animation set is present, so no
                // empty library_animations element appears.
                if (Collada.exportMiscInfo.animationSets != null &&
                    Collada.exportMiscInfo.animationSets.Count > 0)
                {
                    writer.WriteStartElement("library_animations");

                    // One character object is shared by all samplers through the ref parameter and
                    // disposed once after the loop.
                    Character character = null;
                    ArrayList missingAnimations = new ArrayList();
                    foreach (ModelFormatConverter.AnimationSampler.AnimationSet animationSet
                        in Collada.exportMiscInfo.animationSets)
                    {
                        // Each animation set gets its own sampler, built with the up-axis
                        // conversion matrix so the sampled poses use the same axes as the exported
                        // geometry.
                        ModelFormatConverter.AnimationSampler animationSampler
                            = new ModelFormatConverter.AnimationSampler(
                                Collada.exportMiscInfo.productRegistered,
                                graphicWindow,
                                Collada.exportMiscInfo.characterHolder.CharacterObject,
                                animationSet,
                                false,
                                ModelFormatConverter.GetConvertMatrix(Collada.exportMiscInfo.upAxisType));

                        animationSampler.SampleData(ref character);

                        // A set that produced no pose holders is left out of the file and reported
                        // in the message afterwards instead.
                        if (animationSampler.framePoseInfoHolderTable != null &&
                            animationSampler.framePoseInfoHolderTable.Values.Count > 0)
                        {
                            writer.WriteStartElement("animation");

                            // The set's name serves as both its name and its id.
                            writer.WriteAttributeString("name", animationSet.name);
                            writer.WriteAttributeString("id", animationSet.name);

                            foreach (ModelFormatConverter.AnimationSampler.FramePoseInfoHolder framePoseInfoHolder
                                in animationSampler.framePoseInfoHolderTable.Values)
                            {
                                // Frames whose holders contain no poses get no channels.
                                if (framePoseInfoHolder.FramePoseInfos != null &&
                                    framePoseInfoHolder.FramePoseInfos.Count > 0)
                                {
                                    WriteFrameAnimation(writer, framePoseInfoHolder);
                                }
                            }

                            writer.WriteEndElement();
                        }
                        else
                        {
                            missingAnimations.Add(animationSet);
                        }
                    }

                    if (missingAnimations.Count > 0)
                    {
                        // All sets that failed are listed in a single message box, one name per
                        // line.
                        string animationMissingSentence = "Failed to export the following animations:\r\n\r\n";
                        foreach (ModelFormatConverter.AnimationSampler.AnimationSet animationSet
                                     in missingAnimations)
                        {
                            animationMissingSentence = animationMissingSentence + animationSet.name + "\r\n";
                        }
                        MessageBox.Show(animationMissingSentence, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    if (character != null)
                    {
                        character.Dispose();
                    }

                    writer.WriteEndElement();       // Ending "library_animaitons" element
                }
            }

            void WriteFrameAnimation(XmlWriter writer,
                                            ModelFormatConverter.AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            {
                // Translation first, then rotation in the selected style, then scale. RotationXYZ
                // writes X, Y, Z and RotationZYX writes Z, Y, X; any other style writes no
                // rotation channels.
                this.Write_Animation_Translation(writer, framePoseInfoHolder);

                if (Collada.exportMiscInfo.rotationStyle == RotationStyle.RotationAxis)
                {
                    this.Write_Animation_Rotation(writer, framePoseInfoHolder);
                }
                else if (Collada.exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                {
                    this.Write_Animation_RotationX(writer, framePoseInfoHolder);
                    this.Write_Animation_RotationY(writer, framePoseInfoHolder);
                    this.Write_Animation_RotationZ(writer, framePoseInfoHolder);
                }
                else if (Collada.exportMiscInfo.rotationStyle == RotationStyle.RotationZYX)
                {
                    this.Write_Animation_RotationZ(writer, framePoseInfoHolder);
                    this.Write_Animation_RotationY(writer, framePoseInfoHolder);
                    this.Write_Animation_RotationX(writer, framePoseInfoHolder);
                }

                this.Write_Animation_Scale(writer, framePoseInfoHolder, true);
            }

            /// <summary>
            /// Writes one animation element for a frame's translation, with input, output and
            /// interpolation sources, a sampler linking the three, and a channel aimed at the
            /// frame's translate element.
            /// </summary>
            void Write_Animation_Translation(XmlWriter writer,
                                            ModelFormatConverter.AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            {
                FrameDerived frame = framePoseInfoHolder.frame;
                // The frame's exported name comes from the lookup table; a frame missing from it
                // gives null, which concatenates as an empty string, producing ids such as
                // "_translate".
                string targetName = (string)Collada.exportMiscInfo.frame_name_talble[frame];
                string name = targetName + "_translate";

                writer.WriteStartElement("animation");
                writer.WriteAttributeString("id", name);

                string input_sourceName = name + "-input";
                this.WriteAnimationInputSource(
                    writer,
                    framePoseInfoHolder,
                    input_sourceName);

                string output_sourceName = name + "-output";
                {
                    // One translation vector per sampled pose, in the same order as the times
                    // written by the input source, so key i pairs time i with value i.
                    ArrayList values = new ArrayList();
                    foreach (ModelFormatConverter.AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo
                        in framePoseInfoHolder.FramePoseInfos)
                    {
                        values.Add(framePoseInfo.translate);
                    }

                    this.Write_Vector3_source_Element(writer, values, output_sourceName);
                }

                string interpolation_sourceName = name + "-interpolations";
                this.WriteAnimationInterpolationSource(
                    writer,
                    framePoseInfoHolder,
                    interpolation_sourceName);

                // The sampler ties the three sources together by URL fragment, so the ids passed
                // to the source writers above must match these references.
                writer.WriteStartElement("sampler");
                {
                    writer.WriteAttributeString("id", name + "-sampler");

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INPUT");
                    writer.WriteAttributeString("source", "#" + input_sourceName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "OUTPUT");
                    writer.WriteAttributeString("source", "#" + output_sourceName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INTERPOLATION");
                    writer.WriteAttributeString("source", "#" + interpolation_sourceName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();       // Ending "sampler" element

                writer.WriteStartElement("channel ");
                writer.WriteAttributeString("source", "#" + name + "-sampler");
                // The target is the frame name followed by "/translate", pointing the channel at
                // the frame's translate transform.
                writer.WriteAttributeString("target", targetName + "/" + "translate");
                writer.WriteEndElement();       // Ending "channel " element

                writer.WriteEndElement();       // Ending "animation" element
            }

            /// <summary>
            /// Same structure as the translation writer, but its output is one angle per pose for
            /// rotation about X.
            /// </summary>
            void Write_Animation_RotationX(XmlWriter writer,
                                            ModelFormatConverter.AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            {
                FrameDerived frame = framePoseInfoHolder.frame;
                string targetName = (string)Collada.exportMiscInfo.frame_name_talble[frame];
                string name = targetName + "_rotateX_ANGLE";

                writer.WriteStartElement("animation");
                writer.WriteAttributeString("id", name);

                string input_sourceName = name + "-input";
                this.WriteAnimationInputSource(
                    writer,
                    framePoseInfoHolder,
                    input_sourceName);

                string output_sourceName = name + "-output";
                {
                    ArrayList values = new ArrayList();
                    foreach (ModelFormatConverter.AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo
                        in framePoseInfoHolder.FramePoseInfos)
                    {
                        // The angle comes from the XYZ or the ZYX decomposition to match the
                        // rotation order chosen for the file; a frame rotated by pi/2 radians is
                        // written as 90.
                        if (Collada.exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                        {
                            values.Add(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.angleX_xyz));
                        }
                        else
                        {
                            values.Add(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.angleX_zyx));
                        }
                    }

                    // Angles are written in degrees as a float source whose parameter is named
                    // ANGLE.
                    this.Write_Float_source_Element(writer, values, output_sourceName, "ANGLE");
                }

                string interpolation_sourceName = name + "-interpolations";
                this.WriteAnimationInterpolationSource(
                    writer,
                    framePoseInfoHolder,
                    interpolation_sourceName);

                writer.WriteStartElement("sampler");
                {
                    writer.WriteAttributeString("id", name + "-sampler");

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INPUT");
                    writer.WriteAttributeString("source", "#" + input_sourceName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "OUTPUT");
                    writer.WriteAttributeString("source", "#" + output_sourceName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INTERPOLATION");
                    writer.WriteAttributeString("source", "#" + interpolation_sourceName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();       // Ending "sampler" element

                writer.WriteStartElement("channel ");
                writer.WriteAttributeString("source", "#" + name + "-sampler");
                // rotateX.ANGLE addresses the ANGLE member of the frame's rotateX transform.
                writer.WriteAttributeString("target", targetName + "/" + "rotateX.ANGLE");
                writer.WriteEndElement();       // Ending "channel " element

                writer.WriteEndElement();       // Ending "animation" element
            }

            /// <summary>
            /// Mirrors the X writer for rotation about Y, using the Y angle of the decomposition
            /// chosen by the rotation style.
            /// </summary>
            void Write_Animation_RotationY(XmlWriter writer,
                                           ModelFormatConverter.AnimationSampler.FramePoseInfoHolder framePoseInfoHolder)
            {
                FrameDerived frame = framePoseInfoHolder.frame;
                string targetName = (string)Collada.exportMiscInfo.frame_name_talble[frame];
                string name = targetName + "_rotateY_ANGLE";

                writer.WriteStartElement("animation");
                writer.WriteAttributeString("id", name);

                string input_sourceName = name + "-input";
                this.WriteAnimationInputSource(
                    writer,
                    framePoseInfoHolder,
                    input_sourceName);

                string output_sourceName = name + "-output";
                {
                    ArrayList values = new ArrayList();
                    foreach (ModelFormatConverter.AnimationSampler.FramePoseInfoHolder.FramePoseInfo framePoseInfo
                        in framePoseInfoHolder.FramePoseInfos)
                    {
                        // The XYZ style reads angleY_xyz; every other style reaches here only as
                        // ZYX and reads angleY_zyx.
                        if (Collada.exportMiscInfo.rotationStyle == RotationStyle.RotationXYZ)
                        {
                            values.Add(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.angleY_xyz));
                        }
                        else
                        {
                            values.Add(Microsoft.DirectX.Direct3D.Geometry.RadianToDegree(framePoseInfo.angleY_zyx));
                        }
                    }

                    this.Write_Float_source_Element(writer, values, output_sourceName, "ANGLE");
                }

                string interpolation_sourceName = name + "-interpolations";
                this.WriteAnimationInterpolationSource(
                    writer,
                    framePoseInfoHolder,
                    interpolation_sourceName);

                writer.WriteStartElement("sampler");
                {
                    writer.WriteAttributeString("id", name + "-sampler");

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INPUT");
                    writer.WriteAttributeString("source", "#" + input_sourceName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "OUTPUT");
                    writer.WriteAttributeString("source", "#" + output_sourceName);
                    writer.WriteEndElement();

                    writer.WriteStartElement("input");
                    writer.WriteAttributeString("semantic", "INTERPOLATION");
                    writer.WriteAttributeString("source", "#" + interpolation_sourceName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();       // Ending "sampler" element

                writer.WriteStartElement("channel ");
                writer.WriteAttributeString("source", "#" + name + "-sampler");
                // rotateY.ANGLE addresses the ANGLE member of the frame's rotateY transform.
                writer.WriteAttributeString("target", targetName + "/" + "rotateY.ANGLE");
                writer.WriteEndElement();       // Ending "channel " element

                writer.WriteEndElement();       // Ending "animation" element
            }
        }
    }
}
