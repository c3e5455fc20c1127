/*
 * An additional action attached to a BoneAction: a step container that can be cloned onto another
 * bone action and searched by time. Each lookup walks the steps in list order and treats them as
 * sorted by timeScaleReading. The wider lookups call GetCurrentStep and then add the neighbouring
 * steps by index.
 */
using System.Windows.Forms;

namespace LanlaNor
{
    public class AdditionalAction : BaseStepContainer
    {
        public AdditionalAction(BoneAction action)
        {
            boneAction = action;
        }


        /// <summary>
        /// Copies canMoveFirstStep and clones each step against the new container, so the copied
        /// steps refer to it rather than to this one.
        /// </summary>
        public virtual AdditionalAction Clone(BoneAction action)
        {
            AdditionalAction newAdditionalAction = new AdditionalAction(action);
            newAdditionalAction.canMoveFirstStep = this.canMoveFirstStep;
            foreach (BaseStep step in steps)
            {
                newAdditionalAction.steps.Add(step.Clone(newAdditionalAction));
            }

            return newAdditionalAction;
        }


        /// <summary>
        /// Finds the last step whose timeScaleReading is at or below the given time, together with
        /// its index. It stops at the first later step, so it relies on the steps being in
        /// ascending order. Example: with readings 0, 0.5 and 1.0, a time of 0.7 gives index 1. A
        /// time before the first step gives null and -1.
        /// </summary>
        public virtual void GetCurrentStep(float timeScaleReading, out BaseStep currentStep, out int currentStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            for (int i = 0; i < steps.Count; i++)
            {
                BaseStep step = (BaseStep)steps[i];
                if (step.timeScaleReading > timeScaleReading)
                {
                    return;
                }
                currentStepSquenceNo = i;
                currentStep = step;
            }
        }


        public virtual void GetCurrentAndNextSteps(float timeScaleReading, out BaseStep currentStep, out int currentStepSquenceNo, out BaseStep nextStep, out int nextStepSquenceNo)
        {
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentStep(timeScaleReading, out currentStep, out currentStepSquenceNo);
            // A next step exists only when there is a current one, so a time before the first step
            // returns no next step either.
            if ((currentStep != null) && (currentStepSquenceNo < (steps.Count - 1)))
            {
                nextStepSquenceNo = currentStepSquenceNo + 1;
                nextStep = (BaseStep)steps[nextStepSquenceNo];
            }
        }


        public virtual void GetPrevAndCurrentAndNextSteps(float timeScaleReading, out BaseStep prevStep, out int prevStepSquenceNo, out BaseStep currentStep, out int currentStepSquenceNo, out BaseStep nextStep, out int nextStepSquenceNo)
        {
            prevStep = null;
            prevStepSquenceNo = -1;
            currentStep = null;
            currentStepSquenceNo = -1;
            nextStep = null;
            nextStepSquenceNo = -1;
            GetCurrentAndNextSteps(timeScaleReading, out currentStep, out currentStepSquenceNo, out nextStep, out nextStepSquenceNo);
            // Index 0 has no previous step.
            if ((currentStep != null) && (currentStepSquenceNo > 0))
            {
                prevStepSquenceNo = currentStepSquenceNo - 1;
                prevStep = (BaseStep)steps[prevStepSquenceNo];
            }
        }

    }
}
