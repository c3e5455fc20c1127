/*
 * Counts the files and bytes for characters, meshes and animations picked in the explorer tree,
 * shows the totals in a property dialog, and after a confirmed protection change writes the
 * intrinsic flag to the tree nodes and to the character list, per-character or engage datasets.
 * ShowCharacterFileInfo gathers character IDs for GetCharacterFileInfo, which walks Character_<id>
 * folders through the recursive GetFileInfos; ShowAnimationFileInfo turns a node into an action
 * type, group name or action ID for GetAnimationFileInfo, which counts .ani and .wav files. The
 * remaining methods read a character ID from a dataset name and compare frame hierarchies against
 * a dataset or a loaded skin.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using Microsoft.DirectX;    
using Microsoft.DirectX.AudioVideoPlayback;    
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;    
using Drawing = System.Drawing;    
using Microsoft.DirectX.DirectSound;

namespace LanlaNor.AnimationDesign
{    
    public partial class AnimationStorer
    {

        // show created object file info and give option to set object as intrinsic
        public static void ShowCharacterFileInfo(BaseExplorerOperation.TVCNodeAttribute tvcNode, 
                                                 BaseGraphicWindow graphicWindow, bool canEditProtection,
                                                 ref DataSet dsCharacter)
        {
            // The selected node's level decides which character IDs are summed: every character
            // below a studio or project, the children of a group, the node itself, or the parent
            // of a mesh.
            ArrayList characterIDs = new ArrayList();
            // -1 means no mesh was chosen, which makes GetCharacterFileInfo count whole character
            // folders; only the mesh branch below replaces it.
            int meshID = -1;
            string strObjectType = String.Empty;

            if (tvcNode.isRootNode)
            {
                // At the root, character IDs sit three levels down, so the loops descend through
                // two plain TreeNode levels before casting; a node at that depth that is not a
                // TVCNodeAttribute makes the foreach cast throw, and nothing around these loops
                // catches it.
                foreach (TreeNode rootNode in tvcNode.Nodes )
                {
                    foreach (TreeNode typeNode in rootNode.Nodes)
                    {
                        foreach (BaseExplorerOperation.TVCNodeAttribute groupNode in typeNode.Nodes)
                        {
                            characterIDs.Add(groupNode.characterID);
                        }
                    }
                }

                strObjectType = "Studio: " + tvcNode.Text;
            }
            else if (tvcNode.isTypeNode)
            {
                // A project-level node holds its characters two levels down, one level fewer than
                // the root.
                foreach (TreeNode typeNode in tvcNode.Nodes )
                {
                    foreach (BaseExplorerOperation.TVCNodeAttribute groupNode in typeNode.Nodes)
                    {
                        characterIDs.Add(groupNode.characterID);
                    }
                }

                strObjectType = "Project: " + tvcNode.Text;
            }
            else if (tvcNode.isGroupNode)
            {
                // A group's direct children are the characters.
                foreach (BaseExplorerOperation.TVCNodeAttribute characterNode in tvcNode.Nodes)
                {
                    characterIDs.Add(characterNode.characterID);
                }

                strObjectType = "Group: " + tvcNode.Text;
            }
            else if (tvcNode.isCharacterNode)
            {
                characterIDs.Add(tvcNode.characterID);
                strObjectType = tvcNode.Text;
            }
            else if (tvcNode.isMeshNode)
            {
                // A mesh node has no character ID of its own, so the parent's is used, and meshID
                // narrows the count to that character's Mesh_<id> folder.
                characterIDs.Add(((BaseExplorerOperation.TVCNodeAttribute)(TreeNode)tvcNode.Parent).characterID);
                meshID = tvcNode.meshID;
                strObjectType = tvcNode.Text;
            }

            strObjectType = tvcNode.Text;

            string strNumFiles;
            string strTotalBytes;

            // Both out strings are always assigned, even when a folder is missing or reading
            // fails; a node of none of the kinds above leaves the ID list empty and yields zero
            // files.
            GetCharacterFileInfo(strObjectType, characterIDs, meshID, out strNumFiles, out strTotalBytes);

            // The dialog gets the current protection state of the subtree from ContainsProtected
            // and whether the user may change it.
            ObjectPropertyInfoForm propertyForm = new ObjectPropertyInfoForm(strObjectType, 
                                                     strNumFiles, strTotalBytes, tvcNode.ContainsProtected(), canEditProtection, 
                                                     graphicWindow, null);
            
            propertyForm.ShowDialog();
            // Nothing is written unless the dialog returns OK, editing is allowed and the user
            // asked to apply protection; each branch first updates tree flags and fonts, then the
            // stored tables.
            if (propertyForm.DialogResult == DialogResult.OK)
            {
                if (canEditProtection && propertyForm.ApplyProtection )
                {
                    try
                    {
                        if (tvcNode.isRootNode)
                        {
                            foreach (TreeNode rootNode in tvcNode.Nodes)
                            {
                                foreach (TreeNode typeNode in rootNode.Nodes)
                                {
                                    foreach (BaseExplorerOperation.TVCNodeAttribute groupNode in typeNode.Nodes)
                                    {
                                        // The same three-level walk as the ID collection, so
                                        // exactly the nodes whose IDs were counted get the new
                                        // flag.
                                        groupNode.isIntrinsic = propertyForm.ItemProtected;
                                        // The font is refreshed from the flag so the tree shows
                                        // the node's new protection state.
                                        BaseExplorerOperation.SetTreeNodeFont(groupNode, groupNode.NodeFont, groupNode.isIntrinsic );
                                    }
                                }
                            }

                            // update CharacterTable
                            DataSet dsCharacterList = GetCharacterListDataSet();

                            // The character list is reloaded from storage, edited and written back
                            // once, so every character of this studio changes in a single write.
                            foreach (DataRow drCharacter in dsCharacterList.Tables["CharacterTable"].Rows)
                            {
                                // Rows are matched by trimmed node text, not by ID; a StudioName
                                // value that is not a string makes the cast throw, which lands in
                                // the catch below.
                                if ((string)drCharacter["StudioName"] == tvcNode.Text.Trim())
                                {
                                    drCharacter["IsIntrinsic"] = propertyForm.ItemProtected;
                                }
                            }

                            WriteCharacterListDataSet(dsCharacterList);

                        }
                        else if (tvcNode.isTypeNode)
                        {
                            // Project level: the flag goes to the characters two levels below,
                            // mirroring the ID collection above.
                            foreach (TreeNode typeNode in tvcNode.Nodes)
                            {
                                foreach (BaseExplorerOperation.TVCNodeAttribute groupNode in typeNode.Nodes)
                                {
                                    groupNode.isIntrinsic = propertyForm.ItemProtected;
                                    BaseExplorerOperation.SetTreeNodeFont(groupNode, groupNode.NodeFont, groupNode.isIntrinsic );
                                }
                            }
                            // update CharacterTable
                            DataSet dsCharacterList = GetCharacterListDataSet();

                            foreach (DataRow drCharacter in dsCharacterList.Tables["CharacterTable"].Rows)
                            {
                                // The studio from rootNode is matched as well, so same-named
                                // projects in other studios are left alone.
                                if ((string)drCharacter["ProjectName"] == tvcNode.Text.Trim() &&
                                    (string)drCharacter["StudioName"] == tvcNode.rootNode.Text.Trim() )
                                {
                                    drCharacter["IsIntrinsic"] = propertyForm.ItemProtected;
                                }
                            }

                            WriteCharacterListDataSet(dsCharacterList);
                        }
                        else if (tvcNode.isGroupNode)
                        {
                            // Group level: only the direct children are flagged.
                            foreach (BaseExplorerOperation.TVCNodeAttribute characterNode in tvcNode.Nodes)
                            {
                                characterNode.isIntrinsic = propertyForm.ItemProtected;
                                BaseExplorerOperation.SetTreeNodeFont(characterNode, characterNode.NodeFont, characterNode.isIntrinsic );
                            }

                            // update CharacterTable
                            DataSet dsCharacterList = GetCharacterListDataSet();

                            foreach (DataRow drCharacter in dsCharacterList.Tables["CharacterTable"].Rows)
                            {
                                // Group, project and studio names must all match, so a group name
                                // reused under another project or studio is not touched.
                                if ((string)drCharacter["GroupName"] == tvcNode.Text.Trim() &&
                                    (string)drCharacter["ProjectName"] == tvcNode.typeNode.Text.Trim() &&
                                    (string)drCharacter["StudioName"] == tvcNode.rootNode.Text.Trim() )
                                {
                                    drCharacter["IsIntrinsic"] = propertyForm.ItemProtected;
                                }
                            }

                            WriteCharacterListDataSet(dsCharacterList);
                        }
                        else if (tvcNode.isCharacterNode)
                        {
                            // A character and all its mesh children take the same flag.
                            tvcNode.isIntrinsic = propertyForm.ItemProtected;
                            BaseExplorerOperation.SetTreeNodeFont(tvcNode, tvcNode.NodeFont, tvcNode.isIntrinsic );

                            foreach (BaseExplorerOperation.TVCNodeAttribute meshNode in tvcNode.Nodes)
                            {
                                meshNode.isIntrinsic = propertyForm.ItemProtected;
                                BaseExplorerOperation.SetTreeNodeFont(meshNode, meshNode.NodeFont, meshNode.isIntrinsic );
                            }

                            // update CharacterTable
                            DataSet dsCharacterList = GetCharacterListDataSet();

                            // The full four-name path identifies the row; the list is written and
                            // the loop stops at the first match, so a later row with the same path
                            // keeps its old value.
                            foreach (DataRow drCharacter in dsCharacterList.Tables["CharacterTable"].Rows)
                            {
                                if ((string)drCharacter["Name"] == tvcNode.Text.Trim() &&
                                    (string)drCharacter["GroupName"] == tvcNode.groupNode.Text.Trim() &&
                                    (string)drCharacter["ProjectName"] == tvcNode.typeNode.Text.Trim() && 
                                    (string)drCharacter["StudioName"] == tvcNode.rootNode.Text.Trim() )
                                {
                                    drCharacter["IsIntrinsic"] = propertyForm.ItemProtected;                                    
                                    WriteCharacterListDataSet(dsCharacterList);
                                    break;
                                }
                            }
                            // update data
                            dsCharacter = GetCharacterIndividualDataSet(tvcNode.characterID);

                            // Every mesh row takes the flag, matching the mesh nodes flagged
                            // above.
                            foreach (DataRow drCharacterMesh in dsCharacter.Tables["CharacterMeshTable"].Rows )
                            {
                                drCharacterMesh["IsIntrinsic"] = propertyForm.ItemProtected;
                            }

                            WriteCharacterIndividualDataSet(dsCharacter);
                        }
                        else if (tvcNode.isMeshNode)
                        {
                            // A mesh node updates only itself; its row is found by Description
                            // equal to the node text, and only the first such row is changed and
                            // written.
                            tvcNode.isIntrinsic = propertyForm.ItemProtected;
                            BaseExplorerOperation.SetTreeNodeFont(tvcNode, tvcNode.NodeFont, tvcNode.isIntrinsic );

                            // The parent node supplies the character ID, as when the IDs were
                            // collected.
                            dsCharacter = GetCharacterIndividualDataSet(((BaseExplorerOperation.TVCNodeAttribute)(TreeNode)tvcNode.Parent).characterID);
                            foreach (DataRow drCharacterMesh in dsCharacter.Tables["CharacterMeshTable"].Rows )
                            {
                                if ((string)drCharacterMesh["Description"]  == tvcNode.Text.Trim())
                                {
                                    drCharacterMesh["IsIntrinsic"] = tvcNode.isIntrinsic ;
                                    WriteCharacterIndividualDataSet(dsCharacter);
                                    break;
                                }
                            }

                            // may need to change parent icon and flag to intrinsic
                            if (tvcNode.isIntrinsic && !tvcNode.characterNode.isIntrinsic )
                            {
                                tvcNode.characterNode.isIntrinsic = tvcNode.isIntrinsic ;
                                BaseExplorerOperation.SetTreeNodeFont(tvcNode.characterNode, tvcNode.characterNode.NodeFont, tvcNode.characterNode.isIntrinsic );

                                // update CharacterListDataSet         
                                DataSet dsCharacterList = GetCharacterListDataSet();

                                // The character row is located by its four-name path, the same way
                                // as for a character node, and the list is written on the first
                                // match.
                                foreach (DataRow drCharacter in dsCharacterList.Tables["CharacterTable"].Rows )
                                {
                                    tvcNode.characterNode.isIntrinsic = tvcNode.isIntrinsic;

                                    if ((string)drCharacter["Name"] == tvcNode.characterNode.Text.Trim() &&
                                        (string)drCharacter["GroupName"] == tvcNode.groupNode.Text.Trim() &&
                                        (string)drCharacter["ProjectName"] == tvcNode.typeNode.Text.Trim() &&
                                        (string)drCharacter["StudioName"] == tvcNode.rootNode.Text.Trim() )
                                    {
                                        drCharacter["IsIntrinsic"] = tvcNode.characterNode.isIntrinsic;
                                        WriteCharacterListDataSet(dsCharacterList);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        // may occur if same name character or mesh file exist
                        if (graphicWindow.Debuging)
                        {
                            // The error is shown only in debug mode and is otherwise dropped; tree
                            // nodes flagged before the failure keep their new state, and datasets
                            // already written stay written.
                            MessageBox.Show(err.ToString());
                        }
                    }                    
                }
            }                           
        }

        /// <summary>
        /// Sums file count and size for the collected characters: without a mesh every
        /// Character_&lt;id&gt; folder is walked, with a mesh only the first ID's
        /// Mesh_&lt;meshID&gt; subfolder is. Missing folders are skipped, and a null or empty list
        /// skips both branches, so the result is '0   files'.
        /// </summary>
        private static void GetCharacterFileInfo( string itemName, ArrayList characterIDs,
                                                  int meshID, out string strNumFiles, out string strTotalBytes)
        {
            int numFilesInFolders = 0;
            long totalFileBytesInFolders = 0;

            try
            {
                string dirPath;
                DirectoryInfo di;

                // check characters
                if (characterIDs != null && characterIDs.Count > 0 && meshID == -1)
                {
                    foreach (int id in characterIDs)
                    {
                        dirPath = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + id.ToString();
                        di = new DirectoryInfo(dirPath);
                        if (di.Exists)
                        {
                            GetFileInfos(di, ref numFilesInFolders, ref totalFileBytesInFolders);
                        }
                    }
                }
                else if (characterIDs != null && characterIDs.Count > 0 && meshID != -1)
                {
                    // only one item but would only work once
                    dirPath = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" +
                        ((int)characterIDs[0]).ToString() + "\\Mesh_" + meshID.ToString();

                    // For character 4 and mesh 2 the folder is ...\Character_4\Mesh_2; any further
                    // IDs in the list are ignored.
                    di = new DirectoryInfo(dirPath);

                    if (di.Exists)
                    {
                        GetFileInfos(di, ref numFilesInFolders, ref totalFileBytesInFolders);
                    }
                }
            }
            catch { }

            // Any exception while reading folders is swallowed, so the totals reflect what was
            // counted before it. With 12 files the text is '12   files'; the byte total is
            // formatted by GetFileSizeString.
            strNumFiles = numFilesInFolders.ToString() + "   files";
            strTotalBytes = GetFileSizeString(totalFileBytesInFolders);
        }

        /// <summary>
        /// Recursively adds the files of a folder and every subfolder to the running totals passed
        /// by ref. Folders named exactly Animation or Sound add none of their own files, since
        /// GetAnimationFileInfo counts those folders separately, but their subfolders are still
        /// walked. Example: Character_5 holding two files of 100 bytes and a Mesh_0 folder with one
        /// file of 50 bytes gives 3 files and 250 bytes.
        /// </summary>
        private static void GetFileInfos(DirectoryInfo di, ref int numFiles, ref long totalFileBytes)
        {
            // Obtain a reference information about all files found in the folders.
            FileInfo[] files;
            DirectoryInfo[] dirs;

            // Skip because gets another index
            if (di.Name != "Animation" && di.Name != "Sound")
            {
                // Only the top level of this folder is read here; deeper levels come from the
                // recursion below. The name check is case-sensitive, so a folder named 'sound' is
                // counted.
                files = di.GetFiles();

                foreach (FileInfo fi in files)
                {
                    numFiles++;
                    totalFileBytes += fi.Length;
                }
            }

            // sub folders
            dirs = di.GetDirectories();

            // Recursion depth equals folder depth; an exception from an unreadable subfolder
            // propagates to the caller's catch.
            foreach (DirectoryInfo subDir in dirs)
            {
                GetFileInfos(subDir, ref numFiles, ref totalFileBytes);
            }
        }

        /// <summary>
        /// Shows animation and sound totals for the node: a node that is not an AnimationNode gives
        /// totals for the whole character given by characterID, with editing turned off; otherwise
        /// the node kind selects all actions of a type, of one group, or a single action. After OK
        /// with protection applied, the flag is written to the tree and to the engage or
        /// per-character dataset, both passed by ref so a dataset loaded here reaches the caller.
        /// </summary>
        public static void ShowAnimationFileInfo(TreeNode node, int characterID, BaseGraphicWindow graphicWindow, bool canEditProtection,
                                                 ref DataSet dsEngage, ref DataSet dsCharacter)
        {
            // These stay null when an AnimationNode is none of type, group or animation, which is
            // how the dialog is skipped further down.
            string textFileInfo = null;     // FileNameTB
            string fileInfoNumFiles = null;
            string fileInfoTotalBytes = null;
            string soundInfoNumFiles = null;
            string soundInfoTotalBytes = null;
            bool containProtected = false;
            // Stays null for other node types, which later rules out any protection write.
            BaseExplorerOperation.AnimationNode animationNode = null;

            if (node is BaseExplorerOperation.AnimationNode)
            {
                animationNode = (BaseExplorerOperation.AnimationNode)node;
                containProtected = animationNode.ContainsProtected();

                textFileInfo = animationNode.Text;

                if (animationNode.isTypeNode )
                {
                    // prepare type method constants
                    int actionType = -1;

                    // The type node's text is compared with the BoneAction.Type names to pick 0
                    // for Standard, 1 for Engaged or 2 for Embeded; other text leaves -1, and
                    // GetAnimationFileInfo then counts every file in the animation and sound
                    // folders.
                    if (animationNode.Text == BoneAction.Type.Standard.ToString())
                    {
                        actionType = 0;
                    }
                    else if (animationNode.Text == BoneAction.Type.Engaged.ToString())
                    {
                        actionType = 1;
                    }
                    else if (animationNode.Text == BoneAction.Type.Embeded.ToString())
                    {
                        actionType = 2;
                    }

                    GetAnimationFileInfo(null, animationNode.characterID, -1, actionType, null,
                                         out fileInfoNumFiles, out fileInfoTotalBytes, out soundInfoNumFiles, out soundInfoTotalBytes);
                }
                else if (animationNode.isGroupNode)
                {
                    // prepare type method constants
                    int actionType = -1;
                    // A group node takes its type from its parent's text and passes its own text
                    // as the group filter, so a group named Attack under Engaged counts only
                    // Engaged actions in group Attack.
                    string actionName = ((BaseExplorerOperation.AnimationNode)animationNode.Parent).Text;

                    if (actionName == BoneAction.Type.Standard.ToString())
                    {
                        actionType = 0;
                    }
                    else if (actionName == BoneAction.Type.Engaged.ToString())
                    {
                        actionType = 1;
                    }
                    else if (actionName == BoneAction.Type.Embeded.ToString())
                    {
                        actionType = 2;
                    }

                    GetAnimationFileInfo(null, animationNode.characterID, -1, actionType, animationNode.Text,
                                         out fileInfoNumFiles, out fileInfoTotalBytes, out soundInfoNumFiles, out soundInfoTotalBytes);
                }
                else if (animationNode.isAnimationNode)
                {
                    // A single action is looked up by its ID, so actionType is not needed and
                    // stays -1.
                    GetAnimationFileInfo(null, animationNode.characterID, animationNode.actionID, -1, null,
                                         out fileInfoNumFiles, out fileInfoTotalBytes, out soundInfoNumFiles, out soundInfoTotalBytes);
                }
            }
            else
            {
                textFileInfo = String.Empty;
                // Editing is forced off because there is no AnimationNode to write flags to.
                canEditProtection = false;

                GetAnimationFileInfo(null, characterID, -1, -1, null,
                                     out fileInfoNumFiles, out fileInfoTotalBytes, out soundInfoNumFiles, out soundInfoTotalBytes);
            }

            // GetAnimationFileInfo always assigns its outputs, so null here means no branch above
            // ran and no dialog is shown.
            if (fileInfoNumFiles != null )
            {
                AnimationPropertyForm propertyForm = new AnimationPropertyForm(textFileInfo, fileInfoNumFiles, fileInfoTotalBytes,
                                                     soundInfoNumFiles, soundInfoTotalBytes, containProtected, canEditProtection, graphicWindow, null);
                propertyForm.ShowDialog();

                if (propertyForm.DialogResult == DialogResult.OK)
                {
                    // animationNode is null on the non-node path, where canEditProtection was
                    // already cleared; the check keeps the member accesses below from running
                    // without a node.
                    if (canEditProtection && propertyForm.ApplyProtection && animationNode != null)
                    {
                        try
                        {
                            // The per-character dataset is loaded only when the caller has none;
                            // through the ref parameter it is kept for later calls.
                            if (dsCharacter == null)
                            {
                                dsCharacter = GetCharacterIndividualDataSet(animationNode.characterID);
                            }
                            
                            // Engaged actions keep their flag in the engage dataset's
                            // EngageIDTable, keyed by action and group name; all other types use
                            // the character's ActionTable. With no engage dataset, neither the
                            // tree nor the data changes.
                            if (animationNode.typeNode.Text == BoneAction.Type.Engaged.ToString())
                            {
                                if (dsEngage != null)
                                {

                                    if (animationNode.isTypeNode)
                                    {
                                        // Every action two levels below the type node is flagged,
                                        // and for each one the engage table is scanned for rows
                                        // with the same action and group name; the dataset is
                                        // written once at the end.
                                        foreach (BaseExplorerOperation.AnimationNode groupNode in animationNode.Nodes)
                                        {
                                            foreach (BaseExplorerOperation.AnimationNode actionNode in groupNode.Nodes)
                                            {
                                                actionNode.isIntrinsic = propertyForm.ItemProtected;
                                                BaseExplorerOperation.SetTreeNodeFont(actionNode, actionNode.NodeFont, actionNode.isIntrinsic );

                                                foreach (DataRow drEngage in dsEngage.Tables["EngageIDTable"].Rows)
                                                {
                                                    if ((string)drEngage["Name"] == actionNode.Text.Trim() &&
                                                        (string)drEngage["GroupName"] == groupNode.Text.Trim() )
                                                    {
                                                        drEngage["IsIntrinsic"] = propertyForm.ItemProtected;
                                                    }
                                                }
                                            }
                                        }

                                        WriteEngageActionDataSet(dsEngage);
                                    }
                                    else if (animationNode.isGroupNode)
                                    {
                                        // For a group only its own actions change; the group name
                                        // comes from the node itself.
                                        foreach (BaseExplorerOperation.AnimationNode actionNode in animationNode.Nodes)
                                        {
                                            actionNode.isIntrinsic = propertyForm.ItemProtected;
                                            BaseExplorerOperation.SetTreeNodeFont(actionNode, actionNode.NodeFont, actionNode.isIntrinsic );

                                            foreach (DataRow drEngage in dsEngage.Tables["EngageIDTable"].Rows)
                                            {
                                                if ((string)drEngage["Name"] == actionNode.Text.Trim() &&
                                                    (string)drEngage["GroupName"] == animationNode.Text.Trim() )
                                                {
                                                    drEngage["IsIntrinsic"] = propertyForm.ItemProtected;
                                                }
                                            }
                                        }

                                        WriteEngageActionDataSet(dsEngage);
                                    }
                                    else if (animationNode.isAnimationNode)
                                    {
                                        animationNode.isIntrinsic = propertyForm.ItemProtected;
                                        BaseExplorerOperation.SetTreeNodeFont(animationNode, animationNode.NodeFont, animationNode.isIntrinsic );

                                        // A single action updates the first matching engage row,
                                        // writes the dataset and stops scanning.
                                        foreach (DataRow drEngage in dsEngage.Tables["EngageIDTable"].Rows)
                                        {
                                            if ((string)drEngage["Name"] == animationNode.Text.Trim() &&
                                                (string)drEngage["GroupName"] == animationNode.groupNode.Text.Trim() )
                                            {
                                                drEngage["IsIntrinsic"] = propertyForm.ItemProtected;

                                                WriteEngageActionDataSet(dsEngage);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // update data
                                if (animationNode.isTypeNode)
                                {
                                    // Type level in the character dataset: all actions below are
                                    // flagged in the tree.
                                    foreach (BaseExplorerOperation.AnimationNode groupNode in animationNode.Nodes)
                                    {
                                        foreach (BaseExplorerOperation.AnimationNode actionNode in groupNode.Nodes)
                                        {
                                            actionNode.isIntrinsic = propertyForm.ItemProtected;
                                            BaseExplorerOperation.SetTreeNodeFont(actionNode, actionNode.NodeFont, actionNode.isIntrinsic );
                                        }
                                    }

                                    // update data                                    
                                    bool isDirty = false;
                                    // Every ActionTable row of this type is updated; isDirty skips
                                    // the write when the table has no row for the type.
                                    foreach (DataRow drAction in dsCharacter.Tables["ActionTable"].Rows)
                                    {
                                        if ((string)drAction["TypeName"] == animationNode.typeNode.Text.Trim())
                                        {
                                            drAction["IsIntrinsic"] = propertyForm.ItemProtected;
                                            isDirty = true;
                                        }
                                    }

                                    if (isDirty)
                                    {
                                        WriteCharacterIndividualDataSet(dsCharacter);
                                    }
                                }
                                else if (animationNode.isGroupNode)
                                {
                                    foreach (BaseExplorerOperation.AnimationNode actionNode in animationNode.Nodes)
                                    {
                                        actionNode.isIntrinsic = propertyForm.ItemProtected;
                                        BaseExplorerOperation.SetTreeNodeFont(actionNode, actionNode.NodeFont, actionNode.isIntrinsic );
                                    }

                                    // update data                                    
                                    bool isDirty = false;
                                    // Rows must match both group and type name, so a same-named
                                    // group under another type keeps its flag.
                                    foreach (DataRow drAction in dsCharacter.Tables["ActionTable"].Rows)
                                    {
                                        if ((string)drAction["GroupName"] == animationNode.groupNode.Text.Trim() &&
                                            (string)drAction["TypeName"] == animationNode.typeNode.Text.Trim() )
                                        {
                                            drAction["IsIntrinsic"] = propertyForm.ItemProtected;
                                            isDirty = true;
                                        }
                                    }

                                    if (isDirty)
                                    {
                                        WriteCharacterIndividualDataSet(dsCharacter);
                                    }
                                }
                                else if (animationNode.isAnimationNode)
                                {
                                    animationNode.isIntrinsic = propertyForm.ItemProtected;
                                    BaseExplorerOperation.SetTreeNodeFont(animationNode, animationNode.NodeFont, animationNode.isIntrinsic );

                                    foreach (DataRow drAction in dsCharacter.Tables["ActionTable"].Rows)
                                    {
                                        // The action is identified by name, group and type; the
                                        // first match is written and the loop ends.
                                        if ((string)drAction["Name"] == animationNode.Text.Trim() &&
                                            (string)drAction["GroupName"] == animationNode.groupNode.Text.Trim() &&
                                            (string)drAction["TypeName"] == animationNode.typeNode.Text.Trim() )
                                        {
                                            drAction["IsIntrinsic"] = animationNode.isIntrinsic ;
                                            WriteCharacterIndividualDataSet(dsCharacter);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception err)
                        {
                            // As above, failures are only displayed in debug mode; flags already
                            // set on tree nodes are not rolled back.
                            if (graphicWindow.Debuging)
                            {
                                MessageBox.Show(err.ToString());
                            }
                        }
                    }
                }                                
            }
        }

        /// <summary>
        /// Counts animation (.ani) and sound (.wav) files for a character without walking
        /// subfolders. An actionID other than -1 checks that action's own files; otherwise
        /// actionType -1 counts every file directly in the Animation and Sound folders, and 0, 1 or
        /// 2 counts the files of each ActionTable action of that type, filtered by groupName when
        /// it is not null. dsCharacter may be null and is then loaded from characterID.
        /// </summary>
        private static void GetAnimationFileInfo(DataSet dsCharacter, int characterID, int actionID, int actionType, string groupName, out string strNumFiles, out string strTotalBytes,
                                          out string strNumSoundFiles, out string strTotalSoundBytes)
        {
            int numFilesInFolders = 0;
            long totalFileBytesInFolders = 0;
            int numSoundFilesInFolders = 0;
            long totalFileSoundBytesInFolders = 0;

            try
            {
                // Paths are Character_<id>\Animation and Character_<id>\Sound under the same data
                // folder used for character totals.
                string dirPath = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" +
                    characterID.ToString() + "\\Animation";

                string dirSoundPath = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" +
                    characterID.ToString() + "\\Sound";

                string tempPath;
                FileInfo fi;
                DirectoryInfo di;

                // check characters
                if (actionID != -1)
                {
                    // One action owns up to three files: for action 7 these are Animation\7.ani,
                    // Sound\7.wav and Sound\7_BG.wav, so the result is at most 1 animation and 2
                    // sound files; missing files are skipped.
                    tempPath = dirPath + "\\" + actionID.ToString() + ".ani";
                    fi = new FileInfo(tempPath);
                    if (fi.Exists)
                    {
                        numFilesInFolders++;
                        totalFileBytesInFolders += fi.Length;
                    }

                    tempPath = dirSoundPath + "\\" + actionID.ToString() + ".wav";
                    fi = new FileInfo(tempPath);
                    if (fi.Exists)
                    {
                        numSoundFilesInFolders++;
                        totalFileSoundBytesInFolders += fi.Length;
                    }

                    tempPath = dirSoundPath + "\\" + actionID.ToString() + "_BG.wav";
                    fi = new FileInfo(tempPath);
                    if (fi.Exists)
                    {
                        numSoundFilesInFolders++;
                        totalFileSoundBytesInFolders += fi.Length;
                    }
                }
                else
                {
                    if (actionType == -1)
                    {
                        // Whole-folder mode: every file directly inside each folder counts,
                        // whatever its extension, and subfolders are not read.
                        di = new DirectoryInfo(dirPath);

                        if (di.Exists)
                        {
                            foreach (FileInfo action in di.GetFiles())
                            {
                                numFilesInFolders++;
                                totalFileBytesInFolders += action.Length;
                            }
                        }

                        di = new DirectoryInfo(dirSoundPath);

                        if (di.Exists)
                        {
                            foreach (FileInfo sound in di.GetFiles())
                            {
                                numSoundFilesInFolders++;
                                totalFileSoundBytesInFolders += sound.Length;
                            }
                        }
                    }
                    else  // need type array and then compare if in array first
                    {
                        // Loaded only when no dataset was passed; if none is obtained, the counts
                        // stay zero.
                        if (dsCharacter == null)
                        {
                            dsCharacter = GetCharacterIndividualDataSet(characterID);
                        }

                        if (dsCharacter != null)
                        {
                            // A row qualifies when its TypeName is the name for the requested type
                            // and its GroupName equals groupName, or groupName is null. For
                            // actionType 1 with groupName null every Engaged action is counted;
                            // any other actionType value matches no row and gives zero counts.
                            foreach (DataRow drAction in dsCharacter.Tables["ActionTable"].Rows)
                            {
                                // groupName null for single node else a targeted group name
                                if ((actionType == 0 &&
                                     (string)drAction["TypeName"] == BoneAction.Type.Standard.ToString() &&
                                     ( groupName == null || groupName == (string)drAction["GroupName"] )) ||
                                    (actionType == 1 &&
                                     (string)drAction["TypeName"] == BoneAction.Type.Engaged.ToString() &&
                                     (groupName == null || groupName == (string)drAction["GroupName"] )) ||
                                    (actionType == 2 &&
                                     (string)drAction["TypeName"] == BoneAction.Type.Embeded.ToString() &&
                                     (groupName == null || groupName == (string)drAction["GroupName"] ))
                                    )
                                {
                                    // The row's ID names its files exactly as in the single-action
                                    // case above; the actionID parameter is reused to hold it.
                                    actionID = (int)drAction["ID"];

                                    tempPath = dirPath + "\\" + actionID.ToString() + ".ani";
                                    fi = new FileInfo(tempPath);
                                    if (fi.Exists)
                                    {
                                        numFilesInFolders++;
                                        totalFileBytesInFolders += fi.Length;
                                    }

                                    tempPath = dirSoundPath + "\\" + actionID.ToString() + ".wav";
                                    fi = new FileInfo(tempPath);
                                    if (fi.Exists)
                                    {
                                        numSoundFilesInFolders++;
                                        totalFileSoundBytesInFolders += fi.Length;
                                    }

                                    tempPath = dirSoundPath + "\\" + actionID.ToString() + "_BG.wav";
                                    fi = new FileInfo(tempPath);
                                    if (fi.Exists)
                                    {
                                        numSoundFilesInFolders++;
                                        totalFileSoundBytesInFolders += fi.Length;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            // Any exception is swallowed and leaves the totals counted so far. For 4 animation
            // files the text is '4   animation files'; sizes go through GetFileSizeString.
            strNumFiles = numFilesInFolders.ToString() + "   animation files";
            strTotalBytes = GetFileSizeString(totalFileBytesInFolders);
            strNumSoundFiles = numSoundFilesInFolders.ToString() + "   sound files";
            strTotalSoundBytes = GetFileSizeString(totalFileSoundBytesInFolders);
        }

        /// <summary>
        /// Reads the character ID from the dataset name as the text after the first underscore: for
        /// a name such as Character_42, IndexOf gives 9 and Substring(10, 2) gives '42', returned
        /// as 42. A null dataset returns -1; a name without an underscore uses the whole name, and
        /// non-numeric text makes Int32.Parse throw a FormatException.
        /// </summary>
        public static int GetCharacterIDFromCharacterIndividualDataSet(DataSet dsCharacter)
        {
            if (dsCharacter != null)
            {
                // get character id from dataset
                string strCharacterID = dsCharacter.DataSetName.Substring(dsCharacter.DataSetName.IndexOf('_') + 1,
                                        dsCharacter.DataSetName.Length - dsCharacter.DataSetName.IndexOf('_') - 1);

                return Int32.Parse(strCharacterID);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Compares two characters' FrameTable rows position by position and reports whether
        /// structure, names and matrices agree, together with ID and name maps from A to B for the
        /// rows that matched. All flags start true and the maps start empty; a mismatch in row
        /// count, IDs, parent IDs, the LeftHanded flag or a matrix clears one flag and returns at
        /// once, leaving the maps with only the rows before it. A name difference clears
        /// namingTheSame but the comparison goes on.
        /// </summary>
        public static void CheckIFTwoObjectHierarchyTheSame(DataSet dsCharacterA, DataSet dsCharacterB,
                                                            out bool structureTheSame, out bool namingTheSame , out bool matrixTheSame, 
                                                            out Hashtable frameIDA_frameIDB_table, out Hashtable frameNameA_frameNameB_table)
        {
            structureTheSame = true;          
            namingTheSame = true;            
            matrixTheSame = true;
            frameIDA_frameIDB_table = new Hashtable();
            frameNameA_frameNameB_table = new Hashtable();

            // Only the first CharacterMeshTable row's ObjectRadiusStatic is read for each side; a
            // table with no rows keeps the default of 1.0.
            float radiusOfFirstObject = 1.0f;
            foreach (DataRow drCharacter in dsCharacterA.Tables["CharacterMeshTable"].Rows)
            {
                radiusOfFirstObject = (float)drCharacter["ObjectRadiusStatic"];
                break;
            }

            float radiusOfSecondObject = 1.0f;
            foreach (DataRow drCharacter in dsCharacterB.Tables["CharacterMeshTable"].Rows)
            {
                radiusOfSecondObject = (float)drCharacter["ObjectRadiusStatic"];
                break;
            }

            // The matrix tolerance is the mean of the two radii: radii 2 and 4 give 3.0, and two
            // empty mesh tables give 1.0.
            float errorTolerance = 0.5f * (radiusOfFirstObject + radiusOfSecondObject);
                    
            DataTable dtFrameA = dsCharacterA.Tables["FrameTable"];
            DataTable dtFrameB = dsCharacterB.Tables["FrameTable"];

            // compare rows
            if (dtFrameA.Rows.Count != dtFrameB.Rows.Count)
            {
                // Different frame counts cannot line up row by row, so only structureTheSame is
                // cleared and the other flags stay true.
                structureTheSame = false;
                return; // break out since immediately different
            }

            for (int rowNumber = 0; rowNumber < dtFrameA.Rows.Count; rowNumber++)
            {
                // A              
                DataRow drTempA = dtFrameA.Rows[rowNumber];
                // Fields are read by unboxing, so a column whose stored type is not exactly
                // string, int, bool or float makes the cast throw; nothing in this method catches
                // it.
                string name_A = (string)drTempA["Name"];
                int frameID_A = (int)drTempA["ID"];
                int parentFrameID_A = (int)drTempA["ParentFrameID"];
                bool isRightHanded_A = (bool)drTempA["LeftHanded"];
                // All sixteen elements are overwritten, so starting from Matrix.Zero leaves no
                // earlier values.
                Matrix frameMatrix_A = Matrix.Zero;
                frameMatrix_A.M11 = (float)drTempA["MatM11"];
                frameMatrix_A.M12 = (float)drTempA["MatM12"];
                frameMatrix_A.M13 = (float)drTempA["MatM13"];
                frameMatrix_A.M14 = (float)drTempA["MatM14"];
                frameMatrix_A.M21 = (float)drTempA["MatM21"];
                frameMatrix_A.M22 = (float)drTempA["MatM22"];
                frameMatrix_A.M23 = (float)drTempA["MatM23"];
                frameMatrix_A.M24 = (float)drTempA["MatM24"];
                frameMatrix_A.M31 = (float)drTempA["MatM31"];
                frameMatrix_A.M32 = (float)drTempA["MatM32"];
                frameMatrix_A.M33 = (float)drTempA["MatM33"];
                frameMatrix_A.M34 = (float)drTempA["MatM34"];
                frameMatrix_A.M41 = (float)drTempA["MatM41"];
                frameMatrix_A.M42 = (float)drTempA["MatM42"];
                frameMatrix_A.M43 = (float)drTempA["MatM43"];
                frameMatrix_A.M44 = (float)drTempA["MatM44"];            

                // B      
                DataRow drTempB = dtFrameB.Rows[rowNumber];
                string name_B = (string)drTempB["Name"];
                int frameID_B = (int)drTempB["ID"];
                int parentFrameID_B = (int)drTempB["ParentFrameID"];
                bool isRightHanded_B = (bool)drTempB["LeftHanded"];
                Matrix frameMatrix_B = Matrix.Zero;
                frameMatrix_B.M11 = (float)drTempB["MatM11"];
                frameMatrix_B.M12 = (float)drTempB["MatM12"];
                frameMatrix_B.M13 = (float)drTempB["MatM13"];
                frameMatrix_B.M14 = (float)drTempB["MatM14"];
                frameMatrix_B.M21 = (float)drTempB["MatM21"];
                frameMatrix_B.M22 = (float)drTempB["MatM22"];
                frameMatrix_B.M23 = (float)drTempB["MatM23"];
                frameMatrix_B.M24 = (float)drTempB["MatM24"];
                frameMatrix_B.M31 = (float)drTempB["MatM31"];
                frameMatrix_B.M32 = (float)drTempB["MatM32"];
                frameMatrix_B.M33 = (float)drTempB["MatM33"];
                frameMatrix_B.M34 = (float)drTempB["MatM34"];
                frameMatrix_B.M41 = (float)drTempB["MatM41"];
                frameMatrix_B.M42 = (float)drTempB["MatM42"];
                frameMatrix_B.M43 = (float)drTempB["MatM43"];
                frameMatrix_B.M44 = (float)drTempB["MatM44"];

                // compare rows
                if (name_A != name_B)               
                {                   
                    namingTheSame = false;
                }

                // Rows are paired by position, so both the frame ID and its parent ID must match
                // at the same index.
                if (frameID_A != frameID_B || parentFrameID_A != parentFrameID_B)
                {                    
                    structureTheSame = false;
                    return; // break out since immediately different
                }

                if (isRightHanded_A != isRightHanded_B)
                {
                    matrixTheSame = false;
                    return; // break out since immediately different
                }

                // Matrix equality is decided by My3DUtil.IsTwoMatricesIdentical using the
                // tolerance derived from the radii above.
                if (!My3DUtil.IsTwoMatricesIdentical(frameMatrix_A, frameMatrix_B, errorTolerance) )
                {
                    matrixTheSame = false;
                    return; // break out since immediately different
                }

                // fill in a mapping from a to b
                frameIDA_frameIDB_table[frameID_A] = frameID_B;
                // Only rows that passed every check reach here; a repeated ID or name overwrites
                // the earlier entry in its map.
                frameNameA_frameNameB_table[name_A] = name_B;
            }
        }

        // check and rename new frame structure compared to old frame structure
        public static string CheckIFNewSkinFrameStructureCompatible(Character character, DataSet dsCharacter, bool autoRenameFrame,
                                                                    out bool nameChanged)
        {
            // Returns null when the loaded character's frames fit the dataset's FrameTable,
            // otherwise a message for the user. Frames and rows are paired by position; each must
            // have its parent at the same position on both sides and the required handedness, and
            // names must match unless autoRenameFrame is set, in which case mismatched frames are
            // renamed to the table's names and nameChanged is set.
            nameChanged = false;
            DataTable dtFrame = dsCharacter.Tables["FrameTable"];
            
            // A different count cannot pair by position, so it is rejected before any row is read.
            if (character.allFrames.Length != dtFrame.Rows.Count )
            {
                return "New skin bone structure not the same as selected object.";
            }

            for (int rowNumber = 0; rowNumber < character.allFrames.Length; rowNumber++)
            {
                FrameDerived frame = character.allFrames[rowNumber];
                // -1 stands for a frame with no parent; the same value marks a row whose
                // ParentFrameID matches no row ID, so those two cases compare as equal.
                int parentFrameRowNumber = -1;

                if (frame.parentFrame != null)
                {
                    // The parent is found by reference in allFrames, turning the parent link into
                    // a position: if frame 2's parent is allFrames[0], the position is 0.
                    for (int parentRowNumber = 0; parentRowNumber < character.allFrames.Length; parentRowNumber++)
                    {
                        if (character.allFrames[parentRowNumber] == frame.parentFrame)
                        {
                            parentFrameRowNumber = parentRowNumber;
                            break;
                        }
                    }
                }

                // get parent, check if the same, then check if name the same
                DataRow drFrame = dtFrame.Rows[rowNumber];
                int parentTableRowNumber = -1;

                // the parent frame of the data table not in my structure array
                for (int parentRow = 0; parentRow < dtFrame.Rows.Count; parentRow++)
                {
                    // The row's parent is found by ID and likewise turned into a position, so the
                    // hierarchies are compared by shape rather than by ID values: if row 2's
                    // ParentFrameID equals the ID of row 0, the position is 0 and matches the
                    // example above.
                    if ((int)dtFrame.Rows[parentRow]["ID"] == (int)(drFrame["ParentFrameID"]))
                    {
                        parentTableRowNumber = parentRow;
                        break;
                    }
                }

                // The frame's isRightHanded must differ from the row's LeftHanded value; equal
                // values are reported as a structural mismatch, like a differing parent position.
                if (parentFrameRowNumber != parentTableRowNumber ||
                    frame.isRightHanded == (bool)drFrame["LeftHanded"] )
                {
                    return "New skin bone structure not the same as selected object.";
                }
                else if (!autoRenameFrame && frame.Name != (string)drFrame["Name"])
                {
                    // Without auto-rename, the first frame whose name differs from its row's name
                    // stops the check with this message.
                    return "New skin bone namings not the same as the selected object.\r\nBone with name '" +
                            frame.Name + "' can not be found in the selected object.";
                }
            }

            // rename frame
            if (autoRenameFrame)
            {
                // Renaming runs only after every frame passed the checks above, so a rejected
                // structure leaves all names untouched. Each frame whose name differs takes its
                // row's name through Character.RenameFrame, and nameChanged reports whether any
                // did.
                for (int rowNumber = 0; rowNumber < character.allFrames.Length; rowNumber++)
                {
                    FrameDerived frame = character.allFrames[rowNumber];
                    DataRow drFrame = dtFrame.Rows[rowNumber];

                    if (frame.Name != (string)drFrame["Name"])
                    {
                        nameChanged = true;
                        Character.RenameFrame(character, frame, (string)drFrame["Name"]);
                    }
                }
            }

            // A null message signals compatibility; callers tell success from failure by checking
            // for null.
            return null;
        }
    }
}
