/*
 * Builds an object tree from the scene parts of a COLLADA document using a forward-only
 * XmlTextReader. Each Read-style method consumes one element from its start tag to its matching
 * end tag, hands known children to their own readers and passes unknown ones to SkipElementToEnd.
 * A few readers write static state on Collada (importMiscInfo.upAxisType,
 * traditionalAnimationScaling), and later code such as Node.vScaleAnimation reads it, so the
 * extra/technique section has to be parsed before those values are relied on. After parsing,
 * Node.LinkInstanceObject resolves "#id" references against a Collada object's libraries.
 * Node.CreateMaterials then walks the linked tree to build skin materials and polygon-group
 * indexes, so linking must come first.
 */
using System;
using System.Xml;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor.AnimationDesign{
	public partial class ModelFormatConverter{
		
		
		#region Collada

		private partial class Collada{
			
			#region Asset
			
			private partial class Asset{
				/// <summary>
				/// Reads the up-axis element's text and matches it case-insensitively against the
				/// UpAxisType names. Text matching none of them leaves Y_UP, so "z_up" gives Z_UP
				/// and "up" gives Y_UP. Attributes are ignored.
				/// </summary>
				private void ReadAxisUpInfo(XmlTextReader reader){
					// Name and IsEmptyElement are captured while the reader is still on the
					// element. After MoveToNextAttribute both report the current attribute
					// instead.
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					// A self-closing element produces no EndElement node. Without this return, the
					// loop below would read on into the parent's following content and fail the
					// end-tag check.
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								switch(s){
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.Text:
								// Y_UP is the fallback for text that matches no axis name.
								UpAxisType upAxisType = UpAxisType.Y_UP;
								if(string.Compare(UpAxisType.X_UP.ToString(), reader.Value, true) == 0){
									upAxisType = UpAxisType.X_UP;
								}else if(string.Compare(UpAxisType.Y_UP.ToString(), reader.Value, true) == 0){
									upAxisType = UpAxisType.Y_UP;
								}else if(string.Compare(UpAxisType.Z_UP.ToString(), reader.Value, true) == 0){
									upAxisType = UpAxisType.Z_UP;
								}
								// The result is written to static import state rather than to this
								// Asset, so other readers can see it.
								ModelFormatConverter.Collada.importMiscInfo.upAxisType = upAxisType;
								break;
							case XmlNodeType.EndElement:
								// A closing tag other than this element's own means the nesting is
								// broken. Nested elements are consumed by their own readers or by
								// SkipElementToEnd, so only the matching end tag should reach here.
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					// Running out of input before the matching end tag means the document is
					// truncated.
					throw new Exception();
				}
			}
			
			#endregion
			
			#region Scene
			
			/// <summary>
			/// Holds the scene element: the visual scene reference and the scene_file flag and
			/// scene_mode text found under its extra/technique children.
			/// </summary>
			private class Scene{
				public Instance_visual_scene instance_visual_scene;
				public bool scene_file;
				private ArrayList ar_instance_physics_scene = new ArrayList();
				public string sceneMode;
				public void Read(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								// string.IsInterned returns the pooled copy of the name or null.
								// Every case label is a literal and so interned, which means a
								// name equal to a label still matches. All other names, including
								// a null result, reach default.
								if(s != null) switch(string.IsInterned(s)){
									case "instance_visual_scene":
										instance_visual_scene = new Instance_visual_scene();
										instance_visual_scene.Read(reader);	
										break;
									case "extra":
										// An extra element is descended through technique
										// (ReadAnimationScalingStyleInfo2) to reach its settings.
										ReadAnimationScalingStyleInfo1(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
				/// <summary>
				/// Handles an extra element. Only technique children are read, and everything else
				/// is skipped.
				/// </summary>
				private void ReadAnimationScalingStyleInfo1(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								if(s != null) switch(string.IsInterned(s)){
									case "technique":
										ReadAnimationScalingStyleInfo2(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
				/// <summary>
				/// Handles a technique element under extra and dispatches its three recognised
				/// settings. An unrecognised setting is skipped without error.
				/// </summary>
				private void ReadAnimationScalingStyleInfo2(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								if(s != null) switch(string.IsInterned(s)){
									case "independent_animation_scaling":
										ReadAnimationScalingStyleInfo3(reader);
										break;
									case "scene_file":
										Read_scene_file(reader);
										break;
									case "scene_mode":
										Read_scene_mode(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
				/// <summary>
				/// Sets the static traditionalAnimationScaling flag for the whole import, not just
				/// this scene. If the element is empty, the flag keeps whatever value it already
				/// had.
				/// </summary>
				private void ReadAnimationScalingStyleInfo3(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								switch(s){
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.Text:
								// The comparison is case-insensitive: "true" turns traditional
								// scaling off, while "1", "yes" or any other text turns it on.
								if(string.Compare("TRUE", reader.Value, true) == 0){
									ModelFormatConverter.Collada.traditionalAnimationScaling = false;
								}else{
									ModelFormatConverter.Collada.traditionalAnimationScaling = true;
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
				private void Read_scene_file(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								switch(s){
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.Text:
								// Only the text TRUE, in any case, gives true, so "1" gives false.
								// If the element has several text nodes, the last one wins.
								scene_file = string.Compare("TRUE", reader.Value, true) == 0;
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
				private void Read_scene_mode(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								switch(s){
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.Text:
								// The raw text is stored untrimmed, with surrounding whitespace
								// kept.
								this.sceneMode = reader.Value;
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
			}
			
			#endregion
			
			#region Instance_visual_scene
			
			/// <summary>
			/// Records a reference to a visual scene. Its url keeps the leading "#" as written, and
			/// any child content is skipped.
			/// </summary>
			private class Instance_visual_scene{
				private string name;
				private string sid;
				public string url;
				
				public void Read(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
						if(reader.Name == "name") this.name = reader.Value;
						else if(reader.Name == "sid") this.sid = reader.Value;
						else if(reader.Name == "url") this.url = reader.Value;
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								switch(s){
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
			}
			
			#endregion
			
			#region Library_visual_scenes
			
			/// <summary>
			/// Collects visual_scene children into ar_visual_scene in document order.
			/// </summary>
			private class Library_visual_scenes{
				private string name;
				private string id;
				public ArrayList ar_visual_scene = new ArrayList();
				
				public void Read(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
						if(reader.Name == "name") this.name = reader.Value;
						else if(reader.Name == "id") this.id = reader.Value;
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								if(s != null) switch(string.IsInterned(s)){
									case "visual_scene":
										Visual_scene visual_scene = new Visual_scene();
										this.ar_visual_scene.Add(visual_scene);
										visual_scene.Read(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
			}
			
			#endregion
			
			#region Visual_scene
			
			/// <summary>
			/// Top-level nodes are created with a null parent, which marks them as roots for
			/// Node.GetLeadNode.
			/// </summary>
			private class Visual_scene{
				public string name;
				public string id;
				public ArrayList ar_node = new ArrayList();
				
				public void Read(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
						if(reader.Name == "name") this.name = reader.Value;
						else if(reader.Name == "id") this.id = reader.Value;
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								string s = reader.Name;
								if(s != null) switch(string.IsInterned(s)){
									case "node":
										Node node = new Node(null);
										this.ar_node.Add(node);
										node.Read(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
			}
			
			#endregion
			
			#region Node
			
			private partial class Node{
				public Node parentNode;
				/// <summary>
				/// Follows parentNode links up to the root. For a chain A→B→C, GetLeadNode(C)
				/// returns A, and a root node returns itself. Passing null throws when parentNode
				/// is dereferenced.
				/// </summary>
				public static Node GetLeadNode(Node node){
					Node res = node;
					while(res.parentNode != null) res = res.parentNode;
					return res;	
				}
				public Model model = null;
				public bool generalFlag = false;
				public string name;
				private NodeType nodeType = NodeType.NODE;
				public string id;
				public string sid;
				/// <summary>
				/// Recomputed from the transform list on every access, so it reflects the
				/// transforms in their current document order. No cached value is kept.
				/// </summary>
				public Matrix Matrix{
					get{
						return ComputeTransform(this.ar_TransformObjects);
					}
				}
				private string[] layerNames;
				private ArrayList[] vertexMappings;
				public Node(Node parentNode){
					this.parentNode = parentNode;
				}
				/// <summary>
				/// Transform elements are kept in document order, and that order is what
				/// ComputeTransform receives.
				/// </summary>
				private ArrayList ar_TransformObjects = new ArrayList();
				private ArrayList ar_instance_camera = new ArrayList();
				public ArrayList ar_instance_controller = new ArrayList();
				public ArrayList ar_instance_geometry = new ArrayList();
				public ArrayList ar_instance_light = new ArrayList();
				private ArrayList ar_instance_node = new ArrayList();
				public ArrayList ar_node = new ArrayList();
				public void Read(XmlTextReader reader){
					string mark = reader.Name;
					bool isEmptyElement = reader.IsEmptyElement;
					while(reader.MoveToNextAttribute()){
						// The name is trimmed, and the null check protects the Trim call.
						if(reader.Name == "name") this.name = reader.Value == null ? reader.Value : reader.Value.Trim();
						else if(reader.Name == "id") this.id = reader.Value;
						else if(reader.Name == "sid") this.sid = reader.Value;
						else if(reader.Name == "type"){
							// A type of "joint", in any case and with surrounding spaces allowed,
							// gives JOINT. Any other value gives NODE.
							if(string.Compare(reader.Value.Trim(), "JOINT", true) == 0){
								this.nodeType = NodeType.JOINT;
							}else{
								this.nodeType = NodeType.NODE;
							}
						}
						else if(reader.Name == "layer") this.layerNames = ReadWordArrayFromString(reader.Value);
					}
					if(isEmptyElement) return;
					while(reader.Read()){
						switch(reader.NodeType){
							case XmlNodeType.Element:
								// Unlike the other readers, this switch compares reader.Name
								// directly without IsInterned.
								switch(reader.Name){
									case "instance_controller":
										Instance_controller instance_controller = new Instance_controller();
										this.ar_instance_controller.Add(instance_controller);
										instance_controller.Read(reader);	
										break;
									case "instance_geometry":
										Instance_geometry instance_geometry = new Instance_geometry();
										this.ar_instance_geometry.Add(instance_geometry);
										instance_geometry.Read(reader);	
										break;
									case "instance_light":
										Instance_light instance_light = new Instance_light();
										this.ar_instance_light.Add(instance_light);
										instance_light.Read(reader);	
										break;
									case "node":
										// Child nodes get this node as their parent, which builds
										// the chain that GetLeadNode walks.
										Node node = new Node(this);
										this.ar_node.Add(node);
										node.Read(reader);	
										break;
									case "lookat":
										// Each transform object is given its owning node and
										// appended in the order it appears.
										Lookat lookat = new Lookat(this);
										this.ar_TransformObjects.Add(lookat);
										lookat.Read(reader);	
										break;
									case "matrix":
										Collada_Matrix matrix = new Collada_Matrix(this);
										this.ar_TransformObjects.Add(matrix);
										matrix.Read(reader);	
										break;
									case "rotate":
										Rotate rotate = new Rotate(this);
										this.ar_TransformObjects.Add(rotate);
										rotate.Read(reader);	
										break;
									case "scale":
										Scale scale = new Scale(this);
										this.ar_TransformObjects.Add(scale);
										scale.Read(reader);	
										break;
									case "skew":
										Skew skew = new Skew(this);
										this.ar_TransformObjects.Add(skew);
										skew.Read(reader);	
										break;
									case "translate":
										Translate translate = new Translate(this);
										this.ar_TransformObjects.Add(translate);
										translate.Read(reader);	
										break;
									default:
										SkipElementToEnd(reader);
										break;	
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != mark){
									throw new Exception();
								}
								return;	
						}	
					}
					throw new Exception();
				}
				/// <summary>
				/// Returns (1,1,1) unless traditional scaling is off. When it is off, the list is
				/// scanned from the end, so the last Scale with sid "scale_animation" wins. For
				/// example, with transforms [scale_animation (2,2,2), rotate, scale_animation
				/// (3,3,3)] the result is (3,3,3).
				/// </summary>
				public Vector3 vScaleAnimation{
					get{
						if(!traditionalAnimationScaling && this.ar_TransformObjects != null){
							for(int i = 0; i < this.ar_TransformObjects.Count; i++){
								TransformObject tmpObj = (TransformObject)this.ar_TransformObjects[this.ar_TransformObjects.Count - 1 - i];
								if(tmpObj is Scale && tmpObj.sid == "scale_animation"){
									return ((Scale)tmpObj).vScale;
								}	
							}
						}
						return new Vector3(1.0F, 1.0F, 1.0F);
					}
				}
				/// <summary>
				/// Resolves this node's instance urls against the libraries in colladaObj by
				/// comparing url with "#" + id, then recurses into child nodes. Libraries and their
				/// entries are searched in list order, so for a duplicated id the first match wins.
				/// An unresolved reference leaves its field null.
				/// </summary>
				public void LinkInstanceObject(Collada colladaObj){
					foreach(Instance_light ins in this.ar_instance_light){
						foreach(Library_lights lib in colladaObj.ar_library_lights){
							foreach(Light light in lib.ar_light){
								if(("#" + light.id) == ins.url){
									ins.light = light;
									break;
								}
							}
							// Stops searching further libraries once a light has been found.
							if(ins.light != null) break;
						}
					}
					if( this.ar_instance_controller.Count > 0 || 
						this.ar_instance_geometry.Count > 0){
						foreach(Instance_controller ins in this.ar_instance_controller){
							// A null url is skipped, so that instance's controller stays null.
							if(ins.url != null){
								foreach(Library_controllers lib in colladaObj.ar_library_controllers){
									foreach(Controller controller in lib.ar_controller){
										if(("#" + controller.id) == ins.url){
											ins.controller = controller;
											// Material bindings are resolved only when the
											// controller itself resolves. An instance with an
											// unresolved url keeps all its materials null.
											if(ins.bind_material != null){
												foreach(Instance_material ins_material in ins.bind_material.ar_instance_material){
													foreach(Library_materials lib_materials in colladaObj.ar_library_materials){
														foreach(Collada.Material material in lib_materials.ar_material){
															// A target such as "#mat1" matches a material whose
															// id is "mat1".
															if(ins_material.target == ("#" + material.id)){
																ins_material.material = material;	
																break;
															}
														}
														if(ins_material.material != null) break;
													}
												}
											}
											break;
										}
									}
									if(ins.controller != null) break;
								}
							}
						}

						// Geometry instances follow the same lookup as controllers: geometry
						// first, then its bound materials.
						foreach(Instance_geometry ins in this.ar_instance_geometry){
							if(ins.url != null){
								foreach(Library_geometries lib in colladaObj.ar_library_geometries){
									foreach(Geometry geometry in lib.ar_geometry){
										if(("#" + geometry.id) == ins.url){
											ins.geometry = geometry;
											if(ins.bind_material != null){
												foreach(Instance_material ins_material in ins.bind_material.ar_instance_material){
													foreach(Library_materials lib_materials in colladaObj.ar_library_materials){
														foreach(Collada.Material material in lib_materials.ar_material){
															if(ins_material.target == ("#" + material.id)){
																ins_material.material = material;	
																break;
															}
														}
														if(ins_material.material != null) break;
													}
												}
											}
											break;
										}
									}
									if(ins.geometry != null) break;
								}
							}
						}
					}
					// Children are linked after this node's own instances, against the same
					// Collada object.
					if(this.ar_node != null){
						foreach(Node node in this.ar_node){
							node.LinkInstanceObject(colladaObj);
						}
					}
				}
				/// <summary>
				/// Needs LinkInstanceObject to have run first, because unlinked controllers,
				/// geometries and materials are skipped. Creates one SkinMaterial per bound
				/// material and appends it to skinMaterials, then gives each reached mesh its
				/// polygon-group indexes in the model. The two hashtables are shared through the
				/// whole recursion: symbol_skinMaterial_table maps a binding symbol to its skin
				/// material, and skinMaterial_material_table maps each skin material back to its
				/// source.
				/// </summary>
				public void CreateMaterials(Model model, ArrayList skinMaterials, Hashtable symbol_skinMaterial_table, Hashtable skinMaterial_material_table){
					
					
					ArrayList al_mesh = new ArrayList();
					
					foreach(Instance_controller instance_controller in this.ar_instance_controller){
						// The mesh is reached through the skin's geometry, so every link in that
						// chain must be non-null.
						if(instance_controller.controller != null && instance_controller.controller.skin != null && instance_controller.controller.skin.geometry != null && instance_controller.controller.skin.geometry.mesh != null){
							al_mesh.Add(instance_controller.controller.skin.geometry.mesh);
						}
						if(instance_controller.bind_material != null){
							foreach(Instance_material instance_material in instance_controller.bind_material.ar_instance_material){
								if(instance_material.material != null){
									
									SkinMaterial skinMaterial = null;
									if(instance_material.symbol != null){
										// Reuse happens only by symbol and only if the skin
										// material was built from the same Collada material. If
										// symbol "M" earlier produced skin S from material A but
										// now binds material B, a new skin is made and "M" is
										// remapped to it. A null symbol always gets a new skin.
										skinMaterial = (SkinMaterial)symbol_skinMaterial_table[instance_material.symbol];
										if(skinMaterial != null){
											Collada.Material material = (Collada.Material)skinMaterial_material_table[skinMaterial];
											if(material != instance_material.material){
												skinMaterial = null;
											}	
										}
									}
									if(skinMaterial == null){
										skinMaterial = instance_material.material.CreateSkinMaterial();
										skinMaterials.Add(skinMaterial);
										
										// The material name is used as the skin name, falling back
										// to its id when the name is null or empty.
										skinMaterial.name = instance_material.material.name;
										if(skinMaterial.name == null || skinMaterial.name == string.Empty){
											skinMaterial.name = instance_material.material.id;
										}
										
										// Records the source material so that later symbol lookups
										// can check it still matches.
										skinMaterial_material_table[skinMaterial] = instance_material.material;	
									}
									if(instance_material.symbol != null){
										symbol_skinMaterial_table[instance_material.symbol] = skinMaterial;
									}
								}
							}
						}
					}
					
					foreach(Instance_geometry instance_geometry in this.ar_instance_geometry){
						if(instance_geometry.geometry != null && instance_geometry.geometry.mesh != null){
							al_mesh.Add(instance_geometry.geometry.mesh);
						}
						if(instance_geometry.bind_material != null){
							foreach(Instance_material instance_material in instance_geometry.bind_material.ar_instance_material){
								if(instance_material.material != null){
									SkinMaterial skinMaterial = null;
									if(instance_material.symbol != null){
										skinMaterial = (SkinMaterial)symbol_skinMaterial_table[instance_material.symbol];
										if(skinMaterial != null){
											Collada.Material material = (Collada.Material)skinMaterial_material_table[skinMaterial];
											if(material != instance_material.material){
												skinMaterial = null;
											}	
										}
									}
									if(skinMaterial == null){
										skinMaterial = instance_material.material.CreateSkinMaterial();
										skinMaterials.Add(skinMaterial);
										
										skinMaterial.name = instance_material.material.name;
										if(skinMaterial.name == null || skinMaterial.name == string.Empty){
											skinMaterial.name = instance_material.material.id;
										}
										
										if(instance_material.symbol != null){
											symbol_skinMaterial_table[instance_material.symbol] = skinMaterial;
										}
										
										skinMaterial_material_table[skinMaterial] = instance_material.material;	
									}
								}
							}
						}
					}
					
					
					// Maps each mesh's group names to indexes in model.polyGroups, appending
					// groups that are missing. For model groups ["body","hair"] and mesh names
					// ["hair","eyes"], the indexes are [1,2] and "eyes" is added at index 2. A
					// mesh reached twice gets the same indexes because lookup is by name.
					foreach(Mesh mesh in al_mesh){
						for(int i = 0; i < mesh.polyGroupNames.Count; i++){
							string polyGroupName = (string)mesh.polyGroupNames[i];
							int polyGroupIndex = -1;
							// A linear search by name; the first group with that name is used.
							for(int j = 0; j < model.polyGroups.Count; j++){
								PolygonGroup polyGroup = (PolygonGroup)model.polyGroups[j];
								if(polyGroup.name == polyGroupName){
									polyGroupIndex = j;
									break;	
								}
							}
							if(polyGroupIndex == -1){
								polyGroupIndex = model.polyGroups.Count;
								model.polyGroups.Add(new PolygonGroup(polyGroupName));
							}
							// polyGroupIndexTable must already hold a slot for each group name.
							mesh.polyGroupIndexTable[i] = polyGroupIndex;
						}
					}
					
					// Child nodes are processed after this node, sharing the same model, list and
					// tables.
					foreach(Node node in this.ar_node){
						node.CreateMaterials(model, skinMaterials, symbol_skinMaterial_table, skinMaterial_material_table);
					}
				}
			}
						
			#endregion
		}
		
		#endregion		
	}
}
