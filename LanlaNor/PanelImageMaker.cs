/*
 * Draws a gauge face into an off-screen 1024x256 ARGB bitmap and writes it to text1.bmp under the
 * application's startup folder. All the work happens in the static MakImage, so no instance is
 * needed.
 */
using System.Windows;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Windows.Forms;

namespace LanlaNor
{
	/// <summary>
	/// Summary description for PanelImageMaker.
	/// </summary>
	public class PanelImageMaker
	{
		public PanelImageMaker()
		{
		}

		//Make an image of a circular gauge and save it as a bitmap
		public static void MakImage()
		{
            Bitmap retImage = new Bitmap(1024, 256, System.Drawing.Imaging.PixelFormat.Format32bppArgb);


            // create a graphics object to draw bitmap
			Graphics graphic1 = Graphics.FromImage(retImage);
			
			graphic1 = Graphics.FromImage(retImage);

            graphic1.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphic1.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            graphic1.TextContrast = 0;


            //draw the outer circular gauge
            int outerDiameter = 255;
            int Ringmargin = 16;
            // Integer division sets the ring count: 255 / 32 gives 7.
            int textMargin = outerDiameter / (2*Ringmargin);
            SolidBrush circleBrush = new SolidBrush(Color.Silver);
            Point _pt = new Point(0, 0);
            Size _sz = new Size(outerDiameter, outerDiameter);
            Rectangle r = new Rectangle(_pt, _sz);

            // Each pass fills and outlines a circle, then moves the corner in by 16 and shrinks
            // both sides by 32, so the diameters run 255, 223, 191, 159, 127, 95, 63.
            for (int j = 0; j < textMargin; j++)
            {
                graphic1.FillEllipse(circleBrush, r);
                graphic1.DrawEllipse(new Pen(Brushes.Black, 1), r);
                _pt = new Point(_pt.X + Ringmargin, _pt.Y + Ringmargin);
                _sz = new Size(_sz.Width - 2 * Ringmargin, _sz.Height - 2 * Ringmargin);
                r = new Rectangle(_pt, _sz);
            }

            // A 4x4 pink marker at (50, 80), drawn over the rings.
            graphic1.FillRectangle(Brushes.Pink, new Rectangle(new Point(50, 80), new Size(4,4)));

            retImage.Save(Application.StartupPath + "\\text1.bmp");
        }
	}
}
