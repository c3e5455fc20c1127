/*
 * Reads parts of a COLLADA document with a forward-only XmlTextReader and turns triangle strips
 * into lists of triangles. Each nested reader class first records the attributes it knows. It
 * returns at once if the element is empty; otherwise it reads child nodes until the matching end
 * tag, giving known child elements to their own Read and passing the rest to SkipElementToEnd. A
 * mismatched end tag or the end of input throws. Source gathers typed value arrays and an
 * accessor, and Material reaches an Effect through Instance_effect to fill a SkinMaterial.
 * Tristrips walks the index lists of its P elements, reads interleaved offsets out of each vertex
 * record, and emits one triangle per record after the first two.
 */
using Microsoft.DirectX;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		private partial class Collada
		{
			private partial class Tristrips : ModelFormatConverter.Collada.Faces
			{
				/// <summary>
				/// Rebuilds arPolyPoints as a list of PolyPoint[3] triangles from the strips in
				/// ar_p. Each strip gives (records - 2) triangles, and strips are not joined to one
				/// another. The list ends up null if no triangle was produced, if indexOutoffRange
				/// is set, or if any step throws.
				/// </summary>
				protected override void ConvertToMeshData_Internal()
				{
					// With no vertex input no position can be read, so nothing is built and
					// arPolyPoints keeps whatever it held before.
					if (this.vertexSourceOffset > -1)
					{
						try
						{
							// A new list on each call, so triangles from an earlier conversion are
							// not kept.
							this.arPolyPoints = new ArrayList();

							foreach (Collada.P collada_p in this.ar_p)
							{
								// polyPoint is the record two back and polyPoint2 the record just
								// before. flag says whether the next triangle is written in
								// reversed order. All three are reset for each strip, so no
								// triangle spans two strips.
								Collada.PolyPoint polyPoint = null;
								Collada.PolyPoint polyPoint2 = null;
								bool flag = false;

								// A vertex record takes dataStride consecutive indices, one for
								// each input. With dataStride 3 and 12 indices, n runs 0..3.
								// Integer division drops any trailing partial record, so 13
								// indices still give 4 records.
								for (int n = 0; n < collada_p.indices.Length / this.dataStride; n++)
								{
									Collada.PolyPoint polyPoint3 = new Collada.PolyPoint();
									// -1 marks an input the primitive does not have, and it
									// matches the -1 defaults in PolyPoint.
									int vertexIndex = -1;
									int normalIndex = -1;
									int colorIndex = -1;
									int txCoordIndex = -1;
									// Index of the record start plus the input's offset. With
									// dataStride 3 and vertexSourceOffset 0, record 2 reads
									// indices[6]. With normalSourceOffset 1 it reads indices[7]
									// for the normal.
									vertexIndex = (int)collada_p.indices[this.dataStride * n + this.vertexSourceOffset];
									if (this.normalSourceOffset > -1)
									{
										normalIndex = (int)collada_p.indices[this.dataStride * n + this.normalSourceOffset];
									}
									if (this.colorSourceOffset > -1)
									{
										colorIndex = (int)collada_p.indices[this.dataStride * n + this.colorSourceOffset];
									}
									if (this.txcoordSourceOffset > -1)
									{
										txCoordIndex = (int)collada_p.indices[this.dataStride * n + this.txcoordSourceOffset];
									}
									// Hands the four indices (absent ones as -1) to
									// SetPolyPointContents for the new point before it joins any
									// triangle.
									this.SetPolyPointContents(polyPoint3, vertexIndex, normalIndex, colorIndex, txCoordIndex);
									// Records 0 and 1 only fill the window. Each record from index
									// 2 on closes a triangle with the two before it, so a strip of
									// 5 records yields triangles at n = 2, 3 and 4.
									if (n > 1)
									{
										Collada.PolyPoint[] array = new Collada.PolyPoint[3];
										// Reversing every other triangle keeps the facing the same
										// across the strip. For records a, b, c, d the output is
										// (a, b, c) and then (d, c, b), which is the same cycle as
										// (b, d, c).
										if (flag)
										{
											array[0] = polyPoint3;
											array[1] = polyPoint2;
											array[2] = polyPoint;
										}
										else
										{
											array[0] = polyPoint;
											array[1] = polyPoint2;
											array[2] = polyPoint3;
										}
										flag = !flag;
										this.arPolyPoints.Add(array);
									}
									// Slides the window forward by one record; the order matters,
									// because polyPoint must take the old polyPoint2 before
									// polyPoint2 is overwritten.
									polyPoint = polyPoint2;
									polyPoint2 = polyPoint3;
								}
							}
							// An empty result and a set indexOutoffRange are handled alike, so
							// callers only need to test for null.
							if (this.arPolyPoints.Count == 0 || this.indexOutoffRange)
							{
								this.arPolyPoints = null;
							}
						}
						catch
						{
							// Any exception, for instance an offset that reaches past the end of
							// indices, drops the partial list instead of keeping half a mesh.
							this.arPolyPoints = null;
						}
					}
				}
			}

			/// <summary>
			/// Holds the index list of one p element, read from its text as unsigned integers.
			/// </summary>
			private class P
			{
				public uint[] indices;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					// Captured before moving to the attributes, because IsEmptyElement is false
					// once the reader sits on an attribute node.
					bool isEmptyElement = reader.IsEmptyElement;

					// Steps over every attribute without keeping any, which leaves the reader on
					// the last attribute so that the next Read moves past the element's start tag.
					while (reader.MoveToNextAttribute()) { }
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
							case XmlNodeType.Whitespace:
								break;
							case XmlNodeType.Text:
								// Each text node replaces indices, so if the text were split by a
								// comment, only the part after it would remain.
								this.indices = ModelFormatConverter.Collada.ReadUIntArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								// An end tag that is not this element's own means the reader has
								// lost its place in the tree.
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					// Reached only if the input ends before this element's end tag.
					throw new Exception();
				}
			}

			/// <summary>
			/// One triangle corner. For position, normal, colour and texture coordinate it keeps
			/// the index into a source, the source itself and the resolved value. An index of -1
			/// means that input is absent.
			/// </summary>
			private class PolyPoint
			{
				public int polyIndex;

				public int vertexIndex;

				public Collada.Source vertexSource;

				public Vector3 vPos;

				public int normalIndex = -1;

				public Collada.Source normalSource;

				public ReferenceVector3 vNormal;

				public int colorIndex = -1;

				public Collada.Source colorSource;

				public ReferenceVector3 vColor;

				public int txCoordIndex = -1;

				public Collada.Source txCoordSource;

				public Vector3 vTxCoord;

				/// <summary>
				/// The normal and the colour are copied into new ReferenceVector3s, so changing the clone's
				/// leaves the original untouched. Sources are shared references.
				/// </summary>
				public Collada.PolyPoint Clone()
				{
					// vPos and vTxCoord are Vector3 structs, so the assignment copies them by
					// value just as the normal and colour are copied explicitly.
					return new Collada.PolyPoint
					{
						polyIndex = this.polyIndex,
						vertexIndex = this.vertexIndex,
						vertexSource = this.vertexSource,
						vPos = this.vPos,
						normalIndex = this.normalIndex,
						normalSource = this.normalSource,
						vNormal = ((this.vNormal == null) ? null : new ReferenceVector3(this.vNormal.v)),
						colorIndex = this.colorIndex,
						colorSource = this.colorSource,
						vColor = ((this.vColor == null) ? null : new ReferenceVector3(this.vColor.v)),
						txCoordIndex = this.txCoordIndex,
						txCoordSource = this.txCoordSource,
						vTxCoord = this.vTxCoord
					};
				}
			}

			/// <summary>
			/// Reads an input element that also carries offset and set. offset is the position of
			/// this input inside each vertex record of a primitive's index list.
			/// </summary>
			private class InputLocalOffset
			{
				public string semantic;
				public string source;
				public uint offset;
				public uint _set;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "semantic")
						{
							this.semantic = reader.Value;
						}
						else if (reader.Name == "source")
						{
							this.source = reader.Value;
						}
						else if (reader.Name == "offset")
						{
							// uint.Parse throws on a negative, empty or non-numeric value, and
							// that aborts the whole read.
							this.offset = uint.Parse(reader.Value);
						}
						else if (reader.Name == "set")
						{
							this._set = uint.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					// This element only contributes attributes; text and comments are ignored and
					// any child element is skipped whole.
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Reads an input element's semantic and source attributes; other attributes are
			/// ignored and child elements are skipped.
			/// </summary>
			private class InputLocal
			{
				public string semantic;
				public string source;
				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "semantic")
						{
							this.semantic = reader.Value;
						}
						else if (reader.Name == "source")
						{
							this.source = reader.Value;
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Same reading rules as InputLocal: semantic and source are kept, text and child
			/// elements are dropped.
			/// </summary>
			private class InputGlobal
			{
				public string semantic;
				public string source;
				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "semantic")
						{
							this.semantic = reader.Value;
						}
						else if (reader.Name == "source")
						{
							this.source = reader.Value;
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Collects one source element. Each typed array stays null unless a child of that name
			/// was read, and a repeated child replaces the earlier one.
			/// </summary>
			private class Source
			{
				public uint _set;

				private string name;

				public string id;

				public ModelFormatConverter.Collada.IDREF_array iDREF_array;

				public ModelFormatConverter.Collada.Name_array name_array;

				public ModelFormatConverter.Collada.Bool_array bool_array;

				public ModelFormatConverter.Collada.Float_array float_array;

				public ModelFormatConverter.Collada.Int_array int_array;

				private ModelFormatConverter.Collada.Accessor accessor;

				/// <summary>
				/// Needs an accessor from technique_common; if none was read, accessor is null and
				/// this getter throws.
				/// </summary>
				public uint stride
				{
					get
					{
						return this.accessor.stride;
					}
				}
				/// <summary>
				/// Orders sources by _set ascending. ArrayList.Sort is not stable, so sources with
				/// equal _set may change their relative order.
				/// </summary>
				public static void Sort(ArrayList sources)
				{
					sources.Sort(new ModelFormatConverter.Collada.Source.SortClass());
				}

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								{
									string name2;
									if ((name2 = reader.Name) != null)
									{
										// IsInterned returns null for a name that is not in the
										// intern pool, so a name matching none of the literals
										// below never enters a branch and is skipped. A matching
										// name compares equal either way.
										name2 = string.IsInterned(name2);
										if (name2 == "IDREF_array")
										{
											this.iDREF_array = new ModelFormatConverter.Collada.IDREF_array();
											this.iDREF_array.Read(reader);
											// The child reader consumes through its own end tag,
											// so the loop resumes at the next sibling.
											break;
										}
										if (name2 == "Name_array")
										{
											this.name_array = new ModelFormatConverter.Collada.Name_array();
											this.name_array.Read(reader);
											break;
										}
										if (name2 == "bool_array")
										{
											this.bool_array = new ModelFormatConverter.Collada.Bool_array();
											this.bool_array.Read(reader);
											break;
										}
										if (name2 == "float_array")
										{
											this.float_array = new ModelFormatConverter.Collada.Float_array();
											this.float_array.Read(reader);
											break;
										}
										if (name2 == "int_array")
										{
											this.int_array = new ModelFormatConverter.Collada.Int_array();
											this.int_array.Read(reader);
											break;
										}
										if (name2 == "technique_common")
										{
											this.Read_technique_common(reader);
											break;
										}
									}
									// Reached for any unknown child element, and skipping it whole
									// keeps the reader at this element's depth.
									SkipElementToEnd(reader);
									break;
								}
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}

				/// <summary>
				/// Only an accessor child is read from technique_common; a later accessor replaces
				/// an earlier one.
				/// </summary>
				private void Read_technique_common(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute()) { }
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								{
									string name2;
									if ((name2 = reader.Name) != null)
									{
										name2 = string.IsInterned(name2);
										if (name2 == "accessor")
										{
											this.accessor = new ModelFormatConverter.Collada.Accessor();
											this.accessor.Read(reader);
											break;
										}
									}
									SkipElementToEnd(reader);
									break;
								}
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
				/// <summary>
				/// Compares sources by _set alone. A null on either side counts as equal, so nulls
				/// are not moved to either end.
				/// </summary>
				private class SortClass : IComparer
				{
					public int Compare(object left, object right)
					{
						ModelFormatConverter.Collada.Source source = (ModelFormatConverter.Collada.Source)left;
						ModelFormatConverter.Collada.Source source2 = (ModelFormatConverter.Collada.Source)right;
						if (source == null || source2 == null)
						{
							return 0;
						}
						if (source._set == source2._set)
						{
							return 0;
						}
						if (source._set < source2._set)
						{
							return -1;
						}
						return 1;
					}
				}
			}

			/// <summary>
			/// Reads an accessor element's attributes. stride starts at 1, so a source whose
			/// accessor has no stride attribute reports 1.
			/// </summary>
			private class Accessor
			{
				public uint stride = 1u;

				private uint count;

				private uint offset;

				private string source;

				private ArrayList parammeters = new ArrayList();

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "offset")
						{
							this.offset = uint.Parse(reader.Value);
						}
						else if (reader.Name == "source")
						{
							this.source = reader.Value;
						}
						else if (reader.Name == "stride")
						{
							// Parsed as uint, so "0" is accepted while a negative value throws.
							this.stride = uint.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					// Child elements such as param are skipped by SkipElementToEnd rather than
					// parsed here.
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			private class Param
			{
				private string name;

				private string sid;

				private string semantic;

				private string type;
			}

			/// <summary>
			/// Reads an IDREF_array; names is split from the element text by
			/// ReadWordArrayFromString, and its length comes from that text, not from count.
			/// </summary>
			private class IDREF_array
			{
				private string id;

				private string name;

				private uint count;

				public string[] names;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								// Each text node replaces names, so only the last text node is
								// kept.
								this.names = ModelFormatConverter.Collada.ReadWordArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Same shape as IDREF_array: attributes name, id and count, with names taken from the
			/// element text.
			/// </summary>
			private class Name_array
			{
				private string id;

				private string name;

				private uint count;

				public string[] names;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								this.names = ModelFormatConverter.Collada.ReadWordArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Reads a bool_array. bools is parsed from the text, and stays null for an empty
			/// element or one with no text.
			/// </summary>
			private class Bool_array
			{
				private string id;

				private string name;

				private uint count;

				public bool[] bools;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								this.bools = ModelFormatConverter.Collada.ReadBoolArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Reads a float_array. digits and magnitude are parsed as short, so values outside
			/// -32768..32767 throw.
			/// </summary>
			private class Float_array
			{
				private string id;

				private string name;

				private uint count;

				private short digits;

				private short magnitude;

				public float[] floats;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "digits")
						{
							this.digits = short.Parse(reader.Value);
						}
						else if (reader.Name == "magnitude")
						{
							this.magnitude = short.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								// floats keeps the parsed values as they are; digits and magnitude
								// do not change them here.
								this.floats = ModelFormatConverter.Collada.ReadFloatArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Reads an int_array. minInclusive and maxInclusive are parsed as int, and ints holds
			/// the values as read from the text.
			/// </summary>
			private class Int_array
			{
				private string id;

				private string name;

				private uint count;

				private int minInclusive;

				private int maxInclusive;

				public int[] ints;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "minInclusive")
						{
							this.minInclusive = int.Parse(reader.Value);
						}
						else if (reader.Name == "maxInclusive")
						{
							this.maxInclusive = int.Parse(reader.Value);
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								this.ints = ModelFormatConverter.Collada.ReadIntArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}
			/// <summary>
			/// Collects each material child in document order; other children are skipped.
			/// </summary>
			private class Library_materials
			{
				private string name;

				private string id;

				public ArrayList ar_material = new ArrayList();

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
					if (isEmptyElement)
					{
						return;
					}

					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								{
									string name2;
									if ((name2 = reader.Name) != null)
									{
										name2 = string.IsInterned(name2);
										if (name2 == "material")
										{
											ModelFormatConverter.Collada.Material material = new Collada.Material();
											// The material is added before it is read, so the list
											// order follows the document even when reading it
											// fills in nothing.
											this.ar_material.Add(material);
											material.Read(reader);
											break;
										}
									}
									SkipElementToEnd(reader);
									break;
								}
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}

			/// <summary>
			/// Reads a material's name, id and its instance_effect child; a second instance_effect
			/// replaces the first.
			/// </summary>
			private class Material
			{
				public string name;

				public string id;

				public Instance_effect instance_effect;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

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
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								{
									string name2;
									if ((name2 = reader.Name) != null)
									{
										name2 = string.IsInterned(name2);
										if (name2 == "instance_effect")
										{
											this.instance_effect = new ModelFormatConverter.Collada.Instance_effect();
											this.instance_effect.Read(reader);
											break;
										}
									}
									SkipElementToEnd(reader);
									break;
								}
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}

				/// <summary>
				/// Always returns a new SkinMaterial. Only when both instance_effect and its effect
				/// are set does the effect fill it; otherwise the caller gets a default material.
				/// </summary>
				public SkinMaterial CreateSkinMaterial()
				{
					SkinMaterial skinMaterial = new SkinMaterial();
					if (this.instance_effect != null && this.instance_effect.effect != null)
					{
						this.instance_effect.effect.RetrieveContents(skinMaterial);
					}
					return skinMaterial;
				}
			}

			/// <summary>
			/// Reads an instance_effect's name, sid and url. Read never sets effect, so it stays
			/// null unless assigned afterwards, and until then CreateSkinMaterial yields a default
			/// material.
			/// </summary>
			private class Instance_effect
			{
				private string name;

				private string sid;

				public string url;

				public Collada.Effect effect;

				public void Read(XmlTextReader reader)
				{
					string name = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "name")
						{
							this.name = reader.Value;
						}
						else if (reader.Name == "sid")
						{
							this.sid = reader.Value;
						}
						else if (reader.Name == "url")
						{
							this.url = reader.Value;
						}
					}
					if (isEmptyElement)
					{
						return;
					}
					while (reader.Read())
					{
						XmlNodeType nodeType = reader.NodeType;
						switch (nodeType)
						{
							case XmlNodeType.Element:
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Comment:
								break;
							case XmlNodeType.Text:
								break;
							case XmlNodeType.EndElement:
								if (reader.Name != name)
								{
									throw new Exception();
								}
								return;
						}
					}
					throw new Exception();
				}
			}
			private partial class Library_effects
			{
				/// <summary>
				/// Holds the library element's name and id.
				/// </summary>
				private string name;

				public string id;
			}
		}
	}
}
