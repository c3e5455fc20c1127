using System;
using System.Collections;

namespace LanlaNor
{
    /// <summary>
    /// The constructor of BoneAction.
    /// </summary>
    public partial class BoneAction
    {
        /// <summary>
        /// A new action for character: one empty frame action per frame, an empty position action and
        /// pin object, a glow effect (effect characters put their own), the character's position and eye frames,
        /// and its scale.
        /// </summary>
        public BoneAction(Character character, BoneAction.Type type, float scale)
        {
            this.character = character;
            this.type = type;
            this.scale = scale;
            this.frameActionsHashtable = new Hashtable();
            this.FrameFreshScaleSets = new ArrayList();
            this.positionAction = new PositionAction(this);
            this.pinFrameObject = new PinFrameObject(this);
            this.effectObject = new GlowEffect(this);
            this.random = new Random(DateTime.Now.Millisecond);
            if (character != null)
            {
                if (character.allFrames != null)
                {
                    foreach (FrameDerived frame in character.allFrames)
                    {
                        this.frameActionsHashtable[frame] = new FrameAction(this, frame);
                    }
                }
                this.positionFrame = character.defaultPositionFrame != null ? character.defaultPositionFrame : character.frameRoot;
                this.positionFrameDirectionMain = character.defaultPositionFrameDirectionMain;
                this.positionFrameDirectionSecond = character.defaultPositionFrameDirectionSecond;
                this.eyeFrame = character.eyeFrame;
                this.eyeDirInEyeFrame = character.eyeDirInEyeFrame;
                this.eyeUpInEyeFrame = character.eyeUpInEyeFrame;
                this.eyePosInEyeFrame = character.eyePosInEyeFrame;
                this.meshID = character.meshID;
                this.characterName = character.characterName;
                this.specularColor = character.SpecularColor;
                this.specularPower = character.SpecularPower;
                this.lightingEnabled = character.LightingEnabled;
                this.faceCullMode = character.FaceCullMode;
            }
        }
    }
}
