/*
 * Parses the effects section of a COLLADA document into a tree of nested reader classes, then
 * copies lighting colours and a texture reference from that tree into a SkinMaterial. Each Read is
 * called with the XmlTextReader on its element's start tag. It stores the attributes it knows,
 * builds a child object for each recognised child element and lets that child read itself, passes
 * other elements to SkipElementToEnd, and returns on its own end tag, so the parent's loop resumes
 * with the next sibling. A mismatched end tag or running out of input throws.
 * Effect.RetrieveContents then uses the first profile_COMMON: its technique supplies emission,
 * ambient, diffuse and specular, the first newparam's surface supplies the texture file name, and
 * a colour under extra/technique/diffuse finally replaces the diffuse colour.
 */
using System;
using System.Collections;
using System.Xml;
using Microsoft.DirectX;

namespace LanlaNor.AnimationDesign
{
    public partial class ModelFormatConverter
    {
        private partial class Collada
        {
            //<library_effects>
            private partial class Library_effects
            {
                /// <summary>
                /// One Effect per effect child, in document order. The list is public so the caller
                /// can walk it after Read returns and call RetrieveContents on each entry.
                /// </summary>
                public System.Collections.ArrayList ar_effect = new System.Collections.ArrayList();

                /// <summary>
                /// Precondition: the reader is on the library_effects start tag. On return it sits
                /// on the matching end tag, or on the element itself or its last attribute when the
                /// element is empty, and the caller's next Read moves past it.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
                {
                    // The name is saved before the attribute walk because MoveToNextAttribute
                    // repositions the reader, after which reader.Name gives the attribute's name.
                    // The saved value is what the closing tag is checked against.
                    string elementName = reader.Name;
                    // IsEmptyElement is only meaningful on the element node and reads false once
                    // the reader has moved onto an attribute, so it must be captured before the
                    // attribute loop. For <library_effects/> it is true.
                    bool empty = reader.IsEmptyElement;
                    // Only name and id are kept; every other attribute is stepped over and
                    // ignored. Well-formed XML cannot repeat an attribute, so each field is set at
                    // most once.
                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "name")
                            name = reader.Value;
                        else if (reader.Name == "id")
                            id = reader.Value;
                    }
                    // An empty element has no EndElement node. Reading on would reach the parent's
                    // end tag, fail the name check and throw.
                    if (empty) return;
                    // From an attribute position, the first Read moves to the element's first
                    // child node. Each later Read moves to the node that follows whatever the last
                    // nested call consumed.
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "effect":
                                        {
                                            // The new Effect is stored in the list before it reads
                                            // itself, so the list order matches document order.
                                            // Its Read consumes everything up to its own end tag,
                                            // so this loop next sees the following sibling.
                                            Effect effect = new Effect();
                                            ar_effect.Add(effect);
                                            effect.Read(reader);
                                            break;
                                        }
                                    default:
                                        // This loop relies on SkipElementToEnd returning with the
                                        // reader at the end of the element it was given. Otherwise
                                        // that element's inner end tags would reach the name check
                                        // below.
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            // Comments and whitespace are ignored here. Node types with no case,
                            // such as text, CDATA or significant whitespace, fall through the
                            // switch and are ignored too.
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    // Every child element is consumed by a nested call, so the
                                    // first EndElement seen at this level should close the element
                                    // named in elementName. Any other name means the nesting is
                                    // out of step, and the code throws.
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    // Reaching the end of the input before the closing tag is treated as malformed
                    // and throws.
                    throw new Exception();
                }
            }

            //<effect>
            private class Effect
            {
                /// <summary>
                /// Holds one Profile_COMMON per profile_COMMON child, in document order.
                /// RetrieveContents consults only the first entry.
                /// </summary>
                private System.Collections.ArrayList ar_profile_COMMON = new System.Collections.ArrayList();
                private string name;
                /// <summary>
                /// Public, unlike name, so code outside this class can match an effect by its id
                /// attribute.
                /// </summary>
                public string id;

                /// <summary>
                /// Follows the same parse pattern as Library_effects.Read: it captures the name and
                /// emptiness, reads name and id, dispatches profile_COMMON children, and checks the
                /// end tag.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "name")
                            name = reader.Value;
                        else if (reader.Name == "id")
                            id = reader.Value;
                    }
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "profile_COMMON":
                                        {
                                            Profile_COMMON profile_COMMON = new Profile_COMMON();
                                            ar_profile_COMMON.Add(profile_COMMON);
                                            profile_COMMON.Read(reader);
                                            break;
                                        }
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Copies the first profile's values into skm in a fixed order: technique colours
                /// first, then the texture file name, then the extra diffuse override. With no
                /// profiles the loop body never runs and skm is left untouched.
                /// </summary>
                public void RetrieveContents(SkinMaterial skm)
                {
                    foreach (Profile_COMMON profile in ar_profile_COMMON)
                    {
                        // When the first profile has no technique, the loop ends without copying
                        // anything, not even the file name or the extra diffuse colour.
                        if (profile.technique == null)
                            break;
                        profile.technique.RetrieveContents(skm);
                        // This is null when the profile has no newparam or when its first newparam
                        // has no surface. A null result still overwrites any earlier value of
                        // fileNameOnObject.
                        skm.fileNameOnObject = profile.GetImageFileID();

                        // This runs after the technique's values are applied, so an extra diffuse
                        // colour wins. For example, a lambert diffuse of (1,0,0) followed by an
                        // extra diffuse of (0,0,1) leaves Diffuse holding the extra colour.
                        if (profile.difuseColor == null)
                            break;
                        skm.material.Diffuse = profile.difuseColor.color;
                        // Every path through the body leaves the loop, so profiles after the first
                        // are never consulted.
                        break;
                    }
                }
            }

            //<profile_COMMON>
            private class Profile_COMMON
            {
                /// <summary>
                /// Images and newparams are kept in document order. GetImageFileID looks only at
                /// the first newparam.
                /// </summary>
                public System.Collections.ArrayList ar_image = new System.Collections.ArrayList();
                public System.Collections.ArrayList ar_newparam = new System.Collections.ArrayList();
                /// <summary>
                /// Each technique child replaces the previous one, so only the last technique in
                /// the profile is kept.
                /// </summary>
                public Technique technique;
                private string id;

                /// <summary>
                /// Set only by ReadDiffuseColor3. It stays null when the profile has no
                /// extra/technique/diffuse text or when parsing that text throws.
                /// </summary>
                public ReferenceColor difuseColor;

                /// <summary>
                /// Follows the same pattern as the other readers. Only the id attribute is kept,
                /// and four child element kinds are dispatched; an extra child is routed into the
                /// diffuse-colour chain instead of a child object.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "id")
                            id = reader.Value;
                    }
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "image":
                                        {
                                            Image image = new Image();
                                            ar_image.Add(image);
                                            image.Read(reader);
                                            break;
                                        }
                                    case "newparam":
                                        {
                                            Newparam newparam = new Newparam();
                                            ar_newparam.Add(newparam);
                                            newparam.Read(reader);
                                            break;
                                        }
                                    case "technique":
                                        {
                                            technique = new Technique();
                                            technique.Read(reader);
                                            break;
                                        }
                                    case "extra":
                                        {
                                            // Hands the extra element to a chain of three readers
                                            // that follows the path extra, technique, diffuse to a
                                            // text colour. Everything else under extra is passed
                                            // to SkipElementToEnd.
                                            this.ReadDiffuseColor1(reader);
                                            break;
                                        }
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Reads the inside of an extra element, handling only technique children.
                /// Attributes are walked and discarded, and name and emptiness are captured first
                /// for the same reason as in the other readers.
                /// </summary>
                private void ReadDiffuseColor1(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    // The loop body is empty, so this only advances the reader past the
                    // attributes. The next Read then continues from the last attribute into the
                    // element's content.
                    while (reader.MoveToNextAttribute())
                    {
                    }
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "technique":
                                        {
                                            // Every technique under extra goes through the chain.
                                            // If several contain a parsable diffuse colour, the
                                            // last one read wins.
                                            this.ReadDiffuseColor2(reader);
                                            break;
                                        }
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Reads the inside of extra/technique, following only diffuse children into
                /// ReadDiffuseColor3. The technique's profile attribute and its other children are
                /// not examined.
                /// </summary>
                private void ReadDiffuseColor2(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                    }
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "diffuse":
                                        {
                                            this.ReadDiffuseColor3(reader);
                                            break;
                                        }
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Reads the text directly inside extra/technique/diffuse and turns it into
                /// difuseColor. Text inside nested child elements is not read here.
                /// </summary>
                private void ReadDiffuseColor3(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                    }
                    if (empty) return;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    default:
                                        // Nested elements are skipped without reading their text.
                                        // So for <diffuse><color>0 0 1 1</color></diffuse> the
                                        // colour text is never seen, and difuseColor stays null.
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            // Each text node found directly in diffuse is parsed. When a comment
                            // splits the text into two nodes, each is parsed in turn, and the last
                            // successful parse wins.
                            case System.Xml.XmlNodeType.Text:
                                {
                                    try
                                    {
                                        // Any exception from parsing the string or constructing
                                        // the ReferenceColor is caught and dropped. difuseColor
                                        // then keeps its previous value, and if it stays null the
                                        // technique's diffuse remains in effect.
                                        difuseColor = new ReferenceColor(ModelFormatConverter.Collada.ReadColorFromString(reader.Value));
                                    }
                                    catch { }
                                    break;
                                }
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Delegates to the first newparam in document order and returns that result as it
                /// is, even when it is null.
                /// </summary>
                public string GetImageFileID()
                {
                    string imageFileID;
                    foreach (Newparam newparam in this.ar_newparam)
                    {
                        // The return inside the loop means at most one newparam is asked. A later
                        // newparam holding a surface is never reached.
                        imageFileID = newparam.GetImageFileID();
                        return imageFileID;
                    }

                    // Reached only when the profile had no newparam children.
                    return null;
                }

                //<newparam>
                private class Newparam
                {
                    /// <summary>
                    /// The sid attribute is stored but not read by the methods here.
                    /// </summary>
                    private string sid;
                    /// <summary>
                    /// Each surface child replaces the previous one, so GetImageFileID reports the
                    /// last surface's init_from.
                    /// </summary>
                    private Surface surface;

                    /// <summary>
                    /// Follows the same pattern as the other readers. It keeps the sid attribute
                    /// and dispatches surface children, and anything else, including sampler
                    /// elements, goes to SkipElementToEnd.
                    /// </summary>
                    public void Read(System.Xml.XmlTextReader reader)
                    {
                        string elementName = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "sid")
                                sid = reader.Value;
                        }
                        if (empty) return;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case System.Xml.XmlNodeType.Element:
                                    switch (reader.Name)
                                    {
                                        case "surface":
                                            {
                                                surface = new ModelFormatConverter.Collada.Profile_COMMON.Newparam.Surface();
                                                surface.Read(reader);
                                                break;
                                            }
                                        default:
                                            SkipElementToEnd(reader);
                                            break;
                                    }
                                    break;
                                case System.Xml.XmlNodeType.Comment:
                                    break;
                                case XmlNodeType.Whitespace:
                                    break;
                                case XmlNodeType.EndElement:
                                    {
                                        if (reader.Name != elementName)
                                            throw new Exception();
                                        return;
                                    }
                            }
                        }
                        throw new Exception();
                    }

                    /// <summary>
                    /// Returns null when no surface child was read, which Effect.RetrieveContents
                    /// then stores as the file name.
                    /// </summary>
                    public string GetImageFileID()
                    {
                        if (this.surface != null)
                            return this.surface.GetImageFileID();

                        return null;
                    }

                    //<surface>
                    private class Surface
                    {
                        /// <summary>
                        /// type keeps the surface's type attribute. init_from keeps the raw text of
                        /// its init_from child, which GetImageFileID hands back.
                        /// </summary>
                        private string type;
                        private string init_from;

                        /// <summary>
                        /// Keeps the type attribute and passes each init_from child to
                        /// Read_init_from. A later init_from overwrites an earlier one.
                        /// </summary>
                        public void Read(System.Xml.XmlTextReader reader)
                        {
                            string elementName = reader.Name;
                            bool empty = reader.IsEmptyElement;
                            while (reader.MoveToNextAttribute())
                            {
                                if (reader.Name == "type")
                                    type = reader.Value;
                            }
                            if (empty) return;
                            while (reader.Read())
                            {
                                switch (reader.NodeType)
                                {
                                    case System.Xml.XmlNodeType.Element:
                                        switch (reader.Name)
                                        {
                                            case "init_from":
                                                Read_init_from(reader);
                                                break;
                                            default:
                                                SkipElementToEnd(reader);
                                                break;
                                        }
                                        break;
                                    case System.Xml.XmlNodeType.Comment:
                                        break;
                                    case XmlNodeType.Whitespace:
                                        break;
                                    case XmlNodeType.EndElement:
                                        {
                                            if (reader.Name != elementName)
                                                throw new Exception();
                                            return;
                                        }
                                }
                            }
                            throw new Exception();
                        }


                        /// <summary>
                        /// Captures the text directly inside init_from. Nested elements are passed
                        /// to SkipElementToEnd, and their text is not collected.
                        /// </summary>
                        private void Read_init_from(System.Xml.XmlTextReader reader)
                        {
                            string elementName = reader.Name;
                            bool empty = reader.IsEmptyElement;
                            while (reader.MoveToNextAttribute())
                            {
                            }
                            if (empty) return;
                            while (reader.Read())
                            {
                                switch (reader.NodeType)
                                {
                                    case System.Xml.XmlNodeType.Element:
                                        switch (reader.Name)
                                        {
                                            default:
                                                SkipElementToEnd(reader);
                                                break;
                                        }
                                        break;
                                    case System.Xml.XmlNodeType.Text:
                                        {
                                            // Each text node overwrites the field, so text split
                                            // by a comment keeps only the part after the last
                                            // comment. For a:<!-- -->b the stored value is b.
                                            init_from = reader.Value;
                                            break;
                                        }
                                    case System.Xml.XmlNodeType.Comment:
                                        break;
                                    case XmlNodeType.Whitespace:
                                        break;
                                    case XmlNodeType.EndElement:
                                        {
                                            if (reader.Name != elementName)
                                                throw new Exception();
                                            return;
                                        }
                                }
                            }
                            throw new Exception();
                        }

                        public string GetImageFileID()
                        {
                            // Returns the init_from text as read, without trimming, or null when
                            // no init_from text was found.
                            return this.init_from;
                        }
                    }
                }
            }

            //<image>
            private class Image
            {
                private string name;
                public string id;
                private string format;
                private UInt32 height;
                private UInt32 width;
                private UInt32 depth;
                /// <summary>
                /// Set from the init_from text by ReadFileUrl. The numeric fields stay 0 when their
                /// attributes are absent.
                /// </summary>
                public string fileUrl;

                /// <summary>
                /// Same pattern as the other readers. It parses six attributes and reads each
                /// init_from child through ReadFileUrl.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                        // Each numeric attribute goes through UInt32.Parse, which throws on bad
                        // input. For example, "-1" raises OverflowException and "abc" raises
                        // FormatException. The exception leaves this Image in the list half filled
                        // and propagates out through every enclosing Read.
                        if (reader.Name == "name")
                            name = reader.Value;
                        else if (reader.Name == "id")
                            id = reader.Value;
                        else if (reader.Name == "format")
                            format = reader.Value;
                        else if (reader.Name == "height")
                            height = UInt32.Parse(reader.Value);
                        else if (reader.Name == "width")
                            width = UInt32.Parse(reader.Value);
                        else if (reader.Name == "depth")
                            depth = UInt32.Parse(reader.Value);
                    }
                    // An empty image element has no init_from, so fileUrl stays null.
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "init_from":
                                        ReadFileUrl(reader);
                                        break;
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Same shape as Read_init_from: the last text node directly inside the element
                /// becomes fileUrl, and nested elements are skipped.
                /// </summary>
                private void ReadFileUrl(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                    }
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Text:
                                {
                                    // Overwritten by each text node, so only the final fragment of
                                    // text interrupted by a comment is kept.
                                    fileUrl = reader.Value;
                                    break;
                                }
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }
            }

            //<technique>
            private partial class Technique
            {
                /// <summary>
                /// At most one instance of each shading model is kept, and a repeated model element
                /// replaces the earlier one. Several different models can be present at once.
                /// </summary>
                private string id;
                private string sid;
                private Constant constant;
                private Lambert lambert;
                private Phong phong;
                private Blinn blinn;
                private System.Collections.ArrayList ar_image = new System.Collections.ArrayList();

                /// <summary>
                /// Keeps the id and sid attributes, collects image children, and builds one object
                /// per shading-model child. Each model object reads its own element through to its
                /// end tag.
                /// </summary>
                public void Read(System.Xml.XmlTextReader reader)
                {
                    string elementName = reader.Name;
                    bool empty = reader.IsEmptyElement;
                    while (reader.MoveToNextAttribute())
                    {
                        if (reader.Name == "id")
                            id = reader.Value;

                        else if (reader.Name == "sid")
                            sid = reader.Value;
                    }
                    if (empty) return;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                switch (reader.Name)
                                {
                                    case "image":
                                        {
                                            Image image = new Image();
                                            ar_image.Add(image);
                                            image.Read(reader);
                                            break;
                                        }
                                    case "constant":
                                        {
                                            constant = new Constant();
                                            constant.Read(reader);
                                            break;
                                        }
                                    case "lambert":
                                        {
                                            lambert = new Lambert();
                                            lambert.Read(reader);
                                            break;
                                        }
                                    case "phong":
                                        {
                                            phong = new Phong();
                                            phong.Read(reader);
                                            break;
                                        }
                                    case "blinn":
                                        {
                                            blinn = new Blinn();
                                            blinn.Read(reader);
                                            break;
                                        }
                                    default:
                                        SkipElementToEnd(reader);
                                        break;
                                }
                                break;
                            case System.Xml.XmlNodeType.Comment:
                                break;
                            case XmlNodeType.Whitespace:
                                break;
                            case XmlNodeType.EndElement:
                                {
                                    if (reader.Name != elementName)
                                        throw new Exception();
                                    return;
                                }
                        }
                    }
                    throw new Exception();
                }

                /// <summary>
                /// Applies one shading model, chosen in the order lambert, then phong, then blinn.
                /// For example, if both lambert and phong were read, only lambert's colours are
                /// copied. Channels that are absent, or that have no color, leave the material's
                /// existing value in place.
                /// </summary>
                public void RetrieveContents(SkinMaterial skm)
                {
                    if (lambert != null)
                    {
                        // Both the channel and its colour are checked for null because a channel
                        // element may have been read without yielding a colour.
                        if (lambert.emission != null)
                            if (lambert.emission.color != null)
                                skm.material.Emissive = lambert.emission.color.color;
                        if (lambert.ambient != null)
                            if (lambert.ambient.color != null)
                                skm.material.Ambient = lambert.ambient.color.color;
                        if (lambert.diffuse != null)
                            if (lambert.diffuse.color != null)
                                skm.material.Diffuse = lambert.diffuse.color.color;
                    }
                    else if (phong != null)
                    {
                        if (phong.emission != null)
                            if (phong.emission.color != null)
                                skm.material.Emissive = phong.emission.color.color;
                        if (phong.ambient != null)
                            if (phong.ambient.color != null)
                                skm.material.Ambient = phong.ambient.color.color;
                        if (phong.diffuse != null)
                            if (phong.diffuse.color != null)
                                skm.material.Diffuse = phong.diffuse.color.color;
                        if (phong.specular != null)
                            if (phong.specular.color != null)
                                skm.material.Specular = phong.specular.color.color;
                        // Written even when no shininess element was read, in which case the float
                        // default of 0 is stored.
                        skm.material.SpecularSharpness = phong.shininess;
                    }
                    else if (blinn != null)
                    {
                        if (blinn.emission != null)
                            if (blinn.emission.color != null)
                                skm.material.Emissive = blinn.emission.color.color;
                        if (blinn.ambient != null)
                            if (blinn.ambient.color != null)
                                skm.material.Ambient = blinn.ambient.color.color;
                        if (blinn.diffuse != null)
                            if (blinn.diffuse.color != null)
                                skm.material.Diffuse = blinn.diffuse.color.color;
                        if (blinn.specular != null)
                            if (blinn.specular.color != null)
                                skm.material.Specular = blinn.specular.color.color;
                        // Unlike the colour channels, shininess has no presence check, so whatever
                        // value the field holds is written.
                        skm.material.SpecularSharpness = blinn.shininess;
                    }
                }

                //<constant>
                private class Constant
                {
                    /// <summary>
                    /// The emission channel is the only one the constant model holds.
                    /// RetrieveContents does not read it.
                    /// </summary>
                    private Common_color_or_texture_type emission;

                    /// <summary>
                    /// Reads only emission children. Other children are passed to SkipElementToEnd,
                    /// and the element's attributes are ignored.
                    /// </summary>
                    public void Read(System.Xml.XmlTextReader reader)
                    {
                        string elementName = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        while (reader.MoveToNextAttribute())
                        {
                        }
                        if (empty) return;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case System.Xml.XmlNodeType.Element:
                                    switch (reader.Name)
                                    {
                                        case "emission":
                                            {
                                                emission = new Common_color_or_texture_type();
                                                emission.Read(reader);
                                                break;
                                            }
                                        default:
                                            SkipElementToEnd(reader);
                                            break;
                                    }
                                    break;
                                case System.Xml.XmlNodeType.Comment:
                                    break;
                                case XmlNodeType.Whitespace:
                                    break;
                                case XmlNodeType.EndElement:
                                    {
                                        if (reader.Name != elementName)
                                            throw new Exception();
                                        return;
                                    }
                            }
                        }
                        throw new Exception();
                    }
                }

                //<lambert>
                private class Lambert
                {
                    /// <summary>
                    /// Each channel is null until its element is read. RetrieveContents checks each
                    /// one before copying it.
                    /// </summary>
                    public Common_color_or_texture_type emission;
                    public Common_color_or_texture_type ambient;
                    public Common_color_or_texture_type diffuse;

                    /// <summary>
                    /// Dispatches emission, ambient and diffuse into separate colour-or-texture
                    /// readers. A repeated child replaces the earlier one.
                    /// </summary>
                    public void Read(System.Xml.XmlTextReader reader)
                    {
                        string elementName = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        while (reader.MoveToNextAttribute())
                        {
                        }
                        if (empty) return;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case System.Xml.XmlNodeType.Element:
                                    switch (reader.Name)
                                    {
                                        case "emission":
                                            {
                                                emission = new Common_color_or_texture_type();
                                                emission.Read(reader);
                                                break;
                                            }
                                        case "ambient":
                                            {
                                                ambient = new Common_color_or_texture_type();
                                                ambient.Read(reader);
                                                break;
                                            }
                                        case "diffuse":
                                            {
                                                diffuse = new Common_color_or_texture_type();
                                                diffuse.Read(reader);
                                                break;
                                            }
                                        default:
                                            SkipElementToEnd(reader);
                                            break;
                                    }
                                    break;
                                case System.Xml.XmlNodeType.Comment:
                                    break;
                                case XmlNodeType.Whitespace:
                                    break;
                                case XmlNodeType.EndElement:
                                    {
                                        if (reader.Name != elementName)
                                            throw new Exception();
                                        return;
                                    }
                            }
                        }
                        throw new Exception();
                    }
                }

                //<phong>
                private class Phong
                {
                    public Common_color_or_texture_type emission;
                    public Common_color_or_texture_type ambient;
                    public Common_color_or_texture_type diffuse;
                    public Common_color_or_texture_type specular;
                    /// <summary>
                    /// Stays 0 when the phong element has no shininess child, and RetrieveContents
                    /// copies that 0 into SpecularSharpness.
                    /// </summary>
                    public float shininess;

                    /// <summary>
                    /// Handles the same channels as Lambert plus specular and shininess. Shininess
                    /// is read as a single float through
                    /// ReadFloatFrom_Element_common_float_or_param_type.
                    /// </summary>
                    public void Read(System.Xml.XmlTextReader reader)
                    {
                        string elementName = reader.Name;
                        bool empty = reader.IsEmptyElement;
                        while (reader.MoveToNextAttribute())
                        {
                        }
                        if (empty) return;
                        while (reader.Read())
                        {
                            switch (reader.NodeType)
                            {
                                case System.Xml.XmlNodeType.Element:
                                    switch (reader.Name)
                                    {
                                        case "emission":
                                            {
                                                emission = new Common_color_or_texture_type();
                                                emission.Read(reader);
                                                break;
                                            }
                                        case "ambient":
                                            {
                                                ambient = new Common_color_or_texture_type();
                                                ambient.Read(reader);
                                                break;
                                            }
                                        case "diffuse":
                                            {
                                                diffuse = new Common_color_or_texture_type();
                                                diffuse.Read(reader);
                                                break;
                                            }
                                        case "specular":
                                            {
                                                specular = new Common_color_or_texture_type();
                                                specular.Read(reader);
                                                break;
                                            }
                                        case "shininess":
                                            // Replaces any earlier shininess value, so the last
                                            // shininess child wins.
                                            shininess = ReadFloatFrom_Element_common_float_or_param_type(reader);
                                            break;
                                        default:
                                            SkipElementToEnd(reader);
                                            break;
                                    }
                                    break;
                                case System.Xml.XmlNodeType.Comment:
                                    break;
                                case XmlNodeType.Whitespace:
                                    break;
                                case XmlNodeType.EndElement:
                                    {
                                        if (reader.Name != elementName)
                                            throw new Exception();
                                        return;
                                    }
                            }
                        }
                        throw new Exception();
                    }
                }

                //<blinn>
                private partial class Blinn
                {
                    /// <summary>
                    /// RetrieveContents copies these channels in the same way as Phong's, and it
                    /// writes shininess to SpecularSharpness unconditionally.
                    /// </summary>
                    public Common_color_or_texture_type emission;
                    public Common_color_or_texture_type ambient;
                    public Common_color_or_texture_type diffuse;
                    public Common_color_or_texture_type specular;
                    public float shininess;
                }
            }
        }
    }
}
