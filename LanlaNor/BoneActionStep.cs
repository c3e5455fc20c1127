using System;
using System.IO;
using Microsoft.DirectX;

namespace LanlaNor
{
    public partial class BoneActionStep : BaseStep
    {
        /// <summary>
        /// Writes the step in binary: its time, softing settings, style, visibility, body scale,
        /// placement matrix (row by row) and the names of what it is attached to ("" for none).
        /// </summary>
        public void Export(BinaryWriter writer)
        {
            writer.Write(timeScaleReading);
            writer.Write(softingStart);
            writer.Write(softingFinish);
            writer.Write(smothStart);
            writer.Write(smothFinish);
            writer.Write(softTf);
            writer.Write(softTfm);
            writer.Write(softTr);
            writer.Write(softTrm);
            writer.Write((int)style);
            writer.Write(visible);
            writer.Write(bodyScale);
            Matrix m = baseMatrixStatic;
            foreach (float value in new float[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 })
            {
                writer.Write(value);
            }
            writer.Write(attachCharacterName != null ? attachCharacterName : string.Empty);
            writer.Write(attachFrameName != null ? attachFrameName : string.Empty);
        }
    }
}
