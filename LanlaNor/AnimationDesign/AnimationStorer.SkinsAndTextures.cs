/*
 * Rebuilds DirectSound effect chains from a table, swaps a character's mesh for another one,
 * prunes stale texture-animation keys, and loads, creates and clones textures for characters and
 * skin materials. Most lookups follow the same chain: a CharacterTable row, matched by GUID or by
 * studio, project, group and name, gives a character ID. GetCharacterIndividualDataSet then loads
 * that character's own data set, and a CharacterMeshTable row, matched by GUID or Description,
 * gives a mesh ID. GetCharacterIndividualMeshFolderPath(characterID, meshID) is then read through
 * CharacterSourceClerk. Shared state is the window's textureContainers list and the SkinMaterial
 * fields textureBundle, fileNameOnMachine, fileNameOnSource and fileNameOnObject. Many methods
 * discard exceptions and report failure through null or -1.
 */
using System;
using System.Data;
using System.Collections;
using System.IO;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using LanlaNor.FileManagerTwoPointOne;
using Microsoft.DirectX.DirectSound;
using System.Windows.Forms;
namespace LanlaNor.AnimationDesign
{
    public partial class AnimationStorer
    {
        /// <summary>
        /// Turns the rows of the table whose BackGround flag equals backGround into EffectInfo
        /// entries in arEffectInfos, then hands that list to SoundManager.TransPlantEffect for the
        /// buffer. A single table can therefore hold effects for both the background and the
        /// foreground sound, and each call picks one of the two sets.
        /// </summary>
        static void SetSoundEffectFromDataSet(
            SoundEffectTable table, bool backGround,
            SecondaryBuffer secondaryBuffer, ArrayList arEffectInfos)
        {
            // With no rows, the method returns before clearing the list or calling
            // TransPlantEffect, so the list and the buffer keep whatever they held before.
            if (table.rows == null)
                return;
            // The caller's list is emptied first, so after the call it holds only the entries
            // built from this table.
            arEffectInfos.Clear();
            // Matching rows are added in table order.
            for (int i = 0; i < table.rows.Length; i++)
            {
                SoundEffectTableRow row = (SoundEffectTableRow)table.rows[i];
                // A new description and EffectInfo are made for every row, so no two list entries
                // share these objects.
                EffectDescription description = new EffectDescription();
                EffectInfo effectInfo = new EffectInfo();
                if (row.BackGround == backGround)
                {
                    // EfftectType picks the effect: 0 chorus, 1 compressor, 2 distortion, 3 echo,
                    // 4 flanger, 5 gargle, 6 parametric EQ, 7 waves reverb. The generic columns
                    // Value0 onward are mapped by position to that effect's settings. For example,
                    // a type 6 row sets Center from Value0, Bandwidth from Value1 and Gain from
                    // Value2.
                    if (row.EfftectType == 0)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardChorusGuid;
                        effectInfo.EffectSettings = new EffectsChorus
                          {
                              WetDryMix = (float)row.Value0,
                              Frequency = (float)row.Value1,
                              Feedback = (float)row.Value2,
                              Depth = (float)row.Value3,
                              Delay = (float)row.Value4,
                              Waveform = row.Value5,
                              Phase = row.Value6
                          };
                    }
                    else if (row.EfftectType == 1)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardCompressorGuid;
                        effectInfo.EffectSettings = new EffectsCompressor
                        {
                            Gain = (float)row.Value0,
                            Attack = (float)row.Value1,
                            Release = (float)row.Value2,
                            Threshold = (float)row.Value3,
                            Ratio = (float)row.Value4,
                            Predelay = (float)row.Value5
                        };
                    }
                    else if (row.EfftectType == 2)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardDistortionGuid;
                        effectInfo.EffectSettings = new EffectsDistortion
                        {
                            Gain = (float)row.Value0,
                            Edge = (float)row.Value1,
                            PostEqCenterFrequency = (float)row.Value2,
                            PostEqBandwidth = (float)row.Value3,
                            PreLowpassCutoff = (float)row.Value4
                        };
                    }
                    else if (row.EfftectType == 3)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardEchoGuid;
                        effectInfo.EffectSettings = new EffectsEcho
                        {
                            WetDryMix = (float)row.Value0,
                            Feedback = (float)row.Value1,
                            LeftDelay = (float)row.Value2,
                            RightDelay = (float)row.Value3,
                            PanDelay = row.Value4
                        };
                    }
                    else if (row.EfftectType == 4)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardFlangerGuid;
                        effectInfo.EffectSettings = new EffectsFlanger
                         {

                             WetDryMix = (float)row.Value0,
                             Depth = (float)row.Value1,
                             Feedback = (float)row.Value2,
                             Frequency = (float)row.Value3,
                             Delay = (float)row.Value4,
                             Waveform = row.Value5,
                             Phase = row.Value6
                         };
                    }
                    else if (row.EfftectType == 5)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardGargleGuid;
                        // Gargle reads only Value0 and Value5 and skips the columns in between.
                        effectInfo.EffectSettings = new EffectsGargle
                        {
                            RateHz = row.Value0,
                            WaveShape = row.Value5
                        };
                    }
                    else if (row.EfftectType == 6)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardParamEqGuid;
                        effectInfo.EffectSettings = new EffectsParamEq
                        {
                            Center = (float)row.Value0,
                            Bandwidth = (float)row.Value1,
                            Gain = (float)row.Value2
                        };
                    }
                    else if (row.EfftectType == 7)
                    {
                        description.GuidEffectClass = DSoundHelper.StandardWavesReverbGuid;
                        effectInfo.EffectSettings = new EffectsWavesReverb
                         {
                             InGain = (float)row.Value0,
                             ReverbMix = (float)row.Value1,
                             ReverbTime = (float)row.Value2,
                             HighFrequencyRtRatio = (float)row.Value3
                         };
                    }
                    // The description is attached only after the effect type has set its GUID.
                    effectInfo.description = description;
                    arEffectInfos.Add(effectInfo);
                }
            }
            // The same list is passed as both arguments.
            SoundManager.TransPlantEffect(arEffectInfos, arEffectInfos, secondaryBuffer);
        }
        /// <summary>
        /// Finds the mesh rows in the character's current data set whose GUID equals newMeshGuid
        /// and calls the full overload with the same character ID, the matching mesh ID and
        /// isForAnimationDesign set to false. If the character or the GUID is null, nothing
        /// happens.
        /// </summary>
        public static void ChangeCharacterSkin(
            Character character,
            string newMeshGuid,
            float meshPaletteEntriesModifier,
            BaseGraphicWindow graphicWindow)
        {
            if (character != null && newMeshGuid != null)
            {
                DataSet dsCharacter = GetCharacterIndividualDataSet(character.characterID);
                foreach (DataRow drMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
                {
                    // The GUID match is an exact, case-sensitive string comparison.
                    if ((string)drMesh["GUID"] == newMeshGuid)
                    {
                        // The loop does not break, so every row carrying this GUID leads to its
                        // own call.
                        ChangeCharacterSkin(character,
                            character.characterID, (int)drMesh["ID"],meshPaletteEntriesModifier, graphicWindow, false);
                    }
                }
            }
        }
        /// <summary>
        /// Replaces the character's skin with the character built for newCharacterID and newMeshID.
        /// The new character is kept only if it initialises, or is backed by an already loaded one,
        /// and if its frame structure is compatible with the current one. Any exception along the
        /// way is discarded, so the caller gets no signal that the change failed.
        /// </summary>
        public static void ChangeCharacterSkin(
            Character character,
            int newCharacterID,
            int newMeshID,
            float meshPaletteEntriesModifier,
            BaseGraphicWindow graphicWindow,
            bool isForAnimationDesign)
        {
            // The method proceeds only when something would change. A different character ID or
            // mesh ID always qualifies. A different palette modifier counts only for a
            // StandardCharacter. For example, a StandardCharacter with modifier 1.0 asked for 0.5
            // with the same IDs is rebuilt, while any other character type with the same IDs is
            // left alone. Passing -1 also counts as a different modifier unless the current one is
            // -1.
            if (newCharacterID != character.characterID ||
                newMeshID != character.meshID ||
                (character is StandardCharacter
                && meshPaletteEntriesModifier != character.meshPaletteEntriesModifier))
            {
                // A mesh ID of -1 means there is no mesh to switch to, and the call does nothing.
                if (newMeshID != -1)
                {
                    DataSet dsCharacter = GetCharacterIndividualDataSet(newCharacterID);
                    if (dsCharacter != null)
                    {
                        try
                        {
                            // Looks up an already loaded character of the same generic type in the
                            // character's window so that CreateCharacter can build on it rather
                            // than load from scratch.
                            Character existingCharacter = character.graphicWindow
                                .FindSameGenericTypeCharacter(
                                 newCharacterID, newMeshID, meshPaletteEntriesModifier, null);
                            Character newCharacter = CreateCharacter(null, existingCharacter, newCharacterID, newMeshID, graphicWindow, dsCharacter);

                            // Both flags are set on the new character before it is initialised.
                            newCharacter.IsInDesignMode = isForAnimationDesign;
                            newCharacter.isSkinChangingCharacter = true;
                            // A modifier of -1 means the current character's modifier is kept.
                            if (meshPaletteEntriesModifier != -1)
                            {
                                newCharacter.meshPaletteEntriesModifier = meshPaletteEntriesModifier;
                            }
                            else
                            {
                                newCharacter.meshPaletteEntriesModifier = character.meshPaletteEntriesModifier;
                            }
                            // Because || short-circuits, InitializeCharacter runs only when no
                            // existing character was found. If it returns false, no swap happens.
                            if (existingCharacter != null || newCharacter.InitializeCharacter(graphicWindow.device))
                            {
                                // The swap happens only when the new skin's frame structure fits
                                // the current character. Otherwise the new character is simply not
                                // used.
                                if (CheckIFNewSkinFrameStructureCompatible(character, newCharacter))
                                {
                                    character.ChangeCharacterSkin(newCharacter);
                                }

                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// Removes each key of the bone action's texture animation object that no longer names a
        /// mesh of the character. Keys are compared with the GUID column of CharacterMeshTable. For
        /// example, keys {A, B} with mesh GUIDs {A} leave only A.
        /// </summary>
        public static void RemoveOrhpanedAniTexture(Character character, DataSet dsCharacter)
        {
            // Characters without a bone action or texture animation object are left as they are.
            if (character.boneAction != null && character.boneAction.textureAnimationObject != null)
            {
                ArrayList al = TextureAnimationObject.GetKeys(character.boneAction.textureAnimationObject);
                // When GetKeys returns null or an empty list, there is nothing to check and no
                // data set is loaded.
                if (al != null && al.Count > 0)
                {
                    // The caller may pass a data set it already holds. Null makes the method load
                    // the character's own data set.
                    if (dsCharacter == null)
                    {
                        dsCharacter = GetCharacterIndividualDataSet(character.characterID);
                    }
                    if (dsCharacter != null)
                    {

                        foreach (string key in al)
                        {
                            bool isFound = false;
                            // This looks up the table named "CharacterMeshTable", like the other
                            // lookups in this file.
                            foreach (DataRow dr in dsCharacter.Tables["CharacterMeshTable"].Rows)
                            {
                                // The match is exact and case-sensitive. The inner loop stops at
                                // the first matching mesh.
                                if ((string)dr["GUID"] == key)
                                {
                                    isFound = true;
                                    break;
                                }
                            }
                            if (!isFound)
                            {
                                // Only keys with no matching mesh row are removed.
                                character.boneAction.textureAnimationObject.Remove(key);
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Resolves a character by studio, project, group and character name, then a mesh by its
        /// Description, and returns the bytes that GetSoundFile reads for that pair. It returns
        /// null when the character or the mesh is not found.
        /// </summary>
        public static byte[] GetSounFile(DataSet dsCharacterList,
            string studioName, string projectName, string groupName, string characterName, string meshName)
        {
            // Callers may pass a character list they already loaded. Null makes the method load it
            // here.
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }
            DataSet dsCharacter = null;
            int characterID = -1;
            // The first row matching all four names wins. Later duplicates are ignored.
            foreach (DataRow drChar in dsCharacterList.Tables["CharacterTable"].Rows)
            {
                if ((string)drChar["StudioName"] == studioName &&
                    (string)drChar["ProjectName"] == projectName &&
                    (string)drChar["GroupName"] == groupName &&
                    (string)drChar["Name"] == characterName)
                {
                    characterID = (int)drChar["ID"];
                    dsCharacter = GetCharacterIndividualDataSet(characterID);
                    break;
                }
            }
            if (dsCharacter != null)
            {
                return GetSoundFile(dsCharacter, characterID, meshName, null);
            }
            return null;

        }
        /// <summary>
        /// The GUID variant of the lookup above. It finds the character by CharacterTable GUID,
        /// then the mesh by its GUID, and returns null if either is missing.
        /// </summary>
        public static byte[] GetSounFile(DataSet dsCharacterList, string characterGuid, string meshGuid)
        {
            if (dsCharacterList == null)
            {
                dsCharacterList = GetCharacterListDataSet();
            }
            DataSet dsCharacter = null;
            int characterID = -1;
            foreach (DataRow drChar in dsCharacterList.Tables["CharacterTable"].Rows)
            {
                // Only the first row with this GUID is used.
                if ((string)drChar["GUID"] == characterGuid)
                {
                    characterID = (int)drChar["ID"];
                    dsCharacter = GetCharacterIndividualDataSet(characterID);
                    break;
                }
            }
            if (dsCharacter != null)
            {
                return GetSoundFile(dsCharacter, characterID, null, meshGuid);
            }
            return null;
        }
        /// <summary>
        /// Resolves a mesh ID inside the character's data set by Description when meshName is
        /// given, and otherwise by GUID. A non-null meshName causes meshGuid to be ignored. If both
        /// are null, no row matches and the result is null.
        /// </summary>
        static byte[] GetSoundFile(DataSet dsCharacter, int characterID, string meshName, string meshGuid)
        {
            int meshID = -1;
            foreach (DataRow drMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
            {
                if (meshName != null)
                {
                    if ((string)drMesh["Description"] == meshName)
                    {
                        meshID = (int)drMesh["ID"];
                        break;
                    }
                }
                else if (meshGuid != null)
                {
                    if ((string)drMesh["GUID"] == meshGuid)
                    {
                        meshID = (int)drMesh["ID"];
                        break;
                    }
                }
            }
            // -1 means no mesh matched, so nothing is read.
            if (meshID != -1)
            {
                return GetSoundFile(characterID, meshID);
            }
            return null;
        }
        /// <summary>
        /// Returns what CharacterSourceClerk.Read gives for the mesh's folder path. Any exception
        /// during the read is discarded and yields null.
        /// </summary>
        public static byte[] GetSoundFile(int characterID, int meshID)
        {
            try
            {
                return CharacterSourceClerk.Read(GetCharacterIndividualMeshFolderPath(characterID, meshID));
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns the texture container in the window whose character GUID matches, creating and
        /// registering one when none exists. It also makes sure the container has one texture pack
        /// per mesh row of that character. Any exception gives null.
        /// </summary>
        public static TextureContainerCharacter FindTextureContainer(
            AbstractGraphicWindow graphicWindow,
            string textureContainerGuid, DataSet dsCharacterList)
        {
            try
            {
                if (dsCharacterList == null)
                {
                    dsCharacterList = GetCharacterListDataSet();
                }
                if (dsCharacterList != null)
                {
                    DataSet dsCharacter = null;
                    int characterID = -1;
                    // This loop does not break, so if several rows share the GUID, the last one
                    // decides the character ID. A GUID with no row leaves dsCharacter null and the
                    // method returns null.
                    foreach (DataRow drChar in dsCharacterList.Tables["CharacterTable"].Rows)
                    {
                        if ((string)drChar["GUID"] == textureContainerGuid)
                        {
                            characterID = (int)drChar["ID"];
                            dsCharacter = GetCharacterIndividualDataSet(characterID);
                        }
                    }
                    if (dsCharacter != null)
                    {
                        TextureContainerCharacter txContainer = null;
                        bool IsExisting = false;
                        // Again there is no break: the last container with this GUID is the one
                        // used.
                        foreach (TextureContainerCharacter tx in graphicWindow.textureContainers)
                        {
                            if (((Character)tx).characterGuid == textureContainerGuid)
                            {
                                txContainer = tx;
                                IsExisting = true;
                            }
                        }
                        if (txContainer == null)   //this container does not exist so create a default one
                        {
                         // A new container is created with mesh ID -1 and carries no packs of its
                         // own until the rebuild below.
                         txContainer = new TextureContainerCharacter(characterID, -1, null, false, null, null, null, textureContainerGuid, false, null, null, graphicWindow, false, false);
                        }

                        // Packs are rebuilt only when the container has fewer packs than the
                        // character has meshes. For example, packs {A} and mesh rows {A, B} gives
                        // 1 < 2, so the list becomes [A reused, B read from storage]. Packs are
                        // then ordered like the mesh rows, and a pack whose GUID matches no mesh
                        // row is left out of the new list.
                        if (txContainer.texturePacks.Count < dsCharacter.Tables["CharacterMeshTable"].Rows.Count)
                        {
                            ArrayList newTexturePacks = new ArrayList();
                            foreach (DataRow drMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
                            {
                                int meshID = (int)drMesh["ID"];
                                string meshGuid = (string)drMesh["GUID"];
                                TextureContainerCharacter.TexturePack txPack = null;
                                foreach (TextureContainerCharacter.TexturePack pack in txContainer.texturePacks)
                                {
                                    if (pack.meshGuid == meshGuid)
                                    {
                                        txPack = pack;
                                    }
                                }
                                // Only meshes without an existing pack are read from storage.
                                if (txPack == null)
                                {
                                    MemoryStream actualStream; ArrayList extensions, fileStreams, embeddedFlags;
                                    CharacterSourceClerk.Read(GetCharacterIndividualMeshFolderPath(characterID, meshID),
                                           out actualStream, out extensions, out fileStreams, out embeddedFlags);
                                    // The first file stream is used as the pack's bitmap source,
                                    // and it is null if the mesh folder has none.
                                    MemoryStream xBitMapStream = (fileStreams != null && fileStreams.Count > 0) ? (MemoryStream)fileStreams[0] : null;

                                    // embeddedFlags[0] is taken as the flag for that first stream.
                                    // If reading fails here, the outer catch returns null.
                                    txPack = new TextureContainerCharacter.TexturePack(txContainer, meshGuid, (bool)embeddedFlags[0], xBitMapStream, false);
                                }
                                newTexturePacks.Add(txPack);
                            }
                            txContainer.texturePacks = newTexturePacks;
                        }
                        // Only a container created by this call is added, so later calls find and
                        // reuse it instead of creating another one.
                        if (IsExisting == false)
                        {
                            graphicWindow.textureContainers.Add(txContainer);
                        }
                        return txContainer;

                    }
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Finds or creates the texture pack for one mesh of one character in the window. There are
        /// three outcomes: the container and the pack both exist; the container exists but the pack
        /// is added to it; or neither exists and a new container is built holding the new pack. The
        /// out flags tell the caller which case occurred. txPack is null when the IDs cannot be
        /// resolved or reading fails.
        /// </summary>
        public static void FindTexturePack(AbstractGraphicWindow graphicWindow, bool isFlameStyle, bool hasAlpha, string characterGuid, string meshGuid, int characterID, int meshID, out TextureContainerCharacter.TexturePack txPack, out bool isNewTxPack, out bool isNewTxContainer, DataSet dsCharacterList)
        {
            txPack = null;
            bool isFoundTexture = false;
            TextureContainerCharacter txContainer = null;
            // Only the first container with a matching character GUID is considered.
            foreach (TextureContainerCharacter tx in graphicWindow.textureContainers)
            {
                if (((Character)tx).characterGuid == characterGuid)
                {
                    txContainer = tx;
                    txPack = tx.GetTexturePack(meshGuid);
                    
                    // isFoundTexture becomes true only if the pack already has a texture for the
                    // requested style.
                    if (txPack != null && txPack.GetTexture(isFlameStyle) != null)
                    {
                        isFoundTexture = true;
                    }
                    break;
                }
            }
            if (txContainer != null)
            {
                isNewTxContainer = false;
                if (txPack != null)
                {
                    isNewTxPack = false;
                    if (isFoundTexture == false)
                    {
                        // Called only when the pack exists but lacks a texture for the requested
                        // style.
                        txPack.GetAlphaedTexture();  
                    }
                }
                else
                {
                    // The flag is set before any loading, so it stays true even if the pack cannot
                    // be created and txPack ends up null.
                    isNewTxPack = true;

                    try
                    {
                        // IDs are resolved from the GUIDs only when characterID is -1. A caller
                        // that passes a real character ID must also pass a real mesh ID, or the
                        // check below skips the read. For example, a GUID found with ID 7 and a
                        // mesh GUID found with ID 3 lead to reading the folder of (7, 3).
                        if (characterID == -1)
                        {
                            if (dsCharacterList == null)
                            {
                                dsCharacterList = GetCharacterListDataSet();
                            }

                            foreach (DataRow drChar in dsCharacterList.Tables["CharacterTable"].Rows)
                            {

                                if ((string)drChar["GUID"] == characterGuid)
                                {
                                    characterID = (int)drChar["ID"];
                                    DataSet dsCharacter = GetCharacterIndividualDataSet(characterID);
                                    foreach (DataRow drMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
                                    {
                                        if ((string)drMesh["GUID"] == meshGuid)
                                        {
                                            meshID = (int)drMesh["ID"];
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        // Both IDs must be known before the mesh folder is read. Otherwise txPack
                        // stays null.
                        if ((characterID != -1) && (meshID != -1))
                        {
                            MemoryStream actualStream; ArrayList extensions, fileStreams, embeddedFlags;
                            CharacterSourceClerk.Read(GetCharacterIndividualMeshFolderPath(characterID, meshID),
                                   out actualStream, out extensions, out fileStreams, out embeddedFlags);
                            MemoryStream xBitMapStream = (fileStreams != null && fileStreams.Count > 0) ? (MemoryStream)fileStreams[0] : null;
                            txPack = txContainer.AddTexturePack(meshGuid, (bool)embeddedFlags[0], xBitMapStream, !isFlameStyle);
                        }
                    }
                    catch
                    {
                    }
                }

                // Returning here keeps the code from reaching the branch that creates a container.
                return;
            }
            else
            {
                // Both flags are set up front, so they stay true even when nothing could be
                // created.
                isNewTxContainer = true;
                isNewTxPack = true;
                try
                {
                    if (characterID == -1)
                    {
                        if (dsCharacterList == null)
                        {
                            dsCharacterList = GetCharacterListDataSet();
                        }

                        foreach (DataRow drChar in dsCharacterList.Tables["CharacterTable"].Rows)
                        {
                            if ((string)drChar["GUID"] == characterGuid)
                            {
                                characterID = (int)drChar["ID"];
                                DataSet dsCharacter = GetCharacterIndividualDataSet(characterID);
                                foreach (DataRow drMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
                                {
                                    if ((string)drMesh["GUID"] == meshGuid)
                                    {
                                        meshID = (int)drMesh["ID"];
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    // A new container is made only once both IDs have resolved, so a failed lookup
                    // leaves txContainer and txPack null.
                    if ((characterID != -1) && (meshID != -1))
                    {
                        txContainer = new TextureContainerCharacter(characterID, meshID, null, false, null, null, null,
                            characterGuid, false, null,  null, graphicWindow, false, false);
                        MemoryStream actualStream; ArrayList extensions, fileStreams, embeddedFlags;
                        CharacterSourceClerk.Read(GetCharacterIndividualMeshFolderPath(characterID, meshID),
                               out actualStream, out extensions, out fileStreams, out embeddedFlags);
                        MemoryStream xBitMapStream = (fileStreams != null && fileStreams.Count > 0) ? (MemoryStream)fileStreams[0] : null;
                        // The new container is returned only through txPack, and isNewTxContainer
                        // reports that no container with this GUID was in the list when the search
                        // ran.
                        txPack = txContainer.AddTexturePack(meshGuid, (bool)embeddedFlags[0], xBitMapStream, !isFlameStyle);
                    }

                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns the first file stream stored in the mesh's folder. The result is null when
        /// either ID is -1, when the folder has no streams, or when reading throws.
        /// </summary>
        public static MemoryStream GetImageFileStream(int characterID, int meshID)
        {
            try
            {
                if ((characterID != -1) && (meshID != -1))
                {
                    string folderPath = GetCharacterIndividualMeshFolderPath(characterID, meshID);
                    MemoryStream actualStream; ArrayList extensions, fileStreams, embeddedFlags;
                    CharacterSourceClerk.Read(folderPath,
                           out actualStream, out extensions, out fileStreams, out embeddedFlags);
                    return (fileStreams != null && fileStreams.Count > 0) ? (MemoryStream)fileStreams[0] : null;
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Rebuilds skinMaterial.textureBundle. A file path on the machine is preferred. Otherwise
        /// the material's source file name is looked up among the character's texture files. If
        /// neither name is set, the bundle ends up null.
        /// </summary>
        public static void CreateSkinMaterialTextureBundle(
            SkinMaterial skinMaterial, BaseCharacterHolder character, AbstractGraphicWindow graphicWindow)
        {
            // The old bundle is disposed before it is replaced, so its device textures are not
            // left alive.
            if (skinMaterial.textureBundle != null)
            {
                skinMaterial.textureBundle.Dispose();
                skinMaterial.textureBundle = null;
            }
            if (skinMaterial.fileNameOnMachine != null)
            {
                DeviceTextureBundle textureBundle = AnimationStorer.CreateDeviceTextureBundle(graphicWindow, skinMaterial.fileNameOnMachine);
                skinMaterial.textureBundle = textureBundle;
                if (textureBundle == null)
                {
                    // A path that failed to load is cleared, so later calls do not try it again.
                    skinMaterial.fileNameOnMachine = null;
                }
            }
            else if (skinMaterial.fileNameOnSource != null)
            {
                int characterID = skinMaterial.characterID;
                int meshID = skinMaterial.meshID;
                // Only characterID is tested. When it is -1, the character's mesh ID is used as
                // well, even if the material has its own.
                if (skinMaterial.characterID == -1)
                {
                    characterID = character.characterID;
                    meshID = character.meshID;
                }
                ArrayList fileNames, fileBytes, extensions;
                // Fetches the names and bytes of all texture files of that mesh. The bundle is
                // built from the first file whose name equals fileNameOnSource. If no name
                // matches, the bundle stays null.
                AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(characterID, meshID, out fileNames, out fileBytes, out extensions);
                if (fileNames != null)
                {
                    for (int j = 0; j < fileNames.Count; j++)
                    {
                        if ((string)fileNames[j] == skinMaterial.fileNameOnSource)
                        {
                            skinMaterial.textureBundle = CreateDeviceTextureBundle(graphicWindow, (byte[])fileBytes[j]);
                            break;
                        }
                    }

                }
                // The lists are cleared once the matching bytes have been used.
                if (fileNames != null)
                {
                    fileNames.Clear();
                }
                if (fileBytes != null)
                {
                    fileBytes.Clear();
                }
                if (extensions != null)
                {
                    extensions.Clear();
                }
            }
        }
        /// <summary>
        /// Produces image bytes for a skin material in this order. A painted material uses its
        /// texture. Otherwise a machine file is read whole. Otherwise a source file name is looked
        /// up among the mesh's X-file streams. When the step that applies yields nothing, the
        /// material's first device texture is saved as BMP bytes instead. alphaState is changed
        /// only by that texture step.
        /// </summary>
        public static void GetSkinMaterialFileBytes(SkinMaterial skinMaterial, int characterID, int meshID, ref bool alphaState,
              out byte[] bytes, out bool useTexture)
        {
            bytes = null;
            useTexture = false;
            // Painted materials skip the file sources and go straight to the texture.
            if (skinMaterial.painted)
            {
                useTexture = true;
            }
            else
            {
                if (skinMaterial.fileNameOnMachine != null)
                {
                    FileStream fs;
                    try
                    {
                        fs = new FileStream(skinMaterial.fileNameOnMachine, FileMode.Open, FileAccess.Read);
                        bytes = new byte[fs.Length];
                        fs.Position = 0;
                        fs.Read(bytes, 0, bytes.Length);
                        fs.Close();
                    }
                    catch
                    {
                        // An unreadable machine file falls back to the texture.
                        useTexture = true;
                    }
                }
                else if (skinMaterial.fileNameOnSource != null)
                {
                    // The material's own IDs are used only when both are set. Otherwise the
                    // characterID and meshID parameters are used for both.
                    if (skinMaterial.characterID != -1 && skinMaterial.meshID != -1)
                    {
                        byte[] actualStreamBytes; ArrayList extensions, fileStreamsBytes, fileNames;
                        CharacterSourceClerk.GetXFileBytes(skinMaterial.characterID, skinMaterial.meshID,
                              out actualStreamBytes, out fileNames, out fileStreamsBytes, out extensions);
                        // The first stream whose name matches is returned at once, and the texture
                        // step is skipped.
                        for (int n = 0; n < fileNames.Count; n++)
                        {
                            if (skinMaterial.fileNameOnSource == (string)fileNames[n])
                            {
                                bytes = (byte[])fileStreamsBytes[n];
                                return;
                            }
                        }
                        // No matching name, so the texture is used.
                        useTexture = true;
                    }
                    else
                    {
                        byte[] actualStreamBytes; ArrayList extensions, fileStreamsBytes, fileNames;
                        CharacterSourceClerk.GetXFileBytes(characterID, meshID,
                              out actualStreamBytes, out fileNames, out fileStreamsBytes, out extensions);
                        for (int n = 0; n < fileNames.Count; n++)
                        {
                            if (skinMaterial.fileNameOnSource == (string)fileNames[n])
                            {
                                bytes = (byte[])fileStreamsBytes[n];
                                return;
                            }
                        }
                        useTexture = true;
                    }
                }
            }
            // If the texture is needed but the bundle is null, bytes stays null while useTexture
            // reports true.
            if (useTexture && skinMaterial.textureBundle != null)
            {
                try
                {
                    Bitmap bitmap = null;
                    bool isAlpha;
                    // Reads the first texture of the bundle into a Bitmap and reports whether it
                    // carries alpha.
                    My3DUtil.GetBitmapFromTexture(
                        true, (Texture)skinMaterial.textureBundle.textures[0], Color.Empty,
                         ref bitmap, out isAlpha);
                    MemoryStream ms = new MemoryStream();
                    bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    ms.Position = 0;
                    bytes = new byte[ms.Length];
                    ms.Read(bytes, 0, (int)ms.Length);
                    ms.Close();
                    // alphaState is written only after the BMP bytes were produced. A failure
                    // leaves bytes null and alphaState unchanged.
                    alphaState = isAlpha;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Each of these three overloads passes exactly one source to DeviceTextureBundle.Create: a
        /// file name, a stream or a byte array.
        /// </summary>
        public static DeviceTextureBundle CreateDeviceTextureBundle(
            AbstractGraphicWindow graphicWindow,  string fileName)
        {
            return DeviceTextureBundle.Create(fileName, null, null, graphicWindow);
        }
        public static DeviceTextureBundle CreateDeviceTextureBundle(
            AbstractGraphicWindow graphicWindow, MemoryStream ms)
        {
            return DeviceTextureBundle.Create(null, ms, null, graphicWindow);
        }
        public static DeviceTextureBundle CreateDeviceTextureBundle(
            AbstractGraphicWindow graphicWindow, byte[] bytes)
        {
            return DeviceTextureBundle.Create(null, null, bytes, graphicWindow);
        }
        /// <summary>
        /// Copies level 0 of an existing texture into a new A8R8G8B8 managed texture on every
        /// present target's device. A null texture gives null.
        /// </summary>
        public static DeviceTextureBundle CreateDeviceTextureBundle(
            AbstractGraphicWindow graphicWindow, Texture texture)
        {
            if (texture != null)
            {
                Surface s0 = (Surface)texture.GetSurfaceLevel(0);
                // The source is read as one int per pixel, width × height entries, so a 32-bit
                // source format is expected. For example, a 256 × 128 surface gives 32768 ints.
                // The source stays locked until every copy is done.
                int[] pixels = (int[])texture.LockRectangle(typeof(int), 0, 0,
                        s0.Description.Width * s0.Description.Height);
                DeviceTextureBundle textureBundle = new DeviceTextureBundle();
                foreach (AbstractGraphicWindow.PresentTarget pres in graphicWindow.presentTargets)
                {
                    Texture newTexture = new Texture(pres.device, s0.Description.Width, s0.Description.Height,
                        1, 0, Format.A8R8G8B8, Pool.Managed);
                    // devices and textures are kept at matching indexes, and the copy loop below
                    // relies on that.
                    textureBundle.devices.Add(pres.device);
                    textureBundle.textures.Add(newTexture);
                }
                for (int i = 0; i < textureBundle.devices.Count; i++)
                {
                    Texture tx = (Texture)textureBundle.textures[i];
                    // Discard is used because every pixel of the new texture is overwritten.
                    int[] newPixels = (int[])tx.LockRectangle(typeof(int), 0, LockFlags.Discard,
                        s0.Description.Width * s0.Description.Height);
                    for (int j = 0; j < newPixels.Length; j++)
                    {
                        newPixels[j] = pixels[j];
                    }
                    tx.UnlockRectangle(0);
                }
                // The source is unlocked and the surface reference released only after all device
                // copies are written.
                texture.UnlockRectangle(0);
                s0.Dispose();
                return textureBundle;
            }
            return null;
        }
        /// <summary>
        /// Sets skinMaterial.textureBundle from its machine file when one is named, and otherwise
        /// from the given stream. Nothing happens if neither file name is set.
        /// </summary>
        public static void CreateSkinMaterialTexture(
            SkinMaterial skinMaterial, MemoryStream ms, AbstractGraphicWindow graphicWindow)
        {
            if (skinMaterial.fileNameOnSource != null || skinMaterial.fileNameOnMachine != null)
            {
                // This empty bundle stays assigned when the machine name is null and no stream is
                // given, or when loading from the stream throws.
                DeviceTextureBundle deviceTextureBundle = new DeviceTextureBundle();
                if (skinMaterial.fileNameOnMachine != null)
                {
                    deviceTextureBundle = CreateDeviceTextureBundle(graphicWindow, skinMaterial.fileNameOnMachine);
                    if (deviceTextureBundle == null)
                    {
                        // A machine path that failed to load is cleared, and the material ends up
                        // with a null bundle.
                        skinMaterial.fileNameOnMachine = null;
                    }
                }
                else if (ms != null)
                {
                    try
                    {
                        try
                        {
                            deviceTextureBundle = CreateDeviceTextureBundle(graphicWindow, ms);
                        }
                        catch
                        {
                            // When the stream cannot be loaded, the machine and object file names
                            // are cleared.
                            skinMaterial.fileNameOnMachine = null;
                            skinMaterial.fileNameOnObject = null;
                        }
                    }
                    catch
                    {
                    }
                }
                // The previous bundle is replaced without being disposed here.
                skinMaterial.textureBundle = deviceTextureBundle;
            }
        }
        /// <summary>
        /// Runs the same texture-copy steps as CloneSkinMaterial and returns true only if they
        /// produced a non-null file name. The name itself is not kept. False is returned when
        /// copyTexture is false or the material names no file.
        /// </summary>
        public static bool HasTextureOnMaterialCloning(
             SkinMaterial skinMaterial, BaseCharacterHolder sourceCharacter, bool copyTexture)
        {
            if (copyTexture)
            {
                if (skinMaterial.fileNameOnSource != null || skinMaterial.fileNameOnMachine != null)
                {
                    string fileNameOnMachine = null;
                    if (skinMaterial.fileNameOnMachine != null)
                    {
                        // A machine file is preferred over looking up the source character's
                        // files.
                        fileNameOnMachine = AnimationStorer.CopyTemperaryTextureFile(skinMaterial.fileNameOnMachine);
                    }
                    else if (sourceCharacter != null && sourceCharacter.CharacterObject != null && sourceCharacter.CharacterObject.characterID != -1)
                    {
                        try
                        {
                            ArrayList fileNames = null; ArrayList fileBytes = null; ArrayList extensions = null;
                            AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(
                                sourceCharacter.CharacterObject.characterID,
                                sourceCharacter.CharacterObject.meshID,
                                out fileNames, out fileBytes, out extensions);
                            // The first texture file whose name equals fileNameOnSource is written
                            // out. Any exception leaves the result null and gives false.
                            for (int i = 0; i < fileNames.Count; i++)
                            {
                                string textureFileName = (string)fileNames[i];
                                if (textureFileName == skinMaterial.fileNameOnSource)
                                {
                                    fileNameOnMachine = AnimationStorer.WriteTemperaryTextureFile(
                                        (byte[])fileBytes[i]);
                                    break;
                                }
                            }
                            if (fileNames != null)
                            {
                                fileNames.Clear();
                            }
                            if (fileBytes != null)
                            {
                                fileBytes.Clear();
                            }
                            if (extensions != null)
                            {
                                extensions.Clear();
                            }
                        }
                        catch
                        {
                        }
                    }
                    if (fileNameOnMachine != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Builds a new SkinMaterial that carries over the colour and sharpness values and the
        /// name. The texture is copied only when copyTexture is set, and a device texture is built
        /// only when createTexture is also set. If that build fails, the clone's file names are
        /// cleared so it does not point at a texture it lacks.
        /// </summary>
        public static SkinMaterial CloneSkinMaterial(
            SkinMaterial skinMaterial,
            AbstractGraphicWindow graphicWindow,
            BaseCharacterHolder sourceCharacter,
            BaseCharacterHolder targetCharacter,
            bool copyTexture, bool createTexture)
        {
            SkinMaterial newSkinMaterial = new SkinMaterial();
            newSkinMaterial.material.Diffuse = skinMaterial.material.Diffuse;
            newSkinMaterial.material.Ambient = skinMaterial.material.Ambient;
            newSkinMaterial.material.Emissive = skinMaterial.material.Emissive;
            newSkinMaterial.material.Specular = skinMaterial.material.Specular;
            newSkinMaterial.material.SpecularSharpness = skinMaterial.material.SpecularSharpness;
            // Without copyTexture, the clone has no file names or bundle.
            if (copyTexture)
            {
                if (skinMaterial.fileNameOnSource != null || skinMaterial.fileNameOnMachine != null)
                {
                    if (skinMaterial.fileNameOnMachine != null)
                    {
                        // A machine file is copied. Otherwise the matching source texture bytes
                        // are written out, and that path becomes the clone's machine file.
                        newSkinMaterial.fileNameOnMachine = AnimationStorer.CopyTemperaryTextureFile(skinMaterial.fileNameOnMachine);
                    }
                    else if (sourceCharacter != null && sourceCharacter.CharacterObject != null && sourceCharacter.CharacterObject.characterID != -1)
                    {
                        try
                        {
                            ArrayList fileNames = null; ArrayList fileBytes = null; ArrayList extensions = null;
                            AnimationStorer.CharacterSourceClerk.GetTextureFileInfo(
                                sourceCharacter.CharacterObject.characterID,
                                sourceCharacter.CharacterObject.meshID,
                                out fileNames, out fileBytes, out extensions);
                            // The first matching file name wins. Any exception leaves the clone
                            // without a machine file.
                            for (int i = 0; i < fileNames.Count; i++)
                            {
                                string textureFileName = (string)fileNames[i];
                                if (textureFileName == skinMaterial.fileNameOnSource)
                                {
                                    newSkinMaterial.fileNameOnMachine = AnimationStorer.WriteTemperaryTextureFile(
                                        (byte[])fileBytes[i]);
                                    break;
                                }
                            }
                            if (fileNames != null)
                            {
                                fileNames.Clear();
                            }
                            if (fileBytes != null)
                            {
                                fileBytes.Clear();
                            }
                            if (extensions != null)
                            {
                                extensions.Clear();
                            }
                        }
                        catch
                        {
                        }
                    }
                    // The object file name is copied even when no machine copy was made.
                    newSkinMaterial.fileNameOnObject = skinMaterial.fileNameOnObject;
                    if (newSkinMaterial.fileNameOnMachine != null)
                    {
                        // Without createTexture, the clone keeps its file names but gets no
                        // bundle.
                        if (createTexture)
                        {
                            // The object file name is made unique among the target character's
                            // texture file names so that it does not clash with them.
                            if (targetCharacter != null)
                            {
                                    newSkinMaterial.fileNameOnObject = AnimationStorer.GetUniqueFileName(
                                        skinMaterial.fileNameOnObject,
                                        targetCharacter.GetTexutureFileNames(), null); 
                            }
                            DeviceTextureBundle dtb = null;
                            // The source material's first device texture is copied when present.
                            // Otherwise the texture is loaded from the newly copied machine file.
                            if (skinMaterial.textureBundle != null && skinMaterial.textureBundle.textures != null && skinMaterial.textureBundle.textures.Count > 0)
                            {
                                dtb = AnimationStorer.CreateDeviceTextureBundle(graphicWindow, (Texture)skinMaterial.textureBundle.textures[0]);
                            }
                            else if (newSkinMaterial.fileNameOnMachine != null)
                            {
                                dtb = DeviceTextureBundle.Create(newSkinMaterial.fileNameOnMachine, graphicWindow);
                            }
                            newSkinMaterial.textureBundle = dtb;
                            // A failed build clears both names.
                            if (dtb == null)
                            {
                                newSkinMaterial.fileNameOnMachine = null;
                                newSkinMaterial.fileNameOnObject = null;
                            }
                        }
                    }
                }
            }
            // The name is copied in every case, whatever happened to the texture.
            newSkinMaterial.name = skinMaterial.name;
            return newSkinMaterial;
        }
    }
}
