/*
 * Reduces an image to an 8-bit indexed bitmap with at most maxColors opaque palette colours and a
 * transparent entry at index maxColors. Opaque pixels are grouped into nodes by the top
 * maxColorBits bits of each channel. Nodes then fold into their parents, lightest first, until
 * they fit, and each node's mean colour becomes a palette entry. Each pixel is written with the
 * index of its deepest surviving node.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace GifImageFromAnimation
{
    class OctreeQuantizer
    {
        private int maxColors;
        private int maxColorBits;

        public OctreeQuantizer(int maxColors, int maxColorBits)
        {
            this.maxColors = maxColors;
            this.maxColorBits = maxColorBits;
        }

        // A node's key holds its level and the top level bits of red, green and blue.
        private static int Key(int level, int rgb)
        {
            // The mask keeps level bits of each channel and drops alpha: level 3 gives 0xE0E0E0,
            // so 0xFF12ABCD becomes 0x0300A0C0, and level 0 gives key 0, the single root.
            return level << 24 | rgb & (0xFF00 >> level & 0xFF) * 0x010101;
        }

        public Bitmap Quantize(Image source)
        {
            Rectangle rect = new Rectangle(0, 0, source.Width, source.Height);
            int[] pixels = new int[rect.Width * rect.Height];
            // The copy is drawn from the frame that is active in source.
            using (Bitmap copy = new Bitmap(source))
            {
                BitmapData bits = copy.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // 32-bit rows have no padding, so one copy fills pixels row by row, with alpha in
                // the top byte.
                Marshal.Copy(bits.Scan0, pixels, 0, pixels.Length);
                copy.UnlockBits(bits);
            }

            // Each node sums the red, green and blue of its opaque pixels, then counts them.
            Dictionary<int, long[]> nodes = pixels.Where(a => a >> 24 != 0).GroupBy(a => Key(maxColorBits, a)).ToDictionary(
                g => g.Key, g => Enumerable.Range(0, 4).Select(i => g.Sum(a => i < 3 ? a >> 16 - 8 * i & 0xFF : 1L)).ToArray());

            // The deepest nodes fold into their parents, the parents with fewest pixels first.
            for (int level = maxColorBits; level > 0 && nodes.Count > maxColors; level--)
            {
                // Folding ends at level 0 at the latest, where all nodes share key 0, so any
                // maxColors of at least 1 is reached.
                foreach (var parent in nodes.GroupBy(n => Key(level - 1, n.Key)).OrderBy(p => p.Sum(n => n.Value[3])).ToList())
                {
                    if (nodes.Count <= maxColors)
                        break;
                    foreach (var child in parent)
                        nodes.Remove(child.Key);
                    nodes[parent.Key] = Enumerable.Range(0, 4).Select(i => parent.Sum(n => n.Value[i])).ToArray();
                }
            }

            Bitmap result = new Bitmap(rect.Width, rect.Height, PixelFormat.Format8bppIndexed);
            ColorPalette palette = result.Palette;
            Dictionary<int, byte> index = new Dictionary<int, byte>();
            foreach (var node in nodes)
            {
                long[] s = node.Value;
                palette.Entries[index.Count] = Color.FromArgb((int)(s[0] / s[3]), (int)(s[1] / s[3]), (int)(s[2] / s[3]));
                index.Add(node.Key, (byte)index.Count);
            }
            palette.Entries[maxColors] = Color.Transparent;
            // The Palette getter returns a copy, so the edited palette must be assigned back.
            result.Palette = palette;

            BitmapData data = result.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte[] bytes = new byte[data.Stride * rect.Height];
            for (int p = 0; p < pixels.Length; p++)
            {
                int key = Key(maxColorBits, pixels[p]);
                while (pixels[p] >> 24 != 0 && !index.ContainsKey(key))
                    key = Key((key >> 24) - 1, key);
                // Rows are padded to Stride: with width 10 and stride 12, pixel 25 lands at byte
                // 29. Pixels with alpha 0 take the transparent index.
                bytes[p / rect.Width * data.Stride + p % rect.Width] = pixels[p] >> 24 == 0 ? (byte)maxColors : index[key];
            }
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            result.UnlockBits(data);
            return result;
        }
    }
}
