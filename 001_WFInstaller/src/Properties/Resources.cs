using System.Drawing;

namespace WFInstaller.Properties
{
    /// <summary>
    /// The splash art is missing: a blank placeholder image of the splash size stands in for it.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap tempus_splash_modified_copy
        {
            get
            {
                var image = new Bitmap(614, 614);
                using (var graphics = Graphics.FromImage(image))
                    graphics.Clear(Color.DimGray);
                return image;
            }
        }
    }
}
