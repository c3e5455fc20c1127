/*
 * Holds one skin material's texture bundle and per-pixel paint data, and rebuilds the textures
 * from that data. ComputeTextureColorFromPixelPaintStack locks every texture in textureBundle and
 * recomputes each texel from its base colour in dataCompare. Where a pixel has a PixelPaintStack,
 * the stack's layers are blended over the base colour and the result is written to every texture.
 * Within a stack, consecutive AlphaBlend layers form a weighted average that is blended onto the
 * running colour, and DotProduct layers multiply it. Dispose releases the bundle, and
 * DeleteTemperaryFile removes the file at fileNameOnMachine.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;
using System.Collections;
using System.Drawing;

namespace LanlaNor
{
    public partial class SkinMaterial
    {
        public string name;
        public Material material;
        public DeviceTextureBundle textureBundle;
        public string fileNameOnSource;
        public string fileNameOnObject;
        public string fileNameOnMachine;
        public string restoreFileName;
        public int characterID;
        public int meshID;
        public bool alphaState;
        public int[,] dataPaintOn;
        /// <summary>
        /// Base ARGB colours indexed [x, y]: the first dimension is the texture width and the
        /// second is the height.
        /// </summary>
        public int[,] dataCompare;
        public int[,] dataCompare2;
        public float[,] dataWeight;
        public bool[,] dataPaintFlags;
        /// <summary>
        /// Same shape as dataCompare; a null entry leaves that pixel at its base colour.
        /// </summary>
        public PixelPaintStack[,] pixelPaintStacks;
        public bool painted;
        public bool paintedLately;
        public bool isBmpFormat;
        public bool generalFlag;
        public int index;
        public bool changedInUndoRedo;
        public static SkinMaterial DefaultMaterial;

        /// <summary>
        /// Chains to the parameterless constructor first, so its setup is done before the name is
        /// assigned.
        /// </summary>
        public SkinMaterial(string name)
            : this()
        {
            this.name = name;
        }

        /// <summary>
        /// A null path or a missing file does nothing, and any exception from Delete is caught, so
        /// the call never throws.
        /// </summary>
        public void DeleteTemperaryFile()
        {
            if (fileNameOnMachine != null)
            {
                FileInfo fi = new FileInfo(fileNameOnMachine);
                if (fi.Exists)
                {
                    try
                    {
                        fi.Delete();
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Clears the reference after disposing, so a second call finds null and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (textureBundle != null)
            {
                textureBundle.Dispose();
            }
            textureBundle = null;
        }

        /// <summary>
        /// Requires both textureBundle and dataCompare, and otherwise does nothing. Every texture
        /// stays locked for the whole pass, so all of them receive identical texel data.
        /// </summary>
        public void ComputeTextureColorFromPixelPaintStack()
        {
            if (textureBundle != null && dataCompare != null)
            {
                int mapWidth = dataCompare.GetLength(0);
                int mapHeight = dataCompare.GetLength(1);
                ArrayList pixelsList = new ArrayList();
                foreach (Texture t in textureBundle.textures)
                {
                    // Level 0 is locked as a flat int array of width*height entries; for a 4x2 map
                    // that is 8 ints.
                    pixelsList.Add(t.LockRectangle(typeof(int), 0, 0, new int[1] { mapWidth * mapHeight}));
                }
                for (int i = 0; i < mapWidth; i++)
                {
                    for (int j = 0; j < mapHeight; j++)
                    {
                        int color = dataCompare[i, j];
                        // RGB comes from the stack, but alpha is taken from the base colour, so
                        // painting never changes a texel's transparency.
                        if (pixelPaintStacks != null && pixelPaintStacks[i, j] != null)
                        {
                            Color old = Color.FromArgb(dataCompare[i, j]);
                            Color c = pixelPaintStacks[i, j].ComputeResult_New(old);
                            color = Color.FromArgb(old.A, c.R, c.G, c.B).ToArgb();
                        }
                        foreach (int[] p in pixelsList)
                        {
                            // Row-major index: for width 4, pixel i=3, j=1 goes to index 7.
                            p[j * mapWidth + i] = color;
                        }
                    }
                }
                // Each texture locked above is unlocked here, after all texels have been written.
                foreach (Texture t in textureBundle.textures)
                {
                    t.UnlockRectangle(0);
                }
            }
        }

        public class PixelPaintStack
        {
            public enum TextrueOperation
            {
                AlphaBlend, DotProduct
            }

            public ArrayList pixelPaints = new ArrayList();

            /// <summary>
            /// Divides the weighted channel sums by the total weight, rounds half up and clamps to
            /// 0..255. For example, weights 100 and 50 with red values 200 and 50 give
            /// (20000+2500)/150 = 150. A zero total returns transparent white, whose alpha of 0
            /// makes the following blend factor 0.
            /// </summary>
            private Color GetSumColor(float sumEffect, float sumR, float sumG, float sumB, int maxAlpha)
            {
                if (sumEffect != 0)
                {
                    int r = Math.Min(255, (int)(sumR / sumEffect + 0.5f));
                    int g = Math.Min(255, (int)(sumG / sumEffect + 0.5f));
                    int b = Math.Min(255, (int)(sumB / sumEffect + 0.5f));
                    r = Math.Max(0, r);
                    g = Math.Max(0, g);
                    b = Math.Max(0, b);
                    return Color.FromArgb(maxAlpha, r, g, b);
                }
                return Color.FromArgb(0, 255, 255, 255);
            }

            /// <summary>
            /// Applies the layers in list order and throws on a null or empty list. Runs of
            /// AlphaBlend layers accumulate and are blended onto the running colour when a
            /// DotProduct layer follows or the list ends. The return always happens on the last
            /// layer.
            /// </summary>
            public Color ComputeResult_New(Color colorOriginal)
            {
                if (pixelPaints == null || pixelPaints.Count == 0)
                {
                    throw new System.Exception();
                }
                int maxAlpha = 0;
                float sumEffect = 0;
                float sumR = 0;
                float sumG = 0;
                float sumB = 0;
                TextrueOperation lastTextureOperation = TextrueOperation.AlphaBlend;
                for (int k = 0; k < pixelPaints.Count; ++k)
                {
                    PixelPaint pp = (PixelPaint)pixelPaints[k];
                    if (maxAlpha < pp.a)
                    {
                        maxAlpha = pp.a;
                    }
                    if (pp.textrueOperation == TextrueOperation.AlphaBlend)
                    {
                        // A layer's weight is alpha times effect; alpha 128 with effect 0.5 weighs
                        // 64.
                        float newE = pp.a * pp.effect;
                        sumEffect += newE;
                        sumR += pp.r * newE;
                        sumG += pp.g * newE;
                        sumB += pp.b * newE;
                        if (k == pixelPaints.Count - 1)
                        {
                            Color sumColor = GetSumColor(sumEffect, sumR, sumG, sumB, maxAlpha);
                            // The factor is the strongest layer's alpha over 255, not an average,
                            // so one opaque layer makes the averaged colour replace the base
                            // entirely.
                            float e = Math.Min(1f, sumColor.A / 255f);
                            return ColorOperator.Lerp(colorOriginal, sumColor, e);
                        }
                        else
                        {
                            lastTextureOperation = TextrueOperation.AlphaBlend;
                        }
                    }
                    else if (pp.textrueOperation == TextrueOperation.DotProduct)
                    {
                        // Blends any pending AlphaBlend group onto the running colour before
                        // multiplying. k > 0 skips this at the first layer, where the initial
                        // AlphaBlend marker has nothing accumulated behind it.
                        if (k > 0 && lastTextureOperation == TextrueOperation.AlphaBlend)
                        {
                            Color sumColor = GetSumColor(sumEffect, sumR, sumG, sumB, maxAlpha);
                            float e = Math.Min(1f, sumColor.A / 255f);
                            colorOriginal = ColorOperator.Lerp(colorOriginal, sumColor, e);
                        }
                        //start computing the DotProduct.
                        sumEffect = 0;
                        sumR = 0;
                        sumG = 0;
                        sumB = 0;

                        // The sums were just cleared, so a later AlphaBlend group averages only
                        // its own layers. Each channel becomes base*(1-a) + base*paint*a with a =
                        // alpha/255. At a = 255, base red 200 and paint red 128 give 200*128/255 ≈
                        // 100.
                        float inverse = (float)pp.a / 255f;
                        float ratioR = (float)(1f - inverse) * (float)(colorOriginal.R / 255f) + inverse * (float)(colorOriginal.R / 255f) * (float)((float)pp.r / 255f);
                        float ratioG = (float)(1f - inverse) * (float)(colorOriginal.G / 255f) + inverse * (float)(colorOriginal.G / 255f) * (float)((float)pp.g / 255f);
                        float ratioB = (float)(1f - inverse) * (float)(colorOriginal.B / 255f) + inverse * (float)(colorOriginal.B / 255f) * (float)((float)pp.b / 255f);
                        int r = Math.Min(255, (int)(ratioR * 255f + 0.5f));
                        int g = Math.Min(255, (int)(ratioG * 255f + 0.5f));
                        int b = Math.Min(255, (int)(ratioB * 255f + 0.5f));
                        
                        r = Math.Max(0, r);
                        g = Math.Max(0, g);
                        b = Math.Max(0, b);
                        // Alpha is set to the largest layer alpha seen so far;
                        // ComputeTextureColorFromPixelPaintStack discards it in favour of the base
                        // alpha.
                        colorOriginal = Color.FromArgb(maxAlpha, r, g, b);

                        if (k == pixelPaints.Count - 1)
                        {
                            return colorOriginal;
                        }
                        else
                        {
                            lastTextureOperation = TextrueOperation.DotProduct;
                        }
                    }
                }
                throw new System.Exception();
            }

            /// <summary>
            /// Treats every layer as a weighted average regardless of textrueOperation and ignores
            /// any base colour. It returns maxAlpha with the averaged RGB, or transparent white
            /// when the total weight is zero.
            /// </summary>
            public Color ComputeResult()
            {
                if (pixelPaints == null || pixelPaints.Count == 0)
                {
                    throw new System.Exception();
                }
                int maxAlpha = 0;
                float sumEffect = 0;
                float sumR = 0;
                float sumG = 0;
                float sumB = 0;
                foreach (PixelPaint pp in pixelPaints)
                {
                    if (maxAlpha < pp.a)
                    {
                        maxAlpha = pp.a;
                    }
                    float newE = pp.a * pp.effect;
                    sumEffect += newE;
                    sumR += pp.r * newE;
                    sumG += pp.g * newE;
                    sumB += pp.b * newE;
                }
                if (sumEffect != 0)
                {
                    int r = Math.Min(255, (int)(sumR / sumEffect + 0.5f));
                    int g = Math.Min(255, (int)(sumG / sumEffect + 0.5f));
                    int b = Math.Min(255, (int)(sumB / sumEffect + 0.5f));
                    return Color.FromArgb(maxAlpha, r, g, b);
                }
                return Color.FromArgb(0, 255, 255, 255);
            }

            /// <summary>
            /// Clones each layer as well, so changing a layer in the copy leaves this stack
            /// untouched.
            /// </summary>
            public PixelPaintStack Clone()
            {
                PixelPaintStack pps = new PixelPaintStack();
                foreach (PixelPaint pp in pixelPaints)
                {
                    pps.pixelPaints.Add(pp.Clone());
                }
                return pps;
            }

            /// <summary>
            /// One paint layer on a pixel: a acts both as part of the averaging weight and as the
            /// blend strength.
            /// </summary>
            public class PixelPaint
            {
                public byte stackIndex;
                public byte a, r, g, b;
                public float effect;
                /// <summary>
                /// New layers multiply by default unless the operation is set to AlphaBlend.
                /// </summary>
                public TextrueOperation textrueOperation = TextrueOperation.DotProduct;

                public PixelPaint Clone()
                {
                    PixelPaint pp = new PixelPaint();
                    pp.stackIndex = this.stackIndex;
                    pp.a = this.a;
                    pp.r = this.r;
                    pp.g = this.g;
                    pp.b = this.b;
                    pp.effect = this.effect;
                    pp.textrueOperation = this.textrueOperation;
                    return pp;
                }
            }
        }
    }
}
