/*
 * Checks that each of the three tray icons from IconFactory renders at 64 by 64 pixels, with a
 * sampled colour leaning to blue, red or gold.
 */
using System.Drawing;
using Alnoza.Warden.Ui;
using Xunit;

namespace Alnoza.Warden.Tests
{
    public class IconTests
    {
        [Fact]
        public void TheThreeShieldsAre64PixelsInTheirOwnColours()
        {
            Color normal = ShieldColour(IconFactory.Normal);
            Color alert = ShieldColour(IconFactory.Alert);
            Color trial = ShieldColour(IconFactory.Trial);

            Assert.True(normal.B > normal.R && normal.B > normal.G, "blue: " + normal);
            Assert.True(alert.R > alert.G && alert.R > alert.B, "red: " + alert);
            // Gold is taken to mean red above green above blue.
            Assert.True(trial.R > trial.G && trial.G > trial.B, "gold: " + trial);
        }

        /// <summary>The colour near the shield's bottom point, below the mark.</summary>
        private static Color ShieldColour(Icon icon)
        {
            using (Bitmap bmp = icon.ToBitmap())
            {
                Assert.Equal(64, bmp.Width);
                Assert.Equal(64, bmp.Height);
                // Pixel (32, 56) lies eight pixels above the bottom edge. It must be fully opaque,
                // which proves the sample is on the shield and not on transparent background.
                Color c = bmp.GetPixel(32, 56);
                Assert.Equal(255, c.A);
                return c;
            }
        }
    }
}
