using System;

namespace LanlaNor
{
    public partial class FrameUpdateObject
    {
        /// <summary>
        /// The axes the parent boundary is checked with: the bone's own X axis, and in the parent the
        /// bone's limit vector when one is set (else the parent check axis stays as it is).
        /// </summary>
        public void SetFrameParentBoundaryAxis(FrameDerived frame)
        {
            frame.vCheckAxis = new Microsoft.DirectX.Vector3(1f, 0f, 0f);
            if (frame.vLimitVectorInParent != Microsoft.DirectX.Vector3.Empty)
            {
                frame.vParentCheckAxis = My3DUtil.NormalizeVector3(frame.vLimitVectorInParent);
            }
        }
    }
}
