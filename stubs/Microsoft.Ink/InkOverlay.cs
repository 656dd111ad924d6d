// Stand-in for the Tablet PC ink library (Microsoft.Ink), which is Windows-only: an overlay
// that takes ink and erases it with the mouse on the Windows Forms control whose handle it is
// given.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Ink
{
	public enum InkOverlayEditingMode
	{
		Ink,
		Delete
	}

	public enum InkOverlayEraserMode
	{
		StrokeErase,
		PointErase
	}

	/// <summary>
	/// The pen or mouse behind the packets. A mouse is never an inverted pen.
	/// </summary>
	public class Cursor
	{
		public bool Inverted
		{
			get { return false; }
		}
	}

	public class InkCollectorStrokeEventArgs : CancelEventArgs
	{
	}

	public class CancelMouseEventArgs : MouseEventArgs
	{
		public CancelMouseEventArgs(MouseEventArgs e) : base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
		{
		}
	}

	public class InkCollectorNewInAirPacketsEventArgs : EventArgs
	{
		public Cursor Cursor { get; } = new Cursor();
	}

	public delegate void InkCollectorStrokeEventHandler(object sender, InkCollectorStrokeEventArgs e);
	public delegate void InkCollectorMouseDownEventHandler(object sender, CancelMouseEventArgs e);
	public delegate void InkCollectorNewInAirPacketsEventHandler(object sender, InkCollectorNewInAirPacketsEventArgs e);

	/// <summary>
	/// While enabled, a press on the control begins a stroke (EditingMode Ink) or erases under
	/// an eraser EraserWidth ink units wide (EditingMode Delete).
	/// </summary>
	public class InkOverlay : InkCollector
	{
		public DrawingAttributes DefaultDrawingAttributes { get; set; } = new DrawingAttributes();
		public InkOverlayEditingMode EditingMode { get; set; }
		public InkOverlayEraserMode EraserMode { get; set; }
		public int EraserWidth { get; set; } = 100;

		public event InkCollectorStrokeEventHandler Stroke;
		public event InkCollectorMouseDownEventHandler MouseDown;
		public event InkCollectorNewInAirPacketsEventHandler NewInAirPackets;

		System.Windows.Forms.Cursor cursor = Cursors.Default;
		bool enabled;
		bool erasing;
		Point lastPoint;

		public InkOverlay(IntPtr handle) : base(handle)
		{
			control.MouseDown += new MouseEventHandler(controlMouseDown);
			control.MouseMove += new MouseEventHandler(controlMouseMove);
			control.MouseUp += new MouseEventHandler(controlMouseUp);
		}

		public System.Windows.Forms.Cursor Cursor
		{
			get { return cursor; }
			set
			{
				cursor = value;
				showCursor();
			}
		}

		/// <summary>
		/// Turning the overlay off drops the stroke in progress; the strokes taken in are still
		/// painted while AutoRedraw is true.
		/// </summary>
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				if(!enabled && (currentStroke != null || erasing))
				{
					currentStroke = null;
					erasing = false;
					control.Invalidate();
				}
				showCursor();
			}
		}

		private void showCursor()
		{
			control.Cursor = enabled ? cursor : Cursors.Default;
		}

		private void controlMouseDown(object sender, MouseEventArgs e)
		{
			if(!enabled)
			{
				return;
			}
			if(MouseDown != null)
			{
				MouseDown(this, new CancelMouseEventArgs(e));
			}
			if(currentStroke != null || erasing)
			{
				return;
			}
			lastPoint = e.Location;
			if(EditingMode == InkOverlayEditingMode.Ink)
			{
				currentStroke = new Stroke(DefaultDrawingAttributes.Clone(), new List<Point>());
				currentStroke.AddPoint(e.Location);
				invalidate(e.Location, e.Location, currentStroke.DrawingAttributes.Width);
			}
			else
			{
				erasing = true;
				erase(e.Location, e.Location);
			}
		}

		private void controlMouseMove(object sender, MouseEventArgs e)
		{
			if(!enabled)
			{
				return;
			}
			if(currentStroke != null)
			{
				currentStroke.AddPoint(e.Location);
				invalidate(lastPoint, e.Location, currentStroke.DrawingAttributes.Width);
			}
			else if(erasing)
			{
				erase(lastPoint, e.Location);
			}
			else if(e.Button == MouseButtons.None && NewInAirPackets != null)
			{
				NewInAirPackets(this, new InkCollectorNewInAirPacketsEventArgs());
			}
			lastPoint = e.Location;
		}

		private void controlMouseUp(object sender, MouseEventArgs e)
		{
			erasing = false;
			if(!enabled || currentStroke == null)
			{
				return;
			}
			Stroke stroke = currentStroke;
			currentStroke = null;
			InkCollectorStrokeEventArgs args = new InkCollectorStrokeEventArgs();
			if(this.Stroke != null)
			{
				this.Stroke(this, args);
			}
			//a cancelled stroke is dropped
			if(!args.Cancel)
			{
				Ink.Strokes.Add(stroke);
			}
			control.Invalidate();
		}

		/// <summary>
		/// Erases along the drag from a to b: PointErase removes the points under the eraser and
		/// splits the strokes, StrokeErase removes each stroke it touches.
		/// </summary>
		private void erase(Point a, Point b)
		{
			float radius = Math.Max(1, EraserWidth * pixelsPerInkUnit / 2);
			//the eraser's path, pixel by pixel
			Stroke path = new Stroke(null, new List<Point>());
			path.AddPoint(a);
			path.AddPoint(b);
			List<Stroke> kept = new List<Stroke>();
			bool erased = false;
			foreach(Stroke stroke in Ink.Strokes)
			{
				List<Stroke> pieces = new List<Stroke>();
				Stroke piece = null;
				bool touched = false;
				foreach(Point p in stroke.Points)
				{
					if(path.Points.Exists(q => (p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y) <= radius * radius))
					{
						touched = true;
						piece = null;
					}
					else
					{
						if(piece == null)
						{
							piece = new Stroke(stroke.DrawingAttributes, new List<Point>());
							pieces.Add(piece);
						}
						piece.Points.Add(p);
					}
				}
				if(!touched)
				{
					kept.Add(stroke);
				}
				else if(EraserMode == InkOverlayEraserMode.PointErase)
				{
					kept.AddRange(pieces);
				}
				erased |= touched;
			}
			if(erased)
			{
				Ink.Strokes = kept;
				control.Invalidate();
			}
		}

		private void invalidate(Point a, Point b, float inkWidth)
		{
			Rectangle r = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
			int margin = (int) Math.Ceiling(inkWidth * pixelsPerInkUnit) + 2;
			r.Inflate(margin, margin);
			control.Invalidate(r);
		}
	}
}
