/*
 * Draws a mesh whose shape is morphed between keyframe vertex buffers, driven by one scalar,
 * tweeningPos. UpdateCharacterDetail interpolates tweeningPos from the surrounding action steps,
 * and UpdateAsMainCharacter may blend it toward the animation blending sub-character. At render
 * time RenderTween turns that value into a buffer index and a tween factor for the Direct3D
 * fixed-function tweening pipeline. The same mapping feeds RenderTweenGlow, which draws through a
 * shader effect. That effect comes from a static container keyed by device: InitializeCharacter
 * registers each device once, and the device's Disposing event deletes its effect.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    /// <summary>
    /// Adds tweening state to the base character: a vertex declaration, a 0..1 tween position and a
    /// lazily fetched glow effect, which the render methods combine with the base class's buffers,
    /// materials and attribute ranges.
    /// </summary>
    [CharacterAttribute("TweeningObject", IsMeshObject = true, CanExportToXFile = true)]
    public class TweeningCharacter : BaseTweeningCharacter
    {
        /// <summary>
        /// Cached per instance from effectContainer on the first glow render. It is reset to null
        /// when setting a parameter fails, so the next glow render fetches it again.
        /// </summary>
        private Microsoft.DirectX.Direct3D.Effect tweenGlowEffect;

        /// <summary>
        /// Set as the device's vertex declaration before every tween draw. Clone and
        /// ChangeCharacterSkin carry it over from the source character.
        /// </summary>
        public VertexDeclaration tweenVertexDeclaration;
        /// <summary>
        /// Position across all tween buffers, read as 0..1. With 4 buffers, 0.6 falls in buffer 2,
        /// 40% of the way to the next key shape.
        /// </summary>
        public float tweeningPos;

        #region constructors

        /// <summary>
        /// Used by Clone and CreateAnimationBlendingCharacter, which fill the state in themselves
        /// afterward.
        /// </summary>
        public TweeningCharacter() : base() { }

        public TweeningCharacter(
            int characterID,
            int meshID,
            string meshGUID,
            bool isMeshIntrinsic,
            string characterName,
            string typeName,
            string characterGroupName,
            string characterGuid,
            bool isCharacterIntrinsic,
            string bodyMeshPath,
            string bodyMeshFileName,
            AbstractGraphicWindow graphicWindow,
            bool isInDesignMode,
            bool isInModifying) :

            base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, 
                characterGroupName, characterGuid, isCharacterIntrinsic,
                bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying) { }

        #endregion constructors

        #region static methods

        /// <summary>
        /// Shared by every instance. It holds one glow effect per device, which BuildEffect
        /// creates, GetEffect returns and DeleteEffect removes.
        /// </summary>
        private static EffectContainer effectContainer = new EffectContainer(
            "Media\\Character\\Effects\\TweenGlow.fx",
            new string[] {});
        /// <summary>
        /// Devices that already have static setup. A device's position in this list is the index
        /// that GetStaticDeviceObject uses for parallel lists.
        /// </summary>
        private static System.Collections.ArrayList devices = new System.Collections.ArrayList();

        /// <summary>
        /// devicesのインデックス値
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        private static int GetDeviceIndex(Device device)
        {
            // Linear scan comparing each stored entry with the device using ==.
            for (int i = 0; i < devices.Count; i++)
            {
                if ((Device)devices[i] == device) return i;
            }
            // -1 means the device is not registered yet. InitializeCharacter and
            // SetStaticProperties treat it as the signal to register.
            return -1;
        }
        /// <summary>
        /// staticなリストの引き出し
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        private static object GetStaticDeviceObject(System.Collections.ArrayList objects, Device device)
        {
            int deviceIndex = GetDeviceIndex(device);
            // Treats objects as a list aligned index-for-index with devices. An unregistered
            // device, a short list or a null slot all yield null.
            if (0 <= deviceIndex && deviceIndex < objects.Count && objects[deviceIndex] != null)
                return objects[deviceIndex];
            return null;
        }
        /// <summary>
        /// staticプロパティの設定
        /// </summary>
        /// <param name="device"></param>
        private static void SetStaticProperties(Device device)
        {
            // BuildEffect runs on every call. Only the registration below is guarded against
            // duplicates.
            effectContainer.BuildEffect(device);

            if (GetDeviceIndex(device) == -1)
            {
                devices.Add(device);
                // Subscribed only once per device, because of the guard above. When the device is
                // disposed, its effect is deleted and its entry is dropped.
                device.Disposing += new EventHandler(device_Disposing);
            }
        }
        private static void device_Disposing(object sender, EventArgs e)
        {
            Device device = (Device)sender;
            effectContainer.DeleteEffect(device);
            // After removal, the same device or a new one passes the -1 test again and gets set up
            // anew on its next InitializeCharacter.
            devices.Remove(device);
        }

        #endregion static methods


        public override Character Clone()
        {
            // The glow effect is not copied. The clone fetches its own effect on its first
            // RenderTweenGlow.
            TweeningCharacter clonedCharacter = new TweeningCharacter();
            clonedCharacter.tweenVertexDeclaration = this.tweenVertexDeclaration;
            clonedCharacter.tweeningPos = this.tweeningPos;

            // The base overload fills in the remaining state and returns the finished clone.
            return this.Clone(clonedCharacter);
        }

        #region interface

        /// <summary>
        /// 描画空間の初期化
        /// (プログラムの初期化の時及びD3Dデバイス等を復元する時に必要)
        /// </summary>
        /// <param name="device">Direct3Dデバイス</param>
        public override bool InitializeCharacter(Device device)
        {
            // Only the first character initialized on a device triggers the static effect setup.
            // Later characters on that device skip it.
            if (GetDeviceIndex(device) == -1)
                SetStaticProperties(device);

            return base.InitializeCharacter(device);
        }

        public override void CreateAnimationBlendingCharacter(bool createEmbededBlendingCharacterToo)
        {
            // Seeded with the current tweeningPos, so blending starts from the shape now shown.
            animationBlendingCharacter = new TweeningCharacter();
            ((TweeningCharacter)animationBlendingCharacter).tweeningPos = this.tweeningPos;
            FillAnimationBlendingCharacter(createEmbededBlendingCharacterToo);
        }

        public override void ChangeCharacterSkin(Character characterWithNewSkin)
        {
            TweeningCharacter fromCharacter = (TweeningCharacter)characterWithNewSkin;
            // Character-specific buffers start at index 1, so a source with at most one buffer has
            // no skin to take over.
            if (fromCharacter.tweenVBs.Length <= 1)
                return; // skinが変わらないのにここに来てしまった(一つ目はBodyMeshなので処理しない)

            // The declaration is taken over before the base call swaps the rest of the skin.
            this.tweenVertexDeclaration = fromCharacter.tweenVertexDeclaration;

            base.ChangeCharacterSkin(characterWithNewSkin);
        }

        /// <summary>
        /// 現アニメーション再生中のキャラクタとキャラクタアニメの位置を更新(一度に全て更新)
        /// </summary>
        /// <param name="animationTimePos">再生時間(秒)</param>
        /// <param name="newTimeScalerReading">再生時間率</param>
        /// <param name="soundManager">サウンドマネージャー</param>
        /// <param name="matView">ビュー行列</param>
        protected override void UpdateAsMainCharacter(float animationTimePos, int newTimeScalerReading,
            BaseSoundManager soundManager, Matrix matView, bool isGoFree, 
            bool canPlaySound, bool canBlend, bool canBlendPosition, bool canBlendStartPosition, bool maintainPosition)
        {
            // The base update runs first. The mix below then uses the blending character's
            // tweeningPos as it stands after that call.
            base.UpdateAsMainCharacter(animationTimePos, newTimeScalerReading, soundManager,
                matView, isGoFree, canPlaySound, canBlend,
                canBlendPosition, canBlendStartPosition, maintainPosition);

            #region アニメーションブレンディング用のサブキャラクタをブレンディングする場合
            // Linear mix. With tweeningPos 0.2, the blending character at 0.6 and
            // animationBlendingPos 0.25, the result is 0.75*0.2 + 0.25*0.6 = 0.3. At 1 it equals
            // the blending character's value.
            if (animationBlendingPos > 0f)
            {
                this.tweeningPos =
                    (1f - animationBlendingPos) * this.tweeningPos +
                    animationBlendingPos * ((TweeningCharacter)animationBlendingCharacter).tweeningPos;
            }
            #endregion アニメーションブレンディング用のサブキャラクタをブレンディングする場合
        }

        /// <summary>
        /// 現アニメーション再生中のキャラクタとキャラクタアニメの位置を更新(外から必要な全部位置を指示する)
        /// </summary>
        /// <param name="timeScaleReading">再生率(0~1で再生終了)</param>
        /// <param name="currentTimeScalerReading">PCの時間とシンクロしていないので、キャラ固有のタイマーを持ち それを渡す</param>
        /// <param name="timeScalerReadingSaved">最後に刻んだ時間</param>
        /// <param name="isUpdateStepPositionToo">ステップ位置を更新するか</param>
        /// <param name="withFreeFallEffect">自由落下エフェクトをかけるか</param>
        /// <param name="isPlayingAnimation">キャラクタのアニメーションを再生しているか</param>
        /// <param name="isGoFreeAnimation">自由落下再生中か</param>
        /// <param name="isSettingDynamicStepPosition">ダイナミックにポジションを指定するか</param>
        /// <param name="isSettingFreeFall">自由落下に入るか</param>
        public override void UpdateCharacterDetail(float timeScaleReading, 
            int currentTimeScalerReading, ref int timeScalerReadingSaved,
            bool isUpdateStepPositionToo,
            bool withFreeFallEffect, bool isPlayingAnimation, bool isGoFreeAnimation, 
            bool isSettingDynamicStepPosition, bool isSettingFreeFall)
        {
            BaseStep prevStep, currentStep, nextStep;
            int prevStepIndex, currentStepIndex, nextStepIndex;
            // Finds the action steps on either side of timeScaleReading. Only the current and next
            // steps are used here.
            boneAction.additionalAction.GetPrevAndCurrentAndNextSteps(timeScaleReading, 
                out prevStep, out prevStepIndex,
                out currentStep, out currentStepIndex,
                out nextStep, out nextStepIndex);

            //C#の対応が違うのでとりあえずキャストして使う
            BaseTweeningCharacter.TweenActionStep currentSS = (BaseTweeningCharacter.TweenActionStep)currentStep;
            // An explicit cast throws if a step is another step type. A null step stays null.
            BaseTweeningCharacter.TweenActionStep nextSS = (BaseTweeningCharacter.TweenActionStep)nextStep;
 
            #region ベース位置の計算

            // Without a current step, tweeningPos keeps its previous value.
            if(currentSS != null)
            {
                if(nextSS != null)
                {
                    // The local fraction between the two steps is eased by GetSoftedElapseTime
                    // using the current step. For steps at 0.2 and 0.6, a reading of 0.4 gives 0.5
                    // before easing.
                    float softedTimeScale =
                        My3DUtil.GetSoftedElapseTime(
                        (timeScaleReading - currentSS.timeScaleReading) /
                        (nextSS.timeScaleReading - currentSS.timeScaleReading), currentSS);

                    // Interpolates between the two steps' positions. For example, from 0.0 to 1.0
                    // with an eased fraction s, the result is s.
                    this.tweeningPos = currentSS.tweeningPos +
                        (nextSS.tweeningPos - currentSS.tweeningPos) * softedTimeScale;
                } else {
                    // On the last step, the position holds at that step's value.
                    this.tweeningPos = currentSS.tweeningPos;
                }
            }
            #endregion ベース位置の計算

            // tweeningPos is already final when the base detail update runs.
            base.UpdateCharacterDetail(timeScaleReading, currentTimeScalerReading, ref timeScalerReadingSaved,
                isUpdateStepPositionToo, withFreeFallEffect, isPlayingAnimation,
                isGoFreeAnimation, isSettingDynamicStepPosition, isSettingFreeFall);
        }


        /// <summary>
        /// 描画開始前の処理(RenderBegin)
        /// </summary>
        protected override void RenderBegin()
        {
            // Hidden skins, or a current step marked invisible, draw nothing, not even the bone
            // action effect.
            if (!this.skinVisible) return;

            if (currentActionStep != null)
            {
                if (!currentActionStep.visible) return;
            }

            // The two branches are exclusive. The solid pass draws opaque materials only, and the
            // other pass draws translucent materials and then the bone action effect.
            if (renderSolidMaterials)
            {
                this.RenderTween(false);
            }

            if (!renderSolidMaterials)
            {
                this.RenderTween(true);

                if (boneAction != null)
                {
                    boneAction.RenderEffect();
                }
            }
        }

        private void RenderTween(bool drawMaterialWithTransparent)
        {
            // With no buffers, nothing is drawn and no render state is touched.
            if (tweenVBs.Length == 0) return;
            
            #region calculate tweening position

            // Width of one buffer's slice of the 0..1 range, for example 0.25 for 4 buffers.
            float oneInFromUV = 1.0f / (float)tweenVBs.Length;
            int Fromindex;
            float FactorofTween;

            // With 4 buffers and tweeningPos 0.6, this gives floor(0.6 / 0.25) = 2, and the factor
            // is (0.6 - 0.5) / 0.25 = 0.4.
            Fromindex = (int)Math.Floor((double)(tweeningPos / oneInFromUV));
            // At tweeningPos 1.0 the index would be 4. It is clamped to 3, which gives a factor of
            // 1.0, the end shape of the last buffer.
            if (Fromindex > tweenVBs.Length - 1) Fromindex = tweenVBs.Length - 1;
            FactorofTween = (tweeningPos - (float)Fromindex * oneInFromUV) / oneInFromUV;
            #endregion calculate tweening position

            // Tweening vertex blend makes the fixed-function pipeline mix the two positions the
            // declaration exposes by TweenFactor, so the declaration must match the buffers'
            // layout.
            device.VertexDeclaration = this.tweenVertexDeclaration;
            device.RenderState.VertexBlend = VertexBlend.Tweening;
            device.RenderState.TweenFactor = FactorofTween;
            // Only stream 0 is bound, to the buffer chosen above, with the base class's vertex
            // stride.
            device.SetStreamSource(0, tweenVBs[Fromindex], 0, tweenVertexSize);
            device.Indices = tweenIB;

            FrameDerived appliedFrame;
            // The first child frame's combined transform places the mesh when it exists; otherwise
            // the root frame's transform is used.
            if (this.frameRoot.FrameFirstChild != null)
            {
                appliedFrame = (FrameDerived)this.frameRoot.FrameFirstChild;
            }
            else
            {
                appliedFrame = this.frameRoot;
            }
            if (tweenExplosionSize != 0f)
            {
                // The vertex is carried into the character's own space through the inverse of
                // Matrix, the explode matrix is applied there, and the result is taken back out by
                // Matrix.
                device.Transform.World = appliedFrame.CombinedTransformationMatrix *
                    Matrix.Invert(this.Matrix) * tweenExplodeMatrice * this.Matrix;
            }
            else
            {
                device.Transform.World = appliedFrame.CombinedTransformationMatrix;
            }
            
            // In the normal mode each call draws its own material subset. In transparent display
            // mode, only the translucent call draws.
            if (!drawInTransparent)
            {
                if (drawMaterialWithTransparent == false)
                {
                    #region 文字列を除くソリッド描画
                    for (int i = 0; i < tweenMaterials.Length; i++)
                    {
                        Material testMaterial = tweenMaterials[i].Material3D;
                        // A material counts as opaque only if its diffuse alpha is full and its
                        // texture has no alpha. textureAlphaStates holds boxed bools indexed like
                        // tweenMaterials.
                        if (testMaterial.Diffuse.A >= 255 && (bool)textureAlphaStates[i] == false)
                        {
                            device.Material = testMaterial;
                            // Specular lighting is switched on only for materials with a nonzero
                            // specular color, so black specular costs nothing.
                            if (testMaterial.Specular.R == 0 && testMaterial.Specular.G == 0 &&
                                testMaterial.Specular.B == 0)
                            {
                                device.RenderState.SpecularEnable = false;
                            }
                            else
                            {
                                device.RenderState.SpecularEnable = true;
                            }

                            device.SetTexture(0, tweenTextures[i]);

                            // Each material's faces are drawn from the ranges tagged with its
                            // index.
                            foreach (AttributeRange attrib in tweenAttributeRanges)
                            {
                                if (attrib.AttribId != i) continue;

                                // The start index is FaceStart*3 because each triangle in the list
                                // uses three indices. The vertex range covers all tweenVertices.
                                device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                                    0, 0, tweenVertices,
                                    attrib.FaceStart * 3,
                                    attrib.FaceCount);
                            }
                        }
                    }
                    #endregion 文字列を除くソリッド描画
                }
                else
                {
                    #region 半透明マテリアル用描画
                    // Standard alpha blending, with source weighted by its alpha and destination
                    // by the rest.
                    device.RenderState.AlphaBlendEnable = true;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

                    for (int i = 0; i < tweenMaterials.Length; i++)
                    {
                        Material testMaterial = tweenMaterials[i].Material3D;
                        // The exact complement of the opaque test above, so every material is
                        // drawn by exactly one of the two calls.
                        if (testMaterial.Diffuse.A != 255 || (bool)textureAlphaStates[i])
                        {
                            device.Material = testMaterial;
                            if (testMaterial.Specular.R == 0 && testMaterial.Specular.G == 0 &&
                                testMaterial.Specular.B == 0)
                            {
                                device.RenderState.SpecularEnable = false;
                            }
                            else
                            {
                                device.RenderState.SpecularEnable = true;
                            }

                            device.SetTexture(0, tweenTextures[i]);
                            foreach (AttributeRange attrib in tweenAttributeRanges)
                            {
                                if (attrib.AttribId != i) continue;

                                device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                                    0, 0, tweenVertices,
                                    attrib.FaceStart * 3,
                                    attrib.FaceCount);
                            }
                        }
                    }
                    #endregion 半透明マテリアル用描画

                    #region 両面半透明セカンドパス
                    // Runs before the states are restored, so the animated texture is drawn over
                    // the same tweened geometry and buffer.
                    this.RenderTweenSecondPass();
                    #endregion 両面半透明セカンドパス
                }
            }
            else 
            {
                // When drawInTransparent is set, the solid call falls through and draws nothing.
                // This call draws the whole mesh once with one overlay material.
                if (drawMaterialWithTransparent == true) // 文字列専用
                {
                    #region 文字列のみ
                    device.RenderState.AlphaBlendEnable = true;
                    device.RenderState.SourceBlend = Blend.SourceAlpha;
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

                    Material transparentMaterial;
                    // The overlay material depends on whether the character is selected for
                    // animation design.
                    if (isSelectedForAnimationDesign)
                    {
                        transparentMaterial = Character.transParentMaterialSelected;
                    }
                    else
                    {
                        transparentMaterial = Character.transparentMaterialUnselected;
                    }
                    if (drawInWireFrame)
                    {
                        // Wireframe mode replaces it with plain white, including ambient and
                        // emissive, so lines show regardless of lighting.
                        transparentMaterial = new Material();
                        transparentMaterial.Diffuse = System.Drawing.Color.White;
                        transparentMaterial.Ambient = transparentMaterial.Diffuse;
                        transparentMaterial.Emissive = transparentMaterial.Diffuse;
                    }
                    device.Material = transparentMaterial;
                    device.SetTexture(0, null);

                    // Every material's faces get the same overlay material, with no texture.
                    for (int i = 0; i < tweenMaterials.Length; i++)
                    {
                        foreach (AttributeRange attrib in tweenAttributeRanges)
                        {
                            if (attrib.AttribId != i) continue;

                            device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                                0, 0, tweenVertices,
                                attrib.FaceStart * 3,
                                attrib.FaceCount);
                        }
                    }

                    #endregion 文字列のみ
                }
            }
            // restore states
            device.RenderState.AlphaBlendEnable = false;
            // Resets the blend, tweening and specular states that both passes may have set.
            device.RenderState.VertexBlend = VertexBlend.Disable;
            device.RenderState.SpecularEnable = false;
        }

        /// <summary>
        /// テクスチャのアニメーション描画
        /// </summary>
        private void RenderTweenSecondPass()
        {
            bool isStealth, isBrightEffect;
            Texture selectedTexture;
            float alpha;
            // Draws only when the texture animation supplies a texture for this mesh and frame at
            // animationTexturePos. It also returns the blend mode flags and the alpha.
            if (boneAction != null && boneAction.textureAnimationObject != null &&
                boneAction.textureAnimationObject.GetTextureAnimation(meshGUID, frameRoot.Name,
                animationTexturePos, out selectedTexture, out isStealth, out isBrightEffect, out alpha))
            {
                device.RenderState.AlphaBlendEnable = true;
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                for (int i = 0; i < tweenMaterials.Length; i++)
                {
                    Material testMaterial = tweenMaterials[i].Material3D;
                    if (testMaterial.Specular.R == 0 && testMaterial.Specular.G == 0 &&
                        testMaterial.Specular.B == 0)
                    {
                        device.RenderState.SpecularEnable = false;
                    }
                    else
                    {
                        device.RenderState.SpecularEnable = true;
                    }

                    // 各メッシュのマテリアルに登録されているテクスチャの
                    // テクスチャ描画色、テクスチャ強度、エミッシブ効果テクスチャも上書きする
                    Material textureMaterial = new Material();
                    // Alpha is rounded and capped. For example, 0.5 gives (int)(127.5 + 0.5) =
                    // 128, and 1.2 gives 306, which is capped to 255.
                    textureMaterial.Diffuse = System.Drawing.Color.FromArgb(Math.Min((int)(alpha * 255f + 0.5f), 255), System.Drawing.Color.White);
                    // Stealth uses additive blending, so the texture brightens what is behind it
                    // rather than covering it.
                    if (isStealth)
                    {
                        device.RenderState.SourceBlend = Blend.SourceAlpha;
                        device.RenderState.DestinationBlend = Blend.One;
                    }
                    else
                    {
                        device.RenderState.SourceBlend = Blend.SourceAlpha;
                        device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                    }
                    // Bright effect removes ambient and turns off lights 1 and 2 on the device.
                    if (isBrightEffect)
                    {
                        textureMaterial.Ambient = System.Drawing.Color.Black;
                        device.Lights[1].Enabled = false;
                        device.Lights[2].Enabled = false;
                    }
                    else
                    {
                        textureMaterial.Ambient = System.Drawing.Color.White;
                    }
                    // Keeps each material's specular look while the texture and color are
                    // replaced.
                    textureMaterial.SpecularColor = testMaterial.SpecularColor;
                    textureMaterial.SpecularSharpness = testMaterial.SpecularSharpness;
                    device.Material = textureMaterial;
                    // Unlike the material passes, every material here gets the animated texture,
                    // regardless of alpha.
                    device.SetTexture(0, selectedTexture);

                    foreach (AttributeRange attrib in tweenAttributeRanges)
                    {
                        if (attrib.AttribId != i) continue;

                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                            0, 0, tweenVertices,
                            attrib.FaceStart * 3,
                            attrib.FaceCount);
                    }
                }
            }

        }

        public override void DrawGlow(Material glowMaterial, float glowSize, bool isGlowBright)
        {
            // Glow is skipped entirely in transparent display mode.
            if (!drawInTransparent)
            {
                // With culling off, counterclockwise faces are culled so only one side of the glow
                // shell is drawn.
                if (this.FaceCullMode == Cull.None)
                {
                    device.RenderState.CullMode = Cull.CounterClockwise;
                }
                else
                {
                    device.RenderState.CullMode = this.FaceCullMode;
                }
                device.Material = glowMaterial;
                device.SetTexture(0, null);

                device.RenderState.Lighting = true;
                device.RenderState.AlphaBlendEnable = true;
                device.RenderState.SourceBlend = Blend.SourceAlpha;
                if (isGlowBright)
                {
                    // Bright glow adds onto the frame, while normal glow blends over it.
                    device.RenderState.DestinationBlend = Blend.One;
                }
                else
                {
                    device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
                }

                // The blend states set here stay in force for the effect passes.
                RenderTweenGlow(glowMaterial, glowSize);

                device.RenderState.AlphaBlendEnable = false;
            }
        }

        private void RenderTweenGlow(Material glowMaterial, float glowSize)
        {
            if (this.tweenGlowEffect == null)
            {
                // Fetched from the shared container for this instance's device on first use.
                this.tweenGlowEffect = effectContainer.GetEffect(device);
            }
            // If the container has no effect for the device, no glow is drawn.
            if (tweenGlowEffect == null)
                return;

            if (tweenVBs.Length == 0) return;

            #region calculate tweening position

            float oneInFromUV = 1.0f / (float)tweenVBs.Length;
            int Fromindex;
            float FactorofTween;

            // Same buffer and factor mapping as RenderTween. Here the factor goes to the effect as
            // TweenPos instead of fixed-function tweening.
            Fromindex = (int)Math.Floor((double)(tweeningPos / oneInFromUV));
            if (Fromindex > tweenVBs.Length - 1) Fromindex = tweenVBs.Length - 1;
            FactorofTween = (tweeningPos - (float)Fromindex * oneInFromUV) / oneInFromUV;
            #endregion calculate tweening position

            device.VertexDeclaration = this.tweenVertexDeclaration;
            device.SetStreamSource(0, tweenVBs[Fromindex], 0, tweenVertexSize);
            device.Indices = tweenIB;

            FrameDerived appliedFrame;
            if (this.frameRoot.FrameFirstChild != null)
            {
                appliedFrame = (FrameDerived)this.frameRoot.FrameFirstChild;
            }
            else
            {
                appliedFrame = this.frameRoot;
            }
            Matrix matrix;
            if (tweenExplosionSize != 0f)
            {
                matrix = appliedFrame.CombinedTransformationMatrix *
                    Matrix.Invert(this.Matrix) * tweenExplodeMatrice * this.Matrix;
            }
            else
            {
                matrix = appliedFrame.CombinedTransformationMatrix;
            }

            device.SetTexture(0, null);
            try
            {
                tweenGlowEffect.SetValue("World", matrix);
                // The combined view-projection is taken from the graphic window's current
                // matrices.
                tweenGlowEffect.SetValue("ViewProj", graphicWindow.matView * graphicWindow.matProj);
                tweenGlowEffect.SetValue("DiffuseIn", new Vector4(glowMaterial.EmissiveColor.Red,
                    glowMaterial.EmissiveColor.Green, glowMaterial.EmissiveColor.Blue,
                    glowMaterial.EmissiveColor.Alpha));
                tweenGlowEffect.SetValue("TweenPos", FactorofTween);
                // The glow offset scales with object size. For radius 2 and glowSize 1.1, it is 2
                // * 0.1 = 0.2, and a glowSize of 1 gives no growth.
                tweenGlowEffect.SetValue("GlowSize", this.ObjectRadius * (glowSize - 1.0f));
            }
            catch
            {
                // On any parameter failure, the cached effect is dropped, the device's effect is
                // rebuilt, and this frame's glow is skipped. The next call fetches the rebuilt
                // effect.
                tweenGlowEffect = null;
                effectContainer.BuildEffect(device);
                return;
            }
            tweenGlowEffect.Technique = "TweenGlow";

            for (int i = 0; i < tweenMaterials.Length; i++)
            {
                foreach (AttributeRange attrib in tweenAttributeRanges)
                {
                    if (attrib.AttribId != i) continue;

                    // Begin returns the technique's pass count. Each attribute range is drawn once
                    // per pass, inside its own Begin and End.
                    int nPass = tweenGlowEffect.Begin(FX.None);
                    for (int iPass = 0; iPass < nPass; iPass++)
                    {
                        tweenGlowEffect.Pass(iPass);
                        device.DrawIndexedPrimitives(PrimitiveType.TriangleList,
                            0, 0, tweenVertices,
                            attrib.FaceStart * 3,
                            attrib.FaceCount);
                    }
                    tweenGlowEffect.End();
                }
            }
        }

        #endregion interface
    }
}
