using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanlaNor.AnimationDesign
{
	/// <summary>
	/// Colour picker: starts at the given colour with the given custom colours; the picked colour
	/// is in color after OK.
	/// </summary>
	public class SelectColorForm : ColorDialog
	{
		public Color color
		{
			get { return this.Color; }
		}

		public SelectColorForm(Color initialColor, int[] customColors, BaseGraphicWindow graphicWindow, FrontOperationForm parentForm)
		{
			this.Color = initialColor;
			this.CustomColors = customColors;
			this.FullOpen = true;
		}
	}
}
