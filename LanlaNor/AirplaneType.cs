/*
 * Loads and draws one aircraft model from its own folder. The constructor deserializes the
 * AirplaneMisProperties file. InitializeDeviceObjects loads the body plus one mesh per distinct
 * wheel file and one per distinct rotor file, and writes each wheel's or rotor's meshIndex.
 * InitializeStaticObjects loads the effects and round-plate mesh shared by every type, and must
 * run before Render. Each frame, BuildShadow or BuildShadow_1 fill shadow volumes for body, wheels
 * and rotors in that order. Render draws the same parts and chooses the rotor effect values by
 * powerStrength.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX.Direct3DX;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace LanlaNor
{
	public class AirplaneType                         
	{
		private string folderPath;
		private AirplanePartMesh bodyMesh = new AirplanePartMesh();
		/// <summary>
		/// Indexed by LandingWheel.meshIndex, so wheels that share a file share one mesh.
		/// </summary>
		private AirplanePartMesh[] wheelMeshes;
		private AirplanePartMesh[] rotarMeshes;
		/// <summary>
		/// Shared by every aircraft type and drawn as a scaled disc over spinning rotors.
		/// </summary>
		private static ProgressiveMesh roundMesh;
		public static Effect efBlade;		
        public static EffectHandle efHandleNoBlur;
		public static EffectHandle efHandleRotarBlur;
		public static EffectHandle efHandleBladeBlur;
		public static EffectHandle efHandleBladeNoBlur;
		public  static Effect efPart;
		public static EffectHandle efHandlePartNoBlur;
		
		public AirplaneMisProperties misProperties;

		public AirplaneType(string folderPath)
		{
			this.folderPath = folderPath;

			IFormatter formatter = new BinaryFormatter();
			// If the folder has no AirplaneMisProperty.amp file, FileStream throws and the type is
			// not created.
			Stream stream = new FileStream(folderPath + "\\AirplaneMisProperty.amp",
				FileMode.Open,FileAccess.Read,FileShare.Read);
			misProperties = (AirplaneMisProperties)formatter.Deserialize(stream);
			stream.Close();

	    }
		private static void InvalidateDeviceObjects(object sender, EventArgs e)
		{
		}

		private static void RestoreDeviceObjects(object sender, EventArgs e)
		{
		}

		public static void InitializeStaticObjects(Device device)
		{
			// The device events are hooked only for a non-null device.
			if (device != null)
			{
				device.DeviceLost += new EventHandler(InvalidateDeviceObjects);
				device.Disposing += new EventHandler(InvalidateDeviceObjects);
				device.DeviceReset += new EventHandler(RestoreDeviceObjects);	
			}                                                                                                                

			efBlade = Effect.FromFile(device,Application.StartupPath+"\\Media\\Aircraft\\Blade.fx",null,0,null);
			efHandleNoBlur = efBlade.GetTechnique("NoBlur");
		    efHandleRotarBlur= efBlade.GetTechnique("Blur");
			efHandleBladeBlur= efBlade.GetTechnique("BladeBlur");
			efHandleBladeNoBlur = efBlade.GetTechnique("BladeNoBlur");
			efPart = Effect.FromFile(device,Application.StartupPath+"\\Media\\Aircraft\\BodyPart.fx",null,0,null);
			efHandlePartNoBlur = efPart.GetTechnique("NoBlur");
			GraphicsStream adjacencyStream;
			Mesh mesh = Mesh.FromFile(Application.StartupPath+"\\Media\\Aircraft\\roundplate.x",MeshFlags.Managed,device,out adjacencyStream);
			// Mesh.Clean writes repaired adjacency back into adjacencyStream, which the
			// progressive mesh needs. The source mesh is released at once, and the cleaned one
			// when the block ends, after roundMesh has been built from it.
			using (Mesh cleanedMesh = Mesh.Clean(mesh,adjacencyStream,adjacencyStream))
			{
				mesh.Dispose();
				// Create a progressive mesh
				roundMesh = new ProgressiveMesh
                    (cleanedMesh, adjacencyStream, null,1, MeshFlags.Use32Bit);
								
				// Optimize for vertex cache
				roundMesh.Optimize(MeshFlags.OptimizeCompact | MeshFlags.OptimizeAttributeSort | MeshFlags.OptimizeVertexCache);

				// Start the progressive mesh at the full resolution
				roundMesh.NumberVertices = roundMesh.MaxVertices;
				roundMesh.NumberFaces = roundMesh.MaxFaces;
				
			}
			adjacencyStream.Close();
			adjacencyStream = null;

		}

		public void InitializeDeviceObjects(Device device)
		{ 
			// The value returned for the body is stored as the model's objectRadius.
			misProperties.objectRadius = bodyMesh.LoadMesh(device,"body.x",folderPath,true,false,true);
			
			// Collects distinct wheel file names in first-seen order. Example: wheels using a.x,
			// b.x, a.x give the list [a.x, b.x], meshIndex values 0, 1, 0, and two loaded meshes.
			ArrayList wheelFiles = new ArrayList();
			
			if (misProperties.wheels != null)
			{
				foreach (LandingWheel wheel in misProperties.wheels)
				{
					bool wheelExist = false;
					foreach(string wheelFile in wheelFiles)
					{
						if (wheelFile == wheel.meshFileName)
						{
							wheelExist = true;
							break;
						}
					}
					if (!wheelExist)
						wheelFiles.Add(wheel.meshFileName);
				}
				foreach (LandingWheel wheel in misProperties.wheels)
				{
					for(int i = 0; i < wheelFiles.Count; i ++)
					{
						if (wheel.meshFileName == ((string)wheelFiles[i]))
						{
							wheel.meshIndex = i;
							break;
						}
					}
				}
				// Loads one mesh per distinct file, in the same order as the indexes assigned
				// above.
				wheelMeshes = new AirplanePartMesh[wheelFiles.Count];
				for (int i = 0;i < wheelFiles.Count; i ++)
				{
					wheelMeshes[i] = new AirplanePartMesh();
					wheelMeshes[i].LoadMesh(device,(string)wheelFiles[i],folderPath,true,false,false);
				}
			}

			if (misProperties.rotars != null)
			{
				ArrayList rotarFiles = new ArrayList();
				foreach (Rotar rotar in misProperties.rotars)
				{
					bool rotarExist = false;
					foreach(string rotarFile in rotarFiles)
					{
						if (rotarFile == rotar.meshFileName)
						{
							rotarExist = true;
							break;
						}
					}
					if (!rotarExist)
						rotarFiles.Add(rotar.meshFileName);
				}
				// Collects the mesh indexes used by any blade rotor. A shared file is marked if
				// even one rotor using it is a blade.
				ArrayList bladeIndexes = new ArrayList();
				foreach (Rotar rotar in misProperties.rotars)
				{
					for(int i = 0; i < rotarFiles.Count; i ++)
					{
						if (rotar.meshFileName == ((string)rotarFiles[i]))
						{
							rotar.meshIndex = i;
							if (rotar.isBlade)
								bladeIndexes.Add(i);
							break;
						}
					}
				}
				rotarMeshes = new AirplanePartMesh[rotarFiles.Count];
				float[] radiuses = new float[rotarFiles.Count];
				for (int i = 0;i < rotarFiles.Count; i ++)
				{
					rotarMeshes[i] = new AirplanePartMesh();
					bool isBlade = false;
					bool calculateRadius = false;
					// Only meshes used by a blade rotor ask LoadMesh to calculate a radius.
					if (bladeIndexes.Contains(i))
					{
						calculateRadius = true;
						isBlade = false;
					}
					radiuses[i] = rotarMeshes[i].LoadMesh(device,(string)rotarFiles[i],folderPath,isBlade,calculateRadius,true);
				}
				// Each rotor takes its mesh's radius, so rotors sharing a file also share a
				// radius.
				foreach (Rotar rotar in misProperties.rotars)
				{
					rotar.radius = radiuses[rotar.meshIndex];
				}
			}
		} 

		/// <summary>
		/// Transforms the light direction into each part's local space with the inverse of that
		/// part's matrix, then fills aircraft.shadows in a fixed order: body, then each wheel, then
		/// each rotor. The shadows array needs one slot for every part that casts here.
		/// </summary>
		public void BuildShadow(Aircraft aircraft)
		{
			int currentShadowVolumesIndex = 0;
			Vector3 light = ((AbstractGraphicWindow)aircraft.graphicWindow).FirstLightDir;
			Vector3 light1;
			Vector3 shadowOriginalVector = Vector3.Empty;
			Vector3 shadowOriginalVector1 = Vector3.Empty;
			light1 = light;
			light1.TransformNormal(Matrix.Invert(aircraft.aircraftMatrixPreScale));
			bodyMesh.BuildShadow(aircraft.shadows[currentShadowVolumesIndex++],light1,aircraft.maxShadowDistance,shadowOriginalVector1);
			// Starts from the zero vector, so this becomes the body's origin in world space. Each
			// wheel and rotor then maps that point into its own local frame.
			shadowOriginalVector.TransformCoordinate(aircraft.aircraftMatrixPreScale);
			if ((misProperties.wheels != null) && (!aircraft.isHidingWheels))
			{
				// The loop is bounded by the matrix count but indexes misProperties.wheels, so the
				// wheels array must be at least as long as wheelsMatrices.
				for (int i = 0; i < aircraft.wheelsMatrices.Length; i ++)
				{
					LandingWheel wheel = misProperties.wheels[i];
					Matrix wheelMatrix = Matrix.Invert(aircraft.wheelsMatrices[i]);
					light1 = light;
					light1.TransformNormal(wheelMatrix);
					shadowOriginalVector1 = shadowOriginalVector;
					shadowOriginalVector1.TransformCoordinate(wheelMatrix);
					wheelMeshes[wheel.meshIndex].BuildShadow(aircraft.shadows[currentShadowVolumesIndex++],light1,aircraft.maxShadowDistance,shadowOriginalVector1);
				}
			}
			if ((misProperties.rotars != null))
			{
				// Rotors cast shadows only below a powerStrength of 0.1, the same threshold at
				// which Render takes its first rotor branch.
				if (aircraft.powerStrength < 0.1f)
				{
					for (int i = 0; i < aircraft.rotarsMatrices.Length; i ++)
					{
						Rotar rotar = misProperties.rotars[i];
						Matrix rotarMatrix = Matrix.Invert(aircraft.rotarsMatrices[i]);
						light1 = light;
						light1.TransformNormal(rotarMatrix);
						shadowOriginalVector1 = shadowOriginalVector;
						shadowOriginalVector1.TransformCoordinate(rotarMatrix);
						rotarMeshes[rotar.meshIndex].BuildShadow(aircraft.shadows[currentShadowVolumesIndex++],light1,aircraft.maxShadowDistance,shadowOriginalVector1);
					}
				}
			}
		}

		/// <summary>
		/// Uses the same body-wheel-rotor sequence as BuildShadow, but takes the matrices, light
		/// and limit as arguments. Wheels are not skipped by a hiding flag, and rotor shadows are
		/// controlled by canBuildRotarsShadows.
		/// </summary>
		public void BuildShadow_1(ShadowVolume[] shadows, Matrix bodyMatrix,Matrix[] wheelsMatrices,Matrix[] rotarsMatrices,
			Vector3 light, float maxShadowDistance,bool canBuildRotarsShadows)
		{
			int currentShadowVolumesIndex = 0;
			Vector3 light1;
			Vector3 shadowOriginalVector = Vector3.Empty;
			Vector3 shadowOriginalVector1 = Vector3.Empty;

			light1 = light;
			light1.TransformNormal(Matrix.Invert(bodyMatrix));
			bodyMesh.BuildShadow(shadows[currentShadowVolumesIndex++],light1,maxShadowDistance,shadowOriginalVector1);

			shadowOriginalVector.TransformCoordinate(bodyMatrix);
			if ((misProperties.wheels != null))
			{
				for (int i = 0; i < wheelsMatrices.Length; i ++)
				{
					LandingWheel wheel = misProperties.wheels[i];
					Matrix wheelMatrix = Matrix.Invert(wheelsMatrices[i]);
					light1 = light;
					light1.TransformNormal(wheelMatrix);
					shadowOriginalVector1 = shadowOriginalVector;
					shadowOriginalVector1.TransformCoordinate(wheelMatrix);
					wheelMeshes[wheel.meshIndex].BuildShadow(shadows[currentShadowVolumesIndex++],light1,maxShadowDistance,shadowOriginalVector1);
				}
			}
			
			if ((misProperties.rotars != null))
			{
				if (canBuildRotarsShadows)
				{
					for (int i = 0; i < rotarsMatrices.Length; i ++)
					{
						Rotar rotar = misProperties.rotars[i];
						Matrix rotarMatrix = Matrix.Invert(rotarsMatrices[i]);
						light1 = light;
						light1.TransformNormal(rotarMatrix);
						shadowOriginalVector1 = shadowOriginalVector;
						shadowOriginalVector1.TransformCoordinate(rotarMatrix);
						rotarMeshes[rotar.meshIndex].BuildShadow(shadows[currentShadowVolumesIndex++],light1,maxShadowDistance,shadowOriginalVector1);
					}
				}
			}
		}


		public void Render(Device device,Matrix matWorld,Matrix[] wheelsMatrices,Matrix[] rotarsMatrices,
			Matrix matView, Matrix matProj,Vector3 vEyePt,float wheelAngle,bool isHidingWheels,
			float powerStrength,float appTime,float appTimeInterval,bool rotarSign,ref float[] rotarRestAngles)
		{
			Vector3 lightVector = device.Lights[0].Direction;
			lightVector.Normalize();
			
			efPart.SetValue("View",matView);
			efPart.SetValue("Proj",matProj);
			// The light direction is negated so the effects receive the vector pointing toward the
			// light.
			efPart.SetValue("LightDir",new Vector4(-lightVector.X,-lightVector.Y,-lightVector.Z,0));
			efPart.SetValue("EyeLocation",new Vector4(vEyePt.X,vEyePt.Y,vEyePt.Z,1));
			
			efPart.SetValue("World",matWorld);			
			bodyMesh.Render(device,matWorld,255);
			// Wheels are drawn only while wheelAngle is below 80 degrees, converted to radians.
			if ((misProperties.wheels != null) && (wheelAngle < Geometry.DegreeToRadian(80)))
			{	
				for (int i = 0; i < wheelsMatrices.Length; i ++)
				{
					LandingWheel wheel = misProperties.wheels[i];
					efPart.SetValue("World",wheelsMatrices[i]);
					
					wheelMeshes[wheel.meshIndex].Render(device,wheelsMatrices[i],255);
				}
			}
						
			efBlade.SetValue("View",matView);
			efBlade.SetValue("Proj",matProj);
			efBlade.SetValue("LightDir",new Vector4(-lightVector.X,-lightVector.Y,-lightVector.Z,0));
			efBlade.SetValue("EyeLocation",new Vector4(vEyePt.X,vEyePt.Y,vEyePt.Z,1));

			if ((misProperties.rotars != null))
			{
				for (int i = 0; i < misProperties.rotars.Length; i ++)
				{
					Rotar rotar = misProperties.rotars[i];
					Matrix matrixForRotar = rotarsMatrices[i];
					
					// Lighting is forced on for each rotor and restored to the caller's state
					// after it.
					bool lightingState = device.RenderState.Lighting;
					device.RenderState.Lighting = true;
					// Example at powerStrength 0.05: Mis.y = 0.4 × 0.95 / 0.9 + 0.5 ≈ 0.92, Mis.z
					// ≈ −0.00056, Mis2.w = 0.0001 × 0.5 = 0.00005, and the mode argument is 2 for
					// a blade, otherwise 0.
					if (powerStrength < 0.1)
					{
						efBlade.SetValue("World",matrixForRotar);
						efBlade.SetValue("Mis",new Vector4(rotar.devides,0.39999998f * (1 - powerStrength) / 0.9f + 0.5f,0.01f * (powerStrength-0.1f) / 0.9f,rotar.radius));
						efBlade.SetValue("Mis2",new Vector4(0.5f * powerStrength + 0.5f,rotar.positiveWidth,rotar.negativeWidth,0.0001f * (1 - powerStrength / 0.1f)));

						rotarMeshes[rotar.meshIndex].RenderBlurBlade(device,matrixForRotar,matView,matProj,vEyePt,powerStrength,
							rotar.isBlade ? 2 : 0,rotar.radius,rotar.devides,
							rotar.positiveWidth,rotar.negativeWidth);
					}
					else 
					{
						// Helicopter rotors treat power as three times higher. Example:
						// powerStrength 0.5 gives powerStrength1 1.5, Mis2.x = 1.25, and a
						// RenderBlurBlade strength of 0.5^0.1 × 1.7 ≈ 1.59, with mode 3.
						float increaser = rotar.isHeliRotar ? 3 : 1;
						float powerStrength1 = increaser * powerStrength;
						efBlade.SetValue("World",matrixForRotar);
						efBlade.SetValue("Mis",new Vector4(rotar.devides,0.39999998f * (1 - powerStrength1) / 0.9f + 0.5f,0.00005f * (powerStrength1-0.1f) / 0.9f,rotar.radius));
						efBlade.SetValue("Mis2",new Vector4(0.5f * powerStrength1 + 0.5f,rotar.positiveWidth,rotar.negativeWidth,0.05f * (1 - powerStrength1 / 0.1f)));

						
						rotarMeshes[rotar.meshIndex].RenderBlurBlade(device,matrixForRotar,matView,matProj,vEyePt,
							rotar.isHeliRotar ? (float)Math.Pow(powerStrength,0.1) * 1.7f : powerStrength,	rotar.isHeliRotar || rotar.isBlade ? 3 : 1,
							rotar.radius,rotar.devides,
							rotar.positiveWidth,rotar.negativeWidth);
					}
					// The round disc is drawn above 0.09, so both the first branch and the disc
					// apply for powerStrength values between 0.09 and 0.1.
					if (powerStrength > 0.09)
					{
						// The unit round plate is scaled by the rotor radius so it covers the
						// rotor's sweep.
						efBlade.SetValue("World",Matrix.Scaling(rotar.radius,rotar.radius,rotar.radius) * matrixForRotar);
						efBlade.SetValue("Mis",new Vector4(rotar.devides,0.39999998f * (1 - powerStrength) / 0.9f + 0.5f,0.01f * (powerStrength-0.1f) / 0.9f,rotar.radius));
						efBlade.SetValue("Mis2",new Vector4(0.5f * powerStrength + 0.5f,rotar.positiveWidth,rotar.negativeWidth,0.05f * (1 - powerStrength / 0.1f)));
						RenderRoundMesh(device,Matrix.Scaling(rotar.radius,rotar.radius,rotar.radius) * matrixForRotar,matView,matProj,vEyePt,powerStrength);
					}
					device.RenderState.Lighting = lightingState;
				}
			}
					
			
		}

		/// <summary>
		/// Runs every pass of the RoundBlur technique on subset 0 of the shared round mesh. Depth
		/// writes are off during the passes so the translucent disc does not hide what lies behind
		/// it, and are set back to true afterwards rather than to a saved value.
		/// </summary>
		private void RenderRoundMesh(Device device,Matrix matWorld, Matrix matView, Matrix matProj,Vector3 vEyePt,float powerStrength)
		{
			efBlade.Technique = "RoundBlur";
			int numPasses = efBlade.Begin(0);

			device.RenderState.ZBufferWriteEnable = false;
			for (int j = 0; j < numPasses; j++)
			{
				efBlade.Pass(j);
				roundMesh.DrawSubset(0);
			}
			device.RenderState.ZBufferWriteEnable =true;
			efBlade.End();
		}
	}

		
}
