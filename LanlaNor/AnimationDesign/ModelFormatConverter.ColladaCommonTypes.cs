/*
 * Part of a hand-written COLLADA pull parser built on XmlTextReader. Each Read method is entered
 * with the reader on its element's start tag. It reads the name and empty flag, walks the
 * attributes, then reads child nodes until the matching end tag. Known children are handed to
 * their own Read methods and stored in fields, and unknown ones go to SkipElementToEnd. An end tag
 * with another name, or input that ends first, throws. Also defines a class that wraps a Color and
 * three enums.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Xml;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Summary description for ModelFormatConverter.
    /// </summary>
    public partial class ModelFormatConverter
    {
        partial class Collada {
			private partial class Technique
			{
				private partial class Blinn
				{
					/// <summary>
					/// Fills emission, ambient, diffuse and specular through
					/// Common_color_or_texture_type, and shininess through the float-or-param
					/// helper; a repeated child replaces the earlier value.
					/// </summary>
					public void Read(XmlTextReader reader)
					{
						string elementName = reader.Name;
						// Name and IsEmptyElement are taken before MoveToNextAttribute, because
						// once the reader sits on an attribute, both describe that attribute
						// instead.
						bool isEmptyElement = reader.IsEmptyElement;
						// Blinn has no attributes of interest; the loop only moves past them.
						while (reader.MoveToNextAttribute()) {
						}

						// An empty element such as <blinn/> has no children and no end tag, so the
						// method returns at once.
						if (!isEmptyElement) {
							while (reader.Read()) {
								switch (reader.NodeType) {
									case XmlNodeType.Element:
										string childName = reader.Name;
										if (childName == "emission") {
											emission = new Common_color_or_texture_type();
											emission.Read(reader);
										} else if (childName == "ambient") {
											ambient = new Common_color_or_texture_type();
											ambient.Read(reader);
										} else if (childName == "diffuse") {
											diffuse = new Common_color_or_texture_type();
											diffuse.Read(reader);
										} else if (childName == "specular") {
											specular = new Common_color_or_texture_type();
											specular.Read(reader);
										} else if (childName == "shininess") {
											shininess = ReadFloatFrom_Element_common_float_or_param_type(reader);
										} else {
											// SkipElementToEnd consumes the whole unknown subtree, so its end
											// tag is never mistaken for this element's end.
											SkipElementToEnd(reader);
										}
										break;
									case XmlNodeType.Attribute:
										break;
									// Children consume their own end tags in their Read methods,
									// so the first end tag seen here has to belong to this
									// element.
									case XmlNodeType.EndElement:
										if (reader.Name != elementName) {
											throw new System.Exception();
										}

										return;
									case XmlNodeType.Text:
										break;
								}
							} // while (reader.Read()) {

							// The input ended before the element's end tag.
							throw new System.Exception();
						}  // if (!isEmptyElement) {
					}

					public Blinn()
					{
					}
				}

			}

			/// <summary>
			/// Keeps the library's name and id attributes, and appends each &lt;image&gt; child to
			/// ar_image in document order.
			/// </summary>
			private class Library_images
			{
				private string name;
				public string id;
				public void Read(XmlTextReader reader)
				{
					string elementName = reader.Name;

					bool isEmptyElement = reader.IsEmptyElement;
					while (reader.MoveToNextAttribute()) {
						if (reader.Name == "name") {
							name = reader.Value;
						} else if (reader.Name == "id") {
							id = reader.Value;
						}
					}

					if (!isEmptyElement) {
						while (reader.Read()) {
							switch (reader.NodeType) {
								case XmlNodeType.Element:
									string childName = reader.Name;
									if (childName == "image") {
										Image image = new Image();
										ar_image.Add(image);
										image.Read(reader);
									} else {
										SkipElementToEnd(reader);
									}
									break;
								case XmlNodeType.Attribute:
									break;
								case XmlNodeType.EndElement:
									if (reader.Name != elementName) {
										throw new System.Exception();
									}

									return;
								case XmlNodeType.Text:
									break;
							}
						} // while (reader.Read()) {

						throw new System.Exception();
					}  // if (!isEmptyElement) {
				}

				/// <summary>
				/// Created together with the object, so Read can append without a null check;
				/// repeated Read calls keep adding to it.
				/// </summary>
				public ArrayList ar_image = new ArrayList();
			}

			/// <summary>
			/// fValue comes from a &lt;float&gt; child; it stays 0 if there is none, and the last
			/// one wins if there are several. Other children are skipped.
			/// </summary>
			private class Common_float_or_param_type
			{
				public float fValue;

				public void Read(XmlTextReader reader)
				{
					string elementName = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute()) {
					}

					if (!isEmptyElement) {
						while (reader.Read()) {
							switch (reader.NodeType) {
								case XmlNodeType.Element:
									string childName = reader.Name;
									if (childName == "float") {
										fValue = ModelFormatConverter.Collada.ReadFloatFromFloatElement(reader);
									} else {
										SkipElementToEnd(reader);
									}
									break;
								case XmlNodeType.Attribute:
									break;
								case XmlNodeType.EndElement:
									if (reader.Name != elementName) {
										throw new System.Exception();
									}

									return;
								case XmlNodeType.Text:
									break;
							}
						} // while (reader.Read()) {

						throw new System.Exception();
					}  // if (!isEmptyElement) {
				}
			}

			/// <summary>
			/// Stores whichever of &lt;color&gt; and &lt;texture&gt; is present; if both appear,
			/// both are kept.
			/// </summary>
			private class Common_color_or_texture_type
			{
				private _Color _color;
				private _Texture _texture;

				/// <summary>
				/// null when no &lt;color&gt; child was read.
				/// </summary>
				public ReferenceColor color { get { return _color != null ? _color.color : null; } }

				public void Read(XmlTextReader reader)
				{
					string elementName = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute()) {
					}

					if (!isEmptyElement) {
						while (reader.Read()) {
							switch (reader.NodeType) {
								case XmlNodeType.Element:
									string childName = reader.Name;
									if (childName == "color") {
										_color = new _Color();
										_color.Read(reader);
									} else if (childName == "texture") {
										_texture = new _Texture();
										_texture.Read(reader);
									} else {
										SkipElementToEnd(reader);
									}
									break;
								case XmlNodeType.Attribute:
									break;
								case XmlNodeType.EndElement:
									if (reader.Name != elementName) {
										throw new System.Exception();
									}

									return;
								case XmlNodeType.Text:
									break;
							}
						} // while (reader.Read()) {

						throw new System.Exception();
					}  // if (!isEmptyElement) {
				}

                /// <summary>
                /// The color comes from the element's text; child elements are skipped, and each
                /// Text node replaces the color read before it.
                /// </summary>
                public class _Color
				{
				    public ReferenceColor color;

					public void Read(XmlTextReader reader)
					{
						string elementName = reader.Name;
						bool isEmptyElement = reader.IsEmptyElement;

						while (reader.MoveToNextAttribute()) {
						}

						if (!isEmptyElement) {
							while (reader.Read()) {
								switch (reader.NodeType) {
									case XmlNodeType.Element:
										SkipElementToEnd(reader);
										break;
									case XmlNodeType.Text:
										// ReadColorFromString turns the text into a Color, which
										// is then wrapped so that "no color" can be null.
										color = new ReferenceColor(ReadColorFromString(reader.Value));
										break;
									case XmlNodeType.EndElement:
										if (reader.Name != elementName) {
											throw new System.Exception();
										}

										return;
									case XmlNodeType.Attribute:
										break;
								}
							} // while (reader.Read()) {

							throw new System.Exception();
						}  // if (!isEmptyElement) {
					}
				}

				/// <summary>
				/// Keeps the texture and texcoord attribute strings and skips the element's
				/// content.
				/// </summary>
				private class _Texture
				{
					public string texture;
					public string texcoord;

					public void Read(XmlTextReader reader)
					{
						string elementName = reader.Name;
						bool isEmptyElement = reader.IsEmptyElement;

						while (reader.MoveToNextAttribute()) {
							if (reader.Name == "texture") {
								texture = reader.Value;
							} else if (reader.Name == "texcoord") {
								texcoord = reader.Value;
							}
						}

						if (!isEmptyElement) {
							while (reader.Read()) {
								switch (reader.NodeType) {
									case XmlNodeType.Element:
										SkipElementToEnd(reader);
										break;
									case XmlNodeType.EndElement:
										if (reader.Name != elementName) {
											throw new System.Exception();
										}

										return;
									case XmlNodeType.Attribute:
										break;
									case XmlNodeType.Text:
										break;
								}
							} // while (reader.Read()) {

							throw new System.Exception();
						}  // if (!isEmptyElement) {
					}
				}

			}

			/// <summary>
			/// Wraps the Color struct in a class so that a missing color can be represented by
			/// null, as the color property does.
			/// </summary>
			private class ReferenceColor
			{
				public Color color;

				public ReferenceColor(Color color)
				{
					this.color = color;
				}
			}

			enum Interpolation
			{
				BEZIER,
				HERMITE,
				LINEAR,
				STEP,
				BSPLINE,
				CARDINAL,
			}

			/// <summary>
			/// The leading underscores are there because C# identifiers cannot start with a digit,
			/// as in _1D.
			/// </summary>
			enum fx_surface_type_enum
			{
				_UNTYPED,
				_1D,
				_2D,
				_3D,
				_RECT,
				_CUBE,
				_DEPTH
			}

			enum NodeType {
			    JOINT, NODE
			}
		}
    }
}
