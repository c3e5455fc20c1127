using System;
using Microsoft.DirectX;

namespace LanlaNor
{
	public partial class MeshContainerDerived : Microsoft.DirectX.Direct3D.MeshContainer
	{
		/// <summary>
		/// Keeps the names of the skinning frames, so another character can find its own frames of
		/// the same names once the frames themselves are let go.
		/// </summary>
		public void GenerateFrameNames()
		{
			if (this.skinnedFrames == null)
			{
				return;
			}
			this.frameNames = new string[this.skinnedFrames.Length];
			for (int i = 0; i < this.skinnedFrames.Length; i++)
			{
				this.frameNames[i] = this.skinnedFrames[i] != null ? this.skinnedFrames[i].Name : null;
			}
		}

		/// <summary>
		/// A copy for character: CloneDeep's own materials, adjacency and alpha states (mesh and
		/// textures shared), the name, the skinning data (offset matrices copied), its frames found in
		/// character by name, and the explosion settings. The caller sets the copy's frame.
		/// </summary>
		public MeshContainerDerived Clone(Character character)
		{
			MeshContainerDerived mesh = this.CloneDeep(character);
			mesh.Name = this.Name;
			mesh.SkinInformation = this.SkinInformation;
			mesh.visible = this.visible;
			mesh.modelMeshHidden = this.modelMeshHidden;
			mesh.isMeshInSkiningMode = this.isMeshInSkiningMode;
			mesh.textureBundles = this.textureBundles;
			mesh.numAttr = this.numAttr;
			mesh.numInfl = this.numInfl;
			mesh.numPal = this.numPal;
			mesh.bones = this.bones;
			mesh.isSkinValid = this.isSkinValid;
			mesh.vertexRemap = this.vertexRemap;
			mesh.attrTable = this.attrTable;
			if (this.offsetMatrices != null)
			{
				mesh.offsetMatrices = (Matrix[])this.offsetMatrices.Clone();
			}

			this.GenerateFrameNames();
			mesh.frameNames = this.frameNames;
			if (this.frameNames != null)
			{
				FrameDerived[] frames = new FrameDerived[this.frameNames.Length];
				bool allFound = true;
				for (int i = 0; i < frames.Length; i++)
				{
					frames[i] = character.allFrameHashtable != null ? character.GetFrame(this.frameNames[i]) : null;
					allFound &= frames[i] != null;
				}
				if (allFound)
				{
					mesh.SetFrames(frames);
				}
			}

			mesh.explodeMatrices = this.explodeMatrices;
			mesh.explodeInfluenceCenters = this.explodeInfluenceCenters;
			mesh.explodeInfluenceDirs = this.explodeInfluenceDirs;
			mesh.explodeSpinDirs = this.explodeSpinDirs;
			mesh.explodeSpinSpeeds = this.explodeSpinSpeeds;
			mesh.explodeMatrice = this.explodeMatrice;
			mesh.explodeInfluenceDir = this.explodeInfluenceDir;
			mesh.explodeSpinDir = this.explodeSpinDir;
			mesh.explodeSpinSpeed = this.explodeSpinSpeed;
			mesh.explosionSize = this.explosionSize;
			mesh.explosionTime = this.explosionTime;
			mesh.isSwirling = this.isSwirling;
			return mesh;
		}
	}
}
