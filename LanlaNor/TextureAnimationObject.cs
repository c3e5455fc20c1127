/*
 * Stores per-mesh texture animations in two sorted levels: mesh GUID to a sub-object, then mesh
 * container name to a record. Each record holds a texture container, brighten and light-side
 * flags, a strength and a speed. The public methods find the sub-object by GUID and delegate to
 * it, and a null container name is stored under the empty string. Entries are created only when a
 * texture container is supplied, and removal drops a mesh entry once it has no animations left.
 * GetTextureAnimation picks one texture pack from the container according to the animation
 * position.
 */
using System;
using System.Collections;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	public class TextureAnimationObject
	{
        /// <summary>
        /// Owner whose textureAnimationObject the one-argument Remove clears once no meshes remain.
        /// </summary>
        BoneAction boneAction;

        /// <summary>
        /// Returns the mesh GUIDs in the sorted list's key order, or an empty list for a null
        /// object.
        /// </summary>
        public static ArrayList GetKeys(
            TextureAnimationObject textureAnimationObject
        )
        {
            ArrayList keys = new ArrayList();
            if (textureAnimationObject != null)
            {
                foreach (string key in textureAnimationObject.subTextureAnimationObjects.Keys)
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// The object must not be null here. An unknown GUID yields an empty list, because the null
        /// sub-object is passed on to SubTextureAnimationObject.GetKeys.
        /// </summary>
        public static ArrayList GetSubKeys(
            TextureAnimationObject textureAnimationObject,
            string meshGuid
        )
        {
            SubTextureAnimationObject subTextureAnimationObject = null;
            if (textureAnimationObject.subTextureAnimationObjects.Contains(meshGuid))
            {
                int index = textureAnimationObject.subTextureAnimationObjects.IndexOfKey(meshGuid);
                subTextureAnimationObject = (SubTextureAnimationObject)textureAnimationObject.subTextureAnimationObjects.GetByIndex(index);
            }
            return SubTextureAnimationObject.GetKeys(subTextureAnimationObject);
        }

        /// <summary>
        /// Returns one container per container name of the mesh, in the same key order as
        /// GetSubKeys.
        /// </summary>
        public static ArrayList GetTextureContainerCharacters(
            TextureAnimationObject textureAnimationObject,
            string meshGuid
        )
        {
            ArrayList meshContainerNames = GetSubKeys(textureAnimationObject,meshGuid);
            ArrayList txContainers = new ArrayList();
            foreach (string meshContainerName in meshContainerNames)
            {
                txContainers.Add(textureAnimationObject.GetTextureContainerCharacter(meshGuid, meshContainerName));
            }
            return txContainers;
        }

        public int NumSubTextureAnimationObjects
        {
            get
            {
                return subTextureAnimationObjects.Count;
            }
        }

        private SortedList subTextureAnimationObjects = new SortedList();

        public TextureAnimationObject(BoneAction boneAction)
        {
            this.boneAction = boneAction;
        }

        /// <summary>
        /// Updates the existing entry for the mesh and container name, or creates both levels. A
        /// new mesh is added only when txContainer is not null, so a null container never creates
        /// an empty mesh entry. For an existing mesh, the sub-object applies the same rule to
        /// container names.
        /// </summary>
        public void SetTextureAnimation(
            string meshGuid,
            string meshContainerName,
            TextureContainerCharacter txContainer,
            bool brighten,
            bool onMainLightSide,
            float effectStrenth,
            int speed
        )
        {
            SubTextureAnimationObject subTextureAnimationObject;
            if (subTextureAnimationObjects.Contains(meshGuid))
            {
                int index = subTextureAnimationObjects.IndexOfKey(meshGuid);
                subTextureAnimationObject = (SubTextureAnimationObject)subTextureAnimationObjects.GetByIndex(index);
            }
            else
            {
                if (txContainer == null) { return; }
                subTextureAnimationObject = new SubTextureAnimationObject();
                subTextureAnimationObjects.Add(meshGuid, subTextureAnimationObject);
            }
            subTextureAnimationObject.SetTextureAnimation(
                meshContainerName,
                txContainer,
                brighten,
                onMainLightSide,
                effectStrenth,speed
            );
        }

        /// <summary>
        /// Returns false, with texture null, flags false and strength 0, when either the mesh or
        /// the container name is unknown.
        /// </summary>
        public bool GetTextureAnimation(
            string meshGuid,
            string meshContainerName,
            float animtionPosition,
            out Microsoft.DirectX.Direct3D.Texture texture,
            out bool brighten,
            out bool onMainLightSide,
            out float effectStrength
        )
        {
            texture = null;
            brighten = false;
            onMainLightSide = false;
            effectStrength = 0;
            if (subTextureAnimationObjects.Contains(meshGuid))
            {
                int index = subTextureAnimationObjects.IndexOfKey(meshGuid);
                SubTextureAnimationObject subTextureAnimationObject = (SubTextureAnimationObject)subTextureAnimationObjects.GetByIndex(index);
                if (subTextureAnimationObject.GetTextureAnimation(
                    meshContainerName,
                    animtionPosition,
                    out texture,
                    out brighten,
                    out onMainLightSide,
                    out effectStrength))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Defaults when nothing is found: flags false, strength 0, speed 1 and a null GUID.
        /// </summary>
        public bool GetTextureAnimationInfo(
            string meshGuid,
            string meshContainerName,
            out bool brighten,
            out bool onMainLightSide,
            out float effectStrength,
            out int speed,
            out string textureContainerGuid
        )
        {
            brighten = false;
            onMainLightSide = false;
            effectStrength = 0;
            speed = 1;
            textureContainerGuid = null;
            if (subTextureAnimationObjects.Contains(meshGuid))
            {
                int index = subTextureAnimationObjects.IndexOfKey(meshGuid);
                SubTextureAnimationObject subTextureAnimationObject = (SubTextureAnimationObject)subTextureAnimationObjects.GetByIndex(index);
                if (subTextureAnimationObject.GetTextureAnimationInfo(meshContainerName, out brighten, out onMainLightSide, out effectStrength, out speed, out textureContainerGuid))
                {
                    return true;
                }
            }
            return false;
        }

        public TextureContainerCharacter GetTextureContainerCharacter(
            string meshGuid,
            string meshContainerName
        )
        {
            if (subTextureAnimationObjects.Contains(meshGuid))
            {
                int index = subTextureAnimationObjects.IndexOfKey(meshGuid);
                SubTextureAnimationObject subTextureAnimationObject = (SubTextureAnimationObject)subTextureAnimationObjects.GetByIndex(index);
                return subTextureAnimationObject.GetTextureContainerCharacter(meshContainerName);
            }
            return null;
        }

        /// <summary>
        /// Removing an unknown GUID changes nothing, since SortedList.Remove ignores missing keys.
        /// When the last mesh goes, the owning bone action's reference to this object is set to
        /// null.
        /// </summary>
        public void Remove(
            string meshGuid
        )
        {
            subTextureAnimationObjects.Remove(meshGuid);
            if (subTextureAnimationObjects.Count == 0)
            {
                boneAction.textureAnimationObject = null;
            }
        }

        /// <summary>
        /// Drops the mesh entry once its last container animation is removed. This overload leaves
        /// the bone action's reference in place even when no meshes remain.
        /// </summary>
        public void Remove(
            string meshGuid,
            string meshContainerName
        )
        {
            if (subTextureAnimationObjects.Contains(meshGuid))
            {
                int index = subTextureAnimationObjects.IndexOfKey(meshGuid);
                SubTextureAnimationObject subTextureAnimationObject = (SubTextureAnimationObject)subTextureAnimationObjects.GetByIndex(index);
                subTextureAnimationObject.Remove(meshContainerName);
                if (subTextureAnimationObject.NumTextureAnimations == 0)
                {
                    subTextureAnimationObjects.Remove(meshGuid);
                }
            }
        }

        /// <summary>
        /// Second level, mapping container name to TextureAnimation. Every method maps a null name
        /// to the empty string, so null and empty address the same entry.
        /// </summary>
        private class SubTextureAnimationObject
        {

            public static ArrayList GetKeys(
                SubTextureAnimationObject subTextureAnimationObject
            )
            {
                ArrayList keys = new ArrayList();
                if (subTextureAnimationObject != null)
                {
                    foreach (string key in subTextureAnimationObject.textureAnimationList.Keys)
                    {
                        keys.Add(key);
                    }
                }
                return keys;
            }

            public int NumTextureAnimations
            {
                get
                {
                    return textureAnimationList.Count;
                }
            }

            private SortedList textureAnimationList = new SortedList();

            public SubTextureAnimationObject()
            {
            }

            /// <summary>
            /// An existing entry is updated even when the container is null: it keeps its current
            /// container and only the flags, strength and speed are overwritten. A new entry needs
            /// a container.
            /// </summary>
            public void SetTextureAnimation(
                string meshContainerName,
                TextureContainerCharacter txContainer,
                bool brighten,
                bool onMainLightSide,
                float effectStrenth,
                int speed
            )
            {
                if (meshContainerName == null)
                {
                    meshContainerName = string.Empty;
                }
                TextureAnimation textureAnimation;
                if (textureAnimationList.Contains(meshContainerName))
                {
                    int index = textureAnimationList.IndexOfKey(meshContainerName);
                    textureAnimation = (TextureAnimation)textureAnimationList.GetByIndex(index);
                }
                else
                {
                    if (txContainer == null) { return; }
                    textureAnimation = new TextureAnimation();
                    textureAnimationList.Add(meshContainerName, textureAnimation);
                }
                if (txContainer != null)
                {
                    textureAnimation.txContainer = txContainer;
                }
                textureAnimation.brighten = brighten;
                textureAnimation.onMainLightSide = onMainLightSide;
                textureAnimation.effectStrength = effectStrenth;
                textureAnimation.speed = speed;
            }


            /// <summary>
            /// When the name is present, returns true and the texture for animtionPosition with the
            /// stored settings.
            /// </summary>
            public bool GetTextureAnimation(
                string meshContainerName,
                float animtionPosition,
                out Microsoft.DirectX.Direct3D.Texture texture,
                out bool brighten,
                out bool onMainLightSide,
                out float effectStrength
            )
            {
                if (meshContainerName == null)
                {
                    meshContainerName = string.Empty;
                }
                texture = null;
                brighten = false;
                onMainLightSide = false;
                effectStrength = 0;
                if (textureAnimationList.Contains(meshContainerName))
                {
                    int index = textureAnimationList.IndexOfKey(meshContainerName);
                    TextureAnimation textureAnimation = (TextureAnimation)textureAnimationList.GetByIndex(index);
                    textureAnimation.GetValues(animtionPosition, out texture, out brighten, out onMainLightSide, out effectStrength);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Same lookup as GetTextureAnimation, but returns the stored settings and container
            /// GUID instead of a texture.
            /// </summary>
            public bool GetTextureAnimationInfo(
                string meshContainerName,
                out bool brighten,
                out bool onMainLightSide,
                out float effectStrength,
                out int speed,
                out string textureContainerGuid
            )
            {
                if (meshContainerName == null)
                {
                    meshContainerName = string.Empty;
                }
                brighten = false;
                onMainLightSide = false;
                effectStrength = 0;
                speed = 1;
                textureContainerGuid = null;
                if (textureAnimationList.Contains(meshContainerName))
                {
                    int index = textureAnimationList.IndexOfKey(meshContainerName);
                    TextureAnimation textureAnimation = (TextureAnimation)textureAnimationList.GetByIndex(index);
                    textureAnimation.GetInfo(out brighten, out onMainLightSide, out effectStrength, out speed, out textureContainerGuid);
                    return true;
                }
                return false;
            }

            public TextureContainerCharacter GetTextureContainerCharacter(
                string meshContainerName
            )
            {
                if (meshContainerName == null)
                {
                    meshContainerName = string.Empty;
                }

                if (textureAnimationList.Contains(meshContainerName))
                {
                    int index = textureAnimationList.IndexOfKey(meshContainerName);
                    TextureAnimation textureAnimation = (TextureAnimation)textureAnimationList.GetByIndex(index);
                    return textureAnimation.txContainer;
                }
                return null;
            }


            /// <summary>
            /// Removing an absent name does nothing, as SortedList.Remove ignores missing keys.
            /// </summary>
            public void Remove(
                string meshContainerName
            )
            {
                if (meshContainerName == null)
                {
                    meshContainerName = string.Empty;
                }
                textureAnimationList.Remove(meshContainerName);
            }

            /// <summary>
            /// One animation: the texture container to step through and the settings returned with
            /// each chosen texture.
            /// </summary>
            private class TextureAnimation
            {
                public TextureAnimation()
                {
                }
                public TextureContainerCharacter txContainer;
                public bool brighten;
                public bool onMainLightSide;
                public float effectStrength;
                /// <summary>
                /// Number of passes through the texture packs per unit of animation position, since
                /// GetValues uses 1/speed as the cycle length.
                /// </summary>
                public int speed;

                public void GetValues(
                    float animtionPosition,
                    out Microsoft.DirectX.Direct3D.Texture texture,
                    out bool brighten,
                    out bool onMainLightSide,
                    out float effectStrength
                )
                {
                    // Gives the position within the current cycle of length 1/speed, scaled to
                    // 0..1. Example: speed 2 and position 0.3 give 0.3 % 0.5 = 0.3, then / 0.5 =
                    // 0.6. With speed 0 the cycle is infinite, so a finite position gives 0 and
                    // the first pack.
                    float trimed = animtionPosition % (1 / (float)speed) / (1 / (float)speed);
                    ArrayList texturePacks = txContainer.texturePacks;
                    // Adding 0.5 before the int cast rounds to the nearest pack for non-negative
                    // values. Example: 0.6 with 5 packs gives 0.6 * 4 + 0.5 = 2.9, which truncates
                    // to index 2; the clamp caps the index at the last pack.
                    int ref_index = (int)(trimed * (texturePacks.Count - 1) + 0.5f);
                    if (ref_index > texturePacks.Count - 1)
                    {
                        ref_index = texturePacks.Count - 1;
                    }
                    texture = ((TextureContainerCharacter.TexturePack)texturePacks[ref_index]).GetNormalTexture();
                    brighten = this.brighten;
                    onMainLightSide = this.onMainLightSide;
                    effectStrength = this.effectStrength;
                }
                /// <summary>
                /// Reports the stored settings and the container's characterGuid. txContainer must
                /// be set, which holds for entries created through SetTextureAnimation.
                /// </summary>
                public void GetInfo(
                    out bool brighten,
                    out bool onMainLightSide,
                    out float effectStrength,
                    out int speed,
                    out string textureContainerGuid
                )
                {
                    brighten = this.brighten;
                    onMainLightSide = this.onMainLightSide;
                    effectStrength = this.effectStrength;
                    speed = this.speed;
                    textureContainerGuid = txContainer.characterGuid;
                }
            }
        }
    }
}
