using System.Data;
using System.Windows.Forms;
using LanlaNor.AnimationDesign;
using Xunit;

namespace LanlaNor.Tests.Store
{
	[Collection("Media folder")]
	public class AnimationPreviewFormTests : System.IDisposable
	{
		public void Dispose()
		{
			StartupFolder.Clean();
		}

		[Fact]
		public void PreviewFormOpensAndRenders()
		{
			System.Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
			StartupFolder.CopyMedia("AnimationDesign");
			DataSet dsCharacter = AnimationStorer.CreateCharacterIndividualDataSet(101);
			using (AnimationPreviewForm form = new AnimationPreviewForm(AnimationStorer.GetCharacterListDataSet(),
				AnimationStorer.GetEngageActionDataSet(), dsCharacter, BoneAction.Type.Standard.ToString(), "Group", "Walk", 101))
			{
				form.Show();
				Application.DoEvents();
				Assert.True(form.Created);
				form.Render();
				form.Close();
			}
		}
	}
}
