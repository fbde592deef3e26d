/*
 * Supplies the app's fixed colour palette, loads the window icon, tray icon and logo from
 * resources embedded in the assembly, and builds UI fonts. Both icon getters go through one loader
 * that tries the .ico resource at the requested size, then scales the PNG resource into an icon,
 * and finally settles for a stock system icon. Fonts fall back to the system default family when
 * the preferred one cannot be created.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SelbeDex
{
    /// <summary>Palette + icon/logo loading for the helper app.</summary>
    internal static class Branding
    {
        public static readonly Color Forest = ColorTranslator.FromHtml("#002503");
        public static readonly Color Forest2 = ColorTranslator.FromHtml("#0B3D1A");
        public static readonly Color Leaf = ColorTranslator.FromHtml("#367029");
        public static readonly Color Lime = ColorTranslator.FromHtml("#8CC63F");
        public static readonly Color Paper = ColorTranslator.FromHtml("#EEF1EA");
        public static readonly Color Ink = ColorTranslator.FromHtml("#1F2A21");
        public static readonly Color Muted = ColorTranslator.FromHtml("#3D4D40");
        public static readonly Color Rule = ColorTranslator.FromHtml("#C9D2C5");

        /// <summary>
        /// Looks up an embedded resource by its exact manifest name; when no resource has that name
        /// the result is null, which makes the loaders below fail and move on.
        /// </summary>
        private static Stream Res(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }

        /// <summary>Embedded icon for the window.</summary>
        public static Icon AppIcon()
        {
            return Load(new Size(32, 32));
        }

        public static Icon TrayIcon()
        {
            // SmallIconSize follows the system's display settings; a zero width is replaced by
            // 16x16.
            var s = SystemInformation.SmallIconSize;
            return Load(s.Width > 0 ? s : new Size(16, 16));
        }

        private static Icon Load(Size size)
        {
            try
            {
                // Given a multi-image .ico, the Icon constructor picks the image closest to the
                // requested size.
                using (var s = Res("valbeza.ico"))
                    return new Icon(s, size);
            }
            catch { }
            try
            {
                // The PNG is scaled to the requested size and turned into an icon through a native
                // icon handle; any failure here ends in the stock information icon.
                using (var s = Res("valbeza64.png"))
                using (var png = new Bitmap(s))
                using (var bmp = new Bitmap(png, size))
                return Icon.FromHandle(bmp.GetHicon());
            }
            catch { return SystemIcons.Information; }
        }

        public static Image Logo()
        {
            using (var s = Res("valbeza64.png"))
            using (var bmp = new Bitmap(s))
                return new Bitmap(bmp); // copy, so the image no longer depends on the stream
        }

        public static Font Ui(float size, FontStyle style = FontStyle.Regular)
        {
            // If creating the font throws, the system default family is used with the same size
            // and style.
            try { return new Font("Segoe UI", size, style); }
            catch { return new Font(SystemFonts.DefaultFont.FontFamily, size, style); }
        }
    }
}
