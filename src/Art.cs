/*
 * Draws the installer window's artwork and supplies the colour blending and rounded-path helpers
 * used by ActionButton. Create paints a 1000×565 backdrop back to front in this order: the title
 * bar, three ribbons of layered curves clipped below the bar, a scrim that darkens their left
 * side, then text, corner marks, crosses and the footer. DrawWave paints per call over WaveBounds,
 * and the larger set of corner marks lies inside that area. Only its phase argument changes the
 * result between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace HushSetup {
    // The installer's artwork: a window backdrop generated from lines, shapes
    // and text, rasterized into one bitmap at startup.
    static class Art {
        /// <summary>
        /// DrawWave reads only Left, Right and Width from this rectangle; its baseline is the fixed
        /// y of 311.
        /// </summary>
        public static readonly Rectangle WaveBounds = new Rectangle(530, 218, 450, 175);
        static readonly Color Red = Color.FromArgb(254, 45, 53);
        public static readonly Color Footer = Color.FromArgb(20, 18, 20);

        /// <summary>
        /// Interpolates each channel linearly and rounds, dropping alpha so the result is opaque.
        /// For example, 229→249 at 0.5 gives 239. Amounts outside 0–1 can push a channel out of
        /// 0–255, and FromArgb then throws.
        /// </summary>
        public static Color Mix(Color from, Color to, float amount) {
            return Color.FromArgb(
                (int)Math.Round(from.R + (to.R - from.R) * amount),
                (int)Math.Round(from.G + (to.G - from.G) * amount),
                (int)Math.Round(from.B + (to.B - from.B) * amount));
        }

        /// <summary>
        /// Joins four quarter-arcs clockwise from the top-left; the path links consecutive arcs
        /// with the straight sides. The caller must dispose the returned path.
        /// </summary>
        public static GraphicsPath Rounded(Rectangle bounds, int radius) {
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Gaussian bump: 1 at center, about 0.37 at center ± width, and close to 0 beyond three
        /// widths.
        /// </summary>
        static double Bump(double x, double center, double width) {
            double p = (x - center) / width;
            return Math.Exp(-(p * p));
        }

        static double Clamp(double x) { return Math.Max(0d, Math.Min(1d, x)); }

        /// <summary>
        /// Alpha is clamped to 0–1 before scaling, so any input yields a valid colour.
        /// </summary>
        static Color ColorAt(double alpha, int r, int g, int b) {
            return Color.FromArgb((int)Math.Round(255d * Clamp(alpha)), r, g, b);
        }

        /// <summary>
        /// Draws only an L-shaped bracket of the given length at each corner of the x, y, w, h
        /// rectangle, leaving the sides open.
        /// </summary>
        static void Corners(Graphics g, int x, int y, int w, int h, int length) {
            using (Pen pen = new Pen(Color.FromArgb(164, 229, 224, 224))) {
                g.DrawLines(pen, new Point[] { new Point(x, y + length), new Point(x, y), new Point(x + length, y) });
                g.DrawLines(pen, new Point[] { new Point(x + w - length, y), new Point(x + w, y), new Point(x + w, y + length) });
                g.DrawLines(pen, new Point[] { new Point(x, y + h - length), new Point(x, y + h), new Point(x + length, y + h) });
                g.DrawLines(pen, new Point[] { new Point(x + w - length, y + h), new Point(x + w, y + h), new Point(x + w, y + h - length) });
            }
        }

        static void Cross(Graphics g, int x, int y, int size) {
            using (Pen pen = new Pen(Red)) {
                g.DrawLine(pen, x - size, y, x + size, y);
                g.DrawLine(pen, x, y - size, x, y + size);
            }
        }

        /// <summary>
        /// Draws one ribbon as 96 stacked polylines. The mode picks the curve shape, the start x
        /// (288 for mode 2, 426 otherwise) and where the colour peaks. Points step 3 px up to x
        /// 999, giving 192 points for modes 0 and 1 and 238 for mode 2.
        /// </summary>
        static void Ribbon(Graphics g, int mode) {
            int first = mode == 2 ? 288 : 426;
            // Counting down draws the faint outer layers first, so layer 0, the brightest and
            // thickest, lands on top.
            for (int layer = 95; layer >= 0; layer--) {
                PointF[] points = new PointF[(1000 - first) / 3 + 1];
                // f is 0 for the base curve and 1 for the outermost layer.
                double f = layer / 95d;
                for (int p = 0; p < points.Length; p++) {
                    double x = first + p * 3d;
                    double baseY, localY;
                    if (mode == 0) {
                        baseY = 183d - 83d * Bump(x, 795d, 114d) + 18d * Math.Sin((x - 610d) / 81d);
                        // localY grows with f, so the layers fan out from the base curve, and the
                        // sine ripple shifts phase from layer to layer.
                        localY = (45d + 53d * Bump(x, 920d, 149d)) * f + 9d * Math.Sin(x / 57d + f * 6d) * f;
                    } else if (mode == 1) {
                        baseY = 192d - 174d * Bump(x, 849d, 135d) + 27d * Math.Sin(x / 93d);
                        localY = -(30d + 55d * Bump(x, 740d, 125d)) * f;
                    } else {
                        baseY = 505d - 107d * Bump(x, 564d, 154d) - 60d * Bump(x, 923d, 148d) + 27d * Bump(x, 756d, 99d);
                        localY = -f * (16d + 60d * Bump(x, 650d, 180d)) + 10d * Math.Sin(x / 71d + f * 4d) * f;
                    }
                    points[p] = new PointF((float)x, (float)(baseY + localY));
                }
                for (int p = 1; p < points.Length; p++) {
                    double x = points[p].X;
                    // Fades the ribbon in over its first 180 px.
                    double fade = Clamp((x - first) / 180d);
                    double peak = mode == 1 ? Bump(x, 699d, 55d) : mode == 0 ? Bump(x, 980d, 56d) : Bump(x, 482d, 126d);
                    // Opacity falls as (1−f)³. Layer 0 gets the full 0.43 or 0.31 times the fade,
                    // while a layer at f = 0.5 gets an eighth of that.
                    double alpha = (mode == 0 ? 0.43 : 0.31) * fade * Math.Pow(1d - f, 3d);
                    // Near the mode's peak x the colour moves from grey (193,184,187) toward red
                    // (254,45,57). Layer 0 is 1.2 px wide, every other layer 0.46 px, and each
                    // segment gets its own pen.
                    using (Pen pen = new Pen(ColorAt(alpha, (int)(193d + 61d * peak), (int)(184d - 139d * peak), (int)(187d - 130d * peak)), layer == 0 ? 1.2f : .46f))
                        g.DrawLine(pen, points[p - 1], points[p]);
                }
            }
        }

        /// <summary>
        /// The caller owns and must dispose the returned bitmap.
        /// </summary>
        public static Bitmap Create() {
            Bitmap bitmap = new Bitmap(1000, 565);
            using (Graphics g = Graphics.FromImage(bitmap)) {
                g.Clear(Color.FromArgb(10, 10, 10));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush bar = new LinearGradientBrush(new Rectangle(0, 0, 1000, 37), Color.FromArgb(22, 22, 22), Color.FromArgb(13, 13, 13), 90f)) g.FillRectangle(bar, 0, 0, 1000, 37);
                using (Pen line = new Pen(Color.FromArgb(68, 65, 65))) g.DrawLine(line, 0, 36, 999, 36);
                for (int i = 0; i < 5; i++) {
                    int[] heights = { 8, 14, 20, 14, 8 };
                    // Five round-capped bars centred on y 19 at x 15 to 35, tallest in the middle.
                    using (Pen marker = new Pen(Red, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawLine(marker, 15 + 5 * i, 19 - heights[i] / 2, 15 + 5 * i, 19 + heights[i] / 2);
                }

                // Clipping keeps the ribbons and scrim off the title bar. Restoring the saved
                // state lifts the clip for everything drawn afterwards.
                GraphicsState state = g.Save();
                g.SetClip(new Rectangle(0, 37, 1000, 528));
                Ribbon(g, 1);
                Ribbon(g, 0);
                Ribbon(g, 2);
                using (LinearGradientBrush scrim = new LinearGradientBrush(new Rectangle(0, 100, 580, 386), Color.FromArgb(252, 10, 10, 10), Color.FromArgb(0, 10, 10, 10), 0f)) {
                    // Factor 0 keeps the nearly opaque background colour up to 72% of the width,
                    // about x 418. From there the scrim fades to transparent at x 580.
                    scrim.Blend = new Blend { Factors = new float[] { 0f, 0f, 1f }, Positions = new float[] { 0f, .72f, 1f } };
                    g.FillRectangle(scrim, 0, 100, 580, 386);
                }
                g.Restore(state);

                using (SolidBrush paint = new SolidBrush(Color.FromArgb(247, 245, 244)))
                using (Font hero = new Font("Arial", 35f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (Font mono = new Font("Consolas", 9f, FontStyle.Regular, GraphicsUnit.Point)) {
                    state = g.Save();
                    // Only the title is stretched 1.53× horizontally; the saved state removes the
                    // stretch again before the other text.
                    g.TranslateTransform(36f, 65f);
                    g.ScaleTransform(1.53f, 1f);
                    g.DrawString("HUSH", hero, paint, 0f, 0f);
                    g.Restore(state);
                    g.DrawString("\u00AE", SystemFonts.CaptionFont, paint, 207f, 65f);
                    // Two-line labels in the monospaced font; the newline splits the lines.
                    g.DrawString("\u0417\u0412\u0423\u041A\u041E\u0412\u0410\u042F \u0411\u0418\u0411\u041B\u0418\u041E\u0422\u0415\u041A\u0410\nAFTER EFFECTS / PREMIERE PRO", mono, paint, 277f, 72f);
                    g.DrawString("\u0412\u0415\u0420\u0421\u0418\u042F 0.2.3\nWINDOWS X64", mono, paint, 860f, 69f);
                }

                Corners(g, 845, 65, 110, 36, 9);
                Corners(g, 639, 243, 297, 139, 12);
                Cross(g, 578, 253, 9); Cross(g, 782, 398, 7);
                using (Pen separator = new Pen(Color.FromArgb(120, 111, 115))) g.DrawLine(separator, 247, 68, 247, 102);
                // The footer starts at x 1 and spans 998 px, so the outer border drawn last stays
                // visible. A 1 px gradient line sits on its top edge at y 473.
                using (SolidBrush paint = new SolidBrush(Footer)) g.FillRectangle(paint, 1, 474, 998, 90);
                using (LinearGradientBrush line = new LinearGradientBrush(new Rectangle(1, 473, 998, 2), Color.FromArgb(122, 42, 49), Color.FromArgb(56, 48, 52), LinearGradientMode.Horizontal)) g.FillRectangle(line, 1, 473, 998, 1);
                // Drawn last so nothing covers it. A 999×564 outline touches the outermost pixel
                // on every side.
                using (Pen border = new Pen(Color.FromArgb(64, 62, 62))) g.DrawRectangle(border, 0, 0, 999, 564);
            }
            return bitmap;
        }

        // Animated waveform drawn inside WaveBounds for the given phase.
        public static void DrawWave(Graphics g, double phase) {
            // Leaves antialiasing switched on in the caller's Graphics.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(74, 112, 98, 103), .9f))
                g.DrawLine(pen, WaveBounds.Left, 311f, WaveBounds.Right, 311f);
            // x runs from 0 at the first bar to 1 at the last. Bar 62, for example, sits at about
            // 530 + 449 × 0.504 ≈ 756.
            const int samples = 124;
            for (int i = 0; i < samples; i++) {
                double x = i / (double)(samples - 1);
                float px = WaveBounds.Left + (WaveBounds.Width - 1) * (float)x;
                // The envelope is six bumps in normalized x, the tallest being 74 near x 0.45, and
                // it sets the bar lengths.
                double envelope = 12d * Bump(x, .24, .12) + 44d * Bump(x, .31, .043) + 74d * Bump(x, .448, .052) + 31d * Bump(x, .59, .033) + 51d * Bump(x, .725, .047) + 20d * Bump(x, .865, .049);
                // Varies from 0.37 to 1 by bar index alone, so the pattern of tall and short bars
                // never moves with phase.
                double activity = .37 + .63 * Math.Pow(Math.Sin(i * 2.12 + .63), 2d);
                // Only this ±11% shimmer depends on phase, and it travels along x as phase grows.
                float amp = (float)(envelope * activity * (.89 + .11 * Math.Sin(x * 13d - phase)));
                // The tint centre drifts between 0.43 and 0.51 at half the phase rate. Bars near
                // it lose green and blue toward (239,80,87).
                double center = .47 + .04 * Math.Sin(phase * .5);
                double tint = Bump(x, center, .17);
                // Each bar extends amp above y 311 and 0.92 × amp below it.
                using (Pen pen = new Pen(ColorAt(.78, 239, (int)(220d - 140d * tint), (int)(219d - 132d * tint)), .9f))
                    g.DrawLine(pen, px, 311f - amp, px, 311f + amp * .92f);
            }
        }
    }
}
