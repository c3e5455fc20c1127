using System;
using System.IO;
using Microsoft.DirectX;
using Xunit;

namespace LanlaNor.Tests.Engine
{
	[Collection("Engine")]
	public class IKTests
	{
		/// <summary>A limb of two bones 10 long from (10,0,0), slightly bent at the elbow, and its end.</summary>
		const string Limb = @"xof 0303txt 0032
Frame Root {
 FrameTransformMatrix { 1,0,0,0, 0,1,0,0, 0,0,1,0, 0,0,0,1;; }
 Mesh { 3; 0;0;0;, 1;0;0;, 0;1;0;; 1; 3;0,1,2;; }
 Frame Upper {
  FrameTransformMatrix { 1,0,0,0, 0,1,0,0, 0,0,1,0, 10,0,0,1;; }
  Frame Lower {
   FrameTransformMatrix { 0.955336,0.295520,0,0, -0.295520,0.955336,0,0, 0,0,1,0, 10,0,0,1;; }
   Frame End {
    FrameTransformMatrix { 1,0,0,0, 0,1,0,0, 0,0,1,0, 10,0,0,1;; }
   }
  }
 }
}
";

		[Fact]
		public void IKBringsTheEndFrameToItsGoal()
		{
			using (EngineWindow w = new EngineWindow())
			{
				StandardCharacter character = new StandardCharacter(-1, -1, null, false, "limb", null, null, Guid.NewGuid().ToString(), false,
					w.Folder + Path.DirectorySeparatorChar, w.WriteFile("limb.x", Limb), w.Window, false, false);
				Assert.True(character.InitializeCharacter(w.Device));
				character.boneAction = character.CreateNewBoneAction(BoneAction.Type.Standard, 1f);
				FrameDerived end = character.GetFrame("End");
				FrameDerived upper = character.GetFrame("Upper");

				Assert.True(Character.FindIKFrames(0f, end, true));
				Character.DefineOriginalIKPlane(end, true);
				Vector3 goal = new Vector3(20f, 10f, 0f);
				Character.SetIKFramesPoses(end, goal, false);

				Assert.True((end.pivotPos - goal).Length() < 0.01f, "end at " + end.pivotPos);
				// The limb keeps its root and its bone lengths.
				Assert.Equal(new Vector3(10f, 0f, 0f), upper.pivotPos);
				Assert.Equal(10f, (character.GetFrame("Lower").pivotPos - upper.pivotPos).Length(), 2);
			}
		}
	}
}
