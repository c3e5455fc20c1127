/*
 * Renders a character mesh that morphs between a base vertex buffer and up to
 * MaxAdvancedTweenCombo weighted target buffers (set to 3) with a shader effect, and drives those
 * weights from keyed animation steps. Per-device resources are kept in static lists that run in
 * parallel, keyed by the device's position, and are freed when the device raises Disposing. These
 * resources are the compiled effect in a shared container and three vertex declarations for two,
 * three and four streams. InitializeCharacter must run first so the device is registered;
 * RenderBegin then caches the effect and declarations on the instance the first time the skin is
 * visible. UpdateCharacterDetail and UpdateAsMainCharacter write advancedTweeningPositions, and
 * the solid, transparent, texture-overlay and glow render paths all read it to pick which nonzero
 * targets to bind.
 */
using System;
using System.Drawing;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;
namespace LanlaNor
{
	///<summary>
	/// Represents an AdvancedTweeningCharacter, which inherits from BaseTweeningCharacter, and can create visual effect by tweening effect. 
	///</summary>
    [Character("AdvancedTweeningObject", IsMeshObject = true, CanExportToXFile = true)]
    public class AdvancedTweeningCharacter : BaseTweeningCharacter
	{
		#region private data members
		/// <summary>
		/// Effect for this character's device, fetched from the shared container on the first
		/// visible RenderBegin. It is set back to null whenever setting a parameter throws, so the
		/// next RenderBegin fetches it again after the container rebuilt it; DrawGlow draws nothing
		/// while it is null.
		/// </summary>
		private Microsoft.DirectX.Direct3D.Effect adVancedTweeningEffct = null;
		/// <summary>
		/// Cached reference to the device's declaration array; entry k describes a layout with k +
		/// 2 streams (the base plus k + 1 targets), so the render paths index it with the number of
		/// active targets minus one.
		/// </summary>
		private Microsoft.DirectX.Direct3D.VertexDeclaration[] TweenVertexDeclarations;
		#endregion

        #region GetVertexShaderVertexDeclarations
        /// <summary>
        /// Looks up the declarations built for this device in SetStaticProperties; the result is
        /// null when the device was never registered or its slot is null.
        /// </summary>
        private static VertexDeclaration[] GetTweenVertexDeclarations(Device device)
        {
            return (Microsoft.DirectX.Direct3D.VertexDeclaration[])GetStaticDeviceObject(AdvancedTweeningCharacter.arTweenVertexDeclarations, device);
        }
        #endregion

        #region GetDeviceIndex,GetStaticDeviceObject,SetStaticProperties,device_Disposing
        /// <summary>
        /// Linear search of the static devices list using the == operator on Device. The position
        /// found is also the index into arTweenVertexDeclarations, and -1 means the device is not
        /// registered.
        /// </summary>
        private static int GetDeviceIndex(Device device)
        {
            for (int i = 0; i < AdvancedTweeningCharacter.devices.Count; i++)
            {
                if ((Device)AdvancedTweeningCharacter.devices[i] == device)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the per-device entry from a list kept in parallel to devices. It returns null
        /// instead of throwing when the device is unknown (-1), when the list is shorter than
        /// devices, or when the slot holds null.
        /// </summary>
        private static object GetStaticDeviceObject(ArrayList objects, Device device)
        {
            int i = GetDeviceIndex(device);
            if (i > -1 && i < objects.Count && objects[i] != null)
            {
                return objects[i];
            }
            return null;
        }

        /// <summary>
        /// Builds the effect in the shared container for this device. On the device's first
        /// registration only, it also appends the device to devices, subscribes to its Disposing
        /// event and creates the three declarations. devices and arTweenVertexDeclarations each
        /// grow by one entry here, so a given index refers to the same device in both lists.
        /// </summary>
        private static void SetStaticProperties(Device device)
        {
            // BuildEffect runs on every call, including for an already registered device; the
            // guard below covers only the list entries and the declarations.
            AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
            if (GetDeviceIndex(device) == -1)
            {
                AdvancedTweeningCharacter.devices.Add(device);
                // The handler is static, so the device keeps no reference to any character
                // instance; it removes this device's entries from both static lists when the
                // device goes away.
                device.Disposing += new EventHandler(device_Disposing);
                // Global cap on targets blended at once, shared by all devices; it matches the
                // three declarations built below and the TweenPos1 to TweenPos3 parameters set
                // when rendering.
                AdvancedTweeningCharacter.MaxAdvancedTweenCombo = 3;
                // Slot 0 holds the 2-stream layout (base plus one target), slot 1 the 3-stream
                // layout and slot 2 the 4-stream layout.
                VertexDeclaration[] vds = new VertexDeclaration[3];
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Every stream carries the same 36-byte vertex: position at offset 0 (12
                        // bytes), blend weight at 12 (4 bytes), normal at 16 (12 bytes) and
                        // texture coordinate at 28 (8 bytes). Stream k uses usage index k, which
                        // lets the shader tell the base and each target apart by semantic index.
                        VertexElement[] dec;
                        if (i == 0)
                        {
                            // Two streams: four elements each for streams 0 and 1, plus the end
                            // marker, gives 9 entries.
                            dec = new VertexElement[9]{
					               new VertexElement(0, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 0),
					               new VertexElement(0, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 0),
					               new VertexElement(0, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 0),
                                   new VertexElement(0, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),

					               new VertexElement(1, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 1),
					               new VertexElement(1, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 1),
					               new VertexElement(1, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 1),
                                   new VertexElement(1, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
					               VertexElement.VertexDeclarationEnd
				               };
                        }
                        else if (i == 1)
                        {
                            // Three streams: 3 * 4 elements plus the end marker gives 13 entries.
                            dec = new VertexElement[13]{
					               new VertexElement(0, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 0),
					               new VertexElement(0, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 0),
					               new VertexElement(0, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 0),
                                   new VertexElement(0, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),

					               new VertexElement(1, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 1),
					               new VertexElement(1, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 1),
					               new VertexElement(1, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 1),
                                   new VertexElement(1, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
					                  
					               new VertexElement(2, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 2),
					               new VertexElement(2, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 2),
					               new VertexElement(2, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 2),
                                   new VertexElement(2, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 2),
					               VertexElement.VertexDeclarationEnd
				               };

                        }
                        else
                        {
                            // Four streams: 4 * 4 elements plus the end marker gives 17 entries.
                            dec = new VertexElement[17]{
					               new VertexElement(0, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 0),
					               new VertexElement(0, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 0),
					               new VertexElement(0, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 0),
                                   new VertexElement(0, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),

					               new VertexElement(1, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 1),
					               new VertexElement(1, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 1),
					               new VertexElement(1, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 1),
                                   new VertexElement(1, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
					                  
					               new VertexElement(2, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 2),
					               new VertexElement(2, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 2),
					               new VertexElement(2, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 2),
                                   new VertexElement(2, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 2),
					              
					               new VertexElement(3, 0, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Position, 3),
					               new VertexElement(3, 12, DeclarationType.Float1,
						              DeclarationMethod.Default, DeclarationUsage.BlendWeight, 3),
					               new VertexElement(3, 16, DeclarationType.Float3,
						              DeclarationMethod.Default, DeclarationUsage.Normal, 3),
                                   new VertexElement(3, 28, DeclarationType.Float2,
						              DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 3),
					               VertexElement.VertexDeclarationEnd
				               };

                        }
                        // If this constructor throws, the empty catch ends the loop and the later
                        // slots stay null. The partly filled array is still stored below, so the
                        // device and declaration lists keep the same length.
                        vds[i] = new VertexDeclaration(device, dec);

                    }
                }
                catch
                {
                }

                // Added after devices.Add above, so its index equals the device's index from
                // GetDeviceIndex.
                AdvancedTweeningCharacter.arTweenVertexDeclarations.Add(vds);
            }
        }

        /// <summary>
        /// Releases everything registered for the device: its effect in the container, then each
        /// non-null declaration, then both list entries. The index is read before devices.Remove,
        /// because removing the device first would shift positions and the wrong declaration array
        /// would be removed.
        /// </summary>
        private static void device_Disposing(object sender, System.EventArgs e)
        {
            Device device = (Device)sender;
            AdvancedTweeningCharacter.effectContainer.DeleteEffect(device);
            int i = GetDeviceIndex(device);
            if (i != -1)
            {
                VertexDeclaration[] vds = (VertexDeclaration[])AdvancedTweeningCharacter.arTweenVertexDeclarations[i];
                foreach (VertexDeclaration vd in vds)
                {
                    if (vd != null)
                    {
                        vd.Dispose();
                    }
                }
                // RemoveAt here and Remove below drop the same position from both lists, so later
                // devices stay aligned with their declarations.
                AdvancedTweeningCharacter.arTweenVertexDeclarations.RemoveAt(i);
            }
            AdvancedTweeningCharacter.devices.Remove(device);
        }
        #endregion
             
        #region public member datas

        /// <summary>
        /// Weight for each morph target: entry i is sent to the shader as the weight of tweenVBs[i
        /// + 1], since tweenVBs[0] is always bound as the base. Zero entries are skipped when
        /// rendering. CreateAnimationBlendingCharacter, the updates and the render paths read its
        /// Length without a null check, so it must be set before they run.
        /// </summary>
        public float[] advancedTweeningPositions;
        /// <summary>
        /// Images of this character's skin. Dispose and ChangeCharacterSkin dispose them, while
        /// Clone and ChangeCharacterSkin share the array by reference with other characters.
        /// </summary>
        public System.Drawing.Image[] bitmaps = null;
        /// <summary>
        /// Per-mesh descriptions; in this class they are only passed along by Clone and
        /// ChangeCharacterSkin, which share the array reference.
        /// </summary>
        public string[] meshDescriptions = null;
        #endregion

        #region constructors
        /// <summary>
        /// Constructs a AdvancedTweeningCharacter object. 
        /// </summary>
		public AdvancedTweeningCharacter() : base()
		{
		}

		/// <summary>
		/// Passes every argument through to BaseTweeningCharacter unchanged; the tween weights,
		/// bitmaps and descriptions keep their field defaults and must be filled afterwards.
		/// </summary>
		public AdvancedTweeningCharacter(int characterID,int meshID,string meshGUID,bool isMeshIntrinsic,string characterName,string typeName,string characterGroupName,string characterGuid,bool isCharacterIntrinsic,
            string bodyMeshPath,string bodyMeshFileName,AbstractGraphicWindow graphicWindow,bool isInDesignMode,bool isInModifying)
            : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic,
                   bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
		{
		}
        #endregion

        #region Initialize Device objects
        
        /// <summary>
        /// Initializes the character, setting up the shared device objects on first use of the device. 
        /// </summary>
        public override bool InitializeCharacter(Device device)
        {
            // Registration happens once per device, so characters created later on the same device
            // reuse its effect and declarations; the base initialization runs in every case.
            if (GetDeviceIndex(device) == -1)
            {
                SetStaticProperties(device);
            }

            return base.InitializeCharacter(device);
        }
        #endregion

        #region Clone/ChangeCharacterSkin
        /// <summary>
        /// clone the current Character, the returned Character will have some data shared with original one.
        /// </summary> 
        public override Character Clone()
        {
            // Uses the parameterless constructor and lets base.Clone fill in the base state. The
            // three arrays are assigned by reference, so the clone and this character share
            // storage. In-place writes, such as those in UpdateAsMainCharacter, are seen by both
            // until one replaces its array reference, which UpdateCharacterDetail does when
            // lengths match.
            AdvancedTweeningCharacter aChar = new AdvancedTweeningCharacter();
            aChar.advancedTweeningPositions = this.advancedTweeningPositions;
            aChar.meshDescriptions = this.meshDescriptions;
            aChar.bitmaps = this.bitmaps;

            return base.Clone(aChar);
        }

        /// <summary>
        /// creates the AnimationBlendingCharacter related to this Character, copying the current tweening positions.
        /// </summary>
        /// <param name="createEmbededBlendingCharacterToo">sets whether or not to create the embededBlendingCharacter for this character.</param>
        public override void CreateAnimationBlendingCharacter(bool createEmbededBlendingCharacterToo)
        {
            // The blending character gets its own weight array, copied element by element, so
            // later writes to this character's weights do not change the snapshot it holds.
            // Bitmaps and descriptions are not copied here.
            animationBlendingCharacter = new AdvancedTweeningCharacter();
            AdvancedTweeningCharacter tweenChar = (AdvancedTweeningCharacter)animationBlendingCharacter;

            tweenChar.advancedTweeningPositions = new float[this.advancedTweeningPositions.Length];
            for (int i = 0; i < advancedTweeningPositions.Length; i++)
            {
                tweenChar.advancedTweeningPositions[i] = this.advancedTweeningPositions[i];
            }
            // Runs after the weights are copied; the base-class FillAnimationBlendingCharacter
            // completes the rest of the blending character.
            FillAnimationBlendingCharacter(createEmbededBlendingCharacterToo);

        }

        /// <summary>
        /// ChangeCharacterSkin changes the current character's mesh by copying the mesh from another character. 
        /// </summary>
        /// <param name="characterWithNewSkin">The character that has the new mesh skin, the current Character will copy mesh from this one by calling ChangeCharacterSkin.</param>
        public override void ChangeCharacterSkin(Character characterWithNewSkin)
        {
            // The cast throws InvalidCastException for any other Character type. When the number
            // of tween vertex buffers differs, the method does nothing at all, not even the base
            // skin change.
            AdvancedTweeningCharacter newSkinChar = (AdvancedTweeningCharacter)characterWithNewSkin;
            if (this.tweenVBs.Length == newSkinChar.tweenVBs.Length)
            {
                // True when the graphic window finds no other character of the same generic type
                // for this character ID, mesh ID and palette modifier. In that case no other
                // character is reported as sharing these bitmaps, so they are freed before being
                // replaced.
                bool needDisposeSkin = graphicWindow.FindSameGenericTypeCharacter(this.characterID, this.meshID, this.meshPaletteEntriesModifier, this) == null;
                if (needDisposeSkin && this.bitmaps != null)
                {
                    foreach (System.Drawing.Image img in this.bitmaps)
                    {
                        // The cast to Bitmap throws if an element is an Image of another kind;
                        // null entries pass the cast and are skipped.
                        System.Drawing.Bitmap bit = (Bitmap)img;
                        if (bit != null)
                        {
                            bit.Dispose();
                        }
                    }
                }
                // The other character's arrays are taken over by reference, not copied, so both
                // characters now share them.
                this.bitmaps = newSkinChar.bitmaps;
                this.meshDescriptions = newSkinChar.meshDescriptions;
                base.ChangeCharacterSkin(characterWithNewSkin);
            }
        }
        #endregion       

        #region UpdateAsMainCharacter/UpdateCharacterDetail
        /// <summary>
        /// Runs the base update first, then reshapes the weights during a blend. The blend position
        /// p runs from 0 to 1. Up to the midpoint the current weights fade toward zero, and past it
        /// the blending character's weights fade in, so the two weight sets are not combined in one
        /// frame.
        /// </summary>
        protected override void UpdateAsMainCharacter(float animationTimePos, int newTimeScalerReading, BaseSoundManager soundManager, Matrix matView, 
            bool isGoFree, bool canPlaySound, bool canBlend, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
        {
            base.UpdateAsMainCharacter(animationTimePos, newTimeScalerReading, soundManager, matView, isGoFree, canPlaySound, canBlend, canBlendPosition,
                    canBlendStartPosition, maintainPosition);

            //tweening blending calculate
            if (this.animationBlendingPos > 0)
            {
                // Second half: weights = (2p - 1) * blending weights. For p = 0.75 the factor is
                // 0.5, so a blending weight of 0.8 gives 0.4; at p = 1 the blending weights are
                // used as they are. The blending character's array must be at least as long as
                // this one.
                if (this.animationBlendingPos > 0.5)
                {
                    AdvancedTweeningCharacter tweeningCharacter =
                        (AdvancedTweeningCharacter)this.animationBlendingCharacter;
                    float blendFactor = 2 * animationBlendingPos - 1;
                    for (int i = 0; i < this.advancedTweeningPositions.Length; i++)
                    {
                        advancedTweeningPositions[i] = blendFactor *
                            tweeningCharacter.advancedTweeningPositions[i];
                    }
                }
                else
                {
                    // First half: weights are scaled in place by 1 - 2p. For p = 0.25 a weight of
                    // 0.6 becomes 0.3, and at p = 0.5 every weight becomes 0. Because it
                    // multiplies the stored values, the result depends on what the array held when
                    // this runs.
                    float blendFactor = 1 - 2 * animationBlendingPos;
                    for (int i = 0; i < this.advancedTweeningPositions.Length; i++)
                    {
                        advancedTweeningPositions[i] = blendFactor *
                             advancedTweeningPositions[i];
                    }
                }
            }
        }

        /// <summary>
        /// get the corresponding action step and the neighbor action steps according to the current time scale,
        /// and apply the interpolated tweening positions to this character.
        /// </summary>
        /// <param name="timeScaleReading">the time scale</param>
        /// <param name="currentTimeScalerReading">currentTimeScale</param>
        /// <param name="timeScalerReadingSaved">the static timeScale holder</param>
        /// <param name="isUpdateStepPositionToo">whether to update step position</param>
        /// <param name="withFreeFallEffect">whether free fall is implemented during the animation</param>
        /// <param name="isPlayingAnimation">whether NOT in design mode</param>
        public override void UpdateCharacterDetail(float timeScaleReading, int currentTimeScalerReading, ref int timeScalerReadingSaved, 
            bool isUpdateStepPositionToo, bool withFreeFallEffect, bool isPlayingAnimation, bool isGoFreeAnimation, bool isSettingDynamicStepPosition,
            bool isSettingFreeFall)
        {
            // Finds the keyed steps around the current time and derives the weights from them;
            // when no current step exists, the weights keep their previous values. The base update
            // runs last, after the weights are written.
            BaseStep lastAction = null;
            BaseStep currentAction = null;
            BaseStep nextAction = null;
            // The bone action and its additional action must exist; the additional action owns the
            // keyed steps searched below.
            AdditionalAction aa = this.boneAction.additionalAction;

            float stepTimeScaleReading = timeScaleReading;//contain the time scale of current step

            int currentActionIndex = 0;
            int nextActionIndex = 0;
            int lastActionIndex = 0;
            
            // Returns the previous, current and next steps with their indices; only the current
            // and next steps affect the weights here.
            aa.GetPrevAndCurrentAndNextSteps(stepTimeScaleReading, out lastAction, out lastActionIndex,
                   out currentAction, out currentActionIndex, out nextAction, out nextActionIndex);



            // Each returned step is cast to TweenActionStep; a step of another type throws
            // InvalidCastException, while null stays null.
            BaseTweeningCharacter.TweenActionStep lastStep = (BaseTweeningCharacter.TweenActionStep)lastAction;
            BaseTweeningCharacter.TweenActionStep currentStep = (BaseTweeningCharacter.TweenActionStep)currentAction;
            BaseTweeningCharacter.TweenActionStep nextStep = (BaseTweeningCharacter.TweenActionStep)nextAction;

                        
            // set the tweening factors
            if (currentStep != null)
            {
                float[] newAdvancedTweeningPostions;
                if(nextStep != null)
                {
                    // Linear interpolation between the current and next key with an eased time.
                    // For keys at 10 and 20 and a reading of 15, the raw fraction is 0.5. If
                    // GetSoftedElapseTime returned 0.5, weights of 0.2 and 0.6 would give 0.2 +
                    // (0.6 - 0.2) * 0.5 = 0.4.
                    float[] nextAdvancedTweeningPostions = new float[currentStep.advancedTweeningPositions.Length];
                    for (int i = 0; i < currentStep.advancedTweeningPositions.Length; i++)
                    {
                        // The fraction is the same for every target and is recomputed on each pass
                        // of the loop; it relies on the next key having a later time than the
                        // current one. The current step's array length sets how many weights are
                        // produced, so the next step's array must be at least as long.
                        float elapseTime = (timeScaleReading - currentStep.timeScaleReading) / (nextStep.timeScaleReading - currentStep.timeScaleReading);
                        float softedElapseTime = My3DUtil.GetSoftedElapseTime(elapseTime, currentStep);

                        nextAdvancedTweeningPostions[i] = currentStep.advancedTweeningPositions[i] + (nextStep.advancedTweeningPositions[i] - currentStep.advancedTweeningPositions[i]) * softedElapseTime;
                    }
                    newAdvancedTweeningPostions = nextAdvancedTweeningPostions;
                }
                else
                {
                    // Last key (no next step): a copy of its weight array is used as is, so the
                    // step keeps its own values.
                    newAdvancedTweeningPostions = (float[])currentStep.advancedTweeningPositions.Clone();
                }              

                // With equal lengths, the new array replaces the reference, which also ends any
                // sharing set up by Clone. With different lengths, only the first min(lengths)
                // entries are overwritten in place: for 5 stored weights and 3 new ones, entries 3
                // and 4 keep their old values.
                if(newAdvancedTweeningPostions.Length == this.advancedTweeningPositions.Length)
                {
                    this.advancedTweeningPositions = newAdvancedTweeningPostions;
                }
                else
                {
                    int minLength = this.advancedTweeningPositions.Length < newAdvancedTweeningPostions.Length ? this.advancedTweeningPositions.Length : newAdvancedTweeningPostions.Length;
                    for(int i = 0; i < minLength; i++)
                    {
                        advancedTweeningPositions[i] = newAdvancedTweeningPostions[i];
                    }
                }                
            }
                        
            // The base update runs after the tween weights are written, with all arguments passed
            // through unchanged.
            base.UpdateCharacterDetail(timeScaleReading, currentTimeScalerReading, ref timeScalerReadingSaved, isUpdateStepPositionToo, withFreeFallEffect, isPlayingAnimation, isGoFreeAnimation, isSettingDynamicStepPosition, isSettingFreeFall);
        }              
        #endregion

        #region RenderBegin/RenderAdvancedTween/RenderAdvancedTweenSecondPass
        /// <summary>
        /// Entry point for both render passes, drawing nothing unless the skin is visible. The
        /// first visible call caches the device's effect and declarations on this instance. The
        /// solid pass draws the opaque subsets; the other pass draws the translucent subsets, the
        /// texture overlay and then the bone action's effect.
        /// </summary>
        protected override void RenderBegin()
        {
            if (this.skinVisible)
            {
                // Fetched only while the field is null, which covers the first render and the
                // render after a parameter failure cleared it.
                if (adVancedTweeningEffct == null)
                {
                    adVancedTweeningEffct = AdvancedTweeningCharacter.effectContainer.GetEffect(device);
                    this.TweenVertexDeclarations = GetTweenVertexDeclarations(device);
                }

                // A null effect from the container stops drawing for this frame, and the fetch is
                // tried again on the next call.
                if (adVancedTweeningEffct == null)
                {
                    return;// if vertex shader not supported
                }

                // renderSolidMaterials selects which pass this call is, and the two if blocks
                // exclude each other. Both need the current step to be absent or visible and the
                // character to be in view.
                if (renderSolidMaterials)
                {

                    if (this.currentActionStep == null || (this.currentActionStep != null && this.currentActionStep.visible == true))
                    {
                        if (this.IsInView)
                        {
                            RenderAdvancedTween(false);
                        }
                    }
                }
                if (!renderSolidMaterials)
                {
                    if (this.currentActionStep == null || (this.currentActionStep != null && this.currentActionStep.visible == true))
                    {
                        if (this.IsInView)
                        {
                            RenderAdvancedTween(true);
                            // The bone action's effect is drawn only in the transparent pass,
                            // after the character's own translucent subsets.
                            if (this.boneAction != null)
                            {
                                this.boneAction.RenderEffect();
                            }
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Draws the morphed mesh for one pass. It selects up to MaxAdvancedTweenCombo nonzero
		/// weights and binds the base and chosen targets to consecutive streams with the matching
		/// declaration. It then sets camera, light and weight parameters and draws each attribute
		/// range whose material fits the pass. Any failure while setting parameters drops the
		/// cached effect, rebuilds it and returns without drawing.
		/// </summary>
		private void RenderAdvancedTween(bool drawMaterialWithTransparent)
		{

			// With no buffers there is nothing to draw; the fallback below also reads tweenVBs[1]
			// and advancedTweeningPositions[0], so drawing needs a base plus at least one target
			// buffer and at least one weight.
			if (tweenVBs.Length == 0)
			{
				return;
			}															
            VertexBuffer[] tweenStreams;
            float[] actualTweenPositions;

            // Buffers and weights are collected in two lists in the same order, so element k of
            // one belongs to element k of the other.
            System.Collections.ArrayList activeTargetPositions = new System.Collections.ArrayList();
            System.Collections.ArrayList activePositionWeigts = new System.Collections.ArrayList();
                       
            // Weight i belongs to tweenVBs[i + 1]. Scanning stops at the last buffer or after
            // MaxAdvancedTweenCombo nonzero weights, taken in array order rather than by size.
            // With 7 buffers and weights [0, 0.4, 0, 0.7, 0.2, 0.9], targets 2, 4 and 5 are chosen
            // and the 0.9 for target 6 is dropped.
            for (int i = 0; i < advancedTweeningPositions.Length; i++)
            {
                if ((i + 1) > (tweenVBs.Length - 1))
                {
                    break;
                }
                if (advancedTweeningPositions[i] != 0)
                {
                    activeTargetPositions.Add(tweenVBs[i + 1]);
                    activePositionWeigts.Add(advancedTweeningPositions[i]);
                }

                // The cap is checked after each addition, so the scan ends as soon as the third
                // nonzero weight is taken.
                if (activeTargetPositions.Count == MaxAdvancedTweenCombo)
                {
                    break;
                }
            }

            if (activeTargetPositions.Count > 0)
            {
                // Stream 0 is always the base buffer and stream k the k-th selected target,
                // matching the usage indices in the declarations.
                tweenStreams = new VertexBuffer[activeTargetPositions.Count + 1];
                tweenStreams[0] = tweenVBs[0];
                for (int i = 0; i < activeTargetPositions.Count; i++)
                {
                    tweenStreams[i + 1] = (VertexBuffer)activeTargetPositions[i];
                }

                // Weights are unboxed in the same order as the buffers, so TweenPos k pairs with
                // stream k.
                actualTweenPositions = new float[activePositionWeigts.Count];
                for (int i = 0; i < activePositionWeigts.Count; i++)
                {
                    actualTweenPositions[i] = (float)activePositionWeigts[i];
                }
            }
            else
            {
                // No nonzero weight was found: one target is still bound with weight
                // advancedTweeningPositions[0], which the scan found to be zero, so the two-stream
                // technique draws the base shape.
                tweenStreams = new VertexBuffer[2];
                tweenStreams[0] = tweenVBs[0];
                tweenStreams[1] = tweenVBs[1];

                actualTweenPositions = new float[1];
                actualTweenPositions[0] = advancedTweeningPositions[0];
            }

            // One target uses declaration 0 (2 streams), two targets use declaration 1 and three
            // use declaration 2.
            device.VertexDeclaration = this.TweenVertexDeclarations[actualTweenPositions.Length - 1]; 			
			// The world transform comes from the root's first child frame when one exists,
			// otherwise from the root itself. When tweenExplosionSize is nonzero, the product
			// undoes this.Matrix, applies tweenExplodeMatrice and then reapplies this.Matrix, in
			// Direct3D's row-vector order.
			FrameDerived dframe = frameRoot.FrameFirstChild != null? (FrameDerived)frameRoot.FrameFirstChild:frameRoot;
            Matrix worldMatrix;
			if (this.tweenExplosionSize != 0)
			{
				worldMatrix = dframe.CombinedTransformationMatrix * Matrix.Invert(this.Matrix)*tweenExplodeMatrice*this.Matrix;
			}
			else
			{
				worldMatrix = dframe.CombinedTransformationMatrix ;
			}

            // Set effect handles
            Effect effect = adVancedTweeningEffct;
            // EyeLocation has w = 1 as a point, and ViewProj is view times projection. Any
            // exception from SetValue in this block goes to the catch that follows it.
            try
            {
                effect.SetValue("World", worldMatrix);
                effect.SetValue("EyeLocation", new Vector4(graphicWindow.vEyePt.X, 
                    graphicWindow.vEyePt.Y, graphicWindow.vEyePt.Z, 1.0f)); 	
                effect.SetValue( "ViewProj", graphicWindow.matView * graphicWindow.matProj); 			
                
                // Light directions are negated and given w = 0, so the shader receives the
                // direction toward each light. A light switched off in the graphic window gets a
                // zero direction, but its colors are still passed.
                if (device.RenderState.Lighting)
                {
                    if (graphicWindow.lights[0].Enabled)
                    {
                        Vector3 vec3Dir = device.Lights[0].Direction;
                        vec3Dir.Normalize();
                        effect.SetValue( "LightDir0", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                        effect.SetValue( "LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, 
                            device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 
                            device.Lights[0].DiffuseColor.Alpha));
                        effect.SetValue("LightColorSpecular0", new Vector4(device.Lights[0].SpecularColor.Red, device.Lights[0].SpecularColor.Green, device.Lights[0].SpecularColor.Blue, device.Lights[0].SpecularColor.Alpha));
                    }
                    else
                    {
                        Vector3 vec3Dir = Vector3.Empty;
                        effect.SetValue("LightDir0", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                        effect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red,
                            device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue,
                            device.Lights[0].DiffuseColor.Alpha));
                        effect.SetValue("LightColorSpecular0", new Vector4(device.Lights[0].SpecularColor.Red, device.Lights[0].SpecularColor.Green, device.Lights[0].SpecularColor.Blue, device.Lights[0].SpecularColor.Alpha));
                    }

                    if (graphicWindow.lights[1].Enabled)
                    {
                        Vector3 vec3Dir = device.Lights[1].Direction;
                        vec3Dir.Normalize();
                        effect.SetValue("LightDir1", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                        effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red,
                            device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue,
                            device.Lights[1].DiffuseColor.Alpha));
                        effect.SetValue("LightColorSpecular1", new Vector4(device.Lights[1].SpecularColor.Red, device.Lights[1].SpecularColor.Green, device.Lights[1].SpecularColor.Blue, device.Lights[1].SpecularColor.Alpha));
                    }
                    else
                    {
                        Vector3 vec3Dir = Vector3.Empty;
                        effect.SetValue("LightDir1", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                        effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red,
                            device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue,
                            device.Lights[1].DiffuseColor.Alpha));
                        effect.SetValue("LightColorSpecular1", new Vector4(device.Lights[1].SpecularColor.Red, device.Lights[1].SpecularColor.Green, device.Lights[1].SpecularColor.Blue, device.Lights[1].SpecularColor.Alpha));
                    }
                }
                else
                {
                    // With device lighting off, both directions are zero; colors are still passed
                    // so every light parameter has a value.
                    effect.SetValue( "LightDir0", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
                    effect.SetValue( "LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, 
                        device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, 
                        device.Lights[0].DiffuseColor.Alpha));
                    effect.SetValue("LightColorSpecular0", new Vector4(device.Lights[0].SpecularColor.Red, device.Lights[0].SpecularColor.Green, device.Lights[0].SpecularColor.Blue, device.Lights[0].SpecularColor.Alpha));

                    effect.SetValue("LightDir1", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
                    effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red,
                        device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue,
                        device.Lights[1].DiffuseColor.Alpha));
                    effect.SetValue("LightColorSpecular1", new Vector4(device.Lights[1].SpecularColor.Red, device.Lights[1].SpecularColor.Green, device.Lights[1].SpecularColor.Blue, device.Lights[1].SpecularColor.Alpha));
                }
            }
            catch
            {
                // Recovery from a failed parameter: the cached effect is dropped and rebuilt in
                // the shared container, so the next RenderBegin fetches it anew. Specular and
                // blending are switched off because this return skips the state reset at the end
                // of the method.
                adVancedTweeningEffct = null;
                AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                device.RenderState.SpecularEnable = false;
                device.RenderState.AlphaBlendEnable = false;
                return;
            }

            // Each count sets that many TweenPos parameters and binds count + 1 streams, all with
            // stride tweenVertexSize; the stream numbers must agree with the declaration chosen
            // above.
            if (actualTweenPositions.Length == 1)
            {
                try
                {
                    effect.SetValue("TweenPos1", actualTweenPositions[0]); 			
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.SpecularEnable = false;
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                device.SetStreamSource(0, tweenStreams[0],0,tweenVertexSize);
                device.SetStreamSource(1, tweenStreams[1],0,tweenVertexSize);
            }
            else if (actualTweenPositions.Length == 2)
            {
                try
                {
                    effect.SetValue("TweenPos1", actualTweenPositions[0]); 			
                    effect.SetValue("TweenPos2", actualTweenPositions[1]); 			
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.SpecularEnable = false;
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                device.SetStreamSource(0, tweenStreams[0],0,tweenVertexSize);
                device.SetStreamSource(1, tweenStreams[1],0,tweenVertexSize);
                device.SetStreamSource(2, tweenStreams[2],0,tweenVertexSize);
            }
            else if (actualTweenPositions.Length == 3)
            {
                try
                {
                    effect.SetValue("TweenPos1", actualTweenPositions[0]); 			
                    effect.SetValue("TweenPos2", actualTweenPositions[1]); 			
                    effect.SetValue("TweenPos3", actualTweenPositions[2]); 			
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.SpecularEnable = false;
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                device.SetStreamSource(0, tweenStreams[0],0,tweenVertexSize);
                device.SetStreamSource(1, tweenStreams[1],0,tweenVertexSize);
                device.SetStreamSource(2, tweenStreams[2],0,tweenVertexSize);
                device.SetStreamSource(3, tweenStreams[3],0,tweenVertexSize);
            }
            else
            {
                return;
            }
            // All streams share one index buffer, so each target buffer is addressed with the base
            // buffer's vertex indices.
            device.Indices = tweenIB;

            // Solid pass: nothing is drawn while the whole character is drawn transparent.
            // Otherwise only subsets with diffuse alpha 255 and an alpha-free texture are drawn,
            // and the rest are left to the transparent pass.
            if (!drawMaterialWithTransparent)
            {
                if (!this.drawInTransparent)
                {
                    for (int i = 0; i < tweenMaterials.Length; i++)
                    {
                        Material material = tweenMaterials[i].Material3D;
                        // The material index i addresses tweenMaterials, tweenTextures and
                        // textureAlphaStates alike, and attribute ranges with AttribId i select
                        // its faces.
                        if (material.Diffuse.A >= 255 && !(bool)textureAlphaStates[i])
                        {
                            if (this.drawInTransparent && this.drawInWireFrame)
                            {
                                material = new Material();
                                material.Diffuse = Color.White;
                                material.Ambient = material.Diffuse;
                                material.Emissive = material.Diffuse;
                            }
                            // Device specular is enabled only when the material's specular red,
                            // green or blue is nonzero.
                            if ((material.Specular.R == 0 && material.Specular.G == 0 && material.Specular.B == 0))
                            {
                                device.RenderState.SpecularEnable = false;
                            }
                            else
                            {
                                device.RenderState.SpecularEnable = true;
                            }

                            Texture texture = (Texture)tweenTextures[i];

                            device.Material = material;
                            device.SetTexture(0, texture);
                            // Every range whose AttribId is i is drawn separately, with the
                            // parameters set inside this loop.
                            foreach (AttributeRange range in this.tweenAttributeRanges)
                            {
                                if (range.AttribId == i)
                                {
                                    // The render-state ambient is a byte color, scaled to 0..1
                                    // before being added to the ambient of each light enabled in
                                    // the graphic window.
                                    Color ambient = device.RenderState.Ambient;
                                    ColorValue graphicAmbient = new ColorValue((float)ambient.R / 255f, (float)ambient.G / 255f, (float)ambient.B / 255f);
                                    try
                                    {
                                        if (device.RenderState.Lighting)
                                        {
                                            // Ambient per channel = material ambient * (scene
                                            // ambient + ambient of enabled lights). For a material
                                            // red of 0.5, a scene ambient red of 51 (0.2), light 0
                                            // ambient 0.3 and light 1 off, the red sent is 0.5 *
                                            // (0.2 + 0.3) = 0.25. The sum is not clamped.
                                            float ar = material.AmbientColor.Red * (graphicAmbient.Red +
                                                (graphicWindow.lights[0].Enabled ? device.Lights[0].AmbientColor.Red : 0.0f) +
                                                (graphicWindow.lights[1].Enabled ? device.Lights[1].AmbientColor.Red : 0.0f));
                                            float ag = material.AmbientColor.Green * (graphicAmbient.Green +
                                                (graphicWindow.lights[0].Enabled ? device.Lights[0].AmbientColor.Green : 0.0f) +
                                                (graphicWindow.lights[1].Enabled ? device.Lights[1].AmbientColor.Green : 0.0f));
                                            float ab = material.AmbientColor.Blue * (graphicAmbient.Blue +
                                                (graphicWindow.lights[0].Enabled ? device.Lights[0].AmbientColor.Blue : 0.0f) +
                                                (graphicWindow.lights[1].Enabled ? device.Lights[1].AmbientColor.Blue : 0.0f));
                                            float aa = material.AmbientColor.Alpha;

                                            effect.SetValue("AmbientColor", new Vector4(ar, ag, ab, aa));
                                            effect.SetValue("DiffuseIn", new Vector4(material.DiffuseColor.Red,
                                                material.DiffuseColor.Green, material.DiffuseColor.Blue,
                                                material.DiffuseColor.Alpha));
                                            effect.SetValue("SpecularPower", material.SpecularSharpness);
                                            effect.SetValue("SpecularColor", new Vector4(material.SpecularColor.Red,
                                                material.SpecularColor.Green, material.SpecularColor.Blue,
                                                material.SpecularColor.Alpha));
                                        }
                                        else
                                        {
                                            // With lighting off only the ambient is zeroed;
                                            // diffuse and specular parameters keep whatever was
                                            // set last.
                                            effect.SetValue("AmbientColor", new Vector4(0f, 0f, 0f, 0f));
                                        }
                                    }
                                    catch
                                    {
                                        adVancedTweeningEffct = null;
                                        AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                                        device.RenderState.SpecularEnable = false;
                                        device.RenderState.AlphaBlendEnable = false;
                                        return;
                                    }
                                    // The technique name combines the number of active targets
                                    // with a specular suffix. The plain version is chosen when the
                                    // material's Specular equals Color.Empty or the character is
                                    // drawn transparent.
                                    if (actualTweenPositions.Length == 1)
                                    { 
                                        if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                        {
                                            effect.Technique = "Tween1";
                                        }
                                        else
                                        {
                                            effect.Technique = "Tween1Specular";
                                        }
                                    }
                                    else if (actualTweenPositions.Length == 2)
                                    {
                                        if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                        {
                                            effect.Technique = "Tween2";
                                        }
                                        else
                                        {
                                            effect.Technique = "Tween2Specular";
                                        }
                                    }
                                    else if (actualTweenPositions.Length == 3)
                                    {
                                        if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                        {
                                            effect.Technique = "Tween3";
                                        }
                                        else
                                        {
                                            effect.Technique = "Tween3Specular";
                                        }
                                    }
                                    else
                                    {
                                        return;
                                    }

                                    // Apply the technique contained in the effect 
                                    int cPasses = effect.Begin(0);
                                    // Begin returns the number of passes in the chosen technique,
                                    // and each pass draws the same range. The start index is
                                    // FaceStart * 3 because a triangle list uses three indices per
                                    // face: a range at face 100 with 40 faces starts at index 300
                                    // and draws 40 triangles.
                                    for (int iPass = 0; iPass < cPasses; iPass++)
                                    {
                                        // Set up the vertex shader renderstates
                                        effect.Pass(iPass);
                                        // Draw the triangles using Shaders function
                                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.tweenVertices, range.FaceStart * 3, range.FaceCount);
                                    }

                                    // End the effect
                                    effect.End();
                                }
                            }
                        }
                    }
                }
            }
            else//draw in trans
            {
                // Transparent pass: standard source-alpha blending, giving source * alpha +
                // destination * (1 - alpha).
                device.RenderState.AlphaBlendEnable = true;
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;


                for (int i = 0; i < tweenMaterials.Length; i++)
                {
                    Material material;
                    Texture texture;
                    // Normally the subset's own material and texture are used. When the whole
                    // character is drawn transparent, a shared transparent material replaces every
                    // material and no texture is bound; there is one such material for selected
                    // characters and one for unselected ones.
                    if (!this.drawInTransparent)
                    {
                        material = tweenMaterials[i].Material3D;
                        texture = (Texture)tweenTextures[i];
                    }
                    else
                    {
                        if (isSelectedForAnimationDesign)
                        {
                            material = Character.transParentMaterialSelected;
                        }
                        else
                        {
                            material = Character.transparentMaterialUnselected;
                        }
                        texture = null;
                    }
                    // Only subsets that are translucent by material alpha or by texture alpha are
                    // drawn here. Outside drawInTransparent mode this test is the exact opposite
                    // of the solid pass's test, so each subset is drawn by one pass only.
                    if (material.Diffuse.A != 255 || (bool)this.textureAlphaStates[i])
                    {
                        // Transparent wireframe mode swaps in a plain white material with matching
                        // ambient and emissive.
                        if (this.drawInTransparent && this.drawInWireFrame)
                        {
                            material = new Material();
                            material.Diffuse = Color.White;
                            material.Ambient = material.Diffuse;
                            material.Emissive = material.Diffuse;
                        }
                        if ((material.Specular.R == 0 && material.Specular.G == 0 && material.Specular.B == 0))
                        {
                            device.RenderState.SpecularEnable = false;
                        }
                        else
                        {
                            device.RenderState.SpecularEnable = true;
                        }
                        device.Material = material;
                        device.SetTexture(0, texture);

                        // Parameters, technique and draw calls follow the solid pass, using the
                        // material chosen above.
                        foreach (AttributeRange range in this.tweenAttributeRanges)
                        {
                            if (range.AttribId == i)
                            {
                                Color ambient = device.RenderState.Ambient;
                                ColorValue graphicAmbient = new ColorValue((float)ambient.R / 255f, (float)ambient.G / 255f, (float)ambient.B / 255f);
                                try
                                {
                                    if (device.RenderState.Lighting)
                                    {
                                        float ar = material.AmbientColor.Red * (graphicAmbient.Red +
                                            (graphicWindow.lights[0].Enabled ? device.Lights[0].AmbientColor.Red : 0.0f) +
                                            (graphicWindow.lights[1].Enabled ? device.Lights[1].AmbientColor.Red : 0.0f));
                                        float ag = material.AmbientColor.Green * (graphicAmbient.Green +
                                            (graphicWindow.lights[0].Enabled ? device.Lights[0].AmbientColor.Green : 0.0f) +
                                            (graphicWindow.lights[1].Enabled ? device.Lights[1].AmbientColor.Green : 0.0f));
                                        float ab = material.AmbientColor.Blue * (graphicAmbient.Blue +
                                            (graphicWindow.lights[0].Enabled ? device.Lights[0].AmbientColor.Blue : 0.0f) +
                                            (graphicWindow.lights[1].Enabled ? device.Lights[1].AmbientColor.Blue : 0.0f));
                                        float aa = material.AmbientColor.Alpha;

                                        effect.SetValue("AmbientColor", new Vector4(ar, ag, ab, aa));
                                        effect.SetValue("DiffuseIn", new Vector4(material.DiffuseColor.Red,
                                            material.DiffuseColor.Green, material.DiffuseColor.Blue,
                                            material.DiffuseColor.Alpha));
                                        effect.SetValue("SpecularPower", material.SpecularSharpness);
                                        effect.SetValue("SpecularColor", new Vector4(material.SpecularColor.Red,
                                            material.SpecularColor.Green, material.SpecularColor.Blue,
                                            material.SpecularColor.Alpha));
                                    }
                                    else
                                    {
                                        effect.SetValue("AmbientColor", new Vector4(0f, 0f, 0f, 0f));
                                    }
                                }
                                catch
                                {
                                    adVancedTweeningEffct = null;
                                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                                    device.RenderState.SpecularEnable = false;
                                    device.RenderState.AlphaBlendEnable = false;
                                    return;
                                }
                                if (actualTweenPositions.Length == 1)
                                {
                                    if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                    {
                                        effect.Technique = "Tween1";
                                    }
                                    else
                                    {
                                        effect.Technique = "Tween1Specular";
                                    }
                                }
                                else if (actualTweenPositions.Length == 2)
                                {
                                    if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                    {
                                        effect.Technique = "Tween2";
                                    }
                                    else
                                    {
                                        effect.Technique = "Tween2Specular";
                                    }
                                }
                                else if (actualTweenPositions.Length == 3)
                                {
                                    if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                    {
                                        effect.Technique = "Tween3";
                                    }
                                    else
                                    {
                                        effect.Technique = "Tween3Specular";
                                    }
                                }
                                else
                                {
                                    return;
                                }
                                // Apply the technique contained in the effect 
                                int cPasses = effect.Begin(0);
                                for (int iPass = 0; iPass < cPasses; iPass++)
                                {
                                    // Set up the vertex shader renderstates
                                    effect.Pass(iPass);
                                    // Draw the triangles using Shaders function
                                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.tweenVertices, range.FaceStart * 3, range.FaceCount);
                                }
                                // End the effect
                                effect.End();
                            }
                        }
                    }
                }               
                // The texture overlay is drawn only in the transparent pass, after the translucent
                // subsets and with blending still enabled.
                this.RenderAdvancedTweenSecondPass();
            }
            // Both states are reset after every completed draw, so later draws start with specular
            // and blending off.
            device.RenderState.SpecularEnable = false;
            device.RenderState.AlphaBlendEnable = false;
        }

		/// <summary>
		/// Draws an extra blended layer with an animated texture over the morphed mesh. It runs
		/// only when the bone action's texture animation returns true for this mesh GUID, root
		/// frame name and animation texture position; that call also supplies the texture, its
		/// alpha and two flags. Stream selection and camera setup repeat those of
		/// RenderAdvancedTween. Failures rebuild the effect and return, and the caller then resets
		/// specular and blending.
		/// </summary>
		private void RenderAdvancedTweenSecondPass()
		{
            bool isUpSideTexture;
            bool isSingleLigntDirection;
            Microsoft.DirectX.Direct3D.Texture texture;
			float alpha;
            if (boneAction != null && boneAction.textureAnimationObject != null &&
                boneAction.textureAnimationObject.GetTextureAnimation(meshGUID, this.frameRoot.Name,
                this.animationTexturePos, out texture, out isUpSideTexture, out isSingleLigntDirection, out alpha))
            {
                
                if (tweenVBs.Length == 0)
                {
                    return;
                }
                VertexBuffer[] tweenStreams;
                float[] actualTweenPositions;
                System.Collections.ArrayList activeTargetPositions = new System.Collections.ArrayList();
                System.Collections.ArrayList activePositionWeigts = new System.Collections.ArrayList();

                // Same selection as in RenderAdvancedTween, made again from the current weights:
                // weight i goes with tweenVBs[i + 1], taking at most MaxAdvancedTweenCombo nonzero
                // weights in array order.
                for (int i = 0; i < advancedTweeningPositions.Length; i++)
                {
                    if ((i + 1) > (tweenVBs.Length - 1))
                    {
                        break;
                    }
                    if (advancedTweeningPositions[i] != 0)
                    {
                        activeTargetPositions.Add(tweenVBs[i + 1]);
                        activePositionWeigts.Add(advancedTweeningPositions[i]);
                    }

                    if (activeTargetPositions.Count == MaxAdvancedTweenCombo)
                    {
                        break;
                    }
                }

                if (activeTargetPositions.Count > 0)
                {
                    tweenStreams = new VertexBuffer[activeTargetPositions.Count + 1];
                    tweenStreams[0] = tweenVBs[0];
                    for (int i = 0; i < activeTargetPositions.Count; i++)
                    {
                        tweenStreams[i + 1] = (VertexBuffer)activeTargetPositions[i];
                    }

                    actualTweenPositions = new float[activePositionWeigts.Count];
                    for (int i = 0; i < activePositionWeigts.Count; i++)
                    {
                        actualTweenPositions[i] = (float)activePositionWeigts[i];
                    }
                }
                else
                {
                    tweenStreams = new VertexBuffer[2];
                    tweenStreams[0] = tweenVBs[0];
                    tweenStreams[1] = tweenVBs[1];

                    actualTweenPositions = new float[1];
                    actualTweenPositions[0] = advancedTweeningPositions[0];
                }

                device.VertexDeclaration = this.TweenVertexDeclarations[actualTweenPositions.Length - 1];
                FrameDerived dframe = frameRoot.FrameFirstChild != null ? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;
                Matrix worldMatrix;
                if (this.tweenExplosionSize != 0)
                {
                    worldMatrix = dframe.CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * tweenExplodeMatrice * this.Matrix;
                }
                else
                {
                    worldMatrix = dframe.CombinedTransformationMatrix;
                }

                // Set effect handles
                Effect effect = adVancedTweeningEffct;
                try
                {

                    effect.SetValue("World", worldMatrix);
                    effect.SetValue("EyeLocation", new Vector4(graphicWindow.vEyePt.X, graphicWindow.vEyePt.Y, graphicWindow.vEyePt.Z, 1.0f));
                    effect.SetValue("ViewProj", graphicWindow.matView * graphicWindow.matProj);
                    // Light 0 always gets its real direction. The single-light flag zeroes light
                    // 1's direction so only light 0 shades the overlay. Unlike the main pass, the
                    // graphic window's light switches are not checked here.
                    if (device.RenderState.Lighting)
                    {

                        Vector3 vec3Dir = device.Lights[0].Direction;
                        vec3Dir.Normalize();
                        effect.SetValue("LightDir0", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                        effect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, device.Lights[0].DiffuseColor.Alpha));


                        if (isSingleLigntDirection)
                        {
                            vec3Dir = Vector3.Empty;
                            effect.SetValue("LightDir1", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                            effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, device.Lights[1].DiffuseColor.Alpha));
                        }
                        else
                        {
                            vec3Dir = device.Lights[1].Direction;
                            vec3Dir.Normalize();
                            effect.SetValue("LightDir1", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                            effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, device.Lights[1].DiffuseColor.Alpha));
                        }

                    }
                    else
                    {
                        effect.SetValue("LightDir0", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
                        effect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, device.Lights[0].DiffuseColor.Alpha));

                        effect.SetValue("LightDir1", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
                        effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, device.Lights[1].DiffuseColor.Alpha));
                    }
                }
                catch
                {
                    // Only the effect is rebuilt here; render states are left to the caller, which
                    // turns specular and blending off after this method returns.
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    return;
                }
                // Weight parameters and stream bindings mirror the main pass: count weights and
                // count + 1 streams.
                if (actualTweenPositions.Length == 1)
                {
                    try
                    {
                        effect.SetValue("TweenPos1", actualTweenPositions[0]);
                    }
                    catch
                    {
                        adVancedTweeningEffct = null;
                        AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                        return;
                    }
                    device.SetStreamSource(0, tweenStreams[0], 0, tweenVertexSize);
                    device.SetStreamSource(1, tweenStreams[1], 0, tweenVertexSize);
                }
                else if (actualTweenPositions.Length == 2)
                {
                    try
                    {
                        effect.SetValue("TweenPos1", actualTweenPositions[0]);
                        effect.SetValue("TweenPos2", actualTweenPositions[1]);
                    }
                    catch
                    {
                        adVancedTweeningEffct = null;
                        AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                        return;
                    }
                    device.SetStreamSource(0, tweenStreams[0], 0, tweenVertexSize);
                    device.SetStreamSource(1, tweenStreams[1], 0, tweenVertexSize);
                    device.SetStreamSource(2, tweenStreams[2], 0, tweenVertexSize);
                }
                else if (actualTweenPositions.Length == 3)
                {
                    try
                    {
                        effect.SetValue("TweenPos1", actualTweenPositions[0]);
                        effect.SetValue("TweenPos2", actualTweenPositions[1]);
                        effect.SetValue("TweenPos3", actualTweenPositions[2]);
                    }
                    catch
                    {
                        adVancedTweeningEffct = null;
                        AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                        return;
                    }
                    device.SetStreamSource(0, tweenStreams[0], 0, tweenVertexSize);
                    device.SetStreamSource(1, tweenStreams[1], 0, tweenVertexSize);
                    device.SetStreamSource(2, tweenStreams[2], 0, tweenVertexSize);
                    device.SetStreamSource(3, tweenStreams[3], 0, tweenVertexSize);
                }
                else
                {
                    return;
                }
                device.Indices = tweenIB;
                // Blending is switched on once here, and the blend factors are chosen again for
                // each material below.
                device.RenderState.AlphaBlendEnable = true;
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

                for (int i = 0; i < tweenMaterials.Length; i++)
                {

                    // Specular enable still follows the subset's own material, while the drawn
                    // material is replaced by a white overlay material.
                    Material material = tweenMaterials[i].Material3D;
                    if ((material.Specular.R == 0 && material.Specular.G == 0 && material.Specular.B == 0))
                    {
                        device.RenderState.SpecularEnable = false;
                    }
                    else
                    {
                        device.RenderState.SpecularEnable = true;
                    }
                    Material newMaterial = new Material();
                    // Overlay opacity is alpha scaled to 0..255, rounded and capped. For alpha
                    // 0.5, 0.5 * 255 + 0.5 = 128; for 1.2 the value is capped at 255.
                    newMaterial.Diffuse = Color.FromArgb(System.Math.Min((int)(alpha * 255 + 0.5), 255), System.Drawing.Color.White);
                    // Upside textures blend additively (destination factor One), brightening what
                    // lies below; other textures use standard alpha blending.
                    if (isUpSideTexture)
                    {
                        device.RenderState.SourceBlend = Blend.SourceAlpha;
                        device.RenderState.DestinationBlend = Blend.One;
                    }
                    else
                    {
                        device.RenderState.SourceBlend = Blend.SourceAlpha;
                        device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                    }
                    // Single-light mode removes ambient and switches off device lights 1 and 2, so
                    // only light 0 colors the overlay; this method does not switch them back on.
                    if (isSingleLigntDirection)
                    {
                        newMaterial.Ambient = Color.Black;//no ambient
                        device.Lights[1].Enabled = false;//so will not affect the color
                        device.Lights[2].Enabled = false;//so will not affect the color
                    }
                    else
                    {
                        newMaterial.Ambient = Color.White;
                    }
                    // The overlay material is set on the device and also copied into the effect
                    // parameters below.
                    device.Material = newMaterial;

                    device.SetTexture(0, texture);
                    foreach (AttributeRange range in this.tweenAttributeRanges)
                    {
                        if (range.AttribId == i)
                        {
                            Color ambient = device.RenderState.Ambient;
                            ColorValue graphicAmbient = new ColorValue((float)ambient.R / 255f, (float)ambient.G / 255f, (float)ambient.B / 255f);

                            try
                            {
                                // Ambient here is the overlay material's ambient times the scene
                                // ambient only, with no light ambients. White ambient with a scene
                                // ambient of 51 gives 0.2 per channel, and black ambient gives 0.
                                // Specular values still come from the subset's own material.
                                effect.SetValue("AmbientColor", new Vector4(newMaterial.AmbientColor.Red * graphicAmbient.Red,
                                    newMaterial.AmbientColor.Green * graphicAmbient.Green, newMaterial.AmbientColor.Blue * graphicAmbient.Blue,
                                    newMaterial.AmbientColor.Alpha));
                                effect.SetValue("DiffuseIn", new Vector4(newMaterial.DiffuseColor.Red,
                                    newMaterial.DiffuseColor.Green, newMaterial.DiffuseColor.Blue,
                                    newMaterial.DiffuseColor.Alpha));
                                effect.SetValue("SpecularPower", material.SpecularSharpness);
                                effect.SetValue("SpecularColor", new Vector4(material.SpecularColor.Red,
                                    material.SpecularColor.Green, material.SpecularColor.Blue,
                                    material.SpecularColor.Alpha));
                            }
                            catch
                            {
                                adVancedTweeningEffct = null;
                                AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                                return;
                            }
                            // The technique choice follows the subset's own material, as in the
                            // main pass.
                            if (actualTweenPositions.Length == 1)
                            {
                                if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                {
                                    effect.Technique = "Tween1";
                                }
                                else
                                {
                                    effect.Technique = "Tween1Specular";
                                }
                            }
                            else if (actualTweenPositions.Length == 2)
                            {
                                if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                {
                                    effect.Technique = "Tween2";
                                }
                                else
                                {
                                    effect.Technique = "Tween2Specular";
                                }
                            }
                            else if (actualTweenPositions.Length == 3)
                            {
                                if (material.Specular == System.Drawing.Color.Empty || this.drawInTransparent)
                                {
                                    effect.Technique = "Tween3";
                                }
                                else
                                {
                                    effect.Technique = "Tween3Specular";
                                }
                            }
                            else
                            {
                                return;
                            }
                            // Apply the technique contained in the effect 
                            int cPasses = effect.Begin(0);
                            // Every attribute range of every material is drawn here, whatever its
                            // alpha, so the overlay covers the whole mesh.
                            for (int iPass = 0; iPass < cPasses; iPass++)
                            {
                                // Set up the vertex shader renderstates
                                effect.Pass(iPass);
                                // Draw the triangles using Shaders function
                                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.tweenVertices, range.FaceStart * 3, range.FaceCount);
                            }
                            // End the effect
                            effect.End();
                        }

                    }
                }
            }
		}
        #endregion

        #region DrawGlow/RenderAdvancedTweenGlow
        /// <summary>
        /// Draws a glow shell around the morphed mesh with the given material. It does nothing
        /// until RenderBegin has cached an effect, and nothing while the character is drawn
        /// transparent. It sets culling, material, lighting and blending, draws through
        /// RenderAdvancedTweenGlow and turns blending off again.
        /// </summary>
        public override void DrawGlow(Microsoft.DirectX.Direct3D.Material glowMaterial, float glowSize, bool isGlowBright)
        {
            // Glow needs an effect cached by an earlier RenderBegin; a parameter failure that
            // cleared it also suppresses glow until the next RenderBegin fetches it again.
            if (adVancedTweeningEffct == null)
            {
                return;// if vertex shader not supported
            }

            if (!this.drawInTransparent)
            {
                // If the character has no cull mode of its own, the glow culls counterclockwise
                // faces; otherwise it uses the character's cull mode.
                if (this.FaceCullMode == Microsoft.DirectX.Direct3D.Cull.None)
                {
                    device.RenderState.CullMode = Microsoft.DirectX.Direct3D.Cull.CounterClockwise;
                }
                else
                {
                    device.RenderState.CullMode = this.FaceCullMode;
                }
                device.Material = glowMaterial;
                device.SetTexture(0, null);
                // Lighting is forced on, which makes RenderAdvancedTweenGlow take the branch that
                // sends real light directions.
                device.RenderState.Lighting = true;
                device.RenderState.AlphaBlendEnable = true;
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                // Bright glow adds to the background (destination factor One); otherwise it blends
                // by source alpha.
                if (isGlowBright)
                {
                    device.RenderState.DestinationBlend = Blend.One;
                }
                else
                {
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }
                this.RenderAdvancedTweenGlow(glowMaterial, glowSize);
                device.RenderState.AlphaBlendEnable = false;
            }
        }

        /// <summary>
        /// Repeats the stream selection of RenderAdvancedTween and draws each attribute range with
        /// a glow technique, using the glow material for every subset.
        /// </summary>
        private void RenderAdvancedTweenGlow(Microsoft.DirectX.Direct3D.Material glowMaterial, float glowSize)
        {
            if (tweenVBs.Length == 0)
            {
                return;
            }
            VertexBuffer[] tweenStreams;
            float[] actualTweenPositions;
            System.Collections.ArrayList activeTargetPositions = new System.Collections.ArrayList();
            System.Collections.ArrayList activePositionWeigts = new System.Collections.ArrayList();

            for (int i = 0; i < advancedTweeningPositions.Length; i++)
            {
                if ((i + 1) > (tweenVBs.Length - 1))
                {
                    break;
                }
                if (advancedTweeningPositions[i] != 0)
                {
                    activeTargetPositions.Add(tweenVBs[i + 1]);
                    activePositionWeigts.Add(advancedTweeningPositions[i]);
                }

                if (activeTargetPositions.Count == MaxAdvancedTweenCombo)
                {
                    break;
                }
            }

            if (activeTargetPositions.Count > 0)
            {
                tweenStreams = new VertexBuffer[activeTargetPositions.Count + 1];
                tweenStreams[0] = tweenVBs[0];
                for (int i = 0; i < activeTargetPositions.Count; i++)
                {
                    tweenStreams[i + 1] = (VertexBuffer)activeTargetPositions[i];
                }

                actualTweenPositions = new float[activePositionWeigts.Count];
                for (int i = 0; i < activePositionWeigts.Count; i++)
                {
                    actualTweenPositions[i] = (float)activePositionWeigts[i];
                }
            }
            else
            {
                tweenStreams = new VertexBuffer[2];
                tweenStreams[0] = tweenVBs[0];
                tweenStreams[1] = tweenVBs[1];

                actualTweenPositions = new float[1];
                actualTweenPositions[0] = advancedTweeningPositions[0];
            }

            device.VertexDeclaration = this.TweenVertexDeclarations[actualTweenPositions.Length - 1];
            FrameDerived dframe = frameRoot.FrameFirstChild != null ? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;
            Matrix worldMatrix;
            if (this.tweenExplosionSize != 0)
            {
                worldMatrix = dframe.CombinedTransformationMatrix * Matrix.Invert(this.Matrix) * tweenExplodeMatrice * this.Matrix;
            }
            else
            {
                worldMatrix = dframe.CombinedTransformationMatrix;
            }

            // Set effect handles
            Effect effect = adVancedTweeningEffct;
            try
            {
                effect.SetValue("World", worldMatrix);
                effect.SetValue("EyeLocation", new Vector4(graphicWindow.vEyePt.X , 
                    graphicWindow.vEyePt.Y, graphicWindow.vEyePt.Z , 1.0f)); 	
                effect.SetValue("ViewProj", graphicWindow.matView * graphicWindow.matProj); 
                // GlowSize = ObjectRadius * (glowSize - 1), so a factor of 1 gives 0, and a radius
                // of 2 with a factor of 1.1 gives 0.2.
                effect.SetValue("GlowSize", this.ObjectRadius * (glowSize - 1));

                // Both light directions are taken from the device without checking the graphic
                // window's light switches.
                if (device.RenderState.Lighting)
                {
                    Vector3 vec3Dir = device.Lights[0].Direction;
                    vec3Dir.Normalize();
                    effect.SetValue("LightDir0", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                    effect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, device.Lights[0].DiffuseColor.Alpha));

                    vec3Dir = device.Lights[1].Direction;
                    vec3Dir.Normalize();
                    effect.SetValue("LightDir1", new Vector4(-vec3Dir.X, -vec3Dir.Y, -vec3Dir.Z, 0.0f));
                    effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, device.Lights[1].DiffuseColor.Alpha));
                }
                else
                {
                    effect.SetValue("LightDir0", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
                    effect.SetValue("LightColor0", new Vector4(device.Lights[0].DiffuseColor.Red, device.Lights[0].DiffuseColor.Green, device.Lights[0].DiffuseColor.Blue, device.Lights[0].DiffuseColor.Alpha));

                    effect.SetValue("LightDir1", new Vector4(0.0f, 0.0f, 0.0f, 0.0f));
                    effect.SetValue("LightColor1", new Vector4(device.Lights[1].DiffuseColor.Red, device.Lights[1].DiffuseColor.Green, device.Lights[1].DiffuseColor.Blue, device.Lights[1].DiffuseColor.Alpha));
                }
            }
            catch
            {
                // Recovery drops and rebuilds the effect and turns blending off, as the normal end
                // of this method would; DrawGlow turns it off again after this returns.
                adVancedTweeningEffct = null;
                AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                device.RenderState.AlphaBlendEnable = false;
                return;
            }
            if (actualTweenPositions.Length == 1)
            {
                try
                {
                    effect.SetValue("TweenPos1", actualTweenPositions[0]);
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                device.SetStreamSource(0, tweenStreams[0], 0, tweenVertexSize);
                device.SetStreamSource(1, tweenStreams[1], 0, tweenVertexSize);
            }
            else if (actualTweenPositions.Length == 2)
            {
                try
                {
                    effect.SetValue("TweenPos1", actualTweenPositions[0]);
                    effect.SetValue("TweenPos2", actualTweenPositions[1]);
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                device.SetStreamSource(0, tweenStreams[0], 0, tweenVertexSize);
                device.SetStreamSource(1, tweenStreams[1], 0, tweenVertexSize);
                device.SetStreamSource(2, tweenStreams[2], 0, tweenVertexSize);
            }
            else if (actualTweenPositions.Length == 3)
            {
                try
                {
                    effect.SetValue("TweenPos1", actualTweenPositions[0]);
                    effect.SetValue("TweenPos2", actualTweenPositions[1]);
                    effect.SetValue("TweenPos3", actualTweenPositions[2]);
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }
                device.SetStreamSource(0, tweenStreams[0], 0, tweenVertexSize);
                device.SetStreamSource(1, tweenStreams[1], 0, tweenVertexSize);
                device.SetStreamSource(2, tweenStreams[2], 0, tweenVertexSize);
                device.SetStreamSource(3, tweenStreams[3], 0, tweenVertexSize);
            }
            else
            {
                return;
            }
            device.Indices = tweenIB;

            // The glow material is the same for every subset, so the parameters set here are
            // identical on every pass of the loop; the loop only groups the attribute ranges by
            // material index.
            for (int i = 0; i < tweenMaterials.Length; i++)
            {                
                Material material;
                material = glowMaterial;
                device.SetTexture(0, null);

                try
                {
                    // The glow material's emissive color is sent as the diffuse input, and its
                    // ambient is sent without scene or light terms.
                    effect.SetValue("DiffuseIn", new Vector4(material.EmissiveColor.Red,
                        material.EmissiveColor.Green, material.EmissiveColor.Blue,
                        material.EmissiveColor.Alpha));
                    effect.SetValue("AmbientColor", new Vector4(material.AmbientColor.Red,
                    material.AmbientColor.Green, material.AmbientColor.Blue,
                    material.AmbientColor.Alpha));
                    effect.SetValue("SpecularPower", material.SpecularSharpness);
                    effect.SetValue("SpecularColor", new Vector4(material.SpecularColor.Red,
                        material.SpecularColor.Green, material.SpecularColor.Blue,
                        material.SpecularColor.Alpha));
                }
                catch
                {
                    adVancedTweeningEffct = null;
                    AdvancedTweeningCharacter.effectContainer.BuildEffect(device);
                    device.RenderState.AlphaBlendEnable = false;
                    return;
                }

                foreach (AttributeRange range in this.tweenAttributeRanges)
                {
                    if (range.AttribId == i)
                    {
                        // Glow techniques depend only on the number of active targets: TweenNGlow
                        // for N from 1 to 3.
                        if (actualTweenPositions.Length == 1)
                        {
                            effect.Technique = "Tween1Glow";
                        }
                        else if (actualTweenPositions.Length == 2)
                        {
                            effect.Technique = "Tween2Glow";
                        }
                        else if (actualTweenPositions.Length == 3)
                        {
                            effect.Technique = "Tween3Glow";
                        }
                        else
                        {
                            return;
                        }
                        // Apply the technique contained in the effect 
                        int cPasses = effect.Begin(0);
                        for (int iPass = 0; iPass < cPasses; iPass++)
                        {
                            // Set up the vertex shader renderstates
                            effect.Pass(iPass);
                            // Draw the triangles using Shaders function
                            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, this.tweenVertices, range.FaceStart * 3, range.FaceCount);
                        }

                        // End the effect
                        effect.End();
                    }
                }
            }
            // Blending is switched off here, and DrawGlow also turns it off after this returns.
            device.RenderState.AlphaBlendEnable = false;
        }
        #endregion

        #region overriten methods
        /// <summary>
        /// disposes the bitmaps owned by this character, then the base character.
        /// </summary>
        public override void Dispose()
        {
            // A skin-changing character does not free the bitmaps. Entries are set to null after
            // disposal; because Clone and ChangeCharacterSkin share the array, other characters
            // holding the same array see the nulls too.
            if (!this.isSkinChangingCharacter && this.bitmaps != null)
            {
                for (int i = 0; i < bitmaps.Length; i++)
                {
                    if (bitmaps[i] != null)
                    {
                        bitmaps[i].Dispose();
                        bitmaps[i] = null;
                    }
                }
            }
            base.Dispose();
        }
        #endregion

        #region static members
        /// <summary>
        /// Stays -1 until the first device registers, then becomes 3 for every device. The render
        /// paths stop collecting targets at this count, and the declarations and TweenPos
        /// parameters cover at most 3 targets.
        /// </summary>
        public static int MaxAdvancedTweenCombo = -1;
        /// <summary>
        /// One container serves every instance and device; BuildEffect, GetEffect and DeleteEffect
        /// are all called with the device they act on.
        /// </summary>
        private static EffectContainer effectContainer = new EffectContainer("Media\\Character\\Effects\\AdvancedTweening.fx", new string[0]);
        /// <summary>
        /// Element k is the VertexDeclaration array for devices[k]; both lists are appended
        /// together in SetStaticProperties and trimmed together in device_Disposing.
        /// </summary>
        private static ArrayList arTweenVertexDeclarations = new ArrayList();
        /// <summary>
        /// Registered devices in registration order; a device's position here is its key into
        /// arTweenVertexDeclarations.
        /// </summary>
        private static System.Collections.ArrayList devices = new System.Collections.ArrayList();
        #endregion
        
	}
}
