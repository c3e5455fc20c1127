/*
 * Holds the eight 32-bit fields of a DDS pixel-format block, and Size returns its length in bytes:
 * a fixed 32, or eight fields times four bytes, whatever m_size contains.
 */
using System.Drawing;
using System.Windows.Forms;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;

namespace LanlaNor.AnimationDesign
{
    /// <summary>
    /// Summary description for ModelFormatConverter.
    /// </summary>
    public partial class ModelFormatConverter
    {
        ///////////////////////////////////////////

        public partial class DdsPixelFormat
        {
            public uint m_size;
            public uint m_flags;
            public uint m_fourCC;
            public uint m_rgbBitCount;
            public uint m_rBitMask;
            public uint m_gBitMask;
            public uint m_bBitMask;
            public uint m_aBitMask;

            public uint Size() { return 32; }
        }
    }
}
