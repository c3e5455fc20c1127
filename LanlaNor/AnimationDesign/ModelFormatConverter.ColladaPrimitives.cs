/*
 * Reads the geometry primitives of a Collada mesh from an XmlTextReader into object trees, then
 * turns face primitives into polygons made of PolyPoint arrays. Every Read method follows the same
 * pattern: it takes the element's attributes, hands each known child element to that child's own
 * reader, skips unknown children whole, and returns on its own end tag. Face primitives keep a
 * reference to their owning Mesh and read its ar_source and vertices lists when resolving their
 * inputs. Faces.ConvertToMeshData_New turns input semantics into sources, offsets and a stride,
 * and then a subclass unpacks the p index arrays: one polygon per p, polygons cut by vcount,
 * consecutive triples, or fans. The vertex sources only contribute once Vertices.GetSources has
 * filled the vertices list, so reading has to finish before conversion.
 */
using System;
using System.Collections;
using System.Xml;
using System.Web;
using System.Windows.Forms;



namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		//用于支持Collada模型的读取
		private partial class Collada
		{
			private partial class Convex_mesh : Mesh
			{
				/// <summary>
				/// Reads a convex_mesh element. The convex_hull_of attribute is read first; when it
				/// is present every child element is skipped whole, so the mesh gains no sources or
				/// primitives of its own. Otherwise each child is dispatched by name to its own
				/// reader, which consumes that element up to its end tag before control comes back
				/// to this loop.
				/// </summary>
				public override void Read(XmlTextReader reader)
				{
					// Name and emptiness are captured before walking the attributes, because
					// MoveToNextAttribute puts the reader on attribute nodes, where Name is the
					// attribute's name and IsEmptyElement no longer describes the element.
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "convex_hull_of")
						{
							this.convex_hull_of = reader.Value;
						}
					}

					// A self-closing element has no end tag to wait for, so the method returns
					// with the reader on its last attribute and the caller's next Read moves past
					// it.
					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:
									// All attributes were read before the first child, so
									// convex_hull_of already has its final value here.
									if(this.convex_hull_of == null)
									{
                                        switch (reader.Name)
                                        {
                                            case "source":
                                                {
                                                    // The object is added to its list before Read runs,
                                                    // so if Read throws, the list still holds a partly
                                                    // filled entry.
                                                    Source mSource = new Source();
                                                    this.ar_source.Add(mSource);
                                                    mSource.Read(reader);
                                                }
                                                break;

                                            case "vertices":
                                                {
                                                    // A second vertices element replaces the first
                                                    // rather than adding to it.
                                                    this.vertices = new Vertices(this);
                                                    this.vertices.Read(reader);
                                                }
                                                break;

                                            case "polygons":
                                                {
                                                    Polygons mPolygons = new Polygons(this);
                                                    this.ar_polygons.Add(mPolygons);
                                                    mPolygons.Read(reader);
                                                }
                                                break;

                                            case "polylist":
                                                {
                                                    Polylist mPolylist = new Polylist(this);
                                                    this.ar_polylist.Add(mPolylist);
                                                    mPolylist.Read(reader);
                                                }
                                                break;

                                            case "triangles":
                                                {
                                                    Triangles mTriangles = new Triangles(this);
                                                    this.ar_triangles.Add(mTriangles);
                                                    mTriangles.Read(reader);
                                                }
                                                break;

                                            case "trifans":
                                                {
                                                    Trifans mTrifans = new Trifans(this);
                                                    this.ar_trifans.Add(mTrifans);
                                                    mTrifans.Read(reader);
                                                }
                                                break;

                                            case "tristrips":
                                                {
                                                    Tristrips mTristrips = new Tristrips(this);
                                                    this.ar_tristrips.Add(mTristrips);
                                                    mTristrips.Read(reader);
                                                }
                                                break;

                                            default:
                                                // Unknown children are skipped together with their
                                                // subtree, so their inner end tags are never taken
                                                // for this element's end.
                                                SkipElementToEnd(reader);
                                                break;
                                        }
									}
									else
									{
										SkipElementToEnd(reader);
									}

									break;

								// Text is ignored; whitespace, comments and other node types match
								// no case and are passed over as well.
								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									// Each child element is consumed by its own reader, so the
									// next end tag seen here has to be this element's; any other
									// name means the nesting is broken and the read stops with an
									// exception.
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						// Running out of input before the closing tag counts as malformed and
						// throws.
						throw new System.Exception();
					}
				}//end Read()


				/// <summary>
				/// A hull that only points at another geometry through convex_hull_of has no data
				/// of its own, so its conversion is skipped.
				/// </summary>
				public override void ConvertToMeshData()
				{
					if(this.convex_hull_of == null)
					{
						base.ConvertToMeshData();
					}
				}


			}//end Convex_mesh


			/// <summary>
			/// Holds a vertices element: its inputs, and the position sources they resolve to in
			/// the owning mesh.
			/// </summary>
			private class Vertices
			{
				public ArrayList ar_input = new ArrayList();
				/// <summary>
				/// Filled by GetSources; Faces.GetSources then takes this list as the vertex
				/// sources of each primitive.
				/// </summary>
				public ArrayList sources = new ArrayList();
				private string name;
				/// <summary>
				/// Matched by Faces.GetSources against VERTEX input references with a leading "#".
				/// </summary>
				public string id;
				private Mesh mesh;

				/// <summary>
				/// The mesh reference gives GetSources access to the mesh's ar_source list.
				/// </summary>
				public Vertices(Mesh mesh)
				{
					this.mesh = mesh;
				}

				/// <summary>
				/// Same pattern as Convex_mesh.Read: attributes first, then only input children are
				/// kept, everything else is skipped, and the method ends on the matching end tag.
				/// </summary>
				public void Read(XmlTextReader reader)
				{
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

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

					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:

										switch(reader.Name)
										{
											case "input":
                                                {
                                                    InputLocal mInputLocal = new InputLocal();
                                                    this.ar_input.Add(mInputLocal);
                                                    mInputLocal.Read(reader);
                                                }
                                                break;													

											default:
												SkipElementToEnd(reader);
												break;
										}
									break;

								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						throw new System.Exception();
					}
				}//end Read()
 


				/// <summary>
				/// Resolves POSITION inputs to sources. For each such input it scans mesh.ar_source
				/// for the first source whose id, with a "#" in front, equals the input's source
				/// reference; for example "#pos" matches a source with id "pos". That source is
				/// added once. The semantic match is case sensitive, unlike the one in
				/// Faces.GetSources, and inputs that match no source are passed over without error.
				/// Calling it again adds no duplicates.
				/// </summary>
				public void GetSources()
				{
					foreach(InputLocal input in this.ar_input)
					{
						if(input.semantic == "POSITION")						
						{
							foreach(Collada.Source mSource in this.mesh.ar_source)
							{
								if("#"+mSource.id == input.source)						
								{
									// Stopping at the first match means a later source with the
									// same id is never considered.
									if(this.sources.Contains(mSource))
									{
										break;
									}
									else
									{
										this.sources.Add(mSource);
										break;
									}
								}
							}//end foreach(Collada.Source mSource in this.mesh.ar_source)
						}//end if
					}//end foreach(InputLocal input in this.ar_input)
				}//end GetSources()

			}//end Vertices



			//尚未实现支持-Lines
			private class Lines
			{
				public Lines()
				{
				}
			}//end Lines


			//尚未实现支持-Linestrips
			private class Linestrips
			{
				public Linestrips()
				{
				}
			}//end Linestrips



			private partial class Faces
			{
				/// <summary>
				/// Shared by all primitive types. Each offset field stays -1 until GetSources sees
				/// an input with that semantic, and -1 marks the attribute as absent from every
				/// point.
				/// </summary>
				protected ArrayList ar_input = new ArrayList();
				protected ArrayList ar_p = new ArrayList();
				protected ArrayList vertexSources = new ArrayList();
				protected ArrayList normalSources = new ArrayList();
				protected ArrayList colorSources = new ArrayList();
				protected ArrayList txcoordSources = new ArrayList();
				protected Mesh mesh;
				protected int vertexSourceOffset = -1;
				protected int normalSourceOffset = -1;
				protected int colorSourceOffset = -1;
				protected int txcoordSourceOffset = -1;
				public string name;
				protected uint count;
				public string material;
				/// <summary>
				/// Result of conversion: one PolyPoint array per output polygon, or null when
				/// nothing usable came out.
				/// </summary>
				public ArrayList arPolyPoints;
				protected int dataStride; //每个点最多关联的Source的个数
				protected bool indexOutoffRange = false; //p元素中的索引是否越界


				/// <summary>
				/// Has to run after Read has filled ar_input. Works out how many indices each point
				/// takes in a p element and which slot holds each attribute. Example: VERTEX at
				/// offset 0, NORMAL at offset 1 and TEXCOORD at offset 2 give dataStride 3. If
				/// NORMAL and TEXCOORD shared offset 1, the stride would be 2, because duplicate
				/// offsets are counted once.
				/// </summary>
				private void GetSources()
				{
					#region 先把point的的offset有可能出现的对个相同的值过滤
					// Collects the distinct offset values. Their count becomes the stride, since
					// inputs that share an offset read the same index.
					ArrayList mArrayList = new ArrayList();
					foreach(InputLocalOffset input in this.ar_input)
					{
						if(!mArrayList.Contains(input.offset))
						{	
							mArrayList.Add(input.offset);
						}
					}
					#endregion end 先把point的的offset有可能出现的对个相同的值过滤

					#region 获得数据来源
					foreach(InputLocalOffset input in this.ar_input)
					{
						// Semantics are compared ignoring case. If a semantic appears twice, the
						// later offset overwrites the earlier one, while the matched sources pile
						// up in the list.
						if(String.Compare(input.semantic,"VERTEX",true) == 0)
						{
							this.vertexSourceOffset = (int)input.offset;
							// vertexSources becomes the very list held by the mesh's vertices
							// object, not a copy, so it is shared with every other primitive of
							// the same mesh. A VERTEX input therefore needs mesh.vertices to be
							// set.
							this.vertexSources = this.mesh.vertices.sources;
							if(input.source == "#"+this.mesh.vertices.id)
							{								
								foreach(Collada.Source mSource in this.mesh.vertices.sources)
								{	
									if(!this.vertexSources.Contains(mSource))
									{
										mSource._set = input._set;
										this.vertexSources.Add(mSource);
									}
								}//end foreach(Collada.Source mSource in this.mesh.vertices.sources)
							}//end if(input.source == "#"+this.mesh.vertices.id)
						}
						else if(String.Compare(input.semantic,"NORMAL",true) == 0)
						{
							this.normalSourceOffset = (int)input.offset;
							string id = input.source;
							// Same lookup as in Vertices.GetSources. A reference that matches
							// nothing leaves the list unchanged but still sets the offset.
							foreach(Collada.Source mSource in this.mesh.ar_source)
							{
								if("#"+mSource.id == id)
								{
									if(this.normalSources.Contains(mSource))
									{
										break;
									}
									else
									{
										// The input's set number is written onto the Source object
										// itself. That object is shared through mesh.ar_source, so
										// another primitive that references the same source
										// overwrites it.
										mSource._set = input._set;
										this.normalSources.Add(mSource);
										break;
									}
								}
							}//end foreach(Collada.Source mSource in this.mesh.ar_source)
						}
						else if(String.Compare(input.semantic,"COLOR",true) == 0)
						{
							this.colorSourceOffset = (int)input.offset;
							string id = input.source;
							foreach(Collada.Source mSource in this.mesh.ar_source)
							{
								if("#"+mSource.id == id)
								{
									if(this.colorSources.Contains(mSource))
									{
										break;
									}
									else
									{
										mSource._set = input._set;
										this.colorSources.Add(mSource);
										break;
									}
								}
							}//end foreach(Collada.Source mSource in this.mesh.ar_source)
						}
						else if(String.Compare(input.semantic,"TEXCOORD",true) == 0)
						{
							this.txcoordSourceOffset = (int)input.offset;
							string id = input.source;
							foreach(Collada.Source mSource in this.mesh.ar_source)
							{
								if("#"+mSource.id == id)
								{
									if(this.txcoordSources.Contains(mSource))
									{
										break;
									}
									else
									{
										mSource._set = input._set;
										this.txcoordSources.Add(mSource);
										break;
									}
								}
							}//end foreach(Collada.Source mSource in this.mesh.ar_source)
						}
					}//end foreach(InputLocalOffset input in this.ar_input)
					#endregion
					#region 设置数据行宽
					// Taken from the count of distinct offsets, not from the highest offset:
					// offsets 0 and 2 with no 1 give a stride of 2.
					this.dataStride = mArrayList.Count;
					#endregion
					#region 排序
					Collada.Source.Sort(this.vertexSources);
					Collada.Source.Sort(this.normalSources);
					Collada.Source.Sort(this.colorSources);
					Collada.Source.Sort(this.txcoordSources);
					#endregion
				}


				/// <summary>
				/// Conversion entry point for one primitive. It resolves sources and offsets, lets
				/// the subclass build arPolyPoints, and then drops the parsed input, p and source
				/// lists. Afterwards ar_input is null, so a second call would throw inside
				/// GetSources; it runs once per primitive, after Read.
				/// </summary>
				public void ConvertToMeshData_New()
				{
					this.GetSources();
					this.ConvertToMeshData_Internal();
					// Once these references are cleared, only arPolyPoints, name, material and
					// count remain on the object.
					this.ar_input = null;
					this.ar_p = null;
					this.vertexSources = null;
					this.normalSources = null;
					this.colorSources = null;
					this.txcoordSources = null;
				}

				/// <summary>
				/// The base version builds nothing and leaves arPolyPoints null, so a subclass
				/// without an override yields no polygons.
				/// </summary>
				protected virtual void ConvertToMeshData_Internal()
				{
				}

			}//end Faces



			private class Polygons : Faces
			{
				public Polygons(Mesh mesh)
				{
					this.mesh = mesh;
				}

				/// <summary>
				/// Reads a polygons element. The name is trimmed, and count must parse as an
				/// unsigned integer or uint.Parse throws out of Read. Input and p children are
				/// collected in document order.
				/// </summary>
				public void Read(XmlTextReader reader)
				{
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{

						if (reader.Name == "name")
						{
							this.name = reader.Value != null ? reader.Value.Trim() : reader.Value;
						}
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "material")
						{
							this.material = reader.Value;
						}
					}

					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:

									switch(reader.Name)
									{
										case "input":
											InputLocalOffset mInputLocalOffset = new InputLocalOffset();
											this.ar_input.Add(mInputLocalOffset);
											mInputLocalOffset.Read(reader);
											break;																

										case "p":
											P mP = new P();
											this.ar_p.Add(mP);
											mP.Read(reader);
											break;

										default:
											SkipElementToEnd(reader);
											break;
									}
									break;

								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						throw new System.Exception();
					}
				}//end Read()

 
				/// <summary>
				/// Each p element becomes one polygon, with as many points as its index count
				/// divided by dataStride. Without a VERTEX input nothing is built and arPolyPoints
				/// keeps its previous value.
				/// </summary>
				protected override void ConvertToMeshData_Internal()
				{
					if(vertexSourceOffset > -1)
					{
						try
						{
							this.arPolyPoints = new ArrayList(); 
								
							foreach(Collada.P mCollada_P in this.ar_p)
							{
								// Integer division drops trailing indices that do not fill a whole
								// point; for example, 10 indices at stride 3 give 3 points.
								Collada.PolyPoint[] mPolyPoint = new Collada.PolyPoint[mCollada_P.indices.Length/dataStride];

								for(int i=0;i<mPolyPoint.Length;i++)
								{
									Collada.PolyPoint mPoint;
									mPoint = new Collada.PolyPoint();
									int mVertexIndex = -1;
									int mNormalIndex = -1;
									int mColorIndex = -1;
									int mTxcoordIndex = -1;

									// Point i starts at index dataStride*i, and each attribute
									// sits at its own offset inside that block. Example with
									// stride 3 and normal offset 1: point 2 takes its vertex index
									// from indices[6] and its normal index from indices[7]. An
									// index past the end throws and is handled by the catch below.
									mVertexIndex = (int)(mCollada_P.indices[this.dataStride*i+this.vertexSourceOffset]);
									// An attribute with no input keeps -1, and that -1 is what
									// SetPolyPointContents receives for it.
									if(normalSourceOffset > -1)
									{
										mNormalIndex = (int)(mCollada_P.indices[this.dataStride*i+this.normalSourceOffset]);
									}
									if(colorSourceOffset > -1)
									{
										mColorIndex = (int)(mCollada_P.indices[this.dataStride*i+this.colorSourceOffset]);
									}
									if(txcoordSourceOffset > -1)
									{
										mTxcoordIndex = (int)(mCollada_P.indices[this.dataStride*i+this.txcoordSourceOffset]);
									}
									

									this.SetPolyPointContents(mPoint, mVertexIndex, mNormalIndex, mColorIndex, mTxcoordIndex);
									mPolyPoint[i] = mPoint;
								}
								this.arPolyPoints.Add(mPolyPoint);
							}

							// An empty result and a raised indexOutoffRange flag both leave
							// arPolyPoints null, the same state as a failed conversion.
							if(this.arPolyPoints.Count == 0 || indexOutoffRange)
							{
								this.arPolyPoints = null;
							}
						}
						catch
						{
							// Any exception during unpacking, such as an index past the end of a p
							// array, throws away the whole primitive, including the polygons
							// already built.
							this.arPolyPoints = null;
						}//end try-catch
					}
				}//end ConvertToMeshData_Internal()

			}//end Polygons
 



			private class Polylist : Faces
			{
				/// <summary>
				/// Point count of each polygon, taken from the vcount element; it stays null until
				/// that element has been read.
				/// </summary>
				private int[] vcount;

				public Polylist(Mesh mesh)
				{
					this.mesh = mesh;
				}

				/// <summary>
				/// Same reading as Polygons.Read, plus a vcount child; a second vcount element
				/// replaces the first.
				/// </summary>
				public void Read(XmlTextReader reader)
				{
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{

						if (reader.Name == "name")
						{
							this.name = reader.Value != null ? reader.Value.Trim() : reader.Value;
						}
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "material")
						{
							this.material = reader.Value;
						}
					}

					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:

									switch(reader.Name)
									{
										case "input":
											InputLocalOffset mInputLocalOffset = new InputLocalOffset();
											this.ar_input.Add(mInputLocalOffset);
											mInputLocalOffset.Read(reader);
											break;																

										case "vcount":
											this.vcount = Collada.ReadIntArrayFromIntArrayElement(reader);
											break;

										case "p":
											P mP = new P();
											this.ar_p.Add(mP);
											mP.Read(reader);
											break;

										default:
											SkipElementToEnd(reader);
											break;
									}
									break;

								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						throw new System.Exception();
					}
				}//end Read()


				/// <summary>
				/// Uses vcount to cut the first p element into polygons; any further p elements are
				/// not read. Without vcount or without a p, nothing is produced and the result
				/// becomes null.
				/// </summary>
				protected override void ConvertToMeshData_Internal()
				{
					if(vertexSourceOffset > -1)
					{
						try
						{
							this.arPolyPoints = new ArrayList(); 
								
							if(this.vcount != null && this.ar_p.Count > 0)
							{
								Collada.P mCollada_P = (Collada.P)(this.ar_p[0]);
								// ar_pIndex runs on across all polygons, because their points
								// follow one another in the same index array.
								int ar_pIndex = 0;

								foreach(int vcountValue in this.vcount)
								{
									ArrayList arPoint = new ArrayList();

									for(int j=0;j<vcountValue;j++)
									{
										int i = ar_pIndex;
										Collada.PolyPoint mPoint;
										mPoint = new Collada.PolyPoint();
										int mVertexIndex = -1;
										int mNormalIndex = -1;
										int mColorIndex = -1;
										int mTxcoordIndex = -1;

										mVertexIndex = (int)(mCollada_P.indices[this.dataStride*i+this.vertexSourceOffset]);
										if(normalSourceOffset > -1)
										{
											mNormalIndex = (int)(mCollada_P.indices[this.dataStride*i+this.normalSourceOffset]);
										}
										if(colorSourceOffset > -1)
										{
											mColorIndex = (int)(mCollada_P.indices[this.dataStride*i+this.colorSourceOffset]);
										}
										if(txcoordSourceOffset > -1)
										{
											mTxcoordIndex = (int)(mCollada_P.indices[this.dataStride*i+this.txcoordSourceOffset]);
										}						

										this.SetPolyPointContents(mPoint, mVertexIndex, mNormalIndex, mColorIndex, mTxcoordIndex);
										arPoint.Add(mPoint);
										ar_pIndex++;
									}
									// Polygons with fewer than three points are dropped, but their
									// points were already consumed, so later polygons stay in
									// step. Example: vcount 3 4 2 gives polygons from points 0-2
									// and 3-6, while points 7 and 8 are read and then discarded.
									if(arPoint.Count > 2)
									{
										Collada.PolyPoint[] meshDataPolyPoint = new Collada.PolyPoint[arPoint.Count];
										for(int i=0;i<arPoint.Count;i++)
										{
											meshDataPolyPoint[i] = (Collada.PolyPoint)arPoint[i];
										}
										this.arPolyPoints.Add(meshDataPolyPoint);
									}
								}//end foreach(int vcountValue in this.vcount)
							}

							if(this.arPolyPoints.Count == 0 || indexOutoffRange)
							{
								this.arPolyPoints = null;
							}
						}
						catch
						{
							this.arPolyPoints = null;
						}//end try-catch
					}
				}//end ConvertToMeshData_Internal()
 
			}//end Polylist


 
			private class Triangles : Faces
			{
				public Triangles(Mesh mesh)
				{
					this.mesh = mesh;
				}

				/// <summary>
				/// Same reading as Polygons.Read: trimmed name, parsed count, material, and input
				/// and p children.
				/// </summary>
				public void Read(XmlTextReader reader)
				{
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{

						if (reader.Name == "name")
						{
							this.name = reader.Value != null ? reader.Value.Trim() : reader.Value;
						}
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "material")
						{
							this.material = reader.Value;
						}
					}

					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:

									switch(reader.Name)
									{
										case "input":
											InputLocalOffset mInputLocalOffset = new InputLocalOffset();
											this.ar_input.Add(mInputLocalOffset);
											mInputLocalOffset.Read(reader);
											break;																

										case "p":
											P mP = new P();
											this.ar_p.Add(mP);
											mP.Read(reader);
											break;

										default:
											SkipElementToEnd(reader);
											break;
									}
									break;

								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						throw new System.Exception();
					}
				}//end Read()


				/// <summary>
				/// Points are grouped three at a time in order, separately for each p element.
				/// Example: 7 points in one p give triangles from points 0-2 and 3-5; point 6 is
				/// dropped because arPoint is created again for the next p.
				/// </summary>
				protected override void ConvertToMeshData_Internal()
				{
					if(vertexSourceOffset > -1)
					{
						try
						{
							this.arPolyPoints = new ArrayList(); 
							foreach(Collada.P mCollada_P in this.ar_p)
							{
								ArrayList arPoint = new ArrayList();
									
								for(int i=0;i<mCollada_P.indices.Length/dataStride;i++)
								{
									Collada.PolyPoint mPoint;
									mPoint = new Collada.PolyPoint();
									int mVertexIndex = -1;
									int mNormalIndex = -1;
									int mColorIndex = -1;
									int mTxcoordIndex = -1;

									mVertexIndex = (int)(mCollada_P.indices[this.dataStride*i+this.vertexSourceOffset]);
									if(normalSourceOffset > -1)
									{
										mNormalIndex = (int)(mCollada_P.indices[this.dataStride*i+this.normalSourceOffset]);
									}
									if(colorSourceOffset > -1)
									{
										mColorIndex = (int)(mCollada_P.indices[this.dataStride*i+this.colorSourceOffset]);
									}
									if(txcoordSourceOffset > -1)
									{
										mTxcoordIndex = (int)(mCollada_P.indices[this.dataStride*i+this.txcoordSourceOffset]);
									}
							

									this.SetPolyPointContents(mPoint, mVertexIndex, mNormalIndex, mColorIndex, mTxcoordIndex);
									arPoint.Add(mPoint);

									if(arPoint.Count == 3)
									{
										Collada.PolyPoint[] meshDataPolyPoint = new Collada.PolyPoint[3];
										for(int j=0;j<3;j++)
										{
											meshDataPolyPoint[j] = (Collada.PolyPoint)arPoint[j];
										}
										this.arPolyPoints.Add(meshDataPolyPoint);
										// Clearing is enough here, since the array copied out
										// above holds its own references to the points.
										arPoint.Clear();
									}
								}							
							}

							if(this.arPolyPoints.Count == 0 || indexOutoffRange)
							{
								this.arPolyPoints = null;
							}
						}
						catch
						{
							this.arPolyPoints = null;
						}//end try-catch
					}
				}//end ConvertToMeshData_Internal()

			}//end Triangles





			private class Trifans : Faces
			{
				public Trifans(Mesh mesh)
				{
					this.mesh = mesh;
				}

				/// <summary>
				/// Same reading as Polygons.Read; each p child describes one fan.
				/// </summary>
				public void Read(XmlTextReader reader)
				{
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{

						if (reader.Name == "name")
						{
							this.name = reader.Value != null ? reader.Value.Trim() : reader.Value;
						}
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "material")
						{
							this.material = reader.Value;
						}
					}

					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:

									switch(reader.Name)
									{
										case "input":
											InputLocalOffset mInputLocalOffset = new InputLocalOffset();
											this.ar_input.Add(mInputLocalOffset);
											mInputLocalOffset.Read(reader);
											break;																

										case "p":
											P mP = new P();
											this.ar_p.Add(mP);
											mP.Read(reader);
											break;

										default:
											SkipElementToEnd(reader);
											break;
									}
									break;

								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						throw new System.Exception();
					}
				}//end Read()



				/// <summary>
				/// Each p element is one fan: the first point is shared by every triangle, and each
				/// later point closes a triangle with the point before it. Example: 5 points give
				/// (0,1,2), (0,2,3) and (0,3,4). A p with fewer than three points adds nothing.
				/// </summary>
				protected override void ConvertToMeshData_Internal()
				{
					if(vertexSourceOffset > -1)
					{
						try
						{
							this.arPolyPoints = new ArrayList(); 

							foreach(Collada.P mCollada_P in this.ar_p)
							{
								// Reset for each p, so two fans never share points.
								Collada.PolyPoint mPoint1 = null;
								Collada.PolyPoint mPoint2 = null;

								for(int i=0;i<mCollada_P.indices.Length/dataStride;i++)
								{
									Collada.PolyPoint mPoint;
									mPoint = new Collada.PolyPoint();
									int mVertexIndex = -1;
									int mNormalIndex = -1;
									int mColorIndex = -1;
									int mTxcoordIndex = -1;

									mVertexIndex = (int)(mCollada_P.indices[this.dataStride*i+this.vertexSourceOffset]);
									if(normalSourceOffset > -1)
									{
										mNormalIndex = (int)(mCollada_P.indices[this.dataStride*i+this.normalSourceOffset]);
									}
									if(colorSourceOffset > -1)
									{
										mColorIndex = (int)(mCollada_P.indices[this.dataStride*i+this.colorSourceOffset]);
									}
									if(txcoordSourceOffset > -1)
									{
										mTxcoordIndex = (int)(mCollada_P.indices[this.dataStride*i+this.txcoordSourceOffset]);
									}
							

									this.SetPolyPointContents(mPoint, mVertexIndex, mNormalIndex, mColorIndex, mTxcoordIndex);

									if(i == 0)
									{
										mPoint1 = mPoint;
									}
									else if(i > 1)
									{
										Collada.PolyPoint[] meshDataPolyPoint = new Collada.PolyPoint[3];
										meshDataPolyPoint[0] = mPoint1;
										meshDataPolyPoint[1] = mPoint2;
										meshDataPolyPoint[2] = mPoint;
										this.arPolyPoints.Add(meshDataPolyPoint);
									}
									// mPoint2 always holds the previous point when the next
									// triangle is built; at i == 1 it only records point 1.
									mPoint2 = mPoint;
								}							
							}

							if(this.arPolyPoints.Count == 0 || indexOutoffRange)
							{
								this.arPolyPoints = null;
							}
						}
						catch
						{
							this.arPolyPoints = null;
						}//end try-catch
					}
				}//end ConvertToMeshData_Internal()

			}//end Trifans



 
			private partial class Tristrips : Faces
			{
				public Tristrips(Mesh mesh)
				{
					this.mesh = mesh;
				}

				/// <summary>
				/// Same reading as Polygons.Read; each p child holds one strip's indices.
				/// </summary>
				public void Read(XmlTextReader reader)
				{
					string parentName = reader.Name;
					bool isEmpty = reader.IsEmptyElement;

					while (reader.MoveToNextAttribute())
					{
						if (reader.Name == "name")
						{
							this.name = reader.Value != null ? reader.Value.Trim() : reader.Value;
						}
						else if (reader.Name == "count")
						{
							this.count = uint.Parse(reader.Value);
						}
						else if (reader.Name == "material")
						{
							this.material = reader.Value;
						}
					}

					if (!isEmpty)
					{
						while(reader.Read())
						{
							switch(reader.NodeType)
							{
								case XmlNodeType.Element:

									switch(reader.Name)
									{
										case "input":
											InputLocalOffset mInputLocalOffset = new InputLocalOffset();
											this.ar_input.Add(mInputLocalOffset);
											mInputLocalOffset.Read(reader);
											break;																

										case "p":
											P mP = new P();
											this.ar_p.Add(mP);
											mP.Read(reader);
											break;

										default:
											SkipElementToEnd(reader);
											break;
									}
									break;

								case XmlNodeType.Text:
									break;

								case XmlNodeType.EndElement:
									if(reader.Name != parentName)
									{
										throw new System.Exception();
									}
									return;
							}
						}
						throw new System.Exception();
					}
				}//end Read()

 
			}//end Tristrips

		}//end Collada


	}//end ModelFormatConverter
}//end namespace LanlaNor.AnimationDesign
