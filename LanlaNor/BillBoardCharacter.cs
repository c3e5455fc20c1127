/*
 * Draws a textured picture quad for a character, optionally turned to face the camera, and stores
 * its three facing flags both on the character and on each of its animations. The flags are
 * written to and read from XML DataSets that always hold one row of three bool columns: one layout
 * for skin data and one "Animation" table layout for per-animation data. The effect is shared per
 * device through static state that is built when a character is first initialized on a device and
 * dropped when that device is disposed. At render time RenderBegin fetches the effect lazily,
 * RenderImage builds the world matrix from the frame, any explosion offset and the facing mode,
 * then draws the quad, and RenderImageSecondPass may overlay an animation texture inside the same
 * effect passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Data;
using System.Windows.Forms;
using System.IO;

namespace LanlaNor
{
    /// <summary>
    /// A character type that draws its picture as a single camera-facing quad instead of a mesh,
    /// and keeps per-animation facing flags that ApplyBoneAction copies back onto the character.
    /// </summary>
    [Character("BillBoardObject", IsPictureObject = true)]
    public class BillBoardCharacter : Character
    {
        /// <summary>
        /// Animation that carries the three facing flags in addition to the base bone action data,
        /// so each animation can choose its own facing mode.
        /// </summary>
        public class BillBoardCharacterAnimation : BoneAction
        {
            public BillBoardCharacterAnimation(Character character, Type type, float scale)
                : base(character, type, scale)
            {

            }

            /// <summary>
            /// Facing flags for this animation. With the defaults, noFacingConstraint is true and
            /// the picture is drawn with its frame orientation, unchanged.
            /// </summary>
            public bool facingCameraStraightUp = false;
            public bool facingCamera = false;
            public bool noFacingConstraint = true;


            /// <summary>
            /// Returns a fresh animation with the same character, type and scale; the facing flags
            /// start at their defaults rather than being copied from this instance.
            /// </summary>
            public override BoneAction CreateNewInstance()
            {
                return new BillBoardCharacterAnimation(character, type, scale);
            }

            /// <summary>
            /// Runs the base transplant first, then copies the facing flags only when default data
            /// is to change; with changeDefaultData false, the target keeps its own flags.
            /// </summary>
            protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
            {
                base.TransplantCommonProperties(sourceAction, targetAction, changeDefaultData);

                BillBoardCharacterAnimation source = (BillBoardCharacterAnimation)sourceAction;
                BillBoardCharacterAnimation target = (BillBoardCharacterAnimation)targetAction;
                if (changeDefaultData)
                {
                    target.noFacingConstraint = source.noFacingConstraint;
                    target.facingCameraStraightUp = source.facingCameraStraightUp;
                    target.facingCamera = source.facingCamera;
                }
            }

            public override BoneAction Clone()
            {
                BillBoardCharacterAnimation newBoneAction = (BillBoardCharacterAnimation)base.Clone();

                return newBoneAction;
            }

            public override void Transplant(BoneAction boneAction, bool changeDefaultData)
            {
                base.Transplant(boneAction, changeDefaultData);

                BillBoardCharacterAnimation targetAction = (BillBoardCharacterAnimation)boneAction;
            }

            public override BoneAction Clone(Character character, BaseSoundManager soundManager)
            {
                BillBoardCharacterAnimation newBoneAction = (BillBoardCharacterAnimation)base.Clone(character, soundManager);

                return newBoneAction;
            }
        }

        /// <summary>
        /// Shared across all instances: one effect container for the billboard shader with a single
        /// technique "T", and the list of devices that already have the effect built.
        /// </summary>
        static EffectContainer effectContainer;
        static ArrayList devices;

		/// <summary>
		/// Per-instance cache of the device's effect and its technique handle, filled lazily in
		/// RenderBegin and cleared whenever setting parameters or the second pass fails, so that
		/// the next frame fetches it again.
		/// </summary>
		Effect billBoardEffect;
        EffectHandle billBoardEffectHandle;

        /// <summary>
        /// Runs once before first use of the type; RenderBegin later looks up the technique handle
        /// by the same name "T" that is registered here.
        /// </summary>
        static BillBoardCharacter()
        {
            string effectFile = "Media\\Character\\Effects\\BillBoard.fx";
            string[] techniqueNames = new string[1];
            techniqueNames[0] = "T";
            effectContainer = new EffectContainer(effectFile, techniqueNames);
            devices = new ArrayList();
        }

        /// <summary>
        /// Each setter writes the character field and then mirrors the value into the current
        /// animation, when there is one, so that serializing that animation later stores the same
        /// value. The inner comparison only skips writes that would not change the value.
        /// </summary>
        bool noFacingConstraint = true;
        public bool NoFacingConstraint { 
            get 
            { 
                return noFacingConstraint; 
            } 
            set 
            { 
                noFacingConstraint = value;
                if (boneAction != null)
                {
                    if (((BillBoardCharacterAnimation)boneAction).noFacingConstraint != value)
                    {
                        ((BillBoardCharacterAnimation)boneAction).noFacingConstraint = value;
                    }
                }
            } 
        }

        bool facingCameraStraightUp = false;
        public bool FacingCameraStraightUp
        { 
            get 
            { 
                return facingCameraStraightUp; 
            }
            set 
            { 
                facingCameraStraightUp = value;
                if (boneAction != null)
                {
                    if (((BillBoardCharacterAnimation)boneAction).facingCameraStraightUp != value)
                    {
                        ((BillBoardCharacterAnimation)boneAction).facingCameraStraightUp = value;
                    }
                }
            } 
        }

        bool facingCamera = false;
        public bool FacingCamera
        { 
            get 
            { 
                return facingCamera; 
            }
            set 
            { 
                facingCamera = value;
                if (boneAction != null)
                {
                    if (((BillBoardCharacterAnimation)boneAction).facingCamera != value)
                    {
                        ((BillBoardCharacterAnimation)boneAction).facingCamera = value;
                    }
                }
            } 
        }

        /// <summary>
        /// Writes the character's three facing flags as one row into a new skin DataSet and returns
        /// it as XML that includes the schema, so SetSkinSpecificData can read it back with
        /// ReadSchema. The returned MemoryStream has just been written, so its Position is at the
        /// end and a reader must rewind it first.
        /// </summary>
        static MemoryStream GetSkinSpecificData(Character characterIn)
        {
            BillBoardCharacter bilboard = (BillBoardCharacter)characterIn;

            DataSet ds = GenerateSkinSpecificDataSet(characterIn.TypeName);
            DataTable skinSpecificDataTable = ds.Tables[0];
            DataRow dr = skinSpecificDataTable.NewRow();
            // The row has to be added to the table before the values are set; WriteXml emits only
            // rows that belong to the table.
            skinSpecificDataTable.Rows.Add(dr);

            dr["noFacingConstraint"] = bilboard.noFacingConstraint;
            dr["facingCameraStraightUp"] = bilboard.facingCameraStraightUp;
            dr["facingCamera"] = bilboard.facingCamera;

            MemoryStream memStream = new MemoryStream();
            ds.WriteXml(memStream, XmlWriteMode.WriteSchema);
            ds.Dispose();

            return memStream;
        }

        public override MemoryStream GetSkinSpecificData()
        {
            return GetSkinSpecificData(this);
        }

        /// <summary>
        /// Reverse of GetSkinSpecificData: the stream must hold XML with at least one row. Only row
        /// 0 is read; an empty table throws, and a missing column value (DBNull) fails the bool
        /// cast.
        /// </summary>
        static void SetSkinSpecificData(Character characterIn, MemoryStream st)
        {
            BillBoardCharacter bilboard = (BillBoardCharacter)characterIn;

            DataSet ds = BillBoardCharacter.GenerateSkinSpecificDataSet(characterIn.TypeName);
            // Reads into a DataSet already built with the same columns, so the three values arrive
            // typed as bool.
            ds.ReadXml(st, XmlReadMode.ReadSchema);
            DataTable skinSpecificDataTable = ds.Tables[0];
            DataRow dr = skinSpecificDataTable.Rows[0];

            bilboard.noFacingConstraint = (bool)dr["noFacingConstraint"];
            bilboard.facingCameraStraightUp = (bool)dr["facingCameraStraightUp"];
            bilboard.facingCamera = (bool)dr["facingCamera"];
            ds.Dispose();
        }

        public override void SetSkinSpecificData(MemoryStream st)
        {
            SetSkinSpecificData(this, st);
        }

        /// <summary>
        /// Builds the skin layout: a DataSet named after the character type, holding a single
        /// unnamed table with the three bool columns. Both writing and reading of skin data depend
        /// on this exact column set.
        /// </summary>
        static DataSet GenerateSkinSpecificDataSet(string characterTypeName)
        {
            DataSet ds = new DataSet(characterTypeName);
            DataTable skinSpecificDataTable = new DataTable();
            ds.Tables.Add(skinSpecificDataTable);

            skinSpecificDataTable.Columns.Add(new DataColumn("noFacingConstraint", typeof(bool)));
            skinSpecificDataTable.Columns.Add(new DataColumn("facingCameraStraightUp", typeof(bool)));
            skinSpecificDataTable.Columns.Add(new DataColumn("facingCamera", typeof(bool)));

            return ds;
        }

        /// <summary>
        /// Loads the facing flags from an "Animation" DataSet stream into the given animation, not
        /// into the character. The texture-pack outputs are always set to null because this type
        /// carries no texture-pack data.
        /// </summary>
        static void SetSpecialAnimationData(Character characterIn, MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            txUser = null;
            txCharacterGuid = null;
            txMeshGuid = null;

            BillBoardCharacter bilboard = (BillBoardCharacter)characterIn;
            BillBoardCharacterAnimation bilboardAction = (BillBoardCharacterAnimation)boneAction;

            DataSet ds = BillBoardCharacter.GenerateAnimationSepecialDataSet(bilboard.TypeName);
            ds.ReadXml(st, XmlReadMode.ReadSchema);
            DataTable animationSepecialDataTable = ds.Tables["Animation"];
            // Only the first row of the "Animation" table is used; the stream must contain at
            // least one row.
            DataRow dr = (DataRow)animationSepecialDataTable.Rows[0];

            bilboardAction.noFacingConstraint = (bool)dr["noFacingConstraint"];
            bilboardAction.facingCameraStraightUp = (bool)dr["facingCameraStraightUp"];
            bilboardAction.facingCamera = (bool)dr["facingCamera"];
            ds.Dispose();
        }

        /// <summary>
        /// Serializes facing flags in the "Animation" layout, taking the values from the
        /// character's own fields, which the property setters keep in step with the current
        /// animation.
        /// </summary>
        static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
        {
            BillBoardCharacter bilboard = (BillBoardCharacter)characterIn;
            BillBoardCharacterAnimation boneAction = (BillBoardCharacterAnimation)bilboard.boneAction;

            DataSet ds = GenerateAnimationSepecialDataSet(bilboard.TypeName);
            DataTable animationSepecialDataTable = ds.Tables["Animation"];
            DataRow dr = animationSepecialDataTable.NewRow();
            animationSepecialDataTable.Rows.Add(dr);

            dr["noFacingConstraint"] = bilboard.noFacingConstraint;
            dr["facingCameraStraightUp"] = bilboard.facingCameraStraightUp;
            dr["facingCamera"] = bilboard.facingCamera;

            MemoryStream memStream = new MemoryStream();
            ds.WriteXml(memStream, XmlWriteMode.WriteSchema);

            return memStream;
        }

        /// <summary>
        /// Builds the animation layout: the same three bool columns as the skin layout, but in a
        /// table named "Animation", which is how the readers find it.
        /// </summary>
        static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
        {
            DataSet ds = new DataSet(characterTypeName);
            DataTable animationSepecialDataTable = new DataTable("Animation");
            ds.Tables.Add(animationSepecialDataTable);

            animationSepecialDataTable.Columns.Add(new DataColumn("noFacingConstraint", typeof(bool)));
            animationSepecialDataTable.Columns.Add(new DataColumn("facingCameraStraightUp", typeof(bool)));
            animationSepecialDataTable.Columns.Add(new DataColumn("facingCamera", typeof(bool)));

            return ds;
        }

        /// <summary>
        /// Quad size used by CreateVB and by the camera-facing pivot: the quad spans x from 0 to
        /// 2*height and y from -width to width, so with the defaults it is 100 by 100 units.
        /// </summary>
        float width = 50f;
        float height = 50f;

        /// <summary>
        /// Current tint as an ARGB int. -1 is the ARGB value of opaque white, which UpdateVB
        /// compares against to skip redundant material updates.
        /// </summary>
        int color = Color.White.ToArgb();
        int colorAniTexture = Color.White.ToArgb();
        /// <summary>
        /// Alpha of the current tint, 0 to 255; RenderImageSecondPass multiplies the animation
        /// texture alpha by it.
        /// </summary>
        int colorAlpha = 255;
        Texture texture;
        public byte[] textureFileBytes;
        bool brightened;
        Material material;
        
        VertexBuffer vb;

        /// <summary>
        /// Explosion state set by SetExplosion and read in RenderImage; explodeMatrice is an offset
        /// in object space that is applied between the inverse of the object matrix and the object
        /// matrix itself.
        /// </summary>
        public float explodeSpinSpeed;
        public Vector3 explodeSpinDir;
        public Vector3 explodeInfluenceDir;
        public Matrix explodeMatrice;
        public Vector3 explodeInfluenceCenter;

        /// <summary>
        /// Scaled explosion distance; RenderImage only applies explodeMatrice when this is
        /// non-zero.
        /// </summary>
        protected float explosionSize;

        StateBlock savedStateBlock;
        StateBlock pictureDrawStateBlock;

        public BillBoardCharacter()
        {

        }

        /// <summary>
        /// Forwards every argument to the base constructor, then turns off both face-order flags
        /// for cull mode None; the quad is drawn in a single pass.
        /// </summary>
        public BillBoardCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, 
            string characterGroupName, string characterGuid, bool isCharacterIntrinsic, 
            string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, 
            bool isInDesignMode, bool isInModifying)
            : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, 
                isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
        {
            renderBackFaceFirstInNoneCullMode = false;
            renderFrontFaceFirstInNoneCullMode = false;
        }

        /// <summary>
        /// Serializes the flags of the given animation, rather than the character's, in the
        /// "Animation" layout that SetSpecialAnimationData reads. The dataset is disposed after
        /// writing, while the returned stream stays valid.
        /// </summary>
        public System.IO.MemoryStream GetSkinSpecificData(BoneAction boneAction)
        {
            BillBoardCharacterAnimation bilboardAction = (BillBoardCharacterAnimation)boneAction;
            DataSet ds = BillBoardCharacter.GenerateAnimationSepecialDataSet(TypeName);
            DataTable animationSepecialDataTable = ds.Tables["Animation"];
            DataRow dr = animationSepecialDataTable.NewRow();
            animationSepecialDataTable.Rows.Add(dr);

            dr["noFacingConstraint"] = bilboardAction.noFacingConstraint;
            dr["facingCameraStraightUp"] = bilboardAction.facingCameraStraightUp;
            dr["facingCamera"] = bilboardAction.facingCamera;

            MemoryStream memStream = new MemoryStream();
            ds.WriteXml(memStream, XmlWriteMode.WriteSchema);
            ds.Dispose();

            return memStream;
        }

        /// <summary>
        /// Ensures every animation created for this character is a BillBoardCharacterAnimation,
        /// which the casts in the setters, serializers and ApplyBoneAction depend on.
        /// </summary>
        public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
        {
            return new BillBoardCharacterAnimation(this, boneActionType, scale);
        }

        public override MemoryStream GetAnimationSepecialDataSetStream()
        {
            return GetAnimationSepecialDataSetStream(this);
        }

        public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser,
            out string txCharacterGuid, out string txMeshGuid)
        {
            SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
        }

        /// <summary>
        /// Linear search of the registered devices using ==; returns -1 when the device has not
        /// been set up yet.
        /// </summary>
        static int GetDeviceIndex(Device device)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if ((Device)devices[i] == device)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Looks up an entry in a list that runs parallel to devices, by device index. It returns
        /// null when the device is not registered, when the index is past the end of the list, or
        /// when that slot is null.
        /// </summary>
        static object GetStaticDeviceObject(ArrayList objects, Device device)
        {
            int deviceIndex = GetDeviceIndex(device);

            if ((-1 < deviceIndex) && (deviceIndex < objects.Count))
            {
                if (objects[deviceIndex] != null)
                {
                    return objects[deviceIndex];
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the shared effect for the device and registers the device with a Disposing
        /// handler. The index check keeps the handler from being attached twice for the same
        /// device.
        /// </summary>
        static void SetStaticProperties(Device device)
        {
            effectContainer.BuildEffect(device);

            if (-1 == GetDeviceIndex(device))
            {
                devices.Add(device);
                device.Disposing += new EventHandler(device_Disposing);
            }
        }

        /// <summary>
        /// Releases the device's effect and forgets the device, so a later InitializeCharacter on a
        /// new device builds the effect again.
        /// </summary>
        static void device_Disposing(object sender, EventArgs e)
        {
            Device device = (Device)sender;
			effectContainer.DeleteEffect(device);
            devices.Remove(device);
        }

        /// <summary>
        /// Shared effect setup must happen before the base initialization, so that the effect
        /// exists for the device before any rendering.
        /// </summary>
        public override bool InitializeCharacter(Device device)
        {
            if (GetDeviceIndex(device) == -1)
            {
                SetStaticProperties(device);
            }

            return base.InitializeCharacter(device);
        }

        /// <summary>
        /// Copies the facing flags, appearance and explosion state into a new instance, then lets
        /// the base Clone fill in the rest. The Texture is a reference type, so both characters end
        /// up sharing the same texture object.
        /// </summary>
        public override Character Clone()
        {
            BillBoardCharacter newCharacter = new BillBoardCharacter();
            
            newCharacter.noFacingConstraint = noFacingConstraint;
            newCharacter.facingCameraStraightUp = facingCameraStraightUp;
            newCharacter.facingCamera = facingCamera;
            newCharacter.texture = texture;
            newCharacter.color = color;
            newCharacter.brightened = brightened;
            newCharacter.material = material;
            newCharacter.width = width;
            newCharacter.height = height;
            newCharacter.explodeSpinSpeed = explodeSpinSpeed;
            newCharacter.explodeSpinDir = explodeSpinDir;
            newCharacter.explodeInfluenceDir = explodeInfluenceDir;
            newCharacter.explodeMatrice = explodeMatrice;
            newCharacter.explodeInfluenceCenter = explodeInfluenceCenter;
            newCharacter.explosionSize = explosionSize;

            // The base Clone receives the prefilled instance and returns the character to use; the
            // result is cast back to this type.
            newCharacter = (BillBoardCharacter)Clone(newCharacter);
            newCharacter.RestoreDeviceObjects(null, null);
            return newCharacter;
        }

        /// <summary>
        /// Takes the other character's texture reference before the base skin change runs; the
        /// texture is shared, not copied.
        /// </summary>
        public override void ChangeCharacterSkin(Character characterWithNewSkin)
        {
            texture = ((BillBoardCharacter)characterWithNewSkin).texture;

            base.ChangeCharacterSkin(characterWithNewSkin);
        }

		/// <summary>
		/// Only the root frame carries animation textures for this type, matching
		/// RenderImageSecondPass, which asks for the texture by frameRoot.Name.
		/// </summary>
		public override ArrayList GetAnimationTextureHoldingFrames()
		{
			ArrayList frames = new ArrayList();
			frames.Add(frameRoot);

			return frames;
		}

		/// <summary>
		/// Fills vb, which must already exist, with four vertices in triangle-strip order for two
		/// triangles. The event arguments are not used. With width and height at 50, the corners
		/// are (0,50), (100,50), (0,-50) and (100,-50), all facing -Z.
		/// </summary>
		public void CreateVB(object sender, EventArgs e)
		{
			CustomVertex.PositionNormalTextured[] verts = new CustomVertex.PositionNormalTextured[4];
			
			verts[0].SetPosition(new Vector3(-0 * height, width, 0f));
			verts[0].SetNormal(new Vector3(0, 0, -1));
			verts[0].Tu = 0.0f;
			verts[0].Tv = 1.0f;
			verts[1].SetPosition(new Vector3(2 * height, width, 0f));
			verts[1].SetNormal(new Vector3(0, 0, -1));
			verts[1].Tu = 0.0f;
			verts[1].Tv = 0.0f;
			verts[2].SetPosition(new Vector3(-0 * height, -width, 0f));
			verts[2].SetNormal(new Vector3(0, 0, -1));
			verts[2].Tu = 1.0f;
			verts[2].Tv = 1.0f;
			verts[3].SetPosition(new Vector3(2 * height, -width, 0f));
			verts[3].SetNormal(new Vector3(0, 0, -1));
			verts[3].Tu = 1.0f;
			verts[3].Tv = 0.0f;

			// Writes all four vertices from offset 0; RenderImage draws them as a strip of 2
			// primitives from this stream.
			vb.SetData(verts, 0, LockFlags.None);
		}

        /// <summary>
        /// Every bone gets a fixed length of 50, whatever length and width are passed in.
        /// </summary>
        protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
        {
            return 50f;
        }

        /// <summary>
        /// Every frame is marked as a bone frame, so each one is treated as a bone by the base
        /// code.
        /// </summary>
        protected override void CheckIfFrameIsBoneFrame(FrameDerived frame)
        {
            frame.isBoneFrame = true;
        }

		/// <summary>
		/// Updates the tint material and the brightened flag; despite its name, the vertex buffer
		/// is not touched. When the ARGB value is unchanged, only brightened is updated.
		/// </summary>
		public void UpdateVB(System.Drawing.Color colorIn, bool brightened)
		{
            this.brightened = brightened;
            int colorValue = colorIn.ToArgb();
            if (color != colorValue)
            {
                colorValue = colorIn.ToArgb();

                // An ARGB of 0 (fully transparent black) is taken as "no tint": the material goes
                // back to white, the alpha to 255, and color is set to -1, which is opaque white's
                // ARGB, so a later call with white is skipped.
                if (0 == colorValue)
                {
                    colorAlpha = 255;
                    material.Diffuse = Color.White;
                    material.Ambient = material.Diffuse;
                    color = -1;
                    return;
                }

                // For example, ARGB (128,255,0,0) gives colorAlpha 128 and a red diffuse and
                // ambient color.
                colorAlpha = colorIn.A;
                material.Diffuse = colorIn;
                material.Ambient = material.Diffuse;
                color = colorValue;
            }
		}
        /// <summary>
        /// Computes explodeMatrice, an object-space offset for this picture. On initializing, it
        /// also chooses a random spin speed and spin axis and a fallback direction. With
        /// explosionSize 0 and no initializing, only the size is stored, and RenderImage then skips
        /// the offset.
        /// </summary>
        void SetExplosion(bool initializing, float explosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            this.explosionSize = explosionSize;
            if ((explosionSize != 0) || initializing)
            {
				if (initializing)
				{
					// Spin speed is in [0,20) and is multiplied by explosionTime to get the
					// rotation angle in radians.
					explodeSpinSpeed = (float)random.NextDouble() * 20;
					float x = (float)random.NextDouble() - 0.5f;
					float y = (float)random.NextDouble() - 0.5f;
					float z = (float)random.NextDouble() - 0.5f;
					Vector3 dir = new Vector3(x, y, z);
					// Three random components of exactly zero would give a zero vector that cannot
					// be normalized, so +X is used instead.
					if (dir != Vector3.Empty)
					{
						dir.Normalize();
					}
					else
					{
						dir = new Vector3(1, 0, 0);
					}
                    explodeSpinDir = dir;

					x = (float)random.NextDouble() - 0.5f;
					y = (float)random.NextDouble() - 0.5f;
					z = (float)random.NextDouble() - 0.5f;
					dir = new Vector3(x, y, z);
					if (dir != Vector3.Empty)
					{
						dir.Normalize();
					}
					else
					{
						dir = new Vector3(1, 0, 0);
					}
                    explodeInfluenceDir = dir;
				}
                // Expresses the root frame's transform relative to the object matrix; its origin
                // is the picture's center in object space.
                explodeMatrice = frameRoot.CombinedTransformationMatrix * Matrix.Invert(Matrix);
                explodeInfluenceCenter = Vector3.TransformCoordinate(Vector3.Empty, explodeMatrice);
                // When the picture sits away from the object origin, it flies straight outward
                // from it. Only at, or within 0.001 of, the origin does the random direction from
                // initialization apply.
                if (explodeInfluenceCenter.Length() > 0.001f)
                {
                    explodeInfluenceDir = explodeInfluenceCenter;
                    explodeInfluenceDir.Normalize();
                }

                // A negative size leaves explodeMatrice as the relative frame transform computed
                // above; only a positive size builds a displacement.
                if (explosionSize > 0)
                {
                    // For example, a size of 20 with an influence direction of (1,0,0) moves the
                    // picture by (20,0,0) in object space.
                    Matrix explodeTranslation = Matrix.Translation(explosionSize * explodeInfluenceDir);
                    if (isSwirling)
                    {
                        // Rotates about the picture's own center: move the center to the origin,
                        // spin by time times speed, move back, then apply the outward offset.
                        explodeTranslation = Matrix.Translation(-explodeInfluenceCenter) * Matrix.RotationAxis(explodeSpinDir, explosionTime * explodeSpinSpeed) * Matrix.Translation(explodeInfluenceCenter) * explodeTranslation;
                    }
                    
                    if (explosionGravity > 0)
                    {
                        // World down (0,-1,0) expressed in object space, so that gravity pulls
                        // downward in the world even when the object is rotated.
                        Vector3 downDir = Vector3.TransformNormal(new Vector3(0, -1, 0), Matrix.Invert(Matrix));
                        Matrix downMatrix = explodeTranslation * Matrix.Translation(explosionGravity * downTime * downDir);

						// Goes back to world space to compare against the terrain height at that
						// point; the clamp below keeps the picture from sinking under the ground.
						Vector3 position = Vector3.TransformCoordinate(Vector3.Empty, downMatrix * Matrix);
                        float groundHeight = graphicWindow.GroundHeightField(position.X, position.Y, position.Z).height;
                        if (position.Y - groundHeight < 0)
                        {
                            // The added offset is the depth below ground along downDir. With an
                            // object matrix that has no rotation or scale, a position Y of -3 over
                            // a ground height of 0 gives a move of (0,3,0), which lifts the picture
                            // to the ground.
                            downMatrix *= Matrix.Translation((position.Y - groundHeight) * downDir);
                        }
                        explodeMatrice = downMatrix;
                    }
                    else
                    {
                        explodeMatrice = explodeTranslation;
                    }
                }
            }
        }

        /// <summary>
        /// The base explosion runs first, then this picture's offset is scaled by the object
        /// radius; for example, a maximum size of 0.5 with a radius of 40 gives 20 units.
        /// </summary>
        public override void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            base.SetMeshExplodeMatrices(initializing, maxExplosionSize, explosionGravity, explosionTime, downTime, isSwirling);
            float explosionSize = maxExplosionSize * objectRadius;
            SetExplosion(initializing, explosionSize, explosionGravity, explosionTime, downTime, isSwirling);
		}

        /// <summary>
        /// The picture is drawn only on passes where renderSolidMaterials is false. The effect is
        /// fetched lazily, and if the container has no effect for this device yet, nothing is drawn
        /// this frame.
        /// </summary>
        protected override void RenderBegin()
        {
            if (!renderSolidMaterials)
            {
                if (billBoardEffect == null)
                {
                    billBoardEffect = effectContainer.GetEffect(device);
                    billBoardEffectHandle = effectContainer.GetEffectHandle("T", device);
                }

                if (billBoardEffect == null)
                {
                    return;
                }

                RenderImage();

                // The animation's own effect is rendered after the picture, so it draws over it.
                if (boneAction != null)
                {
                    boneAction.RenderEffect();
                }
            }
        }

        /// <summary>
        /// Sets up blending and alpha test, builds the world matrix from the frame, any explosion
        /// offset and the facing mode, sets the shader parameters, and draws the quad. Alpha test
        /// and blending are turned off again on every exit path.
        /// </summary>
        void RenderImage()
        {
            device.RenderState.AlphaBlendEnable = true;
			// Brightened pictures blend additively (source alpha, one), which lightens what is
			// behind them; otherwise standard alpha blending is used.
			if (brightened)
			{
				device.RenderState.SourceBlend = Blend.SourceAlpha;
				device.RenderState.DestinationBlend = Blend.One;
			}
			else
			{
				device.RenderState.SourceBlend = Blend.SourceAlpha;
				device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
			}

            // When the device supports it, pixels with alpha below 8 out of 255 are discarded, so
            // nearly clear texels do not write depth.
            if (device.DeviceCaps.AlphaCompareCaps.SupportsGreaterEqual)
            {
                device.RenderState.AlphaTestEnable = true;
                device.RenderState.ReferenceAlpha = 0x8;
                device.RenderState.AlphaFunction = Compare.GreaterEqual;
            }

			Matrix matrice;

			device.SetStreamSource(0, vb, 0);
			device.VertexFormat = CustomVertex.PositionNormalTextured.Format;
			device.SetTexture(0, texture);

            // The first child of the root carries the picture's transform when one exists; a root
            // without children is used directly.
            FrameDerived frame;
            if (frameRoot.FrameFirstChild != null)
            {
                frame = (FrameDerived)frameRoot.FrameFirstChild;
            }
            else
            {
                frame = frameRoot;
            }
            
			if (explosionSize != 0)
            {
                // Moves into object space, applies the explosion offset there, and returns to
                // world space.
                matrice = frame.CombinedTransformationMatrix * Matrix.Invert(Matrix) * explodeMatrice * Matrix;
            }
            else
            {
                matrice = frame.CombinedTransformationMatrix;
            }
            
			// Facing changes only the 3x3 rotation part of the matrix and keeps each row's length,
			// so scale survives. The first branch keeps the picture upright; the second, taken
			// whenever the constraint is on and straight-up facing is off, turns it to the full
			// view direction.
			if (noFacingConstraint == false)
            {
                if (facingCameraStraightUp)
                {
                    Vector3 look = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
                    look.Normalize();
                    // A camera looking straight up or down has no horizontal direction to face, so
                    // the frame orientation is kept.
                    if ((look.X != 0) || (look.Z != 0))
                    {
                        Vector3 r, f, u;
                        // By the vector triple product, up x (look x up) equals look minus its Y
                        // part, that is, the view direction flattened onto the XZ plane.
                        r = Vector3.Cross(new Vector3(0, 1, 0), Vector3.Cross(look, new Vector3(0, 1, 0)));
                        // f is perpendicular to both the flattened view and the picture's current
                        // X axis; it is zero when the two are parallel, and then no basis can be
                        // built.
                        f = Vector3.Cross(r, Vector3.TransformNormal(new Vector3(1, 0, 0), matrice));

                        if (f != Vector3.Empty)
                        {
                            u = Vector3.Cross(f, r);
                            u.Normalize();
                            f.Normalize();
                            r.Normalize();

                            // Lengths of the three rows before the rewrite; for example, a uniform
                            // scale of 2 gives 2 for each, and the new unit axes are multiplied by
                            // these.
                            float rScale = (float)Math.Sqrt(matrice.M11 * matrice.M11 + matrice.M12 * matrice.M12 + matrice.M13 * matrice.M13);
                            float uScale = (float)Math.Sqrt(matrice.M21 * matrice.M21 + matrice.M22 * matrice.M22 + matrice.M23 * matrice.M23);
                            float fScale = (float)Math.Sqrt(matrice.M31 * matrice.M31 + matrice.M32 * matrice.M32 + matrice.M33 * matrice.M33);

                            matrice.M11 = u.X * rScale;
                            matrice.M12 = u.Y * rScale;
                            matrice.M13 = u.Z * rScale;

                            matrice.M21 = f.X * uScale;
                            matrice.M22 = f.Y * uScale;
                            matrice.M23 = f.Z * uScale;

                            matrice.M31 = r.X * fScale;
                            matrice.M32 = r.Y * fScale;
                            matrice.M33 = r.Z * fScale;
                        }
                    }
                }
                else
                {
                    // Full facing: the view direction itself becomes an axis, so the quad also
                    // tilts to follow a camera looking up or down.
                    Vector3 look = graphicWindow.vEyeLookAtPt - graphicWindow.vEyePt;
                    look.Normalize();
                    Vector3 u, f;
                    u = look;
                    f = Vector3.Cross(u, Vector3.TransformNormal(new Vector3(1, 0, 0), matrice));

                    if (f != Vector3.Empty)
                    {
                        // (height,0,0) is the middle of the quad, whose x runs from 0 to 2*height;
                        // it is recorded so the quad turns about its center rather than about its
                        // edge.
                        Vector3 oldPosition = Vector3.TransformCoordinate(new Vector3(height, 0, 0), matrice);
                        Vector3 r = Vector3.Cross(f, u);

                        r.Normalize();
                        f.Normalize();
                        u.Normalize();

                        float rScale = (float)Math.Sqrt(matrice.M11 * matrice.M11 + matrice.M12 * matrice.M12 + matrice.M13 * matrice.M13);
                        float uScale = (float)Math.Sqrt(matrice.M21 * matrice.M21 + matrice.M22 * matrice.M22 + matrice.M23 * matrice.M23);
                        float fScale = (float)Math.Sqrt(matrice.M31 * matrice.M31 + matrice.M32 * matrice.M32 + matrice.M33 * matrice.M33);

                        matrice.M11 = r.X * rScale;
                        matrice.M12 = r.Y * rScale;
                        matrice.M13 = r.Z * rScale;

                        matrice.M21 = f.X * uScale;
                        matrice.M22 = f.Y * uScale;
                        matrice.M23 = f.Z * uScale;

                        matrice.M31 = u.X * fScale;
                        matrice.M32 = u.Y * fScale;
                        matrice.M33 = u.Z * fScale;

                        // With height 50, the pivot is x=50. Its world position before and after
                        // the rewrite is compared, and the difference is added as a translation so
                        // the center stays in place.
                        Vector3 position = Vector3.TransformCoordinate(new Vector3(height, 0, 0), matrice);
                        Vector3 offset = oldPosition - position;
                        matrice = matrice * Matrix.Translation(offset);
                    }
                }
            }

            Effect effect = billBoardEffect;

            Vector3 lightDir0;
            Vector3 lightDir1;
            // Light directions are negated below because the shader takes the direction toward the
            // light. With lighting off, both are zero vectors.
            if (lightingEnabled)
            {
                lightDir0 = device.Lights[0].Direction;
                lightDir0.Normalize();
                lightDir1 = device.Lights[1].Direction;
                lightDir1.Normalize();
            }
            else
            {
                lightDir0 = Vector3.Empty;
                lightDir1 = Vector3.Empty;
            }

            // Any failure while setting parameters throws away the cached effect, asks the
            // container to rebuild it, restores the alpha states and skips drawing for this frame.
            try
            {
                effect.SetValue("World", matrice);
                effect.SetValue("ViewProj", graphicWindow.matView * graphicWindow.matProj);
                effect.SetValue("IsForAnimtionTexture", false);
                effect.SetValue("LightingEnabled", lightingEnabled);
                effect.SetValue("LightDir0", new Vector4(-lightDir0.X, -lightDir0.Y, -lightDir0.Z, 0));
                effect.SetValue("LightDir1", new Vector4(-lightDir1.X, -lightDir1.Y, -lightDir1.Z, 0));
                effect.SetValue("LightColor0", new Vector4((float)device.Lights[0].DiffuseColor.Red, (float)device.Lights[0].DiffuseColor.Green, (float)device.Lights[0].DiffuseColor.Blue, 1));
                effect.SetValue("LightColor1", new Vector4((float)device.Lights[1].DiffuseColor.Red, (float)device.Lights[1].DiffuseColor.Green, (float)device.Lights[1].DiffuseColor.Blue, 1));

                // In transparent mode, the texture is removed and a selection-dependent material
                // is used with no ambient term, so the quad shows as a flat tinted shape.
                if (drawInTransparent)
                {
                    device.SetTexture(0, null);
                    Material material;
                    if (isSelectedForAnimationDesign)
                    {
                        material = transParentMaterialSelected;
                    }
                    else
                    {
                        material = transparentMaterialUnselected;
                    }
                    effect.SetValue("DiffuseColor", new Vector4(material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));

                    effect.SetValue("AmbientColor", new Vector4(0, 0, 0, 0));
                }
                else
                {
                    device.SetTexture(0, texture);
                    // The material's ambient is scaled by the device ambient render state; for
                    // example, a gray of 128 gives a factor of about 0.502 on each channel.
                    Color ambient = device.RenderState.Ambient;
                    ColorValue lightAmbient = new ColorValue(ambient.R / 255f, ambient.G / 255f, ambient.B / 255f);
                    effect.SetValue("AmbientColor", new Vector4(material.AmbientColor.Red * lightAmbient.Red, material.AmbientColor.Green * lightAmbient.Green, material.AmbientColor.Blue * lightAmbient.Blue, material.AmbientColor.Alpha));

                    effect.SetValue("DiffuseColor", new Vector4(material.DiffuseColor.Red, material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));
                }
            }
            catch
            {
                billBoardEffect = null;
                effectContainer.BuildEffect(device);

                device.RenderState.AlphaTestEnable = false;
                device.RenderState.AlphaBlendEnable = false;

                return;
            }
            // The effect stays open between Begin and End across both passes; the second pass
            // reuses the same passes and the same parameter state.
            effect.Technique = billBoardEffectHandle;
            int numPasses = effect.Begin(0);
            for (int pass = 0; pass < numPasses; pass++)
            {
                effect.Pass(pass);
                // Four vertices in a strip make two triangles, which is the whole quad from
                // CreateVB.
                device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
            }

            // End is called only when the second pass succeeded; after a failure, the cached
            // effect is dropped and rebuilt instead, and RenderBegin fetches it again on the next
            // frame.
            if (RenderImageSecondPass(effect, numPasses))
            {
                effect.End();
            }
            else
            {
                billBoardEffect = null;
                effectContainer.BuildEffect(device);
            }
            
            device.RenderState.AlphaTestEnable = false;
            device.RenderState.AlphaBlendEnable = false;
		}

        /// <summary>
        /// Draws the animation texture over the picture when the current animation provides one for
        /// this frame. It returns false only when setting parameters or drawing throws; having no
        /// animation or no texture counts as success.
        /// </summary>
        bool RenderImageSecondPass(Effect effect, int numPasses)
        {
            if ((boneAction != null) && (boneAction.textureAnimationObject != null))
			{
				bool addiditve;
                bool notTransparent;
                float aniTextureAlpha;
				Texture animationTexture;

                // Looked up by mesh GUID, root frame name and the current animation texture
                // position; a false return means nothing is overlaid.
                if (boneAction.textureAnimationObject.GetTextureAnimation(meshGUID, frameRoot.Name, animationTexturePos, out animationTexture, 
					out addiditve, out notTransparent, out aniTextureAlpha))
				{
                    device.RenderState.AlphaBlendEnable = true;
					if (addiditve)
					{
						device.RenderState.SourceBlend = Blend.SourceAlpha;
						device.RenderState.DestinationBlend = Blend.One;
					}
					else
					{
						device.RenderState.SourceBlend = Blend.SourceAlpha;
						device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
					}

                    Material animationTextureMaterial = new Material();
					// The animation alpha is scaled by the tint alpha and rounded, then capped at
					// 255; for example, 0.5 with a colorAlpha of 255 gives int(128.0), which is
					// 128.
					animationTextureMaterial.Diffuse = Color.FromArgb(Math.Min((int)(aniTextureAlpha * colorAlpha + 0.5f), 255), Color.White);
					device.SetTexture(0, animationTexture);

                    try
                    {
                        // An opaque overlay gets black ambient and the second light turned off, so
                        // it is lit only by light 0; otherwise a white ambient keeps it bright.
                        if (notTransparent)
						{
							animationTextureMaterial.Ambient = Color.Black;
							effect.SetValue("LightDir1", new Vector4(0, 0, 0, 0));
						}
						else
						{
							animationTextureMaterial.Ambient = Color.White;
						}

                        // Switches the shader into overlay mode for these passes; RenderImage sets
                        // it back to false at the start of each frame.
                        effect.SetValue("IsForAnimtionTexture", true);
                        effect.SetValue("DiffuseColor", new Vector4(animationTextureMaterial.DiffuseColor.Red, animationTextureMaterial.DiffuseColor.Green, animationTextureMaterial.DiffuseColor.Blue, animationTextureMaterial.DiffuseColor.Alpha));
                        Color ambient = device.RenderState.Ambient;
                        ColorValue lightAmbient = new ColorValue(ambient.R / 255f, ambient.G / 255f, ambient.B / 255f);
                        effect.SetValue("AmbientColor", new Vector4(animationTextureMaterial.AmbientColor.Red * lightAmbient.Red, 
                            animationTextureMaterial.AmbientColor.Green * lightAmbient.Green, animationTextureMaterial.AmbientColor.Blue * lightAmbient.Blue, animationTextureMaterial.AmbientColor.Alpha));

                        for (int pass = 0; pass < numPasses; pass++)
                        {
                            effect.Pass(pass);
                            device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                        }
                    }
                    catch
                    {
                        // After returning false, the caller skips effect.End and rebuilds the
                        // effect.
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This type draws no glow: the method returns at once in transparent mode, and otherwise
        /// it does nothing either.
        /// </summary>
        public override void DrawGlow(Microsoft.DirectX.Direct3D.Material glowMaterial, float glowSize, bool isGlowBright)
        {
            if (drawInTransparent)
            {
                return;
            }
        }

        /// <summary>
        /// Highlighting is drawn as cube outline lines in the given color at alpha 150, rather than
        /// as a glow.
        /// </summary>
        public override void DrawHighlitedGlow(System.Drawing.Color highlightedColor)
        {
			int argb = Color.FromArgb(150, highlightedColor).ToArgb();
			DrawObjectCubicLines(argb, this);
		}

		/// <summary>
		/// After the base applies the animation, its three flags are copied onto the character
		/// through the property setters, which also write them into the current animation when one
		/// is set.
		/// </summary>
		public override void ApplyBoneAction(BoneAction boneAction)
		{
			base.ApplyBoneAction(boneAction);

			BillBoardCharacterAnimation bilboardAction = (BillBoardCharacterAnimation)boneAction;
            NoFacingConstraint = bilboardAction.noFacingConstraint;

            FacingCameraStraightUp = bilboardAction.facingCameraStraightUp;

            FacingCamera = bilboardAction.facingCamera;
		}

        /// <summary>
        /// The vertex buffer is always released. Clone and ChangeCharacterSkin share the Texture
        /// reference between characters, and this early return leaves the texture alive, and the
        /// base Dispose not run, while FindSameGenericTypeCharacter reports another matching
        /// character.
        /// </summary>
        public override void Dispose()
        {
            if (vb != null)
            {
				vb.Dispose();
				vb = null;
            }

            if (graphicWindow.FindSameGenericTypeCharacter(characterID, meshID, meshPaletteEntriesModifier, this) != null)
            {
                return;
            }

            // A character used for skin changing does not own its texture, so the texture is left
            // alone; for any other character it is disposed and cleared.
            if (!isSkinChangingCharacter)
            {
				if (texture != null)
				{
					texture.Dispose();
					texture = null;
				}
            }

            // The base cleanup runs last, after this type's device resources have been handled.
            base.Dispose();
        }
    }
}
