/*
 * Turns a parsed COLLADA document into scene, model and character data for the editor.
 * GetSceneFileInfo checks the visual scene that the document's scene element instances. If it is a
 * scene file in the right mode, it splits that scene's top-level nodes into characters and lights
 * and lets the user choose what to load in a dialog. GetSceneList and RetrieveSceneInfo let a
 * caller pick a visual scene by name. They mirror its nodes into a tree view, group the nodes into
 * models and resolve each animation channel's sampler inputs into keyframe arrays, storing models
 * and animationSetsInSelectedScene on the instance. CreateCharacters relies on that stored state
 * to build and save one character per model, then drops the geometry, controller and visual-scene
 * libraries and optionally retrieves animations.
 */
namespace LanlaNor.AnimationDesign
{
    #region Using Directives
    using System;
    using System.Collections;
    using System.Windows.Forms;
    using System.Data;
    using System.Drawing;
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using Microsoft.DirectX.Direct3DX;
    #endregion

    public partial class ModelFormatConverter
    {

        private partial class Collada
        {
            /// <summary>
            /// Every out value is reset to false, empty lists or Color.Empty before any check. Any
            /// early stop (no instanced scene, not a scene file, wrong mode) therefore returns
            /// empty results with canceled still false. Only the dialog at the end can set
            /// canceled, loadObjects or applyLights.
            /// </summary>
            public void GetSceneFileInfo(
                bool currentlyInModelingMode,
                out bool isSceneFile,
                out bool isSceneModeCorrect,
                out bool canceled,
                out ArrayList characterNames,
                out ArrayList characterIDs,
                out ArrayList characterMeshIDs,
                out ArrayList characterMatrices,
                out ArrayList characterScales,
                out Color ambientColor,
                out bool ambientColorValid,
                out ArrayList lightObjects,
                out bool loadObjects,
                out bool applyLights
                )
            {

                isSceneFile = false;
                isSceneModeCorrect = false;
                canceled = false;

                characterNames = new ArrayList();
                characterIDs = new ArrayList();
                characterMeshIDs = new ArrayList();
                characterMatrices = new ArrayList();
                characterScales = new ArrayList();
                ambientColor = Color.Empty;
                ambientColorValid = false;
                lightObjects = new ArrayList();
                loadObjects = false;
                applyLights = false;
                // Both flags are worked out whenever an instanced scene exists, even if later
                // steps are skipped, so the caller can tell "not a scene file" apart from "scene
                // file for the other mode".
                if (scene != null && scene.instance_visual_scene != null)
                {
                    isSceneFile = scene.scene_file;

                    if (currentlyInModelingMode)
                    {
                        // The mode strings are compared exactly, so the case must match: a scene
                        // saved in modeling mode is accepted only when the caller says it is
                        // currently in modeling mode.
                        isSceneModeCorrect = scene.sceneMode == "MODELING";
                    }
                    else
                    {
                        isSceneModeCorrect = scene.sceneMode == "ANIMATION";
                    }
                    if (isSceneFile == true)
                    {
                        if (isSceneModeCorrect == true)
                        {

                            if (scene.instance_visual_scene != null)
                            {


                                ArrayList characterNodes = new ArrayList();
                                ArrayList lightNodes = new ArrayList();

                                // A visual scene is found by matching the instance URL against "#"
                                // plus its id, so url "#Scene1" selects the scene with id
                                // "Scene1". The loop variable scene hides the field of the same
                                // name, which is why the field is reached through this.scene.
                                foreach (Library_visual_scenes ar_library_visual_scene in this.ar_library_visual_scenes)
                                {
                                    foreach (Visual_scene scene in ar_library_visual_scene.ar_visual_scene)
                                    {
                                        if (this.scene.instance_visual_scene.url == "#" + scene.id)
                                        {
                                            foreach (Node node in scene.ar_node)
                                            {
                                                // Only top-level nodes of the matched scene are
                                                // looked at. A node with light instances counts as a
                                                // light only if its first instance has a resolved
                                                // light; otherwise it is dropped and goes into
                                                // neither list. Every node without light instances
                                                // is a character candidate.
                                                if (node.ar_instance_light != null && node.ar_instance_light.Count > 0)
                                                {
                                                    if (((Instance_light)node.ar_instance_light[0]).light != null)
                                                    {
                                                        lightNodes.Add(node);
                                                    }
                                                }
                                                else
                                                {
                                                    characterNodes.Add(node);
                                                }
                                            }
                                            // This break leaves only the scene loop of the current
                                            // library, so later libraries are still searched.
                                            break;
                                        }
                                    }
                                }

                                string id, sid;
                                Matrix matrix;
                                foreach (Node node in characterNodes)
                                {
                                    // A character is reported only when name, id and sid are all
                                    // non-empty; sid is what is passed back as the mesh id. The
                                    // five lists grow together, so entry i in each describes the
                                    // same node.
                                    if (node.name != null && node.name != string.Empty)
                                    {
                                        id = node.id;
                                        sid = node.sid;
                                        if (sid != null && sid != string.Empty && id != null && id != string.Empty)
                                        {
                                            characterNames.Add(node.name);
                                            characterIDs.Add(id);
                                            characterMeshIDs.Add(sid);
                                            matrix = node.Matrix;
                                            // The scale is read before normalizing: it is the
                                            // length of the matrix's first row. For example, a
                                            // first row of (2, 0, 0) gives scale 2, while the
                                            // normalized matrix stored alongside it has a unit
                                            // first row.
                                            Vector3 vt = new Vector3(matrix.M11, matrix.M12, matrix.M13);
                                            matrix = My3DUtil.NormalizeMatrix(matrix);
                                            // The normalized matrix is converted from right-handed
                                            // coordinates using the document's up axis before it
                                            // is stored.
                                            characterMatrices.Add(ModelFormatConverter.ConvertFromRightHanded(matrix, importMiscInfo.upAxisType));
                                            characterScales.Add(vt.Length());
                                        }
                                    }
                                }

                                Light light;
                                foreach (Node node in lightNodes)
                                {
                                    light = ((Instance_light)node.ar_instance_light[0]).light;
                                    // Light types are compared exactly. An ambient light only sets
                                    // the ambient color, so when several appear the last one wins.
                                    // Directional lights each become a LightObject. Every other
                                    // type, such as point or spot, is skipped.
                                    if (light.lightType == "ambient")
                                    {
                                        ambientColor = light.color_common;
                                        ambientColorValid = true;
                                    }
                                    else if (light.lightType == "directional")
                                    {
                                        // The light index passed in is the list count before
                                        // adding, so the directional lights get indices 0, 1, 2
                                        // and so on, in node order.
                                        AbstractGraphicWindow.LightObject graphicLight = new AbstractGraphicWindow.LightObject(graphicWindow, lightObjects.Count);
                                        lightObjects.Add(graphicLight);
                                        graphicLight.Enabled = true;
                                        graphicLight.Diffuse = light.color_common;
                                        graphicLight.Ambient = light.ambientColor;
                                        graphicLight.Specular = light.specularColor;

                                        // Unlike character matrices, the light matrix is converted
                                        // without normalizing first. The direction is the first
                                        // row of the converted matrix, normalized afterwards, so
                                        // any node scale does not change it.
                                        matrix = ModelFormatConverter.ConvertFromRightHanded(node.Matrix, importMiscInfo.upAxisType);
                                        Vector3 vt = new Vector3(matrix.M11, matrix.M12, matrix.M13);
                                        vt.Normalize();
                                        graphicLight.Direction = vt;
                                    }
                                }
                                // The dialog is told how many characters and light nodes were
                                // found. The light count covers every resolved light node,
                                // including ambient lights and types that were skipped. Any result
                                // other than OK counts as a cancel.
                                LoadSceneForm form = new LoadSceneForm(characterNames.Count, lightNodes.Count, graphicWindow, null);
                                if (form.ShowDialog() == DialogResult.OK)
                                {
                                    applyLights = form.ApplyLights;
                                    loadObjects = form.LoadObjects;
                                }
                                else
                                {
                                    canceled = true;
                                }
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Scene names are listed in library order, one per visual scene. The default name is
            /// the name of the scene the instanced URL points at, or null when there is no
            /// instanced scene or no id matches.
            /// </summary>
            public void GetSceneList(out ArrayList sceneNames, out string defaultSceneName)
            {
                sceneNames = new ArrayList();
                foreach (Library_visual_scenes ar_library_visual_scene in ar_library_visual_scenes)
                {
                    foreach (Visual_scene scene in ar_library_visual_scene.ar_visual_scene)
                    {
                        sceneNames.Add(scene.name);
                    }
                }
                defaultSceneName = null;
                if (scene != null && scene.instance_visual_scene != null)
                {
                    foreach (Library_visual_scenes ar_library_visual_scene in ar_library_visual_scenes)
                    {
                        foreach (Visual_scene scene in ar_library_visual_scene.ar_visual_scene)
                        {
                            if (this.scene.instance_visual_scene.url == "#" + scene.id)
                            {
                                defaultSceneName = scene.name;
                                // This break leaves only the inner loop, so if several libraries
                                // hold a matching id, the last match sets the default name.
                                break;
                            }
                        }
                    }

                }
            }

            /// <summary>
            /// Scenes are matched by name, not id. The break ends only the inner loop, so a
            /// same-named scene in a later library replaces an earlier match. When nothing matches,
            /// the tree is left unchanged and GroupSceneModels is still called with null.
            /// </summary>
            public void RetrieveSceneInfo(string sceneName, TreeNodeCollection nodes, out int numModels, out ArrayList animationSetNames, out ArrayList animationSetAniLengths)
            {
                animationSetNames = new ArrayList();
                animationSetAniLengths = new ArrayList();

                Visual_scene selectedVisualScene = null;
                foreach (Library_visual_scenes ar_library_visual_scene in ar_library_visual_scenes)
                {
                    foreach (Visual_scene scene in ar_library_visual_scene.ar_visual_scene)
                    {
                        if (scene.name == sceneName)
                        {
                            selectedVisualScene = scene;
                            break;
                        }
                    }
                }

                if (selectedVisualScene != null)
                {
                    foreach (Node node in selectedVisualScene.ar_node)
                    {
                        GrowNodeList(nodes, node);
                    }
                }
                GroupSceneModels(selectedVisualScene);
                // numModels is the number of models GroupSceneModels built for the selected scene;
                // that list also decides which animation sets count below.
                numModels = models.Count;

                //update animationSetsInSelectedScene
                {
                    // A set belongs to the selected scene when any channel of any of its
                    // animations targets a node whose model is in models. Setting first and
                    // breaking out of both inner loops adds each set at most once.
                    ArrayList newAnimationSetsInSelectedScene = new ArrayList();
                    bool first;
                    foreach (AnimationSet set in animationSets)
                    {
                        foreach (Animation ani in set.animations)
                        {
                            first = false;
                            foreach (Channel chan in ani.ar_channel)
                            {
                                if (chan.node != null && models.Contains(chan.node.model))
                                {
                                    newAnimationSetsInSelectedScene.Add(set);
                                    first = true;
                                    break;
                                }
                            }
                            if (first) break;
                        }
                    }
                    // The previous list is replaced, not merged, so only sets for the scene chosen
                    // last remain. CreateCharacters indexes this list.
                    animationSetsInSelectedScene = newAnimationSetsInSelectedScene;

                    foreach (AnimationSet set in animationSetsInSelectedScene)
                    {
                        if (set.animations != null && set.animations.Count > 0)
                        {

                            // generalFlag on Model is used as a scratch mark for each set. It is
                            // cleared on every model, set on each model a channel of this set
                            // targets, and then the marked models are added to set.models in
                            // models order. A model is added only once per set even when many
                            // channels target it.
                            foreach (Model model in models)
                            {
                                model.generalFlag = false;
                            }
                            foreach (Animation ani in set.animations)
                            {
                                foreach (Channel chan in ani.ar_channel)
                                {
                                    if (chan.node != null && chan.node.model != null)
                                    {
                                        chan.node.model.generalFlag = true;
                                    }
                                }
                            }
                            foreach (Model model in models)
                            {
                                if (model.generalFlag)
                                {
                                    set.models.Add(model);
                                }
                            }
                        }
                    }

                    Sampler selectedSampler;
                    Source selectedSource;
                    int size;
                    int num1, num2, num3;
                    // Each channel is resolved through two lookups inside its own animation.
                    // First, channel.source "#id" selects a sampler; then each sampler input "#id"
                    // selects a source. The source's semantic decides which channel array is
                    // filled. Channels with no matching sampler, or inputs with no matching
                    // source, are left as they are.
                    foreach (AnimationSet set in animationSetsInSelectedScene)
                    {
                        if (set.models.Count > 0 && set.animations != null && set.animations.Count > 0)
                        {
                            foreach (Animation ani in set.animations)
                            {
                                foreach (Channel chan in ani.ar_channel)
                                {
                                    {
                                        if (chan.source != null && chan.transformObject != null)
                                        {
                                            selectedSampler = null;
                                            foreach (Sampler sampler in ani.ar_sampler)
                                            {
                                                if (chan.source == "#" + sampler.id)
                                                {
                                                    selectedSampler = sampler;
                                                    break;
                                                }
                                            }
                                            if (selectedSampler != null)
                                            {
                                                foreach (InputLocal input in selectedSampler.ar_input)
                                                {
                                                    selectedSource = null;
                                                    foreach (Source source in ani.ar_source)
                                                    {
                                                        if (input.source == "#" + source.id)
                                                        {
                                                            selectedSource = source;
                                                            break;
                                                        }
                                                    }
                                                    if (selectedSource != null)
                                                    {
                                                        if (input.semantic == "INPUT" && selectedSource.float_array != null && selectedSource.float_array.floats != null)
                                                        {
                                                            // INPUT holds the key times. The channel length is
                                                            // its last time, and the set length is the largest
                                                            // channel length. For example, times [0, 0.5, 1.2]
                                                            // give a channel length of 1.2.
                                                            chan.floatInput = selectedSource.float_array.floats;
                                                            chan.animationLength = chan.floatInput[chan.floatInput.Length - 1];
                                                            if (set.animationLength < chan.animationLength) set.animationLength = chan.animationLength;
                                                        }
                                                        else if (input.semantic == "OUTPUT" && selectedSource.float_array != null && selectedSource.float_array.floats != null)
                                                        {
                                                            // Output values are grouped by stride: 1 gives
                                                            // scalars, 3 gives Vector3 and 4 gives Vector4. Any
                                                            // other stride leaves all outputs unset. The
                                                            // division truncates, so 10 floats at stride 3 give
                                                            // 3 vectors and the last float is ignored.
                                                            if (selectedSource.stride == 1)
                                                            {
                                                                chan.floatOutput = selectedSource.float_array.floats;
                                                            }
                                                            else if (selectedSource.stride == 3)
                                                            {
                                                                chan.vector3Output = new Vector3[selectedSource.float_array.floats.Length / 3];
                                                                for (size = 0; size < chan.vector3Output.Length; size++)
                                                                {
                                                                    chan.vector3Output[size].X = selectedSource.float_array.floats[3 * size];
                                                                    chan.vector3Output[size].Y = selectedSource.float_array.floats[3 * size + 1];
                                                                    chan.vector3Output[size].Z = selectedSource.float_array.floats[3 * size + 2];
                                                                }
                                                            }
                                                            else if (selectedSource.stride == 4)
                                                            {
                                                                chan.vector4Output = new Vector4[selectedSource.float_array.floats.Length / 4];
                                                                for (size = 0; size < chan.vector4Output.Length; size++)
                                                                {
                                                                    chan.vector4Output[size].X = selectedSource.float_array.floats[4 * size];
                                                                    chan.vector4Output[size].Y = selectedSource.float_array.floats[4 * size + 1];
                                                                    chan.vector4Output[size].Z = selectedSource.float_array.floats[4 * size + 2];
                                                                    chan.vector4Output[size].W = selectedSource.float_array.floats[4 * size + 3];
                                                                }
                                                            }
                                                        }
                                                        else if (input.semantic == "IN_TANGENT" && selectedSource.float_array != null && selectedSource.float_array.floats != null)
                                                        {
                                                            num1 = 0;
                                                            // Tangent sources are read only for even strides
                                                            // from 2 to 8, which give stride/2 (x, y) pairs per
                                                            // key. Odd strides, or strides of 10 and up, leave
                                                            // tangents unset.
                                                            if (selectedSource.stride % 2 == 0 && selectedSource.stride > 0 && selectedSource.stride < 10) num1 = (int)selectedSource.stride / 2;

                                                            if (num1 > 0)
                                                            {
                                                                // ar_inTangents[k][i] is pair k of key i. For
                                                                // example, with stride 6, pair 1 of key 2 is read
                                                                // from floats 14 and 15 (6*2 + 1*2, plus 1).
                                                                chan.ar_inTangents = new Vector2[num1][];
                                                                num2 = selectedSource.float_array.floats.Length / (int)selectedSource.stride;

                                                                for (num3 = 0; num3 < num1; num3++)
                                                                    chan.ar_inTangents[num3] = new Vector2[num2];
                                                                for (size = 0; size < num2; size++)
                                                                {
                                                                    for (num3 = 0; num3 < num1; num3++)
                                                                    {
                                                                        chan.ar_inTangents[num3][size].X = selectedSource.float_array.floats[selectedSource.stride * size + num3 * 2];
                                                                        chan.ar_inTangents[num3][size].Y = selectedSource.float_array.floats[selectedSource.stride * size + num3 * 2 + 1];
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (input.semantic == "OUT_TANGENT" && selectedSource.float_array != null && selectedSource.float_array.floats != null)
                                                        {
                                                            num1 = 0;
                                                            if (selectedSource.stride % 2 == 0 && selectedSource.stride > 0 && selectedSource.stride < 10) num1 = (int)selectedSource.stride / 2;

                                                            if (num1 > 0)
                                                            {
                                                                // Out tangents use the same layout and stride rule
                                                                // as in tangents above: ar_outTangents[k][i] holds
                                                                // pair k of key i.
                                                                chan.ar_outTangents = new Vector2[num1][];
                                                                num2 = selectedSource.float_array.floats.Length / (int)selectedSource.stride;

                                                                for (num3 = 0; num3 < num1; num3++)
                                                                    chan.ar_outTangents[num3] = new Vector2[num2];
                                                                for (size = 0; size < num2; size++)
                                                                {
                                                                    for (num3 = 0; num3 < num1; num3++)
                                                                    {
                                                                        chan.ar_outTangents[num3][size].X = selectedSource.float_array.floats[selectedSource.stride * size + num3 * 2];
                                                                        chan.ar_outTangents[num3][size].Y = selectedSource.float_array.floats[selectedSource.stride * size + num3 * 2 + 1];
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (input.semantic == "INTERPOLATION" && selectedSource.name_array != null && selectedSource.name_array.names != null)
                                                        {
                                                            // Interpolation names come from a name array rather
                                                            // than a float array, so the check is on name_array.
                                                            chan.interpolations = selectedSource.name_array.names;
                                                        }


                                                    }

                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        // A name and length are added for every set in
                        // animationSetsInSelectedScene, including sets skipped above, whose length
                        // is left unchanged. The two returned lists therefore stay index-aligned
                        // with that list, which CreateCharacters relies on when it reads
                        // scaleToLengths by the same index.
                        animationSetNames.Add(set.name);
                        animationSetAniLengths.Add(set.animationLength);
                    }
                }
            }

            /// <summary>
            /// Walks the node hierarchy depth first and adds one tree item per node, labeled with
            /// its name and nested like the nodes. It also clears generalFlag on every node it
            /// visits, before GroupSceneModels runs.
            /// </summary>
            void GrowNodeList(TreeNodeCollection nodes, Node node)
            {
                node.generalFlag = false;
                TreeNode tn = new TreeNode(node.name);
                nodes.Add(tn);
                foreach (Node n in node.ar_node)
                {
                    GrowNodeList(tn.Nodes, n);
                }
            }
            /// <summary>
            /// Keeps building Model objects from the scene until one comes back with no nodes. That
            /// empty model is thrown away and ends the loop; it is the only way out.
            /// </summary>
            void GroupSceneModels(Visual_scene vScene)
            {
                this.models.Clear();
                while (true)
                {
                    Model model = new Model(this, vScene);
                    if (model.nodes.Count <= 0) break;
                    models.Add(model);
                }
            }

            /// <summary>
            /// Reads one boxed int per entry of animationSetsInSelectedScene from scaleToLengths,
            /// in the same order, so the list needs at least that many entries and a value of
            /// another boxed type throws InvalidCastException. Returns true if at least one model's
            /// character was saved.
            /// </summary>
            public bool CreateCharacters(AbstractGraphicWindow graphicWindow, string typeName, DataSet dsCharacterList, string studioName, string projectName, string groupName, string characterName, ArrayList existingCharacterNames, ArrayList scaleToLengths)
            {

                for (int cnt = 0; cnt < this.animationSetsInSelectedScene.Count; cnt++)
                {
                    AnimationSet set = (AnimationSet)this.animationSetsInSelectedScene[cnt];
                    set.scaleToLength = (int)scaleToLengths[cnt];
                }

                bool success = false;
                string charName, charNameX;
                ArrayList charNames = new ArrayList();
                ArrayList charNamesX = new ArrayList();
                ArrayList characterHolders = new ArrayList();
                BaseCharacterHolder characterHolder;

                foreach (Library_geometries ar_library_geometry in this.ar_library_geometries)
                {
                    foreach (Geometry geometry in ar_library_geometry.ar_geometry)
                    {
                        // All ordinary meshes are converted in an earlier, separate pass. This
                        // way, when a convex mesh copies from its source in the next pass, that
                        // source has already been converted.
                        if (geometry.mesh != null && !(geometry.mesh is Convex_mesh))
                        {
                            geometry.mesh.ConvertToMeshData();
                        }

                    }
                }

                foreach (Library_geometries ar_library_geometry in this.ar_library_geometries)
                {
                    foreach (Geometry geometry in ar_library_geometry.ar_geometry)
                    {
                        if (geometry.mesh != null && geometry.mesh is Convex_mesh)
                        {
                            // Each convex mesh gets a fresh visited list. Its convex_hull_of
                            // reference is followed until it reaches a non-convex mesh. If none is
                            // found, the convex mesh is left as it is.
                            string url = ((Convex_mesh)geometry.mesh).convex_hull_of;
                            ArrayList runThroughGeometries = new ArrayList();
                            Mesh meshResource = SearchConvexMeshSource(url, runThroughGeometries);
                            if (meshResource != null) meshResource.CopyContents(geometry.mesh);
                        }
                    }
                }


                foreach (Model model in this.models)
                {
                    // charName is made unique against the existing names, and charNameX is made
                    // unique from charName plus "_x". Both are added to existingCharacterNames so
                    // the next model's names avoid them. CreateCharacter gets the requested
                    // characterName; the unique name is assigned later.
                    charName = My3DUtil.GetUniqueName(existingCharacterNames, characterName);
                    characterHolder = model.CreateCharacter(characterName, graphicWindow);
                    if (characterHolder != null)
                    {
                        charNameX = My3DUtil.GetUniqueName(existingCharacterNames, charName + "_x");
                        existingCharacterNames.Add(charName);
                        existingCharacterNames.Add(charNameX);

                        characterHolders.Add(characterHolder);
                        charNames.Add(charName);
                        charNamesX.Add(charNameX);
                    }
                    else
                    {
                        // Null placeholders keep characterHolders, charNames and charNamesX
                        // index-aligned with models, so the next loop can pair them by the same
                        // index.
                        characterHolders.Add(null);
                        charNames.Add(null);
                        charNamesX.Add(null);
                    }

                }
                //change names here

                for (int cnt = 0; cnt < characterHolders.Count; cnt++)
                {
                    Model model = (Model)models[cnt];
                    characterHolder = (BaseCharacterHolder)(characterHolders[cnt]);
                    if (characterHolder != null)
                    {
                        charName = (string)charNames[cnt];
                        charNameX = (string)charNamesX[cnt];

                        characterHolder.name = charName;
                        // Only a successful save links the holder to the model and records its
                        // studio, project, group and "_x" names. A single successful save makes
                        // the whole call return true.
                        if (AnimationStorer.SaveCharacterHolder(dsCharacterList, characterHolder, null, studioName, projectName, groupName, characterHolder.name, typeName, -1))
                        {
                            model.characterHolder = characterHolder;
                            success = true;
                            model.studioName = studioName;
                            model.projectName = projectName;
                            model.groupName = groupName;
                            model.characterNameTempX = charNameX;
                        }
                    }

                    // Models left without a character lose their node frame table.
                    if (model.characterHolder == null) model.node_frame_Table = null;
                }
                // Once the libraries are cleared, GetSceneFileInfo, GetSceneList,
                // RetrieveSceneInfo and SearchConvexMeshSource would throw NullReferenceException
                // when they enumerate them. This is why character creation comes last for an
                // instance.
                ar_library_controllers = null;
                ar_library_geometries = null;
                ar_library_visual_scenes = null;

                // Errors from animation retrieval are caught and shown only while debugging. They
                // never change the returned success value.
                if (importMiscInfo.importAnimation == true)
                {
                    try
                    {
                        RetrieveAnimations(dsCharacterList);
                    }
                    catch (Exception excep)
                    {
                        if (this.graphicWindow.Debuging)
                        {
                            MessageBox.Show(excep.ToString());
                        }
                    }
                }


                return success;
            }

            /// <summary>
            /// Returns the first non-convex mesh reached by following convex_hull_of references, or
            /// null when no id matches. The visited list stops cycles: if A is a hull of B and B is
            /// a hull of A, starting from "#B" visits B, then A, then finds B again and returns
            /// null.
            /// </summary>
            private Mesh SearchConvexMeshSource(string url, ArrayList runThroughGeometries)
            {
                foreach (Library_geometries ar_library_geometry in ar_library_geometries)
                {
                    foreach (Geometry geometry in ar_library_geometry.ar_geometry)
                    {
                        if ("#" + geometry.id == url)
                        {
                            if (!runThroughGeometries.Contains(geometry))
                            {
                                runThroughGeometries.Add(geometry);
                            }
                            else
                            {
                                return null;
                            }
                            if (!(geometry.mesh is Convex_mesh)) return geometry.mesh;
                            return SearchConvexMeshSource(((Convex_mesh)geometry.mesh).convex_hull_of, runThroughGeometries);
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Passes this converter's graphicWindow along with the holder and names to the static
            /// ModelFormatConverter.CreateAnimationCharacter.
            /// </summary>
            Character CreateAnimationCharacter(BaseCharacterHolder character, DataSet dsCharacterList, string studioName, string projectName, string groupName, string characterNameTempX)
            {
                return ModelFormatConverter.CreateAnimationCharacter(graphicWindow, character, dsCharacterList, studioName, projectName, groupName, characterNameTempX);
            }
        }
    }
}
