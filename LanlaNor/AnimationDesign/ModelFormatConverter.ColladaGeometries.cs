/*
 * Parses the geometry and skin parts of a COLLADA document from a forward-only XmlTextReader into
 * nested object trees, then turns a parsed skin into bone frames, offset matrices and per-vertex
 * weights on a component. Every Read method follows the same pattern: it records the element name,
 * walks the attributes, returns at once for an empty element, and then reads child nodes until the
 * matching end tag. Each recognised child is handed to its own reader, which consumes input up to
 * and including that child's end tag; unknown children are passed to SkipElementToEnd.
 * BuildSkinning has to run after Read has filled the skin's sources, joints and vertex weights,
 * and it clears them when it finishes.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using LanlaNor.BasicD3DClasses;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
        private partial class Collada
        {
            /// <summary>
            /// Holds the contents of a library_geometries element: its name and id attributes plus
            /// one Geometry object for each geometry child, kept in document order in ar_geometry.
            /// </summary>
            private class Library_geometries
            {
                private string name;
                private string id;
                public ArrayList ar_geometry = new ArrayList();

                /// <summary>
                /// The reader must be positioned on the library_geometries start tag. On return it
                /// sits on the matching end tag, so the caller's loop continues with the next
                /// sibling. An unexpected end tag, or running out of input, throws.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
                {
                    string name = reader.Name;
                    // The empty flag has to be captured before MoveToNextAttribute moves the
                    // reader onto the attributes; afterwards it would no longer describe the
                    // element.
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
                    // An empty element has no end tag, so reading on would consume the parent's
                    // nodes. Returning here leaves the reader inside the element's own attributes,
                    // and the caller's next Read moves past the element.
                    if (empty)
                        return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                string str;
                                if ((str = reader.Name) != null)
                                {
                                    // IsInterned returns the pooled instance, or null if no
                                    // interned string has that text. Because string literals are
                                    // interned, the reference comparison below matches exactly the
                                    // names it tests for, and any name that was never interned
                                    // falls through to the skip.
                                    str = string.IsInterned(str);
                                    if ((object)str == (object)"geometry")
                                    {
                                        Geometry geo = new Geometry();
                                        // The geometry is added to the list before it is read, so
                                        // it stays in the list even if its Read throws partway
                                        // through.
                                        this.ar_geometry.Add(geo);
                                        geo.Read(reader);
                                        break;
                                    }
                                }
                                // Skipping the whole subtree of any other child keeps the depth
                                // balanced, so the next EndElement this loop sees can only be its
                                // own.
                                SkipElementToEnd(reader);
                                break;
                            case System.Xml.XmlNodeType.EndElement:
                                // Each child reader has already consumed its own end tag, so an
                                // end tag with a different name means the document structure does
                                // not match what this parser expects.
                                if (reader.Name != name)
                                    throw new Exception();
                                return;
                            default:
                                break;
                        }
                    }
                    // !!! we shouldn't get here
                    throw new Exception();
                }
            }

            /// <summary>
            /// Holds one geometry element: its name and id attributes and the parsed mesh. Other
            /// children are skipped.
            /// </summary>
            private class Geometry
            {
                public string name;
                public string id;
                public Mesh mesh;
                public Convex_mesh convex_esh;

                /// <summary>
                /// Uses the same reading pattern as Library_geometries.Read: it starts on the
                /// geometry start tag and ends on its end tag.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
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
                        return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                string str;
                                if ((str = reader.Name) != null)
                                {
                                    str = string.IsInterned(str);
                                    // A mesh child creates a new Mesh each time it appears, so if
                                    // there are several, the last one read is the one kept.
                                    if ((object)str == (object)"mesh")
                                    {
                                        this.mesh = new Mesh();
                                        this.mesh.Read(reader);
                                        break;
                                    }
                                    if ((object)str == (object)"convex_mesh")
                                    {
                                        // A convex_mesh child is parsed as a Convex_mesh, which
                                        // derives from Mesh, and is stored in the same mesh field.
                                        // Whichever of mesh and convex_mesh comes later replaces
                                        // the other.
                                        this.mesh = new Convex_mesh();
                                        this.mesh.Read(reader);
                                        break;
                                    }
                                }
                                SkipElementToEnd(reader);
                                break;
                            case System.Xml.XmlNodeType.EndElement:
                                if (reader.Name != name)
                                    throw new Exception();
                                return;
                        }
                    }
                    // !!! we shouldn't get here
                    throw new Exception();
                }
            }
            private partial class Convex_mesh : ModelFormatConverter.Collada.Mesh
            {
                /// <summary>
                /// Convex_mesh reuses all of Mesh's parsing through the inherited virtual Read and
                /// only adds this field; nothing in this class assigns it.
                /// </summary>
                public string convex_hull_of;
            }
            private partial class Mesh
            {
                /// <summary>
                /// Per-vertex positions of the mesh. Read does not fill this array; CopyContents
                /// copies it element by element.
                /// </summary>
                public Vector3[] vPoints;
                public ArrayList arFaceIndices;
                public ArrayList arFaceMaterials;
                public ArrayList arFaceGroupSymbols;
                public ArrayList polyGroupNames = new ArrayList();
                public Hashtable polyGroupIndexTable = new Hashtable();
                /// <summary>
                /// One ArrayList of PolyPoint objects per vertex point, or a null entry;
                /// CopyContents clones each PolyPoint rather than sharing it.
                /// </summary>
                public ArrayList[] vertexPoint_polyPoints;
                public ArrayList ar_source = new ArrayList();
                /// <summary>
                /// One list per primitive element type, in document order. Each primitive is built
                /// with a reference to this mesh before its own Read runs.
                /// </summary>
                protected ArrayList ar_lines = new ArrayList();
                protected ArrayList ar_lineStrips = new ArrayList();
                protected ArrayList ar_polygons = new ArrayList();
                protected ArrayList ar_polylist = new ArrayList();
                protected ArrayList ar_triangles = new ArrayList();
                protected ArrayList ar_trifans = new ArrayList();
                protected ArrayList ar_tristrips = new ArrayList();
                public ModelFormatConverter.Collada.Vertices vertices;

                /// <summary>
                /// Copies this mesh's geometry into the given mesh, creating new arrays and lists
                /// so that later edits to either one do not change the other's containers. Only
                /// vPoints, arFaceIndices, arFaceMaterials, arFaceGroupSymbols and
                /// vertexPoint_polyPoints are copied. Any of these that is null here leaves the
                /// target's field as it was, and polyGroupNames, the sources and the primitive
                /// lists are not copied at all.
                /// </summary>
                public void CopyContents(ModelFormatConverter.Collada.Mesh mesh)
                {
                    if (this.vPoints != null)
                    {
                        mesh.vPoints = new Vector3[this.vPoints.Length];
                        for (int index = 0; index < this.vPoints.Length; ++index)
                            mesh.vPoints[index] = this.vPoints[index];
                    }
                    if (this.arFaceIndices != null)
                    {
                        mesh.arFaceIndices = new ArrayList();
                        foreach (int[] numArray1 in this.arFaceIndices)
                        {
                            // A null face entry is kept as null in the copy, so face positions
                            // line up with arFaceMaterials and arFaceGroupSymbols in both meshes.
                            int[] numArray2 = (int[])null;
                            if (numArray1 != null)
                            {
                                numArray2 = new int[numArray1.Length];
                                for (int index = 0; index < numArray1.Length; ++index)
                                    numArray2[index] = numArray1[index];
                            }
                            mesh.arFaceIndices.Add((object)numArray2);
                        }
                    }
                    if (this.arFaceMaterials != null)
                    {
                        mesh.arFaceMaterials = new ArrayList();
                        // Strings are immutable, so adding the same references gives an
                        // independent list.
                        foreach (string str in this.arFaceMaterials)
                            mesh.arFaceMaterials.Add((object)str);
                    }
                    if (this.arFaceGroupSymbols != null)
                    {
                        mesh.arFaceGroupSymbols = new ArrayList();
                        foreach (string str in this.arFaceGroupSymbols)
                            mesh.arFaceGroupSymbols.Add((object)str);
                    }
                    // This early return ends the method, so any copy steps added later have to go
                    // above it or they will be skipped whenever vertexPoint_polyPoints is null.
                    if (this.vertexPoint_polyPoints == null)
                        return;
                    mesh.vertexPoint_polyPoints = new ArrayList[this.vertexPoint_polyPoints.Length];
                    for (int index1 = 0; index1 < this.vertexPoint_polyPoints.Length; ++index1)
                    {
                        if (this.vertexPoint_polyPoints[index1] != null)
                        {
                            mesh.vertexPoint_polyPoints[index1] = new ArrayList();
                            // Each PolyPoint is duplicated with Clone, so changing a poly point in
                            // the copy does not affect this mesh.
                            foreach (ModelFormatConverter.Collada.PolyPoint polyPoint in this.vertexPoint_polyPoints[index1])
                                mesh.vertexPoint_polyPoints[index1].Add((object)polyPoint.Clone());
                        }
                    }
                }

                /// <summary>
                /// Virtual so that Convex_mesh and other subclasses share one parse of the mesh
                /// element. Sources, primitive groups and the extra block are collected in document
                /// order; a second vertices child replaces the first. The mesh element's own
                /// attributes are walked past without being stored.
                /// </summary>
                public virtual void Read(System.Xml.XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    // The empty loop only steps over the attributes; Name and the empty flag were
                    // saved before it because it moves the reader.
                    while (reader.MoveToNextAttribute())
                    { }
                    if (empty)
                        return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                string p0;
                                if ((p0 = reader.Name) != null)
                                {
                                    p0 = string.IsInterned(p0);
                                    if ((object)p0 == (object)"source")
                                    {
                                        // The source is added before it is read, so it keeps its
                                        // document position in ar_source, which other code
                                        // searches by id.
                                        Source source = new Source();
                                        this.ar_source.Add((object)source);
                                        source.Read(reader);
                                        break;
                                    }
                                    if ((object)p0 == (object)"vertices")
                                    {
                                        // The vertices object gets this mesh at construction,
                                        // before its children are read.
                                        this.vertices = new ModelFormatConverter.Collada.Vertices(this);
                                        this.vertices.Read(reader);
                                        break;
                                    }
                                    if ((object)p0 == (object)"polygons")
                                    {
                                        Polygons polygons = new Polygons(this);
                                        this.ar_polygons.Add((object)polygons);
                                        polygons.Read(reader);
                                        break;
                                    }
                                    if ((object)p0 == (object)"polylist")
                                    {
                                        Polylist polylist = new Polylist(this);
                                        this.ar_polylist.Add((object)polylist);
                                        polylist.Read(reader);
                                        break;
                                    }
                                    if ((object)p0 == (object)"triangles")
                                    {
                                        Triangles triangles = new Triangles(this);
                                        this.ar_triangles.Add((object)triangles);
                                        triangles.Read(reader);
                                        break;
                                    }
                                    if ((object)p0 == (object)"trifans")
                                    {
                                        Trifans trifans = new Trifans(this);
                                        this.ar_trifans.Add((object)trifans);
                                        trifans.Read(reader);
                                        break;
                                    }
                                    if ((object)p0 == (object)"tristrips")
                                    {
                                        Tristrips tristrips = new Tristrips(this);
                                        this.ar_tristrips.Add((object)tristrips);
                                        tristrips.Read(reader);
                                        break;
                                    }
                                    // Every extra child is passed to the polygon-group-name chain,
                                    // whatever profile or content it has; only
                                    // extra/technique/polygroupnames text produces data.
                                    if ((object)p0 == (object)"extra")
                                    {
                                        this.ReadPolyGroupNames1(reader);
                                        break;
                                    }
                                }
                                SkipElementToEnd(reader);
                                break;
                            case System.Xml.XmlNodeType.EndElement:
                                if (reader.Name != name)
                                    throw new Exception();
                                return;
                        }
                    }
                    // !!! we shouldn't get here
                    throw new Exception();
                }

                /// <summary>
                /// First step of the chain extra → technique → polygroupnames. This level only
                /// finds technique children and skips everything else; attributes are not examined,
                /// so techniques of any profile are searched.
                /// </summary>
                private void ReadPolyGroupNames1(System.Xml.XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                    }
                    if (empty)
                        return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                string p0;
                                if ((p0 = reader.Name) != null)
                                {
                                    p0 = string.IsInterned(p0);
                                    if ((object)p0 == (object)"technique")
                                    {
                                        this.ReadPolyGroupNames2(reader);
                                        break;
                                    }
                                }
                                SkipElementToEnd(reader);
                                break;
                            case System.Xml.XmlNodeType.EndElement:
                                if (reader.Name != name)
                                    throw new Exception();
                                return;
                        }
                    }
                    // !!! we shouldn't get here
                    throw new Exception();
                }

                /// <summary>
                /// Second step: inside a technique, each polygroupnames child is passed to
                /// ReadPolyGroupNames3, and every other child is skipped.
                /// </summary>
                private void ReadPolyGroupNames2(System.Xml.XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute()) { }
                    if (empty)
                        return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                string p0;
                                if ((p0 = reader.Name) != null)
                                {
                                    p0 = string.IsInterned(p0);
                                    if ((object)p0 == (object)"polygroupnames")
                                    {
                                        this.ReadPolyGroupNames3(reader);
                                        break;
                                    }
                                }
                                SkipElementToEnd(reader);
                                break;
                            case System.Xml.XmlNodeType.EndElement:
                                if (reader.Name != name)
                                    throw new Exception();
                                return;
                        }
                    }
                    // !!! we shouldn't get here
                    throw new Exception();
                }

                /// <summary>
                /// Third step: splits each text node of polygroupnames into words with
                /// ReadWordArrayFromString and appends them to polyGroupNames. Child elements are
                /// skipped, so only direct text contributes. Several text nodes, or several
                /// polygroupnames elements, add to the same list in reading order.
                /// </summary>
                private void ReadPolyGroupNames3(System.Xml.XmlTextReader reader)
                {
                    string name = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                    }
                    if (empty)
                        return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                string str = reader.Name;
                                SkipElementToEnd(reader);
                                break;
                            case System.Xml.XmlNodeType.EndElement:
                                if (reader.Name != name)
                                    throw new Exception();
                                return;
                            case System.Xml.XmlNodeType.Text:
                                string[] strArr = ModelFormatConverter.Collada.ReadWordArrayFromString(reader.Value);
                                // A null word array from the helper adds nothing; the loop simply
                                // goes on to the next node.
                                if (strArr != null)
                                {
                                    foreach (string x in strArr)
                                        this.polyGroupNames.Add((object)x);
                                    break;
                                }
                                break;
                        }
                    }
                    // !!! we shouldn't get here
                    throw new Exception();
                }
            }
            private partial class Skin
            {
                /// <summary>
                /// Starts as identity, so a skin that sets no bind shape matrix gets offsets equal
                /// to the inverse bind pose alone.
                /// </summary>
                private Matrix bind_shape_matrix = Matrix.Identity;
                private ArrayList ar_source = new ArrayList();

                /// <summary>
                /// Builds the skinning for a component from this skin's parsed data. It resolves
                /// the joint names and bind matrices, matches each joint name to a frame in
                /// node_frame_Table by sid, computes offset matrices, optionally rebuilds the
                /// bones' local transforms, and writes bone indices and weights into each mapped
                /// vertex. It returns without changes when the inputs are incomplete or the name
                /// and matrix counts differ, and throws if a joint has no frame. Afterwards the
                /// parsed skin data is released, so a second call returns at the first check.
                /// </summary>
                public void BuildSkinning(Node bindNode, BaseComponent component, Hashtable node_frame_Table, ArrayList skinedFrames, ArrayList[] vertexMappings)
                {
                    // Both joints and vertex_weights need at least two inputs, and the v and
                    // vcount arrays must be non-empty; otherwise nothing is modified.
                    if (this.joints == null || this.joints.ar_input.Count <= 1 || (this.vertex_weights == null || this.vertex_weights.ar_input.Count <= 1) || (this.vertex_weights.v == null || this.vertex_weights.v.Length <= 0 || this.vertex_weights.vcount == null) || this.vertex_weights.vcount.Length <= 0)
                        return;
                    ArrayList ar_joint_matrix_source = new ArrayList();
                    ArrayList ar_bind_pose_matrix_source = new ArrayList();
                    foreach (Collada.InputLocal inputLocal in this.joints.ar_input)
                    {
                        // Inputs are matched against sources by comparing the input's source
                        // attribute with "#" followed by the source id. The first source that
                        // matches is used, and inputs whose source is not found add nothing.
                        if (string.Compare(inputLocal.semantic, "JOINT", true) == 0)
                        {
                            foreach (Source source in this.ar_source)
                            {
                                if ("#" + source.id == inputLocal.source)
                                {
                                    ar_joint_matrix_source.Add((object)source);
                                    break;
                                }
                            }
                        }
                        else if (string.Compare(inputLocal.semantic, "INV_BIND_MATRIX", true) == 0)
                        {
                            foreach (Source source in this.ar_source)
                            {
                                if ("#" + source.id == inputLocal.source)
                                {
                                    ar_bind_pose_matrix_source.Add((object)source);
                                    break;
                                }
                            }
                        }
                    }
                    // The matched sources are put in the order given by Collada.Source.Sort. That
                    // order decides how names and matrices are concatenated below, and so decides
                    // each bone's index.
                    Collada.Source.Sort(ar_joint_matrix_source);
                    Collada.Source.Sort(ar_bind_pose_matrix_source);
                    ArrayList arrayList1 = new ArrayList();
                    if (ar_joint_matrix_source != null)
                    {
                        foreach (Collada.Source source in ar_joint_matrix_source)
                        {
                            // A joint source can list names in either a name array or an IDREF
                            // array; the name array wins when both exist.
                            if (source.name_array != null && source.name_array.names != null)
                            {
                                foreach (string str in source.name_array.names)
                                    arrayList1.Add((object)str);
                            }
                            else if (source.iDREF_array != null && source.iDREF_array.names != null)
                            {
                                foreach (string str in source.iDREF_array.names)
                                    arrayList1.Add((object)str);
                            }
                        }
                    }
                    ArrayList arrayList2 = new ArrayList();
                    if (ar_bind_pose_matrix_source != null)
                    {
                        foreach (Collada.Source source in ar_bind_pose_matrix_source)
                        {
                            if (source.float_array != null && source.float_array.floats != null)
                            {
                                // Each matrix takes 16 floats; with integer division, extra floats
                                // at the end are dropped. For example, 40 floats give 2 matrices
                                // and ignore the last 8.
                                int numMatrices = source.float_array.floats.Length / 16;
                                for (int index1 = 0; index1 < numMatrices; ++index1)
                                {
                                    float[] floatArray = new float[16];
                                    for (int index2 = 0; index2 < 16; ++index2)
                                        floatArray[index2] = source.float_array.floats[index1 * 16 + index2];
                                    // The source stores inverse bind matrices, so inverting gives
                                    // each joint's bind-pose world matrix.
                                    Matrix matrix = Matrix.Invert(Collada.ReadMatrixFromFloatArray(floatArray));
                                    arrayList2.Add((object)matrix);
                                }
                            }
                        }
                    }
                    // Bone i is paired with matrix i, so the skin is skipped when there are no
                    // joints or the number of names differs from the number of matrices.
                    if (arrayList1.Count <= 0 || arrayList1.Count != arrayList2.Count)
                        return;
                    FrameDerived[] boneFrameArray = new FrameDerived[arrayList1.Count];
                    Matrix[] offsetArray = new Matrix[arrayList1.Count];
                    for (int index = 0; index < arrayList1.Count; ++index)
                    {
                        string str = (string)arrayList1[index];
                        FrameDerived val = (FrameDerived)null;
                        Node node = (Node)null;
                        // A linear search over the table keys; the first node whose sid equals the
                        // joint name supplies both the frame and the node.
                        foreach (Node key in (IEnumerable)node_frame_Table.Keys)
                        {
                            if (key.sid == str)
                            {
                                val = (FrameDerived)node_frame_Table[(object)key];
                                node = key;
                                break;
                            }
                        }
                        if (val == null)
                            throw new Exception();
                        boneFrameArray[index] = val;
                        Matrix matrix = (Matrix)arrayList2[index];
                        // The frame's combined matrix is set to the unflipped bind-pose matrix.
                        // Matrix is a value type, so the sign changes below affect only the local
                        // copy used for the offset.
                        val.CombinedTransformationMatrix = matrix;
                        if (node != null && node.parentNode != null)
                            val.parentFrame = (FrameDerived)node_frame_Table[(object)node.parentNode];
                        if (My3DUtil.IsMatrixLeftHanded(matrix))
                        {
                            // When My3DUtil.IsMatrixLeftHanded reports the matrix as left-handed,
                            // negating the first three entries of the third row flips that axis
                            // before the matrix is inverted into the offset.
                            matrix.M31 = -matrix.M31;
                            matrix.M32 = -matrix.M32;
                            matrix.M33 = -matrix.M33;
                        }
                        // Offset = bind shape × inverse(bind pose); with the default identity bind
                        // shape this is just the inverse of the possibly flipped bind-pose matrix.
                        offsetArray[index] = this.bind_shape_matrix * Matrix.Invert(matrix);
                    }
                    // The frame of bindNode is looked up so that vertex joint indices below zero
                    // can point at it.
                    FrameDerived frameDerived = (FrameDerived)node_frame_Table[(object)bindNode];
                    int dummyFrameIndex = -1;
                    for (int index = 0; index < boneFrameArray.Length; ++index)
                    {
                        if (boneFrameArray[index] == frameDerived)
                        {
                            dummyFrameIndex = index;
                            break;
                        }
                    }
                    // Under this import setting the bind pose becomes the initial pose. Each bone
                    // whose parent frame is also in skinedFrames gets local = combined ×
                    // inverse(parent combined). skinedFrames is the caller's list, so bones added
                    // by earlier skins also count as skinned parents.
                    if (Collada.importMiscInfo.usingBindMatrixForInitialPose)
                    {
                        foreach (object obj in boneFrameArray)
                            skinedFrames.Add(obj);
                        for (int index = 0; index < arrayList1.Count; ++index)
                        {
                            FrameDerived boneFrame = boneFrameArray[index];
                            if (boneFrame.parentFrame != null && skinedFrames.Contains((object)boneFrame.parentFrame))
                                boneFrame.transformPrev = ((Frame)boneFrame).TransformationMatrix = boneFrame.CombinedTransformationMatrix * Matrix.Invert(boneFrame.parentFrame.CombinedTransformationMatrix);
                        }
                    }
                    uint offsetIndex_joint = 0u;
                    uint offsetIndex_weight = 0u;
                    ArrayList arrayList3 = new ArrayList();
                    ArrayList arrayList4 = new ArrayList();
                    foreach (Collada.InputLocalOffset inputLocalOffset in this.vertex_weights.ar_input)
                    {
                        if (string.Compare(inputLocalOffset.semantic, "JOINT", true) == 0)
                        {
                            foreach (Source source in this.ar_source)
                            {
                                if ("#" + source.id == inputLocalOffset.source)
                                {
                                    arrayList3.Add((object)source);
                                    offsetIndex_joint = inputLocalOffset.offset;
                                    break;
                                }
                            }
                        }
                        else if (string.Compare(inputLocalOffset.semantic, "WEIGHT", true) == 0)
                        {
                            foreach (Source source in this.ar_source)
                            {
                                if ("#" + source.id == inputLocalOffset.source)
                                {
                                    arrayList4.Add((object)source);
                                    offsetIndex_weight = inputLocalOffset.offset;
                                    break;
                                }
                            }
                        }
                    }
                    Collada.Source.Sort(arrayList3);
                    Collada.Source.Sort(arrayList4);
                    bool flag = false;
                    // Each influence takes two ints in v, one for the joint index and one for the
                    // weight index; the joint and weight input offsets pick between them. Example:
                    // vcount [2,1], offsets joint 0 and weight 1, v [3,0,5,1,4,2]. Vertex 0 reads
                    // (3,0) and (5,1), num3 becomes 4, then vertex 1 reads (4,2).
                    int num2 = 2;
                    // Running start position in v of the current vertex's influences. It only
                    // moves forward for vertices with a non-zero count.
                    int num3 = 0;
                    for (int index1 = 0; index1 < this.vertex_weights.vcount.Length; ++index1)
                    {
                        // Only the first entry of the vertex's mapping list is used, as an index
                        // into component.vertices, so only that output vertex receives the
                        // weights.
                        int res_vertexArrayPositionIndex = (int)vertexMappings[index1][0];
                        BaseVertex vertex = (BaseVertex)component.vertices[res_vertexArrayPositionIndex];
                        int num1 = (int)this.vertex_weights.vcount[index1];
                        if (num1 > 0)
                        {
                            int num4 = num1;
                            int[] boneIndices = new int[num4];
                            float[] boneWeights = new float[num4];
                            for (int index2 = 0; index2 < num4; ++index2)
                            {
                                int index3 = this.vertex_weights.v[num3 + num2 * index2 + (int)offsetIndex_joint];
                                // A negative joint index stands for the bind node. It becomes that
                                // node's bone index when the bind node is itself a bone; otherwise
                                // it becomes one past the last bone, and the flag adds an extra
                                // frame for that index at the end.
                                if (index3 < 0)
                                {
                                    if (dummyFrameIndex > -1)
                                        index3 = dummyFrameIndex;
                                    else
                                    {
                                        index3 = boneFrameArray.Length;
                                        flag = true;
                                    }
                                }
                                boneIndices[index2] = index3;
                                int index4 = this.vertex_weights.v[num3 + num2 * index2 + (int)offsetIndex_weight];
                                float num5 = 0.0f;
                                // The weight index runs across the weight sources as if they were
                                // joined in order. For example, with sources of lengths 3 and 5,
                                // index 4 skips the first source, becomes 1, and reads floats[1]
                                // of the second source.
                                foreach (Source source in arrayList4)
                                {
                                    if (source.float_array != null && source.float_array.floats != null && index4 < source.float_array.floats.Length)
                                    {
                                        // The absolute value is stored, so a negative weight in
                                        // the file still counts as a positive influence. A weight
                                        // index beyond every source leaves the weight at 0.
                                        num5 = Math.Abs(source.float_array.floats[index4]);
                                        break;
                                    }
                                    index4 -= source.float_array.floats.Length;
                                }
                                boneWeights[index2] = num5;
                            }
                            ArrayList arrayList5 = new ArrayList();
                            ArrayList arrayList6 = new ArrayList();
                            if (boneIndices != null)
                            {
                                for (int index2 = 0; index2 < boneIndices.Length; ++index2)
                                {
                                    arrayList5.Add((object)boneIndices[index2]);
                                    arrayList6.Add((object)boneWeights[index2]);
                                }
                            }
                            // The indices and weights are passed as ArrayLists of boxed int and
                            // float values, one pair per influence and in the same order.
                            BaseVertex.ApplySkinWeight(vertex, arrayList5, arrayList6);
                            num3 += num2 * num1;
                        }
                    }
                    // Releasing the parsed data makes the opening check fail on any later call, so
                    // this skin is built into a component only once.
                    this.ar_source = (ArrayList)null;
                    this.joints = (Joints)null;
                    this.vertex_weights = (Vertex_weights)null;
                    if (flag)
                    {
                        // The bind node's frame is appended as the last bone with an identity
                        // offset, so the one-past-the-end index given to negative joints above is
                        // valid.
                        FrameDerived[] boneFrameArray1 = new FrameDerived[boneFrameArray.Length + 1];
                        Matrix[] matrixArray = new Matrix[boneFrameArray.Length + 1];
                        for (int index = 0; index < boneFrameArray.Length; ++index)
                        {
                            boneFrameArray1[index] = boneFrameArray[index];
                            matrixArray[index] = offsetArray[index];
                        }
                        boneFrameArray1[boneFrameArray1.Length - 1] = frameDerived;
                        matrixArray[boneFrameArray1.Length - 1] = Matrix.Identity;
                        boneFrameArray = boneFrameArray1;
                        offsetArray = matrixArray;
                    }
                    // The order of these arrays must stay the same as the bone indices written
                    // into the vertices; both come from the joint-name order built above.
                    component.SetFrames(boneFrameArray);
                    component.SetOffsetMatrices(offsetArray);
                }

                /// <summary>
                /// Collects the input children of a joints element, each read as an InputLocal with
                /// semantic and source. Other children are skipped.
                /// </summary>
                private class Joints
                {
                    public ArrayList ar_input = new ArrayList();

                    /// <summary>
                    /// Follows the shared pattern: it starts on the joints start tag and ends on
                    /// its end tag. Attributes are walked past without being stored.
                    /// </summary>
                    public void Read(System.Xml.XmlTextReader reader)
                    {
                        string name = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        while (reader.MoveToNextAttribute()) { }
                        if (empty)
                            return;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case System.Xml.XmlNodeType.Element:
                                    string str;
                                    if ((str = reader.Name) != null)
                                    {
                                        str = string.IsInterned(str);
                                        if ((object)str == (object)"input")
                                        {
                                            InputLocal inputLocal = new InputLocal();
                                            // Unlike the other readers, the input is added to the
                                            // list only after its Read returns, so an input whose
                                            // Read throws is never added.
                                            inputLocal.Read(reader);
                                            this.ar_input.Add((object)inputLocal);
                                            break;
                                        }
                                    }
                                    SkipElementToEnd(reader);
                                    break;
                                case System.Xml.XmlNodeType.EndElement:
                                    if (reader.Name != name)
                                        throw new Exception();
                                    return;
                            }
                        }
                        // !!! we shouldn't get here
                        throw new Exception();
                    }
                }
                /// <summary>
                /// Holds a vertex_weights element: its inputs with offsets, the number of
                /// influences per vertex in vcount, and the flat v array of joint and weight
                /// indices.
                /// </summary>
                private class Vertex_weights
                {
                    public ArrayList ar_input = new ArrayList();
                    private uint count;
                    public uint[] vcount;
                    public int[] v;

                    public void Read(System.Xml.XmlTextReader reader)
                    {
                        string name = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        while (reader.MoveToNextAttribute())
                        {
                            // uint.Parse throws on text that is not a non-negative integer, which
                            // ends the whole parse.
                            if (reader.Name == "count")
                                this.count = uint.Parse(reader.Value);
                        }
                        if (empty)
                            return;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case System.Xml.XmlNodeType.Element:
                                    string str;
                                    if ((str = reader.Name) != null)
                                    {
                                        str = string.IsInterned(str);
                                        if ((object)str == (object)"input")
                                        {
                                            InputLocalOffset inputLocalOffset = new InputLocalOffset();
                                            inputLocalOffset.Read(reader);
                                            this.ar_input.Add((object)inputLocalOffset);
                                            break;
                                        }
                                        if ((object)str == (object)"vcount")
                                        {
                                            // A later vcount or v child replaces an earlier one,
                                            // so only the last of each is kept.
                                            this.vcount = Collada.ReadUIntArrayFromIntArrayElement(reader);
                                            break;
                                        }
                                        if ((object)str == (object)"v")
                                        {
                                            this.v = Collada.ReadIntArrayFromIntArrayElement(reader);
                                            break;
                                        }
                                    }
                                    SkipElementToEnd(reader);
                                    break;
                                case System.Xml.XmlNodeType.EndElement:
                                    if (reader.Name != name)
                                        throw new Exception();
                                    return;
                            }
                        }
                        // !!! we shouldn't get here
                        throw new Exception();
                    }
                }
            }
        }
	}
}
