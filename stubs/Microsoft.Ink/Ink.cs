// Stand-in for the Tablet PC ink library (Microsoft.Ink), which is Windows-only: the ink,
// its strokes and the drawing attributes they are drawn with.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Microsoft.Ink
{
	/// <summary>
	/// The strokes collected so far. One Ink can be handed from collector to collector, and
	/// every collector holding it draws the same strokes.
	/// </summary>
	public class Ink
	{
		internal List<Stroke> Strokes = new List<Stroke>();

		public void DeleteStrokes()
		{
			Strokes.Clear();
		}
	}

	/// <summary>
	/// Colour, transparency from 0 (opaque) to 255 (clear) and width in ink units of 0.01 mm.
	/// </summary>
	public class DrawingAttributes
	{
		public Color Color { get; set; } = Color.Black;
		public byte Transparency { get; set; }
		public float Width { get; set; } = 100;

		internal DrawingAttributes Clone()
		{
			return (DrawingAttributes) MemberwiseClone();
		}
	}

	/// <summary>
	/// One stroke: the points in pixels of the control, no more than one pixel apart, and the
	/// attributes it was begun with.
	/// </summary>
	internal class Stroke
	{
		internal List<Point> Points;
		internal DrawingAttributes DrawingAttributes;

		internal Stroke(DrawingAttributes drawingAttributes, List<Point> points)
		{
			DrawingAttributes = drawingAttributes;
			Points = points;
		}

		internal void AddPoint(Point p)
		{
			//fill the gap so that erasing finds every pixel the stroke covers
			if(Points.Count > 0)
			{
				Point last = Points[Points.Count - 1];
				int steps = Math.Max(Math.Abs(p.X - last.X), Math.Abs(p.Y - last.Y));
				for(int i = 1; i < steps; i++)
				{
					Points.Add(new Point(last.X + (p.X - last.X) * i / steps, last.Y + (p.Y - last.Y) * i / steps));
				}
			}
			Points.Add(p);
		}

		internal void Draw(Graphics g, float pixelsPerInkUnit)
		{
			Color color = Color.FromArgb(255 - DrawingAttributes.Transparency, DrawingAttributes.Color);
			float width = Math.Max(1, DrawingAttributes.Width * pixelsPerInkUnit);
			if(Points.Count == 1)
			{
				using(Brush brush = new SolidBrush(color))
				{
					g.FillEllipse(brush, Points[0].X - width / 2, Points[0].Y - width / 2, width, width);
				}
				return;
			}
			using(Pen pen = new Pen(color, width))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				pen.LineJoin = LineJoin.Round;
				g.DrawLines(pen, Points.ToArray());
			}
		}
	}
}
