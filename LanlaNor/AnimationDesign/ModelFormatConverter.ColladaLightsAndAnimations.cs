/*
 * Turns parsed Collada node data into editable character geometry, and reads the light and
 * animation libraries of a Collada XML document. Node.BuildComponent merges every usable mesh
 * under a node's controller and geometry instances into one BaseComponent. It then rebuilds each
 * vertex's smooth and texture-attaching groups, and each polygon's material, polygon groups and
 * smooth flags. BuildSkinning must run after it, because it reuses the vertex mappings that
 * BuildComponent stores on the node. SearchNode and the save and restore methods walk the node
 * tree recursively, while the library, light, animation and sampler readers share one pull-parsing
 * pattern on an XmlTextReader: each consumes its own element up to the matching end tag, hands
 * known children to nested readers and skips the rest.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Xml;
#endregion

namespace LanlaNor.AnimationDesign
{
    public partial class ModelFormatConverter
    {   
        partial class Collada
        {
            partial class Node
            {
                /// <summary>
                /// Does nothing unless the node has at least one controller or geometry instance,
                /// and creates a component only if one of them carries a mesh with both points and
                /// faces. The new component is added to characterHolder.components and linked to
                /// the holder and to frame, and frame receives a new mesh container.
                /// symbol_skinMaterial_table maps the material symbols stored per face to
                /// SkinMaterial objects.
                /// </summary>
                public void BuildComponent(AbstractGraphicWindow graphicWindow, Model model, BaseCharacterHolder characterHolder, FrameDerived frame, Collada colladaObj, Hashtable symbol_skinMaterial_table)
                {
                    if (ar_instance_controller.Count > 0 || ar_instance_geometry.Count > 0)
                    {
                        BaseComponent component = null;
                        // Ends up holding the name, or the id when the name is null or empty, of
                        // the last instance whose geometry and mesh exist. Geometry instances are
                        // read after controller instances, so a plain geometry name wins over a
                        // skinned one when both are present.
                        string polyMeshName = null;

                        // Collects the meshes to merge: skinned meshes from controllers first,
                        // then plain geometry meshes. This order fixes where each mesh's points
                        // and faces land in the merged arrays, and the second pass over ar_meshes
                        // below relies on the same order.
                        ArrayList ar_meshes = new ArrayList();
                        foreach (Instance_controller c in ar_instance_controller)
                        {
                            if (c.controller != null && c.controller.skin != null && c.controller.skin.geometry != null && c.controller.skin.geometry.mesh != null)
                            {
                                polyMeshName = c.controller.skin.geometry.name;
                                polyMeshName = c.controller.skin.geometry.name;
                                if (polyMeshName == null || polyMeshName == string.Empty)
                                {
                                    polyMeshName = c.controller.skin.geometry.id;
                                }

                                // A mesh without points or without faces still supplies the name
                                // above, but it is not merged.
                                if (c.controller.skin.geometry.mesh.vPoints != null && c.controller.skin.geometry.mesh.vPoints.Length > 0 &&
                                    c.controller.skin.geometry.mesh.arFaceIndices != null && c.controller.skin.geometry.mesh.arFaceIndices.Count > 0)
                                {
                                    ar_meshes.Add(c.controller.skin.geometry.mesh);
                                }
                            }
                        }

                        foreach (Instance_geometry g in ar_instance_geometry)
                        {
                            if (g.geometry != null && g.geometry.mesh != null)
                            {
                                polyMeshName = g.geometry.name;
                                if (polyMeshName == null || polyMeshName == string.Empty)
                                {
                                    polyMeshName = g.geometry.id;
                                }

                                if (g.geometry.mesh.vPoints != null && g.geometry.mesh.vPoints.Length > 0 &&
                                    g.geometry.mesh.arFaceIndices != null && g.geometry.mesh.arFaceIndices.Count > 0)
                                {
                                    ar_meshes.Add(g.geometry.mesh);
                                }
                            }
                        }

                        if (ar_meshes.Count > 0)
                        {
                            // Concatenates the points and face entries of all meshes in list
                            // order. Example: mesh A with 8 points and 12 faces, followed by mesh
                            // B, puts B's first point at merged index 8 and B's first face at
                            // merged index 12.
                            ArrayList vPoints = new ArrayList();
                            ArrayList arFaceIndices = new ArrayList();
                            foreach (Mesh m in ar_meshes)
                            {
                                foreach (Vector3 v in m.vPoints)
                                {
                                    vPoints.Add(v);        
                                }

                                foreach (object obj in m.arFaceIndices)
                                {
                                    arFaceIndices.Add(obj);
                                }
                            }

                            // Unboxes the merged points into the Vector3 array that the geometry
                            // builder takes.
                            Vector3[] newVertices = new Vector3[vPoints.Count];
                            for (int i = 0; i < newVertices.Length; i++)
                            {
                                newVertices[i] = (Vector3)vPoints[i];
                            }

                            frame.MeshContainer = BaseCharacterHolder.CreateNewMeshContainer(true, graphicWindow);
                            // The component is registered with the holder and linked to the holder
                            // and frame before its geometry is constructed from the merged data.
                            component = new BaseComponent();
                            characterHolder.components.Add(component);
                            component.characterHolder = characterHolder;
                            component.frame = frame;
                            component.Name = polyMeshName;
                            // Fills the component and returns two maps used below. vertexMappings
                            // is indexed by merged point and lists indices into
                            // component.vertices. polyGroupMappings is indexed by merged face and
                            // gives an index into component.polys, where negative values are
                            // skipped. vertexMappings is a node field, so BuildSkinning later
                            // reads exactly these mappings.
                            BaseComponent.ConstructComponentGeometryContent_OBJ(component, newVertices, null, arFaceIndices, out vertexMappings, out int[] polyGroupMappings);

                            // normalsModified records that at least one smooth group got a normal
                            // from the file, and normalsMissing records that at least one group
                            // had none. vertexCounter and faceCounter hold the current mesh's
                            // offsets into the merged point and face arrays.
                            bool normalsModified = false;
                            bool normalsMissing = false;
                            int vertexCounter = 0;
                            int faceCounter = 0;
                            foreach (Mesh m in ar_meshes)
                            {
                                if (m.vPoints != null && m.arFaceIndices != null)
                                {
                                    // Walks the mesh's own points. Adding vertexCounter to the
                                    // local index i gives the merged index that vertexMappings
                                    // expects.
                                    for (int i = 0; i < m.vPoints.Length; i++)
                                    {
                                        //process vertices                                    
                                        ArrayList ar_mapping = vertexMappings[vertexCounter + i];
                                        // Points that produced no vertex in the component are
                                        // skipped.
                                        if (ar_mapping != null && ar_mapping.Count > 0)
                                        {
                                            //using the first mapping only - ignoring any duplicates.
                                            int vertexIndex = (int)ar_mapping[0];
                                            BaseVertex vertex = (BaseVertex)component.vertices[vertexIndex];

                                            // vertexPoint_polyPoints[i] lists the face corners
                                            // that use point i. Each corner's polyIndex is local
                                            // to this mesh, so faceCounter is added before looking
                                            // it up in polyGroupMappings.
                                            ArrayList ar_polyPoints = m.vertexPoint_polyPoints[i];
                                            ArrayList ar_polys = new ArrayList();
                                            Hashtable poly_polyPoint_table = new Hashtable();
                                            foreach (PolyPoint p in ar_polyPoints)
                                            {
                                                int polyIndex = polyGroupMappings[faceCounter + p.polyIndex];
                                                if (polyIndex > -1)
                                                {
                                                    ar_polys.Add(component.polys[polyIndex]);
                                                    // Hashtable.Add throws on a duplicate key, so each
                                                    // polygon may appear only once among the corners of
                                                    // one point.
                                                    poly_polyPoint_table.Add(component.polys[polyIndex], p);
                                                }

                                                // When several corners carry a color, the last one
                                                // read sets the vertex color. Only X, Y and Z of the
                                                // stored color are passed to
                                                // ConvertFloatParamsToColor.
                                                if (p.vColor != null)
                                                {
                                                    vertex.vertexColor = ConvertFloatParamsToColor(new float[] { p.vColor.v.X, p.vColor.v.Y, p.vColor.v.Z }).ToArgb();
                                                }
                                            }

                                            // Two copies of the polygon list are made because the
                                            // smooth-group pass and the attaching-group pass each
                                            // empty their own list as they go.
                                            if (ar_polys.Count > 0)
                                            {
                                                //construct smooth and attaching groups
                                                ArrayList ar = new ArrayList();
                                                ArrayList ar_1 = new ArrayList();
                                                foreach (object obj in ar_polys)
                                                {
                                                    ar.Add(obj);
                                                    ar_1.Add(obj);
                                                }

                                                //construct smooth groups
                                                BaseVertex.ClearSmoothGroups(vertex);
                                                // Partitions the polygons around this vertex by the
                                                // normal reference their corner uses. Polygons whose
                                                // corners share the same normalSource and
                                                // normalIndex form one smooth group, and that
                                                // group's normal is the one read for its first
                                                // polygon. Example: four polygons whose corners use
                                                // normal indices 3, 3, 5, 3 from one source give two
                                                // groups, {first, second, fourth} with normal 3 and
                                                // {third} with normal 5.
                                                ArrayList ar_smoothGroups = new ArrayList();
                                                while (ar.Count > 0)
                                                {
                                                    BasePolygon poly = (BasePolygon)ar[0];
                                                    PolyPoint polyPoint = (PolyPoint)poly_polyPoint_table[poly];

                                                    VertexSmoothGroup smoothGroup = new VertexSmoothGroup();
                                                    // A group whose seed corner has a normal marks the
                                                    // normals as modified, and a group without one marks
                                                    // them as missing. Both flags are checked after all
                                                    // meshes are done.
                                                    if (polyPoint.vNormal != null)
                                                    {
                                                        smoothGroup.normal = polyPoint.vNormal.v;
                                                        normalsModified = true;
                                                    }
                                                    else
                                                    {
                                                        normalsMissing = true;
                                                    }
                                                    VertexSmoothGroup.AddPolygon(smoothGroup, poly);
                                                    // The seed polygon is removed before the scan, so
                                                    // the comparison loop only sees the polygons still
                                                    // ungrouped.
                                                    ar.Remove(poly);

                                                    ArrayList ar_polys_1 = new ArrayList();
                                                    foreach (BasePolygon poly_1 in ar)
                                                    {
                                                        PolyPoint polyPoint_1 = (PolyPoint)poly_polyPoint_table[poly_1];
                                                        if (polyPoint_1.normalSource == polyPoint.normalSource && polyPoint_1.normalIndex == polyPoint.normalIndex)
                                                        {
                                                            ar_polys_1.Add(poly_1);
                                                        }
                                                    }

                                                    VertexSmoothGroup.AddPolygons(smoothGroup, ar_polys_1);
                                                    ar_smoothGroups.Add(smoothGroup);
                                                    // Removing every grouped polygon from ar shrinks the
                                                    // list on each pass, so the while loop runs at most
                                                    // once per polygon and always ends.
                                                    foreach (object obj_1 in smoothGroup.polys)
                                                    {
                                                        ar.Remove(obj_1);
                                                    }
                                                }
                                                // The vertex's smooth groups were cleared above and
                                                // are replaced here as a whole, so the new partition
                                                // fully defines them.
                                                BaseVertex.AddSmoothGroups(vertex, ar_smoothGroups);

                                                //construct attaching groups
                                                BaseVertex.ClearAttachingGroups(vertex);
                                                ArrayList ar_attachingGroups = new ArrayList();
                                                // Partitions the same polygons by texture-coordinate
                                                // reference in the same way. Corners with equal
                                                // txCoordSource and txCoordIndex share one attaching
                                                // group, whose u and v come from the seed polygon's
                                                // corner, so a vertex on a texture seam gets one
                                                // group per side of the seam.
                                                while (ar_1.Count > 0)
                                                {
                                                    BasePolygon poly = (BasePolygon)ar_1[0];
                                                    PolyPoint polyPoint = (PolyPoint)poly_polyPoint_table[poly];

                                                    VertexAttachingGroup attachingGroup = new VertexAttachingGroup();
                                                    attachingGroup.u = polyPoint.vTxCoord.X;
                                                    attachingGroup.v = polyPoint.vTxCoord.Y;

                                                    VertexAttachingGroup.AddPolygon(attachingGroup, poly);
                                                    ar_1.Remove(poly);

                                                    ArrayList ar_polys_1 = new ArrayList();
                                                    foreach (BasePolygon poly_1 in ar_1)
                                                    {
                                                        PolyPoint polyPoint_1 = (PolyPoint)poly_polyPoint_table[poly_1];
                                                        if (polyPoint_1.txCoordSource == polyPoint.txCoordSource && polyPoint_1.txCoordIndex == polyPoint.txCoordIndex)
                                                        {
                                                            ar_polys_1.Add(poly_1);
                                                        }
                                                    }

                                                    VertexAttachingGroup.AddPolygons(attachingGroup, ar_polys_1);
                                                    ar_polys_1.Clear();
                                                    ar_attachingGroups.Add(attachingGroup);
                                                    foreach (object obj_1 in attachingGroup.polys)
                                                    {
                                                        ar_1.Remove(obj_1);
                                                    }
                                                }
                                                BaseVertex.AddAttachingGroups(vertex, ar_attachingGroups);
                                                // Called only after both the smooth and attaching
                                                // groups have been installed on the vertex.
                                                BaseVertex.AssignAttachingSmoothGroup(vertex);
                                            }
                                        }
                                    }

                                    //process faces
                                    for (int i = 0; i < m.arFaceIndices.Count; i++)
                                    {
                                        // Face i of this mesh is face faceCounter + i in the
                                        // merged list. Faces whose mapping is negative have no
                                        // polygon and receive no material or group data.
                                        int polyIndex = polyGroupMappings[faceCounter + i];
                                        if (polyIndex > -1)
                                        {
                                            BasePolygon poly = (BasePolygon)component.polys[polyIndex];
                                            //skin material
                                            string materialSymbol = (string)m.arFaceMaterials[i];
                                            // arFaceMaterials and arFaceGroupSymbols are indexed
                                            // like arFaceIndices. A symbol absent from
                                            // symbol_skinMaterial_table leaves skinMaterial null,
                                            // because the Hashtable indexer returns null for a
                                            // missing key.
                                            if (materialSymbol != null)
                                            {
                                                poly.skinMaterial = (SkinMaterial)symbol_skinMaterial_table[materialSymbol];
                                            }

                                            //poly group reference
                                            string groupSymbol = (string)m.arFaceGroupSymbols[i];
                                            // The group symbol is a '^'-separated list of
                                            // integers. Every number except the last is a key into
                                            // the mesh's polyGroupIndexTable, and the last number
                                            // becomes the polygon's smooth flags.
                                            if (groupSymbol != null)
                                            {
                                                try
                                                {
                                                    ArrayList arIndices = new ArrayList();
                                                    string s = string.Empty;
                                                    // The final character always acts as a terminator
                                                    // and is never appended. Example: "4^9^2^" yields 4,
                                                    // 9 and 2, so keys 4 and 9 are looked up as polygon
                                                    // groups and 2 becomes smoothFlags.
                                                    for (int a = 0; a < groupSymbol.Length; a++)
                                                    {
                                                        if (groupSymbol[a] == '^' || a == groupSymbol.Length - 1)
                                                        {
                                                            if (s != string.Empty)
                                                            {
                                                                // A piece that is not a valid Int32 makes int.Parse
                                                                // throw, and the empty catch below then drops the
                                                                // whole symbol. All parsing finishes before any
                                                                // group is assigned, so the polygon then gets
                                                                // neither groups nor smooth flags from this symbol,
                                                                // but its material is already set.
                                                                arIndices.Add(int.Parse(s));
                                                                s = string.Empty;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            s += groupSymbol[a];
                                                        }
                                                    }

                                                    // An empty index list, such as a symbol of one
                                                    // character, leaves the polygon's groups and smooth
                                                    // flags unchanged.
                                                    if (arIndices.Count > 0)
                                                    {
                                                        // Stops one short of the end because the last number
                                                        // holds the smooth flags. A key with a null entry in
                                                        // polyGroupIndexTable is skipped, as is an index
                                                        // outside model.polyGroups. The holder is created
                                                        // only when the first valid group is added.
                                                        for (int a = 0; a < arIndices.Count - 1; a++)
                                                        {
                                                            int palaCode = (int)arIndices[a];
                                                            if (m.polyGroupIndexTable[palaCode] != null)
                                                            {
                                                                int index = (int)m.polyGroupIndexTable[palaCode];
                                                                if (index > -1 && index < model.polyGroups.Count)
                                                                {
                                                                    if (poly.polygonGroupHolder == null)
                                                                    {
                                                                        poly.polygonGroupHolder = new PolygonGroupHolder();
                                                                    }

                                                                    poly.polygonGroupHolder.polyGroups.Add(model.polyGroups[index]);
                                                                }
                                                            }
                                                        }

                                                        //smooth flags
                                                        poly.smoothFlags = (int)arIndices[arIndices.Count - 1];
                                                    }
                                                }
                                                catch { }

                                            }
                                        }
                                    }

                                    // Advances both offsets after each mesh, so the next mesh's
                                    // local point and face indices map into the merged arrays.
                                    vertexCounter += m.vPoints.Length;
                                    faceCounter += m.arFaceIndices.Count;
                                }
                            }

                            // The component is flagged as having file-supplied normals only if at
                            // least one group had a normal and none lacked one. With a mix, or
                            // with no normals at all, the flag is left as it was.
                            if (normalsModified && !normalsMissing)
                            {
                                component.normalsModified = true;
                            }

                            //post process
                            if (component != null)
                            {
                                // Vertices that lie on no edge are collected first and removed
                                // afterwards, because removing from component.vertices while
                                // enumerating it would throw.
                                ArrayList ar = new ArrayList();
                                foreach (BaseVertex v in component.vertices)
                                {
                                    if (v.edges.Length == 0)
                                    {
                                        ar.Add(v);
                                    }
                                }

                                foreach (BaseVertex v in ar)
                                {
                                    component.vertices.Remove(v);
                                }
                            }

                            //clear mesh
                            foreach (Mesh m in ar_meshes)
                            {
                                // Drops the parsed point, face, material and corner lists once
                                // they have been copied into the component. A later BuildComponent
                                // call on the same node finds these meshes without points or faces
                                // and creates nothing from them.
                                m.vPoints = null;
                                m.arFaceIndices = null;
                                m.arFaceMaterials = null;
                                m.vertexPoint_polyPoints = null;
                            }
                        }
                    }
                }

                /// <summary>
                /// Must run after BuildComponent on this node, because it hands the node's
                /// vertexMappings, set there, to each controller's skin. Does nothing for nodes
                /// without controller instances, or for a null or vertex-less component.
                /// node_frame_Table and skinedFrames are passed straight through to the skin's own
                /// BuildSkinning.
                /// </summary>
                public void BuildSkinning(BaseComponent component, Hashtable node_frame_Table, ArrayList skinedFrames)
                {
                    if (ar_instance_controller.Count > 0 && component != null && component.vertices.Count > 0)
                    {
                        foreach (Instance_controller ctrller in ar_instance_controller)
                        {
                            if (ctrller.controller != null && ctrller.controller.skin != null)
                            {
                                ctrller.controller.skin.BuildSkinning(this, component, node_frame_Table, skinedFrames, vertexMappings);
                            }
                        }
                    }
                }

                /// <summary>
                /// Depth-first, pre-order search of this node and its descendants for the node
                /// whose id equals nodeID. The caller passes node as null; once it is set, every
                /// remaining call returns at the first check, so the first match wins. On a match,
                /// transformObj becomes the first transform object of that node whose sid equals
                /// transformObjectID, and it is left untouched if none matches.
                /// </summary>
                public void SearchNode(string nodeID, string transformObjectID, ref Node node, ref TransformObject transformObj)
                {
                    if (node == null)
                    {
                        if (id == nodeID)
                        {
                            node = this;
                            foreach (TransformObject tObj in ar_TransformObjects)
                            {
                                if (tObj.sid == transformObjectID)
                                {
                                    transformObj = tObj;
                                    break;
                                }
                            }
                            return;
                        }

                        foreach (Node n in ar_node)
                        {
                            n.SearchNode(nodeID, transformObjectID, ref node, ref transformObj);
                        }
                    }
                }

                /// <summary>
                /// Recursively calls SaveValues on every transform object of this node and its
                /// subtree, parent before children. RestoreTransformObjectValues walks the tree in
                /// the same order and calls RestoreValues at the same points.
                /// </summary>
                public void SaveTransformObjectValues()
                {
                    foreach (TransformObject obj in ar_TransformObjects)
                    {
                        obj.SaveValues();
                    }

                    foreach (Node n in ar_node)
                    {
                        n.SaveTransformObjectValues();
                    }
                }

                public void RestoreTransformObjectValues()
                {
                    foreach (TransformObject obj in ar_TransformObjects)
                    {
                        obj.RestoreValues();
                    }

                    foreach (Node n in ar_node)
                    {
                        n.RestoreTransformObjectValues();
                    }
                }
            }

            /// <summary>
            /// Reads a light library element, turning each light child into a Light stored in
            /// ar_light in document order.
            /// </summary>
            class Library_lights
            {
                public ArrayList ar_light = new ArrayList();

                /// <summary>
                /// Reader pattern shared by every reader below. The element name and IsEmptyElement
                /// are captured before the attribute loop, because MoveToNextAttribute moves the
                /// reader onto attributes and changes reader.Name. An empty element has no end tag,
                /// so the method returns at once. Otherwise children are read until the matching
                /// end tag; an end tag with another name, or running out of input, throws.
                /// </summary>
                public void Read(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    // Attributes are consumed without being stored.
                    while (reader.MoveToNextAttribute())
                    { }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    // string.IsInterned returns null for a name that is not in the
                                    // intern pool, which falls to the default branch. Known names
                                    // match, because the case labels are string literals and
                                    // literals are interned.
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "light":
                                            {
                                                Light light = new Light();
                                                ar_light.Add(light);
                                                light.Read(reader);
                                                break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Holds one light's name, id, type and colors. lightType is the element name of the
            /// technique_common child that was read. Both the directional and the ambient reader
            /// write color_common, so if both appear the later one wins.
            /// </summary>
            class Light
            {
                public string lightType;

                public string name;
                public string id;
                public Color color_common;
                public Color ambientColor;
                public Color specularColor;

                /// <summary>
                /// Takes the name and id attributes and ignores any others, then reads the
                /// technique children.
                /// </summary>
                public void Read(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "name")
                        {
                            this.name = reader.Value;
                        }
                        else if (reader.Name == "id")
                        {
                            this.id = reader.Value;
                        }
                    }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "technique_common":
                                            {
                                                ReadTechnique_common(reader);
                                                break;
                                            }
                                        case "technique":
                                            {
                                                ReadTechnique(reader); break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }

                /// <summary>
                /// Only directional and ambient lights are read. Any other light kind under
                /// technique_common is skipped, and if nothing else sets lightType it stays null.
                /// </summary>
                void ReadTechnique_common(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    { }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "directional":
                                            {
                                                ReadDirectionalLight(reader);
                                                break;
                                            }
                                        case "ambient":
                                            {
                                                ReadAmbientLight(reader);
                                                break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }

                /// <summary>
                /// Reads a profile-specific technique block for ambient and specular colors. Every
                /// other child is skipped, and a color that is absent keeps its default value,
                /// Color.Empty.
                /// </summary>
                void ReadTechnique(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    { }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "light_ambient_color":
                                            {
                                                ambientColor = ReadColor(reader);
                                                break;
                                            }
                                        case "light_specular_color":
                                            {
                                                specularColor = ReadColor(reader);
                                                break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }

                void ReadDirectionalLight(XmlTextReader reader)
                {
                    // lightType is taken from the element name here, before the attribute loop
                    // moves the reader away from the element.
                    this.lightType = reader.Name;
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    { }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "color":
                                            {
                                                color_common = ReadColor(reader);
                                                break;
                                            }

                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }

                void ReadAmbientLight(XmlTextReader reader)
                {
                    // Uses the same steps as the directional reader, so an ambient light differs
                    // only in the lightType it records.
                    this.lightType = reader.Name;
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    { }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "color":
                                            {
                                                color_common = ReadColor(reader);
                                                break;
                                            }

                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }

                /// <summary>
                /// Returns Color.Empty for an empty element or for one with no text. The text
                /// content is parsed by Collada.ReadColorFromString; if the element holds several
                /// text nodes, the last one parsed is returned.
                /// </summary>
                Color ReadColor(XmlTextReader reader)
                {
                    Color c = Color.Empty;
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    { }

                    if (empty)
                    {
                        return c;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    // The switch has only a default branch, so every child element
                                    // of a color is skipped and only text counts.
                                    switch (reader.Name)
                                    {
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.Text:
                                {
                                    c = Collada.ReadColorFromString(reader.Value);
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return c;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Reads an animation library: its name and id attributes, then each animation child as
            /// a top-level Animation with a null parent, kept in ar_animation in document order.
            /// </summary>
            class Library_animations
            {
                public string name;
                public string id;

                public ArrayList ar_animation = new ArrayList();
                public void Read(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "name")
                        {
                            this.name = reader.Value;
                        }
                        else if (reader.Name == "id")
                        {
                            this.id = reader.Value;
                        }
                    }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "animation":
                                            {
                                                Animation animation = new Animation(null);
                                                ar_animation.Add(animation);
                                                animation.Read(reader);
                                                break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Represents one animation element and its contents. Sources, samplers, channels and
            /// child animations each go into their own list in document order. Nested animations
            /// receive this instance as their parent, so the tree can be walked upward from any
            /// Animation.
            /// </summary>
            class Animation
            {
                public Animation parent;

                public string name;
                public string id;

                public ArrayList ar_source = new ArrayList();
                public ArrayList ar_sampler = new ArrayList();
                public ArrayList ar_channel = new ArrayList();
                public ArrayList ar_animation = new ArrayList();

                public Animation(Animation parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Recurses through Animation.Read for nested animation elements, so nesting of any
                /// depth is read in one pass. Each child reader consumes its own end tag, and this
                /// method returns on its own end tag.
                /// </summary>
                public void Read(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "name")
                        {
                            this.name = reader.Value;
                        }
                        else if (reader.Name == "id")
                        {
                            this.id = reader.Value;
                        }
                    }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "source":
                                            {
                                                Source source = new Source();
                                                ar_source.Add(source);
                                                source.Read(reader);
                                                break;
                                            }
                                        case "sampler":
                                            {
                                                Sampler a = new Sampler();
                                                ar_sampler.Add(a);
                                                a.Read(reader);
                                                break;
                                            }
                                        case "channel":
                                            {
                                                Channel channel = new Channel();
                                                ar_channel.Add(channel);
                                                channel.Read(reader);
                                                break;
                                            }
                                        case "animation":
                                            {
                                                Animation a = new Animation(this);
                                                ar_animation.Add(a);
                                                a.Read(reader);
                                                break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }
            }

            /// <summary>
            /// Reads a sampler's id and its input children, which become InputLocal objects in
            /// ar_input. Other attributes and children are ignored.
            /// </summary>
            class Sampler
            {
                public string id;

                public ArrayList ar_input = new ArrayList();
                public void Read(XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "id")
                        {
                            this.id = reader.Value;
                        }
                    }

                    if (empty)
                    {
                        return;
                    }

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                {
                                    switch (string.IsInterned(reader.Name))
                                    {
                                        case "input":
                                            {
                                                InputLocal inputLocal = new InputLocal();
                                                ar_input.Add(inputLocal);
                                                inputLocal.Read(reader);
                                                break;
                                            }
                                        default:
                                            {
                                                SkipElementToEnd(reader);
                                                break;
                                            }
                                    }
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != name)
                                    {
                                        throw new Exception();
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                        }
                    }

                    throw new Exception();
                }
            }

            partial class Channel
            {
                public string source;
                public string target;

                public Node node;
                public TransformObject transformObject;

                public string outputTarget;
                public ArrayList outputTargetIndices;

                public float[] floatInput;
                public string[] interpolations;
                public Vector2[][] ar_inTangents;
                public Vector2[][] ar_outTangents;

                public float[] floatOutput;
                public Vector3[] vector3Output;
                public Vector4[] vector4Output;

                public float animationLength;
            }
        }
    }
}
