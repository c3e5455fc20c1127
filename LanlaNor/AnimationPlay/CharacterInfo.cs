using System;
using System.Collections;
using Microsoft.DirectX;

namespace LanlaNor.AnimationPlay
{
	/// <summary>
	/// A character in a play set together with its animations, engaged partners, the animation
	/// now playing (primary) and the one it blends out of (secondary), and its camera.
	/// </summary>
	public abstract class CharacterInfo
	{
		public static Vector3 YAxisVector = new Vector3(0, 1, 0);

		public Character character;
		public string characterName;
		public string characterGuid;
		public string meshGuid;
		public int characterInfoID = -1;
		public int parentCharacterInfoID = -1;
		public CharacterInfo parentCharacterInfo;
		public ArrayList animationInfos = new ArrayList();
		public ArrayList engageCharacterInfos;
		public ArrayList hintEngageCharacterInfos;
		public AnimationInfo primaryAnimationInfo;
		public AnimationInfo secondaryAnimationInfo;
		public float maxAnimationBlendingTime = 0.5f;
		public float animationChangeTime;
		public float animationPauseTime;
		public bool cycleEndReached;
		public CameraSetting cameraSetting;
		protected bool paused;
		public bool Paused
		{
			get { return paused; }
		}

		/// <summary>
		/// A camera held in the character's mesh space.
		/// </summary>
		public class CameraSetting
		{
			public Vector3 vEyePoint;
			public Vector3 vLookatPoint;
			public Vector3 vEyeUpVector;

			public CameraSetting(Vector3 vEyePoint, Vector3 vLookatPoint, Vector3 vEyeUpVector)
			{
				this.vEyePoint = vEyePoint;
				this.vLookatPoint = vLookatPoint;
				this.vEyeUpVector = vEyeUpVector;
			}

			/// <summary>
			/// True while no view has been given (eye on the look-at point).
			/// </summary>
			public bool NotSet
			{
				get { return vEyePoint == vLookatPoint; }
			}

			public CameraSetting Copy()
			{
				return new CameraSetting(vEyePoint, vLookatPoint, vEyeUpVector);
			}
		}

		public CharacterInfo(string characterName, string characterGuid, string meshGuid)
		{
			this.characterName = characterName;
			this.characterGuid = characterGuid;
			this.meshGuid = meshGuid;
		}

		public abstract CharacterInfo Copy(bool surfaceCopy);

		public virtual void Pause(float appTime)
		{
			paused = true;
			animationPauseTime = appTime;
			if(primaryAnimationInfo != null) primaryAnimationInfo.Pause(appTime);
			if(secondaryAnimationInfo != null) secondaryAnimationInfo.Pause(appTime);
		}

		public virtual void Resume(float appTime)
		{
			// The paused interval shifts the blending start too, so blending goes on where it stopped.
			animationChangeTime += appTime - animationPauseTime;
			if(primaryAnimationInfo != null) primaryAnimationInfo.Resume(appTime);
			if(secondaryAnimationInfo != null) secondaryAnimationInfo.Resume(appTime);
			paused = false;
		}

		public virtual void Dispose()
		{
			if(character != null) character.Dispose();
		}
	}
}
