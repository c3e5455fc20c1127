/*
 * Holds a list of steps kept in ascending timeScaleReading order. SetStep inserts or replaces a
 * step by its reading, and DeleteStep removes one. MoveStep deletes a step through its parent and
 * re-adds a clone. Each of these paths ends in SortStepsByTime, which also calls
 * boneAction.SortTime when a bone action is set.
 */
using System;
using System.Collections;

namespace LanlaNor
{
    public class BaseStepContainer
    {
        public BoneAction boneAction;
        public bool canMoveFirstStep;
        public ArrayList steps = new ArrayList();

        /// <summary>
        /// Returns the index of the first step with the given reading, or -1 if none has it.
        /// </summary>
        protected int ContainsStep(int timeScaleReading)
        {
            int index = -1;
            for (int i = 0; i < steps.Count; i++)
            {
                if (((BaseStep)steps[i]).timeScaleReading == timeScaleReading)
                {
                    index = i; break;
                }
            }
            return index;
        }

        public virtual void SortStepsByTime()
        {
            steps.Sort(new BasicStep.StepSortClass());

            if (boneAction != null)
            {
                boneAction.SortTime();
            }
        }

        /// <summary>
        /// The loop does not stop at the first match, so every entry with an equal reading is
        /// replaced; with no match the step is appended. Example: readings 0, 10 plus a step at 5
        /// become 0, 5, 10 after the sort.
        /// </summary>
        public virtual void SetStep(BasicStep step)
        {
            bool found = false;
            for (int i = 0; i < steps.Count; i++)
            {
                if (((BaseStep)steps[i]).timeScaleReading == step.timeScaleReading)
                {
                    steps[i] = step;
                    found = true;
                }
            }
            if (!found)
            {
                steps.Add(step);
            }
            SortStepsByTime();
        }

        public virtual void MoveStep(BasicStep step, int oldTimeScaleReading)
        {
            step.Delete();
            BasicStep step2 = step.Clone();
            step2.Add();
        }

        public virtual void DeleteStep(BasicStep step)
        {
            steps.Remove(step);
            SortStepsByTime();
        }
    }
}
