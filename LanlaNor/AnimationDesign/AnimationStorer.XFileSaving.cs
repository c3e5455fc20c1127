/*
 * Renders thumbnail bitmaps of meshes off-screen, writes meshes and frame hierarchies to .x files
 * or memory streams, and copies per-frame state of a character into its stored data set. The save
 * paths share one pattern: write the mesh as text, read it back as a check, and if that throws,
 * rebuild the adjacency array or fill it with -1 before the real save. The thumbnail renderer
 * borrows the shared device of a graphic window, so it blocks that window's rendering and saves
 * lights, transforms and render states, then restores them before returning. The data-set updaters
 * load a character's data set by character ID, overwrite columns of FrameTable rows whose Name
 * matches a frame of the character, and write the whole set back.
 */
namespace LanlaNor.AnimationDesign

{
    using System;
    using System.Collections;
    using System.Data;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Runtime.CompilerServices;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;

    public partial class AnimationStorer
    {
        /// <summary>
        /// Builds a square bitmap, RenderSurfaceSize pixels on a side, of either a mesh loaded from
        /// fullFileName or, when that is null, meshIn drawn subset by subset with materials[i] and
        /// textures[i]. The camera aims at the centre of the mesh's bounding sphere from the
        /// vLookAtPtToEyeDir direction. Exceptions inside are swallowed, and the result is null if
        /// failure comes before the bitmap is created. When textures is not null it needs at least
        /// as many entries as materials.
        /// </summary>
        public static Bitmap GenerateCharacterThumbneilImageStatic(AbstractGraphicWindow graphicWindow, string fullFileName, global::Microsoft.DirectX.Direct3D.Mesh meshIn, Material[] materials, Texture[] textures, Vector3 vLookAtPtToEyeDir, float eyeDistanceModifier, Vector3 firstLightDir, Vector3 secondLightDir, int RenderSurfaceSize, bool wiredFrame, bool specularEnabled)
        {
            // Blocking rendering and waiting for the current frame keeps the window's render loop
            // from using the device while its targets, transforms and states are changed here.
            graphicWindow.renderBlocked = true;
            graphicWindow.WaitUntilCurrentRenderingFinish();
            Bitmap bitmap = null;
            global::Microsoft.DirectX.Direct3D.Device device = graphicWindow.device;
            Color globalAmbientColor = graphicWindow.GlobalAmbientColor;
            // Lights, ambient colour and the three transforms are captured before any change so
            // the code after the outer try can put them back whatever happens inside.
            ArrayList list = graphicWindow.RetrieveLights();
            Matrix matrix = device.Transform.View;
            Matrix matrix2 = device.Transform.Projection;
            Matrix matrix3 = device.Transform.World;
            graphicWindow.SaveRenderStates();
            try
            {
                graphicWindow.SetEnvironmentLighting(true);
                // Light index 2 is switched off for the thumbnail after environment lighting is
                // set; ApplyLights(list) at the end restores the saved lights.
                graphicWindow.lights[2].Enabled = false;
                graphicWindow.lights[2].Apply(false);
                global::GraphicsMesh mesh = null;
                Texture texture = null;
                Surface surface = null;
                RenderToSurface surface2 = null;
                try
                {
                    // Offscreen target with a 16-bit depth buffer; the scene is drawn into level 0
                    // of a managed texture of the same size so its pixels can be locked and read
                    // afterwards.
                    surface2 = new RenderToSurface(device, RenderSurfaceSize, RenderSurfaceSize, Format.A8R8G8B8, true, DepthFormat.D16);
                    texture = new Texture(device, RenderSurfaceSize, RenderSurfaceSize, 1, Usage.None, Format.A8R8G8B8, Pool.Managed);
                    surface = texture.GetSurfaceLevel(0);
                    global::Microsoft.DirectX.Direct3D.Viewport viewport = new Microsoft.DirectX.Direct3D.Viewport();
                    viewport.Width = RenderSurfaceSize;
                    viewport.Height = RenderSurfaceSize;
                    viewport.MaxZ = 1f;
                    surface2.BeginScene(surface, viewport);
                    // Gray background, with depth cleared to 1, the far value matching the
                    // viewport's MaxZ.
                    device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Gray, 1f, 0);
                    if (wiredFrame)
                    {
                        device.RenderState.FillMode = FillMode.WireFrame;
                    }
                    else
                    {
                        device.RenderState.FillMode = FillMode.Solid;
                    }
                    // A file name takes precedence: the loaded GraphicsMesh's system mesh replaces
                    // meshIn for the bounding sphere, and the GraphicsMesh draws itself below
                    // instead of the materials loop.
                    if (fullFileName != null)
                    {
                        mesh = new GraphicsMesh();
                        mesh.Create(device, MeshFlags.Managed, string.Empty, fullFileName);
                        meshIn = mesh.SystemMesh;
                    }
                    Vector3 vector6;
                    float bSphere;
                    // The bounding sphere (centre vector6, radius bSphere) is computed from the
                    // raw vertex data; the finally unlocks the buffer even if the computation
                    // throws, and the using releases the buffer object.
                    using (global::Microsoft.DirectX.Direct3D.VertexBuffer vertexBuffer = meshIn.VertexBuffer)
                    {
                        try
                        {
                            bSphere = Microsoft.DirectX.Direct3D.Geometry.ComputeBoundingSphere(vertexBuffer.Lock(0, 0, LockFlags.NoSystemLock), meshIn.NumberVertices, meshIn.VertexFormat, out vector6);
                        }
                        finally
                        {
                            vertexBuffer.Unlock();
                        }
                    }
                    // An empty direction falls back to a default viewpoint to the left, slightly
                    // above and toward negative Z of the model; it is normalized on the next line
                    // either way.
                    if (vLookAtPtToEyeDir == Vector3.Empty)
                    {
                        vLookAtPtToEyeDir = new Vector3(-0.5f, 0.25f, -1f);
                    }
                    vLookAtPtToEyeDir.Normalize();
                    // Eye distance is modifier * radius / sin(pi/8), the distance at which the
                    // sphere just fills the 45-degree field of view set below, pi/8 being half of
                    // it. Example: radius 2 and modifier 1 give 2 / 0.3827 ≈ 5.23, so the near
                    // plane is about 0.52 and the far plane about 15.7; a larger modifier moves
                    // the camera out and leaves a margin.
                    Vector3 vector = vLookAtPtToEyeDir * ((eyeDistanceModifier * bSphere) / ((float)Math.Sin(0.39269909262657166)));
                    // Left-handed view from centre plus offset toward the centre with Y up, and an
                    // aspect ratio of 1 because the surface is square.
                    Matrix matrix4 = Matrix.LookAtLH(vector6 + vector, vector6, new Vector3(0f, 1f, 0f));
                    Matrix matrix5 = Matrix.PerspectiveFovLH(0.7853982f, 1f, vector.Length() / 10f, vector.Length() * 3f);
                    device.Transform.View = matrix4;
                    device.Transform.Projection = matrix5;
                    device.Transform.World = Matrix.Identity;
                    if (mesh != null)
                    {
                        mesh.Render(device);
                        // Disposing here and nulling mesh keeps the cleanup block below from
                        // disposing it a second time.
                        mesh.Dispose();
                        mesh = null;
                    }
                    else
                    {
                        RenderStates renderState = device.RenderState;
                        for (int i = 0; i < materials.Length; i++)
                        {
                            device.Material = materials[i];
                            if (specularEnabled)
                            {
                                Color specular = materials[i].Specular;
                                // Specular lighting is turned on for a subset only when the flag
                                // is set and the material's specular colour has a non-zero red,
                                // green or blue channel; a black specular colour gets it switched
                                // off.
                                if ((((specular.R != 0) || (specular = materials[i].Specular).G != 0) || (specular = materials[i].Specular).B != 0))
                                {
                                    renderState.SpecularEnable = true;
                                }
                                else
                                {
                                    renderState.SpecularEnable = false;
                                }
                            }
                            else
                            {
                                renderState.SpecularEnable = false;
                            }
                            if (textures != null)
                            {
                                // Texture slot i pairs with material i; a null entry leaves that
                                // subset untextured.
                                device.SetTexture(0, textures[i]);
                            }
                            else
                            {
                                device.SetTexture(0, null);
                            }
                            meshIn.DrawSubset(i);
                        }
                        // Reset after the loop so later drawing on this device does not inherit
                        // the last subset's specular setting.
                        renderState.SpecularEnable = false;
                    }
                    surface2.EndScene(Filter.None);
                    SurfaceDescription levelDescription = texture.GetLevelDescription(0);
                    bitmap = new Bitmap(RenderSurfaceSize, RenderSurfaceSize); ;
                    // The lock returns a two-dimensional array shaped from the level's width and
                    // height, one 32-bit A8R8G8B8 value per pixel.
                    uint[,] buffer = (uint[,])texture.LockRectangle(typeof(uint), 0, LockFlags.None, new int[] { levelDescription.Width, levelDescription.Height });
                    for (int j = 0; j < RenderSurfaceSize; j++)
                    {
                        for (int k = 0; k < RenderSurfaceSize; k++)
                        {
                            // The locked array is indexed row first, so buffer[k, j] is the pixel
                            // at x = j, y = k; alpha is forced to 255 so the bitmap is opaque
                            // whatever alpha the render left.
                            bitmap.SetPixel(j, k, Color.FromArgb(0xff, Color.FromArgb((int)buffer[k, j])));
                        }
                    }
                    texture.UnlockRectangle(0);
                }
                catch (Exception)
                {
                    // A failure mid-render still ends the render-to-surface scene so the device is
                    // not left inside BeginScene, and an error from EndScene itself is ignored. If
                    // the bitmap was already created, it is returned with whatever pixels were set
                    // before the failure.
                    if (surface2 != null)
                    {
                        try
                        {
                            surface2.EndScene(Filter.None);
                        }
                        catch
                        {
                        }
                    }
                }
                // These are released whether rendering succeeded or not; surface was obtained from
                // the texture and is released separately.
                if (texture != null)
                {
                    texture.Dispose();
                }
                if (surface != null)
                {
                    surface.Dispose();
                }
                if (surface2 != null)
                {
                    surface2.Dispose();
                }
                if (mesh != null)
                {
                    mesh.Dispose();
                }
            }
            catch
            {
            }
            // Restoration runs on every path because the outer catch swallows all exceptions;
            // renderBlocked is cleared last so the window resumes only after the device is back in
            // its prior state.
            graphicWindow.GlobalAmbientColor = globalAmbientColor;
            graphicWindow.ApplyLights(list);
            device.Transform.View = matrix;
            device.Transform.Projection = matrix2;
            device.Transform.World = matrix3;
            graphicWindow.RestoreRenderStates();
            graphicWindow.renderBlocked = false;
            return bitmap;
        }

        /// <summary>
        /// Checks that the mesh survives a text round trip through memory; if the save or reload
        /// throws, every adjacency entry is set to -1, meaning no neighbour, before the final save
        /// in xFileFormat to fileName. The caller's adj array is changed in place.
        /// </summary>
        public static void SaveXMeshToXFile_Obselete(global::Microsoft.DirectX.Direct3D.Device device, string fileName, Mesh mesh, int[] adj, ExtendedMaterial[] materials, XFileFormat xFileFormat)
        {
            MemoryStream destination = new MemoryStream();
            try
            {
                mesh.Save(destination, adj, materials, XFileFormat.Text);
                // Rewind so FromStream reads from the start of what was just written.
                destination.Position = 0L;
                ExtendedMaterial[] testMaterials;
                Mesh testMesh = Mesh.FromStream(destination, MeshFlags.SystemMemory, device, out testMaterials);
                testMesh.Dispose();
            }
            catch
            {
                // since the first save failed, chances are one of the vertices have invalid neighbor faces in the adjacency array that is failing validation
                for (int i = 0; i < adj.Length; i++)
                {
                    adj[i] = -1;
                }
            }
            destination.Close();
            mesh.Save(fileName, adj, materials, xFileFormat);
        }

        /// <summary>
        /// Same round-trip check through a temporary file, with an extra step: on failure adjacency
        /// is recomputed from the mesh geometry with epsilon 0, so only exactly coincident vertices
        /// count as shared, and the check is repeated; only if that also throws does it fall back
        /// to all -1 entries. adj is overwritten in place, and the final save to fileName uses
        /// whatever adj holds at that point.
        /// </summary>
        public static void SaveXMeshToXFile(global::Microsoft.DirectX.Direct3D.Device device, string fileName, Mesh mesh, int[] adj, ExtendedMaterial[] materials, XFileFormat xFileFormat)
        {
            string fullTempFileName = CreateTemperaryTextureFileName();
            try
            {
                mesh.Save(fullTempFileName, adj, materials, XFileFormat.Text);
                ExtendedMaterial[] testMaterials;
                // The reloaded mesh is only a probe: reaching the next line means the saved text
                // parsed, and it is disposed straight away.
                Mesh testMesh = Mesh.FromFile(fullTempFileName, MeshFlags.SystemMemory, device, out testMaterials);
                testMesh.Dispose();
            }
            catch
            {
                // since the first save failed, chances are one of the vertices have invalid neighbor faces in the adjacency array that is failing validation
                try
                {
                    mesh.GenerateAdjacency(0f, adj);
                    mesh.Save(fullTempFileName, adj, materials, XFileFormat.Text);
                    ExtendedMaterial[] secondTestMaterials;
                    Mesh secondTestMesh = Mesh.FromFile(fullTempFileName, MeshFlags.SystemMemory, device, out secondTestMaterials);
                    secondTestMesh.Dispose();
                }
                catch
                {
                    for (int i = 0; i < adj.Length; i++)
                    {
                        adj[i] = -1;
                    }
                }
            }
            // The temporary file is deleted before the final save; a failed delete is ignored and
            // does not stop the save.
            try
            {
                FileInfo info = new FileInfo(fullTempFileName);
                info.Delete();
            }
            catch
            {
            }

            mesh.Save(fileName, adj, materials, xFileFormat);
        }

        /// <summary>
        /// Returns a new stream through stream. After a successful round trip the stream holds the
        /// Text-format data written for the test, whatever xFileFormat says; only when the test
        /// throws is it replaced by a fresh stream saved in xFileFormat with all adjacency entries
        /// set to -1. A failure in that second save propagates to the caller.
        /// </summary>
        public static void SaveXMeshToMemoryStream(global::Microsoft.DirectX.Direct3D.Device device, Mesh mesh, int[] adj, ExtendedMaterial[] materials, XFileFormat xFileFormat, out MemoryStream stream)
        {
            stream = new MemoryStream();
            try
            {
                mesh.Save(stream, adj, materials, XFileFormat.Text);
                stream.Position = 0L;
                ExtendedMaterial[] testMaterials;
                Mesh testMesh = Mesh.FromStream(stream, MeshFlags.SystemMemory, device, out testMaterials);
                testMesh.Dispose();
            }
            catch
            {
                // since the first save failed, chances are one of the vertices have invalid neighbor faces in the adjacency array that is failing validation
                stream.Close();
                for (int i = 0; i < adj.Length; i++)
                {
                    adj[i] = -1;
                }
                stream = new MemoryStream();
                mesh.Save(stream, adj, materials, xFileFormat);
            }
        }

        /// <summary>
        /// Checks and repairs the adjacency of each mesh in the frame tree before handing the whole
        /// hierarchy and the animation controller to Mesh.SaveHierarchyToFile, with no user-data
        /// saver passed.
        /// </summary>
        public static void SaveHierarchyToXFile(Device device, string fileName, FrameDerived rootFrame, XFileFormat xFileFormat, AnimationController animationMixer)
        {
            DoXMeshSaveTest(device, rootFrame);
            Mesh.SaveHierarchyToFile(fileName, xFileFormat, rootFrame, animationMixer, null);
        }

        /// <summary>
        /// Walks the frame tree doing the in-memory round-trip test on each mesh container that has
        /// a mesh and adjacency, storing an all -1 adjacency back through SetAdjacency when the
        /// test throws. Children and siblings are visited through DoXMeshSaveTest.
        /// </summary>
        private static void DoXMeshSaveTest_Obselete(Device device, FrameDerived frame)
        {
            if (frame.MeshContainer != null)
            {
                if (frame.MeshContainer.MeshData.Mesh != null)
                {
                    MemoryStream stream = new MemoryStream();
                    int[] adjArray = frame.MeshContainer.GetAdjacency();
                    ExtendedMaterial[] materials = frame.MeshContainer.GetMaterials();
                    if (adjArray != null)
                    {
                        try
                        {
                            frame.MeshContainer.MeshData.Mesh.Save(stream, adjArray, materials, XFileFormat.Text);
                            stream.Position = 0L;
                            Mesh testMesh = Mesh.FromStream(stream, MeshFlags.SystemMemory, device, out materials);
                            testMesh.Dispose();
                        }
                        catch
                        {
                            for (int i = 0; i < adjArray.Length; i++)
                            {
                                adjArray[i] = -1;
                            }
                            frame.MeshContainer.SetAdjacency(adjArray);
                        }
                    }
                    stream.Close();
                }
            }
            if (frame.FrameFirstChild != null)
            {
                DoXMeshSaveTest(device, (FrameDerived)frame.FrameFirstChild);
            }
            if (frame.FrameSibling != null)
            {
                DoXMeshSaveTest(device, (FrameDerived)frame.FrameSibling);
            }
        }

        /// <summary>
        /// Recursive per-frame check used by SaveHierarchyToXFile: for a frame whose container has
        /// a mesh and adjacency, saves to a temporary text file and reloads; on failure regenerates
        /// adjacency with epsilon 0 and retries, and on a second failure writes all -1 entries.
        /// Each changed array is pushed back with SetAdjacency so the later hierarchy save uses it.
        /// Recursion goes first child then sibling, so stack depth grows with both tree depth and
        /// the length of sibling chains.
        /// </summary>
        private static void DoXMeshSaveTest(Device device, FrameDerived frame)
        {
            if (frame.MeshContainer != null)
            {

                if (frame.MeshContainer.MeshData.Mesh != null)
                {
                    // A temporary name is created for each frame with a mesh and deleted at the
                    // end of this branch, even when adjacency is null and nothing was written to
                    // it.
                    string fullTempFileName = CreateTemperaryTextureFileName();
                    int[] adjArray = frame.MeshContainer.GetAdjacency();
                    var materials = frame.MeshContainer.GetMaterials();
                    if (adjArray != null)
                    {
                        try
                        {
                            frame.MeshContainer.MeshData.Mesh.Save(fullTempFileName, adjArray, materials, XFileFormat.Text);
                            Mesh testMesh = Mesh.FromFile(fullTempFileName, MeshFlags.SystemMemory, device, out materials);
                            testMesh.Dispose();
                        }
                        catch
                        {
                            // since the first save failed, chances are one of the vertices have invalid neighbor faces in the adjacency array that is failing validation
                            try

                            {
                                // Epsilon 0 treats only vertices at identical positions as shared
                                // when recomputing neighbours; the result overwrites adjArray in
                                // place before it is stored back.
                                frame.MeshContainer.MeshData.Mesh.GenerateAdjacency(0f, adjArray);
                                frame.MeshContainer.SetAdjacency(adjArray);
                                frame.MeshContainer.MeshData.Mesh.Save(fullTempFileName, adjArray, materials, XFileFormat.Text);
                                Mesh secondTestMesh = Mesh.FromFile(fullTempFileName, MeshFlags.SystemMemory, device, out materials);
                                secondTestMesh.Dispose();
                            }
                            catch
                            {
                                for (int i = 0; i < adjArray.Length; i++)
                                {
                                    adjArray[i] = -1;
                                }
                                frame.MeshContainer.SetAdjacency(adjArray);
                            }
                        }
                    }
                    try
                    {
                        FileInfo info = new FileInfo(fullTempFileName);
                        info.Delete();
                    }
                    catch
                    {
                    }
                }
            }
            if (frame.FrameFirstChild != null)
            {
                DoXMeshSaveTest(device, (FrameDerived)frame.FrameFirstChild);
            }
            if (frame.FrameSibling != null)
            {
                DoXMeshSaveTest(device, (FrameDerived)frame.FrameSibling);
            }
        }

        /// <summary>
        /// Records an imported model: with overridingCharacterID -1 it adds a new entry to the
        /// character list; otherwise it keeps that ID, looks up its GUID in CharacterTable, and
        /// passes the GUID of the first CharacterMeshTable row as the current core mesh GUID. In
        /// both cases a fresh individual data set created for the ID is filled from the frame tree
        /// and the source and media files.
        /// </summary>
        public static void AddModelToDataSet(BaseCharacterHolder characterHolder, DataSet dsCharacterList, string studioName, string projectName, string groupName, string genericName, string typeName, FileManagerTwoPointOne.CharacterSourceFile sf, FileManagerTwoPointOne.CharacterMediaFile mf, FrameDerived frameRoot, int totalVertices, int totalFaces, string characterGuidIn, int overridingCharacterID, out int characterID, out int meshID, out string characterGuid)
        {
            characterID = -1;
            meshID = maxNameLength;
            characterGuid = null;


            if (overridingCharacterID == -1) // then we are not overwriting an existing character, just adding a new character
            {
                AddCharacterEntry(dsCharacterList, studioName, projectName, groupName, genericName, typeName, null, out characterID, out characterGuid);
            }
            else //  this is a existing character that might be getting a newly prepared hierarchy (mesh) ... or perhaps no change to mesh, just texture name
            {
                characterID = overridingCharacterID;
                // If no row has the ID, characterGuid stays null.
                foreach (DataRow dr in dsCharacterList.Tables["CharacterTable"].Rows)
                {
                    if ((int)dr["ID"] == overridingCharacterID)
                    {
                        characterGuid = (string)dr["GUID"];
                        break;
                    }
                }
            }
            string currentCoreMeshGuid = null;
            if (overridingCharacterID != -1)
            {
                DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(overridingCharacterID);
                if (dsCharacter != null)
                {
                    // Only the first mesh row is read; an empty table or a null data set leaves
                    // currentCoreMeshGuid null.
                    foreach (DataRow drCharacter in dsCharacter.Tables["CharacterMeshTable"].Rows)
                    {
                        currentCoreMeshGuid = (string)drCharacter["GUID"];
                        break;
                    }
                }
            }
            AnimationStorer.PopulateCharacterIndividualDataSetForModel(characterHolder, CreateCharacterIndividualDataSet(characterID), totalVertices, totalFaces, sf, mf, frameRoot, currentCoreMeshGuid);
            if (overridingCharacterID == -1)    // then we are not overriding an existing character, but adding a new character
            {
                // Only the new-character path changed the list, through AddCharacterEntry, so only
                // then is it written back.
                WriteCharacterListDataSet(dsCharacterList);
            }
        }

        /// <summary>
        /// Copies each frame's freshScale and freshScaleLength into FrameTable rows matched by
        /// frame name and writes the set back; rows with no matching frame are left alone, and any
        /// error, such as a missing data set, is silently ignored.
        /// </summary>
        public static void UpdateCharacterFrameFreshScale(Character character)
        {
            try
            {
                DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(character.characterID);
                foreach (DataRow dr in dsCharacter.Tables["FrameTable"].Rows)
                {
                    FrameDerived frame = character.GetFrame((string)dr["Name"]);
                    if (frame != null)
                    {
                        dr["Scale"] = frame.freshScale;
                        dr["ScaleLength"] = frame.freshScaleLength;
                    }
                }
                AnimationStorer.WriteCharacterIndividualDataSet(dsCharacter);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewrites the symmetry columns of each row with a matching frame. Counterpart name and
        /// IsLeftSide are first cleared to DBNull and filled in only when a counterpart is set and
        /// a frame of that name is found in this character, so a link to a frame not present is
        /// stored as empty.
        /// </summary>
        public static void UpdateCharacterFrameSymmetryInfo(Character character)
        {
            try
            {
                DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(character.characterID);
                foreach (DataRow dr in dsCharacter.Tables["FrameTable"].Rows)
                {
                    FrameDerived frame = character.GetFrame((string)dr["Name"]);
                    if (frame != null)
                    {
                        dr["IsSymmetryCenterFrame"] = frame.designPurposeProperies.isSymmetryCenterFrame;
                        dr["MirrorAxisIsZ"] = frame.designPurposeProperies.mirrorAxisIsZ;
                        dr["SymmetryCounterPartFrameName"] = DBNull.Value;
                        dr["IsLeftSide"] = DBNull.Value;
                        if (frame.designPurposeProperies.symmetryCounterPartFrame != null)
                        {
                            if (character.GetFrame(frame.designPurposeProperies.symmetryCounterPartFrame.Name) != null)
                            {
                                dr["SymmetryCounterPartFrameName"] = frame.designPurposeProperies.symmetryCounterPartFrame.Name;
                                dr["IsLeftSide"] = frame.designPurposeProperies.isLeftSide;
                            }
                        }
                    }
                }
                AnimationStorer.WriteCharacterIndividualDataSet(dsCharacter);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores each frame's TransformMatrixPrev into the sixteen MatM columns, row by row, as
        /// the start-up pose; a null character does nothing and errors are swallowed.
        /// </summary>
        public static void SetCharacterStartUpPose(Character character)
        {
            if (character != null)
            {
                try
                {
                    DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(character.characterID);
                    foreach (DataRow dr in dsCharacter.Tables["FrameTable"].Rows)
                    {
                        string frameName = (string)dr["Name"];
                        FrameDerived frame = character.GetFrame(frameName);
                        if (frame != null)
                        {
                            dr["MatM11"] = frame.TransformMatrixPrev.M11;
                            dr["MatM12"] = frame.TransformMatrixPrev.M12;
                            dr["MatM13"] = frame.TransformMatrixPrev.M13;
                            dr["MatM14"] = frame.TransformMatrixPrev.M14;
                            dr["MatM21"] = frame.TransformMatrixPrev.M21;
                            dr["MatM22"] = frame.TransformMatrixPrev.M22;
                            dr["MatM23"] = frame.TransformMatrixPrev.M23;
                            dr["MatM24"] = frame.TransformMatrixPrev.M24;
                            dr["MatM31"] = frame.TransformMatrixPrev.M31;
                            dr["MatM32"] = frame.TransformMatrixPrev.M32;
                            dr["MatM33"] = frame.TransformMatrixPrev.M33;
                            dr["MatM34"] = frame.TransformMatrixPrev.M34;
                            dr["MatM41"] = frame.TransformMatrixPrev.M41;
                            dr["MatM42"] = frame.TransformMatrixPrev.M42;
                            dr["MatM43"] = frame.TransformMatrixPrev.M43;
                            dr["MatM44"] = frame.TransformMatrixPrev.M44;
                        }
                    }
                    AnimationStorer.WriteCharacterIndividualDataSet(dsCharacter);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Stores the frames' current TransformationMatrix as the start position and refreshes the
        /// scale columns. Unlike the updaters above it has no try/catch, so a missing data set or
        /// table throws to the caller.
        /// </summary>
        public static void ResetCharacterFrameStartPosition(Character character)
        {
            if (character != null)
            {
                if (character is StandardCharacter)
                {
                    // For a StandardCharacter, SetRootFrameMatrixOnInitialStart runs first, so the
                    // matrices read below are taken after that call.
                    SetRootFrameMatrixOnInitialStart(character, false);
                }
                DataSet dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(character.characterID);
                foreach (DataRow dr in dsCharacter.Tables["FrameTable"].Rows)
                {
                    string frameName = (string)dr["Name"];
                    FrameDerived frame = character.GetFrame(frameName);
                    if (frame != null)
                    {
                        dr["MatM11"] = frame.TransformationMatrix.M11;
                        dr["MatM12"] = frame.TransformationMatrix.M12;
                        dr["MatM13"] = frame.TransformationMatrix.M13;
                        dr["MatM14"] = frame.TransformationMatrix.M14;
                        dr["MatM21"] = frame.TransformationMatrix.M21;
                        dr["MatM22"] = frame.TransformationMatrix.M22;
                        dr["MatM23"] = frame.TransformationMatrix.M23;
                        dr["MatM24"] = frame.TransformationMatrix.M24;
                        dr["MatM31"] = frame.TransformationMatrix.M31;
                        dr["MatM32"] = frame.TransformationMatrix.M32;
                        dr["MatM33"] = frame.TransformationMatrix.M33;
                        dr["MatM34"] = frame.TransformationMatrix.M34;
                        dr["MatM41"] = frame.TransformationMatrix.M41;
                        dr["MatM42"] = frame.TransformationMatrix.M42;
                        dr["MatM43"] = frame.TransformationMatrix.M43;
                        dr["MatM44"] = frame.TransformationMatrix.M44;
                    }
                }
                // This pass goes frame by frame over allFrames; a frame with a null name matches a
                // row whose Name is empty, and only the first matching row is updated.
                foreach (FrameDerived frame in character.allFrames)
                {
                    string frameName;
                    if (frame.Name != null)
                        frameName = frame.Name;
                    else
                        frameName = string.Empty;
                    foreach (DataRow dr in dsCharacter.Tables["FrameTable"].Rows)
                    {
                        if (frameName == ((string)dr["Name"]))
                        {
                            dr["Scale"] = frame.freshScale;
                            dr["ScaleLength"] = frame.freshScaleLength;
                            break;
                        }
                    }
                }
                AnimationStorer.WriteCharacterIndividualDataSet(dsCharacter);
            }
        }

        /// <summary>
        /// Formats a byte count with en-US grouping whatever the current culture, using decimal
        /// units of 1000 and strict thresholds, so exactly 1,000 bytes stays "1,000  bytes".
        /// Example: 1,500,000 is over 1,000,000 but not over 1,000,000,000, giving "1.50  MB  (
        /// 1,500,000  bytes )"; 999 gives "999  bytes".
        /// </summary>
        public static string GetFileSizeString(long numBytes)
        {
            NumberFormatInfo numberFormat = new CultureInfo("en-US", false).NumberFormat;
            string strBytes = numBytes.ToString("N0", numberFormat) + "  bytes";
            string szSize = strBytes;
            // determine if size is in Gigabytes
            if (numBytes > (1000 * 1000 * 1000))
            {
                // 1000 * 1000 * 1000 is 1,000,000,000, within int range; float keeps about seven
                // significant digits, enough for the two decimals shown.
                float sizeGB = ((float)numBytes) / ((float)(1000 * 1000 * 1000));
                szSize = sizeGB.ToString("N2", numberFormat) + "  GB  ( " + strBytes + " )";
            }
            else if (numBytes > (1000 * 1000))
            {
                float sizeMB = ((float)numBytes) / ((float)(1000 * 1000));
                szSize = sizeMB.ToString("N2", numberFormat) + "  MB  ( " + strBytes + " )";
            }
            else if (numBytes > 1000)
            {
                float sizeKB = ((float)numBytes) / ((float)1000);
                szSize = sizeKB.ToString("N2", numberFormat) + "  KB  ( " + strBytes + " )";
            }
            return szSize;
        }
    }
}
