using System.Windows.Forms;
using System.IO;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// A convieient wrapper for the saveFileDialog, that stores the directory
	/// so you don't have to make up your own directory each time.
	/// </summary>
	public class MySaveFileDialog
	{
		private BaseGraphicWindow graphicWindow;
		private System.Windows.Forms.Form activateForm;

		System.Windows.Forms.SaveFileDialog saveFileDialog;
		public string FileName { get {return saveFileDialog.FileName;} }

		public MySaveFileDialog(BaseGraphicWindow graphicWindow, Form activateForm,  
								bool usingStoredDirectory,
								string initialDirectory, string  filter, int filterIndex, 
								bool restoreDirectory)
			: this (null, graphicWindow, activateForm, usingStoredDirectory, initialDirectory,
					filter, filterIndex, restoreDirectory) {
		}

		/// <summary>
		/// Filter index to start with (1 is the first filter of the filter string).
		/// </summary>
		public enum Filter { FILE_INFO = 1 }

		public MySaveFileDialog(string fileNameIn,
								BaseGraphicWindow graphicWindow, Form activateForm,
								bool usingStoredDirectory,
			string initialDirectory, string filter, Filter filterType,
			bool restoreDirectory )
			: this (fileNameIn, graphicWindow, activateForm, usingStoredDirectory, initialDirectory,
					filter, (int)filterType, restoreDirectory) {
		}

		public MySaveFileDialog(string fileNameIn, 
								BaseGraphicWindow graphicWindow, Form activateForm,  
								bool usingStoredDirectory,
			string initialDirectory, string filter, int filterIndex, 
			bool restoreDirectory ) {

			this.graphicWindow =graphicWindow;
			this.activateForm = activateForm;

			saveFileDialog = new SaveFileDialog();
			// I had to add this, for the filter to operate properly,
			// that is, even if you don't use a default file name.
			saveFileDialog.FileName = fileNameIn;

			// graphicWindow is read here only when usingStoredDirectory is true. ShowDialog still
			// needs it to be non-null whenever the user presses OK.
			if (usingStoredDirectory && graphicWindow.currentDirectory != null) {
				saveFileDialog.InitialDirectory = graphicWindow.currentDirectory;
			} else {	
				saveFileDialog.InitialDirectory = initialDirectory;
			}
			saveFileDialog.Filter = filter;
			saveFileDialog.FilterIndex = filterIndex;
			saveFileDialog.RestoreDirectory = restoreDirectory;
		}

		public DialogResult ShowDialog() {
			DialogResult result = saveFileDialog.ShowDialog();
			if (result == DialogResult.OK) {
				// The folder is stored on the shared graphic window, so later open and save
				// dialogs start from it. The value is the folder of the file chosen in the
				// dialog.
				graphicWindow.currentDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
			}
			return result;
		}
	}
}
