/*
 * Derives per-frame flags for an animated character's frame hierarchy (mesh, skin, bone,
 * virtual-bone, handedness, animation relevance), loads that hierarchy from an .x stream or file,
 * and moves mesh containers between characters by matching frame names. Every routine walks the
 * DirectX frame tree recursively through FrameFirstChild and FrameSibling, and through each
 * frame's chain of mesh containers. Loading ends in SetupBoneMatrices, which binds each skinned
 * container to the frames named by its bones. SetBoneNature must run its passes in a fixed order,
 * because the bone tests read mesh and skin flags set by the passes before them. Transplanting
 * relies on GenerateMeshContainerSet recording bone frame names before it detaches the containers,
 * so the receiving character can resolve those names against its own frames.
 */
namespace LanlaNor
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Threading;
	using System.Drawing;
	using System.Windows.Forms;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

	/// <summary>
	/// Summary description for Character.
	/// </summary>
    public partial class Character : BasicVisibleObject
    {
        #region Set1
        /// <summary>
        /// Recursively fills in the derived fields of a frame and of all its siblings and
        /// descendants, starting from the frame passed in with the given parent. Siblings are
        /// called with the same parent and the first child with this frame, so frameLevel counts
        /// depth from the root, which is level 0.
        /// </summary>
        private void SetFrameAdditionalProperies(FrameDerived frame, FrameDerived parent)
        {
            frame.parentFrame = parent;
            if(parent!=null) frame.frameLevel = parent.frameLevel + 1;
            else frame.frameLevel =  0;
            
            // Each frame starts as its own blend frame for the main animation.
            frame.mainAnimationBlendFrame = frame;
            if(this.isInDesignMode) frame.swingPivotMat = new ReferenceMatrix(Microsoft.DirectX.Matrix.Identity);

            // While importing, a frame with a null or blank name gets a unique name. The old name
            // is recorded in both oldFrameNames and modifiedFrameNames before the rename. The
            // candidate list holds every frame name currently in the character, so the new name
            // cannot clash with any existing name.
            if (this.isImportingCharacter)
            {
                if(frame.Name == null || frame.Name.Trim()==string.Empty)
                {
                    oldFrameNames.Add(frame.Name);
                    ArrayList frameNames = new ArrayList();
                    foreach (FrameDerived f in GetAllFramesArray(this))
                        frameNames.Add(f.Name);

				    string name;
                    if (frame.parentFrame == null) name = My3DUtil.GetUniqueName(frameNames, FrameRootDefaultName);
                    else name = My3DUtil.GetUniqueName(frameNames, frame.parentFrame.Name + "_Child");
                    this.modifiedFrameNames.Add(frame.Name);
                    RenameFrame(this, frame, name);
                }
            }

            // The local axes are the rotated unit vectors of the frame's transform. The sign of (X
            // cross Y) dot Z is the sign of the 3x3 determinant. A negative value means the
            // transform mirrors space, for example a scale of -1 on one axis.
            Vector3 vectorLocalInX = Vector3.TransformNormal(new Vector3(1f, 0f, 0f), frame.TransformationMatrix);
			Vector3 vectorLocalInY = Vector3.TransformNormal(new Vector3(0f, 1f, 0f), frame.TransformationMatrix);
			Vector3 vectorLocalInZ = Vector3.TransformNormal(new Vector3(0f, 0f, 1f), frame.TransformationMatrix);

            if(parent != null)
            {
				// A mirroring transform flips the handedness inherited from the parent, and a
				// non-mirroring one keeps it. Two mirrored frames in a row therefore restore the
				// parent's value.
				if(Vector3.Dot(Vector3.Cross(vectorLocalInX, vectorLocalInY), vectorLocalInZ) < 0)
                     frame.isRightHanded = !parent.isRightHanded;
                else frame.isRightHanded = parent.isRightHanded;
            }
			else 
			{
				// The root has no parent to inherit from, so a mirroring root transform is flagged
				// right-handed and any other root transform left-handed.
				if(Vector3.Dot(Vector3.Cross(vectorLocalInX, vectorLocalInY), vectorLocalInZ) < 0)
	                     frame.isRightHanded = true;
		        else frame.isRightHanded = false;
            }

			// hasMesh becomes true as soon as any container exists. The loop stops at the first
			// container that has a mesh but no skin information, which marks the frame as holding
			// a static mesh.
			for(MeshContainer meshContainer = frame.MeshContainer; meshContainer != null; meshContainer = ((MeshContainerDerived)meshContainer).NextMeshContainder())
            {
				frame.hasMesh = true;

                if (meshContainer.MeshData.Mesh != null && 
                    meshContainer.SkinInformation == null)
                     {frame.hasStaticMesh = true; break;}
            }

			// The thickness scales with the character's static radius. For example, a radius of 80
			// gives 2.
			frame.freshThicknessStatic = this.objectRadiusStatic / 40f;
			frame.vParentCheckAxis = new Vector3(1f, 0f, 0f);

			// Every container in the chain is pointed back at its owning frame before its shadow
			// object is created.
			for(MeshContainerDerived mesh = (MeshContainerDerived)frame.MeshContainer; mesh != null; mesh = mesh.NextMeshContainder())
			{
				mesh.frame = frame;
				mesh.CreateShadowObject(this);
			}

			if(frame.FrameSibling != null) this.SetFrameAdditionalProperies((FrameDerived)frame.FrameSibling, parent);
            if(frame.FrameFirstChild != null) this.SetFrameAdditionalProperies((FrameDerived)frame.FrameFirstChild, frame);
        }

        /// <summary>
        /// Clears the virtual-bone flags on every frame in allFrames, then re-marks them from the
        /// root down. A frame reached from the root ends up virtual only when isBoneFrame is false,
        /// so bone flags must already be settled, as SetBoneNature does.
        /// </summary>
        public static void SetVirtualBone(Character character)
        {
            foreach (FrameDerived frame in character.allFrames)
            {
                frame.isVirtualBoneFrame = false;
                if (frame.designPurposeProperies != null) frame.designPurposeProperies.isBoneInSwingSpinStyleSeting = false;
            }
            Character.SetVirtualBone(character.frameRoot);
        }
        /// <summary>
        /// Marks the frame, and each frame returned by GetParentFrames, as virtual when it is not a
        /// bone frame. The method then recurses over siblings and children, so every frame in the
        /// tree is visited.
        /// </summary>
        private static void SetVirtualBone(FrameDerived frame)
        {
            if (!frame.isBoneFrame) frame.isVirtualBoneFrame = true;
            foreach (FrameDerived parent in FrameDerived.GetParentFrames(frame))
            {
                if (!parent.isBoneFrame) parent.isVirtualBoneFrame = true;
            }
            if (frame.FrameSibling != null) Character.SetVirtualBone((FrameDerived)frame.FrameSibling);
            if (frame.FrameFirstChild != null) Character.SetVirtualBone((FrameDerived)frame.FrameFirstChild);
        }
        /// <summary>
        /// Rebuilds the mesh, skin and bone flags from scratch. The order of the four cascades
        /// matters: the first bone pass reads hasSkin, hasMesh and hasStaticMesh on a frame and its
        /// parents, so the mesh and skin passes must run before it. The second bone pass then
        /// spreads isBoneFrame from containing frames.
        /// </summary>
        public static void SetBoneNature(Character character)
        {
            if (character.allFrames != null)
            {
                foreach (FrameDerived frame in character.allFrames)
                {
                    frame.hasSkin = false;
                    frame.hasMesh = false;
                    frame.hasStaticMesh = false;
                    frame.isVirtualBoneFrame = false;
                    frame.isBoneFrame = false;
                }
            }
            Character.CheckIfFrameHasMesh(character.frameRoot);
            Character.CheckIfFrameHasSkin(character.frameRoot);
            Character.CheckIfFrameIsBoneFrameCascadeFirstTime(character.frameRoot);
            Character.CheckIfFrameIsBoneFrameCascadeSecondTime(character.frameRoot);
            
            // In modeling or modifying mode, sets the design-time isSupportBone flag for each
            // frame that carries a mesh or is used by a skin. Frames that do neither are cleared.
            if(character.isInModeling || character.isInModifying)
            {
                if(character.allFrames != null)
                {
                    foreach(FrameDerived frame in character.allFrames)
                    {
                        if(frame.hasSkin || frame.hasMesh)
                        {
                            if(frame.designPurposeProperies != null)
                            {
							    // A frame used as a bone by some skin always supports bones. In
							    // modeling mode, a mesh frame supports bones when its first
							    // container has no bone frames.
							    if(frame.hasSkin) frame.designPurposeProperies.isSupportBone = true;
                                else if (character.isInModeling)
                                {
                                    if (frame.MeshContainer != null)
                                    {
                                        FrameDerived[] frames = ((MeshContainerDerived)frame.MeshContainer).GetFrames();
                                        frame.designPurposeProperies.isSupportBone = 
                                            frames == null || frames.Length == 0;
                                    }
								                         
                                }
								else 
								{
									// In modifying mode, isStaticMesh turns false on the first
									// container that has a mesh but no skin information.
									// isSupportBone is its negation, so it ends true exactly when
									// such a container exists.
									bool isStaticMesh = true;
									for(MeshContainer mesh = frame.MeshContainer; mesh != null; mesh = ((MeshContainerDerived)mesh).NextMeshContainder()) 
									{
                                        if (mesh.MeshData.Mesh != null &&
                                            mesh.SkinInformation == null) { isStaticMesh = false; break; }
									}
									frame.designPurposeProperies.isSupportBone = !isStaticMesh;
								}

                            }
                        }
                        else if (frame.designPurposeProperies != null) frame.designPurposeProperies.isSupportBone = false;
                    }
                }
            }

            if(character.allFrames != null)
            {
			    foreach(FrameDerived frame in character.allFrames)
                {
					// A frame affects animation when it, or any frame returned by
					// GetContainingFrames, is skinned or holds a static mesh.
					bool b = false;
					if(frame.hasSkin || (frame.hasMesh && frame.hasStaticMesh)) b = true;
					else
					{
						foreach(FrameDerived parent in FrameDerived.GetContainingFrames(frame))
							if(parent.hasSkin || (parent.hasMesh && parent.hasStaticMesh)) {b = true; break;}
					}
					frame.affectingAnimation = b;
                }
                // Copies the affecting frames into a typed array in allFrames order.
                // GetAllBoneFramesArray then runs with the bone flags now final.
                ArrayList list = new ArrayList();
                foreach(FrameDerived frame in character.allFrames)
                {
                    if(frame.affectingAnimation) list.Add(frame);
                }
                character.allAffectingBoneFrames = new FrameDerived[list.Count];
                for(int i=0; i<character.allAffectingBoneFrames.Length; i++)
                    character.allAffectingBoneFrames[i] = (FrameDerived)list[i];
				GetAllBoneFramesArray(character);
            }
        }

        /// <summary>
        /// First bone pass: a depth-first walk that visits each frame before its children and its
        /// children before its siblings. It calls the virtual per-frame test on the frame's own
        /// character, so a subclass override applies.
        /// </summary>
        private static void CheckIfFrameIsBoneFrameCascadeFirstTime(FrameDerived frame)
        {
            frame.character.CheckIfFrameIsBoneFrame(frame);
            if(frame.FrameFirstChild != null) 
                CheckIfFrameIsBoneFrameCascadeFirstTime((FrameDerived)frame.FrameFirstChild);
            if(frame.FrameSibling != null) 
                CheckIfFrameIsBoneFrameCascadeFirstTime((FrameDerived)frame.FrameSibling);
        }
        /// <summary>
        /// Sets hasMesh for every frame that has containers. In modeling mode, hasStaticMesh means
        /// some container has no bone frames, and all containers are checked. Otherwise it means
        /// some container has a mesh and no skin information, and the loop stops at the first such
        /// container.
        /// </summary>
        private static void CheckIfFrameHasMesh(FrameDerived frame)
        {
            for(MeshContainer mesh = frame.MeshContainer; mesh != null; mesh = ((MeshContainerDerived)mesh).NextMeshContainder())
            {
                frame.hasMesh = true;
                if (frame.character.isInModeling )
                {
                    FrameDerived[] frames = ((MeshContainerDerived)mesh).GetFrames();
                    if (frames == null || frames.Length == 0) frame.hasStaticMesh = true;
                }
                else
                {
                    if (mesh.MeshData.Mesh != null &&
                        mesh.SkinInformation == null)
                        { frame.hasStaticMesh = true; break; }
                }
            }
            if (frame.FrameFirstChild != null)
                Character.CheckIfFrameHasMesh((FrameDerived)frame.FrameFirstChild);
            if (frame.FrameSibling != null)
                Character.CheckIfFrameHasMesh((FrameDerived)frame.FrameSibling);
        }
        /// <summary>
        /// Marks the bone frames used by each skinned container as hasSkin; the owning frame is not
        /// marked here. A container that does not count as skinned has its frames, offset matrices,
        /// bones, attribute and influence counts, and vertex remap cleared.
        /// </summary>
        private static void CheckIfFrameHasSkin(FrameDerived frame)
        {
            for(MeshContainerDerived mesh=(MeshContainerDerived)frame.MeshContainer; mesh != null; mesh=mesh.nextMeshContainer)
			{
                // Outside modeling mode a container counts as skinned when it has skin
                // information. In modeling mode it counts as skinned when it has at least one bone
                // frame.
                if (!frame.character.isInModeling)
                {
                    if (mesh.SkinInformation != null)
                    {
                        FrameDerived[] frames = mesh.GetFrames();
                        if (frames != null)
                            foreach (FrameDerived f in frames) f.hasSkin = true;
                    }
					else
					{
						mesh.SetFrames(null);
						mesh.SetOffsetMatrices(null);
						mesh.SetBones(null);
						mesh.NumberAttributes = 0;
						mesh.NumberInfluences = 0;
						mesh.vertexRemap = null;
					}
                }
				else
				{
					FrameDerived[] frames = mesh.GetFrames();
					if(frames != null && frames.Length>0) 
						foreach(FrameDerived f in frames) f.hasSkin = true;
					else 
					{
						mesh.SetFrames(null);
						mesh.SetOffsetMatrices(null);
						mesh.SetBones(null);
						mesh.NumberAttributes=0;
						mesh.NumberInfluences=0;
						mesh.vertexRemap = null;
					}
				}
            }
            if (frame.FrameFirstChild != null)
                Character.CheckIfFrameHasSkin((FrameDerived)frame.FrameFirstChild);
            if (frame.FrameSibling != null)
                Character.CheckIfFrameHasSkin((FrameDerived)frame.FrameSibling);
        }
        /// <summary>
        /// Second bone pass, in the same child-then-sibling order as the first. Because parents are
        /// visited before their children, a bone flag set on a containing frame earlier in the walk
        /// can propagate down in one pass.
        /// </summary>
        private static void CheckIfFrameIsBoneFrameCascadeSecondTime(FrameDerived frame)
        {
            // this function need not be virtual as it's static
            Character.CheckIfFrameIsBoneFrameSecondTime(frame);
            if(frame.FrameFirstChild != null) 
                CheckIfFrameIsBoneFrameCascadeSecondTime((FrameDerived)frame.FrameFirstChild);
            if(frame.FrameSibling != null) 
                CheckIfFrameIsBoneFrameCascadeSecondTime((FrameDerived)frame.FrameSibling);
        }
        /// <summary>
        /// A frame becomes a bone frame as soon as one frame returned by GetContainingFrames is a
        /// bone frame. The method only ever sets the flag and never clears it.
        /// </summary>
        private static void CheckIfFrameIsBoneFrameSecondTime(FrameDerived frame)
        {
            foreach(FrameDerived frame2 in FrameDerived.GetContainingFrames(frame))
            {
                if(frame2.isBoneFrame)
                {
                    frame.isBoneFrame = true;
                    break;
                }
            }
        }
        /// <summary>
        /// A frame is a bone frame when the character is skeleton-only, when it is the root, when
        /// it is skinned or holds a static mesh, or when a parent from GetParentFrames is skinned
        /// or holds a static mesh.
        /// </summary>
        protected virtual void CheckIfFrameIsBoneFrame(FrameDerived frame)
        {
            if (this.skeletonObjectOnly)
            {
                frame.isBoneFrame = true;
                return;
            }

            if (frame == this.frameRoot) frame.isBoneFrame = true;
            else if (frame.hasSkin) frame.isBoneFrame = true;
            else if (frame.hasMesh && frame.hasStaticMesh) frame.isBoneFrame = true;
            else
            {
                foreach (FrameDerived parent in FrameDerived.GetParentFrames(frame))
                {
                    if (parent.hasSkin || (parent.hasMesh && parent.hasStaticMesh))
                    {
                        frame.isBoneFrame = true;
                        break;
                    }
                }
            } 

        }
        #endregion

        #region Set2 Set11
        /// <summary>
        /// Loads the full frame hierarchy through the custom allocator. A null file means the
        /// hierarchy is read from xFileStream, which must already be open. That stream and any
        /// texture streams are closed and released afterwards.
        /// </summary>
        protected virtual void CreateAnimation(string file)
        {
            this.alloc = new AllocateHierarchyDerived(this);
            if (file == null)
            {
                this.animationRootFrame = Microsoft.DirectX.Direct3D.Mesh.LoadHierarchy(
                    this.xFileStream,
                    MeshFlags.Managed,
                    device,
                    this.alloc,
                    null
                );
                this.xFileStream.Close(); this.xFileStream = null;

                this.textureFileNames_FromSourceFile = null;
                if (this.textureStreams != null)
                {
                    for (int i = 0; i < this.textureStreams.Count; i++)
                    {
                        // Null entries in textureStreams are skipped.
                        Stream stream = (Stream)((Stream)this.textureStreams[i]);
                        if (stream != null)
                        { 
                            stream.Close();
                            stream = null;
                        }
                    }
                    this.textureStreams = null;
                }
            }
            else
            {
                // Any load failure from the file path is rethrown as a plain Exception.
                try
                {
                    this.animationRootFrame = Microsoft.DirectX.Direct3D.Mesh.LoadHierarchyFromFile(
                        file,
                        MeshFlags.Managed,
                        device,
                        this.alloc,
                        null
                    );
                }
                catch 
                {
                    throw new System.Exception();
                }
            }

            // The allocator creates FrameDerived instances, so the root can be cast. The bounding
            // sphere covers the whole hierarchy, and bone binding runs last because it needs the
            // finished tree.
            this.frameRoot = (FrameDerived)this.animationRootFrame.FrameHierarchy;

            this.objectRadius = Microsoft.DirectX.Direct3D.Frame.CalculateBoundingSphere(this.frameRoot, out this.objectCenter);
            this.SetupBoneMatrices(this.frameRoot);
        }

        /// <summary>
        /// Builds a root frame plus a single standalone mesh that is returned through the out
        /// parameters rather than attached to the hierarchy. When skeletonObjectOnly is set, no
        /// mesh is loaded and the out parameters stay null.
        /// </summary>
        protected void CreateAnimationSingleMesh(string file, bool loadRootFrameFromFile, out Mesh mesh, out GraphicsStream adjacencyBuffer, out ExtendedMaterial[] materials)
        {
            mesh = null;
            adjacencyBuffer = null;
            materials = null;
            if (loadRootFrameFromFile)
            {
                this.alloc = new AllocateHierarchyDerived(this);
                // The root frame comes from the dummy.x file under the application's
                // Media\Character\Mis folder. Its transform keeps rotation and scale, but M41 to
                // M43, the translation row in DirectX's row-vector matrices, are zeroed so the
                // root sits at the origin.
                string dummyXFile = Application.StartupPath + "\\Media\\Character\\Mis\\dummy.x";
                this.animationRootFrame = Microsoft.DirectX.Direct3D.Mesh.LoadHierarchyFromFile(
                    dummyXFile,
					MeshFlags.Managed,
                    device,
                    this.alloc,
                    null
                );
                this.frameRoot = (FrameDerived)this.animationRootFrame.FrameHierarchy;
                Matrix tempMatrix = this.frameRoot.TransformationMatrix;
                tempMatrix.M41 = 0;
                tempMatrix.M42 = 0;
                tempMatrix.M43 = 0;
                this.frameRoot.TransformationMatrix = tempMatrix;
            }
            else
            {
                // Without the dummy file, the root is built by hand as an identity bone frame with
                // the default root name. Its previous transform matches the current one.
                this.frameRoot = new FrameDerived();
                this.frameRoot.character = this;
                this.frameRoot.isBoneFrame = true;
                this.frameRoot.Name = Character.FrameRootDefaultName;
                this.frameRoot.TransformationMatrix = Microsoft.DirectX.Matrix.Identity;
                this.frameRoot.TransformMatrixPrev = this.frameRoot.TransformationMatrix;
            }
            
            if (!this.skeletonObjectOnly)
            {
                if (file == null)
                {
                    // A null file means the mesh is read from xFileStream, which this method does
                    // not close.
                    mesh = Microsoft.DirectX.Direct3D.Mesh.FromStream(this.xFileStream, MeshFlags.Managed, device, out adjacencyBuffer, out materials);
                }
                else
                {
                    mesh = Microsoft.DirectX.Direct3D.Mesh.FromFile(file, MeshFlags.Managed, device, out adjacencyBuffer, out materials);
                }

                VertexBuffer vertexBuffer = mesh.VertexBuffer;
                // Locking with offset 0 and size 0 locks the whole vertex buffer. The buffer must
                // be unlocked after the bounding sphere is computed so the mesh can be used again.
                GraphicsStream graphicsStream = vertexBuffer.Lock(0, 0, LockFlags.NoSystemLock);
                this.objectRadius = Microsoft.DirectX.Direct3D.Geometry.ComputeBoundingSphere(graphicsStream, mesh.NumberVertices, mesh.VertexFormat, out this.objectCenter);
                vertexBuffer.Unlock();
            }

            this.SetupBoneMatrices(this.frameRoot);
        }

        protected void EmptyMeshContainers()
        {
            this.EmptyMeshContainers(this.frameRoot);
        }
        /// <summary>
        /// Disposes each container's mesh and empties its textures across the whole subtree. The
        /// containers themselves stay attached to their frames.
        /// </summary>
        protected void EmptyMeshContainers(FrameDerived frame)
        {
            for(MeshContainerDerived meshContainer=(MeshContainerDerived)frame.MeshContainer; meshContainer != null; meshContainer=meshContainer.nextMeshContainer)
            {
                if (meshContainer.MeshData.Mesh != null) meshContainer.MeshData.Mesh.Dispose();                   
                meshContainer.EmptyTextures();
            }
            if (frame.FrameFirstChild != null)
                this.EmptyMeshContainers((FrameDerived)frame.FrameFirstChild);
            if (frame.FrameSibling != null)
                this.EmptyMeshContainers((FrameDerived)frame.FrameSibling);
        }
        
        /// <summary>
        /// Packages this character's mesh containers for reuse under its meshID. The containers are
        /// detached from this character as a side effect, so the character has no bound bones
        /// afterwards.
        /// </summary>
        public MeshContainerSet GenerateMeshContainerSet()
        {
            MeshContainerSet meshContainerSet = new MeshContainerSet(this.meshID);
            this.GenerateMeshContainerSetCascade(meshContainerSet, this.frameRoot);
            return meshContainerSet;
        }
        /// <summary>
        /// Adds one subset per frame that has containers, holding the head of the chain and the
        /// frame's name. Each container then records its bone frame names before its frame
        /// references and character are cleared; the later transplant depends on those names.
        /// </summary>
        private void GenerateMeshContainerSetCascade(MeshContainerSet meshContainerSet, FrameDerived frame)
        {
            if (frame.MeshContainer != null)
            {
                MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
                meshContainerSet.meshContainerSubSets.Add(new MeshContainerSet.MeshContainerSubSet(meshContainer, frame.Name));
                while (meshContainer != null)
                {
                    meshContainer.GenerateFrameNames();
                    meshContainer.SetFrames(null); 
                    meshContainer.character = null ;
                    meshContainer = meshContainer.NextMeshContainder();
                }
            }

            if (frame.FrameSibling != null) this.GenerateMeshContainerSetCascade(meshContainerSet, (FrameDerived)frame.FrameSibling);
            if (frame.FrameFirstChild != null) this.GenerateMeshContainerSetCascade(meshContainerSet, (FrameDerived)frame.FrameFirstChild);
        }
        /// <summary>
        /// Attaches the containers of a previously generated set to this character's frames, adopts
        /// the set's meshID, then reinitializes basic info.
        /// </summary>
        public virtual void TransplantMesh(MeshContainerSet meshContainerSet)
        {
            this.TransplantMeshCacade(meshContainerSet, this.frameRoot);
            this.meshID = meshContainerSet.meshID;

            this.InitializeBasicInfo();
        }
        /// <summary>
        /// Matches frames to subsets by exact, case-sensitive name. The first matching subset wins,
        /// and a frame with a null name is left without containers. Every frame's container is
        /// cleared first, so frames with no match lose any mesh they had.
        /// </summary>
        private void TransplantMeshCacade(MeshContainerSet meshContainerSet, FrameDerived frame)
        {
            frame.MeshContainer = null;
            if (frame.Name != null)
            {
                foreach (MeshContainerSet.MeshContainerSubSet subset in meshContainerSet.meshContainerSubSets)
                {
                    if (frame.Name == subset.frameName )
                    {
                        frame.MeshContainer = subset.meshContainer;
                        MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
                        while (meshContainer != null)
                        {
                            meshContainer.frame = frame;
                            meshContainer.character = this;

                            // Bone names are resolved against this character's frames. Each
                            // resolved frame keeps the same index as its name, so the order
                            // matches the container's bone order.
                            string[] frameNames = meshContainer.FrameNames;
                            FrameDerived[] frames = null;
                            if (frameNames != null)
                            {
                                frames = new FrameDerived[frameNames.Length];
                                for (int j = 0; j < frameNames.Length; j++) frames[j] = this.GetFrame(frameNames[j]);
                            }
                            meshContainer.SetFrames(frames);

                            meshContainer = meshContainer.NextMeshContainder();
                        }
                        break;
                    }
                }
            }

            if (frame.FrameSibling != null) 
                this.TransplantMeshCacade(meshContainerSet, (FrameDerived)frame.FrameSibling);
            if(frame.FrameFirstChild != null) 
                this.TransplantMeshCacade(meshContainerSet, (FrameDerived)frame.FrameFirstChild);
        }
        /// <summary>
        /// Shares the other character's containers directly by frame name, without building a set.
        /// The mesh identity fields and the transparency flag are copied as well.
        /// </summary>
        public void TransplantMesh(Character character)
        {
            this.TransplantMeshCacade(character, this.frameRoot);
            this.meshID = character.meshID;
            this.meshGUID = character.meshGUID;
            this.meshDescription = character.meshDescription;
            this.hasTransparentMaterial = character.hasTransparentMaterial;

            this.InitializeBasicInfo();
        }
        /// <summary>
        /// Only source frames that have containers are candidates, and names are compared
        /// case-sensitively. The shared containers are repointed at this character and frame, and
        /// their bone frames are remapped by name to this character's frames.
        /// </summary>
        private void TransplantMeshCacade(Character character, FrameDerived frame)
        {
            frame.MeshContainer = null;
            if (frame.Name != null)
            {
                foreach (FrameDerived sourceFrame in character.allFrames)
                {
                    if (sourceFrame.MeshContainer != null && string.Compare(frame.Name ,sourceFrame.Name,false)==0)
                    {
                        frame.MeshContainer = sourceFrame.MeshContainer;
                        MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer;
                        while (meshContainer != null)
                        {
                            meshContainer.character = this;
                            meshContainer.frame = frame;
                            FrameDerived[] sourceFrameFinals = meshContainer.GetFrames();

                            FrameDerived[] frames = sourceFrameFinals == null ? null : new FrameDerived[sourceFrameFinals.Length];
                            for(int j=0; frames != null && j<sourceFrameFinals.Length;j++) frames[j] = this.GetFrame(sourceFrameFinals[j].Name);
                            meshContainer.SetFrames(frames);
                            
                            meshContainer = meshContainer.NextMeshContainder();
                        }
                        break;
                    }
                }
            }
            if (frame.FrameSibling != null) 
                this.TransplantMeshCacade(character, (FrameDerived)frame.FrameSibling);
            if (frame.FrameFirstChild != null) 
                this.TransplantMeshCacade(character, (FrameDerived)frame.FrameFirstChild);
        }

        /// <summary>
        /// Swaps in another character's mesh containers and identity, then disposes the donor
        /// character.
        /// </summary>
        public virtual void ChangeCharacterSkin(Character characterWithNewSkin)
        {
            // This check has to run before any identity fields change, because it uses this
            // character's current characterID, meshID and palette modifier. It decides whether the
            // old containers are still used by another character and so must not be disposed.
            bool cachedByAnother = this.graphicWindow.FindSameGenericTypeCharacter(this.characterID, this.meshID, this.meshPaletteEntriesModifier, this) != null;
            MeshContainerSet oldMeshContainerSet = this.GenerateMeshContainerSet();
            // Generating the new set detaches the donor's containers, so disposing the donor at
            // the end does not touch the transplanted ones.
            MeshContainerSet newMeshContainerSet = characterWithNewSkin.GenerateMeshContainerSet();
            this.TransplantMesh(newMeshContainerSet);
            if (!cachedByAnother) oldMeshContainerSet.Dispose();

            this.characterGuid = characterWithNewSkin.characterGuid;
            this.meshGUID = characterWithNewSkin.meshGUID;
            this.characterID = characterWithNewSkin.characterID;
            this.meshID = characterWithNewSkin.meshID;
            this.studioName = characterWithNewSkin.studioName;
            this.projectName = characterWithNewSkin.projectName;
            this.groupName = characterWithNewSkin.groupName;
            this.genericName = characterWithNewSkin.genericName;
            this.meshDescription = characterWithNewSkin.meshDescription;
            this.hasTransparentMaterial = characterWithNewSkin.hasTransparentMaterial;
            this.meshPaletteEntriesModifier = characterWithNewSkin.meshPaletteEntriesModifier;
            this.objectRadius = characterWithNewSkin.objectRadius;
            
            // Bone flags are cleared so that InitializeBasicInfo works out bones for the new mesh.
            foreach (FrameDerived frame in allFrames) frame.isBoneFrame = false;
        
            this.InitializeBasicInfo();
            characterWithNewSkin.Dispose();
        }

        /// <summary>
        /// A specularPower of -1 means no specular: the stored color becomes Color.Empty and the
        /// materials are later restored rather than edited.
        /// </summary>
        public void SetSpecularSetting(Color specularColor, int specularPower)
        {
            if (specularPower != -1)
            {
                this.specularColor = specularColor;
                this.specularPower = specularPower;
            }
            else
            {
                this.specularColor = Color.Empty;
                this.specularPower = -1;
            }

			// The bone action is synced from the stored color and from the SpecularPower property.
			// Each field is only written when it differs.
			if(this.boneAction != null)
			{
				if(this.boneAction.specularColor != this.specularColor)
				{
					this.boneAction.specularColor = this.specularColor;				
				}
				if(this.boneAction.specularPower != this.SpecularPower)
				{
					this.boneAction.specularPower = this.SpecularPower;				
				}
			}

            // The materials are updated from the arguments passed in, not from the stored fields.
            this.SetSpecular(specularColor, specularPower);
        }
        protected virtual void SetSpecular(Color specularColor, int specularPower)
        {
            if (specularPower != -1)
                this.SetSpecularCascade(this.frameRoot, specularColor, specularPower);
            else this.ResetSpecular();
        }
        private void SetSpecularCascade(FrameDerived frame, Color specularColor, int specularPower)
        {
            for(MeshContainerDerived mesh=(MeshContainerDerived)frame.MeshContainer; mesh != null; mesh=mesh.NextMeshContainder())
                this.SetSpecularInMeshContainer(mesh, specularColor, specularPower);
            if (frame.FrameSibling != null) this.SetSpecularCascade((FrameDerived)frame.FrameSibling, specularColor, specularPower);
            if (frame.FrameFirstChild != null) this.SetSpecularCascade((FrameDerived)frame.FrameFirstChild, specularColor, specularPower);
        }
        /// <summary>
        /// Material is a value type, so each modified copy has to be written back into the array.
        /// The whole array is then written back to the container through SetMaterials.
        /// </summary>
        private void SetSpecularInMeshContainer(MeshContainerDerived mesh, Color specularColor, int specularPower)
        {
            ExtendedMaterial[] originalMats = mesh.GetMaterials();
            for(int i=0; i<originalMats.Length; i++)
            {
                Material material = originalMats[i].Material3D;
                material.Specular = specularColor;
                if (specularColor == Color.Empty) material.Specular = Color.Empty;
                material.SpecularSharpness = (float)specularPower;
                originalMats[i].Material3D = material;
            }
            mesh.SetMaterials(originalMats);
        }
        protected virtual void ResetSpecular()
        {
            this.ResetSpecularCascade(this.frameRoot);
        }
        private void ResetSpecularCascade(FrameDerived frame)
        {
            for(MeshContainerDerived mesh=(MeshContainerDerived)frame.MeshContainer; mesh != null; mesh=mesh.NextMeshContainder())
                this.ResetSpecularInMeshContainer(mesh);
            if(frame.FrameSibling != null) this.ResetSpecularCascade((FrameDerived)frame.FrameSibling);
            if(frame.FrameFirstChild != null) this.ResetSpecularCascade((FrameDerived)frame.FrameFirstChild);
        }
        /// <summary>
        /// Restores the container's materials from its stored originals, which discards any
        /// specular edits.
        /// </summary>
        private void ResetSpecularInMeshContainer(MeshContainerDerived mesh)
        {
            mesh.SetMaterials(mesh.GetOriginalMaterials());
        }

        /// <summary>
        /// Sets each frame's owning character and previous transform, then binds bones for every
        /// container. The walk covers the whole subtree, siblings first.
        /// </summary>
        protected void SetupBoneMatrices(FrameDerived frame)
        {
            frame.character = this;
            frame.TransformMatrixPrev = frame.TransformationMatrix;

			for(MeshContainerDerived mesh = (MeshContainerDerived)frame.MeshContainer; mesh != null; 
				mesh = mesh.NextMeshContainder()) SetupBoneMatrices(mesh);

            if(frame.FrameSibling != null)
                this.SetupBoneMatrices((FrameDerived)frame.FrameSibling);
            if(frame.FrameFirstChild != null) 
                this.SetupBoneMatrices((FrameDerived)frame.FrameFirstChild);
        }

        /// <summary>
        /// Resolves each bone name of a skinned container to a frame found from the root, keeping
        /// bone index order. For example, bone 2's frame lands in slot 2. A bone name with no
        /// matching frame throws ArgumentException, and containers without skin information are
        /// left as they are.
        /// </summary>
        private void SetupBoneMatrices(MeshContainerDerived mesh)
        {
            if (mesh.SkinInformation != null)
            {
                int numBones = mesh.SkinInformation.NumberBones;
                FrameDerived[] resolvedFrames = new FrameDerived[numBones];
                for(int i=0; i<numBones; i++)
                {
                    FrameDerived resolved = (FrameDerived)Microsoft.DirectX.Direct3D.Frame.Find(this.frameRoot, mesh.SkinInformation.GetBoneName(i));
                    if(resolved == null)
                    {
                        throw new ArgumentException();
                    }
                    resolvedFrames[i] = resolved;
                }
                mesh.SetFrames(resolvedFrames);
            }
        }

        /// <summary>
        /// Runs the explosion setup in initializing mode with every amount at zero and swirling on.
        /// </summary>
        protected virtual void InitializeMeshExplosionData()
        {
            this.SetMeshExplodeMatrices(true, 0f, 0f, 0f, 0f, true);
        }
        /// <summary>
        /// The size argument is relative to the character's radius: a maxExplosionSize of 0.5 with
        /// an objectRadius of 10 gives 5. Nothing happens while modifying. The cascade takes
        /// downTime before explosionTime, the reverse of this method's order, and the arguments are
        /// passed in the matching order.
        /// </summary>
        public virtual void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            if(!this.isInModifying)
            {
                float explosionSize = maxExplosionSize * this.objectRadius;
                this.SetMeshExplodeMatricesCascade(initializing, this.frameRoot, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
            }
        }
        /// <summary>
        /// Applies the explosion settings to every container on every frame in the subtree,
        /// siblings before children.
        /// </summary>
        private void SetMeshExplodeMatricesCascade(bool initializing, FrameDerived frame, float explosionSize, float explosionGravity, float downTime, float explosionTime, bool isSwirling)
        {
            for(MeshContainerDerived mesh=(MeshContainerDerived)frame.MeshContainer; mesh != null; mesh = (MeshContainerDerived)mesh.NextMeshContainder())
                this.SetMeshExplodeMatricesFinal(initializing, mesh, frame, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);

            if(frame.FrameSibling != null) this.SetMeshExplodeMatricesCascade(initializing, (FrameDerived)frame.FrameSibling, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
            if(frame.FrameFirstChild != null) this.SetMeshExplodeMatricesCascade(initializing, (FrameDerived)frame.FrameFirstChild, explosionSize, explosionGravity, downTime, explosionTime, isSwirling);
        }
        #endregion
    }
}
