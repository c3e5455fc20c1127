using System;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace LanlaNor
{
	/// <summary>
	/// Character includes all of the information about a character in a game. 
	/// It includes character's skeleton, 3D models, skin weight info. etc. 
	/// This class is derived from BasicVisibleObject and have volume.
	/// </summary>
	public partial class Character: BasicVisibleObject
	{
		/// <summary>
		/// Gets the left and right array of the bone string names whose frame have symmetric relations with each other, 
		/// plus all of the bone names whose frames are the end bones of two symmetric parts.
		/// </summary>
		/// <param name="character">The character to get the information.</param>
		/// <param name="endCenterBonesNames">The resulting array of string names of the center bone frames with highest frame level.</param>
		/// <param name="leadSymmetryBoneNamesLeft">The left array of string names of the bone frames as main representatives of symmetric parts</param>
		/// <param name="leadSymmetryBoneNamesRight">The right array of string names of the bone frames as main representatives of symmetric parts</param>
		public static void GetFrameSymmetryInfo(Character character, out string[] endCenterBonesNames, out string[] leadSymmetryBoneNamesLeft, out string[] leadSymmetryBoneNamesRight)
		{
			ArrayList endCenterBonesList = new ArrayList();
			ArrayList leadSymmetryBonesList = new ArrayList();
			ArrayList nonleadSymmetryBonesList = new ArrayList();
			foreach(FrameDerived frame in character.allFrames)
			{
				// Helps to identify the bones of largest frame level among endcenter frames
				if(frame.designPurposeProperies.isSymmetryCenterFrame)
				{
					bool isEndCenterFrame = true;
					FrameDerived[] children = FrameDerived.FindDirectChildBoneFrames(frame, false);
					foreach(FrameDerived childFrame in children)
					{
						if(childFrame.designPurposeProperies.isSymmetryCenterFrame)
						{
							isEndCenterFrame = false;
							break;
						}
					}

					if(isEndCenterFrame)
						endCenterBonesList.Add(frame);
				}

				// A bone counts only if its counterpart still exists in this character under the
				// same name and its parent is a center bone, so only the top of each mirrored
				// branch is collected.
				if(frame.designPurposeProperies.symmetryCounterPartFrame != null && character.GetFrame(frame.designPurposeProperies.symmetryCounterPartFrame.Name) != null &&
					frame.parentFrame != null)
				{
					if(frame.parentFrame.designPurposeProperies.isSymmetryCenterFrame)
						nonleadSymmetryBonesList.Add(frame);
				}
			}

			// Resulting array of string names of the center bone frames with highest frame level
			endCenterBonesNames = new string[endCenterBonesList.Count];
			for(int i = 0; i < endCenterBonesList.Count; i++)
				endCenterBonesNames[i] = ((FrameDerived)endCenterBonesList[i]).Name;


			// Reset to ensure that each bone frame is only used once.
			ArrayList nonleadSymmetryBonesListRight = new ArrayList();

			// Do the symmetry relation validation and add entries to the result array.
			foreach (FrameDerived frame in nonleadSymmetryBonesList)
			{
				// Both sides of a pair reach this loop; the Contains checks let each pair produce
				// only one left and one right entry.
				if(!leadSymmetryBonesList.Contains(frame) && !nonleadSymmetryBonesListRight.Contains(frame))
				{
					if(frame.designPurposeProperies.isLeftSide)
					{
						leadSymmetryBonesList.Add(frame);
						nonleadSymmetryBonesListRight.Add(frame.designPurposeProperies.symmetryCounterPartFrame);
					}
					else
					{
						nonleadSymmetryBonesListRight.Add(frame);
						leadSymmetryBonesList.Add(frame.designPurposeProperies.symmetryCounterPartFrame);
					}
				}
			}

			// Resulting left and right array of bone string names whose frame have symmetric relations 
			leadSymmetryBoneNamesLeft = new string[leadSymmetryBonesList.Count];
			leadSymmetryBoneNamesRight = new string[nonleadSymmetryBonesListRight.Count];

			// Both lists always grow together, one entry per pair, so they have equal lengths.
			for(int i = 0; i < leadSymmetryBonesList.Count; i++)
			{
				leadSymmetryBoneNamesLeft[i] = ((FrameDerived)leadSymmetryBonesList[i]).Name;
				leadSymmetryBoneNamesRight[i] = ((FrameDerived)nonleadSymmetryBonesListRight[i]).Name;
			}
		}

		/// <summary>
		/// Sets up frame's symmetry information according to the lists of frame string names of both left and right symmetric sides.
		/// Although we defined several functions to calculate the symmetry relations automatically 
		/// from the hierarchy of frames, it is not very realiable in extreme cases. 
		/// This function provides a straightforward way to let users help to set up these relations from GUI.
		/// </summary>
		/// <param name="character">Target character to set up infomation</param>
		/// <param name="frameNamesLeft">List of frame string names of left side symmetric sides.</param>
		/// <param name="frameNamesRight">List of frame string names of right side symmetric sides.</param>
		public static void SetupFrameSymmetryInfo(Character character, ArrayList frameNamesLeft, ArrayList frameNamesRight)
		{
			// The two lists are read in parallel, so the right list must be at least as long as
			// the left; pairs with a name not found are skipped.
			for(int i = 0; i < frameNamesLeft.Count; i++)
			{
				FrameDerived frame1 = character.GetFrame((string)frameNamesLeft[i]);
				FrameDerived frame2 = character.GetFrame((string)frameNamesRight[i]);
				if(frame1 == null || frame2 == null)
					continue;
				FindSymmetryCounterPartFrame(frame1, frame2, true);
			}
		}

		/// <summary>
		/// Sets up frame's symmetry information according to the hierarchy of frames. 
		/// </summary>
		/// <param name="character">Target character to set.</param>
		public static void SetupFrameSymmetryInfo(Character character)
		{
			FrameDerived frameRootDerived = character.frameRoot;

			if(frameRootDerived.designPurposeProperies != null)
			{
				SetSymmetryComparingInfo(frameRootDerived);
				FindSymmetryCenterFrames(frameRootDerived);
			}
		}

		/// <summary>
		/// Sets up the comparing information of a frame to all other frames for symmetry comparing.
		/// </summary>
		/// <param name="frame">The frame to set up the symmetry comparing information</param>
		private static void SetSymmetryComparingInfo(FrameDerived frame)
		{
			// Sets up the number of child frame (direct children and frame containing children). 
			frame.designPurposeProperies.symmetricMirroringProperties.numFrameContains = FrameDerived.GetContainingFrames(frame, true).Count;
			frame.designPurposeProperies.symmetricMirroringProperties.numDirectChildren = FrameDerived.FindDirectChildBoneFrames(frame, true).Length;

			// Recursively process its first child and first sibling.
			if(frame.FrameFirstChild != null)
				SetSymmetryComparingInfo((FrameDerived)frame.FrameFirstChild);
			if(frame.FrameSibling != null)
				SetSymmetryComparingInfo((FrameDerived)frame.FrameSibling);
		}

		/// <summary>
		/// Finds symmetric center frames and their symmetric relation with other frames.
		/// </summary>
		/// <param name="frame">The current frame to process</param>
		private static void FindSymmetryCenterFrames(FrameDerived frame)
		{
			// Set up the frame as a center frame.
			frame.designPurposeProperies.isSymmetryCenterFrame = true;

			// Find all direct children bones of the given frame.
			FrameDerived[] directChildren = FrameDerived.FindDirectChildBoneFrames(frame, true);

			// Bones without symmetry children should be added to this list.
			ArrayList nonSymmetricChildrenArrayList = new ArrayList();
			
			// Copy the direct children to an arraylist for looping.
			ArrayList endDirectChildBonesList = new ArrayList();
			foreach(FrameDerived directChild in directChildren)
				endDirectChildBonesList.Add(directChild);

			// Find the children with same properties groups
			ArrayList childBonesGroupList = new ArrayList();
			ArrayList groupedChildren = new ArrayList();
			foreach(FrameDerived childFrame in directChildren)
			{
				if(groupedChildren.Contains(childFrame))
					continue;
				ArrayList sameGroupList = new ArrayList();
				sameGroupList.Add(childFrame);
				foreach(FrameDerived childFrame2 in endDirectChildBonesList)
				{
					if(childFrame == childFrame2)
						continue;
					// Children are grouped by how many direct children and contained frames they
					// have; equal counts are taken as a sign of mirrored branches.
					if(childFrame.designPurposeProperies.symmetricMirroringProperties.numDirectChildren == childFrame2.designPurposeProperies.symmetricMirroringProperties.numDirectChildren && 
						childFrame.designPurposeProperies.symmetricMirroringProperties.numFrameContains == childFrame2.designPurposeProperies.symmetricMirroringProperties.numFrameContains)
					{
						groupedChildren.Add(childFrame2);
						sameGroupList.Add(childFrame2);
					}
				}
				childBonesGroupList.Add(sameGroupList);
			}

			// Go through each group
			foreach(ArrayList childBoneGroup in childBonesGroupList)
			{
				// A child with no matching sibling lies on the center line and is searched again
				// for its own pairs; groups of three or more are not paired.
				if(childBoneGroup.Count == 1)
					nonSymmetricChildrenArrayList.Add(childBoneGroup[0]);
				else if(childBoneGroup.Count == 2)
				{
					FrameDerived frame1 = (FrameDerived)childBoneGroup[0];
					FrameDerived frame2 = (FrameDerived)childBoneGroup[1];
					// The child with the larger pivot X is made the left side.
					if(frame2.pivotPos.X > frame1.pivotPos.X)
					{
						FrameDerived temp = frame2;
						frame2 = frame1;
						frame1 = temp;
					}
					FindSymmetryCounterPartFrame(frame1, frame2, true);
				}
				else
				{
					// Skip symmetry building in this case due to its randomness and lack of symmetry feature anyway.
				}
			}

			// Recursively process children without symmetry friend
			foreach(FrameDerived symmetricCenterChildFrame in nonSymmetricChildrenArrayList)
			{
				FindSymmetryCenterFrames(symmetricCenterChildFrame);
			}
		}

		/// <summary>
		/// Sets up the symetric relationship of the given frames and recursively setup their descendents as well.
		/// </summary>
		/// <param name="frameL">Left side frame to be paired as symmetric counter part.</param>
		/// <param name="frameR">Right side frame to be paired as symmetric counter part.</param>
		/// <param name="firstFrame">Flag that determines if its a top level one.</param>
		public static void FindSymmetryCounterPartFrame(FrameDerived frameL, FrameDerived frameR, bool firstFrame)
		{
			// Set up the frames as symmetry counter parts
			frameL.designPurposeProperies.symmetryCounterPartFrame = frameR;
			frameR.designPurposeProperies.symmetryCounterPartFrame = frameL;
			frameL.designPurposeProperies.isLeftSide = true;
			frameR.designPurposeProperies.isLeftSide = false;
			// Pairing follows first children and siblings in step, so both branches are paired
			// position by position as long as they have the same layout.
			if(frameL.FrameFirstChild != null && frameR.FrameFirstChild != null)
				FindSymmetryCounterPartFrame((FrameDerived)frameL.FrameFirstChild, (FrameDerived)frameR.FrameFirstChild, false);
			// Siblings of the top pair are not followed, since they belong to other branches of
			// the center bone.
			if(!firstFrame && frameL.FrameSibling != null && frameR.FrameSibling != null)
				FindSymmetryCounterPartFrame((FrameDerived)frameL.FrameSibling, (FrameDerived)frameR.FrameSibling, false);
		}

		/// <summary>
		/// Calculates the mirror vector for the frame relative to its symmetry counter part frame.
		/// Used for creating symmetric versions of a character from a prototype one.
		/// </summary>
		/// <param name="frame">The frame to calculate its mirror vector.</param>
		/// <param name="centerMatrix">Center plane matrix to calculate the vector.</param>
		private static void CalculateMirrorVectorForSymmetricBones(FrameDerived frame, 
			Matrix centerMatrix)
		{
			// Calculates the transformation matrix change from previous to current.
			Matrix matTransformNow = frame.TransformationMatrix * 
				Matrix.Invert(frame.TransformMatrixPrev);

			// Get the x unit vector prior to rotation.
			Vector3 xUnitRotOld = Vector3.TransformNormal(new Vector3(1, 0, 0), 
				matTransformNow);
			xUnitRotOld.Normalize();

			// Gets the x unit vector after post rotation.
			Vector3 xUnitRotNew = new Vector3(1, 0, 0);
		
			// Calculate for mirror angle in X axis.
			frame.designPurposeProperies.symmetricMirroringProperties.mirrorAngle = 0f;
			// When the X axis has turned, the rotation that brings it back to X is found and
			// undone, and the mirror angle is the leftover roll about X.
			if(Math.Abs(1 - Math.Abs(Vector3.Dot(xUnitRotOld, xUnitRotNew))) > 1e-6f)
			{
				Vector3 rotateAxis = Vector3.Cross(xUnitRotNew, xUnitRotOld);
				float rotateAngle = My3DUtil.GetAngleBetweenTwoVectors(
					xUnitRotNew, xUnitRotOld);
				Matrix mirroredRotateMat = Matrix.RotationAxis(rotateAxis, rotateAngle);
				mirroredRotateMat *= Matrix.Invert(matTransformNow);
				frame.designPurposeProperies.symmetricMirroringProperties.mirrorAngle = 
					My3DUtil.GetAngleBetweenTwoVectors(Vector3.TransformNormal(
					new Vector3(0, 1, 0), mirroredRotateMat), new Vector3(0, 1, 0), 
					new Vector3(1, 0, 0));
			}
			else if(Vector3.Dot(xUnitRotOld, xUnitRotNew) >= 0)
			{
				Matrix invMatTransform = Matrix.Invert(matTransformNow);
				frame.designPurposeProperies.symmetricMirroringProperties.mirrorAngle = 
					My3DUtil.GetAngleBetweenTwoVectors(Vector3.TransformNormal(
					new Vector3(0, 1, 0), invMatTransform), new Vector3(0, 1, 0), 
					new Vector3(1, 0, 0));
			}

			// Calculate for mirror vector.
			Vector3 mirrorVector = new Vector3(1, 0, 0);
			Matrix mirroredMat = frame.CombinedTransformationMatrix * 
				Matrix.Invert(centerMatrix);
			mirrorVector.TransformNormal(mirroredMat);
			// Negating Y reflects the direction and position across the center plane's XZ plane.
			mirrorVector.Y = -mirrorVector.Y;
			frame.designPurposeProperies.symmetricMirroringProperties.mirrorVector = 
				mirrorVector;

			// Calculate for mirror position.
			Vector3 mirrorPos = Vector3.TransformCoordinate(
				Vector3.Empty, mirroredMat);
			mirrorPos.Y = -mirrorPos.Y;
			frame.designPurposeProperies.symmetricMirroringProperties.mirrorPosition = 
				mirrorPos;

			// Set up mirror scale
			frame.designPurposeProperies.symmetricMirroringProperties.mirrorScale = 
				frame.vScale;
		}


		/// <summary>
		/// Calculates the mirror vector for the frame relative to its symmetry counter part frame.
		/// Used for creating symmetric versions of a character from a prototype one.
		/// </summary>
		/// <param name="frame">The frame to calculate its mirror vector.</param>
		/// <param name="centerMatrix">Center plane matrix to calculate the vector.</param>
		/// <param name="vMirror">Mirroring axis matrix to calculate the vector.</param>
		private static void CalculateMirrorVectorForCenterBones(FrameDerived frame, 
			Matrix centerMatrix, Vector3 vMirror)
		{


			// Calculate for mirrored matrix.
			Matrix mirroredMatrix = frame.CombinedTransformationMatrix * 
				Matrix.Invert(centerMatrix);
			Matrix mirroredMatrix2 = mirroredMatrix;
			// Negating the second column reflects the whole matrix, translation included, across
			// the center plane's XZ plane.
			mirroredMatrix2.M12 = -mirroredMatrix2.M12;
			mirroredMatrix2.M22 = -mirroredMatrix2.M22;
			mirroredMatrix2.M32 = -mirroredMatrix2.M32;
			mirroredMatrix2.M42 = -mirroredMatrix2.M42;
			// Negating one axis row as well brings the determinant back to positive, so the
			// mirrored matrix keeps its handedness.
			if(frame.designPurposeProperies.mirrorAxisIsZ)
			{
				mirroredMatrix2.M21 = -mirroredMatrix2.M21;
				mirroredMatrix2.M22 = -mirroredMatrix2.M22;
				mirroredMatrix2.M23 = -mirroredMatrix2.M23;
			}
			else
			{
				mirroredMatrix2.M31 = -mirroredMatrix2.M31;
				mirroredMatrix2.M32 = -mirroredMatrix2.M32;
				mirroredMatrix2.M33 = -mirroredMatrix2.M33;
			}
			frame.designPurposeProperies.symmetricMirroringProperties.mirroredMatrix = 
				mirroredMatrix2;

		}

		/// <summary>
		/// Swaps their matrix to a mirrored one for a set of center frames.
		/// </summary>
		/// <param name="character">Character that contains the frames</param>
		/// <param name="selectedFrames">Selected frame to be swapped.</param>
		/// <param name="centerMatrix">Mirroring plane center transformation matrix.</param>
		public static void MirrorSwapSelectedFramesForCenterBones(Character character, 
			ArrayList selectedFrames, Matrix centerMatrix)
		{
			if(selectedFrames != null && selectedFrames.Count > 0)
			{
				// Get the center matrix first.
				Matrix matCenter = centerMatrix;

				// A zero center matrix means no center plane was found, and nothing is mirrored.
				if(matCenter != Matrix.Zero)
				{
					// Sort the intial frames according to different frame level.
					selectedFrames.Sort(new FrameDerived.LevelSortClass());

					// Pre-calculate all frames' mirror angle, vector, position and scale.
					foreach(FrameDerived frame in selectedFrames)
					{
						CalculateMirrorVectorForCenterBones(frame, matCenter, new Vector3(0, 1, 0));
					}

					// Perform mirror swap for all of frames and their descendents.
					foreach(FrameDerived frame in selectedFrames)
					{
						// Matrices are refreshed after each swap, because frames sorted later read
						// the world matrices of frames swapped earlier.
						SwapMirrorMatrixForCenterBones(frame, frame, matCenter, false);
						character.UpdateFrameMatrices();
					}
					character.UpdateFrameMatrices();

				}
			}
		}

		/// <summary>
		/// Swaps their matrix to a mirrored one for a character's whole body.
		/// </summary>
		/// <param name="character">Character that contains the frames for mirror swapping.</param>
		/// <param name="centerMatrix">Mirroring plane center transformation matrix.</param>
		public static void MirrorSwapFrameMatrixForWholeBody(Character character, 
			Matrix centerMatrix, bool swapScale)
		{
			// Get the center matrix first.
			Matrix matCenter = centerMatrix;
			if(matCenter != Matrix.Zero)
			{
				// Find all symmetric center frames.
				ArrayList selectedLeadFrames = new ArrayList();
				ArrayList selectedNonleadFrames = new ArrayList();
				foreach(FrameDerived frame in character.allFrames)
				{
					// Find all symmetric center frames. 
					// Symmetric center frame doesn't requires mirror swapping 
					// but just to serve as mirror center for non-center frames.
					if(frame.designPurposeProperies.isSymmetryCenterFrame &&
						frame.frameLevel >= frame.character.lastHelpingFrame.frameLevel)
						selectedLeadFrames.Add(frame);

					// Find all symmetric lead and non-lead frames to perform mirror swapping.
					if(frame.designPurposeProperies.symmetryCounterPartFrame != null && 
						frame.parentFrame.designPurposeProperies.isSymmetryCenterFrame)
					{
						bool isAdded = false;
						// Only one frame of each pair is kept; its counterpart is handled by the
						// same swap.
						foreach(FrameDerived nonleadFrame in selectedNonleadFrames)
						{
							if(nonleadFrame == frame.designPurposeProperies.symmetryCounterPartFrame)
							{
								isAdded = true;
								break;
							}
						}
						if(!isAdded)
							selectedNonleadFrames.Add(frame);
					}
				}

				// Perform mirror swap for all of symmetric center frames and their descendents.
				MirrorSwapSelectedFramesForCenterBones(character, 
					selectedLeadFrames, centerMatrix);

				// Perform mirror swap for non-lead symmetry set of frames.
				foreach(FrameDerived frame in selectedNonleadFrames)
				{
					FrameDerived frameCommonAnestor = null;
					Matrix dfltSymMat = GetDefaultParentSymmetricMatrix(frame,
						frame.designPurposeProperies.symmetryCounterPartFrame, 
						out frameCommonAnestor);
					SwapMirrorMatricesForSymmetricalFrames(frame,
						frame.designPurposeProperies.symmetryCounterPartFrame,
						dfltSymMat, frameCommonAnestor, false, swapScale);
				}
			}
		}

		/// <summary>
		/// Gets the default parent symmetric matrix for the possible input symmetric frames.
		/// </summary>
		/// <param name="frameL">Left side frame to be paired as symmetric counter part.</param>
		/// <param name="frameR">Right side frame to be paired as symmetric counter part.</param>
		/// <param name="commonParentFrame">Return frame of the parent frame that has no previous generation of common parent.</param>
		/// <returns>The default parent symmetric matrix to be used for a given symmetric ancestor pair frame of the parent frame.</returns>
		public static Matrix GetDefaultParentSymmetricMatrix(FrameDerived frameL, FrameDerived frameR, 
			out FrameDerived commonParentFrame)
		{
			// Stays zero when the two frames have no common parent; callers compare against a zero
			// matrix to detect this.
			Matrix defaultSymMat = Matrix.Zero;
			commonParentFrame = null;

			// Find the common parent frame of two frames that has no previous generation of common parent.
			FrameDerived frameLP = frameL;
			FrameDerived frameRP = frameR;
			// Both frames step up together, so they must be at the same depth; the loop ends at
			// the first level whose parents match.
			while(frameLP.parentFrame != null)
			{
				if(frameLP.parentFrame == frameRP.parentFrame)
				{
					commonParentFrame = frameLP.parentFrame;
					break;
				}
				//Because frameL and frameR are already in the same generation, we can always shift to the parent simultaneously.
				frameLP = frameLP.parentFrame;
				frameRP = frameRP.parentFrame;
			}

			// Calculate for the default parent symmetric matrix.
			if(commonParentFrame != null)
			{
				// Move the frame positions from child relative to the common parent to obtain its direction vectors.
				Matrix commonParentInversedMatrix = Matrix.Invert(commonParentFrame.CombinedTransformationMatrix);
				Matrix commonParentRelativeLMat = frameLP.CombinedTransformationMatrix * commonParentInversedMatrix;
				Vector3 targetOriginLVector = Vector3.TransformCoordinate(Vector3.Empty, commonParentRelativeLMat);
				Vector3 targetDirectionLVector = Vector3.TransformNormal(new Vector3(1, 0, 0), commonParentRelativeLMat);
				Matrix commonParentRelativeRMat = frameRP.CombinedTransformationMatrix * commonParentInversedMatrix;
				Vector3 targetOriginRVector = Vector3.TransformCoordinate(Vector3.Empty, commonParentRelativeRMat);
				Vector3 targetDirectionRVector = Vector3.TransformNormal(new Vector3(1, 0, 0), commonParentRelativeRMat);
				Vector3 jointDirectionVector = targetOriginLVector - targetOriginRVector;
				Vector3 mirrorAxisVector, yAxisVector = new Vector3(0,1,0), zAxisVector = new Vector3(0,0,1);
				// The two branch origins count as distinct only when they lie more than one
				// ten-thousandth of the object radius apart; below that the branches are treated
				// as sharing an origin.
				if(jointDirectionVector.Length() > frameLP.character.objectRadius * 1E-4f)
				{
					// With separate origins, the mirror axis is whichever of Y or Z lies closer to
					// the line joining the two origins.
					if(Math.Abs(Vector3.Dot(yAxisVector, jointDirectionVector)) > Math.Abs(Vector3.Dot(zAxisVector, jointDirectionVector)))
						mirrorAxisVector = yAxisVector;
					else
						mirrorAxisVector = zAxisVector;
				}
				else
				{
					// With a shared origin, the normal of the plane holding the two X directions
					// is used instead, and the axis choice is reversed to pick the one farther
					// from that normal.
					jointDirectionVector = Vector3.Cross(targetDirectionLVector, targetDirectionRVector);
					if(Math.Abs(Vector3.Dot(yAxisVector, jointDirectionVector)) > Math.Abs(Vector3.Dot(zAxisVector, jointDirectionVector)))
						mirrorAxisVector = zAxisVector;
					else
						mirrorAxisVector = yAxisVector;
				}

				// Calculate for the matrix in left-hand coordinate system.
				Matrix matCenterPlane = commonParentFrame.CombinedTransformationMatrix;
				Vector3 rXAxisOld = new Vector3(matCenterPlane.M11, matCenterPlane.M12, matCenterPlane.M13);
				Vector3 rYAxisOld = new Vector3(matCenterPlane.M21, matCenterPlane.M22, matCenterPlane.M23);
				// Rebuilds Z from X and Y and then rebuilds Y from Z and X, so the three axes are
				// perpendicular.
				Vector3 rZAxisNew = Vector3.Cross(rXAxisOld, rYAxisOld);
				rYAxisOld = Vector3.Cross(rZAxisNew, rXAxisOld);
				matCenterPlane.M21 = rYAxisOld.X;
				matCenterPlane.M22 = rYAxisOld.Y;
				matCenterPlane.M23 = rYAxisOld.Z;
				matCenterPlane.M31 = rZAxisNew.X;
				matCenterPlane.M32 = rZAxisNew.Y;
				matCenterPlane.M33 = rZAxisNew.Z;
				// For a Z mirror axis, the Y and Z rows are exchanged with one negated, which is a
				// quarter turn about X and keeps the handedness.
				if(mirrorAxisVector == zAxisVector)
				{
					Matrix tempMat = matCenterPlane;
					matCenterPlane.M21 = tempMat.M31;
					matCenterPlane.M22 = tempMat.M32;
					matCenterPlane.M23 = tempMat.M33;
					matCenterPlane.M31 = -tempMat.M21;
					matCenterPlane.M32 = -tempMat.M22;
					matCenterPlane.M33 = -tempMat.M23;
				}
				// Normalize to ensure we get a proper default matrix.
				defaultSymMat = My3DUtil.NormalizeMatrix(matCenterPlane);
			}

			// Return the default matrix.
			return defaultSymMat;
		}

		/// <summary>
		/// Swaps mirror matrices of two symmetric frames and their all of descendents.
		/// </summary>
		/// <param name="frameL">Left side frame to be swapped its matrix.</param>
		/// <param name="frameR">Right side frame to be swapped its matrix.</param>
		/// <param name="symmetricCenterMatrix">Pair bone frame's symmetric center matrix.</param>
		/// <param name="isSymmetric">Flag to indicated if these two frames' subtrees are symmetrical.</param>
		/// <param name="swapScale">Flag to indicate if we want to swap scale</param>
		public static void SwapMirrorMatricesForSymmetricalFrames(FrameDerived frameL, 
			FrameDerived frameR, Matrix symmetricCenterMatrix, FrameDerived commonParentFrame, 
			bool isSymmetric, bool swapScale)
		{
			// Switch the symmetry counterparts if they are reversed.
			if(frameL.designPurposeProperies.symmetryCounterPartFrame != frameR)
				FindSymmetryCounterPartFrame(frameL, frameR, true);

			// Perform swapping.
			SwapMirrorMatricesForSymmetricalFramesInternal(frameL, frameR, 
				symmetricCenterMatrix, commonParentFrame, isSymmetric, swapScale);
		}

		/// <summary>
		/// Internal function to swap the mirror matrices of two symmetric frames and their all of descendents.
		/// </summary>
		/// <param name="frame1">The first frame to be swapped its matrix.</param>
		/// <param name="frame2">The second frame to be swapped its matrix.</param>
		/// <param name="centerMatrix">Pair bone frame's symmetric center matrix.</param>
		/// <param name="firstFrame">Flag that determines if its a top level one.</param>
		/// <param name="isSymmetric">Flag to indicated if these two frames' subtrees are symmetrical.</param>
		/// <param name="swapScale">Flag to indicate if we want to swap scale</param>
		private static void SwapMirrorMatricesForSymmetricalFramesInternal(FrameDerived frame1,
			FrameDerived frame2, Matrix centerMatrix, bool isCenterMatrixRightHanded,
			bool firstFrame, bool isSymmetric, bool swapScale)
		{
			SwapMirrorMatricesForSymmetricalFramesInternal(frame1, frame2, centerMatrix, 
				isCenterMatrixRightHanded, swapScale);
			// When the two branches are not symmetric, the swap is also done in reverse so each
			// side takes the mirror of the other.
			if(!isSymmetric)
			{
				SwapMirrorMatricesForSymmetricalFramesInternal(frame2, frame1, centerMatrix, 
					isCenterMatrixRightHanded, swapScale);
			}
			// Matrices are refreshed before going down, since children read their parents'
			// combined matrices.
			frame1.character.UpdateFrameMatrices();
			if(frame1.FrameFirstChild != null && frame2.FrameFirstChild != null)
				SwapMirrorMatricesForSymmetricalFramesInternal((FrameDerived)frame1.FrameFirstChild, 
					(FrameDerived)frame2.FrameFirstChild, centerMatrix, 
					isCenterMatrixRightHanded, false, isSymmetric, swapScale);
			if(!firstFrame && frame1.FrameSibling != null && frame2.FrameSibling != null)
				SwapMirrorMatricesForSymmetricalFramesInternal((FrameDerived)frame1.FrameSibling, 
					(FrameDerived)frame2.FrameSibling, centerMatrix, 
					isCenterMatrixRightHanded, false, isSymmetric, swapScale);
		}

		/// <summary>
		/// Internal funciton to swap mirror matrices of two symmetric frames and their all of descendents.
		/// </summary>
		/// <param name="frameDest">Destination frame to be swapped its matrix.</param>
		/// <param name="frameSource">Source frame to be swapped its matrix.</param>
		/// <param name="centerMatrix">Pair bone frame's symmetric center matrix.</param>
		/// <param name="swapScale">Flag to indicate if we want to swap scale</param>
		private static void SwapMirrorMatricesForSymmetricalFramesInternal(FrameDerived frameDest,
			FrameDerived frameSource, Matrix centerMatrix, bool isCenterMatrixRightHanded, 
			bool swapScale)
		{
			// Calculates the new transformation matrix for the frame.
			// Get a blank matrix and replaced it components separately for better calculation accuracy.
			Matrix matSourceBack = frameDest.TransformMatrixPrev; 

			// Calculates the x-axix vector in local coodinate system of the destination frame
			Vector3 vUnitXDestLocal = new Vector3(1, 0, 0); 

			// Calculates the rotated Matrix to include the inverted orientation due to its rotation
			Matrix matPostRotFinal = My3DUtil.GetRotatedMatrix(frameDest.TransformationMatrix, 
				new Vector3(1,0,0), true,
				frameSource.designPurposeProperies.symmetricMirroringProperties.mirrorAngle);

			// Calculate for a combined result matrix in center matrix relative to local matrix.
			Matrix matRotWorld = matPostRotFinal * Matrix.Invert(frameDest.TransformMatrixPrev)
				* frameDest.combinedMatToChildren;
			Matrix matCCRelToLocalRot = matRotWorld * Matrix.Invert(centerMatrix);

			// Transform into central coordinate system.
			vUnitXDestLocal.TransformNormal(matCCRelToLocalRot);

			// Calculates for the perpendicular direction and its rotated angle of mirroring.
			Vector3 vAxisVccCurToVccMirror = Vector3.Cross(
				vUnitXDestLocal, frameSource.designPurposeProperies.symmetricMirroringProperties.mirrorVector);
			if(vAxisVccCurToVccMirror != Vector3.Empty)
			{
				// Calculates for parameters for mirroring rotation angle from the normal center matrix.
				float analyticalRotAngle = My3DUtil.GetAngleBetweenTwoVectors(vUnitXDestLocal, 
					frameSource.designPurposeProperies.symmetricMirroringProperties.mirrorVector, 
					vAxisVccCurToVccMirror);
				vAxisVccCurToVccMirror.TransformNormal(Matrix.Invert(matCCRelToLocalRot));

				// Change the angle's sign if any of right-handed, whose actual bone orientation 
				// is different than I've assumed in SetSymmetryComparingInfo function, and this 
				// one have different handedness caused of single rotation. 
				// Note: Any combination of these conditions causes weird rotation angle of mirroring.
				if(frameDest.isRightHanded != isCenterMatrixRightHanded)
				{
					analyticalRotAngle = -analyticalRotAngle;
				}
				if(frameDest.parentFrame != null && 
					frameDest.parentFrame.isRightHanded != frameDest.isRightHanded)
				{
					analyticalRotAngle = -analyticalRotAngle;
				}

				// Calculates for the postmultiplied matrix to adjust the postrotation matrix.
				Matrix matPostMaxMirrorRot = My3DUtil.GetRotatedMatrix(matPostRotFinal,
					vAxisVccCurToVccMirror, true, analyticalRotAngle);

				// We should reverse the shear effect here.
				float mag11 = (float)System.Math.Sqrt(matPostMaxMirrorRot.M11 * matPostMaxMirrorRot.M11 + 
					matPostMaxMirrorRot.M12 * matPostMaxMirrorRot.M12 + matPostMaxMirrorRot.M13 * matPostMaxMirrorRot.M13);
				float mag12 = (float)System.Math.Sqrt(matPostMaxMirrorRot.M21 * matPostMaxMirrorRot.M21 + 
					matPostMaxMirrorRot.M22 * matPostMaxMirrorRot.M22 + matPostMaxMirrorRot.M23 * matPostMaxMirrorRot.M23);
				float mag13 = (float)System.Math.Sqrt(matPostMaxMirrorRot.M31 * matPostMaxMirrorRot.M31 + 
					matPostMaxMirrorRot.M32 * matPostMaxMirrorRot.M32 + matPostMaxMirrorRot.M33 * matPostMaxMirrorRot.M33);
				float mag51 = (float)System.Math.Sqrt(frameDest.TransformMatrixPrev.M11 * frameDest.TransformMatrixPrev.M11 + 
					frameDest.TransformMatrixPrev.M12 * frameDest.TransformMatrixPrev.M12 + frameDest.TransformMatrixPrev.M13 * frameDest.TransformMatrixPrev.M13);
				float mag52 = (float)System.Math.Sqrt(frameDest.TransformMatrixPrev.M21 * frameDest.TransformMatrixPrev.M21 + 
					frameDest.TransformMatrixPrev.M22 * frameDest.TransformMatrixPrev.M22 + frameDest.TransformMatrixPrev.M23 * frameDest.TransformMatrixPrev.M23);
				float mag53 = (float)System.Math.Sqrt(frameDest.TransformMatrixPrev.M31 * frameDest.TransformMatrixPrev.M31 + 
					frameDest.TransformMatrixPrev.M32 * frameDest.TransformMatrixPrev.M32 + frameDest.TransformMatrixPrev.M33 * frameDest.TransformMatrixPrev.M33);
				
				// Replaces the destination matrix's rotation components.
				matSourceBack.M11 = matPostMaxMirrorRot.M11 * mag51 / mag11;
				matSourceBack.M12 = matPostMaxMirrorRot.M12 * mag51 / mag11;
				matSourceBack.M13 = matPostMaxMirrorRot.M13 * mag51 / mag11;
				matSourceBack.M21 = matPostMaxMirrorRot.M21 * mag52 / mag12;
				matSourceBack.M22 = matPostMaxMirrorRot.M22 * mag52 / mag12;
				matSourceBack.M23 = matPostMaxMirrorRot.M23 * mag52 / mag12;
				matSourceBack.M31 = matPostMaxMirrorRot.M31 * mag53 / mag13;
				matSourceBack.M32 = matPostMaxMirrorRot.M32 * mag53 / mag13;
				matSourceBack.M33 = matPostMaxMirrorRot.M33 * mag53 / mag13;
			}

			// Replaces the destination matrix's translation components.
			Vector3 vAnchorMirrorPosSwapped = 
				frameSource.designPurposeProperies.symmetricMirroringProperties.mirrorPosition;

			// If parent frame exits, set up its relative transformation, 
			// else the mirroring axis matrix is relative to world current coordinate system.
			if(frameDest.parentFrame != null)
			{
				vAnchorMirrorPosSwapped.TransformCoordinate(
					centerMatrix * Matrix.Invert(frameDest.parentFrame.combinedMatToChildren));
				// The translation is divided by the parent's scale, since the parent's combined
				// matrix applies that scale to it again.
				matSourceBack.M41 = vAnchorMirrorPosSwapped.X / frameDest.parentFrame.vScale.X;
				matSourceBack.M42 = vAnchorMirrorPosSwapped.Y / frameDest.parentFrame.vScale.Y;
				matSourceBack.M43 = vAnchorMirrorPosSwapped.Z / frameDest.parentFrame.vScale.Z;
			}
			else
			{
				vAnchorMirrorPosSwapped.TransformCoordinate(
					centerMatrix * Matrix.Invert(frameDest.character.Matrix));
				matSourceBack.M41 = vAnchorMirrorPosSwapped.X;
				matSourceBack.M42 = vAnchorMirrorPosSwapped.Y;
				matSourceBack.M43 = vAnchorMirrorPosSwapped.Z;
			}

			// Replaces the final result in the destination frame.
			frameDest.TransformMatrixPrev = matSourceBack;

			// Swaps the scaling vector if indicated.
			if(swapScale)
				frameDest.vScale = frameSource.designPurposeProperies.symmetricMirroringProperties.mirrorScale;
		}

		/// <summary>
		/// Swaps mirror matrix of a center frame and all of its  descendents.
		/// </summary>
		/// <param name="frameDest">Destination frame to be swapped its matrix.</param>
		/// <param name="frameSource1">First source frame to be used as reference to swap its matrix.</param>
		/// <param name="centerMatrix">Pair bone frame's symmetric center matrix.</param>
		/// <param name="isCenterMatrixRightHanded">Flag to indicate if the specified center matrix is right handed.</param>
		private static void SwapMirrorMatrixForCenterBones(FrameDerived frameDest,
			FrameDerived frameSource1, Matrix centerMatrix, bool isCenterMatrixRightHanded)
		{
			Matrix matFinal = frameDest.designPurposeProperies.symmetricMirroringProperties.mirroredMatrix * centerMatrix;
			matFinal = FrameDerived.GetFrameTransformMatrixPrevByKnownItsAndParentCombinedTransformation(frameDest, matFinal, frameDest.parentFrame != null ? frameDest.parentFrame.CombinedTransformationMatrix : Matrix.Identity);
			frameDest.TransformMatrixPrev = matFinal;
		}

		/// <summary>
		/// Restores the current world transformation matrix to original position for all descendent frames.
		/// </summary>
		/// <param name="frame">The starting frame to be processed.</param>
		public static void RestoreToOriginalPosition(FrameDerived frame)
		{
			// Restores the reference pose and resets scale to one for this frame, its siblings and
			// all their descendants.
			frame.TransformMatrixPrev = frame.TransformationMatrix;
			frame.vScale = new Vector3(1, 1, 1);
			if(frame.FrameSibling != null)
				RestoreToOriginalPosition((FrameDerived)frame.FrameSibling);
			if(frame.FrameFirstChild != null)
				RestoreToOriginalPosition((FrameDerived)frame.FrameFirstChild);
		}


		/// <summary>
		/// Computes the object radius from the hierarchy of frames.
		/// </summary>
		/// <returns>The computed object radius in virtual coordinate system</returns>
		public static float ComputeObjectRadiusFromHierarchy(Character character)
		{
			float objectRadius = 0.0f;
			// Matrices are updated first so the combined matrices hold current world positions.
			character.UpdateFrameMatrices();
			Vector3 objCenter = character.Position;
			ComputeObjectRadiusFromHierarchy(character.frameRoot, objCenter, ref objectRadius);
			return objectRadius;
		}

		/// <summary>
		/// Computes the object radius from the hierarchy of frames.
		/// </summary>
		/// <param name="frame">The starting frame</param>
		/// <param name="objCenter">The center as calculated</param>
		/// <param name="radius">The computed object radius in virtual coordinate system</param>
		private static void ComputeObjectRadiusFromHierarchy(FrameDerived frame, 
			Vector3 objCenter, ref float radius)
		{
			// Determine the distance between current frame and the object center and update accordingly.
			Matrix combinedMat = frame.CombinedTransformationMatrix;
			// Only bone origins are measured, so the radius is the greatest distance from the
			// character's position to any bone origin, not to mesh vertices.
			Vector3 vectorDistance = new Vector3(combinedMat.M41, combinedMat.M42, combinedMat.M43) - 
				objCenter;
			float distance = vectorDistance.Length();
			if(radius < distance)
				radius = distance;

			// Recursively process its first child and first sibling.
			if(frame.FrameFirstChild != null)
				ComputeObjectRadiusFromHierarchy((FrameDerived)frame.FrameFirstChild, objCenter, ref radius);
			if(frame.FrameSibling != null)
				ComputeObjectRadiusFromHierarchy((FrameDerived)frame.FrameSibling, objCenter, ref radius);
		}

		/// <summary>
		/// Dynamically adds a new frame as root frame for the given character. Also updates the frame properties.
		/// </summary>
		/// <param name="character">Character to add root frame.</param>
		public static void AddNewRootFrame(Character character)
		{
			// Create a frame for holding root transformation.
			FrameDerived frameRoot = new FrameDerived();
			frameRoot.character = character;
			frameRoot.Name = Character.FrameRootDefaultName;
			frameRoot.isBoneFrame = true;
			frameRoot.hasMesh = false;
			frameRoot.hasSkin = false;
			frameRoot.vScale = new Vector3(1, 1, 1);
			frameRoot.freshScale = 1;
			frameRoot.freshScaleLength = 1;
			frameRoot.freshThicknessStatic = character.frameRoot.freshThicknessStatic;
			// The old root is renamed when it carries the default root name, so the two frames do
			// not share it.
			if(character.frameRoot.Name == Character.FrameRootDefaultName)
				character.frameRoot.Name = "Bone_Second";
			Matrix frameRootMat = Matrix.Identity;
			// These three rows rotate the new root a quarter turn about Y: the old X axis maps to
			// minus Z and the old Z axis maps to X.
			frameRootMat.M11 = 0;
			frameRootMat.M12 = 0;
			frameRootMat.M13 = -1;
			frameRootMat.M21 = 0;
			frameRootMat.M22 = 1;
			frameRootMat.M23 = 0;
			frameRootMat.M31 = 1;
			frameRootMat.M32 = 0;
			frameRootMat.M33 = 0;
			frameRoot.TransformationMatrix = frameRootMat;
			frameRoot.TransformMatrixPrev = frameRoot.TransformationMatrix;

			// Create a frame contain body skeleton for non-blank character.
			FrameDerived frameBody = character.frameRoot.Clone(character);
			if(character.frameRoot.MeshContainer != null)
			{
				frameBody.MeshContainer = (MeshContainerDerived)((MeshContainerDerived)
					character.frameRoot.MeshContainer).Clone(character);
				((MeshContainerDerived)frameBody.MeshContainer).character.frameRoot = frameBody;
				MeshContainerDerived previousMeshContainer = 
					(MeshContainerDerived)frameBody.MeshContainer;

				for(MeshContainerDerived oldMeshContainer =
						((MeshContainerDerived)character.frameRoot.MeshContainer).NextMeshContainder();
					oldMeshContainer != null;
					oldMeshContainer = oldMeshContainer.NextMeshContainder())
				{
					// Each following mesh container is cloned in turn and chained behind the
					// previous one, keeping the original order.
					previousMeshContainer.nextMeshContainer = oldMeshContainer.Clone(character);
					previousMeshContainer.nextMeshContainer.character.frameRoot = 
						character.frameRoot;
					previousMeshContainer = previousMeshContainer.nextMeshContainer;
				}
			}
			
			// The old root keeps its own transform, followed by the inverse of the new root's
			// rotation, so its combined matrix is the same as before the root was added.
			frameBody.TransformationMatrix = character.frameRoot.TransformationMatrix * Matrix.Invert(frameRoot.TransformationMatrix);
			frameBody.TransformMatrixPrev = character.frameRoot.TransformMatrixPrev * Matrix.Invert(frameRoot.TransformationMatrix);

			// Chain up to the skeleton hierarchy.
			Frame.AppendChild(frameRoot, frameBody);
			frameBody.parentFrame = frameRoot;
			character.frameRoot = frameRoot;
			// The frame lists are reset to just the two roots; bones below the old root are not
			// listed here.
			character.allFrames = new FrameDerived[2];
			character.allBoneFrames = new FrameDerived[2];
			character.allFrames[0] = frameRoot;
			character.allFrames[1] = frameBody;
			character.allBoneFrames[0] = frameRoot;
			character.allBoneFrames[1] = frameBody;
		}

		/// <summary>
		/// Builds the bones of the new character as clones of the old ones, rearranged so the given
		/// bone becomes the root while world placement stays the same.
		/// </summary>
		private static void Reroot(Character oldCharacter, Character newCharacter, FrameDerived tobeRootFrame)
		{
			// Create new bone frames for the new character.
			ArrayList allNewFrames = new ArrayList();
			foreach (FrameDerived frame in oldCharacter.allFrames)
			{
				FrameDerived newFrame = frame.Clone(newCharacter);
				allNewFrames.Add(newFrame);
				if(frame == tobeRootFrame)
					newCharacter.frameRoot = newFrame;
			}

			// From new root bone frame, recursively reverse the relationship with its parents.
			ArrayList ancestorFramesList = new ArrayList();
			// The loop stops at the old root, so every ancestor of the new root, including the old
			// root, ends up in the list used to skip them below.
			for(FrameDerived oldFrame = tobeRootFrame; oldFrame.parentFrame != null; oldFrame = oldFrame.parentFrame)
			{
				ancestorFramesList.Add(oldFrame.parentFrame);
				FrameDerived newMyFrame = null;
				foreach(FrameDerived newFrame in allNewFrames)
				{
					// Old and new bones are matched only by name, so bone names are expected to be
					// unique; with duplicates the first match wins.
					if(newFrame.Name == oldFrame.Name)
					{
						newMyFrame = newFrame;
						break;
					}
				}
				FrameDerived newParentFrame = null;
				FrameDerived oldParentFrame = oldFrame.parentFrame;
				foreach(FrameDerived newFrame in allNewFrames)
				{
					if(newFrame.Name == oldParentFrame.Name)
					{
						newParentFrame = newFrame;
						break;
					}
				}
				// Walking up from the new root, each old parent becomes the child of the bone that
				// used to be its child; this reverses the chain one link per step.
				newParentFrame.parentFrame = newMyFrame;
				Frame.AppendChild(newMyFrame, newParentFrame);
			}

			// Process all remaining un-related bone frames.
			foreach(FrameDerived oldFrame in oldCharacter.allFrames)
			{
				if(oldFrame == tobeRootFrame)
					continue;
				bool bFound = false;
				foreach(FrameDerived oldFrame2 in ancestorFramesList)
				{
					if(oldFrame2 == oldFrame)
					{
						bFound = true;
						break;
					}
				}
				if(bFound)
					continue;
				foreach(FrameDerived newFrame in allNewFrames)
				{
					if(newFrame.Name == oldFrame.Name)
					{
						FrameDerived oldParentFrame = oldFrame.parentFrame;
						foreach(FrameDerived newFrame2 in allNewFrames)
						{
							if(newFrame2.Name == oldParentFrame.Name)
							{
								newFrame.parentFrame = newFrame2;
								Frame.AppendChild(newFrame2, newFrame);
								break;
							}
						}
						break;
					}
				}
			}

			// Recalculate the transformation matrices.
			foreach(FrameDerived newFrame in allNewFrames)
			{
				Matrix combinedOldFrame = Matrix.Identity;
				foreach(FrameDerived oldFrame in oldCharacter.allFrames)
				{
					if(oldFrame.Name == newFrame.Name)
					{
						combinedOldFrame = oldFrame.CombinedTransformationMatrix;
						break;
					}
				}
				// The root has no parent, so its matrix is taken from its own old world matrix
				// instead.
				if(newFrame != newCharacter.frameRoot)
				{
					Matrix combinedOldFrameParent = Matrix.Identity;
					foreach(FrameDerived oldFrame in oldCharacter.allFrames)
					{
						if(oldFrame.Name == newFrame.parentFrame.Name)
						{
							combinedOldFrameParent = oldFrame.CombinedTransformationMatrix;
							break;
						}
					}
					// Each non-root bone's local matrix is solved from its old world matrix and
					// its new parent's old world matrix, so every bone keeps its old world
					// placement while the parent links are reversed.
					newFrame.TransformationMatrix = FrameDerived.GetFrameTransformMatrixPrevByKnownItsAndParentCombinedTransformation(newFrame, combinedOldFrame, combinedOldFrameParent);
					newFrame.TransformMatrixPrev = newFrame.TransformationMatrix;
				}
				else
				{
					// Use the current transformation matrix as the current reference matrix.
					newFrame.TransformationMatrix = Matrix.Invert(Matrix.Scaling(newFrame.vScale)) * combinedOldFrame * Matrix.Invert(oldCharacter.Matrix);
					newFrame.TransformMatrixPrev = newFrame.TransformationMatrix;
				}
			}
		}
	}
}
