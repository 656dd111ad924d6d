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
			ManualResetEvent created = new ManualResetEvent(false);
			Thread = new Thread(() =>
			{
				Desktop = new Form();
				Desktop.FormBorderStyle = FormBorderStyle.None;
				Desktop.WindowState = FormWindowState.Maximized;
				Desktop.BackColor = Color.White;
				Desktop.Show();
				Form = new Form1();
				created.Set();
				Application.Run(Form);
			});
			Thread.SetApartmentState(ApartmentState.STA);
			Thread.Start();
			created.WaitOne();
			Answer("About...", "OK");
			WaitFor(() => Do(() => Get<PictureBox>("pictureBox1").Image != null && Form.WindowState == FormWindowState.Maximized));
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
		/// Chooses a context menu item; a dialog it opens is left for Answer.
		/// </summary>
		public void Click(string item)
		{
			Desktop.BeginInvoke((Action) (() => Get<MenuItem>(item).PerformClick()));
			Do(() => { });
		}

		public static void Xdotool(string arguments)
		{
			Process.Start("xdotool", arguments).WaitForExit();
		}

		/// <summary>
		/// Sends keys to the overlay, as made active by its user.
		/// </summary>
		public void Key(string keys)
		{
			Do(() => Form.Activate());
			Thread.Sleep(300);
			Xdotool("key " + keys);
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
		/// Waits for a shown form whose title ends in title, lets fill work on it, then clicks
		/// its button.
		/// </summary>
		public void Answer(string title, string button, Action<Form> fill = null)
		{
			WaitFor(() => Do(() =>
			{
				foreach(Form form in new ArrayList(Application.OpenForms))
				{
					if(form.Visible && form.Text.EndsWith(title))
					{
						if(fill != null)
						{
							fill(form);
						}
						Find<Button>(form, button).PerformClick();
						return true;
					}
				}
				return false;
			}));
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

		public void Dispose()
		{
			if(Thread.IsAlive)
			{
				Desktop.BeginInvoke((Action) (() =>
				{
					Desktop.Close();
					Form.Close();
				}));
			}
			Thread.Join(15000);
		}
	}
}
