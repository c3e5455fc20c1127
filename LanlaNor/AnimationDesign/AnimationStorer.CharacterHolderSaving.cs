/*
 * Saves a character holder's model and thumbnail, and reads and writes per-character mesh data as
 * two binary-serialized files, MeshSource.srm and MediaSource.srm, kept in a folder built from a
 * character ID and a mesh ID under the application's startup path. SaveCharacterHolder refreshes
 * the character, builds source and media file objects, and hands them with frame counts to
 * AddModelToDataSet. It then stores the returned IDs on the character, saves the thumbnail under
 * those IDs and clears the modified flag. The nested CharacterSourceClerk loads the two files back
 * as raw bytes, as MemoryStreams or straight into a Character, and writes them from a character,
 * from raw bytes or from prepared file objects. Its Read overloads funnel into one full Read, and
 * most Write overloads end in Write(sf, mf, destinationPath).
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;
using LanlaNor.FileManagerTwoPointOne;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Data;

namespace LanlaNor.AnimationDesign
{
    public partial class AnimationStorer
    {
        /// <summary>
        /// Returns true on success. Any exception is shown in a message box when
        /// AbstractGraphicWindow.DebugingStatic is set, then replaced by a new exception with the
        /// text "Action failed.", so callers see either true or an exception, never false.
        /// </summary>
        public static bool SaveCharacterHolder(System.Data.DataSet dsCharacterList,BaseCharacterHolder character, System.Drawing.Bitmap bitmap, string studioName, string projectName, string groupName, string characterName,string typeName, int overrideingCharacterID)
        {
            try
            {
                //save character here
                string targetCharacterName = characterName;
                ((BasicVisibleObject)character.CharacterObject).UpdateFrameMatrices();

                //first mesh frame data and save it to source file
                character.ComputeProfileData();
                CharacterSourceFile sfTemp;
                CharacterMediaFile mfTemp;
                // CreateCharacterHolderSourceFile fills both out objects, and
                // ConvertModelInfoToFile is called on the source file before it is passed on.
                CreateCharacterHolderSourceFile(character, out sfTemp, out mfTemp);

                sfTemp.ConvertModelInfoToFile();

                //now save to file
                int characterID;
                int meshID;

                int morphFrames;
                int skinnedFrames;
                int meshFrames;

                // Of the three counts read here, only morphFrames and meshFrames go on to
                // AddModelToDataSet.
                character.GetProperties(out morphFrames, out skinnedFrames, out meshFrames);

                string savedCharacterName;
                

                // Gets characterID, meshID and a saved name back through out parameters;
                // overrideingCharacterID is passed in unchanged. genericName below is set from the
                // requested name, not from savedCharacterName.
                AddModelToDataSet(character,dsCharacterList, studioName, projectName, groupName, targetCharacterName, typeName, sfTemp, mfTemp, character.CharacterObject.frameRoot, morphFrames, meshFrames, null, overrideingCharacterID, out characterID, out meshID, out savedCharacterName);

                // The IDs are stored on the character before the thumbnail call because that call
                // is keyed on character.characterID and character.meshID.
                character.characterID = characterID;
                character.meshID = meshID;
                character.genericName = targetCharacterName;

                SaveCharacterThumbneilImage(bitmap,character.characterID,character.meshID);

                foreach (SkinMaterial skinMaterial in character.skinMaterials)
                {
                    skinMaterial.fileNameOnSource = skinMaterial.fileNameOnObject;
                    skinMaterial.fileNameOnMachine = null;
                }

                // modified is cleared only after every earlier step has succeeded; an exception
                // anywhere above skips this line and leaves the flag as it was.
                character.modified = false;

                return true;
                
            }
            catch (Exception excpt)
            {
                if (AbstractGraphicWindow.DebugingStatic)
                {
                    MessageBox.Show(excpt.ToString());
                }
                throw new Exception("Action failed.");
            }
        }

        /// <summary>
        /// Vertex layout with a position, one blend weight, a normal and one texture coordinate
        /// pair. Direct3D expects fixed-function vertex data in the order position, blend weights,
        /// normal, texture coordinates, so the field order must match the Format flags and must not
        /// be changed.
        /// </summary>
        private struct TweenVertex
        {
            public Microsoft.DirectX.Vector3 p;
            public float blend;
            public Microsoft.DirectX.Vector3 n;
            public float tu;
            public float tv;
            public static readonly VertexFormats Format = VertexFormats.Position | VertexFormats.Normal | VertexFormats.Texture1 | VertexFormats.PositionBlend1;
        }

        /// <summary>
        /// Static helpers for the two per-mesh files. The ID-based methods build the folder as
        /// StartupPath\Media\Animation Data\Characters Data
        /// Sets\Character_&lt;id&gt;\Mesh_&lt;id&gt;; for example, characterID 5 with meshID 2
        /// gives ...\Character_5\Mesh_2.
        /// </summary>
        public class CharacterSourceClerk
        {
            
            /// <summary>
            /// The out lists start as new empty lists, so callers get empty lists rather than null
            /// when the media file cannot be read. When it is read, the outputs are replaced by the
            /// media file's own ArrayList references, not by copies.
            /// </summary>
            public static void GetTextureFileInfo(int characterID,int meshID, out ArrayList fileNames, out ArrayList arFileBytes, out ArrayList alphaStates)
            {
                fileNames = new ArrayList();
                arFileBytes = new ArrayList();
                alphaStates = new ArrayList();

                //first read character source file
                CharacterMediaFile mediaFile = GetMediaFile(characterID, meshID);

                if (mediaFile != null)
                {
                    fileNames = mediaFile.arTexturFileNames;
                    arFileBytes = mediaFile.arBytes;
                    alphaStates = mediaFile.arTextureAlphaState;
                }
            }

            /// <summary>
            /// All outputs are set to null first because the catch below swallows every error. Out
            /// parameters are written by reference, so when Read fails partway, the outputs it had
            /// already assigned keep their values. For example, if the source file loads but the
            /// media file does not, xFileBytes is set while the texture outputs stay null.
            /// </summary>
            public static void GetXFileBytes(int characterID, int meshID, out byte[] xFileBytes, out ArrayList textureFileNames, out ArrayList textureFileBytesColletion, out ArrayList alphaStates) 
            {
                xFileBytes = null;
                textureFileNames = null;
                textureFileBytesColletion = null;
                alphaStates = null;
                try
                {
                    string path = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + characterID.ToString() + "\\Mesh_" + meshID.ToString();
                    Read(path, out xFileBytes, out textureFileNames, out textureFileBytesColletion, out alphaStates);
                }
                catch { }
            }

            /// <summary>
            /// Stream-returning twin of GetXFileBytes, with the same null start and the same
            /// partial outputs when Read throws.
            /// </summary>
            public static void GetXFileStream(int characterID, int meshID, out MemoryStream xFileStream, out ArrayList textureFileNames, out ArrayList textureStreams,out ArrayList textureAlphaStats)
            {
                xFileStream = null;
                textureFileNames = null;
                textureStreams = null;
                textureAlphaStats = null;

                try
                {
                    string path = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + characterID.ToString() + "\\Mesh_" + meshID.ToString();
                    Read(path, out xFileStream, out textureFileNames, out textureStreams,out textureAlphaStats);
                }
                catch { }
            }

            /// <summary>
            /// Deserializes MeshSource.srm from the given folder and returns null on any failure,
            /// such as a missing file or a different stored type. FileShare.Read lets other readers
            /// open the file at the same time.
            /// </summary>
            private static CharacterSourceFile GetSourceFile(string path)
            {
                try
                {
                    string fileName = path + "\\MeshSource.srm";
                    IFormatter formatter = new BinaryFormatter();
                    Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    CharacterSourceFile sf = (CharacterSourceFile)formatter.Deserialize(stream);
                    stream.Close();

                    return sf;
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Same as the source-file loader, but for MediaSource.srm and CharacterMediaFile.
            /// </summary>
            private static CharacterMediaFile GetMediaFile(string path)
            {
                try
                {
                    string fileName = path + "\\MediaSource.srm";
                    IFormatter formatter = new BinaryFormatter();
                    Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    CharacterMediaFile sf = (CharacterMediaFile)formatter.Deserialize(stream);
                    stream.Close();

                    return sf;
                }
                catch { }
                return null;
            }
            
            /// <summary>
            /// Rewinds to position 0 so that a stream just written or partly read is deserialized
            /// from its start. The caller's stream is closed here when deserializing succeeds, so
            /// it cannot be reused afterwards.
            /// </summary>
            private static CharacterSourceFile GetSourceFile(Stream stream)
            {
                try
                {

                    stream.Position = 0;
                    IFormatter formatter = new BinaryFormatter();
                    CharacterSourceFile sf = (CharacterSourceFile)formatter.Deserialize(stream);
                    stream.Close();

                    return sf;
                }
                catch { }

                return null;
            }

            /// <summary>
            /// Stream-based media loader with the same rewind and close behaviour as the
            /// source-file version.
            /// </summary>
            private static CharacterMediaFile GetMediaFile(Stream stream)
            {
                try
                {
                    stream.Position = 0;
                    IFormatter formatter = new BinaryFormatter();
                    CharacterMediaFile sf = (CharacterMediaFile)formatter.Deserialize(stream);
                    stream.Close();

                    return sf;
                }
                catch { }
                return null;
            }

            /// <summary>
            /// Builds the ID-based folder path and defers to the path overload, so it returns null
            /// when the file is missing or unreadable.
            /// </summary>
            public static CharacterSourceFile GetSourceFile(int characterID, int meshID )
            {
                return GetSourceFile(Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + characterID.ToString() + "\\Mesh_" + meshID.ToString());
            }
            public static CharacterMediaFile GetMediaFile(int characterID, int meshID )
            {
                return GetMediaFile(Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + characterID.ToString() + "\\Mesh_" + meshID.ToString());
            }

            /// <summary>
            /// Declares locals for the terrain bounds, height data and morph data and passes them
            /// to the full overload, which throws them away; only the X file and texture outputs
            /// reach the caller.
            /// </summary>
            public static void Read(string path, out MemoryStream xFileStream, out ArrayList textureFileNames, out ArrayList textureStreams, out ArrayList textureAlphaStates)
            {
                float minX;
                float maxX;
                float minZ;
                float maxZ; 

                int heightArrayDimension0;
                int heightArrayDimension1;
                float[][] heightArray;

                Read(path, out xFileStream, out textureFileNames, out textureStreams, out textureAlphaStates, out heightArrayDimension0, out heightArrayDimension1, out heightArray, out minX, out maxX, out minZ, out maxZ);
            }
            /// <summary>
            /// Keeps the morph indices and weights but drops the terrain bounds and height data.
            /// </summary>
            public static void Read(string path, out MemoryStream xFileStream, out ArrayList textureFileNames, out ArrayList textureStreams, out ArrayList textureAlphaStates,out int[] morphIndices, out float[] morphWeights)
            {
                float minX;
                float maxX;
                float minZ;
                float maxZ;

                int heightArrayDimension0;
                int heightArrayDimension1;
                float[][] heightArray;

                Read(path, out xFileStream, out textureFileNames, out textureStreams, out textureAlphaStates, out heightArrayDimension0, out heightArrayDimension1, out heightArray, out minX, out maxX, out minZ, out maxZ,out morphIndices,out morphWeights);
            }
            /// <summary>
            /// Keeps the terrain bounds and height data but drops the morph data.
            /// </summary>
            public static void Read(string path, out MemoryStream xFileStream, out ArrayList textureFileNames, out ArrayList textureStreams, out ArrayList textureAlphaStates, out int heigtshArrayDimension0, out int heigtshArrayDimension1, out float[][] heigtshArray, out float minX, out float maxX, out float minZ, out float maxZ)
            {
                int[] morphIndices;
                float[] morphWeights;

                Read(path, out xFileStream, out textureFileNames, out textureStreams, out textureAlphaStates, out heigtshArrayDimension0, out heigtshArrayDimension1, out heigtshArray, out minX, out maxX, out minZ, out maxZ,out morphIndices,out morphWeights);
            }
            /// <summary>
            /// Both files must load. The loaders return null on failure, and the member access that
            /// follows then throws a NullReferenceException, which GetXFileStream catches.
            /// </summary>
            public static void Read(string path, out MemoryStream xFileStream, out ArrayList textureFileNames, out ArrayList textureStreams, out ArrayList textureAlphaStates, out int heigtshArrayDimension0, out int heigtshArrayDimension1, out float[][] heigtshArray, out float minX, out float maxX, out float minZ, out float maxZ,out int[] morphIndices,out float[] morphWeights)
            {
                //first read character source file
                CharacterSourceFile sourceFile = GetSourceFile(path);

                if (sourceFile.xFileBytes != null)
                {
                    xFileStream = new MemoryStream(sourceFile.xFileBytes);
                }
                else
                {
                    xFileStream = null;
                }

                //third get other file names such as textures which need to be read from the media file
                CharacterMediaFile mediaFile = GetMediaFile(path);
                textureFileNames = mediaFile.arTexturFileNames;
                textureAlphaStates = mediaFile.arTextureAlphaState;
                textureStreams = new ArrayList();

                // Texture streams are built one per stored byte array, and a null entry stays null
                // in the same slot so indices still line up with textureFileNames and the alpha
                // states. For example, arBytes [b0, null, b2] gives [stream, null, stream]. A null
                // arBytes leaves textureStreams as an empty list.
                if (mediaFile.arBytes != null)
                {
                    foreach (byte[] bytes in mediaFile.arBytes)
                    {
                        if (bytes != null)
                        {
                            textureStreams.Add(new MemoryStream(bytes));
                        }
                        else
                        {
                            textureStreams.Add(null);
                        }
                    }
                }
                // Bounds, height data and morph data are copied whether or not the file came from
                // a terrain. The Write overloads in this class store a null height array for
                // characters that are not terrain.
                minX = sourceFile.minX;
                maxX = sourceFile.maxX;
                minZ = sourceFile.minZ;
                maxZ = sourceFile.maxZ;
                heigtshArrayDimension0 = sourceFile.heigtshArrayDimension0;
                heigtshArrayDimension1 = sourceFile.heigtshArrayDimension1;
                heigtshArray = sourceFile.heigtArray;

                morphIndices = sourceFile.morphIndices;
                morphWeights = sourceFile.morphWeights;
            }

            /// <summary>
            /// Returns the stored arrays as they are, without wrapping them in streams and without
            /// terrain or morph data. Like the full Read, it throws if either file fails to load.
            /// </summary>
            public static void Read(string path, out byte[] xFileBytes, out ArrayList textureFileNames, out ArrayList textureFileBytesColletion, out ArrayList alphaStates)
            {
                //first read character source file
                CharacterSourceFile sourceFile = GetSourceFile(path);

                xFileBytes = sourceFile.xFileBytes;
                

                //third get other file names such as textures which need to be read from the media file
                CharacterMediaFile mediaFile = GetMediaFile(path);
                textureFileNames = mediaFile.arTexturFileNames;
                alphaStates = mediaFile.arTextureAlphaState;
                textureFileBytesColletion = mediaFile.arBytes;
            }

            /// <summary>
            /// The media file is loaded only when the character is neither skeleton-only nor marked
            /// for extracting animation. In those two cases textureStreams is set to null, and the
            /// texture names and alpha states keep whatever values the character already had.
            /// </summary>
            public static void InitialCharacter(Character character, string path)
            {
                //first read character source file
                CharacterSourceFile sourceFile = GetSourceFile(path);
                CharacterMediaFile mediaFile=null;
                if (character.skeletonObjectOnly == false && character.isForExtractingAnimation == false)
                {
                    mediaFile = GetMediaFile(path);
                }

                //second get XFileStream
                character.xFileStream = sourceFile.xFileBytes != null ? new MemoryStream(sourceFile.xFileBytes) : null;

                //third get other file names such as textures which need to be read from the media file
                if (character.skeletonObjectOnly == false && mediaFile!=null && mediaFile.arBytes != null)
                {
                    // Null byte entries become null streams in the same position, so each stream
                    // stays matched to its texture file name by index.
                    ArrayList temp = new ArrayList();
                    foreach (byte[] bytes in mediaFile.arBytes)
                    {
                        temp.Add(bytes != null ? new MemoryStream(bytes) : null);
                    }
                    character.textureStreams = temp;
                }
                else
                {
                    character.textureStreams = null;
                }

                if (mediaFile != null)
                {
                    character.textureFileNames_FromSourceFile = mediaFile.arTexturFileNames;
                    character.textureAlphaStates = mediaFile.arTextureAlphaState;
                }
                
               
                
                // Terrain characters also get their X and Z bounds, and SetupHeights receives the
                // stored dimensions and height array.
                if (character is TerrainCharacter)
                {
                    ((TerrainCharacter)character).minX = sourceFile.minX;
                    ((TerrainCharacter)character).maxX = sourceFile.maxX;
                    ((TerrainCharacter)character).minZ = sourceFile.minZ;
                    ((TerrainCharacter)character).maxZ = sourceFile.maxZ;

                    ((TerrainCharacter)character).SetupHeights(sourceFile.heigtshArrayDimension0, sourceFile.heigtshArrayDimension1, sourceFile.heigtArray);
                }

                
            }
            /// <summary>
            /// Returns the first stored byte array of the media file, or null when the list is null
            /// or empty. For a media file written by the single-array Write below, this is exactly
            /// the array passed there. An unreadable media file makes mf null, so the check throws.
            /// </summary>
            public static byte[] Read(string path)
            {

                //second get non Mesh prpoerty files such as textures and audio which need to be read from the media file
                CharacterMediaFile mf = GetMediaFile(path);

                if (mf.arBytes != null && mf.arBytes.Count > 0)
                {
                    return (byte[])mf.arBytes[0];
                }

                return null;
            }

            /// <summary>
            /// The mesh bytes are taken from the first available source: character.xFileBytes, then
            /// the whole of character.xFileStream, then a file on disk. folderPath and xFileName
            /// are joined with no separator, so folderPath must end with one; texture names are
            /// joined the same way.
            /// </summary>
            public static void Write(Character character, string folderPath, string xFileName, ArrayList textureFileNames, string destinationPath)
            {
                //first create new CharacterSourceFile and save it into it

                CharacterSourceFile sf = new CharacterSourceFile();
                //first take the x file bytes if they are already loaded
                if (character.xFileBytes != null)
                {
                    sf.xFileBytes = character.xFileBytes;
                    
                }
                //check to read from X file stream
                else if (character.xFileStream!=null)
                {

                    // The buffer is sized to the full Length, but reading starts at the stream's
                    // current Position, so the stream is expected to be at its start. The stream
                    // is closed once its bytes are copied.
                    byte[] tempFile = new byte[character.xFileStream.Length];
                    character.xFileStream.Read(tempFile, 0, (int)character.xFileStream.Length);

                    character.xFileStream.Close();
                    sf.xFileBytes = tempFile;
                }
                else
                {
                    //then get from file itself and add it to MemoryStream
                    FileStream fs;
                    // A non-empty temperaryMeshFileName takes priority over folderPath plus
                    // xFileName. After its bytes are read, that temporary file is deleted, and any
                    // failure to delete it is ignored.
                    if(character.temperaryMeshFileName!=null && character.temperaryMeshFileName!=string.Empty)
                    {
                        fs = new FileStream(character.temperaryMeshFileName, FileMode.Open,FileAccess.Read);
                    }
                    else
                    {
                        fs = new FileStream(folderPath + xFileName, FileMode.Open, FileAccess.Read);
                    }
                    byte[] tempFile = new byte[fs.Length];
                    fs.Read(tempFile, 0, (int)fs.Length);

                    fs.Close();
                    sf.xFileBytes = tempFile;
                    if (character.temperaryMeshFileName != null && character.temperaryMeshFileName != string.Empty)
                    {
                      

                        try
                        {
                            FileInfo f = new FileInfo(character.temperaryMeshFileName);
                            if (f != null)
                            {
                                f.Delete();
                            }
                        }
                        catch { }
                    }
                }


                //second save other bytearray files into another ByteArrayField
                ArrayList textureByteArray = new ArrayList();

               

                // Texture bytes are added in the order of textureFileNames, so index i of arBytes
                // matches index i of arTexturFileNames. A missing texture file throws here, before
                // either file is written.
                foreach (string name in textureFileNames)
                {
                    //read files from media folder
                    FileStream fs = new FileStream(folderPath + name, FileMode.Open, FileAccess.Read);
                    byte[] temp = new byte[fs.Length];
                    fs.Read(temp, 0, (int)fs.Length);
                    fs.Close();

                    textureByteArray.Add(temp);
                }

               

                // Only terrain characters store bounds and heights. For other characters the
                // bounds keep the values of a new CharacterSourceFile and the height array is
                // null.
                if (character is TerrainCharacter)
                {

                    sf.minX = ((TerrainCharacter)character).minX;
                    sf.maxX = ((TerrainCharacter)character).maxX;
                    sf.minZ = ((TerrainCharacter)character).minZ;
                    sf.maxZ = ((TerrainCharacter)character).maxZ;
                    GetHeightsArrayForSourceFile(character, sf);
                }
                else
                {
                    sf.heigtArray = null;
                }

                //now save everthing to file
                CharacterMediaFile mf = new CharacterMediaFile();
                mf.arBytes = textureByteArray;
                mf.arTexturFileNames = textureFileNames;
                // Alpha states come from the character, not from a parameter, so they should
                // already line up with textureFileNames.
                mf.arTextureAlphaState = character.textureAlphaStates;

                Write(sf, mf, destinationPath);
            }

            /// <summary>
            /// Same layout as the file-reading Write, but the mesh bytes and texture bytes are
            /// supplied already loaded and are stored as given.
            /// </summary>
            public static void Write(Character character, byte[] xFileBytes, ArrayList arTextureBytes, ArrayList textureFileNames, string destinationPath)
            {
                //first create new CharacterSourceFile and save it into it

                CharacterSourceFile sf = new CharacterSourceFile();
                sf.xFileBytes = xFileBytes;

                if (character is TerrainCharacter)
                {
                    sf.minX = ((TerrainCharacter)character).minX;
                    sf.maxX = ((TerrainCharacter)character).maxX;
                    sf.minZ = ((TerrainCharacter)character).minZ;
                    sf.maxZ = ((TerrainCharacter)character).maxZ;
                    GetHeightsArrayForSourceFile(character, sf);
                }
                else
                {
                    sf.heigtArray = null;
                }


                //now save everthing to file
                CharacterMediaFile mf = new CharacterMediaFile();
                mf.arBytes = arTextureBytes;
                mf.arTexturFileNames = textureFileNames;
                mf.arTextureAlphaState = character.textureAlphaStates;
                Write(sf, mf, destinationPath);
            }

            /// <summary>
            /// Writes a texture-only pair: the source file gets null mesh bytes and a null height
            /// array. Add is called on mf.arBytes without creating it, so this relies on
            /// CharacterMediaFile creating that list itself. Afterwards the one array can be read
            /// back with Read(path).
            /// </summary>
            public static void Write(byte[] textureFileBytes, string destinationPath, ArrayList textureAlphaStates, ArrayList arTextureFileNames)
            {
                //first create new CharacterSourceFile and save it into it

                CharacterSourceFile sf = new CharacterSourceFile();
                sf.xFileBytes = null;

                //second save other bytearray files into another ByteArrayField
                CharacterMediaFile mf = new CharacterMediaFile();
                mf.arTexturFileNames = arTextureFileNames;



                sf.heigtArray = null;

                mf.arBytes.Add(textureFileBytes);
                mf.arTextureAlphaState = textureAlphaStates;



                Write(sf, mf, destinationPath);
            }

            /// <summary>
            /// Multi-texture form of the write above; the arrays are added in their given order, so
            /// they must line up with arTextureFileNames and textureAlphaStates.
            /// </summary>
            public static void Write(byte[][] arTextureFileBytes, string destinationPath, ArrayList textureAlphaStates, ArrayList arTextureFileNames)
            {
                //first create new CharacterSourceFile and save it into it

                CharacterSourceFile sf = new CharacterSourceFile();
                sf.xFileBytes = null;

                //second save other bytearray files into another ByteArrayField
                CharacterMediaFile mf = new CharacterMediaFile();
                mf.arTexturFileNames = arTextureFileNames;

                sf.heigtArray = null;

                foreach (byte[] bytes in arTextureFileBytes)
                {
                    mf.arBytes.Add(bytes);
                }

                mf.arTextureAlphaState = textureAlphaStates;

                Write(sf, mf, destinationPath);
            }

            /// <summary>
            /// Writes a freshly constructed, unfilled source file and media file to
            /// destinationPath, replacing any existing pair there.
            /// </summary>
            public static void Write(Character character, string destinationPath)
            {

                CharacterSourceFile sf = new CharacterSourceFile();
                CharacterMediaFile mf = new CharacterMediaFile();

                Write(sf, mf, destinationPath);
            }

            /// <summary>
            /// Writes already-serialized bytes unchanged. FileMode.Create overwrites an existing
            /// file, and a null argument leaves that file untouched, so either file can be replaced
            /// on its own. The folder must already exist.
            /// </summary>
            public static void Write(byte[] fileBytesMesh, byte[] fileBytesMedia, string path)
            {
                //write the mesh and media bytes as they are

                if (fileBytesMesh != null)
                {
                    FileStream fs1 = new FileStream(path + "\\MeshSource.srm", FileMode.Create);
                    fs1.Write(fileBytesMesh, 0, fileBytesMesh.Length);
                    fs1.Close();
                }

                if (fileBytesMedia != null)
                {
                    FileStream fs2 = new FileStream(path + "\\MediaSource.srm", FileMode.Create);
                    fs2.Write(fileBytesMedia, 0, fileBytesMedia.Length);
                    fs2.Close();
                }

            }

            /// <summary>
            /// Each object is serialized to its own file, and a null sf or mf skips that file.
            /// FileShare.None blocks other access to the file while it is written. FileStream does
            /// not create folders, so destinationPath must exist.
            /// </summary>
            public static void Write(CharacterSourceFile sf, CharacterMediaFile mf, string destinationPath)
            {
                //first write a source filename if not null
                if (sf != null)
                {
                    string fileName = destinationPath + "\\MeshSource.srm";
                    IFormatter formatter1 = new BinaryFormatter();
                    Stream stream1 = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                    formatter1.Serialize(stream1, sf);
                    stream1.Close();
                }

                //second write the media file with textures if not null
                if (mf != null)
                {
                    string fileName = destinationPath + "\\MediaSource.srm";
                    IFormatter formatter2 = new BinaryFormatter();
                    Stream stream2 = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                    formatter2.Serialize(stream2, mf);
                    stream2.Close();
                }
            }

            /// <summary>
            /// Builds the ID-based folder path the same way as the readers, so files written here
            /// are found by GetSourceFile and GetMediaFile with the same IDs.
            /// </summary>
            public static void Write(int characterID, int meshID, CharacterSourceFile sf, CharacterMediaFile mf)
            {
                string destinationPath = Application.StartupPath + "\\Media\\Animation Data\\Characters Data Sets\\Character_" + characterID.ToString() + "\\Mesh_" + meshID.ToString();
                Write(sf, mf, destinationPath);
            }

            /// <summary>
            /// The cast throws InvalidCastException for a character that is not a TerrainCharacter,
            /// which is why both callers check the type first. The dimensions and height array are
            /// written straight into sf's fields through out parameters.
            /// </summary>
            public static void GetHeightsArrayForSourceFile(Character character,CharacterSourceFile sf)
            {
                TerrainCharacter tc = (TerrainCharacter)character;

                tc.GetHeigthsArrayForSourceFile(out sf.heigtshArrayDimension0, out sf.heigtshArrayDimension1, out sf.heigtArray);
            }

            
        }

        /// <summary>
        /// Holds a character and mesh ID together with three lists that start empty. Nothing in
        /// this class keeps the three lists the same length.
        /// </summary>
        public class AddingTextureFileInfo
        {
            public int characterID;
            public int meshID;
            public ArrayList textureFileNamesOriginal = new ArrayList();
            public ArrayList textureFileNameFinal = new ArrayList();
            public ArrayList alphaStates = new ArrayList();

            public AddingTextureFileInfo(int characterID, int meshID)
            {
                this.characterID = characterID;
                this.meshID = meshID;
            }
        }

        /// <summary>
        /// Vertex with two sets of position, normal and texture coordinates. Unlike TweenVertex, it
        /// declares no Format flags.
        /// </summary>
        private struct TweenVertex2
        {
            public Microsoft.DirectX.Vector3 p;
            public Microsoft.DirectX.Vector3 n;
            public float tu;
            public float tv;
            public Microsoft.DirectX.Vector3 p1;
            public Microsoft.DirectX.Vector3 n1;
            public float tu1;
            public float tv1;
        }
    }
}
