using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.DirectInput;
using Microsoft.DirectX.DirectSound;

using LanlaNor;

namespace LanlaNor.AirBattle
{
	/// <summary>
	/// The Air Battle scene: Island1 in a deep sea, the player's airplane on the runway and
	/// helicopter on the island, two enemy airplanes on autopilot hunting the player's airplane and
	/// a helicopter on autopilot flying back to the park port.
	/// Keys (player's aircraft): Up/Down pitch down/up, Left/Right turn, Z/X roll, W/S power up/down,
	/// E/D raise up/down (LeftShift descends fast), Space gun, M missile, G gear, B brake,
	/// J/K lock the left/right wheel, H hold the turn, R rolling state, T airplane-style turns,
	/// O engine off/on, P autopilot, C switches between the player's aircraft,
	/// V fixed/following eye, U level/rolling horizon. Esc (the form) ends the game.
	/// </summary>
	public class AirBattleGraphicWindow : BaseGraphicWindow
	{
		/// <summary>
		/// Kept as the form gives it; the game does not read it.
		/// </summary>
		private int option;

		private Islands islands;
		private DeepSea deepSea;
		private Aircrafts aircrafts;
		/// <summary>
		/// Set once the device objects of the whole scene exist.
		/// </summary>
		private bool isSceneReady;

		private Microsoft.DirectX.DirectSound.Device soundDevice;
		private Microsoft.DirectX.DirectInput.Device keyboardDevice;
		/// <summary>
		/// Keys that toggle something act once per press; this holds which were down last frame.
		/// </summary>
		private Hashtable toggleKeysDown = new Hashtable();

		private Color skyColor = Color.FromArgb(120, 170, 230);
		private float radarRange = 1000000;

		public AirBattleGraphicWindow(int option, GraphicForm mainForm, Control ourRenderTarget)
			: base(mainForm, ourRenderTarget)
		{
			this.option = option;
			enumerationSettings.AppUsesDepthBuffer = true;
			MinDepthBits = 16;
			// The aircraft shadows are stencil volumes.
			MinStencilBits = 4;
			candRenderShadow = true;

			soundDevice = new Microsoft.DirectX.DirectSound.Device();
			soundDevice.SetCooperativeLevel(mainForm, CooperativeLevel.Priority);

			keyboardDevice = new Microsoft.DirectX.DirectInput.Device(SystemGuid.Keyboard);
			keyboardDevice.SetCooperativeLevel(mainForm, CooperativeLevelFlags.NonExclusive | CooperativeLevelFlags.Foreground);
		}

		public Aircrafts Aircrafts
		{
			get { return aircrafts; }
		}

		public Islands Islands
		{
			get { return islands; }
		}

		#region Scene set-up

		protected override void OneTimeSceneInitialization()
		{
			// The type list is static: a second game in the same run starts from it empty.
			AircraftTypes.types.Clear();
			AircraftTypes.GenerateTypes();
			int airplaneType = GetAircraftTypeIndex(AircraftType.airplane);
			int helicopterType = GetAircraftTypeIndex(AircraftType.helicopter);

			islands = new Islands(this);
			deepSea = new DeepSea();

			Island island = islands[0];
			Airplane.LandingInfo runwayInfo = new Airplane.LandingInfo(island, 0, 0);
			Helicopter.LandingInfo parkInfo = new Helicopter.LandingInfo(island, 0);
			Runway runway = island.misProperties.runways[0];

			ArrayList list = new ArrayList();

			// 0, 1: enemy airplanes hunting the player's airplane. An enemy steps its target index
			// by one past each one downed, so the player's side follows them to the end of the list.
			Airplane enemy = new Airplane(this, null, airplaneType, Airplane.AirplaneTask.destroyTarget, 0.8f, true, 0,
				300000, 50000, new Vector3(900000, 60000, 400000), new Vector3(-1, 0, -0.4f), false, runwayInfo);
			enemy.isAutoPilot = true;
			enemy.chasingTargetIndex = 2;
			list.Add(enemy);
			enemy = new Airplane(this, null, airplaneType, Airplane.AirplaneTask.destroyTarget, 0.8f, true, 1,
				300000, 50000, new Vector3(-800000, 70000, -600000), new Vector3(1, 0, 0.7f), false, runwayInfo);
			enemy.isAutoPilot = true;
			enemy.chasingTargetIndex = 2;
			list.Add(enemy);

			// 2: the player's airplane, standing on its gear at the tail of the runway, nose to the head.
			float gearHeight = ((AirplaneType)AircraftTypes.types[airplaneType]).misProperties.landingPoints[0].Y;
			Vector3 runwayTail = island.Position + runway.tailPt - new Vector3(0, gearHeight, 0);
			list.Add(new Airplane(this, null, airplaneType, Airplane.AirplaneTask.standBy, 0, false, 2,
				300000, 50000, runwayTail, runway.Direction, true, runwayInfo));

			// 3: the player's helicopter, which stands at the island's origin.
			list.Add(new Helicopter(this, null, helicopterType, Helicopter.HelicopterTask.standBy, 0, false, 3,
				20000, 3000, Vector3.Empty, true, parkInfo));

			// 4: a helicopter flying back to land on the park port.
			Helicopter helicopter = new Helicopter(this, null, helicopterType, Helicopter.HelicopterTask.landing, 0.5f, false, 4,
				20000, 3000, island.Position + new Vector3(-150000, 8000, 150000), false, parkInfo);
			helicopter.isAutoPilot = true;
			list.Add(helicopter);

			aircrafts = new Aircrafts(this, list, 2);
		}

		private static int GetAircraftTypeIndex(AircraftType type)
		{
			for (int i = 0; i < AircraftTypes.types.Count; i++)
			{
				if (((AirplaneType)AircraftTypes.types[i]).misProperties.type == type)
				{
					return i;
				}
			}
			throw new System.IO.FileNotFoundException("No " + type + " folder under Media\\Aircraft.");
		}

		protected override void InitializeDeviceObjects()
		{
			base.InitializeDeviceObjects();
			islands.InitializeDeviceObjects(device);
			deepSea.InitializeDeviceObjects(device);
			aircrafts.InitializeDeviceObjects(device, soundDevice);
			BulletsBlur.InitializeDeviceObjects(device);
			try
			{
				keyboardDevice.Acquire();
			}
			catch
			{
			}
			isSceneReady = true;
		}

		protected override void RestoreDeviceObjects(PresentTarget presentTarget)
		{
			base.RestoreDeviceObjects(presentTarget);
			// Lengths are in cm: the chase eye is 50 to 100 m behind, the island 20 km across.
			SetProjectionMatrix(100, 3000000, (float)Math.PI / 4);
		}

		#endregion

		#region Overrides the game relies on

		public override PhisicalPoint GroundHeightField(Vector3 vPosition)
		{
			bool isContained;
			return islands.GetHeight(vPosition.X, vPosition.Y, vPosition.Z, out isContained);
		}

		public override ArrayList GetSurfaceProjectTargetPoints(float maxDistance, Vector3 projectionPoint,
			Vector3 projectionDirection, bool isBackward, bool onlyVisibleTerrainEffective)
		{
			return islands.GetSurfaceProjectTargetPoint(maxDistance, projectionPoint, projectionDirection, isBackward);
		}

		public override void MarkTexture(float x, float z, bool isBigMark)
		{
			islands.MarkTexture(x, z, isBigMark);
		}

		#endregion

		#region Frame

		protected override void FrameMove()
		{
			if (!isSceneReady)
			{
				return;
			}
			if (!aircrafts.isGameStarted)
			{
				// The game starts on the first frame: every aircraft's clock starts at its time.
				foreach (Aircraft aircraft in aircrafts.aircrafts)
				{
					aircraft.appTime = appTime;
				}
				aircrafts.isGameStarted = true;
			}
			ReadKeyboard();
			aircrafts.MoveAirCraftsToNewPosition(appTime);
			OnViewParameterChanged(vEyePt, vEyeLookAtPt, vEyeUp);
		}

		/// <summary>
		/// Sets the control flags of the player's aircraft from the keys held; under autopilot
		/// its brain sets them, and only the switches stay with the player.
		/// </summary>
		private void ReadKeyboard()
		{
			KeyboardState keys;
			try
			{
				keys = keyboardDevice.GetCurrentKeyboardState();
			}
			catch
			{
				try
				{
					keyboardDevice.Acquire();
				}
				catch
				{
				}
				return;
			}

			Aircraft master = (Aircraft)aircrafts.aircrafts[aircrafts.masterAirplaneIndex];

			if (Pressed(keys, Key.C))
			{
				SwitchMasterAircraft();
				master = (Aircraft)aircrafts.aircrafts[aircrafts.masterAirplaneIndex];
			}
			if (Pressed(keys, Key.P))
			{
				ClearControlFlags(master);
				master.isAutoPilot = !master.isAutoPilot;
				// The brain flies its own cruising; standBy leaves the aircraft to the keys.
				if (master is Helicopter)
				{
					((Helicopter)master).task = master.isAutoPilot ? Helicopter.HelicopterTask.cruising : Helicopter.HelicopterTask.standBy;
				}
				else
				{
					((Airplane)master).task = master.isAutoPilot ? Airplane.AirplaneTask.cruising : Airplane.AirplaneTask.standBy;
				}
			}
			if (Pressed(keys, Key.G))
			{
				master.isHidingWheels = !master.isHidingWheels;
			}
			if (Pressed(keys, Key.O))
			{
				master.isEnginShutDowned = !master.isEnginShutDowned;
			}
			if (Pressed(keys, Key.V))
			{
				isFixedEyePoint = !isFixedEyePoint;
			}
			if (Pressed(keys, Key.U))
			{
				isAbsEyeUp = !isAbsEyeUp;
			}
			if (Pressed(keys, Key.T) && master is Helicopter)
			{
				((Helicopter)master).isAirplaneSwingStyle = !((Helicopter)master).isAirplaneSwingStyle;
			}

			if (master.isAutoPilot)
			{
				return;
			}

			master.isPitchingDown = keys[Key.UpArrow];
			master.isPitchingUp = keys[Key.DownArrow];
			master.isSwingLeft = keys[Key.LeftArrow];
			master.isSwingRight = keys[Key.RightArrow];
			master.isRollingLeft = keys[Key.Z];
			master.isRollingRight = keys[Key.X];
			master.isPoweringUp = keys[Key.W];
			master.isPoweringDown = keys[Key.S];
			master.isRaisingUp = keys[Key.E];
			master.isRaisingDown = keys[Key.D];
			master.isFiringMachineGun = keys[Key.Space];
			master.isBraking = keys[Key.B];
			master.isSwingHold = keys[Key.H];
			master.isRollingState = keys[Key.R];
			if (Pressed(keys, Key.M))
			{
				master.isFiringMissile = true;
			}
			if (master is Helicopter)
			{
				Helicopter helicopter = (Helicopter)master;
				helicopter.isLeftWheelLocked = keys[Key.J];
				helicopter.isRightWheelLocked = keys[Key.K];
				helicopter.isFastRaisingDown = keys[Key.LeftShift];
			}
			else
			{
				Airplane airplane = (Airplane)master;
				airplane.isLeftWheelLocked = keys[Key.J];
				airplane.isRightWheelLocked = keys[Key.K];
			}
		}

		/// <summary>
		/// True on the first frame a key is down.
		/// </summary>
		private bool Pressed(KeyboardState keys, Key key)
		{
			bool isDown = keys[key];
			bool wasDown = toggleKeysDown.ContainsKey(key) && (bool)toggleKeysDown[key];
			toggleKeysDown[key] = isDown;
			return isDown && !wasDown;
		}

		/// <summary>
		/// Hands the controls to the player's next aircraft still flying; the one left keeps its
		/// state with the keys released.
		/// </summary>
		private void SwitchMasterAircraft()
		{
			int count = aircrafts.aircrafts.Count;
			for (int n = 1; n < count; n++)
			{
				int index = (aircrafts.masterAirplaneIndex + n) % count;
				Aircraft candidate = (Aircraft)aircrafts.aircrafts[index];
				if (!candidate.isEnemy && !candidate.isAutoPilot && !candidate.isBeenHit)
				{
					ClearControlFlags((Aircraft)aircrafts.aircrafts[aircrafts.masterAirplaneIndex]);
					aircrafts.masterAirplaneIndex = index;
					// The chase distances the Aircrafts constructor gives the master.
					aircrafts.eyeToMasterAircraftDistance = candidate is Helicopter ? 5000 : 10000;
					return;
				}
			}
		}

		private static void ClearControlFlags(Aircraft aircraft)
		{
			aircraft.ResetAutoManipulationSettings();
			aircraft.isPoweringUp = false;
			aircraft.isPoweringDown = false;
			aircraft.isFiringMissile = false;
			aircraft.isBraking = false;
			aircraft.isSwingHold = false;
			aircraft.isRollingState = false;
		}

		protected override void Render()
		{
			device.Clear(ClearFlags.Target | ClearFlags.ZBuffer | ClearFlags.Stencil, skyColor, 1.0f, 0);
			if (!isSceneReady)
			{
				return;
			}
			// The compass goes into its own texture before the scene begins.
			aircrafts.RenderCompass();

			device.BeginScene();
			device.Transform.View = matView;
			device.Transform.Projection = matProj;

			deepSea.Render(device, vEyePt);
			islands.Render(device, vEyePt, vEyeLookAtPt);
			islands.RenderTrees(device, vEyePt, vEyeLookAtPt);
			aircrafts.Render(vEyePt, vEyeUp, vEyeLookAtPt, matView, matProj);
			if (candRenderShadow)
			{
				aircrafts.RenderShadow();
				RenderShadowQuad();
			}
			RenderCompass();
			RenderRadar();

			device.EndScene();
		}

		/// <summary>
		/// Darkens the screen where the shadow volumes left a stencil count.
		/// </summary>
		private void RenderShadowQuad()
		{
			int shadowColor = Color.FromArgb(90, 0, 0, 0).ToArgb();
			CustomVertex.TransformedColored[] quad = new CustomVertex.TransformedColored[4];
			quad[0] = ScreenVertex(0, backBufferHeight, shadowColor);
			quad[1] = ScreenVertex(0, 0, shadowColor);
			quad[2] = ScreenVertex(backBufferWidth, backBufferHeight, shadowColor);
			quad[3] = ScreenVertex(backBufferWidth, 0, shadowColor);

			device.RenderState.ZBufferEnable = false;
			device.RenderState.StencilEnable = true;
			device.RenderState.AlphaBlendEnable = true;
			device.RenderState.SourceBlend = Blend.SourceAlpha;
			device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
			device.RenderState.ReferenceStencil = 1;
			device.RenderState.StencilFunction = Compare.LessEqual;
			device.RenderState.StencilPass = StencilOperation.Keep;
			device.SetTexture(0, null);
			device.VertexFormat = CustomVertex.TransformedColored.Format;
			device.DrawUserPrimitives(PrimitiveType.TriangleStrip, 2, quad);
			device.RenderState.ZBufferEnable = true;
			device.RenderState.StencilEnable = false;
			device.RenderState.AlphaBlendEnable = false;
		}

		/// <summary>
		/// The compass texture in the lower right corner.
		/// </summary>
		private void RenderCompass()
		{
			float size = 128;
			float left = backBufferWidth - size - 10;
			float top = backBufferHeight - size - 10;
			int white = Color.White.ToArgb();
			CustomVertex.TransformedColoredTextured[] quad = new CustomVertex.TransformedColoredTextured[4];
			quad[0] = ScreenVertex(left, top + size, white, 0, 1);
			quad[1] = ScreenVertex(left, top, white, 0, 0);
			quad[2] = ScreenVertex(left + size, top + size, white, 1, 1);
			quad[3] = ScreenVertex(left + size, top, white, 1, 0);

			device.RenderState.ZBufferEnable = false;
			device.RenderState.AlphaBlendEnable = true;
			device.RenderState.SourceBlend = Blend.SourceAlpha;
			device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
			device.SetTexture(0, aircrafts.compass.renderTexture);
			device.VertexFormat = CustomVertex.TransformedColoredTextured.Format;
			device.DrawUserPrimitives(PrimitiveType.TriangleStrip, 2, quad);
			device.SetTexture(0, null);
			device.RenderState.AlphaBlendEnable = false;
			device.RenderState.ZBufferEnable = true;
		}

		/// <summary>
		/// The big radar of the player's aircraft in the upper right corner, seen from above with
		/// the nose up: island green, own side blue, enemies red, missiles yellow, wrecks grey.
		/// </summary>
		private void RenderRadar()
		{
			float radius = 70;
			float centerX = backBufferWidth - radius - 10;
			float centerY = radius + 10;
			Aircraft master = (Aircraft)aircrafts.aircrafts[aircrafts.masterAirplaneIndex];
			ArrayList radarObjects = master.GetBigRadarObjects();

			ArrayList points = new ArrayList();
			points.Add(ScreenVertex(centerX, centerY, Color.White.ToArgb()));
			foreach (BigRadarObject radarObject in radarObjects)
			{
				// Relative axes: X to the left of the nose, Z backward along the level nose line.
				float x = centerX - radarObject.vPosition.X * radius / radarRange;
				float y = centerY + radarObject.vPosition.Z * radius / radarRange;
				if (Math.Abs(x - centerX) > radius || Math.Abs(y - centerY) > radius)
				{
					continue;
				}
				Color color;
				if (!radarObject.isAlive)
				{
					color = Color.Gray;
				}
				else if (radarObject.objectType == RadarObjectType.island)
				{
					color = Color.LimeGreen;
				}
				else if (radarObject.objectType == RadarObjectType.missile)
				{
					color = Color.Yellow;
				}
				else
				{
					color = radarObject.isEnemy ? Color.Red : Color.DeepSkyBlue;
				}
				points.Add(ScreenVertex(x, y, color.ToArgb()));
			}

			CustomVertex.TransformedColored[] vertices = (CustomVertex.TransformedColored[])points.ToArray(typeof(CustomVertex.TransformedColored));
			device.RenderState.ZBufferEnable = false;
			device.SetTexture(0, null);
			device.VertexFormat = CustomVertex.TransformedColored.Format;
			device.DrawUserPrimitives(PrimitiveType.PointList, vertices.Length, vertices);
			device.RenderState.ZBufferEnable = true;
		}

		private static CustomVertex.TransformedColored ScreenVertex(float x, float y, int color)
		{
			CustomVertex.TransformedColored vertex = new CustomVertex.TransformedColored();
			vertex.X = x;
			vertex.Y = y;
			vertex.Rhw = 1;
			vertex.Color = color;
			return vertex;
		}

		private static CustomVertex.TransformedColoredTextured ScreenVertex(float x, float y, int color, float tu, float tv)
		{
			CustomVertex.TransformedColoredTextured vertex = new CustomVertex.TransformedColoredTextured();
			vertex.X = x;
			vertex.Y = y;
			vertex.Rhw = 1;
			vertex.Color = color;
			vertex.Tu = tu;
			vertex.Tv = tv;
			return vertex;
		}

		#endregion

		/// <summary>
		/// Runs from the form's Closing and again from its Closed: the game objects go once.
		/// </summary>
		public override void Dispose()
		{
			if (isSceneReady)
			{
				isSceneReady = false;
				aircrafts.Dispose();
				islands.Dispose();
				deepSea.Dispose();
				keyboardDevice.Dispose();
				soundDevice.Dispose();
			}
			base.Dispose();
		}
	}
}
