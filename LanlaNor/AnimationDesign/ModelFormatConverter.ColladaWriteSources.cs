/*
 * Turns polygon meshes and per-vertex data into COLLADA XML, and loads a COLLADA document back
 * into library lists that it then links together. On export, the source writers emit <source>
 * blocks of floats, vectors, UVs or colours. The primitive writers emit <triangles> or <polylist>,
 * and the offsets of their <input> elements must match the order of the index columns written into
 * <p>. On import, Read calls ReadInternal to fill the ar_library_* lists and scene. Depending on
 * importMiscInfo.forSceneImporting, it then resolves id references between them and gives scenes
 * and animation sets usable names. The flags in exportMiscInfo decide which inputs and index
 * columns appear, and both primitive writers keep their input lists and per-vertex columns in step
 * under the same flags.
 */
using System;
using System.Collections;
using System.Xml;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
    partial class ModelFormatConverter
    {
        

        private partial class Collada
        {
            #region Export
            /// <summary>
            /// Writes one &lt;triangles&gt; primitive for polys, fan-triangulating each polygon
            /// from its first vertex, so a polygon of n vertices becomes n-2 triangles. When
            /// exportGrouping is set, polys must hold at least one BasePolygon, because the name
            /// comes from polys[0]. Only that first polygon's groups and smoothFlags name the whole
            /// element, whatever the other polygons hold.
            /// </summary>
            private void Write_triangles_Element(XmlWriter writer, BaseComponent component, ArrayList polys, string mtrName, string verticesID, string positionSourceID, string normalSourceID, string tangentSourceID,
                string bitangentSourceID, string vertexColorSourceID, string uvSourceID)
            {
                writer.WriteStartElement("triangles");
                // The name encodes grouping as each polygon group index followed by "^", then the
                // smooth flags; groups 2 and 5 with smoothFlags 1 give "2^5^1". A polygon with no
                // group holder gives just the smooth flags.
                if (exportMiscInfo.exportGrouping)
                {
                    BasePolygon p = (BasePolygon)polys[0];
                    string name = string.Empty;
                    if (p.polygonGroupHolder != null)
                        foreach (PolygonGroup group in p.polygonGroupHolder.polyGroups)
                            name += group.index.ToString() + "^";
                    name += p.smoothFlags.ToString();
                    writer.WriteAttributeString("name", name);
                }

                // A null material name leaves the attribute out, so the primitive carries no
                // material binding.
                if (mtrName != null)
                    writer.WriteAttributeString("material", mtrName);

                // count is the triangle total after fanning: a triangle adds 1, a quad 2 and a
                // pentagon 3, so one quad plus one triangle gives count 3.
                int count = 0;
                foreach (BasePolygon p in polys)
                    count += p.vertices.Length - 2;
                writer.WriteAttributeString("count", count.ToString());
                // Offsets are handed out in writing order. With texture and vertex colour both on,
                // the inputs get VERTEX 0, NORMAL 1, TANGENT 2, BINORMAL 3, COLOR 4 and TEXCOORD
                // 5; with only colour on, they are VERTEX 0, NORMAL 1 and COLOR 2. Each vertex in
                // <p> then carries one index per input, in this same order.
                int offset = 0;
                Write_input_Element(writer, "VERTEX", "#" + verticesID, offset);
                offset++;
                Write_input_Element(writer, "NORMAL", "#" + normalSourceID, offset);
                offset++;
                // Tangent and binormal inputs appear only with texture export, and their index
                // columns below are written under the same flag, so each tuple stays as wide as
                // the number of inputs.
                if (exportMiscInfo.exportTexture)
                {
                    Write_input_Element(writer, "TANGENT", "#" + tangentSourceID, offset);
                    offset++;
                    Write_input_Element(writer, "BINORMAL", "#" + bitangentSourceID, offset);
                    offset++;
                }
                if (exportMiscInfo.exportVertexColor)
                {
                    Write_input_Element(writer, "COLOR", "#" + vertexColorSourceID, offset);
                    offset++;
                }
                // TEXCOORD is placed after COLOR, not beside TANGENT, so its index column must
                // also come last in each tuple below.
                if (exportMiscInfo.exportTexture)
                {
                    Write_input_Element(writer, "TEXCOORD", "#" + uvSourceID, offset);
                    offset++;
                }
                writer.WriteStartElement("p");
                // For each polygon, triangle i is (v0, v[i+1], v[i+2]); a quad v0..v3 yields
                // (v0,v1,v2) then (v0,v2,v3), keeping the polygon's winding.
                foreach (BasePolygon p in polys)
                {
                    BaseVertex v0 = p.vertices[0];
                    for (int i = 0; i < p.vertices.Length - 2; i++)
                    {
                        BaseVertex mv1 = p.vertices[i + 1];
                        BaseVertex mv2 = p.vertices[i + 2];
                        ArrayList mvs = new ArrayList();
                        mvs.Add(v0);
                        mvs.Add(mv1);
                        mvs.Add(mv2);
                        foreach (BaseVertex mv in mvs)
                        {
                            // First column: the vertex index, read through the VERTEX input.
                            writer.WriteString(mv.index.ToString() + " ");

                            // Normal column: the index of the first smooth group of this vertex
                            // whose polygon list contains p, or 0 when none does, so one vertex
                            // can point at different normals on faces of different smooth groups.
                            int faceSmoothFlag = 0;
                            foreach (VertexSmoothGroup group in mv.smoothGroups)
                                if (BasePolygon.Contains(p, group.polys))
                                {
                                    faceSmoothFlag = group.index;
                                    break;
                                }
                            writer.WriteString(faceSmoothFlag.ToString() + " ");
                            // Tangent and binormal columns both use the attaching-group index,
                            // found the same way as the smoothing one and 0 when no group of this
                            // vertex contains p. It is written twice, once per input.
                            if (exportMiscInfo.exportTexture)
                            {
                                int faceAttachFlag = 0;
                                foreach (VertexAttachingGroup group in mv.attachingGroups)
                                    if (BasePolygon.Contains(p, group.polys))
                                    {
                                        faceAttachFlag = group.index;
                                        break;
                                    }
                                writer.WriteString(faceAttachFlag.ToString() + " ");
                                writer.WriteString(faceAttachFlag.ToString() + " ");
                            }
                            // Colour column reuses the vertex index, so colours are looked up per
                            // vertex, not per face.
                            if (exportMiscInfo.exportVertexColor)
                            {
                                writer.WriteString(mv.index.ToString() + " ");
                            }
                            // Texture-coordinate column repeats the attaching-group search, giving
                            // the same index as the tangent and binormal columns.
                            if (exportMiscInfo.exportTexture)
                            {
                                int faceAttachFlag = 0;
                                foreach (VertexAttachingGroup group in mv.attachingGroups)
                                    if (BasePolygon.Contains(p, group.polys))
                                    {
                                        faceAttachFlag = group.index;
                                        break;
                                    }
                                writer.WriteString(faceAttachFlag.ToString() + " ");
                            }
                        }
                    }
                }
                // Closes <p>, then <triangles>.
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes one &lt;polylist&gt; primitive for polys, keeping each polygon whole instead
            /// of triangulating. Naming, material and inputs follow the same rules as the triangles
            /// writer, and polys must be non-empty when exportGrouping is set.
            /// </summary>
            private void Write_polylist_Element(XmlWriter writer, BaseComponent component, ArrayList polys, string mtrName, string verticesID, string positionSourceID, string normalSourceID, string tangentSourceID,
                string bitangentSourceID, string vertexColorSourceID, string uvSourceID)
            {
                writer.WriteStartElement("polylist");
                if (exportMiscInfo.exportGrouping)
                {
                    BasePolygon p = (BasePolygon)polys[0];
                    string name = string.Empty;
                    if (p.polygonGroupHolder != null)
                        foreach (PolygonGroup group in p.polygonGroupHolder.polyGroups)
                            name += group.index.ToString() + "^";
                    name += p.smoothFlags.ToString();
                    writer.WriteAttributeString("name", name);
                }

                if (mtrName != null)
                    writer.WriteAttributeString("material", mtrName);

                // Here count is the number of polygons, not triangles.
                writer.WriteAttributeString("count", polys.Count.ToString());
                int offset = 0;
                Write_input_Element(writer, "VERTEX", "#" + verticesID, offset);
                offset++;
                Write_input_Element(writer, "NORMAL", "#" + normalSourceID, offset);
                offset++;
                if (exportMiscInfo.exportTexture)
                {
                    Write_input_Element(writer, "TANGENT", "#" + tangentSourceID, offset);
                    offset++;
                    Write_input_Element(writer, "BINORMAL", "#" + bitangentSourceID, offset);
                    offset++;
                }
                if (exportMiscInfo.exportVertexColor)
                {
                    Write_input_Element(writer, "COLOR", "#" + vertexColorSourceID, offset);
                    offset++;
                }
                if (exportMiscInfo.exportTexture)
                {
                    Write_input_Element(writer, "TEXCOORD", "#" + uvSourceID, offset);
                    offset++;
                }

                // vcount lists each polygon's vertex count in order, telling a reader how many
                // tuples in <p> belong to each polygon; a triangle followed by a quad gives "3 4 "
                // and seven tuples in <p>.
                writer.WriteStartElement("vcount");
                foreach (BasePolygon p in polys)
                    writer.WriteString(p.vertices.Length.ToString() + " ");
                writer.WriteEndElement();

                writer.WriteStartElement("p");
                // Each vertex writes the same columns as in the triangles writer, in input order:
                // vertex index, smooth group index, attaching index twice, vertex index again for
                // colour, then attaching index for the texture coordinate. The optional columns
                // are dropped by the same flags that drop their inputs.
                foreach (BasePolygon p in polys)
                {
                    foreach (BaseVertex v in p.vertices)
                    {
                        writer.WriteString(v.index.ToString() + " ");

                        int faceSmoothFlag = 0;
                        foreach (VertexSmoothGroup group in v.smoothGroups)
                            if (BasePolygon.Contains(p, group.polys))
                            {
                                faceSmoothFlag = group.index;
                                break;
                            }
                        writer.WriteString(faceSmoothFlag.ToString() + " ");
                        if (exportMiscInfo.exportTexture)
                        {
                            int faceAttachFlag = 0;
                            foreach (VertexAttachingGroup group in v.attachingGroups)
                                if (BasePolygon.Contains(p, group.polys))
                                {
                                    faceAttachFlag = group.index;
                                    break;
                                }
                            writer.WriteString(faceAttachFlag.ToString() + " ");
                            writer.WriteString(faceAttachFlag.ToString() + " ");
                        }
                        if (exportMiscInfo.exportVertexColor)
                        {
                            writer.WriteString(v.index.ToString() + " ");
                        }
                        if (exportMiscInfo.exportTexture)
                        {
                            int faceAttachFlag = 0;
                            foreach (VertexAttachingGroup group in v.attachingGroups)
                                if (BasePolygon.Contains(p, group.polys))
                                {
                                    faceAttachFlag = group.index;
                                    break;
                                }
                            writer.WriteString(faceAttachFlag.ToString() + " ");
                        }
                    }
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes an &lt;input&gt; element. Any offset below 0 omits the offset attribute, and
            /// source is written as given, so callers add the leading "#".
            /// </summary>
            private void Write_input_Element(XmlWriter writer, string semantic, string source, int offset)
            {
                writer.WriteStartElement("input");
                writer.WriteAttributeString("semantic", semantic);
                writer.WriteAttributeString("source", source);
                if (offset > -1)
                    writer.WriteAttributeString("offset", offset.ToString());
                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes a &lt;source&gt; of single floats whose array id is sourceName plus "-array",
            /// with the accessor pointing back to it through "#". Every element of values must be a
            /// boxed float, since the foreach unboxes to float and other numeric types fail that
            /// cast. With stride 1 the array count and accessor count are equal.
            /// </summary>
            private void Write_Float_source_Element(XmlWriter writer, ArrayList values, string sourceName, string paramName)
            {
                writer.WriteStartElement("source");
                writer.WriteAttributeString("id", sourceName);
                
                writer.WriteStartElement("float_array");
                writer.WriteAttributeString("id", sourceName + "-array");
                writer.WriteAttributeString("count", values.Count.ToString());
                foreach (float f in values)
                    writer.WriteString(ModelFormatConverter.GetTrimedFloatString(f) + " ");
                writer.WriteEndElement();

                writer.WriteStartElement("technique_common");
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + sourceName + "-array");
                writer.WriteAttributeString("count", values.Count.ToString());
                writer.WriteAttributeString("stride", "1");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", paramName);
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes a &lt;source&gt; of Vector3 values as X, Y, Z triples; every element of
            /// values must be a Vector3.
            /// </summary>
            private void Write_Vector3_source_Element(XmlWriter writer, ArrayList values, string sourceName)
            {
                writer.WriteStartElement("source");
                writer.WriteAttributeString("id", sourceName);

                writer.WriteStartElement("float_array");
                writer.WriteAttributeString("id", sourceName + "-array");
                // The array count counts floats while the accessor count counts vectors: 4 vectors
                // give float_array count 12 and accessor count 4 with stride 3.
                writer.WriteAttributeString("count", (3 * values.Count).ToString());
                foreach (Vector3 v in values)
                {
                    // Each vector's three components are joined into one string and written in a
                    // single call.
                    string t = string.Empty;
                    t += ModelFormatConverter.GetTrimedFloatString(v.X) + " ";
                    t += ModelFormatConverter.GetTrimedFloatString(v.Y) + " ";
                    t += ModelFormatConverter.GetTrimedFloatString(v.Z) + " ";
                    writer.WriteString(t);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("technique_common");
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + sourceName + "-array");
                writer.WriteAttributeString("count", values.Count.ToString());
                writer.WriteAttributeString("stride", "3");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "X");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "Y");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "Z");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes a &lt;source&gt; of Vector4 values, four floats each, with params named X, Y,
            /// Z and ANGLE, so the fourth component is labelled as an angle; every element must be
            /// a Vector4.
            /// </summary>
            private void Write_Vector4_source_Element(XmlWriter writer, ArrayList values, string sourceName)
            {
                writer.WriteStartElement("source");
                writer.WriteAttributeString("id", sourceName);

                writer.WriteStartElement("float_array");
                writer.WriteAttributeString("id", sourceName + "-array");
                // With 5 values the float_array count is 20 and the accessor count is 5 with
                // stride 4.
                writer.WriteAttributeString("count", (4 * values.Count).ToString());
                foreach (Vector4 v in values)
                {
                    string t = string.Empty;
                    t += ModelFormatConverter.GetTrimedFloatString(v.X) + " ";
                    t += ModelFormatConverter.GetTrimedFloatString(v.Y) + " ";
                    t += ModelFormatConverter.GetTrimedFloatString(v.Z) + " ";
                    t += ModelFormatConverter.GetTrimedFloatString(v.W) + " ";
                    writer.WriteString(t);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("technique_common");
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + sourceName + "-array");
                writer.WriteAttributeString("count", values.Count.ToString());
                writer.WriteAttributeString("stride", "4");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "X");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "Y");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "Z");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "ANGLE");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes a &lt;source&gt; of Vector2 texture coordinates with params S and T; 3 UVs
            /// give float_array count 6 and accessor count 3 with stride 2.
            /// </summary>
            private void Write_UV_source_Element(XmlWriter writer, ArrayList values, string sourceName)
            {
                writer.WriteStartElement("source");
                writer.WriteAttributeString("id", sourceName);

                writer.WriteStartElement("float_array");
                writer.WriteAttributeString("id", sourceName + "-array");
                writer.WriteAttributeString("count", (2 * values.Count).ToString());
                foreach (Vector2 v in values)
                {
                    string t = string.Empty;
                    t += ModelFormatConverter.GetTrimedFloatString(v.X) + " ";
                    t += ModelFormatConverter.GetTrimedFloatString(v.Y) + " ";
                    writer.WriteString(t);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("technique_common");
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + sourceName + "-array");
                writer.WriteAttributeString("count", values.Count.ToString());
                writer.WriteAttributeString("stride", "2");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "S");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "T");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            /// <summary>
            /// Writes a &lt;source&gt; of colours given as boxed ints in ARGB form and turned into
            /// R, G, B floats. The alpha byte is dropped, and every element must be a boxed int.
            /// </summary>
            private void Write_Color_source_Element(XmlWriter writer, ArrayList values, string sourceName)
            {
                writer.WriteStartElement("source");
                writer.WriteAttributeString("id", sourceName);

                writer.WriteStartElement("float_array");
                writer.WriteAttributeString("id", sourceName + "-array");
                // Three floats per colour: 2 colours give float_array count 6 and accessor count
                // 2.
                writer.WriteAttributeString("count", (3 * values.Count).ToString());
                foreach (int c in values)
                {
                    string t = string.Empty;
                    float[] fs = new float[3];
                    // Each channel byte is divided by 255, so red 255, green 128 and blue 0 become
                    // 1, about 0.502 and 0; results always lie between 0 and 1.
                    System.Drawing.Color color = System.Drawing.Color.FromArgb(c);
                    fs[0] = Math.Min(1.0f, ((float)color.R) / 255.0f);
                    fs[1] = Math.Min(1.0f, ((float)color.G) / 255.0f);
                    fs[2] = Math.Min(1.0f, ((float)color.B) / 255.0f);
                    foreach (float f in fs)
                        t += ModelFormatConverter.GetTrimedFloatString(f) + " ";
                    writer.WriteString(t);
                }
                writer.WriteEndElement();

                writer.WriteStartElement("technique_common");
                writer.WriteStartElement("accessor");
                writer.WriteAttributeString("source", "#" + sourceName + "-array");
                writer.WriteAttributeString("count", values.Count.ToString());
                writer.WriteAttributeString("stride", "3");
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "R");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "G");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteStartElement("param");
                writer.WriteAttributeString("name", "B");
                writer.WriteAttributeString("type", "float");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            #endregion

            #region Import
            /// <summary>
            /// Parses a COLLADA document from reader, then links what was read;
            /// traditionalAnimationScaling is set to true before parsing, whatever it held. In
            /// full-import mode, scenes are renamed, node instances linked, skins bound to
            /// geometries, materials bound to effects, and animation sets built and named. In
            /// scene-import mode, only node instances are linked.
            /// </summary>
            public void Read(XmlTextReader reader)
            {
                traditionalAnimationScaling = true;

                ReadInternal(reader);
                
                #region Link & new data rebuild

                // The linking below runs only after every library has been read, so a reference
                // can resolve to an element that appears later in the file.
                if (importMiscInfo.forSceneImporting == false)
                {
                    #region Rebuild <visual_scene>
                    // Every visual scene gets a non-empty, trimmed name: a blank name falls back
                    // to the id, then to "Scene_01". The result is then passed through
                    // My3DUtil.GetUniqueName against the other scenes' names.
                    foreach (Library_visual_scenes libScene in ar_library_visual_scenes)
                        foreach (Visual_scene eVsScene in libScene.ar_visual_scene)
                        {
                            // The other names are gathered afresh for each scene. Scenes earlier
                            // in the loop contribute their already adjusted names, and later ones
                            // their raw, possibly null, names.
                            ArrayList otherNames = new ArrayList();
                            foreach (Library_visual_scenes libScene2 in ar_library_visual_scenes)
                                foreach (Visual_scene eVsScene2 in libScene2.ar_visual_scene)
                                    if ((object)eVsScene2 != (object)eVsScene)
                                        otherNames.Add(eVsScene2.name);
                            if (eVsScene.name == null || eVsScene.name.Trim() == string.Empty)
                                if (eVsScene.id != null)
                                    eVsScene.name = eVsScene.id;
                            if (eVsScene.name == null || eVsScene.name.Trim() == string.Empty)
                                eVsScene.name = "Scene_01";
                            eVsScene.name = eVsScene.name.Trim();
                            eVsScene.name = My3DUtil.GetUniqueName(otherNames, eVsScene.name);
                        }
                    #endregion

                    #region Manage_object_integrate
                    // Each top-level node of each scene resolves its instance references against
                    // this object's libraries.
                    foreach (Library_visual_scenes libScene in ar_library_visual_scenes)
                        foreach (Visual_scene eVsScene in libScene.ar_visual_scene)
                            foreach (Node node in eVsScene.ar_node)
                                node.LinkInstanceObject(this);
                    #endregion

                    #region Manage <skin> node - Find <geometry> then link
                    // A skin's source holds "#" plus a geometry id, and the matching geometry is
                    // stored on the skin. The search does not stop at a match, so if two
                    // geometries share an id the last one found wins; with no match the skin's
                    // geometry keeps its previous value.
                    foreach (Library_controllers libCon in ar_library_controllers)
                        foreach (Controller con in libCon.ar_controller)
                            if (con.skin != null && con.skin.source != null)
                                foreach (Library_geometries libGm in ar_library_geometries)
                                    foreach (Geometry gm in libGm.ar_geometry)
                                        if ("#" + gm.id == con.skin.source)
                                            con.skin.geometry = gm;
                    #endregion
                    
                    #region Manage_ImageNode_and_ImageTexture
                    // Each material's instance_effect url is matched against "#" plus an effect
                    // id. The first match across the effect libraries is stored and ends the
                    // search, and a material with no match keeps its previous effect value.
                    foreach (Library_materials libMat in ar_library_materials)
                        foreach (Material mat in libMat.ar_material)
                            if (mat.instance_effect != null)
                                foreach (Library_effects libEf in ar_library_effects)
                                {
                                    foreach (Effect ef in libEf.ar_effect)
                                        if ("#" + ef.id == mat.instance_effect.url)
                                        {
                                            mat.instance_effect.effect = ef;
                                            break;
                                        }
                                    if (mat.instance_effect.effect != null)
                                        break;
                                }
                    #endregion

                    #region Manage_animation
                    // Builds animationSets from each animation library's tree; naming happens
                    // afterwards, so the naming below sees every set.
                    foreach (Library_animations libAn in ar_library_animations)
                        SearchAnimationSet(null, libAn.ar_animation);

                    // Unnamed sets are named "animation_01" and held back, so named sets claim
                    // their names first in the uniqueness pass and generated names are made
                    // distinct afterwards. For sets "walk", unnamed and "walk", both "walk" sets
                    // are processed before the unnamed one.
                    ArrayList normalAnims = new ArrayList();
                    ArrayList noNameAnims = new ArrayList();
                    foreach (AnimationSet animSet in animationSets)
                        if (animSet.name == null || animSet.name == string.Empty)
                        {
                            animSet.name = "animation_01";
                            noNameAnims.Add(animSet);
                        }
                        else
                            normalAnims.Add(animSet);

                    // otherNames1 grows as each set is named, so each set is made unique against
                    // every set already handled.
                    ArrayList otherNames1 = new ArrayList();
                    foreach (AnimationSet animSet in normalAnims)
                    {
                        animSet.name = My3DUtil.GetUniqueName(otherNames1, animSet.name);
                        otherNames1.Add(animSet.name);
                    }
                    foreach (AnimationSet animSet in noNameAnims)
                    {
                        animSet.name = My3DUtil.GetUniqueName(otherNames1, animSet.name);
                        otherNames1.Add(animSet.name);
                    }
                    #endregion
                }
                else
                {
                    #region Manage_object_integrate
                    // Scene import reads only assets, lights and scenes, so linking node instances
                    // is the only step.
                    foreach (Library_visual_scenes libScene in ar_library_visual_scenes)
                        foreach (Visual_scene eVsScene in libScene.ar_visual_scene)
                            foreach (Node node in eVsScene.ar_node)
                                node.LinkInstanceObject(this);
                    #endregion
                }
                #endregion
            }
            /// <summary>
            /// Walks the animation tree to find sets. If no animation in the list has children, the
            /// whole list becomes one AnimationSet owned by animation, which is null at library
            /// level; otherwise the method recurses into every animation's children. An empty list
            /// adds nothing. For a library holding A with children a1 and a2, plus B with none,
            /// this yields one set (A, [a1, a2]), and B's empty child list adds nothing.
            /// </summary>
            private void SearchAnimationSet(Animation animation, ArrayList animations)
            {
                if (animations.Count > 0)
                {
                    bool end = true;
                    foreach (Animation next in animations)
                        if (next.ar_animation.Count > 0)
                        {
                            end = false;
                            break;

                        }
                    if (end)
                        animationSets.Add(new AnimationSet(this, animation, animations));
                    else
                        foreach (Animation next in animations)
                            SearchAnimationSet(next, next.ar_animation);
                }
            }
            /// <summary>
            /// Reads the top-level children of the COLLADA document into this object's fields until
            /// it meets an end tag, with importMiscInfo.forSceneImporting picking one of two loops.
            /// The full loop reads animations, effects, images, materials, controllers, geometries,
            /// visual scenes and the scene. The scene-import loop reads only lights, visual scenes
            /// and the scene. Any other element goes to SkipElementToEnd.
            /// </summary>
            private void ReadInternal(XmlTextReader reader)
            {
                if (!importMiscInfo.forSceneImporting)
                {
                    #region Read if not for scene importing
                    // Elements dispatch on their name, and the first EndElement this loop itself
                    // sees ends the method; text, comments and other node types are ignored.
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    #region COLLADA
                                    case "COLLADA":
                                        // Only the version attribute of the root is kept; the
                                        // reader is left on that attribute, and the next Read
                                        // moves past it.
                                        while (reader.MoveToNextAttribute())
                                            if (reader.Name == "version")
                                            {
                                                version = reader.Value;
                                                break;
                                            }
                                        break;
                                    #endregion
                                    #region Asset
                                    case "asset":
                                        Asset asset = new Asset();
                                        asset.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_animations
                                    // Each library element is added to its list before being read,
                                    // and repeated library elements of the same kind each get
                                    // their own entry.
                                    case "library_animations":
                                        Library_animations lib_animations = new Library_animations();
                                        ar_library_animations.Add(lib_animations);
                                        lib_animations.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_effects
                                    case "library_effects":
                                        Library_effects lib_effects = new Library_effects();
                                        ar_library_effects.Add(lib_effects);
                                        lib_effects.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_images
                                    case "library_images":
                                        Library_images lib_images = new Library_images();
                                        ar_library_images.Add(lib_images);
                                        lib_images.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_materials
                                    case "library_materials":
                                        Library_materials lib_materials = new Library_materials();
                                        ar_library_materials.Add(lib_materials);
                                        lib_materials.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_controllers
                                    case "library_controllers":
                                        Library_controllers lib_controllers = new Library_controllers();
                                        ar_library_controllers.Add(lib_controllers);
                                        lib_controllers.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_geometries
                                    case "library_geometries":
                                        Library_geometries lib_geometries = new Library_geometries();
                                        ar_library_geometries.Add(lib_geometries);
                                        lib_geometries.Read(reader);
                                        break;
                                    #endregion
                                    #region Library_visual_scenes
                                    case "library_visual_scenes":
                                        Library_visual_scenes lib_visual_scenes = new Library_visual_scenes();
                                        ar_library_visual_scenes.Add(lib_visual_scenes);
                                        lib_visual_scenes.Read(reader);
                                        break;
                                    #endregion
                                    #region Scene
                                    // A later scene element replaces an earlier one.
                                    case "scene":
                                        scene = new Scene();
                                        scene.Read(reader);
                                        break;
                                    #endregion

                                    #region Default
                                    // Unknown elements, library_lights included in this mode, are
                                    // skipped to their end.
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                    #endregion
                                }
                                break;
                            case XmlNodeType.EndElement:
                                return;
                            default:
                                break;
                        }
                    }
                    #endregion
                    return;
                }

                #region Read if for scene importing

                // Scene-import loop: geometries, materials, effects, controllers and animations
                // fall to the default branch here, which is why Read only links nodes in this
                // mode.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                #region COLLADA
                                case "COLLADA":
                                    while (reader.MoveToNextAttribute())
                                        if (reader.Name == "version")
                                        {
                                            version = reader.Value;
                                            break;
                                        }
                                    break;
                                #endregion
                                #region Asset
                                case "asset":
                                    Asset asset = new Asset();
                                    asset.Read(reader);
                                    break;
                                #endregion

                                #region Library_lights
                                // Lights are read only in scene-import mode.
                                case "library_lights":
                                    Library_lights lib_lights = new Library_lights();
                                    ar_library_lights.Add(lib_lights);
                                    lib_lights.Read(reader);
                                    break;
                                #endregion
                                #region Library_visual_scenes
                                case "library_visual_scenes":
                                    Library_visual_scenes lib_visual_scenes = new Library_visual_scenes();
                                    ar_library_visual_scenes.Add(lib_visual_scenes);
                                    lib_visual_scenes.Read(reader);
                                    break;
                                #endregion
                                #region Scene
                                case "scene":
                                    scene = new Scene();
                                    scene.Read(reader);
                                    break;
                                #endregion

                                #region Default
                                default:
                                    SkipElementToEnd(reader);
                                    break;
                                #endregion
                            }
                            break;
                        case XmlNodeType.EndElement:
                            return;
                        default:
                            break;
                    }
                }

                #endregion
            }
            #endregion
        }
    }
}
