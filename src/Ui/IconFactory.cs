/*
 * Draws the shield icons at run time from a fixed ten-point polygon, filled with a vertical
 * gradient and outlined, with a check mark or exclamation mark on top. Each of the three public
 * icons is built on first access and cached in its static field for later calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Alnoza.Warden.Ui
{
    /// <summary>
    /// 运行时绘制属于 3389门卫 的盾牌图标 (避免依赖资源文件)。
    /// </summary>
    public static class IconFactory
    {
        /// <summary>
        /// Cached icons, each null until its matching property is first read.
        /// </summary>
        private static Icon _normal;
        private static Icon _alert;
        private static Icon _trial;

        /// <summary>
        /// DestroyIcon frees the unmanaged icon handle that Bitmap.GetHicon creates.
        /// </summary>
        private static class NativeIcon
        {
            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool DestroyIcon(IntPtr handle);
        }

        /// <summary>守护正常 - 蓝色盾牌。</summary>
        public static Icon Normal
        {
            get
            {
                if (_normal == null)
                {
                    _normal = Build(Color.FromArgb(41, 128, 185), Color.White, DrawCheck);
                }
                return _normal;
            }
        }

        /// <summary>已触发防护 - 红色盾牌。</summary>
        public static Icon Alert
        {
            get
            {
                if (_alert == null)
                {
                    _alert = Build(Color.FromArgb(192, 57, 43), Color.White, DrawExclamation);
                }
                return _alert;
            }
        }

        /// <summary>试用 - 金色盾牌。</summary>
        public static Icon Trial
        {
            get
            {
                if (_trial == null)
                {
                    _trial = Build(Color.FromArgb(211, 132, 32), Color.White, DrawCheck);
                }
                return _trial;
            }
        }

        /// <summary>
        /// Draws on a 64×64 transparent bitmap, with a gradient running from the lightened color at
        /// the top to the base color at the bottom (angle 90°) and a darkened 2.4-pixel outline.
        /// For the blue shield (41,128,185), the top is (115,172,209) and the outline is
        /// (28,89,129). The mark is drawn inside x 14–50, y 16–50.
        /// </summary>
        private static Icon Build(Color shieldColor, Color markColor, Action<Graphics, Rectangle, Color> drawMark)
        {
            using (Bitmap bmp = new Bitmap(64, 64))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);

                    PointF[] points = new PointF[]
                    {
                        new PointF(32, 3),   // 顶部
                        new PointF(58, 12),  // 右上
                        new PointF(58, 32),  // 右中
                        new PointF(55, 44),  // 右下
                        new PointF(44, 55),  // 右尖
                        new PointF(32, 61),  // 底尖
                        new PointF(20, 55),  // 左尖
                        new PointF(9, 44),   // 左下
                        new PointF(6, 32),   // 左中
                        new PointF(6, 12)    // 左上
                    };

                    using (GraphicsPath path = new GraphicsPath())
                    {
                        path.AddPolygon(points);
                        using (LinearGradientBrush brush = new LinearGradientBrush(
                            new Rectangle(0, 0, 64, 64),
                            Lighten(shieldColor, 0.35f), shieldColor, 90f))
                        {
                            g.FillPath(brush, path);
                        }
                        using (Pen pen = new Pen(Darken(shieldColor, 0.30f), 2.4f))
                        {
                            g.DrawPath(pen, path);
                        }
                    }

                    Rectangle markBounds = new Rectangle(14, 16, 36, 34);
                    drawMark(g, markBounds, markColor);
                }

                // Icon.FromHandle does not take ownership of the GetHicon handle. The clone is
                // returned so the original handle can be destroyed in finally without affecting
                // the cached icon.
                IntPtr handle = bmp.GetHicon();
                try
                {
                    using (Icon temp = Icon.FromHandle(handle))
                    {
                        return (Icon)temp.Clone();
                    }
                }
                finally
                {
                    NativeIcon.DestroyIcon(handle);
                }
            }
        }

        /// <summary>
        /// Draws a three-point polyline inside the mark bounds. With Build's bounds (14,16,36,34),
        /// the points are (14,34.7), (26.6,46.6) and (50,20.1), and round caps and joins soften the
        /// 6.5-pixel stroke.
        /// </summary>
        private static void DrawCheck(Graphics g, Rectangle bounds, Color color)
        {
            using (Pen pen = new Pen(color, 6.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                PointF[] pts = new PointF[]
                {
                    new PointF(bounds.Left, bounds.Top + bounds.Height * 0.55f),
                    new PointF(bounds.Left + bounds.Width * 0.35f, bounds.Bottom - bounds.Height * 0.1f),
                    new PointF(bounds.Right, bounds.Top + bounds.Height * 0.12f)
                };
                g.DrawLines(pen, pts);
            }
        }

        /// <summary>
        /// Draws a vertical bar centered horizontally, then a dot of radius 3.6 resting on the
        /// bottom edge. With Build's bounds, the bar runs at x 32 from y 21.4 to 37.1, and the dot
        /// spans y 42.8–50.
        /// </summary>
        private static void DrawExclamation(Graphics g, Rectangle bounds, Color color)
        {
            using (Pen pen = new Pen(color, 6.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                float centerX = bounds.Left + bounds.Width / 2f;
                g.DrawLine(pen, centerX, bounds.Top + bounds.Height * 0.16f, centerX, bounds.Top + bounds.Height * 0.62f);
                using (Brush dot = new SolidBrush(color))
                {
                    float r = 3.6f;
                    g.FillEllipse(dot, centerX - r, bounds.Bottom - r * 2f, r * 2f, r * 2f);
                }
            }
        }

        /// <summary>
        /// Moves each channel toward 255 by the fraction amount and keeps alpha; for example, R 41
        /// with 0.35 gives 41 + 214 × 0.35 = 115.9, truncated to 115.
        /// </summary>
        private static Color Lighten(Color color, float amount)
        {
            return Color.FromArgb(
                color.A,
                Math.Min(255, (int)(color.R + (255 - color.R) * amount)),
                Math.Min(255, (int)(color.G + (255 - color.G) * amount)),
                Math.Min(255, (int)(color.B + (255 - color.B) * amount)));
        }

        /// <summary>
        /// Scales each channel by 1 − amount with truncation and keeps alpha; for example, B 185
        /// with 0.30 gives 185 × 0.7 = 129.5, which becomes 129.
        /// </summary>
        private static Color Darken(Color color, float amount)
        {
            return Color.FromArgb(
                color.A,
                Math.Max(0, (int)(color.R * (1 - amount))),
                Math.Max(0, (int)(color.G * (1 - amount))),
                Math.Max(0, (int)(color.B * (1 - amount))));
        }
    }
}
