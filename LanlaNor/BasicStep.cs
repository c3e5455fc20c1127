/*
 * A step placed at a timeScaleReading that forwards Add, Move and Delete to its parent container,
 * so parent must be set before any of these calls. It also supplies clone variants and a comparer
 * that sorts steps in ascending reading order.
 */
using System.Collections;

namespace LanlaNor
{
    public class BasicStep
    {
        public int timeScaleReading;
        public BaseStepContainer parent;

        public BasicStep() { }
        public BasicStep(int timeScaleReading)
            : this()
        {
            this.timeScaleReading = timeScaleReading;
        }

        public void Add()
        {
            parent.SetStep(this);
        }

        public void Move(int oldTimeScaleReading)
        {
            parent.MoveStep(this, oldTimeScaleReading);
        }

        public void Delete()
        {
            parent.DeleteStep(this);
        }

        /// <summary>
        /// Returns a fresh step with no fields copied. The two overloads below call this virtual
        /// method, so an override also changes what they produce.
        /// </summary>
        public virtual BasicStep Clone()
        {
            BasicStep destStep = new BasicStep();
            return destStep;
        }
        public virtual BasicStep Clone(int timeScaleReading)
        {
            BasicStep destStep = Clone();
            destStep.timeScaleReading = timeScaleReading;
            return destStep;
        }
        public virtual BasicStep Clone(BaseStepContainer parent)
        {
            BasicStep destStep = Clone();
            destStep.parent = parent;
            return destStep;
        }

        public class StepSortClass : IComparer
        {
            /// <summary>
            /// Orders by timeScaleReading ascending, returning -1, 0 or 1. Any item that is not a
            /// BasicStep makes the casts throw InvalidCastException.
            /// </summary>
            public int Compare(
            object left,
            object right)
            {
                BasicStep l = (BasicStep)left;
                BasicStep r = (BasicStep)right;
                if (l.timeScaleReading == r.timeScaleReading)
                {
                    return 0;
                }
                if (l.timeScaleReading < r.timeScaleReading)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }
    }
}
