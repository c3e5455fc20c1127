/*
 * Defines the keyframe steps and step containers behind a bone action. Each container keeps its
 * steps sorted by time reading and finds the current step as the last one whose time is at or
 * before the query. The next and previous steps are its neighbours in the list. `BaseStep` carries
 * the easing values that every `Clone` override copies. The parameterless `Clone` overloads keep
 * frame references, while the overloads that take a container or character look frames up again by
 * `Name` in the target character. For effects, `EffectObject.Update` picks the current step and
 * stores it, and `GlowEffectStep.Update` interpolates toward the next step and passes the result
 * to `SetGlow`. `GlowEffect.Render` depends on the stored step, so `Update` has to run before
 * `Render`.
 */
using System;
using Microsoft.DirectX;
using System.Drawing;

namespace LanlaNor
{
    /// <summary>
    /// Adds easing settings to `BasicStep`: four per-step `soft*` values seeded from the
    /// `Tf`/`Tfm`/`Tr`/`Trm` constants, plus four start/finish flags. The subclasses copy all eight
    /// in their `Clone` overrides, so a copied key eases the same way as its source.
    /// </summary>
    public class BaseStep : BasicStep
    {
        /// <summary>
        /// Seeds the per-step soft values from the class constants, so each step can later be tuned
        /// alone without changing the shared defaults.
        /// </summary>
        public BaseStep()
        {
            softTf = Tf;
            softTfm = Tfm;
            softTr = Tr;
            softTrm = Trm;
        }
        /// <summary>
        /// Same seeding as the parameterless constructor, and also places the step at the given
        /// time reading.
        /// </summary>
        public BaseStep(int timeScaleReading)
        {
            softTf = Tf;
            softTfm = Tfm;
            softTr = Tr;
            softTrm = Trm;

            this.timeScaleReading = timeScaleReading;
        }

        /// <summary>
        /// Fills a step the caller has already created instead of making one, so the caller picks
        /// the concrete type. `parent` is copied as a reference, so the copy belongs to the same
        /// container until someone reassigns it.
        /// </summary>
        protected BaseStep Clone(BaseStep step)
        {
            step.parent = parent;
            step.timeScaleReading = timeScaleReading;
            step.softingStart = softingStart;
            step.softingFinish = softingFinish;
            step.smothStart = smothStart;
            step.smothFinish = smothFinish;
            step.softTf = softTf;
            step.softTfm = softTfm;
            step.softTr = softTr;
            step.softTrm = softTrm;
            return step;
        }

        /// <summary>
        /// Defaults for the `soft*` fields. Being const, they never change; only the per-instance
        /// copies can be edited.
        /// </summary>
        public const float Tf = 0.47f;
        public const float Tfm = 0.44f;
        public const float Tr = 0.47f;
        public const float Trm = 0.44f;
        public float softTf;
        public float softTfm;
        public float softTr;
        public float softTrm;
        /// <summary>
        /// By default softing is off and smoothing is on at both ends of the step.
        /// </summary>
        public bool softingStart = false;
        public bool softingFinish = false;
        public bool smothStart = true;
        public bool smothFinish = true;
    }

    public partial class BoneActionStep : BaseStep
    {
        public FrameDerived frameAttachTo;

        public float bodyScale = 1;

        /// <summary>
        /// `Static` is an alias with the same underlying value as `Stand`, so no comparison or
        /// switch can tell the two apart. `StandardBind` takes the next value after `Stand`.
        /// </summary>
        public enum Style
        {
            PivotBind,
            SurfaceBind,
            InAir,
            ConstraintFree,
            Stand,
            Static = Stand,
            StandardBind,
            Fix,
            SingleEnd
        }

        public Style style = Style.ConstraintFree;

        public bool visible = true;

        public string attachCharacterName;
        public string attachFrameName;
        public ReferenceMatrix attachFrameCombinedMatrix; // 這個是外掛的Frame的最終Matrix
        /// <summary>
        /// Like the two matrices around it, `Clone` wraps this in a new `ReferenceMatrix`, so
        /// editing the copy's matrix leaves the source untouched.
        /// </summary>
        public ReferenceMatrix attachFrameCombinedMatrixStaticFixed;
        public ReferenceMatrix attachFrameCombinedToBaseMatrix; // 這個是外掛的Frame的最終Combine To Base Matrix
        public bool canInheritParentScale;

        /// <summary>
        /// `Clone()` copies this into a new array that holds the same frame objects.
        /// `Clone(parent)` instead replaces each entry with the frame of the same name from the new
        /// character.
        /// </summary>
        public FrameDerived[] attachingToCurveFrames;

        public float curveAttachingPos;
        public float curveAttachingPosLeadFrameCurrentStep;
        public float curveAttachingPosLeadFramePrevStep;
        public float curveAttachingWeight = 1.0f;

        public string stringConstraintStartFrameName;
        public string stringConstraintEndFrameName;
        public FrameDerived[] stringConstraintFrames;
        public float baseMatrixHeightSave;

        /// <summary>
        /// Its translation row (`M41`..`M43`) is what both `Position` and `PositionStatic` read and
        /// write. Both properties act on this one field, so setting either one changes what the
        /// other returns.
        /// </summary>
        public Matrix baseMatrixStatic = Matrix.Identity;
        public Matrix baseMatrixStaticFixed = Matrix.Identity;
        /// <summary>
        /// Write-only property with no getter, so reads must go to the field directly.
        /// </summary>
        public Matrix BaseMatrixStatic
        {
            set
            {
                baseMatrixStatic = value;
            }
        }
        /// <summary>
        /// Example: setting (1,2,3) writes `M41`=1, `M42`=2 and `M43`=3 and leaves the rotation and
        /// scale part alone. Because `Matrix` is a struct held in a field, the assignment changes
        /// this step's own matrix in place.
        /// </summary>
        public Microsoft.DirectX.Vector3 Position
        {
            get
            {
                return new Microsoft.DirectX.Vector3(baseMatrixStatic.M41, baseMatrixStatic.M42, baseMatrixStatic.M43);
            }
            set
            {
                baseMatrixStatic.M41 = value.X;
                baseMatrixStatic.M42 = value.Y;
                baseMatrixStatic.M43 = value.Z;
            }
        }
        /// <summary>
        /// Behaves exactly like `Position`. It maps to `baseMatrixStatic`, not to
        /// `baseMatrixStaticFixed`.
        /// </summary>
        public Microsoft.DirectX.Vector3 PositionStatic
        {
            get
            {
                return new Microsoft.DirectX.Vector3(baseMatrixStatic.M41, baseMatrixStatic.M42, baseMatrixStatic.M43);
            }
            set
            {
                baseMatrixStatic.M41 = value.X;
                baseMatrixStatic.M42 = value.Y;
                baseMatrixStatic.M43 = value.Z;
            }
        }

        public bool canChangeStepInAir = true;
        public bool canBindToGroundNormal = false;
        public Vector3 speedH;
        public Vector3 speedHStaticFixed;
        public Vector3 speedV;
        public float gravity;

        /// <summary>
        /// `Clone()` copies these references as they are. `Clone(parent)` resolves each non-null
        /// one by `Name` in the new character and leaves null ones null.
        /// </summary>
        public FrameDerived firstBindingStartFrame;
        public FrameDerived secondBindingStartFrame;
        public FrameDerived thirdBindingStartFrame;
        public bool bindingChanged;

        public float explosionSize = 0;
        public float explosionGravity;
        public bool isSwirling = true;

        public float bladeCurvRate;
        public float bladeSpreadRate;
        public float bladeSwingAngle;
        public float bladeBlurAllRate;
        public float bladeBlurWidthRate;
        public float bladeBlurRadiusRate;
        public float bladeEdgeBlurRate = 1.0f;

        public BoneActionStep()
        {
        }

        /// <summary>
        /// Plain pairing of a frame with its action settings, with no behaviour of its own.
        /// </summary>
        public class FrameAndActionSetting
        {
            public FrameAndActionSetting()
            {
            }

            public FrameDerived frame;
            public BoneActionSettings actionSetting;
        }

        /// <summary>
        /// Copies the base easing fields and every listed field into a new step. The frame arrays
        /// become new arrays holding the same frame objects, and `ReferenceMatrix` values get new
        /// wrappers. The name strings and `baseMatrixHeightSave` are not copied and keep their
        /// defaults in the copy.
        /// </summary>
        public override BasicStep Clone()
        {
            BoneActionStep at = new BoneActionStep();

            at.parent = parent;
            at.softingStart = this.softingStart;
            at.softingFinish = this.softingFinish;
            at.smothStart = this.smothStart;
            at.smothFinish = this.smothFinish;
            at.softTf = softTf;
            at.softTfm = softTfm;
            at.softTr = softTr;
            at.softTrm = softTrm;
            at.bodyScale = bodyScale;
            at.style = style;
            at.visible = visible;

            at.frameAttachTo = frameAttachTo;
            // A null source stays null; otherwise the copy gets a new wrapper around the same
            // matrix value.
            at.attachFrameCombinedMatrix = attachFrameCombinedMatrix == null ? null : new ReferenceMatrix(attachFrameCombinedMatrix.matrix);
            at.attachFrameCombinedMatrixStaticFixed = attachFrameCombinedMatrixStaticFixed == null ? null : new ReferenceMatrix(attachFrameCombinedMatrixStaticFixed.matrix);
            at.attachFrameCombinedToBaseMatrix = attachFrameCombinedToBaseMatrix == null ? null : new ReferenceMatrix(attachFrameCombinedToBaseMatrix.matrix);
            at.canInheritParentScale = canInheritParentScale;

            // Because of the `Length > 0` test, an empty source array leaves the copy's field null
            // rather than giving it an empty array.
            if (attachingToCurveFrames != null && attachingToCurveFrames.Length > 0)
            {
                at.attachingToCurveFrames = new FrameDerived[attachingToCurveFrames.Length];
                for (int i = 0, c = attachingToCurveFrames.Length; i < c; i++)
                {
                    at.attachingToCurveFrames[i] = attachingToCurveFrames[i];
                }
            }
            at.curveAttachingPos = curveAttachingPos;
            at.curveAttachingPosLeadFrameCurrentStep = curveAttachingPosLeadFrameCurrentStep;
            at.curveAttachingPosLeadFramePrevStep = curveAttachingPosLeadFramePrevStep;
            at.curveAttachingWeight = curveAttachingWeight;
            if (stringConstraintFrames != null && stringConstraintFrames.Length > 0)
            {
                at.stringConstraintFrames = new FrameDerived[stringConstraintFrames.Length];
                for (int i = 0, c = stringConstraintFrames.Length; i < c; i++)
                {
                    at.stringConstraintFrames[i] = stringConstraintFrames[i];
                }
            }

            // `Matrix` and `Vector3` are structs, so these assignments copy values and the copy
            // can be moved without affecting the source.
            at.baseMatrixStatic = this.baseMatrixStatic;
            at.baseMatrixStaticFixed = baseMatrixStaticFixed;
            at.timeScaleReading = this.timeScaleReading;
            at.canChangeStepInAir = canChangeStepInAir;
            at.canBindToGroundNormal = canBindToGroundNormal;
            at.speedHStaticFixed = speedHStaticFixed;
            at.speedH = speedH;
            at.speedV = speedV;
            at.gravity = gravity;

            at.firstBindingStartFrame = firstBindingStartFrame;
            at.secondBindingStartFrame = secondBindingStartFrame;
            at.thirdBindingStartFrame = thirdBindingStartFrame;
            at.bindingChanged = bindingChanged;

            at.explosionSize = explosionSize;
            at.isSwirling = isSwirling;
            at.explosionGravity = explosionGravity;

            at.bladeCurvRate = bladeCurvRate;
            at.bladeSpreadRate = bladeSpreadRate;
            at.bladeSwingAngle = bladeSwingAngle;
            at.bladeBlurAllRate = bladeBlurAllRate;
            at.bladeBlurWidthRate = bladeBlurWidthRate;
            at.bladeBlurRadiusRate = bladeBlurRadiusRate;
            at.bladeEdgeBlurRate = bladeEdgeBlurRate;

            return at;
        }

        /// <summary>
        /// Makes a full copy, then moves it to the new time. The source keeps its own time reading.
        /// </summary>
        public override BasicStep Clone(int timeScaleReading)
        {
            BoneActionStep at = (BoneActionStep)Clone();
            at.timeScaleReading = timeScaleReading;

            return at;
        }

        /// <summary>
        /// Moves a copy into another container, which must be a `PositionAction`; any other type
        /// makes the cast throw. The binding and curve frames are looked up again by name through
        /// that action's character, so the copy points at frames of the target character.
        /// `frameAttachTo` and `stringConstraintFrames` keep the references `Clone()` gave them.
        /// </summary>
        public override BasicStep Clone(BaseStepContainer parent)
        {
            BoneActionStep at = (BoneActionStep)Clone();

            PositionAction ca = (PositionAction)parent;
            at.parent = ca;

            if (firstBindingStartFrame != null)
            {
                at.firstBindingStartFrame = ca.boneAction.character.GetFrame(firstBindingStartFrame.Name);
            }
            if (secondBindingStartFrame != null)
            {
                at.secondBindingStartFrame = ca.boneAction.character.GetFrame(secondBindingStartFrame.Name);
            }
            if (thirdBindingStartFrame != null)
            {
                at.thirdBindingStartFrame = ca.boneAction.character.GetFrame(thirdBindingStartFrame.Name);
            }
            // Unlike `Clone()`, this branch also runs for an empty array, so an empty source
            // yields a new empty array here.
            if (attachingToCurveFrames != null)
            {
                at.attachingToCurveFrames = new FrameDerived[attachingToCurveFrames.Length];
                for (int i = 0, c = attachingToCurveFrames.Length; i < c; i++)
                {
                    at.attachingToCurveFrames[i] = ca.boneAction.character.GetFrame(attachingToCurveFrames[i].Name);
                }
            }

            return at;
        }
    }

    /// <summary>
    /// Ties a scale value and a length to one frame. `Clone()` shares the same frame object, while
    /// `Clone(character)` uses the frame with the same name in another character.
    /// </summary>
    public class FrameFreshScaleSet
    {
        public FrameDerived frame;
        public float freshScale;
        public float freshScaleLength;

        public FrameFreshScaleSet(FrameDerived frame, float freshScale, float freshScaleLength)
        {
            this.frame = frame;
            this.freshScale = freshScale;
            this.freshScaleLength = freshScaleLength;
        }

        public FrameFreshScaleSet Clone()
        {
            return new FrameFreshScaleSet(this.frame, this.freshScale, this.freshScaleLength);
        }

        public FrameFreshScaleSet Clone(Character character)
        {
            return new FrameFreshScaleSet(character.GetFrame(frame.Name), freshScale, freshScaleLength);
        }
    }

    /// <summary>
    /// Holds three step numbers, all of which `Clone` copies.
    /// </summary>
    public class FreeFallGroup
    {
        public int startStepNo;
        public int endStepNo;
        public int highestStepNo;

        public FreeFallGroup()
        {
        }

        public FreeFallGroup Clone()
        {
            FreeFallGroup tg = new FreeFallGroup();
            tg.startStepNo = this.startStepNo;
            tg.endStepNo = this.endStepNo;
            tg.highestStepNo = this.highestStepNo;

            return tg;
        }
    }

    /// <summary>
    /// 是掛在某個技能的某個特定URC的某個特定Frame中的目標為全身之Binding到空間中某一點的功能
    /// </summary>
    public class PinFrameObject : BaseStepContainer
    {
        /// <summary>
        /// Stores only the action; the step list comes from the base container.
        /// </summary>
        public PinFrameObject(BoneAction boneAction)
        {
            this.boneAction = boneAction;
        }

        /// <summary>
        /// Rebuilds each pin step inside another action. It finds the `FrameAction` whose frame has
        /// the same name as the frame owning the pin's key. Then it finds the step in that track
        /// with the same time reading, and the new pin step points at it and copies both matrices.
        /// A pin step whose time has no matching step in that track is not carried over.
        /// </summary>
        public PinFrameObject Clone(BoneAction boneAction)
        {
            PinFrameObject pfc = new PinFrameObject(boneAction);

            foreach (PinFrameStep pfs in steps)
            {
                FrameAction fa = null;
                // Linear search over the hashtable's values; the first frame whose name matches is
                // the one used.
                foreach (FrameAction fa2 in boneAction.frameActionsHashtable.Values)
                {
                    if (fa2.frame.Name == ((FrameAction)pfs.frameActionStep.parent).frame.Name)
                    {
                        fa = fa2;
                        break;
                    }
                }
                foreach (FrameActionStep fas in fa.steps)
                {
                    if (fas.timeScaleReading == pfs.frameActionStep.timeScaleReading)
                    {
                        PinFrameStep newPfs = new PinFrameStep();
                        newPfs.parent = pfc;
                        newPfs.frameActionStep = fas;
                        // `Matrix` is a struct, so the new pin step gets its own copies of both
                        // matrices.
                        newPfs.currentPinFrameCombineToBaseMatrix = pfs.currentPinFrameCombineToBaseMatrix;
                        newPfs.prevPinFrameCombineToBaseMatrix = pfs.prevPinFrameCombineToBaseMatrix;

                        pfc.steps.Add(newPfs);
                        break;
                    }
                }
            }

            return pfc;
        }

        /// <summary>
        /// Scans in list order and keeps the last step whose key time is at or before the query,
        /// stopping at the first later one. This assumes the steps are sorted by their
        /// `frameActionStep` time. Example with keys at 0, 10 and 20: a query of 15 gives index 1,
        /// 25 gives index 2, and -1 gives null with -1.
        /// </summary>
        public void GetCurrentStep(float timeScaleReading, out PinFrameStep currentStep, out int currentStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            for (int i = 0, c = steps.Count; i < c; i++)
            {
                PinFrameStep step = (PinFrameStep)steps[i];
                if (step.frameActionStep.timeScaleReading > timeScaleReading)
                {
                    break;
                }
                else
                {
                    currentStepSquenceNo = i;
                    currentStep = step;
                }
            }
        }

        /// <summary>
        /// The next step is the one right after the current step in the list. If the query falls
        /// before the first key, both results stay null and -1 even when steps exist.
        /// </summary>
        public void GetCurrentAndNextStep(float timeScaleReading, out PinFrameStep currentStep, out int currentStepSquenceNo, out PinFrameStep nextStep, out int nextStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentStep(timeScaleReading, out currentStep, out currentStepSquenceNo);
            if (currentStep != null)
            {
                if (currentStepSquenceNo < steps.Count - 1)
                {
                    nextStepSquenceNo = currentStepSquenceNo + 1;
                    nextStep = (PinFrameStep)steps[nextStepSquenceNo];
                }
            }
        }

        /// <summary>
        /// The previous step is set only when the current index is above 0, so at the first key it
        /// stays null and -1.
        /// </summary>
        public void GetPrevAndCurrentAndNextStep(float timeScaleReading, out PinFrameStep prevStep, out int prevStepSquenceNo, out PinFrameStep currentStep, out int currentStepSquenceNo, out PinFrameStep nextStep, out int nextStepSquenceNo)
        {
            prevStep = null;
            prevStepSquenceNo = -1;
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentAndNextStep(timeScaleReading, out currentStep, out currentStepSquenceNo, out nextStep, out nextStepSquenceNo);
            if (currentStep != null)
            {
                if (currentStepSquenceNo > 0)
                {
                    prevStepSquenceNo = currentStepSquenceNo - 1;
                    prevStep = (PinFrameStep)steps[prevStepSquenceNo];
                }
            }
        }
    }

    /// <summary>
    /// 在每個BoneActionSettingStep中可以加入一個PinFrameStep，是一個Binding到空間中某一點的功能
    /// </summary>
    public class PinFrameStep : BasicStep
    {
        /// <summary>
        /// The key this pin is tied to. Lookups and `Clone` use this key's time reading, not the
        /// pin step's own one.
        /// </summary>
        public FrameActionStep frameActionStep;
        public Matrix currentPinFrameCombineToBaseMatrix;
        public Matrix prevPinFrameCombineToBaseMatrix;

        public PinFrameStep()
        {
        }
    }

    /// <summary>
    /// Holds one frame's track of keys within a bone action. The constructor sets both `action` and
    /// the inherited `boneAction` to the same object.
    /// </summary>
    public class FrameAction : BaseStepContainer
    {
        public FrameDerived frame;
        public BoneAction action;
        public bool isStartAndEndMatrixTheSame = false;

        public FrameAction(BoneAction action, FrameDerived frame)
        {
            this.action = action;
            this.boneAction = action;
            this.frame = frame;
        }

        /// <summary>
        /// Delegates to the static version, which re-sorts the steps and refreshes every derived
        /// per-step value.
        /// </summary>
        public override void SortStepsByTime()
        {
            FrameAction.SortStepsByTime(this);
        }

        /// <summary>
        /// After sorting, each key's `lastingTime` is set to the gap from the previous key. Cached
        /// matrices and the frame's IK info are cleared unless pin or nail flags protect them, and
        /// attaching info with no target is removed. The owning action's times are sorted last.
        /// </summary>
        private static void SortStepsByTime(FrameAction frameAction)
        {
            frameAction.steps.Sort(new BasicStep.StepSortClass());

            for (int i = 0, c = frameAction.steps.Count; i < c; i++)
            {
                FrameActionStep sas = (FrameActionStep)frameAction.steps[i];
                float la;
                // Example with keys at 0, 12 and 30: the lasting times become 0.01, 12 and 18. The
                // first key gets the fixed 0.01 no matter what its own time is.
                if (i == 0)
                {
                    la = 0.01f;
                }
                else
                {
                    FrameActionStep prev = (FrameActionStep)frameAction.steps[i - 1]; ;
                    float t1 = prev.timeScaleReading;
                    float t2 = sas.timeScaleReading;
                    la = t2 - t1;
                }
                BoneActionSettings bas = sas.boneActionSettings;
                bas.lastingTime = la;

                // The cached matrix is kept only on pinned or nailed keys; every other key has it
                // cleared on each sort.
                if (!sas.isPinned && !sas.isNailed)
                {
                    sas.combinedToBaseMatrix = null;
                }

                // Any key that is not nailed clears `ikInfo` on its parent track's frame. Because
                // all keys share that frame, a single un-nailed key is enough to clear it for the
                // whole track.
                if (!sas.isNailed)
                {
                    if (sas.parent != null && ((FrameAction)(sas.parent)).frame != null)
                    {
                        ((FrameAction)(sas.parent)).frame.ikInfo = null;
                    }
                }

                if (sas.attachingInfo != null)
                {
                    // The info counts as empty only when all five listed fields are null.
                    // `attachingMatrix` and `attachingCurvePos` are not checked.
                    if (sas.attachingInfo.attachingCharacterName == null && sas.attachingInfo.attchingFrameName == null && sas.attachingInfo.attachingFrame == null && sas.attachingInfo.attachingCurveCharacterName == null && sas.attachingInfo.attachingCurveCharacter == null)
                    {
                        sas.attachingInfo = null;
                    }
                }
            }

            // This runs after every key has been updated, so the action sorts using the final
            // times.
            if (frameAction.boneAction != null)
            {
                frameAction.boneAction.SortTime();
            }
        }

        /// <summary>
        /// Each step is cloned with `Clone(fa)`, which makes the new track the parent of every
        /// copied key.
        /// </summary>
        public FrameAction Clone(BoneAction action, String frameName)
        {
            // The frame is looked up by name in the target action's character.
            FrameAction fa = new FrameAction(action, action.character.GetFrame(frameName));
            fa.isStartAndEndMatrixTheSame = isStartAndEndMatrixTheSame;

            foreach (BaseStep baseStep in steps)
            {
                BaseStep bs2 = (BaseStep)baseStep.Clone(fa);
                fa.steps.Add(bs2);
            }

            return fa;
        }

        /// <summary>
        /// Same as the name-based overload, but uses the given frame object directly with no
        /// lookup.
        /// </summary>
        public FrameAction Clone(BoneAction action, FrameDerived frame)
        {
            FrameAction fa = new FrameAction(action, frame);
            fa.isStartAndEndMatrixTheSame = isStartAndEndMatrixTheSame;

            foreach (BaseStep baseStep in steps)
            {
                BaseStep bs2 = (BaseStep)baseStep.Clone(fa);
                fa.steps.Add(bs2);
            }

            return fa;
        }

        /// <summary>
        /// Same rule as the pin lookup (last key at or before the query), but it uses each step's
        /// own time reading. Keys must be sorted, as `SortStepsByTime` leaves them.
        /// </summary>
        public void GetCurrentStep(float timeScaleReading, out FrameActionStep currentStep, out int currentStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            for (int i = 0, c = steps.Count; i < c; i++)
            {
                FrameActionStep step = (FrameActionStep)steps[i];
                if (step.timeScaleReading > timeScaleReading)
                {
                    break;
                }
                else
                {
                    currentStepSquenceNo = i;
                    currentStep = step;
                }
            }
        }

        public void GetCurrentAndNextSteps(float timeScaleReading, out FrameActionStep currentStep, out int currentStepSquenceNo, out FrameActionStep nextStep, out int nextStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentStep(timeScaleReading, out currentStep, out currentStepSquenceNo);
            if (currentStep != null)
            {
                if (currentStepSquenceNo < steps.Count - 1)
                {
                    nextStepSquenceNo = currentStepSquenceNo + 1;
                    nextStep = (FrameActionStep)steps[nextStepSquenceNo];
                }
            }
        }

        public void GetPrevAndCurrentAndNextSteps(float timeScaleReading, out FrameActionStep prevStep, out int prevStepSquenceNo, out FrameActionStep currentStep, out int currentStepSquenceNo, out FrameActionStep nextStep, out int nextStepSquenceNo)
        {
            prevStep = null;
            prevStepSquenceNo = -1;
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentAndNextSteps(timeScaleReading, out currentStep, out currentStepSquenceNo, out nextStep, out nextStepSquenceNo);
            if (currentStep != null)
            {
                if (currentStepSquenceNo > 0)
                {
                    prevStepSquenceNo = currentStepSquenceNo - 1;
                    prevStep = (FrameActionStep)steps[prevStepSquenceNo];
                }
            }
        }

        /// <summary>
        /// Only forwards to the base container's version.
        /// </summary>
        public override void MoveStep(BasicStep step, int oldTimeScaleReading)
        {
            base.MoveStep(step, oldTimeScaleReading);
        }
    }

    /// <summary>
    /// One key of a frame track: the bone settings, pin and nail flags, a cached matrix, a focus
    /// target and optional attaching info.
    /// </summary>
    public class FrameActionStep : BaseStep
    {
        public FrameActionStep()
        {
        }

        public BoneActionSettings boneActionSettings;
        public bool isPinned;
        public bool isNailed;
        /// <summary>
        /// `SortStepsByTime` clears this unless `isPinned` or `isNailed` is set.
        /// </summary>
        public ReferenceMatrix combinedToBaseMatrix;

        public FrameDerived focusingFrame;
        public String focusingFrameName;
        public String focusingCharacterName;
        public ReferenceVector3 constraintAxis;

        /// <summary>
        /// Describes what a key is attached to: a frame with a matrix, or a curve character at a
        /// position.
        /// </summary>
        public class AttachingInfo
        {
            public AttachingInfo()
            {
            }
            /// <summary>
            /// The matrix is kept only when a frame is given. With a null frame, the matrix
            /// argument is dropped and `attachingMatrix` stays null.
            /// </summary>
            public AttachingInfo(FrameDerived attachingFrame, Matrix attachingMatrix, CurveCharacter attachingCurveCharacter, float attachingCurvePos)
            {
                this.attachingFrame = attachingFrame;
                if (attachingFrame != null)
                {
                    this.attachingMatrix = new ReferenceMatrix(attachingMatrix);
                }
                this.attachingCurveCharacter = attachingCurveCharacter;
                this.attachingCurvePos = attachingCurvePos;
            }

            /// <summary>
            /// Passes Identity when there is no matrix. The three name strings are not passed to
            /// the constructor, so they are null in the copy.
            /// </summary>
            public AttachingInfo Clone()
            {
                return new AttachingInfo(attachingFrame, attachingMatrix == null ? Matrix.Identity : attachingMatrix.matrix, attachingCurveCharacter, attachingCurvePos);
            }
            public string attachingCharacterName;
            public string attchingFrameName;

            public FrameDerived attachingFrame;
            public ReferenceMatrix attachingMatrix;
            public string attachingCurveCharacterName;
            public CurveCharacter attachingCurveCharacter;
            public float attachingCurvePos;
        }

        public AttachingInfo attachingInfo;

        /// <summary>
        /// Makes a full copy, then places it at the new time.
        /// </summary>
        public override BasicStep Clone(int timeScaleReading)
        {
            BasicStep bs = this.Clone();
            bs.timeScaleReading = timeScaleReading;
            return bs;
        }

        /// <summary>
        /// Copies the settings in depth through `BoneActionSettings.Clone`, so `boneActionSettings`
        /// must not be null here. The cached matrix and constraint axis get new wrappers, while
        /// `focusingFrame` is shared. The two focusing name strings are not copied.
        /// </summary>
        public override BasicStep Clone()
        {
            FrameActionStep fas = new FrameActionStep();
            fas.timeScaleReading = timeScaleReading;
            fas.parent = parent;
            fas.softingStart = this.softingStart;
            fas.softingFinish = this.softingFinish;
            fas.smothStart = this.smothStart;
            fas.smothFinish = this.smothFinish;
            fas.softTf = softTf;
            fas.softTfm = softTfm;
            fas.softTr = softTr;
            fas.softTrm = softTrm;

            fas.boneActionSettings = (BoneActionSettings)this.boneActionSettings.Clone();

            fas.isPinned = this.isPinned;
            fas.isNailed = this.isNailed;
            fas.combinedToBaseMatrix = this.combinedToBaseMatrix == null ? null : new ReferenceMatrix(this.combinedToBaseMatrix.matrix);

            fas.focusingFrame = this.focusingFrame;

            fas.constraintAxis = this.constraintAxis == null ? null : new ReferenceVector3(this.constraintAxis.v);
            fas.attachingInfo = this.attachingInfo == null ? null : attachingInfo.Clone();
            return fas;
        }

        /// <summary>
        /// Makes a full copy and gives it a new container without looking up any frames again.
        /// </summary>
        public override BasicStep Clone(BaseStepContainer parent)
        {
            BasicStep bs = this.Clone();
            bs.parent = parent;
            return bs;
        }
    }

    /// <summary>
    /// Per-key transform and motion settings: style, matrix, scale, swing and spin, and the parent
    /// boundary angle.
    /// </summary>
    public class BoneActionSettings
    {
        public enum BoneActionStyle
        {
            Rotate,
            RotateSpin,
            Swing,
            FreeSwing
        }

        public BoneActionStyle style;
        public Matrix matrix;
        public Vector3 vScale;
        public float lastingTime;

        public Vector3 vSwing;
        public ReferenceVector3 vSwingNextStep; // 快到下一個step時vSwing所對到的向量。
        public float swingSpeed;
        public float spinSpeed;
        public bool isSwingToSuitNextKey;
        public bool isSpinToSuitNextKey;
        public int parentBoundaryAngle; // 這是用來做：骨骼只有左右角度有限制，但前後可以旋轉更多的功能。而且告訴radian給MAC left and right的參數應該多少。(若螞蟻不左右attach一些frame，本角度就不用作)
        static int parentBoundaryAngleStatic = 10; // Static版，只有在程式起始時會用到它
        public bool oppositeParentBoundary; // 要不要比陽光之神(UI角度)反過來轉？

        /// <summary>
        /// Changes the shared default for every instance, not just one setting.
        /// </summary>
        /// <summary>
        /// A key at rest: identity matrix, unit scale, and the parent boundary angle the program
        /// currently starts keys with.
        /// </summary>
        public BoneActionSettings()
        {
            matrix = Matrix.Identity;
            vScale = new Vector3(1f, 1f, 1f);
            parentBoundaryAngle = parentBoundaryAngleStatic;
        }

        /// <summary>
        /// Changes the static value that the constructor reads. Only settings created afterwards
        /// start at 0; existing instances keep their angle. `Clone` overwrites the angle after
        /// construction, so clones are not affected.
        /// </summary>
        public static void ZeroParentBoundaryAngleDefaultValue()
        {
            parentBoundaryAngleStatic = 0;
        }
        /// <summary>
        /// Puts the constructor default back to 10 for instances created from now on.
        /// </summary>
        public static void RestoreParentBoundaryAngleDefaultValue()
        {
            parentBoundaryAngleStatic = 10;
        }

        /// <summary>
        /// `vSwingNextStep` gets a new wrapper when it is present. The other fields are value types
        /// or enums and are copied by value.
        /// </summary>
        public BoneActionSettings Clone()
        {
            BoneActionSettings bas = new BoneActionSettings();
            bas.style = this.style;
            bas.matrix = this.matrix;
            bas.vScale = this.vScale;
            bas.lastingTime = this.lastingTime;
            bas.vSwing = this.vSwing;
            bas.swingSpeed = this.swingSpeed;
            if (vSwingNextStep != null)
            {
                bas.vSwingNextStep = new ReferenceVector3(vSwingNextStep.v);
            }
            bas.spinSpeed = this.spinSpeed;
            bas.isSwingToSuitNextKey = isSwingToSuitNextKey;
            bas.isSpinToSuitNextKey = isSpinToSuitNextKey;
            bas.parentBoundaryAngle = parentBoundaryAngle;
            bas.oppositeParentBoundary = oppositeParentBoundary;

            return bas;
        }
    }

    /// <summary>
    /// A step container for an effect. The constructor sets `canMoveFirstStep` to true.
    /// </summary>
    public class EffectObject : BaseStepContainer
    {
        public EffectObject(BoneAction boneAction)
        {
            this.boneAction = boneAction;
            canMoveFirstStep = true;
        }

        /// <summary>
        /// Holds the step chosen by the last `Update` call. It is null before any update, or when
        /// the time is before the first step, and `GlowEffect.Render` draws only when it is set.
        /// </summary>
        public EffectStep currentStepSave;
        /// <summary>
        /// Finds the current and next steps for the time and lets the current step update itself
        /// toward the next one. Nothing happens before the first step.
        /// </summary>
        public void Update(float timeScaleReading)
        {
            EffectStep currentStep;
            EffectStep nextStep;
            GetCurrentAndNextEffectStep(timeScaleReading, out currentStep, out nextStep);
            this.currentStepSave = currentStep;
            if (currentStep != null)
            {
                currentStep.Update(timeScaleReading, nextStep);
            }
        }

        /// <summary>
        /// Empty hook that subclasses may override.
        /// </summary>
        public virtual void SettingsWhenActionActingTimeChanged(float oldActingTime, float newActingTime)
        {
        }

        /// <summary>
        /// Passes the action to the constructor and then sets it to null, so the copy is not
        /// attached to any action. Steps are copied with `Clone()` and moved under the new object.
        /// </summary>
        public virtual EffectObject Clone()
        {
            EffectObject eo = new EffectObject(boneAction);
            eo.boneAction = null;
            eo.canMoveFirstStep = canMoveFirstStep;
            foreach (EffectStep eo1 in steps)
            {
                EffectStep eo2 = (EffectStep)eo1.Clone();
                eo2.parent = eo;
                eo.steps.Add(eo2);
            }
            return eo;
        }

        /// <summary>
        /// Binds the copy to the given action. Steps are copied with `Clone(eo)` and then get the
        /// new object as parent again.
        /// </summary>
        public virtual EffectObject Clone(BoneAction boneAction)
        {
            EffectObject eo = new EffectObject(boneAction);
            eo.canMoveFirstStep = canMoveFirstStep;
            foreach (EffectStep eo1 in steps)
            {
                EffectStep eo2 = (EffectStep)eo1.Clone(eo);
                eo2.parent = eo;
                eo.steps.Add(eo2);
            }
            return eo;
        }

        /// <summary>
        /// Returns the last step whose time is at or before the query, or null when every step is
        /// later.
        /// </summary>
        public void GetCurrentEffectStep(float timeScaleReading, out EffectStep currentStep)
        {
            currentStep = null;
            for (int i = 0, c = steps.Count; i < c; i++)
            {
                EffectStep step = (EffectStep)steps[i];
                if (step.timeScaleReading > timeScaleReading)
                {
                    break;
                }
                else
                {
                    currentStep = step;
                }
            }
        }

        /// <summary>
        /// Uses the same scan as `GetCurrentEffectStep`, kept inline so it can also track the index
        /// of the next step.
        /// </summary>
        public void GetCurrentAndNextEffectStep(float timeScaleReading, out EffectStep currentStep, out EffectStep nextStep)
        {
            currentStep = null;
            int currentStepSquenceNo = -1;
            nextStep = null;
            for (int i = 0, c = steps.Count; i < c; i++)
            {
                EffectStep step = (EffectStep)steps[i];
                if (step.timeScaleReading > timeScaleReading)
                {
                    break;
                }
                else
                {
                    currentStepSquenceNo = i;
                    currentStep = step;
                }
            }
            if (currentStep != null)
            {
                if (currentStepSquenceNo < steps.Count - 1)
                {
                    nextStep = (EffectStep)steps[currentStepSquenceNo + 1];
                }
            }
        }

        /// <summary>
        /// The previous step is set only when the current index is above 0. The next step is set
        /// only when the current step is not the last.
        /// </summary>
        public void GetPrevAndCurrentAndNextEffectStep(float timeScaleReading, out EffectStep prevStep, out EffectStep currentStep, out EffectStep nextStep)
        {
            prevStep = null;
            currentStep = null;
            int currentStepSquenceNo = -1;
            nextStep = null;
            for (int i = 0, c = steps.Count; i < c; i++)
            {
                EffectStep step = (EffectStep)steps[i];
                if (step.timeScaleReading > timeScaleReading)
                {
                    break;
                }
                else
                {
                    currentStepSquenceNo = i;
                    currentStep = step;
                }
            }
            if (currentStep != null)
            {
                if (currentStepSquenceNo < steps.Count - 1)
                {
                    nextStep = (EffectStep)steps[currentStepSquenceNo + 1];
                }
                if (currentStepSquenceNo > 0)
                {
                    prevStep = (EffectStep)steps[currentStepSquenceNo - 1];
                }
            }
        }

        /// <summary>
        /// Virtual hooks whose defaults do nothing. The base `Render` draws nothing, and the
        /// texture pack is null.
        /// </summary>
        public virtual void SetParticleTextureIndex(string imgFileName)
        {
        }
        public virtual TextureContainerCharacter.TexturePack GetParticleTexturePack()
        {
            return null;
        }
        public virtual void Render()
        {
        }
    }

    /// <summary>
    /// GlowEffectObject 是一個Module，可以作到輪廓發亮的效果。（是特效的一種）
    /// </summary>
    public partial class GlowEffect : EffectObject
    {
        /// <summary>
        /// `Render` reads these fields. `GlowEffectStep.Update` sends its interpolated values to
        /// `SetGlow`.
        /// </summary>
        public Color glowColor;
        public float glowSize;
        public Microsoft.DirectX.Direct3D.Material glowMaterial;
        public bool isGlowBright;

        /// <summary>
        /// Starts by calling `SetGlow` with `Color.Empty`.
        /// </summary>
        public GlowEffect(BoneAction boneAction)
            : base(boneAction)
        {
            SetGlow(Color.Empty, 1.0f, false);
        }

        /// <summary>
        /// Like the base copy, it leaves `boneAction` null, copies the four glow fields and copies
        /// each step under the new object.
        /// </summary>
        public override EffectObject Clone()
        {
            GlowEffect ge = new GlowEffect(boneAction);
            ge.boneAction = null;
            ge.canMoveFirstStep = canMoveFirstStep;
            ge.glowColor = glowColor;
            ge.glowSize = glowSize;
            ge.glowMaterial = glowMaterial;
            ge.isGlowBright = isGlowBright;
            foreach (EffectStep eo1 in steps)
            {
                EffectStep eo2 = (EffectStep)eo1.Clone();
                eo2.parent = ge;
                ge.steps.Add(eo2);
            }
            return ge;
        }

        /// <summary>
        /// Binds the copy to the given action and copies the four glow fields and the steps, as in
        /// the parameterless copy.
        /// </summary>
        public override EffectObject Clone(BoneAction boneAction)
        {
            GlowEffect ge = new GlowEffect(boneAction);
            ge.canMoveFirstStep = canMoveFirstStep;
            ge.glowColor = glowColor;
            ge.glowSize = glowSize;
            ge.glowMaterial = glowMaterial;
            ge.isGlowBright = isGlowBright;
            foreach (EffectStep eo1 in steps)
            {
                EffectStep eo2 = (EffectStep)eo1.Clone(ge);
                eo2.parent = ge;
                ge.steps.Add(eo2);
            }
            return ge;
        }

        /// <summary>
        /// Skipped when the character draws in wireframe or transparent mode. It draws only after
        /// an `Update` has stored a step, and only when `glowColor` is not `Color.Empty` and its
        /// alpha is above 0.
        /// </summary>
        public override void Render()
        {
            if (!this.boneAction.character.drawInWireFrame && !this.boneAction.character.drawInTransparent)
            {
                if (currentStepSave != null && glowColor != Color.Empty && glowColor.A > 0)
                {
                    this.boneAction.character.DrawGlow(glowMaterial, glowSize, isGlowBright);
                }
            }
        }
    }

    /// <summary>
    /// A key of an effect track. The constructor sets the parent and time but does not add the step
    /// to the container.
    /// </summary>
    public class EffectStep : BaseStep
    {
        public EffectStep(EffectObject effectObject, int timeScaleReading)
        {
            parent = effectObject;
            this.timeScaleReading = timeScaleReading;

            // When another step is already active at this time, the new key takes over its easing,
            // so inserting a key keeps the current easing. Otherwise the constants from `BaseStep`
            // stay.
            EffectStep tStep;
            effectObject.GetCurrentEffectStep(timeScaleReading, out tStep);
            if (tStep != null)
            {
                // 是要從它切換過來，採用現有的值
                softingStart = tStep.softingStart;
                softingFinish = tStep.softingFinish;
                smothStart = tStep.smothStart;
                smothFinish = tStep.smothFinish;
                softTf = tStep.softTf;
                softTfm = tStep.softTfm;
                softTr = tStep.softTr;
                softTrm = tStep.softTrm;
            }
        }

        public override BasicStep Clone()
        {
            return new EffectStep(null, 0);
        }
        public override BasicStep Clone(int timeScaleReading)
        {
            return new EffectStep(null, 0);
        }

        /// <summary>
        /// Default update does nothing; subclasses use the next step to interpolate.
        /// </summary>
        public virtual void Update(float timeScaleReading, EffectStep nextStep)
        {
        }
    }

    /// <summary>
    /// Defaults: no color, size 1.05, bright on.
    /// </summary>
    public class GlowEffectStep : EffectStep
    {
        public Color glowColor = Color.Empty;
        public float glowSize = 1.05f;
        public bool isGlowEffectBright = true;

        public GlowEffectStep(EffectObject effectObject, int timeScaleReading, Color glowColor, float glowSize, bool isGlowEffectBright)
            : base(effectObject, timeScaleReading)
        {
            this.glowColor = glowColor;
            this.glowSize = glowSize;
            this.isGlowEffectBright = isGlowEffectBright;
        }

        /// <summary>
        /// The constructor already reads easing from the step active at this time in the parent,
        /// which may be this very step. The explicit copies after it make sure the clone ends up
        /// with this step's own easing either way.
        /// </summary>
        public override BasicStep Clone()
        {
            GlowEffectStep ges = new GlowEffectStep((EffectObject)parent, timeScaleReading, glowColor, glowSize, isGlowEffectBright);
            ges.softingStart = this.softingStart;
            ges.softingFinish = this.softingFinish;
            ges.smothStart = this.smothStart;
            ges.smothFinish = this.smothFinish;
            ges.softTf = softTf;
            ges.softTfm = softTfm;
            ges.softTr = softTr;
            ges.softTrm = softTrm;
            return ges;
        }

        /// <summary>
        /// Makes a full copy, then places it at the new time.
        /// </summary>
        public override BasicStep Clone(int timeScaleReading)
        {
            GlowEffectStep ges = (GlowEffectStep)Clone();
            ges.timeScaleReading = timeScaleReading;
            return ges;
        }

        /// <summary>
        /// Makes a full copy, then assigns the new container as its parent.
        /// </summary>
        public override BasicStep Clone(BaseStepContainer parent)
        {
            GlowEffectStep ges = (GlowEffectStep)Clone();
            ges.parent = parent;
            return ges;
        }

        /// <summary>
        /// Computes the fraction of time between this key and the next, eases it with this step's
        /// settings and blends color and size. Example: keys at 10 and 20 with a query of 15 give
        /// 0.5. If the eased value is also 0.5, a size going from 1.0 to 1.2 becomes 1.1. The
        /// bright flag always comes from the current key, and the last key simply holds its own
        /// values.
        /// </summary>
        public override void Update(float timeScaleReading, EffectStep nextStep)
        {
            if (nextStep != null)
            {
                GlowEffectStep gns = (GlowEffectStep)nextStep;
                float proportion = (timeScaleReading - this.timeScaleReading) / (gns.timeScaleReading - this.timeScaleReading);
                float elapsedTime = My3DUtil.GetSoftedElapseTime(proportion, this);
                Color lerpColor = Microsoft.DirectX.Direct3D.ColorOperator.Lerp(glowColor, gns.glowColor, elapsedTime);
                float lerpSize = glowSize + (gns.glowSize - glowSize) * elapsedTime;
                ((GlowEffect)parent).SetGlow(lerpColor, lerpSize, isGlowEffectBright);
            }
            else
            {
                ((GlowEffect)parent).SetGlow(glowColor, glowSize, isGlowEffectBright);
            }
        }
    }
}
