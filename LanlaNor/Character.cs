/*
 * Orders a group of animated characters for updating, so that each character comes after the
 * characters and frames it depends on at a given time. GetCharacterNodes first links the
 * characters into a forest by the frame that each one's current position step attaches to. It
 * stops and reports if any attachment chain loops. SetupFrameNodes then builds, for each
 * character, a frame-node tree rooted at its effective pin frame and loads every frame's current
 * and next mark steps; SortFrameNode then moves frames, characters or whole trees ahead of what
 * they focus on or attach to. The forest is finally flattened depth-first, leaving out
 * string-constrained characters, which stay reachable through their parent's
 * stringConstraintCharacters. The class also holds the per-character state and the static
 * materials, effects and containers shared by every instance.
 */
using System;
using System.Collections;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
    
    public partial class Character : BasicVisibleObject
    {

        public const string FrameRootDefaultName = "Bone_Root";

        public bool isGhost = false;

        public float testA = 0;
        public float testB = 0;
        public float testC = 0;
        public float testX = 0;
        public float testY = 0;
        public float testZ = 0;

        public bool testI = false;
        public bool testJ = false;
        public bool testK = false;
        public bool testL = false;
        public bool testM = false;
        public bool testN = false;

        public string testStr = null;

        public string typeNameInDataBase;

        public bool isForExtractingAnimation;

        public int characterID;
        public string characterName;
        public string studioName;
        public string projectName;
        public string groupName;
        public string characterGuid;
        public bool isCopyrighted = false;
        public bool isSingleMesh = false;
        public bool isCharacterIntrinsic;
        public bool isExportFree = false;
        public bool isInModifying;
        public bool isInBoneModifying;
        public bool isInSkinWeightSetting;
        public bool isInSkinSymmetrySetting;
        public bool isSkinChangingCharacter;
        public bool isMeshMoveDisabled = false;

        public string newRootFrameName;

        public FrameDerived deletingFrame = null;

        public FrameDerived insertingFrameChild = null;
        public string insertingFrameParentName = null;
        public string insertingFrameName = null;

        public bool swapingFrames = false;
        public string swapFrameName = null;

        public FrameDerived linkFrame = null;
        public FrameDerived linkParentFrame = null;
        public FrameDerived linkParentFrameNew = null;

        public FrameDerived rerootFrame = null;

        public int meshID;
        public string meshDescription;
        public string meshGUID;
        public bool isMeshIntrinsic;
        public string genericName;

        public float meshPaletteEntriesModifier;

        /// <summary>
        /// Works out to 9800, that is 9.8 multiplied by 1000.
        /// </summary>
        public const float Kg = 9.8f * 1000;

        public float objectRadiusStatic = 0.0f;

        public AllocateHierarchyDerived alloc;

        public AnimationRootFrame animationRootFrame;

        public FrameDerived frameRoot;
        public FrameDerived lastHelpingFrame;

        public string defaultPositionFrameName;
        public Vector3 defaultPositionFrameDirectionMain;
        public Vector3 defaultPositionFrameDirectionSecond;
        public FrameDerived defaultPositionFrame;

        public string eyeFrameName;
        public FrameDerived eyeFrame;
        public Vector3 eyeDirInEyeFrame;
        public Vector3 eyeUpInEyeFrame;
        public Vector3 eyePosInEyeFrame;
        
        public bool maintainBaseMatixOnBinding;
        protected bool notMaintainBaseMatixOnBindingAtAll;

        private FrameDerived firstBindingFrame;
        private FrameDerived secondBindingFrame;
        private FrameDerived thirdBindingFrame;
        
        private FrameDerived firstBindingFramePrev, secondBindingFramePrev, thirdBindingFramePrev;
        public Vector3 firstBindingFramePrevPos, secondBindingFramePrevPos, thirdBindingFramePrevPos;

        protected Vector3 startPosition;
        protected Vector3 startDirection;
        
        public string bodyMeshPath = null;
        public string bodyMeshFileName = null;
        public string temperaryMeshFileName = null;
        public byte[] xFileBytes = null;

        /// <summary>
        /// Each Character creates its own System.Random instance when it is constructed.
        /// </summary>
        public System.Random random = new System.Random();

        protected ActionRandomValue[] actionRandValues;

        private bool isRenderingShadow = false;

        public int shadowVectexFormatIndex;
        public float appTime = 0;

        public bool isExePaused = false;

        public BoneAction boneAction;

        /// <summary>
        /// GetCharacterNodes and ReOrderCharacters_Obselete fill this with the position-action step
        /// current at the sort time, or null when there is no bone action.
        /// FillReorderedCharacterList and SetCharacterNodeTopNode then read its
        /// stringConstraintFrames without a null check.
        /// </summary>
        public BoneActionStep currentActionStep; // for action sorting only
        
        public bool isInAnimationPlayingMode = false;

        private Matrix attachFrameCombineMatrix;

        public FrameDerived[] allFrames;
        public FrameDerived[] allBoneFrames;
        public FrameDerived[] allAffectingBoneFrames;

        public Hashtable allFrameHashtable;
        
        /// <summary>
        /// Rebuilt during sorting from the characters whose current position step attaches to this
        /// character, in the order they were linked.
        /// </summary>
        public ArrayList childCharacters;
        /// <summary>
        /// Holds the attached characters whose current step has string constraint frames, sorted
        /// with StringConstraintCharacterSortClass. FindStringConstraintCharacters stores null here
        /// rather than an empty list.
        /// </summary>
        public ArrayList stringConstraintCharacters;

        public bool hasTransparentMaterial = false;
        public bool renderSolidMaterials = false;
        public bool isDesignVisible = true;
        public bool drawInTransparent = false;
        public bool drawInGray = false;
        public bool drawInWireFrame = false;
        
        public bool RenderInRetopoMode = false;

        public bool showTexture = true;
        public bool isInAdjMode = false;
        public bool boneVisible = false;
        public bool skinVisible = true;
        public bool skeletonObjectOnly = false;
        protected bool lightingEnabled = true;
        protected bool renderBackFaceFirstInNoneCullMode = true;
        protected bool renderFrontFaceFirstInNoneCullMode = false;
        public Cull faceCullMode = Cull.CounterClockwise;
        private bool isRenderingThumbNailImg = false;
        
        /// <summary>
        /// Static, so one value applies to every Character at once.
        /// </summary>
        public static bool isRenderingBackFaceInBlack = false;

        public bool isSelectedForAnimationDesign = false;
        public bool canShowBoneSelection = true;

        /// <summary>
        /// Static, so switching it affects every Character together.
        /// </summary>
        public static bool lightingOff = false;

        /// <summary>
        /// These effects are static and shared by all characters.
        /// </summary>
        public static Effect enMapEffect0 = null;
        public static Effect enMapEffect1 = null;
        public static Effect enMapEffect2 = null;
        public static Effect enMapEffect3 = null;

        #region //base materials

        /// <summary>
        /// All the materials in this region are static, so every Character shares one instance of
        /// each.
        /// </summary>
        private static Material boneSelectedMaterial;
        private static Material boneParentSelectedMaterial;

        protected static Material boneCharacterUnSelectedMaterial;
        protected static Material boneCharacterSelectedMaterial;

        private static Material boneSupportMaterial;
        private static Material boneSupportMaterialDark;
        
        private static Material boneSelectedAndSupportMaterial;
        
        private static Material boneSelectedForScalingMaterial;
        private static Material boneSelectedForScalingHighlightMaterial;

        private static Material boneSelectedForParentMaterial;
        private static Material boneSelectedForParentHighlightMaterial;

        private static Material boneVirtualMaterialSelected;
        private static Material boneVirtualMaterialUnselected;

        private static Material boneSkinSelectedMaterial;
        protected static Material transparentMaterialUnselected;

        protected static Material transParentMaterialSelected;

        protected static Material grayMaterialSelected;
        protected static Material grayMaterialUnselected;
        
        private static Material backFacingFaceMaterial;

        protected static Material WireFrameMaterial;
        #endregion

        /// <summary>
        /// These containers are static, so all characters share one buffer, line set, mesh and
        /// effect of each kind.
        /// </summary>
        private static VertexBufferContainer shadowVertexBufferContainer = null;
        private static LineContainer generalLineContainer = null;

        protected static GeneralMeshContainer ballMeshContainer = null;

        private static EffectContainer shadowEffectContainer = null;

        private static EffectContainer blendedSkinGlowEffectContainer = null;
        protected static EffectContainer staticSkinGlowEffectContainer = null;
        private static EffectContainer staticModelGlowEffectContainer = null;

        private int timeScalerReadingSaved;
        private ReferenceMatrix attachToFrameMatrix;
        private bool isUpdateStepPositionToo;
        private bool withFreeFallEffect;
        private bool isPlayingAnimation;
        private int currentTimeScalerReading;
        private bool isGoFreeAnimation;
        private bool isSettingFreeFall;
        public FrameDerived pinnedFrame;
        protected System.Drawing.Color specularColor;
        protected int specularPower;

        public bool exportToXFileDisabled = false;

        public System.IO.MemoryStream xFileStream;

        public ArrayList textureFileNames_FromSourceFile;
        public ArrayList textureStreams;
        public ArrayList textureFileNames;
        public ArrayList textureAlphaStates;
        public ArrayList textureFileBytesCollection;

        public ArrayList meshNames;

        public ArrayList arAmbients;

        public string shadowTxCharacterGuid;
        public string shadowTxMeshGuid;
        public float shadowScale;
        public bool isBrightenShadow;
        public int shadowTransparency;

        public bool isImportingCharacter;
        public bool isImportingModel;

        public ArrayList oldFrameNames;
        public ArrayList modifiedFrameNames;

        private bool isDummyUpdateAtAnimationEnd;

        protected bool canUpdateEffect = false;
        
        private float actionLevelScale;
        private float stepLevelScale;

        public Character animationBlendingCharacter;
        public bool isLeadCharacter;
        protected Character mainAnimationBlendingCharacter;

        public ReferenceMatrix mainCharacterMatrixSave;
        public ReferenceVector3 mainCharacterVXSave;

        /// <summary>
        /// When true, attachment lookups use the counterpart: the character that owns an attach or
        /// focus frame is swapped for its animationBlendingCharacter before it is compared.
        /// </summary>
        public bool isAnimationBlendingCharacter;

        public bool canBlendStartMatrix;

        private float animationSelfBlendingPosInternal;

        public Matrix characterMatrixAtLastAnimationEnd;
        public Matrix characterRootMatrixAtLastAnimationEnd;
        public float characterAnimationStartMatrixBlendingPos = 0;
        public ReferenceMatrix baseMatrxSave;
        private Vector3 scaleSave;
        public float animationBlendingPos;
        public Matrix posFrameCombinMatBeforeBlending;

        public ArrayList embededAnimationBlendingObjects;

        public Character primaryEmbededCharacter;
        private bool isPrimaryEmbededCharacter;

        private Vector3 positionMovementByBinding;
        public bool positionHasbeenMovedByBinding;

        public Effect blendedSkinGlowEffect;
        private EffectHandle blendedSkinGlowEffectHandle0;
        private EffectHandle blendedSkinGlowEffectHandle1;
        private EffectHandle blendedSkinGlowEffectHandle2;

        protected Effect staticSkinGlowEffect;
        protected EffectHandle staticSkinGlowEffectHandle;

        protected Effect staticModelGlowEffect;
        protected EffectHandle staticModelGlowEffectHandle;
        protected EffectHandle staticModelGlowUVEffectHandle;
        
        private VertexBuffer shadowVertexBuffer;

        private Effect shadowEffect;
        private EffectHandle shadowEffectHandleNormal;
        private EffectHandle shadowEffectHandleBrighten;

        /// <summary>
        /// Recreated by every GetCharacterNodes call. Its TopNode tells SortFrameNode which tree of
        /// the attachment forest this character belongs to.
        /// </summary>
        private CharacterNode characterNode;
        /// <summary>
        /// SortUpdateItems resets this, and SortFrameNode sets it when a current or next mark step
        /// has a focusing frame.
        /// </summary>
        private bool hasFrameHavingDirectionConstraint;
        /// <summary>
        /// SortUpdateItems resets this, and SortFrameNode sets it when a current or next mark step
        /// has attaching info or is nailed.
        /// </summary>
        private bool hasFrameHavingNailingOrAttachingConstraint;
        /// <summary>
        /// Root of the frame-node tree that SetupFrameNodes builds at the effective pin frame.
        /// SortUpdateItems starts SortFrameNode from here.
        /// </summary>
        private FrameNode pinFrameNode;

        private FrameUpdateObject frameUpdateObject;

        #region destructor
        // Track whether Dispose has been called.
        public bool disposed = false;
        #endregion

        protected bool lightStateSave;
        protected bool fogStateSave;
        
        protected Cull faceCullingModeSave;
        protected FillMode fillModeSave;

        public MeshContainerDerived textureBakingMesh;
        public bool[] faceDrawStates;

        private bool drawBaseLine = false;

        public float animationTexturePosOnStart = 0;
        public float animationTexturePos = 0;

        public Matrix rootFrameMatrixBeforeBinding;
        public Matrix rootFrameMatrixAfterBinding;

        private Matrix MatrixBeforeBinding;
        private Matrix MatrixAferBinding;

        public bool isUpdatingFreeFallData = false;

        /// <summary>
        /// Rebuilds character.stringConstraintCharacters from groupCharacters. A member qualifies
        /// when its position step attaches to a frame owned by character and carries at least one
        /// string constraint frame. A null character leaves everything unchanged.
        /// </summary>
        public static void FindStringConstraintCharacters(
            Character character, float actionTime, ArrayList groupCharacters)
        {
            if (character != null)
            {
                // In blending mode each group member is replaced by its animationBlendingCharacter
                // before the test, so every member needs a non-null counterpart.
                if (character.isAnimationBlendingCharacter)
                {
                    ArrayList characters = new ArrayList();

                    Character ch;
                    BoneActionStep actionStep;
                    int actionStepIndex;

                    foreach (Character c in groupCharacters)
                    {
                        ch = c.animationBlendingCharacter;

                        if (ch != character && ch.boneAction != null)
                        {
                            // The step current at time 0 decides here; actionTime takes no part in
                            // the lookup.
                            ch.boneAction.positionAction.GetCurrentStep(0, out actionStep, out actionStepIndex);

                            // A step without an attach frame cannot hang off character, so its
                            // owner is skipped.
                            if (actionStep.frameAttachTo != null)
                            {
                                if (actionStep.frameAttachTo.character ==
                                    character && actionStep.stringConstraintFrames != null &&
                                    actionStep.stringConstraintFrames.Length > 0)
                                {
                                    characters.Add(ch);
                                }
                            }
                        }
                    }

                    // An empty result is stored as null, not as an empty list.
                    if (characters.Count > 0)
                    {
                        characters.Sort(new StringConstraintCharacterSortClass());

                        character.stringConstraintCharacters = characters;
                    }
                    else
                    {
                        character.stringConstraintCharacters = null;
                    }
                }
                else
                {
                    // Same scan without the counterpart swap: group members are compared as they
                    // are.
                    ArrayList characters = new ArrayList();

                    BoneActionStep actionStep;
                    int actionStepIndex;

                    foreach (Character ch in groupCharacters)
                    {
                        if (ch != character && ch.boneAction != null)
                        {
                            ch.boneAction.positionAction.GetCurrentStep(0, out actionStep, out actionStepIndex);

                            if (actionStep.frameAttachTo != null)
                            {
                                if (actionStep.frameAttachTo.character ==
                                    character && actionStep.stringConstraintFrames != null &&
                                    actionStep.stringConstraintFrames.Length > 0)
                                {
                                    characters.Add(ch);
                                }
                            }
                        }
                    }
                    
                    if (characters.Count > 0)
                    {
                        characters.Sort(new StringConstraintCharacterSortClass());

                        character.stringConstraintCharacters = characters;
                    }
                    else
                    {
                        character.stringConstraintCharacters = null;
                    }
                }
            }
        }

        /// <summary>
        /// Reorders charactersToReOrder in place so that each attached character follows the
        /// character it attaches to at actionTime. It then rebuilds childCharacters and
        /// stringConstraintCharacters, and drops string-constrained characters from the list. A
        /// null list, or one with fewer than two entries, is left untouched, and so are its
        /// characters' child lists.
        /// </summary>
        public static void ReOrderCharacters_Obselete(ArrayList charactersToReOrder, float actionTime)
        {
            if (charactersToReOrder != null && charactersToReOrder.Count > 1)
            {
                Character[] charactersToReOrderStatic = new Character[charactersToReOrder.Count];
                
                int i;
                Character ch;
                int actionStepIndex;
                
                // First pass: clears the old child lists and caches each character's current step,
                // so the later passes only read currentActionStep.
                for (i = 0; i < charactersToReOrder.Count; i++)
                {
                    ch = (Character)charactersToReOrder[i];

                    if (ch.childCharacters != null)
                    {
                        ch.childCharacters.Clear();
                    }

                    if (ch.stringConstraintCharacters != null)
                    {
                        ch.stringConstraintCharacters.Clear();
                    }

                    charactersToReOrderStatic[i] = ch;

                    if (ch.boneAction != null)
                    {
                        ch.boneAction.positionAction.GetCurrentStep(actionTime, out ch.currentActionStep, out actionStepIndex);
                    }
                    else
                    {
                        ch.currentActionStep = null;
                    }
                }

                int i0, i1;
                Character ch1;
                Character ch2;

                // Each round finds the first attached character whose parent sits at the same or a
                // later index and swaps the two; rounds repeat until no such pair is left.
                // Example: with [A, B] and A attached to B, i0 = 0 and i1 = 1, so the list becomes
                // [B, A]. In the next round A is at 1 and its parent at 0, so the round ends with
                // no pair and the loop stops.
                while (true)
                {
                    i0 = -1;
                    i1 = -1;

                    for (i = 0; i < charactersToReOrderStatic.Length; i++)
                    {
                        if (charactersToReOrderStatic[i].currentActionStep != null &&
                            charactersToReOrderStatic[i].currentActionStep.frameAttachTo != null)
                        {
                            i0 = i;

                            for (int j = 0; j < charactersToReOrderStatic.Length; j++)
                            {
                                // For a blending character, the parent is the counterpart of the
                                // character that owns frameAttachTo.
                                if (charactersToReOrderStatic[i].isAnimationBlendingCharacter)
                                {
                                    if (charactersToReOrderStatic[j] ==
                                        charactersToReOrderStatic[i].currentActionStep.frameAttachTo.character.animationBlendingCharacter)
                                    {
                                        i1 = j;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (charactersToReOrderStatic[j] ==
                                        charactersToReOrderStatic[i].currentActionStep.frameAttachTo.character)
                                    {
                                        i1 = j;
                                        break;
                                    }
                                }
                            }

                            if (i0 != -1 && i1 != -1)
                            {
                                // i0 <= i1 means the child is not after its parent, so the scan
                                // stops and this pair is swapped. Otherwise the pair is already in
                                // order and the scan moves on.
                                if (i0 <= i1)
                                {
                                    break;
                                }
                                else
                                {
                                    i0 = -1;
                                    i1 = -1;
                                }
                            }
                            else if (i0 != -1 && i1 == -1)
                            {
                                System.Windows.Forms.MessageBox.Show("Can not find parent frame for action attaching.");
                                throw new Exception();
                            }
                        }
                    }

                    // If no out-of-order pair was found in this round, the order is final.
                    if (i0 == -1 || i1 == -1)
                    {
                        break;
                    }

                    ch1 = charactersToReOrderStatic[i0];
                    ch2 = charactersToReOrderStatic[i1];

                    charactersToReOrderStatic[i0] = ch2;
                    charactersToReOrderStatic[i1] = ch1;
                }

                // Copies the ordered array back into the caller's list object.
                charactersToReOrder.Clear();

                for (i = 0; i < charactersToReOrderStatic.Length; i++)
                {
                    charactersToReOrder.Add(charactersToReOrderStatic[i]);
                }

                Character cbm;

                // Links each attached character into its parent's childCharacters, and also into
                // stringConstraintCharacters when its step has string constraint frames. The inner
                // break stops at the first matching parent.
                foreach (Character ch0 in charactersToReOrder)
                {
                    if (ch0.currentActionStep != null &&
                        ch0.currentActionStep.frameAttachTo != null)
                    {
                        foreach (Character ch3 in charactersToReOrder)
                        {
                            // Here the counterpart swap follows the flag of the candidate parent
                            // ch3, not that of the child ch0.
                            if (ch3.isAnimationBlendingCharacter)
                            {
                                cbm = ch0.currentActionStep.frameAttachTo.character.animationBlendingCharacter;
                            }
                            else
                            {
                                cbm = ch0.currentActionStep.frameAttachTo.character;
                            }

                            if (ch3 == cbm)
                            {
                                if (ch3.childCharacters == null)
                                {
                                    ch3.childCharacters = new ArrayList();
                                }

                                ch3.childCharacters.Add(ch0);

                                if (ch0.currentActionStep.stringConstraintFrames != null &&
                                    ch0.currentActionStep.stringConstraintFrames.Length > 0)
                                {
                                    if (ch3.stringConstraintCharacters == null)
                                    {
                                        ch3.stringConstraintCharacters = new ArrayList();
                                    }

                                    ch3.stringConstraintCharacters.Add(ch0);
                                }
                                
                                break;
                            }
                        }
                    }
                }

                // Only lists with more than one entry need sorting.
                foreach (Character ch4 in charactersToReOrder)
                {
                    if (ch4.stringConstraintCharacters != null
                        && ch4.stringConstraintCharacters.Count > 1)
                    {
                        ch4.stringConstraintCharacters.Sort(new StringConstraintCharacterSortClass());
                    }
                }

                {
                    // Removes every character whose current step has string constraint frames;
                    // they stay reachable through their parent's stringConstraintCharacters. This
                    // reads currentActionStep for every character, so each one needs a non-null
                    // step at this point.
                    ArrayList characters = new ArrayList();

                    foreach (Character ch3 in charactersToReOrder)
                    {
                        characters.Add(ch3);
                    }

                    foreach (Character ch3 in charactersToReOrder)
                    {
                        if (ch3.currentActionStep.stringConstraintFrames != null &&
                            ch3.currentActionStep.stringConstraintFrames.Length > 0)
                        {
                            characters.Remove(ch3);
                        }
                    }

                    charactersToReOrder.Clear();

                    foreach (Character ch3 in characters)
                    {
                        charactersToReOrder.Add(ch3);
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload: negative times are clamped to 0 and the circular-attachment result
        /// is dropped. The caller sees either the reordered list or, when a loop was found, an
        /// empty one.
        /// </summary>
        public static void SortUpdateItems(ArrayList characters, float time)
        {
            time = Math.Max(0, time);

            Character circularAttachingCharacter;

            SortUpdateItems(characters, time, out circularAttachingCharacter);
        }

        /// <summary>
        /// Reorders characters in place into update order for time. On a circular attachment the
        /// list is cleared and circularAttachingCharacter names the character whose parent chain
        /// loops. Otherwise that value ends up null and the list holds the forest's depth-first
        /// order without string-constrained characters. A null list does nothing.
        /// </summary>
        public static void SortUpdateItems(ArrayList characters, float time, out Character circularAttachingCharacter)
        {
            circularAttachingCharacter = null;

            if (characters != null)
            {
                {
                    CharacterNode[] characterTopNodes = GetCharacterNodes(characters, time, out circularAttachingCharacter);

                    if (circularAttachingCharacter == null)
                    {
                        // The flags are reset and every character's frame-node tree is built
                        // before any SortFrameNode pass. A constraint can point into another
                        // character's tree, so all trees must exist first.
                        foreach (Character ch in characters)
                        {
                            ch.hasFrameHavingDirectionConstraint = false;
                            ch.hasFrameHavingNailingOrAttachingConstraint = false;
                            SetupFrameNodes(ch, time);
                        }

                        {
                            int i;
                            bool reordered;

                            // A pass in which BasicNode.Sort reports no change ends the loop at
                            // once.
                            for (i = 0; i < 2; i++)
                            {//only *2* times sorting should be performed
                                reordered = false;

                                foreach (Character ch in characters)
                                {
                                    // Only characters whose bone action has frame constraints are
                                    // walked. This reads boneAction directly, so each character
                                    // here must have one.
                                    if (ch.boneAction.hasFrameHavingConstraint)
                                    {
                                        SortFrameNode(ch.pinFrameNode, characterTopNodes, ref reordered);
                                    }
                                }

                                if (!reordered)
                                {
                                    break;
                                }
                            }

                            ArrayList reorderedCharacters = new ArrayList();

                            // Flattens the forest: roots in their current array order, which
                            // SortFrameNode may have swapped, then each tree depth-first.
                            foreach (CharacterNode cn in characterTopNodes)
                            {
                                FillReorderedCharacterList(cn, reorderedCharacters);
                            }

                            characters.Clear();

                            foreach (Character ch in reorderedCharacters)
                            {
                                characters.Add(ch);
                            }
                        }
                    }
                    else
                    {
                        characters.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Walks a frame-node tree depth-first: the node, then its first child's subtree, then its
        /// next sibling. For each frame that the node's current or next mark step depends on, it
        /// moves that dependency ahead. Inside one character it sorts frame nodes; inside one
        /// attachment tree it sorts character nodes; across trees it swaps their roots in
        /// characterTopNodes.
        /// </summary>
        private static void SortFrameNode(FrameNode frameNode, CharacterNode[] characterTopNodes, ref bool reordered)
        {
            ArrayList focusingFrames = new ArrayList();

            int i;
            FrameActionStep frameActionStep;
            FrameDerived f;

            // i = 0 reads the current mark step and i = 1 the next one, so constraints from both
            // marks are collected. focusingFrames keeps each frame only once.
            for (i = 0; i < 2; i++)
            {
                if (i == 0)
                {
                    frameActionStep = frameNode.frame.currentMarkStep;
                }
                else
                {
                    frameActionStep = frameNode.frame.nextMarkStep;
                }

                if (frameActionStep != null)
                {
                    if (frameActionStep.focusingFrame != null)
                    {
                        frameNode.frame.character.hasFrameHavingDirectionConstraint = true;

                        if (!focusingFrames.Contains(frameActionStep.focusingFrame))
                        {
                            focusingFrames.Add(frameActionStep.focusingFrame);
                        }
                    }

                    if (frameActionStep.attachingInfo != null)
                    {
                        frameNode.frame.character.hasFrameHavingNailingOrAttachingConstraint = true;

                        if (frameActionStep.attachingInfo.attachingFrame != null)
                        {
                            if (!focusingFrames.Contains(frameActionStep.attachingInfo.attachingFrame))
                            {
                                focusingFrames.Add(frameActionStep.attachingInfo.attachingFrame);
                            }
                        }
                        else if (frameActionStep.attachingInfo.attachingCurveCharacter != null)
                        {
                            if (frameActionStep.attachingInfo.attachingCurveCharacter.frameRoot.FrameFirstChild != null)
                            {
                                f = (FrameDerived)frameActionStep.attachingInfo.attachingCurveCharacter.frameRoot.FrameFirstChild;
                            }
                            else
                            {
                                f = frameActionStep.attachingInfo.attachingCurveCharacter.frameRoot;
                            }

                            if (!focusingFrames.Contains(f))
                            {
                                focusingFrames.Add(f);
                            }
                        }
                    }

                    if (frameActionStep.isNailed)
                    {
                        frameNode.frame.character.hasFrameHavingNailingOrAttachingConstraint = true;
                    }
                }
            }

            FrameDerived f0;
            int ch1index;
            int characterTopNodeIndex = -1;
            CharacterNode tempCharacterTopNodeIndex;

            foreach (FrameDerived f2 in focusingFrames)
            {
                f0 = f2;

                // On a blending character each dependency is mapped to its animationBlendFrame
                // before the comparisons below.
                if (frameNode.frame.character.isAnimationBlendingCharacter)
                {
                    f0 = f0.animationBlendFrame;
                }

                // Same character: orders the two frame nodes within this character's frame-node
                // tree.
                if (f0.character == frameNode.frame.character)
                {
                    if (BasicNode.Sort(f0.frameNode, frameNode, ref reordered))
                    {
                        continue;
                    }
                }
                else if (f0.character.characterNode.TopNode == frameNode.frame.character.characterNode.TopNode)
                {
                    if (BasicNode.Sort(f0.character.characterNode, frameNode.frame.character.characterNode, ref reordered))
                    {
                        continue;
                    }
                }
                else
                {
                    // Different trees: finds both roots in characterTopNodes and, when the
                    // dependency's root comes later, swaps the two. Example: with roots [R0, R1],
                    // a dependency under R1 and this frame under R0, the indices are 1 and 0, so
                    // the array becomes [R1, R0] and R1's tree is flattened first.
                    characterTopNodeIndex = -1;
                    ch1index = -1;

                    for (int i0 = 0; i0 < characterTopNodes.Length; i0++)
                    {
                        if (characterTopNodes[i0] == f0.character.characterNode.TopNode)
                        {
                            characterTopNodeIndex = i0;
                            break;
                        }
                    }

                    for (int i0 = 0; i0 < characterTopNodes.Length; i0++)
                    {
                        if (characterTopNodes[i0] == frameNode.frame.character.characterNode.TopNode)
                        {
                            ch1index = i0;
                            break;
                        }
                    }

                    if (characterTopNodeIndex > -1 && ch1index > -1 && characterTopNodeIndex > ch1index)
                    {
                        tempCharacterTopNodeIndex = characterTopNodes[characterTopNodeIndex];
                        characterTopNodes[characterTopNodeIndex] = characterTopNodes[ch1index];
                        characterTopNodes[ch1index] = tempCharacterTopNodeIndex;
                    }
                }
            }            

            // Recursing into the first child and then the next sibling covers every node below the
            // pin frame node.
            if (frameNode.FirstChildNode != null)
            {
                SortFrameNode((FrameNode)frameNode.FirstChildNode, characterTopNodes, ref reordered);
            }

            if (frameNode.NextNode != null)
            {
                SortFrameNode((FrameNode)frameNode.NextNode, characterTopNodes, ref reordered);
            }
        }

        /// <summary>
        /// Pre-order walk that appends each character unless its current step has string constraint
        /// frames. The children of a skipped character are still visited. Every character reached
        /// needs a non-null currentActionStep.
        /// </summary>
        private static void FillReorderedCharacterList(CharacterNode characterNode, ArrayList characters)
        {
            if (characterNode.character.currentActionStep.stringConstraintFrames == null ||
                characterNode.character.currentActionStep.stringConstraintFrames.Length == 0)
            {
                characters.Add(characterNode.character);
            }

            if (characterNode.FirstChildNode != null)
            {
                FillReorderedCharacterList((CharacterNode)characterNode.FirstChildNode, characters);
            }

            if (characterNode.NextNode != null)
            {
                FillReorderedCharacterList((CharacterNode)characterNode.NextNode, characters);
            }
        }

        /// <summary>
        /// Builds the attachment forest for time. Every character gets a fresh CharacterNode and
        /// its current step. A character whose step attaches to a frame becomes the last child of
        /// that frame's character, or its counterpart when blending; all other characters become
        /// roots. Returns the roots in list order, or an empty array with
        /// circularAttachingCharacter set when a parent chain loops.
        /// </summary>
        private static CharacterNode[] GetCharacterNodes(ArrayList characters, float time, out Character circularAttachingCharacter)
        {
            circularAttachingCharacter = null;

            int actionStepIndex;

            foreach (Character ch in characters)
            {
                if (ch.boneAction != null)
                {
                    ch.boneAction.positionAction.GetCurrentStep(time, out ch.currentActionStep, out actionStepIndex);
                }
                else
                {
                    ch.currentActionStep = null;
                }

                ch.characterNode = new CharacterNode(ch);
            }

            ArrayList rootNodes = new ArrayList();

            BasicNode ch0;
            Character ch1;
            BasicNode ch2;

            foreach (Character ch in characters)
            {
                ch0 = ch.characterNode;

                if (ch.currentActionStep != null &&
                    ch.currentActionStep.frameAttachTo != null)
                {
                    ch1 = ch.currentActionStep.frameAttachTo.character;

                    if (ch.isAnimationBlendingCharacter)
                    {
                        ch1 = ch1.animationBlendingCharacter;
                    }

                    // The parent is whatever characterNode the attached-to character holds. It is
                    // the fresh node from the loop above only if that character is in characters.
                    ch0.ParentNode = ch1.characterNode;

                    // Appends at the end of the parent's child chain so that children keep list
                    // order, and links PrevNode back.
                    if (ch0.ParentNode.FirstChildNode == null)
                    {
                        ch0.ParentNode.FirstChildNode = ch.characterNode;
                    }
                    else
                    {
                        ch2 = ch.characterNode.ParentNode.FirstChildNode;

                        for (; ch2.NextNode != null; ch2 = ch2.NextNode)
                        { }

                        ch2.NextNode = ch0;
                        ch0.PrevNode = ch2;
                    }
                }
                else
                {
                    rootNodes.Add(ch0);
                }
            }

            ArrayList tempParentNodes;
            BasicNode node;

            // Cycle check: walks up from each character, recording the parents seen; a parent that
            // repeats means a loop. Example: A attaches to B and B to A. From A the walk records
            // B, then A, then meets B again and reports A. A character attached to itself is
            // caught on the second step.
            foreach (Character ch in characters)
            {
                tempParentNodes = new ArrayList();

                for (node = ch.characterNode; node.ParentNode != null; node = node.ParentNode)
                {
                    foreach (CharacterNode cn in tempParentNodes)// circular attaching
                    {
                        if (cn == node.ParentNode)
                        {
                            circularAttachingCharacter = ch;
                            return new CharacterNode[0];
                        }
                    }

                    tempParentNodes.Add(node.ParentNode);
                }
            }

            // Stamps every node of each tree with its root and rebuilds the child lists from the
            // new links.
            foreach (CharacterNode cn in rootNodes)
            {
                SetCharacterNodeTopNode(cn, cn);
            }

            CharacterNode[] characterNodesGlobal = new CharacterNode[rootNodes.Count];

            for (int i = 0; i < rootNodes.Count; i++)
            {
                characterNodesGlobal[i] = (CharacterNode)rootNodes[i];
            }

            return characterNodesGlobal;
        }

        /// <summary>
        /// Pre-order walk that sets TopNode, rebuilds childCharacters from the child chain, and
        /// adds string-constrained children to stringConstraintCharacters. That list is created
        /// when first needed and then sorted; an existing list is extended, not replaced.
        /// </summary>
        private static void SetCharacterNodeTopNode(CharacterNode node, CharacterNode topNode)
        {
            node.TopNode = topNode;

            CharacterNode childNode = (CharacterNode)node.FirstChildNode;

            if (childNode != null)
            {
                node.character.childCharacters = new ArrayList();

                while (childNode != null)
                {
                    node.character.childCharacters.Add(childNode.character);

                    childNode = (CharacterNode)childNode.NextNode;
                }

                foreach (Character ch in node.character.childCharacters)
                {
                    if (ch.currentActionStep.stringConstraintFrames != null &&
                        ch.currentActionStep.stringConstraintFrames.Length > 0)
                    {
                        if (node.character.stringConstraintCharacters == null)
                        {
                            node.character.stringConstraintCharacters = new ArrayList();
                        }

                        node.character.stringConstraintCharacters.Add(ch);
                    }
                }

                if (node.character.stringConstraintCharacters != null)
                {
                    node.character.stringConstraintCharacters.Sort(new StringConstraintCharacterSortClass());
                }
            }

            if (node.FirstChildNode != null)
            {
                SetCharacterNodeTopNode((CharacterNode)node.FirstChildNode, topNode);
            }

            // The sibling call passes the same topNode, so a whole child chain shares its root.
            if (node.NextNode != null)
            {
                SetCharacterNodeTopNode((CharacterNode)node.NextNode, topNode);
            }
        }

        /// <summary>
        /// Builds the frame-node tree for one character, rooted at its effective pin frame for
        /// time, and loads each frame's current and next mark steps. A blending character uses the
        /// pin frame's animationBlendFrame. The tree is the frame hierarchy re-hung from the pin:
        /// descendants keep their shape, while ancestors and their other branches become nodes
        /// below the pin node.
        /// </summary>
        private static void SetupFrameNodes(Character character, float time)
        {
            ArrayList nodes = new ArrayList();

            FrameDerived rootFrame = character.GetEffectivePinFrame(time);

            if (character.isAnimationBlendingCharacter)
            {
                rootFrame = rootFrame.animationBlendFrame;
            }

            // Each FrameNode gets only its ParentNode at creation; the child and sibling links are
            // filled in afterwards from the nodes list.
            FrameNode rootNode = new FrameNode(rootFrame);

            nodes.Add(rootNode);

            character.pinFrameNode = rootNode;

            if (rootFrame.FrameFirstChild != null)
            {
                SetupFrameNodesDownward((FrameDerived)rootFrame.FrameFirstChild, rootNode, nodes, true);
            }

            FrameNode node;

            // Example: a pin P with parent Q and sibling S. Q becomes a child node of P, and S,
            // found among Q's children, also hangs from P.
            if (rootFrame.parentFrame != null)
            {
                node = new FrameNode(rootFrame.parentFrame);

                nodes.Add(node);

                SetupFrameNodesUpward(rootNode, node, nodes);
            }

            BasicNode childNode;

            // Turns each ParentNode into FirstChildNode and NextNode links, appending in creation
            // order: the pin's descendants first, then the upward nodes.
            foreach (FrameNode fn in nodes)
            {
                if (fn.ParentNode != null)
                {
                    if (fn.ParentNode.FirstChildNode == null)
                    {
                        fn.ParentNode.FirstChildNode = fn;
                    }
                    else
                    {
                        childNode = fn.ParentNode.FirstChildNode;

                        for (; childNode.NextNode != null; childNode = childNode.NextNode)
                        { }

                        childNode.NextNode = fn;
                        fn.PrevNode = childNode;
                    }
                }
            }

            FrameAction frameAction;
            FrameActionStep frameStep;
            int frameStepIndex;

            // Mark steps are cleared for every frame first, so frames without a frame action, and
            // all frames of a character without a bone action, end with null steps.
            foreach (FrameDerived f in character.allFrames)
            {
                f.currentMarkStep = null;
                f.nextMarkStep = null;

                if (character.boneAction != null)
                {
                    // On a blending character the frame action is keyed by the frame's
                    // mainAnimationBlendFrame; otherwise it is keyed by the frame itself.
                    frameAction = (FrameAction)character.boneAction.
                        frameActionsHashtable[
                        character.isAnimationBlendingCharacter ? f.mainAnimationBlendFrame : f];

                    if (frameAction != null)
                    {
                        // Both step indices go to the same variable and are not used; only the
                        // steps are kept.
                        frameAction.GetCurrentAndNextSteps(time, out f.currentMarkStep,
                            out frameStepIndex, out f.nextMarkStep, out frameStepIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a node for frame under parentNode, then its whole subtree. When includeSiblingFrame
        /// is true, the sibling chain that follows frame is also added under the same parent.
        /// </summary>
        private static void SetupFrameNodesDownward(FrameDerived frame, FrameNode parentNode,
            ArrayList frameNodes, bool includeSiblingFrame)
        {
            FrameNode node = new FrameNode(frame);
            frameNodes.Add(node);

            node.ParentNode = parentNode;

            if (frame.FrameFirstChild != null)
            {
                SetupFrameNodesDownward((FrameDerived)frame.FrameFirstChild, node, frameNodes, true);
            }

            if (includeSiblingFrame && frame.FrameSibling != null)
            {
                SetupFrameNodesDownward((FrameDerived)frame.FrameSibling, parentNode, frameNodes, true);
            }
        }

        /// <summary>
        /// Makes node, which wraps an ancestor frame, a child of childFrameNode, the node one level
        /// closer to the pin. The ancestor's other children hang from childFrameNode with
        /// includeSiblingFrame false, since this loop visits each of them itself. The climb then
        /// repeats one level higher until a frame has no parent.
        /// </summary>
        private static void SetupFrameNodesUpward(FrameNode childFrameNode, FrameNode node, ArrayList frameNodes)
        {
            node.ParentNode = childFrameNode;

            FrameDerived f = (FrameDerived)node.frame.FrameFirstChild;

            while (f != null)
            {
                if (f != childFrameNode.frame)
                {
                    SetupFrameNodesDownward(f, childFrameNode, frameNodes, false);
                }

                f = (FrameDerived)f.FrameSibling;
            }

            if (node.frame.parentFrame != null)
            {
                FrameNode node0 = new FrameNode(node.frame.parentFrame);
                frameNodes.Add(node0);

                SetupFrameNodesUpward(node, node0, frameNodes);
            }
        }

        /// <summary>
        /// Recursively appends to characters every member of totalCharacters that depends on
        /// character through any of its steps, not only the current one. A dependency is a position
        /// step attaching to character's frame, or failing that, a frame step that focuses on or
        /// attaches to its frame or to it as a curve character. Each added member is searched in
        /// turn, so indirect dependents are collected too.
        /// </summary>
        private static void FindAttachingCharacters(Character character, ArrayList totalCharacters, ArrayList characters)
        {
            bool found;
            Character ch;

            foreach (Character ch0 in totalCharacters)
            {
                if (ch0.boneAction != null && !characters.Contains(ch0))
                {
                    found = false;

                    foreach (BoneActionStep bas in ch0.boneAction.positionAction.steps)
                    {
                        if (bas.frameAttachTo != null)
                        {
                            ch = bas.frameAttachTo.character;
                            
                            // The counterpart swap follows the flag of the character being
                            // searched for, not that of ch0.
                            if (character.isAnimationBlendingCharacter)
                            {
                                ch = ch.animationBlendingCharacter;
                            }

                            if (ch == character)
                            {
                                found = true;

                                characters.Add(ch0);

                                FindAttachingCharacters(ch0, totalCharacters, characters);
                            }
                        }
                    }

                    // Frame steps are examined only when no position step matched.
                    if (!found)
                    {
                        foreach (FrameAction fa in ch0.boneAction.frameActionsHashtable.Values)
                        {
                            foreach (FrameActionStep fas in fa.steps)
                            {
                                ch = null;

                                if (fas.focusingFrame != null)
                                {
                                    ch = fas.focusingFrame.character;

                                    if (ch != null)
                                    {
                                        if (character.isAnimationBlendingCharacter)
                                        {
                                            ch = ch.animationBlendingCharacter;
                                        }

                                        if (ch == character)
                                        {
                                            characters.Add(ch0);

                                            FindAttachingCharacters(ch0, totalCharacters, characters);
                                        }
                                    }
                                }

                                if (fas.attachingInfo != null)
                                {
                                    // When both are set, the attaching frame is used and the curve
                                    // character is ignored.
                                    if (fas.attachingInfo.attachingFrame != null)
                                    {
                                        ch = fas.attachingInfo.attachingFrame.character;
                                    }
                                    else if (fas.attachingInfo.attachingCurveCharacter != null)
                                    {
                                        ch = fas.attachingInfo.attachingCurveCharacter;
                                    }

                                    if (ch != null)
                                    {
                                        if (character.isAnimationBlendingCharacter)
                                        {
                                            ch = ch.animationBlendingCharacter;
                                        }

                                        if (ch == character)
                                        {
                                            characters.Add(ch0);

                                            FindAttachingCharacters(ch0, totalCharacters, characters);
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
