/*
 * Positions a character on a sampled ground height field, computes the offsets used to blow its
 * meshes apart, and handles spinning, releasing and drawing the character. The binding methods
 * measure each frame's pivot height above `graphicWindow.GroundHeightField` minus the frame's
 * `FreshThickness`. They then either move `Position` or change the root frame's
 * `TransformMatrixPrev` / `baseMatrix`, depending on `maintainBaseMatixOnBinding` and
 * `notMaintainBaseMatixOnBindingAtAll`. Two- and three-point binding first drop one frame onto the
 * ground and then swing the body about a pivot so that the next frame reaches the ground too. The
 * explosion methods store random spin values on each mesh container when initializing and reuse
 * them on later calls. Rendering saves the device states, draws in one or two culling passes and
 * restores them, and the reset, update and dispose walks recurse through the frame tree by sibling
 * and first child.
 */
namespace LanlaNor
{
	using System;
	using System.Collections;
	using Microsoft.DirectX;
	using Microsoft.DirectX.Direct3D;

  public partial class Character : BasicVisibleObject
  {
    #region instance methods and properties                                                                                                             

    #region render normal methods & properties

    #region Explode

    /// <summary>
    /// Builds the explosion transform for one mesh container and stores it on that container.
    /// Skinned containers get one matrix per bone combination; the others get a single
    /// `explodeMatrice`. When `explosionSize` is zero and this is not an initializing call, only
    /// the size is stored and the earlier time, swirl flag and matrices stay as they were.
    /// </summary>
    private void SetMeshExplodeMatricesFinal(bool initializing, MeshContainerDerived meshContainer, FrameDerived frame, float explosionSize, float explosionGravity, float downTime, float explosionTime, bool isSwirling)
    {
      // A container without mesh data gets nothing, not even the new explosion size.
      if ( meshContainer.MeshData.Mesh == null )
      {
        return;
      }

      meshContainer.explosionSize = explosionSize;

      if (explosionSize != 0 || initializing)
      {
        meshContainer.explosionTime = explosionTime;
        meshContainer.isSwirling = isSwirling;
        // Both checks must pass for the per-bone path; a skinned mesh with invalid skin info falls
        // through to the single-matrix path below.
        if (meshContainer.SkinInformation != null && meshContainer.IsSkinInfoValid)
        {
          SetSkinMeshExplodeMatrices(initializing, meshContainer, explosionSize, explosionGravity, downTime, isSwirling);
        }
        else
        {
          if (initializing)
          {
            // The spin speed lies in [0, 20) and is multiplied by `explosionTime` to give the
            // rotation angle. For example, speed 10 at time 0.5 gives 5 radians.
            meshContainer.explodeSpinSpeed = (float)random.NextDouble()*20;
            // Each component lies in [-0.5, 0.5), so the direction can point into any octant once
            // it is normalized.
            float x = (float)random.NextDouble()-0.5f;
            float y = (float)random.NextDouble()-0.5f;
            float z = (float)random.NextDouble()-0.5f;
            Vector3 dirVector = new Vector3(x, y, z);
            if ( dirVector != Vector3.Empty )
            {
              dirVector.Normalize();
            }
            else
            {
              // A zero vector cannot be normalized, so a fixed unit X axis is used instead.
              dirVector = new Vector3(1,0,0);
            }
            meshContainer.explodeSpinDir = dirVector;

            x = (float)random.NextDouble()-0.5f;
            y = (float)random.NextDouble()-0.5f;
            z = (float)random.NextDouble()-0.5f;
            dirVector = new Vector3(x, y, z);
            if ( dirVector != Vector3.Empty )
            {
              dirVector.Normalize();
            }
            else
            {
              dirVector = new Vector3(1,0,0);
            }
            meshContainer.explodeInfluenceDir = dirVector;
          }

          // influenceCenter
          Matrix meshExplodeCenterMatrix = frame.CombinedTransformationMatrix * Matrix.Invert(Matrix);
          // The translation row of the frame's combined transform times the inverse of the
          // character `Matrix` is the frame's position in the character's own space. The swirl
          // rotates about this point.
          Vector3 influenceCenter = new Vector3(meshExplodeCenterMatrix.M41, meshExplodeCenterMatrix.M42, meshExplodeCenterMatrix.M43);

          // Taken relative to the root frame instead, this gives the part's offset from the body's
          // root.
          Matrix boxExplodeCenterMatrix = frame.CombinedTransformationMatrix * Matrix.Invert(frameRoot.CombinedTransformationMatrix);
          Vector3 boxExplodeCenter = new Vector3(boxExplodeCenterMatrix.M41, boxExplodeCenterMatrix.M42, boxExplodeCenterMatrix.M43);
          // `TransformNormal` ignores translation, so only the root's previous rotation and scale
          // act on the offset.
          Vector3 boxMoveDir = Vector3.TransformNormal(boxExplodeCenter, frameRoot.TransformMatrixPrev);
          // Only a part lying more than a tenth of `objectRadius` from the root is pushed straight
          // away from it; nearer parts keep their random direction. For example, radius 2 gives a
          // threshold of 0.2.
          if ( boxMoveDir.Length() > objectRadius/10 )
          {
            meshContainer.explodeInfluenceDir = boxMoveDir;
            meshContainer.explodeInfluenceDir.Normalize();
          }

          // A negative size passes the check above but builds no matrix here, so the stored
          // `explodeMatrice` is left unchanged.
          if ( explosionSize > 0 )
          {
            // explodeMatrice
            Matrix explodeMatrice = Matrix.Translation(explosionSize*meshContainer.explodeInfluenceDir);
            if (isSwirling)
            {
              // With row vectors the leftmost matrix acts first. The part is moved to the origin,
              // turned about its spin axis by time times speed, moved back, and then pushed
              // outward.
              explodeMatrice = Matrix.Translation(-influenceCenter) * Matrix.RotationAxis(meshContainer.explodeSpinDir, meshContainer.explosionTime*meshContainer.explodeSpinSpeed) * Matrix.Translation(influenceCenter) * explodeMatrice;
            }
            if (explosionGravity > 0)
            {
              Vector3 down = new Vector3(0, -1, 0);
              // Transforming world down by the inverse of the character `Matrix` gives the
              // matching direction in the character's space. A local move of k along it ends up
              // exactly k units down in world space.
              Vector3 downDirecction = Vector3.TransformNormal(down, Matrix.Invert(Matrix));
              // The drop distance grows linearly with the fall time: gravity 2 and downTime 1.5
              // move the part 3 units down.
              Matrix lowestPosition = explodeMatrice * Matrix.Translation(explosionGravity*downTime*downDirecction);
              // Transforming the origin through the part's matrix and then the character `Matrix`
              // gives the part's world position after the drop.
              Vector3 lowestPoint = Vector3.TransformCoordinate(Vector3.Empty, lowestPosition * Matrix);
              PhisicalPoint lowestPointIntegrity = graphicWindow.GroundHeightField(lowestPoint.X, lowestPoint.Y, lowestPoint.Z);
              // If the part would end up below ground level, it is moved back along down by its
              // gap to the ground, which is negative, so it is lifted onto the surface.
              if ( lowestPoint.Y - lowestPointIntegrity.height < 0 )
              {
                // For example, a point at Y 3 over ground at height 5 gives a gap of -2. Moving -2
                // along the down direction raises it 2 units, at the same X and Z where the ground
                // was sampled.
                lowestPosition *= Matrix.Translation((lowestPoint.Y - lowestPointIntegrity.height)*downDirecction);
              }

              meshContainer.explodeMatrice = lowestPosition;
            }
            else
            {
              meshContainer.explodeMatrice = explodeMatrice;
            }
          }
        }
      }
    }

    /// <summary>
    /// Per-bone counterpart of the single-mesh explosion. The arrays are created, sized to the
    /// bone-combination count, and filled with random spin data only when initializing. Later calls
    /// reuse them and recompute each bone's center, outward direction and matrix. Unlike the
    /// single-mesh path, the outward direction here always points from the character origin toward
    /// the bone's center rather than in a random direction.
    /// </summary>
    private void SetSkinMeshExplodeMatrices(bool initializing, MeshContainerDerived meshContainer, float explosionSize, float explosionGravity, float downTime, bool isSwirling)
    {
      BoneCombination[] bones = meshContainer.GetBones();
      bool newInitialize = false;
      if ( initializing )
      {
        meshContainer.explodeMatrices        = new Matrix[bones.Length];
        meshContainer.explodeInfluenceCenters  = new Vector3[bones.Length];
        meshContainer.explodeInfluenceDirs      = new Vector3[bones.Length];
        meshContainer.explodeSpinDirs          = new Vector3[bones.Length];
        meshContainer.explodeSpinSpeeds        = new float[bones.Length];
        newInitialize                  = true;
      }

      FrameDerived[] frames = meshContainer.GetFrames();

      for ( int iBone = 0; iBone < bones.Length; ++iBone )
      {
        if ( newInitialize )
        {
          meshContainer.explodeSpinSpeeds[iBone] = (float)random.NextDouble()*20;
          float x = (float)random.NextDouble()-0.5f;
          float y = (float)random.NextDouble()-0.5f;
          float z = (float)random.NextDouble()-0.5f;
          Vector3 dirVector = new Vector3(x, y, z);
          if ( dirVector != Vector3.Empty )
          {
            dirVector.Normalize();
          }
          else
          {
            dirVector = new Vector3(1,0,0);
          }
          meshContainer.explodeSpinDirs[iBone] = dirVector;
        }

        // center
        ArrayList fromFrameToWorldMatrices = new ArrayList();

        // With indexed skinning each bone combination uses a palette of `NumberPaletteEntries`
        // slots; otherwise it uses `NumberInfluences` slots. A `BoneId` of -1 marks an empty slot,
        // which is skipped.
        if ( usingIndexedSkining )
        {
          for ( int x = 0; x < meshContainer.NumberPaletteEntries; x++ ) 
          {
            int iMatrixIndex = bones[iBone].BoneId[x];
            if ( iMatrixIndex != -1 )
            {
              Matrix fromFrameToWorldMatrice = frames[iMatrixIndex].CombinedTransformationMatrix;
              // Multiplying by the inverse of `Matrix` expresses the bone frame's transform in the
              // character's own space, as in the single-mesh path.
              fromFrameToWorldMatrice *= Matrix.Invert(Matrix);
              fromFrameToWorldMatrices.Add(fromFrameToWorldMatrice);
            }
          }
        }
        else
        {
          for ( int x = 0; x < meshContainer.NumberInfluences; x++ )
          {
            int iMatrixIndex = bones[iBone].BoneId[x];
            if ( iMatrixIndex != -1 )
            {
              Matrix fromFrameToWorldMatrice = frames[iMatrixIndex].CombinedTransformationMatrix;
              fromFrameToWorldMatrice *= Matrix.Invert(Matrix);
              fromFrameToWorldMatrices.Add(fromFrameToWorldMatrice);
            }
          }
        }

        Vector3 averageInfluencePos = Vector3.Empty;
        foreach (Matrix fromFrameToWorldMatrice in fromFrameToWorldMatrices)
        {
          averageInfluencePos += new Vector3(fromFrameToWorldMatrice.M41, fromFrameToWorldMatrice.M42, fromFrameToWorldMatrice.M43);
        }

        // The center is the mean of the bone frames' translations. For example, frames at (0,2,0)
        // and (0,4,0) give (0,3,0).
        meshContainer.explodeInfluenceCenters[iBone] = averageInfluencePos * (1.0f/fromFrameToWorldMatrices.Count);

        // This plain translation to the center remains the bone's matrix whenever `explosionSize`
        // is not positive.
        meshContainer.explodeMatrices[iBone] = Matrix.Translation(meshContainer.explodeInfluenceCenters[iBone]);

        // dir
        meshContainer.explodeInfluenceDirs[iBone] = meshContainer.explodeInfluenceCenters[iBone];
        // The outward direction is the unit vector from the character origin to the bone's center.
        meshContainer.explodeInfluenceDirs[iBone].Normalize();

        // matrice
        if ( explosionSize > 0 )
        {
          // explodeMatrice
          Matrix explodeMatrice = Matrix.Translation(explosionSize*meshContainer.explodeInfluenceDirs[iBone]);
          if (isSwirling)
          {
            // Same order as the single-mesh swirl: about the bone's own center and spin axis, then
            // the outward push.
            explodeMatrice = Matrix.Translation(-meshContainer.explodeInfluenceCenters[iBone]) * Matrix.RotationAxis(meshContainer.explodeSpinDirs[iBone], meshContainer.explosionTime*meshContainer.explodeSpinSpeeds[iBone]) * Matrix.Translation(meshContainer.explodeInfluenceCenters[iBone]) * explodeMatrice;
          }
          // Gravity and the ground lift work exactly as in the single-mesh path, but per bone.
          if (explosionGravity > 0)
          {
            Vector3 down = new Vector3(0, -1, 0);
            Vector3 downDirecction = Vector3.TransformNormal(down, Matrix.Invert(Matrix));
            Matrix lowestPosition = explodeMatrice * Matrix.Translation(explosionGravity*downTime*downDirecction);
            Vector3 lowestPoint = Vector3.TransformCoordinate(Vector3.Empty, lowestPosition * Matrix);
            PhisicalPoint lowestPointIntegrity = graphicWindow.GroundHeightField(lowestPoint.X, lowestPoint.Y, lowestPoint.Z);
            if ( lowestPoint.Y - lowestPointIntegrity.height < 0 )
            {
              lowestPosition *= Matrix.Translation((lowestPoint.Y - lowestPointIntegrity.height)*downDirecction);
            }
            meshContainer.explodeMatrices[iBone] = lowestPosition;
          }
          else
          {
            meshContainer.explodeMatrices[iBone] = explodeMatrice;
          }
        }
      }
    }

    #endregion Explode

    #region: events
    protected virtual void RestoreDeviceObjects(System.Object sender, EventArgs e)
    {
    }
    #endregion: events

    #region: special binding methods
    public virtual void SetRootFrameMatrixOnInitialStart(bool setPositionFrameDirToo)
    {
    }

    /// <summary>
    /// Finds the lowest bone frame before `Position` is moved, places the character at `vPos`, and
    /// drops that frame onto the ground. The flag is forced to true for the call so that binding
    /// always moves `Position`, and its old value is restored afterwards.
    /// </summary>
    public virtual void SetOnGroundPosition(Vector3 vPos)
    {
      FrameDerived lowestFrame = GetLowestFrame(allBoneFrames, null);

      Position = vPos;

      bool thisMaintainBaseMatixOnBindingAtAll = this.notMaintainBaseMatixOnBindingAtAll;
      this.notMaintainBaseMatixOnBindingAtAll = true;
      BindOneFrameToGround(lowestFrame);
      this.notMaintainBaseMatixOnBindingAtAll = thisMaintainBaseMatixOnBindingAtAll;
    }

    /// <summary>
    /// Moves the body by the smallest gap among the frames. A gap of 0.3 lowers it by 0.3, while a
    /// negative gap raises it.
    /// </summary>
    private void InitializePositionByOnePoint(FrameDerived[] frames)
    {
      float gapHeight;
      FrameDerived gapFrame;
      GetGroundTouchPoint(frames, 0, out gapFrame, out gapHeight);
      Position = Position + new Vector3(0, -gapHeight, 0);
    }

    /// <summary>
    /// Each array must hold at least one frame, because element 0 is read before the lowest frame
    /// of that group is chosen. The three chosen frames are then bound with the three-point method.
    /// </summary>
    private void initializePositionByThreePoints(FrameDerived[] frames1, FrameDerived[] frames2, FrameDerived[] frames3)
    {
      float gapHeight;

      FrameDerived frame1 = frames1[0];
      GetGroundTouchPoint(frames1, 0, out frame1, out gapHeight);

      FrameDerived frame2 = frames2[0];
      GetGroundTouchPoint(frames2, 0, out frame2, out gapHeight);

      FrameDerived frame3 = frames3[0];
      GetGroundTouchPoint(frames3, 0, out frame3, out gapHeight);

      BindThreeFramesToGround(frame1, frame2, frame3);
    }

    /// <summary>
    /// Drops the body so the frame's pivot sits at ground height plus its thickness. For example, a
    /// gap of 0.5 lowers it by 0.5 and a gap of -0.2 raises it by 0.2.
    /// </summary>
    private void BindOneFrameToGround(FrameDerived frame)
    {
      float gapHeight = GetFramePivotPtToGroundHeight(frame);

      if ( maintainBaseMatixOnBinding && !notMaintainBaseMatixOnBindingAtAll )
      {
        // The world offset (0, -gap, 0) is turned into the character's own space so that the
        // root's translation moves the body straight down in the world. `Position` is then
        // assigned to itself, which runs its setter again with the same value.
        Vector3 gapHeightOwnSpace = Vector3.TransformNormal(new Vector3(0, -gapHeight, 0), Matrix.Invert(Matrix));
        frameRoot.TransformMatrixPrev = frameRoot.TransformMatrixPrev * Matrix.Translation(gapHeightOwnSpace);
        Position = Position;
      }
      else
      {
        Position -= new Vector3(0, gapHeight, 0);
      }
    }

    /// <summary>
    /// Swings the whole body about an axis through `pivotPt` so that the frame's pivot reaches the
    /// ground tangent plane at that frame's X and Z. A local basis is built: the unit vector from
    /// the pivot to the frame, the spin axis, and a third vector perpendicular to both. The method
    /// returns without change when the frame sits on the pivot, when no horizontal axis exists, or
    /// when the plane is out of reach.
    /// </summary>
    private void WindOneFrameToGround(Vector3 pivotPt, Vector3 spinDir, bool spinDirExisting, FrameDerived frame, bool threeBinding)
    {
      Vector3 MapPoint = frame.pivotPos;
      Vector3 preVsMapPoint = MapPoint - pivotPt;
      float vsMapPointLength = preVsMapPoint.Length();
      if ( vsMapPointLength != 0 )
      {
        preVsMapPoint.Normalize();
      }
      else
      {
        return;
      }

      Vector3 vsMapPoint = Vector3.Empty;
      Vector3 spinAxis = Vector3.Empty;
      // The three-point caller passes an axis perpendicular to the pivot-to-frame line, because
      // the pivot is the foot of that perpendicular. The cross product of these two perpendicular
      // unit vectors is therefore already of unit length.
      if (spinDirExisting)
      {
        spinAxis = spinDir;
        vsMapPoint = Vector3.Cross(spinAxis, preVsMapPoint);
      }
      else
      {
        // Without a given axis, a horizontal one perpendicular to the pivot-to-frame line is used.
        // It is zero when that line is vertical, so nothing is done then.
        spinAxis = Vector3.Cross(preVsMapPoint, new Vector3(0, 1, 0));
        if ( spinAxis != Vector3.Empty )
        {
          spinAxis.Normalize();
          vsMapPoint = Vector3.Cross(spinAxis, preVsMapPoint);
          vsMapPoint.Normalize();
        }
        else
        {
          return;
        }
      }

      PhisicalPoint PhisicalPoint = graphicWindow.GroundHeightField(frame.pivotPos.X, frame.pivotPos.Y, frame.pivotPos.Z);
      // The target is the ground height plus the frame's thickness at the frame's own X and Z, and
      // `faceN` is the ground normal there.
      Vector3 LandPoint = new Vector3(frame.pivotPos.X, PhisicalPoint.height + frame.FreshThickness, frame.pivotPos.Z);
      Vector3 faceN = PhisicalPoint.normal;

      if ( (LandPoint != MapPoint) )
      {
        // As the body turns, the frame traces a circle of radius `vsMapPointLength` in the plane
        // of `preVsMapPoint` and `vsMapPoint`. These two values are the normal components of that
        // circle's axes, and `facePointOutSideSpinAxis` is the distance of the ground plane from
        // `pivotPt` along the normal.
        float mapPointOutSideSelfZ = (preVsMapPoint.X*faceN.X + preVsMapPoint.Y*faceN.Y + preVsMapPoint.Z*faceN.Z)*vsMapPointLength;
        float mapPointOutSideSelfX = (vsMapPoint.X*faceN.X + vsMapPoint.Y*faceN.Y + vsMapPoint.Z*faceN.Z)*vsMapPointLength;
        float facePointOutSideSpinAxis = (LandPoint.X-pivotPt.X)*faceN.X + (LandPoint.Y-pivotPt.Y)*faceN.Y + (LandPoint.Z-pivotPt.Z)*faceN.Z; // the signle value verse the spin axis which transfer around pivotPt

        if ( mapPointOutSideSelfZ != 0 || mapPointOutSideSelfX != 0 )
        {
          // normolize
          float proportion = (float)Math.Sqrt(mapPointOutSideSelfZ*mapPointOutSideSelfZ+mapPointOutSideSelfX*mapPointOutSideSelfX);
          // Dividing by the circle's reach along the normal makes the three values comparable. For
          // example, Z 0.6 and X 0.8 give a proportion of 1, and a plane value of 0.5 then gives
          // `Asin` = 0.5236.
          mapPointOutSideSelfZ /= proportion;
          mapPointOutSideSelfX /= proportion;
          facePointOutSideSpinAxis /= proportion;

          // After dividing by the in-plane length, Asin needs a value between -1 and 1. A value
          // outside that range means the ground cannot be reached by swinging, so the body is
          // left as it is.
          if ( facePointOutSideSpinAxis <= 1 && facePointOutSideSpinAxis >= -1 )
          {
            float LVmapPointAngle = My3DUtil.GetPositionAngleByTwoAxisValues(mapPointOutSideSelfX, mapPointOutSideSelfZ);
            float angleToUP = (float)Math.Asin(facePointOutSideSpinAxis);
            // `Asin` has two solutions in a full turn, θ and π − θ. The one needing the smaller
            // absolute spin is chosen, so the body turns as little as possible.
            float angleToLOW = (float)Math.PI - angleToUP;
            float spinAngleToUp = My3DUtil.ClampAngle(angleToUP - LVmapPointAngle);
            float spinAngleToLow = My3DUtil.ClampAngle(angleToLOW - LVmapPointAngle);
            float spinAngle;
            if ( Math.Abs(spinAngleToUp) < Math.Abs(spinAngleToLow) )
            {
              spinAngle = spinAngleToUp;
            }
            else
            {
              spinAngle = spinAngleToLow;
            }
            // The rows hold the local basis, with X toward the frame, Y the perpendicular vector
            // and Z the spin axis, and the origin at `pivotPt`. Inverting this matrix, rotating
            // about Z and applying it again spins the body about `spinAxis` through the pivot.
            Matrix backupMatrix = Matrix.Translation(pivotPt);
            backupMatrix.M11 = preVsMapPoint.X;
            backupMatrix.M12 = preVsMapPoint.Y;
            backupMatrix.M13 = preVsMapPoint.Z;
            backupMatrix.M21 = vsMapPoint.X;
            backupMatrix.M22 = vsMapPoint.Y;
            backupMatrix.M23 = vsMapPoint.Z;
            backupMatrix.M31 = spinAxis.X;
            backupMatrix.M32 = spinAxis.Y;
            backupMatrix.M33 = spinAxis.Z;
            // In the base-matrix-keeping mode the rotation is applied to the root's combined
            // transform and stored relative to `Matrix`; otherwise `baseMatrix` itself is rotated.
            if ( maintainBaseMatixOnBinding && !notMaintainBaseMatixOnBindingAtAll )
            {
              Matrix finalResult = frameRoot.CombinedTransformationMatrix * Matrix.Invert(backupMatrix) * Matrix.RotationZ(spinAngle) * backupMatrix;
              frameRoot.TransformMatrixPrev = finalResult * Matrix.Invert(Matrix);
            }
            else
            {
              Matrix finalResult = this.baseMatrix * Matrix.Invert(backupMatrix) * Matrix.RotationZ(spinAngle) * backupMatrix;
              this.baseMatrix = finalResult;
            }

            // Runs after the new rotation is stored and before any caller reads frame pivots
            // again.
            UpdateFrameMatrices();
          }
        }
      }
    }

    /// <summary>
    /// The order matters: the first frame must already touch the ground, because it becomes the
    /// pivot that the second frame swings about.
    /// </summary>
    private void BindTwoFramesToGround(FrameDerived frame1, FrameDerived frame2)
    {
      BindOneFrameToGround(frame1);

      WindOneFrameToGround(frame1.pivotPos, Vector3.Empty, false, frame2, false);
    }

    /// <summary>
    /// After the two-point binding, the body is rotated about the line from frame1 to frame2 so
    /// that the default position frame's second direction lines up with world up as far as that
    /// axis allows.
    /// </summary>
    private void BindTwoFramesToGroundAndStraightUp(FrameDerived frame1, FrameDerived frame2)
    {
      // after binding the body to ground
      BindTwoFramesToGround(frame1, frame2);

      // wind the body up to 90 degree exceptionally line frame1-frame2 after binding
      Vector3 staightupDirection = Vector3.TransformNormal(defaultPositionFrameDirectionSecond, defaultPositionFrame.CombinedTransformationMatrix);
      Vector3 bindingDirection = frame2.pivotPos-frame1.pivotPos;
      if ( bindingDirection != Vector3.Empty )
      {
        Vector3 upDirection = new Vector3(0, 1, 0);
        float angle;
        if (My3DUtil.GetVectorAlignmentAngle(staightupDirection, upDirection, bindingDirection, float.NaN, out angle))
        {
          angle = -angle;
          Matrix invertMatrix = Matrix.Invert(frameRoot.CombinedTransformationMatrix);
          // The rotation is applied to the root's `TransformMatrixPrev`, so the axis and the
          // frame1 pivot are first taken into the root's own space, and the angle's sign is
          // flipped.
          bindingDirection.TransformNormal(invertMatrix);
          Vector3 frame1OwnSpace = Vector3.TransformCoordinate(frame1.pivotPos, invertMatrix);
          frameRoot.TransformMatrixPrev = My3DUtil.GetNewMatrixAfterSpinningArounAnVectorByAnAngleAtOnePoint(bindingDirection, angle, frameRoot.TransformMatrixPrev, frame1OwnSpace);

          UpdateFrameMatrices();
        }
      }
    }

    /// <summary>
    /// Binds two frames, then spins about the line through them with the pivot at the foot of the
    /// perpendicular from frame3. For example, frames at (0,0,0) and (2,0,0) with frame3 at (1,0,3)
    /// give the pivot (1,0,0), so only frame3 moves toward the ground.
    /// </summary>
    private void BindThreeFramesToGround(FrameDerived frame1, FrameDerived frame2, FrameDerived frame3)
    {
      BindTwoFramesToGround(frame1, frame2);

      Vector3 frame1Vector3 = frame1.pivotPos;
      Vector3 frame2Vector3 = frame2.pivotPos;
      Vector3 frame3Vector3 = frame3.pivotPos;

      Vector3 V1V2Vector3 = frame2Vector3 - frame1Vector3;
      V1V2Vector3.Normalize();
      Vector3 V1V3Vector3 = frame3Vector3 - frame1Vector3;
      Vector3 projectedV3Vector3 = frame1Vector3 + V1V2Vector3*Vector3.Dot(V1V3Vector3, V1V2Vector3);
      Vector3 reverseV1V2Vector3 = frame1Vector3 - frame2Vector3;
      if ( reverseV1V2Vector3 != Vector3.Empty )
      {
        reverseV1V2Vector3.Normalize();
        WindOneFrameToGround(projectedV3Vector3, reverseV1V2Vector3, true, frame3, true);
      }
      else
      {
        WindOneFrameToGround(projectedV3Vector3, Vector3.Empty, false, frame3, true);
      }
    }

    /// <summary>
    /// The lowest frame here is judged only by pivot Y minus thickness, with no ground sampling,
    /// before its gap to the ground is closed.
    /// </summary>
    private void BindLowestFrameToGround()
    {
      FrameDerived lowestFrame = GetLowestFrameInFrameTrain(frameRoot);
      BindOneFrameToGround(lowestFrame);
    }

    /// <summary>
    /// First tilts the body so that its up row follows the ground normal under `Position`, then
    /// turns it about that up row to re-aim the forward row. The tilt is skipped when the first row
    /// of `BaseMatrix` is already within 0.0001 of the normal. Both spins pivot at the zero vector.
    /// </summary>
    private void BindToGroundNormal()
    {
      Vector3 faceN = graphicWindow.GroundHeightField(Position.X, Position.Y, Position.Z).normal;

      // restore Up certor
      Vector3 preforwardDirection = new Vector3(BaseMatrix.M11, BaseMatrix.M12, BaseMatrix.M13);
      Vector3 upDirection = new Vector3(BaseMatrix.M31, BaseMatrix.M32, BaseMatrix.M33);
      if ( (float)Math.Abs(1-Vector3.Dot(preforwardDirection, faceN)) > 0.0001f  )
      {
        Vector3 axis = Vector3.Cross(preforwardDirection, faceN);
        Vector3 newFaceN = Vector3.Cross(upDirection, axis);
        float angle = My3DUtil.GetAngleBetweenTwoVectors(upDirection, axis, newFaceN);

        // `SpinBody` rotates `Matrix`, so the axis is moved into the character's own space before
        // it is passed.
        newFaceN.TransformNormal(Matrix.Invert(Matrix));

        SpinBody(newFaceN, angle, Vector3.Empty);
      }

      // fresh look direction
      Vector3 forwardDirection = new Vector3(BaseMatrix.M21, BaseMatrix.M22, BaseMatrix.M23);
      upDirection = new Vector3(BaseMatrix.M31, BaseMatrix.M32, BaseMatrix.M33);
      Vector3 sideDirection = Vector3.Cross(new Vector3(0, 1, 0), upDirection);
      Vector3 normalForwardDirection = Vector3.Cross(upDirection, sideDirection);
      float angle2 = My3DUtil.GetAngleBetweenTwoVectors(forwardDirection, normalForwardDirection, upDirection);

      upDirection.TransformNormal(Matrix.Invert(Matrix));

      SpinBody(upDirection, angle2, Vector3.Empty);
    }
    #endregion: special binding methods

    #region: help methods
    /// <summary>
    /// The result is positive above the ground and negative below it. For example, pivot Y 5,
    /// ground 3 and thickness 0.5 give 1.5.
    /// </summary>
    private float GetFramePivotPtToGroundHeight(FrameDerived frameToCheck)
    {
      float height = frameToCheck.pivotPos.Y - graphicWindow.GroundHeightField(frameToCheck.pivotPos.X, frameToCheck.pivotPos.Y, frameToCheck.pivotPos.Z).height;
      height = height - frameToCheck.FreshThickness;
      return height;
    }

    /// <summary>
    /// Reports the frame with the smallest gap (plus `addHeight`) and returns true when that gap is
    /// at most 0.1. An empty array yields a null frame, `Single.MaxValue` and false.
    /// </summary>
    private bool GetGroundTouchPoint(FrameDerived[] frames, float addHeight, out FrameDerived touchedFrame, out float heighToGround)
    {
      heighToGround = Single.MaxValue;
      touchedFrame = null;
      float height;
      foreach (FrameDerived frame in frames)
      {
        height = GetFramePivotPtToGroundHeight(frame) + addHeight;
        if ( height < heighToGround)
        {
          heighToGround = height;
          touchedFrame = frame;
        }
      }

      if (heighToGround > 0.1f)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the frame with the smallest gap, skipping `frameToExclude`; on a tie the earlier
    /// frame wins. The result is null when no other frame remains.
    /// </summary>
    private FrameDerived GetLowestFrame(FrameDerived[] framesToCheck, FrameDerived frameToExclude)
    {
      float heighToGround = Single.MaxValue;
      FrameDerived touchedFrame = null;
      float height;
      foreach (FrameDerived frame in framesToCheck)
      {
        height = GetFramePivotPtToGroundHeight(frame);
        if ( height < heighToGround && frame != frameToExclude )
        {
          heighToGround = height;
          touchedFrame = frame;
        }
      }

      return touchedFrame;
    }

    /// <summary>
    /// The given frame is the starting candidate even if it is not a bone frame. The recursion
    /// covers its whole subtree but not the frame's own siblings.
    /// </summary>
    private FrameDerived GetLowestFrameInFrameTrain(FrameDerived frame)
    {
      FrameDerived lowestFrame = frame;
      float height = frame.pivotPos.Y-frame.FreshThickness;
      if (frame.FrameFirstChild != null)
      {
        GetLowestFrameInFrameTrain((FrameDerived)frame.FrameFirstChild, ref lowestFrame, ref height);
      }
      return lowestFrame;
    }

    /// <summary>
    /// Visits the frame, then its sibling chain and then its children, keeping the bone frame with
    /// the lowest pivot Y minus thickness. Only bone frames can replace the current candidate.
    /// </summary>
    private void GetLowestFrameInFrameTrain(FrameDerived frame, ref FrameDerived lowestFrame, ref float height)
    {
      if ( frame.isBoneFrame )
      {
        float candidateHeight = frame.pivotPos.Y-frame.FreshThickness;
        if (candidateHeight < height)
        {
          height = candidateHeight;
          lowestFrame = frame;
        }
      }

      if (frame.FrameSibling != null)
      {
        GetLowestFrameInFrameTrain((FrameDerived)frame.FrameSibling, ref lowestFrame, ref height);
      }

      if (frame.FrameFirstChild != null)
      {
        GetLowestFrameInFrameTrain((FrameDerived)frame.FrameFirstChild, ref lowestFrame, ref height);
      }
    }
    #endregion: help methods

    #region: SpinBody
    /// <summary>
    /// Replaces `Matrix` with itself spun by the angle about `vSpin` through `vSpinPivot`.
    /// </summary>
    public void SpinBody(Vector3 vSpin, float spinAngle, Vector3 vSpinPivot)
    {
      Matrix = My3DUtil.GetNewMatrixAfterSpinningArounAnVectorByAnAngleAtOnePoint(vSpin, spinAngle, Matrix, vSpinPivot);
    }
    #endregion: SpinBody

    #region: Turn
    public void Turn(float angle)
    {
      // With row vectors, the rotation placed before `BaseMatrix` acts in the body's own space, so
      // the body turns about its local Y axis.
      BaseMatrix = Matrix.RotationY(angle) * BaseMatrix;
    }
    #endregion: Turn

    #region: depth frame working methods
    /// <summary>
    /// Depth-first walk over every mesh container of the frame, then the frame's siblings, then its
    /// children. Only skinned containers are reset.
    /// </summary>
    protected void ResetMesh(FrameDerived frame)
    {
      for (MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer; meshContainer != null; meshContainer = meshContainer.NextMeshContainder())
      {
        ResetMesh(meshContainer, frame);
      }

      if (frame.FrameSibling != null)
      {
        ResetMesh((FrameDerived)frame.FrameSibling);
      }
      if (frame.FrameFirstChild != null)
      {
        ResetMesh((FrameDerived)frame.FrameFirstChild);
      }
    }

    protected void ResetMesh(MeshContainerDerived mesh, FrameDerived frame)
    {
      if (mesh.SkinInformation != null)
      {
        mesh.ResetMesh();
      }
    }

    /// <summary>
    /// Same walk order as the reset walk; each container updates itself for this character.
    /// </summary>
    protected void UpdateMesh(FrameDerived frame)
    {
      for (MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer; meshContainer != null; meshContainer = meshContainer.NextMeshContainder())
      {
        meshContainer.UpdateMesh(this);
      }

      if (frame.FrameSibling != null)
      {
        UpdateMesh((FrameDerived)frame.FrameSibling);
      }
      if (frame.FrameFirstChild != null)
      {
        UpdateMesh((FrameDerived)frame.FrameFirstChild);
      }
    }
    #endregion: working methods

    #region: dispose
    public bool Disposed
    {
      get
      {
        return this.disposed;
      }
    }

    public virtual void Dispose()
    {
      Dispose(true);
    }

    /// <summary>
    /// A second call returns at once. Child and constraint lists are dropped and any playing sound
    /// buffer is stopped. Frame meshes are released only when `lookForSameCharacter` is false or no
    /// other character of the same generic type is found. Errors during that release are swallowed,
    /// and the character is marked disposed in every case.
    /// </summary>
    public void Dispose(bool lookForSameCharacter)
    {
      if ( disposed )
      {
        return;
      }
      if ( childCharacters != null)
      {
        childCharacters.Clear();
        childCharacters = null;
      }
      if ( stringConstraintCharacters != null)
      {
        stringConstraintCharacters.Clear();
        stringConstraintCharacters = null;
      }

      #region Pronunciation extract
      if (boneAction != null && boneAction.secondaryBuffer != null && !boneAction.secondaryBuffer.Disposed)
      {
        boneAction.secondaryBuffer.Stop();
        boneAction.secondaryBuffer = null;
      }
      #endregion Pronunciation extract

      if ( !lookForSameCharacter || graphicWindow.FindSameGenericTypeCharacter(characterID, meshID, meshPaletteEntriesModifier, this) == null )
      {
        try
        {
          if (frameRoot != null)
          {
            Dispose(frameRoot);
          }
        }
        catch
        {
        }
      }

      disposed = true;
    }

    private void Dispose(FrameDerived frame)
    {
      // Skin-changing characters keep their meshes and textures, though the walk still visits the
      // whole tree.
      if ( !isSkinChangingCharacter )
      {
        for (MeshContainerDerived meshContainer = (MeshContainerDerived)frame.MeshContainer; meshContainer != null; meshContainer = meshContainer.NextMeshContainder())
        {
          if ( meshContainer.MeshData.Mesh != null )
          {
            meshContainer.MeshData.Mesh.Dispose();

            Texture[] textures = meshContainer.GetTextures();
            if (textures != null)
            {
              foreach (Texture texture in textures)
              {
                if ( texture != null )
                {
                  texture.Dispose();
                }
              }
            }
          }
        }
      }

      if (frame.FrameSibling != null)
      {
          Dispose((FrameDerived)frame.FrameSibling);
      }
      if (frame.FrameFirstChild != null)
      {
          Dispose((FrameDerived)frame.FrameFirstChild);
      }
    }

    private void InvalidateDeviceObjects(System.Object sender, EventArgs e)
    {
      // Releases the tree's meshes directly, without checking the disposed flag or looking for
      // other characters of the same type.
      Dispose(frameRoot);
    }
    #endregion: dispose

    #region: update
    public virtual void UpdateEffect(float timeScaleReading)
    {
      if (boneAction != null)
      {
        boneAction.UpdateEffect(timeScaleReading);
      }
    }
    #endregion: update

    #region: render
    public virtual void Render()
    {
      #region to save time
      // Effects and their parameter handles are fetched once and cached for later frames.
      if ( blendedSkinGlowEffect == null )
      {
        blendedSkinGlowEffect = blendedSkinGlowEffectContainer.GetEffect(device);
        blendedSkinGlowEffectHandle0 = blendedSkinGlowEffectContainer.GetEffectHandle("t0", device);
        blendedSkinGlowEffectHandle1 = blendedSkinGlowEffectContainer.GetEffectHandle("t1", device);
        blendedSkinGlowEffectHandle2 = blendedSkinGlowEffectContainer.GetEffectHandle("t2", device);
      }
      if ( staticSkinGlowEffect == null )
      {
        staticSkinGlowEffect = staticSkinGlowEffectContainer.GetEffect(device);
        staticSkinGlowEffectHandle = staticSkinGlowEffectContainer.GetEffectHandle("t", device);
      }
      #endregion to save time

      if (visible)
      {
        if ( currentActionStep == null || (currentActionStep != null && currentActionStep.visible) )
        {
          if ( IsInView )
          {
            SaveRenderStates();
            SetRenderStates();

            // In Direct3D clockwise triangles face forward by default, so culling clockwise first
            // draws back faces before front faces. With transparency this puts the far side behind
            // the near side, and an opaque body is drawn in a single pass.
            if ( FaceCullMode == Cull.None && renderBackFaceFirstInNoneCullMode )
            {
              if ( hasTransparentMaterial || drawInTransparent )
              {
                device.RenderState.CullMode = Cull.Clockwise;
                RenderBegin();

                device.RenderState.CullMode = Cull.CounterClockwise;
                RenderBegin();
              }
              else
              {
                device.RenderState.CullMode = FaceCullMode;
                RenderBegin();
              }
            }
            else if ( FaceCullMode == Cull.None && renderFrontFaceFirstInNoneCullMode )
            {
              // The reverse order: front faces are drawn first and back faces second.
              if ( hasTransparentMaterial || drawInTransparent )
              {
                device.RenderState.CullMode = Cull.CounterClockwise;
                RenderBegin();

                device.RenderState.CullMode = Cull.Clockwise;
                RenderBegin();
              }
              else
              {
                device.RenderState.CullMode = FaceCullMode;
                RenderBegin();
              }
            }
            else
            {
              device.RenderState.CullMode = FaceCullMode;
              RenderBegin();
            }
            // Runs after every drawing branch, so the states saved above are always put back.
            RestoreRenderStates();

          }
        }
      }
    }

    #region: render state adjust
    protected virtual void SaveRenderStates()
    {
      lightStateSave = device.RenderState.Lighting;
      fogStateSave = device.RenderState.FogEnable;
      faceCullingModeSave = device.RenderState.CullMode;
      fillModeSave = device.RenderState.FillMode;
    }

    /// <summary>
    /// Lighting and fill mode follow the character's settings; fog and culling are only saved and
    /// restored here.
    /// </summary>
    protected virtual void SetRenderStates()
    {
      device.RenderState.Lighting = lightingEnabled;
      if ( !drawInWireFrame )
      {
        device.RenderState.FillMode = FillMode.Solid;
      }
      else
      {
        device.RenderState.FillMode = FillMode.WireFrame;
      }
    }

    protected virtual void RestoreRenderStates()
    {
      device.RenderState.Lighting = lightStateSave;
      device.RenderState.FogEnable = fogStateSave;
      device.RenderState.CullMode = faceCullingModeSave;
      device.RenderState.FillMode = fillModeSave;

      // The window's lighting setting is reapplied after the device states are restored.
      graphicWindow.RefreshLightEnable();
    }
    #endregion: render state adjust

    //begin to render
    protected virtual void RenderBegin()
    {
      // Nothing is drawn without a live device. When the skin is visible, exactly one pass runs:
      // solid materials with `false`, or otherwise `true` followed by the bone action's effects.
      if ( device == null || device.Disposed )
      {
        return;
      }

      if ( skinVisible )
      {
        if ( renderSolidMaterials )
        {
          DrawFrame(frameRoot, false);
        }

        if ( !renderSolidMaterials )
        {
          DrawFrame(frameRoot, true);

          if (boneAction != null)
          {
            boneAction.RenderEffect();
          }
        }
      }
    }
    #endregion: render
    #endregion: render normal methods & properties
    #endregion: instance methods and properties

  }
}
