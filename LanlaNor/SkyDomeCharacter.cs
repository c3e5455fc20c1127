/*
 * Draws a sky dome: one mesh, loaded per Direct3D device from a shared .x file, rendered through a
 * shared effect that has "Normal" and "Glow" techniques. Static state records which devices are
 * set up. InitializeCharacter registers a device the first time it is seen, and that device's
 * Disposing event frees its effect and mesh and unregisters it. Each instance fetches the device's
 * mesh and effect lazily in RenderBegin. RenderImage then draws the dome, and
 * RenderImageSecondPass overlays a bone-action animation texture when one exists.
 * SetMeshExplodeMatrices builds an explosion offset that RenderImage and RenderGlow add to the
 * world matrix whenever explosionSize is nonzero.
 */
using System;
using System.Collections;
using System.Drawing;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    [Character( "SkyDomeObject", IsPictureObject = true, CanExportToXFile = true )]
    public class SkyDomeCharacter : Character
    {
        /// <summary>
        /// Shared by every instance and keyed by device: SetStaticProperties adds one mesh per
        /// device and device_Disposing deletes it.
        /// </summary>
        static GeneralMeshContainer domeMeshContainer;
        static EffectContainer effectContainer;
        /// <summary>
        /// Devices that have been set up; GetDeviceIndex searches this list, so its order gives the
        /// device indices.
        /// </summary>
        static ArrayList devices;
        /// <summary>
        /// Per-instance copies of the device's mesh and effect, null until RenderBegin fetches
        /// them; domeEffect is set back to null after an effect failure so it is fetched again.
        /// </summary>
        Mesh domeMesh;
        Effect domeEffect;
        EffectHandle effHandleNormal;
        EffectHandle effHandleGlow;
        /// <summary>
        /// Shared by reference with clones and with characters that take this skin, which is why
        /// Dispose checks before freeing it.
        /// </summary>
        Texture texture;
        public byte[] textureFileBytes;
        public float explodeSpinSpeed;
        public Vector3 explodeSpinDir;
        public Vector3 explodeInfluenceDir;
        /// <summary>
        /// Offset applied in object space, between undoing the character's Matrix and applying it
        /// again; built by SetExplosion.
        /// </summary>
        public Matrix explodeMatrice;
        public Vector3 explodeInfluenceCenter;
        /// <summary>
        /// Zero means rendering ignores explodeMatrice and uses the plain frame transform.
        /// </summary>
        protected float explosionSize;
        /// <summary>
        /// Creates the shared containers once per type; the effect container gets the .fx path and
        /// both technique names, and effects are built later per device.
        /// </summary>
        static SkyDomeCharacter()
        {
            domeMeshContainer = new GeneralMeshContainer();
            string fxFilePath = @"Media\Character\Effects\SkyDome.fx";
            string[] techniqueNames = new string[]{ "Normal", "Glow" };
            effectContainer = new EffectContainer( fxFilePath, techniqueNames );
            devices = new ArrayList();
        }
        /// <summary>
        /// Linear search using ==; returns -1 when the device is not registered.
        /// </summary>
        static int GetDeviceIndex( Device device )
        {
            for( int i = 0; i < devices.Count; i++ )
            {
                if( ( Device )devices[i] == device )
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Treats objects as a list parallel to devices and returns the entry at the device's
        /// index, or null if the device is unknown, the list is too short, or the slot is empty.
        /// </summary>
        static object GetStaticDeviceObject( ArrayList objects, Device device )
        {
            int deviceIndex = GetDeviceIndex( device );
            if( ( -1 < deviceIndex ) && ( deviceIndex < objects.Count ) && ( objects[deviceIndex] != null ) )
                return objects[deviceIndex];
            return null;
        }
        /// <summary>
        /// BuildEffect runs on every call, before the registration check; the mesh load and the
        /// event hook happen only the first time a device is seen.
        /// </summary>
        static void SetStaticProperties( Device device )
        {
            //memory for the effect and its handles is dynamically allocated
            effectContainer.BuildEffect( device );
            if( GetDeviceIndex( device ) == -1 )
            {
                // The device is added before the mesh is loaded, so a failed load still counts as
                // set up and is not retried.
                devices.Add( device );
                device.Disposing += new EventHandler( device_Disposing );
                Mesh tempMesh = null;
                try
                {
                    // Resolved against the application's startup folder, not the working
                    // directory.
                    string filePath = System.Windows.Forms.Application.StartupPath + @"\Media\Character\Mis\SkyDome.x";
                    tempMesh = Mesh.FromFile( filePath, MeshFlags.Managed, device );
                }
                catch
                {
                }
                // If Mesh.FromFile throws, the exception is swallowed and null is passed to
                // AddMesh for this device.
                domeMeshContainer.AddMesh( tempMesh, device );
            }
        }
        static void device_Disposing( object sender, EventArgs e )
        {
            // Frees this device's effect and mesh and removes it from the list, so a later device
            // at the same index is set up from scratch.
            Device device = ( Device )sender;
            effectContainer.DeleteEffect( device );
            domeMeshContainer.DeleteMesh( device );
            devices.Remove( device );
        }
        /// <summary>
        /// Single material; RenderImage reads only entry 0.
        /// </summary>
        ExtendedMaterial[] materials = new ExtendedMaterial[1];
        public SkyDomeCharacter()
            :
            base()
        {
            SetMaterial();
        }
        public SkyDomeCharacter(
            int characterID, // The ID of the character, -1 if new
            int meshID, // The ID of the mesh, -1 if new
            string meshGUID,//The guid of the mesh
            bool isMeshIntrinsic,//Wheter it is standard in Animation editor
            string characterName, //The name of the character
            string typeName, //The name of the type of the character
            string characterGroupName, //The name of the group, the character belongs
            string characterGuid,//The guid of the character
            bool isCharacterIntrinsic, //Whether the character is in the standard palette of the character group

            string bodyMeshPath, //The bodyMesh(.x file) path of the character(default mesh)
            string bodyMeshFileName, //The file name of the body mesh file name
            AbstractGraphicWindow graphicWindow, //the window that the character is created for
            bool isInDesignMode, //Whether it is in designMode
            bool isInModifying//Whether the character is in modifying state
        )
            :
            base(
                characterID,
                meshID,
                meshGUID,
                isMeshIntrinsic,
                characterName,
                typeName,
                characterGroupName,
                characterGuid,
                isCharacterIntrinsic,
                bodyMeshPath,
                bodyMeshFileName,
                graphicWindow,
                isInDesignMode,
                isInModifying
            )
        {
            SetMaterial();
            // With culling off, front faces are drawn before back faces.
            renderBackFaceFirstInNoneCullMode = false;
            renderFrontFaceFirstInNoneCullMode = true;
        }

        /// <summary>
        /// Must run before rendering on a device, because RenderBegin relies on the containers
        /// already holding that device's mesh and effect.
        /// </summary>
        public override bool InitializeCharacter( Device device )
        {
            if( GetDeviceIndex( device ) == -1 )
                SetStaticProperties( device );
            return base.InitializeCharacter( device );
        }

        public override Character Clone()
        {
            // Builds on the parameterless constructor, so the base state comes only from
            // base.Clone below.
            SkyDomeCharacter retCharacter = new SkyDomeCharacter();
            // The texture object is shared, not copied.
            retCharacter.texture = this.texture;
            // ExtendedMaterial is a struct, so assigning Material3D per element gives the clone
            // its own material values.
            retCharacter.materials = new ExtendedMaterial[this.materials.Length];
            for( int i = 0; i < this.materials.Length; i++ )
                retCharacter.materials[i].Material3D = this.materials[i].Material3D;
            retCharacter.explodeSpinSpeed = explodeSpinSpeed;
            retCharacter.explodeSpinDir = explodeSpinDir;
            retCharacter.explodeInfluenceDir = explodeInfluenceDir;
            retCharacter.explodeMatrice = explodeMatrice;
            retCharacter.explodeInfluenceCenter = explodeInfluenceCenter;
            retCharacter.explosionSize = explosionSize;
            retCharacter = (SkyDomeCharacter)base.Clone( retCharacter );
            // Called with null arguments after base.Clone has filled in the base state.
            retCharacter.RestoreDeviceObjects( null, null );
            return retCharacter;
        }

        public override void GetProperties(
            out int numVertices, //The total number of vertices after triangulation
            out int numFaces //The total number of triangular faces after triangulation
        )
        {
            // Stays 0/0 until RenderBegin has fetched domeMesh from the container.
            numVertices = 0;
            numFaces = 0;
            if( domeMesh != null )
            {
                numVertices = domeMesh.NumberVertices;
                numFaces = domeMesh.NumberFaces;
            }
        }

        //Created 03/25/05
        public override void ChangeCharacterSkin( Character characterWithNewSkin )
        {
            // The cast throws if the source character is not a SkyDomeCharacter; after this both
            // characters hold the same texture.
            this.texture = ((SkyDomeCharacter)characterWithNewSkin).texture;
            base.ChangeCharacterSkin( characterWithNewSkin );
        }

        //Created 03/25/05
        private void SetMaterial()
        {
            // White diffuse and ambient, so the texture and lights show unchanged.
            Material objectMaterial = new Material();
            objectMaterial.Diffuse = Color.White;
            objectMaterial.Ambient = Color.White;
            materials[0].Material3D = objectMaterial;
        }

        //Created 03/30/05
        protected override float SetBoneLength(
           FrameDerived frame,
           float boneLength,
           float boneWidth
        )
        {
            // Ignores the frame and input sizes and always reports a bone length of 50.
            return 50.0f;
        }

        //Created 03/30/05
        protected override void CheckIfFrameIsBoneFrame(
            FrameDerived frame
        )
        {
            // Every frame is treated as a bone frame.
            frame.isBoneFrame = true;
        }

        //Created 03/28/05
        //Overidden
        public override ArrayList GetAnimationTextureHoldingFrames()
        {
            // Only the root frame holds an animation texture for this object.
            ArrayList retFrames = new ArrayList();
            retFrames.Add( frameRoot );
            return retFrames;
        }

        private void SetExplosion( bool initializing, float explosionSize, float explosionGravity,
            float explosionTime, float downTime,
            bool isSwirling )
        {
            // Stored before the early return, so a zero size also turns the explosion offset off
            // in rendering.
            this.explosionSize = explosionSize;
            if( explosionSize == 0 && !initializing )
                return;
            if( initializing )
            {
                // Initialization gives a random spin speed in [0, 20) and two random directions;
                // each component is drawn in [-0.5, 0.5) and the vector is normalized.
                explodeSpinSpeed = 20.0f * ( float )random.NextDouble();
                float x = ( float )random.NextDouble() - 0.5f;
                float y = ( float )random.NextDouble() - 0.5f;
                float z = ( float )random.NextDouble() - 0.5f;
                Vector3 temp = new Vector3( x, y, z );
                if( temp != Vector3.Empty )//There is a chance that the length of temp is zero
                    temp.Normalize();
                else
                    temp = new Vector3( 1, 0, 0 );
                explodeSpinDir = temp;
                x = ( float )random.NextDouble() - 0.5f;
                y = ( float )random.NextDouble() - 0.5f;
                z = ( float )random.NextDouble() - 0.5f;
                temp = new Vector3( x, y, z );
                if( temp != Vector3.Empty )//There is a chance that the length of temp is zero
                    temp.Normalize();
                else
                    temp = new Vector3( 1, 0, 0 );
                explodeInfluenceDir = temp;
            }
            // explodeMatrice briefly holds the root frame's transform relative to the character's
            // own Matrix; the transformed origin is the frame's centre in object space.
            explodeMatrice = frameRoot.CombinedTransformationMatrix * Matrix.Invert( this.Matrix );
            explodeInfluenceCenter = Vector3.TransformCoordinate( Vector3.Empty, explodeMatrice );
            // When that centre lies away from the origin, the push goes radially outward from it
            // and replaces the random direction; a centre at (3,0,4) gives direction (0.6,0,0.8).
            if( explodeInfluenceCenter.Length() > 0.001f )
            {
                explodeInfluenceDir = explodeInfluenceCenter;
                explodeInfluenceDir.Normalize();
            }
            if( explosionSize <= 0 )
                return;
            // Pushes the object along the influence direction; size 2 with direction (0.6,0,0.8)
            // moves it by (1.2,0,1.6).
            explodeMatrice = Matrix.Translation( explosionSize * explodeInfluenceDir );
            // Swirl rotates about the influence centre: move it to the origin, rotate
            // explosionTime*explodeSpinSpeed radians about the spin axis, move back, then apply
            // the push.
            if( isSwirling )
                explodeMatrice =
                    Matrix.Translation( -explodeInfluenceCenter )
                    * Matrix.RotationAxis( explodeSpinDir, explosionTime * explodeSpinSpeed )
                    * Matrix.Translation( explodeInfluenceCenter )
                    * explodeMatrice;
            if( explosionGravity <= 0 )
                return;
            // World down expressed in object space; TransformNormal ignores the inverse matrix's
            // translation.
            Vector3 down = Vector3.TransformNormal( new Vector3( 0, -1.0f, 0 ), Matrix.Invert( Matrix ) );
            // Sinks the object along down by explosionGravity*downTime, on top of the push and
            // swirl.
            Matrix explodeGravityMatrice = explodeMatrice * Matrix.Translation( explosionGravity * downTime * down );
            Vector3 explodedOriginPosInWorld = Vector3.TransformCoordinate( Vector3.Empty,
                explodeGravityMatrice * Matrix );
            // Compares the moved origin's world Y with the ground height field at that position.
            float heightAboveGround = explodedOriginPosInWorld.Y - graphicWindow.GroundHeightField(
                explodedOriginPosInWorld.X, explodedOriginPosInWorld.Y, explodedOriginPosInWorld.Z ).height;
            if( heightAboveGround < 0 )
                //the origin of the object is under the ground
                //The gravity matrix should be corrected, so the origin doesn't go under the ground
                explodeGravityMatrice *= Matrix.Translation( heightAboveGround * down );
            explodeMatrice = explodeGravityMatrice;
        }
        //Created 03/29/05
        public override void SetMeshExplodeMatrices(
            bool initializing,
            float maxExplosionSize,
            float explosionGravity,
            float explosionTime, //Total time that the explosion will last
            float downTime,
            bool isSwirling
        )
        {
            base.SetMeshExplodeMatrices( initializing, maxExplosionSize, explosionGravity,
                explosionTime, downTime, isSwirling );
            // The fraction is scaled by object radius; a maxExplosionSize of 0.5 on a radius of 10
            // gives an explosionSize of 5.
            float explosionSize = maxExplosionSize * objectRadius;
            SetExplosion( initializing, explosionSize, explosionGravity, explosionTime, downTime, isSwirling );
        }

        protected override void RenderBegin()
        {
            // Nothing is drawn during the solid-materials pass.
            if( renderSolidMaterials )
                return;
            if( domeMesh == null )
                domeMesh = domeMeshContainer.GetMesh(device);
            // The effect and both technique handles are fetched together, so they always belong to
            // the same effect instance.
            if( domeEffect == null )
            {
                domeEffect = effectContainer.GetEffect( device );
                effHandleNormal = effectContainer.GetEffectHandle( "Normal", device );
                effHandleGlow = effectContainer.GetEffectHandle( "Glow", device );
            }
            // If either the mesh or the effect is missing for this device, drawing is skipped for
            // this frame.
            if( domeMesh == null || domeEffect == null )
                return;
            RenderImage();
            // The bone action's own effect is drawn after the dome.
            if( boneAction != null )//If the object has a bone action
                boneAction.RenderEffect();
        }

        void RenderImage()
        {
            Matrix world;
            // Matrices multiply left to right: root frame, undo the character's Matrix, apply the
            // explosion offset in object space, then apply Matrix again.
            if( explosionSize != 0 )
                world = frameRoot.CombinedTransformationMatrix * Matrix.Invert( this.Matrix )
                    * explodeMatrice * Matrix;
            else
                world = frameRoot.CombinedTransformationMatrix;

            Material material;
            if( !drawInTransparent )
            {
                material = materials[0].Material3D;
                // Alpha blending turns on only if the texture is flagged as having alpha; the cast
                // throws if the entry is not a bool.
                if( ( bool )textureAlphaStates[0] )
                {
                    device.RenderState.AlphaBlendEnable = true;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
                device.SetTexture( 0, texture );
            }
            else
            {
                // Transparent mode always blends, drops the texture, and uses the shared selected
                // or unselected material.
                device.RenderState.AlphaBlendEnable = true;
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                device.SetTexture( 0, null );
                if( isSelectedForAnimationDesign )
                    material = transParentMaterialSelected;
                else
                    material = transparentMaterialUnselected;
            }

            Effect effect = domeEffect;
            Vector3 lightDirection0, lightDirection1;
            // Light directions are normalized and then passed negated with w = 0; with lighting
            // off, zero vectors are sent.
            if( lightingEnabled )
            {
                lightDirection0 = device.Lights[0].Direction;
                lightDirection0.Normalize();
                lightDirection1 = device.Lights[1].Direction;
                lightDirection1.Normalize();
            }
            else
            {
                lightDirection0 = Vector3.Empty;
                lightDirection1 = Vector3.Empty;
            }
            try
            {
                effect.SetValue( "World", world );
                effect.SetValue( "ViewProj", graphicWindow.matView * graphicWindow.matProj );
                effect.SetValue( "IsForAnimtionTexture", false );
                effect.SetValue( "LightingEnabled", lightingEnabled );
                effect.SetValue( "LightDir0", new Vector4( -lightDirection0.X, -lightDirection0.Y, -lightDirection0.Z, 0.0f) );
                effect.SetValue( "LightDir1", new Vector4( -lightDirection1.X, -lightDirection1.Y, -lightDirection1.Z, 0.0f) );
                effect.SetValue( "LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red,
                    device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 1.0f) );
                effect.SetValue( "LightColor1", new Vector4( 
                    device.Lights[1].DiffuseColor.Red,
                    device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, 1.0f ) );
                effect.SetValue( "DiffuseColor", new Vector4(material.DiffuseColor.Red,
                    material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));
                // The render-state ambient bytes are scaled to 0..1 and multiplied by the material
                // ambient per channel; R = 128 with white material gives about 0.502.
                Color ambientColor = device.RenderState.Ambient;
                ColorValue ambientLight = new ColorValue( ambientColor.R/255.0f, ambientColor.G/255.0f,
                    ambientColor.B/255.0f );
                effect.SetValue( "AmbientColor", new Vector4(material.AmbientColor.Red * ambientLight.Red,
                    material.AmbientColor.Green * ambientLight.Green,
                    material.AmbientColor.Blue * ambientLight.Blue, material.AmbientColor.Alpha));
            }
            catch
            {
                // Any failure while setting values drops the cached effect and rebuilds it; this
                // frame is skipped, and the next RenderBegin fetches the new effect and handles.
                domeEffect = null;
                effectContainer.BuildEffect( device );
                return;
            }
            domeEffect.Technique = effHandleNormal;
            // Draw errors inside a pass are swallowed so that End always pairs with Begin.
            int passes = domeEffect.Begin( 0 );
            for( int iPass = 0; iPass < passes; iPass++ )
            {
                domeEffect.Pass( iPass );
                try
                {
                    domeMesh.DrawSubset( 0 );
                }
                catch
                {
                }
            }
            domeEffect.End();
            // Blending is reset before the overlay pass, which sets its own blend state.
            device.RenderState.AlphaBlendEnable = false;
            RenderImageSecondPass();
        }

        private void RenderImageSecondPass()
        {
            bool additive;
            bool baseColor;
            float minAlphaFactor;
            Texture newTexture;
            // The overlay is drawn only when the character is opaque and the bone action's texture
            // animation reports a texture for this mesh GUID and root frame name at
            // animationTexturePos.
            if(
                (!drawInTransparent)
                &&
                (boneAction != null)
                &&
                (boneAction.textureAnimationObject != null)
                &&
                (
                    boneAction.textureAnimationObject.GetTextureAnimation( meshGUID, frameRoot.Name,
                        animationTexturePos, out newTexture, out additive, out baseColor, out minAlphaFactor )
                )
            )
            {
                device.RenderState.AlphaBlendEnable = true;
                // Additive mode adds the overlay to what is already drawn; otherwise it uses
                // normal alpha blending.
                if( additive )
                {
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.One;
                }
                else
                {
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
                Material material = new Material();
                // The overlay alpha comes from minAlphaFactor, rounded and capped at 255; a factor
                // of 0.5 gives (int)128.0 = 128.
                material.Diffuse = Color.FromArgb(
                    Math.Min( ( int )( minAlphaFactor * 255.0f + 0.5f ), 255 ),
                    Color.White );
                device.SetTexture( 0, newTexture );
                Effect effect = domeEffect;
                try
                {
                    // With a base colour, ambient is black and the second light is zeroed on the
                    // effect; that value stays on the effect after this call.
                    if( baseColor )
                    {
                        material.Ambient = Color.Black;
                        effect.SetValue( "LightDir1", new Vector4( 0,0,0,0 ) );
                    }
                    else
                        material.Ambient = Color.White;

                    // World, ViewProj and the other light values are not set again; the values
                    // written by RenderImage remain on the same effect.
                    effect.SetValue( "IsForAnimtionTexture", true ); 
                    effect.SetValue( "DiffuseColor", new Vector4(material.DiffuseColor.Red,
                        material.DiffuseColor.Green, material.DiffuseColor.Blue, material.DiffuseColor.Alpha));
                    Color ambientColor = device.RenderState.Ambient;
                    ColorValue ambientLight = new ColorValue( ambientColor.R/255.0f, ambientColor.G/255.0f,
                        ambientColor.B/255.0f );
                    effect.SetValue( "AmbientColor", new Vector4(material.AmbientColor.Red * ambientLight.Red,
                        material.AmbientColor.Green * ambientLight.Green,
                        material.AmbientColor.Blue * ambientLight.Blue, material.AmbientColor.Alpha));
                }
                catch
                {
                    // Same recovery as in RenderImage, and blending is also switched off because
                    // it was already enabled.
                    domeEffect = null;
                    effectContainer.BuildEffect( device );
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                effect.Technique = effHandleNormal;
                int passes = effect.Begin( 0 );
                for( int iPass = 0; iPass < passes; iPass++ )
                {
                    effect.Pass( iPass );
                    try
                    {
                        domeMesh.DrawSubset( 0 );
                    }
                    catch
                    {
                    }
                }
                effect.End();
                device.RenderState.AlphaBlendEnable = false;
            }
        }

        public override void DrawGlow( Material glowMaterial, float glowSize, bool isGlowBright )
        {
            // With culling off, the glow is drawn twice, once per winding, so each side gets its
            // own pass; cull mode is left at Clockwise afterwards.
            if( FaceCullMode == Cull.None )
            {
                device.RenderState.CullMode = Cull.CounterClockwise;
                RenderGlow( glowMaterial, glowSize, isGlowBright );
                device.RenderState.CullMode = Cull.Clockwise;
                RenderGlow( glowMaterial, glowSize, isGlowBright );
            }
            else
            {
                device.RenderState.CullMode = FaceCullMode;
                RenderGlow( glowMaterial, glowSize, isGlowBright );
            }
        }

        public void RenderGlow( Material glowMaterial, float glowSize, bool isGlowBright )
        {
            // Transparent characters get no glow.
            if( drawInTransparent )
                return;
            Matrix world;
            if( explosionSize != 0 )
            {
                world = frameRoot.CombinedTransformationMatrix * Matrix.Invert( this.Matrix )
                    * explodeMatrice * Matrix;
                // An exploding object gets a glow size of 1, which sends a GlowSize of 0 to the
                // effect.
                glowSize = 1.0f;
            }
            else
            {
                world = frameRoot.CombinedTransformationMatrix;
            }
            // Glow is drawn untextured; bright glow adds to the scene, otherwise it blends
            // normally.
            device.SetTexture( 0, null );
            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            if( isGlowBright )
                device.RenderState.DestinationBlend = Blend.One;
            else
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            Effect effect = domeEffect;
            try
            {
                effect.SetValue( "World", world );
                effect.SetValue( "ViewProj", graphicWindow.matView * graphicWindow.matProj );
                // The glow material's emissive colour is sent as the diffuse colour.
                effect.SetValue( "DiffuseColor", new Vector4(glowMaterial.EmissiveColor.Red,
                    glowMaterial.EmissiveColor.Green, glowMaterial.EmissiveColor.Blue,
                    glowMaterial.EmissiveColor.Alpha));
                // Extra size beyond the object: radius 10 with glowSize 1.2 gives 2.0.
                effect.SetValue( "GlowSize", ObjectRadius * (glowSize - 1.0f) );
            }
            catch
            {
                domeEffect = null;
                effectContainer.BuildEffect( device );
                device.RenderState.AlphaBlendEnable = false;
                return;
            }
            domeEffect.Technique = effHandleGlow;
            int passes = domeEffect.Begin( 0 );
            for( int iPass = 0; iPass < passes; iPass++ )
            {
                domeEffect.Pass( iPass );
                try
                {
                    domeMesh.DrawSubset( 0 );
                }
                catch
                {
                }
            }
            domeEffect.End();
            device.RenderState.AlphaBlendEnable = false;
        }

        public override void Dispose()
        {
            // The texture can be shared with clones, so it is not freed while another character
            // of the same generic type remains.
            // A character that is changing skin keeps its texture, which may still be in use.
            if( graphicWindow.FindSameGenericTypeCharacter( this.characterID, this.meshID,
                meshPaletteEntriesModifier, this ) == null && !isSkinChangingCharacter )
            {
                // Reached only when no same-type character remains and no skin change is in
                // progress; base.Dispose runs in every case.
                if( texture != null )
                {
                    texture.Dispose();
                    texture = null;
                }
            }
            base.Dispose();
        }
    }
}
