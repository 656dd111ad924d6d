/*
 * Checks Form1's starting state: Black is the checked ink colour, and the screenshot it shows
 * fills the primary screen and was taken of the white desktop window.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace VirtualTransparency.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartShowsTheDesktopWithBlackInk()
		{
			using(Overlay overlay = new Overlay())
			{
				Assert.True(overlay.Get<MenuItem>("menuContext1Black").Checked);
				Bitmap screenshot = overlay.Do(() => new Bitmap(overlay.Get<PictureBox>("pictureBox1").Image));
				Assert.Equal(Screen.PrimaryScreen.Bounds.Size, screenshot.Size);
				//the desktop beneath, not the overlay itself
				Assert.Equal(Color.White.ToArgb(), screenshot.GetPixel(500, 400).ToArgb());
			}
		}
	}
}
