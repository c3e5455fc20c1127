/*
 * Bakes Collada animation channels into sampled keyframes on newly created animation characters,
 * and supplies small XmlTextReader helpers that read single Collada elements into matrices, number
 * arrays, floats and colors. RetrieveAnimations creates an animation character for each eligible
 * model and empties the geometry of its character holder. It then steps through each animation set
 * at evenly spaced times, interpolating every channel's keys into the Translate, Scale and Rotate
 * objects of the model's nodes. After each step the node transforms are pushed into the holder's
 * frames, converted to left-handed space, copied onto the animation frames and recorded by
 * CreateFrameKey. Finished animations are sorted, stored in the character's data set, and the
 * nodes and root frame are put back.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Xml;
using System.Drawing;
using System.Web;
using Microsoft.DirectX.Direct3D;
using Microsoft.DirectX;

namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		private partial class Collada
		{
			/// <summary>
			/// Runs in phases per set: create characters, empty holder geometry, then save node
			/// state, pick animated frames, restore poses, sample over time and store. The phases
			/// depend on the tables each model keeps between frames, nodes and animation frames, so
			/// their order matters. dsCharacterList is only passed to CreateAnimationCharacter.
			/// </summary>
			private void RetrieveAnimations(DataSet dsCharacterList)
			{
				// The guard tests animationSets, but the loops below walk
				// animationSetsInSelectedScene.
				if(animationSets == null || animationSets.Count == 0) return;
				
				//import animations
				foreach(AnimationSet set in animationSetsInSelectedScene) 
				{
					if(set.animations != null && set.animations.Count > 0 && set.animationLength >= 0)
					{
						foreach(Model model in set.models)
						{
							// A character is built only for a flagged model that has a holder, has
							// no character yet and has not already failed, so a model shared by
							// several sets gets at most one attempt.
							if(model.generalFlag && model.aniCharacter == null && model.characterHolder != null && model.aniCharacterFailedToCreate == false)
							{
								//CAUTION!! - The name of the Character will need to be replaced later
								model.SetAnimationCharacter(CreateAnimationCharacter(model.characterHolder, dsCharacterList, model.studioName, model.projectName,model.groupName, model.characterNameTempX));
								// If no character came back, the failure flag stops later sets
								// from trying again for this model.
								if(model.aniCharacter == null) model.aniCharacterFailedToCreate = true;
							}
						}
					}
				}
				
				//CAUTION!!
				//we must remove the geometry from the characerHolder character (which came
				//from the READ_AND_PASTE operation) so that we don't have two (or more) 
				//characterHolders with identical geometry when this file has previously 
				//been parsed and imported.  characterHolder isn't used directly in this process.
				//We create a new animating character based on it; but its geometry would be a duplicate
				//and so is removed to avoid errors later
				foreach(Model model in models)
				{
					// This runs over every model, not just those in the selected scene's sets, and
					// clears vertices, edges and polygons but keeps the components themselves.
					if(model.characterHolder != null)
					{
						foreach(BaseComponent comp in model.characterHolder.components)
						{
							comp.vertices.Clear();
							comp.edges.Clear();
							comp.polys.Clear();
						}
					}
				}


				foreach(AnimationSet set in animationSetsInSelectedScene) 
				{
					if(set.models.Count > 0 && set.animationLength > -1 && set.animations != null && set.animations.Count > 0)
					{
						// pistonLength is the time between two samples. For example,
						// animationLength 2.0 and scaleToLength 20 give 0.1, so samples fall at 0,
						// 0.1, ... 2.0.
						float pistonLength = 0;
						
						if(set.scaleToLength > 0)
						{
							pistonLength = set.animationLength / set.scaleToLength;
						}

						// When scaleToLength is not positive, or the division gives 0, a step of
						// 0.1 is used so later arithmetic and the saved animation get a non-zero
						// step.
						if(pistonLength == 0) pistonLength = .1f;
						
						// boneActions is kept index-parallel to set.models: a model without a
						// character gets a null entry, so index x in the per-sample loop still
						// pairs each model with its own entry.
						ArrayList boneActions = new ArrayList();
						//set prep
						foreach(Model model in set.models)
						{
							if(model.characterHolder != null && model.aniCharacter != null)
							{
								// The node transform values are saved here because sampling
								// overwrites them; RestoreTransformObjectValues puts them back
								// after the animation is stored.
								foreach(Node node in model.nodes) {node.SaveTransformObjectValues();}
                                
								//put the rootFrame (which is Identity) in place
								if(model.isRootFrameNew)
								{
									FrameDerived frameX = model.characterHolder.CharacterObject.frameRoot;
									// A newly added root frame is forced to identity in both its
									// current and previous matrix before the bone action is built.
									frameX.TransformationMatrix = frameX.transformPrev = Matrix.Identity;
								}
								// The returned bone action is only checked for non-null later;
								// keys are written through model.aniCharacter.boneAction in
								// CreateFrameKey.
								BoneAction boneAction = CreateBoneAction(model.aniCharacter, pistonLength);
								boneActions.Add(boneAction);
							}
							else
							{
								boneActions.Add(null);
							}
						}
						//set flags to false
						foreach(Model model in set.models)
						{
							// Every holder frame is cleared first, so only frames reached by a
							// channel in this set end up flagged.
							if(model.characterHolder != null && model.aniCharacter != null)
							{
								foreach(FrameDerived frame in model.characterHolder.CharacterObject.allFrames)
								{
									frame.generalFlag = false;
								}
							}
						}
						//flip on the flags that represent the frames that are animating
						//animations only animate the nodes of the Collada model
						//but we have to transfer those over to the frames
						foreach(Animation anim in set.animations)
						{
							foreach(Channel channel in anim.ar_channel)
							{
								// A channel counts as animating only if it has a source, a target
								// transform and at least one input time.
								if(channel.source != null && channel.transformObject != null && channel.floatInput != null)
								{
									if(channel.floatInput.Length > 0)
									{
										Node node = channel.transformObject.node;
										if(node != null)
										{
											Model model = node.model;
											if(model != null)
											{
												// node_frame_Table maps a Collada node to the holder
												// frame built for it.
												FrameDerived frame = (FrameDerived)model.node_frame_Table[node];
												frame.generalFlag = true;
											}
										}
									}
								}
							}
						}
						//transfer the flags from the frames to the aniFrames
						foreach(Model model in set.models)
						{
							if(model.characterHolder != null && model.aniCharacter != null)
							{
								foreach(FrameDerived frame in model.characterHolder.CharacterObject.allFrames)
								{
									// frame_aniFrame_table maps each holder frame to its
									// counterpart on the animation character, which is where
									// CreateFrameKey reads the flags.
									FrameDerived aniFrame = (FrameDerived)model.frame_aniFrame_table[frame];
									aniFrame.generalFlag = frame.generalFlag;
								}
							}
						}
						//here we restore the characters to their original poses
						//because the character is frequently still in its animationed state
						//due to running the gambit of tests
						foreach(Model model in set.models)
						{
							// The animation frames are reset to the matrices stored when the
							// character was built, so earlier tests or sets do not leak a pose
							// into the first sample.
							foreach(FrameDerived frame in model.aniFrame_originalMatrix_table.Keys)
							{
								FrameDerived fr = frame;
								fr.TransformationMatrix = fr.transformPrev = (Matrix)model.aniFrame_originalMatrix_table[frame];
							}
						}
						//process animations
						for(int i = 0; i < set.scaleToLength + 1; i++)
						{
							// Sample i is taken at time i * pistonLength, and the loop runs
							// scaleToLength + 1 times so both ends are sampled.
							float scaleReading = i * pistonLength;
							foreach(Animation anim in set.animations)
							{
								foreach(Channel channel in anim.ar_channel)
								{
									if(channel.source != null && channel.transformObject != null && channel.floatInput != null)
									{
										if(channel.floatInput.Length > 0)
										{
											float lowScaleReading = -1;
											float highScaleReading = -1;
											int lowScaleIndex = -1;
											int highScaleIndex = -1;
											bool scaleFound;
											// The search finds the key x with floatInput[x] <=
											// time < floatInput[x+1], or the last key once time
											// has passed it. With inputs [0, 0.5, 1.0] and time
											// 0.7, it picks x = 1 (low 0.5, high 1.0). With time
											// 1.2, low and high are both index 2. If time lies
											// before the first key, nothing matches and the
											// channel is left unchanged for this sample.
											for(int x = 0; x < channel.floatInput.Length; x++)
											{
												if(scaleReading >= channel.floatInput[x])
												{
													scaleFound = false;
													if(x < (channel.floatInput.Length - 1))
													{
														if(channel.floatInput[x + 1] > scaleReading)
														{
															scaleFound = true;
														}
													}
													else
													{
														scaleFound = true;
													}
													if(scaleFound)
													{
														lowScaleReading = channel.floatInput[x];
														highScaleReading = lowScaleReading;
														lowScaleIndex = x;
														highScaleIndex = lowScaleIndex;
														// The loop breaks only when an upper key exists; on
														// the last key it is already the final pass.
														if(x < (channel.floatInput.Length - 1))
														{
															highScaleReading = channel.floatInput[x + 1];
															highScaleIndex = x + 1;
															break;
														}
													}
												}
											}
											if(lowScaleIndex != -1 && highScaleIndex != -1)
											{
												// scaleFraction is the position of the time inside
												// the key interval. For 0.7 between 0.5 and 1.0 it
												// is 0.4. Equal key times leave it at 0, which
												// selects the low value.
												float scaleDifference = highScaleReading - lowScaleReading;
												float scaleFraction = 0;
												if(scaleDifference > 0)
												{
													scaleFraction = (scaleReading - lowScaleReading) / scaleDifference;
												}
												// The method used for the interval is read from the
												// low key. Curve interpolation is used only when
												// both tangent arrays exist, have the same number of
												// component arrays, and the first of each is long
												// enough for both indices; otherwise it stays
												// linear.
												Interpolation interp = Interpolation.LINEAR;
                                                Vector2[] inTangents = null;
                                                Vector2[] outTangents = null;
                                                Vector2[] inTangentsFloat4 = null;
                                                Vector2[] outTangentsFloat4 = null;
												if(channel.interpolations != null && channel.interpolations.Length > lowScaleIndex && channel.interpolations.Length > highScaleIndex)
												{
													string strInterp = channel.interpolations[lowScaleIndex];
													if(strInterp == Interpolation.BEZIER.ToString() || strInterp == Interpolation.HERMITE.ToString())
													{
														if(channel.ar_inTangents != null && channel.ar_inTangents.Length > 0 && channel.ar_outTangents != null && channel.ar_outTangents.Length > 0 && channel.ar_inTangents.Length == channel.ar_outTangents.Length)
														{
															if(channel.ar_inTangents[0].Length > lowScaleIndex && channel.ar_inTangents[0].Length > highScaleIndex && channel.ar_outTangents[0].Length > lowScaleIndex && channel.ar_outTangents[0].Length > highScaleIndex)
															{
																// One tangent is kept per output component. Low-key
																// tangents go in inTangents and outTangents,
																// high-key tangents in the Float4 arrays, and each
																// curve uses the low key's out-tangent and the high
																// key's in-tangent.
																inTangents = new Vector2[channel.ar_inTangents.Length];
                                                                inTangentsFloat4 = new Vector2[channel.ar_inTangents.Length];
                                                                outTangents = new Vector2[channel.ar_inTangents.Length];
                                                                outTangentsFloat4 = new Vector2[channel.ar_inTangents.Length];
																interp = strInterp == Interpolation.BEZIER.ToString() ? Interpolation.BEZIER : Interpolation.HERMITE;
																for(int x = 0; x < channel.ar_inTangents.Length; x++)
																{
																	inTangents[x] = channel.ar_inTangents[x][lowScaleIndex];
                                                                    inTangentsFloat4[x] = channel.ar_inTangents[x][highScaleIndex];
                                                                    outTangents[x] = channel.ar_outTangents[x][lowScaleIndex];
                                                                    outTangentsFloat4[x] = channel.ar_outTangents[x][highScaleIndex];
																}
															}
														}
													}
												}
												// Scalar output takes effect only on a Rotate target
												// addressed as its angle, by the ANGLE target name
												// or a single target index of 3. The value is read
												// as degrees and stored as radians; for other
												// targets the computed value is not written
												// anywhere.
												if(channel.floatOutput != null && channel.floatOutput.Length > 0)
												{
													if(lowScaleIndex < channel.floatOutput.Length && highScaleIndex < channel.floatOutput.Length)
													{
														float val;
														// Equal indices mean time is at or past the last
														// key, so the last value is held.
														if(lowScaleIndex == highScaleIndex)
														{
															val = channel.floatOutput[lowScaleIndex];
														}
														else
														{
															if(interp == Interpolation.BEZIER || interp == Interpolation.HERMITE)
															{
                                                                // A scalar curve needs exactly one tangent set; any
                                                                // other count falls back to the linear blend below.
                                                                if (inTangents != null && inTangents.Length == 1)
																{
                                                                    Vector2 p1 = new Vector2(lowScaleReading, channel.floatOutput[lowScaleIndex]);
                                                                    Vector2 p2 = new Vector2(highScaleReading, channel.floatOutput[highScaleIndex]);
                                                                    if (interp == Interpolation.BEZIER)
                                                                    {
                                                                        val = My3DUtil.InterpolateFloatBEZIER(p1, p2, outTangents[0], inTangentsFloat4[0], scaleFraction);
                                                                    }
                                                                    else
                                                                    {
                                                                        val = My3DUtil.InterpolateFloatHERMITE(p1, p2, outTangents[0], inTangentsFloat4[0], scaleFraction);
                                                                    }
                                                                }
																else
																{
																	// Linear blend: outputs 10 and 20 at fraction 0.4
																	// give 0.6*10 + 0.4*20 = 14.
																	val = ((1.0f - scaleFraction) * channel.floatOutput[lowScaleIndex]) + (scaleFraction * channel.floatOutput[highScaleIndex]);
																}
															}
															else
															{
																val = ((1.0f - scaleFraction) * channel.floatOutput[lowScaleIndex]) + (scaleFraction * channel.floatOutput[highScaleIndex]);
															}
														}
														//an angle rotation on the x axis?
														if(channel.transformObject is Rotate && (channel.outputTarget == "ANGLE" || (channel.outputTargetIndices != null && channel.outputTargetIndices.Count == 1 && (int)channel.outputTargetIndices[0] == 3)))
														{
															((Rotate) channel.transformObject).angle = Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(val);
														}
													}
												}
												else if(channel.vector3Output != null && channel.vector3Output.Length > 0)
												{
													// The vector result is written only to Translate
													// (position) or Scale (scale) targets.
													if(lowScaleIndex < channel.vector3Output.Length && highScaleIndex < channel.vector3Output.Length)
													{
														Vector3 vec;
														if(lowScaleIndex == highScaleIndex)
														{
															vec = channel.vector3Output[lowScaleIndex];
														}
														else
														{
															if(interp == Interpolation.BEZIER || interp == Interpolation.HERMITE)
															{
                                                                // A curve for a vector needs three tangent sets, one
                                                                // each for X, Y and Z, each interpolated on its own;
                                                                // otherwise the blend is linear per component.
                                                                if (inTangents != null && inTangents.Length == 3)
																{
																	float valX;
																	float valY;
																	float valZ;
																	if(interp == Interpolation.BEZIER)
																	{
                                                                        valX = My3DUtil.InterpolateFloatBEZIER(new Vector2(lowScaleReading, channel.vector3Output[lowScaleIndex].X), new Vector2(highScaleReading, channel.vector3Output[highScaleIndex].X), outTangents[0], inTangentsFloat4[0], scaleFraction);
                                                                        valY = My3DUtil.InterpolateFloatBEZIER(new Vector2(lowScaleReading, channel.vector3Output[lowScaleIndex].Y), new Vector2(highScaleReading, channel.vector3Output[highScaleIndex].Y), outTangents[1], inTangentsFloat4[1], scaleFraction);
                                                                        valZ = My3DUtil.InterpolateFloatBEZIER(new Vector2(lowScaleReading, channel.vector3Output[lowScaleIndex].Z), new Vector2(highScaleReading, channel.vector3Output[highScaleIndex].Z), outTangents[2], inTangentsFloat4[2], scaleFraction);
                                                                        vec = new Vector3(valX, valY, valZ);
																	}
																	else
																	{
                                                                        valX = My3DUtil.InterpolateFloatHERMITE(new Vector2(lowScaleReading, channel.vector3Output[lowScaleIndex].X), new Vector2(highScaleReading, channel.vector3Output[highScaleIndex].X), outTangents[0], inTangentsFloat4[0], scaleFraction);
                                                                        valY = My3DUtil.InterpolateFloatHERMITE(new Vector2(lowScaleReading, channel.vector3Output[lowScaleIndex].Y), new Vector2(highScaleReading, channel.vector3Output[highScaleIndex].Y), outTangents[1], inTangentsFloat4[1], scaleFraction);
                                                                        valZ = My3DUtil.InterpolateFloatHERMITE(new Vector2(lowScaleReading, channel.vector3Output[lowScaleIndex].Z), new Vector2(highScaleReading, channel.vector3Output[highScaleIndex].Z), outTangents[2], inTangentsFloat4[2], scaleFraction);	
                                                                        vec = new Vector3(valX, valY, valZ);
																	}
																}
																else
																{
																	vec = (((1.0f - scaleFraction) * channel.vector3Output[lowScaleIndex]) + (scaleFraction * channel.vector3Output[highScaleIndex]));
																}
															}
															else
															{
																vec = (((1.0f - scaleFraction) * channel.vector3Output[lowScaleIndex]) + (scaleFraction * channel.vector3Output[highScaleIndex]));
															}
														}
														if(channel.transformObject is Translate)
														{
															(((Translate) channel.transformObject).vPos) = vec;
														}
														else if(channel.transformObject is Scale)
														{
															(((Scale) channel.transformObject).vScale) = vec;
														}
													}
												}
												else if(channel.vector4Output != null && channel.vector4Output.Length > 0)
												{
													// Axis-angle keys are applied only to Rotate
													// targets. The axis and the angle are interpolated
													// separately, as the comment below explains.
													if(lowScaleIndex < channel.vector4Output.Length && highScaleIndex < channel.vector4Output.Length && channel.transformObject is Rotate)
													{
														//interpolation with quaternions wound up seemingly bloating
														//whereas interpolation in axis angle space was producing better results
														
														Vector3 vect = new Vector3(channel.vector4Output[lowScaleIndex].X, channel.vector4Output[lowScaleIndex].Y, channel.vector4Output[lowScaleIndex].Z);
														// An axis whose normalized length is not within 0.1
														// of one is replaced by the zero vector.
														vect.Normalize();
														if(Math.Abs(1 - vect.Length()) > .1f) vect = Vector3.Empty;
														
														Vector3 vect2 = new Vector3(channel.vector4Output[highScaleIndex].X, channel.vector4Output[highScaleIndex].Y, channel.vector4Output[highScaleIndex].Z);
														vect2.Normalize();
														if(Math.Abs(1 - vect2.Length()) > .1f) vect2 = Vector3.Empty;
														
														// The cross product of the two key axes is the axis
														// that turns one onto the other. When the axes are
														// parallel or one is zero, it fails the length test
														// and the low key's axis is kept unchanged.
														Vector3 vectResultant = Vector3.Cross(vect, vect2);
														vectResultant.Normalize();
														if(Math.Abs(1 - vectResultant.Length()) > .1f) vectResultant = Vector3.Empty;															

														float angle = channel.vector4Output[lowScaleIndex].W;
														float angle2 = channel.vector4Output[highScaleIndex].W;
														
														Vector3 vectFinal;
														if(vectResultant != Vector3.Empty)
														{
															// The low axis is turned toward the high axis by the
															// fraction of the angle between them, so at fraction
															// 0.5 it stops halfway.
															float maxAngle = scaleFraction * My3DUtil.GetAngleBetweenTwoVectors(vect, vect2);
															vectFinal = Vector3.TransformNormal(vect, Matrix.RotationAxis(vectResultant, maxAngle));
														}
														else
														{
															vectFinal = vect;
														}
														(((Rotate) channel.transformObject).vAxis) = vectFinal;
														// The angles are blended linearly in degrees, so 30
														// and 90 at fraction 0.4 give 54 degrees, then they
														// are converted to radians.
														float valAng = ((1.0f - scaleFraction) * angle) + (scaleFraction * angle2);
														(((Rotate) channel.transformObject).angle) = Microsoft.DirectX.Direct3D.Geometry.DegreeToRadian(valAng);
													}
												}
											}
										}
									}
								}
							}
							// Once every channel has been applied for this sample, each model with
							// a character turns its node state into one key.
							for(int x = 0; x < set.models.Count; x++)
							{
								Model model = (Model) set.models[x];
								BoneAction boneAction = (BoneAction) boneActions[x];
								if(boneAction != null && model.characterHolder != null && model.aniCharacter != null)
								{
									model.UpdateCharacterHolderFrameMatricesFromNodes();
									// ht holds the holder frames' previous matrices. They are
									// written back once the left-handed results have been copied
									// to the animation frames, so each sample starts from
									// unconverted values.
									Hashtable ht = new Hashtable();
									foreach(FrameDerived frame in model.frame_aniFrame_table.Keys)
									{
										ht[frame] = frame.transformPrev;
									}
									ModelFormatConverter.ConvertToLeftHandedSystem(model.characterHolder.CharacterObject, model.characterHolder, ModelFormatConverter.GetConvertMatrix(importMiscInfo.upAxisType));
									foreach(FrameDerived frame in model.characterHolder.CharacterObject.allFrames)
									{
										FrameDerived aniFrame = (FrameDerived)model.frame_aniFrame_table[frame];
										if(aniFrame != null)
										{
											FrameDerived fr = aniFrame;
											// Each animation frame takes the converted matrix and
											// the scale of its holder frame.
											fr.TransformationMatrix = fr.transformPrev = frame.transformPrev;
											aniFrame.vScale = frame.vScale;
										}
									}
									foreach(FrameDerived frame in ht.Keys)
									{
										FrameDerived fr = frame;
										fr.TransformationMatrix = fr.transformPrev = (Matrix) ht[frame];
									}
									// The animation character's frame matrices are refreshed
									// before CreateFrameKey reads them for sample i.
									model.aniCharacter.UpdateFrameMatrices();
									CreateFrameKey(model, i);
								}
							}
							// A zero animation length or zero scale length stops after the first
							// sample, so only time 0 is keyed.
							if(set.animationLength == 0 || set.scaleToLength == 0) break;				
						}
						//cleanup for next model
						foreach(Model model in set.models)
						{
							if(model.characterHolder != null && model.aniCharacter != null)
							{
								//sort frameActions by time
								foreach(FrameAction aniFrameAction in model.aniCharacter.boneAction.frameActionsHashtable.Values)
								{
									// Steps are sorted by time before saving.
									aniFrameAction.SortStepsByTime();
								}
								// The animation is stored under the "Imported_Animations" category
								// with the set's name, a fresh GUID and pistonLength as the step.
								// The character takes the holder's name first.
								DataSet characterDS = AnimationStorer.GetCharacterIndividualDataSet(model.aniCharacter.characterID);
								string animationCategoryString = "Imported_Animations";
								string animationName = set.name;
								model.aniCharacter.characterName = model.characterHolder.name;
								AnimationSaveForm.AddAnimationIntoCharacterAnimationCollection(characterDS, model.aniCharacter, graphicWindow, BoneAction.Type.Standard, pistonLength, Guid.NewGuid().ToString(), animationName, animationCategoryString);
								//restore the transform matrices and transforms
								foreach(Node node in model.nodes) {node.RestoreTransformObjectValues();}
								//reset the rootFrame to Identity
								if(model.isRootFrameNew)
								{
									FrameDerived frameX = (FrameDerived)model.characterHolder.CharacterObject.frameRoot;
									frameX.TransformationMatrix = frameX.transformPrev = Matrix.Identity;
								}
							}
						}
					}
					// Each set in the selected scene is cleared, including sets skipped by the
					// check above.
					set.Clear();
				}
			}
			//bind frame to pose

			private void CreateFrameKey(Model model, int timeScaleReading)
			{
				// Writes one step at the given sample index for frames in the bone action's table.
				// At index 0 every frame gets a step so the pose starts complete; later only
				// frames flagged as animating do.
				Character aniCharacter = model.aniCharacter;
				foreach(FrameDerived frame in aniCharacter.boneAction.frameActionsHashtable.Keys)
				{
					if(timeScaleReading == 0 || frame.generalFlag)
					{
						FrameAction frameAction = (FrameAction)aniCharacter.boneAction.frameActionsHashtable[frame];
						FrameActionStep frameActionStep = new FrameActionStep();
						frameActionStep.timeScaleReading = timeScaleReading;
						frameActionStep.parent = frameAction;
						frameActionStep.boneActionSettings = new BoneActionSettings();
						//need to format for an accurate BoneActionSettings value for most accurate replication
						//we're interpreting back to BoneActionSettings for efficiency
						//we need to take scaling into account for each frame, because Collada stores 
						//scaling on the frame transform matrix
						//each frame that has a Scale animation applied to it
						//we'll correct for its original scaling, by dividing its new scaling by its original scaling for all three axis
						frameActionStep.boneActionSettings.parentBoundaryAngle = 0;
                        // In this mode the scale on each axis is the length of the current
                        // matrix's rotation row, after the parent's scale is applied, divided by
                        // the same row length in the original matrix. Each row is then divided by
                        // that factor, so it regains its original length. For example, a current X
                        // row of length 2 against an original length of 1 gives vScale.X = 2 and
                        // halves the row.
                        if (traditionalAnimationScaling)
                        {
                            // Matrix is a value type, so this is a copy and the multiplication
                            // does not touch the frame itself.
                            Matrix matrix = frame.TransformationMatrix;
                            if (frame.parentFrame != null)
                            {
                                matrix *= Matrix.Scaling(frame.parentFrame.vScale);
                            }                        
                            Vector3 vX = new Vector3(matrix.M11, matrix.M12, matrix.M13);
                            Vector3 vY = new Vector3(matrix.M21, matrix.M22, matrix.M23);
                            Vector3 vZ = new Vector3(matrix.M31, matrix.M32, matrix.M33);

                            Matrix matrixOrig = (Matrix)model.aniFrame_originalMatrix_table[frame];
                            Vector3 vXOrig = new Vector3(matrixOrig.M11, matrixOrig.M12, matrixOrig.M13);
                            Vector3 vYOrig = new Vector3(matrixOrig.M21, matrixOrig.M22, matrixOrig.M23);
                            Vector3 vZOrig = new Vector3(matrixOrig.M31, matrixOrig.M32, matrixOrig.M33);

                            frame.vScale = new Vector3((vX.Length() / vXOrig.Length()), (vY.Length() / vYOrig.Length()), (vZ.Length() / vZOrig.Length()));

                            //now, we're going to figure out what the BoneAction value for transformPrev should be
                            //it's acounts for the original lack of scaling on the frame, and applies the original scaling
                            //that the frame started with.  Any parent scaling will be applied separately as a result
                            //of our setting of the vScale value for the boneActionSettings of this frameActionStep frame

                            frame.transformPrev.M11 = (matrix.M11 / frame.vScale.X);
                            // The translation row of transformPrev is left as it was; only the 3x3
                            // rotation and scale part is rewritten.
                            frame.transformPrev.M12 = (matrix.M12 / frame.vScale.X);
                            frame.transformPrev.M13 = (matrix.M13 / frame.vScale.X);

                            frame.transformPrev.M21 = (matrix.M21 / frame.vScale.Y);
                            frame.transformPrev.M22 = (matrix.M22 / frame.vScale.Y);
                            frame.transformPrev.M23 = (matrix.M23 / frame.vScale.Y);

                            frame.transformPrev.M31 = (matrix.M31 / frame.vScale.Z);
                            frame.transformPrev.M32 = (matrix.M32 / frame.vScale.Z);
                            frame.transformPrev.M33 = (matrix.M33 / frame.vScale.Z);

                            frameActionStep.boneActionSettings.matrix = frame.transformPrev;
                            frameActionStep.boneActionSettings.vScale = frame.vScale;
                        }
                        else
                        {
                            // Otherwise the frame's previous matrix and scale are keyed as they
                            // are.
                            frameActionStep.boneActionSettings.matrix = frame.transformPrev;
                            frameActionStep.boneActionSettings.vScale = frame.vScale;
                        }
						frameAction.steps.Add(frameActionStep);
						
						// The first step of a frame with no parent is pinned. Its base matrix is
						// its scale times its matrix, and pin data for it is generated at index 0.
						if(timeScaleReading == 0 && frame.parentFrame == null)
						{
							frameActionStep.isPinned = true;
							frameActionStep.combinedToBaseMatrix = new ReferenceMatrix(Matrix.Scaling(frameActionStep.boneActionSettings.vScale) * frameActionStep.boneActionSettings.matrix);
							BoneAction.GeneratePinFrameInfo(aniCharacter.boneAction, frame, 0);
						}
					}
				}
			}

			/// <summary>
			/// Expects the reader on the element's start tag and leaves it on the matching end tag.
			/// Name and IsEmptyElement are read before the attribute loop because, once the reader
			/// sits on an attribute, Name returns the attribute's name. An empty element returns
			/// the identity matrix.
			/// </summary>
			private static Matrix ReadMatrixFromfloat4x4Element(XmlTextReader reader)
			{
				Matrix m = Matrix.Identity;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						switch(reader.NodeType)
						{
							// Nested elements are skipped whole; if several text nodes occur, the
							// last one parsed wins.
							case XmlNodeType.Element:
								string s = reader.Name;
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Text:
								m = ReadMatrixFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								// An end tag with another name, or running out of input, throws,
								// so malformed nesting stops the import.
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return m;
						}
					}
					throw new Exception();
				}
				return m;
			}
			/// <summary>
			/// Same reading pattern as the matrix reader; an empty element yields null rather than
			/// an empty array.
			/// </summary>
			private static float[] ReadFloatArrayFromFloatArrayElement(XmlTextReader reader)
			{
				float[] array = null;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						switch(reader.NodeType)
						{
							case XmlNodeType.Element:
								string s = reader.Name;
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Text:
								array = ReadFloatArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return array;
						}
					}
					throw new Exception();
				}
				return array;
			}
			/// <summary>
			/// Integer version of the array reader; null for an empty element.
			/// </summary>
			private static int[] ReadIntArrayFromIntArrayElement(XmlTextReader reader)
			{
				int[] array = null;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						switch(reader.NodeType)
						{
							case XmlNodeType.Element:
								string s = reader.Name;
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Text:
								array = ReadIntArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return array;
						}
					}
					throw new Exception();
				}
				return array;
			}
			/// <summary>
			/// Unsigned version of the array reader, parsed by ReadUIntArrayFromString; null for an
			/// empty element.
			/// </summary>
			private static uint[] ReadUIntArrayFromIntArrayElement(XmlTextReader reader)
			{
				uint[] array = null;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						switch(reader.NodeType)
						{
							case XmlNodeType.Element:
								string s = reader.Name;
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Text:
								array = ReadUIntArrayFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return array;
						}
					}
					throw new Exception();
				}
				return array;
			}
			/// <summary>
			/// Reads a wrapper element whose value sits in a child float element. Other children
			/// are skipped and text directly inside the wrapper is ignored, so without a float
			/// child the result is 0.
			/// </summary>
			private static float ReadFloatFrom_Element_common_float_or_param_type(XmlTextReader reader)
			{
				float val = 0;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						XmlNodeType nType = reader.NodeType;
						switch(nType)
						{
							case XmlNodeType.Element:
								switch(reader.Name)
								{
									case "float":
										val = ReadFloatFromFloatElement(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return val;
						}
					}
					throw new Exception();
				}
				return val;
			}
			/// <summary>
			/// Reads the text of a float element; an empty element gives 0.
			/// </summary>
			private static float ReadFloatFromFloatElement(XmlTextReader reader)
			{
				float val = 0;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						switch(reader.NodeType)
						{
							case XmlNodeType.Element:
								string s = reader.Name;
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Text:
								// float.Parse uses the invariant culture, so the decimal
								// separator expected is always '.'.
								val = My3DUtil.CorrectFloatValue(float.Parse(reader.Value, CultureInfo.InvariantCulture));
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return val;
						}
					}
					throw new Exception();
				}
				return val;
			}
			/// <summary>
			/// Reads a wrapper element holding a color child; other children, such as textures, are
			/// skipped, and white is returned if no color is found.
			/// </summary>
			private static Color ReadColorFrom_Element_common_color_or_texture_type_Obselete(XmlTextReader reader)
			{
				Color val = Color.White;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						XmlNodeType nType = reader.NodeType;
						switch(nType)
						{
							case XmlNodeType.Element:
								switch(reader.Name)
								{
									case "color":
										val = ReadColorFromColorElement(reader);
										break;
									default:
										SkipElementToEnd(reader);
										break;
								}
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return val;
						}
					}
					throw new Exception();
				}
				return val;
			}

			/// <summary>
			/// Reads the text of a color element; an empty element gives white.
			/// </summary>
			private static Color ReadColorFromColorElement(XmlTextReader reader)
			{
				Color val = Color.White;
				string name = reader.Name;
				bool empty = reader.IsEmptyElement;
				while(reader.MoveToNextAttribute());
				if(!empty)
				{
					while(reader.Read())
					{
						switch(reader.NodeType)
						{
							case XmlNodeType.Element:
								string s = reader.Name;
								SkipElementToEnd(reader);
								break;
							case XmlNodeType.Text:
								val = ReadColorFromString(reader.Value);
								break;
							case XmlNodeType.EndElement:
								if(reader.Name != name)
								{
									throw new Exception();
								}
								return val;
						}
					}
					throw new Exception();
				}
				return val;
			}
			/// <summary>
			/// The text is split into floats and handed to ConvertFloatsToColor.
			/// </summary>
			private static Color ReadColorFromString(string input)
			{
				float[] array = ReadFloatArrayFromString(input);
				return ConvertFloatsToColor(array);
			}
		}
        
	}
	
}
