/*
 * Holds one character's name within an animation and four attaching-related flags, all false by
 * default.
 */
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using LanlaNor;


namespace LanlaNor.AnimationPlay
{
    public class AnimationInfoPack
    {
        public string characterNameInAnimation;
        public bool totalAttachingFree = false;
        public bool totalAttaching = false;
        public bool firstStepAttachingFree = false;
        public bool lastStepAttachingFree = false;
    }

}
