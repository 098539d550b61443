/*
 * Draws a button entirely in OnPaint from its Primary, Chrome and Enabled settings plus the hover
 * and pressed state kept by the mouse overrides. Each mouse and focus change invalidates the
 * control, so the look is recomputed on the next paint rather than stored.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelneRio {
	/// <summary>
	/// A flat button with a gradient fill and a gold border, painted by itself.
	/// </summary>
	class LauncherButton : Button {
		public bool Primary;       // Update and Play
		public bool Chrome;        // borderless close and minimise boxes

		/// <summary>
		/// Set only by the mouse overrides below and read only by OnPaint.
		/// </summary>
		private bool hover, pressed;

		public LauncherButton() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			FlatStyle = FlatStyle.Flat;
			FlatAppearance.BorderSize = 0;
			Cursor = Cursors.Hand;
		}

		protected override void OnMouseEnter(EventArgs e)  { hover = true;  Invalidate(); base.OnMouseEnter(e); }
		/// <summary>
		/// Leaving also clears pressed, so dragging off with the button held does not leave it
		/// drawn pressed.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e)  { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
		protected override void OnMouseDown(MouseEventArgs e) { pressed = true;  Invalidate(); base.OnMouseDown(e); }
		protected override void OnMouseUp(MouseEventArgs e)   { pressed = false; Invalidate(); base.OnMouseUp(e); }
		protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
		protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			// One pixel smaller than the control because DrawRectangle draws one pixel past the
			// given width and height.
			Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);

			// Amber for the primary buttons, dark blue-grey for the rest.
			Color top = Primary ? Color.FromArgb(0xEF, 0xCE, 0x8E) : Color.FromArgb(0x18, 0x1F, 0x2A);
			Color bot = Primary ? Color.FromArgb(0xB2, 0x7F, 0x37) : Color.FromArgb(0x0E, 0x14, 0x1D);
			// Precedence is Chrome, then disabled, then pressed, then hover; Chrome buttons ignore
			// pressed and draw one flat colour.
			if (Chrome) {
				Color fill = hover ? Color.FromArgb(0x31, 0x28, 0x22) : BackColor;
				bot = top = fill;
			} else if (!Enabled) {
				top = Color.FromArgb(0x3A, 0x39, 0x35);
				bot = Color.FromArgb(0x25, 0x27, 0x2A);
			} else if (pressed) {
				// Swapping the two ends flips the gradient, so the button looks sunken while held.
				Color z = top; top = bot; bot = z;
			}
			else if (hover) {
				top = ControlPaint.Light(top, 0.13f);
				bot = ControlPaint.Light(bot, 0.13f);
			}
			using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, top, bot, 90f)) {
				g.FillRectangle(b, ClientRectangle);
			}
			if (!Chrome) {
				using (Pen p = new Pen(Enabled ? Color.FromArgb(0x97, 0x77, 0x45) : Color.FromArgb(0x4C, 0x4C, 0x4C))) {
					g.DrawRectangle(p, r);
				}
				if (Primary && Enabled) {
					using (Pen p = new Pen(Color.FromArgb(100, 0xFF, 0xF3, 0xCD))) {
						// A half-transparent inner line two pixels inside the border, drawn only
						// on enabled primary buttons.
						g.DrawRectangle(p, 2, 2, Width - 5, Height - 5);
					}
				}
			}

			Color ink = !Enabled ? Color.FromArgb(0x99, 0x97, 0x8E)
			            : Primary ? Color.FromArgb(0x27, 0x1C, 0x0F) : Color.FromArgb(0xE0, 0xCD, 0xA6);
			TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			if (Focused && ShowFocusCues) {
				// The focus box is inset five pixels and drawn only when Windows asks for focus
				// cues.
				ControlPaint.DrawFocusRectangle(g, new Rectangle(5, 5, Width - 10, Height - 10), ink, bot);
			}
		}
	}
}
