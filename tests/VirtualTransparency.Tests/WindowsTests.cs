/*
 * Reaches Form1's refresh, save, minimize, About and Exit commands through context menu items and
 * shortcut keys. A coloured borderless window placed on the white desktop lets a new screenshot be
 * told from an old one, and saved files and pixels are read back after each step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace VirtualTransparency.Tests
{
	/// <summary>
	/// The Windows stand-in, through Form1's menu and keys: screenshots, saving, the hot key and
	/// the dialogs.
	/// </summary>
	public class WindowsTests
	{
		/// <summary>
		/// The stroke at y 300 must appear in saved files but never in a screenshot.
		/// </summary>
		static readonly Point[] line = { new Point(200, 300), new Point(400, 300), new Point(600, 300) };

		/// <summary>
		/// Puts a window of the colour on the desktop, beside the overlay.
		/// </summary>
		static Form ShowWindow(Overlay overlay, Color colour)
		{
			return overlay.Do(() =>
			{
				Form window = new Form();
				window.FormBorderStyle = FormBorderStyle.None;
				window.StartPosition = FormStartPosition.Manual;
				// This covers screen points 300 to 599 across and 200 to 399 down; checks read 20
				// pixels inside its top left corner.
				window.Bounds = new Rectangle(300, 200, 300, 200);
				window.BackColor = colour;
				window.Show();
				return window;
			});
		}

		[Fact]
		public void RefreshShowsTheDesktopWithoutTheOverlaysInk()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Drag(1, line);
				Form window = ShowWindow(overlay, Color.Lime);
				Image before = overlay.ScreenshotShown();
				// Refresh must replace the screenshot with a new one of the desktop, now showing
				// the lime window.
				overlay.Click("menuContext1Refresh");
				//the screenshot replaced is disposed
				Assert.Throws<ArgumentException>(() => before.Width);
				Image screenshot = overlay.Screenshot();
				Rectangle place = overlay.Do(() => window.Bounds);
				Overlay.AssertColor(Color.Lime, screenshot, place.X + 20, place.Y + 20);
				// The point 200, 300 lies on line's path and outside the window, so white there
				// shows the ink was not captured.
				Overlay.AssertColor(Color.White, screenshot, 200, 300);

				// Ctrl+R only reaches an active overlay. The window turns red after activation, so
				// only a later screenshot can show red.
				overlay.Activate();
				overlay.Do(() => window.BackColor = Color.Red);
				Overlay.Xdotool("key ctrl+r");
				// Polls, for up to 15 s, until a screenshot taken after the key shows the red
				// window.
				Overlay.WaitFor(() => overlay.Screenshot().GetPixel(place.X + 20, place.Y + 20).ToArgb() == Color.Red.ToArgb());
			}
		}

		[Fact]
		public void SaveWritesTheDesktopWithTheInk()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Drag(1, line);
				// One temporary GIF path per route. Each is deleted before its save, so
				// File.Exists proves a fresh write.
				string first = Path.Combine(Path.GetTempPath(), "menu-save.gif");
				string second = Path.Combine(Path.GetTempPath(), "key-save.gif");
				overlay.Click("menuContext1Save");
				Save(overlay, first);
				overlay.Key("ctrl+s");
				Save(overlay, second);
				foreach(string path in new string[] { first, second })
				{
					Bitmap saved = new Bitmap(path);
					Assert.Equal(Screen.PrimaryScreen.Bounds.Size, saved.Size);
					// Black at 300, 300 and white at 300, 500 show the saved image holds the
					// desktop with line drawn on it.
					Overlay.AssertColor(Color.Black, saved, 300, 300);
					Overlay.AssertColor(Color.White, saved, 300, 500);
				}
			}
		}

		/// <summary>
		/// Answers the file dialog with the path, then waits for Form2 to be gone.
		/// </summary>
		static void Save(Overlay overlay, string path)
		{
			File.Delete(path);
			overlay.Answer("Save As", "Save", dialog =>
			{
				foreach(Control name in dialog.Controls)
				{
					// The file name box is the ComboBox level with the File name: label; its Text
					// gets the full path before Save is clicked.
					if(name is ComboBox && name.Top == Overlay.Find<Label>(dialog, "File name:").Top)
					{
						name.Text = path;
					}
				}
			});
			// Waiting for the file and for Form2 to close keeps the next save or check from
			// running against it.
			Overlay.WaitFor(() => File.Exists(path) && overlay.Do(() => Application.OpenForms["Form2"] == null));
		}

		[Fact]
		public void CtrlMMinimizesAndTheHotKeyBringsTheOverlayBack()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Key("ctrl+m");
				Overlay.WaitFor(() => overlay.Do(() => overlay.Form.WindowState == FormWindowState.Minimized));
				// Ctrl+Alt+V is the hot key that must restore the minimized overlay.
				Overlay.Xdotool("key ctrl+alt+v");
				//Mono reads a maximized borderless form back as Normal: the bounds tell
				Overlay.WaitFor(() => overlay.Do(() => overlay.Form.WindowState != FormWindowState.Minimized && overlay.Form.Bounds == Screen.PrimaryScreen.Bounds));
			}
		}

		[Fact]
		public void AboutShowsForm3ThenTakesANewScreenshot()
		{
			using(Overlay overlay = new Overlay())
			{
				Image screenshot = overlay.ScreenshotShown();
				overlay.Click("menuContext1About");
				// The modal form titled About... must be a Form3.
				Assert.IsType<Form3>(overlay.Dialog("About..."));
				overlay.Answer("About...", "OK");
				// After OK, a screenshot object other than the one read before must take its
				// place.
				Overlay.WaitFor(() => overlay.ScreenshotShown() != screenshot);
				//the desktop, without the dialog that stood in the middle
				Overlay.AssertColor(Color.White, overlay.Screenshot(), 512, 384);
			}
		}

		[Fact]
		public void ExitEndsTheMessageLoopOnlyOnYes()
		{
			using(Overlay overlay = new Overlay())
			{
				overlay.Click("menuContext1Exit");
				overlay.Answer("Exit?", "No");
				// Join returning false within a second means the thread, and so the message loop,
				// is still running after No.
				Assert.False(overlay.Thread.Join(1000));
				overlay.Key("ctrl+w");
				overlay.Answer("Exit?", "Yes");
				// After Yes, the thread must end within 15 s.
				Assert.True(overlay.Thread.Join(15000));
			}
		}
	}
}
