using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using LanlaNor.FileManagerTwoPointOne;

namespace LanlaNor.AnimationDesign
{
    public partial class AnimationStorer
    {
        //original way to recreate a cmo from the database. takes in all the different strings and uses them
        //this way is useful when you have the cmo selected in some sort of editor and you want to update the character in the scene
        //without first deleting it and then re-importing it
        public static BaseCharacterHolder CreateCharacterHolderFromFile(BaseGraphicWindow graphicWindow, int characterID, bool exporting, bool trimSkinFramesOnExporting,
            bool exportingToX, bool exportTexture, out CharacterMediaFile mf, bool retrieveMF)
        {
            // Assigned before the try so the out parameter is set even when an exception sends us
            // down the null-return path.
            mf = null;

            try
            {
                String CMOName;
                CharacterSourceFile cSourceF;

                DataTable frameTable;
                string characterGuid;

                RetrieveModelCreationInfo(characterID, retrieveMF, out CMOName, out cSourceF, out mf, out frameTable, out characterGuid);

                //create the CHAracter holder, duh ;)
                BaseCharacterHolder cHolder = new BaseCharacterHolder();
                // The export flags are set before InitializeCharacterHolder, so that call already
                // sees them.
                cHolder.exporting = exporting;
                cHolder.trimSkinFramesOnExporting = trimSkinFramesOnExporting;
                cHolder.exportingToXNew = exportingToX;
                cHolder.exportTexture = exportTexture;
                InitializeCharacterHolder(graphicWindow, cHolder, CMOName, cSourceF, mf, frameTable, characterID);
                // This runs after initialization, so whatever radius InitializeCharacterHolder set
                // is replaced by the static radius.
                cHolder.CharacterObject.objectRadius = cHolder.CharacterObject.objectRadiusStatic; //turns out making it dynamic wasnt so great after all
                cHolder.characterID = characterID;
                cHolder.meshID = AnimationStorer.maxNameLength;
                //jsut a best practice to be able to relink the characterholder if we have to for some reason
                cHolder.CharacterObject.characterGuid = characterGuid;
                // Every non-finite component is zeroed one at a time, so a position of (NaN, 2,
                // +Inf) becomes (0, 2, 0). Finite values are never touched.
                foreach (BaseComponent c in cHolder.components)
                {
                    foreach (BaseVertex v in c.vertices)
                    {
                        // IsInfinity catches both positive and negative infinity, and IsNaN
                        // catches the rest.
                        if (float.IsInfinity(v.vPos.X) || float.IsNaN(v.vPos.X))
                        {
                            v.vPos.X = (float)0;
                        }
                        if (float.IsInfinity(v.vPos.Y) || float.IsNaN(v.vPos.Y))
                        {
                            v.vPos.Y = (float)0;
                        }
                        if (float.IsInfinity(v.vPos.Z) || float.IsNaN(v.vPos.Z))
                        {
                            v.vPos.Z = (float)0;
                        }
                        // Each smooth group keeps its own normal, so all of them are cleaned, not
                        // just the first.
                        foreach (VertexSmoothGroup sG in v.smoothGroups)
                        {
                            if (float.IsInfinity(sG.normal.X) || float.IsNaN(sG.normal.X))
                            {
                                sG.normal.X = (float)0;
                            }
                            if (float.IsInfinity(sG.normal.Y) || float.IsNaN(sG.normal.Y))
                            {
                                sG.normal.Y = (float)0;
                            }
                            if (float.IsInfinity(sG.normal.Z) || float.IsNaN(sG.normal.Z))
                            {
                                sG.normal.Z = (float)0;
                            }
                        }
                        // Texture coordinates live on the attaching groups, and u and v are
                        // checked separately.
                        foreach (VertexAttachingGroup aG in v.attachingGroups)
                        {
                            if (float.IsInfinity(aG.u) || float.IsNaN(aG.u))
                            {
                                aG.u = (float)0;
                            }
                            if (float.IsInfinity(aG.v) || float.IsNaN(aG.v))
                            {
                                aG.v = (float)0;
                            }
                        }
                    }
                }
                return cHolder;
            }
            catch (Exception X)
            {
                // Any failure while loading or building ends in a null return. The exception text
                // is only shown when debugging is on.
                if (AbstractGraphicWindow.DebugingStatic) { MessageBox.Show(X.ToString()); }
                return null;
            }
        }

        /// <summary>
        /// Builds one FrameDerived per row, keeping the table's row order, links each to its parent
        /// and then resolves mirror partners by name.
        /// </summary>
        public static FrameDerived[] BuildFramesFromeFrameTable(DataTable frameTable, Character character)
        {
            // These three lists stay index-aligned: entry i in each belongs to row i of the table.
            ArrayList arrayHolder = new ArrayList(); //to hold each frame derived that we create - the corresponding row in the framelist is a char and its' ID, which we store next
            ArrayList keeperIDs = new ArrayList(); //the corresponding record in the frame table, simply a char and its' id
            ArrayList symmCPartNames = new ArrayList(); //the corresponding record in the frame table, simply the a char and its' IDNameOfSymmetryCounterpart
            FrameDerived fDer;

            foreach (DataRow r in frameTable.Rows)
            {
                fDer = new FrameDerived();
                arrayHolder.Add(fDer);
                keeperIDs.Add((int)r["ID"]);
                // SymmetryCounterPartFrameName is the only column allowed to be DBNull. Every
                // other cast below throws if its column is null or has a different type.
                symmCPartNames.Add(r["SymmetryCounterPartFrameName"] != DBNull.Value ? (string)r["SymmetryCounterPartFrameName"] : null);
                fDer.character = character;
                fDer.Name = (string)r["Name"];
                fDer.isIKEndBone = (bool)r["IsIKEndBone"];
                fDer.freshScale = (float)r["Scale"];
                fDer.freshScaleLength = (float)r["ScaleLength"];

                //matrix
                Matrix frmTransMat = Matrix.Identity;
                frmTransMat.M11 = (float)r["MatM11"];
                frmTransMat.M12 = (float)r["MatM12"];
                frmTransMat.M13 = (float)r["MatM13"];
                frmTransMat.M14 = (float)r["MatM14"];

                frmTransMat.M21 = (float)r["MatM21"];
                frmTransMat.M22 = (float)r["MatM22"];
                frmTransMat.M23 = (float)r["MatM23"];
                frmTransMat.M24 = (float)r["MatM24"];

                frmTransMat.M31 = (float)r["MatM31"];
                frmTransMat.M32 = (float)r["MatM32"];
                frmTransMat.M33 = (float)r["MatM33"];
                frmTransMat.M34 = (float)r["MatM34"];

                frmTransMat.M41 = (float)r["MatM41"];
                frmTransMat.M42 = (float)r["MatM42"];
                frmTransMat.M43 = (float)r["MatM43"];
                frmTransMat.M44 = (float)r["MatM44"];

                // The previous and current transforms start out as the same stored matrix.
                fDer.TransformMatrixPrev = frmTransMat;

                fDer.TransformationMatrix = frmTransMat;

                fDer.designPurposeProperies = new FrameDerived.DesignPurposeProperies(fDer);

                fDer.designPurposeProperies.followParentRotateRate.X = (float)r["FPRRX"];
                fDer.designPurposeProperies.followParentRotateRate.Y = (float)r["FPRRY"];
                fDer.designPurposeProperies.followParentRotateRate.Z = (float)r["FPRRZ"];

                fDer.designPurposeProperies.followParentMoveRate.X = (float)r["FPMRX"];
                fDer.designPurposeProperies.followParentMoveRate.Y = (float)r["FPMRY"];
                fDer.designPurposeProperies.followParentMoveRate.Z = (float)r["FPMRZ"];

                fDer.designPurposeProperies.isSymmetryCenterFrame = (bool)r["IsSymmetryCenterFrame"];
                fDer.designPurposeProperies.mirrorAxisIsZ = (bool)r["MirrorAxisIsZ"];
                fDer.designPurposeProperies.isLeftSide = (bool)r["IsLeftSide"];
                int parentFrameID = (int)r["ParentFrameID"];

                // Only frames already created are searched, so a child is linked only if its
                // parent's row comes earlier in the table. The new frame is in the list too, so a
                // row whose ParentFrameID equals its own ID is appended to itself. With duplicate
                // IDs, the child is appended to every match.
                for (int i = 0; i < arrayHolder.Count; i++)
                {
                    if ((int)keeperIDs[i] == parentFrameID)
                    {
                        //if we find one we create the connection
                        FrameDerived.AppendChild((FrameDerived)arrayHolder[i], fDer);
                    }//if we find the parent
                }//loop thrue keepers id's
            }//loop thrue datatable

            //now, use the symCPartNames and set the symmCounterparts
            for (int j = 0; j < symmCPartNames.Count; j++)
            {
                // This pass runs after all rows are built, so a counterpart can appear before or
                // after its frame in the table.
                if (symmCPartNames[j] != null)
                {
                    FrameDerived curFrame = (FrameDerived)arrayHolder[j];
                    string symmCounterName = (string)symmCPartNames[j];
                    foreach (FrameDerived f in arrayHolder)
                    {
                        // The first frame with a matching name wins, and a frame is never its own
                        // counterpart. If no name matches, the counterpart stays unset.
                        if (f.Name == symmCounterName && f != curFrame)
                        {
                            curFrame.designPurposeProperies.symmetryCounterPartFrame = f;
                            break;
                        }
                    }
                }
            }

            // The copy keeps row order, so frameArray[j] is the frame built from row j.
            FrameDerived[] frameArray = new FrameDerived[arrayHolder.Count];
            for (int j = 0; j < frameArray.Length; j++)
            {
                frameArray[j] = (FrameDerived)arrayHolder[j];
            }

            return frameArray;
        }
    }
}
