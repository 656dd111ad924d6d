// Stand-in for the Tablet PC ink library (Microsoft.Ink), which is Windows-only: a collector
// that paints its ink over the Windows Forms control whose handle it is given.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Ink
{
	/// <summary>
	/// Paints the strokes of its Ink in the control's Paint event, over the control's own image,
	/// while AutoRedraw is true, until it is disposed.
	/// </summary>
	public class InkCollector : IDisposable
	{
		internal Control control;
		internal float pixelsPerInkUnit;
		internal Stroke currentStroke;
		Ink ink = new Ink();
		bool autoRedraw = true;

		public InkCollector(IntPtr handle)
		{
			control = Control.FromHandle(handle);
			using(Graphics g = control.CreateGraphics())
			{
				//ink units are 0.01 mm
				pixelsPerInkUnit = g.DpiX / 2540;
			}
			control.Paint += new PaintEventHandler(controlPaint);
		}

		public Ink Ink
		{
			get { return ink; }
			set
			{
				ink = value;
				control.Invalidate();
			}
		}

		public bool AutoRedraw
		{
			get { return autoRedraw; }
			set
			{
				autoRedraw = value;
				control.Invalidate();
			}
		}

		public void Dispose()
		{
			control.Paint -= new PaintEventHandler(controlPaint);
		}

		private void controlPaint(object sender, PaintEventArgs e)
		{
			if(!autoRedraw)
			{
				return;
			}
			foreach(Stroke stroke in ink.Strokes)
			{
				stroke.Draw(e.Graphics, pixelsPerInkUnit);
			}
			if(currentStroke != null)
			{
				currentStroke.Draw(e.Graphics, pixelsPerInkUnit);
			}
		}
	}
}
