using System.Windows.Forms;
using System.IO;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// A convenient wrapper for the openFileDialog, that stores the current directory.
	/// between uses.
	/// </summary>
	public class MyOpenFileDialog
	{
		private BaseGraphicWindow graphicWindow;
		private System.Windows.Forms.Form activateForm;

		System.Windows.Forms.OpenFileDialog openFileDialog;
		public string FileName { get { return openFileDialog.FileName;} }
		/// <summary>
		/// FileNames holds every chosen file only when multiselect is true. Otherwise it holds at
		/// most one.
		/// </summary>
		public string[] FileNames { get { return openFileDialog.FileNames;} }

		/// <summary>
		/// Filter index to start with (1 is the first filter of the filter string).
		/// </summary>
		public enum BrowseFilterType { All = 1 }

		public MyOpenFileDialog(BaseGraphicWindow graphicWindow, Form activateForm,
								bool usingStoredDirectory,
								string initialDirectory, string  filter, BrowseFilterType filterType,
								bool multiselect, bool restoreDirectory )
			: this(graphicWindow, activateForm, usingStoredDirectory, initialDirectory, filter, (int)filterType,
				multiselect, restoreDirectory) {
		}

		public MyOpenFileDialog(BaseGraphicWindow graphicWindow, Form activateForm,  
								bool usingStoredDirectory,
								string initialDirectory, string  filter, int filterIndex, 
								bool multiselect, bool restoreDirectory ) {

			this.graphicWindow =graphicWindow;
			this.activateForm = activateForm;

			openFileDialog = new OpenFileDialog();
			// graphicWindow is read here only when usingStoredDirectory is true. ShowDialog needs
			// it to be non-null once OK is pressed.
			if (usingStoredDirectory && graphicWindow.currentDirectory != null) {
				openFileDialog.InitialDirectory = graphicWindow.currentDirectory;
			} else {	
				openFileDialog.InitialDirectory = initialDirectory;
			}
			openFileDialog.Filter = filter;
			openFileDialog.FilterIndex = filterIndex;
			openFileDialog.RestoreDirectory = restoreDirectory;
			openFileDialog.Multiselect = multiselect;
		}

		public DialogResult ShowDialog() {
			DialogResult result =  openFileDialog.ShowDialog();
			if (result == DialogResult.OK) {
				// This stores the folder of the file chosen in the dialog.
				// Save dialogs read the same stored folder.
				graphicWindow.currentDirectory = Path.GetDirectoryName(openFileDialog.FileName);
			}
			return result;
		}
	}
}
