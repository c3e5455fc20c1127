/*
 * Draws a flat 100 x 100 floor for a 3D design window, either as a textured mesh through a shader
 * effect or as a line grid, and reports where the camera's look-at point falls on that grid. The
 * device, world scale, line drawer, camera matrices and texture containers all come from the
 * shared graphic window, so changes made here (scale especially) affect the whole window. The
 * constructor sets defaults, InitializeDeviceObjects must run before textured drawing (it builds
 * the buffers and loads the effect), and Render then chooses mesh or grid each frame. SetTexture
 * runs a modal dialog whose nested form edits the floor live and undoes those edits on cancel. The
 * file also holds a check that compares registry values with the contents of a serialized file
 * through a character substitution.
 */
namespace LanlaNor.AnimationDesign
{
    using Microsoft.DirectX;
    using Microsoft.DirectX.Direct3D;
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Windows.Forms;

    public partial class Floor
    {
        public bool textureInitialized;
        /// <summary>
        /// Character and mesh ids of the chosen texture; -1 means none. Set by OnTextureSelected,
        /// reset to -1 by the dialog's reset button and restored by SetTexture on cancel.
        /// </summary>
        public int textureCharacterID;
        public int textureMeshID;
        public bool textureHasAlpha;
        /// <summary>
        /// Source of the device, the world scale, the line drawer, the view and projection matrices
        /// and the texture container list.
        /// </summary>
        private BaseGraphicWindow graphicWindow;
        private FloorTextureSelectionFormDerived setTextureForm;
        /// <summary>
        /// Alpha used at construction and by the dialog's opacity reset (128, about half opaque).
        /// </summary>
        private int defaultAlphaValue;
        /// <summary>
        /// Alpha 0-255 shared by the material's diffuse colour and the grid lines; Color.FromArgb
        /// throws for values outside that range.
        /// </summary>
        public int alphaValue;
        public bool Visible;
        public TextureContainerCharacter.TexturePack texturePack;
        private Material material;
        public Color wireColorOriginal;
        public bool drawInWireFrame;
        public bool isNormalMap;
        /// <summary>
        /// Grid intervals per side for the wire frame; 100 intervals give 101 lines in each
        /// direction.
        /// </summary>
        private int numIntervals;
        /// <summary>
        /// Tiles per side of the textured mesh. Every vertex and index count derives from it, so
        /// CreateVertexBuffers must run after it changes.
        /// </summary>
        public int tile;
        /// <summary>
        /// Shared-corner grid of (tile+1)^2 vertices drawn through ib; used when isNormalMap is
        /// false.
        /// </summary>
        private VertexBuffer vb;
        private IndexBuffer ib;
        private CustomVertex.PositionNormalTextured[] verts;
        /// <summary>
        /// Kept as short, so vertex indices must stay below 32768, which limits tile to 180 (181 x
        /// 181 = 32761 vertices).
        /// </summary>
        private short[] indices;
        /// <summary>
        /// Unindexed triangle list with six vertices per tile, each tile carrying its own corners;
        /// used when isNormalMap is true.
        /// </summary>
        private VertexBuffer vb2;
        private CustomVertex.PositionNormalTextured[] verts2;
        private Size meshSize;
        private int numRows;
        private int numColumns;
        private Effect effect;
        private EffectHandle effectHandle;
        /// <summary>
        /// Pack picked during the current dialog session, and whether the lookup created a new
        /// container or a new pack for it; lets a later pick or a cancel discard exactly what was
        /// created.
        /// </summary>
        private TextureContainerCharacter.TexturePack txPackNew;
        private bool isNewTxContainer;
        private bool isNewTxPack;

        /// <summary>
        /// Read from the window on every use, so it always reflects the window's current default
        /// device.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Device device
        {
            get
            {
                return graphicWindow.DefaultDevice;
            }
        }

        /// <summary>
        /// Not stored here: reads and writes the window's VolumeScale, so setting it rescales the
        /// whole window, not just the floor.
        /// </summary>
        public float scale
        {
            get
            {
                return this.graphicWindow.VolumeScale;
            }
            set
            {
                this.graphicWindow.VolumeScale = value;
            }
        }

        private Line line
        {
            get
            {
                return this.graphicWindow.line_WD1;
            }
        }

        /// <summary>
        /// A 100 x 100 floor at the origin: a grid of 100 intervals, or 10 x 10 texture tiles.
        /// </summary>
        public Floor(BaseGraphicWindow graphicWindow)
        {
            this.graphicWindow = graphicWindow;
            this.Visible = true;
            this.meshSize = new Size(100, 100);
            this.numIntervals = 100;
            this.tile = 10;
            this.isNormalMap = true;
            this.textureCharacterID = -1;
            this.textureMeshID = -1;
            this.wireColorOriginal = Color.Gray;
            this.defaultAlphaValue = 128;
            this.material = new Material();
            this.material.Ambient = Color.White;
            // Sets alphaValue and the material's diffuse alpha together so both start at 128.
            this.SetMaterialTransparency(this.defaultAlphaValue);
        }

        /// <summary>
        /// Hooks device events, builds the buffers and loads the effect; textured drawing needs all
        /// of these, and Render falls back to the grid while the effect is missing.
        /// </summary>
        public void InitializeDeviceObjects(Microsoft.DirectX.Direct3D.Device device)
        {
            if (device != (Device)null)
            {
                // When the device is disposed, InvalidateDeviceObjects releases the effect.
                device.Disposing += new EventHandler(this.InvalidateDeviceObjects);
                // A reset calls RestoreDeviceObjects, which has an empty body.
                device.DeviceReset += new EventHandler(this.RestoreDeviceObjects);
            }
            // Builds buffers on the window's DefaultDevice through the device property, not on the
            // parameter.
            this.CreateVertexBuffers();
            // Any failure to load the file or find the technique is swallowed and leaves effect
            // null (or without a handle), so Render draws the grid instead.
            try
            {
                this.effect = Effect.FromFile(device, Application.StartupPath + @"\Media\Character\Effects\DesignFloor.fx", (Microsoft.DirectX.Direct3D.Include)null, ShaderFlags.None, (EffectPool)null);
                // The .fx file must define a technique named "T".
                this.effectHandle = this.effect.GetTechnique("T");
            }
            catch
            { }
            this.RestoreDeviceObjects(device, null);
        }

        /// <summary>
        /// Releases the old buffers and rebuilds all three from the current tile and mesh size.
        /// GetIndices must run before the index buffer is created, because the buffer length is
        /// taken from the indices array. With tile = 10: 121 shared vertices, 600 indices, 600
        /// per-tile vertices. Any exception is swallowed, so a failure part-way leaves later
        /// buffers unbuilt.
        /// </summary>
        private void CreateVertexBuffers()
        {
            try
            {
                if (this.vb != (VertexBuffer)null)
                {
                    this.vb.Dispose();
                }
                if (this.vb2 != (VertexBuffer)null)
                {
                    this.vb2.Dispose();
                }
                if (this.ib != (IndexBuffer)null)
                {
                    this.ib.Dispose();
                }
                this.verts = new CustomVertex.PositionNormalTextured[(this.tile + 1) * (this.tile + 1)];
                this.vb = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), this.verts.Length, this.device, Usage.Dynamic | Usage.WriteOnly, CustomVertex.PositionNormalTextured.Format, Pool.Default);
                // The Created handler refills the buffer whenever the device recreates it; the
                // direct call fills it now.
                this.vb.Created += new EventHandler(this.OnVertexBufferCreate);
                this.OnVertexBufferCreate(this.vb, null);
                this.GetIndices();
                this.ib = new IndexBuffer(typeof(short), this.indices.Length, this.device, Usage.Dynamic | Usage.WriteOnly, Pool.Default);
                this.ib.Created += new EventHandler(this.OnIndexBufferCreate);
                this.OnIndexBufferCreate(this.ib, null);
                this.verts2 = new CustomVertex.PositionNormalTextured[(this.tile * this.tile) * 2 * 3];
                this.vb2 = new VertexBuffer(typeof(CustomVertex.PositionNormalTextured), this.verts2.Length, this.device, Usage.Dynamic | Usage.WriteOnly, CustomVertex.PositionNormalTextured.Format, Pool.Default);
                this.vb2.Created += new EventHandler(this.OnVertexBufferCreate2);
                this.OnVertexBufferCreate2(this.vb2, null);
            }
            catch
            { }
        }

        /// <summary>
        /// Two triangles per tile cell (row i, column j), with row stride tile+1: top-left,
        /// bottom-right, bottom-left, then top-left, top-right, bottom-right. With tile = 10 the
        /// first cell gives 0, 12, 11, 0, 1, 12, and each cell adds 6 entries, so 100 cells give
        /// 600.
        /// </summary>
        private void GetIndices()
        {
            this.indices = new short[(this.tile * this.tile) * 2 * 3];
            int num = 0;
            for (int i = 0; i < this.tile; i++)
            {
                for (int j = 0; j < this.tile; j++)
                {
                    this.indices[num] = (short)((i * (this.tile + 1)) + j);
                    this.indices[num + 1] = (short)(((i + 1) * (this.tile + 1)) + (j + 1));
                    this.indices[num + 2] = (short)(((i + 1) * (this.tile + 1)) + j);
                    this.indices[num + 3] = (short)((i * (this.tile + 1)) + j);
                    this.indices[num + 4] = (short)((i * (this.tile + 1)) + (j + 1));
                    this.indices[num + 5] = (short)(((i + 1) * (this.tile + 1)) + (j + 1));
                    num += 6;
                }
            }
        }

        /// <summary>
        /// Same two-triangle pattern, sized from numColumns x numRows and using numColumns + 1 as
        /// the row stride.
        /// </summary>
        private void GetIndices_1()
        {
            this.indices = new short[(this.numColumns * this.numRows) * 2 * 3];
            int num = 0;
            for (int i = 0; i < this.numColumns; i++)
            {
                for (int j = 0; j < this.numRows; j++)
                {
                    this.indices[num] = (short)((i * (this.numColumns + 1)) + j);
                    this.indices[num + 1] = (short)(((i + 1) * (this.numColumns + 1)) + (j + 1));
                    this.indices[num + 2] = (short)(((i + 1) * (this.numColumns + 1)) + j);
                    this.indices[num + 3] = (short)((i * (this.numColumns + 1)) + j);
                    this.indices[num + 4] = (short)((i * (this.numColumns + 1)) + (j + 1));
                    this.indices[num + 5] = (short)(((i + 1) * (this.numColumns + 1)) + (j + 1));
                    num += 6;
                }
            }
        }

        /// <summary>
        /// Uploads the indices array built by GetIndices; Discard replaces the whole buffer
        /// contents.
        /// </summary>
        private void OnIndexBufferCreate(object sender, EventArgs e)
        {
            IndexBuffer buffer = (IndexBuffer)sender;
            buffer.SetData(this.indices, 0, LockFlags.Discard);
        }

        /// <summary>
        /// Lays out (tile+1)^2 vertices row by row from the corner (-W/2, 0, +H/2), stepping +X per
        /// column and -Z per row. With a 100 x 100 mesh and tile = 10 the step is 10, so vertex 0
        /// is at (-50, 0, 50) and vertex 12 at (-40, 0, 40).
        /// </summary>
        private void OnVertexBufferCreate(object sender, EventArgs e)
        {
            VertexBuffer buffer = (VertexBuffer)sender;
            // Width / 2 is integer division before negation and conversion, so an odd size would
            // lose the half unit.
            Vector3 vector = new Vector3(-(this.meshSize.Width / 2), 0f, (float)(this.meshSize.Height / 2));
            float num3 = ((float)this.meshSize.Width) / ((float)this.tile);
            float num4 = ((float)this.meshSize.Height) / ((float)this.tile);
            int num5 = 0;
            for (int i = 0; i < (this.tile + 1); i++)
            {
                for (int j = 0; j < (this.tile + 1); j++)
                {
                    this.verts[num5].SetPosition(new Vector3(vector.X + (num3 * j), 0f, vector.Z - (num4 * i)));
                    this.verts[num5].SetNormal(new Vector3(0f, 1f, 0f));
                    // UVs alternate 0 and 1 by row and column parity. Neighbouring tiles share
                    // corners, so the texture runs 0 to 1 in one tile and 1 to 0 in the next and
                    // appears mirrored in alternate tiles.
                    if ((i % 2) == 0)
                    {
                        this.verts[num5].Tv = 0f;
                    }
                    else
                    {
                        this.verts[num5].Tv = 1f;
                    }
                    if ((j % 2) == 0)
                    {
                        this.verts[num5].Tu = 0f;
                    }
                    else
                    {
                        this.verts[num5].Tu = 1f;
                    }
                    num5++;
                }
            }
            buffer.SetData(this.verts, 0, LockFlags.None);
        }

        /// <summary>
        /// Writes six vertices per tile in the same winding as GetIndices, but with each tile's own
        /// corners so every tile maps UV (0,0) at its top-left to (1,1) at its bottom-right without
        /// mirroring. Tile (i, j) starts at index (i*tile + j)*6.
        /// </summary>
        private void OnVertexBufferCreate2(object sender, EventArgs e)
        {
            VertexBuffer buffer = (VertexBuffer)sender;
            Vector3 vector = new Vector3(-(this.meshSize.Width / 2), 0f, (float)(this.meshSize.Height / 2));
            float num3 = ((float)this.meshSize.Width) / ((float)this.tile);
            float num4 = ((float)this.meshSize.Height) / ((float)this.tile);
            int num5 = 0;
            try
            {
                for (int i = 0; i < this.tile; i++)
                {
                    for (int j = 0; j < this.tile; j++)
                    {
                        Vector3 vector2 = new Vector3(vector.X + (num3 * j), 0f, vector.Z - (num4 * i));
                        int index = num5++;
                        this.verts2[index] = new CustomVertex.PositionNormalTextured();
                        this.verts2[index].SetPosition(new Vector3(0f, 0f, 0f) + vector2);
                        this.verts2[index].SetNormal(new Vector3(0f, 1f, 0f));
                        this.verts2[index].Tu = 0f;
                        this.verts2[index].Tv = 0f;
                        index = num5++;
                        this.verts2[index] = new CustomVertex.PositionNormalTextured();
                        this.verts2[index].SetPosition(new Vector3(num3, 0f, -num4) + vector2);
                        this.verts2[index].SetNormal(new Vector3(0f, 1f, 0f));
                        this.verts2[index].Tu = 1f;
                        this.verts2[index].Tv = 1f;
                        index = num5++;
                        this.verts2[index] = new CustomVertex.PositionNormalTextured();
                        this.verts2[index].SetPosition(new Vector3(0f, 0f, -num4) + vector2);
                        this.verts2[index].SetNormal(new Vector3(0f, 1f, 0f));
                        this.verts2[index].Tu = 0f;
                        this.verts2[index].Tv = 1f;
                        index = num5++;
                        this.verts2[index] = new CustomVertex.PositionNormalTextured();
                        this.verts2[index].SetPosition(new Vector3(0f, 0f, 0f) + vector2);
                        this.verts2[index].SetNormal(new Vector3(0f, 1f, 0f));
                        this.verts2[index].Tu = 0f;
                        this.verts2[index].Tv = 0f;
                        index = num5++;
                        this.verts2[index] = new CustomVertex.PositionNormalTextured();
                        this.verts2[index].SetPosition(new Vector3(num3, 0f, 0f) + vector2);
                        this.verts2[index].SetNormal(new Vector3(0f, 1f, 0f));
                        this.verts2[index].Tu = 1f;
                        this.verts2[index].Tv = 0f;
                        index = num5++;
                        this.verts2[index] = new CustomVertex.PositionNormalTextured();
                        this.verts2[index].SetPosition(new Vector3(num3, 0f, -num4) + vector2);
                        this.verts2[index].SetNormal(new Vector3(0f, 1f, 0f));
                        this.verts2[index].Tu = 1f;
                        this.verts2[index].Tv = 1f;
                    }
                }
            }
            catch
            { }
            buffer.SetData(this.verts2, 0, LockFlags.None);
        }

        /// <summary>
        /// Has no body, so a device reset does nothing here beyond what the buffers' Created
        /// handlers do.
        /// </summary>
        private void RestoreDeviceObjects(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Takes alpha 0-255 and keeps the field and the material diffuse alpha in step; RenderMesh
        /// passes that diffuse colour to the shader as DiffuseIn, and the grid uses the field.
        /// </summary>
        public void SetMaterialTransparency(int alphaValue)
        {
            this.alphaValue = alphaValue;
            this.material.Diffuse = Color.FromArgb(alphaValue, Color.White);
        }

        /// <summary>
        /// Convenience form for callers that do not need the look-at outputs; they are computed and
        /// discarded.
        /// </summary>
        public void Render(bool canRenderCenterLine)
        {
            Vector3 vector;
            int num;
            int num2;
            double num3;
            double num4;
            this.Render(canRenderCenterLine, out vector, out num, out num2, out num3, out num4);
        }

        /// <summary>
        /// Draws the textured floor, or the grid when it has no texture (or wire frame is asked
        /// for). Gives back the floor point under the look-at point, the grid column and row
        /// nearest to it and the grid intervals along X and Z.
        /// </summary>
        public void Render(bool canRenderCenterLine, out Vector3 lookAtPtOnFloor, out int column, out int row, out double intervalX, out double intervalZ)
        {
            // Scaled floor extent in world units; with scale 1 this is 100, so each interval is 1.
            float width = this.scale * this.meshSize.Width;
            float height = this.scale * this.meshSize.Height;
            intervalX = width / this.numIntervals;
            intervalZ = height / this.numIntervals;
            lookAtPtOnFloor = new Vector3(this.graphicWindow.vEyeLookAtPt.X, 0f, this.graphicWindow.vEyeLookAtPt.Z);
            // Column counts from the left edge (x = -W/2) and row from the far edge (z = +H/2).
            // Example with scale 1 and a look-at point at (3.4, _, -7.6): column = round(53.4 / 1)
            // = 53, row = round((50 + 7.6) / 1) = 58.
            column = (int)Math.Round((lookAtPtOnFloor.X + width / 2f) / intervalX);
            row = (int)Math.Round((height / 2f - lookAtPtOnFloor.Z) / intervalZ);
            // The outputs are set before this check, so callers get them even while the floor is
            // hidden.
            if (!this.Visible)
            {
                return;
            }
            // The grid is used when wire frame is asked for, when no texture pack is set, or when
            // the effect failed to load or was released by Dispose.
            if (this.drawInWireFrame || this.texturePack == null || this.effect == null)
            {
                this.RenderInWireFrame();
            }
            else
            {
                this.RenderMesh();
            }
        }

        /// <summary>
        /// Binds one of the two vertex layouts according to isNormalMap, fills the effect's
        /// matrices, lights, material colours and texture, and draws with technique "T". The
        /// texture is null when the pack has been disposed.
        /// </summary>
        private void RenderMesh()
        {
            Texture normalTexture = null;
            if ((this.texturePack != null) && !this.texturePack.disposed)
            {
                normalTexture = this.texturePack.GetNormalTexture();
            }
            this.device.VertexFormat = CustomVertex.PositionNormalTextured.Format;
            this.device.Material = this.material;
            if (this.isNormalMap)
            {
                this.device.SetStreamSource(0, this.vb2, 0);
            }
            else
            {
                this.device.SetStreamSource(0, this.vb, 0);
                this.device.Indices = this.ib;
            }
            // Scale goes into both the fixed-function world transform and the shader's World
            // parameter.
            this.device.Transform.World = Matrix.Scaling(this.scale, this.scale, this.scale);
            this.effect.SetValue("World", Matrix.Scaling(this.scale, this.scale, this.scale));
            this.effect.SetValue("ViewProj", this.graphicWindow.matView * this.graphicWindow.matProj);
            // Reads device lights 0 and 1, so both must be set on the device. Directions are
            // negated so the shader receives a vector pointing toward the light.
            Vector3 direction = this.device.Lights[0].Direction;
            direction.Normalize();
            this.effect.SetValue("LightDir0", new Vector4(-direction.X, -direction.Y, -direction.Z, 1f));
            this.effect.SetValue("LightColor0", new Vector4(this.device.Lights[0].DiffuseColor.Red, this.device.Lights[0].DiffuseColor.Green, this.device.Lights[0].DiffuseColor.Blue, this.device.Lights[0].DiffuseColor.Alpha));
            Vector3 vector2 = this.device.Lights[1].Direction;
            vector2.Normalize();
            this.effect.SetValue("LightDir1", new Vector4(-vector2.X, -vector2.Y, -vector2.Z, 1f));
            this.effect.SetValue("LightColor1", new Vector4(this.device.Lights[1].DiffuseColor.Red, this.device.Lights[1].DiffuseColor.Green, this.device.Lights[1].DiffuseColor.Blue, this.device.Lights[1].DiffuseColor.Alpha));
            this.effect.SetValue("DiffuseIn", new Vector4(this.material.DiffuseColor.Red, this.material.DiffuseColor.Green, this.material.DiffuseColor.Blue, this.material.DiffuseColor.Alpha));
            // The device ambient render state comes as 0-255 bytes and is converted to 0-1 before
            // being multiplied by the material ambient; since the material ambient is white, the
            // product equals the device ambient.
            Color ambient = this.device.RenderState.Ambient;
            ColorValue value2 = new ColorValue(((float)ambient.R) / 255f, ((float)ambient.G) / 255f, ((float)ambient.B) / 255f);
            this.effect.SetValue("AmbientColor", new Vector4(this.material.AmbientColor.Red * value2.Red, this.material.AmbientColor.Green * value2.Green, this.material.AmbientColor.Blue * value2.Blue, this.material.AmbientColor.Alpha));
            this.effect.SetValue("TEXTURE", normalTexture);
            this.effect.Technique = this.effectHandle;
            this.effect.Begin(FX.None);
            // Runs exactly one pass (pass 0).
            for (int i = 0; i < 1; i++)
            {
                this.effect.Pass(i);
                if (this.isNormalMap)
                {
                    // Triangle count is vertices / 3: with tile = 10, 600 / 3 = 200.
                    this.device.DrawPrimitives(PrimitiveType.TriangleList, 0, this.verts2.Length / 3);
                }
                else
                {
                    // Indexed draw over all (tile+1)^2 vertices; with tile = 10 that is 121
                    // vertices and 600 / 3 = 200 triangles.
                    this.device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.verts.Length, 0, this.indices.Length / 3);
                }
            }
            this.effect.End();
        }

        /// <summary>
        /// Draws numIntervals + 1 lines across the scaled floor in each direction, all between one
        /// Begin and End on the window's shared line. Points are already scaled, so an identity
        /// world matrix is passed.
        /// </summary>
        private void RenderInWireFrame()
        {
            int num = Color.FromArgb(this.alphaValue, this.wireColorOriginal).ToArgb();
            float num2 = this.scale * this.meshSize.Width;
            float num3 = this.scale * this.meshSize.Height;
            float num4 = num2 / ((float)this.numIntervals);
            float num5 = num3 / ((float)this.numIntervals);
            this.line.Begin();
            for (int i = 0; i < (this.numIntervals + 1); i++)
            {
                Vector3 vector = new Vector3(-num2 / 2f, 0f, (num3 / 2f) - (i * num4));
                Vector3 vector2 = new Vector3(num2 / 2f, 0f, (num3 / 2f) - (i * num4));
                if ((i != (this.numIntervals / 2)) && (((i - (this.numIntervals / 2)) % 10) != 0))
                {
                    Character.DrawLineFrom2PointsCliping(this.line, num, this.graphicWindow, vector, vector2, Matrix.Identity);
                }
                else if (i == (this.numIntervals / 2))
                {
                    // The centre line in this direction is black, while the centre line in the
                    // other loop is white.
                    Character.DrawLineFrom2PointsCliping(this.line, Color.FromArgb(this.alphaValue, Color.Black).ToArgb(), this.graphicWindow, vector, vector2, Matrix.Identity);
                }
                else
                {
                    Character.DrawLineFrom2PointsCliping(this.line, Color.FromArgb(this.alphaValue / 2, Color.White).ToArgb(), this.graphicWindow, vector, vector2, Matrix.Identity);
                }
            }
            for (int j = 0; j < (this.numIntervals + 1); j++)
            {
                Vector3 vector3 = new Vector3((num2 / 2f) - (j * num5), 0f, num3 / 2f);
                Vector3 vector4 = new Vector3((num2 / 2f) - (j * num5), 0f, -num3 / 2f);
                if ((j != (this.numIntervals / 2)) && (((j - (this.numIntervals / 2)) % 10) != 0))
                {
                    Character.DrawLineFrom2PointsCliping(this.line, num, this.graphicWindow, vector3, vector4, Matrix.Identity);
                }
                else if (j == (this.numIntervals / 2))
                {
                    Character.DrawLineFrom2PointsCliping(this.line, Color.FromArgb(this.alphaValue, Color.White).ToArgb(), this.graphicWindow, vector3, vector4, Matrix.Identity);
                }
                else
                {
                    Character.DrawLineFrom2PointsCliping(this.line, Color.FromArgb(this.alphaValue / 2, Color.White).ToArgb(), this.graphicWindow, vector3, vector4, Matrix.Identity);
                }
            }
            this.line.End();
        }

        /// <summary>
        /// Runs on the device's Disposing event.
        /// </summary>
        private void InvalidateDeviceObjects(object sender, EventArgs e)
        {
            this.Dispose();
        }

        /// <summary>
        /// Releases only the effect and nulls it, so Render draws the grid until
        /// InitializeDeviceObjects loads the effect again.
        /// </summary>
        public void Dispose()
        {
            if (this.effect != (Effect)null)
            {
                this.effect.Dispose();
                this.effect = null;
            }
        }

        /// <summary>
        /// Snapshots every setting the dialog can change, then shows the dialog modally while the
        /// nested form applies changes live. OK keeps them and registers a newly created texture
        /// container with the window. Cancel discards whatever the session created and restores the
        /// snapshot, rebuilding buffers only when tile differs. Both paths then clean up unused
        /// containers and redraw.
        /// </summary>
        public void SetTexture()
        {
            float num = this.scale;
            int num2 = this.alphaValue;
            bool flag = this.isNormalMap;
            TextureContainerCharacter.TexturePack texturePack = this.texturePack;
            // Cleared so only packs picked in this session count as new.
            this.txPackNew = null;
            int textureCharacterID = this.textureCharacterID;
            int textureMeshID = this.textureMeshID;
            bool textureHasAlpha = this.textureHasAlpha;
            int tile = this.tile;
            this.setTextureForm = new FloorTextureSelectionFormDerived(this, this.graphicWindow, null, this.texturePack, null, this.scale, this.alphaValue, this.isNormalMap, this.tile);
            if (System.Windows.Forms.DialogResult.OK == this.setTextureForm.ShowDialog())
            {
                if ((this.txPackNew != null) && this.isNewTxContainer)
                {
                    this.graphicWindow.textureContainers.Add(this.txPackNew.container);
                }
            }
            else
            {
                if (this.txPackNew != null)
                {
                    // A new container is disposed as a whole; otherwise a newly added pack is
                    // removed from its existing container.
                    if (this.isNewTxContainer)
                    {
                        ((Character)this.txPackNew.container).Dispose();
                    }
                    else if (this.isNewTxPack)
                    {
                        this.txPackNew.Remove();
                    }
                }
                // Scale is restored through the property, so the window's VolumeScale returns to
                // its old value.
                this.scale = num;
                this.SetMaterialTransparency(num2);
                this.isNormalMap = flag;
                this.texturePack = texturePack;
                if (this.tile != tile)
                {
                    this.tile = tile;
                    this.CreateVertexBuffers();
                }
                this.textureCharacterID = textureCharacterID;
                this.textureMeshID = textureMeshID;
                this.textureHasAlpha = textureHasAlpha;
            }
            // Runs after either result, so containers left unused by the dialog are released
            // either way.
            this.graphicWindow.CleanUpUnUsedTextureContainers();
            this.graphicWindow.UpdateAllViews();
        }

        /// <summary>
        /// Handles a pick from the dialog. A null meshGuid clears the pack, returning at once when
        /// there is nothing to clear. A null characterGuid without the default flag also clears it.
        /// Otherwise the previous session-created pack or container is discarded first, so at most
        /// one is pending, then a pack is looked up or the default (null) is used.
        /// </summary>
        private void OnTextureSelected(string characterGuid, string meshGuid, int characterID, int meshID, bool hasAlpha, bool useDefaulTexture)
        {
            this.textureCharacterID = characterID;
            this.textureMeshID = meshID;
            this.textureHasAlpha = hasAlpha;
            if (meshGuid == null)
            {
                if (this.texturePack == null)
                {
                    return;
                }
                this.texturePack = null;
            }
            if ((characterGuid == null) && !useDefaulTexture)
            {
                this.texturePack = null;
                // Reassigns the window's VolumeScale to its current value, running the window's
                // setter again.
                this.scale = this.scale;
            }
            else
            {
                if (this.txPackNew != null)
                {
                    if (this.isNewTxContainer)
                    {
                        ((Character)this.txPackNew.container).Dispose();
                    }
                    else if (this.isNewTxPack)
                    {
                        this.txPackNew.Remove();
                    }
                }
                if (useDefaulTexture)
                {
                    this.txPackNew = null;
                }
                else
                {
                    // Fills txPackNew and the two flags that say whether this lookup created a new
                    // pack or container.
                    AnimationStorer.FindTexturePack(this.graphicWindow, true, hasAlpha, characterGuid, meshGuid, characterID, meshID, out this.txPackNew, out this.isNewTxPack, out this.isNewTxContainer, null);
                }
                this.texturePack = this.txPackNew;
                this.scale = this.scale;
            }
            this.graphicWindow.UpdateAllViews();
        }

        /// <summary>
        /// setTextureForm is cleared by the form's Closed handler, so this does nothing once the
        /// dialog has closed.
        /// </summary>
        public void CloseDialogForm()
        {
            if (this.setTextureForm != null)
            {
                this.setTextureForm.Close();
            }
        }

        /// <summary>
        /// Reads the values "PC", "Mining" and "Digging" from an HKLM key built from prodName and
        /// version, and deserializes a PointStaff from a file under the startup folder. Returns
        /// true only when the decoded "Mining" equals the decoded str1 from the file, the decoded
        /// "Digging" equals the decoded string built from the file's character arrays, and the OS
        /// version string equals the decoded "Digging". Any exception, such as a missing key or
        /// value, a missing file or a bad cast, leaves the result false.
        /// </summary>
        public bool CheckCharacterStates(string prodName, string version)
        {
            bool flag = false;
            string name = @"Software\LanlaNors\" + prodName + @"\v " + version + @"\Design";
            RegistryKey key = null;
            Stream serializationStream = null;
            try
            {
                char code = 'a';
                int posOffSet = 0;
                char myChar = 'a';
                int num3 = 0;
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(name);
                // The first character of "PC" seeds the offset for both registry strings; in
                // reverse mode ChangeChar never changes code, so one offset applies to every
                // character.
                code = ((string)key.GetValue("PC"))[0];
                // Registry values are decoded with table order 0 and the file strings with order
                // 1.
                string normlizedString = this.GetNormlizedString((string)key.GetValue("Mining"), true, 0, ref code, ref posOffSet);
                string strB = this.GetNormlizedString((string)key.GetValue("Digging"), true, 0, ref code, ref posOffSet);
                IFormatter formatter = new BinaryFormatter();
                serializationStream = new FileStream(Application.StartupPath + @"\Media\Character\Effects\Particle.cx", System.IO.FileMode.Open, FileAccess.Read, System.IO.FileShare.Read);
                PointStaff staff = (PointStaff)formatter.Deserialize(serializationStream);
                serializationStream.Close();
                myChar = staff.myChar;
                string strA = this.GetNormlizedString(staff.str1, true, 1, ref myChar, ref num3);
                string str5 = string.Empty;
                // The composite string is built only when staff.Length exceeds 4; otherwise it
                // stays empty.
                if ((staff.Length - 4) > 0)
                {
                    string str6 = string.Empty;
                    string str7 = string.Empty;
                    // Takes the first width characters of backGroundType and the next Length - 4 -
                    // width characters from fontName; each part is then reversed and the two are
                    // joined before decoding.
                    for (int i = 0; i < staff.width; i++)
                    {
                        str6 = str6 + staff.backGroundType[i];
                    }
                    for (int j = 0; j < ((staff.Length - 4) - staff.width); j++)
                    {
                        str7 = str7 + staff.fontName[j];
                    }
                    string str8 = string.Empty;
                    string str9 = string.Empty;
                    for (int k = str6.Length - 1; k > -1; k--)
                    {
                        str8 = str8 + str6[k];
                    }
                    for (int m = str7.Length - 1; m > -1; m--)
                    {
                        str9 = str9 + str7[m];
                    }
                    str5 = this.GetNormlizedString(str8 + str9, true, 1, ref myChar, ref num3);
                }
                // An empty OS version string is replaced by fixed text before the comparison.
                string s = System.Environment.OSVersion.ToString();
                if ((s == null) || (s == string.Empty))
                {
                    s = "Unkown";
                }
                flag = (normlizedString == strA) && ((strB == str5) && (s == strB));
            }
            catch
            { }
            // Cleanup follows the catch, so the key and stream are closed on success and on
            // failure.
            if (key != null)
            {
                key.Close();
            }
            if (serializationStream != null)
            {
                serializationStream.Close();
            }
            return flag;
        }

        /// <summary>
        /// Maps each character through ChangeChar, threading code and posOffSet by reference so one
        /// call can update them for the next; a null source throws.
        /// </summary>
        private string GetNormlizedString(string strSource, bool reverse, int order, ref char code, ref int posOffSet)
        {
            string str = string.Empty;
            for (int i = 0; i < strSource.Length; i++)
            {
                str = str + this.ChangeChar(strSource[i], reverse, order, ref code, ref posOffSet);
            }
            return str;
        }

        /// <summary>
        /// Reverse mode: looks the character up in the order-selected table, steps back posOffSet
        /// places with wrap-around and returns the character at that index in the first table; for
        /// example, at index 1 with offset 3 it lands on table length - 2. Forward mode: sets code
        /// from posOffSet, finds the character in the first table and returns the selected table's
        /// character posOffSet places later. In both modes a character not found is returned
        /// unchanged.
        /// </summary>
        private char ChangeChar(char myChar, bool reverse, int order, ref char code, ref int posOffSet)
        {
            char ch = myChar;
            string str = @"ABCDEFGHIJKLMNOPQRSTUVWXYZ-abcdefghijklmnopqrstuvwxyz.1234567890 ";
            string str2 = (order != 0) ? "VX2FBOc0ikQlIbZamJdKG.gRhnoPNpDYqrSt-euvfTWjs7 8UwCxLyz9HE163MA45" : "WBV7X2YHZFbc0GdKefgRhijkQlI mJnOoPNpqr-sStUu.Dv8wCxLyz9aE13MA456T";
            if (reverse)
            {
                posOffSet = this.GetCodeNumber(code);
                for (int i = 0; i < str2.Length; i++)
                {
                    if (str2[i] == myChar)
                    {
                        int num2 = i - posOffSet;
                        while (num2 < 0)
                        {
                            num2 += str2.Length;
                        }
                        int index = num2 % str2.Length;
                        ch = str[index];
                        break;
                    }
                }
                return ch;
            }
            code = this.GetAddressCode(posOffSet);
            for (int j = 0; j < str.Length; j++)
            {
                if (str[j] == myChar)
                {
                    int num4 = (j + posOffSet) % str2.Length;
                    return str2[num4];
                }
            }
            return ch;
        }

        /// <summary>
        /// Maps offsets 0-8 to nine letters; any other number gives 'g'.
        /// </summary>
        private char GetAddressCode(int number)
        {
            switch (number)
            {
                case 0:
                    return 'h';

                case 1:
                    return 'j';

                case 2:
                    return 'f';

                case 3:
                    return 'b';

                case 4:
                    return 'i';

                case 5:
                    return 'c';

                case 6:
                    return 'd';

                case 7:
                    return 'a';

                case 8:
                    return 'e';
            }
            return 'g';
        }

        /// <summary>
        /// Inverse of GetAddressCode for its nine letters; 'g' and any other character give 9. So
        /// 10 maps to 'g' and back to 9, not 10.
        /// </summary>
        private int GetCodeNumber(char code)
        {
            switch (code)
            {
                case 'a':
                    return 7;

                case 'b':
                    return 3;

                case 'c':
                    return 5;

                case 'd':
                    return 6;

                case 'e':
                    return 8;

                case 'f':
                    return 2;

                case 'h':
                    return 0;

                case 'i':
                    return 4;

                case 'j':
                    return 1;
            }
            return 9;
        }

        /// <summary>
        /// Dialog subclass that applies each control change directly to the floor and redraws,
        /// which is why SetTexture snapshots the floor before showing it.
        /// </summary>
        private class FloorTextureSelectionFormDerived : FloorTextureSelectionForm
        {
            private Floor floor;
            public FloorTextureSelectionFormDerived(Floor floor, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm, TextureContainerCharacter.TexturePack txPackInUse, TextureContainerCharacter textureContainerCharacter, float scale, int transparency, bool normalMaping, int tile) :
                base(graphicWindow, parentForm, txPackInUse, textureContainerCharacter, scale, transparency, normalMaping, tile)
            {
                this.floor = floor;
                this.Closed += new EventHandler(this.FloorTextureSelectionFormDerived_Closed);
            }

            /// <summary>
            /// Clears the floor's reference so CloseDialogForm does not act on a closed form.
            /// </summary>
            private void FloorTextureSelectionFormDerived_Closed(object sender, EventArgs e)
            {
                this.floor.setTextureForm = null;
            }

            private void FloorTextureSelectionFormDerived_Closing(object sender, CancelEventArgs e)
            {
                this.floor.setTextureForm = null;
            }

            /// <summary>
            /// When meshGuid is null the floor has already cleared its pack, so the null check
            /// below returns before UpdateScene. This path always passes false for the
            /// default-texture flag.
            /// </summary>
            public override void OnTextureSelected(string characterGuid, string meshGuid, int characterID, int meshID, bool hasAlpha)
            {
                this.floor.OnTextureSelected(characterGuid, meshGuid, characterID, meshID, hasAlpha, false);
                if (meshGuid == null)
                {
                    if (this.floor.texturePack == null)
                    {
                        return;
                    }
                    this.floor.texturePack = null;
                }
                this.UpdateScene(true);
            }

            /// <summary>
            /// Writes through floor.scale, so the window's VolumeScale changes live; the label
            /// shows the value trimmed to 6 digits.
            /// </summary>
            protected override void trbScale_ValueChanged(object sender, EventArgs e)
            {
                float scaleValueFromTrackBarValue = this.GetScaleValueFromTrackBarValue();
                if (this.floor != null)
                {
                    this.floor.scale = scaleValueFromTrackBarValue;
                }
                this.lblScaleValue.Text = My3DUtil.GetTrimedFloatString(scaleValueFromTrackBarValue, 6);
                this.UpdateScene(true);
            }

            /// <summary>
            /// Resets to the floor's default alpha of 128.
            /// </summary>
            protected override void ResetOpacity()
            {
                this.SetOpacityReading(this.floor.defaultAlphaValue);
                this.UpdateScene(true);
            }

            /// <summary>
            /// The floor takes the converted transparency value, while the label shows the raw
            /// trackbar position.
            /// </summary>
            protected override void trbOpacity_ValueChanged(object sender, EventArgs e)
            {
                if (this.floor != null)
                {
                    this.floor.SetMaterialTransparency(this.GetTransparencyValueFromTrackBarValue());
                }
                this.lblOpacityValue.Text = this.trbOpacity.Value.ToString();
                this.UpdateScene(true);
            }

            /// <summary>
            /// Checked selects the per-tile vertex layout (vb2); unchecked selects the indexed
            /// shared-corner mesh.
            /// </summary>
            protected override void cbxMapingStyle_CheckedChanged(object sender, EventArgs e)
            {
                if (this.floor != null)
                {
                    this.floor.isNormalMap = this.cbxMapingStyle.Checked;
                }
                this.UpdateScene(true);
            }

            /// <summary>
            /// Clears the floor's pack and ids to -1 before the base reset, so the floor falls back
            /// to the grid.
            /// </summary>
            protected override void btnReset_Click(object sender, EventArgs e)
            {
                if (this.floor != null)
                {
                    this.floor.texturePack = null;
                    this.floor.textureCharacterID = -1;
                    this.floor.textureMeshID = -1;
                }
                base.btnReset_Click(sender, e);
                this.UpdateScene(true);
            }

            /// <summary>
            /// Rebuilds all buffers at once for the new tile count; a cancel in SetTexture rebuilds
            /// them again with the old count.
            /// </summary>
            protected override void SetFoorTile(int tile)
            {
                this.floor.tile = tile;
                this.floor.CreateVertexBuffers();
                this.UpdateScene(true);
            }
        }
    }
}
