using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Mesh = Microsoft.DirectX.Direct3D.Mesh;
using System.Drawing;
using LanlaNor;
using System.IO;
using System.Data;

namespace LanlaNor
{
    #region CurveCharacter
    [CharacterAttribute("CurveObject", IsPlayVisible = false, CanHaveMultipleSkin = false)]
    public partial class CurveCharacter : Character, ICurveHolder
    {
        #region Static
        #region Animation
        /// <summary>
        /// Bone action that adds curve keyframes to the inherited position, frame, effect and
        /// additional tracks; curveActionObject holds one CurveAction per curve of the owning
        /// character, in the same order as its curves list.
        /// </summary>
        public class CurveCharacterAnimation : BoneAction
        {

            /// <summary>
            /// Curve keyframe data. It can become null after Clone or Transplant from an action
            /// whose object is null, and the properties below treat null as having no curve keys.
            /// </summary>
            public CurveActionObject curveActionObject;

            /// <summary>
            /// Cached copy of MaxCurveActionKeyTime, refreshed by SortTime. UpdateCharacterDetail
            /// reads this field rather than recomputing it, so it only reflects step changes after
            /// SortTime has run.
            /// </summary>
            public int maxCurveActionKeyTime;
            public override int MaxActionKeyTime
            {
                get
                {
                    // Overall length of the action is the latest key among all five tracks; for
                    // example, position keys ending at 40 and curve keys ending at 60 give 60.
                    return Math.Max(MaxPositionKeyTime, Math.Max(MaxFrameActionKeyTime, Math.Max(MaxEffectKeyTime, Math.Max(MaxCurveActionKeyTime, MaxAdditionalActionKeyTime))));
                }
            }

            /// <summary>
            /// Computed live from the step lists, which also rewrites each
            /// CurveAction.maxActionTime as a side effect; 0 when there is no curve data.
            /// </summary>
            private int MaxCurveActionKeyTime
            {
                get
                {
                    int n = 0;
                    if (curveActionObject != null)
                    {
                        return curveActionObject.MaxCurveActionKeyTime;
                    }
                    return n;
                }
            }
            /// <summary>
            /// A new action starts with exactly one empty CurveAction, matching the single empty
            /// curve the full CurveCharacter constructor creates, so curve 0 and curve action 0
            /// line up from the start.
            /// </summary>
            public CurveCharacterAnimation(Character character, Type type, float scale)
                : base(character, type, scale)
            {
                curveActionObject = new CurveActionObject(this);

                curveActionObject.curveActions.Add(new CurveAction(this));
            }

            /// <summary>
            /// Gives the base class an instance of the derived type; the new object carries only
            /// constructor defaults, with one empty curve action.
            /// </summary>
            public override BoneAction CreateNewInstance()
            {

                return new CurveCharacterAnimation(character, type, scale);
            }

            /// <summary>
            /// Copies only the cached curve key time into the target before the base copies its
            /// common properties; the curve data itself is copied by Clone and Transplant.
            /// </summary>
            protected override void TransplantCommonProperties(BoneAction sourceAction, BoneAction targetAction, bool changeDefaultData)
            {
                ((CurveCharacterAnimation)targetAction).maxCurveActionKeyTime = ((CurveCharacterAnimation)sourceAction).maxCurveActionKeyTime;
                base.TransplantCommonProperties(sourceAction, targetAction, changeDefaultData);
            }

            /// <summary>
            /// Deep-copies the curve data so the clone's curve actions, vertex tracks and steps
            /// refer back to the clone rather than to this action.
            /// </summary>
            public override BoneAction Clone()
            {
                CurveCharacterAnimation action = (CurveCharacterAnimation)base.Clone();
                if (curveActionObject != null)
                {
                    action.curveActionObject = curveActionObject.Clone(action);

                }
                else
                {
                    action.curveActionObject = null;
                }

                return action;
            }

            /// <summary>
            /// Replaces this action's curve data with a deep copy of boneAction's, rebound to this
            /// action; boneAction must be a CurveCharacterAnimation or the cast throws.
            /// </summary>
            public override void Transplant(BoneAction boneAction, bool changeDefaultData)
            {
                base.Transplant(boneAction, changeDefaultData);
                CurveCharacterAnimation ani = (CurveCharacterAnimation)boneAction;
                if (ani.curveActionObject != null)
                {
                    curveActionObject = ani.curveActionObject.Clone(this);

                }
                else
                {
                    curveActionObject = null;
                }
            }

            /// <summary>
            /// Variant that rebinds to another character and sound manager; after copying curve
            /// data it calls SortTime so the clone's cached maxCurveActionKeyTime matches its
            /// steps.
            /// </summary>
            public override BoneAction Clone(Character character, BaseSoundManager soundManager)
            {
                CurveCharacterAnimation action = (CurveCharacterAnimation)base.Clone(character, soundManager);
                if (curveActionObject != null)
                {
                    action.curveActionObject = curveActionObject.Clone(action);

                }
                else
                {
                    action.curveActionObject = null;
                }
                action.SortTime();
                return action;
            }

            /// <summary>
            /// Refreshes the cached curve key time after the base sorts its own tracks; curve steps
            /// are not reordered here.
            /// </summary>
            public override void SortTime()
            {
                base.SortTime();
                maxCurveActionKeyTime = this.MaxCurveActionKeyTime;
            }
        }

        /// <summary>
        /// Keyframe track for one point of one curve; its steps hold the point's position, tangents
        /// and attaching position over time.
        /// </summary>
        public class CurveVertexAction : BaseStepContainer
        {
            public CurveCharacterAnimation action;
            /// <summary>
            /// Index of another curve this point slides along, or -1 when free; RemoveCurve resets
            /// or shifts it when curves are removed.
            /// </summary>
            public int curveAttachToIndex = -1;

            public CurveVertexAction(CurveCharacterAnimation action)
            {
                this.action = action;
                // boneAction is the base container's link to the owning action, so both fields
                // refer to the same object.
                boneAction = action;
            }
            /// <summary>
            /// Copies the attachment index and every step, each step cloned under the new
            /// container.
            /// </summary>
            public CurveVertexAction Clone(CurveCharacterAnimation action)
            {
                CurveVertexAction cvAction = new CurveVertexAction(action);
                cvAction.curveAttachToIndex = curveAttachToIndex;
                foreach (CurveVertexActionStep baseStep in steps)
                {
                    cvAction.steps.Add(baseStep.Clone(cvAction));
                }
                return cvAction;
            }

            /// <summary>
            /// Returns the last step whose time is not after timeScaleReading, assuming steps are
            /// in ascending time order. With steps at 0, 10 and 20, a reading of 15 yields step 1
            /// and a reading of 25 yields step 2; a reading before the first step leaves null and
            /// -1.
            /// </summary>
            public void GetCurrentStep(float timeScaleReading, out CurveVertexActionStep currentStep, out int currentStepSquenceNo)
            {
                currentStep = null;
                currentStepSquenceNo = -1;

                for (int i = 0; i < steps.Count; i++)
                {
                    CurveVertexActionStep step = (CurveVertexActionStep)steps[i];
                    if (step.timeScaleReading > timeScaleReading)
                    {
                        // Stop at the first later step; with sorted steps every step after it is
                        // later too.
                        break;
                    }
                    currentStepSquenceNo = i;
                    currentStep = step;
                }

            }
            /// <summary>
            /// Adds the step after the current one. nextStep stays null when the current step is
            /// the last one or there is no current step, which callers use to hold the final pose.
            /// </summary>
            public void GetCurrentAndNextSteps(float timeScaleReading, out CurveVertexActionStep currentStep, out int currentStepSquenceNo, out CurveVertexActionStep nextStep, out int nextStepSquenceNo)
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
                        nextStep = (CurveVertexActionStep)steps[nextStepSquenceNo];
                    }
                }

            }

            /// <summary>
            /// Extends GetCurrentAndNextSteps with the step before the current one; prevStep stays
            /// null when the current step is the first.
            /// </summary>
            public void GetPrevAndCurrentAndNextSteps(float timeScaleReading, out CurveVertexActionStep prevStep, out int prevStepSquenceNo, out CurveVertexActionStep currentStep, out int currentStepSquenceNo, out CurveVertexActionStep nextStep, out int nextStepSquenceNo)
            {
                prevStep=null;
                prevStepSquenceNo = -1;
                currentStep = null;
                currentStepSquenceNo = -1;
                nextStep = null;
                nextStepSquenceNo = -1;
                GetCurrentAndNextSteps(timeScaleReading, out currentStep, out currentStepSquenceNo, out nextStep, out nextStepSquenceNo);
                if (currentStep!=null)
                {
                    if (currentStepSquenceNo > 0)
                    {
                        prevStepSquenceNo = currentStepSquenceNo - 1;
                        prevStep = (CurveVertexActionStep)steps[prevStepSquenceNo];
                    }
                }

            }
        }

        /// <summary>
        /// One keyframe of a vertex track: a cubic point plus an attaching position on another
        /// curve, with timing and easing fields inherited from BaseStep.
        /// </summary>
        public class CurveVertexActionStep : BaseStep
        {
            public CubicPoint point;
            /// <summary>
            /// Normalized position along the attached curve, 0 at its start and 1 at its end, used
            /// only when curveAttachToIndex names a valid curve.
            /// </summary>
            public float curveAttachingPos;
            public CurveVertexActionStep()
            {
            }
            public CurveVertexActionStep(CurveVertexAction curveVertexAction, CubicPoint point)
            {
                this.parent = curveVertexAction;
                this.point = point;
            }
            /// <summary>
            /// Copy placed at another time; every other value comes from Clone().
            /// </summary>
            public override BasicStep Clone(int timeScaleReading)
            {
                BasicStep step;
                step = Clone();
                step.timeScaleReading = timeScaleReading;
                return step;
            }
            /// <summary>
            /// Field-by-field copy in which the point goes through CubicPoint.Clone, while parent
            /// is shared until Clone(BaseStepContainer) replaces it.
            /// </summary>
            public override BasicStep Clone()
            {
                CurveVertexActionStep step = new CurveVertexActionStep();
                step.timeScaleReading = this.timeScaleReading;
                step.parent = this.parent;
                step.softingStart = this.softingStart;
                step.softingFinish = this.softingFinish;
                step.smothStart = this.smothStart;
                step.smothFinish = this.smothFinish;
                step.softTf = this.softTf;
                step.softTfm = this.softTfm;
                step.softTr = this.softTr;
                step.softTrm = this.softTrm;
                step.point = this.point.Clone();
                step.curveAttachingPos = this.curveAttachingPos;
                return step;
            }
            /// <summary>
            /// Used when copying a whole track, so the new step belongs to the new container.
            /// </summary>
            public override BasicStep Clone(BaseStepContainer parent)
            {
                BasicStep step = this.Clone();
                step.parent = parent;
                return step;
            }
        }

        /// <summary>
        /// Per-action container of CurveAction objects, one per curve, in the same order as
        /// CurveCharacter.curves.
        /// </summary>
        public class CurveActionObject
        {
            public CurveCharacterAnimation action;

            public ArrayList curveActions = new ArrayList();
            /// <summary>
            /// Takes the time of each vertex track's last step as that track's end, assuming sorted
            /// steps, stores the latest per curve in that CurveAction's maxActionTime, and returns
            /// the latest over all curves. Curve actions with no vertex tracks are skipped and keep
            /// their previous maxActionTime. Example: two tracks ending at 30 and 45 give
            /// maxActionTime 45.
            /// </summary>
            public int MaxCurveActionKeyTime
            {
                get
                {
                    int n = 0;
                    if (curveActions != null && curveActions.Count > 0)
                    {
                        foreach (CurveAction curveAciton in curveActions)
                        {
                            if (curveAciton.curveVertexActions != null && curveAciton.curveVertexActions.Length > 0)
                            {
                                // Reset before the scan so that a shortened track can lower the
                                // stored value.
                                curveAciton.maxActionTime = 0;
                                foreach (CurveVertexAction cvAction in curveAciton.curveVertexActions)
                                {
                                    int n1 = 0;
                                    if (cvAction.steps.Count > 0)
                                    {
                                        n1 = ((BaseStep)cvAction.steps[cvAction.steps.Count - 1]).timeScaleReading;
                                    }
                                    if (curveAciton.maxActionTime < n1)
                                    {
                                        curveAciton.maxActionTime = n1;
                                    }
                                }
                                if (n < curveAciton.maxActionTime)
                                {
                                    n = curveAciton.maxActionTime;
                                }
                            }
                        }
                    }
                    return n;
                }


            }
            public CurveActionObject(CurveCharacterAnimation action)
            {
                this.action = action;
            }
            /// <summary>
            /// Deep copy with every CurveAction rebound to the given action.
            /// </summary>
            public CurveActionObject Clone(CurveCharacterAnimation action)
            {
                CurveActionObject ca = new CurveActionObject(action);
                foreach (CurveAction curveAction in curveActions)
                {
                    ca.curveActions.Add(curveAction.Clone(action));
                }
                return ca;
            }
        }

        /// <summary>
        /// Animation data for one curve: whether it is closed, whether its tangents are solved
        /// automatically, and one vertex track per point.
        /// </summary>
        public class CurveAction
        {
            public CurveCharacterAnimation action;

            public bool isCurveEnclosed = false;

            /// <summary>
            /// Null or empty means the curve has no animated points; UpdateCurvesFromCurveAction
            /// then empties the curve.
            /// </summary>
            public CurveVertexAction[] curveVertexActions;

            /// <summary>
            /// Time of the latest vertex step, written by CurveActionObject.MaxCurveActionKeyTime;
            /// UpdateCurvesFromCurveAction skips this curve while it is 0 unless asked to update
            /// unconditionally.
            /// </summary>
            public int maxActionTime = 0;
            /// <summary>
            /// When true, edits and playback recompute all tangents from the positions; when false,
            /// only segments and lengths are rebuilt from the stored tangents.
            /// </summary>
            public bool isCurveAutoNatralizing = true;

            public CurveAction(CurveCharacterAnimation action)
            {
                this.action = action;
            }
            /// <summary>
            /// Copies the flags and the cached time and clones each vertex track; a null array
            /// stays null.
            /// </summary>
            public CurveAction Clone(CurveCharacterAnimation action)
            {
                CurveAction ca = new CurveAction(action);
                ca.isCurveEnclosed = this.isCurveEnclosed;
                ca.isCurveAutoNatralizing = this.isCurveAutoNatralizing;
                ca.maxActionTime = this.maxActionTime;
                if (this.curveVertexActions != null)
                {
                    ca.curveVertexActions = new CurveVertexAction[this.curveVertexActions.Length];
                    for (int i = 0; i < this.curveVertexActions.Length; i++)
                    {
                        ca.curveVertexActions[i] = this.curveVertexActions[i].Clone(action);
                    }
                }
                return ca;
            }
        }
        #endregion

        #region Actions
        /// <summary>
        /// Serializes the current action's curve data into three flat tables: one row per curve
        /// action, one per vertex track tagged with its curve index, and one per step tagged with
        /// both curve and vertex index. Row position is the only key, so reading the data back
        /// depends on the rows keeping this order. The DataSet is written as XML without a schema,
        /// and the stream is returned positioned at the end of what was written.
        /// </summary>
        private static MemoryStream GetAnimationSepecialDataSetStream(Character characterIn)
        {
            CurveCharacter character = (CurveCharacter)characterIn;
            CurveCharacterAnimation action = (CurveCharacterAnimation)character.boneAction;
            DataSet dataSet;
            // Builds an empty DataSet with the column layout below, named after the character
            // type.
            dataSet = GenerateAnimationSepecialDataSet(character.TypeName);
            DataTable curveActionTable = dataSet.Tables["CurveActionTable"];
            DataTable curveVertexActionTable = dataSet.Tables["CurveVertexActionTable"];
            DataTable curveVertexActionStepTable = dataSet.Tables["CurveVertexActionStepTable"];

            for (int i = 0; i < action.curveActionObject.curveActions.Count; i++)
            {

                CurveAction curveAction = (CurveAction)action.curveActionObject.curveActions[i];
                DataRow curveActionRow = curveActionTable.NewRow();
                // The row is added to the table before its fields are filled; the assignments that
                // follow still land in the added row.
                curveActionTable.Rows.Add(curveActionRow);
                curveActionRow["IsEnclosed"] = curveAction.isCurveEnclosed;
                curveActionRow["IsAutoNatralizing"] = curveAction.isCurveAutoNatralizing;

                if (curveAction.curveVertexActions != null)
                {
                    for (int j = 0; j < curveAction.curveVertexActions.Length; j++)
                    {

                        CurveVertexAction curveVertexAction = curveAction.curveVertexActions[j];
                        DataRow curveVertexActionRow = curveVertexActionTable.NewRow();
                        curveVertexActionTable.Rows.Add(curveVertexActionRow);
                        // CurveIndex i and VertexIndex j are list positions, not identifiers.
                        curveVertexActionRow["CurveIndex"] = i;
                        curveVertexActionRow["CurveAttachToIndex"] = curveVertexAction.curveAttachToIndex;
                        foreach (CurveVertexActionStep step in curveVertexAction.steps)
                        {

                            DataRow curveVertexActionStepRow = curveVertexActionStepTable.NewRow();
                            curveVertexActionStepTable.Rows.Add(curveVertexActionStepRow);
                            curveVertexActionStepRow["CurveIndex"] = i;
                            curveVertexActionStepRow["VertexIndex"] = j;

                            curveVertexActionStepRow["vPosX"] = step.point.vPos.X;
                            curveVertexActionStepRow["vPosY"] = step.point.vPos.Y;
                            curveVertexActionStepRow["vPosZ"] = step.point.vPos.Z;
                            curveVertexActionStepRow["inTangentX"] = step.point.inTangent.X;
                            curveVertexActionStepRow["inTangentY"] = step.point.inTangent.Y;
                            curveVertexActionStepRow["inTangentZ"] = step.point.inTangent.Z;
                            curveVertexActionStepRow["outTangentX"] = step.point.outTangent.X;
                            curveVertexActionStepRow["outTangentY"] = step.point.outTangent.Y;
                            curveVertexActionStepRow["outTangentZ"] = step.point.outTangent.Z;
                            curveVertexActionStepRow["curveAttachingPos"] = step.curveAttachingPos;



                            // Timing and easing fields follow the geometry columns; every name
                            // must match a column in GenerateAnimationSepecialDataSet, or the
                            // indexer throws.
                            curveVertexActionStepRow["TimeScaleReading"] = step.timeScaleReading;
                            curveVertexActionStepRow["SoftingStart"] = step.softingStart;
                            curveVertexActionStepRow["SoftingFinish"] = step.softingFinish;
                            curveVertexActionStepRow["SmothStart"] = step.smothStart;
                            curveVertexActionStepRow["SmothFinish"] = step.smothFinish;
                            curveVertexActionStepRow["SoftTf"] = step.softTf;
                            curveVertexActionStepRow["SoftTfm"] = step.softTfm;
                            curveVertexActionStepRow["SoftTr"] = step.softTr;
                            curveVertexActionStepRow["SoftTrm"] = step.softTrm;
                        }
                    }
                }
            }
            MemoryStream st = new MemoryStream();
            dataSet.WriteXml(st, XmlWriteMode.IgnoreSchema);
            return st;
        }

        /// <summary>
        /// Defines the schema used by GetAnimationSepecialDataSetStream. The column types decide
        /// how each value is stored, for example TimeScaleReading as int and the soft parameters as
        /// float.
        /// </summary>
        private static DataSet GenerateAnimationSepecialDataSet(string characterTypeName)
        {
            DataSet dataSet;
            dataSet = new DataSet(characterTypeName);
            DataTable curveActionTable = new DataTable("CurveActionTable");
            DataTable curveVertexActionTable = new DataTable("CurveVertexActionTable");
            DataTable curveVertexActionStepTable = new DataTable("CurveVertexActionStepTable");

            dataSet.Tables.Add(curveActionTable);
            dataSet.Tables.Add(curveVertexActionTable);
            dataSet.Tables.Add(curveVertexActionStepTable);

            curveActionTable.Columns.Add(new DataColumn("IsEnclosed", typeof(bool)));
            curveActionTable.Columns.Add(new DataColumn("IsAutoNatralizing", typeof(bool)));

            curveVertexActionTable.Columns.Add(new DataColumn("CurveIndex", typeof(int)));
            curveVertexActionTable.Columns.Add(new DataColumn("CurveAttachToIndex", typeof(int)));

            curveVertexActionStepTable.Columns.Add(new DataColumn("CurveIndex", typeof(int)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("VertexIndex", typeof(int)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("TimeScaleReading", typeof(int)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SoftingStart", typeof(bool)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SoftingFinish", typeof(bool)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SmothStart", typeof(bool)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SmothFinish", typeof(bool)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SoftTf", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SoftTfm", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SoftTr", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("SoftTrm", typeof(float)));

            curveVertexActionStepTable.Columns.Add(new DataColumn("vPosX", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("vPosY", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("vPosZ", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("inTangentX", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("inTangentY", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("inTangentZ", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("outTangentX", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("outTangentY", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("outTangentZ", typeof(float)));
            curveVertexActionStepTable.Columns.Add(new DataColumn("curveAttachingPos", typeof(float)));

            return dataSet;
        }

        #endregion

        #region Curve Edit
        /// <summary>
        /// Appends a new empty curve and a matching curve action only when the last curve already
        /// has points, so at most one empty curve sits at the end. Returns the new index (1 when
        /// there was one non-empty curve) or -1. Assumes curves is not empty and boneAction is a
        /// CurveCharacterAnimation.
        /// </summary>
        public static int AddNewCurve(CurveCharacter curveCharacter)
        {

            if (((Curve)curveCharacter.curves[curveCharacter.curves.Count - 1]).points.Count != 0)
            {
                ((CurveCharacterAnimation)curveCharacter.boneAction).curveActionObject.curveActions.Add(new CurveAction((CurveCharacterAnimation)curveCharacter.boneAction));
                curveCharacter.curves.Add(new Curve(curveCharacter));
                return curveCharacter.curves.Count - 1;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Removes curve curveIndex and the curve action at the same position, keeping both lists
        /// aligned, then fixes attachment indices in the remaining vertex tracks. Tracks attached
        /// to the removed curve become free (-1), and tracks attached to later curves shift down by
        /// one; for example, removing curve 1 turns an attachment to 3 into 2.
        /// </summary>
        public static void RemoveCurve(CurveCharacter curveCharacter, int curveIndex)
        {
            curveCharacter.curves.RemoveAt(curveIndex);
            ((CurveCharacterAnimation)curveCharacter.boneAction).curveActionObject.curveActions.RemoveAt(curveIndex);
            foreach (CurveAction curveAction in ((CurveCharacterAnimation)curveCharacter.boneAction).curveActionObject.curveActions)
            {
                if (curveAction.curveVertexActions == null)
                {
                    continue;
                }
                foreach (CurveVertexAction curveVertexAction in curveAction.curveVertexActions)
                {
                    if (curveVertexAction.curveAttachToIndex == curveIndex)
                    {
                        curveVertexAction.curveAttachToIndex = -1;
                    }
                    else if (curveVertexAction.curveAttachToIndex > curveIndex)
                    {
                        curveVertexAction.curveAttachToIndex--;
                    }
                }
                // Attachment indices are remapped on the vertices of every curve action.
            }



        }

        /// <summary>
        /// Deselects all curves, then removes empty curves one at a time, recursing until none is
        /// left. The search starts at index 1, so curve 0 is kept even when empty. Each RemoveCurve
        /// renumbers the later curves, which is why the search restarts after every removal instead
        /// of continuing the loop.
        /// </summary>
        public static void ClearEmptyCurve(CurveCharacter curveCharacter)
        {
            SetAnimationDesignCurve(curveCharacter, -1);
            int index = -1;
            for (int i = 1; i < curveCharacter.curves.Count; i++)
            {
                Curve curve = (Curve)curveCharacter.curves[i];
                if (curve.points.Count == 0)
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                RemoveCurve(curveCharacter, index);
                ClearEmptyCurve(curveCharacter);
            }

            foreach (Curve curve in curveCharacter.curves)
            {
                // Leaves every curve deselected after the removals, the same state
                // SetAnimationDesignCurve with -1 set at the start.
                curve.isSelectedForAnimationDesign = false;
            }


        }

        /// <summary>
        /// Single selection: every curve is deselected and unhighlighted, then the given curve is
        /// selected. An index outside the list, such as -1, just clears the selection.
        /// </summary>
        public static void SetAnimationDesignCurve(CurveCharacter curveCharacter, int curveIndex)
        {
            foreach (Curve curve in curveCharacter.curves)
            {
                curve.isSelectedForAnimationDesign = false;
                curve.highLightingCurveLine = false;
            }

            Curve curveSelected = curveCharacter.GetCurve(curveIndex);
            if (curveSelected != null)
            {
                curveSelected.isSelectedForAnimationDesign = true;
            }
        }
        /// <summary>
        /// Turning the highlight on affects only the given curve, which must exist because GetCurve
        /// returns null otherwise; turning it off clears the highlight on every curve regardless of
        /// curveIndex.
        /// </summary>
        public static void SetCurveHighlightStatus(CurveCharacter curveCharacter, int curveIndex, bool highlighted)
        {
            if (curveCharacter != null)
            {
                if (highlighted)
                {
                    Curve curve = curveCharacter.GetCurve(curveIndex);
                    curve.highLightingCurveLine = highlighted;
                }
                else
                {
                    foreach (Curve curve in curveCharacter.curves)
                    {
                        curve.highLightingCurveLine = highlighted;
                    }
                }

            }
        }

        /// <summary>
        /// Reports whether the curve's last point is the temporary trailing point left by AddPoint.
        /// </summary>
        public static bool IsLastPointTemperary(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = (Curve)curveCharacter.GetCurve(curveIndex);

            return curve.LastPointIsTemperary;
        }


        /// <summary>
        /// Returns the Curve's own list, not a copy, holding screen positions as the Curve last
        /// stored them.
        /// </summary>
        public static ArrayList GetCurvePointScreenPositions(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = (Curve)curveCharacter.GetCurve(curveIndex);

            return curve.curvePointScreenPositions;
        }

        /// <summary>
        /// Sets objectRadius to the largest distance of any point from the point centroid, and does
        /// so only for curve 0; other curves leave the radius unchanged. Example: points (0,0,0),
        /// (10,0,0) and (5,10,0) have centroid (5,3.33,0), so the radius is about 6.67, the
        /// distance to (5,10,0). With fewer than two points the radius falls back to 50.
        /// </summary>
        private static void ComputeObjectRadius(CurveCharacter curveCharacter, int curveIndex)
        {
            if (curveIndex == 0)//Only current support the radius of curve 0.
            {
                Curve curve = (Curve)curveCharacter.GetCurve(curveIndex);
                if (curve.points.Count > 1)
                {
                    Vector3 vCenter = Vector3.Empty;
                    foreach (CubicPoint pt in curve.points)
                    {
                        vCenter += pt.vPos;
                    }
                    vCenter *= (1f / curve.points.Count);

                    curveCharacter.objectRadius = 0;
                    foreach (CubicPoint pt in curve.points)
                    {
                        Vector3 vDist = pt.vPos - vCenter;
                        float length = vDist.Length();
                        if (length > curveCharacter.objectRadius)
                        {
                            curveCharacter.objectRadius = length;
                        }
                    }
                }
                else
                {
                    curveCharacter.objectRadius = 50f;
                }
            }
        }

        /// <summary>
        /// Removes every point and segment, reopens the curve and resets the radius to 50,
        /// reporting the removed indices 0..n-1 so the caller can update its selection. Returns
        /// false with null indices when the curve already has no points or the character is null.
        /// </summary>
        public static bool Clear(CurveCharacter curveCharacter, int curveIndex, out ArrayList deletedPointsIndexes)
        {
            deletedPointsIndexes = null;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.points.Count > 0)
                {
                    deletedPointsIndexes = new ArrayList();
                    for (int i = 0; i < curve.points.Count; i++)
                    {
                        deletedPointsIndexes.Add(i);
                    }
                    curve.points.Clear();
                    curve.segments.Clear();
                    curve.lastPointIsTemperary = false;
                    curve.isEnclosed = false;
                    // The radius is reset even when the cleared curve is not curve 0.
                    curveCharacter.objectRadius = 50f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a point given in world space to the end of an open curve; a closed curve rejects
        /// new points and the method returns false. A new temporary point replaces the previous
        /// temporary one, so at most one trailing preview point exists while drawing. The point is
        /// stored in curve space, which is the space of the root frame's first child bone, or of
        /// the root when there is no child.
        /// </summary>
        public static bool AddPoint(CurveCharacter curveCharacter, int curveIndex, Vector3 vPt, bool isTemperaryPoint, out int newPointIndex, out ArrayList modifiedPointsIndexes)
        {
            newPointIndex = -1;
            modifiedPointsIndexes = null;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);

                //Remove the last temperary point before adding a new one.
                if (!curve.isEnclosed)
                {
                    // Only a new temporary point replaces the old one; a permanent point added
                    // after a temporary one leaves it in place as an ordinary point.
                    if (isTemperaryPoint && curve.lastPointIsTemperary)
                    {
                        if (curve.points.Count > 0)
                        {
                            curve.points.RemoveAt(curve.points.Count - 1);
                        }
                        if (curve.segments.Count > 0)
                        {
                            curve.segments.RemoveAt(curve.segments.Count - 1);
                        }
                    }

                    curve.lastPointIsTemperary = isTemperaryPoint;

                    FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                    Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;
                    // The inverse of the bone's combined matrix maps the world input into curve
                    // space; if that matrix were a pure translation by (0,0,100), a world point
                    // (0,0,100) would be stored as the origin.
                    curve.points.Add(new CubicPoint(Vector3.TransformCoordinate(vPt, Matrix.Invert(mat))));
                    newPointIndex = curve.points.Count - 1;

                    // Outside modeling, with auto-naturalizing on, all tangents are solved again.
                    // Otherwise only the new point's neighbourhood is updated, and the last
                    // reported index, which is the new point itself, is dropped so callers see
                    // just the changed earlier points, or null if there are none.
                    if((!curveCharacter.isInModeling) && curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                    {
                        ComputeDataFromAllPoints(curveCharacter, curveIndex);
                    }
                    else
                    {
                        CalculateTangetsForNewPoint(curveCharacter, curveIndex, out modifiedPointsIndexes);
                        if (modifiedPointsIndexes != null)
                        {
                            if (modifiedPointsIndexes.Count > 0)
                            {
                                modifiedPointsIndexes.RemoveAt(modifiedPointsIndexes.Count - 1);
                            }
                            if (modifiedPointsIndexes.Count == 0)
                            {
                                modifiedPointsIndexes = null;
                            }
                        }
                    }
                    ComputeObjectRadius(curveCharacter, curveIndex);
                    return true;

                }
            }
            return false;
        }

        /// <summary>
        /// Makes the trailing temporary point permanent by clearing the flag; returns false when
        /// there is no temporary point.
        /// </summary>
        public static bool ComfirmTemperaryPoint(CurveCharacter curveCharacter, int curveIndex)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.lastPointIsTemperary == true)
                {
                    curve.lastPointIsTemperary = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes the trailing temporary point and returns its world position. The point before it
        /// is then removed and re-added through AddPoint as a permanent point, which rebuilds its
        /// segment and tangents as if it were the newly drawn end. Its position is taken to world
        /// space first because AddPoint expects world input. When no point remains, the radius
        /// resets to 50.
        /// </summary>
        public static bool DeleteTemperaryPoint(CurveCharacter curveCharacter, int curveIndex, out Vector3 temperaryPoint)
        {
            temperaryPoint = Vector3.Empty;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.lastPointIsTemperary == true)
                {
                    FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                    Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;
                    temperaryPoint = ((CubicPoint)curve.points[curve.points.Count - 1]).vPos;
                    // Converted to world space before the point is removed, so the caller gets a
                    // position it can feed back to AddPoint.
                    temperaryPoint.TransformCoordinate(mat);
                    curve.points.RemoveAt(curve.points.Count - 1);
                    if (curve.segments.Count > 0)
                    {
                        curve.segments.RemoveAt(curve.segments.Count - 1);
                    }

                    if (curve.points.Count > 0)
                    {
                        Vector3 lastPoint = ((CubicPoint)curve.points[curve.points.Count - 1]).vPos;
                        lastPoint.TransformCoordinate(mat);
                        curve.points.RemoveAt(curve.points.Count - 1);
                        if (curve.segments.Count > 0)
                        {
                            curve.segments.RemoveAt(curve.segments.Count - 1);
                        }
                        int newPointIndex;
                        ArrayList modifiedPointsIndexes;
                        CurveCharacter.AddPoint(curveCharacter, curveIndex, lastPoint, false, out newPointIndex, out modifiedPointsIndexes);
                    }
                    else
                    {
                        curveCharacter.objectRadius = 50f;
                    }

                    // AddPoint already set the flag to false; clearing it here also covers the
                    // branch where no point remained.
                    curve.lastPointIsTemperary = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes one point, and a closed curve left with fewer than three points is reopened.
        /// With openingCurve on a closed curve, the loop is cut at the gap so the point that
        /// followed the removed one becomes the start: removing index 2 from a closed 0,1,2,3,4
        /// leaves 0,1,3,4, which is reordered to 3,4,0,1. Tangents or segments are rebuilt
        /// afterwards.
        /// </summary>
        public static bool DeletePoint(CurveCharacter curveCharacter, int curveIndex, int index, bool openingCurve)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (-1 < index && index < curve.points.Count)
                {
                    curve.points.RemoveAt(index);
                    if (curve.points.Count < 3 && curve.isEnclosed)
                    {
                        curve.isEnclosed = false;
                    }
                    if (openingCurve && curve.isEnclosed)
                    {
                        curve.isEnclosed = false;
                        ArrayList newCurvePoints = new ArrayList();
                        for (int i = index; i < curve.points.Count; i++)
                        {
                            newCurvePoints.Add(curve.points[i]);
                        }

                        for (int i = 0; i < index; i++)
                        {
                            newCurvePoints.Add(curve.points[i]);
                        }

                        curve.points = newCurvePoints;
                    }
                    // Unlike AddPoint and InsertPoint, this choice does not look at isInModeling.
                    if (curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                    {
                        ComputeDataFromAllPoints(curveCharacter, curveIndex);
                    }
                    else
                    {
                        SetupCurveSegment(curveCharacter, curveIndex);
                    }
                    ComputeObjectRadius(curveCharacter, curveIndex);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts a point at a normalized position strictly between 0 and 1 along the whole curve.
        /// The position is evaluated in world space, mapped back to curve space, and inserted after
        /// the start point of the segment it falls on. Positions within 1% of the segment's chord
        /// length from either end are rejected; on a chord 200 units long, a hit 1.5 units from an
        /// end returns false. The new point's tangent is then smoothed from its neighbours.
        /// </summary>
        public static bool InsertPoint(CurveCharacter curveCharacter, int curveIndex, float lengthFromCurveStartPoint, out int newPointIndex)
        {
            newPointIndex = -1;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (0f < lengthFromCurveStartPoint && lengthFromCurveStartPoint < 1f)
                {
                    FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                    Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;
                    Vector3 vPosition;
                    Vector3 tangent;
                    int segmentIndex;
                    curveCharacter.GetPoint(curveIndex, lengthFromCurveStartPoint, true, out vPosition, out tangent, out segmentIndex);

                    if (-1 < segmentIndex && segmentIndex < curve.segments.Count)
                    {
                        int index1, index2;
                        index1 = segmentIndex;
                        index2 = segmentIndex + 1;
                        CubicPoint cpt1 = (CubicPoint)curve.points[index1];
                        // On a closed curve, the last segment runs from the last point back to
                        // point 0.
                        CubicPoint cpt2 = (index2 > curve.points.Count - 1) ? (CubicPoint)curve.points[0] : (CubicPoint)curve.points[index2];
                        Vector3 inputVecPoint = Vector3.TransformCoordinate(vPosition, Matrix.Invert(mat));
                        float val = (cpt1.vPos - cpt2.vPos).Length();
                        if (val > 0f)
                        {
                            float val1 = (inputVecPoint - cpt1.vPos).Length();
                            float val2 = (inputVecPoint - cpt2.vPos).Length();
                            if (val1 / val < 0.01f || val2 / val < 0.01f)
                            {
                                return false;
                            }
                        }
                        // A hit on the closing segment of a closed curve is appended at the end,
                        // so the point sits between the last point and point 0.
                        if (index2 > curve.points.Count - 1 && curve.isEnclosed)
                        {
                            curve.points.Add(new CubicPoint(inputVecPoint));
                            if((!curveCharacter.isInModeling) && curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                            {
                                ComputeDataFromAllPoints(curveCharacter, curveIndex);
                            }
                            else
                            {
                                SetupCurveSegment(curveCharacter, curveIndex);
                            }


                            CurveCharacter.NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, curve.points.Count - 1);
                            ComputeObjectRadius(curveCharacter, curveIndex);
                            newPointIndex = curve.points.Count - 1;
                        }
                        else
                        {
                            curve.points.Insert(index2, new CubicPoint(inputVecPoint));
                            if((!curveCharacter.isInModeling) && curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                            {
                                ComputeDataFromAllPoints(curveCharacter, curveIndex);
                            }
                            else
                            {
                                SetupCurveSegment(curveCharacter, curveIndex);
                            }


                            CurveCharacter.NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, index2);
                            ComputeObjectRadius(curveCharacter, curveIndex);
                            newPointIndex = index2;
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Cuts a closed curve open after point index, so the following point becomes the start: a
        /// closed 0,1,2,3 opened at index 1 becomes 2,3,0,1. Opening at the last point wraps to 0
        /// and keeps the order unchanged. Returns false for open curves or invalid indices.
        /// </summary>
        public static bool OpenCurveAt(CurveCharacter curveCharacter, int curveIndex, int index)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.isEnclosed && -1 < index && index < curve.points.Count)
                {
                    curve.isEnclosed = false;
                    ArrayList newCurvePoints = new ArrayList();
                    index += 1;
                    if (index > curve.points.Count - 1)
                    {
                        index = 0;
                    }

                    for (int i = index; i < curve.points.Count; i++)
                    {
                        newCurvePoints.Add(curve.points[i]);
                    }

                    for (int i = 0; i < index; i++)
                    {
                        newCurvePoints.Add(curve.points[i]);
                    }

                    curve.points = newCurvePoints;
                    if (curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                    {
                        ComputeDataFromAllPoints(curveCharacter, curveIndex);
                    }
                    else
                    {
                        SetupCurveSegment(curveCharacter, curveIndex);
                    }
                    ComputeObjectRadius(curveCharacter, curveIndex);

                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Scales the listed points about the frame given by scaleMatrix. Each point goes from
        /// curve space to world (mat), into the scale frame (inverse scaleMatrix), is scaled by
        /// vScale, and then goes back to world and to curve space; with DirectX row vectors the
        /// leftmost matrix applies first. Out-of-range indices are skipped, and only the valid ones
        /// are reported in modifiedPointsIndexes.
        /// </summary>
        public static void ScalePoints(CurveCharacter curveCharacter, int curveIndex, int[] pointIndices, Vector3 vScale, Matrix scaleMatrix, bool natralizing, out ArrayList modifiedPointsIndexes)
        {
            modifiedPointsIndexes = null;

            if (curveCharacter != null)
            {
                if (pointIndices != null && pointIndices.Length > 0)
                {

                    FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                    Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;

                    Curve curve = curveCharacter.GetCurve(curveIndex);
                    if (curve != null)
                    {
                        if (curve.points.Count > 0)
                        {
                            modifiedPointsIndexes = new ArrayList();
                            foreach (int index in pointIndices)
                            {
                                if (curve.points.Count > index && index > -1)
                                {
                                    CubicPoint pt = (CubicPoint)curve.points[index];

                                    Matrix mat1 = Matrix.Scaling(vScale);
                                    Vector3 vec = pt.vPos;
                                    vec.TransformCoordinate(mat * Matrix.Invert(scaleMatrix) * mat1 * scaleMatrix * Matrix.Invert(mat));
                                    pt.vPos = vec;

                                    // Optional local smoothing of this point's tangent from its
                                    // neighbours, before the tangents or lengths are refreshed.
                                    if (natralizing)
                                    {
                                        CurveCharacter.NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, index);
                                    }
                                    modifiedPointsIndexes.Add(index);
                                    // Tangents or lengths are rebuilt after each point rather than
                                    // once at the end, so the curve is current before the next
                                    // listed point is processed.
                                    if (curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                                    {
                                        ComputeDataFromAllPoints(curveCharacter, curveIndex);
                                    }
                                    else
                                    {
                                        CurveCharacter.ComputeSegmentLength(curveCharacter, curveIndex);
                                    }

                                }
                            }
                            ComputeObjectRadius(curveCharacter, curveIndex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Single-point form of MovePoints.
        /// </summary>
        public static void MovePoint(CurveCharacter curveCharacter, int curveIndex, int index, Vector3 vMove, bool natralizing, out ArrayList modifiedPointsIndexes)
        {
            MovePoints(curveCharacter, curveIndex, new int[] { index }, vMove, natralizing, out modifiedPointsIndexes);
        }

        /// <summary>
        /// Moves the listed points by a world-space offset. TransformNormal turns the offset into
        /// curve space using only the rotation and scale of the inverse bone matrix, which is right
        /// for a displacement. A duplicated index moves that point more than once.
        /// </summary>
        public static void MovePoints(CurveCharacter curveCharacter, int curveIndex, int[] pointIndices, Vector3 vMove, bool natralizing, out ArrayList modifiedPointsIndexes)
        {
            modifiedPointsIndexes = null;

            if (curveCharacter != null)
            {
                if (pointIndices != null && pointIndices.Length > 0)
                {


                    FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                    Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;

                    Curve curve = curveCharacter.GetCurve(curveIndex);
                    if (curve != null)
                    {
                        if (curve.points.Count > 0)
                        {
                            modifiedPointsIndexes = new ArrayList();
                            foreach (int index in pointIndices)
                            {
                                if (curve.points.Count > index && index > -1)
                                {
                                    CubicPoint pt = (CubicPoint)curve.points[index];
                                    pt.vPos += Vector3.TransformNormal(vMove, Matrix.Invert(mat));
                                    if (natralizing)
                                    {
                                        CurveCharacter.NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, index);
                                    }
                                    modifiedPointsIndexes.Add(index);
                                    if (curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                                    {
                                        ComputeDataFromAllPoints(curveCharacter, curveIndex);
                                    }
                                    else
                                    {
                                        CurveCharacter.ComputeSegmentLength(curveCharacter, curveIndex);
                                    }

                                }
                            }
                            ComputeObjectRadius(curveCharacter, curveIndex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rotates the listed points by angle, in radians as the Matrix rotation functions take it,
        /// about the X, Y or Z axis (axisIndex 0, 1 or 2) of the frame rotateMatrix. For any other
        /// axisIndex, rotation equals rotateMatrix, the composite reduces to mat times its inverse,
        /// and the points stay where they are. Tangents are not rotated here; auto-naturalizing
        /// curves recompute them.
        /// </summary>
        public static void RotatePoints(CurveCharacter curveCharacter, int curveIndex, int[] pointIndices, float angle, int axisIndex, Matrix rotateMatrix)
        {

            if (curveCharacter != null)
            {
                if (pointIndices != null && pointIndices.Length > 0)
                {

                    FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                    Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;

                    Matrix rotation = rotateMatrix;
                    switch (axisIndex)
                    {
                        case 0:
                            // The axis rotation is applied before rotateMatrix, so the axis is
                            // taken in the frame's own orientation.
                            rotation = Matrix.RotationX(angle) * rotateMatrix;
                            break;
                        case 1:
                            rotation = Matrix.RotationY(angle) * rotateMatrix;
                            break;
                        case 2:
                            rotation = Matrix.RotationZ(angle) * rotateMatrix;
                            break;
                    }

                    // Composite path: curve space to world (mat), into the frame (inverse
                    // rotateMatrix), rotate there, then back to world and back to curve space.
                    Matrix transformationMatrix = mat * Matrix.Invert(rotateMatrix) * rotation * Matrix.Invert(mat);

                    Curve curve = curveCharacter.GetCurve(curveIndex);
                    if (curve != null)
                    {
                        if (curve.points.Count > 0)
                        {

                            foreach (int index in pointIndices)
                            {
                                if (curve.points.Count > index && index > -1)
                                {
                                    CubicPoint pt = (CubicPoint)curve.points[index];
                                    Vector3 point = pt.vPos;

                                    point.TransformCoordinate(transformationMatrix);

                                    pt.vPos = point;
                                    if (curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                                    {
                                        ComputeDataFromAllPoints(curveCharacter, curveIndex);
                                    }
                                    else
                                    {
                                        CurveCharacter.ComputeSegmentLength(curveCharacter, curveIndex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets both tangents of one point from world-space vectors, converting them with
        /// TransformNormal so that the inverse bone matrix's translation does not apply, and
        /// returns Curve.UpdateTangent's result. The curve must exist.
        /// </summary>
        public static bool UpdateTangent(CurveCharacter curveCharacter, int curveIndex, int pointIndex, Vector3 inTangent, Vector3 outTangent)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                Matrix mat = Matrix.Invert(boneInModelingSpace.CombinedTransformationMatrix);
                inTangent = Vector3.TransformNormal(inTangent, mat);
                outTangent = Vector3.TransformNormal(outTangent, mat);
                return curve.UpdateTangent(pointIndex, inTangent, outTangent, curveCharacter.lineList);

            }
            return false;
        }

        /// <summary>
        /// Extends an open curve by its newest point without a full solve. With two points, both
        /// tangents come from the chord P1-P0. With three or more, the last three points set new
        /// tangents for the last two, holding the earlier point's out-tangent fixed. Only the
        /// segment between the last two points is added. The returned indices list every point
        /// whose tangent was set, or just 0 for a lone first point.
        /// </summary>
        private static void CalculateTangetsForNewPoint(CurveCharacter curveCharacter, int curveIndex, out ArrayList modifiedPointsIndexes)
        {
            modifiedPointsIndexes = null;
            Curve curve = curveCharacter.GetCurve(curveIndex);
            if (curve.points.Count > 1)
            {
                if (curve.points.Count > 2)
                {
                    CubicPoint cpt0 = (CubicPoint)curve.points[curve.points.Count - 3];
                    CubicPoint cpt1 = (CubicPoint)curve.points[curve.points.Count - 2];
                    CubicPoint cpt2 = (CubicPoint)curve.points[curve.points.Count - 1];
                    // Worked example: P0=(0,0,0) with a zero out-tangent, P1=(1,0,0) and
                    // P2=(2,0,0) give dt12=(3,0,0) and dt20=(6,0,0), so P2's tangent is (4*3-6)/7
                    // = (6/7,0,0).
                    Vector3 dt12 = 3f * (cpt2.vPos - cpt1.vPos);
                    Vector3 dt20 = 3f * (cpt2.vPos - cpt0.vPos) - cpt0.outTangent;

                    cpt2.Tangent = ((((4f) * dt12) - dt20) * (1f / 7f));
                    cpt1.Tangent = dt12 - (2f) * cpt2.inTangent;

                    modifiedPointsIndexes = new ArrayList();
                    modifiedPointsIndexes.Add(curve.points.Count - 3);
                    modifiedPointsIndexes.Add(curve.points.Count - 2);
                    modifiedPointsIndexes.Add(curve.points.Count - 1);

                }
                else
                {
                    CubicPoint cpt0 = (CubicPoint)curve.points[0];
                    CubicPoint cpt1 = (CubicPoint)curve.points[1];
                    cpt0.Tangent = cpt1.vPos - cpt0.vPos;
                    // P1 takes the value that P0's out-tangent has after the assignment above.
                    cpt1.Tangent = cpt0.outTangent;
                    modifiedPointsIndexes = new ArrayList();
                    modifiedPointsIndexes.Add(0);
                    modifiedPointsIndexes.Add(1);

                }
                curve.AddSegment(new CubicCurveSegment((CubicPoint)curve.points[curve.points.Count - 2], (CubicPoint)curve.points[curve.points.Count - 1]), curveCharacter.lineList);
                ComputeSegmentLength(curveCharacter, curveIndex);
            }
            else
            {

                if (curve.points.Count > 0)
                {
                    modifiedPointsIndexes = new ArrayList();
                    modifiedPointsIndexes.Add(0);
                }
            }
        }

        /// <summary>
        /// Replaces all points with the given positions, used as curve-space values without any
        /// transform, then solves tangents and segments and updates the radius.
        /// </summary>
        public static void InitializeCurveFromPoints_NotUsed(CurveCharacter curveCharacter, int curveIndex, ArrayList vPts)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            curve.points.Clear();
            curve.segments.Clear();
            foreach (Vector3 pt in vPts)
            {
                curve.points.Add(new CubicPoint(pt));
            }
            ComputeDataFromAllPoints(curveCharacter, curveIndex);
            ComputeObjectRadius(curveCharacter, curveIndex);
        }

        /// <summary>
        /// Full rebuild: segments are cleared first, then tangents are solved and segments rebuilt
        /// when there are at least two points. With zero or one point the curve is left with no
        /// segments.
        /// </summary>
        public static void ComputeDataFromAllPoints(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            curve.segments.Clear();
            if (curve.points.Count > 1)
            {
                CalculateTangentsFromAllPoints(curveCharacter, curveIndex);
                SetupCurveSegment(curveCharacter, curveIndex);

            }


        }

        /// <summary>
        /// Rebuilds segments from the current points and stored tangents, then the lengths;
        /// tangents are not changed.
        /// </summary>
        public static void SetupCurveSegment(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);

            curve.SetupSegments(curveCharacter.lineList);
            ComputeSegmentLength(curveCharacter, curveIndex);
        }




        /// <summary>
        /// Under 20 points the exact linear solve is used. From 20 points up, four sweeps of local
        /// smoothing over every point stand in for it, each point taking its tangent from its
        /// neighbours as they are at that moment. Curves with fewer than two points are left alone.
        /// </summary>
        private static void CalculateTangentsFromAllPoints(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);

            if (curve.points.Count > 1)
            {
                if(curve.points.Count<20)
                {
                    CalculateTangentsFromAllPointsOnePass(curveCharacter, curveIndex);
                }
                else
                {
                    for (int pass = 0; pass < 4; pass++)
                    {
                        for (int i = 0; i < curve.points.Count; i++)
                        {

                            CurveCharacter.NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, i);
                        }
                    }
                }
            }
        }

        private static void CalculateTangentsFromAllPointsOnePass(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            CalculateTangentsFromAllPointsOnePass(curve);
        }

        /// <summary>
        /// Solves for tangents that make the second derivative continuous at each point. Interior
        /// rows form the 1-4-1 system T[i-1]+4T[i]+T[i+1] = 3(P[i+1]-P[i-1]). Open ends use 2T0+T1
        /// = 3(P1-P0) and T[n-2]+2T[n-1] = 3(P[n-1]-P[n-2]), which zero the second derivative
        /// there. Closed curves with more than two points use the wrap-around rows built below. X,
        /// Y and Z share the matrix as three right-hand columns.
        /// </summary>
        public static void CalculateTangentsFromAllPointsOnePass(Curve curve)
        {
            ArrayList curvePoints = curve.points;

            double[,] matrix = new double[curvePoints.Count, curvePoints.Count];
            double[,] vector = new double[curvePoints.Count, 3];

            for (int paramIndex = 0; paramIndex < curvePoints.Count; paramIndex++)
            {

                for (int i = 0; i < curvePoints.Count; i++)
                {
                    matrix[paramIndex, i] = 0;
                }
                if (paramIndex == 0)
                {
                    // Closed-curve first row: coefficients in columns 0, n-2 and n-1, with
                    // right-hand side 3(P0-P[n-2]) set in the loop below.
                    if (curve.isEnclosed && curve.points.Count > 2)
                    {
                        matrix[paramIndex, 0] = 1;
                        matrix[paramIndex, curvePoints.Count - 2] = 1;
                        matrix[paramIndex, curvePoints.Count - 1] = 4;
                    }
                    else
                    {
                        matrix[paramIndex, 0] = 2;
                        matrix[paramIndex, 1] = 1;
                    }
                }
                else if (paramIndex == curvePoints.Count - 1)
                {
                    // Closed-curve last row: coefficients in columns 0, 1 and n-1, with right-hand
                    // side 3(P1-P[n-1]).
                    if (curve.isEnclosed && curve.points.Count > 2)
                    {
                        matrix[paramIndex, 0] = 4;
                        matrix[paramIndex, 1] = 1;
                        matrix[paramIndex, curvePoints.Count - 1] = 1;
                    }
                    else
                    {
                        matrix[paramIndex, curvePoints.Count - 2] = 1;
                        matrix[paramIndex, curvePoints.Count - 1] = 2;
                    }

                }
                else
                {
                    matrix[paramIndex, paramIndex - 1] = 1;
                    matrix[paramIndex, paramIndex] = 4;
                    matrix[paramIndex, paramIndex + 1] = 1;
                }
            }


            // Right-hand sides, one row per point, split into X, Y and Z columns.
            for (int paramIndex = 0; paramIndex < curvePoints.Count; paramIndex++)
            {
                Vector3 vectorLeft;
                if (paramIndex == 0)
                {
                    if (curve.isEnclosed && curve.points.Count > 2)
                    {
                        vectorLeft = 3f * (((CubicPoint)curvePoints[0]).vPos - ((CubicPoint)curvePoints[curvePoints.Count - 2]).vPos);
                    }
                    else
                    {
                        vectorLeft = 3f * (((CubicPoint)curvePoints[1]).vPos - ((CubicPoint)curvePoints[0]).vPos);
                    }
                }
                else if (paramIndex == curvePoints.Count - 1)
                {
                    if (curve.isEnclosed && curve.points.Count > 2)
                    {
                        vectorLeft = 3f * (((CubicPoint)curvePoints[1]).vPos - ((CubicPoint)curvePoints[curvePoints.Count - 1]).vPos);
                    }
                    else
                    {
                        vectorLeft = 3f * (((CubicPoint)curvePoints[curvePoints.Count - 1]).vPos - ((CubicPoint)curvePoints[curvePoints.Count - 2]).vPos);
                    }
                }
                else
                {
                    vectorLeft = 3f * (((CubicPoint)curvePoints[paramIndex + 1]).vPos - ((CubicPoint)curvePoints[paramIndex - 1]).vPos);
                }

                vector[paramIndex, 0] = vectorLeft.X;
                vector[paramIndex, 1] = vectorLeft.Y;
                vector[paramIndex, 2] = vectorLeft.Z;
            }

            //resolve the matrix and put the vector into source
            SortMatrix(matrix, vector);

            // SortMatrix leaves the matrix diagonal, so each tangent is its row's right-hand side
            // divided by the diagonal entry. Worked case for two open points with chord d=P1-P0:
            // rows [2,1] and [1,2], both with side 3d, reduce to diagonals 3 and 6 with sides 3d
            // and 6d, so both tangents equal d.
            for (int j = 0; j < curvePoints.Count; j++)
            {
                ((CubicPoint)curvePoints[j]).Tangent = new Vector3((float)vector[j, 0], (float)vector[j, 1], (float)vector[j, 2]) * (1 / (float)matrix[j, j]);
            }
        }

        /// <summary>
        /// Reduces M to a diagonal matrix in place, applying the same row operations to the
        /// right-hand sides N. The first sweep walks the columns from last to second and clears
        /// entries above the pivot row; the second walks from first to second-last and clears
        /// entries below. It uses no row exchanges, so each pivot M[j,j] has to be nonzero when it
        /// is used. The diagonal values are scaled along the way and are not 1.
        /// </summary>
        private static void SortMatrix(double[,] M, double[,] N)
        {
            int MR = M.GetLength(0);
            int NC = N.GetLength(1);
            for (int j = MR; j > 1; j--)
            {
                for (int i = 0; i < j - 1; i++)
                {
                    if (M[i, j - 1] != 0)
                    {
                        double lastitemInColumn = M[i, j - 1];
                        for (int k = 0; k < j; k++)
                        {
                            // Row i is scaled so its entry in column j-1 equals the pivot, and
                            // then the pivot row is subtracted; with pivot 2 and entry 1, row
                            // [2,1] against pivot row [1,2] becomes [3,0].
                            M[i, k] = M[i, k] * M[j - 1, j - 1] / lastitemInColumn - M[j - 1, k];
                        }
                        for (int k = 0; k < NC; k++)
                        {
                            N[i, k] = N[i, k] * M[j - 1, j - 1] / lastitemInColumn - N[j - 1, k];

                        }
                    }
                }
            }
            for (int j = MR; j > 1; j--)
            {
                for (int i = MR - j + 1; i < MR; i++)
                {
                    if (M[i, MR - j] != 0)
                    {
                        double lastitemInColumn = M[i, MR - j];
                        for (int k = MR - j; k < MR; k++)
                        {
                            M[i, k] = M[i, k] * M[MR - j, MR - j] / lastitemInColumn - M[MR - j, k];
                        }
                        for (int k = 0; k < NC; k++)
                        {
                            N[i, k] = N[i, k] * M[MR - j, MR - j] / lastitemInColumn - N[MR - j, k];
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Closes an open curve of three or more points by joining the last point to point 0. New
        /// tangents for those two points are solved with their outer neighbours (P[n-2] and P1)
        /// held fixed, and only the closing segment is added. The reported indices are n-2, n-1, 0
        /// and 1, which repeat index 1 when there are exactly three points. Returns false when the
        /// curve is already closed or too short.
        /// </summary>
        public static bool CloseSpline(CurveCharacter curveCharacter, int curveIndex, out ArrayList modifiedPointsIndexes)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            if (!curve.isEnclosed && curve.points.Count > 2)
            {
                curve.isEnclosed = true;
                // A trailing temporary point becomes a permanent point of the closed loop.
                curve.lastPointIsTemperary = false;
                CubicPoint cpt0 = (CubicPoint)curve.points[curve.points.Count - 2];
                CubicPoint cpt1 = (CubicPoint)curve.points[curve.points.Count - 1];
                CubicPoint cpt2 = (CubicPoint)curve.points[0];
                CubicPoint cpt3 = (CubicPoint)curve.points[1];

                Vector3 dt13 = 3f * cpt3.vPos - 3f * cpt1.vPos - cpt3.inTangent;
                Vector3 dt02 = 3f * cpt2.vPos - 3f * cpt0.vPos - cpt0.outTangent;

                // tan2, for the first point, and tan1, for the last point, come from solving the
                // two continuity equations in closed form; tan1 uses tan2 as just computed.
                Vector3 tan2 = (4f * dt13 - dt02) * (1f / 15f);
                Vector3 tan1 = dt13 - 4f * tan2;
                cpt2.Tangent = tan2;
                cpt1.Tangent = tan1;

                curve.AddSegment(new CubicCurveSegment(cpt1, cpt2), curveCharacter.lineList);
                ComputeSegmentLength(curveCharacter, curveIndex);
                modifiedPointsIndexes = new ArrayList();
                modifiedPointsIndexes.Add(curve.points.Count - 2);
                modifiedPointsIndexes.Add(curve.points.Count - 1);
                modifiedPointsIndexes.Add(0);
                modifiedPointsIndexes.Add(1);
                return true;
            }
            modifiedPointsIndexes = null;
            return false;
        }

        /// <summary>
        /// Smooths one point's tangent only when IsPointNatralized reports it is not yet smooth,
        /// repeating the local step ten times and then refreshing segment lengths. Returns false
        /// for curves with fewer than two points, invalid indices, or points that are already
        /// smooth.
        /// </summary>
        public static bool NaturalizeAtPoint(CurveCharacter curveCharacter, int curveIndex, int index)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.NumPoints > 1 && -1 < index && index < curve.points.Count)
                {
                    if (!IsPointNatralized(curveCharacter, curveIndex, index))
                    {
                        for (int i = 0; i < 10; i++)
                        {
                            NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, index);
                        }
                        CurveCharacter.ComputeSegmentLength(curveCharacter, curveIndex);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Runs the whole-curve tangent solve unless every point already passes IsPointNatralized,
        /// then reports every point index as modified. Returns false, with null indices, when
        /// nothing was done.
        /// </summary>
        public static bool NaturalizeAllTangents(CurveCharacter curveCharacter, int curveIndex, out ArrayList modifiedPointsIndexes)
        {
            modifiedPointsIndexes = null;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.NumPoints > 1)
                {
                    if (!IsNatralized(curveCharacter, curveIndex))
                    {
                        CalculateTangentsFromAllPoints(curveCharacter, curveIndex);
                        CurveCharacter.ComputeSegmentLength(curveCharacter, curveIndex);

                        modifiedPointsIndexes = new ArrayList();
                        for (int i = 0; i < curve.points.Count; i++)
                        {
                            modifiedPointsIndexes.Add(i);
                        }
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Alternative to NaturalizeAllTangents that runs ten sweeps of local smoothing over all
        /// points instead of the linear solve.
        /// </summary>
        public static bool NaturalizeAllTangents_1(CurveCharacter curveCharacter, int curveIndex, out ArrayList modifiedPointsIndexes)
        {
            modifiedPointsIndexes = null;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.NumPoints > 1)
                {
                    if (!IsNatralized(curveCharacter, curveIndex))
                    {
                        for (int pass = 0; pass < 10; pass++)
                        {
                            for (int i = 0; i < curve.points.Count; i++)
                            {

                                CurveCharacter.NaturalizeOnePointTangentFromNeighbourPoints(curveCharacter, curveIndex, i);
                            }
                        }
                        CurveCharacter.ComputeSegmentLength(curveCharacter, curveIndex);

                        modifiedPointsIndexes = new ArrayList();
                        for (int i = 0; i < curve.points.Count; i++)
                        {
                            modifiedPointsIndexes.Add(i);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True only when every point passes IsPointNatralized, stopping at the first failure; an
        /// empty curve counts as smooth.
        /// </summary>
        private static bool IsNatralized(CurveCharacter curveCharacter, int curveIndex)
        {
            bool isNatralized = true;
            Curve curve = curveCharacter.GetCurve(curveIndex);

            for (int index = 0; index < curve.points.Count; index++)
            {
                if (!IsPointNatralized(curveCharacter, curveIndex, index))
                {
                    isNatralized = false;
                    break;
                }
            }
            return isNatralized;
        }

        /// <summary>
        /// A point is smooth when its in- and out-tangents agree under IsTwoVectorsTheSame, neither
        /// is zero, and the curve bends evenly through it. Interior points, and both ends of a
        /// closed curve, need matching second derivatives on either side; open-curve ends need a
        /// second derivative near zero. The end test divides by the chord length, so a
        /// second-derivative length of 0.05 on a chord of 10 gives 0.005, above the 0.001 limit,
        /// and the point fails. A zero-length chord skips that test.
        /// </summary>
        private static bool IsPointNatralized(CurveCharacter curveCharacter, int curveIndex, int index)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);

            int index1 = index;
            bool isNatralized = true;
            CubicPoint cpt = (CubicPoint)curve.points[index1];
            if (!CurveCharacter.IsTwoVectorsTheSame(cpt.inTangent, cpt.outTangent) || (cpt.inTangent == Vector3.Empty) || (cpt.outTangent == Vector3.Empty))
            {
                isNatralized = false;
            }
            else
            {
                if (index1 == 0 || index1 == curve.points.Count - 1)
                {
                    if (curve.isEnclosed)
                    {
                        if (index1 == 0)
                        {
                            CubicPoint pt0 = (CubicPoint)curve.points[curve.points.Count - 1];
                            CubicPoint pt1 = (CubicPoint)curve.points[0];
                            CubicPoint pt2 = (CubicPoint)curve.points[1];
                            if (!CurveCharacter.IsMiddlePointNatralized(pt0, pt1, pt2))
                            {
                                isNatralized = false;
                            }
                        }
                        else
                        {
                            CubicPoint pt0 = (CubicPoint)curve.points[curve.points.Count - 2];
                            CubicPoint pt1 = (CubicPoint)curve.points[curve.points.Count - 1];
                            CubicPoint pt2 = (CubicPoint)curve.points[0];
                            if (!CurveCharacter.IsMiddlePointNatralized(pt0, pt1, pt2))
                            {
                                isNatralized = false;
                            }
                        }
                    }
                    else
                    {
                        if (curve.points.Count > 1)
                        {
                            if (index1 == 0)
                            {
                                CubicPoint pt0 = (CubicPoint)curve.points[0];
                                CubicPoint pt1 = (CubicPoint)curve.points[1];
                                float fLength = (pt0.vPos - pt1.vPos).Length();
                                if (fLength > 0f)
                                {
                                    // Second derivative at the start of the first cubic Hermite
                                    // segment: 6(P1-P0) - 4T0 - 2T1.
                                    Vector3 dt = -6f * pt0.vPos + 6f * pt1.vPos - 4f * pt0.outTangent - 2f * pt1.inTangent;
                                    if ((dt.Length() / fLength) > 0.001f)
                                    {
                                        isNatralized = false;
                                    }
                                }

                            }
                            else
                            {
                                CubicPoint pt0 = (CubicPoint)curve.points[curve.points.Count - 2];
                                CubicPoint pt1 = (CubicPoint)curve.points[curve.points.Count - 1];
                                float fLength = (pt0.vPos - pt1.vPos).Length();
                                if (fLength > 0f)
                                {
                                    // Second derivative at the end of the last segment: 6(P0-P1) +
                                    // 2T0 + 4T1.
                                    Vector3 dt = 6f * pt0.vPos - 6f * pt1.vPos + 2f * pt0.outTangent + 4f * pt1.inTangent;
                                    if ((dt.Length() / fLength) > 0.001f)
                                    {
                                        isNatralized = false;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {

                    CubicPoint pt0 = (CubicPoint)curve.points[index1 - 1];
                    CubicPoint pt1 = (CubicPoint)curve.points[index1];
                    CubicPoint pt2 = (CubicPoint)curve.points[index1 + 1];

                    if (!CurveCharacter.IsMiddlePointNatralized(pt0, pt1, pt2))
                    {
                        isNatralized = false;
                    }
                }
            }
            return isNatralized;
        }
        /// <summary>
        /// Compares the second derivative at the end of the segment arriving at pt1 (dt01) with the
        /// one at the start of the segment leaving it (dt21), using the Hermite formulas;
        /// near-equal values mean the curve bends continuously through pt1.
        /// </summary>
        private static bool IsMiddlePointNatralized(CubicPoint pt0, CubicPoint pt1, CubicPoint pt2)
        {

            bool isNatralized = true;
            Vector3 dt01 = 6f * pt0.vPos - 6f * pt1.vPos + 2f * pt0.outTangent + 4f * pt1.inTangent;
            Vector3 dt21 = -6f * pt1.vPos + 6f * pt2.vPos - 4f * pt1.outTangent - 2f * pt2.inTangent;

            if (!CurveCharacter.IsTwoVectorsTheSame(dt01, dt21))
            {
                isNatralized = false;
            }
            return isNatralized;
        }

        /// <summary>
        /// Tolerant equality. The lengths may differ by at most 10% of the longer one, so 10 and
        /// 9.2 pass but 10 and 8.5 fail, and when both are nonzero the angle between them must be
        /// at most 1 degree. Two zero vectors count as the same, while one zero and one nonzero
        /// vector fail the length test.
        /// </summary>
        private static bool IsTwoVectorsTheSame(Vector3 dt01, Vector3 dt10)
        {
            bool isNatralized = true;
            float fLength0 = dt01.Length();
            float fLength1 = dt10.Length();
            if (fLength0 != 0f || fLength1 != 0f)
            {
                float deltaLength = Math.Abs((fLength0 - fLength1) / Math.Max(fLength0, fLength1));
                if (deltaLength > 0.1f)
                {
                    isNatralized = false;
                }
            }
            if (fLength0 != 0f && fLength1 != 0f)
            {
                if (Math.Abs(My3DUtil.GetAngleBetweenTwoVectors(dt01, dt10)) > Geometry.DegreeToRadian(1f))
                {
                    isNatralized = false;
                }
            }
            return isNatralized;
        }

        /// <summary>
        /// Sets one point's tangent from its neighbours, wrapping around on closed curves so that
        /// point 0 uses the last point as its predecessor. Interior points use
        /// GetMiddlePointTangent. The ends of an open curve with three or more points take the
        /// tangent that zeroes the second derivative there: T0 = (3(P1-P0) - T1in)/2 at the start,
        /// and the mirror form at the end. An open curve of exactly two points falls back to the
        /// full solve, and a single point is left alone.
        /// </summary>
        private static void NaturalizeOnePointTangentFromNeighbourPoints(CurveCharacter curveCharacter, int curveIndex, int index)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (-1 < index && index < curve.points.Count)
                {
                    CubicPoint cpt = (CubicPoint)curve.points[index];

                    if (curve.isEnclosed)
                    {
                        int index0 = index - 1;
                        if (index0 < 0)
                        {
                            index0 = curve.points.Count - 1;
                        }

                        CubicPoint cpt0 = (CubicPoint)curve.points[index0];

                        int index2 = index + 1;
                        if (index2 > curve.points.Count - 1)
                        {
                            index2 = 0;
                        }
                        CubicPoint cpt2 = (CubicPoint)curve.points[index2];
                        cpt.Tangent = GetMiddlePointTangent(cpt0, cpt2);
                    }
                    else
                    {
                        if (index > 0 && index < curve.points.Count - 1 && curve.points.Count > 2)
                        {
                            int index0 = index - 1;
                            CubicPoint cpt0 = (CubicPoint)curve.points[index0];

                            int index2 = index + 1;
                            CubicPoint cpt2 = (CubicPoint)curve.points[index2];
                            cpt.Tangent = GetMiddlePointTangent(cpt0, cpt2);

                        }
                        else
                        {
                            if (curve.points.Count > 1)
                            {
                                if (curve.points.Count > 2)
                                {
                                    if (index == 0)
                                    {
                                        CubicPoint cpt1 = (CubicPoint)curve.points[index + 1];
                                        cpt.Tangent = (-3f * cpt.vPos + 3 * cpt1.vPos - cpt1.inTangent) * 0.5f;
                                    }
                                    else if (index == curve.points.Count - 1)
                                    {
                                        CubicPoint cpt0 = (CubicPoint)curve.points[index - 1];
                                        cpt.Tangent = (-3f * cpt0.vPos + 3 * cpt.vPos - cpt0.outTangent) * 0.5f;
                                    }
                                }
                                else
                                {
                                    ComputeDataFromAllPoints(curveCharacter, curveIndex);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared tangent T of the middle point that equalizes the second derivatives on both
        /// sides: setting 6P0-6P1+2T0+4T equal to -6P1+6P2-4T-2T2 gives T = (3(P2-P0) - T0 - T2)/4,
        /// where T0 is the front point's out-tangent and T2 the rear point's in-tangent.
        /// </summary>
        private static Vector3 GetMiddlePointTangent(CubicPoint frontPt, CubicPoint rearPt)
        {
            return (-3f * frontPt.vPos + 3f * rearPt.vPos - frontPt.outTangent - rearPt.inTangent) * 0.25f;
        }

        /// <summary>
        /// Recomputes the curve's segment lengths, passing lineList as every rebuild call in this
        /// class does.
        /// </summary>
        public static void ComputeSegmentLength(CurveCharacter curveCharacter, int curveIndex)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            curve.ComputeSegmentLength(curveCharacter.lineList);
        }


        /// <summary>
        /// Highlights one point; the other points keep their state.
        /// </summary>
        public static void SetCurvePointHighlightStatus(CurveCharacter curveCharacter, int curveIndex, int pointIndex)
        {
            ArrayList indices = new ArrayList();
            indices.Add(pointIndex);
            SetCurvePointHighlightStatus(curveCharacter, curveIndex, indices);
        }

        /// <summary>
        /// Highlights the listed points, ignoring indices outside the curve; existing highlights
        /// stay on.
        /// </summary>
        public static void SetCurvePointHighlightStatus(CurveCharacter curveCharacter, int curveIndex, ArrayList indices)
        {
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve != null)
                {
                    foreach (int index in indices)
                    {
                        if (-1 < index && index < curve.points.Count)
                        {
                            ((CubicPoint)curve.points[index]).highLighted = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clears the highlight of the listed points only, ignoring indices outside the curve.
        /// </summary>
        public static void ClearCurvePointHighlightStatus(CurveCharacter curveCharacter, int curveIndex, ArrayList indices)
        {
            if (curveCharacter != null)
            {
                Curve curve = (Curve)curveCharacter.GetCurve(curveIndex);
                if (curve != null)
                {
                    foreach (int index in indices)
                    {
                        if (-1 < index && index < curve.points.Count)
                        {
                            ((CubicPoint)curve.points[index]).highLighted = false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Clears the highlight of every point of one curve.
        /// </summary>
        public static void ClearCurvePointHightLightStatus(CurveCharacter curveCharacter, int curveIndex)
        {
            if (curveCharacter != null)
            {
                Curve curve = (Curve)curveCharacter.GetCurve(curveIndex);
                if (curve != null)
                {
                    foreach (CubicPoint pt in curve.points)
                    {
                        pt.highLighted = false;
                    }
                }
            }
        }
        /// <summary>
        /// Clears point highlights on every curve.
        /// </summary>
        public static void ClearCurvePointHightLightStatus(CurveCharacter curveCharacter)
        {
            if (curveCharacter != null)
            {
                for (int i = 0; i < curveCharacter.curves.Count; i++)
                {
                    CurveCharacter.ClearCurvePointHightLightStatus(curveCharacter, i);
                }
            }
        }

        /// <summary>
        /// Snapshot of all curves, made of closed flags plus cloned points; SetCurveInfo below
        /// restores it.
        /// </summary>
        public static void GetCurveInfo(CurveCharacter curveCharacter, out bool[] isEncloseds, out CubicPoint[][] biArrayCubicPts)
        {
            isEncloseds = new bool[curveCharacter.curves.Count];
            biArrayCubicPts = new CubicPoint[curveCharacter.curves.Count][];
            for (int curveIndex = 0; curveIndex < curveCharacter.curves.Count; curveIndex++)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                isEncloseds[curveIndex] = curve.IsEnclosed;
                biArrayCubicPts[curveIndex] = new CubicPoint[curve.points.Count];
                for (int index = 0; index < curve.points.Count; index++)
                {
                    biArrayCubicPts[curveIndex][index] = ((CubicPoint)curve.points[index]).Clone();
                }
            }
        }
        /// <summary>
        /// Replaces all curves with new ones built from a snapshot, rebuilding segments from the
        /// stored tangents rather than re-solving them. Curve actions are not touched, so the
        /// snapshot needs as many curves as there are curve actions to keep the two lists aligned.
        /// </summary>
        public static void SetCurveInfo(CurveCharacter curveCharacter, bool[] isEncloseds, CubicPoint[][] biArrayCubicPts)
        {
            curveCharacter.curves.Clear();
            for (int curveIndex = 0; curveIndex < isEncloseds.Length; curveIndex++)
            {
                Curve curve = new Curve(curveCharacter);
                curveCharacter.curves.Add(curve);
                curve.isEnclosed = isEncloseds[curveIndex];
                foreach (CubicPoint pt in biArrayCubicPts[curveIndex])
                {
                    curve.points.Add(pt.Clone());
                }

                CurveCharacter.SetupCurveSegment(curveCharacter, curveIndex);
                CurveCharacter.ComputeObjectRadius(curveCharacter, curveIndex);
            }
        }

        /// <summary>
        /// Per-curve snapshot in curve space: positions and both tangents as parallel arrays.
        /// </summary>
        public static void GetCurveInfo(CurveCharacter curveCharacter, int curveIndex, out bool isEnclosed, out Vector3[] curvePointPositions, out Vector3[] curvePointInTangents, out Vector3[] curvePointOutTangents)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            isEnclosed = curve.isEnclosed;
            curvePointPositions = new Vector3[curve.points.Count];
            curvePointInTangents = new Vector3[curve.points.Count];
            curvePointOutTangents = new Vector3[curve.points.Count];
            for (int i = 0; i < curve.points.Count; i++)
            {
                curvePointPositions[i] = ((CubicPoint)curve.points[i]).vPos;
                curvePointInTangents[i] = ((CubicPoint)curve.points[i]).inTangent;
                curvePointOutTangents[i] = ((CubicPoint)curve.points[i]).outTangent;
            }
        }
        /// <summary>
        /// Restores a per-curve snapshot; the tangent arrays must be at least as long as
        /// curvePointPositions. Segments come from the stored tangents, not from a new solve.
        /// </summary>
        public static void SetCurveInfo(CurveCharacter curveCharacter, int curveIndex, bool isEnclosed, Vector3[] curvePointPositions, Vector3[] curvePointInTangents, Vector3[] curvePointOutTangents)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            curve.points.Clear();
            curve.isEnclosed = isEnclosed;

            for (int i = 0; i < curvePointPositions.Length; i++)
            {
                curve.points.Add(new CubicPoint(curvePointPositions[i], curvePointInTangents[i], curvePointOutTangents[i]));
            }

            CurveCharacter.SetupCurveSegment(curveCharacter, curveIndex);
            CurveCharacter.ComputeObjectRadius(curveCharacter, curveIndex);
        }

        /// <summary>
        /// Returns the point in world space, or the zero vector when the curve or index is invalid;
        /// the zero vector is also a legal position, so it cannot show failure on its own.
        /// </summary>
        public static Vector3 GetPointWorldSpacePosition(CurveCharacter curveCharacter, int curveIndex, int index)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            if (curve != null)
            {
                if (curve.points != null)
                {
                    if (curve.points.Count > index && index >= 0)
                    {
                        FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                        Matrix boneMat = boneInModelingSpace.CombinedTransformationMatrix;

                        return Vector3.TransformCoordinate(((CubicPoint)curve.points[index]).vPos, boneMat);
                    }
                }
            }
            return Vector3.Empty;
        }

        /// <summary>
        /// Normalized position of a point along the curve: segLengths[index-1], used here as the
        /// length from the start to point index, divided by the total length. Point 0 gives 0, and
        /// 30 of a total 120 gives 0.25. A zero total makes the ratio NaN or infinite, which also
        /// returns 0.
        /// </summary>
        public static float GetPointInCurvePosition(CurveCharacter curveCharacter, int curveIndex, int index)
        {
            Curve curve = curveCharacter.GetCurve(curveIndex);
            if (curve != null)
            {
                if (curve.points != null)
                {
                    if (curve.points.Count > index && index >= 0)
                    {
                        if (index > 0)
                        {
                            float fInPos = curve.segLengths[index - 1] / (curve.TotalLength);
                            if (!float.IsInfinity(fInPos) && !float.IsNaN(fInPos))
                            {
                                return fInPos;
                            }
                        }
                    }
                }
            }
            return 0f;
        }

        /// <summary>
        /// World-space tangents of one point, or zero vectors for invalid input.
        /// </summary>
        public static void GetPointTangentWorldSpaceValue(CurveCharacter curveCharacter, int curveIndex, int index, out Vector3 vInTangent, out Vector3 vOutTangent)
        {
            vInTangent = Vector3.Empty;
            vOutTangent = Vector3.Empty;
            Curve curve = curveCharacter.GetCurve(curveIndex);
            if (curve != null)
            {
                if (curve.points != null)
                {
                    if (curve.points.Count > index && index >= 0)
                    {
                        FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                        Matrix boneMat = boneInModelingSpace.CombinedTransformationMatrix;
                        vInTangent = Vector3.TransformNormal(((CubicPoint)curve.points[index]).inTangent, boneMat);
                        vOutTangent = Vector3.TransformNormal(((CubicPoint)curve.points[index]).outTangent, boneMat);
                    }
                }
            }
        }

        /// <summary>
        /// Pastes the first min(existing, copied) points over the curve, keeping each target
        /// point's highlight flag, so a paste never changes the point count; 5 points pasted onto a
        /// 3-point curve copy 3. Reports -1 when the target curve is empty. Auto-naturalizing
        /// curves then have their tangents re-solved unless they are already smooth.
        /// </summary>
        public static void PastCurveInfo(CurveCharacter curveCharacter, int curveIndex, ArrayList cubicPoints, out int numPtsPasted)
        {
            numPtsPasted = -1;
            if (curveCharacter != null)
            {
                Curve curve = curveCharacter.GetCurve(curveIndex);
                if (curve.NumPoints > 0)
                {
                    int len = Math.Min(curve.NumPoints, cubicPoints.Count);
                    numPtsPasted = len;
                    for (int index = 0; index < len; index++)
                    {
                        bool highLighted = ((CubicPoint)curve.points[index]).highLighted;
                        curve.points[index] = ((CubicPoint)cubicPoints[index]).Clone();
                        ((CubicPoint)curve.points[index]).highLighted = highLighted;
                    }
                    SetupCurveSegment(curveCharacter, curveIndex);
                    if (curveCharacter.boneAction != null)
                    {
                        if (curveCharacter.GetCurveAction(curveIndex).isCurveAutoNatralizing)
                        {
                            ArrayList modifiedPointsIndexes;
                            NaturalizeAllTangents(curveCharacter, curveIndex, out modifiedPointsIndexes);
                        }
                    }


                    ComputeObjectRadius(curveCharacter, curveIndex);
                }
            }
        }


        /// <summary>
        /// Selection test on curve 0's screen positions. It is true only when the curve is visible
        /// and has points, every point's depth is within 0..1, and every point lies inside
        /// boundingRect and inside at least one of rects.
        /// </summary>
        public static bool RectsContainsAllCurvePoints(CurveCharacter curveCharacter, RectangleF boundingRect, RectangleF[] rects)

        {
            bool allInside = false;
            if (curveCharacter.curveVisible)
            {
                ArrayList pts = CurveCharacter.GetCurvePointScreenPositions(curveCharacter, 0);
                if (pts.Count > 0)
                {
                    allInside = true;
                    foreach (Vector3 v in pts)
                    {
                        // A depth outside 0..1 places the point outside the view's depth range, so
                        // the curve cannot count as fully inside.
                        if (v.Z < 0f || v.Z > 1f)
                        {
                            allInside = false;
                            break;
                        }
                        PointF pt = new PointF(v.X, v.Y);
                        if (boundingRect.Contains(pt))
                        {
                            bool found = false;
                            foreach (RectangleF rect in rects)
                            {
                                if (rect.Contains(pt))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                allInside = false;
                                break;
                            }
                        }

                        else
                        {
                            allInside = false;
                            break;
                        }

                    }
                }
            }
            return allInside;
        }

        /// <summary>
        /// Overload that drops the distance output.
        /// </summary>
        public static bool FindMouseOverPosition(CurveCharacter curveCharacter, int curveIndex, Point mousePt, out float lengthFromCurveStartPoint)
        {
            float dist;
            return CurveCharacter.FindMouseOverPosition(curveCharacter, curveIndex, mousePt, out lengthFromCurveStartPoint, out dist);
        }
        /// <summary>
        /// Finds where the curve crosses the horizontal plane at world height yWorld and returns
        /// the first crossing as a normalized length along the curve. Each segment's sample points
        /// are taken to world space, and a segment is skipped when its Y range, widened by 0.0001
        /// times ObjectRadius, excludes yWorld. Within a segment the sample pieces are checked in
        /// order, and the first hit ends the search.
        /// </summary>
        public static bool FindXZPlaneIntersectPosition(CurveCharacter curveCharacter, int curveIndex, float yWorld, out float lengthFromCurveStartPoint)
        {
            lengthFromCurveStartPoint = 0f;

            Curve curve = curveCharacter.GetCurve(curveIndex);

            if (curve.points.Count > 1 && curve.segments.Count > 0)
            {
                FrameDerived boneInModelingSpace = curveCharacter.frameRoot.FrameFirstChild != null ? (FrameDerived)curveCharacter.frameRoot.FrameFirstChild : curveCharacter.frameRoot;
                Matrix mat = boneInModelingSpace.CombinedTransformationMatrix;

                // For example, an ObjectRadius of 50 gives a tolerance of 0.005 world units.
                float fDeltaY = 0.0001f * curveCharacter.ObjectRadius;
                for (int i = 0; i < curve.segments.Count; i++)
                {
                    CubicCurveSegment segment = (CubicCurveSegment)curve.segments[i];

                    Vector3[] pts = new Vector3[segment.vPts.Length];
                    float minY = float.MaxValue;
                    float maxY = float.MinValue;
                    for (int j = 0; j < segment.vPts.Length; j++)
                    {
                        Vector3 vPosInWorldSpace = Vector3.TransformCoordinate(segment.vPts[j], mat);
                        pts[j] = vPosInWorldSpace;
                        if (maxY < pts[j].Y)
                        {
                            maxY = pts[j].Y;
                        }
                        if (minY > pts[j].Y)
                        {
                            minY = pts[j].Y;
                        }
                    }

                    minY -= fDeltaY;
                    maxY += fDeltaY;
                    if (yWorld > minY && yWorld < maxY)
                    {
                        for (int j = 0; j < segment.vPts.Length - 1; j++)
                        {
                            float stratPt = float.NaN;
                            // A sample within tolerance of the height counts as a hit at that end
                            // of the piece, fraction 0 or 1.
                            if (Math.Abs(pts[j].Y - yWorld) < fDeltaY)
                            {
                                stratPt = 0f;
                            }
                            else if (Math.Abs(pts[j + 1].Y - yWorld) < fDeltaY)
                            {
                                stratPt = 1f;
                            }
                            else
                            {
                                Vector3 v0;
                                // Otherwise the piece's line is intersected with the plane
                                // y=yWorld, and the hit is kept only when it lies between the two
                                // samples; its fraction is the distance from the first sample
                                // divided by the piece length.
                                if (My3DUtil.GetLineIntersectionPointOnPlane(pts[j], (pts[j + 1] - pts[j]), new Vector3(0, yWorld, 0), new Vector3(0, 1, 0), out v0))
                                {
                                    Vector3 v1 = v0 - pts[j];
                                    Vector3 v2 = pts[j + 1] - pts[j];
                                    if (Vector3.Dot(v1, v2) >= 0f && v1.Length() <= v2.Length())
                                    {
                                        stratPt = v1.Length() / v2.Length();
                                        if (float.IsNaN(stratPt) || float.IsInfinity(stratPt))
                                        {
                                            stratPt = 0f;
                                        }
                                    }
                                }
                            }

                            if (!float.IsNaN(stratPt))
                            {
                                // The in-segment hit becomes a length from this segment's start,
                                // the lengths of earlier segments are added, and the sum is
                                // normalized by the total; 15 into segment 2, with 40 before it,
                                // on a 110 curve gives 0.5.
                                lengthFromCurveStartPoint = CubicCurveSegment.GetInSegmentLength(segment, j, stratPt);
                                lengthFromCurveStartPoint = lengthFromCurveStartPoint + (i > 0 ? curve.segLengths[i - 1] : 0f);
                                lengthFromCurveStartPoint = curve.TotalLength == 0f ? 0f : lengthFromCurveStartPoint / (curve.TotalLength);
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        #endregion
        #endregion


        #region Static
        /// <summary>
        /// Devices that already have a curve line; a device's position in this list is its slot for
        /// GetStaticDeviceObject.
        /// </summary>
        private static ArrayList devices = new ArrayList();
        /// <summary>
        /// Linear search by reference; -1 when the device is absent.
        /// </summary>
        private static int GetDeviceIndex(Device device)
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
        /// Looks up a per-device object stored at the device's position in devices; null when the
        /// device is unknown or the slot is empty.
        /// </summary>
        private static object GetStaticDeviceObject(ArrayList objects, Device device)
        {
            int n = CurveCharacter.GetDeviceIndex(device);
            if (-1 < n && n < objects.Count)
            {
                if (objects[n] != null)
                {
                    return objects[n];
                }
            }
            return null;
        }

        /// <summary>
        /// Shared holder of one curve line per registered device.
        /// </summary>
        static LineContainer curveLineContainer;

        /// <summary>
        /// Registers a device once. It adds the device to devices, hooks its Disposing event so the
        /// entry leaves with it, and adds a one-pixel-wide line for it to the shared container,
        /// creating the container on first use.
        /// </summary>
        private static void SetStaticProperties(Device device)
        {
            if (CurveCharacter.GetDeviceIndex(device) == -1)//Not found.
            {
                devices.Add(device);
                device.Disposing += new EventHandler(device_Disposing);
                if (curveLineContainer == null)
                {
                    curveLineContainer = new LineContainer();
                }

                Line curveLine = new Line(device);
                curveLine.Width = 1f;
                curveLineContainer.AddLine(curveLine, device);



            }

        }

        /// <summary>
        /// Drops the device's line and registry entry when the device is disposed, so a later
        /// device is registered afresh.
        /// </summary>
        static void device_Disposing(object sender, EventArgs e)
        {
            Device device = (Device)sender;
            curveLineContainer.DeleteLine(device);
            devices.Remove(device);
        }

        #endregion
        #region Fields
        Line curveLine;
        /// <summary>
        /// Passed to the Curve segment and length methods and copied by Clone.
        /// </summary>
        public bool lineList = false;

        /// <summary>
        /// When true, Render draws the curves but skips their points.
        /// </summary>
        public bool drawPointSuppressed = false;

        #region Explosion
        /// <summary>
        /// Explosion state set by SetExplosion and copied by Clone.
        /// </summary>
        public float explodeSpinSpeed;
        public Vector3 explodeSpinDir;
        public Vector3 explodeInfluenceDir;
        /// <summary>
        /// Transform of the exploded pose, relative to the character's own matrix.
        /// </summary>
        public Matrix explodeMatrice;
        public Vector3 explodeInfluenceCenter;
        protected float explosionSize;
        #endregion

        #region Animation

        /// <summary>
        /// When true, UpdateCharacterDetail leaves the points as they are instead of rebuilding
        /// them from the curve keys.
        /// </summary>
        public bool updatePointsFromeBoneActionSupressed = false;
        /// <summary>
        /// Set by ApplyBoneAction to force one unconditional rebuild on the next
        /// UpdateCharacterDetail, which clears it again.
        /// </summary>
        public bool canUpdate = false;
        #endregion
        #endregion

        #region Properties
        /// <summary>
        /// Same as isDesignVisible; RectsContainsAllCurvePoints checks it first.
        /// </summary>
        public bool curveVisible
        {
            get
            {
                return isDesignVisible;
            }
        }
        /// <summary>
        /// Validity of curve 0 only. Like the other single-curve properties below, it needs curve 0
        /// to exist.
        /// </summary>
        public bool IsVlid
        {
            get
            {
                Curve curve0 = GetCurve(0);
                return curve0.IsValid;
            }
        }

        public bool IsEnclosed
        {
            get
            {
                Curve curve0 = GetCurve(0);
                return curve0.isEnclosed;
            }
        }

        public int NumPoints
        {
            get
            {
                Curve curve0 = GetCurve(0);
                return curve0.points.Count;
            }
        }

        public float TotalLength
        {
            get
            {
                Curve curve0 = GetCurve(0);
                return curve0.TotalLength;
            }
        }

        /// <summary>
        /// Factor from world length to the curve's own length units, taken from curve 0 and used by
        /// ApplyStringConstraint.
        /// </summary>
        public float WorldLengthToCurveSpaceLengthConversionRate
        {
            get
            {
                Curve curve0 = GetCurve(0);
                return curve0.WorldLengthToCurveSpaceLengthConversionRate;
            }
        }

        public int numCurves
        {
            get
            {
                return curves.Count;
            }
        }

        /// <summary>
        /// The centre reported for the character is its Position, not the centroid of the points.
        /// </summary>
        public override Vector3 ObjectCenter
        {
            get
            {
                return Position;
            }
        }

        #endregion

        #region public
        /// <summary>
        /// Curves in curve space; curve i pairs with curve action i of the current action.
        /// </summary>
        public ArrayList curves = new ArrayList();
        /// <summary>
        /// Starts with no curves; Clone and the animation-blending path fill them in afterwards.
        /// </summary>
        public CurveCharacter()
            : base()
        {
        }
        /// <summary>
        /// Creates curve 0 empty, matching the single curve action that every new
        /// CurveCharacterAnimation starts with.
        /// </summary>
        public CurveCharacter(int characterID, int meshID, string meshGUID, bool isMeshIntrinsic, string characterName, string typeName, string characterGroupName, string characterGuid, bool isCharacterIntrinsic, string bodyMeshPath, string bodyMeshFileName, AbstractGraphicWindow graphicWindow, bool isInDesignMode, bool isInModifying)
            : base(characterID, meshID, meshGUID, isMeshIntrinsic, characterName, typeName, characterGroupName, characterGuid, isCharacterIntrinsic, bodyMeshPath, bodyMeshFileName, graphicWindow, isInDesignMode, isInModifying)
        {
            renderBackFaceFirstInNoneCullMode = false;
            renderFrontFaceFirstInNoneCullMode = false;

            curves.Add(new Curve(this));
        }

        /// <summary>
        /// Every action of this character is a CurveCharacterAnimation, and the casts of boneAction
        /// throughout this class depend on that.
        /// </summary>
        public override BoneAction CreateNewBoneAction(BoneAction.Type boneActionType, float scale)
        {
            return new CurveCharacterAnimation(this, boneActionType, scale);
        }


        public override MemoryStream GetAnimationSepecialDataSetStream()
        {
            return CurveCharacter.GetAnimationSepecialDataSetStream(this);
        }

        public override void SetSpecialAnimationData(MemoryStream st, BoneAction boneAction, out IUseTexcturePack txUser, out string txCharacterGuid, out string txMeshGuid)
        {
            SetSpecialAnimationData(this, st, boneAction, out txUser, out txCharacterGuid, out txMeshGuid);
        }

        /// <summary>
        /// Registers the device for curve drawing before the base initialization runs.
        /// </summary>
        public override bool InitializeCharacter(Device device)
        {
            if (GetDeviceIndex(device) == -1)//Not found.
            {
                SetStaticProperties(device);
            }
            return base.InitializeCharacter(device);
        }


        /// <summary>
        /// Copies the line mode, deep-copies the curves and the explosion state, then lets the base
        /// finish the clone.
        /// </summary>
        public override Character Clone()
        {
            CurveCharacter cc = new CurveCharacter();
            cc.lineList = this.lineList;
            TransplantCurveData(cc);

            cc.explodeSpinSpeed = this.explodeSpinSpeed;
            cc.explodeSpinDir = this.explodeSpinDir;
            cc.explodeInfluenceDir = this.explodeInfluenceDir;
            cc.explodeMatrice = this.explodeMatrice;
            cc.explodeInfluenceCenter = this.explodeInfluenceCenter;
            cc.explosionSize = this.explosionSize;

            return base.Clone(cc);
        }

        /// <summary>
        /// Gives the target a new list of curves cloned for it, replacing its old list rather than
        /// merging with it.
        /// </summary>
        private void TransplantCurveData(CurveCharacter character)
        {
            character.curves = new ArrayList();
            foreach (Curve oldCurve in curves)
            {

                character.curves.Add(oldCurve.Clone(character));
            }
        }

        /// <summary>
        /// The blending copy starts as a bare CurveCharacter;
        /// ApplyAnimationBlendingCharacterBoneAction fills in its curves.
        /// </summary>
        public override void CreateAnimationBlendingCharacter(bool createEmbededBlendingCharacterToo)
        {
            animationBlendingCharacter = new CurveCharacter();
            FillAnimationBlendingCharacter(createEmbededBlendingCharacterToo);
        }


        /// <summary>
        /// Build a base character from the ground up.
        /// </summary>
        public void Build()
        {
            // The root frame is turned 90 degrees about Y and its child bone 90 degrees about Z;
            // that child is the bone whose combined matrix defines curve space throughout the
            // class.
            frameRoot = new FrameDerived();
            frameRoot.character = this;
            frameRoot.isBoneFrame = true;

            frameRoot.Name = FrameRootDefaultName;
            frameRoot.TransformationMatrix = Matrix.RotationY(Geometry.DegreeToRadian(90));
            frameRoot.TransformMatrixPrev = frameRoot.TransformationMatrix;

            FrameDerived bone = new FrameDerived();
            bone.character = this;
            bone.Name = "Bone_Second";
            bone.isBoneFrame = true;
            bone.MeshContainer = new MeshContainerDerived();
            bone.TransformationMatrix = Matrix.RotationZ(Geometry.DegreeToRadian(90));
            bone.TransformMatrixPrev = bone.TransformationMatrix;


            Frame.AppendChild(frameRoot, bone);

            // The radius defaults to 50 when curve 0 has no points, the same fallback
            // ComputeObjectRadius uses.
            objectRadiusStatic = 50f;
            if (curves == null || curves.Count == 0 || ((Curve)curves[0]).points.Count == 0)
            {
                objectRadius = 50f;
            }
            objectCenter = Vector3.Empty;
        }

        /// <summary>
        /// There is no mesh file to load; the frames are always built in code.
        /// </summary>
        protected override void CreateAnimation(string file)
        {
            Build();
        }

        public override void SetOnGroundPosition(Vector3 vPos)
        {
            base.SetOnGroundPosition(vPos);
        }
        /// <summary>
        /// Computes explodeMatrice for a given explosion size. On initializing, it draws a random
        /// spin speed in [0,20) and random unit spin and push directions, falling back to the X
        /// axis for an all-zero draw. The push direction is replaced by the direction to the root
        /// frame's centre whenever that centre lies more than 0.001 from the origin. A positive
        /// size pushes along it, swirling spins about the centre, and gravity drops the result but
        /// keeps it off the ground.
        /// </summary>
        private void SetExplosion(bool initializing, float explosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            this.explosionSize = explosionSize;
            // A zero size after initialization skips the update and keeps the last explodeMatrice.
            if (explosionSize != 0f || initializing)
            {
                if (initializing)
                {
                    explodeSpinSpeed = (float)random.NextDouble() * 20f;

                    float x = (float)random.NextDouble() - 0.5f;
                    float y = (float)random.NextDouble() - 0.5f;
                    float z = (float)random.NextDouble() - 0.5f;
                    Vector3 vec = new Vector3(x, y, z);
                    if (vec != Vector3.Empty)
                    {
                        vec.Normalize();
                    }
                    else
                    {
                        vec = new Vector3(1f, 0f, 0f);
                    }
                    explodeSpinDir = vec;
                    x = (float)random.NextDouble() - 0.5f;
                    y = (float)random.NextDouble() - 0.5f;
                    z = (float)random.NextDouble() - 0.5f;
                    vec = new Vector3(x, y, z);
                    if (vec != Vector3.Empty)
                    {
                        vec.Normalize();
                    }
                    else
                    {
                        vec = new Vector3(1f, 0f, 0f);
                    }
                    explodeInfluenceDir = vec;
                }
                // The root frame's transform relative to the character's own matrix; the image of
                // the origin under it is the centre used below.
                explodeMatrice = this.frameRoot.CombinedTransformationMatrix * Matrix.Invert(this.Matrix);
                explodeInfluenceCenter = Vector3.TransformCoordinate(Vector3.Empty, explodeMatrice);
                if (explodeInfluenceCenter.Length() > 0.001f)
                {
                    explodeInfluenceDir = explodeInfluenceCenter;
                    explodeInfluenceDir.Normalize();
                }
                if (explosionSize > 0)
                {
                    Matrix mat = Matrix.Translation(explosionSize * explodeInfluenceDir);
                    if (isSwirling)
                    {
                        mat = Matrix.Translation(-explodeInfluenceCenter) * Matrix.RotationAxis(explodeSpinDir, explosionTime * explodeSpinSpeed) * Matrix.Translation(explodeInfluenceCenter) * mat;
                    }
                    if (explosionGravity > 0)
                    {
                        // World down direction expressed in the character's own space.
                        Vector3 vGravityDir = Vector3.TransformNormal(new Vector3(0, -1, 0), Matrix.Invert(this.Matrix));
                        Matrix matGravity = mat * Matrix.Translation(explosionGravity * downTime * vGravityDir);
                        Vector3 vBodyPt = Vector3.TransformCoordinate(Vector3.Empty, matGravity * this.Matrix);

                        // If gravity would take the body below the ground height, it is moved back
                        // up by its depth below the ground along the gravity direction.
                        float heightAboveGround = vBodyPt.Y - graphicWindow.GroundHeightField(vBodyPt.X, vBodyPt.Y, vBodyPt.Z).height;
                        if (heightAboveGround < 0f)
                        {
                            matGravity = matGravity * Matrix.Translation(heightAboveGround * vGravityDir);
                        }
                        this.explodeMatrice = matGravity;
                    }
                    else
                    {
                        this.explodeMatrice = mat;
                    }
                }


            }

        }
        /// <summary>
        /// Explosion size scales with the object; maxExplosionSize 2 with radius 50 pushes 100
        /// units.
        /// </summary>
        public override void SetMeshExplodeMatrices(bool initializing, float maxExplosionSize, float explosionGravity, float explosionTime, float downTime, bool isSwirling)
        {
            base.SetMeshExplodeMatrices(initializing, maxExplosionSize, explosionGravity, explosionTime, downTime, isSwirling);
            float explosionSize = maxExplosionSize * objectRadius;
            SetExplosion(initializing, explosionSize, explosionGravity, explosionTime, downTime, isSwirling);
        }



        #region Curve editing
        /// <summary>
        /// Returns null for any index outside the list, including the -1 used for no curve.
        /// </summary>
        public Curve GetCurve(int curveIndex)
        {
            if (-1 < curveIndex && curveIndex < curves.Count)
            {
                return (Curve)curves[curveIndex];
            }
            return null;
        }

        public Vector3 GetPoint(int curveIndex, float lengthFromCurveStartPoint, bool worldSpace)
        {
            Vector3 vPos;
            Vector3 vTangent;
            int segmentIndex;
            GetPoint(curveIndex, lengthFromCurveStartPoint, worldSpace, out vPos, out vTangent, out segmentIndex);
            return vPos;
        }

        public void GetPoint(int curveIndex, float lengthFromCurveStartPoint, bool worldSpace, out Vector3 vPosition, out Vector3 vTangent)
        {
            int n;
            GetPoint(curveIndex, lengthFromCurveStartPoint, worldSpace, out vPosition, out vTangent, out n);
        }
        public void GetPoint(int curveIndex, float lengthFromCurveStartPoint, bool worldSpace, out Vector3 vPosition, out Vector3 vTangent, out int segmentIndex)
        {
            Vector3 vTangentDT;
            GetPoint(curveIndex, lengthFromCurveStartPoint, worldSpace, out vPosition, out vTangent, out vTangentDT, out segmentIndex);

        }
        /// <summary>
        /// Evaluates the curve at a normalized length; with worldSpace set, the position is
        /// transformed as a point and both tangent vectors as directions by the curve-space matrix.
        /// </summary>
        public void GetPoint(int curveIndex, float lengthFromCurveStartPoint, bool worldSpace, out Vector3 vPosition, out Vector3 vTangent, out Vector3 vTangentDT, out int segmentIndex)
        {
            Curve curve = GetCurve(curveIndex);
            Curve.GetPoint(curve, lengthFromCurveStartPoint, out vPosition, out vTangent, out vTangentDT, out segmentIndex);

            if (worldSpace)
            {
                Matrix boneMat = GetCurveSpaceMatrix();

                vPosition.TransformCoordinate(boneMat);
                vTangent.TransformNormal(boneMat);
                vTangentDT.TransformNormal(boneMat);

            }
        }
        /// <summary>
        /// Curve space is the root frame's first child, or the root when it has none, the same rule
        /// used everywhere else here.
        /// </summary>
        public Matrix GetCurveSpaceMatrix()
        {
            FrameDerived boneInModelingSpace = frameRoot.FrameFirstChild != null ? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;
            return boneInModelingSpace.CombinedTransformationMatrix;
        }

        /// <summary>
        /// Returns a clone of the stored point; an invalid index gives a new default CubicPoint.
        /// </summary>
        public CubicPoint GetCubicPoint(int curveIndex, int pointIndex)
        {
            Curve curve = GetCurve(curveIndex);
            if (-1 < pointIndex && pointIndex < curve.points.Count)
            {
                return ((CubicPoint)curve.points[pointIndex]).Clone();
            }
            return new CubicPoint();
        }

        public void GetPointInfo(int curveIndex, int pointIndex, out Vector3 vPosition)
        {
            Vector3 inTangent;
            Vector3 inTangentDT;
            Vector3 outTangent;
            Vector3 outTangentDT;
            GetPointInfo(curveIndex, pointIndex, out vPosition, out inTangent, out inTangentDT, out outTangent, out outTangentDT);
        }
        /// <summary>
        /// Returns the position, both tangents and two second-derivative vectors, all in world
        /// space: inTangentDT at the end of the incoming segment and outTangentDT at the start of
        /// the outgoing one. Closed curves wrap their neighbours around. At open ends both DT
        /// outputs are the same vector; with auto-naturalizing outside modeling it is P1-(P0+T0out)
        /// of the end segment instead of the Hermite value. An invalid index returns all zeros.
        /// </summary>
        public void GetPointInfo(int curveIndex, int pointIndex, out Vector3 vPosition, out Vector3 inTangent, out Vector3 inTangentDT, out Vector3 outTangent, out Vector3 outTangentDT)
        {
            Curve curve = GetCurve(curveIndex);
            vPosition = Vector3.Empty;
            inTangent = Vector3.Empty;
            outTangent = Vector3.Empty;
            inTangentDT = Vector3.Empty;
            outTangentDT = Vector3.Empty;
            if (-1 < pointIndex && pointIndex < curve.points.Count)
            {
                CubicPoint cubicPt = (CubicPoint)curve.points[pointIndex];
                vPosition = cubicPt.vPos;
                inTangent = cubicPt.inTangent;
                outTangent = cubicPt.outTangent;
                inTangentDT = Vector3.Empty;
                outTangentDT = Vector3.Empty;
                if (curve.points.Count > 1)
                {
                    if (curve.isEnclosed)
                    {
                        CubicPoint cpt0;
                        CubicPoint cpt1;
                        CubicPoint cpt2;
                        if (pointIndex == 0 || pointIndex == curve.points.Count - 1)
                        {
                            if (pointIndex == 0)
                            {
                                cpt0 = (CubicPoint)curve.points[curve.points.Count - 1];
                                cpt1 = (CubicPoint)curve.points[0];
                                cpt2 = (CubicPoint)curve.points[1];

                            }
                            else
                            {
                                cpt0 = (CubicPoint)curve.points[curve.points.Count - 2];
                                cpt1 = (CubicPoint)curve.points[curve.points.Count - 1];
                                cpt2 = (CubicPoint)curve.points[0];

                            }
                        }
                        else
                        {
                            cpt0 = (CubicPoint)curve.points[pointIndex - 1];
                            cpt1 = (CubicPoint)curve.points[pointIndex];
                            cpt2 = (CubicPoint)curve.points[pointIndex + 1];
                        }
                        inTangentDT = 6f * cpt0.vPos - 6f * cpt1.vPos + 2f * cpt0.outTangent + 4f * cpt1.inTangent;
                        outTangentDT = -6f * cpt1.vPos + 6f * cpt2.vPos - 4f * cpt1.outTangent - 2f * cpt2.inTangent;
                    }
                    else
                    {
                        if (pointIndex == 0)
                        {
                            CubicPoint cpt0 = (CubicPoint)curve.points[0];
                            CubicPoint cpt1 = (CubicPoint)curve.points[1];

                            if (!isInModeling && GetCurveAction(curveIndex).isCurveAutoNatralizing && curve.points.Count > 2)
                            {
                                Vector3 vPos = cpt0.vPos + cpt0.outTangent;
                                outTangentDT = cpt1.vPos - vPos;
                            }
                            else
                            {
                                outTangentDT = -6f * cpt0.vPos + 6f * cpt1.vPos - 4f * cpt0.outTangent - 2f * cpt1.inTangent;
                            }
                            inTangentDT = outTangentDT;
                        }
                        else if (pointIndex == curve.points.Count - 1)
                        {

                            CubicPoint cpt0 = (CubicPoint)curve.points[curve.points.Count - 2];
                            CubicPoint cpt1 = (CubicPoint)curve.points[curve.points.Count - 1];
                            if (!isInModeling && GetCurveAction(curveIndex).isCurveAutoNatralizing)
                            {
                                Vector3 vPos = cpt0.vPos + cpt0.outTangent;
                                inTangentDT = cpt1.vPos - vPos;
                            }
                            else
                            {
                                inTangentDT = 6f * cpt0.vPos - 6f * cpt1.vPos + 2f * cpt0.outTangent + 4f * cpt1.inTangent;
                            }
                            outTangentDT = inTangentDT;
                        }
                        else
                        {

                            CubicPoint cpt0 = (CubicPoint)curve.points[pointIndex - 1];
                            CubicPoint cpt1 = (CubicPoint)curve.points[pointIndex];
                            CubicPoint cpt2 = (CubicPoint)curve.points[pointIndex + 1];

                            inTangentDT = 6f * cpt0.vPos - 6f * cpt1.vPos + 2f * cpt0.outTangent + 4f * cpt1.inTangent;
                            outTangentDT = -6f * cpt1.vPos + 6f * cpt2.vPos - 4f * cpt1.outTangent - 2f * cpt2.inTangent;
                        }


                    }
                }

                FrameDerived boneInModelingSpace = frameRoot.FrameFirstChild != null ? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;
                Matrix boneMat = boneInModelingSpace.CombinedTransformationMatrix;

                vPosition.TransformCoordinate(boneMat);
                inTangent.TransformNormal(boneMat);
                outTangent.TransformNormal(boneMat);
                inTangentDT.TransformNormal(boneMat);
                outTangentDT.TransformNormal(boneMat);

            }
        }

        /// <summary>
        /// Returns the curve action paired with a curve index, or null when the index is out of
        /// range or there is no curve data; boneAction must be a CurveCharacterAnimation.
        /// </summary>
        public CurveCharacter.CurveAction GetCurveAction(int index)
        {
            CurveCharacterAnimation action = (CurveCharacterAnimation)boneAction;
            if (action.curveActionObject != null)
            {
                if (-1 < index && index < action.curveActionObject.curveActions.Count)
                {

                    return (CurveCharacter.CurveAction)action.curveActionObject.curveActions[index];
                }
            }
            return null;
        }
        #endregion

        #region Animation update
        /// <summary>
        /// Rebuilds every curve's points for a given time. When the curve-action count differs from
        /// the curve count, all curves are first replaced by empty ones. Each vertex track adds one
        /// point, held at its current step or eased toward the next one, and optionally snapped
        /// onto another curve. Every track needs a step at or before timeScaleReading.
        /// </summary>
        public void UpdateCurvesFromCurveAction(float timeScaleReading, bool unconditional)
        {
            CurveCharacterAnimation action = (CurveCharacterAnimation)boneAction;
            if (action.curveActionObject.curveActions.Count != curves.Count)
            {
                curves.Clear();
                for (int i = 0; i < action.curveActionObject.curveActions.Count; i++)
                {
                    curves.Add(new Curve(this));
                }
            }

            for (int i = 0; i < action.curveActionObject.curveActions.Count; i++)
            {
                // Index mapping: i = 0..n-2 visits curves 1..n-1 and the final i visits curve 0,
                // so three curves are processed in the order 1, 2, 0.
                int curveIndex = i + 1;
                if (curveIndex == action.curveActionObject.curveActions.Count)
                {
                    curveIndex = 0;
                }
                CurveAction curveAction = (CurveAction)action.curveActionObject.curveActions[curveIndex];
                Curve curve = (Curve)curves[curveIndex];
                // A curve without keys after time 0 keeps its points unless the update is
                // unconditional.
                if (curveAction.maxActionTime > 0 || unconditional)
                {
                    if (curveAction.curveVertexActions != null && curveAction.curveVertexActions.Length > 0)
                    {
                        ArrayList highlightedIndices = new ArrayList();
                        // Highlighted points are remembered by index so the selection survives the
                        // rebuild; this only happens in design mode.
                        if (isInDesignMode)
                        {
                            for (int j = 0; j < curve.points.Count; j++)
                            {
                                if (((CubicPoint)curve.points[j]).highLighted)
                                {
                                    highlightedIndices.Add(j);
                                }
                            }
                        }
                        curve.points.Clear();

                        foreach (CurveVertexAction curveVertexAction in curveAction.curveVertexActions)
                        {
                            CurveVertexActionStep currentStep;
                            CurveVertexActionStep nextStep;
                            int currentStepSquenceNo;
                            int nextStepSquenceNo;
                            curveVertexAction.GetCurrentAndNextSteps(timeScaleReading, out currentStep, out currentStepSquenceNo, out nextStep, out nextStepSquenceNo);
                            float attachingPos = 0f;
                            Curve attachToCurve = GetCurve(curveVertexAction.curveAttachToIndex);
                            CubicPoint point;
                            // Exactly on a key, or past the last key: the current step is used as
                            // it is.
                            if (timeScaleReading == currentStep.timeScaleReading || nextStep == null)
                            {
                                point = currentStep.point.Clone();
                                point.highLighted = false;
                                if (attachToCurve != null && attachToCurve.IsValid)
                                {
                                    attachingPos = currentStep.curveAttachingPos;
                                }
                            }
                            else
                            {
                                float time0 = currentStep.timeScaleReading;
                                float time1 = nextStep.timeScaleReading;
                                // ratio runs from 0 at the current key to 1 at the next one; keys
                                // at 10 and 20 with a reading of 14 give 0.4 before easing.
                                float ratio = (timeScaleReading - time0) / (float)(time1 - time0);
                                ratio = My3DUtil.GetSoftedElapseTime(ratio, currentStep);
                                CubicPoint interpolated = new CubicPoint();
                                interpolated.vPos = (1f - ratio) * currentStep.point.vPos + ratio * nextStep.point.vPos;
                                interpolated.inTangent = (1f - ratio) * currentStep.point.inTangent + ratio * nextStep.point.inTangent;
                                interpolated.outTangent = (1f - ratio) * currentStep.point.outTangent + ratio * nextStep.point.outTangent;
                                point = interpolated;
                                if (attachToCurve != null && attachToCurve.IsValid)
                                {
                                    // On a closed curve the attaching position takes the short way
                                    // round the seam. From 0.9 to 0.1 the delta of -0.8 exceeds
                                    // 0.5, so the position runs as 0.9 + 0.2*ratio, reaching 1.0
                                    // at ratio 0.5 instead of sweeping back through 0.5; values
                                    // above 1 are passed to GetPoint as they are.
                                    if (attachToCurve.isEnclosed)
                                    {
                                        float delta = nextStep.curveAttachingPos - currentStep.curveAttachingPos;
                                        if (Math.Abs(delta) > 0.5f)
                                        {
                                            attachingPos = currentStep.curveAttachingPos - Math.Sign(delta) * ratio * (1f - Math.Abs(delta));
                                        }
                                        else
                                        {
                                            attachingPos = currentStep.curveAttachingPos + ratio * delta;
                                        }
                                    }
                                    else
                                    {
                                        // Open curve: plain linear blend between the two attaching
                                        // positions.
                                        attachingPos = (1f - ratio) * currentStep.curveAttachingPos + ratio * nextStep.curveAttachingPos;
                                    }
                                }
                            }

                            // An attached point takes its position from the other curve, in curve
                            // space since worldSpace is false; its tangents keep the values from
                            // the key data.
                            if (attachToCurve != null && attachToCurve.IsValid)
                            {
                                Vector3 vAttachPos;
                                Vector3 vAttachTangent;
                                int segmentIndex;
                                GetPoint(curveVertexAction.curveAttachToIndex, attachingPos, false, out vAttachPos, out vAttachTangent, out segmentIndex);
                                point.vPos = vAttachPos;
                            }
                            curve.points.Add(point);
                        }
                        // The closed flag is set before the tangent solve because the solve reads
                        // it.
                        curve.isEnclosed = curveAction.isCurveEnclosed;
                        if (curveAction.isCurveAutoNatralizing)
                        {
                            ComputeDataFromAllPoints(this, curveIndex);
                        }
                        else
                        {
                            SetupCurveSegment(this, curveIndex);
                        }

                        // The radius (for curve 0 only) and the restored highlights are handled
                        // only in design mode.
                        if (isInDesignMode)
                        {
                            ComputeObjectRadius(this, curveIndex);
                            foreach (int index in highlightedIndices)
                            {
                                if (-1 < index && index < curve.points.Count)
                                {
                                    ((CubicPoint)curve.points[index]).highLighted = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A curve action with no vertex tracks empties its curve.
                        curve.points.Clear();
                        curve.segments.Clear();
                        curve.isEnclosed = false;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the curves before the base update when the action has curve keys past time 0 or
        /// an unconditional rebuild is pending, and consumes the pending flag. After the base
        /// update, the string constraint runs when canUpdateEffect is set.
        /// </summary>
        public override void UpdateCharacterDetail(float timeScaleReading, int currentTimeScalerReading, ref int timeScalerReadingSaved, bool isUpdateStepPositionToo, bool withFreeFallEffect, bool isPlayingAnimation, bool isGoFreeAnimation, bool isSettingDynamicStepPosition, bool isSettingFreeFall)
        {
            if (!updatePointsFromeBoneActionSupressed && boneAction != null)
            {
                if (((CurveCharacterAnimation)boneAction).maxCurveActionKeyTime > 0 || canUpdate)
                {
                    UpdateCurvesFromCurveAction(timeScaleReading, canUpdate);
                    canUpdate = false;
                }
            }
            base.UpdateCharacterDetail(timeScaleReading, currentTimeScalerReading, ref timeScalerReadingSaved, isUpdateStepPositionToo, withFreeFallEffect, isPlayingAnimation, isGoFreeAnimation, isSettingDynamicStepPosition, isSettingFreeFall);
            if (canUpdateEffect)
            {
                ApplyStringConstraint(timeScaleReading, true);
            }
        }

        /// <summary>
        /// Lays a chain of frames from another character along curve 0. It applies only when the
        /// current position step attaches to a frame of a StandardCharacter, curve 0 has at least
        /// two points and nonzero length, and the step lists string-constraint frames. The
        /// character is first moved so the curve start lands on the first frame's pivot. Each frame
        /// is then placed further along the curve, by the next frame's pivot-to-parent length, and
        /// turned to face the next frame.
        /// </summary>
        public void ApplyStringConstraint(float timeScaleReading, bool updateThisMatrixNeeded)
        {
            Curve curve = GetCurve(0);
            BoneActionStep currentStep;
            int currentStepSquenceNo;
            boneAction.positionAction.GetCurrentStep(timeScaleReading, out currentStep, out currentStepSquenceNo);
            if (curve != null && currentStep.frameAttachTo != null && currentStep.frameAttachTo.character is StandardCharacter && curve.NumPoints > 1 && curve.TotalLength > 0f && currentStep.stringConstraintFrames != null && currentStep.stringConstraintFrames.Length > 0)
            {
                FrameDerived[] frames;
                // A blending character drives the blend copies of the frames instead of the
                // originals.
                if (isAnimationBlendingCharacter)
                {
                    frames = new FrameDerived[currentStep.stringConstraintFrames.Length];
                    for (int i = 0; i < frames.Length; i++)
                    {
                        frames[i] = currentStep.stringConstraintFrames[i].animationBlendFrame;
                    }
                }
                else
                {
                    frames = currentStep.stringConstraintFrames;
                }

                float conversionRate = curve.WorldLengthToCurveSpaceLengthConversionRate;
                Vector3 vAnchor = frames[0].pivotPos;
                Vector3 vStart;
                Vector3 vStartTangent;
                GetPoint(0, 0f, true, out vStart, out vStartTangent);
                if (updateThisMatrixNeeded)
                {
                    // Appends a translation to the character matrix so the curve start meets the
                    // first frame's pivot.
                    Matrix = Matrix * Matrix.Translation(vAnchor - vStart);
                }

                if (frames.Length > 1)
                {
                    float nextPos = 0f;
                    Vector3 vNextPos = Vector3.Empty;
                    Vector3 vNextTangent = Vector3.Empty;
                    for (int i = 0; i < frames.Length; i++)
                    {
                        FrameDerived frame = frames[i];
                        FrameDerived nextFrame = i + 1 < frames.Length ? frames[i + 1] : null;
                        float pos;
                        Vector3 vPos;
                        Vector3 vTangent;
                        if (i == 0)
                        {
                            pos = 0f;
                            GetPoint(0, pos, true, out vPos, out vTangent);
                        }
                        else
                        {
                            pos = nextPos;
                            vPos = vNextPos;
                            vTangent = vNextTangent;
                        }
                        frames[i].curveAttachingPosition = pos;
                        bool reverse = boneAction.reverseAttachingToCurve;
                        if (nextFrame != null)
                        {
                            float length = nextFrame.pivotPtToParentWSLength;
                            // The step is converted to normalized units as world length times the
                            // conversion rate, divided by the total length; length 10, rate 1 and
                            // total 200 give 0.05. reverseAttachingToCurve walks backwards
                            // instead.
                            nextPos = pos + (reverse ? -1f : 1f) * (length * conversionRate / curve.TotalLength);
                            GetPoint(0, nextPos, true, out vNextPos, out vNextTangent);
                        }
                        else
                        {
                            nextPos = float.NaN;
                        }

                        Matrix mat = frame.CombinedTransformationMatrix;
                        mat.M41 = vPos.X;
                        mat.M42 = vPos.Y;
                        mat.M43 = vPos.Z;
                        Vector3 vAxisX = new Vector3(mat.M11, mat.M12, mat.M13);
                        Vector3 vDir = reverse ? -vTangent : vTangent;
                        // The frame aims along the chord to the next frame's position when that
                        // chord is nonzero; the last frame, or a zero chord, uses the curve
                        // tangent instead.
                        if (!float.IsNaN(nextPos))
                        {
                            Vector3 vToNext = vNextPos - vPos;
                            if (vToNext != Vector3.Empty)
                            {
                                vDir = vToNext;
                            }
                        }
                        Vector3 vRotationAxis = Vector3.Cross(vAxisX, vDir);
                        float angle;
                        // The cross product gives no axis when the vectors are parallel, so the
                        // frame's Y axis is used with an angle of 0 or 180 degrees.
                        if (My3DUtil.TwoVectorsAlligned(vAxisX, vDir))
                        {
                            vRotationAxis = new Vector3(mat.M21, mat.M22, mat.M23);
                            if (Vector3.Dot(vAxisX, vDir) < 0f)
                            {
                                angle = (float)Math.PI;
                            }
                            else
                            {
                                angle = 0f;
                            }
                        }
                        else
                        {
                            angle = My3DUtil.GetAngleBetweenTwoVectors(vAxisX, vDir);
                        }
                        // The translation is stripped, the orientation rotated, and the frame
                        // placed back at the curve point.
                        Matrix matRotation = Matrix.RotationAxis(vRotationAxis, angle) * Matrix.Translation(mat.M41, mat.M42, mat.M43);
                        mat.M41 = 0f;
                        mat.M42 = 0f;
                        mat.M43 = 0f;
                        mat *= matRotation;
                        // Every frame but the last is updated with the next frame passed along;
                        // the last one uses UpdateFrameMatricesDownward instead.
                        if (i < frames.Length - 1)
                        {
                            UpdateFrameMatrices(frame, mat, frames[i + 1]);
                        }
                        else
                        {
                            UpdateFrameMatricesDownward(frame, mat);
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Switches to another action and seeds each curve from the first step of each of its
        /// vertex tracks, closing and solving it as its curve action specifies. In design mode, a
        /// highlighted point of the matching old curve is carried over by index when that index
        /// lies strictly inside the new curve. canUpdate is set so the next UpdateCharacterDetail
        /// rebuilds the curves for the actual time.
        /// </summary>
        public override void ApplyBoneAction(BoneAction boneActionIn)
        {
            CurveCharacterAnimation actionIn = (CurveCharacterAnimation)boneActionIn;

            ArrayList oldCurves = new ArrayList();
            foreach (Curve iCurve in curves)
            {
                oldCurves.Add(iCurve);
            }
            // A fresh list, so the curves follow the new action's curve count exactly; curves with
            // no vertex tracks stay empty.
            curves = new ArrayList();
            if (actionIn != null)
            {
                if (actionIn.curveActionObject != null)
                {
                    if (actionIn.curveActionObject.curveActions.Count > 0)
                    {
                        for (int i = 0; i < actionIn.curveActionObject.curveActions.Count; i++)
                        {
                            Curve curve = new Curve(this);
                            curves.Add(curve);
                            CurveAction curveAction = (CurveAction)actionIn.curveActionObject.curveActions[i];

                            Curve oldCurve = null;
                            if (oldCurves.Count > i)
                            {
                                oldCurve = (Curve)oldCurves[i];
                            }
                            if (curveAction.curveVertexActions != null && curveAction.curveVertexActions.Length > 0)
                            {
                                int selectedIndx = -1;
                                if (isInDesignMode)
                                {
                                    if (oldCurve != null)
                                    {
                                        foreach (CubicPoint foo in oldCurve.points)
                                        {
                                            selectedIndx++;
                                            if (foo.highLighted)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                foreach (CurveVertexAction foo in curveAction.curveVertexActions)
                                {
                                    // Each track must have at least one step.
                                    curve.points.Add(((CurveVertexActionStep)foo.steps[0]).point.Clone());
                                }
                                curve.isEnclosed = curveAction.isCurveEnclosed;
                                if (curveAction.isCurveAutoNatralizing)
                                {
                                    CurveCharacter.ComputeDataFromAllPoints(this, i);
                                }
                                else
                                {
                                    CurveCharacter.SetupCurveSegment(this, i);
                                }

                                if (isInDesignMode)
                                {
                                    if (i == 0)
                                    {
                                        CurveCharacter.ComputeObjectRadius(this, i);
                                    }
                                    if (0 < selectedIndx && selectedIndx < curve.points.Count - 1)
                                    {
                                        ((CubicPoint)curve.points[selectedIndx]).highLighted = true;
                                    }
                                }
                            }



                        }
                    }

                }
            }
            canUpdate = true;
            base.ApplyBoneAction(actionIn);
        }

        /// <summary>
        /// Copies the current curves to the blending character before the base applies the action
        /// to it.
        /// </summary>
        public override void ApplyAnimationBlendingCharacterBoneAction(BoneAction boneActionIn)
        {
            TransplantCurveData((CurveCharacter)animationBlendingCharacter);
            base.ApplyAnimationBlendingCharacterBoneAction(boneActionIn);
        }


        #region Rendering
        /// <summary>
        /// The drawing line owned by the graphic window, not the per-device line registered in
        /// SetStaticProperties.
        /// </summary>
        public Line GetDrawLine()
        {
            return graphicWindow.line_WD1;
        }
        public AbstractGraphicWindow GetGraphicWindow()
        {
            return graphicWindow;
        }
        /// <summary>
        /// Same curve-space matrix as GetCurveSpaceMatrix.
        /// </summary>
        public Matrix GetCurveHoldingMatrix()
        {
            FrameDerived boneInModelingSpace = frameRoot.FrameFirstChild != null ? (FrameDerived)frameRoot.FrameFirstChild : frameRoot;
            return boneInModelingSpace.CombinedTransformationMatrix;
        }
        /// <summary>
        /// Shifts the point with Character.AdvancePointInView, then transforms it by the
        /// view-projection matrix.
        /// </summary>
        public Vector3 AdvancePointInView(Vector3 vPos, Matrix matVP)
        {

            return Vector3.TransformCoordinate(Character.AdvancePointInView(this, vPos), matVP);

        }
        public bool IsFirstCurve(Curve curve)
        {
            return curve == curves[0];
        }
        /// <summary>
        /// In modeling, highlights are drawn only when the character is selected for animation
        /// design and in vertex mode; outside modeling they are always drawn.
        /// </summary>
        public bool CanDrawHighlight()
        {
            if (isInModeling)
            {
                return isSelectedForAnimationDesign && isInVertexMode;//Highlight the outer points of the curve in modeling.
            }
            else
            {
                return true;//Highlight the points of all curves.
            }
        }




        /// <summary>
        /// Solves the tangents and segments of curve 0 only.
        /// </summary>
        public void UpdateCurveFromPoints()
        {
            CurveCharacter.ComputeDataFromAllPoints(this, 0);


        }
        #endregion

        #region Coding
        /// <summary>
        /// Curves are drawn only in design or modeling mode, and their points only when the
        /// character is selected or in modeling and point drawing is not suppressed.
        /// </summary>
        public override void Render()
        {
            if (isInDesignMode || isInModeling)
            {
                DrawCurve();
                if (!drawPointSuppressed)
                {
                    if (isSelectedForAnimationDesign || isInModeling)
                    {
                        DrawPoint(!isSelectedForAnimationDesign && !isInModeling);
                    }
                }
            }
            base.Render();
        }

        protected override void DrawBonesAndGismos()
        {
            base.DrawBonesAndGismos();
        }

        /// <summary>
        /// The unselected curves' points are drawn first and the selected curve's points last,
        /// after all the others.
        /// </summary>
        private void DrawPoint( bool drawEndPointsOnly)
        {
            Curve selectedCurve = null;
            foreach (Curve curve in curves)
            {
                if (!curve.isSelectedForAnimationDesign)
                {
                    curve.DrawPoint(false,  drawEndPointsOnly, isInModeling, isSelectedForAnimationDesign);
                }
                else
                {
                    selectedCurve = curve;
                }
            }
            
            if (selectedCurve != null)
            {
                selectedCurve.DrawPoint(true,  drawEndPointsOnly, isInModeling, isSelectedForAnimationDesign);
            }
        }

        /// <summary>
        /// Draws only the first curve unless the character is selected for animation design, in
        /// which case every curve is drawn.
        /// </summary>
        private void DrawCurve()
        {
            foreach (Curve curve in curves)
            {
                curve.DrawCurve();
                if (!isSelectedForAnimationDesign)
                {
                    break;
                }
            }
        }
        #region BoneFrame
        /// <summary>
        /// In modeling, non-root bones get three times the width and the root gets the width
        /// itself; otherwise the lengths are fixed at 50 and 20. The bare braced blocks work as the
        /// else branches because the if branches return.
        /// </summary>
        protected override float SetBoneLength(FrameDerived frame, float boneLength, float boneWidth)
        {
            if (isInModeling)
            {
                if (frame != frameRoot)
                {
                    return boneWidth * 3f;
                }
                {
                    return boneWidth;
                }
            }
            else
            {
                if (frame != frameRoot)
                {
                    return 50f;
                }
                {
                    return 20f;
                }
            }
        }
        /// <summary>
        /// The root bone is drawn twice as wide as the others.
        /// </summary>
        protected override float SetBoneWidth(FrameDerived frame, float boneWidth)
        {
            if (frame != frameRoot)
            {
                return boneWidth;
            }
            else
            {
                return 2f * boneWidth;
            }
        }

        /// <summary>
        /// Every frame of this character counts as a bone.
        /// </summary>
        protected override void CheckIfFrameIsBoneFrame(FrameDerived frame)
        {
            frame.isBoneFrame = true;
        }

        /// <summary>
        /// Renders the curves into a 512x512 off-screen texture with a 45-degree projection, copies
        /// the pixels into a bitmap and shrinks it to 128x128. Rendering is blocked and the render
        /// states saved first; the view, projection and states are restored afterwards. Exceptions
        /// in the main body are swallowed, so the result is null when a failure happens before the
        /// final bitmap is made.
        /// </summary>
        public override Bitmap GenerateThumbneilImage()
        {
            graphicWindow.renderBlocked = true;
            graphicWindow.WaitUntilCurrentRenderingFinish();
            graphicWindow.SaveRenderStates();
            Bitmap image = null;
            Matrix matView0 = device.Transform.View;
            Matrix matProj0 = device.Transform.Projection;

            try
            {
                int w = 512;
                int h = 512;
                Texture tex = null;
                Microsoft.DirectX.Direct3D.Surface surf = null;
                Microsoft.DirectX.Direct3D.RenderToSurface rts = null;
                rts = new RenderToSurface(device, w, h, Format.A8R8G8B8, true, DepthFormat.D16);
                tex = new Texture(device, w, h, 1, 0, Format.A8R8G8B8, Pool.Managed);
                surf = tex.GetSurfaceLevel(0);

                Viewport port = new Viewport();
                port.Width = w;
                port.Height = h;
                port.MaxZ = 1;
                rts.BeginScene(surf, port);

                try
                {
                    device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.Gray, 1, 0);

                    device.Transform.World = Matrix.Identity;
                    device.RenderState.FillMode = FillMode.Solid;


                    Vector3 vEyely = this.graphicWindow.vEyePt - this.graphicWindow.vEyeLookAtPt;
                    Vector3 vCenter = this.graphicWindow.vEyeLookAtPt;
                    // The near and far planes are a tenth of the eye distance and three times it;
                    // an eye 300 units from the look-at point gives 30 and 900.
                    Matrix matPro = Matrix.PerspectiveFovLH(Geometry.DegreeToRadian(45), 1f, vEyely.Length() / 10f, vEyely.Length() * 3f);
                    this.graphicWindow.matProj = matPro;
                    device.Transform.Projection = matPro;


                    DrawCurve();


                    rts.EndScene(Filter.None);



                }
                catch
                {
                    rts.EndScene(Filter.None);
                    tex.Dispose();
                    surf.Dispose();
                    rts.Dispose();
                    throw;
                }
                //save the image
                SurfaceDescription desc = tex.GetLevelDescription(0);
                image = new Bitmap(w, h);
                // The locked texels are indexed [y, x], so with the loop variable row used as x,
                // org[col, row] is the pixel at (row, col).
                uint[,] org = (uint[,])tex.LockRectangle(typeof(uint), 0, LockFlags.None, new int[] { desc.Width, desc.Height });
                for (int row = 0; row < w; row++)
                {
                    for (int col = 0; col < h; col++)
                    {
                        image.SetPixel(row, col, Color.FromArgb((int)org[col, row]));
                    }
                }
                tex.UnlockRectangle(0);
                // The thumbnail is copied into a new Bitmap so that both intermediate images can
                // be disposed.
                Image thumbnail = ((Image)image).GetThumbnailImage(128, 128, null, IntPtr.Zero);
                image.Dispose();
                image = new Bitmap(thumbnail);
                thumbnail.Dispose();

                if (tex != (Texture)null)
                {
                    tex.Dispose();
                }
                if (surf != (Microsoft.DirectX.Direct3D.Surface)null)
                {
                    surf.Dispose();
                }
                if (rts != (Microsoft.DirectX.Direct3D.RenderToSurface)null)
                {
                    rts.Dispose();
                }
            }
            catch
            {

            }
            this.graphicWindow.RestoreRenderStates();
            device.Transform.View = matView0;
            device.Transform.Projection = matProj0;
            graphicWindow.matProj = matProj0;
            graphicWindow.renderBlocked = false;
            return image;
        }
        /// <summary>
        /// Empty override, so nothing is prepared before rendering this character.
        /// </summary>
        protected override void RenderBegin()
        {
        }
        #endregion

        #endregion
        #endregion
    }
    #endregion
}
