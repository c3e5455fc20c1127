/*
 * Builds and maintains the designer's explorer trees. One is a studio, project, group, character
 * and mesh hierarchy filled from a character list and per-character data sets. Another holds the
 * action types, action groups and actions of one character, and a third holds studios, projects,
 * groups and play sets. Three TreeNode subclasses record their depth and links to their ancestors
 * when added through AddTo, and pick image indexes and an italic font for intrinsic items.
 * TreeNodeSorter orders each level by ordinal or by text and finds nodes by a path of names, which
 * the populate methods use to restore a selection after rebuilding. Lookup helpers map a selected
 * node back to character and mesh rows, and a drag-over helper picks a valid new parent while a
 * node is dragged.
 */
using System;
using System.Data;
using System.Collections;

using System.Windows.Forms;
using System.Drawing;

using LanlaNor.AnimationPlay;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Holds the node types and static helpers; no static fields are declared, so every helper
	/// works only on the tree view and data sets passed to it.
	/// </summary>
	public class BaseExplorerOperation
	{
        /// <summary>
        /// Tree node carrying an ordinal used by TreeNodeSorter; a node with ordinal -1 is ordered
        /// by its text, and any other value orders it by position.
        /// </summary>
        public class BaseTreeNode : TreeNode
        {
            /// <summary>
            /// -1 means no position is assigned; SetTreeNodeOrdinalCascade sets it to the node's
            /// index within its parent collection.
            /// </summary>
            public int ordinal = -1;

            public BaseTreeNode(string name)
                : base(name)
            {
            }
        }

		/// <summary>
		/// Node of the character tree whose depth decides its role: 0 studio (root), 1 project
		/// (type), 2 group, 3 character, 4 mesh. AddTo sets the matching role flag and the links to
		/// the ancestors above it.
		/// </summary>
		public class TVCNodeAttribute : BaseTreeNode
		{
			/// <summary>
			/// Role flags, set by AddTo from the number of parents once the node is in the tree,
			/// and carried over by Copy.
			/// </summary>
			public bool isRootNode = false;
			public bool isTypeNode = false;
			public bool isGroupNode = false;
			public bool isCharacterNode = false;
			public bool isMeshNode = false;

			/// <summary>
			/// Character attributes read from CharacterTable columns of the same names by
			/// PopulateCharacterTreeView and passed through AddTo; mesh nodes keep the defaults,
			/// apart from ExportToXFileDisabled, which GenerateMeshNodes reads from the mesh row.
			/// </summary>
			public bool IsMeshObject = false;
			public bool IsEffectObject = false;
			public bool IsPictureObject = false;
			public bool IsTextureContainerObject = false;
			public bool IsSoundContainerObject = false;
			public bool CanExportToXFile = false;
			public bool ExportToXFileDisabled = false;
			public bool IsPlayVisible = false;
            public bool CanHaveMultipleSkin = false;
			/// <summary>
			/// Character type name; for a character node AddTo maps it to an image index, and the
			/// same-type filter of PopulateCharacterTreeView compares it between nodes.
			/// </summary>
			public string characterType = null;
			public int   numBones = 0;

			/// <summary>
			/// GUIDs from the character and mesh rows; originalMeshGuid falls back to meshGuid when
			/// the row's OriginalGUID is empty, and it is the value compared with the paid mesh
			/// GUID list.
			/// </summary>
			public string characterGuid = null;
			public string meshGuid = null;
			public string originalMeshGuid = null;
            public bool copyRightProtectionEnabled = false;
            public bool copyRightProtectionEnabledOriginal = false;
            public bool shareProtectionEnabled = false;
            public bool shareProtectionEnabledOriginal = false;
            public bool copyRightProtected = false;
            public bool copyRightProtectedOriginal = false;
            public bool shareProtected = false;
            public bool shareProtectedOriginal = false;
            /// <summary>
            /// Set from the row's IsIntrinsic column; AddTo shows such nodes in italics, and
            /// ContainsProtected reports them.
            /// </summary>
            public bool isIntrinsic = false;
            public bool isIntrinsicOriginal = false;
            public bool copyRightProtectedFinal = false;

			/// <summary>
			/// Links to this node and its ancestors by role. AddTo sets them when the node is
			/// inserted, and UpdateCharacterNodeHierarchyInfo refreshes them after nodes move; the
			/// link for any level below the node stays null.
			/// </summary>
			public TVCNodeAttribute rootNode = null;
			public TVCNodeAttribute typeNode = null;
			public TVCNodeAttribute groupNode = null;
			public TVCNodeAttribute characterNode = null;
			public TVCNodeAttribute meshNode = null;

			/// <summary>
			/// Database IDs, where -1 means not set; PopulateCharacterTreeView sets characterID on
			/// character nodes and GenerateMeshNodes sets meshID on mesh nodes.
			/// </summary>
			public int characterID = -1;
			public int meshID = -1;

			public TVCNodeAttribute(string name) : base(name)
			{
			}

			public TVCNodeAttribute Copy()
			{
				TVCNodeAttribute returnNode = new TVCNodeAttribute(Text);

				returnNode.IsMeshObject = this.IsMeshObject;
				returnNode.IsEffectObject = this.IsEffectObject;
				returnNode.IsPictureObject = this.IsPictureObject;
				returnNode.IsTextureContainerObject = this.IsTextureContainerObject;
				returnNode.IsSoundContainerObject = this.IsSoundContainerObject;
				returnNode.CanExportToXFile = this.CanExportToXFile;
				returnNode.ExportToXFileDisabled = this.ExportToXFileDisabled;
				returnNode.IsPlayVisible = this.IsPlayVisible;
                returnNode.CanHaveMultipleSkin = this.CanHaveMultipleSkin;
				returnNode.ordinal = this.ordinal;

				returnNode.isRootNode = this.isRootNode;
				returnNode.isTypeNode = this.isTypeNode;
				returnNode.isGroupNode = this.isGroupNode;
				returnNode.isCharacterNode = this.isCharacterNode;
				returnNode.isMeshNode = this.isMeshNode;

				returnNode.characterType = this.characterType;
				returnNode.numBones = this.numBones;

				returnNode.characterGuid = this.characterGuid;
				returnNode.meshGuid = this.meshGuid;
				returnNode.characterID = this.characterID;
				returnNode.meshID = this.meshID;
                returnNode.copyRightProtected = this.copyRightProtected;
                returnNode.shareProtected = this.shareProtected;
                returnNode.copyRightProtectedOriginal = this.copyRightProtectedOriginal;
                returnNode.shareProtectedOriginal = this.shareProtectedOriginal;
                returnNode.isIntrinsic = this.isIntrinsic;
                returnNode.isIntrinsicOriginal = this.isIntrinsicOriginal;
                returnNode.copyRightProtectionEnabled = this.copyRightProtectionEnabled;
                returnNode.shareProtectionEnabled = this.shareProtectionEnabled;
                returnNode.copyRightProtectionEnabledOriginal = this.copyRightProtectionEnabledOriginal;
                returnNode.shareProtectionEnabledOriginal = this.shareProtectionEnabledOriginal;

				return returnNode;
			}
			
			/// <summary>
			/// Adds the node using its current attribute values, for nodes whose attributes are
			/// already set, such as mesh nodes and copies.
			/// </summary>
			public void AddTo(TreeNodeCollection nodes)
			{
				AddTo(nodes, characterType, numBones, IsMeshObject, IsEffectObject, IsPictureObject, IsTextureContainerObject, IsSoundContainerObject, CanExportToXFile, ExportToXFileDisabled, IsPlayVisible, CanHaveMultipleSkin);
			}

			/// <summary>
			/// Adds the node first, then stores the attributes and works out its role from how many
			/// parents it now has. Every ancestor must be a TVCNodeAttribute, since each is cast to
			/// that type when the links are set.
			/// </summary>
			public void AddTo(TreeNodeCollection nodes, 
				              string characterType, int numBones, 
				              bool IsMeshObject,
				              bool IsEffectObject,
				              bool IsPictureObject,
				              bool IsTextureContainerObject,
				              bool IsSoundContainerObject,
				              bool CanExportToXFile,
							  bool ExportToXFileDisabled,
							  bool IsPlayVisible,
                              bool CanHaveMultipleSkin)
			{
				// Adding must come first: Parent is only known once the node is in the collection,
				// and the depth test below reads it.
				nodes.Add(this);
				this.characterType = characterType;
				this.numBones = numBones;
				this.IsMeshObject = IsMeshObject;
				this.IsEffectObject = IsEffectObject;
				this.IsPictureObject = IsPictureObject;
				this.IsTextureContainerObject = IsTextureContainerObject;
				this.IsSoundContainerObject = IsSoundContainerObject;
				this.CanExportToXFile = CanExportToXFile;
				this.ExportToXFileDisabled = ExportToXFileDisabled;
				this.IsPlayVisible = IsPlayVisible;
                this.CanHaveMultipleSkin = CanHaveMultipleSkin;

                // Depth test: a node in the tree view's root collection has no parent. Example: a
                // node added under a character node has four ancestors, so the fifth Parent is
                // null and it becomes a mesh node. At depth five or more no flag is set and no
                // image is chosen.
                if (base.Parent == null)
                {
                    this.isRootNode = true;
                }
                else if (base.Parent.Parent == null)
                {
                    this.isTypeNode = true; 
                }
                else if (base.Parent.Parent.Parent == null)
                {
                    this.isGroupNode = true;
                }
                else if (base.Parent.Parent.Parent.Parent == null)
                {
                    this.isCharacterNode = true;
                }
                else if (base.Parent.Parent.Parent.Parent.Parent == null)
                {
                    this.isMeshNode = true;
                }

				if (isRootNode)
				{
					this.rootNode = this;

					this.ImageIndex = 0;
					this.SelectedImageIndex = 0;
				}
				else if (isTypeNode)
				{
					this.rootNode = (TVCNodeAttribute)Parent;
					this.typeNode = this;

					this.ImageIndex = 1;
					this.SelectedImageIndex = 1;
				}
				else if (isGroupNode)
				{
					this.rootNode = (TVCNodeAttribute)Parent.Parent;
					this.typeNode = (TVCNodeAttribute)Parent;
					this.groupNode = this;

					this.ImageIndex = 2;
					this.SelectedImageIndex = 2;
				}
				else if (isCharacterNode)
				{
					this.rootNode = (TVCNodeAttribute)Parent.Parent.Parent;
					this.typeNode = (TVCNodeAttribute)Parent.Parent;
					this.groupNode = (TVCNodeAttribute)Parent;
					this.characterNode = this;

					// Picks the character icon from the type name; StandardObject,
					// StandardSingleMeshObject and any type not listed here all share image 3.
					if(this.characterType == "StandardObject")
					{
						this.ImageIndex = 3;
						this.SelectedImageIndex = 3;
					}
					else if(this.characterType == "StandardSingleMeshObject")
					{
						this.ImageIndex = 3;
						this.SelectedImageIndex = 3;
					}
					else if(this.characterType == "BladeObject")
					{
						this.ImageIndex = 4;
						this.SelectedImageIndex = 4;
					}
					else if(this.characterType == "TerrainObject")
					{
						this.ImageIndex = 5;
						this.SelectedImageIndex = 5;
					}
					else if(this.characterType == "SkyDomeObject")
					{
						this.ImageIndex = 6;
						this.SelectedImageIndex = 6;
					}
					else if(this.characterType == "TweeningObject")
					{
						this.ImageIndex = 7;
						this.SelectedImageIndex = 7;
					}
					else if(this.characterType == "AdvancedTweeningObject")
					{
						this.ImageIndex = 8;
						this.SelectedImageIndex = 8;
					}
					else if(this.characterType == "SkyBoxObject")
					{
						this.ImageIndex = 9;
						this.SelectedImageIndex = 9;
					}
					else if(this.characterType == "BillBoardObject")
					{
						this.ImageIndex = 10;
						this.SelectedImageIndex = 10;
					}
					else if(this.characterType == "WaterObject")
					{
						this.ImageIndex = 11;
						this.SelectedImageIndex = 11;
					}
					else if(this.characterType == "FlagObject")
					{
						this.ImageIndex = 12;
						this.SelectedImageIndex = 12;
					}
					else if(this.characterType == "CameraObject")
					{
						this.ImageIndex = 13;
						this.SelectedImageIndex = 13;
					}
					else if(this.characterType == "DummyObject")
					{
						this.ImageIndex = 14;
						this.SelectedImageIndex = 14;
					}
					else if(this.characterType == "ExplosionObject")
					{
						this.ImageIndex = 15;
						this.SelectedImageIndex = 15;
					}
					else if(this.characterType == "FlameObject")
					{
						this.ImageIndex = 16;
						this.SelectedImageIndex = 16;
					}
					else if(this.characterType == "SweepFlameObject")
					{
						this.ImageIndex = 17;
						this.SelectedImageIndex = 17;
					}
					else if(this.characterType == "HallowObject")
					{
						this.ImageIndex = 18;
						this.SelectedImageIndex = 18;
					}
					else if(this.characterType == "CurveObject")
					{
						this.ImageIndex = 19;
						this.SelectedImageIndex = 19;
					}
					else if (this.characterType == "TextureContainerObject")
					{
						this.ImageIndex = 20;
						this.SelectedImageIndex = 20;
					}
					else if (this.characterType == "SoundContainerObject")
					{
						this.ImageIndex = 21;
						this.SelectedImageIndex = 21;
					}
					else if (this.characterType == "LightObject")
					{
						this.ImageIndex = 26;
						this.SelectedImageIndex = 26;
					}
                    else if (this.characterType == "MeshModel")
                    {
                        this.ImageIndex = 27;
                        this.SelectedImageIndex = 27;
                    }
                    else if (this.characterType == "CurveModel")
                    {
                        this.ImageIndex = 28;
                        this.SelectedImageIndex = 28;
                    }
                    else
					{
						this.ImageIndex = 3;
						this.SelectedImageIndex = 3;
					}
				}
				else if (isMeshNode)
				{
					this.rootNode = (TVCNodeAttribute)Parent.Parent.Parent.Parent;
					this.typeNode = (TVCNodeAttribute)Parent.Parent.Parent;
					this.groupNode = (TVCNodeAttribute)Parent.Parent;
					this.characterNode = (TVCNodeAttribute)Parent;
					this.meshNode = this;

					// A mesh icon depends on the character above it: sound containers use 25,
					// texture containers 24, and other meshes 22 (23 while selected). The
					// character's container flags must therefore already be set when its meshes
					// are added.
					if(this.characterNode.IsSoundContainerObject)
					{
						this.ImageIndex = 25;
						this.SelectedImageIndex = 25;
					}
					else if(this.characterNode.IsTextureContainerObject)
					{
						this.ImageIndex = 24;
						this.SelectedImageIndex = 24;
					}
                    else
					{
						this.ImageIndex = 22;
						this.SelectedImageIndex = 23;
					}

					if (this.copyRightProtectedFinal)
					{
						this.ForeColor = Color.Gray;
					}
				}

                // Intrinsic nodes are shown in italics. When the node has no font of its own, the
                // tree view's font is read, so the node must already be inside a TreeView at that
                // point.
                if (isIntrinsic)
                {
                    BaseExplorerOperation.SetTreeNodeFont(this, (NodeFont != null ? NodeFont : TreeView.Font), true);
                }
			}

            /// <summary>
            /// Reports whether intrinsic items are present, checking only some levels. A mesh looks
            /// at itself, and a character looks at itself and its meshes. Group, project and studio
            /// nodes look only at the character nodes below them, not at their own flag, at groups
            /// or at meshes. Example: a group whose only intrinsic item is a mesh returns false.
            /// </summary>
            public bool ContainsProtected()
            {
                if (isMeshNode)
                {
                    return isIntrinsic;
                }
                else if (isCharacterNode)
                {
                    if (isIntrinsic)
                        return true;

                    foreach (TVCNodeAttribute meshNode in Nodes)
                    {
                        if (meshNode.isIntrinsic)
                            return true;
                    }
                }
                else if (isGroupNode)
                {
                    foreach (TVCNodeAttribute characterNode in Nodes)
                    {
                        if (characterNode.isIntrinsic)
                            return true;
                    }
                }
                else if (isTypeNode)
                {
                    foreach (TVCNodeAttribute groupNode in Nodes)
                    {
                        foreach (TVCNodeAttribute characterNode in groupNode.Nodes)
                        {
                            if (characterNode.isIntrinsic)
                                return true;
                        }
                    }
                }
                else if (isRootNode)
                {
                    foreach (TVCNodeAttribute typeNode in Nodes)
                    {
                        foreach (TVCNodeAttribute GroupNode in typeNode.Nodes)
                        {
                            foreach (TVCNodeAttribute characterNode in GroupNode.Nodes)
                            {
                                if (characterNode.isIntrinsic)
                                    return true;
                            }
                        }
                    }
                }

                return false;
            }
        }
		
		/// <summary>
		/// Node of the play set tree: depth 0 studio, 1 project, 2 group, 3 set. AddTo sets one
		/// role flag and the ancestor links, and clears all the others.
		/// </summary>
		public class AnimationPlayTreeNode : BaseTreeNode
		{
			public bool isStudioNode = false;
			public bool isProjectNode = false;
			public bool isGroupNode = false;
			public bool isSetNode = false;

			public AnimationPlayTreeNode studioNode = null;
			public AnimationPlayTreeNode projectNode = null;
			public AnimationPlayTreeNode groupNode = null;
			public AnimationPlayTreeNode setNode = null;

            /// <summary>
            /// Only set nodes get these values from data, from the set row's IsIntrinsic.
            /// </summary>
            public bool isIntrinsic = false;
            public bool isIntrinsicOriginal = false;

			/// <summary>
			/// Set ID from PlaySetTable; it stays -1 on studio, project and group nodes.
			/// </summary>
			public int setID = -1;

			public AnimationPlayTreeNode(string name) : base(name)
			{
			}
			
			/// <summary>
			/// Returns a detached copy of the text, ordinal, role flags, setID and intrinsic flags;
			/// ancestor links and children are not copied.
			/// </summary>
			public AnimationPlayTreeNode Copy()
			{
				AnimationPlayTreeNode returnNode = new AnimationPlayTreeNode(Text);

				returnNode.ordinal = this.ordinal;

				returnNode.isStudioNode = this.isStudioNode;
				returnNode.isProjectNode = this.isProjectNode;
				returnNode.isGroupNode = this.isGroupNode;
				returnNode.isSetNode = this.isSetNode;

				returnNode.setID = this.setID;

                returnNode.isIntrinsic = this.isIntrinsic;
                returnNode.isIntrinsicOriginal = this.isIntrinsicOriginal;

				return returnNode;
			}
			
			/// <summary>
			/// Adds the node, then sets every role flag and link from its number of parents, so a
			/// node placed at another depth is fully reclassified. Ancestors are cast to
			/// AnimationPlayTreeNode. At depth four or more nothing is changed. A set node uses
			/// image 3, and image 4 while selected.
			/// </summary>
			public void AddTo(TreeNodeCollection nodes)
			{
				nodes.Add(this);

				if (base.Parent == null)
				{
					this.isStudioNode = true;
					this.isProjectNode = false;
					this.isGroupNode = false;
					this.isSetNode = false;

					this.studioNode = this;
					this.projectNode = null;
					this.groupNode = null;
					this.setNode = null;

					this.ImageIndex = 0;
					this.SelectedImageIndex = 0;
				}
				else if (base.Parent.Parent == null)
				{
					this.isStudioNode = false;
					this.isProjectNode = true;
					this.isGroupNode = false;
					this.isSetNode = false;

					this.studioNode = (AnimationPlayTreeNode)Parent;
					this.projectNode = this;
					this.groupNode = null;
					this.setNode = null;

					this.ImageIndex = 1;
					this.SelectedImageIndex = 1;
				}
				else if (base.Parent.Parent.Parent == null)
				{
					this.isStudioNode = false;
					this.isProjectNode = false;
					this.isGroupNode = true;
					this.isSetNode = false;

					this.studioNode = (AnimationPlayTreeNode)Parent.Parent;
					this.projectNode = (AnimationPlayTreeNode)Parent;
					this.groupNode = this;
					this.setNode = null;

					this.ImageIndex = 2;
					this.SelectedImageIndex = 2;
				}
				else if (base.Parent.Parent.Parent.Parent == null)
				{
					this.isStudioNode = false;
					this.isProjectNode = false;
					this.isGroupNode = false;
					this.isSetNode = true;

					this.studioNode = (AnimationPlayTreeNode)Parent.Parent.Parent;
					this.projectNode = (AnimationPlayTreeNode)Parent.Parent;
					this.groupNode = (AnimationPlayTreeNode)Parent;
					this.setNode = this;

					this.ImageIndex = 3;
					this.SelectedImageIndex = 4;
				}

                if (isIntrinsic)
                {
                    BaseExplorerOperation.SetTreeNodeFont(this, (NodeFont != null ? NodeFont : TreeView.Font), true);
                }
			}
		}

		/// <summary>
		/// Node of the animation tree for one character: depth 0 action type, 1 action group, 2
		/// action. The three type flags record which action type the node sits under, compared by
		/// the text of the type node.
		/// </summary>
		public class AnimationNode : BaseTreeNode
		{
			public bool isTypeNode = false;
			public bool isGroupNode = false;
			public bool isAnimationNode = false;

			public bool isEngageType = false;
            public bool isStandardType = false;
			public bool isEmbededType = false;

			public AnimationNode typeNode = null;
			public AnimationNode groupNode = null;
			public AnimationNode animationNode = null;

            public bool isIntrinsic = false;
            public bool isIntrinsicOriginal = false;

			/// <summary>
			/// PopulateAnimationList gives every node the character ID; actionID is set only on
			/// action nodes, from the action row's ID.
			/// </summary>
			public int characterID = -1;
			public int actionID = -1;

			public AnimationNode(string name) : base(name)
			{
			}

			/// <summary>
			/// Returns a detached copy of the flags, IDs and intrinsic state; ancestor links and
			/// children are not copied.
			/// </summary>
			public AnimationNode Copy()
			{
				AnimationNode returnNode = new AnimationNode(Text);

				returnNode.isTypeNode = this.isTypeNode;
				returnNode.isGroupNode = this.isGroupNode;
				returnNode.isAnimationNode = this.isAnimationNode;

				returnNode.isEngageType = this.isEngageType;
                returnNode.isStandardType = this.isStandardType;
				returnNode.isEmbededType = this.isEmbededType;

				returnNode.actionID = this.actionID;
				returnNode.characterID = this.characterID;

                returnNode.isIntrinsic = this.isIntrinsic;
                returnNode.isIntrinsicOriginal = this.isIntrinsicOriginal;

				return returnNode;
			}

			/// <summary>
			/// Adds the node, sets its role and links from its depth, and picks images. An action
			/// under the Engaged type uses 4 (5 while selected); other actions use 2 (3 while
			/// selected). The type flags are computed last, from the typeNode link set above.
			/// </summary>
			public void AddTo(TreeNodeCollection nodes)
			{
				nodes.Add(this);

				if (base.Parent == null)
				{
					this.isTypeNode = true;
					this.typeNode = this;

					this.ImageIndex = 0;
					this.SelectedImageIndex = 0;
				}
				else if (base.Parent.Parent == null)
				{
					this.isGroupNode = true;
					this.typeNode = (AnimationNode)Parent;
					this.groupNode = this;

					this.ImageIndex = 1;
					this.SelectedImageIndex = 1;
				}
				else if (base.Parent.Parent.Parent == null)
				{
					this.isAnimationNode = true;
					this.typeNode = (AnimationNode)Parent.Parent;
					this.groupNode = (AnimationNode)Parent;
					this.animationNode = this;

					if (IsEngageType(typeNode))
					{
						this.ImageIndex = 4;
						this.SelectedImageIndex = 5;
					}
					else
					{
						this.ImageIndex = 2;
						this.SelectedImageIndex = 3;
					}
				}

                if (isIntrinsic)
                {
                    BaseExplorerOperation.SetTreeNodeFont(this, (NodeFont != null ? NodeFont : TreeView.Font), true);
                }

				// Recomputed on every add; for a type node the link is the node itself, so its own
				// text decides.
				isEngageType = IsEngageType(typeNode);
                isStandardType = IsStandardType(typeNode);
				isEmbededType = IsEmbededType(typeNode);
			}

            /// <summary>
            /// A type node checks every action in its groups, a group node checks its actions, and
            /// an action node checks itself; the group's and type's own flags are not consulted.
            /// </summary>
            public bool ContainsProtected()
            {
                if (isTypeNode)
                {
                    foreach (AnimationNode groupNode in Nodes)
                    {
                        foreach (AnimationNode actionNode in groupNode.Nodes)
                        {
                            if (actionNode.isIntrinsic)
                                return true;
                        }
                    }
                }
                else if (isGroupNode)
                {
                    foreach (AnimationNode actionNode in Nodes)
                    {
                        if (actionNode.isIntrinsic)
                            return true;
                    }
                }
                else if (isAnimationNode)
                {
                    return isIntrinsic;
                }

                return false;
            }

            /// <summary>
            /// True when the node text equals the enum member name produced by ToString, the text
            /// "Engaged" for BoneAction.Type.Engaged; the two helpers below work the same way for
            /// Standard and Embeded.
            /// </summary>
            private bool IsEngageType(TreeNode typeNode)
			{
				return (typeNode.Text == ((BoneAction.Type)(BoneAction.Type.Engaged)).ToString());
			}

            private bool IsStandardType(TreeNode typeNode)
            {
				return (typeNode.Text == ((BoneAction.Type)(BoneAction.Type.Standard)).ToString());
            }

			private bool IsEmbededType(TreeNode typeNode)
			{
				return (typeNode.Text == ((BoneAction.Type)(BoneAction.Type.Embeded)).ToString());
			}
		}
		
		/// <summary>
		/// Static helpers that order tree levels, find a node by a path of texts, and fix the
		/// current order as ordinals.
		/// </summary>
		public class TreeNodeSorter
		{
			/// <summary>
			/// Sorts one level, then recurses into each child collection, so every level is sorted
			/// on its own; children stay under the same parent.
			/// </summary>
			public static void SortTreeNodesCascade(TreeNodeCollection nodes)
			{
				SortTreeNodes(nodes);
				foreach (TreeNode node in nodes)
				{
					SortTreeNodesCascade(node.Nodes);
				}
			}

			/// <summary>
			/// The nodes are copied to a list, sorted, and the collection is cleared and refilled
			/// with the same node objects, which keep their fields and children. ArrayList.Sort is
			/// not stable, so nodes that compare equal may change places.
			/// </summary>
			private static void SortTreeNodes(TreeNodeCollection nodes)
			{
				ArrayList sortedList = new ArrayList();
				
				foreach (TreeNode node in nodes)
				{
					sortedList.Add(node);
				}

				sortedList.Sort(new TreeNodeSortClass());

				nodes.Clear();

				foreach (TreeNode node in sortedList)
				{
					nodes.Add(node);
				}
			}

			private class TreeNodeSortClass : IComparer
			{
				/// <summary>
				/// Only the left node decides the mode. If it is not a BaseTreeNode or has ordinal
				/// -1, the texts are compared ignoring case; otherwise both nodes are compared by
				/// ordinal, and the right node is then cast to BaseTreeNode. Example: "apple"
				/// against "Banana" gives -1, and ordinals 2 and 0 give 1.
				/// </summary>
				public int Compare( Object left, Object right )
				{
					TreeNode tnLeft  = (TreeNode) left ;
					TreeNode tnRight = (TreeNode) right ;

					if(	tnLeft is BaseTreeNode == false  || ((BaseTreeNode)tnLeft).ordinal == -1)
					{
						// String.Compare may return any negative or positive value; it is reduced
						// here to -1, 0 or 1.
						int val = String.Compare(tnLeft.Text, tnRight.Text, true);
						if (val == 0)
							return 0;
						
						if (val < 0)
							return -1;
						
						return 1;
					}

					BaseTreeNode left_ = (BaseTreeNode)tnLeft;
					BaseTreeNode right_ = (BaseTreeNode)tnRight;

					if (left_.ordinal == right_.ordinal)
						return 0;

					if (left_.ordinal < right_.ordinal)
						return -1;

					return 1;
				}
			}

			/// <summary>
			/// Walks down one level per name, taking at each level the first node whose text equals
			/// the name exactly, case included. Names are used up to the first null or empty one,
			/// so ("S", "P", "", "X") searches only two levels. The walk stops at the first level
			/// with no match. Example: for the path S, P, G where G is missing, the P node is
			/// returned when selectLastMatchedNode is true and null when it is false. No names, or
			/// an empty first name, gives null.
			/// </summary>
			public static TreeNode FindTreeNodeCascade(TreeNodeCollection nodes, bool selectLastMatchedNode, params string[] names)
			{
				if (names != null && names.Length > 0)
				{
					ArrayList al = new ArrayList();
					int index;
					for (index = 0; index < names.Length; index++)
					{
						if (names[index] == null || names[index] == String.Empty)
							break;
						al.Add(names[index]);
					}

					ArrayList alSelectedEqualNode = new ArrayList();
				
					TreeNodeCollection currentNodes = nodes;
				
					TreeNode currentEqualNode = null;
					for (int j = 0; j < al.Count; j++)
					{
						
						currentEqualNode = FindTreeNodeInSingleCollection(currentNodes, al[j].ToString());
						if (currentEqualNode == null)
							break;

						currentNodes = currentEqualNode.Nodes;
						alSelectedEqualNode.Add(currentEqualNode);
					}

					if (selectLastMatchedNode && alSelectedEqualNode.Count > 0)
						return (TreeNode)alSelectedEqualNode[alSelectedEqualNode.Count - 1];

					return currentEqualNode;
				}

				return null;
			}

			/// <summary>
			/// Linear search of one level; returns the first node with exactly matching text, or
			/// null.
			/// </summary>
			private static TreeNode FindTreeNodeInSingleCollection(TreeNodeCollection nodes, string nodeText)
			{
				foreach (TreeNode node in nodes)
				{
					if (node.Text == nodeText)
						return node;
				}

				return null;
			}

			public static void SetTreeNodeOrdinalCascade(TreeNodeCollection nodes)
			{
				// Stores each node's current index as its ordinal at every level, so a later
				// SortTreeNodesCascade keeps this order instead of sorting by text. Every node
				// must be a BaseTreeNode, since each is cast.
				for (int i = 0; i < nodes.Count; i++)
				{
					((BaseTreeNode)nodes[i]).ordinal = i;
				}

				foreach (TreeNode node in nodes)
				{
					SetTreeNodeOrdinalCascade(node.Nodes);
				}
			}
		}

        #region SetTreeNodeFont(...)
        /// <summary>
        /// Gives the node an italic font when isIntrinsic is true and a regular one otherwise,
        /// built from oldFont's family name and point size; any other style, such as bold, is
        /// dropped. A null oldFont falls back to the tree view's font, and if none is available the
        /// node is left unchanged.
        /// </summary>
        public static void SetTreeNodeFont(TreeNode node, Font oldFont, bool isIntrinsic)
        {
            if (oldFont == null && node.TreeView != null && node.TreeView.Font != null)
            {
                oldFont = node.TreeView.Font;
            }

            if (oldFont == null)
                return;

            if (isIntrinsic)
            {
                node.NodeFont = new Font(oldFont.FontFamily.Name, oldFont.SizeInPoints, FontStyle.Italic);
            }
            else
            {
                node.NodeFont = new Font(oldFont.FontFamily.Name, oldFont.SizeInPoints, FontStyle.Regular);
            }
        }
        #endregion

        #region PopulateCharacterTreeView(...)
        /// <summary>
        /// Overload that passes updatingMeshNodeSupressed as false, so mesh nodes are loaded when a
        /// mesh is to be selected.
        /// </summary>
        public static void PopulateCharacterTreeView(bool showHiddenStudios,
			                                         bool showModelObject,
			                                         bool showInUsing,
			                                         bool showUnderModified,
													 bool clearEmptyNodes,
                                                     bool showOnlyCharacterNodeSameCharacterTypeAsSelectedNode,
                                                     bool showMeshCharacterOnly,
                                                     TreeView tv, 
			                                         DataSet dsCharacterList,
													 ref TreeNode characterNodeOfDataSet,
													 ref DataSet dsCharacter, 
													 string rootNodeName,
				                                     string typeName, 
				                                     string groupName, 
				                                     string characterName, 
			                                         string meshName)
		{
            PopulateCharacterTreeView(showHiddenStudios,
                                     showModelObject,
                                     showInUsing,
                                     showUnderModified,
                                     clearEmptyNodes,
                                     showOnlyCharacterNodeSameCharacterTypeAsSelectedNode,
                                     showMeshCharacterOnly,
                                     tv,
                                     dsCharacterList,
                                     ref  characterNodeOfDataSet,
                                     ref  dsCharacter,
                                     rootNodeName,
                                     typeName,
                                     groupName,
                                     characterName,
                                     meshName,
									 false);

		}

		/// <summary>
		/// Rebuilds the character tree from dsCharacterList: studios from StudioTable, projects
		/// from ProjectTable, groups from GroupTable and characters from CharacterTable. Each child
		/// is matched to its parents by name columns. It then sorts the tree, restores the
		/// selection from the given names, optionally keeps only characters of the selected
		/// character's type, and optionally removes empty folders. dsCharacter and
		/// characterNodeOfDataSet go to SelectNode, which may load a character's data set into
		/// them. A null dsCharacterList leaves the tree empty.
		/// </summary>
		public static void PopulateCharacterTreeView(bool showHiddenStudios,
			                                         bool showModelObject,
			                                         bool showInUsing,
			                                         bool showUnderModified,
													 bool clearEmptyNodes,
                                                     bool showOnlyCharacterNodeSameCharacterTypeAsSelectedNode,
                                                     bool showMeshCharacterOnly,
                                                     TreeView tv, 
			                                         DataSet dsCharacterList,
													 ref TreeNode characterNodeOfDataSet,
													 ref DataSet dsCharacter, 
													 string rootNodeName,
				                                     string typeName, 
				                                     string groupName, 
				                                     string characterName, 
			                                         string meshName,
													 bool updatingMeshNodeSupressed)
		{
			try
			{
				// Every call rebuilds from scratch; mesh nodes are not built in this loop, only by
				// SelectNode when a mesh name is given.
				tv.Nodes.Clear();

				if (dsCharacterList != null)
				{
					foreach (DataRow rowStudio in dsCharacterList.Tables["StudioTable"].Rows)
					{
						// Hidden studios are skipped unless showHiddenStudios is set, and a
						// skipped studio takes its projects, groups and characters with it.
						if (((bool)rowStudio["Hidden"]) == false || showHiddenStudios == true)
						{
							TVCNodeAttribute node = new TVCNodeAttribute((string)rowStudio["Name"]);
                            // A DBNull IsIntrinsic is read as false, here and at the project,
                            // group and character levels below.
                            node.isIntrinsic = rowStudio["IsIntrinsic"] != System.DBNull.Value ? (bool)rowStudio["IsIntrinsic"] : false;
                            node.isIntrinsicOriginal = node.isIntrinsic;
                            node.AddTo(tv.Nodes);

							foreach (DataRow rowCharacterProject in dsCharacterList.Tables["ProjectTable"].Rows)
							{
								// Rows are tied to their parents by name rather than by ID: a
								// project belongs here when its StudioName equals the studio
								// node's text.
								if ((string)rowCharacterProject["StudioName"] == node.Text)
								{
									TVCNodeAttribute characterProjectNode = new TVCNodeAttribute((string)rowCharacterProject["Name"]);
                                    characterProjectNode.isIntrinsic = rowCharacterProject["IsIntrinsic"] != System.DBNull.Value ? (bool)rowCharacterProject["IsIntrinsic"] : false;
                                    characterProjectNode.isIntrinsicOriginal = characterProjectNode.isIntrinsic;
                                    characterProjectNode.AddTo(node.Nodes);

									foreach (DataRow rowCharacterGroup in dsCharacterList.Tables["GroupTable"].Rows)
									{
										if ((string)rowCharacterGroup["StudioName"] == node.Text &&
											(string)rowCharacterGroup["ProjectName"] == characterProjectNode.Text)
										{
											TVCNodeAttribute characterGroupNode = new TVCNodeAttribute((string)rowCharacterGroup["Name"]);
                                            characterGroupNode.isIntrinsic = rowCharacterGroup["IsIntrinsic"] != System.DBNull.Value ? (bool)rowCharacterGroup["IsIntrinsic"] : false;
                                            characterGroupNode.isIntrinsicOriginal = characterGroupNode.isIntrinsic;
                                            characterGroupNode.AddTo(characterProjectNode.Nodes);

											foreach (DataRow rowCharacter in dsCharacterList.Tables["CharacterTable"].Rows)
											{
												if ((string)rowCharacter["StudioName"] == node.Text &&
													(string)rowCharacter["ProjectName"] == characterProjectNode.Text &&
													(string)rowCharacter["GroupName"] == characterGroupNode.Text)
												{
                                                    // Filters apply in order: mesh objects only when
                                                    // showMeshCharacterOnly is set, then the
                                                    // modification state, then the model types.
                                                    if (showMeshCharacterOnly == false || (showMeshCharacterOnly == true && ((bool)rowCharacter["IsMeshObject"])))
                                                    {
                                                        // && binds tighter than ||, so this reads as
                                                        // (showInUsing and not in modifying) or
                                                        // (showUnderModified and in modifying). Example:
                                                        // showInUsing true with showUnderModified false
                                                        // shows only rows whose IsInModifying is false; with
                                                        // both false, no character is shown.
                                                        if (showInUsing == true && ((bool)rowCharacter["IsInModifying"]) == false ||
                                                            showUnderModified == true && ((bool)rowCharacter["IsInModifying"]) == true)
                                                        {
                                                            // MeshModel and CurveModel characters appear only
                                                            // when showModelObject is set.
                                                            if (showModelObject == true ||
                                                                ((string)rowCharacter["CharacterType"] != "MeshModel" &&
                                                                 (string)rowCharacter["CharacterType"] != "CurveModel"))
                                                            {
                                                                TVCNodeAttribute characterNode = new TVCNodeAttribute((string)rowCharacter["Name"]);
                                                                characterNode.characterGuid = (string)rowCharacter["GUID"];
                                                                characterNode.characterID = (int)rowCharacter["ID"];
                                                                characterNode.isIntrinsic = rowCharacter["IsIntrinsic"] != System.DBNull.Value ? (bool)rowCharacter["IsIntrinsic"] : false;
                                                                characterNode.isIntrinsicOriginal = characterNode.isIntrinsic;

                                                                // ExportToXFileDisabled is passed as false for
                                                                // character nodes; it is read from data only for
                                                                // mesh nodes.
                                                                characterNode.AddTo(characterGroupNode.Nodes,
                                                                                   (string)rowCharacter["CharacterType"],
                                                                                   (int)rowCharacter["NumBones"],
                                                                                   (bool)rowCharacter["IsMeshObject"],
                                                                                   (bool)rowCharacter["IsEffectObject"],
                                                                                   (bool)rowCharacter["IsPictureObject"],
                                                                                   (bool)rowCharacter["IsTextureContainerObject"],
                                                                                   (bool)rowCharacter["IsSoundContainerObject"],
                                                                                   (bool)rowCharacter["CanExportToXFile"],
                                                                                   false,
                                                                                   (bool)rowCharacter["IsPlayVisible"],
                                                                                   (bool)rowCharacter["CanHaveMultipleSkin"]);
                                                            }
                                                        }
                                                    }
												}
											}
										}
									}
								}
							}
						}
					}

					// All ordinals are still -1 here, so every level is sorted by text, ignoring
					// case.
					TreeNodeSorter.SortTreeNodesCascade(tv.Nodes);

					// Selection runs after sorting and before the filters below, which depend on
					// the selected node.
					SelectNode(tv, dsCharacterList, ref characterNodeOfDataSet, ref dsCharacter, rootNodeName, typeName, groupName, characterName, meshName, updatingMeshNodeSupressed);


					if (tv.SelectedNode != null)
					{
						if (showOnlyCharacterNodeSameCharacterTypeAsSelectedNode)
						{
                            // When a character or mesh is selected, every character node of
                            // another type is removed. The four nested loops reach depth 3, so
                            // each charNode is a character node. The selected node's own character
                            // always matches its own type, so it stays.
                            TVCNodeAttribute selectedNode = (TVCNodeAttribute)tv.SelectedNode;
							if (selectedNode.isCharacterNode || selectedNode.isMeshNode)
							{
                                // Nodes are collected first and removed afterwards, so no
                                // collection changes while it is being enumerated.
                                ArrayList alRMV = new ArrayList();
                                foreach (TreeNode rootNode in tv.Nodes)
                                {
                                    foreach (TreeNode groupNode in rootNode.Nodes)
                                    {
                                        foreach (TreeNode typeNode in groupNode.Nodes)
                                        {
                                            foreach (TVCNodeAttribute charNode in typeNode.Nodes)
                                            {
                                                if (charNode.characterType != selectedNode.characterNode.characterType)
                                                {
                                                    alRMV.Add(charNode);
                                                }
                                            }
                                        }
                                    }
                                }

                                foreach (TreeNode rmvNode in alRMV)
                                {
                                    rmvNode.Remove();
                                }
							}
						}
					}

					// Runs after the type filter, so folders emptied by that filter are removed
					// too.
					if (clearEmptyNodes)
						ClearEmptyFolderNodes(tv);
				}
			}
			catch (Exception ex)
			{
                // Any exception stops the build. The exception text is computed and then
                // discarded, so the tree keeps whatever was added so far and the caller sees no
                // error.
                ex.ToString();
			}
		}

		/// <summary>
		/// Removes empty folders bottom-up: first depth-2 groups with no characters, then depth-1
		/// projects left with no groups, then studios left with no projects. This order lets one
		/// call clear a whole chain; for example, a studio whose only project holds only an empty
		/// group disappears. Character nodes without meshes are not checked. Each removal list is
		/// collected before it is applied.
		/// </summary>
		public static void ClearEmptyFolderNodes(TreeView tv)
		{
			foreach (TreeNode rootNode in tv.Nodes)
			{
				foreach (TreeNode groupNode in rootNode.Nodes)
				{
					ArrayList alRMV = new ArrayList();
					foreach (TreeNode typeNode in groupNode.Nodes)
					{
						if (typeNode.Nodes.Count == 0)
							alRMV.Add(typeNode);
					}
					foreach (TreeNode rmvNode in alRMV)
					{
						groupNode.Nodes.Remove(rmvNode);
					}
				}

				ArrayList alRMVRoot = new ArrayList();
				foreach (TreeNode groupNode in rootNode.Nodes)
				{
					if (groupNode.Nodes.Count == 0)
						alRMVRoot.Add(groupNode);
				}

				foreach (TreeNode rmvNode in alRMVRoot)
				{
					rootNode.Nodes.Remove(rmvNode);
				}
			}

			ArrayList alRMVNode = new ArrayList();
			foreach (TreeNode rootNode in tv.Nodes)
			{
				if (rootNode.Nodes.Count == 0)
					alRMVNode.Add(rootNode);
			}

			foreach (TreeNode rmvNode in alRMVNode)
			{
				tv.Nodes.Remove(rmvNode);
			}
		}

		/// <summary>
		/// Selects a node by names. With no mesh name, the deepest match along studio, project,
		/// group and character is selected. With a mesh name, the character is found first; if the
		/// deepest match is a character node, its meshes are loaded when it has none (unless
		/// updatingMeshNodeSupressed is set), and then the full path including the mesh is
		/// searched. Otherwise the search falls back to studio, project and group. Any exception
		/// leaves the selection as it was at that point.
		/// </summary>
		public static void SelectNode(TreeView tv, 
									  DataSet dsCharacterList, 
									  ref TreeNode characterNodeOfDataSet,
									  ref DataSet dsCharacter, 
									  string rootNodeName,
			                          string typeName, 
			                          string groupName, 
			                          string characterName, 
			                          string meshName,
									  bool updatingMeshNodeSupressed)
		{
			try
			{
				if (meshName == null || meshName == String.Empty)
				{
					// meshName is null or empty here, so FindTreeNodeCascade stops before it.
					tv.SelectedNode = TreeNodeSorter.FindTreeNodeCascade(tv.Nodes, true, rootNodeName, typeName, groupName, characterName, meshName);
				}
				else
				{
					TreeNode nodeChar = TreeNodeSorter.FindTreeNodeCascade(tv.Nodes, true, rootNodeName, typeName, groupName, characterName);
                    // The deepest match can be a project or group when the character is missing,
                    // hence the role check.
                    if (nodeChar != null && ((TVCNodeAttribute)nodeChar).isCharacterNode == true)
                    {
                        if (nodeChar.Nodes.Count == 0 && updatingMeshNodeSupressed == false)
                        {
                            PopulatMeshListNodes(tv, nodeChar, dsCharacterList, ref characterNodeOfDataSet, ref dsCharacter);
                        }

                        tv.SelectedNode = TreeNodeSorter.FindTreeNodeCascade(tv.Nodes, true, rootNodeName, typeName, groupName, characterName, meshName);
                    }
					else
					{
						tv.SelectedNode = TreeNodeSorter.FindTreeNodeCascade(tv.Nodes, true, rootNodeName, typeName, groupName);
					}
				}

				// Expanding shows the chosen node's children, and EnsureVisible scrolls it into
				// view.
				if (tv.SelectedNode != null)
				{
					tv.SelectedNode.Expand();
					tv.SelectedNode.EnsureVisible();
				}
			}
			catch
			{
			}
		}

        /// <summary>
        /// Loads the mesh nodes of one character. ClearMeshNodes first removes the mesh nodes of
        /// every character, so at most one character shows meshes after this call. The character's
        /// ID is found by name, studio, project and group through the node's ancestor links, which
        /// must therefore be current. Mesh nodes are added only for characters with
        /// CanHaveMultipleSkin. Exceptions are caught and discarded.
        /// </summary>
        public static void PopulatMeshListNodes(TreeView tv,
			                             TreeNode characterNode, 
			                             DataSet dsCharacterList,
			                             ref TreeNode characterNodeOfCharacterDataSet, 
			                             ref DataSet dsCharacter)
		{
			try
			{
				TVCNodeAttribute charNode = (TVCNodeAttribute)characterNode;

				ClearMeshNodes(tv);

				if (dsCharacterList != null)
				{
					// Recorded before the ID lookup, so it is updated even when no matching row is
					// found.
					characterNodeOfCharacterDataSet = charNode;

					int characterID = -1;
					// The first row matching all four names wins; if none matches, the ID stays -1
					// and nothing more is done.
					foreach (DataRow rowChar in dsCharacterList.Tables["CharacterTable"].Rows)
					{
						if (charNode.Text == (string)rowChar["Name"] &&
															charNode.rootNode.Text == (string)rowChar["StudioName"] &&
															charNode.typeNode.Text == (string)rowChar["ProjectName"] &&
															charNode.groupNode.Text == (string)rowChar["GroupName"])
						{
							characterID = (int)rowChar["ID"];
							break;
						}
					}

					if (characterID != -1)
					{
						// A data set that already holds this character is reused; otherwise it is
						// loaded and handed back through the ref parameter.
						if (dsCharacter == null || AnimationStorer.GetCharacterIDFromCharacterIndividualDataSet(dsCharacter) != characterID)
						{
							dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
						}

                        if (dsCharacter != null && charNode.CanHaveMultipleSkin)
						{
							GenerateMeshNodes(characterNode, dsCharacter);
						}

						characterNode.Expand();
					}
				}
			}
			catch (Exception ex)
			{
                ex.ToString();
			}
		}

		/// <summary>
		/// Adds one mesh node per row of CharacterMeshTable under characterNode, with the row's
		/// Description as text. characterNode must be a character-depth TVCNodeAttribute so that
		/// AddTo classifies the new nodes as meshes. A null dsCharacter adds nothing.
		/// </summary>
		public static void GenerateMeshNodes(TreeNode characterNode, DataSet dsCharacter)
		{
			if (dsCharacter != null)
			{
                string[] alMeshGuid;
                string[] alSkingMeshGuid;
                // alMeshGuid lists the mesh GUIDs that are compared below against each mesh's
                // original GUID.
                AnimationStorer.GetPaidMeshGuids(out alMeshGuid, out alSkingMeshGuid);

				foreach (DataRow rowMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
				{
					TVCNodeAttribute meshNode = new TVCNodeAttribute((string)rowMesh["Description"]);
					meshNode.meshGuid = (string)rowMesh["GUID"];
					meshNode.originalMeshGuid = (string)rowMesh["OriginalGUID"];
					// An empty OriginalGUID means the mesh is treated as its own original.
					if (meshNode.originalMeshGuid == string.Empty)
						meshNode.originalMeshGuid = meshNode.meshGuid;
					meshNode.meshID = (int)rowMesh["ID"];
					meshNode.ExportToXFileDisabled = (bool)rowMesh["ExportToXFileDisabled"];
					// Both protection switches are set on for every mesh loaded here, so the final
					// state depends on the row flags and the GUID list.
					meshNode.copyRightProtectionEnabled = true;
					meshNode.copyRightProtectionEnabledOriginal = true;
					meshNode.copyRightProtected = (bool)rowMesh["CopyRightProtected"];
					meshNode.copyRightProtectedOriginal = meshNode.copyRightProtected;
					meshNode.shareProtectionEnabled = true;
					meshNode.shareProtectionEnabledOriginal = true;
					meshNode.shareProtected = (bool)rowMesh["ShareProtected"];
					meshNode.shareProtectedOriginal = meshNode.shareProtected;
                    meshNode.isIntrinsic = (bool)rowMesh["IsIntrinsic"];
                    meshNode.isIntrinsicOriginal = meshNode.isIntrinsic;

					meshNode.copyRightProtectedFinal = (meshNode.copyRightProtectionEnabled == true && meshNode.copyRightProtected == true);
					if (meshNode.copyRightProtectedFinal == true)
					{
						if (alMeshGuid != null)
						{
							foreach (string guid in alMeshGuid)
							{
								if (guid == meshNode.originalMeshGuid)
								{
									meshNode.copyRightProtectedFinal = false;
									break;
								}
							}
						}
					}

					// AddTo comes last so that it sees the protection and intrinsic values set
					// above; it picks the mesh image from the character node's container flags.
					meshNode.AddTo(characterNode.Nodes);
				}
			}
		}

		/// <summary>
		/// Clears the children of every depth-3 node, which are the mesh nodes. If Clear throws,
		/// the selection is cleared and Clear is tried once more; a second failure reaches the
		/// caller.
		/// </summary>
		public static void ClearMeshNodes(TreeView tv)
		{
			foreach (TreeNode rootNode in tv.Nodes)
			{
				foreach (TreeNode groupNode in rootNode.Nodes)
				{
					foreach (TreeNode typeNode in groupNode.Nodes)
					{
						foreach (TreeNode characterNode in typeNode.Nodes)
						{
							try
							{
								characterNode.Nodes.Clear();
							}
							catch
							{
								tv.SelectedNode = null;
								characterNode.Nodes.Clear();
							}
						}
					}
				}
			}
		}
        #endregion

        #region FindSelectedCharacterIDAndMeshID
        /// <summary>
        /// Maps a character or mesh node to its database IDs. The outputs start at -1, -1 and 0 and
        /// keep those values for nodes of any other role. The character ID comes from
        /// CharacterTable by the node's four ancestor texts. A mesh node takes the ID of the first
        /// mesh row whose Description equals its text; a character node takes the ID and palette
        /// modifier of its first mesh row.
        /// </summary>
        public static void FindSelectedCharacterIDAndMeshID(DataSet dsCharacterList, ref DataSet dsCharacter, TreeNode node, out int characterID, out int meshID, out float meshPaletteEntriesModifier)
		{
			characterID = -1;
			meshID = -1;
            meshPaletteEntriesModifier = 0f;

			TVCNodeAttribute selectedNode = (TVCNodeAttribute)node;
			if (selectedNode.isCharacterNode == true || selectedNode.isMeshNode == true)
			{				
				foreach (DataRow rowChar in dsCharacterList.Tables["CharacterTable"].Rows)
				{
					if (selectedNode.characterNode.Text == (string)rowChar["Name"] &&
						selectedNode.groupNode.Text == (string)rowChar["GroupName"] &&
						selectedNode.typeNode.Text == (string)rowChar["ProjectName"] &&
						selectedNode.rootNode.Text == (string)rowChar["StudioName"])
					{
						characterID = (int)rowChar["ID"];
						break;
					}
				}
				// dsCharacter is reloaded when it is null or holds a different character and is
				// returned through the ref parameter; this check also runs when no row matched,
				// and then asks for characterID -1.
				if (dsCharacter == null || characterID != AnimationStorer.GetCharacterIDFromCharacterIndividualDataSet(dsCharacter))
				{
					dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
				}

				if (dsCharacter != null)
				{
					if (selectedNode.isMeshNode == true)
					{
						foreach (DataRow rowMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
						{
							if (selectedNode.meshNode.Text == (string)rowMesh["Description"])
							{
								meshID = (int)rowMesh["ID"];
								break;
							}
						}
					}
                    else if (selectedNode.isCharacterNode == true)
                    {
                        // If reading a column fails, for example when the modifier value is not a
                        // float, the exception is ignored; meshID may then already hold the first
                        // row's ID while the modifier stays 0.
                        try
                        {
                            foreach (DataRow rowChar in dsCharacter.Tables["CharacterMeshTable"].Rows)
                            {
                                meshID = (int)rowChar["ID"];
                                meshPaletteEntriesModifier = (float)rowChar["MeshPaletteEntriesModifier"];
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
				}
			}
		}

		/// <summary>
		/// Overload for callers that need only the GUIDs; the IDs and the alpha flag are discarded.
		/// </summary>
		public static void FindSelectedCharacterGUIDAndMeshGUID(DataSet dsCharacterList, ref DataSet dsCharacter, TreeNode node, out string characterGUID, out string meshGUID)
		{
			int characterID;
			int meshID;
			bool hasAlpha;
			FindSelectedCharacterGUIDAndMeshGUID(dsCharacterList, ref dsCharacter, node, out characterGUID, out meshGUID, out characterID, out meshID, out hasAlpha);
		}

		/// <summary>
		/// Returns GUIDs, IDs and the mesh's HasAlpha flag for a mesh or character node; the
		/// outputs default to null, -1 and false. dsCharacter is loaded only when it is null and is
		/// otherwise used as given, so the caller must pass null or the data set of the selected
		/// node's character.
		/// </summary>
		public static void FindSelectedCharacterGUIDAndMeshGUID(DataSet dsCharacterList, ref DataSet dsCharacter, TreeNode node, out string characterGUID, out string meshGUID, out int characterID, out int meshID, out bool hasAlpha)
		{
			characterGUID = null;
			meshGUID = null;

			TVCNodeAttribute selectedNode = (TVCNodeAttribute)node;
			characterID = -1;
			meshID = -1;
			hasAlpha = false;

			if (selectedNode.isMeshNode == true)
			{
				foreach (DataRow rowChar in dsCharacterList.Tables["CharacterTable"].Rows)
				{
					if (selectedNode.rootNode.Text == (string)rowChar["StudioName"] &&
						selectedNode.typeNode.Text == (string)rowChar["ProjectName"] &&
						selectedNode.groupNode.Text == (string)rowChar["GroupName"] &&
						selectedNode.characterNode.Text == (string)rowChar["Name"])
					{
						characterGUID = (string)rowChar["GUID"];
						characterID = (int)rowChar["ID"];
						break;
					}
				}


				if (dsCharacter == null)
				{
					dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
				}

				if (dsCharacter != null)
				{
					// The mesh row is matched by Description against the mesh node's text; the
					// first match wins.
					foreach (DataRow rowMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
					{
						if (selectedNode.meshNode.Text == (string)rowMesh["Description"])
						{
							meshGUID = (string)rowMesh["GUID"];
							meshID = (int)rowMesh["ID"];
							hasAlpha = (bool)rowMesh["HasAlpha"];
							break;
						}
					}
				}
			}
			else if (selectedNode.isCharacterNode == true)
			{
				// For a character node, the first mesh row supplies the mesh GUID, ID and alpha
				// flag; with no mesh rows they keep their defaults.
				foreach (DataRow rowChar in dsCharacterList.Tables["CharacterTable"].Rows)
				{
					if (selectedNode.rootNode.Text == (string)rowChar["StudioName"] &&
						selectedNode.typeNode.Text == (string)rowChar["ProjectName"] &&
						selectedNode.groupNode.Text == (string)rowChar["GroupName"] &&
						selectedNode.characterNode.Text == (string)rowChar["Name"])
					{
						characterGUID = (string)rowChar["GUID"];
						characterID = (int)rowChar["ID"];
						break;
					}
				}
				if (dsCharacter == null)
				{
					dsCharacter = AnimationStorer.GetCharacterIndividualDataSet(characterID);
				}

				if (dsCharacter != null)
				{
					foreach (DataRow rowMesh in dsCharacter.Tables["CharacterMeshTable"].Rows)
					{
						meshGUID = (string)rowMesh["GUID"];
						meshID = (int)rowMesh["ID"];
						hasAlpha = (bool)rowMesh["HasAlpha"];
						break;
					}
				}
			}
		}

		/// <summary>
		/// Resolves the mesh's IDs, asks AnimationStorer.DeleteMesh to remove it from the data, and
		/// removes the tree node only when both IDs were found. The ref in the lookup updates only
		/// this method's dsCharacter parameter, not the caller's variable. The storer call is made
		/// even when an ID is -1. An exception from Remove is ignored.
		/// </summary>
		public static void DeleteMesh(TreeNode meshNode, DataSet dsCharacterList, DataSet dsCharacter)
		{
            int characterID;
            int meshID;
            float meshPaletteEntriesModifier;
            FindSelectedCharacterIDAndMeshID(dsCharacterList, ref dsCharacter, meshNode, out characterID, out meshID, out meshPaletteEntriesModifier);
			AnimationStorer.DeleteMesh(dsCharacter, characterID, meshID);
			if (characterID != -1 && meshID != -1)
			{
				try
				{
					meshNode.Remove();
				}
				catch
				{
				}
			}
		}
        #endregion

        #region PopulateAnimationList(...)
        /// <summary>
        /// Overload that lists every engaged action, not only those with FirstStepAttachingFree
        /// set.
        /// </summary>
        public static void PopulateAnimationList(TreeView tv, DataSet dsCharacterList, DataSet dsEngage, DataSet dsCharacter, string typeName, string actionGroupName, string actionName)
		{
			PopulateAnimationList(tv, dsCharacterList, dsEngage, dsCharacter, typeName, actionGroupName, actionName, false);
		}

		/// <summary>
		/// Rebuilds the action tree of the character held in dsCharacter, with one type node per
		/// ActionTypeTable row and groups and actions beneath each. The Engaged type takes its
		/// groups and action names from EngageIDTable rows that match actions of this character;
		/// other types take groups from ActionGroupTable and actions from ActionTable. After
		/// sorting by text, it selects the deepest node matching typeName, actionGroupName and
		/// actionName. A null dsCharacter leaves the tree empty.
		/// </summary>
		public static void PopulateAnimationList(TreeView tv, DataSet dsCharacterList, DataSet dsEngage, DataSet dsCharacter, string typeName, string actionGroupName, string actionName, bool showFirstStepAttachingFreeOnly)
		{
			tv.Nodes.Clear();

			if (dsCharacter != null)
			{
				int characterID = (int)AnimationStorer.GetCharacterIDFromCharacterIndividualDataSet(dsCharacter);

                // For a texture or sound container character, the method returns with the tree
                // left empty; only the first row with this ID is checked.
                foreach (DataRow rowChar in dsCharacterList.Tables["CharacterTable"].Rows)
				{
                    if ((int)rowChar["ID"] == characterID)
                    {
                        string charType = (string)rowChar["CharacterType"];
                        if (charType == "TextureContainerObject" ||
                            charType == "SoundContainerObject")
                        {
                            return;
                        }
                        else
                        {
                            break;
                        }
                    }
				}

				// Every type row becomes a type node, even a type with no groups for this
				// character.
				foreach (DataRow rowType in dsCharacterList.Tables["ActionTypeTable"].Rows)
				{
					AnimationNode typeNode = new AnimationNode((string)rowType["Name"]);
					typeNode.characterID = (int)characterID;
					typeNode.AddTo(tv.Nodes);
				}

                foreach(TreeNode typeNode in tv.Nodes)
				{
						// The Engaged type node is recognized by its text equalling the enum
						// member name.
						if (typeNode.Text == ((BoneAction.Type)BoneAction.Type.Engaged).ToString())
						{
							ArrayList alGroup = new ArrayList();
							ArrayList alIsIntrinsic = new ArrayList();
							// Collects distinct group names in the order they are first met. A
							// group appears only if at least one action of this character has type
							// Engaged and the same EngageID, group name and action name as the
							// engage row.
							foreach (DataRow rowEngage in dsEngage.Tables["EngageIDTable"].Rows)
							{
								foreach (DataRow rowAction in dsCharacter.Tables["ActionTable"].Rows)
								{
									if ((string)rowAction["TypeName"] == ((BoneAction.Type)BoneAction.Type.Engaged).ToString() &&
										(int)rowAction["EngageID"] == (int)rowEngage["ID"] &&
										(string)rowAction["GroupName"] == (string)rowEngage["GroupName"] &&
										(string)rowAction["Name"] == (string)rowEngage["Name"])
									{
										bool mathced = false;
										foreach (string tempGroupName in alGroup)
										{
											if (tempGroupName == (string)rowEngage["GroupName"])
											{
												mathced = true;
												break;
											}
										}

										if (mathced == false)
										{
											alGroup.Add((string)rowEngage["GroupName"]);
											alIsIntrinsic.Add((rowEngage["IsIntrinsic"] != System.DBNull.Value ? (bool)rowEngage["IsIntrinsic"] : false));
										}
									}
								}
							}

							// Group nodes under the Engaged type are always non-intrinsic,
							// whatever the engage rows say.
							for (int i = 0; i < alGroup.Count; i++)
							{
								string groupName = (string)alGroup[i];
								AnimationNode groupNode = new AnimationNode(groupName);
								groupNode.characterID = (int)characterID;
								groupNode.isIntrinsic = false;//intrinsic value of group node is false in "Engage" type.
								groupNode.isIntrinsicOriginal = groupNode.isIntrinsic;
								groupNode.AddTo(typeNode.Nodes);
								

								// For each action row, the inner loop stops at the first engage
								// row that matches it, whether or not a node is added. A match in
								// another group, an action name already present, or a failed
								// FirstStepAttachingFree check all end the inner loop. Each action
								// row therefore adds at most one node, with text and intrinsic
								// flag from the engage row and actionID from the action row.
								foreach (DataRow rowAction in dsCharacter.Tables["ActionTable"].Rows)
								{
									foreach (DataRow rowEngage in dsEngage.Tables["EngageIDTable"].Rows)
									{
										if ((string)rowAction["TypeName"] == ((BoneAction.Type)BoneAction.Type.Engaged).ToString() &&
											(int)rowAction["EngageID"] == (int)rowEngage["ID"] &&
											(string)rowAction["GroupName"] == (string)rowEngage["GroupName"] &&
											(string)rowAction["Name"] == (string)rowEngage["Name"])
										{
											if ((string)rowEngage["GroupName"] != groupName)
												break;

											bool actionNodeNameSame = false;
											for(int actionNodeIndex = 0 ; actionNodeIndex < groupNode.Nodes.Count; actionNodeIndex ++)
											{
												TreeNode existingActionNode = groupNode.Nodes[actionNodeIndex];
												if (existingActionNode.Text == (string)rowEngage["Name"])
												{
													actionNodeNameSame = true;
													break;
												}
											}

											if (actionNodeNameSame == true )
												break;

											// With showFirstStepAttachingFreeOnly, actions whose
											// FirstStepAttachingFree is false are left out.
											if (showFirstStepAttachingFreeOnly == true && (bool)rowAction["FirstStepAttachingFree"] == false)
												break;

											AnimationNode actionNode = new AnimationNode((string)rowEngage["Name"]);
											actionNode.actionID = (int)rowAction["ID"];
											actionNode.characterID = (int)characterID;
                                            actionNode.isIntrinsic = (bool)rowEngage["IsIntrinsic"];
                                            actionNode.isIntrinsicOriginal = actionNode.isIntrinsic;
											actionNode.AddTo(groupNode.Nodes);

											break;
										}
									}
								}
							}
						}
						else
						{
							// For the other types, each ActionGroupTable row with this type name
							// becomes a group, and each ActionTable row of the same type and group
							// becomes an action; a DBNull group IsIntrinsic is read as false.
							foreach (DataRow rowAction in dsCharacter.Tables["ActionGroupTable"].Rows)
							{
								if (typeNode.Text == (string)rowAction["TypeName"])
								{
									AnimationNode groupNode = new AnimationNode((string)rowAction["Name"]);
									groupNode.characterID = (int)characterID;
                                    groupNode.isIntrinsic = rowAction["IsIntrinsic"] != System.DBNull.Value ? (bool)rowAction["IsIntrinsic"] : false;
                                    groupNode.isIntrinsicOriginal = groupNode.isIntrinsic;

									groupNode.AddTo(typeNode.Nodes);

									foreach (DataRow rowGActioni in dsCharacter.Tables["ActionTable"].Rows)
									{
										if ((string)rowGActioni["TypeName"] == typeNode.Text &&
											(string)rowGActioni["GroupName"] == groupNode.Text)
										{
											// Duplicate action names within a group are skipped,
											// so the first row keeps the node and its ID. Two
											// group rows with the same name become two group
											// nodes, each listing the same actions.
											bool actionNodeNameSame = false;
											for(int actionNodeIndex = 0 ; actionNodeIndex < groupNode.Nodes.Count; actionNodeIndex ++)
											{
												TreeNode actionNode = groupNode.Nodes[actionNodeIndex];
												if (actionNode.Text == (string)rowGActioni["Name"])
												{
													actionNodeNameSame = true;
													break;
												}
											}

											if (actionNodeNameSame == false )
											{
												AnimationNode actionNode = new AnimationNode((string)rowGActioni["Name"]);
												actionNode.actionID = (int)rowGActioni["ID"];
												actionNode.characterID = (int)characterID;
                                                actionNode.isIntrinsic = (bool)rowGActioni["IsIntrinsic"];
                                                actionNode.isIntrinsicOriginal = actionNode.isIntrinsic;
												actionNode.AddTo(groupNode.Nodes);
											}
										}
									}
								}
							}

						}
				}

				// Ordinals are all -1 here, so every level is sorted by text.
				TreeNodeSorter.SortTreeNodesCascade(tv.Nodes);

				TreeNode rootNode = null;
				TreeNode selectedGroupNode = null;
				TreeNode selectedActionNode = null;
				{
					// A name that is not found leaves the search at the level above, and the
					// deepest node found is selected below. Example: a matching type and group but
					// no action named actionName selects the group.
					if (typeName != string.Empty)
					{
						bool breakAll = false;
						foreach (TreeNode tempTypeNode in tv.Nodes)
						{
							if (tempTypeNode.Text == typeName)
							{
								rootNode = tempTypeNode;

								foreach (TreeNode tempGroupNode in tempTypeNode.Nodes)
								{
									// Each group with the text actionGroupName is searched until
									// an action matches; if none does, selectedGroupNode holds the
									// last such group.
									if (tempGroupNode.Text == actionGroupName)
									{
										selectedGroupNode = tempGroupNode;
										foreach (TreeNode tempActionNode in tempGroupNode.Nodes)
										{
											if (tempActionNode.Text == actionName)
											{
												selectedActionNode = tempActionNode;
												breakAll = true;
												break;
											}
										}
									}

									if (breakAll == true)
										break;
								}
							}

							if (breakAll == true)
								break;
						}
					}

					if (selectedActionNode != null)
						tv.SelectedNode = selectedActionNode;
					else if (selectedGroupNode != null)
						tv.SelectedNode = selectedGroupNode;
					else if (rootNode != null)
						tv.SelectedNode = rootNode;
				}

				if (tv.SelectedNode != null)
				{
					tv.SelectedNode.Expand();
					tv.SelectedNode.EnsureVisible();
				}
			}
		}
		#endregion

        #region PopulateAnimationPlaySetTreeNode(...)
           /// <summary>
           /// Rebuilds the play set tree, with studios from dtStudioList and projects, groups and
           /// sets from dsAnimationPlaySetList, matched by studio GUID and names. Both sources are
           /// loaded from storage when null, and what is loaded stays local to this call. Before
           /// building, projects and hidden-studio entries whose studio GUID is not in the studio
           /// list are removed. Afterwards the tree is sorted by text, and the deepest node along
           /// studioName, projectName, groupName and setName is selected.
           /// </summary>
           public static void PopulateAnimationPlaySetTreeNode(TreeView tv, DataTable dtStudioList, DataSet dsAnimationPlaySetList, string studioName, string projectName, string groupName, string setName, bool showHiddenStudio)
		{
			if (dtStudioList == null )
			{
                dtStudioList = AnimationStorer.GetStudioListTable();
			}

            if (dsAnimationPlaySetList == null)
            {
                dsAnimationPlaySetList = CharacterAnimationPlayStorer.GetAnimationPlayBaseDataSet();
            }

            if (dtStudioList != null && dsAnimationPlaySetList != null)
            {
                // Rows are collected first and deleted after the scan, so the table is not changed
                // while it is being enumerated.
                ArrayList alProjectInfoWilldDelete = new ArrayList();
                foreach (DataRow projectRow in dsAnimationPlaySetList.Tables["ProjectTable"].Rows)
                {
                    string studioGuid = (string)projectRow["StudioGuid"];

                    if (CharacterAnimationPlayStorer.FindStudioName(dtStudioList, studioGuid) == null)
                    {
                        alProjectInfoWilldDelete.Add(projectRow);
                    }
                }

                foreach (DataRow rmvRow in alProjectInfoWilldDelete)
                {
                    CharacterAnimationPlayStorer.DeleteProject(dsAnimationPlaySetList, (string)rmvRow["StudioGuid"], (string)rmvRow["Name"]);
                }

                ArrayList alHiddenStudioInfoWilldDelete = new ArrayList();
                foreach (DataRow rowHiddenStudio in dsAnimationPlaySetList.Tables["HiddenStudioTable"].Rows)
                {
                    string studioGuid = (string)rowHiddenStudio["StudioGuid"];
                    if (CharacterAnimationPlayStorer.FindStudioName(dtStudioList, studioGuid) == null)
                    {
                        alHiddenStudioInfoWilldDelete.Add(rowHiddenStudio);
                    }
                }

                foreach (DataRow rmvRow in alHiddenStudioInfoWilldDelete)
                {
                    rmvRow.Delete();
                }

                // Only hidden-studio removals trigger this write; project removals go through
                // DeleteProject.
                if (alHiddenStudioInfoWilldDelete.Count > 0)
                {
                    CharacterAnimationPlayStorer.WriteAnimationPlaySetListDataSet(dsAnimationPlaySetList);
                }
                
                tv.Nodes.Clear();
                foreach (DataRow studioRow in dtStudioList.Rows)
                {
                    bool matched = false;
                    // A studio listed in HiddenStudioTable is skipped unless showHiddenStudio is
                    // set; matched marks it as hidden.
                    if (showHiddenStudio == false)
                    {
                        foreach (DataRow rowHiddenStudio in dsAnimationPlaySetList.Tables["HiddenStudioTable"].Rows)
                        {
                            if ((string)rowHiddenStudio["StudioGuid"] == (string)studioRow["GUID"])
                            {
                                matched = true;
                                break;
                            }
                        }
                    }

                    if (matched == false)
                    {
                        AnimationPlayTreeNode studioNode = new AnimationPlayTreeNode((string)studioRow["Name"]);
                        studioNode.AddTo(tv.Nodes);

                        foreach (DataRow projectRow in dsAnimationPlaySetList.Tables["ProjectTable"].Rows)
                        {
                            if ((string)projectRow["StudioGuid"] == (string)studioRow["GUID"])
                            {
                                AnimationPlayTreeNode projectNode = new AnimationPlayTreeNode((string)projectRow["Name"]);
                                projectNode.AddTo(studioNode.Nodes);

                                foreach (DataRow groupRow in dsAnimationPlaySetList.Tables["GroupTable"].Rows)
                                {
                                    if ((string)groupRow["StudioGuid"] == (string)studioRow["GUID"] && (string)groupRow["ProjectName"] == (string)projectRow["Name"])
                                    {
                                        AnimationPlayTreeNode groupNode = new AnimationPlayTreeNode((string)groupRow["Name"]);
                                        groupNode.AddTo(projectNode.Nodes);

                                        foreach (DataRow setRow in dsAnimationPlaySetList.Tables["PlaySetTable"].Rows)
                                        {
                                            if ((string)setRow["StudioGuid"] == (string)studioRow["GUID"] && (string)setRow["ProjectName"] == (string)projectRow["Name"] && (string)setRow["GroupName"] == (string)groupRow["Name"])
                                            {
                                                // Set nodes are the only nodes in this tree given an
                                                // ID and intrinsic flag from data; IsIntrinsic is
                                                // cast here without a DBNull check.
                                                AnimationPlayTreeNode setNode = new AnimationPlayTreeNode((string)setRow["SetName"]);
                                                setNode.setID = (int)setRow["SetID"];
                                                setNode.isIntrinsic = (bool)setRow["IsIntrinsic"];
                                                setNode.isIntrinsicOriginal = setNode.isIntrinsic;
                                                setNode.AddTo(groupNode.Nodes);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                TreeNodeSorter.SortTreeNodesCascade(tv.Nodes);
               
                // The found node is selected but, unlike in SelectNode, not expanded or scrolled
                // into view.
                tv.SelectedNode = TreeNodeSorter.FindTreeNodeCascade(tv.Nodes, true, studioName, projectName, groupName, setName);
            }
		}
		#endregion

        #region parent node selection management on drag and drop - PerformMovingNodeParentSelectionOnDragOver (...) and UpdateCharacterNodeHierarchyInfo(...)
        /// <summary>
        /// Drag-over handler that picks the node the dragged node would move under. The dragged
        /// node must be in e.Data as nodeType and belong to tv, or the drop is refused. The
        /// candidate is the ancestor of the hovered node at the depth of the dragged node's current
        /// parent, so a node can only change parents within its own level. When accepted, the
        /// candidate becomes tv.SelectedNode and the effect is Move; otherwise the selection is
        /// cleared and the effect is None.
        /// </summary>
        public static void PerformMovingNodeParentSelectionOnDragOver(TreeView tv,
                                                          DragEventArgs e,
                                                          Type nodeType,
                                                          bool canPerformScroll,
                                                          ref float dragOverTimeSave,
                                                          bool firstLevelNodeMustBeCommonNode,
                                                          bool secondLevelNodeMustBeCommonNode)
        {
            if (e.Data.GetData(nodeType) == null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            TreeNode nodeBeingDragged = (TreeNode)e.Data.GetData(nodeType);
            if (nodeBeingDragged == null)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // Nodes dragged from another tree are refused.
            if (nodeBeingDragged.TreeView != tv)
            {
                e.Effect = DragDropEffects.None;
                return;
            }

            // dragOverTimeSave is kept by the caller between drag-over events; the edge selection
            // below runs only when the timer has advanced by more than 0.3 since the saved value,
            // which then moves forward.
            bool updateSelectedNode = false;
            float timeNow = DXUtil.Timer(DirectXTimer.GetApplicationTime);
            float timeSpan = timeNow - dragOverTimeSave;
            if (timeSpan > (float)0.3)
            {
                updateSelectedNode = true;
                dragOverTimeSave = timeNow;
            }
                    
            // Drag event coordinates are in screen space and are converted to the tree's client
            // space before hit testing.
            Point mousePoint  = tv.PointToClient(new Point(e.X, e.Y));

            TreeNode nodeTargetOver = tv.GetNodeAt(mousePoint);
            if (nodeTargetOver != null)
            {
                if (canPerformScroll)
                {
                    if (updateSelectedNode == true)
                    {

                        // Hovering within one item height of the top or bottom edge selects the
                        // previous or next visible node; the selection set here is replaced later
                        // on every path through the method.
                        if (mousePoint.Y < tv.ItemHeight)
                        {
                            tv.SelectedNode = nodeTargetOver.PrevVisibleNode;
                        }
                        else if (tv.ClientSize.Height - mousePoint.Y < tv.ItemHeight)
                        {
                            tv.SelectedNode = nodeTargetOver.NextVisibleNode;
                        }
                    }
                }

                // Depth counts ancestors, 0 for a root. The loop also leaves FirstLevelParent at
                // the ancestor directly under the root (null when the node is itself a root), and
                // SecondLevelParent then holds the root itself.
                int nodeBeingDraggedDepth = 0;
                TreeNode nodeBeingDraggedParent = nodeBeingDragged;
                TreeNode nodeBeingDraggedFirstLevelParent = null;
                while (nodeBeingDraggedParent.Parent != null)
                {
                    nodeBeingDraggedDepth += 1;
                    nodeBeingDraggedFirstLevelParent = nodeBeingDraggedParent;
                    nodeBeingDraggedParent = nodeBeingDraggedParent.Parent;
                }
                TreeNode nodeBeingDraggedSecondLevelParent = nodeBeingDraggedParent;

                int nodeTargetOverDepth = 0;
                TreeNode nodeTargetOverParent = nodeTargetOver;
                TreeNode nodeTargetOverFirstLevelParent = null;
                while (nodeTargetOverParent.Parent != null)
                {
                    nodeTargetOverDepth += 1;
                    nodeTargetOverFirstLevelParent = nodeTargetOverParent;
                    nodeTargetOverParent = nodeTargetOverParent.Parent;
                }
                TreeNode nodeTargetOverSecondLevelParent = nodeTargetOverParent;

                // The hovered node must be no shallower than the dragged node's parent, and level
                // is how many steps to climb so the candidate lands at depth nodeBeingDraggedDepth
                // - 1. Example: dragging a depth-3 character over a depth-4 mesh gives level 2, so
                // the candidate is the mesh's group; over a depth-2 group, level is 0 and the
                // group itself is the candidate; over a depth-1 project the test fails. For a
                // dragged root the climb ends at null, which equals its null parent, so it is
                // never accepted.
                if (nodeTargetOverDepth >= nodeBeingDraggedDepth - 1)
                {
                    int level = nodeTargetOverDepth - nodeBeingDraggedDepth + 1;
                    TreeNode nodeConsideredParent = nodeTargetOver;
                    while (level > 0)
                    {
                        level -= 1;
                        nodeConsideredParent = nodeConsideredParent.Parent;
                    }
                    
                    bool needSelectIt = false;
                    // Hovering under the current parent is not a move and is refused.
                    if (nodeConsideredParent != nodeBeingDragged.Parent)
                    {
                        // secondLevelNodeMustBeCommonNode requires both nodes to share the
                        // ancestor directly under the root; otherwise
                        // firstLevelNodeMustBeCommonNode requires them to share the root; with
                        // neither set, any other parent at the right depth is accepted.
                        if (firstLevelNodeMustBeCommonNode == true || secondLevelNodeMustBeCommonNode == true)
                        {
                            if (secondLevelNodeMustBeCommonNode == true)
                            {
                                if (nodeBeingDraggedFirstLevelParent == nodeTargetOverFirstLevelParent)
                                    needSelectIt = true;
                            }
                            else if (firstLevelNodeMustBeCommonNode == true)
                            {
                                if (nodeBeingDraggedSecondLevelParent == nodeTargetOverSecondLevelParent)
                                    needSelectIt = true;
                            }
                        }
                        else
                        {
                            needSelectIt = true;
                        }
                    }

                    if (needSelectIt == true)
                    {
                        tv.SelectedNode = nodeConsideredParent;
                        e.Effect = DragDropEffects.Move;
                        return;
                    }
                }
            }

            tv.SelectedNode = null;
            e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Resets the ancestor links of every node in the character tree from its actual position,
        /// for use after nodes have moved, since AddTo sets the links only when a node is added.
        /// Role flags are left unchanged. Every node down to depth 4 must be a TVCNodeAttribute,
        /// because each foreach variable casts it.
        /// </summary>
        public static void UpdateCharacterNodeHierarchyInfo(TreeView tv)
        {
            foreach (TVCNodeAttribute rootNode in tv.Nodes)
            {
                foreach (TVCNodeAttribute typeNode in rootNode.Nodes)
                {
                    typeNode.rootNode = rootNode;
                    foreach (TVCNodeAttribute groupNode in typeNode.Nodes)
                    {
                        groupNode.typeNode = typeNode;
                        groupNode.rootNode = rootNode;
                        foreach (TVCNodeAttribute characterNode in groupNode.Nodes)
                        {
                            characterNode.groupNode = groupNode;
                            characterNode.typeNode = typeNode;
                            characterNode.rootNode = rootNode;
                            foreach (TVCNodeAttribute meshNode in characterNode.Nodes)
                            {
                                meshNode.characterNode = characterNode;
                                meshNode.groupNode = groupNode;
                                meshNode.typeNode = typeNode;
                                meshNode.rootNode = rootNode;
                            }
                        }
                    }
                }
            }
        }
        #endregion
	}

}
