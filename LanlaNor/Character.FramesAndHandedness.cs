/*
 * Static helpers on the partial Character class: they edit the frame hierarchy and convert
 * skeletons and meshes between right- and left-handed coordinate conventions. Adding a frame
 * records the request on the source character and returns a clone that carries the new frame.
 * Renaming updates skin bone names across the whole tree and rebuilds the name lookup table.
 * Per-device resources are found by a device's position in the static devices list and are
 * released when that device is disposed. The left-handed conversion runs three tree walks in a
 * fixed order, sharing one list of frames being flipped: local matrices first, then bone offsets
 * and mesh vertices, then the matrices are reapplied.
 */
using System;
using System.Drawing;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using System.Runtime.CompilerServices;

namespace LanlaNor
{
  public partial class Character : BasicVisibleObject
  {
    /// <summary>
    /// The frame is not inserted here directly. The parent name and a unique child name are stored
    /// on the source character, and the child is then looked up in the clone. The new frame and all
    /// three outputs therefore belong to the clone, and callers must switch to
    /// newRootFrameCharacter to see the added frame.
    /// </summary>
    public static void AddChildFrame(Character character, FrameDerived parentFrame, string childFrameName, out Character newRootFrameCharacter, out FrameDerived newRootFrame, out FrameDerived addedFrame)
    {
      // Names are gathered from every existing frame so that GetUniqueName can pick a child name
      // that collides with none of them; the adjusted name is used for the rest of the method.
      ArrayList names = new ArrayList();
      foreach(FrameDerived frame in character.allFrames)
      {
        names.Add(frame.Name);
      }

      childFrameName = My3DUtil.GetUniqueName(names, childFrameName);

      // Both fields must be set before Clone, because the clone is built from the character while
      // these fields hold the insertion request.
      character.insertingFrameParentName = parentFrame.Name;
      character.insertingFrameName = childFrameName;

      //重新构造Character
      Character newCharacter = character.Clone();
      // These three mode flags are copied by hand after cloning, so the new character stays in the
      // same design, modify and modeling state as the old one.
      newCharacter.IsInDesignMode = character.IsInDesignMode;
      newCharacter.isInModifying = character.isInModifying;
      newCharacter.isInModeling = character.isInModeling;

      //重置父Bone和子Bone      
      FrameDerived parent = newCharacter.GetFrame(parentFrame.Name);
      // The parent is fetched from the clone, not the original, so its swing-spin style flag is
      // set on the frame that will actually be used: the flag is on only for virtual bone frames.
      parent.designPurposeProperies.isBoneInSwingSpinStyleSeting = parent.isVirtualBoneFrame;

      FrameDerived child = newCharacter.GetFrame(childFrameName);
      // The child starts at the tip of the parent bone, offset along the parent's local X axis by
      // the original parent's bone length. For example, boneLengthLocal 2.5 gives a translation of
      // (2.5, 0, 0). The previous matrix is set equal so that later code reading
      // TransformMatrixPrev sees the same placement.
      child.TransformationMatrix = Matrix.Translation(1.0f * parentFrame.designPurposeProperies.boneLengthLocal, 0, 0);
      child.TransformMatrixPrev = child.TransformationMatrix;
      child.freshScale = parent.freshScale;
      // The child inherits virtual-bone status from the parent, and isBoneFrame is always its
      // complement. A child of a virtual bone is therefore virtual and not a real bone.
      child.isVirtualBoneFrame = parentFrame.isVirtualBoneFrame;
      child.isBoneFrame = !child.isVirtualBoneFrame;
      child.designPurposeProperies.isBoneInSwingSpinStyleSeting = child.isVirtualBoneFrame;

      newRootFrameCharacter = newCharacter;
      newRootFrame = newCharacter.frameRoot;
      addedFrame = child;
    }
    
        
    /// <summary>
    /// This is only designed for animation methods need frames names not repeated.
    /// </summary>
    /// <returns>returns true if any names repeated, otherwise returns false.</returns>
    public static bool IsFramesNameRepeated(Character character)
    {
      // Returns false for null and for any character that is not a StandardCharacter, whatever its
      // names are. Otherwise every pair of distinct frames is compared by name. For frames A, B, A
      // the result is true; break only leaves the inner loop, but the flag stays set.
      bool isFramesNameRepeated = false;

      if (character != null && (character is StandardCharacter))
      {
        foreach (FrameDerived frame in character.allFrames)
        {
          foreach (FrameDerived frame1 in character.allFrames)
          {
            if (frame1 != frame)
            {
              if (frame1.Name == frame.Name)
              {
                isFramesNameRepeated = true;
                break;
              }
            }
          }
        }
      }

      return isFramesNameRepeated;
    }
    

    /// <summary>
    /// Nothing happens when either argument is null or the name is unchanged. If either cached
    /// collection is missing, the frame array is rebuilt first, because the lookup table below is
    /// regenerated from allFrames.
    /// </summary>
    public static void RenameFrame(Character character, FrameDerived frame, string newName)
    {
      if (character != null && frame != null)
      {
        if (character.allFrames == null || character.allFrameHashtable == null)
        {
          character.allFrames = Character.GetAllFramesArray(character);
        }
        
        string oldName = frame.Name;
        if (oldName != newName)
        {
          // The frame is renamed before the skin update, and the old name is passed on, so that
          // skin bone entries can be matched by the name they still hold.
          frame.Name = newName;
          Character.UpdateMeshAfterFrameRenamedCascade(character.frameRoot, oldName, newName, false);

          // The lookup table is rebuilt from scratch rather than patched, so the old key
          // disappears. Frames with a null name are stored under the empty string, and when two
          // frames share a name the later one in allFrames wins.
          character.allFrameHashtable = new Hashtable();
          foreach (FrameDerived f in character.allFrames)
          {
            string key = f.Name;
            if (f.Name == null)
            {
              key = string.Empty;
            }

            character.allFrameHashtable[key] = f;
          }
        }
      }
    }



    /// <summary>
    /// Walks the whole tree from the given frame: mesh containers first, then the first child's
    /// subtree, then the sibling chain. In each skin, only the first bone entry with the old name
    /// is renamed, because of the break.
    /// </summary>
    private static void UpdateMeshAfterFrameRenamedCascade(Frame frame, string oldFrameName, string newFrameName, bool found)
    {
      if (found)
      {
        return;
      }

      for (Microsoft.DirectX.Direct3D.MeshContainer mesh = frame.MeshContainer; mesh != null; mesh = mesh.NextContainer)
      {
        if (mesh.SkinInformation != null)
        {
          int boneCount = mesh.SkinInformation.NumberBones;
          for (int boneIndex = 0; boneIndex < boneCount; boneIndex++)
          {
            if (oldFrameName == mesh.SkinInformation.GetBoneName(boneIndex))
            {
              mesh.SkinInformation.SetBoneName(boneIndex, newFrameName);
              break;
            }
          }
        }
      }
      
      if (frame.FrameFirstChild != null)
      {
        UpdateMeshAfterFrameRenamedCascade(frame.FrameFirstChild, oldFrameName, newFrameName, found);
      }

      if (frame.FrameSibling != null)
      {
        UpdateMeshAfterFrameRenamedCascade(frame.FrameSibling, oldFrameName, newFrameName, found);
      }
    }

    /// <summary>
    /// Delegates to the graphic window, which shifts the point by a factor of 1.0 in view space.
    /// The result depends entirely on GetViewShiftedPos.
    /// </summary>
    public static Vector3 AdvancePointInView(Character character, Vector3 v)
    {
      return character.graphicWindow.GetViewShiftedPos(1.0f, v);
    }

    #region 最详截平面穿透计算。因Camera在角色还原中朝向和角度改变。用该方法计算不行。
    /// <summary>
    /// Pulls a point toward the eye so that it draws in front of nearby geometry. With an
    /// orthographic view, the point moves back along the view direction by one 40000th of the
    /// far-minus-near depth range (held in nearPlane): a range of 4000 gives a shift of 0.1.
    /// </summary>
    public static Vector3 AdvancePointInView_Obselete(Character character, Vector3 v)
    {
      Vector3 vDir = character.graphicWindow.vEyeLookAtPt - character.graphicWindow.vEyePt;
      vDir.Normalize();
 
      if (character.graphicWindow.orthographicView)
      {
        float nearPlane = character.graphicWindow.farViewPlanePos - character.graphicWindow.nearViewPlanePos;
        float normalDepth = nearPlane / 40000.0f;
        return v - vDir * normalDepth;
      }

      AbstractGraphicWindow window = character.graphicWindow;
      // vShift is the eye-to-point vector, and vT is its unit direction. Only the dot product with
      // the view direction measures depth, so points off the view axis get their depth along that
      // axis.
      Vector3 vShift = v - window.vEyePt;
      Vector3 vT = vShift;
      vT.Normalize();
      //check if v is in the view(depth)
      float vRadius = Vector3.Dot(vDir, vShift) - window.nearViewPlanePos;
      // The shift grows linearly from refR at the near plane to the object radius R at the far
      // plane, and is then divided by the cosine between the view axis and vT. For R = 1 and a
      // range of 100, refR = 0.16; at depth 50 the shift is 0.58 when on axis. Points outside the
      // range are returned unchanged.
      float totalRadius = window.farViewPlanePos - window.nearViewPlanePos;
      if (vRadius > 0 && vRadius < totalRadius)
      {//in view
        //radius normalize:
        float refR = 16 * character.ObjectRadius / totalRadius;
        float R = character.ObjectRadius;
        float normalRadius = refR + (R - refR) * vRadius / totalRadius;
        float normalDepth = Vector3.Dot(vT, vDir);
        if (normalDepth > 0)
        {
          normalRadius = normalRadius / normalDepth;
          v -= normalRadius * vT;
        }
      }

      return v;
    }
    #endregion


    /// <summary>
    /// Both material getters return one of two shared static materials, chosen only by whether the
    /// character is selected for animation design.
    /// </summary>
    public static Microsoft.DirectX.Direct3D.Material GetGrayMaterial(Character character)
    {
      if (character.isSelectedForAnimationDesign)
      {
        return Character.grayMaterialSelected;
      }
      else
        return Character.grayMaterialUnselected;
    }

    public static Microsoft.DirectX.Direct3D.Material GetTransparentMaterial(Character character)
    {
      if (character.isSelectedForAnimationDesign)
      {
        return Character.transParentMaterialSelected;
      }
      else
        return Character.transparentMaterialUnselected;
    }


    /// <summary>
    /// A linear search by reference through the static devices list, returning -1 when the device
    /// is not registered. The returned position is also the slot used in the per-device object
    /// lists, so those lists must follow the same order.
    /// </summary>
    private static int GetDeviceIndex(Device device)
    {
      for (int i = 0; i < devices.Count; i++)
      {
        if ((Device)devices[i] == device)
        {
          return i;
        }
      }

      return -1;
    }
    /// <summary>
    /// Returns null in three cases: the device is not registered, the index is past the end of the
    /// list, or the slot is empty.
    /// </summary>
    private static object GetStaticDeviceObject(ArrayList objects, Device device)
    {
      int index = GetDeviceIndex(device);
      if (index > -1 &&
        index < objects.Count)
      {
        if (objects[index] != null)
        {
          return objects[index];
        }
      }

      return null;
    }

    /// <summary>
    /// Builds only the static model glow effect for the device, the same call that
    /// BuildModelDeviceEffect makes.
    /// </summary>
    public static void BuildExtraDeviceEffect(Device device)
    {
      staticModelGlowEffectContainer.BuildEffect(device);
    }

    /// <summary>
    /// Fills six static vertex arrays, one unit circle per axis, each drawn in black for the normal
    /// state and in red for the nailed state. The circle for X lies in the YZ plane, the circle for
    /// Y in the ZX plane, and the circle for Z in the XY plane.
    /// </summary>
    public static void SetDesignStaticProperties(Device device)
    {
      //axises
      for (int i = 0; i < 3; i++)
      {
        CustomVertex.PositionColored[] vs = null;
        CustomVertex.PositionColored[] vs2 = null;
        switch (i)
        {
          case 0:
            Character.boneJointVertsX = new CustomVertex.PositionColored[Character.numBoneJointVerts];
            Character.boneJointVertsNailedX = new CustomVertex.PositionColored[Character.numBoneJointVerts];
            vs = Character.boneJointVertsX;
            vs2 = Character.boneJointVertsNailedX;
            break;
          case 1:
            Character.boneJointVertsY = new CustomVertex.PositionColored[Character.numBoneJointVerts];
            Character.boneJointVertsNailedY = new CustomVertex.PositionColored[Character.numBoneJointVerts];
            vs = Character.boneJointVertsY;
            vs2 = Character.boneJointVertsNailedY;
            break;
          case 2:
            Character.boneJointVertsZ = new CustomVertex.PositionColored[Character.numBoneJointVerts];
            Character.boneJointVertsNailedZ = new CustomVertex.PositionColored[Character.numBoneJointVerts];
            vs = Character.boneJointVertsZ;
            vs2 = Character.boneJointVertsNailedZ;
            break;
        }

        for (int j = 0; j < Character.numBoneJointVerts; j++)
        {//vertexIndex
          // Dividing by n minus 1 makes the last vertex land at 2π, on top of the first, which
          // closes the loop. With 5 vertices the angles are 0, π/2, π, 3π/2 and 2π.
          // numBoneJointVerts must be at least 2.
          float delta = 2 * (float)Math.PI / (Character.numBoneJointVerts - 1f);
          float angle = j * delta;
          Vector3 pos = Vector3.Empty;
          switch (i)
          {
            case 0:
              pos = new Vector3(0, (float)Math.Cos(angle), (float)Math.Sin(angle));
              break;
            case 1:
              pos = new Vector3((float)Math.Sin(angle), 0, (float)Math.Cos(angle));
              break;
            case 2:
              pos = new Vector3((float)Math.Cos(angle), (float)Math.Sin(angle), 0);
              break;
          }
          vs[j].SetPosition(pos);
          vs[j].Color = System.Drawing.Color.Black.ToArgb();
          vs2[j].SetPosition(pos);
          vs2[j].Color = System.Drawing.Color.Red.ToArgb();
        }//for j, all verts on an axis
      }
    }


    /// <summary>
    /// The index is looked up before any removal. Every container releases its resources for this
    /// device even when the device is not in the list. Removing the entry shifts the positions of
    /// all devices after it.
    /// </summary>
    private static void device_Disposing(object sender, System.EventArgs e)
    {
      Device device = (Device)sender;
      
      int index = GetDeviceIndex(device);
      
      blendedSkinGlowEffectContainer.DeleteEffect(device);
      staticSkinGlowEffectContainer.DeleteEffect(device);
      staticModelGlowEffectContainer.DeleteEffect(device);
      
      shadowEffectContainer.DeleteEffect(device);
      shadowVertexBufferContainer.DeleteBuffer(device);

      generalLineContainer.DeleteLine(device);

      if (index != -1)
      {
        devices.RemoveAt(index);
      }
    }

    /// <summary>
    /// The palette size is read as an integer parameter from the blended skin effect built for this
    /// device, so that effect must already exist.
    /// </summary>
    public static int GetMaxPaletteEntries(Device device)
    {
      return (int)blendedSkinGlowEffectContainer.GetEffect(device).GetValueInteger("MATRIX_PALETTE_SIZE");
    }

    /// <summary>
    /// The returned handle refers to the effect's "t1" entry, for the same device as the returned
    /// effect.
    /// </summary>
    public static void GetModelEffect(Device deviceIn, out Effect effect, out EffectHandle effectHandle)
    {
      effect = staticModelGlowEffectContainer.GetEffect(deviceIn);
      effectHandle = staticModelGlowEffectContainer.GetEffectHandle("t1", deviceIn);
    }

    public static void BuildModelDeviceEffect(Device deviceIn)
    {
      staticModelGlowEffectContainer.BuildEffect(deviceIn);
    }
    /// <summary>
    /// Collects containers in pre-order: this frame's own containers, then the sibling chain, then
    /// the first child's subtree. The caller must pass a non-null list, because a list created here
    /// is not returned.
    /// </summary>
    public static void GetAllTexturedMeshContainers(ArrayList meshContainers, FrameDerived frame)
    {
      if (meshContainers == null)
        meshContainers = new ArrayList();

      for (MeshContainerDerived meshContainer =
        (MeshContainerDerived)frame.MeshContainer;
        meshContainer != null;
        meshContainer = meshContainer.NextMeshContainder())
      {
        // Only containers whose mesh format has a nonzero texture count are collected. Every container is
        // cast to MeshContainerDerived, as are the frames below.
        if ((meshContainer.MeshData.Mesh.VertexFormat & VertexFormats.TextureCountMask) != 0)
        {
          meshContainers.Add(meshContainer);
        }
      }


      if (frame.FrameSibling != null)
      {
        Character.GetAllTexturedMeshContainers(
          meshContainers, (FrameDerived)frame.FrameSibling);
      }
      if (frame.FrameFirstChild != null)
      {
        Character.GetAllTexturedMeshContainers(
          meshContainers, (FrameDerived)frame.FrameFirstChild);
      }

    }

    /// <summary>
    /// The combined matrices are refreshed first, because handedness is judged from them rather
    /// than from the local matrices.
    /// </summary>
    public static void ConvertSkeletonToLeftHandedMatrix(Character character)
    {
      character.UpdateFrameMatrices();

      //固定到右手系的判定：如果固定局部矩阵，接下去如果再执行类似改变矩阵的操作，就不再是右手系了。
      //这里是固定到右手系后执行左手转换操作，那么重判定isRightHanded应也会被破坏。
      //为了改变后的结果能够符合要求，这之后修改矩阵就不允许了。具体解决办法见代码。
      foreach (FrameDerived frame in character.allFrames)
      {
        // Every frame is flagged before any matrix changes, because the second loop reads the
        // parent's flag and must see the state before conversion.
        frame.isRightHanded = !My3DUtil.IsMatrixLeftHanded(frame.CombinedTransformationMatrix);
      }

      // Negating row 3 mirrors the frame's own Z axis, and negating column 3 mirrors Z in the
      // parent's space. When both apply, M33 is negated twice and keeps its sign. For example, a
      // right-handed frame under a right-handed parent ends with M31, M32, M13, M23 and M43
      // negated and M33 unchanged.
      foreach (FrameDerived frame in character.allFrames)
      {
        Matrix localMat = frame.TransformMatrixPrev;
        if (frame.isRightHanded)
        {
          localMat.M31 = -localMat.M31;
          localMat.M32 = -localMat.M32;
          localMat.M33 = -localMat.M33;
        }
        if (frame.parentFrame != null && frame.parentFrame.isRightHanded)
        {
          localMat.M13 = -localMat.M13;
          localMat.M23 = -localMat.M23;
          localMat.M33 = -localMat.M33;
          localMat.M43 = -localMat.M43;
        }
        frame.TransformMatrixPrev = localMat;
        frame.TransformationMatrix = frame.TransformMatrixPrev;
      }
      // The recomputed combined matrices reflect the flipped local matrices only after this second
      // update.
      character.UpdateFrameMatrices();
    }

    /// <summary>
    /// Called by RHS model loading.
    /// </summary>
    public static void ConvertSkeletonToRightHandedMatrix(Character character, Matrix convertMat)
    {
      // This mirrors the left-handed conversion with the tests inverted: rows and columns are
      // flipped for frames, or parents, judged left-handed. The handedness flags are recomputed
      // from fresh combined matrices before any change.
      character.UpdateFrameMatrices();

      //同左手系情况，固定成右手系并确定之后，剩余修改不能破坏右手系。

      foreach (FrameDerived frame in character.allFrames)
      {
        frame.isRightHanded = !My3DUtil.IsMatrixLeftHanded(frame.CombinedTransformationMatrix);
      }

      foreach (FrameDerived frame in character.allFrames)
      {
        Matrix localMat = frame.TransformMatrixPrev;
        if (!frame.isRightHanded)
        {
          localMat.M31 = -localMat.M31;
          localMat.M32 = -localMat.M32;
          localMat.M33 = -localMat.M33;
        }
        if (frame.parentFrame != null && !frame.parentFrame.isRightHanded)
        {
          localMat.M13 = -localMat.M13;
          localMat.M23 = -localMat.M23;
          localMat.M33 = -localMat.M33;
          localMat.M43 = -localMat.M43;
        }
        frame.TransformMatrixPrev = localMat;
        frame.TransformationMatrix = frame.TransformMatrixPrev;
      }
      character.UpdateFrameMatrices();

      //对于针对IK来的Skel，乘单位旋转。使得模型复合到Skel之内。
      Matrix invertMat = Matrix.Invert(convertMat);
      // Each combined matrix is post-multiplied by the inverse of convertMat, which removes that
      // conversion from the world placement of every frame.
      foreach (FrameDerived frame in character.allFrames)
      {
        frame.CombinedTransformationMatrix
          = frame.CombinedTransformationMatrix * invertMat;
      }

      //下述改变并不不影响frameRootMatNotChanged
      //并没有再次转列主向的必要。
      foreach (FrameDerived frame in character.allFrames)
      {
        // Only root frames, those without a parent, get the adjusted combined matrix written back
        // into their local and previous matrices.
        if (frame.parentFrame == null)
        {
          frame.TransformationMatrix = frame.transformPrev
            = frame.CombinedTransformationMatrix;
        }
      }
    }


    /// <summary>
    /// Frame matrices are first rebuilt from the skin data. The three passes must then run in this
    /// order: the first fills arFramesConverting, the second uses it to choose which meshes to
    /// flip, and the third reapplies the final local matrices. Unlike the skeleton conversion, this
    /// reuses the existing isRightHanded flags.
    /// </summary>
    public static void ConvertToLeftHandedMatrix(Character character)
    {
      Character.SetFrameMatrixFromSkinInfo(character);

      ArrayList arFramesConverting = new ArrayList();

      //step 1:
      //handle all frames' local matrix. Not include offset matrix and mesh.
      CalculateLeftHandedMatrixForFrameCascade(
        character.frameRoot, arFramesConverting);

      //step 2:
      //handle all offset matrix and mesh.
      //assert combine matrix is OK.
      SetOffSetMatrixAndMeshForLeftHandConversionCascade(
        character.frameRoot, arFramesConverting);

      //step 3:
      //reset all local matrix into left hand mat.
      //The last step is for visual test results.
      SetFrameToLeftHandedMatrixCascade(
        character.frameRoot, arFramesConverting);
    }

    /// <summary>
    /// A linear reference search through the list, so each cascade pass costs time proportional to
    /// the square of the frame count.
    /// </summary>
    private static bool IsFrameConvertingToLeftHandedMatrix(
      FrameDerived frame, ArrayList arFramesConverting)
    {
      foreach (FrameDerived handledFrame in arFramesConverting)
      {
        if (handledFrame == frame)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A parent is always reached before its children, which come through FrameFirstChild after the
    /// parent's own step. Siblings come first but share the same, already processed, parent. This
    /// is why the parent's membership in the list is settled before a child checks it.
    /// </summary>
    private static void CalculateLeftHandedMatrixForFrameCascade(
      FrameDerived frame, ArrayList arFramesConverting)
    {
      //	handle all frames' local matrix.
      Matrix localMat = frame.TransformMatrixPrev;
      if (frame.isRightHanded)
      {
        frame.isRightHanded = false;
        arFramesConverting.Add(frame);

        localMat.M31 = -localMat.M31;
        localMat.M32 = -localMat.M32;
        localMat.M33 = -localMat.M33;
      }
      if (frame.parentFrame != null &&
        Character.IsFrameConvertingToLeftHandedMatrix(frame.parentFrame, arFramesConverting))
      {
        localMat.M13 = -localMat.M13;
        localMat.M23 = -localMat.M23;
        localMat.M33 = -localMat.M33;
        localMat.M43 = -localMat.M43;
      }
      // The flipped matrix is stored in both the previous and the current transform. Later steps
      // read TransformMatrixPrev, so both must agree.
      frame.TransformMatrixPrev = localMat;
      frame.TransformationMatrix = frame.TransformMatrixPrev;

      if (frame.FrameSibling != null)
      {
        Character.CalculateLeftHandedMatrixForFrameCascade(
          (FrameDerived)frame.FrameSibling, arFramesConverting);
      }
      if (frame.FrameFirstChild != null)
      {
        Character.CalculateLeftHandedMatrixForFrameCascade(
          (FrameDerived)frame.FrameFirstChild, arFramesConverting);
      }
    }

    private static void SetOffSetMatrixAndMeshForLeftHandConversionCascade(
      FrameDerived frame, ArrayList arFramesConverting)
    {
      for (MeshContainerDerived mesh = (MeshContainerDerived)frame.MeshContainer;
        mesh != null; mesh = mesh.NextMeshContainder())
      {
        Character.SetOffSetMatrixAndMeshForLeftHandConversion(
          mesh, frame, arFramesConverting);
      }

      if (frame.FrameSibling != null)
      {
        Character.SetOffSetMatrixAndMeshForLeftHandConversionCascade(
          (FrameDerived)frame.FrameSibling, arFramesConverting);
      }
      if (frame.FrameFirstChild != null)
      {
        Character.SetOffSetMatrixAndMeshForLeftHandConversionCascade(
          (FrameDerived)frame.FrameFirstChild, arFramesConverting);
      }
    }

    /// <summary>
    /// For each bone i, the offset becomes this frame's original combine-to-root matrix times the
    /// inverse of the bone frame's original combine-to-root matrix. The offsets and the frames are
    /// treated as parallel arrays, so GetFrames must return at least as many entries as there are
    /// offsets.
    /// </summary>
    private static void SetOffSetMatrixAndMeshForLeftHandConversion(
      MeshContainerDerived mesh, FrameDerived frame, ArrayList arFramesConverting)
    {
      if (mesh.SkinInformation != null)
      {
        Matrix mat1 = FrameDerived.GetFrameCombineToRootMatrixOriginal(frame);
        Matrix[] offsetMatOriginalCombines = (Matrix[])mesh.GetOffsetMatrices();
        FrameDerived[] framesEffecting = mesh.GetFrames();
        if (offsetMatOriginalCombines != null && offsetMatOriginalCombines.Length > 0)
        {
          Matrix mat3;
          for (int i = 0; i < offsetMatOriginalCombines.Length; i++)
          {
            FrameDerived frameEffecting = framesEffecting[i];
            Matrix matOffset = FrameDerived.GetFrameCombineToRootMatrixOriginal(frameEffecting);
            Matrix mat2 = Matrix.Invert(matOffset);
            mat3 = mat1 * mat2;
            mesh.SkinInformation.SetBoneOffsetMatrix(i, mat3);
          }
        }
      }

      //It my last action. 
      if (Character.IsFrameConvertingToLeftHandedMatrix(
        frame, arFramesConverting))
      {
        // Vertices are flipped only after the offsets have been computed, and only when this
        // frame's own handedness was flipped in the first pass.
        SetMeshVertexToLeftHanded(mesh);
      }
    }

    /// <summary>
    /// Negates Z of each position, and of each normal where present, but only for the vertex
    /// formats matched exactly here. Texture coordinates and colors are left unchanged. Any other
    /// format is skipped without locking the buffer, and mustUnLock makes sure only a buffer that
    /// was actually locked gets unlocked.
    /// </summary>
    private static void SetMeshVertexToLeftHanded(MeshContainerDerived mesh)
    {
      //handle all meshes.
      Mesh mesh1 = mesh.MeshData.Mesh;
      if (mesh1 == null)
      {
        return;
      }
      mesh1 = mesh.MeshData.Mesh;
      
      Mesh tmpMesh = mesh1;
      
      bool mustUnLock = false;

      if (tmpMesh.VertexFormat == VertexFormats.Position)
      {
        CustomVertex.PositionOnly[] vs = (CustomVertex.PositionOnly[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionOnly), LockFlags.Discard, new int[1]{tmpMesh.NumberVertices});

        for (int i = 0; i < vs.Length; i++)
        {
          Vector3 v = vs[i].GetPosition();
          v.Z = -v.Z;
          vs[i].SetPosition(v);
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == (VertexFormats.Position |
        VertexFormats.Normal))
      {
        CustomVertex.PositionNormal[] vs = (CustomVertex.PositionNormal[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionNormal), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices }); 

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
          //FLIP NORMAL.
          {
            Vector3 v = vs[i].GetNormal();
            v.Z = -v.Z;
            vs[i].SetNormal(v);
          }
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == (VertexFormats.Position |
        VertexFormats.Normal | VertexFormats.Diffuse))
      {
        CustomVertex.PositionNormalColored[] vs = (CustomVertex.PositionNormalColored[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionNormalColored), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices });

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
          //FLIP NORMAL.
          {
            Vector3 v = vs[i].GetNormal();
            v.Z = -v.Z;
            vs[i].SetNormal(v);
          }
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == (VertexFormats.Position |
        VertexFormats.Normal | VertexFormats.Texture1))
      {
        CustomVertex.PositionNormalTextured[] vs = (CustomVertex.PositionNormalTextured[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionNormalTextured), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices });

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
          //FLIP NORMAL.
          {
            Vector3 v = vs[i].GetNormal();
            v.Z = -v.Z;
            vs[i].SetNormal(v);
          }
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == Character.PositionNormalColoredTextured.Format)
      {
        PositionNormalColoredTextured[] vs = (PositionNormalColoredTextured[])
          tmpMesh.VertexBuffer.Lock(0, typeof(PositionNormalColoredTextured), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices });

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
          //FLIP NORMAL.
          {
            Vector3 v = vs[i].GetNormal();
            v.Z = -v.Z;
            vs[i].SetNormal(v);
          }
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == (VertexFormats.Position |
        VertexFormats.Diffuse))
      {
        CustomVertex.PositionColored[] vs = (CustomVertex.PositionColored[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionColored), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices });

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == (VertexFormats.Position |
        VertexFormats.Diffuse | VertexFormats.Texture1))
      {
        CustomVertex.PositionColoredTextured[] vs = (CustomVertex.PositionColoredTextured[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionColoredTextured), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices });

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
        }

        mustUnLock = true;
      }
      else if (tmpMesh.VertexFormat == (VertexFormats.Position |
        VertexFormats.Texture1))
      {
        CustomVertex.PositionTextured[] vs = (CustomVertex.PositionTextured[])
          tmpMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionTextured), LockFlags.Discard, new int[1] { tmpMesh.NumberVertices });

        for (int i = 0; i < vs.Length; i++)
        {
          //FLIP POSITIONS.
          {
            Vector3 v = vs[i].GetPosition();
            v.Z = -v.Z;
            vs[i].SetPosition(v);
          }
        }

        mustUnLock = true;
      }

      if (mustUnLock)
      {
        tmpMesh.VertexBuffer.Unlock();
      }
    }

    /// <summary>
    /// Every frame, converted or not, has TransformMatrixPrev copied back into its current
    /// transform. Frames in the list are marked left-handed again.
    /// </summary>
    private static void SetFrameToLeftHandedMatrixCascade(
      FrameDerived frame, ArrayList arFramesConverting)
    {
      if (IsFrameConvertingToLeftHandedMatrix(frame, arFramesConverting))
      {
        frame.isRightHanded = false;
      }

      frame.TransformationMatrix = frame.TransformMatrixPrev;

      if (frame.FrameSibling != null)
      {
        Character.SetFrameToLeftHandedMatrixCascade(
          (FrameDerived)frame.FrameSibling, arFramesConverting);
      }
      if (frame.FrameFirstChild != null)
      {
        Character.SetFrameToLeftHandedMatrixCascade(
          (FrameDerived)frame.FrameFirstChild, arFramesConverting);
      }
    }

    /// <summary>
    /// Called by LHS converting.
    /// </summary>
    public static bool SetFrameMatrixFromSkinInfo(Character character)
    {
      // Every frame's swing pivot is cleared during the recalculation and afterwards replaced by a
      // new identity ReferenceMatrix, so any earlier pivot is lost. The return value is true when
      // the skin data differed and the frame matrices were rebuilt from the combine-to-root
      // matrices.
      bool theSame = true;
      foreach (FrameDerived frame in character.allFrames)
      {
        frame.swingPivotMat = null;
      }
      Character.CalculateFrameCombineToRootFromSkinInfo(character.frameRoot, ref theSame);
      if (!theSame)
      {
        Character.SetFrameMatrixFromCombineToRootMat(character.frameRoot);
      }
      foreach (FrameDerived frame in character.allFrames)
      {
        frame.swingPivotMat = new ReferenceMatrix(Matrix.Identity);
      }
      return !theSame;
    }


    /// <summary>
    /// A single theSame flag, passed by reference, is shared across the whole walk. Each mesh
    /// container is handed to the overload that takes a MeshContainerDerived, then the first
    /// child's subtree and the sibling chain are visited.
    /// </summary>
    private static void CalculateFrameCombineToRootFromSkinInfo(
      FrameDerived frame, ref bool theSame)
    {
      for (MeshContainer mesh = frame.MeshContainer; mesh != null; mesh = mesh.NextContainer)
      {
        Character.CalculateFrameCombineToRootFromSkinInfo((MeshContainerDerived)mesh, ref theSame);
      }
      if (frame.FrameFirstChild != null)
      {
        Character.CalculateFrameCombineToRootFromSkinInfo((FrameDerived)frame.FrameFirstChild, ref theSame);
      }
      if (frame.FrameSibling != null)
      {
        Character.CalculateFrameCombineToRootFromSkinInfo((FrameDerived)frame.FrameSibling, ref theSame);
      }
    }
  }
}
