using System;
using System.Drawing;
using System.Windows.Forms;

namespace OPUS
{
	public class OpusUtil
	{
		public static bool win10_flag = false;

		/// <summary>
		/// Clamps a window position so the form lands on a visible screen, writes the result back
		/// through xpos and ypos so the caller can store it, and sets win10_flag as a side effect.
		/// </summary>
		public static void PositionForm(Form form, ref int xpos, ref int ypos)
		{
			// Locate form on a screen

			Point p = new Point( xpos, ypos );
			Screen[] screens = Screen.AllScreens;

			if (p.X < SystemInformation.VirtualScreen.Left) p.X = SystemInformation.VirtualScreen.Left;
			if (p.Y < SystemInformation.VirtualScreen.Top) p.Y = SystemInformation.VirtualScreen.Top;

			// Check OS, win7=6.1, win8/10=6.2, server=6.3

			win10_flag = false;
			OperatingSystem osv = Environment.OSVersion;
			if ( osv.Version.Major > 6 ) {
				win10_flag = true;
			}
			else if ( osv.Version.Major == 6 && osv.Version.Minor >= 2 ) {
				win10_flag = true;
			}
			int margin = 0;
			// On Windows 8 and later a 10 pixel tolerance is allowed on each edge before a
			// position counts as off screen.
			if ( win10_flag ) margin = 10;

			// Check validity of the requested window position
			bool valid_location = false;
			foreach (Screen scrn in screens) {
				// A position is valid only if the whole form fits inside one screen's bounds,
				// widened by the margin.
				if (p.X >= scrn.Bounds.Left - margin) {
					if (p.X + form.Width < scrn.Bounds.Right + margin) {
						if (p.Y >= scrn.Bounds.Top - margin) {
							if (p.Y + form.Height < scrn.Bounds.Bottom + margin) {
								valid_location = true;
								break;
							}
						}
					}
				}
			}
			// If location is not valid, try to fix it
			if (!valid_location) {
				// Check if we don't fit in an existing screen
				foreach ( Screen scrn in screens ) {
					// Second pass: if the left edge lies within a screen's horizontal range, the
					// form is pulled back so its right and bottom edges fit, leaving a 4 pixel
					// gap.
					if ( p.X >= scrn.Bounds.Left - margin ) {
						if ( p.X < scrn.Bounds.Right + margin ) {
							if ( p.X + form.Width > scrn.Bounds.Left + scrn.Bounds.Width ) {
								p.X = scrn.Bounds.Left + ( scrn.Bounds.Width - form.Width - 4 );
							}
							if ( p.Y + form.Height > scrn.Bounds.Top + scrn.Bounds.Height ) {
								p.Y = scrn.Bounds.Top + ( scrn.Bounds.Height - form.Height - 4 );
							}
							valid_location = true;
							break;
						}
					}
				}
			}

			if (!valid_location) {
				// We are off the screen, put form on virtual screen
				int sw = SystemInformation.PrimaryMonitorSize.Width;
				// Uses the further of the primary monitor's and the virtual screen's right edge, so a
				// form on a secondary monitor to the right is not pulled onto the primary.
				if ( sw < SystemInformation.VirtualScreen.Right ) {
					sw = SystemInformation.VirtualScreen.Right;
				}
				int sh = SystemInformation.PrimaryMonitorSize.Height;
				if ( sh < SystemInformation.VirtualScreen.Bottom ) {
					sh = SystemInformation.VirtualScreen.Bottom;
				}
				// Only the right and bottom edges are corrected here; the earlier clamp has
				// already kept the left and top edges inside the virtual screen.
				if ( p.X + form.Width > sw ) {
					p.X = sw - form.Width - 4;
				}
				if ( p.Y + form.Height > sh ) {
					p.Y = sh - form.Height - 4;
				}
			}

			form.Location = p;
			xpos = p.X;
			ypos = p.Y;
		}
	}
}
