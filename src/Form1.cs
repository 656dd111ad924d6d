using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Ink;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

namespace VirtualTransparency
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		//the vars for our application
		const int inkEraserWidthFactor = 8;
		
		
		
		/// <summary>
		/// Values are the fsModifiers bits RegisterHotKey expects, so they can be OR-ed together;
		/// keep them as powers of two.
		/// </summary>
		[Flags]
		enum KeyModifiers
		{
			None = 0,
			Alt = 1,
			Control = 2,
			Shift = 4,
			Windows = 8
		    }
    
			

		[DllImport("user32.dll", SetLastError=true)]
		private static extern bool RegisterHotKey(IntPtr hWnd, int id, KeyModifiers fsModifiers, Keys vk);
   
		[DllImport("user32.dll", SetLastError=true)]
		private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
		

		//to take a screen capture and save it as bitmap
		const int SRCCOPY = 0x00CC0020; // BitBlt dwRop parameter 
	    [DllImport("gdi32.dll")]
        static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop); 
	    [DllImport("gdi32.dll")]
		static extern IntPtr CreateDC(string lpszDriver, string lpszDevice,string lpszOutput,IntPtr  lpInitData);
		[DllImport("gdi32.dll")]
		static extern bool DeleteDC(IntPtr hdc);

		//functions tp put app to foreground in the case that the app is already running
		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);  // to check current state

		const int SW_RESTORE  = 9;      // { Restore window to normal state }

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.Windows.Forms.MenuItem menuContext1Black;
		private System.Windows.Forms.MenuItem menuContext1Blue;
		private System.Windows.Forms.MenuItem menuContext1Green;
		private System.Windows.Forms.MenuItem menuContext1Red;
		private System.Windows.Forms.MenuItem menuContext1Custom;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuContext1Hide;
		private System.Windows.Forms.ColorDialog colorDialog1;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuContext1About;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.MenuItem menuContext1Yellow;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.Cursor inkCursor;
		private System.Windows.Forms.Cursor pencilCursor; 
		private System.Windows.Forms.Cursor eraserCursor; 
		private System.Windows.Forms.MenuItem menuContext1EraseStrokes;
		private System.Windows.Forms.MenuItem menuContext1Eraser;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuContext1Exit;
		private System.Windows.Forms.MenuItem menuContext1Save;
		private System.Windows.Forms.MenuItem menuContext1Clear;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.PictureBox pictureBox1;
		private InkOverlay myInk;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuContext1Refresh;
		bool rightMouseButtonDown;

		/// <summary>
		/// Cancelling the stroke event discards ink that was drawn while the right button was held,
		/// so opening the context menu leaves no mark.
		/// </summary>
		private void myInkCheckStrokeWasNotOnRightClick(object sender, InkCollectorStrokeEventArgs e)
		{
			//drop strokes drawn with the right button
			e.Cancel = rightMouseButtonDown;
		}

		private void myInkMouseDownEvent(object sender, CancelMouseEventArgs e)
		{
			// Recorded on every press so the stroke handler sees which button began the current
			// stroke.
			rightMouseButtonDown = e.Button == MouseButtons.Right;
		}

		/// <summary>
		/// Runs while the pen hovers, so flipping to the tail end switches to the point eraser
		/// before contact. Returning upright restores ink only when neither eraser menu item is
		/// checked, so a chosen eraser stays in place.
		/// </summary>
		private void myInkNewInAirPackets(object sender, InkCollectorNewInAirPacketsEventArgs e)
		{
			//pen flipped over, switch to the eraser
			if(e.Cursor.Inverted)
			{
				inkCursor = eraserCursor;
				myInk.Cursor = inkCursor;
				myInk.EraserMode = Microsoft.Ink.InkOverlayEraserMode.PointErase;
				myInk.EditingMode = Microsoft.Ink.InkOverlayEditingMode.Delete;
			}
			else if(!menuContext1Eraser.Checked && !menuContext1EraseStrokes.Checked)
			{
				inkCursor = pencilCursor;
				myInk.Cursor = inkCursor;
				myInk.EditingMode = Microsoft.Ink.InkOverlayEditingMode.Ink;
			}
		}

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			rightMouseButtonDown = false;
			InitializeComponent();

			// Both cursor files must sit next to the executable; a missing file throws here and
			// the form never opens.
			pencilCursor = new System.Windows.Forms.Cursor(System.IO.Path.Combine(Application.StartupPath, "Pencil.cur"));
			eraserCursor = new System.Windows.Forms.Cursor(System.IO.Path.Combine(Application.StartupPath, "Eraser.cur"));
			inkCursor = pencilCursor;

			// The overlay is attached to pictureBox1, not the form, so ink is collected and drawn
			// only inside the picture box holding the screenshot.
			myInk = new InkOverlay(this.pictureBox1.Handle);
			myInk.Cursor = inkCursor;
			myInk.EraserMode = InkOverlayEraserMode.PointErase;
			// Eraser width follows the current pen width: for a pen width of 100 the eraser is 8 *
			// 100 = 800.
			myInk.EraserWidth = inkEraserWidthFactor * (int) Math.Ceiling(myInk.DefaultDrawingAttributes.Width);
			myInk.EditingMode = InkOverlayEditingMode.Ink;

			myInk.Stroke += new InkCollectorStrokeEventHandler(myInkCheckStrokeWasNotOnRightClick);
			myInk.MouseDown += new InkCollectorMouseDownEventHandler(myInkMouseDownEvent);
			myInk.NewInAirPackets += new InkCollectorNewInAirPacketsEventHandler(myInkNewInAirPackets);
		
			// Sizes the picture box to the primary screen only; other monitors are not captured or
			// covered.
			MaximumSize = new Size(Screen.PrimaryScreen.Bounds.Width,Screen.PrimaryScreen.Bounds.Height);

			pictureBox1.Top = 0;
			pictureBox1.Left = 0;
			pictureBox1.Width = MaximumSize.Width;
			pictureBox1.Height = MaximumSize.Height;
			pictureBox1.BackColor = Color.Black;
			
			saveFileDialog1.Filter = "GIF (*.gif)|*.gif";
			saveFileDialog1.AddExtension = true;
		
		
			WindowState = FormWindowState.Maximized;

			// Double buffering reduces flicker when the screenshot and ink are repainted with
			// Refresh.
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.DoubleBuffer, true);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuContext1Black = new System.Windows.Forms.MenuItem();
			this.menuContext1Blue = new System.Windows.Forms.MenuItem();
			this.menuContext1Green = new System.Windows.Forms.MenuItem();
			this.menuContext1Red = new System.Windows.Forms.MenuItem();
			this.menuContext1Yellow = new System.Windows.Forms.MenuItem();
			this.menuContext1Custom = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuContext1Eraser = new System.Windows.Forms.MenuItem();
			this.menuContext1EraseStrokes = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuContext1Hide = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuContext1Clear = new System.Windows.Forms.MenuItem();
			this.menuContext1Save = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.menuContext1About = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuContext1Exit = new System.Windows.Forms.MenuItem();
			this.colorDialog1 = new System.Windows.Forms.ColorDialog();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuContext1Refresh = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// contextMenu1
			// 
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuContext1Black,
																						 this.menuContext1Blue,
																						 this.menuContext1Green,
																						 this.menuContext1Red,
																						 this.menuContext1Yellow,
																						 this.menuContext1Custom,
																						 this.menuItem3,
																						 this.menuContext1Eraser,
																						 this.menuContext1EraseStrokes,
																						 this.menuItem1,
																						 this.menuContext1Refresh,
																						 this.menuItem5,
																						 this.menuContext1Hide,
																						 this.menuItem2,
																						 this.menuContext1Clear,
																						 this.menuContext1Save,
																						 this.menuItem7,
																						 this.menuContext1About,
																						 this.menuItem4,
																						 this.menuContext1Exit});
			this.contextMenu1.Popup += new System.EventHandler(this.contextMenu1_Popup);
			// 
			// menuContext1Black
			// 
			this.menuContext1Black.Checked = true;
			this.menuContext1Black.Index = 0;
			this.menuContext1Black.RadioCheck = true;
			this.menuContext1Black.Text = "Black";
			this.menuContext1Black.Click += new System.EventHandler(this.menuContext1Black_Click);
			// 
			// menuContext1Blue
			// 
			this.menuContext1Blue.Index = 1;
			this.menuContext1Blue.RadioCheck = true;
			this.menuContext1Blue.Text = "Blue";
			this.menuContext1Blue.Click += new System.EventHandler(this.menuContext1Blue_Click);
			// 
			// menuContext1Green
			// 
			this.menuContext1Green.Index = 2;
			this.menuContext1Green.RadioCheck = true;
			this.menuContext1Green.Text = "Green";
			this.menuContext1Green.Click += new System.EventHandler(this.menuContext1Green_Click);
			// 
			// menuContext1Red
			// 
			this.menuContext1Red.Index = 3;
			this.menuContext1Red.RadioCheck = true;
			this.menuContext1Red.Text = "Red";
			this.menuContext1Red.Click += new System.EventHandler(this.menuContext1Red_Click);
			// 
			// menuContext1Yellow
			// 
			this.menuContext1Yellow.Index = 4;
			this.menuContext1Yellow.RadioCheck = true;
			this.menuContext1Yellow.Text = "Yellow";
			this.menuContext1Yellow.Click += new System.EventHandler(this.menuContext1Yellow_Click);
			// 
			// menuContext1Custom
			// 
			this.menuContext1Custom.Index = 5;
			this.menuContext1Custom.RadioCheck = true;
			this.menuContext1Custom.Text = "Custom...";
			this.menuContext1Custom.Click += new System.EventHandler(this.menuContext1Custom_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 6;
			this.menuItem3.RadioCheck = true;
			this.menuItem3.Text = "-";
			// 
			// menuContext1Eraser
			// 
			this.menuContext1Eraser.Index = 7;
			this.menuContext1Eraser.RadioCheck = true;
			this.menuContext1Eraser.Text = "Eraser";
			this.menuContext1Eraser.Click += new System.EventHandler(this.menuContext1Eraser_Click);
			// 
			// menuContext1EraseStrokes
			// 
			this.menuContext1EraseStrokes.Index = 8;
			this.menuContext1EraseStrokes.RadioCheck = true;
			this.menuContext1EraseStrokes.Text = "Erase Strokes";
			this.menuContext1EraseStrokes.Click += new System.EventHandler(this.menuContext1EraseStrokes_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 9;
			this.menuItem1.Text = "-";
			// 
			// menuContext1Hide
			// 
			this.menuContext1Hide.Index = 12;
			this.menuContext1Hide.Text = "Hide Ink";
			this.menuContext1Hide.Click += new System.EventHandler(this.menuContext1Hide_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 13;
			this.menuItem2.Text = "-";
			// 
			// menuContext1Clear
			// 
			this.menuContext1Clear.Index = 14;
			this.menuContext1Clear.Text = "Clear";
			this.menuContext1Clear.Click += new System.EventHandler(this.menuContext1Clear_Click);
			// 
			// menuContext1Save
			// 
			this.menuContext1Save.Index = 15;
			this.menuContext1Save.Text = "Save...";
			this.menuContext1Save.Click += new System.EventHandler(this.menuContext1Save_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 16;
			this.menuItem7.Text = "-";
			// 
			// menuContext1About
			// 
			this.menuContext1About.Index = 17;
			this.menuContext1About.Text = "About...";
			this.menuContext1About.Click += new System.EventHandler(this.menuContext1About_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 18;
			this.menuItem4.Text = "-";
			// 
			// menuContext1Exit
			// 
			this.menuContext1Exit.Index = 19;
			this.menuContext1Exit.Text = "Exit";
			this.menuContext1Exit.Click += new System.EventHandler(this.menuContext1Exit_Click);
			// 
			// pictureBox2
			// 
			this.pictureBox2.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.pictureBox2.BackColor = System.Drawing.Color.FromArgb(128, 128, 255);
			this.pictureBox2.Location = new System.Drawing.Point(328, 256);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(56, 40);
			this.pictureBox2.TabIndex = 2;
			this.pictureBox2.TabStop = false;
			// 
			// saveFileDialog1
			// 
			this.saveFileDialog1.FileName = "doc1";
			// 
			// pictureBox1
			// 
			this.pictureBox1.ContextMenu = this.contextMenu1;
			this.pictureBox1.Location = new System.Drawing.Point(64, 72);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(224, 128);
			this.pictureBox1.TabIndex = 3;
			this.pictureBox1.TabStop = false;
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 11;
			this.menuItem5.Text = "-";
			// 
			// menuContext1Refresh
			// 
			this.menuContext1Refresh.Index = 10;
			this.menuContext1Refresh.Text = "Refresh Screen";
			this.menuContext1Refresh.Click += new System.EventHandler(this.menuContext1Refresh_Click);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.FromArgb(192, 192, 255);
			this.ClientSize = new System.Drawing.Size(432, 360);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pictureBox2,
																		  this.pictureBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form1";
			this.Text = "VirtualTransparency";
			this.TransparencyKey = System.Drawing.Color.FromArgb(254, 220, 186);
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.Activated += new System.EventHandler(this.Form1_Activated);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main() 
		{
			bool firstInstance;
			// The named mutex, owned at creation, marks the first instance; later launches only
			// bring that instance forward and exit.
			Mutex mutex = new Mutex(true, 
				Application.ProductName, out firstInstance);

			if(firstInstance)
			{

				Application.Run(new Form1());

				// Released only after the message loop ends, so the name stays taken while the
				// overlay is open.
				mutex.ReleaseMutex();

			}
			else
			{
				string Name = Assembly.GetExecutingAssembly().GetName().Name; 
				Process curProcess = Process.GetCurrentProcess(); 
				Process[] procAry = Process.GetProcessesByName(Name); 
				for(int i = 0; i < procAry.Length;i++) 
				{ 
					// Skips the current process and activates the first other process with the
					// same assembly name.
					if(curProcess.Id != procAry[i].Id) 
					{ 
						IntPtr hWnd = procAry[i].MainWindowHandle;
						// A minimized window is restored first, because SetForegroundWindow alone
						// does not un-minimize it.
						if(IsIconic(hWnd))
						{
							ShowWindowAsync(hWnd,SW_RESTORE);
						}
						SetForegroundWindow(hWnd);
						break; 
					} 
				}
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{	
			//associate screen background with transparent color
			//why do we need this line, Form.TransparentKey doesn't work
			this.BackColor = this.TransparencyKey; 

			//turn ink black
			menuContext1Black_Click(this, new System.EventArgs());

			//toggle the ink on on pen input on, so we should have cursor 
			myInk.Enabled = true;


			//register hot key
			RegisterHotKey(this.Handle, 1027, KeyModifiers.Alt | KeyModifiers.Control,Keys.V);

			//load the virtual transparency image
			this.pictureBox2.Image = Image.FromFile(System.IO.Path.Combine(Application.StartupPath, "VTbrand.bmp"));
			// The logo box takes the image size and sits 10 pixels in from the bottom-right
			// corner; its back colour is the transparency key so the box background is
			// see-through.
			this.pictureBox2.Width = pictureBox2.Image.Width;
			this.pictureBox2.Height = pictureBox2.Image.Height;
			this.pictureBox2.Top = this.Height - this.pictureBox2.Height - 10;
			this.pictureBox2.Left = this.Width - this.pictureBox2.Width - 10;
			this.pictureBox2.BackColor = this.TransparencyKey;

			ShowInfo();
		}

		/// <summary>
		/// The About dialog is modal, so the capture below runs only after it closes; the pause
		/// lets the dialog vanish from the screen before the desktop is copied.
		/// </summary>
		private void ShowInfo()
		{
			//for win2k, since you can't see below the form, show the splash and then screen capture
			//and then activate this form again
			Form3 f3 = new Form3();
			f3.Text = this.Text + ": About...";
			f3.ShowDialog(this);

			

			//give the form time to hit and then take a screen shot
			Thread.Sleep(500);

			RefreshScreenShotWin2k();


		}
		/// <summary>
		/// Copies the whole primary screen into a new bitmap and makes it the picture box
		/// background for the ink.
		/// </summary>
		private void RefreshScreenShotWin2k()
		{
			IntPtr hDisplayDC = CreateDC(null,Screen.PrimaryScreen.DeviceName,null,IntPtr.Zero);
			Graphics graphics1 = Graphics.FromHdc(hDisplayDC);
			
			// Create a bitmap and a new Graphics object for it.
			System.Drawing.Image bitmap1;
			System.Drawing.Graphics graphic1;
			// The bitmap takes its pixel format from the screen Graphics, so the copy matches the
			// display.
			bitmap1 = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, graphics1);
			graphic1 = Graphics.FromImage(bitmap1);
			

			// Get device contexts
			IntPtr hScreenDC = graphics1.GetHdc();   
			IntPtr hImageDC = graphic1.GetHdc(); 
			
			// blit the current screen to the picturebox
			BitBlt(hImageDC, 0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, hScreenDC, 0, 0, SRCCOPY); 

			// Release the device context
			graphics1.ReleaseHdc(hScreenDC); 
			graphic1.ReleaseHdc(hImageDC); 
			graphic1.Dispose();
			graphics1.Dispose();
			DeleteDC(hDisplayDC);
			
			// Replaces the earlier screenshot on each call and disposes the old image.
			Image oldImage = pictureBox1.Image;
			pictureBox1.Image = bitmap1;
			if(oldImage != null)
			{
				oldImage.Dispose();
			}
		}
		/// <summary>
		/// Re-captures on every activation, so returning to the overlay shows the current desktop
		/// beneath the ink.
		/// </summary>
		private void Form1_Activated(object sender, System.EventArgs e)
		{
			RefreshScreenShotWin2k();
			
		}
		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			//get rid of hot key
			UnregisterHotKey(this.Handle, 1027);	
		}

		private void Form1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if(e.Control == true)
			{
				if(e.KeyCode == Keys.X) //clear
				{
					myClear();
				}
				else if(e.KeyCode == Keys.S) //save
				{
					mySave();
				}
				else if(e.KeyCode == Keys.M) //minimize
				{
					WindowState = FormWindowState.Minimized;
				}
				else if(e.KeyCode == Keys.W) //exit
				{
					myExit();
				}
				else if(e.KeyCode == Keys.R) //refresh screen
				{
					RefreshScreenShotWin2k();
				}
			}
		}

		/// <summary>
		/// t is transparency from 0 (opaque) to 1 (clear), stored as a byte: 0 gives 0 and 0.5
		/// gives 128. w is scaled by 100 ink units, so w = 1 gives a width of 100.
		/// </summary>
		private void changeInkAndTurnOnInk(Color c, double t, int w)
		{
			//set ink color
			myInk.DefaultDrawingAttributes.Color = c;

			//set transparent
			myInk.DefaultDrawingAttributes.Transparency = Convert.ToByte(t * 255 );

			//make wide
			myInk.DefaultDrawingAttributes.Width = 100 * w;

			//set cursor back to pencil
			inkCursor = pencilCursor;
			myInk.Cursor = inkCursor;

			//toggle back to writing
			myInk.EditingMode = Microsoft.Ink.InkOverlayEditingMode.Ink;
		}
		private void clearInkChecks()
		{
			// Unchecks every item except the last two, About's separator and Exit; reordering the
			// menu changes which items this reaches.
			for(int i = 0; i < contextMenu1.MenuItems.Count - 2; i++)
			{
				contextMenu1.MenuItems[i].Checked = false;
			}

			//in case we are in hide mode
			myInk.Enabled = true;
			myInk.AutoRedraw = true;
		}
		private void menuContext1Black_Click(object sender, System.EventArgs e)
		{
			changeInkAndTurnOnInk(Color.Black, 0, 1);
			clearInkChecks();
			this.menuContext1Black.Checked = true;
		}

		private void menuContext1Blue_Click(object sender, System.EventArgs e)
		{
			changeInkAndTurnOnInk(Color.Blue, 0, 1);
			clearInkChecks();
			this.menuContext1Blue.Checked = true;
		}

		private void menuContext1Green_Click(object sender, System.EventArgs e)
		{
			changeInkAndTurnOnInk(Color.ForestGreen, 0, 1);
			clearInkChecks();
			this.menuContext1Green.Checked = true;
		}

		private void menuContext1Red_Click(object sender, System.EventArgs e)
		{
			changeInkAndTurnOnInk(Color.Red, 0, 1);
			clearInkChecks();
			menuContext1Red.Checked = true;
		}

		private void menuContext1Yellow_Click(object sender, System.EventArgs e)
		{
			changeInkAndTurnOnInk(Color.Yellow, 0, 1);
			clearInkChecks();
			menuContext1Yellow.Checked = true;
		}

		private void menuContext1Custom_Click(object sender, System.EventArgs e)
		{
			//do the color picker
			if(this.colorDialog1.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			
			//change color, make visible
			changeInkAndTurnOnInk(this.colorDialog1.Color,0,1);
		
			clearInkChecks();
			menuContext1Custom.Checked = true;
		}

		private void menuContext1Eraser_Click(object sender, System.EventArgs e)
		{
			//set cursor to eraser
			inkCursor = eraserCursor;
			myInk.Cursor = inkCursor;

			//toggle eraser					
			myInk.EraserMode = Microsoft.Ink.InkOverlayEraserMode.PointErase;
			myInk.EditingMode = Microsoft.Ink.InkOverlayEditingMode.Delete;

			clearInkChecks();
			menuContext1Eraser.Checked = true;
			
		}

		private void menuContext1EraseStrokes_Click(object sender, System.EventArgs e)
		{
			//set cursor to eraser
			inkCursor = eraserCursor;
			myInk.Cursor = inkCursor;

			//toggle eraser
			myInk.EraserMode = Microsoft.Ink.InkOverlayEraserMode.StrokeErase;
			myInk.EditingMode = Microsoft.Ink.InkOverlayEditingMode.Delete;

			clearInkChecks();
			menuContext1EraseStrokes.Checked = true;
		}

		/// <summary>
		/// The check mark holds the hidden state. With AutoRedraw off the strokes are no longer
		/// painted, and with the overlay disabled no new ink is taken in.
		/// </summary>
		private void menuContext1Hide_Click(object sender, System.EventArgs e)
		{
			//toggle ink visible
			if(menuContext1Hide.Checked)
			{
				myInk.AutoRedraw = true;
				myInk.Enabled = true;
				myInk.Cursor = inkCursor;
				this.Refresh();
				menuContext1Hide.Checked = false;
			}
			else
			{
				myInk.AutoRedraw = false;
				myInk.Enabled = false;
				myInk.Cursor = System.Windows.Forms.Cursors.Default;
				this.Refresh();
				menuContext1Hide.Checked = true;
			}
		}
		private void menuContext1Refresh_Click(object sender, System.EventArgs e)
		{
			//clear the current back ground and reget the screenshot
			RefreshScreenShotWin2k();
		}
		private void myClear()
		{
			//clear the ink layer and then resore the background

			//confirm
			DialogResult myResult = MessageBox.Show(this, "Do you really want to clear all ink?", this.Text + ": Clear?", MessageBoxButtons.YesNo);

			if(myResult == DialogResult.Yes)
			{
				//only if we are not blocking input
				if(myInk.Enabled == true)
				{
					//toggle ink off, but have the ink still be drawn
					//this will allow us to clear the background etc
					myInk.Enabled = false;
				
					//delete the ink layer
					myInk.Ink.DeleteStrokes();
			
					//toggle ink to be on again
					this.Refresh();
					myInk.Enabled = true;
				}
			}
		}
		private void menuContext1Clear_Click(object sender, System.EventArgs e)
		{
			myClear();
		}
		/// <summary>
		/// Saves in two passes: the plain screen is captured, then shown full screen with the ink
		/// on top in Form2, and that window is captured again as the GIF.
		/// </summary>
		private void mySave()
		{
			//save the current ink with the background to a gif format
			if(this.saveFileDialog1.ShowDialog(this) == DialogResult.OK)
			{
				//have to copy the background into a bitmap
				IntPtr hDisplayDC = CreateDC(null,Screen.PrimaryScreen.DeviceName,null,IntPtr.Zero);
				Graphics graphics1 = Graphics.FromHdc(hDisplayDC);
			
				// Create a bitmap and a new Graphics object for it.
				System.Drawing.Image bitmap1;
				System.Drawing.Graphics graphic1;
				bitmap1 = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, graphics1);
				graphic1 = Graphics.FromImage(bitmap1);
			

				// Get device contexts
				IntPtr hScreenDC = graphics1.GetHdc();   
				IntPtr hImageDC = graphic1.GetHdc(); 
			
				// blit the current screen to the picturebox
				BitBlt(hImageDC, 0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, hScreenDC, 0, 0, SRCCOPY); 

				// Release the device context
				graphics1.ReleaseHdc(hScreenDC); 
				graphic1.ReleaseHdc(hImageDC); 



				//copy the bitmap into a window
				Form2 myForm = new Form2();

				//copy the bitmap into the image
				myForm.LoadScreen(bitmap1);

				//copy the ink into the form
				//first turn off ink drawing
				//turn off the main ink form and copy the screen
				myInk.Enabled = false;
				// The overlay is disabled while its Ink object is handed to Form2's collector.
				myForm.LoadInk(this.myInk.Ink);
				myInk.Enabled = true;

				//now show the form, maximized, and then copy the background

				//show the maximized
				myForm.WindowState = FormWindowState.Maximized;

				//important to show the window!!
				myForm.Show();
				

				// Form2 must be visible and painted before the second capture, or the grab would
				// not include the ink.
				myForm.Refresh();

				//now take the second screengrab
				//have to copy the background into a bitmap
				IntPtr hDisplayDC2 = CreateDC(null,Screen.PrimaryScreen.DeviceName,null,IntPtr.Zero);
				Graphics graphics2 = Graphics.FromHdc(hDisplayDC2);
			
				// Create a bitmap and a new Graphics object for it.
				System.Drawing.Image bitmap2;
				System.Drawing.Graphics graphic2;
				bitmap2 = new Bitmap(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, graphics2);
				graphic2 = Graphics.FromImage(bitmap2);
			

				// Get device contexts
				IntPtr hScreenDC2 = graphics2.GetHdc();   
				IntPtr hImageDC2 = graphic2.GetHdc(); 
			
				// blit the current screen to the picturebox
				BitBlt(hImageDC2, 0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height, hScreenDC2, 0, 0, SRCCOPY); 

				// Release the device context
				graphics2.ReleaseHdc(hScreenDC2); 
				graphic2.ReleaseHdc(hImageDC2); 


				//now save the picutre in the form as a gif
				bitmap2.Save(this.saveFileDialog1.FileName, System.Drawing.Imaging.ImageFormat.Gif);



				//hide the screenshot form with the ink opened for saving
				myForm.Hide();

				//clean up
				myForm.Dispose();
				graphic1.Dispose();
				graphics1.Dispose();
				graphic2.Dispose();
				graphics2.Dispose();
				DeleteDC(hDisplayDC);
				DeleteDC(hDisplayDC2);
				bitmap1.Dispose();
				bitmap2.Dispose();
			
		
			}
		}
		private void menuContext1Save_Click(object sender, System.EventArgs e)
		{
			mySave();
		}

		private void menuContext1About_Click(object sender, System.EventArgs e)
		{
			ShowInfo();
		}
		private void myExit()
		{
			//ask if they are sure
			DialogResult myResult = MessageBox.Show(this, "Do you really want to exit?", this.Text + ": Exit?", MessageBoxButtons.YesNo);

			if(myResult == DialogResult.Yes)
			{
				Application.Exit();
			}

			
		}
		private void menuContext1Exit_Click(object sender, System.EventArgs e)
		{
			myExit();
		}

		/// <summary>
		/// Turns ink off and repaints before the menu opens so the overlay does not draw over the
		/// menu; eraser modes are left as they are.
		/// </summary>
		private void contextMenu1_Popup(object sender, System.EventArgs e)
		{
			//Win2K will paint the context menu first 
			//then the form in a imd;. For XP, this isn't so.
			//but, if we rref the window after painting it, it looks good.
			//so we need to wait for the refresh, and then show the context menu
			//This is needed for XP dues to the overlay problem

			//turn ink off
			if( myInk.Enabled == true && !this.menuContext1Eraser.Checked && !this.menuContext1EraseStrokes.Checked)
			{
				// Retries until the overlay reports it is disabled, because setting Enabled can
				// throw while a stroke is in progress.
				do
				{
					try
					{
						this.myInk.Enabled = false;
					}
					catch(Exception)
					{
					}
					
				}while(myInk.Enabled == true);

				//refresh this form
				this.Refresh();

				//turn ink to be on again
				myInk.Enabled = true;
			}
		}

		#region keyboard catching nonsense
		protected override void WndProc(ref Message m)
		{
			// 0x0312 is WM_HOTKEY, sent for the Ctrl+Alt+V hotkey registered on load.
			if(m.Msg == 0x0312)
			{
				WindowState = System.Windows.Forms.FormWindowState.Maximized;
				// Setting TopMost on and then off raises the window above the others without
				// keeping it always on top.
				this.TopMost = true;
				this.TopMost = false;
				
			}
			base.WndProc(ref m);

		}
		#endregion
	}
}
