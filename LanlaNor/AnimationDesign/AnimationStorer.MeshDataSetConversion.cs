/*
 * Converts a character's mesh data between the typed MeshDataSet, which holds arrays of row
 * objects, and a System.Data DataSet with five tables: CharacterMeshTable, AmbientColorTable,
 * FrameTable, ActionGroupTable and ActionTable. convertMeshDataSetToDBMeshSet starts from the
 * DataSet returned by CreateCharacterIndividualDataSet for the same characterID and appends one
 * DataRow per typed row, copying each field into the column of the same name.
 * ConvertDBMeshSetToMeshDataSet goes the other way: it reads the characterID back, sizes each
 * typed array to its table's row count and fills it by index, unboxing each cell. Both methods are
 * static and share no state; they depend only on the table and column names, which must match on
 * both sides. A few field groups are written only when a leading field is non-null and read only
 * when that cell is not DBNull, so each group round-trips as a unit.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ComponentModel;

using LanlaNor.FileManagerTwoPointOne;

namespace LanlaNor.AnimationDesign
{
    public partial class AnimationStorer
    {
        #region NearlyIdenticalDataSetMethods

        /// <summary>
        /// Builds a storable DataSet from the typed mesh data by walking the five typed row arrays
        /// in a fixed order (mesh, ambient, frame, group, animation). Each typed row becomes
        /// exactly one appended DataRow, so row order and count are preserved. The returned DataSet
        /// is the one created for meshDataSet.characterID, so any rows or values that creator puts
        /// in place are kept alongside the copied rows.
        /// </summary>
        private static DataSet convertMeshDataSetToDBMeshSet(MeshDataSet meshDataSet)
        {
            // VERY important to copy the characterID
            DataSet storableDataSet = CreateCharacterIndividualDataSet(meshDataSet.characterID);
            // DataTableCollection's string indexer returns null when no table has this name, so a
            // schema without CharacterMeshTable would fail with a NullReferenceException at NewRow
            // below.
            DataTable storableMeshTable = storableDataSet.Tables["CharacterMeshTable"];
            foreach (MeshTableRow row in meshDataSet.meshTable.rows)
            {
                // The row is added to the table before its cells are set; because DataRow is a
                // reference, the assignments that follow still land in the row the table now
                // holds.
                DataRow newMeshRow = storableMeshTable.NewRow();
                storableMeshTable.Rows.Add(newMeshRow);
                newMeshRow["ID"] = row.ID;
                newMeshRow["GUID"] = row.GUID;
                newMeshRow["OriginalGUID"] = row.OriginalGUID;
                newMeshRow["NumVertices"] = row.NumVertices;
                newMeshRow["NumFaces"] = row.NumFaces;
                newMeshRow["IsModelFormat"] = row.IsModelFormat;
                newMeshRow["CopyRightProtectionEnabled"] = row.CopyRightProtectionEnabled;
                newMeshRow["CopyRightProtected"] = row.CopyRightProtected;
                newMeshRow["ShareProtectionEnabled"] = row.ShareProtectionEnabled;
                newMeshRow["ShareProtected"] = row.ShareProtected;
                newMeshRow["IsIntrinsic"] = row.IsIntrinsic;
                newMeshRow["IsExportFree"] = row.IsExportFree;
                newMeshRow["Description"] = row.Description;
                newMeshRow["ExportToXFileDisabled"] = row.ExportToXFileDisabled;
                newMeshRow["ObjectRadiusStatic"] = row.ObjectRadiusStatic;
                newMeshRow["Scale"] = row.Scale;
                newMeshRow["MeshPaletteEntriesModifier"] = row.MeshPaletteEntriesModifier;

                // PosFN is only written when non-null, so a null name leaves the cell at the
                // column's default, normally DBNull, which the reader below skips. The six PosFD
                // values after it are written regardless.
                if (row.PosFN != null)
                    newMeshRow["PosFN"] = row.PosFN;
                newMeshRow["PosFDMX"] = row.PosFDMX;
                newMeshRow["PosFDMY"] = row.PosFDMY;
                newMeshRow["PosFDMZ"] = row.PosFDMZ;
                newMeshRow["PosFDSX"] = row.PosFDSX;
                newMeshRow["PosFDSY"] = row.PosFDSY;
                newMeshRow["PosFDSZ"] = row.PosFDSZ;


                // The whole eye group (name, direction, up and position vectors) is keyed on
                // EyeFN. When EyeFN is null none of the nine vector values are stored, even if
                // they are set, and the reader likewise restores them only when EyeFN is present.
                if (row.EyeFN != null)
                {
                    newMeshRow["EyeFN"] = row.EyeFN;
                    newMeshRow["EyeDirX"] = row.EyeDirX;
                    newMeshRow["EyeDirY"] = row.EyeDirY;
                    newMeshRow["EyeDirZ"] = row.EyeDirZ;
                    newMeshRow["EyeUpX"] = row.EyeUpX;
                    newMeshRow["EyeUpY"] = row.EyeUpY;
                    newMeshRow["EyeUpZ"] = row.EyeUpZ;
                    newMeshRow["EyePosX"] = row.EyePosX;
                    newMeshRow["EyePosY"] = row.EyePosY;
                    newMeshRow["EyePosZ"] = row.EyePosZ;
                }

                newMeshRow["HasAlpha"] = row.HasAlpha;
                newMeshRow["SpecClrA"] = row.SpecClrA;
                newMeshRow["SpecClrR"] = row.SpecClrR;
                newMeshRow["SpecClrG"] = row.SpecClrG;
                newMeshRow["SpecClrB"] = row.SpecClrB;
                newMeshRow["SpecularPower"] = row.SpecularPower;
                newMeshRow["LightingEnabled"] = row.LightingEnabled;
                newMeshRow["FaceCullMode"] = row.FaceCullMode;

                // SpecificData is a byte array that is copied only when present; the reader casts
                // the cell back to byte[] under the matching DBNull check.
                if (row.SpecificData != null)
                {
                    newMeshRow["SpecificData"] = row.SpecificData;
                }

                newMeshRow["Num_rows"] = row.Num_rows;
                newMeshRow["Num_columns"] = row.Num_columns;

                // The shadow settings travel as one group keyed on ShadowTxCharacterGuid: when it
                // is null, the mesh GUID, scale, brighten flag and transparency are all left unset
                // as well.
                if (row.ShadowTxCharacterGuid  != null)
                {
                    newMeshRow["ShadowTxCharacterGuid"] = row.ShadowTxCharacterGuid;
                    newMeshRow["ShadowTxMeshGuid"] = row.ShadowTxMeshGuid;
                    newMeshRow["ShadowScale"] = row.ShadowScale;
                    newMeshRow["IsBrightenShadow"] = row.IsBrightenShadow;
                    newMeshRow["ShadowTransparency"] = row.ShadowTransparency;
                }
            }

            // Ambient rows are copied field for field with no null guards, so every ambient column
            // receives a value for each row.
            DataTable storableAmbientTable = storableDataSet.Tables["AmbientColorTable"];
            foreach (AmbientTableRow row in meshDataSet.ambientTable.rows)
            {
                DataRow newAmbientRow = storableAmbientTable.NewRow();
                storableAmbientTable.Rows.Add(newAmbientRow);
                newAmbientRow["MeshID"] = row.MeshID;
                newAmbientRow["MeshContainerName"] = row.MeshContainerName;
                newAmbientRow["Attribute"] = row.Attribute;
                newAmbientRow["R"] = row.R;
                newAmbientRow["G"] = row.G;
                newAmbientRow["B"] = row.B;
            }

            // Frame rows carry the frame hierarchy through ParentFrameID, the FPRR/FPMR triples
            // and the full 4x4 matrix, stored as sixteen separate MatM columns in row-major naming
            // from MatM11 to MatM44.
            DataTable storableFrameTable = storableDataSet.Tables["FrameTable"];
            foreach (FrameTableRow row in meshDataSet.frameTable.rows)
            {
                DataRow newFrameRow = storableFrameTable.NewRow();
                storableFrameTable.Rows.Add(newFrameRow);
                newFrameRow["ID"] = row.ID;
                newFrameRow["ParentFrameID"] = row.ParentFrameID;
                newFrameRow["Name"] = row.Name;
                newFrameRow["LeftHanded"] = row.LeftHanded;
                newFrameRow["IsIKEndBone"] = row.IsIKEndBone;
                newFrameRow["Scale"] = row.Scale;
                newFrameRow["ScaleLength"] = row.ScaleLength;
                newFrameRow["FPRRX"] = row.FPRRX;
                newFrameRow["FPRRY"] = row.FPRRY;
                newFrameRow["FPRRZ"] = row.FPRRZ;
                newFrameRow["FPMRX"] = row.FPMRX;
                newFrameRow["FPMRY"] = row.FPMRY;
                newFrameRow["FPMRZ"] = row.FPMRZ;
                newFrameRow["MatM11"] = row.MatM11;
                newFrameRow["MatM12"] = row.MatM12;
                newFrameRow["MatM13"] = row.MatM13;
                newFrameRow["MatM14"] = row.MatM14;
                newFrameRow["MatM21"] = row.MatM21;
                newFrameRow["MatM22"] = row.MatM22;
                newFrameRow["MatM23"] = row.MatM23;
                newFrameRow["MatM24"] = row.MatM24;
                newFrameRow["MatM31"] = row.MatM31;
                newFrameRow["MatM32"] = row.MatM32;
                newFrameRow["MatM33"] = row.MatM33;
                newFrameRow["MatM34"] = row.MatM34;
                newFrameRow["MatM41"] = row.MatM41;
                newFrameRow["MatM42"] = row.MatM42;
                newFrameRow["MatM43"] = row.MatM43;
                newFrameRow["MatM44"] = row.MatM44;
                newFrameRow["IsSymmetryCenterFrame"] = row.IsSymmetryCenterFrame;
                newFrameRow["MirrorAxisIsZ"] = row.MirrorAxisIsZ;
                newFrameRow["IsLeftSide"] = row.IsLeftSide;

                // Both null and empty counterpart names are skipped. An empty string therefore
                // comes back from the reader as an untouched field rather than as "", because the
                // cell stays DBNull.
                if (row.SymmetryCounterPartFrameName != null
                    && row.SymmetryCounterPartFrameName != string.Empty)
                    newFrameRow["SymmetryCounterPartFrameName"] =
                        row.SymmetryCounterPartFrameName;
            }

            // The typed animationGroupTable is stored in the table named ActionGroupTable. The
            // reader uses the same name, so both must change together.
            DataTable storableGroupTable = storableDataSet.Tables["ActionGroupTable"];
            foreach (AnimationGroupTableRow row in meshDataSet.animationGroupTable.rows)
            {
                DataRow newGroupRow = storableGroupTable.NewRow();
                storableGroupTable.Rows.Add(newGroupRow);
                newGroupRow["Name"] = row.Name;
                newGroupRow["GUID"] = row.GUID;
                newGroupRow["TypeName"] = row.TypeName;
                newGroupRow["IsIntrinsic"] = row.IsIntrinsic;
            }

            // Animation rows go to ActionTable. Here PlayBackType, KeysPerScale and
            // DynamicPosition are always written, while the reader tolerates DBNull in those three
            // cells and substitutes defaults.
            DataTable storableAnimationTable = storableDataSet.Tables["ActionTable"];
            foreach (AnimationTableRow row in meshDataSet.animationTable.rows)
            {
                DataRow newAnimationRow = storableAnimationTable.NewRow();
                storableAnimationTable.Rows.Add(newAnimationRow);
                newAnimationRow["ID"] = row.ID;
                newAnimationRow["GUID"] = row.GUID;
                newAnimationRow["IsIntrinsic"] = row.IsIntrinsic;
                newAnimationRow["Name"] = row.Name;
                newAnimationRow["GroupName"] = row.GroupName;
                newAnimationRow["TypeName"] = row.TypeName;
                newAnimationRow["CharacterName"] = row.CharacterName;
                newAnimationRow["Scale"] = row.Scale;
                newAnimationRow["MeshID"] = row.MeshID;
                newAnimationRow["EngageID"] = row.EngageID;
                newAnimationRow["IsStartAndEndFramesPositionTheSame"]
                    = row.IsStartAndEndFramesPositionTheSame;
                newAnimationRow["TotalAttachingFree"] = row.TotalAttachingFree;
                newAnimationRow["TotalAttaching"] = row.TotalAttaching;
                newAnimationRow["FirstStepAttachingFree"] = row.FirstStepAttachingFree;
                newAnimationRow["LastStepAttachingFree"] = row.LastStepAttachingFree;
                newAnimationRow["MaxTimeScaleReading"] = row.MaxTimeScaleReading;
                newAnimationRow["SecondsPerTimeScale"] = row.SecondsPerTimeScale;
                newAnimationRow["PlayBackType"] = row.PlayBackType;
                newAnimationRow["KeysPerScale"] = row.KeysPerScale;
                newAnimationRow["DynamicPosition"] = row.DynamicPosition;
            }

            // Nothing here calls AcceptChanges, so every appended row is still in the Added state
            // when the DataSet is returned.
            return storableDataSet;
        }

        /// <summary>
        /// Rebuilds a MeshDataSet from a stored DataSet. It first commits pending changes, then
        /// reads the five tables in the same order the writer uses, creating a fresh typed row for
        /// every DataRow. Columns read with a plain cast are treated as required: a DBNull cell or
        /// a value boxed as another type (for example a double in a float column) throws
        /// InvalidCastException. Only the guarded columns may be DBNull.
        /// </summary>
        private static MeshDataSet ConvertDBMeshSetToMeshDataSet(DataSet ds)
        {
            // AcceptChanges removes rows marked Deleted and commits the rest. Without it,
            // Rows.Count would still include deleted rows, and reading their fields by index would
            // throw DeletedRowInaccessibleException.
            ds.AcceptChanges();

            MeshDataSet convertedMesh = new MeshDataSet();
            // VERY important - we copy the character id for query references
            // so, even if nothing else matters, this should be copied
            convertedMesh.characterID = GetCharacterIDFromCharacterIndividualDataSet(ds);

            // The table is looked up by name; if it is missing the indexer returns null, and the
            // Rows access on the next line throws.
            DataTable meshDataTable = ds.Tables["CharacterMeshTable"];

            // The array is sized exactly to the row count, so a table with no rows yields an empty
            // array rather than null, and slot i always matches DataRow i.
            convertedMesh.meshTable.rows = new MeshTableRow[meshDataTable.Rows.Count];

            int rowCount = 0;
            for (; rowCount < meshDataTable.Rows.Count; rowCount++)
            {
                // Every slot gets a new MeshTableRow before it is filled, so fields skipped by the
                // DBNull guards keep whatever that constructor assigns.
                convertedMesh.meshTable.rows[rowCount] = new MeshTableRow();
                MeshTableRow currentRow = convertedMesh.meshTable.rows[rowCount];
                DataRow dsRow = meshDataTable.Rows[rowCount];

                // ID, GUID and OriginalGUID are cast without a DBNull check and must be present in
                // every stored mesh row.
                currentRow.ID = (int)dsRow["ID"];
                currentRow.GUID = (string)dsRow["GUID"];
                currentRow.OriginalGUID = (string)dsRow["OriginalGUID"];
                // NumVertices, NumFaces and IsModelFormat may be DBNull in storage even though the
                // writer always fills them; a DBNull cell leaves the typed field at its
                // constructed value.
                if (dsRow["NumVertices"] != System.DBNull.Value)
                    currentRow.NumVertices = (int)dsRow["NumVertices"];
                if (dsRow["NumFaces"] != System.DBNull.Value)
                    currentRow.NumFaces = (int)dsRow["NumFaces"];
                if (dsRow["IsModelFormat"] != System.DBNull.Value)
                    currentRow.IsModelFormat = (bool)dsRow["IsModelFormat"];
                currentRow.CopyRightProtectionEnabled = (bool)dsRow["CopyRightProtectionEnabled"];
                currentRow.CopyRightProtected = (bool)dsRow["CopyRightProtected"];
                currentRow.ShareProtectionEnabled = (bool)dsRow["ShareProtectionEnabled"];
                currentRow.ShareProtected = (bool)dsRow["ShareProtected"];
                currentRow.IsIntrinsic = (bool)dsRow["IsIntrinsic"];
                // IsExportFree is the one mesh flag given an explicit fallback: a DBNull cell
                // becomes false instead of keeping the constructed value.
                currentRow.IsExportFree = (dsRow["IsExportFree"] != System.DBNull.Value) ? ((bool)dsRow["IsExportFree"]) : false;
                currentRow.Description = (string)dsRow["Description"];
                currentRow.ExportToXFileDisabled = (bool)dsRow["ExportToXFileDisabled"];
                currentRow.ObjectRadiusStatic = (float)dsRow["ObjectRadiusStatic"];
                currentRow.Scale = (float)dsRow["Scale"];
                currentRow.MeshPaletteEntriesModifier = (float)dsRow["MeshPaletteEntriesModifier"];

                // A DBNull PosFN, as produced when the writer skipped a null name, leaves PosFN
                // unset, while the PosFD floats below are still required.
                if (dsRow["PosFN"] != System.DBNull.Value)
                    currentRow.PosFN = (string)dsRow["PosFN"];
                currentRow.PosFDMX = (float)dsRow["PosFDMX"];
                currentRow.PosFDMY = (float)dsRow["PosFDMY"];
                currentRow.PosFDMZ = (float)dsRow["PosFDMZ"];
                currentRow.PosFDSX = (float)dsRow["PosFDSX"];
                currentRow.PosFDSY = (float)dsRow["PosFDSY"];
                currentRow.PosFDSZ = (float)dsRow["PosFDSZ"];

                // This mirrors the writer: the eye vectors are read only when EyeFN is stored, and
                // in that case all nine of them must be non-null floats.
                if (dsRow["EyeFN"] != System.DBNull.Value)
                {
                    currentRow.EyeFN = (string)dsRow["EyeFN"];
                    currentRow.EyeDirX = (float)dsRow["EyeDirX"];
                    currentRow.EyeDirY = (float)dsRow["EyeDirY"];
                    currentRow.EyeDirZ = (float)dsRow["EyeDirZ"];
                    currentRow.EyeUpX = (float)dsRow["EyeUpX"];
                    currentRow.EyeUpY = (float)dsRow["EyeUpY"];
                    currentRow.EyeUpZ = (float)dsRow["EyeUpZ"];
                    currentRow.EyePosX = (float)dsRow["EyePosX"];
                    currentRow.EyePosY = (float)dsRow["EyePosY"];
                    currentRow.EyePosZ = (float)dsRow["EyePosZ"];
                }

                currentRow.HasAlpha = (bool)dsRow["HasAlpha"];
                // The specular colour channels and power are stored as int columns and unboxed as
                // int, so a column typed as byte or short would fail these casts.
                currentRow.SpecClrA = (int)dsRow["SpecClrA"];
                currentRow.SpecClrR = (int)dsRow["SpecClrR"];
                currentRow.SpecClrG = (int)dsRow["SpecClrG"];
                currentRow.SpecClrB = (int)dsRow["SpecClrB"];
                currentRow.SpecularPower = (int)dsRow["SpecularPower"];
                currentRow.LightingEnabled = (bool)dsRow["LightingEnabled"];
                currentRow.FaceCullMode = (int)dsRow["FaceCullMode"];

                if (dsRow["SpecificData"] != System.DBNull.Value)
                {
                    currentRow.SpecificData = (byte[])dsRow["SpecificData"];
                }

                currentRow.Num_rows = (int)dsRow["Num_rows"];
                currentRow.Num_columns = (int)dsRow["Num_columns"];

                // The shadow fields are restored together only when ShadowTxCharacterGuid is
                // present; ShadowTxMeshGuid, ShadowScale, IsBrightenShadow and ShadowTransparency
                // must then all be non-null.
                if (dsRow["ShadowTxCharacterGuid"] != System.DBNull.Value)
                {
                    currentRow.ShadowTxCharacterGuid = (string)dsRow["ShadowTxCharacterGuid"];
                    currentRow.ShadowTxMeshGuid = (string)dsRow["ShadowTxMeshGuid"];
                    currentRow.ShadowScale = (float)dsRow["ShadowScale"];
                    currentRow.IsBrightenShadow = (bool)dsRow["IsBrightenShadow"];
                    currentRow.ShadowTransparency = (int)dsRow["ShadowTransparency"];
                }

            }

            // Ambient rows are rebuilt with the same index-for-index pattern, and all six columns
            // are required.
            DataTable ambientTable = ds.Tables["AmbientColorTable"];

            convertedMesh.ambientTable.rows = new AmbientTableRow[ambientTable.Rows.Count];

            int row1Count = 0;
            for (; row1Count < ambientTable.Rows.Count; row1Count++)
            {
                convertedMesh.ambientTable.rows[row1Count] = new AmbientTableRow();
                AmbientTableRow currentRow = convertedMesh.ambientTable.rows[row1Count];
                DataRow dsRow = ambientTable.Rows[row1Count];

                currentRow.MeshID = (int)dsRow["MeshID"];
                currentRow.MeshContainerName = (string)dsRow["MeshContainerName"];
                currentRow.Attribute = (int)dsRow["Attribute"];
                currentRow.R = (int)dsRow["R"];
                currentRow.G = (int)dsRow["G"];
                currentRow.B = (int)dsRow["B"];
            }
            // Frame rows are rebuilt in table order. ParentFrameID is copied as stored and is not
            // checked against the IDs read here.
            DataTable frameTable = ds.Tables["FrameTable"];

            convertedMesh.frameTable.rows = new FrameTableRow[frameTable.Rows.Count];

            int row2Count = 0;
            for (; row2Count < frameTable.Rows.Count; row2Count++)
            {
                convertedMesh.frameTable.rows[row2Count] = new FrameTableRow();
                FrameTableRow currentRow = convertedMesh.frameTable.rows[row2Count];
                DataRow dsRow = frameTable.Rows[row2Count];

                // Identity, hierarchy, scale, the FP triples and all sixteen matrix cells are
                // required. Only the four symmetry columns after them may be DBNull.
                currentRow.ID = (int)dsRow["ID"];
                currentRow.ParentFrameID = (int)dsRow["ParentFrameID"];
                currentRow.Name = (string)dsRow["Name"];
                currentRow.LeftHanded = (bool)dsRow["LeftHanded"];
                currentRow.IsIKEndBone = (bool)dsRow["IsIKEndBone"];
                currentRow.Scale = (float)dsRow["Scale"];
                currentRow.ScaleLength = (float)dsRow["ScaleLength"];
                currentRow.FPRRX = (float)dsRow["FPRRX"];
                currentRow.FPRRY = (float)dsRow["FPRRY"];
                currentRow.FPRRZ = (float)dsRow["FPRRZ"];
                currentRow.FPMRX = (float)dsRow["FPMRX"];
                currentRow.FPMRY = (float)dsRow["FPMRY"];
                currentRow.FPMRZ = (float)dsRow["FPMRZ"];
                currentRow.MatM11 = (float)dsRow["MatM11"];
                currentRow.MatM12 = (float)dsRow["MatM12"];
                currentRow.MatM13 = (float)dsRow["MatM13"];
                currentRow.MatM14 = (float)dsRow["MatM14"];
                currentRow.MatM21 = (float)dsRow["MatM21"];
                currentRow.MatM22 = (float)dsRow["MatM22"];
                currentRow.MatM23 = (float)dsRow["MatM23"];
                currentRow.MatM24 = (float)dsRow["MatM24"];
                currentRow.MatM31 = (float)dsRow["MatM31"];
                currentRow.MatM32 = (float)dsRow["MatM32"];
                currentRow.MatM33 = (float)dsRow["MatM33"];
                currentRow.MatM34 = (float)dsRow["MatM34"];
                currentRow.MatM41 = (float)dsRow["MatM41"];
                currentRow.MatM42 = (float)dsRow["MatM42"];
                currentRow.MatM43 = (float)dsRow["MatM43"];
                currentRow.MatM44 = (float)dsRow["MatM44"];
                // A DBNull symmetry flag leaves the field at the FrameTableRow's constructed value
                // rather than forcing false.
                if (dsRow["IsSymmetryCenterFrame"] != System.DBNull.Value)
                    currentRow.IsSymmetryCenterFrame = (bool)dsRow["IsSymmetryCenterFrame"];
                if (dsRow["MirrorAxisIsZ"] != System.DBNull.Value)
                    currentRow.MirrorAxisIsZ = (bool)dsRow["MirrorAxisIsZ"];
                if (dsRow["IsLeftSide"] != System.DBNull.Value)
                    currentRow.IsLeftSide = (bool)dsRow["IsLeftSide"];
                // This cell is DBNull whenever the writer skipped a null or empty counterpart
                // name, so such frames come back with the field untouched.
                if (dsRow["SymmetryCounterPartFrameName"] != System.DBNull.Value)
                    currentRow.SymmetryCounterPartFrameName = (string)dsRow[
                        "SymmetryCounterPartFrameName"];
            }
            // ActionGroupTable is read back into animationGroupTable; all four columns are
            // required.
            DataTable animationGroup = ds.Tables["ActionGroupTable"];

            convertedMesh.animationGroupTable.rows = new AnimationGroupTableRow[animationGroup.Rows.Count];

            int row3Count = 0;
            for (; row3Count < animationGroup.Rows.Count; row3Count++)
            {
                convertedMesh.animationGroupTable.rows[row3Count] = new AnimationGroupTableRow();
                AnimationGroupTableRow currentRow =
                    convertedMesh.animationGroupTable.rows[row3Count];
                DataRow dsRow = animationGroup.Rows[row3Count];

                currentRow.Name = (string)dsRow["Name"];
                currentRow.GUID = (string)dsRow["GUID"];
                currentRow.TypeName = (string)dsRow["TypeName"];
                currentRow.IsIntrinsic = (bool)dsRow["IsIntrinsic"];
            }
            // ActionTable is read back into animationTable. Everything up to SecondsPerTimeScale
            // is required, while the last three columns fall back to defaults.
            DataTable AnimationTable = ds.Tables["ActionTable"];

            convertedMesh.animationTable.rows = new AnimationTableRow[AnimationTable.Rows.Count];

            int row4Count = 0;
            for (; row4Count < AnimationTable.Rows.Count; row4Count++)
            {
                convertedMesh.animationTable.rows[row4Count] = new AnimationTableRow();
                AnimationTableRow currentRow = convertedMesh.animationTable.rows[row4Count];
                DataRow dsRow = AnimationTable.Rows[row4Count];

                currentRow.ID = (int)dsRow["ID"];
                currentRow.GUID = (string)dsRow["GUID"];
                currentRow.IsIntrinsic = (bool)dsRow["IsIntrinsic"];
                currentRow.Name = (string)dsRow["Name"];
                currentRow.GroupName = (string)dsRow["GroupName"];
                currentRow.TypeName = (string)dsRow["TypeName"];
                currentRow.CharacterName = (string)dsRow["CharacterName"];
                currentRow.Scale = (float)dsRow["Scale"];
                currentRow.MeshID = (int)dsRow["MeshID"];
                currentRow.EngageID = (int)dsRow["EngageID"];
                currentRow.IsStartAndEndFramesPositionTheSame =
                    (bool)dsRow["IsStartAndEndFramesPositionTheSame"];
                currentRow.TotalAttachingFree = (bool)dsRow["TotalAttachingFree"];
                currentRow.TotalAttaching = (bool)dsRow["TotalAttaching"];
                currentRow.FirstStepAttachingFree = (bool)dsRow["FirstStepAttachingFree"];
                currentRow.LastStepAttachingFree = (bool)dsRow["LastStepAttachingFree"];
                currentRow.MaxTimeScaleReading = (int)dsRow["MaxTimeScaleReading"];
                currentRow.SecondsPerTimeScale = (float)dsRow["SecondsPerTimeScale"];

                // The defaults are assigned first and then overwritten only by non-null cells. For
                // example, a row with DBNull in KeysPerScale ends up with 3, and one storing 5
                // ends up with 5; PlayBackType falls back to 0 and DynamicPosition to false in the
                // same way.
                currentRow.PlayBackType = 0;
                currentRow.KeysPerScale = 3;
                currentRow.DynamicPosition = false;

                if (dsRow["PlayBackType"] != System.DBNull.Value)
                    currentRow.PlayBackType = (int)dsRow["PlayBackType"];
                if (dsRow["KeysPerScale"] != System.DBNull.Value)
                {
                    currentRow.KeysPerScale = (int)dsRow["KeysPerScale"];
                }
                if (dsRow["DynamicPosition"] != System.DBNull.Value)
                {
                    currentRow.DynamicPosition = (bool)dsRow["DynamicPosition"];
                }
            }
            // The result holds all five arrays, each possibly empty, together with the characterID
            // read at the start.
            return convertedMesh;
        }
        #endregion
    }
}
