/*
 * Samples animation from a source character into a second character built for the animation set's
 * character ID. It saves both characters' frame state first and restores it afterwards. It also
 * reads and writes a binary file of bone-name pairs that match frames between two character IDs.
 * The file holds the tag "BMDF", an int header length, a unit count, and one directory entry per
 * unit: two IDs, a data offset and a pair count. The pairs, as length-prefixed names, sit at those
 * offsets. Saving reads every stored unit, drops any for the same ID pair, puts the new unit first
 * and rewrites the whole file. Four small classes hold export options.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;


namespace LanlaNor.AnimationDesign
{
	public partial class ModelFormatConverter
	{
		public partial class AnimationSampler
		{
			bool productRegistered;
			BaseGraphicWindow graphicWindow;
			Character character;
			AnimationSet aniSet;
			bool convertToLeftHanded;
			Matrix convertMat;

			/// <summary>
			/// Cleared whenever sampling throws, so a failed run leaves it empty rather than
			/// holding partial data.
			/// </summary>
			public Hashtable framePoseInfoHolderTable = new Hashtable();

			public AnimationSampler(
				bool productRegistered,
				BaseGraphicWindow graphicWindow, 
				Character character, 
				AnimationSet aniSet, 
				bool convertToLeftHanded,
				Matrix convertMat)
			{
				this.productRegistered = productRegistered;
				this.graphicWindow = graphicWindow;
				this.character = character;
				this.aniSet = aniSet;
				this.convertToLeftHanded = convertToLeftHanded;
				this.convertMat = convertMat;

			}

			/// <summary>
			/// The ref parameter lets the caller keep the built character between calls. It is
			/// rebuilt, and the old one disposed, only when it is null or its characterID differs
			/// from aniSet.characterID.
			/// </summary>
			public void SampleData(ref Character animationCharacter)
			{
				try
				{
					if(animationCharacter == null || animationCharacter.characterID != aniSet.characterID)
					{
						if(animationCharacter != null)
						{
							animationCharacter.Dispose();
						}
						// Built from the animation set's character and mesh IDs, then flagged as
						// being modified and as used for extracting animation.
						animationCharacter = AnimationStorer.CreateCharacter(true, null, null, false, false, aniSet.characterID, aniSet.meshID, graphicWindow, null);
						animationCharacter.isInModifying = true;
						animationCharacter.isForExtractingAnimation = true;
						if(!animationCharacter.InitializeCharacter(graphicWindow.device))
						{
							// Leaves the caller's reference null, so nothing is sampled and the
							// next call tries to create it again.
							animationCharacter = null;
						}
					}

					if(animationCharacter != null)
					{
						// Magic for fixing a bug under dx or .net
						Vector3 tempFix1 = character.vScale;
						Matrix tempFix2 = character.baseMatrix;
						// Snapshot of each frame's previous transform. It is written back into
						// both transformPrev and TransformationMatrix after sampling, so the
						// source pose is left as it was.
						Matrix[] tempFix3 = new Matrix[character.allFrames.Length];
						for(int i = 0; i < character.allFrames.Length; i++)
							tempFix3[i] = character.allFrames[i].transformPrev;
						character.UpdateFrameMatrices();

						Vector3 tempFix11 = animationCharacter.vScale;
						Matrix tempFix12 = animationCharacter.baseMatrix;
						Matrix[] tempFix13 = new Matrix[animationCharacter.allFrames.Length];
						for(int i = 0; i < animationCharacter.allFrames.Length; i++)
							tempFix13[i] = animationCharacter.allFrames[i].transformPrev;
						animationCharacter.UpdateFrameMatrices();

						// extract animation data from the characterPairs
						try
						{
							// This inner catch only clears the table, so the restore steps below
							// still run and both characters are reset even when sampling fails.
							PlayBoneActionToRetrieveSampleData(character, animationCharacter, aniSet);
						}
						catch(Exception err)
						{
							if (graphicWindow.Debuging)
							{
								MessageBox.Show(err.ToString());
							}
							framePoseInfoHolderTable.Clear();
						}

						character.vScale = tempFix1;
						character.baseMatrix = tempFix2;
						for(int i = 0; i < character.allFrames.Length; i++)
						{
							// Per-frame scale is not saved. It is reset to 1,1,1, and
							// UpdateFrameMatrices then recomputes the combined matrices from the
							// restored transforms.
							character.allFrames[i].transformPrev = character.allFrames[i].TransformationMatrix = tempFix3[i];
							character.allFrames[i].vScale = new Vector3(1f, 1f, 1f);
						}
						character.UpdateFrameMatrices();

						animationCharacter.vScale = tempFix11;
						animationCharacter.baseMatrix = tempFix12;
						for(int i = 0; i < animationCharacter.allFrames.Length; i++)
						{
							animationCharacter.allFrames[i].transformPrev = animationCharacter.allFrames[i].TransformationMatrix = tempFix13[i];
							animationCharacter.allFrames[i].vScale = new Vector3(1f, 1f, 1f);
						}
						animationCharacter.UpdateFrameMatrices();
					}
				}

				catch(Exception err)
				{
					// Reached for creation or initialisation failures, and for any error outside
					// the inner try. Here the restore steps are skipped.
					if (graphicWindow.Debuging)
					{
						MessageBox.Show(err.ToString());
					}
					framePoseInfoHolderTable.Clear();
				}
			}
		}

		private class CharacterNamePareManager
		{
			/// <summary>
			/// Caps the directory entries read, and the units written, at 200.
			/// </summary>
			static int maxNumUnits = 200;

			/// <summary>
			/// Skips the tag without checking it. It takes the first directory entry whose ID pair
			/// matches in either order, and reverse swaps the name columns so the A list always
			/// belongs to characterIDA. Errors are swallowed, leaving the lists empty or partly
			/// filled.
			/// </summary>
			public static void GetCharacterNamePare_Obselete(int characterIDA, int characterIDB, out ArrayList frameNamesA, out ArrayList frameNamesB)
			{
				frameNamesA = new ArrayList();
				frameNamesB = new ArrayList();

				bool reverse = false;

				try
				{
					string filePath = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\BoneMatchData.bmd";
					FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
					try
					{
						Byte[] chunk = new Byte[4];
						fs.Read(chunk, 0, 4);

						// currentPosInFile
						int currentPosInFile=(int)fs.Position;

						// totalLengthFromPos
						int totalLengthFromPos=ReadInt(fs);

						// numObjects
						int numObjects=ReadInt(fs);

						// locate the nameset
						int namesetPosInFile=-1, namesets=-1;
						for(int i = 0; i < System.Math.Min(numObjects, maxNumUnits); i++)
						{
							int characterIDA4File=ReadInt(fs);
							int characterIDB4File=ReadInt(fs);
							namesetPosInFile=ReadInt(fs);
							namesets=ReadInt(fs);
							if(characterIDA4File==characterIDA && characterIDB4File==characterIDB)
							{
								reverse = false;
								break;
							}
							else if(characterIDA4File==characterIDB && characterIDB4File==characterIDA)
							{
								reverse = true;
								break;
							}
						}

						if(namesetPosInFile>0 && namesets>0)
						{
							fs.Position=namesetPosInFile;
							// Reads at most 10000 pairs and 100 chars per name. Each pair is two
							// names, and a length of -1 yields a null name.
							for(int i = 0; i < System.Math.Min(10000, namesets); i++)
							{
								for(int j = 0; j < 2; j++)
								{
									string frameName=null;
									int nameLength=ReadInt(fs);
									if(nameLength>-1)
									{
										frameName=string.Empty;
										for(int k = 0; k < System.Math.Min(100, nameLength); k++)
										{
											frameName+=ReadChar(fs);
										}
									}
									if(reverse)
									{
										if(j==0)
											frameNamesB.Add(frameName);
										else
											frameNamesA.Add(frameName);
									}
									else
									{
										if(j==0)
											frameNamesA.Add(frameName);
										else
											frameNamesB.Add(frameName);
									}
								}
							}
						}
					}
					catch
					{
					}
					fs.Close();
				}
				catch
				{
				}
			}

			/// <summary>
			/// Gives name lists only when exactly one unit was found. A failed read (null lists) or
			/// no match returns two empty lists.
			/// </summary>
			public static void GetCharacterNamePare(int characterIDA, int characterIDB, out ArrayList frameNamesA, out ArrayList frameNamesB)
			{
				frameNamesA = new ArrayList();
				frameNamesB = new ArrayList();

				ArrayList characterIDsA;
				ArrayList characterIDsB;
				ArrayList arNamesA;
				ArrayList arNamesB;
				CharacterNamePareManager.RetrieveFromFile(characterIDA, characterIDB, out characterIDsA, out characterIDsB, out arNamesA, out arNamesB);
				if(characterIDsA != null && characterIDsA.Count == 1)
				{
					frameNamesA = (ArrayList)arNamesA[0];
					frameNamesB = (ArrayList)arNamesB[0];
				}
			}

			/// <summary>
			/// With both IDs set, it collects only the first entry matching the pair in either
			/// order. If either ID is -1, it collects every entry, up to 200. The four outputs are
			/// parallel lists, and any failure sets all of them to null.
			/// </summary>
			private static void RetrieveFromFile(int characterIDA, int characterIDB, out ArrayList characterIDsA, out ArrayList characterIDsB, out ArrayList arNamesA, out ArrayList arNamesB)
			{
				characterIDsA = new ArrayList();
				characterIDsB = new ArrayList();
				arNamesA = new ArrayList();
				arNamesB = new ArrayList();

				try
				{
					string filePath = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\BoneMatchData.bmd";
					FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
					try
					{
						Byte[] chunk = new Byte[4];
						fs.Read(chunk, 0, 4);
						// A missing tag aborts the read through the catch, so every output becomes
						// null.
						if(chunk[0] != 'B' || chunk[1] != 'M' || chunk[2] != 'D' || chunk[3] != 'F')
							throw new Exception();

						int currentPosInFile=(int)fs.Position;
						// These values are read only to move the stream past the header fields.
						int totalLengthFromPos=ReadInt(fs);
						int numObjects=ReadInt(fs);

						// locate the nameset
						ArrayList namesetPosInFileList = new ArrayList();
						ArrayList namesetsList = new ArrayList();
						bool reverse = false;
						for(int i = 0; i < System.Math.Min(numObjects, maxNumUnits); i++)
						{
							int characterIDA4File=ReadInt(fs);
							int characterIDB4File=ReadInt(fs);
							int namesetPosInFile=ReadInt(fs);
							int namesets=ReadInt(fs);

							if(characterIDA!=-1 && characterIDB!=-1)
							{
								if((characterIDA4File==characterIDA && characterIDB4File==characterIDB) ||
									(characterIDA4File==characterIDB && characterIDB4File==characterIDA))
								{
									namesetPosInFileList.Add(namesetPosInFile);
									namesetsList.Add(namesets);
									characterIDsA.Add(characterIDA4File);
									characterIDsB.Add(characterIDB4File);

									// A match in stored order stops with reverse false. For a
									// request of (5,9) against a stored entry (9,5), reverse
									// becomes true, so the first name of each pair goes into the B
									// list.
									if(characterIDA4File==characterIDA)
										break;
									else if(characterIDA4File==characterIDB && characterIDB4File==characterIDA)
									{
										reverse = true;
										break;
									}
								}
							}
							else
							{
								namesetPosInFileList.Add(namesetPosInFile);
								namesetsList.Add(namesets);
								characterIDsA.Add(characterIDA4File);
								characterIDsB.Add(characterIDB4File);
							}
						}

						// load the name pares
						for(int sCount = 0; sCount < characterIDsA.Count; sCount++)
						{
							int namesetPosInFile=(int)namesetPosInFileList[sCount];
							int namesets=(int)namesetsList[sCount];

							// An entry with a non-positive offset or pair count aborts the whole
							// read, not just that entry.
							if(namesetPosInFile>0 && namesets>0)
							{
								ArrayList frameNamesA=new ArrayList();
								ArrayList frameNamesB=new ArrayList();

								fs.Position=namesetPosInFile;
								for(int i = 0; i < System.Math.Min(10000, namesets); i++)
								{
									for(int j = 0; j < 2; j++)
									{
										string frameName=null;
										int nameLength=ReadInt(fs);
										if(nameLength>-1)
										{
											frameName=string.Empty;
											for(int k = 0; k < System.Math.Min(100, nameLength); k++)
											{
												frameName+=ReadChar(fs);
											}
										}

										if(characterIDA!=-1 && characterIDB!=-1)
										{
											if(reverse)
											{
												if(j==0)
													frameNamesB.Add(frameName);
												else
													frameNamesA.Add(frameName);
											}
											else
											{
												if(j==0)
													frameNamesA.Add(frameName);
												else
													frameNamesB.Add(frameName);
											}
										}
										else
										{
											// When listing all entries, names keep the stored
											// order, matching characterIDsA and characterIDsB.
											if(j==0)
												frameNamesA.Add(frameName);
											else
												frameNamesB.Add(frameName);
										}
									}
								}
								arNamesA.Add(frameNamesA);
								arNamesB.Add(frameNamesB);
							}
							else
								throw new Exception();
						}
					}
					catch
					{
						characterIDsA=null;
						characterIDsB=null;
						arNamesA=null;
						arNamesB=null;
					}
					fs.Close();
				}
				catch
				{
					characterIDsA=null;
					characterIDsB=null;
					arNamesA=null;
					arNamesB=null;
				}
			}

			/// <summary>
			/// The new unit goes first, followed by stored units for other ID pairs, up to 200 in
			/// total. If the stored data can't be read, the file is rewritten holding only the new
			/// unit. namesA and namesB are paired by index.
			/// </summary>
			public static void WriteCharacterNamePareUnit(Character characterA, Character characterB, ArrayList namesA, ArrayList namesB)
			{
				try
				{
					CharacterNamePareUnit curCharacterNamePareUnit = new CharacterNamePareUnit(characterA.characterID, characterB.characterID, namesA, namesB);
					ArrayList characterNamePareUnits = new ArrayList();
					characterNamePareUnits.Add(curCharacterNamePareUnit);

					ArrayList characterIDsA;
					ArrayList characterIDsB;
					ArrayList arNamesA;
					ArrayList arNamesB;
					CharacterNamePareManager.RetrieveFromFile(-1, -1, out characterIDsA, out characterIDsB, out arNamesA, out arNamesB);
					if(characterIDsA != null)
					{
						for(int i = 0; i < characterIDsA.Count; i++)
						{
							int characterIDA = (int)characterIDsA[i];
							int characterIDB = (int)characterIDsB[i];
							ArrayList namesAA = (ArrayList)arNamesA[i];
							ArrayList namesBB = (ArrayList)arNamesB[i];

							// characterIDA and characterIDB mustn't be the same as the input
							if(characterIDA!=characterA.characterID || characterIDB!=characterB.characterID)
							{
								// Together with the check above, this also drops the entry stored
								// as (B,A), so a pair never appears twice in either order.
								if(characterIDA!=characterB.characterID || characterIDB!=characterA.characterID)
								{
									CharacterNamePareUnit characterNamePareUnit = new CharacterNamePareUnit(characterIDA, characterIDB, namesAA, namesBB);
									characterNamePareUnits.Add(characterNamePareUnit);
									if(characterNamePareUnits.Count >= CharacterNamePareManager.maxNumUnits)
										break;
								}
							}
						}
					}

					WriteCharacterNamePareUnits(characterNamePareUnits);
				}
				catch
				{
				}
			}

			/// <summary>
			/// Writes the directory with zero placeholders for the header length and for each
			/// unit's data offset. It records each offset placeholder's position in
			/// dataPosInfoInFile, then seeks back to fill them in once the real positions are
			/// known.
			/// </summary>
			private static void WriteCharacterNamePareUnits(ArrayList characterNamePareUnits)
			{
				try
				{
					string filePath = Application.StartupPath + "\\Media\\Animation Data\\Base Data Sets\\BoneMatchData.bmd";
					FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
					BinaryWriter bw = new BinaryWriter(fs);
					try
					{
						// With the writer's default UTF-8 encoding these four chars take four
						// bytes, which is what the reader's byte check expects.
						bw.Write(new char[]{'B', 'M', 'D', 'F'});

						long lenghPositionInFile = fs.Position;
						bw.Write(0);
						bw.Write(characterNamePareUnits.Count);
						foreach(CharacterNamePareUnit characterNamePareUnit in characterNamePareUnits)
						{
							bw.Write(characterNamePareUnit.characterIDA);
							bw.Write(characterNamePareUnit.characterIDB);
							characterNamePareUnit.dataPosInfoInFile = (int)fs.Position;
							bw.Write(0);
							bw.Write(characterNamePareUnit.namePares.Count);
						}

						{
							// add the custom data
							int curPos = (int)fs.Position;
							fs.Position=(int)lenghPositionInFile;
							// Counts from the length field to the end of the directory. With 2
							// units that is 4 + 4 + 2 × 16 = 40.
							bw.Write((int)(curPos-lenghPositionInFile));
							fs.Position=curPos;

							foreach(CharacterNamePareUnit characterNamePareUnit in characterNamePareUnits)
							{
								int curPosInFile=(int)fs.Position;
								// Patches this unit's offset placeholder with where its names
								// start, then returns to write them there.
								fs.Position=(int)characterNamePareUnit.dataPosInfoInFile;
								bw.Write(curPosInFile);
								fs.Position=curPosInFile;

								foreach(CharacterNamePareUnit.NamePare namePare in characterNamePareUnit.namePares)
								{
									if(namePare.nameA == null)
									{
										bw.Write(-1);
									}
									else
									{
										// The length counts chars, and each char is then written
										// through the writer's encoding.
										bw.Write(namePare.nameA.Length);
										for(int i = 0; i < namePare.nameA.Length; i++)
										{
											bw.Write(namePare.nameA[i]);
										}
									}

									if(namePare.nameB == null)
									{
										bw.Write(-1);
									}
									else
									{
										bw.Write(namePare.nameB.Length);
										for(int i = 0; i < namePare.nameB.Length; i++)
										{
											bw.Write(namePare.nameB[i]);
										}
									}
								}
							}
						}
					}
					catch
					{
					}
					fs.Close();
					bw.Close();
				}
				catch
				{
				}
			}

			/// <summary>
			/// dataPosInfoInFile only holds the position of the offset placeholder while the file
			/// is being written.
			/// </summary>
			private class CharacterNamePareUnit
			{
				public int dataPosInfoInFile;
				public int characterIDA;
				public int characterIDB;
				public ArrayList namePares = new ArrayList();

				public class NamePare
				{
					public string nameA;
					public string nameB;

					public NamePare(string nameA, string nameB)
					{
						this.nameA = nameA;
						this.nameB = nameB;
					}
				}

				/// <summary>
				/// Pairs names by index over namesA's count, so namesB needs at least that many
				/// entries.
				/// </summary>
				public CharacterNamePareUnit(int characterIDA, int characterIDB, ArrayList namesA, ArrayList namesB)
				{
					this.characterIDA = characterIDA;
					this.characterIDB = characterIDB;
					for(int i = 0; i < namesA.Count; i++)
					{
						namePares.Add(new NamePare((string)namesA[i], (string)namesB[i]));
					}
				}
			}
		}

		/// <summary>
		/// Plain field holders with no behaviour of their own. Fields without an initialiser
		/// default to 0 or false.
		/// </summary>
		public class SceneExportUserCustomSettings
		{
			public int upAxisType = 0;

			public int rotationStyle;

			public int output_unit = 0;
			public int output_unit_term;
		}

		public class ColladaUserCustomSettings
		{
			public int upAxisType = 0;
			public int rotationStyle;
			public bool polylist_output = false;

			public int output_unit = 0;
			public int output_unit_term;
			public int aniScalingStyle;
		}

		public class SMDUserCustomSettings
		{
			public int upAxisType = 0;
			public bool attachAllMeshesToRootBone = false;
		}

		public class MD5UserCustomSettings
		{
			public int upAxisType = 0;
		}
	}
}
