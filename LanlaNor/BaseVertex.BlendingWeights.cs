using System;

namespace LanlaNor
{
    public partial class BaseVertex
    {
        /// <summary>
        /// Scales the vertex's blending weights so they add up to 1. Weights that add up to nothing
        /// are shared evenly.
        /// </summary>
        public static void NormalizeBlendingWeights(BaseVertex vertex)
        {
            if (vertex.blendingWeights == null || vertex.blendingWeights.Length == 0)
                return;
            float sum = 0f;
            foreach (float weight in vertex.blendingWeights)
                sum += weight;
            for (int i = 0; i < vertex.blendingWeights.Length; i++)
            {
                vertex.blendingWeights[i] = sum > 0f ? vertex.blendingWeights[i] / sum : 1f / vertex.blendingWeights.Length;
            }
        }
    }
}
