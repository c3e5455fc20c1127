using System;
using System.IO;
using System.Collections;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectSound;
using SD = System.Drawing;
using SDX = Microsoft.DirectX;


namespace LanlaNor
{
    /// <summary>
    /// BoneAction의 요약 설명입니다.
    /// </summary>
    public partial class BoneAction
    {
        /// <summary>
        /// boneAction 타입
        /// </summary>
        public enum Type
        {
            Standard = 0,
            Engaged  = 1,
            Embeded  = 2
        }

        public bool suspended = false;

        public bool disabled = false;

        public bool isPrimary = false;

        public int actionID = -1;

        public int engageID = -1;

        public BoneAction.Type type;


        public string groupName;

        public string name;

        public int meshID;

        public string characterName;

        public string boneActionGuid;

        public bool isStartAndEndFramesPositionTheSame = false;

        public bool isHorizontalStylePositionFrameAdjusting = false;

        public FrameDerived positionFrame = null;

        public SDX.Vector3 positionFrameDirectionMain;

        public SDX.Vector3 positionFrameDirectionSecond;

        /// <summary>
        /// 처음 위치에서 positionFrame을 고정 시킬 행렬
        /// 횡스크롤 기준으로 positionFrame은 항상 지면에 고정되며 경우에 따라 overturn 된다.
        /// 처음 위치에서 원래 위치로 향하는 행렬을 구해 제공하여 positionFrame이 overturn 되면서 원위치 될 수 있도록
        /// 해야 한다.
        /// </summary>
        public SDX.Matrix positionFrameFirstStepCombineMatrix;

        public SDX.Matrix positionFrameFirstStepCombineToBaseMatrix;

        /// <summary>
        /// 횡스크롤 처음 지상에서 positionFrame이 있어야 할 높이
        /// </summary>
        public float positionFrameFirstStepToGroundHeight = 0.0f;

        public SDX.Matrix positionFrameLastStepCombineMatrix;

        public SDX.Matrix positionFrameLastStepCombineToBaseMatrix;

        /// <summary>
        /// 횡스크롤 마지막 지상에서 positionFrame이 있어야 할 높이
        /// </summary>
        public float positionFrameLastStepToGroundHeight = 0.0f;

        /// <summary>
        /// 눈이 가리키는 방향을 위해 필요
        /// 이 프레임의 스케일, 회전에 의해 방향이 변하면 안된다
        /// </summary>
        public FrameDerived eyeFrame = null;

        /// <summary>
        /// 눈이 바라보는 frame에서의 방향과 위치
        /// EyeFrame 소문자 e가 아니라 대문자 E임, 실수하지 말기 쓰는 순서 때문에 차이 났음
        /// </summary>
        public SDX.Vector3 eyeDirInEyeFrame;

        public SDX.Vector3 eyeUpInEyeFrame;

        public SDX.Vector3 eyePosInEyeFrame;

        /// <summary>
        /// 적어도 한 스텝에서 Attaching되어 있는 조건인가.
        /// Animation에서 Attaching free가 설정되어 있어도 하나의 스텝에서 attaching frame이 존재할 수 있다
        /// 이를 적용하기 위해서
        /// 이 플래그를 false로 설정한 다음 BoneAction의 ActionStarted 메서드가 실행될 때
        /// 각  FrameAction의 Frame에서 Total Attaching이 false 인지 확인해서 false이면 attachingFree를
        /// 실행하지 않고 false가 아니면 attachinFree를 실행한다
        /// </summary>
        public bool totalAttachingFree = false;

        /// <summary>
        /// 적어도 한 스텝에서 Attaching되어 있는 조건인가.
        /// Animation에서 Attaching free가 설정되어 있어도 하나의 스텝에서 attaching frame이 존재할 수 있다
        /// 이를 적용하기 위해서
        /// 이 플래그를 false로 설정한 다음 BoneAction의 ActionStarted 메서드가 실행될 때
        /// 각  FrameAction의 Frame에서 Total Attaching이 false 인지 확인해서 false이면 attachingFree를
        /// 실행하지 않고 false가 아니면 attachinFree를 실행한다
        /// </summary>
        public bool totalAttaching = false;

        public bool firstStepAttachingFree = false;

        public bool lastStepAttachingFree = false;

        /// <summary>
        /// FrameDerived의 CombineToRoot action을 여러 단계로 나뉘어서 실행할 때
        /// anim을 큰 폭으로 움직였을 때 발생하는 문제를 해결한다.
        /// </summary>
        public bool hasBindingSteps = false;

        /// <summary>
        /// FrameDerived의 CombineToRoot action, animate에서 특정 프레임의 Scale vector 수치를 바꾼다든가 해서
        /// action에서 돌변하게 할 경우 이로 인해 action이 변질되지 않게 방지
        /// </summary>
        public System.Collections.ArrayList FrameFreshScaleSets;

        /// <summary>
        /// boneAction에 의해 실제로 control이 적용될 character
        /// </summary>
        public Character character;

        public float secondsPerTimeScale = 0.0f;

        public float scale = 1.0f;

        public PositionAction positionAction;

        public System.Collections.Hashtable frameActionsHashtable;

        public AdditionalAction additionalAction = null;

        /// <summary>
        /// Animation Mode Render Timing Setting 기능에 활용
        /// character의 모든 frame을 대상으로 하지 않고 *.ani 파일에 saveAnimation하면 해당 파일에
        /// 기록되는 FrameDerived 이다.
        /// 이 FrameDerived는 saveAnimation 하는 animation의 보조 frame을 포함한다.
        /// </summary>
        public FrameDerived[] framesInAnimation;

        /// <summary>
        /// Pose력이 있으나 Bind-Pose력이 없는 모델 파일의 재질 중 색상이 어두워 지거나
        /// specular power를 이용한 명암의 표현력이 부족한 것을 보강하기 위해 설정된다.
        /// lighting Off, specularPower 값이 증가되면 로딩된 재질 색상과 Animation 재생시 상대적으로 밝아진다
        /// animation이 부드러워지는 효과가 크다(Interpolation이 환경에 따라 좋지 않은 경우가 있다)
        /// </summary>
        public SD.Color specularColor;

        public int specularPower;

        public bool lightingEnabled;

        public Microsoft.DirectX.Direct3D.Cull faceCullMode = Microsoft.DirectX.Direct3D.Cull.CounterClockwise;

        /// <summary>
        /// attaching to curve 상황일 때
        /// 두 curveFrame이 기울어진 방향이 아니라 바꿔 진행하는 행렬 연산을 시행한다
        /// </summary>
        public bool reverseAttachingToCurve = false;

        /// <summary>
        /// Attaching에서 촬영 시선 및 수직자세 방향이 Curve의 기울기 방향으로 물결치는 2.5D 모델
        /// 케릭터의 모션이나 처럼,
        /// 그 방향의 기울기가 영점 미만일 때 반대로 수직자세 방향을 바꾸도록 한다
        /// </summary>
        public bool attachingToCurveUpVectorFixedOnCurveCharacter = false;

        public bool nailingConstraintAppliedBeforeBindingConstriant = false;

        /// <summary>
        /// 하나의 FrameAction에서 attachingInfo flag가 활성화 된 스텝이 있는 경우
        /// 또는
        /// 하나의 FrameAction에 focusingFrame에 의한  focus와 다른 center 프레임에 의한 focus가 동시에
        /// 존재하는 스텝이 있는 경우 이 변수는 true가 된다.
        ///
        /// </summary>
        public bool hasFrameHavingConstraint = false;

        public bool hasFrameHavingNailingConstraint = false;

        /// <summary>
        /// timeScalereading이 증가함에 따라 스텝이 전환되면서, 전환되는 이전 스텝과 전환된 다음 스텝에
        /// 대칭되는 conteroller counter들을 비교해 겹치는 counter는 원위치 시키지 않고 다르게 바뀌는 counter만
        /// 원위치 시키는 작업을 하기 위해 필요하다.
        /// </summary>
        public BoneActionStep currentActingStep = null;

        public Microsoft.DirectX.DirectSound.SecondaryBuffer secondaryBuffer = null;

        /// <summary>
        /// soundStream 에 특수한 효과를 주어 중복으로 Clone 되지 않도록 처리해야 함
        /// Clone 되어 존재하는 Sound 들의 효과를 수정하는 것으로 수정한 소리를 중복 사용
        /// </summary>
        public System.IO.MemoryStream soundStream = null;

        /// <summary>
        /// esp에서 1을 기준으로 300% 200% 150% 는 50% 로 자동으로 조정한다
        /// </summary>
        public float soundFrequencyModifier = 0.0f;

        /// esp 파일에서 읽기는 했으나 사용 유무에 관계없이 기록된다
        public float secondsPerTimeScaleOnPlaying = 0.0f;

        public float speedModifierOnPlaying = 1.0f;

        /// <summary>
        /// 소리가 특별히 이상이 없어도 OpenSoundPackAction을 이용해 음악을 챙기도록 한다
        /// 소리에 이상은 없지만 Clone() 실행시 규약이 다르게 되어 예상하지 못한 에러가 발생할 수 있기 때문
        /// esp에서 1을 기준으로 300% 200% 150% 는 50% 로 자동으로 조정한다
        /// </summary>
        public bool recordedFromFile = false;

        /// <summary>
        /// SoundTimeMarkEditing 대화상자로 soundPlayingStep 구성에 사용된다
        /// esp에서 1을 기준으로 300% 200% 150% 는 50% 로 자동으로 조정한다
        /// 값이 양수인 경우만 soundPlayingStep을 이용한 elapsedTimeScale이 바뀌면서 설정하는 Setting을 수행
        /// </summary>
        public float secondsPerTimeScaleOnRecording = 0.0f;

        public System.Collections.ArrayList timeMarks = null;

        public System.Collections.ArrayList effectInfos = null;

        public int normalVolume;

        public bool isOnNormalVolume;

        public bool muted = false;

        public System.Random random = null;

        /// <summary>
        /// actionAndEffectSetting관리 패널인 ActionSettings 에서 직접 조작하지 말고 boneAction.ActingTime 프로퍼티로
        /// 조작해야 플레이 중에 Action이 Effect에 미치는 효과에 대해 변화된 값을 적용할 수 있다
        /// Effect와 관련된 Action에서 참조하는 좌표계는 boneAction의 액팅과 함께 bone의 이동에만 제약을 받고
        /// boneAction을 액팅(가동) 할 때 사용되는 커서에는 제약을 받지 않는다.
        /// boneAction이나 mouse 가동 경로가 고정되어 있지 않고 음의 상수로 시간이 계속 증가하는 경우
        /// Effect에 대한 시간이 증가하지 않고 어느 경과 이상으로 증가되지 않거나 줄어들어 버림 하므로
        /// Effect에 대한 Action에 대해서만은 좌표나, 커서의 움직임을 조작할 수 있도록 한다(upToEffect)
        /// 반드시 상수이어야 하는 경로는 예가 계속 설정되는 동안 시간을 circling 하도록 처리해야 한다
        /// </summary>
        private float actingTime;

        /// <summary>
        /// 캐릭터의 그림자 TexturePack
        /// </summary>
        public TextureContainerCharacter.TexturePack shadowTexturePack = null;

        public bool isBrightenShadow = false;

        public float shadowScale;

        public int shadowTransparency;

        /// <summary>
        /// 캐릭터가 쏟고 있는 불빛 유무
        /// </summary>
        public bool blinkingEnabled = false;

        public EffectObject effectObject = null;

        public TextureAnimationObject textureAnimationObject = null;

        public PinFrameObject pinFrameObject = null;

        public int maxBoneActionKeyTime;

        public int maxActionKeyTime;

        // FrameAction 스텝들에서 attachingFrame이나 focusingFrame 인자가 null이 아닌게 있는지 판단해

        // 하나라도 있으면 hasFrameHavingConstraint 인자를 true로 설정한다

        // Animation.AttachingFreeFrameActions에 의해서 frameHavingAttachingConstraints에서 attachingInfo flag가

        // 모두 false로 되어서 도출되는 수치가 아니라 실제 frameActionsHashtable을 조사하여 판단하도록 한다
        private static void CheckFrameConstraintFlag(BoneAction boneAction)
        {
            // Nailing is recorded for every step visited, but the walk stops at the first focus or
            // attach constraint, so nailing on later steps can go unseen; a flag already true is
            // never cleared here.
            bool hasConstraints = false;
            foreach (FrameAction frameAction in boneAction.frameActionsHashtable.Values)
            {
                foreach (FrameActionStep frameActionStep in frameAction.steps)
                {
                    if (frameActionStep.isNailed)
                    {
                        boneAction.hasFrameHavingNailingConstraint = true;
                    }

                    // A step counts as constrained when it has a focusing frame, or attaching info
                    // with a frame or a curve character to attach to.
                    if (frameActionStep.focusingFrame != null || (frameActionStep.attachingInfo != null &&
                        (frameActionStep.attachingInfo.attachingFrame != null || frameActionStep.attachingInfo.attachingCurveCharacter != null)))
                    {
                        hasConstraints = true;
                        break;
                    }
                }

                if (hasConstraints)
                {
                    break;
                }
            }

            // Unlike the nailing flag, this flag is always overwritten, so a constraint that has
            // been removed clears it.
            boneAction.hasFrameHavingConstraint = hasConstraints;
        }

        public static void GeneratePinFrameInfo(BoneAction boneAction, FrameDerived pinFrame, int timeScaleReading)
        {
            // The table is keyed by the character's own FrameDerived instance, so a frame with the
            // same name taken from another character finds nothing here and the cast yields null.
            FrameAction frameAction = (FrameAction)boneAction.frameActionsHashtable[pinFrame]; // 캐릭터의 FrameDerived의 참조를 이용하는 경우 이걸 이용해야 한다

            FrameActionStep prevStep;
            int prevStepTimeScaleReading;
            FrameActionStep currentStep;
            int currentStepTimeScaleReading;
            FrameActionStep nextStep;
            int nextStepTimeScaleReading;
            frameAction.GetPrevAndCurrentAndNextSteps(timeScaleReading, out prevStep, out prevStepTimeScaleReading, out currentStep, out currentStepTimeScaleReading,
                out nextStep, out nextStepTimeScaleReading);

            // Only a pinned step in effect at this time is refreshed; an existing pin step with
            // the same time gets its step and matrix swapped in place.
            if (currentStep != null && currentStep.isPinned)
            {
                bool found = false;
                foreach (PinFrameStep pinFrameStep in boneAction.pinFrameObject.steps)
                {
                    if (pinFrameStep.timeScaleReading == timeScaleReading)
                    {
                        pinFrameStep.frameActionStep = currentStep;
                        pinFrameStep.currentPinFrameCombineToBaseMatrix = pinFrameStep.frameActionStep.combinedToBaseMatrix.matrix;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // When no pin step matches this time, the whole pin step list is rebuilt
                    // instead of inserting a single step.
                    GeneratePinFrameInfos(boneAction, timeScaleReading);
                }
            }
        }

        public static void GeneratePinFrameInfos(BoneAction boneAction, int currentTimeScaleReading)
        {
            // 만약 action에 FrameDerived가 하나라도 다른 frame과 연계되는 relation이 있으면
            // 현재 프레임에 의해 영향을 받는 프레임이 있으므로 Pin Frame object 생성을 실패한다
            // 그럴 경우 Pin Frame object를 생성하지 않으면 된다
            // 아예 그런 기능이 없는 게 아니면 그런 기능이 있는 action description에서 pin frame 기능을 사용할
            // 경우 생성에 실패하도록 하여 오류를 원척 차단해야 다른 문제 발생이 차단된다
            CheckFrameConstraintFlag(boneAction);

            if (boneAction.character != null)
            {
                // 원래 action 생성에서 지정한 특성이 다른 유사한 action의 음향 클로닝에 의해서
                // 변질될 수 있으므로 원본을 보호하기 위해 psp 파라미터의 값을 잠시 저장해 두고
                // 사용 종료후 원상복구 한다
                SDX.Matrix[] originalFrameMatricies_TransformMatrix = new SDX.Matrix[boneAction.character.allFrames.Length];
                SDX.Matrix[] originalFrameMatricies_CombinedTransformationMatrix = new SDX.Matrix[boneAction.character.allFrames.Length];
                SDX.Matrix[] originalFrameMatricies_combinedMatToChildren = new SDX.Matrix[boneAction.character.allFrames.Length];
                SDX.Vector3[] originalFrameVScales = new SDX.Vector3[boneAction.character.allFrames.Length];
                for (int frameIndex = 0; frameIndex < boneAction.character.allFrames.Length; frameIndex++)
                {
                    // Each frame's previous transform, combined matrix, matrix to children and
                    // scale are saved here because UpdateFrames below overwrites them; they are
                    // written back at the end so building pin info leaves the character's pose as
                    // it was.
                    originalFrameMatricies_TransformMatrix[frameIndex] = boneAction.character.allFrames[frameIndex].TransformMatrixPrev;
                    originalFrameMatricies_CombinedTransformationMatrix[frameIndex] = boneAction.character.allFrames[frameIndex].CombinedTransformationMatrix;
                    originalFrameMatricies_combinedMatToChildren[frameIndex] = boneAction.character.allFrames[frameIndex].combinedMatToChildren;
                    originalFrameVScales[frameIndex] = boneAction.character.allFrames[frameIndex].vScale;
                }

                bool frameActionHasNoPinFrameFunction = true; //  Pin Frame 기능이 활성화 되어 있지 않으면
                foreach (FrameAction frameAction in boneAction.frameActionsHashtable.Values)
                {
                    if (frameAction.steps.Count != 0)
                    {
                        FrameActionStep firstFrameActionStep = (FrameActionStep)frameAction.steps[0];
                        if (firstFrameActionStep.isPinned)
                        {
                            frameActionHasNoPinFrameFunction = false;
                            break;
                        }
                    }
                }

                if (frameActionHasNoPinFrameFunction)
                {
                    // When no frame action starts pinned, the root frame's first step is pinned by
                    // default, so the pin frame object always has at least one step to work from.
                    FrameAction rootFrameAction = (FrameAction)boneAction.frameActionsHashtable[boneAction.character.frameRoot];
                    // This assumes the root frame has a frame action with at least one step; an
                    // empty root frame action would make this index throw.
                    FrameActionStep rootFirstStep = (FrameActionStep)rootFrameAction.steps[0];
                    rootFirstStep.isPinned = true;
                    // The default pin matrix is the scaling from the step's vScale followed by its
                    // settings matrix, so for a vScale of (2,2,2) the pin matrix is twice the size
                    // of the plain settings matrix.
                    rootFirstStep.combinedToBaseMatrix = new ReferenceMatrix(SDX.Matrix.Scaling(rootFirstStep.boneActionSettings.vScale) * rootFirstStep.boneActionSettings.matrix);
                }

                // Pin frame steps are rebuilt from scratch on every call, so steps from an earlier
                // call never survive.
                boneAction.pinFrameObject.steps.Clear();

                // 액션에서 pinFrame에 대한 정보에 해당하는 스텝들로 pinFrameObject의 스텝들을 구성한다
                {
                    // Time runs over every integer key time from 0 through maxBoneActionKeyTime
                    // inclusive, so SortTime must have been run beforehand for this bound to be
                    // current.
                    for (int timeScaleReading = 0; timeScaleReading <= boneAction.maxBoneActionKeyTime; timeScaleReading++)
                    {
                        FrameActionStep prevStep;
                        int prevStepTimeScaleReading;
                        FrameActionStep currentStep;
                        int currentStepTimeScaleReading;
                        FrameActionStep nextStep;
                        int nextStepTimeScaleReading;

                        foreach (FrameAction frameAction in boneAction.frameActionsHashtable.Values)
                        {
                            frameAction.GetPrevAndCurrentAndNextSteps(timeScaleReading, out prevStep, out prevStepTimeScaleReading, out currentStep, out currentStepTimeScaleReading,
                                out nextStep, out nextStepTimeScaleReading);

                            // Only a step keyed exactly at this time counts, not one that is
                            // merely in effect from an earlier key, so each pin step lines up with
                            // a real key.
                            if (currentStep != null && currentStep.timeScaleReading == timeScaleReading && currentStep.isPinned)
                            {
                                PinFrameStep currentPinFrameStep = new PinFrameStep();
                                currentPinFrameStep.parent = boneAction.pinFrameObject;
                                currentPinFrameStep.frameActionStep = currentStep;
                                currentPinFrameStep.currentPinFrameCombineToBaseMatrix = currentPinFrameStep.frameActionStep.combinedToBaseMatrix.matrix;
                                boneAction.pinFrameObject.steps.Add(currentPinFrameStep);

                                // The first pinned frame found at a given time wins; later frame
                                // actions are not checked for that time, so at most one pin step
                                // exists per time.
                                break; // BoneAction에는 한 frame에 시각에서 하나의 step만 허용되므로 frameActionn 순회 중단
                            }
                        }
                    }
                    // 위의 작업에서는 사실 PinFrameStep.timeScaleReading 인자를 가져와 reading 값을 모두 잡으면 해결 되는 것이지만
                    // frameAction에서 처럼 choose를 하면 중복 등록 문제가 해결된다. 이 변수를 해결하기 위해서 아래와 같이 frameActionStep.timeScaleReading을
                    // pinFrameStep의 timeScaleReading에 설정하도록 한다
                    {
                        Character theCharacter = boneAction.character;
                        if (boneAction.pinFrameObject.steps.Count > 0)
                        {
                            foreach (PinFrameStep pinFrameStep in boneAction.pinFrameObject.steps)
                            {
                                // The pin step takes its time from the frame action step it wraps;
                                // this has to happen before sorting, which orders steps by this
                                // value.
                                pinFrameStep.timeScaleReading = pinFrameStep.frameActionStep.timeScaleReading;
                            }

                            boneAction.pinFrameObject.SortStepsByTime();

                            for (int timeScaleReading = 0; timeScaleReading <= boneAction.maxBoneActionKeyTime; timeScaleReading++)
                            {
                                PinFrameStep prevPinFrameStep;
                                int prevPinFrameStepTimeScaleReading;
                                PinFrameStep currentPinFrameStep;
                                int currentPinFrameStepTimeScaleReading;
                                PinFrameStep nextPinFrameStep;
                                int nextPinFrameStepTimeScaleReading;

                                boneAction.pinFrameObject.GetPrevAndCurrentAndNextStep(timeScaleReading, out prevPinFrameStep,
                                    out prevPinFrameStepTimeScaleReading, out currentPinFrameStep, out currentPinFrameStepTimeScaleReading,
                                    out nextPinFrameStep, out nextPinFrameStepTimeScaleReading);

                                // A relative matrix is worked out only at the exact key time of a
                                // pin step, and only when an earlier pin step exists, so the first
                                // pin step never gets a previous-pin matrix.
                                if (currentPinFrameStep.frameActionStep.timeScaleReading == timeScaleReading && prevPinFrameStep != null)
                                {
                                    // 이걸 UpdateFrames 위에 두면 previous 값 및 position에 대한 combineMatrix 가 다르게 연산된다. 주의할 것
                                    theCharacter.UpdateFrames(timeScaleReading, false);

                                    SDX.Matrix pinFrameCombinedToRootFrameCombineMatrix =
                                        FrameDerived.GetFrameCombineToRootFrameMarix(((FrameAction)currentPinFrameStep.frameActionStep.parent).frame);

                                    // This maps from the pin frame's pose at this time to its
                                    // pinned base matrix: the inverse of frame-to-root times the
                                    // pinned combine-to-base matrix.
                                    SDX.Matrix currentDefaultFrameToBoneCombineMatrix
                                        = SDX.Matrix.Invert(pinFrameCombinedToRootFrameCombineMatrix) * currentPinFrameStep.frameActionStep.combinedToBaseMatrix.matrix;

                                    SDX.Matrix prevPinFrameCombineToRootFrameCombineMatrix =
                                        FrameDerived.GetFrameCombineToRootFrameMarix(((FrameAction)(prevPinFrameStep.frameActionStep.parent)).frame);

                                    // Prev pin frame으로 갈 박스와 그에 따른 외곽선을 그리려면 Prev pin frame을 Pinned frame방향에 대한 행렬이 아니라
                                    // 현재 pinned frame에 대한 방향 행렬이 필요
                                    currentPinFrameStep.prevPinFrameCombineToBaseMatrix = prevPinFrameCombineToRootFrameCombineMatrix * currentDefaultFrameToBoneCombineMatrix;
                                }
                            }

                            // The saved frame state is written back only when at least one pin
                            // step exists, because UpdateFrames only runs in that case.
                            for (int frameIndex = 0; frameIndex < boneAction.character.allFrames.Length; frameIndex++)
                            {
                                boneAction.character.allFrames[frameIndex].TransformMatrixPrev = originalFrameMatricies_TransformMatrix[frameIndex];
                                boneAction.character.allFrames[frameIndex].CombinedTransformationMatrix = originalFrameMatricies_CombinedTransformationMatrix[frameIndex];
                                boneAction.character.allFrames[frameIndex].combinedMatToChildren = originalFrameMatricies_combinedMatToChildren[frameIndex];
                                boneAction.character.allFrames[frameIndex].vScale = originalFrameVScales[frameIndex];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// character의 positionFrame이 curve에 attaching 되어 있는 상태에 있는지 알아낸다
        /// </summary>
        /// <param name="character">curve에 attaching 중인지 조사할 caracter 객체</param>
        /// <param name="timeScaleReading">캐릭터의 positionFrame에 대한 positionStep 정보에서 현재 조건의 시각</param>
        /// <param name="curveCharacter">attaching 상태에 있는 CurveCharacter. CurveAttachingCharacter도 포함</param>
        /// <returns>curve에 attaching 중이면 true, filse이면 현재 attaching 되어 있는 curveCharacter 객체가 없다는 것</returns>
        public static bool IsAttachingToCurveCharacter(Character character, int timeScaleReading, out CurveCharacter curveCharacter, out FrameDerived[] effectiveAttachingToCurveFrames)
        {
            BoneActionStep currentStep = null;

            //character의 boneAction.positionFrame이 attachingToCurveCharacter의 curveFrames[]에 attachingFrame으로 지정되어 있는지 살펴본다
            PositionAction posAction = character.boneAction.positionAction;
            float unitTime = timeScaleReading;
            int currentStepFoundIndex = 0;
            int nextStepFoundIndex = 0;
            BoneActionStep nextStep;

            // The position action is looked up at the given time; a step keyed exactly at that
            // time, or the last step, is treated alone, while in between keys it is compared with
            // the next step.
            posAction.GetCurrentAndNextSteps((float)unitTime, out currentStep, out currentStepFoundIndex, out nextStep, out nextStepFoundIndex);
            curveCharacter = null;
            effectiveAttachingToCurveFrames = null;

            if (currentStep != null)
            {
                if (currentStep.timeScaleReading == timeScaleReading || nextStep == null)
                {
                    effectiveAttachingToCurveFrames = BoneAction.FindEffectiveAttachingToCurveFrames(character, currentStep, null);
                }
                else
                {
                    effectiveAttachingToCurveFrames = BoneAction.FindEffectiveAttachingToCurveFrames(character, currentStep, nextStep);
                }

                if (effectiveAttachingToCurveFrames != null &&
                    effectiveAttachingToCurveFrames.Length > 0 &&
                currentStep.frameAttachTo.character is CurveCharacter)
                {
                    if (character.isAnimationBlendingCharacter)
                    {
                        curveCharacter = (CurveCharacter)currentStep.frameAttachTo.animationBlendFrame.character;
                    }
                    else
                    {
                        curveCharacter = (CurveCharacter)currentStep.frameAttachTo.character;
                    }

                    // Even with matching frames, the result is false unless the curve character
                    // reports itself as valid; curveCharacter is still set when this check fails.
                    if (curveCharacter.IsVlid)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static FrameDerived[] FindEffectiveAttachingToCurveFrames(Character character, BoneActionStep currentStep, BoneActionStep nextStep)
        {
            FrameDerived[] effectiveAttachingToCurveFrames = null;

            // 마지막 단계에 국한으로 과거 attaching to curve action을 실행하려는 특별한 목적을 가진 임시처리 작업
            if (nextStep == null && currentStep != null)
            {
                // On the last step, or with no next step, the current step's curve frames are
                // copied as they are.
                if (currentStep.attachingToCurveFrames != null && currentStep.attachingToCurveFrames.Length > 0)
                {
                    effectiveAttachingToCurveFrames = new FrameDerived[currentStep.attachingToCurveFrames.Length];
                    for (int index = 0; index < currentStep.attachingToCurveFrames.Length; index++)
                    {
                        effectiveAttachingToCurveFrames[index] = currentStep.attachingToCurveFrames[index];
                    }
                }
            }
            else if (currentStep != null &&
                nextStep != null &&
                currentStep.frameAttachTo != null &&
                nextStep.frameAttachTo != null &&
                currentStep.frameAttachTo.character == nextStep.frameAttachTo.character &&
                currentStep.attachingToCurveFrames != null &&
                currentStep.attachingToCurveFrames.Length > 0 &&
                nextStep.attachingToCurveFrames != null &&
                nextStep.attachingToCurveFrames.Length > 0)
            {
                // When both steps share the same first and last curve frame, the span is treated
                // as unchanged and the current list is copied whole.
                if (currentStep.attachingToCurveFrames[0] == nextStep.attachingToCurveFrames[0] &&
                    currentStep.attachingToCurveFrames[currentStep.attachingToCurveFrames.Length - 1] == nextStep.attachingToCurveFrames[nextStep.attachingToCurveFrames.Length - 1])
                {
                    // 변경 된 부분이 없는 경우
                    effectiveAttachingToCurveFrames = new FrameDerived[currentStep.attachingToCurveFrames.Length];
                    for (int unchangedIndex = 0; unchangedIndex < currentStep.attachingToCurveFrames.Length; unchangedIndex++)
                    {
                        effectiveAttachingToCurveFrames[unchangedIndex] = currentStep.attachingToCurveFrames[unchangedIndex];
                    }
                }
                else
                { // 변경 된 curveFrame이 있는 경우
                    ArrayList distinctFrames = new ArrayList();

                    // Looks for the current list's first frame inside the next list and collects
                    // the run where both lists keep matching from there. With current [B,C,D] and
                    // next [A,B,C,E], the result is [B,C].
                    for (int nextArrayIndex = 0; nextArrayIndex < nextStep.attachingToCurveFrames.Length; nextArrayIndex++)
                    {
                        if (nextStep.attachingToCurveFrames[nextArrayIndex] == currentStep.attachingToCurveFrames[0])
                        {
                            int nextArrayIndex_2 = nextArrayIndex;
                            int currentArrayIndex = 0;
                            distinctFrames.Add(nextStep.attachingToCurveFrames[nextArrayIndex]);

                            while (true)
                            {
                                nextArrayIndex_2++;
                                currentArrayIndex++;
                                if (nextArrayIndex_2 >= nextStep.attachingToCurveFrames.Length ||
                                    currentArrayIndex >= currentStep.attachingToCurveFrames.Length ||
                                    nextStep.attachingToCurveFrames[nextArrayIndex_2] != currentStep.attachingToCurveFrames[currentArrayIndex])
                                {
                                    break;
                                }

                                distinctFrames.Add(nextStep.attachingToCurveFrames[nextArrayIndex_2]);
                            }
                        }
                    }

                    // When the forward match finds nothing, the search is done the other way
                    // round: the next list's first frame is found inside the current list.
                    if (distinctFrames.Count == 0)
                    {
                        // 서로 바뀐 지점에 대한 역순 검색
                        for (int currentArrayIndex = 0; currentArrayIndex < currentStep.attachingToCurveFrames.Length; currentArrayIndex++)
                        {
                            if (currentStep.attachingToCurveFrames[currentArrayIndex] == nextStep.attachingToCurveFrames[0])
                            {
                                int currentArrayIndex_2 = currentArrayIndex;
                                int nextArrayIndex = 0;
                                distinctFrames.Add(currentStep.attachingToCurveFrames[currentArrayIndex]);

                                while (true)
                                {
                                    currentArrayIndex_2++;
                                    nextArrayIndex++;
                                    if (currentArrayIndex_2 >= currentStep.attachingToCurveFrames.Length ||
                                        nextArrayIndex >= nextStep.attachingToCurveFrames.Length ||
                                        currentStep.attachingToCurveFrames[currentArrayIndex_2] != nextStep.attachingToCurveFrames[nextArrayIndex])
                                    {
                                        break;
                                    }

                                    distinctFrames.Add(currentStep.attachingToCurveFrames[currentArrayIndex_2]);
                                }
                            }
                        }
                    }

                    if (distinctFrames.Count > 0)
                    {
                        effectiveAttachingToCurveFrames = new FrameDerived[distinctFrames.Count];
                        for (int index = 0; index < effectiveAttachingToCurveFrames.Length; index++)
                        {
                            effectiveAttachingToCurveFrames[index] = (FrameDerived)distinctFrames[index];
                        }
                    }
                }
            }

            // attachingInfo.attachingToCurveFrames[] 의 모든 frame이 curve에 attaching 되어 있어야 함
            // 아니면 curve에 attaching 되어 있는 BoneActionStep은 하나도 없게 됨
            if (effectiveAttachingToCurveFrames != null && effectiveAttachingToCurveFrames.Length > 0)
            {
                // For a blending character the matching animationBlendFrame of each frame is
                // returned, so the caller gets frames of the blending character and not the source
                // frames.
                if (character.isAnimationBlendingCharacter)
                {
                    FrameDerived[] framesColorChangeOn = new FrameDerived[effectiveAttachingToCurveFrames.Length];
                    for (int index = 0; index < effectiveAttachingToCurveFrames.Length; index++)
                    {
                        framesColorChangeOn[index] = effectiveAttachingToCurveFrames[index].animationBlendFrame;
                    }

                    return framesColorChangeOn;
                }
                else
                {
                    return effectiveAttachingToCurveFrames;
                }
            }

            // An empty or missing overlap gives null, never an empty array.
            return null;
        }

        private static BoneAction Clone(BoneAction sourceBoneAction)
        {
            // This copy shares the source's position frame, eye frame, character and animated
            // frame objects by reference; only the step data is cloned.
            BoneAction boneActionClone = sourceBoneAction.CreateNewInstance();

            boneActionClone.positionFrame = sourceBoneAction.positionFrame;
            boneActionClone.eyeFrame = sourceBoneAction.eyeFrame;
            boneActionClone.character = sourceBoneAction.character;

            foreach (FrameFreshScaleSet scaleSet in sourceBoneAction.FrameFreshScaleSets)
            {
                boneActionClone.FrameFreshScaleSets.Add(scaleSet.Clone());
            }

            // Walks the character's frames rather than the table keys, so every frame of the
            // character must have a frame action in the source table.
            foreach (FrameDerived frame in sourceBoneAction.character.allFrames)
            {
                FrameAction sourceFrameAction = (FrameAction)sourceBoneAction.frameActionsHashtable[frame];
                FrameAction newFrameAction = sourceFrameAction.Clone(boneActionClone, frame.Name);
                boneActionClone.frameActionsHashtable[frame] = newFrameAction;
            }

            // Common properties are copied after the frame actions so the cloned position, effect,
            // additional and pin objects belong to the new action; SortTime then runs on the
            // finished data.
            sourceBoneAction.TransplantCommonProperties(sourceBoneAction, boneActionClone, true);
            boneActionClone.SortTime();

            if (sourceBoneAction.framesInAnimation != null)
            {
                boneActionClone.framesInAnimation = new FrameDerived[sourceBoneAction.framesInAnimation.Length];
                for (int index = 0; index < sourceBoneAction.framesInAnimation.Length; index++)
                {
                    boneActionClone.framesInAnimation[index] = sourceBoneAction.framesInAnimation[index];
                }
            }

            return boneActionClone;
        }

        private static BoneAction Clone(Character character, BaseSoundManager soundManager, BoneAction sourceBoneAction)
        {
            BoneAction boneActionClone;

            boneActionClone = sourceBoneAction.CreateNewInstance();

            // Frames are matched on the target character by name; a missing position frame falls
            // back to the root frame, while a missing eye frame stays null.
            boneActionClone.positionFrame = (sourceBoneAction.positionFrame != null) ? character.GetFrame(sourceBoneAction.positionFrame.Name) : character.frameRoot;
            boneActionClone.eyeFrame = (sourceBoneAction.eyeFrame != null) ? character.GetFrame(sourceBoneAction.eyeFrame.Name) : null;
            boneActionClone.character = character;

            foreach (FrameFreshScaleSet scaleSet in sourceBoneAction.FrameFreshScaleSets)
            {
                boneActionClone.FrameFreshScaleSets.Add(scaleSet.Clone(character));
            }

            // The new instance may already hold entries built for its constructor character; these
            // are cleared so that only frames mapped from the source remain.
            boneActionClone.frameActionsHashtable.Clear();

            // Editing Action Description 대화상자에서 캐릭터를 swap할 때안의 처리와 동일하다
            // EditActionDescriptionDialogForDX.swap
            foreach (FrameDerived sourceFrame in sourceBoneAction.frameActionsHashtable.Keys)
            {
                FrameAction sourceFrameAction = (FrameAction)sourceBoneAction.frameActionsHashtable[sourceFrame];
                FrameDerived targetFrame = character.GetFrame(sourceFrame.Name);
                FrameAction targetFrameAction = sourceFrameAction.Clone(boneActionClone, targetFrame);
                boneActionClone.frameActionsHashtable[targetFrame] = targetFrameAction;
            }

            if (sourceBoneAction.soundStream != null)
            {
                // Each clone gets its own sound buffer built from the shared source stream and
                // effect settings, so volume changes on one clone leave the others unchanged.
                boneActionClone.secondaryBuffer = soundManager.CreateSoundBufferFromMemoryStream(sourceBoneAction.soundStream, sourceBoneAction.effectInfos);
                if (boneActionClone.secondaryBuffer != null)
                {
                    boneActionClone.secondaryBuffer.Volume = sourceBoneAction.normalVolume;
                }
            }

            boneActionClone.recordedFromFile = sourceBoneAction.recordedFromFile;
            boneActionClone.soundFrequencyModifier = sourceBoneAction.soundFrequencyModifier;
            boneActionClone.secondsPerTimeScaleOnRecording = sourceBoneAction.secondsPerTimeScaleOnRecording;

            if (boneActionClone.secondsPerTimeScaleOnRecording > 0.0f) // soundFile&PlayingEditingStep에 대한 조건
            {
                if (boneActionClone.secondaryBuffer != null)
                {
                    // This reads the source's buffer volume, so it relies on the source having a
                    // buffer whenever the recording rate is positive.
                    boneActionClone.secondaryBuffer.Volume = sourceBoneAction.secondaryBuffer.Volume;
                }
                // The time marks and effect infos lists are shared with the source, not copied.
                boneActionClone.timeMarks = sourceBoneAction.timeMarks;
            }

            boneActionClone.effectInfos = sourceBoneAction.effectInfos;
            boneActionClone.normalVolume = sourceBoneAction.normalVolume;
            boneActionClone.isOnNormalVolume = sourceBoneAction.isOnNormalVolume;
            boneActionClone.muted = sourceBoneAction.muted;
            // The seed comes from the millisecond of the current time, so clones made within the
            // same millisecond get identical random sequences.
            boneActionClone.random = new Random(DateTime.Now.Millisecond);

            if (sourceBoneAction.framesInAnimation != null)
            {
                boneActionClone.framesInAnimation = new FrameDerived[sourceBoneAction.framesInAnimation.Length];
                for (int index = 0; index < sourceBoneAction.framesInAnimation.Length; index++)
                {
                    boneActionClone.framesInAnimation[index] = character.GetFrame(sourceBoneAction.framesInAnimation[index].Name);
                }
            }

            sourceBoneAction.TransplantCommonProperties(sourceBoneAction, boneActionClone, true);
            boneActionClone.SortTime(); // boneAction.maxBoneActionKeyTime 와 boneAction.maxActionKeyTime 값 설정

            // CurveCharacterSet의 Clone() 내부에서 구현하지 않고 단순히 curveCharacterClone.boneAction = curveCharacter.boneAction처럼 설정만으로는
            // animation blending curveCharacter에 대한 clone을 적용할 수 없다. 따라서 sourceBoneAction 중 단기 액션에 해당하는 경우는
            // animationBlending의 FrameDerived보다 같은 목적을 수행하는 CurveCharacter의 frameActionsHashtable에서 FrameDerived에 해당하는
            // FrameAction의 BoneActionStep이 가시화 될 수 있도록 CurveCharacter.canUpdate 인자를 정경화 해야 한다
            if (character is CurveCharacter)
            {
                ((CurveCharacter)character).canUpdate = true;
            }

            return boneActionClone;
        }

        private static void Transplant(BoneAction boneAction, bool changeDefaultData, BoneAction sourceBoneAction)
        {
            if (changeDefaultData)
            {
                // Here "sourceBoneAction" is the receiving action, this instance; boneAction is
                // where the data comes from. Frames are matched by name on the incoming action's
                // character, which replaces the receiver's character below.
                sourceBoneAction.positionFrame = (boneAction.positionFrame != null) ? boneAction.character.GetFrame(boneAction.positionFrame.Name) : boneAction.character.frameRoot;
                sourceBoneAction.eyeFrame = (boneAction.eyeFrame != null) ? boneAction.character.GetFrame(boneAction.eyeFrame.Name) : null;
            }

            // Specular settings are applied to the receiver's old character, before the character
            // reference is switched.
            sourceBoneAction.character.SetSpecularSetting(sourceBoneAction.specularColor, sourceBoneAction.specularPower);

            // Editing Action Description 대화상자에서 캐릭터를 swap 할 때 안의 처리와 동일하다
            // EditActionDescriptionDialogForDX.swap
            sourceBoneAction.character = boneAction.character;
            // The new character is scaled evenly by the incoming action's scale.
            sourceBoneAction.character.VScale = new SDX.Vector3(boneAction.scale, boneAction.scale, boneAction.scale);
            sourceBoneAction.character.ActionLevelScale = boneAction.scale;

            sourceBoneAction.FrameFreshScaleSets.Clear();

            foreach (FrameFreshScaleSet scaleSet in boneAction.FrameFreshScaleSets)
            {
                sourceBoneAction.FrameFreshScaleSets.Add(scaleSet.Clone());
            }

            // Looks up by the incoming action's character frames, so both actions must be keyed by
            // the same frame objects or the lookup gives null.
            foreach (FrameDerived frame in sourceBoneAction.character.allFrames)
            {
                FrameAction sourceFrameAction = (FrameAction)boneAction.frameActionsHashtable[frame];
                FrameAction targetFrameAction = sourceFrameAction.Clone(sourceBoneAction, frame.Name);
                sourceBoneAction.frameActionsHashtable[frame] = targetFrameAction;
            }

            sourceBoneAction.TransplantCommonProperties(boneAction, sourceBoneAction, changeDefaultData);
            sourceBoneAction.SortTime();  // boneAction.maxBoneActionKeyTime 와 boneAction.maxActionKeyTime 값 설정

            if (boneAction.framesInAnimation != null)
            {
                sourceBoneAction.framesInAnimation = new FrameDerived[boneAction.framesInAnimation.Length];
                for (int index = 0; index < boneAction.framesInAnimation.Length; index++)
                {
                    sourceBoneAction.framesInAnimation[index] = boneAction.framesInAnimation[index];
                }
            }

            // CurveCharacterSet의 Clone() 내부에서 구현하지 않고 단순히 curveCharacterClone.boneAction = curveCharacter.boneAction처럼 설정만으로는
            // animation blending curveCharacter에 대한 clone을 적용할 수 없다. 따라서 sourceBoneAction 중 단기 액션에 해당하는 경우는
            // animationBlending의 FrameDerived보다 같은 목적을 수행하는 CurveCharacter의 frameActionsHashtable에서 FrameDerived에 해당하는
            // FrameAction의 BoneActionStep이 가시화 될 수 있도록 CurveCharacter.canUpdate 인자를 정경화 해야 한다
            if (sourceBoneAction.character is CurveCharacter)
            {
                ((CurveCharacter)(sourceBoneAction.character)).canUpdate = true;
            }
        }

        private static void TransplantCommonPropertiesStatic(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
        {
            // Identity, timing and constraint settings are always copied; the direction, eye,
            // lighting and shadow settings below are copied only when changeDefaultData is set.
            targetAction.actionID = sourceAction.actionID;
            targetAction.boneActionGuid = sourceAction.boneActionGuid;
            targetAction.engageID = sourceAction.engageID;
            targetAction.type = sourceAction.type;
            targetAction.groupName = sourceAction.groupName;
            targetAction.name = sourceAction.name;
            targetAction.meshID = sourceAction.meshID;
            targetAction.characterName = sourceAction.characterName;
            targetAction.isStartAndEndFramesPositionTheSame = sourceAction.isStartAndEndFramesPositionTheSame;
            targetAction.isHorizontalStylePositionFrameAdjusting = sourceAction.isHorizontalStylePositionFrameAdjusting;
            targetAction.positionFrameFirstStepCombineMatrix = sourceAction.positionFrameFirstStepCombineMatrix;
            targetAction.positionFrameFirstStepCombineToBaseMatrix = sourceAction.positionFrameFirstStepCombineToBaseMatrix;
            targetAction.positionFrameFirstStepToGroundHeight = sourceAction.positionFrameFirstStepToGroundHeight;
            targetAction.positionFrameLastStepCombineMatrix = sourceAction.positionFrameLastStepCombineMatrix;
            targetAction.positionFrameLastStepCombineToBaseMatrix = sourceAction.positionFrameLastStepCombineToBaseMatrix;
            targetAction.positionFrameLastStepToGroundHeight = sourceAction.positionFrameLastStepToGroundHeight;
            targetAction.hasBindingSteps = sourceAction.hasBindingSteps;
            targetAction.reverseAttachingToCurve = sourceAction.reverseAttachingToCurve;
            targetAction.attachingToCurveUpVectorFixedOnCurveCharacter = sourceAction.attachingToCurveUpVectorFixedOnCurveCharacter;
            targetAction.hasFrameHavingConstraint = sourceAction.hasFrameHavingConstraint;
            targetAction.hasFrameHavingNailingConstraint = sourceAction.hasFrameHavingNailingConstraint;
            targetAction.secondsPerTimeScale = sourceAction.secondsPerTimeScale;
            targetAction.scale = sourceAction.scale;
            targetAction.nailingConstraintAppliedBeforeBindingConstriant = sourceAction.nailingConstraintAppliedBeforeBindingConstriant;

            if (changeDefaultData)
            {
                targetAction.positionFrameDirectionMain = sourceAction.positionFrameDirectionMain;
                targetAction.positionFrameDirectionSecond = sourceAction.positionFrameDirectionSecond;
                targetAction.eyeDirInEyeFrame = sourceAction.eyeDirInEyeFrame;
                targetAction.eyeUpInEyeFrame = sourceAction.eyeUpInEyeFrame;
                targetAction.eyePosInEyeFrame = sourceAction.eyePosInEyeFrame;
                targetAction.specularColor = sourceAction.specularColor;
                targetAction.specularPower = sourceAction.specularPower;
                targetAction.lightingEnabled = sourceAction.lightingEnabled;
                targetAction.faceCullMode = sourceAction.faceCullMode;
                targetAction.shadowTexturePack = sourceAction.shadowTexturePack;
                targetAction.shadowScale = sourceAction.shadowScale;
                targetAction.isBrightenShadow = sourceAction.isBrightenShadow;
                targetAction.shadowTransparency = sourceAction.shadowTransparency;
                targetAction.blinkingEnabled = sourceAction.blinkingEnabled;
            }

            // Position action and pin frame object are cloned without null checks, so both must be
            // set on the source; effect and additional actions may be null.
            targetAction.positionAction = sourceAction.positionAction.Clone(targetAction);
            if (sourceAction.effectObject != null)
            {
                targetAction.effectObject = sourceAction.effectObject.Clone(targetAction);
            }

            if (sourceAction.additionalAction != null)
            {
                targetAction.additionalAction = sourceAction.additionalAction.Clone(targetAction);
            }

            targetAction.pinFrameObject = sourceAction.pinFrameObject.Clone(targetAction);

            return;
        }

        public float Scale
        {
            get
            {
                return this.scale;
            }

            set
            {
                // 1. 단계의 위치를 재설정한다
                this.positionAction.ScaleStepPhisicalSize(value / this.scale);

                // 2. boneAction의 크기를 재설정한다
                this.scale = value;
            }
        }

        public float ScaleSet
        {
            set
            {
                // 액션의 순서에 상응하는 scale 값을 액션에 포함되어진 positionAction 단계들의 물리크기에
                // 직접 반영되지 않더라도 Scale 값이 동일한 action 물건을 배치할 수 있도록 한다
                this.scale = value;

                // kfa, kfm 모델 파일에 기록되어진 mcw 연산식(kfa 도형 파일의 existing_scale)과
                // 실제 caractor를 직접 제어할 때 boneAction에 의해 제어되는 값은 서로 다른 개념이다
                // 다만 boneAction 내의 positionAction의 positionStep들의 Scale 값을 일괄적으로 변화시키는 것이
                // 아니라 단지 캐릭터만 처리하는 일이다
                this.character.VScale = new SDX.Vector3(value, value, value);
            }
        }

        /// <summary>
        /// FrameActon, EffectAction, TextureAnimation 등에 의해서 연동 대상이 되어진 bone이 아님에도 영향을 받도록 element에 전체
        /// effect 윈도우의 값을 바꾸고 마우스 드레그를 할 때 각 element에 미치는 윈도우 값의 실시간 변화 결과를 반영하도록 한다
        /// Effect와 관련된 Action에서 참조하는 좌표계는 boneAction의 액팅과 함께 bone의 이동에만 제약을 받고
        /// boneAction을 액팅(가동) 할 때 사용되는 커서에는 제약을 받지 않는다.
        /// boneAction이나 mouse 가동 경로가 고정되어 있지 않고 음의 상수로 시간이 계속 증가하는 경우
        /// Effect에 대한 시간이 증가하지 않고 어느 경과 이상으로 증가되지 않거나 줄어들어 버림 하므로
        /// Effect에 대한 Action에 대해서만은 좌표나, 커서의 움직임을 조작할 수 있도록 한다(upToEffect)
        /// 반드시 상수이어야 하는 경로는 예가 계속 설정되는 동안 시간을 circling 하도록 처리해야 한다
        /// </summary>
        public float ActingTime
        {
            get
            {
                return this.actingTime;
            }

            set
            {
                // The effect object is told the old and new acting time before the field is
                // updated, so it can react to the change.
                if (this.effectObject != null) // 주의 : Action Effect를 할 때 원래 action에는 유령 action들이 사용되므로 effectObject가 null 일 수 있다
                {
                    this.effectObject.SettingsWhenActionActingTimeChanged(this.actingTime, value);
                }
                this.actingTime = value;
            }
        }

        protected int MaxPositionKeyTime
        {
            get
            {
                if (this.positionAction.steps.Count > 0)
                {
                    // Relies on steps being sorted by time so that the last step holds the largest
                    // key time.
                    return ((BaseStep)this.positionAction.steps[this.positionAction.steps.Count - 1]).timeScaleReading;
                }
                else
                {
                    return 0;
                }
            }
        }

        protected int MaxFrameActionKeyTime
        {
            get
            {
                // Null or empty frame actions count as time 0, so the result is never negative and
                // is 0 when there are no keys.
                int maxFrameActionKeyTime = 0;
                int currentFrameActionKeyTime;
                foreach (FrameAction frameAction in this.frameActionsHashtable.Values)
                {
                    currentFrameActionKeyTime = 0;
                    if (frameAction != null && frameAction.steps.Count > 0)
                    {
                        currentFrameActionKeyTime = ((BaseStep)frameAction.steps[frameAction.steps.Count - 1]).timeScaleReading;
                    }

                    if (maxFrameActionKeyTime < currentFrameActionKeyTime)
                    {
                        maxFrameActionKeyTime = currentFrameActionKeyTime;
                    }
                }

                return maxFrameActionKeyTime;
            }
        }

        protected int MaxEffectKeyTime
        {
            get
            {
                if (this.effectObject != null && this.effectObject.steps.Count > 0)
                {
                    return ((BaseStep)this.effectObject.steps[this.effectObject.steps.Count - 1]).timeScaleReading;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int MaxAdditionalActionKeyTime
        {
            get
            {
                if (this.additionalAction != null && this.additionalAction.steps.Count > 0)
                {
                    return ((BaseStep)this.additionalAction.steps[this.additionalAction.steps.Count - 1]).timeScaleReading;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int MaxBoneActionKeyTime
        {
            get
            {
                // Bone action time covers only position and frame keys; effects and additional
                // actions are left out, unlike MaxActionKeyTime.
                return Math.Max(this.MaxPositionKeyTime, this.MaxFrameActionKeyTime);
            }
        }

        public virtual int MaxActionKeyTime
        {
            get
            {
                return Math.Max(this.MaxPositionKeyTime, Math.Max(this.MaxFrameActionKeyTime,
                    Math.Max(this.MaxEffectKeyTime, this.MaxAdditionalActionKeyTime)));
            }
        }

        protected virtual void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
        {
            TransplantCommonPropertiesStatic(sourceAction, targetAction, changeDefaultData);
        }

        public virtual void Transplant(BoneAction boneAction, bool changeDefaultData)
        {
            Transplant(boneAction, changeDefaultData, this);
        }

        public virtual BoneAction CreateNewInstance()
        {
            // Subclasses override this so that Clone builds an instance of their own type.
            return new BoneAction(this.character, this.type, this.scale);
        }

        /// <summary>
        /// 1. 원본에 있던 positionFrame을 targetCharacter의 frame으로 변환해 주어야 낙하 애니메이션 등을 camera action 등으로 연동할 때 문제가 없다
        /// singleton pattern을 사용해 인스턴스 복제 문제를 이렇게 처리함 3번에서도 장소 문제로 복제되지 않도록 처리
        /// 2. 단, action에 바로 적용시키지 않는 control에만 사용시키는 SetControl 기능의 경우는 원본을 elapsedTime 식- action applying 으로
        /// 시간표시를 초기화 시키지 않도록 한다. SetControl 기능을 실행할 때 아주 짧은 시간이라도 실행도중 배우 character의 포즈가 초기화 되는
        /// 것을 방지하기 위한 처리이다.
        /// </summary>
        public virtual BoneAction Clone()
        {
            return Clone(this);
        }

        public virtual BoneAction Clone(Character character, BaseSoundManager soundManager)
        {
            return Clone(character, soundManager, this);
        }

        /// <summary>
        /// 기존 소스 코드에서 BoneAction 에서 CommonBoneAction 으로 클래스를 분리한 문제로 이 함수에서 할시 생기는 문제를
        /// 회피한다
        /// CommonBoneAction 객체에서 이 함수를 구현하면 boneAction 멤버 인자에 대한 참조 문제가 꼬인다
        /// CommonBoneAction.player 는 목적과 의도를 정확하게 하자는 뜻에서 player 관련만 처리할 수 있도록 한다
        /// </summary>
        public virtual void SortTime()
        {
            // Caches both maxima in fields; the pin frame code reads maxBoneActionKeyTime, so this
            // must run after any step edit.
            this.maxActionKeyTime = this.MaxActionKeyTime;
            this.maxBoneActionKeyTime = this.MaxBoneActionKeyTime;
        }

        public ArrayList GetEffectSteps()
        {
            if (effectObject != null)
            {
                return effectObject.steps;
            }
            else
            {
                return null;
            }
        }

        public void UpdateEffect(float timeScaleReading)
        {
            if (effectObject != null)
            {
                effectObject.Update(timeScaleReading);
            }
        }

        public void RenderEffect()
        {
            if (effectObject != null)
            {
                effectObject.Render();
            }
        }
    }
}
