/*
 * Extends the DirectX frame node with the animation, IK and editing state of one bone in a
 * character's skeleton, and adds static helpers that walk the FrameFirstChild/FrameSibling tree
 * and the parentFrame chain. Runtime animation values live in a private holder object reached
 * through pass-through properties, so FrameBlendingObject can install its own holder on a blend
 * frame before asking the character to advance it. Combined-matrix helpers multiply
 * TransformMatrixPrev upward, rescaling each translation by the parent's vScale, and one helper
 * solves that product back for a local matrix. Editor data (selection flags, line, picking and
 * envelope vertices) sits in DesignPurposeProperies, which the color, picking and envelope methods
 * fill or read. Clone copies one frame's values onto a new frame but sets no tree links.
 */
using System;
using System.Collections;
using System.Drawing;

using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{

    /// <summary>
    /// Frame是帐儿中的节点
    ///     每一个节点都有与该节点相连的所有子节点和临近节点的指针和该节点局部坐标系的变换矩阵、该节点对应的物体的名字等。
    ///     Frames are used to construct the .X file object hierarchy. 
    ///     The hierarchy tree is constructed of a root frame and many Frames. 
    ///     Each Frame can contain a Mesh as well as child Frames and/or Siblings.
    /// </summary>

    public class FrameDerived: Microsoft.DirectX.Direct3D.Frame
    {
        // 每一个对象对应一个character, 所有的Frame都属于这个character
        public Character character;
        public FrameNode frameNode;

        // Frame以树的结构元素链接, 每一棵树从根节点开始向下定义.

        // link to parent
        public FrameDerived parentFrame;
        public FrameDerived mainAnimationBlendFrame;            // the frame that build the corresponding bone frame of the main animtion hierarchy
        public FrameDerived animationBlendFrame;                // the frame that build the corresponding bone frame of the both primary animation and the secondary animation
        /// <summary>
        /// Read by FrameBlendingObject.Update, which computes the animation on this frame rather
        /// than on the owning frame after giving it the blending object's own runtime holder; it
        /// must be non-null when that update runs.
        /// </summary>
        public FrameDerived primaryAnimationBlendFrame;         // the frame that build the corresponding primary animation bone frame
        public FrameDerived secondaryAnimationBlendFrame;       // the frame that build the corresponding secondary animation bone frame

        // Flags

        public bool generalFlag;                                // a flag for general use
        /// <summary>
        /// Clone copies neither of these two animation flags, so a cloned frame starts with both
        /// false.
        /// </summary>
        public bool isInAnimation;
        public bool isInEmbededAnimation;
        /// <summary>
        /// When a caller passes boneFrameOnly as true, FindDirectChildBoneFrames and
        /// GetContainingFrames keep only frames with this flag set; Clone copies it.
        /// </summary>
        public bool isBoneFrame;
        /// <summary>
        /// SetLineColor and SetLineColor_1 give frames with this flag their own virtual-bone
        /// colors; Clone copies it.
        /// </summary>
        public bool isVirtualBoneFrame;             // virtual bone is a bone that does not represent any mesh, it is only used as a reference to create more bones
        /// <summary>
        /// Clone copies these three mesh and skin flags unchanged.
        /// </summary>
        public bool hasMesh;
        public bool hasStaticMesh;
        public bool hasSkin;

        /// <summary>
        /// Clone copies none of these three flags, so a clone starts with all of them false.
        /// </summary>
        public bool affectingAnimation;
        public bool isIKEndBone;
        public bool isCascadStopBone;               // cascad stop bone is a bone that stops the transformation to the cascad its children bone, this apply with the case of swing spin animation on child frame.

        /// <summary>
        /// IsUnderCursor swaps the first and last corner of each picking triangle when this is set,
        /// which reverses the winding used in its inside test. Clone copies it, but not
        /// isRightHandedChanged.
        /// </summary>
        public bool isRightHanded;
        public bool isRightHandedChanged;

        /// <summary>
        /// LevelSortClass sorts frames by ascending frameLevel. Clone copies frameLevel but not
        /// frameSubLevel.
        /// </summary>
        public int frameLevel;
        public int frameSubLevel;

        public ActionRandomValue randValue;

        /// <summary>
        /// Clone copies pivotPos but not pivotPtToParentWSLength.
        /// </summary>
        public Vector3 pivotPos;
        public float pivotPtToParentWSLength;

        /// <summary>
        /// Clone copies all four fresh values. The constructor starts freshScale and
        /// freshScaleLength at 1 and leaves the two thickness values at 0.
        /// </summary>
        public float freshThicknessStatic;

        public float freshScale;
        public float freshScaleLength;
        public float freshThickness;

        public BoneActionSettings actionSetting;

        /// <summary>
        /// Clone copies neither mark step, so a cloned frame starts with both null.
        /// </summary>
        public FrameActionStep currentMarkStep;         // the step in a specific animation that is just issued, we need this record to do animation blending between the 2 animations
        public FrameActionStep nextMarkStep;            // the step in a specific animation that is to be issued, we need this record to do animation blending between the 2 animations

        //------------------------------------------------------------------------------------------------------------
        // orientation data

        public Vector3 vLimitVectorInParent;            // this is the input data for limit vector of the bone in its parent frame

        #region encapsulate class FrameActionSettingProperty

        /// <summary>
        /// Holds all the runtime animation values of a frame in one object so the whole set can be
        /// swapped by reference. FrameBlendingObject keeps its own instance and installs it on a
        /// blend frame before each update, so separate animations can advance the same frame
        /// without overwriting each other's step, angles, speeds and scale. Because this is a
        /// class, installing it shares the values instead of copying them.
        /// </summary>
        private class FrameActionSettingProperty
        {
            /// <summary>
            /// Set to null by ResetCurrentStep on the frame's installed holder, and by
            /// FrameBlendingObject.ResetStep on the blending object's holder.
            /// </summary>
            public FrameActionStep currentStep;
            public bool isActionFinished;
            public int rotateStyle;
            public Vector3 vX;
            public Vector3 vY;
            public Vector3 vZ;
            public float targetPositonAngle;
            public float prevPositionAngle;
            public Vector3 vRotateAxis;
            public Vector3 vCheckAxis;
            public float currentAngle;
            public Vector3 vParentCheckAxis;
            public float rotateSpeed;
            public float startPositionAngle;
            public float spinSpeed;
            public ReferenceMatrix swingPivotMat;
            public float swingConeAngle;
            public float swingConeAngleTarget;
            public Vector3 vSwingSpinVectorInParent;
            public float swingSpeed;
            public float swingConeAngleChangeRate;
            public float currentConeAngle;
            public float freeSwingSpeed;
            public float freeSwingConeAngleChangeRate;
            /// <summary>
            /// A bare holder starts with a zero vector here. Only the FrameDerived constructor sets
            /// its own holder's scale to one, so the holder a FrameBlendingObject creates starts
            /// with zero scale until the character's update writes one.
            /// </summary>
            public Vector3 vScale;
            public Vector3 vScaleSaved;
            public Vector3 vScaleRate;
            public Vector3 pivotPosSaved;
            public Vector3 pivotMovingSpeed;
        }

        /// <summary>
        /// Every pass-through property below reads and writes through this reference. Replacing it,
        /// as FrameBlendingObject.Update does on its blend frame, redirects all of them at once.
        /// Clone gives the new frame its own holder and sets values into it through the properties.
        /// </summary>
        private FrameActionSettingProperty frameActionSettingProperty;      // encapsulating all the runtime animation related properties

        /// <summary>
        /// A new frame has its own runtime state, unit scale and identity matrices.
        /// </summary>
        public FrameDerived()
        {
            // Created first because the vScale setter on the next line writes into this holder and
            // would throw on a null reference.
            frameActionSettingProperty = new FrameActionSettingProperty();
            // A unit scale makes Matrix.Scaling(vScale) the identity, so the parent-scale
            // multiplications and inversions in the combined-matrix helpers leave values unchanged
            // until a real scale is set. A zero scale would give a singular matrix to invert.
            vScale = new Vector3(1f, 1f, 1f);
            freshScale = 1f;
            freshScaleLength = 1f;
            // Identity matrices keep a new frame neutral in the combined-matrix walks and picking
            // code before its first animation update.
            transformPrev = Matrix.Identity;
            combined = Matrix.Identity;
            combinedMatToChildren = Matrix.Identity;
        }

        /// <summary>
        /// Like every property in this region, this reads whichever holder is installed at the
        /// time, so after FrameBlendingObject.Update it reflects the blending object's step, not
        /// the frame's own.
        /// </summary>
        public FrameActionStep currentStep { get { return frameActionSettingProperty.currentStep; } set { frameActionSettingProperty.currentStep = value; } }
        /// <summary>
        /// Clears only the step in the currently installed holder.
        /// </summary>
        public void ResetCurrentStep() { currentStep = null; }

        public bool isActionFinished { get { return frameActionSettingProperty.isActionFinished; } set { frameActionSettingProperty.isActionFinished = value; } }
        public int rotateStyle { get { return frameActionSettingProperty.rotateStyle; } set { frameActionSettingProperty.rotateStyle = value; } }

        public Vector3 vX { get { return frameActionSettingProperty.vX; } set { frameActionSettingProperty.vX = value; } }
        public Vector3 vY { get { return frameActionSettingProperty.vY; } set { frameActionSettingProperty.vY = value; } }
        public Vector3 vZ { get { return frameActionSettingProperty.vZ; } set { frameActionSettingProperty.vZ = value; } }

        /// <summary>
        /// Read-only view of the public freshThickness field.
        /// </summary>
        public float FreshThickness { get { return freshThickness; } }          // this is used to record the bone thickness after the corresponding bone scale function
        public float targetPositonAngle { get { return frameActionSettingProperty.targetPositonAngle; } set { frameActionSettingProperty.targetPositonAngle = value; } }
        public float prevPositionAngle { get { return frameActionSettingProperty.prevPositionAngle; } set { frameActionSettingProperty.prevPositionAngle = value; } }
        public Vector3 vRotateAxis { get { return frameActionSettingProperty.vRotateAxis; } set { frameActionSettingProperty.vRotateAxis = value; } }           // bone's rotate vector
        public Vector3 vCheckAxis { get { return frameActionSettingProperty.vCheckAxis; } set { frameActionSettingProperty.vCheckAxis = value; } }               // a vector that is on rotating plane, that is determined by vX and vRotate
        public float currentAngle { get { return frameActionSettingProperty.currentAngle; } set { frameActionSettingProperty.currentAngle = value; } }
        /// <summary>
        /// Clone copies only two holder values: this one and swingPivotMat.
        /// </summary>
        public Vector3 vParentCheckAxis { get { return frameActionSettingProperty.vParentCheckAxis; } set { frameActionSettingProperty.vParentCheckAxis = value; } }

        public float rotateSpeed { get { return frameActionSettingProperty.rotateSpeed; } set { frameActionSettingProperty.rotateSpeed = value; } }

        public float startPositionAngle { get { return frameActionSettingProperty.startPositionAngle; } set { frameActionSettingProperty.startPositionAngle = value; } }

        public float spinSpeed { get { return frameActionSettingProperty.spinSpeed; } set { frameActionSettingProperty.spinSpeed = value; } }

        // following properties added for swing style
        public ReferenceMatrix swingPivotMat { get { return frameActionSettingProperty.swingPivotMat; } set { frameActionSettingProperty.swingPivotMat = value; } }
        /// <summary>
        /// Clone copies none of the swing, spin, rotate or scale-rate values, so a new or cloned
        /// frame starts with all of them at zero.
        /// </summary>
        public float swingConeAngle { get { return frameActionSettingProperty.swingConeAngle; } set { frameActionSettingProperty.swingConeAngle = value; } }
        public float swingConeAngleTarget { get { return frameActionSettingProperty.swingConeAngleTarget; } set { frameActionSettingProperty.swingConeAngleTarget = value; } }
        public Vector3 vSwingSpinVectorInParent { get { return frameActionSettingProperty.vSwingSpinVectorInParent; } set { frameActionSettingProperty.vSwingSpinVectorInParent = value; } }
        public float swingSpeed { get { return frameActionSettingProperty.swingSpeed; } set { frameActionSettingProperty.swingSpeed = value; } }
        public float swingConeAngleChangeRate { get { return frameActionSettingProperty.swingConeAngleChangeRate; } set { frameActionSettingProperty.swingConeAngleChangeRate = value; } }
        public float currentConeAngle { get { return frameActionSettingProperty.currentConeAngle; } set { frameActionSettingProperty.currentConeAngle = value; } }

        public float freeSwingSpeed { get { return frameActionSettingProperty.freeSwingSpeed; } set { frameActionSettingProperty.freeSwingSpeed = value; } }
        public float freeSwingConeAngleChangeRate { get { return frameActionSettingProperty.freeSwingConeAngleChangeRate; } set { frameActionSettingProperty.freeSwingConeAngleChangeRate = value; } }

        // following properties added for scale style
        public Vector3 vScale { get { return frameActionSettingProperty.vScale; } set { frameActionSettingProperty.vScale = value; } }
        public Vector3 vScaleSaved { get { return frameActionSettingProperty.vScaleSaved; } set { frameActionSettingProperty.vScaleSaved = value; } }         // saving the vScale refreshed in the animation phase
        public Vector3 vScaleRate { get { return frameActionSettingProperty.vScaleRate; } set { frameActionSettingProperty.vScaleRate = value; } }
        public Vector3 pivotPosSaved { get { return frameActionSettingProperty.pivotPosSaved; } set { frameActionSettingProperty.pivotPosSaved = value; } }          // saving the pivotPt refreshed in the animation phase
        public Vector3 pivotMovingSpeed { get { return frameActionSettingProperty.pivotMovingSpeed; } set { frameActionSettingProperty.pivotMovingSpeed = value; } }



        #endregion encapsulate class FrameActionSettingProperty


        /// <summary>
        /// The combined-matrix helpers take rotation and scale from this matrix rather than from
        /// TransformationMatrix. CreateTailingConnection writes the same value to both so they stay
        /// equal after it runs.
        /// </summary>
        public Matrix transformPrev; 	// this matrix is refreshed to represent the transformation after each update
										// this is to reduce the calculation of uncessary matrix multipication.

        private Matrix combined;
        //-----------------------------------------



        //--------------------------------------------
        // 骑乘
        public float curveAttachingPosition;
        public Vector3 curveAttachingUpVector;              // Y向量，矩阵转换后的
        //-----------------------------------------
        public Matrix combinedMatToChildren;

        public Matrix TransformMatrixPrev { get { return transformPrev; } set { transformPrev = value; } }
        /// <summary>
        /// The frame's world-space matrix. Picking, SortClass, BoneCenterPt, BoneWidth, BoneLength
        /// and the IKInfo accessors all read it, so these give stale results until it is refreshed.
        /// </summary>
        public Matrix CombinedTransformationMatrix { get { return combined; } set { combined = value; } }
        /// <summary>
        /// Read-only. Clone does not copy the field behind it, so a clone starts with identity
        /// here.
        /// </summary>
        public Matrix CombinedMatNoSizeScaled { get { return combinedMatToChildren; } }

        //--------------------------------------------
        // DesignPurposeProperies:
        public DesignPurposeProperies designPurposeProperies;

        //--------------------------------------------
        // IKInfo:
        public class IKInfo
        {
            /// <summary>
            /// When the source frame has IKInfo, Clone gives the new frame an empty one, so none of
            /// these flags, rig links, plane data or points carry over.
            /// </summary>
            public bool canDoRigging;
            public bool isCenterBoneOffSetRigging;				//这个参数决定怎样从绑点获得goal点
            public FrameDerived masterRigFrame;
            public FrameDerived slaveRigFrame;
            public FrameDerived fixedRigFrame;
            public FrameDerived controlRigFrame;

            public ReferenceMatrix ikPlaneMatrix;
            public Vector3 vYDir;
            public Vector3 vZDirWS;

            // these points are calculated during every ik, and using in ik and animation record
            public Vector3 pinPt;
            /// <summary>
            /// These points are plain fields with no computation in this class, so they hold
            /// whatever the last writer stored.
            /// </summary>
            public Vector3 goalPt;
            public Vector3 oldInterPt;

            /// <summary>
            /// Each accessor returns identity when its rig frame is unset, so a caller can read all
            /// four without first checking for null.
            /// </summary>
            public Matrix masterRigFrameCombineMat { get { if (masterRigFrame != null) return masterRigFrame.CombinedTransformationMatrix; else return Matrix.Identity; } }
            public Matrix slaveRigFrameCombineMat { get { if (slaveRigFrame != null) return slaveRigFrame.CombinedTransformationMatrix; else return Matrix.Identity; } }
            public Matrix fixedRigFrameCombineMat { get { if (fixedRigFrame != null) return fixedRigFrame.CombinedTransformationMatrix; else return Matrix.Identity; } }
            public Matrix controlRigFrameCombineMat { get { if (controlRigFrame != null) return controlRigFrame.CombinedTransformationMatrix; else return Matrix.Identity; } }

        }
        /// <summary>
        /// Null when the frame has no IK data. Clone keeps whether it is null or not, but not its
        /// contents.
        /// </summary>
        public IKInfo ikInfo;


        //-------------------------------------------------------------------------
        //
        public FrameDerived Clone(Character character)
        {
            // Builds a new frame bound to the given character and copies its name, matrices,
            // flags, pivot and fresh-scale values. It sets no parent, child, sibling or
            // blend-frame links, so whoever clones a hierarchy has to link the nodes again.
            FrameDerived frame = new FrameDerived();
            frame.Name = this.Name;
            frame.TransformationMatrix = this.TransformationMatrix;
            frame.character = character;
            frame.isBoneFrame = this.isBoneFrame;
            frame.isVirtualBoneFrame = this.isVirtualBoneFrame;
            frame.hasMesh = this.hasMesh;
            frame.hasStaticMesh = this.hasStaticMesh;
            frame.hasSkin = this.hasSkin;
            // A new ReferenceMatrix is built around the source's matrix value, so the clone's
            // pivot object is separate from the source's.
            frame.swingPivotMat = (this.swingPivotMat != null) ? new ReferenceMatrix(this.swingPivotMat.matrix) : null;
            frame.isRightHanded = this.isRightHanded;
            frame.frameLevel = this.frameLevel;
            frame.transformPrev = this.transformPrev;
            // Copying the private combined matrix directly gives the clone a usable world matrix
            // before its first update.
            frame.combined = this.combined;
            frame.pivotPos = this.pivotPos;
            frame.vParentCheckAxis = this.vParentCheckAxis;
            frame.vLimitVectorInParent = this.vLimitVectorInParent;
            frame.freshScale = this.freshScale;
            frame.freshScaleLength = this.freshScaleLength;
            frame.freshThicknessStatic = this.freshThicknessStatic;
            frame.freshThickness = this.freshThickness;

            if (this.designPurposeProperies != null)
                frame.designPurposeProperies = this.designPurposeProperies.Clone(frame);

            if (this.ikInfo != null)
                frame.ikInfo = new IKInfo();

            return frame;
        }



        //-------------------------------------------------------------------------
        //
        public class LevelSortClass : IComparer
        {
            #region IComparer Members

            /// <summary>
            /// Orders frames by ascending frameLevel, returning 0 for equal levels; ArrayList.Sort
            /// is not stable, so frames at the same level may come out in any order. Both arguments
            /// must be FrameDerived or the casts throw.
            /// </summary>
            public int Compare(object left, object right)
            {
                FrameDerived leftConv = (FrameDerived)left;
                FrameDerived rightConv = (FrameDerived)right;

                if (leftConv.frameLevel == rightConv.frameLevel)
                    return 0;
                else if (leftConv.frameLevel < rightConv.frameLevel)
                    return -1;
                else
                    return 1;
            }

            #endregion
        }


        //-------------------------------------------------------------------------
        // sorting frames by the distance of their bone center to the project point
        public class SortClass : IComparer
        {
            /// <summary>
            /// Fixed for the comparer's lifetime; every Compare call recomputes both distances from
            /// it.
            /// </summary>
            private Vector3 vProjectPt;

            public SortClass(Vector3 vProjectPt)
            {
                this.vProjectPt = vProjectPt;
            }

            #region IComparer Members

            /// <summary>
            /// Puts first the frame whose bone center, moved into world space by its combined
            /// matrix, lies nearer the point. For example, distances 2 and 5 return -1, so the
            /// first frame sorts ahead. Both frames need designPurposeProperies, and distances are
            /// recomputed on every comparison, so a large sort repeats the transforms many times.
            /// </summary>
            public int Compare(object left, object right)
            {
                FrameDerived leftConv = (FrameDerived)left;
                FrameDerived rightConv = (FrameDerived)right;

                float leftDistance = (vProjectPt - Vector3.TransformCoordinate(leftConv.designPurposeProperies.boneCenterPt, leftConv.CombinedTransformationMatrix)).Length();
                float rightDistance = (vProjectPt - Vector3.TransformCoordinate(rightConv.designPurposeProperies.boneCenterPt, rightConv.CombinedTransformationMatrix)).Length();

                if (leftDistance == rightDistance)
                    return 0;
                else if (leftDistance < rightDistance)
                    return -1;
                else
                    return 1;
            }

            #endregion
        }



        //-------------------------------------------------------------------------
        //
        public class FrameBlendingObject
        {
            /// <summary>
            /// The animated frame. Update computes on this frame's primaryAnimationBlendFrame and
            /// uses this frame as the key into the action's table.
            /// </summary>
            public FrameDerived frame;

            /// <summary>
            /// Passed to the character's update and searched for this frame's FrameAction when
            /// self-blending is active.
            /// </summary>
            private BoneAction boneAction;

            // 最初是未经动作改变的骨头的变换矩阵 = 父骨头的变换矩阵 * 这个未经动作改变的骨头的变换矩阵
            public Matrix matrixPrev;
            /// <summary>
            /// Filled only by RecordActionResult, from vScaleOutput.
            /// </summary>
            public Vector3 vScalePrev;

            // 如果动作改变了骨头的变换矩阵（旋转等） -= 父骨头的变换矩阵 * 这个动作改变后的骨头的变换矩阵
            public Matrix matrixUpdate;
            public Vector3 vScaleUpdate;

            public Matrix matrixOutput;
            public Vector3 vScaleOutput;

            /// <summary>
            /// Private runtime state for this blend. Update installs it on the blend frame, so step
            /// progress, angles and scale persist across updates apart from the frame's own holder.
            /// A new holder starts with a null step and zero scale.
            /// </summary>
            private FrameActionSettingProperty frameActionSettingProperty = new FrameActionSettingProperty();

            public FrameBlendingObject(FrameDerived frame, BoneAction boneAction)
            {
                this.frame = frame;
                this.boneAction = boneAction;
            }

            /// <summary>
            /// Installs this object's holder on the primary blend frame, lets the character advance
            /// that frame by timeScaleReading under boneAction, then reads the local matrix and
            /// scale back into matrixUpdate and vScaleUpdate. The holder stays installed
            /// afterwards, so the blend frame's properties keep reading this object's state until
            /// another holder replaces it.
            /// </summary>
            public void Update(float timeScaleReading)
            {
                // frame must have a primaryAnimationBlendFrame with a character, or the following
                // lines throw.
                FrameDerived frameBlending = frame.primaryAnimationBlendFrame;
                // Shared by reference, so everything the character's update writes through the
                // blend frame's properties lands in this object's holder.
                frameBlending.frameActionSettingProperty = frameActionSettingProperty;

                // calculate the animation
                frameBlending.character.UpdateFrameDetail(frameBlending, timeScaleReading, boneAction);

                // getting the updated matrix
                matrixUpdate = frameBlending.transformPrev; 	// note: always before the doing of updating(), the BoneAction.TargetFrame is reset to its original state, so its transformPrev is the unchanged state matrix of the target bone
                // Read from the holder installed above, so this is this object's own scale, not
                // the blend frame's earlier one.
                vScaleUpdate = frameBlending.vScale;


                // animation self-blending
                if (frameBlending.character.animationSelfBlendingPos > 0)
                {
                    // The table is keyed by the animated frame, not by the blend frame.
                    FrameAction frameAction = (FrameAction)boneAction.frameActionsHashtable[frame];
                    // When the action's first and last matrices already match, the loop joins
                    // without a jump, so the update is kept unblended.
                    if (!frameAction.isStartAndEndMatrixTheSame)
                    {
                        // Step 0 supplies the matrix and scale the update is pulled toward by
                        // animationSelfBlendingPos. For example, at 0.25 the scale is three
                        // quarters the updated scale plus one quarter step 0's scale.
                        FrameActionStep endStep = (FrameActionStep)frameAction.steps[0];

                        //------------------------------------------------------
                        // after the loop (i.e. the step time exceeds the action time), we need to do self animation blending if neccessary
                        // blend the transformed matrix with the step 0 matrix
                        matrixUpdate = My3DUtil.InterpulateBetween2Matrices(matrixUpdate, endStep.boneActionSettings.matrix, frameBlending.character.animationSelfBlendingPos, false);

                        // blend the vScale with the step 0 vScale
                        vScaleUpdate = (1.0f - frameBlending.character.animationSelfBlendingPos) * vScaleUpdate + frameBlending.character.animationSelfBlendingPos * endStep.boneActionSettings.vScale;
                    }
                }
            }
            /// <summary>
            /// Call it after matrixOutput and vScaleOutput hold this animation frame's result;
            /// otherwise the previous output is recorded again.
            /// </summary>
            public void RecordActionResult()
            {
                matrixPrev = matrixOutput; 			// save the matrix contains the output to next animation frame
                vScalePrev = vScaleOutput;
            }
            public void ResetStep()
            {
                // Clears the step in this object's holder only. After an Update, that holder is
                // also the one installed on the blend frame.
                frameActionSettingProperty.currentStep = null;
            }

        }


        //-------------------------------------------------------------------------
        //
        public class DesignPurposeProperies
        {
            /// <summary>
            /// Back reference that BoneCenterPt, BoneWidth and BoneLength read for the owning
            /// frame's current combined matrix, and that Clone reads for the source character's
            /// modifying state.
            /// </summary>
            private FrameDerived frame;

            //--------------------------------------------------
            // general
            public string originalFrameName;

            /// <summary>
            /// Clone does not copy nailingDisabled, but it does copy the mirror axis, symmetry
            /// center, counterpart and side fields below.
            /// </summary>
            public bool nailingDisabled;
            public bool mirrorAxisIsZ;
            public bool isSymmetryCenterFrame;
            /// <summary>
            /// Clone copies this reference as is, so a cloned frame still points at the counterpart
            /// in the source hierarchy until someone resets it.
            /// </summary>
            public FrameDerived symmetryCounterPartFrame;
            public bool isLeftSide;


            //--------------------------------------------------
            // skeletal mirroring
            public class SymmetricMirroringProperties
            {
                public Vector3 mirrorVector;
                public float mirrorAngle;
                public float mirrorAngle2;
                public Vector3 mirrorPosition;
                public Vector3 mirrorScale;
                public Matrix mirroredMatrix;
                public int numFrameContains;
                public int numDirectChildren;
            }
            /// <summary>
            /// Clone does not copy this, so a cloned frame has no mirroring data.
            /// </summary>
            public SymmetricMirroringProperties symmetricMirroringProperties;


            //--------------------------------------------------
            // followers
            public Vector3 followParentRotateRate;
            /// <summary>
            /// Clone copies both follow rates.
            /// </summary>
            public Vector3 followParentMoveRate;


            //--------------------------------------------------
            //
            public Vector3 boneCenterPt;
            /// <summary>
            /// IsUnderCursor treats a sphere of 1.1 times this radius around boneCenterPt as a
            /// quick rejection test. Clone copies neither this radius nor boneCenterPt.
            /// </summary>
            public float boneRadius;
            /// <summary>
            /// Cache of the color last written into boneVertsLine; both SetLineColor methods
            /// compare against it and skip rewriting the vertices when nothing changed. Clone
            /// copies the vertices but not this cache, so a clone's first color call rewrites them.
            /// </summary>
            public System.Drawing.Color boneLineColor;
            /// <summary>
            /// World-space bone center: the local boneCenterPt moved by the current combined
            /// matrix, so it follows every update of that matrix.
            /// </summary>
            public Vector3 BoneCenterPt { get { return Vector3.TransformCoordinate(boneCenterPt, frame.CombinedTransformationMatrix); } }

            //--------------------------------------------------
            // 以下颜色只用作渲染标识骨头的不同状态，并不参与骨头的重要逻辑计算

            public bool isSymmetryLeft;
            /// <summary>
            /// SetLineColor checks the first three symmetry flags before any selection flag.
            /// SetLineColor_1 ignores all of them, and neither method reads isSymmetryUnkown.
            /// </summary>
            public bool isSymmetryRight;
            public bool isSymmetryCenter;
            public bool isSymmetryUnkown;

            /// <summary>
            /// Of these display flags, Clone copies only selected; it copies
            /// isBoneInSwingSpinStyleSeting only while the source character is in modifying state,
            /// and every other flag starts false on a clone.
            /// </summary>
            public bool selected;
            public bool skinningSelected;               // the upper body temporarily selected few bones
            public bool transormedInSkinMode;
            public bool inSymmetryBranch;
            public bool isSelectingForpinFrame;
            public bool isParentBoneSelected;
            public bool isBoneSelected;
            public bool isSupportBone;

            public bool isSelectedForScaling;
            public bool isSelectedForScalingHighlight;

            public bool isSelectedForParent;
            public bool isSelectedForParentHighlight;

            public bool isBoneInSwingSpinStyleSeting;
            public bool isBoneInSwingSpinStyleSetingHighlight;

            //--------------------------------------------------
            // 以下参数不参与逻辑
            public Vector3[] xAxisGismoPoints;
            public Vector3[] yAxisGismoPoints;
            public Vector3[] zAxisGismoPoints;
            /// <summary>
            /// SetLineColor rewrites the color of all 24 line vertices together; no code in this
            /// class sets their positions.
            /// </summary>
            public CustomVertex.PositionNormalColored[] boneVertsLine = new CustomVertex.PositionNormalColored[24];
            public CustomVertex.PositionNormal[] boneVertsTriangle = new CustomVertex.PositionNormal[42];
            public float pivotLength;
            public float pivotLengthIncreament;

            // 骨骼宽度， 支持简单模型的mesh生成, eg: mesh 的最大宽度 boneWidthLocal < mesh 的分布半径 < character.ObjectRadius 
            public float boneWidthLocal;

            // 骨骼长度
            public float boneLengthLocal;

            /// <summary>
            /// Scales the local width by the length of the combined matrix's Y axis, so scaling
            /// stretches the result but rotation does not change it. For example, a boneWidthLocal
            /// of 0.2 under a uniform world scale of 3 gives 0.6.
            /// </summary>
            public float BoneWidth
            {
                get
                {
                    float scale = Vector3.TransformNormal(new Vector3(0, 1, 0), frame.CombinedTransformationMatrix).Length();
                    return scale * boneWidthLocal;
                }
            }

            /// <summary>
            /// Same as BoneWidth but measured along X, which the envelope code treats as the bone's
            /// direction. For example, a boneLengthLocal of 2 under a uniform scale of 0.5 gives 1.
            /// </summary>
            public float BoneLength
            {
                get
                {
                    float scale = Vector3.TransformNormal(new Vector3(1, 0, 0), frame.CombinedTransformationMatrix).Length();
                    return scale * boneLengthLocal;
                }
            }


            //--------------------------------------------------
            // skinning
            public SurfaceTriangle[] boneTriangles = new SurfaceTriangle[8];                                       //建8个三角面片体点
            /// <summary>
            /// Null until BuildDefaultEnvelope or another caller assigns one;
            /// PopulateEnvelopeRenderData does nothing while it is null.
            /// </summary>
            public SkinEnvelope skinEnvelope;

            /// <summary>
            /// These fixed sizes drive PopulateEnvelopeRenderData: the 33-point rings set the arc
            /// step, the 35-point outlines hold 33 plus 2 points, and the 5-point outlines close a
            /// four-sided loop.
            /// </summary>
            public CustomVertex.PositionColored[] envelopeVertsInnerXYC = new CustomVertex.PositionColored[5];             // xy plane vertices that form a cycle loop around x axis, for inner ring(ring 1 is at bone begin and ring 2 is at bone end) 
            public CustomVertex.PositionColored[] envelopeVertsInnerXZC = new CustomVertex.PositionColored[5];             // xz plane vertices that form a cycle loop around x axis, for inner ring
            public CustomVertex.PositionColored[] envelopeVertsInnerXY = new CustomVertex.PositionColored[35];             // xy plane vertices that form 2 cycles around 2 edge points, for inner ring
            public CustomVertex.PositionColored[] envelopeVertsInnerXZ = new CustomVertex.PositionColored[35];             // xz plane vertices that form 2 cycles around 2 edge points, for inner ring
            /// <summary>
            /// Thirty-three points with the last equal to the first give a closed circle of 32
            /// segments.
            /// </summary>
            public CustomVertex.PositionColored[] envelopeVertsInnerRing1 = new CustomVertex.PositionColored[33];
            public CustomVertex.PositionColored[] envelopeVertsInnerRing2 = new CustomVertex.PositionColored[33];

            public CustomVertex.PositionColored[] envelopeVertsOuterXYC = new CustomVertex.PositionColored[5];              // xy plane vertices that form a cycle loop around x axis, for outer ring
            public CustomVertex.PositionColored[] envelopeVertsOuterXZC = new CustomVertex.PositionColored[5];              // xz plane vertices that form a cycle loop around x axis, for outer ring
            public CustomVertex.PositionColored[] envelopeVertsOuterXY = new CustomVertex.PositionColored[35];              // xy plane vertices that form 2 cycles around 2 edge points, for outer ring
            public CustomVertex.PositionColored[] envelopeVertsOuterXZ = new CustomVertex.PositionColored[35];              // xz plane vertices that form 2 cycles around 2 edge points, for outer ring
            public CustomVertex.PositionColored[] envelopeVertsOuterRing1 = new CustomVertex.PositionColored[33];           //outer ring 外环
            public CustomVertex.PositionColored[] envelopeVertsOuterRing2 = new CustomVertex.PositionColored[33];           //outer ring 外环


            /// <summary>
            /// The frame must be non-null before BoneCenterPt, BoneWidth, BoneLength or Clone are
            /// used, since each one reads it.
            /// </summary>
            public DesignPurposeProperies(FrameDerived frame)
            {
                this.frame = frame;
            }

            /// <summary>
            /// Copies per-bone settings and render arrays onto a new object bound to the given
            /// frame. Vertex arrays are copied element by element into the arrays the new object
            /// already allocated, while the envelope and picking triangles are cloned through their
            /// own Clone methods.
            /// </summary>
            public DesignPurposeProperies Clone(FrameDerived frame)
            {
                DesignPurposeProperies designPurposeProperies = new DesignPurposeProperies(frame);
                //--------------------------------------------------
                // general
                designPurposeProperies.originalFrameName = this.originalFrameName;

                designPurposeProperies.followParentRotateRate = this.followParentRotateRate;
                designPurposeProperies.followParentMoveRate = this.followParentMoveRate;

                designPurposeProperies.boneWidthLocal = this.boneWidthLocal;
                designPurposeProperies.boneLengthLocal = this.boneLengthLocal;

                designPurposeProperies.isSymmetryCenterFrame = this.isSymmetryCenterFrame;
                designPurposeProperies.mirrorAxisIsZ = this.mirrorAxisIsZ;
                designPurposeProperies.symmetryCounterPartFrame = this.symmetryCounterPartFrame;
                designPurposeProperies.isLeftSide = this.isLeftSide;

                designPurposeProperies.selected = this.selected;

                // 骨头的选择状态在这之前已经根据两者的character.isInModifying 状态确定
                // 这里作保留，只是兼容动作进入修改状态后导入模型的清况(于是 character.isInModifying 为 true)
                if (this.frame.character.isInModifying)
                {
                    // Reads the source frame's character, not the new frame's, so the source must
                    // still be bound to a character.
                    designPurposeProperies.isBoneInSwingSpinStyleSeting = this.isBoneInSwingSpinStyleSeting;
                }

                //--------------------------------------------------
                // skinning
                if (this.skinEnvelope != null)
                {
                    // Cloned rather than shared, so the copy's envelope can be edited on its own;
                    // a null envelope stays null.
                    designPurposeProperies.skinEnvelope = this.skinEnvelope.Clone();
                }

                // CopyTo copies into the destination arrays created with the same fixed lengths,
                // and the vertices are structs, so the copy shares no elements with the source.
                this.envelopeVertsInnerXYC.CopyTo(designPurposeProperies.envelopeVertsInnerXYC, 0);
                this.envelopeVertsInnerXZC.CopyTo(designPurposeProperies.envelopeVertsInnerXZC, 0);
                this.envelopeVertsInnerXY.CopyTo(designPurposeProperies.envelopeVertsInnerXY, 0);
                this.envelopeVertsInnerXZ.CopyTo(designPurposeProperies.envelopeVertsInnerXZ, 0);
                this.envelopeVertsInnerRing1.CopyTo(designPurposeProperies.envelopeVertsInnerRing1, 0);
                this.envelopeVertsInnerRing2.CopyTo(designPurposeProperies.envelopeVertsInnerRing2, 0);
                this.envelopeVertsOuterXYC.CopyTo(designPurposeProperies.envelopeVertsOuterXYC, 0);
                this.envelopeVertsOuterXZC.CopyTo(designPurposeProperies.envelopeVertsOuterXZC, 0);
                this.envelopeVertsOuterXY.CopyTo(designPurposeProperies.envelopeVertsOuterXY, 0);
                this.envelopeVertsOuterXZ.CopyTo(designPurposeProperies.envelopeVertsOuterXZ, 0);
                this.envelopeVertsOuterRing1.CopyTo(designPurposeProperies.envelopeVertsOuterRing1, 0);
                this.envelopeVertsOuterRing2.CopyTo(designPurposeProperies.envelopeVertsOuterRing2, 0);

                //--------------------------------------------------
                //
                this.boneVertsLine.CopyTo(designPurposeProperies.boneVertsLine, 0);
                this.boneVertsTriangle.CopyTo(designPurposeProperies.boneVertsTriangle, 0);


                //--------------------------------------------------
                // skinning
                designPurposeProperies.boneTriangles = new SurfaceTriangle[this.boneTriangles.Length];
                // The new array takes the source's length even if the source array was replaced
                // with one of another size, and null slots stay null in the copy.
                for (int loop = 0; loop < this.boneTriangles.Length; loop++)
                {
                    if (this.boneTriangles[loop] != null)
                    {
                        designPurposeProperies.boneTriangles[loop] = this.boneTriangles[loop].Clone();
                    }
                }

                return designPurposeProperies;
            }
        }


        //-------------------------------------------------------------------------
        // skinning envelope
        public class SkinEnvelope
        {
            /// <summary>
            /// Set true by BuildDefaultEnvelope and always cleared by Copy, so it marks an envelope
            /// that still has its built-in values; Clone keeps it as is.
            /// </summary>
            public bool isDefault;
            public bool cylinderEnvelopeType;

            public Matrix matrix = Matrix.Identity;                     // rotation matrix of the envelope
            public float length;                                        // length of the envelope

            // the inner ring(ring 1 is at bone begin and ring 2 is at bone end) 
            public float r1Inner;                                       // radius parameter of the inner ring 1
            public float r1Outer;                                       // radius parameter of the outer ring 1
            public float r2Inner;                                       // radius parameter of the inner ring 2
            public float r2Outer;                                       // radius parameter of the outer ring 2

            /// <summary>
            /// Field-by-field copy; matrix is a struct, so the copy does not share it with the
            /// source.
            /// </summary>
            public SkinEnvelope Clone()
            {
                SkinEnvelope envelope = new SkinEnvelope();
                envelope.cylinderEnvelopeType = this.cylinderEnvelopeType;
                envelope.isDefault = this.isDefault;
                envelope.matrix = this.matrix;
                envelope.length = this.length;
                envelope.r1Inner = this.r1Inner;
                envelope.r1Outer = this.r1Outer;
                envelope.r2Inner = this.r2Inner;
                envelope.r2Outer = this.r2Outer;

                return envelope;
            }
            /// <summary>
            /// Takes another envelope's values but always clears isDefault, unlike Clone. It does
            /// not touch any vertex array, so PopulateEnvelopeRenderData has to run before the
            /// drawing reflects the change.
            /// </summary>
            public void Copy(SkinEnvelope skinEnvelope)
            {
                this.isDefault = false;
                this.cylinderEnvelopeType = skinEnvelope.cylinderEnvelopeType;
                this.matrix = skinEnvelope.matrix;
                this.length = skinEnvelope.length;
                this.r1Inner = skinEnvelope.r1Inner;
                this.r1Outer = skinEnvelope.r1Outer;
                this.r2Inner = skinEnvelope.r2Inner;
                this.r2Outer = skinEnvelope.r2Outer;
            }
        }
        /// <summary>
        /// ARGB values computed once; PopulateEnvelopeRenderData writes the inner color into every
        /// inner vertex and the outer color into every outer one.
        /// </summary>
        public static int envelopeInnerColor = System.Drawing.Color.OrangeRed.ToArgb();
        public static int envelopeOuterColor = System.Drawing.Color.Maroon.ToArgb();


        //-------------------------------------------------------------------------
        // 局部查找功能
        #region finding frame functions
        static public FrameDerived GetFrame(string frameName, FrameDerived frame)
        {
            // Depth-first pre-order search by exact name: the frame itself, then its first child's
            // subtree, then its sibling chain. Because siblings are searched too, a call on a
            // child also searches that child's later siblings. The first match in that order is
            // returned, so later duplicates are never found; if nothing matches the result is
            // null. frame itself must be non-null.
            if (frame.Name == frameName)
                return frame;

            if (frame.FrameFirstChild != null)
            {
                // The cast assumes every node in the tree is a FrameDerived.
                FrameDerived frameHit = FrameDerived.GetFrame(frameName, (FrameDerived)frame.FrameFirstChild);
                if (frameHit != null)
                    return frameHit;
            }

            if (frame.FrameSibling != null)
            {
                FrameDerived frameHit = FrameDerived.GetFrame(frameName, (FrameDerived)frame.FrameSibling);
                if (frameHit != null)
                    return frameHit;
            }

            return null;
        }

        /// <summary>
        /// Among the direct children of the frame's parent, finds the nearest one, by length of its
        /// local translation, whose offset lies almost exactly on the parent's X axis, and returns
        /// true only if that child is this frame. A null frame or a frame without a parent gives
        /// false.
        /// </summary>
        static public bool IsOnParentXAxis(FrameDerived frame)
        {
            if (frame != null && frame.parentFrame != null)
            {

                // Starting at the largest float makes the first qualifying child always replace
                // it.
                float distance = Single.MaxValue;
                FrameDerived frameHit = null;

                foreach (FrameDerived child in FrameDerived.FindDirectChildBoneFrames(frame.parentFrame, false))
                {
                    // Distance from the parent's origin, read from the translation row of the
                    // child's local matrix.
                    float length = new Vector3(child.TransformMatrixPrev.M41, child.TransformMatrixPrev.M42, child.TransformMatrixPrev.M43).Length();
                    // Dropping the X component keeps only the part of the offset that sits off the
                    // parent's X axis.
                    Vector3 perpendicular = new Vector3(0, child.TransformMatrixPrev.M42, child.TransformMatrixPrev.M43);
                    // When the combined matrix was built as local times parent, the inverse local
                    // matrix times the combined matrix equals the parent's world transform, so the
                    // off-axis offset is measured at world scale.
                    perpendicular.TransformNormal(Matrix.Invert(child.TransformMatrixPrev) * child.CombinedTransformationMatrix);
                    float perpendicularLength = perpendicular.Length();

                    // Dividing by the character's radius makes the test relative to the whole
                    // character rather than to this child's length. For example, with ObjectRadius
                    // 10, an off-axis offset under 0.01 counts as on the axis.
                    float sinAngle = perpendicularLength / child.character.ObjectRadius;
                    if (sinAngle < 0.001f)
                    {
                        if (length < distance)
                        {
                            distance = length;
                            frameHit = child;
                        }
                    }
                }

                // frameHit can only be a child of the parent, so comparing it with this frame
                // decides the result.
                if (frameHit != null && frameHit == frame)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the first child and its sibling chain, optionally keeping only bone frames, and
        /// returns them in sibling order as a typed array. A null frame or a frame without children
        /// gives an empty array, and passing false returns every child, bone or not.
        /// </summary>
        static public FrameDerived[] FindDirectChildBoneFrames(Microsoft.DirectX.Direct3D.Frame frame, bool boneFrameOnly)
        {
            ArrayList frames = new ArrayList();

            if (frame != null && frame.FrameFirstChild != null)
            {
                // Each child is cast to FrameDerived, so a plain Frame among the children would
                // throw here.
                FrameDerived child = (FrameDerived)frame.FrameFirstChild;
                if (!boneFrameOnly || child.isBoneFrame)
                    frames.Add(child);

                for (Microsoft.DirectX.Direct3D.Frame sibling = child.FrameSibling; sibling != null; sibling = sibling.FrameSibling)
                {
                    if (!boneFrameOnly || ((FrameDerived)sibling).isBoneFrame)
                        frames.Add(sibling);
                }

            }

            FrameDerived[] trfs = new FrameDerived[frames.Count];
            for (int loop = 0; loop < frames.Count; loop++)
            {
                trfs[loop] = (FrameDerived)frames[loop];
            }

            return trfs;
        }

        // methods get frame's combine matrix to the root:
        // the original version that 其实在执行 GetFrameCombineToBaseMarix(frame) 的过程中的父级frame的塑形骨头储存的中途matrix并没有体现形变，结果RootFrame的影响转移到了骨胳的子级frame的末端上来
        // 这种近乎与父骨头进行了叠加操作 frame.TransformationMatrix *= frame.TransformationMatrix 
        static public Matrix GetFrameCombineToRootMatrixOriginal(FrameDerived frame)
        {
            // In this mode each translation comes from TransformationMatrix with no parent
            // scaling.
            return GetFrameCombineToRootFrameMarixInternal(frame, true);
        }

        //  结果就是得到更加切合动作的TransformationMatrix值,这里可能有障碍因素：RootFrame的变换处理方法在这里是被舍弃了
        static public Matrix GetFrameCombineToRootFrameMarix(FrameDerived frame)
        {
            // In this mode each translation comes from TransformMatrixPrev scaled by the parent's
            // vScale.
            return GetFrameCombineToRootFrameMarixInternal(frame, false);
        }

        /// <summary>
        /// Multiplies local matrices from the frame upward and stops before the root, so the root's
        /// own transform is left out; a null frame or the root itself gives identity. Rotation and
        /// scale always come from TransformMatrixPrev, and only the translation row is replaced
        /// according to the mode.
        /// </summary>
        static private Matrix GetFrameCombineToRootFrameMarixInternal(FrameDerived frame, bool original)
        {
            Matrix output = Matrix.Identity;
            if (frame != null)
            {
                // Stops on the frame whose parent is null, so that frame's matrix is never
                // multiplied in.
                while (frame.parentFrame != null)
                {
                    Matrix frameMatrix = frame.TransformMatrixPrev;

                    if (frame.parentFrame != null)
                    {
                        Vector3 vParent;

                        if (original)
                        {
                            // Takes the origin of TransformationMatrix as is, without any parent
                            // scale.
                            vParent = Vector3.TransformCoordinate(new Vector3(0, 0, 0), frame.TransformationMatrix);
                        }
                        else
                        {
                            // 这里视为一种缩比例的思路来破坏旋转角度，进而得到是骨头影响范围的距离(而不是塑形矩阵本来就有的方位距离)
                            vParent = Vector3.TransformCoordinate(new Vector3(0, 0, 0), frame.TransformMatrixPrev * Matrix.Scaling(frame.parentFrame.vScale));
                        }
                        // Example: a translation of (2,0,0) with parent vScale (1.5,1,1) becomes
                        // (3,0,0), placing the child at the end of the stretched parent.
                        frameMatrix.M41 = vParent.X; // frameMatrix 的平移部分
                        frameMatrix.M42 = vParent.Y;
                        frameMatrix.M43 = vParent.Z;
                    }

                    // Appending on the right puts ancestors after descendants, the order that
                    // DirectX row-vector transforms use to go from child space to parent space.
                    output *= frameMatrix;

                    frame = frame.parentFrame;          // may be RootFrame.
                }
            }

            return output;
        }

        // frame 如果为baseFrame（根frame）：则为以矩阵结果为单位1
        // 调用参考： SelectingBones -> FindFrameCombineToBoneMatric
        static public Matrix GetFrameCombineToBaseMarix(FrameDerived frame)
        {
            // A null stop frame makes the walk pass the root until frame becomes null, so, unlike
            // GetFrameCombineToRootFrameMarix, the root's own matrix is included.
            return FrameDerived.GetFrameCombineToAParentFrameMarix(frame, null, true);
        }
        static public Matrix GetFrameCombineToBaseMarix(FrameDerived frame, bool usingRenderingMatrix)
        {
            return FrameDerived.GetFrameCombineToAParentFrameMarix(frame, null, usingRenderingMatrix);
        }

        // methods get frame's combine matrix to a parent frame:
        static public Matrix GetFrameCombineToAParentFrameMarix(FrameDerived frame, Microsoft.DirectX.Direct3D.Frame parentFrame)
        {
            // Defaults to taking translations from the rendering matrix, TransformMatrixPrev.
            return FrameDerived.GetFrameCombineToAParentFrameMarix(frame, parentFrame, true);
        }

        /// <summary>
        /// Climbs from frame through parentFrame, multiplying each local matrix with its
        /// translation rescaled by the parent's vScale, and stops before parentFrame, which is left
        /// out. When frame equals parentFrame the result is identity. parentFrame must be an
        /// ancestor or null; otherwise the climb passes the root and reads a null frame.
        /// </summary>
        static public Matrix GetFrameCombineToAParentFrameMarix(FrameDerived frame, Microsoft.DirectX.Direct3D.Frame parentFrame, bool usingRenderingMatrix)
        {
            Matrix output = Matrix.Identity;
            if (frame != null)
            {
                while (frame != parentFrame)
                {
                    Matrix frameMatrix = frame.TransformMatrixPrev;

                    if (frame.parentFrame != null)
                    {
                        // usingRenderingMatrix chooses whether the translation comes from
                        // TransformMatrixPrev (true) or TransformationMatrix (false); rotation and
                        // scale always come from TransformMatrixPrev.
                        Vector3 vParent = Vector3.TransformCoordinate(new Vector3(0, 0, 0), (usingRenderingMatrix ? frame.TransformMatrixPrev : frame.TransformationMatrix) * Matrix.Scaling(frame.parentFrame.vScale));
                        frameMatrix.M41 = vParent.X;
                        frameMatrix.M42 = vParent.Y;
                        frameMatrix.M43 = vParent.Z;
                    }

                    output *= frameMatrix;

                    frame = (FrameDerived)frame.parentFrame;
                }
            }

            return output;
        }

        // method to get current TransformMatrixPrev from a combined matrix(calculated by applying current transform):
        static public Matrix GetFrameTransformMatrixPrevByKnownItsAndParentCombinedTransformation(FrameDerived frame, Matrix combinedTransformationMat, Matrix parentCombinedTransformationMat)
        {
            // 如果是根frame: 使得frame.TransformationMatrix仅有缩放比例变化，塑形的位置结果更依靠动作变化
            if (frame.parentFrame != null)
            {
                // fixed the scale impact on frame
                Matrix parentCombinedTransformationMatFinal = Matrix.Invert(Matrix.Scaling(frame.parentFrame.vScale)) * parentCombinedTransformationMat;

                // Solves the combined matrix for the local one: inverse of the frame's own scale,
                // times the combined matrix, times the inverse of the parent's combined matrix
                // with the parent's scale divided out first. The result can be stored as
                // TransformMatrixPrev so that later combined-matrix walks reproduce the given
                // combined matrix.
                Matrix result = Matrix.Invert(Matrix.Scaling(frame.vScale)) * combinedTransformationMat * Matrix.Invert(parentCombinedTransformationMatFinal);

                // get final position
                Vector3 pt = Vector3.TransformCoordinate(new Vector3(0, 0, 0), result);// perform the results position switching from parents to children骨头的目的在于执行动作而不改变骨头自身的长短
                // The translation is divided by the parent's scale, undoing the rescaling that
                // GetFrameCombineToAParentFrameMarix applies. For example, with parent vScale
                // (2,1,1) an offset of (4,0,0) is stored as (2,0,0).
                pt.TransformCoordinate(Matrix.Invert(Matrix.Scaling(frame.parentFrame.vScale)));//直接设定缩放比例
                result.M41 = pt.X;
                result.M42 = pt.Y;
                result.M43 = pt.Z;

                return result;
            }
            else
            {
                // For the root, the character's own matrix takes the parent's place, and the
                // frame's own scale is still divided out on the left.
                Matrix matrixPrev = Matrix.Invert(Matrix.Scaling(frame.vScale)) * combinedTransformationMat * Matrix.Invert(frame.character.Matrix);
                return matrixPrev;
            }
        }

        // method to find a train between 2 frames
        static public ArrayList FindFrameTrainBetweentTwoFrames(FrameDerived startFrame, FrameDerived endFrame)
        {
            // Returns the frames linking two frames, or an empty list if either is null. Equal
            // frames give that one frame, and when one contains the other the result runs from the
            // descendant up to the ancestor. Otherwise it lists the start frame and its ancestors
            // below the common ancestor, then the end frame up to the common ancestor. For
            // example, S under A and E under B, both under C, gives S, A, E, B, C. The frames must
            // share a character and an ancestor.
            ArrayList frames = new ArrayList();

            if (startFrame != null && endFrame != null)
            {
                if (startFrame == endFrame)
                {
                    frames.Add(startFrame);
                }
                else
                {
                    if (FrameDerived.Contains(startFrame, endFrame))
                    {
                        // End lies below start, so the list runs from end up to start.
                        frames = FrameDerived.FindDirectTrainedFrames(startFrame, endFrame);
                    }
                    else if (FrameDerived.Contains(endFrame, startFrame))
                    {
                        // Start lies below end, so the list runs from start up to end.
                        frames = FrameDerived.FindDirectTrainedFrames(endFrame, startFrame);
                    }
                    else
                    {
                        frames.Add(startFrame);

                        FrameDerived leadFrame = startFrame.parentFrame;
                        // Climbs from start's parent until it reaches the first ancestor that also
                        // contains end; that ancestor is added later by FindDirectTrainedFrames,
                        // not here.
                        while (true)
                        {
                            if (FrameDerived.Contains(leadFrame, endFrame))
                                break;

                            frames.Add(leadFrame);
                            leadFrame = leadFrame.parentFrame;
                        }
                        ArrayList frames2 = FrameDerived.FindDirectTrainedFrames(leadFrame, endFrame);
                        foreach (FrameDerived frame in frames2)
                        {
                            frames.Add(frame);
                        }
                    }

                }
            }

            return frames;
        }

        // method to find all the frame in the hierarchy above the start frame, include the bone frame and the virtual bone frame
        static public ArrayList FindDirectTrainedFrames(FrameDerived leadFrame, FrameDerived childFrame)
        {
            // Returns childFrame, its parent and so on up to and including leadFrame. leadFrame
            // must be a proper ancestor: when both are the same frame the walk starts at the
            // parent, never meets it, and runs past the root.
            ArrayList frames = new ArrayList();
            frames.Add(childFrame);
            FrameDerived frame = childFrame.parentFrame;
            while (true)
            {
                frames.Add(frame);
                if (frame == leadFrame)
                    break;
                frame = frame.parentFrame;
            }
            return frames;
        }

        // method to find all the parent frames
        static public ArrayList GetParentFrames(FrameDerived frame)
        {
            // Ancestors nearest first, ending with the root; the frame itself is left out, and a
            // null frame or the root gives an empty list.
            ArrayList parentFrames = new ArrayList();
            if (frame != null)
            {
                while (frame.parentFrame != null)
                {
                    parentFrames.Add(frame.parentFrame);
                    frame = frame.parentFrame;
                }
            }
            return parentFrames;
        }

        // method to find all the containing frames of a parent, include the bone frame and the virtual bone frame
        static public ArrayList GetContainingFrames(FrameDerived frame)
        {
            // Includes bone, virtual bone and other frames alike.
            return GetContainingFrames(frame, false);
        }
        /// <summary>
        /// All descendants of frame in pre-order, with a first child's subtree before later
        /// siblings, excluding frame itself. Starting at the first child keeps frame's own siblings
        /// out of the result.
        /// </summary>
        static public ArrayList GetContainingFrames(FrameDerived frame, bool boneFrameOnly)
        {
            ArrayList output = new ArrayList();

            if (frame != null && frame.FrameFirstChild != null)
                GetContainingFramesCascade((FrameDerived)frame.FrameFirstChild, output, boneFrameOnly);

            return output;
        }
        /// <summary>
        /// The recursion follows sibling chains as well as children, so its depth grows with
        /// sibling count as well as tree depth.
        /// </summary>
        static private void GetContainingFramesCascade(FrameDerived frame, ArrayList containingFrames, bool boneFrameOnly)
        {
            if (!boneFrameOnly || frame.isBoneFrame)
                containingFrames.Add(frame);

            if (frame.FrameFirstChild != null)
                GetContainingFramesCascade((FrameDerived)frame.FrameFirstChild, containingFrames, boneFrameOnly);
            if (frame.FrameSibling != null)
                GetContainingFramesCascade((FrameDerived)frame.FrameSibling, containingFrames, boneFrameOnly);
        }
        #endregion finding frame functions

        /// <summary>
        /// True when frame is parent itself or lies anywhere below it. Frames of different
        /// characters, or a null on either side, give false without a search.
        /// </summary>
        static public bool Contains(FrameDerived parent, FrameDerived frame)
        {
            if (parent != null && frame != null && parent.character == frame.character)
            {
                if (parent == frame)
                    return true;
                else if (parent.FrameFirstChild != null)
                {
                    // Starting at the first child instead of parent keeps parent's own siblings
                    // out of the search.
                    return ContainsCascade((FrameDerived)parent.FrameFirstChild, frame);
                }
            }

            return false;
        }

        /// <summary>
        /// Pre-order search over the subtree and the sibling chain from frameInHierarchy, stopping
        /// at the first match.
        /// </summary>
        static private bool ContainsCascade(FrameDerived frameInHierarchy, FrameDerived frame)
        {
            if (frameInHierarchy == frame)
                return true;

            if (frameInHierarchy.FrameFirstChild != null && ContainsCascade((FrameDerived)frameInHierarchy.FrameFirstChild, frame))
                return true;
            if (frameInHierarchy.FrameSibling != null && ContainsCascade((FrameDerived)frameInHierarchy.FrameSibling, frame))
                return true;

            return false;
        }

        //- method to find whether the frame is picked by the cursor:
        static public bool IsUnderCursor(FrameDerived frame, Vector3 projectPt, Vector3 projectDir)
        {
            // Moves the pick ray into the bone's local space so it can be tested against the local
            // boneCenterPt and picking triangles. Vector3 is a struct passed by value, so the
            // caller's point and direction stay unchanged.
            Matrix matInvert = Matrix.Invert(frame.CombinedTransformationMatrix);
            projectPt.TransformCoordinate(matInvert);
            projectDir.TransformNormal(matInvert);

            // The sphere test at 1.1 times the bone radius is cheap and rejects most misses before
            // the per-triangle work.
            if (!My3DUtil.IsProjectionLineGoesThroughObject(-1, frame.designPurposeProperies.boneCenterPt, frame.designPurposeProperies.boneRadius * 1.1f, projectPt, projectDir))		//先用一个简单的方法判断
                return false;

            // A negative dot product means the bone center lies behind the ray start, so a bone
            // behind the viewer is not picked.
            Vector3 projectDirReversed = frame.designPurposeProperies.boneCenterPt - projectPt;
            if (Vector3.Dot(projectDir, projectDirReversed) < 0f)
                return false;

            // Each triangle is tested with three planes through the ray origin and two of its
            // corners; the ray passes inside the triangle when it lies on the inner side of all
            // three. The first triangle hit returns true, and every slot of boneTriangles must be
            // non-null.
            for (int loop = 0; loop < frame.designPurposeProperies.boneTriangles.Length; loop++)
            {
                Vector3 normalUp = projectPt - frame.designPurposeProperies.boneTriangles[loop].vPt0;
                Vector3 normalDown = projectPt - frame.designPurposeProperies.boneTriangles[loop].vPt1;
                Vector3 normalAdj = projectPt - frame.designPurposeProperies.boneTriangles[loop].vPt2;
                // Right-handed bones swap the first and last corner, which reverses the winding
                // and flips the sign of every side normal built below.
                if (frame.isRightHanded)
                {
                    normalUp = projectPt - frame.designPurposeProperies.boneTriangles[loop].vPt2;
                    normalDown = projectPt - frame.designPurposeProperies.boneTriangles[loop].vPt1;
                    normalAdj = projectPt - frame.designPurposeProperies.boneTriangles[loop].vPt0;
                }

                Vector3 normalSideA = Vector3.Cross(normalUp, normalDown);
                Vector3 normalSideB = Vector3.Cross(normalDown, normalAdj);
                Vector3 normalSideC = Vector3.Cross(normalAdj, normalUp);

                // faceUp tells whether the ray origin is on the front side of the triangle's
                // plane; the sign tests below flip with it, so a triangle counts as hit from
                // either side.
                bool faceUp = Vector3.Dot(projectPt - frame.designPurposeProperies.boneTriangles[loop].vCenterPt, frame.designPurposeProperies.boneTriangles[loop].vNormal) > 0;

                if (faceUp)
                {
                    // From the front side, a positive dot product with any side normal means the
                    // ray passes outside that edge.
                    if (Vector3.Dot(projectDir, normalSideA) > 0 || Vector3.Dot(projectDir, normalSideB) > 0 || Vector3.Dot(projectDir, normalSideC) > 0)
                        continue;
                }
                else
                {
                    if (Vector3.Dot(projectDir, normalSideA) < 0 || Vector3.Dot(projectDir, normalSideB) < 0 || Vector3.Dot(projectDir, normalSideC) < 0)
                        continue;
                }
                // Reached only when all three sign tests pass, which means the ray crosses this
                // triangle.
                return true;

            }

            return false;

        }

        /// <summary>
        /// Chooses a bone's line color from a chain whose first matching flag wins: symmetry flags,
        /// then parent and scaling selection, bone and support selection, support bones, virtual
        /// bones, and finally the character's selection state. A series of overrides follows, each
        /// replacing the last. The line vertices are rewritten only when the final color differs
        /// from the cached boneLineColor.
        /// </summary>
        static public void SetLineColor(FrameDerived frame)
        {
            // Black is only a starting value; the final else of the chain always replaces it.
            System.Drawing.Color color = System.Drawing.Color.Black;

            //color of influecing bone
            if (frame.designPurposeProperies.isSymmetryLeft)
            {
                color = Character.boneSupportColor;			//this is the symmetry-counterpart color of the left color
            }
            else if (frame.designPurposeProperies.isSymmetryRight)
            {
                color = Character.boneCharacterSelectedColor;		//this is the symmetry-counterpart color of the right color
            }
            else if (frame.designPurposeProperies.isSymmetryCenter)
            {
                color = Character.boneSelectedForParentHighlightColor;		//this is the symmetry-counterpart color of the center color
            }
            else if (frame.designPurposeProperies.isSelectedForParentHighlight)
            {
                color = Character.boneSelectedForParentHighlightColor;		//this is the symmetry-counterpart color of the center color
            }
            else if (frame.designPurposeProperies.isSelectedForParent)
            {
                color = Character.boneSelectedForParentColor;
            }
            else if (frame.designPurposeProperies.isSelectedForScalingHighlight)
            {
                color = Character.boneSelectedForScalingHighlightColor;
            }
            else if (frame.designPurposeProperies.isSelectedForScaling)
            {
                color = Character.boneSelectedForScalingColor;
            }
            else if ((frame.designPurposeProperies.isBoneSelected || frame.designPurposeProperies.isParentBoneSelected) && frame.designPurposeProperies.isSupportBone)
            {
                color = Character.boneSelectedAndSupportColor;							//pin frame or parent of pin frame color
            }
            else if (frame.designPurposeProperies.isBoneSelected)
            {
                color = Character.boneSelectedColor;								//pin frame or parent of pin frame color
            }
            else if (frame.designPurposeProperies.isParentBoneSelected)
            {
                color = Character.boneParentSelectedColor;							//pin frame or parent of pin frame color
            }
            else if (frame.designPurposeProperies.isSupportBone && frame.character.isSelectedForAnimationDesign)
            {
                color = Character.boneSupportColor;
            }
            else if (frame.designPurposeProperies.isSupportBone && !frame.character.isSelectedForAnimationDesign)
            {
                color = Character.boneSupportColorDark;
            }
            else if (frame.isVirtualBoneFrame && frame.character.isSelectedForAnimationDesign)
            {
                color = Character.boneVirtualColorSelected;						// 虚拟骨头颜色   virtual bone's color, this color must be not used
            }
            else if (frame.isVirtualBoneFrame && !frame.character.isSelectedForAnimationDesign)
            {
                color = Character.boneVirtualColorUnselected;						// virtual bone's color, this color must be not used
            }
            else if (frame.character.isSelectedForAnimationDesign)
            {
                color = Character.boneCharacterSelectedColor;
            }
            else
            {
                color = Character.boneCharacterUnSelectedColor;
            }

            // A pinned bone, or one being picked as the pin, is mixed with the pinned color at a
            // factor of 0.5 on top of the chain's choice.
            if (frame == frame.character.pinnedFrame || frame.designPurposeProperies.isSelectingForpinFrame)
            {
                color = ColorOperator.Lerp(color, Character.pinnedFrameColor, 0.5f);
            }

            //color of influenced bone
            if (frame.designPurposeProperies.skinningSelected || frame.designPurposeProperies.selected)
            {
                // The selected override applies only while the character is in animation design,
                // shows bone selection, and is not in skin symmetry setting.
                if (frame.character.isSelectedForAnimationDesign && frame.character.canShowBoneSelection && !frame.character.isInSkinSymmetrySetting)
                {
                    color = Character.boneSelectedForScalingColor;
                }
            }

            // Later overrides replace earlier ones: skin selection beats the selected color, a
            // symmetry branch beats both, and the swing-spin flags beat everything, the highlight
            // coming last.
            if (frame.designPurposeProperies.skinningSelected && !frame.character.isInSkinSymmetrySetting)
            {
                color = Character.boneSkinSelectedColor;
            }

            if (frame.designPurposeProperies.inSymmetryBranch)
            {
                color = Character.boneSelectedForScalingHighlightColor;
            }

            if (frame.designPurposeProperies.isBoneInSwingSpinStyleSeting)
            {
                color = System.Drawing.Color.Black;
            }
            if (frame.designPurposeProperies.isBoneInSwingSpinStyleSetingHighlight)
                color = System.Drawing.Color.White;

            // System.Drawing.Color equality also compares name state, so a named color and an
            // unnamed one with the same ARGB value can count as different and trigger a rewrite.
            if (frame.designPurposeProperies.boneLineColor != color)
            {
                frame.designPurposeProperies.boneLineColor = color;
                // All 24 line vertices get the same color, so the whole bone is drawn in one
                // color.
                for (int loop = 0; loop < frame.designPurposeProperies.boneVertsLine.Length; loop++)
                {
                    frame.designPurposeProperies.boneVertsLine[loop].Color = color.ToArgb(); ;
                }
            }

        }


        /// <summary>
        /// A shorter variant of the chain. It ignores the symmetry flags, gives every support bone
        /// the support color whatever the design selection, and checks the character's selection
        /// before virtual bones, so a virtual bone of a selected character takes the character
        /// color. It has no skin or symmetry-branch overrides, and it ends with a modeling override
        /// for bones selected for scaling.
        /// </summary>
        static public void SetLineColor_1(FrameDerived frame)
        {
            System.Drawing.Color color = System.Drawing.Color.Black;

            //color of influecing bone
            if (frame.designPurposeProperies.isSelectedForParentHighlight)
            {
                color = Character.boneSelectedForParentHighlightColor;		//this is the symmetry-counterpart color of the center color
            }
            else if (frame.designPurposeProperies.isSelectedForParent)
            {
                color = Character.boneSelectedForParentColor;
            }
            else if (frame.designPurposeProperies.isSelectedForScalingHighlight)
            {
                color = Character.boneSelectedForScalingHighlightColor;
            }
            else if (frame.designPurposeProperies.isSelectedForScaling)
            {
                color = Character.boneSelectedForScalingColor;
            }
            else if ((frame.designPurposeProperies.isBoneSelected || frame.designPurposeProperies.isParentBoneSelected) && frame.designPurposeProperies.isSupportBone)
            {
                color = Character.boneSelectedAndSupportColor;							//pin frame or parent of pin frame color
            }
            else if (frame.designPurposeProperies.isBoneSelected)
            {
                color = Character.boneSelectedColor;								//pin frame or parent of pin frame color
            }
            else if (frame.designPurposeProperies.isParentBoneSelected)
            {
                color = Character.boneParentSelectedColor;							//pin frame or parent of pin frame color
            }
            else if (frame.designPurposeProperies.isSupportBone)
            {
                color = Character.boneSupportColor;
            }
            else if (frame.character.isSelectedForAnimationDesign)
            {
                color = Character.boneCharacterSelectedColor;
            }
            else if (frame.isVirtualBoneFrame)
            {
                color = Character.boneVirtualColorSelected;						// 虚拟骨头颜色
            }
            else
            {
                color = Character.boneCharacterUnSelectedColor;
            }

            if (frame == frame.character.pinnedFrame || frame.designPurposeProperies.isSelectingForpinFrame)
            {
                color = ColorOperator.Lerp(color, Character.pinnedFrameColor, 0.5f);
            }

            //color of influenced bone

            if (frame.designPurposeProperies.isBoneInSwingSpinStyleSeting)
            {
                color = System.Drawing.Color.Black;
            }
            if (frame.designPurposeProperies.isBoneInSwingSpinStyleSetingHighlight)
                color = System.Drawing.Color.White;

            // Applied after the swing-spin overrides, so in modeling mode a bone selected for
            // scaling keeps the scaling color even during swing-spin setting.
            if (frame.character.isInModeling && frame.designPurposeProperies.isSelectedForScaling)
            {
                color = Character.boneSelectedForScalingColor;
            }

            // The same cache check as in SetLineColor skips the vertex rewrite when the color is
            // unchanged.
            if (frame.designPurposeProperies.boneLineColor != color)
            {
                frame.designPurposeProperies.boneLineColor = color;
                for (int loop = 0; loop < frame.designPurposeProperies.boneVertsLine.Length; loop++)
                {
                    frame.designPurposeProperies.boneVertsLine[loop].Color = color.ToArgb(); ;
                }
            }

        }


        /// <summary>
        /// 建立尾部连接
        /// </summary>
        /// <param name="childFrame"></param>
        /// <param name="frame"></param>
        /// <returns></returns>
        static public bool CreateTailingConnection(FrameDerived childFrame, FrameDerived frame, bool updatingBoneData)
        {
            // firstly we need the amount of rotation around the x axis, ie . the vX and calulate the rotationAroundXaxisAngle
            Vector3 vClosestPointOnXAxisBasedOnParent = new Vector3(1, 0, 0);            // vectors that use parent coords
            // The child's offset from the frame's origin, read from the translation row of the
            // child's TransformationMatrix, is the direction the frame's X axis is turned toward.
            Vector3 vEndPointAndTheMatrixOrigin = new Vector3(childFrame.TransformationMatrix.M41, childFrame.TransformationMatrix.M42, childFrame.TransformationMatrix.M43);      // 骨头延伸的方向不是根据骨头矩阵的第一行viLocal1，他并不包含骨头的锚点
            // The cross product is perpendicular to both the current X axis and the child offset,
            // so a rotation about it by the angle between them turns X onto the offset.
            Vector3 normal = Vector3.Cross(vClosestPointOnXAxisBasedOnParent, vEndPointAndTheMatrixOrigin);
            normal.Normalize();

            // A length near 1 after normalizing means the cross product was not zero. When the
            // child lies on the X axis or at the origin there is no unit axis, and the method
            // returns false with nothing changed. For example, an offset of (0,2,0) gives axis
            // (0,0,1) and a 90-degree turn.
            if (Math.Abs(1 - normal.Length()) < 0.1f)
            {
                float anglex2 = My3DUtil.GetAngleBetweenTwoVectors(vClosestPointOnXAxisBasedOnParent, vEndPointAndTheMatrixOrigin, normal);
                Matrix frameNewRotationMat = Matrix.RotationAxis(normal, anglex2);

                // rotate the bone
                frame.TransformMatrixPrev = My3DUtil.GetRotatedMatrix(frame.TransformMatrixPrev, normal, true, anglex2); //抵消骨头起点部分的偏移(尽量保证塑形的骨骼的初始位置是不变的)
                frame.TransformMatrixPrev = My3DUtil.RegulateMatrix(frame.TransformMatrixPrev);
                // Both matrices get the same value, so the rendering matrix and the base matrix
                // agree after the turn.
                frame.TransformationMatrix = frame.TransformMatrixPrev;

                FrameDerived[] chilrenBoneFrames = FrameDerived.FindDirectChildBoneFrames(frame, false);
                foreach (FrameDerived childFrame_ in chilrenBoneFrames)
                {
                    // Each direct child, bone or not, gets the inverse of the same rotation
                    // appended to its local matrix, offsetting the turn applied to the frame;
                    // grandchildren are not touched.
                    childFrame_.TransformMatrixPrev = childFrame_.TransformMatrixPrev * Matrix.Invert(frameNewRotationMat);
                    childFrame_.TransformationMatrix = childFrame_.TransformMatrixPrev;
                }

                // With updatingBoneData false, the character's drawing data is left as it was.
                if (updatingBoneData)
                    frame.character.SetupAnimationDrawingData();           // refresh the blending matrix - these blending matrix are altered in bone scaling mode this vital structres are in the asset class

                // True means the frame and its direct children were rotated.
                return true;

            }

            return false;
        }

        //----------------------------------------------------------------------
        //
        public static void BuildDefaultEnvelope(FrameDerived frame)
        {
            // Replaces any existing envelope with a capsule-like default sized from the bone. For
            // example, width 1 and length 4 give inner radius 0.375 and outer 1.5, a tween of
            // 1.125, and an inset of min(0.375 + 0.28125, 1) = 0.65625. The envelope then starts
            // 0.65625 along X and spans 4 - 1.3125 = 2.6875, with equal radii at both ends.
            // designPurposeProperies must be non-null.
            frame.designPurposeProperies.skinEnvelope = new SkinEnvelope();

            float boneLength = frame.designPurposeProperies.boneLengthLocal;
            float boneWidthLocal = frame.designPurposeProperies.boneWidthLocal;
            float iA = 0.75f * boneWidthLocal / 2.0f;
            float oA = 3.0f * boneWidthLocal / 2.0f;
            float tween = oA - iA;
            // The inset is capped at a quarter of the bone, so on a short bone the envelope still
            // spans at least half the bone's length.
            float length = Math.Min(iA + tween / 4.0f, boneLength / 4.0f);
            Matrix xf = Matrix.Translation(length, 0.0f, 0.0f);

            frame.designPurposeProperies.skinEnvelope.isDefault = true;
            frame.designPurposeProperies.skinEnvelope.matrix = xf;
            // With the quarter cap the span is at least half the bone, so the clamp at zero
            // matters only for a negative boneLengthLocal.
            frame.designPurposeProperies.skinEnvelope.length = Math.Max(0.0f, boneLength - 2f * length);

            frame.designPurposeProperies.skinEnvelope.r1Inner = iA;
            frame.designPurposeProperies.skinEnvelope.r1Outer = oA;

            frame.designPurposeProperies.skinEnvelope.r2Inner = iA;
            frame.designPurposeProperies.skinEnvelope.r2Outer = oA;

            // The vertices are rebuilt right away, so the drawn envelope matches the new
            // parameters.
            PopulateEnvelopeRenderData(frame);
        }





        //----------------------------------------------------------------------
        //
        public static void PopulateEnvelopeRenderData(FrameDerived frame)
        {
            // Fills all twelve envelope vertex arrays from skinEnvelope in the envelope's own
            // space, with X along the bone: ring 1 at x = 0 and ring 2 at x = length. It does
            // nothing when the design data or the envelope is null, and the envelope's matrix is
            // not applied here.
            if (frame.designPurposeProperies != null && frame.designPurposeProperies.skinEnvelope != null)
            {
                int pointsInLoop = frame.designPurposeProperies.envelopeVertsInnerRing1.Length;

                // Dividing by count minus one puts the last point at 2π, repeating the first and
                // closing the loop: 33 points give 32 steps of π/16 each.
                float radsPerPoint = 2.0f * (float)Math.PI / (pointsInLoop - 1);

                for (int loop = 0; loop < pointsInLoop; loop++)
                {
                    float rads = radsPerPoint * (float)loop;
                    // Rings lie in the YZ plane, a circle of the given radius around the X axis.
                    frame.designPurposeProperies.envelopeVertsInnerRing1[loop].SetPosition(new Vector3(0.0f, frame.designPurposeProperies.skinEnvelope.r1Inner * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r1Inner * (float)Math.Sin(rads)));
                    frame.designPurposeProperies.envelopeVertsInnerRing1[loop].Color = FrameDerived.envelopeInnerColor;

                    frame.designPurposeProperies.envelopeVertsInnerRing2[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, frame.designPurposeProperies.skinEnvelope.r2Inner * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r2Inner * (float)Math.Sin(rads)));
                    frame.designPurposeProperies.envelopeVertsInnerRing2[loop].Color = FrameDerived.envelopeInnerColor;

                    frame.designPurposeProperies.envelopeVertsOuterRing1[loop].SetPosition(new Vector3(0.0f, frame.designPurposeProperies.skinEnvelope.r1Outer * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r1Outer * (float)Math.Sin(rads)));
                    frame.designPurposeProperies.envelopeVertsOuterRing1[loop].Color = FrameDerived.envelopeOuterColor;

                    frame.designPurposeProperies.envelopeVertsOuterRing2[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, frame.designPurposeProperies.skinEnvelope.r2Outer * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r2Outer * (float)Math.Sin(rads)));
                    frame.designPurposeProperies.envelopeVertsOuterRing2[loop].Color = FrameDerived.envelopeOuterColor;


                }

                // The 35 slots are 33 plus 2: slots 0 to 16 form the half circle at ring 1, slots
                // 17 to 33 the half circle at ring 2, and slot 34 repeats slot 0 to close the
                // outline.
                for (int loop = 0; loop < pointsInLoop + 2; loop++)
                {
                    if (loop == pointsInLoop + 1)//最后一对数值(Envelope)的长度
                    {
                        // one more cycle
                        frame.designPurposeProperies.envelopeVertsInnerXY[loop].SetPosition(frame.designPurposeProperies.envelopeVertsInnerXY[0].GetPosition());
                        frame.designPurposeProperies.envelopeVertsInnerXZ[loop].SetPosition(frame.designPurposeProperies.envelopeVertsInnerXZ[0].GetPosition());

                        frame.designPurposeProperies.envelopeVertsOuterXY[loop].SetPosition(frame.designPurposeProperies.envelopeVertsOuterXY[0].GetPosition());
                        frame.designPurposeProperies.envelopeVertsOuterXZ[loop].SetPosition(frame.designPurposeProperies.envelopeVertsOuterXZ[0].GetPosition());

                    }
                    else if (loop <= (pointsInLoop - 1) / 2)
                    {
                        // first arc
                        float rads = (float)Math.PI / 2.0f + radsPerPoint * loop;
                        // The first arc runs from π/2 to 3π/2 around ring 1's center, the half
                        // facing away from the bone. For example, slot 8 sits at angle π, at (-r1,
                        // 0).
                        frame.designPurposeProperies.envelopeVertsInnerXY[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.r1Inner * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r1Inner * (float)Math.Sin(rads), 0.0f));
                        frame.designPurposeProperies.envelopeVertsInnerXZ[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.r1Inner * (float)Math.Cos(rads), 0.0f, frame.designPurposeProperies.skinEnvelope.r1Inner * (float)Math.Sin(rads)));

                        frame.designPurposeProperies.envelopeVertsOuterXY[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.r1Outer * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r1Outer * (float)Math.Sin(rads), 0.0f));
                        frame.designPurposeProperies.envelopeVertsOuterXZ[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.r1Outer * (float)Math.Cos(rads), 0.0f, frame.designPurposeProperies.skinEnvelope.r1Outer * (float)Math.Sin(rads)));
                    }
                    else
                    {
                        // second arc
                        float rads = (float)Math.PI / 2.0f + radsPerPoint * (loop - 1);
                        // The second arc runs from 3π/2 to 5π/2 around (length, 0). Using loop - 1
                        // gives slot 17 the same angle as slot 16, so the arcs join by a straight
                        // bottom edge, and slots 33 and 34 join them along the top.
                        frame.designPurposeProperies.envelopeVertsInnerXY[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length + frame.designPurposeProperies.skinEnvelope.r2Inner * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r2Inner * (float)Math.Sin(rads), 0.0f));
                        frame.designPurposeProperies.envelopeVertsInnerXZ[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length + frame.designPurposeProperies.skinEnvelope.r2Inner * (float)Math.Cos(rads), 0.0f, frame.designPurposeProperies.skinEnvelope.r2Inner * (float)Math.Sin(rads)));

                        frame.designPurposeProperies.envelopeVertsOuterXY[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length + frame.designPurposeProperies.skinEnvelope.r2Outer * (float)Math.Cos(rads), frame.designPurposeProperies.skinEnvelope.r2Outer * (float)Math.Sin(rads), 0.0f));
                        frame.designPurposeProperies.envelopeVertsOuterXZ[loop].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length + frame.designPurposeProperies.skinEnvelope.r2Outer * (float)Math.Cos(rads), 0.0f, frame.designPurposeProperies.skinEnvelope.r2Outer * (float)Math.Sin(rads)));

                    }

                    // The color is set for every slot, the closing one included.
                    frame.designPurposeProperies.envelopeVertsInnerXY[loop].Color = FrameDerived.envelopeInnerColor;
                    frame.designPurposeProperies.envelopeVertsInnerXZ[loop].Color = FrameDerived.envelopeInnerColor;

                    frame.designPurposeProperies.envelopeVertsOuterXY[loop].Color = FrameDerived.envelopeOuterColor;
                    frame.designPurposeProperies.envelopeVertsOuterXZ[loop].Color = FrameDerived.envelopeOuterColor;

                }

                // Five points trace the four-sided outline joining the top and bottom of both
                // rings in the XY plane; the fifth repeats the first to close it.
                frame.designPurposeProperies.envelopeVertsInnerXYC[0].SetPosition(new Vector3(0.0f, frame.designPurposeProperies.skinEnvelope.r1Inner, 0.0f));
                frame.designPurposeProperies.envelopeVertsInnerXYC[1].SetPosition(new Vector3(0.0f, -frame.designPurposeProperies.skinEnvelope.r1Inner, 0.0f));
                frame.designPurposeProperies.envelopeVertsInnerXYC[2].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, -frame.designPurposeProperies.skinEnvelope.r2Inner, 0.0f));
                frame.designPurposeProperies.envelopeVertsInnerXYC[3].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, frame.designPurposeProperies.skinEnvelope.r2Inner, 0.0f));
                frame.designPurposeProperies.envelopeVertsInnerXYC[4].SetPosition(new Vector3(0.0f, frame.designPurposeProperies.skinEnvelope.r1Inner, 0.0f));
                frame.designPurposeProperies.envelopeVertsInnerXYC[0].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXYC[1].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXYC[2].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXYC[3].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXYC[4].Color = FrameDerived.envelopeInnerColor;

                // The same outline in the XZ plane, using the Z offsets instead of Y.
                frame.designPurposeProperies.envelopeVertsInnerXZC[0].SetPosition(new Vector3(0.0f, 0.0f, frame.designPurposeProperies.skinEnvelope.r1Inner));
                frame.designPurposeProperies.envelopeVertsInnerXZC[1].SetPosition(new Vector3(0.0f, 0.0f, -frame.designPurposeProperies.skinEnvelope.r1Inner));
                frame.designPurposeProperies.envelopeVertsInnerXZC[2].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, 0.0f, -frame.designPurposeProperies.skinEnvelope.r2Inner));
                frame.designPurposeProperies.envelopeVertsInnerXZC[3].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, 0.0f, frame.designPurposeProperies.skinEnvelope.r2Inner));
                frame.designPurposeProperies.envelopeVertsInnerXZC[4].SetPosition(new Vector3(0.0f, 0.0f, frame.designPurposeProperies.skinEnvelope.r1Inner));
                frame.designPurposeProperies.envelopeVertsInnerXZC[0].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXZC[1].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXZC[2].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXZC[3].Color = FrameDerived.envelopeInnerColor;
                frame.designPurposeProperies.envelopeVertsInnerXZC[4].Color = FrameDerived.envelopeInnerColor;

                // The outer outlines repeat the inner ones with the outer radii and the outer
                // color.
                frame.designPurposeProperies.envelopeVertsOuterXYC[0].SetPosition(new Vector3(0.0f, frame.designPurposeProperies.skinEnvelope.r1Outer, 0.0f));
                frame.designPurposeProperies.envelopeVertsOuterXYC[1].SetPosition(new Vector3(0.0f, -frame.designPurposeProperies.skinEnvelope.r1Outer, 0.0f));
                frame.designPurposeProperies.envelopeVertsOuterXYC[2].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, -frame.designPurposeProperies.skinEnvelope.r2Outer, 0.0f));
                frame.designPurposeProperies.envelopeVertsOuterXYC[3].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, frame.designPurposeProperies.skinEnvelope.r2Outer, 0.0f));
                frame.designPurposeProperies.envelopeVertsOuterXYC[4].SetPosition(new Vector3(0.0f, frame.designPurposeProperies.skinEnvelope.r1Outer, 0.0f));
                frame.designPurposeProperies.envelopeVertsOuterXYC[0].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXYC[1].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXYC[2].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXYC[3].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXYC[4].Color = FrameDerived.envelopeOuterColor;

                frame.designPurposeProperies.envelopeVertsOuterXZC[0].SetPosition(new Vector3(0.0f, 0.0f, frame.designPurposeProperies.skinEnvelope.r1Outer));
                frame.designPurposeProperies.envelopeVertsOuterXZC[1].SetPosition(new Vector3(0.0f, 0.0f, -frame.designPurposeProperies.skinEnvelope.r1Outer));
                frame.designPurposeProperies.envelopeVertsOuterXZC[2].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, 0.0f, -frame.designPurposeProperies.skinEnvelope.r2Outer));
                frame.designPurposeProperies.envelopeVertsOuterXZC[3].SetPosition(new Vector3(frame.designPurposeProperies.skinEnvelope.length, 0.0f, frame.designPurposeProperies.skinEnvelope.r2Outer));
                frame.designPurposeProperies.envelopeVertsOuterXZC[4].SetPosition(new Vector3(0.0f, 0.0f, frame.designPurposeProperies.skinEnvelope.r1Outer));
                frame.designPurposeProperies.envelopeVertsOuterXZC[0].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXZC[1].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXZC[2].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXZC[3].Color = FrameDerived.envelopeOuterColor;
                frame.designPurposeProperies.envelopeVertsOuterXZC[4].Color = FrameDerived.envelopeOuterColor;

            }
        }

    }
}
