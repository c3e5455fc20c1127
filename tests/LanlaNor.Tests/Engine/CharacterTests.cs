using System;
using System.IO;
using Microsoft.DirectX;
using Xunit;

namespace LanlaNor.Tests.Engine
{
	[Collection("Engine")]
	public class CharacterTests
	{
		/// <summary>A root with a triangle, an arm 10 along X and a hand 10 further.</summary>
		const string Arm = @"xof 0303txt 0032
Frame Root {
 FrameTransformMatrix { 1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1;; }
 Mesh { 3; 0;0;0;, 1;0;0;, 0;1;0;; 1; 3;0,1,2;; }
 Frame Arm {
  FrameTransformMatrix { 1,0,0,0, 0,1,0,0, 0,0,1,0, 10,0,0,1;; }
  Frame Hand {
   FrameTransformMatrix { 1,0,0,0, 0,1,0,0, 0,0,1,0, 10,0,0,1;; }
  }
 }
}
";

		static StandardCharacter Load(EngineWindow w)
		{
			StandardCharacter character = new StandardCharacter(-1, -1, null, false, "arm", null, null, Guid.NewGuid().ToString(), false,
				w.Folder + Path.DirectorySeparatorChar, w.WriteFile("arm.x", Arm), w.Window, false, false);
			Assert.True(character.InitializeCharacter(w.Device));
			return character;
		}

		static void Key(BoneAction action, FrameDerived frame, int time, Matrix matrix)
		{
			FrameAction frameAction = (FrameAction)action.frameActionsHashtable[frame];
			FrameActionStep step = new FrameActionStep();
			step.timeScaleReading = time;
			step.parent = frameAction;
			step.boneActionSettings = new BoneActionSettings();
			step.boneActionSettings.matrix = matrix;
			frameAction.steps.Add(step);
			frameAction.SortStepsByTime();
		}

		[Fact]
		public void LoadedCharacterFollowsTheStepsOfABoneAction()
		{
			using (EngineWindow w = new EngineWindow())
			{
				StandardCharacter character = Load(w);
				FrameDerived arm = character.GetFrame("Arm"), hand = character.GetFrame("Hand");
				Assert.Equal(new Vector3(20f, 0f, 0f), hand.pivotPos);

				BoneAction action = character.CreateNewBoneAction(BoneAction.Type.Standard, 1f);
				action.secondsPerTimeScale = 0.1f;
				BoneActionStep positionStep = new BoneActionStep();
				positionStep.parent = action.positionAction;
				action.positionAction.steps.Add(positionStep);
				foreach (FrameDerived frame in character.allFrames)
					Key(action, frame, 0, frame.TransformMatrixPrev);
				// By time 10 the arm turns a quarter about Z, so the hand swings from +X to +Y.
				Key(action, arm, 10, Matrix.RotationZ((float)Math.PI / 2) * Matrix.Translation(10f, 0f, 0f));
				character.ApplyBoneAction(action);

				character.Update(10f, null, Matrix.Identity, false, false, false, false, false, false);
				Assert.Equal(10f, hand.pivotPos.X, 2);
				Assert.Equal(10f, hand.pivotPos.Y, 2);

				character.Update(5f, null, Matrix.Identity, false, false, false, false, false, false);
				Assert.True(hand.pivotPos.X > 10.5f && hand.pivotPos.Y > 0.5f && hand.pivotPos.Y < 9.5f);
			}
		}
	}
}
