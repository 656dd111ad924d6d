/*
 * Each test opens its own Overlay, draws with real mouse drags on the picture box, picks context
 * menu items or keys, then reads pixels of what the picture box paints. The desktop under the
 * overlay is a white window, so white at a point means no ink there, and black or another colour
 * means a stroke covers it. Disposing the overlay at the end of each test keeps one test's ink out
 * of the next.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace VirtualTransparency.Tests
{
	/// <summary>
	/// The ink stand-in, through Form1's menu, keys and mouse drags on its picture box, over the
	/// white desktop.
	/// </summary>
	public class InkTests
	{
		/// <summary>
		/// Picture box points for a horizontal drag at y 300 from x 200 to 600; checks read the
		/// pixels at x 300, 400 and 500 on it.
		/// </summary>
		static readonly Point[] line = { new Point(200, 300), new Point(400, 300), new Point(600, 300) };
		/// <summary>
		/// The same drag 150 pixels lower, at y 450, so a check at y 450 sees only this stroke.
		/// </summary>
		static readonly Point[] lowerLine = { new Point(200, 450), new Point(400, 450), new Point(600, 450) };

		[Fact]
		public void LeftDragInksAndRightDragDoesNot()
		{
			using(Overlay overlay = new Overlay())
			{
				// Button 1 is the left button, and the stroke must come out black, the colour
				// Form1 starts with.
				overlay.Drag(1, line);
				Overlay.AssertColor(Color.Black, overlay.Picture(), 300, 300);
				// In xdotool, button 3 is the right button. The white pixel at 300, 450 read after
				// Escape shows that this drag took in no ink.
				overlay.Drag(3, lowerLine);
				Overlay.Xdotool("key Escape");
				Overlay.AssertColor(Color.White, overlay.Picture(), 300, 450);
			}
		}

		[Fact]
		public void BlueThenCustomColourTheNextStrokesAndMoveTheCheck()
		{
			using(Overlay overlay = new Overlay())
			{
				// Blue must colour the next stroke and take the check mark from Black.
				overlay.Click("menuContext1Blue");
				overlay.Drag(1, line);
				Overlay.AssertColor(Color.Blue, overlay.Picture(), 300, 300);
				Assert.True(overlay.Get<MenuItem>("menuContext1Blue").Checked);
				Assert.False(overlay.Get<MenuItem>("menuContext1Black").Checked);

				//pick the first base colour with the mouse, then OK
				overlay.Click("menuContext1Custom");
				// The dialog's controls belong to the overlay's thread, so the lookup below runs
				// there through Do.
				Form dialog = overlay.Dialog("Color");
				Point swatch = overlay.Do(() =>
				{
					foreach(Control colours in dialog.Controls)
					{
						// Matched by the runtime type's name. If no such control exists,
						// Point.Empty is returned and the click lands at the screen's corner.
						if(colours.GetType().Name == "BaseColorControl")
						{
							return colours.Controls[0].PointToScreen(new Point(12, 11));
						}
					}
					return Point.Empty;
				});
				Overlay.Xdotool("mousemove " + swatch.X + " " + swatch.Y + " click 1");
				overlay.Answer("Color", "OK");
				Color chosen = overlay.Get<ColorDialog>("colorDialog1").Color;
				// The chosen colour must differ from blue, or the checks below could not tell the
				// new stroke from the first one.
				Assert.NotEqual(Color.Blue.ToArgb(), chosen.ToArgb());

				overlay.Drag(1, lowerLine);
				Bitmap picture = overlay.Picture();
				// The new stroke takes the chosen colour while the first stays blue, so a colour
				// change affects only strokes begun after it.
				Overlay.AssertColor(chosen, picture, 300, 450);
				Overlay.AssertColor(Color.Blue, picture, 300, 300);
				Assert.True(overlay.Get<MenuItem>("menuContext1Custom").Checked);
				Assert.False(overlay.Get<MenuItem>("menuContext1Blue").Checked);
			}
		}

		[Fact]
		public void EraserRemovesPartOfAStrokeAndEraseStrokesAWholeOne()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Drag(1, line);
				overlay.Drag(1, lowerLine);
				overlay.Click("menuContext1Eraser");
				// From y 250 to 350 at x 400, the drag crosses line only at 400, 300 and stays 100
				// pixels short of lowerLine.
				overlay.Drag(1, new Point(400, 250), new Point(400, 350));
				Bitmap picture = overlay.Picture();
				// A white cut point between black ends at 300 and 500 shows the stroke was split,
				// not removed.
				Overlay.AssertColor(Color.White, picture, 400, 300);
				Overlay.AssertColor(Color.Black, picture, 300, 300);
				Overlay.AssertColor(Color.Black, picture, 500, 300);

				//touching the lower line's left end takes all of it, and nothing else
				overlay.Click("menuContext1EraseStrokes");
				// This drag crosses lowerLine near its left end at x 250 and stops 100 pixels
				// below the remains of line.
				overlay.Drag(1, new Point(250, 400), new Point(250, 500));
				picture = overlay.Picture();
				// The point 500, 450 is far from the eraser's path, so white there shows the whole
				// stroke went, not only the touched points.
				Overlay.AssertColor(Color.White, picture, 500, 450);
				Overlay.AssertColor(Color.Black, picture, 300, 300);
			}
		}

		[Fact]
		public void HideInkHidesStrokesAndTakesNoneUntilChosenAgain()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Drag(1, line);
				overlay.Click("menuContext1Hide");
				Overlay.AssertColor(Color.White, overlay.Picture(), 300, 300);
				// Made while the ink is hidden, this drag must add no stroke; once the ink is
				// shown again, the white pixel at 300, 450 confirms it.
				overlay.Drag(1, lowerLine);
				overlay.Click("menuContext1Hide");
				Bitmap picture = overlay.Picture();
				Overlay.AssertColor(Color.Black, picture, 300, 300);
				Overlay.AssertColor(Color.White, picture, 300, 450);

				//a colour chosen while hidden shows the ink again
				overlay.Click("menuContext1Hide");
				// No second Hide click follows, so the drag below can only draw if choosing Blue
				// brought the ink back.
				overlay.Click("menuContext1Blue");
				overlay.Drag(1, lowerLine);
				picture = overlay.Picture();
				Overlay.AssertColor(Color.Black, picture, 300, 300);
				Overlay.AssertColor(Color.Blue, picture, 300, 450);
			}
		}

		[Fact]
		public void ClearRemovesTheInkOnlyOnYes()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Drag(1, line);
				// Ctrl+X asks the same Clear? question as the menu item, and No must keep the
				// stroke.
				overlay.Key("ctrl+x");
				overlay.Answer("Clear?", "No");
				Overlay.AssertColor(Color.Black, overlay.Picture(), 300, 300);
				// Through the menu this time, and Yes must empty the ink.
				overlay.Click("menuContext1Clear");
				overlay.Answer("Clear?", "Yes");
				Overlay.AssertColor(Color.White, overlay.Picture(), 300, 300);
			}
		}
	}
}
