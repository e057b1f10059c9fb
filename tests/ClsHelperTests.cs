/*
 * Runs ClsExtractFrame.Animate on anim.gif into a fresh temporary folder and checks the saved
 * files and the returned bitmaps. It then drives ClsXml against the App.config beside the tests
 * and restores that file afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using NUnit.Framework;

namespace GifImageFromAnimation
{
    public class ClsHelperTests
    {
        [Test]
        public void AnimateWritesEachFrameQuantized()
        {
            // A random folder name keeps runs apart, and the trailing slash matches what the form
            // passes.
            string folder = Path.GetTempPath() + Path.GetRandomFileName() + "/";
            Directory.CreateDirectory(folder);
            Bitmap[] frames = new ClsExtractFrame().Animate(TestContext.CurrentContext.TestDirectory + "/anim.gif", folder, "frame");

            Assert.AreEqual(4, frames.Length);
            Color[] solid = { Color.Red, Color.Lime, Color.Blue };
            for (int i = 0; i < 3; i++)
                using (Bitmap saved = new Bitmap(folder + "frame" + i + ".gif"))
                    Assert.AreEqual(solid[i].ToArgb(), saved.GetPixel(5, 5).ToArgb());

            // The last frame holds 256 colours, (17x, 17y, 128), so some fold.
            Assert.AreEqual(PixelFormat.Format8bppIndexed, frames[3].PixelFormat);
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                {
                    Color c = frames[3].GetPixel(x, y);
                    // The summed channel error may reach 24; at x 3, y 5 the expected colour is
                    // (51, 85, 128).
                    Assert.LessOrEqual(Math.Abs(c.R - 17 * x) + Math.Abs(c.G - 17 * y) + Math.Abs(c.B - 128), 24);
                }
            Directory.Delete(folder, true);
        }

        [Test]
        public void ClsXmlKeepsTheWindowsSettings()
        {
            string config = TestContext.CurrentContext.TestDirectory + "/Config/App.config", shipped = File.ReadAllText(config);
            try
            {
                // An empty comment before each add element checks that ClsXml skips comment nodes.
                File.WriteAllText(config, shipped.Replace("<add", "<!----><add"));
                ClsXml xml = new ClsXml();
                CollectionAssert.AreEqual(new[] { "BaseName,frame", "OutputFolder,", "SourceFile," }, xml.LoadAppConfig());
                xml.AddKey("Extra", "1");
                xml.AddKey("BaseName", "shot");
                // A fresh reader sees AddKey's changes: an existing key keeps its place with the
                // new value, and a new key goes last.
                CollectionAssert.AreEqual(new[] { "BaseName,shot", "OutputFolder,", "SourceFile,", "Extra,1" }, new ClsXml().LoadAppConfig());
                xml.DeleteKey("Extra");
                Assert.Throws<ArgumentNullException>(() => new ClsXml().UpdateKey("Extra", "1"));
                File.WriteAllText(config, "<configuration />");
                Assert.IsFalse(new ClsXml().KeyExists("BaseName"));
            }
            finally
            {
                // The finally block restores the shipped file even when an assertion fails.
                File.WriteAllText(config, shipped);
            }
        }
    }
}
