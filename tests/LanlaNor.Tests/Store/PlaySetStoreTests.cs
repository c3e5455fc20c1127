using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Microsoft.DirectX;
using LanlaNor.AnimationDesign;
using LanlaNor.AnimationPlay;
using Xunit;

namespace LanlaNor.Tests.Store
{
	[Collection("Media folder")]
	public class PlaySetStoreTests : IDisposable
	{
		public void Dispose()
		{
			StartupFolder.Clean();
		}

		[Fact]
		public void PlaySetWithAnEngagedPartnerLoadsBack()
		{
			DataTable studios = EmptyPlayData();
			AnimationPlaySet playSet = new AnimationPlaySet();
			MasterCharacterInfo hero = new MasterCharacterInfo("Hero", "hero-guid", "skin-guid", Matrix.Identity, 1f);
			hero.hintEngageCharacterInfos = new System.Collections.ArrayList();
			hero.hintEngageCharacterInfos.Add(new SlaveCharacterInfo("Partner", "partner-guid", "partner-skin"));
			playSet.characterInfos.Add(hero);

			CharacterAnimationPlayStorer.AddAnimationPlayDataSet(CharacterAnimationPlayStorer.GetAnimationPlayBaseDataSet(),
				studios, false, "PlayStudio", "Project", "Group", "Engaged", playSet);
			AnimationPlaySet back = CharacterAnimationPlayStorer.GetAnimationSet(
				CharacterAnimationPlayStorer.GetAnimationPlayBaseDataSet(), studios, "PlayStudio", "Project", "Group", "Engaged");

			MasterCharacterInfo heroBack = (MasterCharacterInfo)Assert.Single(back.characterInfos);
			CharacterInfo partner = (CharacterInfo)Assert.Single(heroBack.hintEngageCharacterInfos);
			Assert.Equal("Partner", partner.characterName);
			Assert.Same(heroBack, partner.parentCharacterInfo);
		}

		static DataTable EmptyPlayData()
		{
			string playData = Path.Combine(StartupFolder.Media, "Animation Play Data");
			foreach (string folder in new string[] { "Base Data Set", "Base Data Set Spare", "Play Sets" })
			{
				if (Directory.Exists(Path.Combine(playData, folder)))
				{
					Directory.Delete(Path.Combine(playData, folder), true);
				}
			}
			AnimationStorer.AddStudioEntry(null, "PlayStudio", "", "", Guid.NewGuid().ToString());
			return AnimationStorer.GetStudioListTable();
		}

		[Fact]
		public void StoredPlaySetLoadsBack()
		{
			DataTable studios = EmptyPlayData();
			DataSet list = CharacterAnimationPlayStorer.GetAnimationPlayBaseDataSet();

			AnimationPlaySet playSet = new AnimationPlaySet();
			MasterCharacterInfo hero = new MasterCharacterInfo("Hero", "hero-guid", "skin-guid", Matrix.Translation(1, 2, 3), 2f);
			hero.cameraSetting = new CharacterInfo.CameraSetting(new Vector3(0, 1, -5), new Vector3(0, 1, 0), new Vector3(0, 1, 0));
			hero.animationInfos.Add(new MainAnimationInfo(hero, "Walk", "walk-guid", BoneAction.Type.Standard));
			hero.animationInfos.Add(new EmbededAnimationInfo(hero, "Smile", "smile-guid", BoneAction.Type.Embeded));
			playSet.characterInfos.Add(hero);

			CharacterAnimationPlayStorer.AddAnimationPlayDataSet(list, studios, false, "PlayStudio", "Project", "Group", "Set", playSet);
			AnimationPlaySet back = CharacterAnimationPlayStorer.GetAnimationSet(
				CharacterAnimationPlayStorer.GetAnimationPlayBaseDataSet(), studios, "PlayStudio", "Project", "Group", "Set");

			Assert.NotNull(back);
			Assert.False(string.IsNullOrEmpty(back.setGuid));
			MasterCharacterInfo heroBack = (MasterCharacterInfo)Assert.Single(back.characterInfos);
			Assert.Equal("Hero", heroBack.characterName);
			Assert.Equal("skin-guid", heroBack.meshGuid);
			Assert.Equal(2f, heroBack.startScale);
			Assert.Equal(3f, heroBack.startMatrix.M43);
			Assert.Equal(-5f, heroBack.cameraSetting.vEyePoint.Z);
			Assert.Equal(2, heroBack.animationInfos.Count);
			Assert.IsType<MainAnimationInfo>(heroBack.animationInfos[0]);
			EmbededAnimationInfo smile = Assert.IsType<EmbededAnimationInfo>(heroBack.animationInfos[1]);
			Assert.Equal("Smile", smile.aniName);
		}
	}
}
