/*
 * Gives the window its own look: three embedded TrueType fonts and a custom pointer. Load copies
 * each font into a pinned byte array and registers it twice, once in a private GDI+ collection and
 * once with GDI. Title, Heading and Body look up those families by name and fall back to a system
 * font when a family is missing, for example when Load was never called. The Hand cursor is built
 * lazily from an embedded PNG and cached for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BravaTor
{
    // The site's own typefaces and cursor, so the updater is unmistakably Jaltario.
    static class Theme
    {
        static readonly PrivateFontCollection Fonts = new PrivateFontCollection();
        /// <summary>
        /// These handles are never freed, so the arrays stay fixed in memory for as long as either
        /// font registration refers to them.
        /// </summary>
        static readonly List<GCHandle> Pinned = new List<GCHandle>();

        [DllImport("gdi32.dll")] static extern IntPtr AddFontMemResourceEx(IntPtr data, uint length,
                                                                           IntPtr reserved, ref uint fonts);
        [DllImport("user32.dll")] static extern IntPtr CreateIconIndirect(ref IconInfo info);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr handle);

        struct IconInfo
        {
            public bool IsIcon;
            public int HotspotX, HotspotY;
            public IntPtr Mask, Color;
        }

        public static void Load()
        {
            // Pinned for the life of the process: the fonts reference this
            // memory after this method returns.
            foreach (string f in new[] { "Almendra-Bold.ttf", "Cinzel.ttf", "AlegreyaSans-Regular.ttf" })
            {
                byte[] data;
                using (var src = ClientFiles.OpenResource(f))
                using (var ms = new MemoryStream()) { src.CopyTo(ms); data = ms.ToArray(); }
                var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                Pinned.Add(pin);
                Fonts.AddMemoryFont(pin.AddrOfPinnedObject(), data.Length);
                uint count = 0;
                // GDI registration makes the family reachable by plain name, which the Mono branch
                // in Make relies on. The return value is not checked, and count only receives the
                // number of fonts added.
                AddFontMemResourceEx(pin.AddrOfPinnedObject(), (uint)data.Length, IntPtr.Zero, ref count);
            }
        }

        static Font Make(string family, float size, FontStyle style, string fallback)
        {
            // Families match only on an exact name. For example, Body("Alegreya Sans") becomes
            // Segoe UI at the same size if that family did not load.
            FontFamily ff = Fonts.Families.FirstOrDefault(x => x.Name == family);
            if (ff == null) return new Font(fallback, size, style);
            // A family without the requested style, such as bold, is drawn Regular instead of
            // failing at construction.
            FontStyle s = ff.IsStyleAvailable(style) ? style : FontStyle.Regular;
            // libgdiplus cannot draw with a private family: on Mono, by the family name that AddFontMemResourceEx made known.
            if (Type.GetType("Mono.Runtime") != null) return new Font(family, size, s, GraphicsUnit.Point);
            return new Font(ff, size, s, GraphicsUnit.Point);
        }

        public static Font Title(float size) { return Make("Almendra", size, FontStyle.Bold, "Georgia"); }
        public static Font Heading(float size) { return Make("Cinzel", size, FontStyle.Bold, "Georgia"); }
        public static Font Body(float size) { return Make("Alegreya Sans", size, FontStyle.Regular, "Segoe UI"); }

        /// <summary>
        /// Cached after the first successful or fallback build, so the bitmaps and native cursor
        /// are created only once.
        /// </summary>
        static Cursor hand;
        public static Cursor Hand
        {
            get
            {
                if (hand != null) return hand;
                using (Stream s = ClientFiles.OpenResource("cursor.png"))
                using (var src = new Bitmap(s))
                {
                    // Pixels that are fully transparent in the PNG are drawn against a transparent
                    // colour when converted to a GDI bitmap.
                    IntPtr color = src.GetHbitmap(Color.FromArgb(0, 0, 0, 0));
                    using (var mask = new Bitmap(src.Width, src.Height))
                    {
                        IntPtr andMask = mask.GetHbitmap();
                        var info = new IconInfo { IsIcon = false, HotspotX = 0, HotspotY = 0, Mask = andMask, Color = color };
                        IntPtr cur = CreateIconIndirect(ref info);
                        // CreateIconIndirect keeps its own copies of the bitmaps, so both handles
                        // can be released right away. The hotspot is the image's top-left pixel.
                        DeleteObject(andMask);
                        DeleteObject(color);
                        // If the native cursor cannot be created, the stock hand cursor is used
                        // instead.
                        hand = cur == IntPtr.Zero ? Cursors.Hand : new Cursor(cur);
                    }
                }
                return hand;
            }
        }
    }
}
