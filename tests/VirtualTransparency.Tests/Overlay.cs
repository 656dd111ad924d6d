using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualTransparency.Tests
{
	/// <summary>
	/// Runs Form1 as Main does, with its own message loop on a thread of its own, over a white
	/// window standing for the desktop, and acts as its user: menu items, keys and mouse drags
	/// through xdotool, and the dialogs answered.
	/// </summary>
	public class Overlay : IDisposable
	{
		public Form1 Form;
		public Form Desktop;
		public Thread Thread;

		public Overlay()
		{
			ManualResetEvent shown = new ManualResetEvent(false);
			Thread = new Thread(() =>
			{
				Desktop = new Form();
				Desktop.FormBorderStyle = FormBorderStyle.None;
				Desktop.WindowState = FormWindowState.Maximized;
				Desktop.BackColor = Color.White;
				Desktop.Show();
				Form = new Form1();
				Form.Shown += (sender, e) => shown.Set();
				//the About dialog at the start is answered from the overlay's own thread
				System.Windows.Forms.Timer about = new System.Windows.Forms.Timer();
				about.Tick += (sender, e) =>
				{
					foreach(Form form in new ArrayList(Application.OpenForms))
					{
						if(form is Form3 && form.Visible)
						{
							about.Stop();
							Find<Button>(form, "OK").PerformClick();
						}
					}
				};
				about.Start();
				Application.Run(Form);
			});
			Thread.Start();
			if(!shown.WaitOne(15000))
			{
				throw new TimeoutException("the overlay was not shown");
			}
			WaitFor(() => Do(() => Form.Bounds == Screen.PrimaryScreen.Bounds));
		}

		public T Get<T>(string field)
		{
			return (T) typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
		}

		/// <summary>
		/// Runs f on the overlay's thread, and fails rather than waits for a loop that has ended.
		/// </summary>
		public T Do<T>(Func<T> f)
		{
			IAsyncResult result = Desktop.BeginInvoke(f);
			if(!result.AsyncWaitHandle.WaitOne(15000))
			{
				throw new TimeoutException("the overlay's message loop does not answer");
			}
			return (T) Desktop.EndInvoke(result);
		}

		public void Do(Action a)
		{
			Do(() =>
			{
				a();
				return true;
			});
		}

		/// <summary>
		/// Chooses a context menu item, and waits for its work to end or for the dialog it opens.
		/// </summary>
		public void Click(string item)
		{
			IAsyncResult click = Desktop.BeginInvoke((Action) (() => Get<MenuItem>(item).PerformClick()));
			WaitFor(() => click.IsCompleted || Do(() => Modal() != null));
			if(click.IsCompleted)
			{
				Desktop.EndInvoke(click);
			}
		}

		static Form Modal()
		{
			foreach(Form form in new ArrayList(Application.OpenForms))
			{
				if(form.Modal)
				{
					return form;
				}
			}
			return null;
		}

		public static void Xdotool(string arguments)
		{
			Process.Start("xdotool", arguments).WaitForExit();
		}

		/// <summary>
		/// Makes the overlay the active window, to take keys; activation takes a new screenshot.
		/// </summary>
		public void Activate()
		{
			Do(() => Form.Activate());
			Thread.Sleep(500);
			Do(() => Application.DoEvents());
		}

		public void Key(string keys)
		{
			Activate();
			Xdotool("key " + keys);
		}

		/// <summary>
		/// A copy of the screenshot under the ink, made on the overlay's thread: each new
		/// screenshot disposes the one before.
		/// </summary>
		public Bitmap Screenshot()
		{
			return Do(() => new Bitmap(Get<PictureBox>("pictureBox1").Image));
		}

		/// <summary>
		/// The screenshot object itself, to tell when a new one takes its place.
		/// </summary>
		public Image ScreenshotShown()
		{
			return Do(() => Get<PictureBox>("pictureBox1").Image);
		}

		/// <summary>
		/// Drags the mouse with a button held through points of the picture box.
		/// </summary>
		public void Drag(int button, params Point[] points)
		{
			string moves = "";
			foreach(Point p in points)
			{
				Point s = Do(() => Get<PictureBox>("pictureBox1").PointToScreen(p));
				moves += " mousemove " + s.X + " " + s.Y + " sleep 0.05" + (moves == "" ? " mousedown " + button : "");
			}
			Xdotool(moves.Trim() + " mouseup " + button);
			Thread.Sleep(300);
			Do(() => Application.DoEvents());
		}

		/// <summary>
		/// What the picture box paints: the screenshot with the ink over it.
		/// </summary>
		public Bitmap Picture()
		{
			return Do(() =>
			{
				PictureBox box = Get<PictureBox>("pictureBox1");
				Bitmap picture = new Bitmap(box.Width, box.Height);
				box.DrawToBitmap(picture, new Rectangle(0, 0, box.Width, box.Height));
				return picture;
			});
		}

		/// <summary>
		/// Waits for a modal form whose title ends in title, shown for a while: a dialog answered
		/// while it is still being shown does not close.
		/// </summary>
		public Form Dialog(string title)
		{
			Form dialog = null;
			Func<Form> find = () => Do(() =>
			{
				Form modal = Modal();
				return modal != null && modal.Visible && modal.Text.EndsWith(title) ? modal : null;
			});
			WaitFor(() =>
			{
				dialog = find();
				Thread.Sleep(300);
				return dialog != null && find() == dialog;
			});
			return dialog;
		}

		/// <summary>
		/// Waits for the dialog, lets fill work on it, then clicks its button.
		/// </summary>
		public void Answer(string title, string button, Action<Form> fill = null)
		{
			Form dialog = Dialog(title);
			Do(() =>
			{
				if(fill != null)
				{
					fill(dialog);
				}
				Find<Button>(dialog, button).PerformClick();
			});
			WaitFor(() =>
			{
				try
				{
					return !Thread.IsAlive || Do(() => !dialog.Modal);
				}
				catch(InvalidOperationException)
				{
					//the overlay's loop has ended with its windows
					return true;
				}
			});
		}

		public static T Find<T>(Control parent, string text) where T : Control
		{
			foreach(Control control in parent.Controls)
			{
				if(control is T && control.Text == text)
				{
					return (T) control;
				}
			}
			return null;
		}

		/// <summary>
		/// The pixel has the colour, give or take what a GIF's palette changes.
		/// </summary>
		public static void AssertColor(Color expected, Image image, int x, int y)
		{
			Color actual = new Bitmap(image).GetPixel(x, y);
			Xunit.Assert.True(Math.Abs(actual.R - expected.R) <= 16 && Math.Abs(actual.G - expected.G) <= 16 && Math.Abs(actual.B - expected.B) <= 16, "expected " + expected + " at " + x + ", " + y + ", found " + actual);
		}

		public static void WaitFor(Func<bool> condition)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while(!condition())
			{
				if(watch.ElapsedMilliseconds > 15000)
				{
					throw new TimeoutException("waited 15 s in vain");
				}
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Closes the overlay; a close taken in by a screenshot's wait can leave the loop running,
		/// so the thread is asked to end as well.
		/// </summary>
		public void Dispose()
		{
			for(int i = 0; i < 3 && Thread.IsAlive; i++)
			{
				try
				{
					Desktop.BeginInvoke((Action) (() =>
					{
						Desktop.Close();
						Form.Close();
						Application.ExitThread();
					}));
				}
				catch(InvalidOperationException)
				{
				}
				Thread.Join(5000);
			}
		}
	}
}
