/*
 * Stores the animation editor's data on disk under the application's startup folder: character,
 * studio, project and group lists, engage actions, paid mesh GUIDs and scratch texture files. The
 * character list and engage action data sets are written as XML with their schema to a base folder
 * and to a spare folder. The three Get...DataSet methods read the base file first, then the spare
 * file, and finally fall back to an empty data set from the matching Create method. The Add,
 * Rename and Delete methods take a data set the caller already holds, or load one when given null,
 * change rows in memory and then write the result back. Paid mesh GUIDs live in a separate binary
 * file with the same base and spare pair, read through a binder that limits which types can load.
 */
namespace LanlaNor.AnimationDesign
{
    #region using

    using System;
    using System.IO;
    using System.Collections;
    using System.Windows.Forms;
    using System.Runtime.Serialization;
    using System.Data;

    using LanlaNor.FileManagerTwoPointOne;

    #endregion

    public partial class AnimationStorer
    {
        /// <summary>
        /// current animation data under AnimationDataBaseFolderPath folder will be copied into
        /// sub-folder under "Spare" after being read & written back each time running this app,
        /// this helps to recover the data if these xml files on the base folder are damaged
        /// </summary>
        public const string AnimationDataBaseFolderPath = "\\Media\\Animation Data\\Base Data Sets";
        /// <summary>
        /// Spare copies of the base data files are written here under the same file names, and the
        /// readers fall back to this folder when a base file cannot be read.
        /// </summary>
        public const string AnimationDataBaseFolderSparePath = "\\Media\\Animation Data\\Base Data Sets Spare";
        public const string AnimationDataCharactersFolderPath = "\\Media\\Animation Data\\Characters Data Sets";

        public const string CharacterBinFolderPath = "\\Media\\Character";

        public const string NewStudioFolderName = "New_Studio";
        public const string NewProjectFolderName = "New_Project";
        public const string NewGroupFolderName = "New_Group";

        /// <summary>
        /// Upper limit, in characters, that LimitNameFieldLength applies to every TextBox and
        /// ComboBox it reaches.
        /// </summary>
        public const int maxNameLength = 100;

        /// <summary>
        /// Walks the control tree depth first, so one call on a form or panel caps every nested
        /// TextBox and ComboBox; other control types are only descended into. MaxLength limits only
        /// what the user types, so text set from code can still be longer.
        /// </summary>
        public static void LimitNameFieldLength(Control control)
        {
            if (control is TextBox)
            {
                ((TextBox)control).MaxLength = maxNameLength;
            }
            else if (control is ComboBox)
            {
                ((ComboBox)control).MaxLength = maxNameLength;
            }

            foreach (Control subControl in control.Controls)
            {
                LimitNameFieldLength(subControl);
            }
        }

        #region Vertex Skin files

        /// <summary>
        /// The skin, UV and colour copy files sit in the texture scratch folder; the UV and colour
        /// files share the .uvs extension and differ only by name.
        /// </summary>
        public static string GetVertexSkinCopyDataFileName()
        {
            return AppTemperaryTextureFileStorageDirectory + "\\SkinData.skn";
        }

        public static string GetVertexUVCopyDataFileName()
        {
            return AppTemperaryTextureFileStorageDirectory + "\\UVData.uvs";
        }

        public static string GetVertexColorCopyDataFileName()
        {
            return AppTemperaryTextureFileStorageDirectory + "\\VertexColorData.uvs";
        }

        #endregion

        /// <summary>
        /// Sound scratch folder. The path writes out AnimationDataBaseFolderPath as a literal, so
        /// changing that constant does not move this folder; the same holds for the texture folder
        /// below and for the data file paths spelled out in the read and write methods.
        /// </summary>
        public static string AppTemperaryFileStorageDirectory
        {
            get
            {
                return Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\SoundTemp";
            }
        }

        public static string AppTemperaryTextureFileStorageDirectory
        {
            get
            {
                return Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\TextureTemp";
            }
        }

        public static string AppXFileStorageDirectory
        {
            get
            {
                return Application.StartupPath + "\\Media\\My Models";
            }
        }

        #region temperary file handling


        /// <summary>
        /// Deletes a scratch texture file when present; a failed delete, such as for a file still
        /// open elsewhere, is ignored and the file stays.
        /// </summary>
        public static void RemoveTemperaryTextureFile(string filename)
        {
            FileInfo fi = new FileInfo(filename);

            if (fi.Exists)
            {
                try
                {
                    fi.Delete();
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Picks the first free name of the form Tx_N.tx in the texture scratch folder, counting N
        /// up from 0. With Tx_0.tx and Tx_1.tx present it returns the folder path plus Tx_2.tx;
        /// gaps are reused, so once Tx_0.tx is deleted the next call returns Tx_0.tx again. Nothing
        /// is created here, so two calls made before either file is written return the same path.
        /// </summary>
        static public string CreateTemperaryTextureFileName()
        {
            string directory = AppTemperaryTextureFileStorageDirectory;

            DirectoryInfo di = new DirectoryInfo(directory);

            if (di != null)
            {
                try
                {
                    ArrayList arFileNames = new ArrayList();

                    // GetFiles throws when the folder does not exist, and the catch below then
                    // makes the method return null, so the folder has to exist before any scratch
                    // texture name can be made.
                    FileInfo[] fileInfos = di.GetFiles();

                    foreach (FileInfo fi in fileInfos)
                    {
                        arFileNames.Add(fi.Name);
                    }

                    string producedFileName = "Tx";
                    string baseFileName = producedFileName;
                    int i = 0;
                    bool nameExists = false;

                    // The loop always ends: with k files in the folder, N reaches at most k before
                    // a name is free.
                    while (true)
                    {
                        producedFileName = baseFileName + "_" + i.ToString() + ".tx";

                        nameExists = false;

                        foreach (string name in arFileNames)
                        {
                            if (name == producedFileName)
                            {
                                nameExists = true;
                                break;
                            }
                        }

                        if (!nameExists)
                        {
                            break;
                        }

                        i++;
                    }
                    return directory + "\\" + producedFileName;
                }
                catch
                {
                }
            }
            return null;
        }


        /// <summary>
        /// Copies an existing file to a new scratch name, overwriting a file of that name, and
        /// returns the new path. Returns null when the source is missing, no name can be made or
        /// the copy throws.
        /// </summary>
        public static string CopyTemperaryTextureFile(string fileName)
        {
            try
            {
                FileInfo fi = new FileInfo(fileName);

                if (fi.Exists)
                {
                    string targetFileName = CreateTemperaryTextureFileName();

                    if (targetFileName != null)
                    {
                        fi.CopyTo(targetFileName, true);

                        return targetFileName;
                    }
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Writes the whole array to a new scratch file and returns its path, or null on any
        /// failure. FileMode.Create makes the file or truncates one of the same name. Setting bytes
        /// to null clears only the local parameter; the caller's array is untouched.
        /// </summary>
        public static string WriteTemperaryTextureFile(byte[] bytes)
        {
            try
            {
                string fileName = CreateTemperaryTextureFileName();

                if (fileName != null)
                {
                    FileStream file = new FileStream(fileName, FileMode.Create);

                    file.Write(bytes, 0, bytes.Length);

                    file.Close();

                    bytes = null;

                    return fileName;
                }
            }
            catch
            {
            }
            return null;
        }


        /// <summary>
        /// Reads a whole file into an array sized from its length and returns null when the file
        /// does not exist. Unlike the other scratch helpers it has no catch, so open and read
        /// errors reach the caller.
        /// </summary>
        public static byte[] GetTemperaryTextureFileBytes(string fileName)
        {
            FileInfo fi = new FileInfo(fileName);

            if (fi.Exists)
            {
                byte[] buffer = new byte[(int)fi.Length];

                FileStream file = new FileStream(fileName, FileMode.Open);

                file.Read(buffer, 0, buffer.Length);

                file.Close();

                return buffer;
            }
            return null;
        }

        #endregion

        #region Input and Naming


        /// <summary>
        /// Meant for KeyPress handlers of name fields: setting Handled drops the nine characters \
        /// / : * ? " &lt; &gt; | that Windows does not allow in file or folder names. Text pasted
        /// into the field does not pass through KeyPress, so it is not filtered here.
        /// </summary>
        public static void HandleKeyInputForNaming(KeyPressEventArgs e)
        {
            if (e.KeyChar == '\\'
                || e.KeyChar == '/'
                 || e.KeyChar == ':'
                 || e.KeyChar == '*'
                 || e.KeyChar == '?'
              || e.KeyChar == '"'
             || e.KeyChar == '<'
             || e.KeyChar == '>'
             || e.KeyChar == '|')
            {
                e.Handled = true;
            }
        }

        #endregion

        #region Database File handling

        /// <summary>
        /// Builds the empty schema of the main list: a CharacterTable with an integer ID column,
        /// and StudioTable, ProjectTable and GroupTable that refer to each other through name
        /// columns. Other methods look up tables and columns by these exact strings, and files are
        /// read back with their saved schema, so renaming a table or column leaves existing files
        /// with the old names and makes lookups by the new name fail.
        /// </summary>
        public static DataSet CreateCharacterListDataSet()
        {
            DataSet ds = new DataSet("CharacterListDataSet");

            DataTable characterTable = new DataTable("CharacterTable");
            characterTable.Columns.Add(new DataColumn("ID", typeof(int)));
            characterTable.Columns.Add(new DataColumn("Name", typeof(string)));
            characterTable.Columns.Add(new DataColumn("GUID", typeof(string)));
            characterTable.Columns.Add(new DataColumn("StudioName", typeof(string)));
            characterTable.Columns.Add(new DataColumn("ProjectName", typeof(string)));
            characterTable.Columns.Add(new DataColumn("GroupName", typeof(string)));
            characterTable.Columns.Add(new DataColumn("CharacterType", typeof(string)));
            characterTable.Columns.Add(new DataColumn("NumBones", typeof(int)));

            characterTable.Columns.Add(new DataColumn("IsCopyrighted", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(bool)));

            characterTable.Columns.Add(new DataColumn("IsEffectObject", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("IsMeshObject", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("IsPictureObject", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("IsTextureContainerObject", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("IsSoundContainerObject", typeof(bool)));

            characterTable.Columns.Add(new DataColumn("CanExportToXFile", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("IsPlayVisible", typeof(bool)));
            characterTable.Columns.Add(new DataColumn("CanHaveMultipleSkin", typeof(bool)));

            characterTable.Columns.Add(new DataColumn("IsInModifying", typeof(bool)));


            // Studio rows are found everywhere by Name, and projects, groups and characters point
            // at a studio through their StudioName column holding that name.
            DataTable studioTable = new DataTable("StudioTable");
            studioTable.Columns.Add(new DataColumn("Name", typeof(string)));
            studioTable.Columns.Add(new DataColumn("Hidden", typeof(bool)));
            studioTable.Columns.Add(new DataColumn("Information", typeof(string)));
            studioTable.Columns.Add(new DataColumn("Link", typeof(string)));
            studioTable.Columns.Add(new DataColumn("GUID", typeof(string)));
            studioTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(bool)));

            DataTable projectTable = new DataTable("ProjectTable");
            projectTable.Columns.Add(new DataColumn("Name", typeof(string)));
            projectTable.Columns.Add(new DataColumn("StudioName", typeof(string)));
            projectTable.Columns.Add(new DataColumn("GUID", typeof(string)));
            projectTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(bool)));

            // Groups store both their project's and their studio's name, so renaming either one
            // means updating these columns too, as RenameStudioEntry does for StudioName.
            DataTable groupTable = new DataTable("GroupTable");
            groupTable.Columns.Add(new DataColumn("Name", typeof(string)));
            groupTable.Columns.Add(new DataColumn("ProjectName", typeof(string)));
            groupTable.Columns.Add(new DataColumn("StudioName", typeof(string)));
            groupTable.Columns.Add(new DataColumn("GUID", typeof(string)));
            groupTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(bool)));

            DataTable actionTypeTable = new DataTable("ActionTypeTable");
            actionTypeTable.Columns.Add(new DataColumn("Name", typeof(string)));

            // Seeds ActionTypeTable with three rows whose Name is the enum member name, in the
            // order Standard, Engaged, Embeded; the loop index only selects the case.
            for (int i = 0; i < 3; i++)
            {
                DataRow actionRow = actionTypeTable.NewRow();

                switch (i)
                {
                    case 0:
                        actionRow["Name"] = BoneAction.Type.Standard.ToString();
                        break;

                    case 1:
                        actionRow["Name"] = BoneAction.Type.Engaged.ToString();
                        break;

                    case 2:
                        actionRow["Name"] = BoneAction.Type.Embeded.ToString();
                        break;
                }
                actionTypeTable.Rows.Add(actionRow);
            }

            ds.Tables.Add(characterTable);
            ds.Tables.Add(studioTable);
            ds.Tables.Add(projectTable);
            ds.Tables.Add(groupTable);
            ds.Tables.Add(actionTypeTable);

            return ds;
        }

        /// <summary>
        /// EngageIDTable rows carry the ID that SetTable rows refer to through EngageID, together
        /// with naming, group and sound settings; SetTable pairs that ID with a CharacterID and an
        /// ActionID. DeleteEntryInEngageDataSet matches rows through the EngageID and CharacterID
        /// columns.
        /// </summary>
        public static DataSet CreatEngageActionDataSet()
        {
            DataSet ds = new DataSet("EngageActionDataSet");

            DataTable idTable = new DataTable("EngageIDTable");
            idTable.Columns.Add(new DataColumn("ID", typeof(int)));
            idTable.Columns.Add(new DataColumn("GUID", typeof(string)));
            idTable.Columns.Add(new DataColumn("IsIntrinsic", typeof(bool)));
            idTable.Columns.Add(new DataColumn("Name", typeof(string)));
            idTable.Columns.Add(new DataColumn("GroupName", typeof(string)));
            idTable.Columns.Add(new DataColumn("GroupGUID", typeof(string)));
            idTable.Columns.Add(new DataColumn("RecordedFromFile", typeof(bool)));
            idTable.Columns.Add(new DataColumn("SecondsPerTimeScaleOnSoundRecording", typeof(float)));
            idTable.Columns.Add(new DataColumn("SoundVolume", typeof(int)));

            DataTable engagePairRelationTable = new DataTable("SetTable");
            engagePairRelationTable.Columns.Add(new DataColumn("EngageID", typeof(int)));
            engagePairRelationTable.Columns.Add(new DataColumn("CharacterID", typeof(int)));
            engagePairRelationTable.Columns.Add(new DataColumn("ActionID", typeof(int)));
            engagePairRelationTable.Columns.Add(new DataColumn("CharacterName", typeof(string)));

            ds.Tables.Add(idTable);
            ds.Tables.Add(engagePairRelationTable);

            return ds;
        }

        /// <summary>
        /// Both sound tables tie each row to its owner only through the integer ParentID column.
        /// </summary>
        public static DataSet CreatEngageActionSoundDataSet()
        {
            DataSet ds = new DataSet("EngageActionSoundDataSet");

            DataTable timeMarkTable = new DataTable("SoundTimeMarkTable");
            timeMarkTable.Columns.Add(new DataColumn("ParentID", typeof(int)));
            timeMarkTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(float)));
            timeMarkTable.Columns.Add(new DataColumn("On", typeof(bool)));

            DataTable effectTable = new DataTable("SoundEffectTable");
            effectTable.Columns.Add(new DataColumn("ParentID", typeof(int)));
            effectTable.Columns.Add(new DataColumn("BackGround", typeof(bool)));
            effectTable.Columns.Add(new DataColumn("EfftectType", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value0", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value1", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value2", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value3", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value4", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value5", typeof(int)));
            effectTable.Columns.Add(new DataColumn("Value6", typeof(int)));

            ds.Tables.Add(timeMarkTable);
            ds.Tables.Add(effectTable);

            return ds;
        }

        /// <summary>
        /// Builds the three empty data sets and passes each to its Write method, returning the
        /// character list. GetCharacterListDataSet uses this as its last fallback, so an unreadable
        /// character list also replaces the stored engage data with an empty set.
        /// </summary>
        public static DataSet CreateBaseDataSet()
        {
            DataSet charactorListDataSet = CreateCharacterListDataSet();
            WriteCharacterListDataSet(charactorListDataSet);

            DataSet engageActionDataSet = CreatEngageActionDataSet();
            WriteEngageActionDataSet(engageActionDataSet);

            DataSet engageActionSoundDataSet = CreatEngageActionSoundDataSet();
            WriteEngageActionSoundDataSet(engageActionSoundDataSet);

            return charactorListDataSet;
        }

        /// <summary>
        /// Tries the base file, then the spare file, then a fresh base data set. ReadSchema lets
        /// the file's own schema define the tables, so column types come back as saved. If building
        /// the fresh set also throws, the application is asked to exit and the data set as it
        /// stands is still returned, so the caller may get one without the expected tables.
        /// </summary>
        public static DataSet GetCharacterListDataSet()
        {
            DataSet ds = new DataSet();

            try
            {
                // Paths join Application.StartupPath, the folder of the executable, with a
                // relative path that starts with a backslash.
                ds.ReadXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\CharacterListDataSet.xml", XmlReadMode.ReadSchema);
            }
            catch
            {
                try
                {
                    ds.ReadXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\CharacterListDataSet.xml", XmlReadMode.ReadSchema);
                }
                catch
                {
                    try
                    {
                        ds = CreateBaseDataSet();
                    }
                    catch
                    {
                        Application.Exit();
                    }
                }
            }

            return ds;
        }


        /// <summary>
        /// Loads the character list from disk on every call and returns a copy of StudioTable that
        /// belongs to no data set, so the caller may add it to another data set or change it
        /// without touching any loaded list.
        /// </summary>
        public static DataTable GetStudioListTable()
        {
            DataSet ds = GetCharacterListDataSet();
            DataTable studioTable = ds.Tables["StudioTable"].Copy();

            return studioTable;
        }


        /// <summary>
        /// Makes sure both folders exist, accepts pending changes and writes the same XML, schema
        /// included, to the base file and then the spare file. AcceptChanges acts on the caller's
        /// data set, so afterwards it reports no pending changes and rows marked deleted are gone
        /// from it. Each write has its own catch, so a failing base write does not stop the spare
        /// write, and no failure reaches the caller.
        /// </summary>
        public static void WriteCharacterListDataSet(DataSet dataSet)
        {
            DirectoryInfo di = new DirectoryInfo(Application.StartupPath + AnimationDataBaseFolderPath);
            if (!di.Exists)
            {
                di.Create();
            }

            di = new DirectoryInfo(Application.StartupPath + AnimationDataBaseFolderSparePath);
            if (!di.Exists)
            {
                di.Create();
            }

            dataSet.AcceptChanges();

            try
            {
                string dataFilePath = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\CharacterListDataSet.xml";

                dataSet.WriteXml(dataFilePath, XmlWriteMode.WriteSchema);
            }
            catch
            {
            }

            try
            {
                string spareFilePath = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\CharacterListDataSet.xml";

                dataSet.WriteXml(spareFilePath, XmlWriteMode.WriteSchema);
            }
            catch
            {

            }
        }


        /// <summary>
        /// Same base, spare, fresh order as GetCharacterListDataSet; when both files fail, an empty
        /// engage data set is written back at once, which also overwrites an unreadable base file.
        /// </summary>
        public static DataSet GetEngageActionDataSet()
        {
            DataSet ds = new DataSet();

            try
            {

                ds.ReadXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\EngageActionDataSet.xml", XmlReadMode.ReadSchema);
            }
            catch
            {
                try
                {
                    ds.ReadXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\EngageActionDataSet.xml", XmlReadMode.ReadSchema);
                }
                catch
                {
                    ds = CreatEngageActionDataSet();
                    WriteEngageActionDataSet(ds);
                }
            }
            return ds;
        }


        /// <summary>
        /// Same fallback order for the sound data set; the fresh set is passed to
        /// WriteEngageActionSoundDataSet.
        /// </summary>
        public static DataSet GetEngageActionSoundDataSet()
        {
            DataSet ds = new DataSet();

            try
            {
                ds.ReadXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\EngageActionSoundDataSet.xml", XmlReadMode.ReadSchema);
            }
            catch
            {
                try
                {
                    ds.ReadXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\EngageActionSoundDataSet.xml", XmlReadMode.ReadSchema);
                }
                catch
                {
                    ds = CreatEngageActionSoundDataSet();
                    WriteEngageActionSoundDataSet(ds);
                }
            }
            return ds;
        }



        /// <summary>
        /// Accepts the caller's pending changes and writes the XML to the base and spare files,
        /// each write failing silently on its own. It does not create the folders, which
        /// WriteCharacterListDataSet does.
        /// </summary>
        public static void WriteEngageActionDataSet(DataSet dataSet)
        {
            dataSet.AcceptChanges();

            try
            {
                dataSet.WriteXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\EngageActionDataSet.xml", XmlWriteMode.WriteSchema);
            }
            catch
            {

            }

            try
            {
                dataSet.WriteXml(Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\EngageActionDataSet.xml", XmlWriteMode.WriteSchema);
            }
            catch
            {

            }
        }


        public static void WriteEngageActionSoundDataSet(DataSet dataSet)
        {
        }

        /// <summary>
        /// Removes an engage action everywhere it is recorded. A characterID of -1 skips the
        /// membership check. When a character ID is given but no SetTable row pairs it with
        /// engageID, only that character's Engaged entry for this ID is removed from its individual
        /// data set and the engage data is left alone. Otherwise the EngageIDTable row, every
        /// SetTable row for the ID, each involved character's Engaged entry and the engage's sound
        /// files are removed.
        /// </summary>
        public static void DeleteEntryInEngageDataSet(DataSet dsEngage, int engageID, int actionID, int characterID)
        {
            // True when this method loaded the engage data itself, which decides at the end
            // whether it also writes the result.
            bool loadedEngage = dsEngage == null;

            if (dsEngage == null)
            {
                dsEngage = GetEngageActionDataSet();
            }

            if (dsEngage != null)
            {
                bool found = true;

                // With -1, found stays true and the full removal below runs.
                if (characterID != -1)
                {
                    found = false;

                    foreach (DataRow relationRow in dsEngage.Tables["SetTable"].Rows)
                    {
                        if ((int)relationRow["EngageID"] == engageID
                            && (int)relationRow["CharacterID"] == characterID)
                        {
                            found = true;

                            break;
                        }
                    }
                }

                if (!found)
                {
                    DataSet dsChar = GetCharacterIndividualDataSet(characterID);

                    DeleteActionEntryInIndividualDataSet(dsChar, characterID,
                        "", "", engageID, BoneAction.Type.Engaged.ToString());

                    WriteCharacterIndividualDataSet(dsChar);

                    MessageBox.Show("fdsf");

                    return;
                }
                else
                {
                    // Only the first row with this ID is deleted.
                    foreach (DataRow engageRow in dsEngage.Tables["EngageIDTable"].Rows)
                    {
                        if ((int)engageRow["ID"] == engageID)
                        {
                            engageRow.Delete();

                            break;
                        }
                    }

                    // Collects each character ID once, so each individual data set is loaded,
                    // changed and written a single time. With SetTable rows (5,1), (5,2), (5,1),
                    // (6,3) and engageID 5, three rows are queued for deletion and this list ends
                    // as 1, 2.
                    ArrayList characteThoseMayHoldIndividualDataSet = new ArrayList();

                    // Rows are deleted after the loop, because deleting a newly added row removes
                    // it from the Rows collection being enumerated.
                    ArrayList deletableRows = new ArrayList();

                    foreach (DataRow relationRow in dsEngage.Tables["SetTable"].Rows)
                    {
                        if ((int)relationRow["EngageID"] == engageID)
                        {
                            deletableRows.Add(relationRow);

                            bool exists = false;

                            foreach (int id in characteThoseMayHoldIndividualDataSet)
                            {
                                if ((int)relationRow["CharacterID"] == id)
                                {
                                    exists = true;

                                    break;
                                }
                            }

                            if (!exists)
                            {
                                characteThoseMayHoldIndividualDataSet.Add(relationRow["CharacterID"]);
                            }

                        }
                    }

                    foreach (DataRow deletableRow in deletableRows)
                    {
                        deletableRow.Delete();
                    }

                    // Each involved character's individual data set is read, stripped of its
                    // Engaged entry for this ID with empty name arguments, and written back.
                    foreach (int id in characteThoseMayHoldIndividualDataSet)
                    {
                        DataSet dsChar = GetCharacterIndividualDataSet(id);

                        DeleteActionEntryInIndividualDataSet(dsChar, id,
                            "", "", engageID, BoneAction.Type.Engaged.ToString());

                        WriteCharacterIndividualDataSet(dsChar);
                    }

                    SoundManager.DeleteSoundFilesInSoundFolder(-1, -1, engageID);

                    // This only accepts the changes in memory. When the caller passed dsEngage,
                    // nothing here writes it to disk, so the caller has to call
                    // WriteEngageActionDataSet to keep the deletion.
                    dsEngage.AcceptChanges();

                    if (loadedEngage)
                    {
                        WriteEngageActionDataSet(dsEngage);
                    }
                }
            }
        }

        #endregion

        #region misc data


        /// <summary>
        /// Merges new GUIDs into the stored paid mesh lists and writes the result to the base and
        /// spare MiscData.mis files with BinaryFormatter. Incoming GUIDs that are already stored
        /// are removed from the caller's own ArrayList, so the caller sees its list shortened.
        /// Stored [a, b] plus incoming [b, c] gives [a, b, c] and leaves the caller's list as [c];
        /// repeats inside the incoming list itself are kept.
        /// </summary>
        public static void AddPaidMeshGuids(ArrayList arPaidCopyRightProtectedMeshGuids,
            ArrayList arPaidShareProtectedMeshGuids)
        {
            if (arPaidCopyRightProtectedMeshGuids == null)
            {
                arPaidCopyRightProtectedMeshGuids = new ArrayList();
            }

            if (arPaidShareProtectedMeshGuids == null)
            {
                arPaidShareProtectedMeshGuids = new ArrayList();
            }

            string dataFileName = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\MiscData.mis";
            string spareFileName = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\MiscData.mis";

            PaidMeshGuidContainer container = GetPaidMeshGuidContainer();

            string[] guids = null;
            string[] shareGuids = null;


            if (container != null)
            {
                ArrayList removables = new ArrayList();

                foreach (string guid in arPaidCopyRightProtectedMeshGuids)
                {
                    foreach (string existingGuid in container.paidCopyRightProtectedMeshGuids)
                    {
                        if (existingGuid == guid)
                        {
                            removables.Add(guid);

                            break;
                        }
                    }
                }

                foreach (string guid in removables)
                {
                    arPaidCopyRightProtectedMeshGuids.Remove(guid);
                }

                // Sized to the stored count plus the remaining incoming count: stored entries come
                // first in their order, then the new ones.
                guids = new string[container.paidCopyRightProtectedMeshGuids.Length + arPaidCopyRightProtectedMeshGuids.Count];

                for (int i = 0; i < container.paidCopyRightProtectedMeshGuids.Length; i++)
                {
                    guids[i] = container.paidCopyRightProtectedMeshGuids[i];
                }

                for (int i = 0; i < arPaidCopyRightProtectedMeshGuids.Count; i++)
                {
                    guids[i + container.paidCopyRightProtectedMeshGuids.Length] = (string)arPaidCopyRightProtectedMeshGuids[i];
                }

                ArrayList shareRemovables = new ArrayList();

                foreach (string guid in arPaidShareProtectedMeshGuids)
                {
                    foreach (string existingGuid in container.paidShareProtectedMeshGuids)
                    {
                        if (existingGuid == guid)
                        {
                            shareRemovables.Add(guid);

                            break;
                        }
                    }
                }

                foreach (string guid in shareRemovables)
                {
                    arPaidShareProtectedMeshGuids.Remove(guid);
                }

                shareGuids = new string[container.paidShareProtectedMeshGuids.Length + arPaidShareProtectedMeshGuids.Count];

                for (int i = 0; i < container.paidShareProtectedMeshGuids.Length; i++)
                {
                    shareGuids[i] = container.paidShareProtectedMeshGuids[i];
                }

                for (int i = 0; i < arPaidShareProtectedMeshGuids.Count; i++)
                {
                    shareGuids[i + container.paidShareProtectedMeshGuids.Length] = (string)arPaidShareProtectedMeshGuids[i];
                }
            }
            else
            {
                // With no readable container, a new one is built from the incoming lists alone, so
                // the written file then holds only these GUIDs.
                container = new PaidMeshGuidContainer();

                if (arPaidCopyRightProtectedMeshGuids != null)
                {
                    guids = new string[arPaidCopyRightProtectedMeshGuids.Count];

                    for (int i = 0; i < arPaidCopyRightProtectedMeshGuids.Count; i++)
                    {
                        guids[i] = (string)arPaidCopyRightProtectedMeshGuids[i];
                    }
                }

                if (arPaidShareProtectedMeshGuids != null)
                {
                    shareGuids = new string[arPaidShareProtectedMeshGuids.Count];

                    for (int i = 0; i < arPaidShareProtectedMeshGuids.Count; i++)
                    {
                        shareGuids[i] = (string)arPaidShareProtectedMeshGuids[i];
                    }
                }
            }

            // Both arrays replace the container's fields before it is serialized, whether the
            // container was read or newly made.
            container.paidCopyRightProtectedMeshGuids = guids;
            container.paidShareProtectedMeshGuids = shareGuids;

            // FileMode.Create truncates an existing file, and each of the two writes has its own
            // catch so one failure does not stop the other.
            try
            {
                IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                Stream stream = new FileStream(dataFileName, FileMode.Create, FileAccess.Write, FileShare.None);


                formatter.Serialize(stream, container);

                stream.Close();
            }
            catch
            { }

            try
            {
                IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                Stream stream = new FileStream(spareFileName, FileMode.Create, FileAccess.Write, FileShare.None);


                formatter.Serialize(stream, container);

                stream.Close();
            }
            catch
            { }
        }


        /// <summary>
        /// Hands back the stored arrays themselves rather than copies, or null for both when no
        /// container can be read.
        /// </summary>
        public static void GetPaidMeshGuids(out string[] paidCopyRightProtectedMeshGuids,
            out string[] paidShareProtectedMeshGuids)
        {
            PaidMeshGuidContainer container = GetPaidMeshGuidContainer();

            if (container != null)
            {
                paidCopyRightProtectedMeshGuids = container.paidCopyRightProtectedMeshGuids;
                paidShareProtectedMeshGuids = container.paidShareProtectedMeshGuids;
            }
            else
            {
                paidCopyRightProtectedMeshGuids = null;
                paidShareProtectedMeshGuids = null;
            }
        }

        /// <summary>
        /// Reads MiscData.mis from the base folder and, only when that file exists but cannot be
        /// read, from the spare folder; when the base file is missing, the spare is not tried and
        /// null is returned. Every read failure ends in null rather than an exception.
        /// </summary>
        private static PaidMeshGuidContainer GetPaidMeshGuidContainer()
        {
            string dataFileName = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\MiscData.mis";
            string spareFileName = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets Spare\\MiscData.mis";

            FileInfo fi = new FileInfo(dataFileName);

            PaidMeshGuidContainer container = null;

            if (fi.Exists)
            {
                try
                {
                    IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // The binder is set before Deserialize, so every type name in the stream goes
                    // through BindToType.
                    formatter.Binder = new PaidMeshGuidContainerBinder();

                    Stream stream = new FileStream(dataFileName, FileMode.Open, FileAccess.Read, FileShare.Read);

                    // The inner catch closes the stream before throwing a plain Exception, so the
                    // outer catch that switches to the spare file always finds the base file
                    // closed.
                    try
                    {
                        container = (PaidMeshGuidContainer)formatter.Deserialize(stream);
                    }
                    catch
                    {
                        stream.Close();

                        throw new Exception();
                    }

                    stream.Close();
                }
                catch
                {
                    container = null;

                    fi = new FileInfo(spareFileName);

                    if (fi.Exists)
                    {
                        try
                        {
                            IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            formatter.Binder = new PaidMeshGuidContainerBinder();

                            Stream stream = new FileStream(spareFileName, FileMode.Open, FileAccess.Read, FileShare.Read);

                            try
                            {
                                container = (PaidMeshGuidContainer)formatter.Deserialize(stream);
                            }
                            catch
                            {
                                stream.Close();

                                throw new Exception();
                            }

                            stream.Close();
                        }
                        catch
                        { 
                            container = null; 
                        }
                    }
                }
            }

            return container;
        }

        /// <summary>
        /// only lets the paid mesh data file resolve types of the container's own library and strings
        /// </summary>
        private sealed class PaidMeshGuidContainerBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves a name against the assembly that defines PaidMeshGuidContainer, ignoring
            /// the recorded assembly name, and otherwise accepts only string and string[]. Any
            /// other name throws SerializationException, which Deserialize passes up and
            /// GetPaidMeshGuidContainer turns into a fallback to the spare file or null.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type allowedType = typeof(PaidMeshGuidContainer).Assembly.GetType(typeName);

                if (allowedType != null)
                {
                    return allowedType;
                }

                if (typeName == typeof(string).FullName || typeName == typeof(string[]).FullName)
                {
                    return Type.GetType(typeName);
                }

                throw new SerializationException("Unexpected type in paid mesh data: " + typeName);
            }
        }


        #endregion

        #region Handling of the Main Data involving characters

        /// <summary>
        /// Appends a studio row and writes the whole list at once. No check for an existing name is
        /// made, and IsIntrinsic is left unset, so it is stored as DBNull.
        /// </summary>
        public static void AddStudioEntry(DataSet dsCharacterList, string newStudioName, string studioInfo, string studioLink, string studioGuid)
        {
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }

            DataTable table = dsCharacterList.Tables["StudioTable"];

            DataRow newRow = table.NewRow();

            newRow["Name"] = newStudioName;
            newRow["Hidden"] = false;
            newRow["Information"] = studioInfo;
            newRow["Link"] = studioLink;
            newRow["GUID"] = studioGuid;

            table.Rows.Add(newRow);

            WriteCharacterListDataSet(dsCharacterList);
        }


        /// <summary>
        /// Renames the first studio row holding the old name and carries the new name into matching
        /// StudioName columns; the list is written even when no studio matched.
        /// </summary>
        public static void RenameStudioEntry(DataSet dsCharacterList, string oldStudioName, string newStudioName)
        {
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }

            foreach (DataRow row in dsCharacterList.Tables["StudioTable"].Rows)
            {
                if ((string)row["Name"] == oldStudioName)
                {
                    row["Name"] = newStudioName;

                    foreach (DataRow projectRow in dsCharacterList.Tables["ProjectTable"].Rows)
                    {
                        if ((string)projectRow["StudioName"] == oldStudioName)
                        {
                            projectRow["StudioName"] = newStudioName;
                            
                            foreach (DataRow groupRow in dsCharacterList.Tables["GroupTable"].Rows)
                            {
                                if ((string)groupRow["StudioName"] == oldStudioName)
                                {
                                    groupRow["StudioName"] = newStudioName;

                                    foreach (DataRow charRow in dsCharacterList.Tables["CharacterTable"].Rows)
                                    {
                                        if ((string)charRow["StudioName"] == oldStudioName)
                                        {
                                            charRow["StudioName"] = newStudioName;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    break;
                }
            }

            WriteCharacterListDataSet(dsCharacterList);
        }


        /// <summary>
        /// Removes a studio together with the projects, groups and characters whose StudioName
        /// matches, then writes both lists. Each matching character ID is passed to DeleteCharacter
        /// with both data sets, and its row is deleted here afterwards.
        /// </summary>
        public static void DeleteStudioEntry(DataSet dsCharacterList, DataSet dsEngage, string studioName)
        {
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }

            if (dsEngage == null)
            {
                dsEngage = GetEngageActionDataSet();
            }


            foreach (DataRow row in dsCharacterList.Tables["StudioTable"].Rows)
            {
                if ((string)row["Name"] == studioName)
                {
                    row.Delete();

                    break;
                }
            }

            // Matching rows are gathered first and deleted afterwards, since deleting during the
            // foreach can change the Rows collection being enumerated.
            ArrayList projectDeletable = new ArrayList();

            foreach (DataRow projectRow in dsCharacterList.Tables["ProjectTable"].Rows)
            {
                if ((string)projectRow["StudioName"] == studioName)
                {
                    projectDeletable.Add(projectRow);
                }
            }

            foreach (DataRow projectRow in projectDeletable)
            {
                projectRow.Delete();
            }

            ArrayList groupDeletable = new ArrayList();

            foreach (DataRow groupRow in dsCharacterList.Tables["GroupTable"].Rows)
            {
                if ((string)groupRow["StudioName"] == studioName)
                {
                    groupDeletable.Add(groupRow);
                }
            }

            foreach (DataRow grouprow in groupDeletable)
            {
                grouprow.Delete();
            }

            ArrayList charDeletable = new ArrayList();

            foreach (DataRow charRow in dsCharacterList.Tables["CharacterTable"].Rows)
            {
                if ((string)charRow["StudioName"] == studioName)
                {
                    // DeleteCharacter runs while CharacterTable is being enumerated; the row
                    // itself is only queued here and deleted after the loop.
                    DeleteCharacter(dsCharacterList, dsEngage, (int)charRow["ID"], false);

                    charDeletable.Add(charRow);
                }
            }

            foreach (DataRow charRow in charDeletable)
            {
                charRow.Delete();
            }

            WriteCharacterListDataSet(dsCharacterList);
            // dsEngage is loaded above when null, like dsCharacterList, so it is always written
            // here.
            WriteEngageActionDataSet(dsEngage);
        }

        /// <summary>
        /// Appends a project under the given studio name and writes the list at once. The studio is
        /// not checked for existence, and IsIntrinsic is left as DBNull.
        /// </summary>
        public static void AddProjectEntry(DataSet dsCharacterList, string studioName, string newProjectName)
        {
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }

            DataTable table = dsCharacterList.Tables["ProjectTable"];

            DataRow newRow = table.NewRow();

            newRow["StudioName"] = studioName;
            newRow["Name"] = newProjectName;
            // Unlike AddStudioEntry, which takes its GUID from the caller, the project GUID is
            // generated here in the 36-character hyphenated form.
            newRow["GUID"] = Guid.NewGuid().ToString();

            table.Rows.Add(newRow);

            WriteCharacterListDataSet(dsCharacterList);
        }

        #endregion
    }
}
