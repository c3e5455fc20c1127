using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using LanlaNor.AirBattle;
using Xunit;

namespace LanlaNor.Tests.AirBattle
{
	/// <summary>
	/// Each test starts the game as the start form does (form, graphics environment) and then
	/// drives it frame by frame, 30 frames a second unless told: the window's own FrameMove and Render, keys
	/// through the form's key events. The game ramps its controls by the clock (Environment.TickCount)
	/// and moves by appTime, so frames are paced to take as long as the time they simulate.
	/// </summary>
	public class AirBattleTests : IDisposable
	{
		readonly Form startForm = new Form();
		readonly AirBattleForm form;
		readonly AirBattleGraphicWindow window;
		// appTime is the timer's absolute time, well past zero when a game starts.
		float time = 100;
		float startTime;
		readonly Stopwatch clock = new Stopwatch();

		public AirBattleTests()
		{
			// The game reads its Media under Application.StartupPath, except Media\Sound, which it
			// opens relative to the working directory: it is started from its folder.
			foreach (string folder in new string[] { "Aircraft", "Miscellanea", "Particle", "Scene" })
			{
				StartupFolder.CopyMedia(folder);
			}
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			form = new AirBattleForm(startForm, 0);
			Assert.True(form.CreateGraphicsInvironment());
			window = (AirBattleGraphicWindow)form.graphicWindow;
			startTime = time;
			clock.Start();
		}

		public void Dispose()
		{
			if (!form.IsDisposed)
			{
				form.Close();
				form.Dispose();
			}
			startForm.Dispose();
			StartupFolder.Clean();
		}

		Aircraft Craft(int index)
		{
			return (Aircraft)window.Aircrafts.aircrafts[index];
		}

		void Step(int frames, float frameTime = 1f / 30)
		{
			for (int i = 0; i < frames; i++)
			{
				time += frameTime;
				typeof(AbstractGraphicWindow).GetField("appTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(window, time);
				Invoke(window, "FrameMove");
				Invoke(window, "Render");
				int wait = (int)((time - startTime) * 1000 - clock.ElapsedMilliseconds);
				if (wait > 0)
				{
					Thread.Sleep(wait);
				}
			}
		}

		static void Invoke(object target, string method, params object[] args)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (m != null && m.GetParameters().Length == args.Length)
				{
					m.Invoke(target, args);
					return;
				}
			}
			throw new MissingMethodException(method);
		}

		void Press(Keys key)
		{
			Invoke(form, "OnKeyDown", new KeyEventArgs(key));
		}

		void Release(Keys key)
		{
			Invoke(form, "OnKeyUp", new KeyEventArgs(key));
		}

		static float Horizontal(Vector3 v)
		{
			return (float)Math.Sqrt(v.X * v.X + v.Z * v.Z);
		}

		[Fact]
		public void KeysFlyThePlayersAirplane()
		{
			Airplane plane = (Airplane)Craft(2);
			Vector3 start = plane.position;
			Step(2);
			Press(Keys.W);
			Step(120);
			Assert.True(plane.powerStrength > 0.9f, "power " + plane.powerStrength);
			Vector3 runwayDirection = window.Islands[0].misProperties.runways[0].Direction;
			Assert.True(Vector3.Dot(plane.position - start, runwayDirection) > 5000, "rolled " + (plane.position - start));

			float heading = plane.planeAngle;
			Press(Keys.Left);
			Step(60);
			Release(Keys.Left);
			Assert.True(Math.Abs(plane.planeAngle - heading) > 0.05f, "heading " + heading + " -> " + plane.planeAngle);

			float height = plane.position.Y;
			Press(Keys.E);
			Step(120);
			Assert.True(plane.position.Y > height + 1000, "height " + height + " -> " + plane.position.Y);
		}

		[Fact]
		public void KeysFlyThePlayersHelicopter()
		{
			Step(2);
			Press(Keys.C);
			Step(1);
			Release(Keys.C);
			Assert.Equal(3, window.Aircrafts.masterAirplaneIndex);
			Helicopter helicopter = (Helicopter)Craft(3);
			Step(30);
			Vector3 start = helicopter.position;

			Press(Keys.E);
			Step(60);
			Release(Keys.E);
			Assert.True(helicopter.position.Y > start.Y + 500, "height " + start.Y + " -> " + helicopter.position.Y);

			float pitch = helicopter.pitchAngle;
			Press(Keys.Up);
			Step(30);
			Release(Keys.Up);
			Step(30);
			Assert.True(Math.Abs(helicopter.pitchAngle - pitch) > 0.05f, "pitch " + pitch + " -> " + helicopter.pitchAngle);
			Assert.True(Horizontal(helicopter.position - start) > 100, "moved " + (helicopter.position - start));
		}

		[Fact]
		public void GunFiresAndHits()
		{
			Airplane plane = (Airplane)Craft(2);
			Helicopter target = (Helicopter)Craft(3);
			Step(2);
			// The player's helicopter hovers 50 m ahead of the airplane's nose.
			target.theAPositon.Position = plane.position - 5000 * plane.direction;
			Step(2);
			Assert.Equal(0, target.bulletsTaken);

			Press(Keys.Space);
			Step(10);
			Release(Keys.Space);
			Assert.True(target.bulletsTaken > 0);
		}

		[Fact]
		public void MissileExplodesOnTheGroundLeavingACraterMark()
		{
			Airplane plane = (Airplane)Craft(2);
			Step(2);
			// High over the island with the nose 60 degrees down.
			plane.theAPositon.Position = new Vector3(-100000, 100000, 0);
			plane.spinAircraft(new Vector3(1, 0, 0), -Geometry.DegreeToRadian(60), Vector3.Empty);
			int marksBefore = BlackTexels();

			Press(Keys.M);
			Step(1);
			Release(Keys.M);
			Missile missile = null;
			foreach (Missile m in plane.missiles.missiles)
			{
				if (m.isFired)
				{
					missile = m;
				}
			}
			Assert.NotNull(missile);
			Step(90);
			Assert.True(BlackTexels() > marksBefore);
		}

		[Fact]
		public void MissileHomesOnAnEnemyAndDownsIt()
		{
			Airplane plane = (Airplane)Craft(2);
			Airplane enemy = (Airplane)Craft(1);
			plane.theAPositon.Position = new Vector3(-100000, 60000, 0);
			plane.vSpeed = -20000 * plane.direction;
			// 400 m ahead and 30 m to the side, flying straight on the same heading.
			enemy.isAutoPilot = false;
			enemy.theAPositon.Position = plane.position - 40000 * plane.direction + new Vector3(0, 0, 3000);
			enemy.spinAircraft(new Vector3(0, 1, 0), plane.planeAngle - enemy.planeAngle, Vector3.Empty);
			enemy.vSpeed = plane.vSpeed;

			Press(Keys.M);
			Step(1);
			Release(Keys.M);
			Step(30);
			Assert.True(enemy.isBeenHit);
		}

		[Fact]
		public void BulletsFlyAtTheirOwnSpeed()
		{
			Airplane plane = (Airplane)Craft(2);
			Step(2);
			plane.theAPositon.Position = new Vector3(-100000, 60000, 0);
			Press(Keys.Space);
			Step(1);
			Release(Keys.Space);
			Bullets bullets = (Bullets)typeof(Aircraft).GetField("bullets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plane);
			Bullets.ParticleGroup group = null;
			foreach (Bullets.ParticleGroup g in bullets.particleGroups)
			{
				if (g.isFired)
				{
					group = g;
				}
			}
			Assert.NotNull(group);
			Vector3 start = ((Bullets.Particle)group.particlesList[0]).positionVector;
			Step(2);
			float flown = (((Bullets.Particle)group.particlesList[0]).positionVector - start).Length();
			float expected = group.initialVelocity.Length() * (time - group.firedTime);
			Assert.True(Math.Abs(flown - expected) < 0.01f * expected, "flown " + flown + ", expected " + expected);
		}

		[Fact]
		public void MissileExplosionHidesItsFlamesOnlyOnceTheyAreGone()
		{
			Airplane plane = (Airplane)Craft(2);
			Step(2);
			plane.spinAircraft(new Vector3(1, 0, 0), -Geometry.DegreeToRadian(60), Vector3.Empty);
			// Two shots, so the second impact reuses the first one's explosion.
			for (int shot = 0; shot < 2; shot++)
			{
				// High over the island with the nose 60 degrees down, as the ground test has it.
				plane.theAPositon.Position = new Vector3(-100000, 100000, 0);
				plane.vSpeed = Vector3.Empty;
				Press(Keys.M);
				Step(1);
				Release(Keys.M);
				Missile missile = null;
				foreach (Missile m in plane.missiles.missiles)
				{
					if (m.isFired)
					{
						missile = m;
					}
				}
				Assert.NotNull(missile);
				Explosion explosion = (Explosion)typeof(Missile).GetField("explosion", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(missile);
				bool hidden = false;
				for (int i = 0; i < 300 && missile.isFired; i++)
				{
					Step(1, 0.05f);
					if (explosion.hasFlameDisapeared)
					{
						hidden = true;
						ArrayList groups = (ArrayList)typeof(Explosion).GetField("particleGroups", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(explosion);
						for (int j = 1; j < groups.Count; j++)
						{
							float size = (float)groups[j].GetType().GetField("sphereSize").GetValue(groups[j]);
							Assert.True(size == 0, "shot " + shot + ": flame group " + j + " of size " + size + " hidden");
						}
					}
				}
				Assert.True(hidden && !missile.isFired, "shot " + shot);
			}
		}

		int BlackTexels()
		{
			Island island = window.Islands[0];
			Texture texture = ((Texture[])typeof(Island).GetField("meshTextures", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(island))[0];
			SurfaceDescription desc = texture.GetLevelDescription(0);
			uint[,] texels = (uint[,])texture.LockRectangle(typeof(uint), 0, LockFlags.None, desc.Width, desc.Height);
			texture.UnlockRectangle(0);
			int count = 0;
			foreach (uint texel in texels)
			{
				if (texel == (uint)Color.Black.ToArgb())
				{
					count++;
				}
			}
			return count;
		}

		[Fact]
		public void EnemyOnAutopilotTurnsToPursueAndFireAtThePlayer()
		{
			Airplane player = (Airplane)Craft(2);
			Airplane enemy = (Airplane)Craft(0);
			Assert.True(enemy.isAutoPilot && enemy.isEnemy);
			// 1.5 km from the player and 200 m up, flying away from it.
			enemy.theAPositon.Position = player.position + new Vector3(150000, 20000, 0);
			enemy.spinAircraft(new Vector3(0, 1, 0), -(float)Math.PI / 2 - enemy.planeAngle, Vector3.Empty);
			enemy.vSpeed = -20000 * enemy.direction;
			float angleBefore = NoseAngleTo(enemy, player.position);
			Assert.True(angleBefore > 3);
			bool fired = false;
			for (int i = 0; i < 600 && !fired; i++)
			{
				Step(1);
				fired = enemy.isFiringMachineGun;
				foreach (Missile missile in enemy.missiles.missiles)
				{
					fired |= missile.isFired;
				}
			}
			Assert.Equal(2, enemy.chasingTarget.index);
			Assert.True(fired, "angle to the player " + angleBefore + " -> " + NoseAngleTo(enemy, player.position));
		}

		[Fact]
		public void EnemiesWithThePlayersSideDownedLandInsteadOfChasingEachOther()
		{
			Step(2);
			foreach (Aircraft aircraft in window.Aircrafts.aircrafts)
			{
				if (!aircraft.isEnemy)
				{
					// Past any aircraft's limit: it is shot down.
					aircraft.bulletsTaken = 1000;
				}
			}
			Step(30);
			foreach (Aircraft aircraft in window.Aircrafts.aircrafts)
			{
				if (aircraft.isEnemy)
				{
					Assert.Equal(Airplane.AirplaneTask.landing, ((Airplane)aircraft).task);
				}
			}
		}

		[Fact]
		public void EnemyWhoseTargetsAreGoneLandsOnTheRunwayAndStops()
		{
			Airplane enemy = (Airplane)Craft(0);
			enemy.chasingTargetIndex = window.Aircrafts.aircrafts.Count;
			Step(2);
			Assert.Equal(Airplane.AirplaneTask.landing, enemy.task);
			// Brought onto the last step of its approach to keep the flight short, as the brain
			// flies it there: lined up 400 m before the runway head and 50 m above it, at the 130 km/h
			// its 0.2 power holds.
			Island island = window.Islands[0];
			Runway runway = island.misProperties.runways[0];
			Vector3 head = island.Position + runway.headPt;
			enemy.theAPositon.Position = head + 40000 * runway.Direction + new Vector3(0, 5000, 0);
			enemy.spinAircraft(new Vector3(0, 1, 0), (float)Math.Atan2(runway.Direction.X, runway.Direction.Z) - enemy.planeAngle, Vector3.Empty);
			enemy.vSpeed = -3600 * enemy.direction;
			enemy.powerStrength = 0.2f;
			enemy.Brain.landingStep = Airplane.AirplaneBrain.LandingStep.LineUpToRunway;
			// Frames 0.1 s apart, as the game runs while its window is not the active one.
			Step(400, 0.1f);
			Assert.Equal(Airplane.AirplaneBrain.LandingStep.Stop, enemy.Brain.landingStep);
			Assert.True(enemy.vSpeed.Length() < 1, "speed " + enemy.vSpeed.Length());
			Vector3 fromTail = enemy.position - (island.Position + runway.tailPt);
			float along = Vector3.Dot(fromTail, runway.Direction);
			Assert.True(along > 0 && along < (runway.headPt - runway.tailPt).Length(), "along the runway " + along);
			Assert.True(Horizontal(fromTail - along * runway.Direction) < 1000, "off the runway line " + (fromTail - along * runway.Direction));
		}

		[Fact]
		public void PFliesThePlayersAirplaneAndPAgainHandsItBack()
		{
			Airplane plane = (Airplane)Craft(2);
			Step(2);
			// Flying level at its cruising height, 6 km off the island and away from it.
			plane.theAPositon.Position = new Vector3(600000, 50000, 0);
			plane.vSpeed = -10000 * plane.direction;
			plane.powerStrength = 0.5f;
			float heading = plane.planeAngle;
			Press(Keys.P);
			Step(1);
			Release(Keys.P);
			Step(90);
			Assert.True(Math.Abs(plane.planeAngle - heading) > 0.3f, "heading " + heading + " -> " + plane.planeAngle);

			// The autopilot turns it to the left; the keys turn it to the right.
			Press(Keys.P);
			Step(1);
			Release(Keys.P);
			Assert.False(plane.isAutoPilot);
			heading = plane.planeAngle;
			Press(Keys.Right);
			Step(60);
			Release(Keys.Right);
			Assert.True(plane.planeAngle - heading > 0.05f, "heading " + heading + " -> " + plane.planeAngle);
		}

		static float NoseAngleTo(Aircraft aircraft, Vector3 point)
		{
			Vector3 nose = -aircraft.direction;
			Vector3 toPoint = point - aircraft.position;
			nose.Y = 0;
			toPoint.Y = 0;
			return My3DUtil.GetAngleBetweenTwoVectors(nose, toPoint);
		}

		[Fact]
		public void HelicopterOnAutopilotLandsOnTheParkPort()
		{
			Helicopter helicopter = (Helicopter)Craft(4);
			Assert.True(helicopter.isAutoPilot);
			Vector3 port = window.Islands[0].Position + window.Islands[0].misProperties.airplaneParkPorts[0].position;
			Step(1);
			// Brought within 250 m of the port to keep the flight short.
			helicopter.theAPositon.Position = port + new Vector3(-20000, 6500, 10000);
			Step(1200);
			Assert.True(Horizontal(helicopter.position - port) < 300, "off the port by " + Horizontal(helicopter.position - port));
			float ground = window.GroundHeightField(helicopter.position).height;
			Assert.True(helicopter.position.Y - ground < 300, "above the ground by " + (helicopter.position.Y - ground));
		}

		[Fact]
		public void EscapeClosesTheGame()
		{
			startForm.Show();
			form.Show();
			Step(2);
			Invoke(form, "OnKeyPress", new KeyPressEventArgs((char)Keys.Escape));
			Application.DoEvents();
			Assert.True(form.IsDisposed);
		}
	}
}
