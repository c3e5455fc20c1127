using System;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// The property dialog of AnimationPropertyForm for a library item without sound files
	/// (studio, project, group, character, skin).
	/// </summary>
	public class ObjectPropertyInfoForm : AnimationPropertyForm
	{
		public ObjectPropertyInfoForm(string itemName,
			string strNumFiles, string strTotalBytes,
			bool itemProtected,
			bool canEditProtection,
			BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
			: base(itemName, strNumFiles, strTotalBytes, "0", "0", itemProtected, canEditProtection, graphicWindow, parentForm)
		{
			this.Text = "Property: " + itemName;
		}
	}
}
