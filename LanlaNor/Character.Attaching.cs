/*
 * Works out which characters are tied together at a given time through bone attach steps, frame
 * focusing and frame attaching, and sets up a two-bone IK chain and IK plane for a frame.
 * AssignFrameConstraintTargets turns the character and frame names stored on frame steps into the
 * object references that the graph code reads. BuildCharacterAttachingInfo turns the steps active
 * at a time into bonds stored on both characters' CharacterAttachingInfo.
 * FindAllAttachingCharacters then walks those bonds breadth-first to gather every connected
 * character. FindIKFrames stores master, slave, fixed and control frames in the target frame's
 * ikInfo, and DefineOriginalIKPlane reads them to build the plane matrix.
 */
namespace LanlaNor {

  using System;
  using System.Windows.Forms;
  using System.Collections;
  using Microsoft.DirectX;

  public partial class Character : BasicVisibleObject {

		/// <summary>
		/// Depth-first walk that adds to characters every character this one depends on, directly
		/// or through others: the frameAttachTo character of each position step, each frame step's
		/// focusing character, and each frame step's attaching target. Every step counts, whatever
		/// its time. The Contains check before each Add removes duplicates and stops the recursion
		/// on cycles, such as A attached to B while B focuses on A. For an animation-blending
		/// character each target is swapped for its animationBlendingCharacter.
		/// </summary>
		private static void FindParentCharacters(Character character, ArrayList characters) {
			if (character.boneAction != null) { 
				foreach (BoneActionStep boneActionStep in character.boneAction.positionAction.steps) {
					if (boneActionStep.frameAttachTo != null) {
						Character attachToCharacter = boneActionStep.frameAttachTo.character;
						if (character.isAnimationBlendingCharacter) {
							attachToCharacter = attachToCharacter.animationBlendingCharacter;
						}
						if (!characters.Contains(attachToCharacter)) {
							characters.Add(attachToCharacter);
							FindParentCharacters(attachToCharacter, characters);
						}
					}
				}
				Character focusingCharacter,attachingCharacter;
				foreach (FrameAction frameAction in character.boneAction.frameActionsHashtable.Values) {
					foreach (FrameActionStep frameActionStep in frameAction.steps) {
						// Reset for each step, so the attaching fallback below only uses a
						// focusing character from this same step.
						focusingCharacter = null;
						if (frameActionStep.focusingFrame != null) {
							focusingCharacter = frameActionStep.focusingFrame.character;
							if (focusingCharacter != null) {
								if (character.isAnimationBlendingCharacter) {
									focusingCharacter = focusingCharacter.animationBlendingCharacter;
								}
								if (!characters.Contains(focusingCharacter)) {
									characters.Add(focusingCharacter);
									FindParentCharacters(focusingCharacter, characters);
								}
							}
						}
						if (frameActionStep.attachingInfo != null) {
							if (frameActionStep.attachingInfo.attachingFrame != null) {
								attachingCharacter = frameActionStep.attachingInfo.attachingFrame.character;
							}
							else if (frameActionStep.attachingInfo.attachingCurveCharacter != null) {
								attachingCharacter = frameActionStep.attachingInfo.attachingCurveCharacter;
							}
							else {
								// With neither an attaching frame nor a curve character, the step
								// attaches to the character it focuses on. If it has no focusing
								// frame that is null, and the step is skipped.
								attachingCharacter = focusingCharacter;
							}
							if (attachingCharacter != null) {
								if (character.isAnimationBlendingCharacter) {
									attachingCharacter = attachingCharacter.animationBlendingCharacter;
								}
								if (!characters.Contains(attachingCharacter)) {
									characters.Add(attachingCharacter);
									FindParentCharacters(attachingCharacter, characters);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Alternates two expansions until nothing new turns up. It goes upward to the parents of
		/// each pending character (or the character itself when it has none), which become roots.
		/// It then goes downward to whatever FindAttachingCharacters lists for those roots within
		/// totalCharacters. A character is queued only if it is not already collected or pending,
		/// so each enters pendingCharacters at most once and the loop ends. The result lists
		/// collected characters in discovery order, starting with character, followed by roots that
		/// were never collected.
		/// </summary>
		public static ArrayList FindAllAttachingCharacters_Obselete(Character character, ArrayList totalCharacters) {
			ArrayList collectedCharacters = new ArrayList();
			ArrayList rootCharacters = new ArrayList();
			ArrayList pendingCharacters = new ArrayList();
			pendingCharacters.Add(character);
			while (pendingCharacters.Count > 0) {
				foreach (Character pendingCharacter in pendingCharacters) {
					collectedCharacters.Add(pendingCharacter);
				}
				ArrayList topCharacters = new ArrayList();
				foreach (Character pendingCharacter in pendingCharacters) {
					ArrayList parentCharacters = new ArrayList();
					FindParentCharacters(pendingCharacter, parentCharacters);
					if (parentCharacters.Count > 0) {
						foreach (Character parentCharacter in parentCharacters) {
							if (!rootCharacters.Contains(parentCharacter) && !topCharacters.Contains(parentCharacter)) {
								topCharacters.Add(parentCharacter);
							}
						}
					}
					else {
						// A character with no parents is its own root, so its children are still
						// searched below.
						topCharacters.Add(pendingCharacter);
					}
				}
				// Cleared before refilling so the next round holds only characters found in this
				// round.
				pendingCharacters.Clear();
				if (topCharacters.Count > 0) {
					foreach (Character topCharacter in topCharacters) {
						rootCharacters.Add(topCharacter);
					}
					foreach (Character topCharacter in topCharacters) {
						ArrayList attachingCharacters = new ArrayList();
						FindAttachingCharacters(topCharacter, totalCharacters, attachingCharacters);
						foreach (Character attachingCharacter in attachingCharacters) {
							if (!collectedCharacters.Contains(attachingCharacter) && !pendingCharacters.Contains(attachingCharacter)) {
								pendingCharacters.Add(attachingCharacter);
							}
						}
					}
				}
			}
			ArrayList resultCharacters = new ArrayList();
			foreach (Character collectedCharacter in collectedCharacters) {
				resultCharacters.Add(collectedCharacter);
			}
			foreach (Character rootCharacter in rootCharacters) {
				if (!collectedCharacters.Contains(rootCharacter)) {
					resultCharacters.Add(rootCharacter);
				}
			}
			return resultCharacters;
		}

		// 由于角色间frame的牵制与attaching的角色子图会互相重叠，并不是一个纯树状结构，比如角色B依赖于A的BoneA，角色A依赖于B的BoneB
		// 这种情形下要找出单纯的children角色树，并非是寻找单个角色-->所有角色，而是在设定attaching一开始建立两个角色的树，并在后续对其他角色建立
		// 树时只生成剩余角色的树，然后再把树与树相互连接起来。比如，面对上述情况，算法应为先由A建立角色树，由于B是A的父角色，角色树会尽可能寻找子角色
		// 所以会吧B也收集进A的子树里, 这样A的角色树即为[A->B], 算法的下一步是找到B->x的角色树，由于树赋予了class内角色的顺序，B的角色树就不会再包括
		// A了，会生成类似B->C的角色树，此时A只是B的父角色，不会也没必要延伸，最后把A的角色树【A->B】与B的角色树【B->C】相互连接，生成最终角色图【A->B->C】
		// attaching情况不能归纳为树状结构，在设置attaching关次的时候，其实是在生成一个图(Graph)。
		// 同时，时间的关系也要考虑在图生成时，因为attaching操作在每个时间轴点都有影响，所以二图的生成、连接、类型归纳需要逐个时间轴进行，
		// 时间间隔小则会出现某个转折点某一个有attaching意义的关联更改。比如，某一时间点角色A属性foo依赖于B在foo的组织，而在下一瞬间A.foo转向依赖于C.bar
		// 此时就要重新归纳图的生成。
		// 有可能一个角色的两个frame，一个通过特定时间点的step来牵制父角色，另一个在这个特定时间通过mutual attaching来互相牵制，
		// 在切换时间回到attaching之前时，这两个角色进入互相的child list,改变时间坐标又回到这个转折点，然后就只有通过step牵制父角色
		// 所以在构建attaching信息图的时候要把这个因素考虑进来，也就是一个角色从属于另一个角色的父子关系，在一转折前后有可能由于step的牵制
		// 和attaching的牵制是一个角色从属于另一个角色，在转折前后互为父角色，attaching信息图的构建没必要这么复杂，只要根据现在的时间坐标
		// step与attaching信息来构建turn-based的attaching信息图，在每一个转折瞬间再重新构建图，如果不采取这样的方式，由于每一个图的角色集合
		// 不是一定的，如果一定要架设定上下前后转折点的边关系，每一个图这样设置的话会非常诧异，而且数据结构非常 poor，不能用二维数组之类的，
		// 用hashtable作为字典来检索。

		public static Hashtable BuildCharacterAttachingInfo(ArrayList totalCharacters, int time) {
			// Builds the attaching graph for one moment. Each character in totalCharacters gets a
			// CharacterAttachingInfo. Every relation from a step active at time is stored as a
			// bond on both ends: flagged true on the depending character's info and false on the
			// target's, so the graph can be walked either way. A time of -1 treats every step as
			// active, and targets outside totalCharacters are ignored. totalCharacters must not
			// list a character twice, because Hashtable.Add throws on a duplicate key.
			Hashtable attachingInfoHashtable = new Hashtable();
			foreach (Character character in totalCharacters) {
				attachingInfoHashtable.Add(character, new CharacterAttachingInfo(character));
			}
			CharacterAttachingInfo characterAttachingInfo;
			// Only the bond lists inside the infos grow during this loop; no key is added, so
			// enumerating the keys stays valid.
			foreach (Character character in attachingInfoHashtable.Keys) {
				if (character.boneAction == null) {
					continue;
				}
				characterAttachingInfo = (CharacterAttachingInfo)attachingInfoHashtable[character];
				if (characterAttachingInfo != null) {
					BoneActionStep boneActionStep;
					// 检查一次是否story帧有attaching父帧的操作
					for (int j = 0; j < character.boneAction.positionAction.steps.Count; ++j) {
						boneActionStep = (BoneActionStep)character.boneAction.positionAction.steps[j];
						bool boneStepActive;
						// 其实，从设计上来讲对于每个时间位置点仅有一个step只能影响这一点的frame，在一个点前的step可以影响这一点
						// 的frame, 这一点后的frame可以接受接下来的step的影响，判断step少于等于当前frame位置的时间坐标，且下一个step
						// 必须在现在这个time点的后面才是合理的, 转折点之前仅能影响这么多
						if (time == -1) {
							boneStepActive = true;
						}
						else {
							// A step is active when it is the latest step at or before time. With
							// steps at 0, 10 and 20, time 15 activates only the step at 10, since
							// the next step (20) is greater than 15. At time 10 the step at 10
							// wins by equality, while the step at 0 fails because 10 is not
							// greater than 10. Time 25 activates the last step, and a time before
							// the first step activates none.
							boneStepActive = false;
							if (time == boneActionStep.timeScaleReading) {
								boneStepActive = true;
							}
							else if (time > boneActionStep.timeScaleReading) {
								if (j == character.boneAction.positionAction.steps.Count - 1) {
									boneStepActive = true;
								}
								else {
									BaseStep nextPosKeyStep = (BaseStep)character.boneAction.positionAction.steps[j + 1];
									if (nextPosKeyStep.timeScaleReading > time) {
										boneStepActive = true;
									}
								}
							}
						} 
						if (boneStepActive) {
							if (boneActionStep.frameAttachTo != null) {
								Character attachToCharacter = boneActionStep.frameAttachTo.character;
								if (attachToCharacter != null) {
									if (character.isAnimationBlendingCharacter) {
										attachToCharacter = attachToCharacter.animationBlendingCharacter;
									}
									// A target outside totalCharacters has no info in the table,
									// so the relation is dropped.
									if (totalCharacters.Contains(attachToCharacter)) {
										CharacterAttachingInfo parentAttachingInfo = (CharacterAttachingInfo)attachingInfoHashtable[attachToCharacter];
										if (parentAttachingInfo != null) {
											// A whole bond joins the depending Character itself to
											// the frame it is attached to. For a blending
											// character, the blending copy of that frame is used.
											characterAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(true, CharacterAttachingType.whole,
												character, character.isAnimationBlendingCharacter ? boneActionStep.frameAttachTo.animationBlendFrame : boneActionStep.frameAttachTo));
											parentAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(false, CharacterAttachingType.whole,
												character, character.isAnimationBlendingCharacter ? boneActionStep.frameAttachTo.animationBlendFrame : boneActionStep.frameAttachTo));
										}
									}
								}
							}
						}
					}
					// 再看看story的frame的网格是否有通过frame的attaching影响牵制父frame角色的操作
					foreach (FrameAction frameAction in character.boneAction.frameActionsHashtable.Values) {
						for (int l = 0; l < frameAction.steps.Count; ++l) {
							FrameActionStep frameActionStep = (FrameActionStep)frameAction.steps[l];
							bool frameStepActive;
							// see the definition of boneStepActive above
							if (time == -1) {
								frameStepActive = true;
							}
							else {
								frameStepActive = false;
								if (time == frameActionStep.timeScaleReading) {
									frameStepActive = true;
								}
								else if (time > frameActionStep.timeScaleReading) {
									if (l == frameAction.steps.Count - 1) {
										frameStepActive = true;
									}
									else {
										BaseStep nextFrameKeyStep = (BaseStep)frameAction.steps[l + 1];
										if (nextFrameKeyStep.timeScaleReading > time) {
											frameStepActive = true;
										}
									}
								}
							}
							if (frameStepActive) {
								// Holds the focusing character (after any blending swap) when
								// there is one. An attaching step that names neither a frame nor a
								// curve character then falls back to it below.
								Character attachingCharacter = null;
								if (frameActionStep.focusingFrame != null) {
									attachingCharacter = frameActionStep.focusingFrame.character;
									if (attachingCharacter != null) {
										if (character.isAnimationBlendingCharacter) {
											attachingCharacter = attachingCharacter.animationBlendingCharacter;
										}
										if (totalCharacters.Contains(attachingCharacter)) {
											CharacterAttachingInfo parentAttachingInfo = (CharacterAttachingInfo)attachingInfoHashtable[attachingCharacter];
											if (parentAttachingInfo != null) {
												// A direction bond links this step's frame to the
												// frame it focuses on, on both infos.
												characterAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(true, CharacterAttachingType.direction,
													character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame, 
													character.isAnimationBlendingCharacter ? frameActionStep.focusingFrame.animationBlendFrame : frameActionStep.focusingFrame));
												parentAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(false, CharacterAttachingType.direction,
													character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
													character.isAnimationBlendingCharacter ? frameActionStep.focusingFrame.animationBlendFrame : frameActionStep.focusingFrame));
											}
										}
									}
								}
								if (frameActionStep.attachingInfo != null) {
									if (frameActionStep.attachingInfo.attachingFrame != null) {
										attachingCharacter = frameActionStep.attachingInfo.attachingFrame.character;
									}
									else if (frameActionStep.attachingInfo.attachingCurveCharacter != null) {
										attachingCharacter = frameActionStep.attachingInfo.attachingCurveCharacter;
									}
									if (attachingCharacter != null) {
										if (character.isAnimationBlendingCharacter) {
											attachingCharacter = attachingCharacter.animationBlendingCharacter;
										}
										if (totalCharacters.Contains(attachingCharacter)) {
											CharacterAttachingInfo parentAttachingInfo = (CharacterAttachingInfo)attachingInfoHashtable[attachingCharacter];
											if (parentAttachingInfo != null) {
												// The second endpoint follows the same priority used
												// to pick attachingCharacter: attaching frame, then
												// curve character, then focusing frame. All three
												// are recorded as frame bonds.
												if (frameActionStep.attachingInfo.attachingFrame != null) {
													characterAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(true, CharacterAttachingType.frame,
														character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
														character.isAnimationBlendingCharacter ? frameActionStep.attachingInfo.attachingFrame.animationBlendFrame : frameActionStep.attachingInfo.attachingFrame));
													parentAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(false, CharacterAttachingType.frame,
														character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
														character.isAnimationBlendingCharacter ? frameActionStep.attachingInfo.attachingFrame.animationBlendFrame : frameActionStep.attachingInfo.attachingFrame));
												}
												else if (frameActionStep.attachingInfo.attachingCurveCharacter != null) {
													// Here the second endpoint is a CurveCharacter
													// rather than a frame, which LinkAttachingInfo
													// handles through its Character branch.
													characterAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(true, CharacterAttachingType.frame,
														character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
														character.isAnimationBlendingCharacter ? frameActionStep.attachingInfo.attachingCurveCharacter.animationBlendingCharacter : frameActionStep.attachingInfo.attachingCurveCharacter));
													parentAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(false, CharacterAttachingType.frame,
														character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
														character.isAnimationBlendingCharacter ? frameActionStep.attachingInfo.attachingCurveCharacter.animationBlendingCharacter : frameActionStep.attachingInfo.attachingCurveCharacter));
												}
												else {
													characterAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(true, CharacterAttachingType.frame,
														character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
														character.isAnimationBlendingCharacter ? frameActionStep.focusingFrame.animationBlendFrame : frameActionStep.focusingFrame));
													parentAttachingInfo.attachingBonds.Add(new CharacterAttachingBond(false, CharacterAttachingType.frame,
														character.isAnimationBlendingCharacter ? frameAction.frame.animationBlendFrame : frameAction.frame,
														character.isAnimationBlendingCharacter ? frameActionStep.focusingFrame.animationBlendFrame : frameActionStep.focusingFrame));
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return attachingInfoHashtable;
		}

		/// <summary>
		/// Queues, for the breadth-first walk, the info of the character at the other end of each
		/// bond. That is the parent end when the bond is flagged as child, otherwise the child end.
		/// A frame endpoint is reduced to the character that owns it. Infos already queued or
		/// finished are skipped. A character with no entry in characterAttachingInfos gets null
		/// from the Hashtable indexer and is ignored.
		/// </summary>
		private static void LinkAttachingInfo(CharacterAttachingInfo characterAttachingInfo, Hashtable characterAttachingInfos,
			ArrayList attachingInfosProcessing, ArrayList attachingInfosProcessed) {
			Character linkCharacter;
			foreach (CharacterAttachingBond characterAttachingBond in characterAttachingInfo.attachingBonds) {
				if (characterAttachingBond.isChild) {
					// 为什么要求一个bond的两个成员不能都是child，比如一个角色的两个不同frame都和另一个角色有关比如牵制，如果这样那么对于制 map的人来讲，到底把哪个frame归入另一个角色的目来做先序操作是不知道的
					if (characterAttachingBond.parent is Character) {
						linkCharacter = (Character)characterAttachingBond.parent;
					}
					else {
						linkCharacter = ((FrameDerived)characterAttachingBond.parent).character;
					}
				}
				else {
					if (characterAttachingBond.child is Character) {
						linkCharacter = (Character)characterAttachingBond.child;
					}
					else {
						linkCharacter = ((FrameDerived)characterAttachingBond.child).character;
					}
				}
				CharacterAttachingInfo target = (CharacterAttachingInfo)characterAttachingInfos[linkCharacter];
				if (target != null && !attachingInfosProcessing.Contains(target) && !attachingInfosProcessed.Contains(target)) {
					attachingInfosProcessing.Add(target);
				}
			}
		}

		/// <summary>
		/// Returns every character connected to character through bonds active at time, found
		/// breadth-first in both bond directions, with character first. With fewer than two
		/// characters, or when character is not in totalCharacters, the result is just character.
		/// Example: with bonds A–B and B–C, starting at A, A queues B; B queues C (A is already
		/// processed); C queues nothing; the result is [A, B, C].
		/// </summary>
		public static ArrayList FindAllAttachingCharacters(Character character, ArrayList totalCharacters, int time) {
			ArrayList parents = new ArrayList();
			if (totalCharacters != null && totalCharacters.Count > 1) {
				Hashtable characterAttachingInfos = BuildCharacterAttachingInfo(totalCharacters, time);
				ArrayList attachingInfosProcessing = new ArrayList();
				ArrayList attachingInfosProcessed = new ArrayList();
				CharacterAttachingInfo attachingInfo = (CharacterAttachingInfo)characterAttachingInfos[character];
				if (attachingInfo != null) {
					attachingInfosProcessing.Add(attachingInfo);
					while (attachingInfosProcessing.Count > 0) {
						// Takes the head of the queue. It stays in the processing list while its
						// links are queued, so its own bonds cannot queue it again.
						CharacterAttachingInfo characterAttachingInfo = (CharacterAttachingInfo)attachingInfosProcessing[0];
						LinkAttachingInfo(characterAttachingInfo, characterAttachingInfos, attachingInfosProcessing, attachingInfosProcessed);
						attachingInfosProcessing.Remove(characterAttachingInfo);
						attachingInfosProcessed.Add(characterAttachingInfo);
					}
					foreach (CharacterAttachingInfo characterAttachingInfo in attachingInfosProcessed) {
						parents.Add(characterAttachingInfo.character);
					}
				}
				else {
					parents.Add(character);
				}
			}
			else {
				parents.Add(character);
			}
			return parents;
		}

		/// <summary>
		/// Rebuilds the whole graph for time on every call and returns the info for character. It
		/// returns null when the inputs are null or empty, or when character is not in
		/// totalCharacters.
		/// </summary>
		public static CharacterAttachingInfo GetCharacterAttachingInfo(Character character, ArrayList totalCharacters, int time) {
			if (character != null && totalCharacters != null && totalCharacters.Count > 0) {
				Hashtable characterAttachingInfos = BuildCharacterAttachingInfo(totalCharacters, time);
				return (CharacterAttachingInfo)characterAttachingInfos[character];
			}
			return null;
		}

    /// <summary>
    /// Resolves the names stored on each frame step into object references, searching only the
    /// given characters. The first character whose characterName matches wins. When none matches,
    /// the reference keeps its previous value, and the names are cleared either way. Every
    /// character here needs a non-null boneAction.
    /// </summary>
    public static void AssignFrameConstraintTargets(ArrayList characters) {
      foreach (Character character in characters) {
        foreach (FrameAction frameAction in character.boneAction.frameActionsHashtable.Values) {
          foreach (FrameActionStep frameActionStep in frameAction.steps) {
            // focusing step assign
            if (frameActionStep.focusingFrameName != null) {
              foreach (Character focusCharacter in characters) {
                if (focusCharacter.characterName == frameActionStep.focusingCharacterName) {
                  frameActionStep.focusingFrame = focusCharacter.GetFrame(frameActionStep.focusingFrameName);
                  break;
                }
              }
              // Names are cleared even when nothing matched, so a single pass consumes them.
              frameActionStep.focusingFrameName = null;
              frameActionStep.focusingCharacterName = null;
            }
            // attaching step assign
            if (frameActionStep.attachingInfo != null) {
              // An attaching frame name takes priority over a curve character name; only one of
              // the two is resolved.
              if (frameActionStep.attachingInfo.attchingFrameName != null) {
                foreach (Character attachingCharacter in characters) {
                  if (attachingCharacter.characterName == frameActionStep.attachingInfo.attachingCharacterName) {
                    frameActionStep.attachingInfo.attachingFrame = attachingCharacter.GetFrame(frameActionStep.attachingInfo.attchingFrameName);
                    break;
                  }
                }
                frameActionStep.attachingInfo.attachingCharacterName = null;
                frameActionStep.attachingInfo.attchingFrameName = null;
              }
              else if (frameActionStep.attachingInfo.attachingCurveCharacterName != null) {
                foreach (Character attachingCharacter in characters) {
                  // Both the name and the CurveCharacter type must match, so a plain character
                  // with the same name is passed over.
                  if (attachingCharacter.characterName == frameActionStep.attachingInfo.attachingCurveCharacterName && attachingCharacter is CurveCharacter) {
                    frameActionStep.attachingInfo.attachingCurveCharacter = (CurveCharacter)attachingCharacter;
                    break;
                  }
                }
                frameActionStep.attachingInfo.attachingCurveCharacterName = null;
              }
              else {
                // An attachingInfo naming neither target is dropped. Because names are cleared
                // after resolving, a second pass over the same steps would also land here and drop
                // attachingInfos resolved earlier.
                frameActionStep.attachingInfo = null;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs the chain search for targetFrame, then copies the frames it stored in
    /// targetFrame.ikInfo into the out parameters. The return value says whether rigging is
    /// possible. The center-bone flag comes back separately in isCenterBoneOffSetRigging.
    /// </summary>
    public static bool FindIKFrames(float timePostion, FrameDerived targetFrame, bool ignoreStepNailingSetting, out FrameDerived masterRigFrame,
      out FrameDerived slaveRigFrame, out FrameDerived fixedRigFrame, out FrameDerived controlRigFrame, out bool isCenterBoneOffSetRigging) {
      bool centerBoneOffSetRigging = FindIKFrames(timePostion, targetFrame, ignoreStepNailingSetting);
      masterRigFrame = targetFrame.ikInfo.masterRigFrame;
      slaveRigFrame = targetFrame.ikInfo.slaveRigFrame;
      fixedRigFrame = targetFrame.ikInfo.fixedRigFrame;
      controlRigFrame = targetFrame.ikInfo.controlRigFrame;
      isCenterBoneOffSetRigging = targetFrame.ikInfo.isCenterBoneOffSetRigging;
      return centerBoneOffSetRigging;
    }

    public static bool FindIKFrames(float timePostion, FrameDerived targetFrame, bool ignoreStepNailingSetting) {
      // Passing null makes the search use the pin frame the character reports as effective at
      // timePostion.
      return FindIKFrames(timePostion, targetFrame, null, ignoreStepNailingSetting);
		}

		/// <summary>
		/// Chooses the frames for a two-bone IK solve of targetFrame relative to the pin frame and
		/// writes them to targetFrame.ikInfo, creating it if needed. Earlier values are overwritten
		/// even when no chain is found; then every rig frame except the control frame is null and
		/// the result is false. controlRigFrame is always targetFrame.
		/// </summary>
		private static bool FindIKFrames(float timePostion, FrameDerived targetFrame, FrameDerived pinFrame,  bool ignoreStepNailingSetting) {

    // in dual layer relationship, if c (conch, end-effect frame) has parent frame b(brachio, slave rig frame), b also has a parent frame a (armbone, master rig frame)
    // we need c or b as anchor of rotation goal equal to which frame is dictated by the effect pin frame pp
      bool centerBoneOffSetRigging = false;
      FrameDerived masterRigFrame = null, slaveRigFrame = null, fixedRigFrame = null, controlRigFrame = null;
      bool canDoRigging = false;
      if (pinFrame == null) {
        pinFrame = targetFrame.character.GetEffectivePinFrame(timePostion);
      }
      controlRigFrame = targetFrame;
      // Plain case: targetFrame has a parent and a grandparent, and
      // FrameDerived.Contains(grandparent, pinFrame) is false. The parent becomes master and the
      // grandparent slave, with no fixed frame and no center-bone offset.
      if (targetFrame.parentFrame != null && targetFrame.parentFrame.parentFrame != null && !FrameDerived.Contains(targetFrame.parentFrame.parentFrame, pinFrame)) {
        canDoRigging = true;
        centerBoneOffSetRigging = false;
        masterRigFrame = targetFrame.parentFrame;
        slaveRigFrame = targetFrame.parentFrame.parentFrame;
        fixedRigFrame = null;
      }
      else {
        // Otherwise a chain is built downward from targetFrame toward a pin frame it contains,
        // provided the pin is not targetFrame itself.
        if (FrameDerived.Contains(targetFrame, pinFrame) && targetFrame != pinFrame) {
          // CORE: if C is nailed, define A as rigging anchor
          if (ignoreStepNailingSetting || targetFrame.currentMarkStep != null && targetFrame.currentMarkStep.isNailed) {
            // The nailed case needs three ancestors above the pin, and FrameDerived.Contains(pin's
            // grandparent, targetFrame) must be false. Master is the child of targetFrame on the
            // path to the pin, and slave is the next one down. Fixed is the next child toward the
            // pin below slave, or slave's first child when slave is the pin itself.
            if (pinFrame.parentFrame != null && pinFrame.parentFrame.parentFrame != null && pinFrame.parentFrame.parentFrame.parentFrame != null
              && !FrameDerived.Contains(pinFrame.parentFrame.parentFrame, targetFrame)) {
              FrameDerived childFrame = (FrameDerived)controlRigFrame.FrameFirstChild;
              // Each sibling walk relies on some child at that level passing the Contains test
              // with the pin frame, and follows FrameSibling until one does.
              while (!FrameDerived.Contains(childFrame, pinFrame)) {
                childFrame = (FrameDerived)childFrame.FrameSibling;
              }
              masterRigFrame = childFrame;
              childFrame = (FrameDerived)masterRigFrame.FrameFirstChild;
              while (!FrameDerived.Contains(childFrame, pinFrame)) {
                childFrame = (FrameDerived)childFrame.FrameSibling;
              }
              slaveRigFrame = childFrame;
              childFrame = (FrameDerived)slaveRigFrame.FrameFirstChild;
              if (slaveRigFrame != pinFrame) {
                while (!FrameDerived.Contains(childFrame, pinFrame)) {
                  childFrame = (FrameDerived)childFrame.FrameSibling;
                }
              }
              fixedRigFrame = childFrame;
              canDoRigging = true;
              centerBoneOffSetRigging = true;
            }
          }
          // CORE: if C is not nailed, define B as rigging anchor to make C flows with A as natural as possible
          else {
            // Unnailed case, one level higher: targetFrame itself is master, and its child toward
            // the pin is slave. Fixed is the next child toward the pin, or slave's first child
            // when slave is the pin. The pin needs two ancestors, and FrameDerived.Contains(pin's
            // parent, targetFrame) must be false.
            if (pinFrame.parentFrame != null && pinFrame.parentFrame.parentFrame != null && !FrameDerived.Contains(pinFrame.parentFrame, targetFrame)) {
              masterRigFrame = targetFrame;
              FrameDerived childFrame = (FrameDerived)masterRigFrame.FrameFirstChild;
              while (!FrameDerived.Contains(childFrame, pinFrame)) {
                childFrame = (FrameDerived)childFrame.FrameSibling;
              }
              slaveRigFrame = childFrame;
              childFrame = (FrameDerived)slaveRigFrame.FrameFirstChild;
              if (slaveRigFrame != pinFrame) {
                while (!FrameDerived.Contains(childFrame, pinFrame)) {
                  childFrame = (FrameDerived)childFrame.FrameSibling;
                }
              }
              fixedRigFrame = childFrame;
              canDoRigging = true;
              centerBoneOffSetRigging = true;
            }
          }
        }
      }
      if (targetFrame.ikInfo == null) {
        targetFrame.ikInfo = new FrameDerived.IKInfo();
      }
      targetFrame.ikInfo.isCenterBoneOffSetRigging = centerBoneOffSetRigging;
      targetFrame.ikInfo.masterRigFrame = masterRigFrame;
      targetFrame.ikInfo.slaveRigFrame = slaveRigFrame;
      targetFrame.ikInfo.fixedRigFrame = fixedRigFrame;
      targetFrame.ikInfo.controlRigFrame = controlRigFrame;
      targetFrame.ikInfo.canDoRigging = canDoRigging;

      return canDoRigging;
		}

    /// <summary>
    /// Same as the full overload without goal points, so only the bone-axis normal is tried; a
    /// degenerate one leaves no plane.
    /// </summary>
    public static void DefineOriginalIKPlane(FrameDerived endEffectFrame, bool isTargetFrameNailed) {
      DefineOriginalIKPlane(endEffectFrame, isTargetFrameNailed, null, null);
    }

    /// <summary>
    /// Builds the IK plane for endEffectFrame from the frames stored by FindIKFrames, and does
    /// nothing unless ikInfo exists with canDoRigging set. The plane normal comes from the cross
    /// product of the master and slave X axes. On success ikInfo gets the plane matrix, the pin and
    /// goal points, the normal in the frame's local space and the cross point in plane space. On
    /// failure ikPlaneMatrix is set to null.
    /// </summary>
    public static void DefineOriginalIKPlane(FrameDerived endEffectFrame, bool isTargetFrameNailed,  ReferenceVector3 oldGoalPt, ReferenceVector3 newGoalPt) {
      if (endEffectFrame.ikInfo != null && endEffectFrame.ikInfo.canDoRigging) {
        FrameDerived masterRigFrame = endEffectFrame.ikInfo.masterRigFrame;
        FrameDerived slaveRigFrame = endEffectFrame.ikInfo.slaveRigFrame;
        FrameDerived fixedRigFrame = endEffectFrame.ikInfo.fixedRigFrame;
        FrameDerived controlRigFrame = endEffectFrame.ikInfo.controlRigFrame;
        bool isCenterBoneOffSetRigging = endEffectFrame.ikInfo.isCenterBoneOffSetRigging;
        Vector3 vcPin, vcCrossPoint, vcGoal;
        // With a center-bone offset the chain runs from the fixed frame through the slave. The
        // goal is the master when the target is nailed, and the control frame otherwise.
        if (isCenterBoneOffSetRigging) {
          vcPin = fixedRigFrame.pivotPos; vcCrossPoint = slaveRigFrame.pivotPos;
          if (isTargetFrameNailed) {
            vcGoal = masterRigFrame.pivotPos;
          }
          else {
            vcGoal = controlRigFrame.pivotPos;
          }
        }
        else {
          vcPin = slaveRigFrame.pivotPos; vcCrossPoint = masterRigFrame.pivotPos; vcGoal = controlRigFrame.pivotPos;
        }
        // The first row of a combined DirectX matrix is the frame's local X axis in world space,
        // used here as the bone direction.
        Vector3 vMasterDX = new Vector3(masterRigFrame.CombinedTransformationMatrix.M11, masterRigFrame.CombinedTransformationMatrix.M12, masterRigFrame.CombinedTransformationMatrix.M13);
        Vector3 vSlaveDX = new Vector3(slaveRigFrame.CombinedTransformationMatrix.M11, slaveRigFrame.CombinedTransformationMatrix.M12, slaveRigFrame.CombinedTransformationMatrix.M13);
        vMasterDX.Normalize(); vSlaveDX.Normalize();
        Vector3 vYdir = Vector3.Cross(vMasterDX, vSlaveDX);
        vYdir.Normalize();
        bool defineIKPlaneSucceeded = true;
        // A normalized vector whose length differs from 1 by more than 0.1 counts as no usable
        // normal. Parallel bone axes give a zero cross product, which cannot become unit length.
        // The fallbacks are tried in order: first the slave axis crossed with the goal's movement,
        // then the normal stored by an earlier call.
        if (Math.Abs((1.0f - vYdir.Length())) > 0.1f) {
          if (oldGoalPt != null && newGoalPt != null) {
            Vector3 vPointTrack = newGoalPt.v - oldGoalPt.v;
            vPointTrack.Normalize();
            vYdir = Vector3.Cross(vSlaveDX, vPointTrack);
            vYdir.Normalize();
            if (Math.Abs((1.0f - vYdir.Length())) > 0.1f) {
              // vYDir was saved in the end-effect frame's local space. The current combined matrix
              // carries it back to world space, so it follows the frame's motion.
              vYdir = Vector3.TransformNormal(endEffectFrame.ikInfo.vYDir, endEffectFrame.CombinedTransformationMatrix);
              vYdir.Normalize();
              if (Math.Abs((1.0f - vYdir.Length())) > 0.1f) {
                defineIKPlaneSucceeded = false;
              }
            }
          }
          else {
            // Without goal points there is no movement to try, and the stored normal is not
            // consulted either.
            defineIKPlaneSucceeded = false;
          }
        }
        if (!defineIKPlaneSucceeded) {
          endEffectFrame.ikInfo.ikPlaneMatrix = null;
        }
        if (defineIKPlaneSucceeded) {
          // Projects the goal onto the plane through the pin with normal vYdir. Example: pin
          // (0,0,0), normal (0,1,0), goal (3,2,0). The dot product is -2, giving (3,0,0), so vZdir
          // is (1,0,0) and vXdir = vZdir × vYdir is (0,0,1).
          Vector3 vInterSectionGoalPt = vcGoal + (Vector3.Dot(vcPin - vcGoal, vYdir)) * vYdir;
          Vector3 vZdir = vInterSectionGoalPt - vcPin;
          vZdir.Normalize();
          Vector3 vXdir = Vector3.Cross(vZdir, vYdir);
          // vXdir falls short of unit length when the goal projects onto the pin and vZdir is
          // zero, so no plane is built then.
          if (Math.Abs((1.0f - vXdir.Length())) < 0.1f) {
            // The rows hold the plane axes Z, Y and X, and the translation holds the pin. The
            // matrix therefore maps plane coordinates to world space, and its inverse maps back.
            Matrix mIKPlane = Matrix.Translation(vcPin);
            mIKPlane.M11 = vZdir.X; mIKPlane.M12 = vZdir.Y; mIKPlane.M13 = vZdir.Z;
            mIKPlane.M21 = vYdir.X; mIKPlane.M22 = vYdir.Y; mIKPlane.M23 = vYdir.Z;
            mIKPlane.M31 = vXdir.X; mIKPlane.M32 = vXdir.Y; mIKPlane.M33 = vXdir.Z;
            endEffectFrame.ikInfo.ikPlaneMatrix = new ReferenceMatrix(mIKPlane);
            endEffectFrame.ikInfo.vZDirWS = vXdir;
            // Stored in the frame's local space so the fallback above can reuse it in a later
            // call.
            endEffectFrame.ikInfo.vYDir = Vector3.TransformNormal(vYdir, Matrix.Invert(endEffectFrame.CombinedTransformationMatrix));
            endEffectFrame.ikInfo.pinPt = vcPin;
            endEffectFrame.ikInfo.goalPt = vcGoal;
            // The cross point (the slave pivot with a center offset, the master pivot otherwise)
            // is kept in plane coordinates, relative to the pin.
            endEffectFrame.ikInfo.oldInterPt = Vector3.TransformCoordinate(vcCrossPoint, Matrix.Invert(endEffectFrame.ikInfo.ikPlaneMatrix.matrix));
          }
          else {
            endEffectFrame.ikInfo.ikPlaneMatrix = null;
          }
        }
      }
    }
	}

}
