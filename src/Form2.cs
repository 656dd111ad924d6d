using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Ink;

namespace VirtualTransparency
{
	/// <summary>
	/// Summary description for Form2.
	/// </summary>
	public class Form2 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.PictureBox pictureBox1;

		private System.ComponentModel.Container components = null;
		InkCollector myInk;

		/// <summary>
		/// Used only while saving: a borderless, maximized copy of the screen with the ink drawn
		/// over it, to be captured again.
		/// </summary>
		public Form2()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			FormBorderStyle = FormBorderStyle.None;
			WindowState = FormWindowState.Maximized;
			// The collector is attached to the form itself, so ink handed in by LoadInk is drawn
			// over the background image.
			myInk = new InkCollector(Handle);

			//load the virtual transparency image
			this.pictureBox1.Image = Image.FromFile(System.IO.Path.Combine(Application.StartupPath, "VTbrand.bmp"));
			this.pictureBox1.Width = pictureBox1.Image.Width;
			this.pictureBox1.Height = pictureBox1.Image.Height;
			this.pictureBox1.Top = this.Height - this.pictureBox1.Height - 10;
			this.pictureBox1.Left = this.Width - this.pictureBox1.Width - 10;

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
				myInk.Dispose();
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
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.pictureBox1.Location = new System.Drawing.Point(104, 112);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// Form2
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 271);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.pictureBox1});
			this.Name = "Form2";
			this.Text = "Form2";
			this.ResumeLayout(false);

		}
		#endregion
		

		public void LoadScreen(System.Drawing.Image i)
		{
			this.BackgroundImage = i;
		}

		/// <summary>
		/// The same Ink object as the main overlay is assigned, not a copy; the strokes drawn here
		/// are the live ones.
		/// </summary>
		public void LoadInk(Ink inkIn)
		{
			myInk.Ink = inkIn;
			myInk.AutoRedraw = true;
		
		}
	}
}
